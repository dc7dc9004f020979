/*
 * Describes one 2.4G battery plugin through a static manifest, hands out a new
 * GloriousBatteryProvider on each CreateBatteryProvider call, and keeps an enable flag the host
 * can toggle.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Battery.Plugins;

public sealed class Hs98tPlugin : PluginBase
{
    public static readonly PluginManifest Descriptor = new()
    {
        Id = StringTable.Hs98tPluginId(),
        BrandName = StringTable.Hs98tBrandName(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.Hs98tDescription(),
        DescriptionEn = StringTable.Hs98tDescriptionEn(),
        SupportedDevices = [StringTable.Hs98tSupportedDevice()],
        Author = StringTable.PluginAuthor()
    };

    /// <summary>
    /// This explicitly implements the PluginBase member, so the manifest is reached only through
    /// the interface and is always the same static Descriptor instance.
    /// </summary>
    PluginManifest PluginBase.Metadata => Descriptor;

    public IBatteryProvider CreateBatteryProvider() => new GloriousBatteryProvider();

    private bool _isEnabled = true;
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
        }
    }
}
