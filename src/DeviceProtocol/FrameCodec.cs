/*
 * Builds command buffers and reads battery status frames for one USB device with a fixed
 * vendor/product pair. BuildCommand and CreateBuffer both go through AllocateBuffer, which pads to
 * at least 64 bytes and reserves a leading byte for lengths above 64. TryParseStatus looks for the
 * two marker bytes at offset 0, then at offset 1, and reads the percentage from the byte just
 * before the first marker.
 */
using System;
using Localization;

namespace DeviceProtocol
{
    internal static class FrameCodec
    {
        public const int VendorId = 0x3151;
        public const ushort ProductId = 0x5045;
        public const string DeviceName = "XINMENG zero3";
        public const string VendorKey = "xinmeng";
        public const string ModelKey = "xinmeng-zero3";
        public const string UsbIdentifier = "3151:5045";
        public const byte LeadingByte = 0x00;
        public const byte TerminatorByte = 0xF7;
        public const int MinimumLength = 64;
        public const int PercentOffset = 2;
        public const int ChargeFlagOffset = 3;
        public const int MarkerSpacing = 6;
        public const byte MarkerOne = 0x01;
        public const byte MarkerTwo = 0x02;
        public const ushort ProtocolVersion = 0x0300;
        public const ushort MajorVersion = 0x0002;
        public const int ResponseTimeoutMs = 250;
        public const int DefaultTimeoutMs = 3000;
        public const int RetryDelayMs = 50;

        public static bool IsSupportedDevice(int vendorId, int productId) => vendorId == VendorId && productId == ProductId;

        /// <summary>
        /// With length 10 the buffer is 64 bytes and index 0 becomes 0xF7, replacing the leading
        /// zero; with length 65 it is 65 bytes, index 0 stays 0 and index 1 holds 0xF7.
        /// </summary>
        public static byte[] BuildCommand(int length)
        {
            byte[] buffer = AllocateBuffer(length);
            buffer[GetReportIdOffset(length)] = TerminatorByte;
            return buffer;
        }

        public static byte[] CreateBuffer(int length) => AllocateBuffer(length);

        /// <summary>
        /// On every failure path status stays default, offset stays -1 and error carries a message.
        /// </summary>
        public static bool TryParseStatus(System.ReadOnlySpan<byte> data, out BatteryStatus3 status, out int offset, out string error)
        {
            status = default;
            offset = -1;
            error = string.Empty;

            foreach (int start in new[] { 0, 1 })
            {
                // Offset 1 is tried only when the first byte is zero, so a frame shifted by one
                // leading zero byte is still found.
                if (start == 1 && data.Length > 0 && data[0] != 0)
                    continue;

                // Example: 00 00 55 01 00 00 02 matches at start 0 with percent 0x55 = 85; if byte
                // 4 is 0x01 and byte 7 is 0x02 instead, start 1 matches and percent comes from
                // byte 3.
                if (data.Length > start + 6 && data[start + 3] == MarkerOne && data[start + 6] == MarkerTwo)
                {
                    int percent = data[start + 2];
                    if (percent < 0 || percent > 100)
                    {
                        error = StringTable.aFc() + percent + StringTable.aFA() + start;
                        return false;
                    }

                    // The charging flag is always false here.
                    status = new BatteryStatus3(percent, false);
                    offset = start;
                    return true;
                }
            }

            // The error shows at most the first eight bytes as space-separated hex.
            int count = System.Math.Min(data.Length, 8);
            string hex = System.BitConverter.ToString(data.Slice(0, count).ToArray()).Replace('-', ' ');
            error = StringTable.aFD() + MarkerOne.ToString(StringTable.aBN()) + StringTable.aFd() + MarkerTwo.ToString(StringTable.aBN()) + StringTable.aFE() + hex;
            return false;
        }

        private static byte[] AllocateBuffer(int length)
        {
            int reportIdOffset = GetReportIdOffset(length);
            int size = System.Math.Max(length, MinimumLength + reportIdOffset);
            byte[] buffer = new byte[size];
            buffer[0] = LeadingByte;
            return buffer;
        }

        private static int GetReportIdOffset(int length) => length > MinimumLength ? 1 : 0;
    }

    internal readonly record struct BatteryStatus3(int Percent, bool IsCharging);
}
