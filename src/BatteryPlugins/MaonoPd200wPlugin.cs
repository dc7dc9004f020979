/*
 * Describes the PD200W 2.4G battery plugin with a static manifest and an enabled flag, and hands
 * out a new battery provider on each CreateBatteryProvider call.
 */
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace BatteryPlugins;

public sealed class MaonoPd200wPlugin : PluginBase
{
    public static readonly PluginManifest Manifest = new()
    {
        Id = "maono-pd200w-battery",
        BrandName = "Maono PD200W Battery",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "为 PD200W 麦克风增加 2.4G 电量读取和充电状态显示",
        DescriptionEn = "Adds 2.4G battery and charging status reporting for PD200W microphones",
        SupportedDevices = ["Maono PD200W 2.4G Device"],
        Author = "EasyBluetooth"
    };

    /// <summary>
    /// Explicit interface implementation, so Metadata is reachable only through a PluginBase
    /// reference and always returns the shared static Manifest.
    /// </summary>
    PluginManifest PluginBase.Metadata => Manifest;

    public IBatteryProvider? CreateBatteryProvider()
        => new HidBatteryProvider2();

    public bool IsEnabled { get; set; } = true;
}
