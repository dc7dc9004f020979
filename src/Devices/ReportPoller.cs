/*
 * Polls several report readers in turn until one returns a report the predicate accepts, the
 * deadline passes, or every reader has failed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Devices
{
	static class ReportPoller
	{
		/// <summary>
		/// age is elapsed milliseconds, compared directly with timeoutMs. Each read waits at most
		/// 20 ms or the remaining time, e.g. 5 ms when age is 95 of 100.
		/// </summary>
		public static bool PollUntilMatch(IReadOnlyList<ReportReader> readers, Func<long> age,
			long timeoutMs, CancellationToken cancellation, Func<byte[], byte, bool> predicate,
			Action<int, byte[], bool> onReply, Action<int, Exception> onError)
		{
			// A reader that throws anything but a timeout or cancellation is skipped from then on.
			// With no readers, false is returned at once.
			var faulted = new HashSet<int>();
			while (faulted.Count < readers.Count)
				for (int index = 0; index < readers.Count; index++)
				{
					cancellation.ThrowIfCancellationRequested();
					long remaining = timeoutMs - age();
					if (remaining <= 0) return false;
					if (faulted.Contains(index)) continue;
					try
					{
						var report = readers[index].Read(checked((int)Math.Min(20, remaining)));
						bool matched = predicate(report, readers[index].ReportId);
						onReply(index, report, matched);
						if (matched)
							return true;
					}
					catch (TimeoutException) { }
					catch (Exception error) when (error is not OperationCanceledException)
					{ faulted.Add(index); onError(index, error); }
				}
			return false;
		}

		internal readonly record struct ReportReader(byte ReportId, Func<int, byte[]> Read);
	}
}
