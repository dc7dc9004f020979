/*
 * Builds fixed-layout byte reports for a wireless mouse's configuration interface and parses its
 * battery replies. TryGetDevice turns a product id into a descriptor whose Mode byte is written at
 * index 1 of most requests, so callers resolve the descriptor first and pass it to the builders.
 * Every builder returns a zero-filled array of at least MinPacketLength bytes starting with
 * CommandHeader, and BuildReportSequence chains many of them into one ordered list. Replies are
 * matched at offset 0 or, after a leading zero byte, offset 1, and the parsers return either a
 * BatteryStatus2 or an error string with a hex preview.
 */
namespace BatteryProtocol;

/// <summary>
/// Kind decides whether BuildReportSequence adds init and poll reports; Mode is copied into byte 1
/// of the requests built from this descriptor.
/// </summary>
internal readonly record struct DeviceDescriptor(DeviceSyncMode Kind, string Name, byte Mode);

/// <summary>
/// ChargingState keeps the raw state byte, 0 or 1 after parsing, next to the derived IsCharging
/// flag and a percent in the range 0 to 100.
/// </summary>
internal readonly record struct BatteryStatus2(int Percent, bool IsCharging, byte ChargingState);

internal static class BurstProCommands
{
    public const int VendorId = 0x1E7D;
    public const ushort PrimaryProductId = 0x2CA6;
    public const ushort SecondaryProductId = 0x2CAB;
    public const ushort ReceiverProductId = 0x2CA6;
    public const string DeviceName = "ROCCAT Burst Pro Air";
    public const int MinPacketLength = 30;
    public const byte CommandHeader = 0x06;
    public const int StatusTwo = 2;
    public const ushort FeatureId = 0x0306;
    public const int ModeOne = 1;
    public const int ModeTwo = 2;
    public const int SlotThree = 3;
    public const int SlotFour = 4;
    public const int SlotFive = 5;
    public const int SlotSix = 6;
    public const int SlotSeven = 7;
    public const byte StatusRequestCode = 0x44;
    public const byte ClassCode = 0x07;
    public const byte InitCode = 0x13;
    public const byte InitSubCode = 0x02;
    public const byte SettingsCode = 0x35;
    public const byte LightingCode = 0x4E;
    public const byte LightingHeader = 0x06;
    public const byte LightingSubA = 0x04;
    public const byte LightingSubB = 0x01;
    public const byte EndMarker = 0xFF;
    public const byte MarkerByte = 0x08;
    public const byte PrefixByte = 0x06;
    public const byte ActiveFlag = 1;
    public const byte ReadyFlag = 1;
    public const byte InactiveFlag = 0;
    public const byte EnabledFlag = 1;
    public const byte DisabledFlag = 0;
    public const int MaxPercent = 100;
    public const int RetryCount = 3;
    public const int TimeoutMs = 500;

    /// <summary>
    /// True only for the vendor id paired with one of the two product ids; any other product under
    /// the same vendor returns false.
    /// </summary>
    public static bool IsSupportedDevice(int vendorId, int productId) =>
        vendorId == VendorId && (productId is PrimaryProductId or SecondaryProductId);

    /// <summary>
    /// Unknown ids return false with a default descriptor, so callers must check the result before
    /// using the out value.
    /// </summary>
    public static bool TryGetDevice(int productId, out DeviceDescriptor device)
    {
        switch (productId)
        {
            case PrimaryProductId:
                device = new DeviceDescriptor(DeviceSyncMode.TwoPointFourGhz, "2.4G", 1);
                return true;
            case SecondaryProductId:
                device = new DeviceDescriptor(DeviceSyncMode.Bluetooth, "2.4G or Bluetooth", 0);
                return true;
            default:
                device = default;
                return false;
        }
    }

    /// <summary>
    /// Both known product ids map to ReceiverProductId, which equals PrimaryProductId, so 0x2CAB
    /// becomes 0x2CA6; any other id is cast to ushort unchanged, which truncates values above
    /// 65535.
    /// </summary>
    public static ushort NormalizeProductId(int productId) => (productId is PrimaryProductId or SecondaryProductId)
        ? ReceiverProductId
        : (ushort)productId;

    /// <summary>
    /// The length is the larger of 30 and reportLength, so 20 gives a 30-byte array and 65 gives
    /// 65; bytes after index 3 stay zero.
    /// </summary>
    public static byte[] BuildStatusRequest(DeviceDescriptor device, int reportLength)
    {
        var length = Math.Max(MinPacketLength, reportLength);
        var report = new byte[length];
        report[0] = CommandHeader;
        report[1] = device.Mode;
        report[2] = StatusRequestCode;
        report[3] = ClassCode;
        return report;
    }

    /// <summary>
    /// Unlike the descriptor-based builders, the mode byte is fixed at 0x00 here.
    /// </summary>
    public static byte[] BuildInitReport(int reportLength)
    {
        var length = Math.Max(MinPacketLength, reportLength);
        var report = new byte[length];
        report[0] = CommandHeader;
        report[1] = 0x00;
        report[2] = InitCode;
        report[3] = ClassCode;
        report[4] = InitSubCode;
        return report;
    }

    public static byte[] BuildSettingsReport(DeviceDescriptor device, int reportLength)
    {
        var length = Math.Max(MinPacketLength, reportLength);
        var report = new byte[length];
        report[0] = CommandHeader;
        report[1] = device.Mode;
        report[2] = SettingsCode;
        report[3] = ClassCode;
        return report;
    }

    /// <summary>
    /// Bytes 6 and 7 stay zero between the sub-codes and the EndMarker at index 8.
    /// </summary>
    public static byte[] BuildLightingReport(DeviceDescriptor device, int reportLength)
    {
        var length = Math.Max(MinPacketLength, reportLength);
        var report = new byte[length];
        report[0] = CommandHeader;
        report[1] = device.Mode;
        report[2] = LightingCode;
        report[3] = LightingHeader;
        report[4] = LightingSubA;
        report[5] = LightingSubB;
        report[8] = EndMarker;
        return report;
    }

    /// <summary>
    /// The list order is the send order. For a 2.4 GHz descriptor it holds init, two poll reports,
    /// settings, two more polls, the 0x45 report, 40 reports for each profile command (five
    /// profiles of two polls plus six slot reports) and three trailing reports, 90 in all. Other
    /// kinds skip init and every poll report and get 65.
    /// </summary>
    public static IReadOnlyList<byte[]> BuildReportSequence(DeviceDescriptor device, int reportLength)
    {
        var reports = new List<byte[]>();
        var withPoll = device.Kind == DeviceSyncMode.TwoPointFourGhz;
        if (withPoll)
        {
            reports.Add(BuildInitReport(reportLength));
            AddPollReports(reports, reportLength);
        }

        reports.Add(BuildReport(device.Mode, 0x35, 0x07, reportLength, Array.Empty<byte>()));
        if (withPoll)
        {
            AddPollReports(reports, reportLength);
        }

        reports.Add(BuildReport(device.Mode, 0x45, 0x07, reportLength, Array.Empty<byte>()));
        AddProfileReports(reports, device.Mode, 0x46, reportLength, withPoll);
        AddProfileReports(reports, device.Mode, 0x47, reportLength, withPoll);
        reports.Add(BuildReport(device.Mode, 0x4F, 0x07, reportLength, new byte[] { 2 }));
        reports.Add(BuildReport(device.Mode, 0x4B, 0x07, reportLength, new byte[] { 6 }));
        reports.Add(BuildReport(device.Mode, 0x43, 0x07, reportLength, new byte[] { 12, 17, 13, 0, 10, 10, 10, 10, 10, 10, 10 }));
        return reports;
    }

    /// <summary>
    /// Builds a size 0x06 request with arguments 1 and 4 placed from index 4.
    /// </summary>
    public static byte[] BuildProfileRequest(DeviceDescriptor device, int reportLength) =>
        BuildReport(device.Mode, 0x49, 0x06, reportLength, new byte[] { 1, 4 });

    /// <summary>
    /// Only the header byte is set; every other byte of the array is zero.
    /// </summary>
    public static byte[] BuildEmptyReport(int reportLength)
    {
        var length = Math.Max(MinPacketLength, reportLength);
        var report = new byte[length];
        report[0] = CommandHeader;
        return report;
    }

    /// <summary>
    /// Checks offset 0, and offset 1 only when the first byte is zero, so 00 06 mode cmd 08 matches
    /// at offset 1. The length test needs at least offset + 4 bytes, so an empty or short span
    /// returns false.
    /// </summary>
    public static bool HasReportMarker(ReadOnlySpan<byte> data, byte mode, byte command)
    {
        foreach (var offset in new[] { 0, 1 })
        {
            if (offset == 1 && (data.Length == 0 || data[0] != 0))
            {
                continue;
            }

            if (data.Length > offset + 3
                && data[offset] == CommandHeader
                && data[offset + 1] == mode
                && data[offset + 2] == command
                && data[offset + 3] == MarkerByte)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Scans the same two offsets as HasReportMarker and needs at least candidate + 8 bytes. A
    /// frame whose fixed bytes match but whose state or percent byte is invalid ends the search
    /// with an error instead of going on to offset 1.
    /// </summary>
    public static bool TryParseBattery(ReadOnlySpan<byte> data, out BatteryStatus2 status, out int offset, out string error)
    {
        status = default;
        offset = -1;
        error = string.Empty;
        foreach (var candidate in new[] { 0, 1 })
        {
            if (candidate == 1 && (data.Length == 0 || data[0] != 0))
            {
                continue;
            }

            if (data.Length <= candidate + 7)
            {
                continue;
            }

            // Byte 1 must be 0 or 1, the two Mode values TryGetDevice produces.
            if (data[candidate] != CommandHeader || data[candidate + 1] > 1)
            {
                continue;
            }

            if (data[candidate + 2] != 0x44 || data[candidate + 3] != 0x08
                || data[candidate + 4] != 0x06 || data[candidate + 5] != 0x01)
            {
                continue;
            }

            var chargingState = data[candidate + 6];
            if (chargingState > 1)
            {
                error = $"Unexpected charging state 0x{chargingState:X2} at offset {candidate}";
                return false;
            }

            int percent = data[candidate + 7];
            if (percent < 0 || percent > MaxPercent)
            {
                error = $"Battery percent {percent} out of range at offset {candidate}";
                return false;
            }

            // IsCharging is true when the state byte is 0 and false when it is 1.
            status = new BatteryStatus2(percent, chargingState == 0, chargingState);
            offset = candidate;
            return true;
        }

        // The preview holds at most the first 11 bytes, so an empty span leaves only the message
        // prefix.
        var previewLength = Math.Min(data.Length, 11);
        error = "No battery report found: " + FormatHex(data.Slice(0, previewLength));
        return false;
    }

    /// <summary>
    /// Recognizes a second frame layout that starts with 0x08 and needs at least candidate + 10
    /// bytes; byte 3 is not checked, byte 5 holds the state and byte 6 the percent.
    /// </summary>
    public static bool TryParseBatteryAlt(ReadOnlySpan<byte> data, out BatteryStatus2 status, out int offset, out string error)
    {
        status = default;
        offset = -1;
        error = string.Empty;
        foreach (var candidate in new[] { 0, 1 })
        {
            if (candidate == 1 && (data.Length == 0 || data[0] != 0))
            {
                continue;
            }

            if (data.Length <= candidate + 9
                || data[candidate] != 0x08
                || data[candidate + 1] != 0x00
                || data[candidate + 2] != 0x53
                || data[candidate + 4] != 0x0B
                || data[candidate + 7] != 0x01
                || data[candidate + 8] != 0xFF
                || data[candidate + 9] != 0x02)
            {
                continue;
            }

            var chargingState = data[candidate + 5];
            if (chargingState > 1)
            {
                error = $"Unexpected charging state 0x{chargingState:X2} in alternate report at offset {candidate}";
                return false;
            }

            int percent = data[candidate + 6];
            if (percent < 0 || percent > MaxPercent)
            {
                error = $"Battery percent {percent} out of range in alternate report at offset {candidate}";
                return false;
            }

            status = new BatteryStatus2(percent, chargingState == 0, chargingState);
            offset = candidate;
            return true;
        }

        var previewLength = Math.Min(data.Length, 14);
        error = "No alternate battery report found: " + FormatHex(data.Slice(0, previewLength));
        return false;
    }

    /// <summary>
    /// BitConverter yields text such as 06-01-44, and replacing the dashes gives 06 01 44.
    /// </summary>
    private static string FormatHex(ReadOnlySpan<byte> data) =>
        BitConverter.ToString(data.ToArray()).Replace('-', ' ');

    /// <summary>
    /// Each poll pair uses mode 0x00 and command 0x00 and differs only in the size byte, 0x04 then
    /// 0x05.
    /// </summary>
    private static void AddPollReports(List<byte[]> reports, int reportLength)
    {
        reports.Add(BuildReport(0x00, 0x00, 0x04, reportLength, Array.Empty<byte>()));
        reports.Add(BuildReport(0x00, 0x00, 0x05, reportLength, Array.Empty<byte>()));
    }

    /// <summary>
    /// For each of five profiles, optionally after a poll pair, adds size 0x06 and size 0x07
    /// reports for slots 0 to 2 with arguments 2, slot, profile, which gives 6 reports per profile
    /// without polls and 8 with them.
    /// </summary>
    private static void AddProfileReports(List<byte[]> reports, byte mode, byte command, int reportLength, bool withPoll)
    {
        for (byte profile = 0; profile < 5; profile++)
        {
            if (withPoll)
            {
                AddPollReports(reports, reportLength);
            }

            for (byte slot = 0; slot < 3; slot++)
            {
                reports.Add(BuildReport(mode, command, 0x06, reportLength, new byte[] { 2, slot, profile }));
                reports.Add(BuildReport(mode, command, 0x07, reportLength, new byte[] { 2, slot, profile }));
            }
        }
    }

    /// <summary>
    /// Arguments are copied from index 4 and cut to length - 4 bytes, so a 30-byte report fits at
    /// most 26 argument bytes; an empty params array leaves the tail zero.
    /// </summary>
    private static byte[] BuildReport(byte mode, byte command, byte size, int reportLength, params byte[] arguments)
    {
        var length = Math.Max(MinPacketLength, reportLength);
        var report = new byte[length];
        report[0] = CommandHeader;
        report[1] = mode;
        report[2] = command;
        report[3] = size;
        arguments.AsSpan(0, Math.Min(arguments.Length, length - 4)).CopyTo(report.AsSpan(4));
        return report;
    }
}
