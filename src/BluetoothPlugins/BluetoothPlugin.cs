using System;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace BluetoothPlugins;

/// <summary>
/// Plugin registering a 2.4 GHz device family and its battery provider.
/// </summary>
public sealed class BluetoothPlugin : PluginBase
{
    /// <summary>Manifest describing this plugin.</summary>
    public static readonly PluginManifest DefaultMetadata = new PluginManifest
    {
        Id = StringTable.GetPluginId(),
        BrandName = StringTable.GetBrandName(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.GetDescription(),
        DescriptionEn = StringTable.GetDescriptionEn(),
        SupportedDevices = new string[]
        {
            StringTable.GetSupportedDevice1(),
            StringTable.GetSupportedDevice2(),
            StringTable.GetSupportedDevice3(),
            StringTable.GetSupportedDevice4()
        },
        Author = StringTable.GetAuthor()
    };

    /// <summary>
    /// Every instance shares the same static manifest object, so a change made through one instance
    /// shows up in all of them.
    /// </summary>
    PluginManifest PluginBase.Metadata => DefaultMetadata;

    /// <summary>Whether the plugin is active.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Creates the battery provider for this device family.</summary>
    public IBatteryProvider CreateBatteryProvider()
    {
        // Each call returns a new provider instance, so the caller owns it and decides how long it
        // lives.
        return new global::App.Audeze.AudezeBatteryProvider();
    }
}
