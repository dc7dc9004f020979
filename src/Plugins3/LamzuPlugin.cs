using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins3;

/// <summary>
/// Lamzu 2.4G receiver plugin; its provider registers devices under the same plugin id.
/// </summary>
public sealed class LamzuPlugin : PluginBase
{
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = StringTable.aeN(),
        BrandName = "Lamzu",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = DeviceSource.Lamzu,
        RequiresAuthorization = false,
        SupportedDevices = ["Lamzu 2.4G"],
        Author = StringTable.PluginAuthor()
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    /// <summary>
    /// Each call returns a new provider; no state is shared between providers.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new BatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
