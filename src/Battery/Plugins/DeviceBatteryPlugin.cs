/*
 * Declares the plugin entry point: a static manifest describing the plugin, an enabled flag, and a
 * factory that returns a new HidBatteryProvider4 on each call.
 */
using System;
using System.Linq;
using Devices;
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace Battery.Plugins
{
    public sealed class DeviceBatteryPlugin : PluginBase
    {
        /// <summary>
        /// The supported device list is two fixed entries followed by the display name of every
        /// model in DeviceLookup.Models, so a model added there is listed here too.
        /// </summary>
        public static readonly PluginManifest DefaultMetadata = new()
        {
            Id = "ganss",
            BrandName = "华为 GANSS",
            Version = new Version(1, 0, 0),
            Is24GPlugin = true,
            RequiresAuthorization = false,
            SupportedDevices = new[]
            {
                "ff00-0014",
                "LightPage"
            }.Concat(DeviceLookup.Models.Select(static profile => profile.DisplayName)).ToArray(),
            Description = "标准 Input 外设遥测",
            DescriptionEn = "Standard Input telemetry",
            Author = "Example Author"
        };

        PluginManifest PluginBase.Metadata => DefaultMetadata;

        public bool IsEnabled { get; set; } = true;

        public IBatteryProvider CreateBatteryProvider()
        {
            return new HidBatteryProvider4();
        }
    }
}
