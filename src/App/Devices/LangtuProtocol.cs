/*
 * Builds and checks the fixed 32-byte HID frames used to read a battery percentage from one
 * vendor/product ID pair, and matches device product names against two profiles. Each frame may be
 * preceded by a one-byte report ID, and every offset calculation shifts by one when it is.
 * Responses are accepted only when they have the exact length, the expected header, a level of at
 * most 100 and a matching checksum byte.
 */
namespace App.Devices;

internal sealed record DeviceProfile3(
    string DeviceName,
    string ProductName,
    string ModelKey,
    string DeviceIdPrefix);

internal static class LangtuProtocol
{
    public const int VendorId = 0x05ac;
    public const int ProductId = 0x024f;
    public const string PluginId = "langtu-2.4g-plugin";
    public const string DisplayName = "LANGTU T88";
    public const string ModelName = "T88-2.4G";
    public const string ProductKey = "langtu-t88";
    public const string HardwareId = "05AC:024F";
    public const string DeviceIdPrefix = "langtu:t88:vid=05AC:pid=024F";

    public const int FrameLength = 32;
    public const int TimeoutMs = 3000;

    public static readonly DeviceProfile3 PrimaryProfile = new(
        global::Localization.StringTable.UO(),
        global::Localization.StringTable.aYG(),
        global::Localization.StringTable.aYg(),
        HardwareId);

    public static readonly DeviceProfile3 SecondaryProfile = new(
        PluginId,
        DisplayName,
        ModelName,
        HardwareId);

    /// <summary>
    /// Compares the trimmed name, ignoring case, with PrimaryProfile first and then
    /// SecondaryProfile; a name matching neither returns null.
    /// </summary>
    public static DeviceProfile3? FindProfile(string? productName)
    {
        string? trimmed = productName?.Trim();
        if (string.Equals(trimmed, PrimaryProfile.ProductName, StringComparison.OrdinalIgnoreCase))
        {
            return PrimaryProfile;
        }

        if (string.Equals(trimmed, SecondaryProfile.ProductName, StringComparison.OrdinalIgnoreCase))
        {
            return SecondaryProfile;
        }

        return null;
    }

    public static bool IsKnownIds(int vendorId, int productId)
    {
        return vendorId == VendorId && productId == ProductId;
    }

    public static bool IsKnownProfile(string? productName)
    {
        return FindProfile(productName) is not null;
    }

    public static bool IsValidFrameMarkers(
        bool prependReportId,
        int firstByte,
        int secondByte)
    {
        // With a report ID the expected markers are 0x20 then 0x20; without one they are 0 then
        // 0x21.
        int expectedFirstByte = prependReportId ? 0x20 : 0;
        return firstByte == expectedFirstByte && secondByte == (prependReportId ? 0x20 : 0x21);
    }

    public static byte[] BuildFrame(bool prependReportId)
    {
        // Without a report ID this is 32 bytes: 0x20, 0x01, 29 zeros, then 0x21. With one it is 33
        // bytes, and the leading 0 acts as the report ID.
        byte[] packet = new byte[FrameLength + (prependReportId ? 1 : 0)];
        int offset = prependReportId ? 1 : 0;
        packet[offset] = 0x20;
        packet[offset + 1] = 0x01;
        packet[offset + 31] = 0x21;
        return packet;
    }

    public static bool HasValidHeader(
        ReadOnlySpan<byte> response,
        bool prependReportId)
    {
        int offset = prependReportId ? 1 : 0;
        // A response needs at least offset + 3 bytes. With a report ID, byte 0 must be zero. The
        // header then reads 0x20, 0x01, 0x00.
        if (response.Length < offset + 3 ||
            (prependReportId && response[0] != 0) ||
            response[offset] != 0x20 ||
            response[offset + 1] != 0x01)
        {
            return false;
        }

        return response[offset + 2] == 0x00;
    }

    public static bool TryReadLevel(
        ReadOnlySpan<byte> response,
        bool prependReportId,
        out int percent)
    {
        // Percent stays at -1 whenever the frame is rejected, and the read log prints that value.
        percent = -1;
        int offset = prependReportId ? 1 : 0;
        if (response.Length != FrameLength + offset ||
            !HasValidHeader(response, prependReportId))
        {
            return false;
        }

        ReadOnlySpan<byte> payload = response[offset..];
        // Payload byte 3 holds the level, and anything above 100 is rejected before the checksum
        // is computed.
        if (payload[3] > 100)
        {
            return false;
        }

        int sum = 0;
        // The checksum is the low byte of the sum of payload bytes 0 to 30. For example, a header
        // of 0x20 0x01 0x00, a level of 0x50 (80) and zeros elsewhere sum to 0x71, so byte 31 must
        // be 0x71.
        for (int index = 0; index < 31; index++)
        {
            sum += payload[index];
        }
        if (payload[31] != (sum & 0xff))
        {
            return false;
        }

        percent = payload[3];
        return true;
    }
}
