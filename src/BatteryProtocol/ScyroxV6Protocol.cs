/*
 * Builds the 17-byte request for the SCYROX V6 receiver and reads its replies. CreateInitPacket
 * makes the request. TryParseStatus takes the battery level and sleep flag from a reply and
 * reports the offset where the frame starts, which ValidateFrame then uses to check the frame's
 * byte sum. Devices are matched either by exact VID/PID or by a name pattern.
 */
using Localization;

namespace BatteryProtocol;

/// <summary>
/// SCYROX V6 协议常量与报文解析
///
/// Product String: "SCYROX V6"
/// VID: 13652 (0x3554), PID: 62967 (0xF5F7)
/// </summary>
public static class ScyroxV6Protocol
{
    public const ushort VendorId = 13652;   // 0x3554
    public const ushort ProductId = 62967;  // 0xF5F7
    public const string DisplayName = "SCYROX V6";
    public const string ShortName = "scyrox";
    public const string HidId = "3554:F5F7";
    public const string ModelKey = "scyrox-v6";

    // 回报长度 17/0x11 字节, bytes 6..7 为电量/状态。
    public const int PacketLength = 0x11;
    public const int ResponseTimeoutMs = 3000;

    public static bool IsVendorProduct(int vendorId, int productId)
        => vendorId == VendorId && productId == ProductId;

    public static bool IsNamedDevice(string deviceName, int vendorId, int productId)
        => deviceName.Contains(StringTable.ScyroxV6NamePattern(), StringComparison.OrdinalIgnoreCase)
            && vendorId >= 17 && productId >= 17;

    public static byte[] CreateInitPacket()
    {
        var payload = new byte[PacketLength];
        payload[0] = 0x08;
        payload[1] = 0x04;
        payload[0x10] = 0x49;
        return payload;
    }

    public static bool TryParseStatus(ReadOnlySpan<byte> raw, out int percentage, out bool isSleeping, out int offset)
    {
        percentage = 0;
        isSleeping = false;
        // A leading zero byte is treated as a report ID and skipped. For example, 00 08 04 … gives
        // offset 1, so the header is read from raw[1] and raw[2] and the battery byte from raw[7].
        offset = raw.Length > 0 && raw[0] == 0 ? 1 : 0;

        if (raw.Length < offset + 8 || raw[offset] != 0x08 || raw[offset + 1] != 0x04)
        {
            return false;
        }

        // Rejects out-of-range values instead of clamping them. A battery byte of 0x65 (101) or a
        // state byte of 2 makes the parse fail, so percentage stays 0.
        if (raw[offset + 6] > 100 || raw[offset + 7] > 1)
        {
            return false;
        }

        percentage = raw[offset + 6];
        isSleeping = raw[offset + 7] == 1;
        return true;
    }

    public static string ValidateFrame(ReadOnlySpan<byte> raw, int offset)
    {
        if (raw.Length < offset + PacketLength)
        {
            return StringTable.ScyroxV6BatteryStatusEmpty();
        }

        var checksum = 0;
        for (var i = 0; i < PacketLength; i++)
        {
            checksum += raw[offset + i];
        }

        // Only the low byte of the sum counts. Bytes that sum to 0x155 still match 0x55.
        return (checksum & 0xFF) == 0x55
            ? StringTable.ScyroxV6BatteryStatusAck()
            : StringTable.ScyroxV6BatteryStatusUnknown();
    }
}
