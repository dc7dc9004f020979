/*
 * Plugin entry point with a fixed manifest. Its supported-device list comes from KnownDevices
 * model names, and each CreateBatteryProvider call returns a new KeychronBatteryProvider.
 */
using App.Devices;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace Plugins3;

public sealed class KeychronPlugin : PluginBase
{
    public static readonly PluginManifest DefaultMetadata = new()
    {
        Id = "easybluetooth.keychron2g",
        BrandName = "Keychron",
        DeviceSource = DeviceSource.Keychron,
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        Description = "Keychron 2.4G接收器电量插件",
        DescriptionEn = "Keychron 2.4G dongle battery plugin",
        SupportedDevices = KnownDevices.Models.Select(model => model.Name).Distinct().ToArray(),
        SearchKeywords = ["Keychron", "Keychron 2.4G", "2.4G", "dongle"],
        Author = "EasyBluetooth"
    };

    PluginManifest PluginBase.Metadata => DefaultMetadata;
    public bool IsEnabled { get; set; } = true;

    public IBatteryProvider CreateBatteryProvider() => new KeychronBatteryProvider();
}
