/*
 * Sizes, places and restores the settings window, and handles its system-option controls:
 * notification mode, startup, tray display, logs and settings import restart. Window placement
 * reads saved values from AppSettings, clamps them through the min-size tracker and falls back to
 * centering on the work area. Toggle handlers share one gate, ShouldIgnoreToggleEvents, so changes
 * made by code are not written back as user choices. Notification and taskbar handlers use busy
 * flags, then rebuild their controls from service state. Methods that await a dialog or a load
 * check _isClosed again before touching the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Controls;
using App.Interop;
using App.Taskbar;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Core;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace EasyBluetooth.Views;

public sealed partial class SettingsWindow
{
    // 恢复窗口状态
    private void RestoreSettingsWindowState()
    {
        // A saved size is used only when both width and height are stored; otherwise the window
        // falls back to 980 by 760 before the minimum-size clamp is applied.
        var hasCustomSize = AppSettings.SettingsWindowWidth.HasValue && AppSettings.SettingsWindowHeight.HasValue;
        var restoreWidth = hasCustomSize ? AppSettings.SettingsWindowWidth!.Value : 980;
        var restoreHeight = hasCustomSize ? AppSettings.SettingsWindowHeight!.Value : 760;
        // The clamp runs before the _appWindow check and is skipped while _minSizeGuard is still
        // null, so the size is left unclamped until InitializeMinSizeGuard has run.
        _minSizeGuard?.ClampToMinSize(ref restoreWidth, ref restoreHeight);

        try
        {
            // Without an AppWindow there is nothing to resize or move, so the saved state is left
            // untouched.
            if (_appWindow == null) return;

            // The window id is needed to find the display the window is on, so the bounds check
            // uses that monitor's work area.
            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            // 恢复窗口大小
            _appWindow.Resize(new SizeInt32(restoreWidth, restoreHeight));

            // 恢复窗口位置，如果没有保存则居中
            if (AppSettings.SettingsWindowX.HasValue && AppSettings.SettingsWindowY.HasValue)
            {
                // 确保窗口在屏幕可见范围内
                var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                if (displayArea != null)
                {
                    // WorkArea covers the display without the taskbar, so the bounds test is done
                    // against the usable region.
                    var workArea = displayArea.WorkArea;
                    // Only the top-left corner is tested, with 100 pixels kept back from the right
                    // and bottom edges; on a 1920-wide work area at X 0, x must fall between 0 and
                    // 1819, or the window is centered instead.
                    var x = AppSettings.SettingsWindowX.Value;
                    var y = AppSettings.SettingsWindowY.Value;

                    // 检查窗口是否在屏幕可见范围内
                    if (x >= workArea.X && x < workArea.X + workArea.Width - 100 &&
                        y >= workArea.Y && y < workArea.Y + workArea.Height - 100)
                    {
                        // Returning here skips centering; every other path, including a missing
                        // display area, ends in CenterSettingsWindow.
                        _appWindow.Move(new PointInt32(x, y));
                        return;
                    }
                }
            }

            // 默认居中显示
            CenterSettingsWindow(restoreWidth, restoreHeight);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the window still opens at whatever size and position it
            // already had.
            Logger.LogWarning($"[SettingsWindow] 恢复窗口状态失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the tracker that enforces a minimum size from GetDynamicMinWindowSizeLogical, passing
    /// 900 by 720 as its other size values.
    /// </summary>
    private void InitializeMinSizeGuard()
    {
        _minSizeGuard = new WindowMinSizeTracker(nameof(SettingsWindow), _windowHandle, GetDynamicMinWindowSizeLogical, 900, 720);
    }

    /// <summary>
    /// Works out a minimum size in logical units from the live layout, so a longer translated hint
    /// or taller nav buttons raise the limit.
    /// </summary>
    private (double width, double height) GetDynamicMinWindowSizeLogical()
    {
        // The second argument is the width used when the nav pane cannot be measured.
        var navW = WindowMinSizeTracker.GetElementWidth(SettingsNavPaneBorder, 264);
        // When the translation is blank or comes back as the key itself, the built-in Chinese hint
        // is measured instead, so the width never rests on a missing resource.
        var hint  = Localizer.Translate("SettingsWindow.AutoSaveHint");
        if (string.IsNullOrWhiteSpace(hint) ||
            string.Equals(hint, "SettingsWindow.AutoSaveHint", StringComparison.Ordinal))
            hint = "提示：所有窗口的大小和位置会自动保存";
        var hintW = WindowMinSizeTracker.MeasureTextWidth(hint, 14);
        // The content column is at least 520 wide; a hint measuring 500 gives 556, which wins over
        // 520.
        var contentMinW = Math.Max(520, hintW + 56);
        // With the nav pane at 264 and a content width of 520, the minimum width is 32 + 12 + 24 +
        // 264 + 520 = 852.
        var minWidth = 32 + 12 + 24 + navW + contentMinW;
        // Each nav button adds its measured height, or the fallback given when it cannot be
        // measured; with every fallback the stack is 3 × 40 + 3 × 36 = 228.
        var navStack = WindowMinSizeTracker.GetElementHeight(GeneralNavButton, 40)
            + WindowMinSizeTracker.GetElementHeight(SystemNavButton, 40)
            + WindowMinSizeTracker.GetElementHeight(AdvancedNavButton, 40)
            + WindowMinSizeTracker.GetElementHeight(PluginMarketplaceButton, 36)
            + WindowMinSizeTracker.GetElementHeight(UsbCaptureHelperButton, 36)
            + WindowMinSizeTracker.GetElementHeight(BluetoothCaptureHelperButton, 36);
        // The fixed parts add 246, so a 228 stack gives a minimum height of 474.
        var minHeight = 160 + navStack + 48 + 14 + 24;
        return (minWidth, minHeight);
    }

    /// <summary>
    /// 居中窗口
    /// </summary>
    private void CenterSettingsWindow(int width, int height)
    {
        // Centering is best effort: any failure is logged and the window stays where it is.
        try
        {
            if (_appWindow == null) return;

            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
            if (displayArea != null)
            {
                var workArea = displayArea.WorkArea;
                // The offset is half the spare room; a 1920 by 1040 work area at the origin and a
                // 980 by 760 window give x = 470 and y = 140. A window larger than the work area
                // gets a negative offset and overflows on both sides.
                var x = workArea.X + (workArea.Width - width) / 2;
                var y = workArea.Y + (workArea.Height - height) / 2;
                _appWindow.Move(new PointInt32(x, y));
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"[SettingsWindow] 居中窗口失败: {ex.Message}");
        }
    }

    private void OnAppWindowChanged(AppWindow sender, object args)
    {
    }

    /// <summary>
    /// Only user changes are handled: selections made while syncing, while a notification action is
    /// running, or while alerts are off are ignored.
    /// </summary>
    private async void AlertModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents() || _isSyncingAlertMode || _isNotificationActionBusy || !AlertSwitch.IsOn)
        {
            return;
        }

        if (AlertModeCombo.SelectedItem is not ComboBoxItem selected)
        {
            return;
        }

        // Choosing sound always succeeds, so it is saved at once without an availability check.
        if (ReferenceEquals(selected, SoundAlertMode))
        {
            AppSettings.UseToastNotification = false;
            UpdateNotificationControls();
            return;
        }

        // Toast mode is saved as on only if the notification service reports it available;
        // otherwise the setting is stored as off and the combo is moved back to sound by
        // UpdateNotificationControls before the dialog explains why.
        var result = _appNotificationService.GetAvailability();
        _notificationAvailability = result.Availability;
        AppSettings.UseToastNotification = result.Success;
        UpdateNotificationControls();
        if (!result.Success)
        {
            await ShowNotificationUnavailableDialogAsync(result);
        }
    }

    private async void TestToastButton_Click(object sender, RoutedEventArgs e)
    {
        // The same check decides whether the test button is enabled, so a click that slips through
        // while busy or unavailable does nothing.
        if (!AvailabilityChecks.CanProceed(AlertSwitch.IsOn, AppSettings.UseToastNotification, _notificationAvailability, _isNotificationActionBusy))
        {
            return;
        }

        // The busy flag disables the combo and the test button while the toast is sent.
        _isNotificationActionBusy = true;
        UpdateNotificationControls();
        var result = _appNotificationService.SendToast(
            Localizer.Translate("SettingsWindow.TestToast.Title"),
            Localizer.Translate("SettingsWindow.TestToast.Body"));

        // The availability from the send result replaces the cached value, so a failed send also
        // changes the status text and the Windows option state.
        _notificationAvailability = result.Availability;
        _isNotificationActionBusy = false;
        if (result.Success)
        {
            ToastStatusText.Text = Localizer.Translate("SettingsWindow.ToastStatus.TestSent");
            Logger.Log("[Settings] 测试 Toast 已提交");
            // preserveStatusText keeps the "test sent" message rather than overwriting it with the
            // generic ready text.
            UpdateNotificationControls(preserveStatusText: true);
            return;
        }

        // A failed send turns toast mode off, so later alerts use sound until the user picks
        // Windows notifications again.
        AppSettings.UseToastNotification = false;
        UpdateNotificationControls();
        await ShowNotificationUnavailableDialogAsync(result);
    }

    /// <summary>
    /// Re-reads availability and turns off a saved toast setting the system can no longer honor, so
    /// the UI never shows toast mode as active when it cannot work.
    /// </summary>
    private void RefreshNotificationAvailability()
    {
        var result = _appNotificationService.GetAvailability();
        _notificationAvailability = result.Availability;
        if (!result.Success && AppSettings.UseToastNotification)
        {
            AppSettings.UseToastNotification = false;
            Logger.LogWarning($"[Settings] 已保存的 Toast 设置当前不可用，已关闭: availability={result.Availability}");
        }
        UpdateNotificationControls();
    }

    /// <summary>
    /// Rebuilds every notification control from AppSettings, the cached availability and the busy
    /// flag; callers change those values first and then call this.
    /// </summary>
    private void UpdateNotificationControls(bool preserveStatusText = false)
    {
        var useToast = AppSettings.UseToastNotification;
        // The status line shows while alerts are on and either toast mode is chosen or
        // availability is not Ok, so a problem is visible even in sound mode.
        var showStatusControl = AlertSwitch.IsOn && (useToast || _notificationAvailability != EventKind.Ok);

        // The Windows option is disabled only for warning-level availability, as judged by
        // AvailabilityChecks.IsWarning.
        WindowsAlertMode.IsEnabled = !AvailabilityChecks.IsWarning(_notificationAvailability);
        AlertModeCombo.IsEnabled = AlertSwitch.IsOn && !_isNotificationActionBusy;
        // Setting SelectedItem raises SelectionChanged; the sync flag makes
        // AlertModeCombo_SelectionChanged ignore that event, and the finally clears it even if the
        // assignment throws.
        _isSyncingAlertMode = true;
        try
        {
            AlertModeCombo.SelectedItem = useToast ? WindowsAlertMode : SoundAlertMode;
        }
        finally
        {
            _isSyncingAlertMode = false;
        }
        TestToastButton.Visibility = useToast ? Visibility.Visible : Visibility.Collapsed;
        TestToastButton.IsEnabled = AvailabilityChecks.CanProceed(AlertSwitch.IsOn, useToast, _notificationAvailability, _isNotificationActionBusy);
        ToastStatusText.Visibility = showStatusControl ? Visibility.Visible : Visibility.Collapsed;

        if (preserveStatusText)
        {
            return;
        }

        // Each non-Ok availability kind has its own message; for Ok and any other kind the text
        // depends only on whether toast mode is chosen.
        var statusKey = _notificationAvailability switch
        {
            EventKind.Warn => "SettingsWindow.ToastStatus.Unsupported",
            EventKind.Err => "SettingsWindow.ToastStatus.RegistrationFailed",
            EventKind.Crit => "SettingsWindow.ToastStatus.DisabledBySystem",
            EventKind.Fatal => "SettingsWindow.ToastStatus.SendFailed",
            _ => useToast ? "SettingsWindow.ToastStatus.Ready" : "SettingsWindow.ToastStatus.Off"
        };

        ToastStatusText.Text = Localizer.Translate(statusKey);
    }

    /// <summary>
    /// Shows the service's error message with a hint to check system notification settings, plus
    /// the diagnostic text in a bordered box.
    /// </summary>
    private async Task ShowNotificationUnavailableDialogAsync(AvailabilityResult result)
    {
        var dialogMessage = $"{result.ErrorMessage}{Environment.NewLine}{Localizer.Translate("SettingsWindow.ToastDialog.CheckSystemNotificationSettings")}";
        var diagnosticInfoText = $"{Localizer.Translate("SettingsWindow.ToastDialog.DiagnosticInfo")}{Environment.NewLine}{result.DiagnosticInfo}";
        var dialog = new ContentDialog
        {
            Title = Localizer.Translate("SettingsWindow.ToastDialog.Title"),
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = dialogMessage,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new Border
                    {
                        Background = new SolidColorBrush(ColorHelper.FromArgb(18, 0, 0, 0)),
                        BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(55, 0, 0, 0)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(10),
                        Child = new TextBlock
                        {
                            Text = diagnosticInfoText,
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            },
            CloseButtonText = Localizer.Translate("SettingsWindow.Dialog.GotIt"),
            XamlRoot = Content.XamlRoot
        };

        // Dialogs go through DialogGate rather than ShowAsync directly; the same call is used for
        // every dialog in this window.
        await DialogGate.ShowConfirmAsync(dialog, -1);
    }

    /// <summary>
    /// The system's startup registration is treated as the source of truth: it is queried first and
    /// only changed when it differs from the switch.
    /// </summary>
    private async void StartupSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents())
        {
            return;
        }

        var newState = StartupSwitch.IsOn;
        Logger.Log($"[SettingsWindow] StartupSwitch 切换: {newState}");

        // 先检查系统实际状态
        var actualState = StartupManager.QueryStartupEnabled();
        Logger.Log($"[SettingsWindow] 当前系统自启动状态: {actualState}");

        // 如果状态不一致，同步系统状态
        if (newState != actualState)
        {
            Logger.Log($"[SettingsWindow] 调用 SetStartupStateAsync({newState})");
            // After the change the state is queried again; a mismatch is only logged, and the
            // switch keeps the user's value even if the system did not follow.
            await StartupManager.SetStartupStateAsync(newState);

            // 验证设置是否成功
            var verifyState = StartupManager.QueryStartupEnabled();
            Logger.Log($"[SettingsWindow] 设置后系统实际状态: {verifyState}");

            if (verifyState != newState)
            {
                Logger.LogWarning($"[SettingsWindow] 自启动设置失败! 用户期望:{newState}, 实际:{verifyState}");
            }
        }
        else
        {
            Logger.Log("[SettingsWindow] 开关状态与系统状态一致，无需更改");
        }
    }

    private void LaunchMinimizedSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents())
        {
            return;
        }

        // These simple switches write straight to AppSettings once the shared gate allows it.
        AppSettings.LaunchMinimized = LaunchMinimizedSwitch.IsOn;
    }

    private void WindowsBatterySwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents())
        {
            return;
        }

        AppSettings.ShowWindowsBattery = WindowsBatterySwitch.IsOn;
        // The view model is told to re-read the setting so the battery display follows the switch
        // without waiting for a reload.
        ViewModel?.SyncWindowsBatteryFromSettings();
    }

    private void AutoUpdateSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents())
        {
            return;
        }

        AppSettings.EnableAutoUpdate = AutoUpdateSwitch.IsOn;
    }

    private void VerboseTraceSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents())
        {
            return;
        }

        AppSettings.EnableVerboseTrace = VerboseTraceSwitch.IsOn;
    }

    /// <summary>
    /// Opens or brings forward the voice settings window; a failure is logged and the settings
    /// window stays usable.
    /// </summary>
    private void VoiceSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            VoiceSettingsWindow.OpenOrActivate(null, null);
        }
        catch (Exception ex)
        {
            Logger.Log("[SettingsWindow] 打开语音设置窗口失败: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Toggle handlers ignore events during initialization, during bulk suppression, or while any
    /// silent change from SetToggleSilently is still pending.
    /// </summary>
    private bool ShouldIgnoreToggleEvents()
    {
        return _isInitializing || _suppressToggleHandlers || _silentToggleHandlerSuppressionDepth > 0;
    }

    /// <summary>
    /// Sets a switch without its handler acting on it, and returns early when the value already
    /// matches, so no suppression count is left behind.
    /// </summary>
    private void SetToggleSilently(ToggleSwitch toggle, bool isOn)
    {
        if (toggle.IsOn == isOn)
        {
            return;
        }

        // The depth is a counter, not a flag, so nested or overlapping silent changes each hold
        // suppression until their own release.
        _silentToggleHandlerSuppressionDepth++;
        try
        {
            toggle.IsOn = isOn;
        }
        finally
        {
            // The release is queued on the dispatcher so suppression covers Toggled events that
            // arrive during or just after the assignment; if queueing fails it is released at once
            // so the counter cannot stay raised and silence all toggles.
            if (!DispatcherQueue.TryEnqueue(() =>
            {
                // The greater-than-zero guard keeps the counter from going negative.
                if (_silentToggleHandlerSuppressionDepth > 0)
                {
                    _silentToggleHandlerSuppressionDepth--;
                }
            }))
            {
                if (_silentToggleHandlerSuppressionDepth > 0)
                {
                    _silentToggleHandlerSuppressionDepth--;
                }
            }
        }
    }

    private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.OpenLogFolder();
            Logger.Log("[Settings] 用户打开日志文件夹");
        }
        catch (Exception ex)
        {
            // When the folder cannot be opened, the error is logged and the user gets a dialog
            // with the exception message; the dialog task is not awaited so the click handler
            // returns at once.
            Logger.Log("[Settings] 打开日志文件夹失败", ex);
            var errorDialog = new ContentDialog
            {
                Title = Localizer.Translate("SettingsWindow.Dialog.OpenLogsFailed.Title"),
                Content = string.Format(
                    Localizer.Translate("SettingsWindow.Dialog.OpenLogsFailed.Content"),
                    ex.Message),
                CloseButtonText = Localizer.Translate("Common.OK"),
                XamlRoot = Content.XamlRoot
            };
            _ = DialogGate.ShowConfirmAsync(errorDialog, -1);
        }
    }

    private async void TrayMultiSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenTaskbarMultiDeviceSettingsAsync();
    }

    /// <summary>
    /// Opens the multi-device tray dialog once at a time: the opening flag and disabled button
    /// block a second open until this one finishes.
    /// </summary>
    internal async Task OpenTaskbarMultiDeviceSettingsAsync()
    {
        if (_isClosed || _multiDeviceSettingsOpening)
        {
            return;
        }

        _multiDeviceSettingsOpening = true;
        TrayMultiSettingsButton.IsEnabled = false;
        try
        {
            // The dialog needs the view model's loaded settings, so this waits for the initial
            // load first and then checks whether the window closed during that wait.
            await EnsureSettingsLoadedAsync();
            if (_isClosed) return;

            var dialog = new TaskbarMultiDeviceSettingsDialog(ViewModel)
            {
                XamlRoot = Content.XamlRoot
            };

            await DialogGate.ShowConfirmAsync(dialog, -1);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Logger.Log("[TaskbarDisplay] Open settings failed: " + ex.Message, ex);
        }
        finally
        {
            _multiDeviceSettingsOpening = false;
            // The button is re-enabled only while the window is still open.
            if (!_isClosed)
            {
                TrayMultiSettingsButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Finishes at once when settings are loaded or the window is closed; otherwise waits on the
    /// load task source, which the loading code must complete.
    /// </summary>
    private async Task EnsureSettingsLoadedAsync()
    {
        if (_settingsLoaded || _isClosed)
        {
            return;
        }

        await _settingsLoadTaskSource.Task;
    }

    /// <summary>
    /// Refreshes the tray multi-device controls from TrayController, running on the UI thread
    /// directly or by queueing when called from another thread.
    /// </summary>
    private void OnTaskbarDisplayChanged()
    {
        void Update()
        {
            if (_isClosed) return;
            var service = App.Current.Services.GetRequiredService<TrayController>();
            TrayMultiSettingsButton.Content = Localizer.Translate("TaskbarMulti.Settings");
            // The suppress flag stops this programmatic IsOn change from reaching
            // TrayMultiDeviceSwitch_Toggled and starting another enable or disable.
            _suppressTrayMultiToggle = true;
            // The switch shows as on for a paid enable, an active trial, or a trial that is still
            // starting.
            try { TrayMultiDeviceSwitch.IsOn = service.IsEnabled || service.IsTrial || service.IsStartingTrial; }
            finally { _suppressTrayMultiToggle = false; }
            TrayMultiDeviceLabel.Text = Localizer.Translate("TaskbarMulti.Enable");
            TrayMultiDeviceIconHint.Text = Localizer.Translate("TaskbarMulti.ApplicationIconHint");
            TrayMultiDeviceSwitch.OnContent = Localizer.Translate("SettingsWindow.WidgetAutoHeightSwitch.OnContent");
            TrayMultiDeviceSwitch.OffContent = Localizer.Translate("SettingsWindow.WidgetAutoHeightSwitch.OffContent");
            // The switch is locked while a toggle action is running or a trial is starting.
            TrayMultiDeviceSwitch.IsEnabled = !_taskbarToggleBusy && !service.IsStartingTrial;
            TrayMultiDeviceStatusText.Text = service.StatusText;
            var active = Localizer.Translate("TaskbarMulti.Active");
            // The status line shows during any trial stage, or when enabled but the service text
            // differs from the localized "active" text.
            TrayMultiDeviceStatusText.Visibility = service.IsTrial || service.IsStartingTrial ||
                (service.IsEnabled && service.StatusText != active) ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_isClosed) return;
        if (DispatcherQueue.HasThreadAccess) Update();
        else DispatcherQueue.TryEnqueue(Update);
    }

    /// <summary>
    /// Also reused after the premium prompt to put the switch back to its stored value; the loading
    /// flag keeps that reset from being handled as a user toggle.
    /// </summary>
    private void LastKnownBatterySwitch_Loaded(object sender, RoutedEventArgs e)
    {
        _loadingLastKnownBattery = true;
        // The switch is on only when the setting is on and the account is premium, so a lapsed
        // account shows it off.
        LastKnownBatterySwitch.IsOn = AppSettings.ShowLastKnownBattery && AuthService.IsVip;
        _loadingLastKnownBattery = false;
    }

    private async void LastKnownBatterySwitch_Toggled(object sender, RoutedEventArgs e)
    {
        // Events during the reset or before the switch is loaded are ignored.
        if (_loadingLastKnownBattery || !LastKnownBatterySwitch.IsLoaded) return;
        if (LastKnownBatterySwitch.IsOn && !AuthService.IsVip)
        {
            // A non-premium user turning it on sees the premium prompt, and the switch is then
            // reset; if the account became premium during the prompt, the reset shows the stored
            // setting.
            await PremiumGate.RequirePremiumAsync(this, "LastKnownBattery", "显示上次已知电量");
            LastKnownBatterySwitch_Loaded(sender, e);
            return;
        }
        AppSettings.ShowLastKnownBattery = LastKnownBatterySwitch.IsOn;
        ViewModel.RefreshHistoricalBatteryDisplay();
    }

    /// <summary>
    /// Busy and suppress flags keep programmatic switch changes and repeat clicks from starting a
    /// second request.
    /// </summary>
    private async void TrayMultiDeviceSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _suppressTrayMultiToggle || _taskbarToggleBusy) return;
        await SetTaskbarMultiDeviceEnabledAsync(TrayMultiDeviceSwitch.IsOn);
    }

    /// <summary>
    /// Decides how a request to turn the tray multi-device display on or off is carried out; the
    /// busy flag and the finally refresh make sure the switch always ends up showing the service's
    /// real state.
    /// </summary>
    internal async Task SetTaskbarMultiDeviceEnabledAsync(bool requested)
    {
        if (_isClosed || _taskbarToggleBusy) return;
        var service = App.Current.Services.GetRequiredService<TrayController>();

        try
        {
            _taskbarToggleBusy = true;
            // Refreshing right after setting busy disables the switch for the whole action.
            OnTaskbarDisplayChanged();

            if (!requested)
            {
                service.SetTrayEnabled(false);
                return;
            }

            // An already active display needs nothing more.
            if (service.IsActive) return;

            if (AuthService.IsVip)
            {
                service.SetTrayEnabled(true);
                return;
            }

            // The choice dialog needs the loaded settings window, so it waits for the load and
            // stops if the window has closed.
            await EnsureSettingsLoadedAsync();
            if (_isClosed) return;

            var choice = new ContentDialog
            {
                Title = Localizer.Translate("TaskbarMulti.Title"),
                Content = Localizer.Translate("TaskbarMulti.TrialPrompt"),
                PrimaryButtonText = Localizer.Translate("TaskbarMulti.Try"),
                SecondaryButtonText = Localizer.Translate("TaskbarMulti.Buy"),
                CloseButtonText = Localizer.Translate("Common.Cancel"),
                XamlRoot = Content.XamlRoot
            };
            var result = await DialogGate.ShowConfirmAsync(choice, -1);
            // Secondary opens the purchase flow and leaves the display off; Close does nothing,
            // and the finally refresh puts the switch back to off.
            if (result == ContentDialogResult.Secondary)
            {
                App.Current.OpenPurchaseDefault();
                return;
            }
            if (result == ContentDialogResult.Primary)
            {
                // Premium status is checked again because it may have changed while the dialog was
                // open.
                if (AuthService.IsVip)
                {
                    service.SetTrayEnabled(true);
                    return;
                }
                TrayMultiDeviceSwitch.IsEnabled = false;
                // When the trial request fails, the service's status text is shown as the reason,
                // unless the window closed while waiting.
                if (!await service.RequestTrialAsync())
                {
                    if (_isClosed) return;
                    var failure = new ContentDialog
                    {
                        Title = Localizer.Translate("TaskbarMulti.Title"),
                        Content = service.StatusText,
                        CloseButtonText = Localizer.Translate("Common.OK"),
                        XamlRoot = Content.XamlRoot
                    };
                    await DialogGate.ShowConfirmAsync(failure, -1);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged as warnings and not shown; the finally still clears busy and
            // refreshes the controls.
            Logger.LogWarning("[TaskbarDisplay] Settings action failed: " + ex.Message);
        }
        finally
        {
            _taskbarToggleBusy = false;
            OnTaskbarDisplayChanged();
        }
    }

    /// <summary>
    /// Opens the tray battery display dialog; an opening failure is only logged.
    /// </summary>
    private async void TrayDisplaySettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new TrayDisplaySettingsDialog
            {
                XamlRoot = Content.XamlRoot
            };

            await DialogGate.ShowConfirmAsync(dialog, -1);
        }
        catch (Exception ex)
        {
            Logger.Log("[SettingsWindow] 打开托盘电量显示设置失败: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Records the busy state and enables or disables both transfer buttons together so export and
    /// import cannot overlap; null checks cover buttons not yet created.
    /// </summary>
    private void SetSettingsTransferBusy(bool isBusy)
    {
        _isSettingsTransferBusy = isBusy;
        if (ExportSettingsButton != null)
        {
            ExportSettingsButton.IsEnabled = !isBusy;
        }
        if (ImportSettingsButton != null)
        {
            ImportSettingsButton.IsEnabled = !isBusy;
        }
    }

    /// <summary>
    /// Maps a backup category id to a localized label; "externalDisplay" looks up
    /// SettingsWindow.SettingsBackup.Category.ExternalDisplay, and any unknown id uses the Unknown
    /// key.
    /// </summary>
    private static string GetLocalizedSettingsBackupCategory(string category)
    {
        var key = category switch
        {
            "general" => "General",
            "appearance" => "Appearance",
            "system" => "System",
            "widget" => "Widget",
            "externalDisplay" => "ExternalDisplay",
            "devices" => "Devices",
            "tray" => "Tray",
            _ => "Unknown"
        };

        return Localizer.Translate($"SettingsWindow.SettingsBackup.Category.{key}");
    }

    /// <summary>
    /// Shows a simple message dialog whose title and text both come from localization keys.
    /// </summary>
    private async Task ShowSettingsTransferDialogAsync(string titleKey, string contentKey)
    {
        var dialog = new ContentDialog
        {
            Title = Localizer.Translate(titleKey),
            Content = Localizer.Translate(contentKey),
            CloseButtonText = Localizer.Translate("Common.OK"),
            XamlRoot = Content.XamlRoot
        };

        await DialogGate.ShowConfirmAsync(dialog, -1);
    }

    private void RestartAfterSettingsImport()
    {
        try
        {
            // Restart with empty arguments; only RestartPending means the restart was accepted,
            // and every other status is treated as a failure.
            var status = AppInstance.Restart(string.Empty);
            if (status != AppRestartFailureReason.RestartPending)
            {
                Logger.LogWarning($"[SettingsTransfer] 导入后自动重启请求失败: {status}");
                // The failure dialog is not awaited, so this method returns at once.
                _ = ShowSettingsTransferDialogAsync(
                    "SettingsWindow.Dialog.SettingsRestartFailed.Title",
                    "SettingsWindow.Dialog.SettingsRestartFailed.Content");
            }
        }
        catch (Exception ex)
        {
            // A thrown exception is handled the same way as a rejected restart: logged, and then
            // the same failure dialog.
            Logger.LogWarning("[SettingsTransfer] 导入后自动重启异常: " + ex.Message);
            _ = ShowSettingsTransferDialogAsync(
                "SettingsWindow.Dialog.SettingsRestartFailed.Title",
                "SettingsWindow.Dialog.SettingsRestartFailed.Content");
        }
    }
}
