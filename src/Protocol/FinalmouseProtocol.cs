/*
 * Builds fixed-size query frames and parses the replies for battery voltage and charging state. A
 * request is a 4-byte prefix copied into a zeroed 64-byte buffer. Each parser looks for a 4-byte
 * header at offset 0 and then at offset 1. On a match it reports the decoded value and the offset
 * that matched; otherwise it returns a text describing the mismatch. The product-id helpers map
 * code 256 to one display name and every other id to the dongle alias.
 */
namespace Protocol;

internal static class FrameProtocol
{
    /// <summary>
    /// VID（idVendor）= 13853 = 0x361D。
    /// </summary>
    public const int DeviceId = 13853;
    /// <summary>
    /// IsUltralightX and GetDeviceName treat this product id as the specific model; any other id
    /// counts as a generic dongle.
    /// </summary>
    public const ushort BatteryDeviceCode = 256;
    public const string UltralightXName = "Finalmouse UltralightX";

    /// <summary>Finalmouse 2.4G 设备的另一个常见别名。</summary>
    public const string DongleName = "Finalmouse 2.4G Device";

    /// <summary>请求帧固定长度（字节），请求末尾自动 pad 到该长度。</summary>
    public const int FrameBufferSize = 64;

    public const int MinimumResponseLength = 6;

    public const int ShortDelayMs = 250;
    public const int ResponseTimeoutMs = 3000;
    public const int RetryDelayMs = 50;

    private const int VoltageLowByteOffset = 4;
    private const int VoltageHighByteOffset = 5;
    private const int ChargingStateOffset = 4;

    public const byte ChargingStateOff = 0;
    public const byte ChargingStateOn = 1;

    /// <summary>BatteryQuery ([0x04, 0x02, 0xE0, 0x00])。</summary>
    public static ReadOnlySpan<byte> BatteryQueryPrefix => [0x04, 0x02, 0xE0, 0x00];

    /// <summary>ChargingQuery ([0x02, 0x02, 0x8A, 0x00])。</summary>
    public static ReadOnlySpan<byte> ChargingQueryPrefix => [0x02, 0x02, 0x8A, 0x00];

    /// <summary>BatteryReply 的响应头；偏移 0 优先，偏移 1 回退。</summary>
    public static ReadOnlySpan<byte> BatteryResponseHeader => [0x05, 0x04, 0x05, 0x02];

    /// <summary>ChargingReply 的响应头；偏移 0 优先，偏移 1 回退；头之后的字节 = 0 表示未充电、= 1 表示充电中。</summary>
    public static ReadOnlySpan<byte> ChargingResponseHeader => [0x05, 0x03, 0x25, 0x01];

    public static bool IsUltralightX(int productId)
    {
        return productId == BatteryDeviceCode;
    }

    public static string GetDeviceName(int productId)
    {
        if (productId != BatteryDeviceCode)
        {
            return DongleName;
        }

        return UltralightXName;
    }

    public static byte[] GetBatteryQuery()
    {
        return CreateQueryRequest(BatteryQueryPrefix);
    }

    public static byte[] GetChargingQuery()
    {
        return CreateQueryRequest(ChargingQueryPrefix);
    }

    public static bool TryParseBattery(
        ReadOnlySpan<byte> responseData,
        out BatteryReading reading,
        out int payloadOffset,
        out string error)
    {
        reading = default;
        payloadOffset = -1;
        error = string.Empty;

        // The header is tried at offset 0 first and then at offset 1, so a reply with one extra
        // leading byte still parses; offset 0 wins when both match.
        foreach (int payloadOffsetCandidate in new[] { 0, 1 })
        {
            // Length greater than offset+5 guarantees both voltage bytes exist; for example, at
            // offset 1 the reply needs at least 7 bytes.
            if (responseData.Length > payloadOffsetCandidate + 5 &&
                StartsWithAt(responseData, payloadOffsetCandidate, BatteryResponseHeader))
            {
                // The voltage is little-endian: bytes 0x74 and 0x0E give 116 + 14*256 = 3700 mV.
                int channelMv = responseData[payloadOffsetCandidate + 4] +
                                responseData[payloadOffsetCandidate + 5] * 256;
                int percent = ConvertVoltageToPercent(channelMv);
                reading = new BatteryReading(percent, channelMv);
                payloadOffset = payloadOffsetCandidate;
                return true;
            }
        }

        error = BuildMismatchDescription(responseData, BatteryResponseHeader, "BatteryReply");
        return false;
    }

    public static bool TryParseCharging(
        ReadOnlySpan<byte> responseData,
        out ChargingState2 reading,
        out int payloadOffset,
        out string error)
    {
        reading = default;
        payloadOffset = -1;
        error = string.Empty;

        foreach (int payloadOffsetCandidate in new[] { 0, 1 })
        {
            // Only one state byte follows the header, so the length only has to exceed offset+4.
            if (responseData.Length > payloadOffsetCandidate + 4 &&
                StartsWithAt(responseData, payloadOffsetCandidate, ChargingResponseHeader))
            {
                byte state = responseData[payloadOffsetCandidate + 4];
                // A matched header with a state other than 0 or 1 fails at once, without trying
                // offset 1.
                if (state != ChargingStateOff &&
                    state != ChargingStateOn)
                {
                    error = $"ChargingReply 的状态字段值越 [0,1]：{state:X2}（偏移 {payloadOffsetCandidate}";
                    return false;
                }

                reading = new ChargingState2(
                    IsCharging: state == ChargingStateOn,
                    State: state);
                payloadOffset = payloadOffsetCandidate;
                return true;
            }
        }

        error = BuildMismatchDescription(responseData, ChargingResponseHeader, "ChargingReply");
        return false;
    }

    public static int ConvertVoltageToPercent(int milliVolts)
    {
        // Linear map of 10 mV per percent starting at 3400 mV: 3700 mV gives 30, and 3405 mV gives
        // 0.5, which rounds away from zero to 1. Results outside 0 to 100 are clamped, so 4500 mV
        // (110) becomes 100.
        int percent = (int)Math.Round((milliVolts - 3400) / 10d, MidpointRounding.AwayFromZero);
        return Math.Clamp(percent, 0, 100);
    }

    private static byte[] CreateQueryRequest(ReadOnlySpan<byte> queryPrefix)
    {
        // The new array is zero-filled, so the bytes after the prefix serve as padding up to
        // FrameBufferSize.
        byte[] request = new byte[FrameBufferSize];
        queryPrefix.CopyTo(request);
        return request;
    }

    private static bool StartsWithAt(ReadOnlySpan<byte> responseData, int payloadOffset, ReadOnlySpan<byte> expectedHeader)
    {
        // Short input is rejected before slicing, because Slice would throw if the header ran past
        // the end.
        if (responseData.Length < payloadOffset + expectedHeader.Length)
        {
            return false;
        }

        return responseData.Slice(payloadOffset, expectedHeader.Length).SequenceEqual(expectedHeader);
    }

    private static string BuildMismatchDescription(ReadOnlySpan<byte> responseData, ReadOnlySpan<byte> expectedHeader, string frameName)
    {
        // Shows the expected header length plus four bytes, or the whole reply if it is shorter,
        // so an empty reply gives an empty prefix string.
        int actualHeaderLength = Math.Min(responseData.Length, expectedHeader.Length + 4);
        string actualHeader = FormatBytes(responseData.Slice(0, actualHeaderLength));
        return $"{frameName} 的 header 不符：预期 `{FormatBytes(expectedHeader)}` 但实际前缀是 `{actualHeader}";
    }

    private static string FormatBytes(ReadOnlySpan<byte> bytes)
    {
        // BitConverter joins hex pairs with dashes; replacing them gives text such as "05 04 05
        // 02".
        return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
    }
}

internal readonly record struct BatteryReading(int Percent, int VoltageMv);

internal readonly record struct ChargingState2(bool IsCharging, byte State);
