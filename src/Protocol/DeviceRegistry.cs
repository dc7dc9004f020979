/*
 * DeviceRegistry keeps a case-insensitive map from device id to TrackedDevice and updates it once
 * per poll through Apply. On a failed poll Apply only reports the tracked devices that already
 * have a battery. Otherwise it picks an id for each supported device in the poll, records and
 * publishes its battery, reconciles XInput claims, and then keeps or removes devices that were not
 * seen. The claims live in the static ClaimedIdStore, so they are shared with any other code that
 * uses that store. ResolveDeviceId can move a tracked device to a new key and clears its claim so
 * the next reconcile picks one again.
 */
using System.Collections.Concurrent;
using Core;
using Devices;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;

namespace Protocol;

/// <summary>
/// Applies the stateful, non-enumeration side effects needed to make Flydigi battery identities converge.
/// </summary>
internal sealed class DeviceRegistry
{
    private readonly ConcurrentDictionary<string, TrackedDevice> _devices = new(StringComparer.OrdinalIgnoreCase);

    internal IEnumerable<TrackedDevice> States => _devices.Values;

    /// <summary>
    /// Take(2) tells exactly one match apart from several without scanning every entry. A single
    /// match returns that tracked id. No match or two matches fall back to identity.ToKey(), which
    /// may be null; Apply skips a null or blank id.
    /// </summary>
    internal string? FindDeviceId(DeviceIdentity2 identity)
    {
        string[] devices = _devices.Values
            .Where(device => device.Identity.MatchesIdentity(identity))
            .Take(2)
            .Select(device => device.DeviceId)
            .ToArray();
        return devices.Length == 1 ? devices[0] : identity.ToKey();
    }

    internal string? ResolveDeviceId(
        DeviceIdentity2 identity,
        IBatteryProviderContext context)
    {
        // The target id is the identity key with one table substring replaced. A null key yields
        // null and leaves the map unchanged.
        string? target = identity.ToKey()?.Replace(StringTable.TP(), StringTable.BfG());
        if (target == null)
        {
            return null;
        }
        TrackedDevice[] devices = _devices.Values
            .Where(device => device.Identity.MatchesIdentity(identity))
            .Take(2)
            .ToArray();
        // Re-keying happens only when exactly one tracked device matches. The ordinal comparison
        // means a difference in letter case alone also triggers a move, even though the map
        // ignores case.
        if (devices.Length == 1 && !string.Equals(devices[0].DeviceId, target, StringComparison.Ordinal))
        {
            TrackedDevice existing = devices[0];
            string oldId = existing.DeviceId;
            // The claim is cleared both in the store and on the device. Reconcile then treats the
            // device as unclaimed and selects a counterpart again.
            ClaimedIdStore.ReleaseId(existing.ClaimedXInputNonRoamableId);
            existing.ClaimedXInputNonRoamableId = string.Empty;
            // The entry is removed under its old key before it is stored under the target. The
            // context is told about the old and new ids so its own entry follows the move.
            _ = _devices.TryRemove(oldId, out _);
            existing.DeviceId = target;
            _devices[target] = existing;
            context.UpdateDeviceStatus(oldId, target, DeviceSource.Flydigi, identity.Model.Name);
        }
        return target;
    }

    public void Apply(
        DiscoveryResult pulse,
        bool isServiceRunning,
        IReadOnlyList<string> xInputNonRoamableClaimIds,
        IBatteryProviderContext context,
        int? xInputUserIndex,
        string sourceName,
        ISet<string> matchedDeviceIds,
        IReadOnlyList<DeviceStatus>? hidDevices = null)
    {
        // Any non-default Status means the poll failed. Tracked devices with a stored battery
        // still count as matched. Nothing is removed and no claims are reconciled.
        if (pulse.Status != default)
        {
            Logger.Write($"[EasyBluetooth][FLYDIGI_STATE] {sourceName} poll unavailable Status={pulse.Status} LastError={pulse.Error}");
            foreach (TrackedDevice device in _devices.Values.Where(device => device.HasValidBattery))
            {
                _ = matchedDeviceIds.Add(device.DeviceId);
            }

            return;
        }

        // Only devices that FrameCodec accepts take part. activeIds collects the ids seen in this
        // poll for the removal sweep at the end.
        List<DeviceInfo> fresh = pulse.Devices.Where(device => FrameCodec.SupportsConnection(device)).ToList();
        HashSet<string> activeIds = new(StringComparer.OrdinalIgnoreCase);

        foreach (DeviceInfo device in fresh)
        {
            DeviceIdentity2 identity = FrameCodec.CreateDescriptor(device);
            // A HID status is used only when it is the sole status matching this identity and it
            // also matches exactly one fresh device. For example, with two identical controllers
            // in the poll the inner count is 2, so there is no HID match and the id comes from
            // FindDeviceId.
            DeviceStatus? hidDevice = hidDevices?
                .Where(status => status.Identity.MatchesIdentity(identity)
                    && fresh.Count(other => status.Identity.MatchesIdentity(FrameCodec.CreateDescriptor(other))) == 1)
                .Take(2)
                .ToArray() is [DeviceStatus match] ? match : null;
            string? deviceId = hidDevice?.DeviceId ?? FindDeviceId(identity);
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                Logger.Write($"[EasyBluetooth][FLYDIGI_STATE] {sourceName} Skip fresh battery without stable Flydigi identity");
                continue;
            }

            // validPercent is meaningful only when validBattery is true.
            bool validBattery = FrameCodec.TryScaleLevel(device.Battery, out int validPercent);

            // Invalid raw samples require an already known device id.
            if (!_devices.TryGetValue(deviceId, out TrackedDevice? snapshot))
            {
                if (!validBattery)
                {
                    Logger.Write($"[EasyBluetooth][FLYDIGI_STATE] {sourceName} Skip unknown-device battery={device.Battery} Device={deviceId}");
                    continue;
                }

                // An unknown id is added only from a valid sample, and the new TrackedDevice is
                // built from that sample.
                snapshot = _devices.GetOrAdd(deviceId, key => new TrackedDevice(key, device));
            }

            _ = activeIds.Add(deviceId);
            snapshot.IsServiceConnected = true;
            // Identity is overwritten on every poll, so later matching uses the newest descriptor.
            snapshot.Identity = identity;
            if (hidDevice is { Fresh: true })
            {
                snapshot.SetBatteryState(hidDevice.Percent, device.Battery, hidDevice.Charging);
                _ = matchedDeviceIds.Add(deviceId);
                if (identity.Model.RequiresCodeEvidence)
                {
                    ApplyFlydigi(context, identity.Model.Name, deviceId, hidDevice.Percent, hidDevice.Charging);
                }
            }
            else if (validBattery)
            {
                // Without HID data, the charging flag comes from IsLegacyServiceActive on the raw
                // device.
                bool isCharging = FrameCodec.IsLegacyServiceActive(device);
                snapshot.UpdateDisplayName(device);
                snapshot.SetBatteryState(validPercent, device.Battery, isCharging);
                ApplyFlydigi(context, snapshot.DisplayName, snapshot.DeviceId, validPercent, isCharging);
                // xInputUserIndex is forwarded as the level argument. When it is null, no
                // notification is sent.
                NotifyBatteryLevel(context, snapshot.DeviceId, xInputUserIndex);
                Logger.Write($"[EasyBluetooth][FLYDIGI_STATE] {sourceName} Update Name={snapshot.DisplayName} Model={snapshot.ModelKey} Percent={validPercent} RawBattery={device.Battery} ConnectType={device.ConnectType} IsCharging={isCharging} Hardware={device.Uid} Device={snapshot.DeviceId}");
            }
            else if (device.Battery == 6 && snapshot.HasValidBattery)
            {
                // A raw value of 6 on a device that already has a battery is only logged. The
                // stored state stays as it is, and the device still counts as matched below.
                Logger.Write($"[EasyBluetooth][FLYDIGI_STATE] {sourceName} Stale-proven fault LastPercent={snapshot.LastBatteryPercent} Device={snapshot.DeviceId}");
            }
            else
            {
                Logger.Write($"[EasyBluetooth][FLYDIGI_STATE] {sourceName} Skip battery={device.Battery} Device={snapshot.DeviceId}");
            }

            // A battery stored in any earlier poll is enough to report the device as matched.
            if (snapshot.HasValidBattery)
            {
                _ = matchedDeviceIds.Add(snapshot.DeviceId);
            }
        }

        // Reconciling runs after every fresh device has been updated, so candidates reflect this
        // poll's battery state.
        ReconcileLegacyXInputClaims(fresh, xInputNonRoamableClaimIds, context, sourceName);

        // The loop works on a copy, so entries can be removed inside it.
        foreach ((string id, TrackedDevice snapshot) in _devices.ToArray())
        {
            if (activeIds.Contains(id))
            {
                continue;
            }

            // An id missing from the poll but present among the HID statuses is kept and matched.
            // Its connection flag is left untouched.
            if (hidDevices?.Any(device => device.DeviceId == id) == true)
            {
                _ = matchedDeviceIds.Add(id);
                continue;
            }

            snapshot.IsServiceConnected = false;
            // The device counts as volatile while its claimed id is still among the active claim
            // ids.
            bool xInputVolatile = !string.IsNullOrWhiteSpace(snapshot.ClaimedXInputNonRoamableId)
                && xInputNonRoamableClaimIds.Contains(snapshot.ClaimedXInputNonRoamableId, StringComparer.OrdinalIgnoreCase);
            // A missing device is kept when its model key equals the BFm entry and the service is
            // running, or when its claim is still active. It is republished only if it has a
            // battery. Any other missing device loses its claim and is removed from both the
            // context and the map.
            if ((snapshot.ModelKey == StringTable.BFm() && isServiceRunning) || xInputVolatile)
            {
                if (snapshot.HasValidBattery)
                {
                    BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, snapshot.DisplayName, snapshot.DeviceId, DeviceSource.Flydigi, StringTable.Qz());
                    _ = matchedDeviceIds.Add(snapshot.DeviceId);
                    Logger.Write($"[EasyBluetooth][FLYDIGI_STATE] {sourceName} Preserve Device={snapshot.DeviceId}");
                }
            }
            else
            {
                ReleaseLegacyXInputClaim(snapshot, context, sourceName);
                _ = _devices.TryRemove(id, out _);
            }
        }
    }

    private void ReconcileLegacyXInputClaims(
        IReadOnlyList<DeviceInfo> devices,
        IReadOnlyList<string> activeClaimIds,
        IBatteryProviderContext context,
        string sourceName)
    {
        // Candidates are tracked devices, looked up by each fresh device's FrameCodec uid, that
        // have a stored battery.
        List<TrackedDevice> candidates = devices
            .Select(device => FrameCodec.GetDeviceUid(device))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => GetDeviceOrNull(id))
            .Where(device => device != null && device.HasValidBattery)
            .Select(device => device!)
            .ToList();
        // Claims change only when the poll holds exactly one device and it maps to a single
        // candidate of a LegacyService model.
        bool singleLegacyDeviceSession = devices.Count == 1
            && candidates.Count == 1
            && candidates[0].Identity.Model.LegacyService;
        if (singleLegacyDeviceSession)
        {
            TrackedDevice active = candidates[0];
            // A claim that is still active is asserted again in the store, and its Xbox-prefixed
            // entry is removed from the context.
            if (!string.IsNullOrWhiteSpace(active.ClaimedXInputNonRoamableId)
                && activeClaimIds.Contains(active.ClaimedXInputNonRoamableId, StringComparer.OrdinalIgnoreCase))
            {
                ClaimedIdStore.ClaimId(active.ClaimedXInputNonRoamableId);
                context.RemoveDevice(StringTable.GetXboxIdPrefix() + active.ClaimedXInputNonRoamableId);
                return;
            }

            // A stale claim is released first, so SelectSingleClaimedId can consider it again.
            if (!string.IsNullOrWhiteSpace(active.ClaimedXInputNonRoamableId))
            {
                ClaimedIdStore.ReleaseId(active.ClaimedXInputNonRoamableId);
                active.ClaimedXInputNonRoamableId = string.Empty;
            }

            // This returns a claim only when exactly one distinct, non-blank active id is
            // unclaimed. With claims [A, B] where B is already claimed, it returns A. With both
            // unclaimed it returns null, and that case is logged.
            string? complementClaim = ClaimedIdStore.SelectSingleClaimedId(activeClaimIds);
            if (string.IsNullOrWhiteSpace(complementClaim))
            {
                Logger.Write($"[EasyBluetooth][FLYDIGI_STATE] {sourceName} Active Flydigi could not resolve legacy counterpart Claims={activeClaimIds.Count}");
                return;
            }

            ClaimedIdStore.ClaimId(complementClaim);
            active.ClaimedXInputNonRoamableId = complementClaim ?? string.Empty;
            context.RemoveDevice(StringTable.GetXboxIdPrefix() + complementClaim);
            Logger.Write($"[EasyBluetooth][FLYDIGI_STATE] {sourceName} Refine legacy claim Claim={complementClaim} Device={active.DeviceId}");
            return;
        }

        // When several candidates exist, the case is only logged and no claim changes.
        if (candidates.Count > 1)
        {
            Logger.Write($"[EasyBluetooth][FLYDIGI_STATE] {sourceName} Ambiguous concurrent Flydigi sessions {candidates.Count}");
        }
    }

    private static void ReleaseLegacyXInputClaim(TrackedDevice device, IBatteryProviderContext context, string sourceName)
    {
        // Only the store entry is released. The device keeps its ClaimedXInputNonRoamableId, and
        // the caller removes it from the map right afterwards.
        ClaimedIdStore.ReleaseId(device.ClaimedXInputNonRoamableId);
        context.RemoveDevice(device.DeviceId);
        Logger.Write($"[EasyBluetooth][FLYDIGI_STATE] {sourceName} Release legacy claim Device={device.DeviceId}");
    }

    private static void NotifyBatteryLevel(IBatteryProviderContext context, string deviceId, int? level)
    {
        if (level is int value)
        {
            context.NotifyBatteryLevel(deviceId, value);
        }
    }

    private static void ApplyFlydigi(IBatteryProviderContext context, string name, string deviceId, int percent, bool isCharging)
    {
        // Every Flydigi upsert uses the same constant flags, so the callers differ only in name,
        // id, percent and charging.
        context.UpsertDevice(name, deviceId, percent, StringTable.Qz(), DeviceSource.Flydigi, false, false, false, isCharging, false, null);
    }

    private TrackedDevice? GetDeviceOrNull(string id)
    {
        return _devices.TryGetValue(id, out TrackedDevice? device) ? device : null;
    }

    /// <summary>
    /// TrackedDevice holds the per-device state. ModelKey is fixed when the device is created,
    /// while DeviceId can change when ResolveDeviceId re-keys it.
    /// </summary>
    internal sealed class TrackedDevice
    {
        public TrackedDevice(string deviceId, DeviceInfo device)
        {
            DeviceId = deviceId;
            ModelKey = FrameCodec.GetDeviceKey(device);
            DisplayName = FrameCodec.GetDisplayName(device);
            Identity = FrameCodec.CreateDescriptor(device);
        }

        public string ModelKey { get; }

        public DeviceIdentity2 Identity { get; set; }

        public string DisplayName { get; private set; }

        public string DeviceId { get; set; }

        public bool HasValidBattery { get; private set; }

        public int LastBatteryPercent { get; private set; }

        public int LastRawBattery { get; private set; }

        public bool LastIsCharging { get; private set; }

        public bool IsServiceConnected { get; set; }

        public string ClaimedXInputNonRoamableId { get; set; } = string.Empty;

        public void UpdateDisplayName(DeviceInfo device)
        {
            // Only the BFm model key with a non-blank product name replaces the display name. All
            // others keep the name set at construction.
            if (ModelKey == StringTable.BFm() && !string.IsNullOrWhiteSpace(device.ProductName))
            {
                DisplayName = device.ProductName;
            }
        }

        public void SetBatteryState(int percent, int rawBattery, bool isCharging)
        {
            // No member resets HasValidBattery, so once a battery is set the device counts as
            // having a valid battery for the rest of its life in the map.
            HasValidBattery = true;
            LastBatteryPercent = percent;
            LastRawBattery = rawBattery;
            LastIsCharging = isCharging;
        }
    }
}
