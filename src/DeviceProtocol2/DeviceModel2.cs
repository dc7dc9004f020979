/*
 * Describes one supported model: its USB IDs, interface number and names, plus two flags.
 * BatteryReader reads the flags to decide whether to query charging and whether 0% is a valid
 * reading. The model also derives the string keys used for routing, hardware-ID matching and
 * per-path identity.
 */
using EasyBluetooth.Services.Providers;

namespace DeviceProtocol2;

/// <summary>
/// Mision 设备模型描述符。
/// </summary>
internal sealed record DeviceModel2
{
    public DeviceModel2(
        ushort VendorId,
        ushort ProductId,
        byte InterfaceNumber,
        string Slug,
        string DisplayName,
        bool QueryCharging,
        bool AcceptZeroPercent)
    {
        this.VendorId = VendorId;
        this.ProductId = ProductId;
        this.InterfaceNumber = InterfaceNumber;
        this.Slug = Slug;
        this.DisplayName = DisplayName;
        this.QueryCharging = QueryCharging;
        this.AcceptZeroPercent = AcceptZeroPercent;
    }

    public ushort VendorId { get; init; }
    public ushort ProductId { get; init; }
    public byte InterfaceNumber { get; init; }
    public string Slug { get; init; }
    public string DisplayName { get; init; }

    /// <summary>
    /// 为 true 时先查询充电状态，再查询电量。
    /// </summary>
    public bool QueryCharging { get; init; }

    /// <summary>
    /// When false, a 0% battery reply counts as a failed attempt and is retried.
    /// </summary>
    public bool AcceptZeroPercent { get; init; }

    public string RouteKey => $"{VendorId:X4}:{ProductId:X4}";

    public string ModelKey => $"mision-{Slug}";

    /// <summary>
    /// DeviceRegistry.TryGetModel compares this, ignoring case, with the middle field of a hardware
    /// ID. For example, 0x39A5, 0x3FF1 and interface 0 give VID_39A5&amp;PID_3FF1&amp;MI_00.
    /// </summary>
    public string HardwareId => $"VID_{VendorId:X4}&PID_{ProductId:X4}&MI_{InterfaceNumber:X2}";

    public string BuildPathKey(string devicePath) => $"mision-{Slug}:{devicePath}";

    public void Deconstruct(
        out ushort vendorId,
        out ushort productId,
        out byte interfaceNumber,
        out string slug,
        out string displayName,
        out bool queryCharging,
        out bool acceptZeroPercent)
    {
        vendorId = VendorId;
        productId = ProductId;
        interfaceNumber = InterfaceNumber;
        slug = Slug;
        displayName = DisplayName;
        queryCharging = QueryCharging;
        acceptZeroPercent = AcceptZeroPercent;
    }
}
