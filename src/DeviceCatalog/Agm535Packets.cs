/*
 * Builds the fixed 64-byte AGM535R battery query and parses its reply, and also matches ids and
 * names for discovery. No state is kept between calls.
 */
using System;

namespace DeviceCatalog;

/// <summary>
/// Stateless Antgamer AGM535R report protocol.
/// </summary>
internal static class Agm535Packets
{
    public const ushort TargetVendorId = 0x0BDA;
    public const ushort ProductId = 0xFFE7;
    public const string DeviceName = "ANTGAMER AGM535R";
    public const string HardwareId = "0BDA:FFE7";
    public const string DeviceKey = "antgamer-agm535r";
    public const int ExpectedPacketLength = 64;

    public const int ResponseTimeoutMs = 3000;
    public const int BatteryByteIndex = 20;

    private const byte ReportId = 0xB3;
    private const byte QueryCommand = 0x06;
    private const byte ReplyCommand = 0xB4;

    public static bool MatchesIds(int vendorId, int productId)
    {
        return vendorId == TargetVendorId && productId == ProductId;
    }

    /// <summary>
    /// Any of the three patterns counts as a match. Each of them contains FFE7, so a plain FFE7
    /// substring anywhere is enough.
    /// </summary>
    public static bool MatchesName(string aliasOrPath)
    {
        return aliasOrPath.Contains("FFE7", StringComparison.OrdinalIgnoreCase) ||
               aliasOrPath.Contains("VID_0BDA&PID_FFE7", StringComparison.OrdinalIgnoreCase) ||
               aliasOrPath.EndsWith("{0BDA:FFE7}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Query reports carry report id 0xB3 and replies carry 0xB4; in both cases the report must be
    /// exactly 64 bytes.
    /// </summary>
    public static bool IsAckHeader(bool isHidReport, int reportId, int length, bool isQuery)
    {
        return isHidReport &&
               reportId == (isQuery ? ReportId : ReplyCommand) &&
               length == ExpectedPacketLength;
    }

    public static byte[] BuildQuery()
    {
        // Zero-filled 64 bytes with only the report id and the query command set.
        var packet = new byte[ExpectedPacketLength];
        packet[0] = ReportId;
        packet[1] = QueryCommand;
        return packet;
    }

    public static bool TryParseBattery(
        ReadOnlySpan<byte> report,
        out int percentage,
        out bool isCharging)
    {
        percentage = -1;
        isCharging = false;

        if (report.Length != ExpectedPacketLength ||
            report[0] != ReplyCommand ||
            report[1] != QueryCommand)
        {
            return false;
        }

        // Byte 20 packs the charge: the low seven bits are the percentage and the top bit is the
        // charging flag. For example, 0xD5 gives 85 percent while charging. A low-bit value above
        // 100 is rejected.
        var raw = report[20];
        var parsedPercentage = raw & 0x7F;

        if (parsedPercentage > 100)
        {
            return false;
        }

        percentage = parsedPercentage;
        isCharging = (raw & 0x80) != 0;
        return true;
    }
}
