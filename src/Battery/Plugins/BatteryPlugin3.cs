using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Battery.Plugins;

/// <summary>
/// Plugin entry for G-Wolves mice (VID 0x33E4).
/// </summary>
public sealed class BatteryPlugin3 : PluginBase
{
    public static readonly PluginManifest Descriptor = new()
    {
        Id = "gwolves-2.4g-plugin",
        BrandName = "G-Wolves",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.GWolves,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "G-Wolves 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => Descriptor;

    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider3();

    public bool IsEnabled { get; set; } = true;
}
