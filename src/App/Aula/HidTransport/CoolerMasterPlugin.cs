/*
 * Declares the plugin's manifest and creates its battery providers.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace App.Aula.HidTransport;

public sealed class CoolerMasterPlugin : PluginBase
{
    /// <summary>
    /// Shared static manifest. BatteryProvider reads its Id as the PluginId of every registration
    /// and update it sends.
    /// </summary>
    public static readonly PluginManifest Descriptor = new()
    {
        Id = StringTable.CoolerMasterId,
        BrandName = StringTable.CoolerMaster,
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.DescCoolerMasterBattery,
        DescriptionEn = StringTable.CoolerMasterDescriptionEn,
        SupportedDevices = new[] { StringTable.CK721 },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => Descriptor;
    /// <summary>
    /// Each call returns a new provider with its own device table and lock, so separate providers
    /// share no state.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider()
    {
        return new BatteryProvider();
    }

    /// <summary>
    /// The plugin starts enabled.
    /// </summary>
    private bool _isEnabled = true;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }
}
