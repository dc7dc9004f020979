/*
 * Finds an attached HID device that returns a battery level, within a 3000 ms budget read from the
 * supplied clock. ProbeCandidates filters and orders the candidates. For each one it opens a
 * stream, sends the query frame from ProtocolFrames, briefly waits for an acknowledgement, then
 * sends the info frame and reads until TryParseLevel accepts a reply. The local helpers share the
 * token, clock, tick and log callbacks, and each of them caps its waits by the candidate's
 * deadline and by the overall budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Localization;

namespace Devices;

internal static class DeviceProber
{
    public const int ProbeWindowMs = 350;

    public static bool IsMatchingDevice(string path, ReportLayout layout) =>
        layout.DataLength == 32 && path.Contains(StringTable.DevicePathFragment(), StringComparison.OrdinalIgnoreCase);

    public static bool ProbeCandidates(
        IReadOnlyList<DeviceEntry> candidates,
        string cachedPath,
        Func<long> clock,
        Action tick,
        CancellationToken token,
        Action<string> log,
        out BatteryReport2 sample)
    {
        sample = null;

        // The cached path is tried first and the rest follow in case-insensitive path order, so
        // the cached device gets the largest share of the budget.
        var ordered = candidates
            .Where(d => IsMatchingDevice(d.Path, d.Layout))
            .OrderByDescending(d => string.Equals(d.Path, cachedPath, StringComparison.OrdinalIgnoreCase))
            .ThenBy(d => d.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        for (var index = 0; index < ordered.Length && RemainingBudget() > 0; index++)
        {
            token.ThrowIfCancellationRequested();
            tick();
            var candidate = ordered[index];
            // Splits the remaining budget evenly across the untried candidates. Example: with 3
            // candidates at clock 0, the first gets deadline 1000; if it gives up at 400, the
            // second gets 400 + 2600/2 = 1700.
            var deadline = clock() + RemainingBudget() / (ordered.Length - index);
            try
            {
                using var stream = candidate.Open();
                // The throw is caught below, so the mismatch is logged and the next candidate is
                // tried.
                if (stream.Layout != candidate.Layout)
                {
                    throw new InvalidOperationException(StringTable.LayoutMismatch());
                }

                if (!TryWriteChunk(ProtocolFrames.BuildQueryFrame(), candidate, deadline, stream))
                {
                    continue;
                }

                // The acknowledgement wait lasts at most ProbeWindowMs and never runs past the
                // candidate's deadline.
                var ackEnd = Math.Min(deadline, clock() + ProbeWindowMs);
                while (RemainingBudget() > 0 && clock() < ackEnd)
                {
                    try
                    {
                        var input = ReadChunk(ackEnd, candidate, stream);
                        // An acknowledgement is a 33-byte report with report byte 0, header 02 00
                        // 00, and a checksum at index 32 over frame bytes 0 to 30. The info frame
                        // is sent whether or not one arrives.
                        if (input.Length == 33 && input[0] == 0 && input[1] == 2 &&
                            input[2] == 0 && input[3] == 0 &&
                            input[32] == ProtocolFrames.ComputeChecksum(input.AsSpan(1, 31)))
                        {
                            break;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                }

                if (!TryWriteChunk(ProtocolFrames.BuildInfoFrame(), candidate, deadline, stream))
                {
                    continue;
                }

                while (RemainingBudget() > 0 && clock() < deadline)
                {
                    try
                    {
                        var input = ReadChunk(deadline, candidate, stream);
                        // Wrongly sized reports are skipped without logging; only reports that
                        // reach the parser are logged when rejected.
                        if (input.Length != 33 || input[0] != 0)
                        {
                            continue;
                        }

                        if (!ProtocolFrames.TryParseLevel(input, out var level, out var error))
                        {
                            log(StringTable.ResponseRejectedPrefix() + candidate.Path + StringTable.ResponseRejectedSeparator() + error);
                            continue;
                        }

                        sample = new BatteryReport2(candidate.Path, stream.Layout, level, null, 0, null, null);
                        return true;
                    }
                    catch (TimeoutException)
                    {
                    }
                }

                log($"{StringTable.ProbeExhaustedPrefix()}{candidate.Path}{StringTable.ProbeExhaustedSuffix()}{clock()}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure except cancellation is logged with its HResult and message, and the
                // loop moves on; cancellation propagates to the caller.
                log($"{StringTable.ProbeFailurePrefix()}{candidate.Path}{StringTable.ProbeFailureSeparator()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.StringAt610()}{ex.Message}");
            }
        }

        return false;

        // Reads clock() as elapsed milliseconds and clamps to zero once 3000 is passed.
        int RemainingBudget() => (int)Math.Max(0L, 3000L - clock());

        bool TryWriteChunk(byte[] payload, DeviceEntry candidate, long deadline, HidStream2 stream)
        {
            token.ThrowIfCancellationRequested();
            tick();
            // Example: 1200 ms of budget and 120 ms left before the deadline give a write timeout
            // of min(500, 120) = 120.
            var available = (int)Math.Min(RemainingBudget(), deadline - clock());
            if (available <= 0)
            {
                return false;
            }

            var report = ProtocolFrames.WrapPayload(payload, 33);
            var timeout = Math.Min(500, available);
            log($"{StringTable.WritePrefix()}{candidate.Path}{StringTable.WriteLengthLabel()}{report.Length}{StringTable.WriteTimeoutLabel()}{timeout}{StringTable.HexDumpLabel()}{Convert.ToHexString(report)}");
            stream.Write(report, timeout);
            return true;
        }

        byte[] ReadChunk(long until, DeviceEntry candidate, HidStream2 stream)
        {
            token.ThrowIfCancellationRequested();
            // Waits at most 250 ms, less if the budget or until is nearer, and at least 1 ms even
            // after until has passed.
            var wait = (int)Math.Min(250L, Math.Min(RemainingBudget(), until - clock()));
            var input = stream.Read(Math.Max(1, wait));
            // Only frames starting with 02 or 0x20 are dumped as hex; any other input is logged as
            // placeholder text.
            var recognized = input.Length >= 2 && input[0] == 0 && (input[1] == 2 || input[1] == 32);
            log($"{StringTable.ReadPrefix()}{candidate.Path}{StringTable.ReadLengthLabel()}{input.Length}{StringTable.HexDumpLabel()}{(recognized ? Convert.ToHexString(input) : StringTable.ReadSuppressedText())}");
            return input;
        }
    }
}
