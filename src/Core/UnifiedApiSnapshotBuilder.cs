/*
 * Builds the device snapshots served by the unified API from the main view model's device list.
 * The list has to be read on the UI thread: a call from a background thread marshals the capture
 * through the main window's dispatcher, waits up to two seconds, and falls back to the last cached
 * list. A version counter is bumped by view-model, collection and selection-store change events,
 * and a capture that overlaps such a change is discarded. Captured DeviceView items are filtered
 * by the stored export selection and then projected to BluetoothDeviceInfo or
 * UnifiedApiDeviceSnapshot. Battery values are hidden for restricted devices, and raw device ids
 * are replaced by short hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using App.Controls;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Updates;
using EasyBluetooth.ViewModels;
using Microsoft.UI.Dispatching;
using UsbCapture;

namespace Core;

public sealed class UnifiedApiSnapshotBuilder
{
    private static readonly TimeSpan UiSnapshotTimeout = TimeSpan.FromSeconds(2);

    private readonly MainWindowViewModel _mainWindowViewModel;
    private readonly AddonEntitlementService _addonEntitlement;
    private readonly DeviceRegistry2 _pluginPolicies;
    private readonly object _cacheLock = new();
    /// <summary>
    /// The version and the cached list are read and written only under _cacheLock.
    /// </summary>
    private long _cacheVersion;
    private IReadOnlyList<DeviceView> _cachedDevices = Array.Empty<DeviceView>();

    public UnifiedApiSnapshotBuilder(
        MainWindowViewModel mainWindowViewModel,
        AddonEntitlementService addonEntitlement,
        DeviceRegistry2 pluginPolicies)
    {
        _mainWindowViewModel = mainWindowViewModel;
        _addonEntitlement = addonEntitlement;
        _pluginPolicies = pluginPolicies;
        _mainWindowViewModel.ExportPolicyChanged += OnExportInputsChanged;
        _mainWindowViewModel.Devices.CollectionChanged += OnExportInputsChanged;
        ExportSelectionStore.Changed += OnExportInputsChanged;
        ExportSelectionStore.Load();
    }

    private void OnExportInputsChanged()
    {
        // Any input change clears the cache and bumps the version, so a UI capture already in
        // flight is rejected when it returns.
        lock (_cacheLock) { _cacheVersion++; _cachedDevices = Array.Empty<DeviceView>(); }
    }

    public IReadOnlyList<BluetoothDeviceInfo> GetDevices()
    {
        // A reduced projection: it omits DeviceType, Source, IsShownInTray and
        // BatteryLastUpdatedUtc, which only the status payload carries.
        return GetDeviceSnapshotItems().Select(d => new BluetoothDeviceInfo
        {
            Id = d.Id,
            Name = d.Name,
            RenamedName = d.RenamedName,
            Status = d.Status,
            ConnectionStatus = d.ConnectionStatus,
            Battery = d.Battery,
            IsCharging = d.IsCharging,
            IsSleeping = d.IsSleeping,
            IsBatteryUnsupported = d.IsBatteryUnsupported,
            AirPodsLeftBattery = d.AirPodsLeftBattery,
            AirPodsRightBattery = d.AirPodsRightBattery,
            AirPodsCaseBattery = d.AirPodsCaseBattery
        }).ToList();
    }

    public UnifiedApiStatusPayload BuildStatusPayload(int schemaVersion)
    {
        return new UnifiedApiStatusPayload
        {
            SchemaVersion = schemaVersion,
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            AppVersion = AppVersionProvider.GetCurrentVersion().ToString(),
            Devices = GetDeviceSnapshotItems().Select(d => new UnifiedApiDeviceSnapshot
            {
                Id = d.Id,
                Name = d.Name,
                RenamedName = d.RenamedName,
                DeviceType = d.DeviceType,
                Source = d.Source,
                Status = d.Status,
                ConnectionStatus = d.ConnectionStatus,
                Battery = d.Battery,
                IsCharging = d.IsCharging,
                IsSleeping = d.IsSleeping,
                IsBatteryUnsupported = d.IsBatteryUnsupported,
                IsShownInTray = d.IsShownInTray,
                BatteryLastUpdatedUtc = d.BatteryLastUpdatedUtc,
                AirPodsLeftBattery = d.AirPodsLeftBattery,
                AirPodsRightBattery = d.AirPodsRightBattery,
                AirPodsCaseBattery = d.AirPodsCaseBattery
            }).ToList()
        };
    }

    private IReadOnlyList<DeviceView> GetDeviceSnapshotItems()
    {
        IReadOnlyList<DeviceView> snapshot = GetExportableDeviceSnapshotItems();
        // The stored selection is applied by each item's SelectionKey, with AuthService.IsVip
        // passed through to Filter.
        return ExportSelectionStore.Load().Filter(snapshot, device => device.SelectionKey, AuthService.IsVip);
    }

    private IReadOnlyList<DeviceView> GetExportableDeviceSnapshotItems()
    {
        var dispatcher = EasyBluetooth.App.MainWindow?.DispatcherQueue;
        // With no main window, or when already on the UI thread, the capture runs directly and
        // replaces the cache.
        if (dispatcher == null || dispatcher.HasThreadAccess)
        {
            return UpdateCache(CaptureSnapshotItems());
        }
        
        List<DeviceView>? snapshot = null;
        long version;
        lock (_cacheLock) version = _cacheVersion;
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool queued = dispatcher.TryEnqueue(() =>
        {
            try { snapshot = CaptureSnapshotItems(); }
            catch (Exception ex)
            {
                Logger.Warn($"[UnifiedApiDataSource] 捕获 UI 快照失败：{ex.Message}");
            }
            finally
            {
                // Signalled in finally, so a failed capture releases the waiting thread at once
                // instead of holding it until the timeout.
                completion.TrySetResult(true);
            }
        });

        if (!queued)
        {
            Logger.Warn("[UnifiedApiDataSource] API 快照 UI 调度失败，返回最近缓存。");
            return GetCachedSnapshotItems();
        }

        // Blocks the calling thread for up to two seconds. If it times out, the callback may still
        // run later, but its result is never read.
        if (!completion.Task.Wait(UiSnapshotTimeout))
        {
            Logger.Warn("[UnifiedApiDataSource] API 快照 UI 回调超时，返回最近缓存。");
            return GetCachedSnapshotItems();
        }

        lock (_cacheLock)
        {
            // A change during the wait makes the capture stale; an empty list is returned rather
            // than that capture or the cleared cache.
            if (version != _cacheVersion) return Array.Empty<DeviceView>();
            return snapshot == null ? GetCachedSnapshotItems() : UpdateCache(snapshot);
        }
    }

    private IReadOnlyList<DeviceView> UpdateCache(List<DeviceView> snapshot)
    {
        // A fresh list is both stored and returned, so the cache does not alias the list the
        // caller passed in.
        var copy = snapshot.ToList();
        lock (_cacheLock) _cachedDevices = copy;
        return copy;
    }

    private IReadOnlyList<DeviceView> GetCachedSnapshotItems()
    {
        // The cached list is returned only when the add-on is purchased; otherwise the result is
        // empty. Each call returns a new list.
        lock (_cacheLock) return !_addonEntitlement.IsPurchased ? Array.Empty<DeviceView>() : _cachedDevices.ToList();
    }

    internal IReadOnlyList<DeviceModel> GetOrderedDevices()
    {
        // Drops null entries, placeholders and devices whose name is blank, while keeping
        // DeviceOrderService's ordering.
        return DeviceOrderService.OrderDevices(_mainWindowViewModel.Devices, null)
            .Where(device => device is not null && !device.IsPlaceholder && !string.IsNullOrWhiteSpace(device.Name))
            .ToList();
    }

    private List<DeviceView> CaptureSnapshotItems()
    {
        // One set is shared across every ShouldIncludeSource call in this capture, so each call
        // can see which sources the earlier devices already reported. Each device's result becomes
        // its batteryRestricted flag.
        var seenSources = new HashSet<DeviceSource>();
        var deviceLookup = _mainWindowViewModel.Devices.ToDictionary(
            device => device,
            device => _pluginPolicies.ShouldIncludeSource(device.Source, _addonEntitlement.IsPurchased, false, seenSources));
        IReadOnlyList<DeviceModel> devices = GetOrderedDevices();
        // Results are looked up by DeviceModel instance, because the per-device flags were
        // computed in collection order while items are emitted in display order.
        return devices.Select(device => CreateSnapshotItem(device, deviceLookup[device])).ToList();
    }

    private static DeviceView CreateSnapshotItem(DeviceModel device, bool batteryRestricted)
    {
        // Battery data is hidden if either the device itself or the per-source check restricts it.
        var restrictBattery = device.IsBatteryRestricted || batteryRestricted;

        return new DeviceView
        {
            SelectionKey = DeviceOrderService.GetOrderKey(device),
            Id = ComputeExternalDeviceId(device.DeviceId),
            Name = device.Name ?? string.Empty,
            RenamedName = GetRenamedName(device),
            DeviceType = GetDeviceClassification(device),
            Source = device.Source.ToString().ToLowerInvariant(),
            Status = ResolveDisplayStatus(
                device.ConnectionStatus,
                device.IsSleeping,
                restrictBattery ? null : NormalizeBattery(device.BatteryLevel)),
            ConnectionStatus = device.ConnectionStatus ?? string.Empty,
            Battery = restrictBattery ? null : NormalizeBattery(device.DisplayBatteryLevel),
            IsCharging = device.ChargingState == ChargingState.Charging,
            IsSleeping = device.IsSleeping,
            IsBatteryUnsupported = device.IsBatteryUnsupported,
            IsShownInTray = IsTrayShown(device),
            BatteryLastUpdatedUtc = device.IsHistoricalBattery
                ? device.LastKnownBatterySampleTime.ToUniversalTime()
                : NormalizeDate(device.BatteryLastUpdated),
            AirPodsLeftBattery = restrictBattery ? null : NormalizeBattery(device.DisplayAirPodsLeftBattery),
            AirPodsRightBattery = restrictBattery ? null : NormalizeBattery(device.DisplayAirPodsRightBattery),
            AirPodsCaseBattery = restrictBattery ? null : NormalizeBattery(device.DisplayAirPodsCaseBattery)
        };
    }

    private static string? GetRenamedName(DeviceModel device)
    {
        if (string.IsNullOrWhiteSpace(device.CustomName))
        {
            return null;
        }

        // RenamedName is set only when the custom name differs exactly (ordinal comparison) from
        // the device name.
        return string.Equals(device.CustomName, device.Name, StringComparison.Ordinal)
            ? null
            : device.CustomName;
    }

    private static string GetDeviceClassification(DeviceModel device)
    {
        return DeviceTypeResolver.GetDeviceType(device).ToUnifiedApiValue();
    }

    private static bool IsTrayShown(DeviceModel device)
    {
        // Only the fixed-device tray mode marks a device. The setting may match either
        // UserConfigKey or DeviceId, ignoring case, and a blank setting matches none.
        if (AppSettings.TrayDisplayMode != TrayDisplayMode.FixedDevice)
        {
            return false;
        }

        var trayDeviceId = AppSettings.TraySelectedDeviceId ?? string.Empty;
        return !string.IsNullOrWhiteSpace(trayDeviceId)
               && (string.Equals(trayDeviceId, device.UserConfigKey, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(trayDeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase));
    }

    private static DateTimeOffset? NormalizeDate(DateTime date)
    {
        // Dates within the first year after DateTime.MinValue are treated as never set and become
        // null.
        if (date <= DateTime.MinValue.AddYears(1))
        {
            return null;
        }

        // Unspecified times are taken as local time. For example, 10:00 Unspecified on a UTC+8
        // machine becomes 02:00 UTC.
        var utcDateTime = date.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(date, DateTimeKind.Local)
            : date;
        return utcDateTime.Kind == DateTimeKind.Utc
            ? new DateTimeOffset(utcDateTime, TimeSpan.Zero)
            : new DateTimeOffset(utcDateTime).ToUniversalTime();
    }

    private static int? NormalizeBattery(int value)
    {
        // Negative values mean unknown and become null; values above 100 are capped. For example,
        // -1 becomes null, 120 becomes 100 and 57 stays 57.
        return value < 0 ? null : Math.Clamp(value, 0, 100);
    }

    private static string ResolveDisplayStatus(string? connectionStatus, bool isSleeping, int? battery)
    {
        // A sleeping device, or any known battery value, is reported as connected whatever its
        // connection text says.
        if (isSleeping || battery != null)
        {
            return StringResources.ConnectionStatus_Connected;
        }

        var status = connectionStatus ?? string.Empty;
        // Matching is by case-insensitive substring against localized strings. Connecting or
        // pairing is checked before sleeping, and text matching neither falls through to
        // disconnected, as does an empty status.
        if (status.Contains(StringResources.ConnectionStatus_Connecting, StringComparison.OrdinalIgnoreCase)
            || status.Contains(StringResources.ConnectionStatus_Pairing, StringComparison.OrdinalIgnoreCase))
        {
            return StringResources.ConnectionStatus_Connecting;
        }

        if (status.Contains(StringResources.ConnectionStatus_Sleeping, StringComparison.OrdinalIgnoreCase))
        {
            return StringResources.ConnectionStatus_Connected;
        }

        return StringResources.ConnectionStatus_Disconnected;
    }

    private static string ComputeExternalDeviceId(string rawDeviceId)
    {
        if (string.IsNullOrWhiteSpace(rawDeviceId))
        {
            return string.Empty;
        }

        // The id is trimmed, encoded as UTF-8 and hashed with SHA-256, then the first 12 hex
        // characters are lowercased. The result is the same on every call, and the raw id is not
        // exposed. A blank id gives an empty string.
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(rawDeviceId.Trim());
        var hash = sha.ComputeHash(bytes);
        return Convert.ToHexString(hash)[..12].ToLowerInvariant();
    }

    /// <summary>
    /// Adapts the CollectionChanged signature so collection edits share the same cache
    /// invalidation.
    /// </summary>
    private void OnExportInputsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => OnExportInputsChanged();

    /// <summary>
    /// Internal carrier holding every field of both API projections. SelectionKey is used only for
    /// selection filtering and is never exported.
    /// </summary>
    private sealed class DeviceView
    {
        public string SelectionKey { get; init; } = string.Empty;
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string? RenamedName { get; init; }
        public string DeviceType { get; init; } = StringResources.TrayRestartNotice_ProtectedUnknownStatus;
        public string Source { get; init; } = StringResources.ConnectionStatus_Disconnected;
        public string Status { get; init; } = StringResources.ConnectionStatus_Disconnected;
        public string ConnectionStatus { get; init; } = string.Empty;
        public int? Battery { get; init; }
        public bool IsCharging { get; init; }
        public bool IsSleeping { get; init; }
        public bool IsBatteryUnsupported { get; init; }
        public bool IsShownInTray { get; init; }
        public DateTimeOffset? BatteryLastUpdatedUtc { get; init; }
        public int? AirPodsLeftBattery { get; init; }
        public int? AirPodsRightBattery { get; init; }
        public int? AirPodsCaseBattery { get; init; }
    }
}
