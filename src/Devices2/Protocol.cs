/*
 * Defines the 32-byte report format used with the Dell 2.4G devices: it builds feature-report
 * commands, validates an identification reply, and parses device-info and battery replies into
 * DeviceInfo and BatteryLevel2. Parsed model tokens are resolved through KnownDevices, whose table
 * also supplies the plugin's supported-device names. Each parser first checks the length, report
 * ID and command byte through HasHeader, and it returns false or null on bad input rather than
 * throwing.
 */
using System;
using System.Linq;
using System.Text;
using EasyBluetooth.Models;

namespace Devices2;

/// <summary>Pure protocol logic: report layout, product table and report parsing.</summary>
internal static class Protocol2
{
    internal const string PluginId = "dell-24g-plugin";
    internal const ushort ProductId = 0x413C;
    internal const byte FeatureReportId = 0x08, InputReportId = 0x01;
    internal const int ReportLength = 32, MaxSlots = 6;

    internal static readonly ushort[] KnownProductCodes =
    [
        0x2516, 0x2517, 0x2518,
        0x2519,
        0x2119, 0xC080,
    ];

    /// <summary>
    /// Groups the product codes into classes 1 to 3; any code not in KnownProductCodes gives 0.
    /// </summary>
    internal static int GetDeviceClass(ushort pid) => pid switch
    {
        0x2516 or 0x2517 or 0x2518 => 1,
        0x2519 => 2,
        0x2119 or 0xC080 => 3,
        _ => 0,
    };

    /// <summary>
    /// Returns a zero-filled report whose first three bytes are the report ID and the two
    /// arguments; e.g. (3, 2) gives 08 03 02 followed by 29 zeros.
    /// </summary>
    internal static byte[] BuildCommand(byte a, byte b)
    {
        var r = new byte[ReportLength];
        r[0] = FeatureReportId;
        r[1] = a;
        r[2] = b;
        return r;
    }

    internal static bool IsValidReport(ReadOnlySpan<byte> report)
    {
        // Byte 5 is the name length, and capping it at 25 keeps the slice from byte 6 inside the
        // 32 bytes; byte 2 must be nonzero, and bytes 3 and 4 must not both be zero.
        if (!HasHeader(report, FeatureReportId, 1) || report[2] == 0 || (report[3] | report[4]) == 0 ||
            report[5] == 0 || report[5] > 25)
            return false;
        var name = Encoding.Latin1.GetString(report.Slice(6, report[5]));
        // Only these two exact names pass, and the match is case-sensitive.
        return name is PluginId or "dell-24g-bridge";
    }

    internal static DeviceInfo? ParseDeviceInfo(ReadOnlySpan<byte> report, byte expectedCount, int protocol)
    {
        if (!HasHeader(report, FeatureReportId, 3) || report[2] != expectedCount ||
            report[3] is not (1 or 2)) return null;
        // Unit is a 24-bit little-endian value in bytes 5 to 7, so 34 12 00 gives 0x1234; all
        // zeros and all ones are rejected.
        var unit = report[5] | (report[6] << 8) | (report[7] << 16);
        if (unit is 0 or 0x00FF_FFFF) return null;
        var device = report.Slice(8, 20);
        // The model text must end with a NUL within bytes 8 to 27; a missing terminator (-1) or a
        // leading NUL (0) rejects the report.
        var end = device.IndexOf((byte)0);
        if (end <= 0) return null;
        var model = Encoding.Latin1.GetString(device[..end]).Trim().ToUpperInvariant();
        if (model.Length == 0) return null;
        // Protocol 3 and later carry the class as the whole byte, while earlier ones pack it in
        // bits 1 to 3, so 0x0A gives 5.
        var deviceClass = protocol >= 3 ? report[4] : (byte)((report[4] >> 1) & 0b111);
        // Bit 5 of byte 30 becomes Enabled, which gates the model lookup in DeviceInfo.Model.
        return new DeviceInfo(unit, deviceClass, model, (report[30] & 0x20) != 0);
    }

    internal static bool HasHeader(ReadOnlySpan<byte> report, byte reportId, byte command) =>
        report.Length == ReportLength && report[0] == reportId && report[1] == command;

    internal static BatteryLevel2? ParseBatteryReport(ReadOnlySpan<byte> report, byte expectedClass,
        bool v10 = false)
    {
        // Version 1.0 sends battery data as input report 0x01 with command 0x08, and otherwise it
        // comes as feature report 0x08 with command 0x10; the class must be 1 to 6 and must be
        // echoed in byte 2, and a percent above 100 rejects the report.
        if (!HasHeader(report, v10 ? InputReportId : FeatureReportId, v10 ? (byte)0x08 : (byte)0x10)
            || expectedClass is < 1 or > 6 || report[2] != expectedClass || report[3] > 100) return null;
        return new BatteryLevel2(report[3], report[4]);
    }
}

internal sealed record KnownDevice(string Key, DeviceType Type, string Alias)
{
    internal string Name => "Dell " + Key;
}

internal static class KnownDevices
{
    internal static KnownDevice? FindDevice(string token)
    {
        var matches = Entries.Where(
            m => string.Equals(token, m.Key, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(token, m.Alias, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        // Take(2) is enough to tell a unique match from an ambiguous one: "KB", the alias of both
        // KM7321 and KM7321W, yields null, as does a token with no match.
        return matches.Length != 1 ? null : matches[0];
    }

    internal static readonly KnownDevice[] Entries =
    [
        new("KM7321", DeviceType.Keyboard, "KB"), new("KM7321W", DeviceType.Keyboard, "KB"),
        new("KD7521DCW", DeviceType.Keyboard, "KD7521DC"), new("KD7521DCT", DeviceType.Keyboard, "KD7521DC"),
        new("KD7521WK", DeviceType.Keyboard, "KD7521W"), new("KD7521BK", DeviceType.Keyboard, "KD7521B"),
        new("KB7520DC", DeviceType.Keyboard, "KD7520DC"),
        new("KD7520", DeviceType.Keyboard, "KD7520DC"), new("KB7520", DeviceType.Keyboard, "KB7520"),
        new("MS7321W", DeviceType.Mouse, "MS"), new("MS819", DeviceType.Mouse, "MS7320W"),
        new("MS7021W", DeviceType.Mouse, "MS7020W"), new("WM7021DCB", DeviceType.Mouse, "WM7020DC"),
        new("WM7021", DeviceType.Mouse, "MS7020W"), new("MS7320DCW", DeviceType.Mouse, "MS"),
        new("WM527DCT", DeviceType.Mouse, "WM528DC"), new("WM527DC", DeviceType.Mouse, "WM528DC"),
        new("WM527W", DeviceType.Mouse, "WM528W"), new("WM7021WD", DeviceType.Mouse, "WM7020WD"),
        new("WM7020B", DeviceType.Mouse, "WM7020WD"), new("WM7020W", DeviceType.Mouse, "WM7020WD"),
        new("WM7020DC", DeviceType.Mouse, "WM7020DC"),
    ];
}

internal readonly record struct DeviceInfo(int Unit, byte DeviceClass, string ModelToken, bool Enabled)
{
    /// <summary>
    /// A disabled device has no model even when its token is known.
    /// </summary>
    internal KnownDevice? Model => !Enabled ? null : KnownDevices.FindDevice(ModelToken);
}

internal readonly record struct BatteryLevel2(byte Percent, byte RawCharge)
{
    /// <summary>
    /// Charging and Full both need one of the low two bits set, and bit 2 tells them apart: 0x01 is
    /// charging, 0x05 is full, 0x04 is neither.
    /// </summary>
    internal bool Charging => (RawCharge & 0b11) != 0 && (RawCharge & 0b100) == 0;
    internal bool Full => (RawCharge & 0b11) != 0 && (RawCharge & 0b100) != 0;
}
