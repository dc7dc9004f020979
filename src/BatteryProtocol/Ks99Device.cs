/*
 * Recognises the keyboard by its HID vendor and product IDs plus a name check, and builds the
 * battery query report. The constants describe a fixed 20-byte report layout and the header
 * expected on the final response.
 */
using System;
using HidSharp;

namespace BatteryProtocol;

/// <summary>
/// Helper methods to identify the Redragon HID device.
/// </summary>
internal static class Ks99Device
{
    public const int VendorId = 0x3554;
    public const int ProductId = 0xFA09;

    public const int ReportLength = 20;
    public const int MaxPayloadLength = 250;
    public const int ResponseTimeoutMs = 4000;
    public const int BatteryValueOffset = 2;
    public const int FinalResponseHeaderLength = 6;
    public const int BatteryIndexOffset = 7;
    public const byte ReportType = 0x01;
    public const byte StatusFlag = 0x10;

    public const byte TrailerByte = 0x19;

    public const string ProductName = "REDRAGON KS99";

    public static ReadOnlySpan<byte> BatteryQueryPrefix => new byte[] { 0x13, 0x05, 0x01, 0x00 };
    public static ReadOnlySpan<byte> FinalResponseHeader => new byte[] { 0x13, 0x0A, 0x01, 0x00, 0x04, 0x05 };

    /// <summary>
    /// The report holds the four prefix bytes at indices 0–3, zeros in between, and TrailerByte at
    /// index 19, the last slot of ReportLength.
    /// </summary>
    public static byte[] BuildBatteryQuery()
    {
        var report = new byte[ReportLength];
        BatteryQueryPrefix.CopyTo(report);
        report[19] = TrailerByte;
        return report;
    }

    /// <summary>
    /// The IDs must match first. Then the product name is tested, and only if that fails is the
    /// device path tested, so a device that reports no name can still match by its path.
    /// </summary>
    public static bool IsSupportedDevice(HidDevice device)
    {
        if (device.VendorID != VendorId || device.ProductID != ProductId)
        {
            return false;
        }

        var productName = TryGetProductName(device);
        if (IsSupportedDevicePath(productName))
        {
            return true;
        }

        return IsSupportedDevicePath(device.DevicePath ?? string.Empty);
    }

    public static bool IsSupportedDevicePath(string? productName)
    {
        if (string.IsNullOrWhiteSpace(productName))
        {
            return false;
        }

        // Matching is case-insensitive on substrings, so any name or path containing "KS99" or
        // "K707" qualifies.
        return productName.IndexOf("REDRAGON KS99", StringComparison.OrdinalIgnoreCase) >= 0
            || productName.IndexOf("KS99", StringComparison.OrdinalIgnoreCase) >= 0
            || productName.IndexOf("K707", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Any failure while reading the name, or a null device, yields an empty string, which
    /// IsSupportedDevicePath rejects.
    /// </summary>
    public static string TryGetProductName(HidDevice? device)
    {
        try
        {
            return device?.GetProductName() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
