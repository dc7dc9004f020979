/*
 * Probes a device by sending a request through the first write action that succeeds, then polls
 * the read candidates until one returns a report that WeikavProtocol.TryParseReport accepts, the
 * shared timeout runs out, or every candidate has failed with a non-timeout error. Callbacks
 * receive write and read failures and every buffer read, and the out parameters identify the write
 * and read that succeeded.
 */
namespace DeviceProtocol;

internal static class DeviceReader
{
    public static bool TryReadDevice(
        IReadOnlyList<Action> writes,
        IReadOnlyList<ReadCandidate> reads,
        Func<long> elapsedMs,
        Action cancel,
        CancellationToken cancellationToken,
        Action<bool, int, Exception> writeFailed,
        Action<int, byte[], int, int, string> observed,
        out int writeIndex,
        out int readIndex,
        out int verifiedIndex)
    {
        // All three outputs stay -1 on any false return, and with no read candidates no write is
        // attempted at all.
        writeIndex = readIndex = verifiedIndex = -1;
        if (reads.Count == 0)
            return false;

        for (var index = 0; index < writes.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // cancel runs before every write attempt, including the first one.
            cancel();
            try
            {
                writes[index]();
                writeIndex = index;
                break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                writeFailed(true, index, ex);
            }
        }
        if (writeIndex < 0)
            return false;

        // The deadline is measured from the successful write, not from method entry.
        var started = elapsedMs();
        var permanentlyFailed = new HashSet<int>();
        while (permanentlyFailed.Count < reads.Count)
        {
            for (var index = 0; index < reads.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // With TimeoutMs at 3000 and 2990 ms already gone, remaining is 10 and the read
                // below waits at most 10 ms; otherwise each read waits at most 20 ms.
                var remaining = (int)Math.Max(0, WeikavProtocol.TimeoutMs - (elapsedMs() - started));
                if (remaining == 0)
                    return false;
                if (permanentlyFailed.Contains(index))
                    continue;
                try
                {
                    var buffer = reads[index].Read(Math.Min(20, remaining));
                    var isValid = WeikavProtocol.TryParseReport(buffer, reads[index].UsesIds, out var battery, out var offset, out var error);
                    observed(index, buffer, battery, offset, error);
                    if (!isValid)
                        continue;
                    readIndex = index;
                    verifiedIndex = battery;
                    return true;
                }
                catch (TimeoutException) { }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Errors other than timeouts and cancellation drop this candidate for good,
                    // while a timeout leaves it in rotation for the next pass.
                    permanentlyFailed.Add(index);
                    writeFailed(false, index, ex);
                }
            }
        }
        return false;
    }

    public readonly record struct ReadCandidate(bool UsesIds, Func<int, byte[]> Read);
}
