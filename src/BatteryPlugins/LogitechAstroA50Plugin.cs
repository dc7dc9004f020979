/*
 * Declares the battery plugin for first-generation ASTRO A50 headsets. A static manifest describes
 * it with localized text and marks it as a 2.4G plugin that needs no authorization. The plugin
 * hands out a battery provider whenever one is requested.
 */
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;

namespace BatteryPlugins;

/// <summary>
/// Logitech ASTRO A50 第 1 代无线耳机的电量插件。
/// </summary>
public sealed class LogitechAstroA50Plugin : PluginBase
{
    public static readonly PluginManifest Manifest = new()
    {
        Id = "plugin.logitech.astro-a50.battery",
        BrandName = Loc.Tr("produpdchfoen", "Logitech ASTRO A50 Battery Plugin", "Logitech ASTRO A50 电量插件"),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = Loc.Tr("amtokkpwefi", "Reads battery level (with charging state) from Logitech ASTRO A50 gen 1 wireless headsets over USB.", "读取 Logitech ASTRO A50 一代无线耳机的电量(连充电状态)。"),
        DescriptionEn = Loc.TrEn("amtokkpwefi", "Reads battery level (with charging state) from Logitech ASTRO A50 gen 1 wireless headsets over USB."),
        SupportedDevices = [Loc.Tr("otdipmeftof", "Logitech ASTRO A50 (Gen 1)", "Logitech ASTRO A50(一代)")],
        Author = Loc.Tr("ksqkfeojphqocej", "EasyBluetooth Community", "EasyBluetooth 社区")
    };

    /// <summary>
    /// Explicit implementation that returns the single static manifest, so every instance reports
    /// identical metadata.
    /// </summary>
    PluginManifest PluginBase.Metadata => Manifest;

    public bool IsEnabled { get; set; } = true;

    public IBatteryProvider CreateBatteryProvider()
    {
        // A new provider is created on every call; this class caches none.
        return new LunafuryBatteryProvider();
    }
}
