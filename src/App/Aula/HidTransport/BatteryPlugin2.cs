/*
 * Declares a built-in 2.4G plugin. Its static manifest is returned through the explicit
 * `PluginBase.Metadata` member, it hands out a battery provider, and it keeps an enable flag. The
 * supported-device list is built from the catalog's product names plus one extra entry, with
 * duplicates removed.
 */
using Devices2;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace App.Aula.HidTransport
{
    /// <summary>
    /// 内置插件（2.4G）。负责声明自身元数据、提供服务提供者。
    /// </summary>
    public sealed class BatteryPlugin2 : PluginBase
    {
        /// <summary>插件元数据（厂商名单一事实来源见 <see cref="DeviceCatalog3.Products"/>）。</summary>
        public static readonly PluginManifest PluginMetadata = new()
        {
            Id = StringTable.aer(),
            BrandName = StringTable.Ckn(),
            Version = new Version(1, 0, 0),
            Is24GPlugin = true,
            RequiresAuthorization = false,
            Description = StringTable.CkO(),
            DescriptionEn = StringTable.Cko(),
            SupportedDevices = DeviceCatalog3.Products.Values.Select(n => n.Name).Append(StringTable.Up()).Distinct().ToArray(),
            Author = StringTable.kq()
        };
        PluginManifest PluginBase.Metadata => PluginMetadata;

        /// <summary>
        /// A new provider instance is created on every call, so callers do not share provider
        /// state.
        /// </summary>
        public IBatteryProvider CreateBatteryProvider() { return new BitDoBatteryProvider(); }

        /// <summary>
        /// Plugins start enabled until something sets `IsEnabled` to false.
        /// </summary>
        private bool _isEnabled = true;

        public bool IsEnabled
        {
            get => _isEnabled;
            set => _isEnabled = value;
        }
    }
}
