/*
 * Maintains the main window's device list and the status shown around it. That covers
 * announcements, tray menu labels, a pseudo-device for the Windows system battery, VIP expiry
 * checks, manual refresh commands, and removing or re-identifying Bluetooth entries. Devices
 * (visible) and HiddenDevices are the shared state, and most mutating methods search both lists.
 * After changing them, most of these methods run the same tail: Apply24GTrialBatteryRestriction
 * where used, then recomputing HasDevices and EmptyStateVisibility, then refreshing the tray
 * tooltip and icon.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using System.Threading.Tasks;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Windows.AppNotifications;
using Microsoft.UI.Dispatching;
using System.Text.Json;
using System.Threading;
using App.Controls;
using Core;
using Localization2;

namespace EasyBluetooth.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Builds the announcement list from scratch. A null list counts as empty, and null entries
        /// or entries with Id &lt;= 0 are dropped. Sorting puts the newest PublishTime first, puts
        /// a missing time last (it sorts as MinValue), and breaks ties by higher Id. Example: Id 5
        /// with no time, Ids 3 and 7 with the same time gives 7, 3, 5.
        /// </summary>
        private void ApplyAnnouncements(IReadOnlyList<EasyBluetooth.Models.BluetoothAnnouncement> list, System.Collections.Generic.HashSet<long> readIds)
        {
            // Read once so every item in this batch uses the same language choice for title,
            // content and link.
            bool preferChinese = Localizer.IsFallbackLanguageActive();
            var items = (list ?? Array.Empty<EasyBluetooth.Models.BluetoothAnnouncement>())
                .Where(a => a != null && a.Id > 0)
                .OrderByDescending(a => a.PublishTime ?? DateTimeOffset.MinValue)
                .ThenByDescending(a => a.Id)
                .Select(a => new AnnouncementItemViewModel
                {
                    Id = a.Id,
                    Title = a.GetDisplayTitle(preferChinese),
                    Content = a.GetDisplayContent(preferChinese),
                    LinkUrl = a.GetDisplayLinkUrl(preferChinese),
                    PublishTimeText = a.PublishTime?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? string.Empty,
                    LevelTagText = a.IsImportant ? Localizer.Localize("重要") : string.Empty,
                    IsImportant = a.IsImportant,
                    IsRead = readIds.Contains(a.Id)
                })
                .ToList();

            // The whole collection is replaced rather than edited, so bindings receive a new
            // instance.
            Announcements = new ObservableCollection<AnnouncementItemViewModel>(items);
            // Both unread flags come from the same filtered list. An important unread item
            // therefore sets both flags.
            HasUnreadAnnouncements = items.Any(x => !x.IsRead);
            HasUnreadImportantAnnouncements = items.Any(x => !x.IsRead && x.IsImportant);
        }

        /// <summary>
        /// The RelayCommand attribute makes the toolkit generate an OpenAnnouncementsCommand
        /// property that calls this method.
        /// </summary>
        [RelayCommand]
        private void OpenAnnouncements()
        {
            // Only raises the event. With no subscriber nothing happens.
            RequestToggleAnnouncementsPanel?.Invoke();
        }

        /// <summary>
        /// The dismissal is stored through the service first, then the in-memory item is updated.
        /// Any exception is swallowed, so a failure in MarkDismissed leaves the item unread and the
        /// flags unchanged.
        /// </summary>
        public void MarkAnnouncementAsRead(long id)
        {
            try
            {
                _announcementService?.MarkDismissed(id);
                var target = Announcements?.FirstOrDefault(x => x.Id == id);
                if (target != null)
                {
                    target.IsRead = true;
                }

                // The flags are recomputed over the whole collection instead of being adjusted. An
                // id that matches no item still leaves them consistent, and a null collection
                // gives false.
                HasUnreadAnnouncements = Announcements?.Any(x => !x.IsRead) ?? false;
                HasUnreadImportantAnnouncements = Announcements?.Any(x => !x.IsRead && x.IsImportant) ?? false;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns early only when both the view-model property and the stored setting already
        /// equal the request. If either differs, both are written and every widget is disposed
        /// through App.DisposeAllWidgets.
        /// </summary>
        public void SetWidgetMainAlwaysOnTop(bool enabled)
        {
            if (IsWidgetMainAlwaysOnTop == enabled
                && AppSettings.WidgetMainAlwaysOnTop == enabled)
            {
                return;
            }

            AppSettings.WidgetMainAlwaysOnTop = enabled;
            IsWidgetMainAlwaysOnTop = enabled;
            (Microsoft.UI.Xaml.Application.Current as App)?.DisposeAllWidgets();

            EasyBluetooth.Services.Logger.LogInfo(
                $"[WidgetAlwaysOnTop] 主悬浮窗置顶状态已更新: enabled={enabled}");
        }
        /// <summary>
        /// The label names the action opposite to the current state: an enabled widget shows the
        /// "disable" key.
        /// </summary>
        private void RefreshTrayWidgetToggleText()
        {
            TrayWidgetToggleText = Localizer.Translate(IsWidgetEnabled
                ? "Tray.DisableDesktopWidget"
                : "Tray.EnableDesktopWidget");
        }
        private void RefreshTrayWidgetMousePassthroughToggleText()
        {
            TrayWidgetMousePassthroughToggleText = Localizer.Translate(IsWidgetMousePassthroughEnabled
                ? "Tray.DisableWidgetMousePassthrough"
                : "Tray.EnableWidgetMousePassthrough");
        }
        /// <summary>
        /// The flag here is inverted compared with the other two. IsWidgetBackgroundDisabled true
        /// picks the "Enable" key.
        /// </summary>
        private void RefreshTrayWidgetBackgroundToggleText()
        {
            TrayWidgetBackgroundToggleText = Localizer.Translate(IsWidgetBackgroundDisabled
                ? "Tray.EnableWidgetBackground"
                : "Tray.DisableWidgetBackground");
        }
        /// <summary>
        /// Moves the update onto the main window's dispatcher. With no main window yet, it runs
        /// inline on the calling thread.
        /// </summary>
        private void OnWindowsBatteryChanged(int batteryLevel)
        {
            var dq = App.MainWindow?.DispatcherQueue;
            if (dq == null)
            {
                UpdateWindowsBatteryDevice(batteryLevel);
                return;
            }

            dq.TryEnqueue(() => UpdateWindowsBatteryDevice(batteryLevel));
        }
        /// <summary>
        /// Uses the main window's queue, or _uiQueue if there is no window. It runs inline when no
        /// queue exists or it is already on that queue's thread. Otherwise one queued delegate runs
        /// both refreshes, keeping the icon-then-tooltip order.
        /// </summary>
        private void OnTrayDisplaySettingsChanged(object? sender, EventArgs e)
        {
            var dq = App.MainWindow?.DispatcherQueue
                     ?? _uiQueue;
            if (dq == null || dq.HasThreadAccess)
            {
                RefreshTrayIconFromDevices();
                UpdateTrayToolTip();
                return;
            }

            dq.TryEnqueue(() =>
            {
                RefreshTrayIconFromDevices();
                UpdateTrayToolTip();
            });
        }

        /// <summary>
        /// Has three outcomes. With the setting off, the monitor stops and the entry is removed.
        /// With no system battery, the same happens plus a log line. Otherwise the monitor starts
        /// and the entry is created or refreshed, and then the history sample and list tail run.
        /// </summary>
        public void SyncWindowsBatteryFromSettings()
        {
            var manager = global::App.Taskbar.BatteryMonitor.Instance;

            if (!AppSettings.ShowWindowsBattery)
            {
                manager.Stop();
                RemoveDeviceById(WindowsBatteryDeviceId);
                return;
            }

            var snapshot = manager.CaptureSnapshot();
            if (!snapshot.IsAvailable)
            {
                EasyBluetooth.Services.Logger.LogInfo("[WindowsBattery] 系统没有可用的电池，跳过添加 Windows 电池设备");
                manager.Stop();
                RemoveDeviceById(WindowsBatteryDeviceId);
                return;
            }

            manager.Start();

            // Both the visible Devices list and HiddenDevices are searched, so a hidden entry is
            // refreshed in place and no new visible one is added.
            var device = FindByDeviceId(WindowsBatteryDeviceId) ?? FindHiddenByDeviceId(WindowsBatteryDeviceId);
            if (device == null)
            {
                device = new DeviceModel
                {
                    Name = WindowsBatteryDeviceName,
                    DeviceId = WindowsBatteryDeviceId,
                    ConnectionStatus = snapshot.ConnectionStatus,
                    BatteryLevel = snapshot.BatteryLevel,
                    LastUpdated = DateTime.Now,
                    BatteryLastUpdated = DateTime.Now,
                    CommunicationLastUpdated = DateTime.Now,
                    IsAlternateStyle = Devices.Count % 2 != 0,
                    Source = EasyBluetooth.Models.DeviceSource.WindowsBattery,
                    IsBatteryUnsupported = false,
                    IsBatteryRead = true,
                    ChargingState = snapshot.IsCharging ? ChargingState.Charging : ChargingState.NotCharging
                };
                // Applied before Add, so the entry appears with its stored custom name from the
                // start.
                ApplyPersistedWindowsBatteryPresentation(device);
                Devices.Add(device);
                LogBatteryUpdate(device.Source, $"[WindowsBattery] 已添加 Windows 电池设备，电量: {device.BatteryLevel}%");
            }
            else
            {
                // Source is forced back to WindowsBattery, so an existing entry with this id is
                // treated as the battery entry from now on.
                device.Source = EasyBluetooth.Models.DeviceSource.WindowsBattery;
                device.ConnectionStatus = snapshot.ConnectionStatus;
                device.LastUpdated = DateTime.Now;
                device.BatteryLastUpdated = DateTime.Now;
                device.CommunicationLastUpdated = DateTime.Now;
                device.IsBatteryUnsupported = false;
                device.IsBatteryRead = true;
                device.BatteryLevel = snapshot.BatteryLevel;
                device.ChargingState = snapshot.IsCharging ? ChargingState.Charging : ChargingState.NotCharging;
                ApplyPersistedWindowsBatteryPresentation(device);
            }

            // Queued on both the create path and the refresh path.
            QueueWindowsBatteryHistorySample(snapshot);
            HasDevices = Devices.Count > 0;
            EmptyStateVisibility = HasDevices ? Visibility.Collapsed : Visibility.Visible;
            UpdateTrayToolTip();
            RefreshTrayIconFromDevices();
        }

        /// <summary>
        /// Takes a fresh snapshot and never creates the entry. If sync has not added it, or it was
        /// removed, the method returns after the availability check. When the battery becomes
        /// unavailable, the entry is removed from both lists.
        /// </summary>
        private void UpdateWindowsBatteryDevice(int batteryLevel)
        {
            var snapshot = global::App.Taskbar.BatteryMonitor.Instance.CaptureSnapshot();
            if (!snapshot.IsAvailable)
            {
                EasyBluetooth.Services.Logger.LogInfo("[WindowsBattery] 当前无可用电池，已移除 Windows 电池设备");
                RemoveDeviceById(WindowsBatteryDeviceId);
                return;
            }

            var device = FindByDeviceId(WindowsBatteryDeviceId) ?? FindHiddenByDeviceId(WindowsBatteryDeviceId);
            if (device == null)
            {
                return;
            }

            device.BatteryLevel = snapshot.BatteryLevel;
            device.ConnectionStatus = snapshot.ConnectionStatus;
            device.ChargingState = snapshot.IsCharging ? ChargingState.Charging : ChargingState.NotCharging;
            device.LastUpdated = DateTime.Now;
            device.BatteryLastUpdated = DateTime.Now;
            device.CommunicationLastUpdated = DateTime.Now;
            ApplyPersistedWindowsBatteryPresentation(device);
            QueueWindowsBatteryHistorySample(snapshot);

            EasyBluetooth.Services.Logger.LogInfo($"[WindowsBattery] 电量已更新: {snapshot.BatteryLevel}%");
            UpdateTrayToolTip();
            RefreshTrayIconFromDevices();
            // The alert check runs last, after the level and charging state are updated, so it
            // evaluates the new values. A hidden entry is refreshed but raises no alert.
            if (Devices.Contains(device)) CheckSingleDeviceAlert(device);
        }
        /// <summary>
        /// The config key is derived from name, id and the fixed WindowsBattery source. An empty or
        /// whitespace stored name becomes null, which clears any earlier custom name.
        /// </summary>
        private static void ApplyPersistedWindowsBatteryPresentation(DeviceModel device)
        {
            device.UserConfigKey = ResolveUserConfigKey(device.Name, device.DeviceId, EasyBluetooth.Models.DeviceSource.WindowsBattery);
            var customName = AppSettings.GetCustomDeviceName(device.UserConfigKey);
            device.CustomName = string.IsNullOrWhiteSpace(customName) ? null : customName;
        }

        /// <summary>
        /// Only levels in 0..100 from an available snapshot are recorded. For example, -1 or 101 is
        /// skipped, while 0 and 100 are kept. The cache is resolved from the app's services on each
        /// call; if it is absent, nothing is recorded. Exceptions are swallowed.
        /// </summary>
        private static void QueueWindowsBatteryHistorySample(global::App.Taskbar.BatteryMonitor.WindowsBatterySnapshot snapshot)
        {
            if (!snapshot.IsAvailable || snapshot.BatteryLevel < 0 || snapshot.BatteryLevel > 100)
            {
                return;
            }

            try
            {
                var historyService = (Microsoft.UI.Xaml.Application.Current as App)?.Services.GetService(typeof(BatteryHistoryCache))
                    as BatteryHistoryCache;
                historyService?.RecordSampleAsync(
                    WindowsBatteryDeviceName,
                    WindowsBatteryDeviceId,
                    snapshot.BatteryLevel,
                    snapshot.ConnectionStatus);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Passes the clicked device unchanged to whoever handles RequestOpenDeviceDetails.
        /// </summary>
        [RelayCommand]
        private void OpenDeviceDetails(DeviceModel device)
        {
            RequestOpenDeviceDetails?.Invoke(device);
        }

        /// <summary>
        /// Each tick runs the VIP expiry check first, then a referral status refresh with false as
        /// its argument.
        /// </summary>
        private void RefreshTimer_Tick(object? sender, object e)
        {
            CheckVipExpirationAndDowngrade();
            RefreshReferralStatusAsync(false);
        }

        /// <summary>
        /// Converts the current UTC time into the ChinaTz zone. The expiry check compares
        /// VipExpirationTime against this wall-clock value, not against local time.
        /// </summary>
        private DateTime BeijingNow()
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, ChinaTz);
        }

        /// <summary>
        /// Resets the skin only for a non-VIP user whose current skin is custom. VIP users and
        /// built-in skins are left alone.
        /// </summary>
        private void StartupSkinClean()
        {
            if (!AuthService.IsVip && ThemeService.IsCustomSkin(ThemeService.CurrentSkin))
            {
                EasyBluetooth.Services.Logger.LogInfo($"[StartupSkinClean] 非VIP且当前为高级皮肤({ThemeService.CurrentSkin})，回滚为默认");
                ThemeService.ApplySkin(ThemeService.ThemeSkin.Default, true);
            }
        }

        /// <summary>
        /// Acts only when VIP is set and an expiration time exists. The comparison is strict, so at
        /// exactly the expiry instant the user is still VIP. The VIP state is cleared before the
        /// skin is reset and the toast is shown.
        /// </summary>
        private void CheckVipExpirationAndDowngrade()
        {
            if (AuthService.IsVip && AuthService.VipExpirationTime is DateTime exp)
            {
                var nowBj = BeijingNow();
                if (nowBj > exp)
                {
                    AuthService.SetVipState(false, null);
                    ThemeService.ApplySkin(ThemeService.ThemeSkin.Default, true);
                    ShowVipExpiredToast();
                }
            }
        }

        /// <summary>
        /// Any failure to build or show the notification is swallowed, so the downgrade itself
        /// still stands.
        /// </summary>
        private void ShowVipExpiredToast()
        {
            try
            {
                var notification = new AppNotificationBuilder()
                    .AddText("会员已过期")
                    .AddText("付费皮肤已恢复为默认主题")
                    .BuildNotification();
                AppNotificationManager.Default.Show(notification);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Delegates to the battery-only refresh, including its Windows battery sync.
        /// </summary>
        [RelayCommand]
        public async Task RefreshDataAsync()
        {
            await RefreshBatteryAsync();
        }
        /// <summary>
        /// Resolves the device service from the app's services and skips the refresh if it is
        /// missing. This is BatteryMonitoring.BatteryMonitor, not the Taskbar BatteryMonitor used
        /// for the system battery. The Windows battery sync sits in its own try inside finally, so
        /// the busy flag is always cleared even if the sync throws.
        /// </summary>
        [RelayCommand]
        public async Task RefreshDevicesAsync()
        {
            try
            {
                IsRefreshingDevices = true;
                var app = Microsoft.UI.Xaml.Application.Current as App;
                var deviceService = app?.Services.GetService(typeof(global::BatteryMonitoring.BatteryMonitor)) as global::BatteryMonitoring.BatteryMonitor;
                if (deviceService != null)
                {
                    await deviceService.ForceRefreshNow("manual-devices-command");
                }
            }
            catch (Exception ex)
            {
                EasyBluetooth.Services.Logger.LogError("刷新设备失败: " + ex.Message);
            }
            finally
            {
                try
                {
                    SyncWindowsBatteryFromSettings();
                }
                catch (Exception ex)
                {
                    EasyBluetooth.Services.Logger.LogError("[WindowsBattery] 刷新设备后同步 Windows 电量失败: " + ex.Message);
                }
                IsRefreshingDevices = false;
            }
        }

        /// <summary>
        /// Same shape as RefreshDevicesAsync, but calls RefreshBatteryOnlyNow and toggles
        /// IsRefreshingBattery.
        /// </summary>
        [RelayCommand]
        public async Task RefreshBatteryAsync()
        {
            try
            {
                IsRefreshingBattery = true;
                var app = Microsoft.UI.Xaml.Application.Current as App;
                var deviceService = app?.Services.GetService(typeof(global::BatteryMonitoring.BatteryMonitor)) as global::BatteryMonitoring.BatteryMonitor;
                if (deviceService != null)
                {
                    await deviceService.RefreshBatteryOnlyNow("manual-battery-command");
                }
            }
            catch (Exception ex)
            {
                EasyBluetooth.Services.Logger.LogError("刷新电量失败: " + ex.Message);
            }
            finally
            {
                try
                {
                    SyncWindowsBatteryFromSettings();
                }
                catch (Exception ex)
                {
                    EasyBluetooth.Services.Logger.LogError("[WindowsBattery] 手动刷新后同步 Windows 电量失败: " + ex.Message);
                }
                IsRefreshingBattery = false;
            }
        }
        /// <summary>
        /// 将经典蓝牙设备集合与 Windows 最新上报的集合同步。
        /// 仅移除属于 Classic 数据源且不在 presentKeys 中的条目；BLE / AirPods / Placeholder 不受影响。
        /// </summary>
        public void SyncClassicPresence(IReadOnlySet<string> presentKeys)
        {
            // Uses its own log tag so Classic sync runs can be told apart in the log.
            SyncSourcePresence(EasyBluetooth.Models.DeviceSource.Classic, presentKeys, "SyncClassicPresence");
        }

        /// <summary>
        /// BLE counterpart of SyncClassicPresence. Only Ble entries can be removed.
        /// </summary>
        public void SyncBlePresence(IReadOnlySet<string> presentKeys)
        {
            SyncSourcePresence(EasyBluetooth.Models.DeviceSource.Ble, presentKeys, "SyncBlePresence");
        }

        /// <summary>
        /// Public entry point for any source, logged under a generic tag.
        /// </summary>
        public void SyncSourcePresence(EasyBluetooth.Models.DeviceSource source, IReadOnlySet<string> presentKeys)
        {
            SyncSourcePresence(source, presentKeys, "SyncSourcePresence");
        }

        /// <summary>
        /// A null key set is replaced by an empty one, so every entry of that source is removed.
        /// Each entry is matched by DeviceId, or by Name when the id is empty, and an entry with
        /// neither is removed. Example: keys {"A"} against entries id "A", name-only "B", and no
        /// name or id keeps only the first. Matching uses the caller's set comparer.
        /// </summary>
        private void SyncSourcePresence(EasyBluetooth.Models.DeviceSource source, IReadOnlySet<string> presentKeys, string logTag)
        {
            if (presentKeys == null)
            {
                presentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            EasyBluetooth.Services.Logger.LogInfo($"[{logTag}] 开始同步，Source={source}, presentKeys数量={presentKeys.Count}, 当前设备数={Devices.Count}");
            int removed = 0;

            // Hidden entries of the source are pruned too, so a device that vanished does not come
            // back when unhidden.
            foreach (var collection in new[] { Devices, HiddenDevices })
            {
                // 倒序迭代，避免索引错位
                for (int i = collection.Count - 1; i >= 0; i--)
                {
                    var dev = collection[i];
                    if (dev.Source != source)
                        continue;

                    string presenceKey = !string.IsNullOrEmpty(dev.DeviceId) ? dev.DeviceId : dev.Name;
                    if (string.IsNullOrEmpty(presenceKey) || !presentKeys.Contains(presenceKey))
                    {
                        collection.RemoveAt(i);
                        removed++;
                    }
                }
            }

            // Runs after removal and before the counts are taken, so the empty state reflects the
            // final list.
            Apply24GTrialBatteryRestriction();
            EasyBluetooth.Services.Logger.LogInfo($"[{logTag}] 同步完成，Source={source}, 移除了{removed}个设备，剩余设备数={Devices.Count}");
            HasDevices = Devices.Count > 0;
            EmptyStateVisibility = HasDevices ? Visibility.Collapsed : Visibility.Visible;

            UpdateTrayToolTip();
            RefreshTrayIconFromDevices();
        }

        /// <summary>根据 DeviceId 精准移除设备（主列表 + 隐藏列表）</summary>
        public void RemoveDeviceById(string deviceId)
        {
            // An empty id returns before the refresh tail runs. Otherwise every case-insensitive
            // match in both lists is removed, including duplicates.
            if (string.IsNullOrEmpty(deviceId)) return;

            foreach (var collection in new[] { Devices, HiddenDevices })
            {
                for (int i = collection.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(collection[i].DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                        collection.RemoveAt(i);
                }
            }

            Apply24GTrialBatteryRestriction();
            HasDevices = Devices.Count > 0;
            EmptyStateVisibility = HasDevices ? Visibility.Collapsed : Visibility.Visible;
            UpdateTrayToolTip();
            RefreshTrayIconFromDevices();
        }

        /// <summary>
        /// Ids that are blank, or equal ignoring case, cause no change. For Razer, history is
        /// aliased to the new id, and stored last-known levels are copied for every source. Both of
        /// these happen even when no entry holds the old id. Copy failures are logged, not thrown.
        /// Then either an existing entry for the new id absorbs the old one, or the old entry is
        /// rewritten in place.
        /// </summary>
        public void MigrateDeviceIdentity(string oldDeviceId, string newDeviceId, EasyBluetooth.Models.DeviceSource source, string? confirmedName = null)
        {
            if (string.IsNullOrWhiteSpace(oldDeviceId)
                || string.IsNullOrWhiteSpace(newDeviceId)
                || string.Equals(oldDeviceId, newDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (source == EasyBluetooth.Models.DeviceSource.Razer)
            {
                var historyService = (Microsoft.UI.Xaml.Application.Current as App)?.Services.GetService(typeof(BatteryHistoryCache))
                    as BatteryHistoryCache;
                historyService?.LinkAliasAsync(oldDeviceId, newDeviceId);
            }

            try
            {
                LastKnownBatteryService.CopyLevels(source, oldDeviceId, newDeviceId);
            }
            catch (Exception ex)
            {
                EasyBluetooth.Services.Logger.LogError("[LastKnownBattery] Migration failed: " + ex.Message);
            }

            var oldDevice = FindByDeviceId(oldDeviceId) ?? FindHiddenByDeviceId(oldDeviceId);
            if (oldDevice == null)
            {
                return;
            }

            var newDevice = FindByDeviceId(newDeviceId) ?? FindHiddenByDeviceId(newDeviceId);
            // Merge path, used when a different entry already owns the new id. Names, icons and
            // settings carry over only for private Bluetooth or Razer sources. For other sources,
            // the old entry is simply dropped.
            if (newDevice != null && !ReferenceEquals(newDevice, oldDevice))
            {
                if (IsPrivateBluetoothSource(source) || source == EasyBluetooth.Models.DeviceSource.Razer)
                {
                    var newUserConfigKey = ResolveUserConfigKey(confirmedName ?? newDevice.Name, newDeviceId, source);
                    AppSettings.RenameDeviceEverywhere(
                        newUserConfigKey,
                        new[] { oldDevice.UserConfigKey, oldDeviceId }
                            .Where(k => !string.IsNullOrWhiteSpace(k))
                            .Select(k => k!));

                    // ??= keeps any custom name or icon the new entry already has, so the old
                    // values only fill gaps.
                    newDevice.CustomName ??= oldDevice.CustomName;
                    newDevice.IconConfig ??= oldDevice.IconConfig;
                    newDevice.Source = source;
                    if (source == EasyBluetooth.Models.DeviceSource.Razer)
                    {
                        newDevice.UserConfigKey = newUserConfigKey;
                        if (!string.IsNullOrWhiteSpace(confirmedName))
                        {
                            newDevice.Name = confirmedName;
                        }

                        // The old reading wins only when it is valid and newer. Example: old 80%
                        // read later than new 60% gives the new entry 80% together with the old
                        // charging state.
                        if (oldDevice.BatteryLevel >= 0 && oldDevice.BatteryLastUpdated > newDevice.BatteryLastUpdated)
                        {
                            newDevice.BatteryLevel = oldDevice.BatteryLevel;
                            newDevice.BatteryLastUpdated = oldDevice.BatteryLastUpdated;
                            newDevice.ChargingState = oldDevice.ChargingState;
                        }
                    }

                    // If the old entry was hidden and the new one visible, the new one is moved to
                    // HiddenDevices, so the merged device stays hidden.
                    if (HiddenDevices.Contains(oldDevice) && Devices.Remove(newDevice))
                    {
                        HiddenDevices.Add(newDevice);
                    }
                }

                // Removed from both lists because the old entry may sit in either.
                Devices.Remove(oldDevice);
                HiddenDevices.Remove(oldDevice);
                EasyBluetooth.Services.Logger.LogInfo($"[Device] 身份迁移合并已有条目: OldDeviceId='{oldDeviceId}', NewDeviceId='{newDeviceId}', Source={source}");
            }
            else
            {
                // Name precedence: a non-blank confirmedName first, then the old entry's name,
                // then an empty string.
                var resolvedName = !string.IsNullOrWhiteSpace(confirmedName)
                    ? confirmedName!
                    : oldDevice.Name ?? string.Empty;
                var newUserConfigKey2 = ResolveUserConfigKey(resolvedName, newDeviceId, source);
                var migrationKeys = ResolvePresentationMigrationKeys(newUserConfigKey2, newDeviceId, resolvedName, source);
                if (IsPrivateBluetoothSource(source) || source == EasyBluetooth.Models.DeviceSource.Razer)
                {
                    // Private Bluetooth and Razer also move settings stored under the old config
                    // key and old id. Blanks are removed and keys are deduplicated ignoring case.
                    migrationKeys = migrationKeys
                        .Concat(new[] { oldDevice.UserConfigKey, oldDeviceId })
                        .Where(k => !string.IsNullOrWhiteSpace(k))
                        .Select(k => k!)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }
                AppSettings.RenameDeviceEverywhere(newUserConfigKey2, migrationKeys);
                // The same object is kept, so its position in the list and its hidden state do not
                // change. Keys are renamed first, so ApplyPersistedPresentation reads settings
                // under the new key.
                oldDevice.Name = resolvedName;
                oldDevice.DeviceId = newDeviceId;
                oldDevice.UserConfigKey = newUserConfigKey2;
                oldDevice.Source = source;
                oldDevice.IsPlaceholder = false;
                ApplyPersistedPresentation(oldDevice, resolvedName, newDeviceId, source);
                EasyBluetooth.Services.DeviceOrderService.RememberDevice(oldDevice);
                EasyBluetooth.Services.Logger.LogInfo($"[Device] 身份原地迁移: OldDeviceId='{oldDeviceId}', NewDeviceId='{newDeviceId}', Name='{oldDevice.Name}', DisplayName='{oldDevice.DisplayName}', Source={source}");
            }

            Apply24GTrialBatteryRestriction();
            HasDevices = Devices.Count > 0;
            EmptyStateVisibility = HasDevices ? Visibility.Collapsed : Visibility.Visible;
            UpdateTrayToolTip();
            RefreshTrayIconFromDevices();
        }

        public void ClearBluetoothDeviceEntries(IReadOnlyCollection<EasyBluetooth.Models.DeviceSource>? sources = null)
        {
            // By default, Classic, Ble and AirPods entries are cleared and all other sources are
            // kept. An empty collection removes nothing, but the tail still runs.
            sources ??= new[]
            {
                EasyBluetooth.Models.DeviceSource.Classic,
                EasyBluetooth.Models.DeviceSource.Ble,
                EasyBluetooth.Models.DeviceSource.AirPods
            };

            foreach (var collection in new[] { Devices, HiddenDevices })
            {
                for (int i = collection.Count - 1; i >= 0; i--)
                {
                    if (sources.Contains(collection[i].Source))
                    {
                        collection.RemoveAt(i);
                    }
                }
            }

            Apply24GTrialBatteryRestriction();

            HasDevices = Devices.Count > 0;
            EmptyStateVisibility = HasDevices ? Visibility.Collapsed : Visibility.Visible;
            UpdateTrayToolTip();
            RefreshTrayIconFromDevices();
        }

        /// <summary>
        /// Raises ExportPolicyChanged first, then restores paired history. Then every device in
        /// both lists re-reads its last-known battery before the tray is refreshed.
        /// </summary>
        public void RefreshHistoricalBatteryDisplay()
        {
            ExportPolicyChanged?.Invoke();
            RestorePairedBatteryHistoryAsync();

            foreach (var device in Devices.Concat(HiddenDevices))
            {
                device.RefreshLastKnownBattery();
            }

            RefreshTrayIconFromDevices();
            UpdateTrayToolTip();
        }
    }
}
