/*
 * Describes a 2.4G receiver plugin through a static manifest exposed as Metadata, and returns a
 * new HID battery provider on each CreateBatteryProvider call; IsEnabled reads and writes a flag
 * that starts true.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace BluetoothPlugins;

public sealed class BatteryPlugin : PluginBase
{
    /// <summary>
    /// Built once, when the type initializes; every text field comes from a StringTable lookup.
    /// </summary>
    public static readonly PluginManifest PluginMetadata = new PluginManifest
    {
        Id = StringTable.PluginId(),
        BrandName = StringTable.BrandName(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.PluginDescription(),
        DescriptionEn = StringTable.PluginDescriptionEn(),
        SupportedDevices = new[] { StringTable.ReceiverName() },
        Author = StringTable.PluginAuthor()
    };

    private bool isEnabled = true;

    PluginManifest PluginBase.Metadata => PluginMetadata;

    public IBatteryProvider CreateBatteryProvider()
    {
        return new HidBatteryProvider();
    }

    public bool IsEnabled
    {
        get => isEnabled;
        set => isEnabled = value;
    }
}
