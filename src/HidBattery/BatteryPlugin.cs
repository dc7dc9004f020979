/*
 * Declares the Delux 2.4G plugin. It has one static manifest, returned as the PluginBase metadata,
 * and a factory that builds a new HidBatteryProvider on each call. The plugin starts enabled.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace HidBattery;

/// <summary>
/// Plugin entry for Delux mice (VID 0x1D57); HidBatteryProvider registers under PluginInfo.Id.
/// </summary>
public sealed class BatteryPlugin : PluginBase
{
    /// <summary>
    /// Static, so every instance reports this same manifest.
    /// </summary>
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = "delux-2.4g-plugin",
        BrandName = "Delux",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Delux,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "Delux 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
