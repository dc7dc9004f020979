using EasyBluetooth.Services.Providers;
using Protocol;
using UsbCapture;

namespace HidBattery;

/// <summary>
/// EVOWORKS 2.4G dongle (VID 0x36B0 / PID 0x3002) 的电量插件。
/// </summary>
public sealed class EvoworksBatteryPlugin : PluginBase
{
    /// <summary>
    /// The supported-device names are the same strings that ModelResolver matches, so changing a
    /// model's device name changes both what is listed and what resolves.
    /// </summary>
    public static readonly PluginManifest pluginInfo = new()
    {
        Id = BatteryPlugin.PluginId,
        BrandName = BatteryPlugin.BrandName,
        Version = new Version(1, 1, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Evoworks,
        RequiresAuthorization = false,
        SupportedDevices = [KnownDevices.PrimaryModel.DeviceName, KnownDevices.SecondaryModel.DeviceName],
        Author = BatteryPlugin.Author,
        SearchKeywords = [BatteryPlugin.Keyword0, BatteryPlugin.Keyword1, BatteryPlugin.Keyword2, BatteryPlugin.Keyword3],
        Description = BatteryPlugin.Description,
        DescriptionEn = BatteryPlugin.DescriptionEn,
        FirmwareUpgradeNotice = BatteryPlugin.FirmwareUpgradeNotice,
        FirmwareUpgradeNoticeEn = BatteryPlugin.FirmwareUpgradeNoticeEn,
    };

    /// <summary>
    /// The metadata always returns this single static manifest instance.
    /// </summary>
    PluginManifest PluginBase.Metadata => pluginInfo;

    /// <summary>
    /// Each call creates a new provider instance.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider6();

    public bool IsEnabled { get; set; } = true;
}
