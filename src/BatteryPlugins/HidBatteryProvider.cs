/*
 * Reads battery levels from USB HID keyboards and their receivers and publishes them through an
 * IBatteryProviderContext. StartScanAsync and ReportValueAsync first refresh the confirmed
 * physical-key map and a battery monitor that is created once and handles the devices
 * IsMonitorDevice accepts. They then run RefreshAll or RefreshRound on the thread pool for the
 * remaining devices. Both passes group HID interfaces by a state key and keep one ProbeState per
 * group in keyboardStateMap across calls. They either read with the protocol remembered in that
 * state or run the detection chain in TryDetectProtocolOnDevice. Variant receivers are resolved
 * through observedModeCache, and groups that disappear are dropped and removed from the context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Codecs;
using BatteryProtocol;
using Core;
using DeviceProfiles;
using DeviceProtocol2;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;
using Strings = Localization.StringTable;
using DeviceProtocol4 = DeviceProtocol2.DeviceProtocol4;
using DeviceRegistration = BatteryProtocol.DeviceRegistration;
using DeviceScanner = UsbCapture.DeviceScanner;

namespace BatteryPlugins
{
    /// <summary>
    /// Instances carry state across calls: probe states and observed variants live in concurrent
    /// dictionaries, and the last context and key map are kept in fields that the device filters
    /// read. Dispose releases the battery monitor; HID streams are opened and disposed inside each
    /// read method.
    /// </summary>
    public sealed class HidBatteryProvider : IBatteryProvider, IDisposable
    {
        public string Name => Strings.GetString10506();

        private const int SetModeDelayMs = 600;
        /// <summary>
        /// Length of the polling windows in ProbeDeviceVariant and in the Direct, level-reply,
        /// output and dual reads. The elapsed check runs before each 150 ms read, so a window can
        /// end up to one read timeout late: a read that starts at 590 ms may return near 740 ms.
        /// </summary>
        private const int ReadResponseDelayMs = 600;
        private const int ProbeReadWindowMs = 600;
        /// <summary>
        /// Longer window, used by TryReadPairResponse after its two feature writes.
        /// </summary>
        private const int Set3WiredResponseWindowMs = 2_500;

        private const int Window2RetryCount = 2;
        private const int Set15Key2RetryCount = 80;
        /// <summary>
        /// Attempt count shared by the pair-response retries in TryReadHandshake and the sync loop
        /// in TryReadSync.
        /// </summary>
        private const int Set15Key2RetryTotalAttempts = 3;
        /// <summary>
        /// Pause between those attempts; it is not applied after the last attempt.
        /// </summary>
        private const int Set15Key2RetryDelayMs = 80;

        private const int Product41KFeaturePid = 0x3837;
        private const int Product41KFeaturePid2 = 0x3837;
        /// <summary>
        /// DualProductId and DualProductIdAlt select the dual-report read in IsDualDevice.
        /// DualProductId also marks a registration as confirmed in RegisterCandidate before any
        /// protocol is known.
        /// </summary>
        private const int DualProductId = 0x3033;
        private const int DualProductIdAlt = 0x3003;
        /// <summary>
        /// Together with the vendor-wide check in SupportsSyncFallback, this vendor/product pair
        /// enables the sync fallback after the pair-response attempts fail.
        /// </summary>
        private const int HandshakeVendorId = 0xA8A5;
        private const int HandshakeProductId = 0x2255;
        /// <summary>
        /// Identifies the interface that makes RefreshAll create a new state only after detection
        /// succeeds. It also routes detection straight to the level-reply read in
        /// TryDetectProtocolOnDevice.
        /// </summary>
        private const int FeatureVendorId = 0x3554;
        private const int FeatureProductId = 0xFA09;
        /// <summary>
        /// Sleep before the single retry that TryReadBattery and TryDetectProtocol give their first
        /// candidate.
        /// </summary>
        private const int RetrySettleDelayMs = 120;
        /// <summary>
        /// A failed first attempt must take at least this long to earn that retry; faster failures
        /// move straight on to the next interface.
        /// </summary>
        private const int SlowReadThresholdMs = 500;

        /// <summary>
        /// Per-group probe state keyed by state key (a receiver name or a prefixed physical key),
        /// compared case-insensitively. Entries survive between refreshes, so the remembered
        /// protocol, path and last battery are reused. CleanupDisconnectedKeyboards removes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, ProbeState> keyboardStateMap =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last seen variant per physical key. It is written from receiver names, active probes and
        /// the single-receiver pairing in CollectDeviceGroups, read by TryApplyObservedVariant, and
        /// pruned when its physical key is no longer present.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceVariant> observedModeCache =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced on every scan before the monitor refreshes, because GetMonitorDevices groups
        /// through ResolvePhysicalKey, which reads this field. The empty default keeps lookups
        /// valid before the first scan.
        /// </summary>
        private IReadOnlyDictionary<string, Guid> _confirmedPhysicalKeys = new Dictionary<string, Guid>();
        /// <summary>
        /// Last context passed to a scan. While it is null, CollectDeviceGroups and
        /// IsUntrackedGroup skip the tracked-device filter. CleanupDisconnectedKeyboards uses it to
        /// remove devices.
        /// </summary>
        private IBatteryProviderContext? _context;
        /// <summary>
        /// Built on the first scan with GetMonitorDevices as its device source and reused by later
        /// scans.
        /// </summary>
        private MchoseBatteryMonitor? _batteryMonitor;

        /// <summary>
        /// Decides whether a HID device belongs to the battery monitor rather than to this
        /// provider's own grouping. CollectDeviceGroups filters on the negation, so a device goes
        /// down one path or the other. Profiles that require a name force a product-name read from
        /// the device.
        /// </summary>
        private static bool IsMonitorDevice(HidDevice device)
        {
            var profiles = KnownDevices.FindDevices(device.VendorID, device.ProductID, null);
            if (profiles.Count == 0)
            {
                return false;
            }

            // Primary and tertiary profiles go to the monitor without reading the name.
            if (KnownDevices.IsPrimaryDevice(device.VendorID, device.ProductID) || KnownDevices.IsTertiaryDevice(device.VendorID, device.ProductID))
            {
                return true;
            }

            // Non-secondary devices whose profiles all work without a name are accepted as well.
            // For example, a device with two profiles, neither requiring a name, returns true
            // here.
            if (!KnownDevices.IsSecondaryDevice(device.VendorID, device.ProductID)
                && profiles.All(profile => !profile.RequiresNameForProbe))
            {
                return true;
            }

            // Reading the product name touches the device, so the pause gate is checked first.
            // PauseBlockedException is excluded from the catch below and propagates to the caller.
            PauseGate.ThrowIfDisallowed();
            try
            {
                return MchoseBatteryMonitor.HasKnownModel(device.VendorID, device.ProductID, device.GetProductName());
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // When the name cannot be read, secondary devices stay with the monitor and
                // name-dependent non-secondary ones do not.
                return KnownDevices.IsSecondaryDevice(device.VendorID, device.ProductID);
            }
        }

        /// <summary>
        /// Device source handed to the battery monitor and called when it refreshes. It keeps USB
        /// monitor devices and groups them by physical key. It drops groups already tracked
        /// elsewhere or containing the excluded receiver, then wraps each remaining interface with
        /// its group key.
        /// </summary>
        private IReadOnlyList<DeviceBase> GetMonitorDevices()
        {
            PauseGate.ThrowIfDisallowed();
            return DeviceList.Local.GetHidDevices()
                .Where(device => IsMonitorDevice(device))
                .Where(device => !IsExcludedInterface(device))
                .Where(device => DeviceScanner.IsUsbDevice(device))
                .GroupBy(device => ResolvePhysicalKey(device), StringComparer.OrdinalIgnoreCase)
                .Where(group => IsUntrackedGroup(group))
                .Where(group => !HasExcludedReceiver(group.ToList()))
                .SelectMany(group => group.Select<HidDevice, DeviceBase>(device => new HidDeviceHandle(device, group.Key)))
                .ToArray();
        }

        /// <summary>
        /// Does nothing when no scan has created the monitor yet.
        /// </summary>
        public void Dispose()
        {
            _batteryMonitor?.Dispose();
        }

        /// <summary>
        /// Offline devices are reported with level -1 whatever the read produced. For instance,
        /// TryReadPairResponse returns 0 with isOffline set, and that becomes -1 here.
        /// </summary>
        private static int ToReportedLevel(int battery, bool isOffline)
        {
            return isOffline ? -1 : battery;
        }

        /// <summary>
        /// Stores only live readings in 0..100, so cached values echoed back by TryParseDualReport
        /// and the -1 sentinel never overwrite the remembered level.
        /// </summary>
        private static void RememberBattery(ProbeState state, int battery, bool isOffline, bool isCached)
        {
            if (!isOffline && !isCached && battery >= 0 && battery <= 100)
            {
                state.LastKnownBattery = battery;
            }
        }

        /// <summary>
        /// Used when a read fails: it logs whether a remembered level exists, then publishes a
        /// flagged update that carries only name and id and passes no level of its own.
        /// </summary>
        private static void PublishLastKnownBattery(IBatteryProviderContext context, ProbeState state)
        {
            if (state.LastKnownBattery is >= 0 and <= 100)
            {
                Logger.Info($"{Strings.GetString10507()}{state.LastKnownBattery.Value}{Strings.GetString10508()}{state.DeviceId}");
            }
            else
            {
                Logger.Info(Strings.GetString10511() + state.DeviceId);
            }

            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.Mchose, Strings.GetString1715());
        }

        /// <summary>
        /// Builds a fresh state with protocol Unknown, so the first refresh runs detection. Callers
        /// pass the state key as the initial device id, which variant or registry resolution may
        /// later replace.
        /// </summary>
        private static ProbeState CreateState(string stateKey, string physicalKey, string deviceId, HidDevice device, string displayName)
        {
            return new ProbeState
            {
                StateKey = stateKey,
                PhysicalKey = physicalKey,
                DeviceId = deviceId,
                VendorId = device.VendorID,
                ProductId = device.ProductID,
                DisplayName = displayName,
                PreferredDevicePath = device.DevicePath ?? string.Empty,
                Protocol = ProbeProtocol.Unknown,
                ConsecutiveFailures = 0
            };
        }

        /// <summary>
        /// Full discovery pass: after the monitor refresh, RefreshAll may create states for groups
        /// it has not seen. The blocking HID reads, timeouts and sleeps run on the thread pool via
        /// Task.Run.
        /// </summary>
        public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        {
            _context = context;
            PauseGate.ThrowIfDisallowed();

            // The scanned map goes both into the field read by the monitor's device source and
            // into the local passed to the refresh below. Both are set before the monitor refresh.
            var confirmedPhysicalKeys = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            _confirmedPhysicalKeys = confirmedPhysicalKeys;
            // The monitor is built once; later scans reuse it, and it picks up the updated key
            // field.
            _batteryMonitor ??= new MchoseBatteryMonitor(GetMonitorDevices, null);

            await _batteryMonitor.RefreshAsync(context, null, cancellationToken).ConfigureAwait(false);
            Logger.Info(Strings.GetString12945());
            await Task.Run(() => RefreshAll(context, confirmedPhysicalKeys, cancellationToken), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Periodic pass with the same preparation as StartScanAsync. RefreshRound then revisits
        /// only states already in keyboardStateMap and reports completion per device through
        /// NotifyBatteryLevel.
        /// </summary>
        public async Task ReportValueAsync(IBatteryProviderContext context, int refreshRound, CancellationToken cancellationToken)
        {
            _context = context;
            PauseGate.ThrowIfDisallowed();

            var confirmedPhysicalKeys = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            _confirmedPhysicalKeys = confirmedPhysicalKeys;
            _batteryMonitor ??= new MchoseBatteryMonitor(GetMonitorDevices, null);

            await _batteryMonitor.RefreshAsync(context, refreshRound, cancellationToken).ConfigureAwait(false);
            Logger.Info($"{Strings.GetString12943()}{refreshRound}{Strings.GetString12944()}");
            await Task.Run(() => RefreshRound(context, confirmedPhysicalKeys, refreshRound, cancellationToken), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Walks every current group, creating or reusing its ProbeState, and takes one branch per
        /// group. Plain devices use the R9 read, and variant receivers first need a known variant.
        /// All other groups read with the remembered protocol and fall back to detection.
        /// Cancellation is logged and swallowed, and other exceptions are logged;
        /// PauseBlockedException is excluded from both filters and escapes to the caller.
        /// </summary>
        private void RefreshAll(IBatteryProviderContext context, Dictionary<string, Guid> confirmedPhysicalKeys, CancellationToken cancellationToken)
        {
            try
            {
                var groups = CollectDeviceGroups(confirmedPhysicalKeys, cancellationToken);
                // State keys seen in this pass. States whose key is missing are removed after the
                // loop, so a group that yields no state still counts as present.
                var presentKeys = new HashSet<string>(groups.Keys, StringComparer.OrdinalIgnoreCase);

                foreach (var group in groups)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    var stateKey = group.Key;
                    var devices = group.Value;
                    if (devices.Count == 0)
                    {
                        continue;
                    }

                    var firstDevice = devices[0];
                    // The physical key comes from the first, highest-ranked interface. The state
                    // key may instead be a receiver name shared by several physical devices.
                    var physicalKey = DeviceScanner.ResolveDeviceKey(firstDevice, confirmedPhysicalKeys);
                    var displayName = ResolveDisplayName(firstDevice, stateKey);
                    // True when any interface passes IsK99V1. It drives the Bluetooth candidate
                    // registration and the fixed display name below.
                    var hasK99 = HasK99Device(devices);

                    // A new group containing the feature interface enters the map only after
                    // detection succeeds. Groups that do not answer leave no state and are probed
                    // from scratch each pass. Other new groups get a state immediately.
                    if (!keyboardStateMap.TryGetValue(stateKey, out var state))
                    {
                        if (HasFeatureDevice(devices))
                        {
                            var candidate = CreateState(stateKey, physicalKey, stateKey, firstDevice, displayName);
                            if (TryDetectProtocol(devices, candidate, cancellationToken, out var newProtocol, out var newBattery, out var newOffline, out var newCharging, out var newCached))
                            {
                                // GetOrAdd returns an existing entry if one is present. The fields
                                // set next apply to whichever entry it returns, which may not be
                                // the candidate that detection filled.
                                state = keyboardStateMap.GetOrAdd(stateKey, _ => candidate);
                                state.DisplayName = displayName;
                                state.VendorId = firstDevice.VendorID;
                                state.ProductId = firstDevice.ProductID;
                                state.Protocol = newProtocol;
                                state.ConsecutiveFailures = 0;
                                RememberBattery(state, newBattery, newOffline, newCached);
                                context.UpsertDevice(state.DisplayName, state.DeviceId, ToReportedLevel(newBattery, newOffline), Strings.GetString1715(), DeviceSource.Mchose, false, newOffline, false, newCharging, newCached, null);
                                continue;
                            }

                            Logger.Info(Strings.GetString12926() + stateKey);
                            continue;
                        }

                        state = keyboardStateMap.GetOrAdd(stateKey, _ => CreateState(stateKey, physicalKey, stateKey, firstDevice, displayName));
                    }

                    // Ids are refreshed from the first interface on every pass. TryReadBattery and
                    // TryDetectProtocol may then overwrite them with the interface that actually
                    // answered.
                    state.VendorId = firstDevice.VendorID;
                    state.ProductId = firstDevice.ProductID;
                    // Groups with an IsK99V1 interface publish a Bluetooth candidate every pass.
                    // Its device id is withheld until a battery level has been remembered.
                    if (hasK99)
                    {
                        RegisterBluetoothCandidate(context, state);
                    }

                    // Plain devices bypass the protocol machinery: they register a fixed candidate
                    // and take the R9 read, and the loop moves on whatever the outcome.
                    if (DeviceProtocol4.IsPlainDevice(state.VendorId, state.ProductId))
                    {
                        RegisterPlainCandidate(context, state);
                        RefreshPlainDevice(context, state, devices, cancellationToken);
                        continue;
                    }

                    // A variant receiver whose variant is not yet known reverts to the registry's
                    // device id and skips reading. Once the variant is known,
                    // TryApplyObservedVariant sets protocol Vendor, so the read below goes through
                    // TryReadVendor.
                    if (HasVariantDevice(devices))
                    {
                        PublishVariantCandidate(context, state, firstDevice);
                        if (!TryApplyObservedVariant(context, state, firstDevice))
                        {
                            ResetToRegisteredDevice(context, state);
                            continue;
                        }
                    }
                    else
                    {
                        // For other groups the name is recomputed each pass. An IsK99V1 group
                        // takes the fixed name once a level has been remembered.
                        state.DisplayName = hasK99 && state.LastKnownBattery.HasValue
                            ? Strings.GetString4899()
                            : displayName;
                    }

                    // Generic candidates are registered only for groups that are neither IsK99V1
                    // nor variant; those two kinds register their own candidates above.
                    if (!hasK99 && !HasVariantDevice(devices))
                    {
                        RegisterCandidate(context, state);
                    }

                    // Fast path: read with the remembered protocol. A success resets the failure
                    // count. Three failures in a row clear the protocol: failures in passes 1, 2
                    // and 3 log a warning on pass 3 and set Unknown.
                    if (state.Protocol != ProbeProtocol.Unknown)
                    {
                        if (TryReadBattery(devices, state, cancellationToken, out var battery, out var isOffline, out var isCharging, out var isCached))
                        {
                            state.ConsecutiveFailures = 0;
                            // Registration is confirmed only from a live reading, not from an
                            // offline or cached one. It is also skipped for groups whose
                            // registration the Bluetooth or variant paths handle.
                            if (!isOffline && !isCached && !hasK99 && !HasVariantDevice(devices))
                            {
                                ConfirmRegistration(context, state);
                            }

                            RememberBattery(state, battery, isOffline, isCached);
                            context.UpsertDevice(state.DisplayName, state.DeviceId, ToReportedLevel(battery, isOffline), Strings.GetString1715(), DeviceSource.Mchose, false, isOffline, false, isCharging, isCached, null);
                            continue;
                        }

                        state.ConsecutiveFailures++;
                        if (state.ConsecutiveFailures >= 3)
                        {
                            Logger.Warn($"{Strings.GetString12927()}{state.VendorId.ToString(Strings.GetString824())}{Strings.GetString9615()}{state.ProductId.ToString(Strings.GetString824())}{Strings.GetString12928()}{state.DeviceId}");
                            state.Protocol = ProbeProtocol.Unknown;
                            state.ConsecutiveFailures = 0;
                        }
                    }

                    // Detection also runs after a failed read, so a device that stopped answering
                    // on its remembered protocol is re-probed in the same pass. After a successful
                    // read, the continue above skips this.
                    if (TryDetectProtocol(devices, state, cancellationToken, out var protocol, out var level, out var offline, out var charging, out var cached))
                    {
                        state.Protocol = protocol;
                        state.ConsecutiveFailures = 0;
                        // A successful detection on an IsK99V1 group fixes the display name and
                        // confirms the Bluetooth route registration.
                        if (hasK99)
                        {
                            state.DisplayName = Strings.GetString4899();
                            ConfirmBluetoothRegistration(context, state);
                        }

                        if (!offline && !cached && !hasK99 && !HasVariantDevice(devices))
                        {
                            ConfirmRegistration(context, state);
                        }

                        RememberBattery(state, level, offline, cached);
                        context.UpsertDevice(state.DisplayName, state.DeviceId, ToReportedLevel(level, offline), Strings.GetString1715(), DeviceSource.Mchose, false, offline, false, charging, cached, null);
                    }
                    else
                    {
                        // An IsK99V1 group that has never produced a level publishes nothing.
                        // Other failures republish the remembered level through the flagged
                        // update.
                        if (hasK99 && !state.LastKnownBattery.HasValue)
                        {
                            Logger.Info(Strings.GetString12929() + state.DeviceId);
                            continue;
                        }

                        PublishLastKnownBattery(context, state);
                    }
                }

                // Uses state keys, matching how keyboardStateMap is keyed.
                CleanupDisconnectedKeyboards(presentKeys);
                Logger.Info($"{Strings.GetString12930()}{keyboardStateMap.Count}");
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
            {
                // Cancellation ends the pass quietly; states already updated keep their changes.
                Logger.Info(Strings.GetString12931());
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Error(Strings.GetString12932() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Revisits existing states rather than discovering groups. Groups without a state are
        /// ignored until the next full scan, and states whose group vanished are skipped, then
        /// removed by the cleanup at the end. States that publish also call NotifyBatteryLevel for
        /// the round, and refreshed counts only fresh readings.
        /// </summary>
        private void RefreshRound(IBatteryProviderContext context, Dictionary<string, Guid> confirmedPhysicalKeys, int refreshRound, CancellationToken cancellationToken)
        {
            try
            {
                var groups = CollectDeviceGroups(confirmedPhysicalKeys, cancellationToken);
                // A snapshot, so removals or inserts during the loop do not change which states
                // are visited.
                var states = keyboardStateMap.Values.ToList();
                var refreshed = 0;

                foreach (var state in states)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    // A state without a current group is skipped here and removed by
                    // CleanupDisconnectedKeyboards below.
                    if (!groups.TryGetValue(state.StateKey, out var devices))
                    {
                        continue;
                    }

                    // CollectDeviceGroups stores only non-empty lists, so the first element
                    // exists.
                    var firstDevice = devices[0];
                    var hasK99 = HasK99Device(devices);
                    if (hasK99)
                    {
                        RegisterBluetoothCandidate(context, state);
                    }

                    if (HasVariantDevice(devices))
                    {
                        PublishVariantCandidate(context, state, firstDevice);
                        if (!TryApplyObservedVariant(context, state, firstDevice))
                        {
                            ResetToRegisteredDevice(context, state);
                            continue;
                        }
                    }

                    // When TryUpdateLevel returns true, the state is skipped for this round: no
                    // HID I/O and no NotifyBatteryLevel call from this loop.
                    if (context.TryUpdateLevel(state.DeviceId, refreshRound))
                    {
                        continue;
                    }

                    // Plain devices notify the round whether or not the R9 read worked; only a
                    // successful read adds to refreshed.
                    if (DeviceProtocol4.IsPlainDevice(state.VendorId, state.ProductId))
                    {
                        RegisterPlainCandidate(context, state);
                        if (RefreshPlainDevice(context, state, devices, cancellationToken))
                        {
                            refreshed++;
                        }

                        context.NotifyBatteryLevel(state.DeviceId, refreshRound);
                        continue;
                    }

                    if (!hasK99 && !HasVariantDevice(devices))
                    {
                        RegisterCandidate(context, state);
                    }

                    // Unlike RefreshAll, a failed read here does not fall through to detection in
                    // the same round. The remembered level is republished, and detection waits
                    // until three failures reset the protocol to Unknown.
                    if (state.Protocol != ProbeProtocol.Unknown)
                    {
                        if (TryReadBattery(devices, state, cancellationToken, out var battery, out var isOffline, out var isCharging, out var isCached))
                        {
                            state.ConsecutiveFailures = 0;
                            if (!isOffline && !isCached && !hasK99 && !HasVariantDevice(devices))
                            {
                                ConfirmRegistration(context, state);
                            }

                            RememberBattery(state, battery, isOffline, isCached);
                            context.UpsertDevice(state.DisplayName, state.DeviceId, ToReportedLevel(battery, isOffline), Strings.GetString1715(), DeviceSource.Mchose, false, isOffline, false, isCharging, isCached, null);
                            context.NotifyBatteryLevel(state.DeviceId, refreshRound);
                            refreshed++;
                        }
                        else
                        {
                            PublishLastKnownBattery(context, state);
                            context.NotifyBatteryLevel(state.DeviceId, refreshRound);
                            state.ConsecutiveFailures++;
                            if (state.ConsecutiveFailures >= 3)
                            {
                                Logger.Warn($"{Strings.GetString12933()}{state.VendorId.ToString(Strings.GetString824())}{Strings.GetString9615()}{state.ProductId.ToString(Strings.GetString824())}{Strings.GetString12928()}{state.DeviceId}");
                                state.Protocol = ProbeProtocol.Unknown;
                                state.ConsecutiveFailures = 0;
                            }
                        }
                    }
                    else if (TryDetectProtocol(devices, state, cancellationToken, out var protocol, out var level, out var offline, out var charging, out var cached))
                    {
                        // Detection runs only for states without a protocol, including ones reset
                        // after three failures in earlier rounds.
                        state.Protocol = protocol;
                        state.ConsecutiveFailures = 0;
                        if (hasK99)
                        {
                            state.DisplayName = Strings.GetString4899();
                            ConfirmBluetoothRegistration(context, state);
                        }

                        if (!offline && !cached && !hasK99 && !HasVariantDevice(devices))
                        {
                            ConfirmRegistration(context, state);
                        }

                        RememberBattery(state, level, offline, cached);
                        context.UpsertDevice(state.DisplayName, state.DeviceId, ToReportedLevel(level, offline), Strings.GetString1715(), DeviceSource.Mchose, false, offline, false, charging, cached, null);
                        context.NotifyBatteryLevel(state.DeviceId, refreshRound);
                        refreshed++;
                        Logger.Info($"{Strings.GetString12934()}{protocol}{Strings.GetString9912()}{state.DeviceId}");
                    }
                    else
                    {
                        // As in RefreshAll, an IsK99V1 state without a remembered level publishes
                        // nothing and does not notify the round.
                        if (hasK99 && !state.LastKnownBattery.HasValue)
                        {
                            Logger.Info(Strings.GetString12935() + state.DeviceId);
                            continue;
                        }

                        PublishLastKnownBattery(context, state);
                        context.NotifyBatteryLevel(state.DeviceId, refreshRound);
                    }
                }

                // Presence comes from the groups collected this round, not from the visited
                // states.
                CleanupDisconnectedKeyboards(groups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
                Logger.Info($"{Strings.GetString12936()}{refreshRound}{Strings.GetString12937()}{refreshed}");
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
            {
                Logger.Info($"{Strings.GetString12938()}{refreshRound}{Strings.StringAt687()}");
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Error(Strings.GetString12939() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds the map from state key to ranked interface list. It excludes monitor devices,
        /// devices known to KnownDevices, excluded interfaces, devices already tracked by another
        /// refresher and non-USB devices. Along the way it keeps observedModeCache current:
        /// receiver names record a variant, variant-A groups with nothing cached are actively
        /// probed, and stale physical keys are pruned. Groups containing the excluded receiver are
        /// skipped.
        /// </summary>
        private Dictionary<string, List<HidDevice>> CollectDeviceGroups(IReadOnlyDictionary<string, Guid> confirmedPhysicalKeys, CancellationToken cancellationToken)
        {
            var groups = new Dictionary<string, List<HidDevice>>(StringComparer.OrdinalIgnoreCase);
            // Variant-A groups whose variant could not be learned. They are resolved at the end
            // only when exactly one exists.
            var unresolved = new List<(string GroupKey, string PhysicalKey)>();
            // Physical keys of every kept interface, used to prune observedModeCache. They differ
            // from the state keys that group the devices.
            var presentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var devices = DeviceList.Local.GetHidDevices()
                .Where(device => DeviceProtocol4.IsKnownDevice(device.VendorID, device.ProductID))
                .Where(device => !IsMonitorDevice(device))
                .Where(device => !KnownDevices.IsKnownDevice(device.VendorID, device.ProductID))
                .Where(device => !IsExcludedInterface(device))
                .Where(device => _context == null
                                 || !DeviceBatteryRefresher.IsTrackedDevice(_context, DeviceScanner.ResolveDeviceKey(device, confirmedPhysicalKeys), device.VendorID, device.ProductID))
                .Where(device => DeviceScanner.IsUsbDevice(device))
                .ToList();

            // Each interface that has a receiver name records its parsed variant, possibly
            // Unknown, under its own physical key before grouping.
            foreach (var device in devices)
            {
                var physicalKey = DeviceScanner.ResolveDeviceKey(device, confirmedPhysicalKeys);
                presentKeys.Add(physicalKey);
                var dongleName = DeviceProtocol4.GetDongleName(device.VendorID, device.ProductID);
                if (dongleName != null)
                {
                    observedModeCache[physicalKey] = DeviceProtocol4.ParseVariant(dongleName);
                }
            }

            // Interfaces with a receiver name use that name as their state key; the rest are keyed
            // by a fixed prefix plus physical key. Several physical devices behind receivers of
            // the same name therefore land in one group.
            foreach (var group in devices.GroupBy(device => ResolveStateKey(device, confirmedPhysicalKeys), StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                // Sorting also drops interfaces with blank paths, which is why a group can end up
                // empty here.
                var groupDevices = SortInterfaceDevices(group).ToList();
                if (groupDevices.Count == 0)
                {
                    continue;
                }

                if (HasExcludedReceiver(groupDevices))
                {
                    Logger.Info(Strings.GetString10512() + group.Key + Strings.GetString7327() + groupDevices[0].DevicePath);
                    continue;
                }

                var stateKey = group.Key;
                var physicalKey = DeviceScanner.ResolveDeviceKey(groupDevices[0], confirmedPhysicalKeys);
                // The first receiver in the ranked group with a parseable name decides the variant
                // and overrides the cache entry for the group's physical key.
                var variant = ResolveDongleVariant(groupDevices);
                if (variant != DeviceVariant.Unknown)
                {
                    observedModeCache[physicalKey] = variant;
                }

                // Variant-A groups need a variant to pick a device id. The sources are tried in
                // order: receiver name, then the cache, then an active probe. A probed result is
                // cached, so the next pass skips the device I/O.
                if (groupDevices.Any(device => DeviceProtocol4.IsMchoseVariantA(device.VendorID, device.ProductID)))
                {
                    var observed = variant;
                    // A cached entry, even Unknown, prevents the probe; an Unknown result then
                    // lands in unresolved.
                    if (observed == DeviceVariant.Unknown && !observedModeCache.TryGetValue(physicalKey, out observed))
                    {
                        observed = ProbeVariant(groupDevices, cancellationToken);
                        if (observed != DeviceVariant.Unknown)
                        {
                            observedModeCache[physicalKey] = observed;
                        }
                    }

                    if (observed != DeviceVariant.Unknown)
                    {
                        var deviceId = GetVariantDeviceId(observed);
                        Logger.Info($"{Strings.GetString10514()}{observed}{Strings.GetString9912()}{deviceId}{Strings.GetString9913()}{physicalKey}");
                    }
                    else
                    {
                        Logger.Info(Strings.GetString10515() + stateKey);
                        unresolved.Add((stateKey, physicalKey));
                    }
                }

                // Merging re-sorts the combined list, so its first element stays the best-ranked
                // interface.
                if (groups.TryGetValue(stateKey, out var existing))
                {
                    existing.AddRange(groupDevices);
                    groups[stateKey] = SortInterfaceDevices(existing).ToList();
                }
                else
                {
                    groups[stateKey] = groupDevices;
                }
            }

            // Keys returns a snapshot, so removing entries inside this loop is allowed.
            foreach (var key in observedModeCache.Keys)
            {
                if (!presentKeys.Contains(key))
                {
                    observedModeCache.TryRemove(key, out _);
                }
            }

            // State keys of groups that contain a receiver. Below, such a key is parsed directly
            // as a variant name.
            var dongleKeys = groups
                .Where(pair => pair.Value.Any(device => DeviceProtocol4.IsAnyDongle(device.VendorID, device.ProductID)))
                .Select(pair => pair.Key)
                .ToList();
            // Pairing rule: with exactly one unresolved variant-A group and exactly one receiver
            // group, the receiver's variant is stored for that group's physical key. Example:
            // unresolved = [(k, p)] and one receiver key that parses to Primary stores Primary
            // under p. The refresh loop reads it right after this method returns.
            if (unresolved.Count == 1 && dongleKeys.Count == 1)
            {
                var dongleKey = dongleKeys[0];
                var dongleVariant = DeviceProtocol4.ParseVariant(dongleKey);
                if (dongleVariant != DeviceVariant.Unknown)
                {
                    var (groupKey, unresolvedPhysicalKey) = unresolved[0];
                    observedModeCache[unresolvedPhysicalKey] = dongleVariant;
                    Logger.Info(Strings.GetString10516() + groupKey + Strings.GetString10517() + dongleKey);
                }
            }

            return groups;
        }

        /// <summary>
        /// Returns the first non-Unknown variant among the receiver names, in the order given.
        /// Callers pass the ranked list, so the best-ranked receiver wins.
        /// </summary>
        private static DeviceVariant ResolveDongleVariant(IEnumerable<HidDevice> devices)
        {
            foreach (var device in devices)
            {
                var dongleName = DeviceProtocol4.GetDongleName(device.VendorID, device.ProductID);
                var variant = dongleName == null ? DeviceVariant.Unknown : DeviceProtocol4.ParseVariant(dongleName);
                if (variant != DeviceVariant.Unknown)
                {
                    return variant;
                }
            }

            return DeviceVariant.Unknown;
        }

        private static bool HasVariantDevice(IEnumerable<HidDevice> devices)
        {
            return devices.Any(device => DeviceProtocol4.IsMchoseVariantA(device.VendorID, device.ProductID));
        }

        private static bool HasK99Device(IEnumerable<HidDevice> devices)
        {
            return devices.Any(device => DeviceProtocol4.IsK99V1(device.VendorID, device.ProductID));
        }

        /// <summary>
        /// A registration counts as confirmed, with model key and Exact match, once a protocol is
        /// known or for the one vendor/product pair listed. Otherwise it is Inferred with no model
        /// key.
        /// </summary>
        private static void RegisterCandidate(IBatteryProviderContext context, ProbeState state)
        {
            var isConfirmed = state.Protocol != ProbeProtocol.Unknown
                              || (state.VendorId == Product41KFeaturePid && state.ProductId == DualProductId);
            context.RegisterDevice(new DeviceRegistration
            {
                PluginId = BatteryPlugin3.PluginInfo.Id,
                Source = DeviceSource.Mchose,
                PhysicalKey = state.PhysicalKey,
                VendorId = (ushort)state.VendorId,
                ProductId = (ushort)state.ProductId,
                RoleKey = Strings.GetString1610(),
                ModelKey = isConfirmed ? state.DisplayName : null,
                CandidateDeviceId = state.DeviceId,
                CandidateDisplayName = state.DisplayName,
                MatchType = isConfirmed ? MatchKind.Exact : MatchKind.Inferred
            });
        }

        /// <summary>
        /// Confirms the registration with the state's current id and name; called after a live,
        /// non-cached reading.
        /// </summary>
        private static void ConfirmRegistration(IBatteryProviderContext context, ProbeState state)
        {
            context.ApplyRegistry(new BatteryUpdate
            {
                PluginId = BatteryPlugin3.PluginInfo.Id,
                Source = DeviceSource.Mchose,
                PhysicalKey = state.PhysicalKey,
                VendorId = (ushort)state.VendorId,
                ProductId = (ushort)state.ProductId,
                RoleKey = Strings.GetString1610(),
                ModelKey = state.DisplayName,
                DisplayName = state.DisplayName,
                ConfirmedDeviceId = state.DeviceId
            });
        }

        /// <summary>
        /// Plain devices register under a fixed vendor/product pair and route key rather than the
        /// device's own ids. They always register as an Exact match with the fixed model name.
        /// </summary>
        private static void RegisterPlainCandidate(IBatteryProviderContext context, ProbeState state)
        {
            context.RegisterDevice(new DeviceRegistration
            {
                PluginId = BatteryPlugin3.PluginInfo.Id,
                Source = DeviceSource.Mchose,
                PhysicalKey = state.PhysicalKey,
                VendorId = Product41KFeaturePid,
                ProductId = 0x6013,
                RouteKey = Strings.GetString10518(),
                RoleKey = Strings.GetString1610(),
                ModelKey = Strings.GetString4815(),
                CandidateDeviceId = state.DeviceId,
                CandidateDisplayName = Strings.GetString4815(),
                MatchType = MatchKind.Exact
            });
        }

        /// <summary>
        /// On failure it republishes a remembered level, or adopts the registry's device id and
        /// then publishes when no level is remembered. If neither is available, nothing is
        /// published. On success it marks the state Legacy, confirms the fixed registration and
        /// upserts a live level.
        /// </summary>
        private static bool RefreshPlainDevice(IBatteryProviderContext context, ProbeState state, IReadOnlyList<HidDevice> devices, CancellationToken cancellationToken)
        {
            state.DisplayName = Strings.GetString4815();
            if (!TryReadR9Battery(devices, state, cancellationToken, out var battery, out var isCharging))
            {
                if (state.LastKnownBattery.HasValue)
                {
                    PublishLastKnownBattery(context, state);
                }
                else if (context.TryResolveDevice(BatteryPlugin3.PluginInfo.Id, state.PhysicalKey, Strings.GetString1610(), out var deviceId, out _))
                {
                    state.DeviceId = deviceId;
                    PublishLastKnownBattery(context, state);
                }

                return false;
            }

            // Legacy is set here. The plain branches in both refresh loops continue before
            // TryReadBattery, so the protocol dispatcher is not consulted for these states.
            state.Protocol = ProbeProtocol.Legacy;
            state.ConsecutiveFailures = 0;
            context.ApplyRegistry(new BatteryUpdate
            {
                PluginId = BatteryPlugin3.PluginInfo.Id,
                Source = DeviceSource.Mchose,
                PhysicalKey = state.PhysicalKey,
                VendorId = Product41KFeaturePid,
                ProductId = 0x6013,
                RouteKey = Strings.GetString10518(),
                RoleKey = Strings.GetString1610(),
                ModelKey = Strings.GetString4815(),
                DisplayName = Strings.GetString4815(),
                ConfirmedDeviceId = state.DeviceId
            });
            RememberBattery(state, battery, false, false);
            context.UpsertDevice(state.DisplayName, state.DeviceId, battery, Strings.GetString1715(), DeviceSource.Mchose, false, false, false, isCharging, false, null);
            return true;
        }

        /// <summary>
        /// Two phases. First it opens every plain interface whose report layout fits. Then it
        /// writes the request on the first opened stream that accepts it and polls all opened
        /// streams for the answer, so the reply may arrive on a different interface. The writer's
        /// and the answering reader's paths are remembered for next time, and the finally block
        /// disposes every stream opened here.
        /// </summary>
        private static bool TryReadR9Battery(IReadOnlyList<HidDevice> devices, ProbeState state, CancellationToken cancellationToken, out int battery, out bool isCharging)
        {
            battery = -1;
            isCharging = false;
            var opened = new List<(HidDevice Device, HidStream Stream, bool PrependReportId, int InputLength)>();
            try
            {
                foreach (var device in OrderByPreferredPath(devices, state))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    if (!DeviceProtocol4.IsPlainDevice(device.VendorID, device.ProductID))
                    {
                        continue;
                    }

                    try
                    {
                        var descriptor = device.GetReportDescriptor();
                        // With report IDs the expected report is ID 0x55 of 64 bytes; without them
                        // it is ID 0 of 65 bytes. The input and output reports must both match,
                        // and the device's max output must equal that length. Example:
                        // ReportsUseID true with max output 64 and max input 64 passes the size
                        // checks, while max output 65 fails.
                        var reportId = descriptor.ReportsUseID ? 0x55 : 0;
                        var reportLength = descriptor.ReportsUseID ? 64 : 65;
                        var inputReport = descriptor.InputReports.FirstOrDefault(report => report.ReportID == reportId && report.Length == reportLength);
                        var outputReport = descriptor.OutputReports.FirstOrDefault(report => report.ReportID == reportId && report.Length == reportLength);
                        var maxInput = device.GetMaxInputReportLength();
                        var maxOutput = device.GetMaxOutputReportLength();
                        var maxFeature = device.GetMaxFeatureReportLength();
                        if (inputReport == null
                            || outputReport == null
                            || !DeviceProtocol4.CheckLightPattern(descriptor.ReportsUseID, outputReport.ReportID, outputReport.Length, inputReport.ReportID, inputReport.Length, out var prependReportId)
                            || maxOutput != reportLength
                            || maxInput < reportLength)
                        {
                            Logger.Info($"{Strings.GetString10519()}{state.PhysicalKey}{Strings.GetString2327()}{device.DevicePath}{Strings.GetString3324()}{maxInput}{Strings.GetString3323()}{maxOutput}{Strings.GetString3302()}{maxFeature}{Strings.GetString5031()}{reportId.ToString(Strings.GetString2834())}{Strings.GetString5032()}{reportLength}");
                            continue;
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();
                        // Streams stay open until the finally block so the polling phase can read
                        // from all of them.
                        var stream = device.Open();
                        opened.Add((device, stream, prependReportId, maxInput));
                        Logger.Info($"{Strings.GetString10521()}{state.PhysicalKey}{Strings.GetString10522()}{device.DevicePath}{Strings.GetString3324()}{maxInput}{Strings.GetString3323()}{maxOutput}{Strings.GetString3302()}{maxFeature}{Strings.GetString5223()}{prependReportId}");
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A descriptor or open failure skips just that interface.
                        Logger.Info($"{Strings.GetString10523()}{device.DevicePath}{Strings.GetString3604()}{ex.HResult.ToString(Strings.StringAt653())}{Strings.GetString1304()}{ex.Message}");
                    }
                }

                // The loop returns at the first target whose write succeeds, found or not. Later
                // targets are tried only when earlier writes throw.
                foreach (var target in opened)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    var request = DeviceProtocol4.BuildLightPattern(target.PrependReportId);
                    try
                    {
                        target.Stream.WriteTimeout = 3000;
                        target.Stream.Write(request);
                        Logger.Info($"{Strings.GetString10524()}{state.PhysicalKey}{Strings.GetString2327()}{target.Device.DevicePath}{Strings.GetString3307()}{request.Length}{Strings.GetString5052()}{BitConverter.ToString(request)}");
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Logger.Info($"{Strings.GetString10525()}{target.Device.DevicePath}{Strings.GetString3604()}{ex.HResult.ToString(Strings.StringAt653())}{Strings.GetString1304()}{ex.Message}");
                        continue;
                    }

                    // The reader that answered last time is polled first: a path match sorts true
                    // before false.
                    var readers = opened
                        .OrderByDescending(candidate => string.Equals(candidate.Device.DevicePath, state.R9InputDevicePath, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    var readFunctions = readers.Select(candidate => CreateReportReader(candidate)).ToList();
                    var stopwatch = Stopwatch.StartNew();
                    var readCount = 0;
                    // The poller reads through the functions built by CreateReportReader, using
                    // the stopwatch callback for elapsed time. It reports each frame and each read
                    // error back through the two lambdas and yields the answering reader's index.
                    var found = ResponsePoller.PollUntilResponse(
                        readFunctions,
                        readers.Select(candidate => candidate.PrependReportId).ToList(),
                        () => stopwatch.ElapsedMilliseconds,
                        cancellationToken,
                        (index, data, matched, level, charging) =>
                        {
                            readCount++;
                            if (matched)
                            {
                                // The logged byte index shifts by one when the report ID is
                                // prepended.
                                var offset = readers[index].PrependReportId ? 1 : 0;
                                Logger.Info($"{Strings.GetString12940()}{readers[index].Device.DevicePath}{Strings.GetString3944()}{readCount}{Strings.GetString3307()}{data.Length}{Strings.GetString3224()}{offset}{Strings.GetString11422()}{data[offset + 9].ToString(Strings.GetString2834())}{Strings.GetString3309()}{level}{Strings.GetString3334()}{charging}{Strings.GetString5052()}{BitConverter.ToString(data)}");
                                return;
                            }

                            Logger.Info($"{Strings.GetString12941()}{readers[index].Device.DevicePath}{Strings.GetString3944()}{readCount}{Strings.GetString3307()}{data.Length}");
                        },
                        (index, ex) =>
                        {
                            Logger.Info($"{Strings.GetString12942()}{readers[index].Device.DevicePath}{Strings.GetString3604()}{ex.HResult.ToString(Strings.StringAt653())}{Strings.GetString1304()}{ex.Message}");
                        },
                        out var readerIndex,
                        out battery,
                        out isCharging);

                    // A miss clears both remembered paths, so the next call falls back to score
                    // ordering.
                    if (found)
                    {
                        state.PreferredDevicePath = target.Device.DevicePath ?? string.Empty;
                        state.R9InputDevicePath = readers[readerIndex].Device.DevicePath ?? string.Empty;
                    }
                    else
                    {
                        state.PreferredDevicePath = string.Empty;
                        state.R9InputDevicePath = string.Empty;
                        Logger.Info($"{Strings.GetString10526()}{state.PhysicalKey}{Strings.GetString4547()}{stopwatch.ElapsedMilliseconds}");
                    }

                    return found;
                }

                // Reached when nothing was opened or every write threw.
                state.PreferredDevicePath = string.Empty;
                state.R9InputDevicePath = string.Empty;
                Logger.Info(Strings.GetString10527() + state.PhysicalKey);
                return false;
            }
            finally
            {
                foreach (var target in opened)
                {
                    target.Stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Each call applies the timeout the poller asks for and reads one report into a buffer
        /// sized to the interface's max input length. It returns only the bytes read: a 65-byte
        /// buffer with 64 bytes read yields 64.
        /// </summary>
        private static Func<int, byte[]> CreateReportReader((HidDevice Device, HidStream Stream, bool PrependReportId, int InputLength) target)
        {
            return timeout =>
            {
                target.Stream.ReadTimeout = timeout;
                var buffer = new byte[target.InputLength];
                var read = target.Stream.Read(buffer, 0, buffer.Length);
                return buffer.AsSpan(0, read).ToArray();
            };
        }

        /// <summary>
        /// Publishes a Bluetooth candidate under fixed vendor/product ids, with a route key built
        /// from them using the same format string as the id logs. The device id is offered only
        /// once a level has been remembered; until then the candidate carries null.
        /// </summary>
        private static void RegisterBluetoothCandidate(IBatteryProviderContext context, ProbeState state)
        {
            var registration = new DeviceRegistration
            {
                PluginId = BatteryPlugin3.PluginInfo.Id,
                Source = DeviceSource.Mchose,
                PhysicalKey = state.PhysicalKey,
                VendorId = 0x05AC,
                ProductId = 0x024F
            };
            registration.RouteKey = $"{0x05AC.ToString(Strings.GetString824())}{Strings.GetString2212()}{0x024F.ToString(Strings.GetString824())}";
            registration.RoleKey = Strings.GetString1610();
            registration.MatchType = MatchKind.Inferred;
            CandidatePublisher.Publish(context, registration, state.LastKnownBattery.HasValue ? state.DeviceId : null, Strings.GetString4899());
        }

        /// <summary>
        /// Confirms that Bluetooth route after a successful detection and binds it to the state's
        /// current device id.
        /// </summary>
        private static void ConfirmBluetoothRegistration(IBatteryProviderContext context, ProbeState state)
        {
            var update = new BatteryUpdate
            {
                PluginId = BatteryPlugin3.PluginInfo.Id,
                Source = DeviceSource.Mchose,
                PhysicalKey = state.PhysicalKey,
                VendorId = 0x05AC,
                ProductId = 0x024F
            };
            update.RouteKey = $"{0x05AC.ToString(Strings.GetString824())}{Strings.GetString2212()}{0x024F.ToString(Strings.GetString824())}";
            update.RoleKey = Strings.GetString1610();
            update.ModelKey = Strings.GetString10528();
            update.DisplayName = Strings.GetString4899();
            update.ConfirmedDeviceId = state.DeviceId;
            context.ApplyRegistry(update);
        }

        /// <summary>
        /// Primary maps to one id string; every other value, Unknown included, maps to the other.
        /// </summary>
        private static string GetVariantDeviceId(DeviceVariant variant)
        {
            return variant != DeviceVariant.Primary ? Strings.GetString4816() : Strings.GetString4817();
        }

        /// <summary>
        /// Requires a cached, non-Unknown variant for the physical key. It publishes the Exact
        /// candidate and moves the context's status entry to the variant's id when the id changes.
        /// It then sets protocol Vendor, so later reads go through TryReadVendor.
        /// </summary>
        private bool TryApplyObservedVariant(IBatteryProviderContext context, ProbeState state, HidDevice device)
        {
            if (!observedModeCache.TryGetValue(state.PhysicalKey, out var variant) || variant == DeviceVariant.Unknown)
            {
                return false;
            }

            var deviceId = GetVariantDeviceId(variant);
            var displayName = ResolveDisplayName(device, deviceId);
            PublishVariantCandidate(context, state, device, variant);
            if (!string.Equals(state.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info($"{Strings.GetString10529()}{state.StateKey}{Strings.GetString9913()}{state.PhysicalKey}{Strings.GetString10530()}{state.DeviceId}{Strings.GetString10531()}{deviceId}");
                context.UpdateDeviceStatus(state.DeviceId, deviceId, DeviceSource.Mchose, displayName);
                state.DeviceId = deviceId;
            }

            state.DisplayName = displayName;
            state.Protocol = ProbeProtocol.Vendor;
            return true;
        }

        /// <summary>
        /// Without a variant the candidate is Inferred, with null id, name and model. With a
        /// variant it is Exact and carries the variant's id and resolved name.
        /// </summary>
        private static void PublishVariantCandidate(IBatteryProviderContext context, ProbeState state, HidDevice device, DeviceVariant variant = DeviceVariant.Unknown)
        {
            var known = variant != DeviceVariant.Unknown;
            var deviceId = known ? GetVariantDeviceId(variant) : null;
            var displayName = known ? ResolveDisplayName(device, deviceId!) : null;
            CandidatePublisher.Publish(context, new DeviceRegistration
            {
                PluginId = BatteryPlugin3.PluginInfo.Id,
                Source = DeviceSource.Mchose,
                PhysicalKey = state.PhysicalKey,
                VendorId = (ushort)device.VendorID,
                ProductId = (ushort)device.ProductID,
                RoleKey = Strings.GetString1610(),
                ModelKey = known ? displayName : null,
                CandidateDeviceId = deviceId,
                CandidateDisplayName = displayName,
                MatchType = known ? MatchKind.Exact : MatchKind.Inferred
            }, null, null);
        }

        /// <summary>
        /// Fallback for a variant receiver whose variant is unknown. It clears the protocol, then
        /// adopts the id and name the registry holds for the physical key, moving the status entry
        /// if the id differs; without a registry entry it uses a generic name. Both branches upsert
        /// level -1 with the cached flag set, so no live reading is claimed.
        /// </summary>
        private static void ResetToRegisteredDevice(IBatteryProviderContext context, ProbeState state)
        {
            state.Protocol = ProbeProtocol.Unknown;
            state.ConsecutiveFailures = 0;
            if (context.TryResolveDevice(BatteryPlugin3.PluginInfo.Id, state.PhysicalKey, Strings.GetString1610(), out var deviceId, out var displayName))
            {
                if (!string.Equals(state.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    context.UpdateDeviceStatus(state.DeviceId, deviceId, DeviceSource.Mchose, displayName);
                    state.DeviceId = deviceId;
                }

                state.DisplayName = displayName;
                CandidatePublisher.Publish(context, new DeviceRegistration
                {
                    PluginId = BatteryPlugin3.PluginInfo.Id,
                    Source = DeviceSource.Mchose,
                    PhysicalKey = state.PhysicalKey,
                    VendorId = (ushort)state.VendorId,
                    ProductId = (ushort)state.ProductId,
                    RoleKey = Strings.GetString1610(),
                    CandidateDeviceId = deviceId,
                    CandidateDisplayName = displayName,
                    MatchType = MatchKind.Inferred
                }, null, null);
                Logger.Info(Strings.GetString10533() + state.PhysicalKey + Strings.GetString9912() + state.DeviceId);
                context.UpsertDevice(state.DisplayName, state.DeviceId, -1, Strings.GetString1715(), DeviceSource.Mchose, false, false, false, false, true, null);
                return;
            }

            state.DisplayName = Strings.GetString10535();
            Logger.Info(Strings.GetString10536() + state.StateKey + Strings.GetString9912() + state.DeviceId);
            context.UpsertDevice(state.DisplayName, state.DeviceId, -1, Strings.GetString1715(), DeviceSource.Mchose, false, false, false, false, true, null);
        }

        /// <summary>
        /// Produces the state key that groups interfaces.
        /// </summary>
        private static string ResolveStateKey(HidDevice device, IReadOnlyDictionary<string, Guid> confirmedPhysicalKeys)
        {
            return DeviceProtocol4.GetDongleName(device.VendorID, device.ProductID)
                   ?? DeviceScanner.CombineKey(Strings.GetString2121(), DeviceScanner.ResolveDeviceKey(device, confirmedPhysicalKeys));
        }

        /// <summary>
        /// Tries variant-A interfaces in ranked order and stops at the first definite answer. Each
        /// probe can take about one read window.
        /// </summary>
        private static DeviceVariant ProbeVariant(IReadOnlyList<HidDevice> devices, CancellationToken cancellationToken)
        {
            foreach (var device in SortInterfaceDevices(devices))
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                if (DeviceProtocol4.IsMchoseVariantA(device.VendorID, device.ProductID))
                {
                    var variant = ProbeDeviceVariant(device, cancellationToken);
                    if (variant != DeviceVariant.Unknown)
                    {
                        return variant;
                    }
                }
            }

            return DeviceVariant.Unknown;
        }

        /// <summary>
        /// Writes the settings query once, then reads 20-byte reports with a 150 ms timeout until
        /// the read window passes, accepting the first report TryParseModeReply understands.
        /// Timeouts only count an attempt. Any other exception ends the probe with Unknown, except
        /// PauseBlockedException, which propagates.
        /// </summary>
        private static DeviceVariant ProbeDeviceVariant(HidDevice device, CancellationToken cancellationToken)
        {
            var request = DeviceProtocol4.BuildSettingsQuery();
            Logger.Info($"{Strings.GetString10537()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString9615()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString7327()}{device.DevicePath}{Strings.GetString10538()}{BitConverter.ToString(request)}");
            try
            {
                using var stream = device.Open();
                stream.ReadTimeout = 150;
                stream.Write(request);
                var stopwatch = Stopwatch.StartNew();
                var attempt = 0;
                while (stopwatch.ElapsedMilliseconds < ReadResponseDelayMs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    attempt++;
                    try
                    {
                        var buffer = new byte[20];
                        var read = stream.Read(buffer, 0, buffer.Length);
                        // Only the bytes actually read are parsed, although the whole buffer is
                        // logged.
                        var data = buffer.AsSpan(0, Math.Max(read, 0));
                        Logger.Info($"{Strings.GetString10540()}{attempt}{Strings.GetString3307()}{read}{Strings.GetString9084()}{BitConverter.ToString(buffer)}");
                        if (DeviceProtocol4.TryParseModeReply(data, out var variant))
                        {
                            Logger.Info($"{Strings.GetString10541()}{variant}");
                            return variant;
                        }
                    }
                    catch (TimeoutException)
                    {
                        Logger.Info($"{Strings.GetString10542()}{attempt}{Strings.StringAt687()}");
                    }
                }
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(Strings.GetString10543() + ex.Message);
            }

            return DeviceVariant.Unknown;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match logs its own message. The order
        /// changes only which message is written, not the result.
        /// </summary>
        private static bool IsExcludedInterface(HidDevice device)
        {
            if (VendorRules.IsExcludedDevice(device.VendorID, device.ProductID))
            {
                Logger.Info($"{Strings.GetString10544()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString6265()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString7327()}{device.DevicePath}");
                return true;
            }

            if (DeviceProtocol4.IsReceiverCmd(device.VendorID, device.ProductID))
            {
                Logger.Info($"{Strings.GetString10546()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString6265()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString7327()}{device.DevicePath}");
                return true;
            }

            if (DeviceProtocol4.IsReceiverCmdB(device.VendorID, device.ProductID))
            {
                Logger.Info(Strings.GetString10547() + device.DevicePath);
                return true;
            }

            if (DeviceProtocol4.IsReceiverCmdC(device.VendorID, device.ProductID))
            {
                Logger.Info(Strings.GetString10548() + device.DevicePath);
                return true;
            }

            if (DeviceProtocol4.IsReceiverCmdD(device.VendorID, device.ProductID))
            {
                Logger.Info($"{Strings.GetString10549()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString6265()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString7327()}{device.DevicePath}");
                return true;
            }

            if (DeviceProtocol4.IsTypeDevice(device.VendorID, device.ProductID))
            {
                Logger.Info($"{Strings.GetString10550()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString6265()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString7327()}{device.DevicePath}");
                return true;
            }

            if (device.VendorID == 0x258A && device.ProductID == 0x024F)
            {
                Logger.Info($"{Strings.GetString10552()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString6265()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString7327()}{device.DevicePath}");
                return true;
            }

            if (device.VendorID == 0x258A && (device.ProductID == 0x2035 || device.ProductID == 0x201B))
            {
                Logger.Info($"{Strings.GetString10551()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString6265()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString7327()}{device.DevicePath}");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes states whose key is absent from presentKeys and, when a context is known, the
        /// matching device from the context. ConcurrentDictionary allows removal while it is being
        /// enumerated.
        /// </summary>
        private void CleanupDisconnectedKeyboards(HashSet<string> presentKeys)
        {
            foreach (var pair in keyboardStateMap)
            {
                if (!presentKeys.Contains(pair.Key) && keyboardStateMap.TryRemove(pair.Key, out var removed))
                {
                    _context?.RemoveDevice(removed.DeviceId);
                }
            }
        }

        /// <summary>
        /// Deterministic ranking of a group's interfaces: highest GetInterfaceScore first, then
        /// paths without the collection marker. Next come lower interface and collection numbers,
        /// where a missing number sorts last as int.MaxValue. Ids and path are the final
        /// tie-breakers, and interfaces without a path are dropped.
        /// </summary>
        private static IReadOnlyList<HidDevice> SortInterfaceDevices(IEnumerable<HidDevice> devices)
        {
            return devices
                .Where(device => !string.IsNullOrWhiteSpace(device.DevicePath))
                .OrderByDescending(device => GetInterfaceScore(device))
                .ThenBy(device => IsColInterface(device))
                .ThenBy(device => GetInterfaceNumber(device))
                .ThenBy(device => GetCollectionNumber(device))
                .ThenBy(device => device.VendorID)
                .ThenBy(device => device.ProductID)
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Matches the one receiver pair only when its path contains both marker strings; such a
        /// group is excluded from both the monitor and this provider.
        /// </summary>
        private static bool HasExcludedReceiver(IReadOnlyList<HidDevice> devices)
        {
            return devices.Any(device =>
            {
                if (device.VendorID != 0x258A || device.ProductID != 0x0150)
                {
                    return false;
                }

                var path = device.DevicePath ?? string.Empty;
                return path.IndexOf(Strings.GetString6247(), StringComparison.OrdinalIgnoreCase) >= 0
                       && path.IndexOf(Strings.GetString9635(), StringComparison.OrdinalIgnoreCase) >= 0;
            });
        }

        private static bool HasFeatureDevice(IReadOnlyList<HidDevice> devices)
        {
            return devices.Any(device => IsFeatureDevice(device));
        }

        private static bool IsFeatureDevice(HidDevice device)
        {
            return device.VendorID == FeatureVendorId && device.ProductID == FeatureProductId;
        }

        /// <summary>
        /// Favours interfaces that can be written to. Example: a receiver interface with feature
        /// length 520, input 64, no output and no collection marker scores 3 + 2 + 20 = 25. A
        /// collection interface with output and input scores 4 + 2 - 2 = 4. The +20 bonuses use the
        /// same size gates as TryReadDirect and the 520-byte buffer of TryReadFeatureBattery.
        /// </summary>
        private static int GetInterfaceScore(HidDevice device)
        {
            var score = 0;
            if (device.GetMaxOutputReportLength() > 0)
            {
                score += 4;
            }

            if (device.GetMaxFeatureReportLength() > 0)
            {
                score += 3;
            }

            if (device.GetMaxInputReportLength() > 0)
            {
                score += 2;
            }

            if (DeviceProtocol4.IsK7OrG98(device.VendorID, device.ProductID)
                && device.GetMaxOutputReportLength() >= 64
                && device.GetMaxInputReportLength() >= 21)
            {
                score += 20;
            }

            if (DeviceProtocol4.IsAnyDongle(device.VendorID, device.ProductID) && device.GetMaxFeatureReportLength() >= 520)
            {
                score += 20;
            }

            if (IsColInterface(device))
            {
                score -= 2;
            }

            return score;
        }

        /// <summary>
        /// Same ranking as SortInterfaceDevices, except the remembered path comes first and there
        /// is no path filtering or id tie-breaker.
        /// </summary>
        private static IEnumerable<HidDevice> OrderByPreferredPath(IEnumerable<HidDevice> devices, ProbeState state)
        {
            return devices
                .OrderByDescending(device => string.Equals(device.DevicePath, state.PreferredDevicePath, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(device => GetInterfaceScore(device))
                .ThenBy(device => IsColInterface(device))
                .ThenBy(device => GetInterfaceNumber(device))
                .ThenBy(device => GetCollectionNumber(device))
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Paths containing this marker rank after others with an equal score.
        /// </summary>
        private static bool IsColInterface(HidDevice device)
        {
            var path = device.DevicePath ?? string.Empty;
            return path.IndexOf(Strings.GetString9507(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static int GetInterfaceNumber(HidDevice device)
        {
            return TryParseNumberAfter(device.DevicePath, Strings.GetString7297(), out var number) ? number : int.MaxValue;
        }

        private static int GetCollectionNumber(HidDevice device)
        {
            return TryParseNumberAfter(device.DevicePath, Strings.GetString4348(), out var number) ? number : int.MaxValue;
        }

        /// <summary>
        /// Parses the decimal digits right after the first case-insensitive match of the marker.
        /// Example: with marker X and a path containing X07&amp;, the digits 07 yield 7. No marker,
        /// no digits or an overflowing digit run return false, which callers map to int.MaxValue.
        /// </summary>
        private static bool TryParseNumberAfter(string path, string marker, out int value)
        {
            value = int.MaxValue;
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var markerIndex = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                return false;
            }

            var start = markerIndex + marker.Length;
            var end = start;
            while (end < path.Length && char.IsDigit(path[end]))
            {
                end++;
            }

            if (end == start)
            {
                return false;
            }

            return int.TryParse(path.Substring(start, end - start), out value);
        }

        /// <summary>
        /// Tries the remembered protocol on each interface in preferred order, and the first
        /// success records that interface's path and ids in the state. The first candidate alone
        /// gets one retry, after a 120 ms settle, when its failure was slow and it has output or
        /// feature reports.
        /// </summary>
        private static bool TryReadBattery(IReadOnlyList<HidDevice> devices, ProbeState state, CancellationToken cancellationToken, out int battery, out bool isOffline, out bool isCharging, out bool isCached)
        {
            battery = -1;
            isOffline = false;
            isCharging = false;
            isCached = false;
            var candidates = OrderByPreferredPath(devices, state).ToList();
            for (var index = 0; index < candidates.Count; index++)
            {
                var device = candidates[index];
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var stopwatch = Stopwatch.StartNew();
                if (TryReadWithProtocol(device, state, cancellationToken, out battery, out isOffline, out isCharging, out isCached))
                {
                    state.PreferredDevicePath = device.DevicePath ?? string.Empty;
                    state.VendorId = device.VendorID;
                    state.ProductId = device.ProductID;
                    return true;
                }

                var elapsed = stopwatch.ElapsedMilliseconds;
                if (index == 0 && ShouldRetryAfterSlowRead(device, elapsed))
                {
                    Logger.Info($"{Strings.GetString10553()}{RetrySettleDelayMs}{Strings.GetString10554()}{device.DevicePath}{Strings.GetString4547()}{elapsed}{Strings.GetString3389()}{state.Protocol}");
                    WaitBeforeRetry(cancellationToken);
                    stopwatch.Restart();
                    if (TryReadWithProtocol(device, state, cancellationToken, out battery, out isOffline, out isCharging, out isCached))
                    {
                        state.PreferredDevicePath = device.DevicePath ?? string.Empty;
                        state.VendorId = device.VendorID;
                        state.ProductId = device.ProductID;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same traversal and retry rule as TryReadBattery, but each interface runs the full
        /// detection chain. On success the protocol comes back through the out parameter and the
        /// caller stores it.
        /// </summary>
        private static bool TryDetectProtocol(IReadOnlyList<HidDevice> devices, ProbeState state, CancellationToken cancellationToken, out ProbeProtocol protocol, out int battery, out bool isOffline, out bool isCharging, out bool isCached)
        {
            protocol = ProbeProtocol.Unknown;
            battery = -1;
            isOffline = false;
            isCharging = false;
            isCached = false;
            var candidates = OrderByPreferredPath(devices, state).ToList();
            for (var index = 0; index < candidates.Count; index++)
            {
                var device = candidates[index];
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var stopwatch = Stopwatch.StartNew();
                if (TryDetectProtocolOnDevice(device, state, cancellationToken, out protocol, out battery, out isOffline, out isCharging, out isCached))
                {
                    state.PreferredDevicePath = device.DevicePath ?? string.Empty;
                    state.VendorId = device.VendorID;
                    state.ProductId = device.ProductID;
                    return true;
                }

                var elapsed = stopwatch.ElapsedMilliseconds;
                if (index == 0 && ShouldRetryAfterSlowRead(device, elapsed))
                {
                    Logger.Info($"{Strings.GetString10555()}{RetrySettleDelayMs}{Strings.GetString10554()}{device.DevicePath}{Strings.GetString4547()}{elapsed}");
                    WaitBeforeRetry(cancellationToken);
                    stopwatch.Restart();
                    if (TryDetectProtocolOnDevice(device, state, cancellationToken, out protocol, out battery, out isOffline, out isCharging, out isCached))
                    {
                        state.PreferredDevicePath = device.DevicePath ?? string.Empty;
                        state.VendorId = device.VendorID;
                        state.ProductId = device.ProductID;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Example: a 620 ms failure on an interface with output length 65 earns a retry. A 300 ms
        /// failure, or a slow failure on an input-only interface, does not.
        /// </summary>
        private static bool ShouldRetryAfterSlowRead(HidDevice device, long elapsedMilliseconds)
        {
            if (elapsedMilliseconds < SlowReadThresholdMs)
            {
                return false;
            }

            return device.GetMaxOutputReportLength() > 0 || device.GetMaxFeatureReportLength() > 0;
        }

        /// <summary>
        /// Checks cancellation and pause both before and after the sleep, so a request made during
        /// the 120 ms is seen before the retry starts.
        /// </summary>
        private static void WaitBeforeRetry(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            Thread.Sleep(RetrySettleDelayMs);
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
        }

        /// <summary>
        /// Name precedence: the variant name parsed from the device id, then the protocol table's
        /// device name, then the HID product name, then a formatted fallback with vendor and
        /// product ids. Product-name failures are ignored, except PauseBlockedException.
        /// </summary>
        private static string ResolveDisplayName(HidDevice device, string deviceId)
        {
            var variantName = DeviceProtocol4.NameOf(DeviceProtocol4.ParseVariant(deviceId));
            if (!string.IsNullOrWhiteSpace(variantName))
            {
                return variantName;
            }

            var deviceName = DeviceProtocol4.GetDeviceName(device.VendorID, device.ProductID);
            if (!string.IsNullOrWhiteSpace(deviceName))
            {
                return deviceName;
            }

            try
            {
                var productName = device.GetProductName();
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    return productName;
                }
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
            }

            return $"{Strings.GetString10557()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString6265()}{device.ProductID.ToString(Strings.GetString824())}{Strings.StringAt687()}";
        }

        /// <summary>
        /// Order matters: each recognised family returns after its own read and never reaches the
        /// generic chain at the end. Plain devices are left to the R9 path. Variant-A devices try
        /// the vendor read only when the state's id already names a variant; otherwise they
        /// continue to the receiver and generic checks.
        /// </summary>
        private static bool TryDetectProtocolOnDevice(HidDevice device, ProbeState state, CancellationToken cancellationToken, out ProbeProtocol protocol, out int battery, out bool isOffline, out bool isCharging, out bool isCached)
        {
            protocol = ProbeProtocol.Unknown;
            battery = -1;
            isOffline = false;
            isCharging = false;
            isCached = false;

            if (DeviceProtocol4.IsPlainDevice(device.VendorID, device.ProductID))
            {
                return false;
            }

            // IsK99V1 interfaces are read only on the report layout IsHandshake accepts; other
            // interfaces of the same device fail here without I/O.
            if (DeviceProtocol4.IsK99V1(device.VendorID, device.ProductID))
            {
                if (!DeviceProtocol4.IsHandshake(device.GetMaxInputReportLength(), device.GetMaxOutputReportLength()))
                {
                    return false;
                }

                if (TryReadLevelReply(device, cancellationToken, out battery, out isCharging, false))
                {
                    protocol = ProbeProtocol.Feature;
                    return true;
                }

                return false;
            }

            if (DeviceProtocol4.IsK7OrG98(device.VendorID, device.ProductID))
            {
                if (TryReadDirect(device, state, cancellationToken, out battery, out isCharging))
                {
                    protocol = ProbeProtocol.Direct;
                    return true;
                }

                return false;
            }

            if (DeviceProtocol4.IsMchoseVariantA(device.VendorID, device.ProductID)
                && DeviceProtocol4.ParseVariant(state.DeviceId) != DeviceVariant.Unknown)
            {
                if (TryReadLevelReply(device, cancellationToken, out battery, out isCharging, true))
                {
                    protocol = ProbeProtocol.Vendor;
                    return true;
                }

                return false;
            }

            if (DeviceProtocol4.IsAnyDongle(device.VendorID, device.ProductID))
            {
                // The feature read carries no charge flag, so success is reported as charging, as
                // TryReadVendor also does.
                if (TryReadFeatureBattery(device, out battery))
                {
                    isCharging = true;
                    protocol = ProbeProtocol.Vendor;
                    return true;
                }

                return false;
            }

            if (IsDualDevice(device))
            {
                if (TryReadDual(device, state, cancellationToken, out battery, out isCharging, out isCached))
                {
                    protocol = ProbeProtocol.Dual;
                    return true;
                }

                return false;
            }

            if (IsFeatureDevice(device))
            {
                if (TryReadLevelReply(device, cancellationToken, out battery, out isCharging, false))
                {
                    protocol = ProbeProtocol.Feature;
                    return true;
                }

                return false;
            }

            // Generic chain for unrecognised devices: level reply, then output, then handshake.
            // The first success names the protocol.
            if (TryReadLevelReply(device, cancellationToken, out battery, out isCharging, false))
            {
                protocol = ProbeProtocol.Feature;
                return true;
            }

            if (TryReadOutput(device, cancellationToken, out battery, out isOffline, out isCharging))
            {
                protocol = ProbeProtocol.Output;
                return true;
            }

            if (TryReadHandshake(device, cancellationToken, out battery, out isOffline, out isCharging))
            {
                protocol = ProbeProtocol.Handshake;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Dispatches to the read for the remembered protocol; Unknown and Legacy read nothing and
        /// return false.
        /// </summary>
        private static bool TryReadWithProtocol(HidDevice device, ProbeState state, CancellationToken cancellationToken, out int battery, out bool isOffline, out bool isCharging, out bool isCached)
        {
            battery = -1;
            isOffline = false;
            isCharging = false;
            isCached = false;
            return state.Protocol switch
            {
                ProbeProtocol.Feature => TryReadLevelReply(device, cancellationToken, out battery, out isCharging, false),
                ProbeProtocol.Dual => TryReadDual(device, state, cancellationToken, out battery, out isCharging, out isCached),
                ProbeProtocol.Output => TryReadOutput(device, cancellationToken, out battery, out isOffline, out isCharging),
                ProbeProtocol.Handshake => TryReadHandshake(device, cancellationToken, out battery, out isOffline, out isCharging),
                ProbeProtocol.Vendor => TryReadVendor(device, cancellationToken, out battery, out isCharging),
                ProbeProtocol.Direct => TryReadDirect(device, state, cancellationToken, out battery, out isCharging),
                _ => false
            };
        }

        /// <summary>
        /// Direct read for IsK7OrG98 interfaces with output of at least 64 and input of at least
        /// 21. For outputs longer than 64, both report-ID prefix choices are tried, the remembered
        /// one first, and the winning choice is stored in FourDKeyboardPrependReportId.
        /// </summary>
        private static bool TryReadDirect(HidDevice device, ProbeState state, CancellationToken cancellationToken, out int battery, out bool isCharging)
        {
            battery = -1;
            isCharging = false;
            var inputLength = device.GetMaxInputReportLength();
            var outputLength = device.GetMaxOutputReportLength();
            var path = device.DevicePath ?? string.Empty;
            var name = DeviceProtocol4.GetDeviceName(device.VendorID, device.ProductID) ?? Strings.GetString10558();

            if (!DeviceProtocol4.IsK7OrG98(device.VendorID, device.ProductID) || outputLength < 64 || inputLength < 21)
            {
                Logger.Info($"{Strings.GetString10559()}{name}{Strings.GetString10560()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString6265()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString3324()}{inputLength}{Strings.GetString3323()}{outputLength}{Strings.GetString2327()}{path}");
                return false;
            }

            bool[] prependOptions;
            if (outputLength > 64)
            {
                // Null or false tries without a prefix first. For example, output length 65 with
                // nothing remembered gives { false, true }.
                prependOptions = state.FourDKeyboardPrependReportId == true
                    ? new[] { true, false }
                    : new[] { false, true };
            }
            else
            {
                prependOptions = new[] { false };
            }

            try
            {
                using var stream = device.Open();
                stream.ReadTimeout = 150;
                foreach (var prependReportId in prependOptions)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    var request = DeviceProtocol4.BuildRequestFor(device.VendorID, device.ProductID, prependReportId, outputLength);
                    Logger.Info($"{Strings.GetString10559()}{name}{Strings.GetString10562()}{prependReportId}{Strings.GetString3324()}{inputLength}{Strings.GetString3323()}{outputLength}{Strings.GetString2327()}{path}{Strings.GetString5052()}{BitConverter.ToString(request)}");
                    try
                    {
                        stream.Write(request);
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                        Logger.Info($"{Strings.GetString10559()}{name}{Strings.GetString10563()}{prependReportId}{Strings.GetString2327()}{path}{Strings.GetString3313()}{ex.Message}");
                        // A rejected write moves on to the other prefix choice on the same open
                        // stream.
                        continue;
                    }

                    var stopwatch = Stopwatch.StartNew();
                    var attempt = 0;
                    while (stopwatch.ElapsedMilliseconds < ReadResponseDelayMs)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        attempt++;
                        // The buffer is at least 65 bytes, even when the reported input length is
                        // smaller.
                        var buffer = new byte[Math.Max(inputLength, 65)];
                        try
                        {
                            var read = stream.Read(buffer, 0, buffer.Length);
                            var data = buffer.AsSpan(0, Math.Max(read, 0));
                            Logger.Info($"{Strings.GetString10559()}{name}{Strings.GetString10564()}{attempt}{Strings.GetString3307()}{read}{Strings.GetString5052()}{BitConverter.ToString(data.ToArray())}");
                            // Frames that don't parse are skipped until the window ends.
                            if (!DeviceProtocol4.TryParseFor(device.VendorID, device.ProductID, data, out battery, out isCharging, out var offset))
                            {
                                continue;
                            }

                            state.FourDKeyboardPrependReportId = prependReportId;
                            Logger.Info($"{Strings.GetString10559()}{name}{Strings.GetString10565()}{battery}{Strings.GetString10566()}{isCharging}{Strings.GetString6500()}{offset}{Strings.GetString10567()}{prependReportId}");
                            return true;
                        }
                        catch (TimeoutException)
                        {
                            Logger.Info($"{Strings.GetString10559()}{name}{Strings.GetString9427()}{attempt}{Strings.GetString10567()}{prependReportId}");
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(Strings.GetString10559() + name + Strings.GetString10568() + ex.Message);
            }

            return false;
        }

        private static bool TryReadVendor(HidDevice device, CancellationToken cancellationToken, out int battery, out bool isCharging)
        {
            battery = -1;
            isCharging = false;
            if (DeviceProtocol4.IsMchoseVariantA(device.VendorID, device.ProductID))
            {
                return TryReadLevelReply(device, cancellationToken, out battery, out isCharging, true);
            }

            if (DeviceProtocol4.IsAnyDongle(device.VendorID, device.ProductID))
            {
                var success = TryReadFeatureBattery(device, out battery);
                isCharging = success;
                return success;
            }

            return false;
        }

        /// <summary>
        /// Sends the init packet as a feature report, then fetches feature report 6 into a buffer
        /// of at least 520 bytes; byte 0 of that buffer names the report ID for GetFeature. Only
        /// the first 16 bytes are logged.
        /// </summary>
        private static bool TryReadFeatureBattery(HidDevice device, out int battery)
        {
            battery = -1;
            var request = DeviceProtocol4.BuildInitPacket();
            Logger.Info($"{Strings.GetString10569()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString9615()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString7307()}{device.GetMaxFeatureReportLength()}{Strings.GetString7327()}{device.DevicePath}");
            try
            {
                using var stream = device.Open();
                stream.SetFeature(request);
                var response = new byte[Math.Max(device.GetMaxFeatureReportLength(), 520)];
                response[0] = 6;
                stream.GetFeature(response);
                Logger.Info(Strings.GetString10571() + BitConverter.ToString(response, 0, Math.Min(response.Length, 16)));
                if (!DeviceProtocol4.TryParseBatteryLevel(response, out battery))
                {
                    Logger.Info(Strings.GetString10572());
                    return false;
                }

                Logger.Info($"{Strings.GetString10573()}{battery}{Strings.GetString10574()}{device.ProductID.ToString(Strings.GetString824())}{Strings.StringAt687()}");
                return true;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(Strings.GetString10575() + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the query, then polls 20-byte reports for the read window. A pre-battery
        /// signature aborts the attempt, and so does a final-header frame unless skipFinalHeader is
        /// set, in which case the frame is skipped. Frames shorter than 20 bytes are ignored, and
        /// the first frame TryParseLevelReply accepts wins.
        /// </summary>
        private static bool TryReadLevelReply(HidDevice device, CancellationToken cancellationToken, out int battery, out bool isCharging, bool skipFinalHeader = false)
        {
            battery = -1;
            isCharging = false;
            var request = DeviceProtocol4.BuildQueryPacket();
            var description = $"{Strings.GetString6271()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString9615()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString9616()}{device.DevicePath}";

            // Repeats the layout check from TryDetectProtocolOnDevice, because the Feature
            // protocol can also be dispatched from TryReadWithProtocol on any interface of the
            // group.
            if (DeviceProtocol4.IsK99V1(device.VendorID, device.ProductID)
                && !DeviceProtocol4.IsHandshake(device.GetMaxInputReportLength(), device.GetMaxOutputReportLength()))
            {
                Logger.Info($"{Strings.GetString10576()}{device.GetMaxInputReportLength()}{Strings.GetString3323()}{device.GetMaxOutputReportLength()}{Strings.GetString2327()}{device.DevicePath}");
                return false;
            }

            Logger.Info(Strings.GetString10578());
            Logger.Info(Strings.GetString10579() + description);
            Logger.Info(Strings.GetString10580() + BitConverter.ToString(request));
            try
            {
                using var stream = device.Open();
                // A 150 ms timeout per read lets the loop recheck elapsed time and cancellation
                // between reads.
                stream.ReadTimeout = 150;
                stream.Write(request);
                var stopwatch = Stopwatch.StartNew();
                var attempt = 0;
                while (stopwatch.ElapsedMilliseconds < ReadResponseDelayMs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    attempt++;
                    var buffer = new byte[20];
                    try
                    {
                        var read = stream.Read(buffer, 0, buffer.Length);
                        Logger.Info($"{Strings.GetString10581()}{attempt}{Strings.GetString3307()}{read}{Strings.GetString9084()}{BitConverter.ToString(buffer)}");
                        var data = buffer.Take(Math.Max(read, 0)).ToArray();

                        if (BatteryPacketSignatures.TryParsePreBatteryPacket(data, out var signature, out var signatureOffset))
                        {
                            Logger.Info($"{Strings.GetString10582()}{signature}{Strings.GetString10583()}{signatureOffset}{Strings.GetString5052()}{BitConverter.ToString(data)}");
                            return false;
                        }

                        if (BatteryPacketSignatures.TryParseFinalBatteryHeader(data, out var headerOffset))
                        {
                            if (skipFinalHeader)
                            {
                                Logger.Info($"{Strings.GetString10584()}{headerOffset}{Strings.GetString5052()}{BitConverter.ToString(data)}");
                                continue;
                            }

                            Logger.Info($"{Strings.GetString10585()}{headerOffset}{Strings.GetString5052()}{BitConverter.ToString(data)}");
                            return false;
                        }

                        if (read < 20)
                        {
                            continue;
                        }

                        if (DeviceProtocol4.TryParseLevelReply(data, out var level, out var charging))
                        {
                            battery = level;
                            // Receiver-pair devices always report charging, whatever the frame's
                            // own flag says.
                            isCharging = charging || DeviceProtocol4.IsReceiverPair(device.VendorID, device.ProductID);
                            Logger.Info($"{Strings.GetString10586()}{battery}{Strings.GetString10587()}{data[6].ToString(Strings.GetString2834())}{Strings.GetString10123()}{isCharging}");
                            return true;
                        }

                        if (buffer[0] == 0x13 && buffer[1] == 0x4A)
                        {
                            Logger.Info($"{Strings.GetString10588()}{buffer[5]}");
                        }
                        else
                        {
                            Logger.Info($"{Strings.GetString10589()}{buffer[0].ToString(Strings.GetString2834())}{Strings.GetString10590()}{buffer[1].ToString(Strings.GetString2834())}");
                        }
                    }
                    catch (TimeoutException)
                    {
                        Logger.Info($"{Strings.GetString10591()}{attempt}{Strings.StringAt687()}");
                    }
                }

                Logger.Info($"{Strings.GetString10592()}{attempt}");
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(Strings.GetString10593() + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Writes the handshake request and polls 64-byte reports. A frame needs at least 4 bytes
        /// and the 55 65 header. Byte 2 is the level, skipped when over 100, and byte 3 the status:
        /// 0 means charging and 0x1A offline. Example: 55-65-4B-00 gives 75 and charging;
        /// 55-65-32-1A gives 50 offline, which ToReportedLevel reports as -1.
        /// </summary>
        private static bool TryReadOutput(HidDevice device, CancellationToken cancellationToken, out int battery, out bool isOffline, out bool isCharging)
        {
            battery = -1;
            isOffline = false;
            isCharging = false;
            var request = DeviceProtocol4.BuildHandshake();
            var description = $"{Strings.GetString6271()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString9615()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString9616()}{device.DevicePath}";
            Logger.Info(Strings.GetString10594());
            Logger.Info(Strings.GetString10596() + description);
            Logger.Info(Strings.GetString10597() + BitConverter.ToString(request));
            try
            {
                using var stream = device.Open();
                stream.ReadTimeout = 150;
                stream.Write(request);
                var stopwatch = Stopwatch.StartNew();
                var attempt = 0;
                while (stopwatch.ElapsedMilliseconds < ReadResponseDelayMs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    attempt++;
                    var buffer = new byte[64];
                    try
                    {
                        var read = stream.Read(buffer, 0, buffer.Length);
                        Logger.Info($"{Strings.GetString10598()}{attempt}{Strings.GetString3307()}{read}{Strings.GetString9084()}{BitConverter.ToString(buffer)}");
                        if (read < 4)
                        {
                            continue;
                        }

                        if (buffer[0] == 0x55 && buffer[1] == 0x65)
                        {
                            var level = buffer[2];
                            if (level > 100)
                            {
                                Logger.Info($"{Strings.GetString10599()}{level}");
                                continue;
                            }

                            var status = buffer[3];
                            isCharging = status == 0;
                            isOffline = status == 0x1A;
                            Logger.Info($"{Strings.GetString10600()}{level}{Strings.GetString10601()}{status.ToString(Strings.GetString2834())}{Strings.GetString10123()}{isCharging}{Strings.GetString10602()}{isOffline}");
                            battery = level;
                            return true;
                        }

                        Logger.Info($"{Strings.GetString10603()}{buffer[0].ToString(Strings.GetString2834())}{Strings.GetString10604()}{buffer[1].ToString(Strings.GetString2834())}");
                    }
                    catch (TimeoutException)
                    {
                        Logger.Info($"{Strings.GetString10605()}{attempt}{Strings.StringAt687()}");
                    }
                }

                Logger.Info($"{Strings.GetString10606()}{attempt}");
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(Strings.GetString10607() + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// The request carries a report-ID prefix when max output is 65 or more. TryParseDualReport
        /// checks each reply and may update the remembered level or return it as cached.
        /// </summary>
        private static bool TryReadDual(HidDevice device, ProbeState state, CancellationToken cancellationToken, out int battery, out bool isCharging, out bool isCached)
        {
            battery = -1;
            isCharging = false;
            isCached = false;
            var outputLength = device.GetMaxOutputReportLength();
            var prependReportId = outputLength >= 65;
            var request = DeviceProtocol4.BuildConfigPacket(prependReportId);
            var description = $"{Strings.GetString6271()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString9615()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString9616()}{device.DevicePath}";
            Logger.Info(Strings.GetString10608());
            Logger.Info(Strings.GetString10610() + description);
            Logger.Info($"{Strings.GetString10611()}{prependReportId}{Strings.GetString10612()}{outputLength}");
            Logger.Info(Strings.GetString10613() + BitConverter.ToString(request));
            try
            {
                using var stream = device.Open();
                stream.ReadTimeout = 150;
                stream.Write(request);
                var stopwatch = Stopwatch.StartNew();
                var attempt = 0;
                while (stopwatch.ElapsedMilliseconds < ReadResponseDelayMs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    attempt++;
                    var bufferLength = Math.Max(device.GetMaxInputReportLength(), 64);
                    var buffer = new byte[bufferLength];
                    try
                    {
                        var read = stream.Read(buffer, 0, buffer.Length);
                        Logger.Info($"{Strings.GetString10614()}{attempt}{Strings.GetString3307()}{read}{Strings.GetString9084()}{BitConverter.ToString(buffer)}");
                        if (TryParseDualReport(buffer, read, state, out battery, out isCharging, out isCached, out var offset, out var rejectReason))
                        {
                            Logger.Info($"{Strings.GetString10615()}{battery}{Strings.GetString10123()}{isCharging}{Strings.GetString10616()}{isCached}{Strings.GetString6500()}{offset}");
                            return true;
                        }

                        if (!string.IsNullOrWhiteSpace(rejectReason))
                        {
                            Logger.Info(Strings.GetString10617() + rejectReason);
                        }
                    }
                    catch (TimeoutException)
                    {
                        Logger.Info($"{Strings.GetString10618()}{attempt}{Strings.StringAt687()}");
                    }
                }

                Logger.Info($"{Strings.GetString10619()}{attempt}");
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(Strings.GetString10620() + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Makes up to three pair-response attempts with 80 ms between them. Devices that
        /// SupportsSyncFallback accepts then get one sync-exchange read: three misses on the
        /// handshake vendor/product pair fall through to TryReadSync.
        /// </summary>
        private static bool TryReadHandshake(HidDevice device, CancellationToken cancellationToken, out int battery, out bool isOffline, out bool isCharging)
        {
            battery = -1;
            isOffline = false;
            isCharging = false;
            var description = $"{Strings.GetString6271()}{device.VendorID.ToString(Strings.GetString824())}{Strings.GetString9615()}{device.ProductID.ToString(Strings.GetString824())}{Strings.GetString9616()}{device.DevicePath}";
            Logger.Info(Strings.GetString10621());
            Logger.Info(Strings.GetString10623() + description);
            var attempts = Set15Key2RetryTotalAttempts;
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                if (TryReadPairResponse(device, cancellationToken, out battery, out isOffline, out isCharging))
                {
                    return true;
                }

                if (attempt < attempts)
                {
                    Logger.Info($"{Strings.GetString10624()}{attempt + 1}{Strings.GetString823()}{attempts}{Strings.GetString10625()}{Set15Key2RetryDelayMs}{Strings.GetString3597()}");
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    Thread.Sleep(Set15Key2RetryDelayMs);
                }
            }

            if (!SupportsSyncFallback(device))
            {
                return false;
            }

            Logger.Info($"{Strings.GetString10626()}{attempts}{Strings.GetString10627()}");
            return TryReadSync(device, cancellationToken, out battery, out isCharging);
        }

        /// <summary>
        /// Any device whose vendor ID equals the Product41KFeaturePid value qualifies regardless of
        /// product, plus the one handshake vendor/product pair.
        /// </summary>
        private static bool SupportsSyncFallback(HidDevice device)
        {
            if (device.VendorID == Product41KFeaturePid)
            {
                return true;
            }

            return device.VendorID == HandshakeVendorId && device.ProductID == HandshakeProductId;
        }

        /// <summary>
        /// Opens a stream, sends the pair packet and the command as feature reports 50 ms apart,
        /// then polls 65-byte reports for up to 2.5 s. A matching frame starts 13 1D. Status FD
        /// means offline with battery 0; otherwise the level is 255 minus byte 5 and must fall in
        /// 0..100.
        /// </summary>
        private static bool TryReadPairResponse(HidDevice device, CancellationToken cancellationToken, out int battery, out bool isOffline, out bool isCharging)
        {
            battery = -1;
            isOffline = false;
            isCharging = false;
            var pairRequest = DeviceProtocol4.BuildPairPacket(0x11, 21, 0xF9);
            var commandRequest = DeviceProtocol4.BuildCommand(0x97);
            Logger.Info(Strings.GetString10628() + BitConverter.ToString(pairRequest) + Strings.GetString10629() + BitConverter.ToString(commandRequest));
            try
            {
                using var stream = device.Open();
                stream.ReadTimeout = 150;
                // Both feature writes go out before any read; a failing write lands in the outer
                // catch and ends this attempt.
                stream.SetFeature(pairRequest);
                Logger.Info(Strings.GetString10631());
                Thread.Sleep(50);
                stream.SetFeature(commandRequest);
                Logger.Info(Strings.GetString10632());

                var stopwatch = Stopwatch.StartNew();
                var attempt = 0;
                while (stopwatch.ElapsedMilliseconds < Set3WiredResponseWindowMs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    attempt++;
                    var buffer = new byte[65];
                    try
                    {
                        var read = stream.Read(buffer, 0, buffer.Length);
                        Logger.Info($"{Strings.GetString10633()}{attempt}{Strings.GetString3307()}{read}{Strings.GetString9084()}{BitConverter.ToString(buffer)}");
                        // Frames of five bytes or fewer are ignored, so bytes 3 to 5 exist below.
                        if (read <= 5)
                        {
                            continue;
                        }

                        if (read > 4)
                        {
                            // The charge flag is taken from byte 4 before the header check, for
                            // every frame longer than five bytes.
                            isCharging = buffer[4] == 0xFE;
                        }

                        if (buffer[0] == 0x13 && buffer[1] == 0x1D)
                        {
                            var status = read > 3 ? buffer[3] : (byte)0;
                            isOffline = status == 0xFD;
                            if (isOffline)
                            {
                                battery = 0;
                                Logger.Info($"{Strings.GetString10634()}{status.ToString(Strings.GetString2834())}{Strings.GetString10123()}{isCharging}");
                                return true;
                            }

                            var raw = buffer[5];
                            // Example: byte 5 = 0xCD (205) gives 50. A byte 5 below 155 gives a
                            // level above 100, which is logged and skipped.
                            var level = 255 - raw;
                            if (level >= 0 && level <= 100)
                            {
                                battery = level;
                                Logger.Info($"{Strings.GetString10635()}{level}{Strings.GetString10636()}{status.ToString(Strings.GetString2834())}{Strings.GetString10637()}{raw}{Strings.GetString10123()}{isCharging}{Strings.StringAt687()}");
                                return true;
                            }

                            Logger.Info($"{Strings.GetString10638()}{level}{Strings.GetString10637()}{raw}");
                        }
                        else
                        {
                            Logger.Info($"{Strings.GetString10639()}{buffer[0].ToString(Strings.GetString2834())}{Strings.GetString10590()}{buffer[1].ToString(Strings.GetString2834())}");
                        }
                    }
                    catch (TimeoutException)
                    {
                        Logger.Info($"{Strings.GetString10640()}{attempt}{Strings.StringAt687()}");
                    }
                }

                Logger.Info($"{Strings.GetString10641()}{attempt}");
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(Strings.GetString10642() + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Uses one stream for up to three rounds. Each round writes the sync packet and reads one
        /// ack; on a valid ack it writes the setup packet and reads one reply. Each read is a
        /// single 150 ms attempt, and failed rounds sleep 80 ms except the last.
        /// </summary>
        private static bool TryReadSync(HidDevice device, CancellationToken cancellationToken, out int battery, out bool isCharging)
        {
            battery = -1;
            isCharging = false;
            var syncRequest = DeviceProtocol4.BuildSyncPacket();
            var setupRequest = DeviceProtocol4.BuildSetupPacket();
            Logger.Info(Strings.GetString10643() + BitConverter.ToString(syncRequest) + Strings.GetString10629() + BitConverter.ToString(setupRequest));
            try
            {
                using var stream = device.Open();
                stream.ReadTimeout = 150;
                for (var attempt = 1; attempt <= Set15Key2RetryTotalAttempts; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    Logger.Info($"{Strings.GetString10645()}{attempt}{Strings.GetString823()}{Set15Key2RetryTotalAttempts}{Strings.GetString10646()}");
                    stream.Write(syncRequest);
                    if (!TryReadSyncAck(stream, out var ackLength))
                    {
                        Logger.Info($"{Strings.GetString10647()}{attempt}{Strings.GetString3307()}{ackLength}{Strings.StringAt687()}");
                        if (attempt < Set15Key2RetryTotalAttempts)
                        {
                            Thread.Sleep(Set15Key2RetryDelayMs);
                        }
                    }
                    else
                    {
                        Logger.Info($"{Strings.GetString10645()}{attempt}{Strings.GetString823()}{Set15Key2RetryTotalAttempts}{Strings.GetString10648()}");
                        stream.Write(setupRequest);
                        if (TryReadSetupReply(stream, out battery, out isCharging, out var replyLength))
                        {
                            Logger.Info($"{Strings.GetString10649()}{battery}{Strings.GetString10566()}{isCharging}");
                            return true;
                        }

                        Logger.Info($"{Strings.GetString10650()}{attempt}{Strings.GetString3307()}{replyLength}{Strings.StringAt687()}");
                        if (attempt < Set15Key2RetryTotalAttempts)
                        {
                            Thread.Sleep(Set15Key2RetryDelayMs);
                        }
                    }
                }

                Logger.Info($"{Strings.GetString10651()}{Set15Key2RetryTotalAttempts}");
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(Strings.GetString10652() + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// A single read of up to 65 bytes. Success needs more than one byte and the AA 03 header
        /// at offset 0 or 1; a timeout returns false with length 0.
        /// </summary>
        private static bool TryReadSyncAck(HidStream stream, out int length)
        {
            length = 0;
            var buffer = new byte[65];
            try
            {
                length = stream.Read(buffer, 0, buffer.Length);
                Logger.Info(Strings.GetString10653() + BitConverter.ToString(buffer));
                if (length <= 1)
                {
                    return false;
                }

                if (!TryFindHeader(buffer, length, 0xAA, 0x03, out var offset))
                {
                    return false;
                }

                Logger.Info($"{Strings.GetString10655()}{offset}");
                return true;
            }
            catch (TimeoutException)
            {
                Logger.Info(Strings.GetString10656());
                return false;
            }
        }

        /// <summary>
        /// Reply layout relative to the header offset: AA 30 A5, bytes 5 to 7 equal to 1, the level
        /// at 8 (at most 100) and the charge flag at 9 (1 means charging). Example with offset 1:
        /// length must be at least 11, the level sits at index 9 and the flag at index 10.
        /// </summary>
        private static bool TryReadSetupReply(HidStream stream, out int battery, out bool isCharging, out int length)
        {
            battery = -1;
            isCharging = false;
            length = 0;
            var buffer = new byte[65];
            try
            {
                length = stream.Read(buffer, 0, buffer.Length);
                Logger.Info(Strings.GetString10657() + BitConverter.ToString(buffer));
                if (!TryFindHeader(buffer, length, 0xAA, 0x30, out var offset))
                {
                    return false;
                }

                // offset + 9 must lie within the bytes read, so the charge flag is readable.
                if (offset + 9 >= length)
                {
                    return false;
                }

                if (buffer[offset] != 0xAA || buffer[offset + 1] != 0x30 || buffer[offset + 2] != 0xA5)
                {
                    return false;
                }

                if (buffer[offset + 5] != 1 || buffer[offset + 6] != 1 || buffer[offset + 7] != 1)
                {
                    return false;
                }

                var level = buffer[offset + 8];
                if (level > 100)
                {
                    return false;
                }

                var chargeFlag = buffer[offset + 9];
                isCharging = chargeFlag == 1;
                battery = level;
                Logger.Info($"{Strings.GetString10659()}{offset}{Strings.GetString10660()}{chargeFlag.ToString(Strings.GetString2834())}");
                return true;
            }
            catch (TimeoutException)
            {
                Logger.Info(Strings.GetString10661());
                return false;
            }
        }

        private static bool IsDualDevice(HidDevice device)
        {
            return device.VendorID == Product41KFeaturePid
                   && (device.ProductID == DualProductId || device.ProductID == DualProductIdAlt);
        }

        /// <summary>
        /// Accepts the frame at offset 0 or 1, that is, with or without a leading report-ID byte. A
        /// match needs AA 05 00 at the start and 38 four bytes in, with the level 40 bytes in; a
        /// fourth byte other than A5 is only logged. Level E4 means charging with no level: the
        /// remembered level is returned as cached, or -1 if none exists.
        /// </summary>
        private static bool TryParseDualReport(byte[] data, int length, ProbeState state, out int battery, out bool isCharging, out bool isCached, out int offset, out string rejectReason)
        {
            battery = -1;
            isCharging = false;
            isCached = false;
            offset = -1;
            rejectReason = string.Empty;

            foreach (var start in new[] { 0, 1 })
            {
                var markerIndex = start + 4;
                var levelIndex = start + 40;
                // Example: with a prefix byte, data[1..3] = AA 05 00, data[5] = 38 and data[41] =
                // 0x3C yields 60; the frame must then be at least 42 bytes.
                if (length > levelIndex
                    && markerIndex < length
                    && data[start] == 0xAA
                    && data[start + 1] == 0x05
                    && data[start + 2] == 0x00
                    && data[markerIndex] == 0x38)
                {
                    offset = start;
                    var header = data[start + 3];
                    if (header != 0xA5)
                    {
                        Logger.Info($"{Strings.GetString10662()}{0xA5.ToString(Strings.GetString2834())}{Strings.GetString4792()}{header.ToString(Strings.GetString2834())}{Strings.GetString6500()}{start}");
                    }

                    // Values above 100 other than E4 reject the frame with a reason that
                    // TryReadDual logs.
                    var level = data[levelIndex];
                    if (level == 0xE4)
                    {
                        isCharging = true;
                        if (state.LastKnownBattery is >= 0 and <= 100)
                        {
                            battery = state.LastKnownBattery.Value;
                            isCached = true;
                            return true;
                        }

                        battery = -1;
                        return true;
                    }

                    if (level > 100)
                    {
                        rejectReason = $"{Strings.GetString5905()}{0xE4.ToString(Strings.GetString2834())}{Strings.GetString4792()}{level.ToString(Strings.GetString2834())}{Strings.GetString3224()}{start}";
                        return false;
                    }

                    battery = level;
                    // Stored directly, ahead of the caller's RememberBattery, so a later E4 frame
                    // can fall back on this level.
                    state.LastKnownBattery = level;
                    return true;
                }
            }

            rejectReason = Strings.GetString10664() + BitConverter.ToString(data, 0, Math.Min(length, 8));
            return false;
        }

        /// <summary>
        /// Looks for the two-byte header only at offset 0 or 1, covering frames with and without a
        /// report-ID byte.
        /// </summary>
        private static bool TryFindHeader(byte[] data, int length, byte first, byte second, out int offset)
        {
            offset = 0;
            if (length >= 2 && data[0] == first && data[1] == second)
            {
                offset = 0;
                return true;
            }

            if (length >= 3 && data[1] == first && data[2] == second)
            {
                offset = 1;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the field rather than a parameter, so GetMonitorDevices uses whichever key map the
        /// latest scan stored.
        /// </summary>
        private string ResolvePhysicalKey(HidDevice device)
        {
            return DeviceScanner.ResolveDeviceKey(device, _confirmedPhysicalKeys);
        }

        /// <summary>
        /// With no context every group counts as untracked. Otherwise a group is dropped if any of
        /// its devices is tracked under the group's key.
        /// </summary>
        private bool IsUntrackedGroup(IGrouping<string, HidDevice> group)
        {
            return _context == null
                   || !group.Any(device => DeviceBatteryRefresher.IsTrackedDevice(_context, group.Key, device.VendorID, device.ProductID));
        }

        /// <summary>
        /// Mutable per-group record shared between refresh passes. Its keys are fixed at creation;
        /// id, vendor and product ids, name, protocol and remembered paths change as reads succeed
        /// or fail.
        /// </summary>
        private sealed class ProbeState
        {
            public required string StateKey { get; init; }
            public required string PhysicalKey { get; init; }
            /// <summary>
            /// Changed by variant resolution, registry fallback and plain-device resolution. The
            /// context status entry is moved first in the first two cases but not in
            /// RefreshPlainDevice.
            /// </summary>
            public required string DeviceId { get; set; }
            public required int VendorId { get; set; }
            public required int ProductId { get; set; }
            public required string DisplayName { get; set; }
            /// <summary>
            /// Interface that last answered, which OrderByPreferredPath tries first; empty means no
            /// preference.
            /// </summary>
            public string PreferredDevicePath { get; set; } = string.Empty;
            public ProbeProtocol Protocol { get; set; }
            /// <summary>
            /// Reset on success; three in a row clear Protocol so detection runs again.
            /// </summary>
            public int ConsecutiveFailures { get; set; }
            /// <summary>
            /// Last live level in 0..100, set by RememberBattery and TryParseDualReport. It feeds
            /// cached reports and gates the Bluetooth candidate id.
            /// </summary>
            public int? LastKnownBattery { get; set; }
            /// <summary>
            /// Which report-ID prefix choice last worked for TryReadDirect; null means none has
            /// been learned yet.
            /// </summary>
            public bool? FourDKeyboardPrependReportId { get; set; }
            /// <summary>
            /// Input interface that carried the last R9 reply; it is polled first next time.
            /// </summary>
            public string R9InputDevicePath { get; set; } = string.Empty;
        }

        /// <summary>
        /// Selects the read in TryReadWithProtocol. Unknown means detection runs next; Legacy marks
        /// plain devices read through the R9 path.
        /// </summary>
        private enum ProbeProtocol
        {
            Unknown,
            Feature,
            Dual,
            Output,
            Handshake,
            Vendor,
            Direct,
            Legacy
        }
    }
}
