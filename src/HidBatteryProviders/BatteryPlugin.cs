using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace HidBatteryProviders;

/// <summary>
/// Plugin entry for SteelSeries headsets (VID 0x1038). BatteryProvider2 would add the mousepad
/// provider, which the tree does not have, so the headset provider is handed out on its own.
/// </summary>
public sealed class BatteryPlugin : PluginBase
{
    public static readonly PluginManifest Descriptor = new()
    {
        Id = "steelseries-2.4g-plugin",
        BrandName = "SteelSeries",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.SteelSeries,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "SteelSeries 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => Descriptor;

    public IBatteryProvider CreateBatteryProvider() => new SteelSeriesBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
