/*
 * Nested helper classes hold the state for deferred work: delayed reads per provider, presence
 * syncs and resets run on the UI dispatcher, device retirement and identity migration, and battery
 * updates. A battery update enters through BatteryUpdateContext.Apply, which applies promotions,
 * drops unresolved cached entries, classifies the sample, and commits it to the monitor behind the
 * device registry's revision check. It then hands a BatteryUpdateDispatch to the UI thread, which
 * re-checks ownership and revision before calling the view model. Delayed reads and probes share
 * removalLock with per-provider cancellation maps, and fire only if their token source is still
 * registered and the idle policy's pause version is unchanged. ScanLoopAsync drives periodic
 * status refreshes until shutdown.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using EasyBluetooth.ViewModels;
using Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using UsbCapture;

namespace BatteryMonitoring;

/// <summary>
/// 蓝牙电量轮询服务 - 实现 IBatteryProviderContext 供策略调用
/// </summary>
public sealed partial class BatteryMonitor : IBatteryProviderContext, IDisposable
{
    private sealed partial class ProviderEntryHolder
    {
        /// <summary>
        /// Compares the plugin's metadata id with the provider key, ignoring case.
        /// </summary>
        internal bool Matches(PluginBase plugin)
        {
            return string.Equals(plugin.Metadata.Id, Provider.Key, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Carries everything one delayed read needs, so RunAsync can run as a plain method. RunAsync
    /// owns Cancellation and disposes it on every exit path, so the scheduler must not reuse that
    /// token source afterwards.
    /// </summary>
    private sealed class DelayedUpdateContext
    {
        public TimeSpan Interval;
        public CancellationTokenSource Cancellation = null!;
        public BatteryMonitor Owner = null!;
        public string ProviderId = null!;
        /// <summary>
        /// Snapshot of idlePolicy.PauseVersion taken when the read was scheduled. RunAsync compares
        /// it against the current version to detect a pause that happened during the delay.
        /// </summary>
        public long PauseVersionAtStart;
        public string DeviceId = null!;

        internal async Task RunAsync()
        {
            try
            {
                await Task.Delay(Interval, Cancellation.Token).ConfigureAwait(false);
                // Only the token source still registered for this provider may fire. If a newer
                // schedule replaced the map entry, ReferenceEquals fails and this run exits
                // without removing the newer entry.
                lock (Owner.removalLock)
                {
                    if (!Owner.cancelsByDevice.TryGetValue(ProviderId, out var current) || !ReferenceEquals(current, Cancellation))
                    {
                        return;
                    }
                    Owner.cancelsByDevice.Remove(ProviderId);
                }
                // The read is queued outside the lock. If PauseVersion moved from 3 to 4 during
                // the delay, the read is skipped even when the policy is no longer paused.
                if (!Owner.idlePolicy.IsPaused && Owner.idlePolicy.PauseVersion == PauseVersionAtStart)
                {
                    Owner.QueueDeviceRead(DeviceId, ProviderId);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Failures other than cancellation are logged with provider, device, exception
                // type and message, not rethrown.
                Logger.Warn($"{StringTable.GetString13583()}{ProviderId}{StringTable.GetString8962()}{DeviceId}{StringTable.GetString3313()}{ex.GetType().Name}{StringTable.GetString1611()}{ex.Message}");
            }
            finally
            {
                // Also runs after the early return for a superseded schedule, so every token
                // source handed to this context is disposed.
                Cancellation.Dispose();
            }
        }
    }

    private sealed class ReadBatteryRequest
    {
        public BatteryMonitor Owner = null!;
        public string ProviderId = null!;
        public string DeviceId = null!;
        /// <summary>
        /// Passed through unchanged to ReadBatteryAsync together with the provider and device ids.
        /// </summary>
        public long Generation;

        internal Task ReadAsync()
        {
            return Owner.ReadBatteryAsync(ProviderId, DeviceId, Generation);
        }
    }

    private sealed class CompletionSignal
    {
        public TaskCompletionSource<bool> Completion = null!;

        /// <summary>
        /// Completes the awaited task with true. TrySetResult has no effect if the task is already
        /// completed.
        /// </summary>
        internal void Signal()
        {
            try
            {
                Completion.TrySetResult(true);
            }
            catch
            {
                Completion.TrySetResult(true);
            }
        }
    }

    /// <summary>
    /// Runs the view model's flag reset and sets Completion in finally, so an awaiting caller
    /// resumes even if the reset throws.
    /// </summary>
    private sealed class ResetContext
    {
        public MainWindowViewModel ViewModel = null!;
        public TaskCompletionSource<bool> Completion = null!;

        internal void ExecuteReset()
        {
            try
            {
                ViewModel.ResetBatteryReadFlags();
            }
            finally
            {
                Completion.TrySetResult(true);
            }
        }
    }

    private sealed class FixedValueProvider
    {
        public int Value;

        /// <summary>
        /// Returns Value for any key and ignores fallback, so a fixed number fits wherever a
        /// key-and-fallback lookup is expected.
        /// </summary>
        internal int GetValue(string key, int fallback)
        {
            return Value;
        }
    }

    /// <summary>
    /// Like BlePresenceSync and SourcePresenceArgs, passes a set of present ids to the view model
    /// and sets Completion in finally, so awaiters never hang on a failed sync.
    /// </summary>
    private sealed class ClassicPresenceArgs
    {
        public IReadOnlySet<string> ClassicPresentIds = null!;
        public MainWindowViewModel ViewModel = null!;
        public TaskCompletionSource<bool> Completion = null!;

        internal void Execute()
        {
            try
            {
                ViewModel.SyncClassicPresence(ClassicPresentIds);
            }
            finally
            {
                Completion.TrySetResult(true);
            }
        }
    }

    private sealed class BlePresenceSync
    {
        public IReadOnlySet<string> BleIds = null!;
        public MainWindowViewModel ViewModel = null!;
        public TaskCompletionSource<bool> Completion = null!;

        internal void Execute()
        {
            try
            {
                ViewModel.SyncBlePresence(BleIds);
            }
            finally
            {
                Completion.TrySetResult(true);
            }
        }
    }

    private sealed class SourcePresenceArgs
    {
        public DeviceSource Source;
        public IReadOnlySet<string> Ids = null!;
        public MainWindowViewModel ViewModel = null!;
        public TaskCompletionSource<bool> Completion = null!;

        internal void Execute()
        {
            try
            {
                ViewModel.SyncSourcePresence(Source, Ids);
            }
            finally
            {
                Completion.TrySetResult(true);
            }
        }
    }

    /// <summary>
    /// Exceptions from RemoveDeviceById are swallowed. Nothing is signalled, so callers cannot
    /// await completion.
    /// </summary>
    private sealed class DeviceRemoval
    {
        public string DeviceId = null!;
        public MainWindowViewModel ViewModel = null!;

        internal void Execute()
        {
            try
            {
                ViewModel.RemoveDeviceById(DeviceId);
            }
            catch
            {
            }
        }
    }

    private sealed class DeviceIdentityMigration
    {
        public BatteryMonitor Owner = null!;
        public string DeviceId = null!;
        public DeviceSource Source;
        public long Version;
        public string OldId = null!;
        public string NewId = null!;
        public MainWindowViewModel ViewModel = null!;

        internal void Execute()
        {
            try
            {
                // Migrates only while Source still owns the device and Version equals the current
                // max revision. Example: queued at revision 5, a later claim raises it to 6, and
                // this migration returns without effect.
                if (!Owner.IsOwnedBySource(DeviceId, Source) || Version != Owner.bluetoothOwnership.GetMaxRevision(DeviceId))
                {
                    return;
                }
                ViewModel.MigrateDeviceIdentity(OldId, DeviceId, Source, NewId);
            }
            catch
            {
            }
        }
    }

    private sealed class DeviceScanHandler
    {
        public BatteryMonitor Owner = null!;
        public DeviceRetirement Device = null!;
        public string Label = null!;
        public MainWindowViewModel? ViewModel;

        internal void Execute()
        {
            // Retire receives LogAndRemove as a callback; the registry decides whether and when it
            // runs.
            Owner.deviceRegistry.Retire(Device, LogAndRemove);
        }

        internal void LogAndRemove()
        {
            Logger.Info($"{StringTable.GetCachedString12342()}{Label}{StringTable.GetCachedString12343()}{Device.ScanGeneration}{StringTable.GetString748()}{Device.DeviceId}");
            // Monitor-side state is forgotten first. If ViewModel is null, only that state is
            // dropped and no UI row is removed.
            Owner.ForgetDevice(Device.DeviceId);
            ViewModel?.RemoveDeviceById(Device.DeviceId);
        }
    }

    private sealed class ChangeContext
    {
        public DeviceDescriptor2 Device = null!;
        public BatteryMonitor Owner = null!;

        internal void LogDiscovery()
        {
            Logger.Info($"{StringTable.GetCachedString12345()}{Device.Kind}{StringTable.GetString3750()}{Device.PhysicalKey}{StringTable.GetString748()}{Device.DeviceId}{StringTable.GetString10138()}{Device.DisplayName}");
            // The newly discovered device is inserted with battery -1, meaning no reading yet. The
            // trailing flags are passed by position to UpsertDevice.
            Owner.UpsertDevice(Device.DisplayName, Device.DeviceId, -1, StringTable.GetCachedString12346(), Device.Source, false, false, false, false, true, null);
        }
    }

    private sealed class BatteryUpdateContext
    {
        public BatteryMonitor Owner = null!;
        public DeviceSource Source;
        public int Battery;
        public bool IsCached;
        public string Name = null!;
        public string DeviceId = null!;
        public bool IsSuppressed;
        public bool IsActive;
        public DateTimeOffset? Timestamp;
        public bool IsCharging;
        public string ConnectionStatus = null!;
        public long PauseVersion;
        public bool IsExplicit;

        /// <summary>
        /// Apply turns one reading into monitor state and a UI update. The order is promotions,
        /// then the unresolved-address filter, then sample classification, then the revision-gated
        /// commit, then dispatch to the view model.
        /// </summary>
        internal void Apply(BatteryReport2? report)
        {
            var callback = new BatteryUpdateCallback
            {
                Context = this,
                Report = report
            };
            if (callback.Report != null)
            {
                // Promotions are applied before any filtering, so they take effect even when the
                // reading itself is dropped below.
                foreach (BatteryPromotion promotion in callback.Report.Promotions)
                {
                    Owner.ApplyPromotion(promotion);
                }
            }
            // A cached Classic or BLE result with negative battery and an unresolved address as
            // its name is removed instead of shown.
            if ((Source == DeviceSource.Classic || Source == DeviceSource.Ble) && Battery < 0 && IsCached && IsUnresolvedAddress(Name))
            {
                if (!string.IsNullOrEmpty(DeviceId))
                {
                    Owner.RemoveDevice(DeviceId);
                }
                return;
            }
            // While scanning, a live (not cached or suppressed) reading with negative battery counts
            // as a real sample even if the device is not active.
            bool scanningPlaceholder = Owner.connectionMode == ConnectionMode.Scanning && Battery < 0 && !IsCached && !IsSuppressed && !IsActive;
            callback.IsRealSample = IsActive | scanningPlaceholder;
            // reason only feeds the log line and does not affect what is stored.
            string reason = callback.IsRealSample
                ? (scanningPlaceholder ? StringTable.GetCachedString12350() : StringTable.GetCachedString12349())
                : (!IsSuppressed && !IsCached && Battery >= 0 ? StringTable.GetCachedString12348() : StringTable.GetCachedString12347());
            callback.IsUnknown = DeviceIdentity.IsUnknown(DeviceId);
            // IsPreferred comes from BatterySamplePolicy. Commit passes both !IsPreferred and
            // IsPreferred as separate flags to ApplyStickyUpdate.
            callback.IsPreferred = BatterySamplePolicy.IsRealSample(Battery, IsCached, IsSuppressed, callback.IsRealSample, callback.IsUnknown);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // A supplied timestamp is normalised to UTC; a missing one falls back to the current
            // UTC time.
            callback.Timestamp = Timestamp?.ToUniversalTime() ?? now;
            Owner.LogForSource(Source, $"{StringTable.GetCachedString12351()}{Name}{StringTable.GetString1177()}{DeviceId}{StringTable.GetString1178()}{Battery}{StringTable.GetString8832()}{Source}{StringTable.GetCachedString12352()}{IsSuppressed}{StringTable.GetCachedString12353()}{IsCharging}{StringTable.GetCachedString12354()}{callback.IsRealSample}{StringTable.GetCachedString12355()}{reason}");
            // Without a report, the update commits unconditionally. With one, RunIfCurrent runs
            // Commit only for the current IdentityRevision, and a false result drops the whole
            // update, including the UI dispatch.
            if (callback.Report == null)
            {
                callback.Commit();
            }
            else if (!Owner.deviceRegistry.RunIfCurrent(DeviceId, callback.Report.IdentityRevision, callback.Commit))
            {
                return;
            }
            try
            {
                var dispatch = new BatteryUpdateDispatch
                {
                    Update = callback,
                    ViewModel = Owner.Services.GetService<MainWindowViewModel>()
                };
                // With a dispatcher, Run performs the view model update and re-checks ownership
                // there. Without one, it runs inline, gated only on identity revision, and the
                // result of TryEnqueue is not checked.
                DispatcherQueue? queue = EasyBluetooth.App.MainWindow?.DispatcherQueue;
                if (queue != null && dispatch.ViewModel != null)
                {
                    queue.TryEnqueue(dispatch.Run);
                }
                else if (dispatch.ViewModel != null)
                {
                    if (dispatch.Update.Report == null)
                    {
                        dispatch.ApplyUpdateDeferred();
                    }
                    else
                    {
                        Owner.deviceRegistry.RunIfCurrent(DeviceId, dispatch.Update.Report.IdentityRevision, dispatch.ApplyUpdateDeferred);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(StringTable.GetCachedString12356() + ex.Message);
            }
        }
    }

    private sealed class BatteryUpdateCallback
    {
        public bool IsUnknown;
        public bool IsRealSample;
        public bool IsPreferred;
        public DateTimeOffset Timestamp;
        public BatteryReport2? Report;
        public BatteryUpdateContext Context = null!;

        internal void Commit()
        {
            // Unknown device ids are forgotten rather than stored. Empty or whitespace ids are
            // skipped entirely.
            if (IsUnknown)
            {
                if (!string.IsNullOrWhiteSpace(Context.DeviceId))
                {
                    Context.Owner.ForgetDevice(Context.DeviceId);
                }
            }
            else
            {
                Context.Owner.ApplyStickyUpdate(Context.Name, Context.DeviceId, Context.Battery, Context.ConnectionStatus, Context.Source, Context.IsCached, Context.IsCharging, Context.IsSuppressed, !IsPreferred, IsPreferred, Timestamp);
            }
        }
    }

    private sealed class BatteryUpdateDispatch
    {
        public MainWindowViewModel? ViewModel;
        public BatteryUpdateCallback Update = null!;

        internal void Run()
        {
            try
            {
                BatteryUpdateContext context = Update.Context;
                // The captured PauseVersion is compared with bluetoothOwnership.GetMaxRevision, so
                // an update queued before an ownership change is discarded on the UI thread.
                if (!context.Owner.IsOwnedBySource(context.DeviceId, context.Source) || context.PauseVersion != context.Owner.bluetoothOwnership.GetMaxRevision(context.DeviceId))
                {
                    return;
                }
                if (Update.Report == null)
                {
                    ApplyUpdate();
                }
                else
                {
                    context.Owner.deviceRegistry.RunIfCurrent(context.DeviceId, Update.Report.IdentityRevision, ApplyUpdate);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(StringTable.GetCachedString12357() + ex.Message);
            }
        }

        internal void ApplyUpdate()
        {
            BatteryUpdateContext context = Update.Context;
            ViewModel!.UpdateBattery(context.Name, context.DeviceId, context.Battery, context.ConnectionStatus, context.IsCached, context.Source, context.IsSuppressed, context.IsExplicit, context.IsCharging, Update.IsRealSample, context.Timestamp);
        }

        /// <summary>
        /// Makes the same view model call as ApplyUpdate. It is the target used on the inline path
        /// when no dispatcher exists.
        /// </summary>
        internal void ApplyUpdateDeferred()
        {
            BatteryUpdateContext context = Update.Context;
            ViewModel!.UpdateBattery(context.Name, context.DeviceId, context.Battery, context.ConnectionStatus, context.IsCached, context.Source, context.IsSuppressed, context.IsExplicit, context.IsCharging, Update.IsRealSample, context.Timestamp);
        }
    }

    private async Task ScanLoopAsync()
    {
        try
        {
            // The first refresh waits one full interval. When WaitUntilAsync returns true, the
            // interval restarts from now without refreshing. Otherwise a refresh runs and the next
            // deadline is derived from the previous one by GetNextDeadline. Cancellation ends the
            // loop quietly.
            DateTimeOffset deadline = DateTimeOffset.UtcNow.Add(GetDeviceRefreshInterval());
            while (!shutdownSource.IsCancellationRequested)
            {
                if (await WaitUntilAsync(deadline, deviceSemaphore, shutdownSource.Token))
                {
                    deadline = DateTimeOffset.UtcNow.Add(GetDeviceRefreshInterval());
                    continue;
                }
                await RunStatusRefreshAsync(shutdownSource.Token, StringTable.GetCachedString12358());
                deadline = GetNextDeadline(deadline, GetDeviceRefreshInterval());
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task<int> IncrementPendingAsync(bool shouldWait)
    {
        // The atomic increment happens before any waiting, so the returned count includes this
        // call even when WaitForIdleAsync is awaited.
        int count = Interlocked.Increment(ref pendingCount);
        if (shouldWait)
        {
            await WaitForIdleAsync();
        }
        return count;
    }

    private async Task ClearDevicesAsync()
    {
        // Device sessions are reset first, then monitor entries are removed for the plugin
        // policy's Bluetooth sources plus Classic, BLE and AirPods. Duplicates from Concat are
        // passed through as they are.
        foreach (DeviceSession session in batteryProviders.OfType<DeviceSession>())
        {
            session.Reset();
        }
        var context = new ClearEntriesContext();
        context.sources = pluginPolicies.BluetoothSources
            .Concat(new[] { DeviceSource.Classic, DeviceSource.Ble, DeviceSource.AirPods })
            .ToArray();
        RemoveEntriesBySources(context.sources);
        try
        {
            context.viewModel = Services.GetService<MainWindowViewModel>();
            if (context.viewModel == null)
            {
                return;
            }
            DispatcherQueue? queue = EasyBluetooth.App.MainWindow?.DispatcherQueue;
            // Without a dispatcher, the view model is cleared inline. Exceptions anywhere in this
            // block are swallowed.
            if (queue == null)
            {
                context.viewModel.ClearBluetoothDeviceEntries(context.sources);
                return;
            }
            // RunContinuationsAsynchronously keeps the awaiting code from resuming inside the
            // dispatcher callback that completes this source.
            context.completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // If the dispatcher refuses the work item, the method returns without waiting, since
            // completion would never be set.
            if (!queue.TryEnqueue(context.ClearEntries))
            {
                return;
            }
            await context.completion.Task;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Follows the same pattern as DelayedUpdateContext.RunAsync, but waits ProbeDelay and uses
    /// cancelsByKey instead of cancelsByDevice. It owns and always disposes the given token source.
    /// </summary>
    private async Task DelayedProbeAsync(CancellationTokenSource cancellation, string providerId, long pauseVersion, string deviceId)
    {
        try
        {
            await Task.Delay(ProbeDelay, cancellation.Token).ConfigureAwait(false);
            lock (removalLock)
            {
                // Under removalLock, a probe superseded by a newer token source for the same
                // provider exits without touching the map.
                if (!cancelsByKey.TryGetValue(providerId, out var current) || !ReferenceEquals(current, cancellation))
                {
                    return;
                }
                cancelsByKey.Remove(providerId);
            }
            // Skipped when paused or when the pause version changed since scheduling.
            if (!idlePolicy.IsPaused && idlePolicy.PauseVersion == pauseVersion)
            {
                QueueDeviceRead(deviceId, providerId);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Logger.Warn($"{StringTable.GetCachedString12359()}{providerId}{StringTable.GetString8962()}{deviceId}{StringTable.GetString3313()}{ex.GetType().Name}{StringTable.GetString1611()}{ex.Message}");
        }
        finally
        {
            cancellation.Dispose();
        }
    }
}
