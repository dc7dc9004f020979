/*
 * Holds the battery monitor's recovery and reconfiguration paths: a forced status refresh, a loop
 * that works through queued devices, turning battery provider plugins on and off, and pushing
 * source presence to the main window view model on the UI thread. The device loop refreshes status
 * and then battery for one device at a time. Between devices it takes the next one from fields
 * shared under removalLock and waits out a per-device dedupe delay. Every wait is followed by a
 * check of the idle policy, so a pause, or a pause version different from the one the loop started
 * with, ends the loop. Enabling and disabling providers are serialized with each other through
 * disposeSemaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Aula;
using App.Controls;
using Devices;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using EasyBluetooth.ViewModels;
using Localization;
using Microsoft.Extensions.DependencyInjection;
using UsbCapture;

namespace BatteryMonitoring;

public sealed partial class BatteryMonitor
{
    /// <summary>
    /// Runs one status refresh tagged with the given reason, bound to the shutdown token so it
    /// stops when the monitor shuts down.
    /// </summary>
    public async Task ResetConnectionAsync(string reason)
    {
        await RunStatusRefreshAsync(shutdownSource.Token, reason);
    }

    /// <summary>
    /// Goes through UpdateViewModelAsync, so the presence change lands on the UI thread and any
    /// failure is swallowed.
    /// </summary>
    private Task SyncSourcePresenceAsync(DeviceSource source) =>
        UpdateViewModelAsync(viewModel => ApplySourcePresence(viewModel, source));

    /// <summary>
    /// Applies an update (a source's presence, a cleared source) to the main window view model on
    /// the UI thread and waits until it has been applied. With no window dispatcher, it is applied
    /// on the calling thread. All exceptions are swallowed, so the update never breaks the caller.
    /// </summary>
    private async Task UpdateViewModelAsync(Action<MainWindowViewModel> apply)
    {
        try
        {
            var viewModel = Services.GetService<MainWindowViewModel>();
            if (viewModel == null)
            {
                return;
            }

            var dispatcher = EasyBluetooth.App.MainWindow?.DispatcherQueue;
            if (dispatcher == null)
            {
                apply(viewModel);
                return;
            }

            // RunContinuationsAsynchronously keeps the awaiting code from resuming inline on the
            // UI thread inside TrySetResult.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!dispatcher.TryEnqueue(() =>
                {
                    try
                    {
                        apply(viewModel);
                    }
                    finally
                    {
                        // Completing in finally means the awaiter is released even when apply
                        // throws; otherwise the await below would never finish.
                        completion.TrySetResult(true);
                    }
                }))
            {
                // If the dispatcher refuses the work item, the update is dropped and the method
                // returns without waiting.
                return;
            }

            await completion.Task;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Handles one (name, id) pair per pass, starting with the given address and label. After each
    /// pass it takes the next pair from cachedDeviceId and cachedDisplayName. It returns when
    /// nothing is cached, or breaks on shutdown, pause or a changed pause version.
    /// </summary>
    private async Task ProcessPendingDevicesAsync(string address, string label, long pauseVersion)
    {
        string name = address;
        string id = label;

        while (!shutdownSource.IsCancellationRequested)
        {
            try
            {
                // pauseVersion is captured by the caller, so a pause that started and ended while
                // this loop ran still stops it.
                if (idlePolicy.IsPaused || idlePolicy.PauseVersion != pauseVersion)
                {
                    break;
                }

                // Marked devices wait StatusTimeout instead of RetryDelay after the status
                // refresh, and can get a second battery refresh.
                var isLongDelay = IsMarkedDevice(name);

                // Suppression is rechecked before each refresh because it can change during the
                // delays in between.
                if (SuppressionGate.IsSuppressedFor(id))
                {
                    Logger.Info(StringTable.GetCachedString12386() + id + StringTable.GetString8962() + name);
                }
                else
                {
                    Logger.Info(StringTable.GetCachedString12388() + id + StringTable.GetString8962() + name);
                    await RunStatusRefreshAsync(shutdownSource.Token, StringTable.GetCachedString12389() + id).ConfigureAwait(false);

                    await Task.Delay(isLongDelay ? StatusTimeout : RetryDelay, shutdownSource.Token).ConfigureAwait(false);
                    if (idlePolicy.IsPaused || idlePolicy.PauseVersion != pauseVersion)
                    {
                        break;
                    }

                    if (SuppressionGate.IsSuppressedFor(id))
                    {
                        Logger.Info(StringTable.GetCachedString12390() + id + StringTable.GetString8962() + name);
                    }
                    else
                    {
                        await RunBatteryRefreshAsync(shutdownSource.Token, StringTable.GetCachedString12391() + id).ConfigureAwait(false);

                        // The second battery attempt after ScanTimeout happens only for a marked
                        // device that DeviceProtocol4 does not report as authorized and that is
                        // still not suppressed.
                        if (isLongDelay && !DeviceProtocol4.IsAuthorized(id) && !SuppressionGate.IsSuppressedFor(id))
                        {
                            Logger.Info($"{StringTable.GetCachedString12392()}{id}{StringTable.GetString8969()}{(int)ScanTimeout.TotalMilliseconds}");
                            await Task.Delay(ScanTimeout, shutdownSource.Token).ConfigureAwait(false);
                            if (idlePolicy.IsPaused || idlePolicy.PauseVersion != pauseVersion)
                            {
                                break;
                            }

                            if (SuppressionGate.IsSuppressedFor(id))
                            {
                                Logger.Info(StringTable.GetCachedString12394() + id);
                            }
                            else
                            {
                                await RunBatteryRefreshAsync(shutdownSource.Token, StringTable.GetCachedString12393() + id).ConfigureAwait(false);
                            }
                        }
                        else if (isLongDelay)
                        {
                            Logger.Info(StringTable.GetCachedString12395() + id);
                        }
                    }

                    Logger.Info(StringTable.GetCachedString12396() + id + StringTable.GetString8962() + name);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from the shutdown token, so the loop ends and falls through
                // to the final cleanup.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop carries on to pick the next cached
                // device, so one bad device does not stop the queue.
                Logger.Error($"{StringTable.GetCachedString12397()}{id}{StringTable.GetString8962()}{name}{StringTable.GetString3313()}{ex.GetType().Name}{StringTable.GetString1611()}{ex.Message}");
            }

            var wait = TimeSpan.Zero;
            lock (removalLock)
            {
                // An empty cache means no more work. All pending state is cleared here because
                // this return skips the cleanup at the end of the method.
                if (string.IsNullOrWhiteSpace(cachedDisplayName))
                {
                    hasPendingDevice = false;
                    pendingDeviceId = null;
                    cachedDeviceId = null;
                    cachedDisplayName = null;
                    return;
                }

                // The cached fields are cleared once read so the same pair is not taken twice.
                // When cachedDeviceId is null, name falls back to a string table value.
                name = cachedDeviceId ?? StringTable.GetCachedString12398();
                id = cachedDisplayName;
                cachedDeviceId = null;
                cachedDisplayName = null;
                // pendingDeviceId records which id is now being handled.
                pendingDeviceId = id;

                var now = DateTimeOffset.UtcNow;
                // If GetRemainingDedupeDelay gives zero or less, the id is stamped as seen at
                // once. If it gives, say, 300 ms, the delay is logged here and the stamp is
                // written only after the 300 ms wait below.
                wait = GetRemainingDedupeDelay(id, now);
                if (wait <= TimeSpan.Zero)
                {
                    lastGlobalSeen = now;
                    lastSeenByKey[id] = now;
                }
                else
                {
                    Logger.Info($"{StringTable.GetCachedString12399()}{id}{StringTable.GetString8962()}{name}{StringTable.GetString8969()}{(int)wait.TotalMilliseconds}");
                }
            }

            // The wait runs outside removalLock so other code can update the cached fields in the
            // meantime.
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, shutdownSource.Token).ConfigureAwait(false);
                if (idlePolicy.IsPaused || idlePolicy.PauseVersion != pauseVersion)
                {
                    break;
                }

                // The stamp is taken after the delay, so it records when processing of this id
                // actually resumed.
                lock (removalLock)
                {
                    var now = DateTimeOffset.UtcNow;
                    lastGlobalSeen = now;
                    lastSeenByKey[id] = now;
                }
            }
        }

        // Reached on break; clears the pending flag and cached pair so a new run can be started.
        lock (removalLock)
        {
            hasPendingDevice = false;
            pendingDeviceId = null;
            cachedDeviceId = null;
            cachedDisplayName = null;
        }
    }

    /// <summary>
    /// Returns (false, message) for a blank id, an unknown plugin or a failed provider creation.
    /// Disabling always reports success, even when no provider instance existed.
    /// </summary>
    public async Task<(bool Success, string Message)> SetProviderEnabledAsync(string providerId, bool enable)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return (false, StringTable.GetCachedString12400());
        }

        Logger.Debug($"{StringTable.GetCachedString12401()}{providerId}{StringTable.GetString3906()}{enable}{StringTable.GetCachedString12402()}{addonEntitlement.IsPurchased}");

        var plugin = plugins.FirstOrDefault(p => p.Metadata.Id == providerId);
        if (plugin == null)
        {
            return (false, StringTable.GetCachedString12404());
        }

        Logger.Debug($"{StringTable.GetCachedString12405()}{plugin.Metadata.Id}{StringTable.GetCachedString12406()}{plugin.Metadata.Is24GPlugin}{StringTable.GetCachedString12407()}{plugin.IsEnabled}");

        if (enable)
        {
            var requiresAddon = plugin.Metadata.IsAddonRequired;
            // The persisted setting is passesAddon, not true, so a plugin can be marked enabled in
            // memory while its stored flag is false.
            var passesAddon = DeviceRegistry2.PassesAddonRequirement(plugin.Metadata, addonEntitlement.IsPurchased);
            Logger.Debug($"{StringTable.GetCachedString12408()}{plugin.Metadata.Id}{StringTable.GetCachedString12409()}{requiresAddon}{StringTable.GetCachedString12410()}{passesAddon}");

            // Held across the whole change so provider creation, registration and settings updates
            // do not interleave with a concurrent enable or disable.
            await disposeSemaphore.WaitAsync();
            try
            {
                // A provider already exists for this id, so no second instance is created; the
                // plugin is only marked enabled and its setting rewritten.
                if (providersById.ContainsKey(plugin.Metadata.Id))
                {
                    Logger.Debug(StringTable.GetCachedString12411() + plugin.Metadata.Id);
                    plugin.IsEnabled = true;
                    AppSettings.SetPrefixedBool(plugin.Metadata.Id, passesAddon);
                    Logger.Debug($"{StringTable.GetCachedString12412()}{plugin.Metadata.Id}{StringTable.GetCachedString12413()}{plugin.IsEnabled}");
                    SafeInvokePluginStatesChanged();
                    return (true, StringTable.GetCachedString12414());
                }

                IBatteryProvider provider;
                try
                {
                    // On a creation failure nothing is registered, the plugin is marked disabled,
                    // and the exception message goes back to the caller.
                    provider = plugin.CreateBatteryProvider();
                }
                catch (Exception ex)
                {
                    Logger.Error($"{StringTable.GetCachedString12415()}{plugin.Metadata.Id}{StringTable.GetString3313()}{ex}");
                    plugin.IsEnabled = false;
                    return (false, StringTable.GetCachedString12416() + ex.Message);
                }

                // Registered in both the list and the id map; the map entry is what the duplicate
                // check above relies on next time.
                batteryProviders.Add(provider);
                providersById[plugin.Metadata.Id] = provider;
                plugin.IsEnabled = true;
                AppSettings.SetPrefixedBool(plugin.Metadata.Id, passesAddon);
                Logger.Debug($"{StringTable.GetCachedString12417()}{plugin.Metadata.Id}{StringTable.GetCachedString12418()}{provider.Name}{StringTable.GetCachedString12413()}{plugin.IsEnabled}");
                SafeInvokePluginStatesChanged();
                return (true, StringTable.GetCachedString12414());
            }
            finally
            {
                disposeSemaphore.Release();
            }
        }

        await disposeSemaphore.WaitAsync();
        try
        {
            Logger.Debug(StringTable.GetCachedString12419() + plugin.Metadata.Id);

            // The provider is taken out of both collections before it is disposed. Dispose errors
            // are swallowed so the rest of the disable still runs.
            if (providersById.TryGetValue(plugin.Metadata.Id, out var existing))
            {
                batteryProviders.Remove(existing);
                providersById.Remove(plugin.Metadata.Id);
                if (existing is IDisposable disposable)
                {
                    try
                    {
                        disposable.Dispose();
                    }
                    catch
                    {
                    }
                }
            }

            plugin.IsEnabled = false;
            AppSettings.SetPrefixedBool(plugin.Metadata.Id, false);
            Logger.Debug($"{StringTable.GetCachedString12420()}{plugin.Metadata.Id}{StringTable.GetCachedString12413()}{plugin.IsEnabled}");

            // Each device tied to this provider is removed individually, and Bluetooth ownership
            // held by the plugin is then dropped.
            foreach (var deviceId in deviceRegistry.GetDeviceIdsForProvider(plugin.Metadata.Id))
            {
                Logger.Info(StringTable.GetCachedString12421() + plugin.Metadata.Id + StringTable.GetString748() + deviceId);
                RemoveDevice(deviceId);
            }

            bluetoothOwnership.RemoveByPlugin(plugin.Metadata.Id);

            // Only plugins that map to a device source have their source cleared in the view model
            // and a cleared notice raised.
            if (TryGetPluginSource(plugin.Metadata.Id, out var source))
            {
                await ClearSourceAsync(source);
                NotifySourceCleared(source);
            }

            SafeInvokePluginStatesChanged();
        }
        finally
        {
            disposeSemaphore.Release();
        }

        return (true, StringTable.GetCachedString12422());
    }

    /// <summary>
    /// Records the BLE ids before any UI work, so the record is kept even when no view model or
    /// dispatcher is available. It then applies SyncBlePresence on the UI thread with the same
    /// enqueue-and-wait pattern as UpdateViewModelAsync, swallowing all exceptions.
    /// </summary>
    private async Task SyncBlePresenceAsync(IReadOnlySet<string> bleIds)
    {
        try
        {
            RecordSourcePresence(DeviceSource.Ble, bleIds);

            var viewModel = Services.GetService<MainWindowViewModel>();
            if (viewModel == null)
            {
                return;
            }

            var dispatcher = EasyBluetooth.App.MainWindow?.DispatcherQueue;
            if (dispatcher == null)
            {
                viewModel.SyncBlePresence(bleIds);
                return;
            }

            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!dispatcher.TryEnqueue(() =>
                {
                    try
                    {
                        viewModel.SyncBlePresence(bleIds);
                    }
                    finally
                    {
                        completion.TrySetResult(true);
                    }
                }))
            {
                return;
            }

            await completion.Task;
        }
        catch
        {
        }
    }
}
