/*
 * Builds query frames for, and parses reply frames reporting, the PD200W's battery level and
 * charging state. A caller picks payload layouts from GetCandidates and builds a zero-padded query
 * with the matching prefix placed at that layout's offset. It then hands the reply to
 * TryParseBattery or TryParseCharging. These check for the reply header at offset 0 and then
 * offset 1, which are the offsets of the two payload descriptors. They report the offset that
 * matched, alongside the decoded value or an error text.
 */
namespace DeviceProtocol3;

internal static class Pd200wProtocol
{
    public const int VendorId = 0x352F;
    public const ushort ProductId = 0x040E;
    public const string ProductName = "Maono PD200W";
    public const string ReceiverName = "Maono 2.4G Device";
    public const int ReportLength = 64;
    public const int BatteryOffset = 7;
    public const int LargeReportLength = 8;
    public const int PollIntervalMs = 250;
    public const int ResponseTimeoutMs = 3000;
    public const int FrameDumpCapacity = 50;
    public const byte StateIdle = 0x00;
    public const byte StateCharging = 0x01;

    /// <summary>
    /// ReadOnlySpan properties over constant byte data, so each access reads the same data without
    /// allocating a new array.
    /// </summary>
    public static ReadOnlySpan<byte> BatteryQueryPrefix => [0xC4, 0x09, 0x00, 0x00, 0x04, 0x42, 0x00, 0xED, 0xFE];
    public static ReadOnlySpan<byte> ChargingQueryPrefix => [0xC4, 0x09, 0x00, 0x00, 0x04, 0x49, 0x00, 0xE6, 0xFE];
    public static ReadOnlySpan<byte> BatteryResponseHeader => [0xC4, 0x0B, 0x00, 0x00, 0x04, 0x42, 0x00];
    public static ReadOnlySpan<byte> ChargingResponseHeader => [0xC4, 0x0B, 0x00, 0x00, 0x04, 0x49, 0x00];

    public static PayloadDescriptor PayloadOffset0 => payloadOffset0;

    public static PayloadDescriptor ReportId00PayloadOffset1 => reportId00PayloadOffset1;

    public static bool IsTargetProduct(int productId) => productId == ProductId;

    public static string? GetDeviceName(int productId)
        => IsTargetProduct(productId) ? ProductName : null;

    /// <summary>
    /// Reports of at most 64 bytes try only offset 0, while longer ones try both layouts with the
    /// preferred kind first; e.g. length 65 with ReportId00PayloadOffset1 preferred yields [offset
    /// 1, offset 0], and a null preference yields [offset 0, offset 1].
    /// </summary>
    public static PayloadDescriptor[] GetCandidates(int reportLength, PayloadKind? preferredKind)
    {
        if (reportLength <= ReportLength)
        {
            return new[] { PayloadOffset0 };
        }

        return preferredKind == PayloadKind.ReportId00PayloadOffset1
            ? new[] { ReportId00PayloadOffset1, PayloadOffset0 }
            : new[] { PayloadOffset0, ReportId00PayloadOffset1 };
    }

    public static byte[] BuildBatteryQuery(PayloadDescriptor candidate, int reportLength)
        => Build(BatteryQueryPrefix, candidate, reportLength);

    public static byte[] BuildChargingQuery(PayloadDescriptor candidate, int reportLength)
        => Build(ChargingQueryPrefix, candidate, reportLength);

    public static bool TryParseBattery(
        ReadOnlySpan<byte> report,
        out BatteryLevel info,
        out int matchedPayloadOffset,
        out string error)
    {
        info = default;
        matchedPayloadOffset = -1;
        error = string.Empty;

        // The first offset whose header matches decides the result; a header mismatch at offset 0
        // falls through to offset 1.
        foreach (var offset in new[] { 0, 1 })
        {
            // The value byte sits at offset + 7, just past the 7-byte header, so this check
            // guarantees it exists; e.g. offset 1 needs at least 9 bytes.
            if (report.Length <= offset + BatteryOffset ||
                !StartsWith(report, offset, BatteryResponseHeader))
            {
                continue;
            }

            int percent = report[offset + BatteryOffset];
            // A byte is never negative, so only values above 100 fail, and failing returns at once
            // without trying the other offset.
            if (percent is < 0 or > 100)
            {
                error = $"Battery value {percent} is outside 0-100 at payload offset {offset}";
                return false;
            }

            info = new BatteryLevel(percent);
            matchedPayloadOffset = offset;
            return true;
        }

        // Reached only when neither offset matched; the error shows the expected header and up to
        // the report's first 11 bytes.
        error = FormatHex(report, BatteryResponseHeader, "Battery response");
        return false;
    }

    public static bool TryParseCharging(
        ReadOnlySpan<byte> report,
        out ChargingStatus info,
        out int matchedPayloadOffset,
        out string error)
    {
        info = default;
        matchedPayloadOffset = -1;
        error = string.Empty;

        foreach (var offset in new[] { 0, 1 })
        {
            // Charging replies reuse BatteryOffset (7) as the position of their state byte.
            if (report.Length <= offset + BatteryOffset ||
                !StartsWith(report, offset, ChargingResponseHeader))
            {
                continue;
            }

            var state = report[offset + BatteryOffset];
            // Only 0x00 and 0x01 are accepted; any other byte fails immediately without trying
            // offset 1.
            if (state is not (StateIdle or StateCharging))
            {
                error = $"Charging state 0x{state:X2} is not documented at payload offset {offset}";
                return false;
            }

            info = new ChargingStatus(state == StateCharging, state);
            matchedPayloadOffset = offset;
            return true;
        }

        error = FormatHex(report, ChargingResponseHeader, "Charging response");
        return false;
    }

    private static byte[] Build(ReadOnlySpan<byte> prefix, PayloadDescriptor candidate, int length)
    {
        // E.g. offset 1 with requested length 8 gives 65 bytes, and offset 0 with length 100 gives
        // 100; bytes outside the prefix stay zero, so the offset-1 layout starts with a 0x00 byte.
        var reportLength = Math.Max(ReportLength + candidate.PayloadOffset, length);
        var report = new byte[reportLength];
        prefix.CopyTo(report.AsSpan(candidate.PayloadOffset));
        return report;
    }

    private static bool StartsWith(ReadOnlySpan<byte> report, int offset, ReadOnlySpan<byte> prefix)
    {
        // Guards the Slice below, which would throw on a short report.
        if (report.Length < offset + prefix.Length)
        {
            return false;
        }

        return report.Slice(offset, prefix.Length).SequenceEqual(prefix);
    }

    private static string FormatHex(ReadOnlySpan<byte> report, ReadOnlySpan<byte> prefix, string frameName)
    {
        // Shows the header's length plus four bytes, or the whole report if it is shorter.
        var length = Math.Min(report.Length, prefix.Length + 4);
        var actual = FormatHex(report[..length]);
        return $"{frameName} did not match {FormatHex(prefix)} in {actual}";
    }

    private static string FormatHex(ReadOnlySpan<byte> bytes)
        => BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');

    private static readonly PayloadDescriptor payloadOffset0 = new(
        PayloadKind.PayloadOffset0,
        "PayloadOffset 0",
        0);

    private static readonly PayloadDescriptor reportId00PayloadOffset1 = new(
        PayloadKind.ReportId00PayloadOffset1,
        "ReportId 0x00 + PayloadOffset 1",
        1);
}

/// <summary>
/// PayloadOffset is where Build writes the query prefix, and it matches the offset the parsers
/// report on success.
/// </summary>
internal readonly record struct PayloadDescriptor(
    PayloadKind Kind,
    string Name,
    int PayloadOffset);

internal readonly record struct BatteryLevel(int Percent);

internal readonly record struct ChargingStatus(bool IsCharging, byte State);
