/*
 * Groups numeric protocol constants with helpers that build zero-filled query buffers. Each
 * buffer's six-byte prefix and display label are chosen by a DeviceProfile2 value: Alternate
 * selects the charging variants, and every other value selects the discharging ones.
 */
using Localization;

namespace DeviceProtocol3;

internal static class ProtocolConstants
{
    public const int ProbeMagic = 14142;
    public const ushort ModeQueryCode = 132;
    public const ushort StatusQueryCode = 84;
    public const ushort ModelCodeA = 30;
    public const ushort ModelCodeB = 28;
    public const int FeatureReportSize = 64;
    public const int MaxRetries = 250;
    public const int ScanTimeoutMs = 3000;
    public const int PollIntervalMs = 50;
    public const int NoneValue = 0;
    public const int ShortSleepMs = 3;
    public const int LongSleepMs = 5;
    public const int ChannelCount = 6;
    public const int MaxAttempts = 7;
    public const byte StatusReadCommand = 161;
    public const byte CommandPrefix = 2;
    public const byte ChargingQueryCode = 131;
    public const byte ModeOff = 0;
    public const byte ModeOn = 1;
    public const byte ModeDefault = 0;

    public static ReadOnlySpan<byte> DischargingQueryPrefix => new byte[] { 0, 0, 2, 2, 0, 131 };

    public static ReadOnlySpan<byte> ChargingQueryPrefix => new byte[] { 0, 0, 0, 2, 0, 131 };

    public static bool IsSupportedProduct(int productId)
    {
        // Accepts exactly four product ids: 30, 28, 29 and 22.
        return productId == ModelCodeA || productId == ModelCodeB || productId == 29 || productId == 22;
    }

    public static byte[] BuildQueryBuffer(DeviceProfile2 state, int length)
    {
        // The buffer is never shorter than 65 bytes. A request for 40 yields 65 bytes, with byte 0
        // zero, bytes 1 to 6 holding the prefix and the rest zero. A request for 100 yields 100
        // bytes.
        var size = Math.Max(65, length);
        var buffer = new byte[size];
        buffer[0] = 0;
        GetQueryPrefix(state).CopyTo(buffer.AsSpan(1));
        return buffer;
    }

    public static byte[] CreateEmptyBuffer(int length)
    {
        // The minimum here is 64 bytes, one less than BuildQueryBuffer, and the whole buffer is
        // zero.
        var size = Math.Max(64, length);
        var buffer = new byte[size];
        buffer[0] = 0;
        return buffer;
    }

    /// <summary>
    /// Every profile other than Alternate, including unknown ones, uses the discharging prefix.
    /// </summary>
    public static ReadOnlySpan<byte> GetQueryPrefix(DeviceProfile2 state)
    {
        if (state != DeviceProfile2.Alternate)
        {
            return DischargingQueryPrefix;
        }

        return ChargingQueryPrefix;
    }

    public static string GetDeviceLabel(DeviceProfile2 state)
    {
        // Uses the same Alternate test as GetQueryPrefix, so the label and the prefix always
        // agree.
        if (state != DeviceProfile2.Alternate)
        {
            return StringTable.DischargingLabel();
        }

        return StringTable.ChargingLabel();
    }
}
