/*
 * Registers a 2.4G battery plugin: a static manifest describes it, and each CreateBatteryProvider
 * call hands back a new DeviceBatteryProvider.
 */
using System;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace BatteryProviders2 {
    /// <summary>
    /// 2.4G 外设电池插件。
    /// </summary>
    public sealed class BatteryPlugin2 : PluginBase {
        public static readonly PluginManifest Info = new PluginManifest {
            Id = StringTable.aem(),
            BrandName = StringTable.CGs(),
            Version = new Version(1, 0, 0),
            Is24GPlugin = true,
            RequiresAuthorization = false,
            Description = StringTable.CGT(),
            DescriptionEn = StringTable.CGt(),
            SupportedDevices = new[] { StringTable.tv() },
            Author = StringTable.kq(),
        };

        /// <summary>
        /// This is an explicit implementation, so Metadata is reachable only through a PluginBase
        /// reference, and every instance returns the same static Info object.
        /// </summary>
        PluginManifest PluginBase.Metadata => Info;

        public IBatteryProvider CreateBatteryProvider()
        {
            return new DeviceBatteryProvider();
        }

        /// <summary>插件启用状态，默认启用。</summary>
        public bool IsEnabled { get; set; } = true;
    }
}
