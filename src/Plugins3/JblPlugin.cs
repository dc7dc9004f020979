/*
 * Describes the plugin to the host through a static manifest and returns a new battery provider on
 * each CreateBatteryProvider call.
 */
using System;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins3;

/// <summary>
/// JBL / Harman 设备电量插件。
/// </summary>
public sealed class JblPlugin : PluginBase
{
    /// <summary>
    /// Built once for the type, so every Metadata read returns this same instance.
    /// </summary>
    public static readonly PluginManifest Manifest = new()
    {
        Id = StringTable.MetadataId(),
        BrandName = StringTable.Brand(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.DescriptionZh(),
        DescriptionEn = StringTable.DescriptionEn(),
        SupportedDevices = [StringTable.SupportedDevice()],
        Author = StringTable.Author()
    };

    PluginManifest PluginBase.Metadata => Manifest;

    /// <summary>
    /// Starts enabled; callers may switch it.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider3();
}
