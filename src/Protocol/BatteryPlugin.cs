/*
 * Gathers the plugin's fixed identity, search keywords, Chinese and English descriptions and model
 * keys in one place. PluginId and RouteKey are compile-time copies of KnownDevices constants,
 * while RoleKey and BatteryChannelId are read from the localization string table on each access.
 */
namespace Protocol;

/// <summary>
/// Constants of the EVOWORKS 2.4G plugin (HidBattery.EvoworksBatteryPlugin and its provider).
/// </summary>
internal static class BatteryPlugin
{
    public const string PluginId = KnownDevices.PluginId;
    public const string BrandName = "EVOWORKS";
    public const string Author = "EasyBluetooth";
    /// <summary>
    /// The four keywords are plain constants with no order or count enforced here.
    /// </summary>
    public const string Keyword0 = "EVOWORKS";
    public const string Keyword1 = "TIKRPro";
    public const string Keyword2 = "2.4G";
    public const string Keyword3 = "dongle";
    public const string Description = "EVOWORKS 2.4G 接收器电量插件";
    public const string DescriptionEn = "EVOWORKS 2.4G dongle battery plugin";
    /// <summary>
    /// Both firmware notices are empty strings.
    /// </summary>
    public const string FirmwareUpgradeNotice = "";
    public const string FirmwareUpgradeNoticeEn = "";
    public const string ModelKey = "evoworks-2.4g";
    public const string TikrProModelKey = "evoworks-tikrpro";

    /// <summary>Six characters: the vendor collection's interface in a HID path.</summary>
    public const string DevicePathMarker = "&mi_01";

    public const string RouteKey = KnownDevices.DeviceKey;
    /// <summary>
    /// Computed properties, not constants, so they can't appear in attributes or switch labels.
    /// </summary>
    public static string RoleKey => Localization.StringTable.PZ();
    public static string BatteryChannelId => Localization.StringTable.Qz();
}
