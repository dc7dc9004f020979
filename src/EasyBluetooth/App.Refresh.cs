/*
 * Coordinates the app's background refreshes, widget rebuilds and profile restore for the partial
 * App class. RefreshAsync is the shared core: it serializes runs through refreshLock, runs the
 * trigger refresh, then entitlements, then addon state, and logs the elapsed time.
 * RefreshSoonAsync, RefreshNowAsync and the timer-driven RefreshLoopAsync call it with different
 * timeouts and flags. RunActivationAsync throttles entitlement refreshes with lastRefreshTime and
 * pollInterval. The two recreate methods close a window, wait for its Closed event, then show a
 * new one.
 */
using EasyBluetooth.Services;
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using App.Controls;
using App.Battery.Protocol;
using Core;
using Localization;
using Localization2;

namespace EasyBluetooth
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Exceptions thrown in the body are logged, not rethrown, so callers only see exceptions
        /// raised from the finally block; showErrors is passed on to RefreshWithTriggerAsync.
        /// </summary>
        private async Task RefreshAsync(TimeSpan? timeout, bool forceRefresh, bool reuseSession, bool showErrors, string deviceKey, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            CancellationTokenSource timeoutSource = null;
            var token = cancellationToken;
            // With no timeout only the caller's token applies; otherwise the linked source cancels
            // on whichever comes first, the caller's token or the deadline.
            if (timeout.HasValue)
            {
                timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutSource.CancelAfter(timeout.Value);
                token = timeoutSource.Token;
            }

            // lockTaken becomes true only after WaitAsync succeeds, so a wait cancelled by the
            // timeout does not lead to a Release for a lock this call never held.
            var lockTaken = false;
            try
            {
                await refreshLock.WaitAsync(token).ConfigureAwait(false);
                lockTaken = true;
                await RefreshWithTriggerAsync(forceRefresh, reuseSession, token, showErrors, deviceKey).ConfigureAwait(false);

                var entitlements = Services.GetService<EntitlementManager>();
                if (entitlements != null)
                {
                    try
                    {
                        // The second argument is true only when deviceKey equals
                        // RefreshTriggerKey.
                        var snapshot = await entitlements.RefreshAsync(token, deviceKey == StringTable.RefreshTriggerKey()).ConfigureAwait(false);
                        Logger.Info($"{StringTable.EntitlementLogPrefix()}{snapshot.Channel}{StringTable.EntitlementVerifiedLabel()}{snapshot.Verified}{StringTable.EntitlementVipLabel()}{snapshot.VipOwned}{StringTable.EntitlementAddonLabel()}{snapshot.Addon24GOwned}");
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // Cancellation from this call's own token is swallowed so the addon step
                        // still runs; it is only logged for forced refreshes, and the message
                        // reports shortDelay, the timeout that RefreshSoonAsync passes.
                        if (forceRefresh)
                        {
                            Logger.Warn($"{StringTable.EntitlementTimeoutPrefix()}{shortDelay.TotalSeconds.ToString(StringTable.SecondsFormat())}{StringTable.TimeoutSuffix()}");
                        }
                    }
                }

                var addons = Services.GetService<AddonEntitlementService>();
                if (addons != null)
                {
                    try
                    {
                        // When the entitlement manager exists, the addon service takes its
                        // CurrentSnapshot instead of making its own request; it refreshes by
                        // itself only when there is no manager.
                        if (entitlements != null)
                        {
                            addons.ApplySnapshot(entitlements.CurrentSnapshot);
                        }
                        else
                        {
                            await addons.RefreshAsync(token).ConfigureAwait(false);
                        }

                        Logger.Info($"{StringTable.AddonLogPrefix()}{addons.IsPurchased}{StringTable.AddonNetworkErrorLabel()}{addons.HasNetworkError}{StringTable.ErrorCodeLabel()}{addons.LastErrorCode}");
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        if (forceRefresh)
                        {
                            Logger.Warn($"{StringTable.AddonTimeoutPrefix()}{shortDelay.TotalSeconds.ToString(StringTable.SecondsFormat())}{StringTable.TimeoutSuffix()}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches everything else, including cancellation during the lock wait or
                // RefreshWithTriggerAsync, and cancellations that fail the token filters above.
                Logger.Warn(StringTable.RefreshFailedPrefix() + StatusFormatter.FormatException(ex));
            }
            finally
            {
                stopwatch.Stop();
                Logger.Info($"{StringTable.RefreshDoneForceLabel()}{forceRefresh}{StringTable.ElapsedLabel()}{stopwatch.ElapsedMilliseconds}");
                timeoutSource?.Dispose();
                if (lockTaken)
                {
                    refreshLock.Release();
                }

                // A retry is scheduled on the UI thread unless the call was forced or used
                // RefreshTriggerKey; for example, RefreshNowAsync passes a null key and
                // forceRefresh false, so it always schedules one here.
                if (deviceKey != StringTable.RefreshTriggerKey() && !forceRefresh)
                {
                    UiThread.RunOnUiThread(StringTable.ScheduleRetryTag(), ScheduleRetry);
                }
            }
        }

        internal async Task RefreshSoonAsync()
        {
            // A forced call skips the retry in the finally block, so ScheduleRetry is called
            // explicitly afterwards; ConfigureAwait(true) resumes on the captured context for that
            // call.
            await RefreshAsync(shortDelay, true, true, false, StringTable.QuickRefreshTrigger(), default).ConfigureAwait(true);
            ScheduleRetry();
        }

        private async Task RefreshNowAsync()
        {
            await RefreshAsync(null, false, true, false, null, default).ConfigureAwait(true);
        }

        private async Task RunActivationAsync()
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                // Throttles activation refreshes: with pollInterval at 5 minutes and the last
                // refresh 2 minutes ago, this returns at once.
                if (now - lastRefreshTime < pollInterval)
                {
                    return;
                }

                // The timestamp is updated before the refresh, so a failed or skipped refresh
                // still counts toward the throttle window.
                lastRefreshTime = now;
                var entitlements = Services.GetService<EntitlementManager>();
                if (entitlements == null)
                {
                    return;
                }

                await entitlements.RefreshAsync(default, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warn(StringTable.ActivationRefreshFailed() + ex.Message);
            }
        }

        internal async Task RecreateWidgetWindowAsync()
        {
            // With no existing widget window, a fresh one is created directly and nothing needs
            // closing.
            if (widgetWindow == null)
            {
                ShowWidgetWindows(true);
                return;
            }

            var window = widgetWindow;
            // The completion source finishes either from the Closed event or from the failure
            // path, so the replacement is shown only after the old window is gone.
            var closed = new TaskCompletionSource<bool>();
            void OnClosed(object sender, WindowEventArgs args) => closed.TrySetResult(true);
            window.Closed += OnClosed;
            try
            {
                try
                {
                    // A failure in PrepareForClose is ignored so that Close is still attempted.
                    window.PrepareForClose(true);
                }
                catch
                {
                }

                window.Close();
            }
            catch (Exception ex)
            {
                // If Close throws, the handler is detached and the task is completed by hand;
                // otherwise the await below would never finish.
                Logger.Error(StringTable.WidgetCloseFailed(), ex);
                try
                {
                    window.Closed -= OnClosed;
                }
                catch
                {
                }

                closed.TrySetResult(true);
            }

            await closed.Task;
            ShowWidgetWindows(false);
        }

        internal async Task RecreateDeviceWidgetAsync(string deviceKey)
        {
            if (string.IsNullOrWhiteSpace(deviceKey))
            {
                return;
            }

            // An unknown key just opens a widget; a known one is closed and then reopened for the
            // same key, using the same close-and-wait pattern as RecreateWidgetWindowAsync.
            if (!activeWidgets.TryGetValue(deviceKey, out var window))
            {
                ShowDeviceWidget(deviceKey);
                return;
            }

            // The key is added to handledDeviceIds before the old window closes.
            handledDeviceIds.Add(deviceKey);
            var closed = new TaskCompletionSource<bool>();
            void OnClosed(object sender, WindowEventArgs args) => closed.TrySetResult(true);
            window.Closed += OnClosed;
            try
            {
                try
                {
                    window.PrepareForClose(true);
                }
                catch
                {
                }

                window.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(StringTable.DeviceWidgetCloseFailedPrefix() + deviceKey, ex);
                try
                {
                    window.Closed -= OnClosed;
                }
                catch
                {
                }

                closed.TrySetResult(true);
            }

            await closed.Task;
            ShowDeviceWidget(deviceKey);
        }

        private async Task RestoreLastProfileAsync()
        {
            try
            {
                // Without lightingKeepAlive there is nothing to apply a profile to.
                if (lightingKeepAlive == null)
                {
                    return;
                }

                var deviceKey = AppSettings.RazerCobraLastControlDeviceKey;
                if (string.IsNullOrWhiteSpace(deviceKey))
                {
                    Logger.Info(StringTable.NoLastDeviceKey());
                    return;
                }

                var storage = Services.GetRequiredService<ProfileStorage>();
                // ConfigureAwait(true) keeps the continuation, including ApplyProfile, on the
                // captured context.
                var state = await storage.LoadAsync<DeviceProfile2, SettingsPatch>(deviceKey, StringTable.ProfileStoreName(), CancellationToken.None).ConfigureAwait(true);
                if (state.Profiles == null || state.Profiles.Count == 0)
                {
                    Logger.Info(StringTable.NoProfilesPrefix() + deviceKey);
                    return;
                }

                // If SelectedProfileId matches no stored profile, the first profile is used; the
                // empty case has already returned.
                var profile = state.Profiles.FirstOrDefault(p => p.Id == state.SelectedProfileId) ?? state.Profiles[0];
                lightingKeepAlive.ApplyProfile(profile);
                Logger.Info($"{StringTable.ProfileAppliedPrefix()}{deviceKey}{StringTable.ProfileNameLabel()}{profile.Name}{StringTable.LightingEnabledLabel()}{profile.LightingEnabled}{StringTable.KeepStaticColorLabel()}{profile.KeepStaticColorAlive}");
            }
            catch (Exception ex)
            {
                Logger.Warn(StringTable.ProfileRestoreFailedPrefix() + ex.Message);
            }
        }

        /// <summary>
        /// Runs until cancellationToken is cancelled; the first refresh happens one refreshInterval
        /// after start, not immediately.
        /// </summary>
        private async Task RefreshLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                using var timer = new PeriodicTimer(refreshInterval);
                // PeriodicTimer does not queue ticks, so ticks missed during a long refresh
                // collapse into one immediate tick.
                while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                {
                    try
                    {
                        Logger.Info(StringTable.PeriodicRefreshStart());
                        // The loop passes the default token, so stopping the loop does not cancel
                        // a refresh in progress; only requestTimeout bounds it.
                        await RefreshAsync(requestTimeout, false, true, true, StringTable.PeriodicRefreshTrigger(), default).ConfigureAwait(false);
                        // Entitlement texts are synced after every periodic refresh, even one
                        // whose steps failed internally.
                        SyncEntitlementTexts();
                        Logger.Info(StringTable.PeriodicRefreshDone());
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(StringTable.PeriodicRefreshFailedPrefix() + ex.Message);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Stopping the loop through its token is a normal exit, so it is logged at info
                // level rather than as a warning.
                Logger.Info(StringTable.PeriodicRefreshStopped());
            }
        }
    }
}
