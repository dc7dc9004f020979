/*
 * Registers the Dell 2.4G plugin with fixed metadata and returns a new HidBatteryProvider2 on each
 * CreateBatteryProvider call.
 */
using System;
using System.Linq;
using Devices2;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace HidBattery;

public sealed class DellPlugin : PluginBase
{
    PluginManifest PluginBase.Metadata => _metadata;

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// SupportedDevices is built once from KnownDevices.Entries, e.g. "Dell KM7321" for the first
    /// entry.
    /// </summary>
    private static readonly PluginManifest _metadata = new()
    {
        Id = Protocol2.PluginId,
        DeviceSource = DeviceSource.Dell,
        BrandName = "Dell",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "戴尔 2.4G 伪无线键鼠 Report 0x08 掉线电量（协议 v2.0 多设备/v1.1 单设备）",
        DescriptionEn = "Dell 2.4G pseudo-wireless offline battery via Report 0x08 (v2.0 multi-device/v1.1 single)",
        SupportedDevices = [.. KnownDevices.Entries.Select(device => device.Name)],
        Author = "EasyBluetooth",
    };

    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider2();
}
