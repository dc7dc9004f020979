/*
 * Polls battery levels for HID devices and reports them to a provider context, keeping per-device
 * identity state across polls. Each refresh runs under a single gate: it enumerates devices,
 * groups them by physical key, and locks each group while it tries its interfaces within a shared
 * time budget. Rongyuan groups are read through a status-and-receiver exchange that covers two
 * roles; other groups are read with a single battery report. Roles that were found get published.
 * Known roles that were not read are re-registered from cached state, and groups that are no
 * longer enumerated are removed from the context and forgotten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Codecs;
using BatteryProtocol;
using Core;
using Localization;
#pragma warning disable CA1416, SYSLIB0056
namespace Battery.Plugins;

public sealed class CachedBatteryProvider : EasyBluetooth.Services.Providers.IBatteryProvider
{
    /// <summary>
    /// Cached state keyed first by physical key (case-insensitive) and then by role key. It
    /// persists across refreshes, so device ids assigned once are reused, and a group's entry is
    /// dropped only when that group disappears from an enumeration.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, CandidateState>> _candidates = new(StringComparer.OrdinalIgnoreCase);

    private readonly Func<CancellationToken, Task<IReadOnlyList<HidDeviceInfo>>> _enumerate;

    /// <summary>
    /// Builds the timed transport for an opened stream. It receives the group's elapsed-time
    /// function, so every query in a group draws on the same clock.
    /// </summary>
    private readonly Func<IStreamTransform, CancellationToken, Func<long>, TimedTransport> _createQuery;

    /// <summary>
    /// Maps a physical key to a device-id prefix. Publish appends a separator and the role key to
    /// it.
    /// </summary>
    private readonly Func<string, string> _stableId;

    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Serializes refreshes. `_candidates` and `_keyboardFirst` are plain collections mutated with
    /// no other locking, so overlapping refreshes must not run.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Holds the groups whose last answered status poll queried the keyboard role first. Membership
    /// flips on each answered poll, so the query order alternates.
    /// </summary>
    private readonly HashSet<string> _keyboardFirst = new(StringComparer.OrdinalIgnoreCase);

    public string Name
    {
        get
        {
            return StringTable.CdK();
        }
    }

    /// <summary>
    /// Passes null for the query factory and the time provider, which makes the internal
    /// constructor substitute its defaults.
    /// </summary>
    public CachedBatteryProvider() : this(((t) => DeviceScanner.ScanAsync(t)), (Func<IStreamTransform, CancellationToken, Func<long>, TimedTransport>)null, ((string n) => DeviceScanner.ResolveName(n)), (TimeProvider)null)
    {
    }

    internal CachedBatteryProvider(Func<CancellationToken, Task<IReadOnlyList<HidDeviceInfo>>> enumerate, Func<IStreamTransform, CancellationToken, Func<long>, TimedTransport> query = null, Func<string, string> stableId = null, TimeProvider timeProvider = null)
    {
        _enumerate = enumerate;
        _createQuery = query ?? ((n, t, u) => new TimedTransport(n, t, u, null));
        _stableId = stableId ?? ((string n) => StringTable.CVp() + n);
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public Task StartScanAsync(EasyBluetooth.Services.Providers.IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        return RefreshAsync(context, default(int?), cancellationToken);
    }

    /// <summary>
    /// Unlike StartScanAsync, this supplies a level, which Refresh forwards through
    /// NotifyBatteryLevel for every candidate that has an id.
    /// </summary>
    public Task ReportValueAsync(EasyBluetooth.Services.Providers.IBatteryProviderContext context, int level, CancellationToken cancellationToken)
    {
        return RefreshAsync(context, level, cancellationToken);
    }

    private async Task RefreshAsync(EasyBluetooth.Services.Providers.IBatteryProviderContext context, int? level, CancellationToken cancellationToken)
    {
        // Cancellation is checked before waiting, after entering the gate and after enumeration,
        // so a cancelled call stops early. The gate is released in finally, including when Refresh
        // throws.
        TimedTransport.CheckCancelled(cancellationToken);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            TimedTransport.CheckCancelled(cancellationToken);
            IReadOnlyList<HidDeviceInfo> devices = await _enumerate(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            TimedTransport.CheckCancelled(cancellationToken);
            // Refresh does synchronous device I/O, so it runs on the thread pool while the gate is
            // still held.
            await Task.Run(() => Refresh(context, devices, level, cancellationToken), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Refresh(EasyBluetooth.Services.Providers.IBatteryProviderContext context, IReadOnlyList<HidDeviceInfo> devices, int? level, CancellationToken cancellationToken)
    {
        // The first device of each group supplies Vid, Pid and the Rongyuan flag for the whole
        // group.
        var source = devices.GroupBy((HidDeviceInfo item) => item.PhysicalKey, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var group in source)
        {
            TimedTransport.CheckCancelled(cancellationToken);
            HidDeviceInfo first = group.First();
            // The per-key lock is held for the whole group, covering the role setup, every
            // interface query and the final re-registration.
            using (DeviceLockManager.AcquireLock(group.Key, cancellationToken))
            {
                // The clock starts only after the lock is acquired, so time spent waiting for the
                // lock does not eat into the group's budget.
                long start = _timeProvider.GetTimestamp();
                Func<long> elapsed = () => (long)_timeProvider.GetElapsedTime(start).TotalMilliseconds;
                if (!_candidates.TryGetValue(group.Key, out var roles))
                {
                    _candidates[group.Key] = roles = new Dictionary<string, CandidateState>();
                }
                HashSet<string> reported = new HashSet<string>();
                HashSet<string> reset = new HashSet<string>();
                bool answered = false;
                // Rongyuan groups carry two roles, UR (the keyboard role, per the mapping used
                // below) and PZ; every other group carries only PZ.
                string[] roleKeys = (first.Rongyuan ? new string[2] { StringTable.UR(), StringTable.PZ() } : new string[1] { StringTable.PZ() });
                foreach (string roleKey in roleKeys)
                {
                    if (!roles.TryGetValue(roleKey, out var candidate))
                    {
                        roles[roleKey] = candidate = new CandidateState();
                    }
                    // Registers each role with whatever state is cached. If the role has no id
                    // yet, it asks the context for a previously resolved device, stores that id
                    // and name, and registers again so the context sees them.
                    Register(context, first, roleKey, candidate);
                    if (candidate.CandidateDeviceId.Length == 0 && context.TryResolveDevice(IkbcPlugin.DefaultMetadata.Id, group.Key, roleKey, out var deviceId, out var displayName))
                    {
                        candidate.CandidateDeviceId = deviceId;
                        candidate.CandidateDisplayName = displayName;
                        Register(context, first, roleKey, candidate);
                    }
                }
                // Interfaces are tried in path order. The loop stops at the first one that
                // answers, or once 3000 elapsed milliseconds have passed; the check runs before
                // each interface is opened.
                foreach (HidDeviceInfo device in group.OrderBy((HidDeviceInfo item) => item.Path, StringComparer.OrdinalIgnoreCase))
                {
                    if (elapsed() >= 3000)
                    {
                        break;
                    }
                    TimedTransport.CheckCancelled(cancellationToken);
                    // A failure on one interface is logged and the next interface is tried.
                    // Cancellation is rethrown so it ends the whole refresh.
                    try
                    {
                        using IStreamTransform stream = device.Open();
                        TimedTransport query = _createQuery(stream, cancellationToken, elapsed);
                        if (first.Rongyuan)
                        {
                            if (!query.TryGetStatus(out Protocol2.DeviceStatus status))
                            {
                                continue;
                            }
                            answered = true;
                            // Example: on the first answered poll the key is absent, so the
                            // keyboard role goes first and the key is added; on the next poll the
                            // key is present, so the other role goes first and the key is removed.
                            bool keyboardFirst = !_keyboardFirst.Contains(group.Key);
                            if (keyboardFirst)
                            {
                                _keyboardFirst.Add(group.Key);
                            }
                            else
                            {
                                _keyboardFirst.Remove(group.Key);
                            }
                            bool[] order = [keyboardFirst, !keyboardFirst];
                            for (int i = 0; i < order.Length; i++)
                            {
                                bool keyboard = order[i];
                                string roleKey = (keyboard ? StringTable.UR() : StringTable.PZ());
                                CandidateState candidate = roles[roleKey];
                                // A role is skipped when the status reports it unusable or when
                                // the transport's time budget has run out mid-group.
                                if (!status.IsUsable(keyboard) || query.Expired)
                                {
                                    continue;
                                }
                                uint? receiverId;
                                try
                                {
                                    // A timeout while finding the receiver id skips only this
                                    // role; the other role is still attempted.
                                    receiverId = query.FindReceiverId(keyboard);
                                }
                                catch (TimeoutException)
                                {
                                    continue;
                                }
                                // A receiver id that is unknown, or that belongs to the other kind
                                // of device, clears the role's identity and marks it reset, which
                                // keeps the final pass from re-registering it. A null id matches
                                // neither branch and leaves the role untouched.
                                if (receiverId.HasValue && (!Protocol2.KnownDevices.TryGetValue(receiverId.Value, out var known) || known.Keyboard != keyboard))
                                {
                                    ResetCandidate(context, first, roleKey, candidate);
                                    reset.Add(roleKey);
                                }
                                else if (receiverId.HasValue && Protocol2.KnownDevices.TryGetValue(receiverId.Value, out var info) && query.TryGetStatus(out Protocol2.DeviceStatus current) && current.IsUsable(keyboard))
                                {
                                    int battery = current.BatteryLevel(keyboard);
                                    // Levels above 100 are not published. The role then falls
                                    // through to the final pass, which republishes its cached
                                    // entry.
                                    if (battery <= 100)
                                    {
                                        Publish(context, first, roleKey, candidate, info.Id, info.Name, battery, charging: false, level);
                                        reported.Add(roleKey);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Non-Rongyuan devices use the interface's own report ids and lengths.
                            // A reading counts as an answer even when it reports the device
                            // offline.
                            if (!query.TryReadBattery(device.OutputId, device.OutputDataLength, device.InputId, first.Pid, out var reading))
                            {
                                continue;
                            }
                            answered = true;
                            if (reading.Online)
                            {
                                // The display-name suffix depends only on whether the group's Pid
                                // equals one specific value.
                                string suffix = ((first.Pid == 36863) ? StringTable.CdL() : StringTable.Cdk());
                                Publish(context, first, StringTable.PZ(), roles[StringTable.PZ()], reading.Pid, Protocol2.KnownNames[reading.Pid] + suffix, reading.Battery, reading.Charging, level);
                                reported.Add(StringTable.PZ());
                            }
                        }
                        // `answered` is set by any successful status or battery read, even when
                        // nothing was published, so the remaining interfaces are skipped.
                        if (answered)
                        {
                            break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        EasyBluetooth.Services.Logger.Info($"{StringTable.Cdl()}{group.Key}{StringTable.Wt()}{device.Path}{StringTable.Bbz()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.aFQ()}{ex.Message}", StringTable.zd(), StringTable.CdM(), 127);
                    }
                }
                // Every role not reset in this pass is re-registered. A role that has an id but
                // was not reported this time gets a flagged update built from its cached name and
                // id, plus the level if one was supplied.
                foreach (KeyValuePair<string, CandidateState> entry in roles)
                {
                    if (!reset.Contains(entry.Key))
                    {
                        Register(context, first, entry.Key, entry.Value);
                        if (!reported.Contains(entry.Key) && entry.Value.CandidateDeviceId.Length != 0)
                        {
                            if (level.HasValue)
                            {
                                context.NotifyBatteryLevel(entry.Value.CandidateDeviceId, level.Value);
                            }
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, entry.Value.CandidateDisplayName, entry.Value.CandidateDeviceId, EasyBluetooth.Models.DeviceSource.Ikbc, StringTable.Qz());
                        }
                    }
                }
                continue;
            }
        }
        TimedTransport.CheckCancelled(cancellationToken);
        // Any cached group missing from this enumeration has its device ids removed from the
        // context and its toggle forgotten. An empty enumeration therefore clears every group.
        HashSet<string> present = source.Select((IGrouping<string, HidDeviceInfo> item) => item.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string[] stale = _candidates.Keys.Where((string key) => !present.Contains(key)).ToArray();
        foreach (string key in stale)
        {
            foreach (CandidateState candidate in _candidates[key].Values)
            {
                if (candidate.CandidateDeviceId.Length > 0)
                {
                    context.RemoveDevice(candidate.CandidateDeviceId);
                }
            }
            _candidates.Remove(key);
            _keyboardFirst.Remove(key);
        }
    }

    /// <summary>
    /// Empty cached ids and names are sent as null, and a model key is included only once a model
    /// id is known. Rongyuan devices are matched by role, all others exactly.
    /// </summary>
    private static DeviceRegistration CreateRegistration(HidDeviceInfo device, string roleKey, CandidateState candidate)
    {
        DeviceRegistration obj = new DeviceRegistration
        {
            PluginId = IkbcPlugin.DefaultMetadata.Id,
            Source = EasyBluetooth.Models.DeviceSource.Ikbc,
            PhysicalKey = device.PhysicalKey,
            VendorId = device.Vid,
            ProductId = device.Pid,
            RouteKey = GetRouteKey(device),
            RoleKey = roleKey,
            MatchType = (device.Rongyuan ? MatchKind.Role : MatchKind.Exact),
            CandidateDeviceId = ((candidate.CandidateDeviceId.Length == 0) ? null : candidate.CandidateDeviceId),
            CandidateDisplayName = ((candidate.CandidateDisplayName.Length == 0) ? null : candidate.CandidateDisplayName),
            ModelKey = candidate.ModelId.HasValue ? (StringTable.Cdm() + candidate.ModelId) : null,
            AllowVidPidFallback = false
        };
        return obj;
    }

    private static void Register(EasyBluetooth.Services.Providers.IBatteryProviderContext context, HidDeviceInfo device, string roleKey, CandidateState candidate)
    {
        context.RegisterDevice(CreateRegistration(device, roleKey, candidate));
    }

    private static string GetRouteKey(HidDeviceInfo device)
    {
        // Formats Vid and Pid with the same format string and joins them with the same separator
        // that Publish uses inside device ids.
        return $"{device.Vid.ToString(StringTable.hW())}{StringTable.VO()}{device.Pid.ToString(StringTable.hW())}";
    }

    private static void ResetCandidate(EasyBluetooth.Services.Providers.IBatteryProviderContext context, HidDeviceInfo device, string roleKey, CandidateState candidate)
    {
        // The identity is published with the old device id before the fields are cleared, so the
        // context receives the id being dropped.
        BatteryReportReader.PublishIdentity(context, IkbcPlugin.DefaultMetadata.Id, EasyBluetooth.Models.DeviceSource.Ikbc, device.PhysicalKey, device.Vid, device.Pid, GetRouteKey(device), roleKey, candidate.CandidateDeviceId);
        candidate.CandidateDeviceId = (candidate.CandidateDisplayName = StringTable.hx());
        candidate.ModelId = null;
    }

    private void Publish(EasyBluetooth.Services.Providers.IBatteryProviderContext context, HidDeviceInfo device, string roleKey, CandidateState candidate, uint modelId, string displayName, int battery, bool charging, int? level)
    {
        // An existing id is kept. Otherwise one is built as stableId(physicalKey) + separator +
        // roleKey, so a role's id is fixed from its first publish onwards.
        candidate.CandidateDeviceId = ((candidate.CandidateDeviceId.Length != 0) ? candidate.CandidateDeviceId : (_stableId(device.PhysicalKey) + StringTable.VO() + roleKey));
        candidate.CandidateDisplayName = displayName;
        candidate.ModelId = modelId;
        EasyBluetooth.Services.Logger.Info($"{StringTable.CdN()}{device.PhysicalKey}{StringTable.aKa()}{roleKey}{StringTable.Kp()}{modelId}{StringTable.Bes()}{candidate.CandidateDeviceId}{StringTable.awe()}{battery}{StringTable.aGD()}{charging}{StringTable.Wt()}{device.Path}", StringTable.avT(), StringTable.CdM(), 170);
        // The confirmed registry update goes first, then registration with the new model id, then
        // the level notification, and finally the device upsert with the reading's battery and
        // charging values.
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = IkbcPlugin.DefaultMetadata.Id,
            Source = EasyBluetooth.Models.DeviceSource.Ikbc,
            PhysicalKey = device.PhysicalKey,
            VendorId = device.Vid,
            ProductId = device.Pid,
            RouteKey = GetRouteKey(device),
            RoleKey = roleKey,
            ModelKey = (StringTable.Cdm() + modelId),
            DisplayName = displayName,
            ConfirmedDeviceId = candidate.CandidateDeviceId
        });
        Register(context, device, roleKey, candidate);
        if (level.HasValue)
        {
            context.NotifyBatteryLevel(candidate.CandidateDeviceId, level.Value);
        }
        context.UpsertDevice(displayName, candidate.CandidateDeviceId, battery, StringTable.Qz(), EasyBluetooth.Models.DeviceSource.Ikbc, false, false, false, charging, false, null);
    }

    /// <summary>
    /// Mutable identity cache for one role of one physical device. The id and display name start as
    /// the same table string, and the rest of the code treats a zero-length id as "not yet
    /// assigned".
    /// </summary>
    private sealed class CandidateState
    {
        internal uint? ModelId;

        internal string CandidateDeviceId = StringTable.hx();

        internal string CandidateDisplayName = StringTable.hx();
    }
}
