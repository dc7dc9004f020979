using App.Devices;
using Core;
using EasyBluetooth.Services;

namespace App.Codecs;

/// <summary>
/// Reads connection and battery status from a list of candidate interfaces for one device. All
/// candidates share a single time budget. The path that last returned data is tried first and is
/// remembered per device key until a call finds nothing.
/// </summary>
internal sealed class DeviceConnector
{
    /// <summary>
    /// Total budget for one Connect call, shared by every candidate in it.
    /// </summary>
    private const double TransportBudgetMilliseconds = 3000;
    /// <summary>
    /// Each read waits at most this long, so cancellation and the budget are checked again between
    /// reads.
    /// </summary>
    private const int ReportQuantum = 250;
    private const string CaseBattery = "case";
    private const string RightBattery = "right";
    private const string SpareBattery = "spare";

    private readonly TimeProvider _time;
    /// <summary>
    /// Key is "PhysicalKey:ProductId" of the first candidate, or "ble" for an empty list. The value
    /// is the path that last produced data. Paths are compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, string> _lastSuccessfulReadByPhysicalKey = new(StringComparer.OrdinalIgnoreCase);

    internal DeviceConnector(TimeProvider? time = null)
    {
        // An injected TimeProvider lets a test drive the clock; by default the system clock is
        // used.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Throws on cancellation first, then on the pause gate. It runs before each open, write and
    /// request, so a pause stops work between transport steps.
    /// </summary>
    internal static void Prepare(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    internal DeviceStatus Connect(IReadOnlyList<DeviceDescriptor> candidates, CancellationToken cancellationToken)
    {
        var started = _time.GetTimestamp();
        // Clamped to 0..3000, so an overrun gives 0 rather than a negative timeout; for example,
        // 3200 ms elapsed gives 0.
        int RemainingMilliseconds() => (int)Math.Clamp(TransportBudgetMilliseconds - _time.GetElapsedTime(started).TotalMilliseconds, 0, TransportBudgetMilliseconds);
        // Starts empty and is returned when no candidate yields data; otherwise it holds the last
        // candidate's result.
        DeviceStatus sample = new(default, new Dictionary<string, BatteryLevel>(), default);
        // Only the first candidate forms the key; for example, ProductId 0x1A gives
        // "<PhysicalKey>:001A".
        var lastSuccessfulKey = candidates.Count == 0 ? "ble" : $"{candidates[0].PhysicalKey}:{candidates[0].Model.ProductId:X4}";
        _ = _lastSuccessfulReadByPhysicalKey.TryGetValue(lastSuccessfulKey, out var lastSuccessfulPath);
        // Candidates without a feature report are dropped. OrderByDescending is stable, so the
        // remembered path moves to the front and the rest keep their order.
        var ordered = candidates
            .Where(static candidate => candidate.FeatureLength > 0)
            .OrderByDescending(candidate => string.Equals(candidate.Path, lastSuccessfulPath, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            var candidate = ordered[index];
            Prepare(cancellationToken);
            if (RemainingMilliseconds() <= 0)
                break;
            var candidateStarted = _time.GetTimestamp();
            // Splits what is left evenly over the candidates still to try, and it is recomputed
            // each pass so unused time carries forward. For example, 2400 ms left with 3
            // candidates gives 800 ms for this one.
            var candidateBudget = RemainingMilliseconds() / (ordered.Length - index);
            // A candidate's remaining time is the smaller of its own share and the overall budget.
            int CandidateRemaining() => Math.Min(RemainingMilliseconds(), (int)Math.Max(0, candidateBudget - _time.GetElapsedTime(candidateStarted).TotalMilliseconds));
            try
            {
                // The session is disposed when the try block ends, including on the early return.
                using var session = candidate.Open();
                Prepare(cancellationToken);
                Logger.Info($"battery-read-started physical={candidate.PhysicalKey} product_id=0x{candidate.Model.ProductId:X4} family={candidate.Model.Family} path={candidate.Path}");
                sample = candidate.Model.Family is DeviceFamily.Hidpp or DeviceFamily.HidppTws
                    ? ReadHidpp(session, candidate.Model, CandidateRemaining, cancellationToken)
                    : ReadFeatures(session, candidate, CandidateRemaining, cancellationToken);
                // Any connection state, battery or TWS value counts as data; a fully empty result
                // moves on to the next candidate.
                if (sample.Connected is not null || sample.Batteries.Count > 0 || sample.Tws is not null)
                {
                    // Cancellation is checked before caching, so a cancelled call does not record
                    // its path.
                    cancellationToken.ThrowIfCancellationRequested();
                    _lastSuccessfulReadByPhysicalKey[lastSuccessfulKey] = candidate.Path;
                    return sample;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Other failures, including timeouts thrown by writes or requests, are logged, and
                // the next candidate is tried; cancellation propagates.
                Logger.Error($"battery-read-failed path={candidate.Path} hresult=0x{exception.HResult:X8} message={exception.Message}");
            }
        }
        // With no success, the cached path is dropped, so the next call uses the original order.
        _lastSuccessfulReadByPhysicalKey.Remove(lastSuccessfulKey);
        cancellationToken.ThrowIfCancellationRequested();
        return sample;
    }

    /// <summary>
    /// Sends an optional check request, then a connection query, then a battery request. If these
    /// do not produce data, it listens for unsolicited reports until the candidate's time runs out.
    /// </summary>
    private static DeviceStatus ReadHidpp(IBlockTransform session, DeviceProfile2 model, Func<int> remainingTimeoutMs, CancellationToken cancellationToken)
    {
        // A failure here is not caught locally, so it reaches Connect and ends this candidate.
        if (model.VerifyHardware)
            Request(0x50, 3, cancellationToken);
        bool? connected = null;
        var batteries = new Dictionary<string, BatteryLevel>();
        TwsBattery? tws = null;
        try
        {
            var connectResponse = Request(0x68, 2, cancellationToken);
            // Byte 1 equal to 1 means connected. A disconnected device returns at once with no
            // batteries.
            connected = connectResponse[1] == 1;
            if (connected == false)
                return new(false, batteries, null);
            // DrainHidpp fills the local batteries and tws through ParseHidppResponse, which
            // shares these variables.
            DrainHidpp(cancellationToken);
            if (batteries.Count > 0 || tws is not null)
                return new(true, batteries, tws);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed or timed-out initial request is only logged; the loop below may still get
            // the data from reports.
            Logger.Info("initial-battery-request-failed message=" + exception.Message);
        }

        while (remainingTimeoutMs() > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var response = session.ReadBlock(Math.Min(ReportQuantum, remainingTimeoutMs()));
                // A report starting with 0x09 carries connection state in byte 1. When it reports
                // connected, a battery request is sent again.
                if (response.Length >= 2 && response[0] == 0x09)
                {
                    connected = response[1] == 1;
                    if (connected == false)
                        return new(false, new Dictionary<string, BatteryLevel>(), null);
                    try { DrainHidpp(cancellationToken); }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        Logger.Info("battery-request-failed message=" + exception.Message);
                    }
                }
                // Every report is also parsed for battery data, including a 0x09 report.
                ParseHidppResponse(response);
                if (connected == true && (batteries.Count > 0 || tws is not null))
                    return new(true, batteries, tws);
            }
            catch (TimeoutException)
            {
            }
        }
        // Battery data is discarded unless the device was seen as connected; connected may stay
        // null if no state arrived.
        return connected != true
            ? new(connected, new Dictionary<string, BatteryLevel>(), null)
            : new(true, batteries, tws);

        // Checks the pause gate and the budget before sending. The reply must have at least the
        // expected length and echo the register in byte 0.
        byte[] Request(byte registerHigh, int expectedLength, CancellationToken token)
        {
            Prepare(token);
            if (remainingTimeoutMs() <= 0)
                throw new TimeoutException();
            var response = session.TransformBlock(registerHigh, expectedLength);
            Logger.Info($"hidpp-read-response register=0x{registerHigh:X2} expected={expectedLength} actual={response.Length} data={Convert.ToHexString(response)}");
            if (response.Length < expectedLength || response[0] != registerHigh)
                throw new InvalidOperationException("HID++ response failed validation.");
            return response;
        }

        void DrainHidpp(CancellationToken token)
        {
            // The TWS family asks register 0x0B for 7 bytes; the other family asks register 0x49
            // for a model-specific length.
            ParseHidppResponse(Request((byte)(model.Family == DeviceFamily.HidppTws ? 0x0B : 0x49), model.Family == DeviceFamily.HidppTws ? 7 : model.V1BatteryLength, token));
        }

        void ParseHidppResponse(ReadOnlySpan<byte> response)
        {
            if (model.Family == DeviceFamily.HidppTws && App.Devices.FrameCodec.TryParseCaseBattery(response, out var unified))
                tws = unified;
            // Here byte 0 must be 0x08 or 0x49, and byte 1 holds the case battery value.
            if (model.Family == DeviceFamily.Hidpp && response.Length >= 2 && response[0] is (0x08 or 0x49) && App.Devices.FrameCodec.TryParseBattery(response[1], false, out var caseBattery))
                batteries[CaseBattery] = caseBattery;
        }
    }

    /// <summary>
    /// Sends the requests for the device family, then reads reports until the budget is spent.
    /// There is no early return, so later reports overwrite earlier state and every call uses its
    /// full time share.
    /// </summary>
    private static DeviceStatus ReadFeatures(IBlockTransform session, DeviceDescriptor candidate, Func<int> remainingTimeoutMs, CancellationToken cancellationToken)
    {
        var model = candidate.Model;
        var batteries = new Dictionary<string, BatteryLevel>();
        bool? connected = null;
        byte? powerState = null;
        byte? bleState = null;
        var isFeatureFamily = model.Family == DeviceFamily.FeatureReport;
        if (isFeatureFamily)
        {
            var features = new byte[candidate.FeatureLength];
            // The buffer matches the device's feature length; only the first six bytes are set and
            // the rest stay zero.
            new byte[] { 0x88, 0xAA, 0xAB, 0x02, 0x01, 0x05 }.CopyTo(features, 0);
            Write(features);
            Write(App.Devices.FrameCodec.BuildCommandFrame(0x1D00, candidate.FeatureLength));
            Write(App.Devices.FrameCodec.BuildCommandFrame(0x1C00, candidate.FeatureLength));
        }
        else
        {
            // Ble asks feature 0x45 and HeadBand asks no link feature. Other modes ask 0x35, with
            // A6 asking 0x3F first. Every mode asks 0x0D, and spare-capable models also ask 0x0E.
            if (model.Mode == DeviceMode.Ble)
                WriteFeature(0x45);
            else if (model.Mode != DeviceMode.HeadBand)
            {
                if (model.Mode == DeviceMode.A6)
                    WriteFeature(0x3F);
                WriteFeature(0x35);
            }
            WriteFeature(0x0D);
            if (model.HasSpare)
                WriteFeature(0x0E);
        }

        while (remainingTimeoutMs() > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[] response;
            try { response = session.ReadBlock(Math.Min(ReportQuantum, remainingTimeoutMs())); }
            catch (TimeoutException) { continue; }
            if (response.Length == 0)
                continue;
            List<Feature> reported;
            // The parser is chosen by family; reports that fail to parse are skipped.
            if (isFeatureFamily ? !App.Devices.FrameCodec.TryParseShortFeatures(response, out reported) : !App.Devices.FrameCodec.TryParseFeatures(response, out reported, out _))
                continue;
            Logger.Info($"feature-read-response length={response.Length} data={Convert.ToHexString(response)} path={candidate.Path}");
            foreach (var feature in reported)
            {
                // Only single-byte features update state in this first pass.
                if (feature.Data.Length != 1)
                    continue;
                if (isFeatureFamily && feature.Id == 5 && response[2] == 0xAB)
                    connected = feature.Data[0] == 1;
                if (!isFeatureFamily && feature.Id == 0x3F)
                    powerState = feature.Data[0];
                if (!isFeatureFamily && feature.Id == 0x45)
                    bleState = feature.Data[0];
                if (!isFeatureFamily && feature.Id == 0x35 && model.Mode != DeviceMode.Ble)
                {
                    // The top bit is the link flag; for example, 0x85 means linked and 0x05 means
                    // not linked.
                    var linked = (feature.Data[0] & 0x80) != 0;
                    // On a change of link state, a stale case battery is dropped, and a fresh one
                    // is requested when the link comes up. Starting from null also counts as a
                    // change.
                    if (model.Is950 && connected != linked)
                    {
                        batteries.Remove(CaseBattery);
                        if (linked)
                            WriteFeature(0x0D);
                    }
                    connected = linked;
                }
            }
            // Batteries are read in a second pass, so gating uses the connection state from this
            // same report.
            foreach (var feature in reported)
            {
                if (!isFeatureFamily && feature.Id is (0x0D or 0x0E) && App.Devices.FrameCodec.TryParseBattery(feature.Data[0], true, out var battery))
                {
                    if (feature.Id == 0x0E && model.HasSpare)
                        batteries[SpareBattery] = battery;
                    if (feature.Id == 0x0D && (!model.Is950 || connected == true))
                        batteries[CaseBattery] = battery;
                }
                if (isFeatureFamily && feature.Id == 0x1D00 && App.Devices.FrameCodec.TryParseBattery(feature.Data[0], false, out var caseBattery))
                    batteries[CaseBattery] = caseBattery;
                if (isFeatureFamily && feature.Id == 0x1C00)
                {
                    // 0xFF removes the right battery. Otherwise byte 0 must be 0 or 1, meaning
                    // charging when 1, and byte 1 holds the level.
                    if (feature.Data[0] == 0xFF)
                        batteries.Remove(RightBattery);
                    else if (feature.Data[0] <= 1 && App.Devices.FrameCodec.TryParseBattery(feature.Data[1], false, out var rightBattery))
                        batteries[RightBattery] = rightBattery with { IsCharging = feature.Data[0] == 1 };
                }
            }
        }

        // Final state: Ble takes its state from 0x45. In A6 mode, a power state other than 1
        // overrides the link as false, or as null if no power state was reported. The case battery
        // survives only when connected is true, except in HeadBand mode.
        if (!isFeatureFamily)
        {
            if (model.Mode == DeviceMode.Ble)
                connected = bleState is null ? null : bleState == 1;
            if (model.Mode == DeviceMode.A6 && powerState != 1)
                connected = powerState is null ? null : false;
            if (model.Mode != DeviceMode.HeadBand && connected != true)
                batteries.Remove(CaseBattery);
        }
        else if (connected != true)
            batteries.Remove(CaseBattery);
        return new(connected, batteries, null);

        void Write(byte[] report)
        {
            Prepare(cancellationToken);
            // A TimeoutException here is not caught in ReadFeatures; Connect logs it and moves on.
            if (remainingTimeoutMs() <= 0)
                throw new TimeoutException();
            Logger.Info($"feature-write-request length={report.Length} data={Convert.ToHexString(report)} path={candidate.Path}");
            session.WriteBlock(report);
        }

        void WriteFeature(ushort id)
        {
            // Models flagged Is950 always use a 64-byte report, whatever the descriptor's length.
            Write(App.Devices.FrameCodec.BuildFeatureReport(id, model.Is950 ? 64 : candidate.FeatureLength));
        }
    }
}
