/*
 * Talks to one HID device through a single stream, with every step bounded by one shared overall
 * deadline and a cancellation token. RequestFeatureReport sends a feature request and polls for
 * its echo. ExchangeCommand builds an output report and hands it to Exchange. Exchange first
 * drains stale input reports, then writes the command and reads until the caller's accept
 * predicate takes a response. Every step calls CheckCancellation or checks the token, so a cancel
 * stops the exchange between reads.
 */
using Core;
using HidSharp;

namespace App.Devices;

internal sealed class HidTransport2(
    InterfaceInfo endpoint,
    HidStream stream,
    Func<long> nowMilliseconds,
    long deadlineMilliseconds,
    CancellationToken cancellationToken)
{
    private const int CommandDeadlineMilliseconds = 600;
    /// <summary>
    /// One input buffer shared by Exchange and DrainPendingDongle and overwritten on every read, so
    /// a response must be copied out before it is returned.
    /// </summary>
    private readonly byte[] _read = new byte[endpoint.Device.GetMaxInputReportLength()];

    //'访问边界即停：用于backend每次外部IO前'
    internal static void CheckCancellation(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    //'启动：GET_REPORT(0x51,06)'
    internal byte[]? RequestFeatureReport()
    {
        CheckCancellation(cancellationToken);
        // Gives null without sending anything when the overall deadline has already passed or the
        // feature report is shorter than 21 bytes.
        if (nowMilliseconds() >= deadlineMilliseconds) return null;
        var report = new byte[endpoint.Device.GetMaxFeatureReportLength()];
        if (report.Length < 21) return null;
        report[0] = 0x51; report[1] = 0x06;
        stream.SetFeature(report);
        // Polls at most five times. Each wait lasts up to 40 ms or the time left, and it waits on
        // the cancellation handle so a cancel ends it early. An IOException from GetFeature moves
        // on to the next attempt instead of failing.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var wait = deadlineMilliseconds - nowMilliseconds();
            if (wait <= 0) break;
            (cancellationToken.WaitHandle).WaitOne((int)Math.Min(40, wait));
            CheckCancellation(cancellationToken);
            if (nowMilliseconds() >= deadlineMilliseconds) break;
            Array.Clear(report); report[0] = 0x51;
            try { stream.GetFeature(report); } catch (IOException) { continue; }
            // Takes a reply only if it echoes 0x51, 0x06 and byte 4 or byte 5 is non-zero.
            // Otherwise it keeps polling.
            if (report[0] == 0x51 && report[1] == 0x06 && (report[4] != 0 || report[5] != 0)) return report;
        }
        return null;
    }

    internal byte[]? ExchangeCommand(byte major, int length, byte minor, byte statusIndex, Func<byte[], bool> accept)
    {
        var command = new byte[length]; command[0] = major; command[1] = minor; command[2] = statusIndex;
        // On this wire the status index moves to byte 4 and byte 3 becomes 0x81. Byte 64 gets a
        // wrapped difference, for example minor 0x10 and status 0x02 give 0xa1-0x10-0x81-0x02 =
        // 0x0E, so length must be at least 65.
        if (endpoint.Wire == WireKind.Bluetooth_EF15)
        {
            command[2] = 0; command[3] = 0x81; command[4] = statusIndex;
            command[64] = unchecked((byte)(0xa1 - minor - 0x81 - statusIndex));
        }
        return Exchange(command, accept);
    }

    internal byte[]? Exchange(byte[] command, Func<byte[], bool> accept)
    {
        CheckCancellation(cancellationToken);
        if (!DrainPendingDongle()) return null;
        CheckCancellation(cancellationToken);
        // Each command gets at most 600 ms, clipped to the overall deadline. If the deadline is
        // 250 ms away, the window is 250 ms.
        var commandDeadline = Math.Min(deadlineMilliseconds, nowMilliseconds() + CommandDeadlineMilliseconds);
        var remaining = (int)(commandDeadline - nowMilliseconds());
        if (remaining <= 0) return null;
        stream.WriteTimeout = remaining;
        stream.Write(command);
        // Reads in slices of at most 40 ms and ignores timeouts. A read is only considered when
        // its first byte has an entry in InputLengths and at least that many bytes arrived, and it
        // is then cut to that length.
        while ((remaining = (int)(commandDeadline - nowMilliseconds())) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            stream.ReadTimeout = Math.Min(remaining, 40);
            try
            {
                var count = stream.Read(_read, 0, _read.Length);
                if (count == 0) throw new EndOfStreamException();
                if (endpoint.InputLengths.TryGetValue(_read[0], out var expected) && count >= expected)
                {
                    var response = _read.AsSpan(0, expected).ToArray();
                    if (accept(response)) return response;
                }
            }
            catch (TimeoutException) { }
        }
        return null;
    }

    /// <summary>
    /// Reads up to 16 queued reports with a 1 ms timeout. It returns true on the first timeout,
    /// meaning nothing is pending. It returns false if 16 reads all returned data or the deadline
    /// arrives first, and then Exchange skips the write. A zero-byte read throws
    /// EndOfStreamException.
    /// </summary>
    private bool DrainPendingDongle()
    {
        stream.ReadTimeout = 1;
        for (var count = 0; count < 16 && nowMilliseconds() < deadlineMilliseconds; count++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { if (stream.Read(_read, 0, _read.Length) == 0) throw new EndOfStreamException(); }
            catch (TimeoutException) { return true; }
        }
        return false;
    }
}
