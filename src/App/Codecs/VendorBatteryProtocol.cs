/*
 * Holds the static model table and the byte layouts of the requests and replies that
 * BatteryScanner exchanges. DeviceRegistry2 maps a six-byte model ID, rendered as uppercase hex,
 * to a KeyBinding. ReportBuilder builds 520-byte feature requests and 20-byte interrupt requests
 * with the report ID in byte 0 and the command in byte 1. It reads the model ID and battery fields
 * at offset 5 in short reports and offset 8 in long ones.
 */
namespace App.Codecs;

using global::Devices;
using Localization;

internal static class DeviceRegistry2
{
    /// <summary>
    /// Keys are compared as exact strings against uppercase hex, and the first matching entry wins.
    /// </summary>
    private static readonly (string Pid, KeyBinding Model)[] Models =
    [
        ("A959", new KeyBinding("Sora Plus", "", true)),
        ("A93D", new KeyBinding("Sora V2", "", true)),
        ("A895", new KeyBinding("Sora RF", "", true)),
        ("A888", new KeyBinding("Loop", "", true)),
        ("A938", new KeyBinding("Terra 4K DP", "-3.2K", true)),
        ("A937", new KeyBinding("Terra RF", "-3.2K", true)),
        ("A8CD", new KeyBinding("Sora V2 RF", "-3.2K", true)),
        ("A88C", new KeyBinding("Sora 4K DP", "-3.2K", true)),
        ("A88B", new KeyBinding("Sora RF", "-3.2K", true)),
        ("A872", new KeyBinding("Loop RF", "-3.2K", true)),
        ("A8E8", new KeyBinding("Sora Plus 4K DP", "-3.2K", true)),
        ("A8E7", new KeyBinding("Sora Plus", "-3.2K", true)),
        ("A82F", new KeyBinding("Loop", "-3.2K", true)),
        (StringTable.Bcl(), new KeyBinding(StringTable.BcM(), StringTable.Bcm(), true)),
    ];

    private static readonly IReadOnlyList<KeyBinding> AllModels =
        [.. Models.Select(static e => e.Model)];

    internal static IReadOnlyList<KeyBinding> All => AllModels;

    /// <summary>
    /// Returns null for an ID that is not exactly six bytes or that has no matching entry, since
    /// the default tuple from FirstOrDefault has a null Model.
    /// </summary>
    internal static KeyBinding? FindModel(ReadOnlySpan<byte> id) =>
        id.Length == 6
            ? Convert.ToHexString(id) is var hexKey ? Models.FirstOrDefault(e => e.Pid == hexKey).Model : null
            : null;
}

internal static class ReportBuilder
{
    internal static byte[] BuildPollReport(byte reportId)
    {
        byte[] report = new byte[520];
        report[0] = reportId;
        new byte[] { 0x82, 1, 0, 1, 0, 10, 0 }.CopyTo(report, 1);
        return report;
    }

    internal static byte[] BuildInitReport(byte reportId)
    {
        byte[] report = new byte[520];
        report[0] = reportId;
        new byte[] { 0x87, 0, 0, 1, 0, 2 }.CopyTo(report, 1);
        return report;
    }

    internal static byte[] BuildStatusReport(byte reportId)
    {
        byte[] report = new byte[20];
        report[0] = reportId;
        report[1] = 5;
        report[2] = 1;
        // Byte 8 is the report ID plus 6, wrapping past 255 in byte arithmetic.
        report[8] = (byte)(reportId + 6);
        return report;
    }

    internal static byte[] BuildQueryReport(byte reportId)
    {
        byte[] report = new byte[20];
        report[0] = reportId;
        report[1] = 0x4A;
        report[2] = 1;
        return report;
    }

    /// <summary>
    /// The length is checked first, so the index reads cannot go out of range.
    /// </summary>
    internal static bool IsExpectedReport(ReadOnlySpan<byte> data, byte reportId, bool isShort, byte command) =>
        data.Length == (isShort ? 20 : 520) && data[0] == reportId && data[1] == command;

    internal static KeyBinding? FindModelFromReport(ReadOnlySpan<byte> data, bool isShort) =>
        DeviceRegistry2.FindModel(data.Slice(isShort ? 5 : 8, 6));

    /// <summary>
    /// Levels above 100 are rejected. In the flags byte, a high nibble of 1 sets the first flag and
    /// a low nibble of 1 sets the second: 0x11 sets both, 0x10 only the first, 0x21 only the
    /// second.
    /// </summary>
    internal static bool TryParseBattery(ReadOnlySpan<byte> data, byte reportId, bool isShort, out BatteryState? battery)
    {
        battery = null;
        if (!IsExpectedReport(data, reportId, isShort, isShort ? (byte)0x4A : (byte)0x87))
        {
            return false;
        }
        int offset = isShort ? 5 : 8;
        int level = data[offset];
        if (level > 100)
        {
            return false;
        }
        byte flags = data[offset + 1];
        battery = new BatteryState(level, flags >> 4 == 1, (flags & 15) == 1);
        return true;
    }
}
