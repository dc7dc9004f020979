/*
 * Describes a 2.4G wireless battery-query plugin and creates its provider. The static Manifest
 * holds the plugin's identity and its supported device names. The Metadata property exposes that
 * same instance, and CreateBatteryProvider returns a fresh provider object on every call.
 */
using EasyBluetooth.Services.Providers;
using Protocol;
using UsbCapture;

namespace BatteryProviders2;

/// <summary>
/// Finalmouse UltralightX 插件：2.4G 接收器的电量查询。
/// </summary>
public sealed class BatteryPlugin3 : PluginBase
{
    // 生成（不要复用其它插件的 Guid）：66006d5e-bbf8-4bbb-9324-10724ed5c27a
    public static readonly PluginManifest Manifest = new()
    {
        Id = "66006d5e-bbf8-4bbb-9324-10724ed5c27a",
        BrandName = "Finalmouse",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "Finalmouse UltralightX 2.4G 无线电量查询插件（基于公开的 reverse-engineering 参考）",
        DescriptionEn = "Finalmouse UltralightX 2.4G 无线电量查询插件（基于公开的 reverse-engineering 参考）",
        SupportedDevices = [
            FrameProtocol.UltralightXName,
        ],
        Author = "selvirel"
    };

    PluginManifest PluginBase.Metadata => Manifest;

    public bool IsEnabled { get; set; } = true;

    public IBatteryProvider? CreateBatteryProvider()
    {
        // Each call constructs a separate provider instance; nothing is cached here.
        return new FinalmouseBatteryProvider();
    }
}
