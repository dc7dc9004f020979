/*
 * Builds outgoing frames and parses incoming reports for several byte layouts, each recognised by
 * fixed leading bytes, turning battery data into BatteryStatus3 values. Builders return new
 * zero-filled arrays with only the header, command and checksum bytes set. Parsers check length,
 * header bytes and any checksum before reading fields, and return false with an empty reading on
 * mismatch. Every level byte passes through CreateReading, which handles masking, percent range
 * and the optional sentinel. Checksums are either an XOR or a byte-wrapped sum over a fixed span.
 */
using System;

namespace DeviceProtocol2;

internal static class FrameCodec
{
	/// <summary>
	/// With packedChargeBit, the low 7 bits are the percent and the top bit replaces the charging
	/// argument; for example, 200 gives 72 percent and charging. Without it, 200 exceeds 100 and
	/// yields a null percent rather than failure. It always returns true, so callers fail only on
	/// their own checks.
	/// </summary>
	private static bool CreateReading(byte level, bool? charging, bool packedChargeBit, out BatteryStatus3 reading, bool allowSentinel = false)
	{
		// The sentinel test runs on the raw byte before any masking and yields a fixed reading
		// with no percent.
		if (allowSentinel && level == 228)
		{
			reading = new BatteryStatus3(null, true, false, true, null, null, null);
			return true;
		}
		int percent = packedChargeBit ? (level & 127) : level;
		int? number = (percent <= 100) ? new int?(percent) : null;
		reading = new BatteryStatus3(number, packedChargeBit ? new bool?((level & 128) != 0) : charging, false, false, null, null, null);
		return true;
	}

	/// <summary>
	/// An empty span gives 0.
	/// </summary>
	private static byte XorChecksum(ReadOnlySpan<byte> data)
	{
		byte checksum = 0;
		for (int i = 0; i < data.Length; i++)
		{
			checksum ^= data[i];
		}
		return checksum;
	}

	/// <summary>
	/// The sum is kept in an int and truncated to the low byte, so 200 + 100 = 300 becomes 44.
	/// </summary>
	private static byte SumChecksum(ReadOnlySpan<byte> data)
	{
		int sum = 0;
		for (int i = 0; i < data.Length; i++)
		{
			sum += data[i];
		}
		return (byte)sum;
	}

	/// <summary>
	/// Little-endian: {52, 18} gives 4660. Spans shorter than two bytes throw.
	/// </summary>
	private static ushort ReadUInt16(ReadOnlySpan<byte> data)
	{
		return (ushort)(data[0] | (data[1] << 8));
	}

	public static byte[] BuildCommand(ushort command, byte sequence = 0, bool shortFrame = false)
	{
		// Only these two command codes are accepted; any other value throws before a frame is
		// allocated.
		if (command != 2304 && command != 2308)
		{
			throw new ArgumentOutOfRangeException(Localization.StringTable.avp());
		}
		byte[] frame = new byte[shortFrame ? 9 : 64];
		frame[0] = 77;
		frame[1] = 1;
		// Both values set bit 0, so the parser always expects an XOR checksum; byte 3 stays 0, so
		// the payload is empty and the checksum lands at index 8.
		frame[2] = (byte)(shortFrame ? 3 : 1);
		frame[4] = (byte)command;
		frame[5] = (byte)(command >> 8);
		frame[7] = sequence;
		// The XOR covers bytes 2 through 7, which is the range TryParseHeader checks when the
		// length is zero.
		frame[8] = XorChecksum(frame.AsSpan(2, 6));
		return frame;
	}

	/// <summary>
	/// Layout: bytes 0-1 fixed, byte 2 flags with bit 0 meaning a trailing XOR, byte 3 payload
	/// length, bytes 4-5 command, byte 7 sequence, payload from byte 8 and checksum at 8 + length
	/// over bytes 2 through 7 + length.
	/// </summary>
	public static bool TryParseHeader(ReadOnlySpan<byte> data, out ushort command, out byte sequence)
	{
		command = 0;
		sequence = 0;
		if (data.Length < 9 || data[0] != 77 || data[1] != 1)
		{
			return false;
		}
		int length = data[3];
		// Eight header bytes plus the payload, plus one checksum byte when flagged; a length of 13
		// with a checksum needs 22 bytes.
		if (8 + length + (((data[2] & 1) == 0) ? 0 : 1) > data.Length)
		{
			return false;
		}
		if ((data[2] & 1) == 1 && XorChecksum(data.Slice(2, 6 + length)) != data[8 + length])
		{
			return false;
		}
		command = ReadUInt16(data.Slice(4, 2));
		sequence = data[7];
		return true;
	}

	/// <summary>
	/// The sequence is compared only when expectedSequence is given. The command selects how the
	/// payload, sliced using the length byte, is read.
	/// </summary>
	public static bool TryParseResponse(ReadOnlySpan<byte> data, out BatteryStatus3 reading, byte? expectedSequence = null, bool acceptAlternateCharging = false)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		if (!TryParseHeader(data, out var command, out var sequence) || (expectedSequence.HasValue && expectedSequence.Value != sequence))
		{
			return false;
		}
		ReadOnlySpan<byte> payload = data.Slice(8, data[3]);
		switch (command)
		{
		case 2304:
		{
			if (payload.Length < 13)
			{
				return false;
			}
			// A zero in payload byte 10 gives a reading with the third flag set and the two ids,
			// but no level.
			if (payload[10] == 0)
			{
				reading = new BatteryStatus3(null, null, true, false, ReadUInt16(payload), ReadUInt16(payload.Slice(2)), null);
				return true;
			}
			// Charging is byte 11 equal to 1, and also 2 when acceptAlternateCharging is set.
			if (!CreateReading(payload[12], payload[11] == 1 || (acceptAlternateCharging && payload[11] == 2), false, out reading))
			{
				return false;
			}
			// The ids come from payload bytes 0-1 and 2-3 and are applied by copying the reading.
			BatteryStatus3 copy = reading with { VendorId = ReadUInt16(payload), ProductId = ReadUInt16(payload.Slice(2)) };
			reading = copy;
			return true;
		}
		case 2308:
			// The unsigned subtraction is true only for bytes 1 and 2, because 0 wraps to a huge
			// value.
			return payload.Length >= 2 && CreateReading(payload[1], (uint)(payload[0] - 1) <= 1u, false, out reading);
		case 1536:
		{
			if (payload.Length < 13)
			{
				return false;
			}
			// Bit 1 of byte 0 marks a level in byte 3, and bit 1 of byte 1 marks a charging flag
			// in byte 12.
			bool hasLevel = (payload[0] & 2) != 0;
			bool hasCharging = (payload[1] & 2) != 0;
			if (!hasLevel && !hasCharging)
			{
				return false;
			}
			// A zero level is not passed on; it gives a not-charging reading with the third flag
			// set.
			if (hasLevel && payload[3] == 0)
			{
				reading = new BatteryStatus3(null, false, true, false, null, null, null);
				return true;
			}
			if (hasLevel)
			{
				bool? charging = hasCharging ? new bool?(payload[12] == 1) : null;
				if (!CreateReading(payload[3], charging, false, out reading))
				{
					return false;
				}
			}
			if (!hasLevel)
			{
				reading = new BatteryStatus3(null, payload[12] == 1, false, false, null, null, null);
			}
			return true;
		}
		case 1792:
		{
			if (payload.Length < 4)
			{
				return false;
			}
			// Bit 1 marks a level in byte 3, and bit 0 marks a charging code in byte 2, where 1 or
			// 2 means charging.
			ushort flags = ReadUInt16(payload);
			if ((flags & 3) == 0)
			{
				return false;
			}
			if ((flags & 2) != 0)
			{
				bool? charging = ((flags & 1) == 0) ? null : new bool?((uint)(payload[2] - 1) <= 1u);
				return CreateReading(payload[3], charging, false, out reading);
			}
			// This is reached only when bit 0 alone is set.
			reading = new BatteryStatus3(null, (uint)(payload[2] - 1) <= 1u, false, false, null, null, null);
			return true;
		}
		default:
			return false;
		}
	}

	/// <summary>
	/// 21 bytes of 255 with a two-byte header. Replies with first byte 17 are read by
	/// TryParseInvertedReading.
	/// </summary>
	public static byte[] BuildPollRequest()
	{
		byte[] frame = new byte[21];
		Array.Fill<byte>(frame, byte.MaxValue);
		frame[0] = 17;
		frame[1] = 249;
		return frame;
	}

	public static bool IsPollHeader(ReadOnlySpan<byte> data)
	{
		if (data.Length >= 2 && data[0] == 26)
		{
			return data[1] == 249;
		}
		return false;
	}

	public static bool TryParseInvertedReading(ReadOnlySpan<byte> data, out BatteryStatus3 reading)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		if (data.Length < 13 || data[0] != 17 || data[1] != 249)
		{
			return false;
		}
		Span<byte> decoded = stackalloc byte[11];
		for (int i = 0; i < decoded.Length; i++)
		{
			// Each payload byte is stored bitwise-inverted, so a raw 155 decodes to 100.
			decoded[i] = (byte)(~data[i + 2]);
		}
		// Decoded byte 9 is the level and decoded byte 10 is the charging flag; the ids come from
		// decoded bytes 0-3.
		if (!CreateReading(decoded[9], decoded[10] == 1, false, out reading))
		{
			return false;
		}
		BatteryStatus3 copy = reading with { VendorId = ReadUInt16(decoded), ProductId = ReadUInt16(decoded.Slice(2)) };
		reading = copy;
		return true;
	}

	public static bool TryParseStatusFrame(ReadOnlySpan<byte> data, out BatteryStatus3 reading)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		if (data.Length < 6 || data[0] != 19 || data[1] != 29)
		{
			return false;
		}
		// A byte 3 of 253 gives a reading with only the third flag set.
		if (data[3] == 253)
		{
			reading = new BatteryStatus3(null, null, true, false, null, null, null);
			return true;
		}
		// Byte 3 must be 254 and byte 4 must be 254 or 255. The level in byte 5 is inverted, and
		// 254 in byte 4 means charging.
		if (data[3] != 254 || (uint)(data[4] - 254) > 1u)
		{
			return false;
		}
		return CreateReading((byte)(~data[5]), data[4] == 254, false, out reading);
	}

	public static byte[] BuildModeFrame(byte mode)
	{
		// Only 71, 128 and 129 are accepted.
		if (mode != 71 && (uint)(mode - 128) > 1u)
		{
			throw new ArgumentOutOfRangeException(Localization.StringTable.avp());
		}
		byte[] frame = new byte[64];
		frame[0] = 3;
		frame[2] = 80;
		frame[4] = ((mode == 71) ? ((byte)1) : ((byte)2));
		frame[5] = ((mode == 71) ? ((byte)71) : ((byte)79));
		if (mode != 71)
		{
			frame[6] = mode;
		}
		// The sum of bytes 2 to 63 is written last, after every field is set; for mode 128 it is
		// 80 + 2 + 79 + 128 = 289, stored as 33.
		frame[1] = SumChecksum(frame.AsSpan(2));
		return frame;
	}

	public static bool TryParseFlag(ReadOnlySpan<byte> data, out bool flag)
	{
		flag = false;
		if (data.Length < 7 || data[0] != 3 || data[4] != 1)
		{
			return false;
		}
		flag = data[6] == 1;
		return true;
	}

	/// <summary>
	/// Returns true for any well-formed type-2 frame; whether bytes 8 to 13 equal the fixed pattern
	/// is reported in matches.
	/// </summary>
	public static bool TryParseSequenceFlag(ReadOnlySpan<byte> data, out bool matches)
	{
		matches = false;
		if (data.Length < 14 || data[0] != 3 || data[4] != 2)
		{
			return false;
		}
		matches = data.Slice(8, 6).SequenceEqual(new byte[6] { 9, 0, 0, 0, 0, 20 });
		return true;
	}

	public static bool TryParseTaggedReading(ReadOnlySpan<byte> data, out BatteryStatus3 reading)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		if (data.Length >= 13 && data[0] == 3 && data[4] == 2)
		{
			// Same header as TryParseSequenceFlag; byte 6 packs the level with the charging bit.
			return CreateReading(data[6], null, true, out reading);
		}
		return false;
	}

	public static byte[] BuildInitRequest()
	{
		return BuildBasicFrame(3);
	}

	public static byte[] BuildResetRequest()
	{
		return BuildBasicFrame(237);
	}

	public static byte[] BuildSetupRequest()
	{
		byte[] frame = BuildBasicFrame(48);
		// The six bytes fill offsets 2 to 7. TryParseDeviceInfo checks the reply against bytes 2,
		// 5, 6 and 7 of this pattern.
		new byte[6] { 165, 11, 46, 1, 1, 1 }.CopyTo(frame, 2);
		return frame;
	}

	private static byte[] BuildBasicFrame(byte type)
	{
		byte[] frame = new byte[64];
		frame[0] = 85;
		frame[1] = type;
		return frame;
	}

	/// <summary>
	/// The second byte matches the type sent by BuildInitRequest.
	/// </summary>
	public static bool IsAckHeader(ReadOnlySpan<byte> data)
	{
		if (data.Length >= 2 && data[0] == 170)
		{
			return data[1] == 3;
		}
		return false;
	}

	public static bool TryParseEnableFlag(ReadOnlySpan<byte> data, out bool enabled)
	{
		enabled = false;
		// The second byte matches the reset type. Byte 8 may be 0, 1 or 2, and any nonzero value
		// means enabled.
		if (data.Length < 9 || data[0] != 170 || data[1] != 237 || data[8] > 2)
		{
			return false;
		}
		enabled = data[8] != 0;
		return true;
	}

	public static bool TryParseDeviceInfo(ReadOnlySpan<byte> data, out BatteryStatus3 reading)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		// The level is byte 8, and charging is byte 9 equal to 1.
		return data.Length >= 10 && data[0] == 170 && data[1] == 48 && data[2] == 165 && data[5] == 1 && data[6] == 1 && data[7] == 1 && CreateReading(data[8], data[9] == 1, false, out reading);
	}

	public static byte[] BuildDataFrame(byte type, ushort address, byte length)
	{
		// Type must be 4 or 5 and length 1 to 56, so 8 header bytes plus the data fit in 64.
		if ((uint)(type - 4) > 1u || length == 0 || length > 56)
		{
			throw new ArgumentOutOfRangeException(Localization.StringTable.avQ());
		}
		byte[] frame = new byte[64];
		frame[0] = 85;
		frame[1] = type;
		frame[4] = length;
		frame[5] = (byte)address;
		frame[6] = (byte)(address >> 8);
		// The sum covers length, the two address bytes and a zero byte 7; for length 16 and
		// address 258 it is 16 + 2 + 1 = 19.
		frame[3] = SumChecksum(frame.AsSpan(4, 4));
		return frame;
	}

	public static bool TryParseDataPayload(ReadOnlySpan<byte> data, byte type, ushort address, byte length, out byte[] payload)
	{
		payload = Array.Empty<byte>();
		// The reply must echo the request's type, length and little-endian address, and hold at
		// least 8 + length bytes, which are then copied out.
		if (length > 56 || length == 0 || data.Length < 8 || data[0] != 170 || data[1] != type || data[4] != length || ReadUInt16(data.Slice(5, 2)) != address || data.Length < 8 + length)
		{
			return false;
		}
		payload = data.Slice(8, length).ToArray();
		return true;
	}

	/// <summary>
	/// When bytes 2 onward form a permutation of 0 to count - 1, byte 0 indexes that table;
	/// otherwise byte 0 is returned directly. Out-of-range input gives 0, yet the method still
	/// returns true. Example with count 4: {1, 3, 2, 0, 3, 1} gives data[3] = 0.
	/// </summary>
	public static bool TryDecodeSelector(ReadOnlySpan<byte> data, out byte selector, byte count = 4)
	{
		selector = 0;
		if (count == 0 || data.Length < 2 + count)
		{
			return false;
		}
		bool isPermutation = true;
		Span<bool> seen = stackalloc bool[count];
		for (int i = 0; i < count; i++)
		{
			int value = data[i + 2];
			// A value that is out of range or repeated ends the scan, and the bytes are then
			// treated as not being a permutation.
			if (value >= count || seen[value])
			{
				isPermutation = false;
				break;
			}
			seen[value] = true;
		}
		bool valid = data[0] < count && (!isPermutation || data[1] <= count);
		selector = ((!valid) ? ((byte)0) : (isPermutation ? data[2 + data[0]] : data[0]));
		return true;
	}

	public static bool TryParseExtendedReading(ReadOnlySpan<byte> data, out BatteryStatus3 reading, bool allowSentinel = false)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		if (data.Length >= 33)
		{
			// Level byte 32 carries the packed charging bit.
			return CreateReading(data[32], null, true, out reading, allowSentinel);
		}
		return false;
	}

	public static bool TryParseFrameReading(ReadOnlySpan<byte> data, out BatteryStatus3 reading, bool includeLevel = false, bool allowSentinel = false)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		if (data.Length < 4 || data[0] != 250 || data[1] != 251)
		{
			return false;
		}
		// Type 6 carries only a 0/1 state, and 0 sets the third flag.
		if (data[2] == 6 && data[3] <= 1)
		{
			reading = new BatteryStatus3(null, null, data[3] == 0, false, null, null, null);
			return true;
		}
		if (data.Length < 5 || data[2] != 7 || data[4] > 1)
		{
			return false;
		}
		// The sentinel check comes first, so it applies even when includeLevel is false.
		if (allowSentinel && data[3] == 228)
		{
			return CreateReading(data[3], data[4] == 1, false, out reading, true);
		}
		if (includeLevel)
		{
			return CreateReading(data[3], data[4] == 1, false, out reading);
		}
		// Without includeLevel, only the charging flag is reported.
		reading = new BatteryStatus3(null, data[4] == 1, false, false, null, null, null);
		return true;
	}

	public static byte[] BuildPowerFrame(bool enable)
	{
		byte[] frame = new byte[20];
		frame[0] = 19;
		// 5 and 74 are the types read by TryParseHexToken and TryParseToggleReading; byte 2 = 1
		// and byte 3 = 0 make it a one-packet frame under IsFrameOfType.
		frame[1] = ((!enable) ? ((byte)74) : ((byte)5));
		frame[2] = 1;
		frame[19] = SumChecksum(frame.AsSpan(0, 19));
		return frame;
	}

	/// <summary>
	/// Requires exactly 20 bytes, a nonzero packet total in byte 2 with the packet index in byte 3
	/// below it, and the byte sum of the first 19 bytes at index 19.
	/// </summary>
	internal static bool IsFrameOfType(ReadOnlySpan<byte> data, byte type)
	{
		if (data.Length == 20 && data[0] == 19 && data[1] == type && data[2] != 0 && data[3] < data[2])
		{
			return SumChecksum(data.Slice(0, 19)) == data[19];
		}
		return false;
	}

	public static bool TryParseToggleReading(ReadOnlySpan<byte> data, out BatteryStatus3 reading, bool allowSentinel = false)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		if (IsFrameOfType(data, 74) && data[2] == 1 && data[3] == 0 && data[4] == 2)
		{
			// Charging is read from the upper nibble of byte 6, so any value from 16 to 31 counts
			// as charging.
			return CreateReading(data[5], data[6] >> 4 == 1, false, out reading, allowSentinel);
		}
		return false;
	}

	public static bool TryParseHexToken(ReadOnlySpan<byte> data, out string token)
	{
		token = string.Empty;
		if (!IsFrameOfType(data, 5) || data[2] != 1 || data[3] != 0)
		{
			return false;
		}
		// Bytes 5 to 10 become 12 uppercase hex characters.
		token = Convert.ToHexString(data.Slice(5, 6));
		return true;
	}

	public static byte[] BuildConfigFrame(byte reportId, bool request)
	{
		if (reportId != 6 && reportId != 9)
		{
			throw new ArgumentOutOfRangeException(Localization.StringTable.avq());
		}
		// Request frames use type 130 with byte 6 = 6; other frames use 135 with byte 6 = 2.
		// IsReportFrame requires the same pairing.
		byte[] frame = new byte[520];
		frame[0] = reportId;
		frame[1] = ((!request) ? ((byte)135) : ((byte)130));
		frame[2] = (byte)(request ? 1 : 0);
		frame[4] = 1;
		frame[6] = ((!request) ? ((byte)2) : ((byte)6));
		return frame;
	}

	private static bool IsReportFrame(ReadOnlySpan<byte> data, byte type)
	{
		if (data.Length >= 520 && (data[0] == 6 || data[0] == 9) && data[1] == type && data[4] == 1)
		{
			return data[6] == ((type == 130) ? 6 : 2);
		}
		return false;
	}

	public static bool TryParseConfigReading(ReadOnlySpan<byte> data, out BatteryStatus3 reading, bool allowSentinel = false)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		if (IsReportFrame(data, 135))
		{
			// The level is byte 8, and charging is an upper nibble of 1 in byte 9.
			return CreateReading(data[8], data[9] >> 4 == 1, false, out reading, allowSentinel);
		}
		return false;
	}

	public static bool TryParseStateReading(ReadOnlySpan<byte> data, out BatteryStatus3 reading, bool allowSentinel = false)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		// An 8-byte short form puts the subtype at byte 5. The 20-byte checksummed form below has
		// the same fields one byte earlier.
		if (data.Length == 8 && data[0] == 7 && data[1] == 10)
		{
			// Subtype 2 carries a 0/1 state, where 0 sets the third flag; subtype 5 carries a
			// level with a nibble-coded charging flag.
			if (data[5] == 2 && data[6] <= 1)
			{
				reading = new BatteryStatus3(null, null, data[6] == 0, false, null, null, null);
				return true;
			}
			return data[5] == 5 && CreateReading(data[6], data[7] >> 4 == 1, false, out reading, allowSentinel);
		}
		if (data.Length != 20 || data[0] != 19 || data[1] != 10 || SumChecksum(data.Slice(0, 19)) != data[19] || data[2] != 1 || data[3] != 0)
		{
			return false;
		}
		if (data[4] == 2 && data[5] <= 1)
		{
			reading = new BatteryStatus3(null, null, data[5] == 0, false, null, null, null);
			return true;
		}
		return data[4] == 5 && CreateReading(data[5], data[6] >> 4 == 1, false, out reading, allowSentinel);
	}

	public static bool TryParseHexSerial(ReadOnlySpan<byte> data, out string token)
	{
		token = string.Empty;
		if (!IsReportFrame(data, 130) || data[2] != 1)
		{
			return false;
		}
		token = Convert.ToHexString(data.Slice(8, 6));
		return true;
	}

	public static byte[] BuildHandshakeRequest()
	{
		byte[] frame = new byte[64];
		frame[0] = 85;
		frame[1] = 101;
		frame[2] = 1;
		return frame;
	}

	public static bool TryParseStatusReading(ReadOnlySpan<byte> data, out BatteryStatus3 reading, bool allowUnknownCharging = false)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		if (data.Length < 4 || data[0] != 85 || data[1] != 101)
		{
			return false;
		}
		// A status of 26 gives a reading with only the third flag set.
		if (data[3] == 26)
		{
			reading = new BatteryStatus3(null, null, true, false, null, null, null);
			return true;
		}
		bool? charging = data[3] switch
		{
			2 => false,
			3 or 4 => true,
			_ => (bool?)null,
		};
		// An unknown status is accepted only with allowUnknownCharging and a level of at most 100,
		// which leaves charging null.
		if (!charging.HasValue && (!allowUnknownCharging || data[2] > 100))
		{
			return false;
		}
		return CreateReading(data[2], charging, false, out reading);
	}

	internal static byte[] BuildStartFrame()
	{
		byte[] frame = new byte[64];
		frame[0] = 170;
		frame[1] = 1;
		frame[2] = 1;
		return frame;
	}

	internal static bool TryParseCounter(ReadOnlySpan<byte> data, out long counter)
	{
		counter = 0L;
		// The four bytes are joined as decimal text and then parsed, so 1, 23, 4, 0 gives "12340".
		return data.Length == 64 && data[0] == 170 && data[1] == 1 && long.TryParse($"{data[2]}{data[3]}{data[4]}{data[5]}", out counter);
	}

	public static byte[] BuildIdentifyRequest()
	{
		byte[] frame = new byte[64];
		new byte[8] { 85, 170, 1, 0, 1, 0, 1, 11 }.CopyTo(frame, 0);
		return frame;
	}

	public static bool TryParseVersionReading(ReadOnlySpan<byte> data, out BatteryStatus3 reading)
	{
		reading = new BatteryStatus3(null, null, false, false, null, null, null);
		// Byte 3 is a 0/1 checksum flag and byte 4 a length of at least 3; bytes 6-7 must be one
		// of two fixed pairs.
		if (data.Length < 11 || data[0] != 85 || data[1] != 170 || data[2] != 1 || data[3] > 1 || data[4] < 3 || data[5] != 0)
		{
			return false;
		}
		if ((data[6] != 1 || data[7] != 11) && (data[6] != 4 || data[7] != 34))
		{
			return false;
		}
		// The checksum sits after the length-counted bytes; a length of 3 puts it at index 10, XOR
		// over bytes 3 to 9, and 0 is required when unflagged.
		int checksumIndex = 7 + data[4];
		if (checksumIndex >= data.Length || checksumIndex >= 64)
		{
			return false;
		}
		int expected = (data[3] != 1) ? 0 : XorChecksum(data.Slice(3, checksumIndex - 3));
		if (data[checksumIndex] != expected)
		{
			return false;
		}
		// A zero in byte 8 gives a reading with the third flag set; otherwise byte 9 packs the
		// level with the charging bit.
		if (data[8] == 0)
		{
			reading = new BatteryStatus3(null, null, true, false, null, null, null);
			return true;
		}
		return CreateReading(data[9], null, true, out reading);
	}
}
