/*
 * Handles the settings window's reset button: after the user confirms, it reloads settings, drops
 * any theme preview, reapplies the default skin, refreshes battery and device state, then asks the
 * app to restart. Every dialog is awaited through DialogGate, so they appear one after another. A
 * failed device refresh or restart request is logged rather than thrown, and a restart that is not
 * accepted leads to a manual-restart notice and closing the window.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EasyBluetooth.Services;
using Microsoft.Extensions.DependencyInjection;
using App.Controls;
using App.Interop;
using BatteryMonitoring;
using Localization2;
using Window = Microsoft.UI.Xaml.Window;

namespace EasyBluetooth.Views;

public sealed partial class SettingsWindow : Window
{
    private async void ResetSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // The default button is Close, so pressing Enter cancels rather than resets.
        var dialog = new ContentDialog
        {
            Title = Localizer.Translate("SettingsWindow.Dialog.ResetConfirm.Title"),
            Content = Localizer.Translate("SettingsWindow.Dialog.ResetConfirm.Content"),
            PrimaryButtonText = Localizer.Translate("SettingsWindow.Dialog.ResetConfirm.Confirm"),
            CloseButtonText = Localizer.Translate("Common.Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        var result = await DialogGate.ShowConfirmAsync(dialog, -1);
        // Any result other than Primary, including dismissal, leaves everything unchanged.
        if (result != ContentDialogResult.Primary)
            return;

        Logger.LogUpdateCheck("[Settings] 用户确认恢复默认设置", "ResetSettingsButton_Click");

        AppSettings.ReloadAndNotify();

        // 如果正在预览主题，取消预览（不保存预览的主题）
        if (ThemePreviewManager.IsPreviewing)
        {
            // The preview is cancelled before the default skin is applied, so the previewed theme
            // is not kept.
            ThemePreviewManager.CancelPreview();
        }

        // 重新应用默认主题
        ThemeService.ApplySkin(ThemeService.ThemeSkin.Default, false);

        // 刷新主窗口的电池状态
        if (App.MainWindow is MainWindow2 mainWin)
        {
            mainWin.RefreshBatteryStatus();
        }

        // ⚠️ 恢复默认后强制刷新所有设备状态
        try
        {
            // A null result means no BatteryMonitor is registered, and the device refresh is
            // skipped.
            var deviceSvc = App.Current.Services.GetService<BatteryMonitor>();
            if (deviceSvc != null)
            {
                // Devices are cleared before the refresh runs.
                deviceSvc.ClearAllDevices();
                await deviceSvc.RefreshAllAsync("settings-refresh");
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the reset goes on to the completion dialog.
            Logger.Warning($"[Settings] 恢复默认后刷新设备状态失败: {ex.Message}");
        }

        Logger.LogUpdateCheck("[Settings] 已恢复所有设置为默认值");

        // 先弹出提示，必须用户点确定后再重启
        var doneDialog = new ContentDialog
        {
            Title = Localizer.Translate("SettingsWindow.Dialog.ResetDone.Title"),
            Content = Localizer.Translate("SettingsWindow.Dialog.ResetDone.Content"),
            CloseButtonText = Localizer.Translate("Common.OK"),
            XamlRoot = Content.XamlRoot
        };
        // The restart is requested only after this dialog closes.
        await DialogGate.ShowConfirmAsync(doneDialog, -1);

        // 用户点确定后再请求重启
        try
        {
            Logger.LogUpdateCheck("[Settings] 用户确认恢复默认完成提示，准备自动重启应用");
            var restartReason = Microsoft.Windows.AppLifecycle.AppInstance.Restart(string.Empty);
            // Only RestartPending returns early. Any other reason, or an exception, falls through
            // to the manual-restart dialog.
            if (restartReason == Windows.ApplicationModel.Core.AppRestartFailureReason.RestartPending)
            {
                Logger.LogUpdateCheck("[Settings] 已成功提交自动重启请求");
                return;
            }

            Logger.Warning($"[Settings] 自动重启请求未成功: {restartReason}");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Settings] 自动重启请求失败: {ex.Message}");
        }

        var manualRestartDialog = new ContentDialog
        {
            Title = Localizer.Translate("SettingsWindow.Dialog.ResetRestartFailed.Title"),
            Content = Localizer.Translate("SettingsWindow.Dialog.ResetRestartFailed.Content"),
            CloseButtonText = Localizer.Translate("Common.OK"),
            XamlRoot = Content.XamlRoot
        };
        // The window closes after this dialog, and the user must restart the app.
        await DialogGate.ShowConfirmAsync(manualRestartDialog, -1);

        // Close the settings window
        Close();
    }
}
