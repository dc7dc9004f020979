/*
 * Describes a plugin to the host: a static manifest of localized names, search keywords and flags
 * (needs system Bluetooth and the 2.4G add-on, is not itself a 2.4G plugin), a battery-provider
 * factory and an enable switch the host can set.
 */
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace App.Aula.HidTransport;

public sealed class BoseQuietComfortPlugin : PluginBase
{
    public static readonly PluginManifest DefaultMetadata = new()
    {
        Id = StringTable.BosePluginId(),
        BrandName = StringTable.BoseBrandName(),
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = false,
        Requires24GAddon = true,
        DeviceSource = DeviceSource.Bose,
        RequiresSystemBluetooth = true,
        Description = StringTable.BoseDescription(),
        DescriptionEn = StringTable.BoseDescriptionEn(),
        SupportedDevices = new[] { StringTable.DefaultDeviceName() },
        SearchKeywords = new[] { StringTable.BoseSearchKeyword(), StringTable.BoseSearchKeyword2(), StringTable.BoseSearchKeyword3() },
        Author = StringTable.PluginAuthor()
    };

    PluginManifest PluginBase.Metadata => DefaultMetadata;

    /// <summary>
    /// Each call builds a new provider instance, so the caller owns what it gets.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider()
        => new global::BatteryDevices.BatteryProvider();

    public bool IsEnabled { get; set; }
}
