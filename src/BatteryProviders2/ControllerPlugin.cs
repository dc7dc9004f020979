/*
 * Builds a plugin whose manifest is created once in a static field and marked as a 2.4G plugin
 * that needs no authorization. The interface's Metadata property hands back that same shared
 * instance. Each CreateBatteryProvider call builds a new provider object, so callers do not share
 * provider state through the plugin.
 */
using System;
using System.Linq;
using Devices;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace BatteryProviders2;

/// <summary>
/// Plugin that supplies the battery provider for 2.4G controllers.
/// </summary>
public sealed class ControllerPlugin : PluginBase
{
    /// <summary>
    /// Created once with the type; SupportedDevices is an array copy of DeviceModels2.Names taken
    /// at that moment.
    /// </summary>
    public static readonly PluginManifest Info = new PluginManifest
    {
        Id = StringTable.PluginId(),
        BrandName = StringTable.BrandName(),
        Version = new Version(1, 5, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.PluginDescription(),
        DescriptionEn = StringTable.PluginDescriptionEn(),
        SupportedDevices = DeviceModels2.Names.ToArray(),
        Author = StringTable.PluginAuthor()
    };

    PluginManifest PluginBase.Metadata => Info;

    /// <summary>
    /// Whether the plugin is enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public IBatteryProvider CreateBatteryProvider()
    {
        return new FlydigiBatteryProvider();
    }
}
