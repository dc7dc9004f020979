/*
 * Looks for one battery reading across a list of raw HID candidates within a 3000 ms budget,
 * measured by the caller's elapsedMs. It opens every candidate, with the cached path first, and
 * sends a single request frame through the first handle that accepts a write. It then polls reads
 * on all opened handles in turn until a valid frame arrives, time runs out, or every handle has
 * failed. Every handle it opened is disposed on every exit, including cancellation.
 */
namespace App.Devices;

internal sealed record DeviceSource2(
    string Path,
    Func<DeviceChannel> Open);

/// <summary>
/// Wraps caller-supplied delegates. SampleFinder passes the int argument of Write and Read as a
/// timeout in milliseconds.
/// </summary>
internal sealed class DeviceChannel(
    bool prependId,
    Action<byte[], int> write,
    Func<int, byte[]> read,
    Action dispose) : IDisposable
{
    private readonly Action _dispose = dispose;

    public bool PrependId => prependId;
    public Action<byte[], int> Write => write;
    public Func<int, byte[]> Read => read;

    public void Dispose() => _dispose();
}

internal sealed record SampleReading(
    string Path,
    bool PrependId,
    int Percent);

internal static class SampleFinder
{
    public static bool FindSample(
        IReadOnlyList<DeviceSource2> rawHid,
        string cachedPath,
        Func<long> elapsedMs,
        Action cancelSignal,
        CancellationToken token,
        Action<string> log,
        out SampleReading? sample)
    {
        sample = null;
        List<(DeviceSource2 Candidate, DeviceChannel Handle)> opened = [];
        try
        {
            // Ordering by descending bool puts the candidate whose path equals cachedPath first,
            // and the sort is stable, so the rest keep their order.
            foreach (DeviceSource2 candidate in rawHid
                .OrderByDescending(candidate => string.Equals(
                    candidate.Path,
                    cachedPath,
                    StringComparison.OrdinalIgnoreCase)))
            {
                token.ThrowIfCancellationRequested();
                cancelSignal();
                // Returning here still runs the finally block, which disposes handles opened so
                // far.
                if (RequestTimeLeft() <= 0)
                {
                    return false;
                }

                try
                {
                    opened.Add((candidate, candidate.Open()));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A candidate that fails to open is logged and skipped. Cancellation is not
                    // caught and propagates.
                    log($"Windows battery probe failed: {candidate.Path}, 0x{ex.HResult:X}, {ex.Message}");
                }
            }

            // Only one write is sent. The loop breaks after the first success, yet the read phase
            // below polls every opened handle, not only this one.
            bool wrote = false;
            foreach ((DeviceSource2 candidate, DeviceChannel handle) in opened)
            {
                token.ThrowIfCancellationRequested();
                cancelSignal();
                if (RequestTimeLeft() <= 0)
                {
                    return false;
                }

                byte[] request = LangtuProtocol.BuildFrame(handle.PrependId);
                try
                {
                    log(
                        $"Windows battery write: {candidate.Path}, " +
                        $"prependedId={handle.PrependId}, " +
                        $"bytes={request.Length}, data={Convert.ToHexString(request)}");
                    // The write timeout is the smaller of 1000 ms and the remaining budget.
                    handle.Write(request, Math.Min(1_000, RequestTimeLeft()));
                    wrote = true;
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log($"Windows battery write failed: {candidate.Path}, 0x{ex.HResult:X}, {ex.Message}");
                }
            }

            if (!wrote)
            {
                return false;
            }

            // Paths whose read threw a non-timeout error are tracked here, compared
            // case-insensitively. Polling stops once this set covers all opened handles.
            HashSet<string> removed = new(StringComparer.OrdinalIgnoreCase);
            while (RequestTimeLeft() > 0 && removed.Count < opened.Count)
            {
                for (int index = 0; index < opened.Count; index++)
                {
                    (DeviceSource2 candidate, DeviceChannel handle) = opened[index];
                    token.ThrowIfCancellationRequested();
                    if (RequestTimeLeft() <= 0)
                    {
                        break;
                    }

                    if (removed.Contains(candidate.Path))
                    {
                        continue;
                    }

                    try
                    {
                        // Each read waits at most 250 ms and at least 1 ms, so one handle cannot
                        // use up the rest of the budget. For example, 900 ms left gives 250, and
                        // 120 ms left gives 120.
                        byte[] response = handle.Read(Math.Max(1, Math.Min(250, RequestTimeLeft())));
                        token.ThrowIfCancellationRequested();
                        bool ok = LangtuProtocol.TryReadLevel(
                            response,
                            handle.PrependId,
                            out int percent);
                        // The hex dump is logged only when the header is valid. Otherwise the data
                        // field shows "<unsigned>".
                        log(
                            $"Windows battery read: {candidate.Path}, " +
                            $"bytes={response.Length}, prependedId={(handle.PrependId ? 1 : 0)}, " +
                            $"packetShapeOk={ok}, percent={percent}, " +
                            $"data={(LangtuProtocol.HasValidHeader(response, handle.PrependId) ? Convert.ToHexString(response) : "<unsigned>")}");

                        // A rejected frame does not drop the handle, so the handle is read again
                        // on the next pass.
                        if (!ok)
                        {
                            continue;
                        }

                        sample = new SampleReading(
                            candidate.Path,
                            handle.PrependId,
                            percent);
                        return true;
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A TimeoutException leaves the handle in rotation. Any other error except
                        // cancellation removes its path from further polling.
                        removed.Add(candidate.Path);
                        log(
                            $"Windows battery read failed: {candidate.Path}, 0x{ex.HResult:X}, {ex.Message}");
                    }
                }
            }

            // Reached when the budget ran out or every handle was removed without a valid frame.
            return false;
        }
        finally
        {
            // Dispose errors are logged rather than thrown, so one failed close does not stop the
            // others or hide the method's result.
            foreach ((DeviceSource2 candidate, DeviceChannel handle) in opened)
            {
                try
                {
                    handle.Dispose();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log($"Windows battery handle close failed: {candidate.Path}, 0x{ex.HResult:X}");
                }
            }
        }

        int RequestTimeLeft()
        {
            // Remaining budget, floored at 0. An elapsed time of 2800 ms leaves 200, and 3500 ms
            // leaves 0.
            return (int)Math.Max(
                0,
                LangtuProtocol.TimeoutMs - elapsedMs());
        }
    }
}
