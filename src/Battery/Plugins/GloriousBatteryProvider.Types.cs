/*
 * Declares the mutable per-device record kept in _devices and the value returned by a successful
 * battery read. DeviceEntry has no locking of its own; the scan and report passes update its
 * properties in place.
 */
namespace Battery.Plugins
{
    public sealed partial class GloriousBatteryProvider
    {
        // Device state kept per physical key.
        private sealed class DeviceEntry
        {
            /// <summary>
            /// The key this entry was created for; unlike DeviceId it never changes.
            /// </summary>
            private readonly string _physicalKey;

            /// <summary>
            /// Starts as the combined source and physical key, and may be replaced by
            /// UpdateDeviceId or by adoption from another entry.
            /// </summary>
            private string _deviceId;

            private string _displayName = ModelName;

            /// <summary>
            /// Path of the interface that last answered; empty means no preference.
            /// </summary>
            private string _preferredDevicePath = string.Empty;

            /// <summary>
            /// Raw PID of the best candidate or of the last reading, which may be 8219 while the
            /// canonical PID is 8245.
            /// </summary>
            private ushort _lastSeenPid;

            /// <summary>
            /// Stays 0 until a supported PID has been seen.
            /// </summary>
            private ushort _canonicalPid;

            /// <summary>
            /// Set after the first successful reading and not cleared in the shown code. It decides
            /// whether a failed read is published as flagged or gets a placeholder.
            /// </summary>
            private bool _isVerified;

            private bool _uiReported;

            public DeviceEntry(string physicalKey, string deviceId)
            {
                _physicalKey = physicalKey;
                _deviceId = deviceId;
                DeviceId = deviceId;
            }

            public string PhysicalKey
            {
                get => _physicalKey;
            }

            public string DeviceId
            {
                get => _deviceId;
                set => _deviceId = value;
            }

            public string DisplayName
            {
                get => _displayName;
                set => _displayName = value;
            }

            public string PreferredDevicePath
            {
                get => _preferredDevicePath;
                set => _preferredDevicePath = value;
            }

            public ushort LastSeenPid
            {
                get => _lastSeenPid;
                set => _lastSeenPid = value;
            }

            public ushort CanonicalPid
            {
                get => _canonicalPid;
                set => _canonicalPid = value;
            }

            public bool IsVerified
            {
                get => _isVerified;
                set => _isVerified = value;
            }

            /// <summary>
            /// Whether a row for this device has already been reported to the UI.
            /// </summary>
            public bool UiReported
            {
                get => _uiReported;
                set => _uiReported = value;
            }
        }

        /// <summary>
        /// Percent is 0–100 as checked by the parser; ProductId is the raw PID of the interface
        /// that answered.
        /// </summary>
        private readonly record struct BatteryReading(int Percent, bool IsCharging, ushort ProductId);
    }
}
