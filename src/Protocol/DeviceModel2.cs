namespace Protocol;

/// <summary>
/// One catalogue model of DeviceCatalog2: its product id, product name and manufacturer. The
/// catalogue gives no separate model key, so the product name serves as the key.
/// </summary>
internal sealed record DeviceModel2(int Pid, string Name, string Manufacturer)
{
    public string Key => Name;
}
