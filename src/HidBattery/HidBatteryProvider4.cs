/*
 * Reads battery level and charging state from USB HID interfaces that carry one vendor ID, and
 * publishes the results to an IBatteryProviderContext. StartScanAsync and ReportValueAsync each
 * fetch device-key aliases, then run the blocking HID work on a Task.Run task. The scan path
 * probes every logical device not yet verified, while the refresh path re-polls only verified
 * ones. Both paths share per-device state in _knownDevices and remove entries whose logical id no
 * longer appears among the attached interfaces. A probe first tries paired feature/input
 * interfaces with A950ProductId, then single interfaces by score, then each protocol through
 * feature get, feature-set-then-read and output-write-then-read, retrying within
 * ResponseTimeoutMilliseconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using Devices2;
using EasyBluetooth;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;
using DeviceScanner = UsbCapture.DeviceScanner;

namespace HidBattery
{
    /// <summary>
    /// Keeps device state between calls in an instance dictionary, so the same provider instance
    /// must serve both the scan and refresh paths for verification to carry over.
    /// </summary>
    public sealed class HidBatteryProvider4 : IBatteryProvider
    {
        /// <summary>
        /// Only HID interfaces with this vendor ID are enumerated. The constant is also folded into
        /// the fixed logical id built by ResolveLogicalDeviceId.
        /// </summary>
        private const int VendorId = 0x260D;
        /// <summary>
        /// Selects interfaces for the paired feature/input probe and is written to
        /// DeviceState.ProductId when that probe succeeds.
        /// </summary>
        private const ushort A950ProductId = 0x1074;
        /// <summary>
        /// Used only to build the shared logical id, so that id does not change with whichever PID
        /// interface answered.
        /// </summary>
        private const ushort A950StableProductId = 0x024F;
        /// <summary>
        /// Generic capacity threshold used by IsSupportedInterface and ScoreDevice; the
        /// per-protocol query length comes from the descriptor instead.
        /// </summary>
        private const int QueryLength = 64;
        /// <summary>
        /// Lower feature-report threshold, accepted only for interfaces whose PID equals
        /// A950ProductId.
        /// </summary>
        private const int A950QueryLength = 17;
        private const int MinimumInputReportLength = 8;
        /// <summary>
        /// Each HidStream read waits this long. A timed-out read counts as one attempt in the retry
        /// loops rather than ending the exchange.
        /// </summary>
        private const int ReadTimeoutMilliseconds = 250;
        /// <summary>
        /// Overall budget per exchange. When every read times out, each attempt costs about 250 ms
        /// of read plus 50 ms of sleep, so there are roughly ten attempts before giving up.
        /// </summary>
        private const int ResponseTimeoutMilliseconds = 3000;
        private const int RetryDelayMilliseconds = 50;

        /// <summary>
        /// Keys are compared case-insensitively, matching the comparer GroupDevices uses. An entry
        /// lives until RemoveMissingDevices no longer finds its id.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceState> _knownDevices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a PID to a display name and a priority that ScoreDevice adds to an interface's
        /// score. Two PIDs here share one display name.
        /// </summary>
        private static readonly Dictionary<ushort, KnownDevice> SupportedProducts = new()
        {
            [0x0042] = new KnownDevice("Dareu A84", 16),
            [0x1131] = new KnownDevice("Dareu A86", 16),
            [0x1074] = new KnownDevice("Dareu A950", 18),
            [0x024F] = new KnownDevice("Dareu A950 Pro", 18),
            [0x0032] = new KnownDevice("Dareu A950 Pro", 18)
        };
        /// <summary>
        /// Overwritten at the start of both public entry points, before any removal runs, so
        /// RemoveMissingDevices notifies the context from the most recent call.
        /// </summary>
        private IBatteryProviderContext? _context;

        public string Name => "Dareu HID protocol";

        /// <summary>
        /// Discovery path: groups the interfaces, probes the unverified groups, and shows every
        /// group on the shelf at least once.
        /// </summary>
        public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken ct)
        {
            _context = context;
            // Aliases are awaited first because GroupDevices needs them to resolve logical ids.
            // All HID enumeration and blocking reads happen inside the Task.Run delegate.
            var aliases = await DeviceScanner.ScanGuidsAsync(ct).ConfigureAwait(false);
            await Task.Run(() => ScanDevices(context, aliases, ct), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Periodic path: batteryRound is passed through to NotifyBatteryLevel for every known
        /// entry before any polling.
        /// </summary>
        public async Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken ct)
        {
            _context = context;
            var aliases = await DeviceScanner.ScanGuidsAsync(ct).ConfigureAwait(false);
            await Task.Run(() => RefreshDevices(context, aliases, batteryRound, ct), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Any exception other than PauseBlockedException is logged and swallowed. An exception in
        /// the middle of the loop therefore also skips RemoveMissingDevices for that pass.
        /// </summary>
        private void ScanDevices(IBatteryProviderContext context, IReadOnlyDictionary<string, Guid> aliases, CancellationToken ct)
        {
            try
            {
                // ToList takes one snapshot, so the log count, the grouping and the seen-id set
                // all describe the same set of interfaces.
                var devices = DeviceList.Local.GetHidDevices()
                    .Where(device => device.VendorID == VendorId)
                    .Where(device => DeviceScanner.IsUsbDevice(device))
                    .ToList();
                var groupedDevices = GroupDevices(devices, aliases);
                Logger.Info($"Probing {groupedDevices.Count} logical Dareu candidate(s) across {devices.Count} HID interface(s) for VID 0x{VendorId:X4}.");
                // Every grouped id counts as seen, whether or not it answered. A present but
                // silent device is kept and only disappears when its interfaces do.
                var seenLogicalDeviceIds = new HashSet<string>(groupedDevices.Keys, StringComparer.OrdinalIgnoreCase);

                foreach (var groupedDevice in groupedDevices)
                {
                    ct.ThrowIfCancellationRequested();
                    // PauseBlockedException is excluded from the catch filter, so a pause ends the
                    // whole pass and propagates out of the task.
                    PauseGate.ThrowIfDisallowed();
                    var logicalDeviceId = groupedDevice.Key;
                    var groupedCandidates = groupedDevice.Value;
                    // The first sighting creates the state. An existing entry keeps its
                    // verification flag, preferred path and last protocol across scans.
                    var knownDevice = _knownDevices.GetOrAdd(logicalDeviceId, static logicalDeviceId => new DeviceState(logicalDeviceId));
                    // The display name is recomputed from the current interfaces on every scan, so
                    // it follows whichever product is attached now.
                    knownDevice.DisplayName = ResolveDisplayName(groupedCandidates);

                    foreach (var device in groupedCandidates)
                    {
                        Logger.Info($"Found Dareu candidate '{knownDevice.DisplayName}' with PID 0x{device.ProductID:X4} at '{device.DevicePath}'.");
                        Logger.Info($"Dareu HID limits: input={device.GetMaxInputReportLength()}, output={device.GetMaxOutputReportLength()}, feature={device.GetMaxFeatureReportLength()}.");
                    }

                    // Verified devices are not re-probed here; RefreshDevices polls them. This
                    // branch only makes sure the device appears once, with -1 as the percent.
                    if (knownDevice.IsVerified)
                    {
                        if (!knownDevice.UiReported)
                        {
                            context.UpsertDevice(
                                knownDevice.DisplayName,
                                knownDevice.DeviceId,
                                -1,
                                Resources.Speech_Disconnected,
                                DeviceSource.Dareu,
                                false,
                                false,
                                false,
                                false,
                                false,
                                null);
                            knownDevice.UiReported = true;
                        }

                        continue;
                    }

                    // On failure the entry stays unverified, so the next scan probes it again.
                    // UiReported keeps the disconnected placeholder from being pushed more than
                    // once.
                    if (!TryPollKnownDevice(groupedCandidates, knownDevice, ct, out var reading))
                    {
                        if (!knownDevice.UiReported)
                        {
                            context.UpsertDevice(
                                knownDevice.DisplayName,
                                knownDevice.DeviceId,
                                -1,
                                Resources.Speech_Disconnected,
                                DeviceSource.Dareu,
                                false,
                                false,
                                false,
                                false,
                                false,
                                null);
                            knownDevice.UiReported = true;
                        }

                        continue;
                    }

                    // Marking the entry verified moves it to the refresh path. Setting UiReported
                    // stops the placeholder branches from later overwriting this real reading.
                    knownDevice.IsVerified = true;
                    knownDevice.UiReported = true;
                    // IsCharging chooses the status text and is also passed as the ninth argument.
                    // Percent is whatever TryParseBatteryResponse extracted.
                    context.UpsertDevice(
                               knownDevice.DisplayName,
                               knownDevice.DeviceId,
                               reading.Percent,
                               reading.IsCharging ? Resources.Speech_Charging : Resources.Speech_Disconnected,
                               DeviceSource.Dareu,
                               false,
                               false,
                               false,
                               reading.IsCharging,
                               false,
                               null);
                    Logger.Info($"Dareu battery update for '{knownDevice.DisplayName}': {reading.Percent}%, charging={reading.IsCharging}.");
                }

                RemoveMissingDevices(seenLogicalDeviceIds);
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Error("Failed to poll Dareu HID protocol devices. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Polls only entries that are verified and currently grouped. Unverified entries receive
        /// NotifyBatteryLevel but are otherwise left for the scan path.
        /// </summary>
        private void RefreshDevices(IBatteryProviderContext context, IReadOnlyDictionary<string, Guid> aliases, int batteryRound, CancellationToken ct)
        {
            try
            {
                var devices = DeviceList.Local.GetHidDevices()
                    .Where(device => device.VendorID == VendorId)
                    .Where(device => DeviceScanner.IsUsbDevice(device))
                    .ToList();
                var groupedDevices = GroupDevices(devices, aliases);

                // Enumerating a ConcurrentDictionary does not throw if entries are added or
                // removed meanwhile; the loop may or may not see such changes.
                foreach (var entry in _knownDevices)
                {
                    ct.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    var knownDevice = entry.Value;
                    // Called for every known entry, including unverified ones and ones whose
                    // interfaces are gone, before any poll decides their state.
                    context.NotifyBatteryLevel(knownDevice.DeviceId, batteryRound);

                    if (knownDevice.IsVerified && groupedDevices.TryGetValue(entry.Key, out var groupedCandidates))
                    {
                        knownDevice.DisplayName = ResolveDisplayName(groupedCandidates);
                        // A failed poll publishes a flagged disconnected status but leaves
                        // IsVerified set, so the next refresh tries the device again.
                        if (!TryPollKnownDevice(groupedCandidates, knownDevice, ct, out var sleepingReading))
                        {
                            Logger.Info("Known Dareu candidate did not return a battery report during sleeping scan: " + knownDevice.DisplayName + " / " + knownDevice.DeviceId);
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                                context,
                                knownDevice.DisplayName,
                                knownDevice.DeviceId,
                                DeviceSource.Dareu,
                                Resources.Speech_Disconnected);
                        }
                        else
                        {
                            context.UpsertDevice(
                                knownDevice.DisplayName,
                                knownDevice.DeviceId,
                                sleepingReading.Percent,
                                sleepingReading.IsCharging ? Resources.Speech_Charging : Resources.Speech_Disconnected,
                                DeviceSource.Dareu,
                                false,
                                false,
                                false,
                                sleepingReading.IsCharging,
                                false,
                                null);
                        }
                    }
                }

                // Unlike the scan path, the seen set comes from the fresh grouping here. A device
                // notified above but no longer attached is removed in this same pass.
                RemoveMissingDevices(groupedDevices.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Error("Failed to scan sleeping Dareu HID devices. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Drops state and shelf entries for ids absent from the given set. TryRemove means only
        /// the call that actually removed an entry notifies the context.
        /// </summary>
        private void RemoveMissingDevices(IReadOnlySet<string> seenLogicalDeviceIds)
        {
            foreach (var entry in _knownDevices)
            {
                if (seenLogicalDeviceIds.Contains(entry.Key))
                {
                    continue;
                }

                if (_knownDevices.TryRemove(entry.Key, out var removedDevice))
                {
                    Logger.Info("Dareu device disappeared; removing it from the battery shelf and persisted metadata: " + removedDevice.DisplayName);
                    _context?.RemoveDevice(removedDevice.DeviceId);
                }
            }
        }

        /// <summary>
        /// Tries the paired interface probe first, then each single interface in score order,
        /// stopping at the first reading. On success it records which path answered.
        /// </summary>
        private static bool TryPollKnownDevice(
            IReadOnlyList<HidDevice> groupedCandidates,
            DeviceState knownDevice,
            CancellationToken ct,
            out BatteryReading reading)
        {
            reading = default;
            // Returns false immediately when the group lacks either a qualifying feature interface
            // or a qualifying input interface with A950ProductId.
            if (TryPollPairedA950(groupedCandidates, knownDevice, ct, out reading))
            {
                knownDevice.ProductId = A950ProductId;
                return true;
            }

            // Example ordering: a 64-byte-feature, 8-byte-input interface with PID 0x0042 and a
            // plain name scores 40+12+16+4=72. A feature-less sibling named with Receiver scores
            // 12+16-8=20, or 28 if it holds the preferred path.
            var preferredDevicePath = knownDevice.PreferredDevicePath;
            var orderedCandidates = groupedCandidates
                .OrderByDescending(device => ScoreDevice(device) + ScoreDevice(device, preferredDevicePath))
                .ThenBy(device => device.ProductID)
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

            foreach (var device in orderedCandidates)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                if (TryPollDevice(device, knownDevice, ct, out reading))
                {
                    // Saving the path as preferred gives this interface the 8-point bonus on the
                    // next ordering, so a working interface is tried first next time.
                    knownDevice.DevicePath = device.DevicePath ?? string.Empty;
                    knownDevice.PreferredDevicePath = knownDevice.DevicePath;
                    knownDevice.ProductId = (ushort)device.ProductID;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends the query as a feature report on one interface and reads the answer from another.
        /// Every feature × input combination is tried until one parses.
        /// </summary>
        private static bool TryPollPairedA950(
            IReadOnlyList<HidDevice> groupedCandidates,
            DeviceState knownDevice,
            CancellationToken ct,
            out BatteryReading reading)
        {
            reading = default;
            var featureCandidates = groupedCandidates
                .Where(IsA950FeatureInterface)
                .OrderByDescending(ScoreDevice)
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Input interfaces with the largest input reports come first, then those with higher
            // scores.
            var inputCandidates = groupedCandidates
                .Where(IsA950InputInterface)
                .OrderByDescending(device => device.GetMaxInputReportLength())
                .ThenByDescending(ScoreDevice)
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (featureCandidates.Count == 0 || inputCandidates.Count == 0)
            {
                return false;
            }

            foreach (var featureDevice in featureCandidates)
            {
                foreach (var inputDevice in inputCandidates)
                {
                    ct.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    if (TryPollA950Pair(featureDevice, inputDevice, knownDevice, ct, out reading))
                    {
                        // The stored path is the input interface's path, falling back to the
                        // feature interface's path and then to an empty string.
                        knownDevice.DevicePath = inputDevice.DevicePath ?? featureDevice.DevicePath ?? string.Empty;
                        knownDevice.PreferredDevicePath = knownDevice.DevicePath;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Opens one stream on the interface and walks the protocol candidates in order. Any
        /// exception other than PauseBlockedException becomes a false result.
        /// </summary>
        private static bool TryPollDevice(HidDevice device, DeviceState knownDevice, CancellationToken ct, out BatteryReading reading)
        {
            reading = default;
            // Eight hex characters of a random GUID tag every log line from this probe, so
            // interleaved probes can be told apart.
            var probeId = Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                // Written before the open so log lines and failures name this interface. After a
                // failed probe, it keeps the last path tried, unlike PreferredDevicePath.
                knownDevice.DevicePath = device.DevicePath ?? string.Empty;
                // The stream is opened before the capability check, so an open failure is handled
                // by the catch below; the using declaration closes it on every return.
                using var stream = device.Open();
                stream.ReadTimeout = ReadTimeoutMilliseconds;
                Logger.Info($"Dareu probe {probeId}: opened '{knownDevice.DisplayName}' with PID 0x{device.ProductID:X4} at '{knownDevice.DevicePath}'.");
                Logger.Info($"Dareu probe {probeId}: HID limits input={device.GetMaxInputReportLength()}, output={device.GetMaxOutputReportLength()}, feature={device.GetMaxFeatureReportLength()}.");

                if (!IsSupportedInterface(device))
                {
                    Logger.Info($"Dareu probe {probeId}: skipping interface without usable reports, PID 0x{device.ProductID:X4} at '{knownDevice.DevicePath}'.");
                    return false;
                }

                var productId = (ushort)device.ProductID;
                // The candidate list depends on the remembered protocol kind and the PID;
                // ReportProtocols decides its contents and order.
                var protocols = ReportProtocols.GetReportsForDevice(knownDevice.LastSuccessfulProtocolKind, productId);
                var lastProtocol = knownDevice.LastSuccessfulProtocolKind?.ToString() ?? "none";
                Logger.Info($"Dareu probe {probeId}: last protocol={lastProtocol}, candidates={DescribeSupportedProtocols(protocols)}.");

                for (var index = 0; index < protocols.Length; index++)
                {
                    var protocol = protocols[index];
                    // Used only in the log line; any preference is expressed through the order
                    // GetReportsForDevice returns.
                    var isPreferred = knownDevice.LastSuccessfulProtocolKind == protocol.Kind;
                    Logger.Info($"Dareu probe {probeId}: trying {protocol.Name} report 0x{protocol.ReportId:X2}, preferred={isPreferred}, attempt {index + 1}/{protocols.Length}.");
                    if (TryPollProtocol(device, stream, probeId, knownDevice, protocol, ct, out reading))
                    {
                        var protocolChanged = knownDevice.LastSuccessfulProtocolKind != protocol.Kind;
                        // Remembered so the next GetReportsForDevice call for this device receives
                        // this kind.
                        knownDevice.LastSuccessfulProtocolKind = protocol.Kind;
                        Logger.Info($"Dareu probe {probeId}: {protocol.Name} returned a battery report, protocolChanged={protocolChanged}.");
                        return true;
                    }
                }

                Logger.Warn($"Dareu probe {probeId}: no protocol answered at '{knownDevice.DevicePath}', candidates={DescribeSupportedProtocols(protocols)}.");
                return false;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn($"Dareu probe {probeId}: failed for PID 0x{device.ProductID:X4} at '{knownDevice.DevicePath}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Tries up to three transports in a fixed order: feature get, then feature set followed by
        /// an input read, then output write followed by an input read. Each one is skipped when the
        /// interface's report capacities are too small for the protocol.
        /// </summary>
        private static bool TryPollProtocol(
            HidDevice device,
            HidStream stream,
            string probeId,
            DeviceState knownDevice,
            ReportProtocols.ReportDescriptor2 protocol,
            CancellationToken ct,
            out BatteryReading reading)
        {
            reading = default;
            var maxFeatureReportLength = device.GetMaxFeatureReportLength();
            // Both feature transports require the device's maximum feature length to reach the
            // protocol's query length. The report is sized to the device maximum, not to the
            // query.
            if (maxFeatureReportLength >= protocol.QueryLength)
            {
                var featureReport = ReportProtocols.BuildOutputReport(protocol, maxFeatureReportLength);
                if (protocol.SupportsFeatureGet && TryFeatureExchange(device, stream, probeId, knownDevice, protocol, featureReport, ct, out reading))
                {
                    return true;
                }

                // This fallback sends the same feature buffer but reads the answer from the input
                // pipe, which needs input reports at least MinimumResponseLength long.
                if (protocol.SupportsFeatureSetRead &&
                    device.GetMaxInputReportLength() >= protocol.MinimumResponseLength &&
                    TryInputExchange(device, stream, probeId, knownDevice, protocol, "feature", featureReport, hidStream => hidStream.SetFeature(featureReport), ct, out reading))
                {
                    return true;
                }
            }

            var maxOutputReportLength = device.GetMaxOutputReportLength();
            if (protocol.SupportsOutputWrite &&
                maxOutputReportLength >= protocol.QueryLength &&
                device.GetMaxInputReportLength() >= protocol.MinimumResponseLength)
            {
                // Built with BuildQueryReport and sized to the device's maximum output length,
                // unlike the feature paths, which use BuildOutputReport.
                var outputReport = ReportProtocols.BuildQueryReport(protocol, maxOutputReportLength);
                if (TryInputExchange(device, stream, probeId, knownDevice, protocol, "output", outputReport, hidStream => hidStream.Write(outputReport), ct, out reading))
                {
                    return true;
                }
            }

            Logger.Info($"Dareu probe {probeId}: {protocol.Name} produced no battery report at '{knownDevice.DevicePath}'.");
            return false;
        }

        /// <summary>
        /// Sends the request once with SetFeature, then repeatedly fetches the feature report until
        /// a parse succeeds or the time budget runs out.
        /// </summary>
        private static bool TryFeatureExchange(
            HidDevice device,
            HidStream stream,
            string probeId,
            DeviceState knownDevice,
            ReportProtocols.ReportDescriptor2 protocol,
            byte[] request,
            CancellationToken ct,
            out BatteryReading reading)
        {
            reading = default;
            try
            {
                Logger.Info($"Dareu probe {probeId}: sending {protocol.Name} report 0x{protocol.ReportId:X2} as feature, {request.Length} bytes: {FormatBytes(request)}");
                stream.SetFeature(request);
                var stopwatch = Stopwatch.StartNew();
                var attempt = 0;
                while (stopwatch.ElapsedMilliseconds < ResponseTimeoutMilliseconds)
                {
                    ct.ThrowIfCancellationRequested();
                    attempt++;
                    // A new buffer is built on each attempt, so bytes from a rejected response are
                    // never parsed twice.
                    var response = ReportProtocols.BuildPaddedReport(protocol, device.GetMaxFeatureReportLength());
                    stream.GetFeature(response);
                    Logger.Info($"Dareu probe {probeId}: received {protocol.Name} report 0x{protocol.ReportId:X2} attempt {attempt}, {response.Length} bytes: {FormatBytes(response)}");

                    if (TryParseResponse(response, protocol, out reading, out var responseOffset, out var reason))
                    {
                        Logger.Info($"Dareu probe {probeId}: parsed {protocol.Name} report 0x{protocol.ReportId:X2} attempt {attempt} at offset {responseOffset}: {reading.Percent}%, charging={reading.IsCharging} at '{knownDevice.DevicePath}'.");
                        return true;
                    }

                    Logger.Warn($"Dareu probe {probeId}: rejected {protocol.Name} report 0x{protocol.ReportId:X2} attempt {attempt}: {reason}");
                    // The sleep is skipped once the budget is spent, so there is no trailing delay
                    // after the last attempt.
                    if (stopwatch.ElapsedMilliseconds < ResponseTimeoutMilliseconds)
                    {
                        Thread.Sleep(RetryDelayMilliseconds);
                    }
                }

                Logger.Warn($"Dareu probe {probeId}: {protocol.Name} report 0x{protocol.ReportId:X2} gave no battery report within {ResponseTimeoutMilliseconds} ms at '{knownDevice.DevicePath}'.");
                return false;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn($"Dareu probe {probeId}: {protocol.Name} report 0x{protocol.ReportId:X2} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// One read loop serves both feature-set and output-write requests. sendRequest performs
        /// the send and mode only labels the log lines.
        /// </summary>
        private static bool TryInputExchange(
            HidDevice device,
            HidStream stream,
            string probeId,
            DeviceState knownDevice,
            ReportProtocols.ReportDescriptor2 protocol,
            string mode,
            byte[] request,
            Action<HidStream> sendRequest,
            CancellationToken ct,
            out BatteryReading reading)
        {
            reading = default;
            try
            {
                Logger.Info($"Dareu probe {probeId}: sending {protocol.Name} report 0x{protocol.ReportId:X2} via {mode}, {request.Length} bytes: {FormatBytes(request)}");
                sendRequest(stream);
                // The buffer is at least the protocol's query length, even when the interface
                // reports a smaller input length.
                var readLength = Math.Max(device.GetMaxInputReportLength(), protocol.QueryLength);
                var stopwatch = Stopwatch.StartNew();
                var attempt = 0;
                while (stopwatch.ElapsedMilliseconds < ResponseTimeoutMilliseconds)
                {
                    ct.ThrowIfCancellationRequested();
                    attempt++;
                    var buffer = new byte[readLength];
                    try
                    {
                        var bytesRead = stream.Read(buffer, 0, buffer.Length);
                        // A zero-length read continues straight away without the retry sleep; the
                        // stopwatch condition still bounds the loop.
                        if (bytesRead <= 0)
                        {
                            Logger.Warn($"Dareu probe {probeId}: empty read for {protocol.Name} report 0x{protocol.ReportId:X2} via {mode}, attempt {attempt}, bytes={bytesRead} at '{knownDevice.DevicePath}'.");
                            continue;
                        }

                        // Trimmed to the bytes actually read, so the parser sees no trailing zeros
                        // from the rest of the buffer.
                        var response = buffer.Take(bytesRead).ToArray();
                        Logger.Info($"Dareu probe {probeId}: received {protocol.Name} report 0x{protocol.ReportId:X2} via {mode}, attempt {attempt}, {bytesRead} bytes: {FormatBytes(response)}");

                        if (TryParseResponse(response, protocol, out reading, out var responseOffset, out var reason))
                        {
                            Logger.Info($"Dareu probe {probeId}: parsed {protocol.Name} report 0x{protocol.ReportId:X2} via {mode}, attempt {attempt} at offset {responseOffset}: {reading.Percent}%, charging={reading.IsCharging} at '{knownDevice.DevicePath}'.");
                            return true;
                        }

                        Logger.Warn($"Dareu probe {probeId}: rejected {protocol.Name} report 0x{protocol.ReportId:X2} via {mode}, attempt {attempt}: {reason}");
                    }
                    catch (TimeoutException)
                    {
                        Logger.Info($"Dareu probe {probeId}: read timed out for {protocol.Name} report 0x{protocol.ReportId:X2} via {mode}, attempt {attempt} after {ReadTimeoutMilliseconds} ms at '{knownDevice.DevicePath}'.");
                    }

                    if (stopwatch.ElapsedMilliseconds < ResponseTimeoutMilliseconds)
                    {
                        Thread.Sleep(RetryDelayMilliseconds);
                    }
                }

                Logger.Warn($"Dareu probe {probeId}: {protocol.Name} report 0x{protocol.ReportId:X2} via {mode} gave no battery report within {ResponseTimeoutMilliseconds} ms at '{knownDevice.DevicePath}'.");
                return false;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn($"Dareu probe {probeId}: {protocol.Name} report 0x{protocol.ReportId:X2} via {mode} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Uses the fixed A950Report08 descriptor and opens both streams at once. Only the input
        /// stream gets the read timeout, because only it is read.
        /// </summary>
        private static bool TryPollA950Pair(
            HidDevice featureDevice,
            HidDevice inputDevice,
            DeviceState knownDevice,
            CancellationToken ct,
            out BatteryReading reading)
        {
            reading = default;
            var probeId = Guid.NewGuid().ToString("N").Substring(0, 8);
            var protocol = ReportProtocols.A950Report08;
            var featurePath = featureDevice.DevicePath ?? string.Empty;
            var inputPath = inputDevice.DevicePath ?? string.Empty;
            try
            {
                Logger.Info($"Dareu probe {probeId}: pairing feature interface '{featurePath}' with input interface '{inputPath}'.");
                Logger.Info($"Dareu probe {probeId}: feature interface limits input={featureDevice.GetMaxInputReportLength()}, output={featureDevice.GetMaxOutputReportLength()}, feature={featureDevice.GetMaxFeatureReportLength()}.");
                Logger.Info($"Dareu probe {probeId}: input interface limits input={inputDevice.GetMaxInputReportLength()}, output={inputDevice.GetMaxOutputReportLength()}, feature={inputDevice.GetMaxFeatureReportLength()}.");

                using var featureStream = featureDevice.Open();
                using var inputStream = inputDevice.Open();
                inputStream.ReadTimeout = ReadTimeoutMilliseconds;
                // The request is sized by the feature interface's maximum feature length. The read
                // buffer below is sized by the input interface.
                var request = ReportProtocols.BuildOutputReport(protocol, featureDevice.GetMaxFeatureReportLength());
                Logger.Info($"Dareu probe {probeId}: sending {protocol.Name} report 0x{protocol.ReportId:X2} to the feature interface, {request.Length} bytes: {FormatBytes(request)}");
                featureStream.SetFeature(request);

                // Here the floor is MinimumResponseLength, whereas TryInputExchange uses
                // QueryLength.
                var readLength = Math.Max(inputDevice.GetMaxInputReportLength(), protocol.MinimumResponseLength);
                var stopwatch = Stopwatch.StartNew();
                var attempt = 0;
                while (stopwatch.ElapsedMilliseconds < ResponseTimeoutMilliseconds)
                {
                    ct.ThrowIfCancellationRequested();
                    attempt++;
                    var buffer = new byte[readLength];
                    try
                    {
                        var bytesRead = inputStream.Read(buffer, 0, buffer.Length);
                        if (bytesRead <= 0)
                        {
                            Logger.Warn($"Dareu probe {probeId}: empty read for {protocol.Name} on the paired input, attempt {attempt}, bytes={bytesRead} at '{inputPath}'.");
                            continue;
                        }

                        var response = buffer.Take(bytesRead).ToArray();
                        Logger.Info($"Dareu probe {probeId}: received {protocol.Name} on the paired input, attempt {attempt}, {bytesRead} bytes: {FormatBytes(response)}");

                        if (TryParseResponse(response, protocol, out reading, out var responseOffset, out var reason))
                        {
                            Logger.Info($"Dareu probe {probeId}: parsed {protocol.Name} on the paired input, attempt {attempt} at offset {responseOffset}: {reading.Percent}%, charging={reading.IsCharging}, feature '{featurePath}', input '{inputPath}'.");
                            // Recording the fixed kind means a later single-interface probe passes
                            // it to GetReportsForDevice as the last successful protocol.
                            knownDevice.LastSuccessfulProtocolKind = protocol.Kind;
                            return true;
                        }

                        Logger.Warn($"Dareu probe {probeId}: rejected {protocol.Name} on the paired input, attempt {attempt}: {reason}");
                    }
                    catch (TimeoutException)
                    {
                        Logger.Info($"Dareu probe {probeId}: read timed out for {protocol.Name} on the paired input, attempt {attempt} after {ReadTimeoutMilliseconds} ms at '{inputPath}'.");
                    }

                    if (stopwatch.ElapsedMilliseconds < ResponseTimeoutMilliseconds)
                    {
                        Thread.Sleep(RetryDelayMilliseconds);
                    }
                }

                Logger.Warn($"Dareu probe {probeId}: {protocol.Name} on the paired input gave no battery report within {ResponseTimeoutMilliseconds} ms, feature '{featurePath}', input '{inputPath}'.");
                return false;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn($"Dareu probe {probeId}: paired probe failed for feature '{featurePath}' and input '{inputPath}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Adapts the ReportProtocols parse result to this class's BatteryReading. The offset and
        /// rejection reason pass straight through for logging, and reading stays default on
        /// failure.
        /// </summary>
        private static bool TryParseResponse(
            byte[] response,
            ReportProtocols.ReportDescriptor2 protocol,
            out BatteryReading reading,
            out int responseOffset,
            out string reason)
        {
            reading = default;
            if (ReportProtocols.TryParseBatteryResponse(response, protocol, out var parsed, out responseOffset, out reason))
            {
                reading = new BatteryReading(parsed.Percent, parsed.IsCharging);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts an interface that can carry a full-size feature query, a smaller feature query
        /// for A950ProductId, or a full-size output query with enough input room for a response.
        /// </summary>
        private static bool IsSupportedInterface(HidDevice device)
        {
            return device.GetMaxFeatureReportLength() >= QueryLength ||
                   IsA950FeatureInterface(device) ||
                   (device.GetMaxOutputReportLength() >= QueryLength && device.GetMaxInputReportLength() >= MinimumInputReportLength);
        }

        private static bool IsA950FeatureInterface(HidDevice device)
        {
            return (ushort)device.ProductID == A950ProductId && device.GetMaxFeatureReportLength() >= A950QueryLength;
        }

        private static bool IsA950InputInterface(HidDevice device)
        {
            return (ushort)device.ProductID == A950ProductId && device.GetMaxInputReportLength() >= MinimumInputReportLength;
        }

        /// <summary>
        /// Ranks interfaces for grouping and probe order. The result ranges from -20 (no
        /// capacities, unlisted PID, dongle name, dongle path with filter) to 74 (full feature,
        /// input, priority 18, plain name).
        /// </summary>
        private static int ScoreDevice(HidDevice device)
        {
            var score = 0;
            var maxFeatureReportLength = device.GetMaxFeatureReportLength();
            var devicePath = device.DevicePath ?? string.Empty;
            var productName = GetNormalizedProductName(device);

            // The else-if means the feature bonus of 40 is counted once, whether the full
            // threshold or the smaller A950ProductId threshold is met.
            if (maxFeatureReportLength >= QueryLength)
            {
                score += 40;
            }
            else if ((ushort)device.ProductID == A950ProductId && maxFeatureReportLength >= A950QueryLength)
            {
                score += 40;
            }

            if (device.GetMaxInputReportLength() >= MinimumInputReportLength)
            {
                score += 12;
            }

            if (TryGetSupportedProduct((ushort)device.ProductID, out var product))
            {
                score += product.ProbePriority;
            }

            // Names that are empty or "Unknown" are normalized to empty and leave the score
            // unchanged; only a real name earns +4 or -8.
            if (!string.IsNullOrWhiteSpace(productName))
            {
                if (productName.IndexOf("Dongle", StringComparison.OrdinalIgnoreCase) < 0 &&
                    productName.IndexOf("Receiver", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    score += 4;
                }
                else
                {
                    score -= 8;
                }
            }

            // Checked separately from the name, so an interface named and routed as a dongle or
            // receiver loses 16 points in total.
            if (devicePath.IndexOf("Dongle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                devicePath.IndexOf("Receiver", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 8;
            }

            if (devicePath.IndexOf("filter", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 4;
            }

            return score;
        }

        /// <summary>
        /// Adds 8 only when the path equals the stored preferred path, ignoring case. An empty
        /// preference gives no bonus to any interface.
        /// </summary>
        private static int ScoreDevice(HidDevice device, string? preferredDevicePath)
        {
            if (string.IsNullOrWhiteSpace(preferredDevicePath) ||
                !string.Equals(device.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            return 8;
        }

        /// <summary>
        /// Both the grouping and the resulting dictionary ignore case in keys. Each group's list is
        /// pre-sorted by score, PID and path, which ResolveDisplayName's first-match passes rely
        /// on.
        /// </summary>
        private static Dictionary<string, List<HidDevice>> GroupDevices(IEnumerable<HidDevice> devices, IReadOnlyDictionary<string, Guid> aliases)
        {
            return devices
                .GroupBy(device => ResolveLogicalDeviceId(device, aliases), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group
                        .OrderByDescending(ScoreDevice)
                        .ThenBy(device => device.ProductID)
                        .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every interface whose PID ReportProtocols.IsKnownProduct accepts maps to one fixed id,
        /// so several such devices attached together share a single entry. Other interfaces get a
        /// key combined from the scanner's per-device key.
        /// </summary>
        private static string ResolveLogicalDeviceId(HidDevice device, IReadOnlyDictionary<string, Guid> aliases)
        {
            if (ReportProtocols.IsKnownProduct(device.ProductID))
            {
                return BatteryTextFormatter.FormatDeviceStatus("dareu-a950", VendorId, A950StableProductId);
            }

            return DeviceScanner.CombineKey("dareu", DeviceScanner.ResolveDeviceKey(device, aliases));
        }

        private static bool TryGetSupportedProduct(ushort productId, out KnownDevice product)
        {
            return SupportedProducts.TryGetValue(productId, out product);
        }

        /// <summary>
        /// Takes the first listed product's name, then the first name without Dongle or Receiver,
        /// then any name, then the same default DeviceState starts with. Example: a group holding
        /// an unlisted "Foo Receiver" and a listed PID returns the listed name.
        /// </summary>
        private static string ResolveDisplayName(IEnumerable<HidDevice> candidates)
        {
            foreach (var candidate in candidates)
            {
                if (TryGetSupportedProduct((ushort)candidate.ProductID, out var product))
                {
                    return product.DisplayName;
                }
            }

            foreach (var candidate in candidates)
            {
                var productName = GetNormalizedProductName(candidate);
                if (!string.IsNullOrWhiteSpace(productName) &&
                    productName.IndexOf("Dongle", StringComparison.OrdinalIgnoreCase) < 0 &&
                    productName.IndexOf("Receiver", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return productName;
                }
            }

            foreach (var candidate in candidates)
            {
                var productName = GetNormalizedProductName(candidate);
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    return productName;
                }
            }

            return "Dareu";
        }

        /// <summary>
        /// Treats a null, blank or "Unknown" product string as empty, so callers need only one
        /// emptiness check.
        /// </summary>
        private static string GetNormalizedProductName(HidDevice device)
        {
            var productName = device.GetProductName();
            if (!string.IsNullOrWhiteSpace(productName) &&
                !string.Equals(productName, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                return productName;
            }

            return string.Empty;
        }

        private static string DescribeSupportedProtocols(IEnumerable<ReportProtocols.ReportDescriptor2> protocols)
        {
            return string.Join(",", protocols.Select(protocol => protocol.Name));
        }

        /// <summary>
        /// Renders bytes as space-separated hex pairs for logs, for example {0x08, 0xA0} becomes
        /// "08 A0".
        /// </summary>
        private static string FormatBytes(IEnumerable<byte> data)
        {
            return BitConverter.ToString(data.ToArray()).Replace('-', ' ');
        }

        /// <summary>
        /// Mutable state for one logical device, shared by the scan and refresh paths. It has no
        /// locking of its own.
        /// </summary>
        private sealed class DeviceState
        {
            public DeviceState(string deviceId)
            {
                DeviceId = deviceId;
            }

            public string DeviceId { get; }

            /// <summary>
            /// Updated on every probe attempt, whether or not the attempt succeeds.
            /// </summary>
            public string DevicePath { get; set; } = string.Empty;

            /// <summary>
            /// Changes only after a successful poll, so the 8-point ordering bonus follows the last
            /// interface that answered.
            /// </summary>
            public string PreferredDevicePath { get; set; } = string.Empty;

            public string DisplayName { get; set; } = "Dareu";

            public ushort ProductId { get; set; }

            /// <summary>
            /// Set only after a successful scan probe. It moves the device from probing in
            /// ScanDevices to polling in RefreshDevices and is never cleared.
            /// </summary>
            public bool IsVerified { get; set; }

            /// <summary>
            /// Prevents repeated placeholder upserts. It is set either by the first placeholder or
            /// by the first real reading.
            /// </summary>
            public bool UiReported { get; set; }

            /// <summary>
            /// Null until some protocol first succeeds; GetReportsForDevice receives this value
            /// directly.
            /// </summary>
            public ProtocolKind? LastSuccessfulProtocolKind { get; set; }
        }

        private readonly record struct BatteryReading(int Percent, bool IsCharging);

        private readonly record struct KnownDevice(string DisplayName, int ProbePriority);
    }
}
