/*
 * Declares a plugin whose static manifest describes the supported receiver, exposes that manifest
 * as its metadata, and hands out a new BatteryProvider2 on each CreateBatteryProvider call.
 */
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace Plugins;

public sealed class BurstProAirPlugin : PluginBase
{
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = "roccat-burst-pro-air",
        BrandName = "Roccat",
        Version = new Version("1.0.0"),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "适用于 Roccat Burst Pro Air 2.4G 接收器，通过同插的 USB IF1 配置接口读取鼠标电量并写入 CPI 与灯光配置的状态（只读）。",
        DescriptionEn = "Roccat Burst Pro Air 2.4G receiver; reads mouse battery via the USB IF1 config interface and writes CPI / lighting (read-only).",
        SupportedDevices = ["ROCCAT Burst Pro Air"],
        Author = "plugin-author"
    };

    /// <summary>
    /// Explicit implementation, so Metadata is reachable only through a PluginBase reference and
    /// returns the shared PluginInfo instance.
    /// </summary>
    PluginManifest PluginBase.Metadata => PluginInfo;

    public bool IsEnabled { get; set; } = true;

    public IBatteryProvider CreateBatteryProvider() => new BatteryProvider2();
}
