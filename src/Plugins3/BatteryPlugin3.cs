/*
 * Describes the plugin through one static manifest and hands out battery providers. The manifest
 * is built once from localized strings and is shared by every instance through the Metadata
 * implementation.
 */
namespace Plugins3;

public sealed class BatteryPlugin3 : global::UsbCapture.PluginBase
{
    public static readonly global::UsbCapture.PluginManifest DefaultMetadata = new()
    {
        Id = Localization.StringTable.GetPluginId(),
        BrandName = Localization.StringTable.GetBrandName(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Lingbao,
        Description = Localization.StringTable.GetDescription(),
        DescriptionEn = Localization.StringTable.GetDescriptionEn(),
        SupportedDevices = new[] { Localization.StringTable.GetDisplayName() },
        SearchKeywords = new[] { Localization.StringTable.GetSearchKeyword1(), Localization.StringTable.GetSearchKeyword2(), Localization.StringTable.GetSearchKeyword3() },
        Author = Localization.StringTable.GetAuthor()
    };
    /// <summary>
    /// This is an explicit implementation, so Metadata is reachable only through a PluginBase
    /// reference, while DefaultMetadata can be read without an instance.
    /// </summary>
    global::UsbCapture.PluginManifest global::UsbCapture.PluginBase.Metadata => DefaultMetadata;

    public EasyBluetooth.Services.Providers.IBatteryProvider CreateBatteryProvider()
    {
        // Each call yields a separate provider instance.
        return new BatteryMonitor();
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }
    /// <summary>
    /// Plugins start enabled, and nothing in this class reads the flag.
    /// </summary>
    private bool _isEnabled = true;
}
