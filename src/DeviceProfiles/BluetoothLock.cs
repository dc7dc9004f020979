/*
 * Keeps a persisted list of confirmed device entries, read through loadJson once into an in-memory
 * cache and written back as a whole through saveJson after each change. Every public and internal
 * store operation takes the same lock, and Load is only called under it, so the cache is never
 * touched concurrently. Lookups match stored entries against a DeviceRegistration by plugin, role,
 * route and physical key, with a guarded VID/PID fallback when no exact match exists. KeyedLocks
 * separately provides per-key exclusive sections whose semaphores are created on demand and
 * discarded once no caller holds or waits on them.
 */
using BatteryProtocol;
using Core;
using EasyBluetooth.Shared.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace DeviceProfiles
{
#pragma warning disable CA1001
    public sealed class DeviceEntryStore(Func<string> loadJson, Action<string> saveJson)
#pragma warning restore CA1001
    {
        /// <summary>
        /// Stored JSON whose Version differs from this value is discarded as a whole in Load.
        /// </summary>
        private const int CurrentWhitelistVersion = 1;

        private readonly Func<string> loadJson = loadJson ?? throw new ArgumentNullException(nameof(loadJson));
        private readonly Action<string> saveJson = saveJson ?? throw new ArgumentNullException(nameof(saveJson));
        private readonly object gate = new();
        /// <summary>
        /// Null until the first Load; after that the same instance is returned and mutated in
        /// place, so Save always writes the current state.
        /// </summary>
        private StoreData? cache;

        /// <summary>
        /// Optional sink for diagnostic text; it is invoked while the store lock is held.
        /// </summary>
        public Action<string>? Diagnostic { get; set; }

        public IReadOnlyList<ResolvedDevice> GetEntries()
        {
            lock (gate)
            {
                // Returns a copied list, so callers can enumerate it while other threads change
                // the store.
                return [.. Load().Entries];
            }
        }

        public bool TryFindEntry(string? pluginId, string physicalKey, string roleKey, out ResolvedDevice? entry)
        {
            lock (gate)
            {
                // All three keys compare case-insensitively, and a null pluginId matches only
                // entries whose PluginId is also null; when several entries match, the most
                // recently verified one wins.
                entry = Load()
                    .Entries
                    .Where(item => string.Equals(item.PluginId, pluginId, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(item.LastPhysicalKey, physicalKey, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(item.RoleKey, roleKey, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(item => item.LastVerifiedUtc)
                    .FirstOrDefault();
                return entry is not null;
            }
        }

        internal IReadOnlyList<string> RemoveMatchingEntries(DeviceRegistration identity)
        {
            lock (gate)
            {
                var store = Load();
                // Selects entries with the same plugin and role and the same last physical key;
                // ToArray fixes the set before the list is modified.
                var removed = store.Entries
                    .Where(entry => Matches(entry, identity)
                        && entry.LastPhysicalKey.Equals(identity.PhysicalKey, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                foreach (var entry in removed)
                {
                    _ = store.Entries.Remove(entry);
                }
                // The store is written only if something was removed.
                if (removed.Length > 0)
                {
                    Save(store);
                }
                // Returns each removed confirmed device id once, ignoring case; empty when nothing
                // matched.
                return [.. removed.Select(item => item.ConfirmedDeviceId).Distinct(StringComparer.OrdinalIgnoreCase)];
            }
        }

        internal void UpdateConfirmedDevice(DeviceRegistration identity)
        {
            // Only audio-route registrations from this one plugin that carry a non-blank candidate
            // id can update a stored device id; anything else returns without loading the store.
            if (identity.PluginId != PluginIdentifiers.Vendor14000HeadsetService
                || identity.EffectiveRouteKey != BluetoothRouteKeys.Audio
                || string.IsNullOrWhiteSpace(identity.CandidateDeviceId))
            {
                return;
            }

            lock (gate)
            {
                var store = Load();
                // The first entry with the same route, source, VID, PID and last physical key is
                // the one updated; without such an entry nothing changes.
                var existingIndex = store.Entries.FindIndex(entry =>
                    DeviceIdentityRules.IsSameRoute(entry, identity)
                    && entry.Source == identity.Source
                    && entry.VendorId == identity.VendorId
                    && entry.ProductId == identity.ProductId
                    && entry.LastPhysicalKey.Equals(identity.PhysicalKey, StringComparison.OrdinalIgnoreCase));
                if (existingIndex < 0)
                {
                    return;
                }

                var existing = store.Entries[existingIndex];
                var confirmedDeviceId = existing.ConfirmedDeviceId;
                // The stored id must be longer than 13 characters, start with "BTHENUM\" and have
                // ':' at index 12, and the candidate must share those first 13 characters ignoring
                // case, so only the part after the colon may differ between them.
                if (confirmedDeviceId.Length <= 13
                    || !confirmedDeviceId.StartsWith("BTHENUM\\", StringComparison.Ordinal)
                    || confirmedDeviceId[12] != ':'
                    || !identity.CandidateDeviceId.StartsWith(
                        confirmedDeviceId[..13],
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // An identical id needs no write.
                if (confirmedDeviceId.Equals(identity.CandidateDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Replaces the record at the same index, keeping its position, and changes only
                // ConfirmedDeviceId.
                store.Entries[existingIndex] = existing with { ConfirmedDeviceId = identity.CandidateDeviceId };
                Save(store);
            }
        }

        /// <summary>
        /// Resolves the stored entry for a registration: first by exact route and physical key,
        /// then, if the registration allows it, by an unambiguous VID/PID fallback that uses the
        /// current snapshot of registrations.
        /// </summary>
        public bool TryResolveEntry(
            DeviceRegistration identity,
            IReadOnlyCollection<DeviceRegistration> currentSnapshot,
            out ResolvedDevice? entry,
            out bool storeChanged)
        {
            ArgumentNullException.ThrowIfNull(identity);
            ArgumentNullException.ThrowIfNull(currentSnapshot);
            lock (gate)
            {
                var entries = Load().Entries;
                // Exact path: same route per DeviceIdentityRules and same last physical key; the
                // most recently verified match wins and the store is reported unchanged.
                entry = entries
                    .Where(item => DeviceIdentityRules.IsSameRoute(item, identity)
                        && string.Equals(
                            item.LastPhysicalKey,
                            identity.PhysicalKey,
                            StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(item => item.LastVerifiedUtc)
                    .FirstOrDefault();
                if (entry is not null)
                {
                    storeChanged = false;
                    return true;
                }

                // An entry with the same plugin, role and physical key that failed the route check
                // is only reported through Diagnostic; it is not returned.
                if (entries.Any(item => Matches(item, identity)
                    && string.Equals(item.LastPhysicalKey, identity.PhysicalKey, StringComparison.OrdinalIgnoreCase)))
                {
                    Diagnostic?.Invoke(
                        $"BluetoothLock reset skipped for device {identity.PhysicalKey}: saved endpoint role {identity.EffectiveRoleKey} belongs to a different selected device; route={identity.EffectiveRouteKey}");
                }
                storeChanged = false;
                if (!identity.AllowVidPidFallback)
                {
                    entry = null;
                    return false;
                }

                // The fallback needs the current snapshot to be unambiguous for this route and
                // role: exactly one distinct physical key and exactly one plugin. An empty
                // snapshot gives a count of 0 and fails too.
                var fallbackCandidates = currentSnapshot
                    .Where(candidate => string.Equals(candidate.EffectiveRouteKey, identity.EffectiveRouteKey, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(candidate.EffectiveRoleKey, identity.EffectiveRoleKey, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (fallbackCandidates.Select(candidate => candidate.PhysicalKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
                {
                    entry = null;
                    return false;
                }
                if (fallbackCandidates.Select(candidate => candidate.PluginId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
                {
                    entry = null;
                    return false;
                }

                // Stored entries on the same route whose RouteKey also equals the registration's
                // effective route must all agree on model and confirmed device id.
                var confirmedVidPidCandidates = entries
                    .Where(item => DeviceIdentityRules.IsSameRoute(item, identity))
                    .Where(item => string.Equals(item.RouteKey, identity.EffectiveRouteKey, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // For example, two entries with the same ModelKey but different ConfirmedDeviceId
                // give two keys and the fallback fails, while one device seen at several times
                // gives one key and passes.
                if (confirmedVidPidCandidates.Select(BrandModelPhysicalKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
                {
                    entry = null;
                    return false;
                }

                entry = confirmedVidPidCandidates
                    .OrderByDescending(item => item.LastVerifiedUtc)
                    .FirstOrDefault();

                // storeChanged is true only when an entry came from the fallback path; nothing is
                // written here.
                storeChanged = entry is not null;
                return entry is not null;
            }
        }

        /// <summary>
        /// Inserts or replaces the entry for a battery record and always saves; Replaced is true
        /// only when an existing entry was overwritten with a different model, confirmed id or
        /// display name.
        /// </summary>
        public (ResolvedDevice Entry, bool Replaced) Upsert(
            BatteryUpdate record,
            DateTimeOffset confirmedUtc)
        {
            ArgumentNullException.ThrowIfNull(record);
            // Text fields are trimmed and the timestamp is converted to UTC before storing.
            ResolvedDevice entry = new()
            {
                PluginId = record.PluginId.Trim(),
                Source = record.Source,
                VendorId = record.VendorId,
                ProductId = record.ProductId,
                RouteKey = record.EffectiveRouteKey,
                RoleKey = record.EffectiveRoleKey,
                ModelKey = record.ModelKey.Trim(),
                DisplayName = record.DisplayName.Trim(),
                ConfirmedDeviceId = record.ConfirmedDeviceId.Trim(),
                LastPhysicalKey = record.PhysicalKey.Trim(),
                LastVerifiedUtc = confirmedUtc.ToUniversalTime()
            };

            lock (gate)
            {
                var store = Load();
                // For this one VID/PID pair, older entries with the same physical key and role are
                // dropped when they have the same brand and model or the same identity, so only
                // the new entry remains for that endpoint.
                if (record.VendorId == 0x36B0 && record.ProductId == 0x3002)
                {
                    _ = store.Entries.RemoveAll(existing =>
                        existing.VendorId == 0x36B0
                        && existing.ProductId == 0x3002
                        && string.Equals(existing.LastPhysicalKey, record.PhysicalKey, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.RoleKey, record.EffectiveRoleKey, StringComparison.OrdinalIgnoreCase)
                        && (DeviceIdentityRules.SameBrandModel(existing.PluginId, existing.ModelKey, record.PluginId, record.ModelKey)
                            || DeviceIdentityRules.SameIdentity(existing, record)));
                }
                // Same cleanup for the two product ids under this vendor, using the
                // companion-model comparison instead.
                var purpleGuardCompanionVendor =
                    record.VendorId == 0x093A
                    && record.ProductId is 0x522C or 0x622C;
                if (purpleGuardCompanionVendor)
                {
                    _ = store.Entries.RemoveAll(existing =>
                        existing.VendorId == 0x093A
                        && existing.ProductId is 0x522C or 0x622C
                        && string.Equals(existing.LastPhysicalKey, record.PhysicalKey, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.RoleKey, record.EffectiveRoleKey, StringComparison.OrdinalIgnoreCase)
                        && DeviceIdentityRules.SameCompanionModel(existing.PluginId, existing.ModelKey, record.PluginId, record.ModelKey));
                }
                // A record with a real VID or PID supersedes placeholder entries for the same
                // plugin and device id: ones with zero VID and PID, the Selected role and a
                // physical key equal to the device id.
                if (record.VendorId != 0 || record.ProductId != 0)
                {
                    var removedSelected = store.Entries.RemoveAll(existing =>
                        string.Equals(existing.PluginId, record.PluginId, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.ConfirmedDeviceId, record.ConfirmedDeviceId, StringComparison.OrdinalIgnoreCase)
                        && existing.VendorId == 0
                        && existing.ProductId == 0
                        && string.Equals(existing.LastPhysicalKey, existing.ConfirmedDeviceId, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.RoleKey, BluetoothRoleKeys.Selected, StringComparison.OrdinalIgnoreCase));
                    if (removedSelected > 0)
                    {
                        Diagnostic?.Invoke(
                            $"BluetoothLock: selected-device metadata replaced by VID/PID endpoints. plugin={record.PluginId}; deviceId={record.ConfirmedDeviceId}; replacedEntries={removedSelected}");
                    }
                }
                // Matching is by plugin, role and physical key; comparing the old entry happens
                // before it is overwritten.
                var replaced = store.Entries.FindIndex(item => Matches(item, record)
                    && string.Equals(item.LastPhysicalKey, record.PhysicalKey, StringComparison.OrdinalIgnoreCase));
                var changed = replaced >= 0 && !SameIdentity(store.Entries[replaced], entry);
                if (replaced >= 0)
                {
                    store.Entries[replaced] = entry;
                }
                else
                {
                    store.Entries.Add(entry);
                }
                // The store is saved even when the entry is unchanged, because the verification
                // time is new.
                Save(store);
                return (entry, changed);
            }
        }

        private sealed class StoreData
        {
            public int Version { get; set; } = CurrentWhitelistVersion;
            public List<ResolvedDevice> Entries { get; set; } = [];
        }

        /// <summary>
        /// Reads and validates the stored JSON once, then prunes transient endpoint entries; later
        /// calls return the cache without reading or pruning again.
        /// </summary>
        private StoreData Load()
        {
            if (cache is not null)
            {
                return cache;
            }
            try
            {
                var json = loadJson();
                // Blank JSON, a version mismatch, a null list or any single invalid entry all
                // yield an empty store, as does any exception while loading or parsing.
                var loaded = string.IsNullOrWhiteSpace(json)
                    ? null
                    : JsonSerializer.Deserialize<StoreData>(json);
                cache = loaded is { Version: CurrentWhitelistVersion, Entries: not null }
                    && loaded.Entries.All(IsValid)
                    ? loaded
                    : new StoreData();
            }
            catch
            {
                cache = new StoreData();
            }

            // Entries whose physical key or confirmed id is a transient endpoint key are dropped,
            // and the pruned store is written back at once.
            var removed = cache.Entries.RemoveAll(entry =>
                DeviceIdentityRules.IsTransientEndpointKey(entry.LastPhysicalKey)
                || DeviceIdentityRules.IsTransientEndpointKey(entry.ConfirmedDeviceId));
            if (removed > 0)
            {
                Diagnostic?.Invoke(
                    $"BluetoothLock: removed transient endpoint whitelist entries: {removed}");
                Save(cache);
            }

            return cache;
        }

        /// <summary>
        /// Errors from serialising or from saveJson are swallowed, so callers never see a failed
        /// write and the cache keeps the change.
        /// </summary>
        private void Save(StoreData file)
        {
            try
            {
                saveJson(JsonSerializer.Serialize(file));
            }
            catch
            {
            }
        }

        private static bool Matches(ResolvedDevice entry, DeviceRegistration current) =>
            string.Equals(entry.PluginId, current.PluginId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(entry.RoleKey, current.EffectiveRoleKey, StringComparison.OrdinalIgnoreCase);

        private static bool Matches(ResolvedDevice entry, BatteryUpdate current) =>
            string.Equals(entry.PluginId, current.PluginId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(entry.RoleKey, current.EffectiveRoleKey, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Combines model and confirmed device id into one key so that distinct devices of the same
        /// model count as different.
        /// </summary>
        private static string BrandModelPhysicalKey(ResolvedDevice entry) =>
            entry.ModelKey + '|' + entry.ConfirmedDeviceId;

        /// <summary>
        /// Model and device id compare ignoring case, but DisplayName is case-sensitive, so a
        /// change in letter case alone counts as a change.
        /// </summary>
        private static bool SameIdentity(
            ResolvedDevice entry,
            ResolvedDevice current) =>
            string.Equals(entry.ModelKey, current.ModelKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(entry.ConfirmedDeviceId, current.ConfirmedDeviceId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(entry.DisplayName, current.DisplayName, StringComparison.Ordinal);

        /// <summary>
        /// Every text field must be non-blank; VID and PID may be zero.
        /// </summary>
        private static bool IsValid(ResolvedDevice? entry) =>
            entry is not null
            && !string.IsNullOrWhiteSpace(entry.PluginId)
            && !string.IsNullOrWhiteSpace(entry.RouteKey)
            && !string.IsNullOrWhiteSpace(entry.RoleKey)
            && !string.IsNullOrWhiteSpace(entry.ModelKey)
            && !string.IsNullOrWhiteSpace(entry.DisplayName)
            && !string.IsNullOrWhiteSpace(entry.ConfirmedDeviceId)
            && !string.IsNullOrWhiteSpace(entry.LastPhysicalKey);
    }

    internal static class KeyedLocks
    {
        /// <summary>
        /// Also serves as the monitor guarding itself and every LockEntry's referenceCount.
        /// </summary>
        private static readonly Dictionary<string, LockEntry> instance = new(StringComparer.OrdinalIgnoreCase);

        private sealed class LockEntry
        {
            /// <summary>
            /// Counts holders and waiters; the entry is removed and its semaphore disposed when
            /// this reaches zero.
            /// </summary>
            internal int referenceCount;
            internal readonly SemaphoreSlim gate = new(1, 1);
        }

        internal static IDisposable AcquireLock(string key, CancellationToken cancellation)
        {
            LockEntry entry;
            lock (instance)
            {
                // The count rises before waiting, so a concurrent Release cannot remove and
                // dispose an entry that another caller is about to wait on.
                if (!instance.TryGetValue(key, out entry!))
                {
                    instance[key] = entry = new LockEntry();
                }

                entry.referenceCount++;
            }

            bool entered = false;
            try
            {
                // Waiting can throw on cancellation before entry; entered records whether the
                // semaphore has to be released on the error path.
                entry.gate.Wait(cancellation);
                entered = true;
                // After entry, cancellation or a PauseGate refusal still give up the semaphore and
                // the reference in the catch block before rethrowing.
                cancellation.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                return new LockHandle(key, entry);
            }
            catch
            {
                Release(key, entry, entered);
                throw;
            }
        }

        private static void Release(string key, LockEntry entry, bool entered)
        {
            if (entered)
            {
                _ = entry.gate.Release();
            }

            lock (instance)
            {
                // The last reference removes the key, so the dictionary holds only keys that are
                // in use.
                if (--entry.referenceCount == 0)
                {
                    _ = instance.Remove(key);
                    entry.gate.Dispose();
                }
            }
        }

        private sealed class LockHandle(string key, LockEntry entry) : IDisposable
        {
            private readonly string key = key;
            private readonly LockEntry entry = entry;
            private int disposed;

            public void Dispose()
            {
                // The Interlocked exchange makes Dispose run Release once, even when it is called
                // twice or from several threads.
                if (Interlocked.Exchange(ref disposed, 1) == 0)
                {
                    Release(key, entry, entered: true);
                }
            }
        }
    }
}
