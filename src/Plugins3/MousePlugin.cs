using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins3;

/// <summary>
/// Razer dock mouse plugin; hands out the provider that reads the docked mouse battery.
/// </summary>
public sealed class MousePlugin : PluginBase
{
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = "razer-dock-plugin",
        BrandName = "Razer",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = DeviceSource.Razer,
        RequiresAuthorization = false,
        SupportedDevices = ["Razer Mouse Dock"],
        Author = StringTable.PluginAuthor()
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    /// <summary>
    /// Each call returns a new provider; no state is shared between providers.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new global::DeviceProfiles.RazerBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
