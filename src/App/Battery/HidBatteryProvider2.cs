/*
 * Reads battery level and charging state from HID endpoints and pushes the results into an
 * IBatteryProviderContext. StartScanAsync and ReportValueAsync each scan device GUIDs, then on a
 * worker thread group the HID endpoints that pass VendorRules.A and DeviceScanner.IsUsbDevice by a
 * combined device key. QueryDevices tries to read groups that are not yet verified and announces
 * an unknown level at most once per cached group; ActivateDevices re-reads only groups already
 * marked verified. Each read goes through TryActivateAndRead, which picks a feature-report
 * exchange or an output/input-report exchange per endpoint and polls for up to three seconds. The
 * _states dictionary carries per-group state between calls, and both passes end by dropping cached
 * groups whose key is no longer present.
 */
using System.Collections.Concurrent;
using HidSharp;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Core;
using DeviceProtocol2;
using Localization;
using Microsoft.Win32.SafeHandles;
using UsbCapture;
using System.Diagnostics;
using System.Linq;
using EasyBluetooth.Properties;

namespace App.Battery;

/// <summary>
/// Polls Pulsar/Lamzu peripherals through HID reports and publishes battery updates to the shared tray model.
/// </summary>
public sealed class HidBatteryProvider2 : IBatteryProvider
{
    /// <summary>
    /// Assigned to HidStream.ReadTimeout on both exchange paths, so blocking reads on the stream
    /// give up after 250 ms; on the output-report path the resulting TimeoutException is caught and
    /// the read loop goes on.
    /// </summary>
    private const int ActivationReadTimeoutMilliseconds = 250;
    /// <summary>
    /// Length of the window in which TryMarkDeviceActive keeps polling for its acknowledgement; it
    /// is a loop deadline checked against a Stopwatch, not a stream timeout.
    /// </summary>
    private const int ReadTimeoutMilliseconds = 1000;
    /// <summary>
    /// Deadline for the battery read loop on both exchange paths. The check is made at the top of
    /// each iteration, so the last attempt can start just before 3000 ms and run past it by one
    /// read.
    /// </summary>
    private const int ActivationDurationMilliseconds = 3000;
    /// <summary>
    /// Pause between failed attempts in all three polling loops; it is skipped once the deadline
    /// has passed, so a loop does not sleep only to exit afterwards.
    /// </summary>
    private const int ActivationReadRetryMilliseconds = 50;

    /// <summary>
    /// Per-group state keyed by the combined device key, compared case-insensitively to match the
    /// grouping in GetDeviceGroups. Entries outlive a single pass, so IsVerified, UiReported and
    /// the preferred path carry over between StartScanAsync and ReportValueAsync calls.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> _states = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Last context handed to either entry point; read only by RemoveMissingDevices, which uses it
    /// to withdraw devices and tells no context anything while it is still null.
    /// </summary>
    private IBatteryProviderContext? _context;

    /// <summary>
    /// Gets the provider display name.
    /// </summary>
    public string Name => AppStrings.BatteryModule_Pulsar;

    /// <summary>
    /// Queries the connected Pulsar devices one time and updates their status on a worker thread.
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // The context is stored before scanning so RemoveMissingDevices, which runs later on the
        // worker thread, can reach it. The GUID map from the scan is what GetDeviceGroups uses to
        // derive the grouping key of each endpoint.
        _context = context;
        Dictionary<string, Guid> deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        // The HID work blocks (synchronous reads and Thread.Sleep between retries), so it runs on
        // the thread pool instead of the caller's thread.
        await Task.Run(() => QueryDevices(deviceGuids, context, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes the verified cached Pulsar devices one time on a worker thread.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext context, int intervalSeconds, CancellationToken cancellationToken)
    {
        // Same setup as StartScanAsync; the difference is that the worker runs ActivateDevices,
        // which only reads groups a previous pass has already verified.
        _context = context;
        Dictionary<string, Guid> deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        // intervalSeconds is passed through only to context.NotifyBatteryLevel, once for each
        // cached entry.
        await Task.Run(() => ActivateDevices(deviceGuids, context, intervalSeconds, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Queries every connected device group and reports its state.
    /// </summary>
    private void QueryDevices(Dictionary<string, Guid> deviceGuids, IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // Any exception other than PauseBlockedException, including the OperationCanceledException
        // from the token check, ends the whole pass and is logged; the remaining groups are not
        // processed and RemoveMissingDevices is not reached. PauseBlockedException propagates to
        // the caller.
        try
        {
            // Each value list arrives sorted by ScoreBatteryQueryCandidate, which fixes the order
            // in which ResolveDisplayName walks the endpoints.
            Dictionary<string, List<HidDevice>> deviceGroups = GetDeviceGroups(deviceGuids);
            Logger.Diag($"{StringTable.GetString12890()}{0x3710:X4}{StringTable.Ctx()}{0x3554:X4}{StringTable.GetString12892()}{(ushort)0xF508:X4}{StringTable.GetCachedString12584()}{deviceGroups.Count}", StringTable.GetCachedString12551(), AppStrings.Log_Category_Startup);
            // Snapshot of the keys present in this scan; used after the loop to evict cached
            // groups that did not show up.
            HashSet<string> activeKeys = new(deviceGroups.Keys, StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, List<HidDevice>> group in deviceGroups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                string key = group.Key;
                List<HidDevice> devices = group.Value;
                if (devices.Count == 0)
                {
                    continue;
                }

                // GetOrAdd keeps an existing entry, so flags and the preferred path from earlier
                // passes survive; a new key starts unverified, unreported and with an empty
                // preferred path.
                DeviceState state = _states.GetOrAdd(key, _ => new DeviceState(key));
                // Refreshed every pass because the set of endpoints in a group, and so the first
                // usable product name, can differ between scans.
                state.DisplayName = ResolveDisplayName(devices);

                foreach (HidDevice device in devices)
                {
                    Logger.Diag($"{StringTable.GetString12893()}{state.DisplayName}{StringTable.aWd()}{device.VendorID:X4}{StringTable.aWE()}{device.ProductID:X4}{StringTable.age()}{VendorRules.a(device.VendorID, device.ProductID)} path={device.DevicePath}", StringTable.GetCachedString12551(), AppStrings.Log_Category_Startup);
                    Logger.Diag($"{StringTable.GetString12894()}{device.GetMaxInputReportLength()}{StringTable.BSN()}{device.GetMaxOutputReportLength()}{StringTable.BSn()}{device.GetMaxFeatureReportLength()}", StringTable.GetCachedString12551(), AppStrings.Log_Category_Startup);
                }

                // Three outcomes: an already verified group is not queried here (ActivateDevices
                // refreshes it) and is only announced with level -1 if it was never reported; an
                // unverified group whose query fails is likewise announced once with -1; a
                // successful query marks the group verified and reports the real level. UiReported
                // keeps the -1 entry from being re-sent on every scan.
                if (state.IsVerified)
                {
                    if (!state.UiReported)
                    {
                        context.UpsertDevice(state.DisplayName, state.DeviceId, -1, StringTable.Qz(), DeviceSource.Pulsar, false, false, false, false, false, null);
                        state.UiReported = true;
                    }
                }
                else if (!TryQueryGroup(devices, state, cancellationToken, out BatteryReading reading))
                {
                    // Failure leaves IsVerified false, so the next StartScanAsync tries this group
                    // again, while ActivateDevices keeps skipping it.
                    if (!state.UiReported)
                    {
                        context.UpsertDevice(state.DisplayName, state.DeviceId, -1, StringTable.Qz(), DeviceSource.Pulsar, false, false, false, false, false, null);
                        state.UiReported = true;
                    }
                }
                else
                {
                    // Setting IsVerified is what admits the group to the refresh loop in
                    // ActivateDevices; both the status string and the charging argument follow
                    // reading.IsCharging.
                    state.IsVerified = true;
                    state.UiReported = true;
                    context.UpsertDevice(state.DisplayName, state.DeviceId, reading.Percent, reading.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.Pulsar, false, false, false, reading.IsCharging, false, null);
                    Logger.Diag($"{StringTable.GetString12895()}{state.DisplayName} battery={reading.Percent}{StringTable.BSE()}{reading.IsCharging}", StringTable.GetCachedString12551(), AppStrings.Log_Category_Startup);
                }
            }

            // Runs only after every group was handled without an exception; a device unplugged
            // since the last pass is removed from _states and from the context.
            RemoveMissingDevices(activeKeys);
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Error(StringTable.GetString12896() + ex.Message, ex, StringTable.GetCachedString12551(), AppStrings.Log_Category_Startup);
        }
    }

    /// <summary>
    /// Re-reads the battery state of the verified cached devices.
    /// </summary>
    private void ActivateDevices(Dictionary<string, Guid> deviceGuids, IBatteryProviderContext context, int intervalSeconds, CancellationToken cancellationToken)
    {
        try
        {
            // The grouping is rebuilt from a fresh scan, so reads go to endpoints that exist now
            // rather than to HidDevice objects from an earlier pass.
            Dictionary<string, List<HidDevice>> deviceGroups = GetDeviceGroups(deviceGuids);

            // Walks the cached states, not the scan result: a group that appeared since the last
            // StartScanAsync has no entry and is not read here. Enumerating a ConcurrentDictionary
            // does not throw when entries change during the loop.
            foreach (KeyValuePair<string, DeviceState> entry in _states)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                DeviceState state = entry.Value;
                // Called for every cached entry, including unverified ones and ones missing from
                // this scan, before any read is attempted.
                context.NotifyBatteryLevel(state.DeviceId, intervalSeconds);

                // Only verified groups that are present in the current scan are re-read; any other
                // entry keeps whatever the context last received.
                if (state.IsVerified && deviceGroups.TryGetValue(entry.Key, out List<HidDevice>? devices))
                {
                    state.DisplayName = ResolveDisplayName(devices);

                    // A failed re-read does not clear IsVerified; the device is published through
                    // PublishBatteryUpdateFlagged instead of an UpsertDevice with a level, and the
                    // next call reads it again.
                    if (!TryQueryGroup(devices, state, cancellationToken, out BatteryReading reading))
                    {
                        Logger.Diag(string.Concat(StringTable.GetString12897(), state.DisplayName, StringTable.HK(), state.DeviceId), StringTable.GetCachedString12545(), AppStrings.Log_Category_Startup);
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.Pulsar, StringTable.Qz());
                    }
                    else
                    {
                        context.UpsertDevice(state.DisplayName, state.DeviceId, reading.Percent, reading.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.Pulsar, false, false, false, reading.IsCharging, false, null);
                    }
                }
            }

            // Built from the fresh scan, so entries whose key no longer appears are evicted even
            // though the loop above walked only cached states.
            RemoveMissingDevices(deviceGroups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Error(StringTable.GetString12898() + ex.Message, ex, StringTable.GetCachedString12545(), AppStrings.Log_Category_Startup);
        }
    }

    /// <summary>
    /// Drops cached devices that are no longer connected.
    /// </summary>
    private void RemoveMissingDevices(IReadOnlySet<string> activeKeys)
    {
        // Removing while enumerating is allowed by ConcurrentDictionary. The context is told only
        // when TryRemove succeeds, so an entry already removed by another pass is not withdrawn a
        // second time.
        foreach (KeyValuePair<string, DeviceState> entry in _states)
        {
            if (!activeKeys.Contains(entry.Key) && _states.TryRemove(entry.Key, out DeviceState? removed))
            {
                Logger.Diag(StringTable.bvT() + removed.DisplayName, StringTable.axi(), AppStrings.Log_Category_Startup);
                _context?.RemoveDevice(removed.DeviceId);
            }
        }
    }

    /// <summary>
    /// Groups the supported HID endpoints by their shared device key.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> GetDeviceGroups(IReadOnlyDictionary<string, Guid> deviceGuids)
    {
        // Endpoints are kept only if VendorRules.A and DeviceScanner.IsUsbDevice both accept them,
        // then grouped by the key from DeviceScanner.CombineKey, so endpoints resolving to the
        // same device key share one entry. Inside each group the order is highest
        // ScoreBatteryQueryCandidate first, then lower ProductID, then DevicePath
        // case-insensitively, which keeps the order stable across scans.
        return DeviceList.Local.GetHidDevices()
            .Where(static device => VendorRules.A(device.VendorID, device.ProductID))
            .Where(DeviceScanner.IsUsbDevice)
            .GroupBy(device => DeviceScanner.CombineKey(StringTable.uF(), DeviceScanner.ResolveDeviceKey(device, deviceGuids)), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                static group => group.Key,
                static group => group
                    .OrderByDescending(ScoreBatteryQueryCandidate)
                    .ThenBy(static device => device.ProductID)
                    .ThenBy(static device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the endpoints of one device in order of preference until one answers with battery data.
    /// </summary>
    private static bool TryQueryGroup(IReadOnlyList<HidDevice> devices, DeviceState state, CancellationToken cancellationToken, out BatteryReading status)
    {
        // status starts as default (0 percent, not charging) and is returned that way when every
        // endpoint fails.
        status = default;
        string preferredDevicePath = state.PreferredDevicePath;

        // The list is re-sorted with a +4 bonus for the endpoint that answered last time. Example:
        // endpoints scoring 24 and 22, where the 22 one has the stored preferred path, become 24
        // and 26, so the previously working endpoint is tried first; ties still fall back to
        // ProductID and then path.
        IOrderedEnumerable<HidDevice> candidates = devices
            .OrderByDescending(device => ScoreBatteryQueryCandidate(device) + ScoreOperationalCandidate(device, preferredDevicePath))
            .ThenBy(static device => device.ProductID)
            .ThenBy(static device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

        // Endpoints are tried one after another, and a silent feature-report endpoint can spend
        // about one second in the mark loop and three in the read loop, so three such endpoints
        // hold a group for roughly twelve seconds.
        foreach (HidDevice device in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            if (TryActivateAndRead(device, cancellationToken, out status))
            {
                // The answering endpoint becomes the preferred path for the next query of this
                // group; a null path is stored as empty, which ScoreOperationalCandidate treats as
                // no preference.
                state.PreferredDevicePath = device.DevicePath ?? string.Empty;
                state.ProductId = (ushort)device.ProductID;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Attempts to activate one Pulsar device and verifies the battery response.
    /// </summary>
    private static bool TryActivateAndRead(HidDevice device, CancellationToken cancellationToken, out BatteryReading status)
    {
        // The exchange style is chosen per endpoint from its vendor and product ids: endpoints for
        // which VendorRules.IsReceiverDongle is true use output/input reports, all others use
        // feature reports.
        return VendorRules.IsReceiverDongle(device.VendorID, device.ProductID)
            ? TryActivateAndReadOutputReports(device, cancellationToken, out status)
            : TryActivateAndReadFeatureReports(device, cancellationToken, out status);
    }

    /// <summary>
    /// Attempts to activate a non-receiver Pulsar HID device and verifies the battery response.
    /// </summary>
    private static bool TryActivateAndReadFeatureReports(HidDevice device, CancellationToken cancellationToken, out BatteryReading status)
    {
        status = default;

        // Eight hex characters from a new GUID tie together the log lines of one attempt.
        string traceId = Guid.NewGuid().ToString("N")[..8];
        // This single length sizes both the request sent and every buffer read back on this path.
        int reportLength = device.GetMaxFeatureReportLength();

        try
        {
            // Endpoints whose feature reports are shorter than 64 bytes are rejected before the
            // device is opened, so nothing is sent to them.
            if (reportLength < 64)
            {
                Logger.Diag(AppStrings.Log_PulsarDiagProfile.ToString(AppFormatting.Current, traceId, "standard-64", device.ProductID, reportLength, device.DevicePath), AppStrings.Log_Source_Pulsar, AppStrings.Log_Category_Startup);
                return false;
            }

            using HidStream stream = device.Open();
            stream.ReadTimeout = ActivationReadTimeoutMilliseconds;

            // The result of the first exchange is only logged: the request below is sent whether
            // or not the acknowledgement arrived.
            bool marked = TryMarkDeviceActive(device, stream, traceId, cancellationToken);
            if (!marked)
            {
                Logger.Debug($"PulsarDiag trace={traceId} phase=mark-ignored path={device.DevicePath}", AppStrings.Log_Source_Pulsar, AppStrings.Log_Category_Startup);
            }

            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            // The request is sent once; the loop below only polls for the answer and never resends
            // it.
            byte[] activationReport = VendorRules.dvt.a(reportLength);
            Logger.Diag($"PulsarDiag trace={traceId} phase=enable-request-send reportId=0x{0x0300:X4} command=0x{0x03:X2} subCommand=0x{0x00:X2} bytes={activationReport.Length} packet={DescribeHexPreview(activationReport)}", AppStrings.Log_Source_Pulsar, AppStrings.Log_Category_Startup);
            stream.SetFeature(activationReport);

            Stopwatch readTimer = Stopwatch.StartNew();
            int readCount = 0;

            // Polls until a reply parses or 3000 ms pass; a GetFeature failure throws out of the
            // loop into the catch below and ends the attempt for this endpoint.
            while (readTimer.ElapsedMilliseconds < ActivationDurationMilliseconds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                readCount++;

                // A new buffer is built for each attempt from VendorRules.dvt.B and filled in
                // place by GetFeature.
                byte[] resultBuffer = VendorRules.dvt.B(reportLength);

                stream.GetFeature(resultBuffer);
                Logger.Diag($"PulsarDiag trace={traceId} phase=enable-request-read read={readCount} reportId=0x{0x00:X2} bytes={resultBuffer.Length} result={DescribeHexPreview(resultBuffer)}", AppStrings.Log_Source_Pulsar, AppStrings.Log_Category_Startup);
                // TryReadResponse accepts the header at byte 0 or byte 1; on a miss, detail holds
                // the reason, which is logged before the retry.
                if (TryReadResponse(resultBuffer, out status, out int offset, out string detail))
                {
                    Logger.Diag($"PulsarDiag trace={traceId} phase=enable-request-verified offset={offset} battery={status.Percent}{StringTable.aGD()}{status.IsCharging} path={device.DevicePath}", AppStrings.Log_Source_Pulsar, AppStrings.Log_Category_Startup);
                    return true;
                }

                Logger.Debug("PulsarDiag trace=" + traceId + StringTable.bvx() + detail, AppStrings.Log_Source_Pulsar, AppStrings.Log_Category_Startup);

                if (readTimer.ElapsedMilliseconds < ActivationDurationMilliseconds)
                {
                    System.Threading.Thread.Sleep(ActivationReadRetryMilliseconds);
                }
            }

            // Reached only when the deadline passes without a parsed reply; the using declaration
            // disposes the stream on this return as on the others.
            Logger.Debug(AppStrings.Log_PulsarDiagTimeout.ToString(AppFormatting.Current, traceId, ActivationDurationMilliseconds, device.DevicePath), AppStrings.Log_Source_Pulsar, AppStrings.Log_Category_Startup);
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            // Errors from Open, SetFeature or GetFeature land here and count as a failed endpoint,
            // so TryQueryGroup moves on to the next one; PauseBlockedException is not caught.
            Logger.Debug($"PulsarDiag trace={traceId}{StringTable.bvy()}{device.ProductID:X4} path={device.DevicePath} message={ex.Message}", AppStrings.Log_Source_Pulsar, AppStrings.Log_Category_Startup);
            return false;
        }
    }

    /// <summary>
    /// Attempts to activate a receiver-dongle Pulsar HID device.
    /// </summary>
    private static bool TryActivateAndReadOutputReports(HidDevice device, CancellationToken cancellationToken, out BatteryReading status)
    {
        status = default;

        string traceId = Guid.NewGuid().ToString("N")[..8];
        // A null path is turned into an empty string so the check below and the log lines can use
        // it directly.
        string devicePath = device.DevicePath ?? string.Empty;

        int outputReportLength = device.GetMaxOutputReportLength();
        int inputReportLength = device.GetMaxInputReportLength();
        int featureReportLength = device.GetMaxFeatureReportLength();

        try
        {
            if (string.IsNullOrWhiteSpace(devicePath))
            {
                Logger.Diag($"PulsarDiag trace={traceId} phase=profile-missing-path pid=0x{device.ProductID:X4}", AppStrings.Log_Source_Pulsar_HidApi, AppStrings.Log_Category_Startup);
                return false;
            }

            // Endpoints with output reports under 17 bytes or input reports under 8 bytes are
            // rejected before anything is opened; 8 is also the minimum length
            // TryReadStandardResponse accepts.
            if (outputReportLength < 17)
            {
                Logger.Diag($"PulsarDiag trace={traceId} phase=profile-output-missing pid=0x{device.ProductID:X4} outputLength={outputReportLength} inputLength={inputReportLength} featureLength={featureReportLength} path={devicePath}", AppStrings.Log_Source_Pulsar_HidApi, AppStrings.Log_Category_Startup);
                return false;
            }

            if (inputReportLength < 8)
            {
                Logger.Diag($"PulsarDiag trace={traceId} phase=profile-skip pid=0x{device.ProductID:X4} outputLength={outputReportLength} inputLength={inputReportLength} featureLength={featureReportLength} path={devicePath}", AppStrings.Log_Source_Pulsar_HidApi, AppStrings.Log_Category_Startup);
                return false;
            }

            using HidStream stream = device.Open();
            // The stream is opened before the request is sent, so reading can begin right after
            // it; the 250 ms timeout bounds each Read call below.
            stream.ReadTimeout = ActivationReadTimeoutMilliseconds;

            byte[] activationRequest = VendorRules.dvu.A();
            Logger.Diag($"PulsarDiag trace={traceId} phase=hid-output-request-send reportId=0x{0x0208:X4} command=0x{0x02:X2} argument=0x{0x08:X2} bytes={activationRequest.Length} packet={DescribeHexPreview(activationRequest)}", AppStrings.Log_Source_Pulsar_HidApi, AppStrings.Log_Category_Startup);
            // The request does not go through the HidStream: DeviceProtocol2.F.A is called with
            // the device path to get a SafeFileHandle, then with that handle and the request
            // bytes. The handle is disposed before the read loop, while the HidStream opened above
            // stays open for reading.
            using (SafeFileHandle handle = DeviceProtocol2.F.A(devicePath))
            {
                DeviceProtocol2.F.A(handle, activationRequest);
            }

            // The read buffer is at least 17 bytes even when the reported input length is smaller;
            // an endpoint with an 8-byte input report reads into a 17-byte buffer.
            int reportReadLength = Math.Max(inputReportLength, 17);
            Stopwatch readTimer = Stopwatch.StartNew();
            int readCount = 0;

            // Nothing is sent inside this loop; each iteration waits on Read, so a silent endpoint
            // costs up to 250 ms plus the 50 ms pause per attempt, about ten attempts in three
            // seconds.
            while (readTimer.ElapsedMilliseconds < ActivationDurationMilliseconds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                readCount++;

                byte[] readBuffer = new byte[reportReadLength];

                try
                {
                    // A read that runs past the stream timeout throws TimeoutException, which is
                    // caught below and counted as an empty attempt rather than a failure of the
                    // endpoint.
                    int bytesRead = stream.Read(readBuffer, 0, readBuffer.Length);
                    // A zero-length read is logged and retried in the same way as a timeout.
                    if (bytesRead <= 0)
                    {
                        Logger.Diag($"PulsarDiag trace={traceId} phase=hid-output-request-read read={readCount} bytes=0 path={devicePath}", AppStrings.Log_Source_Pulsar_HidApi, AppStrings.Log_Category_Startup);
                    }
                    else
                    {
                        // Only the first bytesRead bytes are parsed, so the unused tail of the
                        // buffer never reaches the parser.
                        byte[] response = [.. readBuffer.Take(bytesRead)];
                        Logger.Diag($"PulsarDiag trace={traceId} phase=hid-output-request-read read={readCount} bytes={bytesRead} result={DescribeHexPreview(response)}", AppStrings.Log_Source_Pulsar_HidApi, AppStrings.Log_Category_Startup);
                        // A report that fails parsing is logged with its reason and the loop keeps
                        // waiting for another one until the deadline.
                        if (TryReadStandardResponse(response, out status, out string detail))
                        {
                            Logger.Diag(AppStrings.Log_PulsarHidApiActivated.ToString(AppFormatting.Current, traceId, device.ProductID, status.Percent, status.IsCharging, devicePath), AppStrings.Log_Source_Pulsar_HidApi, AppStrings.Log_Category_Startup);
                            return true;
                        }

                        Logger.Diag(AppStrings.Log_PulsarHidApiStateMiss.ToString(AppFormatting.Current, traceId, readCount, detail), AppStrings.Log_Source_Pulsar_HidApi, AppStrings.Log_Category_Startup);
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Diag($"PulsarDiag trace={traceId} phase=hid-output-request-read read={readCount} reportId=0x02 bytes=0 result=[] timeoutMs={stream.ReadTimeout} path={devicePath}", AppStrings.Log_Source_Pulsar_HidApi, AppStrings.Log_Category_Startup);
                }

                if (readTimer.ElapsedMilliseconds < ActivationDurationMilliseconds)
                {
                    System.Threading.Thread.Sleep(ActivationReadRetryMilliseconds);
                }
            }

            Logger.Debug(AppStrings.Log_PulsarHidApiTimeout.ToString(AppFormatting.Current, traceId, ActivationDurationMilliseconds, devicePath), AppStrings.Log_Source_Pulsar_HidApi, AppStrings.Log_Category_Startup);
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            // Exceptions other than TimeoutException inside the loop, and any from Open or the
            // handle calls, end the attempt for this endpoint and are logged with all three report
            // lengths.
            Logger.Debug($"PulsarDiag trace={traceId}{StringTable.bWe()}{device.ProductID:X4} outputLength={outputReportLength} inputLength={inputReportLength} featureLength={featureReportLength} path={devicePath} message={ex.Message}", AppStrings.Log_Source_Pulsar_HidApi, AppStrings.Log_Category_Startup);
            return false;
        }
    }

    /// <summary>
    /// Sends the write-in-progress request and waits until the device acknowledges it.
    /// </summary>
    private static bool TryMarkDeviceActive(HidDevice device, HidStream stream, string traceId, CancellationToken cancellationToken)
    {
        try
        {
            // The request is sized from the endpoint's maximum feature report length, the same
            // figure TryActivateAndReadFeatureReports has already checked to be at least 64.
            byte[] markRequest = VendorRules.dvt.A(device.GetMaxFeatureReportLength());
            Logger.Diag($"PulsarDiag trace={traceId} phase=query-send reportId=0x{0x0300:X4} command=0x{0x03:X2} subCommand=0x{0x00:X2} bytes={markRequest.Length} packet={DescribeHexPreview(markRequest)}", StringTable.bWf(), AppStrings.Log_Category_Startup);
            stream.SetFeature(markRequest);

            Stopwatch readTimer = Stopwatch.StartNew();
            int readCount = 0;

            // Polls for up to 1000 ms; each GetFeature reply is checked for the acknowledgement
            // header at byte 0 or 1.
            while (readTimer.ElapsedMilliseconds < ReadTimeoutMilliseconds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                readCount++;

                byte[] resultBuffer = VendorRules.dvt.B(device.GetMaxFeatureReportLength());
                stream.GetFeature(resultBuffer);
                Logger.Diag($"PulsarDiag trace={traceId}{StringTable.bWG()}{readCount} reportId=0x{0x00:X2} bytes={resultBuffer.Length} result={DescribeHexPreview(resultBuffer)}", StringTable.bWf(), AppStrings.Log_Category_Startup);
                if (TryReadActivationResponse(resultBuffer, out int offset, out string detail))
                {
                    Logger.Diag($"PulsarDiag trace={traceId}{StringTable.bWg()}{offset} path={device.DevicePath}", StringTable.bWf(), AppStrings.Log_Category_Startup);
                    return true;
                }

                Logger.Diag("PulsarDiag trace=" + traceId + StringTable.bWH() + detail, StringTable.bWf(), AppStrings.Log_Category_Startup);

                if (readTimer.ElapsedMilliseconds < ReadTimeoutMilliseconds)
                {
                    System.Threading.Thread.Sleep(ActivationReadRetryMilliseconds);
                }
            }

            Logger.Debug($"PulsarDiag trace={traceId}{StringTable.bWh()}{ReadTimeoutMilliseconds} path={device.DevicePath}", StringTable.bWf(), AppStrings.Log_Category_Startup);
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            // A throw here is swallowed and reported as not marked, so the caller still goes on to
            // send its request on the same stream.
            Logger.Debug(AppStrings.Log_PulsarMarkFailed.ToString(AppFormatting.Current, trace: traceId, pid: device.ProductID, message: ex.Message, path: device.DevicePath), StringTable.bWf(), AppStrings.Log_Category_Startup);
            return false;
        }
    }

    /// <summary>
    /// Checks whether a feature report starts with the activation acknowledgement header.
    /// </summary>
    private static bool TryReadActivationResponse(byte[] response, out int offset, out string detail)
    {
        // offset stays -1 and detail stays empty until a match or the final mismatch sets them.
        offset = -1;
        detail = string.Empty;

        // The header is accepted at offset 0 or 1; the first offset that matches wins.
        foreach (int candidateOffset in new[] { 0, 1 })
        {
            // An offset is skipped when the buffer cannot hold the whole header from that
            // position, so a short buffer never indexes out of range.
            if (response.Length < candidateOffset + VendorRules.dvt.ActivationResponseHeader.Length)
            {
                continue;
            }

            bool hasHeader = true;

            for (int index = 0; index < VendorRules.dvt.ActivationResponseHeader.Length; index++)
            {
                if (response[candidateOffset + index] != VendorRules.dvt.ActivationResponseHeader[index])
                {
                    hasHeader = false;
                    break;
                }
            }

            if (hasHeader)
            {
                offset = candidateOffset;
                return true;
            }
        }

        // On a miss the detail shows the header length plus six bytes from the start, or the whole
        // buffer if it is shorter; with a 4-byte header that is the first 10 bytes.
        string statusProbe = DescribeHexPreview(response.Take(Math.Min(response.Length, VendorRules.dvt.ActivationResponseHeader.Length + 6)));
        detail = StringTable.bWi() + statusProbe;
        return false;
    }

    /// <summary>
    /// Parses and validates a Pulsar HID response block.
    /// </summary>
    private static bool TryReadResponse(byte[] response, out BatteryReading status, out int offset, out string detail)
    {
        status = default;
        offset = -1;
        detail = string.Empty;

        // As in the acknowledgement check, the block may start at offset 0 or 1; the percent sits
        // 6 bytes and the charging flag 11 bytes after that offset.
        foreach (int candidateOffset in new[] { 0, 1 })
        {
            // The buffer must reach the byte at offset+11: at least 12 bytes for offset 0 and 13
            // for offset 1.
            if (response.Length <= candidateOffset + 11)
            {
                continue;
            }

            bool hasHeader = true;

            // The bytes from the offset must equal VendorRules.dvt.ResponseHeader; a mismatch
            // moves on to the next offset.
            for (int index = 0; index < VendorRules.dvt.ResponseHeader.Length; index++)
            {
                if (response[candidateOffset + index] != VendorRules.dvt.ResponseHeader[index])
                {
                    hasHeader = false;
                    break;
                }
            }

            if (!hasHeader)
            {
                continue;
            }

            // Example: with a match at offset 1, byte 7 holding 0x55 gives 85 percent. A value
            // above 100 ends the parse at once with a reason, without trying the other offset.
            int percent = response[candidateOffset + 6];
            if (percent < 0 || percent > 100)
            {
                detail = AppStrings.Log_PulsarStatusProbePercent.ToString(AppFormatting.Current, percent, candidateOffset);
                return false;
            }

            // The flag must be exactly 0 or 1; like the percent check, any other value fails the
            // whole parse instead of moving to the next offset.
            byte chargingFlag = response[candidateOffset + 11];
            if (chargingFlag is not 0 and not 1)
            {
                detail = AppStrings.Log_PulsarStatusProbeFlag.ToString(AppFormatting.Current, chargingFlag, candidateOffset);
                return false;
            }

            status = new BatteryReading(percent, chargingFlag == 0);
            offset = candidateOffset;
            return true;
        }

        // Reached only when no offset had a matching header or the buffer was too short for both;
        // the detail shows the header length plus ten bytes.
        string statusProbe = DescribeHexPreview(response.Take(Math.Min(response.Length, VendorRules.dvt.ResponseHeader.Length + 10)));
        detail = AppStrings.Log_PulsarStatusProbe.ToString(AppFormatting.Current, statusProbe);
        return false;
    }

    /// <summary>
    /// Parses and validates a receiver Pulsar HID input report.
    /// </summary>
    private static bool TryReadStandardResponse(byte[] response, out BatteryReading status, out string detail)
    {
        status = default;

        // Eight bytes are needed because the percent and the flag are read at the fixed positions
        // 6 and 7, with no offset search.
        if (response.Length < 8)
        {
            detail = AppStrings.Log_PulsarStatusReportTooShort.ToString(AppFormatting.Current, 8, response.Length);
            return false;
        }

        ReadOnlySpan<byte> responseHeader = VendorRules.dvu.ResponseHeader;
        // Only the first two bytes of VendorRules.dvu.ResponseHeader are compared, whatever its
        // length.
        if (response[0] != responseHeader[0] || response[1] != responseHeader[1])
        {
            string statusProbe = DescribeHexPreview(response.Take(Math.Min(response.Length, responseHeader.Length + 8)));
            detail = AppStrings.Log_PulsarStandardHeaderMismatch.ToString(AppFormatting.Current, statusProbe);
            return false;
        }

        // The flag is checked before the percent, so a report with both values out of range is
        // logged with the flag reason.
        byte chargingFlag = response[7];
        if (chargingFlag is not 0 and not 1)
        {
            detail = AppStrings.Log_PulsarStandardStatusFlag.ToString(AppFormatting.Current, chargingFlag);
            return false;
        }

        // Example: bytes 6 and 7 holding 0x4B and 0x01 give 75 percent, charging; 0x4B and 0x00
        // give 75 percent, not charging.
        int percent = response[6];
        if (percent < 0 || percent > 100)
        {
            detail = AppStrings.Log_PulsarStandardPercent.ToString(AppFormatting.Current, percent);
            return false;
        }

        status = new BatteryReading(percent, chargingFlag == 1);
        detail = string.Empty;
        return true;
    }

    /// <summary>
    /// Scores a Pulsar HID endpoint for query-driven battery activation.
    /// </summary>
    private static int ScoreBatteryQueryCandidate(HidDevice device)
    {
        // Uses the same IsReceiverDongle split as TryActivateAndRead, so each endpoint is ranked
        // by the measure that fits the exchange it will get.
        if (VendorRules.IsReceiverDongle(device.VendorID, device.ProductID))
        {
            return ScoreHidApiBatteryQueryCandidate(device);
        }

        return ScoreFeatureReportCandidate(device);
    }

    /// <summary>
    /// Scores a non-receiver Pulsar HID endpoint for feature-report activation.
    /// </summary>
    private static int ScoreFeatureReportCandidate(HidDevice device)
    {
        // Example: a 64-byte feature report (+20), an input report (+4), no output report, a path
        // containing \mi but not \kbd (+2) and containing &col (-2), with no usable product name,
        // scores 24.
        int score = 0;

        int featureLength = device.GetMaxFeatureReportLength();
        string devicePath = device.DevicePath ?? string.Empty;
        string productName = GetProductNameSafe(device);

        // Exactly 64 bytes ranks above larger feature reports, and anything under 64 earns nothing
        // here, in line with the rejection in TryActivateAndReadFeatureReports.
        if (featureLength == 64)
        {
            score += 20;
        }
        else if (featureLength > 64)
        {
            score += 10;
        }

        if (device.GetMaxInputReportLength() > 0)
        {
            score += 4;
        }

        if (device.GetMaxOutputReportLength() > 0)
        {
            score += 2;
        }

        // The \kbd and \mi bonuses exclude each other: a path containing both earns only the +8.
        if (devicePath.IndexOf(@"\kbd", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score += 8;
        }
        else if (devicePath.IndexOf(@"\mi", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score += 2;
        }

        // A fixed bonus for product id 0x5402, an id that also appears among the fallbacks of
        // ResolveDisplayName.
        if (device.ProductID == 0x5402)
        {
            score += 4;
        }

        // A product name that is present and does not contain AppStrings.Log_Hid_InputEvents earns
        // +2; ResolveDisplayName uses the same test to accept a name.
        if (!string.IsNullOrWhiteSpace(productName) && productName.IndexOf(AppStrings.Log_Hid_InputEvents, StringComparison.OrdinalIgnoreCase) < 0)
        {
            score += 2;
        }

        // A path containing &col loses 2 points, so it ranks below an otherwise equal endpoint
        // without it.
        if (devicePath.IndexOf("&col", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 2;
        }

        return score;
    }

    /// <summary>
    /// Scores a Pulsar receiver HID endpoint for output-report activation.
    /// </summary>
    private static int ScoreHidApiBatteryQueryCandidate(HidDevice device)
    {
        // Example: input and output reports of 64 bytes (+20, +16), the receiver bonus (+6), no
        // usable name and no &col in the path score 42; with an 8-byte input report the same
        // endpoint scores 34.
        int score = 0;

        int inputLength = device.GetMaxInputReportLength();
        int outputLength = device.GetMaxOutputReportLength();
        string devicePath = device.DevicePath ?? string.Empty;
        string productName = GetProductNameSafe(device);

        // The tiers follow the read path: 17 bytes matches the minimum read buffer and 8 the
        // minimum TryReadStandardResponse accepts; below 8 earns nothing here.
        if (inputLength >= 17)
        {
            score += 20;
        }
        else if (inputLength >= 8)
        {
            score += 12;
        }

        // Output of 17 bytes or more counts because TryActivateAndReadOutputReports rejects
        // anything shorter.
        if (outputLength >= 17)
        {
            score += 16;
        }

        // ScoreBatteryQueryCandidate reaches this method only after the same IsReceiverDongle call
        // returned true, so in the shown code this +6 is added to each endpoint scored here and
        // leaves their relative order unchanged.
        if (VendorRules.IsReceiverDongle(device.VendorID, device.ProductID))
        {
            score += 6;
        }

        if (!string.IsNullOrWhiteSpace(productName) && productName.IndexOf(AppStrings.Log_Hid_InputEvents, StringComparison.OrdinalIgnoreCase) < 0)
        {
            score += 2;
        }

        if (devicePath.IndexOf("&col", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 2;
        }

        return score;
    }

    /// <summary>
    /// Scores a Pulsar HID endpoint by its activation identity.
    /// </summary>
    private static int ScoreOperationalCandidate(HidDevice device, string? preferredDevicePath)
    {
        // With no stored path every endpoint gets 0, so the order falls back to the query score
        // alone.
        if (string.IsNullOrWhiteSpace(preferredDevicePath))
        {
            return 0;
        }

        // Case-insensitive comparison of the full path; only an exact match earns the +4.
        return string.Equals(device.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase)
            ? 4
            : 0;
    }

    /// <summary>
    /// Chooses the display name for a HID-backed Pulsar service.
    /// </summary>
    private static string ResolveDisplayName(IEnumerable<HidDevice> devices)
    {
        // The first endpoint in the given order whose product name is present and free of
        // AppStrings.Log_Hid_InputEvents wins, which is why GetDeviceGroups sorts each group
        // before this runs.
        foreach (HidDevice device in devices)
        {
            string productName = GetProductNameSafe(device);
            if (!string.IsNullOrWhiteSpace(productName) &&
                productName.IndexOf(AppStrings.Log_Hid_InputEvents, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return productName;
            }
        }

        // Fallbacks when no name qualifies, in priority: product id 0x5406, then the first
        // endpoint passing VendorRules.IsPreferredNativePid, then 0x5402, then
        // GetFallbackDisplayName(0). Example: a nameless group holding 0x5402 and 0x5406 endpoints
        // gets the 0x5406 name.
        if (devices.Any(static device => device.ProductID == 0x5406))
        {
            return VendorRules.GetFallbackDisplayName(0x5406);
        }

        HidDevice? preferredDevice = devices.FirstOrDefault(static device =>
            VendorRules.IsPreferredNativePid(device.VendorID, device.ProductID));

        if (preferredDevice is not null)
        {
            return VendorRules.GetFallbackDisplayName(preferredDevice.VendorID, preferredDevice.ProductID);
        }

        if (devices.Any(static device => device.ProductID == 0x5402))
        {
            return VendorRules.GetFallbackDisplayName(0x5402);
        }

        return VendorRules.GetFallbackDisplayName(0);
    }

    /// <summary>
    /// Gets a product name without failing the whole Pulsar query when a HID endpoint rejects name lookup.
    /// </summary>
    private static string GetProductNameSafe(HidDevice device)
    {
        // Name lookup can throw on some endpoints; returning empty lets scoring and naming treat
        // the endpoint as nameless instead of aborting the pass, while PauseBlockedException still
        // propagates.
        try
        {
            return device.GetProductName() ?? string.Empty;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Formats a byte sequence for diagnostic logging.
    /// </summary>
    private static string DescribeHexPreview(IEnumerable<byte> bytes)
    {
        // BitConverter.ToString joins bytes as 0A-1B; replacing the dashes gives 0A 1B. An empty
        // sequence yields an empty string.
        byte[] previewBytes = [.. bytes];
        return BitConverter.ToString(previewBytes).Replace('-', ' ');
    }

    /// <summary>
    /// Per-device Pulsar activation state.
    /// </summary>
    private sealed class DeviceState
    {
        /// <summary>
        /// Same value as the dictionary key; used as the device id in every context call for this
        /// group.
        /// </summary>
        private readonly string _deviceId;

        private ushort _productId;
        /// <summary>
        /// IsVerified decides whether QueryDevices skips the read and whether ActivateDevices
        /// re-reads; once a successful query sets it, nothing in the shown code sets it back to
        /// false.
        /// </summary>
        private bool _isVerified;
        /// <summary>
        /// Keeps QueryDevices from re-sending the placeholder -1 entry on every scan.
        /// </summary>
        private bool _uiReported;

        /// <summary>
        /// Holds the module name until the first pass replaces it with the result of
        /// ResolveDisplayName.
        /// </summary>
        private string _displayName = AppStrings.BatteryModule_Pulsar;
        /// <summary>
        /// Empty means no preference; TryQueryGroup writes here the path of the endpoint that last
        /// answered.
        /// </summary>
        private string _preferredDevicePath = string.Empty;

        /// <summary>
        /// Initializes a new Pulsar device state entry.
        /// </summary>
        public DeviceState(string deviceId)
        {
            _deviceId = deviceId;
        }

        /// <summary>
        /// Gets the stable shared identifier.
        /// </summary>
        public string DeviceId => _deviceId;

        /// <summary>
        /// Gets or sets the current display name.
        /// </summary>
        public string DisplayName
        {
            get => _displayName;
            set => _displayName = value;
        }

        /// <summary>
        /// Gets or sets the preferred HID device path for future activations.
        /// </summary>
        public string PreferredDevicePath
        {
            get => _preferredDevicePath;
            set => _preferredDevicePath = value;
        }

        /// <summary>
        /// Gets or sets the operational HID product id.
        /// </summary>
        public ushort ProductId
        {
            get => _productId;
            set => _productId = value;
        }

        /// <summary>
        /// Gets or sets whether battery data has been verified.
        /// </summary>
        public bool IsVerified
        {
            get => _isVerified;
            set => _isVerified = value;
        }

        /// <summary>
        /// Gets or sets whether the device has already been reported to the shared tray model.
        /// </summary>
        public bool UiReported
        {
            get => _uiReported;
            set => _uiReported = value;
        }
    }

    /// <summary>
    /// Battery status from a Pulsar response.
    /// </summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging);
}
