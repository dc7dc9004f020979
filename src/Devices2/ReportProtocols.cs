/*
 * Describes four HID report layouts used to query battery state, builds outgoing reports for them
 * and parses the replies. GetReportsForDevice picks an ordered list of descriptors from the
 * protocol kind and product id, so a caller can try each in turn. The Build methods size and fill
 * a report from one descriptor, and TryParseBatteryResponse checks a reply against that same
 * descriptor. The descriptors are immutable static values shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using HidSharp;

namespace Devices2;

internal static class ReportProtocols
{
    public const int ProductIdLegacyA = 9741;
    public const ushort ProductIdA = 0x42;
    public const ushort ProductIdB = 0x1131;
    public const ushort ProductIdC = 0x1074;
    public const ushort ProductIdD = 0x24f;
    public const ushort ReportIdHeaderAlt = 0x32;
    public const ushort ProductIdE = 0x24f;
    public const int DefaultReportLength = 0x40;
    public const int ReportLengthMinimum = 0x11;
    public const int OffsetAlternate = 0x1;
    public const int ShortTimeout = 0xfa;
    public const int LongTimeout = 0xbb8;
    public const int ReportIdHeaderBase = 0x32;
    public const int FieldLengthA = 6;
    public const int FieldLengthB = 7;
    public const int FieldLengthC = 8;
    public const byte StatusNone = 0;
    public const byte StatusOne = 1;

    public static ReadOnlySpan<byte> QueryPrefix => [0x10, 0x04, 0x07, 0x80];
    public static ReadOnlySpan<byte> ResponseHeader => [0x12, 0x04, 0x07, 0x80];
    public static ReadOnlySpan<byte> A950ResponseHeader => [0x09, 0x04];

    /// <summary>
    /// These properties read the static fields at call time, so it does not matter that the fields
    /// are declared further down the class.
    /// </summary>
    public static ReportDescriptor2 LegacyReport00 => legacyReport00;
    public static ReportDescriptor2 Report0A => report0A;
    public static ReportDescriptor2 A950Report08 => a950Report08;
    public static ReportDescriptor2 A98ProReport00 => a98ProReport00;

    /// <summary>
    /// Kind a puts Report0A ahead of LegacyReport00; otherwise the legacy layout comes first. A
    /// product accepted by IsKnownProduct gets A98ProReport00 prepended. Otherwise kind B or
    /// product 0x1074 (the value of ProductIdC) gets A950Report08 prepended. Example: kind null
    /// with product 0x1074 gives A950Report08, LegacyReport00, Report0A.
    /// </summary>
    public static ReportDescriptor2[] GetReportsForDevice(ProtocolKind? kind, ushort productId)
    {
        ReportDescriptor2[] reports = kind is ProtocolKind.a
            ? [Report0A, LegacyReport00]
            : [LegacyReport00, Report0A];

        if (IsKnownProduct(productId))
        {
            return [A98ProReport00, .. reports];
        }

        if (kind is not ProtocolKind.B && productId is not 0x1074)
        {
            return reports;
        }

        return [A950Report08, .. reports];
    }

    public static byte[] BuildOutputReport(ReportDescriptor2 descriptor, int length)
    {
        // Kind B ignores QueryPrefix: bytes 0, 1 and 16 are set and every other byte stays zero.
        if (descriptor.Kind == ProtocolKind.B)
        {
            // The floor of 17 keeps index 16 in range when the caller asks for a shorter report.
            int paddedLength = Math.Max(17, length);
            byte[] paddedReport = new byte[paddedLength];
            paddedReport[0] = descriptor.ReportId;
            paddedReport[1] = 0x4;
            paddedReport[16] = 0x49;
            return paddedReport;
        }

        // Byte 0 is always reserved for the report id, so the array is at least QueryLength + 1
        // long and the prefix starts at index 1.
        int reportLength = Math.Max(descriptor.QueryLength + 1, length);
        byte[] report = new byte[reportLength];
        report[0] = descriptor.ReportId;
        descriptor.QueryPrefix.AsSpan().CopyTo(report.AsSpan(1));
        return report;
    }

    /// <summary>
    /// The report-id byte is added only when the requested length exceeds QueryLength. With
    /// QueryLength 64, length 65 gives 65 bytes with the id at 0 and the prefix from 1. A length of
    /// 64 or less gives 64 bytes with the prefix at 0 and no id.
    /// </summary>
    public static byte[] BuildQueryReport(ReportDescriptor2 descriptor, int length)
    {
        int idLength = length > descriptor.QueryLength ? 1 : 0;
        int reportLength = Math.Max(descriptor.QueryLength + idLength, length);
        byte[] report = new byte[reportLength];
        if (idLength > 0)
        {
            report[0] = descriptor.ReportId;
        }

        descriptor.QueryPrefix.AsSpan().CopyTo(report.AsSpan(idLength));
        return report;
    }

    /// <summary>
    /// This is sized like the non-B path of BuildOutputReport, but only the report id is written.
    /// </summary>
    public static byte[] BuildPaddedReport(ReportDescriptor2 descriptor, int length)
    {
        int reportLength = Math.Max(descriptor.QueryLength + 1, length);
        byte[] report = new byte[reportLength];
        report[0] = descriptor.ReportId;
        return report;
    }

    /// <summary>
    /// Only the low 16 bits of productId are compared, against 0x24f and 0x32.
    /// </summary>
    public static bool IsKnownProduct(int productId)
    {
        ushort product = (ushort)productId;
        return product == 0x24f || product == ReportIdHeaderBase;
    }

    /// <summary>
    /// Each allowed start offset is tried, and the first offset whose bytes match ResponseHeader
    /// decides the result. A match with a bad charging or battery byte fails at once without trying
    /// the next offset. Example with LegacyReport00: data 12 04 07 80 xx xx 01 55 yields 85
    /// percent, charging, offset 0.
    /// </summary>
    public static bool TryParseBatteryResponse(byte[] data, ReportDescriptor2 descriptor, out BatteryReading reading, out int offset, out string error)
    {
        reading = default;
        offset = -1;
        error = string.Empty;
        // Offset 1 covers replies that keep a leading report-id byte in front of the header.
        int[] offsets = descriptor.AcceptsReportIdOffset ? [0, 1] : [0];

        foreach (int start in offsets)
        {
            // BatteryIndex and ChargingIndex are bounds-checked here. The header reads assume those
            // indices stay below them, which holds for all four descriptors.
            if (data.Length <= start + Math.Max(descriptor.BatteryIndex, descriptor.ChargingIndex))
            {
                continue;
            }

            // A shifted reply counts only if its first byte is this descriptor's report id.
            if (start is 1 && data[0] != descriptor.ReportId)
            {
                continue;
            }

            bool headerMatches = true;
            for (int index = 0; index < descriptor.ResponseHeader.Length; index++)
            {
                if (data[start + index] == descriptor.ResponseHeader[index]) continue;
                headerMatches = false;
                break;
            }

            if (!headerMatches)
            {
                continue;
            }

            byte charging = data[start + descriptor.ChargingIndex];
            // Any value other than 0 or 1 is treated as a malformed reply rather than as charging.
            if (charging is not 0x0 and not 0x1)
            {
                error = StringTable.aGG() + charging.ToString(StringTable.aBN()) + StringTable.aFA() + start;
                return false;
            }

            int percent = data[start + descriptor.BatteryIndex];
            // The uint cast also rejects negatives; since percent comes from a byte, only 101 to
            // 255 fail here.
            if ((uint)percent > 100u)
            {
                error = StringTable.aFc() + percent + StringTable.aFA() + start;
                return false;
            }

            reading = new BatteryReading(percent, charging == 1);
            offset = start;
            return true;
        }

        // This point is reached when no offset had enough bytes, the right report id and the
        // header. The message names the descriptor, the expected header, including its shifted
        // form when offset 1 is allowed, and the leading data bytes.
        string expectation = !descriptor.AcceptsReportIdOffset
            ? FormatBytes(descriptor.ResponseHeader) + StringTable.BJk()
            : FormatBytes(descriptor.ResponseHeader) + StringTable.BJL() + descriptor.ReportId.ToString(StringTable.aBN()) + StringTable.StringAt610() + FormatBytes(descriptor.ResponseHeader) + StringTable.BJl();
        string expected = expectation;
        // Example: the legacy layouts show at most 8 bytes, since BatteryIndex 7 + 1 exceeds the
        // 4-byte header.
        int shownLength = Math.Max(descriptor.ResponseHeader.Length, descriptor.BatteryIndex + 1);
        string dataText = FormatBytes(data.AsSpan(0, Math.Min(data.Length, shownLength)).ToArray());
        error = StringTable.BJM() + descriptor.Name + StringTable.BJm() + expected + StringTable.apR() + dataText;
        return false;
    }

    /// <summary>
    /// BitConverter yields text such as 12-04-07-80, and the dashes become spaces.
    /// </summary>
    private static string FormatBytes(byte[] bytes) => BitConverter.ToString(bytes).Replace('-', ' ');

    /// <summary>
    /// The arguments follow ReportDescriptor2's order: kind, name, report id, query length, minimum
    /// response length, battery index, charging index, prefix, header.
    /// </summary>
    private static readonly ReportDescriptor2 legacyReport00 = new(
        ProtocolKind.A,
        StringTable.BJN(),
        0,
        64,
        8,
        7,
        6,
        [0x10, 0x04, 0x07, 0x80],
        [0x12, 0x04, 0x07, 0x80],
        SupportsFeatureGet: true,
        SupportsFeatureSetRead: true,
        SupportsOutputWrite: true,
        AcceptsReportIdOffset: true);

    private static readonly ReportDescriptor2 report0A = new(
        ProtocolKind.a,
        StringTable.BJn(),
        10,
        64,
        8,
        7,
        6,
        [0x10, 0x04, 0x07, 0x80],
        [0x12, 0x04, 0x07, 0x80],
        SupportsFeatureGet: true,
        SupportsFeatureSetRead: true,
        SupportsOutputWrite: true,
        AcceptsReportIdOffset: true);

    /// <summary>
    /// Unlike the others, battery is at index 6 and charging at 7, and the query length equals the
    /// 17-byte floor in BuildOutputReport.
    /// </summary>
    private static readonly ReportDescriptor2 a950Report08 = new(
        ProtocolKind.B,
        StringTable.BJO(),
        8,
        17,
        8,
        6,
        7,
        [0x08, 0x04],
        [0x09, 0x04],
        SupportsFeatureGet: false,
        SupportsFeatureSetRead: false,
        SupportsOutputWrite: false,
        AcceptsReportIdOffset: false);

    /// <summary>
    /// Prefix and header are the same two bytes, so a reply is matched by the bytes that were sent.
    /// </summary>
    private static readonly ReportDescriptor2 a98ProReport00 = new(
        ProtocolKind.b,
        StringTable.BJo(),
        0,
        64,
        5,
        4,
        3,
        [0x04, 0xf6],
        [0x04, 0xf6],
        SupportsFeatureGet: true,
        SupportsFeatureSetRead: false,
        SupportsOutputWrite: false,
        AcceptsReportIdOffset: true);

    /// <summary>
    /// BatteryIndex and ChargingIndex count from the start offset chosen in
    /// TryParseBatteryResponse, not from byte 0 of the buffer.
    /// </summary>
    internal readonly record struct ReportDescriptor2(
        ProtocolKind Kind,
        string Name,
        byte ReportId,
        int QueryLength,
        int MinimumResponseLength,
        int BatteryIndex,
        int ChargingIndex,
        byte[] QueryPrefix,
        byte[] ResponseHeader,
        bool SupportsFeatureGet,
        bool SupportsFeatureSetRead,
        bool SupportsOutputWrite,
        bool AcceptsReportIdOffset);

    internal readonly record struct BatteryReading(int Percent, bool IsCharging);
}
