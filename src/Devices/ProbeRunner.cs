/*
 * Queries a list of HID interfaces for a battery report within one shared 3000 ms budget, measured
 * by the caller's clock. It stops at the first input report that parses. Interfaces are tried one
 * at a time, each with a fair share of the remaining time. Timeouts and device errors move on to
 * the next read or interface, while cancellation always propagates to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Devices
{
    internal static class ProbeRunner
    {
        public static bool TryProbe(
            IReadOnlyList<DeviceEntry> queryCandidates,
            string? cachedPath,
            Func<long> elapsedMilliseconds,
            Action reaffirmDeviceOwnership,
            CancellationToken cancellationToken,
            Action<string>? log,
            out BatteryReport2 sample)
        {
            sample = default!;
            // The budget counts from when the caller started its stopwatch, not from this call, so
            // time spent before probing is already used up.
            int TimeLeft() => (int)Math.Max(0L, 3000L - elapsedMilliseconds());

            // The cached path sorts first (true orders before false when descending), then the
            // rest follow by path ignoring case.
            var ordered = queryCandidates
                .OrderByDescending(candidate => string.Equals(
                    candidate.Path, cachedPath, StringComparison.OrdinalIgnoreCase))
                .ThenBy(static candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            for (var i = 0; i < ordered.Length && TimeLeft() > 0; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                reaffirmDeviceOwnership();

                var candidate = ordered[i];
                var stageStart = elapsedMilliseconds();
                // Remaining time is split evenly over the interfaces still to try; e.g. 3000 ms
                // over 3 gives the first 1000 ms, and if it used 400 ms the next two get 1300 ms
                // each.
                var suppliedBudget = TimeLeft() / (ordered.Length - i);
                var candidateDeadline = stageStart + suppliedBudget;
                try
                {
                    using var handle = candidate.Open();
                    cancellationToken.ThrowIfCancellationRequested();
                    reaffirmDeviceOwnership();
                    // Opening may have eaten the whole slice; continue disposes the handle and
                    // goes to the next interface.
                    if (TimeLeft() <= 0 || elapsedMilliseconds() >= candidateDeadline) continue;

                    var payload = HidProtocol.BuildOutputReport(handle.Layout);
                    // The write timeout is the smaller of the total and per-interface time left,
                    // clamped to 1..500 ms.
                    var payloadLength = Math.Max(1, Math.Min(500, (int)Math.Min(TimeLeft(), candidateDeadline - elapsedMilliseconds())));
                    log?.Invoke(
                        $"Query {candidate.Path}, data {handle.Layout.DataLength}B, payload {payload.Length}B, wait {payloadLength}ms, hex {Convert.ToHexString(payload)}");
                    handle.Write(payload, payloadLength);
                    while (TimeLeft() > 0 && elapsedMilliseconds() < candidateDeadline)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Each read waits at most 250 ms and at least 1 ms, so the loop rechecks
                        // cancellation and deadlines often.
                        var readTimeout = Math.Max(1, (int)Math.Min(250, Math.Min(TimeLeft(), candidateDeadline - elapsedMilliseconds())));
                        try
                        {
                            var response = handle.Read(readTimeout);
                            var success = HidProtocol.TryParseInputReport(
                                response, handle.Layout, out var percent, out var state, out var manufacturer,
                                out var product, out var layoutReason);
                            // The hex dump is logged only when the response starts with this fixed
                            // three-byte prefix; other responses show Off.
                            var queried = response.Length >= 3 && response[0] == 0x00 && response[1] == 0x55 && response[2] == 0x10;
                            log?.Invoke(
                                $"Response {candidate.Path}, len {response.Length}, decoded {success}, batt {percent}, raw 0x{state:X2}, VID={manufacturer?.ToString() ?? "N/A"}, PID={product?.ToString() ?? "N/A"}, reason {layoutReason}, hex {(queried ? Convert.ToHexString(response) : "Off")}");
                            // A report that does not parse is not fatal; reading continues until
                            // this interface's deadline.
                            if (!success) continue;

                            sample = new BatteryReport2(
                                candidate.Path, handle.Layout, percent, HidProtocol.ParseBoolState(state),
                                state, manufacturer, product);
                            return true;
                        }
                        catch (TimeoutException)
                        {
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Open, write and other device errors are logged with their HRESULT and the
                    // next interface is tried; OperationCanceledException is excluded so
                    // cancellation still reaches the caller.
                    log?.Invoke($"Query {candidate.Path} failed, HRESULT 0x{ex.HResult:X8}: {ex.Message}");
                }
            }

            return false;
        }
    }
}
