/*
 * Holds the constants, frame builders and parsers for three HID battery protocols: a 64-byte query
 * frame keyed by VendorIdLegacy, the 32-byte checksummed reports of LegacyProtocol, and the
 * 64-byte reports of ModernProtocol. IsKnownDevice decides whether a vendor/product pair belongs
 * to any of them. Builders return zero-filled arrays padded up to each protocol's minimum length.
 * Parsers check framing, header, ranges and, for legacy reports, an additive checksum, and report
 * failures as localized StringTable text. Every member is static and stateless, so calls can come
 * in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace Protocol;

/// <summary>
/// Packet format constants and helpers for entry 14126/4134
/// </summary>
internal static class PacketFormat
{
    public const int VendorIdLegacy = 14126;
    public const ushort ProductIdLegacy = 4134;
    /// <summary>
    /// Lower bound for CreateQuery and CreatePaddedQuery, so callers passing a smaller, zero or
    /// negative frameLength still get 64 bytes.
    /// </summary>
    public const int MinFrameLength = 64;
    public const int SubTypeIndex = 4;
    public const int ReportIdIndex = 6;
    public const int ChecksumIndex = 7;
    public const int PayloadIndex = 9;
    public const byte FrameKindQuery = 3;
    public const byte FrameKindNone = 0;
    public const byte FrameKindResponse = 2;

    public static bool IsKnownDevice(int vendorId, int productId)
    {
        // Any one of four tests is enough. The VendorIdLegacy clause accepts every product id
        // except 4204 and 4325, not only ProductIdLegacy. For example, (14126, 4204) is accepted
        // only if one of the other three tests matches.
        return SupportedDevices.IsSupported(vendorId, productId)
            || (vendorId == VendorIdLegacy && productId != 4204 && productId != 4325)
            || LegacyProtocol.IsPrimaryDevice(vendorId, productId)
            || ModernProtocol.IsModernDevice(vendorId, productId);
    }

    /// <summary>
    /// Query prefix for sending power query
    /// </summary>
    public static ReadOnlySpan<byte> QueryPrefix => [0x03, 0x22, 0x50, 0x00, 0x02, 0x4F, 0x81];

    /// <summary>
    /// Expected response header pattern: 03 50 00 0B
    /// </summary>
    public static ReadOnlySpan<byte> ResponseHeader => [0x03, 0x50, 0x00, 0x0B];

    /// <summary>
    /// Expected response signature: 21 07 01
    /// </summary>
    public static ReadOnlySpan<byte> ResponseSignature => [0x21, 0x07, 0x01];

    /// <summary>
    /// Build query frame with padding
    /// </summary>
    public static byte[] CreateQuery(int frameLength)
    {
        // With frameLength 65 the frame is 65 bytes: the seven prefix bytes, then zeros. With 10
        // it is 64 bytes.
        var size = Math.Max(MinFrameLength, frameLength);
        var frame = new byte[size];
        QueryPrefix.CopyTo(frame);
        return frame;
    }

    /// <summary>
    /// Build padded query frame with only the first byte set
    /// </summary>
    public static byte[] CreatePaddedQuery(int frameLength)
    {
        var size = Math.Max(MinFrameLength, frameLength);
        var frame = new byte[size];
        // Only the first byte is set; every other byte stays zero from the allocation.
        frame[0] = 0x03;
        return frame;
    }

    /// <summary>
    /// Legacy protocol constants and helpers for entry 3141/65278
    /// </summary>
    public static class LegacyProtocol
    {
        public const int PrimaryVendorId = 3141;
        public const ushort PrimaryProductId = 65278;
        /// <summary>
        /// The Alt pair is not what IsPrimaryDevice tests; it is the pair TryParse expects inside a
        /// ping report, at VendorOffset and ProductOffset.
        /// </summary>
        public const ushort PrimaryVendorIdAlt = 3141;
        public const ushort PrimaryProductIdAlt = 32774;
        public const string ModelName = "EWEADN X87";
        public const byte DefaultReportId = 0;
        /// <summary>
        /// A report is 32 bytes, and byte 31 is the checksum of bytes 0..30. The 33-byte form
        /// carries a leading DefaultReportId byte.
        /// </summary>
        public const int ReportLength = 32;
        public const int ExtendedReportLength = 33;
        public const int TypeOffset = 3;
        public const int ChecksumOffset = 31;
        public const int VendorOffset = 7;
        public const int ProductOffset = 9;
        public const int MediumDelayMs = 350;
        public const int ShortDelayMs = 250;
        public const int LongTimeoutMs = 5000;
        public const int RetryCount = 50;

        public static bool IsPrimaryDevice(int vendorId, int productId)
        {
            return vendorId == PrimaryVendorId && productId == PrimaryProductId;
        }

        public static bool IsExtendedDevice(int vendorId, int productId)
        {
            return vendorId == 33 && productId == 33;
        }

        /// <summary>
        /// Build ping report with checksum
        /// </summary>
        public static byte[] BuildPingReport()
        {
            var report = new byte[ReportLength];
            report[0] = 0x02;
            // The other bytes are zero, so the checksum equals the first byte, 0x02. In
            // BuildStatusReport it works out to 0x20 + 0x01 = 0x21.
            report[ChecksumOffset] = ComputeChecksum(report.AsSpan(0, ChecksumOffset));
            return report;
        }

        /// <summary>
        /// Build status report with checksum
        /// </summary>
        public static byte[] BuildStatusReport()
        {
            var report = new byte[ReportLength];
            report[0] = 0x20;
            report[1] = 0x01;
            report[ChecksumOffset] = ComputeChecksum(report.AsSpan(0, ChecksumOffset));
            return report;
        }

        /// <summary>
        /// Prefix a report with the report id and pad it to the frame length
        /// </summary>
        public static byte[] WrapPayload(ReadOnlySpan<byte> payload, int frameLength)
        {
            // Only a complete 32-byte report, checksum included, may be wrapped. Any other length
            // throws ArgumentException.
            if (payload.Length != ReportLength)
            {
                throw new ArgumentException(
                    $"{StringTable.WrapLengthPrefix()}{ReportLength}{StringTable.WrapLengthSuffix()}",
                    StringTable.PayloadParamName());
            }

            // The report id goes at byte 0 and the report at bytes 1..32, and any extra length
            // stays zero. frameLength 65 gives 65 bytes; 20 gives 33.
            var frame = new byte[Math.Max(ExtendedReportLength, frameLength)];
            frame[0] = DefaultReportId;
            payload.CopyTo(frame.AsSpan(1));
            return frame;
        }

        /// <summary>
        /// Ping-response overload. reportOffset comes from TryExtractReport, so it can be 0 or 1
        /// even when a later header, id or checksum check fails. Only the false return marks
        /// failure.
        /// </summary>
        public static bool TryParse(ReadOnlySpan<byte> data, out int reportOffset, out string error)
        {
            reportOffset = -1;
            if (!TryExtractReport(data, out var report, out reportOffset, out error))
            {
                return false;
            }

            if (report[0] != 0x02 || report[1] != 0x00 || report[2] != 0x00 || report[3] != 0x40)
            {
                error = $"{StringTable.PingHeaderMismatch()}{report[0].ToString(StringTable.ByteFormat())}" +
                        $"{StringTable.StringAt610()}{report[1].ToString(StringTable.ByteFormat())}" +
                        $"{StringTable.StringAt610()}{report[2].ToString(StringTable.ByteFormat())}" +
                        $"{StringTable.StringAt610()}{report[3].ToString(StringTable.ByteFormat())}";
                return false;
            }

            // Both ids are little-endian: bytes 7–8 hold the vendor and bytes 9–10 the product.
            var vendorId = ReadUInt16(report, VendorOffset);
            var productId = ReadUInt16(report, ProductOffset);
            if (vendorId != PrimaryVendorIdAlt || productId != PrimaryProductIdAlt)
            {
                error = $"{StringTable.DeviceIdMismatchPrefix()}{PrimaryVendorIdAlt.ToString(StringTable.WordFormat())}" +
                        $"{StringTable.IdSeparator()}{PrimaryProductIdAlt.ToString(StringTable.WordFormat())}" +
                        $"{StringTable.ActualValueSeparator()}{vendorId.ToString(StringTable.WordFormat())}" +
                        $"{StringTable.IdSeparator()}{productId.ToString(StringTable.WordFormat())}";
                return false;
            }

            return VerifyChecksum(report, out error);
        }

        public static bool TryParse(ReadOnlySpan<byte> data, out int level, out int reportOffset, out string error)
        {
            // level stays -1 on every failure path. As in the ping overload, reportOffset may
            // already be 0 or 1 when a later check fails.
            level = -1;
            reportOffset = -1;
            if (!TryExtractReport(data, out var report, out reportOffset, out error))
            {
                return false;
            }

            if (report[0] != 0x20 || report[1] != 0x01 || report[2] != 0x00)
            {
                error = $"{StringTable.StatusHeaderMismatch()}{report[0].ToString(StringTable.ByteFormat())}" +
                        $"{StringTable.StringAt610()}{report[1].ToString(StringTable.ByteFormat())}" +
                        $"{StringTable.StringAt610()}{report[2].ToString(StringTable.ByteFormat())}";
                return false;
            }

            int value = report[3];
            // Byte 3 is the level: 0..100 passes and 101..255 is rejected.
            if (value > 100)
            {
                error = $"{StringTable.LevelOutOfRange()}{value}";
                return false;
            }

            // Bytes 4 to 30 must all be zero; the first non-zero index is named in the error.
            for (var i = 4; i < ChecksumOffset; i++)
            {
                if (report[i] != 0)
                {
                    error = $"{StringTable.NonZeroPaddingPrefix()}{i}" +
                            $"{StringTable.ActualValueSeparator()}{report[i].ToString(StringTable.ByteFormat())}";
                    return false;
                }
            }

            if (!VerifyChecksum(report, out error))
            {
                return false;
            }

            // level is assigned only after padding and checksum both pass, so a partly valid
            // report never yields a level.
            level = value;
            return true;
        }

        public static byte ComputeChecksum(ReadOnlySpan<byte> data)
        {
            var sum = 0;
            foreach (var value in data)
            {
                // Masking at each step keeps the sum modulo 256. For example, 0xF0 + 0x20 = 0x110
                // becomes 0x10.
                sum = (sum + value) & 0xFF;
            }
            return (byte)sum;
        }

        private static bool TryExtractReport(ReadOnlySpan<byte> data, out ReadOnlySpan<byte> report, out int reportOffset, out string error)
        {
            // Exactly 32 bytes are taken as-is at offset 0. Exactly 33 bytes are accepted only
            // when byte 0 is DefaultReportId, which is stripped. Any other length, or a 33-byte
            // buffer with a non-zero first byte, fails.
            if (data.Length == ReportLength)
            {
                report = data;
                reportOffset = 0;
                error = string.Empty;
                return true;
            }

            if (data.Length == ExtendedReportLength && data[0] == DefaultReportId)
            {
                report = data[1..];
                reportOffset = 1;
                error = string.Empty;
                return true;
            }

            report = default;
            reportOffset = -1;
            error = $"{StringTable.LengthMismatchPrefix()}{ReportLength}{StringTable.LengthMismatchMiddle()}" +
                    $"{ExtendedReportLength}{StringTable.LengthMismatchSuffix()}{data.Length}";
            return false;
        }

        private static bool VerifyChecksum(ReadOnlySpan<byte> report, out string error)
        {
            var expected = ComputeChecksum(report[..ChecksumOffset]);
            if (report[ChecksumOffset] != expected)
            {
                error = $"{StringTable.ChecksumMismatchPrefix()}{expected.ToString(StringTable.ByteFormat())}" +
                        $"{StringTable.ActualValueSeparator()}{report[ChecksumOffset].ToString(StringTable.ByteFormat())}";
                return false;
            }

            error = string.Empty;
            return true;
        }

        private static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset)
        {
            // Shift binds tighter than |, so the second byte becomes the high byte: 0x34, 0x12
            // reads as 0x1234.
            return (ushort)(data[offset] | data[offset + 1] << 8);
        }
    }

    /// <summary>
    /// Modern protocol constants and helpers for entry 3141/65273
    /// </summary>
    public static class ModernProtocol
    {
        /// <summary>
        /// Same value as LegacyProtocol.PrimaryVendorId, so only the product id separates the two
        /// protocols.
        /// </summary>
        public const int VendorId = 3141;
        public const ushort ProductId = 65273;
        public const string ModernModelName = "EWEADN X87 V2";
        public const int QueryPayloadLength = 64;
        /// <summary>
        /// One leading report-id byte followed by the 64-byte payload.
        /// </summary>
        public const int QueryBufferLength = 65;
        public const int ReportTypeIndex = 6;
        public const int StatusIndex = 24;
        public const int CountIndex = 25;
        public const int FlagIndex = 26;
        /// <summary>
        /// FlagIndex + 1, the shortest buffer that holds the flag byte when the header is at offset
        /// 0.
        /// </summary>
        public const int MinResponseLength = 27;
        public const int ModernShortDelayMs = 250;
        public const int ModernTimeoutMs = 3000;
        public const int ModernRetryCount = 50;

        public const byte KindNone = 0x00;
        public const byte KindPlain = 0x01;
        public const byte KindExtended = 0x02;
        public const byte KindDefault = 0x01;

        public const string Marker = "&mi_03";

        /// <summary>
        /// Query prefix: AA 10 38
        /// </summary>
        public static ReadOnlySpan<byte> QueryPrefix => [0xAA, 0x10, 0x38];

        /// <summary>
        /// Expected response header: 55 10 38
        /// </summary>
        public static ReadOnlySpan<byte> ResponseHeader => [0x55, 0x10, 0x38];

        public static bool IsModernDevice(int vendorId, int productId)
        {
            return vendorId == VendorId && productId == ProductId;
        }

        internal static bool TryReadAt(ReadOnlySpan<byte> data, int offset, out byte value)
        {
            value = 0;
            // Fails for a negative offset or when the buffer ends before offset + StatusIndex,
            // leaving value at 0. Offset 1 needs at least 26 bytes.
            if (offset < 0 || data.Length <= offset + StatusIndex)
            {
                return false;
            }

            value = data[offset + StatusIndex];
            return true;
        }

        /// <summary>
        /// Build query frame with header
        /// </summary>
        public static byte[] CreateModernQuery(int frameLength)
        {
            var size = Math.Max(QueryBufferLength, frameLength);
            var frame = new byte[size];
            // The prefix sits at bytes 1..3 behind a zero report-id byte. Byte 7 is then set to 1,
            // and everything else stays zero up to at least 65 bytes.
            QueryPrefix.CopyTo(frame.AsSpan(1));
            frame[0x07] = 0x01;
            return frame;
        }

        internal static bool TryParseModern(byte[] data, out int level, out bool charging, out int offset, out string error)
        {
            level = 0;
            charging = false;
            offset = -1;
            error = string.Empty;

            // A null buffer is reported with length 0, not thrown.
            if (data == null || data.Length < MinResponseLength)
            {
                error = $"{StringTable.ResponseTooShortPrefix()}{MinResponseLength}" +
                        $"{StringTable.ActualValueSeparator()}{(data != null ? data.Length : 0)}";
                return false;
            }

            // Looks for the header at offset 0 first, then 1. Offset 1 is skipped unless the
            // buffer has at least 28 bytes.
            foreach (var candidate in new[] { 0, 1 })
            {
                if (data.Length < candidate + MinResponseLength)
                {
                    continue;
                }

                var matches = true;
                for (var i = 0; i < ResponseHeader.Length; i++)
                {
                    if (data[candidate + i] != ResponseHeader[i])
                    {
                        matches = false;
                        break;
                    }
                }

                if (!matches)
                {
                    continue;
                }

                // The level comes from byte CountIndex past the header, for example byte 26 when
                // the header is at offset 1.
                level = data[candidate + CountIndex];
                if (level > 100)
                {
                    error = $"{StringTable.ModernLevelOutOfRange()}{level}{StringTable.OffsetSuffix()}{candidate}";
                    // The first header match is final: an out-of-range level or unknown state
                    // returns false without trying offset 1.
                    return false;
                }

                var state = data[candidate + FlagIndex];
                if (state != KindNone && state != KindPlain && state != KindExtended)
                {
                    error = $"{StringTable.UnknownChargingState()}{state.ToString(StringTable.ByteFormat())}" +
                            $"{StringTable.OffsetSuffix()}{candidate}";
                    return false;
                }

                // Only KindPlain counts as charging; KindNone and KindExtended both leave charging
                // false.
                charging = state == KindPlain;
                offset = candidate;
                return true;
            }

            // Reached when neither offset starts with the response header.
            error = StringTable.ResponseHeaderNotFound();
            return false;
        }
    }
}
