namespace BatteryProviders2;

/// <summary>
/// Product-name keywords of FLEsports receivers; the first one also prefixes their device ids.
/// </summary>
internal static class FlesportsProtocol
{
    internal static readonly string[] FlesportsKeywords = ["FLEsports", "FLE sports"];
}

/// <summary>
/// Names and statuses the FLEsports provider shows a receiver's device with.
/// </summary>
internal static class WirelessDeviceDetector
{
    internal const string Generic = Protocol.DeviceProtocol4.DeviceDescription;
    internal const string Keyboard = "keyboard";
    internal const string StatusUsb = "USB";
    internal const string StatusCharging = "Charging";
}
