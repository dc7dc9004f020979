/*
 * Builds the HID probe request, a 9-byte feature report that starts with report ID 9 and command
 * 0x8F, and classifies the device from the reply.
 */
namespace BatteryProtocol
{
    internal static class ProbeProtocol
{
    public const int ReportId = 9;
    public static bool IsSupportedDevice(int vendorId, int productId) => vendorId == 0x093A && (productId == 0x522C || productId == 0x622C);
    public static byte[] CreateRequest() => [0x09, 0x8F, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];
    public static DeviceProbing ParseResponse(ReadOnlySpan<byte> response)
    {
        // A valid reply is exactly 9 bytes and echoes the ID and the command. Bytes 2 and 3 then
        // choose the type, so 1,4 gives Type2 and any pair not listed gives Unknown.
        if (response.Length != 9 || response[0] != ReportId || response[1] != 0x8F) return DeviceProbing.Unknown;
        return (response[2], response[3]) switch
        {
            (1, 1) => DeviceProbing.Type1,
            (1, 2) or (1, 4) => DeviceProbing.Type2,
            (1, 3) or (1, 5) => DeviceProbing.Type3,
            (1, 6) => DeviceProbing.Type6,
            (1, 8) or (1, 12) => DeviceProbing.Type8,
            (1, 9) => DeviceProbing.Type9,
            (1, 13) => DeviceProbing.Type13,
            (3, 11) => DeviceProbing.ExtendedType,
            _ => DeviceProbing.Unknown,
        };
    }
}
    }
