/*
 * Describes how to ask a device for its battery state and how to read the reply. A
 * BatteryQueryProfile holds the packets to send, the expected packet size, a sub-command byte and
 * the byte offsets of the level and charging fields. HeadsetProtocol builds these profiles from a
 * report id, a protocol dialect or a product id. It also offers checks for byte patterns in raw
 * reports, a parser that reads left, right and case levels from one fixed layout, and a helper
 * that merges two levels where -1 means unknown. All members are static or immutable, with no
 * shared mutable state.
 */
using System;
using Localization;

namespace BatteryProtocol;

internal readonly struct BatteryQueryProfile
{
    public BatteryQueryProfile(ProfileKind kind, byte[][] queryPackets, int packetSize, byte subCommand, int batteryLevelOffset, int chargingStateOffset,
        int? alternateBatteryLevelOffsetWhenReportIdZero, int? rightBatteryLevelOffset, int? caseBatteryLevelOffset, bool queryHeadsetChargingState, string deviceTypeName)
    {
        Kind = kind;
        QueryPackets = queryPackets;
        PacketSize = packetSize;
        SubCommand = subCommand;
        BatteryLevelOffset = batteryLevelOffset;
        ChargingStateOffset = chargingStateOffset;
        AlternateBatteryLevelOffsetWhenReportIdZero = alternateBatteryLevelOffsetWhenReportIdZero;
        RightBatteryLevelOffset = rightBatteryLevelOffset;
        CaseBatteryLevelOffset = caseBatteryLevelOffset;
        QueryHeadsetChargingState = queryHeadsetChargingState;
        DeviceTypeName = deviceTypeName;
    }

    public ProfileKind Kind { get; }

    public byte[][] QueryPackets { get; }

    public int PacketSize { get; }

    public byte SubCommand { get; }

    public int BatteryLevelOffset { get; }

    public int ChargingStateOffset { get; }

    /// <summary>
    /// Only CreateChargingProfile sets this, to AlternateBatteryOffset (11). Every other factory
    /// below passes null.
    /// </summary>
    public int? AlternateBatteryLevelOffsetWhenReportIdZero { get; }

    public int? RightBatteryLevelOffset { get; }

    public int? CaseBatteryLevelOffset { get; }

    public bool QueryHeadsetChargingState { get; }

    public string DeviceTypeName { get; }

    /// <summary>
    /// Needs both offsets. Among the factories here, only CreateAlternateProfile sets them (6 and
    /// 7), so only the profile for AlternateProductId reports true.
    /// </summary>
    public bool HasMultiBatteryDetail => RightBatteryLevelOffset.HasValue && CaseBatteryLevelOffset.HasValue;
}

/// <summary>
/// The per-component fields default to -1, meaning no reading, so callers can pass only Percent and
/// the two flags.
/// </summary>
internal readonly record struct BatteryStatus4(
    int Percent,
    bool IsCharging,
    bool IsSleeping,
    int LeftBattery = -1,
    int RightBattery = -1,
    int CaseBattery = -1)
{
    /// <summary>
    /// True as soon as any single component is known. The profile version above instead requires
    /// both offsets.
    /// </summary>
    public bool HasMultiBatteryDetail => LeftBattery >= 0 || RightBattery >= 0 || CaseBattery >= 0;
}

internal readonly record struct BatteryLevels(int LeftBattery, int RightBattery, int CaseBattery);

internal static class HeadsetProtocol
{
    public const ushort PrimaryProductId = 2821;

    public const ushort AlternateProductId = 7340;

    public const byte ReportMarkerByte = 18;

    public const byte QuerySubCommand = 7;

    public const byte ZeroSubCommand = 0;

    public const byte FirstModelCode = 3;

    public const byte SecondModelCode = 2;

    public const byte SubCommandOne = 1;

    public const int StandardBatteryOffset = 6;

    public const int DefaultChargingOffset = 9;

    public const int AlternateBatteryOffset = 11;

    public const byte NullReportId = 0;

    public const int DefaultPacketSize = 64;

    public const int LargePacketSize = 64;

    public const int ExtendedPacketSize = 65;

    public const int StandardPacketSize = 64;

    public const int TimeoutMilliseconds = 300;

    public const int FirstVariant = 3;

    public const int ModelOffsetFive = 5;

    public const int BatteryOffsetSix = 6;

    public const int SubCommandSeven = 7;

    public const int ChargingOffsetTen = 10;

    public const int BatteryOffsetFour = 4;

    public const int ChargingOffsetNine = 9;

    public const byte HeaderByteOne = 204;

    public const byte ReportMarkerSecond = 18;

    public const int PayloadOffsetSix = 6;

    public const int PayloadOffsetFive = 5;

    public const int HeaderOffsetSix = 6;

    public const int PayloadOffsetSeven = 7;

    public const byte SubCommandEight = 8;

    public const int HeaderOffsetFive = 5;

    public const int StateOffsetFive = 5;

    public const int ExtendedOffsetTwelve = 12;

    public const byte SyncByteMax = 255;

    public const byte SyncByteAA = 170;

    /// <summary>
    /// Needs at least 3 bytes. Byte 0 is not examined; only bytes 1 and 2 must be 255 and 170.
    /// </summary>
    public static bool IsStandardFrame(byte[]? reportBytes)
    {
        return reportBytes is { Length: > 2 } && reportBytes[1] == SyncByteMax
                                              && reportBytes[2] == SyncByteAA;
    }

    /// <summary>
    /// Needs at least 7 bytes, with 204 and 18 at the start and the same 255, 170 pair as
    /// IsStandardFrame shifted to bytes 5 and 6. Bytes 2 to 4 are not checked.
    /// </summary>
    public static bool IsExtendedFrame(byte[]? reportBytes)
    {
        if (reportBytes is not { Length: > 6 }
            || reportBytes[0] != HeaderByteOne
            || reportBytes[1] != ReportMarkerSecond
            || reportBytes[5] != SyncByteMax
            || reportBytes[6] != SyncByteAA)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Needs at least 4 bytes with bytes 1 to 3 all zero. Byte 0 is ignored, just as in
    /// IsStandardFrame.
    /// </summary>
    public static bool IsZeroPayloadFrame(byte[]? reportBytes)
    {
        return reportBytes is { Length: > 3 }
               && reportBytes[1] == ZeroSubCommand
               && reportBytes[2] == ZeroSubCommand
               && reportBytes[3] == ZeroSubCommand;
    }

    /// <summary>
    /// Always three bytes: the given id, 18 and 7. For example, report id 3 gives {3, 18, 7}.
    /// </summary>
    public static byte[] BuildProbePacket(byte reportId)
    {
        return new[] { reportId, ReportMarkerByte, QuerySubCommand };
    }

    /// <summary>
    /// Reads the level at offset 5 and the charging state at 10, with no per-component offsets. The
    /// packet size follows the report id through GetPacketSize.
    /// </summary>
    public static BatteryQueryProfile CreateDefaultProfile(byte reportId)
    {
        return new(ProfileKind.SingleBlock, new[] { BuildProbePacket(reportId) }, GetPacketSize(reportId),
                   QuerySubCommand, 5, ChargingOffsetTen, null, null, null, false, StringTable.ajq());
    }

    /// <summary>
    /// Any dialect other than Alternate falls back to the default profile. Alternate keeps the same
    /// probe packet but reads the level at 4 and charging at 9.
    /// </summary>
    public static BatteryQueryProfile CreateProfileForMode(byte reportId, MouseProtocol dialect)
    {
        if (dialect != MouseProtocol.Alternate)
        {
            return CreateDefaultProfile(reportId);
        }

        return new(ProfileKind.SingleBlock, new[] { BuildProbePacket(reportId) }, GetPacketSize(reportId),
                         QuerySubCommand, 4, 9, null, null, null, false, StringTable.ajk());
    }

    /// <summary>
    /// The query ends in SubCommandOne (1) instead of 7. The level is at offset 6, charging at 9,
    /// and an alternate level offset of 11 is supplied.
    /// </summary>
    public static BatteryQueryProfile CreateChargingProfile(byte reportId)
    {
        return new(ProfileKind.MultiTag,
                   new[] { new[] { reportId, ReportMarkerByte, SubCommandOne } },
                   GetPacketSize(reportId),
                   SubCommandOne, StandardBatteryOffset, DefaultChargingOffset,
                   AlternateBatteryOffset, null, null, false, StringTable.VA());
    }

    /// <summary>
    /// Only AlternateProductId (7340) selects the alternate profile. Every other id,
    /// PrimaryProductId included, gets the standard one.
    /// </summary>
    public static BatteryQueryProfile CreateProfileForProduct(ushort productId)
    {
        return productId == AlternateProductId ? CreateAlternateProfile() : CreateStandardProfile();
    }

    /// <summary>
    /// Two candidate packets differ only in their first byte (204 or 0). The size is fixed at 64
    /// rather than taken from GetPacketSize. This is the only profile that sets
    /// QueryHeadsetChargingState.
    /// </summary>
    private static BatteryQueryProfile CreateStandardProfile()
    {
        return new(ProfileKind.Compact,
                   new[]
                   {
                       new byte[] { HeaderByteOne, ReportMarkerByte, QuerySubCommand },
                       new byte[] { NullReportId, ReportMarkerByte, QuerySubCommand }
                   },
                   StandardPacketSize, QuerySubCommand, StandardBatteryOffset,
                   StateOffsetFive, null, null, null, true, StringTable.ajR());
    }

    /// <summary>
    /// Sends {204, 18, 18} and matches sub-command 18. The left/main level is at 5, right at 6 and
    /// case at 7, the same layout TryParseLevels reads.
    /// </summary>
    private static BatteryQueryProfile CreateAlternateProfile()
    {
        return new(ProfileKind.Compact,
                   new[]
                   {
                       new byte[] { HeaderByteOne, ReportMarkerByte, ReportMarkerByte }
                   },
                   StandardPacketSize, ReportMarkerByte, StateOffsetFive,
                   StateOffsetFive, null, PayloadOffsetSix,
                   PayloadOffsetSeven, false, StringTable.ajR());
    }

    public static bool TryParseLevels(byte[]? reportBytes, out BatteryLevels parsed)
    {
        // Assigned first so the out value is defined on every false return.
        parsed = default;
        // At least 8 bytes are required, because index 7 is read.
        if (reportBytes is null || reportBytes.Length <= 7)
        {
            return false;
        }

        // The header must be 204, 18, 18, the same bytes the alternate profile sends.
        if (reportBytes[0] != HeaderByteOne || reportBytes[1] != ReportMarkerByte
            || reportBytes[2] != ReportMarkerByte)
        {
            return false;
        }

        int left = reportBytes[5];
        int right = reportBytes[6];
        int case_ = reportBytes[7];
        // One bad value rejects the whole report. For example, bytes 5 to 7 of 80, 255, 40 return
        // false with parsed left at default.
        if (!IsValidLevel(left) || !IsValidLevel(right) || !IsValidLevel(case_))
        {
            return false;
        }

        parsed = new(left, right, case_);
        return true;
    }

    /// <summary>
    /// Treats any negative value as missing. (40, 70) gives 40, (-1, 70) gives 70, and (-5, -3)
    /// gives -1.
    /// </summary>
    public static int MinNonNegative(int left, int right)
    {
        if (left >= 0 && right >= 0)
        {
            return Math.Min(left, right);
        }

        if (left >= 0)
        {
            return left;
        }

        return right >= 0 ? right : -1;
    }

    private static bool IsValidLevel(int testValue)
    {
        return testValue >= 0 && testValue <= 100;
    }

    /// <summary>
    /// Follows the same two-header pattern as CreateStandardProfile, but with sub-command 8.
    /// </summary>
    public static byte[][] BuildHeadsetQueryPackets()
    {
        return new[]
        {
            new byte[] { HeaderByteOne, ReportMarkerByte, SubCommandEight },
            new byte[] { NullReportId, ReportMarkerByte, SubCommandEight }
        };
    }

    /// <summary>
    /// Ids 3 and 2 give 64. Any other id, 0 included, gives 65.
    /// </summary>
    public static int GetPacketSize(byte reportId)
    {
        return reportId switch
        {
            FirstModelCode => DefaultPacketSize,
            SecondModelCode => DefaultPacketSize,
            _ => ExtendedPacketSize
        };
    }

    /// <summary>
    /// A null input returns a fixed StringTable string. An empty array yields an empty string.
    /// </summary>
    public static string ToHexString(byte[]? reportBytes)
    {
        if (reportBytes is null)
        {
            return StringTable.StringAt677();
        }

        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(reportBytes.Length * 2);
        foreach (byte reportByte in reportBytes)
        {
            // Each byte is written with the format string from StringTable.ajr(). Trim below
            // removes whitespace the format leaves at either end.
            stringBuilder.AppendFormat(StringTable.ajr(), reportByte);
        }

        return stringBuilder.ToString().Trim();
    }

    public static readonly byte[] ProbePacket = { 0x03, 0x12, 0x12, 0x02 };
}
