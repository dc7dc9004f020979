using DeviceCatalog;

namespace App.Audeze;

/// <summary>
/// Identity strings of the dongle plugins, taken from each dongle's protocol class so the manifest
/// and device matching stay in step.
/// </summary>
internal static class DongleNames
{
    internal static class Antgamer
    {
        public const string VariantId = Agm535Packets.DeviceKey;
        public const string Brand = "Antgamer";
        public const string Model = Agm535Packets.DeviceName;
    }
}
