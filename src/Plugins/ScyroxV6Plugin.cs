/*
 * Registers the SCYROX V6 reader as a 2.4G plugin. The static manifest supplies the localized
 * identity shown to the host, and CreateBatteryProvider returns a new ScyroxV6Provider on each
 * call.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins;

/// <summary>
/// SCYROX V6 (VID 0x3554, PID 0xF5F7) 电池读取插件
/// </summary>
public sealed class ScyroxV6Plugin : PluginBase
{
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = StringTable.ScyroxV6Id(),
        BrandName = StringTable.ScyroxV6BrandName(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.ScyroxV6DescriptionZh(),
        DescriptionEn = StringTable.ScyroxV6DescriptionEn(),
        SupportedDevices = [StringTable.ScyroxV6SupportedDevice()],
        Author = StringTable.ScyroxV6Author()
    };

    /// <summary>
    /// This is an explicit interface implementation, so Metadata is reachable only through a
    /// PluginBase reference. It always returns the same shared static manifest.
    /// </summary>
    PluginManifest PluginBase.Metadata => PluginInfo;

    public IBatteryProvider CreateBatteryProvider() => new ScyroxV6Provider();

    public bool IsEnabled { get; set; } = true;
}
