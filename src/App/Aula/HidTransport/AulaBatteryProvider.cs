/*
 * Reads battery levels from HID keyboards and USB receivers and publishes them through an
 * IBatteryProviderContext. Keyboard endpoints are grouped per key into DeviceState entries and
 * probed with a request/response exchange chosen by protocol. Receiver endpoints are grouped per
 * physical key into DeviceSession entries, and background readers follow every candidate path
 * until one produces a parseable report and locks the session to that path. StartScanAsync
 * registers devices, probes them and starts the monitors. ReportValueAsync re-reads verified
 * keyboards each round and rescans receivers only when needed. Both dictionaries are concurrent
 * and shared with background tasks, and a monitor that ends schedules a delayed rescan whose delay
 * grows with each retry.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using App.Aula;
using App.Codecs;
using BatteryProtocol;
using Core;
using DeviceCatalog;
using Devices;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using Protocol;
using UsbCapture;
using ReportParser = App.Codecs.ReportParser;

namespace App.Aula.HidTransport;
using DeviceScanner = UsbCapture.DeviceScanner;

/// <summary>
/// Read-only HID battery provider for Aula keyboards and receivers.
/// </summary>
public sealed class AulaBatteryProvider : IBatteryProvider, IDisposable
{
    /// <summary>
    /// Protocol family that DetectProtocol picks for each device group. It selects the read routine
    /// in TryReadBattery and the shape of the registration in ProcessDevices. Unknown is both the
    /// default and the only value under which the Mk87Pro USB id check applies.
    /// </summary>
    private enum DeviceProtocol4
    {
        Unknown,
        Generic,
        Variant,
        Primary,
        Secondary,
        Confirmed,
        Alternate,
        Extended,
    }

    /// <summary>
    /// Per-keyboard state keyed by the combined model and physical key. It stays in the states
    /// dictionary across scans, so verification, remembered endpoints and the Mk87Pro exclusion
    /// persist until a scan no longer contains the key and PruneDevices drops it.
    /// </summary>
    private sealed class DeviceState
    {
        public DeviceState(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; }
        public string DisplayName { get; set; } = StringTable.UnknownDeviceName();
        /// <summary>
        /// Endpoint that last answered a probe. TryReadBattery gives it a 1000-point ordering
        /// bonus, and the Extended and Mk87 probes try it first, so later rounds start with the
        /// endpoint that worked.
        /// </summary>
        public string PreferredDevicePath { get; set; } = string.Empty;
        /// <summary>
        /// Input and output endpoints that won the last alternate-protocol race;
        /// TryReadAlternateBattery moves them to the front of the next race.
        /// </summary>
        public string X9InputPath { get; set; } = string.Empty;
        public string X9OutputPath { get; set; } = string.Empty;
        public ushort ProductId { get; set; }
        public DeviceProtocol4 Protocol { get; set; } = DeviceProtocol4.Unknown;
        /// <summary>
        /// Once set, ProcessDevices skips the whole group (no registration, no probe) until the
        /// state is pruned.
        /// </summary>
        public bool IsConfirmedMk87Pro { get; set; }
        /// <summary>
        /// Set after a successful read or a Confirmed match. RefreshDevices only touches verified
        /// states, and TryReadPrimary sends its wake command only while this is false.
        /// </summary>
        public bool IsVerified { get; set; }
        /// <summary>
        /// Prevents a second -1 placeholder UpsertDevice for a state that is already verified and
        /// published.
        /// </summary>
        public bool UiReported { get; set; }
    }

    /// <summary>
    /// Result of a direct keyboard probe. IsMk87Pro marks a device that MarkUnsupportedMk87 must
    /// withdraw instead of reporting.
    /// </summary>
    private readonly record struct BatteryResult(int Percent, bool IsCharging, bool IsMk87Pro = false);

    /// <summary>
    /// Reading decoded from a receiver input report by TryParseDongleReport.
    /// </summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging);

    /// <summary>
    /// Provider identity.
    /// </summary>
    public string Name => StringTable.ProviderName();

    /// <summary>
    /// Last context passed to StartScanAsync or ReportValueAsync. Background monitor and retry
    /// tasks outlive those calls, so they read the context here and skip reporting while it is
    /// null.
    /// </summary>
    private IBatteryProviderContext? providerContext;
    /// <summary>
    /// Holds 0 while live and 1 after Dispose. It is read with Volatile and set with Interlocked so
    /// background tasks see the change and stop scheduling new work.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Keyboard states keyed case-insensitively by the group key from FindProtocolDevices.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Receiver sessions keyed case-insensitively by the physical key from FindDongleDevices.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceSession> sessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly BatteryPoller batteryPoller = new();
    private readonly StreamBatteryPoller streamPoller = new();
    /// <summary>
    /// How long an unverified monitor runs before a diagnostic line is logged; it only logs and
    /// never stops the monitor.
    /// </summary>
    private static readonly TimeSpan VerifyGuardDelay = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Backoff for ScheduleRetry: the first retry waits 1 s, the second 3 s and every later one 5
    /// s, until a parsed report resets the step counter.
    /// </summary>
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SecondRetryDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RepeatRetryDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Age of the last good receiver report after which CheckStaleBattery publishes a flagged
    /// update, once per silence.
    /// </summary>
    private static readonly TimeSpan StaleBatteryAfter = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Scans Aula devices once and starts monitoring receiver endpoints.
    /// </summary>
    /// <param name="context">Service seam for the plugin.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task.</returns>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // After Dispose nothing would cancel new sessions or tasks, so none are created.
        if (Volatile.Read(ref disposed) != 0)
        {
            return;
        }

        // Stored before scanning so the background monitors started below can report through it.
        providerContext = context;
        // The GUID map feeds DeviceScanner.ResolveDeviceKey, which produces the physical keys
        // every grouping below relies on. It is awaited before the blocking HID work moves to the
        // thread pool.
        var guidMap = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        // HID enumeration, opens and reads are synchronous and can block for seconds, so they run
        // on the thread pool. Both catch filters exclude PauseBlockedException, so a pause reaches
        // the caller instead of being logged as a failure.
        await Task.Run(() =>
        {
            try
            {
                var protocolDevices = FindProtocolDevices(guidMap);
                var dongleDevices = FindDongleDevices(guidMap);

                Logger.Info($"{StringTable.LogScanSummaryPrefix()}{0x0C45.ToString(StringTable.HexIdFormat())}{StringTable.LogScanPidField()}{0x3554.ToString(StringTable.HexIdFormat())}{StringTable.LogScanAltPidField()}{((ushort)0xF5D5).ToString(StringTable.HexIdFormat())}{StringTable.LogScanDongleVidField()}{0x1D57.ToString(StringTable.HexIdFormat())}{StringTable.LogScanProtocolCountField()}{protocolDevices.Count}{StringTable.LogScanDongleCountField()}{dongleDevices.Count}");

                // The generic poller sees every HID candidate not already tracked in the context
                // under the protocol's vendor and product ids. A delegate is passed instead of a
                // list, so the poller enumerates when it needs to. A null round id marks the
                // initial scan.
                batteryPoller.PollDevices(
                    context,
                    () => HidDeviceChannel.FindDevices(guidMap)
                        .Where(candidate => !DeviceBatteryRefresher.IsTrackedDevice(context, candidate.PhysicalKey, AulaProtocol.VendorId, AulaProtocol.ProductId))
                        .ToArray(),
                    null,
                    cancellationToken);
                // Keyboards are registered and probed before receiver monitors start, and the
                // stream poller runs last, all on this one thread.
                ProcessDevices(context, protocolDevices, cancellationToken);
                SyncMonitors(dongleDevices, cancellationToken);
                streamPoller.PollDevices(context, () => EnumerateCandidates(guidMap), null, cancellationToken);
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
            {
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Error(StringTable.LogScanFailedPrefix() + ex.Message, ex);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes the known Aula devices for one polling round.
    /// </summary>
    /// <param name="context">Service seam for the plugin.</param>
    /// <param name="roundId">Round identifier reported to the context.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task.</returns>
    public async Task ReportValueAsync(IBatteryProviderContext context, int roundId, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref disposed) != 0)
        {
            return;
        }

        providerContext = context;
        // Rescanned each round so endpoints that appeared or vanished since the last round are
        // seen.
        var guidMap = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        await Task.Run(() =>
        {
            try
            {
                var protocolDevices = FindProtocolDevices(guidMap);

                // Same exclusion as in StartScanAsync, but the poller gets the round id to report
                // under.
                batteryPoller.PollDevices(
                    context,
                    () => HidDeviceChannel.FindDevices(guidMap)
                        .Where(candidate => !DeviceBatteryRefresher.IsTrackedDevice(context, candidate.PhysicalKey, AulaProtocol.VendorId, AulaProtocol.ProductId))
                        .ToArray(),
                    roundId,
                    cancellationToken);
                // Only keys that already have a verified state are re-read. Keys new in this round
                // get no state and no probe here, because ProcessDevices is not called.
                RefreshDevices(context, protocolDevices, roundId, cancellationToken);
                // Receivers are enumerated after the keyboard refresh, so slow keyboard probes
                // delay the receiver check within the round.
                var dongleDevices = FindDongleDevices(guidMap);
                RefreshMonitors(dongleDevices, roundId, cancellationToken);
                streamPoller.PollDevices(context, () => EnumerateCandidates(guidMap), roundId, cancellationToken);
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
            {
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Error(StringTable.LogRoundFailedPrefix() + ex.Message, ex);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels all monitors and pending retry probes.
    /// </summary>
    public void Dispose()
    {
        // Exchange makes teardown happen once: only the first caller sees 0.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        // Cancels each session's readers and any pending retry, so background loops end and no new
        // retry is scheduled.
        foreach (var session in sessions.Values)
        {
            session.CancelMonitoring();
            _ = session.StopProbe(false);
        }

        sessions.Clear();
        batteryPoller.Dispose();
    }

    /// <summary>
    /// For each key it refreshes the state's protocol and name and registers the group. It then
    /// either publishes a placeholder (Confirmed, or already verified), probes the battery, or
    /// withdraws an Mk87Pro. Keys missing from this scan are pruned at the end.
    /// </summary>
    private void ProcessDevices(IBatteryProviderContext context, Dictionary<string, List<HidDevice>> devicesByKey, CancellationToken cancellationToken)
    {
        // Captured before the loop so keys skipped as empty or excluded still count as present and
        // are not pruned.
        var activeKeys = new HashSet<string>(devicesByKey.Keys, StringComparer.OrdinalIgnoreCase);

        foreach (var entry in devicesByKey)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            var deviceId = entry.Key;
            var devices = entry.Value;

            if (devices.Count == 0)
            {
                continue;
            }

            // GetOrAdd keeps an existing state across scans, while protocol and name are
            // recomputed each time from the current endpoints.
            var state = states.GetOrAdd(deviceId, _ => new DeviceState(deviceId));
            state.Protocol = DetectProtocol(devices);
            state.DisplayName = ResolveDisplayName(devices);
            // FindProtocolDevices sorts each list best-score first, so the first entry supplies
            // the vendor and product ids used for registration.
            var first = devices[0];
            var isPrimary = state.Protocol == DeviceProtocol4.Primary;
            var isAlternate = state.Protocol == DeviceProtocol4.Alternate;
            // The Mk87Pro id check only applies when no known protocol matched.
            var isMk87 = state.Protocol == DeviceProtocol4.Unknown && Mk87ProDevice.IsMk87ProUsbId(first.VendorID, first.ProductID);

            if (state.IsConfirmedMk87Pro)
            {
                continue;
            }

            // && binds tighter than ||, so this reads isPrimary || (isMk87 && !IsVerified).
            // Primary groups always defer, and Mk87 groups defer only until verified. A deferred
            // registration leaves model, candidate id and candidate name null, so the context has
            // nothing to bind before a probe succeeds.
            var deferCandidate = isPrimary || isMk87 && !state.IsVerified;
            var registration = new DeviceRegistration
            {
                PluginId = BatteryPlugin3.Descriptor.Id,
                Source = DeviceSource.Aula,
                PhysicalKey = ExtractPhysicalKey(deviceId),
                VendorId = (ushort)first.VendorID,
                ProductId = (ushort)first.ProductID,
                RoleKey = StringTable.DefaultRoleKey(),
                RouteKey = isAlternate ? StringTable.AlternateRouteKey() : isMk87 ? StringTable.Mk87RouteKey() : string.Empty,
                ModelKey = isAlternate ? StringTable.AlternateModelKey() : deferCandidate ? null : state.DisplayName,
                CandidateDeviceId = deferCandidate ? null : state.DeviceId,
                CandidateDisplayName = deferCandidate ? null : state.DisplayName,
                MatchType = isPrimary || isMk87 ? MatchKind.RequiresConfirmation : MatchKind.Default,
            };
            // MatchType RequiresConfirmation applies to Primary and Mk87 groups whether or not
            // they are verified, unlike the deferred fields.
            context.RegisterDevice(registration);

            // Logs each endpoint with the report lengths that the probes filter on.
            foreach (var device in devices)
            {
                Logger.Info($"{StringTable.LogCandidatePrefix()}{state.Protocol}{StringTable.LogNameField()}{state.DisplayName}{StringTable.LogVidField()}{device.VendorID.ToString(StringTable.HexIdFormat())}{StringTable.LogPidField()}{device.ProductID.ToString(StringTable.HexIdFormat())}{StringTable.LogEndpointField()}{device.DevicePath}");
                Logger.Info($"{StringTable.LogReportLengthsPrefix()}{device.GetMaxInputReportLength()}{StringTable.LogOutputLengthField()}{device.GetMaxOutputReportLength()}{StringTable.LogFeatureLengthField()}{device.GetMaxFeatureReportLength()}");
            }

            // Confirmed devices are never probed, because TryReadBattery returns false for them.
            // They are marked verified and published with percent -1 under the primary device
            // name.
            if (state.Protocol == DeviceProtocol4.Confirmed)
            {
                state.IsVerified = true;
                state.UiReported = true;
                context.UpsertDevice(StringTable.PrimaryDeviceName(), state.DeviceId, -1, StringTable.StatusNormal(), DeviceSource.Aula, false, false, false, false, false, null);
                Logger.Info(StringTable.LogConfirmedDevicePrefix() + state.DeviceId);
            }
            else if (state.IsVerified)
            {
                // An already verified state only gets a -1 placeholder on its first publication;
                // its levels come from RefreshDevices.
                if (!state.UiReported)
                {
                    context.UpsertDevice(state.DisplayName, state.DeviceId, -1, StringTable.StatusNormal(), DeviceSource.Aula, false, false, false, false, false, null);
                    state.UiReported = true;
                }
            }
            else if (!TryReadBattery(devices, state, cancellationToken, out var result))
            {
                // A failed probe leaves the state unverified, so RefreshDevices ignores it and a
                // later ProcessDevices pass probes it again.
                Logger.Info(StringTable.LogProbeFailedPrefix() + state.DisplayName + StringTable.LogIdField() + state.DeviceId);
            }
            else if (result.IsMk87Pro)
            {
                // The probe found an embedded Mk87Pro identity, so the device is removed and the
                // group is skipped from now on.
                MarkUnsupportedMk87(context, state);
            }
            else
            {
                state.IsVerified = true;
                state.UiReported = true;

                // Extended devices also push a registry update that names the confirmed id and the
                // Extended display name.
                if (state.Protocol == DeviceProtocol4.Extended)
                {
                    context.ApplyRegistry(new BatteryUpdate
                    {
                        PluginId = BatteryPlugin3.Descriptor.Id,
                        Source = DeviceSource.Aula,
                        PhysicalKey = ExtractPhysicalKey(state.DeviceId),
                        VendorId = (ushort)first.VendorID,
                        ProductId = (ushort)first.ProductID,
                        RoleKey = StringTable.DefaultRoleKey(),
                        ModelKey = StringTable.ExtendedDeviceName(),
                        DisplayName = StringTable.ExtendedDeviceName(),
                        ConfirmedDeviceId = state.DeviceId,
                    });
                }

                // Mk87 groups that were registered with null candidate fields are registered again
                // now that the probe succeeded, with those fields filled in.
                if (isMk87)
                {
                    context.RegisterDevice(registration with
                    {
                        CandidateDeviceId = state.DeviceId,
                        CandidateDisplayName = state.DisplayName,
                    });
                }

                // The alternate registry entry carries the fixed ids 0x320F/0x22A0, not the ids of
                // the endpoint that answered.
                if (isAlternate)
                {
                    context.ApplyRegistry(new BatteryUpdate
                    {
                        PluginId = BatteryPlugin3.Descriptor.Id,
                        Source = DeviceSource.Aula,
                        PhysicalKey = ExtractPhysicalKey(state.DeviceId),
                        VendorId = 0x320F,
                        ProductId = 0x22A0,
                        RouteKey = StringTable.AlternateRouteKey(),
                        RoleKey = StringTable.DefaultRoleKey(),
                        ModelKey = StringTable.AlternateModelKey(),
                        DisplayName = StringTable.AlternateDeviceName(),
                        ConfirmedDeviceId = state.DeviceId,
                    });
                }

                // The Primary protocol also gets a companion registry entry; see
                // RegisterCompanionDevice.
                if (state.Protocol == DeviceProtocol4.Primary)
                {
                    RegisterCompanionDevice(context, state);
                }

                // Publishes the measured level; percent and charging come straight from the probe
                // result.
                context.UpsertDevice(state.DisplayName, state.DeviceId, result.Percent, StringTable.StatusNormal(), DeviceSource.Aula, false, false, false, result.IsCharging, false, null);
                Logger.Info($"{StringTable.LogBatteryPrefix()}{state.DisplayName}{StringTable.LogLevelField()}{result.Percent}{StringTable.LogChargingField()}{result.IsCharging}");
            }
        }

        PruneDevices(activeKeys);
    }

    /// <summary>
    /// Re-reads each verified keyboard for one polling round. NotifyBatteryLevel goes out before
    /// the endpoint check, so a verified state whose device is absent this round is still notified.
    /// A failed read publishes a flagged update instead of removing the device, and pruning at the
    /// end removes states whose key is gone.
    /// </summary>
    private void RefreshDevices(IBatteryProviderContext context, Dictionary<string, List<HidDevice>> devicesByKey, int roundId, CancellationToken cancellationToken)
    {
        // Enumerating a ConcurrentDictionary does not throw when entries are added or removed
        // meanwhile; such changes may or may not be seen by this loop.
        foreach (var entry in states)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            var state = entry.Value;

            if (!state.IsVerified)
            {
                continue;
            }

            context.NotifyBatteryLevel(state.DeviceId, roundId);

            if (!devicesByKey.TryGetValue(entry.Key, out var devices) || devices.Count == 0)
            {
                continue;
            }

            state.DisplayName = ResolveDisplayName(devices);

            // Confirmed devices are only logged here and never receive a level.
            if (state.Protocol == DeviceProtocol4.Confirmed)
            {
                Logger.Info(StringTable.LogRefreshConfirmedPrefix() + state.DeviceId);
            }
            else if (!TryReadBattery(devices, state, cancellationToken, out var result))
            {
                Logger.Info(StringTable.LogRefreshFailedPrefix() + state.DisplayName + StringTable.LogIdField() + state.DeviceId);
                // A read failure keeps the device listed but flags its last value.
                BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.Aula, StringTable.StatusNormal());
            }
            else if (result.IsMk87Pro)
            {
                MarkUnsupportedMk87(context, state);
            }
            else
            {
                context.UpsertDevice(state.DisplayName, state.DeviceId, result.Percent, StringTable.StatusNormal(), DeviceSource.Aula, false, false, false, result.IsCharging, false, null);
            }
        }

        // Pruning uses this round's keys, so an unplugged verified keyboard is removed from the
        // context in the same round.
        PruneDevices(devicesByKey.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Aligns receiver sessions with the current endpoints. New physical keys get sessions, every
    /// session is re-registered and receives its sorted candidate paths, and monitors are cancelled
    /// when their locked path vanished or their unlocked path set changed. Monitoring then starts
    /// where it is not running, and sessions for absent keys are pruned. The first scan, rescan
    /// rounds and retry tasks all call this and can overlap; the session methods lock internally.
    /// </summary>
    private void SyncMonitors(Dictionary<string, List<HidDevice>> devicesByKey, CancellationToken cancellationToken)
    {
        var activeKeys = new HashSet<string>(devicesByKey.Keys, StringComparer.OrdinalIgnoreCase);

        foreach (var entry in devicesByKey)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            var physicalKey = entry.Key;
            var devices = entry.Value;

            if (devices.Count == 0)
            {
                continue;
            }

            // DeviceId comes from a parameterless StringTable call while the legacy id is built
            // from the key, so several sessions can carry the same DeviceId. PruneSessions
            // therefore calls HasOtherSessionFor before removing it from the context.
            var session = sessions.GetOrAdd(physicalKey, key => new DeviceSession(key, StringTable.DongleDeviceId(), BuildLegacyDeviceId(key)));
            session.DisplayName = StringTable.DongleDisplayName();
            session.LastSeenProductId = (ushort)devices[0].ProductID;
            var first = devices[0];

            // Registered on every sync. providerContext is null only until a scan or round has
            // stored it.
            providerContext?.RegisterDevice(new DeviceRegistration
            {
                PluginId = BatteryPlugin3.Descriptor.Id,
                Source = DeviceSource.Aula,
                PhysicalKey = physicalKey,
                VendorId = (ushort)first.VendorID,
                ProductId = (ushort)first.ProductID,
                RoleKey = StringTable.DefaultRoleKey(),
                ModelKey = session.DisplayName,
                CandidateDeviceId = session.DeviceId,
                CandidateDisplayName = session.DisplayName,
                MatchType = MatchKind.Default,
            });

            // Logs each receiver endpoint and its report lengths.
            foreach (var device in devices)
            {
                Logger.Info($"{StringTable.LogDongleEndpointPrefix()}{device.ProductID.ToString(StringTable.HexIdFormat())}{StringTable.LogEndpointField()}{device.DevicePath}");
                Logger.Info($"{StringTable.LogDongleLengthsPrefix()}{device.GetMaxInputReportLength()}{StringTable.LogOutputLengthField()}{device.GetMaxOutputReportLength()}{StringTable.LogFeatureLengthField()}{device.GetMaxFeatureReportLength()}");
            }

            // Best endpoint first, then product id and path for a stable order, with blanks and
            // case-insensitive duplicates dropped. SetCandidatePaths compares in order, so a
            // reordering alone also counts as a change.
            var candidatePaths = devices
                .OrderByDescending(ScoreDongleDevice)
                .ThenBy(device => device.ProductID)
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                .Select(device => device.DevicePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var pathsChanged = session.SetCandidatePaths(candidatePaths);

            // A locked path that no longer exists makes the monitor useless. The lock is cleared
            // and monitoring cancelled so StartMonitoring below reopens on the new set, and
            // StopProbe(true) also resets the retry backoff.
            if (session.HasLockedPath && !candidatePaths.Contains(session.LockedPath, StringComparer.OrdinalIgnoreCase))
            {
                Logger.Info($"{StringTable.LogLockedPathLostPrefix()}{session.DeviceId}{StringTable.LogKeyField()}{session.PhysicalKey}{StringTable.LogPathField()}{session.LockedPath}");
                session.ClearLockedPath();
                session.CancelMonitoring();

                if (session.StopProbe(true))
                {
                    Logger.Info(StringTable.LogProbeStoppedOnLossPrefix() + session.DeviceId + StringTable.LogKeyField() + session.PhysicalKey);
                }
            }
            else if (!session.HasLockedPath && pathsChanged && session.IsMonitoring)
            {
                // Without a lock every candidate is read in parallel, so a changed set means some
                // readers hold outdated paths and monitoring restarts. With a lock on a path that
                // still exists, the running monitor is kept.
                Logger.Info(StringTable.LogMonitorRestartPrefix() + session.DeviceId + StringTable.LogKeyField() + session.PhysicalKey);
                session.CancelMonitoring();
            }

            // A changed path set cancels any pending retry and resets the backoff, since the
            // StartMonitoring call below supersedes it.
            if (pathsChanged && session.StopProbe(true))
            {
                Logger.Info(StringTable.LogProbeStoppedOnChangePrefix() + session.DeviceId + StringTable.LogKeyField() + session.PhysicalKey);
            }

            // Returns at once if the session is still monitoring.
            StartMonitoring(session);
        }

        // Sessions for keys that were not seen are cancelled and removed.
        PruneSessions(activeKeys);
    }

    /// <summary>
    /// Per-round receiver check. A full SyncMonitors runs only when a key has no session yet, or
    /// when a present key's session has stopped monitoring; otherwise only absent keys are pruned.
    /// Setting LatestRoundId lets the background readers notify the current round.
    /// </summary>
    private void RefreshMonitors(Dictionary<string, List<HidDevice>> devicesByKey, int roundId, CancellationToken cancellationToken)
    {
        // IsUnknownKey is true for keys without a session, that is, receivers attached since the
        // last sync.
        var rescan = devicesByKey.Keys.Any(IsUnknownKey);

        foreach (var session in sessions.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            session.LatestRoundId = roundId;

            if (devicesByKey.ContainsKey(session.PhysicalKey) && !session.IsMonitoring)
            {
                rescan = true;
            }
        }

        if (rescan)
        {
            Logger.Info($"{StringTable.LogRoundRescanPrefix()}{roundId}");
            SyncMonitors(devicesByKey, cancellationToken);
            return;
        }

        // No rescan is needed: running sessions are left alone and only those whose key vanished
        // are removed.
        PruneSessions(devicesByKey.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Starts one background reader per candidate path under a fresh monitor generation and token.
    /// It is skipped when disposed, already monitoring, or without candidates. The generation ties
    /// each reader to this start, so readers from an earlier start cannot release or cancel the new
    /// monitor.
    /// </summary>
    private void StartMonitoring(DeviceSession session)
    {
        if (Volatile.Read(ref disposed) != 0 || session.IsMonitoring)
        {
            return;
        }

        // With a locked path this holds only that path, otherwise every candidate.
        var candidatePaths = session.GetCandidatePaths();

        if (candidatePaths.Length == 0)
        {
            return;
        }

        // Fails if another thread started monitoring between the IsMonitoring check and here.
        if (!session.TryStartMonitoring(out var monitorToken, out var monitorGeneration))
        {
            return;
        }

        // A running monitor supersedes a pending retry. The step is kept, so repeated failures
        // still lengthen the delay.
        if (session.StopProbe(false))
        {
            Logger.Info(StringTable.LogProbeStoppedOnStartPrefix() + session.DeviceId + StringTable.LogKeyField() + session.PhysicalKey);
        }

        Logger.Info($"{StringTable.LogMonitorStartPrefix()}{session.DeviceId}{StringTable.LogKeyField()}{session.PhysicalKey}{StringTable.LogVerifiedField()}{session.IsVerified}{StringTable.LogPathCountField()}{candidatePaths.Length}");

        // After VerifyGuardDelay this task only logs, and only if the session still has no parsed
        // report. It observes the monitor token, so a cancelled monitor ends it early and the
        // resulting cancellation exception is swallowed.
        if (!session.IsVerified)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(VerifyGuardDelay, monitorToken).ConfigureAwait(false);

                    if (monitorToken.IsCancellationRequested || PauseGate.IsPaused || session.IsVerified)
                    {
                        return;
                    }

                    Logger.Info(StringTable.CachedString13687() + session.DeviceId + StringTable.LogKeyField() + session.PhysicalKey);
                }
                catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
                {
                }
            }, CancellationToken.None);
        }

        // TryAcquireMonitor counts each reader in activeMonitors before its task starts, and
        // ReleaseMonitor decrements the count later. Acquisition fails once the monitor is
        // cancelled, so no reader starts for a dead generation.
        foreach (var path in candidatePaths)
        {
            if (session.TryAcquireMonitor(monitorGeneration))
            {
                // Task.Run gets CancellationToken.None so the delegate always runs and its finally
                // block always releases the acquired count. The reader observes monitorToken
                // itself.
                _ = Task.Run(() => MonitorPath(session, path, monitorGeneration, monitorToken), CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Schedules one delayed receiver rescan after a monitor ended. TryStartProbe refuses while a
    /// retry is pending and advances the step, which selects the delay. Example: three failures in
    /// a row without a parsed report wait 1 s, 3 s, then 5 s. A parsed report calls
    /// StopProbe(true), so the next failure waits 1 s again.
    /// </summary>
    private void ScheduleRetry(DeviceSession session)
    {
        if (Volatile.Read(ref disposed) != 0)
        {
            return;
        }

        if (!session.TryStartProbe(FirstRetryDelay, SecondRetryDelay, RepeatRetryDelay, out var retryToken, out var retryGeneration, out var delay, out var retryStep))
        {
            return;
        }

        Logger.Info($"{StringTable.LogRetryScheduledPrefix()}{session.DeviceId}{StringTable.LogKeyField()}{session.PhysicalKey}{StringTable.LogStepField()}{retryStep}{StringTable.LogDelayField()}{(int)delay.TotalMilliseconds}");

        _ = Task.Run(async () =>
        {
            try
            {
                // StopProbe cancels this token when monitoring restarts, paths change, the session
                // is pruned or the provider is disposed.
                await Task.Delay(delay, retryToken).ConfigureAwait(false);

                if (retryToken.IsCancellationRequested || Volatile.Read(ref disposed) != 0)
                {
                    return;
                }

                // Only the retry whose generation is still current may proceed. StopProbe bumps
                // the generation, so a superseded retry stops here. The step is not reset, so the
                // next failure continues the backoff.
                if (!session.TryStopProbe(retryGeneration))
                {
                    return;
                }

                Logger.Info($"{StringTable.CachedString13688()}{session.DeviceId}{StringTable.LogKeyField()}{session.PhysicalKey}{StringTable.LogStepField()}{retryStep}");

                // A fresh scan rebuilds the candidate set, so endpoints whose path changed since
                // the failure are picked up.
                var guidMap = await DeviceScanner.ScanGuidsAsync(retryToken).ConfigureAwait(false);
                var dongleDevices = FindDongleDevices(guidMap);
                // If the restarted monitor fails again, MonitorPath schedules the next retry. If
                // no receiver is found, PruneSessions removes the session and its retries stop.
                SyncMonitors(dongleDevices, retryToken);
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
            {
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn($"{StringTable.CachedString13689()}{session.DeviceId}{StringTable.LogKeyField()}{session.PhysicalKey}{StringTable.LogMessageField()}{ex.GetType().Name}{StringTable.LogExceptionMessageField()}{ex.Message}");
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Background reader for one receiver endpoint. It checks the path, opens it and reads with a
    /// 200 ms timeout until cancelled. Each timeout, empty read or rejected report triggers a stale
    /// check. Each parsed report locks the session to this path, marks it verified and publishes
    /// the reading, and readers on other paths exit once a lock exists. The finally block always
    /// releases this reader, and only the last reader of a live generation gets true back, which
    /// clears the lock and schedules a retry.
    /// </summary>
    private void MonitorPath(DeviceSession session, string path, int monitorGeneration, CancellationToken cancellationToken)
    {
        try
        {
            PauseGate.WaitWhilePaused(cancellationToken);

            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // Another reader already holds the lock, so this path is not needed.
            if (session.HasLockedPath && !session.IsLockedTo(path))
            {
                return;
            }

            // The endpoint is looked up again by path because it may have disappeared since the
            // scan; a missing device just ends this reader.
            var device = FindDeviceByPath(path);

            // Repeats the FindDongleDevices filter against whatever device is now at this path.
            if (device is null || device.VendorID != 0x1D57 || !AulaProtocol.Dongle.IsProductId(device.ProductID) || device.GetMaxInputReportLength() < 5)
            {
                return;
            }

            try
            {
                PauseGate.WaitWhilePaused(cancellationToken);
                using var stream = device.Open();
                // The short timeout returns control to the loop often, so cancellation, the lock
                // and staleness are checked even when the receiver sends nothing.
                stream.ReadTimeout = 200;
                // At least 5 bytes, the minimum input length the receiver filters require.
                var buffer = new byte[Math.Max(device.GetMaxInputReportLength(), 5)];

                while (!cancellationToken.IsCancellationRequested)
                {
                    // Checked on every pass because another reader can take the lock at any
                    // moment.
                    if (session.HasLockedPath && !session.IsLockedTo(path))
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
                        // A timeout is the normal idle case.
                        CheckStaleBattery(session);
                        continue;
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                        // Any other read error ends this reader, and the finally block decides
                        // whether a retry is due.
                        return;
                    }

                    if (read <= 0)
                    {
                        CheckStaleBattery(session);
                        continue;
                    }

                    // Reports that do not parse are skipped; a reason is logged at debug level
                    // only when the parser gave one.
                    if (!TryParseDongleReport(buffer, read, out var reading, out var offset, out var reason))
                    {
                        if (!string.IsNullOrEmpty(reason))
                        {
                            Logger.Debug($"{StringTable.LogIgnoredReportPrefix()}{session.DeviceId}{StringTable.LogKeyField()}{session.PhysicalKey}{StringTable.LogEndpointField()}{path}{StringTable.LogReasonField()}{reason}");
                        }

                        CheckStaleBattery(session);
                        continue;
                    }

                    // The first reader to parse a report takes the lock. TryLockPath checks and
                    // sets under the session gate, so two readers parsing at once cannot both
                    // lock.
                    if (!session.HasLockedPath && session.TryLockPath(path))
                    {
                        Logger.Info($"{StringTable.LogPathLockedPrefix()}{session.DeviceId}{StringTable.LogKeyField()}{session.PhysicalKey}{StringTable.LogPidField()}{device.ProductID.ToString(StringTable.HexIdFormat())}{StringTable.LogEndpointField()}{path}{StringTable.LogOffsetField()}{offset}");
                    }

                    // This reader lost a simultaneous race for the lock, so it exits without
                    // reporting.
                    if (session.HasLockedPath && !session.IsLockedTo(path))
                    {
                        return;
                    }

                    // A parsed report proves the receiver works: the session becomes verified, any
                    // retry is cancelled and the backoff resets.
                    session.IsVerified = true;
                    session.UiReported = true;
                    session.LastSeenProductId = (ushort)device.ProductID;
                    _ = session.StopProbe(true);
                    ReportReading(session, reading);
                }
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                return;
            }
        }
        finally
        {
            // ReleaseMonitor returns true only for the last reader of the current, still live
            // generation. Readers from an older generation, or those ending after
            // CancelMonitoring, get false, so an explicit cancel never schedules a retry.
            if (session.ReleaseMonitor(monitorGeneration))
            {
                if (session.HasLockedPath)
                {
                    Logger.Info($"{StringTable.LogLockReleasedPrefix()}{session.DeviceId}{StringTable.LogKeyField()}{session.PhysicalKey}{StringTable.LogPathField()}{session.LockedPath}");
                    // The lock is dropped so the next monitor start reads every candidate again.
                    session.ClearLockedPath();
                }

                Logger.Info(StringTable.LogMonitorEndedPrefix() + session.DeviceId + StringTable.LogKeyField() + session.PhysicalKey);
                ScheduleRetry(session);
            }
        }
    }

    /// <summary>
    /// Publishes a parsed receiver reading. It records the report time for the stale check, removes
    /// the legacy entry once per session and upserts with a charging or normal status. It notifies
    /// a round only after RefreshMonitors has set LatestRoundId; readings while it is still 0 are
    /// published without a round notification.
    /// </summary>
    private void ReportReading(DeviceSession session, BatteryReading reading)
    {
        session.MarkNormalReport(DateTimeOffset.UtcNow);
        var context = providerContext;

        if (context is null)
        {
            return;
        }

        RemoveLegacyDevice(context, session);
        context.UpsertDevice(session.DisplayName, session.DeviceId, reading.Percent, reading.IsCharging ? StringTable.StatusCharging() : StringTable.StatusNormal(), DeviceSource.Aula, false, false, false, reading.IsCharging, false, null);
        var roundId = session.LatestRoundId;

        if (roundId > 0)
        {
            context.NotifyBatteryLevel(session.DeviceId, roundId);
        }
    }

    /// <summary>
    /// Called on every idle read. TryGetNormalReportDue fires at most once per silence. Example:
    /// with a report at t=0 and timeouts every 200 ms, the first call after 20 s returns true and
    /// publishes a flagged update, and later calls return false until MarkNormalReport resets the
    /// flag.
    /// </summary>
    private void CheckStaleBattery(DeviceSession session)
    {
        var context = providerContext;

        if (context is null)
        {
            return;
        }

        if (!session.TryGetNormalReportDue(StaleBatteryAfter, DateTimeOffset.UtcNow, out var age))
        {
            return;
        }

        RemoveLegacyDevice(context, session);
        Logger.Info($"{StringTable.LogStaleBatteryPrefix()}{age.TotalSeconds.ToString(StringTable.SecondsFormat())}{StringTable.LogStaleDeviceField()}{session.DeviceId}{StringTable.LogKeyField()}{session.PhysicalKey}");
        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, session.DisplayName, session.DeviceId, DeviceSource.Aula, StringTable.StatusNormal());
        var roundId = session.LatestRoundId;

        if (roundId > 0)
        {
            context.NotifyBatteryLevel(session.DeviceId, roundId);
        }
    }

    /// <summary>
    /// Removes the entry published under the key-derived legacy id, at most once per session.
    /// Nothing happens when the two ids are equal, and TryClaim's Interlocked exchange lets exactly
    /// one caller through when several readers report at once.
    /// </summary>
    private static void RemoveLegacyDevice(IBatteryProviderContext context, DeviceSession session)
    {
        if (string.Equals(session.LegacyDeviceId, session.DeviceId, StringComparison.OrdinalIgnoreCase) || !session.TryClaim())
        {
            return;
        }

        Logger.Info(StringTable.LogLegacyRemovedPrefix() + session.LegacyDeviceId + StringTable.LogReplacedByField() + session.DeviceId);
        context.RemoveDevice(session.LegacyDeviceId);
    }

    /// <summary>
    /// Drops states whose key is not in activeKeys and removes their device from the context.
    /// TryRemove ensures one removal per key when prune runs overlap.
    /// </summary>
    private void PruneDevices(IReadOnlySet<string> activeKeys)
    {
        foreach (var entry in states)
        {
            if (!activeKeys.Contains(entry.Key) && states.TryRemove(entry.Key, out var removed))
            {
                Logger.Info(StringTable.LogDeviceRemovedPrefix() + removed.DisplayName);
                providerContext?.RemoveDevice(removed.DeviceId);
            }
        }
    }

    /// <summary>
    /// Removes sessions for absent keys and cancels their monitor and retry. The device leaves the
    /// context only if it was published and no remaining session shares its DeviceId.
    /// </summary>
    private void PruneSessions(IReadOnlySet<string> activeKeys)
    {
        foreach (var entry in sessions)
        {
            if (!activeKeys.Contains(entry.Key) && sessions.TryRemove(entry.Key, out var removed))
            {
                removed.CancelMonitoring();
                _ = removed.StopProbe(false);
                Logger.Info($"{StringTable.LogSessionRemovedPrefix()}{removed.DeviceId}{StringTable.LogKeyField()}{removed.PhysicalKey}{StringTable.LogNameField()}{removed.DisplayName}");

                if (removed.UiReported && !HasOtherSessionFor(removed.DeviceId, entry.Key))
                {
                    providerContext?.RemoveDevice(removed.DeviceId);
                }
            }
        }
    }

    /// <summary>
    /// True when a session under a different key carries the same DeviceId. Comparisons are
    /// case-insensitive, like the dictionary keys.
    /// </summary>
    private bool HasOtherSessionFor(string deviceId, string excludedKey)
    {
        return sessions.Any(entry => !string.Equals(entry.Key, excludedKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(entry.Value.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Groups supported USB HID endpoints by a key that combines a model prefix with the physical
    /// key, so one keyboard's endpoints share a group and different models on one key stay apart. A
    /// group is dropped when it holds an Mk87Pro id that DeviceLookup finds, or a Secondary device
    /// whose product name ProductCatalog knows. Each remaining group is ordered by
    /// ScoreProtocolDevice, product id and path, which fixes the first device and the probe order.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> FindProtocolDevices(IReadOnlyDictionary<string, Guid> guidMap)
    {
        return DeviceList.Local.GetHidDevices()
            .Where(device => AulaProtocol.IsSupportedDevice(device.VendorID, device.ProductID))
            .Where(DeviceScanner.IsUsbDevice)
            .GroupBy(device => DeviceScanner.CombineKey(GetModelKeyPrefix(device), DeviceScanner.ResolveDeviceKey(device, guidMap)), StringComparer.OrdinalIgnoreCase)
            .Where(group => !group.Any(device => Mk87ProDevice.IsMk87ProUsbId(device.VendorID, device.ProductID)
                && DeviceLookup.FindDevices(device.VendorID, device.ProductID, GetProductName(device)).Count != 0))
            .Where(group => !group.Any(device => AulaProtocol.Secondary.IsDevice(device.VendorID, device.ProductID)
                && ProductCatalog.IsKnownProductName(GetProductName(device))))
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderByDescending(ScoreProtocolDevice)
                    .ThenBy(device => device.ProductID)
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lazy iterator: HID devices are enumerated each time the stream poller iterates, not when the
    /// delegate is built. Devices without a catalog identity or not on USB are skipped, and so are
    /// Busy-family devices whose product code and name ProductCatalog knows. The open delegate
    /// captures device and identity, so opening is left to the poller.
    /// </summary>
    private static IEnumerable<StreamCandidate> EnumerateCandidates(IReadOnlyDictionary<string, Guid> guidMap)
    {
        foreach (var device in DeviceList.Local.GetHidDevices())
        {
            var identity = DeviceIdentityCatalog.Find(device.VendorID, device.ProductID);

            if (identity is null || !DeviceScanner.IsUsbDevice(device)
                || identity.Family == ChannelKind.Busy && ProductCatalog.IsKnownProductCodeAndName(device.ProductID, GetProductName(device)))
            {
                continue;
            }

            yield return new StreamCandidate(
                DeviceScanner.ResolveDeviceKey(device, guidMap),
                identity,
                device.DevicePath,
                cancellationToken => HidDeviceStream.Open(device, identity, cancellationToken));
        }
    }

    /// <summary>
    /// Receiver endpoints must have vendor id 0x1D57, a receiver product id, a USB connection and
    /// an input report of at least 5 bytes. They are grouped by physical key alone, without a model
    /// prefix, and ordered by ScoreDongleDevice, product id and path.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> FindDongleDevices(IReadOnlyDictionary<string, Guid> guidMap)
    {
        return DeviceList.Local.GetHidDevices()
            .Where(device => device.VendorID == 0x1D57)
            .Where(device => AulaProtocol.Dongle.IsProductId(device.ProductID))
            .Where(DeviceScanner.IsUsbDevice)
            .Where(device => device.GetMaxInputReportLength() >= 5)
            .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, guidMap), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderByDescending(ScoreDongleDevice)
                    .ThenBy(device => device.ProductID)
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// CombineKey of LegacyKeyPrefix and the physical key; unlike the session DeviceId, this
    /// differs per key.
    /// </summary>
    private static string BuildLegacyDeviceId(string physicalKey)
    {
        return DeviceScanner.CombineKey(StringTable.LegacyKeyPrefix(), physicalKey);
    }

    /// <summary>
    /// Returns the part of a device id that starts at the interface marker, or at the collection
    /// marker when there is no interface marker, or the whole id when neither occurs. Example: if
    /// the interface marker starts at index 12, the result is deviceId[12..], marker included.
    /// </summary>
    private static string ExtractPhysicalKey(string deviceId)
    {
        var index = deviceId.IndexOf(StringTable.InterfaceMarker(), StringComparison.OrdinalIgnoreCase);

        if (index < 0)
        {
            index = deviceId.IndexOf(StringTable.CollectionMarker(), StringComparison.OrdinalIgnoreCase);
        }

        return index < 0 ? deviceId : deviceId[index..];
    }

    /// <summary>
    /// The first match wins, in this order: Extended, Alternate, Primary or its confirmed ids,
    /// Secondary, then the default product name. The order matters when one device matches several
    /// checks.
    /// </summary>
    private static string GetModelKeyPrefix(HidDevice device)
    {
        if (ExtendedProtocol.IsDevice(device.VendorID, device.ProductID))
        {
            return StringTable.ExtendedKeyPrefix();
        }

        if (AulaProtocol.Alternate.IsDevice(device.VendorID, device.ProductID))
        {
            return StringTable.AlternateKeyPrefix();
        }

        if (AulaProtocol.Primary.IsDevice(device.VendorID, device.ProductID) || AulaProtocol.Primary.IsConfirmedDevice(device.VendorID, device.ProductID))
        {
            return StringTable.PrimaryKeyPrefix();
        }

        if (AulaProtocol.Secondary.IsDevice(device.VendorID, device.ProductID))
        {
            return StringTable.SecondaryKeyPrefix();
        }

        return StringTable.DefaultProductName();
    }

    /// <summary>
    /// Pushes a registry entry with the fixed ids 0x05AC/0x024F and a route key built from those
    /// two numbers, bound to the keyboard's id under the primary display name.
    /// </summary>
    private static void RegisterCompanionDevice(IBatteryProviderContext context, DeviceState state)
    {
        var update = new BatteryUpdate
        {
            PluginId = BatteryPlugin3.Descriptor.Id,
            Source = DeviceSource.Aula,
            PhysicalKey = ExtractPhysicalKey(state.DeviceId),
            VendorId = 0x05AC,
            ProductId = 0x024F,
        };
        update.RouteKey = $"{0x05AC.ToString(StringTable.HexIdFormat())}{StringTable.RouteSeparator()}{((ushort)0x024F).ToString(StringTable.HexIdFormat())}";
        update.RoleKey = StringTable.DefaultRoleKey();
        update.ModelKey = StringTable.CompanionModelKey();
        update.DisplayName = StringTable.PrimaryDeviceName();
        update.ConfirmedDeviceId = state.DeviceId;

        context.ApplyRegistry(update);
    }

    /// <summary>
    /// Dispatches a keyboard probe by protocol. Extended, Alternate and Mk87 have their own
    /// multi-endpoint routines. All others try endpoints in score order, plus a 1000-point bonus
    /// for the remembered path, and stop at the first success. Example: a Primary endpoint with the
    /// expected layout and 64-byte reports scores 600+400+200+180 = 1380, and 2380 if its path is
    /// remembered. A Confirmed state always fails here.
    /// </summary>
    private static bool TryReadBattery(IReadOnlyList<HidDevice> devices, DeviceState state, CancellationToken cancellationToken, out BatteryResult result)
    {
        result = default;

        if (state.Protocol == DeviceProtocol4.Extended)
        {
            return TryReadExtendedBattery(devices, state, cancellationToken, out result);
        }

        if (state.Protocol == DeviceProtocol4.Alternate)
        {
            return TryReadAlternateBattery(devices, state, cancellationToken, out result);
        }

        if (state.Protocol == DeviceProtocol4.Unknown && devices.Any(device => Mk87ProDevice.IsMk87ProUsbId(device.VendorID, device.ProductID)))
        {
            return TryReadMk87Battery(devices, state, cancellationToken, out result);
        }

        var preferredPath = state.PreferredDevicePath;
        var orderedDevices = devices
            .OrderByDescending(device => ScoreProtocolDevice(device) + PreferredPathBonus(device, preferredPath))
            .ThenBy(device => device.ProductID)
            .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

        foreach (var device in orderedDevices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            // Each per-endpoint routine has its own 3 s response window, so a group of several
            // failing endpoints costs roughly 3 s each.
            var success = state.Protocol switch
            {
                DeviceProtocol4.Primary => TryReadPrimary(device, !state.IsVerified, cancellationToken, out result),
                DeviceProtocol4.Secondary => TryReadSecondary(device, cancellationToken, out result),
                DeviceProtocol4.Confirmed => false,
                _ => TryReadGeneric(device, cancellationToken, out result),
            };

            if (success)
            {
                // Remembered for the next probe's ordering, together with the product id that
                // answered.
                state.PreferredDevicePath = device.DevicePath ?? string.Empty;
                state.ProductId = (ushort)device.ProductID;

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs the Extended handshake on endpoints that pass the shape check: a vendor usage of
    /// 0xFF020000 or 0xFF010010, no report ids, and 33-byte input and output. One 3000 ms budget
    /// covers all endpoints, and the handshake gets what remains (3000 minus elapsed). The
    /// remembered path is tried first.
    /// </summary>
    private static bool TryReadExtendedBattery(IReadOnlyList<HidDevice> devices, DeviceState state, CancellationToken cancellationToken, out BatteryResult result)
    {
        result = default;
        var stopwatch = Stopwatch.StartNew();

        foreach (var device in devices.OrderByDescending(device => device.DevicePath == state.PreferredDevicePath))
        {
            ThrowIfCancelled(cancellationToken);

            if (stopwatch.ElapsedMilliseconds >= 3000)
            {
                return false;
            }

            // Records whether the init report was written. An error before it lets the loop try
            // the next endpoint; an error after it ends the probe.
            var initSent = false;

            try
            {
                var descriptor = device.GetReportDescriptor();
                var hasVendorUsage = descriptor.DeviceItems.Any(item => item.Usages.GetAllValues().Any(usage => usage == 0xFF020000u || usage == 0xFF010010u));

                Logger.Info($"{StringTable.LogExtendedEndpointPrefix()}{state.DeviceId}{StringTable.LogEndpointField()}{device.DevicePath}{StringTable.LogInputLengthField()}{device.GetMaxInputReportLength()}{StringTable.LogOutputLengthField()}{device.GetMaxOutputReportLength()}{StringTable.LogVendorUsageField()}{hasVendorUsage}{StringTable.LogReportIdsField()}{descriptor.ReportsUseID}");

                if (!hasVendorUsage || descriptor.ReportsUseID
                    || device.GetMaxInputReportLength() != 33
                    || device.GetMaxOutputReportLength() != 33)
                {
                    continue;
                }

                ThrowIfCancelled(cancellationToken);
                using var stream = device.Open();
                stream.WriteTimeout = 250;
                var buffer = new byte[33];
                var elapsed = stopwatch.ElapsedMilliseconds;

                var success = ExtendedProtocol.RunHandshake(
                    () =>
                    {
                        ThrowIfCancelled(cancellationToken);
                        var initReport = ExtendedProtocol.BuildInitReport();
                        Logger.Info(StringTable.LogExtendedInitPrefix() + device.DevicePath + StringTable.LogExtendedInitBytesField() + Convert.ToHexString(initReport));
                        stream.Write(initReport);
                        initSent = true;
                    },
                    timeout =>
                    {
                        // The read timeout is clamped to at least 1 ms. Every response is
                        // returned, and the 33-byte pattern check only decides whether it is
                        // logged.
                        stream.ReadTimeout = Math.Max(1, timeout);
                        var read = stream.Read(buffer, 0, buffer.Length);
                        var response = buffer.AsSpan(0, read).ToArray();
                        var isChallenge = read == 33 && response[0] == 0 && response[1] is 0x30 or 0xD1;

                        if (isChallenge)
                        {
                            Logger.Info($"{StringTable.LogExtendedResponsePrefix()}{device.DevicePath}{StringTable.LogLengthField()}{read}{StringTable.LogBytesField()}{Convert.ToHexString(response)}");
                        }

                        return response;
                    },
                    () => stopwatch.ElapsedMilliseconds,
                    () => ThrowIfCancelled(cancellationToken),
                    cancellationToken,
                    out var percent,
                    out var isCharging,
                    3000 - (int)elapsed);

                // A handshake that ran and failed does not fall through to other endpoints.
                if (!success)
                {
                    return false;
                }

                state.PreferredDevicePath = device.DevicePath;
                result = new BatteryResult(percent, isCharging, false);

                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warn($"{StringTable.LogExtendedErrorPrefix()}{device.DevicePath}{StringTable.LogHResultField()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.LogReasonField()}{ex.Message}");

                if (initSent)
                {
                    return false;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Leaves endpoint choice to DeviceProbe.TryProbe, passing candidates that open lazily and a
    /// frame parser. The parser takes the level from frame byte 25 and the status from byte 26, and
    /// records whether the frame carries an embedded Mk87Pro identity. That captured flag becomes
    /// BatteryResult.IsMk87Pro. On failure the remembered path is cleared so the next probe does
    /// not favor it.
    /// </summary>
    private static bool TryReadMk87Battery(IReadOnlyList<HidDevice> devices, DeviceState state, CancellationToken cancellationToken, out BatteryResult result)
    {
        result = default;
        var isMk87Pro = false;
        var stopwatch = Stopwatch.StartNew();
        var candidates = devices
            .Select(device => new CandidateDevice(device.DevicePath, () => DeviceProbe.Open(device, cancellationToken, LogProbe, true)))
            .ToArray();

        if (!DeviceProbe.TryProbe(
                candidates,
                state.PreferredDevicePath,
                () => stopwatch.ElapsedMilliseconds,
                PauseGate.ThrowIfDisallowed,
                cancellationToken,
                LogProbe,
                out var probe,
                TryParseFrame))
        {
            state.PreferredDevicePath = string.Empty;

            return false;
        }

        state.PreferredDevicePath = probe.Path;
        result = new BatteryResult(probe.Percent, false, isMk87Pro);

        return true;

        void LogProbe(string message)
        {
            Logger.Info(StringTable.LogMk87ProbePrefix() + state.DeviceId + StringTable.LogMk87MessageField() + message);
        }

        bool TryParseFrame(ReadOnlySpan<byte> data, bool strict, out int level, out bool? isCharging, out byte status)
        {
            level = -1;
            isCharging = default;
            status = 0;

            if (!FrameDecoder.TryDecode(data, strict, out var frame))
            {
                return false;
            }

            level = frame[25];
            status = frame[26];
            isMk87Pro = Mk87ProDevice.HasEmbeddedIdentity(frame);

            return true;
        }
    }

    /// <summary>
    /// Sets the exclusion flag and clears verification, so ProcessDevices skips the state and
    /// RefreshDevices ignores it, then removes the device from the context.
    /// </summary>
    private static void MarkUnsupportedMk87(IBatteryProviderContext context, DeviceState state)
    {
        state.IsConfirmedMk87Pro = true;
        state.IsVerified = false;
        state.UiReported = false;
        context.RemoveDevice(state.DeviceId);

        Logger.Info(StringTable.LogUnsupportedMk87Prefix() + state.DeviceId);
    }

    /// <summary>
    /// Combined cancellation and pause check used inside probe callbacks.
    /// </summary>
    private static void ThrowIfCancelled(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    /// <summary>
    /// Collects every alternate-interface endpoint. Those with a fitting input layout are opened as
    /// readers and those with a fitting output are listed as writers; one endpoint can be both.
    /// Remembered paths move to the front, then AlternateProbeRace.Run drives writers and readers
    /// and reports which pair produced the reading. The input streams belong to this method and are
    /// disposed in finally on every outcome.
    /// </summary>
    private static bool TryReadAlternateBattery(IReadOnlyList<HidDevice> devices, DeviceState state, CancellationToken cancellationToken, out BatteryResult result)
    {
        result = default;
        // Short random id that ties together the log lines of one probe.
        var sessionId = Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 8);

        Logger.Info($"{StringTable.LogAlternatePrefix()}{sessionId}{StringTable.LogDeviceField()}{state.DeviceId}{StringTable.LogRouteField()}{StringTable.AlternateRouteKey()}");

        var inputStreams = new List<(HidDevice Device, HidStream Stream, byte[] Buffer)>();
        var outputDevices = new List<HidDevice>();

        try
        {
            var alternateDevices = devices.Where(device => AulaProtocol.Alternate.IsDevice(device.VendorID, device.ProductID)
                && AulaProtocol.Alternate.IsInterfacePath(device.DevicePath));

            foreach (var device in alternateDevices)
            {
                ThrowIfCancelled(cancellationToken);

                // An error on one endpoint is logged and that endpoint skipped; the others still
                // take part.
                try
                {
                    var descriptor = device.GetReportDescriptor();
                    var maxInput = device.GetMaxInputReportLength();
                    var maxOutput = device.GetMaxOutputReportLength();
                    // A reader needs some input report matching the alternate layout and an input
                    // length of at least 64. A writer needs a matching output report and an output
                    // length of exactly 64.
                    var acceptsInput = descriptor.InputReports.Any(report => AulaProtocol.Alternate.IsReportLayout(descriptor.ReportsUseID, report.ReportID, report.Length)) && maxInput >= 64;
                    var acceptsOutput = descriptor.OutputReports.Any(report => AulaProtocol.Alternate.IsReportLayout(descriptor.ReportsUseID, report.ReportID, report.Length)) && maxOutput == 64;

                    Logger.Info($"{StringTable.LogAlternatePrefix()}{sessionId}{StringTable.LogAlternateEndpointField()}{device.DevicePath}{StringTable.LogAltInputField()}{maxInput}{StringTable.LogAltOutputField()}{maxOutput}{StringTable.LogFeatureField()}{device.GetMaxFeatureReportLength()}{StringTable.LogReportIdField()}{descriptor.ReportsUseID}{StringTable.LogAcceptsInputField()}{acceptsInput}{StringTable.LogAcceptsOutputField()}{acceptsOutput}");

                    if (acceptsOutput)
                    {
                        outputDevices.Add(device);
                    }

                    if (!acceptsInput)
                    {
                        continue;
                    }

                    ThrowIfCancelled(cancellationToken);
                    var stream = device.Open();
                    inputStreams.Add((device, stream, new byte[maxInput]));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Warn($"{StringTable.LogAlternatePrefix()}{sessionId}{StringTable.LogAlternateErrorField()}{device.DevicePath}{StringTable.LogHResultField()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.LogReasonField()}{ex.Message}");
                }
            }

            inputStreams = inputStreams
                .OrderByDescending(entry => string.Equals(entry.Device.DevicePath, state.X9InputPath, StringComparison.OrdinalIgnoreCase))
                .ToList();
            outputDevices = outputDevices
                .OrderByDescending(device => string.Equals(device.DevicePath, state.X9OutputPath, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Each writer opens a native handle per call and sends the accepted output as a
            // feature report.
            var writers = outputDevices.Select(device => new Action(() =>
            {
                ThrowIfCancelled(cancellationToken);
                using var handle = NativeHidHandle.Open(device.DevicePath);
                ThrowIfCancelled(cancellationToken);
                var output = AulaProtocol.Alternate.BuildAcceptedOutput();
                Logger.Info($"{StringTable.LogAlternatePrefix()}{sessionId}{StringTable.LogAlternateWriteField()}{output.Length}{StringTable.LogEndpointField()}{device.DevicePath}{StringTable.LogBytesField()}{Convert.ToHexString(output)}");
                NativeHidHandle.SetFeature(handle, output);
            })).ToList();

            // Readers return a copy of exactly the bytes read, so each endpoint's buffer can be
            // reused on the next read.
            var readers = inputStreams.Select(entry => new Func<int, byte[]>(timeout =>
            {
                entry.Stream.ReadTimeout = timeout;
                var read = entry.Stream.Read(entry.Buffer, 0, entry.Buffer.Length);

                return entry.Buffer.AsSpan(0, read).ToArray();
            })).ToList();

            var stopwatch = Stopwatch.StartNew();
            var reportCount = 0;

            var success = AlternateProbeRace.Run(
                writers,
                readers,
                () => stopwatch.ElapsedMilliseconds,
                () => ThrowIfCancelled(cancellationToken),
                cancellationToken,
                (isOutput, index, ex) =>
                {
                    // The index points into outputDevices or inputStreams, depending on isOutput.
                    var nativeError = ex is Win32Exception win32Error ? win32Error.NativeErrorCode : ex.HResult;
                    var candidatePath = isOutput ? outputDevices[index].DevicePath : inputStreams[index].Device.DevicePath;

                    Logger.Warn($"{StringTable.LogAlternatePrefix()}{sessionId}{StringTable.LogOperationField()}{(isOutput ? StringTable.OutputOperationName() : StringTable.InputOperationName())}{StringTable.LogAltPathField()}{candidatePath}{StringTable.LogNativeErrorField()}{nativeError}{StringTable.LogReasonField()}{ex.Message}");
                },
                (index, data, waitMilliseconds, accepted) =>
                {
                    reportCount++;
                    // A report is shown in full only with 0x04 at byte 0, 0x1A at byte 3 and 0x00
                    // at byte 4, and only then are bytes 8 and 9 logged separately. TryParse runs
                    // again here only to label the log line.
                    var framed = data.Length > 4 && data[0] == 0x04 && data[3] == 0x1A && data[4] == 0x00;
                    var raw = framed ? Convert.ToHexString(data) : StringTable.NotApplicable();
                    var firstByte = framed && data.Length > 8 ? data[8].ToString(StringTable.ByteHexFormat()) : StringTable.UnknownByte();
                    var secondByte = framed && data.Length > 9 ? data[9].ToString(StringTable.ByteHexFormat()) : StringTable.UnknownByte();
                    var confirmed = AulaProtocol.Alternate.TryParse(data, out _, out _);
                    var outcome = confirmed ? StringTable.OutcomeConfirmed() : StringTable.OutcomeRejected();

                    Logger.Info($"{StringTable.LogAlternatePrefix()}{sessionId}{StringTable.LogSequenceField()}{reportCount}{StringTable.LogEndpointField()}{inputStreams[index].Device.DevicePath}{StringTable.LogLengthField()}{data.Length}{StringTable.LogBytesField()}{raw}{StringTable.LogFirstField()}{firstByte}{StringTable.LogSecondField()}{secondByte}{StringTable.LogWaitField()}{waitMilliseconds}{StringTable.LogFlagField()}{accepted}{StringTable.GetCachedString12602()}{outcome}");
                },
                out var outputIndex,
                out var inputIndex,
                out var percent,
                out var isCharging);

            if (success)
            {
                // The race's indices refer to the reordered lists, which were reassigned before
                // the writers and readers were built.
                state.X9OutputPath = outputDevices[outputIndex].DevicePath;
                state.X9InputPath = inputStreams[inputIndex].Device.DevicePath;
                result = new BatteryResult(percent, isCharging, false);
            }
            else
            {
                Logger.Info($"{StringTable.LogAlternatePrefix()}{sessionId}{StringTable.LogAlternateFailedField()}{outputIndex >= 0}{StringTable.LogReportCountField()}{reportCount}{StringTable.LogElapsedField()}{stopwatch.ElapsedMilliseconds}");
            }

            return success;
        }
        finally
        {
            foreach (var entry in inputStreams)
            {
                entry.Stream.Dispose();
            }
        }
    }

    /// <summary>
    /// Probes one Primary endpoint: it optionally wakes it, sends the battery query and reads for
    /// up to 3 s. Success needs both an identity report and a parsed level. When sendWake is false
    /// (already verified), identity is assumed. Example: an unverified device that sends its level
    /// before its identity keeps the level and returns it once the identity arrives.
    /// </summary>
    private static bool TryReadPrimary(HidDevice device, bool sendWake, CancellationToken cancellationToken, out BatteryResult result)
    {
        result = default;
        var maxInput = device.GetMaxInputReportLength();
        var maxOutput = device.GetMaxOutputReportLength();
        var path = device.DevicePath ?? string.Empty;
        var probeId = Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 8);

        if (!AulaProtocol.Primary.IsDevice(device.VendorID, device.ProductID) || !AulaProtocol.Primary.HasExpectedLayout(maxInput, maxOutput))
        {
            Logger.Info($"{StringTable.LogPrimaryPrefix()}{probeId}{StringTable.LogPrimarySkippedField()}{device.VendorID.ToString(StringTable.HexIdFormat())}{StringTable.LogPidField()}{device.ProductID.ToString(StringTable.HexIdFormat())}{StringTable.LogInputField()}{maxInput}{StringTable.LogOutputField()}{maxOutput}{StringTable.LogEndpointField()}{path}");

            return false;
        }

        try
        {
            PauseGate.ThrowIfDisallowed();
            using var stream = device.Open();
            stream.ReadTimeout = 250;

            if (sendWake)
            {
                var wakeCommand = AulaProtocol.Primary.BuildWakeCommand();
                // Commands are padded to the endpoint's maximum output length.
                var wakeReport = AulaProtocol.Primary.PadReport(wakeCommand, maxOutput);
                stream.Write(wakeReport);
                Logger.Info($"{StringTable.LogPrimaryPrefix()}{probeId}{StringTable.LogWakeSentField()}{wakeReport.Length}{StringTable.LogBytesField()}{ToHex(wakeReport)}{StringTable.LogEndpointField()}{path}");

                // Waits 350 ms after the wake. WaitOne returns true early only when the token is
                // cancelled, and the next line then throws.
                if (cancellationToken.WaitHandle.WaitOne(350))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                }
            }

            var query = AulaProtocol.Primary.BuildBatteryQuery();
            var queryReport = AulaProtocol.Primary.PadReport(query, maxOutput);
            stream.Write(queryReport);
            Logger.Info($"{StringTable.LogPrimaryPrefix()}{probeId}{StringTable.LogQuerySentField()}{sendWake}{StringTable.LogLengthField()}{queryReport.Length}{StringTable.LogBytesField()}{ToHex(queryReport)}{StringTable.LogEndpointField()}{path}");

            var identified = !sendWake;
            int? level = null;
            var stopwatch = Stopwatch.StartNew();
            var attempt = 0;

            while (stopwatch.ElapsedMilliseconds < 3000)
            {
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;
                var buffer = new byte[maxInput];

                try
                {
                    var read = stream.Read(buffer, 0, buffer.Length);

                    if (read <= 0)
                    {
                        continue;
                    }

                    ReadOnlySpan<byte> data = buffer.AsSpan(0, read);
                    var identityReason = string.Empty;

                    if (!identified && AulaProtocol.Primary.TryReadIdentity(data, out identityReason))
                    {
                        identified = true;
                        Logger.Info($"{StringTable.LogPrimaryPrefix()}{probeId}{StringTable.LogIdentityField()}{0x0C45.ToString(StringTable.HexIdFormat())}{StringTable.LogProductField()}{((ushort)0x800A).ToString(StringTable.HexIdFormat())}{StringTable.LogStepField()}{attempt}{StringTable.LogRawField()}{ToHex(data.ToArray())}{StringTable.LogEndpointField()}{path}");
                    }
                    else if (!identified && data.Length >= 3 && data[^1] != 0)
                    {
                        // Unidentified reports are logged only when they are at least 3 bytes long
                        // with a non-zero last byte.
                        Logger.Info($"{StringTable.LogPrimaryPrefix()}{probeId}{StringTable.LogUnidentifiedField()}{identityReason}{StringTable.LogRawField()}{ToHex(data.ToArray())}{StringTable.LogEndpointField()}{path}");
                    }

                    if (AulaProtocol.Primary.TryParseLevel(data, out var parsedLevel, out var reason))
                    {
                        level = parsedLevel;
                        Logger.Info($"{StringTable.LogPrimaryPrefix()}{probeId}{StringTable.LogBatteryLevelField()}{parsedLevel}{StringTable.LogAttemptField()}{attempt}{StringTable.LogRawField()}{ToHex(data.ToArray())}{StringTable.LogEndpointField()}{path}");
                    }
                    else
                    {
                        Logger.Debug($"{StringTable.LogPrimaryPrefix()}{probeId}{StringTable.LogUnparsedField()}{reason}{StringTable.LogStepField()}{attempt}{StringTable.LogEndpointField()}{path}");
                    }

                    // Both conditions must hold in the same or earlier reads before the level is
                    // returned.
                    if (identified && level.HasValue)
                    {
                        result = new BatteryResult(level.Value, false, false);

                        return true;
                    }
                }
                catch (TimeoutException)
                {
                }
            }

            Logger.Warn($"{StringTable.LogPrimaryPrefix()}{probeId}{StringTable.LogTimedOutField()}{identified}{StringTable.LogLevelField()}{level ?? -1}{StringTable.LogEndpointField()}{path}");
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warn($"{StringTable.LogPrimaryPrefix()}{probeId}{StringTable.LogErrorField()}{ex.Message}{StringTable.LogEndpointField()}{path}");
        }

        return false;
    }

    /// <summary>
    /// Probes one Secondary endpoint. It checks the expected layout, sends one query sized to the
    /// output length and reads for up to 3 s, returning the first report Secondary.TryParse
    /// accepts. Timeouts and rejected reports keep the loop going, while other errors are logged
    /// and give false.
    /// </summary>
    private static bool TryReadSecondary(HidDevice device, CancellationToken cancellationToken, out BatteryResult result)
    {
        result = default;
        var maxInput = device.GetMaxInputReportLength();
        var maxOutput = device.GetMaxOutputReportLength();
        var path = device.DevicePath ?? string.Empty;
        var probeId = Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 8);

        if (!AulaProtocol.Secondary.IsDevice(device.VendorID, device.ProductID) || !AulaProtocol.Secondary.HasExpectedLayout(maxInput, maxOutput))
        {
            Logger.Info($"{StringTable.LogSecondaryPrefix()}{probeId}{StringTable.LogSecondarySkippedField()}{device.VendorID.ToString(StringTable.HexIdFormat())}{StringTable.LogPidField()}{device.ProductID.ToString(StringTable.HexIdFormat())}{StringTable.LogInputField()}{maxInput}{StringTable.LogOutputField()}{maxOutput}{StringTable.LogEndpointField()}{path}");

            return false;
        }

        try
        {
            PauseGate.ThrowIfDisallowed();
            using var stream = device.Open();
            stream.ReadTimeout = 250;
            var query = AulaProtocol.Secondary.BuildQuery(maxOutput);
            stream.Write(query);
            Logger.Info($"{StringTable.LogSecondaryPrefix()}{probeId}{StringTable.LogSecondaryQueryField()}{query.Length}{StringTable.LogBytesField()}{ToHex(query)}{StringTable.LogEndpointField()}{path}");

            var stopwatch = Stopwatch.StartNew();
            var attempt = 0;

            while (stopwatch.ElapsedMilliseconds < 3000)
            {
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;
                var buffer = new byte[maxInput];

                try
                {
                    var read = stream.Read(buffer, 0, buffer.Length);

                    if (read <= 0)
                    {
                        continue;
                    }

                    ReadOnlySpan<byte> data = buffer.AsSpan(0, read);

                    if (AulaProtocol.Secondary.TryParse(data, out var level, out var isCharging, out var offset, out var reason))
                    {
                        result = new BatteryResult(level, isCharging, false);
                        Logger.Info($"{StringTable.LogSecondaryPrefix()}{probeId}{StringTable.LogBatteryLevelField()}{level}{StringTable.LogChargingField()}{isCharging}{StringTable.LogOffsetField()}{offset}{StringTable.LogRawField()}{ToHex(data.ToArray())}{StringTable.LogEndpointField()}{path}");

                        return true;
                    }

                    Logger.Info($"{StringTable.LogSecondaryPrefix()}{probeId}{StringTable.LogSecondaryUnparsedField()}{reason}{StringTable.LogStepField()}{attempt}{StringTable.LogRawField()}{ToHex(data.ToArray())}{StringTable.LogEndpointField()}{path}");
                }
                catch (TimeoutException)
                {
                }
            }

            Logger.Warn(StringTable.LogSecondaryPrefix() + probeId + StringTable.LogSecondaryTimedOutField() + path);
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warn($"{StringTable.LogSecondaryPrefix()}{probeId}{StringTable.LogErrorField()}{ex.Message}{StringTable.LogEndpointField()}{path}");
        }

        return false;
    }

    /// <summary>
    /// Probes one endpoint of the Variant, Generic or default layout. Variant needs 64 output and
    /// 10 input bytes, Generic 17 and 8, and the default 32 and 26. The matching builder makes the
    /// query, and the default one uses a long report when output is at least 33 bytes. Reads repeat
    /// about every 50 ms for 3 s, each checked by the matching parser. Example: a Generic endpoint
    /// with 17/8 lengths passes and its replies go to TryParseShortResponse.
    /// </summary>
    private static bool TryReadGeneric(HidDevice device, CancellationToken cancellationToken, out BatteryResult result)
    {
        result = default;
        var probeId = Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 8);
        var maxInput = device.GetMaxInputReportLength();
        var maxOutput = device.GetMaxOutputReportLength();
        var maxFeature = device.GetMaxFeatureReportLength();
        var path = device.DevicePath ?? string.Empty;
        var isGeneric = AulaProtocol.Generic.IsDevice(device.VendorID, device.ProductID);
        var isVariant = AulaProtocol.Variant.IsDevice(device.VendorID, device.ProductID);
        var requiredOutput = isVariant ? 64 : isGeneric ? 17 : 32;
        var requiredInput = isVariant ? 10 : isGeneric ? 8 : 26;
        var readTimeout = isVariant ? 250 : isGeneric ? 250 : 250;
        var responseWindow = isVariant ? 3000 : isGeneric ? 3000 : 3000;
        var pollDelay = isVariant ? 50 : isGeneric ? 50 : 50;
        var label = isVariant ? StringTable.VariantLabel() : isGeneric ? StringTable.GenericLabel() : StringTable.DefaultLabel();

        try
        {
            if (maxOutput < requiredOutput)
            {
                Logger.Info($"{StringTable.LogGenericPrefix()}{probeId}{StringTable.LogOutputTooShortField()}{label}{StringTable.LogPidField()}{device.ProductID.ToString(StringTable.HexIdFormat())}{StringTable.LogOutputField()}{maxOutput}{StringTable.LogInputField()}{maxInput}{StringTable.LogFeatureField()}{maxFeature}{StringTable.LogEndpointField()}{path}");

                return false;
            }

            if (maxInput < requiredInput)
            {
                Logger.Info($"{StringTable.LogGenericPrefix()}{probeId}{StringTable.LogInputTooShortField()}{label}{StringTable.LogPidField()}{device.ProductID.ToString(StringTable.HexIdFormat())}{StringTable.LogOutputField()}{maxOutput}{StringTable.LogInputField()}{maxInput}{StringTable.LogFeatureField()}{maxFeature}{StringTable.LogEndpointField()}{path}");

                return false;
            }

            PauseGate.ThrowIfDisallowed();
            using var stream = device.Open();
            stream.ReadTimeout = readTimeout;
            var useLongReport = maxOutput >= 33;
            var query = isVariant
                ? AulaProtocol.Variant.BuildQuery(maxOutput)
                : isGeneric
                    ? AulaProtocol.Generic.BuildQuery(maxOutput)
                    : AulaProtocol.BuildQuery(maxOutput, useLongReport);

            Logger.Info($"{StringTable.LogGenericPrefix()}{probeId}{StringTable.LogGenericQueryField()}{label}{StringTable.LogLongReportField()}{(isGeneric ? false : useLongReport)}{StringTable.LogModeField()}{(isGeneric ? (byte)8 : (byte)0).ToString(StringTable.ByteHexFormat())}{StringTable.LogLengthField()}{query.Length}{StringTable.LogBytesField()}{ToHex(query)}");
            stream.Write(query);
            Logger.Info($"{StringTable.LogGenericPrefix()}{probeId}{StringTable.LogQueryWrittenField()}{device.ProductID.ToString(StringTable.HexIdFormat())}{StringTable.LogEndpointField()}{path}");

            var bufferLength = Math.Max(maxInput, requiredInput);
            var stopwatch = Stopwatch.StartNew();
            var attempt = 0;

            while (stopwatch.ElapsedMilliseconds < responseWindow)
            {
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;
                var buffer = new byte[bufferLength];

                try
                {
                    var read = stream.Read(buffer, 0, buffer.Length);

                    if (read <= 0)
                    {
                        Logger.Info($"{StringTable.LogGenericPrefix()}{probeId}{StringTable.LogEmptyReadField()}{attempt}{StringTable.LogEndpointField()}{path}");
                    }
                    else
                    {
                        var data = buffer.Take(read).ToArray();
                        Logger.Info($"{StringTable.LogGenericPrefix()}{probeId}{StringTable.LogReadField()}{attempt}{StringTable.LogReadLengthField()}{read}{StringTable.LogBytesField()}{ToHex(data)}");

                        int offset;
                        string reason;
                        var parsed = isVariant
                            ? TryParseVariantResponse(data, out result, out offset, out reason)
                            : isGeneric
                                ? TryParseShortResponse(data, out result, out offset, out reason)
                                : TryParseGenericResponse(data, out result, out offset, out reason);

                        if (parsed)
                        {
                            Logger.Info($"{StringTable.LogGenericPrefix()}{probeId}{StringTable.LogParsedField()}{label}{StringTable.LogOffsetField()}{offset}{StringTable.LogLevelField()}{result.Percent}{StringTable.LogFlagField()}{result.IsCharging}{StringTable.LogEndpointField()}{path}");

                            return true;
                        }

                        Logger.Info($"{StringTable.LogGenericPrefix()}{probeId}{StringTable.LogRejectedField()}{attempt}{StringTable.LogReasonField()}{reason}{StringTable.LogEndpointField()}{path}");
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Info($"{StringTable.LogGenericPrefix()}{probeId}{StringTable.LogReadTimeoutField()}{attempt}{StringTable.LogTimeoutField()}{stream.ReadTimeout}{StringTable.LogEndpointField()}{path}");
                }

                // Sleeps only while time remains, so the last failed read adds no extra 50 ms past
                // the window.
                if (stopwatch.ElapsedMilliseconds < responseWindow)
                {
                    Thread.Sleep(pollDelay);
                }
            }

            Logger.Warn($"{StringTable.LogGenericPrefix()}{probeId}{StringTable.LogWindowElapsedField()}{label}{StringTable.LogWindowField()}{responseWindow}{StringTable.LogEndpointField()}{path}");

            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warn($"{StringTable.LogGenericPrefix()}{probeId}{StringTable.LogGenericErrorField()}{device.ProductID.ToString(StringTable.HexIdFormat())}{StringTable.LogOutputField()}{maxOutput}{StringTable.LogInputField()}{maxInput}{StringTable.LogFeatureField()}{maxFeature}{StringTable.LogEndpointField()}{path}{StringTable.LogMessageField()}{ex.Message}");

            return false;
        }
    }

    /// <summary>
    /// Re-enumerates HID devices and matches the path case-insensitively. Enumeration errors give
    /// null, which MonitorPath treats as a missing device.
    /// </summary>
    private static HidDevice? FindDeviceByPath(string path)
    {
        try
        {
            return DeviceList.Local.GetHidDevices().FirstOrDefault(device => string.Equals(device.DevicePath, path, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Looks for the protocol's ResponseHeader at offset 0 and then 1, and takes the level 25 bytes
    /// past the offset. Example: a 28-byte reply with the header at offset 1 gives the level from
    /// data[26]. A level above 100 rejects the reply at the first matching offset without trying
    /// the other. With no match, the reason holds up to 29 bytes in hex.
    /// </summary>
    private static bool TryParseGenericResponse(byte[] data, out BatteryResult result, out int offset, out string reason)
    {
        result = default;
        offset = -1;
        reason = string.Empty;

        foreach (var start in new[] { 0, 1 })
        {
            if (data.Length <= start + 25)
            {
                continue;
            }

            var matches = true;

            for (var index = 0; index < AulaProtocol.ResponseHeader.Length; index++)
            {
                if (data[start + index] != AulaProtocol.ResponseHeader[index])
                {
                    matches = false;
                    break;
                }
            }

            if (!matches)
            {
                continue;
            }

            int level = data[start + 25];

            if (level is < 0 or > 100)
            {
                reason = $"{StringTable.LogLevelOutOfRangePrefix()}{level}{StringTable.LogOffsetField()}{start}";

                return false;
            }

            result = new BatteryResult(level, false, false);
            offset = start;

            return true;
        }

        var preview = ToHex(data.Take(Math.Min(data.Length, 29)).ToArray());
        reason = StringTable.LogHeaderMismatchPrefix() + preview;

        return false;
    }

    /// <summary>
    /// Needs at least 8 bytes and a two-byte header at offset 0 or 1. Level is at offset+6 and the
    /// charging flag at offset+7, which must be 0 or 1. Example: header at 0, data[6]=0x4B and
    /// data[7]=0x01 give 75% and charging. Offset 1 needs at least 9 bytes.
    /// </summary>
    private static bool TryParseShortResponse(byte[] data, out BatteryResult result, out int offset, out string reason)
    {
        result = default;
        offset = -1;
        reason = string.Empty;

        if (data == null || data.Length < 8)
        {
            reason = $"{StringTable.LogTooShortPrefix()}{8}{StringTable.LogActualLengthField()}{(data != null ? data.Length : 0)}";

            return false;
        }

        foreach (var start in new[] { 0, 1 })
        {
            if (data.Length <= start + 7)
            {
                continue;
            }

            if (data[start] != AulaProtocol.Generic.ResponseHeader[0] || data[start + 1] != AulaProtocol.Generic.ResponseHeader[1])
            {
                continue;
            }

            int level = data[start + 6];

            if (level is < 0 or > 100)
            {
                reason = $"{StringTable.LogLevelOutOfRangePrefix()}{level}{StringTable.LogOffsetField()}{start}";

                return false;
            }

            var chargingFlag = data[start + 7];

            if (chargingFlag != 0 && chargingFlag != 1)
            {
                reason = $"{StringTable.LogInvalidChargingPrefix()}{chargingFlag.ToString(StringTable.ByteHexFormat())}{StringTable.LogOffsetField()}{start}";

                return false;
            }

            result = new BatteryResult(level, chargingFlag == 1, false);
            offset = start;

            return true;
        }

        var preview = ToHex(data.Take(Math.Min(data.Length, 8)).ToArray());
        reason = StringTable.LogShortHeaderMismatchPrefix() + preview;

        return false;
    }

    /// <summary>
    /// Converts Variant.TryParse output into a BatteryResult; the result stays default on failure.
    /// </summary>
    private static bool TryParseVariantResponse(byte[] data, out BatteryResult result, out int offset, out string reason)
    {
        result = default;
        var parsed = AulaProtocol.Variant.TryParse(data, out var level, out var isCharging, out offset, out reason);

        if (parsed)
        {
            result = new BatteryResult(level, isCharging, false);
        }

        return parsed;
    }

    /// <summary>
    /// Converts ReportParser's status into a BatteryReading; offset and reason pass through for
    /// logging.
    /// </summary>
    private static bool TryParseDongleReport(byte[] buffer, int length, out BatteryReading reading, out int offset, out string reason)
    {
        reading = default;

        if (!ReportParser.TryParseBatteryReport(buffer, length, AulaProtocol.Dongle.ReportHeader, out var status, out offset, out reason))
        {
            return false;
        }

        reading = new BatteryReading(status.Percent, status.IsCharging);

        return true;
    }

    /// <summary>
    /// Ranks endpoints within a keyboard group. Known protocol ids add 500 (Variant, Generic) or
    /// 600 (Primary, Secondary), plus bonuses for expected lengths, and confirmed Primary ids add
    /// 1000. Long reports, up to 32 points of feature length and a non-generic name add more;
    /// generic names in the product name or path subtract. Example: a Generic endpoint with 17-byte
    /// output, 8-byte input, no feature report and a non-generic name scores 500+200+180+30+12 =
    /// 922.
    /// </summary>
    private static int ScoreProtocolDevice(HidDevice device)
    {
        var score = 0;
        var maxInput = device.GetMaxInputReportLength();
        var maxOutput = device.GetMaxOutputReportLength();
        var maxFeature = device.GetMaxFeatureReportLength();
        var path = device.DevicePath ?? string.Empty;
        var productName = GetProductName(device);

        if (AulaProtocol.Variant.IsDevice(device.VendorID, device.ProductID))
        {
            score += 500;

            if (maxOutput >= 64)
            {
                score += 200;
            }

            if (maxInput >= 10)
            {
                score += 180;
            }
        }

        if (AulaProtocol.Generic.IsDevice(device.VendorID, device.ProductID))
        {
            score += 500;

            if (maxOutput >= 17)
            {
                score += 200;
            }

            if (maxInput >= 8)
            {
                score += 180;
            }
        }

        if (AulaProtocol.Primary.IsDevice(device.VendorID, device.ProductID))
        {
            score += 600;

            if (AulaProtocol.Primary.HasExpectedLayout(maxInput, maxOutput))
            {
                score += 400;
            }
        }

        if (AulaProtocol.Secondary.IsDevice(device.VendorID, device.ProductID))
        {
            score += 600;

            if (AulaProtocol.Secondary.HasExpectedLayout(maxInput, maxOutput))
            {
                score += 400;
            }
        }

        if (AulaProtocol.Primary.IsConfirmedDevice(device.VendorID, device.ProductID))
        {
            score += 1000;
        }

        if (maxOutput >= 32)
        {
            score += 200;
        }
        else if (maxOutput > 0)
        {
            score += 30;
        }

        if (maxInput >= 32)
        {
            score += 180;
        }
        else if (maxInput > 25)
        {
            score += 40;
        }

        if (maxFeature > 0)
        {
            score += Math.Min(maxFeature, 32);
        }

        if (!string.IsNullOrWhiteSpace(productName))
        {
            if (!IsGenericName(productName))
            {
                score += 12;
            }
            else
            {
                score -= 40;
            }
        }

        if (IsGenericName(path))
        {
            score -= 30;
        }

        return score;
    }

    /// <summary>
    /// Ranks receiver endpoints: +200 for input of at least 5 bytes, +100 for a receiver product
    /// id, +20 for 0xFA60, +12 or −40 for the name, +20 for a name hint and −30 for a generic path.
    /// Example: a 0xFA60 endpoint that is also a receiver id, with 5-byte input and a non-generic
    /// name containing a hint, scores 200+100+20+12+20 = 352.
    /// </summary>
    private static int ScoreDongleDevice(HidDevice device)
    {
        var score = 0;
        var path = device.DevicePath ?? string.Empty;
        var productName = GetProductName(device);

        if (device.GetMaxInputReportLength() >= 5)
        {
            score += 200;
        }

        if (AulaProtocol.Dongle.IsProductId(device.ProductID))
        {
            score += 100;
        }

        if (device.ProductID == 0xFA60)
        {
            score += 20;
        }

        if (!string.IsNullOrWhiteSpace(productName))
        {
            if (!IsGenericName(productName))
            {
                score += 12;
            }
            else
            {
                score -= 40;
            }

            if (productName.IndexOf(StringTable.DefaultProductName(), StringComparison.OrdinalIgnoreCase) >= 0
                || productName.IndexOf(StringTable.DongleNameHintA(), StringComparison.OrdinalIgnoreCase) >= 0
                || productName.IndexOf(StringTable.DongleNameHintB(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 20;
            }
        }

        if (IsGenericName(path))
        {
            score -= 30;
        }

        return score;
    }

    /// <summary>
    /// Example: a remembered path equal to the device's, ignoring case, gives 1000; a blank or
    /// different path gives 0.
    /// </summary>
    private static int PreferredPathBonus(HidDevice device, string preferredPath)
    {
        if (string.IsNullOrWhiteSpace(preferredPath) || !string.Equals(device.DevicePath, preferredPath, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        return 1000;
    }

    /// <summary>
    /// Name precedence: Extended, Alternate, Primary (confirmed ids included), Secondary, the first
    /// non-generic product name, Variant, Generic, any product name, then the unknown name.
    /// Example: a group with a Generic endpoint whose product name is not generic shows that
    /// product name, not the Generic label.
    /// </summary>
    private static string ResolveDisplayName(IEnumerable<HidDevice> devices)
    {
        if (devices.Any(device => ExtendedProtocol.IsDevice(device.VendorID, device.ProductID)))
        {
            return StringTable.ExtendedDeviceName();
        }

        if (devices.Any(device => AulaProtocol.Alternate.IsDevice(device.VendorID, device.ProductID)))
        {
            return StringTable.AlternateDeviceName();
        }

        var hasGeneric = false;
        var hasVariant = false;
        var hasPrimary = false;
        var hasSecondary = false;

        foreach (var device in devices)
        {
            hasGeneric |= AulaProtocol.Generic.IsDevice(device.VendorID, device.ProductID);
            hasVariant |= AulaProtocol.Variant.IsDevice(device.VendorID, device.ProductID);
            hasPrimary |= AulaProtocol.Primary.IsDevice(device.VendorID, device.ProductID) || AulaProtocol.Primary.IsConfirmedDevice(device.VendorID, device.ProductID);
            hasSecondary |= AulaProtocol.Secondary.IsDevice(device.VendorID, device.ProductID);
        }

        if (hasPrimary)
        {
            return StringTable.PrimaryDeviceName();
        }

        if (hasSecondary)
        {
            return StringTable.SecondaryDeviceName();
        }

        foreach (var device in devices)
        {
            var productName = GetProductName(device);

            if (!string.IsNullOrWhiteSpace(productName) && !IsGenericName(productName))
            {
                return productName;
            }
        }

        if (hasVariant)
        {
            return StringTable.VariantDeviceName();
        }

        if (hasGeneric)
        {
            return StringTable.GenericDeviceName();
        }

        foreach (var device in devices)
        {
            var productName = GetProductName(device);

            if (!string.IsNullOrWhiteSpace(productName))
            {
                return productName;
            }
        }

        return StringTable.UnknownDeviceName();
    }

    /// <summary>
    /// Extended and Alternate win if any endpoint matches, and Confirmed if any endpoint has a
    /// confirmed id. Otherwise the first endpoint in the group's score order that matches Primary,
    /// Secondary, Variant or Generic decides. No match gives Unknown, which enables the Mk87 id
    /// path.
    /// </summary>
    private static DeviceProtocol4 DetectProtocol(IEnumerable<HidDevice> devices)
    {
        if (devices.Any(device => ExtendedProtocol.IsDevice(device.VendorID, device.ProductID)))
        {
            return DeviceProtocol4.Extended;
        }

        if (devices.Any(device => AulaProtocol.Alternate.IsDevice(device.VendorID, device.ProductID)))
        {
            return DeviceProtocol4.Alternate;
        }

        foreach (var device in devices)
        {
            if (AulaProtocol.Primary.IsConfirmedDevice(device.VendorID, device.ProductID))
            {
                return DeviceProtocol4.Confirmed;
            }
        }

        foreach (var device in devices)
        {
            if (AulaProtocol.Primary.IsDevice(device.VendorID, device.ProductID))
            {
                return DeviceProtocol4.Primary;
            }

            if (AulaProtocol.Secondary.IsDevice(device.VendorID, device.ProductID))
            {
                return DeviceProtocol4.Secondary;
            }

            if (AulaProtocol.Variant.IsDevice(device.VendorID, device.ProductID))
            {
                return DeviceProtocol4.Variant;
            }

            if (AulaProtocol.Generic.IsDevice(device.VendorID, device.ProductID))
            {
                return DeviceProtocol4.Generic;
            }
        }

        return DeviceProtocol4.Unknown;
    }

    /// <summary>
    /// Reading the product name can throw; failures and nulls become empty, which every caller
    /// treats as no name.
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
    /// A name is generic when it contains either marker, ignoring case. Blank is never generic, so
    /// blank names get neither the bonus nor the penalty in the scorers.
    /// </summary>
    private static bool IsGenericName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        return name.IndexOf(StringTable.GenericNameMarkerA(), StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf(StringTable.GenericNameMarkerB(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Example: bytes 0x0A, 0x1B become "0A 1B", since BitConverter's dashes are replaced by
    /// spaces.
    /// </summary>
    private static string ToHex(IEnumerable<byte> bytes)
    {
        return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
    }

    /// <summary>
    /// RefreshMonitors uses this: a key without a session is a receiver attached since the last
    /// sync.
    /// </summary>
    private bool IsUnknownKey(string physicalKey)
    {
        return !sessions.ContainsKey(physicalKey);
    }

    /// <summary>Background-monitor state for one Aula receiver port.</summary>
    private sealed class DeviceSession
    {
        /// <summary>
        /// Guards the monitor and retry sources, counters, paths, lock and stale bookkeeping.
        /// StopProbe, TryStopProbe, ReleaseMonitor and CancelMonitoring detach their source under
        /// this lock and dispose it after leaving.
        /// </summary>
        private readonly object gate = new object();
        private readonly string physicalKey;
        private readonly string deviceId;
        private readonly string legacyDeviceId;
        private CancellationTokenSource? monitorSource;
        private CancellationTokenSource? probeSource;
        /// <summary>
        /// Set once by TryClaim, so the legacy entry is removed only once.
        /// </summary>
        private int legacyClaimed;
        /// <summary>
        /// Bumped by each TryStartMonitoring. Readers carry the value they started under, and an
        /// outdated value is rejected.
        /// </summary>
        private int monitorGeneration;
        /// <summary>
        /// Bumped on each retry start and by StopProbe, so a pending retry can tell it was
        /// superseded.
        /// </summary>
        private int probeGeneration;
        /// <summary>
        /// Number of readers acquired under the current generation.
        /// </summary>
        private int activeMonitors;
        /// <summary>
        /// Retry step: 0 after a reset, 1 for the first retry.
        /// </summary>
        private int probeStep;
        private string[] candidatePaths = Array.Empty<string>();
        /// <summary>
        /// Path of the reader that parsed the first report; null or blank means unlocked.
        /// </summary>
        private string? lockedPath;
        private DateTimeOffset? lastNormalReport;
        /// <summary>
        /// Set when a stale update was published, cleared by the next normal report.
        /// </summary>
        private bool staleReported;
        private string displayName = StringTable.DongleDisplayName();
        private ushort lastSeenProductId;
        private bool isVerified;
        private bool uiReported;

        public DeviceSession(string physicalKey, string deviceId, string legacyDeviceId)
        {
            this.physicalKey = physicalKey;
            this.deviceId = deviceId;
            this.legacyDeviceId = legacyDeviceId;
        }

        public string PhysicalKey => physicalKey;

        public string DeviceId => deviceId;

        public string LegacyDeviceId => legacyDeviceId;

        public string DisplayName
        {
            get => displayName;
            set => displayName = value;
        }

        public ushort LastSeenProductId
        {
            get => lastSeenProductId;
            set => lastSeenProductId = value;
        }

        public bool IsVerified
        {
            get => isVerified;
            set => isVerified = value;
        }

        public bool UiReported
        {
            get => uiReported;
            set => uiReported = value;
        }

        /// <summary>
        /// Stays 0 until a polling round sets it; ReportReading and CheckStaleBattery notify only
        /// positive ids.
        /// </summary>
        public int LatestRoundId { get; set; }

        public DateTimeOffset? LastNormalBatteryReportUtc
        {
            get
            {
                lock (gate)
                {
                    return lastNormalReport;
                }
            }
        }

        public bool TryClaim()
        {
            return Interlocked.Exchange(ref legacyClaimed, 1) == 0;
        }

        public void MarkNormalReport(DateTimeOffset reportedAt)
        {
            lock (gate)
            {
                lastNormalReport = reportedAt;
                staleReported = false;
            }
        }

        /// <summary>
        /// Fires only for a verified, published session that has had at least one normal report.
        /// Example: with staleAfter 20 s and the last report 25 s ago, not yet flagged, age is 25
        /// s, the flag is set and it returns true; the same call a moment later returns false.
        /// </summary>
        public bool TryGetNormalReportDue(TimeSpan staleAfter, DateTimeOffset nowUtc, out TimeSpan age)
        {
            lock (gate)
            {
                age = TimeSpan.Zero;

                if (!IsVerified || !UiReported || !lastNormalReport.HasValue)
                {
                    return false;
                }

                age = nowUtc - lastNormalReport.Value;

                if (age < staleAfter || staleReported)
                {
                    return false;
                }

                staleReported = true;

                return true;
            }
        }

        public string[] CandidatePaths
        {
            get
            {
                lock (gate)
                {
                    return candidatePaths.ToArray();
                }
            }
        }

        /// <summary>
        /// Without a lock it returns a copy of all candidates. With a lock it returns the matching
        /// candidate, or the locked path alone if the candidates no longer contain it. Example:
        /// candidates [A, B] locked to B give [B], and candidates [A] locked to B also give [B].
        /// </summary>
        public string[] GetCandidatePaths()
        {
            lock (gate)
            {
                if (string.IsNullOrWhiteSpace(lockedPath))
                {
                    return candidatePaths.ToArray();
                }

                return candidatePaths.Where(IsLockedPath).DefaultIfEmpty(lockedPath).ToArray();

                bool IsLockedPath(string n)
                {
                    return string.Equals(n, lockedPath, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        public string? LockedPath
        {
            get
            {
                lock (gate)
                {
                    return lockedPath;
                }
            }
        }

        public bool HasLockedPath
        {
            get
            {
                lock (gate)
                {
                    return !string.IsNullOrWhiteSpace(lockedPath);
                }
            }
        }

        public bool IsMonitoring
        {
            get
            {
                lock (gate)
                {
                    return monitorSource is not null && !monitorSource.IsCancellationRequested;
                }
            }
        }

        /// <summary>
        /// Replaces the candidates and reports whether content or order differ, comparing
        /// case-insensitively; null counts as empty.
        /// </summary>
        public bool SetCandidatePaths(string[] paths)
        {
            paths ??= Array.Empty<string>();

            lock (gate)
            {
                var changed = !SequenceEqual(candidatePaths, paths);
                candidatePaths = paths;

                return changed;
            }
        }

        /// <summary>
        /// While a live monitor exists it returns false with that monitor's token and generation.
        /// Otherwise it disposes the old source, creates a new one, bumps the generation and zeroes
        /// the reader count; readers of earlier generations are then turned away by the generation
        /// check.
        /// </summary>
        public bool TryStartMonitoring(out CancellationToken cancellationToken, out int generation)
        {
            lock (gate)
            {
                if (monitorSource is not null && !monitorSource.IsCancellationRequested)
                {
                    cancellationToken = monitorSource.Token;
                    generation = monitorGeneration;

                    return false;
                }

                monitorSource?.Dispose();
                monitorSource = new CancellationTokenSource();
                monitorGeneration++;
                activeMonitors = 0;
                cancellationToken = monitorSource.Token;
                generation = monitorGeneration;

                return true;
            }
        }

        /// <summary>
        /// Fails while a live retry exists. Otherwise it starts a new source and bumps generation
        /// and step; step 1 maps to initialDelay, 2 to nextDelay and anything higher to
        /// repeatDelay.
        /// </summary>
        public bool TryStartProbe(TimeSpan initialDelay, TimeSpan nextDelay, TimeSpan repeatDelay, out CancellationToken cancellationToken, out int generation, out TimeSpan delay, out int step)
        {
            lock (gate)
            {
                cancellationToken = CancellationToken.None;
                generation = 0;
                delay = TimeSpan.Zero;
                step = 0;

                if (probeSource is not null && !probeSource.IsCancellationRequested)
                {
                    return false;
                }

                probeSource?.Dispose();
                probeSource = new CancellationTokenSource();
                probeGeneration++;
                probeStep++;
                cancellationToken = probeSource.Token;
                generation = probeGeneration;
                step = probeStep;

                delay = step switch
                {
                    1 => initialDelay,
                    2 => nextDelay,
                    _ => repeatDelay
                };

                return true;
            }
        }

        /// <summary>
        /// The retry task calls this after its delay. It succeeds only when its generation is
        /// current and the source live, then detaches and disposes the source without cancelling it
        /// and without touching the step, so the next failure continues the backoff.
        /// </summary>
        public bool TryStopProbe(int generation)
        {
            CancellationTokenSource? probeToDispose = null;

            lock (gate)
            {
                if (probeGeneration != generation || probeSource is null || probeSource.IsCancellationRequested)
                {
                    return false;
                }

                probeToDispose = probeSource;
                probeSource = null;
            }

            if (probeToDispose is not null)
            {
                try
                {
                    probeToDispose.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    // ignore
                }
            }

            return true;
        }

        /// <summary>
        /// Counts a reader only under the live, current generation.
        /// </summary>
        public bool TryAcquireMonitor(int generation)
        {
            lock (gate)
            {
                if (monitorSource is null || monitorSource.IsCancellationRequested || monitorGeneration != generation)
                {
                    return false;
                }

                activeMonitors++;

                return true;
            }
        }

        /// <summary>
        /// Decrements the reader count for the current generation. When the count reaches 0 with a
        /// live source, it cancels and detaches the source and returns true. Example: three readers
        /// start and two exit after the third locks its path, taking the count from 3 to 1 with
        /// false each time; the locked reader's later exit reaches 0 and returns true.
        /// </summary>
        public bool ReleaseMonitor(int generation)
        {
            CancellationTokenSource? monitorToCancel = null;
            var wasCancelled = false;

            lock (gate)
            {
                if (monitorGeneration != generation)
                {
                    return false;
                }

                if (activeMonitors > 0)
                {
                    activeMonitors--;
                }

                if (activeMonitors == 0 && monitorSource is not null && !monitorSource.IsCancellationRequested)
                {
                    try
                    {
                        monitorSource.Cancel();
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                        // ignore
                    }

                    monitorToCancel = monitorSource;
                    monitorSource = null;
                    wasCancelled = true;
                }
            }

            if (monitorToCancel is not null)
            {
                try
                {
                    monitorToCancel.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    // ignore
                }
            }

            return wasCancelled;
        }

        /// <summary>
        /// Cancels and detaches a pending retry and bumps the generation, so that retry's
        /// TryStopProbe fails. The reset flag zeroes the step even when no retry is pending.
        /// Returns whether a retry was cancelled.
        /// </summary>
        public bool StopProbe(bool resetProbeSequence)
        {
            CancellationTokenSource? probeToCancel = null;

            lock (gate)
            {
                if (resetProbeSequence)
                {
                    probeStep = 0;
                }

                if (probeSource is null)
                {
                    return false;
                }

                try
                {
                    probeSource.Cancel();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    // ignore
                }

                probeToCancel = probeSource;
                probeSource = null;
                probeGeneration++;
            }

            if (probeToCancel is not null)
            {
                try
                {
                    probeToCancel.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    // ignore
                }
            }

            return true;
        }

        /// <summary>
        /// Cancels and detaches the monitor source and zeroes the reader count without bumping the
        /// generation. Readers that exit afterwards find no live source, so ReleaseMonitor returns
        /// false and no retry is scheduled.
        /// </summary>
        public void CancelMonitoring()
        {
            CancellationTokenSource? monitorToCancel = null;

            lock (gate)
            {
                if (monitorSource is null)
                {
                    return;
                }

                try
                {
                    monitorSource.Cancel();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    // ignore
                }

                monitorToCancel = monitorSource;
                monitorSource = null;
                activeMonitors = 0;
            }

            if (monitorToCancel is not null)
            {
                try
                {
                    monitorToCancel.Dispose();
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Takes the lock for a non-blank path only when none is held; the check and set are
        /// atomic, so the first caller wins.
        /// </summary>
        public bool TryLockPath(string candidatePath)
        {
            if (string.IsNullOrWhiteSpace(candidatePath))
            {
                return false;
            }

            lock (gate)
            {
                if (!string.IsNullOrWhiteSpace(lockedPath))
                {
                    return false;
                }

                lockedPath = candidatePath;

                return true;
            }
        }

        public bool IsLockedTo(string candidatePath)
        {
            lock (gate)
            {
                return !string.IsNullOrWhiteSpace(lockedPath)
                    && string.Equals(lockedPath, candidatePath, StringComparison.OrdinalIgnoreCase);
            }
        }

        public void ClearLockedPath()
        {
            lock (gate)
            {
                lockedPath = null;
            }
        }

        /// <summary>
        /// Case-insensitive, order-sensitive equality; reference-equal arrays return true at once.
        /// </summary>
        private static bool SequenceEqual(string[] left, string[] right)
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
