/*
 * Reads battery levels from HID devices that expose a vendor-defined interface and keeps the
 * host's device registry in step with them. RefreshAsync is reached from StartScanAsync (no level)
 * or ReportValueAsync (a supplied level). It takes a one-at-a-time gate and gets candidates from
 * the enumerate delegate. For each candidate it registers a descriptor, confirms identity, either
 * forwards the supplied level or runs the candidate's query, and then upserts or removes the
 * device. EnumerateAsync groups local HID devices by physical key, and BuildCandidate probes each
 * interface for a report route, attaching a query only when exactly one route fits.
 */
using System.Diagnostics;
using App.Interop;
using BatteryProtocol;
using Core;
using DeviceProfiles;
using DeviceProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using Protocol;
using UsbCapture;

namespace HidBatteryProviders;

/// <summary>
/// 通过厂商自定义 HID 接口读取电量的提供器:枚举匹配的 HID 接口,按物理键分组,
/// 逐组查询电量并维护设备登记。
/// </summary>
public sealed class HidBatteryProvider4 : IBatteryProvider
{
    /// <summary>
    /// Source of candidates: the internal constructor injects it, and the public one binds
    /// EnumerateAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<HidCandidate>>> _enumerate;
    /// <summary>
    /// Serialises RefreshAsync so the _observations changes and registry calls of one pass never
    /// interleave with another pass.
    /// </summary>
    private readonly SemaphoreSlim _queryGate = new(1, 1);
    /// <summary>
    /// Per physical key state carried across refreshes, compared ignoring case to match the
    /// grouping in EnumerateAsync. An entry is rebuilt when the candidate's model changes. It is
    /// dropped when the key disappears, is rejected, or is claimed elsewhere.
    /// </summary>
    private readonly Dictionary<string, DeviceEntry> _observations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last logged description per group key. BuildCandidate logs only when it changes, and
    /// EnumerateAsync prunes keys no longer present.
    /// </summary>
    private readonly Dictionary<string, string> _hidFingerprints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Id starts as the derived id and may be replaced by the id the context resolves. ConfirmedId
    /// holds an already accounted plain id, which is migrated once a valid reading arrives.
    /// NeedsRefresh, set after a scan pass, lets the next reported level be notified without
    /// TryUpdateLevel.
    /// </summary>
    private sealed class DeviceEntry(string id, ResultCode model)
    {
        public string Id = id;
        public ResultCode Model = model;
        public string? ConfirmedId;
        public bool IsConfirmed;
        public int? LastBattery;
        public DateTimeOffset? LastReadAt;
        public bool NeedsRefresh;
    }

    internal HidBatteryProvider4(Func<CancellationToken, Task<IReadOnlyList<HidCandidate>>> enumerate)
    {
        _enumerate = enumerate;
    }

    public HidBatteryProvider4()
    {
        _enumerate = EnumerateAsync;
    }

    public string Name => StringTable.ProviderName();

    internal static string DeviceId(string physicalKey) => StringTable.DeviceIdPrefix() + physicalKey;
    /// <summary>
    /// Only the NameChecked model gets the named prefix; every other model shares the plain prefix.
    /// </summary>
    internal static string DeviceId(string physicalKey, ResultCode model)
        => model != ResultCode.NameChecked ? DeviceId(physicalKey) : StringTable.NamedDeviceIdPrefix() + physicalKey;
    /// <summary>
    /// True when the context maps the key to the plain id from the source equal to FlagOff, the
    /// same test RefreshAsync applies before setting ConfirmedId.
    /// </summary>
    internal static bool HasAccountedRelation(IBatteryProviderContext context, string physicalKey)
        => context.TryResolveDevice(StringTable.PluginId(), physicalKey, StringTable.RoleKey(), out var id, out var source)
           && source == StringTable.FlagOff() && string.Equals(id, DeviceId(physicalKey), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Each checkpoint also consults PauseGate, so a pause surfaces as an exception here, not only
    /// token cancellation.
    /// </summary>
    private static void ThrowIfCanceled(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }
    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        => RefreshAsync(context, null, cancellationToken);
    /// <summary>
    /// A scan passes no level, so each candidate is queried. A reported level is forwarded instead
    /// of querying when NeedsRefresh is set or the context accepts it.
    /// </summary>
    public Task ReportValueAsync(IBatteryProviderContext context, int level, CancellationToken cancellationToken)
        => RefreshAsync(context, level, cancellationToken);

    /// <summary>
    /// Display name and model key stay null until the observation is confirmed; the association
    /// list holds only the candidate's own key.
    /// </summary>
    private static DeviceRegistration DescriptorFor(HidCandidate candidate, DeviceEntry observation) => new()
    {
        PluginId = StringTable.PluginId(), Source = DeviceSource.Vter, PhysicalKey = candidate.Key, VendorId = candidate.VendorId,
        ProductId = candidate.UsbProductId, RouteKey = DeviceCatalog.GetRouteKey(observation.Model),
        RoleKey = StringTable.RoleKey(),
        MatchType = MatchKind.ExactProduct, CandidateDeviceId = observation.Id,
        CandidateDisplayName = observation.IsConfirmed ? DeviceCatalog.GetDisplayName(observation.Model) : null,
        ModelKey = observation.IsConfirmed ? DeviceCatalog.GetModelKey(observation.Model) : null,
        AllowVidPidFallback = false, AssociationMembers = new SingleItemList<string>(candidate.Key)
    };

    private async Task RefreshAsync(IBatteryProviderContext context, int? requestedLevel, CancellationToken cancellationToken)
    {
        // Checked before waiting so a canceled or paused call does not queue behind a running
        // refresh, and again after the wait because the state may have changed while blocked.
        ThrowIfCanceled(cancellationToken);
        await _queryGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfCanceled(cancellationToken);
            var candidates = await _enumerate(cancellationToken).ConfigureAwait(false);

            // Keys present in this pass, used after the loop to drop observations whose devices
            // vanished.
            var seen = candidates.Select(c => c.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var candidate in candidates)
            {
                ThrowIfCanceled(cancellationToken);
                // Receivers of vendor 14000 that ModelResolver claims are left to it: any entry
                // this provider held is removed from the registry and forgotten.
                if (candidate.VendorId == 14000 && candidate.Receiver &&
                    ModelResolver.TryResolve(context, candidate.Key))
                {
                    if (_observations.Remove(candidate.Key, out var registered))
                        context.RemoveDevice(registered.Id);
                    continue;
                }
                // A missing entry or a changed model yields a fresh entry, resetting confirmation,
                // last reading and pending id.
                if (!_observations.TryGetValue(candidate.Key, out var observation) || observation.Model != candidate.Model)
                    _observations[candidate.Key] = observation = new DeviceEntry(DeviceId(candidate.Key, candidate.Model), candidate.Model);
                // For a NameChecked device, remember a plain id the context already accounts for,
                // so it can be pointed at the named id after the first valid reading.
                if (candidate.Model == ResultCode.NameChecked
                    && observation.ConfirmedId is null
                    && context.TryResolveDevice(StringTable.PluginId(), candidate.Key, StringTable.RoleKey(), out var verifiedId, out var verifiedSource)
                    && verifiedSource == StringTable.FlagOff()
                    && string.Equals(verifiedId, DeviceId(candidate.Key), StringComparison.OrdinalIgnoreCase))
                    observation.ConfirmedId = verifiedId;

                // A NameChecked device with an untrusted, non-blank product name is registered
                // once with historical identity invalidated, then both ids are removed and its
                // entry dropped. A blank name skips this branch and only blocks the query later
                // through nameAccepted.
                if (candidate.Model == ResultCode.NameChecked && !string.IsNullOrWhiteSpace(candidate.ProductName)
                    && !DeviceCatalog.IsTrustedProductName(candidate.ProductName))
                {
                    context.RegisterDevice(DescriptorFor(candidate, observation) with { InvalidateHistoricalIdentity = true });
                    context.RemoveDevice(observation.Id);
                    if (observation.ConfirmedId is not null) context.RemoveDevice(observation.ConfirmedId);
                    _observations.Remove(candidate.Key);
                    continue;
                }

                // Registered on every pass before any reading, so the context knows the device
                // even if the query fails.
                context.RegisterDevice(DescriptorFor(candidate, observation));

                // If the context already resolves this key to the derived id with a source equal
                // to the model's display name, adopt that id and re-register with display name and
                // model key filled in.
                if (!observation.IsConfirmed &&
                    context.TryResolveDevice(StringTable.PluginId(), candidate.Key, StringTable.RoleKey(), out var existingId, out var existingSource) &&
                    existingSource == DeviceCatalog.GetDisplayName(observation.Model) &&
                    string.Equals(existingId, DeviceId(candidate.Key, observation.Model), StringComparison.OrdinalIgnoreCase))
                {
                    observation.IsConfirmed = true;
                    observation.Id = existingId;
                    context.RegisterDevice(DescriptorFor(candidate, observation));
                }

                // Vendor 14000 receivers that the other provider already knows take no reported
                // level here and lose their entry after this pass.
                var knownElsewhere = candidate.Receiver && candidate.VendorId == 14000
                    && BatteryProviders2.HidBatteryProvider.IsKnownDevice(context, candidate.Key, requestedLevel);
                // With a reported level, notify directly when a scan left NeedsRefresh set or the
                // context accepts the update; the short-circuit skips TryUpdateLevel in the first
                // case. Otherwise fall through and query the device.
                if (!knownElsewhere && requestedLevel.HasValue
                    && (observation.NeedsRefresh || context.TryUpdateLevel(observation.Id, requestedLevel.Value)))
                {
                    observation.NeedsRefresh = false;
                    context.NotifyBatteryLevel(observation.Id, requestedLevel.Value);
                    continue;
                }

                // Non-NameChecked models always pass; a NameChecked one passes only with a trusted
                // name. A missing query or a rejected name gives a null status.
                var nameAccepted = candidate.Model != ResultCode.NameChecked || DeviceCatalog.IsTrustedProductName(candidate.ProductName);
                BatteryResult? status = candidate.Query is null || !nameAccepted
                    ? null
                    : await candidate.Query(cancellationToken).ConfigureAwait(false);
                ThrowIfCanceled(cancellationToken);

                // An Unknown model result invalidates the registration and drops the entry. The
                // derived id is removed only if confirmed, since only confirmed ids are upserted
                // by this provider.
                if (status is { Model: ResultCode.Unknown })
                {
                    context.RegisterDevice(DescriptorFor(candidate, observation) with { InvalidateHistoricalIdentity = true });
                    if (observation.IsConfirmed) context.RemoveDevice(observation.Id);
                    if (observation.ConfirmedId is not null) context.RemoveDevice(observation.ConfirmedId);
                    _observations.Remove(candidate.Key);
                    continue;
                }

                // Accepted only when the result's model matches the observation and the level lies
                // in 0 to 100 inclusive. For example, a reading of 101 or a mismatched model falls
                // to the branches below as if nothing were read.
                if (status is { Battery: int battery } && status.Value.Model == observation.Model && battery >= 0 && battery <= 100)
                {
                    observation.IsConfirmed = true;
                    observation.LastBattery = battery;
                    observation.LastReadAt = DateTimeOffset.UtcNow;
                    context.RegisterDevice(DescriptorFor(candidate, observation));
                    context.ApplyRegistry(new BatteryUpdate
                    {
                        PluginId = StringTable.PluginId(), Source = DeviceSource.Vter, PhysicalKey = candidate.Key, VendorId = candidate.VendorId,
                        ProductId = candidate.UsbProductId, RouteKey = DeviceCatalog.GetRouteKey(observation.Model),
                        RoleKey = StringTable.RoleKey(), ModelKey = DeviceCatalog.GetModelKey(observation.Model),
                        DisplayName = DeviceCatalog.GetDisplayName(observation.Model), ConfirmedDeviceId = observation.Id,
                        AssociationMembers = new SingleItemList<string>(candidate.Key)
                    });
                    // A pending plain id is pointed at the confirmed id once, then cleared so the
                    // migration is not repeated.
                    if (observation.ConfirmedId is not null)
                    {
                        context.UpdateDeviceStatus(observation.ConfirmedId, observation.Id, DeviceSource.Vter, StringTable.FlagOn());
                        observation.ConfirmedId = null;
                    }
                    // Fresh reading: every flag argument is false, unlike the stale upsert below.
                    context.UpsertDevice(DeviceCatalog.GetDisplayName(observation.Model), observation.Id, battery, StringTable.StatusLabel(),
                        DeviceSource.Vter, false, false, false, false, false, observation.LastReadAt);
                }
                else if (knownElsewhere)
                {
                    // Dropping the entry means the next pass starts it fresh.
                    _observations.Remove(candidate.Key);
                }
                else if (observation.IsConfirmed)
                {
                    // No valid reading but previously confirmed: the last stored level, or -1 when
                    // none, is upserted with two flags set and the earlier read time.
                    context.UpsertDevice(DeviceCatalog.GetDisplayName(observation.Model), observation.Id, observation.LastBattery ?? -1, StringTable.StatusLabel(),
                        DeviceSource.Vter, false, true, false, false, true, observation.LastReadAt);
                }

                // Scan passes leave NeedsRefresh set. A report pass that reaches here clears it
                // and still notifies the level.
                observation.NeedsRefresh = !requestedLevel.HasValue;
                if (requestedLevel.HasValue)
                    context.NotifyBatteryLevel(observation.Id, requestedLevel.Value);
            }

            ThrowIfCanceled(cancellationToken);
            // ToArray snapshots the keys so the dictionary is not changed while enumerated; only
            // confirmed ids are removed from the context.
            foreach (var gone in _observations.Keys.Where(key => !seen.Contains(key)).ToArray())
            {
                var observation = _observations[gone];
                if (observation.IsConfirmed) context.RemoveDevice(observation.Id);
                _observations.Remove(gone);
            }
        }
        finally
        {
            _queryGate.Release();
        }
    }

    /// <summary>枚举工作放到池线程,取消即刻归还调用方。</summary>
    private async Task<IReadOnlyList<HidCandidate>> EnumerateAsync(CancellationToken cancellationToken)
    {
        ThrowIfCanceled(cancellationToken);
        // Device GUIDs are gathered first and used to resolve each HID device's physical key.
        var deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        return await Task.Run<IReadOnlyList<HidCandidate>>(() =>
        {
            ThrowIfCanceled(cancellationToken);
            // Devices pass the catalog check and DeviceScanner.IsUsbDevice, then are
            // grouped by physical key case-insensitively so several interfaces of one device form
            // one candidate.
            var groups = DeviceList.Local.GetHidDevices()
                .Where(device => DeviceCatalog.IsSupported(device.VendorID, device.ProductID))
                .Where(DeviceScanner.IsUsbDevice)
                .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, deviceGuids), StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Fingerprints of groups absent from this enumeration are pruned, so a returning
            // device is logged again.
            var activeKeys = groups.Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var stale in _hidFingerprints.Keys.Where(key => !activeKeys.Contains(key)).ToArray())
                _hidFingerprints.Remove(stale);
            return groups.Select(group => BuildCandidate(group, cancellationToken)).ToArray();
        }, cancellationToken).ConfigureAwait(false);
    }

    private HidCandidate BuildCandidate(IGrouping<string, HidDevice> group, CancellationToken cancellationToken)
    {
        ThrowIfCanceled(cancellationToken);
        // Catalog flags are taken from the first interface of the group.
        var first = group.First();
        var isKnownModel = DeviceCatalog.IsKnownModel(first.VendorID, first.ProductID);
        var usesRoute = DeviceCatalog.UsesRoute(first.VendorID, first.ProductID);
        // Only interfaces for which ProbeRoute yields a route are kept.
        var routes = group
            .Select(device => (Device: device, Route: ProbeRoute(device, isKnownModel, usesRoute)))
            .Where(item => item.Route.HasValue)
            .ToArray();
        // The product name is read only for models using the name check: from the single routed
        // interface when there is exactly one, else from the first.
        var productName = usesRoute ? GetProductName(routes.Length == 1 ? routes[0].Device : first, cancellationToken) : null;
        // A query exists only with exactly one route, and for name-checked models only with a
        // trusted name. It runs on a pool thread, with isKnownModel passed as allowRetry and
        // usesRoute choosing the dedicated exchange.
        Func<CancellationToken, Task<BatteryResult?>>? query = routes.Length == 1 && (!usesRoute || DeviceCatalog.IsTrustedProductName(productName))
            ? token => Task.Run(() => QueryBatteryAsync(routes[0].Device, routes[0].Route!.Value, group.Key, isKnownModel, usesRoute, token), token)
            : null;

        // Fingerprint of the group's ids, name, name-check flag, route count, and each route's
        // path, report id and length.
        var description = StringTable.ScanPrefix() + first.VendorID.ToString(StringTable.HexFormat4())
            + StringTable.ProductIdLabel() + first.ProductID.ToString(StringTable.HexFormat4())
            + StringTable.ProductNameLabel() + (productName ?? StringTable.MissingValue()) + StringTable.Separator()
            + StringTable.NameCheckLabel() + (usesRoute ? StringTable.FlagOn() : StringTable.FlagOff())
            + StringTable.GetCachedString12622() + routes.Length + StringTable.Separator()
            + StringTable.GetCachedString12623()
            + string.Join(StringTable.StringAt649(), routes.Select(item => string.Concat(
                item.Device.DevicePath, StringTable.GetCachedString12621(), item.Route!.Value.ReportId.ToString(),
                StringTable.RouteLengthSeparator(), item.Route.Value.Length.ToString())));
        // Logged on first sight of the key or when the description changes.
        if (!_hidFingerprints.TryGetValue(group.Key, out var previous) || previous != description)
        {
            Logger.Log(StringTable.GetCachedString12624() + group.Key + StringTable.Separator() + description, StringTable.GetCachedString12625());
            _hidFingerprints[group.Key] = description;
        }
        // Vendor and product ids are cast to ushort for the candidate.
        return new HidCandidate(group.Key, isKnownModel, query, (ushort)first.VendorID, (ushort)first.ProductID, productName);
    }

    /// <summary>
    /// Any failure other than cancellation yields a null name.
    /// </summary>
    private static string? GetProductName(HidDevice device, CancellationToken cancellationToken)
    {
        ThrowIfCanceled(cancellationToken);
        try
        {
            return device.GetProductName();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts an interface only on a dedicated path when routing is used, with no report IDs and
    /// the usage value 0xFF600061. Its max input and output lengths must equal the expected size,
    /// and exactly one output report must qualify. The route is then report ID 0 with that length.
    /// </summary>
    private static (byte ReportId, int Length)? ProbeRoute(HidDevice device, bool isKnownModel, bool usesRoute)
    {
        try
        {
            if (usesRoute && !DeviceCatalog.IsDedicatedPath(device.DevicePath))
                return null;
            var descriptor = device.GetReportDescriptor();
            if (descriptor.ReportsUseID
                || !descriptor.DeviceItems.SelectMany(item => item.Usages.GetAllValues()).Contains(0xFF600061u))
                return null;
            // Expected size is 33 bytes for known models, 65 otherwise. For example, a known model
            // whose max input length is 65 is rejected.
            var reportLength = isKnownModel ? 33 : 65;
            if (device.GetMaxInputReportLength() != reportLength || device.GetMaxOutputReportLength() != reportLength)
                return null;
            // The input check does not depend on the output report, so this counts ID 0 output
            // reports of the right length when any such input report exists.
            var outputs = descriptor.OutputReports
                .Where(report => report.ReportID == 0 && report.Length == reportLength
                    && descriptor.InputReports.Any(input => input.ReportID == 0 && input.Length == reportLength))
                .ToArray();
            if (outputs.Length != 1)
                return null;
            return ((byte)0, reportLength);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Probe errors are logged with HResult and message and the interface is skipped;
            // cancellation propagates.
            Logger.Log(StringTable.ProbeFailedPrefix() + device.DevicePath + StringTable.ProbeFailedHResult()
                + ex.HResult.ToString(StringTable.StringAt653()) + StringTable.ErrorMessageSeparator() + ex.Message,
                StringTable.ProbeLogCategory());
            return null;
        }
    }

    private static async Task<BatteryResult?> QueryBatteryAsync(
        HidDevice device, (byte ReportId, int Length) route, string devicePath, bool allowRetry, bool preferDedicated,
        CancellationToken cancellationToken)
    {
        ThrowIfCanceled(cancellationToken);
        // The lock is keyed by the group key, passed in as devicePath.
        using (KeyedLocks.AcquireLock(devicePath, cancellationToken))
        {
            ThrowIfCanceled(cancellationToken);
            var stopwatch = Stopwatch.StartNew();
            var mode = preferDedicated ? StringTable.FlagOn() : StringTable.FlagOff();
            var commandName = preferDedicated ? StringTable.GetCachedString12629() : StringTable.GetCachedString12628();
            var logCount = 0;
            string? errorText = null;
            BatteryResult? result = null;
            try
            {
                using var stream = device.Open();
                // Reads wait up to 3 seconds and writes 1 second; both exchanges also receive 3000
                // as a timeout.
                stream.ReadTimeout = 3000;
                stream.WriteTimeout = 1000;

                // Each read requests one report of the route length and returns only the bytes
                // actually read.
                async Task<byte[]> ReadAsync(CancellationToken token)
                {
                    var buffer = new byte[route.Length];
                    var read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                    return buffer.AsSpan(0, read).ToArray();
                }

                // Write failures record error text before rethrowing. That text reaches the final
                // log only when the exchange handles the exception, since any catch below
                // overwrites it.
                void Write(byte[] data)
                {
                    try
                    {
                        stream.Write(data);
                    }
                    catch (Exception ex)
                    {
                        errorText = StringTable.GetCachedString12627() + ex.HResult.ToString(StringTable.StringAt653())
                            + StringTable.ErrorMessageSeparator() + ex.Message;
                        throw;
                    }
                }

                // Only the first report is logged, in hex; logCount still counts every report for
                // the summary.
                void LogFirstReport(byte[] data)
                {
                    if (++logCount == 1)
                    {
                        Logger.Log(StringTable.GetCachedString12626() + devicePath + StringTable.CommandLabel() + commandName
                            + StringTable.LengthLabel() + data.Length + StringTable.BytesLabel() + Convert.ToHexString(data),
                            StringTable.QueryLogCategory());
                    }
                }

                // Dedicated mode gets a product name reader; frame mode gets allowRetry.
                result = preferDedicated
                    ? await DedicatedExchange.ExchangeAsync(ReadAsync, Write, () => GetProductName(device, cancellationToken),
                        () => ThrowIfCanceled(cancellationToken), LogFirstReport, cancellationToken, 3000).ConfigureAwait(false)
                    : await FrameExchange.ExchangeAsync(allowRetry, ReadAsync, Write,
                        () => ThrowIfCanceled(cancellationToken), cancellationToken, 3000, LogFirstReport).ConfigureAwait(false);
                return result;
            }
            catch (PauseBlockedException)
            {
                // Pause and cancellation are recorded for the log and rethrown; any other failure
                // becomes a null result.
                errorText = StringTable.GetCachedString12630();
                throw;
            }
            catch (OperationCanceledException)
            {
                errorText = StringTable.GetCachedString12631();
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                errorText = StringTable.QueryFailedHResult() + ex.HResult.ToString(StringTable.StringAt653())
                    + StringTable.StringAt610() + ex.Message;
                return null;
            }
            finally
            {
                // Outcome precedence: recorded error text, then token cancellation, then an
                // Unknown model, then a present battery, else the fallback label.
                var outcome = errorText
                    ?? (cancellationToken.IsCancellationRequested ? StringTable.GetCachedString12631()
                        : result is { Model: ResultCode.Unknown } ? StringTable.OutcomeRejected()
                        : result is { Battery: not null } ? StringTable.OutcomeOk()
                        : StringTable.GetCachedString12633());
                Logger.Log(StringTable.GetCachedString12632() + devicePath + StringTable.DedicatedLabel() + mode
                    + StringTable.CommandLabel() + commandName + StringTable.Separator()
                    + StringTable.BatteryLabel() + (result?.Battery?.ToString() ?? StringTable.NoValue())
                    + StringTable.ReportCountLabel() + logCount + StringTable.Separator()
                    + StringTable.OutcomeLabel() + outcome
                    + StringTable.ElapsedLabel() + stopwatch.ElapsedMilliseconds,
                    StringTable.QueryLogCategory());
            }
        }
    }
}
