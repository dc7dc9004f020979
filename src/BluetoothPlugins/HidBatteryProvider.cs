/*
 * Finds HID devices matching a vendor/product filter, groups their interfaces per resolved device
 * key and reads a battery level from each group with a write-then-read probe, reporting results to
 * the provider context. Both public entry points funnel into RefreshAsync, which runs one refresh
 * at a time and keeps a per-key DeviceEntry cache across calls. For each group, the entry decides
 * whether a fresh query is needed; TryQueryBattery opens readable interfaces, builds write actions
 * for writable ones and hands both to DeviceProber. Entries whose key disappeared from the scan
 * are pruned at the end, and cancellation plus the pause gate are checked between steps.
 */
using System.ComponentModel;
using System.Diagnostics;
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using HidSharp.Reports;
using Localization;
using Localization2;
using UsbCapture;

namespace BluetoothPlugins;

public sealed class HidBatteryProvider : IBatteryProvider
{
    public string Name => StringTable.Cnl();

    /// <summary>
    /// Passes a null value, so no level is forwarded; entries are only re-queried when they report
    /// that they need it.
    /// </summary>
    public Task StartScanAsync(
        IBatteryProviderContext context,
        CancellationToken cancellationToken)
    {
        return RefreshAsync(context, null, cancellationToken);
    }

    /// <summary>
    /// The value is sent through NotifyBatteryLevel for every matched entry after its refresh step,
    /// whether or not a query actually ran.
    /// </summary>
    public Task ReportValueAsync(
        IBatteryProviderContext context,
        int value,
        CancellationToken cancellationToken)
    {
        return RefreshAsync(context, value, cancellationToken);
    }

    /// <summary>
    /// A count of one lets only one RefreshAsync body run at a time; the devices dictionary is only
    /// touched inside this lock.
    /// </summary>
    private readonly SemaphoreSlim refreshLock = new(1, 1);
    /// <summary>
    /// Case-insensitive, like the GroupBy comparer below, so one key in different letter case
    /// always maps to the same entry.
    /// </summary>
    private readonly Dictionary<string, DeviceEntry> devices = new(StringComparer.OrdinalIgnoreCase);

    private async Task RefreshAsync(
        IBatteryProviderContext context,
        int? value,
        CancellationToken cancellationToken)
    {
        // Checked before waiting so a cancelled or paused call never queues, and again after the
        // wait because either may have changed while blocked.
        ThrowIfCancelled(cancellationToken);
        await refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            ThrowIfCancelled(cancellationToken);

            // Fetched once per refresh and captured by the grouping lambda to resolve each
            // interface's device key.
            var deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            await Task.Run(async () =>
            {
                ThrowIfCancelled(cancellationToken);

                // One physical device exposing several HID interfaces ends up as one group, so it
                // is queried and reported once.
                var groups = HidSharp.DeviceList.Local.GetHidDevices()
                    .Where(static d => DeviceProtocol4.IsDeviceMatch(d.VendorID, d.ProductID))
                    .Where(static m => DeviceScanner.IsUsbDevice(m))
                    .GroupBy(m => DeviceScanner.ResolveDeviceKey(m, deviceGuids),
                        StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Snapshot of keys seen in this scan, used at the end to drop entries for devices
                // no longer present.
                var keys = groups.Select(static g => g.Key)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var group in groups)
                {
                    ThrowIfCancelled(cancellationToken);

                    if (!devices.TryGetValue(group.Key, out var entry))
                    {
                        devices[group.Key] = entry = new DeviceEntry(group.Key, DeviceScanner.CombineKey(StringTable.Ua(), group.Key));
                    }

                    // Registered on every pass, including for entries that already existed.
                    entry.Register(context);

                    // Skips the lock and the device query entirely, but still forwards a reported
                    // value.
                    if (!entry.NeedsUpdate(context, value))
                    {
                        if (value != null)
                        {
                            context.NotifyBatteryLevel(entry.Id, value.Value);
                        }

                        continue;
                    }

                    // Per-key lock held around the query; the null-conditional Dispose below
                    // tolerates a null result.
                    var deviceLock = await DeviceLock.AcquireLockAsync(group.Key, cancellationToken).ConfigureAwait(false);
                    {
                        try
                        {
                            ThrowIfCancelled(cancellationToken);

                            if (TryQueryBattery(group.ToList(), entry, cancellationToken, out var level))
                            {
                                entry.Confirm(context, level);
                            }
                            else
                            {
                                // Re-checked so that a query that failed because of cancellation
                                // or pausing throws instead of marking the entry disconnected.
                                ThrowIfCancelled(cancellationToken);
                                entry.Disconnect(context);
                            }
                        }
                        finally
                        {
                            deviceLock?.Dispose();
                        }
                    }

                    if (value != null)
                    {
                        context.NotifyBatteryLevel(entry.Id, value.Value);
                    }
                }

                ThrowIfCancelled(cancellationToken);
                // Only reached when the loop finished; a cancellation thrown earlier leaves stale
                // entries in place.
                DeviceEntry.RemoveStale(devices, keys, context);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The try begins after WaitAsync returns, so Release only runs when the semaphore was
            // actually acquired.
            refreshLock.Release();
        }
    }

    /// <summary>
    /// Combines token cancellation with the global PauseGate, so either one aborts work at each
    /// checkpoint.
    /// </summary>
    private static void ThrowIfCancelled(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    private static bool TryQueryBattery(
        List<HidDevice> candidates,
        DeviceEntry entry,
        CancellationToken cancellationToken,
        out int level)
    {
        level = -1;
        // Each tuple holds the device, its open stream, a read buffer sized to the max input
        // length and the uses-ID flag; the streams are owned here and disposed in the outer
        // finally.
        var inputs = new List<(HidDevice, HidStream, byte[], bool)>();
        // Short tag shared by every log line of this one query attempt.
        var sessionId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);

        try
        {
            var outputs = new List<(HidDevice, bool)>();

            foreach (var device in candidates)
            {
                ThrowIfCancelled(cancellationToken);
                try
                {
                    var descriptor = device.GetReportDescriptor();
                    var maxInputLength = device.GetMaxInputReportLength();
                    var maxOutputLength = device.GetMaxOutputReportLength();
                    // With report IDs the required size is 64, without 65. Example: ReportsUseID
                    // false with max output 65 is writable, while max output 64 is not; reading
                    // only needs max input of at least the required size.
                    var requiredBufferSize = descriptor.ReportsUseID ? 64 : 65;
                    var canRead = descriptor.InputReports.Any(report =>
                                      DeviceProtocol4.IsValidAckReport(descriptor.ReportsUseID, report.ReportID, report.Length, false)) &&
                                  maxInputLength >= requiredBufferSize;
                    var canWrite = descriptor.OutputReports.Any(report =>
                                       DeviceProtocol4.IsValidAckReport(descriptor.ReportsUseID, report.ReportID, report.Length, true)) &&
                                   maxOutputLength == requiredBufferSize;

                    Logger.Info($"[{sessionId}] [CHECK] {entry.Id} on path: {device.DevicePath}, "
                             + $"Input: {maxInputLength}, Output: {maxOutputLength}, Feature: {device.GetMaxFeatureReportLength()}, "
                             + $"UsesID: {descriptor.ReportsUseID}(RequiredBufferSize: {requiredBufferSize}), "
                             + $"IsSuitableForRead: {canRead}, IsSuitableForWrite: {canWrite}");

                    // Writability is recorded before the read check, so a write-only interface is
                    // still kept as a writer.
                    if (canWrite)
                    {
                        outputs.Add((device, descriptor.ReportsUseID));
                    }

                    if (!canRead)
                    {
                        continue;
                    }

                    ThrowIfCancelled(cancellationToken);
                    var stream = device.Open();
                    inputs.Add((device, stream, new byte[maxInputLength], descriptor.ReportsUseID));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failing interface is logged and skipped so the others can still be probed;
                    // cancellation is not caught and propagates.
                    Logger.Warn($"[{sessionId}] Failed to open device {device.DevicePath}: {ex.HResult:X8} - {ex.Message}");
                }
            }

            // Ordering by a bool puts the path that succeeded last time first (true sorts above
            // false); the sort is stable, so the others keep scan order.
            inputs = inputs.OrderByDescending(i => string.Equals(i.Item1.DevicePath, entry.InputPath,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            outputs = outputs.OrderByDescending(d => string.Equals(d.Item1.DevicePath, entry.OutputPath,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Each writer reuses the already open input stream for the same path if one exists;
            // otherwise it opens a temporary stream and disposes it right after the write.
            var writers = outputs.Select(output => new Action(() =>
            {
                ThrowIfCancelled(cancellationToken);
                HidStream openedStream = null;
                try
                {
                    var stream = inputs.FirstOrDefault(i =>
                        string.Equals(i.Item1.DevicePath, output.Item1.DevicePath,
                            StringComparison.OrdinalIgnoreCase)).Item2;

                    if (stream == null)
                    {
                        ThrowIfCancelled(cancellationToken);
                        stream = openedStream = output.Item1.Open();
                    }

                    // Bounds a single write to 1000 ms.
                    stream.WriteTimeout = 1000;

                    ThrowIfCancelled(cancellationToken);
                    var report = DeviceProtocol4.BuildQueryReport(output.Item2);
                    Logger.Info($"{StringTable.CnM()}{sessionId}{StringTable.CnQ()}{entry.Id}"
                             + $"{StringTable.GetCachedString12603()}{output.Item2}{StringTable.aGa()}{report.Length}"
                             + $"{StringTable.GetCachedString12604()}{output.Item1.DevicePath}"
                             + $"{StringTable.aFs()}{Convert.ToHexString(report)}");

                    stream.Write(report, 0, report.Length);
                }
                finally
                {
                    openedStream?.Dispose();
                }
            })).ToList();

            // The read buffer is reused across reads, so each result copies out only the bytes
            // read, keeping earlier results from being overwritten.
            var readers = inputs.Select(static i => new DeviceProber.ReaderDescriptor(i.Item4, delegate(int timeout)
                {
                    i.Item2.ReadTimeout = timeout;
                    var count = i.Item2.Read(i.Item3, 0, i.Item3.Length);

                    return i.Item3.AsSpan(0, count).ToArray();
                }))
                .ToList();

            var stopwatch = Stopwatch.StartNew();
            int packetCount = 0;

            // The prober reports writer and reader indices into outputs and inputs, which is why
            // both lists are fixed after sorting and indexed directly in the callbacks and below.
            var success = DeviceProber.ProbeDevices(writers, readers, () => stopwatch.ElapsedMilliseconds, () => { ThrowIfCancelled(cancellationToken); },
                cancellationToken,
                (isWrite, index, ex) =>
                {
                    Logger.Warn($"{StringTable.CnM()}{sessionId}{StringTable.xC()}{(isWrite ? StringTable.bnV() : StringTable.vf())}"
                             + $"{StringTable.GetCachedString12600()}{entry.Id}{StringTable.Wt()}"
                             + $"{(isWrite ? outputs[index].Item1.DevicePath : inputs[index].Item1.DevicePath)}"
                             + $"{StringTable.aWG()}{(ex as Win32Exception)?.NativeErrorCode ?? ex.HResult}"
                             + $"{StringTable.aFQ()}{ex.Message}");
                },
                (index, data, duration, offset, result) =>
                {
                    // Counts received packets across all readers; the total appears in the failure
                    // log.
                    packetCount++;
                    var hasHeader = DeviceProtocol4.HasReportHeader(data, inputs[index].Item4);
                    var payload = hasHeader ? Convert.ToHexString(data) : StringTable.bVJ();
                    // The byte at offset plus 8 is logged only when a header is present and the
                    // data is long enough to hold it.
                    var response = hasHeader && data.Length > offset + 8
                        ? data[offset + 8].ToString(StringTable.aBN())
                        : StringTable.Pr();
                    Logger.Info(
                        $"{StringTable.CnM()}{sessionId}{StringTable.GetCachedString12601()}{entry.Id}"
                        + $"{StringTable.alW()}{packetCount}{StringTable.Wt()}{inputs[index].Item1.DevicePath}"
                        + $"{StringTable.aGa()}{data.Length}{StringTable.aFs()}{payload}"
                        + $"{StringTable.aFA()}{offset}{StringTable.awE()}{response}"
                        + $"{StringTable.awe()}{duration}{StringTable.GetString12923()}{result}");
                },
                out var writerIndex,
                out var readerIndex,
                out level);

            if (success)
            {
                // Stored paths are sorted first on the next query, so a working interface pair is
                // tried before the rest.
                entry.OutputPath = outputs[writerIndex].Item1.DevicePath;
                entry.InputPath = inputs[readerIndex].Item1.DevicePath;
            }
            else
            {
                Logger.Info($"[{sessionId}] Battery query failed (success: {writerIndex >= 0}) at attempt {packetCount}, for {stopwatch.ElapsedMilliseconds}");
            }

            return success;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, closing every stream opened for
            // reading; temporary write streams are closed inside their writers.
            foreach (var input in inputs)
            {
                input.Item2.Dispose();
            }
        }
    }
}
