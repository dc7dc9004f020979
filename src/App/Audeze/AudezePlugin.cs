/*
 * Registers the Audeze 2.4G plugin with the host: a static manifest describes it, the explicitly
 * implemented PluginBase.Metadata returns that manifest, and the plugin starts enabled.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace App.Audeze;

/// <summary>
/// Plugin entry for Audeze headsets (VID 0x3329); the provider is AudezeBatteryProvider.
/// </summary>
public sealed class AudezePlugin : PluginBase
{
    public static readonly PluginManifest Descriptor = new()
    {
        Id = "audeze-2.4g-plugin",
        BrandName = "Audeze",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Audeze,
        RequiresAuthorization = false,
        SupportedDevices = new[] { StringTable.Uf() },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => Descriptor;

    /// <summary>
    /// Each call builds a separate AudezeBatteryProvider; no provider instance is cached here.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new AudezeBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
