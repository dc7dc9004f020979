/*
 * Builds battery queries for a 2.4G receiver and parses its replies. A frame family
 * (PayloadLayout) fixes where the six-byte query header sits in the buffer. GetLayoutOrder picks
 * which families to try and in what order, and BuildQuery writes the header at that family's
 * offset. TryParseStatus scans a reply at start 0, then start 1, for the header marker bytes
 * before it reads the charge state and the percentage.
 */
using System;
using Localization;

namespace Protocol {
    /// <summary>
    /// 2.4G 键盘/接收器的电量查询与解析。
    /// </summary>
    internal static class DeviceProtocol4 {
        /// <summary>厂商 VID</summary>
        public const int VendorId = 8137;

        /// <summary>接收器 PID</summary>
        public const ushort ProductId = 59608;

        /// <summary>产品字符串特征</summary>
        public const string DeviceName = "FLEsports OG 104";
        public const string DeviceDescription = "FLEsports 2.4G Device";

        /// <summary>标准报告长度</summary>
        public const int ReportLength = 64;

        /// <summary>电量帧内的字节偏移（相对 payloadStart）</summary>
        public const int PercentOffset = 10;
        public const int ChargingStateOffset = 9;
        public const int FirstStart = 0;
        public const int SecondStart = 1;
        public const int PrefixMarkerOffset = 5;
        /// <summary>
        /// 11 equals PercentOffset + 1, the shortest frame that still holds the percentage byte at
        /// start 0.
        /// </summary>
        public const int MinimumFrameLength = 11;

        public const int PollIntervalMs = 250;
        public const int ResponseTimeoutMs = 3000;
        public const int RetryDelayMs = 50;

        public const byte ChargingStateYes = 1;
        public const byte ChargingStateNo = 0;
        public const byte QueryMarker = 1;

        /// <summary>电量查询头：[0]=0x01 [1]=0x01 [2..4]=0x00 [5]=0x01</summary>
        public static ReadOnlySpan<byte> QueryPrefix => new byte[] { 1, 1, 0, 0, 0, 1 };

        /// <summary>报文偏移 0 的帧族。payloadStart=0</summary>
        public static PayloadLayout PayloadOffset0 => s_payloadOffset0;

        /// <summary>报文偏移 1 的帧族。payloadStart=1</summary>
        public static PayloadLayout ReportId00PayloadOffset1 => s_reportId00PayloadOffset1;

        public static bool IsProductMatch(int productId) => productId == ProductId;

        public static string GetDeviceName(int productId) => !IsProductMatch(productId) ? StringTable.BGn() : StringTable.tv();

        /// <summary>
        /// Product ids up to 0x40 try only offset 0. Otherwise offset 0 leads unless kind is On; a
        /// null kind becomes the enum's default value before that comparison. For example,
        /// productId 59608 with kind On gives offset 1 first, then offset 0.
        /// </summary>
        public static PayloadLayout[] GetLayoutOrder(int productId, ToggleKind? kind) => productId switch
        {
            int n when n <= 0x40 => new[] { PayloadOffset0 },
            _ when kind.GetValueOrDefault() != ToggleKind.On => new[] { PayloadOffset0, ReportId00PayloadOffset1 },
            _ => new[] { ReportId00PayloadOffset1, PayloadOffset0 },
        };

        /// <summary>按帧族偏移写入查询头，并补足到目标长度。</summary>
        public static byte[] BuildQuery(PayloadLayout profile, int targetLength)
        {
            // The buffer always reaches at least 64 bytes past the offset, so offset 1 with a
            // target of 33 gives 65 bytes, while a larger target wins; bytes after the header stay
            // zero.
            int total = Math.Max(64 + profile.PayloadOffset, targetLength);
            byte[] buf = new byte[total];
            QueryPrefix.CopyTo(buf.AsSpan(profile.PayloadOffset));
            return buf;
        }

        /// <summary>电量帧解析。电量百分比在 buf[payloadStart + 10]，充电状态在 buf[payloadStart + 9]。失败时返回 false 并给出原因。</summary>
        public static bool TryParseStatus(ReadOnlySpan<byte> buf, out BatteryStatus2 snapshot, out int payloadStart, out string error)
        {
            snapshot = default;
            payloadStart = -1;
            error = string.Empty;

            foreach (int start in new[] { FirstStart, SecondStart })
            {
                // A start is skipped when the buffer can't reach its percent byte; for example, a
                // 10-byte buffer fails even at start 0.
                if (buf.Length <= start + PercentOffset) continue;
                // Bytes start, start+1 and start+5 must each equal 1, matching positions 0, 1 and
                // 5 of QueryPrefix.
                if (buf[start]     != QueryMarker) continue;
                if (buf[start + 1] != QueryMarker) continue;
                if (buf[start + PrefixMarkerOffset] != QueryMarker) continue;

                int percent = buf[start + PercentOffset];
                // A bad value at a start whose markers matched ends the parse at once; the other
                // start is not tried.
                if (percent is < 0 or > 100)
                {
                    error = $"{StringTable.aFc()}{percent}{StringTable.aFA()}{start}";
                    return false;
                }

                // Only 0 or 1 is accepted here. Any other state byte fails the whole parse, just
                // like an out-of-range percent.
                byte state = buf[start + ChargingStateOffset];
                if (state != ChargingStateNo && state != ChargingStateYes)
                {
                    error = StringTable.BGO() + state.ToString(StringTable.aBN()) + StringTable.aFA() + start;
                    return false;
                }

                bool isCharging = state == ChargingStateYes;
                snapshot = new BatteryStatus2(percent, isCharging, state);
                payloadStart = start;
                return true;
            }

            // When no start matched, the error ends with at most the first 12 bytes, written as
            // space-separated hex pairs.
            int len = Math.Min(buf.Length, 12);
            error = StringTable.BGo() + DumpHidSegment(buf[..len]);
            return false;
        }

        private static string DumpHidSegment(ReadOnlySpan<byte> data) => BitConverter.ToString(data.ToArray()).Replace('-', ' ');

        /// <summary>
        /// The two families differ in kind and in header offset (Off with 0, On with 1); BuildQuery
        /// reads only the offset.
        /// </summary>
        private static readonly PayloadLayout s_payloadOffset0 = new(ToggleKind.Off, StringTable.aiP(), 0);
        private static readonly PayloadLayout s_reportId00PayloadOffset1 = new(ToggleKind.On, StringTable.aip(), 1);
    }

    /// <summary>帧族描述；PayloadOffset 是查询头在缓冲区中的起始位置。</summary>
    internal readonly record struct PayloadLayout(ToggleKind Kind, string Name, int PayloadOffset);

    /// <summary>解析出的电量快照。</summary>
    internal readonly record struct BatteryStatus2(int Percent, bool IsCharging, byte ChargingState);
}
