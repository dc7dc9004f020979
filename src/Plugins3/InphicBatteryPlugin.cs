/*
 * Exposes INPHIC support to the host as a plugin. A single static manifest describes it and lists
 * the device names taken from DeviceRegistry when the class is first initialized. Each request for
 * a battery provider builds a fresh InphicBatteryProvider.
 */
using System;
using App.Codecs;
using UsbCapture;

using DeviceRegistry = App.Codecs.DeviceRegistry;
#pragma warning disable CS0419
namespace Plugins3;

/// <summary>
/// Plugin descriptor for INPHIC devices.
/// </summary>
public sealed class InphicBatteryPlugin : PluginBase
{
    /// <summary>
    /// Plugin metadata for INPHIC devices.
    /// </summary>
    public static readonly PluginManifest pluginMetadata = new PluginManifest
    {
        Id = "org.altemex.easybluetooth.inphic",
        BrandName = "INPHIC",
        Version = new Version(1, 1, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "支持 INPHIC（深爱信）无线耳机。每支耳机和充电仓分别汇报电量，按通用宏 ID 0xC6 分类。需要将 Windows 连接设置切换到「2.4G」模式关闭蓝牙功能。支持带The X蓝牙功能的产品。",
        DescriptionEn = "Supports earbuds and cases from INPHIC. Each earbud and its charging case report battery separately through the custom macro report ID 0xC6. Switch Windows connection settings to 2.4G mode to disable communication.",
        SupportedDevices = DeviceRegistry.SupportedNames,
        Author = "obleto",
    };

    /// <summary>
    /// Explicit interface implementation, reachable only through a PluginBase reference. Every
    /// instance returns the same static manifest.
    /// </summary>
    PluginManifest PluginBase.Metadata => pluginMetadata;

    /// <inheritdoc/>
    public EasyBluetooth.Services.Providers.IBatteryProvider CreateBatteryProvider()
    {
        // Nothing is cached, so each call yields a separate provider.
        return new InphicBatteryProvider();
    }

    /// <summary>
    /// Gets or sets whether the plugin is enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}
