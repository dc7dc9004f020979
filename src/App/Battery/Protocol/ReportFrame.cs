/*
 * Builds and checks the fixed 90-byte frames that HidFeatureDevice exchanges. A frame holds the
 * payload length at index 5 and command bytes at 6 and 7. Up to 80 payload bytes start at index 8,
 * with an XOR checksum at 88 and a terminator at 89. BuildFrame fills these fields and calls Seal.
 * ExtractPayload and CheckTarget first run ValidateFrame, which checks the start byte, the
 * reserved byte, the terminator and the checksum. Each method that takes a whole frame rejects any
 * length other than 90.
 */
namespace App.Battery.Protocol;

public static class ReportFrame
{
    public const int FrameLength = 90;

    /// <summary>
    /// Eighty payload bytes from index 8 end at index 87, just before the checksum.
    /// </summary>
    public const int MaxPayloadLength = 80;

    private const int LengthIndex = 5;

    private const int Command1Index = 6;

    private const int Command2Index = 7;

    private const int PayloadIndex = 8;

    public const int ChecksumIndex = 88;

    public const int TrailerIndex = 89;

    public const byte PadByte = 0x00;

    public const byte TerminatorByte = 0x00;

    public const byte HeaderMagic = 2;

    public const byte ReservedCode = 3;

    public static byte[] BuildFrame(byte command1, byte command2, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayloadLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(payload),
                $"Payload must not exceed {MaxPayloadLength} bytes.");
        }

        // A new array is all zero, so bytes 2 to 4 and any unused payload bytes enter the checksum
        // as zero.
        var frame = new byte[FrameLength];

        frame[0] = PadByte;
        frame[1] = PadByte;
        // The checked cast cannot overflow once the 80-byte limit above has passed.
        frame[LengthIndex] = checked((byte)payload.Length);
        frame[Command1Index] = command1;
        frame[Command2Index] = command2;

        payload.CopyTo(frame.AsSpan(PayloadIndex));

        // Sealing comes after the payload copy, so the checksum covers the final contents.
        Seal(frame);

        frame[TrailerIndex] = TerminatorByte;

        return frame;
    }

    public static byte ComputeChecksum(ReadOnlySpan<byte> frame)
    {
        ValidateFrameLength(frame);

        byte crc = 0;

        // XOR of bytes 2 through 87, which leaves out the first two bytes, the checksum and the
        // terminator. Example: if only byte 6 = 0x01 and byte 7 = 0x03 are nonzero, the checksum
        // is 0x02.
        for (var index = 2; index <= ChecksumIndex - 1; index++)
        {
            crc ^= frame[index];
        }

        return crc;
    }

    public static void Seal(byte[] frame)
    {
        ValidateFrameLength(frame);

        frame[ChecksumIndex] = ComputeChecksum(frame);
        frame[TrailerIndex] = TerminatorByte;
    }

    public static bool VerifyChecksum(ReadOnlySpan<byte> frame)
    {
        ValidateFrameLength(frame);

        return frame[ChecksumIndex] == ComputeChecksum(frame);
    }

    public static void ValidateFrame(byte[] frame)
    {
        ValidateFrameLength(frame);

        // The start byte must equal HeaderMagic, and the message names the found value through
        // DescribeFrameType.
        if (frame[0] != HeaderMagic)
        {
            throw new InvalidOperationException(
                $"Invalid begin marker 0x{frame[0]:X2} ({DescribeFrameType(frame[0])}), expected 0x{HeaderMagic:X2}.");
        }

        if (frame[1] != PadByte)
        {
            throw new InvalidOperationException(
                $"Invalid reserved byte 0x{frame[1]:X2}, expected 0x{PadByte:X2}.");
        }

        if (frame[TrailerIndex] != TerminatorByte)
        {
            throw new InvalidOperationException(
                $"Invalid end marker 0x{frame[TrailerIndex]:X2}.");
        }

        if (!VerifyChecksum(frame))
        {
            throw new InvalidOperationException("Invalid frame CRC.");
        }
    }

    public static void CheckTarget(byte[] frame, byte command1, byte command2)
    {
        ValidateFrame(frame);

        // Runs after full validation, so a command mismatch is reported only for an otherwise
        // well-formed frame.
        if (frame[Command1Index] != command1 || frame[Command2Index] != command2)
        {
            throw new InvalidOperationException(
                $"Invalid frame command 0x{frame[Command1Index]:X2} 0x{frame[Command2Index]:X2}, " +
                $"expected 0x{command1:X2} 0x{command2:X2}.");
        }
    }

    public static byte[] ExtractPayload(byte[] frame)
    {
        ValidateFrame(frame);

        int length = frame[LengthIndex];

        // The length byte is bounded at 80, so the copy from index 8 never reaches the checksum at
        // 88.
        if (length > MaxPayloadLength)
        {
            throw new InvalidOperationException(
                $"Invalid payload length {length}, expected no more than {MaxPayloadLength}.");
        }

        var payload = new byte[length];
        Array.Copy(frame, PayloadIndex, payload, 0, length);

        return payload;
    }

    public static ushort ReadUInt16BigEndian(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 2)
        {
            throw new ArgumentException("At least 2 bytes are required.", nameof(bytes));
        }

        // Example: the bytes 0x01, 0x2C read as 300.
        return (ushort)((bytes[0] << 8) | bytes[1]);
    }

    public static void WriteUInt16BigEndian(Span<byte> destination, ushort value)
    {
        if (destination.Length < 2)
        {
            throw new ArgumentException("At least 2 bytes are required.", nameof(destination));
        }

        // Example: 300 is written as 0x01 then 0x2C.
        destination[0] = (byte)(value >> 8);
        destination[1] = (byte)(value & 0xFF);
    }

    private static void ValidateFrameLength(ReadOnlySpan<byte> frame)
    {
        if (frame.Length != FrameLength)
        {
            throw new ArgumentException(
                $"Frame must be {FrameLength} bytes.",
                nameof(frame));
        }
    }

    private static string DescribeFrameType(byte frameType)
    {
        return frameType switch
        {
            0x00 => "None",
            0x01 => "Command",
            0x02 => "Request",
            0x03 => "Response",
            0x04 => "Notify",
            0x05 => "Custom",
            _ => "Unknown"
        };
    }
}
