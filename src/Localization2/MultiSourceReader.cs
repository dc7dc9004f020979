/*
 * Polls a list of reader sources in turn and returns the first payload that passes DeviceProtocol4
 * response validation for the given report id, or null. One clock-based deadline of
 * DeviceProtocol4.ResponseTimeoutMs covers the whole call, and each single read gets at most 20 ms
 * of it. A source that throws anything other than a timeout or cancellation is dropped for the
 * rest of the call, while invalid replies and timeouts leave it in rotation. Every read and every
 * failure is passed to the report callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Localization2
{
    /// <summary>
    /// Round-robin raw read until one source returns a valid response, every source has
    /// errored, or the observation window has elapsed.
    /// </summary>
    internal static class MultiSourceReader
    {
        /// <summary>
        /// <paramref name="report"/> receives each observation: its index, the raw bytes (empty when
        /// the read failed) and the error or rejection detail.
        /// </summary>
        public static byte[] ReadFromAnySource(IReadOnlyList<DeviceProber.ReaderDescriptor> sources, byte reportId, Func<long> clock, CancellationToken cancellationToken, Action<int, byte[], string> report)
        {
            // The start time is taken once, so the deadline covers all rounds together rather than
            // each read.
            long start = clock();
            HashSet<int> failed = new HashSet<int>();
            // The loop ends with null once every source has thrown, and an empty list returns null
            // at once.
            while (failed.Count < sources.Count)
            {
                for (int index = 0; index < sources.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The remaining budget is clamped at zero, so once the elapsed time passes the
                    // timeout the call returns null even if some sources have not failed.
                    int remaining = (int)Math.Max(0L, DeviceProtocol4.ResponseTimeoutMs - (clock() - start));
                    if (remaining == 0)
                    {
                        return null;
                    }
                    if (failed.Contains(index))
                    {
                        continue;
                    }
                    try
                    {
                        byte[] raw;
                        bool valid;
                        byte[] payload;
                        string detail;
                        DeviceProber.ReaderDescriptor source = sources[index];
                        // With 150 ms left the read gets 20 ms, and with 7 ms left it gets 7 ms.
                        raw = source.Read(Math.Min(20, remaining));
                        ReadOnlySpan<byte> rawSpan = raw;
                        source = sources[index];
                        valid = DeviceProtocol4.TryValidateResponse(rawSpan, source.UsesIds, reportId, out payload, out detail);
                        report(index, raw, detail);
                        if (valid)
                        {
                            return payload;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // A timeout is ignored, so the source is retried next round. Cancellation
                        // propagates. Any other error removes the source for good and is reported
                        // with an empty byte array.
                        failed.Add(index);
                        report(index, Array.Empty<byte>(), ex.Message);
                    }
                }
            }
            return null;
        }
    }
}
