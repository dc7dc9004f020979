/*
 * Exports the current settings to a JSON file the user picks, and waits for the window content to
 * load before continuing. A click sets a shared busy flag that blocks overlapping transfers and is
 * cleared in every path. The export builds the settings document, serializes it and writes it with
 * cached-file updates deferred, then shows a success or error dialog. The load wait ends early, as
 * a cancellation, if the window closes first.
 */
using EasyBluetooth.Services;
using EasyBluetooth.Services.Updates;
using EasyBluetooth.ViewModels;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Localization2;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using UsbCapture;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace EasyBluetooth.Views
{
    /// <summary>
    /// 设置窗口
    /// </summary>
    public sealed partial class SettingsWindow : Window
    {
        private async Task EnsureContentReadyAsync()
        {
            // Asynchronous continuations stop the awaiting code from running inline inside the
            // Loaded or Closed handler that completes the task.
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var content = Content;

            // Waits only while the content is a FrameworkElement not yet attached to a XamlRoot;
            // otherwise the method returns at once.
            if (content is FrameworkElement { XamlRoot: null } frameworkContent)
            {
                void OnLoaded(object sender, RoutedEventArgs args) => ready.TrySetResult(true);
                frameworkContent.Loaded += OnLoaded;
                // Closing the window cancels the task, so the await throws instead of waiting
                // forever for a Loaded event that never comes.
                Closed += OnClosed;

                try
                {
                    await ready.Task;
                }
                finally
                {
                    // Both handlers are removed on success or cancellation alike.
                    frameworkContent.Loaded -= OnLoaded;
                    Closed -= OnClosed;
                }
            }

            void OnClosed(object sender, WindowEventArgs args) => ready.TrySetCanceled();
        }

        /// <summary>
        /// 导出当前设置到用户选择的备份文件。
        /// </summary>
        private async void ExportSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores the click while a settings transfer is already running.
            if (_isSettingsTransferBusy)
            {
                return;
            }

            SetSettingsTransferBusy(true);
            try
            {
                var picker = new FileSavePicker
                {
                    SuggestedFileName = $"EasyBluetooth-settings-{DateTime.Now:yyyyMMdd-HHmmss}"
                };
                picker.FileTypeChoices.Add(Localizer.Translate("SettingsWindow.SettingsBackup.JsonFileType"), [".json"]);
                InitializeWithWindow.Initialize(picker, _windowHandle);

                var file = await picker.PickSaveFileAsync();
                // A null file means the picker was cancelled; the finally block still clears the
                // busy flag.
                if (file == null)
                {
                    return;
                }

                var document = SettingsBackup.BuildExport();
                var json = SettingsSerializer.Serialize(document);
                // Updates stay deferred until CompleteUpdatesAsync runs; any status other than
                // Complete becomes an exception, so the error dialog appears.
                CachedFileManager.DeferUpdates(file);
                await FileIO.WriteTextAsync(file, json, UnicodeEncoding.Utf8);
                var updateStatus = await CachedFileManager.CompleteUpdatesAsync(file);
                if (updateStatus != FileUpdateStatus.Complete)
                {
                    throw new InvalidOperationException($"File save did not complete: {updateStatus}");
                }

                await ShowSettingsTransferDialogAsync("SettingsWindow.Dialog.SettingsExportDone.Title", "SettingsWindow.Dialog.SettingsExportDone.Content");
            }
            catch (Exception ex)
            {
                Logger.Info($"[SettingsTransfer] 导出用户设置失败: {ex.Message}", ex);
                await ShowSettingsTransferDialogAsync("SettingsWindow.Dialog.SettingsTransferError.Title", "SettingsWindow.Dialog.SettingsExportError.Content");
            }
            finally
            {
                SetSettingsTransferBusy(false);
            }
        }
    }
}
