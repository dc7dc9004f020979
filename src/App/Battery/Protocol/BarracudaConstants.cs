/*
 * Holds the fixed identifiers for the Barracuda device and builds and parses its 64-byte reports.
 * Each helper takes rawReport. When it is true, the report is 64 bytes with no prefix. When it is
 * false, a zero byte is prepended, so the report is 65 bytes and every field shifts by one.
 */
namespace App.Battery.Protocol;

internal static class BarracudaConstants
{
    public const ushort VendorId = 5426;

    public const ushort ProductId = 1338;

    public const string DisplayName = "Razer Barracuda Pro";

    public const string ReceiverPluginId = "razer-2.4g-plugin";

    public const string DevicePluginId = "razer-barracuda-pro";

    public const string DeviceRouteKey = "1532:053A/barracuda-pro";

    public const int ReportLength = 64;

    public const int TimeoutMs = 3000;

    public static bool IsBarracuda(int vendorId, int productId)
    {
        return vendorId == VendorId && productId == ProductId;
    }

    public static bool MatchesReport(bool rawReport, int reportId, int length)
    {
        // Raw reports must be 64 bytes with ID 1. Prefixed reports must be 65 bytes with ID 0.
        return length == (rawReport ? ReportLength : ReportLength + 1)
            && reportId == (rawReport ? 1 : 0);
    }

    public static byte[] BuildWakeReport(bool rawReport)
    {
        var offset = rawReport ? 0 : 1;
        // Only the leading bytes are written, and the rest of the report stays zero.
        var report = new byte[ReportLength + offset];

        new byte[] { 0x01, 0x80, 0x08, 0x50, 0x41, 0x08, 0x08, 0x03, 0x21 }.CopyTo(report, offset);

        return report;
    }

    public static byte[] BuildBatteryQuery(bool rawReport)
    {
        var offset = rawReport ? 0 : 1;
        var report = new byte[ReportLength + offset];

        new byte[] { 0x01, 0x80, 0x07, 0x50, 0x41, 0x0E, 0x08, 0x02, 0xE1, 0x01 }.CopyTo(report, offset);

        return report;
    }

    public static bool HasReportHeader(ReadOnlySpan<byte> report, bool rawReport)
    {
        var offset = rawReport ? 0 : 1;

        // In prefixed form byte 0 must also be zero before the six header bytes are compared.
        if (report.Length >= offset + 6 && (rawReport || report[0] == 0x00))
        {
            return report.Slice(offset, 6).SequenceEqual(new byte[] { 0x01, 0x80, 0x0E, 0x50, 0x49, 0x08 });
        }

        return false;
    }

    public static bool TryParseBatteryLevel(ReadOnlySpan<byte> report, bool rawReport, out int batteryLevel)
    {
        batteryLevel = -1;

        var offset = rawReport ? 0 : 1;

        // Exact length and the header are both required before any body byte is read.
        if (report.Length != ReportLength + offset || !HasReportHeader(report, rawReport))
        {
            return false;
        }

        var body = report.Slice(offset);

        // Fixed values are required at body offsets 10 to 15, and offset 14 accepts either of two
        // values. Offset 16 is the level, and values above 100 are rejected. On any failure
        // batteryLevel stays -1. Example: a prefixed report whose body[16] is 0x4B yields 75.
        if (body[10] != 0x00
            || body[11] != 0x04
            || body[12] != 0x00
            || body[13] != 0x21
            || body[14] is not (0x01 or 0x02)
            || body[15] != 0x01
            || body[16] > 100)
        {
            return false;
        }

        batteryLevel = body[16];

        return true;
    }
}
