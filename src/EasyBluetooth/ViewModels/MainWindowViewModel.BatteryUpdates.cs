/*
 * Applies battery readings from device sources to the view model's visible list (Devices) and
 * hidden list (HiddenDevices), and refreshes the entitlement-driven texts. Multi-battery reports
 * (left, right, case) are reduced to one main level and passed through UpdateBattery, then the
 * individual parts are written back onto whichever tracked entry now holds the device.
 * UpdateBattery does the main work: it persists real samples, migrates presentation settings and
 * routes hidden devices to HiddenDevices. Other devices get a visible entry, found or created,
 * which is updated before the 2.4G trial restriction, the low-battery alert and the history sample
 * run. Entitlement and VIP handlers move their work to the UI thread and rebuild the texts bound
 * by XAML.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using App.Controls;
using Core;
using DeviceCatalog;
using Localization2;
using UsbCapture;

namespace EasyBluetooth.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    // === 多电量设备更新（AirPods / AngryMiao 共用）===

    public void UpdateMultiBatteryDevice(string name, string? deviceId, DeviceSource source,
        int leftBattery, int rightBattery, int caseBattery,
        string connectionStatus, bool isCharging)
    {
        // Without a name nothing can be found or created, so the whole update is dropped.
        if (string.IsNullOrEmpty(name)) return;

        // The main level is the lower of the earbud values that are present; for example left 80
        // and right 60 gives 60, and left -1 and right 45 gives 45. With both at -1 it is -1,
        // which marks the device as unsupported.
        int mainBattery = ComputeMainBattery(leftBattery, rightBattery);
        bool isUnsupported = mainBattery < 0;

        // The parts object built here is what ends up on the device entry at the end of this
        // method.
        var incomingParts = new BatteryReadings(leftBattery, rightBattery, caseBattery);
        if (source == DeviceSource.AngryMiao)
        {
            // For AngryMiao the incoming parts are combined through MergeWith with the parts
            // already stored on the tracked entry; if no entry exists yet, each stored part counts
            // as -1.
            var existingDevice = FindTrackedDevice(name, deviceId, source);
            var existingParts = new BatteryReadings(
                existingDevice?.AirPodsLeftBattery ?? -1,
                existingDevice?.AirPodsRightBattery ?? -1,
                existingDevice?.AirPodsCaseBattery ?? -1);
            incomingParts = existingParts.MergeWith(incomingParts);
            // The main level is taken from the merged parts only when this report carries at least
            // one earbud value; a case-only report keeps the -1 computed above.
            if (leftBattery >= 0 || rightBattery >= 0)
            {
                mainBattery = incomingParts.Main;
            }
            // AngryMiao is never flagged unsupported here, even when the report carries no earbud
            // value.
            isUnsupported = false;
        }

        // An AngryMiao report with no earbud value is passed as a cache reading, so UpdateBattery
        // does not count its -1 as a real sample or a failed read.
        UpdateBattery(name, deviceId, mainBattery, connectionStatus, isUnsupported, source,
            isCharging: isCharging,
            isFromCache: source == DeviceSource.AngryMiao && leftBattery < 0 && rightBattery < 0);

        // The device is looked up again because UpdateBattery may have created it or moved it
        // between the visible and hidden lists; FindTrackedDevice searches both lists.
        var device = FindTrackedDevice(name, deviceId, source);
        if (device is null) return;

        // The raw incoming values are persisted, not the merged ones, each under a key built from
        // deviceId plus a per-part suffix. A -1 part is written as well. Devices without an id
        // skip persistence entirely.
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            try
            {
                var ts = DateTimeOffset.Now;
                LastKnownBatteryService.Write(source, deviceId + "#battery-part:Left", leftBattery, ts);
                LastKnownBatteryService.Write(source, deviceId + "#battery-part:Right", rightBattery, ts);
                LastKnownBatteryService.Write(source, deviceId + "#battery-part:Case", caseBattery, ts);
            }
            catch (Exception ex)
            {
                // A failed write is only logged, so the parts are still applied to the entry
                // below.
                Logger.Warn($"[LastKnownBattery] Part save failed: {ex.Message}");
            }
        }

        // The parts must be assigned after UpdateBattery, because for AirPods that method resets
        // all three parts to -1 on the visible entry.
        device.HasMultiBatteryCapability = true;
        device.AirPodsLeftBattery = incomingParts.Left;
        device.AirPodsRightBattery = incomingParts.Right;
        device.AirPodsCaseBattery = incomingParts.Case;
        // The last-known battery is refreshed only after the new parts are in place, and the tray
        // is rebuilt from the final state.
        device.RefreshLastKnownBattery();
        RefreshTrayIconFromDevices();
        UpdateTrayToolTip();
        return;
    }

    // 兼容旧调用（内部转发到 UpdateMultiBatteryDevice）
    public void UpdateAirPodsBattery(string name, string deviceId,
        int leftBattery, int rightBattery, int caseBattery,
        string connectionStatus, bool isCharging)
    {
        // AirPods 节流：节流间隔内同一设备只更新一次多电量 UI（合并 L/R/Case 防止分开）
        if (string.IsNullOrEmpty(name)) return;
        // The throttle key is the device id when one is given, otherwise the name.
        var key = deviceId ?? name;
        var now = DateTime.UtcNow;
        // A call that arrives within AirPodsUiUpdateThrottle of the last accepted call for the
        // same key is dropped completely, persistence included.
        if (_airPodsLastUiUpdateAt.TryGetValue(key, out var lastUi)
            && (now - lastUi) < AirPodsUiUpdateThrottle)
        {
            return;
        }
        // The time is recorded before forwarding, so the interval is measured from the last
        // accepted call and not from the dropped ones.
        _airPodsLastUiUpdateAt[key] = now;

        UpdateMultiBatteryDevice(name, deviceId, DeviceSource.AirPods,
            leftBattery, rightBattery, caseBattery, connectionStatus, isCharging);
    }

    /// <summary>
    /// Negative values mean the part is absent. The result is the minimum of the present values, or
    /// -1 when neither side is present.
    /// </summary>
    private static int ComputeMainBattery(int left, int right)
    {
        var validBatteries = new System.Collections.Generic.List<int>();
        if (left >= 0) validBatteries.Add(left);
        if (right >= 0) validBatteries.Add(right);
        if (validBatteries.Count > 0) return validBatteries.Min();
        return -1;
    }

    /// <summary>
    /// Searches visible entries before hidden ones. With a device id it tries the id and then the
    /// user config key; without one it tries the name and then the key. Returns null when every
    /// lookup fails.
    /// </summary>
    private DeviceModel? FindTrackedDevice(string name, string? deviceId, DeviceSource source)
    {
        var userConfigKey = ResolveUserConfigKey(name, deviceId, source);

        if (!string.IsNullOrEmpty(deviceId))
        {
            return FindByDeviceId(deviceId)
                ?? FindHiddenByDeviceId(deviceId)
                ?? FindByUserConfigKey(userConfigKey)
                ?? FindHiddenByUserConfigKey(userConfigKey);
        }

        return FindByName(name)
            ?? FindHiddenByName(name)
            ?? FindByUserConfigKey(userConfigKey)
            ?? FindHiddenByUserConfigKey(userConfigKey);
    }

    /// <summary>
    /// Applies one reading to the device's entry. A hidden device is updated in HiddenDevices and
    /// the method returns early. Otherwise the entry is found or created in Devices, its state,
    /// flags and cached battery are refreshed, then the trial restriction, alert check, history
    /// sample and tray refresh follow. A -1 battery means no reading.
    /// </summary>
    public void UpdateBattery(string name, string? deviceId, int battery, string connectionStatus, bool unsupported, DeviceSource source, bool isSleeping = false, bool isRazerInterruptMode = false, bool isCharging = false, bool isFromCache = false, DateTimeOffset? batterySampleTime = null)
    {
        if (string.IsNullOrEmpty(name)) return;

        // Placeholder ids never take part in config migration or hidden routing, and the device
        // entry is flagged with the result further down.
        bool isPlaceholderId = DeviceIdentity.IsPlaceholderDeviceId(deviceId);
        var communicationTime = DateTime.Now;
        // Whether this reading counts as a real sample decides both persistence and whether
        // BatteryLastUpdated moves.
        var isRealSample = BatterySamplePolicy.IsRealSample(
            battery,
            unsupported,
            isSleeping,
            isFromCache,
            isPlaceholderId);
        // A supplied sample time is converted to local time; without one, the time of this call is
        // shown.
        var batteryDisplayTime = batterySampleTime?.LocalDateTime ?? communicationTime;

        // 保存最后已知电量到持久化存储（支持 0-100 电量）
        if (isRealSample && battery <= 100)
        {
            // Values above 100 are never persisted. A storage failure is logged and the UI update
            // still goes ahead.
            try
            {
                LastKnownBatteryService.Write(source, deviceId, battery, batterySampleTime ?? communicationTime);
            }
            catch (Exception ex)
            {
                Logger.Warn($"[LastKnownBattery] Failed to save sample: {ex.Message}");
            }
        }

        // 获取设备唯一标识符（优先级：UserConfigKey -> DeviceId）
        var userConfigKey = ResolveUserConfigKey(name, deviceId, source);
        // Any presentation settings stored under the older keys are renamed to the resolved key
        // before that key is used for the hidden check below.
        var userConfigMigrationKeys = ResolvePresentationMigrationKeys(userConfigKey, deviceId, name, source);

        // 只有真实设备 ID 才用于迁移展示配置，占位设备内部 ID 不能参与迁移
        if (!isPlaceholderId)
        {
            AppSettings.RenameDeviceEverywhere(userConfigKey, userConfigMigrationKeys);
        }
        // A device is hidden when either its resolved key or its device id is in the hidden set;
        // placeholder ids are never treated as hidden.
        var isHidden = !isPlaceholderId && ((!string.IsNullOrEmpty(userConfigKey) && AppSettings.IsHiddenDevice(userConfigKey)) || (!string.IsNullOrEmpty(deviceId) && AppSettings.IsHiddenDevice(deviceId)));

        if (isHidden)
        {
            // A visible entry with the same id is moved to the hidden list first, so the device
            // never sits in both lists.
            var visibleByDeviceId = FindByDeviceId(deviceId);
            if (visibleByDeviceId != null)
            {
                MoveVisibleToHidden(visibleByDeviceId);
            }

            var hiddenDevice = FindHiddenByDeviceId(deviceId) ?? FindHiddenByUserConfigKey(userConfigKey);
            if (hiddenDevice is null)
            {
                // The name fallback is used only for sources that are neither special nor private
                // Bluetooth.
                if (!DeviceNameResolver.IsSpecialSource(source) &&
                    !IsPrivateBluetoothSource(source))
                {
                    hiddenDevice = FindHiddenByName(name);
                }
            }
            if (hiddenDevice is null)
            {
                // A new hidden entry starts with no battery (-1) and gets its persisted
                // presentation before it is added.
                hiddenDevice = new DeviceModel
                {
                    Name = name,
                    DeviceId = deviceId,
                    UserConfigKey = userConfigKey,
                    BatteryLevel = -1,
                    LastUpdated = communicationTime,
                    CommunicationLastUpdated = communicationTime,
                    Source = source
                };
                ApplyPersistedPresentation(hiddenDevice, name, deviceId, source);
                HiddenDevices.Add(hiddenDevice);
            }

            hiddenDevice.Name = name;
            hiddenDevice.DeviceId = deviceId;
            hiddenDevice.UserConfigKey = userConfigKey;
            hiddenDevice.Source = source;
            DeviceOrderService.RememberDevice(hiddenDevice);
            // A null status keeps the previous one.
            hiddenDevice.ConnectionStatus = connectionStatus ?? hiddenDevice.ConnectionStatus;
            hiddenDevice.LastUpdated = communicationTime;
            hiddenDevice.CommunicationLastUpdated = communicationTime;
            hiddenDevice.ChargingState = isCharging ? ChargingState.Yes : ChargingState.No;

            // Sleeping clears the unsupported flag and leaves the stored level untouched.
            if (isSleeping)
            {
                hiddenDevice.IsSleeping = true;
                hiddenDevice.IsBatteryUnsupported = false;
                RecalculateLowBatteryState(hiddenDevice);
            }
            else
            {
                hiddenDevice.IsSleeping = false;
                if (battery >= 0)
                {
                    hiddenDevice.IsBatteryUnsupported = false;
                    hiddenDevice.BatteryLevel = battery;
                }
                else
                {
                    hiddenDevice.IsBatteryUnsupported = unsupported;
                    // A -1 reading keeps the existing level only when it is a cache reading for a
                    // supported device; in every other case the level is cleared.
                    if (unsupported || !isFromCache)
                    {
                        hiddenDevice.BatteryLevel = -1;
                    }
                }
                // Errors from the low-battery recalculation are ignored so the rest of the update
                // still runs.
                try { RecalculateLowBatteryState(hiddenDevice, unsupported); } catch { }
            }

            if (!string.IsNullOrEmpty(deviceId)) hiddenDevice.DeviceId = deviceId;

            // The battery tests inside the condition together cover every value, so any non-cache
            // update marks the entry as read.
            if (!isFromCache && ((unsupported || battery >= 0) || isSleeping || battery < 0))
            {
                hiddenDevice.IsBatteryRead = true;
            }

            // 隐藏设备是非缓存读数时继续刷新采集时间，保证重启清空缓存后仍能从硬件读取重建。
            if (isRealSample)
            {
                hiddenDevice.BatteryLastUpdated = batteryDisplayTime;
            }

            // 2.4G 设备试用期限制覆盖
            Apply24GTrialBatteryRestriction();

            // Hidden devices return here, without an alert check, history sample or tray refresh.
            Logger.Info($"[Battery] 设备 {name} (ID: {deviceId}) 已隐藏，电量状态已更新到隐藏列表");
            return;
        }

        // On the visible path, a hidden entry that matches the id or key is moved back first. This
        // only happens when a device id is given.
        if (!string.IsNullOrEmpty(deviceId))
        {
            var hiddenDevice = FindHiddenByDeviceId(deviceId) ?? FindHiddenByUserConfigKey(userConfigKey);
            if (hiddenDevice != null)
            {
                MoveHiddenToVisible(hiddenDevice);
            }
        }

        var deviceForHistoryCheck = !string.IsNullOrEmpty(deviceId) ? FindByDeviceId(deviceId) : FindByName(name);
        var oldSourceForHistoryCheck = deviceForHistoryCheck?.Source;

        if (source == DeviceSource.Classic)
        {
            // When a preferred BLE duplicate exists, the Classic reading is discarded. The BLE
            // entry only inherits the custom name and icon from the Classic entry when it has none
            // of its own, and the tray is not refreshed.
            var preferredBleDuplicate = FindBlePreferredDuplicateForClassicUpdate(name, deviceId);
            if (preferredBleDuplicate != null)
            {
                if (string.IsNullOrEmpty(preferredBleDuplicate.CustomName) && deviceForHistoryCheck != null && !string.IsNullOrEmpty(deviceForHistoryCheck.CustomName)) preferredBleDuplicate.CustomName = deviceForHistoryCheck.CustomName;
                if (preferredBleDuplicate.IconConfig == null 
                    && deviceForHistoryCheck?.IconConfig != null) preferredBleDuplicate.IconConfig = deviceForHistoryCheck.IconConfig;
                LogBatteryUpdate(source,
                    $"[Battery][Bluetooth][PreferBle] 忽略 Classic 更新，保留 BLE 电量：" +
                    $"Name='{name}', ClassicDeviceId='{deviceId}', BleDeviceId='{preferredBleDuplicate.DeviceId}', " +
                    $"ClassicBattery={battery}, BleBattery={preferredBleDuplicate.BatteryLevel}");
                return;
            }
        }

        var device = FindOrCreateDevice(name, deviceId, source);

        // Duplicate cleanup runs on the found entry: PlayStation rules for PlayStation sources and
        // Sony sources with a controller-like name, and Bluetooth rules for the other Bluetooth UI
        // sources.
        if (source == DeviceSource.PlayStation || (source == DeviceSource.Sony && IsLikelyPlayStationControllerName(name)))
        {
            RemoveLikelyPlayStationDuplicateEntries(device);
        }
        else if (IsBluetoothUiSource(source))
        {
            RemoveDuplicateBluetoothEntries(device);
        }

        device.IsHistoryRestored = false;

        device.Name = name;
        device.Source = source;
        device.ConnectionStatus = connectionStatus ?? device.ConnectionStatus;
        device.LastUpdated = communicationTime;
        device.CommunicationLastUpdated = communicationTime;
        device.ChargingState = isCharging ? ChargingState.Yes : ChargingState.No;
        if (isRealSample)
        {
            device.BatteryLastUpdated = batteryDisplayTime;
        }

        // AirPods parts are cleared on every update; UpdateMultiBatteryDevice writes the current
        // parts back after this method returns.
        if (source == DeviceSource.AirPods)
        {
            device.AirPodsLeftBattery = -1;
            device.AirPodsRightBattery = -1;
            device.AirPodsCaseBattery = -1;
        }

        // A change of source marks an entry restored from history; for example, an entry first
        // seen as Classic and now updated with another source.
        var wasHistoryRestoredDevice = oldSourceForHistoryCheck.HasValue && oldSourceForHistoryCheck != source;

        if (isSleeping)
        {
            device.IsSleeping = true;
            device.IsBatteryUnsupported = false;
            RecalculateLowBatteryState(device);
            Logger.Info($"[设备休眠] {device.Name} 进入休眠状态");
        }
        else
        {
            device.IsSleeping = false;

            // 电量识别状态更新
            if (battery >= 0) // 明确获取到电量（含0%）
            {
                device.IsBatteryUnsupported = false;
                device.BatteryLevel = battery;
            }
            else // battery == -1
            {
                // 明确不支持获取的设备 > 支持但首次从未成功获取
                var isCacheReading = isFromCache;
                device.IsBatteryUnsupported = unsupported;
                // Unsupported devices and non-cache failures clear the level. A cache reading on a
                // restored entry is cleared as well, so the old placeholder value is not shown.
                if (unsupported || !isCacheReading)
                {
                    device.BatteryLevel = -1;
                }
                else if (wasHistoryRestoredDevice)
                {
                    // 旧历史恢复占位不写入当前设备，真实缓存会被 FindOrCreateDevice 迁移并覆盖
                    device.BatteryLevel = -1;
                }
            }

            // Errors from the recalculation are ignored so the key, cache and alert steps below
            // still run.
            try { RecalculateLowBatteryState(device, unsupported); } catch { }
        }

        // An empty id never overwrites a stored one.
        if (!string.IsNullOrEmpty(deviceId)) device.DeviceId = deviceId;

        // 必须在 RefreshLastKnownBattery 之前设置 UserConfigKey，
        // 否则 RefreshLastKnownBattery 会用错误的 key 读取缓存
        device.UserConfigKey = userConfigKey;

        // 先刷新缓存电量，确保真实电量采集前已有可展示历史值
        device.RefreshLastKnownBattery();

        // 标记为占位符（内部键盘设备），使用配置项禁止通知
        device.IsPlaceholder = isPlaceholderId;

        // 清除"未识读取"标记：成功读取到电量、设备不受支持、或休眠都视为已识别
        if (!isFromCache && ((unsupported || battery >= 0) || isSleeping || battery < 0))
        {
            device.IsBatteryRead = true;
        }

        // 标记 Razer 2.4G 电池量查询中断模式
        if (isRazerInterruptMode)
        {
            // The interrupt flag is only ever set here, never cleared.
            device.IsRazerInterruptMode = true;
        }

        // 2.4G 设备试用期限制覆盖
        Apply24GTrialBatteryRestriction();

        // 试用期限制的设备不触发低电量弹窗，避免显示"待开通"仍弹电量提醒
        if (device.IsBatteryRestricted)
        {
            // Restricted entries never keep the low-battery state, even when the reading is low.
            device.IsLowBattery = false;
        }
        else
        {
            // 只有缓存值以外的更新才检查低电量提醒
            // 缓存值是启动时加载的旧数据，不应触发提醒
            // 但实时读取成功、休眠状态，或此前成功读取过的顽固设备失败恢复，都需要通知
            if (!isFromCache && !unsupported)
            {
                // An alert is checked for a fresh reading, or for a sleeping device that already
                // has a known level. For example, sleeping with BatteryLevel 15 is checked, while
                // sleeping with -1 is not.
                var hasEstablishedOrFreshReading = battery >= 0 || (isSleeping && device.BatteryLevel >= 0);
                if (hasEstablishedOrFreshReading)
                {
                    CheckSingleDeviceAlert(device);
                }
            }

            try
            {
                if (!isFromCache)
                {
                    if (!isSleeping && battery >= 0 && battery <= 100)
                    {
                        // History only takes non-cache, awake readings from 0 to 100. The record
                        // call is not awaited, a missing cache service is skipped, and exceptions
                        // are ignored.
                        var historyCache = App.Current.Services.GetService(typeof(BatteryHistoryCache)) as BatteryHistoryCache;
                        historyCache?.RecordSampleAsync(name, deviceId, battery, connectionStatus);
                    }
                }
            }
            catch { }
        }

        // The tray icon and tooltip are rebuilt after every visible update, including cache
        // readings.
        RefreshTrayIconFromDevices();
        UpdateTrayToolTip();
    }

    /// <summary>
    /// Sources listed in DeviceRegistry2 log at trace level, and all others log at info level.
    /// </summary>
    private static void LogBatteryUpdate(DeviceSource source, string message)
    {
        if (IsAddonRestricted24GSource(source))
        {
            Logger.Trace(message);
        }
        else
        {
            Logger.Info(message);
        }
    }

    private static bool IsAddonRestricted24GSource(DeviceSource source)
    {
        // When the registry service cannot be resolved, the comparison with true makes the result
        // false.
        return (App.Current.Services.GetService(typeof(DeviceRegistry2)) as DeviceRegistry2)?.ContainsSource(source) == true;
    }

    private static bool IsPrivateBluetoothSource(DeviceSource source)
    {
        return (App.Current.Services.GetService(typeof(DeviceRegistry2)) as DeviceRegistry2)?.ContainsSystemBluetoothSource(source) == true;
    }

    /// <summary>
    /// Raises ExportPolicyChanged first, then recomputes IsBatteryRestricted on every visible and
    /// hidden entry and clears the low-battery state of restricted ones. The trial is needed only
    /// when the entitlement service exists and reports no purchase, so a missing service means no
    /// trial.
    /// </summary>
    private void Apply24GTrialBatteryRestriction()
    {
        ExportPolicyChanged?.Invoke();

        try
        {
            var purchaseService = App.Current.Services.GetService(typeof(AddonEntitlementService)) as AddonEntitlementService;
            var needsTrial = purchaseService != null && !purchaseService.IsPurchased;
            var deviceRegistry = App.Current.Services.GetService(typeof(DeviceRegistry2)) as DeviceRegistry2;
            if (deviceRegistry == null)
            {
                return;
            }

            // One set instance is passed to every ShouldIncludeSource call in both loops.
            var exemptSources = new HashSet<DeviceSource>();
            foreach (var device in Devices)
            {
                device.IsBatteryRestricted = deviceRegistry.ShouldIncludeSource(device.Source, !needsTrial, false, exemptSources);
                if (device.IsBatteryRestricted)
                {
                    device.IsLowBattery = false;
                }
            }

            foreach (var device in HiddenDevices)
            {
                // Hidden entries are evaluated with the third argument set to true; visible ones
                // use false.
                device.IsBatteryRestricted = deviceRegistry.ShouldIncludeSource(device.Source, !needsTrial, true, exemptSources);
                if (device.IsBatteryRestricted)
                {
                    device.IsLowBattery = false;
                }
            }
        }
        catch
        {
            // 权限判定失败时保持当前状态
        }
    }

    // === DeviceOrder 接口 ===

    public void ApplyDeviceOrder(string[] orderedDeviceIds)
    {
        try
        {
            // The order is left alone when the sorted sequence already matches, which avoids
            // clearing and refilling the bound collection.
            var sortedDevices = DeviceOrderService.OrderDevices(Devices, orderedDeviceIds).ToList();
            if (sortedDevices.SequenceEqual(Devices))
            {
                return;
            }

            // The collection is cleared and refilled instead of sorted in place; any exception is
            // logged and the collection is left as it stands.
            Devices.Clear();
            foreach (var device in sortedDevices)
            {
                Devices.Add(device);
            }

            Logger.Info($"[ViewModel] 应用设备排序，共 {Devices.Count} 个设备");

            // The restriction and tray state are recomputed after the devices are reordered.
            RefreshDeviceOrderDependentState();
        }
        catch (Exception ex)
        {
            Logger.Error($"[ViewModel] 应用设备排序失败: {ex.Message}");
        }
    }

    public void RefreshDeviceOrderDependentState()
    {
        Apply24GTrialBatteryRestriction();
        RefreshTrayIconFromDevices();
        UpdateTrayToolTip();
    }

    public void ApplySavedDeviceOrder()
    {
        // The saved order is applied through ApplyDeviceOrder, so an unchanged order leaves the
        // list as it is.
        var savedOrder = DeviceOrderService.LoadOrder();
        ApplyDeviceOrder(savedOrder);
        Logger.Info($"[ViewModel] 应用保存的排序，{savedOrder.Length} 个设备");
    }

    
    /// <summary>
    /// Looks up by id when one is given, otherwise by name, then tries the Bluetooth equivalent
    /// match and then the PlayStation equivalent match. A found entry takes the new source and
    /// presentation; otherwise a new entry is inserted at the position chosen by the order service.
    /// </summary>
    private DeviceModel FindOrCreateDevice(string name, string? deviceId, DeviceSource source)
    {
        // Despite the variable name, this may be a lookup by name when no id is supplied.
        var existingById = !string.IsNullOrEmpty(deviceId) ? FindByDeviceId(deviceId) : FindByName(name);

        if (existingById == null && IsBluetoothUiSource(source))
        {
            existingById = FindEquivalentBluetoothDevice(name, deviceId, source);
        }

        if (existingById == null)
        {
            if (source == DeviceSource.PlayStation || (source == DeviceSource.Sony && IsLikelyPlayStationControllerName(name)))
            {
                existingById = FindEquivalentPlayStationDevice(name, deviceId);
            }
        }

        DeviceModel device;
        Logger.Info($"[FindOrCreateDevice] Name='{name}', DeviceId='{deviceId}', Source={source}, Existing={existingById != null}");

        if (existingById != null)
        {
            if (existingById.Source != source)
            {
                existingById.Source = source;
            }

            ApplyPersistedPresentation(existingById, name, deviceId, source);

            // Ids are compared case-insensitively, so a change only in letter case is not treated
            // as an identity migration.
            if (!string.IsNullOrEmpty(deviceId) &&
                !string.Equals(existingById.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                if (IsBluetoothUiSource(source))
                {
                    Logger.Warn($"[FindOrCreateDevice][Bluetooth] 设备身份迁移：Name='{name}', OldDeviceId='{existingById.DeviceId}', NewDeviceId='{deviceId}', OldSource={existingById.Source}, NewSource={source}");
                }

                existingById.DeviceId = deviceId;
            }

            DeviceOrderService.RememberDevice(existingById);
            return existingById;
        }

        // IsAlternateStyle uses the count before insertion; with 3 existing devices the new entry
        // gets true.
        device = new DeviceModel
        {
            Name = name,
            DeviceId = deviceId,
            UserConfigKey = ResolveUserConfigKey(name, deviceId, source),
            BatteryLevel = -1,
            LastUpdated = DateTime.Now,
            IsAlternateStyle = Devices.Count % 2 != 0,
            Source = source
        };
        // Placeholder entries skip the persisted presentation.
        device.IsPlaceholder = DeviceIdentity.IsPlaceholderDeviceId(deviceId);
        if (!device.IsPlaceholder)
        {
            ApplyPersistedPresentation(device, name, deviceId, source);
        }
        DeviceOrderService.RememberDevice(device);

        var insertIndex = DeviceOrderService.GetInsertIndex(Devices, device);
        Devices.Insert(insertIndex, device);
        // The empty-state flags are updated after the insert so the list view shows.
        HasDevices = Devices.Count > 0;
        EmptyStateVisibility = HasDevices ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

        Logger.Info($"[FindOrCreateDevice] 创建新设备，插入位置={insertIndex}，当前设备总数={Devices.Count}");

        return device;
    }

    /// <summary>
    /// The _isUpdatingAuth flag drops calls that arrive while one is in progress. When the work is
    /// queued, the flag is released as soon as TryEnqueue returns, not when UpdateAuthUiAsync
    /// finishes.
    /// </summary>
    private async void OnAuthStateChanged()
    {
        // 增加计数器
        Logger.Debug($">>> OnAuthStateChanged 被调用 #{++_authChangedCallCount}");
        Logger.Debug($"_isUpdatingAuth = {_isUpdatingAuth}");

        // 防止重入调用
        if (_isUpdatingAuth)
        {
            Logger.Warn($"⚠ 检测到重入调用，跳过");
            return;
        }
        _isUpdatingAuth = true;
        Logger.Info($"✓ 获得锁，开始处理");

        try
        {
            // 始终优先走 DispatcherQueue，确保 XAML 访问和属性通知都在正确线程执行
            var dispatcher = App.MainWindow?.DispatcherQueue;
            // Without a dispatcher, the UI update runs directly on the calling thread.
            if (dispatcher == null)
            {
                Logger.Warn("dispatcher 为 null，直接调用 UpdateAuthUiAsync");
                await UpdateAuthUiAsync();
                return;
            }

            Logger.Debug("通过 dispatcher.TryEnqueue 调度 UpdateAuthUiAsync");
            var enqueued = dispatcher.TryEnqueue(async () =>
            {
                await UpdateAuthUiAsync();
            });

            // If queueing fails, the update runs directly instead of being lost.
            if (!enqueued)
            {
                Logger.Warn("TryEnqueue失败，直接调用 UpdateAuthUiAsync");
                await UpdateAuthUiAsync();
            }
        }
        finally
        {
            _isUpdatingAuth = false;
            Logger.Info($"✓ 释放锁");
            Logger.Debug($"<<< OnAuthStateChanged 结束");
        }
    }

    private void OnVipStateChanged()
    {
        TryRunOnUiThread(OnVipStateChanged_Core);
    }

    private void OnVipStateChanged_Core()
    {
        // 授权状态变化时刷新历史电量显示（VIP/试用过期等场景）
        RefreshHistoricalBatteryDisplay();

        Logger.Debug($">>> OnVipStateChanged 被调用");

        // When the entitlement is unverified, only the local-state texts are synced; that sync
        // also refreshes the upgrade entry, which this method otherwise does at the end.
        if (_entitlementService != null && !_entitlementService.CurrentSnapshot.Verified)
        {
            // 离线/未验证场景：也要在结束时显式同步文案，避免切到离线 Dashboard 后仍只显示加载中
            SyncEntitlementTextsFromLocalState_Core();
            return;
        }

        if (AuthService.IsVip)
        {
            // A VIP without an expiration time leaves the current text unchanged.
            if (AuthService.VipExpirationTime.HasValue)
            {
                var expDate = AuthService.VipExpirationTime.Value;
                // An expiration year later than 2200 is shown as permanent, and any other VIP
                // expiration is shown as purchased.
                var expText = expDate.Year > 2200 ? Localizer.Localize("VIP：永久") : Localizer.Localize("VIP：已购买");
                ExpirationText = expText;
                ExpirationVisibility = Microsoft.UI.Xaml.Visibility.Visible;
                Logger.Info("VIP 有效期已更新: " + ExpirationText);
            }
        }
        else
        {
            // VIP 已撤销：清空有效期，回滚皮肤
            ExpirationText = Localizer.Localize("VIP：未购买");
            ExpirationVisibility = Microsoft.UI.Xaml.Visibility.Visible;
            Logger.Info("VIP 已撤销，清空有效期");

            // Losing VIP replaces a custom skin with the default skin.
            if (ThemeService.IsCustomSkin(ThemeService.CurrentSkin))
            {
                Logger.Info("VIP 撤销，回滚皮肤");
                ThemeService.ApplySkin(ThemeService.ThemeSkin.Default, true);
            }
        }

        Logger.Debug("<<< OnVipStateChanged 结束");
        RefreshUpgradeMembershipEntry();
    }

    private void OnAddonEntitlementStateChanged()
    {
        TryRunOnUiThread(OnAddonEntitlementStateChanged_Core);
    }

    private void OnAddonEntitlementStateChanged_Core()
    {
        // 联网结果返回后刷新 2.4G 按钮文本
        UpdateAddon24GTextFromService_Core();
        // The restriction is recomputed before the tray refresh, so the tray reflects the new
        // entitlement.
        Apply24GTrialBatteryRestriction();
        RefreshTrayIconFromDevices();
        UpdateTrayToolTip();
        RefreshUpgradeMembershipEntry();
    }

    /// <summary>
    /// ViewModel 只通知 XAML 重新绑定可改变的状态属性。
    /// </summary>
    private void RefreshUpgradeMembershipEntry()
    {
        // These two properties are computed, so they are raised by hand for the bindings to read
        // them again.
        OnPropertyChanged(nameof(UpgradeMembershipVisibility));
        OnPropertyChanged(nameof(UpgradeMembershipText));
    }

    private void UpdateAddon24GTextFromService()
    {
        TryRunOnUiThread(UpdateAddon24GTextFromService_Core);
    }

    private void UpdateAddon24GTextFromService_Core()
    {
        // Checks run in order and the first match sets the text. An unpackaged build with no login
        // and no recoverable session is shown as not purchased before the service is consulted.
        if (!PackageDetector.IsPackaged() && !AuthService.IsLoggedIn && !AuthService.IsSessionRecoverable)
        {
            Addon24GText = Localizer.Localize("2.4G扩展包：未购买");
            return;
        }

        if (_addonEntitlementService == null)
        {
            Addon24GText = Localizer.Localize("2.4G扩展包：未知");
            return;
        }

        if (_addonEntitlementService.IsPurchased)
        {
            Addon24GText = Localizer.Localize("2.4G扩展包：永久");
            return;
        }

        if (_addonEntitlementService.HasNetworkError)
        {
            Addon24GText = Localizer.Localize("2.4G扩展包：待联网验证");
            return;
        }

        try
        {
            // A packaged build with an unverified snapshot shows the awaiting-verification text;
            // an exception here falls through to not purchased.
            if (PackageDetector.IsPackaged() && _entitlementService != null && !_entitlementService.CurrentSnapshot.Verified)
            {
                Addon24GText = Localizer.Localize("2.4G扩展包：待联网验证");
                return;
            }
        }
        catch
        {
            // 读取失败视为未验证
        }

        Addon24GText = Localizer.Localize("2.4G扩展包：未购买");
    }

    public void SyncEntitlementTextsFromLocalState()
    {
        TryRunOnUiThread(SyncEntitlementTextsFromLocalState_Core);
    }

    private void SyncEntitlementTextsFromLocalState_Core()
    {
        // The toggle texts are refreshed on every path, before any early return.
        RefreshUpgradeMembershipEntry();
        RefreshTrayWidgetToggleText();
        RefreshTrayWidgetMousePassthroughToggleText();
        RefreshTrayWidgetBackgroundToggleText();

        // 非打包版本且没有可继续沿用的会话时，直接判未购买，避免启动阶段长时间显示“加载中”。
        if (!PackageDetector.IsPackaged() && !AuthService.IsLoggedIn && !AuthService.IsSessionRecoverable)
        {
            ExpirationText = Localizer.Localize("VIP：未购买");
            ExpirationVisibility = Microsoft.UI.Xaml.Visibility.Visible;
            UpdateAddon24GTextFromService_Core();
            return;
        }

        // The flag defaults to verified when there is no entitlement service, so a non-VIP user
        // sees not purchased rather than awaiting verification.
        var isVerifiedForDisplay = true;
        try
        {
            if (_entitlementService != null)
            {
                isVerifiedForDisplay = _entitlementService.CurrentSnapshot.Verified;
            }
        }
        catch
        {
            // 读取失败视为未验证
        }

        if (AuthService.IsVip && AuthService.VipExpirationTime.HasValue)
        {
            var expDate = AuthService.VipExpirationTime.Value;
            ExpirationText = expDate.Year > 2200 ? Localizer.Localize("VIP：永久") : Localizer.Localize("VIP：已购买");
        }
        else
        {
            ExpirationText = !isVerifiedForDisplay
                ? Localizer.Localize("VIP：待联网验证")
                : Localizer.Localize("VIP：未购买");
        }

        UpdateAddon24GTextFromService_Core();
    }

    /// <summary>
    /// 自动获取UI线程的dispatcher - 防止跨线程访问
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueue? GetUiQueue()
    {
        // The stored queue is preferred, with the main window's queue as the fallback; the result
        // is null when neither exists.
        return _uiQueue ?? App.MainWindow?.DispatcherQueue;
    }

}
