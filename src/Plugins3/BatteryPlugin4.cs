using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins3;

/// <summary>
/// Lenovo 2.4G receiver plugin.
/// </summary>
public sealed class BatteryPlugin4 : PluginBase
{
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = StringTable.aeg(),
        BrandName = "Lenovo",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = DeviceSource.Lenovo,
        RequiresAuthorization = false,
        SupportedDevices = ["Lenovo 2.4G Controller"],
        Author = StringTable.PluginAuthor()
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    /// <summary>
    /// Each call returns a new provider; no state is shared between providers.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new ReceiverBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
