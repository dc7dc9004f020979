using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace BatteryPlugins;

/// <summary>
/// Plugin entry for PMO 2.4G receivers; the Id is the one PmoBatteryProvider registers under.
/// </summary>
public sealed class BatteryPlugin4 : PluginBase
{
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = "pmo-2.4g-plugin",
        BrandName = "PMO",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Pmo,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "PMO 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    public IBatteryProvider CreateBatteryProvider() => new PmoBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
