/*
 * Holds the constants and byte-level rules for the Weikav battery exchange: recognising the device
 * by ids or name, building the request packet and validating replies. Without report ids every
 * buffer carries one extra leading byte, so each method shifts its indices by one in that case.
 */
using Localization;

namespace DeviceProtocol;

internal static class WeikavProtocol
{
    public const int VendorId = 0x0C45;
    public const int ProductId = 0xFEF9;
    public const int ReportLength = 64;
    public const int TimeoutMs = 3_000;
    public const string PluginName = "weikav-2.4g-plugin";
    public const string DeviceName = "WEIKAV NUT75";
    public const string HardwareId = "0C45:FEF9";
    public const string ModelName = "nut75";
    public const int BatteryIndex = 25;

    public static bool IsSupportedDevice(int vendorId, int productId)
        => vendorId == VendorId && productId == ProductId;

    public static bool MatchesDeviceName(string? name)
        => name != null &&
           (name.Contains(StringTable.WeikavNameToken(), StringComparison.OrdinalIgnoreCase) ||
            name.Contains(StringTable.WeikavModelToken(), StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(StringTable.WeikavNameSuffix(), StringComparison.OrdinalIgnoreCase));

    public static bool IsModelName(string? name)
        => string.Equals(name?.Trim(), StringTable.WeikavModelAlias(), StringComparison.OrdinalIgnoreCase) ||
           string.Equals(name?.Trim(), StringTable.WeikavModelAliasAlt(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Without ids a report must start with 0x00 and be 65 bytes; with ids it must be 64 bytes and
    /// start with 0x55 for a reply or 0xAA otherwise.
    /// </summary>
    public static bool IsExpectedReport(bool usesIds, byte firstByte, int length, bool isReply)
    {
        if (!usesIds)
            return firstByte == 0x00 && length == ReportLength + 1;

        return firstByte == (isReply ? 0x55 : 0xAA) && length == ReportLength;
    }

    public static byte[] BuildRequest(bool usesIds)
    {
        // Without ids the packet is 65 bytes and byte 0 stays zero, so the request starts at index
        // 1; all bytes not written below stay zero.
        var packet = new byte[ReportLength + (usesIds ? 0 : 1)];
        var offset = usesIds ? 0 : 1;
        packet[offset] = 0xAA;
        packet[offset + 1] = 0x10;
        packet[offset + 2] = 0x30;
        packet[offset + 6] = 0x01;
        return packet;
    }

    public static bool TryParseReport(ReadOnlySpan<byte> report, bool usesIds, out int battery, out int offset, out string error)
    {
        battery = -1;
        offset = usesIds ? 0 : 1;
        if (report.Length != ReportLength + offset)
        {
            error = "HID 电池响应长度无效。";
            return false;
        }

        if (!IsHandshakeReply(report, usesIds))
        {
            error = "HID 电池响应头无效。";
            return false;
        }

        // From here on, indices are relative to the 64-byte payload that follows the optional
        // leading byte.
        var payload = report.Slice(offset, ReportLength);
        if (payload[20] != 0x11 || payload[21] != 0x00 || payload[22] != 0x1C || payload[23] != 0x00)
        {
            error = "HID 电池响应格式无效。";
            return false;
        }

        if (payload[BatteryIndex] > 100 || payload[26] > 1)
        {
            error = "HID 电池响应值无效。";
            return false;
        }

        // Bytes 25 and 26 form a little-endian value: 80 and 1 give 80 | 256 = 336, while 80 and 0
        // give 80.
        battery = payload[BatteryIndex] | (payload[26] << 8);
        error = string.Empty;
        return true;
    }

    public static bool IsHandshakeReply(ReadOnlySpan<byte> report, bool usesIds)
    {
        int offset = usesIds ? 0 : 1;
        // Without ids a non-zero first byte rejects the report; the length check below also
        // rejects buffers too short to hold the three header bytes.
        if (!usesIds && report.Length > 0 && report[0] != 0)
            return false;

        return report.Length >= offset + 3 && report[offset] == 0x55 && report[offset + 1] == 0x10 && report[offset + 2] == 0x30;
    }
}
