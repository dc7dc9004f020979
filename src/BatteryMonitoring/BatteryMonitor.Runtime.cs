using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BatteryProviders;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using EasyBluetooth.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Windows.Devices.Radios;

namespace BatteryMonitoring;

/// <summary>
/// The running part of the monitor: the loops Start() launches, the passes that run every
/// enabled provider's StartScanAsync (status) and ReportValueAsync (battery), and the members
/// the providers and the windows call.
/// </summary>
public sealed partial class BatteryMonitor
{
    /// <summary>
    /// Passed to ReportValueAsync: one number per battery pass, so providers can tell which
    /// devices they already read in it (NotifyBatteryLevel / GetDeviceIdsByState).
    /// </summary>
    private int batteryRound;
    private DateTimeOffset lastStatusRefresh = DateTimeOffset.MinValue;
    private DateTimeOffset lastBatteryRefresh = DateTimeOffset.MinValue;
    private readonly ConcurrentDictionary<DeviceSource, IReadOnlySet<string>> sourcePresence = new();

    #region Provider context

    public void UpdateDeviceStatus(string oldDeviceId, string newDeviceId, DeviceSource source, string? displayName)
    {
        MigrateDeviceIdentity(oldDeviceId, newDeviceId, source, displayName);
    }

    public Task RefreshSourceAsync(DeviceSource source, IReadOnlySet<string> deviceIds) => SyncSourcePresenceAsync(source, deviceIds);

    public Task RefreshDevicesAsync(IReadOnlySet<string> classicPresentIds) => SyncClassicPresenceAsync(classicPresentIds);

    public Task NotifyDevicesAsync(IReadOnlySet<string> bleIds) => SyncBlePresenceAsync(bleIds);

    #endregion

    #region Called by the windows and services

    public Task ForceRefreshNow(string reason) => RunStatusRefreshAsync(shutdownSource.Token, reason);

    /// <summary>
    /// A battery read the user asked for: the window's read flags are cleared first, so every
    /// device shows as being read again.
    /// </summary>
    public async Task RefreshBatteryOnlyNow(string reason)
    {
        await ResetBatteryReadFlagsAsync();
        await RunBatteryRefreshAsync(shutdownSource.Token, reason);
    }

    public Task RefreshAllAsync(string reason) => RunGatedAsync(true, true, reason, shutdownSource.Token);

    public void ClearAllDevices() => _ = ClearDevicesAsync();

    public void OnRefreshIntervalChanged() => SignalAllLoops();

    public void EmitImmediate() => ApplyIdlePollingSettings();

    /// <summary>
    /// A device's hardware changed (e.g. an audio endpoint of that VID/PID came or went): after
    /// ProbeDelay it is read again through the read queue; a newer change of the same VID/PID
    /// restarts the delay, so a burst of notifications gives one read.
    /// </summary>
    public void InvalidateDevice(string reason, string vidPid)
    {
        CancellationTokenSource cancellation;
        lock (removalLock)
        {
            if (shutdownSource.IsCancellationRequested || disposed != 0) return;
            if (cancelsByKey.TryGetValue(vidPid, out var existing))
                existing.Cancel();
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdownSource.Token);
            cancelsByKey[vidPid] = cancellation;
        }
        Logger.Info($"[BatteryMonitor] invalidate {vidPid}: {reason}");
        _ = DelayedProbeAsync(cancellation, vidPid, idlePolicy.PauseVersion, reason);
    }

    /// <summary>
    /// The monitor's device list as the Unified API shapes it, hidden devices left out.
    /// </summary>
    public IReadOnlyList<UnifiedApiDeviceSnapshot> GetDeviceSnapshots()
    {
        return deviceStates.Values
            .Where(IsVisibleEntry)
            .Select(entry => entry.ToSnapshot(GetExplicitTrayDeviceAlias(entry), GetTrayDeviceIconKey(entry), IsSelectedTrayDevice(entry)))
            .ToList();
    }

    #endregion

    #region Loops

    private void StartWatchers(CancellationToken cancellationToken)
    {
        _ = WatchBluetoothRadiosAsync(cancellationToken);
    }

    private Task RunMonitorLoopAsync() => IntervalTimerLoopAsync();

    private Task RunScanLoopAsync() => ScanLoopAsync();

    /// <summary>
    /// Battery loop: reads every provider once per battery interval; a wake signal restarts the
    /// interval, as in ScanLoopAsync.
    /// </summary>
    private async Task RunPeriodicCheckAsync()
    {
        try
        {
            DateTimeOffset deadline = DateTimeOffset.UtcNow.Add(GetBatteryRefreshInterval());
            while (!shutdownSource.IsCancellationRequested)
            {
                if (await WaitUntilAsync(deadline, batterySemaphore, shutdownSource.Token))
                {
                    deadline = DateTimeOffset.UtcNow.Add(GetBatteryRefreshInterval());
                    continue;
                }
                await RunBatteryRefreshAsync(shutdownSource.Token, "battery-interval");
                deadline = GetNextDeadline(deadline, GetBatteryRefreshInterval());
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private Task PeriodicRecoveryCheckAsync(string reason) => RunGatedAsync(true, true, reason, shutdownSource.Token);

    private Task RequestRefreshAsync(string reason) => RunGatedAsync(true, true, reason, shutdownSource.Token);

    /// <summary>
    /// Forced kinds always run; the others run when their interval has passed since their last
    /// pass.
    /// </summary>
    private Task RunRefreshingAsync(bool refreshStatus, bool refreshBattery, string reason, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        var statusDue = refreshStatus || now - lastStatusRefresh >= GetDeviceRefreshInterval();
        var batteryDue = refreshBattery || now - lastBatteryRefresh >= GetBatteryRefreshInterval();
        return RunGatedAsync(statusDue, batteryDue, reason, cancellationToken);
    }

    /// <summary>
    /// The device state lives in the window's view model (and the identity store, which saves
    /// itself), so saving waits until the window has applied the updates queued so far.
    /// </summary>
    private Task SaveStateAsync() => WaitForDispatcherAsync();

    private Task WaitForIdleAsync() => WaitForDispatcherAsync();

    #endregion

    #region Provider passes

    /// <summary>
    /// Status pass: every runnable provider lists its devices (StartScanAsync).
    /// </summary>
    private async Task UpdateDeviceAsync(CancellationToken cancellationToken, string reason)
    {
        lastStatusRefresh = DateTimeOffset.UtcNow;
        connectionMode = ConnectionMode.Scanning;
        try
        {
            foreach (var provider in await GetRunnableProvidersAsync(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                MarkStatusPlugin(provider);
                try
                {
                    await provider.StartScanAsync(this, cancellationToken);
                }
                catch (OperationCanceledException ex) when (ex is not PauseBlockedException && !cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Warn($"[BatteryMonitor] {provider.Name} scan failed ({reason}): {ex.Message}");
                }
                SyncIdentityChanges(reason);
            }
        }
        finally
        {
            connectionMode = ConnectionMode.Idle;
        }
    }

    /// <summary>
    /// Battery pass: every runnable provider reports its levels (ReportValueAsync) under a new
    /// round number.
    /// </summary>
    private async Task ReadAllBatteriesAsync(CancellationToken cancellationToken, string reason)
    {
        lastBatteryRefresh = DateTimeOffset.UtcNow;
        var round = Interlocked.Increment(ref batteryRound);
        foreach (var provider in await GetRunnableProvidersAsync(cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            MarkStatusPlugin(provider);
            await ReadProviderAsync(provider, reason, round, cancellationToken);
        }
    }

    /// <summary>
    /// Reads one provider, by plugin id or provider name.
    /// </summary>
    private Task ReadBatteryAsync(string providerId, string deviceId, long generation)
    {
        var provider = FindProvider(providerId);
        return provider is null ? Task.CompletedTask : ReadProviderAsync(provider, deviceId, (int)generation, shutdownSource.Token);
    }

    /// <summary>
    /// A single refresh requested for one plugin's device; dropped if an idle pause happened since
    /// it was requested. Frees its slot in cancelsByKey unless a newer request took it.
    /// </summary>
    private async Task ReadOnePluginAsync(string deviceName, string pluginKey, CancellationTokenSource cancellation, long pauseVersion)
    {
        try
        {
            var provider = FindProvider(pluginKey);
            if (provider is null || idlePolicy.IsPaused || idlePolicy.PauseVersion != pauseVersion)
                return;
            MarkStatusPlugin(provider);
            await ReadProviderAsync(provider, deviceName, Interlocked.Increment(ref batteryRound), cancellation.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (removalLock)
            {
                if (cancelsByKey.TryGetValue(pluginKey, out var current) && ReferenceEquals(current, cancellation))
                    cancelsByKey.Remove(pluginKey);
            }
            cancellation.Dispose();
        }
    }

    private async Task ReadProviderAsync(IBatteryProvider provider, string deviceId, int value, CancellationToken cancellationToken)
    {
        try
        {
            if (provider is IContextualBatteryProvider contextual && deviceStates.ContainsKey(deviceId))
                await contextual.GetBatteryAsync(this, value, deviceId, cancellationToken);
            else
                await provider.ReportValueAsync(this, value, cancellationToken);
        }
        catch (OperationCanceledException ex) when (ex is not PauseBlockedException && !cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn($"[BatteryMonitor] {provider.Name} read failed ({deviceId}): {ex.Message}");
        }
        SyncIdentityChanges(deviceId);
    }

    /// <summary>
    /// A snapshot of the providers in run order; those reading through system Bluetooth are left
    /// out while every known Bluetooth radio is off.
    /// </summary>
    private async Task<List<IBatteryProvider>> GetRunnableProvidersAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await disposeSemaphore.WaitAsync(cancellationToken);
        try
        {
            bool bluetoothOn;
            lock (ioLock)
            {
                bluetoothOn = radios.Count == 0 || radios.Any(DelegateCache.Instance.IsRadioOn);
            }
            return GetProviderBluetoothFirst().Where(provider => bluetoothOn || !RequiresSystemBluetooth(provider)).ToList();
        }
        finally
        {
            disposeSemaphore.Release();
        }
    }

    private IBatteryProvider? FindProvider(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
            return null;
        if (providersById.TryGetValue(providerId, out var provider))
            return provider;
        return batteryProviders.FirstOrDefault(value => string.Equals(value.Name, providerId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The plugin whose provider is running is the first candidate owner of the sources it
    /// reports (TryGetPluginIdForSource).
    /// </summary>
    private void MarkStatusPlugin(IBatteryProvider provider)
    {
        if (TryGetPlugin(provider, out var plugin))
            lastStatus = plugin.Metadata.Id;
    }

    #endregion

    #region Read queue

    /// <summary>
    /// Caller holds removalLock. A newer schedule for the same provider replaces the older one.
    /// </summary>
    private void ScheduleDelayedRead(string deviceId, string pluginId, TimeSpan delay)
    {
        if (cancelsByDevice.TryGetValue(pluginId, out var existing))
            existing.Cancel();
        var context = new DelayedUpdateContext
        {
            Interval = delay,
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdownSource.Token),
            Owner = this,
            ProviderId = pluginId,
            PauseVersionAtStart = idlePolicy.PauseVersion,
            DeviceId = deviceId
        };
        cancelsByDevice[pluginId] = context.Cancellation;
        _ = Task.Run(context.RunAsync);
    }

    private void CancelSingleDeviceFastRead(string deviceId)
    {
        lock (removalLock)
        {
            if (cancelsByDevice.Remove(deviceId, out var pending))
                pending.Cancel();
        }
    }

    #endregion

    #region Device state

    private bool IsOwnedBySource(string deviceId, DeviceSource source) => IsSnapshotMapCompatible(deviceId, source);

    /// <summary>
    /// A source's devices may still be shown while at least one plugin of that source is enabled;
    /// sources without a plugin (the built-in Bluetooth ones) always may.
    /// </summary>
    private bool IsPluginAllowed(string deviceId, DeviceSource source)
    {
        if (!IsSnapshotMapCompatible(deviceId, source))
            return false;
        var owners = plugins.Where(plugin => TryGetPluginSource(plugin.Metadata.Id, out var pluginSource) && pluginSource == source).ToList();
        return owners.Count == 0 || owners.Any(plugin => plugin.IsEnabled);
    }

    /// <summary>
    /// Moves the monitor's own state of a device to its new id.
    /// </summary>
    private void OnDeviceAdded(string oldDeviceId, string newDeviceId, DeviceSource source)
    {
        MigrateDeviceEntry(oldDeviceId, newDeviceId, source);
        if (pauseLevels.TryRemove(oldDeviceId, out var level))
            pauseLevels.TryAdd(newDeviceId, level);
    }

    private void ForgetDevice(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return;
        CancelSingleDeviceFastRead(deviceId);
        RemoveDeviceEntry(deviceId);
        pauseLevels.TryRemove(deviceId, out _);
        pendingBatteries.TryRemove(deviceId, out _);
    }

    /// <summary>
    /// A name that is blank or only a Bluetooth address: Windows has not resolved the device.
    /// </summary>
    private static bool IsUnresolvedAddress(string name) => string.IsNullOrWhiteSpace(name) || DeviceIdentity.LooksLikeMacPlaceholder(name);

    /// <summary>
    /// Records which devices of a source are present; the monitor's entries of that source that
    /// are not are dropped.
    /// </summary>
    private void RecordSourcePresence(DeviceSource source, IReadOnlySet<string> ids)
    {
        sourcePresence[source] = ids;
        PruneEntries(source, ids);
    }

    private void ApplySourcePresence(MainWindowViewModel viewModel, DeviceSource source)
    {
        viewModel.SyncSourcePresence(source, sourcePresence.TryGetValue(source, out var ids) ? ids : new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Takes a disabled plugin's source off the monitor's and the window's lists.
    /// </summary>
    private Task ClearSourceAsync(DeviceSource source)
    {
        RemoveEntriesBySource(source);
        return UpdateViewModelAsync(viewModel => RemoveDevicesBySource(viewModel, source));
    }

    private void NotifySourceCleared(DeviceSource source)
    {
        RecordSourcePresence(source, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        _ = SyncSourcePresenceAsync(source);
    }

    #endregion

    #region Closures and helpers of the partial files

    private sealed partial class ProviderEntryHolder
    {
        public KeyValuePair<string, IBatteryProvider> Provider;
    }

    private sealed class DeviceTaskContext
    {
        public BatteryMonitor monitor = null!;
        public CancellationToken cancellationToken;
        public string deviceId = null!;

        internal Task StartStatusRefresh() => monitor.UpdateDeviceAsync(cancellationToken, deviceId);

        internal Task StartBatteryRefresh() => monitor.ReadAllBatteriesAsync(cancellationToken, deviceId);
    }

    private sealed class ClearEntriesContext
    {
        public DeviceSource[] sources = null!;
        public MainWindowViewModel? viewModel;
        public TaskCompletionSource<bool> completion = null!;

        internal void ClearEntries()
        {
            try
            {
                viewModel!.ClearBluetoothDeviceEntries(sources);
            }
            finally
            {
                completion.TrySetResult(true);
            }
        }
    }

    /// <summary>
    /// A left/right/case report on its way to the window; ApplyUpdate runs on the UI thread and
    /// drops the report if the device's ownership changed since it was queued.
    /// </summary>
    private sealed class BatteryContext
    {
        public BatteryMonitor monitor = null!;
        public string deviceId = null!;
        public DeviceSource source;
        public string deviceName = null!;
        public int leftBattery;
        public int rightBattery;
        public int caseBattery;
        public string connectionStatus = null!;
        public bool isCharging;
        public long version;
        public MainWindowViewModel? viewModel;

        internal void ApplyUpdate()
        {
            if (viewModel == null || monitor.bluetoothOwnership.GetMaxRevision(deviceId) != version)
                return;
            if (source == DeviceSource.AirPods)
                viewModel.UpdateAirPodsBattery(deviceName, deviceId, leftBattery, rightBattery, caseBattery, connectionStatus, isCharging);
            else
                viewModel.UpdateMultiBatteryDevice(deviceName, deviceId, source, leftBattery, rightBattery, caseBattery, connectionStatus, isCharging);
        }
    }

    /// <summary>
    /// One single-level sample for deviceStates (ApplyStickyUpdate); a sample that carries no
    /// level keeps the stored one when preserveBattery is set. Entries carry the hashed id, as
    /// MigrateDeviceEntry gives them.
    /// </summary>
    private sealed class SnapshotBuilder
    {
        public string id = null!;
        public string name = null!;
        public DeviceSource source;
        public bool isCharging;
        public bool isSleeping;
        public bool isBatteryUnsupported;
        public bool preserveBattery;
        public string key = null!;
        public string userConfigKey = null!;
        public string status = null!;
        public int? battery;
        public DateTimeOffset? batteryLastUpdatedUtc;

        internal DeviceEntry ToDeviceEntry(string entryKey)
            => DeviceEntry.Create(entryKey, userConfigKey, HashDeviceId(id), name, source, ResolveConnectionLabel(status, false, battery), status, battery, isCharging, isSleeping, isBatteryUnsupported, batteryLastUpdatedUtc, null, null, null);

        internal DeviceEntry MergeWith(string entryKey, DeviceEntry existing)
        {
            var level = preserveBattery && !battery.HasValue ? existing.Battery : battery;
            return existing.Update(userConfigKey, HashDeviceId(id), name, source, ResolveConnectionLabel(status, false, level), status, level, isCharging, isSleeping, isBatteryUnsupported, batteryLastUpdatedUtc, existing.LeftBattery, existing.RightBattery, existing.CaseBattery);
        }
    }

    /// <summary>
    /// One left/right/case report for deviceStates (UpsertBatteryEntry).
    /// </summary>
    private sealed class BatteryMergeBuilder
    {
        public string id = null!;
        public string name = null!;
        public DeviceSource source;
        public bool isCharging;
        public int leftOffset;
        public int rightOffset;
        public int caseOffset;
        public string key = null!;
        public string userConfigKey = null!;
        public string status = null!;
        public int? leftBattery;
        public int? rightBattery;
        public int? caseBattery;
        public int? battery;
        public DateTimeOffset? batteryLastUpdatedUtc;

        internal DeviceEntry ToDeviceEntry(string entryKey)
            => DeviceEntry.Create(entryKey, userConfigKey, HashDeviceId(id), name, source, ResolveConnectionLabel(status, false, battery), status, battery, isCharging, false, false, batteryLastUpdatedUtc, leftBattery, rightBattery, caseBattery);

        internal DeviceEntry MergeWith(string entryKey, DeviceEntry existing)
            => existing.Update(userConfigKey, HashDeviceId(id), name, source, ResolveConnectionLabel(status, false, battery), status, battery, isCharging, false, false, batteryLastUpdatedUtc, leftBattery, rightBattery, caseBattery);
    }

    /// <summary>
    /// Orders items into five groups: those matching the first predicate, then the second, third
    /// and fourth (each item in its first matching group), then the rest; order within a group is
    /// kept.
    /// </summary>
    private static class PredicateSorter
    {
        internal static IEnumerable<T> ApplyFivePriorities<T>(IEnumerable<T> items, Func<T, bool> first, Func<T, bool> second, Func<T, bool> third, Func<T, bool> fourth)
        {
            var predicates = new[] { first, second, third, fourth };
            return items.ToList().OrderBy(item =>
            {
                var index = Array.FindIndex(predicates, predicate => predicate(item));
                return index < 0 ? predicates.Length : index;
            });
        }
    }

    /// <summary>
    /// The static lambdas of the provider ordering and the radio check. Built-in providers are
    /// grouped by kind (Xbox, BLE GATT, AirPods, per-device providers); the sort keys keep the
    /// grouped order. The "Second" members serve GetProvider().
    /// </summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();

        internal bool IsXboxProvider(IBatteryProvider provider) => provider is XboxBatteryProvider;
        internal bool IsBleGattProvider(IBatteryProvider provider) => provider is BluetoothBatteryProvider2;
        internal bool IsAirPodsProvider(IBatteryProvider provider) => provider is BluetoothBatteryProvider;
        internal bool IsContextualProvider(IBatteryProvider provider) => provider is IContextualBatteryProvider;
        internal int KeepGroupedOrder(IBatteryProvider provider) => 0;

        internal bool IsXboxProviderSecond(IBatteryProvider provider) => IsXboxProvider(provider);
        internal bool IsBleGattProviderSecond(IBatteryProvider provider) => IsBleGattProvider(provider);
        internal bool IsAirPodsProviderSecond(IBatteryProvider provider) => IsAirPodsProvider(provider);
        internal bool IsContextualProviderSecond(IBatteryProvider provider) => IsContextualProvider(provider);
        internal int KeepGroupedOrderSecond(IBatteryProvider provider) => 0;

        internal bool IsRadioOn(Radio radio) => radio.State == RadioState.On;
    }

    #endregion
}
