/*
 * Finds four families of USB HID devices that report battery state, groups each family's HID
 * interfaces by physical device, and publishes percentage and charging state through an
 * IBatteryProviderContext. Primary-family devices are watched all the time: EnsureMonitoring
 * starts one background reader per candidate path, and the first path that decodes a report gets
 * locked. When nothing decodes, a watchdog and a delayed verification retry restart those readers.
 * The legacy, third and variant families are polled instead: a feature report is written or
 * queried and replies are read for up to three seconds per candidate, both in StartScanAsync and
 * in every ReportValueAsync round. Only StartScanAsync creates primary state and starts
 * monitoring, so it must run before rounds yield primary telemetry; each call to either entry
 * point replaces the context that background readers publish through.
 */
namespace HidBattery
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using BatteryPlugins;
    using BatteryProtocol;
    using Core;
    using Devices2;
    using EasyBluetooth.Models;
    using EasyBluetooth.Services;
    using EasyBluetooth.Services.Providers;
    using HidSharp;
    using Localization;
    using Protocol;
    using UsbCapture;
    using DeviceScanner = UsbCapture.DeviceScanner;

    /// <summary>
    /// HID battery provider. Each physical device is tracked once; its HID paths are candidates
    /// that are verified by reading a battery report before telemetry is published.
    /// </summary>
    public sealed class HidBatteryProvider : IBatteryProvider, IDisposable
    {
        /// <summary>
        /// Delay that the unverified-device watchdog in EnsureMonitoring waits. If readers start at
        /// t=0 and nothing decodes, monitoring is stopped and a verification retry is scheduled at
        /// about t=20 s.
        /// </summary>
        private static readonly TimeSpan DiscoveryRoundInterval = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Passed to TryScheduleVerification as the first-attempt delay, so the first retry after a
        /// watchdog timeout waits 30 s.
        /// </summary>
        private static readonly TimeSpan M900VerificationJitter = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Passed as the delay for every later attempt. Attempt 1 waits 30 s, and attempts 2, 3 and
        /// onward wait 60 s each, until a successful read or a path change resets the count.
        /// </summary>
        private static readonly TimeSpan M900VerificationInitialDelay = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Silence threshold used by ReportIfStale. A verified, reported primary device whose last
        /// decoded report is at least 20 s old gets one flagged update.
        /// </summary>
        private static readonly TimeSpan M800VerificationIndividualTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Overdue threshold for primary devices. A last report two minutes old or older makes
        /// ReportValueAsync run a full rescan and makes ExpireStaleReport stop the device's readers
        /// so they restart.
        /// </summary>
        private static readonly TimeSpan NormalBatteryProductTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Primary-family state keyed by the resolved physical key, compared case-insensitively
        /// like every key here. Entries survive across scans until PrunePrimaryDevices drops keys
        /// that no longer appear.
        /// </summary>
        private readonly ConcurrentDictionary<string, PhysicalDeviceState> m_devices =
            new ConcurrentDictionary<string, PhysicalDeviceState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Legacy-family state keyed by the prefixed key built in GroupLegacyDevices. That same key
        /// is the DeviceState.DeviceId that refresh rounds look up.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceState> m_legacyDevices =
            new ConcurrentDictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Third-family state. GroupThirdDevices puts every matching HID under one fixed key, so
        /// this holds at most one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceState> m_thirdDevices =
            new ConcurrentDictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Variant-family state keyed by the prefixed key built in GroupVariantDevices.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceState> m_variantDevices =
            new ConcurrentDictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Context most recently passed to StartScanAsync or ReportValueAsync. Background readers
        /// and prune steps read it when they publish, and they skip publishing while it is still
        /// null.
        /// </summary>
        private IBatteryProviderContext m_context;
        /// <summary>
        /// Dispose flag, 0 or 1. It is set once with Interlocked.Exchange and read with
        /// Volatile.Read by the entry points and the background tasks.
        /// </summary>
        private int _disposed;

        public string Name => StringTable.ProviderName();

        /// <summary>
        /// Full discovery pass. It fetches the GUID map, enumerates all four families and registers
        /// them, reconciles primary candidate paths and readers, polls the other three families
        /// once, then prunes every family against what was found. The HID work runs inside Task.Run
        /// and blocks its thread-pool thread during the synchronous reads. Cancellation inside the
        /// work ends the pass quietly. PauseBlockedException escapes to the caller. Any other
        /// failure is logged and swallowed, and state updated before it stays as it is.
        /// </summary>
        public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken ct)
        {
            // After Dispose, a scan does nothing, so no new state or readers appear once the
            // dictionaries are cleared.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // Stored before any reader starts, so readers started by this pass publish through
            // this context.
            m_context = context;
            // Map that DeviceScanner.ResolveDeviceKey uses to turn each HID interface into a
            // physical-device key. It is fetched once and shared by the grouping calls below.
            var deviceIds = await DeviceScanner.ScanGuidsAsync(ct).ConfigureAwait(false);

            // Because ct is passed here, a token already cancelled before the work starts cancels
            // the task instead of running it, and the await then throws to the caller.
            await Task.Run(() =>
            {
                try
                {
                    // Each grouping call enumerates DeviceList.Local again on its own and filters
                    // that enumeration for its family.
                    var primaryGroups = GroupPrimaryDevices(deviceIds);
                    var legacyGroups = GroupLegacyDevices(deviceIds);
                    var thirdGroups = GroupThirdDevices(deviceIds);
                    var variantGroups = GroupVariantDevices(deviceIds);
                    // Snapshot of the primary keys seen now. PrunePrimaryDevices removes any
                    // tracked primary device whose key is missing from it.
                    var presentKeys = new HashSet<string>(primaryGroups.Keys, StringComparer.OrdinalIgnoreCase);

                    // Primary registrations propose the same id that GetPhysicalDeviceId gives
                    // PhysicalDeviceState.DeviceId, which is the id later upserts use. Legacy and
                    // third groups propose their group key, which is their DeviceState.DeviceId.
                    RegisterCandidates(context, primaryGroups, deviceIds, StringTable.DefaultDisplayName(), MatchKind.Model, GetPhysicalDeviceId);
                    RegisterCandidates(context, legacyGroups, deviceIds, StringTable.LegacyDisplayName(), MatchKind.Model, key => key);
                    RegisterCandidates(context, thirdGroups, deviceIds, StringTable.ThirdDisplayName(), MatchKind.Model, key => key);
                    // Variant devices register with no candidate id. RegisterCandidates therefore
                    // leaves the candidate display name null, and MatchKind.PhysicalKey also
                    // leaves ModelKey null.
                    RegisterCandidates(context, variantGroups, deviceIds, StringTable.VariantDisplayName(), MatchKind.PhysicalKey, key => null);

                    // One summary line with the vendor and product IDs that each family filter is
                    // described by, and the number of physical groups each family produced.
                    Logger.Info(
                        $"{StringTable.ScanSummaryVendor()}{0x1D57.ToString(StringTable.HexFormat())}{StringTable.ScanSummaryPrimaryCount()}{primaryGroups.Count}{StringTable.ScanSummaryLegacyVendor()}{0x320F.ToString(StringTable.HexFormat())}{StringTable.ProductIdSeparator()}{((ushort)0x2260).ToString(StringTable.HexFormat())}{StringTable.ScanSummaryLegacyCount()}{legacyGroups.Count}{StringTable.ScanSummaryThirdVendor()}{0x3554.ToString(StringTable.HexFormat())}{StringTable.ProductIdSeparator()}{((ushort)0xFB26).ToString(StringTable.HexFormat())}{StringTable.ScanSummaryThirdAltProduct()}{((ushort)0xFB25).ToString(StringTable.HexFormat())}{StringTable.ScanSummaryThirdCount()}{thirdGroups.Count}{StringTable.ScanSummaryVariantVendor()}{0x248A.ToString(StringTable.HexFormat())}{StringTable.ProductIdSeparator()}{((ushort)0x5B2F).ToString(StringTable.HexFormat())}{StringTable.ScanSummaryVariantCount()}{variantGroups.Count}",
                        StringTable.GetCachedString12551(),
                        StringTable.SourceFile(),
                        58);

                    foreach (var pair in primaryGroups)
                    {
                        // Checked per device, so a long pass stops between devices. A pause throws
                        // PauseBlockedException, which the catches below let through.
                        ct.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();
                        var physicalKey = pair.Key;
                        var group = pair.Value;
                        // GroupBy never yields empty groups, but this skip also guarantees that
                        // group[0] below exists.
                        if (group.Count == 0)
                        {
                            continue;
                        }

                        // GetOrAdd keeps the existing state (lock, readers, locked path,
                        // verification status) for a key seen before. Only a new key builds a
                        // fresh PhysicalDeviceState, whose DeviceId is the prefixed physical key.
                        var device = m_devices.GetOrAdd(physicalKey, key => new PhysicalDeviceState(key, GetPhysicalDeviceId(key)));
                        device.DisplayName = StringTable.DefaultDisplayName();
                        // The group arrives sorted by GroupPrimaryDevices, so this records the
                        // product ID of the best-scored interface.
                        device.LastSeenProductId = (ushort)group[0].ProductID;

                        // Logs every interface of the group with its input, output and feature
                        // report sizes.
                        foreach (var hid in group)
                        {
                            Logger.Info(
                                $"{StringTable.PrimaryHidCandidate()}{hid.ProductID.ToString(StringTable.HexFormat())}{StringTable.PathLabel()}{hid.DevicePath}",
                                StringTable.GetCachedString12551(),
                                StringTable.SourceFile(),
                                78);
                            Logger.Info(
                                $"{StringTable.PrimaryCapabilities()}{hid.GetMaxInputReportLength()}{StringTable.OutputLengthLabel()}{hid.GetMaxOutputReportLength()}{StringTable.FeatureLengthLabel()}{hid.GetMaxFeatureReportLength()}",
                                StringTable.GetCachedString12551(),
                                StringTable.SourceFile(),
                                79);
                        }

                        // Candidate order is higher GetPrimaryCandidateScore first, then lower
                        // product ID, then path text. Two interfaces scoring 332 and 250 give
                        // [path of 332, path of 250]. Blank paths are dropped, and
                        // case-insensitive duplicates collapse to their first occurrence.
                        var paths = group
                            .OrderByDescending(GetPrimaryCandidateScore)
                            .ThenBy(d => d.ProductID)
                            .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                            .Select(d => d.DevicePath)
                            .Where(p => !string.IsNullOrWhiteSpace(p))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToArray();
                        // The comparison is order-sensitive, so a reshuffle of the same paths also
                        // counts as a change.
                        var pathsChanged = device.SetCandidatePaths(paths);

                        // The interface that last decoded is no longer a candidate, so everything
                        // tied to it is reset and a new path can win the lock.
                        if (device.HasLockedPath && !paths.Contains(device.LockedPath, StringComparer.OrdinalIgnoreCase))
                        {
                            Logger.Info(
                                $"{StringTable.LockedPathMissing()}{device.DeviceId}{StringTable.PhysicalKeyLabel()}{device.PhysicalKey}{StringTable.LockedPathLabel()}{device.LockedPath}",
                                StringTable.GetCachedString12551(),
                                StringTable.SourceFile(),
                                95);
                            // With the lock cleared, GetMonitorPaths returns every candidate again
                            // when EnsureMonitoring restarts readers below. StopMonitoring ends
                            // the readers bound to the old path.
                            device.ClearLockedPath();
                            device.StopMonitoring();
                            // Passing true also zeroes the attempt count, so the next scheduled
                            // verification uses the 30 s first-attempt delay again.
                            if (device.CancelVerification(true))
                            {
                                Logger.Info(
                                    StringTable.LockedPathVerificationCancelled() + device.DeviceId + StringTable.PhysicalKeyLabel() + device.PhysicalKey,
                                    StringTable.GetCachedString12551(),
                                    StringTable.SourceFile(),
                                    100);
                            }
                        }
                        else if (!device.HasLockedPath && pathsChanged && device.IsMonitoring)
                        {
                            // Reached only for unlocked devices whose candidate list changed while
                            // readers run; stopping them lets EnsureMonitoring below start readers
                            // on the new list. In this step, a locked device whose locked path is
                            // still listed keeps its readers even when other candidates changed.
                            Logger.Info(
                                StringTable.CandidatePathsChanged() + device.DeviceId + StringTable.PhysicalKeyLabel() + device.PhysicalKey,
                                StringTable.GetCachedString12551(),
                                StringTable.SourceFile(),
                                105);
                            device.StopMonitoring();
                        }

                        // Any path change discards a pending verification and its attempt count,
                        // whichever branch ran above.
                        if (pathsChanged && device.CancelVerification(true))
                        {
                            Logger.Info(
                                StringTable.PathChangeVerificationReset() + device.DeviceId + StringTable.PhysicalKeyLabel() + device.PhysicalKey,
                                StringTable.GetCachedString12551(),
                                StringTable.SourceFile(),
                                111);
                        }

                        // An overdue device has its readers stopped here, so the EnsureMonitoring
                        // call that follows starts a new generation instead of keeping readers
                        // that have gone quiet.
                        ExpireStaleReport(device, StringTable.ScanExpireReason());
                        // Starts readers only when none are active. Devices whose monitoring
                        // survived the checks above keep their current readers.
                        EnsureMonitoring(device);
                    }

                    // The other three families are polled on this thread one candidate at a time,
                    // and each candidate's read loop can last up to three seconds.
                    VerifyLegacyDevices(context, legacyGroups, ct);
                    VerifyThirdDevices(context, thirdGroups, ct);
                    VerifyVariantDevices(context, variantGroups, ct);
                    // Pruning runs after all verification, so a device is removed only when this
                    // pass's enumeration did not find it.
                    PrunePrimaryDevices(presentKeys);
                    PruneLegacyDevices(legacyGroups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
                    PruneThirdDevices(thirdGroups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
                    PruneVariantDevices(variantGroups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
                }
                catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
                {
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    // Logs any failure other than cancellation or pause with the exception's
                    // message; the pass ends there without rethrowing.
                    Logger.Error(StringTable.ScanFailed() + ex.Message, ex, StringTable.GetCachedString12551(), StringTable.SourceFile(), 132);
                }
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Announces one registration per non-empty group. candidateIdFactory maps the group key to
        /// the id the registration proposes. When it returns null, the candidate display name is
        /// null too, and ModelKey carries the display name only for MatchKind.Model.
        /// </summary>
        private static void RegisterCandidates(
            IBatteryProviderContext context,
            IReadOnlyDictionary<string, List<HidDevice>> groups,
            IReadOnlyDictionary<string, Guid> deviceIds,
            string displayName,
            MatchKind matchKind,
            Func<string, string> candidateIdFactory)
        {
            foreach (var pair in groups)
            {
                if (pair.Value.Count == 0)
                {
                    continue;
                }

                // Groups arrive sorted by each family's score, so vendor and product IDs come from
                // the top-ranked interface.
                var first = pair.Value[0];
                var candidateId = candidateIdFactory(pair.Key);
                // PhysicalKey is recomputed from the first HID. For legacy, variant and third
                // groups it is therefore the unprefixed resolved key, not the dictionary key.
                context.RegisterDevice(new DeviceRegistration
                {
                    PluginId = BatteryPlugin.PluginInfo.Id,
                    Source = DeviceSource.Delux,
                    PhysicalKey = DeviceScanner.ResolveDeviceKey(first, deviceIds),
                    VendorId = (ushort)first.VendorID,
                    ProductId = (ushort)first.ProductID,
                    RoleKey = StringTable.RoleKey(),
                    ModelKey = matchKind == MatchKind.Model ? displayName : null,
                    CandidateDeviceId = candidateId,
                    CandidateDisplayName = candidateId == null ? null : displayName,
                    MatchType = matchKind,
                });
            }
        }

        /// <summary>
        /// Per-round entry point. It stamps the round id on every primary device. It runs a full
        /// StartScanAsync when any verified primary device has lost its readers or gone two minutes
        /// without a report. It then re-polls and prunes the legacy, third and variant families.
        /// Primary battery values are not read here: background readers publish them as reports
        /// arrive and use the stamped round id to notify the context.
        /// </summary>
        public async Task ReportValueAsync(IBatteryProviderContext context, int roundId, CancellationToken ct)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            m_context = context;
            var needsRescan = false;
            foreach (var device in m_devices.Values)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                // Stored so that PublishPrimaryReading and ReportIfStale, which run on reader
                // threads, can tie their notifications to the current round. It stays 0 until the
                // first round, and both methods skip notification while it is 0.
                device.LatestRoundId = roundId;
                // Only verified devices can force a rescan here; unverified ones are retried by
                // the watchdog and scheduled verification that EnsureMonitoring starts.
                if (device.IsVerified)
                {
                    // A verified device whose readers all exited sets the flag, and so does one
                    // whose last report is 2 min 10 s old.
                    if (!device.IsMonitoring || device.IsNormalReportOverdue(NormalBatteryProductTimeout))
                    {
                        needsRescan = true;
                    }
                }
            }

            if (needsRescan)
            {
                Logger.Info($"{StringTable.RoundRescan()}{roundId}", StringTable.GetCachedString12545(), StringTable.SourceFile(), 194);
                // A rescan also runs VerifyLegacyDevices and the other scan-time passes, but those
                // skip devices already verified; the refresh below then reads every tracked device
                // again this round.
                await StartScanAsync(context, ct).ConfigureAwait(false);
            }

            // Fetched again even after a rescan, because the refresh below groups from its own
            // enumeration.
            var deviceIds = await DeviceScanner.ScanGuidsAsync(ct).ConfigureAwait(false);
            await Task.Run(() =>
            {
                try
                {
                    // Primary devices are not regrouped here; only the polled families are
                    // refreshed and pruned each round.
                    var legacyGroups = GroupLegacyDevices(deviceIds);
                    var thirdGroups = GroupThirdDevices(deviceIds);
                    var variantGroups = GroupVariantDevices(deviceIds);
                    // Refresh walks the tracked dictionaries. A device that appeared since the
                    // last StartScanAsync is neither tracked nor published until the next scan
                    // adds it.
                    RefreshLegacyDevices(context, roundId, legacyGroups, ct);
                    RefreshThirdDevices(context, roundId, thirdGroups, ct);
                    RefreshVariantDevices(context, roundId, variantGroups, ct);
                    // Removes tracked devices whose key is missing from this round's enumeration;
                    // they already got a NotifyBatteryLevel call in the refresh above.
                    PruneLegacyDevices(legacyGroups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
                    PruneThirdDevices(thirdGroups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
                    PruneVariantDevices(variantGroups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
                }
                catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
                {
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    Logger.Error(StringTable.RoundFailed() + ex.Message, ex, StringTable.GetCachedString12545(), StringTable.SourceFile(), 220);
                }
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Teardown that runs only once. It stops every primary reader and pending verification and
        /// empties all four dictionaries; devices are not removed from the context here. Background
        /// tasks waiting on cancelled tokens end with OperationCanceledException, which they
        /// swallow. Verification tasks also check the dispose flag.
        /// </summary>
        public void Dispose()
        {
            // Only the first call sees 0 returned; later calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            foreach (var device in m_devices.Values)
            {
                device.StopMonitoring();
                // false keeps the attempt count; the state object is dropped with the dictionary
                // right after.
                device.CancelVerification(false);
            }
            m_devices.Clear();
            m_legacyDevices.Clear();
            m_thirdDevices.Clear();
            m_variantDevices.Clear();
        }

        /// <summary>
        /// Scan-time pass over legacy groups. It replaces candidate paths, logs interfaces, and,
        /// for a device not yet verified, tries each candidate until one decodes. From here an
        /// unverified device gets at most one connected update without a percentage, guarded by
        /// UiReported; a successful decode publishes the real percentage.
        /// </summary>
        private void VerifyLegacyDevices(IBatteryProviderContext context, IReadOnlyDictionary<string, List<HidDevice>> groups, CancellationToken ct)
        {
            foreach (var pair in groups)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var physicalKey = pair.Key;
                var group = pair.Value;
                if (group.Count == 0)
                {
                    continue;
                }

                // The factory uses the group key as DeviceId, which is also the key
                // RefreshLegacyDevices looks up in its groups.
                var device = m_legacyDevices.GetOrAdd(physicalKey, key => new DeviceState(key, StringTable.LegacyDisplayName()));
                device.DisplayName = StringTable.LegacyDisplayName();
                // Replacing the list clears PreferredDevicePath when the preferred interface is no
                // longer among the candidates.
                device.SetCandidatePaths(group
                    .Select(d => d.DevicePath)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray());

                foreach (var hid in group)
                {
                    Logger.Info(
                        $"{StringTable.LegacyHidCandidate()}{hid.ProductID.ToString(StringTable.HexFormat())}{StringTable.PathLabel()}{hid.DevicePath}",
                        StringTable.DiscoverLegacyMember(),
                        StringTable.SourceFile(),
                        272);
                    Logger.Info(
                        $"{StringTable.LegacyCapabilities()}{hid.GetMaxInputReportLength()}{StringTable.OutputLengthLabel()}{hid.GetMaxOutputReportLength()}{StringTable.FeatureLengthLabel()}{hid.GetMaxFeatureReportLength()}",
                        StringTable.DiscoverLegacyMember(),
                        StringTable.SourceFile(),
                        273);
                }

                // Verified devices are not read again during a scan; ReportValueAsync rounds read
                // them.
                if (device.IsVerified)
                {
                    if (!device.UiReported)
                    {
                        BatteryStatusPublisher.PublishBatteryUpdate(context, device.DisplayName, device.DeviceId, DeviceSource.Delux, StringTable.ConnectedState(), false);
                        device.UiReported = true;
                    }
                }
                else if (!TryVerifyLegacy(group, device, ct, out var response))
                {
                    // A failed first verification still shows the device as connected, once. Later
                    // failed scans stay silent because UiReported is already set.
                    if (!device.UiReported)
                    {
                        Logger.Warn(StringTable.LegacyNotVerified() + device.DeviceId, StringTable.DiscoverLegacyMember(), StringTable.SourceFile(), 291);
                        BatteryStatusPublisher.PublishBatteryUpdate(context, device.DisplayName, device.DeviceId, DeviceSource.Delux, StringTable.ConnectedState(), false);
                        device.UiReported = true;
                    }
                }
                else
                {
                    // UiReported is set because PublishLegacyResult upserts the device, and
                    // pruning calls RemoveDevice only for devices with this flag.
                    device.IsVerified = true;
                    device.UiReported = true;
                    PublishLegacyResult(context, device, response);
                }
            }
        }

        /// <summary>
        /// Per-round pass over tracked legacy devices. Each device first gets a round notification;
        /// if its key is in this round's groups, it is read again. Success upserts the new value.
        /// Failure after an earlier success publishes a flagged connected update. Failure of a
        /// never-verified device publishes a plain connected update.
        /// </summary>
        private void RefreshLegacyDevices(IBatteryProviderContext context, int roundId, IReadOnlyDictionary<string, List<HidDevice>> groups, CancellationToken ct)
        {
            foreach (var pair in m_legacyDevices)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var device = pair.Value;
                // Sent before any read, and also to devices missing from this enumeration, which
                // PruneLegacyDevices removes afterwards.
                context.NotifyBatteryLevel(device.DeviceId, roundId);
                // DeviceId equals the group key from GroupLegacyDevices, so this finds the
                // device's interfaces for the round; an absent key skips reading.
                if (groups.TryGetValue(device.DeviceId, out var group) && group.Count != 0)
                {
                    device.SetCandidatePaths(group
                        .Select(d => d.DevicePath)
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray());

                    // Every round repeats the full read, up to three seconds for each candidate
                    // tried.
                    if (TryVerifyLegacy(group, device, ct, out var response))
                    {
                        device.IsVerified = true;
                        device.UiReported = true;
                        PublishLegacyResult(context, device, response);
                    }
                    else if (device.IsVerified)
                    {
                        // IsVerified stays true after a failed read, so the device gets this
                        // flagged update every round until a read succeeds or it is pruned.
                        Logger.Info(StringTable.LegacyVerifyFailed() + device.DeviceId, StringTable.RefreshLegacyMember(), StringTable.SourceFile(), 341);
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, device.DisplayName, device.DeviceId, DeviceSource.Delux, StringTable.ConnectedState());
                    }
                    else
                    {
                        BatteryStatusPublisher.PublishBatteryUpdate(context, device.DisplayName, device.DeviceId, DeviceSource.Delux, StringTable.ConnectedState(), false);
                    }
                }
            }
        }

        /// <summary>
        /// Tries candidates in OrderLegacyCandidates order and stops at the first that decodes. The
        /// winning path becomes PreferredDevicePath, so the next verification tries it first. When
        /// none decode, it returns false with a default response.
        /// </summary>
        private static bool TryVerifyLegacy(IReadOnlyList<HidDevice> devices, DeviceState device, CancellationToken ct, out LegacyBatteryResponse response)
        {
            foreach (var hid in OrderLegacyCandidates(devices, device))
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                // The product check short-circuits, so an interface that fails it is skipped with
                // no I/O.
                if (DeluxProtocol.IsLegacyProduct(hid.VendorID, hid.ProductID) && TryReadLegacyCandidate(hid, device, ct, out response))
                {
                    device.PreferredDevicePath = hid.DevicePath;
                    return true;
                }
            }

            response = default;
            return false;
        }

        /// <summary>
        /// Reads one legacy interface. It checks report sizes, writes an enable-status feature
        /// report, then reads input reports for up to 3000 ms until one decodes. Any exception
        /// other than PauseBlockedException, cancellation included, is logged and turns into false.
        /// The caller's loop then checks its token again before the next candidate.
        /// </summary>
        private static bool TryReadLegacyCandidate(
            HidDevice device,
            DeviceState state,
            CancellationToken ct,
            out LegacyBatteryResponse result)
        {
            result = default;
            // Short random tag, the first 8 characters of a formatted GUID, that ties this
            // attempt's log lines together.
            var diagnosticId = Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 8);
            // Null becomes empty so the log lines can use it; the blank check below then rejects
            // it.
            var devicePath = device.DevicePath ?? string.Empty;
            var inputReportLength = device.GetMaxInputReportLength();
            var outputReportLength = device.GetMaxOutputReportLength();
            var featureReportLength = device.GetMaxFeatureReportLength();
            try
            {
                if (string.IsNullOrWhiteSpace(devicePath))
                {
                    Logger.Info(
                        $"{StringTable.LegacyReadPrefix()}{diagnosticId}{StringTable.ProductIdLabel()}{device.ProductID.ToString(StringTable.HexFormat())}",
                        StringTable.ReadLegacyMember(),
                        StringTable.SourceFile(),
                        395);
                    return false;
                }

                // Interfaces with an output report under 64 bytes or an input report under 10
                // bytes are rejected before anything is opened. Output 32 fails here even when
                // input is 64.
                if (outputReportLength < 64)
                {
                    Logger.Info(
                        $"{StringTable.LegacyReadPrefix()}{diagnosticId}{StringTable.OutputTooSmallLabel()}{device.ProductID.ToString(StringTable.HexFormat())}{StringTable.OutputReportLabel()}{outputReportLength}{StringTable.InputReportLabel()}{inputReportLength}{StringTable.FeatureReportLabel()}{featureReportLength}{StringTable.PathLabel()}{devicePath}",
                        StringTable.ReadLegacyMember(),
                        StringTable.SourceFile(),
                        401);
                    return false;
                }

                if (inputReportLength < 10)
                {
                    Logger.Info(
                        $"{StringTable.LegacyReadPrefix()}{diagnosticId}{StringTable.InputTooSmallLabel()}{device.ProductID.ToString(StringTable.HexFormat())}{StringTable.OutputReportLabel()}{outputReportLength}{StringTable.InputReportLabel()}{inputReportLength}{StringTable.FeatureReportLabel()}{featureReportLength}{StringTable.PathLabel()}{devicePath}",
                        StringTable.ReadLegacyMember(),
                        StringTable.SourceFile(),
                        407);
                    return false;
                }

                PauseGate.ThrowIfDisallowed();
                // Opened before the enable write and kept for the whole read loop; the using
                // declaration disposes it on every return.
                using var stream = device.Open();
                // A 250 ms timeout bounds each Read. A timeout arrives as TimeoutException, and
                // the loop logs it and retries.
                stream.ReadTimeout = 250;

                // Built with a length argument of 64, the same minimum the output-length check
                // requires.
                var enableStatus = DeluxProtocol.NewLegacyStatusPacket(64);
                Logger.Info(
                    $"{StringTable.LegacyReadPrefix()}{diagnosticId}{StringTable.CommandLabel()}{((ushort)0x0204).ToString(StringTable.HexFormat())}{StringTable.CommandGroupLabel()}{((byte)2).ToString(StringTable.ByteHexFormat())}{StringTable.CommandIdLabel()}{((byte)4).ToString(StringTable.ByteHexFormat())}{StringTable.LengthLabel()}{enableStatus.Length}{StringTable.BytesLabel()}{Bytes(enableStatus)}{StringTable.PathLabel()}{devicePath}",
                    StringTable.ReadLegacyMember(),
                    StringTable.SourceFile(),
                    417);
                // The feature write goes through a separate native handle opened on the same path
                // and closed right after the write, independent of the HidSharp stream.
                using (var safeHandle = M900HidNative.OpenPath(devicePath))
                {
                    M900HidNative.WriteFeature(safeHandle, enableStatus);
                }

                // The buffer uses the device's input length but never drops below 64: input 10
                // gives a 64-byte buffer, input 65 gives 65.
                var bufferLength = Math.Max(inputReportLength, 64);
                // Deadline loop with one read per attempt. When every read times out, an attempt
                // costs about 250 ms plus the 50 ms pause, so roughly ten attempts fit in 3000 ms.
                var stopwatch = Stopwatch.StartNew();
                var attempt = 0;
                while (stopwatch.ElapsedMilliseconds < 3000L)
                {
                    ct.ThrowIfCancellationRequested();
                    attempt++;
                    // A fresh zeroed buffer for every attempt, so bytes from an earlier report
                    // cannot reach the decoder.
                    var buffer = new byte[bufferLength];
                    try
                    {
                        // Read returns the number of bytes received; zero or less is logged as an
                        // empty read and the loop continues.
                        var read = stream.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                        {
                            Logger.Info(
                                $"{StringTable.LegacyReadPrefix()}{diagnosticId}{StringTable.EmptyReadLabel()}{attempt}{StringTable.PathLabel()}{devicePath}",
                                StringTable.ReadLegacyMember(),
                                StringTable.SourceFile(),
                                438);
                        }
                        else
                        {
                            // Only the received bytes are decoded: read=20 into a 64-byte buffer
                            // passes 20 bytes.
                            var report = buffer.Take(read).ToArray();
                            Logger.Info(
                                $"{StringTable.LegacyReadPrefix()}{diagnosticId}{StringTable.AttemptLabel()}{attempt}{StringTable.ReadLengthLabel()}{read}{StringTable.BytesLabel()}{Bytes(report)}{StringTable.PathLabel()}{devicePath}",
                                StringTable.ReadLegacyMember(),
                                StringTable.SourceFile(),
                                443);
                            // Reports that fail to decode are logged with the decoder's reason,
                            // and reading continues until the deadline.
                            if (DeluxProtocol.TryDecodeBattery(report, out result, out var rawLevel, out var decodeError))
                            {
                                Logger.Info(
                                    $"{StringTable.LegacyReadPrefix()}{diagnosticId}{StringTable.DecodedLabel()}{attempt}{StringTable.RawLevelLabel()}{rawLevel}{StringTable.PercentLabel()}{result.Percent}{StringTable.ChargingLabel()}{result.IsCharging}{StringTable.PathLabel()}{devicePath}",
                                    StringTable.ReadLegacyMember(),
                                    StringTable.SourceFile(),
                                    447);
                                return true;
                            }

                            Logger.Info(
                                $"{StringTable.LegacyReadPrefix()}{diagnosticId}{StringTable.DecodeRejectedLabel()}{attempt}{StringTable.ReasonLabel()}{decodeError}{StringTable.PathLabel()}{devicePath}",
                                StringTable.ReadLegacyMember(),
                                StringTable.SourceFile(),
                                451);
                        }
                    }
                    catch (TimeoutException)
                    {
                        Logger.Info(
                            $"{StringTable.LegacyReadPrefix()}{diagnosticId}{StringTable.ReadTimeoutLabel()}{attempt}{StringTable.TimeoutLabel()}{stream.ReadTimeout}{StringTable.PathLabel()}{devicePath}",
                            StringTable.ReadLegacyMember(),
                            StringTable.SourceFile(),
                            456);
                    }

                    // No pause once the deadline has passed, so the loop ends at once.
                    if (stopwatch.ElapsedMilliseconds < 3000L)
                    {
                        Thread.Sleep(50);
                    }
                }

                // Reached only when the deadline passed without a decodable report.
                Logger.Warn(
                    $"{StringTable.LegacyReadPrefix()}{diagnosticId}{StringTable.NoResponseLabel()}{3000}{StringTable.PathLabel()}{devicePath}",
                    StringTable.ReadLegacyMember(),
                    StringTable.SourceFile(),
                    465);
                return false;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // Covers open failures, write failures and cancellation alike. The candidate is
                // logged with its report sizes and treated as unusable.
                Logger.Warn(
                    $"{StringTable.LegacyReadPrefix()}{diagnosticId}{StringTable.CandidateFailedLabel()}{device.ProductID.ToString(StringTable.HexFormat())}{StringTable.OutputReportLabel()}{outputReportLength}{StringTable.InputReportLabel()}{inputReportLength}{StringTable.FeatureReportLabel()}{featureReportLength}{StringTable.PathLabel()}{devicePath}{StringTable.ExceptionLabel()}{ex.Message}",
                    StringTable.ReadLegacyMember(),
                    StringTable.SourceFile(),
                    470);
                return false;
            }
        }

        /// <summary>
        /// Ordering for legacy reads: the preferred path first when one is set, then legacy score
        /// descending, then lower product ID, then path text. With no preferred path, the first key
        /// is false for every interface and has no effect.
        /// </summary>
        private static IEnumerable<HidDevice> OrderLegacyCandidates(IReadOnlyList<HidDevice> devices, DeviceState fetcher)
        {
            return devices
                .OrderByDescending(d => !string.IsNullOrWhiteSpace(fetcher.PreferredDevicePath)
                    && string.Equals(d.DevicePath, fetcher.PreferredDevicePath, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(GetLegacyCandidateScore)
                .ThenBy(d => d.ProductID)
                .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Upserts a decoded legacy reading: the percentage, a charging or connected state label,
        /// and the charging flag. The other flags are passed as false and the last argument as
        /// null.
        /// </summary>
        private static void PublishLegacyResult(
            IBatteryProviderContext context,
            DeviceState fetcher,
            LegacyBatteryResponse result)
        {
            context.UpsertDevice(
                fetcher.DisplayName,
                fetcher.DeviceId,
                result.Percent,
                result.IsCharging ? StringTable.ChargingState() : StringTable.ConnectedState(),
                DeviceSource.Delux,
                false,
                false,
                false,
                result.IsCharging,
                false,
                null);
        }

        /// <summary>
        /// Scan-time pass over variant groups. Unlike the legacy and third passes, a device that
        /// fails verification is only logged, never published. A verified device is neither read
        /// again nor republished here.
        /// </summary>
        private void VerifyVariantDevices(IBatteryProviderContext context, IReadOnlyDictionary<string, List<HidDevice>> groups, CancellationToken ct)
        {
            foreach (var pair in groups)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var physicalKey = pair.Key;
                var group = pair.Value;
                if (group.Count == 0)
                {
                    continue;
                }

                var device = m_variantDevices.GetOrAdd(physicalKey, key => new DeviceState(key, StringTable.VariantDisplayName()));
                device.DisplayName = StringTable.VariantDisplayName();
                device.SetCandidatePaths(group
                    .Select(d => d.DevicePath)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray());

                foreach (var hid in group)
                {
                    Logger.Info(
                        $"{StringTable.VariantHidCandidate()}{hid.ProductID.ToString(StringTable.HexFormat())}{StringTable.PathLabel()}{hid.DevicePath}",
                        StringTable.DiscoverVariantMember(),
                        StringTable.SourceFile(),
                        529);
                    Logger.Info(
                        $"{StringTable.VariantCapabilities()}{hid.GetMaxInputReportLength()}{StringTable.OutputLengthLabel()}{hid.GetMaxOutputReportLength()}{StringTable.FeatureLengthLabel()}{hid.GetMaxFeatureReportLength()}",
                        StringTable.DiscoverVariantMember(),
                        StringTable.SourceFile(),
                        530);
                }

                // Only unverified devices are read during a scan.
                if (!device.IsVerified)
                {
                    if (!TryVerifyVariant(group, device, ct, out var response))
                    {
                        // Failure leaves UiReported false, so a later prune of this device does
                        // not call RemoveDevice.
                        Logger.Info(StringTable.VariantNotVerified() + device.DeviceId, StringTable.DiscoverVariantMember(), StringTable.SourceFile(), 540);
                    }
                    else
                    {
                        device.IsVerified = true;
                        device.UiReported = true;
                        PublishVariantResult(context, device, response);
                    }
                }
            }
        }

        /// <summary>
        /// Per-round variant refresh. A successful read upserts the value. Failure after an earlier
        /// success publishes a flagged connected update. Failure of a never-verified device
        /// publishes nothing.
        /// </summary>
        private void RefreshVariantDevices(IBatteryProviderContext context, int roundId, IReadOnlyDictionary<string, List<HidDevice>> groups, CancellationToken ct)
        {
            foreach (var pair in m_variantDevices)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var device = pair.Value;
                context.NotifyBatteryLevel(device.DeviceId, roundId);
                // Same key rule as legacy: DeviceId is the prefixed group key.
                if (groups.TryGetValue(device.DeviceId, out var group) && group.Count != 0)
                {
                    device.SetCandidatePaths(group
                        .Select(d => d.DevicePath)
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray());

                    if (TryVerifyVariant(group, device, ct, out var response))
                    {
                        device.IsVerified = true;
                        device.UiReported = true;
                        PublishVariantResult(context, device, response);
                    }
                    else if (device.IsVerified)
                    {
                        Logger.Info(StringTable.VariantVerifyFailed() + device.DeviceId, StringTable.RefreshVariantMember(), StringTable.SourceFile(), 586);
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, device.DisplayName, device.DeviceId, DeviceSource.Delux, StringTable.ConnectedState());
                    }
                }
            }
        }

        /// <summary>
        /// First-success search over variant candidates in OrderVariantCandidates order; the
        /// winning path is remembered as preferred.
        /// </summary>
        private static bool TryVerifyVariant(IReadOnlyList<HidDevice> devices, DeviceState device, CancellationToken ct, out VariantBatteryResponse response)
        {
            foreach (var hid in OrderVariantCandidates(devices, device))
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                if (DeluxProtocol.IsVariantProduct(hid.VendorID, hid.ProductID) && TryReadVariantCandidate(hid, ct, out response))
                {
                    device.PreferredDevicePath = hid.DevicePath;
                    return true;
                }
            }

            response = default;
            return false;
        }

        /// <summary>
        /// Reads one variant interface through feature reports only. Each attempt sends a query and
        /// reads a 33-byte feature report back, for up to 3000 ms. Input and output report sizes
        /// are not checked. Exceptions other than PauseBlockedException end the attempt with false.
        /// </summary>
        private static bool TryReadVariantCandidate(HidDevice device, CancellationToken ct, out VariantBatteryResponse result)
        {
            result = default;
            var diagnosticId = Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 8);
            var devicePath = device.DevicePath ?? string.Empty;
            var featureReportLength = device.GetMaxFeatureReportLength();
            try
            {
                // A maximum feature report under 33 bytes is rejected; 33 is the size of the reply
                // buffer used below.
                if (featureReportLength < 33)
                {
                    Logger.Info(
                        $"{StringTable.VariantReadPrefix()}{diagnosticId}{StringTable.FeatureProductIdLabel()}{device.ProductID.ToString(StringTable.HexFormat())}{StringTable.FeatureReportLabel()}{featureReportLength}{StringTable.PathLabel()}{devicePath}",
                        StringTable.ReadVariantMember(),
                        StringTable.SourceFile(),
                        633);
                    return false;
                }

                PauseGate.ThrowIfDisallowed();
                using var stream = device.Open();
                stream.ReadTimeout = 250;

                var stopwatch = Stopwatch.StartNew();
                var attempt = 0;
                while (stopwatch.ElapsedMilliseconds < 3000L)
                {
                    ct.ThrowIfCancellationRequested();
                    // The query command depends on the attempt index. attempt++ passes 0 on the
                    // first pass and 1 on the second, so the attempt number logged is one higher
                    // than the index used.
                    var command = DeluxProtocol.GetVariantQueryCommand(attempt++);
                    var query = DeluxProtocol.NewVariantQueryPacket(command);
                    Logger.Info(
                        $"{StringTable.VariantReadPrefix()}{diagnosticId}{StringTable.VariantQueryLabel()}{attempt}{StringTable.QueryCommandLabel()}{command.ToString(StringTable.ByteHexFormat())}{StringTable.QueryLengthLabel()}{query.Length}{StringTable.BytesLabel()}{Bytes(query)}{StringTable.PathLabel()}{devicePath}",
                        StringTable.ReadVariantMember(),
                        StringTable.SourceFile(),
                        649);
                    // Each attempt sends the query and requests the reply on the same stream, with
                    // no wait in between.
                    stream.SetFeature(query);

                    // Byte 0 of a feature buffer selects the report ID, so it is set from the
                    // first byte of M800ProQueryPrefix before GetFeature fills the buffer.
                    var features = new byte[33];
                    features[0] = DeluxProtocol.M800ProQueryPrefix[0];
                    stream.GetFeature(features);
                    Logger.Info(
                        $"{StringTable.VariantReadPrefix()}{diagnosticId}{StringTable.AttemptLabel()}{attempt}{StringTable.ReadLengthLabel()}{features.Length}{StringTable.BytesLabel()}{Bytes(features)}{StringTable.PathLabel()}{devicePath}",
                        StringTable.ReadVariantMember(),
                        StringTable.SourceFile(),
                        655);
                    // All 33 bytes are decoded, however many the device actually filled.
                    if (DeluxProtocol.TryDecodeBattery(features, out result, out var rawLevel, out var decodeError))
                    {
                        Logger.Info(
                            $"{StringTable.VariantReadPrefix()}{diagnosticId}{StringTable.DecodedLabel()}{attempt}{StringTable.RawLevelLabel()}{rawLevel}{StringTable.PercentLabel()}{result.Percent}{StringTable.ChargingLabel()}{result.IsCharging}{StringTable.PathLabel()}{devicePath}",
                            StringTable.ReadVariantMember(),
                            StringTable.SourceFile(),
                            659);
                        return true;
                    }

                    Logger.Info(
                        $"{StringTable.VariantReadPrefix()}{diagnosticId}{StringTable.VariantDecodeRejectedLabel()}{attempt}{StringTable.ReasonLabel()}{decodeError}{StringTable.PathLabel()}{devicePath}",
                        StringTable.ReadVariantMember(),
                        StringTable.SourceFile(),
                        663);
                    // 50 ms between queries while time remains, so at most about sixty attempts
                    // fit in 3000 ms.
                    if (stopwatch.ElapsedMilliseconds < 3000L)
                    {
                        Thread.Sleep(50);
                    }
                }

                Logger.Warn(
                    $"{StringTable.VariantReadPrefix()}{diagnosticId}{StringTable.NoResponseLabel()}{3000}{StringTable.PathLabel()}{devicePath}",
                    StringTable.ReadVariantMember(),
                    StringTable.SourceFile(),
                    670);
                return false;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn(
                    $"{StringTable.VariantReadPrefix()}{diagnosticId}{StringTable.CandidateFailedLabel()}{device.ProductID.ToString(StringTable.HexFormat())}{StringTable.FeatureReportLabel()}{featureReportLength}{StringTable.PathLabel()}{devicePath}{StringTable.ExceptionLabel()}{ex.Message}",
                    StringTable.ReadVariantMember(),
                    StringTable.SourceFile(),
                    675);
                return false;
            }
        }

        /// <summary>
        /// Variant ordering: preferred path first, then score, then path text; product ID is not a
        /// tiebreaker here.
        /// </summary>
        private static IEnumerable<HidDevice> OrderVariantCandidates(IReadOnlyList<HidDevice> devices, DeviceState fetcher)
        {
            return devices
                .OrderByDescending(d => !string.IsNullOrWhiteSpace(fetcher.PreferredDevicePath)
                    && string.Equals(d.DevicePath, fetcher.PreferredDevicePath, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(GetVariantCandidateScore)
                .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Upserts a decoded variant reading with the same arguments as the legacy and third
        /// results.
        /// </summary>
        private static void PublishVariantResult(
            IBatteryProviderContext context,
            DeviceState fetcher,
            VariantBatteryResponse result)
        {
            context.UpsertDevice(
                fetcher.DisplayName,
                fetcher.DeviceId,
                result.Percent,
                result.IsCharging ? StringTable.ChargingState() : StringTable.ConnectedState(),
                DeviceSource.Delux,
                false,
                false,
                false,
                result.IsCharging,
                false,
                null);
        }

        /// <summary>
        /// Scan-time pass over the single third-family group. It resets the canonical product ID to
        /// its default and records the top interface's product ID. It then verifies as the legacy
        /// pass does, including one connected-only publish for a device that fails.
        /// </summary>
        private void VerifyThirdDevices(IBatteryProviderContext context, IReadOnlyDictionary<string, List<HidDevice>> groups, CancellationToken ct)
        {
            foreach (var pair in groups)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var physicalKey = pair.Key;
                var group = pair.Value;
                if (group.Count == 0)
                {
                    continue;
                }

                var device = m_thirdDevices.GetOrAdd(physicalKey, key => new DeviceState(key, StringTable.ThirdDisplayName()));
                device.DisplayName = StringTable.ThirdDisplayName();
                // Reset on every scan, so ResolveCanonicalProductId in TryVerifyThird always
                // starts from this default.
                device.CanonicalProductId = 0xFB26;
                // Product ID of the top-ranked interface; a successful read overwrites it with the
                // ID of the interface that answered.
                device.LastSeenProductId = (ushort)group[0].ProductID;
                device.SetCandidatePaths(group
                    .Select(d => d.DevicePath)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray());

                foreach (var hid in group)
                {
                    Logger.Info(
                        $"{StringTable.ThirdHidCandidate()}{hid.ProductID.ToString(StringTable.HexFormat())}{StringTable.PathLabel()}{hid.DevicePath}",
                        StringTable.DiscoverThirdMember(),
                        StringTable.SourceFile(),
                        735);
                    Logger.Info(
                        $"{StringTable.ThirdCapabilities()}{hid.GetMaxInputReportLength()}{StringTable.OutputLengthLabel()}{hid.GetMaxOutputReportLength()}{StringTable.FeatureLengthLabel()}{hid.GetMaxFeatureReportLength()}",
                        StringTable.DiscoverThirdMember(),
                        StringTable.SourceFile(),
                        736);
                }

                if (device.IsVerified)
                {
                    if (!device.UiReported)
                    {
                        BatteryStatusPublisher.PublishBatteryUpdate(context, device.DisplayName, device.DeviceId, DeviceSource.Delux, StringTable.ConnectedState(), false);
                        device.UiReported = true;
                    }
                }
                else if (!TryVerifyThird(group, device, ct, out var response))
                {
                    // Shown as connected once after a failed first read; later failures stay
                    // silent here.
                    if (!device.UiReported)
                    {
                        Logger.Warn(StringTable.ThirdNotVerified() + device.DeviceId, StringTable.DiscoverThirdMember(), StringTable.SourceFile(), 754);
                        BatteryStatusPublisher.PublishBatteryUpdate(context, device.DisplayName, device.DeviceId, DeviceSource.Delux, StringTable.ConnectedState(), false);
                        device.UiReported = true;
                    }
                }
                else
                {
                    device.IsVerified = true;
                    device.UiReported = true;
                    PublishThirdResult(context, device, response);
                }
            }
        }

        /// <summary>
        /// Per-round third refresh with the same outcomes as RefreshLegacyDevices. The lookup by
        /// DeviceId succeeds whenever any third interface is present, because the only key is the
        /// fixed one from GetThirdDeviceKey.
        /// </summary>
        private void RefreshThirdDevices(IBatteryProviderContext context, int roundId, IReadOnlyDictionary<string, List<HidDevice>> groups, CancellationToken ct)
        {
            foreach (var pair in m_thirdDevices)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var device = pair.Value;
                context.NotifyBatteryLevel(device.DeviceId, roundId);
                if (groups.TryGetValue(device.DeviceId, out var group) && group.Count != 0)
                {
                    // Display name and product IDs are refreshed before reading, as in
                    // VerifyThirdDevices.
                    device.DisplayName = StringTable.ThirdDisplayName();
                    device.CanonicalProductId = 0xFB26;
                    device.LastSeenProductId = (ushort)group[0].ProductID;
                    device.SetCandidatePaths(group
                        .Select(d => d.DevicePath)
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray());

                    if (TryVerifyThird(group, device, ct, out var response))
                    {
                        device.IsVerified = true;
                        device.UiReported = true;
                        PublishThirdResult(context, device, response);
                    }
                    else if (device.IsVerified)
                    {
                        Logger.Info(StringTable.ThirdVerifyFailed() + device.DeviceId, StringTable.RefreshThirdMember(), StringTable.SourceFile(), 807);
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, device.DisplayName, device.DeviceId, DeviceSource.Delux, StringTable.ConnectedState());
                    }
                    else
                    {
                        BatteryStatusPublisher.PublishBatteryUpdate(context, device.DisplayName, device.DeviceId, DeviceSource.Delux, StringTable.ConnectedState(), false);
                    }
                }
            }
        }

        /// <summary>
        /// Passes the ordered candidates, filtered by product, to CandidateSearch.TryFindFirst,
        /// with TryReadThirdCandidate as the per-interface reader. On success it records the
        /// interface that answered: its path as preferred, its product ID, and a canonical product
        /// ID resolved from that product ID and the current value.
        /// </summary>
        private static bool TryVerifyThird(IReadOnlyList<HidDevice> devices, DeviceState device, CancellationToken ct, out ThirdBatteryResponse response)
        {
            // The reader lambda ignores the attempt number passed in, so every candidate is read
            // the same way.
            if (CandidateSearch.TryFindFirst<HidDevice, ThirdBatteryResponse>(
                OrderThirdCandidates(devices, device).Where(d => DeluxProtocol.IsThirdProduct(d.VendorID, d.ProductID)),
                (HidDevice hid, int attempt, out ThirdBatteryResponse result) => TryReadThirdCandidate(hid, device, ct, out result),
                ct,
                PauseGate.ThrowIfDisallowed,
                out var matched,
                out response))
            {
                device.PreferredDevicePath = matched.DevicePath;
                device.LastSeenProductId = (ushort)matched.ProductID;
                device.CanonicalProductId = DeluxProtocol.ResolveCanonicalProductId(matched.ProductID, device.CanonicalProductId);
                return true;
            }

            response = default;
            return false;
        }

        /// <summary>
        /// Reads one third-family interface the same way as TryReadLegacyCandidate, but with
        /// smaller minimums: output at least 17 bytes and input at least 8. Its catch excludes
        /// OperationCanceledException instead of PauseBlockedException, so cancellation propagates
        /// out of the read rather than being logged as a failed candidate.
        /// </summary>
        private static bool TryReadThirdCandidate(
            HidDevice device,
            DeviceState state,
            CancellationToken ct,
            out ThirdBatteryResponse result)
        {
            result = default;
            var diagnosticId = Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 8);
            var devicePath = device.DevicePath ?? string.Empty;
            var inputReportLength = device.GetMaxInputReportLength();
            var outputReportLength = device.GetMaxOutputReportLength();
            var featureReportLength = device.GetMaxFeatureReportLength();
            try
            {
                if (string.IsNullOrWhiteSpace(devicePath))
                {
                    Logger.Info(
                        $"{StringTable.ThirdReadPrefix()}{diagnosticId}{StringTable.ProductIdLabel()}{device.ProductID.ToString(StringTable.HexFormat())}",
                        StringTable.ReadThirdMember(),
                        StringTable.SourceFile(),
                        858);
                    return false;
                }

                // Output 17 with input 8 passes; output 16 fails here, and input 7 fails at the
                // next check.
                if (outputReportLength < 17)
                {
                    Logger.Info(
                        $"{StringTable.ThirdReadPrefix()}{diagnosticId}{StringTable.OutputTooSmallLabel()}{device.ProductID.ToString(StringTable.HexFormat())}{StringTable.OutputReportLabel()}{outputReportLength}{StringTable.InputReportLabel()}{inputReportLength}{StringTable.FeatureReportLabel()}{featureReportLength}{StringTable.PathLabel()}{devicePath}",
                        StringTable.ReadThirdMember(),
                        StringTable.SourceFile(),
                        864);
                    return false;
                }

                if (inputReportLength < 8)
                {
                    Logger.Info(
                        $"{StringTable.ThirdReadPrefix()}{diagnosticId}{StringTable.InputTooSmallLabel()}{device.ProductID.ToString(StringTable.HexFormat())}{StringTable.OutputReportLabel()}{outputReportLength}{StringTable.InputReportLabel()}{inputReportLength}{StringTable.FeatureReportLabel()}{featureReportLength}{StringTable.PathLabel()}{devicePath}",
                        StringTable.ReadThirdMember(),
                        StringTable.SourceFile(),
                        870);
                    return false;
                }

                PauseGate.ThrowIfDisallowed();
                using var stream = device.Open();
                stream.ReadTimeout = 250;

                // Enable packet for this family, written through the native handle below before
                // any read.
                var enableStatus = DeluxProtocol.NewThirdStatusPacket();
                Logger.Info(
                    $"{StringTable.ThirdReadPrefix()}{diagnosticId}{StringTable.CommandLabel()}{((ushort)0x0208).ToString(StringTable.HexFormat())}{StringTable.CommandGroupLabel()}{((byte)2).ToString(StringTable.ByteHexFormat())}{StringTable.CommandIdLabel()}{((byte)8).ToString(StringTable.ByteHexFormat())}{StringTable.LengthLabel()}{enableStatus.Length}{StringTable.BytesLabel()}{Bytes(enableStatus)}{StringTable.PathLabel()}{devicePath}",
                    StringTable.ReadThirdMember(),
                    StringTable.SourceFile(),
                    880);
                using (var safeHandle = M900HidNative.OpenPath(devicePath))
                {
                    M900HidNative.WriteFeature(safeHandle, enableStatus);
                }

                // The buffer is at least 17 bytes: input length 8 gives 17, input 32 gives 32.
                var bufferLength = Math.Max(inputReportLength, 17);
                var stopwatch = Stopwatch.StartNew();
                var attempt = 0;
                while (stopwatch.ElapsedMilliseconds < 3000L)
                {
                    ct.ThrowIfCancellationRequested();
                    attempt++;
                    var buffer = new byte[bufferLength];
                    try
                    {
                        var read = stream.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                        {
                            Logger.Info(
                                $"{StringTable.ThirdReadPrefix()}{diagnosticId}{StringTable.EmptyReadLabel()}{attempt}{StringTable.PathLabel()}{devicePath}",
                                StringTable.ReadThirdMember(),
                                StringTable.SourceFile(),
                                901);
                        }
                        else
                        {
                            var report = buffer.Take(read).ToArray();
                            Logger.Info(
                                $"{StringTable.ThirdReadPrefix()}{diagnosticId}{StringTable.AttemptLabel()}{attempt}{StringTable.ReadLengthLabel()}{read}{StringTable.BytesLabel()}{Bytes(report)}{StringTable.PathLabel()}{devicePath}",
                                StringTable.ReadThirdMember(),
                                StringTable.SourceFile(),
                                906);
                            if (DeluxProtocol.TryDecodeBattery(report, out result, out var rawLevel, out var decodeError))
                            {
                                Logger.Info(
                                    $"{StringTable.ThirdReadPrefix()}{diagnosticId}{StringTable.DecodedLabel()}{attempt}{StringTable.RawLevelLabel()}{rawLevel}{StringTable.PercentLabel()}{result.Percent}{StringTable.ChargingLabel()}{result.IsCharging}{StringTable.PathLabel()}{devicePath}",
                                    StringTable.ReadThirdMember(),
                                    StringTable.SourceFile(),
                                    910);
                                return true;
                            }

                            Logger.Info(
                                $"{StringTable.ThirdReadPrefix()}{diagnosticId}{StringTable.DecodeRejectedLabel()}{attempt}{StringTable.ReasonLabel()}{decodeError}{StringTable.PathLabel()}{devicePath}",
                                StringTable.ReadThirdMember(),
                                StringTable.SourceFile(),
                                914);
                        }
                    }
                    catch (TimeoutException)
                    {
                        Logger.Info(
                            $"{StringTable.ThirdReadPrefix()}{diagnosticId}{StringTable.ReadTimeoutLabel()}{attempt}{StringTable.TimeoutLabel()}{stream.ReadTimeout}{StringTable.PathLabel()}{devicePath}",
                            StringTable.ReadThirdMember(),
                            StringTable.SourceFile(),
                            919);
                    }

                    if (stopwatch.ElapsedMilliseconds < 3000L)
                    {
                        Thread.Sleep(50);
                    }
                }

                Logger.Warn(
                    $"{StringTable.ThirdReadPrefix()}{diagnosticId}{StringTable.NoResponseLabel()}{3000}{StringTable.PathLabel()}{devicePath}",
                    StringTable.ReadThirdMember(),
                    StringTable.SourceFile(),
                    928);
                return false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warn(
                    $"{StringTable.ThirdReadPrefix()}{diagnosticId}{StringTable.CandidateFailedLabel()}{device.ProductID.ToString(StringTable.HexFormat())}{StringTable.OutputReportLabel()}{outputReportLength}{StringTable.InputReportLabel()}{inputReportLength}{StringTable.FeatureReportLabel()}{featureReportLength}{StringTable.PathLabel()}{devicePath}{StringTable.ExceptionLabel()}{ex.Message}",
                    StringTable.ReadThirdMember(),
                    StringTable.SourceFile(),
                    933);
                return false;
            }
        }

        /// <summary>
        /// Same ordering as legacy, but ranked by GetThirdCandidateScore.
        /// </summary>
        private static IEnumerable<HidDevice> OrderThirdCandidates(IReadOnlyList<HidDevice> devices, DeviceState fetcher)
        {
            return devices
                .OrderByDescending(d => !string.IsNullOrWhiteSpace(fetcher.PreferredDevicePath)
                    && string.Equals(d.DevicePath, fetcher.PreferredDevicePath, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(GetThirdCandidateScore)
                .ThenBy(d => d.ProductID)
                .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Upserts a decoded third-family reading with the same arguments as the other families.
        /// </summary>
        private static void PublishThirdResult(
            IBatteryProviderContext context,
            DeviceState fetcher,
            ThirdBatteryResponse result)
        {
            context.UpsertDevice(
                fetcher.DisplayName,
                fetcher.DeviceId,
                result.Percent,
                result.IsCharging ? StringTable.ChargingState() : StringTable.ConnectedState(),
                DeviceSource.Delux,
                false,
                false,
                false,
                result.IsCharging,
                false,
                null);
        }

        /// <summary>
        /// Starts a new monitoring generation for a primary device when none is active. It launches
        /// one reader task per monitor path and, for an unverified device, a watchdog that waits 20
        /// s and falls back to a scheduled verification if nothing decoded. Every task registers as
        /// a reader of the generation. ReleaseReader clears monitoring when the last reader exits,
        /// so a later scan can start it again.
        /// </summary>
        private void EnsureMonitoring(PhysicalDeviceState device)
        {
            // Monitoring that is already running is left alone; callers that need new readers stop
            // the old ones first.
            if (Volatile.Read(ref _disposed) != 0 || device.IsMonitoring)
            {
                return;
            }

            // With a locked path, only that path comes back (see GetMonitorPaths). With no
            // candidates nothing starts, and the device stays unmonitored until a scan supplies
            // paths.
            var paths = device.GetMonitorPaths();
            if (paths.Length == 0)
            {
                return;
            }

            // Fails only when monitoring became active after the IsMonitoring check above; the
            // lock inside makes starting atomic.
            if (!device.TryStartMonitoring(out var monitorToken, out var generation))
            {
                return;
            }

            // A pending verification is dropped once readers start. The attempt count is kept, so
            // the next timeout continues with the 60 s retry delay.
            if (device.CancelVerification(false))
            {
                Logger.Info(
                    StringTable.MonitorVerificationCancelled() + device.DeviceId + StringTable.PhysicalKeyLabel() + device.PhysicalKey,
                    StringTable.EnsureMonitoringMember(),
                    StringTable.SourceFile(),
                    984);
            }

            Logger.Info(
                $"{StringTable.MonitorStarting()}{device.DeviceId}{StringTable.PhysicalKeyLabel()}{device.PhysicalKey}{StringTable.VerifiedLabel()}{device.IsVerified}{StringTable.CandidateCountLabel()}{paths.Length}",
                StringTable.EnsureMonitoringMember(),
                StringTable.SourceFile(),
                987);

            // The watchdog counts as a reader. A device with two paths starts with three readers,
            // and monitoring is not cleared while the watchdog waits, even if both path readers
            // exit.
            if (!device.IsVerified && device.TryAddReader(generation))
            {
                Task.Run(async () =>
                {
                    try
                    {
                        // Waits on the monitor token, so StopMonitoring or Dispose ends the wait
                        // with OperationCanceledException, which is swallowed below.
                        await Task.Delay(DiscoveryRoundInterval, monitorToken).ConfigureAwait(false);
                        // Returns without acting if monitoring was stopped, the pause gate is
                        // closed, or a reader verified the device during the wait.
                        if (monitorToken.IsCancellationRequested || PauseGate.IsPaused || device.IsVerified)
                        {
                            return;
                        }

                        Logger.Info(
                            StringTable.CachedString13677() + device.DeviceId + StringTable.PhysicalKeyLabel() + device.PhysicalKey,
                            StringTable.EnsureMonitoringMember(),
                            StringTable.SourceFile(),
                            1002);
                        // Stops this generation's path readers before scheduling. The verification
                        // later calls EnsureMonitoring, which starts a fresh generation.
                        device.StopMonitoring();
                        ScheduleVerification(device);
                    }
                    catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
                    {
                    }
                    finally
                    {
                        // Runs on every exit. The generation check inside ReleaseReader turns it
                        // into a no-op once a newer generation has started or monitoring was
                        // stopped.
                        device.ReleaseReader(generation);
                    }
                }, CancellationToken.None);
            }

            // TryAddReader is checked for each path. If monitoring is stopped while this loop
            // runs, or cleared because every reader so far has exited, the remaining paths get no
            // reader.
            foreach (var path in paths)
            {
                if (device.TryAddReader(generation))
                {
                    // Task.Run gets CancellationToken.None so the delegate always runs and reaches
                    // its finally, which releases the reader count; the monitor token is what
                    // stops it.
                    Task.Run(() => MonitorPath(device, path, generation, monitorToken), CancellationToken.None);
                }
            }
        }

        /// <summary>
        /// Stops the readers of a primary device whose last decoded report is two minutes old or
        /// older. A device that never reported, or is not both verified and reported, is left
        /// alone.
        /// </summary>
        private static void ExpireStaleReport(PhysicalDeviceState device, string reason)
        {
            if (!device.IsNormalReportOverdue(NormalBatteryProductTimeout))
            {
                return;
            }

            // The log shows the last report time, or the never label when there is none.
            var lastReport = device.LastNormalBatteryReportUtc?.ToString(StringTable.TimestampFormat()) ?? StringTable.NeverLabel();
            Logger.Info(
                $"{StringTable.NormalReportExpired()}{reason}{StringTable.DeviceIdLabel()}{device.DeviceId}{StringTable.PhysicalKeyLabel()}{device.PhysicalKey}{StringTable.LastReportLabel()}{lastReport}",
                StringTable.ExpireStaleReportMember(),
                StringTable.SourceFile(),
                1039);
            device.StopMonitoring();
        }

        /// <summary>
        /// Arms one delayed verification retry for an unverified primary device; after the
        /// attempt's delay it restarts monitoring through EnsureMonitoring. TryScheduleVerification
        /// refuses while another retry is pending, so at most one waits at a time.
        /// </summary>
        private void ScheduleVerification(PhysicalDeviceState device)
        {
            if (Volatile.Read(ref _disposed) != 0 || device.IsVerified)
            {
                return;
            }

            // Attempt 1 waits 30 s; attempt 2, armed after the next watchdog timeout, waits 60 s,
            // as do all later attempts.
            if (!device.TryScheduleVerification(M900VerificationJitter, M900VerificationInitialDelay, out var token, out var generation, out var delay, out var attempt))
            {
                return;
            }

            Logger.Info(
                $"{StringTable.VerificationScheduled()}{device.DeviceId}{StringTable.PhysicalKeyLabel()}{device.PhysicalKey}{StringTable.VerificationAttemptLabel()}{attempt}{StringTable.DelayLabel()}{(int)delay.TotalMilliseconds}",
                StringTable.ScheduleVerificationMember(),
                StringTable.SourceFile(),
                1061);

            Task.Run(async () =>
            {
                try
                {
                    // CancelVerification cancels this token, so a path change, a successful read
                    // or a new monitoring start ends the wait early.
                    await Task.Delay(delay, token).ConfigureAwait(false);
                    if (token.IsCancellationRequested || Volatile.Read(ref _disposed) != 0 || device.IsVerified)
                    {
                        return;
                    }

                    // Confirms that this task still owns the current verification generation and
                    // clears the pending source, which lets the next attempt be armed later; an
                    // outdated task returns here.
                    if (!device.TryCompleteVerification(generation))
                    {
                        return;
                    }

                    Logger.Info(
                        $"{StringTable.CachedString13678()}{device.DeviceId}{StringTable.PhysicalKeyLabel()}{device.PhysicalKey}{StringTable.VerificationAttemptLabel()}{attempt}",
                        StringTable.ScheduleVerificationMember(),
                        StringTable.SourceFile(),
                        1079);
                    // Restarts readers on the current monitor paths. If the device is still
                    // unverified, this also restarts the watchdog for the next attempt.
                    EnsureMonitoring(device);
                }
                catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
                {
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    Logger.Warn(
                        $"{StringTable.CachedString13679()}{device.DeviceId}{StringTable.PhysicalKeyLabel()}{device.PhysicalKey}{StringTable.ExceptionLabel()}{ex.GetType().Name}{StringTable.MessageSeparator()}{ex.Message}",
                        StringTable.ScheduleVerificationMember(),
                        StringTable.SourceFile(),
                        1088);
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Reader loop for one primary path within one monitoring generation. It finds the HID by
        /// path again, checks vendor, product and input size, opens it with a 200 ms timeout, and
        /// reads until the monitor token is cancelled or another path holds the lock. A decoded
        /// report locks the path if none is locked, marks the device verified and publishes.
        /// Timeouts, empty reads and undecodable reports each give ReportIfStale a chance to flag
        /// silence.
        /// </summary>
        private void MonitorPath(PhysicalDeviceState device, string path, int generation, CancellationToken ct)
        {
            try
            {
                // Blocks while the pause gate is closed, before any device access.
                PauseGate.WaitWhilePaused(ct);
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                // A path other than the locked one gets no reader.
                if (device.HasLockedPath && !device.IsLockedPath(path))
                {
                    return;
                }

                // Only the path string is passed in, so the HID is looked up by enumerating again;
                // an interface that has vanished returns null and the reader exits.
                var hid = FindDeviceByPath(path);
                // The same filter GroupPrimaryDevices applies, checked again against the current
                // enumeration.
                if (hid == null || hid.VendorID != 0x1D57 || !DeluxProtocol.IsPrimaryProduct(hid.ProductID) || hid.GetMaxInputReportLength() < 5)
                {
                    return;
                }

                try
                {
                    PauseGate.WaitWhilePaused(ct);
                    using var stream = hid.Open();
                    stream.ReadTimeout = 200;
                    // The buffer is at least 5 bytes, the minimum input length accepted above.
                    var buffer = new byte[Math.Max(hid.GetMaxInputReportLength(), 5)];
                    while (!ct.IsCancellationRequested)
                    {
                        // Checked on every iteration, so readers on other paths exit once any path
                        // takes the lock.
                        if (device.HasLockedPath && !device.IsLockedPath(path))
                        {
                            return;
                        }

                        int read;
                        try
                        {
                            read = stream.Read(buffer, 0, buffer.Length);
                        }
                        catch (TimeoutException)
                        {
                            // A timeout keeps the loop going and lets ReportIfStale flag a device
                            // that has been silent for 20 s.
                            ReportIfStale(device);
                            continue;
                        }
                        catch (Exception ex) when (ex is not PauseBlockedException)
                        {
                            // Any other read error ends this reader. The finally releases it, and
                            // if it was the last reader, monitoring is cleared.
                            return;
                        }

                        if (read <= 0)
                        {
                            ReportIfStale(device);
                        }
                        else if (!TryParsePrimaryReport(buffer, read, out var reading, out var rawLevel, out var reason))
                        {
                            if (!string.IsNullOrEmpty(reason))
                            {
                                Logger.Debug(
                                    $"{StringTable.PrimaryDecodeRejected()}{device.DeviceId}{StringTable.PhysicalKeyLabel()}{device.PhysicalKey}{StringTable.PathLabel()}{path}{StringTable.ReasonLabel()}{reason}",
                                    StringTable.MonitorPathMember(),
                                    StringTable.SourceFile(),
                                    1159);
                            }

                            // Rejections without a reason are not logged but still count toward
                            // the staleness check.
                            ReportIfStale(device);
                        }
                        else
                        {
                            // The first decode on any path wins the lock. TryLockPath is atomic,
                            // so when two paths decode at once, only one succeeds.
                            if (!device.HasLockedPath && device.TryLockPath(path))
                            {
                                Logger.Info(
                                    $"{StringTable.PathLocked()}{device.DeviceId}{StringTable.PhysicalKeyLabel()}{device.PhysicalKey}{StringTable.ProductLabel()}{hid.ProductID.ToString(StringTable.HexFormat())}{StringTable.PathLabel()}{path}{StringTable.RawLevelLabel()}{rawLevel}",
                                    StringTable.MonitorPathMember(),
                                    StringTable.SourceFile(),
                                    1168);
                            }

                            // The reader that lost such a race exits here without publishing.
                            if (device.HasLockedPath && !device.IsLockedPath(path))
                            {
                                return;
                            }

                            // Verified and UiReported are set before publishing, because
                            // TryMarkStale and IsNormalReportOverdue both require them.
                            device.IsVerified = true;
                            device.UiReported = true;
                            device.LastSeenProductId = (ushort)hid.ProductID;
                            // Drops any pending verification and its attempt count, so a later
                            // failure starts again at the 30 s first delay.
                            device.CancelVerification(true);
                            PublishPrimaryReading(device, reading);
                        }
                    }
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                }
            }
            finally
            {
                // Releases against the generation captured at start; after StopMonitoring or a
                // newer generation this changes nothing.
                device.ReleaseReader(generation);
            }
        }

        /// <summary>
        /// Records the report time, upserts percentage and charging state, and, once a round has
        /// been stamped, notifies the context for that round.
        /// </summary>
        private void PublishPrimaryReading(PhysicalDeviceState device, BatteryReading reading)
        {
            // Marked before the context check, so overdue and stale tracking still advances while
            // no context is set. It also re-arms the one-shot stale flag.
            device.MarkNormalReport(DateTimeOffset.UtcNow);
            // Read once into a local, so the null check and the calls below use the same context
            // even if another thread replaces the field.
            var context = m_context;
            if (context == null)
            {
                return;
            }

            context.UpsertDevice(
                device.DisplayName,
                device.DeviceId,
                reading.Percent,
                reading.IsCharging ? StringTable.ChargingState() : StringTable.ConnectedState(),
                DeviceSource.Delux,
                false,
                false,
                false,
                reading.IsCharging,
                false,
                null);
            // Round notification only after ReportValueAsync has stamped a round id.
            var roundId = device.LatestRoundId;
            if (roundId > 0)
            {
                context.NotifyBatteryLevel(device.DeviceId, roundId);
            }
        }

        /// <summary>
        /// Publishes one flagged connected update when a verified, reported primary device has been
        /// silent for 20 s. TryMarkStale lets this fire once per silence, until the next decoded
        /// report.
        /// </summary>
        private void ReportIfStale(PhysicalDeviceState device)
        {
            var context = m_context;
            if (context == null)
            {
                return;
            }

            // Last report at t=0, check at t=25 s: 25 s is at least 20 s and not yet flagged, so
            // it returns true. At t=30 s the flag is already set and it returns false.
            if (!device.TryMarkStale(M800VerificationIndividualTimeout, DateTimeOffset.UtcNow, out var elapsed))
            {
                return;
            }

            Logger.Info(
                $"{StringTable.StaleReportPrefix()}{elapsed.TotalSeconds.ToString(StringTable.SecondsFormat())}{StringTable.StaleDeviceLabel()}{device.DeviceId}{StringTable.PhysicalKeyLabel()}{device.PhysicalKey}",
                StringTable.ReportIfStaleMember(),
                StringTable.SourceFile(),
                1238);
            // Publishes the flagged connected update, then a round notification once a round id
            // has been stamped.
            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, device.DisplayName, device.DeviceId, DeviceSource.Delux, StringTable.ConnectedState());
            var roundId = device.LatestRoundId;
            if (roundId > 0)
            {
                context.NotifyBatteryLevel(device.DeviceId, roundId);
            }
        }

        /// <summary>
        /// Removes primary devices absent from presentKeys, stopping their readers and pending
        /// verification first. Only devices that were shown are removed from the context.
        /// </summary>
        private void PrunePrimaryDevices(IReadOnlySet<string> presentKeys)
        {
            foreach (var pair in m_devices)
            {
                // A ConcurrentDictionary allows removal while it is being enumerated, and
                // TryRemove succeeds only for the caller that actually removes the key.
                if (!presentKeys.Contains(pair.Key) && m_devices.TryRemove(pair.Key, out var device))
                {
                    device.StopMonitoring();
                    device.CancelVerification(false);
                    Logger.Info(
                        $"{StringTable.PrimaryDevicePruned()}{device.DeviceId}{StringTable.PhysicalKeyLabel()}{device.PhysicalKey}{StringTable.DisplayNameLabel()}{device.DisplayName}",
                        StringTable.PrunePrimaryMember(),
                        StringTable.SourceFile(),
                        1261);
                    // Devices never published to the context are not removed from it.
                    if (device.UiReported)
                    {
                        m_context?.RemoveDevice(device.DeviceId);
                    }
                }
            }
        }

        /// <summary>
        /// Legacy prune. Legacy state holds no readers or timers, so removal is followed only by
        /// RemoveDevice for devices that were shown.
        /// </summary>
        private void PruneLegacyDevices(IReadOnlySet<string> presentKeys)
        {
            foreach (var pair in m_legacyDevices)
            {
                if (!presentKeys.Contains(pair.Key) && m_legacyDevices.TryRemove(pair.Key, out var device))
                {
                    Logger.Info(
                        StringTable.LegacyDevicePruned() + device.DeviceId + StringTable.DisplayNameLabel() + device.DisplayName,
                        StringTable.PruneLegacyMember(),
                        StringTable.SourceFile(),
                        1282);
                    if (device.UiReported)
                    {
                        m_context?.RemoveDevice(device.DeviceId);
                    }
                }
            }
        }

        /// <summary>
        /// Third-family prune. With a single fixed key, the tracked device goes away only when no
        /// third interface is enumerated at all.
        /// </summary>
        private void PruneThirdDevices(IReadOnlySet<string> presentKeys)
        {
            foreach (var pair in m_thirdDevices)
            {
                if (!presentKeys.Contains(pair.Key) && m_thirdDevices.TryRemove(pair.Key, out var device))
                {
                    Logger.Info(
                        StringTable.ThirdDevicePruned() + device.DeviceId + StringTable.DisplayNameLabel() + device.DisplayName,
                        StringTable.PruneThirdMember(),
                        StringTable.SourceFile(),
                        1303);
                    if (device.UiReported)
                    {
                        m_context?.RemoveDevice(device.DeviceId);
                    }
                }
            }
        }

        /// <summary>
        /// Variant prune with the same rule: RemoveDevice only for devices that were shown.
        /// </summary>
        private void PruneVariantDevices(IReadOnlySet<string> presentKeys)
        {
            foreach (var pair in m_variantDevices)
            {
                if (!presentKeys.Contains(pair.Key) && m_variantDevices.TryRemove(pair.Key, out var device))
                {
                    Logger.Info(
                        StringTable.VariantDevicePruned() + device.DeviceId + StringTable.DisplayNameLabel() + device.DisplayName,
                        StringTable.PruneVariantMember(),
                        StringTable.SourceFile(),
                        1324);
                    if (device.UiReported)
                    {
                        m_context?.RemoveDevice(device.DeviceId);
                    }
                }
            }
        }

        /// <summary>
        /// Primary grouping. It keeps USB HID interfaces that pass the vendor and primary-product
        /// filter and have an input report of at least 5 bytes, groups them by resolved physical
        /// key, and sorts each group by score, then product ID, then path. Because of these
        /// filters, every grouped interface earns the first +300 in GetPrimaryCandidateScore.
        /// </summary>
        private static Dictionary<string, List<HidDevice>> GroupPrimaryDevices(IReadOnlyDictionary<string, Guid> deviceIds)
        {
            return DeviceList.Local.GetHidDevices()
                .Where(d => d.VendorID == 0x1D57)
                .Where(d => DeluxProtocol.IsPrimaryProduct(d.ProductID))
                .Where(DeviceScanner.IsUsbDevice)
                .Where(d => d.GetMaxInputReportLength() >= 5)
                .GroupBy(d => DeviceScanner.ResolveDeviceKey(d, deviceIds), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(GetPrimaryCandidateScore)
                        .ThenBy(d => d.ProductID)
                        .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each legacy group is keyed by the legacy prefix combined with the resolved physical key.
        /// No size filter applies here; undersized interfaces are rejected later by
        /// TryReadLegacyCandidate.
        /// </summary>
        private static Dictionary<string, List<HidDevice>> GroupLegacyDevices(IReadOnlyDictionary<string, Guid> deviceIds)
        {
            return DeviceList.Local.GetHidDevices()
                .Where(d => DeluxProtocol.IsLegacyProduct(d.VendorID, d.ProductID))
                .Where(DeviceScanner.IsUsbDevice)
                .GroupBy(d => DeviceScanner.ResolveDeviceKey(d, deviceIds), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => DeviceScanner.CombineKey(StringTable.LegacyKeyPrefix(), g.Key),
                    g => g.OrderByDescending(GetLegacyCandidateScore)
                        .ThenBy(d => d.ProductID)
                        .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every third-family interface gets the one key from GetThirdDeviceKey, whatever physical
        /// device it belongs to, so several such devices collapse into one group and one tracked
        /// state.
        /// </summary>
        private static Dictionary<string, List<HidDevice>> GroupThirdDevices(IReadOnlyDictionary<string, Guid> deviceIds)
        {
            return DeviceList.Local.GetHidDevices()
                .Where(d => DeluxProtocol.IsThirdProduct(d.VendorID, d.ProductID))
                .Where(DeviceScanner.IsUsbDevice)
                .GroupBy(d => GetThirdDeviceKey(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(GetThirdCandidateScore)
                        .ThenBy(d => d.ProductID)
                        .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Variant grouping: prefixed physical key, each group sorted by variant score and then
        /// path.
        /// </summary>
        private static Dictionary<string, List<HidDevice>> GroupVariantDevices(IReadOnlyDictionary<string, Guid> deviceIds)
        {
            return DeviceList.Local.GetHidDevices()
                .Where(d => DeluxProtocol.IsVariantProduct(d.VendorID, d.ProductID))
                .Where(DeviceScanner.IsUsbDevice)
                .GroupBy(d => DeviceScanner.ResolveDeviceKey(d, deviceIds), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => DeviceScanner.CombineKey(StringTable.VariantKeyPrefix(), g.Key),
                    g => g.OrderByDescending(GetVariantCandidateScore)
                        .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Constant key built from a label and fixed vendor and product values; it does not depend
        /// on the device.
        /// </summary>
        private static string GetThirdDeviceKey()
        {
            return BatteryTextFormatter.FormatDeviceStatus(StringTable.ThirdKeyLabel(), 0x3554, 0xFB26);
        }

        /// <summary>
        /// Enumerates afresh on every call. Returns null when no interface has the path or when
        /// enumeration throws.
        /// </summary>
        private static HidDevice FindDeviceByPath(string path)
        {
            try
            {
                return DeviceList.Local.GetHidDevices().FirstOrDefault(d => string.Equals(d.DevicePath, path, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes a primary input report of the given length against the primary header. On
        /// failure, reason explains the rejection and reading stays default.
        /// </summary>
        private static bool TryParsePrimaryReport(byte[] buffer, int length, out BatteryReading reading, out int rawLevel, out string reason)
        {
            reading = default;
            if (!ReportParser.TryParseBatteryReport(buffer, length, DeluxProtocol.M900ProReportHeader, out var status, out rawLevel, out reason))
            {
                return false;
            }

            reading = new BatteryReading(status.Percent, status.IsCharging);
            return true;
        }

        /// <summary>
        /// Ranks primary interfaces. Input 8 (+200), primary product (+100), a name without
        /// Bluetooth tokens (+12) that contains a keyword (+20) scores 332. The same interface with
        /// a Bluetooth token in both name and path scores 200+100-40+20-30 = 250. One specific
        /// product ID adds another 20.
        /// </summary>
        private static int GetPrimaryCandidateScore(HidDevice device)
        {
            var score = 0;
            var path = device.DevicePath ?? string.Empty;
            var productName = GetProductName(device);
            if (device.GetMaxInputReportLength() >= 5)
            {
                score += 200;
            }

            if (DeluxProtocol.IsPrimaryProduct(device.ProductID))
            {
                score += 100;
            }

            if (device.ProductID == 0xFA60)
            {
                score += 20;
            }

            if (!string.IsNullOrWhiteSpace(productName))
            {
                if (!IsBluetoothModeName(productName))
                {
                    score += 12;
                }
                else
                {
                    score -= 40;
                }

                if (productName.IndexOf(StringTable.VendorNameKeyword(), StringComparison.OrdinalIgnoreCase) >= 0 || productName.IndexOf(StringTable.ProductNameKeyword(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 20;
                }
            }

            if (IsBluetoothModeName(path))
            {
                score -= 30;
            }

            return score;
        }

        /// <summary>
        /// Ranks legacy interfaces on the same sizes TryReadLegacyCandidate requires. Output 64
        /// (+120), input 10 (+100), legacy product (+80), keyword in the name (+20) and the vendor
        /// path token (+4) give 324; output 32 alone drops that to 204.
        /// </summary>
        private static int GetLegacyCandidateScore(HidDevice device)
        {
            var score = 0;
            var path = device.DevicePath ?? string.Empty;
            var productName = GetProductName(device);
            if (device.GetMaxOutputReportLength() >= 64)
            {
                score += 120;
            }

            if (device.GetMaxInputReportLength() >= 10)
            {
                score += 100;
            }

            if (DeluxProtocol.IsLegacyProduct(device.VendorID, device.ProductID))
            {
                score += 80;
            }

            if (productName.IndexOf(StringTable.VendorNameKeyword(), StringComparison.OrdinalIgnoreCase) >= 0 || productName.IndexOf(StringTable.ProductNameKeyword(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 20;
            }

            if (path.IndexOf(StringTable.VendorPathToken(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 4;
            }

            if (path.IndexOf(StringTable.ProductPathToken(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 2;
            }

            return score;
        }

        /// <summary>
        /// Third-family ranking with the same structure as the legacy one and this family's size
        /// minimums: output 17 adds 120, input 8 adds 100.
        /// </summary>
        private static int GetThirdCandidateScore(HidDevice device)
        {
            var score = 0;
            var path = device.DevicePath ?? string.Empty;
            var productName = GetProductName(device);
            if (device.GetMaxOutputReportLength() >= 17)
            {
                score += 120;
            }

            if (device.GetMaxInputReportLength() >= 8)
            {
                score += 100;
            }

            if (DeluxProtocol.IsThirdProduct(device.VendorID, device.ProductID))
            {
                score += 80;
            }

            if (productName.IndexOf(StringTable.VendorNameKeyword(), StringComparison.OrdinalIgnoreCase) >= 0 || productName.IndexOf(StringTable.ProductNameKeyword(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 20;
            }

            if (path.IndexOf(StringTable.VendorPathToken(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 4;
            }

            if (path.IndexOf(StringTable.ProductPathToken(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 2;
            }

            return score;
        }

        /// <summary>
        /// Variant ranking. A feature length of at least 33 bytes, the only size
        /// TryReadVariantCandidate checks, adds 200. A 33-byte feature report, a variant product
        /// and the vendor path token give 200+100+4 = 304.
        /// </summary>
        private static int GetVariantCandidateScore(HidDevice device)
        {
            var score = 0;
            var path = device.DevicePath ?? string.Empty;
            var productName = GetProductName(device);
            if (device.GetMaxFeatureReportLength() >= 33)
            {
                score += 200;
            }

            if (DeluxProtocol.IsVariantProduct(device.VendorID, device.ProductID))
            {
                score += 100;
            }

            if (productName.IndexOf(StringTable.VendorNameKeyword(), StringComparison.OrdinalIgnoreCase) >= 0 || productName.IndexOf(StringTable.VariantProductNameKeyword(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 20;
            }

            if (path.IndexOf(StringTable.VendorPathToken(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 4;
            }

            return score;
        }

        /// <summary>
        /// Prefixed id shared by PhysicalDeviceState.DeviceId and the candidate id of the primary
        /// registration.
        /// </summary>
        private static string GetPhysicalDeviceId(string physicalKey)
        {
            return DeviceScanner.CombineKey(StringTable.PhysicalKeyPrefix(), physicalKey);
        }

        /// <summary>
        /// Never returns null and swallows lookup errors, so the score functions can call IndexOf
        /// on the result directly.
        /// </summary>
        private static string GetProductName(HidDevice device)
        {
            try
            {
                return device.GetProductName() ?? string.Empty;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True when the text contains either Bluetooth token, compared case-insensitively; blank
        /// text gives false.
        /// </summary>
        private static bool IsBluetoothModeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return value.IndexOf(StringTable.BluetoothNameToken(), StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf(StringTable.BluetoothAltNameToken(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Hex dump for logs: the bytes 0x01 and 0xAB become "01 AB".
        /// </summary>
        private static string Bytes(IEnumerable<byte> bytes)
        {
            return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
        }

        /// <summary>
        /// Mutable per-device state for the polled families. Only SetCandidatePaths takes the lock;
        /// the flags and properties are plain auto-properties read and written without it.
        /// </summary>
        private sealed class DeviceState
        {
            private readonly object m_lock = new object();
            private string[] m_candidatePaths = Array.Empty<string>();

            public DeviceState(string deviceId, string displayName)
            {
                DeviceId = deviceId;
                DisplayName = displayName;
            }

            public string DeviceId { get; }

            public string DisplayName { get; set; }

            /// <summary>
            /// Path that last produced a decoded reading. The ordering functions try it first, and
            /// SetCandidatePaths clears it once it is no longer a candidate.
            /// </summary>
            public string PreferredDevicePath { get; set; }

            /// <summary>
            /// Third family only: the product ID of the top-ranked interface, replaced by the ID of
            /// the interface that answered.
            /// </summary>
            public ushort LastSeenProductId { get; set; }

            /// <summary>
            /// Third family only: reset to its default on every scan and refresh, then resolved
            /// from the interface that answered.
            /// </summary>
            public ushort CanonicalProductId { get; set; }

            /// <summary>
            /// Set after the first successful read and never cleared in this class; it selects the
            /// flagged-update branch in refresh rounds.
            /// </summary>
            public bool IsVerified { get; set; }

            /// <summary>
            /// True once the device has been published to the context; pruning calls RemoveDevice
            /// only for such devices.
            /// </summary>
            public bool UiReported { get; set; }

            /// <summary>
            /// Stores a filtered, de-duplicated copy of paths and drops the preferred path if it
            /// vanished: preferred B with new paths [A, C] clears it.
            /// </summary>
            public void SetCandidatePaths(string[] paths)
            {
                lock (m_lock)
                {
                    m_candidatePaths = paths
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    if (!string.IsNullOrEmpty(PreferredDevicePath) && !m_candidatePaths.Contains(PreferredDevicePath, StringComparer.OrdinalIgnoreCase))
                    {
                        PreferredDevicePath = null;
                    }
                }
            }
        }

        /// <summary>
        /// Lock-protected state for one primary physical device: candidate paths, an optional
        /// locked path, the current monitoring and verification cancellation sources with their
        /// generation counters, the reader count and the report timestamps. Generation numbers let
        /// tasks from an earlier monitoring or verification session detect that they are outdated.
        /// </summary>
        private sealed class PhysicalDeviceState
        {
            private readonly object m_lock = new object();
            /// <summary>
            /// Non-null and uncancelled while monitoring. Set by TryStartMonitoring; cleared by
            /// StopMonitoring, or by ReleaseReader when the last reader leaves.
            /// </summary>
            private CancellationTokenSource m_monitorCts;
            /// <summary>
            /// Non-null while a verification retry is pending.
            /// </summary>
            private CancellationTokenSource m_verificationCts;
            /// <summary>
            /// Incremented by each successful TryStartMonitoring; readers and the watchdog capture
            /// it.
            /// </summary>
            private int m_monitorGeneration;
            /// <summary>
            /// Incremented when a verification is scheduled or cancelled, so a cancelled task's
            /// TryCompleteVerification fails.
            /// </summary>
            private int m_verificationGeneration;
            /// <summary>
            /// Readers registered in the current generation; reset to 0 on start and on stop.
            /// </summary>
            private int m_activeReaders;
            /// <summary>
            /// Verifications scheduled since the last reset; a value of 1 selects the first-attempt
            /// delay.
            /// </summary>
            private int m_verificationAttempts;
            private string[] m_candidatePaths = Array.Empty<string>();
            /// <summary>
            /// Path whose report decoded first; null or blank means unlocked.
            /// </summary>
            private string m_lockedPath;
            private DateTimeOffset? m_lastNormalBatteryReportUtc;
            /// <summary>
            /// One-shot flag so each silence is flagged once, until MarkNormalReport clears it.
            /// </summary>
            private bool m_staleReported;

            public PhysicalDeviceState(string physicalKey, string deviceId)
            {
                PhysicalKey = physicalKey;
                DeviceId = deviceId;
            }

            public string PhysicalKey { get; }

            public string DeviceId { get; }

            public string DisplayName { get; set; } = StringTable.DefaultDisplayName();

            public ushort LastSeenProductId { get; set; }

            public bool IsVerified { get; set; }

            public bool UiReported { get; set; }

            /// <summary>
            /// 0 until the first ReportValueAsync; the publish paths skip round notification while
            /// it is 0.
            /// </summary>
            public int LatestRoundId { get; set; }

            public DateTimeOffset? LastNormalBatteryReportUtc
            {
                get
                {
                    lock (m_lock)
                    {
                        return m_lastNormalBatteryReportUtc;
                    }
                }
            }

            /// <summary>
            /// Returns a copy, so callers cannot change the stored array.
            /// </summary>
            public string[] CandidatePaths
            {
                get
                {
                    lock (m_lock)
                    {
                        return m_candidatePaths.ToArray();
                    }
                }
            }

            public string LockedPath
            {
                get
                {
                    lock (m_lock)
                    {
                        return m_lockedPath;
                    }
                }
            }

            public bool HasLockedPath
            {
                get
                {
                    lock (m_lock)
                    {
                        return !string.IsNullOrWhiteSpace(m_lockedPath);
                    }
                }
            }

            /// <summary>
            /// True only while a source exists and has not been cancelled.
            /// </summary>
            public bool IsMonitoring
            {
                get
                {
                    lock (m_lock)
                    {
                        return m_monitorCts != null && !m_monitorCts.IsCancellationRequested;
                    }
                }
            }

            /// <summary>
            /// Records a decoded report and re-arms the stale flag under the same lock TryMarkStale
            /// uses.
            /// </summary>
            public void MarkNormalReport(DateTimeOffset timestamp)
            {
                lock (m_lock)
                {
                    m_lastNormalBatteryReportUtc = timestamp;
                    m_staleReported = false;
                }
            }

            /// <summary>
            /// Requires a verified, reported device with a previous report. Returns true at most
            /// once per silence, once the threshold has passed.
            /// </summary>
            public bool TryMarkStale(TimeSpan threshold, DateTimeOffset now, out TimeSpan elapsed)
            {
                lock (m_lock)
                {
                    elapsed = TimeSpan.Zero;
                    if (!IsVerified || !UiReported || !m_lastNormalBatteryReportUtc.HasValue)
                    {
                        return false;
                    }

                    elapsed = now - m_lastNormalBatteryReportUtc.Value;
                    if (elapsed < threshold || m_staleReported)
                    {
                        return false;
                    }

                    m_staleReported = true;
                    return true;
                }
            }

            /// <summary>
            /// False without verification, UI report or timestamp; otherwise compares the report's
            /// age with timeout, so exactly 2 min already counts as overdue.
            /// </summary>
            public bool IsNormalReportOverdue(TimeSpan timeout)
            {
                lock (m_lock)
                {
                    if (!IsVerified || !UiReported || !m_lastNormalBatteryReportUtc.HasValue)
                    {
                        return false;
                    }

                    return DateTimeOffset.UtcNow - m_lastNormalBatteryReportUtc.Value >= timeout;
                }
            }

            /// <summary>
            /// Unlocked: every candidate. Locked: the candidates equal to the locked path, or the
            /// locked path alone when it is not among them. Candidates [A, B] with lock b give [B];
            /// candidates [A] with lock B give [B].
            /// </summary>
            public string[] GetMonitorPaths()
            {
                lock (m_lock)
                {
                    if (string.IsNullOrWhiteSpace(m_lockedPath))
                    {
                        return m_candidatePaths.ToArray();
                    }

                    return m_candidatePaths.Where(IsLockedPathMatch).DefaultIfEmpty(m_lockedPath).ToArray();
                }
            }

            /// <summary>
            /// Stores the array as given (null becomes empty) and reports whether it differs from
            /// the previous list, compared in order and case-insensitively.
            /// </summary>
            public bool SetCandidatePaths(string[] paths)
            {
                if (paths == null)
                {
                    paths = Array.Empty<string>();
                }

                lock (m_lock)
                {
                    var changed = !PathsEqual(m_candidatePaths, paths);
                    m_candidatePaths = paths;
                    return changed;
                }
            }

            /// <summary>
            /// Starts a new generation unless an uncancelled source exists. The previous source, if
            /// any, is disposed, the generation increments and the reader count resets. On refusal,
            /// the current token and generation are still returned.
            /// </summary>
            public bool TryStartMonitoring(out CancellationToken token, out int generation)
            {
                lock (m_lock)
                {
                    if (m_monitorCts != null && !m_monitorCts.IsCancellationRequested)
                    {
                        token = m_monitorCts.Token;
                        generation = m_monitorGeneration;
                        return false;
                    }

                    m_monitorCts?.Dispose();
                    m_monitorCts = new CancellationTokenSource();
                    m_monitorGeneration++;
                    m_activeReaders = 0;
                    token = m_monitorCts.Token;
                    generation = m_monitorGeneration;
                    return true;
                }
            }

            /// <summary>
            /// Arms a new verification unless the device is verified or one is already pending.
            /// Each success increments both generation and attempt; the first attempt gets
            /// firstDelay and every later one gets retryDelay.
            /// </summary>
            public bool TryScheduleVerification(
                TimeSpan firstDelay,
                TimeSpan retryDelay,
                out CancellationToken token,
                out int generation,
                out TimeSpan delay,
                out int attempt)
            {
                lock (m_lock)
                {
                    token = CancellationToken.None;
                    generation = 0;
                    delay = TimeSpan.Zero;
                    attempt = 0;
                    if (IsVerified || m_verificationCts != null && !m_verificationCts.IsCancellationRequested)
                    {
                        return false;
                    }

                    m_verificationCts?.Dispose();
                    m_verificationCts = new CancellationTokenSource();
                    m_verificationGeneration++;
                    m_verificationAttempts++;
                    token = m_verificationCts.Token;
                    generation = m_verificationGeneration;
                    attempt = m_verificationAttempts;
                    delay = attempt == 1 ? firstDelay : retryDelay;
                    return true;
                }
            }

            /// <summary>
            /// Succeeds only for the current generation with a live pending source, which it
            /// detaches and disposes outside the lock. Afterwards nothing is pending, so the next
            /// verification can be scheduled.
            /// </summary>
            public bool TryCompleteVerification(int generation)
            {
                CancellationTokenSource cts = null;
                lock (m_lock)
                {
                    if (m_verificationGeneration != generation || m_verificationCts == null || m_verificationCts.IsCancellationRequested)
                    {
                        return false;
                    }

                    cts = m_verificationCts;
                    m_verificationCts = null;
                }

                if (cts != null)
                {
                    try
                    {
                        cts.Dispose();
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                    }
                }

                return true;
            }

            /// <summary>
            /// Counts a reader only for the current, uncancelled generation. An outdated or stopped
            /// generation is refused, so its task is never started.
            /// </summary>
            public bool TryAddReader(int generation)
            {
                lock (m_lock)
                {
                    if (m_monitorCts == null || m_monitorCts.IsCancellationRequested || m_monitorGeneration != generation)
                    {
                        return false;
                    }

                    m_activeReaders++;
                    return true;
                }
            }

            /// <summary>
            /// Ignores releases from other generations. When the count reaches 0 while monitoring
            /// is still live, the source is detached and disposed without being cancelled, so
            /// IsMonitoring turns false and the next EnsureMonitoring starts afresh.
            /// </summary>
            public void ReleaseReader(int generation)
            {
                CancellationTokenSource cts = null;
                lock (m_lock)
                {
                    if (m_monitorGeneration != generation)
                    {
                        return;
                    }

                    if (m_activeReaders > 0)
                    {
                        m_activeReaders--;
                    }

                    if (m_activeReaders == 0 && m_monitorCts != null && !m_monitorCts.IsCancellationRequested)
                    {
                        cts = m_monitorCts;
                        m_monitorCts = null;
                    }
                }

                if (cts != null)
                {
                    try
                    {
                        cts.Dispose();
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                    }
                }
            }

            /// <summary>
            /// Cancels and disposes any pending verification and bumps the generation, so that
            /// verification's task fails TryCompleteVerification. resetAttempts zeroes the count
            /// even when nothing was pending. Returns whether a verification was pending.
            /// </summary>
            public bool CancelVerification(bool resetAttempts)
            {
                CancellationTokenSource cts = null;
                lock (m_lock)
                {
                    if (resetAttempts)
                    {
                        m_verificationAttempts = 0;
                    }

                    if (m_verificationCts == null)
                    {
                        return false;
                    }

                    try
                    {
                        m_verificationCts.Cancel();
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                    }

                    cts = m_verificationCts;
                    m_verificationCts = null;
                    m_verificationGeneration++;
                }

                if (cts != null)
                {
                    try
                    {
                        cts.Dispose();
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                    }
                }

                return true;
            }

            /// <summary>
            /// Cancels the monitor token so readers and the watchdog exit, then detaches and
            /// disposes the source and zeroes the reader count. The generation stays the same, and
            /// later ReleaseReader calls for it find nothing to clear.
            /// </summary>
            public void StopMonitoring()
            {
                CancellationTokenSource cts = null;
                lock (m_lock)
                {
                    if (m_monitorCts == null)
                    {
                        return;
                    }

                    try
                    {
                        m_monitorCts.Cancel();
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                    }

                    cts = m_monitorCts;
                    m_monitorCts = null;
                    m_activeReaders = 0;
                }

                if (cts != null)
                {
                    try
                    {
                        cts.Dispose();
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                    }
                }
            }

            /// <summary>
            /// Takes the lock only when none is held, and refuses blank paths. Returns whether this
            /// call took the lock.
            /// </summary>
            public bool TryLockPath(string path)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }

                lock (m_lock)
                {
                    if (!string.IsNullOrWhiteSpace(m_lockedPath))
                    {
                        return false;
                    }

                    m_lockedPath = path;
                    return true;
                }
            }

            /// <summary>
            /// Case-insensitive match against a locked path that is not blank.
            /// </summary>
            public bool IsLockedPath(string path)
            {
                lock (m_lock)
                {
                    return !string.IsNullOrWhiteSpace(m_lockedPath) && string.Equals(m_lockedPath, path, StringComparison.OrdinalIgnoreCase);
                }
            }

            /// <summary>
            /// Unlocks. The caller in StartScanAsync also stops monitoring, so readers restart over
            /// all candidates.
            /// </summary>
            public void ClearLockedPath()
            {
                lock (m_lock)
                {
                    m_lockedPath = null;
                }
            }

            /// <summary>
            /// Compares element by element, in order and case-insensitively: [a, B] equals [A, b]
            /// but not [B, A]. The same array instance returns true at once.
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

                for (var i = 0; i < left.Length; i++)
                {
                    if (!string.Equals(left[i], right[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Called from GetMonitorPaths while m_lock is held, so it reads m_lockedPath without
            /// taking the lock again.
            /// </summary>
            private bool IsLockedPathMatch(string path)
            {
                return string.Equals(path, m_lockedPath, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Primary reading passed from TryParsePrimaryReport to PublishPrimaryReading.
        /// </summary>
        private readonly record struct BatteryReading(int Percent, bool IsCharging);
    }
}
