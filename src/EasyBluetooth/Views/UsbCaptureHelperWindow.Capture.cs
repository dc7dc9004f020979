/*
 * Chooses the USB capture target, launches an elevated USBPcap process to record it, and stops
 * that process again. Starting a capture checks readiness and the selection, places the output
 * file on the desktop, clears earlier results, and then tries to open a live pipe session. Whether
 * that session opens sets the two mode flags `_useLivePipeCapture` and `_useFilePollingFallback`.
 * `BuildCaptureArguments` reads those flags, so they must be set before the arguments are built.
 * `_currentCapturePath`, `_captureProcess`, `_liveCaptureSession` and `_isCapturing` are shared by
 * the start, restart and stop paths. Stopping kills the process, reads any packets still in the
 * file, releases the pipe and resets every flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Input;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using WinRT.Interop;
using Documents = Microsoft.UI.Xaml.Documents;
using UIElement = Microsoft.UI.Xaml.UIElement;
using UsbCapture;

namespace EasyBluetooth.Views;

public sealed partial class UsbCaptureHelperWindow
{
    /// <summary>
    /// Reduces the devices that appeared between two snapshots to one interface plus its device
    /// addresses and a VID/PID. One device always succeeds, even when its VID or PID is null.
    /// Several devices must all sit on the same interface, and each of VID and PID must come from
    /// the preferred argument or resolve to a single value. Example: two items on one interface at
    /// addresses 5 and 3, with VIDs "046d" and "046D", resolve to VID "046D" and addresses [3, 5].
    /// </summary>
    private bool TryResolveCaptureTarget(
        List<DeviceSnapshotItem> added,
        string? preferredVid,
        string? preferredPid,
        out string? interfaceName,
        out List<int> addresses,
        out string? vid,
        out string? pid)
    {
        // The outputs are cleared first, so every false return leaves them null or an empty list.
        interfaceName = null;
        addresses = [];
        vid = null;
        pid = null;

        if (added.Count == 0)
            return false;

        // 单设备：直接收口，优先使用入口传入的 VID/PID
        if (added.Count == 1)
        {
            var item = added[0];
            interfaceName = item.InterfaceName;
            addresses = [item.Address];
            // This path has no blankness check, so a null preferred value combined with a null
            // item value yields a null VID or PID.
            vid = preferredVid ?? item.Vid;
            pid = preferredPid ?? item.Pid;
            return true;
        }

        // 多设备：必须落到同一个接口上，避免跨接口拼出错误组合
        var interfaceGroups = added
            .GroupBy(item => item.InterfaceName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Only a single group can become a single -d argument in BuildCaptureArguments, so two or
        // more interfaces make this fail.
        if (interfaceGroups.Count != 1)
            return false;

        // Ordering by address keeps the address list and the log output ascending.
        var orderedItems = interfaceGroups[0].OrderBy(item => item.Address).ToList();
        // A conflicting or absent value comes back null here and fails the check below unless a
        // preferred value replaces it.
        var resolvedVid = ResolveSingleKnownValue(orderedItems.Select(item => item.Vid));
        var resolvedPid = ResolveSingleKnownValue(orderedItems.Select(item => item.Pid));
        var finalVid = preferredVid ?? resolvedVid;
        var finalPid = preferredPid ?? resolvedPid;

        if (string.IsNullOrWhiteSpace(finalVid) || string.IsNullOrWhiteSpace(finalPid))
            return false;

        // The group key is the interface name as first seen, since grouping ignores case.
        interfaceName = interfaceGroups[0].Key;
        // Distinct collapses repeated addresses, so two items both at address 4 give a single 4.
        addresses = orderedItems.Select(item => item.Address).Distinct().ToList();
        vid = finalVid;
        pid = finalPid;
        Services.Logger.Info($"[UsbCaptureHelperWindow] 复合目标识别成功: interface={interfaceName}, addresses={FormatAddressList(addresses)}, vid={vid}, pid={pid}");
        return true;
    }

    /// <summary>
    /// Fallback that compares HID tokens from before (A) and after (B), expecting a "VID|PID"
    /// format. It succeeds only when exactly one token is new in B. Example: A = {"1111|2222"} and
    /// B = {"1111|2222", "046D|C52B"} returns ("046D", "C52B"). An empty B, no new token, or
    /// several new tokens all return (null, null).
    /// </summary>
    private (string? Vid, string? Pid) ResolveVidPidFromHidDiff()
    {
        if (_hidVidPidB.Count == 0)
        {
            Services.Logger.Info($"[UsbCaptureHelperWindow] HID 差异兜底跳过: hidTokenA.Count={_hidVidPidA.Count}, hidTokenB.Count={_hidVidPidB.Count}");
            return (null, null);
        }

        // Except compares case-insensitively and also removes duplicates within B, so a token
        // listed twice in B counts once.
        var added = _hidVidPidB
            .Except(_hidVidPidA, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (added.Count != 1)
        {
            Services.Logger.Info($"[UsbCaptureHelperWindow] HID 差异兜底未命中唯一结果: added.Count={added.Count}, addedTokens={SummarizeTokens(added)}");
            return (null, null);
        }

        // With TrimEntries and RemoveEmptyEntries, " 046D | C52B " splits into two clean parts,
        // while "046D|" gives one part and is rejected.
        var parts = added[0].Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
        {
            Services.Logger.Info($"[UsbCaptureHelperWindow] HID 差异兜底结果格式异常: token={added[0]}");
            return (null, null);
        }

        Services.Logger.Info($"[UsbCaptureHelperWindow] HID 差异兜底命中: vid={parts[0]}, pid={parts[1]}");
        return (parts[0], parts[1]);
    }

    /// <summary>
    /// Ignores blank values and uppercases the rest, then returns the value only if exactly one
    /// distinct value remains. [null, "abc", "ABC"] gives "ABC"; ["1", "2"] or all blanks give
    /// null.
    /// </summary>
    private static string? ResolveSingleKnownValue(IEnumerable<string?> values)
    {
        var distinct = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return distinct.Count == 1 ? distinct[0] : null;
    }

    /// <summary>
    /// 将 USBPcap 地址列表格式化为进程参数。
    /// </summary>
    private static string FormatAddressList(IEnumerable<int> addresses)
    {
        // Sorted ascending, so {5, 3} becomes "3,5", as the --devices argument expects.
        return string.Join(",", addresses.OrderBy(address => address));
    }

    /// <summary>
    /// Takes maxItems + 1 items, enough to detect overflow without enumerating the whole sequence.
    /// With the default of 8, nine items print the first eight followed by "; ...". A missing VID
    /// or PID prints as "?".
    /// </summary>
    private static string SummarizeSnapshotItems(IEnumerable<DeviceSnapshotItem> items, int maxItems = 8)
    {
        var all = items.Take(maxItems + 1).ToList();
        if (all.Count == 0)
            return "<empty>";

        var hasMore = all.Count > maxItems;
        var shown = hasMore ? all.Take(maxItems) : all;
        var summary = string.Join("; ", shown.Select(item =>
            $"{item.InterfaceName}@{item.Address}[VID={item.Vid ?? "?"},PID={item.Pid ?? "?"}]"));

        return hasMore ? $"{summary}; ..." : summary;
    }

    /// <summary>
    /// Uses the same overflow check as SummarizeSnapshotItems but joins the raw tokens with commas.
    /// </summary>
    private static string SummarizeTokens(IEnumerable<string> tokens, int maxItems = 8)
    {
        var all = tokens.Take(maxItems + 1).ToList();
        if (all.Count == 0)
            return "<empty>";

        var hasMore = all.Count > maxItems;
        var shown = hasMore ? all.Take(maxItems) : all;
        var summary = string.Join(", ", shown);
        return hasMore ? $"{summary}, ..." : summary;
    }

    /// <summary>
    /// Entry point that validates the selection before doing anything. Every start failure is
    /// handled here: it resets the capture state, updates the status text and shows a dialog, so no
    /// exception escapes to the caller.
    /// </summary>
    private async Task StartCaptureAsync()
    {
        if (!EnsureUsbPcapReady())
            return;

        if (_captureMode == UsbCaptureMode.FullInterface && GetSelectedFullInterface() is null)
        {
            await ShowInfoDialogAsync(
                L("UsbCaptureHelperWindow.Dialog.FullInterfaceMissing.Title", "USBPcap interface not selected"),
                L("UsbCaptureHelperWindow.Dialog.FullInterfaceMissing.Content", "Please select USBPcap1/2/3 before starting full interface capture."),
                L("Common.OK", "OK"));
            return;
        }

        // Snapshot-diff mode needs both an interface and at least one address, which
        // TryResolveCaptureTarget supplies.
        if (_captureMode == UsbCaptureMode.SnapshotDiff && (string.IsNullOrWhiteSpace(_selectedInterface) || _selectedAddresses.Count == 0))
        {
            await ShowInfoDialogAsync(
                L("UsbCaptureHelperWindow.Dialog.TargetMissing.Title", "目标未锁定"),
                L("UsbCaptureHelperWindow.Dialog.TargetMissing.Content", "请先完成“扫描环境”和“锁定设备”两步。"),
                L("Common.OK", "确定"));
            return;
        }

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var fileName = BuildCaptureFileName();
        // The path is set before the live session is created, because
        // TryCreateLiveCaptureSessionAsync returns null when it is blank.
        _currentCapturePath = Path.Combine(desktop, fileName);
        CaptureOutputText.Text = LF("UsbCaptureHelperWindow.CaptureOutput.Template", "输出文件：{0}", _currentCapturePath);

        try
        {
            // 清除上一次抓取的解析结果
            ResetPacketViewer();
            ResetCaptureActivityState();

            // A null session means file polling. The flags set in this branch decide which output
            // target and snap-length argument BuildCaptureArguments emits.
            var liveSession = await TryCreateLiveCaptureSessionAsync();
            if (liveSession is not null)
            {
                _liveCaptureSession = liveSession;
                _useLivePipeCapture = true;
                _useFilePollingFallback = false;
            }
            else
            {
                _useLivePipeCapture = false;
                _useFilePollingFallback = true;
            }

            var args = BuildCaptureArguments();
            Services.Logger.Info($"[UsbCaptureHelperWindow] Starting USBPcap capture: exe={_resolvedUsbPcapPath}, mode={_captureMode}, livePipe={_useLivePipeCapture}, filePollingFallback={_useFilePollingFallback}, output={_currentCapturePath}, arguments={args}");
            // The "runas" verb only takes effect with UseShellExecute set to true; it raises the
            // UAC prompt for the USBPcap executable.
            var startInfo = new ProcessStartInfo
            {
                FileName = _resolvedUsbPcapPath!,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Minimized
            };

            // Process.Start can return null when the shell reuses an existing process, which this
            // check treats as a failure.
            _captureProcess = Process.Start(startInfo);
            if (_captureProcess is null)
                throw new InvalidOperationException(L("UsbCaptureHelperWindow.Error.CaptureStartFailed", "无法启动抓包进程"));

            _isCapturing = true;
            Services.Logger.Info($"[UsbCaptureHelperWindow] USBPcap capture process started: pid={GetCaptureProcessIdForLog()}, livePipe={_useLivePipeCapture}, output={_currentCapturePath}");
            CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.Capturing", "当前状态：抓包进行中");
            AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.CaptureStarted", "抓包已启动，开始解析数据包。"));
            // The monitor starts before the pipe wait below, so the process is already watched
            // while the connection is pending.
            StartCaptureMonitor();

            if (_useLivePipeCapture && _liveCaptureSession is not null)
            {
                // The pipe server only reported its listener while the session was being created.
                // This wait of up to 5 seconds is for the elevated process to connect. If it times
                // out, the capture is restarted with file polling instead of being left without
                // live packets.
                var connected = await _liveCaptureSession.WaitConnectedAsync(TimeSpan.FromSeconds(5));
                if (!connected)
                {
                    Services.Logger.Warning($"[UsbCaptureHelperWindow] USBPcap live pipe did not connect within 5 seconds; restarting with file polling: pid={GetCaptureProcessIdForLog()}, output={_currentCapturePath}");
                    await RestartCaptureWithFilePollingFallbackAsync();
                }
                else
                {
                    LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.LivePipe", "State: reading packets in real time...");
                }
            }

            UpdateCaptureButtonState();
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is the Win32 "operation cancelled" code, raised here when the UAC
            // prompt is declined. The live session opened earlier is released as well.
            Services.Logger.Warning("[UsbCaptureHelperWindow] USBPcap capture start canceled because UAC elevation was denied.");
            _isCapturing = false;
            _captureProcess = null;
            await StopLiveCaptureSessionAsync();
            _useLivePipeCapture = false;
            _useFilePollingFallback = false;
            CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.UacDenied", "当前状态：已取消（用户拒绝 UAC 提权）");
            UpdateCaptureButtonState();
            AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.UacDenied", "用户取消了 UAC 授权，抓包未启动。"));

            await ShowInfoDialogAsync(
                L("UsbCaptureHelperWindow.Dialog.Canceled.Title", "已取消"),
                L("UsbCaptureHelperWindow.Dialog.Canceled.Content", "你取消了管理员授权（UAC），未开始抓包。"),
                L("Common.OK", "确定"));
        }
        catch (Exception ex)
        {
            // Any other start failure clears the same state as the UAC branch, and the exception
            // message goes to the log, the event list and a dialog.
            Services.Logger.Error(
                $"[UsbCaptureHelperWindow] USBPcap capture start failed: type={ex.GetType().Name}, hr=0x{ex.HResult:X8}, message={ex.Message}",
                ex);
            _isCapturing = false;
            _captureProcess = null;
            await StopLiveCaptureSessionAsync();
            _useLivePipeCapture = false;
            _useFilePollingFallback = false;
            CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.StartFailed", "当前状态：启动失败");
            UpdateCaptureButtonState();
            AppendLiveEvent(LF("UsbCaptureHelperWindow.LiveEvent.CaptureStartFail.Template", "抓包启动失败：{0}", ex.Message));

            await ShowInfoDialogAsync(
                L("UsbCaptureHelperWindow.Dialog.StartFailed.Title", "启动失败"),
                LF("UsbCaptureHelperWindow.Dialog.StartFailed.Content.Template", "开始抓包失败：{0}", ex.Message),
                L("Common.OK", "确定"));
        }
    }

    /// <summary>
    /// Returns null when nothing is selected or the selected item is not a UsbPcapInterfaceItem.
    /// </summary>
    private UsbPcapInterfaceItem? GetSelectedFullInterface()
    {
        return FullInterfaceComboBox.SelectedItem as UsbPcapInterfaceItem;
    }

    /// <summary>
    /// Repeats the start sequence of StartCaptureAsync for an existing _currentCapturePath, without
    /// the selection checks, without a new file name and without catching errors. Exceptions
    /// therefore propagate to the caller.
    /// </summary>
    private async Task StartCaptureProcessForCurrentPathAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentCapturePath))
            throw new InvalidOperationException("Capture output path is missing.");

        // 清除上一次抓取的解析结果
        ResetPacketViewer();
        ResetCaptureActivityState();

        var liveSession = await TryCreateLiveCaptureSessionAsync();
        if (liveSession is not null)
        {
            _liveCaptureSession = liveSession;
            _useLivePipeCapture = true;
            _useFilePollingFallback = false;
        }
        else
        {
            _useLivePipeCapture = false;
            _useFilePollingFallback = true;
        }

        var args = BuildCaptureArguments();
        Services.Logger.Info($"[UsbCaptureHelperWindow] Starting USBPcap capture after internal restart: exe={_resolvedUsbPcapPath}, mode={_captureMode}, livePipe={_useLivePipeCapture}, filePollingFallback={_useFilePollingFallback}, output={_currentCapturePath}, arguments={args}");

        var startInfo = new ProcessStartInfo
        {
            FileName = _resolvedUsbPcapPath!,
            Arguments = args,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Minimized
        };

        _captureProcess = Process.Start(startInfo);
        if (_captureProcess is null)
            throw new InvalidOperationException(L("UsbCaptureHelperWindow.Error.CaptureStartFailed", "无法启动抓包进程"));

        _isCapturing = true;
        Services.Logger.Info($"[UsbCaptureHelperWindow] USBPcap capture process started after internal restart: pid={GetCaptureProcessIdForLog()}, livePipe={_useLivePipeCapture}, output={_currentCapturePath}");
        CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.Capturing", "当前状态：抓包进行中");
        StartCaptureMonitor();

        if (_useLivePipeCapture && _liveCaptureSession is not null)
        {
            // Uses the same 5-second connection wait as StartCaptureAsync; a timeout again
            // switches to file polling.
            var connected = await _liveCaptureSession.WaitConnectedAsync(TimeSpan.FromSeconds(5));
            if (!connected)
            {
                Services.Logger.Warning($"[UsbCaptureHelperWindow] USBPcap live pipe did not connect within 5 seconds after internal restart; switching to file polling: pid={GetCaptureProcessIdForLog()}, output={_currentCapturePath}");
                await RestartCaptureWithFilePollingFallbackAsync();
            }
            else
            {
                LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.LivePipe", "State: reading packets in real time...");
            }
        }

        UpdateCaptureButtonState();
    }

    private string BuildCaptureArguments()
    {
        if (string.IsNullOrWhiteSpace(_currentCapturePath))
            throw new InvalidOperationException("Capture output path is missing.");

        var outputPath = _useLivePipeCapture && _liveCaptureSession is not null
            ? _liveCaptureSession.PipePath
            : _currentCapturePath;
        var snapLengthArgument = _useLivePipeCapture || _useFilePollingFallback ? " -b 4096" : string.Empty;

        if (_captureMode == UsbCaptureMode.FullInterface)
        {
            var selected = GetSelectedFullInterface()
                ?? throw new InvalidOperationException(L("UsbCaptureHelperWindow.Error.FullInterfaceMissing", "USBPcap interface is not selected"));
            // Full-interface mode captures every device on the chosen interface and adds
            // --inject-descriptors.
            return $"-d \"{selected.InterfaceName}\" --capture-from-all-devices --inject-descriptors{snapLengthArgument} -o \"{outputPath}\"";
        }

        var addressText = FormatAddressList(_selectedAddresses);
        return $"-d \"{_selectedInterface}\" --devices {addressText}{snapLengthArgument} -o \"{outputPath}\"";
    }

    /// <summary>
    /// Names the file from the interface short name in full-interface mode, otherwise from the
    /// uppercased VID and PID. A blank VID or PID becomes "Unknown". The local time is appended as
    /// yyyyMMdd_HHmmss.
    /// </summary>
    private string BuildCaptureFileName()
    {
        if (_captureMode == UsbCaptureMode.FullInterface)
        {
            var selected = GetSelectedFullInterface();
            // Falls back to "USBPcap" when nothing is selected or ShortName is null.
            var interfaceName = selected?.ShortName ?? "USBPcap";
            return $"{SanitizeFileToken(interfaceName)}_FULL_{DateTime.Now:yyyyMMdd_HHmmss}.pcap";
        }

        var vid = string.IsNullOrWhiteSpace(_selectedVid) ? "Unknown" : _selectedVid.ToUpperInvariant();
        var pid = string.IsNullOrWhiteSpace(_selectedPid) ? "Unknown" : _selectedPid.ToUpperInvariant();
        return $"VID_{SanitizeFileToken(vid)}_PID_{SanitizeFileToken(pid)}_{DateTime.Now:yyyyMMdd_HHmmss}.pcap";
    }

    /// <summary>
    /// Drops characters that Path.GetInvalidFileNameChars rejects, so "A:B" becomes "AB". A result
    /// that is blank after removal becomes "Unknown".
    /// </summary>
    private static string SanitizeFileToken(string token)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(token.Where(ch => !invalid.Contains(ch)).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "Unknown" : sanitized;
    }

    /// <summary>
    /// Deletes the file if it exists. Failures such as a locked file are logged and swallowed
    /// rather than thrown.
    /// </summary>
    private static void TryClearCaptureOutputFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            Services.Logger.Warning($"[UsbCaptureHelperWindow] Clear capture output file failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Polls every 50 ms, up to 40 times (about 2 seconds), for _fileReadInProgress to reach zero.
    /// After the last attempt it returns without signalling that a read may still be running.
    /// </summary>
    private async Task WaitForFileReadIdleAsync()
    {
        for (var attempt = 0; attempt < 40; attempt++)
        {
            if (Volatile.Read(ref _fileReadInProgress) == 0)
                return;

            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Kills the capture process, then tears down all capture state in the finally block, so
    /// cleanup runs even if Kill throws. The output folder is opened after cleanup in every case.
    /// </summary>
    private async Task StopCaptureAsync()
    {
        try
        {
            if (_captureProcess is not null && !_captureProcess.HasExited)
            {
                Services.Logger.Info($"[UsbCaptureHelperWindow] Stopping USBPcap capture process: pid={GetCaptureProcessIdForLog()}, output={_currentCapturePath}");
                _captureProcess.Kill();
                // The bounded wait runs on the thread pool so the window's thread is not blocked
                // for up to 3 seconds.
                await Task.Run(() => _captureProcess.WaitForExit(3000));
            }
        }
        catch (Exception ex)
        {
            Services.Logger.Warning("[UsbCaptureHelperWindow] 停止抓包失败: " + ex.Message);
            AppendLiveEvent(LF("UsbCaptureHelperWindow.LiveEvent.StopFail.Template", "停止抓包时发生异常：{0}", ex.Message));
        }
        finally
        {
            // In polling mode, packets the process wrote before exiting are read into the queue
            // first, so the forced flush below includes them.
            if (_useFilePollingFallback)
                await ReadAvailableFilePacketsToQueueAsync();
            await StopLiveCaptureSessionAsync();
            FlushPendingPacketRows(forceAll: true);
            StopPacketUiFlushTimer();
            StopCaptureMonitor();
            _captureProcess?.Dispose();
            _captureProcess = null;
            _isCapturing = false;
            _useLivePipeCapture = false;
            _useFilePollingFallback = false;
            CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.Stopped", "当前状态：抓包已停止");
            AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.Stopped", "抓包已停止。"));
            UpdateCaptureButtonState();
        }

        // If _currentCapturePath is null or has no directory part, the desktop folder is opened
        // instead.
        var folder = Path.GetDirectoryName(_currentCapturePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        await OpenOutputFolderAsync(folder);
    }

    private async void OpenOutputFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The folder is opened only when the capture file actually exists at _currentCapturePath.
        if (File.Exists(_currentCapturePath))
        {
            var folder = Path.GetDirectoryName(_currentCapturePath);
            if (folder is not null)
                await OpenOutputFolderAsync(folder);
        }
    }

    /// <summary>
    /// Returns a started pipe session, or null on any failure, including a blank capture path. Null
    /// makes the caller use file polling. Every failed session is unwired and disposed before null
    /// is returned.
    /// </summary>
    private async Task<PipeServer?> TryCreateLiveCaptureSessionAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentCapturePath))
            return null;

        PipeServer? session = null;
        try
        {
            // Handlers are wired before Start, so they are attached by the time the server begins
            // listening.
            session = new PipeServer(_currentCapturePath);
            WireLiveCaptureSession(session);
            session.Start();
            // If the listener is not up within 2 seconds, the session is unwired and disposed, and
            // null is returned. The caller then treats a null result as the signal to use file
            // polling.
            var connected = await session.WaitStartedAsync(TimeSpan.FromSeconds(2));

            if (!connected)
            {
                UnwireLiveCaptureSession(session);
                await session.DisposeAsync();
                AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.LivePipeFallbackMessage", "Live pipe is unavailable; falling back to file refresh."));
                return null;
            }

            AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.LivePipeStarted", "Live pipe reader is ready."));
            return session;
        }
        catch (Exception ex)
        {
            Services.Logger.Warning("[UsbCaptureHelperWindow] Start live USBPcap pipe failed: " + ex.Message);
            // The session is null here when the PipeServer constructor itself threw, so there is
            // nothing to unwire.
            if (session is not null)
            {
                UnwireLiveCaptureSession(session);
                await session.DisposeAsync();
            }
            AppendLiveEvent(LF("UsbCaptureHelperWindow.LiveEvent.LivePipeFallback.Template", "Live pipe unavailable, falling back to file refresh: {0}", ex.Message));
            return null;
        }
    }
}
