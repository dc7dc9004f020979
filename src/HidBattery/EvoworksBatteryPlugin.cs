/*
 * Describes the 2.4G dongle plugin to the host. A static manifest supplies its identity, supported
 * device names and texts, all drawn from shared constants. The host reads that manifest through
 * Metadata and calls CreateBatteryProvider whenever it needs a provider.
 */
using EasyBluetooth.Services.Providers;
using Protocol;
using UsbCapture;

namespace HidBattery;

/// <summary>
/// EVOWORKS 2.4G dongle (VID 0x36B0 / PID 0x3002) 的电量插件。
/// </summary>
public sealed class EvoworksBatteryPlugin : PluginBase
{
    public static readonly PluginManifest pluginInfo = new()
    {
        Id = global::Protocol.BatteryPlugin.PluginId,
        BrandName = global::Protocol.BatteryPlugin.BrandName,
        Version = new Version(1, 1, 0),
        Is24GPlugin = true,
        DeviceSource = EasyBluetooth.Models.DeviceSource.Evoworks,
        RequiresAuthorization = false,
        SupportedDevices = [KnownDevices.PrimaryModel.DeviceName, KnownDevices.SecondaryModel.DeviceName],
        Author = global::Protocol.BatteryPlugin.Author,
        SearchKeywords = [global::Protocol.BatteryPlugin.Keyword0, global::Protocol.BatteryPlugin.Keyword1, global::Protocol.BatteryPlugin.Keyword2, global::Protocol.BatteryPlugin.Keyword3],
        Description = global::Protocol.BatteryPlugin.Description,
        DescriptionEn = global::Protocol.BatteryPlugin.DescriptionEn,
        FirmwareUpgradeNotice = global::Protocol.BatteryPlugin.FirmwareUpgradeNotice,
        FirmwareUpgradeNoticeEn = global::Protocol.BatteryPlugin.FirmwareUpgradeNoticeEn,
    };

    /// <summary>
    /// Explicit interface implementation, so the manifest is reached through PluginBase here and
    /// through the static field elsewhere.
    /// </summary>
    PluginManifest PluginBase.Metadata => pluginInfo;

    /// <summary>
    /// Each call constructs a fresh provider; no instance is cached.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new HidBatteryProvider6();

    public bool IsEnabled { get; set; } = true;
}
