/*
 * Declares the Wanling Jingji plugin through a shared static manifest with a literal Id. Metadata
 * returns that manifest only through a PluginBase reference, and IsEnabled defaults to true.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace HidBatteryProviders;

/// <summary>
/// Plugin entry for Wanling Jingji keyboards (VID 0x36A7).
/// </summary>
public sealed class BatteryPlugin6 : PluginBase
{
    public static readonly PluginManifest Descriptor = new()
    {
        Id = "wanling-2.4g-plugin",
        BrandName = "Wanling Jingji",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.WanlingJingji,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "Wanling Jingji 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => Descriptor;

    /// <summary>
    /// Hands out a new HidBatteryProvider3, not a type numbered after this class, on every call.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider3();

    public bool IsEnabled { get; set; } = true;
}
