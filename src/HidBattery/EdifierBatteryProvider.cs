/*
 * Finds attached USB HID devices with supported IDs, groups each device's interfaces under one
 * combined key, and reports battery percent and charging state to the provider context.
 * StartScanAsync runs a discovery pass that tries to verify each group by reading a battery
 * report, and reports an unread placeholder once when that fails. ReportValueAsync re-reads only
 * groups that an earlier pass verified. Both passes share _cache, and both end by pruning cached
 * keys that the current scan no longer returns. Each read picks one of three exchanges by protocol
 * kind, and ReportPoller drives the candidate order and an optional preparation write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using Protocol;
using UsbCapture;

namespace HidBattery;

public sealed partial class EdifierBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Used as the read timeout of the legacy stream, so each single read in TryReadLegacyDevice
    /// waits up to 1500 ms.
    /// </summary>
    private const int SilentHoldDelayMs = 1500;
    /// <summary>
    /// Per-read timeout in the two polling loops, which keeps each attempt short inside the settle
    /// window.
    /// </summary>
    private const int StreamReadTimeoutMs = 250;
    /// <summary>
    /// Total budget for a polling loop. If every read times out, each attempt costs about 250 ms of
    /// read plus 50 ms of sleep, so roughly ten attempts fit in 3000 ms.
    /// </summary>
    private const int BatterySettleWindowMs = 3000;
    /// <summary>
    /// Pause between polling attempts. It is skipped once the settle budget is spent.
    /// </summary>
    private const int BlueParkingWindowMs = 50;
    /// <summary>
    /// Delay handed to ReportPoller after a preparation write. It is also written to the log on a
    /// successful preparation.
    /// </summary>
    private const int PreparationDelayMs = 200;
    /// <summary>
    /// Minimum output report length a device needs for most exchanges. It is also the smallest
    /// buffer ever allocated for a read, even when the device reports a shorter input length.
    /// </summary>
    private const int ReportLength = 64;

    /// <summary>
    /// Keyed by the combined key from GetHidDevices and compared case-insensitively, so the same
    /// device reached with different casing shares one entry and keeps its verified flag across
    /// passes.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Remembered from the latest public call so PruneDetachedDevices can tell the context to
    /// remove devices. Removal is skipped while this is null.
    /// </summary>
    private IBatteryProviderContext? _context;

    public string Name => StringTable.Chi();

    /// <summary>
    /// Stores the context, resolves the GUID map, then runs the blocking HID discovery pass on the
    /// thread pool. The token is also passed to Task.Run, so a token that is already cancelled
    /// prevents the job from starting.
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        _context = context;
        var deviceIds = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() => RunRefreshJob(context, deviceIds, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Same setup as StartScanAsync, but runs the refresh pass, which reads only verified cache
    /// entries and forwards batteryRound to the context.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
    {
        _context = context;
        var deviceIds = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() => RunRefresh(context, deviceIds, batteryRound, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Discovery pass. Each supported device group gets a cache entry, unverified groups get one
    /// read attempt, and the UI receives either a real reading or a single -1 placeholder per
    /// device.
    /// </summary>
    private void RunRefreshJob(
        IBatteryProviderContext context,
        Dictionary<string, Guid> deviceIds,
        CancellationToken cancellationToken)
    {
        try
        {
            var devices = GetHidDevices(deviceIds);
            Logger.Info(
                $"{StringTable.CYe()}{0x320F.ToString(StringTable.hW())}{StringTable.ahV()}{((ushort)0x706E).ToString(StringTable.hW())}" +
                $"{StringTable.CYF()}{0x35BB.ToString(StringTable.hW())}{StringTable.ahV()}{((ushort)0xD00F).ToString(StringTable.hW())}" +
                $"{StringTable.CYf()}{0x35BB.ToString(StringTable.hW())}{StringTable.CYG()}{devices.Count}");

            // Holds every key found in this scan, including groups later skipped or whose read
            // fails, so only devices that vanished from the scan are pruned.
            var knownIds = new HashSet<string>(devices.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var pair in devices)
            {
                // Checked once per device group. PauseBlockedException passes the catch filter to
                // the caller, while any other exception, cancellation included, is logged and ends
                // the pass without pruning.
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                var deviceId = pair.Key;
                var hidDevices = pair.Value;
                if (hidDevices.Count == 0)
                {
                    continue;
                }

                // GetOrAdd creates state only on first sight. Later passes reuse it, so IsVerified
                // and UiReported persist until the device is pruned.
                var cached = _cache.GetOrAdd(deviceId, _ => new DeviceState(deviceId));
                cached.DisplayName = GetPreferredDisplayName(hidDevices);
                // Keeps an already remembered path and only fills an empty one from the
                // highest-ranked interface. TryConnectAndRead overwrites it with the interface
                // that actually answered.
                cached.DevicePath = cached.DevicePath.Length > 0
                    ? cached.DevicePath
                    : hidDevices[0].DevicePath ?? string.Empty;

                foreach (var device in hidDevices)
                {
                    Logger.Info(
                        $"{StringTable.CYg()}{cached.DisplayName}{StringTable.GetCachedString12613()}{device.VendorID.ToString(StringTable.hW())}" +
                        $"{StringTable.BIm()}{device.ProductID.ToString(StringTable.hW())}{StringTable.BSx()}{device.DevicePath}{StringTable.StringAt687()}");
                    Logger.Info(
                        $"{StringTable.CYH()}{device.GetMaxInputReportLength()}{StringTable.BSN()}{device.GetMaxOutputReportLength()}" +
                        $"{StringTable.BSn()}{device.GetMaxFeatureReportLength()}");
                }

                // A verified entry is not read again in a discovery pass. It only gets a
                // placeholder upsert if nothing was reported yet. Periodic reads are left to
                // RunRefresh.
                if (cached.IsVerified)
                {
                    if (!cached.UiReported)
                    {
                        context.UpsertDevice(cached.DisplayName, cached.DeviceId, -1, StringTable.Qz(), DeviceSource.Edifier, false, false, false, false, false, null);
                        cached.UiReported = true;
                    }
                }
                else if (!TryConnectAndRead(hidDevices, cached, cancellationToken, out var reading))
                {
                    if (!cached.UiReported)
                    {
                        context.UpsertDevice(cached.DisplayName, cached.DeviceId, -1, StringTable.Qz(), DeviceSource.Edifier, false, false, false, false, false, null);
                        cached.UiReported = true;
                    }
                }
                else
                {
                    // Marking it verified is what lets RunRefresh include this device in later
                    // periodic reads.
                    cached.IsVerified = true;
                    cached.UiReported = true;
                    context.UpsertDevice(
                        cached.DisplayName,
                        cached.DeviceId,
                        reading.Percent,
                        reading.IsCharging ? StringTable.qA() : StringTable.Qz(),
                        DeviceSource.Edifier,
                        false,
                        false,
                        false,
                        reading.IsCharging,
                        false,
                        null);
                    Logger.Info(
                        $"{StringTable.CYh()}{cached.DisplayName}{StringTable.age()}{cached.LastSuccessfulProtocolKind}" +
                        $"{StringTable.GetCachedString12616()}{reading.Percent}{StringTable.GetCachedString12617()}{reading.IsCharging}");
                }
            }

            PruneDetachedDevices(knownIds);
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Error(StringTable.CYI() + ex.Message, ex);
        }
    }

    /// <summary>
    /// Refresh pass. It walks the cache rather than the scan, so a newly attached device is not
    /// read until a discovery pass has verified it.
    /// </summary>
    private void RunRefresh(
        IBatteryProviderContext context,
        Dictionary<string, Guid> deviceIds,
        int batteryRound,
        CancellationToken cancellationToken)
    {
        try
        {
            var devices = GetHidDevices(deviceIds);
            foreach (var pair in _cache)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                var cached = pair.Value;
                // Called for every cached entry, verified or not, before any read is attempted.
                context.NotifyBatteryLevel(cached.DeviceId, batteryRound);

                // A read happens only when the entry is verified and its key still has at least
                // one interface in the current scan. Otherwise the entry is left untouched apart
                // from the notify call above.
                if (cached.IsVerified && devices.TryGetValue(cached.DeviceId, out var matchedDevices) && matchedDevices.Count > 0)
                {
                    cached.DisplayName = GetPreferredDisplayName(matchedDevices);
                    // A failed read publishes a flagged update and does not clear IsVerified, so
                    // the device is retried on the next refresh.
                    if (!TryConnectAndRead(matchedDevices, cached, cancellationToken, out var reading))
                    {
                        Logger.Info(StringTable.CYd() + cached.DisplayName + StringTable.HK() + cached.DeviceId);
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                            context,
                            cached.DisplayName,
                            cached.DeviceId,
                            DeviceSource.Edifier,
                            StringTable.Qz());
                    }
                    else
                    {
                        context.UpsertDevice(
                            cached.DisplayName,
                            cached.DeviceId,
                            reading.Percent,
                            reading.IsCharging ? StringTable.qA() : StringTable.Qz(),
                            DeviceSource.Edifier,
                            false,
                            false,
                            false,
                            reading.IsCharging,
                            false,
                            null);
                    }
                }
            }

            // Prunes against the keys seen by this scan. A verified device whose key vanished is
            // removed from both the cache and the context.
            PruneDetachedDevices(devices.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Error(StringTable.CYE() + ex.Message, ex);
        }
    }

    /// <summary>
    /// Enumerating the ConcurrentDictionary while removing from it is allowed. The TryRemove result
    /// ensures each entry is logged and removed from the context only by the call that actually
    /// removed it.
    /// </summary>
    private void PruneDetachedDevices(IReadOnlySet<string> activeIds)
    {
        foreach (var pair in _cache)
        {
            if (!activeIds.Contains(pair.Key) && _cache.TryRemove(pair.Key, out var removed))
            {
                Logger.Info(StringTable.ChJ() + removed.DisplayName);
                _context?.RemoveDevice(removed.DeviceId);
            }
        }
    }

    /// <summary>
    /// Keeps supported USB HID interfaces and groups them by the key ResolveDeviceKey derives from
    /// the GUID map. Each key gets a fixed prefix, and each group is ordered by descending
    /// GetCandidatePriority, then ProductID, then path. ToDictionary throws if two groups produce
    /// the same combined key.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> GetHidDevices(IReadOnlyDictionary<string, Guid> deviceIds)
    {
        return DeviceList.Local.GetHidDevices()
            .Where(IsSupportedDevice)
            .Where(DeviceScanner.IsUsbDevice)
            .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, deviceIds), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => DeviceScanner.CombineKey(StringTable.so(), group.Key),
                group => group
                    .OrderByDescending(GetCandidatePriority)
                    .ThenBy(static device => device.ProductID)
                    .ThenBy(static device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries to obtain one battery reading from a device group. On success the answering interface
    /// is recorded in the cache so it is ranked first next time.
    /// </summary>
    private static bool TryConnectAndRead(
        IReadOnlyList<HidDevice> hidDevices,
        DeviceState cached,
        CancellationToken cancellationToken,
        out BatteryReading reading)
    {
        // Materialized once, because both the preparation check and ReportPoller use the ordered
        // candidates.
        var candidates = FindPreferredDevices(hidDevices, cached).ToList();
        // Preparation is needed only when at least one candidate has this exact vendor and product
        // pair.
        var needsPreparation = candidates.Any(static device => device.VendorID == 0x35BB && device.ProductID == 0xA00B);
        // Preparation targets are those interfaces with an output report of at least 64 bytes and
        // a usable path, with the last successfully prepared path placed first. The value is null
        // when no preparation is needed.
        var preparedCandidates = needsPreparation
            ? candidates
                .Where(static device =>
                    device.VendorID == 0x35BB &&
                    device.ProductID == 0xA00B &&
                    device.GetMaxOutputReportLength() >= ReportLength &&
                    !string.IsNullOrWhiteSpace(device.DevicePath))
                .OrderByDescending(device =>
                    string.Equals(device.DevicePath, cached.PreparationDevicePath, StringComparison.OrdinalIgnoreCase))
            : null;

        // ReportPoller receives the candidates, the preparation targets, a preparation sender, a
        // delay of PreparationDelayMs, a checkpoint that throws on cancellation or pause, and the
        // per-device reader.
        if (!ReportPoller.TryPoll<HidDevice, BatteryReading>(
                candidates,
                preparedCandidates,
                device => TrySendPreparation(device, cached),
                () => Task.Delay(PreparationDelayMs, cancellationToken).GetAwaiter().GetResult(),
                () =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                },
                device => ReadBatteryForDevice(device, cached, cancellationToken),
                out var matchedDevice,
                out reading))
        {
            return false;
        }

        // These become the preferred path and recorded IDs for the next FindPreferredDevices
        // ordering and for logs.
        cached.DevicePath = matchedDevice.DevicePath ?? string.Empty;
        cached.VendorId = (ushort)matchedDevice.VendorID;
        cached.ProductId = (ushort)matchedDevice.ProductID;
        cached.LastSuccessfulProtocolKind = HidProtocol.GetProtocolKind(matchedDevice.VendorID, matchedDevice.ProductID);
        return true;
    }

    /// <summary>
    /// Dispatches by protocol kind. Devices without a known kind fail without being opened, and
    /// every kind other than Bright and Flash uses the legacy exchange.
    /// </summary>
    private static (bool Success, BatteryReading Reading) ReadBatteryForDevice(
        HidDevice device,
        DeviceState cached,
        CancellationToken cancellationToken)
    {
        var protocolKind = HidProtocol.GetProtocolKind(device.VendorID, device.ProductID);
        if (!protocolKind.HasValue)
        {
            return (false, default);
        }

        bool success;
        BatteryReading reading;
        switch (protocolKind.Value)
        {
            case LightMode.Bright:
                success = TryReadFromDevice(device, cached, cancellationToken, out reading);
                break;
            case LightMode.Flash:
                success = TryReadSecondaryDevice(device, cached, cancellationToken, out reading);
                break;
            default:
                success = TryReadLegacyDevice(device, cached, out reading);
                break;
        }

        return (success, reading);
    }

    /// <summary>
    /// Writes the preparation report through its own short-lived handle and records the path on
    /// success. On failure the recorded path is cleared only if it was this one, so a good path
    /// from another interface survives. OperationCanceledException is rethrown, and any other
    /// exception becomes false.
    /// </summary>
    private static bool TrySendPreparation(HidDevice device, DeviceState cached)
    {
        // Short id that ties together the log lines of one attempt. Each of the three read
        // routines builds its own the same way.
        var sessionId = Guid.NewGuid().ToString(StringTable.iD())[..8];
        var devicePath = device.DevicePath ?? string.Empty;

        try
        {
            var payload = HidProtocol.BuildPreparationReport();
            Logger.Info(
                $"{StringTable.ChK()}{sessionId}{StringTable.Chk()}{((ushort)0x02ED).ToString(StringTable.hW())}" +
                $"{StringTable.aWO()}{((byte)0xED).ToString(StringTable.aBN())}{StringTable.aGa()}{payload.Length}" +
                $"{StringTable.aFs()}{ToHex(payload)}{StringTable.Wt()}{devicePath}");

            using var handle = HidTransport2.OpenHandle(devicePath);
            HidTransport2.WriteReport(handle, payload);
            cached.PreparationDevicePath = devicePath;
            Logger.Info($"{StringTable.ChK()}{sessionId}{StringTable.Chl()}{PreparationDelayMs}{StringTable.ChM()}{devicePath}");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (string.Equals(cached.PreparationDevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
            {
                cached.PreparationDevicePath = string.Empty;
            }

            Logger.Warning($"{StringTable.ChK()}{sessionId}{StringTable.Chm()}{devicePath}{StringTable.afs()}{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Puts the interface that last answered first, then applies the same ordering as
    /// GetHidDevices. The whitespace guard stops an empty remembered path from promoting interfaces
    /// whose path is also empty.
    /// </summary>
    private static IEnumerable<HidDevice> FindPreferredDevices(
        IReadOnlyList<HidDevice> hidDevices,
        DeviceState cached)
    {
        return hidDevices
            .OrderByDescending(device =>
                !string.IsNullOrWhiteSpace(cached.DevicePath) &&
                string.Equals(device.DevicePath, cached.DevicePath, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(GetCandidatePriority)
            .ThenBy(static device => device.ProductID)
            .ThenBy(static device => device.DevicePath, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Legacy read. It tries up to three exchanges on one open stream and returns on the first that
    /// parses: output report then input read, feature set then input read, and feature set then
    /// feature get.
    /// </summary>
    private static bool TryReadLegacyDevice(
        HidDevice device,
        DeviceState cached,
        out BatteryReading reading)
    {
        reading = default;
        var sessionId = Guid.NewGuid().ToString(StringTable.iD())[..8];
        var devicePath = device.DevicePath ?? string.Empty;

        try
        {
            using var stream = device.Open();
            stream.ReadTimeout = SilentHoldDelayMs;
            Logger.Info(
                $"{StringTable.ChN()}{sessionId}{StringTable.bNj()}{cached.DisplayName}{StringTable.aWE()}" +
                $"{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{devicePath}");
            Logger.Info(
                $"{StringTable.ChN()}{sessionId}{StringTable.bNK()}{device.GetMaxInputReportLength()}{StringTable.BSN()}" +
                $"{device.GetMaxOutputReportLength()}{StringTable.BSn()}{device.GetMaxFeatureReportLength()}");

            // The output-report exchange needs a full-length output report and some input report
            // to read the answer from.
            if (device.GetMaxOutputReportLength() >= ReportLength && device.GetMaxInputReportLength() > 0)
            {
                var payload = HidProtocol.BuildBatteryQuery(device.GetMaxOutputReportLength());
                if (TryExchangeReport(device, stream, sessionId, cached, StringTable.BJj(), payload, target => target.Write(payload), out reading))
                {
                    return true;
                }
            }

            // Both feature-based exchanges need a feature report of at least 64 bytes. The query
            // is built to that feature length rather than to the output length.
            if (device.GetMaxFeatureReportLength() >= ReportLength)
            {
                var featurePayload = HidProtocol.BuildBatteryQuery(device.GetMaxFeatureReportLength());
                // Feature set followed by input read is tried only when the device has an input
                // report. Otherwise the code goes straight to the feature get.
                if (device.GetMaxInputReportLength() > 0 &&
                    TryExchangeReport(device, stream, sessionId, cached, StringTable.ayZ(), featurePayload, target => target.SetFeature(featurePayload), out reading))
                {
                    return true;
                }

                if (TryExchangeFeature(device, stream, sessionId, cached, featurePayload, out reading))
                {
                    return true;
                }
            }

            Logger.Warning(StringTable.ChN() + sessionId + StringTable.bNl() + devicePath);
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warning(
                $"{StringTable.ChN()}{sessionId}{StringTable.bNM()}{device.ProductID.ToString(StringTable.hW())}" +
                $"{StringTable.Wt()}{devicePath}{StringTable.afs()}{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends the payload through the send delegate, then performs exactly one read and parses it. A
    /// timeout or any other exception except PauseBlockedException is logged and returns false,
    /// which lets the caller fall through to the next transport.
    /// </summary>
    private static bool TryExchangeReport(
        HidDevice device,
        HidStream stream,
        string sessionId,
        DeviceState cached,
        string transport,
        byte[] payload,
        Action<HidStream> send,
        out BatteryReading reading)
    {
        reading = default;
        try
        {
            Logger.Info(
                $"{StringTable.ChN()}{sessionId}{StringTable.bNQ()}{transport}{StringTable.aGa()}{payload.Length}" +
                $"{StringTable.aFs()}{ToHex(payload)}");
            send(stream);

            // The buffer is at least 64 bytes even if the device reports a shorter input length.
            var buffer = new byte[Math.Max(device.GetMaxInputReportLength(), ReportLength)];
            var readLength = stream.Read(buffer, 0, buffer.Length);
            if (readLength <= 0)
            {
                Logger.Warning(
                    $"{StringTable.ChN()}{sessionId}{StringTable.bNR()}{transport}{StringTable.bNr()}{readLength}" +
                    $"{StringTable.Wt()}{cached.DevicePath}");
                return false;
            }

            // Only the bytes actually read are parsed, so the offset and length checks in
            // TryParseResponse apply to the real report size.
            var response = buffer.Take(readLength).ToArray();
            Logger.Info(
                $"{StringTable.ChN()}{sessionId}{StringTable.bNS()}{transport}{StringTable.afp()}{readLength}" +
                $"{StringTable.aFs()}{ToHex(response)}");
            if (!TryParseResponse(response, out reading, out var offset, out var errorReason))
            {
                Logger.Warning($"{StringTable.ChN()}{sessionId}{StringTable.bNT()}{transport}{StringTable.VY()}{errorReason}");
                return false;
            }

            Logger.Info(
                $"{StringTable.ChN()}{sessionId}{StringTable.bNs()}{transport}{StringTable.aFA()}{offset}" +
                $"{StringTable.afq()}{reading.Percent}{StringTable.aGD()}{reading.IsCharging}{StringTable.Wt()}{cached.DevicePath}");
            return true;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warning($"{StringTable.ChN()}{sessionId}{StringTable.bNu()}{transport}{StringTable.afs()}{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sets the feature report, then reads it back with a feature get on the same stream and parses
    /// the whole returned buffer without trimming it.
    /// </summary>
    private static bool TryExchangeFeature(
        HidDevice device,
        HidStream stream,
        string sessionId,
        DeviceState cached,
        byte[] payload,
        out BatteryReading reading)
    {
        reading = default;
        try
        {
            Logger.Info($"{StringTable.ChN()}{sessionId}{StringTable.bNm()}{payload.Length}{StringTable.aFs()}{ToHex(payload)}");
            stream.SetFeature(payload);

            var response = new byte[Math.Max(device.GetMaxFeatureReportLength(), ReportLength)];
            // Seeding the buffer with the request copies its leading report ID byte, which the
            // feature get takes from the first byte of the buffer.
            Array.Copy(payload, response, Math.Min(payload.Length, response.Length));
            stream.GetFeature(response);
            Logger.Info($"{StringTable.ChN()}{sessionId}{StringTable.bWS()}{response.Length}{StringTable.aFs()}{ToHex(response)}");

            if (!TryParseResponse(response, out reading, out var offset, out var errorReason))
            {
                Logger.Warning(StringTable.ChN() + sessionId + StringTable.ChP() + errorReason);
                return false;
            }

            Logger.Info(
                $"{StringTable.ChN()}{sessionId}{StringTable.bWT()}{offset}{StringTable.afq()}{reading.Percent}" +
                $"{StringTable.aGD()}{reading.IsCharging}{StringTable.Wt()}{cached.DevicePath}");
            return true;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warning(StringTable.ChN() + sessionId + StringTable.bNp() + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Bright-protocol read. It writes a request through a separate handle, then polls the already
    /// open stream until a report with the expected header parses or the 3000 ms budget runs out.
    /// </summary>
    private static bool TryReadFromDevice(
        HidDevice device,
        DeviceState cached,
        CancellationToken cancellationToken,
        out BatteryReading reading)
    {
        reading = default;
        var sessionId = Guid.NewGuid().ToString(StringTable.iD())[..8];
        var devicePath = device.DevicePath ?? string.Empty;
        var inputLength = device.GetMaxInputReportLength();
        var outputLength = device.GetMaxOutputReportLength();
        var featureLength = device.GetMaxFeatureReportLength();

        try
        {
            // A device path is required because the request is written through HidTransport2 by
            // path rather than through the stream.
            if (string.IsNullOrWhiteSpace(devicePath))
            {
                Logger.Info($"{StringTable.ChK()}{sessionId}{StringTable.CHu()}{device.ProductID.ToString(StringTable.hW())}");
                return false;
            }

            if (outputLength < ReportLength)
            {
                Logger.Info(
                    $"{StringTable.ChK()}{sessionId}{StringTable.bZN()}{device.ProductID.ToString(StringTable.hW())}" +
                    $"{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}" +
                    $"{StringTable.Wt()}{devicePath}");
                return false;
            }

            // At least 8 input bytes are needed because TryParseHeaderResponse reads the charging
            // flag at offset + 7.
            if (inputLength < 8)
            {
                Logger.Info(
                    $"{StringTable.ChK()}{sessionId}{StringTable.bZn()}{device.ProductID.ToString(StringTable.hW())}" +
                    $"{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}" +
                    $"{StringTable.Wt()}{devicePath}");
                return false;
            }

            // The read stream is opened, and the cancellation and pause checks are done, before
            // the request is written.
            using var stream = device.Open();
            stream.ReadTimeout = StreamReadTimeoutMs;
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            var request = HidProtocol.BuildPrimaryBatteryRequest(ReportLength);
            Logger.Info(
                $"{StringTable.ChK()}{sessionId}{StringTable.bPi()}{((ushort)0x02D0).ToString(StringTable.hW())}" +
                $"{StringTable.bmb()}{((byte)0x02).ToString(StringTable.aBN())}{StringTable.aWO()}{((byte)0xD0).ToString(StringTable.aBN())}" +
                $"{StringTable.aGa()}{request.Length}{StringTable.aFs()}{ToHex(request)}{StringTable.Wt()}{devicePath}");
            using (var handle = HidTransport2.OpenHandle(devicePath))
            {
                HidTransport2.WriteReport(handle, request);
            }

            Logger.Info(
                $"{StringTable.ChK()}{sessionId}{StringTable.ChQ()}{device.ProductID.ToString(StringTable.hW())}" +
                $"{StringTable.Wt()}{devicePath}");

            // Reports that fail to parse are logged and skipped rather than ending the loop, so
            // unrelated input traffic inside the window does not cause a failure.
            var bufferLength = Math.Max(inputLength, ReportLength);
            var readBudget = Stopwatch.StartNew();
            var readAttempts = 0;
            while (readBudget.ElapsedMilliseconds < BatterySettleWindowMs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                readAttempts++;
                var buffer = new byte[bufferLength];
                try
                {
                    var readLength = stream.Read(buffer, 0, buffer.Length);
                    if (readLength <= 0)
                    {
                        Logger.Info($"{StringTable.ChK()}{sessionId}{StringTable.CcQ()}{readAttempts}{StringTable.Wt()}{devicePath}");
                    }
                    else
                    {
                        var response = buffer.Take(readLength).ToArray();
                        Logger.Info(
                            $"{StringTable.ChK()}{sessionId}{StringTable.Chq()}{readAttempts}{StringTable.afp()}{readLength}" +
                            $"{StringTable.aFs()}{ToHex(response)}{StringTable.Wt()}{devicePath}");

                        if (TryParseHeaderResponse(response, out reading, out var offset, out var errorReason))
                        {
                            Logger.Info(
                                $"{StringTable.ChK()}{sessionId}{StringTable.ChR()}{readAttempts}{StringTable.aFA()}{offset}" +
                                $"{StringTable.afq()}{reading.Percent}{StringTable.aGD()}{reading.IsCharging}{StringTable.Wt()}{devicePath}");
                            return true;
                        }

                        Logger.Info(
                            $"{StringTable.ChK()}{sessionId}{StringTable.Ccq()}{readAttempts}{StringTable.aFQ()}{errorReason}" +
                            $"{StringTable.Wt()}{devicePath}");
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Info(
                        $"{StringTable.ChK()}{sessionId}{StringTable.bmh()}{readAttempts}{StringTable.aGe()}{stream.ReadTimeout}" +
                        $"{StringTable.Wt()}{devicePath}");
                }

                // Skips the pause when the budget is already spent, so the loop exits without an
                // extra 50 ms wait.
                if (readBudget.ElapsedMilliseconds < BatterySettleWindowMs)
                {
                    Thread.Sleep(BlueParkingWindowMs);
                }
            }

            Logger.Warning($"{StringTable.ChK()}{sessionId}{StringTable.bni()}{BatterySettleWindowMs}{StringTable.Wt()}{devicePath}");
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warning(
                $"{StringTable.ChK()}{sessionId}{StringTable.bNM()}{device.ProductID.ToString(StringTable.hW())}" +
                $"{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}" +
                $"{StringTable.Wt()}{devicePath}{StringTable.afs()}{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Flash-protocol read. It has the same shape as TryReadFromDevice, but it needs only 7 input
    /// bytes, parses with TryParseSecondaryBattery, and always reports not charging.
    /// </summary>
    private static bool TryReadSecondaryDevice(
        HidDevice device,
        DeviceState cached,
        CancellationToken cancellationToken,
        out BatteryReading reading)
    {
        reading = default;
        var sessionId = Guid.NewGuid().ToString(StringTable.iD())[..8];
        var devicePath = device.DevicePath ?? string.Empty;
        var inputLength = device.GetMaxInputReportLength();
        var outputLength = device.GetMaxOutputReportLength();
        var featureLength = device.GetMaxFeatureReportLength();

        try
        {
            if (string.IsNullOrWhiteSpace(devicePath))
            {
                Logger.Info($"{StringTable.Chr()}{sessionId}{StringTable.CHu()}{device.ProductID.ToString(StringTable.hW())}");
                return false;
            }

            if (outputLength < ReportLength)
            {
                Logger.Info(
                    $"{StringTable.Chr()}{sessionId}{StringTable.Chs()}{outputLength}{StringTable.afY()}{inputLength}" +
                    $"{StringTable.afN()}{featureLength}{StringTable.Wt()}{devicePath}");
                return false;
            }

            if (inputLength < 7)
            {
                Logger.Info(
                    $"{StringTable.Chr()}{sessionId}{StringTable.ChT()}{outputLength}{StringTable.afY()}{inputLength}" +
                    $"{StringTable.afN()}{featureLength}{StringTable.Wt()}{devicePath}");
                return false;
            }

            using var stream = device.Open();
            stream.ReadTimeout = StreamReadTimeoutMs;

            var request = HidProtocol.BuildSecondaryBatteryRequest(ReportLength);
            Logger.Info(
                $"{StringTable.Chr()}{sessionId}{StringTable.Cht()}{((byte)0x2E).ToString(StringTable.aBN())}" +
                $"{StringTable.aGa()}{request.Length}{StringTable.aFs()}{ToHex(request)}{StringTable.Wt()}{devicePath}");
            using (var handle = HidTransport2.OpenHandle(devicePath))
            {
                HidTransport2.WriteReport(handle, request);
            }

            var bufferLength = Math.Max(inputLength, ReportLength);
            var readBudget = Stopwatch.StartNew();
            var readAttempts = 0;
            while (readBudget.ElapsedMilliseconds < BatterySettleWindowMs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                readAttempts++;
                var buffer = new byte[bufferLength];
                try
                {
                    var readLength = stream.Read(buffer, 0, buffer.Length);
                    // Empty reads and reports that do not parse are skipped quietly, and polling
                    // continues until the budget is spent.
                    if (readLength > 0)
                    {
                        var response = buffer.Take(readLength).ToArray();
                        Logger.Info(
                            $"{StringTable.Chr()}{sessionId}{StringTable.Chq()}{readAttempts}{StringTable.afp()}{readLength}" +
                            $"{StringTable.aFs()}{ToHex(response)}{StringTable.Wt()}{devicePath}");

                        if (HidProtocol.TryParseSecondaryBattery(response, out var percent))
                        {
                            // This protocol's parse yields only a percent, so IsCharging is fixed
                            // to false here.
                            reading = new BatteryReading(percent, false);
                            Logger.Info(
                                $"{StringTable.Chr()}{sessionId}{StringTable.ChR()}{readAttempts}{StringTable.afq()}{percent}" +
                                $"{StringTable.ChU()}{devicePath}");
                            return true;
                        }
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Info(
                        $"{StringTable.Chr()}{sessionId}{StringTable.bmh()}{readAttempts}{StringTable.aGe()}{stream.ReadTimeout}" +
                        $"{StringTable.Wt()}{devicePath}");
                }

                if (readBudget.ElapsedMilliseconds < BatterySettleWindowMs)
                {
                    Thread.Sleep(BlueParkingWindowMs);
                }
            }

            Logger.Warning($"{StringTable.Chr()}{sessionId}{StringTable.bni()}{BatterySettleWindowMs}{StringTable.Wt()}{devicePath}");
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warning(
                $"{StringTable.Chr()}{sessionId}{StringTable.bNM()}{device.ProductID.ToString(StringTable.hW())}" +
                $"{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}" +
                $"{StringTable.Wt()}{devicePath}{StringTable.afs()}{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Tries the header at offset 0 and then at offset 1, allowing for a leading report ID byte.
    /// Percent is at offset + 8 and the charging flag at offset + 9. For example, a 64-byte report
    /// whose header starts at index 1, with byte 9 = 0x4B and byte 10 = 1, gives 75 percent,
    /// charging, offset 1.
    /// </summary>
    private static bool TryParseResponse(
        byte[] response,
        out BatteryReading reading,
        out int offset,
        out string errorReason)
    {
        reading = default;
        offset = -1;
        errorReason = string.Empty;
        foreach (var candidate in new[] { 0, 1 })
        {
            // The length must exceed offset + 9 so the charging byte exists. Offsets without a
            // matching header are skipped.
            if (response.Length <= candidate + 9 || !HidProtocol.HasResponseHeader(response, candidate))
            {
                continue;
            }

            int batteryValue = response[candidate + 8];
            // A byte is never negative, so in practice only values above 100 are rejected. A
            // rejected value at the first matching offset ends the parse without trying offset 1.
            if (batteryValue is < 0 or > 100)
            {
                errorReason = $"{StringTable.aFc()}{batteryValue}{StringTable.aFA()}{candidate}";
                return false;
            }

            var rawCharging = response[candidate + 9];
            if (rawCharging is not 0 and not 1)
            {
                errorReason = $"{StringTable.aGG()}{rawCharging.ToString(StringTable.aBN())}{StringTable.aFA()}{candidate}";
                return false;
            }

            reading = new BatteryReading(batteryValue, rawCharging == 1);
            offset = candidate;
            return true;
        }

        // When no offset matches, the reason shows at most the first 7 bytes in hex.
        var hex = ToHex(response.Take(Math.Min(response.Length, 7)).ToArray());
        errorReason = StringTable.Chu() + hex;
        return false;
    }

    /// <summary>
    /// Like TryParseResponse, but it compares a 4-byte header directly, reads percent at offset + 6
    /// and the flag at offset + 7. For example, an 8-byte report with the header in bytes 0 to 3,
    /// byte 6 = 50 and byte 7 = 0 gives 50 percent, not charging, offset 0.
    /// </summary>
    private static bool TryParseHeaderResponse(
        byte[] response,
        out BatteryReading reading,
        out int offset,
        out string errorReason)
    {
        reading = default;
        offset = -1;
        errorReason = string.Empty;
        foreach (var candidate in new[] { 0, 1 })
        {
            // The length must exceed offset + 7 so the flag byte exists. With 8 bytes, only offset
            // 0 can match.
            if (response.Length <= candidate + 7)
            {
                continue;
            }

            var headerMatches = true;
            for (var index = 0; index < 4; index++)
            {
                if (response[candidate + index] != HidProtocol.HecateResponseHeader[index])
                {
                    headerMatches = false;
                    break;
                }
            }

            if (!headerMatches)
            {
                continue;
            }

            int batteryValue = response[candidate + 6];
            if (batteryValue is < 0 or > 100)
            {
                errorReason = $"{StringTable.aFc()}{batteryValue}{StringTable.aFA()}{candidate}";
                return false;
            }

            var rawCharging = response[candidate + 7];
            if (rawCharging is not 0 and not 1)
            {
                errorReason = $"{StringTable.aGG()}{rawCharging.ToString(StringTable.aBN())}{StringTable.aFA()}{candidate}";
                return false;
            }

            reading = new BatteryReading(batteryValue, rawCharging == 1);
            offset = candidate;
            return true;
        }

        var hex = ToHex(response.Take(Math.Min(response.Length, 8)).ToArray());
        errorReason = StringTable.ChV() + hex;
        return false;
    }

    /// <summary>
    /// Ranks interfaces by how likely they are to answer. For example, a Bright interface with
    /// 64-byte input and output, no feature report, no path marker and an unlisted product ID
    /// scores 12 + 8 + 6 = 26, while a legacy interface with only a 64-byte feature report scores
    /// 3.
    /// </summary>
    private static int GetCandidatePriority(HidDevice device)
    {
        var score = 0;
        var protocolKind = HidProtocol.GetProtocolKind(device.VendorID, device.ProductID);
        if (protocolKind == LightMode.Bright &&
            device.GetMaxInputReportLength() >= ReportLength &&
            device.GetMaxOutputReportLength() >= ReportLength)
        {
            score += 12;
        }

        if (protocolKind == LightMode.Flash &&
            device.GetMaxInputReportLength() >= ReportLength &&
            device.GetMaxOutputReportLength() >= ReportLength)
        {
            score += 12;
        }

        if (device.GetMaxInputReportLength() >= ReportLength)
        {
            score += 8;
        }

        if (device.GetMaxOutputReportLength() >= ReportLength)
        {
            score += 6;
        }

        if (device.GetMaxFeatureReportLength() >= ReportLength)
        {
            score += 3;
        }

        var path = device.DevicePath ?? string.Empty;
        if (path.Contains(StringTable.bNv(), StringComparison.OrdinalIgnoreCase))
        {
            score += 2;
        }

        // A one-point bonus for these product IDs. It only breaks ties between interfaces whose
        // other scores are equal.
        if (device.ProductID is 0x706E or 0xD00F or 0xA00B or 0xE049)
        {
            score++;
        }

        return score;
    }

    /// <summary>
    /// Returns a name from the first rule that matches, checked across the whole group: a
    /// known-device name, then the specific vendor/product pair, then any interface of that vendor,
    /// then a real product name, then one product ID, then a name built from the first interface's
    /// product ID. An empty list gets the same default that a new DeviceState starts with.
    /// </summary>
    private static string GetPreferredDisplayName(IReadOnlyList<HidDevice> hidDevices)
    {
        if (hidDevices.Any(static device => HidProtocol.IsKnownDevice(device.VendorID, device.ProductID)))
        {
            return StringTable.Chv();
        }

        var primaryDevice = hidDevices.FirstOrDefault(static device => device.VendorID == 0x35BB && device.ProductID == 0xD00F);
        if (primaryDevice is not null)
        {
            return StringTable.ChW();
        }

        var vendorDevice = hidDevices.FirstOrDefault(static device => device.VendorID == 0x35BB);
        if (vendorDevice is not null)
        {
            if (vendorDevice.ProductID == 0xA00B)
            {
                return StringTable.TJ();
            }

            // Only the first interface of this vendor is used, so the name can depend on the group
            // order set in GetHidDevices.
            return $"{StringTable.Chw()}{vendorDevice.ProductID.ToString(StringTable.hW())}{StringTable.StringAt687()}";
        }

        // Product names that are blank or equal to this table string are not treated as real
        // names.
        var namedDevice = hidDevices.FirstOrDefault(static device =>
        {
            var productName = device.GetProductName();
            return !string.IsNullOrWhiteSpace(productName) &&
                   !string.Equals(productName, StringTable.Oy(), StringComparison.OrdinalIgnoreCase);
        });
        if (namedDevice is not null)
        {
            return namedDevice.GetProductName();
        }

        if (hidDevices.Any(static device => device.ProductID == 0x706E))
        {
            return StringTable.Ti();
        }

        var fallbackDevice = hidDevices.FirstOrDefault();
        if (fallbackDevice is not null)
        {
            return $"{StringTable.ChX()}{fallbackDevice.ProductID.ToString(StringTable.hW())}{StringTable.StringAt687()}";
        }

        return StringTable.Chx();
    }

    /// <summary>
    /// Gives space-separated uppercase hex pairs, for example bytes 0x02 and 0xD0 become "02 D0".
    /// </summary>
    private static string ToHex(IEnumerable<byte> bytes) => BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');

    /// <summary>
    /// Mutable per-device state kept in _cache and updated by both passes without locking.
    /// </summary>
    private sealed class DeviceState
    {
        public DeviceState(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; }

        /// <summary>
        /// Path of the interface that last answered, or the first interface's path until one does.
        /// FindPreferredDevices ranks it first.
        /// </summary>
        public string DevicePath { get; set; } = string.Empty;

        /// <summary>
        /// Path that last accepted a preparation write. It is cleared only when a write to that
        /// same path fails.
        /// </summary>
        public string PreparationDevicePath { get; set; } = string.Empty;

        public string DisplayName { get; set; } = StringTable.Chx();

        public ushort VendorId { get; set; }

        public ushort ProductId { get; set; }

        /// <summary>
        /// Set only by a successful read in RunRefreshJob and never cleared while the entry exists.
        /// It decides whether RunRefresh reads the device.
        /// </summary>
        public bool IsVerified { get; set; }

        /// <summary>
        /// Stops RunRefreshJob from sending the -1 placeholder more than once for a device.
        /// </summary>
        public bool UiReported { get; set; }

        /// <summary>
        /// Protocol kind of the interface that last answered. Here it is only written to the log.
        /// </summary>
        public LightMode? LastSuccessfulProtocolKind { get; set; }
    }

    /// <summary>
    /// Percent is a value from 0 to 100 when it comes from TryParseResponse or
    /// TryParseHeaderResponse.
    /// </summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging);
}
