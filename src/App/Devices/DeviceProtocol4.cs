/*
 * Decodes one fixed-length receiver report into a battery level and a charging flag, and builds
 * device ids by prefixing a physical key. A report is only accepted from a receiver probe of a
 * supported product with the expected length and marker bytes.
 */
namespace App.Devices;

internal static class DeviceProtocol4
{
    public const string PluginSlug = "lingbao-2.4g-plugin";
    public const string DisplayModelName = "Lingbao M9";
    public const string ModelKey = "lingbao:m9";
    public const int PayloadLength = 33;

    public static string BuildId(string physicalKey)
    {
        return Localization.StringTable.GetIdPrefix() + physicalKey;
    }

    public static bool TryParseAdvertisement(ReadOnlySpan<byte> payload, ushort productId, global::BatteryProtocol.DeviceProbing probing, out int level, out bool charging)
    {
        level = -1;
        charging = false;
        if (probing != global::BatteryProtocol.DeviceProbing.Receiver
            || !global::BatteryProtocol.ProbeProtocol.IsSupportedDevice(2362, productId)
            || payload.Length != PayloadLength
            || payload[0] != 9
            || payload[3] != 8)
        {
            return false;
        }

        // The low seven bits hold the level and the top bit marks charging. For example, 0xD5
        // gives level 85 and charging true, while 0xE5 gives 101 and the whole report is rejected.
        var value = payload[1] & 0x7F;
        if (value > 100)
        {
            return false;
        }

        level = value;
        charging = (payload[1] & 0x80) != 0;
        return true;
    }
}
