/*
 * Finds HID interfaces with one vendor ID on USB, groups them by a physical key from
 * DeviceScanner, asks each group for a battery report and sends the results to the provider
 * context. StartScanAsync runs a full poll that creates entries, while ReportValueAsync runs a
 * rescan that refreshes only entries already held and tags them with a generation. Both passes
 * share _states: before reading they move verified entries whose key disappeared onto a matching
 * new key, and afterwards they drop entries whose key was not seen. A read walks TryReadBattery,
 * TryReadDevice, TryRunQuery and TryReadResponse, writing query frames and assembling input
 * reports until DeviceProtocol4 parses a report. A parsed report marks the entry verified and may
 * merge another entry with the same canonical PID into it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using App.Battery.Protocol;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using UsbCapture;

namespace App.Battery;

public sealed class HidBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// The one vendor ID accepted by IsTargetDevice; EnsureCanonicalDeviceId also builds canonical
    /// device IDs from it.
    /// </summary>
    private const int SiwotechVid = 0x1915;
    /// <summary>
    /// RankCandidateGroup ranks groups holding this PID or CompatiblePid highest, and
    /// EnsureCanonicalDeviceId gives only these two canonical PIDs a shared vendor/PID device ID.
    /// </summary>
    private const ushort PrimaryPid = 0x2336;
    private const ushort CompatiblePid = 0x232A;
    private const ushort ExcludedReceiverPid0801 = 0x0801;
    private const ushort ExcludedReceiverPid0734 = 0x0734;
    private const ushort ExcludedReceiverPid0725 = 0x0725;
    private const ushort ExcludedReceiverPid073D = 0x073D;
    /// <summary>
    /// HasReportCapacity compares this, or InitSequenceC's length if that is longer, against the
    /// output report length plus one extra byte.
    /// </summary>
    private const int MinCommandLength = 15;
    /// <summary>
    /// Serves twice: as the minimum length a special-model frame must exceed to count as a long
    /// frame, and as the offset where TryContinueFrame resumes the primary assembler.
    /// </summary>
    private const int UiticReportLength = 19;
    /// <summary>
    /// Floor for the read buffer size even when a device reports a smaller input length, and the
    /// threshold for the larger ScoreDevice bonuses.
    /// </summary>
    private const int BroadInputReportLength = 64;
    /// <summary>
    /// Capacity given to each FrameAssembler in TryReadResponse.
    /// </summary>
    private const int UsbInputProbeReportLength = 4096;
    /// <summary>
    /// Read timeout used only while DrainResponses runs; the previous timeout is restored
    /// afterwards.
    /// </summary>
    private const int InputReadTimeoutMs = 40;
    /// <summary>
    /// Idle gap in DrainResponses: draining stops once no report has arrived for this long since
    /// the start or since the last report.
    /// </summary>
    private const int SocketResponseDelayMs = 80;
    /// <summary>
    /// Hard cap on the total time DrainResponses spends reading.
    /// </summary>
    private const int SettleDelayMs = 250;
    /// <summary>
    /// Total time TryReadResponse waits for a parseable report on one query.
    /// </summary>
    private const int DurationMs = 5000;
    /// <summary>
    /// Pause after each prelude and query frame write; window steps use their own per-step delay
    /// instead.
    /// </summary>
    private const int InterQueryDelayMs = 20;
    /// <summary>
    /// Read timeout set right after opening a stream, so each blocking read in TryReadResponse
    /// returns within this time when the device is silent.
    /// </summary>
    private const int HandshakeGraceMs = 150;
    /// <summary>
    /// When reports have arrived but none looked like an answer, TryReadResponse gives up at the
    /// first timeout after this many milliseconds instead of waiting the full DurationMs.
    /// </summary>
    private const int FullFrameExtensionAfterFirstResponseMs = 800;
    private const string DongleProductName = "仁魔 2.4G Device";

    /// <summary>
    /// One DeviceEntry per physical key, kept across scans and compared case-insensitively.
    /// ConcurrentDictionary lets RemoveMissingDevices remove entries while enumerating it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceEntry> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last context passed to a public entry point. RemoveMissingDevices and ApplyDeviceIdentity
    /// use it because they have no context parameter; before the first call it is null, and
    /// removals are skipped through the null-conditional call.
    /// </summary>
    private IBatteryProviderContext? _context;

    public string Name => StringTable.bVm();

    /// <summary>
    /// The GUID scan runs asynchronously first, and the blocking HID work is then moved to the
    /// thread pool. PollOneCycle logs its own failures, but a PauseBlockedException escapes it and
    /// faults the returned task.
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken ct)
    {
        _context = context;
        var guidCache = await DeviceScanner.ScanGuidsAsync(ct).ConfigureAwait(false);
        await Task.Run(() => PollOneCycle(context, guidCache, ct), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same shape as StartScanAsync, except that RescanGeneration refreshes only entries already in
    /// _states and never creates new ones.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext context, int generation, CancellationToken ct)
    {
        _context = context;
        var guidCache = await DeviceScanner.ScanGuidsAsync(ct).ConfigureAwait(false);
        await Task.Run(() => RescanGeneration(context, generation, guidCache, ct), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Full poll: it may create entries for new keys, reports unverified ones once, and publishes
    /// readings for every group that answers.
    /// </summary>
    private void PollOneCycle(IBatteryProviderContext context, Dictionary<string, Guid> guidCache, CancellationToken ct)
    {
        try
        {
            var devices = DeviceList.Local
                .GetHidDevices()
                .Where(IsTargetDevice)
                .ToList();

            // Used only for logging here. Groups still contain interfaces that lack capacity, and
            // TryReadDevice rejects those one at a time.
            var eligibleDevices = devices
                .Where(HasReportCapacity)
                .ToList();

            Logger.Info($"{StringTable.GetString12862()}{SiwotechVid.ToString(StringTable.hW())}{StringTable.GetCachedString12609()}{devices.Count}{StringTable.GetString12863()}{eligibleDevices.Count}");
            // Diagnostic branches only: no matching device at all, or matches that all fail
            // HasReportCapacity, in which case each interface's report lengths are logged in PID
            // then path order.
            if (devices.Count == 0)
            {
                Logger.Info($"{StringTable.GetString12864()}{SiwotechVid.ToString(StringTable.hW())}{StringTable.GetString12865()}");
            }
            else if (eligibleDevices.Count == 0)
            {
                foreach (var device in devices.OrderBy(candidate => candidate.ProductID).ThenBy(candidate => candidate.DevicePath, StringComparer.OrdinalIgnoreCase))
                {
                    Logger.Info($"{StringTable.GetString12866()}{device.ProductID.ToString(StringTable.hW())}{StringTable.BSX()}{device.GetMaxInputReportLength()}{StringTable.BSN()}{device.GetMaxOutputReportLength()}{StringTable.BSn()}{device.GetMaxFeatureReportLength()}{StringTable.BSx()}{device.DevicePath}");
                }
            }

            // Within a group, interfaces are sorted by ScoreDevice, highest first, then by PID and
            // path. Groups are sorted by RankCandidateGroup and then by key, so for example a
            // group containing PrimaryPid (rank 2) is read before a special-model group (rank 1).
            var matchedGroups = devices
                .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, guidCache), StringComparer.OrdinalIgnoreCase)
                .Select(group => new DeviceGroup<string, List<HidDevice>>(group.Key, group
                    .OrderByDescending(ScoreDevice)
                    .ThenBy(device => device.ProductID)
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList()))
                .OrderByDescending(group => RankCandidateGroup(group.Devices))
                .ThenBy(group => group.PhysicalKey, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Runs before GetOrAdd, so a verified entry whose device now resolves to a new key is
            // carried over instead of a fresh unverified entry being created for that key.
            RebindMovedStates(
                matchedGroups.ToDictionary(group => group.PhysicalKey, group => group.Devices, StringComparer.OrdinalIgnoreCase),
                StringTable.GetString12867());

            // Holds every group key whether or not its read succeeds, so a device that stays
            // connected but does not answer keeps its entry.
            var foundKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Unverified entries that fail are published only after the loop, so entries that a
            // later group's promotion removes from _states are not reported.
            var registeredUnverifiedBySignature = new List<DeviceEntry>();

            foreach (var candidate in matchedGroups)
            {
                // Checked once per group; PauseBlockedException is excluded from the catch below
                // and aborts the whole poll.
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                var physicalKey = candidate.PhysicalKey;
                foundKeys.Add(physicalKey);
                var matched = candidate.Devices;

                // A new entry starts with an ID derived from its key; UpdateStateCandidateIdentity
                // may replace it with the canonical vendor/PID ID on the next line.
                var state = _states.GetOrAdd(physicalKey, key => new DeviceEntry(key, CreateDeviceId(key)));
                UpdateStateCandidateIdentity(state, matched);
                state.DisplayName = ResolveDisplayName(matched, state.CanonicalPid, state.LastJsonDeviceName);

                Logger.Info($"{StringTable.GetString12868()}{physicalKey}{StringTable.HK()}{state.DeviceId}{StringTable.GetString12869()}{matched.Count}{StringTable.bTZ()}{state.DisplayName}");

                // On a failed read: a verified entry gets a flagged update, an unverified entry
                // that was never reported is deferred, and an unverified entry already reported
                // gets nothing.
                if (!TryReadBattery(matched, state, ct, out var battery))
                {
                    if (state.IsVerified)
                    {
                        Logger.Info(string.Concat(StringTable.GetString12870(), state.DisplayName, StringTable.HK(), state.DeviceId));
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.Rawm, StringTable.Qz());
                        state.UiReported = true;
                    }
                    else if (!state.UiReported)
                    {
                        registeredUnverifiedBySignature.Add(state);
                    }

                    continue;
                }

                // Must run before UpsertDevice, because it may replace DeviceId and DisplayName
                // through promotion.
                ApplyVerifiedReport(physicalKey, state, matched, battery);
                state.UiReported = true;
                context.UpsertDevice(
                    state.DisplayName,
                    state.DeviceId,
                    battery.Percent,
                    battery.IsCharging ? StringTable.qA() : StringTable.Qz(),
                    DeviceSource.Rawm,
                    false,
                    false,
                    false,
                    battery.IsCharging,
                    false,
                    null);
                Logger.Info($"{StringTable.GetString12871()}{state.DisplayName}{StringTable.CDw()}{battery.ProductId.ToString(StringTable.hW())}{StringTable.bne()}{state.CanonicalPid.ToString(StringTable.hW())}{StringTable.afq()}{battery.Percent}{StringTable.BSE()}{battery.IsCharging}");
            }

            ReportRegisteredUnverifiedDevices(context, registeredUnverifiedBySignature);
            // Drops every entry whose key had no group in this pass, including entries that
            // RebindMovedStates left behind.
            RemoveMissingDevices(foundKeys, StringTable.GetString12867(), DescribeDevices(devices));
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            // Any other failure ends the poll early, skipping the deferred reports and the removal
            // step for this cycle.
            Logger.Info(string.Concat(StringTable.GetString12872(), ex.Message), ex);
        }
    }

    /// <summary>
    /// Refresh pass for a generation: it reads only keys already in _states, notifies the context
    /// of each attempt, and publishes a plain update even for unverified entries that fail.
    /// </summary>
    private void RescanGeneration(IBatteryProviderContext context, int generation, Dictionary<string, Guid> guidCache, CancellationToken ct)
    {
        try
        {
            var devices = DeviceList.Local
                .GetHidDevices()
                .Where(IsTargetDevice)
                .ToList();

            var eligibleDevices = devices
                .Where(HasReportCapacity)
                .ToList();

            // A dictionary keyed by physical key rather than a ranked list, because the read order
            // comes from the entries below and not from the groups.
            var groups = devices
                .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, guidCache), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group
                        .OrderByDescending(ScoreDevice)
                        .ThenBy(device => device.ProductID)
                        .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase);

            // The reason text carries the generation number, so moves can be traced in the log.
            RebindMovedStates(groups, $"{StringTable.GetString12873()}{generation}");

            // Snapshot of the entries, highest ScorePromotionCandidate first, so verified entries
            // with a known interface path read first and can absorb weaker duplicates through
            // promotion.
            var entries = _states
                .Select(entry => (entry.Key, State: entry.Value))
                .OrderByDescending(entry => ScorePromotionCandidate(entry.State))
                .ThenBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            Logger.Info($"{StringTable.GetString12874()}{generation}{StringTable.GetString12875()}{devices.Count}{StringTable.GetString12876()}{eligibleDevices.Count}{StringTable.GetString12877()}{groups.Count}{StringTable.GetString12878()}{entries.Count}{StringTable.GetString12879()}{JoinKeys(groups.Keys)}");
            // Logs the case where entries exist but no device group was found at all.
            if (entries.Count > 0 && groups.Count == 0)
            {
                Logger.Info($"{StringTable.GetString12880()}{generation}{StringTable.GetString12881()}{JoinKeys(entries.Select(entry => entry.Key))}{StringTable.bVr()}{DescribeDevices(devices)}");
            }

            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                // Looked up again because an earlier iteration's ApplyDeviceIdentity may already
                // have removed this key from _states.
                if (!_states.TryGetValue(entry.Key, out var state))
                {
                    continue;
                }

                // An entry with no matching group is only logged here; RemoveMissingDevices
                // removes it at the end, since its key is not in groups.
                if (!groups.TryGetValue(entry.Key, out var matched))
                {
                    Logger.Info($"{StringTable.GetString12882()}{generation}{StringTable.VY()}{DescribeState(state)}{StringTable.GetString12879()}{JoinKeys(groups.Keys)}{StringTable.bVr()}{DescribeDevices(devices)}");
                    continue;
                }

                UpdateStateCandidateIdentity(state, matched);
                // Sent before the read is attempted, so the context is notified of this generation
                // even when the read fails.
                context.NotifyBatteryLevel(state.DeviceId, generation);

                if (!TryReadBattery(matched, state, ct, out var battery))
                {
                    if (state.IsVerified)
                    {
                        Logger.Info(string.Concat(StringTable.GetString12883(), state.DisplayName, StringTable.HK(), state.DeviceId));
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.Rawm, StringTable.Qz());
                    }
                    else
                    {
                        // Unlike PollOneCycle, an unverified entry that fails is published on
                        // every rescan, not just once.
                        BatteryStatusPublisher.PublishBatteryUpdate(context, state.DisplayName, state.DeviceId, DeviceSource.Rawm, StringTable.Qz(), false);
                    }

                    continue;
                }

                ApplyVerifiedReport(entry.Key, state, matched, battery);
                context.UpsertDevice(
                    state.DisplayName,
                    state.DeviceId,
                    battery.Percent,
                    battery.IsCharging ? StringTable.qA() : StringTable.Qz(),
                    DeviceSource.Rawm,
                    false,
                    false,
                    false,
                    battery.IsCharging,
                    false,
                    null);
            }

            // Only current group keys survive, so every entry without a device group is removed.
            RemoveMissingDevices(
                groups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase),
                $"{StringTable.GetString12873()}{generation}",
                DescribeDevices(devices));
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Info(string.Concat(StringTable.GetString12884(), ex.Message), ex);
        }
    }

    /// <summary>
    /// Records the PIDs from the parsed report, then tries to merge another entry with the same
    /// canonical PID into this one, and recomputes the name last so that a device name from the
    /// report wins. Unlike UpdateStateCandidateIdentity, it stores the canonical PID even when it
    /// is zero.
    /// </summary>
    private void ApplyVerifiedReport(string physicalKey, DeviceEntry state, IReadOnlyList<HidDevice> devices, BatteryReport2 battery)
    {
        state.LastSeenPid = battery.ProductId;
        state.CanonicalPid = CanonicalPid(battery.ProductId);
        EnsureCanonicalDeviceId(state);
        if (!string.IsNullOrWhiteSpace(battery.DeviceName))
        {
            state.LastJsonDeviceName = battery.DeviceName;
        }

        ApplyDeviceIdentity(physicalKey, state, battery.ProductId);
        state.IsVerified = true;
        state.DisplayName = ResolveDisplayName(devices, state.CanonicalPid, state.LastJsonDeviceName);
    }

    /// <summary>
    /// Publishes a plain, unflagged update once per deferred entry, but only if the entry is still
    /// unreported and is still the exact object stored under its key. The reference check skips
    /// entries that promotion or rebinding replaced or removed during the loop.
    /// </summary>
    private void ReportRegisteredUnverifiedDevices(
        IBatteryProviderContext context,
        IEnumerable<DeviceEntry> registeredUnverifiedBySignature)
    {
        foreach (var state in registeredUnverifiedBySignature)
        {
            if (!state.UiReported
                && _states.TryGetValue(state.PhysicalKey, out var current)
                && ReferenceEquals(current, state))
            {
                BatteryStatusPublisher.PublishBatteryUpdate(context, state.DisplayName, state.DeviceId, DeviceSource.Rawm, StringTable.Qz(), false);
                state.UiReported = true;
            }
        }
    }

    /// <summary>
    /// Uses the first interface, which is the highest scored, as the candidate identity.
    /// LastSeenPid is always overwritten, but CanonicalPid changes only when the PID normalizes to
    /// a non-zero value, so an unknown PID keeps an earlier canonical PID.
    /// </summary>
    private static void UpdateStateCandidateIdentity(DeviceEntry state, IReadOnlyList<HidDevice> devices)
    {
        if (devices.Count == 0)
        {
            return;
        }

        var primaryPid = (ushort)devices[0].ProductID;
        state.LastSeenPid = primaryPid;
        var canonicalPid = CanonicalPid(primaryPid);
        if (canonicalPid != 0)
        {
            state.CanonicalPid = canonicalPid;
            EnsureCanonicalDeviceId(state);
        }
    }

    /// <summary>
    /// Entries whose canonical PID is PrimaryPid or CompatiblePid get an ID built from vendor and
    /// PID, so two physical keys with the same canonical PID end up with the same DeviceId. Other
    /// entries keep the ID derived from their key.
    /// </summary>
    private static void EnsureCanonicalDeviceId(DeviceEntry state)
    {
        if (state.CanonicalPid is PrimaryPid or CompatiblePid)
        {
            state.DeviceId = BatteryTextFormatter.FormatDeviceStatus(StringTable.ug(), SiwotechVid, state.CanonicalPid);
        }
    }

    /// <summary>
    /// For each entry whose key is absent from groups, it looks for exactly one unclaimed group
    /// that matches the entry and moves the entry there. It updates the key, identity and name, and
    /// logs the old and new key.
    /// </summary>
    private void RebindMovedStates(IReadOnlyDictionary<string, List<HidDevice>> groups, string reason)
    {
        // Works on a snapshot, because entries are removed and re-added under new keys inside the
        // loop.
        foreach (var kvp in _states.ToArray())
        {
            if (groups.ContainsKey(kvp.Key)
                || !TryFindMovedGroup(kvp.Key, kvp.Value, groups, out var newKey, out var devices)
                || !_states.TryRemove(kvp.Key, out var moved))
            {
                continue;
            }

            var oldKey = moved.PhysicalKey;
            moved.PhysicalKey = newKey;
            UpdateStateCandidateIdentity(moved, devices);
            moved.DisplayName = ResolveDisplayName(devices, moved.CanonicalPid, moved.LastJsonDeviceName);
            // If the new key is already taken when the entry is added, the entry goes back under
            // its old key so it is not lost; RemoveMissingDevices then handles it.
            if (!_states.TryAdd(newKey, moved))
            {
                moved.PhysicalKey = oldKey;
                _states.TryAdd(oldKey, moved);
            }
            else
            {
                Logger.Info($"{StringTable.bVN()}{reason}{StringTable.bTZ()}{moved.DisplayName}{StringTable.HK()}{moved.DeviceId}{StringTable.bnF()}{oldKey}{StringTable.bnf()}{newKey}{StringTable.bVn()}{FormatPid(moved.LastSeenPid)}{StringTable.bVO()}{FormatPid(moved.CanonicalPid)}{StringTable.bsN()}{ValueOrNone(moved.PreferredDevicePath)}");
            }
        }
    }

    /// <summary>
    /// Only verified entries with a known canonical PID can move. A candidate group must have a
    /// different key, be owned by no entry, and pass MatchesState. Zero matches or two or more
    /// matches both return false, so an ambiguous case such as two identical devices on new keys is
    /// never guessed.
    /// </summary>
    private bool TryFindMovedGroup(
        string physicalKey,
        DeviceEntry state,
        IReadOnlyDictionary<string, List<HidDevice>> groups,
        out string newKey,
        out IReadOnlyList<HidDevice> devices)
    {
        newKey = string.Empty;
        devices = Array.Empty<HidDevice>();
        if (!state.IsVerified || state.CanonicalPid == 0)
        {
            return false;
        }

        var preferredName = GetPreferredName(state);
        var matches = groups
            .Where(group => !string.Equals(group.Key, physicalKey, StringComparison.OrdinalIgnoreCase))
            .Where(group => !_states.ContainsKey(group.Key))
            .Where(group => MatchesState(state, group.Value, preferredName))
            .ToList();

        if (matches.Count != 1)
        {
            return false;
        }

        newKey = matches[0].Key;
        devices = matches[0].Value;
        return true;
    }

    /// <summary>
    /// A group matches when its first interface normalizes to the entry's canonical PID, any change
    /// from the last seen PID stays within that canonical family, and, if a name is expected, the
    /// name worked out from the interfaces alone equals it, ignoring case.
    /// </summary>
    private static bool MatchesState(DeviceEntry state, IReadOnlyList<HidDevice> devices, string expectedName)
    {
        if (devices.Count == 0)
        {
            return false;
        }

        var pid = (ushort)devices[0].ProductID;
        var canonicalPid = CanonicalPid(pid);
        if (canonicalPid == 0 || canonicalPid != state.CanonicalPid)
        {
            return false;
        }

        if (state.LastSeenPid != 0 && state.LastSeenPid != pid && !PidMatches(state.LastSeenPid, pid, state.CanonicalPid))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(expectedName))
        {
            return true;
        }

        // An empty report name is passed on purpose, so the comparison uses the table or product
        // name. An entry named by a report therefore matches only when the table or product name
        // equals that report name.
        var name = ResolveDisplayName(devices, canonicalPid, string.Empty);
        return string.Equals(name, expectedName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the name last received in a battery report, falling back to the current display
    /// name.
    /// </summary>
    private static string GetPreferredName(DeviceEntry state)
    {
        if (string.IsNullOrWhiteSpace(state.LastJsonDeviceName))
        {
            return state.DisplayName;
        }

        return state.LastJsonDeviceName;
    }

    /// <summary>
    /// Removes each entry whose key is not in foundKeys and logs its full state. The context is
    /// asked to drop the device only when no remaining entry uses the same DeviceId, which can
    /// happen because canonical IDs are shared across keys.
    /// </summary>
    private void RemoveMissingDevices(IReadOnlySet<string> foundKeys, string reason, string probeSummary)
    {
        foreach (var kvp in _states)
        {
            if (foundKeys.Contains(kvp.Key) || !_states.TryRemove(kvp.Key, out var removed))
            {
                continue;
            }

            var shared = IsDeviceIdShared(removed.DeviceId, kvp.Key);
            Logger.Info($"{StringTable.bVp()}{reason}{StringTable.bTZ()}{removed.DisplayName}{StringTable.HK()}{removed.DeviceId}{StringTable.bVQ()}{removed.PhysicalKey}{StringTable.bVn()}{FormatPid(removed.LastSeenPid)}{StringTable.bVO()}{FormatPid(removed.CanonicalPid)}{StringTable.BdB()}{removed.IsVerified}{StringTable.bsN()}{ValueOrNone(removed.PreferredDevicePath)}{StringTable.bVq()}{foundKeys.Count}{StringTable.bVR()}{JoinKeys(foundKeys)}{StringTable.bVr()}{probeSummary}{StringTable.bVS()}{shared}");
            if (!shared)
            {
                _context?.RemoveDevice(removed.DeviceId);
            }
        }
    }

    private bool IsDeviceIdShared(string deviceId, string excludedKey)
    {
        return _states.Any(entry =>
            !string.Equals(entry.Key, excludedKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(entry.Value.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Merges the single promotion candidate into this entry. It adopts the candidate's DeviceId,
    /// keeps UiReported if either entry had it set, fills an empty preferred path or report name
    /// from the candidate, and removes the candidate's key. If the ID changed, the old ID is
    /// removed from the context, for example a key-derived ID replaced by the candidate's canonical
    /// ID.
    /// </summary>
    private void ApplyDeviceIdentity(string physicalKey, DeviceEntry state, ushort incomingPid)
    {
        if (!TryPromoteState(physicalKey, state, incomingPid, out var verified))
        {
            return;
        }

        var oldPid = state.CanonicalPid;
        var oldDeviceId = state.DeviceId;
        var identityUnchanged = string.Equals(state.DeviceId, verified.State.DeviceId, StringComparison.OrdinalIgnoreCase);
        state.DeviceId = verified.State.DeviceId;
        state.UiReported = state.UiReported || verified.State.UiReported;
        if (string.IsNullOrWhiteSpace(state.PreferredDevicePath))
        {
            state.PreferredDevicePath = verified.State.PreferredDevicePath;
        }

        if (string.IsNullOrWhiteSpace(state.LastJsonDeviceName))
        {
            state.LastJsonDeviceName = verified.State.LastJsonDeviceName;
        }

        // The move is logged only when this call actually removed the candidate.
        if (_states.TryRemove(verified.Key, out _))
        {
            Logger.Info($"{StringTable.bVs()}{incomingPid.ToString(StringTable.hW())}{StringTable.bne()}{oldPid.ToString(StringTable.hW())}{StringTable.bnF()}{verified.Key}{StringTable.bnf()}{physicalKey}{StringTable.bnG()}{state.DeviceId}{StringTable.bng()}{oldDeviceId}");
        }

        // When both IDs are equal, for example both canonical vendor/PID IDs, nothing is removed,
        // so the device the UI knows stays in place.
        if (!identityUnchanged && !string.IsNullOrWhiteSpace(oldDeviceId))
        {
            _context?.RemoveDevice(oldDeviceId);
        }
    }

    /// <summary>
    /// Looks for the other entry to merge into this one: a different key, the same non-zero
    /// canonical PID, and either already verified or last seen with a different PID of the same
    /// family. It succeeds only when exactly one entry qualifies, so with none or several nothing
    /// is merged.
    /// </summary>
    private bool TryPromoteState(string physicalKey, DeviceEntry state, ushort incomingPid, out (string Key, DeviceEntry State) verified)
    {
        verified = default;
        var canonicalPid = state.CanonicalPid;
        if (canonicalPid == 0)
        {
            return false;
        }

        var candidates = _states
            .Where(entry => !string.Equals(entry.Key, physicalKey, StringComparison.OrdinalIgnoreCase))
            .Select(entry => (entry.Key, State: entry.Value))
            .Where(entry => entry.State.CanonicalPid == canonicalPid)
            .Where(entry => entry.State.IsVerified || PidMatches(incomingPid, entry.State.LastSeenPid, canonicalPid))
            .ToList();

        if (candidates.Count != 1)
        {
            return false;
        }

        verified = candidates[0];
        return true;
    }

    /// <summary>
    /// True only for a non-zero candidate PID that differs from the reference PID and normalizes to
    /// the canonical PID. Two equal PIDs return false, so an unverified entry showing the very same
    /// PID is not a promotion candidate.
    /// </summary>
    private static bool PidMatches(ushort referencePid, ushort candidatePid, ushort canonicalPid)
    {
        return candidatePid != 0 && candidatePid != referencePid && CanonicalPid(candidatePid) == canonicalPid;
    }

    /// <summary>
    /// Tries the interfaces in score order, first valid report wins. The interface that answered
    /// last gets a bonus of 4, so one scored 20 (24 with the bonus) is tried before one scored 22.
    /// The winner's path is stored; after a total failure the old path is kept.
    /// </summary>
    private static bool TryReadBattery(IReadOnlyList<HidDevice> devices, DeviceEntry state, CancellationToken ct, out BatteryReport2 battery)
    {
        battery = default;
        var preferredDevicePath = state.PreferredDevicePath;
        var orderedDevices = devices
            .OrderByDescending(device => ScoreDevice(device) + PreferredPathBonus(device, preferredDevicePath))
            .ThenBy(device => device.ProductID)
            .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

        foreach (var device in orderedDevices)
        {
            ct.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            if (TryReadDevice(device, ct, out battery))
            {
                state.PreferredDevicePath = device.DevicePath ?? string.Empty;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Opens one interface, runs its query commands in order and stops at the first parsed report.
    /// The eight-character trace ID ties together every log line of this attempt. Errors from
    /// opening, writing or reading, other than a pause, are logged and turned into false.
    /// </summary>
    private static bool TryReadDevice(HidDevice device, CancellationToken ct, out BatteryReport2 battery)
    {
        battery = default;
        var traceId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
        try
        {
            Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bVt()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{device.DevicePath}");
            Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bNK()}{device.GetMaxInputReportLength()}{StringTable.BSN()}{device.GetMaxOutputReportLength()}{StringTable.BSn()}{device.GetMaxFeatureReportLength()}");
            if (!HasReportCapacity(device))
            {
                Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bNk()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{device.DevicePath}");
                return false;
            }

            // The stream is disposed when this block exits, whether by success, failure or
            // exception.
            using (var stream = device.Open())
            {
                stream.ReadTimeout = HandshakeGraceMs;
                foreach (var command in GetQueryCommands((ushort)device.ProductID))
                {
                    ct.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    if (TryRunQuery(device, stream, traceId, command, ct, out battery))
                    {
                        return true;
                    }
                }

                Logger.Warn($"{StringTable.bVT()}{traceId}{StringTable.bVU()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{device.DevicePath}");
                return false;
            }
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warn($"{StringTable.bVT()}{traceId}{StringTable.bNM()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{device.DevicePath}{StringTable.afs()}{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Yields exactly one command, chosen by DeviceProtocol4's kind for the PID. Kinds Sh and Sa
    /// use the pairing frame with no prelude, kind Mh uses the timed window steps, and every other
    /// kind first writes three init sequences and then the wake frame.
    /// </summary>
    private static IEnumerable<QueryCommand> GetQueryCommands(ushort productId)
    {
        switch (DeviceProtocol4.GetDeviceKind(productId))
        {
            case ReportKind.Sh:
                yield return new QueryCommand(StringTable.GetString12887(), Array.Empty<byte[]>(), QueryKind2.Current);
                break;
            case ReportKind.Sa:
                yield return new QueryCommand(StringTable.GetString12886(), Array.Empty<byte[]>(), QueryKind2.Current);
                break;
            case ReportKind.Mh:
                yield return new QueryCommand(StringTable.GetString12885(), Array.Empty<byte[]>(), QueryKind2.Window);
                break;
            default:
                yield return new QueryCommand(
                    StringTable.GetString12888(),
                    new[] { DeviceProtocol4.InitSequenceA, DeviceProtocol4.InitSequenceB, DeviceProtocol4.InitSequenceC },
                    QueryKind2.Alternate);
                break;
        }
    }

    /// <summary>
    /// Window commands write every step from BuildSteps, each with its own delay, and then read.
    /// The other commands write their preludes, then one frame built from the current Unix time,
    /// then read. Any write failure or exception returns false, and the caller moves on to the next
    /// command.
    /// </summary>
    private static bool TryRunQuery(HidDevice device, HidStream stream, string traceId, QueryCommand command, CancellationToken ct, out BatteryReport2 battery)
    {
        battery = default;
        var productId = (ushort)device.ProductID;
        try
        {
            Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bVu()}{command.Name}{StringTable.aWE()}{productId.ToString(StringTable.hW())}");
            if (command.QueryKind == QueryKind2.Window)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The window starts at the current Unix second and ends one second later.
                foreach (var step in DeviceProtocol4.BuildSteps(now, now + 1L))
                {
                    ct.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    if (!TryWriteCommand(device, stream, traceId, command.Name + StringTable.hv() + step.Name, step.Payload, step.DelayAfterMs))
                    {
                        return false;
                    }
                }

                if (!TryReadResponse(device, stream, traceId, command.Name, productId, ct, out battery))
                {
                    Logger.Warn($"{StringTable.bVT()}{traceId}{StringTable.bVv()}{command.Name}{StringTable.aWE()}{productId.ToString(StringTable.hW())}");
                    return false;
                }

                return true;
            }

            foreach (var prelude in command.PreludeCommands)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                if (!TryWriteCommand(device, stream, traceId, command.Name, prelude, InterQueryDelayMs))
                {
                    return false;
                }
            }

            byte[] payload;
            switch (command.QueryKind)
            {
                case QueryKind2.Current:
                    payload = DeviceProtocol4.BuildPairingFrame(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    break;
                case QueryKind2.Alternate:
                    payload = DeviceProtocol4.BuildWakeFrame(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    break;
                // Window is handled above, so only an unhandled kind reaches this; the exception
                // is caught below and becomes false.
                default:
                    throw new InvalidOperationException($"{StringTable.bVW()}{command.QueryKind}");
            }

            if (!TryWriteCommand(device, stream, traceId, command.Name, payload, InterQueryDelayMs))
            {
                return false;
            }

            if (!TryReadResponse(device, stream, traceId, command.Name, productId, ct, out battery))
            {
                Logger.Warn($"{StringTable.bVT()}{traceId}{StringTable.bVv()}{command.Name}{StringTable.aWE()}{productId.ToString(StringTable.hW())}");
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warn($"{StringTable.bVT()}{traceId}{StringTable.bVw()}{command.Name}{StringTable.aWE()}{productId.ToString(StringTable.hW())}{StringTable.afs()}{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Pads the payload to the device's output report length and writes it, then blocks the thread
    /// for the given delay. A payload that cannot be padded is logged and not written; exceptions
    /// from Write reach the caller's catch.
    /// </summary>
    private static bool TryWriteCommand(HidDevice device, HidStream stream, string traceId, string label, byte[] payload, int delayAfterMs = InterQueryDelayMs)
    {
        if (!TryPadPayload(device, payload, out var padded))
        {
            Logger.Warn($"{StringTable.bVT()}{traceId}{StringTable.bVX()}{label}{StringTable.aGA()}{payload.Length}{StringTable.bVx()}{device.GetMaxOutputReportLength()}");
            return false;
        }

        Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bVy()}{label}{StringTable.aGa()}{padded.Length}{StringTable.aFs()}{ToHex(padded)}");
        stream.Write(padded);
        if (delayAfterMs > 0)
        {
            Thread.Sleep(delayAfterMs);
        }

        return true;
    }

    /// <summary>
    /// Reads input reports for up to DurationMs and feeds them to two assemblers, one for primary
    /// frames and one for secondary frames, until either produces a parseable report. On success,
    /// leftover input is drained before returning.
    /// </summary>
    private static bool TryReadResponse(HidDevice device, HidStream stream, string traceId, string label, ushort productId, CancellationToken ct, out BatteryReport2 battery)
    {
        battery = default;
        // At least 64 bytes, even when the device reports a smaller input length.
        var bufferLength = Math.Max(device.GetMaxInputReportLength(), BroadInputReportLength);
        if (bufferLength <= 0)
        {
            return false;
        }

        var primaryAssembler = new DeviceProtocol4.FrameAssembler(UsbInputProbeReportLength);
        var secondaryAssembler = new DeviceProtocol4.FrameAssembler(UsbInputProbeReportLength);
        var stopwatch = Stopwatch.StartNew();
        var responseCount = 0;
        var answered = false;
        while (stopwatch.ElapsedMilliseconds < DurationMs)
        {
            ct.ThrowIfCancellationRequested();
            // A new buffer is made on every read, because a full read passes the buffer itself on
            // as the frame.
            var buffer = new byte[bufferLength];
            int read;
            try
            {
                read = stream.Read(buffer, 0, buffer.Length);
            }
            catch (TimeoutException)
            {
                if (!answered && responseCount > 0 && stopwatch.ElapsedMilliseconds >= FullFrameExtensionAfterFirstResponseMs)
                {
                    Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bVZ()}{label}{StringTable.aWE()}{productId.ToString(StringTable.hW())}{StringTable.arl()}{stopwatch.ElapsedMilliseconds}");
                    return false;
                }

                continue;
            }

            if (read > 0)
            {
                var frame = read == buffer.Length ? buffer : buffer.Take(read).ToArray();
                responseCount++;
                Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bvA()}{label}{StringTable.bva()}{responseCount}{StringTable.afp()}{read}{StringTable.aFs()}{ToHex(frame)}");

                var data = StripReportId(frame);
                // Classifies the frame by its first bytes. A secondary frame needs its lead byte
                // plus either a stop byte as its second byte or data already buffered, so
                // continuation frames join a frame in progress. A long frame applies only to
                // special models and needs more than UiticReportLength bytes. Any match sets
                // answered, which turns off the early give-up on timeout.
                var isPrimaryFrame = data.Length > 1 && (data[0] == 0xBF || data[0] == 0x91);
                var isSecondaryStart = data.Length > 2 && data[0] == 0xC0;
                var isSecondaryFrame = isSecondaryStart && (DeviceProtocol4.IsStopByte(productId, data[1]) || secondaryAssembler.HasBufferedData);
                var isLongFrame = IsSpecialModel(productId) && data.Length > UiticReportLength && data[0] == 0x52;
                if (isPrimaryFrame | isSecondaryFrame | isLongFrame)
                {
                    answered = true;
                }

                // Primary frames are appended after their one lead byte.
                if (TryAppendFrame(data, primaryAssembler, StringTable.bvB(), 1, isPrimaryFrame, productId, out battery, out var primaryDetail))
                {
                    DrainResponses(stream, traceId, label, bufferLength, ct);
                    Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bvb()}{label}{StringTable.VY()}{primaryDetail}");
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(primaryDetail))
                {
                    Logger.Info(StringTable.bVT() + traceId + StringTable.xC() + primaryDetail);
                }

                var longDetail = string.Empty;
                // Long frames continue the primary assembler from offset UiticReportLength, but
                // only when a primary frame is already buffered.
                if (TryContinueFrame(data, primaryAssembler, StringTable.bvB(), UiticReportLength, isLongFrame && primaryAssembler.HasBufferedData, productId, out battery, out longDetail))
                {
                    DrainResponses(stream, traceId, label, bufferLength, ct);
                    Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bvC()}{label}{StringTable.VY()}{longDetail}");
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(longDetail))
                {
                    Logger.Info(StringTable.bVT() + traceId + StringTable.xC() + longDetail);
                }

                // Secondary frames are appended after two header bytes.
                if (TryAppendFrame(data, secondaryAssembler, StringTable.bvc(), 2, isSecondaryFrame, productId, out battery, out var secondaryDetail))
                {
                    DrainResponses(stream, traceId, label, bufferLength, ct);
                    Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bvb()}{label}{StringTable.VY()}{secondaryDetail}");
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(secondaryDetail))
                {
                    Logger.Info(StringTable.bVT() + traceId + StringTable.xC() + secondaryDetail);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Reads and logs leftover input reports with a short timeout, so the reply to this query is
    /// fully consumed. It stops when nothing has arrived for SocketResponseDelayMs since the start
    /// or since the last report, or after SettleDelayMs in total. For example, reports at 10 and 50
    /// ms move the idle deadline to 130 ms. Only the first four reports are logged in full.
    /// </summary>
    private static void DrainResponses(HidStream stream, string traceId, string label, int bufferLength, CancellationToken ct)
    {
        if (bufferLength <= 0)
        {
            return;
        }

        var previousTimeout = stream.ReadTimeout;
        var drained = 0;
        long lastResponseAt = 0;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            stream.ReadTimeout = InputReadTimeoutMs;
            while (stopwatch.ElapsedMilliseconds < SettleDelayMs)
            {
                ct.ThrowIfCancellationRequested();
                var idleDeadline = drained == 0 ? SocketResponseDelayMs : lastResponseAt + SocketResponseDelayMs;
                if (stopwatch.ElapsedMilliseconds >= idleDeadline)
                {
                    break;
                }

                var buffer = new byte[bufferLength];
                int read;
                try
                {
                    read = stream.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }

                if (read > 0)
                {
                    drained++;
                    lastResponseAt = stopwatch.ElapsedMilliseconds;
                    if (drained <= 4)
                    {
                        var frame = read == buffer.Length ? buffer : buffer.Take(read).ToArray();
                        Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bvD()}{label}{StringTable.bva()}{drained}{StringTable.afp()}{read}{StringTable.aFs()}{ToHex(frame)}");
                    }
                }
            }
        }
        finally
        {
            // Restored even on cancellation, so later reads on this stream use the earlier timeout
            // again.
            stream.ReadTimeout = previousTimeout;
        }

        if (drained > 0)
        {
            Logger.Info($"{StringTable.bVT()}{traceId}{StringTable.bvE()}{label}{StringTable.bve()}{drained}{StringTable.arl()}{stopwatch.ElapsedMilliseconds}");
        }
    }

    /// <summary>
    /// Same flow as TryAppendFrame, but calls TryContinue on the assembler. It returns false with
    /// an empty detail when disabled, when the offset is past the data, or when no payload is
    /// complete yet. A payload that does not parse returns false with a detail naming the payload.
    /// </summary>
    private static bool TryContinueFrame(byte[] data, DeviceProtocol4.FrameAssembler assembler, string label, int offset, bool enabled, ushort productId, out BatteryReport2 battery, out string detail)
    {
        battery = default;
        detail = string.Empty;
        if (!enabled || offset >= data.Length)
        {
            return false;
        }

        if (!assembler.TryContinue(data, offset, out var payload))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(payload))
        {
            return false;
        }

        if (DeviceProtocol4.TryParseReport(payload, productId, out battery, out var parseDetail))
        {
            detail = StringTable.bvF() + label + StringTable.VY() + parseDetail;
            return true;
        }

        detail = $"{StringTable.bvf()}{label}{StringTable.bvG()}{parseDetail}{StringTable.bvg()}{payload}";
        return false;
    }

    /// <summary>
    /// Appends data from the offset and parses once the assembler yields a payload. A parse failure
    /// returns false with a detail text that the caller logs; success returns the report and a
    /// detail for the success log line.
    /// </summary>
    private static bool TryAppendFrame(byte[] data, DeviceProtocol4.FrameAssembler assembler, string label, int offset, bool enabled, ushort productId, out BatteryReport2 battery, out string detail)
    {
        battery = default;
        detail = string.Empty;
        if (!enabled || offset >= data.Length)
        {
            return false;
        }

        if (!assembler.TryAppend(data, offset, out var payload))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(payload))
        {
            return false;
        }

        if (DeviceProtocol4.TryParseReport(payload, productId, out battery, out var parseDetail))
        {
            detail = StringTable.bvF() + label + StringTable.VY() + parseDetail;
            return true;
        }

        detail = $"{StringTable.bvH()}{label}{StringTable.bvG()}{parseDetail}{StringTable.bvg()}{payload}";
        return false;
    }

    /// <summary>
    /// Pads against the device's maximum output report length.
    /// </summary>
    private static bool TryPadPayload(HidDevice device, byte[] payload, out byte[] padded)
    {
        return DeviceProtocol4.TryPadPayload(device.GetMaxOutputReportLength(), payload, out padded);
    }

    /// <summary>
    /// Keeps only the one vendor ID and drops four receiver PIDs listed by name here, then defers
    /// the last check to DeviceScanner.IsUsbDevice.
    /// </summary>
    private static bool IsTargetDevice(HidDevice device)
    {
        return device.VendorID == SiwotechVid
            && device.ProductID != ExcludedReceiverPid0801
            && device.ProductID != ExcludedReceiverPid0734
            && device.ProductID != ExcludedReceiverPid0725
            && device.ProductID != ExcludedReceiverPid073D
            && DeviceScanner.IsUsbDevice(device);
    }

    /// <summary>
    /// For example, if InitSequenceC is no longer than 15 bytes, the output report must be at least
    /// 16 bytes long. The input report length must also be non-zero.
    /// </summary>
    private static bool HasReportCapacity(HidDevice device)
    {
        return device.GetMaxOutputReportLength() >= Math.Max(MinCommandLength, DeviceProtocol4.InitSequenceC.Length) + 1
            && device.GetMaxInputReportLength() > 0;
    }

    /// <summary>
    /// Ranks interfaces within a group. A known PID adds 12, input and output lengths of 64 or more
    /// add 8 each (4 for smaller usable lengths), and a product name that is not generic adds 2.
    /// Two path markers subtract 4 and add 1. For example, a known PID with both lengths at 64 and
    /// a specific name scores 30.
    /// </summary>
    private static int ScoreDevice(HidDevice device)
    {
        var score = 0;
        var devicePath = device.DevicePath ?? string.Empty;
        var productName = GetProductName(device);
        if (IsKnownProductId(device.ProductID))
        {
            score += 12;
        }

        if (device.GetMaxInputReportLength() >= BroadInputReportLength)
        {
            score += 8;
        }
        else if (device.GetMaxInputReportLength() > 0)
        {
            score += 4;
        }

        if (device.GetMaxOutputReportLength() >= BroadInputReportLength)
        {
            score += 8;
        }
        else if (device.GetMaxOutputReportLength() >= DeviceProtocol4.InitSequenceC.Length + 1)
        {
            score += 4;
        }

        if (!string.IsNullOrWhiteSpace(productName) && !IsGenericName(productName))
        {
            score += 2;
        }

        if (devicePath.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 4;
        }

        if (devicePath.IndexOf(StringTable.bms(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score++;
        }

        return score;
    }

    /// <summary>
    /// One-line summary of an entry for logs, with zero PIDs and empty paths shown as the none
    /// marker.
    /// </summary>
    private static string DescribeState(DeviceEntry state)
    {
        return $"{StringTable.aIX()}{state.DisplayName}{StringTable.HK()}{state.DeviceId}{StringTable.bVQ()}{state.PhysicalKey}{StringTable.bVn()}{FormatPid(state.LastSeenPid)}{StringTable.bVO()}{FormatPid(state.CanonicalPid)}{StringTable.BdB()}{state.IsVerified}{StringTable.bsN()}{ValueOrNone(state.PreferredDevicePath)}";
    }

    /// <summary>
    /// Blank keys and keys that differ only in case are dropped, the rest sorted, and at most max
    /// shown. For example, six keys with max 4 show four keys plus a note of 2 more.
    /// </summary>
    private static string JoinKeys(IEnumerable<string> keys, int max = 4)
    {
        var distinctKeys = keys
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (distinctKeys.Count == 0)
        {
            return StringTable.bvh();
        }

        var joined = string.Join(StringTable.VY(), distinctKeys.Take(max));
        if (distinctKeys.Count <= max)
        {
            return joined;
        }

        return $"{joined}{StringTable.bvI()}{distinctKeys.Count - max}{StringTable.StringAt687()}";
    }

    /// <summary>
    /// Like JoinKeys but without deduplication or sorting: interfaces keep their enumeration order,
    /// and those past max are counted in a suffix.
    /// </summary>
    private static string DescribeDevices(IEnumerable<HidDevice> devices, int max = 4)
    {
        var descriptions = devices
            .Select(device => $"{StringTable.GetString12861()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afY()}{device.GetMaxInputReportLength()}{StringTable.afx()}{device.GetMaxOutputReportLength()}{StringTable.afN()}{device.GetMaxFeatureReportLength()}{StringTable.Wt()}{ValueOrNone(device.DevicePath)}")
            .ToList();
        if (descriptions.Count == 0)
        {
            return StringTable.bvh();
        }

        var joined = string.Join(StringTable.Zm(), descriptions.Take(max));
        if (descriptions.Count <= max)
        {
            return joined;
        }

        return $"{joined}{StringTable.bvi()}{descriptions.Count - max}{StringTable.StringAt687()}";
    }

    /// <summary>
    /// Zero is treated as no PID and prints the none marker.
    /// </summary>
    private static string FormatPid(ushort pid)
    {
        if (pid != 0)
        {
            return StringTable.ZV() + pid.ToString(StringTable.hW());
        }

        return StringTable.bvh();
    }

    private static string ValueOrNone(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return StringTable.bvh();
    }

    /// <summary>
    /// The bonus of 4 equals the smaller length bonus in ScoreDevice, so it can lift the last
    /// interface that answered above a slightly higher-scored one.
    /// </summary>
    private static int PreferredPathBonus(HidDevice device, string preferredDevicePath)
    {
        if (string.IsNullOrWhiteSpace(preferredDevicePath) ||
            !string.Equals(device.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        return 4;
    }

    /// <summary>
    /// Returns 2 when any interface has exactly PrimaryPid or CompatiblePid, 1 when any is a
    /// special model, and 0 otherwise or for an empty group.
    /// </summary>
    private static int RankCandidateGroup(IReadOnlyList<HidDevice> devices)
    {
        if (devices.Count == 0)
        {
            return 0;
        }

        if (devices.Any(d => (ushort)d.ProductID == PrimaryPid || (ushort)d.ProductID == CompatiblePid))
        {
            return 2;
        }

        if (devices.Any(d => IsSpecialModel((ushort)d.ProductID)))
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Verified adds 8, a known interface path adds 4, and a last seen PID adds 2 for special
    /// models or 1 otherwise. For example, a verified special model with a path scores 14, while an
    /// unverified entry with only a PID scores 1.
    /// </summary>
    private static int ScorePromotionCandidate(DeviceEntry state)
    {
        var score = 0;
        if (state.IsVerified)
        {
            score += 8;
        }

        if (!string.IsNullOrWhiteSpace(state.PreferredDevicePath))
        {
            score += 4;
        }

        if (state.LastSeenPid != 0)
        {
            score += IsSpecialModel(state.LastSeenPid) ? 2 : 1;
        }

        return score;
    }

    /// <summary>
    /// Callers treat a result of zero as no canonical PID and skip identity updates, moves and
    /// promotion for it.
    /// </summary>
    private static ushort CanonicalPid(ushort productId)
    {
        return DeviceProtocol4.NormalizeProductId(productId);
    }

    private static bool IsSpecialModel(ushort productId)
    {
        return DeviceProtocol4.IsSpecialModel(productId);
    }

    private static bool IsKnownProductId(int productId)
    {
        return DeviceProtocol4.IsKnownProductId(productId);
    }

    /// <summary>
    /// Name precedence: the name from the last report, then DeviceProtocol4's name for the
    /// canonical PID, then, per interface in order, its table name or a non-generic product name,
    /// and finally a default string.
    /// </summary>
    private static string ResolveDisplayName(IEnumerable<HidDevice> devices, ushort canonicalPid, string lastJsonDeviceName)
    {
        if (!string.IsNullOrWhiteSpace(lastJsonDeviceName))
        {
            return lastJsonDeviceName;
        }

        if (canonicalPid != 0 && DeviceProtocol4.TryGetDeviceName(canonicalPid, out var name))
        {
            return name;
        }

        foreach (var device in devices)
        {
            var pid = (ushort)device.ProductID;
            if (DeviceProtocol4.TryGetDeviceName(pid, out name))
            {
                return name;
            }

            var productName = GetProductName(device);
            if (!string.IsNullOrWhiteSpace(productName) && !IsGenericName(productName))
            {
                return ResolveDeviceName(productName, pid);
            }
        }

        return StringTable.arU();
    }

    private static string ResolveDeviceName(string productName, ushort productId)
    {
        return DeviceProtocol4.ResolveDeviceName(NormalizeName(productName), productId);
    }

    /// <summary>
    /// A per-key ID used until EnsureCanonicalDeviceId or a promotion replaces it.
    /// </summary>
    private static string CreateDeviceId(string physicalKey)
    {
        return StringTable.bvJ() + physicalKey;
    }

    /// <summary>
    /// Drops a leading zero report ID byte only when more bytes follow, so [0, X, Y] becomes [X,
    /// Y], while a frame with any other first byte or a single byte is returned unchanged.
    /// </summary>
    private static byte[] StripReportId(byte[] frame)
    {
        if (frame.Length <= 1 || frame[0] != 0)
        {
            return frame;
        }

        return frame[1..];
    }

    /// <summary>
    /// A product name containing either of two marker strings, ignoring case, counts as generic and
    /// is not used for naming or for the ScoreDevice name bonus.
    /// </summary>
    private static bool IsGenericName(string productName)
    {
        return productName.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0
            || productName.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Turns null or whitespace-only names into an empty string before DeviceProtocol4 resolves the
    /// name.
    /// </summary>
    private static string NormalizeName(string productName)
    {
        if (!string.IsNullOrWhiteSpace(productName))
        {
            return productName;
        }

        return string.Empty;
    }

    /// <summary>
    /// Any failure to read the product name counts as no name, except a pause, which still
    /// propagates.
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
    /// For example, bytes 0x01 and 0xAB become "01 AB".
    /// </summary>
    private static string ToHex(byte[] data)
    {
        return BitConverter.ToString(data).Replace('-', ' ');
    }

    /// <summary>
    /// A named query: the raw frames written first, and the kind that picks the final frame or step
    /// sequence in TryRunQuery.
    /// </summary>
    private readonly record struct QueryCommand(string Name, byte[][] PreludeCommands, QueryKind2 QueryKind);

    /// <summary>
    /// Current writes the pairing frame, Alternate writes the wake frame, and Window writes
    /// DeviceProtocol4's timed step sequence.
    /// </summary>
    private enum QueryKind2
    {
        Current,
        Alternate,
        Window
    }

    /// <summary>
    /// Mutable state for one physical device, shared across scans through _states.
    /// </summary>
    private sealed class DeviceEntry
    {
        public DeviceEntry(string physicalKey, string deviceId)
        {
            PhysicalKey = physicalKey;
            DeviceId = deviceId;
        }

        /// <summary>
        /// Changes when RebindMovedStates moves the entry to a new key.
        /// </summary>
        public string PhysicalKey { get; set; }
        /// <summary>
        /// Starts as the key-derived ID, may become the canonical vendor/PID ID, or may be adopted
        /// from a merged entry.
        /// </summary>
        public string DeviceId { get; set; }
        public string DisplayName { get; set; } = StringTable.arU();
        /// <summary>
        /// Path of the interface that last produced a report; it earns the PreferredPathBonus on
        /// the next read.
        /// </summary>
        public string PreferredDevicePath { get; set; } = string.Empty;
        public ushort LastSeenPid { get; set; }
        /// <summary>
        /// Zero means the PID is not recognized; moves and promotion require a non-zero value.
        /// </summary>
        public ushort CanonicalPid { get; set; }
        /// <summary>
        /// Device name from the last parsed report; when set, it overrides every other naming
        /// source.
        /// </summary>
        public string LastJsonDeviceName { get; set; } = string.Empty;
        /// <summary>
        /// Set on the first successful read and never cleared here; only verified entries can move
        /// to a new key or get flagged updates.
        /// </summary>
        public bool IsVerified { get; set; }
        /// <summary>
        /// Keeps PollOneCycle from publishing the same unverified entry more than once.
        /// </summary>
        public bool UiReported { get; set; }
    }
}

/// <summary>
/// One physical device: its key and its HID interfaces, best first.
/// </summary>
internal sealed record DeviceGroup<TKey, TDevices>(TKey PhysicalKey, TDevices Devices);
