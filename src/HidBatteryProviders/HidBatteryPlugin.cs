/*
 * Declares the plugin manifest and a factory for its battery provider. PluginInfo.Id is the plugin
 * id the poller passes to every store call, and Is24GPlugin marks it as a receiver-based source.
 */
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace HidBatteryProviders
{
    /// <summary>
    /// HID source battery plugin
    /// </summary>
    public sealed class HidBatteryPlugin : PluginBase
    {
        public static readonly PluginManifest PluginInfo = new()
        {
            Id = "66214",
            BrandName = "Valkyrie GameSir",
            Version = new Version(1, 0, 0),
            Is24GPlugin = true,
            RequiresAuthorization = false,
            Description = "通过 24G 接收器连接的 NorreVel GameSir 官方鼠标电池量，电码速覆。",
            DescriptionEn = "",
            Author = "PelveTec"
        };
        PluginManifest PluginBase.Metadata => PluginInfo;

        /// <summary>
        /// Returns a new provider instance on each call.
        /// </summary>
        public IBatteryProvider CreateBatteryProvider() => new ValkyrieBatteryProvider();

        public bool IsEnabled { get; set; } = true;
    }
}
