/*
 * Reports battery levels for 2.4G HID devices of one vendor to the host context. Each refresh runs
 * alone behind a one-slot semaphore. It enumerates devices, which by default are HID interfaces
 * grouped by physical key, each with an optional battery query over a raw HID report route. It
 * then updates the per-key DeviceRecord state in _lastDiscovered, groups active records through
 * the receiver variant registry, and registers, updates and removes devices through the context.
 * Records persist between calls, so a full scan (StartScanAsync) marks devices that a following
 * battery round (ReportValueAsync) may skip without querying.
 */
using System.Globalization;
using BatteryProviders2;
using Core;
using DeviceProfiles;
using DeviceProtocol2;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using UsbCapture;

namespace BatteryPlugins;

public sealed class PmoBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Source of scanned devices for each refresh. Each ScannedDevice carries a key, a receiver
    /// flag and an optional battery query.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<ScannedDevice>>> _enumerate;
    private const string PluginId = "pmo-2.4g-plugin";
    private const ushort VendorId = 14000;
    private const ushort ReceiverProductId = 12290;
    private const uint RawHidUsage = 0xFF600061u;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Per-device state that survives between refreshes, keyed case-insensitively by physical key.
    /// An entry is dropped when another registration resolves the device, when it reports model 0,
    /// when a known receiver gives no battery, or when it leaves the scan.
    /// </summary>
    private readonly Dictionary<string, DeviceRecord> _lastDiscovered = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps identity information across refreshes; Apply turns the current records into a group
    /// key for each physical key.
    /// </summary>
    private readonly PmoReceiverVariantRegistry _receiverVariantRegistry = new();

    /// <summary>
    /// Lets the enumeration step be replaced, for example with a fixed device list; the public
    /// constructor uses the live HID scan.
    /// </summary>
    internal PmoBatteryProvider(Func<CancellationToken, Task<IReadOnlyList<ScannedDevice>>> enumerate)
    {
        _enumerate = enumerate;
    }

    public PmoBatteryProvider()
        : this(DiscoverInCurrentSessionAsync)
    {
    }

    public string Name => "pmo-2.4g-plugin";

    /// <summary>
    /// Checks both cancellation and the global pause gate. It is called around every awaited step,
    /// so work stops at the next checkpoint.
    /// </summary>
    private static void ThrowIfStopped(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    /// <summary>
    /// A null round means a full scan: every device is queried and then marked NeedsRefresh.
    /// </summary>
    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        => RefreshAsync(context, null, cancellationToken);

    /// <summary>
    /// A round number lets previously read devices be skipped and triggers NotifyBatteryLevel for
    /// each group.
    /// </summary>
    public Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
        => RefreshAsync(context, batteryRound, cancellationToken);

    private async Task RefreshAsync(IBatteryProviderContext context, int? batteryRound, CancellationToken cancellationToken)
    {
        ThrowIfStopped(cancellationToken);
        // Scans and battery-round reports run one at a time, because both change _lastDiscovered and
        // the registry.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var scanned = await _enumerate(cancellationToken).ConfigureAwait(false);
            // Used after the loop to separate records still present from those to remove.
            var activeKeys = scanned.Select(device => device.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var batteries = new Dictionary<string, BatteryReading>(StringComparer.OrdinalIgnoreCase);
            // Captured before the loop rewrites RouteKey, so route keys that vanish during this
            // pass can still be removed at the end.
            var previousRouteKeys = _lastDiscovered.Values.Where(device => device.RouteKey != null).Select(device => device.RouteKey!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var staleKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var scannedDevice in scanned)
            {
                ThrowIfStopped(cancellationToken);
                // When the shared registration already resolves this key, the plugin forgets the
                // device. Its previous route key is then removed at the end unless it is still
                // some group's key.
                if (DeviceProtocol2.DeviceRegistration.TryResolveDevice(context, scannedDevice.Key, _lastDiscovered.GetValueOrDefault(scannedDevice.Key)?.RouteKey, scanned.Count == 1))
                {
                    _lastDiscovered.Remove(scannedDevice.Key);
                    continue;
                }
                var receiver = scannedDevice.Receiver;
                if (!_lastDiscovered.TryGetValue(scannedDevice.Key, out var record))
                    _lastDiscovered[scannedDevice.Key] = record = new DeviceRecord(scannedDevice.Key, receiver);
                if (record.IsReceiver != receiver)
                {
                    record.IsReceiver = receiver;
                    // A role change voids the pending refresh, so the next battery round queries
                    // the device again instead of reusing a reading taken under the old role.
                    record.NeedsRefresh = false;
                }
                // ProductId 0 means the model is not yet known, so the route key the context
                // stored earlier is tried as a fallback.
                if (record.ProductId == 0 && context.TryResolveDevice(PluginId, scannedDevice.Key, StringTable.PmoRoleKey(), out var routeKey, out _))
                {
                    // The route key must have at least four colon-separated parts. The first two
                    // must match fixed tags, and the third must be a hex product id (e.g. "00FF"
                    // parses to 255) that ModelLookup recognises.
                    var parts = routeKey.Split(':', StringSplitOptions.None);
                    if (parts.Length > 3 && parts[0] == StringTable.RouteKeyScheme() && parts[1] == StringTable.GetString12912()
                        && ushort.TryParse(parts[2], NumberStyles.HexNumber, null, out var productId) && ModelLookup.GetModelName(VendorId, productId) != null)
                    {
                        record.ProductId = productId;
                        record.RouteKey = routeKey;
                        // Feeds the restored identity to the registry so grouping can use it
                        // before the device answers a query.
                        _receiverVariantRegistry.Record(scannedDevice.Key, productId, routeKey, receiver);
                    }
                }
                // Receivers that HidBatteryProvider already knows for this round are never skipped
                // as stale.
                var knownReceiver = receiver && HidBatteryProvider.IsKnownDevice(context, scannedDevice.Key, batteryRound);
                // In a battery round, a device already read during the last scan, or one the host
                // accepts as updated, is not queried again. It is marked stale instead, so the
                // pass stays cheap.
                if (!knownReceiver && batteryRound.HasValue && (record.NeedsRefresh || context.TryUpdateLevel(record.RouteKey, batteryRound.Value)))
                {
                    // Because of the short-circuit, TryUpdateLevel is consulted only when
                    // NeedsRefresh is false. Clearing the flag limits the free skip to one round
                    // per full scan.
                    record.NeedsRefresh = false;
                    staleKeys.Add(scannedDevice.Key);
                    continue;
                }
                // Devices without a usable route have a null Query and produce no reading.
                BatteryReading? reading = scannedDevice.Query == null ? null : await scannedDevice.Query(cancellationToken).ConfigureAwait(false);
                ThrowIfStopped(cancellationToken);
                // A known receiver that yields no battery value is dropped and gets no
                // registration from this pass.
                if (knownReceiver && reading?.Battery is null)
                {
                    _lastDiscovered.Remove(scannedDevice.Key);
                    continue;
                }
                if (reading is { } value)
                {
                    // Model 0 registers the device with its historical identity invalidated and
                    // drops the record, so the next refresh starts over for it.
                    if (value.Model == 0)
                    {
                        context.RegisterDevice(new BatteryProtocol.DeviceRegistration
                        {
                            PluginId = PluginId,
                            Source = DeviceSource.Pmo,
                            PhysicalKey = scannedDevice.Key,
                            VendorId = VendorId,
                            ProductId = receiver ? ReceiverProductId : record.ProductId,
                            RouteKey = StringTable.PmoRouteKey(),
                            RoleKey = StringTable.PmoRoleKey(),
                            InvalidateHistoricalIdentity = true
                        });
                        _lastDiscovered.Remove(scannedDevice.Key);
                        continue;
                    }
                    // A model change discards the cached level, so one model's battery is never
                    // published under another.
                    if (record.ProductId != value.Model)
                    {
                        record.Battery = null;
                        record.BatteryUpdated = null;
                    }
                    record.ProductId = value.Model;
                    // Holds only readings with a nonzero model taken this pass. It decides which
                    // members get ApplyRegistry and which member supplies the level.
                    batteries[scannedDevice.Key] = value;
                    if (value.Battery is { } battery)
                    {
                        record.Battery = battery;
                        record.BatteryUpdated = DateTimeOffset.UtcNow;
                        record.Charging = value.Charging;
                    }
                }
                // After a full scan every device is marked, so the next battery round can skip
                // re-querying it.
                if (!batteryRound.HasValue)
                    record.NeedsRefresh = true;
            }

            ThrowIfStopped(cancellationToken);
            // Records still in the scan; entries removed inside the loop are already gone.
            var active = _lastDiscovered.Values.Where(device => activeKeys.Contains(device.PhysicalKey)).ToArray();
            // The indexer used below requires Apply to return a group key for every active
            // physical key.
            var groupKeyByPhysicalKey = _receiverVariantRegistry.Apply(active.Select(device => new DeviceDescriptor(device.PhysicalKey, device.IsReceiver, device.ProductId)).ToArray());
            // Members of a group share one group key, which becomes their route key and the device
            // id sent to the host.
            foreach (var group in active.GroupBy(device => groupKeyByPhysicalKey[device.PhysicalKey]))
            {
                var members = group.Select(device => device.PhysicalKey).ToArray();
                foreach (var member in group)
                {
                    var modelName = ModelLookup.GetModelName(VendorId, member.ProductId);
                    // Every member is first registered as a candidate with the full member list,
                    // before any member is confirmed.
                    context.RegisterDevice(new BatteryProtocol.DeviceRegistration
                    {
                        PluginId = PluginId,
                        Source = DeviceSource.Pmo,
                        PhysicalKey = member.PhysicalKey,
                        VendorId = VendorId,
                        ProductId = member.IsReceiver ? ReceiverProductId : member.ProductId,
                        RouteKey = StringTable.PmoRouteKey(),
                        RoleKey = StringTable.PmoRoleKey(),
                        ModelKey = modelName,
                        CandidateDeviceId = group.Key,
                        CandidateDisplayName = modelName,
                        MatchType = BatteryProtocol.MatchKind.Candidate,
                        AllowVidPidFallback = false,
                        AssociationMembers = members
                    });
                }
                foreach (var member in group)
                {
                    var modelName = ModelLookup.GetModelName(VendorId, member.ProductId);
                    // Confirmation needs a known model name and a reading from this pass.
                    if (modelName != null && batteries.ContainsKey(member.PhysicalKey))
                    {
                        context.ApplyRegistry(new BatteryProtocol.BatteryUpdate
                        {
                            PluginId = PluginId,
                            Source = DeviceSource.Pmo,
                            PhysicalKey = member.PhysicalKey,
                            VendorId = VendorId,
                            ProductId = member.IsReceiver ? ReceiverProductId : member.ProductId,
                            RouteKey = StringTable.PmoRouteKey(),
                            RoleKey = StringTable.PmoRoleKey(),
                            ModelKey = modelName,
                            DisplayName = modelName,
                            ConfirmedDeviceId = group.Key,
                            AssociationMembers = members
                        });
                    }
                    // The host status moves from a member's old route key to the group key only in
                    // multi-member groups, and only when no active device in another group still
                    // uses that old key. Example: A (old key R) and B grouped under G, with R
                    // unused elsewhere, gives UpdateDeviceStatus(R, G).
                    if (member.RouteKey != null && member.RouteKey != group.Key && members.Length > 1
                        && !active.Any(other => other.PhysicalKey != member.PhysicalKey && other.RouteKey == member.RouteKey && groupKeyByPhysicalKey[other.PhysicalKey] != group.Key))
                    {
                        context.UpdateDeviceStatus(member.RouteKey, group.Key, DeviceSource.Pmo, modelName);
                    }
                    // The group key becomes the member's route key, so the next refresh's
                    // previousRouteKeys holds group keys.
                    member.RouteKey = group.Key;
                }
                // OrderBy puts non-receivers (false) first, so a device's own reading wins over a
                // receiver's.
                var withBattery = group
                    .Where(device => batteries.TryGetValue(device.PhysicalKey, out var groupReading) && groupReading.Battery.HasValue)
                    .OrderBy(device => device.IsReceiver)
                    .FirstOrDefault();
                if (withBattery != null)
                {
                    context.UpsertDevice(ModelLookup.GetModelName(VendorId, withBattery.ProductId), group.Key, withBattery.Battery!.Value, StringTable.PmoDeviceKind(), DeviceSource.Pmo,
                        false, false, false, withBattery.Charging == 1, false, withBattery.BatteryUpdated);
                }
                else if (group.Any(device => device.ProductId != 0) && !group.All(device => staleKeys.Contains(device.PhysicalKey)))
                {
                    // Records never updated have a null timestamp, which sorts last in descending
                    // order. A group with no cached battery is published with -1.
                    var latest = group.OrderByDescending(device => device.BatteryUpdated).First();
                    context.UpsertDevice(ModelLookup.GetModelName(VendorId, latest.ProductId), group.Key, latest.Battery.GetValueOrDefault(-1), StringTable.PmoDeviceKind(), DeviceSource.Pmo,
                        false, true, false, latest.Charging == 1, true, latest.BatteryUpdated);
                }
                // Every group is notified in a battery round, including groups skipped as stale.
                if (batteryRound.HasValue)
                    context.NotifyBatteryLevel(group.Key, batteryRound.Value);
            }

            // Route keys from before this pass that are no longer group keys are removed from the
            // host.
            var groupKeys = groupKeyByPhysicalKey.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var previousRouteKey in previousRouteKeys.Where(key => !groupKeys.Contains(key)))
                context.RemoveDevice(previousRouteKey);
            // ToArray takes a snapshot because the loop removes entries from the dictionary it
            // enumerates.
            foreach (var removedPhysicalKey in _lastDiscovered.Keys.Where(physicalKey => !activeKeys.Contains(physicalKey)).ToArray())
            {
                var removedRouteKey = _lastDiscovered[removedPhysicalKey].RouteKey;
                _lastDiscovered.Remove(removedPhysicalKey);
                // A departed device's route key is kept when it is still the key of a current
                // group.
                if (removedRouteKey != null && !groupKeys.Contains(removedRouteKey))
                    context.RemoveDevice(removedRouteKey);
            }
        }
        finally
        {
            // Released in finally, so a cancelled or failed refresh does not block later
            // refreshes.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Default enumeration: the GUID map is scanned asynchronously, then the synchronous HID
    /// enumeration and descriptor reads run on the thread pool.
    /// </summary>
    private static async Task<IReadOnlyList<ScannedDevice>> DiscoverInCurrentSessionAsync(CancellationToken cancellationToken)
    {
        ThrowIfStopped(cancellationToken);
        var guids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        return await Task.Run(() => BuildDevices(guids, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    private static IReadOnlyList<ScannedDevice> BuildDevices(Dictionary<string, Guid> guids, CancellationToken cancellationToken)
    {
        ThrowIfStopped(cancellationToken);
        // HID interfaces with the vendor id and either the receiver product id or a known model
        // are kept. They are restricted to USB and grouped so all interfaces of one physical
        // device form one ScannedDevice.
        var groups = DeviceList.Local.GetHidDevices()
            .Where(IsPmoDevice)
            .Where(DeviceScanner.IsUsbDevice)
            .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, guids), StringComparer.OrdinalIgnoreCase);
        return groups.Select(group => CreateDevice(group, cancellationToken)).ToArray();
    }

    private static ScannedDevice CreateDevice(IGrouping<string, HidDevice> group, CancellationToken cancellationToken)
    {
        ThrowIfStopped(cancellationToken);
        // The group counts as a receiver when any of its interfaces has the receiver product id.
        var receiver = group.Any(device => device.ProductID == ReceiverProductId);
        var candidates = group
            .Select(hidDevice => (HidDevice: hidDevice, Route: TryGetRoute(hidDevice)))
            .Where(candidate => candidate.Route.HasValue)
            .ToArray();
        // A query is built only when exactly one interface yields a route. Zero or several
        // candidates are logged and leave the query null.
        Func<CancellationToken, Task<BatteryReading?>>? query = candidates.Length == 1
            ? ct => Task.Run(() => QueryBatteryAsync(candidates[0].HidDevice, candidates[0].Route!.Value, group.Key, receiver, ct), ct)
            : null;
        if (query == null)
            Logger.Log($"{StringTable.GetString12899()}{group.Key}{StringTable.GetCachedString12622()}{candidates.Length}{StringTable.GetString12900()}");
        return new ScannedDevice(group.Key, receiver, query);
    }

    private static bool IsPmoDevice(HidDevice device)
        => device.VendorID == VendorId && (device.ProductID == ReceiverProductId || ModelLookup.GetModelName(VendorId, (ushort)device.ProductID) != null);

    /// <summary>
    /// A route needs the raw HID usage and equal input and output maximum lengths of 0x21 or 0x41.
    /// It also needs exactly one output report of that length whose report id has an input report
    /// of the same length. The result is that report id and length, or null, including when reading
    /// the descriptor throws.
    /// </summary>
    private static (byte ReportId, int Length)? TryGetRoute(HidDevice device)
    {
        try
        {
            var descriptor = device.GetReportDescriptor();
            if (!descriptor.DeviceItems.SelectMany(item => item.Usages.GetAllValues()).Contains(RawHidUsage))
                return null;

            var maxInputLength = device.GetMaxInputReportLength();
            var maxOutputLength = device.GetMaxOutputReportLength();
            if (maxInputLength != maxOutputLength || maxInputLength is not (0x21 or 0x41))
                return null;

            var outputRoutes = descriptor.OutputReports
                .Where(report => report.Length == maxInputLength &&
                    descriptor.InputReports.Any(input => input.ReportID == report.ReportID && input.Length == maxInputLength))
                .ToArray();
            return outputRoutes.Length == 1 ? (outputRoutes[0].ReportID, maxOutputLength) : null;
        }
        catch (Exception ex)
        {
            Logger.Log($"Failed to resolve the 2.4G output communication route. {ex.Message}");
            return null;
        }
    }

    private static async Task<BatteryReading?> QueryBatteryAsync(HidDevice device, (byte ReportId, int Length) route, string physicalKey, bool isReceiver, CancellationToken cancellationToken)
    {
        ThrowIfStopped(cancellationToken);
        // Eight-character id that ties together the log lines of one query.
        var sessionId = Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 8);
        Logger.Log($"{StringTable.GetString12901()}{sessionId}{StringTable.GetString12904()}{device.DevicePath}{StringTable.ProductIdLabel()}{device.ProductID:X4}{StringTable.GetString12905()}{isReceiver}{StringTable.GetString12906()}{route.ReportId}{StringTable.InputLengthLabel()}{device.GetMaxInputReportLength()}{StringTable.OutputLengthLabel()}{device.GetMaxOutputReportLength()}{StringTable.FeatureLengthLabel()}{device.GetMaxFeatureReportLength()}{StringTable.GetString12907()}");
        try
        {
            // Serialises I/O per physical key, so two queries never share a device at once.
            using var ioLock = KeyedLocks.AcquireLock(physicalKey, cancellationToken);
            ThrowIfStopped(cancellationToken);
            using var stream = device.Open();
            stream.ReadTimeout = 3000;
            stream.WriteTimeout = 1000;
            // BatteryReader2 drives the exchange through the read and write callbacks below,
            // checking ThrowIfStopped between steps.
            var fields = await BatteryReader2.ReadBatteryAsync(isReceiver, (ushort)device.ProductID,
                route.ReportId, route.Length, async ct =>
                {
                    // Each read allocates a buffer of the full report length and returns only the
                    // bytes actually read.
                    var buffer = new byte[route.Length];
                    var count = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                    // Replies with one of these header bytes are logged as a full hex dump; any
                    // other reply logs only its length.
                    if (count > 2 && buffer[1] == 0xAA && buffer[2] is (>= 0x10 and <= 0x12) or 0x30 or 0xD0)
                        Logger.Log($"{StringTable.GetString12901()}{sessionId}{StringTable.ReadPathLabel()}{device.DevicePath}{StringTable.GetString12903()}{count}{StringTable.DataLabel()}{Convert.ToHexString(buffer.AsSpan(0, count))}");
                    else
                        Logger.Log($"{StringTable.GetString12901()}{sessionId}{StringTable.ReadLengthLabel()}{count}");
                    return buffer.AsSpan(0, count).ToArray();
                }, data =>
                {
                    Logger.Log($"{StringTable.GetString12901()}{sessionId}{StringTable.GetString12902()}{device.DevicePath}{StringTable.GetString12903()}{data.Length}{StringTable.DataLabel()}{Convert.ToHexString(data)}");
                    stream.Write(data);
                }, () => ThrowIfStopped(cancellationToken), cancellationToken, 3000).ConfigureAwait(false);
            Logger.Log($"{StringTable.GetString12901()}{sessionId}{StringTable.GetString12908()}{fields?.Model:X4}{StringTable.BatteryLabel()}{fields?.Battery}{StringTable.GetString12909()}{fields?.Charging}{StringTable.GetString12910()}");
            return fields;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Log($"{StringTable.GetString12901()}{sessionId}{StringTable.GetString12911()}{device.DevicePath}{StringTable.HResultLabel()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.MessageLabel()}{ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Mutable per-device state owned by _lastDiscovered and modified only inside the refresh gate.
    /// </summary>
    private sealed class DeviceRecord
    {
        public string PhysicalKey;
        public bool IsReceiver;
        public ushort ProductId;
        public string? RouteKey;
        public int? Battery;
        public DateTimeOffset? BatteryUpdated;
        /// <summary>
        /// Copied from the reading; the value 1 is published as charging.
        /// </summary>
        public byte Charging;
        /// <summary>
        /// Set after a full scan and cleared after one skipped round or on a role change.
        /// </summary>
        public bool NeedsRefresh;

        public DeviceRecord(string physicalKey, bool isReceiver)
        {
            PhysicalKey = physicalKey;
            IsReceiver = isReceiver;
        }
    }
}
