/*
 * Identifies this keyboard and checks whether a HID interface uses its 257-byte report frames. The
 * interface can pass in two ways: IsSupportedDescriptor checks a parsed descriptor, and
 * IsSupportedStream checks a raw layout read. Both require exactly one input report and one output
 * report of 0x101 bytes carrying 0x800 bits. BuildStatusRequest writes an outgoing frame, and
 * TryParseReport validates a reply frame into a BatteryReport2.
 */
namespace DeviceProtocol
{
    using HidSharp.Reports;
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Linq;
    using UsbCapture;

    internal static class WobProtocolHelpers
    {
        public const string PluginId = "wob-keyboard-plugin";
        public const string DeviceName = "Rainy75 V2";
        public const string ModelKey = "wob-rainy75-v2";
        public const ushort VendorId = 0x36B0;
        public const ushort ProductIdPrimary = 0x3071;
        public const ushort ProductIdSecondary = 0x3075;
        public const byte CommandStatus = 0x65;
        public const byte CommandCharge = 0xBB;
        public const int ReportLength = 0x101;
        internal const uint VendorUsage = 0xFF600061;
        /// <summary>
        /// 2048 bits is 256 data bytes; adding the leading report-ID byte gives ReportLength (257).
        /// </summary>
        private const int ReportBits = 0x800;

        public static bool IsSupportedProduct(int vendorId, int productId) => vendorId == VendorId && (productId == ProductIdPrimary || productId == ProductIdSecondary);

        public static bool IsSupportedDescriptor(ReportDescriptor descriptor)
        {
            if (descriptor.ReportsUseID)
            {
                return false;
            }

            // Exactly one item may carry the vendor usage; zero or several matching items fail the
            // check.
            DeviceItem[] items = [.. descriptor.DeviceItems.Where(
                item => item.Usages.GetAllValues().Contains(VendorUsage))];
            return items.Length == 1 && IsSingleFullReport(items[0].InputReports) &&
                IsSingleFullReport(items[0].OutputReports);
        }

        internal static bool IsSupportedStream(HidReportReader.ReportLayout layout) =>
            layout.InputBufferLength == ReportLength &&
            layout.OutputBufferLength == ReportLength &&
            layout.InputBits.Count == 1 &&
            layout.InputBits.GetValueOrDefault((byte)0) == ReportBits &&
            layout.OutputBits.Count == 1 &&
            layout.OutputBits.GetValueOrDefault((byte)0) == ReportBits;

        private static bool IsSingleFullReport(IEnumerable<Report> reports)
        {
            using IEnumerator<Report> enumerator = reports.GetEnumerator();
            // True only for a sequence of exactly one report with ID 0 and length 257, whose data
            // items add up to 2048 bits.
            return enumerator.MoveNext() && enumerator.Current is { ReportID: 0, Length: ReportLength } report && !enumerator.MoveNext() &&
                report.DataItems.Sum(item => item.TotalBits) == ReportBits;
        }

        public static byte[] BuildStatusRequest(byte command)
        {
            // Byte 0 stays 0 as the report ID, and length 4 puts the trailing 0xED at request[4].
            // This matches the offsets TryParseReport reads back.
            var request = new byte[ReportLength];
            request[1] = 0xBE;
            request[2] = command;
            request[3] = 4;
            request[4] = 0xED;
            return request;
        }

        public static BatteryReport2? TryParseReport(ReadOnlySpan<byte> report)
        {
            if (report.Length != ReportLength || report[0] != 0 || report[1] != 0xBE)
            {
                return null;
            }

            // After the report-ID byte is dropped, payload[1] is the command, payload[2] the frame
            // length and payload[3] the value. The trailing 0xED must sit at payload[length - 1].
            ReadOnlySpan<byte> payload = report[1..];
            byte command = payload[1];
            int length = payload[2];

            // A charge reply with length 0 and only zeros from payload[6] onward is read as a
            // 6-byte frame, so 0xED is then expected at payload[5].
            if (command == CommandCharge && length == 0 &&
                payload[6..].IndexOfAnyExcept((byte)0) < 0)
            {
                length = 6;
            }

            if (length < 4 || payload[length - 1] != 0xED)
            {
                return null;
            }

            switch (command)
            {
                // Status replies accept only 0 or 1. Charge replies accept 0..100, plus a
                // charge-state byte taken from payload[4].
                case CommandStatus when length == 5 && payload[3] <= 1:
                    return new BatteryReport2(command, payload[3]);
                case CommandCharge when (length == 6 || length == 10) && payload[3] <= 100:
                    return new BatteryReport2(command, payload[3], payload[4]);
                default:
                    return null;
            }
        }
    }
}
