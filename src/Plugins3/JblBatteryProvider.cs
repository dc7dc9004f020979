/*
 * Reads battery state for enumerated devices and publishes it to the host context. Each scan or
 * report call takes a single-slot lock and enumerates devices, falling back to the last good list
 * if enumeration throws. It then awaits Publish on the thread pool while still holding the lock,
 * so only one pass at a time touches _states and _latest. Publish groups descriptors per physical
 * device and registers every role through Route. It then reads a connector snapshot and writes a
 * reading, a probing state or a flagged state for each role. Entries not seen in the pass are
 * removed from the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Codecs;
using App.Devices;
using BatteryProtocol;
using Core;
using DeviceProfiles;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;

using DeviceDescriptor = App.Codecs.DeviceDescriptor;
using DeviceProfile2 = App.Devices.DeviceProfile2;
namespace Plugins3;

public sealed class JblBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Held across enumeration and Publish; _states is a plain Dictionary and depends on this for
    /// exclusive access.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);
    /// <summary>
    /// One entry per role of each physical device, kept between passes so Confirmed and
    /// HasCandidate carry over.
    /// </summary>
    private readonly Dictionary<string, DeviceEntry> _states = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<CancellationToken, Task<IReadOnlyList<DeviceDescriptor>>> _enumerate;
    private readonly DeviceConnector _connector;
    /// <summary>
    /// Last successful enumeration result, reused when a later enumeration throws.
    /// </summary>
    private IReadOnlyList<DeviceDescriptor> _latest = [];

    public string Name => StringTable.BatteryApi();

    public JblBatteryProvider()
        : this(HidDeviceScanner.ScanAsync)
    {
    }

    /// <summary>
    /// Lets callers inject the enumerator and a TimeProvider, which goes to the DeviceConnector.
    /// </summary>
    internal JblBatteryProvider(
        Func<CancellationToken, Task<IReadOnlyList<DeviceDescriptor>>> enumerate,
        TimeProvider? time = null)
    {
        _enumerate = enumerate;
        _connector = new DeviceConnector(time);
    }

    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken token) => QueryAsync(context, null, token);

    /// <summary>
    /// The value is forwarded unchanged to NotifyBatteryLevel for every role's device in the pass.
    /// </summary>
    public Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken token) => QueryAsync(context, value, token);

    private async Task QueryAsync(IBatteryProviderContext context, int? limit, CancellationToken token)
    {
        await _scanLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            DeviceConnector.Prepare(token);
            IReadOnlyList<DeviceDescriptor> parsed;
            var valid = true;
            try
            {
                parsed = await _enumerate(token).ConfigureAwait(false);
            }
            catch (Exception x) when (x is not OperationCanceledException)
            {
                // Cancellation still propagates. Other failures use the cached list with
                // FeatureLength set to 0, so devices from the last good scan keep their entries
                // instead of being removed as stale.
                Logger.Warn(StringTable.QueryFailedPrefix() + x.Message, StringTable.LogCategory(), StringTable.LogSource(), 36);
                valid = false;
                parsed = _latest.Select(d => d with { FeatureLength = 0 }).ToArray();
            }

            DeviceConnector.Prepare(token);
            // _latest only advances on success, so repeated failures keep starting from the same
            // last good list.
            if (valid) _latest = parsed;
            // Awaiting inside the try keeps the lock held until Publish finishes.
            await Task.Run(() => Publish(context, parsed, limit, token), token).ConfigureAwait(false);
        }
        finally
        {
            _scanLock.Release();
        }
    }

    private void Publish(IBatteryProviderContext context, IReadOnlyList<DeviceDescriptor> parsed, int? limit, CancellationToken token)
    {
        var seenProviderKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // For non-950 models the key includes the product id, so two models behind one physical
        // key form separate groups; 950 models group by physical key alone.
        foreach (var physicalGroup in parsed.GroupBy(x => BuildDeviceKey(x), StringComparer.OrdinalIgnoreCase))
        {
            DeviceConnector.Prepare(token);

            // Highest FeatureLength first, with ties broken by path, so the same primary is chosen
            // from the same inputs.
            var candidates = physicalGroup
                .OrderByDescending(x => x.FeatureLength)
                .ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // GroupBy never yields an empty group, so index 0 always exists.
            var primary = candidates[0];
            var model = primary.Model;
            foreach (var role in model.Roles)
            {
                // The ball role keys on the group key alone; other roles append the role, so a
                // two-role model gets two entries.
                var providerKey = ProviderKey(physicalGroup.Key, role);
                // Recorded before any reading, so a role that gets no value this pass is still not
                // treated as stale.
                seenProviderKeys.Add(providerKey);
                if (!_states.TryGetValue(providerKey, out var state))
                    _states[providerKey] = state = new DeviceEntry(providerKey, DeviceName(model, role));

                Route(context, primary, role, state);
                if (limit is { } value) context.NotifyBatteryLevel(state.DeviceId, value);
            }

            // Connect gets every candidate, not just the primary; its snapshot drives the second
            // per-role pass.
            var snapshot = _connector.Connect(candidates, token);
            token.ThrowIfCancellationRequested();
            foreach (var role in model.Roles)
            {
                var state = _states[ProviderKey(physicalGroup.Key, role)];
                // A Tws snapshot wins for the ball role: left, right and case levels go out in one
                // report and the Batteries lookup is skipped.
                if (role == StringTable.RoleBall() && snapshot.Tws is { } c)
                {
                    BindSingleAlias(context, primary, role, state);
                    context.ApplyBatteryReport(state.DeviceName, state.DeviceId, DeviceSource.Jbl, c.Left, c.Right,
                        c.Case, StringTable.StateNormal(), c.CaseCharging);
                    state.Confirmed = true;
                    continue;
                }

                // With no battery for a role, a status goes out only if the entry was confirmed or
                // resolved earlier; otherwise the role is left unpublished this pass.
                if (snapshot.Batteries.TryGetValue(role, out var battery))
                {
                    if (role == StringTable.RoleBall() && model.Is950 && battery.Percent == 0)
                    {
                        // Harman SDK 的“未上报”返回 0%，不能作为真实 0% 电量展示。
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DeviceName, state.DeviceId, DeviceSource.Jbl, StringTable.StateNormal());
                    }
                    else
                    {
                        BindSingleAlias(context, primary, role, state);
                        context.UpsertDevice(state.DeviceName, state.DeviceId, battery.Percent,
                            battery.IsCharging ? StringTable.StateCharging() : StringTable.StateNormal(),
                            DeviceSource.Jbl, false, false, false, battery.IsCharging, false, null);
                        // Once set, later passes publish a status for this role even when its
                        // reading is missing.
                        state.Confirmed = true;
                    }
                }
                else if (state.Confirmed || state.HasCandidate)
                {
                    // For the 950 ball role, a null Connected shows probing with level -1 and
                    // false is flagged as temporarily without signal; any other case gets a
                    // flagged normal state.
                    if (model.Is950 && role == StringTable.RoleBall() && snapshot.Connected is null)
                    {
                        context.UpsertDevice(state.DeviceName, state.DeviceId, -1, StringTable.StateProbing(),
                            DeviceSource.Jbl, false, false, false, false, true, null);
                    }
                    else if (model.Is950 && role == StringTable.RoleBall() && snapshot.Connected == false)
                    {
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DeviceName, state.DeviceId, DeviceSource.Jbl, StringTable.StateTempNoSignal());
                    }
                    else
                    {
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DeviceName, state.DeviceId, DeviceSource.Jbl, StringTable.StateNormal());
                    }
                }
            }
        }

        // A cancelled pass stops here, so no device is removed.
        token.ThrowIfCancellationRequested();
        // The keys are copied first because entries are removed from _states inside the loop.
        foreach (var stale in _states.Keys.Where(k => !seenProviderKeys.Contains(k)).ToArray())
        {
            context.RemoveDevice(_states[stale].DeviceId);
            _states.Remove(stale);
        }
    }

    private static void Route(IBatteryProviderContext context, DeviceDescriptor d, string role, DeviceEntry s)
    {
        // True when the product id has a known profile; this selects Exact matching and exposes
        // the candidate id even for unconfirmed entries.
        var ids = DeviceProfiles2.FindByProductId(d.Model.ProductId) is not null;
        // MatchType example: a two-role model is Family whatever its profile; a one-role model is
        // Exact with a known profile, otherwise PhysicalOnly.
        var c = new DeviceRegistration
        {
            PluginId = BatteryPlugin.PluginMetadata.Id,
            Source = DeviceSource.Jbl,
            PhysicalKey = d.PhysicalKey,
            VendorId = 0x0ECB,
            ProductId = (ushort)d.Model.ProductId,
            RoleKey = RoleKey(d, role),
            RouteKey = StringTable.RouteProductPrefix() + d.Model.ProductId.ToString(StringTable.ProductIdFormat()),
            ModelKey = d.Model.Name,
            MatchType = d.Model.Roles.Length > 1 ? MatchKind.Family : ids ? MatchKind.Exact : MatchKind.PhysicalOnly,
            CandidateDeviceId = ids || s.Confirmed || s.HasCandidate ? s.DeviceId : null,
            CandidateDisplayName = ids || s.Confirmed || s.HasCandidate ? s.DeviceName : null
        };
        context.RegisterDevice(c);
        // Only unconfirmed entries look up an existing match; a non-blank id replaces the entry's
        // id and name and sets HasCandidate.
        if (!s.Confirmed && context.TryResolveDevice(BatteryPlugin.PluginMetadata.Id, d.PhysicalKey, c.RoleKey, out var confirmedId, out var confirmedName) &&
            !string.IsNullOrWhiteSpace(confirmedId))
        {
            s.DeviceId = confirmedId;
            s.DeviceName = confirmedName;
            s.HasCandidate = true;
        }
        // Candidate fields are recomputed because the lookup above may just have changed DeviceId
        // and HasCandidate.
        CandidatePublisher.Bind(context, c with
        {
            CandidateDeviceId = ids || s.Confirmed || s.HasCandidate ? s.DeviceId : null,
            CandidateDisplayName = ids || s.Confirmed || s.HasCandidate ? s.DeviceName : null
        },
            s.Confirmed || s.HasCandidate ? s.DeviceId : null, s.DeviceName);
    }

    /// <summary>
    /// Called just before a real reading is published, binding the registry entry to the entry's
    /// current device id and name.
    /// </summary>
    private static void BindSingleAlias(IBatteryProviderContext context, DeviceDescriptor d, string role, DeviceEntry s)
    {
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = BatteryPlugin.PluginMetadata.Id,
            Source = DeviceSource.Jbl,
            PhysicalKey = d.PhysicalKey,
            VendorId = 0x0ECB,
            ProductId = (ushort)d.Model.ProductId,
            RoleKey = RoleKey(d, role),
            RouteKey = StringTable.RouteProductPrefix() + d.Model.ProductId.ToString(StringTable.ProductIdFormat()),
            ModelKey = d.Model.Name,
            DisplayName = s.DeviceName,
            ConfirmedDeviceId = s.DeviceId
        });
    }

    internal static string BuildDeviceKey(DeviceDescriptor d) => BuildDeviceKey(d.PhysicalKey, d.Model);

    private static string BuildDeviceKey(string physicalKey, DeviceProfile2 model) =>
        StringTable.PhysicalKeyPrefix() + physicalKey +
        (model.Is950 ? StringTable.NoSuffix() : StringTable.PhysicalKeySeparator() + model.ProductId.ToString(StringTable.ProductIdFormat()));

    private static string ProviderKey(string physicalKey, string role) =>
        role == StringTable.RoleBall() ? physicalKey : physicalKey + StringTable.PhysicalKeySeparator() + role;

    /// <summary>
    /// 950 models use the bare role; others prefix the product id, matching how BuildDeviceKey
    /// keeps their groups apart.
    /// </summary>
    private static string RoleKey(DeviceDescriptor d, string role) =>
        d.Model.Is950 ? role : d.Model.ProductId.ToString(StringTable.ProductIdFormat()) + StringTable.PhysicalKeySeparator() + role;

    /// <summary>
    /// Left and right roles get their name suffixes; any other role uses the bare model name.
    /// </summary>
    private static string DeviceName(DeviceProfile2 model, string role) =>
        model.Name + (role == StringTable.RoleLeft() ? StringTable.NameLeftSuffix() : role == StringTable.RoleRight() ? StringTable.NameRightSuffix() : StringTable.NoSuffix());

    /// <summary>
    /// Confirmed is set once a reading is published; HasCandidate is set once the context resolves
    /// an existing device id.
    /// </summary>
    private sealed class DeviceEntry
    {
        internal string DeviceId;
        internal string DeviceName;
        internal bool Confirmed;
        internal bool HasCandidate;

        public DeviceEntry(string id, string name)
        {
            DeviceId = id;
            DeviceName = name;
        }
    }
}
