/*
 * Keeps the app's widget windows in step with the connected device list: one combined window
 * (widgetWindow) and per-device windows held in three dictionaries keyed by device id
 * (activeWidgets, hiddenDeviceWindows, stoppedWidgets). Settings changes are debounced into
 * SplitDevices, which rewrites the persisted split and auto-split id lists, stops windows for
 * devices no longer connected, shows one window per connected device and closes the combined
 * window. Turning the background back on goes through SetBackgroundDisabled, whose request counter
 * lets delayed work see that a newer request has replaced it. Pausing a window hides it and moves
 * it from activeWidgets to hiddenDeviceWindows. Stopping records it in stoppedWidgets and
 * schedules a pause 520 ms later. The isBatchUpdating flag is raised during bulk moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace EasyBluetooth
{
    public partial class App
    {
        /// <summary>
        /// Debounces split requests: each call cancels and disposes the previous token source and
        /// starts a new one, so only the last call in a 300 ms quiet period reaches SplitDevices,
        /// with the reason prefixed "settings:". Example: calls at 0, 100 and 250 ms give one
        /// SplitDevices run at about 550 ms.
        /// </summary>
        private void ScheduleSplit(string reason)
        {
            try
            {
                splitCancellation?.Cancel();
                splitCancellation?.Dispose();
                splitCancellation = new CancellationTokenSource();
                // Captured in a local so the delayed task checks its own token even after a later
                // call has replaced the field.
                var source = splitCancellation;
                _ = ((Func<Task>)(async () =>
                {
                    try
                    {
                        // A cancellation during the wait throws OperationCanceledException, which
                        // is swallowed below.
                        await Task.Delay(300, source.Token);
                        // Covers a cancellation that lands after the delay has already completed.
                        if (!source.IsCancellationRequested)
                        {
                            SplitDevices($"settings:{reason}");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("FreDebounceSync error: " + ex.Message, "App_WidgetWindow.cs");
                    }
                }))();
            }
            catch (Exception ex)
            {
                Logger.Warn("FreDebounceSync start error: " + reason + " | " + ex.Message, "App_WidgetWindow.cs");
            }
        }

        /// <summary>
        /// A call that arrives while another split is running returns at once. The flag is cleared
        /// in finally, so one failed run does not block later ones.
        /// </summary>
        private void SplitDevices(string reason)
        {
            if (isSplitting)
            {
                return;
            }
            try
            {
                isSplitting = true;
                string[] connectedIds = GetConnectedDeviceIds();
                var connectedSet = new HashSet<string>(connectedIds, StringComparer.OrdinalIgnoreCase);
                string[] splitIds = AppSettings.WidgetSplitDeviceIds.Where((string id) => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // Split ids whose device is gone get stopped. All ids are the still-connected
                // split ids followed by every connected id, deduplicated case-insensitively, with
                // the first casing kept. Example: split {A, B}, connected {b, C} gives unsplit {A}
                // and all {B, C}.
                string[] unsplitIds = splitIds.Where((string id) => !connectedSet.Contains(id)).ToArray();
                string[] allIds = (from id in splitIds.Where((string id) => connectedSet.Contains(id)).Concat(connectedIds)
                    select id).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (unsplitIds.Length != 0)
                {
                    // Stopping runs before the lists are rewritten. StopWidgets also removes each
                    // id from the split list and the auto-split list, and the two assignments
                    // below then replace both lists anyway.
                    StopWidgets(unsplitIds, reason);
                }
                AppSettings.WidgetSplitDeviceIds = allIds;
                AppSettings.WidgetBackgroundAutoSplitDeviceIds = allIds;
                foreach (string deviceId in connectedIds)
                {
                    // Every connected device is passed to ShowDeviceWidget, whether or not it was
                    // in the split list before.
                    ShowDeviceWidget(deviceId);
                }
                // The combined window is closed before the suspend state is applied, so when the
                // close succeeds only the per-device windows receive it.
                CloseWidgetWindow();
                ApplySuspendState(true);
                Logger.Info($"FreSyncSettings done | reason={reason} widgetEnabled=true splitEnabled={connectedIds.Length} unsplit={unsplitIds.Length} all={allIds.Length}");
            }
            catch (Exception ex)
            {
                Logger.Warn("FreSyncSettings error: " + reason + " | " + ex.Message, "App_WidgetWindow.cs");
            }
            finally
            {
                isSplitting = false;
            }
        }

        /// <summary>
        /// The view model is resolved from the service container on each call. GetRequiredService
        /// throws when it is missing, and that exception reaches the caller's catch.
        /// </summary>
        private string[] GetConnectedDeviceIds()
        {
            MainWindowViewModel viewModel = Services.GetRequiredService<MainWindowViewModel>();
            return (from id in viewModel.Devices.Select((DeviceModel d) => d.Id).Where((string id) => !string.IsNullOrWhiteSpace(id))
                select id).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Passes the flag to SetMousePassthrough on the combined window and then on each active
        /// window. A snapshot of activeWidgets is taken so a change to the dictionary cannot break
        /// the loop, and each failure is logged separately.
        /// </summary>
        public void ApplyWidgetState(bool show)
        {
            Logger.Info($"BackgroundWindowsShow enter | show={show} fre={widgetWindow != null} windows={activeWidgets.Count}");
            try
            {
                widgetWindow?.SetMousePassthrough(show);
            }
            catch (Exception ex)
            {
                Logger.Warn("FreWindowShow error: " + ex.Message, "BackgroundWindowsShow");
            }
            List<KeyValuePair<string, WidgetWindow>> windows = activeWidgets.ToList();
            for (int i = 0; i < windows.Count; i++)
            {
                try
                {
                    windows[i].Value.SetMousePassthrough(show);
                }
                catch (Exception ex2)
                {
                    Logger.Warn("BackgroundWindowShow error: " + windows[i].Key + " | " + ex2.Message, "BackgroundWindowsShow");
                }
            }
        }

        /// <summary>
        /// Gathers every window from all four collections into a set, so a window held in more than
        /// one collection is handled once. Each is then given the ApplyAlwaysOnTop call, and a failure on one does
        /// not stop the others. The collections themselves are left unchanged.
        /// </summary>
        public void DisposeAllWidgets()
        {
            var allWindows = new HashSet<WidgetWindow>();
            if (widgetWindow != null)
            {
                allWindows.Add(widgetWindow);
            }
            foreach (WidgetWindow active in activeWidgets.Values)
            {
                allWindows.Add(active);
            }
            foreach (WidgetWindow hidden in hiddenDeviceWindows.Values)
            {
                allWindows.Add(hidden);
            }
            foreach (WidgetWindow stopped in stoppedWidgets.Values)
            {
                allWindows.Add(stopped);
            }
            foreach (WidgetWindow w in allWindows)
            {
                try
                {
                    w.ApplyAlwaysOnTop();
                }
                catch (Exception ex)
                {
                    Logger.Warn("CloseWindows error: " + ex.Message, "CloseWindows");
                }
            }
            Logger.Info($"WidgetAlwaysOnTop | enabled={AppSettings.WidgetMainAlwaysOnTop} count={allWindows.Count}");
        }

        /// <summary>
        /// Copies the stored always-on-top setting into the view model property. If the view model
        /// cannot be resolved, the error is logged and nothing else happens.
        /// </summary>
        public void RefreshAlwaysOnTop()
        {
            try
            {
                Services.GetRequiredService<MainWindowViewModel>().IsWidgetMainAlwaysOnTop = AppSettings.WidgetMainAlwaysOnTop;
            }
            catch (Exception ex)
            {
                Logger.Warn("SyncAlwaysOnTopCheckBox error: " + ex.Message, "SyncAlwaysOnTopCheckBox");
            }
        }

        /// <summary>
        /// Each call bumps backgroundRequestCount atomically and uses the new value as its token,
        /// so delayed work from an earlier call can tell it is stale. Disabling splits at once (not
        /// debounced) when widgets are enabled, and otherwise only merges the current devices into
        /// the split lists.
        /// </summary>
        public void SetBackgroundDisabled(bool disabled)
        {
            int token = Interlocked.Increment(ref backgroundRequestCount);
            AppSettings.WidgetBackgroundDisabled = disabled;
            Logger.Info($"WidgetCheckBoxChanged | enabled={disabled} widgetEnabled={AppSettings.WidgetEnabled} fre={widgetWindow != null} windows={activeWidgets.Count}");
            if (disabled)
            {
                if (AppSettings.WidgetEnabled)
                {
                    SplitDevices("checkbox");
                }
                else
                {
                    MergeSplitDeviceIds();
                }
            }
            else
            {
                // Neither task is awaited. RestoreAutoSplitAsync runs synchronously up to its
                // first await, so its reconcile step finishes before ResumeWidgetsAsync is
                // started.
                _ = RestoreAutoSplitAsync(token);
                _ = ResumeWidgetsAsync(token);
            }
        }

        /// <summary>
        /// Finalizes only when reconciling changed something, 1.5 s have passed, no newer
        /// SetBackgroundDisabled call has come in and the background is still enabled. Example:
        /// this call holds token 5 and the user toggles again within 1.5 s; the counter becomes 6,
        /// so the abort branch is logged.
        /// </summary>
        private async Task RestoreAutoSplitAsync(int token)
        {
            try
            {
                bool repaired = ReconcileSplitDevices();
                if (repaired)
                {
                    Logger.Info($"BackgroundRestoreAutoSplit start | token={token}");
                    // ConfigureAwait(false) lets the rest of this method resume on a thread-pool
                    // thread instead of the caller's context.
                    await Task.Delay(1500).ConfigureAwait(continueOnCapturedContext: false);
                    if (token == backgroundRequestCount && !AppSettings.WidgetBackgroundDisabled)
                    {
                        try
                        {
                            // MergeSplitDeviceIds has already written both lists; the two
                            // assignments after the empty check store the same array again. An
                            // empty result means there are no split ids and no devices, so
                            // finalizing is skipped.
                            string[] restored = MergeSplitDeviceIds();
                            if (restored.Length == 0)
                            {
                                Logger.Info($"BackgroundRestoreAutoSplit skip finalize | token={token}");
                                return;
                            }
                            AppSettings.WidgetSplitDeviceIds = restored;
                            AppSettings.WidgetBackgroundAutoSplitDeviceIds = restored;
                            Logger.Info($"BackgroundRestoreAutoSplit finalize | token={token} split={restored.Length}");
                            return;
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("BackgroundRestoreAutoSplit finalize error: " + ex.Message, "CloseAutoSplitWindowsForBackground");
                            return;
                        }
                    }
                    Logger.Info($"BackgroundRestoreAutoSplit abort | expectedToken={token} | currentToken={backgroundRequestCount} | disabled={AppSettings.WidgetBackgroundDisabled}");
                }
                else
                {
                    Logger.Info($"BackgroundRestoreAutoSplit none | token={token}");
                }
            }
            catch (Exception ex2)
            {
                Logger.Warn("CloseAutoSplitWindowsForBackground error: " + ex2.Message, "CloseAutoSplitWindowsForBackground");
            }
        }

        /// <summary>
        /// Joins the stored split list with the current device ids, drops blanks and removes
        /// duplicates case-insensitively, keeping the first casing. It stores the result in both
        /// lists and returns it. Example: stored {A}, devices {a, B} gives {A, B}. On failure it
        /// returns the stored split list without writing either list.
        /// </summary>
        private string[] MergeSplitDeviceIds()
        {
            try
            {
                MainWindowViewModel viewModel = Services.GetRequiredService<MainWindowViewModel>();
                IEnumerable<string> deviceIds = (from id in viewModel.Devices.Select((DeviceModel d) => d.Id).Where((string id) => !string.IsNullOrWhiteSpace(id))
                    select id).Distinct(StringComparer.OrdinalIgnoreCase);
                string[] merged = AppSettings.WidgetSplitDeviceIds.Concat(deviceIds).Where((string id) => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                AppSettings.WidgetSplitDeviceIds = merged;
                AppSettings.WidgetBackgroundAutoSplitDeviceIds = merged;
                Logger.Info($"BackgroundSplitListRestoreEnabled | restored={merged.Length}");
                return merged;
            }
            catch (Exception ex)
            {
                Logger.Warn("BackgroundSplitListRestoreEnabled error: " + ex.Message, "BackgroundSplitListRestoreEnabled");
                return AppSettings.WidgetSplitDeviceIds;
            }
        }

        /// <summary>
        /// Returns false at once when the background is disabled. Otherwise there are two
        /// independent repairs. First, auto-split ids are paused, removed from the split list and
        /// the auto list is cleared. Second, if the remaining split list covers every current
        /// device, those windows are paused and the split list is emptied.
        /// </summary>
        private bool ReconcileSplitDevices()
        {
            if (AppSettings.WidgetBackgroundDisabled)
            {
                return false;
            }
            bool result = false;
            string[] splitIds = AppSettings.WidgetSplitDeviceIds.Where((string id) => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            string[] autoSplitIds = AppSettings.WidgetBackgroundAutoSplitDeviceIds.Where((string id) => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (autoSplitIds.Length != 0)
            {
                var overlap = new HashSet<string>(autoSplitIds, StringComparer.OrdinalIgnoreCase);
                // Example: split {A, B, C}, auto {A, B}, devices {C}. This step keeps {C}. The
                // next step finds every device in {C}, so it pauses C, empties the split list and
                // returns true.
                string[] keptIds = splitIds.Where((string id) => !overlap.Contains(id)).ToArray();
                PauseWidgets(autoSplitIds, "AutoSplit repair: AutoBackgroundRestore");
                AppSettings.WidgetSplitDeviceIds = keptIds;
                AppSettings.WidgetBackgroundAutoSplitDeviceIds = Array.Empty<string>();
                splitIds = keptIds;
                result = true;
                Logger.Info($"BackgroundRestoreAutoSplit list repair | removedAutoSplit={autoSplitIds.Length} keptUserSplit={keptIds.Length}");
            }
            if (splitIds.Length != 0 && AllDevicesConnected(splitIds))
            {
                PauseWidgets(splitIds, "BackgroundRestore");
                AppSettings.WidgetSplitDeviceIds = Array.Empty<string>();
                result = true;
                Logger.Info("BackgroundRestoreAutoSplit split list restored");
            }
            return result;
        }

        /// <summary>
        /// True only when at least one device exists and every current device id is in the given
        /// set. Extra ids in the set do not matter. Example: set {A, B} with devices {A} gives
        /// true, and with no devices gives false. Any exception gives false.
        /// </summary>
        private bool AllDevicesConnected(string[] deviceIds)
        {
            try
            {
                var allowed = new HashSet<string>(deviceIds, StringComparer.OrdinalIgnoreCase);
                MainWindowViewModel viewModel = Services.GetRequiredService<MainWindowViewModel>();
                string[] currentIds = (from id in viewModel.Devices.Select((DeviceModel d) => d.Id).Where((string id) => !string.IsNullOrWhiteSpace(id))
                        select id).Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                return currentIds.Length != 0 && currentIds.All((string id) => allowed.Contains(id));
            }
            catch (Exception ex)
            {
                Logger.Warn("AreAllDevicesInSplitSet error: " + ex.Message, "AreAllDevicesInSplitSet");
                return false;
            }
        }

        /// <summary>
        /// The PrepareForClose(true) call may fail, and that failure is ignored so Close still runs.
        /// The field is cleared only after Close succeeds.
        /// </summary>
        private void CloseWidgetWindow()
        {
            if (widgetWindow != null)
            {
                try
                {
                    Logger.Info("CloseFreWindow start");
                    try
                    {
                        widgetWindow.PrepareForClose(true);
                    }
                    catch
                    {
                    }
                    widgetWindow.Close();
                    widgetWindow = null;
                    Logger.Info("CloseFreWindow closed");
                }
                catch (Exception ex)
                {
                    Logger.Info("CloseFreWindow error", ex, "CloseFreWindow");
                }
            }
        }

        /// <summary>
        /// Pauses every active window. The batch flag is set to false afterwards rather than
        /// restored, unlike PauseWidgets and StopWidgets.
        /// </summary>
        private void DeactivateAllWidgets()
        {
            try
            {
                isBatchUpdating = true;
                // A snapshot is needed because PauseWidget removes entries from activeWidgets
                // during the loop.
                List<KeyValuePair<string, WidgetWindow>> windows = activeWidgets.ToList();
                for (int i = 0; i < windows.Count; i++)
                {
                    KeyValuePair<string, WidgetWindow> entry = windows[i];
                    PauseWidget(entry.Key, entry.Value, "CloseWindowsForLiveUpdate");
                }
            }
            finally
            {
                isBatchUpdating = false;
            }
        }

        /// <summary>
        /// Pauses only active windows whose ids are listed; ids without an active window are
        /// skipped. Blank-only or empty input returns before the flag is touched. The previous
        /// isBatchUpdating value is restored, so a nested call leaves an outer batch's flag as it
        /// was.
        /// </summary>
        private void PauseWidgets(IEnumerable<string> deviceIds, string source)
        {
            var overlap = new HashSet<string>(deviceIds.Where((string id) => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);
            if (overlap.Count == 0)
            {
                return;
            }
            bool wasBatchUpdating = isBatchUpdating;
            try
            {
                isBatchUpdating = true;
                // Matching pairs are copied first, because PauseWidget removes from activeWidgets
                // while the loop runs.
                List<KeyValuePair<string, WidgetWindow>> windows = activeWidgets.Where<KeyValuePair<string, WidgetWindow>>((KeyValuePair<string, WidgetWindow> pair) => overlap.Contains(pair.Key)).ToList();
                for (int i = 0; i < windows.Count; i++)
                {
                    KeyValuePair<string, WidgetWindow> entry = windows[i];
                    try
                    {
                        PauseWidget(entry.Key, entry.Value, source);
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("AutoSplitCloseFailed | source=" + source + " | deviceId=" + entry.Key, ex, "CloseAutoSplitWindowsForBackground");
                    }
                }
            }
            finally
            {
                isBatchUpdating = wasBatchUpdating;
            }
        }

        /// <summary>
        /// For each distinct non-blank id, this adds it to handledDeviceIds and moves its active
        /// and hidden windows to the stopped set. It then removes the id from the split list
        /// through AppSettings. Last, it filters the auto-split list case-insensitively against the
        /// same ids.
        /// </summary>
        private void StopWidgets(IEnumerable<string> deviceIds, string source)
        {
            var overlap = new HashSet<string>(deviceIds.Where((string id) => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);
            if (overlap.Count == 0)
            {
                return;
            }
            bool wasBatchUpdating = isBatchUpdating;
            try
            {
                isBatchUpdating = true;
                foreach (string item in overlap)
                {
                    handledDeviceIds.Add(item);
                    // One id can have both an active and a hidden window, and each is moved
                    // separately. The hidden one is passed with markAutoHidden true, so it is not
                    // hidden a second time.
                    if (activeWidgets.TryGetValue(item, out var active))
                    {
                        MoveWidgetToStopped(item, active, source, markAutoHidden: false);
                    }
                    if (hiddenDeviceWindows.TryGetValue(item, out var hidden))
                    {
                        MoveWidgetToStopped(item, hidden, source, markAutoHidden: true);
                    }
                    AppSettings.RemoveSplitDevice(item);
                }
                AppSettings.WidgetBackgroundAutoSplitDeviceIds = AppSettings.WidgetBackgroundAutoSplitDeviceIds.Where((string id) => !overlap.Contains(id)).ToArray();
            }
            finally
            {
                isBatchUpdating = wasBatchUpdating;
            }
        }

        /// <summary>
        /// Hides the window unless it is already hidden. A dictionary entry is removed only if it
        /// still points to this same window, so a newer window under the same id stays in place.
        /// The window is then recorded in stoppedWidgets, replacing any earlier entry, and the
        /// delayed pause is scheduled.
        /// </summary>
        private void MoveWidgetToStopped(string deviceId, WidgetWindow window, string source, bool markAutoHidden)
        {
            try
            {
                Logger.Info($"SplitWindowHide | source={source} deviceId={deviceId} markAutoHidden={markAutoHidden}");
                if (!markAutoHidden)
                {
                    window.HideWithReason("AutoSplit hide: " + source);
                }
                if (activeWidgets.TryGetValue(deviceId, out var active) && active == window)
                {
                    activeWidgets.Remove(deviceId);
                }
                if (hiddenDeviceWindows.TryGetValue(deviceId, out var hidden) && hidden == window)
                {
                    hiddenDeviceWindows.Remove(deviceId);
                }
                stoppedWidgets[deviceId] = window;
                // After 520 ms, PauseWidget hides the window again and stores it in
                // hiddenDeviceWindows, while its stoppedWidgets entry remains.
                LaunchWidgetTask(deviceId, window, source);
            }
            catch (Exception ex)
            {
                Logger.Info("SplitWindowHideFailed | source=" + source + " | deviceId=" + deviceId, ex, "SplitWindowHide");
            }
        }

        /// <summary>
        /// Cancels any pending task for the id first, so each device has at most one tracked
        /// delayed pause. The source is stored per device so that CancelWidgetTask can reach it.
        /// </summary>
        private void LaunchWidgetTask(string deviceId, WidgetWindow window, string source)
        {
            CancelWidgetTask(deviceId);
            var cancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = cancellationTokenSource.Token;
            pendingCancellations[deviceId] = cancellationTokenSource;
            _ = ((Func<Task>)(async () =>
            {
                try
                {
                    Logger.Info($"SplitWindowPreCloseSchedule | source={source} deviceId={deviceId} delayMs=520");
                    // The pause runs 520 ms later on the calling thread's context.
                    await Task.Delay(520, token).ConfigureAwait(continueOnCapturedContext: true);
                    // Covers a cancellation that arrives after the delay has completed.
                    if (!token.IsCancellationRequested)
                    {
                        PauseWidget(deviceId, window, source);
                    }
                }
                catch (OperationCanceledException)
                {
                    Logger.Info("SplitWindowPreCloseCanceled | source=" + source + " | deviceId=" + deviceId);
                }
                catch (Exception ex)
                {
                    Logger.Info("SplitWindowPreCloseScheduleFailed | source=" + source + " | deviceId=" + deviceId, ex);
                }
            }))();
        }

        /// <summary>
        /// The entry is removed before cancelling, and any exception from Cancel is ignored, so the
        /// map is cleared either way.
        /// </summary>
        private void CancelWidgetTask(string deviceId)
        {
            if (pendingCancellations.TryGetValue(deviceId, out var pending))
            {
                pendingCancellations.Remove(deviceId);
                try
                {
                    pending.Cancel();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Hides the window with the given reason, removes the id from activeWidgets and stores the
        /// window in hiddenDeviceWindows, replacing any earlier entry. If the hide throws, both
        /// dictionaries stay unchanged, because the moves come after it.
        /// </summary>
        private void PauseWidget(string deviceId, WidgetWindow window, string source)
        {
            try
            {
                Logger.Info($"SplitWindowClose | source={source} deviceId={deviceId}");
                window.HideWithReason(source);
                activeWidgets.Remove(deviceId);
                hiddenDeviceWindows[deviceId] = window;
            }
            catch (Exception ex)
            {
                Logger.Info("SplitWindowCloseFailed | source=" + source + " | deviceId=" + deviceId, ex);
            }
        }

        /// <summary>
        /// Applies the widget background switch (true: no background) to the combined window and to
        /// each active window. A failure on one window is logged and does not stop the rest.
        /// </summary>
        private void ApplySuspendState(bool backgroundDisabled)
        {
            try
            {
                widgetWindow?.SetBackgroundDisabled(backgroundDisabled);
            }
            catch (Exception ex)
            {
                Logger.Warn("FreWindowVisibility error: " + ex.Message, "SetBackgroundWindowsVisibility");
            }
            List<KeyValuePair<string, WidgetWindow>> windows = activeWidgets.ToList();
            for (int i = 0; i < windows.Count; i++)
            {
                try
                {
                    windows[i].Value.SetBackgroundDisabled(backgroundDisabled);
                }
                catch (Exception ex2)
                {
                    Logger.Warn("BackgroundWindowVisibility error: " + windows[i].Key + " | " + ex2.Message, "SetBackgroundWindowsVisibility");
                }
            }
        }

        /// <summary>
        /// Pauses each active window into hiddenDeviceWindows, then closes the combined window
        /// inline. Here a failure in Close goes to the outer catch and the field is left set. The
        /// batch flag is forced to false at the end, not restored to its earlier value.
        /// </summary>
        public void ShutdownWidgetHost()
        {
            try
            {
                Logger.Info($"ReopenWindowsForLiveUpdate start | fre={widgetWindow == null} windows={activeWidgets.Count} suppressed={isBatchUpdating}");
                isBatchUpdating = true;
                // A snapshot is needed because PauseWidget removes entries from activeWidgets
                // during the loop.
                List<KeyValuePair<string, WidgetWindow>> windows = activeWidgets.ToList();
                for (int i = 0; i < windows.Count; i++)
                {
                    KeyValuePair<string, WidgetWindow> entry = windows[i];
                    try
                    {
                        Logger.Info("ReopenWindowsForLiveUpdate window | deviceId=" + entry.Key);
                        PauseWidget(entry.Key, entry.Value, "ReopenWindowsForLiveUpdate");
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("ReopenWindowsForLiveUpdate_WindowFailed | deviceId=" + entry.Key, ex);
                    }
                }
                Logger.Info("ReopenWindowsForLiveUpdate freWindow skipped");
                if (widgetWindow != null)
                {
                    Logger.Info("CloseFreWindow start");
                    try
                    {
                        widgetWindow.PrepareForClose(true);
                    }
                    catch
                    {
                    }
                    widgetWindow.Close();
                    widgetWindow = null;
                    Logger.Info("CloseFreWindow closed");
                }
                Logger.Info("ReopenWindowsForLiveUpdate done");
            }
            catch (Exception exception)
            {
                Logger.Info("ReopenWindowsForLiveUpdate failed", exception);
            }
            finally
            {
                isBatchUpdating = false;
                Logger.Info("ReopenWindowsForLiveUpdate end");
            }
        }
    }
}
