/*
 * Publishes a fixed manifest for a battery plugin and creates a new HID-based battery provider
 * each time one is requested.
 */
using DeviceProtocol2;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace BatteryPlugins;

public sealed class BatteryPlugin3 : PluginBase
{
    public static readonly PluginManifest PluginInfo = new PluginManifest
    {
        Id = StringTable.aEs(),
        BrandName = StringTable.bye(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        SupportedDevices = KnownDevices.SupportedDisplayNames,
        RequiresAuthorization = false,
        Description = StringTable.bEx(),
        DescriptionEn = StringTable.bEY(),
        Author = StringTable.kq(),
    };

    /// <summary>
    /// Returns the shared static manifest, so every instance reports the same metadata.
    /// </summary>
    PluginManifest PluginBase.Metadata => PluginInfo;

    public bool IsEnabled { get; set; } = true;

    public IBatteryProvider CreateBatteryProvider()
    {
        // No provider is cached, so each call yields a separate instance.
        return new HidBatteryProvider();
    }
}
