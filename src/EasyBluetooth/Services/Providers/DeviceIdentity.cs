using System;
using System.Text.RegularExpressions;
using Windows.Devices.Enumeration;

namespace EasyBluetooth.Services
{
    /// <summary>
    /// Rules on device ids: which ids stand for no real device, and the stable id of a Bluetooth
    /// device (its address) that its classic and LE nodes share.
    /// </summary>
    public static class DeviceIdentity
    {
        private const string AddressProperty = "System.Devices.Aep.DeviceAddress";
        private static readonly Regex MacShape = new("^[0-9a-f]{2}([:-]?[0-9a-f]{2}){5}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex MacInId = new("([0-9a-f]{2}[:-]){5}[0-9a-f]{2}|(?<=[_&#-])[0-9a-f]{12}(?=[&#_]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// True for a blank id or "unknown": no device can be keyed by it.
        /// </summary>
        public static bool IsUnknown(string? deviceId)
            => string.IsNullOrWhiteSpace(deviceId) || deviceId.Trim().Equals("unknown", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True for an id that is a bare Bluetooth address ("AA:BB:CC:DD:EE:FF", "aabbccddeeff"),
        /// which some paired devices surface in place of a real device id.
        /// </summary>
        public static bool LooksLikeMacPlaceholder(string? deviceId)
            => !string.IsNullOrWhiteSpace(deviceId) && MacShape.IsMatch(deviceId.Trim());

        /// <summary>
        /// True for ids that stand for no real device: blank, unknown or a bare address.
        /// </summary>
        public static bool IsPlaceholderDeviceId(string? deviceId)
            => IsUnknown(deviceId) || LooksLikeMacPlaceholder(deviceId);

        // The callers ask the same question under these names.
        public static bool IsSyntheticKey(string? deviceId) => IsPlaceholderDeviceId(deviceId);
        public static bool IsKnownDeviceId(string? deviceId) => IsPlaceholderDeviceId(deviceId);
        public static bool IsEasyNoteLocalWidget(string? deviceId) => IsPlaceholderDeviceId(deviceId);
        public static bool IsSyntheticAlias(string? deviceId) => IsPlaceholderDeviceId(deviceId);
        public static bool IsTargetRecordId(string? deviceId) => IsPlaceholderDeviceId(deviceId);

        /// <summary>
        /// The stable id of a Bluetooth device, "BT_" and its address in upper-case hex, read from
        /// the address property or, without it, from the device id; null when neither has one.
        /// </summary>
        public static string? GetStableId(DeviceInformation? device)
        {
            if (device is null)
                return null;
            string? address = null;
            if (device.Properties != null && device.Properties.TryGetValue(AddressProperty, out var value) && value is string text)
                address = text;
            if (string.IsNullOrWhiteSpace(address))
            {
                var matches = MacInId.Matches(device.Id ?? string.Empty);
                // The remote address is the last one in a "BluetoothLE#BluetoothLE<local>-<remote>" id.
                address = matches.Count > 0 ? matches[^1].Value : null;
            }
            if (string.IsNullOrWhiteSpace(address))
                return null;
            var hex = address.Replace(":", string.Empty).Replace("-", string.Empty).ToUpperInvariant();
            return hex.Length == 12 ? "BT_" + hex : null;
        }

        public static string? GetStableDeviceId(DeviceInformation? device) => GetStableId(device);
        public static string? GetCanonicalId(DeviceInformation? device) => GetStableId(device);
        public static string? GetUniqueId(DeviceInformation? device) => GetStableId(device);
        public static string? From(DeviceInformation? device) => GetStableId(device);
    }
}
