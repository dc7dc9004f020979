/*
 * Declares the plugin's manifest and builds its battery provider, wiring BatteryProvider to
 * BleAdvertisementScanner for both live scanning and the paired-device lookup.
 */
using Battery.Plugins;
using BatteryScanning;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins3;

public sealed class BluetoothPlugin : PluginBase
{
    public static readonly PluginManifest pluginMetadata = new PluginManifest
    {
        Id = StringTable.Cda(),
        BrandName = StringTable.CdB(),
        DeviceSource = DeviceSource.Ikf,
        Is24GPlugin = false,
        Requires24GAddon = true,
        RequiresSystemBluetooth = true,
        SupportedDevices = new string[] { StringTable.Cdb() },
        SearchKeywords = new string[] { StringTable.CdC(), StringTable.Cdc(), StringTable.blh() },
        Description = StringTable.CdD(),
        DescriptionEn = StringTable.Cdd(),
        ImportantNotice = StringTable.CdE(),
        ImportantNoticeEn = StringTable.Cde(),
        Author = StringTable.kq(),
    };

    PluginManifest PluginBase.Metadata => pluginMetadata;

    public bool IsEnabled { get; set; }

    public IBatteryProvider CreateBatteryProvider()
    {
        // Each call returns a fresh provider with its own device table and instance id; the null
        // clock makes it use the system clock.
        return new BatteryScanning.BatteryProvider(
            callback => new BleAdvertisementScanner(callback),
            BleAdvertisementScanner.FindDevicesAsync,
            null);
    }
}
