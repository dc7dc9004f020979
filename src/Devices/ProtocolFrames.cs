/*
 * Builds and checks the 32-byte frames used to query a device's battery level. Requests get a
 * one-byte opcode header and a trailing checksum, and WrapPayload turns them into reports that
 * start with a zero report byte. Replies are accepted either as a bare 32-byte frame or as a
 * 33-byte report, which TryNormalizeFrame reduces to the frame. TryParseLevel and
 * TryValidateHeader each check the header, the fields, and then the checksum, and report the first
 * failure as text.
 */
using System;
using Localization;

namespace Devices;

internal static class ProtocolFrames
{
    /// <summary>
    /// TryValidateHeader compares these against the little-endian words at VendorOffset and
    /// ProductOffset.
    /// </summary>
    public const int ExpectedVendorId = 0x05AC;
    public const int ExpectedProductId = 0x024F;
    public const byte NeutralByte = 0;

    public const int FrameSize = 32;
    public const int PayloadOffset = 3;

    /// <summary>Framed as <c>frame[31]</c> = byte sum of indices 0 .. 30.</summary>
    public const int ChecksumOffset = 31;

    public const int VendorOffset = 7;
    public const int ProductOffset = 9;

    public const int MaxReadChunk = 250;
    public const int MaxWriteChunk = 500;
    public const int ReadTimeoutMs = 5000;
    public const int ProbeStepMs = 50;

    public const string ModelName = "GANSS ES75T";
    public const string ModelKeyValue = "ganss:es75t:vid=05AC:pid=024F";

    /// <summary>
    /// Trims the input, then compares it case-insensitively with the table's model text rather than
    /// ModelName; a null input passes null to the comparison.
    /// </summary>
    public static bool IsKnownModel(string hidSharpProductString) =>
        string.Equals(hidSharpProductString?.Trim(), StringTable.ModelNameText(), StringComparison.OrdinalIgnoreCase);

    public static bool IsExpectedIds(int usbVendorId, int usbProductId) =>
        usbVendorId == ExpectedVendorId && usbProductId == ExpectedProductId;

    public static bool IsSecondaryIds(int usbVendorId, int usbProductId) =>
        usbVendorId == 33 && usbProductId == 33;

    /// <summary>
    /// Only byte 0 is set, so the checksum is 2.
    /// </summary>
    public static byte[] BuildQueryFrame()
    {
        var frame = new byte[FrameSize];
        frame[0] = 2;
        frame[ChecksumOffset] = ComputeChecksum(frame.AsSpan(0, ChecksumOffset));
        return frame;
    }

    /// <summary>
    /// Bytes 0x20 and 1 give a checksum of 0x21.
    /// </summary>
    public static byte[] BuildInfoFrame()
    {
        var frame = new byte[FrameSize];
        frame[0] = 0x20;
        frame[1] = 1;
        frame[ChecksumOffset] = ComputeChecksum(frame.AsSpan(0, ChecksumOffset));
        return frame;
    }

    /// <summary>
    /// Rejects any payload other than 32 bytes. The result has at least 33 bytes: byte 0 is the
    /// report byte, bytes 1 to 32 hold the payload, and any extra bytes stay zero. Example:
    /// reportLength 64 leaves bytes 33 to 63 zero.
    /// </summary>
    public static byte[] WrapPayload(ReadOnlySpan<byte> payload, int reportLength)
    {
        if (payload.Length != FrameSize)
        {
            throw new ArgumentException(
                $"{StringTable.PayloadLengthPrefix()}{FrameSize}{StringTable.PayloadLengthSuffix()}",
                StringTable.PayloadParamName());
        }

        var report = new byte[Math.Max(reportLength, 33)];
        report[0] = NeutralByte;
        payload.CopyTo(report.AsSpan(1));
        return report;
    }

    /// <summary>
    /// Checks run in order: length, header 20 01 00, level at most 100, zero padding in bytes 4 to
    /// 30, then checksum. On failure, level stays -1. Example: level 85 passes with checksum 0x20 +
    /// 1 + 85 = 0x76.
    /// </summary>
    public static bool TryParseLevel(ReadOnlySpan<byte> report, out int level, out string error)
    {
        level = -1;
        error = string.Empty;
        if (!TryNormalizeFrame(report, out var frame, out error))
        {
            return false;
        }

        if (frame[0] != 0x20 || frame[1] != 1 || frame[2] != 0)
        {
            error = $"{StringTable.LevelHeaderMismatch()}{frame[0].ToString(StringTable.HexByteFormat())}{StringTable.StringAt610()}{frame[1].ToString(StringTable.HexByteFormat())}{StringTable.StringAt610()}{frame[2].ToString(StringTable.HexByteFormat())}";
            return false;
        }

        int value = frame[3];
        if (value > 100)
        {
            error = $"{StringTable.LevelOutOfRange()}{value}";
            return false;
        }

        for (var index = 4; index < ChecksumOffset; index++)
        {
            if (frame[index] != 0)
            {
                error = $"{StringTable.NonZeroPaddingAt()}{index}{StringTable.ExpectedActualSeparator()}{frame[index].ToString(StringTable.HexByteFormat())}";
                return false;
            }
        }

        var expected = ComputeChecksum(frame.Slice(0, ChecksumOffset));
        if (frame[ChecksumOffset] != expected)
        {
            error = $"{StringTable.ChecksumMismatch()}{expected.ToString(StringTable.HexByteFormat())}{StringTable.ExpectedActualSeparator()}{frame[ChecksumOffset].ToString(StringTable.HexByteFormat())}";
            return false;
        }

        level = value;
        return true;
    }

    /// <summary>
    /// Expects header 02 00 00 40, matching vendor and product IDs, and a valid checksum; the first
    /// check that fails sets error.
    /// </summary>
    public static bool TryValidateHeader(ReadOnlySpan<byte> report, out string error)
    {
        if (!TryNormalizeFrame(report, out var frame, out error))
        {
            return false;
        }

        if (frame[0] != 2 || frame[1] != 0 || frame[2] != 0 || frame[3] != 64)
        {
            error = $"{StringTable.InfoHeaderMismatch()}{frame[0].ToString(StringTable.HexByteFormat())}{StringTable.StringAt610()}{frame[1].ToString(StringTable.HexByteFormat())}{StringTable.StringAt610()}{frame[2].ToString(StringTable.HexByteFormat())}{StringTable.StringAt610()}{frame[3].ToString(StringTable.HexByteFormat())}";
            return false;
        }

        // Shift binds tighter than OR, so each ID is a low byte plus a high byte. Example: bytes
        // AC 05 give 0x05AC.
        var vendorId = (ushort)(frame[VendorOffset] | frame[VendorOffset + 1] << 8);
        var productId = (ushort)(frame[ProductOffset] | frame[ProductOffset + 1] << 8);
        if (vendorId != ExpectedVendorId || productId != ExpectedProductId)
        {
            error = $"{StringTable.IdsMismatch()}{ExpectedVendorId.ToString(StringTable.HexWordFormat())}{StringTable.IdSeparator()}{ExpectedProductId.ToString(StringTable.HexWordFormat())}{StringTable.ExpectedActualSeparator()}{vendorId.ToString(StringTable.HexWordFormat())}{StringTable.IdSeparator()}{productId.ToString(StringTable.HexWordFormat())}";
            return false;
        }

        var expected = ComputeChecksum(frame.Slice(0, ChecksumOffset));
        if (frame[ChecksumOffset] != expected)
        {
            error = $"{StringTable.ChecksumMismatch()}{expected.ToString(StringTable.HexByteFormat())}{StringTable.ExpectedActualSeparator()}{frame[ChecksumOffset].ToString(StringTable.HexByteFormat())}";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// A 33-byte report is accepted only if its first byte is zero, and that byte is then dropped;
    /// every other length fails with a message naming both accepted sizes.
    /// </summary>
    private static bool TryNormalizeFrame(ReadOnlySpan<byte> report, out ReadOnlySpan<byte> frame, out string error)
    {
        if (report.Length == FrameSize)
        {
            frame = report;
            error = string.Empty;
            return true;
        }

        if (report.Length == 33 && report[0] == 0)
        {
            frame = report.Slice(1);
            error = string.Empty;
            return true;
        }

        frame = default;
        error = $"{StringTable.FrameLengthPrefix()}{FrameSize}{StringTable.FrameLengthOr()}{33}{StringTable.FrameLengthActual()}{report.Length}";
        return false;
    }

    /// <summary>
    /// Returns the byte sum modulo 256, and 0 for an empty span. Example: 0xFF + 0x02 gives 0x01.
    /// </summary>
    public static byte ComputeChecksum(ReadOnlySpan<byte> data)
    {
        var sum = 0;
        foreach (var value in data)
        {
            sum = (sum + value) & 255;
        }

        return (byte)sum;
    }
}
