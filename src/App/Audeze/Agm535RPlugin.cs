/*
 * Registers the AGM535R battery provider as a 2.4G plugin with a static manifest. Each
 * CreateBatteryProvider call returns a fresh provider with its own tracked devices and refresh
 * gate.
 */
using System;
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace App.Audeze;

/// <summary>
/// Plugin entry for the Antgamer AGM535R dongle gamepad battery provider.
/// </summary>
public sealed class Agm535RPlugin : PluginBase
{
    public static readonly PluginManifest ProviderMetadata = new()
    {
        Id = DongleNames.Antgamer.VariantId,
        BrandName = DongleNames.Antgamer.Brand,
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "支持针对旧版 Antgamer AGM535R 加密性能监控信息的解析插件",
        DescriptionEn = "Provides a plugin that parses legacy encrypted Antgamer AGM535R performance monitoring data.",
        SupportedDevices = [DongleNames.Antgamer.Model],
        Author = "EasyBluetooth"
    };

    PluginManifest PluginBase.Metadata => ProviderMetadata;

    public IBatteryProvider CreateBatteryProvider() => new Agm535RBatteryProvider();

    /// <summary>
    /// Enabled by default; this class only stores the flag.
    /// </summary>
    private bool _isEnabled = true;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }
}
