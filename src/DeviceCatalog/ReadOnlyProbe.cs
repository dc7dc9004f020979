/*
 * Drives one battery query. Writers are tried in order until one succeeds, then all readers are
 * polled round-robin in 20 ms slices within the 3000 ms reply budget until one returns a parsable
 * battery report. Failures and every packet read are passed to the callbacks, and the out indices
 * tell which writer and which reader succeeded.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DeviceCatalog;

/// <summary>
/// Writes one battery query and polls every read path until a battery reply arrives.
/// </summary>
internal static class ReadOnlyProbe
{
    public static bool TryReadBatteryReport(
        IReadOnlyList<Action> writers,
        IReadOnlyList<Func<int, byte[]>> readers,
        Func<long> clock,
        Action prepareAttempt,
        CancellationToken cancellationToken,
        Action<bool, int, Exception> onFailure,
        Action<int, byte[], int, bool> onPacket,
        out int writeIndex,
        out int readIndex,
        out int parsedPercentage,
        out bool parsedCharging)
    {
        writeIndex = readIndex = -1;
        parsedPercentage = -1;
        parsedCharging = false;

        // With no readers, nothing is written.
        if (readers.Count == 0)
        {
            return false;
        }

        for (var i = 0; i < writers.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // prepareAttempt runs before every write try, including the retries that follow a
            // failed writer.
            prepareAttempt();

            try
            {
                writers[i]();
                writeIndex = i;
                break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                onFailure(true, i, ex);
            }
        }

        if (writeIndex < 0)
        {
            return false;
        }

        // The budget starts after the successful write. Clock values are subtracted from the
        // millisecond timeout, so the clock must count milliseconds. For example, 2990 ms elapsed
        // leaves 10, so the next read waits 10 ms instead of 20.
        var startedAt = clock();
        var failedReaders = new HashSet<int>();

        while (failedReaders.Count < readers.Count)
        {
            for (var i = 0; i < readers.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var remainingTimeoutMs = (int)Math.Max(
                    0L,
                    Agm535Packets.ResponseTimeoutMs - (clock() - startedAt));

                if (remainingTimeoutMs == 0)
                {
                    return false;
                }

                if (failedReaders.Contains(i))
                {
                    continue;
                }

                try
                {
                    var report = readers[i](Math.Min(20, remainingTimeoutMs));
                    var parsed = Agm535Packets.TryParseBattery(
                        report,
                        out int candidatePercentage,
                        out bool candidateCharging);
                    // onPacket sees every report, parsed or not; for a rejected report the
                    // candidates are -1 and false.
                    onPacket(i, report, candidatePercentage, candidateCharging);
                    if (!parsed)
                    {
                        continue;
                    }

                    readIndex = i;
                    parsedPercentage = candidatePercentage;
                    parsedCharging = candidateCharging;
                    return true;
                }
                catch (TimeoutException)
                {
                    // A read timeout keeps the reader in rotation. Any other error retires it, and
                    // once every reader is retired the loop ends and returns false.
                    continue;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failedReaders.Add(i);
                    onFailure(false, i, ex);
                    continue;
                }
            }
        }

        return false;
    }
}
