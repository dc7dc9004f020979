/*
 * Registers a plugin whose metadata comes from one static manifest and which creates a fresh HID
 * battery provider on each request.
 */
using System;
using Localization;
using UsbCapture;
using BatteryProviders;
using EasyBluetooth;
using EasyBluetooth.Services.Providers;

namespace HidBatteryProviders
{
    /// <summary>
    /// XINMENG Zero3 设备插件
    /// VID:PID 3151:5045
    /// </summary>
    public sealed class BatteryPlugin2 : PluginBase
    {
        /// <summary>
        /// Shared by every instance; it marks the plugin as a 2.4G plugin at version 1.0.0 that
        /// needs no authorization.
        /// </summary>
        public static readonly PluginManifest defaultMetadata = new PluginManifest
        {
            Id = StringTable.aet(),
            BrandName = StringTable.bMu(), 
            Version = new Version(1, 0, 0),
            Is24GPlugin = true,
            RequiresAuthorization = false,
            Description = StringTable.bMV(),
            DescriptionEn = StringTable.bMv(),
            SupportedDevices = new[] { StringTable.uS() },
            Author = StringTable.kq()
        };

        /// <summary>
        /// Explicit interface member, so the manifest is reached through PluginBase rather than
        /// through the class.
        /// </summary>
        PluginManifest PluginBase.Metadata => defaultMetadata;
        private bool isEnabled = true;
        public bool IsEnabled 
        { 
            get => isEnabled; 
            set => isEnabled = value; 
        }

        /// <summary>
        /// Returns a new provider per call; isEnabled is not checked here.
        /// </summary>
        public IBatteryProvider CreateBatteryProvider()
        {
            return new global::BatteryProviders.HidBatteryProvider();
        }
    }
}
