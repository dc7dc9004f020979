/*
 * Builds the capture host's plugin entry. The static manifest is built once at type initialization
 * and lists the model labels of every non-dock registry row plus the values of Protocol.Z.rwk.
 * Each CreateBatteryProvider call returns a new U.
 */
using DeviceProtocol2;
using Localization;

namespace App.Battery;

public sealed class DongleBatteryPlugin : UsbCapture.PluginBase
{
    public static readonly UsbCapture.PluginManifest Descriptor = new UsbCapture.PluginManifest
    {
        Id = StringTable.aES(),
        BrandName = StringTable.bvP(),
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.bvp(),
        DescriptionEn = StringTable.bvQ(),
        SupportedDevices = EndpointRegistry.Endpoints
            .Where(e => !e.IsDock)
            .Select(e => e.Model)
            .Concat(Protocol.Z.rwk.Values)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray(),
        Author = StringTable.kq(),
    };

    UsbCapture.PluginManifest UsbCapture.PluginBase.Metadata => Descriptor;

    public EasyBluetooth.Services.Providers.IBatteryProvider? CreateBatteryProvider() =>
        new U();

    public bool IsEnabled { get; set; } = true;
}
