/*
 * Probes HID devices one at a time for a battery report, within a single three-second budget, and
 * returns the first report obtained, or null when that report is offline. ProbeDevices opens each
 * device and calls TryReadProbeResponse, optionally first with command 0x65 and then with 0xBB.
 * TryReadProbeResponse drains queued input with ReadFeatureReportWithTimeout, writes a status
 * request, then polls for a matching reply with TryReadBatteryWithTimeout. One 257-byte buffer,
 * the clock and the cancellation token travel in ReadContext and are reused by every read.
 * Cancellation propagates to the caller, while other per-device failures are logged and the next
 * device is tried.
 */
using System.IO;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using HidSharp;
using Localization;

namespace DeviceProtocol;

internal static class BatteryReader
{
    private const int DefaultProbeTimeoutMilliseconds = 3_000;
    private const int ProbeRetryAttempts = 16;
    private const int ReadPollIntervalMilliseconds = 40;

    public static BatteryReport2? ProbeDevices(
        IReadOnlyList<HidDevice> devices,
        bool probeOfflineState,
        string purpose,
        Func<long> readTimestamp,
        CancellationToken cancellationToken)
    {
        var context = default(ReadContext);
        var probeScope = default(ProbeState);
        context.Cancel = cancellationToken;
        context.Clock = readTimestamp;
        // The deadline is fixed once for the whole probe, and clock values are compared with a
        // millisecond constant, so readTimestamp must count in milliseconds.
        var deadlineTimestamp = context.Clock() + DefaultProbeTimeoutMilliseconds;
        context.ReportBuffer = new byte[257];
        int deviceIndex;
        for (deviceIndex = 0; deviceIndex < devices.Count; deviceIndex++)
        {
            CheckCancelAndYield(context.Cancel);
            var timestamp = context.Clock();
            if (timestamp >= deadlineTimestamp)
            {
                break;
            }

            // Each device gets an equal share of the time still left, for example 3000 ms left
            // with 3 devices remaining gives 1000 ms, so a device that answers or fails quickly
            // leaves more time to later ones; the divisor is at least 1 because deviceIndex <
            // Count.
            probeScope.DeadlineMs = timestamp +
                                    (deadlineTimestamp - timestamp) / (devices.Count - deviceIndex);
            var device = devices[deviceIndex];
            probeScope.DevicePath = $"{DebugPathSystem.Serial}{purpose}@{device.DevicePath}";

            try
            {
                // The stream is disposed at the end of each iteration, including on continue and
                // return.
                using var stream = device.Open();
                var handle = new StreamHandle { Stream = stream };
                CheckCancelAndYield(context.Cancel);

                if (probeOfflineState)
                {
                    var state = TryReadProbeResponse(
                        0x65,
                        false,
                        ref context,
                        ref probeScope,
                        ref handle);
                    // No answer to the 0x65 query skips this device entirely, without asking for
                    // the battery.
                    if (!state.HasValue)
                    {
                        continue;
                    }

                    if (state.Value.IsOffline)
                    {
                        return null;
                    }
                }

                var battery = TryReadProbeResponse(
                    0xBB,
                    probeOfflineState,
                    ref context,
                    ref probeScope,
                    ref handle);
                if (battery.HasValue)
                {
                    return battery.Value.IsOffline ? null : battery;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Logger.Error(
                    $"{probeScope.DevicePath} probe failed: HR={exception.HResult.ToString(StringTable.StringAt653())}:{exception.Message}");
            }
        }

        return null;
    }

    private static bool ReadFeatureReportWithTimeout(
        HidStream stream,
        byte[] buffer,
        bool treatOfflineAsResponse,
        long timeoutTimestamp,
        Func<long> readTimestamp,
        CancellationToken cancellationToken)
    {
        // A 1 ms timeout makes each read return almost at once, so the loop only drains reports
        // already queued, up to ProbeRetryAttempts of them.
        stream.ReadTimeout = 1;
        for (int i = 0; i < ProbeRetryAttempts && readTimestamp() < timeoutTimestamp; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var length = stream.Read(buffer, 0, buffer.Length);
                if (length == 0)
                {
                    throw new EndOfStreamException();
                }

                if (treatOfflineAsResponse &&
                    WobProtocolHelpers.TryParseReport(buffer.AsSpan(0, length)) is { IsOffline: true })
                {
                    return true;
                }
            }
            catch (TimeoutException)
            {
                // A timeout means the queue is empty, which is the normal way to leave the drain.
                return false;
            }
        }

        // Sixteen reads in a row without a timeout, with time still left, count as a failure of
        // this device.
        if (readTimestamp() < timeoutTimestamp)
        {
            throw new IOException("XD dongle returned an early empty HID read before the probe deadline.");
        }

        return false;
    }

    private static BatteryReport2? TryReadBatteryWithTimeout(
        HidStream stream,
        byte[] buffer,
        byte expectedCommand,
        bool raceOfflineState,
        string responseName,
        long timeoutTimestamp,
        Func<long> readTimestamp,
        CancellationToken cancellationToken)
    {
        // Polls in slices of at most ReadPollIntervalMilliseconds, for example 25 ms remaining
        // sets a 25 ms read timeout, and swallows each timeout until the deadline passes.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remainingTimeout = timeoutTimestamp - readTimestamp();
            if (remainingTimeout <= 0)
            {
                return null;
            }

            try
            {
                stream.ReadTimeout = (int)Math.Min(ReadPollIntervalMilliseconds, remainingTimeout);
                var length = stream.Read(buffer, 0, buffer.Length);
                cancellationToken.ThrowIfCancellationRequested();

                // A reply that arrives after the deadline is discarded, even if it matches.
                if (readTimestamp() >= timeoutTimestamp)
                {
                    return null;
                }

                if (length == 0)
                {
                    throw new EndOfStreamException();
                }

                var reading = WobProtocolHelpers.TryParseReport(buffer.AsSpan(0, length));
                // A report is accepted when its command echoes the request or, while racing the
                // offline state, when it reports offline whatever its command; anything else is
                // logged and polling continues.
                if (reading.HasValue &&
                    (reading.Value.Command == expectedCommand ||
                     raceOfflineState && reading.Value.IsOffline))
                {
                    Logger.Info(
                        $"{responseName} response: length={length}, report={Convert.ToHexString(buffer.AsSpan(0, length))}, command={reading.Value.Command:X2}, raw={reading.Value.Value}, charge={reading.Value.ChargeState:X2}");
                    return reading;
                }

                Logger.Debug(
                    $"{responseName} non-matching response: length={length}, command={expectedCommand:X2}");
            }
            catch (TimeoutException)
            {
            }
        }
    }

    /// <summary>
    /// Called between blocking steps so that both cancellation and PauseGate can stop a probe
    /// promptly.
    /// </summary>
    internal static void CheckCancelAndYield(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    private static BatteryReport2? TryReadProbeResponse(
        byte command,
        bool raceOfflineState,
        ref ReadContext context,
        ref ProbeState probeScope,
        ref StreamHandle handle)
    {
        CheckCancelAndYield(context.Cancel);
        if (ReadFeatureReportWithTimeout(
                handle.Stream,
                context.ReportBuffer,
                raceOfflineState,
                probeScope.DeadlineMs,
                context.Clock,
                context.Cancel))
        {
            // An offline report seen while draining is replaced by a report with command 0x65 and
            // zero values, so the caller gets a value without sending a request.
            return new BatteryReport2(0x65, 0, 0);
        }

        var request = WobProtocolHelpers.BuildStatusRequest(command);
        Logger.Info($"{probeScope.DevicePath} request: length={request.Length}, report={Convert.ToHexString(request)}");
        // The write timeout is the rest of this device's slice, and the clock is checked again
        // after CheckCancelAndYield so no write starts once the slice has expired.
        var writeTimeout = probeScope.DeadlineMs - context.Clock();
        if (writeTimeout <= 0)
        {
            return null;
        }

        handle.Stream.WriteTimeout = (int)writeTimeout;
        CheckCancelAndYield(context.Cancel);
        if (context.Clock() >= probeScope.DeadlineMs)
        {
            return null;
        }

        handle.Stream.Write(request, 0, request.Length);

        return TryReadBatteryWithTimeout(
            handle.Stream,
            context.ReportBuffer,
            command,
            raceOfflineState,
            probeScope.DevicePath,
            probeScope.DeadlineMs,
            context.Clock,
            context.Cancel);
    }

    /// <summary>
    /// The per-probe state passed by ref to TryReadProbeResponse, with the buffer shared by the
    /// drain and the polling reads.
    /// </summary>
    private struct ReadContext
    {
        public CancellationToken Cancel;
        public byte[] ReportBuffer;
        public Func<long> Clock;
    }

    private struct ProbeState
    {
        /// <summary>
        /// An absolute clock value, not a duration, recomputed for each device.
        /// </summary>
        public long DeadlineMs;
        public string DevicePath;
    }

    private struct StreamHandle
    {
        public HidStream Stream;
    }
}
