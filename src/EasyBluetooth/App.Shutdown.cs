/*
 * Closes the app down and manages the app's secondary windows. Each secondary window lives in its
 * own field and is created on demand by a Show or Ensure method, which registers a Closed handler
 * through WindowDetacher. Each Closed handler clears its field only when the closing window is
 * still the stored one. Shutdown works through a fixed order: background services first, then the
 * widget window, the device widgets, the secondary windows and the main window, then disposable
 * services, and finally Application.Current.Exit. Every step has its own try block, so one failure
 * does not skip the rest.
 */
using CommunityToolkit.Mvvm.Input;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using EasyBluetooth.Views;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using Microsoft.UI.Dispatching;
using WinRT;
using App.Controls;
using App.Taskbar;
using BatteryMonitoring;
using BatteryMonitor = BatteryMonitoring.BatteryMonitor;
using DeviceProfiles;
using Localization2;
using EasyBluetooth.Properties;

namespace EasyBluetooth
{
    public partial class App
    {
        /// <summary>
        /// Timing constants shared by the other parts of this partial class. They are static
        /// readonly, so they are fixed for the life of the process.
        /// </summary>
        private static readonly TimeSpan pollInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan shortDelay = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan refreshInterval = TimeSpan.FromDays(1);
        private static readonly TimeSpan requestTimeout = TimeSpan.FromSeconds(45);
        /// <summary>
        /// Read once, when the type is initialized, from VerificationRetry.RetryDelays.
        /// </summary>
        private static readonly TimeSpan[] retryDelays = VerificationRetry.RetryDelays;
        private static readonly TimeSpan debounceDelay = TimeSpan.FromMilliseconds(400);
        private static readonly TimeSpan animationDelay = TimeSpan.FromMilliseconds(1200);

        /// <summary>
        /// Joins three parts with '|' and formats ModelPid as uppercase hex padded to at least four
        /// digits. For example, key K, role R and a pid of 31 give "K|R|001F". A pid above 0xFFFF
        /// is not cut off, so 0x12345 gives "K|R|12345".
        /// </summary>
        internal static string FormatKeyDescription(DeviceIdentity2 device)
        {
            return $"{device.PhysicalKey}|{device.Role}|{device.ModelPid:X4}";
        }

        /// <summary>
        /// Hands off to RunPostLoginAsync and does nothing else.
        /// </summary>
        private void RunPendingTasks()
        {
            RunPostLoginAsync();
        }

        /// <summary>
        /// Resolves the monitor from the service container. GetService returns null when the type
        /// is not registered, and then nothing starts. Every exception is swallowed, so a monitor
        /// that fails to start does not stop the caller.
        /// </summary>
        private void StartBatteryMonitor()
        {
            try
            {
                // This local shadows the batteryMonitor member that Shutdown disposes. This method
                // does not assign that member.
                var batteryMonitor = Services.GetService<BatteryMonitor>();
                if (batteryMonitor != null)
                {
                    batteryMonitor.Start();
                }
            }
            catch
            {
            }
        }

        private void RunDeferredTasks()
        {
            StartInitialization();
        }

        private void RefreshShellWindow()
        {
            // The pattern match skips windows that are not MainWindow2, including when
            // mainAppWindow is null.
            if (mainAppWindow is MainWindow2 mainWindow)
            {
                mainWindow.RefreshPlacement();
            }
        }

        /// <summary>
        /// The result is whatever PackageDetector.IsPackaged returns, with nothing else checked.
        /// </summary>
        private static bool CheckLicenseStatus()
        {
            return PackageDetector.IsPackaged();
        }

        private void OnLoginWindowClosed(Window sender, WindowEventArgs e)
        {
            // A window that closes after its field was replaced or cleared must not null out the
            // newer window, so the handler acts only on the window it still holds.
            if (!ReferenceEquals(loginWindow, sender))
            {
                return;
            }

            loginWindow = null;

            // If the user closes the login window without being logged in, any login the purchase
            // flow is waiting on is cancelled. The null-conditional covers the case where the
            // purchase window, and with it its view model, has already closed.
            if (!AuthService.IsLoggedIn)
            {
                purchaseViewModel?.CancelPendingLogin();
            }
        }

        private void OnPurchaseWindowClosed(Window sender, WindowEventArgs e)
        {
            if (!ReferenceEquals(purchaseWindow, sender))
            {
                return;
            }

            purchaseWindow = null;
            // The purchase view model is tied to the purchase window and is dropped with it. The next
            // purchase window gets a fresh one.
            purchaseViewModel = null;
        }

        /// <summary>
        /// Same guard as the login handler: the field is cleared only when the stored window is the
        /// one that closed. The handlers below follow the same pattern for their own fields.
        /// </summary>
        private void OnMarketplaceWindowClosed(Window sender, WindowEventArgs e)
        {
            if (ReferenceEquals(marketplaceWindow, sender))
            {
                marketplaceWindow = null;
            }
        }

        private void OnDeviceControlWindowClosed(Window sender, WindowEventArgs e)
        {
            if (ReferenceEquals(deviceControlWindow, sender))
            {
                deviceControlWindow = null;
            }
        }

        private void OnUsbCaptureWindowClosed(Window sender, WindowEventArgs e)
        {
            if (ReferenceEquals(usbCaptureHelperWindow, sender))
            {
                usbCaptureHelperWindow = null;
            }
        }

        private void OnBluetoothCaptureWindowClosed(Window sender, WindowEventArgs e)
        {
            if (ReferenceEquals(bluetoothCaptureHelperWindow, sender))
            {
                bluetoothCaptureHelperWindow = null;
            }
        }

        private void OnExternalDisplayWindowClosed(Window sender, WindowEventArgs e)
        {
            if (ReferenceEquals(externalDisplaySettingsWindow, sender))
            {
                externalDisplaySettingsWindow = null;
            }
        }

        private void OnUnifiedApiWindowClosed(Window sender, WindowEventArgs e)
        {
            if (ReferenceEquals(unifiedApiSettingsWindow, sender))
            {
                unifiedApiSettingsWindow = null;
            }
        }

        private void OnReferralWindowClosed(Window sender, WindowEventArgs e)
        {
            if (ReferenceEquals(referralCenterWindow, sender))
            {
                referralCenterWindow = null;
            }
        }

        private void OnSettingsWindowClosed(Window sender, WindowEventArgs e)
        {
            if (ReferenceEquals(settingsWindow, sender))
            {
                settingsWindow = null;
            }
        }

        private void OnAboutWindowClosed(Window sender, WindowEventArgs e)
        {
            if (ReferenceEquals(aboutWindow, sender))
            {
                aboutWindow = null;
            }
        }

        private void OnFeedbackWindowClosed(Window sender, WindowEventArgs e)
        {
            if (ReferenceEquals(feedbackWindow, sender))
            {
                feedbackWindow = null;
            }
        }

        /// <summary>
        /// Must run on the UI thread that owns the windows, because it closes them directly.
        /// </summary>
        public void Shutdown()
        {
            // The entitlement manager is stopped before anything else and outside the try block. A
            // throw here would end Shutdown before Exit is called.
            Services.GetService<EntitlementManager>()?.Stop();
            Logger.Info(Strings.Logger.On_Exit, LogCategory.Lifecycle);
            // Set before any teardown starts and never reset here, so it stays set through the
            // rest of shutdown.
            isBatchUpdating = true;

            try
            {
                // Retry, refresh timer and device polling are stopped before any window is closed.
                // If one of these calls throws, the outer catch logs the error and still exits,
                // but every later step is skipped.
                CancelRetry();
                StopRefreshTimer();
                StopDevicePolling();
                Logger.Info(Strings.Logger.On_Exit_Services_Stopped, LogCategory.Lifecycle);

                if (widgetWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Widget_Window, LogCategory.Lifecycle);
                    // Failures while preparing the widget window are ignored, so Close is still
                    // tried either way.
                    try
                    {
                        widgetWindow.PrepareForExit(true);
                    }
                    catch
                    {
                    }

                    try
                    {
                        widgetWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Widget_Window, ex, LogCategory.Lifecycle);
                    }

                    // The field is cleared even if Close threw, so nothing later reaches a
                    // half-closed window.
                    widgetWindow = null;
                }

                if (activeWidgets.Count > 0)
                {
                    Logger.Info($"{Strings.Logger.On_Exit_Closing_Device_Widgets}{activeWidgets.Count}", LogCategory.Lifecycle);
                    // A snapshot is taken first, so any change PauseWidget makes to activeWidgets
                    // cannot disturb this loop. Each widget has its own try, so one failure does
                    // not leave the others running.
                    var widgets = activeWidgets.ToList();
                    for (int i = 0; i < widgets.Count; i++)
                    {
                        try
                        {
                            // The category goes in as its enum name string, "Lifecycle".
                            PauseWidget(widgets[i].Key, widgets[i].Value, LogCategory.Lifecycle.ToString());
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(Strings.Logger.Error_Closing_Device_Widget, ex, LogCategory.Lifecycle);
                        }
                    }
                }

                if (settingsWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Settings_Window, LogCategory.Lifecycle);
                    try
                    {
                        // Calls CloseForShutdown instead of Close. This window is created with
                        // EnableReuse and shown through ShowForReuse in EnsureSettingsWindow.
                        settingsWindow.CloseForShutdown();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Settings_Window, ex, LogCategory.Lifecycle);
                    }

                    settingsWindow = null;
                }

                if (purchaseWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Login_Window, LogCategory.Lifecycle);
                    try
                    {
                        purchaseWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Login_Window, ex, LogCategory.Lifecycle);
                    }

                    // As with every window below, the field is cleared whether or not Close
                    // succeeded.
                    purchaseWindow = null;
                }

                if (marketplaceWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Diagnostics_Window, LogCategory.Lifecycle);
                    try
                    {
                        marketplaceWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Diagnostics_Window, ex, LogCategory.Lifecycle);
                    }

                    marketplaceWindow = null;
                }

                if (unifiedApiSettingsWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Unified_Api_Window, LogCategory.Lifecycle);
                    try
                    {
                        unifiedApiSettingsWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Unified_Api_Window, ex, LogCategory.Lifecycle);
                    }

                    unifiedApiSettingsWindow = null;
                }

                if (deviceControlWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Device_Control_Window, LogCategory.Lifecycle);
                    try
                    {
                        deviceControlWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Device_Control_Window, ex, LogCategory.Lifecycle);
                    }

                    deviceControlWindow = null;
                }

                if (usbCaptureHelperWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Usb_Capture_Window, LogCategory.Lifecycle);
                    try
                    {
                        usbCaptureHelperWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Usb_Capture_Window, ex, LogCategory.Lifecycle);
                    }

                    usbCaptureHelperWindow = null;
                }

                if (bluetoothCaptureHelperWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Bluetooth_Capture_Window, LogCategory.Lifecycle);
                    try
                    {
                        bluetoothCaptureHelperWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Bluetooth_Capture_Window, ex, LogCategory.Lifecycle);
                    }

                    bluetoothCaptureHelperWindow = null;
                }

                if (feedbackWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Feedback_Window, LogCategory.Lifecycle);
                    try
                    {
                        feedbackWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Feedback_Window, ex, LogCategory.Lifecycle);
                    }

                    feedbackWindow = null;
                }

                if (loginWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Secondary_Feedback_Window, LogCategory.Lifecycle);
                    try
                    {
                        loginWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Secondary_Feedback_Window, ex, LogCategory.Lifecycle);
                    }

                    loginWindow = null;
                }

                if (referralCenterWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Referral_Window, LogCategory.Lifecycle);
                    try
                    {
                        referralCenterWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Referral_Window, ex, LogCategory.Lifecycle);
                    }

                    referralCenterWindow = null;
                }

                if (mainAppWindow != null)
                {
                    Logger.Info(Strings.Logger.On_Exit_Closing_Main_Window, LogCategory.Lifecycle);
                    // Dispose2 runs before Close, and its errors are ignored, so Close is still
                    // tried. Unlike the other windows, mainAppWindow is not set to null here.
                    if (mainAppWindow is MainWindow2 mainWindow)
                    {
                        try
                        {
                            mainWindow.Dispose2();
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        mainAppWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Strings.Logger.Error_Closing_Main_Window, ex, LogCategory.Lifecycle);
                    }
                }

                // From here on, each service is disposed in its own try. Failures are logged as
                // warnings with only the exception message, while window errors above go to Error
                // with the full exception.
                try
                {
                    batteryMonitor?.Dispose();
                    Logger.Info(Strings.Logger.On_Exit_Battery_Monitor_Disposed, LogCategory.Lifecycle);
                }
                catch (Exception ex)
                {
                    Logger.Warning(Strings.Logger.Error_Disposing_Battery_Monitor + ex.Message, LogCategory.Lifecycle);
                }

                try
                {
                    unifiedApiServer?.Dispose();
                    Logger.Info(Strings.Logger.On_Exit_Unified_Api_Server_Disposed, LogCategory.Lifecycle);
                }
                catch (Exception ex)
                {
                    Logger.Warning(Strings.Logger.Error_Disposing_Unified_Api_Server + ex.Message, LogCategory.Lifecycle);
                }

                try
                {
                    gameBarPipeHost?.Dispose();
                    Logger.Info(Strings.Logger.On_Exit_Game_Bar_Pipe_Host_Disposed, LogCategory.Lifecycle);
                }
                catch (Exception ex)
                {
                    Logger.Warning(Strings.Logger.Error_Disposing_Game_Bar_Pipe_Host + ex.Message, LogCategory.Lifecycle);
                }

                try
                {
                    osdStatusMonitor?.Dispose();
                    Logger.Info(Strings.Logger.On_Exit_Osd_Status_Monitor_Disposed, LogCategory.Lifecycle);
                }
                catch (Exception ex)
                {
                    Logger.Warning(Strings.Logger.Error_Disposing_Osd_Status_Monitor + ex.Message, LogCategory.Lifecycle);
                }

                try
                {
                    // The tray controller comes from the service container. A missing registration
                    // gives null and is skipped, and no success entry is logged.
                    Services.GetService<TrayController>()?.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Warning(Strings.Logger.Error_Disposing_Tray_Controller + ex.Message, LogCategory.Lifecycle);
                }

                try
                {
                    snapshotPoller?.Dispose();
                    Logger.Info(Strings.Logger.On_Exit_Snapshot_Poller_Disposed, LogCategory.Lifecycle);
                }
                catch (Exception ex)
                {
                    Logger.Warning(Strings.Logger.Error_Disposing_Snapshot_Poller + ex.Message, LogCategory.Lifecycle);
                }

                // These two disposals share one try block. If displayStateMonitor.Dispose throws, the
                // LightingController is not disposed.
                try
                {
                    displayStateMonitor?.Dispose();
                    Services.GetService<LightingController>()?.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Warning(Strings.Logger.Error_Disposing_Lighting + ex.Message, LogCategory.Lifecycle);
                }

                try
                {
                    lightingKeepAlive?.Dispose();
                    Logger.Info(Strings.Logger.On_Exit_Lighting_Keep_Alive_Disposed, LogCategory.Lifecycle);
                }
                catch (Exception ex)
                {
                    Logger.Warning(Strings.Logger.Error_Disposing_Lighting_Keep_Alive + ex.Message, LogCategory.Lifecycle);
                }

                try
                {
                    hotkeyManager?.Dispose();
                    Logger.Info(Strings.Logger.On_Exit_Hotkey_Manager_Disposed, LogCategory.Lifecycle);
                }
                catch (Exception ex)
                {
                    Logger.Warning(Strings.Logger.Error_Disposing_Hotkey_Manager + ex.Message, LogCategory.Lifecycle);
                }

                try
                {
                    hudPresenter?.Dispose();
                    Logger.Info(Strings.Logger.On_Exit_Hud_Presenter_Disposed, LogCategory.Lifecycle);
                }
                catch (Exception ex)
                {
                    Logger.Warning(Strings.Logger.Error_Disposing_Hud_Presenter + ex.Message, LogCategory.Lifecycle);
                }

                try
                {
                    // Unregistering notifications is the last cleanup step before exit.
                    Services.GetService<NotificationService>()?.Unregister();
                }
                catch (Exception ex)
                {
                    Logger.Warning(Strings.Logger.Error_Unregistering_Notifications + ex.Message, LogCategory.Lifecycle);
                }

                Logger.Info(Strings.Logger.On_Exit_Completed, LogCategory.Lifecycle);
                // Exit is called on the normal path and again in the catch below, so the app asks
                // to exit whether or not cleanup threw.
                Application.Current.Exit();
            }
            catch (Exception ex)
            {
                Logger.Error(Strings.Logger.Error_On_Exit, ex, LogCategory.Lifecycle);
                Application.Current.Exit();
            }

            // Runs after Application.Current.Exit returns, on both paths.
            Logger.Info(Strings.Logger.App_Process_Exit, LogCategory.Lifecycle);
        }

        /// <summary>
        /// Refreshes the shared widget window, then each active device widget. There is no try
        /// here, so an exception from one widget stops the ones after it.
        /// </summary>
        public void RefreshAll()
        {
            if (widgetWindow != null)
            {
                widgetWindow.Refresh();
            }

            foreach (var widget in activeWidgets.Values)
            {
                widget.Refresh();
            }
        }

        /// <summary>
        /// Only turning the feature on needs VIP. With enabled false, the tray is disabled whatever
        /// the VIP state is.
        /// </summary>
        public void SetMultiDeviceEnabled(bool enabled, MainWindowViewModel viewModel)
        {
            // GetRequiredService throws if TrayController is not registered, unlike the GetService
            // calls in Shutdown.
            var trayController = Services.GetRequiredService<TrayController>();
            // Without VIP, the tray setting is never changed here. If the tray is not active, the
            // settings window opens and is asked to turn multi-device on there. Either way the
            // method returns. For example, enabled true, IsVip false and IsActive true does
            // nothing at all.
            if (enabled && !AuthService.IsVip)
            {
                if (!trayController.IsActive)
                {
                    ShowSettingsWindow(viewModel);

                    if (settingsWindow != null)
                    {
                        // The returned task is not awaited, so this method returns before the
                        // settings window finishes the change.
                        settingsWindow.SetTaskbarMultiDeviceEnabledAsync(true);
                    }
                }
                return;
            }

            trayController.SetTrayEnabled(enabled);
        }

        public void OpenMultiDeviceSettings(MainWindowViewModel viewModel)
        {
            // The settings window is shown first, so settingsWindow is set before the taskbar
            // section is opened.
            ShowSettingsWindow(viewModel);
            // The discard marks the task as not awaited, so the call returns while the section may
            // still be opening.
            _ = settingsWindow?.OpenTaskbarMultiDeviceSettingsAsync();
        }

        public void ShowSettingsWindow(MainWindowViewModel viewModel)
        {
            EnsureSettingsWindow(viewModel);
        }

        /// <summary>
        /// Creates the settings window at most once and reuses it for every later call. The view
        /// model is bound only when the window is created. A later call with a different viewModel
        /// still shows the window built with the first one.
        /// </summary>
        internal SettingsWindow EnsureSettingsWindow(MainWindowViewModel viewModel)
        {
            if (settingsWindow == null)
            {
                var window = new SettingsWindow();
                window.InitializeViewModel(viewModel);
                window.EnableReuse();
                // The Closed handler is attached before the field is set. When the window really
                // closes, OnSettingsWindowClosed clears the field and the next call builds a new
                // window.
                WindowDetacher.Attach(window, OnSettingsWindowClosed);
                settingsWindow = window;
            }

            // Runs on every call, new window or reused one, so the caller always gets a shown
            // window.
            settingsWindow.ShowForReuse();
            return settingsWindow;
        }

        /// <summary>
        /// A new window gets the section through its constructor. An open window is moved to the
        /// section instead, so it is never recreated. Either way it is then activated, which brings
        /// an existing window forward.
        /// </summary>
        public void ShowAbout(Models.AboutWindowSection section = Models.AboutWindowSection.About)
        {
            if (aboutWindow == null)
            {
                var window = new AboutWindow(section);
                WindowDetacher.Attach(window, OnAboutWindowClosed);
                aboutWindow = window;
            }
            else
            {
                aboutWindow.NavigateTo(section);
            }

            aboutWindow.Activate();
        }

        /// <summary>
        /// The feedback view model is resolved from the container only when a new window is built.
        /// Later calls reuse the open window and its view model, and only activate it.
        /// </summary>
        public void ShowFeedback()
        {
            if (feedbackWindow == null)
            {
                var viewModel = Services.GetRequiredService<FeedbackViewModel>();
                var window = new FeedbackWindow(viewModel);
                WindowDetacher.Attach(window, OnFeedbackWindowClosed);
                feedbackWindow = window;
            }

            feedbackWindow.Activate();
        }

    }
}
