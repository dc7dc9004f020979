/*
 * Gets one battery reading. Primer actions are tried in order until one returns without throwing.
 * The read requests are then cycled, and each returned report goes through
 * HyperXProtocol.TryParseReport until one parses. Callers follow progress through beforePrime,
 * onError and onRead, and the out indices name the primer and request that succeeded.
 */
using System;

namespace App.Codecs;

// Runs the first primer that succeeds, then polls the read requests within one response window.
internal static class SampleReader
{
    internal readonly record struct ReadRequest(bool UsesIds, Func<int, byte[]> Read);

    public static bool TryReadSample(
        System.Collections.Generic.IReadOnlyList<System.Action> primers,
        System.Collections.Generic.IReadOnlyList<ReadRequest> requests,
        Func<long> now,
        System.Action beforePrime,
        System.Threading.CancellationToken cancellationToken,
        System.Action<bool, int, Exception> onError,
        System.Action<int, byte[], int, int, string> onRead,
        out int primerIndex,
        out int requestIndex,
        out BatteryReading2? sample)
    {
        // These outputs stay at -1 and null on every false return.
        primerIndex = requestIndex = -1;
        sample = null;
        if (requests.Count == 0)
        {
            // Nothing to poll.
            return false;
        }

        // A primer that throws is passed to onError with true and the next one is tried;
        // cancellation still propagates.
        foreach ((Action primer, int index) in System.Linq.Enumerable.Select(primers, (action, position) => (action, position)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            beforePrime();
            try
            {
                primer();
                primerIndex = index;
                break;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                onError(true, index, exception);
            }
        }

        if (primerIndex < 0)
        {
            // All primers failed, so no request went out.
            return false;
        }

        long start = now();
        System.Collections.Generic.HashSet<int> failed = [];
        while (failed.Count < requests.Count)
        {
            for (int current = 0; current < requests.Count; current++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Time left in the 3000 ms window counted from start; with 2990 ms elapsed this is
                // 10, so the read waits min(20, 10) = 10 ms, and once it reaches 0 the method
                // gives up.
                int remaining = (int)Math.Max(0L, HyperXProtocol.ReadTimeoutMs - (now() - start));
                if (remaining == 0)
                {
                    return false;
                }

                if (failed.Contains(current))
                {
                    continue;
                }

                try
                {
                    // Each read waits at most 20 ms, so one silent request cannot hold up the
                    // others.
                    byte[] report = requests[current].Read(Math.Min(20, remaining));
                    bool parsed = HyperXProtocol.TryParseReport(report, requests[current].UsesIds, out BatteryReading2? reading, out int offset, out string error);
                    // Reports that do not parse are passed on too, with percent -1 when there is
                    // no reading.
                    onRead(current, report, reading?.Percent ?? -1, offset, error);
                    if (!parsed)
                    {
                        continue;
                    }

                    requestIndex = current;
                    sample = reading;
                    return true;
                }
                catch (TimeoutException)
                {
                    // A timeout only means no report yet, so the request stays in rotation.
                    continue;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Any other error drops this request for good; the loop ends once every
                    // request has failed.
                    failed.Add(current);
                    onError(false, current, exception);
                }
            }
        }

        return false;
    }
}
