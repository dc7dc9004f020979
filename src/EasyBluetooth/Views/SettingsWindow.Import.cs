/*
 * Imports a JSON settings backup, shows why toast notifications are unavailable, and opens the
 * tray icon settings dialog. The import handler goes through size, parse and user confirmation
 * checks before applying the backup and restarting. It holds a shared busy flag for the whole
 * attempt, and the finally block clears it on every return and exception path. A SettingsException
 * is mapped to a specific localized message, while any other exception gets a generic import
 * error.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using WinRT;
using WinRT.Interop;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using EasyBluetooth.Services;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using App.Controls;
using App.Interop;
using Localization2;
using UsbCapture;

namespace EasyBluetooth.Views
{
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// Being async void, this handler catches every exception itself, so nothing escapes to the
        /// UI dispatcher.
        /// </summary>
        private async void ImportSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // A second click while a transfer is busy returns at once, before the flag is set, so
            // the finally block below never clears another attempt's flag.
            if (_isSettingsTransferBusy)
            {
                return;
            }

            // This is set before the try so that the finally block always pairs with it.
            SetSettingsTransferBusy(true);
            try
            {
                FileOpenPicker openPicker = new FileOpenPicker();
                openPicker.FileTypeFilter.Add(".json");
                // WinUI desktop pickers must be tied to a window handle before they can be shown.
                InitializeWithWindow.Initialize(openPicker, _windowHandle);

                StorageFile backupFile = await openPicker.PickSingleFileAsync();
                // A null file means the user cancelled the picker, and returning here still clears
                // the busy flag.
                if (backupFile == null)
                {
                    return;
                }

                BasicProperties properties = await backupFile.GetBasicPropertiesAsync();
                // The limit is 1,048,576 bytes. A file of exactly that size passes, and larger
                // ones reach the SettingsException handler with the too-large message.
                if (properties.Size > 1024UL * 1024UL)
                {
                    throw new SettingsException(
                        SettingsBackupError.FileTooLarge,
                        "The selected backup exceeds the size limit.",
                        null);
                }

                string backupJson = await FileIO.ReadTextAsync(backupFile, UnicodeEncoding.Utf8);
                SettingsExportEnvelope backupData = SettingsSerializer.Deserialize(backupJson);
                // Each section name in the backup is localized and joined with the localized
                // separator. For example, with a separator of ", ", two sections would read "A,
                // B".
                string categories = string.Join(
                    Localizer.Translate("SettingsWindow.SettingsBackup.CategorySeparator"),
                    SettingsSerializer.GetSectionNames(backupData)
                        .Select(GetLocalizedSettingsBackupCategory));

                // The placeholders are filled with the source version, the export time converted
                // to local short date and time ("g"), and the category list. Close is the default
                // button, so pressing Enter cancels instead of overwriting settings.
                ContentDialog confirmDialog = new ContentDialog
                {
                    Title = Localizer.Translate("SettingsWindow.Dialog.SettingsImportConfirm.Title"),
                    Content = string.Format(
                        Localizer.Translate("SettingsWindow.Dialog.SettingsImportConfirm.Content"),
                        backupData.AppVersion,
                        backupData.ExportedAtUtc.ToLocalTime().ToString("g"),
                        categories),
                    PrimaryButtonText = Localizer.Translate("SettingsWindow.Dialog.SettingsImportConfirm.Confirm"),
                    CloseButtonText = Localizer.Translate("Common.Cancel"),
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = this.Content.XamlRoot
                };

                ContentDialogResult result = await DialogGate.ShowConfirmAsync(confirmDialog, -1);
                // Close, or any other dismissal, leaves settings untouched.
                if (result != ContentDialogResult.Primary)
                {
                    return;
                }

                SettingsBackup.ImportSettings(backupData);
                Logger.Info($"[SettingsTransfer] 用户设置导入完成: sourceVersion={backupData.AppVersion}, schema={backupData.SchemaVersion}");
                // The completion dialog is awaited before restarting, so the user sees it first.
                await ShowSettingsTransferDialogAsync("SettingsWindow.Dialog.SettingsImportDone.Title", "SettingsWindow.Dialog.SettingsImportDone.Content");
                RestartAfterSettingsImport();
            }
            catch (SettingsException ex)
            {
                Logger.Error($"[SettingsTransfer] 用户设置备份校验失败: {ex.Error}, {ex.Message}");
                // Any error code other than the two listed falls back to the invalid-backup
                // message.
                string messageKey = ex.Error switch
                {
                    SettingsBackupError.UnsupportedVersion => "SettingsWindow.Dialog.SettingsImportUnsupported.Content",
                    SettingsBackupError.FileTooLarge => "SettingsWindow.Dialog.SettingsImportTooLarge.Content",
                    _ => "SettingsWindow.Dialog.SettingsImportInvalid.Content"
                };
                await ShowSettingsTransferDialogAsync("SettingsWindow.Dialog.SettingsTransferError.Title", messageKey);
            }
            catch (Exception ex)
            {
                Logger.Error($"[SettingsTransfer] 导入用户设置失败: {ex.Message}", ex);
                await ShowSettingsTransferDialogAsync("SettingsWindow.Dialog.SettingsTransferError.Title", "SettingsWindow.Dialog.SettingsImportError.Content");
            }
            finally
            {
                SetSettingsTransferBusy(false);
            }
        }

        private async System.Threading.Tasks.Task ShowToastAvailabilityActionAsync(AvailabilityResult result)
        {
            // Each availability kind picks its own message, and anything unlisted is reported as a
            // registration failure.
            string contentKey = result.Availability switch
            {
                EventKind.Warn => "SettingsWindow.Dialog.ToastUnsupported.Content",
                EventKind.Crit => "SettingsWindow.Dialog.ToastDisabled.Content",
                EventKind.Fatal => "SettingsWindow.Dialog.ToastSendFailed.Content",
                _ => "SettingsWindow.Dialog.ToastRegistrationFailed.Content"
            };

            ContentDialog actionDialog = new ContentDialog
            {
                Title = Localizer.Translate("SettingsWindow.Dialog.ToastUnavailable.Title"),
                Content = Localizer.Translate(contentKey),
                CloseButtonText = Localizer.Translate("Common.OK"),
                XamlRoot = this.Content.XamlRoot
            };

            // Only the Crit case gets an extra button that opens Windows settings, and that button
            // becomes the default.
            if (result.Availability == EventKind.Crit)
            {
                actionDialog.PrimaryButtonText = Localizer.Translate("SettingsWindow.Dialog.ToastDisabled.OpenSettings");
                actionDialog.DefaultButton = ContentDialogButton.Primary;
            }

            ContentDialogResult actionResult = await DialogGate.ShowConfirmAsync(actionDialog, -1);
            // The Crit check repeats the button condition, because a Primary result is only
            // possible when that button was added.
            if (actionResult == ContentDialogResult.Primary
                && result.Availability == EventKind.Crit)
            {
                await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:notifications"));
            }
        }

        private async void TrayIconSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new TrayIconSettingsDialog();
                // The dialog matches the window content's current theme, or falls back to Default
                // if the content is not a FrameworkElement.
                dialog.RequestedTheme = (this.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;
                dialog.XamlRoot = this.Content.XamlRoot;
                await DialogGate.ShowConfirmAsync(dialog, -1);

                // The refresh runs after the dialog closes, whatever button was used, and only
                // when the main window is a MainWindow2.
                if (App.MainWindow is MainWindow2 mainWindow)
                {
                    mainWindow.RefreshBatteryStatus();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[SettingsWindow] 打开托盘图标设置失败: {ex.Message}", ex);
            }
        }

        private enum SettingsSection
        {
            General = 0,
            System = 1,
            Advanced = 2
        }
    }
}
