/*
 * Registers a 2.4G battery plugin. A single static manifest, whose text fields all come from the
 * string table, is exposed through the explicit Metadata property, and CreateBatteryProvider
 * returns a new BatteryProvider on each call.
 */
using System;
using EasyBluetooth.Services.Providers;

namespace HidBatteryProviders;

public sealed class BatteryPlugin3 : UsbCapture.PluginBase
{
    public static readonly UsbCapture.PluginManifest PluginInfo = new()
    {
        Id = Localization.StringTable.aEV(),
        BrandName = Localization.StringTable.bok(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = Localization.StringTable.boL(),
        DescriptionEn = Localization.StringTable.bol(),
        SupportedDevices = [Localization.StringTable.uN()],
        Author = Localization.StringTable.kq()
    };

    /// <summary>
    /// Explicit interface implementation, so Metadata is reachable only through a PluginBase
    /// reference, and it always returns the same shared PluginInfo instance.
    /// </summary>
    UsbCapture.PluginManifest UsbCapture.PluginBase.Metadata => PluginInfo;

    public IBatteryProvider CreateBatteryProvider() => new BatteryProvider();

    /// <summary>
    /// Starts enabled; this class only stores the flag and reads it back.
    /// </summary>
    private bool isEnabled = true;
    public bool IsEnabled { get => isEnabled; set => isEnabled = value; }
}
