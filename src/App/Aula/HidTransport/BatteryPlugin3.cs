using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace App.Aula.HidTransport;

/// <summary>
/// Plugin entry for Aula keyboards and receivers. The descriptor is static because the provider reads its Id for every registration.
/// </summary>
public sealed class BatteryPlugin3 : PluginBase
{
    public static readonly PluginManifest Descriptor = new()
    {
        Id = "aula-2.4g-plugin",
        BrandName = "Aula",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Aula,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "Aula 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => Descriptor;

    public IBatteryProvider CreateBatteryProvider() => new AulaBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
