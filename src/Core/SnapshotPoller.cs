/*
 * Runs a background loop that takes a device snapshot every two seconds and exports it to RTSS
 * shared memory, AIDA64 import values, or both, as the settings ask. Start reads the settings,
 * clears any target that was just turned off, and stops the loop when neither target is wanted.
 * Otherwise it starts a loop only if none is running. _stateLock guards start and stop
 * transitions, and _exportLock keeps the loop thread and stop calls from touching a sink at the
 * same time. Per-target healthy, started and last-error fields keep logging to state changes
 * rather than every poll.
 */
using App.Controls;
using EasyBluetooth.Services;
using Localization;
using Localization2;

namespace Core;

internal sealed class SnapshotPoller : IDisposable
{
    /// <summary>
    /// PollInterval is the pause between export passes. StopTimeout caps how long StopLoop waits
    /// for the loop to end.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(1);

    private readonly UnifiedApiSnapshotBuilder _snapshotProvider;
    private readonly object _stateLock = new();
    private readonly object _exportLock = new();
    private readonly SensorSharedMemory _rtssMemory = new();
    private readonly RegistryImporter _aidaImporter = new();
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private bool _disposed;
    private bool _rtssRequested;
    private bool _aidaWritten;
    private bool _aidaRequested;
    private bool _aidaHealthy;
    private bool _rtssHealthy;
    private bool _rtssWritten;
    private bool _rtssStarted;
    private bool _aidaStarted;
    private string _lastRtssError = string.Empty;
    private string _lastAidaError = string.Empty;

    public SnapshotPoller(UnifiedApiSnapshotBuilder snapshotProvider) => _snapshotProvider = snapshotProvider;

    public void Start()
    {
        lock (_stateLock)
        {
            // After Dispose, Start does nothing.
            if (_disposed)
                return;

            bool rtss = AppSettings.UnifiedApiEnabled && AppSettings.RtssOverlayEditorExportEnabled;
            bool aida = AppSettings.UnifiedApiEnabled && AppSettings.Aida64ImportValuesExportEnabled;

            bool wasRtss = _rtssRequested;
            bool wasAida = _aidaRequested;
            _rtssRequested = rtss;
            _aidaRequested = aida;

            // A target is cleared only when it goes from requested to not requested, so calling
            // Start again with unchanged settings leaves the exports alone.
            if (wasRtss && !rtss)
                StopRtss(StringTable.vg());
            if (wasAida && !aida)
                StopAida(StringTable.vg());

            if (!rtss && !aida)
            {
                StopLoop();
                return;
            }

            // The running loop reads the request flags on every pass, so updating them above is
            // enough and no new task is needed.
            if (_loopTask != null && !_loopTask.IsCompleted)
            {
                Logger.Info(
                    $"统一 API 导出请求已合并: rtss={rtss}, aida={aida}",
                    StringTable.vI(),
                    StringTable.vi());
                return;
            }

            _cts = new CancellationTokenSource();
            _loopTask = Task.Run(() => RunLoopAsync(_cts!.Token));
            Logger.Info(
                $"统一 API 导出线程已启动: rtss={rtss}, aida={aida}",
                StringTable.vI(),
                StringTable.vi());
        }
    }

    public void Dispose()
    {
        lock (_stateLock)
        {
            if (_disposed)
                return;
            _disposed = true;
            StopLoop();
            // Only targets that were written at least once are cleared.
            if (_rtssWritten)
                StopRtss(StringTable.vj());
            if (_aidaWritten)
                StopAida(StringTable.vj());
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            // A failing pass is logged and the loop goes on. A cancelled delay is swallowed so the
            // while condition ends the loop.
            while (!ct.IsCancellationRequested)
            {
                try { ExportOnce(); }
                catch (Exception ex)
                {
                    Logger.Warn("统一 API 导出线程异常: " + ex.Message, StringTable.bKb(), StringTable.vi());
                }
                try { await Task.Delay(PollInterval, ct); }
                catch (OperationCanceledException) { }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.Warn("统一 API 导出线程异常: " + ex.Message, StringTable.bKb(), StringTable.vi());
        }
    }

    private void ExportOnce()
    {
        // The flags are read without _stateLock, and Start updates them under that lock.
        bool wantRtss = _rtssRequested;
        bool wantAida = _aidaRequested;
        if (!wantRtss && !wantAida)
            return;

        var snapshot = _snapshotProvider.GetDevices();
        if (wantRtss)
            ExportRtss(snapshot);
        if (wantAida)
            ExportAida(snapshot);
    }

    private void ExportRtss(IReadOnlyList<BluetoothDeviceInfo> snapshot)
    {
        try
        {
            lock (_exportLock)
                _rtssMemory.WriteSensors(snapshot);
            _rtssWritten = true;

            // Logs only on the first success, or on a success after a failure. For example, fail,
            // fail, succeed logs two warnings and then this message once.
            if (!_rtssHealthy || !_rtssStarted)
                Logger.Info(
                    $"统一 RTSS 导出已启动: devices={snapshot.Count}, payload={StringTable.vL()}",
                    StringTable.vl(),
                    StringTable.vi());
            _rtssHealthy = true;
            _rtssStarted = true;
            _lastRtssError = string.Empty;
        }
        catch (Exception ex)
        {
            ReportRtssError(ex);
        }
    }

    private void ExportAida(IReadOnlyList<BluetoothDeviceInfo> snapshot)
    {
        try
        {
            // 10 is passed straight to DeviceReport.GetTopDevices; its meaning is defined there.
            var values = DeviceReport.GetTopDevices(snapshot, 10);
            lock (_exportLock)
                _aidaImporter.WriteImportValues(values, true);
            _aidaWritten = true;

            if (!_aidaStarted || !_aidaHealthy)
                Logger.Info(
                    $"统一 AIDA64 导出已启动: values={values.Count}, payload={StringTable.vN()}",
                    StringTable.vn(),
                    StringTable.vi());
            _aidaHealthy = true;
            _aidaStarted = true;
            _lastAidaError = string.Empty;
        }
        catch (Exception ex)
        {
            ReportAidaError(ex);
        }
    }

    private void ReportRtssError(Exception ex)
    {
        string message = ex.GetType().Name + ": " + ex.Message;
        // Logs the first failure after a success, or a failure whose message differs from the last
        // one. The same error repeating every two seconds is logged once.
        if (_rtssHealthy || !string.Equals(_lastRtssError, message, StringComparison.Ordinal))
            Logger.Warn("统一 RTSS 导出失败: " + message, StringTable.vo(), StringTable.vi());
        _rtssHealthy = false;
        _lastRtssError = message;
    }

    private void ReportAidaError(Exception ex)
    {
        string message = ex.GetType().Name + ": " + ex.Message;
        if (_aidaHealthy || !string.Equals(_lastAidaError, message, StringComparison.Ordinal))
            Logger.Warn("统一 AIDA64 导出失败: " + message, StringTable.vp(), StringTable.vi());
        _aidaHealthy = false;
        _lastAidaError = message;
    }

    private void StopRtss(string reason)
    {
        try
        {
            lock (_exportLock)
                _rtssMemory.Clear();
            // Resetting these makes the next successful export log a start message again.
            _rtssHealthy = _rtssStarted = false;
            _lastRtssError = string.Empty;
            Logger.Info("统一 RTSS 已停止和释放: " + reason, StringTable.vq(), StringTable.vi());
        }
        catch (Exception ex)
        {
            Logger.Warn("统一 RTSS 停止失败: " + ex.Message, StringTable.vq(), StringTable.vi());
        }
    }

    private void StopAida(string reason)
    {
        try
        {
            // Writing an empty set with the same flag clears the exported values.
            lock (_exportLock)
                _aidaImporter.WriteImportValues([], true);
            _aidaHealthy = _aidaStarted = false;
            _lastAidaError = string.Empty;
            Logger.Info("统一 AIDA64 已停止和释放: " + reason, StringTable.vS(), StringTable.vi());
        }
        catch (Exception ex)
        {
            Logger.Warn("统一 AIDA64 停止失败: " + ex.Message, StringTable.vS(), StringTable.vi());
        }
    }

    private void StopLoop()
    {
        Task? task = _loopTask;
        try
        {
            // Any exception from cancelling or waiting is swallowed, so the disposal and resets
            // below always run even if the loop outlives the one-second wait.
            _cts?.Cancel();
            if (task is { IsCompleted: false })
                task.Wait(StopTimeout);
        }
        catch { }

        _cts?.Dispose();
        _cts = null;
        _loopTask = null;
        // The stop is logged only when a loop task existed.
        if (task != null)
            Logger.Info("统一 API 导出线程已停止", StringTable.vt(), StringTable.vi());
    }
}
