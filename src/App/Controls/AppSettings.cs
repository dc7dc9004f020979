/*
 * Persists the app's preferences, window geometry, per-device customisations and tray display
 * state as typed static properties over one key-value store chosen when the class is first used.
 * Each property maps to one key. Many normalize on both read and write (clamping ports, snapping
 * refresh intervals to fixed options, canonicalizing language and bind-mode text), so values that
 * reached storage by other means still come back valid. Per-device data lives in JSON blobs keyed
 * by device id: helpers deserialize the whole blob, change one entry and write it back, and
 * RenameDeviceEverywhere drives the migration of every such blob when a device's id changes.
 * Test-device and tray setters compare with the stored value and raise their static events only on
 * real changes, while ReloadAndNotify wipes all but three keys and fires the events whose state
 * was not at its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Taskbar;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization;
using Windows.Storage;

namespace App.Controls;

/// <summary>
/// 应用程序设置管理类
/// 
/// 设置存储策略：
/// - 优先使用 ApplicationData.Current.LocalSettings
/// - 无法访问时回退到本地应用数据目录下的 JSON 文件
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Raised with no arguments after a test-device setter stores a value that differs from the
    /// stored one, and by ReloadAndNotify when the test-device state was not at its defaults before
    /// the wipe; handlers must re-read the properties, since nothing is passed to them.
    /// </summary>
    public static event Action? TestDeviceSettingsChanged;

    #region 默认值常量
    
    // 默认API URL
    private const string DefaultApiUrl = "https://api.example";
    
    // 默认低电量阈值（百分比）
    private const int DefaultLowBatteryThreshold = 20;
    
    // 默认 AirPods RSSI 阈值（dBm）
    private const int DefaultAirPodsRssiThreshold = -75;
    
    // 默认设备信息刷新间隔（秒）
    private const int DefaultRefreshIntervalSeconds = 300;
    
    // 默认电池信息刷新间隔（秒）
    private const int DefaultBatteryRefreshIntervalSeconds = 60;
    /// <summary>
    /// Default for PauseBatteryPollingWhenIdleEnabled; the companion timeout property has its own
    /// inline default of 5 instead of a constant in this region.
    /// </summary>
    private const bool DefaultPauseBatteryPollingWhenIdleEnabled = false;
    
    // 默认启用低电量提醒
    private const bool DefaultEnableLowBatteryAlert = true;
    
    // 默认使用 Toast 通知
    private const bool DefaultUseToastNotification = false;
    
    // 默认显示 Widget
    private const bool DefaultWidgetEnabled = false;

    // 默认关闭 Widget 鼠标穿透
    private const bool DefaultWidgetMousePassthroughEnabled = false;
    
    // 默认关闭 Widget 无背景模式
    private const bool DefaultWidgetBackgroundDisabled = false;
    
    // 默认启用 Widget 自动调整高度
    private const bool DefaultWidgetAutoAdjustHeightEnabled = true;
    
    // 默认启用统一 API 服务
    private const bool DefaultUnifiedApiEnabled = false;
    
    // 默认统一 API 端口
    private const int DefaultUnifiedApiPort = 18080;
    
    // 默认统一 API 绑定模式
    private const string DefaultUnifiedApiBindMode = "localhost";
    
    // 默认启用统一 API 鉴权
    private const bool DefaultUnifiedApiAuthEnabled = false;
    
    // 默认统一 API Token（空字符串）
    private const string DefaultUnifiedApiToken = "";

    // 默认启用 RTSS 导出
    private const bool DefaultRtssOsdEnabled = false;

    /// <summary>
    /// Default for the overlay-editor export toggle property below, which starts off like the other
    /// export toggles.
    /// </summary>
    private const bool DefaultRtssOverlayEditorExportEnabled = false;

    /// <summary>
    /// Default for the import-values export toggle, also off until a value is stored.
    /// </summary>
    private const bool DefaultAida64ImportValuesExportEnabled = false;

    /// <summary>
    /// Empty means no helper path is configured; ExportHelperPath also writes empty text when given
    /// null, so that setter never stores null.
    /// </summary>
    private const string DefaultExportHelperPath = "";
    
    // 默认 Widget 窗口始终置顶
    private const bool DefaultWidgetMainAlwaysOnTop = false;
    
    // 默认启动最小化
    private const bool DefaultLaunchMinimized = false;
    
    // 默认启用详细补偿日志
    private const bool DefaultEnableVerboseTrace = true;

    /// <summary>
    /// Auto-update is on by default; EnableAutoUpdate returns this until a value is stored.
    /// </summary>
    private const bool DefaultEnableAutoUpdate = true;

    // 默认界面语言
    private const string DefaultUiLanguagePreference = "system";

    private const string DefaultStoreVipProductId = "YOUR_STORE_VIP_PRODUCT_ID";
    private const string DefaultStoreAddon24GProductId = "YOUR_STORE_ADDON_24G_PRODUCT_ID";
    private const string DefaultStoreProProductId = "YOUR_STORE_PRO_PRODUCT_ID";

    // 默认静音
    private const bool DefaultMuted = false;
    // 默认低电量播报音量 (0-100)
    private const int DefaultLowBatteryVoiceVolume = 50;
    #endregion

    #region 基础属性存取

    /// <summary>
    /// Created once by the static initializer and shared by every property. Static field
    /// initializers run in textual order, so nothing CreateSettingsStorage reaches during
    /// construction may rely on JsonSerializerOptions below, which is still null at that point. An
    /// exception escaping here would make every later use of AppSettings fail with a
    /// type-initialization error, which is why creation falls back instead of throwing.
    /// </summary>
    private static readonly ISettingsStore SettingsStorage = CreateSettingsStorage();
    /// <summary>
    /// Compact output for every value the file store serializes and for the blobs written by the
    /// layout, split-list and always-on-top helpers; other writers call the serializer without
    /// options and get its defaults, which are also unindented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        WriteIndented = false
    };
    /// <summary>
    /// The only device refresh intervals accepted, in seconds; NormalizeRefreshInterval maps any
    /// other value to 300, so a stored 200 reads back as 300.
    /// </summary>
    private static readonly int[] DeviceRefreshIntervalOptions = { 120, 300, 600, 900 };
    /// <summary>
    /// Battery refresh choices in seconds; anything outside this list, such as 45, is replaced by
    /// the 60-second default on read and on write.
    /// </summary>
    private static readonly int[] BatteryRefreshIntervalOptions = { 30, 60, 120, 300, 600 };

    public static bool ShowLastKnownBattery
    {
        get => SettingsStorage.GetValue<bool>(StringTable.hw(), false);
        set => SettingsStorage.SetValue(StringTable.hw(), value);
    }

    internal static string? LastKnownBatteryCacheJson
    {
        get => SettingsStorage.GetValue<string?>(StringTable.hX(), StringTable.hx());
        // Written through WriteValue instead of SetValue: in the file store a failed save restores
        // the previous in-memory value and rethrows, so the caller learns the cache was not
        // persisted, whereas SetValue only logs. Null deletes the key in the Windows store; in the
        // file store it is kept as a JSON null, which the next read treats as invalid, removes and
        // replaces with the default.
        set => SettingsStorage.WriteValue<string?>(StringTable.hX(), value);
    }

    internal static string? LastKnownBatteryCacheRecoveryJson
    {
        get => SettingsStorage.GetValue<string?>(StringTable.hY(), StringTable.hx());
        // Same write path as LastKnownBatteryCacheJson under its own key, so a failed save reaches
        // the caller as an exception.
        set => SettingsStorage.WriteValue<string?>(StringTable.hY(), value);
    }
    
    /// <summary>
    /// API URL
    /// </summary>
    public static string ApiUrl
    {
        // Stored verbatim with no URL validation, so callers receive whatever was last set or the
        // built-in default.
        get => SettingsStorage.GetValue<string>(StringTable.hy(), DefaultApiUrl);
        set => SettingsStorage.SetValue(StringTable.hy(), value);
    }
    
    /// <summary>
    /// 低电量阈值（百分比）
    /// </summary>
    public static int LowBatteryThreshold
    {
        // Percentage stored without range checks; a value outside 0 to 100 is returned exactly as
        // stored.
        get => SettingsStorage.GetValue<int>(StringTable.hz(), DefaultLowBatteryThreshold);
        set => SettingsStorage.SetValue(StringTable.hz(), value);
    }

    /// <summary>
    /// AirPods RSSI 阈值（dBm），仅对 Microsoft PnP AirPods 连接状态生效。
    /// </summary>
    public static int AirPodsRssiThreshold
    {
        // Stored in dBm as given, with no clamping; -75 is returned until another value is stored.
        get => SettingsStorage.GetValue<int>(StringTable.IA(), DefaultAirPodsRssiThreshold);
        set => SettingsStorage.SetValue(StringTable.IA(), value);
    }

    /// <summary>
    /// 设备信息刷新间隔（秒）
    /// </summary>
    public static int DeviceRefreshIntervalSeconds
    {
        get
        {
            // Normalizing on read as well as on write covers values that reached storage without
            // going through this setter: a stored 450 is not in the device list and comes back as
            // 300, while storage keeps 450.
            int seconds = SettingsStorage.GetValue<int>(StringTable.Ia(), DefaultRefreshIntervalSeconds);
            return NormalizeRefreshInterval(seconds, DefaultRefreshIntervalSeconds, DeviceRefreshIntervalOptions);
        }
        // The setter snaps the same way, so assigning 45 stores 300; only exact members of
        // DeviceRefreshIntervalOptions are persisted as given.
        set =>
            SettingsStorage.SetValue(
                StringTable.Ia(),
                NormalizeRefreshInterval(value, DefaultRefreshIntervalSeconds, DeviceRefreshIntervalOptions));
    }
    
    /// <summary>
    /// 电池信息刷新间隔（秒）
    /// </summary>
    public static int BatteryRefreshIntervalSeconds
    {
        get
        {
            // Read path: a stored 90 is not in BatteryRefreshIntervalOptions and is returned as
            // 60, without rewriting storage.
            int seconds = SettingsStorage.GetValue<int>(StringTable.IB(), DefaultBatteryRefreshIntervalSeconds);
            return NormalizeRefreshInterval(
                seconds,
                DefaultBatteryRefreshIntervalSeconds,
                BatteryRefreshIntervalOptions);
        }
        // Write path applies the same check, so this property stores only 30, 60, 120, 300 or 600.
        set =>
            SettingsStorage.SetValue(
                StringTable.IB(),
                NormalizeRefreshInterval(
                    value,
                    DefaultBatteryRefreshIntervalSeconds,
                    BatteryRefreshIntervalOptions));
    }

    public static bool PauseBatteryPollingWhenIdleEnabled
    {
        get => SettingsStorage.GetValue<bool>(StringTable.Ib(), DefaultPauseBatteryPollingWhenIdleEnabled);
        set => SettingsStorage.SetValue(StringTable.Ib(), value);
    }

    public static int BatteryPollingIdleTimeoutMinutes
    {
        // The raw value, 5 when absent, passes through IdleMonitor.NormalizeInterval on read and
        // on write, so its rules hold even for values stored by other means.
        get => IdleMonitor.NormalizeInterval(SettingsStorage.GetValue<int>(StringTable.IC(), 5));
        set => SettingsStorage.SetValue(StringTable.IC(), IdleMonitor.NormalizeInterval(value));
    }
    
    /// <summary>
    /// 启用低电量提醒
    /// </summary>
    public static bool EnableLowBatteryAlert
    {
        get => SettingsStorage.GetValue<bool>(StringTable.Ic(), DefaultEnableLowBatteryAlert);
        set => SettingsStorage.SetValue(StringTable.Ic(), value);
    }
    
    /// <summary>
    /// 使用 Toast 通知
    /// </summary>
    public static bool UseToastNotification
    {
        get => SettingsStorage.GetValue<bool>(StringTable.ID(), DefaultUseToastNotification);
        set => SettingsStorage.SetValue(StringTable.ID(), value);
    }

    /// <summary>
    /// 当前皮肤
    /// </summary>
    public static string CurrentSkin { 
        get {
            // No normalization: an unknown skin name is returned as stored, and every read is
            // traced together with the value.
            var skin = SettingsStorage.GetValue<string>(StringTable.Id(), StringTable.IE());
            Logger.Trace(StringTable.Ie() + skin, StringTable.Id(), StringTable.IF(), 201);
            return skin;
        }
        set {
            // The trace is emitted before the store call, so the log shows the requested skin even
            // if the store then throws.
            Logger.Trace(StringTable.If() + value, StringTable.Id(), StringTable.IF(), 206);
            SettingsStorage.SetValue(StringTable.Id(), value);
        }
    }

    /// <summary>
    /// Windows UI font preset. Always stored as a supported built-in preset after normalization.
    /// </summary>
    public static string UiFontPreset
    {
        // Normalization on both sides means only two values can come back: the one recognized
        // alternative preset, matched case-insensitively and returned in its canonical spelling,
        // or the default preset for anything else, including blank.
        get => NormalizeUiFontPreset(SettingsStorage.GetValue<string>(StringTable.IG(), StringTable.Ig()));
        set => SettingsStorage.SetValue(StringTable.IG(), NormalizeUiFontPreset(value));
    }

    /// <summary>
    /// 是否跟随Windows系统主题切换Fluent主题
    /// </summary>
    public static bool FluentFollowSystemTheme
    {
        // Defaults to true, so a fresh install follows the system theme until false is stored.
        get => SettingsStorage.GetValue<bool>(StringTable.IH(), true);
        set => SettingsStorage.SetValue(StringTable.IH(), value);
    }

    /// <summary>
    /// 是否启用Widget显示
    /// </summary>
    public static bool WidgetEnabled
    {
        get => SettingsStorage.GetValue<bool>(StringTable.Ih(), DefaultWidgetEnabled);
        set => SettingsStorage.SetValue(StringTable.Ih(), value);
    }

    /// <summary>
    /// Widget鼠标穿透开关
    /// 关闭时Widget区域可接收点击等鼠标事件；开启时鼠标事件透传到下层窗口
    /// </summary>
    public static bool WidgetMousePassthroughEnabled
    {
        get => SettingsStorage.GetValue<bool>(StringTable.II(), DefaultWidgetMousePassthroughEnabled);
        set => SettingsStorage.SetValue(StringTable.II(), value);
    }

    /// <summary>
    /// Widget无背景模式
    /// </summary>
    public static bool WidgetBackgroundDisabled
    {
        get => SettingsStorage.GetValue<bool>(StringTable.Ii(), DefaultWidgetBackgroundDisabled);
        set => SettingsStorage.SetValue(StringTable.Ii(), value);
    }

    /// <summary>
    /// 是否启用Widget自动调整高度
    /// </summary>
    public static bool WidgetAutoAdjustHeightEnabled
    {
        get => SettingsStorage.GetValue<bool>(StringTable.IJ(), DefaultWidgetAutoAdjustHeightEnabled);
        set => SettingsStorage.SetValue(StringTable.IJ(), value);
    }

    /// <summary>
    /// Holds a JSON object and shares its default with the other dictionary-valued properties such
    /// as DeviceCustomNamesJson; it is stored as given without validation.
    /// </summary>
    public static string ExportDeviceSelectionJson
    {
        get => SettingsStorage.GetValue<string>(StringTable.Ij(), StringTable.IK());
        set => SettingsStorage.SetValue(StringTable.Ij(), value);
    }

    public static bool UnifiedApiEnabled
    {
        get => SettingsStorage.GetValue<bool>(StringTable.Ik(), DefaultUnifiedApiEnabled);
        set => SettingsStorage.SetValue(StringTable.Ik(), value);
    }

    public static int UnifiedApiPort
    {
        get
        {
            // Reads reject anything outside 1024 to 65535 and fall back to 18080 instead of
            // clamping, so a stored 80 reads as 18080, while the setter below would have turned 80
            // into 1024.
            var port = SettingsStorage.GetValue<int>(StringTable.IL(), DefaultUnifiedApiPort);
            return port is >= 1024 and <= 65535 ? port : DefaultUnifiedApiPort;
        }
        set
        {
            // Writes clamp instead of rejecting: 80 is stored as 1024 and 70000 as 65535, so
            // anything set through here passes the getter's range check.
            var normalized = value;
            if (normalized < 1024) normalized = 1024;
            if (normalized > 65535) normalized = 65535;
            SettingsStorage.SetValue(StringTable.IL(), normalized);
        }
    }

    public static string UnifiedApiBindMode
    {
        get
        {
            // Only one alternative to the default mode is recognized, compared case-insensitively
            // and returned in its canonical spelling; any other stored text, blank included,
            // yields localhost.
            var mode = SettingsStorage.GetValue<string>(StringTable.Il(), DefaultUnifiedApiBindMode);
            return string.Equals(mode, StringTable.Im(), StringComparison.OrdinalIgnoreCase)
                ? StringTable.Im()
                : DefaultUnifiedApiBindMode;
        }
        // The setter applies the same mapping, so an unrecognized mode is persisted as localhost
        // instead of the text that was assigned.
        set => SettingsStorage.SetValue(
            StringTable.Il(),
            string.Equals(value, StringTable.Im(), StringComparison.OrdinalIgnoreCase)
                ? StringTable.Im()
                : DefaultUnifiedApiBindMode);
    }

    public static bool UnifiedApiAuthEnabled
    {
        get => SettingsStorage.GetValue<bool>(StringTable.IN(), DefaultUnifiedApiAuthEnabled);
        set => SettingsStorage.SetValue(StringTable.IN(), value);
    }

    public static string UnifiedApiToken
    {
        get => SettingsStorage.GetValue<string>(StringTable.In(), DefaultUnifiedApiToken);
        // Null tokens are stored as empty text, so a value written here never reads back as null.
        set => SettingsStorage.SetValue(StringTable.In(), value ?? string.Empty);
    }

    public static bool RtssOsdEnabled
    {
        get => SettingsStorage.GetValue<bool>(StringTable.IO(), DefaultRtssOsdEnabled);
        set => SettingsStorage.SetValue(StringTable.IO(), value);
    }

    public static bool RtssOverlayEditorExportEnabled
    {
        get => SettingsStorage.GetValue<bool>(
            StringTable.Io(),
            DefaultRtssOverlayEditorExportEnabled);
        set => SettingsStorage.SetValue(
            StringTable.Io(),
            value);
    }

    public static bool Aida64ImportValuesExportEnabled
    {
        get => SettingsStorage.GetValue<bool>(
            StringTable.IP(),
            DefaultAida64ImportValuesExportEnabled);
        set => SettingsStorage.SetValue(
            StringTable.IP(),
            value);
    }

    public static string ExportHelperPath
    {
        get => SettingsStorage.GetValue<string>(
            StringTable.Ip(),
            DefaultExportHelperPath);
        // Null is stored as an empty path, matching the default.
        set => SettingsStorage.SetValue(
            StringTable.Ip(),
            value ?? string.Empty);
    }

    public static bool WidgetMainAlwaysOnTop
    {
        get => SettingsStorage.GetValue<bool>(StringTable.IQ(), DefaultWidgetMainAlwaysOnTop);
        set => SettingsStorage.SetValue(StringTable.IQ(), value);
    }

    /// <summary>
    /// Dictionary from device id to a bool, serialized as a JSON object; IsAlwaysOnTopForDevice and
    /// SetAlwaysOnTopForDevice are its readers and writers in this class.
    /// </summary>
    public static string WidgetDeviceAlwaysOnTopJson
    {
        get => SettingsStorage.GetValue<string>(StringTable.Iq(), StringTable.IK());
        set => SettingsStorage.SetValue(StringTable.Iq(), value);
    }
    
    /// <summary>
    /// Parses the whole dictionary on every call. A blank id, an id with no entry, an entry set to
    /// false and unparseable JSON all give false, and only the last is logged. Keys are matched
    /// with the dictionary's default case-sensitive comparison.
    /// </summary>
    public static bool IsAlwaysOnTopForDevice(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        try
        {
            // The cast selects the options overload of Deserialize, with null meaning serializer
            // defaults; a JSON null deserializes to null and is replaced by an empty dictionary.
            var dict = JsonSerializer.Deserialize<Dictionary<string, bool>>(WidgetDeviceAlwaysOnTopJson, (JsonSerializerOptions?)null) ?? new Dictionary<string, bool>();
            return dict.TryGetValue(deviceId, out var value) && value;
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.IR() + ex.Message, StringTable.Ir(), StringTable.IF(), 405);
            return false;
        }
    }
    
    /// <summary>
    /// Read-modify-write of the whole blob: an existing entry for the id is overwritten or a new
    /// one is added, then the dictionary is rewritten compactly. Blank ids are ignored, and if the
    /// stored JSON cannot be parsed the error is logged and nothing is written, so that blob stays
    /// in place.
    /// </summary>
    public static void SetAlwaysOnTopForDevice(string deviceId, bool alwaysOnTop)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, bool>>(WidgetDeviceAlwaysOnTopJson, (JsonSerializerOptions?)null) ?? new Dictionary<string, bool>();
            dict[deviceId] = alwaysOnTop;
            WidgetDeviceAlwaysOnTopJson = JsonSerializer.Serialize(dict, JsonSerializerOptions);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.IS() + ex.Message, StringTable.Is(), StringTable.IF(), 427);
        }
    }

    /// <summary>
    /// 启动时最小化
    /// </summary>
    public static bool LaunchMinimized
    {
        get => SettingsStorage.GetValue<bool>(StringTable.IT(), DefaultLaunchMinimized);
        set => SettingsStorage.SetValue(StringTable.IT(), value);
    }
    
    /// <summary>
    /// 启用详细补偿日志
    /// </summary>
    public static bool EnableVerboseTrace
    {
        get => SettingsStorage.GetValue<bool>(StringTable.It(), DefaultEnableVerboseTrace);
        set => SettingsStorage.SetValue(StringTable.It(), value);
    }

    public static bool EnableAutoUpdate
    {
        get => SettingsStorage.GetValue<bool>(StringTable.IU(), DefaultEnableAutoUpdate);
        set => SettingsStorage.SetValue(StringTable.IU(), value);
    }

    /// <summary>
    /// 用户界面语言偏好
    /// </summary>
    public static string UiLanguagePreference
    {
        get
        {
            // Normalized on read, so a stored value outside the recognized prefixes is reported as
            // the system preference.
            string value = SettingsStorage.GetValue<string>(StringTable.Iu(), DefaultUiLanguagePreference);
            return NormalizeUiLanguagePreference(value);
        }
        // The setter stores the canonical form, so a regional variant that starts with a
        // recognized prefix is persisted as that prefix's canonical value.
        set => SettingsStorage.SetValue(StringTable.Iu(), NormalizeUiLanguagePreference(value));
    }

    public static string StoreVipProductId
    {
        get => SettingsStorage.GetValue<string>(StringTable.Iv(), DefaultStoreVipProductId);
        set => SettingsStorage.SetValue(StringTable.Iv(), value);
    }

    public static string StoreAddon24GProductId
    {
        get => SettingsStorage.GetValue<string>(StringTable.Iw(), DefaultStoreAddon24GProductId);
        set => SettingsStorage.SetValue(StringTable.Iw(), value);
    }

    public static string StoreProProductId
    {
        get => SettingsStorage.GetValue<string>(StringTable.Ix(), DefaultStoreProProductId);
        set => SettingsStorage.SetValue(StringTable.Ix(), value);
    }

    public static string EntitlementCacheJson
    {
        get => SettingsStorage.GetValue<string>(StringTable.Iy(), StringTable.hx());
        // Its key is one of the three kept by ReloadAndNotify, so this cache survives a settings
        // reset.
        set => SettingsStorage.SetValue(StringTable.Iy(), value);
    }

    public static string Verified24GIdentityCacheJson
    {
        get => SettingsStorage.GetValue<string>(StringTable.IZ(), StringTable.hx());
        // Null is persisted as empty text instead of deleting the key.
        set => SettingsStorage.SetValue(StringTable.IZ(), value ?? string.Empty);
    }

    public static string BetopKunpeng70AliasesJson
    {
        get => SettingsStorage.GetValue<string>(StringTable.Iz(), StringTable.IK());
        // Null is replaced by the same default the getter uses, so a cleared value and an unset
        // one read identically.
        set => SettingsStorage.SetValue(
            StringTable.Iz(),
            value ?? StringTable.IK());
    }

    public static string AnnouncementCacheJson
    {
        get => SettingsStorage.GetValue<string>(StringTable.iA(), StringTable.hx());
        set => SettingsStorage.SetValue(StringTable.iA(), value);
    }

    /// <summary>
    /// Nullable so that absence can be represented: setting null makes SetValue delete the key in
    /// either store, and the getter then returns its null default.
    /// </summary>
    public static long? AnnouncementCacheUpdatedAtUtcUnixSeconds
    {
        get => SettingsStorage.GetValue<long?>(StringTable.ia(), null);
        set => SettingsStorage.SetValue(StringTable.ia(), value);
    }

    public static string AnnouncementReadIdsJson
    {
        // Stored with the shared list default; no parsing or deduplication happens in this class.
        get => SettingsStorage.GetValue<string>(StringTable.iB(), StringTable.ib());
        set => SettingsStorage.SetValue(StringTable.iB(), value);
    }

    public static long LastAutoOpenedAnnouncementId
    {
        get => SettingsStorage.GetValue<long>(StringTable.iC(), 0);
        set => SettingsStorage.SetValue(StringTable.iC(), value);
    }

    public static string AuthDeviceId
    {
        get
        {
            // Lazily created identity: a blank or missing value leads to a new GUID, which is
            // persisted at once so later reads return the same id.
            var deviceId = SettingsStorage.GetValue<string>(StringTable.ic(), StringTable.hx());
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                return deviceId;
            }

            // The format specifier comes from StringTable. The new id is saved before it is
            // returned, and its key is among those ReloadAndNotify keeps, so a reset does not
            // create a new one.
            var newDeviceId = Guid.NewGuid().ToString(StringTable.iD());
            SettingsStorage.SetValue(StringTable.ic(), newDeviceId);
            return newDeviceId;
        }
        // Assigning a blank value is accepted, but the next read replaces it with a fresh GUID:
        // null deletes the key, and empty text fails the whitespace check above.
        set => SettingsStorage.SetValue(StringTable.ic(), value);
    }

    public static long? EntitlementCacheUpdatedAtUtcUnixSeconds
    {
        // Also kept across ReloadAndNotify, together with EntitlementCacheJson and AuthDeviceId.
        get => SettingsStorage.GetValue<long?>(StringTable.id(), null);
        set => SettingsStorage.SetValue(StringTable.id(), value);
    }

    private static string GetPrefixedSettingKey(string key)
    {
        // Builds the storage key for the prefixed accessors by putting a fixed StringTable prefix
        // in front of the caller's key.
        return StringTable.iE() + key;
    }

    /// <summary>
    /// Blank keys never reach storage and return the caller's default. Other keys are trimmed
    /// first, so "x" and " x " read the same entry. The default of true applies both here and when
    /// the entry is absent.
    /// </summary>
    public static bool GetPrefixedBool(string key, bool defaultValue = true)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return defaultValue;
        }

        return SettingsStorage.GetValue(GetPrefixedSettingKey(key.Trim()), defaultValue);
    }

    /// <summary>
    /// Mirror of GetPrefixedBool: blank keys are silently ignored and keys are trimmed the same
    /// way, so a write and a later read with padded keys reach the same entry.
    /// </summary>
    public static void SetPrefixedBool(string key, bool value)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        SettingsStorage.SetValue(GetPrefixedSettingKey(key.Trim()), value);
    }

    public static bool ShowWindowsBattery
    {
        get => SettingsStorage.GetValue<bool>(StringTable.ie(), false);
        set => SettingsStorage.SetValue(StringTable.ie(), value);
    }

    public static bool EnableTestDevice
    {
        get => SettingsStorage.GetValue<bool>(StringTable.iF(), false);
        set
        {
            // Compares with the stored value first, so TestDeviceSettingsChanged fires only on an
            // actual change; assigning the current value writes nothing and raises no event.
            var current = SettingsStorage.GetValue<bool>(StringTable.iF(), false);
            if (current == value) return;
            SettingsStorage.SetValue(StringTable.iF(), value);
            TestDeviceSettingsChanged?.Invoke();
        }
    }

    public static int TestDeviceBatteryLevel
    {
        // Reads return 50 when nothing is stored, the same level ReloadAndNotify treats as the
        // default.
        get => SettingsStorage.GetValue<int>(StringTable.@if(), 50);
        set
        {
            // Clamped to 0 to 100 before the comparison, so -5 becomes 0, and assigning 150 while
            // 100 is stored writes nothing and raises no event. The getter does not clamp, so a
            // value stored by other means is returned as is.
            var clamped = value;
            if (clamped < 0) clamped = 0;
            if (clamped > 100) clamped = 100;
            var current = SettingsStorage.GetValue<int>(StringTable.@if(), 50);
            if (current == clamped) return;
            SettingsStorage.SetValue(StringTable.@if(), clamped);
            TestDeviceSettingsChanged?.Invoke();
        }
    }

    public static string TestDeviceBrand
    {
        // The getter returns the stored brand unchanged; only the setter replaces blanks.
        get => SettingsStorage.GetValue<string>(StringTable.iG(), StringTable.ig());
        set
        {
            // Blank brands are replaced with the default brand before comparing. The comparison is
            // ordinal, so a change of letter case alone counts as a change and raises the event.
            if (string.IsNullOrWhiteSpace(value)) value = StringTable.ig();
            var current = SettingsStorage.GetValue<string>(StringTable.iG(), StringTable.ig());
            if (current == value) return;
            SettingsStorage.SetValue(StringTable.iG(), value);
            TestDeviceSettingsChanged?.Invoke();
        }
    }

    public static bool TestDeviceSleeping
    {
        // The sleeping and charging flags use the same compare, write and notify sequence as
        // EnableTestDevice, each under its own key.
        get => SettingsStorage.GetValue<bool>(StringTable.iH(), false);
        set
        {
            var current = SettingsStorage.GetValue<bool>(StringTable.iH(), false);
            if (current == value) return;
            SettingsStorage.SetValue(StringTable.iH(), value);
            TestDeviceSettingsChanged?.Invoke();
        }
    }

    public static bool TestDeviceCharging
    {
        get => SettingsStorage.GetValue<bool>(StringTable.ih(), false);
        set
        {
            var current = SettingsStorage.GetValue<bool>(StringTable.ih(), false);
            if (current == value) return;
            SettingsStorage.SetValue(StringTable.ih(), value);
            TestDeviceSettingsChanged?.Invoke();
        }
    }

    /// <summary>
    /// 小组件窗口位置X坐标
    /// </summary>
    public static int? WidgetWindowX
    {
        // Window positions and sizes are nullable: null means no saved value, and assigning null
        // deletes the key so the getter returns null again.
        get => SettingsStorage.GetValue<int?>(StringTable.iI(), null);
        set => SettingsStorage.SetValue(StringTable.iI(), value);
    }
    
    /// <summary>
    /// 小组件窗口位置Y坐标
    /// </summary>
    public static int? WidgetWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.ii(), null);
        set => SettingsStorage.SetValue(StringTable.ii(), value);
    }
    
    /// <summary>
    /// Display id paired with WidgetWindowX and WidgetWindowY; the three sit under separate keys
    /// and are written independently, so a caller that needs a matching set must write all three.
    /// </summary>
    public static string? WidgetWindowDisplayId
    {
        get => SettingsStorage.GetValue<string?>(StringTable.iJ(), null);
        set => SettingsStorage.SetValue(StringTable.iJ(), value);
    }
    
    /// <summary>
    /// 主窗口位置X坐标
    /// </summary>
    public static int? MainWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.ij(), null);
        set => SettingsStorage.SetValue(StringTable.ij(), value);
    }
    
    /// <summary>
    /// 主窗口位置Y坐标
    /// </summary>
    public static int? MainWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iK(), null);
        set => SettingsStorage.SetValue(StringTable.iK(), value);
    }
    
    public static string? MainWindowDisplayId
    {
        get => SettingsStorage.GetValue<string?>(StringTable.ik(), null);
        set => SettingsStorage.SetValue(StringTable.ik(), value);
    }

    /// <summary>
    /// 登录窗口位置X坐标
    /// </summary>
    public static int? LoginWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iL(), null);
        set => SettingsStorage.SetValue(StringTable.iL(), value);
    }

    /// <summary>
    /// 登录窗口位置Y坐标
    /// </summary>
    public static int? LoginWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.il(), null);
        set => SettingsStorage.SetValue(StringTable.il(), value);
    }

    /// <summary>
    /// Unlike the other window sizes, the login window's width and height setters store without
    /// tracing.
    /// </summary>
    public static int? LoginWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iM(), null);
        set => SettingsStorage.SetValue(StringTable.iM(), value);
    }

    public static int? LoginWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.im(), null);
        set => SettingsStorage.SetValue(StringTable.im(), value);
    }
    
    /// <summary>
    /// 主窗口宽度
    /// </summary>
    public static int? MainWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iN(), null);
        set 
        {
            // Stored first and traced afterwards, so the log records a size already handed to the
            // store; null clears the saved width.
            SettingsStorage.SetValue(StringTable.iN(), value);
            Logger.Trace(StringTable.@in() + value, StringTable.iN(), StringTable.IF(), 776);
        }
    }

    /// <summary>
    /// 主窗口高度
    /// </summary>
    public static int? MainWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iO(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.iO(), value);
            Logger.Trace(StringTable.io() + value, StringTable.iO(), StringTable.IF(), 786);
        }
    }

    /// <summary>
    /// Widget窗口宽度
    /// </summary>
    public static int? WidgetWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iP(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.iP(), value);
            Logger.Trace(StringTable.ip() + value, StringTable.iP(), StringTable.IF(), 797);
        }
    }

    /// <summary>
    /// Widget窗口高度
    /// </summary>
    public static int? WidgetWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iQ(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.iQ(), value);
            Logger.Trace(StringTable.iq() + value, StringTable.iQ(), StringTable.IF(), 807);
        }
    }

    /// <summary>
    /// 设备详情窗口位置X坐标
    /// </summary>
    public static int? DeviceDetailsWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iR(), null);
        set => SettingsStorage.SetValue(StringTable.iR(), value);
    }

    /// <summary>
    /// 设备详情窗口位置Y坐标
    /// </summary>
    public static int? DeviceDetailsWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.ir(), null);
        set => SettingsStorage.SetValue(StringTable.ir(), value);
    }

    /// <summary>
    /// 设备详情窗口宽度
    /// </summary>
    public static int? DeviceDetailsWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iS(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.iS(), value);
            Logger.Trace(StringTable.@is() + value, StringTable.iS(), StringTable.IF(), 834);
        }
    }

    /// <summary>
    /// 设备详情窗口高度
    /// </summary>
    public static int? DeviceDetailsWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iT(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.iT(), value);
            Logger.Trace(StringTable.it() + value, StringTable.iT(), StringTable.IF(), 844);
        }
    }

    /// <summary>
    /// 设备控制窗口位置X坐标
    /// </summary>
    public static int? DeviceControlWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iU(), null);
        set => SettingsStorage.SetValue(StringTable.iU(), value);
    }

    /// <summary>
    /// 设备控制窗口位置Y坐标
    /// </summary>
    public static int? DeviceControlWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iu(), null);
        set => SettingsStorage.SetValue(StringTable.iu(), value);
    }

    /// <summary>
    /// 设备控制窗口宽度
    /// </summary>
    public static int? DeviceControlWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iV(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.iV(), value);
            Logger.Trace(StringTable.iv() + value, StringTable.iV(), StringTable.IF(), 867);
        }
    }

    /// <summary>
    /// 设备控制窗口高度
    /// </summary>
    public static int? DeviceControlWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iW(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.iW(), value);
            Logger.Trace(StringTable.iw() + value, StringTable.iW(), StringTable.IF(), 877);
        }
    }

    /// <summary>
    /// 设置窗口位置X坐标
    /// </summary>
    public static int? SettingsWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iX(), null);
        set => SettingsStorage.SetValue(StringTable.iX(), value);
    }

    /// <summary>
    /// 设置窗口位置Y坐标
    /// </summary>
    public static int? SettingsWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.ix(), null);
        set => SettingsStorage.SetValue(StringTable.ix(), value);
    }
    
    /// <summary>
    /// 设置窗口宽度
    /// </summary>
    public static int? SettingsWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iY(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.iY(), value);
            Logger.Trace(StringTable.iy() + value, StringTable.iY(), StringTable.IF(), 900);
        }
    }

    /// <summary>
    /// 设置窗口高度
    /// </summary>
    public static int? SettingsWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.iZ(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.iZ(), value);
            Logger.Trace(StringTable.iz() + value, StringTable.iZ(), StringTable.IF(), 910);
        }
    }

    /// <summary>
    /// '关于'窗口位置X坐标
    /// </summary>
    public static int? AboutWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JA(), null);
        set => SettingsStorage.SetValue(StringTable.JA(), value);
    }

    /// <summary>
    /// '关于'窗口位置Y坐标
    /// </summary>
    public static int? AboutWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.Ja(), null);
        set => SettingsStorage.SetValue(StringTable.Ja(), value);
    }

    /// <summary>
    /// '关于'窗口宽度
    /// </summary>
    public static int? AboutWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JB(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.JB(), value);
            Logger.Trace(StringTable.Jb() + value, StringTable.JB(), StringTable.IF(), 933);
        }
    }

    /// <summary>
    /// '关于'窗口高度
    /// </summary>
    public static int? AboutWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JC(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.JC(), value);
            Logger.Trace(StringTable.Jc() + value, StringTable.JC(), StringTable.IF(), 943);
        }
    }

    /// <summary>
    /// 反馈或求助窗口位置X坐标
    /// </summary>
    public static int? FeedbackWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JD(), null);
        set => SettingsStorage.SetValue(StringTable.JD(), value);
    }

    /// <summary>
    /// 反馈或求助窗口位置Y坐标
    /// </summary>
    public static int? FeedbackWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.Jd(), null);
        set => SettingsStorage.SetValue(StringTable.Jd(), value);
    }

    /// <summary>
    /// 反馈或求助窗口宽度
    /// </summary>
    public static int? FeedbackWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JE(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.JE(), value);
            Logger.Trace(StringTable.Je() + value, StringTable.JE(), StringTable.IF(), 966);
        }
    }

    /// <summary>
    /// 反馈或求助窗口高度
    /// </summary>
    public static int? FeedbackWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JF(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.JF(), value);
            Logger.Trace(StringTable.Jf() + value, StringTable.JF(), StringTable.IF(), 976);
        }
    }

    /// <summary>
    /// 购买/订阅窗口位置X坐标
    /// </summary>
    public static int? PurchaseWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JG(), null);
        set => SettingsStorage.SetValue(StringTable.JG(), value);
    }

    /// <summary>
    /// 购买/订阅窗口位置Y坐标
    /// </summary>
    public static int? PurchaseWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.Jg(), null);
        set => SettingsStorage.SetValue(StringTable.Jg(), value);
    }

    /// <summary>
    /// 购买/订阅窗口宽度
    /// </summary>
    public static int? PurchaseWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JH(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.JH(), value);
            Logger.Trace(StringTable.Jh() + value, StringTable.JH(), StringTable.IF(), 999);
        }
    }

    /// <summary>
    /// 购买/订阅窗口高度
    /// </summary>
    public static int? PurchaseWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JI(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.JI(), value);
            Logger.Trace(StringTable.Ji() + value, StringTable.JI(), StringTable.IF(), 1009);
        }
    }
    
    /// <summary>
    /// 插件市场窗口位置X坐标
    /// </summary>
    public static int? PluginMarketplaceWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JJ(), null);
        set => SettingsStorage.SetValue(StringTable.JJ(), value);
    }

    /// <summary>
    /// 插件市场窗口位置Y坐标
    /// </summary>
    public static int? PluginMarketplaceWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.Jj(), null);
        set => SettingsStorage.SetValue(StringTable.Jj(), value);
    }

    /// <summary>
    /// 插件市场窗口宽度
    /// </summary>
    public static int? PluginMarketplaceWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JK(), null);
        set 
        {
            SettingsStorage.SetValue(StringTable.JK(), value);
            Logger.Trace(StringTable.Jk() + value, StringTable.JK(), StringTable.IF(), 1032);
        }
    }

    /// <summary>
    /// 插件市场窗口高度
    /// </summary>
    public static int? PluginMarketplaceWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JL(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.JL(), value);
            Logger.Trace(StringTable.Jl() + value, StringTable.JL(), StringTable.IF(), 1042);
        }
    }

    public static int? AnnouncementDetailsWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JM(), null);
        set => SettingsStorage.SetValue(StringTable.JM(), value);
    }

    public static int? AnnouncementDetailsWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.Jm(), null);
        set => SettingsStorage.SetValue(StringTable.Jm(), value);
    }

    public static int? AnnouncementDetailsWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JN(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.JN(), value);
            Logger.Trace(StringTable.Jn() + value, StringTable.JN(), StringTable.IF(), 1065);
        }
    }

    public static int? AnnouncementDetailsWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JO(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.JO(), value);
            Logger.Trace(StringTable.Jo() + value, StringTable.JO(), StringTable.IF(), 1075);
        }
    }

    /// <summary>
    /// 语音设置窗口位置X坐标
    /// </summary>
    public static int? VoiceSettingsWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JP(), null);
        set => SettingsStorage.SetValue(StringTable.JP(), value);
    }

    /// <summary>
    /// 语音设置窗口位置Y坐标
    /// </summary>
    public static int? VoiceSettingsWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.Jp(), null);
        set => SettingsStorage.SetValue(StringTable.Jp(), value);
    }

    /// <summary>
    /// 语音设置窗口宽度
    /// </summary>
    public static int? VoiceSettingsWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JQ(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.JQ(), value);
            Logger.Trace(StringTable.Jq() + value, StringTable.JQ(), StringTable.IF(), 1098);
        }
    }

    /// <summary>
    /// 语音设置窗口高度
    /// </summary>
    public static int? VoiceSettingsWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JR(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.JR(), value);
            Logger.Trace(StringTable.Jr() + value, StringTable.JR(), StringTable.IF(), 1108);
        }
    }

    /// <summary>
    /// 重命名窗口位置X坐标
    /// </summary>
    public static int? RenameDeviceWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JS(), null);
        set => SettingsStorage.SetValue(StringTable.JS(), value);
    }

    /// <summary>
    /// 重命名窗口位置Y坐标
    /// </summary>
    public static int? RenameDeviceWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.Js(), null);
        set => SettingsStorage.SetValue(StringTable.Js(), value);
    }

    /// <summary>
    /// 重命名窗口宽度
    /// </summary>
    public static int? RenameDeviceWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JT(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.JT(), value);
            Logger.Trace(StringTable.Jt() + value, StringTable.JT(), StringTable.IF(), 1131);
        }
    }

    /// <summary>
    /// 重命名窗口高度
    /// </summary>
    public static int? RenameDeviceWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JU(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.JU(), value);
            Logger.Trace(StringTable.Ju() + value, StringTable.JU(), StringTable.IF(), 1141);
        }
    }

    /// <summary>
    /// 选择设备图标窗口位置X坐标
    /// </summary>
    public static int? DeviceIconSelectorWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JV(), null);
        set => SettingsStorage.SetValue(StringTable.JV(), value);
    }

    /// <summary>
    /// 选择设备图标窗口位置Y坐标
    /// </summary>
    public static int? DeviceIconSelectorWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.Jv(), null);
        set => SettingsStorage.SetValue(StringTable.Jv(), value);
    }

    /// <summary>
    /// 选择设备图标窗口宽度
    /// </summary>
    public static int? DeviceIconSelectorWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JW(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.JW(), value);
            Logger.Trace(StringTable.Jw() + value, StringTable.JW(), StringTable.IF(), 1164);
        }
    }

    /// <summary>
    /// 选择设备图标窗口高度
    /// </summary>
    public static int? DeviceIconSelectorWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JX(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.JX(), value);
            Logger.Trace(StringTable.Jx() + value, StringTable.JX(), StringTable.IF(), 1174);
        }
    }

    /// <summary>
    /// 统一 API 设置窗口宽度
    /// </summary>
    public static int? UnifiedApiSettingsWindowWidth
    {
        // Only the size of the unified API settings window is persisted; it has no position
        // properties, and neither does the external display settings window below.
        get => SettingsStorage.GetValue<int?>(StringTable.JY(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.JY(), value);
            Logger.Trace(StringTable.Jy() + value, StringTable.JY(), StringTable.IF(), 1185);
        }
    }

    /// <summary>
    /// 统一 API 设置窗口高度
    /// </summary>
    public static int? UnifiedApiSettingsWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.JZ(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.JZ(), value);
            Logger.Trace(StringTable.Jz() + value, StringTable.JZ(), StringTable.IF(), 1195);
        }
    }

    /// <summary>
    /// 外部显示设置窗口宽度
    /// </summary>
    public static int? ExternalDisplaySettingsWindowWidth
    {
        // Size only, with the same store-then-trace setter as the other windows.
        get => SettingsStorage.GetValue<int?>(StringTable.jA(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.jA(), value);
            Logger.Trace(
                StringTable.ja() + value,
                StringTable.jA(),
                StringTable.IF(),
                1206);
        }
    }

    /// <summary>
    /// 外部显示设置窗口高度
    /// </summary>
    public static int? ExternalDisplaySettingsWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.jB(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.jB(), value);
            Logger.Trace(
                StringTable.jb() + value,
                StringTable.jB(),
                StringTable.IF(),
                1216);
        }
    }

    /// <summary>
    /// The USB capture helper window keeps position and size like the other windows; its tool path
    /// and hotkeys follow below.
    /// </summary>
    public static int? UsbCaptureHelperWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.jC(), null);
        set => SettingsStorage.SetValue(StringTable.jC(), value);
    }

    public static int? UsbCaptureHelperWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.jc(), null);
        set => SettingsStorage.SetValue(StringTable.jc(), value);
    }

    public static int? UsbCaptureHelperWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.jD(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.jD(), value);
            Logger.Trace(StringTable.jd() + value, StringTable.jD(), StringTable.IF(), 1239);
        }
    }

    public static int? UsbCaptureHelperWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.jE(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.jE(), value);
            Logger.Trace(StringTable.je() + value, StringTable.jE(), StringTable.IF(), 1249);
        }
    }

    public static string UsbPcapCmdPath
    {
        // Empty by default, and null is stored as empty, so callers test for empty text instead of
        // null.
        get => SettingsStorage.GetValue<string>(StringTable.jF(), string.Empty);
        set => SettingsStorage.SetValue(StringTable.jF(), value ?? string.Empty);
    }

    /// <summary>
    /// Bluetooth capture helper geometry uses the same four nullable values as the USB helper,
    /// under separate keys.
    /// </summary>
    public static int? BluetoothCaptureHelperWindowX
    {
        get => SettingsStorage.GetValue<int?>(StringTable.jf(), null);
        set => SettingsStorage.SetValue(StringTable.jf(), value);
    }

    public static int? BluetoothCaptureHelperWindowY
    {
        get => SettingsStorage.GetValue<int?>(StringTable.jG(), null);
        set => SettingsStorage.SetValue(StringTable.jG(), value);
    }

    public static int? BluetoothCaptureHelperWindowWidth
    {
        get => SettingsStorage.GetValue<int?>(StringTable.jg(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.jg(), value);
            Logger.Trace(StringTable.jH() + value, StringTable.jg(), StringTable.IF(), 1278);
        }
    }

    public static int? BluetoothCaptureHelperWindowHeight
    {
        get => SettingsStorage.GetValue<int?>(StringTable.jh(), null);
        set
        {
            SettingsStorage.SetValue(StringTable.jh(), value);
            Logger.Trace(StringTable.jI() + value, StringTable.jh(), StringTable.IF(), 1288);
        }
    }

    public static string UsbCaptureScanAHotkey
    {
        get => SettingsStorage.GetValue<string>(StringTable.ji(), StringTable.jJ());
        // Blank input restores the built-in hotkey default and other input is trimmed; the text is
        // not checked as a key combination here. The B and toggle hotkeys below follow the same
        // rule with their own defaults.
        set => SettingsStorage.SetValue(StringTable.ji(), string.IsNullOrWhiteSpace(value) ? StringTable.jJ() : value.Trim());
    }

    public static string UsbCaptureScanBHotkey
    {
        get => SettingsStorage.GetValue<string>(StringTable.jj(), StringTable.jK());
        set => SettingsStorage.SetValue(StringTable.jj(), string.IsNullOrWhiteSpace(value) ? StringTable.jK() : value.Trim());
    }

    public static string UsbCaptureToggleHotkey
    {
        get => SettingsStorage.GetValue<string>(StringTable.jk(), StringTable.jL());
        set => SettingsStorage.SetValue(StringTable.jk(), string.IsNullOrWhiteSpace(value) ? StringTable.jL() : value.Trim());
    }

    /// <summary>
    /// 存储左右适配器设备控制窗口的快捷键绑定（JSON数组）
    /// </summary>
    public static string DeviceControlHotkeyBindingsJson
    {
        get => SettingsStorage.GetValue<string>(StringTable.jl(), StringTable.ib());
        // Blank input resets to the list default shared with DeviceOrderJson; other content is
        // trimmed but not parsed.
        set => SettingsStorage.SetValue(StringTable.jl(), string.IsNullOrWhiteSpace(value) ? StringTable.ib() : value.Trim());
    }

    public static string RazerCobraLastControlDeviceKey
    {
        get => SettingsStorage.GetValue<string>(StringTable.jM(), StringTable.hx());
        // Trimmed on write; null maps to the getter's default, so an unset key and a cleared one
        // read the same.
        set => SettingsStorage.SetValue(StringTable.jM(), value?.Trim() ?? StringTable.hx());
    }

    /// <summary>
    /// Windows 小组件主窗口上次使用的自定义位置与切片布局（JSON）
    /// </summary>
    public static string WidgetMainWindowLayoutJson
    {
        get => SettingsStorage.GetValue<string>(StringTable.jm(), StringTable.hx());
        // Trimmed, with null replaced by the default; TryLoadWidgetMainLayout and
        // SaveWidgetMainLayout are the typed wrappers over this text.
        set => SettingsStorage.SetValue(StringTable.jm(), value?.Trim() ?? StringTable.hx());
    }

    /// <summary>
    /// The out value is a fresh WidgetWindowLayout on every failure path, so callers may use it
    /// even when false is returned. False covers blank text, a JSON null and parse errors, and only
    /// parse errors are logged.
    /// </summary>
    public static bool TryLoadWidgetMainLayout(out WidgetWindowLayout layout)
    {
        layout = new WidgetWindowLayout();

        try
        {
            // Blank stored text means no saved layout, so false is returned without attempting a
            // parse.
            if (string.IsNullOrWhiteSpace(WidgetMainWindowLayoutJson))
            {
                return false;
            }

            WidgetWindowLayout? deserialized = JsonSerializer.Deserialize<WidgetWindowLayout>(
                WidgetMainWindowLayoutJson,
                JsonSerializerOptions);

            if (deserialized is null)
            {
                return false;
            }

            layout = deserialized;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.jN() + ex.Message, StringTable.jn(), StringTable.IF(), 1350);
            return false;
        }
    }

    /// <summary>
    /// Not wrapped in try/catch, unlike the loader: a serialization or store failure propagates to
    /// the caller.
    /// </summary>
    public static void SaveWidgetMainLayout(WidgetWindowLayout layout)
    {
        WidgetMainWindowLayoutJson = JsonSerializer.Serialize(layout, JsonSerializerOptions);
    }

    /// <summary>
    /// 小组件已切片的设备ID列表（JSON数组），每个ID代表一个独立的可自定义窗口
    /// </summary>
    public static string[] WidgetSplitDeviceIds
    {
        get
        {
            // Stored as a JSON array of ids; blank text and parse errors both give an empty array,
            // the latter after logging, so callers get a non-null array.
            string json = SettingsStorage.GetValue<string>(StringTable.jO(), StringTable.hx());
            if (string.IsNullOrWhiteSpace(json))
            {
                return Array.Empty<string>();
            }

            try
            {
                return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.jo() + ex.Message, StringTable.jO(), StringTable.IF(), 1379);
                return Array.Empty<string>();
            }
        }
        set
        {
            // The setter serializes whatever array it receives, duplicates included;
            // AddSplitDevice is the path that avoids them. The trace records only the count, so
            // callers pass a non-null array.
            string json = JsonSerializer.Serialize(value, JsonSerializerOptions);
            SettingsStorage.SetValue(StringTable.jO(), json);
            Logger.Trace($"{StringTable.jP()}{value.Length}", StringTable.jO(), StringTable.IF(), 1387);
        }
    }

    /// <summary>
    /// 小组件关闭主窗口时自动切到后台的设备ID列表（JSON数组）。独立于 WidgetSplitDeviceIds。
    /// </summary>
    public static string[] WidgetBackgroundAutoSplitDeviceIds
    {
        get
        {
            // Read and written like WidgetSplitDeviceIds but under its own key, so membership in
            // one list says nothing about the other.
            var json = SettingsStorage.GetValue<string>(StringTable.jp(), StringTable.hx());
            if (string.IsNullOrWhiteSpace(json))
            {
                return Array.Empty<string>();
            }

            try
            {
                return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.jQ() + ex.Message, StringTable.jp(), StringTable.IF(), 1410);
                return Array.Empty<string>();
            }
        }
        set
        {
            var json = JsonSerializer.Serialize(value, JsonSerializerOptions);
            SettingsStorage.SetValue(StringTable.jp(), json);
            Logger.Trace($"{StringTable.jq()}{value.Length}", StringTable.jp(), StringTable.IF(), 1418);
        }
    }

    /// <summary>
    /// 小组件每个设备独立窗口的位置/大小/显示器 JSON 字典（key = deviceId）
    /// </summary>
    public static string WidgetDeviceWindowLayoutsJson
    {
        // JSON object from device id to WidgetWindowLayout, read and written whole by
        // TryGetDeviceWindowLayout and SetDeviceWindowLayout.
        get => SettingsStorage.GetValue<string>(StringTable.jR(), StringTable.IK());
        set => SettingsStorage.SetValue(StringTable.jR(), value);
    }

    public static bool IsSplitDevice(string deviceId)
    {
        // Exact, case-sensitive match against the deserialized array, which is read from storage
        // again on every call.
        return WidgetSplitDeviceIds.Contains(deviceId);
    }

    public static void AddSplitDevice(string deviceId)
    {
        // Copies the stored list, appends only if the exact id is absent, and writes back only
        // then, so repeated calls do not grow the list or rewrite storage.
        var current = WidgetSplitDeviceIds.ToList();
        if (!current.Contains(deviceId))
        {
            current.Add(deviceId);
            WidgetSplitDeviceIds = current.ToArray();
        }
    }

    public static void RemoveSplitDevice(string deviceId)
    {
        // List.Remove drops just the first exact match; storage is rewritten only if something was
        // removed.
        var current = WidgetSplitDeviceIds.ToList();
        if (current.Remove(deviceId))
        {
            WidgetSplitDeviceIds = current.ToArray();
        }
    }

    public static bool TryGetDeviceWindowLayout(string deviceId, out WidgetWindowLayout layout)
    {
        // The out value is a fresh default layout unless an entry exists and is non-null. Parse
        // errors, and the exception a null id causes in TryGetValue, are logged and reported as
        // false.
        layout = new WidgetWindowLayout();
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, WidgetWindowLayout>>(WidgetDeviceWindowLayoutsJson, (JsonSerializerOptions?)null)
                       ?? new Dictionary<string, WidgetWindowLayout>();
            if (dict.TryGetValue(deviceId, out var saved) && saved != null)
            {
                layout = saved;
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.jr() + ex.Message, StringTable.jS(), StringTable.IF(), 1486);
            return false;
        }
    }

    public static void SetDeviceWindowLayout(string deviceId, WidgetWindowLayout layout)
    {
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, WidgetWindowLayout>>(WidgetDeviceWindowLayoutsJson, (JsonSerializerOptions?)null)
                       ?? new Dictionary<string, WidgetWindowLayout>();
            // Replaces or adds this one entry and rewrites the whole dictionary compactly; if the
            // stored JSON cannot be parsed, the error is logged and nothing is written.
            dict[deviceId] = layout;
            WidgetDeviceWindowLayoutsJson = JsonSerializer.Serialize(dict, JsonSerializerOptions);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.js() + ex.Message, StringTable.jT(), StringTable.IF(), 1507);
        }
    }
    
    /// <summary>
    /// 显示高级功能提示
    /// </summary>
    public static bool ShowPremiumFeatureWarning
    {
        // Defaults to true, so the warning shows until false is stored; each change is traced.
        get => SettingsStorage.GetValue<bool>(StringTable.jt(), true);
        set
        {
            SettingsStorage.SetValue(StringTable.jt(), value);
            Logger.Trace(StringTable.jU() + value, StringTable.jt(), StringTable.IF(), 1521);
        }
    }

    public static int PluginGuideInvitationState
    {
        get => SettingsStorage.GetValue<int>(StringTable.ju(), 0);
        set => SettingsStorage.SetValue(StringTable.ju(), value);
    }

    public static bool PluginGuideCompleted
    {
        get => SettingsStorage.GetValue<bool>(StringTable.jV(), false);
        set => SettingsStorage.SetValue(StringTable.jV(), value);
    }

    /// <summary>
    /// 是否已同意用户须知
    /// </summary>
    public static bool HasAcknowledgedUserNotice
    {
        // False until stored otherwise; ReloadAndNotify does not keep this key, so a reset returns
        // it to false.
        get => SettingsStorage.GetValue<bool>(StringTable.jv(), false);
        set
        {
            SettingsStorage.SetValue(StringTable.jv(), value);
            Logger.Trace(StringTable.jW() + value, StringTable.jv(), StringTable.IF(), 1555);
        }
    }

    /// <summary>
    /// 启动时最近一次已确认的更新记录版本号
    /// </summary>
    public static string LastAcknowledgedStartupChangelogVersion
    {
        get => SettingsStorage.GetValue<string>(StringTable.jw(), StringTable.hx());
        set
        {
            // Null is stored as empty text; the trace shows the value as passed, which for null
            // adds nothing to the message.
            SettingsStorage.SetValue(StringTable.jw(), value ?? string.Empty);
            Logger.Trace(StringTable.jX() + value, StringTable.jw(), StringTable.IF(), 1568);
        }
    }

    public static string LastViewedChangelogVersion
    {
        // Kept apart from LastAcknowledgedStartupChangelogVersion under its own key; null is
        // likewise stored as empty.
        get => SettingsStorage.GetValue<string>(StringTable.jx(), StringTable.hx());
        set
        {
            SettingsStorage.SetValue(StringTable.jx(), value ?? string.Empty);
            Logger.Trace(StringTable.jY() + value, StringTable.jx(), StringTable.IF(), 1581);
        }
    }

    /// <summary>
    /// 是否启用自定义语音通知
    /// </summary>
    public static bool CustomVoiceEnabled
    {
        get => SettingsStorage.GetValue<bool>(StringTable.jy(), false);
        set
        {
            SettingsStorage.SetValue(StringTable.jy(), value);
            Logger.Trace(StringTable.jZ() + value, StringTable.jy(), StringTable.IF(), 1601);
        }
    }

    /// <summary>
    /// 低电量语音包 ID
    /// </summary>
    public static string LowBatteryVoicePackId
    {
        get => SettingsStorage.GetValue<string>(StringTable.jz(), StringTable.hx());
        set
        {
            // Stored as given, including null, which deletes the key and brings back the getter's
            // default.
            SettingsStorage.SetValue(StringTable.jz(), value);
            Logger.Trace(StringTable.KA() + value, StringTable.jz(), StringTable.IF(), 1614);
        }
    }

    /// <summary>
    /// 隐藏的设备ID列表（JSON数组）
    /// </summary>
    public static string[] HiddenDeviceIds
    {
        get
        {
            // Deserialized again on every access; blank or malformed JSON gives an empty array,
            // the latter with a log entry.
            var json = SettingsStorage.GetValue<string>(StringTable.Ka(), StringTable.hx());
            if (string.IsNullOrWhiteSpace(json))
            {
                return Array.Empty<string>();
            }
            try
            {
                return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.KB() + ex.Message, StringTable.Ka(), StringTable.IF(), 1644);
                return Array.Empty<string>();
            }
        }
        set
        {
            // Serialized with default options instead of the shared field; callers pass a non-null
            // array, since the trace reads its Length.
            var json = System.Text.Json.JsonSerializer.Serialize(value);
            SettingsStorage.SetValue(StringTable.Ka(), json);
            Logger.Trace(StringTable.Kb() + value.Length, StringTable.Ka(), StringTable.IF(), 1652);
        }
    }
    
    /// <summary>
    /// 自定义设备名称字典 JSON
    /// </summary>
    public static string DeviceCustomNamesJson
    {
        // JSON object mapping device id to display name; the helpers below deserialize it on each
        // call, with default case-sensitive key matching.
        get => SettingsStorage.GetValue<string>(StringTable.KC(), StringTable.IK());
        set
        {
            SettingsStorage.SetValue(StringTable.KC(), value);
            Logger.Trace(StringTable.Kc(), StringTable.KC(), StringTable.IF(), 1665);
        }
    }

    public static bool IsHiddenDevice(string deviceId)
    {
        // Exact, case-sensitive match, although RenameHiddenDevice matches ids ignoring case.
        return HiddenDeviceIds.Contains(deviceId);
    }

    /// <summary>
    /// Renames one hidden id in place so that its position in the list is kept. It returns without
    /// writing when either id is blank, when the two differ only in letter case, or when the old id
    /// is not hidden.
    /// </summary>
    public static void RenameHiddenDevice(string previousDeviceId, string currentDeviceId)
    {
        if (string.IsNullOrWhiteSpace(previousDeviceId) ||
            string.IsNullOrWhiteSpace(currentDeviceId) ||
            string.Equals(previousDeviceId, currentDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var hidden = HiddenDeviceIds.ToList();
        // The first case-insensitive match of the old id is the slot to rename; only that entry
        // changes, even if the list holds other case variants of it.
        var previousIndex = hidden.FindIndex(id => string.Equals(id, previousDeviceId, StringComparison.OrdinalIgnoreCase));
        if (previousIndex < 0)
        {
            return;
        }

        // Any existing entry for the new id is removed first, so the list never holds it twice.
        // This runs before the write, and the index is looked up again afterwards. It only
        // removes entries that differ from the earlier id (ignoring case), but the target slot
        // shifts when an entry for the new id sat before that index.
        hidden.RemoveAll(id => string.Equals(id, currentDeviceId, StringComparison.OrdinalIgnoreCase));
        previousIndex = hidden.FindIndex(id => string.Equals(id, previousDeviceId, StringComparison.OrdinalIgnoreCase));
        // Worked case: list [B, a, C], old id A, new id b. The search finds a at 1, B is removed
        // giving [a, C], a is found again at 0 and becomes b, and [b, C] is written.
        hidden[previousIndex] = currentDeviceId;
        HiddenDeviceIds = hidden.ToArray();
        Logger.Trace(StringTable.KD() + previousDeviceId + StringTable.Kd() + currentDeviceId, StringTable.KE(), StringTable.IF(), 1696);
    }

    public static void HideDevice(string deviceId)
    {
        // The duplicate check is exact-case, so an id that differs only in case from a hidden one
        // is added as a separate entry; storage is written and traced only when the list changes.
        var current = HiddenDeviceIds.ToList();
        if (!current.Contains(deviceId))
        {
            current.Add(deviceId);
            HiddenDeviceIds = current.ToArray();
            Logger.Trace(StringTable.Ke() + deviceId + StringTable.KF(), StringTable.Kf(), StringTable.IF(), 1709);
        }
    }

    public static void UnhideDevice(string deviceId)
    {
        // Removes only the first exact match and writes only if one was found.
        var current = HiddenDeviceIds.ToList();
        if (current.Remove(deviceId))
        {
            HiddenDeviceIds = current.ToArray();
            Logger.Trace(StringTable.Ke() + deviceId + StringTable.KG(), StringTable.Kg(), StringTable.IF(), 1722);
        }
    }

    public static string? GetCustomDeviceName(string deviceId)
    {
        try
        {
            // Returns null for a JSON null, a missing entry or a parse error; the lookup key must
            // match exactly, including case.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(DeviceCustomNamesJson);
            return dict?.GetValueOrDefault(deviceId);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.KH() + ex.Message, StringTable.Kh(), StringTable.IF(), 1738);
            return null;
        }
    }

    public static string[] GetCustomNamedDeviceIds()
    {
        try
        {
            // Keys of the name dictionary in its enumeration order, or an empty array on a JSON
            // null or an error.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(DeviceCustomNamesJson);
            return dict?.Keys.ToArray() ?? Array.Empty<string>();
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.KI() + ex.Message, StringTable.Ki(), StringTable.IF(), 1752);
            return Array.Empty<string>();
        }
    }

    public static void SetCustomDeviceName(string deviceId, string customName)
    {
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(DeviceCustomNamesJson) ?? new Dictionary<string, string>();
            // Null or empty names delete the entry instead of storing an empty name; a
            // whitespace-only name is not empty and is stored as given.
            if (string.IsNullOrEmpty(customName))
            {
                dict.Remove(deviceId);
            }
            else
            {
                dict[deviceId] = customName;
            }
            // Serialized with default options and written through DeviceCustomNamesJson, whose
            // setter traces again; a parse failure above skips the write.
            DeviceCustomNamesJson = JsonSerializer.Serialize(dict);
            Logger.Trace(StringTable.Ke() + deviceId + StringTable.KJ() + customName, StringTable.Kj(), StringTable.IF(), 1776);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.KK() + ex.Message, null, StringTable.Kj(), StringTable.IF(), 1780);
        }
    }

    // 查找设备自定义名称：优先当前ID，其次旧ID
    public static string? FindCustomDeviceName(string currentDeviceId, IEnumerable<string> previousDeviceIds)
    {
        try
        {
            // A JSON null gives no dictionary and no name; an entry under the current id wins even
            // if its value is empty text.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(DeviceCustomNamesJson);
            if (dict is null)
            {
                return null;
            }

            // 如果新ID已存在，优先使用新ID的值
            if (dict.TryGetValue(currentDeviceId, out var currentCustomName))
            {
                return currentCustomName;
            }

            // 尝试从旧ID中查找
            foreach (var previousDeviceId in previousDeviceIds)
            {
                // Previous ids are tried in the order given and the first with an entry wins;
                // blank ids are skipped and nothing is written, so old keys stay in place until
                // MigrateCustomDeviceKey runs.
                if (!string.IsNullOrWhiteSpace(previousDeviceId) &&
                    dict.TryGetValue(previousDeviceId, out var previousCustomName))
                {
                    return previousCustomName;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.KH() + ex.Message, StringTable.Kh(), StringTable.IF(), 1809);
        }

        return null;
    }

    public static void MigrateCustomDeviceKey(string currentDeviceId, IEnumerable<string> previousDeviceIds)
    {
        try
        {
            // A JSON null becomes a fresh dictionary; the rewrite and trace happen only when
            // MigrateDeviceSettingValue reports that an entry moved or was removed.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(DeviceCustomNamesJson) ?? new Dictionary<string, string>();
            if (!MigrateDeviceSettingValue(dict, currentDeviceId, previousDeviceIds, out var migratedCount))
            {
                return;
            }

            DeviceCustomNamesJson = JsonSerializer.Serialize(dict);
            Logger.Trace(StringTable.Kk() + currentDeviceId + StringTable.gY() + migratedCount, StringTable.KL(), StringTable.IF(), 1826);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.Kl() + ex.Message, StringTable.KL(), StringTable.IF(), 1830);
        }
    }

    public static string DeviceModelSelectionsJson
    {
        // JSON object from device id to model id; FindDeviceModelSelection,
        // SetDeviceModelSelection and MigrateDeviceModelKey work on it.
        get => SettingsStorage.GetValue<string>(StringTable.KM(), StringTable.IK());
        set
        {
            SettingsStorage.SetValue(StringTable.KM(), value);
            Logger.Trace(StringTable.Km(), StringTable.KM(), StringTable.IF(), 1844);
        }
    }

    /// <summary>
    /// 获取设备当前选中的型号 ID。按 PrimaryDeviceUniqueId→AlternateIds 优先级查找。
    /// </summary>
    public static string? FindDeviceModelSelection(string? primaryDeviceUniqueId, IEnumerable<string> alternateIds)
    {
        try
        {
            // Unlike the custom-name lookup, entries whose value is blank count as absent and the
            // search moves on, so a blank primary entry lets an alternate id's model apply.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(DeviceModelSelectionsJson);
            if (dict is null) return null;
            if (!string.IsNullOrWhiteSpace(primaryDeviceUniqueId) &&
                dict.TryGetValue(primaryDeviceUniqueId, out var primary) &&
                !string.IsNullOrWhiteSpace(primary))
            {
                return primary;
            }

            foreach (var id in alternateIds)
            {
                if (!string.IsNullOrWhiteSpace(id) &&
                    dict.TryGetValue(id, out var alt) &&
                    !string.IsNullOrWhiteSpace(alt))
                {
                    return alt;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.KN() + ex.Message, StringTable.Kn(), StringTable.IF(), 1877);
        }
        return null;
    }

    public static string[] GetModelSelectionDeviceIds()
    {
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(DeviceModelSelectionsJson);
            return dict?.Keys.ToArray() ?? Array.Empty<string>();
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.KO() + ex.Message, StringTable.Ko(), StringTable.IF(), 1892);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// 设置或清除某设备的型号 ID。传 null/空则删除条目（不污染字典）。
    /// </summary>
    public static void SetDeviceModelSelection(string uniqueId, string? modelId)
    {
        if (string.IsNullOrWhiteSpace(uniqueId))
        {
            return;
        }

        try
        {
            // A blank model id removes the entry so a cleared selection leaves no empty value
            // behind; non-blank ids are trimmed before storing, while a blank unique id was
            // rejected before any parsing.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(DeviceModelSelectionsJson) ?? new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(modelId))
            {
                dict.Remove(uniqueId);
            }
            else
            {
                dict[uniqueId] = modelId.Trim();
            }
            DeviceModelSelectionsJson = JsonSerializer.Serialize(dict);
            // The trace prints the untrimmed modelId, or a StringTable placeholder when it is
            // null.
            Logger.Trace(StringTable.KP() + uniqueId + StringTable.Kp() + (modelId ?? StringTable.KQ()), StringTable.Kq(), StringTable.IF(), 1919);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.KR() + ex.Message, null, StringTable.Kq(), StringTable.IF(), 1923);
        }
    }

    public static void MigrateDeviceModelKey(string currentDeviceId, IEnumerable<string> previousDeviceIds)
    {
        try
        {
            // Same migration as the custom-name blob, applied to the model-selection dictionary.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(DeviceModelSelectionsJson) ?? new Dictionary<string, string>();
            if (!MigrateDeviceSettingValue(dict, currentDeviceId, previousDeviceIds, out var migratedCount))
            {
                return;
            }

            DeviceModelSelectionsJson = JsonSerializer.Serialize(dict);
            Logger.Trace(StringTable.Kr() + currentDeviceId + StringTable.gY() + migratedCount, StringTable.KS(), StringTable.IF(), 1939);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.Ks() + ex.Message, StringTable.KS(), StringTable.IF(), 1943);
        }
    }

    /// <summary>
    /// 设备固定图标 JSON。Key = DeviceUniqueIdentifier；Value = DeviceIconModel。
    /// </summary>
    public static string DeviceIconsJson
    {
        // Values are kept as raw JSON elements, so each device's entry is converted to
        // DeviceIconModel only when that device is asked for.
        get => SettingsStorage.GetValue<string>(StringTable.KT(), StringTable.IK());
        set
        {
            SettingsStorage.SetValue(StringTable.KT(), value);
            Logger.Trace(StringTable.Kt(), StringTable.KT(), StringTable.IF(), 1962);
        }
    }

    /// <summary>
    /// 获取设备当前固定的图标配置；未设置时返回 null。
    /// </summary>
    public static DeviceIconModel? GetDeviceIcon(string deviceId)
    {
        try
        {
            // Deserializing to JsonElement values keeps the outer parse independent of
            // DeviceIconModel; the chosen element is then converted on its own from its raw text.
            // A malformed entry for this device is logged and yields null, while lookups of other
            // devices still parse their own entries.
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(DeviceIconsJson);
            if (dict != null && dict.TryGetValue(deviceId, out var element))
            {
                return JsonSerializer.Deserialize<DeviceIconModel>(element.GetRawText());
            }
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.KU() + ex.Message, StringTable.Ku(), StringTable.IF(), 1981);
        }
        return null;
    }

    /// <summary>
    /// 读取设置里所有已固定图标的设备 ID 列表。
    /// </summary>
    public static string[] GetDeviceIconIds()
    {
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(DeviceIconsJson);
            // Lists keys without converting any values, so it works even when some entries would
            // not deserialize as DeviceIconModel.
            return dict?.Keys.ToArray() ?? Array.Empty<string>();
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.KV() + ex.Message, StringTable.Kv(), StringTable.IF(), 1995);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// 查找设备图标配置。优先使用当前DeviceID，
    /// 找不到记录时，按之前记录的DeviceID查找。
    /// </summary>
    public static DeviceIconModel? FindDeviceIcon(string deviceId, IEnumerable<string> previousDeviceIds)
    {
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(DeviceIconsJson);
            if (dict == null)
            {
                return null;
            }
            
            // An entry under the current id wins outright; otherwise previous ids are tried in the
            // given order, skipping blanks, and the first hit is converted and returned without
            // being migrated.
            if (dict.TryGetValue(deviceId, out var element))
            {
                return JsonSerializer.Deserialize<DeviceIconModel>(element.GetRawText());
            }

            foreach (var previousDeviceId in previousDeviceIds)
            {
                if (string.IsNullOrWhiteSpace(previousDeviceId))
                {
                    continue;
                }

                if (dict.TryGetValue(previousDeviceId, out var previousElement))
                {
                    return JsonSerializer.Deserialize<DeviceIconModel>(previousElement.GetRawText());
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.KU() + ex.Message, StringTable.Ku(), StringTable.IF(), 2025);
        }
        return null;
    }

    /// <summary>
    /// 设置/清除单个设备的固定图标。传 iconConfig=null 将删除条目（设备回退到默认图标）。
    /// </summary>
    public static void SetDeviceIcon(string deviceId, DeviceIconModel? iconConfig)
    {
        try
        {
            // The whole blob is rewritten and traced even when removing an id that had no entry.
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(DeviceIconsJson) ?? new Dictionary<string, JsonElement>();
            if (iconConfig is null)
            {
                dict.Remove(deviceId);
            }
            else
            {
                // The model is round-tripped into a JsonElement so that it fits the raw-element
                // dictionary; the other entries are written back with their JSON content
                // unchanged.
                var json = JsonSerializer.Serialize(iconConfig);
                dict[deviceId] = JsonSerializer.Deserialize<JsonElement>(json);
            }
            DeviceIconsJson = JsonSerializer.Serialize(dict);
            Logger.Trace(StringTable.Ke() + deviceId + StringTable.KW(), StringTable.Kw(), StringTable.IF(), 2051);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.KX() + ex.Message, null, StringTable.Kw(), StringTable.IF(), 2055);
        }
    }

    /// <summary>
    /// 将当前设备的自定义图标 key 迁移到新的设备ID（用于ID变化时的数据迁移）
    /// </summary>
    public static void MigrateDeviceIconKey(string currentDeviceId, IEnumerable<string> previousDeviceIds)
    {
        try
        {
            // Migration works on raw elements, so moving an icon entry never needs its value to
            // deserialize as DeviceIconModel.
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(DeviceIconsJson) ?? new Dictionary<string, JsonElement>();
            if (!MigrateDeviceSettingValue(dict, currentDeviceId, previousDeviceIds, out var migratedCount))
            {
                return;
            }

            DeviceIconsJson = JsonSerializer.Serialize(dict);
            Logger.Trace(StringTable.Kx() + currentDeviceId + StringTable.gY() + migratedCount, StringTable.KY(), StringTable.IF(), 2070);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.Ky() + ex.Message, StringTable.KY(), StringTable.IF(), 2074);
        }
    }

    /// <summary>
    /// Moves every per-device setting from older ids to the current one: the name, icon and model
    /// blobs, the custom order, the export selection, the hidden list, the tray selection and the
    /// tray priority list. A blank current id, or no usable old ids, leaves everything untouched.
    /// </summary>
    public static void RenameDeviceEverywhere(string currentDeviceId, IEnumerable<string> previousDeviceIds)
    {
        if (string.IsNullOrWhiteSpace(currentDeviceId))
        {
            return;
        }

        // Worked case with current id CUR and old ids [" A ", "a", "", "cur"]: the blank drops
        // out, trimming gives A, a, cur, the case-insensitive Distinct keeps A and cur, and cur is
        // excluded as equal to the current id, leaving [A].
        var normalizedIds = previousDeviceIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(id => !string.Equals(id, currentDeviceId, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (normalizedIds.Length == 0)
        {
            return;
        }

        // The first four steps each catch and log their own failures, so one corrupt blob does not
        // stop the others from migrating.
        MigrateCustomDeviceKey(currentDeviceId, normalizedIds);
        MigrateDeviceIconKey(currentDeviceId, normalizedIds);
        MigrateDeviceModelKey(currentDeviceId, normalizedIds);
        ApplyDeviceOrder(currentDeviceId, normalizedIds);
        ExportSelectionStore.MigrateKeys(currentDeviceId, normalizedIds);

        foreach (var previousDeviceId in normalizedIds)
        {
            // The tray selection is compared ignoring case; moving it goes through the
            // TraySelectedDeviceId setter, which raises both tray events.
            RenameHiddenDevice(previousDeviceId, currentDeviceId);
            if (string.Equals(TraySelectedDeviceId, previousDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                TraySelectedDeviceId = currentDeviceId;
                Logger.Trace(StringTable.KZ() + previousDeviceId + StringTable.Kd() + currentDeviceId, StringTable.Kz(), StringTable.IF(), 2110);
            }
        }

        // Tray priority keys are migrated last, in one pass over all the old ids.
        MigrateTrayPriorityDeviceKeys(currentDeviceId, normalizedIds);
    }

    /// <summary>
    /// Moves one value to currentDeviceId in a dictionary deserialized with the default
    /// case-sensitive comparer and reports whether the dictionary changed. If the current id
    /// already has a value, that value wins and the old ids are only removed; otherwise the first
    /// old id, in caller order, that has an entry supplies the value, and every old id is then
    /// removed.
    /// </summary>
    private static bool MigrateDeviceSettingValue<T>(
        Dictionary<string, T> dict,
        string currentDeviceId,
        IEnumerable<string> previousDeviceIds,
        out int migratedCount)
    {
        migratedCount = 0;

        if (dict.ContainsKey(currentDeviceId))
        {
            foreach (var previousDeviceId in previousDeviceIds)
            {
                if (!string.IsNullOrWhiteSpace(previousDeviceId) && dict.Remove(previousDeviceId))
                {
                    migratedCount++;
                }
            }

            // In this branch migratedCount counts the stale entries removed, so false means none
            // of the old ids were present and nothing needs saving.
            return migratedCount > 0;
        }

        foreach (var previousDeviceId in previousDeviceIds)
        {
            if (string.IsNullOrWhiteSpace(previousDeviceId))
            {
                continue;
            }

            // Worked case: {old1: X, old2: Y}, current new, old ids [old2, old1]. old2 is found
            // first, new gets Y and old2 is removed, and the sweep below removes old1, leaving
            // {new: Y} with migratedCount 1.
            if (dict.TryGetValue(previousDeviceId, out var currentValue))
            {
                dict[currentDeviceId] = currentValue;
                dict.Remove(previousDeviceId);
                migratedCount++;
                break;
            }
        }

        // No old id had a value, so the dictionary is untouched and the caller skips its write.
        if (migratedCount == 0)
        {
            return false;
        }

        // The sweep also removes the old ids that lost to the first match, so their entries do not
        // linger; migratedCount stays 1 in this branch however many are dropped.
        foreach (var previousDeviceId in previousDeviceIds)
        {
            if (!string.IsNullOrWhiteSpace(previousDeviceId))
            {
                dict.Remove(previousDeviceId);
            }
        }

        return true;
    }

    /// <summary>
    /// Tray events are raised with a null sender since the class is static; a selection change
    /// raises TraySelectedDeviceIdChanged and then TrayDisplaySettingsChanged.
    /// </summary>
    public static event EventHandler? TraySelectedDeviceIdChanged;
    public static event EventHandler? TrayDisplaySettingsChanged;

    public static TrayDisplayMode TrayDisplayMode
    {
        get
        {
            var rawValue = SettingsStorage.GetValue<string>(StringTable.kA(), StringTable.hx());
            // The parse ignores case; IsDefined is needed because Enum.TryParse also accepts
            // numeric text such as "42" and would return an unnamed value.
            if (Enum.TryParse<TrayDisplayMode>(rawValue, true, out var parsed) &&
                Enum.IsDefined(parsed))
            {
                return parsed;
            }

            // With no valid stored mode the answer is derived: no selected tray device gives
            // LowestBattery and a selected one gives FixedDevice, so a stored selection alone is
            // enough to show a fixed device.
            return string.IsNullOrWhiteSpace(TraySelectedDeviceId)
                ? TrayDisplayMode.LowestBattery
                : TrayDisplayMode.FixedDevice;
        }
        set
        {
            // Undefined enum values are stored as LowestBattery's name; the stored text is the
            // enum name, compared ignoring case, so an unchanged name causes no write and no
            // event.
            var normalized = Enum.IsDefined(value)
                ? value.ToString()
                : TrayDisplayMode.LowestBattery.ToString();
            if (string.Equals(SettingsStorage.GetValue<string>(StringTable.kA(), StringTable.hx()), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            SettingsStorage.SetValue(StringTable.kA(), normalized);
            Logger.Trace(StringTable.ka() + normalized, StringTable.kA(), StringTable.IF(), 2210);
            TrayDisplaySettingsChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static string? TraySelectedDeviceId
    {
        get => SettingsStorage.GetValue<string?>(StringTable.kB(), StringTable.hx());
        set
        {
            // Case-insensitive comparison: changing only the letter case of the id writes nothing
            // and raises no event.
            var current = SettingsStorage.GetValue<string?>(StringTable.kB(), StringTable.hx());
            if (string.Equals(current, value, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Null or empty clears the selection, and null deletes the key in either store; both
            // events follow the write.
            SettingsStorage.SetValue(StringTable.kB(), value);
            Logger.Trace(StringTable.kb() + (string.IsNullOrEmpty(value) ? StringTable.kC() : value), StringTable.kB(), StringTable.IF(), 2230);
            TraySelectedDeviceIdChanged?.Invoke(null, EventArgs.Empty);
            TrayDisplaySettingsChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static string TrayPriorityDevicesJson
    {
        get => SettingsStorage.GetValue<string>(StringTable.kc(), StringTable.ib());
        // Private setter: SetTrayPriorityDevices is the only writer, so JSON written by this class
        // has passed through NormalizeTrayPriorityDevices.
        private set => SettingsStorage.SetValue(StringTable.kc(), value);
    }

    public static IReadOnlyList<TrayPriorityDevice> GetTrayPriorityDevices()
    {
        try
        {
            // Normalized on read too, so stored JSON with duplicates or blank keys does not reach
            // callers; a parse error gives an empty list after logging.
            var devices = JsonSerializer.Deserialize<List<TrayPriorityDevice>>(TrayPriorityDevicesJson) ?? new List<TrayPriorityDevice>();
            return NormalizeTrayPriorityDevices(devices);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.kD() + ex.Message, StringTable.kd(), StringTable.IF(), 2255);
            return Array.Empty<TrayPriorityDevice>();
        }
    }

    public static void SetTrayPriorityDevices(IEnumerable<TrayPriorityDevice> devices)
    {
        try
        {
            var normalized = NormalizeTrayPriorityDevices(devices).ToList();
            // An empty list is stored as the same list default the getter uses, so a cleared list
            // and one never set compare equal, and the check below then skips the write and the
            // event.
            var json = normalized.Count == 0 ? StringTable.ib() : JsonSerializer.Serialize(normalized);
            // Ordinal comparison of the serialized text: reordering devices counts as a change,
            // while saving the same list again does nothing.
            if (string.Equals(TrayPriorityDevicesJson, json, StringComparison.Ordinal))
            {
                return;
            }

            TrayPriorityDevicesJson = json;
            Logger.Trace(StringTable.kE() + normalized.Count + StringTable.ke(), StringTable.kF(), StringTable.IF(), 2274);
            TrayDisplaySettingsChanged?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.kf() + ex.Message, null, StringTable.kF(), StringTable.IF(), 2279);
        }
    }

    /// <summary>
    /// Trims keys, drops blank ones, keeps the first of any case-insensitive duplicates and fills a
    /// missing display name with the key; new objects are built, so the caller's instances are not
    /// modified. Example: [{" k ", ""}, {"K", "Phone"}] becomes [{"k", "k"}]. A null sequence is
    /// treated as empty.
    /// </summary>
    private static IReadOnlyList<TrayPriorityDevice> NormalizeTrayPriorityDevices(IEnumerable<TrayPriorityDevice> devices)
    {
        var normalized = new List<TrayPriorityDevice>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in devices ?? Enumerable.Empty<TrayPriorityDevice>())
        {
            var key = device?.DeviceKey?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key) || !seen.Add(key))
            {
                continue;
            }

            normalized.Add(new TrayPriorityDevice
            {
                DeviceKey = key,
                DisplayName = string.IsNullOrWhiteSpace(device?.DisplayName)
                    ? key
                    : device.DisplayName.Trim()
            });
        }

        return normalized;
    }

    /// <summary>
    /// Rewrites matching keys, compared ignoring case, on the list from GetTrayPriorityDevices,
    /// whose objects are new copies, then saves through SetTrayPriorityDevices. Its normalization
    /// collapses the result, so if the current id was already listed, the earlier of the two
    /// entries survives.
    /// </summary>
    private static void MigrateTrayPriorityDeviceKeys(string currentDeviceId, IEnumerable<string> previousDeviceIds)
    {
        try
        {
            var previousSet = new HashSet<string>(
                previousDeviceIds.Where(id => !string.IsNullOrWhiteSpace(id)),
                StringComparer.OrdinalIgnoreCase);
            var current = GetTrayPriorityDevices().ToList();
            var changed = false;
            foreach (var device in current)
            {
                if (previousSet.Contains(device.DeviceKey))
                {
                    device.DeviceKey = currentDeviceId;
                    changed = true;
                }
            }

            if (changed)
            {
                SetTrayPriorityDevices(current);
                Logger.Trace(StringTable.kG() + currentDeviceId, StringTable.kg(), StringTable.IF(), 2329);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.kH() + ex.Message, StringTable.kg(), StringTable.IF(), 2334);
        }
    }

    public static string DeviceOrderJson
    {
        // JSON array of ids in display order with the shared list default; ApplyDeviceOrder is the
        // migration path for it.
        get => SettingsStorage.GetValue<string>(StringTable.kh(), StringTable.ib());
        set => SettingsStorage.SetValue(StringTable.kh(), value);
    }

    /// <summary>
    /// 将当前设备在自定义排序列表中的顺序迁移到新的 ID
    /// </summary>
    public static void ApplyDeviceOrder(string currentDeviceId, IEnumerable<string> previousDeviceIds)
    {
        try
        {
            // How the old key is replaced is up to DeviceIdOrdering.ReplaceLegacyKey; this method
            // only decides whether to persist its result.
            var orderArray = JsonSerializer.Deserialize<string[]>(DeviceOrderJson) ?? Array.Empty<string>();
            var newOrderArray = DeviceIdOrdering.ReplaceLegacyKey(orderArray, currentDeviceId, previousDeviceIds);
            
            // Compared ignoring case, so a result that differs from the stored order only in
            // letter case is not saved.
            if (orderArray.SequenceEqual(newOrderArray, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }
            
            DeviceOrderJson = JsonSerializer.Serialize(newOrderArray);
            Logger.Trace(StringTable.kI() + currentDeviceId, StringTable.ki(), StringTable.IF(), 2365);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.kJ() + ex.Message, StringTable.ki(), StringTable.IF(), 2369);
        }
    }

    public static event Action? TrayMultiDeviceSettingsChanged;
    public static event Action? TrayIconSettingsChanged;

    public static DeviceSettings TrayMultiDeviceSelection
    {
        get
        {
            try
            {
                // Typed view over a JSON blob; any failure while reading, including a missing or
                // unparseable blob, yields a new DeviceSettings instead of an exception.
                return DeviceSettingsHelper.CloneSettings(
                    JsonSerializer.Deserialize<DeviceSettings>(SettingsStorage.GetValue<string>(StringTable.kj(), StringTable.IK())));
            }
            catch
            {
                return new DeviceSettings();
            }
        }
        set
        {
            // The value passes through CloneSettings, is serialized and is compared as text with
            // the stored blob; an identical result skips both the write and
            // TrayMultiDeviceSettingsChanged.
            var json = JsonSerializer.Serialize(DeviceSettingsHelper.CloneSettings(value));
            if (SettingsStorage.GetValue<string>(StringTable.kj(), StringTable.IK()) == json)
            {
                return;
            }

            SettingsStorage.SetValue(StringTable.kj(), json);
            TrayMultiDeviceSettingsChanged?.Invoke();
        }
    }

    public static int TrayMultiDeviceIconScalePercent
    {
        // 100 when absent, normalized by TaskbarLayout.NormalizeScale on read and on write; the
        // setter compares with the normalized current value, so only an effective change raises
        // the event.
        get => TaskbarLayout.NormalizeScale(SettingsStorage.GetValue<int>(StringTable.kK(), 100));
        set
        {
            value = TaskbarLayout.NormalizeScale(value);
            if (TrayMultiDeviceIconScalePercent == value)
            {
                return;
            }

            SettingsStorage.SetValue(StringTable.kK(), value);
            TrayMultiDeviceSettingsChanged?.Invoke();
        }
    }

    public static int TrayMultiDeviceBatteryScalePercent
    {
        // The battery scale follows the same normalize, compare, write and notify sequence as the
        // icon scale, under its own key.
        get => TaskbarLayout.NormalizeScale(SettingsStorage.GetValue<int>(StringTable.kk(), 100));
        set
        {
            value = TaskbarLayout.NormalizeScale(value);
            if (TrayMultiDeviceBatteryScalePercent == value)
            {
                return;
            }

            SettingsStorage.SetValue(StringTable.kk(), value);
            TrayMultiDeviceSettingsChanged?.Invoke();
        }
    }

    public static double? TrayMultiDevicePositionRatio
    {
        // The setter stores -1 when the validated ratio is null, and -1 is also the read default;
        // TaskbarLayout.ValidateFraction turns the stored double into the nullable ratio.
        get => TaskbarLayout.ValidateFraction(SettingsStorage.GetValue<double>(StringTable.kL(), -1d));
        set
        {
            value = TaskbarLayout.ValidateFraction(value);
            if (TrayMultiDevicePositionRatio == value)
            {
                return;
            }

            // The nullable comparison with the current validated value decides whether to write;
            // null is persisted as -1 because the stored type is a plain double.
            SettingsStorage.SetValue(StringTable.kL(), value.GetValueOrDefault(-1d));
            TrayMultiDeviceSettingsChanged?.Invoke();
        }
    }

    public static bool TrayMultiDeviceDisplayEnabled
    {
        // Plain flag with change detection; the event fires only when the stored value flips.
        get => SettingsStorage.GetValue<bool>(StringTable.kl(), false);
        set
        {
            if (TrayMultiDeviceDisplayEnabled == value)
            {
                return;
            }

            SettingsStorage.SetValue(StringTable.kl(), value);
            TrayMultiDeviceSettingsChanged?.Invoke();
        }
    }

    public static string TrayIconConfigJson
    {
        get => SettingsStorage.GetValue<string>(StringTable.kM(), StringTable.IK());
        // Unlike the neighbouring tray setters there is no change check: every assignment writes,
        // traces and raises TrayIconSettingsChanged.
        set
        {
            SettingsStorage.SetValue(StringTable.kM(), value);
            Logger.Trace(StringTable.km(), StringTable.kM(), StringTable.IF(), 2455);
            TrayIconSettingsChanged?.Invoke();
        }
    }

    public static TrayIconModel? GetTrayIconConfig()
    {
        try
        {
            // Blank text or the dictionary default mean no custom tray icon and give null; the
            // default is also what SetTrayIconConfig(null) stores.
            if (string.IsNullOrWhiteSpace(TrayIconConfigJson) || TrayIconConfigJson == StringTable.IK())
            {
                return null;
            }
            return JsonSerializer.Deserialize<TrayIconModel>(TrayIconConfigJson);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.kN() + ex.Message, StringTable.kn(), StringTable.IF(), 2475);
            return null;
        }
    }

    /// <summary>
    /// Null writes the default text instead of deleting the key, and either way the property setter
    /// raises TrayIconSettingsChanged; a serialization error is logged and leaves the stored value
    /// as it was.
    /// </summary>
    public static void SetTrayIconConfig(TrayIconModel? config)
    {
        try
        {
            if (config is null)
            {
                TrayIconConfigJson = StringTable.IK();
            }
            else
            {
                TrayIconConfigJson = JsonSerializer.Serialize(config);
            }
            Logger.Trace(StringTable.kO(), StringTable.ko(), StringTable.IF(), 2495);
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.kP() + ex.Message, null, StringTable.ko(), StringTable.IF(), 2499);
        }
    }

    private static ISettingsStore CreateSettingsStorage()
    {
        try
        {
            // Prefers the packaged app's local settings container; if ApplicationData.Current or
            // its LocalSettings cannot be obtained, as in a process without package identity, any
            // exception selects the JSON file store.
            return new WindowsLocalSettingsStore(ApplicationData.Current.LocalSettings);
        }
        catch (InvalidOperationException ex)
        {
            return CreateFallbackSettingsStore(ex);
        }
        catch (Exception ex)
        {
            return CreateFallbackSettingsStore(ex);
        }
    }

    private static ISettingsStore CreateFallbackSettingsStore(Exception exception)
    {
        try
        {
            // Logging is attempted and any failure is swallowed: this runs inside the static
            // initializer, where an escaping exception would leave AppSettings unusable for the
            // rest of the process.
            Logger.Error(StringTable.kp() + exception.Message, StringTable.kQ(), StringTable.IF(), 2523);
        }
        catch
        {
        }

        // The file sits under the user's local application data folder, in two nested directories
        // whose names come from StringTable.
        var rootDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.kq(), StringTable.kR());
        var filePath = Path.Combine(rootDirectory, StringTable.kr());
        return new JsonFileSettingsStore(filePath);
    }

    // 清除持久化设置（保留授权相关条目），并通知相关订阅者。
    public static void ReloadAndNotify()
    {
        // State is sampled before the wipe because afterwards every getter returns its default;
        // groups that were non-default get their events, while the tray multi-device and tray icon
        // events fire in any case.
        Logger.Trace(StringTable.kS(), StringTable.ks(), StringTable.IF(), 2544);
        // Test-device state counts as changed if the device was enabled, the level was not the
        // default 50, or the brand differed ordinally from the default brand.
        bool oldTestEnable = EnableTestDevice || TestDeviceBatteryLevel != 50 || !string.Equals(TestDeviceBrand, StringTable.ig(), StringComparison.Ordinal);
        bool oldTraySelection = !string.Equals(TraySelectedDeviceId, StringTable.hx(), StringComparison.OrdinalIgnoreCase);
        // A tray UI reset is needed if the mode was not LowestBattery, priority devices existed or
        // a tray device was selected, since the wipe returns each of these to its default.
        bool needTrayIconUiReset = TrayDisplayMode != TrayDisplayMode.LowestBattery ||
                                   GetTrayPriorityDevices().Count > 0 ||
                                   oldTraySelection;
        // The three kept keys are those of AuthDeviceId, EntitlementCacheJson and
        // EntitlementCacheUpdatedAtUtcUnixSeconds. With the file store a failure here is rethrown,
        // so none of the events below run.
        SettingsStorage.RetainOnlyKeys(new[]
        {
            StringTable.ic(),
            StringTable.Iy(),
            StringTable.id()
        });
        TrayMultiDeviceSettingsChanged?.Invoke();
        TrayIconSettingsChanged?.Invoke();
        try
        {
            // Voice rules and packs are held outside this store and cleared separately; each
            // failure is logged, so the remaining steps and events still run.
            VoiceRuleStore.Instance.ClearRules();
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.kT() + ex.Message, StringTable.ks(), StringTable.IF(), 2573);
        }
        try
        {
            VoicePackStore.ClearPacks();
        }
        catch (Exception ex)
        {
            Logger.Error(StringTable.kt() + ex.Message, StringTable.ks(), StringTable.IF(), 2582);
        }
        // Test-device and tray events fire only if that state was non-default before the wipe, so
        // their subscribers are not woken when nothing they show has changed.
        if (oldTestEnable)
        {
            TestDeviceSettingsChanged?.Invoke();
        }
        if (oldTraySelection)
        {
            TraySelectedDeviceIdChanged?.Invoke(null, EventArgs.Empty);
        }
        if (needTrayIconUiReset)
        {
            TrayDisplaySettingsChanged?.Invoke(null, EventArgs.Empty);
        }
        Logger.Trace(StringTable.kU(), StringTable.ks(), StringTable.IF(), 2600);
    }

    /// <summary>
    /// Maps any input to at most four values: the system default, or one of three canonical
    /// language values chosen by prefix. Input is trimmed and compared ignoring case, and the
    /// prefixes are checked in order with the first match winning, so a regional tag reduces to its
    /// language's canonical value; blank or unmatched input gives system.
    /// </summary>
    private static string NormalizeUiLanguagePreference(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultUiLanguagePreference;
        }

        string trimmed = value.Trim();
        if (string.Equals(trimmed, DefaultUiLanguagePreference, StringComparison.OrdinalIgnoreCase))
        {
            return DefaultUiLanguagePreference;
        }

        if (trimmed.StartsWith(StringTable.ku(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.kV();
        }

        if (trimmed.StartsWith(StringTable.kv(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.kW();
        }

        if (trimmed.StartsWith(StringTable.kw(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.kX();
        }

        return DefaultUiLanguagePreference;
    }

    /// <summary>
    /// Collapses any input to one of two presets: the one recognized alternative, matched ignoring
    /// case after trimming and returned in its canonical spelling, or the default preset.
    /// </summary>
    private static string NormalizeUiFontPreset(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return StringTable.Ig();
        }

        var trimmed = value.Trim();
        if (string.Equals(trimmed, StringTable.kx(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.kx();
        }

        return StringTable.Ig();
    }

    /// <summary>
    /// 规范化刷新间隔值，确保使用预设选项值
    /// </summary>
    /// <param name="seconds">输入的秒数</param>
    /// <param name="defaultValue">默认值，当输入不在预设选项中时使用</param>
    /// <param name="options">预设选项数组</param>
    /// <returns>规范化后的秒数值</returns>
    private static int NormalizeRefreshInterval(int seconds, int defaultValue, int[] options)
    {
        // Exact membership only, with no rounding: 299 checked against the device options returns
        // the default, not the nearest option.
        if (options.Contains(seconds))
        {
            return seconds;
        }

        return defaultValue;
    }

    /// <summary>
    /// Windows.Storage-backed store for the current packaged app identity.
    /// </summary>
    private sealed class WindowsLocalSettingsStore : ISettingsStore
    {
        /// <summary>
        /// Values are read and written directly on the container's Values map; no caching or
        /// locking is added in this class.
        /// </summary>
        private readonly ApplicationDataContainer container;

        public WindowsLocalSettingsStore(ApplicationDataContainer container)
        {
            this.container = container;
        }

        public void WriteValue<T>(string key, T value)
        {
            // Here WriteValue behaves exactly like SetValue; the two differ only in the file
            // store.
            SetValue(key, value);
        }

        public T GetValue<T>(string key, T defaultValue)
        {
            // A stored null is treated like a missing key and gives the default.
            if (container.Values.TryGetValue(key, out var value) && value != null)
            {
                // An exact type match is returned directly; a boxed int also satisfies T = int?
                // here, so nullable properties read stored ints without conversion.
                if (value is T typedValue)
                {
                    return typedValue;
                }

                try
                {
                    // Otherwise the value is converted with the invariant culture, so a stored
                    // 64-bit 5 read as int becomes 5. Convert.ChangeType cannot target Nullable
                    // types, so for int? only the direct match above succeeds. If conversion
                    // fails, as with text read as int, the key is deleted and later reads return
                    // the default without failing again.
                    return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
                catch
                {
                    container.Values.Remove(key);
                }
            }

            return defaultValue;
        }

        public void SetValue<T>(string key, T value)
        {
            // Null deletes the key, which is how nullable properties return to their null default;
            // the existence check skips Remove when the key is already absent.
            if (value == null)
            {
                if (container.Values.ContainsKey(key))
                {
                    container.Values.Remove(key);
                }

                return;
            }

            // Non-null values are assigned as they are; a non-null int? arrives boxed as int, and
            // the container's own rules decide which other types it accepts.
            container.Values[key] = value;
        }

        public void RetainOnlyKeys(IReadOnlyCollection<string> retainedKeys)
        {
            // Keys are copied to an array first because entries are removed while iterating. A key
            // is kept only if retainedKeys contains it under that collection's equality, which is
            // ordinal for the string array ReloadAndNotify passes.
            var keysToRemove = container.Values.Keys.ToArray();
            foreach (var key in keysToRemove)
            {
                if (!retainedKeys.Contains(key))
                {
                    container.Values.Remove(key);
                }
            }
        }
    }

    /// <summary>
    /// Fallback store: an in-memory dictionary of JsonElement values, loaded once from the file and
    /// handed back to JsonFileStore after each change.
    /// </summary>
    private sealed class JsonFileSettingsStore : ISettingsStore
    {
        /// <summary>
        /// Loads and saves the file; its error callback logs through Logger.
        /// </summary>
        private readonly JsonFileStore file;
        /// <summary>
        /// Every public member takes this lock, so reads, writes and saves of the dictionary from
        /// different threads do not interleave.
        /// </summary>
        private readonly object gate = new();
        /// <summary>
        /// Not readonly because RetainOnlyKeys swaps in a new dictionary once the file has been
        /// reset.
        /// </summary>
        private Dictionary<string, JsonElement> values;

        public JsonFileSettingsStore(string filePath)
        {
            file = new JsonFileStore(filePath, message => Logger.Error(message, StringTable.abJ(), StringTable.IF(), 2768));
            // The initial contents are whatever file.Load returns, which becomes the starting
            // state for all later reads.
            values = file.Load();
        }

        public void WriteValue<T>(string key, T value)
        {
            lock (gate)
            {
                // The previous value is captured so a failed save can restore the exact earlier
                // state: the old element, or no key at all.
                var hadOldValue = values.TryGetValue(key, out var oldValue);
                try
                {
                    values[key] = JsonSerializer.SerializeToElement(value, JsonSerializerOptions);
                    file.Save(values);
                }
                catch
                {
                    if (hadOldValue)
                    {
                        values[key] = oldValue;
                    }
                    else
                    {
                        values.Remove(key);
                    }

                    // Rethrown after the rollback, unlike SetValue, which only logs save failures;
                    // the in-memory dictionary holds the earlier value again and the caller sees
                    // the failure.
                    throw;
                }
            }
        }

        public T GetValue<T>(string key, T defaultValue)
        {
            lock (gate)
            {
                if (values.TryGetValue(key, out var element))
                {
                    try
                    {
                        // Deserialization failures are logged; a failure, or a null result such as
                        // the JSON null WriteValue stores for a null value, falls through to the
                        // removal below.
                        var value = JsonSerializer.Deserialize<T>(element, JsonSerializerOptions);
                        if (value is not null)
                        {
                            return value;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(StringTable.CoE() + key + StringTable.GetCachedString12333() + ex.Message, StringTable.GetCachedString12334(), StringTable.IF(), 2809);
                    }

                    // The key is dropped and the removal persisted, so a bad entry is logged once
                    // and later reads go straight to the default.
                    values.Remove(key);
                    PersistLocked();
                }

                return defaultValue;
            }
        }

        public void SetValue<T>(string key, T value)
        {
            lock (gate)
            {
                // Null removes the key and saves only if there was one, so clearing an absent key
                // costs no file write.
                if (value is null)
                {
                    if (values.Remove(key))
                    {
                        PersistLocked();
                    }

                    return;
                }

                // Any non-null value is serialized with the shared compact options and saved at
                // once; PersistLocked logs save errors and keeps the new value in memory.
                values[key] = JsonSerializer.SerializeToElement(value, JsonSerializerOptions);
                PersistLocked();
            }
        }

        public void RetainOnlyKeys(IReadOnlyCollection<string> retainedKeys)
        {
            lock (gate)
            {
                try
                {
                    // The kept subset is built first and the file is reset with it; the in-memory
                    // dictionary is replaced only after Reset succeeds, so on failure the old
                    // values stay in memory and the exception reaches the caller.
                    var retained = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                    foreach (var key in retainedKeys)
                    {
                        if (values.TryGetValue(key, out var value))
                        {
                            retained[key] = value;
                        }
                    }

                    file.Reset(retained);
                    values = retained;
                }
                catch (Exception ex)
                {
                    Logger.Error(StringTable.GetCachedString12335() + ex.GetType().Name + StringTable.LH() + ex.HResult.ToString(StringTable.StringAt653()) + StringTable.Lk(), null, StringTable.GetCachedString12336(), StringTable.IF(), 2859);
                    throw;
                }
            }
        }

        /// <summary>
        /// Callers hold gate. Failures are logged with the exception type and HRESULT and
        /// swallowed, so memory can hold changes the file does not.
        /// </summary>
        private void PersistLocked()
        {
            try
            {
                file.Save(values);
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.GetCachedString12337() + ex.GetType().Name + StringTable.LH() + ex.HResult.ToString(StringTable.StringAt653()) + StringTable.Lk(), null, StringTable.abx(), StringTable.IF(), 2873);
            }
        }
    }

    /// <summary>
    /// Contract both stores implement: GetValue returns defaultValue for a missing or unusable
    /// entry and may delete such an entry, SetValue with null deletes the key, WriteValue is
    /// SetValue except that the file store reports save failures, and RetainOnlyKeys deletes every
    /// other key.
    /// </summary>
    private interface ISettingsStore
    {
        T GetValue<T>(string key, T defaultValue);
        void SetValue<T>(string key, T value);
        void WriteValue<T>(string key, T value);
        void RetainOnlyKeys(IReadOnlyCollection<string> retainedKeys);
    }
    #endregion
}
