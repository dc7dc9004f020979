using System;
using System.Collections.Generic;
using System.Linq;
using DeviceProfiles;

namespace BatteryProtocol
{
    /// <summary>
    /// BatteryMonitor's identity bookkeeping over the persisted DeviceEntryStore: the providers'
    /// current claims (RegisterDevice), their confirmations (ApplyRegistry), which device ids are
    /// live, and the promotions and retirements that follow when a device's id changes. Every
    /// device id carries a revision; a report built under an older revision is dropped.
    /// </summary>
    internal sealed class IdentityRegistry
    {
        private sealed class DeviceState
        {
            public string PluginId = string.Empty;
            public long Generation;
        }

        private readonly object gate = new();
        private readonly DeviceEntryStore store;
        private readonly Func<string, string, bool> isMismatchedDevice;
        private readonly Dictionary<string, DeviceRegistration> claims = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DeviceState> devices = new(StringComparer.OrdinalIgnoreCase);
        // Device ids replaced by a confirmed id; reports still arriving under them are dropped.
        private readonly Dictionary<string, string> promotedIds = new(StringComparer.OrdinalIgnoreCase);
        // Kept after a device is retired, so reports built before stay stale.
        private readonly Dictionary<string, long> revisions = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<DeviceRetirement> removals = [];
        private readonly List<DeviceDescriptor2> upserts = [];
        private long sequence;
        private Action<string>? diagnostic;

        /// <param name="isMismatchedDevice">(pluginId, deviceId): false keeps an old device id from
        /// being promoted to a newly confirmed one, because it names a different device.</param>
        public IdentityRegistry(DeviceEntryStore store, Func<string, string, bool> isMismatchedDevice)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.isMismatchedDevice = isMismatchedDevice ?? ((_, _) => true);
        }

        public Action<string>? Diagnostic
        {
            get => diagnostic;
            set
            {
                diagnostic = value;
                store.Diagnostic = value;
            }
        }

        /// <summary>
        /// Records a provider's claim. A claim carrying a device id, or resolving to a saved one,
        /// makes that id live; a new one is queued as an upsert for CollectChanges.
        /// </summary>
        public void ApplyClaim(DeviceRegistration registration)
        {
            ArgumentNullException.ThrowIfNull(registration);
            lock (gate)
            {
                if (registration.InvalidateHistoricalIdentity)
                {
                    foreach (var removedId in store.RemoveMatchingEntries(registration))
                    {
                        if (!string.Equals(removedId, registration.CandidateDeviceId, StringComparison.OrdinalIgnoreCase))
                            removals.Add(new DeviceRetirement(removedId, GetGeneration(removedId)));
                    }
                }
                store.UpdateConfirmedDevice(registration);
                claims[ClaimKey(registration.PluginId, registration.PhysicalKey, registration.EffectiveRoleKey)] = registration.Clone();

                var deviceId = registration.CandidateDeviceId;
                var displayName = registration.CandidateDisplayName;
                if (string.IsNullOrWhiteSpace(deviceId)
                    && store.TryResolveEntry(registration, claims.Values.ToList(), out var entry, out _)
                    && entry is not null)
                {
                    deviceId = entry.ConfirmedDeviceId;
                    displayName = entry.DisplayName;
                }
                if (string.IsNullOrWhiteSpace(deviceId))
                    return;

                // A claim naming an id again takes it back from an earlier promotion.
                promotedIds.Remove(deviceId);
                var isNew = !devices.ContainsKey(deviceId);
                Track(deviceId, registration.PluginId).Generation = ++sequence;
                if (isNew && !string.IsNullOrWhiteSpace(displayName))
                    upserts.Add(new DeviceDescriptor2(registration.MatchType, registration.PhysicalKey, deviceId, displayName, registration.Source));
            }
        }

        /// <summary>
        /// Saves a confirmation and returns the promotions it causes: the id the claim at this
        /// physical key carried before, and the previously saved id, move to the confirmed id. A
        /// previously saved id is retired instead unless the update promotes historical identity.
        /// </summary>
        public IReadOnlyList<BatteryPromotion> ConfirmRecord(BatteryUpdate update, DateTimeOffset confirmedUtc)
        {
            ArgumentNullException.ThrowIfNull(update);
            var promotions = new List<BatteryPromotion>();
            lock (gate)
            {
                store.TryFindEntry(update.PluginId, update.PhysicalKey, update.EffectiveRoleKey, out var previous);
                var (entry, _) = store.Upsert(update, confirmedUtc);
                var confirmedId = entry.ConfirmedDeviceId;
                promotedIds.Remove(confirmedId);
                Track(confirmedId, entry.PluginId).Generation = ++sequence;

                var key = ClaimKey(update.PluginId, update.PhysicalKey, update.EffectiveRoleKey);
                var oldIds = new List<(string Id, bool Historical)>();
                if (claims.TryGetValue(key, out var claim) && !string.IsNullOrWhiteSpace(claim.CandidateDeviceId))
                    oldIds.Add((claim.CandidateDeviceId, false));
                if (previous is not null)
                    oldIds.Add((previous.ConfirmedDeviceId, true));
                foreach (var (oldId, historical) in oldIds)
                {
                    if (string.Equals(oldId, confirmedId, StringComparison.OrdinalIgnoreCase)
                        || promotions.Any(p => string.Equals(p.OldDeviceId, oldId, StringComparison.OrdinalIgnoreCase))
                        || !isMismatchedDevice(update.PluginId, oldId))
                        continue;
                    var promotion = new BatteryPromotion(oldId, confirmedId, update.Source, update.DisplayName);
                    if (historical && !update.PromoteHistoricalIdentity)
                        promotion = promotion with { Retirement = new DeviceRetirement(oldId, GetGeneration(oldId)) };
                    else
                        Supersede(oldId, confirmedId);
                    promotions.Add(promotion);
                }
                if (claim is not null)
                    claim.CandidateDeviceId = confirmedId;
            }
            return promotions;
        }

        public bool HasMatchingRecord(string pluginId, string physicalKey, string modelKey)
        {
            return store.GetEntries().Any(entry =>
                string.Equals(entry.PluginId, pluginId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(entry.LastPhysicalKey, physicalKey, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(modelKey)
                    || string.Equals(entry.ModelKey, modelKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.RoleKey, modelKey, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The saved device at this plugin, physical key and role; without one, the claim there
        /// may still resolve through the store's VID/PID fallback.
        /// </summary>
        public bool TryResolveEntry(string pluginId, string physicalKey, string roleKey, out ResolvedDevice resolved)
        {
            if (store.TryFindEntry(pluginId, physicalKey, IdentityKeys.Role(roleKey), out var entry) && entry is not null)
            {
                resolved = entry;
                return true;
            }
            lock (gate)
            {
                if (claims.TryGetValue(ClaimKey(pluginId, physicalKey, IdentityKeys.Role(roleKey)), out var claim)
                    && store.TryResolveEntry(claim, claims.Values.ToList(), out entry, out _)
                    && entry is not null)
                {
                    resolved = entry;
                    return true;
                }
            }
            resolved = null!;
            return false;
        }

        /// <summary>
        /// Takes the retirements and upserts queued since the last call.
        /// </summary>
        public DeviceChangeSet CollectChanges()
        {
            lock (gate)
            {
                var changes = new DeviceChangeSet(removals.ToList(), upserts.ToList());
                removals.Clear();
                upserts.Clear();
                return changes;
            }
        }

        /// <summary>
        /// Runs the action while the descriptor's device is still live under that id.
        /// </summary>
        public bool TryInvokeIfCurrent(DeviceDescriptor2 descriptor, Action action)
        {
            lock (gate)
            {
                if (!devices.ContainsKey(descriptor.DeviceId) || promotedIds.ContainsKey(descriptor.DeviceId))
                    return false;
            }
            action();
            return true;
        }

        /// <summary>
        /// A provider's reading for a device of a plugin-owned source. Readings under an id that
        /// has been promoted away are dropped; others are applied with the id's revision.
        /// </summary>
        public void Register(
            string pluginId,
            EasyBluetooth.Models.DeviceSource source,
            string name,
            string deviceId,
            int battery,
            bool isCached,
            bool isSuppressed,
            bool isActive,
            bool isScanning,
            DateTimeOffset observedUtc,
            Action<BatteryReport2?> apply)
        {
            BatteryReport2 report;
            lock (gate)
            {
                if (promotedIds.TryGetValue(deviceId, out var replacement))
                {
                    diagnostic?.Invoke($"IdentityRegistry: reading for {deviceId} dropped, now {replacement}; plugin={pluginId}; source={source}");
                    return;
                }
                Track(deviceId, pluginId);
                report = new BatteryReport2(true, GetRevision(deviceId), []);
            }
            apply(report);
        }

        /// <summary>
        /// Runs the action only while the device id's revision still equals the given one.
        /// </summary>
        public bool RunIfCurrent(string deviceId, long revision, Action action)
        {
            lock (gate)
            {
                if (GetRevision(deviceId) != revision)
                    return false;
            }
            action();
            return true;
        }

        /// <summary>
        /// Retires a device unless it was claimed or confirmed again since the retirement was
        /// made; then runs the action.
        /// </summary>
        public void Retire(DeviceRetirement retirement, Action action)
        {
            lock (gate)
            {
                if (GetGeneration(retirement.DeviceId) != retirement.ScanGeneration)
                    return;
                revisions[retirement.DeviceId] = ++sequence;
                devices.Remove(retirement.DeviceId);
            }
            action();
        }

        public IReadOnlyList<string> GetDeviceIdsForProvider(string pluginId)
        {
            lock (gate)
            {
                return devices.Where(pair => string.Equals(pair.Value.PluginId, pluginId, StringComparison.OrdinalIgnoreCase))
                    .Select(pair => pair.Key)
                    .ToList();
            }
        }

        private void Supersede(string oldId, string confirmedId)
        {
            promotedIds[oldId] = confirmedId;
            revisions[oldId] = ++sequence;
            devices.Remove(oldId);
        }

        private DeviceState Track(string deviceId, string pluginId)
        {
            if (!devices.TryGetValue(deviceId, out var state))
                devices[deviceId] = state = new DeviceState();
            if (!string.IsNullOrWhiteSpace(pluginId))
                state.PluginId = pluginId;
            return state;
        }

        private long GetRevision(string deviceId) => revisions.GetValueOrDefault(deviceId);

        private long GetGeneration(string deviceId) => devices.TryGetValue(deviceId, out var state) ? state.Generation : 0;

        private static string ClaimKey(string pluginId, string physicalKey, string roleKey)
            => $"{pluginId}|{physicalKey}|{roleKey}";
    }
}
