/*
 * Registers a plugin under a fixed manifest and hands out battery providers. The manifest is one
 * shared static instance, while each CreateBatteryProvider call builds a new HidBatteryProvider4.
 */
using System;
using EasyBluetooth.Services.Providers;
using UsbCapture;
using Localization;

namespace HidBattery;

public sealed class BatteryProviderFactory : PluginBase
{
    /// <summary>
    /// Metadata is an explicit interface member, so it is reachable only through PluginBase.
    /// </summary>
    PluginManifest PluginBase.Metadata => defaultMetadata;

    public bool IsEnabled { get; set; } = true;

    public static readonly PluginManifest defaultMetadata = new()
    {
        Id = StringTable.aeD(),
        BrandName = StringTable.Cjf(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.CjG(),
        DescriptionEn = StringTable.Cjg(),
        SupportedDevices = [StringTable.Td(), StringTable.TE(), StringTable.Te(), StringTable.CjF()],
        Author = StringTable.kq()
    };

    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider4();
}
