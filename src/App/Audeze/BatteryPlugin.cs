/*
 * Describes the plugin through a static manifest and hands out battery providers. The manifest
 * lists four supported device names, and the explicit PluginBase.Metadata property returns that
 * same static instance. CreateBatteryProvider builds a new provider on every call. IsEnabled is a
 * plain flag that starts true and is not consulted here.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace App.Audeze;

public sealed class BatteryPlugin : PluginBase
{
    public static readonly PluginManifest PluginMetadata = new()
    {
        Id = StringTable.GetString3195(),
        BrandName = StringTable.GetString12214(),
        Version = new Version(1, 1, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.GetString12215(),
        DescriptionEn = StringTable.GetString12216(),
        SupportedDevices =
        [
            StringTable.GetString1975(),
            StringTable.GetString1976(),
            StringTable.GetString1977(),
            StringTable.GetString1978()
        ],
        Author = StringTable.GetString1125()
    };

    private bool _isEnabled = true;
    
    PluginManifest PluginBase.Metadata => PluginMetadata;

    public IBatteryProvider CreateBatteryProvider() => new Agm535RBatteryProvider();

    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }
}
