/*
 * Declares the Sony plugin to the host through a static manifest whose Id is the literal
 * "generic-input-plugin". Metadata returns that one Descriptor object. IsEnabled starts true, so
 * the plugin counts as enabled until a caller sets it false.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace HidBatteryProviders;

/// <summary>
/// Plugin entry for the generic input provider (Sony, VID 0x054C).
/// </summary>
public sealed class BatteryPlugin5 : PluginBase
{
    public static readonly PluginManifest Descriptor = new()
    {
        Id = "generic-input-plugin",
        BrandName = "Sony",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Sony,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "Sony INZONE" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => Descriptor;

    /// <summary>
    /// A new HidBatteryProvider5 on each call, so any state lives in the provider the caller keeps.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider5();

    public bool IsEnabled { get; set; } = true;
}
