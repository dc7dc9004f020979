/*
 * Finds vendor 0x054C devices that report a battery level and keeps their levels published to an
 * IBatteryProviderContext over three routes: HID interfaces probed with HidSharp, USB records
 * queried over serial ports, and WinRT HID interfaces that are opened, listened to or polled.
 * StartScanAsync finds and verifies devices, first on a worker thread for the blocking HidSharp
 * and serial work and then through WinRT enumeration. ReportValueAsync refreshes verified devices
 * and polls live WinRT subscriptions. State lives in concurrent dictionaries keyed
 * case-insensitively, and each pass prunes entries for devices that disappeared. WinRT
 * input-report events and polling both go through ShouldPublishReport, which holds back repeated
 * unchanged values per device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BatteryProtocol;
using Core;
using DeviceProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Microsoft.Win32.SafeHandles;
using Plugins;
using UsbCapture;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Foundation;
using Windows.Storage;
using BatteryProtocol2 = BatteryProtocol.BatteryProtocol2;
using UsbDeviceRecord = BatteryProtocol.PingSerialPortScanner;

namespace HidBatteryProviders
{
    /// <summary>
    /// Dispose releases every WinRT listener and then the enumeration gate, so a WinRT enumeration
    /// started after disposal fails on the disposed SemaphoreSlim.
    /// </summary>
    public sealed class HidBatteryProvider5 : IBatteryProvider, IDisposable
    {
        /// <summary>
        /// Devices found by the HidSharp and serial passes, keyed by HID family key or USB
        /// DeviceId. IsVerified on an entry decides whether refreshes query it, and entries whose
        /// key is missing from a finished pass are removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceState> _trackedDevices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Allows one WinRT enumeration at a time, so an overlapping scan waits and then finds
        /// interfaces already present in _winRtSubscriptions instead of opening them again.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Live WinRT connections keyed by interface id rather than canonical id, because one
        /// physical device can expose several interfaces; both the poller and the input-report
        /// handler read it.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceConnection> _winRtSubscriptions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Latest DeviceInformation per canonical id, used by ResolveDisplayName when a reading is
        /// published.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceInformation> _winRtDevices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per canonical id publish history for ShouldPublishReport, removed together with the
        /// device in PruneRemovedDevices.
        /// </summary>
        private readonly ConcurrentDictionary<string, PublishState> _reportStates = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by both public entry points; HandleInputReport reads it and drops events that arrive
        /// before the first call.
        /// </summary>
        private IBatteryProviderContext? _context;
        /// <summary>
        /// Rate passed to NotifyBatteryLevel from HandleInputReport; it stays 0, and those
        /// notifications are skipped, until PollConnectedBatteriesAsync has run once.
        /// </summary>
        private int _pollingHz;
        public string Name => "Generic input battery";
        /// <summary>
        /// Together with HeartbeatRepublishMs this sets how often ShouldPublishReport lets an
        /// unchanged reading through.
        /// </summary>
        private const int ReportDebounceMs = 1000;
        private const int HeartbeatRepublishMs = 30000;
        /// <summary>
        /// Used as the status-byte index for a multi-battery USB report with ID 1 in
        /// TryParseReportBytes.
        /// </summary>
        private const int FeatureReportLength = 53;
        /// <summary>
        /// Used as the status-byte index for a multi-battery Bluetooth report with ID 0x31.
        /// </summary>
        private const int InputReportLength = 54;
        /// <summary>
        /// Used as the status-byte index for a report whose first byte is 0x11.
        /// </summary>
        private const int MlInputReport17Length = 33;
        /// <summary>
        /// GetTransportKind treats an interface id that contains this string as Bluetooth and every
        /// other id as USB.
        /// </summary>
        private const string GamepadDeviceInterfaceGuid = "{00001124-0000-1000-8000-00805f9b34fb}";
        private const int ValveInputReport0Length = 78;
        private const int ValveInputReport3Length = 74;
        private const int ValveInputReport1ExtendedLength = 78;
        private const int ValveInputReport1ExtendedPayloadLength = 74;
        private const byte ValveMlFeatureReportId = 0x11;
        private const byte ValveGamepadInputReportId = 0x02;
        /// <summary>
        /// Constant that UpdateCrc XORs into the register whenever the bit shifted out is 1.
        /// </summary>
        private const uint Crc32Polynomial = 0xEDB88320u;

        /// <summary>
        /// Fetches the path-to-GUID map once and passes it to RunScan, which runs on the thread
        /// pool because HidSharp probes and serial queries block for seconds. WinRT enumeration
        /// starts only after that pass has finished. A PauseBlockedException from RunScan surfaces
        /// through the awaited task and skips the WinRT step.
        /// </summary>
        public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken ct)
        {
            _context = context;
            var guidByPath = await DeviceScanner.ScanGuidsAsync(ct).ConfigureAwait(false);
            await Task.Run(() => RunScan(guidByPath, context, ct), ct).ConfigureAwait(false);
            await EnumerateWinRtDevicesAsync(context, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes HidSharp and serial devices first, then reads the WinRT subscriptions; both
        /// steps pass pollingHz to NotifyBatteryLevel. Devices that StartScanAsync never verified
        /// or subscribed are not queried here, so a scan has to run before refreshes produce
        /// readings.
        /// </summary>
        public async Task ReportValueAsync(IBatteryProviderContext context, int pollingHz, CancellationToken ct)
        {
            _context = context;
            var guidByPath = await DeviceScanner.ScanGuidsAsync(ct).ConfigureAwait(false);
            await Task.Run(() => RunRefresh(guidByPath, context, pollingHz, ct), ct).ConfigureAwait(false);
            await PollConnectedBatteriesAsync(context, pollingHz, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Verifies and publishes every candidate, HID families first and USB serial records
        /// second, and registers each one with the context on every pass. Already verified devices
        /// are not probed again; a device that fails its probe stays unverified and is retried on
        /// the next scan. Pruning runs only after both loops complete, so an exception partway
        /// through never removes devices. Every exception except PauseBlockedException,
        /// OperationCanceledException from the token included, is logged and swallowed.
        /// </summary>
        private void RunScan(Dictionary<string, Guid> guidByPath, IBatteryProviderContext context, CancellationToken ct)
        {
            try
            {
                var candidateFamilies = GroupHidCandidates(guidByPath);
                var usbDevices = UsbDeviceEnumerator.GetDevices();
                Logger.Debug($"HID scan for vendor {0x054C:X4}: {candidateFamilies.Count} HID families, {usbDevices.Count} USB devices");
                // Both key kinds go into one set so that PruneTrackedDevices keeps HID families
                // and USB records alike.
                var discoveredIds = new HashSet<string>(candidateFamilies.Keys, StringComparer.OrdinalIgnoreCase);
                discoveredIds.UnionWith(usbDevices.Select(device => device.DeviceId));
                foreach (var candidate in candidateFamilies)
                {
                    ct.ThrowIfCancellationRequested();
                    // A PauseBlockedException thrown here passes the catch filter below and ends
                    // the whole scan.
                    PauseGate.ThrowIfDisallowed();
                    var canonicalId = candidate.Key;
                    var candidates = candidate.Value;
                    // GroupHidCandidates creates a family only when it adds a device, and this
                    // check keeps candidates[0] below from throwing on an empty list.
                    if (candidates.Count == 0)
                    {
                        continue;
                    }

                    // GetOrAdd keeps IsVerified and PreferredDevicePath from earlier scans; a new
                    // entry starts unverified.
                    var tracked = _trackedDevices.GetOrAdd(canonicalId, _ => new DeviceState(canonicalId));
                    tracked.ProtocolKind = ProtocolKind2.Hid;
                    tracked.DisplayName = GetDisplayName(candidates);
                    var firstCandidate = candidates[0];
                    // The registration takes the physical key and the IDs from the first
                    // candidate, which GroupHidCandidates sorted to the highest score.
                    context.RegisterDevice(new DeviceRegistration
                    {
                        PluginId = BatteryPlugin5.Descriptor.Id,
                        Source = DeviceSource.Sony,
                        PhysicalKey = DeviceScanner.ResolveDeviceKey(firstCandidate, guidByPath),
                        VendorId = (ushort)firstCandidate.VendorID,
                        ProductId = (ushort)firstCandidate.ProductID,
                        RoleKey = "Card_DirectBattery",
                        ModelKey = tracked.DisplayName,
                        CandidateDeviceId = tracked.DeviceId,
                        CandidateDisplayName = tracked.DisplayName,
                        MatchType = MatchKind.Weak
                    });
                    foreach (var candidateDevice in candidates)
                    {
                        Logger.Debug($" {tracked.DisplayName} - {candidateDevice.ProductID:X4} - {candidateDevice.DevicePath}");
                        Logger.Debug($"  Input={candidateDevice.GetMaxInputReportLength()} Output={candidateDevice.GetMaxOutputReportLength()} Feature={candidateDevice.GetMaxFeatureReportLength()}");
                    }

                    // Scans do not probe a verified family again. It gets a -1 placeholder once if
                    // the UI has not seen it, and RunRefresh supplies its live values.
                    if (tracked.IsVerified)
                    {
                        if (!tracked.UiReported)
                        {
                            context.UpsertDevice(tracked.DisplayName, tracked.DeviceId, -1, "Normal", DeviceSource.Sony, false, false, false, false, false, null);
                            tracked.UiReported = true;
                        }

                        continue;
                    }

                    // Candidates are tried in order until one answers, and each silent one can use
                    // up to about 3 seconds of read time.
                    if (!TryVerifyCandidates(candidates, tracked, ct, out var probe))
                    {
                        Logger.Debug($"Direct battery candidates did not reply, skipping: {tracked.DisplayName} ({tracked.DeviceId})");
                        continue;
                    }

                    tracked.IsVerified = true;
                    tracked.UiReported = true;

                    // Multi-battery replies carry separate left, right and case levels and go
                    // through ApplyBatteryReport; other replies publish one percent and a charging
                    // status.
                    if (probe.HasMultiBatteryDetail)
                    {
                        context.ApplyBatteryReport(tracked.DisplayName, tracked.DeviceId, DeviceSource.Sony,
                            probe.LeftBattery, probe.RightBattery, probe.CaseBattery,
                            "Normal", false);
                    }
                    else
                    {
                        context.UpsertDevice(tracked.DisplayName, tracked.DeviceId, probe.Percent,
                            probe.IsCharging ? "Charging" : "Normal",
                            DeviceSource.Sony, false, false, false, probe.IsCharging, false, null);
                    }
                    var logMessage = probe.HasMultiBatteryDetail
                        ? $"Battery candidates complete: {tracked.DisplayName} - L {probe.LeftBattery}% / R {probe.RightBattery}% / Case {probe.CaseBattery}%"
                        : $"Battery candidates complete: {tracked.DisplayName} - {probe.Percent}% Charging={probe.IsCharging}";
                    Logger.Debug(logMessage);
                }

                foreach (var usbDevice in usbDevices)
                {
                    ct.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    // The USB DeviceId is the tracking key here, and ProductId is fixed to 0x0E53,
                    // the product that GroupHidCandidates leaves to this serial path.
                    var current = _trackedDevices.GetOrAdd(usbDevice.DeviceId, _ => new DeviceState(usbDevice.DeviceId));
                    current.ProtocolKind = ProtocolKind2.Pnp;
                    current.ProductId = 0x0E53;
                    current.DisplayName = GetDisplayName(usbDevice, null);
                    context.RegisterDevice(new DeviceRegistration
                    {
                        PluginId = BatteryPlugin5.Descriptor.Id,
                        Source = DeviceSource.Sony,
                        PhysicalKey = usbDevice.PhysicalKey,
                        VendorId = 0x054C,
                        ProductId = 0x0E53,
                        RoleKey = "Card_DirectBattery",
                        ModelKey = current.DisplayName,
                        CandidateDeviceId = current.DeviceId,
                        CandidateDisplayName = current.DisplayName,
                        MatchType = MatchKind.Weak
                    });
                    Logger.Debug($"USB battery candidate {current.DisplayName}: VID {0x054C:X4} PID {(ushort)0x0E53:X4}, bus {usbDevice.BusNumber}, address {usbDevice.DeviceAddress}, port {usbDevice.PortPath}, key {usbDevice.PhysicalKey}");

                    // Verified records follow the same rule as HID families: scans give them only
                    // a one-time placeholder.
                    if (current.IsVerified)
                    {
                        if (!current.UiReported)
                        {
                            context.UpsertDevice(current.DisplayName, current.DeviceId, -1, "Normal", DeviceSource.Sony, false, false, false, false, false, null);
                            current.UiReported = true;
                        }

                        continue;
                    }

                    // result separates serial ports that could not be reached (PairFailed) from a
                    // reply that did not parse (ReadFailed), and only the log message depends on
                    // it.
                    if (!TryQueryUsbDevice(usbDevice, current, ct, out var reading, out var result, out var reason))
                    {
                        if (result == ConnectResult.PairFailed)
                        {
                            Logger.Debug($"USB battery candidate could not be reached over its serial ports: {current.DisplayName} ({current.DeviceId}): {reason}");
                        }
                        else
                        {
                            Logger.Debug($"USB battery candidate reply not recognized: {current.DisplayName} ({current.DeviceId}): {reason}");
                        }

                        continue;
                    }

                    current.IsVerified = true;
                    current.UiReported = true;
                    PublishReading(context, current, reading);
                    Logger.Debug($"USB battery candidate complete: {current.DisplayName} - {reading.Percent}% Charging={reading.IsCharging}");
                }

                // Runs after both loops. Any key absent from discoveredIds is dropped from
                // tracking and removed from the context.
                PruneTrackedDevices(discoveredIds);
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Error($"HID battery scan failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Queries only verified devices again, with the same HID and serial probes as the scan. It
        /// publishes the new reading, or a flagged update through BatteryStatusPublisher when the
        /// probe fails. A verified device missing from this enumeration is skipped in the loop and
        /// then removed by the prune at the end. HID refreshes publish a single percent and
        /// charging flag through UpsertDevice.
        /// </summary>
        private void RunRefresh(Dictionary<string, Guid> guidByPath, IBatteryProviderContext context, int pollingHz, CancellationToken ct)
        {
            try
            {
                var candidateFamilies = GroupHidCandidates(guidByPath);
                // USB records are reduced to one per DeviceId (the first wins), because
                // ToDictionary throws on duplicate keys.
                var usbDevices = UsbDeviceEnumerator.GetDevices()
                    .GroupBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                var currentKeys = new HashSet<string>(candidateFamilies.Keys, StringComparer.OrdinalIgnoreCase);
                currentKeys.UnionWith(usbDevices.Keys);

                foreach (var entry in _trackedDevices)
                {
                    ct.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    var tracked = entry.Value;
                    if (!tracked.IsVerified)
                    {
                        continue;
                    }

                    // Called for every verified device before its query, whether or not the query
                    // then succeeds.
                    context.NotifyBatteryLevel(tracked.DeviceId, pollingHz);
                    // Serial-route devices are matched to this pass's USB records by DeviceId; a
                    // record that has vanished is skipped here and pruned below.
                    if (tracked.ProtocolKind == ProtocolKind2.Pnp)
                    {
                        if (!usbDevices.TryGetValue(entry.Key, out var usbDevice))
                        {
                            continue;
                        }

                        tracked.DisplayName = GetDisplayName(usbDevice, null);
                        if (!TryQueryUsbDevice(usbDevice, tracked, ct, out var reading, out var result, out var reason))
                        {
                            Logger.Debug($"USB battery refresh failed: {tracked.DisplayName} ({tracked.DeviceId}), result {result}: {reason}");
                            // A failed probe still publishes something for the device: a flagged
                            // update with Normal status, instead of leaving the old reading
                            // unmarked.
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, tracked.DisplayName, tracked.DeviceId, DeviceSource.Sony, "Normal");
                        }
                        else
                        {
                            PublishReading(context, tracked, reading);
                        }
                    }
                    else if (candidateFamilies.TryGetValue(entry.Key, out var candidates) && candidates.Count != 0)
                    {
                        // Reached only while the family key is still enumerated with at least one
                        // interface; the name is worked out again from the current interfaces.
                        tracked.DisplayName = GetDisplayName(candidates);
                        // PreferredDevicePath from the last success puts that interface first, so
                        // a device whose interfaces are unchanged answers on the first try.
                        if (!TryVerifyCandidates(candidates, tracked, ct, out var probe))
                        {
                            Logger.Debug($"HID battery refresh got no reply: {tracked.DisplayName} ({tracked.DeviceId})");
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, tracked.DisplayName, tracked.DeviceId, DeviceSource.Sony, "Normal");
                        }
                        else
                        {
                            context.UpsertDevice(tracked.DisplayName, tracked.DeviceId, probe.Percent, probe.IsCharging ? "Charging" : "Normal", DeviceSource.Sony, false, false, false, probe.IsCharging, false, null);
                        }
                    }
                }

                PruneTrackedDevices(currentKeys);
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Error($"HID battery refresh failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Removes every tracked device whose key is missing from currentKeys and, when a context
        /// is set, tells it to drop the device. TryRemove succeeds only for the caller that
        /// actually removed the key, so RemoveDevice runs once per removal. ConcurrentDictionary
        /// allows removal while it is being enumerated.
        /// </summary>
        private void PruneTrackedDevices(IReadOnlySet<string> currentKeys)
        {
            foreach (var tracked in _trackedDevices)
            {
                if (!currentKeys.Contains(tracked.Key) && _trackedDevices.TryRemove(tracked.Key, out var current))
                {
                    Logger.Debug("Removed HID battery candidate: " + current.DisplayName);
                    _context?.RemoveDevice(current.DeviceId);
                }
            }
        }

        /// <summary>
        /// Collects vendor 0x054C HidSharp interfaces attached over USB. It leaves out products
        /// that BatteryProtocol2.IsKnownDevice reports and product 0x0E53, which RunScan queries
        /// over serial ports instead. Interfaces that share a resolved device key form one family,
        /// so several interfaces of one physical device are probed and tracked as one. Each family
        /// is sorted by ScoreCandidate in descending order, then by product ID, then by path, which
        /// keeps the order stable between scans.
        /// </summary>
        private static Dictionary<string, List<HidSharp.HidDevice>> GroupHidCandidates(IReadOnlyDictionary<string, Guid> guidByPath)
        {
            var families = new Dictionary<string, List<HidSharp.HidDevice>>(StringComparer.OrdinalIgnoreCase);
            foreach (var device in HidSharp.DeviceList.Local.GetHidDevices().Where(device => device.VendorID == 0x054C))
            {
                var devicePath = device.DevicePath ?? string.Empty;
                // Interfaces that are not attached over USB (Bluetooth ones) are skipped here.
                if (!DeviceScanner.IsUsbDevice(device))
                {
                    Logger.Debug($"Skipping HID interface: product {device.ProductID:X4}, path {devicePath}");
                }
                else if (BatteryProtocol2.IsKnownDevice(device.ProductID))
                {
                    Logger.Debug($"Skipping HID interface of a dedicated provider: product {device.ProductID:X4}, path {devicePath}");
                }
                else if (device.ProductID == 0x0E53)
                {
                    Logger.Debug($"Skipping HID interface of a device that is queried over its USB serial port: product {device.ProductID:X4}, path {devicePath}");
                }
                else
                {
                    // The family key, which has a "hid" prefix, also serves as the tracking key in
                    // _trackedDevices.
                    var familyKey = DeviceScanner.CombineKey("hid", DeviceScanner.ResolveDeviceKey(device, guidByPath));
                    if (!families.TryGetValue(familyKey, out var family))
                    {
                        family = new List<HidSharp.HidDevice>();
                        families[familyKey] = family;
                    }

                    family.Add(device);
                }
            }

            // The keys are copied with ToList because the loop assigns back into the dictionary it
            // iterates.
            foreach (var familyKey in families.Keys.ToList())
            {
                families[familyKey] = families[familyKey]
                    .OrderByDescending(ScoreCandidate)
                    .ThenBy(device => device.ProductID)
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            return families;
        }

        /// <summary>
        /// Reorders the family with the last working path boosted by 1000, then probes each
        /// interface until one parses; without a preferred path the order matches
        /// GroupHidCandidates. On success the working path and product ID are stored on tracked. If
        /// every interface fails, tracked is left unchanged and probe is default.
        /// </summary>
        private static bool TryVerifyCandidates(IReadOnlyList<HidSharp.HidDevice> candidateDevices, DeviceState tracked, CancellationToken ct, out BatteryProtocol.BatteryReading probe)
        {
            probe = default;
            var preferredPath = tracked.PreferredDevicePath;
            var candidates = candidateDevices
                .OrderByDescending(device => ScoreCandidate(device) + PreferredDeviceScore(device, preferredPath))
                .ThenBy(device => device.ProductID)
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

            foreach (var candidate in candidates)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                if (TryVerifyCandidate(candidate, ct, out probe))
                {
                    // The path is recorded so that the next refresh tries this interface first.
                    tracked.PreferredDevicePath = candidate.DevicePath ?? string.Empty;
                    tracked.ProductId = (ushort)candidate.ProductID;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends one battery query and waits for a reply that matches it. Products accepted by
        /// BatteryProtocol2.IsInzoneMouseA take the two-step path. Any other interface is skipped,
        /// without being opened, if its output report is shorter than the protocol query or its
        /// input report shorter than the minimum response. Open, write and read errors,
        /// cancellation included, are logged as a failed probe; only PauseBlockedException escapes.
        /// </summary>
        private static bool TryVerifyCandidate(HidSharp.HidDevice candidate, CancellationToken ct, out BatteryProtocol.BatteryReading probe)
        {
            probe = default;
            if (BatteryProtocol2.IsInzoneMouseA(candidate.ProductID))
            {
                return TryVerifyTwoStepCandidate(candidate, ct, out probe);
            }
            // Eight hex characters of a new GUID tag every log line of this probe, so interleaved
            // probes can be told apart.
            var probeId = Guid.NewGuid().ToString("N")[..8];
            var inputLen = candidate.GetMaxInputReportLength();
            var outputLen = candidate.GetMaxOutputReportLength();
            var featureLen = candidate.GetMaxFeatureReportLength();
            var devicePath = candidate.DevicePath ?? string.Empty;
            var protocol = BatteryProtocol2.GetProtocol(candidate.ProductID);

            try
            {
                Logger.Debug($"HID probe {probeId} started: {protocol.Name}, product {candidate.ProductID:X4}, query {protocol.QueryLength}B, minimum response {protocol.MinimumResponseLength}B, output {outputLen}B, input {inputLen}B, feature {featureLen}B, path {devicePath}");
                if (outputLen < protocol.QueryLength)
                {
                    Logger.Debug($"HID probe {probeId} skipped, output report too short: {protocol.Name}, product {candidate.ProductID:X4}, query {protocol.QueryLength}B, output {outputLen}B, input {inputLen}B, feature {featureLen}B, path {devicePath}");
                    return false;
                }
                if (inputLen < protocol.MinimumResponseLength)
                {
                    Logger.Debug($"HID probe {probeId} skipped, input report too short: {protocol.Name}, product {candidate.ProductID:X4}, minimum response {protocol.MinimumResponseLength}B, output {outputLen}B, input {inputLen}B, feature {featureLen}B, path {devicePath}");
                    return false;
                }

                var request = BatteryProtocol2.BuildQuery(protocol, outputLen);
                using var inputStream = candidate.Open();
                // Each read blocks for at most 250 ms, so the read loop can check cancellation and
                // its 3000 ms budget between reads.
                inputStream.ReadTimeout = 250;
                Logger.Debug($"HID probe {probeId} writing {protocol.Name}: command {(ushort)0x0202:X4}, type {(byte)2:X2} {(byte)2:X2}, {request.Length} bytes, data {HexString(request)}, path {devicePath}");
                inputStream.Write(request);
                Logger.Debug($"HID probe {probeId} write finished: product {candidate.ProductID:X4}, path {devicePath}");
                // The stream stays open through the read, so the reply is read from the same
                // handle that sent the query, and the using declaration closes it afterwards.
                return TryReadBatteryReport(inputStream, protocol, probeId, "probe", inputLen, devicePath, ct, out probe);
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warning($"HID probe {probeId} failed: {protocol.Name}, output {outputLen}B, input {inputLen}B, feature {featureLen}B, path {devicePath}, error {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads the level and the charging state with two query-and-reply exchanges on one open
        /// stream: battery query, level reply, charging query, charging reply. It needs an output
        /// report of at least 64 bytes and an input report of at least 5. Both replies must parse,
        /// so the worst case is about 6 seconds of reading. The three trailing values of the result
        /// are set to -1.
        /// </summary>
        private static bool TryVerifyTwoStepCandidate(HidSharp.HidDevice candidate, CancellationToken ct, out BatteryProtocol.BatteryReading probe)
        {
            probe = default;
            var probeId = Guid.NewGuid().ToString("N")[..8];
            var inputLen = candidate.GetMaxInputReportLength();
            var outputLen = candidate.GetMaxOutputReportLength();
            var featureLen = candidate.GetMaxFeatureReportLength();
            var devicePath = candidate.DevicePath ?? string.Empty;

            try
            {
                Logger.Debug($"HID two-step probe {probeId} started: product {candidate.ProductID:X4}, query {64}B, minimum response {5}B, output {outputLen}B, input {inputLen}B, feature {featureLen}B, path {devicePath}");
                if (outputLen < 64 || inputLen < 5)
                {
                    Logger.Debug($"HID two-step probe {probeId} skipped, reports too short: product {candidate.ProductID:X4}, query {64}B, minimum response {5}B, output {outputLen}B, input {inputLen}B, feature {featureLen}B, path {devicePath}");
                    return false;
                }

                using var stream = candidate.Open();
                stream.ReadTimeout = 250;
                var request = BatteryProtocol2.BuildBatteryQuery(outputLen);
                Logger.Debug($"HID two-step probe {probeId} writing battery query: {request.Length} bytes, data {HexString(request)}, path {devicePath}");
                stream.Write(request);

                // A failed level read ends the probe without sending the charging query.
                if (!TryReadBatteryLevel(stream, probeId, inputLen, devicePath, ct, out var percent, out var rawLevel))
                {
                    return false;
                }

                var chargingRequest = BatteryProtocol2.BuildChargingQuery(outputLen);
                Logger.Debug($"HID two-step probe {probeId} writing charging query: {chargingRequest.Length} bytes, data {HexString(chargingRequest)}, path {devicePath}");
                stream.Write(chargingRequest);

                if (!TryReadChargingState(stream, probeId, inputLen, devicePath, ct, out var isCharging))
                {
                    return false;
                }

                probe = new BatteryProtocol.BatteryReading(percent, isCharging, -1, -1, -1);
                Logger.Debug($"HID two-step probe {probeId} verified: raw {rawLevel:X2}, {percent}% Charging={isCharging}, path {devicePath}");
                return true;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warning($"HID two-step probe {probeId} failed: output {outputLen}B, input {inputLen}B, feature {featureLen}B, path {devicePath}, error {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads input reports until one parses for the protocol or 3000 ms have passed, skipping
        /// replies that do not match. A timed-out or empty read just uses up one attempt. With the
        /// 250 ms timeout set by the caller and a 50 ms pause, a silent device gets about ten
        /// attempts. Cancellation is thrown from inside the loop.
        /// </summary>
        private static bool TryReadBatteryReport(HidSharp.HidStream inputStream, ProtocolSpec protocol,
            string probeId, string stage, int maximumResponseLength, string devicePath, CancellationToken ct,
            out BatteryProtocol.BatteryReading probe)
        {
            probe = default;
            if (maximumResponseLength < protocol.MinimumResponseLength)
            {
                Logger.Debug($"HID probe {probeId} {stage} skipped: {protocol.Name}, input {maximumResponseLength}B, minimum response {protocol.MinimumResponseLength}B, path {devicePath}");
                return false;
            }

            var responseLength = Math.Max(maximumResponseLength, protocol.MinimumResponseLength);
            const int probeTotalBudgetMs = 3000;
            const int probeSleepWhenNoDataMs = 50;
            var deadline = Stopwatch.StartNew();
            var attempt = 0;
            while (deadline.ElapsedMilliseconds < probeTotalBudgetMs)
            {
                ct.ThrowIfCancellationRequested();
                attempt++;

                // A fresh buffer is allocated for each attempt, so bytes from an earlier reply
                // never carry over into the next parse.
                var response = new byte[responseLength];
                try
                {
                    var bytesRead = inputStream.Read(response, 0, response.Length);
                    if (bytesRead <= 0)
                    {
                        Logger.Debug($"HID probe {probeId} {stage} no data, attempt {attempt}, path {devicePath}");
                    }
                    else
                    {
                        // Only the bytes actually read are parsed and logged.
                        var validResponse = response.Take(bytesRead).ToArray();
                        Logger.Debug($"HID probe {probeId} {stage} received, attempt {attempt}, {bytesRead} bytes, data {HexString(validResponse)}, path {devicePath}");
                        if (BatteryProtocol2.TryParseReport(validResponse, protocol, out probe, out var byteIndex, out var reason))
                        {
                            var logMessage = !probe.HasMultiBatteryDetail
                                ? $"HID probe {probeId} {stage} verified: {protocol.Name}, byte {byteIndex}, {probe.Percent}% Charging={probe.IsCharging}, path {devicePath}"
                                : $"HID probe {probeId} {stage} verified: {protocol.Name}, byte {byteIndex}, L {probe.LeftBattery}% / R {probe.RightBattery}% / Case {probe.CaseBattery}%, path {devicePath}";
                            Logger.Debug(logMessage);
                            return true;
                        }

                        Logger.Debug($"HID probe {probeId} {stage} reply not recognized, attempt {attempt}: {reason}, path {devicePath}");
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Debug($"HID probe {probeId} {stage} read timed out, attempt {attempt}, timeout {inputStream.ReadTimeout} ms, path {devicePath}");
                }

                // Skipping the pause once the budget is spent lets the method return at once.
                if (deadline.ElapsedMilliseconds < probeTotalBudgetMs)
                {
                    Thread.Sleep(probeSleepWhenNoDataMs);
                }
            }

            Logger.Warning($"HID probe {probeId} {stage} exhausted its {probeTotalBudgetMs} ms budget, path {devicePath}");
            return false;
        }

        /// <summary>
        /// First read of the two-step probe. It uses the same 3000 ms loop as TryReadBatteryReport
        /// with a buffer of at least 5 bytes, and returns the parsed percent and the raw level
        /// byte. Zero-byte reads and timeouts are retried, and only the log records them.
        /// </summary>
        private static bool TryReadBatteryLevel(HidSharp.HidStream inputStream, string probeId, int maximumInputLength, string devicePath, CancellationToken ct,
            out int percent, out byte rawLevel)
        {
            percent = 0;
            rawLevel = 0;
            const int probeTotalBudgetMs = 3000;
            const int probeSleepWhenNoDataMs = 50;

            var deadline = Stopwatch.StartNew();
            var attempt = 0;
            while (deadline.ElapsedMilliseconds < probeTotalBudgetMs)
            {
                ct.ThrowIfCancellationRequested();
                attempt++;

                var readInput = new byte[Math.Max(maximumInputLength, 5)];
                try
                {
                    var bytesRead = inputStream.Read(readInput, 0, readInput.Length);
                    if (bytesRead > 0)
                    {
                        var validInput = readInput.Take(bytesRead).ToArray();
                        Logger.Debug($"HID two-step probe {probeId} battery reply, attempt {attempt}, {bytesRead} bytes, data {HexString(validInput)}, path {devicePath}");
                        if (BatteryProtocol2.TryParseBatteryLevel(validInput, out percent, out rawLevel, out var byteIndex, out var unrecognizedReason))
                        {
                            Logger.Debug($"HID two-step probe {probeId} battery verified, attempt {attempt}, byte {byteIndex}, raw {rawLevel:X2}, {percent}%, path {devicePath}");
                            return true;
                        }

                        Logger.Debug($"HID two-step probe {probeId} battery reply not recognized, attempt {attempt}: {unrecognizedReason}, path {devicePath}");
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Debug($"HID two-step probe {probeId} battery read timed out, attempt {attempt}, timeout {inputStream.ReadTimeout} ms, path {devicePath}");
                }

                if (deadline.ElapsedMilliseconds < probeTotalBudgetMs)
                {
                    Thread.Sleep(probeSleepWhenNoDataMs);
                }
            }

            Logger.Warning($"HID two-step probe {probeId} battery read exhausted its {probeTotalBudgetMs} ms budget, path {devicePath}");
            return false;
        }

        /// <summary>
        /// Second read of the two-step probe, made after the charging query. It loops like
        /// TryReadBatteryLevel and returns only the charging flag; a reply that
        /// TryParseChargingState rejects is logged and the loop keeps reading.
        /// </summary>
        private static bool TryReadChargingState(HidSharp.HidStream inputStream, string probeId, int maximumInputLength, string devicePath, CancellationToken ct,
            out bool isCharging)
        {
            isCharging = false;
            const int probeTotalBudgetMs = 3000;
            const int probeSleepWhenNoDataMs = 50;

            var deadline = Stopwatch.StartNew();
            var attempt = 0;
            while (deadline.ElapsedMilliseconds < probeTotalBudgetMs)
            {
                ct.ThrowIfCancellationRequested();
                attempt++;

                var readInput = new byte[Math.Max(maximumInputLength, 5)];
                try
                {
                    var bytesRead = inputStream.Read(readInput, 0, readInput.Length);
                    if (bytesRead > 0)
                    {
                        var validInput = readInput.Take(bytesRead).ToArray();
                        Logger.Debug($"HID two-step probe {probeId} charging reply, attempt {attempt}, {bytesRead} bytes, data {HexString(validInput)}, path {devicePath}");
                        if (BatteryProtocol2.TryParseChargingState(validInput, out isCharging, out var byteIndex, out var unrecognizedReason))
                        {
                            Logger.Debug($"HID two-step probe {probeId} charging verified, attempt {attempt}, byte {byteIndex}, Charging={isCharging}, path {devicePath}");
                            return true;
                        }

                        Logger.Debug($"HID two-step probe {probeId} charging reply not recognized, attempt {attempt}: {unrecognizedReason}, path {devicePath}");
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Debug($"HID two-step probe {probeId} charging read timed out, attempt {attempt}, timeout {inputStream.ReadTimeout} ms, path {devicePath}");
                }

                if (deadline.ElapsedMilliseconds < probeTotalBudgetMs)
                {
                    Thread.Sleep(probeSleepWhenNoDataMs);
                }
            }

            Logger.Warning($"HID two-step probe {probeId} charging read exhausted its {probeTotalBudgetMs} ms budget, path {devicePath}");
            return false;
        }

        /// <summary>
        /// Sends the MultiBatteryProfile query to the record's serial ports through
        /// ComPortScanner.ProbeComPorts and parses the returned bytes with the same profile; it
        /// also refreshes tracked.DisplayName before probing. result stays None on success. It
        /// becomes PairFailed, with ComPortScanner's failure text, when the port probe fails, and
        /// ReadFailed, with the parser's reason, when the reply does not parse.
        /// </summary>
        private static bool TryQueryUsbDevice(UsbDeviceRecord usbDevice, DeviceState tracked, CancellationToken ct,
            out BatteryProtocol.BatteryReading reading, out ConnectResult result, out string reason)
        {
            reading = default;
            result = ConnectResult.None;
            reason = string.Empty;
            var probeId = Guid.NewGuid().ToString("N")[..8];
            tracked.DisplayName = GetDisplayName(usbDevice, null);
            var request = BatteryProtocol2.BuildQuery(BatteryProtocol2.MultiBatteryProfile, 0);
            Logger.Debug($"USB probe {probeId} started: key {usbDevice.PhysicalKey}, querying its serial ports");
            // ProbeComPorts supplies its own failure text, which is passed on as reason.
            if (!ComPortScanner.ProbeComPorts(usbDevice, request, probeId, ct, out var response, out var failure))
            {
                result = ConnectResult.PairFailed;
                reason = failure;
                Logger.Warning($"USB probe {probeId} failed: {failure}, key {usbDevice.PhysicalKey}");
                return false;
            }

            if (BatteryProtocol2.TryParseReport(response, BatteryProtocol2.MultiBatteryProfile, out reading, out var byteIndex, out var parseReason))
            {
                Logger.Debug($"USB probe {probeId} verified: byte {byteIndex}, {reading.Percent}% Charging={reading.IsCharging}, key {usbDevice.PhysicalKey}");
                return true;
            }

            result = ConnectResult.ReadFailed;
            reason = parseReason;
            Logger.Debug($"USB probe {probeId} reply not recognized: {parseReason}, data {HexString(response)}, key {usbDevice.PhysicalKey}");
            return false;
        }

        /// <summary>
        /// Shared by the scan and the refresh for serial-route readings; IsCharging sets both the
        /// status text and the charging flag.
        /// </summary>
        private static void PublishReading(IBatteryProviderContext context, DeviceState tracked, BatteryProtocol.BatteryReading reading)
        {
            context.UpsertDevice(tracked.DisplayName, tracked.DeviceId, reading.Percent, reading.IsCharging ? "Charging" : "Normal", DeviceSource.Sony, false, false, false, reading.IsCharging, false, null);
        }

        /// <summary>
        /// Ranks the interfaces of one family by how likely they are to answer the battery query.
        /// An output report long enough for the query and an input report of 64 bytes earn large
        /// points, shorter ones fewer, a feature report up to 32, and names and paths small
        /// adjustments. Example: output long enough (+200), input of 64 (+180), feature of 64
        /// capped at +32, an unpenalized name containing "Gamepad" (+12 +20) and a path with "MI_"
        /// (+8) give 452. The same interface named "...Mouse", with "MOUSE" in its path, scores
        /// 200+180+32+12-30-30+8 = 372.
        /// </summary>
        private static int ScoreCandidate(HidSharp.HidDevice device)
        {
            var score = 0;
            var inputLen = device.GetMaxInputReportLength();
            var outputLen = device.GetMaxOutputReportLength();
            var featureLen = device.GetMaxFeatureReportLength();
            var devicePath = device.DevicePath ?? string.Empty;
            var productName = GetHidProductName(device);
            var protocol = BatteryProtocol2.GetProtocol(device.ProductID);
            // The two-step probe needs only 5 response bytes, so its interfaces are measured
            // against that minimum instead of the protocol spec's.
            var minimumResponseLength = BatteryProtocol2.IsInzoneMouseA(device.ProductID)
                ? 5
                : protocol.MinimumResponseLength;

            if (outputLen >= protocol.QueryLength)
            {
                score += 200;
            }
            else if (outputLen > 0)
            {
                score += 30;
            }

            // An input report of 64 bytes or more earns the large bonus whatever the protocol
            // minimum is.
            if (inputLen >= 64)
            {
                score += 180;
            }
            else if (inputLen >= minimumResponseLength)
            {
                score += 40;
            }

            if (featureLen > 0)
            {
                // The feature length counts point for point, at most 32.
                score += Math.Min(featureLen, 32);
            }

            if (!string.IsNullOrWhiteSpace(productName))
            {
                if (productName.IndexOf("XM6", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    score += 12;
                }
                else
                {
                    score -= 40;
                }

                if (productName.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 20;
                }

                if (productName.IndexOf("Mouse", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score -= 30;
                }
            }

            if (devicePath.IndexOf("XM6", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 30;
            }

            if (devicePath.IndexOf("MOUSE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 30;
            }

            if (devicePath.IndexOf("MI_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 8;
            }

            return score;
        }

        /// <summary>
        /// Adds 1000 to the interface that answered last time. ScoreCandidate ranges from -130 to
        /// 452, so even the lowest score plus 1000 (870) beats any other interface and the
        /// preferred path always comes first. A blank preferred path adds nothing.
        /// </summary>
        private static int PreferredDeviceScore(HidSharp.HidDevice device, string preferredPath)
        {
            if (string.IsNullOrWhiteSpace(preferredPath))
            {
                return 0;
            }

            return string.Equals(device.DevicePath, preferredPath, StringComparison.OrdinalIgnoreCase)
                ? 1000
                : 0;
        }

        /// <summary>
        /// Chooses a family name. Fixed names come first when any member matches the IsInzoneBuds
        /// or IsInzoneMouseA product checks. Next is the first product name that avoids the
        /// excluded substrings and "Mouse", then any non-blank product name, and finally the
        /// default string.
        /// </summary>
        private static string GetDisplayName(IEnumerable<HidSharp.HidDevice> devices)
        {
            if (devices.Any(device => BatteryProtocol2.IsInzoneBuds(device.ProductID)))
            {
                return "INZONE Buds";
            }

            if (devices.Any(device => BatteryProtocol2.IsInzoneMouseA(device.ProductID)))
            {
                return "INZONE Mouse-A";
            }

            foreach (var device in devices)
            {
                var productName = GetHidProductName(device);
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    var isExcluded = productName.IndexOf("XM6", StringComparison.OrdinalIgnoreCase) >= 0 || productName.IndexOf("Keyboard", StringComparison.OrdinalIgnoreCase) >= 0;
                    var isMouse = productName.IndexOf("Mouse", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!isExcluded && !isMouse)
                    {
                        return productName;
                    }
                }
            }

            foreach (var device in devices)
            {
                var productName = GetHidProductName(device);
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    return productName;
                }
            }

            return "Sony device";
        }

        /// <summary>
        /// Reading the product string can throw for some interfaces. The error becomes an empty
        /// string so that scoring and naming can go on, while PauseBlockedException still escapes.
        /// </summary>
        private static string GetHidProductName(HidSharp.HidDevice device)
        {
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
        /// Uses productName only when it avoids the same excluded substrings as the HID naming,
        /// then the USB record's DisplayName, then the MultiBatteryProfile name.
        /// </summary>
        private static string GetDisplayName(UsbDeviceRecord usbDevice, string? productName)
        {
            if (!string.IsNullOrWhiteSpace(productName))
            {
                var isExcluded = productName.IndexOf("XM6", StringComparison.OrdinalIgnoreCase) >= 0 || productName.IndexOf("Keyboard", StringComparison.OrdinalIgnoreCase) >= 0;
                var isMouse = productName.IndexOf("Mouse", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isExcluded && !isMouse)
                {
                    return productName;
                }
            }

            if (!string.IsNullOrWhiteSpace(usbDevice.DisplayName))
            {
                return usbDevice.DisplayName;
            }

            return BatteryProtocol2.MultiBatteryProfile.Name;
        }

        /// <summary>
        /// BitConverter produces "0A-FF", and replacing the dashes gives "0A FF" for the logs.
        /// </summary>
        private static string HexString(IEnumerable<byte> bytes)
        {
            return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
        }

        /// <summary>
        /// Runs under _gate. Lists WinRT HID interfaces for two usage selectors and keeps those
        /// that TryGetDeviceIdentity accepts. For each new canonical device it publishes a
        /// placeholder and opens a connection chosen by product and transport. Interfaces already
        /// in _winRtSubscriptions are left alone, so repeated scans do not reopen them.
        /// Cancellation is rethrown and other errors are logged; a failure on one interface marks
        /// that device with an "Error" status without stopping the loop.
        /// </summary>
        private async Task EnumerateWinRtDevicesAsync(IBatteryProviderContext context, CancellationToken ct)
        {
            // WaitAsync observes the token, so cancellation before the gate opens throws without
            // entering the try, and Release runs only after a successful wait.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                try
                {
                    // Each tuple is a HID usage page and usage; the results of both selectors are
                    // merged into one list before filtering.
                    var selectors = new (ushort UsagePage, ushort UsageId, string Selector)[]
                    {
                        (1, 5, HidDevice.GetDeviceSelector(1, 5)),
                        (1, 4, HidDevice.GetDeviceSelector(1, 4))
                    };
                    // Requested so that the candidate log can show each interface's class GUID
                    // through GetInterfaceClassGuid.
                    string[] additionalProperties = ["System.Devices.InterfaceClassGuid"];
                    var devices = new List<DeviceInformation>();
                    Logger.Debug($"WinRT HID enumeration started, {_winRtSubscriptions.Count} active subscriptions");

                    foreach (var selector in selectors)
                    {
                        ct.ThrowIfCancellationRequested();
                        var found = await DeviceInformation.FindAllAsync(selector.Selector, additionalProperties);
                        Logger.Debug($"WinRT HID usage {selector.UsagePage:X2}:{selector.UsageId:X2} returned {found.Count} interfaces");
                        devices.AddRange(found);
                    }

                    Logger.Debug($"WinRT HID enumeration found {devices.Count} interfaces in total");
                    var canonicalIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var interfaceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var matchedCount = 0;
                    var subscribedCount = 0;
                    var duplicateCount = 0;

                    foreach (var device in devices)
                    {
                        ct.ThrowIfCancellationRequested();
                        var isSupported = TryGetDeviceIdentity(device, out var reason);
                        Logger.Debug($"WinRT HID candidate supported={isSupported} ({reason}), name {Truncate(device.Name)}, class {Truncate(GetInterfaceClassGuid(device))}, id {Truncate(device.Id)}");
                        if (!isSupported)
                        {
                            continue;
                        }

                        matchedCount++;
                        // Recorded before the duplicate check, so subscriptions on a device's
                        // other interfaces are not pruned below.
                        interfaceIds.Add(device.Id);
                        // Interfaces of one physical device share a canonical id; when
                        // DeviceIdentity gives none, the interface id itself is used.
                        var canonicalId = DeviceIdentity.GetCanonicalId(device) ?? device.Id;
                        // Only the first interface per canonical id in this enumeration is
                        // published and subscribed.
                        if (!canonicalIds.Add(canonicalId))
                        {
                            duplicateCount++;
                            Logger.Debug("WinRT HID interface of an already listed device: " + Truncate(canonicalId) + ", route " + Truncate(device.Id));
                            continue;
                        }

                        _winRtDevices[canonicalId] = device;
                        // A -1 placeholder is published for the device on each enumeration, before
                        // any subscription work.
                        context.UpsertDevice(GetDeviceDisplayName(device), canonicalId, -1, "Normal", DeviceSource.Sony, false, false, false, false, false, null);
                        // Checked by interface id, the key _winRtSubscriptions uses.
                        if (_winRtSubscriptions.ContainsKey(device.Id))
                        {
                            subscribedCount++;
                            Logger.Debug("WinRT HID interface already subscribed: " + Truncate(canonicalId) + ", route " + Truncate(device.Id));
                            continue;
                        }

                        try
                        {
                            if (!TryGetRegisteredProductId(device, out var productId))
                            {
                                Logger.Warning("WinRT HID interface without a registered ProductId: " + Truncate(device.Id));
                                continue;
                            }

                            var transportKind = GetTransportKind(device.Id);
                            Logger.Debug($"WinRT HID subscribing over {transportKind}: product {productId:X4}, device {Truncate(canonicalId)}, route {Truncate(device.Id)}");
                            DeviceConnection connection;
                            // Products that ReportTimingRules.ShouldAcceptReport accepts for this
                            // transport go through OpenBluetoothDeviceAsync, which falls back to
                            // an interface-only connection. Multi-battery devices on USB go
                            // through OpenUsbDeviceAsync, which throws when the device cannot be
                            // opened. Everything else is read through the interface path only.
                            if (ReportTimingRules.ShouldAcceptReport(productId, transportKind == TransportKind2.Bluetooth))
                            {
                                connection = await OpenBluetoothDeviceAsync(device.Id, canonicalId, productId).ConfigureAwait(false);
                            }
                            else if (BatteryProtocol2.IsMultiBatteryDevice(productId) && transportKind == TransportKind2.Usb)
                            {
                                connection = await OpenUsbDeviceAsync(device.Id, canonicalId, productId).ConfigureAwait(false);
                            }
                            else
                            {
                                connection = DeviceConnection.CreateForInterface(canonicalId, productId, transportKind, device.Id);
                            }

                            // Stored before any request is sent, so a reply raised while
                            // SendStatusRequestAsync or SendInitPacketsAsync runs can already find
                            // this entry in HandleInputReport.
                            _winRtSubscriptions[device.Id] = connection;
                            subscribedCount++;
                            // After subscribing, bud products get a status request and
                            // multi-battery devices on Bluetooth get initialization packets.
                            // Multi-battery devices on USB report without a request, and the rest
                            // are polled.
                            if (BatteryProtocol2.IsBudsDevice(productId))
                            {
                                Logger.Debug($"Requesting battery status: product {productId:X4}, route {Truncate(device.Id)}");
                                await SendStatusRequestAsync(device.Id).ConfigureAwait(false);
                            }
                            else if (BatteryProtocol2.IsMultiBatteryDevice(productId) && transportKind == TransportKind2.Bluetooth)
                            {
                                await SendInitPacketsAsync(device.Id).ConfigureAwait(false);
                            }
                            else if (BatteryProtocol2.IsMultiBatteryDevice(productId))
                            {
                                Logger.Debug($"Battery reports arrive over the input report listener without a wake-up request: product {productId:X4}, route {Truncate(device.Id)}");
                            }
                            else
                            {
                                Logger.Debug($"Battery is read by polling the input report: product {productId:X4}, route {Truncate(device.Id)}");
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown past both the per-interface handler and the
                            // outer one, and the finally block still releases the gate.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning($"WinRT HID subscription failed: {device.Name}, route {device.Id}, error {ex.Message}");
                            try
                            {
                                // The inner catch keeps a failing status update from ending the
                                // enumeration loop.
                                context.UpsertDevice(GetDeviceDisplayName(device), canonicalId, -1, "Error", DeviceSource.Sony, true, false, false, false, false, null);
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Pruning uses both sets: a subscription goes when its interface is gone, but
                    // the device entry goes only when its canonical id is gone too.
                    PruneRemovedDevices(interfaceIds, canonicalIds, context);
                    Logger.Debug($"WinRT HID enumeration finished: {devices.Count} interfaces, {matchedCount} matched, {subscribedCount} subscribed, {duplicateCount} duplicates, {_winRtSubscriptions.Count} active subscriptions");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Error($"WinRT HID enumeration failed: {ex.Message}", ex);
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Reads a battery value from every WinRT subscription and publishes it when
        /// ShouldPublishReport lets it through. Persistent routes are read only when the
        /// connection's TryPublish accepts the current time. Connections holding a WinRT device
        /// read an input report through it, and interface-only connections are read through a file
        /// handle. A failed read or a non-cancellation exception skips just that device.
        /// </summary>
        private async Task PollConnectedBatteriesAsync(IBatteryProviderContext context, int pollingHz, CancellationToken ct)
        {
            // Saved for HandleInputReport, which notifies with the same rate for reports raised by
            // events.
            _pollingHz = pollingHz;
            foreach (var entry in _winRtSubscriptions)
            {
                ct.ThrowIfCancellationRequested();
                var subscription = entry.Value;
                var canonicalDeviceId = subscription.CanonicalDeviceId;
                context.NotifyBatteryLevel(canonicalDeviceId, pollingHz);
                try
                {
                    BatteryReading probe;
                    // Persistent routes also receive event reports, so TryPublish limits extra
                    // direct reads; a refused read is skipped without publishing.
                    if (IsPersistentDeviceRoute(subscription))
                    {
                        if (!subscription.TryPublish(Environment.TickCount64, out var reason))
                        {
                            continue;
                        }

                        Logger.Debug($"Reading battery report ({reason}): product {subscription.ProductId:X4}, route {Truncate(subscription.InterfaceId)}");
                        probe = await ReadBatteryAsync(subscription).ConfigureAwait(false);
                    }
                    else if (subscription.AccessKind == AccessKind2.ReadWrite)
                    {
                        probe = await ReadInputReportAsync(subscription).ConfigureAwait(false);
                    }
                    else
                    {
                        probe = await ReadBatteryAsync(subscription).ConfigureAwait(false);
                    }

                    if (!probe.Success)
                    {
                        continue;
                    }

                    // Event reports and polls share this state, so a value that HandleInputReport
                    // already published is not published again.
                    if (!ShouldPublishReport(canonicalDeviceId, probe.Percent, probe.IsCharging))
                    {
                        continue;
                    }

                    var statusText = probe.IsCharging ? "Charging" : "Normal";
                    // ResolveDisplayName takes the cached WinRT name for the canonical id.
                    context.UpsertDevice(ResolveDisplayName(canonicalDeviceId), canonicalDeviceId, probe.Percent, statusText, DeviceSource.Sony, false, false, false, probe.IsCharging, false, null);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Opens the interface read/write, falling back to read-only, then attaches
        /// HandleInputReport to InputReportReceived and wraps both in a connection; a null result
        /// from FromIdAsync counts as not opened. If neither mode works it throws. Any exception
        /// disposes a half-opened device before being rethrown, and the enumeration loop then marks
        /// the device as failed.
        /// </summary>
        private async Task<DeviceConnection> OpenUsbDeviceAsync(string interfaceId, string canonicalDeviceId, ushort productId)
        {
            HidDevice? device = null;
            var isReadWrite = false;
            try
            {
                Logger.Debug("Opening WinRT HID device read/write: " + Truncate(canonicalDeviceId) + ", route " + Truncate(interfaceId));
                device = await HidDevice.FromIdAsync(interfaceId, FileAccessMode.ReadWrite);
                isReadWrite = device != null;
                Logger.Debug($"WinRT HID read/write open result {isReadWrite}: {Truncate(canonicalDeviceId)}, route {Truncate(interfaceId)}");
                if (device == null)
                {
                    Logger.Debug("Opening WinRT HID device read-only: " + Truncate(canonicalDeviceId) + ", route " + Truncate(interfaceId));
                    device = await HidDevice.FromIdAsync(interfaceId, FileAccessMode.Read);
                    Logger.Debug($"WinRT HID read-only open result {device != null}: {Truncate(canonicalDeviceId)}, route {Truncate(interfaceId)}");
                }

                if (device == null)
                {
                    // Throwing here makes the enumeration loop publish an Error status for this
                    // device.
                    throw new InvalidOperationException("The HID device could not be opened.");
                }

                Logger.Debug($"WinRT HID device opened: product {device.ProductId:X4}, usage page {device.UsagePage:X4}, usage {device.UsageId:X4}, read/write {isReadWrite}: {Truncate(canonicalDeviceId)}, route {Truncate(interfaceId)}");
                // The handler delegate is kept in the connection so that CleanupWinRtSubscription
                // can detach the same instance later.
                TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs> handler = (_, args) => HandleInputReport(interfaceId, canonicalDeviceId, productId, args);
                device.InputReportReceived += handler;
                // isReadWrite records which mode succeeded; the connection's AccessKind is
                // ReadWrite either way, because it holds a device.
                return DeviceConnection.CreateForWinRtDevice(device, handler, canonicalDeviceId, productId, TransportKind2.Usb, interfaceId, isReadWrite);
            }
            catch
            {
                try
                {
                    device?.Dispose();
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Same open sequence as OpenUsbDeviceAsync, but it never throws. When the device cannot be
        /// opened or setup fails, it returns an interface-only connection, so the device is still
        /// read through the file-handle path.
        /// </summary>
        private async Task<DeviceConnection> OpenBluetoothDeviceAsync(string interfaceId, string canonicalDeviceId, ushort productId)
        {
            HidDevice? device = null;
            var isReadWrite = false;
            try
            {
                Logger.Debug("Opening Bluetooth HID device read/write: " + Truncate(canonicalDeviceId) + ", route " + Truncate(interfaceId));
                device = await HidDevice.FromIdAsync(interfaceId, FileAccessMode.ReadWrite);
                isReadWrite = device != null;
                if (device == null)
                {
                    Logger.Debug("Opening Bluetooth HID device read-only: " + Truncate(canonicalDeviceId) + ", route " + Truncate(interfaceId));
                    device = await HidDevice.FromIdAsync(interfaceId, FileAccessMode.Read);
                }

                if (device == null)
                {
                    Logger.Warning($"Bluetooth HID device could not be opened, battery will be read from the interface: product {productId:X4}, route {Truncate(interfaceId)}");
                    return DeviceConnection.CreateForInterface(canonicalDeviceId, productId, TransportKind2.Bluetooth, interfaceId);
                }

                TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs> handler = (_, args) => HandleInputReport(interfaceId, canonicalDeviceId, productId, args);
                device.InputReportReceived += handler;
                Logger.Debug($"Bluetooth HID listener started: product {productId:X4}, read/write {isReadWrite}, route {Truncate(interfaceId)}");
                return DeviceConnection.CreateForWinRtDevice(device, handler, canonicalDeviceId, productId, TransportKind2.Bluetooth, interfaceId, isReadWrite);
            }
            catch (Exception ex)
            {
                try
                {
                    device?.Dispose();
                }
                catch
                {
                }

                Logger.Warning($"Bluetooth HID listener failed, battery will be read from the interface: product {productId:X4}, route {Truncate(interfaceId)}, error {ex.Message}");
                return DeviceConnection.CreateForInterface(canonicalDeviceId, productId, TransportKind2.Bluetooth, interfaceId);
            }
        }

        /// <summary>
        /// Pulls the current input report from the held WinRT device and parses it with
        /// TryParseInputReport. A missing device, a null report, unrecognized bytes or an exception
        /// all yield BatteryReading.Failed, which the poller skips.
        /// </summary>
        private async Task<BatteryReading> ReadInputReportAsync(DeviceConnection subscription)
        {
            try
            {
                if (subscription.WinRtDevice == null)
                {
                    return BatteryReading.Failed;
                }

                HidInputReport? report = await subscription.WinRtDevice.GetInputReportAsync();
                if (report == null)
                {
                    return BatteryReading.Failed;
                }

                if (!TryParseInputReport(report, subscription.ProductId, out var parsedPercent, out var parsedCharging,
                        out var rawByte1, out var byteIndex, out var reportBytes))
                {
                    Logger.Warning($"WinRT {subscription.TransportKind} HID report not recognized: product {subscription.ProductId:X4}, Report={report.Id:X2}, HardwarePacketLength={reportBytes.Length}, firstRawByteIndex={byteIndex}, Byte53={FormatByte(reportBytes, 53)}, Byte54={FormatByte(reportBytes, 54)}, Payload={HexString(reportBytes)}, route {Truncate(subscription.InterfaceId)}");
                    return BatteryReading.Failed;
                }

                Logger.Debug($"WinRT {subscription.TransportKind} HID report parsed: product {subscription.ProductId:X4}, Report={report.Id:X2}, HardwarePacketLength={reportBytes.Length}, rawStatusByteIndex={byteIndex}, rawStatusByte={rawByte1:X2}, parsedBatteryPercent={parsedPercent}, parsedChargingState={parsedCharging}, Byte53={FormatByte(reportBytes, 53)}, Byte54={FormatByte(reportBytes, 54)}, Payload={HexString(reportBytes)}, route {Truncate(subscription.InterfaceId)}");
                return new BatteryReading(parsedPercent, parsedCharging);
            }
            catch (Exception ex)
            {
                Logger.Warning($"WinRT HID input report read failed: product {subscription.ProductId:X4}, route {Truncate(subscription.InterfaceId)}, error {ex.Message}");
                return BatteryReading.Failed;
            }
        }

        /// <summary>
        /// Runs on the WinRT event thread for every input report of a listened interface. It parses
        /// the report and marks a persistent route through TryClaim the first time that route
        /// delivers a 0x11 report. It then renews the battery notification when a polling rate is
        /// known and publishes through the shared ShouldPublishReport filter. All exceptions stay
        /// inside the handler.
        /// </summary>
        private void HandleInputReport(string interfaceId, string canonicalDeviceId, ushort productId, HidInputReportReceivedEventArgs args)
        {
            // Read once, so the whole handler works with the same context even if another call
            // replaces it meanwhile.
            var provider = _context;
            if (provider == null)
            {
                return;
            }

            try
            {
                var report = args.Report;
                if (!TryParseInputReport(report, productId, out var percent, out var chargingFlag, out var rawByte1, out var byteIndex, out var bytesView))
                {
                    Logger.Warning($"Generic HID report ignored: product {productId:X4}, Report={report.Id:X2}, HardwarePacketLength={bytesView.Length}, firstRawByteIndex={byteIndex}, Byte53={FormatByte(bytesView, 53)}, Byte54={FormatByte(bytesView, 54)}, Payload={HexString(bytesView)}");
                    return;
                }

                // TryClaim flips the connection's flag only once, so this log line appears once
                // per connection; TryPublish also reads that flag.
                if (report.Id == 0x11 && _winRtSubscriptions.TryGetValue(interfaceId, out var observedSubscription) && IsPersistentDeviceRoute(observedSubscription) && observedSubscription.TryClaim())
                {
                    Logger.Debug($"Generic HID persistent route observed its 0x11 report: product {productId:X4}, Report={report.Id:X2}, HardwarePacketLength={bytesView.Length}, route {Truncate(interfaceId)}");
                }

                if (_pollingHz > 0)
                {
                    provider.NotifyBatteryLevel(canonicalDeviceId, _pollingHz);
                }
                if (!ShouldPublishReport(canonicalDeviceId, percent, chargingFlag))
                {
                    return;
                }

                Logger.Debug($"Generic HID report received: product {productId:X4}, Report={report.Id:X2}, HardwarePacketLength={bytesView.Length}, firstRawByteIndex={byteIndex}, rawStatusByte={rawByte1:X2}, parsedBatteryPercent={percent}, parsedChargingState={chargingFlag}, Byte32={FormatByte(bytesView, 32)}, Byte53={FormatByte(bytesView, 53)}, Byte54={FormatByte(bytesView, 54)}, Payload={HexString(bytesView)}");
                var chargingText = chargingFlag ? "Charging" : "Normal";

                provider.UpsertDevice(ResolveDisplayName(canonicalDeviceId), canonicalDeviceId, percent, chargingText,
                    DeviceSource.Sony, false, false, false, chargingFlag, false, null);
            }
            catch
            {
                // HID input report handler cannot throw out to HID stack
            }
        }

        /// <summary>
        /// Moves the blocking file I/O of ReadBattery onto the thread pool.
        /// </summary>
        private static async Task<BatteryReading> ReadBatteryAsync(DeviceConnection connection)
        {
            return await Task.Run(() => ReadBattery(connection)).ConfigureAwait(false);
        }

        /// <summary>
        /// Opens the interface through HidFileIo, requests one input report by ID and parses it
        /// with TryParseReportBytes. Bud products use OpenWithFallback and fail when it reports not
        /// opened; other products use Open and are logged as read/write. Example for a
        /// multi-battery device that is not a bud product: on USB the buffer is 64 bytes with ID 1
        /// and the status sits at byte 53, while on Bluetooth it is 78 bytes with ID 0x31 and byte
        /// 54.
        /// </summary>
        private static BatteryReading ReadBattery(DeviceConnection connection)
        {
            try
            {
                SafeFileHandle handle;
                string accessMode;
                if (BatteryProtocol2.IsBudsDevice(connection.ProductId))
                {
                    handle = HidFileIo.OpenWithFallback(connection.InterfaceId, out accessMode, out var opened);
                    if (!opened)
                    {
                        handle.Dispose();
                        Logger.Warning($"HID interface could not be opened for a battery read: product {connection.ProductId:X4}, route {Truncate(connection.InterfaceId)}");
                        return BatteryReading.Failed;
                    }
                }
                else
                {
                    handle = HidFileIo.Open(connection.InterfaceId);
                    accessMode = "read/write";
                }

                // The using block disposes the handle on both open paths, also when GetInputReport
                // throws.
                using (handle)
                {
                    var report = new byte[GetMaximumRequestLength(connection.ProductId, connection.TransportKind)];
                    report[0] = GetRequestId(connection.ProductId, connection.TransportKind);
                    HidFileIo.GetInputReport(handle, report);
                    if (!TryParseReportBytes(report, connection.ProductId, connection.TransportKind, out var percent, out var charging, out var statusByte, out var byteIndex))
                    {
                        Logger.Warning($"HID battery report ({accessMode}) not recognized over {connection.TransportKind}: product {connection.ProductId:X4}, Report={report[0]:X2}, length {report.Length}, firstRawByteIndex={byteIndex}, Byte53={FormatByte(report, 53)}, Byte54={FormatByte(report, 54)}, data {HexString(report)}, route {Truncate(connection.InterfaceId)}");
                        return BatteryReading.Failed;
                    }

                    Logger.Debug($"HID battery report ({accessMode}) read over {connection.TransportKind}: product {connection.ProductId:X4}, Report={report[0]:X2}, length {report.Length}, rawStatusByteIndex={byteIndex}, rawStatusByte={statusByte:X2}, parsedBatteryPercent={percent}, parsedChargingState={charging}, Byte53={FormatByte(report, 53)}, Byte54={FormatByte(report, 54)}, data {HexString(report)}, route {Truncate(connection.InterfaceId)}");
                    return new BatteryReading(percent, charging);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"HID battery report read failed: product {connection.ProductId:X4}, route {Truncate(connection.InterfaceId)}, error {ex.Message}");
                return BatteryReading.Failed;
            }
        }

        /// <summary>
        /// Lets a reading through when its percent or charging state differs from the last
        /// published one, or when the same value was last published at least HeartbeatRepublishMs
        /// ago. The per-device lock stops an event thread and a poll from both publishing one
        /// value. Example: 80% at t=0 publishes, 80% at t=500 and at t=20000 is dropped, 80% at
        /// t=31000 publishes again, and 70% at t=31100 publishes at once.
        /// </summary>
        private bool ShouldPublishReport(string canonicalDeviceId, int percent, bool charging)
        {
            // GetOrAdd creates the state on first use, and pruning removes it again along with the
            // device.
            var state = _reportStates.GetOrAdd(canonicalDeviceId, _ => new PublishState());
            var now = Environment.TickCount64;
            lock (state.Sync)
            {
                var changed = state.LastPercent != percent || state.LastCharging != charging;
                var sinceLastPublish = now - state.LastPublishMs;
                if (!changed)
                {
                    if (sinceLastPublish < ReportDebounceMs)
                    {
                        return false;
                    }
                    if (sinceLastPublish < HeartbeatRepublishMs)
                    {
                        return false;
                    }
                }

                state.LastPercent = percent;
                state.LastCharging = charging;
                state.LastPublishMs = now;
                return true;
            }
        }

        /// <summary>
        /// Chooses the status byte from the report ID in byte 0. ID 1 on a multi-battery device
        /// over USB reads byte 53, ID 0x11 reads byte 33 for any product, and ID 0x31 on a
        /// multi-battery device over Bluetooth reads byte 54. IDs 1 and 0x31 use the stricter
        /// feature decoding, and 0x11 uses TryReadStatusByte. Any other ID or combination returns
        /// false with a percent of -1.
        /// </summary>
        private static bool TryParseReportBytes(byte[] payload, ushort productId, TransportKind2 transportKind, out int percent,
            out bool charging, out byte statusByte, out int statusByteIndex)
        {
            percent = -1;
            charging = false;
            statusByte = 0;
            statusByteIndex = -1;
            // An empty buffer has no report ID to dispatch on.
            if (payload.Length == 0)
            {
                return false;
            }

            switch (payload[0])
            {
                case 1:
                    if (BatteryProtocol2.IsMultiBatteryDevice(productId) && transportKind == TransportKind2.Usb)
                    {
                        statusByteIndex = FeatureReportLength;
                        return TryParseFeatureReport(payload, statusByteIndex, out percent, out charging,
                            out statusByte);
                    }
                    break;
                case 0x11:
                    statusByteIndex = MlInputReport17Length;
                    return TryReadStatusByte(payload, statusByteIndex, out percent, out charging,
                        out statusByte);
                case 0x31:
                    if (BatteryProtocol2.IsMultiBatteryDevice(productId) && transportKind == TransportKind2.Bluetooth)
                    {
                        statusByteIndex = InputReportLength;
                        return TryParseFeatureReport(payload, statusByteIndex, out percent, out charging,
                            out statusByte);
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Counterpart for WinRT HidInputReport objects: report ID 1 on a multi-battery device
        /// reads byte 53 of the report data, and 0x11 on a bud product reads byte 32. debugBytes
        /// always holds the copied data, even on failure, so callers can log it.
        /// </summary>
        private static bool TryParseInputReport(HidInputReport report, ushort productId, out int percent,
            out bool charging, out byte statusByte, out int statusByteIndex, out byte[] debugBytes)
        {
            percent = -1;
            charging = false;
            statusByte = 0;
            statusByteIndex = -1;
            debugBytes = ReadBuffer(report.Data);

            switch (report.Id)
            {
                case 1:
                    if (BatteryProtocol2.IsMultiBatteryDevice(productId))
                    {
                        statusByteIndex = 53;
                        return TryParseFeatureReport(debugBytes, statusByteIndex, out percent, out charging,
                            out statusByte);
                    }
                    break;
                case 0x11:
                    if (BatteryProtocol2.IsBudsDevice(productId))
                    {
                        statusByteIndex = 32;
                        return TryReadStatusByte(debugBytes, statusByteIndex, out percent, out charging,
                            out statusByte);
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// The low nibble times ten, clamped to 0..100, gives the percent, and bit 0x10 means
        /// charging. Example: 0x17 gives 70% charging, and 0x0C gives 120, clamped to 100%. A
        /// payload too short for the index returns false.
        /// </summary>
        private static bool TryReadStatusByte(byte[] payload, int byteIndex, out int percent, out bool charging,
            out byte statusByte)
        {
            percent = -1;
            charging = false;
            statusByte = 0;
            if (payload.Length <= byteIndex)
            {
                return false;
            }

            statusByte = payload[byteIndex];
            var typed = statusByte & 0x0F;
            charging = (statusByte & 0x10) != 0;
            percent = Math.Clamp(typed * 10, 0, 100);
            return true;
        }

        /// <summary>
        /// Stricter decoding. The low nibble is the level (0..10, times ten) and the high nibble
        /// the charging code (0..2, where 1 or 2 mean charging); anything outside these ranges is
        /// rejected. Example: 0x28 gives 80% charging and 0x05 gives 50% not charging, while 0x3A
        /// fails on its high nibble and 0x0B on its low one.
        /// </summary>
        private static bool TryParseFeatureReport(byte[] payload, int byteIndex, out int percent,
            out bool charging, out byte statusByte)
        {
            percent = -1;
            charging = false;
            statusByte = 0;
            if (payload.Length <= byteIndex)
            {
                return false;
            }

            statusByte = payload[byteIndex];
            var levelCode = statusByte & 0x0F;
            var chargingCode = (statusByte >> 4) & 0x0F;
            if (levelCode > 10 || chargingCode > 2)
            {
                return false;
            }

            percent = Math.Clamp(levelCode * 10, 0, 100);
            charging = chargingCode is >= 1 and <= 2;
            return true;
        }

        /// <summary>
        /// Log helper: an index past the end prints "unavailable" instead of throwing.
        /// </summary>
        private static string FormatByte(byte[] payload, int byteIndex)
        {
            return byteIndex < payload.Length ? $"0x{payload[byteIndex]:X2}" : "unavailable";
        }

        /// <summary>
        /// Copies a WinRT IBuffer into a new byte array of the same length.
        /// </summary>
        private static byte[] ReadBuffer(Windows.Storage.Streams.IBuffer buffer)
        {
            var bytes = new byte[buffer.Length];
            using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer))
            {
                reader.ReadBytes(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// Accepts a WinRT interface only when its lowercased id contains "hid#", the vendor 0x054C
        /// token and a token for one of BatteryProtocol2.SupportedProductIds. reason explains the
        /// outcome for the log. The tokens are formatted with "x4" as lowercase hex, which is why
        /// the id is lowercased first.
        /// </summary>
        private static bool TryGetDeviceIdentity(DeviceInformation device, out string reason)
        {
            var id = (device.Id ?? string.Empty).ToLowerInvariant();
            if (!id.Contains("hid#"))
            {
                reason = "Device is not a HID interface";
                return false;
            }

            // The vendor ID is written as four lowercase hex digits to match the lowercased id.
            if (!ContainsDeviceIdentityToken(id, 0x054C.ToString("x4")))
            {
                reason = $"HID device not VID {0x054C:X4}";
                return false;
            }

            foreach (var pid in BatteryProtocol2.SupportedProductIds)
            {
                if (ContainsDeviceIdentityToken(id, pid.ToString("x4")))
                {
                    reason = $"Recognized HID ProductId {pid:X4}";
                    return true;
                }
            }

            reason = "HID ProductId is outside the supported range";
            return false;
        }

        /// <summary>
        /// Returns the first supported product ID, in SupportedProductIds order, whose token
        /// appears in the lowercased interface id.
        /// </summary>
        private static bool TryGetRegisteredProductId(DeviceInformation device, out ushort productId)
        {
            var id = (device.Id ?? string.Empty).ToLowerInvariant();
            foreach (var candidate in BatteryProtocol2.SupportedProductIds)
            {
                if (ContainsDeviceIdentityToken(id, candidate.ToString("x4")))
                {
                    productId = candidate;
                    return true;
                }
            }

            productId = 0;
            return false;
        }

        /// <summary>
        /// Blank ids, and ids without GamepadDeviceInterfaceGuid, count as USB.
        /// </summary>
        private static TransportKind2 GetTransportKind(string? deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId) || deviceId.IndexOf(GamepadDeviceInterfaceGuid, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return TransportKind2.Usb;
            }

            return TransportKind2.Bluetooth;
        }

        /// <summary>
        /// Uses the same ReportTimingRules check that chose OpenBluetoothDeviceAsync during
        /// enumeration, so those connections take the TryPublish-gated path in the poller.
        /// </summary>
        private static bool IsPersistentDeviceRoute(DeviceConnection subscription) =>
            ReportTimingRules.ShouldAcceptReport(subscription.ProductId, subscription.TransportKind == TransportKind2.Bluetooth);

        /// <summary>
        /// Report ID written into byte 0 of ReadBattery's buffer: 0x11 for bud products, otherwise
        /// 1 on USB and 0x31 on Bluetooth, matching the IDs that TryParseReportBytes accepts.
        /// </summary>
        private static byte GetRequestId(ushort productId, TransportKind2 transportKind)
        {
            if (BatteryProtocol2.IsBudsDevice(productId))
            {
                return 0x11;
            }

            return transportKind != TransportKind2.Bluetooth ? (byte)1 : (byte)0x31;
        }

        /// <summary>
        /// Buffer size for ReadBattery: 64 bytes only for a multi-battery device on USB, 78
        /// otherwise.
        /// </summary>
        private static int GetMaximumRequestLength(ushort productId, TransportKind2 transportKind)
        {
            if (!BatteryProtocol2.IsMultiBatteryDevice(productId) || transportKind != TransportKind2.Usb)
            {
                return 78;
            }

            return 64;
        }

        private static async Task SendInitPacketsAsync(string deviceId)
        {
            await Task.Run(() => SendInitPackets(deviceId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the five packets from BuildInitPackets in order on one handle; the first failure
        /// is logged and stops the remaining packets.
        /// </summary>
        private static void SendInitPackets(string deviceId)
        {
            try
            {
                using var handle = HidFileIo.Open(deviceId);
                Logger.Debug("Sending initialization packets: " + Truncate(deviceId));
                var packets = BuildInitPackets();
                for (var index = 0; index < packets.Length; index++)
                {
                    HidFileIo.WriteReport(handle, packets[index]);
                    Logger.Debug($"Initialization packet {index + 1}/{packets.Length} sent, {packets[index].Length} bytes, route {Truncate(deviceId)}");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Sending initialization packets failed: " + Truncate(deviceId) + ", error " + ex.Message);
            }
        }

        /// <summary>
        /// True when the token occurs in id; a blank id or token is always false. Both have to be
        /// lowercase, because string.Contains compares ordinally.
        /// </summary>
        private static bool ContainsDeviceIdentityToken(string id, string token)
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            return id.Contains(token) || id.Contains("vid_" + token) || id.Contains("pid_" + token) || id.Contains("_" + token) || id.Contains("&" + token);
        }

        /// <summary>
        /// Looks up the cached DeviceInformation for the name; a device missing from _winRtDevices
        /// gets the default name.
        /// </summary>
        private string ResolveDisplayName(string canonicalDeviceId)
        {
            if (!_winRtDevices.TryGetValue(canonicalDeviceId, out var device))
            {
                return "Sony HID device";
            }

            return GetDeviceDisplayName(device);
        }

        /// <summary>
        /// Product 0x0DF2 gets a fixed name whatever its WinRT name is; otherwise the WinRT name is
        /// used, then a default.
        /// </summary>
        private static string GetDeviceDisplayName(DeviceInformation device)
        {
            if (HasProductId(device, 0x0DF2))
            {
                return "DualSense Edge";
            }

            if (!string.IsNullOrWhiteSpace(device.Name))
            {
                return device.Name;
            }

            return "Sony HID device";
        }

        private static bool HasProductId(DeviceInformation device, ushort productId)
        {
            var id = (device.Id ?? string.Empty).ToLowerInvariant();
            return ContainsDeviceIdentityToken(id, productId.ToString("x4"));
        }

        /// <summary>
        /// Reads the extra property requested during enumeration; a missing or null value gives an
        /// empty string, which Truncate logs as "unavailable".
        /// </summary>
        private static string GetInterfaceClassGuid(DeviceInformation device)
        {
            if (device.Properties != null && device.Properties.TryGetValue("System.Devices.InterfaceClassGuid", out var value) && value != null)
            {
                return value.ToString() ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Caps log fields at 360 characters plus "...", and prints "unavailable" for blank values.
        /// </summary>
        private static string Truncate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unavailable";
            }

            if (value.Length > 360)
            {
                return value.Substring(0, 360) + "...";
            }

            return value;
        }

        /// <summary>
        /// Five packets in send order, each given as (byte index, value) pairs on top of
        /// BuildInitPacket's fixed header; the third packet carries only the header and the
        /// checksum.
        /// </summary>
        private static byte[][] BuildInitPackets()
        {
            return new[]
            {
                BuildInitPacket((3, 13), (4, 23), (13, 5), (24, 5)),
                BuildInitPacket((3, 128), (10, 12)),
                BuildInitPacket(),
                BuildInitPacket((4, 8)),
                BuildInitPacket((3, 13), (4, 23), (13, 5), (24, 5), (41, 2), (44, 2), (46, 4))
            };
        }

        /// <summary>
        /// Builds a 78-byte packet with 0x31 in byte 0 and 0x10 in byte 2 and applies the pairs. It
        /// then stores the checksum of bytes 0..73, little-endian, in bytes 74..77. Pair indexes
        /// must stay below 74: indexes 74..77 are overwritten by the checksum, and 78 or more
        /// throws. Example: a checksum of 0x11223344 is stored as 44 33 22 11.
        /// </summary>
        private static byte[] BuildInitPacket(params (int Index, byte Value)[] values)
        {
            var packet = new byte[78];
            packet[0] = 0x31;
            packet[2] = 0x10;
            foreach (var (index, value) in values)
            {
                packet[index] = value;
            }

            var crc = ComputeCrc(packet);
            packet[74] = (byte)crc;
            packet[75] = (byte)(crc >> 8);
            packet[76] = (byte)(crc >> 16);
            packet[77] = (byte)(crc >> 24);
            return packet;
        }

        private static async Task SendStatusRequestAsync(string deviceId)
        {
            await Task.Run(() => SendStatusRequest(deviceId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Opens the interface with the fallback helper and sends the enable report only when the
        /// helper reports opened. It then writes the status request in either case. Failures are
        /// logged, never thrown.
        /// </summary>
        private static void SendStatusRequest(string deviceId)
        {
            try
            {
                // The using declaration closes the handle after the status request, whether or not
                // the enable report was sent.
                using var handle = HidFileIo.OpenWithFallback(deviceId, out var accessMode, out var opened);
                Logger.Debug("Opened HID interface for a status request (" + accessMode + "), route " + Truncate(deviceId));
                if (opened)
                {
                    SendEnableReport(handle, deviceId);
                }
                else
                {
                    Logger.Debug("Skipping the enable report, interface is not writable: " + Truncate(deviceId));
                }

                var request = BuildStatusRequest();
                Logger.Debug($"Sending status request {(byte)0x11:X2}, {request.Length} bytes, data {HexString(request)}, route {Truncate(deviceId)}");
                HidFileIo.WriteReport(handle, request);
                Logger.Debug($"Status request {(byte)0x11:X2} sent, route {Truncate(deviceId)}");
            }
            catch (Exception ex)
            {
                Logger.Warning("Status request failed: " + Truncate(deviceId) + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a 78-byte report with ID 2 and a zero payload through HidFileIo.SendReport; its
        /// own failure is logged without stopping the status request that follows.
        /// </summary>
        private static void SendEnableReport(SafeFileHandle handle, string deviceId)
        {
            try
            {
                var report = new byte[78];
                report[0] = 2;
                HidFileIo.SendReport(handle, report);
                Logger.Debug($"Enable report sent: {Truncate(deviceId)}, Report={report[0]:X2}, {report.Length} bytes, data {HexString(report)}");
            }
            catch (Exception ex)
            {
                Logger.Warning("Enable report failed: " + Truncate(deviceId) + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A 78-byte report with ID 0x11 and set bytes at indexes 1, 3 and 10; the checksum goes
        /// into bytes 74..77 exactly as in BuildInitPacket.
        /// </summary>
        private static byte[] BuildStatusRequest()
        {
            var request = new byte[78];
            request[0] = 0x11;
            request[1] = 0xC4;
            request[3] = 3;
            request[10] = 0x40;
            var crc = ComputeCrc(request);
            request[74] = (byte)crc;
            request[75] = (byte)(crc >> 8);
            request[76] = (byte)(crc >> 16);
            request[77] = (byte)(crc >> 24);
            return request;
        }

        /// <summary>
        /// Checksum over a fixed seed byte followed by every byte except the last four, which hold
        /// the result. The register starts at all ones and is inverted at the end. For a 78-byte
        /// packet that covers the seed plus bytes 0..73.
        /// </summary>
        private static uint ComputeCrc(byte[] packet)
        {
            var crc = uint.MaxValue;
            crc = UpdateCrc(crc, 0xA2);
            for (var index = 0; index < packet.Length - 4; index++)
            {
                crc = UpdateCrc(crc, packet[index]);
            }

            return ~crc;
        }

        /// <summary>
        /// Processes one byte, least significant bit first: the byte is XORed into the register,
        /// then eight times the register shifts right and takes the polynomial when the bit shifted
        /// out was 1.
        /// </summary>
        private static uint UpdateCrc(uint crc, byte value)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1u) != 0u ? (crc >> 1) ^ Crc32Polynomial : crc >> 1;
            }

            return crc;
        }

        /// <summary>
        /// Drops each subscription whose interface id is missing from the current enumeration,
        /// detaching and disposing its listener. The cached name, the publish history and the
        /// context entry go only when no current interface has the same canonical id. A device that
        /// merely changed interface therefore keeps its UI entry.
        /// </summary>
        private void PruneRemovedDevices(IReadOnlySet<string> currentInterfaceIds, IReadOnlySet<string> currentCanonicalIds, IBatteryProviderContext context)
        {
            // A subscription whose interface is still listed, or that another thread has already
            // removed, is left alone.
            foreach (var current in _winRtSubscriptions)
            {
                if (currentInterfaceIds.Contains(current.Key) || !_winRtSubscriptions.TryRemove(current.Key, out var subscription))
                {
                    continue;
                }

                CleanupWinRtSubscription(subscription);
                Logger.Debug($"Stopped HID listener ({subscription.AccessKind}), route {Truncate(subscription.InterfaceId)}");
                if (!currentCanonicalIds.Contains(subscription.CanonicalDeviceId))
                {
                    _winRtDevices.TryRemove(subscription.CanonicalDeviceId, out _);
                    _reportStates.TryRemove(subscription.CanonicalDeviceId, out _);
                    context.RemoveDevice(subscription.CanonicalDeviceId);
                    Logger.Debug("Cleaned up WinRT HID state: " + Truncate(subscription.CanonicalDeviceId));
                }
            }
        }

        /// <summary>
        /// Detaches and disposes every WinRT listener and clears the name and publish caches. It
        /// does not call RemoveDevice, so the context keeps its entries.
        /// </summary>
        private void CleanupAllHidSubscriptions()
        {
            foreach (var (id, subscription) in _winRtSubscriptions)
            {
                // TryRemove stops a listener from being cleaned up twice when another thread
                // removed it first.
                if (_winRtSubscriptions.TryRemove(id, out var removed))
                {
                    CleanupWinRtSubscription(removed);
                    Logger.Debug($"Cleaned up HID listener ({removed.AccessKind}), route {Truncate(removed.InterfaceId)}");
                }
            }
            _winRtDevices.Clear();
            _reportStates.Clear();
        }

        /// <summary>
        /// Interface-only connections hold nothing to release. The handler is detached before
        /// disposal so no further reports reach HandleInputReport. Each step swallows its own
        /// error, so a failed detach still disposes.
        /// </summary>
        private static void CleanupWinRtSubscription(DeviceConnection subscription)
        {
            if (subscription.WinRtDevice == null || subscription.WinRtHandler == null)
            {
                return;
            }

            try
            {
                subscription.WinRtDevice.InputReportReceived -= subscription.WinRtHandler;
            }
            catch
            {
            }

            try
            {
                subscription.WinRtDevice.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Releases the WinRT listeners first and then the gate that enumeration waits on.
        /// </summary>
        public void Dispose()
        {
            CleanupAllHidSubscriptions();
            _gate.Dispose();
        }

        /// <summary>
        /// Tracking record for the HidSharp and serial routes, kept across scans. Only RunScan sets
        /// IsVerified, and RunRefresh queries only verified entries.
        /// </summary>
        private sealed class DeviceState
        {
            public DeviceState(string deviceId)
            {
                DeviceId = deviceId;
            }

            public string DeviceId { get; }
            public string DisplayName { get; set; } = "Sony device";
            public ProtocolKind2 ProtocolKind { get; set; }
            /// <summary>
            /// Path of the interface that last answered, which TryVerifyCandidates ranks first.
            /// </summary>
            public string PreferredDevicePath { get; set; } = string.Empty;
            public ushort ProductId { get; set; }
            public bool IsVerified { get; set; }
            /// <summary>
            /// Set together with IsVerified once a reading has been published, so scans skip the
            /// placeholder for that device.
            /// </summary>
            public bool UiReported { get; set; }
        }

        /// <summary>
        /// One WinRT interface route: either interface-only, read through file handles, or holding
        /// an opened HidDevice plus its InputReportReceived handler. The two factories fix
        /// AccessKind. The private counters coordinate HandleInputReport with the poller through
        /// TryClaim and TryPublish.
        /// </summary>
        private sealed class DeviceConnection
        {
            /// <summary>
            /// Stays 0 until TryClaim runs; Interlocked and Volatile access keep the event thread
            /// and the poll thread consistent about it.
            /// </summary>
            private int _cleaned;
            /// <summary>
            /// Tick time of the last accepted TryPublish, updated by compare-and-swap.
            /// </summary>
            private long _lastReportAcceptedAt;
            /// <summary>
            /// Tick time of creation, passed to ReportTimingRules and used for the start-up window
            /// in TryPublish's reason.
            /// </summary>
            private readonly long _createdAt = Environment.TickCount64;

            private DeviceConnection(string canonicalDeviceId, ushort productId, TransportKind2 transportKind,
                string interfaceId, AccessKind2 accessKind,
                HidDevice? winRtDevice,
                TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs>? winRtHandler,
                bool isReadWrite)
            {
                CanonicalDeviceId = canonicalDeviceId;
                ProductId = productId;
                TransportKind = transportKind;
                InterfaceId = interfaceId;
                AccessKind = accessKind;
                WinRtDevice = winRtDevice;
                WinRtHandler = winRtHandler;
                IsReadWrite = isReadWrite;
            }

            public static DeviceConnection CreateForInterface(string canonicalDeviceId, ushort productId, TransportKind2 transportKind, string interfaceId)
                => new(canonicalDeviceId, productId, transportKind, interfaceId, AccessKind2.ReadOnly, null, null, false);

            public static DeviceConnection CreateForWinRtDevice(HidDevice device,
                TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs> handler,
                string canonicalId, ushort productId, TransportKind2 transportKind,
                string interfaceId, bool isReadWrite)
                => new(canonicalId, productId, transportKind, interfaceId, AccessKind2.ReadWrite, device, handler, isReadWrite);

            public string CanonicalDeviceId { get; }
            public ushort ProductId { get; }
            public TransportKind2 TransportKind { get; }
            public string InterfaceId { get; }
            public AccessKind2 AccessKind { get; }
            public HidDevice? WinRtDevice { get; }
            public TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs>? WinRtHandler { get; }
            public bool IsReadWrite { get; }

            /// <summary>
            /// Returns true only for the first caller, setting the flag to 1 atomically.
            /// </summary>
            public bool TryClaim() => Interlocked.Exchange(ref _cleaned, 1) == 0;

            /// <summary>
            /// Asks ReportTimingRules.ShouldPublishBattery whether a direct read is allowed. It
            /// passes whether a listener runs, the claim flag, the creation time and the last
            /// accepted time. On refusal, reason names the likely case, with the first 3000 ms
            /// after creation reported as the listener start-up window. On approval a
            /// compare-and-swap stores now, so of two threads that read the same last time, only
            /// one is accepted.
            /// </summary>
            public bool TryPublish(long now, out string reason)
            {
                var hasRunningListener = WinRtDevice != null && WinRtHandler != null;
                var cleaned = Volatile.Read(ref _cleaned) != 0;
                var lastAccepted = Interlocked.Read(ref _lastReportAcceptedAt);
                if (!ReportTimingRules.ShouldPublishBattery(hasRunningListener, cleaned, _createdAt,
                        lastAccepted, now))
                {
                    reason = cleaned
                        ? "stale, cleanup pending"
                        : hasRunningListener && now - _createdAt < 3000
                            ? "debounced while the listener starts"
                            : "stale report";
                    return false;
                }

                if (Interlocked.CompareExchange(ref _lastReportAcceptedAt, now, lastAccepted) != lastAccepted)
                {
                    reason = "another read was accepted first";
                    return false;
                }

                reason = hasRunningListener
                    ? "accepted"
                    : "accepted without a listener";
                return true;
            }
        }

        /// <summary>
        /// Result of the WinRT and file-handle reads, separate from the
        /// BatteryProtocol.BatteryReading used by the HidSharp and serial probes; a percent of -1
        /// marks failure.
        /// </summary>
        private readonly record struct BatteryReading(int Percent, bool IsCharging)
        {
            /// <summary>
            /// Shared failure value; Success is false because its percent is -1.
            /// </summary>
            public static BatteryReading Failed { get; } = new(-1, false);

            public bool Success => Percent >= 0;
        }

        /// <summary>
        /// Last published values per device. LastPercent starts at int.MinValue, so the first real
        /// reading always counts as changed.
        /// </summary>
        private sealed class PublishState
        {
            public object Sync { get; } = new();
            public int LastPercent { get; set; } = int.MinValue;
            public bool LastCharging { get; set; }
            public long LastPublishMs { get; set; }
        }

        /// <summary>
        /// Why TryQueryUsbDevice failed: PairFailed when the serial port probe failed, ReadFailed
        /// when the reply did not parse, and None otherwise.
        /// </summary>
        private enum ConnectResult
        {
            None = 0,
            PairFailed = 1,
            ReadFailed = 2,
        }

        /// <summary>
        /// Usb is also the result for any interface id that GetTransportKind cannot place as
        /// Bluetooth.
        /// </summary>
        private enum TransportKind2
        {
            Usb = 0,
            Bluetooth = 1,
        }

        /// <summary>
        /// Hid marks a HidSharp family and Pnp a USB record read over serial ports; RunRefresh
        /// picks the query route by this value.
        /// </summary>
        private enum ProtocolKind2
        {
            Hid = 0,
            Pnp = 1,
        }

        /// <summary>
        /// ReadWrite means the connection holds an opened HidDevice, even one opened read-only;
        /// ReadOnly means interface-only.
        /// </summary>
        private enum AccessKind2
        {
            ReadOnly = 0,
            ReadWrite = 1,
        }
    }
}
