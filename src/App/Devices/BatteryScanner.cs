/*
 * Runs one serialized scan over the enumerated HID devices. Supported devices are grouped by
 * physical key, and each group is registered as a candidate. A group is then probed for its model
 * and battery unless the context accepts a supplied level directly. A per-key cache keeps the
 * confirmed id and name, the last reading and the last path that yielded a battery, so later scans
 * try that path first and can republish an old reading when a probe finds none. Probing goes
 * through ProbeCache, which serializes work per key. Entries whose key disappeared are removed,
 * and every enumerated device is disposed.
 */
using BatteryProtocol;
using Core;
using DeviceProfiles;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;
using Plugins3;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace App.Devices
{
    /// <summary>
    /// Owns one Lamzu 2.4G plugin session. Devices are probed on a concrete HID path, while
    /// cached state is keyed by the full physical key.
    /// </summary>
    internal sealed class BatteryScanner
    {
        /// <summary>
        /// Called once per scan; ScanAsync owns the returned devices and disposes all of them in
        /// its finally block.
        /// </summary>
        private readonly Func<CancellationToken, Task<IReadOnlyList<DeviceBase>>> enumerateDevices;
        internal const string PluginName = "lamzu-2.4g-plugin";
        private readonly IClock clock;
        /// <summary>
        /// Single-slot semaphore so only one ScanAsync runs at a time; it also guards the cache
        /// dictionary, which is not thread-safe on its own.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim scanLock;
        /// <summary>
        /// Case-insensitive keys, so differently cased spellings of one physical key share an
        /// entry, matching the case-insensitive grouping in ScanAsync.
        /// </summary>
        private readonly Dictionary<string, CacheEntry> cache;

        public BatteryScanner(Func<CancellationToken, Task<IReadOnlyList<DeviceBase>>> enumerate, IClock clock = null)
        {
            enumerateDevices = enumerate;
            this.clock = clock ?? new SystemClock();
            scanLock = new System.Threading.SemaphoreSlim(1, 1);
            cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Concatenates fixed prefix and separator strings around the physical key and the model
        /// key; with a null model a fixed placeholder replaces the model key, giving the id used
        /// before any model is known.
        /// </summary>
        internal static string BuildCandidateId(string physicalKey, DeviceEntry model)
        {
            return StringTable.aZE() + physicalKey + StringTable.VO() + (model?.Key ?? StringTable.aZe());
        }

        /// <summary>
        /// Per-key state: a non-null DisplayName marks a confirmed identity, and until then
        /// ConfirmedDeviceId holds the placeholder candidate id.
        /// </summary>
        private sealed class CacheEntry
        {
            public string ConfirmedDeviceId;
            public string DisplayName;
            public DeviceEntry Model;
            public BatteryStatus3? LastBattery;
            public DateTimeOffset? LastSeen;
            /// <summary>
            /// Path of the interface that last produced a battery reading; set to null after a
            /// probe without one.
            /// </summary>
            public string DevicePath;

            public CacheEntry(string physical)
            {
                ConfirmedDeviceId = BatteryScanner.BuildCandidateId(physical, null);
            }
        }

        /// <summary>
        /// Throws on cancellation or when PauseGate disallows work; called before each blocking
        /// step and each group so a scan stops early.
        /// </summary>
        private static void CheckCancellation(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
        }

        /// <summary>
        /// Publishes the current identity guess for one device. Until the entry is confirmed, the
        /// candidate id and name come from the registry model found by VID/PID; once confirmed, the
        /// cached id and name take precedence, and ModelKey prefers the cached model.
        /// </summary>
        private static void RegisterCandidate(IBatteryProviderContext context, DeviceBase device, CacheEntry entry, bool invalidateHistory = false)
        {
            DeviceProfile profile = DeviceRegistry.FindProfile(device.VendorId, device.ProductId);
            // The match is exact when the profile is USB or the vendor id is 13652; otherwise no
            // model is taken and the match stays a candidate.
            bool exactMatch = profile.IsUsb || device.VendorId == 13652;
            DeviceEntry model = exactMatch ? DeviceRegistry.Entries[profile.Rows[0] - 1] : null;
            // Only an unconfirmed entry gets its placeholder replaced by the model-based id, so a
            // confirmed id is not overwritten here.
            if (model != null && entry.DisplayName == null)
                entry.ConfirmedDeviceId = BuildCandidateId(device.PhysicalKey, model);

            var registration = new DeviceRegistration
            {
                PluginId = StringTable.aeN(),
                Source = EasyBluetooth.Models.DeviceSource.Lamzu,
                PhysicalKey = device.PhysicalKey,
                VendorId = (ushort)device.VendorId,
                ProductId = (ushort)device.ProductId,
                RoleKey = StringTable.PZ(),
                MatchType = exactMatch ? MatchKind.Exact : MatchKind.Candidate,
                ModelKey = entry.Model?.Key ?? model?.Key,
                CandidateDeviceId = entry.DisplayName != null ? entry.ConfirmedDeviceId : model != null ? BuildCandidateId(device.PhysicalKey, model) : null,
                CandidateDisplayName = entry.DisplayName ?? model?.Name,
                AllowVidPidFallback = false,
                PromoteHistoricalIdentity = false,
                InvalidateHistoricalIdentity = invalidateHistory
            };
            CandidatePublisher.Bind(context, registration, null, null);
        }

        /// <summary>
        /// When level is given and the context accepts it for the entry's current id, that group is
        /// not probed at all.
        /// </summary>
        internal async Task ScanAsync(IBatteryProviderContext context, int? level, CancellationToken token)
        {
            CheckCancellation(token);
            // Acquired before the try, so the Release in finally only runs after a successful
            // wait.
            await scanLock.WaitAsync(token).ConfigureAwait(false);
            // Starts empty so the finally block has nothing to dispose if enumeration throws.
            IReadOnlyList<DeviceBase> devices = Array.Empty<DeviceBase>();
            try
            {
                CheckCancellation(token);
                devices = await enumerateDevices(token).ConfigureAwait(false);
                var groups = devices.Where(device => DeviceRegistry.IsSupportedProfile(device.VendorId, device.ProductId))
                    .GroupBy(device => device.PhysicalKey, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Keys seen in this scan; after the loop, cache entries outside this set are
                // dropped.
                var liveKeys = groups.Select(grouping => grouping.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var group in groups)
                {
                    CheckCancellation(token);
                    if (!cache.TryGetValue(group.Key, out var entry))
                        cache.Add(group.Key, entry = new CacheEntry(group.Key));

                    // Puts the remembered path first and the rest in path order, so the choice is
                    // stable across scans; e.g. paths B and A with B remembered give B, A, and
                    // otherwise A, B.
                    var candidates = group.OrderByDescending(device => string.Equals(device.Path, entry.DevicePath, StringComparison.OrdinalIgnoreCase))
                        .ThenBy(device => device.Path, StringComparer.OrdinalIgnoreCase).ToArray();
                    var primary = candidates[0];
                    // Registered before any probe, so the device shows as a candidate even when
                    // probing is skipped or fails.
                    RegisterCandidate(context, primary, entry);
                    if (!level.HasValue || !context.TryUpdateLevel(entry.ConfirmedDeviceId, level.Value))
                    {
                        // Clock milliseconds plus 3000; inside a ProbeCache scope the first value
                        // computed for this key is reused.
                        var timeoutMs = ProbeCache.GetTimeoutMs(group.Key, clock.Milliseconds);
                        DeviceReport report;
                        // Holding the per-key lock keeps other probes of the same physical key,
                        // including ProbeCache.GetOrProbe, from overlapping this one.
                        using (ProbeCache.LockKey(group.Key, token))
                        {
                            CheckCancellation(token);
                            report = new DeviceProber(clock).ResolveDevice(candidates, timeoutMs, token);
                        }
                        // The path is kept only if it produced a battery, so the next scan tries
                        // it first.
                        entry.DevicePath = report.Battery.HasValue ? report.Path : null;
                        // A contradiction discards the cached identity: a confirmed device is
                        // removed, and the key is re-registered from a fresh placeholder entry
                        // with history invalidated.
                        if (report.Contradiction)
                        {
                            if (entry.DisplayName != null) context.RemoveDevice(entry.ConfirmedDeviceId);
                            entry = new CacheEntry(group.Key);
                            cache[group.Key] = entry;
                            RegisterCandidate(context, primary, entry, true);
                        }
                        else
                        {
                            // The probe saw a different model than the confirmed one, so the old
                            // device is removed and a fresh entry is used before the new result is
                            // applied below.
                            if (report.Model != null && entry.DisplayName != null && !string.Equals(report.Model.Name, entry.DisplayName, StringComparison.OrdinalIgnoreCase))
                            {
                                context.RemoveDevice(entry.ConfirmedDeviceId);
                                entry = new CacheEntry(group.Key);
                                cache[group.Key] = entry;
                                RegisterCandidate(context, primary, entry, true);
                            }
                            if (report.Model != null && report.Battery.HasValue)
                            {
                                string previousId = entry.ConfirmedDeviceId;
                                entry.Model = report.Model;
                                entry.DisplayName = report.Model.Name;
                                entry.ConfirmedDeviceId = BuildCandidateId(group.Key, report.Model);
                                // Only for the first registry entry: a fixed status id is pointed
                                // at this device when exactly one group in this scan contains
                                // vendor id 14142 with one of the listed product ids, and is
                                // removed otherwise.
                                if (report.Model == DeviceRegistry.Entries[0])
                                {
                                    int receiverCount = groups.Count(other => other.Any(device => device.VendorId == 14142
                                        && (device.ProductId == 28 || device.ProductId == 29 || device.ProductId == 30 || device.ProductId == 1)));
                                    if (receiverCount == 1) context.UpdateDeviceStatus(StringTable.CcE(), entry.ConfirmedDeviceId, EasyBluetooth.Models.DeviceSource.Lamzu, entry.DisplayName);
                                    else context.RemoveDevice(StringTable.CcE());
                                }
                                // Reports the id change, e.g. from the placeholder to the
                                // model-based id, only when the id actually differs.
                                if (!string.Equals(previousId, entry.ConfirmedDeviceId, StringComparison.OrdinalIgnoreCase))
                                    context.UpdateDeviceStatus(previousId, entry.ConfirmedDeviceId, EasyBluetooth.Models.DeviceSource.Lamzu, entry.DisplayName);
                                entry.LastBattery = report.Battery;
                                entry.LastSeen = clock.UtcNow;
                                // Re-registers now that the entry is confirmed, so the candidate
                                // carries the confirmed id and name.
                                RegisterCandidate(context, primary, entry);
                                context.ApplyRegistry(new BatteryUpdate
                                {
                                    PluginId = StringTable.aeN(),
                                    Source = EasyBluetooth.Models.DeviceSource.Lamzu,
                                    PhysicalKey = group.Key,
                                    VendorId = (ushort)primary.VendorId,
                                    ProductId = (ushort)primary.ProductId,
                                    RoleKey = StringTable.PZ(),
                                    ModelKey = report.Model.Key,
                                    DisplayName = entry.DisplayName,
                                    ConfirmedDeviceId = entry.ConfirmedDeviceId,
                                    PromoteHistoricalIdentity = false
                                });
                                BatteryStatus3 battery = report.Battery.Value;
                                context.UpsertDevice(entry.DisplayName, entry.ConfirmedDeviceId, battery.Percent, battery.IsCharging ? StringTable.qA() : StringTable.Qz(),
                                    EasyBluetooth.Models.DeviceSource.Lamzu, false, false, false, battery.IsCharging, false, entry.LastSeen);
                            }
                            else if (entry.LastBattery.HasValue)
                            {
                                BatteryStatus3 lastBattery = entry.LastBattery.Value;
                                // With no new reading but an earlier one cached, the old reading
                                // is republished under the same id; it differs from the fresh
                                // update only in two boolean flags.
                                context.UpsertDevice(entry.DisplayName, entry.ConfirmedDeviceId, lastBattery.Percent, lastBattery.IsCharging ? StringTable.qA() : StringTable.Qz(),
                                    EasyBluetooth.Models.DeviceSource.Lamzu, false, true, false, lastBattery.IsCharging, true, entry.LastSeen);
                            }
                            else if (context.TryResolveDevice(StringTable.aeN(), group.Key, StringTable.PZ(), out var id, out var name))
                            {
                                // Falls back to an identity the context already holds for this
                                // key. If the probe saw a model with a different name, that
                                // identity is invalidated and removed, and the group ends here
                                // without a level notification.
                                if (report.Model != null && !string.Equals(report.Model.Name, name, StringComparison.OrdinalIgnoreCase))
                                {
                                    RegisterCandidate(context, primary, entry, true);
                                    context.RemoveDevice(id);
                                    continue;
                                }
                                // Adopts the stored id and name and publishes the device with -1
                                // as the percent, since no reading exists.
                                entry.ConfirmedDeviceId = id;
                                entry.DisplayName = name;
                                RegisterCandidate(context, primary, entry);
                                context.UpsertDevice(entry.DisplayName, entry.ConfirmedDeviceId, -1, StringTable.Qz(), EasyBluetooth.Models.DeviceSource.Lamzu, false, false, false, false, true, null);
                            }
                            // Runs for every probe outcome without a contradiction, using
                            // whichever id the entry holds at this point.
                            if (level.HasValue) context.NotifyBatteryLevel(entry.ConfirmedDeviceId, level.Value);
                        }
                    }
                }

                CheckCancellation(token);
                // ToArray snapshots the stale keys so entries can be removed while iterating.
                foreach (var staleKey in cache.Keys.Where(cachedKey => !liveKeys.Contains(cachedKey)).ToArray())
                {
                    var staleEntry = cache[staleKey];
                    cache.Remove(staleKey);
                    context.RemoveDevice(staleEntry.ConfirmedDeviceId);
                }
            }
            finally
            {
                // Devices are disposed whether the scan finished, was cancelled or threw; a
                // failing Dispose is only logged, so the remaining devices and the semaphore
                // release still run.
                foreach (var device in devices)
                    try { device.Dispose(); }
                    catch (Exception ex) { Logger.Warn(StringTable.Cce() + device.Path + StringTable.Pz() + ex.Message, StringTable.buc(), StringTable.CcF(), 123); }
                scanLock.Release();
            }
        }
    }
}
