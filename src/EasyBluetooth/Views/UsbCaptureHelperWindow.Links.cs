/*
 * Opens external help pages and the output folder for the USB capture helper window, reporting
 * failures to the user or the log so they do not escape. Each link handler picks a Chinese or
 * English URL from the current UI language, hands it to the Windows launcher, and shows an info
 * dialog when the launch returns false or throws. The folder opener tries the Windows folder
 * launcher first and falls back to a shell-executed process.
 */
using EasyBluetooth.Services;
using Localization2;
using Microsoft.UI.Xaml;
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;

namespace EasyBluetooth.Views
{
    public sealed partial class UsbCaptureHelperWindow : Window
    {
        private enum UsbCaptureMode
        {
            SnapshotDiff = 0,
            FullInterface = 1,
        }

        /// <summary>
        /// As an async void event handler its exceptions cannot be awaited by the caller, so the
        /// whole body sits in try/catch.
        /// </summary>
        private async void DocAdaptationPlanLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any language tag starting with zh in any case, such as zh-CN or ZH-tw, selects
                // the Chinese page; every other language gets the English one.
                string targetUrl = Localizer.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                    ? AdaptationPlanZhUrl
                    : AdaptationPlanEnUrl;
                bool opened = await Windows.System.Launcher.LaunchUriAsync(new Uri(targetUrl));
                // A false result means the launch did not happen, so the dialog shows the URL for
                // the user to open by hand.
                if (!opened)
                {
                    await ShowInfoDialogAsync(
                        L("UsbCaptureHelperWindow.Dialog.OpenFailed.Title", "打开失败"),
                        LF(
                            "UsbCaptureHelperWindow.Dialog.OpenFailed.Content.Template",
                            "未能打开浏览器，请手动访问：{0}",
                            targetUrl),
                        "");
                }
            }
            catch (Exception ex)
            {
                // Also catches a malformed URL rejected by new Uri; here the exception message is
                // shown instead of the URL.
                await ShowInfoDialogAsync(
                    L("UsbCaptureHelperWindow.Dialog.OpenFailed.Title", "打开失败"),
                    LF(
                        "UsbCaptureHelperWindow.Dialog.OpenFailed.ErrorTemplate",
                        "无法打开页面：{0}",
                        ex.Message),
                    "");
            }
        }

        private async void VideoTutorialLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string targetUrl = Localizer.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                    ? VideoTutorialZhUrl
                    : VideoTutorialEnUrl;
                bool opened = await Windows.System.Launcher.LaunchUriAsync(new Uri(targetUrl));
                if (!opened)
                {
                    await ShowInfoDialogAsync(
                        L("UsbCaptureHelperWindow.Dialog.OpenFailed.Title", "打开失败"),
                        LF(
                            "UsbCaptureHelperWindow.Dialog.OpenFailed.Content.Template",
                            "未能打开浏览器，请手动访问：{0}",
                            targetUrl),
                        "");
                }
            }
            catch (Exception ex)
            {
                await ShowInfoDialogAsync(
                    L("UsbCaptureHelperWindow.Dialog.OpenFailed.Title", "打开失败"),
                    LF(
                        "UsbCaptureHelperWindow.Dialog.OpenFailed.ErrorTemplate",
                        "无法打开页面：{0}",
                        ex.Message),
                    "");
            }
        }

        private async Task OpenOutputFolderAsync(string folder)
        {
            try
            {
                // On a false result the path is passed to the shell instead.
                bool opened = await Windows.System.Launcher.LaunchFolderPathAsync(folder);
                if (!opened)
                    Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller sees neither an exception nor a dialog.
                Logger.Error("[UsbCaptureHelperWindow] 打开输出目录失败: " + ex.Message);
            }
        }
    }
}
