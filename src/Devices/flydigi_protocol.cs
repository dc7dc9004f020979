/*
 * Speaks the request and reply frames of the 0x37D7:0x2502 receiver and probes it for a battery
 * level. ReceiverProtocol builds the request, checks a reply's length, header and checksum, and
 * decodes the battery byte. ReadProbe fires wake-up actions until one succeeds. It then reads from
 * all readers in turn until one yields a valid reply within ReadTimeoutMs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Localization;

#nullable enable

namespace Devices
{
	static class ReceiverProtocol
	{
		public const ushort VendorId = 0x37d7, ProductId = 0x2502;
		public const string ModelName = "Flydigi Octopus 6 pro", PluginName = "flydigi-2.4g-plugin", VidPidKey = "37D7:2502", ModelKey = "octopus6-pro";
		public const int ReportLength = 32, BatteryIndex = 11, ReadTimeoutMs = 3000;

		public static bool IsTargetDevice(int vendor, int product) => vendor == 0x37D7 && product == ProductId;

		/// <summary>
		/// Without report ids, a zero byte precedes the 32-byte frame, so the length is 33 and the
		/// first byte is 0. With ids, the frame itself starts with 90.
		/// </summary>
		public static bool IsValidHeader(bool usesIds, int token, int length)
			=> usesIds ? token == 90 && length == ReportLength : token == 0 && length == ReportLength + 1;

		public static byte[] BuildRequest(bool usesIds)
		{
			var request = new byte[ReportLength + (usesIds ? 0 : 1)];
			// Replies are checked for 90,165,1,1, which differs from this request in byte 3 (1
			// instead of 2).
			ReadOnlySpan<byte> signature = [90, 165, 1, 2, 3];
			signature.CopyTo(request.AsSpan(usesIds ? 0 : 1));
			return request;
		}

		public static bool HasValidHeader(System.ReadOnlySpan<byte> report, bool usesIds)
		{
			int offset = usesIds ? 0 : 1;
			return report.Length >= offset + 4 && (usesIds || report[0] == 0) && report[offset] == 90 && report[offset + 1] == 165 && report[offset + 2] == 1 && report[offset + 3] == 1;
		}

		static bool CheckFrame(System.ReadOnlySpan<byte> report, bool usesIds, out string error)
		{
			if (report.Length != ReportLength + (usesIds ? 0 : 1))
			{ error = StringTable.afA() ; return false; }
			if (!HasValidHeader(report, usesIds))
			{ error = StringTable.BfM(); return false; }
			var payload = report.Slice(usesIds ? 0 : 1, 32);
			int checksum = 0;
			// The checksum is the low byte of the sum of payload bytes 2 through 30, compared with
			// byte 31, so the first two header bytes are excluded.
			for (int i = 2; i < 31; i++) checksum += payload[i];
			if (payload[31] != (byte)checksum)
			{ error = StringTable.Bfm(); return false; }
			error = string.Empty;
			return true;
		}

		public static bool TryParseReport(System.ReadOnlySpan<byte> report, bool usesIds, out int percent, out bool charging, out byte encoded, out string error)
		{
			percent = -1; charging = false; encoded = 0;
			if (!CheckFrame(report, usesIds, out error)) return false;
			var payload = report.Slice(usesIds ? 0 : 1, 32);
			encoded = payload[11];
			// Bits 5 to 7 must be clear and the low nibble at most 10. The nibble times 10 gives
			// percent and bit 4 flags charging, so 0x17 yields 70% charging and 0x0B is rejected.
			if ((encoded & 0xe0) != 0 || (encoded & 0x0f) > 10)
			{ error = StringTable.BfN(); return false; }
			percent = (encoded & 0x0f) * 10; charging = (encoded & 0x10) != 0; error = string.Empty;
			return true;
		}
	}

	static class ReadProbe
	{
		/// <summary>
		/// arm runs before each wake-up attempt, and the first wake-up that does not throw ends the
		/// attempts; failing ones are passed to onError with true. With no readers or no successful
		/// wake-up, it returns false before any read.
		/// </summary>
		public static bool TryProbeReaders(System.Collections.Generic.IReadOnlyList<System.Action> wakeups,
			System.Collections.Generic.IReadOnlyList<ProbeReader> readers,
			System.Func<long> age, System.Action arm, System.Threading.CancellationToken cancellation,
			System.Action<bool, int, System.Exception> onError,
			System.Action<int, byte[], int, bool, byte, string> onReply,
			out int wakeupIndex, out int readerIndex, out int percent, out bool charging)
		{
			wakeupIndex = readerIndex = -1; percent = -1; charging = false;
			if (readers.Count == 0) return false;
			for (int i = 0; i < wakeups.Count; i++)
			{
				cancellation.ThrowIfCancellationRequested();
				arm();
				try { wakeups[i](); wakeupIndex = i; break; }
				catch (Exception error) when (error is not OperationCanceledException) { onError(true, i, error); }
			}
			if (wakeupIndex < 0) return false;
			// The ReadTimeoutMs window starts after the successful wake-up, not when the probe was
			// called.
			long started = age();
			var faulted = new System.Collections.Generic.HashSet<int>();
			// A reader throwing anything but a timeout or cancellation is dropped and passed to
			// onError with false. Once every reader is dropped, false is returned.
			while (faulted.Count < readers.Count)
				for (int index = 0; index < readers.Count; index++)
				{
					cancellation.ThrowIfCancellationRequested();
					long remaining = ReceiverProtocol.ReadTimeoutMs - (age() - started);
					if (remaining <= 0) return false;
					if (faulted.Contains(index)) continue;
					try
					{
						var report = readers[index].Read(checked((int)Math.Min(20, remaining)));
						bool ok = ReceiverProtocol.TryParseReport(report, readers[index].UsesIds, out int reportPercent, out bool reportCharging, out byte encoded, out string error);
						// Every reply, parseable or not, goes to onReply with its parse error, and
						// a failed parse keeps polling.
						onReply(index, report, reportPercent, reportCharging, encoded, error);
						if (!ok) continue;
						readerIndex = index; percent = reportPercent; charging = reportCharging;
						return true;
					}
					catch (TimeoutException) { continue; }
					catch (Exception error) when (error is not OperationCanceledException)
					{ faulted.Add(index); onError(false, index, error); }
				}
			return false;
		}

		internal readonly record struct ProbeReader(bool UsesIds, Func<int, byte[]> Read);
	}
}
