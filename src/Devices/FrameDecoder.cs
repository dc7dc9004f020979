/*
 * Defines the fixed frame format used to probe one keyboard model: 32-byte reports, with an extra
 * leading 0x00 when the device uses no report IDs. BuildRequest makes the outgoing request.
 * HasValidHeader and TryExtractPayload check incoming reports, and TryParseSample reads battery
 * percent and charging state from them. IsValidFrame checks descriptor entries against the same
 * format before a device is opened.
 */
using Localization;

namespace Devices;

internal static class FrameDecoder
{
    public const string ProductName = "GANSS GS3104T-Pro";

    public const string ShortName = "GS3104T-PRO 2.4G";

    public const string ProductSlug = "ganss-gs3104t-pro";

    public const string DeviceKey = "ganss:gs3104t-pro:vid=05AC:pid=024F";

    /// <summary>
    /// Length without the optional ID prefix.
    /// </summary>
    public const int ReportLength = 32;

    /// <summary>
    /// One budget shared by every candidate in a probe.
    /// </summary>
    public const int SearchTimeoutMs = 3_000;

    public static bool IsTargetName(string? name) =>
        string.Equals(name?.Trim(), StringTable.CachedText5735(), StringComparison.OrdinalIgnoreCase);

    // With report IDs the output report is 0xAA and the input report 0x55; without them the ID is 0 and the report one byte longer.
    public static bool IsValidFrame(bool reportsUseId, int reportId, int length, bool output)
    {
        // With report IDs, the input report needs ID 0x55 and length 32. Without them, it needs ID
        // 0 and length 33.
        var expectedLength = ReportLength + (reportsUseId ? 0 : 1);
        if (length != expectedLength)
        {
            return false;
        }
        return reportId == (reportsUseId ? (output ? 0xAA : 0x55) : 0);
    }

    public static byte[] BuildRequest(bool prependId)
    {
        // Unset bytes stay zero. With the prefix the request is 33 bytes: 00 AA 10 18 followed by
        // zeros.
        var request = new byte[ReportLength + (prependId ? 1 : 0)];
        var offset = prependId ? 1 : 0;
        request[offset] = 0xAA;
        request[offset + 1] = 0x10;
        request[offset + 2] = 0x18;
        return request;
    }

    public static bool HasValidHeader(ReadOnlySpan<byte> report, bool prependId)
    {
        var offset = prependId ? 1 : 0;
        // The prefix byte must be 0. The marker must be 0x55, not the request's 0xAA, followed by
        // the same 10 18 bytes.
        return report.Length >= offset + 3 && (!prependId || report[0] == 0) && report[offset] == 0x55 && report[offset + 1] == 0x10 && report[offset + 2] == 0x18;
    }

    // Battery percent at payload index 25 and the charging class byte at 26, after the optional 0x00 ID prefix.
    public static bool TryParseSample(ReadOnlySpan<byte> report, bool prependId, out int percent, out bool? charging, out byte rawState)
    {
        // These are the failure values that callers see when parsing fails.
        percent = -1;
        charging = null;
        rawState = 0;

        // Payload bytes 5 and 6 must be zero, and bytes 12–15 must equal EmbeddedIdentity.
        if (!TryExtractPayload(report, prependId, out var data) || data[5] != 0 || data[6] != 0 || !System.MemoryExtensions.SequenceEqual(data.Slice(12, 4), EmbeddedIdentity))
        {
            return false;
        }

        percent = data[25];
        rawState = data[26];
        charging = ParseChargingState(rawState);
        return true;
    }

    internal static bool TryExtractPayload(ReadOnlySpan<byte> report, bool prependId, out ReadOnlySpan<byte> data)
    {
        var dataOffset = prependId ? 1 : 0;
        data = default;
        // The length must be exact, so a shorter or padded report is rejected.
        if (report.Length != ReportLength + dataOffset || !HasValidHeader(report, prependId))
        {
            return false;
        }
        data = report.Slice(dataOffset, report.Length - dataOffset);
        // A percent above 100 rejects the frame.
        return data[3] == 0 && data[4] == 0 && data[25] <= 100;
    }

    // Explicit class bytes 0/2 only; anything else stays null (unknown).
    internal static bool? ParseChargingState(byte rawState) => rawState switch
    {
        0x00 => false,
        0x02 => true,
        _ => null,
    };

    private static ReadOnlySpan<byte> EmbeddedIdentity => [0xAC, 0x05, 0x4F, 0x02];
}
