/*
 * Declares the calls a battery provider makes back into its host. They add, remove or update
 * devices and battery levels, map plugin keys to device ids, rename a device's id, and start
 * per-source refreshes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BatteryProtocol;
using EasyBluetooth.Models;

namespace EasyBluetooth.Services.Providers
{
    /// <summary>
    /// What a battery provider reports to: BatteryMonitor implements it and hands itself to every
    /// provider's StartScanAsync and ReportValueAsync.
    /// </summary>
    public interface IBatteryProviderContext
    {
        IServiceProvider Services { get; }

        /// <summary>
        /// Only name, deviceId, battery, connectionStatus and source are required. Omitted flags
        /// arrive as false and an omitted observedAt as null.
        /// </summary>
        void UpsertDevice(
            string name,
            string deviceId,
            int battery,
            string connectionStatus,
            DeviceSource source,
            bool isCached = false,
            bool isSuppressed = false,
            bool isExplicit = false,
            bool isCharging = false,
            bool isActive = false,
            DateTimeOffset? observedAt = default);

        void RemoveDevice(string deviceId);

        void NotifyBatteryLevel(string deviceId, int level);

        bool TryUpdateLevel(string deviceId, int level);

        IReadOnlySet<string> GetDeviceIdsByState(int level);

        void RegisterDevice(DeviceRegistration registration);

        void ApplyRegistry(BatteryUpdate update);

        bool TryResolveDevice(string pluginId, string physicalKey, string modelKey, out string confirmedDeviceId, out string displayName);

        /// <summary>
        /// Takes both the old and the new id, so a device's key can be replaced. displayName may be
        /// null.
        /// </summary>
        void UpdateDeviceStatus(string oldDeviceId, string newDeviceId, DeviceSource source, string? displayName);

        /// <summary>
        /// The three refresh calls return a Task, so a caller has to await it to know the refresh
        /// has finished.
        /// </summary>
        Task RefreshSourceAsync(DeviceSource source, IReadOnlySet<string> deviceIds);

        Task RefreshDevicesAsync(IReadOnlySet<string> classicPresentIds);

        Task NotifyDevicesAsync(IReadOnlySet<string> bleIds);

        void ApplyBatteryReport(string name, string deviceId, DeviceSource source, int left, int right, int casePower, string connectionStatus, bool isCharging);

        /// <summary>
        /// Unlike ApplyBatteryReport, this takes no DeviceSource argument.
        /// </summary>
        void ApplyLegacyReport(string name, string deviceId, int left, int right, int caseBat, string connectionStatus, bool isCharging);
    }
}
