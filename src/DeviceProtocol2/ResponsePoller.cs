/*
 * Polls the readers round-robin, giving each read at most 50 ms. It stops at the first frame that
 * TryParseStatus accepts, when 3000 ms have elapsed, or once every reader has thrown. Timeouts do
 * not count as failures, while cancellation propagates to the caller. onRead sees every completed
 * read, whether or not it parsed.
 */
namespace DeviceProtocol2;

internal static class ResponsePoller
{
    public static bool PollUntilResponse(
        IReadOnlyList<Func<int, byte[]>> readers,
        IReadOnlyList<bool> withReportId,
        Func<long> elapsedMilliseconds,
        CancellationToken cancellationToken,
        Action<int, byte[], bool, int, bool> onRead,
        Action<int, Exception> onError,
        out int index,
        out int level,
        out bool charging)
    {
        index = -1;
        level = -1;
        charging = false;
        var failed = new HashSet<int>();

        while (failed.Count < readers.Count && elapsedMilliseconds() < DeviceProtocol4.PollTimeoutMs)
        {
            for (int i = 0; i < readers.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The remaining time also caps each read. For example, after 2980 ms have elapsed
                // the next read gets 20 ms.
                int remaining = DeviceProtocol4.PollTimeoutMs - (int)elapsedMilliseconds();
                if (remaining <= 0)
                    break;

                if (failed.Contains(i))
                    continue;

                try
                {
                    var data = readers[i](Math.Min(50, remaining));
                    bool parsed = DeviceProtocol4.TryParseStatus(data, withReportId[i], out level, out charging);
                    onRead(i, data, parsed, level, charging);
                    if (!parsed)
                        continue;

                    index = i;
                    return true;
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Readers that throw other errors are skipped from then on, and the loop ends
                    // once all of them have failed.
                    failed.Add(i);
                    onError(i, ex);
                }
            }
        }

        level = -1;
        charging = false;
        return false;
    }
}
