/*
 * Connects this keyboard source to the host. A static manifest is exposed through
 * PluginBase.Metadata, and IsEnabled toggles a plain field that starts true. CreateBatteryProvider
 * returns a new WobBatteryProvider on every call, so the providers share no state.
 */
namespace HidBatteryProviders
{
    using EasyBluetooth.Models;
    using EasyBluetooth.Services.Providers;
    using Localization;
    using System;
    using UsbCapture;

    public sealed class WobBatteryPlugin : PluginBase
    {
        public static readonly PluginManifest Descriptor = new()
        {
            Id = StringTable.WobPluginId(),
            BrandName = StringTable.WobBrandName(),
            DeviceSource = DeviceSource.Wob,
            Version = new Version(1, 0, 0),
            Is24GPlugin = true,
            RequiresAuthorization = false,
            Description = StringTable.WobDescription(),
            DescriptionEn = StringTable.WobDescriptionEn(),
            SupportedDevices = [StringTable.WobDisplayName()],
            Author = StringTable.PluginAuthor()
        };
        private bool enabled = true;

        PluginManifest PluginBase.Metadata => Descriptor;

        public bool IsEnabled
        {
            get => enabled;
            set => enabled = value;
        }

        /// <summary>
        /// Each provider gets its own scan lock, the default tick clock and the default layout
        /// reader.
        /// </summary>
        public IBatteryProvider CreateBatteryProvider()
        {
            IBatteryProvider provider = new WobBatteryProvider();
            return provider;
        }
    }
}
