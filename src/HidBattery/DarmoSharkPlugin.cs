/*
 * Describes the DarmoShark 2.4G plugin to the host through a static manifest that holds its
 * identity, version 1.0.0 and listed devices. Each CreateBatteryProvider call returns a new
 * provider instance. The plugin starts enabled, and IsEnabled can be changed afterwards.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace HidBattery;

public sealed class DarmoSharkPlugin : PluginBase
{
    public static readonly PluginManifest DefaultMetadata = new()
    {
        Id = StringTable.DarmoSharkPluginId(),
        BrandName = StringTable.DarmoSharkBrandName(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.DarmoSharkDescription(),
        DescriptionEn = StringTable.DarmoSharkDescriptionEn(),
        SupportedDevices =
        [
            StringTable.DarmoSharkM9Name(),
            StringTable.DarmoSharkModel140Name(),
            StringTable.DarmoSharkM5ProName(),
        ],
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => DefaultMetadata;

    public IBatteryProvider CreateBatteryProvider()
        => new HidBatteryProvider3();

    public bool IsEnabled { get; set; } = true;
}
