/*
 * Plugin entry point that exposes one static manifest through an explicit interface property and
 * hands out battery providers. The manifest marks it as a 2.4G plugin that needs no authorization.
 */
using System;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins;

/// <summary>
/// 2.4G 接收器插件入口：提供插件描述并创建电量提供者。
/// </summary>
public sealed class DevicePlugin : PluginBase
{
    public static readonly PluginManifest DefaultMetadata = new PluginManifest
    {
        Id = StringTable.PluginId(),
        BrandName = StringTable.PluginBrandName(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.PluginDescription(),
        DescriptionEn = StringTable.PluginDescriptionEn(),
        SupportedDevices = new string[] { StringTable.SupportedDeviceName() },
        Author = StringTable.PluginAuthor()
    };

    PluginManifest PluginBase.Metadata => DefaultMetadata;

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Each call returns a new provider instance, so callers share no provider state.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider()
    {
        return new RoyalaxeBatteryProvider();
    }
}
