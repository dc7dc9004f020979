/*
 * Describes the Weikav 2.4G battery plugin to the host through one shared manifest and creates a
 * new HidBatteryProvider on each CreateBatteryProvider call.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace HidBatteryProviders;

/// <summary>Weikav 2.4G battery provider. Requires no credentials or authorization.</summary>
public sealed class WeikavBatteryPlugin : PluginBase
{
    /// <summary>
    /// Every read returns the same static DefaultMetadata instance.
    /// </summary>
    PluginManifest PluginBase.Metadata => DefaultMetadata;

    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider();

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Built once when the class is initialised; the manifest lists the Weikav display name as its
    /// only supported device and marks the plugin as 2.4G with no authorization required.
    /// </summary>
    public static readonly PluginManifest DefaultMetadata = new()
    {
        Id = StringTable.WeikavPluginId(),
        BrandName = StringTable.WeikavBrandName(),
        DeviceSource = EasyBluetooth.Models.DeviceSource.Weikav,
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "Weikav 2.4G 电池插件：不需要密钥，也不需要授权码。",
        DescriptionEn = "Weikav 2.4G battery plugin: no keys or authorization code required.",
        SupportedDevices = new[] { StringTable.WeikavDisplayName() },
        Author = "EasyBluetooth"
    };
}
