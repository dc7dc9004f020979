/*
 * Polls response sources round-robin until one returns a response that
 * Ck721Device.TryParseResponse accepts, within a 3000 ms budget read from elapsedMs. Every
 * response reaches onResponse, valid or not. A source that throws anything but a timeout or
 * cancellation is dropped for later rounds and reported through onSourceError.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Devices2;

internal static class SequentialPoller
{
    public static bool TryPollUntilSuccess(
        IReadOnlyList<Func<int, byte[]>> sources,
        Func<long> elapsedMs,
        CancellationToken cancellationToken,
        Action<int, byte[], int, bool, int> onResponse,
        Action<int, Exception> onSourceError,
        out int selectedSourceIndex,
        out int selectedReportId,
        out bool reportIdStripped)
    {
        selectedSourceIndex = -1;
        selectedReportId = -1;
        reportIdStripped = false;

        var failedSources = new HashSet<int>();
        // Polling stops once every source has failed or the budget is spent, while timed-out
        // sources stay in the rotation.
        while (failedSources.Count < sources.Count && elapsedMs() < 3000)
        {
            for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each call's timeout is capped at 20 ms and at the time left, so 2990 ms elapsed
                // gives a 10 ms timeout.
                int remaining = 3000 - (int)elapsedMs();
                if (remaining <= 0)
                {
                    // This leaves only the inner loop, and the while condition then ends polling.
                    break;
                }
                if (failedSources.Contains(sourceIndex))
                {
                    continue;
                }
                try
                {
                    byte[] response = sources[sourceIndex](Math.Min(20, remaining));
                    // The out values are overwritten on each attempt, so a false return can leave
                    // the last parse's values in them.
                    bool valid = Ck721Device.TryParseResponse(response, out selectedReportId, out reportIdStripped, out int payloadLength);
                    onResponse(sourceIndex, response, selectedReportId, reportIdStripped, payloadLength);
                    if (!valid)
                    {
                        continue;
                    }
                    selectedSourceIndex = sourceIndex;
                    return true;
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    failedSources.Add(sourceIndex);
                    onSourceError(sourceIndex, exception);
                }
            }
        }

        return false;
    }
}
