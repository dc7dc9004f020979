using System;
using App.Devices;
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace Plugins3;

/// <summary>
/// USB 接收器插件 - 为 EasyBluetooth 提供设备电量提供者
/// </summary>
public sealed class BatteryPlugin : PluginBase
{
    /// <summary>
    /// 插件元数据 - 用于插件发现和版本检查。
    /// </summary>
    public static readonly PluginManifest PluginMetadata = new()
    {
        Id = "EasyBluetooth.UsbReceiver.Logitech",
        BrandName = "Logitech",
        Version = new Version(1, 1, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "USB 接收器插件",
        DescriptionEn = "USB receiver plugin",
        SupportedDevices = DeviceProfiles2.Names,
        Author = "EasyBluetooth"
    };

    /// <seealso cref="PluginBase.Metadata" />
    PluginManifest PluginBase.Metadata => PluginMetadata;
    /// <summary>
    /// 创建电池提供者实例。
    /// </summary>
    /// <returns>电池提供者实例</returns>
    public IBatteryProvider CreateBatteryProvider() => new JblBatteryProvider();

    /// <summary>
    /// 插件启用状态。
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}
