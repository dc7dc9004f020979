/*
 * Drives the capture helper's packet viewer and its choice of capture target. Decoded packets are
 * kept in _allPackets, and _packetFilter picks which of them fill _visiblePackets; the selected
 * packet fills _selectedPacketDetails and the byte dump. USBPcapCMD is run once per interface to
 * take two device snapshots. Those snapshots are compared, together with the connected HID VID/PID
 * tokens, to pick the interface, addresses, VID and PID to capture. Clearing during a capture
 * holds off packet queueing, stops the live session, the monitor and the process, clears the
 * output file, and then starts a new capture into the same path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using App.Interop;
using EasyBluetooth.Services;
using HidSharp;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UsbCapture;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace EasyBluetooth.Views;

/// <summary>
/// The packet viewer, the device snapshots and the USBPcapCMD calls of the capture helper.
/// </summary>
public sealed partial class UsbCaptureHelperWindow
{
    private static readonly TimeSpan PacketUiFlushInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan PacketStatusUpdateInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan PacketEventUpdateInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Built once, when the type is first used. The modifier list below is instead read from
    /// HotkeyHelper on every access.
    /// </summary>
    private static readonly IReadOnlyList<KeyOption> HotkeyKeyOptions = BuildHotkeyKeyOptions();
    private static IReadOnlyList<ModifierOption> HotkeyModifierOptions => HotkeyHelper.ModifierOptions;

    /// <summary>
    /// The packet list's cell tags, in column order. UsbPacket.GetDetailRows lists the same seven
    /// fields first and in this order, so a column's filter field is that row's.
    /// </summary>
    private static readonly string[] PacketColumnTags = { "No", "Time", "Source", "Destination", "Protocol", "Length", "Info" };

    /// <summary>
    /// Empties the packet list, the pending rows and the details. Rows still being decoded for the
    /// old list are dropped through the new display generation.
    /// </summary>
    private void ResetPacketViewer(bool clearCapturedPackets = false)
    {
        Interlocked.Increment(ref _packetDisplayGeneration);
        ClearPendingPacketRows();
        _allPackets.Clear();
        _visiblePackets.Clear();
        Interlocked.Exchange(ref _totalParsedPacketCount, 0);
        _lastPacketReaderError = null;
        // Passing null empties the details and shows the choose-a-packet prompt in the byte pane.
        RefreshSelectedPacketDetails(null);
        if (clearCapturedPackets)
        {
            // Only a full clear also zeroes the capture file size and activity counter and resets
            // their two labels; a plain reset keeps them.
            ResetCaptureActivityState();
        }

        RefreshPacketViewerStatus();
    }

    private void ResetCaptureActivityState()
    {
        _lastCaptureFileSize = 0;
        _captureActivityCount = 0;
        _lastCaptureActivityAt = null;
        // MinValue marks both of these timestamps as never set.
        _lastPacketEventAt = DateTimeOffset.MinValue;
        _lastPacketStatusUiUpdateAt = DateTimeOffset.MinValue;
        LiveDataCounterText.Text = LF("UsbCaptureHelperWindow.LiveCount.Template", "数据包：{0}", _captureActivityCount);
        LiveDataLastText.Text = L("UsbCaptureHelperWindow.LiveLast.Pending", "最后活跃：-");
    }

    /// <summary>
    /// Refills the visible list from all packets under the current filter; the selection is kept
    /// while its packet stays visible.
    /// </summary>
    private void RebuildVisiblePackets()
    {
        // Read before the clear, because emptying the bound list drops the list view's selection.
        var selected = PacketListView.SelectedItem as UsbPacket;
        _visiblePackets.Clear();
        foreach (var packet in _allPackets.Where(_packetFilter))
        {
            _visiblePackets.Add(packet);
        }

        // Reassigning the same object restores the selection. Otherwise the details pane is
        // emptied, because the selected packet was filtered out or nothing was selected.
        if (selected is not null && _visiblePackets.Contains(selected))
        {
            PacketListView.SelectedItem = selected;
        }
        else
        {
            RefreshSelectedPacketDetails(null);
        }
    }

    private void RefreshPacketViewerStatus()
    {
        // Null, empty or whitespace filter text counts as no filter and shows only the total.
        // Otherwise the text shows the filter, the visible count and the total, for example 12
        // shown of 340.
        PacketFilterStatusText.Text = string.IsNullOrWhiteSpace(_activePacketFilterText)
            ? LF("UsbCaptureHelperWindow.PacketFilter.Status.All.Template", "数据包：{0}", _allPackets.Count)
            : LF("UsbCaptureHelperWindow.PacketFilter.Status.Filtered.Template", "筛选 {0}：显示 {1} / {2}", _activePacketFilterText, _visiblePackets.Count, _allPackets.Count);
    }

    private void RefreshSelectedPacketDetails(UsbPacket? packet)
    {
        _selectedPacketDetails.Clear();
        // With no packet the detail rows stay empty and the byte pane shows a prompt instead of a
        // dump.
        if (packet is null)
        {
            PacketBytesText.Text = L("UsbCaptureHelperWindow.PacketBytes.Empty", "请选择一条数据包");
            return;
        }

        foreach (var row in packet.GetDetailRows())
        {
            _selectedPacketDetails.Add(row);
        }

        PacketBytesText.Text = packet.DumpPacketBytes();
    }

    /// <summary>
    /// Offers the packet's value of one field as a filter: on its own, joined to the active filter
    /// with and/or, or excluded.
    /// </summary>
    private void ShowPacketFilterFlyout(FrameworkElement target, UsbPacket packet, string filterField)
    {
        // A column tag maps by index to the detail row of the same field: "Source" is index 2 and
        // takes GetDetailRows()[2].FilterField. Any other tag gets index -1 and is already a field
        // name, so it is used as it is.
        int column = Array.IndexOf(PacketColumnTags, filterField);
        string field = column >= 0 ? packet.GetDetailRows()[column].FilterField : filterField;
        string condition = packet.FormatFieldLine(field);
        // Taken now, so the and/or choices combine with the filter that was active when the flyout
        // opened.
        string current = _activePacketFilterText;

        var flyout = new MenuFlyout();
        void Add(string text, string expression)
        {
            var item = new MenuFlyoutItem { Text = text };
            // Each choice writes its expression into the filter box and applies it, which is the
            // same path as typed filter text.
            item.Click += (_, _) =>
            {
                PacketFilterTextBox.Text = expression;
                ApplyPacketFilterFromTextBox();
            };
            flyout.Items.Add(item);
        }

        Add(L("UsbCaptureHelperWindow.PacketFilter.Flyout.Apply", "Apply as filter"), condition);
        // And/or are offered only while a filter is active. The active filter is wrapped in
        // parentheses so its own operators keep their grouping: a current "a || b" with condition
        // c gives "(a || b) && c".
        if (!string.IsNullOrWhiteSpace(current))
        {
            Add(L("UsbCaptureHelperWindow.PacketFilter.Flyout.And", "... and selected"), $"({current}) && {condition}");
            Add(L("UsbCaptureHelperWindow.PacketFilter.Flyout.Or", "... or selected"), $"({current}) || {condition}");
        }

        // Exclude negates only the picked condition and replaces any active filter.
        Add(L("UsbCaptureHelperWindow.PacketFilter.Flyout.Not", "Exclude selected"), $"!({condition})");
        flyout.ShowAt(target);
    }

    /// <summary>
    /// Compares snapshot B with A: the newly attached devices and the HID VID/PID diff decide the
    /// capture target, or the target is cleared when none or no single one is found.
    /// </summary>
    private void ResolveDiffResult()
    {
        // Snapshot A is the before side and B the after side, so only devices present in B and
        // missing from A count as added.
        var added = DeviceSnapshotItem.FindAdded(_snapshotA, _snapshotB);
        var (hidVid, hidPid) = ResolveVidPidFromHidDiff();
        if (TryResolveCaptureTarget(added, hidVid, hidPid, out var interfaceName, out var addresses, out var vid, out var pid))
        {
            _selectedInterface = interfaceName;
            _selectedAddresses = addresses;
            _selectedVid = vid;
            _selectedPid = pid;
            DiffResultText.Text = LF(
                "UsbCaptureHelperWindow.Diff.Found.Template",
                "解析结果：{0} / 地址 {1} / VID {2} / PID {3}",
                interfaceName,
                FormatAddressList(addresses),
                string.IsNullOrWhiteSpace(vid) ? "Unknown" : vid,
                string.IsNullOrWhiteSpace(pid) ? "Unknown" : pid);
            AppendLiveEvent(DiffResultText.Text);
        }
        else
        {
            // Every target field is cleared on failure, so an earlier target cannot carry over
            // into the next capture.
            _selectedInterface = null;
            _selectedAddresses = new();
            _selectedVid = null;
            _selectedPid = null;
            // No added device gives the re-plug hint; one or more added devices that did not
            // resolve give the count instead.
            DiffResultText.Text = added.Count == 0
                ? L("UsbCaptureHelperWindow.Diff.NoChange", "解析结果：未发现新插入的设备，请重新拔插后再试")
                : LF("UsbCaptureHelperWindow.Diff.Ambiguous.Template", "解析结果：发现 {0} 个新设备，无法确定唯一目标", added.Count);
            CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.TargetNotFound", "当前状态：未锁定目标设备");
            AppendLiveEvent(DiffResultText.Text);
        }

        Logger.Info($"[UsbCaptureHelperWindow] 快照对比: added={SummarizeSnapshotItems(added)}, target={_selectedInterface ?? "<none>"}@{FormatAddressList(_selectedAddresses)}", nameof(ResolveDiffResult));
        // Runs after the target fields are settled, so the mode text and the capture button
        // reflect the new target.
        RefreshModeTargetText(refreshStatus: true);
        UpdateCaptureButtonState();
    }

    /// <summary>
    /// Outside a capture only the viewer is emptied. During a capture the process is stopped, its
    /// output file removed and the capture started again into the same path.
    /// </summary>
    private async Task ClearCapturedPacketsAndRestartAsync()
    {
        if (!_isCapturing)
        {
            ResetPacketViewer(clearCapturedPackets: true);
            AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.PacketsCleared", "已清空数据包。"));
            return;
        }

        SetBusyState(true, L("UsbCaptureHelperWindow.CaptureStatus.Restarting", "当前状态：正在清空并重新抓包..."));
        // Queueing stays held off until the old process is gone and its file cleared. The finally
        // below lifts it even when a step throws, and it does so before the restart begins.
        Interlocked.Exchange(ref _suppressPacketQueueing, 1);
        try
        {
            await StopLiveCaptureSessionAsync();
            StopCaptureMonitor();
            try
            {
                // Only a process still running is killed. The blocking wait of up to 2 s runs on
                // the thread pool, so the caller's thread is not held.
                if (_captureProcess is { HasExited: false })
                {
                    _captureProcess.Kill();
                    await Task.Run(() => _captureProcess.WaitForExit(2000));
                }
            }
            catch (Exception ex)
            {
                // A failed stop is only logged. The process is still disposed and dropped in
                // finally, and the clear goes on.
                Logger.Warn($"[UsbCaptureHelperWindow] Stop capture before clearing failed: {ex.Message}", nameof(ClearCapturedPacketsAndRestartAsync));
            }
            finally
            {
                _captureProcess?.Dispose();
                _captureProcess = null;
            }

            await WaitForFileReadIdleAsync();
            TryClearCaptureOutputFile(_currentCapturePath);
        }
        finally
        {
            Interlocked.Exchange(ref _suppressPacketQueueing, 0);
        }

        try
        {
            // The restart runs outside the suppression block. If it fails, capturing is turned
            // off, both capture modes are reset and the status shows the failure. The busy state
            // is lifted either way.
            await StartCaptureProcessForCurrentPathAsync();
            AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.CaptureRestarted", "已清空数据并重新开始抓包。"));
        }
        catch (Exception ex)
        {
            Logger.Error($"[UsbCaptureHelperWindow] Restart capture after clearing failed: {ex.Message}", ex);
            _isCapturing = false;
            _useLivePipeCapture = false;
            _useFilePollingFallback = false;
            CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.StartFailed", "当前状态：启动失败");
            AppendLiveEvent(LF("UsbCaptureHelperWindow.LiveEvent.CaptureStartFail.Template", "抓包启动失败：{0}", ex.Message));
        }
        finally
        {
            SetBusyState(false, string.Empty);
        }
    }

    /// <summary>
    /// Runs a program without a window and returns what it wrote to standard output.
    /// </summary>
    private static async Task<string> ExecuteReadProcessAsync(string fileName, string arguments)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // A null result from Process.Start is turned into an exception that names the program.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Unable to start {fileName}");
        // Both streams are read concurrently before waiting for exit, so a child that fills one
        // pipe cannot block. Standard error is drained but not returned.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        await error;
        return await output;
    }

    /// <summary>
    /// The devices attached to every USBPcap interface, read from USBPcapCMD's device list
    /// (--extcap-config); only top-level devices carry a plain numeric address.
    /// </summary>
    private async Task<List<DeviceSnapshotItem>> GetDeviceSnapshotAsync()
    {
        var items = new List<DeviceSnapshotItem>();
        // USBPcapCMD runs once per interface, one run after another, and each run's output is
        // parsed on its own.
        foreach (var usbPcapInterface in await GetUsbPcapInterfacesAsync())
        {
            // Needs _resolvedUsbPcapPath set beforehand; the null-forgiving operator does not
            // check it.
            string output = await ExecuteReadProcessAsync(
                _resolvedUsbPcapPath!,
                $"--extcap-interface \"{usbPcapInterface.InterfaceName}\" --extcap-config");
            foreach (string line in output.Split('\n'))
            {
                var address = _addressRegex.Match(line);
                // A line without an address match adds nothing, whatever VID or PID it names.
                if (!address.Success)
                {
                    continue;
                }

                string? vid = null;
                string? pid = null;
                // A combined VID/PID match is preferred. Otherwise each is searched for alone, and
                // either may stay null.
                var pair = _vidPidPairRegex.Match(line);
                if (pair.Success)
                {
                    vid = pair.Groups[1].Value;
                    pid = pair.Groups[2].Value;
                }
                else
                {
                    var vidMatch = _vidRegex.Match(line);
                    var pidMatch = _pidRegex.Match(line);
                    vid = vidMatch.Success ? vidMatch.Groups[1].Value : null;
                    pid = pidMatch.Success ? pidMatch.Groups[1].Value : null;
                }

                // VID and PID are upper-cased, the same case as the X4 hex in the HID tokens.
                items.Add(new DeviceSnapshotItem(
                    usbPcapInterface.InterfaceName,
                    int.Parse(address.Groups[1].Value, CultureInfo.InvariantCulture),
                    vid?.ToUpperInvariant(),
                    pid?.ToUpperInvariant()));
            }
        }

        return items;
    }

    /// <summary>
    /// "VVVV|PPPP" for each connected HID device, the form ResolveVidPidFromHidDiff splits.
    /// </summary>
    private static Task<HashSet<string>> GetConnectedHidVidPidTokensAsync()
    {
        // Enumeration runs on the thread pool. X4 pads each ID to four upper-case hex digits, so
        // vendor 0x1D57 with product 0x12 gives "1D57|0012". The set keeps one token per pair,
        // however many interfaces share it.
        return Task.Run(() => DeviceList.Local.GetHidDevices()
            .Select(device => $"{device.VendorID:X4}|{device.ProductID:X4}")
            .ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lets the user point at USBPcapCMD.exe when it is not found; the choice is saved and the
    /// environment checked again.
    /// </summary>
    private async void ManualSelectUsbPcapButton_Click(object sender, RoutedEventArgs e)
    {
        // This is an async void handler, so an exception not caught here would escape; it is
        // logged instead.
        try
        {
            // The picker needs the window handle attached before it can be shown from this desktop
            // window.
            var picker = new FileOpenPicker();
            picker.FileTypeFilter.Add(".exe");
            InitializeWithWindow.Initialize(picker, _windowHandle);
            var file = await picker.PickSingleFileAsync();
            // Cancelling returns null and leaves the setting as it was.
            if (file is null)
            {
                return;
            }

            // A file that fails the USBPcapCMD check is refused with a dialog and is not saved.
            if (!IsUsbPcapCmdPath(file.Path))
            {
                await ShowInfoDialogAsync(
                    L("UsbCaptureHelperWindow.Dialog.EnvNotReady.Title", "环境未就绪"),
                    L("UsbCaptureHelperWindow.Dialog.ManualSelectInvalid.Content", "请选择 USBPcapCmd.exe。"));
                return;
            }

            // The path is saved before the environment check runs again.
            AppSettings.UsbPcapCmdPath = file.Path;
            await CheckEnvironmentAsync();
        }
        catch (Exception ex)
        {
            Logger.Error($"[UsbCaptureHelperWindow] 手动选择 USBPcapCmd 失败: {ex.Message}", ex);
        }
    }
}
