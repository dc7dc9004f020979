/*
 * Describes a Sony earphone plugin through one shared static manifest and supplies a fresh default
 * battery provider on request.
 */
using System;
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace Battery.Plugins;

public sealed class BatteryPlugin : PluginBase
{
    /// <summary>
    /// Explicit implementation, so Metadata is visible only through a PluginBase reference and
    /// always returns the same static PluginInfo object.
    /// </summary>
    PluginManifest PluginBase.Metadata => PluginInfo;

    /// <summary>
    /// Creates a new provider on every call; nothing is cached here.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider()
    {
        return new DefaultBatteryProvider();
    }

    /// <summary>
    /// Starts as true; this class never reads it.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public static readonly PluginManifest PluginInfo = new()
    {
        Id = "com.easybluetooth.plugin.sony",
        BrandName = "Sony",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "Sony 耳机支持",
        DescriptionEn = "Sony earphones support",
        SupportedDevices = ["WF-1000XM5", "WH-1000XM5", "WH-1000XM4", "WF-1000XM4", "WF-SP800N", "WH-XB910N", "WF-XB700"],
    };
}
