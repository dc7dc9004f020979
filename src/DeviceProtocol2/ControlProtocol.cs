/*
 * Builds the control requests for the battery and charging queries, parses their replies, and
 * holds the timeout, retry and per-candidate budget limits that BatteryReader uses. The two
 * requests differ only in their request code. Each reply must echo that code in byte 0 before byte
 * 1 is read. It also matches vendor and product IDs against DeviceRegistry and packs a request
 * into a fixed-size frame.
 */
using System.Buffers.Binary;

namespace DeviceProtocol2;

/// <summary>
/// Mision 控制请求的构造与应答解析。
/// </summary>
internal static class ControlProtocol
{
    public const ushort AlphaVendorId = 0x39A5;
    public const ushort AlphaProductId = 0x3FF1;
    public const string ModelName = "Mision Alpha Pro";
    public const string DeviceIdString = "39A5:3FF1";
    public const string ModelSlug = "mision-alpha-pro";
    public const byte RequestTypeIn = 0xC0;
    public const byte ChargingRequestCode = 0x86;
    public const byte BatteryRequestCode = 0x87;
    public const ushort ZeroValue = 0;
    public const ushort ZeroIndex = 0;
    public const ushort MaxPayloadLength = 64;
    public const int ControlTimeoutMs = 500;
    public const int MaxAttempts = 3;
    public const int MaxPercent = 100;
    public const int TotalBudgetMs = 3000;
    public const uint FrameMagic = 2233555u;
    public const int FrameLength = 128;
    public const int ValueOffset = 16;
    public const uint FrameSignatureA = 23u;
    public const uint FrameSignatureB = 67u;
    public const byte FrameTag = 23;

    /// <summary>
    /// These are properties, so each read builds a new request. BatteryReader narrows TimeoutMs
    /// with a with-expression.
    /// </summary>
    public static ControlRequest BatteryControlRequest =>
        new(RequestTypeIn, BatteryRequestCode, ZeroValue, ZeroIndex, MaxPayloadLength, ControlTimeoutMs);

    public static ControlRequest ChargingControlRequest =>
        new(RequestTypeIn, ChargingRequestCode, ZeroValue, ZeroIndex, MaxPayloadLength, ControlTimeoutMs);

    /// <summary>
    /// Returns true only when one registered model matches both IDs.
    /// </summary>
    public static bool IsKnownDevice(int vendorId, int productId)
    {
        foreach (var model in DeviceRegistry.All)
        {
            if (vendorId == model.VendorId && productId == model.ProductId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Prepends the \\?\ prefix and does no other checks.
    /// </summary>
    public static string ToDevicePath(string path)
    {
        return @"\\?\" + path;
    }

    /// <summary>
    /// Rejects any request type other than RequestTypeIn and any length of 0 or over
    /// MaxPayloadLength. The result is a zeroed 128-byte frame with the two signature words written
    /// little-endian at offsets 0 and 4, the tag at 8, the request code at 12, the value at 16, the
    /// index at 20 and a 1 at 24.
    /// </summary>
    internal static byte[] BuildControlBuffer(ControlRequest request)
    {
        if (request.RequestType != RequestTypeIn)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                request.RequestType,
                $"请求类型必须为 0x{RequestTypeIn:X2}");
        }

        if (request.Length is 0 or > MaxPayloadLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                request.Length,
                $"请求长度必须大于 0 且不超过 {MaxPayloadLength}");
        }

        var buffer = new byte[FrameLength];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(0, 4), FrameSignatureA);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(4, 4), FrameSignatureB);
        buffer[8] = FrameTag;
        buffer[12] = request.Request;
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(ValueOffset, 2), request.Value);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(20, 2), request.Index);
        buffer[24] = 1;
        return buffer;
    }

    /// <summary>
    /// Delegates to DeviceRegistry.TryGetModel and discards the model.
    /// </summary>
    internal static bool IsMatch(string deviceId, string hardwareIds)
    {
        return DeviceRegistry.TryGetModel(deviceId, hardwareIds, out _);
    }

    /// <summary>
    /// Example: the reply 0x87 0x4B gives 75%, 0x87 0x65 fails because 101 exceeds MaxPercent, and
    /// a reply starting with 0x86 fails the tag check. Bytes after the second are ignored, and
    /// IsCharging is left false for the caller to set.
    /// </summary>
    public static bool TryParseBatteryStatus(
        ReadOnlySpan<byte> response,
        out BatteryStatus2 status,
        out string error)
    {
        status = default;
        error = string.Empty;

        if (response.Length < 2)
        {
            error = $"应答长度不足 2 字节，实际长度={response.Length}";
            return false;
        }

        if (response[0] != BatteryRequestCode)
        {
            error = $"应答命令 tag 不匹配，期望 0x{BatteryRequestCode:X2}，实际 0x{response[0]:X2}";
            return false;
        }

        int percent = response[1];
        if (percent is < 0 or > MaxPercent)
        {
            error = $"电量百分比超出 0-100 范围：{percent}";
            return false;
        }

        status = new BatteryStatus2(percent, false);
        return true;
    }

    /// <summary>
    /// Byte 1 must be 0 or 1 after the 0x86 echo, so 0x86 0x02 fails. Bytes after the second are
    /// ignored.
    /// </summary>
    public static bool TryParseChargingState(
        ReadOnlySpan<byte> response,
        out bool isCharging,
        out string error)
    {
        isCharging = false;
        error = string.Empty;

        if (response.Length < 2)
        {
            error = $"应答长度不足 2 字节，实际长度={response.Length}";
            return false;
        }

        if (response[0] != ChargingRequestCode)
        {
            error = $"应答命令 tag 不匹配，期望 0x{ChargingRequestCode:X2}，实际 0x{response[0]:X2}";
            return false;
        }

        if (response[1] > 1)
        {
            error = $"充电状态字节只能为 0 或 1，实际 0x{response[1]:X2}";
            return false;
        }

        isCharging = response[1] == 0;
        return true;
    }
}
