/*
 * Declares a 2.4G plugin as a static manifest exposed through the explicit PluginBase.Metadata. It
 * is enabled by default and creates a new HidBatteryProvider on each CreateBatteryProvider call.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace BatteryPlugins;

/// <summary>
/// Plugin entry for HyperX 2.4G devices (VID 0x03F0); the provider is Battery.Plugins.HidBatteryProvider.
/// </summary>
public sealed class BatteryPlugin5 : PluginBase
{
    /// <summary>
    /// The Id is read from StringTable when the type initializes, while the other names here are
    /// literals.
    /// </summary>
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = StringTable.aEq(),
        BrandName = "HyperX",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.HyperX,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "HyperX 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    public IBatteryProvider CreateBatteryProvider() => new global::Battery.Plugins.HidBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
