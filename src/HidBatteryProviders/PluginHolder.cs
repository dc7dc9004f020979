/*
 * Registers a plugin whose manifest uses DeviceSource.Unknown and the literal Id "test-plugin".
 * CreateBatteryProvider returns a fresh TestBatteryProvider per call. IsEnabled starts true, so
 * the host sees the plugin as active unless a caller turns it off.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace HidBatteryProviders;

/// <summary>
/// Placeholder plugin holding the development TestBatteryProvider, which reports nothing.
/// </summary>
public sealed class PluginHolder : PluginBase
{
    public static readonly PluginManifest Descriptor = new()
    {
        Id = "test-plugin",
        BrandName = "Test",
        Version = new System.Version(1, 0, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Unknown,
        RequiresAuthorization = false,
        SupportedDevices = new[] { "TEST_DEVICE" },
        Author = StringTable.PluginAuthor(),
    };

    PluginManifest PluginBase.Metadata => Descriptor;

    public IBatteryProvider CreateBatteryProvider() => new TestBatteryProvider();

    public bool IsEnabled { get; set; } = true;
}
