/*
 * Declares the plugin's manifest and hands out a battery provider. The supported-device list is
 * built once, when the static field initializes. It holds two fixed names, followed by the
 * distinct model names from BatteryProtocol2.SupportedModels, leaving out the model whose
 * DevicePid is 20606. Distinct applies only to the model names, so one that equals a fixed name
 * would appear twice.
 */
using App.Aula;
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace App.Aula.HidTransport;

/// <summary>
/// 北通 Asura 2 Pro+ 插件入口
/// </summary>
public sealed class GamepadPlugin : PluginBase
{
    public static readonly PluginManifest Metadata = new()
    {
        Id = BetopGuidTable.AsuraKeyboardProviderId.ToString(),
        BrandName = "北通",
        Version = new Version(1, 1, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "支持北通阿修罗 2 Pro+ 系列键盘 + 肥胖键盘，可查询电量，设置敏配进进模式，并通过模方便摇分作为触发舊蓄輸出。編译版本基于 Northwind ID3 使用",
        DescriptionEn = "Supports the BETOP Asura 2 Pro+ series: battery query, connection mode setup and vibration output. Build based on Northwind ID3",
        SupportedDevices = new List<string>
        {
            ProtocolConstants.FullDeviceName,
            "BETOP 2.4G Receiver"
        }
        .Concat(BatteryProtocol2.SupportedModels
            .Where(model => model.DevicePid != 20606)
            .Select(model => model.Name)
            .Distinct())
        .ToArray(),
        Author = "Example Author"
    };

    /// <summary>
    /// This explicit interface member returns the static manifest, so every instance reports the
    /// same object.
    /// </summary>
    PluginManifest PluginBase.Metadata => Metadata;

    public IBatteryProvider? CreateBatteryProvider()
    {
        return new BetopBatteryProvider();
    }

    public bool IsEnabled { get; set; } = true;
}
