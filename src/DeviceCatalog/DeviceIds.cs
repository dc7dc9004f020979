/*
 * Holds the device ID constants, family predicates and byte layouts used to recognise devices and
 * to build and parse battery frames. The predicates sort a vendor/product pair into families, the
 * receiver, and mode-selectable IDs, which BatteryUpdater uses to choose its route. GetDeviceName
 * maps a pair to one of four table strings. BuildQueryFrame, BuildResponseBuffer and
 * TryParseReport handle a layout with a fixed header and the percent at byte 11. The nested
 * FrameCodec handles a second layout that starts with a marker byte. Both parsers accept data at
 * byte 0 or shifted by one byte.
 */
using Localization;

namespace DeviceCatalog;

internal static class DeviceIds
{
    public const int MouseVendorId = 3725;
    public const ushort MouseWiredProductId = 1795;
    public const int SecondVendorId = 12625;
    public const ushort SecondProductIdA = 20487;
    public const ushort MouseNativeWirelessProductId = 2176;
    public const ushort InfinityWirelessProductId = 16426;
    public const ushort MouseTransportProductId = 1796;
    public const ushort MouseReceiverProductId = 2177;
    public const ushort InfinityTransportProductId = 257;
    public const string Infinity100R2DeviceName = "怒喵 INFINITY.100 R2";
    public const string CyberbladeName = "怒喵 CYBERBLADE";
    public const ushort ZeroProductId = 0;
    public const string Mouse097DeviceName = "怒喵 Infinity.97";
    public const string Infinity100R1DeviceName = "怒喵 INFINITY.100";
    public const string GenericDeviceName = "AngryMiao / 怒喵 2.4G Device";
    public const byte QueryTypeByte = 6;
    public const byte ResponseTypeByte = 7;
    public const int QueryFrameLength = 62;
    public const int ResponseSpanLength = 12;
    public const int MouseStatReportLength = 10;
    public const int PercentOffset = 11;
    public const byte MouseVersion = 0;
    public const byte ChargingStateCharging = 1;
    public const int SettleDelayMs = 250;
    public const int PollTimeoutMs = 3000;
    public const int MidPercentThreshold = 50;

    /// <summary>
    /// The 9-byte QueryPrefix is copied to the start of every query frame. The 4-byte
    /// ResponseHeader must match exactly at the chosen offset.
    /// </summary>
    public static ReadOnlySpan<byte> QueryPrefix => [QueryTypeByte, 6, 128, 5, 90, 2, 0, 207, 48];
    public static ReadOnlySpan<byte> ResponseHeader => [ResponseTypeByte, 13, 128, 5];

    /// <summary>
    /// IsFamilyTwo matches only while this property is true.
    /// </summary>
    public static bool IsInfinity100ProductIdConfigured => MouseWiredProductId != 0;

    /// <summary>
    /// A pair is supported when any of the four predicates matches it.
    /// </summary>
    public static bool IsSupportedDevice(int vendorId, int productId) =>
        IsFamilyOne(vendorId, productId) || IsFamilyTwo(vendorId, productId) || IsFamilyThree(vendorId, productId) || IsReceiver(vendorId, productId);

    public static bool IsFamilyOne(int vendorId, int productId) =>
        vendorId == MouseVendorId && productId is MouseWiredProductId or MouseNativeWirelessProductId;

    public static bool IsFamilyTwo(int vendorId, int productId) =>
        IsInfinity100ProductIdConfigured && vendorId == SecondVendorId && productId is SecondProductIdA or InfinityWirelessProductId;

    public static bool IsFamilyThree(int vendorId, int productId) =>
        vendorId == MouseVendorId && productId is MouseTransportProductId or MouseReceiverProductId;

    public static bool IsReceiver(int vendorId, int productId) =>
        vendorId == MouseVendorId && productId == InfinityTransportProductId;

    /// <summary>
    /// &amp;&amp; binds tighter than ||. The range 1795–1796 covers the wired and transport IDs,
    /// while 2176 and 2177 fall outside it.
    /// </summary>
    public static bool SupportsModeSelection(int vendorId, int productId) =>
        vendorId == MouseVendorId && productId is >= MouseWiredProductId and <= MouseTransportProductId
        || vendorId == SecondVendorId && productId == SecondProductIdA;

    /// <summary>
    /// The receiver is checked before family three. Any other pair, including an unsupported one,
    /// gets the last name. These are the same four strings the plugin manifest lists.
    /// </summary>
    public static string GetDeviceName(int vendorId, int productId)
    {
        if (IsReceiver(vendorId, productId))
        {
            return StringTable.GetString1978();
        }
        if (IsFamilyThree(vendorId, productId))
        {
            return StringTable.GetString1977();
        }
        return IsFamilyTwo(vendorId, productId)
            ? StringTable.GetString1976()
            : StringTable.GetString1975();
    }

    /// <summary>
    /// Returns 62 bytes: the prefix followed by zeros.
    /// </summary>
    public static byte[] BuildQueryFrame()
    {
        var frame = new byte[QueryFrameLength];
        QueryPrefix.CopyTo(frame);
        return frame;
    }

    /// <summary>
    /// The buffer is never shorter than a query frame, with its first byte preset to the response
    /// type. For example, a length of 33 gives 62 bytes, and 65 gives 65.
    /// </summary>
    public static byte[] BuildResponseBuffer(int length)
    {
        var buffer = new byte[Math.Max(length, QueryFrameLength)];
        buffer[0] = ResponseTypeByte;
        return buffer;
    }

    public static bool TryParseReport(ReadOnlySpan<byte> report, out BatteryStatus2 status, out int reportOffset, out string error)
    {
        status = default;
        reportOffset = -1;
        error = string.Empty;
        // Offset 0 is tried first, then offset 1. A failed header simply moves on, but a bad field
        // stops parsing at once.
        foreach (var prefixOffset in new[] { 0, 1 })
        {
            // The percent byte must exist, so the report needs at least 12 bytes at offset 0 and
            // 13 at offset 1.
            if (report.Length <= prefixOffset + PercentOffset)
            {
                continue;
            }

            var header = report.Slice(prefixOffset, ResponseHeader.Length);
            if (!header.SequenceEqual(ResponseHeader))
            {
                continue;
            }

            // The charging state sits at offset+10 and must be 0 or 1. Any other value returns
            // false without trying offset 1.
            var chargingState = report[prefixOffset + MouseStatReportLength];
            if (chargingState != 0 && chargingState != ChargingStateCharging)
            {
                error = $"{StringTable.GetString3340()}{chargingState.ToString(StringTable.GetString2834())}{StringTable.GetString3224()}{prefixOffset}";
                return false;
            }

            // For example, with the header at 0, byte 10 = 1 and byte 11 = 87, the result is 87%
            // charging at offset 0.
            int batteryPercent = report[prefixOffset + PercentOffset];
            if (batteryPercent is < 0 or > 100)
            {
                error = $"{StringTable.GetString3229()}{batteryPercent}{StringTable.GetString3224()}{prefixOffset}";
                return false;
            }

            status = new(batteryPercent, chargingState == ChargingStateCharging, chargingState);
            reportOffset = prefixOffset;
            return true;
        }

        // The error carries up to 15 bytes as space-separated hex, such as "07 0D 80".
        var previewLength = Math.Min(report.Length, 15);
        var preview = BitConverter.ToString(report[..previewLength].ToArray()).Replace('-', ' ');
        error = StringTable.GetString7555() + preview;
        return false;
    }

    /// <summary>
    /// Builds and parses the marker-based layout. Any requested length over 64 shifts the payload
    /// one byte right.
    /// </summary>
    public static class FrameCodec
    {
        public const byte CommandPrefix = 0;
        public const byte ChargeMarker = 214;
        public const byte IdleMarker = 252;
        public const byte TrailerMarker = 41;
        public const int TrailerOffset = 7;
        public const int ReservedLength = 200;
        public const int MinBufferLength = 64;
        public const int ShortLength = 4;
        public const int OneValue = 1;
        public const int ParamCount = 3;
        public const byte ChargeMarkerAlt = 214;
        public const byte ChargeOnValue = 1;
        public const byte NullValue = 0;
        public const ushort ControlWord = 768;
        public const ushort ControlSelector = 2;

        /// <summary>
        /// The charge marker goes at the prefix offset and the trailer 7 bytes later. For example,
        /// a length of 65 sets byte 1 to 214 and byte 8 to 41.
        /// </summary>
        public static byte[] BuildChargeFrame(int length)
        {
            var report = AllocateFrame(length);
            var reportIndex = GetPrefixOffset(length);
            report[reportIndex] = ChargeMarker;
            report[reportIndex + TrailerOffset] = TrailerMarker;
            return report;
        }

        public static byte[] BuildIdleFrame(int length)
        {
            var report = AllocateFrame(length);
            report[GetPrefixOffset(length)] = IdleMarker;
            return report;
        }

        public static byte[] BuildBaseFrame(int length) => AllocateFrame(length);

        /// <summary>
        /// The size is at least 64 plus the offset. For example, a length of 20 gives 64 bytes, and
        /// 65 gives 65.
        /// </summary>
        private static byte[] AllocateFrame(int length)
        {
            var prefixOffset = GetPrefixOffset(length);
            var report = new byte[Math.Max(length, MinBufferLength + prefixOffset)];
            report[0] = CommandPrefix;
            return report;
        }

        /// <summary>
        /// Same parse, with the offset discarded.
        /// </summary>
        public static bool TryParseFrame(ReadOnlySpan<byte> report, out BatteryStatus2 status, out string error) =>
            TryParseFrame(report, out status, out _, out error);

        /// <summary>
        /// The marker must sit at the offset, the state at +1 must be 0 or 1, and the percent at +3
        /// must be 100 or less. For example, [0,214,1,x,55] fails at offset 0 but parses at offset
        /// 1 as 55% charging.
        /// </summary>
        public static bool TryParseFrame(ReadOnlySpan<byte> report, out BatteryStatus2 status, out int reportOffset, out string error)
        {
            status = default;
            reportOffset = -1;
            error = string.Empty;
            foreach (var prefixOffset in new[] { 0, 1 })
            {
                if (report.Length <= prefixOffset + ParamCount)
                {
                    continue;
                }

                // The shifted read is accepted only when byte 0 holds CommandPrefix.
                if (prefixOffset == 1 && report[0] != CommandPrefix)
                {
                    continue;
                }

                if (report[prefixOffset] != ChargeMarker)
                {
                    continue;
                }

                var chargingState = report[prefixOffset + OneValue];
                if (chargingState != ChargeOnValue && chargingState != NullValue)
                {
                    error = $"{StringTable.GetString12217()}{OneValue}{StringTable.GetString4350()}{chargingState.ToString(StringTable.GetString2834())}{StringTable.GetString3224()}{prefixOffset}";
                    return false;
                }

                int batteryPercent = report[prefixOffset + ParamCount];
                if (batteryPercent is < 0 or > 100)
                {
                    error = $"{StringTable.GetString12218()}{ParamCount}{StringTable.GetString4350()}{batteryPercent}{StringTable.GetString3224()}{prefixOffset}";
                    return false;
                }

                status = new(batteryPercent, chargingState == ChargeOnValue, chargingState);
                reportOffset = prefixOffset;
                return true;
            }

            // TrailerOffset doubles as the preview length, so at most 7 bytes are shown.
            var previewLength = Math.Min(report.Length, TrailerOffset);
            var preview = BitConverter.ToString(report[..previewLength].ToArray()).Replace('-', ' ');
            error = StringTable.GetString12219() + preview;
            return false;
        }

        /// <summary>
        /// Any length up to 64 keeps offset 0, and longer lengths use 1.
        /// </summary>
        private static int GetPrefixOffset(int reportLength) => reportLength > MinBufferLength ? 1 : 0;
    }
}
