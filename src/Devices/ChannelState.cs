/*
 * Counts notifications and stored payloads for one channel with atomic operations and keeps a
 * private copy of the last payload, so CreateSnapshot can hand out counts and a fresh copy without
 * locking.
 */
using System;
using System.Threading;

namespace Devices;

internal sealed class ChannelState
{
	private int notifyCount;

	private int payloadCount;

	private byte[] lastPayload;

	public void RecordNotify()
	{
		Interlocked.Increment(ref notifyCount);
	}

	public void StoreLastPayload(byte[] payload)
	{
		ArgumentNullException.ThrowIfNull(payload);
		Interlocked.Increment(ref payloadCount);
		Interlocked.Exchange(ref lastPayload, (byte[])payload.Clone());
	}

	public FrameStatistics CreateSnapshot(int drainedCount)
	{
		// Comparing against null and writing null reads the reference atomically without changing
		// it.
		byte[] payload = Interlocked.CompareExchange(ref lastPayload, null, null);
		return new FrameStatistics(Volatile.Read(in notifyCount), Volatile.Read(in payloadCount), drainedCount, (payload == null) ? null : ((byte[])payload.Clone()));
	}
}
