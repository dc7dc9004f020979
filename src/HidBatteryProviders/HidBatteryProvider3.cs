/*
 * Finds USB HID interfaces with vendor ID 0x36A7, groups them into logical devices, reads each
 * device's battery percent and charging flag, and reports the results through an
 * IBatteryProviderContext. StartScanAsync runs RefreshDevices, which probes every unverified group
 * and marks an entry verified after its first good reading. ReportValueAsync runs PollDevices,
 * which re-reads only verified entries that are still attached. Both paths share
 * _runtimesByLogicalKey and _context and finish with RemoveStaleDevices. A probe tries a Feature
 * request and response first, then a Feature request with an Input reply, then an Output request
 * with an Input reply, and accepts the first response TryParse can decode.
 */
using Core;
using DeviceProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UsbCapture;
using ReportBuilder = Devices.ReportBuilder;

namespace HidBatteryProviders
{
    /// <summary>
    /// 万菱精机键盘 HID battery provider。
    /// 只按 VID 0x36A7 精确命中；优先 Feature 报告读取电量，回退 Output/Input 报告。
    /// </summary>
    public sealed class HidBatteryProvider3 : IBatteryProvider
    {
        /// <summary>
        /// Timeout for each blocking stream.Read in the input-report path. A timeout there is
        /// caught and the loop retries until the total read budget runs out.
        /// </summary>
        private const int WanlingHidReadTimeoutMilliseconds = 250;
        /// <summary>
        /// Total time one request may spend retrying its reads before the probe gives up. Both
        /// TryReadWanlingBatteryPayload overloads check this budget with a Stopwatch.
        /// </summary>
        private const int WanlingHidReadBudgetMilliseconds = 3000;
        /// <summary>
        /// Pause between GetFeature attempts in the feature-only path. It is skipped when the
        /// budget is already used up, so the method returns without a final sleep.
        /// </summary>
        private const int WanlingHidPollDelayMilliseconds = 50;

        /// <summary>
        /// Cached state for one logical device, keyed by its logical key and kept across scans.
        /// Scan and poll calls read and update it in place.
        /// </summary>
        private sealed class DeviceEntry
        {
            public DeviceEntry(string logicalKey, string deviceId)
            {
                LogicalKey = logicalKey;
                DeviceId = deviceId;
            }

            public string LogicalKey { get; }

            public string DeviceId { get; }

            /// <summary>
            /// Path of the interface probed most recently, whether or not that probe succeeded.
            /// TryReadWanlingBatteryFromDevice sets it before opening the stream.
            /// </summary>
            public string DevicePath { get; set; } = string.Empty;

            /// <summary>
            /// Path of the interface that last returned a valid reading.
            /// TryReadWanlingBatteryFromGroup uses it to give that interface a +4 ordering bonus on
            /// later probes.
            /// </summary>
            public string PreferredDevicePath { get; set; } = string.Empty;

            public string DisplayName { get; set; } = StringTable.bNW();

            public ushort ProductId { get; set; }

            /// <summary>
            /// Set once a reading succeeds during a scan. After that, scans stop probing the entry
            /// and only PollDevices reads it.
            /// </summary>
            public bool IsVerified { get; set; }

            /// <summary>
            /// Ensures the placeholder UpsertDevice call with -1 percent is sent at most once for
            /// an entry that has not been verified yet.
            /// </summary>
            public bool UiReported { get; set; }
        }

        /// <summary>
        /// Decoded result of TryParse. Percent ranges from 0 to 100, and IsCharging is true only
        /// when the charge byte is 1.
        /// </summary>
        private readonly record struct BatteryReading(int Percent, bool IsCharging);

        /// <summary>
        /// Maps a logical key to its cached DeviceEntry. Keys are compared case-insensitively,
        /// matching the comparer used when grouping. Scan, poll and removal all share this
        /// dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceEntry>
            _runtimesByLogicalKey =
                new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by both entry points before any work begins. RemoveStaleDevices uses it to tell the
        /// context that a device has gone.
        /// </summary>
        private IBatteryProviderContext _context;

        public string Name => StringTable.bNh();

        /// <summary>
        /// Saves the context, asks DeviceScanner for its GUID map, and then runs the blocking HID
        /// enumeration and probing on a thread-pool task. The cancellation token is passed both
        /// into the work and to Task.Run.
        /// </summary>
        public async Task StartScanAsync(
            IBatteryProviderContext context,
            CancellationToken cancellationToken)
        {
            _context = context;

            var knownGuids =
                await DeviceScanner.ScanGuidsAsync(cancellationToken)
                    .ConfigureAwait(false);

            await Task.Run(() => RefreshDevices(
                context,
                knownGuids,
                cancellationToken),
                cancellationToken);
        }

        /// <summary>
        /// Polling entry point that works like StartScanAsync, but runs PollDevices and passes
        /// intervalMs through to NotifyBatteryLevel.
        /// </summary>
        public async Task ReportValueAsync(
            IBatteryProviderContext context,
            int intervalMs,
            CancellationToken cancellationToken)
        {
            _context = context;

            var knownGuids =
                await DeviceScanner.ScanGuidsAsync(cancellationToken)
                    .ConfigureAwait(false);

            await Task.Run(() => PollDevices(
                context,
                knownGuids,
                intervalMs,
                cancellationToken),
                cancellationToken);
        }

        /// <summary>
        /// Full scan. It enumerates and groups interfaces, creates or reuses a DeviceEntry for each
        /// group, logs each interface's report lengths, probes groups that are not yet verified,
        /// and then drops entries whose key was not seen in this enumeration.
        /// </summary>
        private void RefreshDevices(
            IBatteryProviderContext context,
            IReadOnlyDictionary<string, Guid> knownGuids,
            CancellationToken cancellationToken)
        {
            try
            {
                // Only interfaces with vendor ID 0x36A7 that DeviceScanner.IsUsbDevice
                // accepts are considered.
                var protocolDevices =
                    HidSharp.DeviceList.Local.GetHidDevices()
                        .Where(device => device.VendorID == 0x36A7)
                        .Where(DeviceScanner.IsUsbDevice)
                        .ToList();

                // Each group is one logical device made of one or more HID interfaces. Groups are
                // sorted by key, so the processing order stays the same from scan to scan.
                var groups =
                    BuildProtocolInstanceGroups(
                        protocolDevices,
                        knownGuids);

                Logger.Information(
                    StringTable.GetCachedString12608() +
                    0x36A7.ToString(StringTable.hW()) +
                    StringTable.GetCachedString12609() +
                    protocolDevices.Count +
                    StringTable.GetCachedString12610() +
                    groups.Count);

                // Collects the keys present in this enumeration so RemoveStaleDevices can tell
                // which cached entries have disappeared.
                var seenLogicalKeys = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);

                foreach (var group in groups)
                {
                    // Checked once per group, so a long scan stops between devices. A
                    // PauseBlockedException is not caught by the filter below and reaches the
                    // caller.
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    var logicalKey = group.Key;
                    seenLogicalKeys.Add(logicalKey);

                    var deviceId = DeviceScanner.CombineKey(
                        StringTable.GetCachedString12611(),
                        logicalKey);

                    // GetOrAdd returns an existing entry unchanged, so IsVerified, UiReported and
                    // PreferredDevicePath carry over between scans. The deviceId computed above is
                    // only used when the entry is first created.
                    var runtime =
                        _runtimesByLogicalKey.GetOrAdd(
                            logicalKey,
                            _ =>
                                new DeviceEntry(
                                    logicalKey,
                                    deviceId));

                    // The display name is rebuilt on every scan from the current interfaces, so it
                    // follows changes in catalog matches or product names.
                    runtime.DisplayName = BuildInstanceGroupDisplayName(group.Value);

                    foreach (var device in group.Value)
                    {
                        Logger.Information(
                            StringTable.GetCachedString12612() +
                            runtime.DisplayName +
                            StringTable.GetCachedString12613() +
                            device.VendorID.ToString(StringTable.hW()) +
                            StringTable.BIm() +
                            device.ProductID.ToString(StringTable.hW()) +
                            StringTable.BSx() +
                            device.DevicePath +
                            StringTable.StringAt687());

                        Logger.Information(
                            StringTable.GetCachedString12614() +
                            device.GetMaxInputReportLength() +
                            StringTable.BSN() +
                            device.GetMaxOutputReportLength() +
                            StringTable.BSn() +
                            device.GetMaxFeatureReportLength());
                    }

                    // A verified device is not probed again here. It only gets a placeholder
                    // upsert if it was never reported, and its actual readings come from
                    // PollDevices.
                    if (runtime.IsVerified)
                    {
                        if (!runtime.UiReported)
                        {
                            // A percent of -1 shows the device in the UI without a known level.
                            context.UpsertDevice(
                                runtime.DisplayName,
                                runtime.DeviceId,
                                -1,
                                StringTable.Qz(),
                                DeviceSource.WanlingJingji,
                                false,
                                false,
                                false,
                                false,
                                false,
                                null);

                            runtime.UiReported = true;
                        }

                        continue;
                    }

                    // Tries each interface in the group until one returns a parsable battery
                    // response. On failure the entry stays unverified and is probed again on the
                    // next scan.
                    if (!TryReadWanlingBatteryFromGroup(
                        group.Value,
                        runtime,
                        out var report))
                    {
                        if (!runtime.UiReported)
                        {
                            context.UpsertDevice(
                                runtime.DisplayName,
                                runtime.DeviceId,
                                -1,
                                StringTable.Qz(),
                                DeviceSource.WanlingJingji,
                                false,
                                false,
                                false,
                                false,
                                false,
                                null);

                            runtime.UiReported = true;
                        }

                        continue;
                    }

                    // From this point PollDevices will read this entry, and later scans will skip
                    // probing it.
                    runtime.IsVerified = true;
                    runtime.UiReported = true;

                    context.UpsertDevice(
                        runtime.DisplayName,
                        runtime.DeviceId,
                        report.Percent,
                        report.IsCharging
                            ? StringTable.qA()
                            : StringTable.Qz(),
                        DeviceSource.WanlingJingji,
                        false,
                        false,
                        false,
                        report.IsCharging,
                        false,
                        null);

                    Logger.Information(
                        StringTable.GetCachedString12615() +
                        runtime.DisplayName +
                        StringTable.GetCachedString12616() +
                        report.Percent +
                        StringTable.GetCachedString12617() +
                        report.IsCharging);
                }

                // Entries whose key is not in seenLogicalKeys are removed from the cache and from
                // the context.
                RemoveStaleDevices(seenLogicalKeys);
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Error(
                    StringTable.GetCachedString12618() + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// 延迟刷新入口：仅轮询已缓存且已验证的设备实例。
        /// </summary>
        private void PollDevices(
            IBatteryProviderContext context,
            IReadOnlyDictionary<string, Guid> knownGuids,
            int intervalMs,
            CancellationToken cancellationToken)
        {
            try
            {
                var protocolDevices =
                    HidSharp.DeviceList.Local.GetHidDevices()
                        .Where(device => device.VendorID == 0x36A7)
                        .Where(DeviceScanner.IsUsbDevice)
                        .ToList();

                // Converted to a dictionary for lookup by logical key. GroupBy already made the
                // keys unique under the same case-insensitive comparer, so ToDictionary cannot hit
                // a duplicate key.
                var groups =
                    BuildProtocolInstanceGroups(
                        protocolDevices,
                        knownGuids)
                        .ToDictionary(
                            group => group.Key,
                            group => group.Value,
                            StringComparer.OrdinalIgnoreCase);

                foreach (var entry in _runtimesByLogicalKey)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    var runtime = entry.Value;
                    // Called for every cached entry, including unverified ones and ones missing
                    // from the current enumeration, before the check that follows.
                    context.NotifyBatteryLevel(runtime.DeviceId, intervalMs);

                    // Only verified entries whose group is present now are read. Unverified ones
                    // wait for the next full scan.
                    if (!runtime.IsVerified ||
                        !groups.TryGetValue(entry.Key, out var group))
                    {
                        continue;
                    }

                    runtime.DisplayName = BuildInstanceGroupDisplayName(group);

                    if (!TryReadWanlingBatteryFromGroup(
                        group,
                        runtime,
                        out var report))
                    {
                        Logger.Information(
                            StringTable.GetCachedString12619() +
                            runtime.DisplayName +
                            StringTable.HK() +
                            runtime.DeviceId);

                        // A failed read keeps the entry verified and publishes a flagged update,
                        // so the next poll tries the device again.
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                            context,
                            runtime.DisplayName,
                            runtime.DeviceId,
                            DeviceSource.WanlingJingji,
                            StringTable.Qz());

                        continue;
                    }

                    context.UpsertDevice(
                        runtime.DisplayName,
                        runtime.DeviceId,
                        report.Percent,
                        report.IsCharging
                            ? StringTable.qA()
                            : StringTable.Qz(),
                        DeviceSource.WanlingJingji,
                        false,
                        false,
                        false,
                        report.IsCharging,
                        false,
                        null);
                }

                // Passes every key present in this enumeration. A cached entry survives polling
                // only if its group is still attached, whether or not it was read successfully.
                RemoveStaleDevices(
                    groups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Error(
                    StringTable.GetCachedString12620() + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Iterating a ConcurrentDictionary while removing from it is permitted. TryRemove
        /// returning false means the key was already removed, so that entry is skipped and
        /// RemoveDevice is not called for it twice.
        /// </summary>
        private void RemoveStaleDevices(IReadOnlySet<string> activeLogicalKeys)
        {
            foreach (var entry in _runtimesByLogicalKey)
            {
                if (activeLogicalKeys.Contains(entry.Key) ||
                    !_runtimesByLogicalKey.TryRemove(entry.Key, out var removed))
                {
                    continue;
                }

                Logger.Information(
                    StringTable.bNI() + removed.DisplayName);

                _context?.RemoveDevice(removed.DeviceId);
            }
        }

        /// <summary>
        /// Probes the group's interfaces in order of score and stops at the first success. On
        /// success it records that interface as both the current path and the preferred path, and
        /// stores its product ID.
        /// </summary>
        private static bool TryReadWanlingBatteryFromGroup(
            IReadOnlyList<HidDevice> group,
            DeviceEntry runtime,
            out BatteryReading report)
        {
            report = default;

            var preferredDevicePath = runtime.PreferredDevicePath;

            // The score is GetProbePriority plus 4 for the last successful path. Example: if the
            // previous interface scores 22 and another scores 26, the bonus brings both to 26, and
            // ProductID and then DevicePath break the tie.
            var orderedDevices =
                group
                    .OrderByDescending(device =>
                        GetProbePriority(device) +
                        GetPreferredPathScore(device, preferredDevicePath))
                    .ThenBy(device => device.ProductID)
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

            foreach (var device in orderedDevices)
            {
                if (TryReadWanlingBatteryFromDevice(
                    device,
                    runtime,
                    out report))
                {
                    runtime.DevicePath = device.DevicePath ?? string.Empty;
                    runtime.PreferredDevicePath = runtime.DevicePath;
                    runtime.ProductId = (ushort)device.ProductID;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Opens one interface and tries up to three request layouts in a fixed order. Any
        /// exception other than PauseBlockedException is logged, and the method returns false.
        /// </summary>
        private static bool TryReadWanlingBatteryFromDevice(
            HidDevice device,
            DeviceEntry runtime,
            out BatteryReading report)
        {
            report = default;

            // Takes the first eight characters of a new GUID string to correlate every log line
            // from this one probe.
            var probeId = Guid.NewGuid().ToString(StringTable.iD())[..8];

            try
            {
                runtime.DevicePath = device.DevicePath ?? string.Empty;

                // The stream is disposed when the method returns, so each probe opens the device
                // freshly.
                using var stream = device.Open();

                // Applies to stream.Read in the input-report path, where a TimeoutException is
                // caught per attempt.
                stream.ReadTimeout = WanlingHidReadTimeoutMilliseconds;

                Logger.Information(
                    StringTable.bNJ() + probeId +
                    StringTable.bNj() + runtime.DisplayName +
                    StringTable.aWE() +
                    device.ProductID.ToString(StringTable.hW()) +
                    StringTable.Wt() +
                    runtime.DevicePath);

                Logger.Information(
                    StringTable.bNJ() + probeId +
                    StringTable.bNK() +
                    device.GetMaxInputReportLength() +
                    StringTable.BSN() +
                    device.GetMaxOutputReportLength() +
                    StringTable.BSn() +
                    device.GetMaxFeatureReportLength());

                // Rejects interfaces that qualify for neither the feature branch nor the output
                // branch below, before any request is sent.
                if (!IsWanlingProtocolInterface(device))
                {
                    Logger.Information(
                        StringTable.bNJ() + probeId +
                        StringTable.bNk() +
                        device.ProductID.ToString(StringTable.hW()) +
                        StringTable.Wt() +
                        runtime.DevicePath);

                    return false;
                }

                // Feature branch. The query buffer is sized to the feature report length. It is
                // first tried as a pure Feature round trip, then sent again with SetFeature and
                // followed by reads of input reports when the interface has any.
                if (device.GetMaxFeatureReportLength() >= 64)
                {
                    var featureRequest = ReportBuilder.CreateQueryBuffer(
                                             device.GetMaxFeatureReportLength());

                    if (TryReadWanlingBatteryPayload(
                        device,
                        stream,
                        probeId,
                        runtime,
                        featureRequest,
                        out report))
                    {
                        return true;
                    }

                    // The second attempt re-sends the same query buffer as a feature report but
                    // waits for the reply on the input-report stream.
                    if (device.GetMaxInputReportLength() > 0
                        && TryReadWanlingBatteryPayload(
                            device,
                            stream,
                            probeId,
                            runtime,
                            StringTable.bNL(),
                            featureRequest,
                            activeStream =>
                                activeStream.SetFeature(featureRequest),
                            out report))
                    {
                        return true;
                    }
                }

                // Output branch. It is used when the feature branch is absent or failed, and needs
                // both an output length of at least 64 and input reports to read the reply.
                if (device.GetMaxOutputReportLength() >= 64
                    && device.GetMaxInputReportLength() > 0)
                {
                    var outputRequest = ReportBuilder.CreateQueryBuffer(
                                            device.GetMaxOutputReportLength());

                    if (TryReadWanlingBatteryPayload(
                        device,
                        stream,
                        probeId,
                        runtime,
                        StringTable.BJj(),
                        outputRequest,
                        activeStream => activeStream.Write(outputRequest),
                        out report))
                    {
                        return true;
                    }
                }

                Logger.Warning(
                    StringTable.bNJ() +
                    probeId +
                    StringTable.bNl() +
                    runtime.DevicePath);

                return false;

            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Warning(
                    StringTable.bNJ() + probeId +
                    StringTable.bNM() +
                    device.ProductID.ToString(StringTable.hW()) +
                    StringTable.Wt() +
                    runtime.DevicePath +
                    StringTable.afs() +
                    ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Feature-only exchange. It sends the request with SetFeature once, then repeatedly calls
        /// GetFeature into a fresh buffer, parsing each one, until a response parses or 3000 ms
        /// have passed.
        /// </summary>
        private static bool TryReadWanlingBatteryPayload(
            HidDevice device,
            HidStream stream,
            string probeId,
            DeviceEntry runtime,
            byte[] request,
            out BatteryReading report)
        {
            report = default;

            try
            {
                Logger.Information(
                    StringTable.bNJ() + probeId +
                    StringTable.bNm() +
                    request.Length +
                    StringTable.aFs() +
                    HexText(request));

                stream.SetFeature(request);

                var stopwatch =
                    Stopwatch.StartNew();

                var attempt = 0;

                while (stopwatch.ElapsedMilliseconds <
                       WanlingHidReadBudgetMilliseconds)
                {
                    attempt++;

                    // A new buffer is allocated for each attempt, so bytes from an earlier
                    // GetFeature cannot be parsed again.
                    var response = ReportBuilder.CreateHeaderBuffer(
                        device.GetMaxFeatureReportLength());

                    stream.GetFeature(response);

                    Logger.Information(
                        StringTable.bNJ() + probeId +
                        StringTable.bNn() +
                        attempt +
                        StringTable.afp() +
                        response.Length +
                        StringTable.aFs() +
                        HexText(response));

                    if (TryParse(
                        response,
                        out report,
                        out var payloadOffset,
                        out var parseFailureReason))
                    {
                        Logger.Information(
                            StringTable.bNJ() + probeId +
                            StringTable.bNO() +
                            attempt +
                            StringTable.aFA() +
                            payloadOffset +
                            StringTable.afq() +
                            report.Percent +
                            StringTable.aGD() +
                            report.IsCharging +
                            StringTable.Wt() +
                            runtime.DevicePath);

                        return true;
                    }

                    Logger.Warning(
                        StringTable.bNJ() + probeId +
                        StringTable.bNo() +
                        attempt +
                        StringTable.VY() +
                        parseFailureReason);

                    // Sleeps only if budget remains. With 50 ms pauses, fast GetFeature calls give
                    // up to about 60 attempts in 3000 ms.
                    if (stopwatch.ElapsedMilliseconds <
                        WanlingHidReadBudgetMilliseconds)
                    {
                        Thread.Sleep(WanlingHidPollDelayMilliseconds);
                    }
                }

                Logger.Warning(
                    StringTable.bNJ() + probeId +
                    StringTable.bNP() +
                    WanlingHidReadBudgetMilliseconds +
                    StringTable.Wt() +
                    runtime.DevicePath);

                return false;
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Warning(
                    StringTable.bNJ() + probeId +
                    StringTable.bNp() +
                    ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Request and read exchange. It sends the request once through sendRequest (SetFeature or
        /// Write), then reads input reports until a response parses or the 3000 ms budget ends.
        /// </summary>
        private static bool TryReadWanlingBatteryPayload(
            HidDevice device,
            HidStream stream,
            string probeId,
            DeviceEntry runtime,
            string layoutName,
            byte[] request,
            Action<HidStream> sendRequest,
            out BatteryReading report)
        {
            report = default;

            try
            {
                Logger.Information(
                    StringTable.bNJ() + probeId +
                    StringTable.bNQ() + layoutName +
                    StringTable.aGa() +
                    request.Length +
                    StringTable.aFs() +
                    HexText(request));

                sendRequest(stream);

                // The read buffer is at least 64 bytes even when the interface reports a smaller
                // input length.
                var maxReportLength = Math.Max(
                    device.GetMaxInputReportLength(),
                    64);

                var stopwatch =
                    Stopwatch.StartNew();

                var attempt = 0;

                while (stopwatch.ElapsedMilliseconds <
                       WanlingHidReadBudgetMilliseconds)
                {
                    attempt++;

                    byte[] responseBuffer = new byte[maxReportLength];

                    try
                    {
                        var bytesRead = stream.Read(
                            responseBuffer,
                            0,
                            responseBuffer.Length);

                        // A zero-length read moves straight to the next attempt with no delay.
                        // Only the stopwatch ends the loop.
                        if (bytesRead <= 0)
                        {
                            Logger.Warning(
                                StringTable.bNJ() + probeId +
                                StringTable.bNR() + layoutName +
                                StringTable.alW() +
                                attempt +
                                StringTable.bNr() +
                                bytesRead +
                                StringTable.Wt() +
                                runtime.DevicePath);

                            continue;
                        }

                        // Trimmed to the bytes actually read, so TryParse's length check sees the
                        // real response size.
                        var rawResponse = responseBuffer
                            .Take(bytesRead)
                            .ToArray();

                        Logger.Information(
                            StringTable.bNJ() + probeId +
                            StringTable.bNS() + layoutName +
                            StringTable.alW() +
                            attempt +
                            StringTable.afp() +
                            bytesRead +
                            StringTable.aFs() +
                            HexText(rawResponse));

                        if (TryParse(
                            rawResponse,
                            out report,
                            out var payloadOffset,
                            out var parseFailureReason))
                        {
                            Logger.Information(
                                StringTable.bNJ() + probeId +
                                StringTable.bNs() + layoutName +
                                StringTable.alW() +
                                attempt +
                                StringTable.aFA() +
                                payloadOffset +
                                StringTable.afq() +
                                report.Percent +
                                StringTable.aGD() +
                                report.IsCharging +
                                StringTable.Wt() +
                                runtime.DevicePath);

                            return true;
                        }

                        Logger.Warning(
                            StringTable.bNJ() + probeId +
                            StringTable.bNT() + layoutName +
                            StringTable.alW() +
                            attempt +
                            StringTable.VY() +
                            parseFailureReason);
                    }
                    catch (TimeoutException)
                    {
                        Logger.Information(
                            StringTable.bNJ() + probeId +
                            StringTable.bNt() + layoutName +
                            StringTable.alW() +
                            attempt +
                            StringTable.aGe() +
                            WanlingHidReadTimeoutMilliseconds +
                            StringTable.Wt() +
                            runtime.DevicePath);
                    }
                }

                Logger.Warning(
                    StringTable.bNJ() + probeId +
                    StringTable.bNt() + layoutName +
                    StringTable.bNU() +
                    WanlingHidReadBudgetMilliseconds +
                    StringTable.Wt() +
                    runtime.DevicePath);

                return false;
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Warning(
                    StringTable.bNJ() + probeId +
                    StringTable.bNu() + layoutName +
                    StringTable.afs() +
                    ex.Message);

                return false;
            }
        }

        /// <summary>
        /// 原始返回值已在两处 TryReadWanlingBatteryPayload 中保留到诊断日志。
        /// </summary>
        private static bool TryParse(
            byte[] response,
            out BatteryReading report,
            out int payloadOffset,
            out string parseFailureReason)
        {
            report = default;
            payloadOffset = -1;
            parseFailureReason = string.Empty;

            foreach (var offset in new[] { 0, 1 })
            {
                // Offset 0 needs at least 8 bytes and offset 1 needs at least 9. Shorter responses
                // skip that offset.
                if (response.Length <=
                    offset + 7)
                {
                    continue;
                }

                // Bytes at start+1 and start+4 are not checked.
                if (response[offset] != 0xA1 ||
                    response[offset + 2] != 2 ||
                    response[offset + 3] != 2 ||
                    response[offset + 5] != 0x83)
                {
                    continue;
                }

                int percent =
                    response[offset + 7];

                // The percent comes from a byte, so only values above 100 can fail here. A header
                // that matches but carries a bad percent or charge value returns false at once,
                // without trying offset 1.
                if (percent is < 0 or > 100)
                {
                    parseFailureReason =
                        StringTable.aFc() + percent +
                        StringTable.aFA() + offset;

                    return false;
                }

                var chargeValue =
                    response[offset + 6];

                // Only 0 and 1 are accepted. Any other value fails the parse, and the reason
                // records the value and the offset.
                if (chargeValue is not (0 or 1))
                {
                    parseFailureReason =
                        StringTable.aGG() +
                        chargeValue.ToString(
                            StringTable.aBN()) +
                        StringTable.aFA() + offset;

                    return false;
                }

                report =
                    new BatteryReading(
                        percent,
                        chargeValue == 1);

                payloadOffset = offset;
                return true;
            }

            // Neither offset matched the header. The reason includes up to the first 8 bytes in
            // hex.
            parseFailureReason =
                StringTable.bNV() +
                HexText(response.Take(
                    Math.Min(
                        response.Length,
                        8)).ToArray());

            return false;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is feature length &gt;= 64, or output
        /// length &gt;= 64 together with input length &gt; 0. These are exactly the conditions of
        /// the two request branches in TryReadWanlingBatteryFromDevice.
        /// </summary>
        private static bool IsWanlingProtocolInterface(HidDevice device)
        {
            return device.GetMaxFeatureReportLength() >= 64
                   || device.GetMaxOutputReportLength() >= 64
                       && device.GetMaxInputReportLength() > 0;
        }

        /// <summary>
        /// Additive ranking score for choosing which interface to try first. Example: feature
        /// length 64 gives +20, input reports +4, output length &gt;= 64 +2, and a usable product
        /// name +2, for 28. A catalog family adds its ProbePriority, and a path containing the bNv
        /// text subtracts 4.
        /// </summary>
        private static int GetProbePriority(HidDevice device)
        {
            var score = 0;
            var featureLength = device.GetMaxFeatureReportLength();
            var devicePath = device.DevicePath ?? string.Empty;
            var productName = GetKnownProductName(device);

            // An exact 64-byte feature length scores higher than larger feature lengths.
            if (featureLength == 64)
            {
                score += 20;
            }
            else if (featureLength > 64)
            {
                score += 8;
            }

            if (device.GetMaxInputReportLength() > 0)
            {
                score += 4;
            }

            if (device.GetMaxOutputReportLength() >= 64)
            {
                score += 2;
            }

            if (DeviceCatalog2.TryGetFamily(
                (ushort)device.ProductID,
                out var knownProfile))
            {
                score += knownProfile.ProbePriority;
            }

            if (!string.IsNullOrWhiteSpace(productName) &&
                productName.IndexOf(
                    StringTable.bmT(),
                    StringComparison.OrdinalIgnoreCase) < 0)
            {
                score += 2;
            }

            if (devicePath.IndexOf(
                StringTable.bNv(),
                StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 4;
            }

            return score;
        }

        /// <summary>
        /// Returns 4 only when a preferred path is set and equals this device's path
        /// case-insensitively. Otherwise it returns 0.
        /// </summary>
        private static int GetPreferredPathScore(
            HidDevice device,
            string preferredDevicePath)
        {
            return string.IsNullOrWhiteSpace(preferredDevicePath)
                   || !string.Equals(
                       device.DevicePath,
                       preferredDevicePath,
                       StringComparison.OrdinalIgnoreCase)
                ? 0
                : 4;
        }

        /// <summary>
        /// Groups interfaces by logical key. Each group is sorted by probe priority, then
        /// ProductID, then path, and the groups are sorted by key. The result is a deterministic
        /// order that both RefreshDevices and PollDevices depend on.
        /// </summary>
        private static List<KeyValuePair<string, List<HidDevice>>> BuildProtocolInstanceGroups(
            IEnumerable<HidDevice> devices,
            IReadOnlyDictionary<string, Guid> hardwareLocationIds)
        {
            return devices
                .GroupBy(
                    device => GetProtocolLogicalKey(
                        device,
                        hardwareLocationIds),
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => new KeyValuePair<string, List<HidDevice>>(
                    group.Key,
                    group
                        .OrderByDescending(GetProbePriority)
                        .ThenBy(device => device.ProductID)
                        .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList()))
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Product IDs listed in DeviceCatalog2 share one key per family, so every interface of
        /// such a product falls into one group. Other product IDs are keyed by
        /// DeviceScanner.ResolveDeviceKey using the location map.
        /// </summary>
        private static string GetProtocolLogicalKey(
            HidDevice device,
            IReadOnlyDictionary<string, Guid> hardwareLocationIds)
        {
            if (DeviceCatalog2.TryGetFamily(
                (ushort)device.ProductID,
                out var profile))
            {
                return StringTable.Bmr() + profile.FamilyKey;
            }

            return DeviceScanner.ResolveDeviceKey(
                device,
                hardwareLocationIds);
        }

        /// <summary>
        /// Tries three passes in order: the first catalog family display name, then the first known
        /// product name not containing the bmT text, then any known product name. If none match, it
        /// falls back to the bNW default.
        /// </summary>
        private static string BuildInstanceGroupDisplayName(
            IEnumerable<HidDevice> devices)
        {
            foreach (var device in devices)
            {
                if (DeviceCatalog2.TryGetFamily(
                    (ushort)device.ProductID,
                    out var profile))
                {
                    return profile.DisplayName;
                }
            }

            foreach (var device in devices)
            {
                var productName = GetKnownProductName(device);

                if (!string.IsNullOrWhiteSpace(productName) &&
                    productName.IndexOf(
                        StringTable.bmT(),
                        StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return productName;
                }
            }

            foreach (var device in devices)
            {
                var productName = GetKnownProductName(device);

                if (!string.IsNullOrWhiteSpace(productName))
                {
                    return productName;
                }
            }

            return StringTable.bNW();
        }

        /// <summary>
        /// Treats a blank name, or one equal to the Oy text compared case-insensitively, as unknown
        /// and returns an empty string.
        /// </summary>
        private static string GetKnownProductName(HidDevice device)
        {
            var productName = device.GetProductName();

            if (!string.IsNullOrWhiteSpace(productName) &&
                !string.Equals(
                    productName,
                    StringTable.Oy(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return productName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Formats bytes as space-separated uppercase hex pairs, for example 0xA1 followed by 0x02
        /// becomes "A1 02".
        /// </summary>
        private static string HexText(IEnumerable<byte> bytes)
        {
            return BitConverter.ToString(bytes.ToArray())
                .Replace('-', ' ');
        }
    }
}
