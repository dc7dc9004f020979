/*
 * Publishes a battery plugin: a manifest, fixed once at type initialization, whose device list is
 * a hard-coded set of model names plus the distinct names from the known-device list, and a
 * factory that hands out HID battery providers. The host reads the manifest through Metadata and
 * obtains providers from CreateBatteryProvider.
 */
using System;
using System.Linq;
using EasyBluetooth.Services.Providers;
using Protocol;
using UsbCapture;

namespace BatteryProviders2;

public sealed class BatteryPlugin4 : PluginBase
{
    /// <summary>
    /// The spread calls GetKnownDevices once, when the type initializes, so later changes to that
    /// list are not seen. Distinct only removes repeats within the spread, so a known name equal to
    /// a fixed entry appears twice.
    /// </summary>
    public static readonly PluginManifest DefaultMetadata = new()
    {
        Id = "b3d7e2a1-5c8f-4d9e-a0b7-9e18f2c4a5d3",
        BrandName = "Xtreme Memory 蓝牙充电盒驱动",
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        SupportedDevices =
        [
            "EarFun Air Pro 4i",
            "EarFun Air Pro 4 Plus",
            "EarFun Air Pro 4S",
            "EarFun Air 2P 4S",
            "EarFun Air 2P 4X",
            "EarFun Air 4 ANC",
            "EarFun Air 4 Mini",
            "EarFun Air 4 Plus",
            "EarFun Air 4 Standard",
            "EarFun Air 4i",
            .. KnownDeviceList.GetKnownDevices().Select(device => device.Name).Distinct(),
        ],
        Description = "已适配并支持耳饭科技(Earfun) 的 Air 系列蓝牙耳机。\n" +
                    "您可以添加新的设备提供程序和增强,而是需要修改客户端源代码。",
        DescriptionEn = "This plugin has been adapted and supports the EarFun Air series Bluetooth headphones. You can add new device providers and enhancements without modifying the client source code.",
        Author = "seltavik"
    };

    /// <inheritdoc />
    PluginManifest PluginBase.Metadata => DefaultMetadata;

    public IBatteryProvider CreateBatteryProvider()
    {
        // Each call builds a fresh provider, so callers own the instance they receive and nothing
        // is shared between calls.
        return new HidBatteryProvider2();
    }

    public bool IsEnabled { get; set; } = true;
}
