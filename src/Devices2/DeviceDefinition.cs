namespace Devices2
{
    /// <summary>
    /// One Corsair catalogue device: its product id, display name, role text, key and protocol
    /// family. Vendor 6940 unless an entry names another.
    /// </summary>
    internal sealed record DeviceDefinition(int ProductId, string Name, string Role, string Key, DeviceFamilies Family, int VendorId = 6940);

    /// <summary>
    /// A receiver product id and the device product ids it accepts (empty: any Standard device of
    /// the same vendor).
    /// </summary>
    internal sealed record ReceiverProfile(int ProductId, int[] AllowedProducts, int VendorId = 6940);
}
