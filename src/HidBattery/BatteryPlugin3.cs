/*
 * Declares the EPOS 2.4G plugin. It has one static manifest, returned as the PluginBase metadata,
 * and a factory that builds a new EposBatteryProvider on each call. The plugin starts enabled.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace HidBattery;

/// <summary>
/// Plugin entry for EPOS headsets (VID 0x1395); EposBatteryProvider registers under PluginInfo.Id.
/// </summary>
public sealed class BatteryPlugin3 : PluginBase
{
    /// <summary>
    /// Static, so every instance reports this same manifest.
    /// </summary>
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = "epos-2.4g-plugin",
        BrandName = "EPOS",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Epos,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "EPOS 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    public IBatteryProvider CreateBatteryProvider() => new EposBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
