/*
 * Describes the plugin through a static manifest and returns a new HidBatteryProvider2 on each
 * CreateBatteryProvider call; IsEnabled starts as true.
 */
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using App.Devices;
using Localization;
using UsbCapture;

namespace Plugins3;

public sealed class BatteryPluginFactory : PluginBase
{
    /// <summary>
    /// SupportedDevices lists the display names of both protocol profiles, the same names that
    /// DeviceRecord.Verify compares against.
    /// </summary>
    public static readonly PluginManifest Descriptor = new()
    {
        Id = StringTable.LangtuPluginId(),
        BrandName = StringTable.LangtuBrandName(),
        Version = new Version(1, 1, 0),
        Is24GPlugin = true,
        DeviceSource = DeviceSource.Langtu,
        RequiresAuthorization = false,
        Description = StringTable.LangtuDescription(),
        DescriptionEn = StringTable.LangtuDescriptionEn(),
        SupportedDevices = new[] { LangtuProtocol.PrimaryProfile.DeviceName, LangtuProtocol.SecondaryProfile.DeviceName },
        Author = StringTable.PluginAuthor()
    };

    PluginManifest PluginBase.Metadata => Descriptor;

    public IBatteryProvider CreateBatteryProvider()
    {
        return new HidBatteryProvider2();
    }

    public bool IsEnabled { get; set; } = true;
}
