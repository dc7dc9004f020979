/*
 * Registers a Pulsar 2.4G plugin: its static manifest carries the Pulsar id, brand and device
 * source, the explicitly implemented PluginBase.Metadata returns it, and each
 * CreateBatteryProvider call yields a new HidBatteryProvider2.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace App.Audeze;

/// <summary>
/// Plugin entry for Pulsar/Lamzu mice; the provider is App.Battery.HidBatteryProvider2.
/// </summary>
public sealed class AudezePlugin2 : PluginBase
{
    public static readonly PluginManifest Descriptor = new()
    {
        Id = "pulsar-2.4g-plugin",
        BrandName = "Pulsar",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Pulsar,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "Pulsar 2.4G" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => Descriptor;

    /// <summary>
    /// The global:: prefix makes App.Battery resolve from the root namespace, whatever names the
    /// enclosing App.Audeze namespaces declare.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new global::App.Battery.HidBatteryProvider2();

    public bool IsEnabled { get; set; } = true;
}
