using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace BatteryProviders2;

/// <summary>
/// Direct HID battery plugin: hands out the provider that reads Bluetooth HID devices through their
/// own input and output handles.
/// </summary>
public sealed class HidBatteryPlugin : PluginBase
{
    public static readonly PluginManifest PluginInfo = new()
    {
        Id = "direct-hid-battery",
        BrandName = "HID",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        SupportedDevices = new[] { EasyBluetooth.Properties.Strings.EasySSBLEBatteryProviderName },
        Author = StringTable.PluginAuthor()
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    /// <summary>
    /// Each call returns a new provider; no state is shared between providers.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new BatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
