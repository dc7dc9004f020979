/*
 * Reads battery levels of connected Bluetooth LE devices from the standard GATT battery service
 * and reports them to a battery provider context as BLE devices. StartScanAsync enumerates
 * devices, keeps the list, and subscribes to battery notifications for each connected device.
 * ReportValueAsync walks that list, skips devices with a live subscription, and reads the rest
 * once through ProcessDeviceAsync; both methods end by reporting the set of present device keys.
 * Shared state is a cache of subscribed connections keyed by raw device id, a one-hour disable
 * list for failing devices, and last-read times that decide whether a system-cached value may be
 * used. Devices claimed by the DeviceRegistry are skipped everywhere, and their cached connections
 * are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using BatteryMonitoring;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace BatteryProviders
{
    /// <summary>
    /// IBatteryProvider 的 BLE 实现。
    /// 负责通过 BLE GATT 标准电池服务（0x180F / 0x2A19）读取电量。
    /// </summary>
    public sealed class BluetoothBatteryProvider2 : IBatteryProvider, DeviceSession, IDisposable
    {
        /// <summary>
        /// Serializes replacing the device list in StartScanAsync with taking a snapshot of it in
        /// ReportValueAsync. StartScanAsync holds it for the whole enumeration, including every
        /// connection attempt.
        /// </summary>
        private readonly SemaphoreSlim _enumLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Result of the last enumeration. It is replaced as a whole under _enumLock, and
        /// ReportValueAsync works on a copy of it.
        /// </summary>
        private List<DeviceInformation> _bleDevices = new();

        /// <summary>缓存 BLE 设备连接对象，避免每次读电量都重建连接</summary>
        private readonly ConcurrentDictionary<string, DeviceConnection> _cachedConnections
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>读取失败后暂停访问的设备及其恢复时间</summary>
        private readonly ConcurrentDictionary<string, DateTimeOffset> _debouncedDisconnects
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// How long DisableDevice keeps a device out of reads after a failure or a missing battery
        /// service.
        /// </summary>
        private readonly TimeSpan _debounceDuration = TimeSpan.FromHours(1);

        /// <summary>最近一次成功读取（非缓存）的时间</summary>
        private readonly ConcurrentDictionary<string, DateTimeOffset> _lastReadAt
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Volatile because the connection-status handler and its background reconnect loops read
        /// it from other threads. Reset clears it to stop those loops, and StartScanAsync sets it
        /// again.
        /// </summary>
        private volatile bool _bleEnumerationEnabled = true;

        /// <summary>
        /// Raw ids whose cached connections were dropped because the registry claimed them. Entries
        /// are added only in OnRegistryChanged, under _removedLock.
        /// </summary>
        private readonly HashSet<string> _removedDeviceIds = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _removedLock = new object();

        /// <summary>
        /// Token from the latest StartScanAsync or ReportValueAsync call. The reconnect loop
        /// started by OnConnectionStatusChanged reads it, so a later call replaces the token that
        /// loop watches.
        /// </summary>
        private CancellationToken _cancellationToken;
        private IdleMonitor _idleMonitor;
        private DeviceRegistry _registry;

        /// <summary>
        /// A value read from the system cache is accepted only if an uncached read of the same
        /// device succeeded within this window.
        /// </summary>
        private static readonly TimeSpan _cacheLifetime = TimeSpan.FromMinutes(2);

        /// <summary>
        /// A cached subscription with no notification or successful read for longer than this
        /// counts as idle and is rebuilt.
        /// </summary>
        private static readonly TimeSpan _bleDisconnectedCacheKeepAlive = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Time budget for one ReportValueAsync pass. It is checked before each device, so a read
        /// that starts at 3,900 ms still runs to completion.
        /// </summary>
        private const int ScanBudgetMs = 4000;

        public string Name => StringTable.blh();

        /// <summary>
        /// Resolves the registry lazily and subscribes to its Changed event once. If the service is
        /// missing, _registry stays null and the next call tries again.
        /// </summary>
        private void EnsureRegistry(IBatteryProviderContext context)
        {
            if (_registry != null)
                return;

            _registry = context.Services.GetService(typeof(DeviceRegistry)) as DeviceRegistry;
            if (_registry != null)
                _registry.Changed += OnRegistryChanged;
        }

        /// <summary>
        /// A device counts as claimed if the registry holds either its canonical id or its raw
        /// enumeration id. With no registry, the answer is false.
        /// </summary>
        private bool IsClaimedByRegistry(DeviceInformation info)
        {
            if (_registry?.Contains(DeviceIdentity.GetCanonicalId(info)) ?? false)
                return true;

            return _registry?.Contains(info.Id) ?? false;
        }

        /// <summary>
        /// Runs when the registry changes. Every cached connection whose canonical id or raw key is
        /// now claimed is recorded and disposed, so its notifications stop reaching this provider.
        /// </summary>
        private void OnRegistryChanged()
        {
            foreach (var entry in _cachedConnections)
            {
                // A cached connection is kept only when neither its canonical id nor its raw key
                // is in the registry.
                if (!(_registry?.Contains(entry.Value.CanonicalDeviceId) ?? false)
                    && !(_registry?.Contains(entry.Key) ?? false))
                {
                    continue;
                }

                // The id is recorded before cleanup so that its disable entry is cleared below.
                lock (_removedLock)
                {
                    _removedDeviceIds.Add(entry.Key);
                }
                TryCleanupDisconnectedCache(entry.Key, StringTable.blH());
            }

            // Clears the one-hour disable entry for every id in the set, not only for those
            // collected during this call, so those devices can be read again when they are no
            // longer claimed.
            lock (_removedLock)
            {
                foreach (var id in _removedDeviceIds)
                {
                    _debouncedDisconnects.TryRemove(id, out _);
                }
            }
        }

        /// <summary>
        /// Enumerates BLE devices, keeps the list for ReportValueAsync, subscribes to battery
        /// notifications for each connected unclaimed device, and reports the keys of the connected
        /// ones. Cancellation and PauseGate checks run before each device, and their exceptions
        /// propagate.
        /// </summary>
        public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken ct)
        {
            // Turns enumeration back on after a previous Reset.
            _bleEnumerationEnabled = true;
            EnsureRegistry(context);
            _cancellationToken = ct;
            _idleMonitor = context.Services.GetService(typeof(IdleMonitor)) as IdleMonitor;

            var properties = new[] { StringTable.aEf(), StringTable.rM(), StringTable.aEC(), StringTable.aEc() };

            // The lock is held until the presence notification at the end, so ReportValueAsync
            // cannot take its snapshot while the list is half built.
            await _enumLock.WaitAsync(ct);
            try
            {
                var bleSelector = BluetoothLEDevice.GetDeviceSelector();
                var bleInfos = await DeviceInformation.FindAllAsync(bleSelector, properties);
                // The list is replaced even when it is empty, which leaves ReportValueAsync
                // nothing to read.
                _bleDevices = bleInfos.ToList();
                Logger.Info($"{StringTable.GetCachedString12550()}{_bleDevices.Count}");

                // Raw ids visible in this enumeration; cached connections for any other id are
                // disposed in the loop below.
                var visibleIds = new HashSet<string>(_bleDevices.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
                var presentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var entry in _cachedConnections)
                {
                    if (!visibleIds.Contains(entry.Key))
                        TryCleanupDisconnectedCache(entry.Key, StringTable.GetCachedString12552());
                }

                foreach (var bleInfo in _bleDevices)
                {
                    // Claimed devices are skipped, and any subscription this provider held for
                    // them is dropped.
                    if (IsClaimedByRegistry(bleInfo))
                    {
                        TryCleanupDisconnectedCache(bleInfo.Id, StringTable.blH());
                        continue;
                    }
                    ct.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    // Connection state comes from the bool stored under the property key aEf,
                    // which is one of the properties requested above. If the value is absent or
                    // not a bool, the device is treated as not connected.
                    var isConnected = false;
                    if (bleInfo.Properties != null
                        && bleInfo.Properties.TryGetValue(StringTable.aEf(), out var connectedValue)
                        && connectedValue is bool connected)
                    {
                        isConnected = connected;
                    }
                    var isPaired = bleInfo.Pairing != null && bleInfo.Pairing.IsPaired;
                    Logger.Info($"{StringTable.GetCachedString12553()}{bleInfo.Name}{StringTable.GetCachedString12554()}{isPaired}{StringTable.GetCachedString12555()}{isConnected}");

                    // Disconnected devices are logged and not added to presentKeys.
                    if (!isConnected)
                    {
                        Logger.Info(StringTable.GetCachedString12556() + bleInfo.Name + StringTable.GetCachedString12557());
                        continue;
                    }

                    // The device's unique id, or its raw id when there is none, is reported
                    // together with its raw id, so the context can match either key.
                    var presentId = DeviceIdentity.GetUniqueId(bleInfo) ?? bleInfo.Id;
                    if (!string.IsNullOrEmpty(presentId))
                        presentKeys.Add(presentId);
                    if (!string.IsNullOrEmpty(bleInfo.Id))
                        presentKeys.Add(bleInfo.Id);
                    Logger.Info($"{StringTable.GetCachedString12558()}{bleInfo.Name}{StringTable.GetCachedString12554()}{isPaired}");

                    // Declared outside the inner try so that the finally below can decide whether
                    // this scan still owns the device object.
                    BluetoothLEDevice bleDevice = null;
                    try
                    {
                        try
                        {
                            // A null device object, or one the system no longer sees as connected,
                            // is skipped without an error.
                            bleDevice = await BluetoothLEDevice.FromIdAsync(bleInfo.Id);
                            if (bleDevice == null)
                                continue;
                            if (bleDevice.ConnectionStatus != BluetoothConnectionStatus.Connected)
                                continue;

                            // Canonical id order: unique id from DeviceIdentity, then the id on
                            // the device object, then the raw enumeration id.
                            var canonicalId = DeviceIdentity.GetUniqueId(bleInfo)
                                ?? bleDevice.DeviceInformation?.Id
                                ?? bleInfo.Id;
                            await ConnectDeviceAsync(context, bleInfo, bleDevice, canonicalId, ct);
                        }
                        catch (Exception ex) when (ex is not PauseBlockedException)
                        {
                            Logger.Error(StringTable.GetCachedString12559() + bleInfo.Name + StringTable.VY() + ex.Message);
                        }
                    }
                    finally
                    {
                        // The device object is disposed unless ConnectDeviceAsync stored it in a
                        // cached connection under this raw id, in which case the connection owns
                        // it and it must stay open for notifications.
                        if (bleDevice != null
                            && !(_cachedConnections.TryGetValue(bleInfo.Id, out var ownedConnection)
                                && ReferenceEquals(ownedConnection.Device, bleDevice)))
                        {
                            try
                            {
                                bleDevice.Dispose();
                            }
                            catch (Exception ex) when (ex is not PauseBlockedException)
                            {
                            }
                        }
                    }
                }

                // Called while the enumeration lock is still held. Devices claimed by the registry
                // and devices reported as not connected are left out of the set.
                await context.NotifyDevicesAsync(presentKeys);
            }
            finally
            {
                _enumLock.Release();
            }
        }

        /// <summary>
        /// Performs one reporting pass. It takes a snapshot of the device list, reads each
        /// connected device that has no live subscription and is not disabled, stops when the time
        /// budget runs out, and then reports which devices are present.
        /// </summary>
        public async Task ReportValueAsync(IBatteryProviderContext context, int scanIndex, CancellationToken ct)
        {
            EnsureRegistry(context);
            _cancellationToken = ct;
            _idleMonitor = context.Services.GetService(typeof(IdleMonitor)) as IdleMonitor;

            List<DeviceInformation> bleDevices;
            await _enumLock.WaitAsync(ct);
            try
            {
                // A copy is taken so the loop runs without the lock and is not affected if
                // StartScanAsync replaces the list.
                bleDevices = _bleDevices.ToList();
            }
            finally
            {
                _enumLock.Release();
            }

            // The counters feed only the two log lines. A device skipped after the budget runs out
            // is not counted.
            var scanClock = Stopwatch.StartNew();
            var attempted = 0;
            var failed = 0;
            var notConnected = 0;
            var cachedAlive = 0;
            var disabled = 0;

            foreach (var bleInfo in bleDevices)
            {
                if (IsClaimedByRegistry(bleInfo))
                {
                    TryCleanupDisconnectedCache(bleInfo.Id, StringTable.blH());
                    continue;
                }
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                // Example: if the first two devices take 2,500 ms each, the check before the third
                // sees 5,000 > 4,000 and ends the loop. Devices already counted keep their
                // results, and the presence report still runs.
                if (scanClock.ElapsedMilliseconds > ScanBudgetMs)
                {
                    Logger.Info($"{StringTable.GetCachedString12539()}{ScanBudgetMs}{StringTable.arl()}{scanClock.ElapsedMilliseconds}{StringTable.GetCachedString12540()}{attempted}{StringTable.GetCachedString12541()}{failed}{StringTable.GetCachedString12542()}{notConnected}{StringTable.GetCachedString12543()}{cachedAlive}{StringTable.GetCachedString12544()}{disabled}");
                    break;
                }

                // A connected subscription that had activity within the last three minutes already
                // delivers levels through notifications, so no read is made. A disconnected or
                // idle one is disposed, and the device falls through to a one-shot read.
                if (_cachedConnections.TryGetValue(bleInfo.Id, out var cache))
                {
                    var isConnected = cache.Device.ConnectionStatus == BluetoothConnectionStatus.Connected;
                    var isIdle = cache.IsIdle(_bleDisconnectedCacheKeepAlive);
                    if (isConnected && !isIdle)
                    {
                        cachedAlive++;
                        continue;
                    }

                    TryCleanupDisconnectedCache(bleInfo.Id, isConnected ? StringTable.GetCachedString12547() : StringTable.GetCachedString12546());
                }

                // IsDeviceDisabled also removes the entry once its hour has passed, so the device
                // is read again from the next pass on.
                if (IsDeviceDisabled(bleInfo.Id))
                {
                    disabled++;
                    continue;
                }

                // The same connected-property test as in StartScanAsync. It uses the enumeration
                // snapshot, not a live status.
                var connected = false;
                if (bleInfo.Properties != null
                    && bleInfo.Properties.TryGetValue(StringTable.aEf(), out var connectedValue)
                    && connectedValue is bool connectedFlag)
                {
                    connected = connectedFlag;
                }
                if (!connected)
                {
                    notConnected++;
                    continue;
                }

                // Devices are read one at a time, so one slow device delays the rest and uses up
                // the shared budget.
                attempted++;
                var deviceClock = Stopwatch.StartNew();
                await ProcessDeviceAsync(context, bleInfo, scanIndex, ct);
                deviceClock.Stop();
                // Only reads that take 500 ms or more are logged.
                if (deviceClock.ElapsedMilliseconds >= 500)
                {
                    Logger.Info($"{StringTable.GetCachedString12548()}{bleInfo.Name}{StringTable.arl()}{deviceClock.ElapsedMilliseconds}");
                }
            }

            scanClock.Stop();
            Logger.Info($"{StringTable.GetCachedString12549()}{scanClock.ElapsedMilliseconds}{StringTable.GetCachedString12540()}{attempted}{StringTable.GetCachedString12541()}{failed}{StringTable.GetCachedString12542()}{notConnected}{StringTable.GetCachedString12543()}{cachedAlive}{StringTable.GetCachedString12544()}{disabled}");

            // Presence is computed from the same snapshot, including devices skipped because of
            // the budget.
            var presentKeys = await CollectPresentKeysAsync(bleDevices, ct);
            await context.NotifyDevicesAsync(presentKeys);
        }

        /// <summary>
        /// Builds the present-key set from the given device list. The work is synchronous, and a
        /// completed task is returned.
        /// </summary>
        private Task<HashSet<string>> CollectPresentKeysAsync(IReadOnlyList<DeviceInformation> bleDevices, CancellationToken ct)
        {
            var localPresent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var bleInfo in bleDevices)
            {
                if (IsClaimedByRegistry(bleInfo))
                {
                    TryCleanupDisconnectedCache(bleInfo.Id, StringTable.blH());
                    continue;
                }
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                // A connected cached subscription marks the device present under its stored
                // canonical id and its raw id. A disconnected one is disposed, and the enumeration
                // property then decides.
                if (_cachedConnections.TryGetValue(bleInfo.Id, out var cachedDirect))
                {
                    var isConnected = cachedDirect.Device.ConnectionStatus == BluetoothConnectionStatus.Connected;
                    if (isConnected)
                    {
                        AddPresentKeys(localPresent, cachedDirect.CanonicalDeviceId, bleInfo.Id);
                        continue;
                    }

                    TryCleanupDisconnectedCache(bleInfo.Id, StringTable.blI());
                }

                // Without a live cached connection, the device is present only when the aEf
                // property holds the bool true.
                if (bleInfo.Properties != null
                    && bleInfo.Properties.TryGetValue(StringTable.aEf(), out var connectedValue)
                    && connectedValue is bool connected
                    && connected)
                {
                    var presentId = DeviceIdentity.GetUniqueId(bleInfo) ?? bleInfo.Id;
                    AddPresentKeys(localPresent, presentId, bleInfo.Id);
                }
            }

            Logger.Info($"{StringTable.bli()}{localPresent.Count}");
            return Task.FromResult(localPresent);
        }

        /// <summary>
        /// Adds both keys, ignoring null or blank ones. The set's comparer removes duplicates, such
        /// as a canonical id that equals the raw id.
        /// </summary>
        private static void AddPresentKeys(ISet<string> presentKeys, string primaryKey, string rawKey)
        {
            if (!string.IsNullOrWhiteSpace(primaryKey)) presentKeys.Add(primaryKey);
            if (!string.IsNullOrWhiteSpace(rawKey)) presentKeys.Add(rawKey);
        }

        /// <summary>
        /// Returns true while the current UTC time is before the stored resume time.
        /// </summary>
        private bool IsDeviceDisabled(string key)
        {
            if (_debouncedDisconnects.TryGetValue(key, out var disabledAt))
            {
                if (DateTimeOffset.UtcNow < disabledAt) return true;

                // An expired entry is removed here, so expiry only happens when the device is
                // checked.
                _debouncedDisconnects.TryRemove(key, out _);
            }

            return false;
        }

        /// <summary>
        /// Sets or overwrites the resume time to now plus one hour, so a repeated failure restarts
        /// the full hour.
        /// </summary>
        private void DisableDevice(string key)
        {
            _debouncedDisconnects[key] = DateTimeOffset.UtcNow.Add(_debounceDuration);
        }

        /// <summary>
        /// Removes and disposes the cached connection for a raw id, then logs the reason. Nothing
        /// happens if no entry exists, which makes repeated calls for the same id harmless.
        /// </summary>
        private void TryCleanupDisconnectedCache(string deviceId, string reason)
        {
            // TryRemove lets only one of several concurrent callers get the entry, so each
            // connection is disposed once through this path.
            if (!_cachedConnections.TryRemove(deviceId, out var cache)) return;

            try
            {
                cache.Dispose();
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
            }
            Logger.Info(
                StringTable.blK() + deviceId + StringTable.blk() + reason);
        }

        /// <summary>
        /// 建立电量通知订阅并缓存连接；服务或特征缺失时改用备用读取。
        /// </summary>
        private async Task ConnectDeviceAsync(
            IBatteryProviderContext context,
            DeviceInformation info,
            BluetoothLEDevice bleDevice,
            string canonicalDeviceId,
            CancellationToken ct)
        {
            // Registry claims are checked again because ConnectDeviceAsync may run after the
            // caller's check.
            if (IsClaimedByRegistry(info))
                return;

            // The cache and the disable list are keyed by the raw id of the device object, and
            // upserts use the canonical id.
            var rawDeviceId = bleDevice.DeviceInformation.Id;
            // An existing connected subscription that is not idle is kept as it is. Otherwise it
            // is disposed and rebuilt below.
            if (_cachedConnections.TryGetValue(rawDeviceId, out var cache))
            {
                var isConnected = cache.Device.ConnectionStatus == BluetoothConnectionStatus.Connected;
                var isIdle = cache.IsIdle(_bleDisconnectedCacheKeepAlive);
                if (isConnected && !isIdle)
                    return;

                TryCleanupDisconnectedCache(rawDeviceId, isConnected ? StringTable.GetCachedString12508() : StringTable.GetCachedString12507());
            }

            // A device disabled within the last hour is not touched.
            if (IsDeviceDisabled(rawDeviceId))
                return;

            GattDeviceService battService = null;
            try
            {
                // Without a battery service, the level comes from DeviceBatteryReader if it finds
                // one. Otherwise the device is reported with level -1, the first flag set to true,
                // and it is disabled for an hour.
                battService = await GetBatteryServiceAsync(bleDevice);
                if (battService == null)
                {
                    if (await ReportFallbackReadingAsync(context, info, rawDeviceId, bleDevice.Name, canonicalDeviceId,
                            bleDevice.ConnectionStatus.ToString(), StringTable.GetCachedString12509(), ct))
                    {
                        return;
                    }

                    // The device object is not disposed on this path; in StartScanAsync the
                    // caller's finally block does that, because no cached connection owns it.
                    context.UpsertDevice(bleDevice.Name, canonicalDeviceId, -1, bleDevice.ConnectionStatus.ToString(),
                        DeviceSource.Ble, true, false, false, false, false, null);
                    DisableDevice(rawDeviceId);
                    return;
                }

                // The same fallback order applies when the service exists but has no battery level
                // characteristic. Here the service handle is disposed on both outcomes.
                var characteristic = await GetBatteryLevelCharacteristicAsync(battService);
                if (characteristic == null)
                {
                    if (await ReportFallbackReadingAsync(context, info, rawDeviceId, bleDevice.Name, canonicalDeviceId,
                            bleDevice.ConnectionStatus.ToString(), StringTable.GetCachedString12510(), ct))
                    {
                        try
                        {
                            battService.Dispose();
                        }
                        catch (Exception ex) when (ex is not PauseBlockedException)
                        {
                        }
                        return;
                    }

                    context.UpsertDevice(bleDevice.Name, canonicalDeviceId, -1, bleDevice.ConnectionStatus.ToString(),
                        DeviceSource.Ble, true, false, false, false, false, null);
                    DisableDevice(rawDeviceId);
                    try
                    {
                        battService.Dispose();
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                    }
                    return;
                }

                // Writing Notify to the client characteristic configuration descriptor turns on
                // change notifications. Only when this succeeds does the device keep a
                // subscription.
                var writeStatus = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify);
                if (writeStatus == GattCommunicationStatus.Success)
                {
                    // Both handlers are removed again in DeviceConnection.Dispose, which is how a
                    // cached connection is torn down.
                    characteristic.ValueChanged += OnBatteryValueChanged;
                    bleDevice.ConnectionStatusChanged += OnConnectionStatusChanged;
                    var connection = new DeviceConnection(bleDevice, battService, characteristic, this, canonicalDeviceId);
                    // The connection now owns the device, service and characteristic. It is cached
                    // before the first read so that notifications arriving during that read find
                    // it through the cache lookup in OnBatteryValueChanged.
                    _cachedConnections[rawDeviceId] = connection;

                    // Reads once right away so a level is reported without waiting for the first
                    // notification. Only a successful reading touches the activity time.
                    var reading = await ReadCharacteristicAsync(info, rawDeviceId, characteristic, bleDevice.Name,
                        canonicalDeviceId, StringTable.GetCachedString12511(), ct);
                    if (reading.HasValue)
                    {
                        connection.Touch();
                        Logger.Info($"{StringTable.GetCachedString12512()}{bleDevice.Name}{StringTable.Lq()}{canonicalDeviceId}{StringTable.LR()}{reading.Value.Level}{StringTable.GetCachedString12513()}{bleDevice.ConnectionStatus}{StringTable.GetCachedString12354()}{reading.Value.IsFromCache}{StringTable.bgW()}{reading.Value.Source}");
                        context.UpsertDevice(bleDevice.Name, canonicalDeviceId, reading.Value.Level, bleDevice.ConnectionStatus.ToString(),
                            DeviceSource.Ble, false, false, false, false, reading.Value.IsFromCache, null);
                    }
                    else
                    {
                        context.UpsertDevice(bleDevice.Name, canonicalDeviceId, -1, bleDevice.ConnectionStatus.ToString(),
                            DeviceSource.Ble, false, false, false, false, false, null);
                    }
                    return;
                }

                // If the descriptor write is refused, nothing is cached, and both handles are
                // released here.
                try
                {
                    battService.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
                try
                {
                    bleDevice.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // Any failure other than a pause block disables the device for an hour and
                // releases its handles.
                Logger.Error(StringTable.GetCachedString12515() + ex.Message);
                // A connection cached for this device object before the error is dropped as well.
                if (_cachedConnections.TryGetValue(rawDeviceId, out var failedConnection)
                    && ReferenceEquals(failedConnection.Device, bleDevice))
                {
                    TryCleanupDisconnectedCache(rawDeviceId, ex.Message);
                }
                // The hour starts even when the failure came after a subscription had been cached.
                DisableDevice(rawDeviceId);
                try
                {
                    battService?.Dispose();
                }
                catch (Exception disposeEx) when (disposeEx is not PauseBlockedException)
                {
                }
                try
                {
                    bleDevice.Dispose();
                }
                catch (Exception disposeEx) when (disposeEx is not PauseBlockedException)
                {
                }
            }
        }

        /// <summary>
        /// 单次读取一个设备的电量（不建立订阅），读完即释放设备对象。
        /// </summary>
        private async Task ProcessDeviceAsync(
            IBatteryProviderContext context,
            DeviceInformation info,
            int scanIndex,
            CancellationToken ct)
        {
            // Reads one device once without subscribing. Every handle it opens is released in the
            // finally block, whatever the outcome.
            if (IsClaimedByRegistry(info))
                return;

            BluetoothLEDevice bleDevice = null;
            GattDeviceService battService = null;
            try
            {
                try
                {
                    // A fresh device object is opened for each read and disposed afterwards.
                    bleDevice = await BluetoothLEDevice.FromIdAsync(info.Id);
                    if (bleDevice == null)
                        return;

                    var canonicalDeviceId = DeviceIdentity.GetUniqueId(info)
                        ?? bleDevice.DeviceInformation?.Id
                        ?? info.Id;
                    // When the context's TryUpdateLevel returns true for this id and scan index,
                    // the method returns before any connection check or GATT access.
                    if (context.TryUpdateLevel(canonicalDeviceId, scanIndex))
                        return;
                    // This is a live status check, unlike the enumeration property used by the
                    // caller.
                    if (bleDevice.ConnectionStatus != BluetoothConnectionStatus.Connected)
                        return;

                    // The fallback order matches ConnectDeviceAsync. Every outcome that reports a
                    // value also calls NotifyBatteryLevel for this scan index.
                    battService = await GetBatteryServiceAsync(bleDevice);
                    if (battService == null)
                    {
                        if (await ReportFallbackReadingAsync(context, info, info.Id, bleDevice.Name, canonicalDeviceId,
                                bleDevice.ConnectionStatus.ToString(), StringTable.GetCachedString12533(), ct))
                        {
                            context.NotifyBatteryLevel(canonicalDeviceId, scanIndex);
                            return;
                        }

                        context.UpsertDevice(bleDevice.Name, canonicalDeviceId, -1, bleDevice.ConnectionStatus.ToString(),
                            DeviceSource.Ble, true, false, false, false, false, null);
                        context.NotifyBatteryLevel(canonicalDeviceId, scanIndex);
                        // The disable entry is keyed by the raw enumeration id, which is the key
                        // ReportValueAsync checks.
                        DisableDevice(info.Id);
                        return;
                    }

                    var characteristic = await GetBatteryLevelCharacteristicAsync(battService);
                    if (characteristic == null)
                    {
                        if (await ReportFallbackReadingAsync(context, info, info.Id, bleDevice.Name, canonicalDeviceId,
                                bleDevice.ConnectionStatus.ToString(), StringTable.GetCachedString12534(), ct))
                        {
                            context.NotifyBatteryLevel(canonicalDeviceId, scanIndex);
                            return;
                        }

                        context.UpsertDevice(bleDevice.Name, canonicalDeviceId, -1, bleDevice.ConnectionStatus.ToString(),
                            DeviceSource.Ble, true, false, false, false, false, null);
                        context.NotifyBatteryLevel(canonicalDeviceId, scanIndex);
                        DisableDevice(info.Id);
                        return;
                    }

                    // Uses the same read rules as a subscription: uncached first, then the cached
                    // value only within the two-minute window, then the DeviceBatteryReader probe.
                    var reading = await ReadCharacteristicAsync(info, info.Id, characteristic, bleDevice.Name,
                        canonicalDeviceId, StringTable.GetCachedString12535(), ct);
                    if (reading.HasValue)
                    {
                        Logger.Info($"{StringTable.GetCachedString12536()}{bleDevice.Name}{StringTable.Lq()}{canonicalDeviceId}{StringTable.LR()}{reading.Value.Level}{StringTable.GetCachedString12513()}{bleDevice.ConnectionStatus}{StringTable.GetCachedString12354()}{reading.Value.IsFromCache}{StringTable.bgW()}{reading.Value.Source}");
                        context.UpsertDevice(bleDevice.Name, canonicalDeviceId, reading.Value.Level, bleDevice.ConnectionStatus.ToString(),
                            DeviceSource.Ble, false, false, false, false, reading.Value.IsFromCache, null);
                        context.NotifyBatteryLevel(canonicalDeviceId, scanIndex);
                    }
                    else
                    {
                        context.UpsertDevice(bleDevice.Name, canonicalDeviceId, -1, bleDevice.ConnectionStatus.ToString(),
                            DeviceSource.Ble, false, false, false, false, false, null);
                        context.NotifyBatteryLevel(canonicalDeviceId, scanIndex);
                    }
                }
                catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
                {
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    // Cancellation is ignored above without disabling. Any other failure disables
                    // the device for an hour, and the finally block still disposes the handles.
                    Logger.Error(StringTable.GetCachedString12538() + ex.Message);
                    DisableDevice(info.Id);
                }
            }
            finally
            {
                // The service is released before the device that it belongs to.
                try
                {
                    battService?.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
                try
                {
                    bleDevice?.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
            }
        }

        /// <summary>
        /// Succeeds only with Success status and at least one service. When several services match,
        /// the first is used.
        /// </summary>
        private static bool TryGetFirstService(GattDeviceServicesResult result, out GattDeviceService service)
        {
            if (result.Status == GattCommunicationStatus.Success && result.Services.Count > 0)
            {
                service = result.Services[0];
                return true;
            }

            service = null;
            return false;
        }

        /// <summary>
        /// Same rule as TryGetFirstService, applied to characteristics.
        /// </summary>
        private static bool TryGetFirstCharacteristic(GattCharacteristicsResult result, out GattCharacteristic characteristic)
        {
            if (result.Status == GattCommunicationStatus.Success && result.Characteristics.Count > 0)
            {
                characteristic = result.Characteristics[0];
                return true;
            }

            characteristic = null;
            return false;
        }

        /// <summary>先查系统缓存，失败再强制从设备查询电池服务。</summary>
        private static async Task<GattDeviceService> GetBatteryServiceAsync(BluetoothLEDevice bleDevice)
        {
            // The cached lookup is tried first because it does not need to reach the device. The
            // uncached lookup is made only if that lookup fails or finds nothing.
            var result = await bleDevice.GetGattServicesForUuidAsync(GattServiceUuids.Battery, BluetoothCacheMode.Cached);
            if (TryGetFirstService(result, out var service))
                return service;

            // A null result means the device did not expose a battery service in either mode.
            result = await bleDevice.GetGattServicesForUuidAsync(GattServiceUuids.Battery, BluetoothCacheMode.Uncached);
            return TryGetFirstService(result, out service) ? service : null;
        }

        private static async Task<GattCharacteristic> GetBatteryLevelCharacteristicAsync(GattDeviceService battService)
        {
            // The same cached-then-uncached order, used for the battery level characteristic.
            var result = await battService.GetCharacteristicsForUuidAsync(GattCharacteristicUuids.BatteryLevel, BluetoothCacheMode.Cached);
            if (TryGetFirstCharacteristic(result, out var characteristic))
                return characteristic;

            result = await battService.GetCharacteristicsForUuidAsync(GattCharacteristicUuids.BatteryLevel, BluetoothCacheMode.Uncached);
            return TryGetFirstCharacteristic(result, out characteristic) ? characteristic : null;
        }

        /// <summary>
        /// Probes the level through DeviceBatteryReader. On success it reports the level with the
        /// given connection label and returns true. On failure it reports nothing and leaves the
        /// missing-level handling to the caller.
        /// </summary>
        private static async Task<bool> ReportFallbackReadingAsync(
            IBatteryProviderContext context,
            DeviceInformation info,
            string rawDeviceId,
            string deviceName,
            string canonicalDeviceId,
            string connectionLabel,
            string path,
            CancellationToken ct)
        {
            // The probe is given the enumeration info, raw id and name. What it checks is decided
            // inside DeviceBatteryReader.
            var reading = await DeviceBatteryReader.FindBatteryAsync(info, rawDeviceId, deviceName, ct);
            if (!reading.HasValue)
                return false;

            Logger.Info($"{StringTable.GetCachedString12493()}{path}{StringTable.GetCachedString12494()}{deviceName}{StringTable.Lq()}{canonicalDeviceId}{StringTable.GetCachedString12560()}{reading.Value.Level}{StringTable.GetCachedString12498()}{reading.Value.Source}{StringTable.GetCachedString12499()}");
            context.UpsertDevice(deviceName, canonicalDeviceId, reading.Value.Level, connectionLabel,
                DeviceSource.Ble, false, false, false, false, false, null);
            return true;
        }

        /// <summary>
        /// Final step of each GATT reading. A level from DeviceBatteryReader replaces the given
        /// reading, and if the probe finds nothing the given reading, which may be null, is
        /// returned.
        /// </summary>
        private async Task<BatteryReading?> ResolveReadingAsync(
            DeviceInformation info,
            string rawDeviceId,
            string name,
            string canonicalId,
            BatteryReading? fallback,
            string path,
            CancellationToken ct)
        {
            // While the idle monitor is paused, no probe is made and the caller's reading passes
            // through unchanged.
            if (_idleMonitor?.IsPaused ?? false)
                return fallback;

            // The probe runs even when a fresh uncached GATT value is already in hand.
            var probed = await DeviceBatteryReader.FindBatteryAsync(info, rawDeviceId, name, ct);
            if (probed.HasValue)
            {
                Logger.Info($"{StringTable.GetCachedString12493()}{path}{StringTable.GetCachedString12494()}{name}{StringTable.Lq()}{canonicalId}{StringTable.GetCachedString12495()}{(fallback.HasValue ? fallback.Value.Level.ToString() : StringTable.StringAt677())}{StringTable.GetCachedString12496()}{(fallback.HasValue ? fallback.Value.Source : StringTable.StringAt677())}{StringTable.GetCachedString12497()}{probed.Value.Level}{StringTable.GetCachedString12498()}{probed.Value.Source}{StringTable.GetCachedString12499()}");
                // A probed level is always marked as not from cache, whatever the fallback was.
                return new BatteryReading(probed.Value.Level, false, StringTable.GetCachedString12501());
            }

            if (fallback.HasValue)
            {
                Logger.Info($"{StringTable.GetCachedString12493()}{path}{StringTable.GetCachedString12494()}{name}{StringTable.Lq()}{canonicalId}{StringTable.GetCachedString12495()}{fallback.Value.Level}{StringTable.GetCachedString12496()}{fallback.Value.Source}{StringTable.GetCachedString12502()}{fallback.Value.Source}");
            }

            // Returns null only when both the probe and the caller's reading gave nothing.
            return fallback;
        }

        /// <summary>
        /// 先强制从设备读取；失败时仅在最近 2 分钟内成功读过的情况下才接受系统缓存值。
        /// </summary>
        private async Task<BatteryReading?> ReadCharacteristicAsync(
            DeviceInformation info,
            string rawDeviceId,
            GattCharacteristic characteristic,
            string name,
            string canonicalId,
            string path,
            CancellationToken ct)
        {
            // The uncached read goes to the device. A non-Success status or a value that fails
            // parsing leaves uncachedLevel null.
            var uncachedResult = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
            int? uncachedLevel = null;
            if (uncachedResult.Status == GattCommunicationStatus.Success && uncachedResult.Value != null)
                uncachedLevel = ParseBatteryLevel(uncachedResult.Value);

            // Only a successful uncached read restarts the two-minute window that allows later
            // cached reads.
            if (uncachedLevel.HasValue)
                MarkRead(canonicalId);

            if (uncachedLevel.HasValue)
            {
                Logger.Info($"{StringTable.GetCachedString12516()}{uncachedResult.Status}{StringTable.GetCachedString12517()}{uncachedLevel.Value}{StringTable.GetCachedString12518()}{name}{StringTable.GetCachedString12519()}{canonicalId}{StringTable.aJd()}");
                return await ResolveReadingAsync(info, rawDeviceId, name, canonicalId,
                    new BatteryReading(uncachedLevel.Value, false, StringTable.GetCachedString12521()), path, ct);
            }

            // Example: after an uncached success at t=0, an uncached failure at t=90 s with a
            // cached value of 80 returns 80 marked as from cache. The same failure at t=150 s is
            // outside the window, so the cached value is discarded.
            var recentlyRead = TryGetRecentRead(canonicalId, out var sinceLastRead);
            var cachedResult = await characteristic.ReadValueAsync(BluetoothCacheMode.Cached);
            int? cachedLevel = null;
            if (cachedResult.Status == GattCommunicationStatus.Success && cachedResult.Value != null)
                cachedLevel = ParseBatteryLevel(cachedResult.Value);

            // The cached value is used only when both conditions hold. The decision text exists
            // just for the log line.
            var useCached = recentlyRead && cachedLevel.HasValue;
            string decision;
            if (!recentlyRead)
                decision = StringTable.GetCachedString12522();
            else if (!cachedLevel.HasValue)
                decision = StringTable.GetCachedString12523();
            else
                decision = StringTable.GetCachedString12524();

            // Age is logged as -1 when there was no recent read.
            var ageMs = recentlyRead ? (long)sinceLastRead.TotalMilliseconds : -1L;
            Logger.Info($"{StringTable.GetCachedString12525()}{uncachedResult.Status}{StringTable.GetCachedString12517()}{(uncachedLevel.HasValue ? uncachedLevel.Value.ToString() : StringTable.StringAt677())}{StringTable.GetCachedString12526()}{cachedResult.Status}{StringTable.GetCachedString12527()}{(cachedLevel.HasValue ? cachedLevel.Value.ToString() : StringTable.StringAt677())}{StringTable.GetCachedString12528()}{recentlyRead}{StringTable.GetCachedString12529()}{ageMs}{StringTable.GetCachedString12530()}{(long)_cacheLifetime.TotalMilliseconds}{StringTable.GetCachedString12531()}{useCached}{StringTable.mC()}{decision}{StringTable.GetCachedString12518()}{name}{StringTable.GetCachedString12519()}{canonicalId}{StringTable.aJd()}");

            // A rejected or missing cached value leaves fallback null, so only the probe can still
            // supply a level.
            BatteryReading? fallback = !useCached || !cachedLevel.HasValue
                ? null
                : new BatteryReading(cachedLevel.Value, true, StringTable.GetCachedString12532());
            return await ResolveReadingAsync(info, rawDeviceId, name, canonicalId, fallback, path, ct);
        }

        /// <summary>
        /// Stamps the current time for a canonical id. Empty ids are ignored, so they never get a
        /// cache window.
        /// </summary>
        private void MarkRead(string canonicalId)
        {
            if (string.IsNullOrEmpty(canonicalId))
                return;

            _lastReadAt[canonicalId] = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Reports whether the last successful uncached read is at most two minutes old, with its
        /// age. The age is TimeSpan.MaxValue when no time is recorded.
        /// </summary>
        private bool TryGetRecentRead(string canonicalId, out TimeSpan age)
        {
            age = TimeSpan.MaxValue;
            if (string.IsNullOrEmpty(canonicalId))
                return false;

            if (!_lastReadAt.TryGetValue(canonicalId, out var readAt))
                return false;

            age = DateTimeOffset.UtcNow - readAt;
            if (age <= _cacheLifetime)
                return true;

            // Expired stamps are removed when they are checked, so the dictionary keeps only
            // entries that were still in the window when last seen.
            _lastReadAt.TryRemove(canonicalId, out _);
            return false;
        }

        /// <summary>
        /// Reads the first byte of the value as a percentage. Extra bytes are ignored, and empty
        /// buffers, read errors and values above 100 give null.
        /// </summary>
        private static int? ParseBatteryLevel(IBuffer buffer)
        {
            try
            {
                if (buffer == null || buffer.Length == 0)
                    return null;

                using (var reader = DataReader.FromBuffer(buffer))
                {
                    var length = (int)reader.UnconsumedBufferLength;
                    if (length <= 0)
                        return null;

                    var bytes = new byte[length];
                    reader.ReadBytes(bytes);
                    if (bytes.Length == 0)
                        return null;

                    // Example: first byte 0x64 gives 100, and 0xC8 gives 200, which is out of
                    // range and returns null.
                    int level = bytes[0];
                    if (level >= 0 && level <= 100)
                        return level;
                }
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
            }

            return null;
        }

        /// <summary>
        /// Handles notifications from subscribed characteristics. Being async void, it catches
        /// every exception itself, because none can be returned to the event source.
        /// </summary>
        private async void OnBatteryValueChanged(GattCharacteristic characteristic, GattValueChangedEventArgs args)
        {
            try
            {
                // The owning connection is found again through the raw id of the characteristic's
                // device. A notification for an id no longer in the cache is ignored.
                var rawDeviceId = characteristic.Service.Device.DeviceInformation?.Id;
                if (string.IsNullOrEmpty(rawDeviceId) || !_cachedConnections.TryGetValue(rawDeviceId, out var connection))
                    return;

                // A device claimed after subscribing gets no further updates.
                if (_registry?.Contains(connection.CanonicalDeviceId) ?? false)
                    return;

                var level = ParseBatteryLevel(args.CharacteristicValue);
                if (!level.HasValue)
                    return;

                var deviceName = connection.Device.Name;
                var statusText = connection.Device.ConnectionStatus.ToString();
                // Each valid notification keeps the subscription from being counted as idle by
                // ReportValueAsync and ConnectDeviceAsync.
                connection.Touch();

                // No enumeration info is available here, so null is passed to the probe.
                // CancellationToken.None means the probe cannot be stopped by the provider's
                // token.
                var reading = await ResolveReadingAsync(null, rawDeviceId, deviceName, connection.CanonicalDeviceId,
                    new BatteryReading(level.Value, false, StringTable.GetCachedString12503()),
                    StringTable.GetCachedString12504(), CancellationToken.None);

                // After the await, the connection may have been disposed, replaced or claimed. The
                // level is reported only if this same connection object is still cached and
                // unclaimed.
                if (!_cachedConnections.TryGetValue(rawDeviceId, out var current)
                    || !ReferenceEquals(connection, current)
                    || (_registry?.Contains(connection.CanonicalDeviceId) ?? false))
                {
                    return;
                }

                if (reading.HasValue)
                {
                    // The context is resolved at report time through GetBatteryContext. If it is
                    // missing, the exception thrown there is logged by the catch below.
                    GetBatteryContext().UpsertDevice(deviceName, connection.CanonicalDeviceId, reading.Value.Level, statusText,
                        DeviceSource.Ble, false, false, false, false, reading.Value.IsFromCache, null);
                }
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Error(StringTable.GetCachedString12505() + ex.Message);
            }
            catch (PauseBlockedException)
            {
            }
        }

        /// <summary>
        /// 设备断开时释放缓存，并在后台以指数退避（5 秒起，最长 5 分钟）检查设备是否重新连上。
        /// </summary>
        private void OnConnectionStatusChanged(BluetoothLEDevice bleDevice, object args)
        {
            // Acts only on a change to Disconnected while enumeration is enabled, so events after
            // Reset are ignored.
            if (!_bleEnumerationEnabled)
                return;

            if (bleDevice.ConnectionStatus != BluetoothConnectionStatus.Disconnected)
                return;

            // Uses the cached connection's canonical id for the registry check, and falls back to
            // the raw id when nothing is cached.
            var rawDeviceId = bleDevice.DeviceInformation?.Id;
            var canonicalId = !string.IsNullOrEmpty(rawDeviceId) && _cachedConnections.TryGetValue(rawDeviceId, out var connection)
                ? connection.CanonicalDeviceId
                : rawDeviceId;
            if (_registry?.Contains(canonicalId) ?? false)
                return;

            // The address is copied before cleanup, because the cleanup disposes the device object
            // this handler received.
            var bluetoothAddress = bleDevice.BluetoothAddress;
            // Dropping the cache also removes this handler from the device, so further status
            // events from this object stop.
            if (!string.IsNullOrEmpty(rawDeviceId))
                TryCleanupDisconnectedCache(rawDeviceId, StringTable.bll());

            // The polling runs in the background and only watches for the device to connect again;
            // it does not subscribe again itself. Delays double from 5 s: 5, 10, 20, 40, 80, 160,
            // then 300 s for every later attempt.
            Task.Run(async () =>
            {
                var delay = TimeSpan.FromSeconds(5);
                // A change in the monitor's pause version after this point ends the loop, so
                // polling does not continue across a pause cycle.
                var pauseVersion = _idleMonitor == null ? 0L : _idleMonitor.PauseVersion;
                while (true)
                {
                    try
                    {
                        await Task.Delay(delay, _cancellationToken);
                        // The loop also stops after Reset, after cancellation of the stored token,
                        // when the device becomes claimed, or when the idle monitor refuses to
                        // proceed.
                        if (!_bleEnumerationEnabled
                            || _cancellationToken.IsCancellationRequested
                            || (_registry?.Contains(canonicalId) ?? false)
                            || (_idleMonitor?.PauseVersion ?? 0L) != pauseVersion
                            || _idleMonitor?.CanProceed(StringTable.cap()) == false)
                        {
                            return;
                        }

                        // The device is looked up by address under the monitor's pause policy. The
                        // loop ends as soon as the device reports Connected.
                        using (PauseGate.ApplyPolicy(_idleMonitor))
                        {
                            PauseGate.ThrowIfDisallowed();
                            // Each probe opens a new device object and disposes it at the end of
                            // the block.
                            using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);
                            if (device != null && device.ConnectionStatus == BluetoothConnectionStatus.Connected)
                                return;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch
                    {
                    }

                    // Failed lookups are swallowed by the catch-all above, including pause blocks,
                    // and the loop waits longer each time, up to five minutes.
                    var maxDelay = TimeSpan.FromMinutes(5);
                    delay = TimeSpan.FromMilliseconds(Math.Min(maxDelay.TotalMilliseconds, delay.TotalMilliseconds * 2));
                }
            });
        }

        /// <summary>
        /// Resolves the BatteryMonitor from the application's services and uses it as the provider
        /// context. It throws if the service is not registered.
        /// </summary>
        private IBatteryProviderContext GetBatteryContext()
        {
            var monitor = EasyBluetooth.App.Current.Services.GetService(typeof(BatteryMonitor)) as BatteryMonitor;
            if (monitor == null)
                throw new InvalidOperationException(StringTable.blM());

            return monitor;
        }

        /// <summary>
        /// Reset has already disposed the cached connections. The loop below releases any that were
        /// added after it ran, then the cache is emptied.
        /// </summary>
        public void Dispose()
        {
            Reset();
            if (_registry != null)
                _registry.Changed -= OnRegistryChanged;

            // Each disposal is wrapped separately so that one failure does not stop the rest from
            // being released.
            foreach (var entry in _cachedConnections)
            {
                try
                {
                    entry.Value.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
            }
            _cachedConnections.Clear();
        }

        /// <summary>
        /// Disables enumeration and drops all provider state: subscriptions, the device list,
        /// disable entries and last-read times. The registry subscription and the stored token stay
        /// in place.
        /// </summary>
        public void Reset()
        {
            // Cleared first so background reconnect loops and status handlers stop acting while
            // the cache is emptied.
            _bleEnumerationEnabled = false;
            foreach (var key in _cachedConnections.Keys)
            {
                TryCleanupDisconnectedCache(key, StringTable.blm());
            }
            // The list is cleared in place rather than replaced, so ReportValueAsync sees nothing
            // until the next StartScanAsync.
            _bleDevices.Clear();
            _debouncedDisconnects.Clear();
            _lastReadAt.Clear();
        }

        /// <summary>
        /// One battery result: the 0 to 100 level, whether it came from the system cache, and a
        /// source label for logging.
        /// </summary>
        private readonly struct BatteryReading
        {
            public BatteryReading(int level, bool isFromCache, string source)
            {
                Level = level;
                IsFromCache = isFromCache;
                Source = source;
            }

            public int Level { get; }

            public bool IsFromCache { get; }

            public string Source { get; }
        }

        /// <summary>
        /// A live subscription for one device. It owns the device, service and characteristic
        /// handles and its two event hookups, and records the time of last activity.
        /// </summary>
        private sealed class DeviceConnection : IDisposable
        {
            private readonly BluetoothBatteryProvider2 _owner;
            /// <summary>
            /// UTC ticks of the last activity. It is accessed through Interlocked because
            /// notifications and scan passes use it from different threads.
            /// </summary>
            private long _lastActivityTicks;

            public DeviceConnection(
                BluetoothLEDevice device,
                GattDeviceService service,
                GattCharacteristic characteristic,
                BluetoothBatteryProvider2 owner,
                string canonicalDeviceId)
            {
                Device = device;
                Service = service;
                Characteristic = characteristic;
                _owner = owner;
                CanonicalDeviceId = canonicalDeviceId;
                // A new connection starts as active, so it is not idle for its first three
                // minutes.
                _lastActivityTicks = DateTimeOffset.UtcNow.UtcTicks;
            }

            public BluetoothLEDevice Device { get; }

            public GattDeviceService Service { get; }

            public GattCharacteristic Characteristic { get; }

            public string CanonicalDeviceId { get; }

            /// <summary>
            /// Records activity now. It is called after a successful initial read and on each valid
            /// notification.
            /// </summary>
            public void Touch()
            {
                Interlocked.Exchange(ref _lastActivityTicks, DateTimeOffset.UtcNow.UtcTicks);
            }

            /// <summary>
            /// Example with a three-minute threshold: last activity 180 s ago is not idle, because
            /// the comparison is strict, while 181 s ago is idle.
            /// </summary>
            public bool IsIdle(TimeSpan threshold)
            {
                var ticks = Interlocked.Read(ref _lastActivityTicks);
                var idle = DateTimeOffset.UtcNow - new DateTimeOffset(ticks, TimeSpan.Zero);
                return idle > threshold;
            }

            /// <summary>
            /// Removes both event handlers before releasing the handles, so no handler runs against
            /// a disposed device. Each step is guarded, so a failure in one does not skip the rest.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    Characteristic.ValueChanged -= _owner.OnBatteryValueChanged;
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
                try
                {
                    Device.ConnectionStatusChanged -= _owner.OnConnectionStatusChanged;
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
                try
                {
                    Service.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
                try
                {
                    Device.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
            }
        }
    }
}
