/*
 * Holds the HS98T report format: a path test, a fixed 8-byte query starting 0xB5 0x01, and a
 * parser that turns an 8-byte reply into a battery percentage or a localized error.
 */
using Localization;

namespace Devices;

internal static class Hs98tDevice
{
    public const string DevicePathKey = "ganss-hs98t-pro";
    public const string DisplayName = "GANSS HS98T Pro";
    public const int VendorMarker = 65461;
    public const uint VendorUsage = unchecked((uint)0xFFB5_0001);
    public const byte ReportMarker = 0xB5;
    public const int ReportSize = 8;
    public const int PayloadIndex = 3;

    public static bool IsHs98tDevicePath(string path)
    {
        // Matches when either path token appears anywhere in the path or when the path ends with
        // the suffix, all ignoring case.
        return path.Contains(StringTable.Hs98tPathToken(), StringComparison.OrdinalIgnoreCase)
            || path.Contains(StringTable.Hs98tPathTokenAlt(), StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(StringTable.Hs98tPathSuffix(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsValidReport(bool featureEnabled, int reportId, int reportLength)
    {
        return featureEnabled && reportId == ReportMarker && reportLength == ReportSize;
    }

    public static byte[] CreateQueryCommand()
    {
        return new byte[] { ReportMarker, 1, 0, 0, 0, 0, 0, 0 };
    }

    public static bool TryParseResponse(ReadOnlySpan<byte> response, out int percent, out string error)
    {
        percent = -1;
        error = string.Empty;
        // The checks run in order and the first failure sets error, while percent stays -1 on
        // every failure. For example, B5 01 00 4B 00 00 00 00 passes every check and yields 75.
        if (response.Length != ReportSize)
        {
            error = StringTable.UnexpectedLength() + response.Length;
            return false;
        }

        if (response[0] != ReportMarker || response[1] != 1)
        {
            error = StringTable.UnexpectedHeader();
            return false;
        }

        // Bytes from index 2 onward must not all be zero, so a reply of 0 percent passes only when
        // some other byte in that range is nonzero.
        if (response[2..].IndexOfAnyExcept<byte>(0) < 0)
        {
            error = StringTable.EmptyPayload();
            return false;
        }

        if (response[PayloadIndex] > 100)
        {
            error = StringTable.PercentOutOfRange() + response[PayloadIndex].ToString(StringTable.ByteFormat());
            return false;
        }

        percent = response[PayloadIndex];
        return true;
    }

    public static readonly ReportLayout Layout = new(7);
}
