/*
 * Describes a 2.4G battery plugin for the brand through a static manifest whose supported device
 * names come from Protocol2. Each CreateBatteryProvider call returns a new CachedBatteryProvider.
 */
using App.Codecs;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Battery.Plugins;

public sealed class IkbcPlugin : PluginBase
{
    /// <summary>
    /// Plugins start enabled. The flag is only stored and read here.
    /// </summary>
    private bool isEnabled = true;

    public static readonly PluginManifest DefaultMetadata = new()
    {
        Id = StringTable.PluginId(),
        BrandName = StringTable.BrandName(),
        Version = new global::System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = global::EasyBluetooth.Models.DeviceSource.Ikbc,
        Description = StringTable.PluginDescription(),
        DescriptionEn = StringTable.PluginDescriptionEn(),
        SupportedDevices = Protocol2.SupportedNames,
        SearchKeywords = [StringTable.BrandName(), StringTable.SearchKeyword1(), StringTable.SearchKeyword2()],
        Author = StringTable.PluginAuthor()
    };

    public IBatteryProvider CreateBatteryProvider()
    {
        return new CachedBatteryProvider();
    }

    /// <summary>
    /// Implemented explicitly, so Metadata is reachable only through PluginBase and always returns
    /// the shared static manifest.
    /// </summary>
    PluginManifest PluginBase.Metadata => DefaultMetadata;

    public bool IsEnabled
    {
        get => isEnabled;
        set => isEnabled = value;
    }
}
