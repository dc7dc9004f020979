/*
 * Exposes the Vter battery plugin to the host. One static manifest is built when the class is
 * first used, and Id is taken from StringTable.PluginId() at that point. The explicit Metadata
 * member returns that same object, and CreateBatteryProvider builds the provider the host uses.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace HidBatteryProviders;

/// <summary>
/// Plugin entry for Vter devices; the Id is the one HidBatteryProvider4 registers under.
/// </summary>
public sealed class BatteryPlugin4 : PluginBase
{
    public static readonly PluginManifest Descriptor = new()
    {
        Id = StringTable.PluginId(),
        BrandName = "Vter",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Vter,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "Vter 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    /// <summary>
    /// Being an explicit PluginBase member, Metadata is reachable only through a PluginBase
    /// reference and always returns the shared Descriptor.
    /// </summary>
    PluginManifest PluginBase.Metadata => Descriptor;

    /// <summary>
    /// Each call builds a new HidBatteryProvider4; the plugin keeps no provider instance itself.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider4();

    public bool IsEnabled { get; set; } = true;
}
