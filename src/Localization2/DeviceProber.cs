/*
 * Sends one command through the first of several write paths that succeeds, then polls the readers
 * in turn for a status reply. Polling stops when a reply parses, when every reader has failed, or
 * when the response window from DeviceProtocol4.ResponseTimeoutMs runs out. Callbacks report each
 * failure and each raw response. The out values give the write index, read index and parsed level,
 * or -1 where nothing was accepted.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Localization2
{
	internal static class DeviceProber
	{
		public static bool ProbeDevices(IReadOnlyList<Action> writes, IReadOnlyList<ReaderDescriptor> reads, Func<long> getCurrentTimeMs, Action beforeWrite, CancellationToken ct, Action<bool, int, Exception> handleException, Action<int, byte[], int, int, string> handleResponse, out int successfulWriteIndex, out int successfulReadIndex, out int level)
		{
			successfulWriteIndex = (successfulReadIndex = -1);
			level = -1;
			// With no readers, no write is attempted at all.
			if (reads.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < writes.Count; i++)
			{
				ct.ThrowIfCancellationRequested();
				beforeWrite();
				try
				{
					writes[i]();
					successfulWriteIndex = i;
					break;
				}
				catch (Exception exception) when (!(exception is OperationCanceledException))
				{
					// A failed write is reported and the next write path is tried. Cancellation is
					// not caught, so it propagates to the caller.
					handleException(arg1: true, i, exception);
				}
			}
			if (successfulWriteIndex < 0)
			{
				return false;
			}
			// The timeout is measured once from the successful write, not separately for each
			// read.
			long writtenAtMs = getCurrentTimeMs();
			HashSet<int> droppedReaders = new HashSet<int>();
			// Readers that threw a non-timeout error are dropped; once all of them are dropped,
			// the loop ends and returns false.
			while (droppedReaders.Count < reads.Count)
			{
				for (int j = 0; j < reads.Count; j++)
				{
					ct.ThrowIfCancellationRequested();
					// For example, a write at 1000 ms and a current time of 3500 ms leave 3000 -
					// 2500 = 500 ms. The read below then waits at most 20 ms of that, so the
					// readers take short turns.
					int remainingMs = (int)Math.Max(0L, DeviceProtocol4.ResponseTimeoutMs - (getCurrentTimeMs() - writtenAtMs));
					if (remainingMs == 0)
					{
						return false;
					}
					if (droppedReaders.Contains(j))
					{
						continue;
					}
					try
					{
						ReaderDescriptor reader = reads[j];
						byte[] response = reader.Read(Math.Min(20, remainingMs));
						reader = reads[j];
						bool parsed = DeviceProtocol4.TryParseStatus(response, reader.UsesIds, out var percent, out var reportOffset, out var error);
						handleResponse(j, response, percent, reportOffset, error);
						if (parsed)
						{
							successfulReadIndex = j;
							// The out value level receives the parsed brightness
							// percentage.
							level = percent;
							return true;
						}
					}
					catch (TimeoutException)
					{
					}
					catch (Exception exception2) when (!(exception2 is OperationCanceledException))
					{
						// A timeout leaves the reader in rotation, but any other error removes it
						// for the rest of the probe.
						droppedReaders.Add(j);
						handleException(arg1: false, j, exception2);
					}
				}
			}
			return false;
		}

		internal readonly record struct ReaderDescriptor(bool UsesIds, Func<int, byte[]> Read);
	}
}
