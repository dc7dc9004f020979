/*
 * Collects the device's protocol constants and the helpers that build outgoing reports and
 * validate incoming ones. CreateQueryPrefix and SplitActivationCommands produce byte arrays to
 * send. TryParseBattery and TryParseRumble check a fixed header pattern before extracting values,
 * and they return a readable error with a hex dump instead of throwing. The product-ID helpers map
 * IDs to display names.
 */
namespace App.Aula;

internal static class ProtocolConstants
{
    public const int MainVendorId = 0x045E;
    public const ushort MainProductId = 0x028E;
    public const int QueryVendorId = 0x20BC;
    public const ushort QueryProductId = 0x507F;
    public const int VendorId = 0x045E;
    public const ushort ExpectedProductId = 0x028E;
    public const string FullDeviceName = "BETOP Asura 2 Pro+ / 北通阿修罗 2 Pro+";
    public const string FallbackGenericProductNamePrefix = "BETOP / 北通 2.4G Device";
    public const int ReportLength = 64;
    public const int ActivationPacketLength = 8;
    public const int BatteryCommandOffset = 0;
    public const int MinimumStep = 1;
    public const int SettleDelay = 4;
    public const int LastPayloadIndex = 7;
    public const int PacketLength = 8;
    public const int HighThreshold = 250;
    public const int TimeoutMs = 1000;
    public const int RumbleIntervalMs = 50;
    public const int RumblePulseMs = 50;
    public const int ReconnectDelayMs = 1000;
    public const int RetryDelayMs = 150;
    public const int ReportTypeIndex = 2;
    public const int MaxBatteryRaw = 250;
    public const int ExpiryMilliseconds = 15000;
    public const byte VendorFeatureVersion = 0x02;
    public const byte PrefixByte1 = 0x90;
    public const byte PrefixByte4 = 0x10;

    /// <summary>
    /// This is a read-only view; CreateQueryPrefix copies it into a writable report.
    /// </summary>
    public static ReadOnlySpan<byte> QueryPrefix => [VendorFeatureVersion, PrefixByte1, 0x00, 0x00, PrefixByte4, 0x00];

    private static ReadOnlySpan<byte> ActivationCommandBytes =>
    [
        0x00, 0x08, 0x00, 0x01, 0x06, 0x00, 0x00, 0x00, 0x00, 0x08, 0x00, 0x05, 0x03, 0x00, 0x00, 0x00,
        0x00, 0x08, 0x00, 0x02, 0x04, 0x00, 0x00, 0x00, 0x00, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x08, 0x00, 0x09, 0xF3, 0x00, 0x00, 0x00, 0x00, 0x08, 0x00, 0xC6, 0x05, 0x00, 0x00, 0x00,
        0x00, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x08, 0x00, 0x02, 0x01, 0x00, 0x00, 0x00,
        0x00, 0x08, 0x00, 0x06, 0x05, 0x00, 0x00, 0x00, 0x00, 0x08, 0x00, 0x08, 0x03, 0x00, 0x00, 0x00,
        0x00, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x08, 0x00, 0x09, 0xF3, 0x00, 0x00, 0x00,
        0x00, 0x08, 0x00, 0xC6, 0x05, 0x00, 0x00, 0x00, 0x00, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    ];

    /// <summary>
    /// Returns a 64-byte (ReportLength) buffer whose first six bytes are QueryPrefix and whose
    /// remaining 58 bytes are zero.
    /// </summary>
    public static byte[] CreateQueryPrefix()
    {
        var report = new byte[ReportLength];
        QueryPrefix.CopyTo(report);
        return report;
    }

    /// <summary>
    /// Cuts the activation table into consecutive 8-byte arrays in table order, so the table's 112
    /// bytes give 14 commands. Integer division drops any trailing bytes that would not fill a
    /// whole packet.
    /// </summary>
    public static byte[][] SplitActivationCommands()
    {
        var commands = new byte[ActivationCommandBytes.Length / ActivationPacketLength][];

        for (var index = 0; index < commands.Length; index++)
        {
            commands[index] = ActivationCommandBytes
                .Slice(index * ActivationPacketLength, ActivationPacketLength)
                .ToArray();
        }

        return commands;
    }

    /// <summary>
    /// Accepts only a frame of exactly 8 bytes, with zeros at indexes 0, 2, 5, 6 and 7 and 0x08 at
    /// index 1. Bytes 3 and 4 become the left and right motor levels, divided by 255 into the range
    /// 0.0 to 1.0; for example, 0x80 gives 128/255 ≈ 0.502.
    /// </summary>
    public static bool TryParseRumble(ReadOnlySpan<byte> frame, out VibrationState vibration, out string error)
    {
        vibration = default;
        error = string.Empty;

        if (frame.Length != PacketLength)
        {
            error = $"电量响应头长度不正确，期望 {PacketLength} 字节，实际 {frame.Length}";
            return false;
        }

        if (frame[0] != 0x00 || frame[1] != 0x08 || frame[2] != 0x00 || frame[5] != 0x00 || frame[6] != 0x00 || frame[7] != 0x00)
        {
            error = "电量响应数据头不符合已知 BETOP Asura 2 Pro+ 格式。原始数据：" + FormatBytes(frame);
            return false;
        }

        vibration = new VibrationState(
            frame[3],
            frame[4],
            frame[3] / 255d,
            frame[4] / 255d);
        return true;
    }

    /// <summary>
    /// bytesRead may be smaller than the buffer, and only the first bytesRead bytes are checked.
    /// Bytes 0, 1 and 4 must match QueryPrefix. Byte 7 serves as both the percentage and the raw
    /// value, so 0x64 reads as 100% and any value above 100 fails.
    /// </summary>
    public static bool TryParseBattery(byte[] responseBytes, int bytesRead, out BatteryReading reading, out string error)
    {
        reading = default;
        error = string.Empty;

        if (bytesRead < PacketLength || responseBytes.Length < bytesRead)
        {
            error = $"原厂查询响应长度不足 {PacketLength} 字节，实际 {bytesRead}";
            return false;
        }

        var response = responseBytes.AsSpan(0, bytesRead);
        if (response[0] != VendorFeatureVersion || response[1] != PrefixByte1 || response[4] != PrefixByte4)
        {
            // The hex dump covers at most the first eight bytes.
            var sample = Math.Min(response.Length, PacketLength);
            error = "原厂查询响应 Feature Report 头不符合 PlayStation Configurator 槽位含义。原始数据：" + FormatBytes(response[..sample]);
            return false;
        }

        int batteryBar = response[7];
        if (batteryBar is < 0 or > 100)
        {
            error = $"原厂查询响应电量不在 0~100 范围内，实际值：{batteryBar}";
            return false;
        }

        reading = new BatteryReading(batteryBar, response[7]);
        return true;
    }

    public static bool IsKnownProductId(int productId)
    {
        return productId == MainProductId || productId == QueryProductId;
    }

    public static bool IsMainDevice(int vendorId, int productId)
    {
        return vendorId == MainVendorId && productId == MainProductId;
    }

    /// <summary>
    /// IDs outside the two known products get the generic name instead of failing.
    /// </summary>
    public static string GetDeviceName(int productId)
    {
        return IsKnownProductId(productId) ? FullDeviceName : FallbackGenericProductNamePrefix;
    }

    private static string FormatBytes(ReadOnlySpan<byte> data)
    {
        return BitConverter.ToString(data.ToArray()).Replace('-', ' ');
    }
}
