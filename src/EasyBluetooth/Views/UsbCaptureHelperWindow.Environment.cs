/*
 * Detects the USBPcapCmd.exe tool, switches the window between A/B snapshot-diff capture and
 * full-interface capture, lists USBPcap interfaces, takes snapshots A and B, toggles capture and
 * handles the packet filter and packet viewer events. Environment detection stores
 * _resolvedUsbPcapPath, and interface enumeration refuses to run until that path is set. Snapshot
 * B requires a non-empty snapshot A and then hands both snapshots to ResolveDiffResult. Every mode
 * or selection change ends in RefreshModeTargetText followed by UpdateCaptureButtonState. This
 * keeps the target label, status label and capture button consistent with _captureMode,
 * _isCapturing and the selected interface or addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.IO;
using App.Controls;
using App.Taskbar;
using EasyBluetooth.Services;
using UsbCapture;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace EasyBluetooth.Views
{
    public sealed partial class UsbCaptureHelperWindow
    {
        /// <summary>
        /// Resets every status label to its localized pending text, so any result previously shown
        /// is overwritten. The packet counter is the exception: it is rebuilt from
        /// _captureActivityCount. The final ApplyCaptureModeUi call then re-derives the target and
        /// status labels from current state. As a result, a locked target or selected interface
        /// shows again instead of staying at the pending text written here.
        /// </summary>
        private void RefreshDynamicTexts()
        {
            Title = L("UsbCaptureHelperWindow.Title", "USB抓包辅助工具");
            SnapshotAStatusText.Text = L("UsbCaptureHelperWindow.SnapshotA.Pending", "快照 A：未采集");
            SnapshotBStatusText.Text = L("UsbCaptureHelperWindow.SnapshotB.Pending", "快照 B：未采集");
            DiffResultText.Text = L("UsbCaptureHelperWindow.Diff.Pending", "解析结果：尚未识别目标设备");
            CaptureTargetText.Text = L("UsbCaptureHelperWindow.CaptureTarget.Pending", "抓包目标：未锁定");
            CaptureOutputText.Text = L("UsbCaptureHelperWindow.CaptureOutput.Pending", "输出文件：未生成");
            CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.Pending", "当前状态：未开始");
            LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.Pending", "状态：未开始");
            LiveDataCounterText.Text = LF("UsbCaptureHelperWindow.LiveCount.Template", "数据包：{0}", _captureActivityCount);
            LiveDataLastText.Text = L("UsbCaptureHelperWindow.LiveLast.Pending", "最后活跃：-");
            RefreshPacketViewerStatus();
            // The placeholder is written only when no packet is selected, so the byte view of a
            // selected packet survives a language refresh.
            if (!(PacketListView.SelectedItem is UsbPacket))
            {
                PacketBytesText.Text = L("UsbCaptureHelperWindow.PacketBytes.Empty", "请选择一条数据包");
            }

            ApplyCaptureModeUi(refreshStatus: true);
        }

        /// <summary>
        /// Shared Checked handler for both mode radio buttons.
        /// </summary>
        private void CaptureModeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Calls that arrive before the two cards exist are ignored, because ApplyCaptureModeUi
            // writes to their Visibility.
            if (SnapshotCard == null || FullInterfaceCard == null)
            {
                return;
            }

            // Anything other than an explicit true on the full-interface button, including null,
            // selects snapshot-diff mode.
            _captureMode = FullInterfaceModeRadioButton.IsChecked == true
                ? UsbCaptureMode.FullInterface
                : UsbCaptureMode.SnapshotDiff;
            ApplyCaptureModeUi(refreshStatus: true);
        }

        /// <summary>
        /// Drives both radio buttons, both cards and both hint texts from _captureMode alone.
        /// Setting the mode in code and calling this method is therefore enough to align the UI. In
        /// full-interface mode the snapshot card is collapsed, and in snapshot mode the
        /// full-interface card is collapsed.
        /// </summary>
        private void ApplyCaptureModeUi(bool refreshStatus)
        {
            bool isFullInterfaceMode = _captureMode == UsbCaptureMode.FullInterface;
            SnapshotModeRadioButton.IsChecked = !isFullInterfaceMode;
            FullInterfaceModeRadioButton.IsChecked = isFullInterfaceMode;
            SnapshotCard.Visibility = isFullInterfaceMode ? Visibility.Collapsed : Visibility.Visible;
            FullInterfaceCard.Visibility = isFullInterfaceMode ? Visibility.Visible : Visibility.Collapsed;
            CaptureModeHintText.Text = isFullInterfaceMode
                ? L(
                    "UsbCaptureHelperWindow.CaptureMode.FullInterface.Hint",
                    "Full mode captures all traffic on the selected USBPcap interface. Exit the official driver first, start capture, then open the driver to trigger battery detection.")
                : L(
                    "UsbCaptureHelperWindow.CaptureMode.Snapshot.Hint",
                    "A/B snapshot mode locates the receiver by unplugging and plugging it, then captures only that USB address.");
            CaptureHintFlowText.Text = isFullInterfaceMode
                ? L(
                    "UsbCaptureHelperWindow.CaptureHintFlow.FullInterface.Text",
                    "1) Fully exit the official driver  2) Select USBPcap1/2/3 and start capture  3) Open the official driver until battery level is detected  4) Stop capture")
                : L(
                    "UsbCaptureHelperWindow.CaptureHintFlow.Text",
                    "1) Fully exit the official driver  2) Start capture  3) Open the official driver until battery level is detected  4) Stop capture");
            // The target and status text are refreshed before the button state, so the button is
            // evaluated against the same state the labels now show.
            RefreshModeTargetText(refreshStatus);
            UpdateCaptureButtonState();
        }

        /// <summary>
        /// Writes the target label and, when refreshStatus is true and no capture is running, the
        /// status label. While capturing, CaptureStatusText is never touched here, so the live
        /// capture status is not replaced by a "ready" message.
        /// </summary>
        private void RefreshModeTargetText(bool refreshStatus)
        {
            if (_captureMode == UsbCaptureMode.FullInterface)
            {
                // Full-interface mode depends only on the combo box selection; snapshot addresses
                // are ignored in this branch.
                UsbPcapInterfaceItem selectedInterface = GetSelectedFullInterface();
                if (selectedInterface != null)
                {
                    FullInterfaceStatusText.Text = LF(
                        "UsbCaptureHelperWindow.FullInterface.Status.Selected.Template",
                        "Selected interface: {0}",
                        selectedInterface.DisplayName);
                    CaptureTargetText.Text = LF(
                        "UsbCaptureHelperWindow.CaptureTarget.FullInterface.Template",
                        "Capture target: full interface {0}",
                        selectedInterface.DisplayName);
                    if (refreshStatus && !_isCapturing)
                    {
                        CaptureStatusText.Text = L(
                            "UsbCaptureHelperWindow.CaptureStatus.FullInterfaceReady",
                            "Status: ready for full interface capture");
                    }
                }
                else
                {
                    // Separates an empty interface list, meaning refresh after installing, from a
                    // non-empty list with nothing selected, meaning pick one.
                    FullInterfaceStatusText.Text = _usbPcapInterfaces.Count == 0
                        ? L("UsbCaptureHelperWindow.FullInterface.Status.Empty", "USBPcap interfaces: none found. Click refresh after USBPcap is ready.")
                        : L("UsbCaptureHelperWindow.FullInterface.Status.Select", "USBPcap interfaces: please select one interface.");
                    CaptureTargetText.Text = L(
                        "UsbCaptureHelperWindow.CaptureTarget.FullInterfacePending",
                        "Capture target: select a USBPcap interface");
                    if (refreshStatus && !_isCapturing)
                    {
                        CaptureStatusText.Text = L(
                            "UsbCaptureHelperWindow.CaptureStatus.FullInterfaceSelect",
                            "Status: select a USBPcap interface");
                    }
                }

                // Returning here keeps the snapshot-mode logic below from overwriting the
                // full-interface texts.
                return;
            }

            // A snapshot target counts as locked only when an interface name is set and at least
            // one address is selected. VID and PID are optional and shown as "Unknown" when blank.
            // For example, interface USBPcap1 with two addresses and an empty PID still shows as
            // locked.
            if (!string.IsNullOrWhiteSpace(_selectedInterface) && _selectedAddresses.Count > 0)
            {
                CaptureTargetText.Text = LF(
                    "UsbCaptureHelperWindow.CaptureTarget.Locked.Template",
                    "Capture target: {0} / Addresses {1} / VID {2} / PID {3}",
                    _selectedInterface,
                    FormatAddressList(_selectedAddresses),
                    string.IsNullOrWhiteSpace(_selectedVid) ? "Unknown" : _selectedVid,
                    string.IsNullOrWhiteSpace(_selectedPid) ? "Unknown" : _selectedPid);
                if (refreshStatus && !_isCapturing)
                {
                    CaptureStatusText.Text = L(
                        "UsbCaptureHelperWindow.CaptureStatus.Ready",
                        "Status: ready to capture");
                }

                return;
            }

            // With no lock, the target text is reset only on a status refresh outside capture.
            // Otherwise whatever the label already held stays.
            if (refreshStatus && !_isCapturing)
            {
                CaptureTargetText.Text = L(
                    "UsbCaptureHelperWindow.CaptureTarget.Pending",
                    "Capture target: not locked");
            }
        }

        /// <summary>
        /// Resolves USBPcapCmd.exe and updates the environment banner. On success it stores the
        /// path, enables both snapshot buttons and loads the interface list without the busy
        /// overlay. On failure it shows the download hint and reboot warning and leaves the
        /// snapshot buttons as they are. Exceptions are logged and shown in the banner rather than
        /// rethrown.
        /// </summary>
        private async Task CheckEnvironmentAsync()
        {
            try
            {
                if (!TryResolveUsbPcapPath(out string usbPcapPath))
                {
                    EnvironmentStatusText.Text = L("UsbCaptureHelperWindow.Env.NotFound", "环境检测：未找到 USBPcapCmd.exe，请先安装 USBPcap。");
                    UsbPcapDownloadHintText.Visibility = Visibility.Visible;
                    EnvRebootWarningText.Visibility = Visibility.Visible;
                    return;
                }

                // Must be set before RefreshFullInterfacesAsync, which returns early while this
                // field is blank.
                _resolvedUsbPcapPath = usbPcapPath;
                EnvRebootWarningText.Visibility = Visibility.Collapsed;
                EnvironmentStatusText.Text = LF(
                    "UsbCaptureHelperWindow.Env.Ready.Template",
                    "环境检测：✅ 已找到 USBPcapCmd ({0})",
                    usbPcapPath);
                ScanSnapshotAButton.IsEnabled = true;
                ScanSnapshotBButton.IsEnabled = true;
                UsbPcapDownloadHintText.Visibility = Visibility.Collapsed;
                AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.EnvReady", "环境检测通过，可开始拔插对比。"));
                await RefreshFullInterfacesAsync(showBusy: false);
                UpdateCaptureButtonState();
            }
            catch (Exception ex)
            {
                Logger.Error("[UsbCaptureHelperWindow] 环境检测异常: " + ex.Message, nameof(CheckEnvironmentAsync));
                EnvironmentStatusText.Text = LF("UsbCaptureHelperWindow.Env.Error.Template", "环境检测失败：{0}", ex.Message);
                UsbPcapDownloadHintText.Visibility = Visibility.Visible;
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Probes in a fixed order and stops at the first hit. The order is the configured
        /// AppSettings path, which must be named USBPcapCmd.exe and exist, then DefaultUsbPcapPath,
        /// which only has to exist, then each PATH entry from left to right. Returns false with a
        /// null path when none match.
        /// </summary>
        private bool TryResolveUsbPcapPath(out string resolvedPath)
        {
            string configuredPath = AppSettings.UsbPcapCmdPath;
            if (IsUsbPcapCmdPath(configuredPath))
            {
                resolvedPath = configuredPath;
                return true;
            }

            if (File.Exists(DefaultUsbPcapPath))
            {
                resolvedPath = DefaultUsbPcapPath;
                return true;
            }

            string envPath = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrWhiteSpace(envPath))
            {
                // PATH is split on semicolons with empty and whitespace-only entries dropped and
                // the rest trimmed. For example, "C:\a; ;C:\b " yields C:\a and C:\b, which are
                // probed as C:\a\USBPcapCmd.exe and then C:\b\USBPcapCmd.exe.
                string[] segments = envPath.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (string segment in segments)
                {
                    string probePath = Path.Combine(segment, "USBPcapCmd.exe");
                    if (File.Exists(probePath))
                    {
                        resolvedPath = probePath;
                        return true;
                    }
                }
            }

            resolvedPath = null;
            return false;
        }

        /// <summary>
        /// The file name check ignores case, so "usbpcapcmd.EXE" passes, but an existing file with
        /// any other name is rejected. Blank input returns false before the file system is
        /// consulted.
        /// </summary>
        private static bool IsUsbPcapCmdPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && string.Equals(Path.GetFileName(path), "USBPcapCmd.exe", StringComparison.OrdinalIgnoreCase)
                && File.Exists(path);
        }

        /// <summary>
        /// The busy overlay is shown only for this user-triggered refresh, not for the one started
        /// by environment detection.
        /// </summary>
        private async void RefreshFullInterfacesButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshFullInterfacesAsync(showBusy: true);
        }

        private void FullInterfaceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshModeTargetText(refreshStatus: true);
            UpdateCaptureButtonState();
        }

        /// <summary>
        /// Rebuilds _usbPcapInterfaces from the tool's output while trying to keep the previous
        /// selection. The early return for a missing tool path runs before the try block. That path
        /// therefore shows no busy state and does not call UpdateCaptureButtonState.
        /// </summary>
        private async Task RefreshFullInterfacesAsync(bool showBusy)
        {
            if (string.IsNullOrWhiteSpace(_resolvedUsbPcapPath))
            {
                _usbPcapInterfaces.Clear();
                FullInterfaceStatusText.Text = L(
                    "UsbCaptureHelperWindow.FullInterface.Status.EnvMissing",
                    "USBPcap interfaces: USBPcapCmd.exe is not ready.");
                RefreshModeTargetText(refreshStatus: true);
                return;
            }

            // The previous interface name is read before the list is cleared, so the same
            // interface can be reselected by name afterwards.
            string previousInterfaceName = GetSelectedFullInterface()?.InterfaceName;

            try
            {
                if (showBusy)
                {
                    SetBusyState(true, L("UsbCaptureHelperWindow.CaptureStatus.RefreshingInterfaces", "Status: refreshing USBPcap interfaces..."));
                }

                List<UsbPcapInterfaceItem> interfaces = await GetUsbPcapInterfacesAsync();
                _usbPcapInterfaces.Clear();
                foreach (UsbPcapInterfaceItem item in interfaces)
                {
                    _usbPcapInterfaces.Add(item);
                }

                // The previous interface is matched by name ignoring case; if none matches, the
                // first item is taken, or null when the list is empty. For example, with USBPcap2
                // selected before and [USBPcap1, USBPcap2] now, USBPcap2 stays selected. With
                // nothing selected before, the null name matches no item, so USBPcap1 is chosen.
                UsbPcapInterfaceItem keepSelected = _usbPcapInterfaces.FirstOrDefault(
                    item => string.Equals(item.InterfaceName, previousInterfaceName, StringComparison.OrdinalIgnoreCase));
                FullInterfaceComboBox.SelectedItem = keepSelected
                    ?? _usbPcapInterfaces.FirstOrDefault();

                FullInterfaceStatusText.Text = LF(
                    "UsbCaptureHelperWindow.FullInterface.Status.Refreshed.Template",
                    "USBPcap interfaces refreshed: {0}",
                    _usbPcapInterfaces.Count);
                AppendLiveEvent(LF(
                    "UsbCaptureHelperWindow.LiveEvent.InterfacesRefreshed.Template",
                    "USBPcap interfaces refreshed: {0}",
                    string.Join(", ", _usbPcapInterfaces.Select(item => item.DisplayName))));
            }
            catch (Exception ex)
            {
                Logger.Error("[UsbCaptureHelperWindow] Refresh USBPcap interfaces failed: " + ex.Message, nameof(RefreshFullInterfacesAsync));
                // On failure the list is emptied, so no entry from the earlier enumeration remains
                // selectable.
                _usbPcapInterfaces.Clear();
                FullInterfaceStatusText.Text = LF(
                    "UsbCaptureHelperWindow.FullInterface.Status.Error.Template",
                    "USBPcap interface refresh failed: {0}",
                    ex.Message);
                AppendLiveEvent(LF(
                    "UsbCaptureHelperWindow.LiveEvent.InterfaceRefreshFail.Template",
                    "USBPcap interface refresh failed: {0}",
                    ex.Message));
            }
            finally
            {
                // The busy overlay is cleared only if this call turned it on, so a refresh started
                // during environment detection does not end someone else's busy state.
                if (showBusy)
                {
                    SetBusyState(false, string.Empty);
                }

                // Runs on success and failure alike, so the target label and button always reflect
                // the new list.
                RefreshModeTargetText(refreshStatus: true);
                UpdateCaptureButtonState();
            }
        }

        /// <summary>
        /// Runs USBPcapCmd with --extcap-interfaces and parses the text with _interfaceRegex. Group
        /// 1 is the interface name and group 2, when the pattern defines one, is the readable name.
        /// Groups.Count reflects the pattern, not the match, so a second group that did not
        /// participate still yields an empty string. Throws if the tool path is not set.
        /// </summary>
        private async Task<List<UsbPcapInterfaceItem>> GetUsbPcapInterfacesAsync()
        {
            if (string.IsNullOrWhiteSpace(_resolvedUsbPcapPath))
            {
                throw new InvalidOperationException(L("UsbCaptureHelperWindow.Error.UsbPcapMissing", "USBPcapCmd.exe was not found"));
            }

            string output = await ExecuteReadProcessAsync(_resolvedUsbPcapPath, "--extcap-interfaces");
            // Blank names are dropped and duplicates are removed ignoring case, keeping the first
            // occurrence in output order. For example, matches USBPcap1, usbpcap1 and USBPcap2
            // produce two items, USBPcap1 and USBPcap2.
            List<UsbPcapInterfaceItem> interfaces = _interfaceRegex.Matches(output)
                .Select(match =>
                {
                    string interfaceName = match.Groups[1].Value.Trim();
                    string readableName = match.Groups.Count > 2
                        ? match.Groups[2].Value.Trim()
                        : string.Empty;
                    return new UsbPcapInterfaceItem(interfaceName, readableName);
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.InterfaceName))
                .GroupBy(item => item.InterfaceName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            Logger.Info(
                $"[UsbCaptureHelperWindow] USBPcap interfaces enumerated: count={interfaces.Count}, interfaces={string.Join(", ", interfaces.Select(item => item.DisplayName))}",
                nameof(GetUsbPcapInterfacesAsync));
            return interfaces;
        }

        /// <summary>
        /// Step one of the A/B flow, taken with the receiver unplugged. It stores both the device
        /// snapshot and the HID VID/PID tokens, which snapshot B and the diff compare against.
        /// Cancelling the dialog leaves earlier snapshot data untouched.
        /// </summary>
        private async void ScanSnapshotAButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureUsbPcapReady())
            {
                return;
            }

            bool confirm = await ShowConfirmDialogAsync(
                L("UsbCaptureHelperWindow.Dialog.ScanAConfirm.Title", "扫描初始环境"),
                L("UsbCaptureHelperWindow.Dialog.ScanAConfirm.Content", "请先拔下设备的USB接收器后继续。"),
                L("Common.Continue", "继续"));
            if (!confirm)
            {
                return;
            }

            try
            {
                Logger.Info("[UsbCaptureHelperWindow] 开始执行快照 A", nameof(ScanSnapshotAButton_Click));
                SetBusyState(true, L("UsbCaptureHelperWindow.CaptureStatus.SnapshotAInProgress", "正在采集快照 A..."));
                _snapshotA = await GetDeviceSnapshotAsync();
                _hidVidPidA = await GetConnectedHidVidPidTokensAsync();
                Logger.Info($"[UsbCaptureHelperWindow] 快照 A 完成: snapshotCount={_snapshotA.Count}, hidTokenCount={_hidVidPidA.Count}, items={SummarizeSnapshotItems(_snapshotA, 8)}, hidTokens={SummarizeTokens(_hidVidPidA, 8)}", nameof(ScanSnapshotAButton_Click));
                SnapshotAStatusText.Text = LF("UsbCaptureHelperWindow.SnapshotA.Done.Template", "快照 A：采集完成（{0} 项）", _snapshotA.Count);
                CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.SnapshotAReady", "当前状态：快照 A 已就绪");
                AppendLiveEvent(LF("UsbCaptureHelperWindow.LiveEvent.SnapshotADone.Template", "快照 A 已完成，共 {0} 项。", _snapshotA.Count));
            }
            catch (Exception ex)
            {
                SnapshotAStatusText.Text = LF("UsbCaptureHelperWindow.SnapshotA.Fail.Template", "快照 A：采集失败（{0}）", ex.Message);
                CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.SnapshotAFailed", "当前状态：快照 A 失败");
                AppendLiveEvent(LF("UsbCaptureHelperWindow.LiveEvent.SnapshotAFail.Template", "快照 A 失败：{0}", ex.Message));
            }
            finally
            {
                // Always clears the busy state, including after a failed snapshot.
                SetBusyState(false, string.Empty);
            }
        }

        /// <summary>
        /// Step two of the A/B flow, taken with the receiver plugged in. It refuses to run while
        /// snapshot A is empty, so a snapshot A that captured zero items also counts as missing.
        /// After collecting B it calls ResolveDiffResult; this method sets no capture status on
        /// success.
        /// </summary>
        private async void ScanSnapshotBButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureUsbPcapReady())
            {
                return;
            }

            if (_snapshotA.Count == 0)
            {
                await ShowInfoDialogAsync(
                    L("UsbCaptureHelperWindow.Dialog.SnapshotAMissing.Title", "缺少快照 A"),
                    L("UsbCaptureHelperWindow.Dialog.SnapshotAMissing.Content", "请先执行“扫描环境（请先拔下设备的USB接收器）”。"),
                    "");
                return;
            }

            bool confirm = await ShowConfirmDialogAsync(
                L("UsbCaptureHelperWindow.Dialog.ScanBConfirm.Title", "锁定新设备"),
                L("UsbCaptureHelperWindow.Dialog.ScanBConfirm.Content", "请插入设备的USB接收器后继续。"),
                L("Common.Continue", "继续"));
            if (!confirm)
            {
                return;
            }

            try
            {
                Logger.Info($"[UsbCaptureHelperWindow] 开始执行快照 B: snapshotA.Count={_snapshotA.Count}, hidTokenA.Count={_hidVidPidA.Count}", nameof(ScanSnapshotBButton_Click));
                SetBusyState(true, L("UsbCaptureHelperWindow.CaptureStatus.SnapshotBInProgress", "正在采集快照 B..."));
                _snapshotB = await GetDeviceSnapshotAsync();
                _hidVidPidB = await GetConnectedHidVidPidTokensAsync();
                Logger.Info($"[UsbCaptureHelperWindow] 快照 B 完成: snapshotCount={_snapshotB.Count}, hidTokenCount={_hidVidPidB.Count}, items={SummarizeSnapshotItems(_snapshotB, 8)}, hidTokens={SummarizeTokens(_hidVidPidB, 8)}", nameof(ScanSnapshotBButton_Click));
                SnapshotBStatusText.Text = LF("UsbCaptureHelperWindow.SnapshotB.Done.Template", "快照 B：采集完成（{0} 项）", _snapshotB.Count);

                // Runs only after both B fields are assigned, so the diff sees the new snapshot
                // and tokens together.
                ResolveDiffResult();
            }
            catch (Exception ex)
            {
                SnapshotBStatusText.Text = LF("UsbCaptureHelperWindow.SnapshotB.Fail.Template", "快照 B：采集失败（{0}）", ex.Message);
                CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.SnapshotBFailed", "当前状态：快照 B 失败");
                AppendLiveEvent(LF("UsbCaptureHelperWindow.LiveEvent.SnapshotBFail.Template", "快照 B 失败：{0}", ex.Message));
            }
            finally
            {
                SetBusyState(false, string.Empty);
            }
        }

        /// <summary>
        /// One button both starts and stops capture, and _isCapturing decides which. The start log
        /// falls back from the snapshot interface to the combo box selection.
        /// </summary>
        private async void CaptureToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isCapturing)
            {
                Logger.Info(
                    $"[UsbCaptureHelperWindow] Capture stop requested by user: pid={GetCaptureProcessIdForLog()}, mode={_captureMode}, output={_currentCapturePath ?? "<none>"}",
                    nameof(CaptureToggleButton_Click));
                await StopCaptureAsync();
            }
            else
            {
                Logger.Info(
                    $"[UsbCaptureHelperWindow] Capture start requested by user: mode={_captureMode}, selectedInterface={_selectedInterface ?? GetSelectedFullInterface()?.InterfaceName ?? "<none>"}, addresses={FormatAddressList(_selectedAddresses)}",
                    nameof(CaptureToggleButton_Click));
                await StartCaptureAsync();
            }
        }

        private void PacketFilterTextBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Only Enter applies the filter; other keys reach the text box normally.
            if (e.Key != VirtualKey.Enter)
            {
                return;
            }

            // The key is marked handled so Enter is not processed further after applying.
            e.Handled = true;
            ApplyPacketFilterFromTextBox();
        }

        private void ApplyPacketFilterButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyPacketFilterFromTextBox();
        }

        private void ClearPacketFilterButton_Click(object sender, RoutedEventArgs e)
        {
            PacketFilterTextBox.Text = string.Empty;
            // The now-empty text goes through the same compile path, so clearing uses the same
            // rules as typed input.
            ApplyPacketFilterFromTextBox();
        }

        private async void ClearCapturedPacketsButton_Click(object sender, RoutedEventArgs e)
        {
            await ClearCapturedPacketsAndRestartAsync();
        }

        private void PacketListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshSelectedPacketDetails(PacketListView.SelectedItem as UsbPacket);
        }

        /// <summary>
        /// Filterable cells carry their field name in Tag. Right-clicking first selects the row, so
        /// the detail pane and the flyout refer to the same packet.
        /// </summary>
        private void PacketCell_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
        {
            if (sender is not FrameworkElement element
                || element.DataContext is not UsbPacket packetDetail
                || element.Tag is not string filterField)
            {
                return;
            }

            PacketListView.SelectedItem = packetDetail;
            ShowPacketFilterFlyout(element, packetDetail, filterField);
            e.Handled = true;
        }

        /// <summary>
        /// Detail fields filter against the currently selected packet; a field with a blank
        /// FilterField offers no flyout.
        /// </summary>
        private void PacketDetailField_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
        {
            if (sender is not FrameworkElement element
                || element.DataContext is not FilterOption detailField
                || PacketListView.SelectedItem is not UsbPacket selectedPacket
                || string.IsNullOrWhiteSpace(detailField.FilterField))
            {
                return;
            }

            ShowPacketFilterFlyout(element, selectedPacket, detailField.FilterField);
            e.Handled = true;
        }

        /// <summary>
        /// The expression is compiled before any state changes. An invalid filter therefore leaves
        /// the previous _packetFilter and _activePacketFilterText in effect and only updates the
        /// status text. Parse errors are shown directly, while any other exception is also logged.
        /// </summary>
        private void ApplyPacketFilterFromTextBox()
        {
            string filterText = PacketFilterTextBox.Text?.Trim() ?? string.Empty;
            try
            {
                _packetFilter = ExpressionParser.Compile(filterText);
                _activePacketFilterText = filterText;
                RebuildVisiblePackets();
                RefreshPacketViewerStatus();
            }
            catch (PacketFilterException ex)
            {
                PacketFilterStatusText.Text = LF("UsbCaptureHelperWindow.PacketFilter.Invalid.Template", "筛选无效：{0}", ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error($"[UsbCaptureHelperWindow] 应用 USB 包筛选失败: {ex.Message}", nameof(ApplyPacketFilterFromTextBox));
                PacketFilterStatusText.Text = LF("UsbCaptureHelperWindow.PacketFilter.Invalid.Template", "筛选无效：{0}", ex.Message);
            }
        }
    }
}
