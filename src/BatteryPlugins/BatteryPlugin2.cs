/*
 * Describes the plugin to its host through a static manifest exposed by an explicit
 * PluginBase.Metadata implementation, and creates the battery provider the host reads devices
 * with. IsEnabled starts as true.
 */
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace BatteryPlugins;

/// <summary>
/// 璧玉设备的外接插件入口。
/// </summary>
public sealed class BatteryPlugin2 : PluginBase
{
    /// <summary>
    /// Marked as a 2.4G plugin that needs no authorization. The SupportedDevices entries are the
    /// same strings as the DisplayName values in DeviceRegistry.
    /// </summary>
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = "Mision",
        BrandName = "璧玉",
        Version = new Version(1, 1, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "读取璧玉设备的电量与充电状态。",
        DescriptionEn = "Reads battery level and charging state of Mision devices.",
        SupportedDevices = new[]
        {
            "璧玉 Alpha Pro",
            "璧玉 Share",
            "璧玉 Share Pro",
            "璧玉 Alpha Pro（蓝牙接收器接口）",
        },
        SearchKeywords = new[]
        {
            "璧玉",
            "Mision",
            "Alpha Pro",
            "AlphaPro",
            "Share",
            "Share Pro",
            "2.4G",
            "接收器",
        },
        Author = "EasyBluetooth",
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Each call returns a new provider, and nothing is cached here.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new DeviceBatteryProvider();
}
