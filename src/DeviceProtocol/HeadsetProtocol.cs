/*
 * Holds the fixed identifiers, query reports and parsing rules for a family of USB HID headsets
 * and their stations. The Is... predicates pick a device by vendor id, product id, path text and
 * report sizes. GetReportForProduct chooses the query bytes to send for a product id, and the
 * TryParse... methods turn a reply into a battery percentage and, for some layouts, a charging
 * flag. The query arrays are built once by the static readonly initializers at the end of the
 * class and are shared by every caller. Each parser sets its out values to failure defaults first
 * and overwrites them only on success.
 */
using Localization;

namespace DeviceProtocol;

internal static class HeadsetProtocol
{
    public const int VendorId = 4152;
    public const int WiredHeadsetProductId = 4802;
    public const string Headset9Name = "SteelSeries Arctis 9";
    public const string Headset9DeviceKey = "1038:12C2";
    public const string Headset9Slug = "steelseries-arctis9";
    public const int WirelessHeadsetProductId = 8848;
    public const string WirelessHeadsetName = "SteelSeries Arctis Nova Pro OMNI";
    public const int ReportIdStatus = 6;
    public const int ReportIdSettings = 15;
    public const ushort HidUsagePage = 513;
    public const byte ReportIdFeature = 1;
    public const int ProductIdBaseStation = 4837;
    public const int ProductIdChargeStation = 4832;
    public const int WirelessProductIdOne = 8865;
    public const int WirelessProductIdTwo = 8718;
    public const int ReportSubtypeTwo = 2;
    public const int ReportSubtypeThree = 3;
    public const int ReportSubtypeFour = 4;
    public const int ProductIdDongle = 4781;
    public const string Headset7Name = "SteelSeries Arctis 7";
    public const int StatusLengthShort = 31;
    public const byte ReportIdBattery = 6;
    public const ushort HidUsagePageAlt = 518;
    public const int ReportSubtypeTwoAlt = 2;
    public const string Headset7DeviceKey = "1038:12AD";
    public const string Headset7Slug = "steelseries-arctis7";
    public const int ProductIdLegacy = 6216;
    public const int ProductIdSidetoneA = 8970;
    public const int ProductIdSidetoneB = 8972;
    public const int ReportLength64 = 64;
    public const int ReportLength1500 = 1500;
    public const int ReportLength65 = 65;
    public const ushort HidUsagePageLegacy = 512;
    public const byte ReportIdVolume = 2;
    public const byte ReportIdNone = 0;
    public const int ReportSubtypeSix = 6;
    public const int CommandStatusByte = 176;
    public const int ValueZero = 0;
    public const int ValueOne = 1;
    public const int ValueOneAlt = 1;
    public const int ValueSix = 6;
    public const int StatusIndexFlags = 15;
    public const int ValueEight = 8;
    public const int ValueTwoHundredTen = 210;
    public const int ValueOneAlt2 = 1;
    public const int ValueFive = 5;
    public const ushort HidUsagePageAlt2 = 512;
    public const byte ReportIdMute = 2;
    public const byte ReportIdUnmute = 0;
    public const int ReportLength65Alt = 65;
    public const byte CommandStatusAlt = 176;
    public const int ValueTwoAlt = 2;
    public const int ValueThree = 3;
    public const byte ReportIdMode = 1;
    public const byte ReportIdChannel = 3;
    public const byte CommandStatusQuery = 176;
    public const int ValueFiveAlt = 5;
    public const int ValueSix2 = 6;
    public const byte CommandStatusSix = 183;
    public const int ValueOneAlt3 = 1;
    public const int ValueTwoAlt2 = 2;
    public const int ValueThreeAlt = 3;
    public const int ValueTwoFifty = 250;
    public const int TimeoutMilliseconds = 3000;
    public const int ValueFifty = 50;
    public const byte ReportIdSidetone = 1;
    public const byte ReportIdLight = 2;
    public const byte ReportIdAnc = 8;

    /// <summary>
    /// Maps a level on a 0–8 scale to a percentage, rounding up: 3 gives 300/8 = 37.5, returned as
    /// 38, and 8 gives 100. Values outside 0–8 throw rather than clamp.
    /// </summary>
    public static int ToPercent(int value)
    {
        if (value < 0 || value > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, "SteelSeries headset battery level must be between 0 and 8.");
        }

        if (value == 0)
        {
            return 0;
        }

        return (int)Math.Ceiling(value * 100d / 8d);
    }

    /// <summary>
    /// Keeps the low seven bits, subtracts one and multiplies by five, so only low-bit values 1 to
    /// 21 pass. For example, 139 has low bits 11 and gives 50, while 0 or 128 yields -5 and throws
    /// the second exception.
    /// </summary>
    public static int DecodeLevelByte(int value)
    {
        if (value < 0 || value > 255)
        {
            throw new ArgumentOutOfRangeException(StringTable.ahi(), value, StringTable.ahJ());
        }

        int percent = ((value & 127) - 1) * 5;
        if (percent < 0 || percent > 100)
        {
            throw new ArgumentOutOfRangeException(StringTable.ahi(), value, StringTable.ahj());
        }

        return percent;
    }

    /// <summary>
    /// Unknown product ids fall through to DefaultReport. The wired and wireless headset cases
    /// build a fresh array on each call, but the other cases return the same static array every
    /// time, so a caller that writes into the result changes what later callers send.
    /// </summary>
    public static byte[] GetReportForProduct(int productId)
    {
        return productId switch
        {
            WiredHeadsetProductId => BuildCommandReport(32),
            WirelessHeadsetProductId => BuildWirelessHeadsetQuery(),
            WirelessProductIdOne => ChargeQueryReport,
            WirelessProductIdTwo => ChargeQueryReport,
            ProductIdDongle => WirelessQueryReport,
            ProductIdLegacy => BatteryQueryReport,
            ProductIdSidetoneA => ChargeQueryReportAlt,
            ProductIdSidetoneB => StatusQueryReport,
            _ => DefaultReport
        };
    }

    /// <summary>
    /// True only when the top bit is set and the remaining seven bits lie in 1–19. For example,
    /// 0x85 passes with level 5, while 0x05 and 0x80 fail.
    /// </summary>
    internal static bool IsValidStatusFlag(int value)
    {
        if ((value & 128) != 0)
        {
            int level = value & 127;
            return level >= 1 && level <= 19;
        }

        return false;
    }

    public static bool IsWiredHeadset(
        int vendorId,
        int productId,
        string devicePath,
        int inputReportLength,
        int outputReportLength)
    {
        // Every condition must hold: the path must contain the slug text in any letter case, and
        // both report lengths must be exactly 65, unlike the wireless check, which accepts 64 or
        // more.
        return vendorId == VendorId
            && productId == WiredHeadsetProductId
            && devicePath is not null
            && devicePath.Contains(Headset9Slug, StringComparison.OrdinalIgnoreCase)
            && inputReportLength == ReportLength65
            && outputReportLength == ReportLength65;
    }

    public static bool IsReadyState(
        bool asDirectDevice,
        int interfaceNumber,
        int inputReportByteLength)
    {
        // Accepts only a device that is not opened directly, is on interface 0, and has 65-byte
        // input reports.
        return !asDirectDevice
            && interfaceNumber == 0
            && inputReportByteLength == ReportLength65;
    }

    public static bool TryParseLevelReport(byte[] report, out int batteryPercent, out int rawLevel, out int offset, out string error)
    {
        batteryPercent = -1;
        rawLevel = -1;
        // A 65-byte report starting with 0 is taken to carry a leading report id byte, so parsing
        // begins at index 1; anything else begins at 0, and the next check then demands exactly 64
        // bytes of payload after that offset.
        offset = report.Length != ReportLength65 || report[0] != 0 ? 0 : 1;
        error = StringTable.ahk();
        if (report.Length != ReportLength64 + offset || report[offset] != 170 || report[offset + 1] != 1)
        {
            return false;
        }

        rawLevel = report[offset + 3];
        // Maps raw 100–154 onto 0–100 with integer division: raw 127 gives 27*100/54 = 50. Raw
        // values below 100 or above 154 are clamped, so 90 yields 0 and 200 yields 100.
        batteryPercent = Math.Clamp((rawLevel - 100) * 100 / 54, 0, 100);
        error = string.Empty;
        return true;
    }

    public static bool IsWirelessHeadset(
        int vendorId,
        int productId,
        string devicePath,
        int inputReportLength,
        int outputReportLength)
    {
        return vendorId == VendorId
            && productId == WirelessHeadsetProductId
            && devicePath is not null
            && devicePath.Contains(StringTable.aFy(), StringComparison.OrdinalIgnoreCase)
            && inputReportLength >= ReportLength64
            && outputReportLength >= ReportLength64;
    }

    /// <summary>
    /// Its first two bytes, 1 and 176, are the header TryParseStatusReport expects back.
    /// </summary>
    private static byte[] BuildWirelessHeadsetQuery()
    {
        byte[] command = new byte[ReportLength64];
        command[0] = 1;
        command[1] = CommandStatusByte;
        return command;
    }

    public static bool TryParseStatusReport(byte[] report, out int batteryPercent, out byte status, out bool isCharging, out int offset, out string error)
    {
        batteryPercent = -1;
        status = 0;
        isCharging = false;
        offset = -1;
        error = StringTable.ahL();
        // A leading zero byte is treated as a report id and skipped; an empty array keeps start 0
        // and then fails the length check.
        int start = report.Length == 0 || report[0] != 0 ? 0 : 1;
        if (report.Length < start + ReportLength64
            || report[start] != 1
            || report[start + 1] != CommandStatusByte
            || report[start + 2] != 1
            || report[start + 3] != 0)
        {
            return false;
        }

        // Level is read at offset 6 and state at offset 15 relative to start, so with a leading
        // zero byte they come from indexes 7 and 16.
        int level = report[start + 6];
        byte state = report[start + StatusIndexFlags];
        // Only state 2 or 8 is accepted, and 2 means charging, so a reply with level 73 and state
        // 8 gives 73 percent, not charging.
        if (level > 100 || (state != 2 && state != 8))
        {
            error = $"{StringTable.ahl()}{level}{StringTable.ahM()}{state.ToString(StringTable.aBN())}";
            return false;
        }

        batteryPercent = level;
        status = state;
        isCharging = state == 2;
        offset = start;
        error = string.Empty;
        return true;
    }

    public static bool TryParseIndexedReport(byte[] report, out int batteryPercent, out byte status, out bool isCharging, out int offset, out string error)
    {
        batteryPercent = -1;
        status = 0;
        isCharging = false;
        offset = -1;
        error = StringTable.ahm();
        // Tries the payload at index 0 and then at index 1. The first offset whose byte is 176
        // decides the result, so an out-of-range level there fails without trying index 1.
        foreach (int start in new int[] { 0, 1 })
        {
            if (report.Length > start + 3 && report[start] == CommandStatusByte)
            {
                int level = report[start + 2];
                if (level > 4)
                {
                    error = $"{StringTable.ahN()}{level}{StringTable.aFA()}{start}";
                    return false;
                }

                // Level 0–4 is scaled in quarters, so 3 gives 75 percent.
                batteryPercent = level * 25;
                status = report[start + 3];
                isCharging = status == 1;
                offset = start;
                error = string.Empty;
                return true;
            }
        }

        return false;
    }

    public static bool IsChargeStation(
        int vendorId,
        int productId,
        string devicePath,
        int inputReportLength,
        int outputReportLength)
    {
        // Matches the dongle product id; output reports must be exactly 31 bytes, while input
        // reports may be longer.
        return vendorId == VendorId
            && productId == ProductIdDongle
            && devicePath is not null
            && devicePath.Contains(StringTable.ahn(), StringComparison.OrdinalIgnoreCase)
            && inputReportLength >= StatusLengthShort
            && outputReportLength == StatusLengthShort;
    }

    public static bool TryParseBatteryReport(byte[] report, out int batteryPercent, out string error)
    {
        batteryPercent = -1;
        error = StringTable.ahO();
        // The header bytes 6 and 24 are the same ones BuildShortStatusQuery writes, and the level
        // byte right after them is used directly as a percentage.
        if (report.Length < StatusLengthShort || report[0] != 6 || report[1] != 24)
        {
            return false;
        }

        int level = report[2];
        if (level > 100)
        {
            error = $"{StringTable.aho()}{level}";
            return false;
        }

        batteryPercent = level;
        error = string.Empty;
        return true;
    }

    private static byte[] BuildShortStatusQuery()
    {
        byte[] command = new byte[StatusLengthShort];
        command[0] = 6;
        command[1] = 24;
        return command;
    }

    public static byte[] PadReport(byte[] report, int length)
    {
        // Prepends a zero byte and zero-fills the tail. The result is never shorter than the input
        // plus one, so a 64-byte report padded to 65 fits exactly, and padded to 32 it still comes
        // back as 65 bytes.
        int size = Math.Max(report.Length + 1, length);
        byte[] padded = new byte[size];
        padded[0] = 0;
        report.AsSpan().CopyTo(padded.AsSpan(1));
        return padded;
    }

    public static byte[] BuildPaddedReport(int length)
    {
        // Returns the 64-byte battery query shifted one byte right behind a zero lead byte.
        return PadReport(BatteryQueryReport, length);
    }

    public static bool IsKnownProduct(int productId)
    {
        // Only the two sidetone product ids count here, not the whole SupportedProductIds list.
        return productId == ProductIdSidetoneA || productId == ProductIdSidetoneB;
    }

    private static byte[] BuildDefaultQuery()
    {
        byte[] command = new byte[ReportLength64];
        command[0] = 6;
        command[1] = CommandStatusByte;
        command[2] = 0;
        return command;
    }

    private static byte[] BuildBatteryQuery()
    {
        byte[] command = new byte[ReportLength64];
        command[0] = ValueTwoHundredTen;
        return command;
    }

    /// <summary>
    /// Builds a 64-byte report with only the first byte set; every other byte stays zero.
    /// </summary>
    private static byte[] BuildCommandReport(byte commandByte)
    {
        byte[] command = new byte[ReportLength64];
        command[0] = commandByte;
        return command;
    }

    /// <summary>
    /// Needs to be kept in step with the cases in GetReportForProduct; ProductIdBaseStation and
    /// ProductIdChargeStation are listed here but take the default query there.
    /// </summary>
    public static readonly int[] SupportedProductIds = { WiredHeadsetProductId, WirelessHeadsetProductId, ProductIdBaseStation, ProductIdChargeStation, WirelessProductIdOne, WirelessProductIdTwo, ProductIdDongle, ProductIdLegacy, ProductIdSidetoneA, ProductIdSidetoneB };
    /// <summary>
    /// Static readonly initializers run in order when the class is first used, so these arrays
    /// exist before any method can return them. They are writable arrays shared by every caller.
    /// </summary>
    public static readonly byte[] DefaultReport = BuildDefaultQuery();
    public static readonly byte[] WirelessQueryReport = BuildShortStatusQuery();
    public static readonly byte[] BatteryQueryReport = BuildBatteryQuery();
    public static readonly byte[] ChargeQueryReport = BuildCommandReport(176);
    public static readonly byte[] ChargeQueryReportAlt = BuildCommandReport(176);
    public static readonly byte[] StatusQueryReport = BuildCommandReport(183);
}
