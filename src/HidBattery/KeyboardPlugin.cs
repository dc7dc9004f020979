/*
 * Exposes the plugin to its host: a fixed manifest through Metadata, an IsEnabled switch that
 * starts true, and a new HidBatteryProvider5 from each CreateBatteryProvider call.
 */
using UsbCapture;
using Version = System.Version;

namespace HidBattery
{
    public sealed class KeyboardPlugin : PluginBase
    {
        public EasyBluetooth.Services.Providers.IBatteryProvider CreateBatteryProvider()
        {
            return new HidBatteryProvider5();
        }

        PluginManifest PluginBase.Metadata => PluginInfo;

        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                isEnabled = value;
            }
        }

        private bool isEnabled = true;

        /// <summary>
        /// Built once during static initialization; SupportedDevices takes the deduplicated array
        /// from DeviceCatalog2.Names at that moment, and Metadata returns this same instance on
        /// every call.
        /// </summary>
        public static readonly PluginManifest PluginInfo = new PluginManifest
        {
            Id = Localization.StringTable.PluginId(),
            BrandName = Localization.StringTable.PluginBrandName(),
            Version = new Version(2, 0, 0),
            Is24GPlugin = true,
            RequiresAuthorization = false,
            Description = Localization.StringTable.PluginDescription(),
            DescriptionEn = Localization.StringTable.PluginDescriptionEn(),
            SupportedDevices = Devices2.DeviceCatalog2.Names,
            Author = Localization.StringTable.PluginAuthor()
        };
    }
}
