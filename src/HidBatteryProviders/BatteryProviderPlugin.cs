/*
 * Supplies a battery provider together with a static plugin manifest. Metadata is implemented
 * explicitly for PluginBase, so it is reachable only through a PluginBase-typed reference, and it
 * returns the same static PluginMetadata instance every time. IsEnabled is a plain stored flag.
 */
using System;
using UsbCapture;
using Localization;
using EasyBluetooth.Services.Providers;

namespace HidBatteryProviders;

/// <summary>
/// 2.4G 电池插件
/// 
/// 功能特性：
/// - 创建电池服务提供者
/// - 标记为 2.4G 插件，不需要特殊授权
/// </summary>
public sealed class BatteryProviderPlugin : PluginBase
{
    /// <summary>
    /// 获取插件元数据
    /// </summary>
    PluginManifest PluginBase.Metadata => PluginMetadata;
    
    /// <summary>
    /// 创建电池服务提供者
    /// </summary>
    /// <returns>电池服务提供者实例</returns>
    public IBatteryProvider CreateBatteryProvider()
    {
        // Each call builds a new provider; no instance is cached or shared between calls.
        return new VaxeeBatteryProvider();
    }
    
    /// <summary>
    /// 获取或设置插件是否启用
    /// </summary>
    public bool IsEnabled
    {
        get => isEnabled;
        set => isEnabled = value;
    }
    
    /// <summary>
    /// Starts as true, so a new plugin counts as enabled until the setter is given false; nothing
    /// else in this class reads it.
    /// </summary>
    private bool isEnabled = true;

    /// <summary>
    /// 插件元数据
    /// </summary>
    public static readonly PluginManifest PluginMetadata = new()
    {
        Id = StringTable.GetPluginId(),
        BrandName = StringTable.GetBrandName(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,  // 标记为2.4G插件
        RequiresAuthorization = false,  // 不需要特殊授权
        Description = StringTable.GetDescription(),
        DescriptionEn = StringTable.GetDescription(),
        SupportedDevices = new[] { StringTable.GetSupportedDevices() },
        Author = StringTable.GetAuthor()
    };
}
