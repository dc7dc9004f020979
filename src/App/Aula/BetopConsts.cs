/*
 * Holds the device's USB identifiers and the single 64-byte request and reply exchange used to
 * read its battery level, plus a poller that runs that exchange under one overall time limit. The
 * poller sends through caller-supplied attempts in order. After each send that succeeds, it cycles
 * through the read callbacks until TryParseBattery accepts a reply, the attempt's share of the
 * time runs out, or every read has failed. The clock, stop check and callbacks all come from the
 * caller, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace App.Aula;

internal static class KunPengProtocol
{
    public const ushort VendorId = 0x20BC;
    public const ushort ProductIdIdle = 0x5130;
    public const ushort ProductIdCharging = 0x512F;
    public const string DisplayName = "BETOP KunPeng 70";
    public const string PluginKey = "betop-2.4g-plugin";
    public const string RoleKey = "betop:kunpeng70";
    public const int PacketLength = 0x40;
    public const int TimeoutMs = 3000;

    /// <summary>
    /// Both product IDs identify the same device, so either one is accepted with the matching
    /// vendor ID.
    /// </summary>
    public static bool IsKnownDevice(int vendorId, int productId)
        => vendorId == VendorId
           && productId is ProductIdCharging or ProductIdIdle;

    /// <summary>
    /// Only input reports with report ID 0x02 and exactly PacketLength bytes pass.
    /// </summary>
    public static bool IsValidFrame(
        bool isInputReport,
        int reportId,
        int reportLength)
        => isInputReport
           && reportId == 0x02
           && reportLength == PacketLength;

    /// <summary>
    /// The buffer is zero-filled apart from bytes 0 and 1, and TryParseBattery expects the reply to
    /// repeat those same two bytes.
    /// </summary>
    public static byte[] BuildRequest()
    {
        var report = new byte[PacketLength];
        report[0] = 0x02;
        report[1] = 0x15;
        return report;
    }

    public static bool TryParseBattery(
        ReadOnlySpan<byte> report,
        out int percentage)
    {
        // The output is -1 whenever false is returned.
        percentage = -1;

        // Byte 2 is the percentage, so a frame with the right header but a value of 101 or more is
        // rejected.
        if (report.Length != PacketLength
            || report[0] != 0x02
            || report[1] != 0x15
            || report[2] > 100)
        {
            return false;
        }

        percentage = report[2];
        return true;
    }
}

internal static class ProbePoller
{
    /// <summary>
    /// Cancellation and the stop check throw instead of returning false, while the failure and
    /// report callbacks only observe what happens.
    /// </summary>
    public static bool TryPollWithDeadline(
        IReadOnlyList<Action> attempts,
        IReadOnlyList<Func<int, byte[]>> reads,
        Func<long> getTick,
        Action throwIfStopped,
        CancellationToken cancellationToken,
        Action<bool, int, Exception> onFailure,
        Action<int, byte[], int> onReport,
        out int percentage)
    {
        percentage = -1;
        // With no read callbacks, no attempt is sent at all.
        if (reads.Count == 0) return false;

        var probeStart = getTick();
        for (var i = 0; i < attempts.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            throwIfStopped();
            // This checks the whole probe's deadline before each send, not the attempt's own
            // slice.
            if (getTick() - probeStart >= KunPengProtocol.TimeoutMs)
                return false;

            try
            {
                attempts[i]();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed send is reported with true and the attempt index, and its reads are
                // skipped.
                onFailure(true, i, ex);
                continue;
            }

            // The slices add up over the attempts: with 3000 ms and 3 attempts, attempt 0 ends at
            // start+1000, attempt 1 at start+2000 and attempt 2 at start+3000. Time that one
            // attempt leaves unused carries over into the next.
            var attemptEnd = probeStart + (long)KunPengProtocol.TimeoutMs * (i + 1) / attempts.Count;
            // This set is rebuilt for every attempt, so an endpoint that failed is read again
            // after the next send.
            var failed = new HashSet<int>();

            while (failed.Count < reads.Count)
            {
                for (var endpoint = 0; endpoint < reads.Count; endpoint++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var endpointTimeout = (int)Math.Max(0, attemptEnd - getTick());
                    // The break only ends the current pass, and the deadline check below then ends
                    // the whole attempt.
                    if (endpointTimeout == 0) break;
                    if (failed.Contains(endpoint)) continue;

                    try
                    {
                        // Each read waits at most 20 ms, so no single endpoint can hold the whole
                        // slice while the others wait.
                        var report = reads[endpoint](
                            Math.Min(20, endpointTimeout));
                        var matched = KunPengProtocol.TryParseBattery(report, out var value);
                        // Every report that comes back is passed on, even one that does not match,
                        // in which case the value is -1.
                        onReport(endpoint, report, value);
                        if (matched)
                        {
                            percentage = value;
                            return true;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A read that throws anything other than a timeout is dropped for the rest
                        // of this attempt, and once all reads are dropped the while loop ends.
                        failed.Add(endpoint);
                        onFailure(false, endpoint, ex);
                    }
                }
                if (getTick() >= attemptEnd)
                    break;
            }
        }

        return false;
    }
}
