/*
 * Reads the battery level of a Betop gamepad over HID and reports it to the battery provider
 * context. Each poll is serialized by a semaphore, refreshes two helper discovery objects, looks
 * up device serial GUIDs, then does the blocking HID work on the thread pool. That work finds
 * receiver HID entries and groups them by physical key, registers one device per group, and may
 * send a vibration activation so the controller interface appears. It then writes a query frame to
 * each controller interface and reads reports until a battery frame parses. Per-key DeviceState
 * entries in _devices carry verification, the last reading and the preferred path between polls,
 * and a final pass holds, keeps or removes entries that were not seen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using BatteryProtocol;
using BatteryProviders;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;
using AppSettings = App.Controls.AppSettings;

namespace App.Aula.HidTransport;

/// <summary>
/// Holds state that persists across polls, so one instance should serve every poll; polls never
/// overlap because of _pollGate.
/// </summary>
public sealed class BetopBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Receiver IDs select the HID entries that are grouped and registered; the controller IDs
    /// below select the interfaces that are actually probed for a battery frame.
    /// </summary>
    private const int ReceiverVendorId = 0x045E;
    private const ushort ReceiverProductId = 0x028E;
    private const int ControllerVendorId = 0x20BC;
    private const ushort ControllerProductId = 0x507F;
    /// <summary>
    /// Number of open, write and read cycles ProbeDevice makes on one interface, with a 250 ms
    /// pause between cycles.
    /// </summary>
    private const int AttemptCount = 2;

    /// <summary>
    /// Supplies the ScanOptions that RetireStale passes to the hold decision.
    /// </summary>
    private readonly ControllerPresenceSource _controllerPresence;

    /// <summary>
    /// Uses the default ControllerPresence; the internal constructor lets another presence source
    /// be supplied.
    /// </summary>
    public BetopBatteryProvider()
        : this(new ControllerPresence())
    {
    }

    /// <summary>
    /// Both helpers are refreshed at the start of every poll, and their PresentDeviceIds are merged
    /// into the desired id set that RetireStale sends to the context.
    /// </summary>
    private readonly BatteryDiscovery _kunPengDiscovery = new();
    private readonly DeviceScanner    _receiverScanner = new();
    /// <summary>
    /// Single-slot gate, so only one poll at a time mutates _devices and opens HID streams.
    /// </summary>
    private readonly SemaphoreSlim     _pollGate  = new(1, 1);
    /// <summary>
    /// Keyed by the prefixed group key from GroupByPhysicalKey and compared case-insensitively, so
    /// keys differing only in case share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> _devices = new(StringComparer.OrdinalIgnoreCase);

    internal BetopBatteryProvider(ControllerPresenceSource controllerPresence)
    {
        _controllerPresence = controllerPresence ?? throw new ArgumentNullException(nameof(controllerPresence));
    }

    /// <summary>
    /// Read on every use, so a settings change affects the next log line without a restart.
    /// </summary>
    private static bool VerboseProtocolLogs => AppSettings.EnableVerboseTrace;

    public string Name => "Betop";

    /// <summary>
    /// Passes no round id, so this poll records no round and sends no battery-level notification.
    /// </summary>
    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return PollAsync(context, null, ct);
    }

    /// <summary>
    /// Same poll as a scan, but with a round id that is recorded on each device and sent through
    /// NotifyBatteryLevel.
    /// </summary>
    public Task ReportValueAsync(
        IBatteryProviderContext context,
        int roundId,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return PollAsync(context, roundId, ct);
    }

    private async Task PollAsync(
        IBatteryProviderContext context,
        int? roundId,
        CancellationToken ct)
    {
        // Checked before the wait and again after it, so a poll that queued behind another still
        // stops if cancellation or a pause arrived while it waited.
        ct.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        await _pollGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            await PollCoreAsync(context, roundId, ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a poll that throws does not block every later poll.
            _pollGate.Release();
        }
    }

    private async Task PollCoreAsync(
        IBatteryProviderContext context,
        int? roundId,
        CancellationToken ct)
    {
        // Failures here are not caught and end the poll, unlike the receiver scan below, whose
        // failures are only logged.
        await _kunPengDiscovery.RefreshDeviceIdsAsync(context, roundId, ct).ConfigureAwait(false);

        try
        {
            await _receiverScanner.ScanAsync(context, roundId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn("Betop: receiver scan failed: " + ex.Message);
        }

        IReadOnlyDictionary<string, Guid> serials;
        try
        {
            // If the lookup fails, device keys are resolved against an empty map instead, and the
            // round continues.
            serials = await UsbCapture.DeviceScanner.ScanGuidsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not PauseBlockedException && ex is not OperationCanceledException)
        {
            Logger.Warn("Betop: device serial lookup failed: " + ex.GetType().Name + ": " + ex.Message);
            serials = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        }

        // RunRefresh sleeps and does synchronous HID I/O, so it runs on the thread pool; passing
        // ct keeps it from starting if the token is already cancelled.
        await Task.Run(() => RunRefresh(context, roundId, serials, ct), ct).ConfigureAwait(false);
    }

    private void RunRefresh(
        IBatteryProviderContext context,
        int? roundId,
        IReadOnlyDictionary<string, Guid> serials,
        CancellationToken ct)
    {
        // Random eight-character label that ties together the log lines of one round.
        var roundLabel = Guid.NewGuid().ToString("N").Substring(0, 8);
        List<HidDevice> controllers;
        Dictionary<string, List<HidDevice>> groups;
        // If enumeration fails, the round ends here, before RetireStale, so no device is removed
        // or held because of a failed enumeration; pause exceptions still propagate.
        try
        {
            var devices    = DiscoverReceivers();
            controllers   = DiscoverPresentControllers();
            groups         = GroupByPhysicalKey(devices, serials);

            if (VerboseProtocolLogs)
            {
                Logger.Debug(
                    $"[{roundLabel}] Betop: receiver VID_{ReceiverVendorId:X4}/PID_{ReceiverProductId:X4} " +
                    $"matched {devices.Count} device(s); " +
                    $"controller VID_{ControllerVendorId:X4}/PID_{ControllerProductId:X4} " +
                    $"({controllers.Count} visible present entry/entries); groups={groups.Count} round={FormatRound(roundId)}");
            }
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warn($"[{roundLabel}] Betop: DeviceList.GetHidDevices() failed: {ex.GetType().Name}: {ex.Message}");
            return;
        }

        // A visible controller interface refreshes the identity time of all verified entries,
        // keeping them inside the 15 second recent window.
        if (controllers.Count > 0)
        {
            MarkVerifiedDevicesSeen();
        }

        // Each group holds the receiver interfaces that share one physical key, best-scored first.
        foreach (var (physicalKey, sameSerialDevices) in groups)
        {
            ct.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            if (sameSerialDevices.Count == 0)
            {
                continue;
            }

            // The best-ranked interface supplies the vendor and product IDs and the physical key
            // for registration.
            var firstDev = sameSerialDevices[0];
            var modelKey = "Betop Controller";
            // A key with no verified state takes over a verified entry whose key is absent from
            // this round. Example: "betop:A" is verified, and this round only "betop:B" is found,
            // so the state moves to B and keeps its DeviceId and last reading. Only the first such
            // entry is moved, and an unverified entry already at this key is replaced by it.
            if (!_devices.TryGetValue(physicalKey, out var runtimeDevice) || !runtimeDevice.IsVerified)
            {
                var oldEntry = _devices.FirstOrDefault(kv => kv.Value.IsVerified && !groups.ContainsKey(kv.Key));
                runtimeDevice = oldEntry.Value ?? runtimeDevice ?? new DeviceState(physicalKey, modelKey);
                if (oldEntry.Value != null)
                {
                    _devices.TryRemove(oldEntry.Key, out _);
                    // The stored path belongs to the old key, so it is cleared to keep
                    // DevicePathScore from favoring it.
                    runtimeDevice.PreferredDevicePath = string.Empty;
                    Logger.Debug($"Betop: canonicalized[{oldEntry.Key}→{physicalKey}] {runtimeDevice.DeviceId}");
                }
                _devices[physicalKey] = runtimeDevice;
            }

            // Also marks the identity as seen now.
            runtimeDevice.UpdateDisplayName(modelKey);
            // Unprefixed key, used when held readings are reported; the _devices key carries the
            // "betop" prefix.
            runtimeDevice.PresencePhysicalKey = UsbCapture.DeviceScanner.ResolveDeviceKey(firstDev, serials);
            // CandidateDeviceId is the state's DeviceId, which after a takeover can differ from
            // the physical key registered here.
            context.RegisterDevice(new DeviceRegistration
            {
                PluginId = GamepadPlugin.Metadata.Id,
                Source = DeviceSource.Betop,
                PhysicalKey = UsbCapture.DeviceScanner.ResolveDeviceKey(firstDev, serials),
                VendorId = (ushort)firstDev.VendorID,
                ProductId = (ushort)firstDev.ProductID,
                RoleKey = "gamepad",
                ModelKey = modelKey,
                CandidateDeviceId = runtimeDevice.DeviceId,
                CandidateDisplayName = modelKey,
                MatchType = MatchKind.Direct,
            });

            // Only polls started through ReportValueAsync have a round id to record and notify.
            if (roundId.HasValue)
            {
                runtimeDevice.LastBatteryReadRoundId = roundId.Value;
                context.NotifyBatteryLevel(runtimeDevice.DeviceId, roundId.Value);
            }

            if (VerboseProtocolLogs)
            {
                foreach (var d in sameSerialDevices)
                {
                    Logger.Debug(
                        $"[{roundLabel}] Betop: candidate {modelKey} {d.VendorID:X4}/{d.ProductID:X4} " +
                        $"inReport={d.GetMaxInputReportLength()} outReport={d.GetMaxOutputReportLength()} " +
                        $"feature={d.GetMaxFeatureReportLength()} path={d.DevicePath ?? "unknown"}");
                }
            }

            // A successful read sets IsVerified when the percent is 0 to 100. A failed read
            // reports a verified device as held at its last known percent, and reports nothing for
            // an unverified one.
            if (TryReadDeviceBattery(sameSerialDevices, runtimeDevice, roundLabel, ct, out var resolved))
            {
                runtimeDevice.RecordBatteryReading(resolved.Percent, resolved.RawBattery);
                ReportBattery(context, runtimeDevice, resolved.Percent, false);
                Logger.Debug($"[{roundLabel}] Betop: OK {runtimeDevice.DisplayName} PID_{runtimeDevice.ProductId:X4} {resolved.Percent}%, raw=0x{resolved.RawBattery:X2} [{runtimeDevice.DeviceId}]");
            }
            else
            {
                // The read loop exits quietly when cancelled and returns false, so this turns
                // cancellation into an exception rather than a held report.
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                Logger.Debug($"[{roundLabel}] Betop: {runtimeDevice.DisplayName} battery frame not matched [{runtimeDevice.DeviceId}] verified={runtimeDevice.IsVerified}");
                if (runtimeDevice.IsVerified)
                {
                    ReportVerifiedBattery(context, runtimeDevice);
                }
            }
        }

        ct.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        // Seen keys are this round's group keys; controller presence is taken from the enumeration
        // at the start of the round, not after any activation.
        RetireStale(
            groups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase),
            controllers.Count > 0,
            context,
            _controllerPresence.GetScanOptions(ct));
    }

    /// <summary>
    /// Receivers with an output report length of at least 8 come first, then the rest by device
    /// path.
    /// </summary>
    private static List<HidDevice> DiscoverReceivers()
        => DeviceList.Local.GetHidDevices()
            .Where(static d => d.VendorID == ReceiverVendorId && d.ProductID == ReceiverProductId)
            .Where(UsbCapture.DeviceScanner.IsUsbDevice)
            .OrderByDescending(static d => d.GetMaxOutputReportLength() >= 8)
            .ThenBy(static d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Unordered; ProbeControllers ranks the result itself.
    /// </summary>
    private static List<HidDevice> DiscoverPresentControllers()
        => DeviceList.Local.GetHidDevices()
            .Where(static d => d.VendorID == ControllerVendorId && d.ProductID == ControllerProductId)
            .Where(UsbCapture.DeviceScanner.IsUsbDevice)
            .ToList();

    /// <summary>
    /// Groups on CombineKey("betop", resolved key), then sorts each group by DeviceScore, known
    /// product id, product id and path, all descending or ascending as listed.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> GroupByPhysicalKey(
        IEnumerable<HidDevice> devices,
        IReadOnlyDictionary<string, Guid> serials)
        => devices
            .GroupBy(
                d => UsbCapture.DeviceScanner.CombineKey("betop", UsbCapture.DeviceScanner.ResolveDeviceKey(d, serials)),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                static g => g.Key,
                static g => g
                    .OrderByDescending(DeviceScore)
                    .ThenByDescending(static d => ProtocolConstants.IsKnownProductId(d.ProductID))
                    .ThenBy(static d => d.ProductID)
                    .ThenBy(static d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The preferred path adds 1000, more than the highest possible DeviceScore of 388, so the last
    /// successful interface is always tried first. The first interface that yields a battery frame
    /// becomes the preferred path, and its product id and name are stored on the state.
    /// </summary>
    private static bool ProbeControllers(IReadOnlyList<HidDevice> candidates, DeviceState deviceState, CancellationToken ct, out BatteryReading result)
    {
        result = default;
        var orderedCandidates = candidates
            .OrderByDescending(device => DeviceScore(device) + DevicePathScore(device, deviceState.PreferredDevicePath))
            .ThenByDescending(static d => ProtocolConstants.IsKnownProductId(d.ProductID))
            .ThenBy(static d => d.ProductID)
            .ThenBy(static d => d.DevicePath, StringComparer.OrdinalIgnoreCase);

        foreach (var device in orderedCandidates)
        {
            ct.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            if (ProbeDevice(device, deviceState, ct, out result))
            {
                deviceState.PreferredDevicePath = device.DevicePath ?? string.Empty;
                deviceState.ProductId = (ushort)device.ProductID;
                deviceState.DisplayName = ProductName(device.ProductID);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Enumerates controller interfaces again rather than reusing the round's list. With none
    /// present, it sends the activation, waits 1 s and looks again. If a controller is then
    /// visible, it waits a further 150 ms before probing.
    /// </summary>
    private static bool TryReadDeviceBattery(IReadOnlyList<HidDevice> candidates, DeviceState deviceState, string roundLabel, CancellationToken ct, out BatteryReading result)
    {
        result = default;
        var controllers = DiscoverPresentControllers();
        if (controllers.Count == 0)
        {
            if (VerboseProtocolLogs)
            {
                Logger.Debug($"[{roundLabel}] Betop: no controller present, sending activation for {candidates.Count} candidate(s)");
            }

            if (!SendActivation(candidates, roundLabel, ct))
            {
                return false;
            }

            Thread.Sleep(1000);
            controllers = DiscoverPresentControllers();
        }

        if (controllers.Count == 0)
        {
            Logger.Debug($"[{roundLabel}] Betop: controller did not appear VID_{ControllerVendorId:X4}/PID_{ControllerProductId:X4}");
            return false;
        }

        Thread.Sleep(150);
        if (VerboseProtocolLogs)
        {
            foreach (var device in controllers)
            {
                Logger.Debug($"[{roundLabel}] Betop: controller {device.VendorID:X4}/{device.ProductID:X4} inReport={device.GetMaxInputReportLength()} outReport={device.GetMaxOutputReportLength()} feature={device.GetMaxFeatureReportLength()} path={device.DevicePath ?? "unknown"}");
            }
        }

        return ProbeControllers(controllers, deviceState, ct, out result);
    }

    /// <summary>
    /// Sends the split activation commands as a vibration and refreshes DeviceProtocol4's expiry
    /// only when sending succeeds; a false result makes the caller skip the 1 s wait.
    /// </summary>
    private static bool SendActivation(IReadOnlyList<HidDevice> candidates, string roundLabel, CancellationToken ct)
    {
        var commands = ProtocolConstants.SplitActivationCommands();
        var sent = RumbleController.TrySendVibration(commands, roundLabel, ct);
        if (sent)
        {
            DeviceProtocol4.RefreshExpiry();
        }
        return sent;
    }

    /// <summary>
    /// Skips interfaces with output reports under 64 bytes or input reports under 8. Each attempt
    /// opens a fresh stream with 250 ms timeouts, writes the query prefix and reads reports. A
    /// timeout leads to a retry; any other error gives up on this interface so the next candidate
    /// is tried, while pause exceptions propagate.
    /// </summary>
    private static bool ProbeDevice(HidDevice device, DeviceState deviceState, CancellationToken ct, out BatteryReading result)
    {
        result = default;
        var attemptId = Guid.NewGuid().ToString("N").Substring(0, 8);
        var inReport = device.GetMaxInputReportLength();
        var outReport = device.GetMaxOutputReportLength();
        var devicePath = device.DevicePath ?? string.Empty;

        if (outReport < 64 || inReport < 8)
        {
            Logger.Debug($"[{attemptId}] Betop: skipped, report lengths too small inReport={inReport} outReport={outReport} path={devicePath}");
            return false;
        }

        var frame = ProtocolConstants.CreateQueryPrefix();
        for (var attempt = 1; attempt <= AttemptCount; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            try
            {
                var stream = device.Open();
                try
                {
                    stream.ReadTimeout = 250;
                    stream.WriteTimeout = 250;

                    if (VerboseProtocolLogs)
                    {
                        Logger.Debug($"[{attemptId}] Betop: bounded write attempt={attempt}/{AttemptCount} payloadLength={frame.Length} path={devicePath}");
                    }

                    stream.Write(frame);
                    if (TryReadBatteryFrame(stream, inReport, deviceState, attemptId, devicePath, ct, out result))
                    {
                        return true;
                    }
                }
                finally
                {
                    // The stream is disposed after each attempt, so the retry opens the device
                    // again.
                    stream?.Dispose();
                }
            }
            catch (TimeoutException ex)
            {
                Logger.Debug($"[{attemptId}] Betop: bounded write timeout attempt={attempt}/{AttemptCount} path={devicePath} detail={ex.Message}");
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Debug($"[{attemptId}] Betop: bounded HidStream probe failed: {ex.GetType().Name}: {ex.Message} path={devicePath}");
                return false;
            }

            if (attempt < AttemptCount)
            {
                Thread.Sleep(250);
            }
        }

        Logger.Debug($"[{attemptId}] Betop: exhausted {AttemptCount} attempt(s); no battery frame verified path={devicePath}");
        return false;
    }

    /// <summary>
    /// Reads for at most 1 s of stopwatch time. Each read blocks up to the 250 ms ReadTimeout and
    /// is followed by a 50 ms pause, so roughly four timed-out reads fit. Reports that do not parse
    /// are skipped, and lastDetail keeps the parser's latest reason for the closing log line.
    /// </summary>
    private static bool TryReadBatteryFrame(HidStream stream, int inputReportLength, DeviceState device, string attemptId, string devicePath, CancellationToken ct, out BatteryReading result)
    {
        result = default;
        // Buffer is at least 64 bytes, or the input report length when that is larger.
        var readLength = Math.Max(inputReportLength, 64);
        var sw = Stopwatch.StartNew();
        var sampleCount = 0;
        var lastDetail = "Betop report timeout";

        while (!ct.IsCancellationRequested && sw.ElapsedMilliseconds < 1000)
        {
            sampleCount++;
            // A fresh zeroed buffer per sample, so bytes past bytesRead are never left over from
            // an earlier report.
            var packet = new byte[readLength];
            try
            {
                var bytesRead = stream.Read(packet, 0, packet.Length);
                if (bytesRead <= 0)
                {
                    // Skips the 50 ms pause; the stopwatch still bounds the loop.
                    continue;
                }

                if (VerboseProtocolLogs)
                {
                    Logger.Debug($"[{attemptId}] Betop: vendor report sample={sampleCount} len={bytesRead} data={FormatBufferAsHex(packet, bytesRead)}");
                }

                if (ProtocolConstants.TryParseBattery(packet, bytesRead, out var battery, out lastDetail))
                {
                    result = new BatteryReading(battery.Percent, battery.RawBattery);
                    if (VerboseProtocolLogs)
                    {
                        Logger.Debug($"[{attemptId}] Betop: battery matched len={bytesRead} battery={battery.Percent}% reportByte[7]=0x{battery.RawBattery:X2}");
                    }
                    return true;
                }
            }
            catch (TimeoutException)
            {
                lastDetail = "read timeout";
            }

            if (sw.ElapsedMilliseconds < 1000)
            {
                Thread.Sleep(50);
            }
        }

        Logger.Debug($"[{attemptId}] Betop: report timeout, detail={lastDetail}, verified={device.IsVerified} path={devicePath}");
        return false;
    }

    /// <summary>
    /// Ranks interfaces by report sizes. Example: output 64, input 64 and a known product id give
    /// 120+120+20+64+64 = 388; output 0, input 8 and an unknown id give 60+8 = 68.
    /// </summary>
    private static int DeviceScore(HidDevice device)
    {
        var score = 0;
        if (device.GetMaxOutputReportLength() >= 64)
        {
            score += 120;
        }

        if (device.GetMaxInputReportLength() >= 64)
        {
            score += 120;
        }
        else if (device.GetMaxInputReportLength() >= 8)
        {
            score += 60;
        }

        if (ProtocolConstants.IsKnownProductId(device.ProductID))
        {
            score += 20;
        }

        score += Math.Min(device.GetMaxInputReportLength(), 64);
        score += Math.Min(device.GetMaxOutputReportLength(), 64);
        return score;
    }

    /// <summary>
    /// Bonus for the interface that last produced a battery frame; empty or non-matching paths
    /// score 0.
    /// </summary>
    private static int DevicePathScore(HidDevice device, string preferredDevicePath)
    {
        if (string.IsNullOrEmpty(preferredDevicePath) || !string.Equals(device.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        return 1_000;
    }

    private static string ProductName(int productId)
        => ProtocolConstants.GetDeviceName(productId);

    /// <summary>
    /// Refreshes the identity time of verified entries only.
    /// </summary>
    private void MarkVerifiedDevicesSeen()
    {
        foreach (var device in _devices.Values)
        {
            if (device.IsVerified)
            {
                device.MarkIdentitySeen();
            }
        }
    }

    /// <summary>
    /// For each entry not seen this round: hold it when BatteryStateEvaluator says so; otherwise
    /// keep it if it is verified with a recent identity; otherwise remove it and tell the context.
    /// It then sends the desired id set, logging failures other than pause exceptions.
    /// </summary>
    private void RetireStale(
        IReadOnlySet<string> seenIds,
        bool directControllerPresent,
        IBatteryProviderContext context,
        ScanOptions options)
    {
        // Loops over a snapshot, so entries can be removed inside the loop; a present controller
        // refreshes every entry's identity time, seen or not.
        foreach (var pair in _devices.ToArray())
        {
            if (directControllerPresent)
            {
                pair.Value.MarkIdentitySeen();
            }

            if (seenIds.Contains(pair.Key))
            {
                continue;
            }

            // No transport identities are supplied, so the decision rests on verification, hold
            // duration and options.
            if (BatteryStateEvaluator.ShouldHold(
                pair.Value.IsVerified,
                PluginDefaults.HoldDuration,
                options,
                Array.Empty<TransportIdentity>(),
                out var reason))
            {
                ReportVerifiedBattery(context, pair.Value);
                Logger.Debug("Betop: hidden " + pair.Value.DeviceId + " reason=" + reason);
            }
            else if (pair.Value.IsVerified && pair.Value.HasRecentIdentity)
            {
                Logger.Debug($"Betop: unchanged, identity-fresh controllerPresent={directControllerPresent} name={pair.Value.DisplayName} [{pair.Value.DeviceId}]");
            }
            else if (_devices.TryRemove(pair.Key, out var removed))
            {
                Logger.Debug("Betop: removed " + removed.DisplayName + " [" + removed.DeviceId);
                context.RemoveDevice(removed.DeviceId);
            }
        }

        try
        {
            // Only verified Betop states join the desired set, together with both helpers' present
            // ids, so registered but unverified states are left out.
            var desired = _devices.Values
                .Where(static d => d.IsVerified)
                .Select(static d => d.DeviceId)
                .Concat(_kunPengDiscovery.PresentDeviceIds)
                .Concat(_receiverScanner.PresentDeviceIds)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Blocks on the async call; this runs on the thread pool inside RunRefresh.
            context.RefreshSourceAsync(DeviceSource.Betop, desired).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warn("Betop: desired-id sync failed; error=" + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Reports the last known percent as held for the hold duration, under the unprefixed presence
    /// key.
    /// </summary>
    private static void ReportVerifiedBattery(IBatteryProviderContext context, DeviceState device)
    {
        BatteryStateStore.ReportHeld(
            context,
            GamepadPlugin.Metadata.Id,
            DeviceSource.Betop,
            device.PresencePhysicalKey,
            device.DeviceId,
            device.DisplayName,
            device.LastBatteryPercent,
            PluginDefaults.HoldDuration);
    }

    /// <summary>
    /// Percents outside 0 to 100 are sent as -1; the only call passes removeMissing as false.
    /// </summary>
    private static void ReportBattery(IBatteryProviderContext context, DeviceState device, int percent, bool removeMissing)
    {
        context.UpsertDevice(
            device.DisplayName,
            device.DeviceId,
            percent >= 0 && percent <= 100 ? percent : -1,
            "HID",
            DeviceSource.Betop,
            false,
            removeMissing,
            false,
            false,
            false,
            null);
    }

    /// <summary>
    /// Null round ids log as "n/a".
    /// </summary>
    private static string FormatRound(int? value)
        => value?.ToString() ?? "n/a";

    /// <summary>
    /// Clamps the count to the range from 0 to the buffer length. Example: buffer {0x01, 0xAB} with
    /// valid 5 gives "01 AB", and valid -1 gives an empty string.
    /// </summary>
    private static string FormatBufferAsHex(byte[] buffer, int valid)
    {
        var bytes = Math.Min(buffer.Length, Math.Max(0, valid));
        return string.Join(" ", buffer.Take(bytes).Select(static b => b.ToString("X2")));
    }

    /// <summary>
    /// Parsed percent plus the raw battery byte from the report.
    /// </summary>
    private readonly record struct BatteryReading(int Percent, byte RawBattery);

    /// <summary>
    /// Mutable per-controller state. DeviceId is fixed at creation and survives a takeover under a
    /// new key.
    /// </summary>
    private sealed class DeviceState(string deviceId, string displayName)
    {
        public string DeviceId { get; } = deviceId;

        public string DisplayName { get; set; } = displayName;

        public string PresencePhysicalKey { get; set; } = string.Empty;

        public ushort ProductId { get; set; }

        public string PreferredDevicePath { get; set; } = string.Empty;

        public bool IsVerified { get; private set; }

        public int LastBatteryPercent { get; private set; }

        public byte LastRawBattery { get; private set; }

        /// <summary>
        /// Stays -1 until a poll with a round id passes; it is written and never read.
        /// </summary>
        public int LastBatteryReadRoundId { get; set; } = -1;

        /// <summary>
        /// Starts at creation time, so a new entry counts as recent for its first 15 seconds.
        /// </summary>
        public DateTime LastIdentitySeenUtc { get; private set; } = DateTime.UtcNow;

        /// <summary>
        /// True within 15000 ms of the last identity mark.
        /// </summary>
        public bool HasRecentIdentity
            => DateTime.UtcNow - LastIdentitySeenUtc < TimeSpan.FromMilliseconds(15000);

        public void UpdateDisplayName(string displayName)
        {
            DisplayName = displayName;
            MarkIdentitySeen();
        }

        public void MarkIdentitySeen()
        {
            LastIdentitySeenUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// The raw byte is always stored, but the percent only when it is 0 to 100. The first
        /// in-range reading sets IsVerified, and nothing here ever clears it.
        /// </summary>
        public void RecordBatteryReading(int percent, byte rawBattery)
        {
            if (percent is >= 0 and <= 100)
            {
                LastBatteryPercent = percent;
            }
            LastRawBattery = rawBattery;
            IsVerified = percent is >= 0 and <= 100 || IsVerified;
        }
    }
}
