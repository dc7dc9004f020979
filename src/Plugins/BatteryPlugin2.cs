using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins;

/// <summary>
/// Xinmeng 2.4G receiver plugin; hands out the Xinmeng HID receiver provider.
/// </summary>
public sealed class BatteryPlugin2 : PluginBase
{
    public static readonly PluginManifest defaultMetadata = new()
    {
        Id = "xinmeng-2.4g-plugin",
        BrandName = "Xinmeng",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = DeviceSource.Xinmeng,
        RequiresAuthorization = false,
        SupportedDevices = ["Xinmeng 2.4G"],
        Author = StringTable.PluginAuthor()
    };

    PluginManifest PluginBase.Metadata => defaultMetadata;

    /// <summary>
    /// Each call returns a new provider; no state is shared between providers.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new global::BatteryProviders.HidBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
