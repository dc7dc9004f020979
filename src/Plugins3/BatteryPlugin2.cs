/*
 * Exposes a 2.4G battery plugin that needs no authorization. Its manifest is shared, and each call
 * hands out a new HidBatteryProvider4.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins3;

public sealed class BatteryPlugin2 : PluginBase
{
    private bool enabled = true;
    /// <summary>
    /// SupportedDevices lists the same eight strings GetModelName returns, in the same model order.
    /// </summary>
    public static readonly PluginManifest PluginInfo = new PluginManifest
    {
        Id = StringTable.aeh(),
        BrandName = StringTable.CDx(),
        Version = new System.Version(1, 2, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.CDY(),
        DescriptionEn = StringTable.CDy(),
        SupportedDevices = new[] { StringTable.tm(), StringTable.tN(), StringTable.tM(), StringTable.tn(), StringTable.tO(), StringTable.to(), StringTable.tP(), StringTable.tp() },
        Author = StringTable.kq()
    };

    PluginManifest PluginBase.Metadata => PluginInfo;

    /// <summary>
    /// 启用/禁用插件
    /// </summary>
    public bool IsEnabled
    {
        get
        {
            return enabled;
        }
        set
        {
            enabled = value;
        }
    }

    /// <summary>
    /// No provider is cached; every call builds a fresh one.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider()
    {
        return new HidBatteryProvider4();
    }
}
