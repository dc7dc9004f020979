/*
 * Nested helper classes of App that each carry the state one callback needs: window-closed
 * handlers that prune App's widget bookkeeping, delayed jobs that wait off the UI thread and then
 * post work to a dispatcher, and small string-set predicates. Most of the handlers first compare
 * references (ReferenceEquals) against App fields. That way a window that has already been
 * replaced, or a job whose cancellation source has been superseded, does nothing. For the
 * background-resume path, ResumeWidgetsAsync uses a revision number compared with
 * backgroundRequestCount in the same way.
 */
using App.Battery.Protocol;
using App.Controls;
using Core;
using DeviceProfiles;
using EasyBluetooth.Services;
using Localization;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Application = Microsoft.UI.Xaml.Application;
using DeviceProfile2 = App.Battery.Protocol.DeviceProfile2;

namespace EasyBluetooth
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application, IXamlMetadataProvider
    {
        private sealed partial class LoginRetryState
        {
            /// <summary>
            /// Must be assigned before RetryLoginAsync runs; the null-forgiving initializer only
            /// silences the nullability warning.
            /// </summary>
            public App app = null!;

            internal async Task RetryLoginAsync(CancellationToken cancellationToken)
            {
                // Because of ConfigureAwait(false), the continuation and SyncEntitlementTexts may
                // run on a thread-pool thread rather than the caller's context.
                await app.RefreshAsync(requestTimeout, false, true, false, StringTable.LoginRetryRefreshReason(), cancellationToken).ConfigureAwait(false);
                app.SyncEntitlementTexts();
            }
        }

        private sealed class ConnectionLogger
        {
            public long? ConnectionId;
            public App Owner;
            public string Key;

            /// <summary>
            /// ConnectionId.Value throws InvalidOperationException if ConnectionId is null, so it
            /// must be set first. servicesStarted is set before ShowLoginWindow, so only the first
            /// ready call for an active connection opens the login window and any later ones return
            /// early.
            /// </summary>
            internal void Execute()
            {
                if (!AuthService.IsActiveConnection(ConnectionId.Value) || Owner.servicesStarted)
                {
                    return;
                }
                Owner.servicesStarted = true;
                Logger.Debug($"{StringTable.ConnectionReadyLogPrefix()}{ConnectionId}");
                Owner.ShowLoginWindow(Key);
            }
        }

        private sealed class MainWindowClosedHandler
        {
            public App Owner;
            public WidgetWindow Window;

            internal void OnWindowClosed(Window sender, WindowEventArgs args)
            {
                // A replacement widget window may have been assigned since this handler was
                // attached; only a matching reference is cleared.
                if (ReferenceEquals(Owner.widgetWindow, Window))
                {
                    Owner.widgetWindow = null;
                }
                Logger.Info(StringTable.WidgetWindowClosedMessage());
            }
        }

        private sealed class DeviceWidgetContext
        {
            public App Owner;
            public string Key;
            public WidgetWindow Window;

            /// <summary>
            /// Each of the three dictionaries loses Key only if its entry is this exact window, so
            /// a newer window registered under the same key stays tracked.
            /// </summary>
            internal void OnWindowClosedCleanup(Window sender, WindowEventArgs args)
            {
                if (Owner.activeWidgets.TryGetValue(Key, out WidgetWindow active) && ReferenceEquals(active, Window))
                {
                    Owner.activeWidgets.Remove(Key);
                }
                if (Owner.hiddenDeviceWindows.TryGetValue(Key, out WidgetWindow hidden) && ReferenceEquals(hidden, Window))
                {
                    Owner.hiddenDeviceWindows.Remove(Key);
                }
                if (Owner.stoppedWidgets.TryGetValue(Key, out WidgetWindow stopped) && ReferenceEquals(stopped, Window))
                {
                    Owner.stoppedWidgets.Remove(Key);
                }
                Logger.Info(StringTable.DeviceWidgetClosedLogPrefix() + Key);
                // Remove returns false when the key was not marked as handled. Only that case, and
                // only outside a batch update, drops the device from the split list and refreshes
                // the main widget's device list.
                bool wasHandled = Owner.handledDeviceIds.Remove(Key);
                if (!wasHandled && !Owner.isBatchUpdating)
                {
                    AppSettings.RemoveSplitDevice(Key);
                    Owner.widgetWindow?.RefreshDevices();
                }
            }
        }

        private sealed class NameFilter
        {
            public string Name;

            /// <summary>
            /// Case-insensitive ordinal comparison; two null strings count as equal, so a null
            /// value is "named" when Name is also null.
            /// </summary>
            internal bool IsNotNamed(string value)
            {
                return !string.Equals(value, Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ClosedWindowWaiter
        {
            public WidgetWindow Window;
            public TaskCompletionSource<bool> CompletionSource;

            internal void OnWindowClosed(object sender, WindowEventArgs args)
            {
                // The handler unsubscribes itself so it completes the source once; TrySetResult
                // also ignores a second completion instead of throwing.
                Window.Closed -= OnWindowClosed;
                CompletionSource.TrySetResult(true);
            }
        }

        private sealed class ClosedWindowSignal
        {
            public WidgetWindow Window;
            public TaskCompletionSource<bool> CompletionSource;

            internal void OnWindowClosedSignal(object sender, WindowEventArgs args)
            {
                Window.Closed -= OnWindowClosedSignal;
                CompletionSource.TrySetResult(true);
            }
        }

        private sealed class DelayedDispatchJob
        {
            public App Owner;
            public string Key;
            public CancellationTokenSource CancelSource;
            public DispatcherQueueHandler Callback;

            internal async Task RunAsync()
            {
                try
                {
                    // debounceDelay is the wait before splitting; cancelling CancelSource during
                    // the wait ends the job silently through the catch below.
                    await Task.Delay(debounceDelay, CancelSource.Token).ConfigureAwait(false);
                    // Prefers the app's own window dispatcher and falls back to App.MainWindow's;
                    // with neither, the split is dropped.
                    DispatcherQueue dispatcher = Owner.mainAppWindow?.DispatcherQueue ?? App.MainWindow?.DispatcherQueue;
                    if (dispatcher == null)
                    {
                        return;
                    }
                    // The delegate is created once and cached in Callback, so repeated enqueues
                    // reuse the same OnDelayElapsed handler.
                    dispatcher.TryEnqueue(Callback ??= OnDelayElapsed);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Logger.Debug(StringTable.DelayedSplitFailedLogPrefix() + Key + StringTable.StringAt654() + ex.Message);
                }
            }

            internal void OnDelayElapsed()
            {
                // The split runs only if this job's source is still the app's splitCancellation; a
                // newer scheduling replaces that reference and silently retires older jobs.
                if (CancelSource.IsCancellationRequested || !ReferenceEquals(Owner.splitCancellation, CancelSource))
                {
                    return;
                }
                // Runs on the dispatcher thread, since it is reached only through TryEnqueue.
                Owner.SplitDevices(Key);
            }
        }

        private sealed class ExclusionSetFilter
        {
            public HashSet<string> ExclusionSet;

            internal bool IsNotExcluded(string value)
            {
                // Membership uses whatever comparer ExclusionSet was built with, so case
                // sensitivity depends on the creator.
                return !ExclusionSet.Contains(value);
            }

            internal bool IsExcluded(string value)
            {
                return ExclusionSet.Contains(value);
            }
        }

        private sealed class AutoSplitFilter
        {
            public HashSet<string> BlockedIds;

            internal bool IsNotBlocked(string value)
            {
                // True for IDs not in BlockedIds; as with the other filters, matching follows the
                // set's comparer.
                return !BlockedIds.Contains(value);
            }
        }

        private sealed class AllowListFilter
        {
            public HashSet<string> AllowedIds;

            internal bool IsAllowed(string value)
            {
                // True only for IDs present in AllowedIds.
                return AllowedIds.Contains(value);
            }
        }

        private sealed class DisconnectFilter
        {
            public HashSet<string> KeepKeys;

            internal bool IsKeyKept(KeyValuePair<string, WidgetWindow> entry)
            {
                // Tests the dictionary entry's key only; the window value is ignored.
                return KeepKeys.Contains(entry.Key);
            }
        }

        private sealed class ActivateFilter
        {
            public HashSet<string> RejectedNames;

            internal bool IsNotRejected(string value)
            {
                // True for names not in RejectedNames.
                return !RejectedNames.Contains(value);
            }
        }

        private sealed class WidgetLaunch
        {
            /// <summary>
            /// Owned by this job: it is disposed in the finally block on every exit path, including
            /// cancellation and a missing dispatcher.
            /// </summary>
            public CancellationTokenSource DelaySource;
            public App Owner;
            public string Key;
            public CancellationToken CancelToken;
            public WidgetWindow Window;
            public string Label;
            public DispatcherQueueHandler Callback;

            internal async Task RunAsync()
            {
                try
                {
                    try
                    {
                        // animationDelay gives the widget time before it is closed; a cancelled
                        // delay ends quietly and no close is queued.
                        await Task.Delay(animationDelay, DelaySource.Token).ConfigureAwait(false);
                        DispatcherQueue dispatcher = Owner.mainAppWindow?.DispatcherQueue ?? App.MainWindow?.DispatcherQueue;
                        if (dispatcher == null)
                        {
                            Logger.Debug(StringTable.NoDispatcherLogPrefix() + Key);
                            return;
                        }
                        dispatcher.TryEnqueue(Callback ??= CloseWindowIfCurrent);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(StringTable.CloseWidgetTaskFailedLogPrefix() + Label + StringTable.KeySeparator() + Key, ex);
                    }
                }
                finally
                {
                    DelaySource.Dispose();
                }
            }

            /// <summary>
            /// Three checks guard the close. CancelToken must not be cancelled. stoppedWidgets must
            /// still map Key to this window. If pendingCancellations holds a source for Key, it
            /// must be this job's DelaySource. Example: a second stop for the same key stores a new
            /// source, so the first job's callback returns at the third check and leaves the window
            /// to the newer job.
            /// </summary>
            internal void CloseWindowIfCurrent()
            {
                if (CancelToken.IsCancellationRequested)
                {
                    return;
                }
                if (!Owner.stoppedWidgets.TryGetValue(Key, out WidgetWindow stopped) || !ReferenceEquals(stopped, Window))
                {
                    return;
                }
                if (Owner.pendingCancellations.TryGetValue(Key, out CancellationTokenSource pending) && !ReferenceEquals(pending, DelaySource))
                {
                    return;
                }
                // Both entries are removed before closing, so they are cleared even if Close
                // throws.
                Owner.stoppedWidgets.Remove(Key);
                Owner.pendingCancellations.Remove(Key);
                try
                {
                    Logger.Info(StringTable.ClosingWidgetLogPrefix() + Label + StringTable.KeySeparator() + Key);
                    try
                    {
                        // A failure to deactivate is ignored so that Close is still attempted.
                        Window.SetActive(false);
                    }
                    catch
                    {
                    }
                    Window.Close();
                }
                catch (Exception ex)
                {
                    // If closing throws, the key is no longer marked as handled, so a later
                    // DeviceWidgetContext cleanup for it would take the not-handled path.
                    Owner.handledDeviceIds.Remove(Key);
                    Logger.Error(StringTable.CloseWidgetFailedLogPrefix() + Label + StringTable.KeySeparator() + Key, ex);
                }
            }
        }

        private sealed class LightingProfileGateway
        {
            public ProfileStorage Client;

            internal async Task<LightingSettings?> GetLightingAsync(DeviceIdentity2 device, CancellationToken cancellationToken)
            {
                // The storage key comes from App.FormatKeyDescription(device).
                ProfileState<ProfileSettings, LightingSettings2> state = await Client.LoadAsync<ProfileSettings, LightingSettings2>(App.FormatKeyDescription(device), StringTable.LightingProfileKey(), cancellationToken);
                // Returns a clone only when exactly one profile is stored; zero or several
                // profiles give null, and the clone keeps callers from changing the loaded state.
                return state.Profiles.Count == 1 ? state.Profiles[0].Lighting.Clone() : null;
            }

            internal Task ApplyLightingAsync(DeviceIdentity2 device, LightingSettings lighting, CancellationToken cancellationToken)
            {
                // Saves a state that holds exactly one profile carrying the given lighting,
                // matching the single-profile shape that GetLightingAsync accepts.
                return Client.SaveAsync<ProfileSettings, LightingSettings2>(
                    App.FormatKeyDescription(device),
                    StringTable.LightingProfileKey(),
                    new ProfileState<ProfileSettings, LightingSettings2>
                    {
                        Profiles = new List<ProfileSettings>
                        {
                            new ProfileSettings { Lighting = lighting },
                        },
                    },
                    cancellationToken);
            }
        }

        private sealed class ProfileSelectionContext
        {
            public ProfileState<DeviceProfile2, SettingsPatch> ProfileList;

            internal bool MatchesSelectedProfile(DeviceProfile2 profile)
            {
                // Case-insensitive ordinal match of the profile's Id against the list's
                // SelectedProfileId.
                return string.Equals(profile.Id, ProfileList.SelectedProfileId, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class HideOnCloseHandler
        {
            public App Owner;
            public bool StartMinimized;

            internal void OnWindowHide(Window sender, WindowEventArgs args)
            {
                // userNoticeShown is reset on every call, whether or not the window gets hidden.
                Owner.userNoticeShown = false;
                if (StartMinimized)
                {
                    // Hiding needs both StartMinimized on this handler and either the
                    // LaunchMinimized setting or the app's launchedMinimized flag.
                    if (AppSettings.LaunchMinimized || Owner.launchedMinimized)
                    {
                        try
                        {
                            // Hides the app's main window through HWND → WindowId → AppWindow, not
                            // the sender; any interop failure is swallowed.
                            nint hwnd = WinRT.Interop.WindowNative.GetWindowHandle(Owner.mainAppWindow);
                            WindowId windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
                            AppWindow appWindow = AppWindow.GetFromWindowId(windowId);
                            appWindow.Hide();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// revision is the backgroundRequestCount value the caller captured. A change in the count
        /// means a newer request has replaced this one. Example: revision 3 with the count now 4
        /// logs a skip and returns.
        /// </summary>
        private async Task ResumeWidgetsAsync(int revision)
        {
            try
            {
                // Without ConfigureAwait(false), the method resumes on the caller's
                // synchronization context, if there is one, after the 80 ms pause.
                await Task.Delay(80);
                if (revision != backgroundRequestCount || AppSettings.WidgetBackgroundDisabled)
                {
                    Logger.Info($"{StringTable.ResumeSkippedLogPrefix()}{revision}{StringTable.CurrentRevisionSeparator()}{backgroundRequestCount}{StringTable.BackgroundDisabledSeparator()}{AppSettings.WidgetBackgroundDisabled}");
                    return;
                }
                DeactivateAllWidgets();
                // Checked again after DeactivateAllWidgets, because a new request or the
                // background-disabled setting may have changed while widgets were being
                // deactivated.
                if (revision != backgroundRequestCount || AppSettings.WidgetBackgroundDisabled)
                {
                    Logger.Info($"{StringTable.ResumeCancelledLogPrefix()}{revision}{StringTable.CurrentRevisionSeparator()}{backgroundRequestCount}{StringTable.BackgroundDisabledSeparator()}{AppSettings.WidgetBackgroundDisabled}");
                    return;
                }
                // Both split-device lists are emptied before the widgets are shown again.
                AppSettings.WidgetSplitDeviceIds = Array.Empty<string>();
                AppSettings.WidgetBackgroundAutoSplitDeviceIds = Array.Empty<string>();
                if (AppSettings.WidgetEnabled)
                {
                    ShowWidgetWindows(false);
                    widgetWindow?.RefreshDevices();
                }
                // Runs even when widgets are disabled, so the suspend state is always cleared on a
                // completed resume.
                ApplySuspendState(false);
                Logger.Info($"{StringTable.ResumeCompletedLogPrefix()}{revision}");
            }
            catch (Exception ex)
            {
                // Any exception is logged with its revision and not rethrown, so callers that
                // don't await this task never see it fail.
                Logger.Error($"{StringTable.ResumeFailedLogPrefix()}{revision}", ex);
            }
        }
    }
}
