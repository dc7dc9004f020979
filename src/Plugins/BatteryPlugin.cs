/*
 * Declares the plugin's manifest and hands out a battery provider for the host.
 */
using System;
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace Plugins;

public sealed class BatteryPlugin : PluginBase
{
    /// <summary>
    /// The fixed GUID is stored as its lowercase hyphenated string form.
    /// </summary>
    public static readonly PluginManifest DefaultMetadata = new()
    {
        Id = Guid.Parse("d6b1f2a0-9c4b-4d2e-8a15-6f3c9d2e1b48").ToString(),
        BrandName = "红龙",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "适用于 Redragon K707 普通蓝牙模式的电量监测与宏改写插件。",
        DescriptionEn = "Battery monitoring and macro-rewrite plugin for Redragon K707 in standard Bluetooth mode.",
        SupportedDevices = new[] { "Redragon K707 Standard Bluetooth" },
        Author = "EasyBluetooth"
    };

    /// <summary>
    /// Explicit interface implementation: Metadata is reachable only through a PluginBase
    /// reference, and every instance returns the same static manifest.
    /// </summary>
    PluginManifest PluginBase.Metadata => DefaultMetadata;

    /// <summary>
    /// Each call creates a new provider instance.
    /// </summary>
    public IBatteryProvider? CreateBatteryProvider() => new BatteryProvider3();

    public bool IsEnabled { get; set; } = true;
}
