/*
 * Reads a battery measurement from a device that can be reached over several channels, each a path
 * plus delegates for reading, writing and, optionally, fetching a feature report. ReadFrameAsync
 * first drains stale input from every readable channel. It then tries each writable channel in
 * turn inside one shared 3000 ms window, giving each a slice of the time that remains. For each
 * writer, a ChannelProbe carries the deadline and hands its exchange methods to FrameCodec for
 * Framed devices or to ReportProtocol otherwise. Readers that throw are dropped from the shared
 * list for the rest of the call, and the first non-null result ends the search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Devices;
using Localization;

namespace DeviceProtocol3
{
	/// <summary>
	/// Instances cannot change after construction and compare by value. Delegates are compared with
	/// delegate equality, which means the same method and target.
	/// </summary>
	internal sealed class DeviceChannel : IEquatable<DeviceChannel>
	{
		private readonly string path;

		private readonly Func<int, byte[]> read;

		private readonly Action<byte[], int> write;

		/// <summary>
		/// Optional. When set, TryReadUntil takes replies only through this delegate and does not
		/// poll the shared reader list.
		/// </summary>
		private readonly Func<byte[]> readFeature;

		private Type EqualityContract
		{
			[CompilerGenerated]
			get
			{
				return typeof(DeviceChannel);
			}
		}

		public string Path
		{
			[CompilerGenerated]
			get
			{
				return path;
			}
			[CompilerGenerated]
			init
			{
				path = value;
			}
		}

		public Func<int, byte[]> Read
		{
			[CompilerGenerated]
			get
			{
				return read;
			}
			[CompilerGenerated]
			init
			{
				read = value;
			}
		}

		public Action<byte[], int> Write
		{
			[CompilerGenerated]
			get
			{
				return write;
			}
			[CompilerGenerated]
			init
			{
				write = value;
			}
		}

		public Func<byte[]> ReadFeature
		{
			[CompilerGenerated]
			get
			{
				return readFeature;
			}
			[CompilerGenerated]
			init
			{
				readFeature = value;
			}
		}

		/// <summary>
		/// A null Read or Write is accepted here, because ReadFrameAsync sorts channels by which
		/// delegates are present.
		/// </summary>
		public DeviceChannel(string Path, Func<int, byte[]> Read, Action<byte[], int> Write, Func<byte[]> ReadFeature = null)
		{
			path = Path;
			read = Read;
			write = Write;
			readFeature = ReadFeature;
		}

		[CompilerGenerated]
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(StringTable.aXa());
			builder.Append(StringTable.RE());
			// PrintMembers always returns true, so the space before the closing brace is always
			// written.
			if (this.PrintMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		[CompilerGenerated]
		private bool PrintMembers(StringBuilder builder)
		{
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append(StringTable.aWz());
			builder.Append(Path);
			builder.Append(StringTable.awa());
			builder.Append(Read);
			builder.Append(StringTable.awB());
			builder.Append(Write);
			builder.Append(StringTable.aXB());
			builder.Append(ReadFeature);
			return true;
		}

		[CompilerGenerated]
		public static bool operator !=(DeviceChannel left, DeviceChannel right)
		{
			return !(left == right);
		}

		[CompilerGenerated]
		public static bool operator ==(DeviceChannel left, DeviceChannel right)
		{
			return (object)left == right || ((object)left != null && left.Equals(right));
		}

		[CompilerGenerated]
		public override int GetHashCode()
		{
			// Mixes the type and all four fields that Equals compares, so channels that are equal
			// always hash alike.
			return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(path)) * -1521134295 + EqualityComparer<Func<int, byte[]>>.Default.GetHashCode(read)) * -1521134295 + EqualityComparer<Action<byte[], int>>.Default.GetHashCode(write)) * -1521134295 + EqualityComparer<Func<byte[]>>.Default.GetHashCode(readFeature);
		}

		[CompilerGenerated]
		public override bool Equals(object obj)
		{
			return Equals(obj as DeviceChannel);
		}

		[CompilerGenerated]
		public bool Equals(DeviceChannel other)
		{
			// Equality also requires the same runtime type. A null other gives false.
			return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(path, other.path) && EqualityComparer<Func<int, byte[]>>.Default.Equals(read, other.read) && EqualityComparer<Action<byte[], int>>.Default.Equals(write, other.write) && EqualityComparer<Func<byte[]>>.Default.Equals(readFeature, other.readFeature));
		}

		[CompilerGenerated]
		public DeviceChannel Clone()
		{
			// The copy shares the same path string and delegate instances.
			return new DeviceChannel(this);
		}

		[CompilerGenerated]
		private DeviceChannel(DeviceChannel original)
		{
			path = original.path;
			read = original.read;
			write = original.write;
			readFeature = original.readFeature;
		}

		[CompilerGenerated]
		public void Deconstruct(out string Path, out Func<int, byte[]> Read, out Action<byte[], int> Write, out Func<byte[]> ReadFeature)
		{
			Path = this.Path;
			Read = this.Read;
			Write = this.Write;
			ReadFeature = this.ReadFeature;
		}
	}
	internal static class ChannelReader
	{
		private sealed class ReadContext
		{
			/// <summary>
			/// Deadlines are its readings plus timeouts given in milliseconds, so it must tick in
			/// milliseconds for the budgets to hold.
			/// </summary>
			public Func<long> Clock;

			public DeviceProfile session;

			public CancellationToken cancel;

			public Action<string> log;

			/// <summary>
			/// Readable channels shared by every probe of one call. A channel removed here stays
			/// removed for all later probes.
			/// </summary>
			public List<DeviceChannel> channels;
		}

		private sealed class ChannelProbe
		{
			/// <summary>
			/// Absolute clock value at which this probe's slice ends. Every per-exchange limit is
			/// capped by it.
			/// </summary>
			public long deadline;

			/// <summary>
			/// Set only when the marking request is actually written, so WriteFinal sends its frame
			/// only after that.
			/// </summary>
			public bool needsFinalWrite;

			public DeviceChannel channel;

			public ReadContext context;

			internal byte[] ReadUntil(byte[] request, int timeoutMs, Func<byte[], bool> accept)
			{
				// Example: with deadline 1500, clock 1000 and timeout 450, until is 1450; a
				// timeout of 800 would be cut to 1500.
				return this.TryReadUntil(request, accept, Math.Min(deadline, context.Clock() + timeoutMs));
			}

			internal Task<byte[]> ReadUntilAsync(byte[] request, Func<byte[], bool> accept)
			{
				// Completes synchronously. A Standard request whose byte 3 is 43 is capped at 250
				// ms, and other requests may run to the probe deadline. Only Standard requests are
				// indexed, because the kind test short-circuits.
				return Task.FromResult(this.TryReadUntil(request, accept, (context.session.Kind == DeviceClass.Standard && request[3] == 43) ? Math.Min(deadline, context.Clock() + 250) : deadline));
			}

			internal byte[] TryReadUntil(byte[] request, Func<byte[], bool> accept, long until)
			{
				// A deadline that has already passed returns null before anything is written,
				// which leaves needsFinalWrite unchanged.
				ChannelReader.CheckCancellation(context.cancel);
				if (context.Clock() >= until)
				{
					return null;
				}
				// Byte 1 is the command and byte 5 the first payload byte in BuildFrame's layout,
				// so this matches command 133 with payload 1.
				if (context.session.Kind == DeviceClass.Framed && request[1] == 133 && request[5] == 1)
				{
					needsFinalWrite = true;
				}
				// The write timeout is the remaining time clamped to 1–500 ms. For example, 1200
				// ms left gives 500, 30 left gives 30, and a clock already past until gives 1.
				channel.Write(request, (int)Math.Max(1L, Math.Min(until - context.Clock(), 500)));
				if (channel.ReadFeature != null)
				{
					byte[] feature = Array.Empty<byte>();
					int attempt;
					// Performs up to three reads, with a cancellable 100 ms pause before the
					// second and third. Each read overwrites the last, so only the final read is
					// logged and tested. Reaching the deadline between reads returns null.
					for (attempt = 0; attempt < 3; attempt++)
					{
						context.cancel.ThrowIfCancellationRequested();
						if (until - context.Clock() <= 0)
						{
							return null;
						}
						// WaitOne returns true only when the token is cancelled, which turns the
						// pause into an immediate cancellation.
						if (attempt != 0 && context.cancel.WaitHandle.WaitOne(100))
						{
							context.cancel.ThrowIfCancellationRequested();
						}
						if (until - context.Clock() <= 0)
						{
							return null;
						}
						feature = channel.ReadFeature();
					}
					Action<string> featureLog = context.log;
					DefaultInterpolatedStringHandler message = new DefaultInterpolatedStringHandler(33, 3);
					message.AppendLiteral(StringTable.bzO());
					message.AppendFormatted(channel.Path);
					message.AppendLiteral(StringTable.aGa());
					message.AppendFormatted(feature.Length);
					message.AppendLiteral(StringTable.Lv());
					// accept runs twice on the same bytes, once for the log and once for the
					// decision, so it must give the same answer both times.
					message.AppendFormatted(accept(feature));
					featureLog(message.ToStringAndClear());
					if (!accept(feature))
					{
						return null;
					}
					return feature;
				}
				// Polls every remaining reader, not only the channel just written to, until a
				// reply is accepted, the list empties or time runs out.
				while (context.channels.Count > 0 && context.Clock() < until)
				{
					// Iterates a copy because failing readers are removed from the shared list
					// inside this loop.
					DeviceChannel[] snapshot = context.channels.ToArray();
					foreach (DeviceChannel reader in snapshot)
					{
						context.cancel.ThrowIfCancellationRequested();
						int remaining = (int)(until - context.Clock());
						if (remaining <= 0)
						{
							// Leaves only the foreach. The while condition then sees the expired
							// deadline and ends the loop.
							break;
						}
						try
						{
							// Each poll waits at most 40 ms, so one silent reader cannot hold up
							// the others for long.
							byte[] response = reader.Read(Math.Min(40, remaining));
							context.cancel.ThrowIfCancellationRequested();
							// Empty reads are skipped without logging. Rejected replies are logged
							// without a hex dump.
							if (response.Length == 0)
							{
								continue;
							}
							bool accepted = accept(response);
							Action<string> readLog = context.log;
							DefaultInterpolatedStringHandler message = new DefaultInterpolatedStringHandler(27, 4);
							message.AppendLiteral(StringTable.bzo());
							message.AppendFormatted(reader.Path);
							message.AppendLiteral(StringTable.aGa());
							message.AppendFormatted(response.Length);
							message.AppendLiteral(StringTable.Lv());
							message.AppendFormatted(accepted);
							message.AppendFormatted(accepted ? (StringTable.aFs() + Convert.ToHexString(response)) : StringTable.hx());
							readLog(message.ToStringAndClear());
							if (accepted)
							{
								return response;
							}
						}
						catch (TimeoutException)
						{
						}
						catch (Exception ex) when (!(ex is OperationCanceledException))
						{
							// A timeout counts as no data. Any other failure except cancellation
							// logs the HResult and message and drops the reader for the rest of
							// the call.
							Action<string> errorLog = context.log;
							DefaultInterpolatedStringHandler message = new DefaultInterpolatedStringHandler(28, 3);
							message.AppendLiteral(StringTable.awf());
							message.AppendFormatted(reader.Path);
							message.AppendLiteral(StringTable.aiI());
							message.AppendFormatted(ex.HResult, StringTable.StringAt653());
							message.AppendLiteral(StringTable.StringAt610());
							message.AppendFormatted(ex.Message);
							errorLog(message.ToStringAndClear());
							context.channels.Remove(reader);
						}
					}
				}
				return null;
			}

			internal void WriteFinal(byte[] request)
			{
				if (!needsFinalWrite)
				{
					return;
				}
				try
				{
					// Failures are only logged, so a release called from ReadMeasurement's finally
					// block does not replace that method's result or exception.
					channel.Write(request, 150);
				}
				catch (Exception ex) when (!(ex is OperationCanceledException))
				{
					Action<string> errorLog = context.log;
					DefaultInterpolatedStringHandler message = new DefaultInterpolatedStringHandler(37, 3);
					message.AppendLiteral(StringTable.bzP());
					message.AppendFormatted(channel.Path);
					message.AppendLiteral(StringTable.aiI());
					message.AppendFormatted(ex.HResult, StringTable.StringAt653());
					message.AppendLiteral(StringTable.StringAt610());
					message.AppendFormatted(ex.Message);
					errorLog(message.ToStringAndClear());
				}
			}
		}

		/// <summary>
		/// One budget shared by the drain phase and all probes of one ReadFrameAsync call.
		/// </summary>
		internal const int MaxReadWindowMs = 3000;

		internal static async Task<BatteryInfo?> ReadFrameAsync(DeviceProfile profile, IReadOnlyList<DeviceChannel> channels, BatteryReadingCache cache, Func<long> clock, CancellationToken cancellationToken, Action<string> log)
		{
			ReadContext context = new ReadContext();
			context.Clock = clock;
			context.session = profile;
			context.cancel = cancellationToken;
			context.log = log;
			// One channel can be both a writer and a reader, because the two lists are filtered
			// independently.
			DeviceChannel[] writers = channels.Where(item => item.Write != null).ToArray();
			context.channels = channels.Where(item => item.Read != null).ToList();
			long windowEnd = context.Clock() + MaxReadWindowMs;
			CheckCancellation(context.cancel);
			// Each reader gets up to eight 2 ms reads to flush pending input, stopping at the
			// first empty read or timeout. A reader that throws anything else is removed before
			// probing starts.
			foreach (DeviceChannel channel in context.channels.ToArray())
			{
				for (int attempt = 0; attempt < 8 && context.Clock() < windowEnd; attempt++)
				{
					context.cancel.ThrowIfCancellationRequested();
					try
					{
						if (channel.Read(2).Length == 0)
						{
							break;
						}
					}
					catch (TimeoutException)
					{
						break;
					}
					catch (Exception ex) when (!(ex is OperationCanceledException))
					{
						context.log(StringTable.awb() + channel.Path + StringTable.aiI() + ex.HResult.ToString(StringTable.StringAt653()) + StringTable.StringAt610() + ex.Message);
						context.channels.Remove(channel);
						break;
					}
				}
			}
			for (int index = 0; index < writers.Length && context.Clock() < windowEnd; index++)
			{
				ChannelProbe probe = new ChannelProbe();
				probe.context = context;
				probe.channel = writers[index];
				// Splits the remaining window evenly over this writer and the later ones, so time
				// a probe leaves unused passes on. Example: 2900 ms left and 3 writers gives 966
				// ms; if that probe returns after 200 ms, the next writer gets 2700/2 = 1350 ms.
				probe.deadline = probe.context.Clock() + (windowEnd - probe.context.Clock()) / (writers.Length - index);
				probe.needsFinalWrite = false;
				// Skips a writer that has no way to receive a reply: no readers are left and it
				// has no feature reader of its own.
				if (probe.context.channels.Count == 0 && probe.channel.ReadFeature == null)
				{
					continue;
				}
				try
				{
					BatteryInfo? result;
					if (probe.context.session.Kind == DeviceClass.Framed)
					{
						// The method groups are bound to this probe, so every exchange and the
						// release share its deadline and needsFinalWrite flag.
						result = FrameCodec.ReadMeasurement(probe.ReadUntil, probe.WriteFinal);
					}
					else
					{
						result = await ReportProtocol.QueryDeviceAsync(probe.context.session, cache, probe.ReadUntilAsync);
					}
					if (result.HasValue)
					{
						return result;
					}
				}
				catch (Exception ex) when (!(ex is OperationCanceledException))
				{
					// A failing probe is logged and the next writer is tried, just as with a null
					// result.
					probe.context.log(StringTable.bzp() + probe.channel.Path + StringTable.aiI() + ex.HResult.ToString(StringTable.StringAt653()) + StringTable.StringAt610() + ex.Message);
				}
			}
			return null;
		}

		internal static void CheckCancellation(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			global::Core.PauseGate.ThrowIfDisallowed();
		}
	}
	internal static class FrameCodec
	{
		/// <summary>
		/// Sorted ascending by millivolts. ToPercent depends on this order because it stops at the
		/// first entry at or above its input.
		/// </summary>
		internal static readonly (int Mv, int Percent)[] voltageCurve = new (int, int)[16]
		{
			(3400, 0),
			(3500, 5),
			(3550, 10),
			(3600, 15),
			(3650, 25),
			(3700, 35),
			(3750, 45),
			(3800, 55),
			(3850, 62),
			(3900, 70),
			(3950, 75),
			(4000, 80),
			(4050, 85),
			(4100, 90),
			(4150, 95),
			(4200, 100)
		};

		/// <summary>
		/// Sends six setup frames whose replies are ignored, then one query whose reply must
		/// contain a plausible millivolt value. Each ignored Send uses an accept that always
		/// rejects, so it uses its whole timeout, capped by the exchange's deadline. With
		/// WriteFinal as release, the closing frame is written only if the 133/1 frame went out.
		/// </summary>
		internal static BatteryInfo? ReadMeasurement(Func<byte[], int, Func<byte[], bool>, byte[]> exchange, Action<byte[]> release)
		{
			void Send(byte[] frame, int timeoutMs)
			{
				exchange(frame, timeoutMs, response => false);
			}

			// This frame is sent before the try, so a failure here skips the release.
			Send(BuildFrame(132, new byte[1] { 1 }), 50);
			try
			{
				Send(BuildFrame(133, new byte[1] { 1 }), 50);
				Send(BuildFrame(128, Convert.FromHexString(StringTable.aXb())), 450);
				Send(BuildFrame(128, new byte[6] { 80, 65, 14, 2, 1, 224 }), 120);
				Send(BuildFrame(128, new byte[7] { 80, 65, 14, 3, 2, 225, 1 }), 120);
				Send(BuildFrame(128, new byte[6] { 80, 65, 14, 4, 1, 224 }), 120);
				// A null reply means the deadline passed or no reply held a valid value. The
				// result is then null, not an exception.
				byte[] reply = exchange(BuildFrame(128, new byte[7] { 80, 65, 6, 5, 1, 0, 49 }), 250, response => ParseMillivolts(response) > 0);
				if (reply == null)
				{
					return null;
				}
				int millivolts = ParseMillivolts(reply);
				return new BatteryInfo(new BatteryReading2(ToPercent(millivolts), BatteryState.Discharging, millivolts, true), null);
			}
			finally
			{
				release(BuildFrame(133, new byte[1] { 2 }));
			}
		}

		/// <summary>
		/// Frame layout: byte 0 is zero, byte 1 the command, byte 2 the payload length, bytes 3–4
		/// the CRC with the low byte first, and the payload starts at byte 5. A payload longer than
		/// 60 bytes makes CopyTo throw.
		/// </summary>
		private static byte[] BuildFrame(byte command, byte[] payload)
		{
			byte[] frame = new byte[65];
			frame[1] = command;
			frame[2] = (byte)payload.Length;
			payload.CopyTo(frame, 5);
			ushort crc = 0;
			// A 16-bit CRC, most significant bit first, starting at 0 with polynomial 4129. It
			// covers bytes 1–64 while bytes 3 and 4 are still zero.
			Span<byte> span = frame.AsSpan(1);
			for (int index = 0; index < span.Length; index++)
			{
				byte value = span[index];
				crc = (ushort)(crc ^ (ushort)(value << 8));
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (ushort)(((((uint)crc & 0x8000u) != 0) ? 4129u : 0u) ^ ((uint)crc << 1));
				}
			}
			frame[3] = (byte)crc;
			frame[4] = (byte)(crc >> 8);
			return frame;
		}

		private static int ParseMillivolts(byte[] response)
		{
			// Accepts a 64-byte reply, or a 65-byte reply whose first byte is 0. Anything else
			// returns -1.
			if (response.Length != 64)
			{
				if (response.Length != 65 || response[0] != 0)
				{
					return -1;
				}
			}
			// Scans each 8-byte window of the last 64 bytes for 0,7,0,6,any,0 and reads a
			// little-endian value from bytes 6–7. Example: 00 07 00 06 xx 00 74 0E gives 0x0E74 =
			// 3700. Values outside 2500–4500 are skipped and the scan continues.
			for (int offset = response.Length - 64; offset <= response.Length - 8; offset++)
			{
				Span<byte> span = response.AsSpan(offset, 8);
				if (span[0] == 0 && span[1] == 7 && span[2] == 0 && span[3] == 6 && span[5] == 0)
				{
					int millivolts = span[6] | (span[7] << 8);
					if (millivolts >= 2500 && millivolts <= 4500)
					{
						return millivolts;
					}
				}
			}
			return -1;
		}

		internal static int ToPercent(int millivolts)
		{
			// Interpolates between the first entry at or above the input and the entry before it.
			// Example: 3725 lies between (3700,35) and (3750,45), giving 35 + 25·10/50 = 40.
			// Inputs at or below 3400 give 0 through Math.Max, and inputs above 4200 fall through
			// to 100.
			for (int index = 1; index < voltageCurve.Length; index++)
			{
				if (millivolts <= voltageCurve[index].Mv)
				{
					(int Mv, int Percent) tuple = voltageCurve[index - 1];
					int lowMv = tuple.Mv;
					int lowPercent = tuple.Percent;
					(int Mv, int Percent) tuple2 = voltageCurve[index];
					int highMv = tuple2.Mv;
					int highPercent = tuple2.Percent;
					return (int)Math.Round(lowPercent + (double)((Math.Max(millivolts, lowMv) - lowMv) * (highPercent - lowPercent)) / (double)(highMv - lowMv));
				}
			}
			return 100;
		}
	}
}
