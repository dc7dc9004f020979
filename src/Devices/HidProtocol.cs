/*
 * Implements a fixed request/response exchange over HID reports that carry no report ID.
 * TryCreateLayout checks a device's capabilities and settles whether its reports hold 32 or 64
 * data bytes. BuildOutputReport builds the request for that layout. TryParseInputReport validates
 * a received report against the same layout and extracts a battery percentage, a state byte and
 * two 16-bit identifiers. The layout is what links the three steps.
 */
using System;
using System.Linq;

namespace Devices
{
    internal static class HidProtocol
    {
        /// <summary>
        /// These offsets index the data bytes after the leading report ID byte, so StatusOffset 25
        /// is index 26 of the raw report.
        /// </summary>
        public const int StatusOffset = 25;
        public const int FlagOffset = 26;
        public const int ManufacturerOffset = 20;
        public const int ProductOffset = 22;
        public const int TimeoutMs = 3000;
        public const int DelayMs = 500;
        public const int PollIntervalMs = 250;

        private static readonly int[] VendorUsagePages =
        [
            65384,
            65408,
            65376,
            65280,
            65281,
            65307,
        ];

        public static bool TryCreateLayout(DeviceCapabilities capabilities, out ReportLayout layout)
        {
            // Assigned first so the out value is set on every path. The default layout has
            // DataLength 0, and reading its ResponseCommand throws.
            layout = default;

            // Devices whose reports use an ID, or that list none of the usage pages above, are
            // rejected before any length is checked.
            if (capabilities.ReportsUseId
                || !capabilities.UsagePages.Any(VendorUsagePages.Contains))
            {
                return false;
            }

            // Tries 32 data bytes first, then 64, with one extra byte for the report ID. For
            // example, maximum lengths of 65 with 65 in both lists fail the 33 check and yield
            // DataLength 64.
            foreach (int dataLength in new[] { 32, 64 })
            {
                int reportLength = dataLength + 1;

                if (capabilities.MaximumInputLength == reportLength
                    && capabilities.MaximumOutputLength == reportLength
                    && capabilities.InputReportLengths.Contains(reportLength)
                    && capabilities.OutputReportLengths.Contains(reportLength))
                {
                    layout = new(dataLength);
                    return true;
                }
            }

            return false;
        }

        public static byte[] BuildOutputReport(ReportLayout layout)
        {
            byte[] data = new byte[layout.DataLength];
            // Byte 2 is 24 for a 32-byte layout and 48 for a 64-byte one. All other data bytes
            // stay zero, except byte 6 in the 64-byte case.
            data[0] = 0xAA;
            data[1] = 0x10;
            data[2] = layout.ResponseCommand;

            if (layout.DataLength == 64)
            {
                data[6] = 1;
            }

            byte[] report = new byte[layout.ApiReportLength];
            // Byte 0 of the report stays 0 as the report ID, and the data fills bytes 1 onward.
            data.CopyTo(report, 1);

            return report;
        }

        public static bool TryParseInputReport(ReadOnlySpan<byte> report, ReportLayout layout, out int percent, out byte rawState, out int? manufacturer, out int? product, out string error)
        {
            percent = -1;
            rawState = 0;
            manufacturer = default;
            product = default;
            error = string.Empty;

            if (report.Length != layout.ApiReportLength)
            {
                error = $"Expected a {layout.ApiReportLength} byte report ID 0 report, received {report.Length}";
                return false;
            }

            if (report[0] != 0)
            {
                error = $"Expected report ID 0, received 0x{report[0]:x2}";
                return false;
            }

            ReadOnlySpan<byte> data = report[1..];

            // A valid reply's data starts with 0x55, 0x10 and then the layout's command byte,
            // followed by two zero bytes.
            if (data[0] != 0x55 || data[1] != 0x10 || data[2] != layout.ResponseCommand)
            {
                error = $"Expected an AA 10 {layout.ResponseCommand:x2} response, received {data[0]:x2} {data[1]:x2} {data[2]:x2}";
                return false;
            }

            if (data[3] != 0 || data[4] != 0)
            {
                error = $"Expected a known-empty status prefix, received {data[3]:x2} {data[4]:x2}";
                return false;
            }

            byte rawPercent = data[StatusOffset];

            // Anything above 100 fails, so a successful parse yields 0 to 100, while percent stays
            // -1 on every failure path.
            if (rawPercent > 100)
            {
                error = $"The controller reported an invalid battery percentage: {rawPercent}";
                return false;
            }

            percent = rawPercent;
            rawState = data[FlagOffset];
            // Little-endian pairs: data[20] = 0x34 and data[21] = 0x12 give 0x1234. The shift
            // binds tighter than |, so each high byte is shifted before combining.
            manufacturer = data[ManufacturerOffset] | data[21] << 8;
            product = data[ProductOffset] | data[23] << 8;

            return true;
        }

        /// <summary>
        /// Maps 0 to false, 1 to true, and any other byte to null.
        /// </summary>
        public static bool? ParseBoolState(byte value)
        {
            return value switch
            {
                0 => false,
                1 => true,
                _ => null,
            };
        }
    }
}
