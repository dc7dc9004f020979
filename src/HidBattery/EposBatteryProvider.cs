/*
 * Finds devices over two routes and reports their battery percentage to a provider context.
 * StartScanAsync collects HID interfaces, grouped per device key and ranked by report sizes and
 * names, plus devices listed by DeviceEnumerator that are reached through a raw bulk connection.
 * Each device is registered and probed, and a successful read marks it verified. ReportValueAsync
 * later re-reads only verified devices, choosing HID or bulk by the ProtocolKind stored in the
 * shared _states dictionary. Both methods rebuild the set of present ids and drop states for
 * devices that are gone. The two parsers check a fixed header and take the percent from a fixed
 * byte.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using BatteryProtocol;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidBatteryProviders;
using HidSharp;
using Localization;
using Protocol;
using UsbCapture;

namespace HidBattery;

public sealed class EposBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Per-device state that lives across scans and value reports, keyed case-insensitively by
    /// device id. Both public methods read and write it, and RemoveStaleDevices prunes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProviderDevice> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the context from the most recent StartScanAsync or ReportValueAsync call, so
    /// RemoveStaleDevices can tell it about removed devices.
    /// </summary>
    private IBatteryProviderContext? _context;
    private const string EposHidProductName = "EPOS 2.4G Device";

    public string Name => StringTable.CHq();

    /// <summary>
    /// Scans once: HID candidates first, bulk devices second, then stale cleanup. The blocking
    /// device I/O runs inside Task.Run. PauseBlockedException escapes to the caller. Any other
    /// exception, including a cancellation raised inside the loops, is logged as a warning and ends
    /// the scan early, so RemoveStaleDevices is skipped for that pass.
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        _context = context;

        // The id-to-Guid map is used to build device keys for HID paths and again for each
        // registration's PhysicalKey.
        var candidateDevicesByDeviceId = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        await Task.Run(() =>
        {
            try
            {
                var candidates = DiscoverCandidates(candidateDevicesByDeviceId);
                var halfSightedDevices = DeviceEnumerator.GetDevices();
                // Ids from both routes count as present. A state whose id is in neither list is
                // removed at the end of the scan.
                HashSet<string> activeDeviceIds = new(candidates.Keys, StringComparer.OrdinalIgnoreCase);
                activeDeviceIds.UnionWith(halfSightedDevices.Select(device => device.DeviceId));

                Logger.Info(StringTable.Cxv() + 5013.ToString(StringTable.hW()) + StringTable.CxW() + candidates.Count + StringTable.Cxw() + halfSightedDevices.Count);

                foreach (var candidate in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    string deviceId = candidate.Key;
                    var deviceCandidates = candidate.Value;

                    // A device key with no paths gives nothing to register or probe.
                    if (deviceCandidates.Count == 0)
                    {
                        continue;
                    }

                    // The same state object is reused on later scans, so IsVerified and
                    // PreferredDevicePath survive between calls.
                    var state = _states.GetOrAdd(deviceId, _ => new ProviderDevice(deviceId));
                    state.ProtocolKind = ProtocolKind2.Hid;
                    state.DisplayName = GetDisplayName(deviceCandidates);

                    // The candidate lists come sorted by GetPathPriority, so the highest-ranked
                    // path supplies the vendor id, product id and physical key for the
                    // registration.
                    var firstPath = deviceCandidates[0];

                    context.RegisterDevice(new DeviceRegistration
                    {
                        PluginId = BatteryPlugin3.PluginInfo.Id,
                        Source = DeviceSource.Epos,
                        PhysicalKey = DeviceScanner.ResolveDeviceKey(firstPath, candidateDevicesByDeviceId),
                        VendorId = unchecked((ushort)firstPath.VendorID),
                        ProductId = unchecked((ushort)firstPath.ProductID),
                        RoleKey = StringTable.PZ(),
                        ModelKey = state.DisplayName,
                        CandidateDeviceId = state.DeviceId,
                        CandidateDisplayName = state.DisplayName,
                        MatchType = MatchKind.Exact
                    });

                    foreach (var candidatePath in deviceCandidates)
                    {
                        Logger.Info(StringTable.CxX() + state.DisplayName + StringTable.aWE() + candidatePath.ProductID.ToString(StringTable.hW()) + StringTable.Wt() + candidatePath.DevicePath);
                        Logger.Info(StringTable.Cxx() + candidatePath.GetMaxInputReportLength() + StringTable.BSN() + candidatePath.GetMaxOutputReportLength() + StringTable.BSn() + candidatePath.GetMaxFeatureReportLength());
                    }

                    // A verified device is not probed again during a scan; ReportValueAsync takes
                    // over its readings. It is upserted with -1 in place of a percentage only when
                    // it has not yet been reported.
                    if (state.IsVerified)
                    {
                        if (!state.UiReported)
                        {
                            context.UpsertDevice(
                                state.DisplayName,
                                state.DeviceId,
                                -1,
                                StringTable.Qz(),
                                DeviceSource.Epos);

                            state.UiReported = true;
                        }

                        continue;
                    }

                    // A failed probe leaves the state unverified, so the next scan tries again and
                    // ReportValueAsync skips it in the meantime.
                    if (!TryReadPreferred(deviceCandidates, state, cancellationToken, out var battery))
                    {
                        Logger.Info(StringTable.CxY() + state.DisplayName + StringTable.HK() + state.DeviceId);
                        continue;
                    }

                    state.IsVerified = true;
                    state.UiReported = true;
                    state.ProtocolKind = ProtocolKind2.Hid;
                    context.UpsertDevice(
                        state.DisplayName,
                        state.DeviceId,
                        battery.Percent,
                        StringTable.Qz(),
                        DeviceSource.Epos);

                    Logger.Info(StringTable.Cxy() + state.DisplayName + StringTable.afq() + battery.Percent + StringTable.pa());
                }

                // Bulk devices are handled after HID candidates. If a device id appears in both
                // lists, this loop runs second and leaves its ProtocolKind as Bulk.
                foreach (var device in halfSightedDevices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    var state = _states.GetOrAdd(device.DeviceId, _ => new ProviderDevice(device.DeviceId));
                    state.ProtocolKind = ProtocolKind2.Bulk;
                    // Bulk devices get a fixed product id here and in the registration below,
                    // because no HID path supplies one.
                    state.ProductId = 0xAB;
                    // Passing a null product name makes the display name come from the enumerated
                    // device, or from the fallback string if that is blank. TryReadBattery's bulk
                    // counterpart may refine it after opening the connection.
                    state.DisplayName = GetDisplayName(device, null);

                    context.RegisterDevice(new DeviceRegistration
                    {
                        PluginId = BatteryPlugin3.PluginInfo.Id,
                        Source = DeviceSource.Epos,
                        PhysicalKey = device.PhysicalKey,
                        VendorId = 0x1395,
                        ProductId = 0xAB,
                        RoleKey = StringTable.PZ(),
                        ModelKey = state.DisplayName,
                        CandidateDeviceId = state.DeviceId,
                        CandidateDisplayName = state.DisplayName,
                        MatchType = MatchKind.Exact
                    });

                    Logger.Info(StringTable.CxZ() + state.DisplayName + StringTable.aWd() + 5013.ToString(StringTable.hW()) + StringTable.aWE() + ((ushort)0xAB).ToString(StringTable.hW()) + StringTable.GetString12719() + device.BusNumber + StringTable.GetString12720() + device.DeviceAddress + StringTable.GetString12721() + device.PortPath + StringTable.bQT() + device.InterfaceNumber + StringTable.Cxz() + ((byte)6).ToString(StringTable.aBN()) + StringTable.aIG() + ((byte)134).ToString(StringTable.aBN()) + StringTable.BIN() + device.PhysicalKey);

                    if (state.IsVerified)
                    {
                        if (!state.UiReported)
                        {
                            context.UpsertDevice(
                                state.DisplayName,
                                state.DeviceId,
                                -1,
                                StringTable.Qz(),
                                DeviceSource.Epos);

                            state.UiReported = true;
                        }

                        continue;
                    }

                    // The bulk probe opens its own connection and updates state.DisplayName from
                    // the connection's product name before reading.
                    if (!TryReadHalfSightedBattery(device, state, cancellationToken, out var battery))
                    {
                        Logger.Info(StringTable.CYA() + state.DisplayName + StringTable.HK() + state.DeviceId);
                        continue;
                    }

                    MarkVerifiedAndReport(context, state, battery);
                    Logger.Info(StringTable.CYa() + state.DisplayName + StringTable.afq() + battery.Percent + StringTable.pa());
                }

                RemoveStaleDevices(activeDeviceIds);
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn(StringTable.CYB() + ex.Message, ex);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes readings for verified devices only. Before reading, each one gets
    /// NotifyBatteryLevel with the update token. A failed read publishes a flagged update rather
    /// than dropping the device. Error handling matches StartScanAsync: PauseBlockedException
    /// propagates and other exceptions are logged.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext context, int updateToken, CancellationToken cancellationToken)
    {
        _context = context;

        var deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        await Task.Run(() =>
        {
            try
            {
                var candidates = DiscoverCandidates(deviceGuids);

                // Several entries can share a device id. GroupBy keeps the first one per id, so
                // each bulk state is matched to exactly one enumerated device.
                Dictionary<string, DeviceInfo2> bulkDevicesByDeviceId = DeviceEnumerator.GetDevices()
                    .GroupBy(d => d.DeviceId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                HashSet<string> activeDeviceIds = new(candidates.Keys, StringComparer.OrdinalIgnoreCase);
                activeDeviceIds.UnionWith(bulkDevicesByDeviceId.Keys);

                foreach (var state in _states)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    var currentState = state.Value;
                    if (!currentState.IsVerified)
                    {
                        continue;
                    }

                    context.NotifyBatteryLevel(currentState.DeviceId, updateToken);

                    // The route is chosen by the ProtocolKind that the scan stored on the state,
                    // not re-detected here.
                    if (currentState.ProtocolKind == ProtocolKind2.Bulk)
                    {
                        // A bulk device that is no longer enumerated is skipped here. Its id is
                        // also absent from activeDeviceIds, so RemoveStaleDevices drops it below.
                        if (!bulkDevicesByDeviceId.TryGetValue(state.Key, out var candidateDevice))
                        {
                            continue;
                        }

                        currentState.DisplayName = GetDisplayName(candidateDevice, null);
                        if (!TryReadHalfSightedBattery(candidateDevice, currentState, cancellationToken, out var battery))
                        {
                            Logger.Info(StringTable.CYb() + currentState.DisplayName + StringTable.HK() + currentState.DeviceId);
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, currentState.DisplayName, currentState.DeviceId, DeviceSource.Epos, StringTable.Qz());
                            continue;
                        }

                        MarkVerifiedAndReport(context, currentState, battery);
                        continue;
                    }

                    // A HID state without current paths is skipped; with no paths, its id is not
                    // in activeDeviceIds either, so it is removed at the end.
                    if (!candidates.TryGetValue(state.Key, out var candidatePaths) || candidatePaths.Count == 0)
                    {
                        continue;
                    }

                    currentState.DisplayName = GetDisplayName(candidatePaths);

                    // Reading through TryReadPreferred tries the path that worked last time first,
                    // thanks to its 1000-point bonus.
                    if (!TryReadPreferred(candidatePaths, currentState, cancellationToken, out var livePreferredBattery))
                    {
                        Logger.Info(StringTable.CYC() + currentState.DisplayName + StringTable.HK() + currentState.DeviceId);
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, currentState.DisplayName, currentState.DeviceId, DeviceSource.Epos, StringTable.Qz());
                        continue;
                    }

                    context.UpsertDevice(currentState.DisplayName, currentState.DeviceId, livePreferredBattery.Percent, StringTable.Qz(), DeviceSource.Epos);
                }

                RemoveStaleDevices(activeDeviceIds);
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn(StringTable.CYc() + ex.Message, ex);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops every state whose id is not in the active set and tells the saved context to remove
    /// it.
    /// </summary>
    private void RemoveStaleDevices(IReadOnlySet<string> activeDeviceIds)
    {
        foreach (var state in _states)
        {
            if (activeDeviceIds.Contains(state.Key))
            {
                continue;
            }

            // TryRemove fails if another call already removed the entry. Skipping then keeps
            // RemoveDevice from being sent twice for the same id.
            if (!_states.TryRemove(state.Key, out var removedState))
            {
                continue;
            }

            Logger.Info(StringTable.CHR() + removedState.DisplayName);
            _context?.RemoveDevice(removedState.DeviceId);
        }
    }

    /// <summary>
    /// Builds the HID candidate map from local devices that have vendor id 5013 and a product id
    /// that ReportProtocol supports. Paths that DeviceScanner does not see as USB are logged and
    /// left out. The remaining paths are grouped under a combined device key, and each group is
    /// sorted by GetPathPriority descending, then product id, then path. The later ordering steps
    /// keep the result stable when scores tie.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> DiscoverCandidates(IReadOnlyDictionary<string, Guid> cache)
    {
        Dictionary<string, List<HidDevice>> candidatesByDeviceId = new(StringComparer.OrdinalIgnoreCase);
        var devices = DeviceList.Local.GetHidDevices()
            .Where(device => device.VendorID == 5013
                && ReportProtocol.IsSupportedProductId(device.ProductID));

        foreach (var device in devices)
        {
            var devicePath = device.DevicePath ?? string.Empty;

            if (!DeviceScanner.IsUsbDevice(device))
            {
                Logger.Info(StringTable.CHS() + device.ProductID.ToString(StringTable.hW()) + StringTable.Wt() + devicePath);
                continue;
            }

            // Every interface of one physical device resolves to the same key, so one device may
            // own several HID paths in its list.
            var deviceId = DeviceScanner.CombineKey(StringTable.Tj(), DeviceScanner.ResolveDeviceKey(device, cache));
            if (!candidatesByDeviceId.TryGetValue(deviceId, out var candidates))
            {
                candidates = [];
                candidatesByDeviceId[deviceId] = candidates;
            }

            candidates.Add(device);
        }

        // The keys are copied with ToList before the loop replaces each value with its sorted
        // list.
        foreach (var deviceId in candidatesByDeviceId.Keys.ToList())
        {
            candidatesByDeviceId[deviceId] = candidatesByDeviceId[deviceId]
                .OrderByDescending(GetPathPriority)
                .ThenBy(device => device.ProductID)
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        return candidatesByDeviceId;
    }

    /// <summary>
    /// Probes the paths in order and stops at the first one that yields a reading. That path and
    /// its product id are stored on the state. The 1000 bonus for the stored path is larger than
    /// the highest possible GetPathPriority score (200+180+32+40+20+12+16 = 500), so a path that
    /// worked before is always tried first. An empty list returns false.
    /// </summary>
    private static bool TryReadPreferred(
        IReadOnlyList<HidDevice> candidatePaths,
        ProviderDevice state,
        CancellationToken cancellationToken,
        out BatteryReading battery)
    {
        battery = default;

        var orderedCandidatePaths = candidatePaths
            .OrderByDescending(device => GetPathPriority(device) + GetPreferredPathBonus(device, state.PreferredDevicePath))
            .ThenBy(device => device.ProductID)
            .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var candidatePath in orderedCandidatePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            if (TryReadBattery(candidatePath, cancellationToken, out battery))
            {
                state.PreferredDevicePath = candidatePath.DevicePath ?? string.Empty;
                state.ProductId = unchecked((ushort)candidatePath.ProductID);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sends one request on a HID path and polls for a parseable reply for up to 3000 ms. Paths are
    /// rejected early if the product id is unsupported, the path is blank, the output report is
    /// shorter than 107 bytes or the input report is shorter than 18 bytes. An input length of 18
    /// is the minimum ParseHidReport can read at offset 0. Errors other than PauseBlockedException
    /// are logged and give false.
    /// </summary>
    private static bool TryReadBattery(
        HidDevice device,
        CancellationToken cancellationToken,
        out BatteryReading battery)
    {
        battery = default;
        // The short random probe id ties together all log lines written by one probe.
        var probeId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
        var inputReportLength = device.GetMaxInputReportLength();
        var outputReportLength = device.GetMaxOutputReportLength();
        var featureReportLength = device.GetMaxFeatureReportLength();
        var devicePath = device.DevicePath ?? string.Empty;

        try
        {
            if (!ReportProtocol.IsSupportedProductId(device.ProductID))
            {
                Logger.Warn(StringTable.CHs() + probeId + StringTable.CHT() + device.ProductID.ToString(StringTable.hW()) + StringTable.CHt() + ((ushort)0xAB).ToString(StringTable.hW()) + StringTable.CHU());
                return false;
            }

            if (string.IsNullOrWhiteSpace(devicePath))
            {
                Logger.Info(StringTable.CHs() + probeId + StringTable.CHu() + device.ProductID.ToString(StringTable.hW()));
                return false;
            }

            if (outputReportLength < 107)
            {
                Logger.Info(StringTable.CHs() + probeId + StringTable.bZN() + device.ProductID.ToString(StringTable.hW()) + StringTable.afx() + outputReportLength + StringTable.afY() + inputReportLength + StringTable.afN() + featureReportLength + StringTable.Wt() + devicePath);
                return false;
            }

            if (inputReportLength < 18)
            {
                Logger.Info(StringTable.CHs() + probeId + StringTable.bZn() + device.ProductID.ToString(StringTable.hW()) + StringTable.afx() + outputReportLength + StringTable.afY() + inputReportLength + StringTable.afN() + featureReportLength + StringTable.Wt() + devicePath);
                return false;
            }

            // The read stream is opened before the request is written, so it is already open when
            // a reply can arrive. Its 250 ms ReadTimeout bounds each single read inside the 3000
            // ms loop.
            using var stream = device.Open();
            stream.ReadTimeout = 250;

            var payload = ReportProtocol.BuildRequestBytes(outputReportLength);
            Logger.Info(
                StringTable.CHs() + probeId + StringTable.CHV() + ((ushort)0x201).ToString(StringTable.hW()) + StringTable.bmb() + ((byte)2).ToString(StringTable.aBN()) + StringTable.aWO() + ((byte)1).ToString(StringTable.aBN()) + StringTable.aGa() + payload.Length + StringTable.aFs() + FormatPayloadBytes(payload) + StringTable.Wt() + devicePath);

            // Writing uses a separate handle that is closed right after the write, while the read
            // stream stays open for the loop below.
            using (var handle = HidWriter.OpenWriteHandle(devicePath))
            {
                HidWriter.WriteRawPayload(handle, payload);
            }

            // Each read buffer is at least 107 bytes. For example, an input report length of 64
            // gives a 107-byte buffer, and 200 gives 200.
            var guessedFrameSize = Math.Max(inputReportLength, 107);
            var deadline = Stopwatch.StartNew();
            var attempt = 0;

            while (deadline.ElapsedMilliseconds < 3000)
            {
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;

                var buffer = new byte[guessedFrameSize];
                try
                {
                    var bytesRead = stream.Read(buffer, 0, buffer.Length);
                    if (bytesRead <= 0)
                    {
                        Logger.Info(StringTable.CHs() + probeId + StringTable.CcQ() + attempt + StringTable.Wt() + devicePath);
                    }
                    else
                    {
                        var responsePayload = buffer.Take(bytesRead).ToArray();
                        Logger.Info(StringTable.CHs() + probeId + StringTable.afP() + attempt + StringTable.afp() + bytesRead + StringTable.aFs() + FormatPayloadBytes(responsePayload) + StringTable.Wt() + devicePath);

                        // An unparseable reply is logged and polling continues. The device may
                        // send other reports before the battery reply.
                        if (ParseHidReport(responsePayload, out battery, out var parsedOffset, out var parseError))
                        {
                            Logger.Info(StringTable.CHs() + probeId + StringTable.afQ() + parsedOffset + StringTable.afq() + battery.Percent + StringTable.Wt() + devicePath);
                            return true;
                        }

                        Logger.Info(StringTable.CHs() + probeId + StringTable.Ccq() + attempt + StringTable.aFQ() + parseError + StringTable.Wt() + devicePath);
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Info(StringTable.CHs() + probeId + StringTable.bmh() + attempt + StringTable.aGe() + stream.ReadTimeout + StringTable.Wt() + devicePath);
                }

                // The 50 ms pause is skipped once the deadline has passed, so the loop exits
                // without an extra wait.
                if (deadline.ElapsedMilliseconds < 3000)
                {
                    Thread.Sleep(50);
                }
            }

            Logger.Warn(StringTable.CHs() + probeId + StringTable.bni() + 3000 + StringTable.Wt() + devicePath);
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warn(StringTable.CHs() + probeId + StringTable.bnJ() + device.ProductID.ToString(StringTable.hW()) + StringTable.afx() + outputReportLength + StringTable.afY() + inputReportLength + StringTable.afN() + featureReportLength + StringTable.Wt() + devicePath + StringTable.afs() + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Bulk counterpart of TryReadBattery. It opens a connection through DeviceEnumerator, writes
    /// one request built by ReportProtocol, and hands the open connection to
    /// ReadHalfSightedResponse. The connection is disposed when this method returns, whatever the
    /// result. A failed open or write returns false without reading.
    /// </summary>
    private static bool TryReadHalfSightedBattery(
        DeviceInfo2 device,
        ProviderDevice state,
        CancellationToken cancellationToken,
        out BatteryReading battery)
    {
        battery = default;
        var probeId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);

        if (!DeviceEnumerator.TryOpen(device, out var connection, out var openError) || connection == null)
        {
            Logger.Warn(StringTable.CHv() + probeId + StringTable.xC() + openError);
            return false;
        }

        using var openedConnection = connection;
        // Renames the state from the connection's product name when that name is set and has no
        // transport suffix; otherwise the enumerated name or the fallback stays.
        state.DisplayName = GetDisplayName(device, connection.ProductName);

        if (!string.IsNullOrWhiteSpace(connection.SerialNumber))
        {
            Logger.Info(StringTable.CHv() + probeId + StringTable.CHw() + state.DisplayName + StringTable.CHX() + connection.SerialNumber + StringTable.BIN() + device.PhysicalKey);
        }
        else
        {
            Logger.Info(StringTable.CHv() + probeId + StringTable.CHw() + state.DisplayName + StringTable.BIN() + device.PhysicalKey);
        }

        var request = ReportProtocol.BuildBulkRequest();
        Logger.Info(
            StringTable.CHv() + probeId + StringTable.CHx() + ((byte)6).ToString(StringTable.aBN()) + StringTable.aGa() + request.Length + StringTable.aFs() + FormatPayloadBytes(request) + StringTable.BIN() + device.PhysicalKey);

        if (!connection.TryWrite(request, 1000, out var bytesWritten, out var writeError))
        {
            Logger.Warn(StringTable.CHv() + probeId + StringTable.CHY() + bytesWritten + StringTable.RI() + writeError + StringTable.BIN() + device.PhysicalKey);
            return false;
        }

        Logger.Info(StringTable.CHv() + probeId + StringTable.CHy() + bytesWritten + StringTable.BIN() + device.PhysicalKey);
        return ReadHalfSightedResponse(connection, probeId, cancellationToken, out battery);
    }

    /// <summary>
    /// Polls 8-byte reads for up to 3000 ms. A Medium result or an empty read starts another
    /// attempt at once, with no pause. A High result ends the probe with false. Any other result
    /// with data goes to ParseBulkReport, and a parse failure just starts the next attempt.
    /// </summary>
    private static bool ReadHalfSightedResponse(
        OpenedDevice connection,
        string probeId,
        CancellationToken cancellationToken,
        out BatteryReading battery)
    {
        battery = default;
        var deadline = Stopwatch.StartNew();
        var attempt = 0;

        while (deadline.ElapsedMilliseconds < 3000)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempt++;

            // Each read timeout is capped at 250 ms and at the time left. For example, after 2900
            // ms it is 100 ms. The floor of 1 keeps the timeout positive if the deadline passes
            // between the loop check and this line.
            var remainingMilliseconds = Math.Max(1, 3000 - (int)deadline.ElapsedMilliseconds);
            var readTimeout = Math.Min(250, remainingMilliseconds);
            var buffer = new byte[8];
            var result = connection.Read(buffer, readTimeout, out var bytesRead, out var readError);

            if (result == PowerMode.Medium)
            {
                Logger.Debug(StringTable.CHv() + probeId + StringTable.CHZ() + attempt + StringTable.aGe() + readTimeout + StringTable.BIN() + connection.Device.PhysicalKey);
                continue;
            }

            if (result == PowerMode.High)
            {
                Logger.Warn(StringTable.CHv() + probeId + StringTable.ChA() + attempt + StringTable.RI() + readError + StringTable.BIN() + connection.Device.PhysicalKey);
                return false;
            }

            if (bytesRead <= 0)
            {
                Logger.Debug(StringTable.CHv() + probeId + StringTable.Cha() + attempt + StringTable.BIN() + connection.Device.PhysicalKey);
                continue;
            }

            // A full buffer is used as is; a short read is trimmed so parsing and logging see only
            // the received bytes.
            var responsePayload = bytesRead == buffer.Length ? buffer : buffer.Take(bytesRead).ToArray();
            Logger.Info(StringTable.CHv() + probeId + StringTable.ChB() + attempt + StringTable.afp() + bytesRead + StringTable.Chb() + ((byte)134).ToString(StringTable.aBN()) + StringTable.aFs() + FormatPayloadBytes(responsePayload) + StringTable.BIN() + connection.Device.PhysicalKey);

            if (ParseBulkReport(responsePayload, out battery, out var parseError))
            {
                Logger.Info(StringTable.CHv() + probeId + StringTable.CEl() + battery.Percent + StringTable.BIN() + connection.Device.PhysicalKey);
                return true;
            }

            Logger.Info(StringTable.CHv() + probeId + StringTable.ChC() + attempt + StringTable.aFQ() + parseError + StringTable.BIN() + connection.Device.PhysicalKey);
        }

        Logger.Warn(StringTable.CHv() + probeId + StringTable.Chc() + 3000 + StringTable.BIN() + connection.Device.PhysicalKey);
        return false;
    }

    /// <summary>
    /// Tries the response header at offset 0, then at offset 1, so a reply with one extra leading
    /// byte still parses. At a matching offset, byte +13 must be 18, byte +15 must be 3, and byte
    /// +17 is the percent. For example, a 19-byte reply whose header starts at index 1 fails at
    /// offset 0 and reads its percent from index 18.
    /// </summary>
    internal static bool ParseHidReport(
        byte[] payload,
        out BatteryReading batteryData,
        out int responseOffset,
        out string error)
    {
        batteryData = default;
        responseOffset = -1;
        error = string.Empty;

        foreach (var candidateOffset in new[] { 0, 1 })
        {
            // At least offset+18 bytes are needed to reach the percent byte; shorter payloads skip
            // that offset.
            if (payload.Length <= candidateOffset + 17)
            {
                continue;
            }

            var matchesHeader = true;
            for (var index = 0; index < ReportProtocol.ResponseHeader.Length; index++)
            {
                if (payload[candidateOffset + index] != ReportProtocol.ResponseHeader[index])
                {
                    matchesHeader = false;
                    break;
                }
            }

            if (!matchesHeader)
            {
                continue;
            }

            // Once the header matches, a wrong command or query byte ends parsing with an error;
            // offset 1 is not tried after offset 0 matched.
            var command = payload[candidateOffset + 13];
            if (command != 18)
            {
                error = StringTable.ChD() + command.ToString(StringTable.aBN()) + StringTable.aFA() + candidateOffset;
                return false;
            }

            var queryIndex = payload[candidateOffset + 15];
            if (queryIndex != 3)
            {
                error = StringTable.Chd() + queryIndex.ToString(StringTable.aBN()) + StringTable.aFA() + candidateOffset;
                return false;
            }

            int rawPercent = payload[candidateOffset + 17];
            // Only 0 to 100 is accepted as a percentage; for example, 101 gives an error.
            if (rawPercent is < 0 or > 100)
            {
                error = StringTable.aFc() + rawPercent + StringTable.aFA() + candidateOffset;
                return false;
            }

            batteryData = new BatteryReading(rawPercent);
            responseOffset = candidateOffset;
            return true;
        }

        // When no offset matches, the error carries up to the first 18 bytes of the payload for
        // the log.
        var preview = FormatPayloadBytes(payload.Take(Math.Min(payload.Length, 18)).ToArray());
        error = StringTable.ChE() + preview;
        return false;
    }

    /// <summary>
    /// Needs at least 8 bytes, a leading match against the bulk response header, and a percent of 0
    /// to 100 in byte 7. Any bytes after the eighth are ignored.
    /// </summary>
    internal static bool ParseBulkReport(
        byte[] inputReport,
        out BatteryReading batteryData,
        out string error)
    {
        batteryData = default;
        error = string.Empty;

        if (inputReport.Length < 8)
        {
            error = StringTable.Che() + 8 + StringTable.apR() + inputReport.Length;
            return false;
        }

        var responseHeader = ReportProtocol.Gsp370BulkResponseHeader;
        for (var index = 0; index < responseHeader.Length; index++)
        {
            if (inputReport[index] != responseHeader[index])
            {
                var preview = FormatPayloadBytes(inputReport.Take(Math.Min(inputReport.Length, responseHeader.Length)).ToArray());
                error = StringTable.ChF() + preview;
                return false;
            }
        }

        int rawPercent = inputReport[7];
        if (rawPercent is < 0 or > 100)
        {
            error = StringTable.aFc() + rawPercent;
            return false;
        }

        batteryData = new BatteryReading(rawPercent);
        return true;
    }

    /// <summary>
    /// Sets both flags before the upsert, so a verified device is not sent again with -1 by a later
    /// scan.
    /// </summary>
    private static void MarkVerifiedAndReport(IBatteryProviderContext context, ProviderDevice state, BatteryReading battery)
    {
        state.IsVerified = true;
        state.UiReported = true;
        context.UpsertDevice(
            state.DisplayName,
            state.DeviceId,
            battery.Percent,
            StringTable.Qz(),
            DeviceSource.Epos);
    }

    /// <summary>
    /// Scores a HID path so that the most likely battery interface sorts first. Output reports of
    /// at least 107 bytes add 200, and shorter non-empty ones add 30. Input reports of at least 107
    /// bytes add 180, and 18 to 106 add 40. Feature reports add their length, capped at 32. Product
    /// id 771 adds 40. Name and path substrings adjust the score further. For example, output 107,
    /// input 64, no feature report and product 771 score 200+40+40 = 280.
    /// </summary>
    private static int GetPathPriority(HidDevice device)
    {
        var score = 0;
        var inputReportLength = device.GetMaxInputReportLength();
        var outputReportLength = device.GetMaxOutputReportLength();
        var featureReportLength = device.GetMaxFeatureReportLength();
        var devicePath = device.DevicePath ?? string.Empty;
        var productName = GetProductName(device);

        if (outputReportLength >= 107)
        {
            score += 200;
        }
        else if (outputReportLength > 0)
        {
            score += 30;
        }

        if (inputReportLength >= 107)
        {
            score += 180;
        }
        else if (inputReportLength > 17)
        {
            score += 40;
        }

        if (featureReportLength > 0)
        {
            score += Math.Min(featureReportLength, 32);
        }

        if (device.ProductID == 771)
        {
            score += 40;
        }

        if (!string.IsNullOrWhiteSpace(productName))
        {
            if (productName.Contains(StringTable.Tj(), StringComparison.OrdinalIgnoreCase))
            {
                score += 20;
            }

            if (productName.Contains(StringTable.Chf(), StringComparison.OrdinalIgnoreCase))
            {
                score += 12;
            }

            // Names with either transport suffix lose 20, so a path without the suffix ranks ahead
            // when everything else is equal.
            if (productName.Contains(StringTable.bmT(), StringComparison.OrdinalIgnoreCase)
                || productName.Contains(StringTable.bmt(), StringComparison.OrdinalIgnoreCase))
            {
                score -= 20;
            }
        }

        if (devicePath.Contains(StringTable.BUd(), StringComparison.OrdinalIgnoreCase))
        {
            score += 16;
        }

        return score;
    }

    /// <summary>
    /// Adds 1000 only when a preferred path is stored and matches this path, ignoring case;
    /// otherwise adds 0.
    /// </summary>
    private static int GetPreferredPathBonus(HidDevice device, string? preferredDevicePath)
    {
        if (string.IsNullOrWhiteSpace(preferredDevicePath)
            || !string.Equals(device.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        return 1000;
    }

    /// <summary>
    /// Picks the first product name without a transport suffix, in the given order; callers pass
    /// priority-sorted lists. If none qualifies, it takes the first non-blank name. With no names
    /// at all, it falls back to one string when any path has product id 771 and to another
    /// otherwise.
    /// </summary>
    private static string GetDisplayName(IEnumerable<HidDevice> candidatePaths)
    {
        foreach (var candidatePath in candidatePaths)
        {
            var productName = GetProductName(candidatePath);
            if (string.IsNullOrWhiteSpace(productName))
            {
                continue;
            }

            var hasTransportSuffix = productName.Contains(StringTable.bmT(), StringComparison.OrdinalIgnoreCase)
                || (productName.Contains(StringTable.bmt(), StringComparison.OrdinalIgnoreCase));

            if (!hasTransportSuffix)
            {
                return productName;
            }
        }

        foreach (var candidatePath in candidatePaths)
        {
            var productName = GetProductName(candidatePath);
            if (!string.IsNullOrWhiteSpace(productName))
            {
                return productName;
            }
        }

        return candidatePaths.Any(path => path.ProductID == 771) ? StringTable.TK() : StringTable.ChG();
    }

    /// <summary>
    /// A non-blank product name without a transport suffix wins. Otherwise the enumerated device's
    /// DisplayName is used, and the fallback string only when that is blank too.
    /// </summary>
    private static string GetDisplayName(DeviceInfo2 candidate, string? productName)
    {
        if (!string.IsNullOrWhiteSpace(productName))
        {
            var hasTransportSuffix = productName.Contains(StringTable.bmT(), StringComparison.OrdinalIgnoreCase)
                || productName.Contains(StringTable.bmt(), StringComparison.OrdinalIgnoreCase);

            if (!hasTransportSuffix)
            {
                return productName;
            }
        }

        if (string.IsNullOrWhiteSpace(candidate.DisplayName))
        {
            return StringTable.Tk();
        }

        return candidate.DisplayName;
    }

    /// <summary>
    /// A name that cannot be read becomes an empty string. The path then gets no name bonus in
    /// GetPathPriority and is passed over by GetDisplayName, and the scan goes on.
    /// PauseBlockedException still propagates.
    /// </summary>
    private static string GetProductName(HidDevice device)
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
    /// Turns bytes into space-separated hex for logs; for example, 01, 02, AB becomes "01 02 AB".
    /// </summary>
    private static string FormatPayloadBytes(IEnumerable<byte> bytes)
    {
        return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
    }

    /// <summary>
    /// Selects the read route used by ReportValueAsync for a verified device: HID paths or the bulk
    /// connection.
    /// </summary>
    private enum ProtocolKind2
    {
        Hid,
        Bulk
    }

    /// <summary>
    /// A percentage of 0 to 100, as produced by either parser.
    /// </summary>
    internal readonly record struct BatteryReading(int Percent);

    /// <summary>
    /// Mutable per-device state held in _states. DisplayName starts as the fallback name and
    /// PreferredDevicePath starts empty. IsVerified turns true only after a successful read.
    /// UiReported records that the device has been upserted to the context.
    /// </summary>
    private sealed class ProviderDevice(string deviceId)
    {
        public string DeviceId { get; } = deviceId;
        public string DisplayName { get; set; } = StringTable.ChG();
        public string PreferredDevicePath { get; set; } = string.Empty;
        public ushort ProductId { get; set; }
        public ProtocolKind2 ProtocolKind { get; set; } = ProtocolKind2.Hid;
        public bool IsVerified { get; set; }
        public bool UiReported { get; set; }
    }
}
