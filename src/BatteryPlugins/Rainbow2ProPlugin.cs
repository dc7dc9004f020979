/*
 * Declares a receiver plugin with a static manifest, a new HidBatteryProvider3 per
 * CreateBatteryProvider call, and an IsEnabled flag that starts true.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace BatteryPlugins;

/// <summary>
/// Plugin entry for the Rainbow 2 Pro receiver.
/// </summary>
public sealed class Rainbow2ProPlugin : PluginBase
{
    /// <summary>
    /// DeviceSource is Unknown, so this manifest names no dedicated source for its devices.
    /// </summary>
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = "rainbow2pro-2.4g-plugin",
        BrandName = "Rainbow 2 Pro",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Unknown,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "Rainbow 2 Pro" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider3();

    public bool IsEnabled { get; set; } = true;
}
