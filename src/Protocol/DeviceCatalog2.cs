/*
 * Describes one vendor's HID device family. It holds a fixed model table and lookups that classify
 * a vendor/product pair as a listed model, the receiver or another known product. It also holds
 * helpers for the fixed-length frames: checking a report descriptor's shape, building zeroed
 * command frames, accepting replies by their first two bytes, and reading a little-endian
 * vendor/product pair from a reply.
 */
using System.Buffers.Binary;
using App.Interop;
using HidSharp.Reports;
using EasyBluetooth.Services;

namespace Protocol;

internal static class DeviceCatalog2
{
    public const string ProductTag = "feker-2.4g-plugin";
    public const string RadioTag = "feker:rdr";
    public const ushort VendorId = 14000;
    public const ushort ReceiverPid = 12290;
    public const byte BatteryQueryCode = 0xD0;
    public const byte SettingsFlag = 0x10;
    public const byte StatusQueryCode = 0x30;
    public const byte CloseCode = 0x11;
    public const byte HeartbeatCode = 0x12;

    public static IReadOnlyList<DeviceModel2> Models { get; } = new ReadOnlyArrayWrapper<DeviceModel2>(new DeviceModel2[]
    {
        new DeviceModel2(
            12525,
            HwdProbeStrings.RdrProductName,
            HwdProbeStrings.RdrManufacturer),
        new DeviceModel2(
            12372,
            HwdProbeStrings.RdrProMockinProductName,
            HwdProbeStrings.RdrProductionManufacturer),
        new DeviceModel2(
            12373,
            HwdProbeStrings.RdrProSetePuroProductName,
            HwdProbeStrings.RdrProSetePuroManufacturer),
    });

    /// <summary>
    /// Any other vendor gives null, as does a Pid with no table entry.
    /// </summary>
    public static DeviceModel2? FindModel(int vendorId, int productId) =>
        vendorId == VendorId ? Models.FirstOrDefault(model => model.Pid == productId) : null;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, and FindModel repeats the vendor check, so any other
    /// vendor is always false.
    /// </summary>
    public static bool IsKnownDevice(ushort vendorId, ushort productId) =>
        vendorId == VendorId && productId is 12518 || FindModel(vendorId, productId) is not null;

    public static bool MatchesReceiver(int vendorId, int productId) =>
        vendorId == VendorId && (productId is ReceiverPid || FindModel(vendorId, productId) is not null);

    /// <summary>
    /// Byte 0 of both sizes is the unnumbered report ID slot and stays zero.
    /// </summary>
    public static int ReportLength(bool isReceiver) => isReceiver ? 33 : 65;

    public static bool IsMatchingDescriptor(ReportDescriptor descriptor, int reportLength)
    {
        if (descriptor.ReportsUseID)
        {
            return false;
        }
        // Exactly one item may carry the vendor usage; zero or several fail the match.
        var items = descriptor.DeviceItems
            .Where(item => item.Usages.GetAllValues().Contains(0xFF600061u))
            .ToArray();
        return items.Length == 1
            && HasSingleReport(items[0].InputReports, reportLength)
            && HasSingleReport(items[0].OutputReports, reportLength);
    }

    /// <summary>
    /// Needs exactly one report, so an empty sequence or a second report fails. Its data must fill
    /// the frame minus the ID byte; a 65-byte frame needs 64 * 8 = 512 bits.
    /// </summary>
    private static bool HasSingleReport(IEnumerable<Report> reports, int reportLength)
    {
        using var enumerator = reports.GetEnumerator();
        if (!enumerator.MoveNext())
        {
            return false;
        }
        var report = enumerator.Current;
        if (report is null || report.ReportID != 0 || report.Length != reportLength)
        {
            return false;
        }
        if (report.DataItems.Sum(item => item.TotalBits) != (reportLength - 1) * 8)
        {
            return false;
        }
        return !enumerator.MoveNext();
    }

    public static byte[] BuildCommand(bool isReceiver, byte command)
    {
        var report = new byte[ReportLength(isReceiver)];
        // Only bytes 1, 2 and 5 are set, and byte 0 stays 0, which IsValidResponse also expects on
        // replies.
        report[1] = 0xAA;
        report[2] = command;
        report[5] = isReceiver ? (byte)0x18 : (byte)0x38;
        return report;
    }

    public static bool IsValidResponse(ReadOnlySpan<byte> frame, int expectedLength) =>
        frame.Length == expectedLength && frame[0] == 0 && frame[1] == 0xAA;

    /// <summary>
    /// With the default offset, the vendor comes from bytes 10-11 and the product from bytes 12-13.
    /// Heartbeat frames use offset 11.
    /// </summary>
    public static (ushort VendorId, ushort ProductId) ReadVendorAndProduct(ReadOnlySpan<byte> frame, int offset = 10)
    {
        var vendorId = BinaryPrimitives.ReadUInt16LittleEndian(frame[offset..]);
        var productId = BinaryPrimitives.ReadUInt16LittleEndian(frame[(offset + 2)..]);
        return (vendorId, productId);
    }
}

/// <summary>
/// A null Model with no foreign flag means nothing was found. A non-null Battery marks a complete
/// readback.
/// </summary>
internal readonly record struct ProbeResult(
    DeviceModel2? Model,
    byte? Battery = null,
    byte ChargeFlag = 0,
    bool ForeignIdentity = false);
