/*
 * Declares the Edifier 2.4G plugin. It has one static manifest, returned as the PluginBase
 * metadata, and starts enabled.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace HidBattery;

/// <summary>
/// Plugin entry for Edifier headsets (VID 0x35BB).
/// </summary>
public sealed class BatteryPlugin2 : PluginBase
{
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = "edifier-2.4g-plugin",
        BrandName = "Edifier",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Edifier,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "Edifier 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    /// <summary>
    /// No provider is cached; each call returns a new EdifierBatteryProvider.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new EdifierBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
