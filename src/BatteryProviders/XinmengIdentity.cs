namespace EasyBluetooth.Helpers
{
    /// <summary>
    /// Names the Xinmeng receiver provider shows its devices under.
    /// </summary>
    internal static class DeviceDisplayNameHelper
    {
        internal const string Xinmeng = "Xinmeng 2.4G";
    }

    internal static class DeviceTypeHelper
    {
        internal const string Mouse = "Mouse";
    }
}

namespace BatteryProviders
{
    /// <summary>
    /// The identity keys the Xinmeng receiver provider registers and confirms its devices under.
    /// </summary>
    internal static class XinmengIdentityResolver
    {
        internal const string RouteKey = "xinmeng-hid";
        internal const string RoleKey = "receiver";
        internal const string ModelKey = "xinmeng-receiver";
    }

    internal static class PhysicalKeyBuilder
    {
        /// <summary>
        /// Prefix of the Xinmeng physical keys: the receiver's vendor id in hex.
        /// </summary>
        internal const string HashVendorId = "3151";
    }
}
