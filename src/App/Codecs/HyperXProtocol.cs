using System;
using Localization;

namespace App.Codecs;

// Protocol rules: vendor/product id check, query report shape, and reply decoding.
internal static class HyperXProtocol
{
    // USB vendor id of the receiver.
    public const ushort VendorId = 0x03F0;
    // Product id of the HyperX Alpha 2 receiver.
    public const ushort ProductId = 0x08BE;
    public const string PluginId = "hyperx-2.4g-plugin";
    public const string DeviceName = "HyperX Alpha 2";
    // Hardware key: vendor id, product id and model tag.
    public const string PhysicalKey = "03F0:08BE:alpha2";
    public const string ModelKey = "hyperx-alpha2";
    // Report length with the leading Report ID byte omitted.
    public const int ReportLength = 64;
    public const int ProtocolMarker = 2;
    public const int ReadTimeoutMs = 3000;

    public static bool IsHyperXId(int vendorId, int productId) => vendorId == VendorId && productId == ProductId;

    public static bool IsHyperXName(string name) =>
        name is not null && (name.Contains(StringTable.BbW(), StringComparison.OrdinalIgnoreCase) ||
                             name.Contains(StringTable.Bbw(), StringComparison.OrdinalIgnoreCase));

    // Checks a frame's first byte and length: without a leading Report ID the first byte is the
    // request (0x50) or reply (0x51) code, with one it is a zero Report ID.
    public static bool IsFrameHeader(bool usesIds, int firstByte, int length, bool isRequest) =>
        firstByte == (usesIds ? (isRequest ? 0x50 : 0x51) : 0x00)
        && length == (usesIds ? 64 : 65);

    // Builds the battery query 0x50 0x02, placed after a leading Report ID byte when one is carried.
    public static byte[] BuildQueryReport(bool usesIds)
    {
        // With usesIds the buffer is 64 bytes with no prefix; otherwise it is 65 and byte 0 stays
        // zero as the Report ID.
        byte[] report = new byte[usesIds ? 64 : 65];
        int offset = usesIds ? 0 : 1;
        report[offset] = 0x50;
        report[offset + 1] = 0x02;
        return report;
    }

    // Recognises a battery reply 0x51 0x02, after a zero Report ID byte when one is carried.
    public static bool IsBatteryReport(ReadOnlySpan<byte> report, bool usesIds)
    {
        int offset = usesIds ? 0 : 1;
        // The length check comes first so the indexing below never runs past a short buffer.
        return report.Length >= offset + 2 && (usesIds || report[0] == 0x00) && report[offset] == 0x51 && report[offset + 1] == 0x02;
    }

    public static bool TryParseReport(ReadOnlySpan<byte> report, bool usesIds, out BatteryReading2? sample, out int offset, out string error)
    {
        sample = null;
        offset = usesIds ? 0 : 1;
        // The length must be exact: 64 with usesIds, 65 without, since offset is 0 or 1.
        if (report.Length != 64 + offset || !IsBatteryReport(report, usesIds))
        {
            error = StringTable.BbX();
            return false;
        }

        // Read from a byte, so the value is 0 to 255 and only the upper bound needs checking.
        int percent = report[offset + 2];

        if (percent > 100)
        {
            error = StringTable.Bbx();
            return false;
        }

        // Charging status byte: 0x00 not charging, 0x01 charging, anything else unknown.
        bool? charging = report[offset + 3] switch { 0x00 => false, 0x01 => true, _ => null };
        sample = new BatteryReading2(percent, charging);
        // The error string is set on success too and records whether the charging state was known.
        error = charging is null ? StringTable.BbY() : StringTable.Bby();
        return true;
    }
}
