/*
 * Holds the dongle's identifiers and known models, matches names and HID collections against them,
 * and builds and checks the 33-byte query frame. BuildFrame lays out a zero leading byte, the
 * fixed header and a 4-byte nonce. TryParseReading accepts a response only if it echoes those
 * bytes back with the expected tag and zero tail, then extracts three reading bytes.
 */
using System.Security.Cryptography;

namespace Protocol;

/// <summary>
/// EVOWORKS 2.4G dongle 的产品型号与设备标识常量，以及 D001 查询帧的构造与解析。
/// </summary>
internal static class KnownDevices
{
    public const string PluginId = "evoworks-2.4g-plugin";

    public static readonly DeviceModel3 PrimaryModel = new(
        "f#00000000feedc0de",
        "EVOWORKS 2.4G",
        BatteryPlugin.ModelKey);

    public static readonly DeviceModel3 SecondaryModel = new(
        "f#00000000feedc0de",
        "EVOWORKS TIKRPro",
        BatteryPlugin.TikrProModelKey);

    public const string DeviceKey = "evoworks:36b0:3002:d001";

    public const int VendorId = 0x36B0;
    public const int ProductId = 0x3002;
    public const int FrameLength = 33;

    private static ReadOnlySpan<byte> Header => [0xaa, 0xe7, 0x45, 0x42, 0x41, 0x54, 0x02, 0x00];

    /// <summary>
    /// Product names are trimmed and compared case-insensitively; null or unmatched input yields
    /// null.
    /// </summary>
    public static DeviceModel3? FindByProductName(string? productName)
    {
        var normalized = productName?.Trim();
        if (string.Equals(normalized, PrimaryModel.ProductName, StringComparison.OrdinalIgnoreCase))
        {
            return PrimaryModel;
        }

        if (string.Equals(normalized, SecondaryModel.ProductName, StringComparison.OrdinalIgnoreCase))
        {
            return SecondaryModel;
        }

        return null;
    }

    /// <summary>
    /// Device names must match exactly, with case and whitespace significant.
    /// </summary>
    public static DeviceModel3? FindByDeviceName(string? deviceName)
    {
        if (deviceName == PrimaryModel.DeviceName)
        {
            return PrimaryModel;
        }

        if (deviceName == SecondaryModel.DeviceName)
        {
            return SecondaryModel;
        }

        return null;
    }

    public static bool MatchesVendorProduct(int vendorId, int productId)
    {
        return vendorId == VendorId && productId == ProductId;
    }

    public static bool IsVendorCollection(string devicePath, int usagePage, int usage, bool isInput, int outputReportByteLength, int featureReportByteLength)
    {
        var index = devicePath.IndexOf(BatteryPlugin.DevicePathMarker, StringComparison.OrdinalIgnoreCase);
        // The marker must be found, and the character six positions after its start must be '#' or
        // '&'. A path that ends there, or continues with another character, is rejected.
        var endsMarker = index >= 0 && index + 6 < devicePath.Length &&
                         devicePath[index + 6] is '#' or '&';

        // Only non-input collections on usage page 0xFF60 and usage 0x61, with 33-byte output and
        // feature reports, qualify.
        return endsMarker &&
               usagePage == 0xFF60 &&
               usage == 0x61 &&
               !isInput &&
               outputReportByteLength == FrameLength &&
               featureReportByteLength == FrameLength;
    }

    public static byte[] CreateRandomFrame()
    {
        return BuildFrame(RandomNumberGenerator.GetBytes(4));
    }

    public static byte[] BuildFrame(ReadOnlySpan<byte> deviceNonce)
    {
        if (deviceNonce.Length != 4)
        {
            throw new ArgumentException("Device Nonce must be 4 bytes", nameof(deviceNonce));
        }

        // Byte 0 stays zero, bytes 1-8 take the header, bytes 9-12 take the nonce, and bytes 13-32
        // remain zero.
        var payload = new byte[FrameLength];
        Header.CopyTo(payload.AsSpan(1));
        deviceNonce.CopyTo(payload.AsSpan(9));
        return payload;
    }

    public static bool TryParseReading(ReadOnlySpan<byte> responsePayload, ReadOnlySpan<byte> expectedAnyPayload, out BatteryReading3 snapshot)
    {
        snapshot = default;
        // The response must be 33 bytes, start with zero and echo bytes 1-12 of the request
        // (header plus nonce). It must also carry 0xD1 at byte 16 and the ASCII text D001 at bytes
        // 17-20.
        if (expectedAnyPayload.Length != FrameLength ||
            responsePayload.Length != FrameLength ||
            responsePayload[0] != 0x00 ||
            expectedAnyPayload[0] != 0x00 ||
            !expectedAnyPayload.Slice(1, 8).SequenceEqual(Header) ||
            !responsePayload.Slice(1, 12).SequenceEqual(expectedAnyPayload.Slice(1, 12)) ||
            responsePayload[16] != 0xD1 ||
            !responsePayload.Slice(17, 4).SequenceEqual("D001"u8))
        {
            return false;
        }

        // Bytes 21-32 must all be zero; any non-zero byte there rejects the frame.
        for (var index = 21; index < FrameLength; index++)
        {
            if (responsePayload[index] != 0)
            {
                return false;
            }
        }

        // Bytes 13, 14 and 15 become RawPercent, Pending and Mode.
        snapshot = new BatteryReading3(
            responsePayload[13],
            responsePayload[14],
            responsePayload[15]);
        return true;
    }
}

internal readonly record struct BatteryReading3(byte RawPercent, byte Pending, byte Mode)
{
    /// <summary>
    /// A percent is exposed only when Mode is 0x01 and the raw value is at most 100. Mode 1 with 85
    /// gives 85; mode 1 with 120, or mode 0 with 85, gives null.
    /// </summary>
    public int? Percent => Mode == 0x01 && RawPercent <= 100 ? RawPercent : null;
}
