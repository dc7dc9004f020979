using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins;

/// <summary>
/// Vendor HID plugin: hands out the provider that reads battery frames from vendor-defined HID
/// interfaces.
/// </summary>
public sealed class BatteryPlugin3 : PluginBase
{
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = StringTable.PluginId(),
        BrandName = "Vter",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = DeviceSource.Vter,
        RequiresAuthorization = false,
        SupportedDevices = [StringTable.ProviderName()],
        Author = StringTable.PluginAuthor()
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    /// <summary>
    /// Each call returns a new provider; no state is shared between providers.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new global::HidBatteryProviders.HidBatteryProvider4();

    public bool IsEnabled { get; set; } = true;
}
