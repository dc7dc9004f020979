/*
 * Holds the device IDs, byte layouts and parsers used to read battery state from device reports.
 * GetProtocol picks one of three ProtocolSpec profiles by product ID. BuildQuery fills a zeroed
 * buffer with that profile's prefix. TryParseReport checks a reply against the profile's header at
 * offset 0 or 1 and copies the percentage, the charging flag or three per-unit levels into a
 * BatteryReading. A separate pair of builders and parsers handles four-byte commands whose replies
 * carry a single payload byte after the header, found through TryFindResponse. All members are
 * static and share no mutable state.
 */
using System;
using Localization;

namespace BatteryProtocol
{
    internal static class BatteryProtocol2
    {
        public const int VendorId = 0x054C;
        public const ushort ProductIdMultiBattery = 0x0E53;
        public const ushort ProductIdInzoneBuds = 0x0EC2;
        public const ushort ProductIdMouseB = 0x0FA8;
        public const ushort ProductIdInzoneMouseA = 0x0FAF;
        public const string InzoneMouseAName = "SONY INZONE Mouse-A";
        public const ushort ProductIdBudsPrimary = 0x09CC;
        public const ushort ProductIdBudsSecondary = 0x05C4;
        public const ushort ProductIdMultiA = 0x0CE6;
        public const ushort ProductIdMultiB = 0x0DF2;
        public const ushort ProductIdLegacy = 0x0202;

        /// <summary>
        /// Holds the same four IDs that IsKnownDevice compares against one by one, so a change to
        /// either should be made in both.
        /// </summary>
        public static readonly ushort[] SupportedProductIds =
        {
            ProductIdBudsPrimary, ProductIdBudsSecondary,
            ProductIdMultiA, ProductIdMultiB
        };

        public const byte QueryReportId = 2;
        public const byte ResponseReportId = 2;
        public const int BudsQueryLength = 64;
        public const byte ResponseStatusOk = 0;
        public const int HeaderMinLength = 5;
        public const int MaxRawReading = 250;
        public const int ReadTimeoutMs = 3000;
        public const int PollIntervalMs = 50;
        public const byte ResponseOffsetHint = 8;
        public const byte ReportIdFeature = 135;
        public const int MouseQueryLength = 64;
        public const int PollPeriodMs = 1000;
        public const int MaxRawReadingLimit = 250;
        public const int WriteTimeoutMs = 3000;
        public const int MaxPixelBudget = 460800;
        public const int ProfileIndexA = 14;
        public const int ProfileIndexB = 15;
        public const int ProfileIndexC = 17;
        public const byte ChargingFlagOn = 1;
        public const byte ChargingFlagOff = 0;

        /// <summary>
        /// These are exposed as read-only spans, so callers can read the bytes but not write them;
        /// the profiles below build their own arrays with ToArray.
        /// </summary>
        public static ReadOnlySpan<byte> QueryPrefix => new byte[] { 2, 12, 1, 0, 252, 8, 150, 195, 65, 6, 1, 1, 0, 162 };
        public static ReadOnlySpan<byte> ResponseHeader => new byte[] { 2, 21, 4, 255, 18 };
        public static ReadOnlySpan<byte> InzoneBudsResponseHeader => new byte[] { 2, 25, 4, 255, 22 };
        /// <summary>
        /// Each battery and charging reply header equals its query prefix with the last byte
        /// changed from 0 to 1, and the two commands differ only in their second byte.
        /// </summary>
        public static ReadOnlySpan<byte> InzoneMouseABatteryQueryPrefix => new byte[] { 160, 4, 0, 0 };
        public static ReadOnlySpan<byte> InzoneMouseABatteryResponseHeader => new byte[] { 160, 4, 0, 1 };
        public static ReadOnlySpan<byte> InzoneMouseAChargingQueryPrefix => new byte[] { 160, 9, 0, 0 };
        public static ReadOnlySpan<byte> InzoneMouseAChargingResponseHeader => new byte[] { 160, 9, 0, 1 };

        /// <summary>
        /// GetProtocol returns this profile for every product ID it does not single out. It builds
        /// a 64-byte query padded to the caller's length and needs replies of at least 17 bytes,
        /// with the percentage at index 15 and the charging flag at index 14.
        /// </summary>
        public static readonly ProtocolSpec GenericProfile = new ProtocolSpec(
            StringTable.aIN(), 64, 17, 15, 14,
            QueryPrefix.ToArray(), ResponseHeader.ToArray(), true,
            null, null, 0);

        /// <summary>
        /// This uses the same query prefix as GenericProfile but a different reply header. Because
        /// right and case indices 17 and 19 are given, IsMultiBattery is true, so TryParseReport
        /// reads levels at 15, 17 and 19 and never uses the -1 charging index.
        /// </summary>
        public static readonly ProtocolSpec InzoneBudsProfile = new ProtocolSpec(
            StringTable.aIn(), 64, 20, 15, -1,
            QueryPrefix.ToArray(), InzoneBudsResponseHeader.ToArray(), true,
            17, 19, 0);

        /// <summary>
        /// Padding is off, so the query is always exactly 12 bytes, and the 12-byte prefix fills
        /// all of it. Replies need 13 bytes, with the percentage at index 12.
        /// </summary>
        public static readonly ProtocolSpec MultiBatteryProfile = new ProtocolSpec(
            StringTable.aIO(), 12, 13, 12, 11,
            new byte[] { 1, 0, 252, 8, 150, 195, 65, 4, 1, 1, 0, 160 },
            new byte[] { 4, 255, 11, 0, 150, 195, 20, 4, 16, 1, 0 }, false,
            null, null, 0);

        /// <summary>
        /// Only the four listed IDs give true; the IDs tested by IsInzoneMouseA and IsInzoneBuds
        /// give false here.
        /// </summary>
        public static bool IsKnownDevice(int productId)
        {
            return productId == ProductIdBudsPrimary || productId == ProductIdBudsSecondary || productId == ProductIdMultiA || productId == ProductIdMultiB;
        }

        public static bool IsInzoneMouseA(int productId)
        {
            return productId == ProductIdInzoneMouseA;
        }

        public static bool IsMultiBatteryDevice(int productId)
        {
            return productId == ProductIdMultiA || productId == ProductIdMultiB;
        }

        public static bool IsBudsDevice(int productId)
        {
            return productId == ProductIdBudsPrimary || productId == ProductIdBudsSecondary;
        }

        /// <summary>
        /// Matching is by exact equality, and any unmatched ID, known or not, falls through to
        /// GenericProfile, so every input gets a profile.
        /// </summary>
        public static ProtocolSpec GetProtocol(int productId)
        {
            if (productId == ProductIdInzoneBuds)
            {
                return InzoneBudsProfile;
            }

            if (productId == ProductIdMultiBattery)
            {
                return MultiBatteryProfile;
            }

            return GenericProfile;
        }

        public static bool IsInzoneBuds(int productId)
        {
            return productId == ProductIdInzoneBuds;
        }

        /// <summary>
        /// Allocates a zeroed buffer and copies the prefix to its start. For example,
        /// GenericProfile with requestedLength 65 gives 65 bytes (14 prefix bytes followed by 51
        /// zeros), while MultiBatteryProfile always gives 12 bytes. The prefix must fit within the
        /// length, or CopyTo throws.
        /// </summary>
        public static byte[] BuildQuery(ProtocolSpec profile, int requestedLength)
        {
            int queryLength = profile.PadQueryToRequestedLength ? Math.Max(profile.QueryLength, requestedLength) : profile.QueryLength;
            var query = new byte[queryLength];
            profile.QueryPrefix.AsSpan().CopyTo(query.AsSpan());
            return query;
        }

        public static byte[] BuildBatteryQuery(int requestedLength)
        {
            return BuildInzonePrefixedQuery(InzoneMouseABatteryQueryPrefix, requestedLength);
        }

        public static byte[] BuildChargingQuery(int requestedLength)
        {
            return BuildInzonePrefixedQuery(InzoneMouseAChargingQueryPrefix, requestedLength);
        }

        /// <summary>
        /// Reads the byte after the battery reply header as a segment count from 0 to 3 and maps it
        /// to 25, 50, 75 or 100 percent. For example, a byte of 2 gives (2 + 1) * 25 = 75. Values
        /// above 3 fail, and failureReason reports the value and offset.
        /// </summary>
        public static bool TryParseBatteryLevel(byte[] data, out int batteryPercent, out byte cellSegments, out int responseOffset, out string failureReason)
        {
            batteryPercent = 0;
            cellSegments = 0;

            if (!TryFindResponse(data, InzoneMouseABatteryResponseHeader, out cellSegments, out responseOffset, out failureReason))
            {
                return false;
            }

            if (cellSegments > 3)
            {
                failureReason = $"unexpected battery cell segment {cellSegments:X2} at offset {responseOffset}";
                return false;
            }

            batteryPercent = (cellSegments + 1) * 25;

            return true;
        }

        /// <summary>
        /// Accepts only 0 (not charging) or 1 (charging) in the byte after the charging reply
        /// header; any other value fails, and failureReason gives it in hex.
        /// </summary>
        public static bool TryParseChargingState(byte[] data, out bool isCharging, out int responseOffset, out string failureReason)
        {
            isCharging = false;

            if (!TryFindResponse(data, InzoneMouseAChargingResponseHeader, out byte chargingByte, out responseOffset, out failureReason))
            {
                return false;
            }

            if (chargingByte != 0 && chargingByte != 1)
            {
                failureReason = $"unexpected charging value 0x{chargingByte:X2} at offset {responseOffset}";
                return false;
            }

            isCharging = chargingByte == 1;

            return true;
        }

        /// <summary>
        /// Tries the header at offset 0 first, then at offset 1. Offset 0 wins when both would
        /// match, and an out-of-range value at a matching offset fails at once without trying
        /// offset 1.
        /// </summary>
        public static bool TryParseReport(byte[] data, ProtocolSpec profile, out BatteryReading batteryLevel, out int responseOffset, out string failureReason)
        {
            batteryLevel = default;
            responseOffset = -1;
            failureReason = string.Empty;

            // Responses may arrive with or without a leading report-ID byte.
            var prefixOffsets = new[] { 0, 1 };
            foreach (int offset in prefixOffsets)
            {
                // This length check is the only guard for the header and field reads below, so
                // MinimumResponseLength must exceed the header length and every index read.
                if (data.Length < offset + profile.MinimumResponseLength)
                {
                    continue;
                }

                bool headerMatches = true;
                for (int headerIndex = 0; headerIndex < profile.ResponseHeader.Length; headerIndex++)
                {
                    if (data[offset + headerIndex] != profile.ResponseHeader[headerIndex])
                    {
                        headerMatches = false;
                        break;
                    }
                }

                if (!headerMatches)
                {
                    continue;
                }

                // With GenericProfile at offset 1, the percentage is read from data[1 + 15 - 0] =
                // data[16], and values above 100 fail.
                int percent = data[OffsetForIndex(offset, profile.BatteryIndex, profile.ResponseIndexBase)];
                if (percent < 0 || percent > 100)
                {
                    failureReason = $"battery percentage {percent} out of range at offset {offset}";
                    return false;
                }

                // Single-battery path: the charging byte is read at offset plus ChargingIndex and
                // must be 0 or 1, so GenericProfile at offset 1 reads data[15].
                if (!profile.IsMultiBattery)
                {
                    byte chargingByte = data[offset + profile.ChargingIndex];
                    if (chargingByte != 0 && chargingByte != 1)
                    {
                        failureReason = $"unexpected charging value 0x{chargingByte:X2} at offset {offset}";
                        return false;
                    }

                    batteryLevel = new BatteryReading(percent, chargingByte == 1);
                    responseOffset = offset;
                    return true;
                }

                // Multi-battery path: the first level serves as both Percent and LeftBattery,
                // IsCharging is always false, and all three levels must lie in 0..100.
                // InzoneBudsProfile at offset 0 reads data[15], data[17] and data[19]. The .Value
                // calls cannot throw, because IsMultiBattery requires both indices to be set.
                int rightBattery = data[OffsetForIndex(offset, profile.RightBatteryIndex.Value, profile.ResponseIndexBase)];
                int caseBattery = data[OffsetForIndex(offset, profile.CaseBatteryIndex.Value, profile.ResponseIndexBase)];
                if (!IsReportedBatteryPercentage(rightBattery) || !IsReportedBatteryPercentage(caseBattery))
                {
                    failureReason = $"multi-battery percentages out of range: left={percent}, right={rightBattery}, case={caseBattery} at offset {offset}";
                    return false;
                }

                batteryLevel = new BatteryReading(percent, false, percent, rightBattery, caseBattery);
                responseOffset = offset;
                return true;
            }

            // Reached only when no offset matched. The message shows up to the header length plus
            // 12 leading bytes (17 for a 5-byte header) as space-separated hex next to the
            // expected header.
            int peekLength = Math.Min(data.Length, profile.ResponseHeader.Length + 12);
            string actual = BitConverter.ToString(data.AsSpan(0, peekLength).ToArray()).Replace('-', ' ');
            string expected = BitConverter.ToString(profile.ResponseHeader).Replace('-', ' ');

            failureReason = $"expected header {expected}, got {actual}";

            return false;
        }

        private static bool IsReportedBatteryPercentage(int value)
        {
            return value >= 0 && value <= 100;
        }

        /// <summary>
        /// Converts a profile index into an array position counted from where the reply starts,
        /// less ResponseIndexBase. All three profiles here use a base of 0.
        /// </summary>
        private static int OffsetForIndex(int responseStart, int index, int responseIndexBase)
        {
            return responseStart + index - responseIndexBase;
        }

        /// <summary>
        /// The buffer is at least 65 bytes, one leading zero plus 64 more. For example,
        /// requestedLength 33 gives 65 bytes and 100 gives 100. Bytes 1 to 4 hold the command, and
        /// the rest stay zero.
        /// </summary>
        private static byte[] BuildInzonePrefixedQuery(ReadOnlySpan<byte> queryPrefix, int requestedLength)
        {
            var query = new byte[Math.Max(65, requestedLength)];

            // Report ID zero precedes the command.
            query[0] = 0;
            queryPrefix.CopyTo(query.AsSpan(1));
            return query;
        }

        /// <summary>
        /// Matches the header at offset 0, then at offset 1, and returns the byte right after it.
        /// For these four-byte headers, the HeaderMinLength check of 5 keeps both the slice and
        /// that payload read inside the array.
        /// </summary>
        private static bool TryFindResponse(byte[] data, ReadOnlySpan<byte> header, out byte payloadByte, out int responseOffset, out string failureReason)
        {
            payloadByte = 0;
            responseOffset = -1;
            failureReason = string.Empty;

            foreach (int offset in new[] { 0, 1 })
            {
                if (data.Length >= offset + HeaderMinLength &&
                    data.AsSpan(offset, header.Length).SequenceEqual(header))
                {
                    payloadByte = data[offset + header.Length];
                    responseOffset = offset;
                    return true;
                }
            }

            // On failure, the message shows up to header length + 2 leading bytes (6 here) beside
            // the expected header.
            int peekLength = Math.Min(data.Length, header.Length + 2);
            string actual = BitConverter.ToString(data.AsSpan(0, peekLength).ToArray()).Replace('-', ' ');
            string expected = BitConverter.ToString(header.ToArray()).Replace('-', ' ');

            failureReason = $"expected header {expected}, got {actual}";

            return false;
        }
    }
}
