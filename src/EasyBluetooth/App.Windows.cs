/*
 * Runs the app's launch and activation handling, its background workers and its secondary windows,
 * all through fields shared across the App class. Launch state comes from the startup task kind
 * when packaged, or from the command line otherwise. Three workers (device polling, a refresh loop
 * and a retry loop) each keep a CancellationTokenSource/Task pair; the Start or Schedule methods
 * fill each pair and the Stop or Cancel methods clear it. Most windows are created once, kept in a
 * field and re-activated on later calls. Widgets are either one main window or per-device split
 * windows tracked in the active, stopped and hidden dictionaries.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using App.Taskbar;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using EasyBluetooth.Views;
using Localization;
using Localization2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace EasyBluetooth
{
    public partial class App : Application
    {
        /// <summary>
        /// Returns Handled = true only when the app was started by a startup task (packaged) or
        /// with the startup argument (unpackaged), each with its own StringTable value. Every other
        /// path, including an exception, returns (false, StringAt599), so a failed check acts like
        /// a normal launch.
        /// </summary>
        private static (bool Handled, string? RedirectUri) ResolveLaunchState()
        {
            try
            {
                if (PackageDetector.IsPackaged())
                {
                    // Uses the Windows App SDK AppLifecycle API to read how the current instance
                    // was activated; this path applies only to packaged runs.
                    var activationArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
                    if (activationArgs.Kind == ExtendedActivationKind.StartupTask)
                    {
                        return (true, StringTable.StringAt631());
                    }

                    return (false, StringTable.StringAt599());
                }

                // For unpackaged runs the command line is the only source; the first element is
                // the executable path, and HasStartupArgument decides whether the startup flag is
                // present.
                var startupArgs = Environment.GetCommandLineArgs();
                if (StartupManager.HasStartupArgument(startupArgs))
                {
                    return (true, StringTable.StringAt632());
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("啟動單一實例檢查失敗: " + ex.Message, "EnsureEasyBluetoothInstanceOrSignalExistingAndShouldExit", "App.xaml.cs", 989);
            }

            return (false, StringTable.StringAt599());
        }

        /// <summary>
        /// Handles a later activation of the running instance. Packaged runs also start
        /// RunActivationAsync, and both kinds of run queue RunDeferredTasks on the UI thread. If
        /// the main window does not exist yet, nothing is queued.
        /// </summary>
        private void OnAppActivated(object? sender, AppActivationArguments activationArgs)
        {
            try
            {
                if (PackageDetector.IsPackaged())
                {
                    // The task is discarded, so its exceptions are not observed by this handler's
                    // catch block.
                    _ = RunActivationAsync();
                }

                mainAppWindow?.DispatcherQueue.TryEnqueue(RunDeferredTasks);
            }
            catch (Exception ex)
            {
                Logger.LogError("處理喚起重導失敗: " + ex.Message, "Activation_OnActivated", "App.xaml.cs", 1011);
            }
        }

        /// <summary>
        /// Runs synchronously despite returning a Task. ShowPluginGuide sits outside the try, so
        /// its exceptions reach the caller, while ActivateMainWindow failures are only logged.
        /// </summary>
        private Task StartInitialization()
        {
            ShowPluginGuide();

            try
            {
                ActivateMainWindow();
            }
            catch (Exception ex)
            {
                Logger.LogError("啟動診斷紀錄失敗: " + ex.Message, "InitializeStartupAsync", "App.xaml.cs", 1024);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts one device poll at a time. It checks in order: packaged runs skip,
        /// telemetryStarted skips with a log, and a poll still running skips. Only after all three
        /// checks does it start a new PollDevicesAsync.
        /// </summary>
        private void RefreshDevices()
        {
            if (PackageDetector.IsPackaged())
            {
                return;
            }

            if (telemetryStarted)
            {
                Logger.LogInformation("更新檢查正在執行，略過本次背景更新檢查觸發。", "ConfigureSingleInstanceV2", "App.xaml.cs", 1085);
                return;
            }

            if (devicesTask != null && !devicesTask.IsCompleted)
            {
                return;
            }

            // The guard above means any previous poll task is null or already completed, so the
            // old source is cancelled and released without disturbing a live poll.
            devicesCancellation?.Cancel();
            devicesCancellation?.Dispose();
            devicesCancellation = new CancellationTokenSource();
            devicesTask = PollDevicesAsync(devicesCancellation.Token);
            Logger.LogInformation("☁️ 已觸發背景更新檢查。", "ConfigureSingleInstanceV2", "App.xaml.cs", 1098);
        }

        /// <summary>
        /// Guarded only by entitlementTask being non-null, not by whether it completed. A finished
        /// loop is therefore not restarted until StopRefreshTimer clears the field.
        /// </summary>
        private void StartRefreshTimer()
        {
            if (entitlementTask != null)
            {
                return;
            }

            entitlementCancellation = new CancellationTokenSource();
            entitlementTask = RefreshLoopAsync(entitlementCancellation.Token);

            // The interval is printed in whole hours with the "0" format, so a 6-hour interval
            // logs as 6.
            Logger.LogInformation($"☁️ 雲端定時同步已啟動（每 {refreshInterval.TotalHours:0}", "StartBackgroundUpdateCheckWorkerAsync", "App.xaml.cs", 1131);
        }

        /// <summary>
        /// Cancels the refresh loop through its token without awaiting it, then clears both fields
        /// so StartRefreshTimer can start a new loop. Cancel and Dispose exceptions are swallowed.
        /// </summary>
        private void StopRefreshTimer()
        {
            try
            {
                entitlementCancellation?.Cancel();
                entitlementCancellation?.Dispose();
                entitlementCancellation = null;
                entitlementTask = null;
            }
            catch
            {
                // ignore shutdown cancellation races
            }
        }

        /// <summary>
        /// Same teardown for device polling. With both fields cleared, the next RefreshDevices call
        /// passes the running-task guard and starts a fresh poll.
        /// </summary>
        private void StopDevicePolling()
        {
            try
            {
                devicesCancellation?.Cancel();
                devicesCancellation?.Dispose();
                devicesCancellation = null;
                devicesTask = null;
            }
            catch
            {
                // ignore shutdown cancellation races
            }
        }

        /// <summary>
        /// Keeps a retry loop alive only while it is needed: packaged runs skip it, and a running
        /// retry is left alone. Only an unpackaged run whose EntitlementManager reports NeedsRetry
        /// starts RetryLoopAsync with a new token.
        /// </summary>
        private void ScheduleRetry()
        {
            if (PackageDetector.IsPackaged())
            {
                return;
            }

            // The "!= true" test treats a missing EntitlementManager (null) the same as NeedsRetry
            // false, so both cancel any retry.
            if (Services.GetService<EntitlementManager>()?.NeedsRetry != true)
            {
                CancelRetry();
                return;
            }

            if (activationTask != null && !activationTask.IsCompleted)
            {
                return;
            }

            // The previous source is only disposed, not cancelled, because the guard above leaves
            // it attached to a completed task or to none.
            activationCancellation?.Dispose();
            activationCancellation = new CancellationTokenSource();
            activationTask = RetryLoopAsync(activationCancellation.Token);

            // The retry start is written at error level and includes the full delay schedule from
            // FormatRetryDelays.
            Logger.LogError("☁️ 已觸發雲端同步 fallback 重試: " + FormatRetryDelays(), "ScheduleBackgroundSyncRetryWorker", "App.xaml.cs", 1207);
        }

        /// <summary>
        /// Does nothing unless a retry source exists, so repeated calls from ScheduleRetry and
        /// CheckLoginState log the recovery message at most once per started retry.
        /// </summary>
        private void CancelRetry()
        {
            try
            {
                if (activationCancellation != null)
                {
                    activationCancellation.Cancel();
                    activationCancellation.Dispose();
                    activationCancellation = null;
                    activationTask = null;
                    Logger.LogInformation("☁️ 雲端同步 fallback 重試已恢復正常。", "StopBackgroundSyncRetryWorker", "App.xaml.cs", 1248);
                }
            }
            catch
            {
                // ignore shutdown cancellation races
            }
        }

        /// <summary>
        /// Joins the retryDelays entries with " -&gt; ". A zero delay prints as 立即 and every other
        /// delay prints in whole minutes; for example, delays of 0, 5 and 30 minutes give "立即 -&gt;
        /// 5 分鐘 -&gt; 30 分鐘".
        /// </summary>
        private static string FormatRetryDelays()
        {
            return string.Join(" -> ", retryDelays.Select(delay => delay == TimeSpan.Zero ? "立即" : $"{delay.TotalMinutes:0} 分鐘"));
        }

        /// <summary>
        /// Queues RefreshShellWindow on the main window's dispatcher so the shell refresh runs on
        /// the UI thread; with no main window nothing happens.
        /// </summary>
        private void NotifyWindowMessage(string message)
        {
            mainAppWindow?.DispatcherQueue.TryEnqueue(RefreshShellWindow);
        }

        /// <summary>
        /// Forwards the notice's message and revision, plus a fixed StringTable value, to
        /// HandleRevisionAsync without awaiting it.
        /// </summary>
        private void HandleReferralBindMessage(RevisionNotice notice)
        {
            _ = HandleRevisionAsync(notice.Message, notice.Revision, StringTable.StringAt650());
        }

        /// <summary>
        /// Always stops any pending retry first. A logged-in user resets servicesStarted and keeps
        /// the referral center open; otherwise the referral center window is closed.
        /// </summary>
        private void CheckLoginState()
        {
            CancelRetry();
            if (AuthService.IsLoggedIn)
            {
                servicesStarted = false;
                return;
            }

            CloseReferralCenter();
        }

        /// <summary>
        /// Asks the main view model to refresh its entitlement texts from local state. A missing
        /// registration does nothing and any failure is swallowed, since this only refreshes what
        /// is shown.
        /// </summary>
        private void SyncEntitlementTexts()
        {
            try
            {
                var mainViewModel = Services.GetService<MainWindowViewModel>();
                mainViewModel?.SyncEntitlementTextsFromLocalState();
            }
            catch
            {
                // ignore visual refresh failure
            }
        }

        /// <summary>
        /// Unpackaged only, and only once a main window exists. The main window is brought into
        /// view first, then a single login window is reused or created. A non-blank
        /// suggestedMessage is shown as an error on that window.
        /// </summary>
        public void ShowLoginWindow(string? suggestedMessage = null)
        {
            if (PackageDetector.IsPackaged())
            {
                return;
            }

            if (mainAppWindow == null)
            {
                return;
            }

            if (!mainAppWindow.Visible)
            {
                // MainWindow2 restores its own placement instead of a plain Activate.
                if (mainAppWindow is MainWindow2 shellWindow)
                {
                    shellWindow.RefreshPlacement();
                }
                else
                {
                    mainAppWindow.Activate();
                }
            }

            try
            {
                if (loginWindow == null)
                {
                    var viewModel = ActivatorUtilities.CreateInstance<LoginViewModel>(Services);
                    if (!string.IsNullOrWhiteSpace(suggestedMessage))
                    {
                        viewModel.ShowError(suggestedMessage);
                    }

                    var window = new LoginWindow(viewModel);
                    // loginWindow is assigned only after construction and the close callback
                    // succeed, so a throw here leaves the field null and the next call tries
                    // again.
                    WindowDetacher.AttachToWindow(window, OnLoginWindowClosed);
                    loginWindow = window;
                }
                else if (!string.IsNullOrWhiteSpace(suggestedMessage) && loginWindow is LoginWindow existingWindow)
                {
                    existingWindow.ViewModel.ShowError(suggestedMessage);
                }

                loginWindow.Activate();
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    $"啟動登入視窗失敗: {ex.GetType().Name}, HResult={ex.HResult.ToString(StringTable.StringAt653())}, Message={ex.Message}",
                    "ShowLoginWindow",
                    "App.xaml.cs",
                    1566);
            }
        }

        public void OpenPurchaseDefault() => OpenPurchase(PurchaseEntryPoint.Purchase);

        /// <summary>
        /// A Backup server type opens the backup entry point; any other type, or a null product,
        /// opens the main service entry point.
        /// </summary>
        public void OpenPurchaseForProduct(PurchaseProduct product)
        {
            OpenPurchase(product?.ServerType == PlatformConfig.ServerType.Backup
                ? PurchaseEntryPoint.BackupService
                : PurchaseEntryPoint.MainService);
        }

        /// <summary>
        /// The first call builds the view model, initializes it with entryPoint and keeps it in
        /// purchaseViewModel for later calls. Later calls resolve entryPoint through
        /// PurchaseNavigation: a selected server type opens that offer and reloads, otherwise the
        /// comparison view opens.
        /// </summary>
        public void OpenPurchase(PurchaseEntryPoint entryPoint)
        {
            try
            {
                if (purchaseWindow == null)
                {
                    var viewModel = ActivatorUtilities.CreateInstance<PurchaseViewModel>(Services);
                    purchaseViewModel = viewModel;
                    viewModel.Initialize(entryPoint);
                    var window = new PurchaseWindow(viewModel);
                    window.InitializeViewModel(viewModel);
                    WindowDetacher.AttachToWindow(window, OnPurchaseWindowClosed);
                    purchaseWindow = window;
                }
                else
                {
                    var state = PurchaseNavigation.Resolve(entryPoint);
                    // The property pattern binds serverType only when SelectedServerType is
                    // non-null.
                    if (state.SelectedServerType is { } serverType)
                    {
                        purchaseViewModel?.SelectOfferAndOpenOffers(serverType);
                        purchaseViewModel?.LoadAsync();
                    }
                    else
                    {
                        purchaseViewModel?.OpenComparison();
                    }
                }

                purchaseWindow.Activate();
                Logger.LogInformation("開啟購買視窗", "OpenPurchaseWindow", "App.xaml.cs", 1621);
            }
            catch (Exception ex)
            {
                Logger.LogError("開啟購買視窗失敗", ex, "OpenPurchaseWindow", "App.xaml.cs", 1625);
            }
        }

        /// <summary>
        /// Creates the marketplace window once. The plugin guide is attached to it on every open,
        /// after activation.
        /// </summary>
        public void OpenMarketplace()
        {
            try
            {
                if (marketplaceWindow == null)
                {
                    var window = new PluginMarketplaceWindow();
                    var viewModel = ActivatorUtilities.CreateInstance<PluginMarketplaceViewModel>(Services);
                    window.InitializeViewModel(viewModel);
                    WindowDetacher.AttachToWindow(window, OnMarketplaceWindowClosed);
                    marketplaceWindow = window;
                }

                marketplaceWindow.Activate();
                // The cast assumes the field holds a PluginMarketplaceWindow; any other type
                // throws InvalidCastException, which the catch logs.
                PluginGuide.AttachMarketplace((PluginMarketplaceWindow)marketplaceWindow);
                Logger.LogInformation("開啟插件市集視窗", "OpenPluginMarketplaceWindow", "App.xaml.cs", 1647);
            }
            catch (Exception ex)
            {
                Logger.LogError("開啟插件市集視窗失敗", ex, "OpenPluginMarketplaceWindow", "App.xaml.cs", 1651);
            }
        }

        /// <summary>
        /// A null device is ignored. One control window is shared across devices: a later call
        /// retargets it with UpdateDevice instead of opening a second window.
        /// </summary>
        public void OpenDeviceWindow(DeviceModel device)
        {
            if (device is null)
            {
                return;
            }

            try
            {
                if (deviceControlWindow == null)
                {
                    var window = new DeviceControlWindow(device);
                    WindowDetacher.AttachToWindow(window, OnDeviceControlWindowClosed);
                    deviceControlWindow = window;
                }
                else
                {
                    deviceControlWindow.UpdateDevice(device);
                }

                deviceControlWindow.Activate();
                Logger.LogInformation("✅ 開啟設備控制視窗: " + device.DisplayName, "OpenDeviceControlWindow", "App.xaml.cs", 1676);
            }
            catch (Exception ex)
            {
                Logger.LogError("❌ 開啟設備控制視窗失敗", ex, "OpenDeviceControlWindow", "App.xaml.cs", 1680);
            }
        }

        /// <summary>
        /// Same create-once pattern: the window is built and given its close callback on first use,
        /// and every call activates it.
        /// </summary>
        public void OpenUsbCaptureHelper()
        {
            try
            {
                if (usbCaptureHelperWindow == null)
                {
                    var window = new UsbCaptureHelperWindow();
                    WindowDetacher.AttachToWindow(window, OnUsbCaptureWindowClosed);
                    usbCaptureHelperWindow = window;
                }

                usbCaptureHelperWindow.Activate();
                Logger.LogInformation("开启 USB 抓包辅助窗口", "OpenUsbCaptureHelperWindow", "App.xaml.cs", 1696);
            }
            catch (Exception ex)
            {
                Logger.LogError("开启 USB 抓包辅助窗口失败", ex, "OpenUsbCaptureHelperWindow", "App.xaml.cs", 1700);
            }
        }

        /// <summary>
        /// Same create-once pattern as the USB helper, with its own field and close callback.
        /// </summary>
        public void OpenBluetoothCaptureHelper()
        {
            try
            {
                if (bluetoothCaptureHelperWindow == null)
                {
                    var window = new BluetoothCaptureHelperWindow();
                    WindowDetacher.AttachToWindow(window, OnBluetoothCaptureWindowClosed);
                    bluetoothCaptureHelperWindow = window;
                }

                bluetoothCaptureHelperWindow.Activate();
                Logger.LogInformation("开启蓝牙抓包辅助窗口", "OpenBluetoothCaptureHelperWindow", "App.xaml.cs", 1716);
            }
            catch (Exception ex)
            {
                Logger.LogError("开启蓝牙抓包辅助窗口失败", ex, "OpenBluetoothCaptureHelperWindow", "App.xaml.cs", 1720);
            }
        }

        /// <summary>
        /// Same create-once pattern. The field is also read by RefreshExportSwitches to push
        /// settings changes into the open window.
        /// </summary>
        public void OpenExternalDisplaySettings()
        {
            try
            {
                if (externalDisplaySettingsWindow == null)
                {
                    var window = new ExternalDisplaySettingsWindow();
                    WindowDetacher.AttachToWindow(window, OnExternalDisplayWindowClosed);
                    externalDisplaySettingsWindow = window;
                }

                externalDisplaySettingsWindow.Activate();
                Logger.LogInformation("开启外部显示设备设定窗口", "OpenExternalDisplaySettingsWindow", "App.xaml.cs", 1736);
            }
            catch (Exception ex)
            {
                Logger.LogError("开启外部显示设备设定窗口失败", ex, "OpenExternalDisplaySettingsWindow", "App.xaml.cs", 1740);
            }
        }

        /// <summary>
        /// Does nothing when the settings window is not open; failures are logged, not thrown.
        /// </summary>
        public void RefreshExportSwitches()
        {
            try
            {
                externalDisplaySettingsWindow?.RefreshExportSwitchesFromSettings();
            }
            catch (Exception ex)
            {
                Logger.LogError($"刷新外部显示设备设定窗口失败: {ex.Message}", "RefreshExternalDisplaySettingsWindow", "App.xaml.cs", 1752);
            }
        }

        /// <summary>
        /// The public entry point also reopens every saved split-device widget.
        /// </summary>
        public void ShowWidget() => ShowWidgetWindows(true);

        /// <summary>
        /// Chooses between two layouts. With the widget background disabled, split ids are merged,
        /// the main widget closes and every device gets its own window, then the suspend state is
        /// applied. Otherwise splits are reconciled and the main widget is reused or created. The
        /// devices hook is installed first and is idempotent.
        /// </summary>
        private void ShowWidgetWindows(bool restoreSplitDevices)
        {
            try
            {
                HookDevicesChanged();
                // Only chooses which StringTable text to log, based on whether a main widget
                // already exists.
                var windowState = widgetWindow == null ? StringTable.StringAt677() : StringTable.StringAt676();
                Logger.LogInformation(StringTable.StringAt678() + windowState, StringTable.StringAt679(), "App.xaml.cs", 1768);

                if (AppSettings.WidgetBackgroundDisabled)
                {
                    Logger.LogInformation(StringTable.StringAt680(), StringTable.StringAt679(), "App.xaml.cs", 1772);
                    MergeSplitDeviceIds();
                    CloseWidgetWindow();
                    RestoreSplitDeviceWidgets();
                    ApplySuspendState(true);
                    return;
                }

                var splitChanged = ReconcileSplitDevices();
                // An existing main widget is refreshed only when reconciling changed the split
                // set; otherwise it is left as is.
                if (widgetWindow != null)
                {
                    if (splitChanged)
                    {
                        widgetWindow.Refresh();
                    }
                    return;
                }

                var mainViewModel = Services.GetRequiredService<MainWindowViewModel>();
                Logger.LogInformation(
                    StringTable.StringAt681() + AppSettings.WidgetMainAlwaysOnTop + StringTable.StringAt682() + AppSettings.WidgetMousePassthroughEnabled,
                    StringTable.StringAt679(),
                    "App.xaml.cs",
                    1793);
                Logger.LogInformation(StringTable.StringAt683() + mainViewModel.GetHashCode(), StringTable.StringAt679(), "App.xaml.cs", 1794);

                // A null device id makes this the main widget rather than a per-device one.
                var window = new WidgetWindow(mainViewModel, null);
                WindowDetacher.AttachToWindow(window, (_, _) =>
                {
                    // Clears the field only if it still refers to this window, so closing an old
                    // widget cannot erase a newer one.
                    if (ReferenceEquals(widgetWindow, window))
                    {
                        widgetWindow = null;
                    }
                });
                widgetWindow = window;
                window.Activate();
                Logger.LogInformation(StringTable.StringAt684(), StringTable.StringAt679(), "App.xaml.cs", 1809);

                // RemoveSplitDevice passes false so that re-showing the main widget does not also
                // reopen the split windows.
                if (restoreSplitDevices)
                {
                    RestoreSplitDeviceWidgets();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(StringTable.StringAt685(), ex, StringTable.StringAt679(), "App.xaml.cs", 1819);
            }
        }

        /// <summary>
        /// Looks up the id in a fixed order: active, then stopped, then hidden, then create. An id
        /// found in more than one dictionary is served by the first match. Blank ids are ignored.
        /// </summary>
        public void ShowDeviceWidget(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return;
            }

            try
            {
                if (activeWidgets.TryGetValue(deviceId, out var activeWindow))
                {
                    activeWindow.Refresh(StringTable.StringAt686() + deviceId + StringTable.StringAt687());
                    activeWindow.Activate();
                    return;
                }

                if (stoppedWidgets.TryGetValue(deviceId, out var stoppedWindow))
                {
                    // The pending task for this id is cancelled before the stopped window is
                    // reused. Clearing handledDeviceIds lets the id be handled again later.
                    CancelWidgetTask(deviceId);
                    stoppedWidgets.Remove(deviceId);
                    activeWidgets[deviceId] = stoppedWindow;
                    handledDeviceIds.Remove(deviceId);
                    stoppedWindow.Refresh(StringTable.StringAt688() + deviceId + StringTable.StringAt687());
                    stoppedWindow.Activate();
                    Logger.LogInformation(StringTable.StringAt689() + deviceId, StringTable.StringAt690(), "App.xaml.cs", 1848);
                    return;
                }

                // A hidden window is moved back into activeWidgets instead of building a new one.
                if (hiddenDeviceWindows.TryGetValue(deviceId, out var hiddenWindow))
                {
                    hiddenDeviceWindows.Remove(deviceId);
                    activeWidgets[deviceId] = hiddenWindow;
                    hiddenWindow.Refresh(StringTable.StringAt691() + deviceId + StringTable.StringAt687());
                    hiddenWindow.Activate();
                    Logger.LogInformation(StringTable.StringAt692() + deviceId, StringTable.StringAt690(), "App.xaml.cs", 1858);
                    return;
                }

                var mainViewModel = Services.GetRequiredService<MainWindowViewModel>();
                Logger.LogInformation(
                    StringTable.StringAt693() + deviceId + StringTable.StringAt694() + AppSettings.WidgetMainAlwaysOnTop + StringTable.StringAt682() + AppSettings.WidgetMousePassthroughEnabled,
                    StringTable.StringAt690(),
                    "App.xaml.cs",
                    1863);

                var window = new WidgetWindow(mainViewModel, deviceId);
                // Removal checks identity so a replacement window stored under the same id is
                // not dropped when the old one closes; a close by the user also un-splits the device.
                WindowDetacher.AttachToWindow(window, new DeviceWidgetContext { Owner = this, Key = deviceId, Window = window }.OnWindowClosedCleanup);
                activeWidgets[deviceId] = window;
                window.Activate();
                Logger.LogInformation(StringTable.StringAt695() + deviceId, StringTable.StringAt690(), "App.xaml.cs", 1894);
            }
            catch (Exception ex)
            {
                Logger.LogError(StringTable.StringAt696() + deviceId, ex, StringTable.StringAt690(), "App.xaml.cs", 1898);
            }
        }

        /// <summary>
        /// Un-splits one device. It is removed from the split list and from the auto-split list
        /// (compared case-insensitively), and its active window is paused. The main widget is then
        /// re-shown when widgets are enabled and the background is on. For example, auto-split
        /// ["AA:01","bb:02"] with deviceId "BB:02" leaves ["AA:01"].
        /// </summary>
        public void RemoveSplitDevice(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return;
            }

            try
            {
                AppSettings.RemoveSplitDevice(deviceId);
                AppSettings.WidgetBackgroundAutoSplitDeviceIds = AppSettings.WidgetBackgroundAutoSplitDeviceIds
                    .Where(id => !string.Equals(id, deviceId, StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                // Only an active window is paused; stopped or hidden windows for the id stay where
                // they are.
                if (activeWidgets.TryGetValue(deviceId, out var window))
                {
                    PauseWidget(deviceId, window, StringTable.StringAt697());
                }

                if (!AppSettings.WidgetBackgroundDisabled && AppSettings.WidgetEnabled)
                {
                    ShowWidgetWindows(false);
                    widgetWindow?.Refresh();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(StringTable.StringAt698() + deviceId, ex, StringTable.StringAt699(), "App.xaml.cs", 1929);
            }
        }

        /// <summary>
        /// Blank ids in settings are skipped. Each remaining id goes through ShowDeviceWidget, so
        /// existing windows are reused rather than duplicated.
        /// </summary>
        private void RestoreSplitDeviceWidgets()
        {
            foreach (var deviceId in AppSettings.WidgetSplitDeviceIds)
            {
                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    ShowDeviceWidget(deviceId);
                }
            }
        }

        /// <summary>
        /// Same create-once pattern as the other settings windows.
        /// </summary>
        public void OpenUnifiedApiSettings()
        {
            try
            {
                if (unifiedApiSettingsWindow == null)
                {
                    var window = new UnifiedApiSettingsWindow();
                    WindowDetacher.AttachToWindow(window, OnUnifiedApiWindowClosed);
                    unifiedApiSettingsWindow = window;
                }

                unifiedApiSettingsWindow.Activate();
                Logger.LogInformation("开启 统一接口 设置窗口", "OpenUnifiedApiSettingsWindow", "App.xaml.cs", 2045);
            }
            catch (Exception ex)
            {
                Logger.LogError("开启 统一接口 设置窗口失败", ex, "OpenUnifiedApiSettingsWindow", "App.xaml.cs", 2049);
            }
        }

        /// <summary>
        /// The finally block clears the field even if Close throws, so later calls return early
        /// instead of closing the window twice.
        /// </summary>
        public void CloseReferralCenter()
        {
            if (referralCenterWindow is null)
            {
                return;
            }

            try
            {
                referralCenterWindow.Close();
            }
            catch
            {
                // ignore close race during shutdown/sign-out
            }
            finally
            {
                referralCenterWindow = null;
            }
        }

        /// <summary>
        /// Subscribes to the main view model's device collection once. devicesHooked is set only
        /// after a successful subscribe, so a failure lets the next call retry.
        /// </summary>
        private void HookDevicesChanged()
        {
            if (devicesHooked)
            {
                return;
            }

            try
            {
                var viewModel = Services.GetRequiredService<MainWindowViewModel>();
                // Removing the handler before adding it means a repeated subscribe can never
                // attach OnDevicesChanged twice.
                viewModel.Devices.CollectionChanged -= OnDevicesChanged;
                viewModel.Devices.CollectionChanged += OnDevicesChanged;
                devicesHooked = true;
                Logger.LogInformation("已啟動主視窗的 ViewModel 設備更新 (資料改由 MainWindow timer 注入 Main)", "InitializeTimer", "App.xaml.cs", 2174);
            }
            catch (Exception ex)
            {
                Logger.LogError("訂閱定時器失敗: " + ex.Message, "InitializeTimer", "App.xaml.cs", 2178);
            }
        }

        /// <summary>
        /// Reacts only when widgets are enabled and the widget background is disabled, which is the
        /// per-device split layout from ShowWidgetWindows. For example, enabled with the background
        /// on returns at once; enabled with the background off schedules a split.
        /// </summary>
        private void OnDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (!AppSettings.WidgetEnabled ||
                !AppSettings.WidgetBackgroundDisabled)
            {
                return;
            }

            ScheduleSplit(StringTable.StringAt706());
        }
    }
}
