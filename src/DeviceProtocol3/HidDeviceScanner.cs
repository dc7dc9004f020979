/*
 * Finds connected ASTRO A50 headsets over HID and reads their battery. ScanAsync runs one scan at
 * a time through a one-slot semaphore, collects device GUIDs, then runs RefreshDevices on the
 * thread pool. RefreshDevices groups the matching USB HID interfaces by physical key, keeps one
 * DeviceCandidate per key, reads the battery when the requested-value rule allows, and drops keys
 * that have vanished. TryReadBattery opens each usable interface of a headset and hands the
 * request/response exchange to Throttle.TryExchange within a time budget. Dispose shares the
 * semaphore, so it waits for a running scan.
 */
using System.Diagnostics;
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using Plugins2;
using UsbCapture;

namespace DeviceProtocol3;

internal sealed class HidDeviceScanner : IDisposable
{
    /// <summary>
    /// One-slot gate so that only one scan, or Dispose, touches _candidates at a time; Dictionary
    /// itself is not thread-safe.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Case-insensitive to match the comparer used when grouping in RefreshDevices, so one key
    /// always maps to one candidate.
    /// </summary>
    private readonly Dictionary<string, DeviceCandidate> _candidates = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    private static void CheckCanceled(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Besides the token, a pause reported by PauseGate also aborts the work by throwing, at
        // every step that calls this helper.
        PauseGate.ThrowIfDisallowed();
    }

    public async Task ScanAsync(IBatteryProviderContext context, int? requestedId, CancellationToken cancellationToken)
    {
        // Checked before waiting, so a cancelled or paused call never queues behind a running
        // scan.
        CheckCanceled(cancellationToken);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }

            CheckCanceled(cancellationToken);
            var deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            // HID enumeration and stream I/O block, so this work runs on the thread pool while the
            // gate stays held until it finishes.
            await Task.Run(() => RefreshDevices(context, requestedId, deviceGuids, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void RefreshDevices(
        IBatteryProviderContext context,
        int? requestedId,
        Dictionary<string, Guid> deviceGuids,
        CancellationToken cancellationToken)
    {
        CheckCanceled(cancellationToken);
        // One headset can expose several HID interfaces. Grouping by the resolved device key
        // collapses them into one group per physical headset, and each group becomes one
        // candidate.
        var groups = DeviceList.Local.GetHidDevices()
            .Where(device => ReportValidator.IsMatchingDevice(device.VendorID, device.ProductID))
            .Where(DeviceScanner.IsUsbDevice)
            .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, deviceGuids), StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Keys seen in this pass, used at the end to drop candidates whose headset is gone.
        var presentKeys = groups.Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            CheckCanceled(cancellationToken);
            if (!_candidates.TryGetValue(group.Key, out var candidate))
            {
                _candidates[group.Key] = candidate = new DeviceCandidate(group.Key);
            }

            candidate.RegisterCandidate(context, Plugin.pluginInfo.Id);
            // Reads the battery when no value was requested, or when the requested value differs
            // from the stored one and the context declines to apply it. Example: with 5 stored, a
            // request of 5 skips the read. A request of 7 where TryUpdateLevel returns false reads
            // the battery and then stores 7. A request of 7 where TryUpdateLevel returns true
            // skips the read. Because of short-circuiting, TryUpdateLevel is never called for an
            // unchanged value.
            if (!requestedId.HasValue
                || !candidate.IsValueEqual(requestedId.Value) && !context.TryUpdateLevel(candidate.Id, requestedId.Value))
            {
                if (TryReadBattery(group.ToList(), candidate, cancellationToken, out var level, out var charging))
                {
                    candidate.RegisterVerified(context, Plugin.pluginInfo.Id, level, charging);
                }
                else
                {
                    CheckCanceled(cancellationToken);
                    // A failed read keeps a previously verified headset visible with its cached
                    // status instead of leaving it without one.
                    candidate.NotifyIfVerified(context);
                }

                if (requestedId.HasValue)
                {
                    // Stored whether or not the read succeeded, so a repeat of the same request
                    // skips the read.
                    candidate.SetLastValue(requestedId.Value);
                    context.NotifyBatteryLevel(candidate.Id, requestedId.Value);
                }
            }
        }

        CheckCanceled(cancellationToken);
        // ToList snapshots the stale keys first, because removing entries while enumerating the
        // dictionary's keys would throw.
        foreach (var key in _candidates.Keys.Where(key => !presentKeys.Contains(key)).ToList())
        {
            context.RemoveDevice(_candidates[key].Id);
            _candidates.Remove(key);
        }
    }

    private static bool TryReadBattery(
        List<HidDevice> devices,
        DeviceCandidate candidate,
        CancellationToken cancellationToken,
        out int level,
        out bool charging)
    {
        level = -1;
        charging = false;
        // One stopwatch bounds the whole attempt. The interface loop stops once DefaultTimeoutMs
        // (3000 ms) has elapsed, and the same clock is handed to each exchange.
        var stopwatch = Stopwatch.StartNew();
        // Short random tag that ties together the log lines of one attempt.
        var logPrefix = Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 8);
        // Every opened stream is collected here so that the finally block disposes all of them,
        // whether the attempt succeeds, fails or is cancelled.
        var streams = new List<HidStream>();
        var specs = new List<StorageSpec>();
        // Ensures the fast path over remembered paths runs at most once per attempt.
        var knownPathsTried = false;

        void Log(string message)
        {
            Logger.Log(
                $"{StringTable.ScannerLogTag()}{logPrefix}{StringTable.LogKeySeparator()}{candidate.PhysicalKey}{StringTable.LogMessageSeparator()}{message}");
        }

        try
        {
            // Interfaces matching the remembered output path come first, then the remembered input
            // path, so the fast path can trigger as early as possible.
            var ordered = devices
                .OrderByDescending(device => string.Equals(device.DevicePath, candidate.OutputPath, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(device => string.Equals(device.DevicePath, candidate.InputPath, StringComparison.OrdinalIgnoreCase));
            foreach (var device in ordered)
            {
                CheckCanceled(cancellationToken);
                if (stopwatch.ElapsedMilliseconds >= ReportValidator.DefaultTimeoutMs)
                {
                    break;
                }

                try
                {
                    var descriptor = device.GetReportDescriptor();
                    var noReportIds = !descriptor.ReportsUseID;
                    var canRead = descriptor.InputReports.Any(
                        report => ReportValidator.IsReportLayoutValid(descriptor.ReportsUseID, report.ReportID, report.Length));
                    var canWrite = descriptor.OutputReports.Any(
                        report => ReportValidator.IsReportLayoutValid(descriptor.ReportsUseID, report.ReportID, report.Length));
                    var maxInput = device.GetMaxInputReportLength();
                    var maxOutput = device.GetMaxOutputReportLength();
                    // Without report IDs the expected length is 65, and with them it is 64; this
                    // mirrors IsReportLayoutValid.
                    var expectedLength = noReportIds ? 65 : 64;
                    canRead &= maxInput >= expectedLength;
                    // Reading tolerates a larger maximum input report, but writing requires the
                    // output length to match exactly.
                    canWrite &= maxOutput == expectedLength;
                    Log(
                        $"{StringTable.InterfaceLogPrefix()}{device.DevicePath}" +
                        $"{StringTable.MaxInputLabel()}{maxInput}" +
                        $"{StringTable.MaxOutputLabel()}{maxOutput}" +
                        $"{StringTable.MaxFeatureLabel()}{device.GetMaxFeatureReportLength()}" +
                        $"{StringTable.ReportsUseIdLabel()}{descriptor.ReportsUseID}" +
                        $"{StringTable.ReportIdLabel()}{(noReportIds ? 0 : 2).ToString(StringTable.ReportIdFormat())}" +
                        $"{StringTable.ExpectedLengthLabel()}{expectedLength}" +
                        $"{StringTable.CanReadLabel()}{canRead}" +
                        $"{StringTable.CanWriteLabel()}{canWrite}");
                    if (!canRead && !canWrite)
                    {
                        continue;
                    }

                    CheckCanceled(cancellationToken);
                    if (stopwatch.ElapsedMilliseconds >= ReportValidator.DefaultTimeoutMs)
                    {
                        break;
                    }

                    var stream = device.Open();
                    streams.Add(stream);
                    // One buffer per interface, reused by every read. Each read returns a fresh
                    // copy trimmed to the bytes actually read, so later reads cannot overwrite
                    // data already returned.
                    var readBuffer = new byte[Math.Max(maxInput, expectedLength)];
                    // A null read or write delegate marks that direction as unusable on this
                    // interface.
                    specs.Add(new StorageSpec(
                        device.DevicePath,
                        noReportIds,
                        canRead
                            ? new Func<int, byte[]>(timeout =>
                            {
                                stream.ReadTimeout = timeout;
                                var count = stream.Read(readBuffer, 0, readBuffer.Length);
                                return readBuffer.AsSpan(0, count).ToArray();
                            })
                            : null,
                        canWrite
                            ? new Action<byte[], int>((buffer, timeout) =>
                            {
                                stream.WriteTimeout = timeout;
                                stream.Write(buffer);
                            })
                            : null));

                    // The fast path needs both remembered paths already opened with the right
                    // capability; until then the loop keeps opening interfaces.
                    var knownPathsReady = !knownPathsTried
                        && candidate.InputPath != null
                        && candidate.OutputPath != null
                        && specs.Any(spec => spec.Path == candidate.InputPath && spec.Read != null)
                        && specs.Any(spec => spec.Path == candidate.OutputPath && spec.Write != null);
                    if (knownPathsReady)
                    {
                        knownPathsTried = true;
                        Log(StringTable.KnownPathsLogText());
                        // Exchanges over the specs opened so far, passing 1500 as the last
                        // argument instead of the 3000 used in the full pass. On success the
                        // answering paths are remembered and the remaining interfaces are never
                        // opened.
                        if (Throttle.TryExchange(
                                specs,
                                () => stopwatch.ElapsedMilliseconds,
                                candidate.NextSequence,
                                () => CheckCanceled(cancellationToken),
                                cancellationToken,
                                Log,
                                out var knownOutputPath,
                                out var knownInputPath,
                                out level,
                                out charging,
                                1500))
                        {
                            candidate.OutputPath = knownOutputPath;
                            candidate.InputPath = knownInputPath;
                            return true;
                        }

                        CheckCanceled(cancellationToken);
                        // After a failed fast path, write access is removed from the remembered
                        // output path, so the later exchange over all specs cannot write through
                        // it again.
                        for (var index = 0; index < specs.Count; index++)
                        {
                            if (specs[index].Path == candidate.OutputPath)
                            {
                                specs[index] = specs[index] with { Write = null };
                            }
                        }
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // A failing interface is logged and skipped. Cancellation still propagates,
                    // because the filter excludes OperationCanceledException.
                    Log(
                        $"{StringTable.InterfaceErrorPrefix()}{device.DevicePath}" +
                        $"{StringTable.HResultLabel()}{exception.HResult.ToString(StringTable.StringAt653())}" +
                        $"{StringTable.StringAt610()}{exception.Message}");
                }
            }

            // Final exchange over every interface opened, including those opened after a failed
            // fast path.
            if (Throttle.TryExchange(
                    specs,
                    () => stopwatch.ElapsedMilliseconds,
                    candidate.NextSequence,
                    () => CheckCanceled(cancellationToken),
                    cancellationToken,
                    Log,
                    out var outputPath,
                    out var inputPath,
                    out level,
                    out charging,
                    3000))
            {
                // The answering paths are cached on the candidate; the next scan uses them for
                // ordering and for the fast path.
                candidate.OutputPath = outputPath;
                candidate.InputPath = inputPath;
                return true;
            }

            Log($"{StringTable.NoResponseLogPrefix()}{stopwatch.ElapsedMilliseconds}");
            return false;
        }
        finally
        {
            foreach (var stream in streams)
            {
                stream.Dispose();
            }
        }
    }

    public void Dispose()
    {
        // Blocks synchronously until a running scan releases the gate; scans that start afterwards
        // see _disposed and return at once.
        _gate.Wait();
        try
        {
            _disposed = true;
            _candidates.Clear();
        }
        finally
        {
            _gate.Release();
        }
    }
}
