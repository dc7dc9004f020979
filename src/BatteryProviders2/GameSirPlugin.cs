/*
 * Describes the GameSir 2.4G plugin through one static manifest and, on each CreateBatteryProvider
 * call, returns a new HidBattery2 provider.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace BatteryProviders2;

/// <summary>
/// Plugin entry for GameSir controllers; HidBattery2.HidBatteryProvider registers under PluginInfo.Id.
/// </summary>
public sealed class GameSirPlugin : PluginBase
{
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = "gamesir-2.4g-plugin",
        BrandName = "GameSir",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Gamesir,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "GameSir 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    /// <summary>
    /// An explicit implementation, so Metadata is reachable only through PluginBase and always
    /// returns the shared static PluginInfo.
    /// </summary>
    PluginManifest PluginBase.Metadata => PluginInfo;

    public IBatteryProvider CreateBatteryProvider() => new global::HidBattery2.HidBatteryProvider();

    /// <summary>
    /// Starts true, so the plugin is enabled until something sets it false.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}
