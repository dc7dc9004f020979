/*
 * Declares a battery plugin. Descriptor is both the static manifest and the PluginBase metadata.
 * Each CreateBatteryProvider call returns a new HidBatteryProvider, and IsEnabled starts true.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace App.Battery;

public sealed class BatteryPlugin : PluginBase
{
    /// <inheritdoc/>
    PluginManifest PluginBase.Metadata => Descriptor;

    /// <inheritdoc/>
    public bool IsEnabled { get; set; } = true;

    /// <inheritdoc/>
    public IBatteryProvider? CreateBatteryProvider() => new HidBatteryProvider();

    /// <summary>
    /// Built once for the type. Id, names and descriptions come from StringTable, and the device
    /// list holds the two display names DeviceProtocol4 also returns.
    /// </summary>
    public static readonly PluginManifest Descriptor = new()
    {
        Id = StringTable.PluginId(),
        BrandName = StringTable.PluginBrandName(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.PluginDescription(),
        DescriptionEn = StringTable.PluginDescriptionEn(),
        SupportedDevices = new[] { StringTable.MhDisplayName(), StringTable.ShDisplayName() },
        Author = StringTable.PluginAuthor()
    };
}
