/*
 * Tracks battery endpoints by physical key and turns device reports into registration and status
 * calls on an IBatteryProviderContext. BatteryCache keeps a dictionary of BatteryDevice entries.
 * SyncDevices reconciles it with the visible endpoint list, while UpdateDevice and
 * DeviceDisconnected apply per-endpoint reports. Both SyncDevices and UpdateDevice end in
 * ResolveAliases, which can pair a wireless endpoint with a wired one of the same model so both
 * share one confirmed id. Every method that touches the dictionary takes the same lock, and the
 * private helpers are only called with it held. KeyedLock separately hands out a disposable
 * per-key semaphore hold.
 */
using System.Collections.Concurrent;
using BatteryProtocol;
using DeviceProfiles;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;

namespace App.Codecs;

sealed class BatteryCache
{
    internal const string PluginName = "inphic-2.4g-plugin";

    /// <summary>
    /// Guards endpoints and sequence; every public method that reads or writes them locks on this
    /// object.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Keyed by DeviceInfo.PhysicalKey, compared case-insensitively, so keys differing only in case
    /// share one entry.
    /// </summary>
    private readonly Dictionary<string, BatteryDevice> endpoints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Incremented before use, so sequence numbers start at 1 and 0 is free to mean "no scope" in
    /// UpdateDevice and DeviceDisconnected.
    /// </summary>
    private long sequence;

    /// <summary>
    /// When above 0, each valid report in UpdateDevice also calls NotifyBatteryLevel with this
    /// value; it is read and written without the lock.
    /// </summary>
    public int RoundId { get; set; }

    /// <summary>
    /// Inside this method the parameter endpoints is the incoming list and this.endpoints is the
    /// tracked dictionary.
    /// </summary>
    public void SyncDevices(IBatteryProviderContext context, IReadOnlyList<DeviceInfo> endpoints)
    {
        lock (sync)
        {
            HashSet<string> visibleKeys = endpoints
                .Select(static endpoint => endpoint.PhysicalKey)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Collected before removal so the ids of vanished entries can be dropped from the
            // context at the end, after aliasing has settled.
            HashSet<string> previousConfirmedIds = this.endpoints
                .Where(item => !visibleKeys.Contains(item.Key))
                .Select(static item => item.Value.ConfirmedDeviceId)
                .ToHashSet();
            foreach (string missingKey in this.endpoints.Keys
                .Where(key => !visibleKeys.Contains(key))
                .ToArray())
            {
                this.endpoints.Remove(missingKey);
            }

            // New keys get a fresh sequence number, so a key that disappears and comes back gets a
            // new number and rejects updates scoped to its old one.
            foreach (DeviceInfo endpoint in endpoints)
            {
                if (!this.endpoints.TryGetValue(endpoint.PhysicalKey, out BatteryDevice? tracked))
                {
                    tracked = new BatteryDevice(endpoint);
                    tracked.SequenceNumber = ++sequence;
                    this.endpoints.Add(endpoint.PhysicalKey, tracked);
                }

                if (tracked.HubDevice is not null)
                {
                    tracked.IsOnline = true;
                }
                // publishIdentity false makes ApplyEndpoint call RegisterDevice instead of
                // publishing a candidate identity.
                ApplyEndpoint(context, tracked, publishIdentity: false);
            }

            // Runs after every entry is registered; only entries without a reported model ask the
            // context for a stored id and name.
            foreach (DeviceInfo endpoint in endpoints)
            {
                BatteryDevice tracked = this.endpoints[endpoint.PhysicalKey];
                if (tracked.AssociatedModel is null
                    && context.TryResolveDevice(
                        StringTable.PluginIdentifier(),
                        endpoint.PhysicalKey,
                        endpoint.Role,
                        out string? pairId,
                        out string? displayName))
                {
                    // A resolved name is accepted for a hub-known endpoint only if it matches the
                    // hub model's display name, ignoring case.
                    if (tracked.HubDevice is null
                        || tracked.HubDevice.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase))
                    {
                        tracked.ConfirmedDeviceId = pairId;
                        tracked.DisplayName = displayName;
                        ApplyEndpoint(context, tracked);
                    }
                }
            }

            ResolveAliases(context);

            // An old id is removed only if no remaining entry, for example a paired partner, still
            // holds it.
            foreach (string obsoleteId in previousConfirmedIds)
            {
                if (!this.endpoints.Values.Any(item => item.ConfirmedDeviceId == obsoleteId))
                {
                    context.RemoveDevice(obsoleteId);
                }
            }
        }
    }

    /// <summary>
    /// Reports for unknown keys are dropped; resolutionScope 0 skips the sequence check, any other
    /// value must equal the entry's SequenceNumber.
    /// </summary>
    public void UpdateDevice(
        IBatteryProviderContext context,
        string physicalKey,
        DeviceModel2 model,
        int batteryPercentage,
        bool? isCharging,
        bool isDataValid,
        uint firmwareId,
        DateTimeOffset lastUpdatedAt,
        long resolutionScope = 0)
    {
        lock (sync)
        {
            if (!endpoints.TryGetValue(physicalKey, out BatteryDevice? endpoint))
                return;
            if (resolutionScope != 0 && resolutionScope != endpoint.SequenceNumber)
                return;
            // For cloud models a firmware id change counts as a model change even when the model
            // key is unchanged.
            bool modelChanged = endpoint.AssociatedModel is not null
                && (endpoint.AssociatedModel.Key != model.Key
                    || (model.IsCloud && endpoint.FirmwareId != firmwareId));
            string originalPairId = endpoint.ConfirmedDeviceId;
            bool firstAssociation = endpoint.AssociatedModel is null;
            if (modelChanged)
            {
                // A model change discards the previous reading, charging state and pairing so
                // nothing from the old model is published.
                endpoint.BatteryLevel = -1;
                endpoint.LastReportTime = null;
                endpoint.ChargingState = null;
                endpoint.AssociationMembers = [];
            }

            if (firstAssociation || modelChanged)
            {
                // Cloud endpoints get an id built from InitialId, the model's firmware id and the
                // reported firmwareId, joined by the separator; other endpoints keep InitialId.
                string modelId = endpoint.Endpoint.IsCloud
                    ? $"{endpoint.Endpoint.InitialId}{StringTable.IdSeparator()}{model.FirmwareId.ToString(StringTable.StringAt653())}{StringTable.IdSeparator()}{firmwareId.ToString(StringTable.StringAt653())}"
                    : endpoint.Endpoint.InitialId;
                // On first association the existing confirmed id is kept only if the display name
                // already equals the model's and, for cloud models, firmwareId is non-zero and the
                // id ends with the separator plus that firmware id.
                bool keepId = firstAssociation
                    && endpoint.DisplayName == model.DisplayName
                    && (model.IsCloud
                        ? firmwareId != 0
                            && endpoint.ConfirmedDeviceId.EndsWith(
                                $"{StringTable.IdSeparator()}{firmwareId.ToString(StringTable.StringAt653())}",
                                StringComparison.OrdinalIgnoreCase)
                        : true);
                // A first association that replaces a named entry's id is treated like a model
                // change, so the old id is removed below instead of renamed.
                modelChanged |= firstAssociation && endpoint.DisplayName.Length > 0 && !keepId;
                endpoint.InitialId = modelId;
                endpoint.ConfirmedDeviceId = keepId ? endpoint.ConfirmedDeviceId : modelId;
            }

            endpoint.AssociatedModel = model;
            endpoint.DisplayName = model.DisplayName;
            endpoint.FirmwareId = firmwareId;
            endpoint.IsOnline = isDataValid;
            if (isCharging.HasValue)
            {
                endpoint.ChargingState = isCharging;
            }
            // A report of 101 or -1, or one flagged invalid, still updates model and online state
            // but leaves the last level and report time.
            bool valid = isDataValid
                && batteryPercentage is >= 0 and <= 100;
            if (valid)
            {
                endpoint.BatteryLevel = batteryPercentage;
                endpoint.LastReportTime = lastUpdatedAt;
            }
            // Aliasing may change ConfirmedDeviceId again, so the old-id check below compares
            // against the final value.
            ResolveAliases(context);

            // The old id is left alone while any entry still uses it; otherwise a model change
            // removes it and any other change renames it to the new id.
            if (originalPairId != endpoint.ConfirmedDeviceId
                && !endpoints.Values.Any(item => item.ConfirmedDeviceId == originalPairId))
            {
                if (modelChanged)
                {
                    context.RemoveDevice(originalPairId);
                }
                else
                {
                    context.UpdateDeviceStatus(
                        originalPairId,
                        endpoint.ConfirmedDeviceId,
                        DeviceSource.Inphic,
                        endpoint.DisplayName);
                }
            }

            // Publishes the merged status of every entry sharing the confirmed id.
            PublishStatus(context, endpoint, valid);

            if (valid && RoundId > 0)
            {
                context.NotifyBatteryLevel(endpoint.ConfirmedDeviceId, RoundId);
            }
        }
    }

    /// <summary>
    /// Uses the same scope rule as UpdateDevice; the entry stays tracked and is only marked
    /// offline.
    /// </summary>
    public void DeviceDisconnected(
        IBatteryProviderContext context,
        string physicalKey,
        long resolutionScope = 0)
    {
        lock (sync)
        {
            if (!endpoints.TryGetValue(physicalKey, out BatteryDevice? endpoint))
                return;
            if (resolutionScope != 0 && resolutionScope != endpoint.SequenceNumber)
                return;
            endpoint.IsOnline = false;
            ApplyEndpoint(context, endpoint);
            // Status is published only for entries that have had a model report, with
            // hasFreshReport false.
            if (endpoint.AssociatedModel is not null)
            {
                PublishStatus(context, endpoint, false);
            }
        }
    }

    /// <summary>
    /// Groups entries by AssociationModel key and, within each group, decides which wireless and
    /// wired entries share one confirmed id.
    /// </summary>
    private void ResolveAliases(IBatteryProviderContext context)
    {
        BatteryDevice[] all = [.. endpoints.Values];
        foreach (IGrouping<string, BatteryDevice> physicalGroup in all
            .Where(static item => item.AssociationModel is not null)
            .GroupBy(static item => item.AssociationModel!.Key))
        {
            // Candidates are wireless entries with a reported model; wired entries count even when
            // only their hub model is known.
            var candidates = physicalGroup
                .Where(static item => !item.Endpoint.IsWired && item.AssociatedModel is not null)
                .ToArray();
            var wired = physicalGroup
                .Where(static item => item.Endpoint.IsWired)
                .ToArray();
            var partnerMap = new Dictionary<BatteryDevice, BatteryDevice[]>();
            // A firmware-id match pairs a candidate only when exactly one wired entry and one
            // candidate carry that non-zero id; two candidates with id 5 pair with nothing.
            foreach (var candidate in candidates
                .Where(static item => item.FirmwareId != 0))
            {
                var partner = wired
                    .Where(item => item.FirmwareId == candidate.FirmwareId)
                    .ToArray();
                if (partner.Length == 1
                    && candidates.Count(item => item.FirmwareId == candidate.FirmwareId) == 1)
                {
                    var pair = new[] { candidate, partner[0] };
                    // Both members map to the same array with the candidate first, so the pair
                    // takes the candidate's confirmed id.
                    partnerMap[candidate] = partnerMap[partner[0]] = pair;
                }
            }
            var physicalCandidates = candidates
                .Where(item => !partnerMap.ContainsKey(item))
                .ToArray();
            var physicalWired = wired
                .Where(item => !partnerMap.ContainsKey(item))
                .ToArray();
            // Checks for entries without any model whose IsCloud matches the group's first entry;
            // any such entry blocks the fallback pairing.
            bool unassociated = all.Any(item => item.AssociationModel is null
                && item.Endpoint.IsCloud == physicalGroup.First().Endpoint.IsCloud);
            // The fallback pairs the one leftover candidate with the one leftover wired entry only
            // when at least one of them has firmware id 0.
            if (!unassociated && physicalCandidates.Length == 1 && physicalWired.Length == 1)
            {
                if (physicalCandidates[0].FirmwareId == 0
                    || physicalWired[0].FirmwareId == 0)
                {
                    var pair = new[] { physicalCandidates[0], physicalWired[0] };
                    partnerMap[pair[0]] = partnerMap[pair[1]] = pair;
                }
            }
            // Both ids are snapshotted before any assignment, so the shared id and the rename
            // check do not depend on loop order.
            Dictionary<BatteryDevice, string> previousIds = physicalGroup.ToDictionary(
                static item => item,
                static item => item.ConfirmedDeviceId);
            Dictionary<BatteryDevice, string> pairMap = partnerMap.ToDictionary(
                static item => item.Key,
                static item => item.Value[0].ConfirmedDeviceId);
            // A paired entry takes the shared id and both keys; an unpaired entry whose former
            // partner is still tracked reverts to InitialId alone; an entry with its own id or no
            // members lists just itself; otherwise id and members stay.
            foreach (BatteryDevice endpoint in physicalGroup)
            {
                if (partnerMap.TryGetValue(endpoint, out BatteryDevice[]? pair))
                {
                    endpoint.ConfirmedDeviceId = pairMap[endpoint];
                    endpoint.AssociationMembers = pair.Select(static item => item.Endpoint.PhysicalKey).ToArray();
                }
                else if (endpoint.AssociationMembers.Length > 1
                    && endpoint.AssociationMembers.Any(key => key != endpoint.Endpoint.PhysicalKey
                        && this.endpoints.ContainsKey(key)))
                {
                    endpoint.ConfirmedDeviceId = endpoint.InitialId;
                    endpoint.AssociationMembers = [endpoint.Endpoint.PhysicalKey];
                }
                else if (endpoint.ConfirmedDeviceId == endpoint.InitialId || endpoint.AssociationMembers.Length == 0)
                {
                    endpoint.AssociationMembers = [endpoint.Endpoint.PhysicalKey];
                }
            }
            // all holds the same objects, so the Any check sees the updated ids and renames only
            // ids no entry still uses.
            foreach (BatteryDevice endpoint in physicalGroup)
            {
                string old = previousIds[endpoint];
                if (old != endpoint.ConfirmedDeviceId
                    && !all.Any(item => item.ConfirmedDeviceId == old))
                {
                    context.UpdateDeviceStatus(old, endpoint.ConfirmedDeviceId, DeviceSource.Inphic, endpoint.DisplayName);
                }
                ApplyEndpoint(context, endpoint);
            }
            // Wired entries are registered before wireless ones; AssociationModel is non-null here
            // because the group was built from entries that have one.
            foreach (BatteryDevice endpoint in physicalGroup
                .Where(item => item.AssociatedModel is not null || partnerMap.ContainsKey(item))
                .OrderBy(static item => item.Endpoint.IsWired ? 0 : 1))
            {
                context.ApplyRegistry(new BatteryUpdate
                {
                    PluginId = StringTable.PluginIdentifier(),
                    Source = DeviceSource.Inphic,
                    PhysicalKey = endpoint.Endpoint.PhysicalKey,
                    VendorId = endpoint.Endpoint.VendorId,
                    ProductId = endpoint.Endpoint.ProductId,
                    RoleKey = endpoint.Endpoint.Role,
                    ModelKey = endpoint.AssociationModel!.Key,
                    DisplayName = endpoint.DisplayName,
                    ConfirmedDeviceId = endpoint.ConfirmedDeviceId,
                    AssociationMembers = endpoint.AssociationMembers,
                    PromoteHistoricalIdentity = false
                });
            }
        }
    }

    /// <summary>
    /// Candidate id and name are sent as null while DisplayName is empty; the match is Confirmed
    /// only when a hub model was found for the endpoint.
    /// </summary>
    private static void ApplyEndpoint(
        IBatteryProviderContext context,
        BatteryDevice endpoint,
        bool publishIdentity = true)
    {
        DeviceInfo endpointValue = endpoint.Endpoint;
        DeviceRegistration evidence = new()
        {
            PluginId = StringTable.PluginIdentifier(),
            Source = DeviceSource.Inphic,
            PhysicalKey = endpointValue.PhysicalKey,
            VendorId = endpointValue.VendorId,
            ProductId = endpointValue.ProductId,
            RoleKey = endpointValue.Role,
            ModelKey = endpoint.AssociationModel?.Key,
            CandidateDeviceId = endpoint.DisplayName.Length == 0 ? null : endpoint.ConfirmedDeviceId,
            CandidateDisplayName = endpoint.DisplayName.Length == 0 ? null : endpoint.DisplayName,
            MatchType = endpoint.HubDevice is null
                ? MatchKind.Candidate
                : MatchKind.Confirmed,
            AssociationMembers = endpoint.AssociationMembers,
            PromoteHistoricalIdentity = false
        };
        if (publishIdentity)
        {
            CandidatePublisher.Apply(context, evidence, null, null);
        }
        else
        {
            context.RegisterDevice(evidence);
        }
    }

    /// <summary>
    /// Merges every entry with the same confirmed id: level and time come from the most recent
    /// report, or -1 with no time if none has reported.
    /// </summary>
    private void PublishStatus(IBatteryProviderContext context, BatteryDevice device, bool hasFreshReport)
    {
        BatteryDevice[] group = endpoints.Values
            .Where(item => item.ConfirmedDeviceId == device.ConfirmedDeviceId)
            .ToArray();
        BatteryDevice? latest = group
            .Where(static item => item.LastReportTime.HasValue)
            .OrderByDescending(static item => item.LastReportTime)
            .FirstOrDefault();
        // True if any entry in the group is online, wired or not.
        bool online = group.Any(static item => item.IsOnline && !item.Endpoint.IsWired)
            || group.Any(static item => item.IsOnline && item.Endpoint.IsWired);
        // The calling entry's charging state wins; otherwise the latest reporter's is used, and
        // null becomes false.
        bool? charging = device.ChargingState ?? latest?.ChargingState;
        context.UpsertDevice(
            device.DisplayName,
            device.ConfirmedDeviceId,
            latest != null ? latest.BatteryLevel : -1,
            charging.GetValueOrDefault() ? StringTable.ChargingStatus() : StringTable.IdleStatus(),
            DeviceSource.Inphic,
            false,
            !online,
            false,
            charging.GetValueOrDefault(),
            !hasFreshReport,
            latest?.LastReportTime);
    }

    /// <summary>
    /// Returns null for an unknown key.
    /// </summary>
    internal string? GetConfirmedId(string physicalKey)
    {
        lock (sync)
        {
            return endpoints.TryGetValue(physicalKey, out BatteryDevice? device) ? device.ConfirmedDeviceId : null;
        }
    }

    /// <summary>
    /// Returns 0 for an unknown key, which UpdateDevice and DeviceDisconnected treat as unscoped.
    /// </summary>
    internal long GetSequence(string physicalKey)
    {
        lock (sync)
        {
            return endpoints.TryGetValue(physicalKey, out BatteryDevice? device) ? device.SequenceNumber : 0;
        }
    }

    /// <summary>
    /// Per-endpoint state; fields are mutated only by BatteryCache under its lock.
    /// </summary>
    private sealed class BatteryDevice
    {
        public DeviceInfo Endpoint;
        public long SequenceNumber;
        public string ConfirmedDeviceId;
        public string InitialId;
        public readonly DeviceModel2? HubDevice;
        public string DisplayName;
        public DeviceModel2? AssociatedModel;
        public uint FirmwareId;
        public int BatteryLevel;
        public bool? ChargingState;
        public bool IsOnline;
        public DateTimeOffset? LastReportTime;
        public string[] AssociationMembers;

        public BatteryDevice(DeviceInfo endpoint)
        {
            Endpoint = endpoint;
            ConfirmedDeviceId = endpoint.InitialId;
            InitialId = endpoint.InitialId;
            // Cloud endpoints never get a hub model; other endpoints take the first hub model
            // whose WiredProductId matches their ProductId.
            HubDevice = endpoint.IsCloud
                ? null
                : DeviceRegistry.Hub.FirstOrDefault(model => model.WiredProductId == endpoint.ProductId);
            DisplayName = !endpoint.IsCloud
                ? DeviceRegistry.Hub.FirstOrDefault(model => model.WiredProductId == endpoint.ProductId)?.DisplayName
                    ?? StringTable.UnknownDeviceName()
                : StringTable.UnknownDeviceName();
            // -1 marks "no reading" until a valid report arrives.
            BatteryLevel = -1;
            AssociationMembers = [];
        }

        /// <summary>
        /// A reported model takes precedence over the hub model for grouping and registry keys.
        /// </summary>
        public DeviceModel2? AssociationModel => AssociatedModel ?? HubDevice;
    }
}

/// <summary>
/// One SemaphoreSlim of count 1 per physical key, compared case-insensitively, so holders of
/// different keys do not block each other.
/// </summary>
sealed class KeyedLock
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> gates =
        new(StringComparer.OrdinalIgnoreCase);

    public IDisposable Acquire(string physicalKey, CancellationToken cancellationToken)
    {
        SemaphoreSlim gate = gates.GetOrAdd(physicalKey, static _ => new SemaphoreSlim(1, 1));
        // Blocks the calling thread; a cancelled token throws OperationCanceledException before
        // the gate is taken.
        gate.Wait(cancellationToken);
        return new SemaphoreReleaser(gate);
    }

    private sealed class SemaphoreReleaser(SemaphoreSlim gate) : IDisposable
    {
        private SemaphoreSlim? gate = gate;

        /// <summary>
        /// Exchanging the field to null makes the release happen at most once, even if Dispose is
        /// called twice or concurrently.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref gate, null)?.Release();
    }
}
