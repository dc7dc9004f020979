/*
 * Holds the shared state for the battery monitor: fixed timing values, per-device pending and
 * battery state types, and the startup routine. DeviceEntry is a mutable record of one device's
 * identity, status and battery readings, with private setters. Create builds it, Update refreshes
 * it in place, SetIdentity rewrites its keys, and ToSnapshot copies it into a
 * UnifiedApiDeviceSnapshot together with caller-supplied display values. StartMonitoringAsync runs
 * one recovery check after a short delay, and DisposeCancellationSource releases shutdownSource.
 */
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;

namespace BatteryMonitoring
{
    public sealed partial class BatteryMonitor : IBatteryProviderContext, IDisposable
    {
        /// <summary>
        /// Fixed durations for the whole class, set once when the type is initialized and never
        /// changed.
        /// </summary>
        private static readonly TimeSpan ProbeDelay = TimeSpan.FromMilliseconds(1500);
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan GlobalDedupeWindow = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan ScanTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Gate is a private object instance that can be used in lock statements over the other
        /// properties. Both timestamps start at DateTimeOffset.MinValue, which is earlier than any
        /// real time, so a new instance reads as never pushed and never seen.
        /// </summary>
        private sealed class PendingBatteryState
        {
            public object Gate { get; } = new();
            public DateTimeOffset LastPushedUtc { get; set; } = DateTimeOffset.MinValue;
            public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.MinValue;
            public string PendingName { get; set; }
            public string PendingDeviceId { get; set; }
            public int PendingLeftBattery { get; set; }
            public int PendingRightBattery { get; set; }
            public int PendingCaseBattery { get; set; }
            /// <summary>
            /// Unlike PendingName and PendingDeviceId, which start as null, the connection status
            /// starts as an empty string.
            /// </summary>
            public string PendingConnectionStatus { get; set; } = string.Empty;
            public bool PendingIsCharging { get; set; }
        }

        /// <summary>
        /// As a readonly record struct it is immutable and has value equality, so two states are
        /// equal only when all seven members match.
        /// </summary>
        private readonly record struct DeviceBatteryState(
            string Name,
            string DeviceId,
            int LeftBattery,
            int RightBattery,
            int CaseBattery,
            string ConnectionStatus,
            bool IsCharging);

        /// <summary>
        /// Every property has a private setter, so an entry changes only through Create, Update and
        /// SetIdentity.
        /// </summary>
        private sealed class DeviceEntry
        {
            public string Key { get; private set; } = string.Empty;
            public string UserConfigKey { get; private set; } = string.Empty;
            public string Id { get; private set; } = string.Empty;
            public string Name { get; private set; } = string.Empty;
            public DeviceSource Source { get; private set; }
            /// <summary>
            /// Create overwrites this default with its status argument.
            /// </summary>
            public string Status { get; private set; } = "Paired";
            public string ConnectionStatus { get; private set; } = string.Empty;
            public int? Battery { get; private set; }
            public bool IsCharging { get; private set; }
            public bool IsSleeping { get; private set; }
            public bool IsBatteryUnsupported { get; private set; }
            public DateTimeOffset? BatteryLastUpdatedUtc { get; private set; }
            public int? LeftBattery { get; private set; }
            public int? RightBattery { get; private set; }
            public int? CaseBattery { get; private set; }

            /// <summary>
            /// Sets every property straight from the arguments, including Key, which Update leaves
            /// alone.
            /// </summary>
            public static DeviceEntry Create(
                string key,
                string userConfigKey,
                string id,
                string name,
                DeviceSource source,
                string status,
                string connectionStatus,
                int? battery,
                bool isCharging,
                bool isSleeping,
                bool isBatteryUnsupported,
                DateTimeOffset? batteryLastUpdatedUtc,
                int? leftBattery,
                int? rightBattery,
                int? caseBattery)
            {
                return new DeviceEntry
                {
                    Key = key,
                    UserConfigKey = userConfigKey,
                    Id = id,
                    Name = name,
                    Source = source,
                    Status = status,
                    ConnectionStatus = connectionStatus,
                    Battery = battery,
                    IsCharging = isCharging,
                    IsSleeping = isSleeping,
                    IsBatteryUnsupported = isBatteryUnsupported,
                    BatteryLastUpdatedUtc = batteryLastUpdatedUtc,
                    LeftBattery = leftBattery,
                    RightBattery = rightBattery,
                    CaseBattery = caseBattery
                };
            }

            /// <summary>
            /// Changes the entry in place and returns the same instance. Key is never changed here,
            /// so the entry keeps its lookup key unless SetIdentity is called.
            /// </summary>
            public DeviceEntry Update(
                string userConfigKey,
                string id,
                string name,
                DeviceSource source,
                string status,
                string connectionStatus,
                int? battery,
                bool isCharging,
                bool isSleeping,
                bool isBatteryUnsupported,
                DateTimeOffset? batteryLastUpdatedUtc,
                int? leftBattery,
                int? rightBattery,
                int? caseBattery)
            {
                UserConfigKey = userConfigKey;
                Id = id;
                Name = name;
                Source = source;
                Status = status;
                ConnectionStatus = connectionStatus;
                IsCharging = isCharging;
                IsSleeping = isSleeping;
                IsBatteryUnsupported = isBatteryUnsupported;
                // A null timestamp keeps the last recorded update time instead of clearing it.
                if (batteryLastUpdatedUtc.HasValue)
                {
                    BatteryLastUpdatedUtc = batteryLastUpdatedUtc;
                }

                // The stored battery is kept only when the device is sleeping, its battery is
                // supported, and no new reading arrived. For example, isSleeping true,
                // isBatteryUnsupported false and battery null keep an earlier 80; an awake device
                // with battery null clears it to null.
                if (!isSleeping || isBatteryUnsupported || battery.HasValue)
                {
                    Battery = battery;
                }

                // The left, right and case values are always replaced, so passing null clears them
                // even while the device sleeps.
                LeftBattery = leftBattery;
                RightBattery = rightBattery;
                CaseBattery = caseBattery;
                return this;
            }

            /// <summary>
            /// Rewrites only the identifying fields; name, status and all battery data stay as they
            /// are.
            /// </summary>
            public void SetIdentity(string key, string userConfigKey, string id, DeviceSource source)
            {
                Key = key;
                UserConfigKey = userConfigKey;
                Id = id;
                Source = source;
            }

            /// <summary>
            /// Source is written as its enum member name in lower case. The renamed name, device
            /// type and tray flag come from the caller, and the left, right and case values go to
            /// the AirPods-prefixed snapshot fields.
            /// </summary>
            public UnifiedApiDeviceSnapshot ToSnapshot(string? renamedName, string deviceType, bool isShownInTray)
            {
                return new UnifiedApiDeviceSnapshot
                {
                    Id = Id,
                    Name = Name,
                    RenamedName = renamedName,
                    DeviceType = deviceType,
                    Source = Source.ToString().ToLowerInvariant(),
                    Status = Status,
                    ConnectionStatus = ConnectionStatus,
                    Battery = Battery,
                    IsCharging = IsCharging,
                    IsSleeping = IsSleeping,
                    IsBatteryUnsupported = IsBatteryUnsupported,
                    IsShownInTray = isShownInTray,
                    BatteryLastUpdatedUtc = BatteryLastUpdatedUtc,
                    AirPodsLeftBattery = LeftBattery,
                    AirPodsRightBattery = RightBattery,
                    AirPodsCaseBattery = CaseBattery
                };
            }
        }

        /// <summary>
        /// Waits 100 ms, then runs one recovery check tagged "startup". Cancellation is ignored
        /// silently; any other exception is logged by message only and not rethrown.
        /// </summary>
        private async Task StartMonitoringAsync()
        {
            try
            {
                await Task.Delay(100);
                await PeriodicRecoveryCheckAsync("startup");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logger.Debug("Periodic native scan check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The Task parameter is unused; the signature matches an Action&lt;Task&gt; callback such
        /// as a ContinueWith continuation.
        /// </summary>
        private void DisposeCancellationSource(Task _)
        {
            shutdownSource.Dispose();
        }
    }
}
