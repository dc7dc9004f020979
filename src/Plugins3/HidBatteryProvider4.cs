/*
 * Finds HID interfaces that match a fixed vendor ID and known product IDs, groups them by physical
 * key, and turns their passive input reports into battery updates for the host context.
 * StartScanAsync creates one DeviceEntry per key, while ReportValueAsync refreshes existing
 * entries only. Each pass probes identity, starts reader tasks on the candidate paths, pairs
 * related entries under a shared DeviceId, and drops keys that are gone. A reader locks onto the
 * first path that yields a parsable frame and records samples through ReportBattery. If no sample
 * verifies an entry in time, a delayed verification cycle stops monitoring and later restarts it.
 * DeviceEntry keeps per-key cancellation sources with generation numbers, so tasks left over from
 * a stopped run do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Codecs;
using BatteryProtocol;
using Core;
using DeviceProfiles;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using UsbCapture;

using BatteryStatus3 = App.Codecs.BatteryStatus3;
using DeviceScanner = UsbCapture.DeviceScanner;
namespace Plugins3;

/// <summary>
/// Both scan entry points return immediately once Dispose has set the disposed flag. Their
/// synchronous HID work runs on thread-pool tasks that are cancelled by either the caller's token
/// or the lifetime token.
/// </summary>
public sealed class HidBatteryProvider4 : IBatteryProvider, IDisposable
{
    private const int IncottVendorId = 0x093A;
    private const ushort PrimaryProductId = 0x522C;
    private const ushort SecondaryProductId = 0x622C;
    /// <summary>
    /// Smallest input report length, in bytes, that a path must offer before it is read passively.
    /// It also sets the minimum read buffer size and earns a path 200 points in ScoreDevice.
    /// </summary>
    private const int MinimumReportLength = 7;

    /// <summary>
    /// How long an unverified entry waits after passive monitoring starts before it stops that run
    /// and switches to a verification cycle.
    /// </summary>
    private static readonly TimeSpan PassiveStartDelay = TimeSpan.FromSeconds(20d);
    /// <summary>
    /// Delay for the first verification attempt. Later attempts use RetryVerificationDelay until
    /// StopVerification(true) resets the attempt count.
    /// </summary>
    private static readonly TimeSpan FirstVerificationDelay = TimeSpan.FromSeconds(30d);
    private static readonly TimeSpan RetryVerificationDelay = TimeSpan.FromSeconds(60d);
    /// <summary>
    /// Sample age limit. Another present entry with the same DeviceId and a sample newer than this
    /// suppresses reports. A verified entry that has been silent longer than this is flagged stale
    /// once.
    /// </summary>
    private static readonly TimeSpan RecentSampleWindow = TimeSpan.FromMinutes(3d);

    /// <summary>
    /// Serializes SynchronizeAssociations and the sample-apply step in ReadPassiveHid, so group
    /// membership and DeviceId rewrites never interleave. Monitor locks are reentrant, so
    /// RecordSample can call SynchronizeAssociations while the reader already holds this lock.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Entries keyed case-insensitively by physical key. An entry lives from the first
    /// StartScanAsync that sees its key until RemoveMissing or Dispose removes it and disposes its
    /// session handle.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceEntry> _identities = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled once, by Dispose. Each scan links it with the caller's token, so a running scan
    /// stops when the provider is disposed.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Last context passed to either scan. Readers, RecordSample and ReportStaleIfSilent read it
    /// later, and it stays null until the first scan runs.
    /// </summary>
    private IBatteryProviderContext? _context;
    /// <summary>
    /// Holds 0 or 1. Dispose sets it with Interlocked.Exchange, and everything else reads it with
    /// Volatile.Read.
    /// </summary>
    private int _disposed;

    public string Name => StringTable.CDK();

    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // After Dispose the lifetime token is already cancelled, so any work would end at once;
        // returning early avoids the device scan entirely.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetimeCts.Token);
        // From here on, the caller's token and the lifetime token both cancel the device scan and
        // the worker task.
        cancellationToken = linkedCts.Token;

        _context = context;
        // Maps device keys to GUIDs. GetCandidateGroups passes this map to ResolveDeviceKey to
        // choose each HID interface's physical key.
        var deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        // Enumeration, probing and logging are synchronous, so the whole pass runs on the thread
        // pool. The token given to Task.Run only prevents the task from starting; inside, the loop
        // checks it explicitly.
        await Task.Run(() =>
        {
            try
            {
                var candidates = GetCandidateGroups(deviceGuids);
                Logger.Info(
                    $"{StringTable.CVH()}{IncottVendorId.ToString(StringTable.hW())}{StringTable.CVh()}{PrimaryProductId.ToString(StringTable.hW())}{StringTable.ahV()}{SecondaryProductId.ToString(StringTable.hW())}{StringTable.GetCachedString12584()}{candidates.Count}",
                    StringTable.GetCachedString12551(),
                    StringTable.CDM(),
                    50);

                // Snapshot of the keys seen in this scan. It later serves as the present set for
                // SynchronizeAssociations and RemoveMissing.
                var seenPhysicalKeys = new HashSet<string>(candidates.Keys, StringComparer.OrdinalIgnoreCase);
                foreach (var physicalKey in seenPhysicalKeys)
                {
                    // Every entry is created before any group is probed. This way the _identities
                    // count and the DeviceId checks made while handling earlier groups already
                    // include the later keys.
                    _identities.GetOrAdd(physicalKey, CreateEntry);
                }

                foreach (var candidate in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Throws PauseBlockedException when pausing forbids work. The catch filters
                    // below let that exception escape through the awaited task instead of
                    // swallowing it.
                    PauseGate.ThrowIfDisallowed();
                    var physicalKey = candidate.Key;
                    var group = candidate.Value;
                    // GroupBy never yields empty groups; the check still guards the group[0]
                    // access below.
                    if (group.Count == 0)
                    {
                        continue;
                    }

                    var identity = _identities.GetOrAdd(physicalKey, CreateEntry);
                    // Dispose may have cleared the dictionary after which GetOrAdd above recreated
                    // this entry. The entry is removed and its handle disposed so that nothing
                    // outlives the provider, and the pass then ends.
                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        if (_identities.TryRemove(physicalKey, out var removedIdentity))
                        {
                            removedIdentity.IdentityHandle.Dispose();
                        }

                        return;
                    }

                    // PassiveDisplayName wins once a verified sample has set it. Otherwise the
                    // first non-generic product name in score order is used, else the default
                    // name.
                    identity.DisplayName = BuildDisplayName(group, identity);
                    var firstDevice = group[0];
                    // Seeds ProductId from the top-scored interface. SynchronizeAssociations pairs
                    // entries by this value until ApplyVerifiedSample overwrites it with the
                    // sample's product ID.
                    identity.ProductId = (ushort)firstDevice.ProductID;
                    // First binding in this pass. A DeviceId is passed only when passive
                    // verification has already succeeded; otherwise null is passed.
                    CandidatePublisher.Bind(
                        context,
                        new DeviceRegistration
                        {
                            PluginId = BatteryPlugin2.PluginInfo.Id,
                            Source = DeviceSource.Incott,
                            PhysicalKey = physicalKey,
                            VendorId = (ushort)firstDevice.VendorID,
                            ProductId = (ushort)firstDevice.ProductID,
                            RoleKey = StringTable.PZ(),
                            MatchType = MatchKind.a
                        },
                        identity.IsPassiveVerified ? identity.DeviceId : null,
                        identity.DisplayName);

                    // Logs each interface's path and its maximum input, output and feature report
                    // lengths.
                    foreach (var device in group)
                    {
                        Logger.Info(
                            $"{StringTable.CVI()}{identity.DisplayName}{StringTable.aWE()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{device.DevicePath}",
                            StringTable.GetCachedString12551(),
                            StringTable.CDM(),
                            92);
                        Logger.Info(
                            $"{StringTable.CVi()}{device.GetMaxInputReportLength()}{StringTable.BSN()}{device.GetMaxOutputReportLength()}{StringTable.BSn()}{device.GetMaxFeatureReportLength()}",
                            StringTable.GetCachedString12551(),
                            StringTable.CDM(),
                            93);
                    }

                    // Probes synchronously. If the session version changed or the outcome is B,
                    // this also stops the readers and verification.
                    ResolveIdentity(identity, group, cancellationToken);
                    // Re-binds with the DeviceId only when the entry already took over an identity
                    // and has reported to the UI, so the context sees the adopted ID for this key.
                    if (identity.AdoptedIdentity && identity.UiReported)
                    {
                        CandidatePublisher.Bind(
                            context,
                            new DeviceRegistration
                            {
                                PluginId = BatteryPlugin2.PluginInfo.Id,
                                Source = DeviceSource.Incott,
                                PhysicalKey = physicalKey,
                                VendorId = (ushort)firstDevice.VendorID,
                                ProductId = (ushort)firstDevice.ProductID,
                                RoleKey = StringTable.PZ(),
                                MatchType = MatchKind.a
                            },
                            identity.DeviceId,
                            identity.DisplayName);
                    }

                    // Candidate paths must be refreshed first, because StartPassiveMonitoring
                    // reads them and returns early when the list is empty.
                    UpdatePassiveCandidates(identity, group);
                    StartPassiveMonitoring(identity);
                }

                // Association runs before removal. SynchronizeAssociations marks absent entries as
                // not present and skips them; RemoveMissing then disposes those entries and may
                // remove their DeviceId from the host.
                SynchronizeAssociations(context, seenPhysicalKeys);
                RemoveMissing(seenPhysicalKeys);
            }
            catch (OperationCanceledException ex) when (!(ex is PauseBlockedException))
            {
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // Any other failure is logged and ends this pass. PauseBlockedException propagates
                // out of the awaited task, and plain cancellation ends the pass silently.
                Logger.Info(
                    string.Concat(StringTable.CVJ(), ex.Message),
                    ex,
                    StringTable.GetCachedString12551(),
                    StringTable.CDM(),
                    117);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Per-round refresh. Unlike StartScanAsync, it never creates entries for new keys and makes no
    /// Bind calls. It stamps each existing entry with roundId, so that RecordSample and
    /// ReportStaleIfSilent can notify the context for that round.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext context, int roundId, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetimeCts.Token);
        cancellationToken = linkedCts.Token;

        _context = context;
        var deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        await Task.Run(() =>
        {
            try
            {
                var candidates = GetCandidateGroups(deviceGuids);
                foreach (var item in _identities)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    var identity = item.Value;
                    // Absent entries are stamped too, which is harmless because RemoveMissing
                    // below drops them.
                    identity.LatestRoundId = roundId;
                    // Entries whose key is missing from this scan are not probed or restarted
                    // here.
                    if (candidates.TryGetValue(item.Key, out var group) && group.Count != 0)
                    {
                        identity.DisplayName = BuildDisplayName(group, identity);
                        ResolveIdentity(identity, group, cancellationToken);
                        UpdatePassiveCandidates(identity, group);
                        StartPassiveMonitoring(identity);
                    }
                }

                // The present set may hold keys that have no entry; SynchronizeAssociations only
                // marks existing entries, so those extra keys have no effect.
                SynchronizeAssociations(context, candidates.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
                RemoveMissing(candidates.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (OperationCanceledException ex) when (!(ex is PauseBlockedException))
            {
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(
                    string.Concat(StringTable.CVj(), ex.Message),
                    ex,
                    StringTable.GetCachedString12545(),
                    StringTable.CDM(),
                    169);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotent. The Exchange lets only the first caller cancel the lifetime token, stop each
    /// entry's monitoring and verification, and dispose its session handle. Running readers and
    /// verification tasks see their own tokens cancelled through the Stop calls.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        _lifetimeCts.Cancel();

        foreach (var identity in _identities.Values)
        {
            identity.StopPassiveMonitoring();
            identity.StopVerification(false);
            identity.IdentityHandle.Dispose();
        }

        _identities.Clear();
    }

    /// <summary>
    /// Factory for GetOrAdd. The initial DeviceId combines a fixed prefix with the physical key and
    /// stays until association, adoption or a verified sample replaces it. GetOrAdd may call this
    /// more than once under contention, but the session handle is lazy, so a discarded entry
    /// acquires nothing.
    /// </summary>
    private static DeviceEntry CreateEntry(string physicalKey)
    {
        return new DeviceEntry(physicalKey, DeviceScanner.CombineKey(StringTable.tl(), physicalKey));
    }

    /// <summary>
    /// Marks which entries are present and pairs present entries once per CommandCode value through
    /// FindModelPair; every unpaired entry forms its own group. For each group with a known model,
    /// it picks one shared DeviceId, renames the members, and registers them and their registry
    /// data with the context.
    /// </summary>
    private void SynchronizeAssociations(IBatteryProviderContext context, IReadOnlySet<string> presentKeys)
    {
        lock (_syncRoot)
        {
            foreach (var item in _identities)
            {
                item.Value.IsPresent = presentKeys.Contains(item.Key);
            }

            // Only present entries take part. Absent ones keep their DeviceId and association data
            // until RemoveMissing removes them.
            var present = _identities.Values.Where(entry => entry.IsPresent).ToArray();
            var groups = new List<DeviceEntry[]>();
            var pairedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var model in Enum.GetValues<CommandCode>())
            {
                // Each ProductEntry carries the key, the current ProductId and the probed model. A
                // returned pair holds two physical keys, the first of which becomes the group's
                // primary.
                var pair = DeviceProtocol4.FindModelPair(
                    present.Select(entry => new DeviceProtocol4.ProductEntry(entry.PhysicalKey, entry.ProductId, entry.AssociationModel)).ToArray(),
                    model);
                if (pair.HasValue)
                {
                    groups.Add(new[]
                    {
                        present.Single(entry => entry.PhysicalKey == pair.Value.Item1),
                        present.Single(entry => entry.PhysicalKey == pair.Value.Item2)
                    });
                    pairedKeys.Add(pair.Value.Item1);
                    pairedKeys.Add(pair.Value.Item2);
                }
            }

            // Every present entry outside a pair becomes a single-member group. Entries without a
            // probed model pass through and are skipped below.
            groups.AddRange(present
                .Where(entry => !pairedKeys.Contains(entry.PhysicalKey))
                .Select(entry => new[] { entry }));

            foreach (var group in groups)
            {
                var primary = group[0];
                // An entry whose probe outcome mapped to null is neither renamed nor registered in
                // this pass.
                if (!primary.AssociationModel.HasValue)
                {
                    continue;
                }

                var model = primary.AssociationModel.Value;
                var members = group.Select(entry => entry.PhysicalKey).ToArray();
                var deviceId = primary.DeviceId;
                string? confirmedId = null;
                // The context's resolved DeviceId is accepted only under four conditions: the
                // primary is neither verified nor previously associated, the context's model key
                // equals this model's name, no present entry outside the group already uses that
                // ID, and no such entry resolves to it. This keeps two physical devices from
                // sharing one confirmed ID.
                if (!primary.IsPassiveVerified &&
                    primary.AssociationMembers.Length == 0 &&
                    context.TryResolveDevice(BatteryPlugin2.PluginInfo.Id, primary.PhysicalKey, StringTable.PZ(), out var resolvedId, out var resolvedModelKey) &&
                    resolvedModelKey.Equals(DeviceProtocol4.GetModelName(model), StringComparison.OrdinalIgnoreCase) &&
                    !present.Any(other =>
                        !group.Contains(other) &&
                        (other.DeviceId == resolvedId ||
                         context.TryResolveDevice(BatteryPlugin2.PluginInfo.Id, other.PhysicalKey, StringTable.PZ(), out var otherId, out _) && otherId == resolvedId)))
                {
                    confirmedId = resolvedId;
                }

                // Choosing a pair's ID, in order: the primary's DeviceId if it has reported to the
                // UI, else the confirmed ID, else the DeviceId of any member that reported, else
                // the lookup key built from the model and the primary key. For example, an
                // unreported primary with no confirmed ID, paired with a reported partner, takes
                // the partner's DeviceId.
                if (group.Length > 1)
                {
                    deviceId = (primary.UiReported ? primary.DeviceId : confirmedId)
                        ?? group.FirstOrDefault(entry => entry.UiReported)?.DeviceId
                        ?? DeviceProtocol4.GetModelLookupKey(model, primary.PhysicalKey);
                }
                else if (primary.AssociationMembers.Length > 1 &&
                         present.Any(other => !ReferenceEquals(other, primary) && primary.AssociationMembers.Contains(other.PhysicalKey)))
                {
                    // A single entry whose earlier partner is still present but not paired now.
                    // confirmedId is always null here, because it requires AssociationMembers to
                    // be empty, so the ID becomes the lookup key for the model and key.
                    deviceId = confirmedId ?? DeviceProtocol4.GetModelLookupKey(model, primary.PhysicalKey);
                }
                else if (!primary.IsPassiveVerified && primary.AssociationMembers.Length == 0)
                {
                    // An unverified, never-associated single entry takes the confirmed ID when one
                    // was accepted, else the lookup key. Any other single entry keeps its current
                    // DeviceId.
                    deviceId = confirmedId ?? DeviceProtocol4.GetModelLookupKey(model, primary.PhysicalKey);
                }

                foreach (var member in group)
                {
                    var previousDeviceId = member.DeviceId;
                    // Every member gets the same DeviceId, member list, model name and adoption
                    // flags. A later ApplyVerifiedSample rebuilds the ID only if the sample's
                    // model key differs from AdoptedModelKey and the entry has fewer than two
                    // members.
                    member.DeviceId = deviceId;
                    member.AssociationMembers = members;
                    member.DisplayName = DeviceProtocol4.GetModelName(model);
                    member.AdoptedIdentity = true;
                    member.AdoptedModelKey = GetModelKey(model);
                    // UI state moves to the new ID only when this member has already reported and
                    // no other present entry still uses the old ID; otherwise the old ID stays
                    // with its remaining owner.
                    if (previousDeviceId != deviceId &&
                        member.UiReported &&
                        !present.Any(other => !ReferenceEquals(other, member) && other.DeviceId == previousDeviceId))
                    {
                        context.UpdateDeviceStatus(previousDeviceId, deviceId, DeviceSource.Incott, member.DisplayName);
                    }

                    // All members of the group are registered here before the next loop sends any
                    // registry update that names the shared ID.
                    context.RegisterDevice(new DeviceRegistration
                    {
                        PluginId = BatteryPlugin2.PluginInfo.Id,
                        Source = DeviceSource.Incott,
                        PhysicalKey = member.PhysicalKey,
                        VendorId = IncottVendorId,
                        ProductId = member.ProductId,
                        ModelKey = GetModelKey(model),
                        CandidateDeviceId = deviceId,
                        CandidateDisplayName = member.DisplayName,
                        MatchType = MatchKind.a,
                        AssociationMembers = members
                    });
                }

                foreach (var member in group)
                {
                    context.ApplyRegistry(new BatteryUpdate
                    {
                        PluginId = BatteryPlugin2.PluginInfo.Id,
                        Source = DeviceSource.Incott,
                        PhysicalKey = member.PhysicalKey,
                        VendorId = IncottVendorId,
                        ProductId = member.ProductId,
                        ModelKey = GetModelKey(model),
                        DisplayName = member.DisplayName,
                        ConfirmedDeviceId = deviceId,
                        AssociationMembers = members
                    });
                }
            }
        }
    }

    /// <summary>
    /// Probes the session synchronously and maps the outcome to an AssociationModel. It resets
    /// passive state whenever the session version moves or the outcome is B. Outcome A on an
    /// already verified entry publishes a flagged update instead of battery data.
    /// </summary>
    private void ResolveIdentity(DeviceEntry identity, IReadOnlyList<HidDevice> devices, CancellationToken cancellationToken)
    {
        var session = identity.IdentityHandle.Session;
        // Entries with the Paused model key force a new probe under TryBeginProbe's limits. With
        // the last sample at t=0, a scan at t=3 min invalidates the session and the next forced
        // probe is possible no earlier than t=5 min.
        if (identity.CanonicalModelKey == StringTable.akn() &&
            identity.TryBeginProbe(DateTimeOffset.UtcNow))
        {
            session.Invalidate();
        }

        // GetResult blocks this thread-pool worker until the probe finishes. Cancellation surfaces
        // as OperationCanceledException and reaches the scan's catch.
        var outcome = HidDeviceProbe.ProbeHidDevices(
            session,
            devices,
            identity.PhysicalKey,
            cancellationToken).GetAwaiter().GetResult();
        // Outcome C becomes Active when the session's identity report is a battery report or the
        // entry was verified under the Active model key, and Idle otherwise. The other listed
        // outcomes map one-to-one, and anything else clears the model so SynchronizeAssociations
        // skips the entry.
        identity.AssociationModel = outcome switch
        {
            DeviceProbing.C =>
                DeviceProtocol4.IsBatteryReport(session.IdentityReport) ||
                (identity.IsPassiveVerified && identity.CanonicalModelKey == StringTable.CDk())
                    ? CommandCode.Active
                    : CommandCode.Idle,
            DeviceProbing.a => CommandCode.Paused,
            DeviceProbing.c => CommandCode.Resumed,
            DeviceProbing.D => CommandCode.Stopped,
            DeviceProbing.d => CommandCode.Halted,
            DeviceProbing.E => CommandCode.Faulted,
            DeviceProbing.e => CommandCode.Recovering,
            _ => null
        };

        // If the context confirms the Active model key, outcome C is upgraded to Active even when
        // the report check above gave Idle.
        if (outcome == DeviceProbing.C &&
            _context is not null &&
            _context.TryResolveDevice(
                BatteryPlugin2.PluginInfo.Id,
                identity.PhysicalKey,
                StringTable.PZ(),
                out _,
                out var confirmedModelKey) &&
            confirmedModelKey.Equals(StringTable.tN(), StringComparison.OrdinalIgnoreCase))
        {
            identity.AssociationModel = CommandCode.Active;
        }

        // A changed session version means the cached identity is stale, so the readers, the locked
        // path and verification are all dropped and the attempt count is reset. The initial
        // IdentityVersion of -1 makes the first probe take this branch unless the session version
        // is itself -1.
        var generation = session.Version;
        if (identity.IdentityVersion != generation ||
            outcome == DeviceProbing.B)
        {
            identity.StopPassiveMonitoring();
            identity.ClearPassiveLock();
            identity.StopVerification(true);
            identity.IdentityVersion = generation;
        }

        if (outcome == DeviceProbing.B)
        {
            // Outcome B also clears the verified and reported flags. StartPassiveMonitoring
            // refuses to run while the session identity is B, and RemoveMissing no longer counts
            // this entry as reported.
            identity.IsPassiveVerified = false;
            identity.UiReported = false;
        }

        // A verified entry whose probe gives A is published as a flagged update with the fixed
        // status string, not as a new level.
        if (outcome == DeviceProbing.A && identity.IsPassiveVerified && _context is not null)
        {
            BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                _context,
                identity.DisplayName,
                identity.DeviceId,
                DeviceSource.Incott,
                StringTable.Qz());
        }
    }

    /// <summary>
    /// Recomputes the readable paths, ordered by score, then product ID, then path. If the locked
    /// path vanished, the lock, the readers and verification are all stopped. If the list merely
    /// changed while unlocked, running readers are stopped so that StartPassiveMonitoring can
    /// restart them on the new list.
    /// </summary>
    private void UpdatePassiveCandidates(DeviceEntry identity, IReadOnlyList<HidDevice> devices)
    {
        // Paths whose input reports are shorter than MinimumReportLength are dropped. Blank paths
        // and case-insensitive duplicates are removed after ordering, and Distinct keeps the
        // first, best-scored occurrence.
        var passiveCandidatePaths = devices
            .Where(device => device.GetMaxInputReportLength() >= MinimumReportLength)
            .OrderByDescending(ScoreDevice)
            .ThenBy(device => device.ProductID)
            .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
            .Select(device => device.DevicePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var changed = identity.SetPassiveCandidatePaths(passiveCandidatePaths);
        if (identity.HasPassiveLockedPath &&
            !passiveCandidatePaths.Contains(identity.PassiveLockedPath, StringComparer.OrdinalIgnoreCase))
        {
            Logger.Info(
                $"{StringTable.CDL()}{identity.DeviceId}{StringTable.bVQ()}{identity.PhysicalKey}{StringTable.Cbk()}{identity.PassiveLockedPath}",
                StringTable.CDl(),
                StringTable.CDM(),
                249);
            identity.ClearPassiveLock();
            identity.StopPassiveMonitoring();
            // StopVerification(true) also resets the attempt count, so the next cycle uses the
            // first delay again. The log line appears only if an attempt was pending.
            if (identity.StopVerification(true))
            {
                Logger.Info(
                    StringTable.CDm() + identity.DeviceId + StringTable.bVQ() + identity.PhysicalKey,
                    StringTable.CDl(),
                    StringTable.CDM(),
                    254);
            }
        }
        else if (!identity.HasPassiveLockedPath && changed && identity.IsPassiveMonitoring)
        {
            // A changed list with readers running and no lock means those readers may be on
            // outdated paths, so they are stopped.
            Logger.Info(
                StringTable.CDN() + identity.DeviceId + StringTable.bVQ() + identity.PhysicalKey,
                StringTable.CDl(),
                StringTable.CDM(),
                259);
            identity.StopPassiveMonitoring();
        }

        // Any list change also cancels a pending attempt and resets the count. On the locked-path
        // branch this second call finds nothing to stop and returns false.
        if (changed && identity.StopVerification(true))
        {
            Logger.Info(
                StringTable.CDn() + identity.DeviceId + StringTable.bVQ() + identity.PhysicalKey,
                StringTable.CDl(),
                StringTable.CDM(),
                265);
        }
    }

    /// <summary>
    /// Starts one monitoring run: a reader task per candidate path, plus a delayed verification
    /// fallback for unverified entries. Each task takes a reference and releases it on exit. When
    /// the count reaches zero, the run's cancellation source is detached, so a later scan can start
    /// a new run.
    /// </summary>
    private void StartPassiveMonitoring(DeviceEntry identity)
    {
        // Does nothing after Dispose, while a run is live, or when the session identity is outcome
        // B.
        if (Volatile.Read(ref _disposed) != 0 ||
            identity.IsPassiveMonitoring ||
            identity.IdentityHandle.Session.Identity == DeviceProbing.B)
        {
            return;
        }

        var passiveCandidatePaths = identity.PassiveCandidatePaths;
        if (passiveCandidatePaths.Length == 0)
        {
            return;
        }

        PauseGate.ThrowIfDisallowed();
        // Returns false if another caller started a run between the check above and here; the
        // entry's lock lets only one start succeed.
        if (!identity.StartPassiveMonitoring(out var monitorToken, out var monitorGeneration))
        {
            return;
        }

        // Starting readers cancels a pending attempt without resetting the count, so the next
        // verification after this run uses the retry delay.
        if (identity.StopVerification(false))
        {
            Logger.Info(
                StringTable.CDO() + identity.DeviceId + StringTable.bVQ() + identity.PhysicalKey,
                StringTable.bmP(),
                StringTable.CDM(),
                292);
        }

        Logger.Info(
            $"{StringTable.CDo()}{identity.DeviceId}{StringTable.bVQ()}{identity.PhysicalKey}{StringTable.BdB()}{identity.IsPassiveVerified}{StringTable.bue()}{passiveCandidatePaths.Length}",
            StringTable.bmP(),
            StringTable.CDM(),
            295);

        // The fallback holds a reference too, so the run is not released while it waits, even if
        // every reader exits early.
        if (!identity.IsPassiveVerified && identity.AcquirePassiveReference(monitorGeneration))
        {
            // CancellationToken.None lets the task start even if the run was cancelled meanwhile;
            // the task checks monitorToken itself.
            Task.Run(
                () => StartVerificationAfterDelayAsync(identity, monitorGeneration, monitorToken),
                CancellationToken.None);
        }

        foreach (var passivePath in passiveCandidatePaths)
        {
            // A failed acquire means the run ended in the meantime, and the remaining paths fail
            // the same check.
            if (identity.AcquirePassiveReference(monitorGeneration))
            {
                Task.Run(
                    () => ReadPassiveHid(identity, passivePath, monitorGeneration, monitorToken),
                    CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// If no sample verifies the entry within PassiveStartDelay, this stops the current run and
    /// hands over to StartVerification, which later restarts monitoring. The finally releases the
    /// reference taken in StartPassiveMonitoring on every path, including cancellation.
    /// </summary>
    private async Task StartVerificationAfterDelayAsync(DeviceEntry identity, int monitorGeneration, CancellationToken monitorToken)
    {
        try
        {
            try
            {
                // Cancelling the run throws OperationCanceledException here, which the inner catch
                // swallows.
                await Task.Delay(PassiveStartDelay, monitorToken).ConfigureAwait(false);
                if (monitorToken.IsCancellationRequested || identity.IsPassiveVerified)
                {
                    return;
                }

                Logger.Info(
                    StringTable.CachedString13658() + identity.DeviceId + StringTable.bVQ() + identity.PhysicalKey,
                    StringTable.bmP(),
                    StringTable.CDM(),
                    310);
                // Cancels this run's readers before verification begins; RunVerificationAsync
                // later starts a new run.
                identity.StopPassiveMonitoring();
                StartVerification(identity);
            }
            catch (OperationCanceledException ex) when (!(ex is PauseBlockedException))
            {
            }
        }
        finally
        {
            identity.ReleasePassiveReference(monitorGeneration);
        }
    }

    /// <summary>
    /// Schedules one verification attempt. The entry hands out a new token, generation and attempt
    /// number, and the delay is 30 s for attempt 1 and 60 s after that. The pause policy and its
    /// version are captured now so that RunVerificationAsync can detect a pause during the wait.
    /// </summary>
    private void StartVerification(DeviceEntry identity)
    {
        if (Volatile.Read(ref _disposed) != 0 || identity.IsPassiveVerified)
        {
            return;
        }

        if (!identity.StartVerification(
                FirstVerificationDelay,
                RetryVerificationDelay,
                out var verificationToken,
                out var verificationGeneration,
                out var delay,
                out var attemptNumber))
        {
            return;
        }

        Logger.Info(
            $"{StringTable.CDP()}{identity.DeviceId}{StringTable.bVQ()}{identity.PhysicalKey}{StringTable.alW()}{attemptNumber}{StringTable.bIm()}{(int)delay.TotalMilliseconds}",
            StringTable.CbP(),
            StringTable.CDM(),
            357);
        // The policy object itself is captured, so the later comparison reads that same object's
        // PauseVersion.
        var policy = PauseGate.Policy;
        var pauseVersion = policy?.PauseVersion;
        Task.Run(
            () => RunVerificationAsync(identity, verificationGeneration, attemptNumber, delay, policy, pauseVersion, verificationToken),
            CancellationToken.None);
    }

    /// <summary>
    /// Waits out the attempt delay. If the pause version has not moved and this attempt is still
    /// current, it ends the attempt and restarts passive monitoring with a new run of readers.
    /// </summary>
    private async Task RunVerificationAsync(
        DeviceEntry identity,
        int verificationGeneration,
        int attemptNumber,
        TimeSpan delay,
        IdleMonitor? policy,
        long? pauseVersion,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            // With a null policy, pauseVersion is null too, so pauseChanged is false. Otherwise a
            // bumped PauseVersion ends the attempt without restarting monitoring.
            var pauseChanged = policy == null
                ? pauseVersion.HasValue
                : policy.PauseVersion != pauseVersion;
            if (pauseChanged)
            {
                identity.EndVerification(verificationGeneration);
                return;
            }

            if (cancellationToken.IsCancellationRequested ||
                Volatile.Read(ref _disposed) != 0 ||
                identity.IsPassiveVerified)
            {
                return;
            }

            // EndVerification fails if StopVerification or a newer attempt has taken over; a stale
            // task must not restart monitoring.
            if (!identity.EndVerification(verificationGeneration))
            {
                return;
            }

            Logger.Info(
                $"{StringTable.CachedString13659()}{identity.DeviceId}{StringTable.bVQ()}{identity.PhysicalKey}{StringTable.alW()}{attemptNumber}",
                StringTable.CbP(),
                StringTable.CDM(),
                383);
            StartPassiveMonitoring(identity);
        }
        catch (PauseBlockedException)
        {
            // StartPassiveMonitoring may throw PauseBlockedException through PauseGate. Ending the
            // attempt here is a no-op if it was already ended above.
            identity.EndVerification(verificationGeneration);
        }
        catch (OperationCanceledException ex) when (!(ex is PauseBlockedException))
        {
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warn(
                $"{StringTable.CachedString13660()}{identity.DeviceId}{StringTable.bVQ()}{identity.PhysicalKey}{StringTable.afs()}{ex.GetType().Name}{StringTable.Pz()}{ex.Message}",
                StringTable.CbP(),
                StringTable.CDM(),
                396);
        }
    }

    /// <summary>
    /// Reader loop for one path in one monitoring run. It holds a DeviceMatching lease on the
    /// session, reads input reports with a 200 ms timeout, and turns each frame that parses into a
    /// verified sample. Timeouts, empty reads and unparsable frames feed ReportStaleIfSilent. A
    /// read error invalidates the session when the path is locked or when every candidate path has
    /// failed in this run.
    /// </summary>
    private void ReadPassiveHid(DeviceEntry identity, string passivePath, int monitorGeneration, CancellationToken cancellationToken)
    {
        try
        {
            PauseGate.WaitWhilePaused(cancellationToken);
            // A null lease makes the reader exit; the finally still releases its reference.
            using var lease = identity.IdentityHandle.Session
                .AcquireLeaseAsync(LeaseOwner.DeviceMatching, cancellationToken)
                .GetAwaiter()
                .GetResult();
            if (lease == null)
            {
                return;
            }

            // Cancelling either the monitoring run or the lease stops the loop.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lease.Token);
            cancellationToken = linkedCts.Token;
            if (string.IsNullOrWhiteSpace(passivePath))
            {
                return;
            }

            // Once another path is locked, readers on other paths exit, leaving only the locked
            // path's reader.
            if (identity.HasPassiveLockedPath && !identity.IsLockedPath(passivePath))
            {
                return;
            }

            // The path is looked up again because the device list may have changed since the
            // candidates were built. The device must still pass the vendor and product filter and
            // the minimum report length.
            var monitorDevice = FindDevice(passivePath);
            if (monitorDevice is null ||
                !IsIncottDevice(monitorDevice) ||
                monitorDevice.GetMaxInputReportLength() < MinimumReportLength)
            {
                return;
            }

            try
            {
                PauseGate.WaitWhilePaused(cancellationToken);
                var isExtended = HidDeviceProbe.SupportsHidReports(monitorDevice);
                using var monitorStream = monitorDevice.Open();
                // With a 200 ms timeout, even a silent device lets the loop recheck cancellation,
                // the lock and staleness at least every 200 ms.
                monitorStream.ReadTimeout = 200;

                // The buffer is at least MinimumReportLength bytes: 7 for a device reporting a
                // 5-byte maximum, 65 for one reporting 65.
                var reportBuffer = new byte[Math.Max(monitorDevice.GetMaxInputReportLength(), MinimumReportLength)];
                var productId = (ushort)monitorDevice.ProductID;
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (identity.HasPassiveLockedPath && !identity.IsLockedPath(passivePath))
                    {
                        return;
                    }

                    int bytesRead;
                    try
                    {
                        bytesRead = monitorStream.Read(reportBuffer, 0, reportBuffer.Length);
                    }
                    catch (TimeoutException)
                    {
                        // A timeout counts as silence, so the stale check runs, but only while
                        // this reader's run is still current.
                        lease.TryRead(_ =>
                        {
                            if (identity.IsCurrentPassiveGeneration(monitorGeneration))
                            {
                                ReportStaleIfSilent(identity);
                            }
                        });
                        continue;
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                        lease.TryRead(_ =>
                        {
                            // The session is invalidated only when the error is on the locked
                            // path, or when MarkPathSeen shows that every candidate has now
                            // failed. With three unlocked candidates, the first two failures do
                            // nothing and the third invalidates.
                            if (!cancellationToken.IsCancellationRequested &&
                                identity.IsCurrentPassiveGeneration(monitorGeneration) &&
                                (identity.IsLockedPath(passivePath) || identity.MarkPathSeen(passivePath)))
                            {
                                identity.IdentityHandle.Session.Invalidate();
                            }
                        });
                        return;
                    }

                    // A zero-length read is handled like a timeout.
                    if (bytesRead <= 0)
                    {
                        lease.TryRead(_ =>
                        {
                            if (identity.IsCurrentPassiveGeneration(monitorGeneration))
                            {
                                ReportStaleIfSilent(identity);
                            }
                        });
                        continue;
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // Recomputed for every frame, because the context's confirmed model key can
                    // change while the reader runs.
                    var confirmedAsActive =
                        _context != null &&
                        _context.TryResolveDevice(
                            BatteryPlugin2.PluginInfo.Id,
                            identity.PhysicalKey,
                            StringTable.PZ(),
                            out _,
                            out var confirmedModelKey) &&
                        string.Equals(confirmedModelKey, StringTable.tN(), StringComparison.OrdinalIgnoreCase);
                    // Active is forced when the entry was verified as Active, the context confirms
                    // the Active key, or the session identity report is a battery report;
                    // otherwise null is passed.
                    CommandCode? associationModel =
                        (identity.IsPassiveVerified && identity.CanonicalModelKey == StringTable.CDk()) ||
                        confirmedAsActive ||
                        DeviceProtocol4.IsBatteryReport(identity.IdentityHandle.Session.IdentityReport)
                            ? CommandCode.Active
                            : null;

                    // This first parse runs outside any lock. It only filters frames and yields
                    // diagnostics and log fields.
                    if (!DeviceProtocol4.TryParseFrame(
                            reportBuffer,
                            bytesRead,
                            productId,
                            out var sample,
                            out var offset,
                            out var diagnostics,
                            identity.IdentityHandle.Session.Identity,
                            isExtended,
                            associationModel))
                    {
                        if (!string.IsNullOrEmpty(diagnostics))
                        {
                            Logger.Debug(
                                $"{StringTable.CDp()}{identity.DeviceId}{StringTable.bVQ()}{identity.PhysicalKey}{StringTable.Wt()}{passivePath}{StringTable.aFQ()}{diagnostics}",
                                StringTable.CDQ(),
                                StringTable.CDM(),
                                487);
                        }

                        lease.TryRead(_ =>
                        {
                            if (identity.IsCurrentPassiveGeneration(monitorGeneration))
                            {
                                ReportStaleIfSilent(identity);
                            }
                        });
                        continue;
                    }

                    // The frame is applied under _syncRoot and, through RunIfPassiveCurrent with
                    // holdLock true, under the entry's lock. As a result, generation checks and
                    // state updates cannot interleave with the Stop calls.
                    lease.TryRead(sessionIdentity =>
                    {
                        lock (_syncRoot)
                        {
                            identity.RunIfPassiveCurrent(monitorGeneration, true, () =>
                            {
                                // The frame is dropped if the entry is absent, has been removed,
                                // or has been replaced by a new entry for the same key.
                                if (cancellationToken.IsCancellationRequested ||
                                    !identity.IsPresent ||
                                    !_identities.TryGetValue(identity.PhysicalKey, out var currentIdentity) ||
                                    !ReferenceEquals(currentIdentity, identity))
                                {
                                    return;
                                }

                                // Parsed again with the sessionIdentity that TryRead passes in,
                                // instead of the value read before the locks were taken.
                                if (!DeviceProtocol4.TryParseFrame(
                                        reportBuffer,
                                        bytesRead,
                                        productId,
                                        out var parsedSample,
                                        out _,
                                        out _,
                                        sessionIdentity,
                                        isExtended,
                                        associationModel))
                                {
                                    return;
                                }

                                // The first path to yield a good frame takes the lock. Frames from
                                // any other path then fail the check below and are dropped.
                                if (!identity.HasPassiveLockedPath)
                                {
                                    identity.TryLockPassivePath(passivePath);
                                }

                                if (!identity.IsLockedPath(passivePath))
                                {
                                    return;
                                }

                                // Order matters. AdoptConfirmedIdentity may set DeviceId and
                                // AdoptedIdentity before ApplyVerifiedSample decides whether to
                                // rebuild the ID. Once ApplyVerifiedSample sets IsPassiveVerified,
                                // adoption is never tried again.
                                AdoptConfirmedIdentity(identity, parsedSample);
                                ApplyVerifiedSample(identity, parsedSample);
                                identity.AssociationModel = parsedSample.Model;
                                identity.UiReported = true;
                                // Verification is no longer needed. The count is reset so that a
                                // later loss of the device starts from the first delay.
                                identity.StopVerification(true);
                                // Logs the sample fields, the frame offset, the byte after that
                                // offset, and the whole frame as hex.
                                Logger.Info(
                                    $"{StringTable.CVK()}{identity.DeviceId}{StringTable.Kp()}{sample.Model}{StringTable.aWE()}{sample.ProductId.ToString(StringTable.hW())}{StringTable.aFA()}{offset}{StringTable.afq()}{sample.Percent}{StringTable.aGD()}{sample.IsCharging}{StringTable.Wt()}{passivePath}{StringTable.aGa()}{bytesRead}{StringTable.awE()}{reportBuffer[offset + 1].ToString(StringTable.aBN())}{StringTable.aFs()}{FormatBytes(reportBuffer.Take(bytesRead))}",
                                    StringTable.CDQ(),
                                    StringTable.CDM(),
                                    506);
                                // Runs last, so ReportBattery sees the DeviceId, display name and
                                // model key that were just set.
                                RecordSample(identity, parsedSample);
                            });
                        }
                    });
                }
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // Failures outside the inner read, such as Open throwing, follow the same
                // invalidation rule as read errors.
                lease.TryRead(_ =>
                {
                    if (!cancellationToken.IsCancellationRequested &&
                        identity.IsCurrentPassiveGeneration(monitorGeneration) &&
                        (identity.IsLockedPath(passivePath) || identity.MarkPathSeen(passivePath)))
                    {
                        identity.IdentityHandle.Session.Invalidate();
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Always releases this reader's reference; ReleasePassiveReference ignores a stale
            // generation.
            identity.ReleasePassiveReference(monitorGeneration);
        }
    }

    /// <summary>
    /// Stamps the entry, re-runs association over present entries, and reports the sample.
    /// Reporting is skipped when another present entry with the same DeviceId and the secondary
    /// product ID has a sample under three minutes old. So when two entries share one DeviceId, the
    /// secondary's fresh samples win and the other entry's are held back.
    /// </summary>
    private void RecordSample(DeviceEntry identity, BatteryStatus3 sample)
    {
        // MarkReported clears the stale latch, so ReportStaleIfSilent can flag again after the
        // next three-minute silence.
        identity.MarkReported(DateTimeOffset.UtcNow);
        identity.LatestSample = sample;
        identity.LatestSampleUtc = DateTimeOffset.UtcNow;
        var context = _context;
        if (context == null)
        {
            return;
        }

        // Association runs again on every sample, because ApplyVerifiedSample may have changed
        // ProductId and AssociationModel, which decide pairing.
        SynchronizeAssociations(
            context,
            _identities
                .Where(item => item.Value.IsPresent)
                .Select(item => item.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase));
        var recentIdentity = _identities.Values.FirstOrDefault(other =>
            other.IsPresent &&
            other.DeviceId == identity.DeviceId &&
            other.ProductId == SecondaryProductId &&
            other.LatestSample.HasValue &&
            DateTimeOffset.UtcNow - other.LatestSampleUtc < RecentSampleWindow);
        if (recentIdentity != null && !ReferenceEquals(recentIdentity, identity))
        {
            return;
        }

        ReportBattery(context, identity, sample);
        var roundId = identity.LatestRoundId;
        // A round ID of 0 or below, including the default before any ReportValueAsync, sends no
        // round notification.
        if (roundId > 0)
        {
            context.NotifyBatteryLevel(identity.DeviceId, roundId);
        }
    }

    /// <summary>
    /// Publishes one flagged update per silence when the entry is verified, has reported to the UI,
    /// and its last sample is at least three minutes old. Another present entry with the same
    /// DeviceId and a recent sample suppresses this. With the last sample at t=0, a timeout at t=2
    /// min does nothing and the first at t=3 min flags; later ones wait for a new sample.
    /// </summary>
    private void ReportStaleIfSilent(DeviceEntry identity)
    {
        var context = _context;
        if (context == null)
        {
            return;
        }

        if (_identities.Values.Any(other =>
                !ReferenceEquals(other, identity) &&
                other.IsPresent &&
                other.DeviceId == identity.DeviceId &&
                other.LatestSample.HasValue &&
                DateTimeOffset.UtcNow - other.LatestSampleUtc < RecentSampleWindow))
        {
            return;
        }

        if (!identity.TryConsumeReport(RecentSampleWindow, DateTimeOffset.UtcNow, out var elapsed))
        {
            return;
        }

        Logger.Info(
            $"{StringTable.CDq()}{elapsed.TotalSeconds.ToString(StringTable.CbS())}{StringTable.Cbs()}{identity.DeviceId}{StringTable.bVQ()}{identity.PhysicalKey}",
            StringTable.CDR(),
            StringTable.CDM(),
            577);
        BatteryStatusPublisher.PublishBatteryUpdateFlagged(
            context,
            identity.DisplayName,
            identity.DeviceId,
            DeviceSource.Incott,
            StringTable.Qz());
        var roundId = identity.LatestRoundId;
        if (roundId > 0)
        {
            context.NotifyBatteryLevel(identity.DeviceId, roundId);
        }
    }

    /// <summary>
    /// Sends the registry data first and the level second. IsCharging selects one of two status
    /// strings and is also passed as its own flag.
    /// </summary>
    private static void ReportBattery(IBatteryProviderContext context, DeviceEntry identity, BatteryStatus3 sample)
    {
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = BatteryPlugin2.PluginInfo.Id,
            Source = DeviceSource.Incott,
            PhysicalKey = identity.PhysicalKey,
            VendorId = IncottVendorId,
            ProductId = identity.ProductId,
            RoleKey = StringTable.PZ(),
            ModelKey = identity.CanonicalModelKey,
            DisplayName = identity.DisplayName,
            ConfirmedDeviceId = identity.DeviceId,
            AssociationMembers = identity.AssociationMembers
        });
        context.UpsertDevice(
            identity.DisplayName,
            identity.DeviceId,
            sample.Percent,
            sample.IsCharging ? StringTable.qA() : StringTable.Qz(),
            DeviceSource.Incott,
            false,
            false,
            false,
            sample.IsCharging,
            false,
            null);
    }

    /// <summary>
    /// Promotes the entry to verified under the sample's model. CanonicalPid is always set to the
    /// primary product ID, while ProductId and LastSeenPid take the sample's own product ID.
    /// </summary>
    private void ApplyVerifiedSample(DeviceEntry identity, BatteryStatus3 sample)
    {
        identity.LastSeenPid = sample.ProductId;
        identity.CanonicalPid = PrimaryProductId;
        identity.CanonicalModelKey = GetModelKey(sample.Model);
        // An adoption made under a different model key is dropped, and the entry must report to
        // the UI again.
        if (identity.AdoptedIdentity &&
            !string.Equals(identity.AdoptedModelKey, identity.CanonicalModelKey, StringComparison.OrdinalIgnoreCase))
        {
            identity.AdoptedIdentity = false;
            identity.UiReported = false;
        }

        // The DeviceId is rebuilt from the model and key only for a non-adopted entry with fewer
        // than two members; paired members keep the ID that SynchronizeAssociations chose.
        if (!identity.AdoptedIdentity && identity.AssociationMembers.Length < 2)
        {
            identity.DeviceId = DeviceProtocol4.GetModelLookupKey(sample.Model, identity.PhysicalKey);
        }

        identity.IsPassiveVerified = true;
        identity.ProductId = sample.ProductId;
        identity.PassiveDisplayName = DeviceProtocol4.GetModelName(sample.Model);
        identity.DisplayName = identity.PassiveDisplayName;
    }

    /// <summary>
    /// Before the first verified sample, takes the context's confirmed DeviceId for this key,
    /// provided the context's model key matches the sample's model name.
    /// </summary>
    private void AdoptConfirmedIdentity(DeviceEntry identity, BatteryStatus3 sample)
    {
        if (identity.IsVerified || identity.AdoptedIdentity || _context == null)
        {
            return;
        }

        if (!_context.TryResolveDevice(
                BatteryPlugin2.PluginInfo.Id,
                identity.PhysicalKey,
                StringTable.PZ(),
                out var confirmedDeviceId,
                out var confirmedModelKey) ||
            string.IsNullOrWhiteSpace(confirmedDeviceId) ||
            !string.Equals(confirmedModelKey, DeviceProtocol4.GetModelName(sample.Model), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Two fixed IDs count as shared and are adopted only when this is the only entry. Any ID
        // already held by another entry is refused.
        var isSharedDeviceId = confirmedDeviceId == StringTable.CDr() || confirmedDeviceId == StringTable.CDS();
        if (isSharedDeviceId && _identities.Count != 1 ||
            _identities.Any(item => item.Key != identity.PhysicalKey && item.Value.DeviceId == confirmedDeviceId))
        {
            return;
        }

        identity.DeviceId = confirmedDeviceId;
        identity.AdoptedIdentity = true;
        identity.AdoptedModelKey = GetModelKey(sample.Model);
    }

    /// <summary>
    /// Maps each CommandCode value to its model key string. ResolveIdentity, ReadPassiveHid and
    /// AdoptConfirmedIdentity compare CanonicalModelKey and AdoptedModelKey against these strings.
    /// Values outside the listed eight throw.
    /// </summary>
    private static string GetModelKey(CommandCode model)
    {
        return model switch
        {
            CommandCode.Idle => StringTable.CDs(),
            CommandCode.Active => StringTable.CDk(),
            CommandCode.Paused => StringTable.akn(),
            CommandCode.Resumed => StringTable.CDT(),
            CommandCode.Stopped => StringTable.CDt(),
            CommandCode.Halted => StringTable.CDU(),
            CommandCode.Faulted => StringTable.CDu(),
            CommandCode.Recovering => StringTable.CDV(),
            _ => throw new ArgumentOutOfRangeException(StringTable.uX())
        };
    }

    /// <summary>
    /// Drops each entry whose key is not in presentKeys, stopping its tasks and disposing its
    /// session handle. Enumerating a ConcurrentDictionary while removing from it is allowed. The
    /// host device is removed only if the entry had reported or verified and no remaining entry
    /// uses its DeviceId.
    /// </summary>
    private void RemoveMissing(IReadOnlySet<string> presentKeys)
    {
        foreach (var item in _identities)
        {
            if (!presentKeys.Contains(item.Key) && _identities.TryRemove(item.Key, out var removedIdentity))
            {
                removedIdentity.StopPassiveMonitoring();
                removedIdentity.StopVerification(false);
                removedIdentity.IdentityHandle.Dispose();
                Logger.Info(
                    StringTable.CDv() + removedIdentity.DisplayName + StringTable.HK() + removedIdentity.DeviceId,
                    StringTable.axi(),
                    StringTable.CDM(),
                    708);
                if ((removedIdentity.UiReported || removedIdentity.IsVerified) &&
                    !HasOtherEntryWithDeviceId(removedIdentity.DeviceId, item.Key))
                {
                    _context?.RemoveDevice(removedIdentity.DeviceId);
                }
            }
        }
    }

    /// <summary>
    /// Key and DeviceId comparisons here ignore case.
    /// </summary>
    private bool HasOtherEntryWithDeviceId(string deviceId, string excludeKey)
    {
        return _identities.Any(item =>
            !string.Equals(item.Key, excludeKey, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(item.Value.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Enumerates local HID devices, keeps the USB interfaces that pass the vendor and product
    /// filter, and groups them by resolved physical key. Each group is sorted best first by
    /// ScoreDevice, then product ID, then path, so group[0] is the interface whose IDs
    /// StartScanAsync registers.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> GetCandidateGroups(IReadOnlyDictionary<string, Guid> deviceGuids)
    {
        return DeviceList.Local.GetHidDevices()
            .Where(IsIncottDevice)
            .Where(DeviceScanner.IsUsbDevice)
            .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, deviceGuids), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderByDescending(ScoreDevice)
                    .ThenBy(device => device.ProductID)
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsIncottDevice(HidDevice device)
    {
        // Both the vendor constant and DeviceProtocol4.IsKnownProductId must match.
        return device.VendorID == IncottVendorId && DeviceProtocol4.IsKnownProductId(device.ProductID);
    }

    /// <summary>
    /// Enumeration errors yield null, which ReadPassiveHid treats as a missing device, so the
    /// reader exits.
    /// </summary>
    private static HidDevice? FindDevice(string devicePath)
    {
        try
        {
            return DeviceList.Local.GetHidDevices().FirstOrDefault(device =>
                string.Equals(device.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ranks interfaces: +200 for a usable input report, +100 for a known product ID, +12 or −40
    /// for a non-generic or generic product name, +20 for a name containing either token, −30 for a
    /// generic path, and −20 for a path containing a token. For example, a usable, known interface
    /// with a non-generic name containing a token scores 200 + 100 + 12 + 20 = 332.
    /// </summary>
    private static int ScoreDevice(HidDevice device)
    {
        var score = 0;
        var inputLength = device.GetMaxInputReportLength();
        // A null path becomes empty, so the IndexOf checks below cannot throw.
        var devicePath = device.DevicePath ?? string.Empty;
        var productName = GetProductName(device);
        if (inputLength >= MinimumReportLength)
        {
            score += 200;
        }

        if (DeviceProtocol4.IsKnownProductId(device.ProductID))
        {
            score += 100;
        }

        if (!string.IsNullOrWhiteSpace(productName))
        {
            if (!HasGenericMarker(productName))
            {
                score += 12;
            }
            else
            {
                score -= 40;
            }

            if (productName.IndexOf(StringTable.tl(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                productName.IndexOf(StringTable.CDX(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 20;
            }
        }

        if (HasGenericMarker(devicePath))
        {
            score -= 30;
        }

        if (devicePath.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 20;
        }

        return score;
    }

    /// <summary>
    /// A verified model name wins. Otherwise the first non-generic product name in the given order
    /// is used, and the default name when none qualifies.
    /// </summary>
    private static string BuildDisplayName(IEnumerable<HidDevice> devices, DeviceEntry identity)
    {
        if (!string.IsNullOrWhiteSpace(identity.PassiveDisplayName))
        {
            return identity.PassiveDisplayName;
        }

        foreach (var device in devices)
        {
            var productName = GetProductName(device);
            if (!string.IsNullOrWhiteSpace(productName) && !HasGenericMarker(productName))
            {
                return productName;
            }
        }

        return StringTable.tm();
    }

    /// <summary>
    /// Returns empty when the name is blank, equals a fixed placeholder, or reading it throws, so
    /// callers only need to test for whitespace.
    /// </summary>
    private static string GetProductName(HidDevice device)
    {
        try
        {
            var productName = device.GetProductName();
            if (!string.IsNullOrWhiteSpace(productName) &&
                !string.Equals(productName, StringTable.Oy(), StringComparison.OrdinalIgnoreCase))
            {
                return productName;
            }
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Case-insensitive check for either of two fixed marker substrings. It is used to penalize
    /// generic names and paths and to skip generic names.
    /// </summary>
    private static bool HasGenericMarker(string text)
    {
        return text.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0 ||
            text.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Formats bytes as space-separated hex pairs, so {0x01, 0xAB} becomes "01 AB".
    /// </summary>
    private static string FormatBytes(IEnumerable<byte> bytes)
    {
        return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
    }

    /// <summary>
    /// Per-key state. Plain properties are written by scan and reader threads without the entry's
    /// lock. Cancellation sources, generations, reference counts, candidate and locked paths, and
    /// report timing are guarded by _sync. Generations rise on each start or stop, so any task
    /// holding an old number becomes a no-op.
    /// </summary>
    private sealed class DeviceEntry
    {
        private readonly object _sync = new();
        /// <summary>
        /// Paths whose reader failed in the current monitoring run; cleared when a new run starts.
        /// </summary>
        private readonly HashSet<string> _seenPaths = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Acquired on first access, so an entry costs nothing until it is probed, read or
        /// disposed.
        /// </summary>
        private readonly Lazy<SessionRegistry.SessionHandle> _identityHandle;
        private CancellationTokenSource? _passiveCts;
        private CancellationTokenSource? _verificationCts;
        /// <summary>
        /// Bumped by StartPassiveMonitoring and StopPassiveMonitoring; a task's number matches only
        /// while its run is live.
        /// </summary>
        private int _passiveGeneration;
        private int _verificationGeneration;
        /// <summary>
        /// Number of live tasks holding the current run; reset to 0 on every start and stop.
        /// </summary>
        private int _passiveReferences;
        /// <summary>
        /// An attempt number of 1 selects the first verification delay, and any higher number
        /// selects the retry delay; StopVerification(true) resets the counter.
        /// </summary>
        private int _verificationAttempts;
        private string[] _passiveCandidatePaths = Array.Empty<string>();
        private string? _passiveLockedPath;
        /// <summary>
        /// Time of the last recorded sample. It is null until the first one, which blocks both
        /// TryBeginProbe and TryConsumeReport.
        /// </summary>
        private DateTimeOffset? _lastReportedUtc;
        /// <summary>
        /// Latch that makes a silence flag only once; MarkReported clears it.
        /// </summary>
        private bool _reportConsumed;
        /// <summary>
        /// Defaults to DateTimeOffset.MinValue, so the first forced probe is limited only by the
        /// age of the last report.
        /// </summary>
        private DateTimeOffset _lastProbeUtc;

        public DeviceEntry(string physicalKey, string deviceId)
        {
            PhysicalKey = physicalKey;
            DeviceId = deviceId;
            _identityHandle = new Lazy<SessionRegistry.SessionHandle>(() => SessionRegistry.Acquire(physicalKey));
        }

        public SessionRegistry.SessionHandle IdentityHandle => _identityHandle.Value;

        public long IdentityVersion { get; set; } = -1L;

        public string PhysicalKey { get; }

        public bool IsPresent { get; set; } = true;

        public CommandCode? AssociationModel { get; set; }

        public string[] AssociationMembers { get; set; } = Array.Empty<string>();

        public BatteryStatus3? LatestSample { get; set; }

        public DateTimeOffset LatestSampleUtc { get; set; }

        public string DeviceId { get; set; }

        public string DisplayName { get; set; } = StringTable.tm();

        public string PassiveDisplayName { get; set; } = string.Empty;

        public string PreferredDevicePath { get; set; } = string.Empty;

        public ushort ProductId { get; set; }

        public ushort LastSeenPid { get; set; }

        public ushort CanonicalPid { get; set; }

        public string CanonicalModelKey { get; set; } = string.Empty;

        public bool IsPassiveVerified { get; set; }

        /// <summary>
        /// Alias of IsPassiveVerified.
        /// </summary>
        public bool IsVerified => IsPassiveVerified;

        public bool UiReported { get; set; }

        public bool AdoptedIdentity { get; set; }

        public string? AdoptedModelKey { get; set; }

        public int LatestRoundId { get; set; }

        public string[] PassiveCandidatePaths
        {
            get
            {
                lock (_sync)
                {
                    // Returns a copy, so callers can iterate while SetPassiveCandidatePaths swaps
                    // the array.
                    return _passiveCandidatePaths.ToArray();
                }
            }
        }

        public string? PassiveLockedPath
        {
            get
            {
                lock (_sync)
                {
                    return _passiveLockedPath;
                }
            }
        }

        public bool HasPassiveLockedPath
        {
            get
            {
                lock (_sync)
                {
                    return !string.IsNullOrWhiteSpace(_passiveLockedPath);
                }
            }
        }

        public bool IsPassiveMonitoring
        {
            get
            {
                lock (_sync)
                {
                    return _passiveCts != null && !_passiveCts.IsCancellationRequested;
                }
            }
        }

        /// <summary>
        /// Returns true only when a sample exists, it is at least two minutes old, and no probe
        /// began in the last two minutes; a true result stamps the probe time.
        /// </summary>
        public bool TryBeginProbe(DateTimeOffset now)
        {
            lock (_sync)
            {
                if (!_lastReportedUtc.HasValue ||
                    now - _lastReportedUtc.Value < TimeSpan.FromMinutes(2d) ||
                    now - _lastProbeUtc < TimeSpan.FromMinutes(2d))
                {
                    return false;
                }

                _lastProbeUtc = now;
                return true;
            }
        }

        public bool IsCurrentPassiveGeneration(int generation)
        {
            lock (_sync)
            {
                return _passiveGeneration == generation &&
                    _passiveCts != null &&
                    !_passiveCts.IsCancellationRequested;
            }
        }

        /// <summary>
        /// With holdLock, the check and the action both run inside _sync, so StopPassiveMonitoring
        /// cannot change the generation mid-action. Without it, a stop can slip in between the
        /// check and the action.
        /// </summary>
        public void RunIfPassiveCurrent(int generation, bool holdLock, Action action)
        {
            if (!holdLock)
            {
                if (IsCurrentPassiveGeneration(generation))
                {
                    action();
                }

                return;
            }

            lock (_sync)
            {
                if (_passiveGeneration == generation &&
                    _passiveCts != null &&
                    !_passiveCts.IsCancellationRequested)
                {
                    action();
                }
            }
        }

        /// <summary>
        /// Returns true once the number of distinct failed paths reaches the candidate count, for
        /// example on the second failure with two candidates. Paths outside the current list also
        /// count.
        /// </summary>
        public bool MarkPathSeen(string path)
        {
            lock (_sync)
            {
                _seenPaths.Add(path);
                return _seenPaths.Count >= _passiveCandidatePaths.Length;
            }
        }

        /// <summary>
        /// Stores the new list and returns whether it differs, comparing in order and ignoring
        /// case; null is treated as empty.
        /// </summary>
        public bool SetPassiveCandidatePaths(string[]? paths)
        {
            paths ??= Array.Empty<string>();
            lock (_sync)
            {
                var changed = !PathsEqual(_passiveCandidatePaths, paths);
                _passiveCandidatePaths = paths;
                return changed;
            }
        }

        /// <summary>
        /// While a run is live, returns false together with its token and generation. Otherwise it
        /// disposes the old source, bumps the generation, and clears the references and failed
        /// paths for the new run.
        /// </summary>
        public bool StartPassiveMonitoring(out CancellationToken cancellationToken, out int generation)
        {
            lock (_sync)
            {
                if (_passiveCts != null && !_passiveCts.IsCancellationRequested)
                {
                    cancellationToken = _passiveCts.Token;
                    generation = _passiveGeneration;
                    return false;
                }

                _passiveCts?.Dispose();
                _passiveCts = new CancellationTokenSource();
                _passiveGeneration++;
                _passiveReferences = 0;
                _seenPaths.Clear();
                cancellationToken = _passiveCts.Token;
                generation = _passiveGeneration;
                return true;
            }
        }

        /// <summary>
        /// Refuses when the entry is verified or an attempt is pending. Otherwise it creates a
        /// source, bumps the generation and the attempt count, and picks the delay: attempt 1 gets
        /// firstDelay and attempt 2 gets retryDelay.
        /// </summary>
        public bool StartVerification(
            TimeSpan firstDelay,
            TimeSpan retryDelay,
            out CancellationToken cancellationToken,
            out int generation,
            out TimeSpan delay,
            out int attemptNumber)
        {
            lock (_sync)
            {
                cancellationToken = CancellationToken.None;
                generation = 0;
                delay = TimeSpan.Zero;
                attemptNumber = 0;
                if (IsPassiveVerified || _verificationCts != null && !_verificationCts.IsCancellationRequested)
                {
                    return false;
                }

                _verificationCts?.Dispose();
                _verificationCts = new CancellationTokenSource();
                _verificationGeneration++;
                _verificationAttempts++;
                cancellationToken = _verificationCts.Token;
                generation = _verificationGeneration;
                attemptNumber = _verificationAttempts;
                delay = attemptNumber == 1 ? firstDelay : retryDelay;
                return true;
            }
        }

        /// <summary>
        /// Ends an attempt without cancelling it, but only if the generation still matches and the
        /// source is live. The source is disposed outside the lock.
        /// </summary>
        public bool EndVerification(int generation)
        {
            CancellationTokenSource? verificationCts;
            lock (_sync)
            {
                if (_verificationGeneration != generation ||
                    _verificationCts == null ||
                    _verificationCts.IsCancellationRequested)
                {
                    return false;
                }

                verificationCts = _verificationCts;
                _verificationCts = null;
            }

            if (verificationCts != null)
            {
                try
                {
                    verificationCts.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
            }

            return true;
        }

        /// <summary>
        /// Rejects stale generations and cancelled runs. Every success must be paired with one
        /// ReleasePassiveReference.
        /// </summary>
        public bool AcquirePassiveReference(int generation)
        {
            lock (_sync)
            {
                if (_passiveCts == null || _passiveCts.IsCancellationRequested || _passiveGeneration != generation)
                {
                    return false;
                }

                _passiveReferences++;
                return true;
            }
        }

        /// <summary>
        /// When the current run's last reference is released, its source is detached and disposed
        /// without being cancelled. IsPassiveMonitoring then reports false, and a later scan can
        /// start a new run.
        /// </summary>
        public void ReleasePassiveReference(int generation)
        {
            CancellationTokenSource? passiveCts = null;
            lock (_sync)
            {
                if (_passiveGeneration != generation)
                {
                    return;
                }

                if (_passiveReferences > 0)
                {
                    _passiveReferences--;
                }

                if (_passiveReferences == 0 && _passiveCts != null && !_passiveCts.IsCancellationRequested)
                {
                    passiveCts = _passiveCts;
                    _passiveCts = null;
                }
            }

            if (passiveCts != null)
            {
                try
                {
                    passiveCts.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
            }
        }

        /// <summary>
        /// Cancels and detaches a pending attempt and bumps the generation, so that attempt's
        /// EndVerification fails. resetAttempts zeroes the counter even when nothing was pending.
        /// Returns whether an attempt was stopped.
        /// </summary>
        public bool StopVerification(bool resetAttempts)
        {
            CancellationTokenSource? verificationCts;
            lock (_sync)
            {
                if (resetAttempts)
                {
                    _verificationAttempts = 0;
                }

                if (_verificationCts == null)
                {
                    return false;
                }

                try
                {
                    _verificationCts.Cancel();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }

                verificationCts = _verificationCts;
                _verificationCts = null;
                _verificationGeneration++;
            }

            if (verificationCts != null)
            {
                try
                {
                    verificationCts.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
            }

            return true;
        }

        /// <summary>
        /// Cancels the current run, detaches its source, and bumps the generation so each task of
        /// that run fails its checks. The source is disposed outside the lock.
        /// </summary>
        public void StopPassiveMonitoring()
        {
            CancellationTokenSource? passiveCts;
            lock (_sync)
            {
                if (_passiveCts == null)
                {
                    return;
                }

                try
                {
                    _passiveCts.Cancel();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }

                passiveCts = _passiveCts;
                _passiveCts = null;
                _passiveReferences = 0;
                _passiveGeneration++;
            }

            if (passiveCts != null)
            {
                try
                {
                    passiveCts.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
            }
        }

        /// <summary>
        /// Sets the lock only when none is held, so the first caller keeps it; blank paths are
        /// refused.
        /// </summary>
        public bool TryLockPassivePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            lock (_sync)
            {
                if (!string.IsNullOrWhiteSpace(_passiveLockedPath))
                {
                    return false;
                }

                _passiveLockedPath = path;
                return true;
            }
        }

        public bool IsLockedPath(string path)
        {
            lock (_sync)
            {
                return !string.IsNullOrWhiteSpace(_passiveLockedPath) &&
                    string.Equals(_passiveLockedPath, path, StringComparison.OrdinalIgnoreCase);
            }
        }

        public void ClearPassiveLock()
        {
            lock (_sync)
            {
                _passiveLockedPath = null;
            }
        }

        public void MarkReported(DateTimeOffset now)
        {
            lock (_sync)
            {
                _lastReportedUtc = now;
                _reportConsumed = false;
            }
        }

        /// <summary>
        /// Requires the entry to be verified, reported to the UI, and to have at least one sample.
        /// Returns true at most once per sample, once elapsed reaches the threshold.
        /// </summary>
        public bool TryConsumeReport(TimeSpan threshold, DateTimeOffset now, out TimeSpan elapsed)
        {
            lock (_sync)
            {
                elapsed = TimeSpan.Zero;
                if (!IsPassiveVerified || !UiReported || !_lastReportedUtc.HasValue)
                {
                    return false;
                }

                elapsed = now - _lastReportedUtc.Value;
                if (elapsed < threshold || _reportConsumed)
                {
                    return false;
                }

                _reportConsumed = true;
                return true;
            }
        }

        /// <summary>
        /// Order-sensitive, case-insensitive comparison. The same array reference returns true at
        /// once.
        /// </summary>
        private static bool PathsEqual(string[] left, string[] right)
        {
            if (left == right)
            {
                return true;
            }

            if (left.Length != right.Length)
            {
                return false;
            }

            for (var index = 0; index < left.Length; index++)
            {
                if (!string.Equals(left[index], right[index], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
