/*
 * Turns battery observations from a scan worker into device-list updates for a host context.
 * StartScanAsync and ReportValueAsync both pass through EnsureScanning, which marks silent devices
 * stale and starts a scan when none is running. Each scan callback enters Apply, which resolves an
 * identity, claims the addresses as aliases in the DeviceRegistry and publishes the battery.
 * StartScanAsync also asks findPairedAliases, outside the lock, for paired ids of known addresses
 * and registers them as extra aliases. The mutable fields are read and changed under gate, and
 * scanId is bumped by every StopScan so late callbacks and lookups are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Codecs;
using App.Interop;
using BatteryProviders;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;
using DeviceSession = UsbCapture.DeviceSession;
using DeviceRegistry = UsbCapture.DeviceRegistry;
using DeviceIdentity2 = App.Codecs.DeviceIdentity2;

namespace BatteryScanning;

/// <summary>
/// Battery provider for iKF devices. Reads the battery out of the Bluetooth advertisements
/// the devices transmit, then maps each advertised device onto the UI device list.
///
/// <para><b>Matching.</b> Each device keeps every address it has been seen under. Whenever the
/// report carries a classic address, that address decides an advertisement's identity; else the
/// public BLE address does. Both addresses, and the device and container ids of paired devices,
/// are registered as aliases of the device.</para>
///
/// <para><b>Lifetime.</b> Callbacks from a stopped scan are discarded, and a device that has
/// not transmitted within <see cref="StaleAfter"/> is marked stale and offline.</para>
/// </summary>
internal sealed class BatteryProvider : PrimaryBatteryProvider, IBatteryProvider, DeviceSession, IDisposable
{
    /// <summary>
    /// How long a device survives without being advertised.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How often a device that keeps advertising the same battery value is still re-published.
    /// </summary>
    private static readonly TimeSpan RepublishAfter = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Builds a scan worker around the callback it must invoke for each observation; EnsureScanning
    /// calls it once per started scan.
    /// </summary>
    private Func<Action<BatteryObservation>, ITransformWorker> createScan;
    /// <summary>
    /// Looks up paired-device identities for a set of addresses; StartScanAsync awaits it without
    /// holding gate.
    /// </summary>
    private Func<IReadOnlySet<ulong>, CancellationToken, Task<IReadOnlyList<DeviceIdentity2>>> findPairedAliases;
    private readonly TimeProvider clock;
    /// <summary>
    /// Serializes scan callbacks in Apply against calls from the host; the mutable fields below are
    /// guarded by it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by device id, which is derived from a classic address, a public address or FallbackId,
    /// or reused from an existing registry entry.
    /// </summary>
    private readonly Dictionary<string, DeviceEntry> devices = new(StringComparer.Ordinal);

    /// <summary>
    /// Set by EnsureScanning; TryClaim and Publish dereference it and rely on it having been set
    /// there.
    /// </summary>
    private IBatteryProviderContext? context;
    private DeviceRegistry? registry;
    private ITransformWorker? activeScan;
    /// <summary>
    /// Apply rejects observations timestamped before this, so advertisements buffered before the
    /// scan started are not applied.
    /// </summary>
    private DateTimeOffset scanStartedAt;
    /// <summary>
    /// Mixed into FallbackId, so fallback ids created before a Reset differ from those created
    /// after it.
    /// </summary>
    private Guid instanceId;

    /// <summary>Identifies the live scan; callbacks from any earlier scan are discarded.</summary>
    private int scanId;

    /// <summary>
    /// Keeps the no-devices debug message to once per started scan.
    /// </summary>
    private bool warnedNoDonglePresent;
    private bool isDisposed;

    public BatteryProvider(
        Func<Action<BatteryObservation>, ITransformWorker> createScan,
        Func<IReadOnlySet<ulong>, CancellationToken, Task<IReadOnlyList<DeviceIdentity2>>> findPairedAliases,
        TimeProvider? clock = null)
    {
        this.createScan = createScan;
        this.findPairedAliases = findPairedAliases;
        this.clock = clock ?? TimeProvider.System;
        instanceId = Guid.NewGuid();
    }

    public string Name => StringTable.CdB();

    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        HashSet<ulong> wanted;
        int generation;

        lock (gate)
        {
            // Returns early when disposed or when no DeviceRegistry is available; a cancelled
            // token throws inside EnsureScanning instead.
            if (!EnsureScanning(context, cancellationToken)) { return; }

            // Captured so the lookup result below can be discarded if the scan is stopped or
            // replaced while it runs.
            generation = scanId;
            // Only addresses of live devices are queried.
            wanted = devices.Values
                .Where(d => !d.IsStale)
                .SelectMany(d => d.Addresses)
                .ToHashSet();
        }

        if (wanted.Count == 0) { return; }

        IReadOnlyList<DeviceIdentity2> aliases;

        try
        {
            // Awaited without holding gate, so scan callbacks keep being applied during the
            // lookup.
            aliases = await findPairedAliases(wanted, cancellationToken);
        }
        catch (PauseBlockedException) { throw; }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Any other lookup failure is logged and swallowed; pause-blocked errors and
            // cancellation of this call propagate.
            Logger.Warn(StringTable.CachedString13661() + ex.GetType().Name + StringTable.zk(), StringTable.GetCachedString12551(), StringTable.CVL(), 60);
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();

        lock (gate)
        {
            // A changed scanId means StopScan ran during the await, so these aliases may belong to
            // devices that are gone.
            if (generation != scanId || registry == null) { return; }

            foreach (DeviceIdentity2 alias in aliases)
            {
                // Maps the alias address back to its registry entry, which must belong to this
                // plugin and to a live device still tracked here.
                DeviceRegistry.DeviceEntry? entry = registry.Find(AdvertisementParser.FormatMacAddress(alias.Address));

                // Publishes only when TryClaim really added the device id or container id; aliases
                // already known give aliasesAdded false.
                if (
                    entry?.PluginId == StringTable.Cda() &&
                    devices.TryGetValue(entry.DeviceId, out DeviceEntry? state) &&
                    !state.IsStale &&
                    TryClaim(state, new ReadOnlyArrayWrapper<string>(new[] { alias.DeviceId, alias.ContainerId }), out bool aliasesAdded) &&
                    aliasesAdded
                )
                {
                    Publish(state);
                }
            }
        }
    }

    public Task ReportValueAsync(IBatteryProviderContext context, int targetBattery, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            // Sends the host's target battery value to every live device; if scanning cannot be
            // ensured nothing is sent and the task still completes.
            if (EnsureScanning(context, cancellationToken))
            {
                foreach (DeviceEntry dongle in devices.Values.Where(d => !d.IsStale))
                {
                    context.NotifyBatteryLevel(dongle.Id, targetBattery);
                }
            }
        }

        return Task.CompletedTask;
    }

    private bool EnsureScanning(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // Cancellation throws before any state changes.
        cancellationToken.ThrowIfCancellationRequested();

        if (isDisposed) { return false; }

        this.context = context;
        // Resolved from the first context that provides it and kept; later contexts do not replace
        // it, and Reset does not clear it.
        registry ??= context.Services.GetService(typeof(DeviceRegistry)) as DeviceRegistry;

        if (registry == null) { return false; }

        DateTimeOffset now = clock.GetUtcNow();

        foreach (DeviceEntry dongle in devices.Values)
        {
            // A device goes stale once StaleAfter has passed since LastSeen: last seen at t, it is
            // swept on the first call at t + 2 min or later. Devices already stale are skipped, so
            // the battery -1 upsert is sent once.
            if (dongle.IsStale || now - dongle.LastSeen < StaleAfter) { continue; }

            dongle.IsStale = true;
            context.UpsertDevice(StringTable.Cdb(), dongle.Id, -1, StringTable.Qx(), DeviceSource.Ikf, false, false, false, false, true, null);
            Logger.Debug(StringTable.CVk(), StringTable.zd(), StringTable.CVL(), 108);
        }

        // A running scan is reused; only the stale sweep and the one-time warning happen.
        if (activeScan?.IsRunning == true)
        {
            // Warns once when a scan has run for StaleAfter without any device being tracked.
            if (!warnedNoDonglePresent && devices.Count == 0 && now - scanStartedAt >= StaleAfter)
            {
                warnedNoDonglePresent = true;
                Logger.Debug(StringTable.CVl(), StringTable.zd(), StringTable.CVL(), 116);
            }

            return true;
        }

        // If this throws, the exception leaves EnsureScanning before the old scan is torn down.
        PauseGate.ThrowIfDisallowed();
        // Disposes a scan that is no longer running and bumps scanId, so generation below is the
        // new scan's id.
        StopScan();

        int generation = scanId;

        try
        {
            scanStartedAt = clock.GetUtcNow();
            warnedNoDonglePresent = false;

            // A callback can run after the scan stopped; the generation keeps it out of the next scan.
            activeScan = createScan(update => Apply(generation, update));
            activeScan.Run();
            Logger.Debug(StringTable.CVM(), StringTable.zd(), StringTable.CVL(), 129);

            return true;
        }
        catch (Exception ex)
        {
            // A scan whose creation or Run failed is disposed and scanId bumped, so callbacks it
            // may already have issued are discarded.
            StopScan();
            Logger.Warn(StringTable.CVm() + ex.GetType().Name + StringTable.zk(), StringTable.zd(), StringTable.CVL(), 135);

            return false;
        }
    }

    /// <summary>
    /// Called from the scan for each observation; update is the scanId captured when that scan was
    /// created.
    /// </summary>
    private void Apply(int update, BatteryObservation report)
    {
        lock (gate)
        {
            // Drops callbacks from an older or stopped scan, observations older than the scan
            // start, and observations already StaleAfter old when they arrive.
            if (
                update != scanId ||
                activeScan?.IsRunning != true ||
                registry == null ||
                report.Timestamp < scanStartedAt ||
                clock.GetUtcNow() - report.Timestamp >= StaleAfter
            )
            {
                return;
            }

            ulong? classicAddress = report.Report.ClassicAddress;
            // A non-public or invalid address is never used as identity; such reports reach
            // ResolveId's fallback path.
            ulong? publicAddress = report.IsPublicAddress && AdvertisementParser.IsValidMac(report.Address)
                ? report.Address
                : null;

            string? classicKey = classicAddress.HasValue ? AdvertisementParser.FormatMacAddress(classicAddress.Value) : null;
            string? publicKey = publicAddress.HasValue ? AdvertisementParser.FormatMacAddress(publicAddress.Value) : null;

            DeviceRegistry.DeviceEntry? classicEntry = registry.Find(classicKey);
            DeviceRegistry.DeviceEntry? publicEntry = registry.Find(publicKey);
            // The classic entry wins; a public entry only decides when no classic entry exists.
            DeviceRegistry.DeviceEntry? registered = classicEntry ?? publicEntry;

            // An address that another plugin or another device already owns is left alone.
            if (
                registered != null &&
                (registered.PluginId != StringTable.Cda() || publicEntry != null && publicEntry.DeviceId != registered.DeviceId)
            )
            {
                return;
            }

            // A registered id is reused, so an address this plugin already owns keeps mapping to
            // the same device.
            string? id = registered?.DeviceId ?? ResolveId(classicAddress, publicAddress, report);

            if (id == null) { return; }

            bool isNew = !devices.TryGetValue(id, out DeviceEntry? state);
            state ??= new DeviceEntry(id);

            // Reports no newer than LastSeen are ignored, as is a public address that differs from
            // the one first recorded for the device.
            if (
                report.Timestamp <= state.LastSeen ||
                publicAddress.HasValue && state.PublicAddress.HasValue && publicAddress != state.PublicAddress
            )
            {
                return;
            }

            // A device first tracked under a fallback id for this advertiser is merged into the
            // resolved id once a report resolves to a different id.
            string fallbackId = FallbackId(report.Address);
            devices.TryGetValue(fallbackId, out DeviceEntry? fallback);

            bool migrate = fallback != null &&
                !fallback.IsStale &&
                fallbackId != id &&
                report.Timestamp - fallback.LastSeen < StaleAfter;

            // The fallback entry holds newer data than this report, so nothing is merged or
            // updated.
            if (migrate && report.Timestamp <= fallback!.LastSeen) { return; }

            // The registry can refuse the aliases; then no state changes.
            if (!TryClaim(state, new ReadOnlyArrayWrapper<string>(new[] { classicKey, publicKey }), out bool aliasesAdded)) { return; }

            if (migrate)
            {
                // The host is told the fallback id now maps to id, and the fallback entry leaves
                // both the registry and the local table.
                context!.UpdateDeviceStatus(fallbackId, id, DeviceSource.Ikf, StringTable.Cdb());
                registry.RemoveDevice(StringTable.Cda(), fallbackId);
                devices.Remove(fallbackId);
            }

            // Added only after a successful claim, so a refused claim leaves no entry behind.
            if (isNew) { devices.Add(id, state); }

            if (classicAddress.HasValue) { state.Addresses.Add(classicAddress.Value); }

            if (publicAddress.HasValue) { state.Addresses.Add(publicAddress.Value); }

            // The first public address sticks; a different one later is rejected by the check
            // above.
            state.PublicAddress ??= publicAddress;

            // Any change publishes; otherwise at most every RepublishAfter. With battery unchanged
            // and LastPublished at t, reports at t + 4 s and t + 9 s are silent and one at t + 10
            // s publishes.
            bool publish = isNew ||
                state.IsStale ||
                aliasesAdded ||
                migrate ||
                state.Battery != report.Report.Battery ||
                report.Timestamp - state.LastPublished >= RepublishAfter;

            state.LastSeen = report.Timestamp;
            state.LastAdvertiser = report.Address;
            state.Battery = report.Report.Battery;
            state.IsStale = false;

            if (publish) { Publish(state); }
        }
    }

    /// <summary>
    /// Resolves the identity an advertisement belongs to, in priority order:
    /// <list type="number">
    /// <item><description>The classic address, when the report carries one.</description></item>
    /// <item><description>Else the public BLE address.</description></item>
    /// <item><description>Else the one live device last advertised from this address, or an id derived from the address; <c>null</c> when the address is not valid.</description></item>
    /// </list>
    /// </summary>
    private string? ResolveId(ulong? classicAddress, ulong? publicAddress, BatteryObservation report)
    {
        if (classicAddress.HasValue)
        {
            return StringTable.CVN() + classicAddress.Value.ToString(StringTable.BbC());
        }

        if (publicAddress.HasValue)
        {
            return StringTable.CVn() + publicAddress.Value.ToString(StringTable.BbC());
        }

        if (!AdvertisementParser.IsValidMac(report.Address)) { return null; }

        string? match = null;

        // Counts only live devices with at least one known address, advertised from this exact
        // address within StaleAfter.
        foreach (DeviceEntry existing in devices.Values)
        {
            if (
                existing.Addresses.Count != 0 &&
                existing.LastAdvertiser == report.Address &&
                !existing.IsStale &&
                report.Timestamp - existing.LastSeen < StaleAfter
            )
            {
                // Ambiguous: more than one device advertises from this address.
                if (match != null) { return FallbackId(report.Address); }

                match = existing.Id;
            }
        }

        return match ?? FallbackId(report.Address);
    }

    /// <summary>
    /// Depends only on instanceId and the advertiser address, so one address maps to one fallback
    /// id until Reset.
    /// </summary>
    private string FallbackId(ulong address)
    {
        return StringTable.CVO() + instanceId.ToString(StringTable.iD()) + StringTable.VO() + address.ToString(StringTable.BbC());
    }

    private bool TryClaim(DeviceEntry device, IEnumerable<string> aliases, out bool aliasesAdded)
    {
        // Drops null aliases, keeps those not yet on the device, and removes case-insensitive
        // duplicates among the new ones.
        string[] added = aliases
            .OfType<string>()
            .Where(alias => !device.Aliases.Contains(alias))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        aliasesAdded = added.Length != 0;

        // Already registered with nothing new: no registry call, and the claim still succeeds.
        if (device.Claimed && !aliasesAdded) { return true; }

        // The registry receives the full alias set, old and new; only on success are the new
        // aliases stored and Claimed set.
        if (!registry!.Register(StringTable.Cda(), DeviceSource.Ikf, device.Id, device.Aliases.Concat(added))) { return false; }

        device.Claimed = true;
        device.Aliases.UnionWith(added);

        // Every alias is re-announced to the host, not only the new ones.
        foreach (string alias in device.Aliases)
        {
            context!.UpdateDeviceStatus(alias, device.Id, DeviceSource.Ikf, StringTable.Cdb());
        }

        return true;
    }

    private void Publish(DeviceEntry device)
    {
        context!.UpsertDevice(StringTable.Cdb(), device.Id, device.Battery, StringTable.Qz(), DeviceSource.Ikf, false, false, false, false, false, device.LastSeen);
        // Uses the observation time, which is what Apply compares against for RepublishAfter.
        device.LastPublished = device.LastSeen;
    }

    private void StopScan()
    {
        // Bumped first, so a callback already in flight fails Apply's generation check even if
        // disposing the worker throws.
        scanId++;

        ITransformWorker? scan = activeScan;
        activeScan = null;

        try
        {
            // Dispose failures are logged, not thrown, so Reset and restarts carry on.
            scan?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Warn(StringTable.CVo() + ex.GetType().Name + StringTable.zk(), StringTable.CVP(), StringTable.CVL(), 251);
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            StopScan();

            if (devices.Count > 0)
            {
                // Unregisters every registry entry under this plugin's id, but only when devices
                // are tracked here.
                registry?.RemoveByPlugin(StringTable.Cda());
            }

            devices.Clear();
            // A new instance id changes every later FallbackId.
            instanceId = Guid.NewGuid();
            context = null;
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Repeat calls do nothing; Reset runs inside the same lock, which Monitor allows
            // because it is reentrant. Later EnsureScanning calls return false.
            if (isDisposed) { return; }

            isDisposed = true;
            Reset();
        }
    }

    /// <summary>
    /// Per-device state, changed only under the provider's gate.
    /// </summary>
    private sealed class DeviceEntry
    {
        public DeviceEntry(string id)
        {
            Id = id;
        }

        public string Id { get; }

        /// <summary>
        /// Every classic and public address seen for the device; it feeds StartScanAsync's lookup
        /// and ResolveId's match.
        /// </summary>
        public HashSet<ulong> Addresses { get; } = new();

        public HashSet<string> Aliases { get; } = new(StringComparer.OrdinalIgnoreCase);

        public ulong? PublicAddress { get; set; }

        /// <summary>
        /// True once the registry has accepted this device's registration.
        /// </summary>
        public bool Claimed { get; set; }

        public bool IsStale { get; set; }

        public int Battery { get; set; }

        public DateTimeOffset LastSeen { get; set; }

        /// <summary>
        /// Raw address of the last advertisement, used by ResolveId to match reports that carry
        /// neither a classic nor a public address.
        /// </summary>
        public ulong LastAdvertiser { get; set; }

        public DateTimeOffset LastPublished { get; set; }
    }
}
