/*
 * Shows USB packets live while a USBPcap process runs, fed either by a pipe session that raises
 * packet batches as events or, as a fallback, by a 500 ms timer that tails the capture file
 * through a LogTailReader. Both feeds decode packets in QueueRawPacketsForDisplay into a bounded
 * pending queue, and a separate UI flush timer drains that queue in limited batches into
 * _allPackets and the filtered _visiblePackets. Producers may run off the UI thread, so the
 * pending count, display generation and suppression flag are read and written through Volatile and
 * Interlocked. The monitor flags (_useLivePipeCapture, _useFilePollingFallback,
 * _currentCapturePath) must be set before StartCaptureMonitor, because it decides then whether a
 * file reader exists. The rest keeps the capture controls enabled or disabled to match the mode
 * and busy state, and shows dialogs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using App.Interop;
using EasyBluetooth.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UsbCapture;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace EasyBluetooth.Views
{
    public sealed partial class UsbCaptureHelperWindow
    {
        /// <summary>
        /// If pipe output is still not ready after the caller has waited, keep file polling
        /// as a compatibility fallback.
        /// </summary>
        private async Task RestartCaptureWithFilePollingFallbackAsync()
        {
            // Without an output path there is no file to poll, so nothing is stopped and no mode
            // flag changes.
            if (string.IsNullOrWhiteSpace(_currentCapturePath))
            {
                return;
            }

            Logger.Warn(
                $"[UsbCaptureHelperWindow] Live-pipe fallback started: previousPid={GetCaptureProcessIdForLog()}, output={_currentCapturePath}",
                nameof(RestartCaptureWithFilePollingFallbackAsync));
            AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.LivePipeFallbackMessage", "Live pipe did not connect; falling back to file refresh."));
            // The pipe session is detached before the process is killed, so its handlers stop
            // queueing packets before the new process starts writing the same output file.
            await StopLiveCaptureSessionAsync();
            try
            {
                // Only a process that is still running is killed. The wait of up to 2 seconds runs
                // on the thread pool so the UI thread is not blocked; errors are only logged so
                // the restart still goes ahead.
                if (_captureProcess is { HasExited: false })
                {
                    Logger.Info(
                        $"[UsbCaptureHelperWindow] Stopping live-pipe USBPcap process before file-polling restart: pid={GetCaptureProcessIdForLog()}",
                        nameof(RestartCaptureWithFilePollingFallbackAsync));
                    _captureProcess.Kill();
                    await Task.Run(() => _captureProcess.WaitForExit(2000));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(
                    $"[UsbCaptureHelperWindow] Stop pipe capture before fallback failed: {ex.Message}",
                    nameof(RestartCaptureWithFilePollingFallbackAsync));
            }
            finally
            {
                // Runs whether or not the kill succeeded, so the old process object is never
                // reused for the fallback process.
                _captureProcess?.Dispose();
                _captureProcess = null;
            }

            // These flags must change before StartCaptureMonitor: it creates the file reader only
            // in fallback mode, and the monitor tick skips file reading while _useLivePipeCapture
            // is true.
            _useLivePipeCapture = false;
            _useFilePollingFallback = true;
            LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.Fallback", "State: live reading fell back to file refresh...");

            string captureArguments = BuildCaptureArguments();
            Logger.Info(
                $"[UsbCaptureHelperWindow] Starting USBPcap file-polling fallback: exe={_resolvedUsbPcapPath}, output={_currentCapturePath}, arguments={captureArguments}",
                nameof(RestartCaptureWithFilePollingFallbackAsync));
            // Shell execute with the runas verb asks for elevation. Output cannot be redirected
            // that way, which is why the data is read back from the capture file.
            var captureStartInfo = new ProcessStartInfo
            {
                FileName = _resolvedUsbPcapPath,
                Arguments = captureArguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Minimized
            };

            // A null result from Process.Start becomes an exception on the returned Task. By then
            // the mode flags have already switched to fallback and _captureProcess is still null.
            _captureProcess = Process.Start(captureStartInfo)
                ?? throw new InvalidOperationException(L("UsbCaptureHelperWindow.Error.CaptureStartFailed", "Unable to start capture process"));
            Logger.Info(
                $"[UsbCaptureHelperWindow] USBPcap file-polling fallback process started: pid={GetCaptureProcessIdForLog()}, output={_currentCapturePath}",
                nameof(RestartCaptureWithFilePollingFallbackAsync));
            // Restarting the monitor resets the counters and creates a LogTailReader over
            // _currentCapturePath.
            StartCaptureMonitor();
        }

        private async Task StopLiveCaptureSessionAsync()
        {
            // The field is read and cleared before any await, so a second call made during the
            // wait sees null and returns at once.
            var session = _liveCaptureSession;
            if (session is null)
            {
                return;
            }

            _liveCaptureSession = null;
            // Handlers are removed first, so events the session raises while it winds down no
            // longer reach the window.
            UnwireLiveCaptureSession(session);
            try
            {
                // Waits at most 800 ms for the session to finish, then disposes it either way.
                // When Completion wins, awaiting it rethrows any fault into the catch below, and
                // the ConfigureAwait(false) lets DisposeAsync and the log call run off the UI
                // thread.
                var completedTask = await Task.WhenAny(session.Completion, Task.Delay(TimeSpan.FromMilliseconds(800)));
                if (ReferenceEquals(completedTask, session.Completion))
                {
                    await session.Completion.ConfigureAwait(false);
                }

                await session.DisposeAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn(
                    $"[UsbCaptureHelperWindow] Stop live USBPcap pipe failed: {ex.Message}",
                    nameof(StopLiveCaptureSessionAsync));
            }
        }

        /// <summary>
        /// Must be paired with UnwireLiveCaptureSession on the same session; subscribing twice
        /// would deliver every batch twice.
        /// </summary>
        private void WireLiveCaptureSession(PipeServer session)
        {
            session.PacketsRead += LiveCaptureSession_PacketsRead;
            session.StatusChanged += LiveCaptureSession_StatusChanged;
            session.Failed += LiveCaptureSession_Failed;
        }

        private void UnwireLiveCaptureSession(PipeServer session)
        {
            session.PacketsRead -= LiveCaptureSession_PacketsRead;
            session.StatusChanged -= LiveCaptureSession_StatusChanged;
            session.Failed -= LiveCaptureSession_Failed;
        }

        /// <summary>
        /// Touches no UI element, so it can run on whatever thread the session raises it on. Rows
        /// only enter the pending queue, and the flush timer shows them later.
        /// </summary>
        private void LiveCaptureSession_PacketsRead(IReadOnlyList<CapturedPacket> rawPackets)
        {
            if (rawPackets.Count == 0)
            {
                return;
            }

            QueueRawPacketsForDisplay(rawPackets);
        }

        private void LiveCaptureSession_StatusChanged(string status)
        {
            // The status arrives on the session's thread, so the TextBlock is updated through the
            // dispatcher. Only "connected" and "waiting" (case-insensitive) change the text; any
            // other status is ignored.
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (string.Equals(status, "connected", StringComparison.OrdinalIgnoreCase))
                {
                    LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.LivePipe", "State: reading packets in real time...");
                }
                else if (string.Equals(status, "waiting", StringComparison.OrdinalIgnoreCase))
                {
                    LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.LivePipeWaiting", "State: waiting for live pipe connection...");
                }
            });
        }

        /// <summary>
        /// Only logs the failure and reports it in the UI. It does not stop capture or switch to
        /// file polling; that restart is done by RestartCaptureWithFilePollingFallbackAsync.
        /// </summary>
        private void LiveCaptureSession_Failed(Exception ex)
        {
            Logger.Warn(
                $"[UsbCaptureHelperWindow] Live USBPcap pipe failed: {ex.Message}",
                nameof(LiveCaptureSession_Failed));
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.Error", "State: activity monitor error");
                AppendLiveEvent(LF("UsbCaptureHelperWindow.LiveEvent.LivePipeError.Template", "Live pipe error: {0}", ex.Message));
            });
        }

        private void StartCaptureMonitor()
        {
            // Stopping first means calling this again never leaves two monitor timers ticking.
            StopCaptureMonitor();

            // The reader exists only in fallback mode with a path. In pipe mode it stays null, so
            // ReadAvailableFilePacketsToQueueAsync returns 0 without touching the file.
            _pcapReader = _useFilePollingFallback && !string.IsNullOrWhiteSpace(_currentCapturePath)
                ? new LogTailReader(_currentCapturePath)
                : null;
            // Size, count and last-activity time are reset for each run, so the first tick treats
            // the whole existing file as growth.
            _lastCaptureFileSize = 0;
            _captureActivityCount = 0;
            _lastCaptureActivityAt = null;
            LiveDataCounterText.Text = LF("UsbCaptureHelperWindow.LiveCount.Template", "活动计数：{0}", _captureActivityCount);
            LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.Waiting", "状态：等待数据包写入...");
            LiveDataLastText.Text = L("UsbCaptureHelperWindow.LiveLast.Pending", "最后活跃：-");

            // The flush timer is started only if it is not already running. It outlives this
            // monitor and stops itself once capture has ended and the queue is empty.
            StartPacketUiFlushTimer();

            _captureMonitorTimer = DispatcherQueue.CreateTimer();
            _captureMonitorTimer.Interval = TimeSpan.FromMilliseconds(500);
            _captureMonitorTimer.IsRepeating = true;
            _captureMonitorTimer.Tick += CaptureMonitorTimer_Tick;
            _captureMonitorTimer.Start();
        }

        private void StopCaptureMonitor()
        {
            if (_captureMonitorTimer is null)
            {
                return;
            }

            _captureMonitorTimer.Stop();
            _captureMonitorTimer.Tick -= CaptureMonitorTimer_Tick;
            _captureMonitorTimer = null;
        }

        /// <summary>
        /// The handler is async void, and each await yields, so a new tick can start before the
        /// previous one ends. The _fileReadInProgress gate keeps their file reads from overlapping.
        /// </summary>
        private async void CaptureMonitorTimer_Tick(DispatcherQueueTimer sender, object args)
        {
            if (!_isCapturing || string.IsNullOrWhiteSpace(_currentCapturePath))
            {
                return;
            }

            try
            {
                // When the process has exited in fallback mode, the file is read one last time, so
                // packets written just before the exit still reach the queue.
                if (_captureProcess is { HasExited: true })
                {
                    Logger.Warn(
                        $"[UsbCaptureHelperWindow] USBPcap capture process exited unexpectedly: pid={GetCaptureProcessIdForLog()}, exitCode={TryGetCaptureProcessExitCodeForLog()?.ToString() ?? "<unavailable>"}, mode={_captureMode}, livePipe={_useLivePipeCapture}, filePollingFallback={_useFilePollingFallback}, output={_currentCapturePath}",
                        nameof(CaptureMonitorTimer_Tick));

                    if (_useFilePollingFallback)
                    {
                        await ReadAvailableFilePacketsToQueueAsync();
                    }

                    // Only the monitor is stopped here. The flush timer sees _isCapturing false
                    // and stops itself after draining what is left.
                    _isCapturing = false;
                    StopCaptureMonitor();
                    CaptureStatusText.Text = L("UsbCaptureHelperWindow.CaptureStatus.ProcessExited", "当前状态：抓包进程已退出");
                    LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.ProcessExited", "状态：抓包进程已退出");
                    AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.ProcessExited", "抓包进程已退出，请检查输出文件。"));
                    _captureProcess?.Dispose();
                    _captureProcess = null;
                    UpdateCaptureButtonState();
                    return;
                }

                // In pipe mode packets arrive through events, so the tick only refreshes the state
                // text. _lastCaptureActivityAt is set by the first non-empty UI flush.
                if (_useLivePipeCapture)
                {
                    LiveDataStateText.Text = _lastCaptureActivityAt.HasValue
                        ? L("UsbCaptureHelperWindow.LiveState.LivePipe", "State: reading packets in real time...")
                        : L("UsbCaptureHelperWindow.LiveState.LivePipeWaiting", "State: waiting for live pipe packets...");
                    return;
                }

                if (!File.Exists(_currentCapturePath))
                {
                    LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.WaitingFile", "状态：等待创建抓包文件...");
                    return;
                }

                // The delta is clamped at zero. With a previous size of 1000 bytes, a file of 1600
                // gives +600; a file that shrank to 400 gives 0 and takes the waiting branch,
                // leaving _lastCaptureFileSize at 1000.
                var file = new FileInfo(_currentCapturePath);
                var currentSize = file.Length;
                var sizeDelta = Math.Max(currentSize - _lastCaptureFileSize, 0);

                // The file is read on every tick, whether or not its size changed. The parsed
                // count, not the byte growth, decides between the "active" and "waiting for a
                // complete packet" text.
                var parsedPacketCount = await ReadAvailableFilePacketsToQueueAsync();

                if (currentSize > _lastCaptureFileSize)
                {
                    _lastCaptureFileSize = currentSize;
                    _lastCaptureActivityAt = DateTimeOffset.Now;
                    LiveDataStateText.Text = parsedPacketCount > 0
                        ? L("UsbCaptureHelperWindow.LiveState.Active", "状态：正在接收数据包")
                        : L("UsbCaptureHelperWindow.LiveState.WaitingPacket", "状态：等待完整数据包...");
                    LiveDataCounterText.Text = LF("UsbCaptureHelperWindow.LiveCount.Template", "活动计数：{0}", _captureActivityCount);
                    LiveDataLastText.Text = LF("UsbCaptureHelperWindow.LiveLast.Template", "最后活跃：{0:HH:mm:ss}", _lastCaptureActivityAt.Value.LocalDateTime);

                    // Packet events share the _lastPacketEventAt throttle with UI flush events, so
                    // the event list gets at most one such line per PacketEventUpdateInterval.
                    if (parsedPacketCount > 0 &&
                        DateTimeOffset.Now - _lastPacketEventAt >= PacketEventUpdateInterval)
                    {
                        _lastPacketEventAt = DateTimeOffset.Now;
                        AppendLiveEvent(LF("UsbCaptureHelperWindow.LiveEvent.PacketDelta.Template", "{0:HH:mm:ss} 解析到 {1} 个数据包 (+{2} 字节)", DateTime.Now, parsedPacketCount, sizeDelta));
                    }

                }
                else
                {
                    LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.Waiting", "状态：等待数据包写入...");
                }
            }
            catch (Exception ex)
            {
                // Any failure during the tick is logged and shown as a monitor error, but the
                // timer keeps running and tries again on the next tick.
                Logger.Warn($"[UsbCaptureHelperWindow] 监控抓包文件失败: {ex.Message}", nameof(CaptureMonitorTimer_Tick));
                LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.Error", "状态：活动监控异常");
            }
        }

        /// <summary>
        /// Only used in log messages. Any exception from reading Id becomes "&lt;unavailable&gt;",
        /// so logging can never throw.
        /// </summary>
        private string GetCaptureProcessIdForLog()
        {
            try
            {
                return _captureProcess?.Id.ToString(CultureInfo.InvariantCulture) ?? "<none>";
            }
            catch
            {
                return "<unavailable>";
            }
        }

        private int? TryGetCaptureProcessExitCodeForLog()
        {
            try
            {
                // ExitCode is read only after HasExited is true. Any exception while querying
                // gives null, which the caller logs as "<unavailable>".
                return _captureProcess?.HasExited == true ? _captureProcess.ExitCode : null;
            }
            catch
            {
                return null;
            }
        }

        private async Task<int> ReadAvailableFilePacketsToQueueAsync()
        {
            // The reader is copied to a local, so a StartCaptureMonitor that replaces _pcapReader
            // during the await cannot switch readers mid-read.
            var reader = _pcapReader;
            if (reader is null)
            {
                return 0;
            }

            // Lets only one ReadNewEntries run at a time. A tick that overlaps a read in progress,
            // including the final read after the process exits, gets 0 instead of waiting.
            if (Interlocked.Exchange(ref _fileReadInProgress, 1) == 1)
            {
                return 0;
            }

            try
            {
                // Reading and decoding run on the thread pool. The await returns here on the
                // caller's context, so the error handlers below can update UI elements.
                var parsedPacketCount = await Task.Run(() =>
                {
                    var rawPackets = reader.ReadNewEntries();
                    return QueueRawPacketsForDisplay(rawPackets);
                });

                return parsedPacketCount;
            }
            catch (FilterException ex)
            {
                SetPacketReaderError(ex.Message);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[UsbCaptureHelperWindow] 读取 USBPcap 数据包失败: {ex.Message}", nameof(ReadAvailableFilePacketsToQueueAsync));
                SetPacketReaderError(ex.Message);
                return 0;
            }
            finally
            {
                // Cleared in finally, so a failed read does not block every later read.
                Interlocked.Exchange(ref _fileReadInProgress, 0);
            }
        }

        /// <summary>
        /// Returns the number of packets decoded and queued. The generation is captured once; if it
        /// changes mid-batch, or suppression turns on, the rest of the batch is dropped. For
        /// example, in a batch of 5 where the generation changes while packet 3 is decoding, 3 to 5
        /// are discarded and 2 is returned.
        /// </summary>
        private int QueueRawPacketsForDisplay(IReadOnlyList<CapturedPacket> rawPackets)
        {
            if (rawPackets.Count == 0 || Volatile.Read(ref _suppressPacketQueueing) != 0)
            {
                return 0;
            }

            var generation = Volatile.Read(ref _packetDisplayGeneration);
            var parsedPacketCount = 0;
            foreach (var rawPacket in rawPackets)
            {
                try
                {
                    var row = PacketDecoder.DecodePacket(rawPacket);
                    if (generation != Volatile.Read(ref _packetDisplayGeneration) || Volatile.Read(ref _suppressPacketQueueing) != 0)
                    {
                        continue;
                    }

                    EnqueuePendingPacketRow(row);
                    parsedPacketCount++;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[UsbCaptureHelperWindow] Parse USBPcap packet failed: {ex.Message}", nameof(QueueRawPacketsForDisplay));
                }
            }

            // Clearing the last error after a successful parse lets the same error message be
            // shown again if it comes back later.
            if (parsedPacketCount > 0)
            {
                Interlocked.Add(ref _totalParsedPacketCount, parsedPacketCount);
                _lastPacketReaderError = null;
            }

            return parsedPacketCount;
        }

        /// <summary>
        /// Keeps the queue bounded by dropping the oldest rows. With MaxLivePacketRows rows already
        /// pending, one more enqueue makes the count one too high, and the loop removes one old
        /// row. The counter is kept separately with Interlocked, so it can briefly differ from the
        /// real queue length.
        /// </summary>
        private void EnqueuePendingPacketRow(UsbPacket row)
        {
            _pendingPacketRows.Enqueue(row);
            Interlocked.Increment(ref _pendingPacketRowCount);

            while (Volatile.Read(ref _pendingPacketRowCount) > MaxLivePacketRows &&
                   _pendingPacketRows.TryDequeue(out _))
            {
                Interlocked.Decrement(ref _pendingPacketRowCount);
            }
        }

        /// <summary>
        /// Calling this again while the timer is running does nothing.
        /// </summary>
        private void StartPacketUiFlushTimer()
        {
            if (_packetUiFlushTimer is not null)
            {
                return;
            }

            _packetUiFlushTimer = DispatcherQueue.CreateTimer();
            _packetUiFlushTimer.Interval = PacketUiFlushInterval;
            _packetUiFlushTimer.IsRepeating = true;
            _packetUiFlushTimer.Tick += PacketUiFlushTimer_Tick;
            _packetUiFlushTimer.Start();
        }

        private void StopPacketUiFlushTimer()
        {
            if (_packetUiFlushTimer is null)
            {
                return;
            }

            _packetUiFlushTimer.Stop();
            _packetUiFlushTimer.Tick -= PacketUiFlushTimer_Tick;
            _packetUiFlushTimer = null;
        }

        /// <summary>
        /// Because the timer stops only when capture has ended and the pending count has reached
        /// zero, rows queued just before stopping are still displayed.
        /// </summary>
        private void PacketUiFlushTimer_Tick(DispatcherQueueTimer sender, object args)
        {
            _ = FlushPendingPacketRows(forceAll: false);
            if (!_isCapturing && Volatile.Read(ref _pendingPacketRowCount) <= 0)
            {
                StopPacketUiFlushTimer();
            }
        }

        /// <summary>
        /// A forced flush moves up to MaxLivePacketRows rows at once; a timer flush moves at most
        /// MaxPacketRowsPerUiFlush, which limits the UI work per tick. Having no selection counts
        /// as following the newest rows.
        /// </summary>
        private int FlushPendingPacketRows(bool forceAll)
        {
            var maxRows = forceAll ? MaxLivePacketRows : MaxPacketRowsPerUiFlush;
            var flushedCount = 0;
            var wasAtBottom = PacketListView.SelectedItem is null;

            while (flushedCount < maxRows && _pendingPacketRows.TryDequeue(out var row))
            {
                Interlocked.Decrement(ref _pendingPacketRowCount);
                _allPackets.Add(row);
                flushedCount++;

                // Every dequeued row goes into _allPackets, but only rows that pass the current
                // filter go into _visiblePackets.
                if (_packetFilter(row))
                {
                    _visiblePackets.Add(row);
                }
            }

            // An empty flush still calls the throttled status update, so the pending count and
            // state text keep refreshing.
            if (flushedCount <= 0)
            {
                UpdatePacketUiStatus(force: false, flushedCount: 0);
                return 0;
            }

            TrimPacketBuffers();
            // _totalParsedPacketCount is cumulative and includes rows later trimmed or dropped
            // from the queue, so the larger of it and the list size is shown.
            _captureActivityCount = Math.Max(Volatile.Read(ref _totalParsedPacketCount), _allPackets.Count);
            _lastCaptureActivityAt = DateTimeOffset.Now;

            UpdatePacketUiStatus(forceAll, flushedCount);
            // Selects the newest visible row only if nothing was selected before the flush and
            // nothing is selected now.
            if (wasAtBottom && PacketListView.SelectedItem is null && _visiblePackets.Count > 0)
            {
                PacketListView.SelectedItem = _visiblePackets[_visiblePackets.Count - 1];
            }

            return flushedCount;
        }

        /// <summary>
        /// Skips the update unless forced or PacketStatusUpdateInterval has passed. The backlog
        /// warning takes priority over the pipe or active text; when capture has stopped with no
        /// backlog, the state text is left as it is.
        /// </summary>
        private void UpdatePacketUiStatus(bool force, int flushedCount)
        {
            var now = DateTimeOffset.Now;
            if (!force && now - _lastPacketStatusUiUpdateAt < PacketStatusUpdateInterval)
            {
                return;
            }

            _lastPacketStatusUiUpdateAt = now;
            _captureActivityCount = Math.Max(Volatile.Read(ref _totalParsedPacketCount), _allPackets.Count);
            var pendingCount = Math.Max(Volatile.Read(ref _pendingPacketRowCount), 0);
            LiveDataCounterText.Text = LF("UsbCaptureHelperWindow.LiveCount.Template", "Activity count: {0}", _captureActivityCount);
            if (_lastCaptureActivityAt.HasValue)
            {
                LiveDataLastText.Text = LF("UsbCaptureHelperWindow.LiveLast.Template", "Last activity: {0:HH:mm:ss}", _lastCaptureActivityAt.Value.LocalDateTime);
            }

            if (pendingCount >= PacketUiBacklogWarningThreshold)
            {
                LiveDataStateText.Text = LF("UsbCaptureHelperWindow.LiveState.Backlog.Template", "State: display is catching up... pending {0}", pendingCount);
            }
            else if (_useLivePipeCapture && _isCapturing)
            {
                LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.LivePipe", "State: reading packets in real time...");
            }
            else if (_isCapturing)
            {
                LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.Active", "State: receiving packets...");
            }

            RefreshPacketViewerStatus();
            // Flush events use the same _lastPacketEventAt throttle as the monitor tick's packet
            // events.
            if (flushedCount > 0 && now - _lastPacketEventAt >= PacketEventUpdateInterval)
            {
                _lastPacketEventAt = now;
                AppendLiveEvent(LF("UsbCaptureHelperWindow.LiveEvent.UiFlush.Template", "{0:HH:mm:ss} displayed {1} packet(s), pending {2}", now.LocalDateTime, flushedCount, pendingCount));
            }
        }

        /// <summary>
        /// Empties the queue first, then sets the counter to zero instead of decrementing it once
        /// per row.
        /// </summary>
        private void ClearPendingPacketRows()
        {
            while (_pendingPacketRows.TryDequeue(out _))
            {
            }

            Interlocked.Exchange(ref _pendingPacketRowCount, 0);
        }

        /// <summary>
        /// The same message twice in a row is shown only once, until a successful parse clears
        /// _lastPacketReaderError.
        /// </summary>
        private void SetPacketReaderError(string message)
        {
            if (string.Equals(_lastPacketReaderError, message, StringComparison.Ordinal))
            {
                return;
            }

            _lastPacketReaderError = message;
            LiveDataStateText.Text = L("UsbCaptureHelperWindow.LiveState.Error", "状态：活动监控异常");
            PacketFilterStatusText.Text = LF("UsbCaptureHelperWindow.PacketReader.Error.Template", "抓包解析提示：{0}", message);
            AppendLiveEvent(LF("UsbCaptureHelperWindow.LiveEvent.PacketReadFail.Template", "抓包解析提示：{0}", message));
        }

        /// <summary>
        /// Removes the oldest rows until at most MaxLivePacketRows remain. Each removed row is also
        /// removed from _visiblePackets by reference, so the filtered view stays a subset of
        /// _allPackets.
        /// </summary>
        private void TrimPacketBuffers()
        {
            while (_allPackets.Count > MaxLivePacketRows)
            {
                var removed = _allPackets[0];
                _allPackets.RemoveAt(0);
                _visiblePackets.Remove(removed);
            }
        }

        /// <summary>
        /// Blank messages are ignored. The event list is capped at MaxPacketRowsPerUiFlush entries,
        /// with the oldest removed first.
        /// </summary>
        private void AppendLiveEvent(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            _liveEvents.Add(message);
            while (_liveEvents.Count > MaxPacketRowsPerUiFlush)
            {
                _liveEvents.RemoveAt(0);
            }
        }

        /// <summary>
        /// While busy, the toggle and output-folder buttons are disabled. When not busy,
        /// UpdateCaptureButtonState recomputes every control and overrides the assignments above.
        /// An empty statusText leaves the current status unchanged.
        /// </summary>
        private void SetBusyState(bool isBusy, string statusText)
        {
            var hasUsbPcap = !string.IsNullOrWhiteSpace(_resolvedUsbPcapPath);
            var isSnapshotMode = _captureMode == UsbCaptureMode.SnapshotDiff;
            var isFullInterfaceMode = _captureMode == UsbCaptureMode.FullInterface;

            SnapshotModeRadioButton.IsEnabled = !isBusy && !_isCapturing;
            FullInterfaceModeRadioButton.IsEnabled = !isBusy && !_isCapturing;
            ScanSnapshotAButton.IsEnabled = !isBusy && hasUsbPcap && isSnapshotMode;
            ScanSnapshotBButton.IsEnabled = !isBusy && hasUsbPcap && isSnapshotMode;
            FullInterfaceComboBox.IsEnabled = !isBusy && !_isCapturing && hasUsbPcap && isFullInterfaceMode && _usbPcapInterfaces.Count > 0;
            RefreshFullInterfacesButton.IsEnabled = !isBusy && !_isCapturing && hasUsbPcap && isFullInterfaceMode;

            if (!isBusy)
            {
                UpdateCaptureButtonState();
            }
            else
            {
                CaptureToggleButton.IsEnabled = false;
                OpenOutputFolderButton.IsEnabled = false;
            }

            if (!string.IsNullOrWhiteSpace(statusText))
            {
                CaptureStatusText.Text = statusText;
            }
        }

        private void UpdateCaptureButtonState()
        {
            // If called from a thread without UI access, the call is re-queued onto the dispatcher
            // and this call returns. With no dispatcher it runs on the current thread.
            if (DispatcherQueue is not null && !DispatcherQueue.HasThreadAccess)
            {
                _ = DispatcherQueue.TryEnqueue(UpdateCaptureButtonState);
                return;
            }

            var hasUsbPcap = !string.IsNullOrWhiteSpace(_resolvedUsbPcapPath);
            var isSnapshotMode = _captureMode == UsbCaptureMode.SnapshotDiff;
            var isFullInterfaceMode = _captureMode == UsbCaptureMode.FullInterface;

            SnapshotModeRadioButton.IsEnabled = !_isCapturing;
            FullInterfaceModeRadioButton.IsEnabled = !_isCapturing;
            ScanSnapshotAButton.IsEnabled = !_isCapturing && hasUsbPcap && isSnapshotMode;
            ScanSnapshotBButton.IsEnabled = !_isCapturing && hasUsbPcap && isSnapshotMode;
            FullInterfaceComboBox.IsEnabled = !_isCapturing && hasUsbPcap && isFullInterfaceMode && _usbPcapInterfaces.Count > 0;
            RefreshFullInterfacesButton.IsEnabled = !_isCapturing && hasUsbPcap && isFullInterfaceMode;
            // Enabled only after capture has stopped and the output file exists. File.Exists
            // returns false for a null or empty path.
            OpenOutputFolderButton.IsEnabled = !_isCapturing && File.Exists(_currentCapturePath);

            if (_isCapturing)
            {
                CaptureToggleButton.IsEnabled = true;
                SetCaptureButtonText(L("UsbCaptureHelperWindow.CaptureButton.Stop", "Stop capture and open desktop"));
                return;
            }

            // Full-interface mode needs a selected interface. Snapshot mode needs an interface
            // name and at least one selected address. Both need a resolved USBPcap path.
            var canStart =
                hasUsbPcap &&
                (_captureMode == UsbCaptureMode.FullInterface
                    ? GetSelectedFullInterface() is not null
                    : !string.IsNullOrWhiteSpace(_selectedInterface) &&
                      _selectedAddresses.Count > 0);

            CaptureToggleButton.IsEnabled = canStart;
            SetCaptureButtonText(L("UsbCaptureHelperWindow.CaptureButton.Start", "Start capture"));
        }

        /// <summary>
        /// UpdateLayout forces a layout pass, so the button is measured against the new text
        /// straight away.
        /// </summary>
        private void SetCaptureButtonText(string text)
        {
            CaptureToggleButtonText.Text = text;
            CaptureToggleButtonText.UpdateLayout();
            CaptureToggleButton.UpdateLayout();
        }

        /// <summary>
        /// The dialog is started but not awaited, so the caller gets false immediately while the
        /// dialog is still open.
        /// </summary>
        private bool EnsureUsbPcapReady()
        {
            if (!string.IsNullOrWhiteSpace(_resolvedUsbPcapPath))
            {
                return true;
            }

            _ = ShowInfoDialogAsync(
                L("UsbCaptureHelperWindow.Dialog.EnvNotReady.Title", "环境未就绪"),
                L("UsbCaptureHelperWindow.Dialog.EnvNotReady.Content", "未检测到 USBPcapCmd.exe，请先安装 USBPcap。\n\n你可以点击“下载并安装 USBPcap”。"));
            return false;
        }

        /// <summary>
        /// ContentDialog needs a XamlRoot in WinUI 3, so the window's root is used. Only the
        /// primary button gives true; cancel or any other close gives false.
        /// </summary>
        private async Task<bool> ShowConfirmDialogAsync(string title, string content, string primaryButtonText)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                PrimaryButtonText = primaryButtonText,
                CloseButtonText = L("Common.Cancel", "取消"),
                XamlRoot = Content.XamlRoot
            };

            var result = await DialogGate.ShowConfirmAsync(dialog, -1);
            return result == ContentDialogResult.Primary;
        }

        /// <summary>
        /// An empty or whitespace close text falls back to the localized OK text.
        /// </summary>
        private async Task ShowInfoDialogAsync(string title, string content, string closeButtonText = "")
        {
            var buttonText = string.IsNullOrWhiteSpace(closeButtonText) ? L("Common.OK", "知道了") : closeButtonText;
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = buttonText,
                XamlRoot = Content.XamlRoot
            };

            await DialogGate.ShowConfirmAsync(dialog, -1);
        }

    }
}
