/*
 * Describes a plugin through one shared static manifest, returned by the explicit
 * PluginBase.Metadata member, and hands out a newly built BatteryProvider3 on every
 * CreateBatteryProvider call.
 */
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace HidBatteryProviders;

public sealed class BluetoothBatteryPlugin : PluginBase
{
    public static readonly PluginManifest DefaultPluginInfo = new()
    {
        Id = "com.valtalix.steam-controller",
        BrandName = "Steam Controller 2026",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "Steam Controller 2026 的无线接收器 / 控制器支持",
        DescriptionEn = "Wireless receiver and controller support for Steam Controller 2026",
        SupportedDevices = ["Steam Controller 2026"],
        Author = "ValtaLix"
    };

    PluginManifest PluginBase.Metadata => DefaultPluginInfo;

    public IBatteryProvider? CreateBatteryProvider() => new BatteryProvider3();
    /// <summary>
    /// Enabled by default; callers can switch it off.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}
