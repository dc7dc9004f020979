/*
 * Drives the tray icon and tooltip from the device list and finds, merges and moves device entries
 * between the visible `Devices` list and `HiddenDevices`. The tray path turns each device into a
 * selection candidate and asks `TraySelector` for one device and value. It skips a refresh when
 * nothing has changed and the throttle window has not passed, using the `_lastTray*` fields.
 * Lookup helpers match names, ids and config keys without regard to case. Bluetooth and
 * PlayStation duplicates are found by remote address, then by trimmed name, and removed by
 * scanning the list from the end. Hide and show moves end by updating the empty state, the trial
 * restriction and both tray outputs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using SkiaSharp;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using System.Threading.Tasks;
using System.Text;
using Windows.Devices.Enumeration;
using System.Diagnostics;
using System.Xml.Linq;
using Velopack;
using Velopack.Sources;
using App.Controls;
using App.Taskbar;
using Core;
using Localization2;
using System.Net.NetworkInformation;
using NAudio.CoreAudioApi;

namespace EasyBluetooth.ViewModels
{
    /// <summary>
    /// 主窗口ViewModel
    /// </summary>
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// 重置所有设备的电量读取标志
        /// </summary>
        public void ResetBatteryReadFlags()
        {
            // The restore is started but not awaited, so the loop below runs as soon as the call
            // returns, possibly before the restore has finished.
            Task _ = RestorePairedBatteryHistoryAsync();
            foreach (var device in Devices)
            {
                // Clearing the flag lets each device's battery be read again on the next pass.
                device.IsBatteryRead = false;
            }
        }

        /// <summary>
        /// Pushes the selected battery value to the tray icon. Exceptions are logged and not
        /// rethrown.
        /// </summary>
        private void RefreshTrayIconFromDevices()
        {
            try
            {
                var selection = GetTraySelectionResult();
                var visibleDeviceCount = Devices.Count(device => !device.IsPlaceholder);
                // The state key joins mode, device key, reason and the historical flag. With no
                // selected device, the device segments are empty, e.g. "Mode||Reason|".
                var selectedKey = $"{AppSettings.TrayDisplayMode}|{selection.Device?.DeviceKey}|{selection.Reason}|{selection.Device?.IsHistorical}";
                var now = DateTime.UtcNow;

                // The update is skipped only when value, visible count and state key all match and
                // the throttle window has not yet passed. An unchanged state is therefore
                // reapplied once per window.
                if (_lastTrayIconValue == selection.BatteryValue &&
                    _lastTrayIconDeviceCount == visibleDeviceCount &&
                    string.Equals(_lastTraySelectedDeviceId, selectedKey, StringComparison.Ordinal) &&
                    now - _lastTrayIconAppliedAtUtc < TrayIconSameStateThrottle)
                {
                    return;
                }

                // State is recorded before the event is raised, so a call that arrives within the
                // window after this one is suppressed.
                _lastTrayIconAppliedAtUtc = now;
                _lastTrayIconValue = selection.BatteryValue;
                _lastTrayIconDeviceCount = visibleDeviceCount;
                _lastTraySelectedDeviceId = selectedKey;

                // The event carries only the battery value and may have no subscribers.
                RequestTrayIconUpdate?.Invoke(selection.BatteryValue);
                Logger.Debug($"[托盘] 图标更新触发：mode={AppSettings.TrayDisplayMode}, reason={selection.Reason}, device={selection.Device?.DisplayName ?? "<none>"}, trayValue={selection.BatteryValue}");
            }
            catch (Exception ex)
            {
                Logger.Log("更新托盘图标失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Non-VIP users who picked PriorityOrder fall back to LowestBattery. The priority keys
        /// query is lazy and runs only when the selector enumerates it.
        /// </summary>
        public TraySelectionResult GetTraySelectionResult()
        {
            var priorityDeviceKeys = AppSettings.GetTrayPriorityDevices().Select(device => device.DeviceKey);
            var pendingMode = AppSettings.TrayDisplayMode == TrayDisplayMode.PriorityOrder && !AuthService.IsVip
                ? TrayDisplayMode.LowestBattery
                : AppSettings.TrayDisplayMode;
            return TraySelector.SelectTrayDevice(
                BuildTraySelectionCandidates(),
                pendingMode,
                AppSettings.TraySelectedDeviceId,
                priorityDeviceKeys);
        }

        /// <summary>
        /// A lazy projection over `Devices`, rebuilt on each enumeration. `GetUserConfigKey` may
        /// store a computed key on a device as a side effect.
        /// </summary>
        private IEnumerable<TraySelectionCandidate> BuildTraySelectionCandidates()
        {
            return Devices.Select(device =>
            {
                var configKey = GetUserConfigKey(device);
                // A device counts as hidden if either its config key or its raw `DeviceId` is on
                // the hidden list.
                var isHidden = AppSettings.IsHiddenDevice(configKey) ||
                               (!string.IsNullOrWhiteSpace(device.DeviceId) && AppSettings.IsHiddenDevice(device.DeviceId));
                return new TraySelectionCandidate
                {
                    DeviceKey = configKey,
                    AlternateKey = device.DeviceId ?? string.Empty,
                    DisplayName = device.DisplayName,
                    BatteryLevel = device.DisplayBatteryLevel,
                    IsHistorical = device.IsHistoricalBattery,
                    IsConnected = IsTrayDeviceConnected(device),
                    IsHidden = isHidden,
                    IsPlaceholder = device.IsPlaceholder,
                    IsBatteryRestricted = device.IsBatteryRestricted
                };
            });
        }

        /// <summary>
        /// A sleeping device counts as connected. Otherwise the device is connected unless its
        /// status contains DISCONNECTED or OFFLINE, ignoring case. A null status therefore counts
        /// as connected.
        /// </summary>
        private static bool IsTrayDeviceConnected(DeviceModel device)
        {
            if (device.IsSleeping)
            {
                return true;
            }

            var status = device.ConnectionStatus ?? string.Empty;
            return !status.Contains("DISCONNECTED", StringComparison.OrdinalIgnoreCase) &&
                   !status.Contains("OFFLINE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 更新托盘工具提示
        /// </summary>
        private void UpdateTrayToolTip()
        {
            try
            {
                // Placeholders are left out of both the device lines and the counts used below.
                var virtualDevices = Devices.Where(device => !device.IsPlaceholder).ToList();
                if (virtualDevices.Count == 0)
                {
                    TrayToolTip = "EasyBluetooth\n无设备";
                    return;
                }

                string themeSymbol = GetThemeSymbol();
                var toolTipBuilder = new StringBuilder();
                // 托盘提示受系统最大输出限制（常见为 128 字符），使用绝对安全值避免被截断。
                const int maxTrayToolTipLength = 120;
                // At most eight device lines are shown, whatever length budget remains.
                const int maxVisibleDeviceLines = 8;

                // The title goes first, with no leading newline, because the builder is empty.
                TryAppendLineWithLimit(toolTipBuilder, "EasyBluetooth", maxTrayToolTipLength);

                int appendedDevices = 0;
                foreach (var device in virtualDevices)
                {
                    if (appendedDevices >= maxVisibleDeviceLines)
                    {
                        break;
                    }

                    // A historical reading shows the last known level with a localized suffix. A
                    // live reading uses the device's display text.
                    string batteryText = device.IsHistoricalBattery
                        ? device.LastKnownBatteryLevel + "% (" + Localizer.Localize("上次记录") + ")"
                        : device.BatteryDisplayText;

                    if (device.ShowPercentSign)
                    {
                        batteryText += "%";
                    }

                    string rawDeviceName = !string.IsNullOrEmpty(device.DisplayName) ? device.DisplayName : "未知设备";
                    // Names are capped at 22 characters. A 30-character name becomes its first 21
                    // characters plus an ellipsis.
                    string truncatedName = TruncateWithEllipsis(rawDeviceName, 22);
                    string line = $"{themeSymbol} {truncatedName}: {batteryText}";

                    // When a line would exceed the budget, an overflow line counts the devices not
                    // yet shown, and the loop stops. With 10 devices and 4 appended, the line
                    // reads "... 及其他 6 个设备", and it is added only if it fits.
                    if (!TryAppendLineWithLimit(toolTipBuilder, line, maxTrayToolTipLength))
                    {
                        int remainingCount = virtualDevices.Count - appendedDevices;
                        if (remainingCount <= 0)
                        {
                            break;
                        }

                        string overflowLine = $"... 及其他 {remainingCount} 个设备";
                        TryAppendLineWithLimit(toolTipBuilder, overflowLine, maxTrayToolTipLength);
                        break;
                    }

                    appendedDevices++;
                }

                // With more than eight devices, a second overflow line reports the total minus
                // eight. With 11 devices it reports 3. The line is dropped if the budget is
                // already used up.
                if (virtualDevices.Count > maxVisibleDeviceLines)
                {
                    string overflowLine = $"... 及其他 {virtualDevices.Count - maxVisibleDeviceLines} 个设备";
                    TryAppendLineWithLimit(toolTipBuilder, overflowLine, maxTrayToolTipLength);
                }

                TrayToolTip = toolTipBuilder.ToString();
            }
            catch (Exception ex)
            {
                Logger.Log("更新托盘工具提示失败: " + ex.Message);
                // The fallback text counts every entry in `Devices`, placeholders included.
                TrayToolTip = Devices.Count > 0 ? $"EasyBluetooth: {Devices.Count} 个设备已连接" : "EasyBluetooth: 无设备";
            }

            // The result never exceeds `maxChars`. For example, "ABCDEF" with 4 gives "ABC…".
            static string TruncateWithEllipsis(string text, int maxChars)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return string.Empty;
                }

                if (maxChars <= 0)
                {
                    return string.Empty;
                }

                if (text.Length <= maxChars)
                {
                    return text;
                }

                if (maxChars == 1)
                {
                    return "…";
                }

                return text[..(maxChars - 1)] + "…";
            }

            // The newline is counted only when the builder is non-empty. With 113 characters
            // written, a 6-character line gives 113+1+6=120 and fits. A 7-character line gives
            // 121, so it is rejected and the builder is left unchanged.
            static bool TryAppendLineWithLimit(StringBuilder sb, string line, int limit)
            {
                int separatorLength = sb.Length == 0 ? 0 : "\n".Length;
                int projectedLength = sb.Length + separatorLength + line.Length;
                if (projectedLength > limit)
                {
                    return false;
                }

                if (sb.Length > 0)
                {
                    sb.Append("\n");
                }

                sb.Append(line);
                return true;
            }
        }

        /// <summary>
        /// 获取当前主题对应的符号
        /// </summary>
        private string GetThemeSymbol()
        {
            // Only the Cyberpunk skin uses a different glyph. Every other skin gets a bullet.
            return ThemeService.CurrentSkin switch
            {
                ThemeService.ThemeSkin.Cyberpunk => "▸",
                ThemeService.ThemeSkin.Dreamy => "•",
                ThemeService.ThemeSkin.FluentDark => "•",
                ThemeService.ThemeSkin.FluentLight => "•",
                ThemeService.ThemeSkin.Default => "•",
                _ => "•"
            };
        }

        #region 设备查找 / 添加 / 移除

        /// <summary>
        /// 按名称查找设备（带空值保护）
        /// </summary>
        private DeviceModel FindByName(string name)
        {
            // Returns the first case-insensitive match, or null for null or empty input.
            if (string.IsNullOrEmpty(name)) return null;
            return Devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 在隐藏列表中按名称查找设备（带空值保护）
        /// </summary>
        private DeviceModel FindHiddenByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return HiddenDevices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 按DeviceId查找设备（带空值保护）
        /// </summary>
        private DeviceModel FindByDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId)) return null;
            return Devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 在隐藏列表中按DeviceId查找设备（带空值保护）
        /// </summary>
        private DeviceModel FindHiddenByDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId)) return null;
            return HiddenDevices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Matches on each device's config key, computing and caching that key on any device that
        /// lacks one.
        /// </summary>
        private DeviceModel FindByUserConfigKey(string userConfigKey)
        {
            if (string.IsNullOrEmpty(userConfigKey)) return null;
            return Devices.FirstOrDefault(d => string.Equals(GetUserConfigKey(d), userConfigKey, StringComparison.OrdinalIgnoreCase));
        }

        private DeviceModel FindHiddenByUserConfigKey(string userConfigKey)
        {
            if (string.IsNullOrEmpty(userConfigKey)) return null;
            return HiddenDevices.FirstOrDefault(d => string.Equals(GetUserConfigKey(d), userConfigKey, StringComparison.OrdinalIgnoreCase));
        }

        private static string ResolveUserConfigKey(string? name, string? deviceId, DeviceSource source)
            => DeviceNameResolver.BuildDeviceKey(name, deviceId, source);

        /// <summary>
        /// The key is computed lazily and cached on the model. A blank stored key is recomputed.
        /// </summary>
        private static string GetUserConfigKey(DeviceModel device)
        {
            if (string.IsNullOrWhiteSpace(device.UserConfigKey))
            {
                device.UserConfigKey = ResolveUserConfigKey(device.Name, device.DeviceId, device.Source);
            }

            return device.UserConfigKey;
        }

        /// <summary>
        /// For sources `IsPrivateBluetoothSource` accepts, the only migration key is the raw
        /// `DeviceId`, and only when it differs from the primary key. Other sources gather every
        /// key stored in settings, plus the order file, and let `FilterAliases` keep those that
        /// belong to this device.
        /// </summary>
        private static string[] ResolvePresentationMigrationKeys(string primaryKey, string? deviceId, string? name, DeviceSource source)
        {
            if (IsPrivateBluetoothSource(source))
            {
                // 蓝牙设备 DeviceId 包含随机 MAC 地址，私有模式下不迁移旧别名
                if (!string.IsNullOrWhiteSpace(deviceId) &&
                    !string.Equals(primaryKey, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return new[] { deviceId };
                }
                return Array.Empty<string>();
            }

            var knownKeys = AppSettings.GetCustomNamedDeviceIds()
                .Concat(AppSettings.GetDeviceIconIds())
                .Concat(AppSettings.HiddenDeviceIds)
                .Concat(DeviceOrderService.LoadOrder())
                .Concat(AppSettings.GetTrayPriorityDevices().Select(device => device.DeviceKey))
                .Append(AppSettings.TraySelectedDeviceId);

            return DeviceNameResolver.FilterAliases(
                knownKeys,
                primaryKey,
                deviceId,
                name,
                source);
        }

        /// <summary>
        /// The order matters. The primary key is set first, keys stored under old aliases are
        /// passed for renaming, then the custom name and icon are looked up by the primary key with
        /// the aliases as fallbacks.
        /// </summary>
        private static void ApplyPersistedPresentation(DeviceModel device, string? name, string? deviceId, DeviceSource source)
        {
            var primaryKey = ResolveUserConfigKey(name, deviceId, source);
            var migrationKeys = ResolvePresentationMigrationKeys(primaryKey, deviceId, name, source);

            device.UserConfigKey = primaryKey;
            if (migrationKeys.Length > 0)
            {
                AppSettings.RenameDeviceEverywhere(primaryKey, migrationKeys);
            }

            var customName = AppSettings.FindCustomDeviceName(primaryKey, migrationKeys);
            // A blank custom name is stored as null, so the display falls back to the device name.
            device.CustomName = string.IsNullOrWhiteSpace(customName) ? null : customName;

            // An icon already on the model is kept. Otherwise a stored icon is used, or one is
            // built from name, id and source.
            if (device.IconConfig == null)
            {
                var icon = AppSettings.FindDeviceIcon(primaryKey, migrationKeys) ??
                           DeviceTypeResolver.BuildIconModel(name, deviceId, source);
                if (icon != null)
                {
                    device.IconConfig = icon;
                }
            }
        }

        /// <summary>
        /// Trims the name. Null or whitespace becomes empty, which callers treat as "no name
        /// match".
        /// </summary>
        private static string NormalizeDuplicateControllerName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            return name.Trim();
        }

        /// <summary>
        /// Only Classic and Ble entries take part in the Bluetooth duplicate rules.
        /// </summary>
        private static bool IsBluetoothUiSource(DeviceSource source) =>
            source == DeviceSource.Classic || source == DeviceSource.Ble;

        private static string NormalizeBluetoothDuplicateName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            return name.Trim();
        }

        /// <summary>
        /// Scans every start position for a 17-character "hh:hh:hh:hh:hh:hh" pattern. Each later
        /// hit overwrites an earlier one, so the last address in the id is returned as 12 lowercase
        /// hex digits. An id shorter than 17 characters, or one without the pattern, gives null.
        /// </summary>
        private static string? ExtractBluetoothRemoteAddress(string? deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return null;
            }

            string? address = null;
            for (var i = 0; i <= deviceId.Length - 17; i++)
            {
                if (!IsBluetoothAddressAt(deviceId, i))
                {
                    continue;
                }

                address = NormalizeBluetoothAddress(deviceId, i);
            }

            return address;
        }

        /// <summary>
        /// Separators sit at offsets 2, 5, 8, 11 and 14, where (offset+1) is divisible by 3. The
        /// caller ensures start+17 does not pass the end of the string.
        /// </summary>
        private static bool IsBluetoothAddressAt(string value, int start)
        {
            for (var offset = 0; offset < 17; offset++)
            {
                var ch = value[start + offset];
                var isSeparatorPosition = (offset + 1) % 3 == 0;
                if (isSeparatorPosition)
                {
                    if (ch != ':')
                    {
                        return false;
                    }

                    continue;
                }

                if (!Uri.IsHexDigit(ch))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The 17 characters minus 5 colons leave exactly 12, which fills the buffer.
        /// </summary>
        private static string NormalizeBluetoothAddress(string value, int start)
        {
            // 直接扫描原串，去分隔符、转小写，避开单次搜索留下的临时字符串拼接。
            Span<char> buffer = stackalloc char[12];
            var writeIndex = 0;
            for (var offset = 0; offset < 17; offset++)
            {
                var ch = value[start + offset];
                if (ch != ':')
                {
                    buffer[writeIndex++] = char.ToLowerInvariant(ch);
                }
            }

            return new string(buffer);
        }

        private static bool IsClassicBlePair(DeviceSource first, DeviceSource second) =>
            (first == DeviceSource.Classic && second == DeviceSource.Ble) ||
            (first == DeviceSource.Ble && second == DeviceSource.Classic);

        /// <summary>
        /// Looks only at entries of the opposite Bluetooth flavour that have the same trimmed name
        /// and a different id. Zero or several matches return null, so an ambiguous name merges
        /// nothing.
        /// </summary>
        private DeviceModel? FindSingleClassicBleNameMatch(string? name, string deviceId, DeviceSource source)
        {
            if (!IsBluetoothUiSource(source))
            {
                return null;
            }

            var normalizedName = NormalizeBluetoothDuplicateName(name);
            if (string.IsNullOrEmpty(normalizedName))
            {
                return null;
            }

            var matches = Devices
                .Where(d =>
                    IsClassicBlePair(d.Source, source) &&
                    !string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(NormalizeBluetoothDuplicateName(d.Name), normalizedName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// Like the Classic/BLE name match, but only BLE entries qualify, and a unique hit is
        /// required.
        /// </summary>
        private DeviceModel FindBlePreferredDuplicateForClassicUpdate(string name, string deviceId)
        {
            var normalizedName = NormalizeBluetoothDuplicateName(name);
            if (string.IsNullOrEmpty(normalizedName))
            {
                return null;
            }

            var matches = Devices.Where(d =>
                d.Source == DeviceSource.Ble &&
                !string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizeBluetoothDuplicateName(d.Name), normalizedName, StringComparison.OrdinalIgnoreCase)).ToList();

            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// Matching order: an incoming id without an address matches nothing. Otherwise a single
        /// other Bluetooth entry with the same address wins, and among several, a unique one with
        /// the same name wins. Name matching is tried only when no entry shares the address.
        /// </summary>
        private DeviceModel FindEquivalentBluetoothDevice(string? name, string deviceId, DeviceSource source)
        {
            if (!IsBluetoothUiSource(source))
            {
                return null;
            }

            var incomingAddress = ExtractBluetoothRemoteAddress(deviceId);

            if (!string.IsNullOrEmpty(incomingAddress))
            {
                var addressMatches = Devices.Where(d =>
                    IsBluetoothUiSource(d.Source) &&
                    !string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(ExtractBluetoothRemoteAddress(d.DeviceId), incomingAddress, StringComparison.OrdinalIgnoreCase)).ToList();

                if (addressMatches.Count == 1)
                {
                    return addressMatches[0];
                }

                var normalizedNameForAddress = NormalizeBluetoothDuplicateName(name);
                var sameNameSameAddress = addressMatches.Where(d =>
                    string.Equals(NormalizeBluetoothDuplicateName(d.Name), normalizedNameForAddress, StringComparison.OrdinalIgnoreCase)).ToList();
                if (sameNameSameAddress.Count == 1)
                {
                    return sameNameSameAddress[0];
                }

                // 同一远端地址已有多条记录时，避免误合并到完全不同设备
                if (addressMatches.Count > 0)
                {
                    return null;
                }
            }
            else
            {
                // Without an address in the incoming id, the name fallbacks below are never
                // reached.
                return null;
            }

            // Example: an incoming BLE "Buds" whose address no entry shares, with exactly one
            // Classic "Buds" listed, is merged into that Classic entry.
            if (source == DeviceSource.Ble)
            {
                var classicSameName = FindSingleClassicBleNameMatch(name, deviceId, source);
                if (classicSameName != null)
                {
                    Logger.Log($"[FindOrCreateDevice][Bluetooth][PreferBle] BLE 按同名合并 Classic 条目：Name='{name}', ClassicDeviceId='{classicSameName.DeviceId}', BleDeviceId='{deviceId}'");
                    return classicSameName;
                }
            }

            // The final name fallback accepts only entries whose id has no address, so entries
            // that do have one are matched solely by address.
            var normalizedName = NormalizeBluetoothDuplicateName(name);
            if (string.IsNullOrEmpty(normalizedName))
            {
                return null;
            }

            var candidates = Devices.Where(d =>
                IsBluetoothUiSource(d.Source) &&
                !string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizeBluetoothDuplicateName(d.Name), normalizedName, StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrEmpty(ExtractBluetoothRemoteAddress(d.DeviceId))).ToList();

            return candidates.Count == 1 ? candidates[0] : null;
        }

        /// <summary>
        /// Walks the list backwards so `RemoveAt` does not shift entries still to be visited.
        /// Custom name and icon move to the kept device when it lacks them. The empty state is
        /// recomputed only if something was removed.
        /// </summary>
        private void RemoveDuplicateBluetoothEntries(DeviceModel keepDevice)
        {
            if (!IsBluetoothUiSource(keepDevice.Source))
            {
                return;
            }

            var keepName = NormalizeBluetoothDuplicateName(keepDevice.Name);
            var keepAddress = ExtractBluetoothRemoteAddress(keepDevice.DeviceId);

            var removedCount = 0;
            for (var i = Devices.Count - 1; i >= 0; i--)
            {
                var candidate = Devices[i];
                if (ReferenceEquals(candidate, keepDevice) || !IsBluetoothUiSource(candidate.Source))
                {
                    continue;
                }

                // True only when the kept device is BLE and the candidate is Classic.
                var isExistingBleMatch = IsClassicBlePair(keepDevice.Source, candidate.Source) &&
                                         candidate.Source == DeviceSource.Classic;

                var sameIdentity = !string.IsNullOrEmpty(keepDevice.DeviceId) &&
                                   string.Equals(candidate.DeviceId, keepDevice.DeviceId, StringComparison.OrdinalIgnoreCase);
                var sameAddress = !string.IsNullOrEmpty(keepAddress) &&
                                  string.Equals(ExtractBluetoothRemoteAddress(candidate.DeviceId), keepAddress, StringComparison.OrdinalIgnoreCase);
                var sameNameBluetoothUi = !string.IsNullOrEmpty(keepName) &&
                                          string.Equals(NormalizeBluetoothDuplicateName(candidate.Name), keepName, StringComparison.OrdinalIgnoreCase);

                if (!sameIdentity && !sameAddress && !sameNameBluetoothUi)
                {
                    continue;
                }

                var preferBleMerge = sameNameBluetoothUi
                                     && isExistingBleMatch;

                // A same-name match alone removes the candidate only when it is Classic and the
                // kept entry is BLE, or when the kept entry has an address and the candidate has
                // none. A Classic keeper with an addressed BLE candidate of the same name is
                // skipped.
                if (!(sameIdentity || sameAddress) && sameNameBluetoothUi)
                {
                    var sameNameCandidateAddress = ExtractBluetoothRemoteAddress(candidate.DeviceId);
                    if (!preferBleMerge &&
                        (string.IsNullOrEmpty(keepAddress) ||
                         !string.IsNullOrEmpty(sameNameCandidateAddress)))
                    {
                        continue;
                    }
                }

                if (string.IsNullOrEmpty(keepDevice.CustomName) && !string.IsNullOrEmpty(candidate.CustomName))
                {
                    keepDevice.CustomName = candidate.CustomName;
                }
                if (keepDevice.IconConfig == null && candidate.IconConfig != null)
                {
                    keepDevice.IconConfig = candidate.IconConfig;
                }

                // The "Identity" label also covers the same-name removal of a candidate without an
                // address.
                var reason = preferBleMerge
                    ? "ClassicBleSameNamePreferBle"
                    : "Identity";
                Logger.Log($"[Dedup][Bluetooth] 移除重复设备：Reason={reason}, Name='{candidate.Name}', DeviceId='{candidate.DeviceId}', Source={candidate.Source}, KeepDeviceId='{keepDevice.DeviceId}', KeepSource={keepDevice.Source}");
                Devices.RemoveAt(i);
                removedCount++;
            }

            if (removedCount > 0)
            {
                HasDevices = Devices.Count > 0;
                EmptyStateVisibility = HasDevices ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// A name heuristic: any of three substrings matches, but "Wireless Controller" must be the
        /// whole trimmed name.
        /// </summary>
        private static bool IsLikelyPlayStationControllerName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            var n = name.Trim();
            return n.IndexOf("DualSense", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("DualShock", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("PlayStation", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   string.Equals(n, "Wireless Controller", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Among PlayStation, Sony and Classic entries with the same trimmed name, an exact id
        /// match is preferred, then a unique Sony entry, then a unique PlayStation entry, then a
        /// single candidate of any of the three sources. Any other case returns null.
        /// </summary>
        private DeviceModel FindEquivalentPlayStationDevice(string name, string deviceId)
        {
            if (!IsLikelyPlayStationControllerName(name))
            {
                return null;
            }

            var normalizedName = NormalizeDuplicateControllerName(name);
            var sameNameCandidates = Devices.Where(d =>
                (d.Source == DeviceSource.PlayStation || d.Source == DeviceSource.Sony || d.Source == DeviceSource.Classic) &&
                string.Equals(NormalizeDuplicateControllerName(d.Name), normalizedName, StringComparison.OrdinalIgnoreCase)).ToList();

            if (!string.IsNullOrEmpty(deviceId))
            {
                var idMatch = sameNameCandidates.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
                if (idMatch != null)
                {
                    return idMatch;
                }
            }

            var sonyCandidates = sameNameCandidates.Where(d => d.Source == DeviceSource.Sony).ToList();
            if (sonyCandidates.Count == 1)
            {
                return sonyCandidates[0];
            }

            var psCandidates = sameNameCandidates.Where(d => d.Source == DeviceSource.PlayStation).ToList();
            if (psCandidates.Count == 1)
            {
                return psCandidates[0];
            }

            if (sameNameCandidates.Count == 1)
            {
                return sameNameCandidates[0];
            }

            return null;
        }

        /// <summary>
        /// Removes every other PlayStation, Sony or Classic entry with the same trimmed name,
        /// without comparing ids or addresses, and leaves the empty state untouched.
        /// </summary>
        private void RemoveLikelyPlayStationDuplicateEntries(DeviceModel keepDevice)
        {
            if (!IsLikelyPlayStationControllerName(keepDevice.Name))
            {
                return;
            }

            var normalizedName = NormalizeDuplicateControllerName(keepDevice.Name);
            for (var i = Devices.Count - 1; i >= 0; i--)
            {
                var candidate = Devices[i];
                if (ReferenceEquals(candidate, keepDevice))
                {
                    continue;
                }

                if (candidate.Source != DeviceSource.PlayStation && candidate.Source != DeviceSource.Sony && candidate.Source != DeviceSource.Classic)
                {
                    continue;
                }

                if (!string.Equals(NormalizeDuplicateControllerName(candidate.Name), normalizedName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Logger.Log($"[Dedup][PlayStation] 移除重复设备：Name='{candidate.Name}', DeviceId='{candidate.DeviceId}', Source={candidate.Source}");
                Devices.RemoveAt(i);
            }
        }

        /// <summary>
        /// 隐藏设备
        /// </summary>
        private void MoveVisibleToHidden(DeviceModel device)
        {
            // Keeps the device in exactly one of the two lists, then recomputes the empty state,
            // the trial restriction, the tray icon and the tooltip, in that order.
            if (Devices.Contains(device)) Devices.Remove(device);
            if (!HiddenDevices.Contains(device)) HiddenDevices.Add(device);
            HasDevices = Devices.Count > 0;
            EmptyStateVisibility = HasDevices ? Visibility.Collapsed : Visibility.Visible;
            Apply24GTrialBatteryRestriction();
            RefreshTrayIconFromDevices();
            UpdateTrayToolTip();
        }

        /// <summary>
        /// 显示设备
        /// </summary>
        private void MoveHiddenToVisible(DeviceModel device)
        {
            if (HiddenDevices.Contains(device)) HiddenDevices.Remove(device);
            if (!Devices.Contains(device))
            {
                // The device is reinserted at the position `DeviceOrderService` computes, not
                // appended, so the saved order is kept.
                var insertIndex = DeviceOrderService.GetInsertIndex(Devices, device);
                Devices.Insert(insertIndex, device);
            }
            HasDevices = Devices.Count > 0;
            EmptyStateVisibility = HasDevices ? Visibility.Collapsed : Visibility.Visible;
            Apply24GTrialBatteryRestriction();
            RefreshTrayIconFromDevices();
            UpdateTrayToolTip();
        }

        #endregion
    }
}
