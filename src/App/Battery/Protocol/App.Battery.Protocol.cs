/*
 * Opens the first device connection that works from a list of openers. It then polls a set of read
 * sources in turn until one returns data that parses as a battery level, giving up after about
 * 3000 clock units or once every source has thrown. Callbacks report open failures, read failures
 * and every raw read. A separate helper sends a battery query and then a wake report, each after a
 * reset.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Localization;
namespace App.Battery.Protocol
{
    internal static class SourceReader
    {
        internal static void ReadBothVariants(bool usesIds, Action<byte[], string> send, Action reset)
        {
            reset();
            send(BarracudaConstants.BuildBatteryQuery(usesIds), StringTable.GetBatteryQueryLabel());
            reset();
            send(BarracudaConstants.BuildWakeReport(usesIds), StringTable.GetWakeReportLabel());
        }
        /// <summary>
        /// Returns true only when a read parses. All out values stay -1 until set. openedIndex is
        /// kept once an opener succeeds, even if the method later returns false.
        /// </summary>
        public static bool TryReadFirst(IReadOnlyList<Action> openers, IReadOnlyList<ReadSource> sources, Func<long> clock, Action beforeOpen, CancellationToken cancellationToken, Action<bool, int, Exception> onError, Action<int, byte[], int> onRead, out int openedIndex, out int sourceIndex, out int batteryLevel)
        {
            openedIndex = sourceIndex = -1;
            batteryLevel = -1;
            if (sources.Count == 0)
            {
                return false;
            }
            // Openers are tried in order, and the first one that does not throw ends the loop.
            // Cancellation is rethrown rather than reported.
            for (int openerIndex = 0; openerIndex < openers.Count; openerIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                beforeOpen();
                try
                {
                    openers[openerIndex]();
                    openedIndex = openerIndex;
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    onError(true, openerIndex, error);
                    continue;
                }
                break;
            }
            if (openedIndex < 0)
            {
                return false;
            }
            long start = clock();
            HashSet<int> failed = new HashSet<int>();
            // The loop ends when every source has thrown a non-timeout error. A timeout does not
            // mark a source failed, so that source is read again on the next pass.
            while (failed.Count < sources.Count)
            {
                for (int index = 0; index < sources.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Budget is 3000 units from start. For example, after 2990 units remaining is
                    // 10, so the read waits min(20, 10) = 10.
                    int remaining = (int)Math.Max(0L, 3000L - (clock() - start));
                    if (remaining == 0)
                    {
                        return false;
                    }
                    if (!failed.Contains(index))
                    {
                        try
                        {
                            byte[] data = sources[index].Read(Math.Min(20, remaining));
                            bool parsed = BarracudaConstants.TryParseBatteryLevel(data, sources[index].UsesIds, out int level);
                            // onRead sees every read, including data that did not parse.
                            onRead(index, data, level);
                            if (!parsed)
                            {
                                continue;
                            }
                            sourceIndex = index;
                            batteryLevel = level;
                            return true;
                        }
                        catch (TimeoutException)
                        {
                            continue;
                        }
                        catch (Exception error) when (error is not OperationCanceledException)
                        {
                            failed.Add(index);
                            onError(false, index, error);
                            continue;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Pairs the id-framing flag with a read function that takes a timeout.
        /// </summary>
        internal readonly record struct ReadSource(bool UsesIds, Func<int, byte[]> Read);
    }
}
