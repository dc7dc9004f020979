/*
 * Reads battery levels from USB HID controllers and their receivers over several report protocols,
 * and publishes each level, a held level or an unknown level to the battery context. Every public
 * entry point leads to RefreshAsync. It holds a per-instance lock, maps HID interfaces to physical
 * keys, and then runs five passes on a worker thread: gamepads, dongle-side devices, the
 * multi-product profile, the standard/alternate probe and the wide-report profile. Each pass
 * returns the keys it saw, and PruneMissing holds or drops every cached entry outside that union.
 * The passes share the `_entries` cache and the per-round `_touchedKeys` set, and every level goes
 * out through Publish, which also updates the cached state of the entry.
 */
using App.Controls;
using BatteryProtocol;
using BatteryProviders;
using BatteryProviders2;
using Core;
using Devices;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UsbCapture;
using AppSettings = App.Controls.AppSettings;
using DeviceScanner = UsbCapture.DeviceScanner;

namespace HidBattery2
{
    /// <summary>
    /// Serves as both the plain and the context-aware battery provider interface. Each instance
    /// keeps its own device cache, but the controller-wake path is serialized by a static lock
    /// shared by all instances.
    /// </summary>
    public sealed class HidBatteryProvider : IContextualBatteryProvider,
        IBatteryProvider
    {
        /// <summary>
        /// Shared by every instance, so only one controller in the process is pulsed and read at a
        /// time. WaitForNewPad identifies the woken pad as the one that was not there before the
        /// pulse, so a second pulse running at the same time would blur which pad belongs to which
        /// read.
        /// </summary>
        private static readonly SemaphoreSlim PulseLock = new SemaphoreSlim(initialCount: 1, maxCount: 1);

        /// <summary>
        /// Profile for product 4158: 32-byte output reports, responses of at least 14 bytes, the
        /// identify request as query and the frame-type-6 parser. Its physical-key prefix and
        /// device-id prefix are the same string. RefreshHidDevices uses it to rank interfaces, and
        /// TryMatchProbeResponse tries it first.
        /// </summary>
        private static readonly ProtocolProfile StandardProfile = new ProtocolProfile(
            LogTag: StringTable.CwY(),
            ProductId: 4158,
            PhysicalKeyPrefix: StringTable.Cwy(),
            DeviceIdPrefix: StringTable.Cwy(),
            DisplayName: StringTable.Tq(),
            ReportLength: 32,
            ResponseMinimumLength: 14,
            BuildQuery: ProtocolHelper.BuildIdentifyRequest,
            TryParseBattery: ProtocolHelper.TryParseFrameType6);

        /// <summary>
        /// Profile for product 4176. It has the same lengths and query as the standard profile but
        /// uses the variant frame-type-6 parser. TryProbeDevice accepts a 4176 interface only when
        /// its reply matches this profile, and BuildDeviceId gives entries under it one fixed id.
        /// </summary>
        private static readonly ProtocolProfile AlternateProfile = new ProtocolProfile(
            LogTag: StringTable.CwZ(),
            ProductId: 4176,
            PhysicalKeyPrefix: StringTable.CwP(),
            DeviceIdPrefix: StringTable.CwP(),
            DisplayName: StringTable.TR(),
            ReportLength: 32,
            ResponseMinimumLength: 14,
            BuildQuery: ProtocolHelper.BuildIdentifyRequest,
            TryParseBattery: ProtocolHelper.TryParseFrameType6Variant);

        /// <summary>
        /// Profile for product 4248. It needs a 65-byte output report and at least 19 bytes of
        /// response, queries with the ack request and parses frame type 1. RefreshProfileDevices
        /// drives it as the last pass of a round.
        /// </summary>
        private static readonly ProtocolProfile WideReportProfile = new ProtocolProfile(
            LogTag: StringTable.Cwz(),
            ProductId: 4248,
            PhysicalKeyPrefix: StringTable.CXA(),
            DeviceIdPrefix: StringTable.CXA(),
            DisplayName: StringTable.Tr(),
            ReportLength: 65,
            ResponseMinimumLength: 19,
            BuildQuery: ProtocolHelper.BuildAckRequest,
            TryParseBattery: ProtocolHelper.TryParseFrameType1);

        /// <summary>
        /// Profile that covers products 4348, 4347 and 4296. Because it has extra product IDs,
        /// RefreshProfileDevices lists every HID device of the vendor and filters them, and it
        /// merges duplicate entries under this prefix. After a frame parses, the charging flag is
        /// taken from ResolveChargingByProductId using the product ID of the interface that
        /// answered, not from the frame.
        /// </summary>
        private static readonly ProtocolProfile MultiPidProfile = new ProtocolProfile(
            LogTag: StringTable.CXa(),
            ProductId: 4348,
            PhysicalKeyPrefix: StringTable.Cwp(),
            DeviceIdPrefix: StringTable.Cwp(),
            DisplayName: StringTable.CfB(),
            ReportLength: 64,
            ResponseMinimumLength: 37,
            BuildQuery: ProtocolHelper.BuildSetupRequest,
            TryParseBattery: ProtocolHelper.TryParseHeader,
            AlternateProductId: 4347,
            ResolveChargingByProductId: ProtocolHelper.IsSecondaryPid,
            AdditionalProductId: 4296);

        /// <summary>
        /// Cache of device state keyed by physical key, ignoring case, and kept across rounds so
        /// cached levels and verification times survive. An entry leaves only through a duplicate
        /// merge, through inheritance in GetOrCreateEntry, or through removal in PruneMissing.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceEntry> _entries = new ConcurrentDictionary<string, DeviceEntry>(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys already claimed in the current round, through GetOrCreateEntry or a cached entry.
        /// </summary>
        private readonly HashSet<string> _touchedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serializes whole refresh rounds on this instance. `_touchedKeys` and DeviceEntry have no
        /// synchronization of their own, so they depend on only one round running at a time.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(initialCount: 1, maxCount: 1);

        /// <summary>
        /// Read only when a round ends, to get the scan options that PruneMissing passes to the
        /// hold decision.
        /// </summary>
        private readonly ControllerPresenceSource _controllerPresence;

        /// <summary>
        /// Uses the default ControllerPresence as the source of scan options.
        /// </summary>
        public HidBatteryProvider()
            : this(
                new ControllerPresence())
        {
        }

        /// <summary>
        /// Lets a different presence source be supplied. A null source fails right away instead of
        /// at the end of the first round.
        /// </summary>
        internal HidBatteryProvider(
            ControllerPresenceSource controllerPresence)
        {
            _controllerPresence = controllerPresence ?? throw new ArgumentNullException(
                StringTable.Cfj());
        }

        /// <summary>
        /// Read again on every access, so changing the setting in the middle of a round changes how
        /// much the rest of the round logs.
        /// </summary>
        private static bool VerboseProtocolLogs => AppSettings.EnableVerboseTrace;

        public string Name => StringTable.CvO();

        /// <summary>
        /// Runs a round under the scan source, with no round id and no trigger. CanUseCache accepts
        /// only the read source, so each dongle and profile device gets a live read here, while
        /// gamepads are never pulsed and only get their cached or unknown level.
        /// </summary>
        public Task StartScanAsync(
            IBatteryProviderContext context,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(
                context,
                StringTable.Cfk());

            // The context was checked before this call, so RefreshAsync can use it without its own
            // null check.
            return RefreshAsync(
                context,
                StringTable.adh(),
                null,
                null,
                cancellationToken);
        }

        /// <summary>
        /// Forwards to GetBatteryAsync with a fixed trigger string. That trigger reaches the
        /// gamepad wake path only if it passes the trigger name check in RefreshGamepads.
        /// </summary>
        public Task ReportValueAsync(
            IBatteryProviderContext context,
            int readRoundId,
            CancellationToken cancellationToken)
        {
            return GetBatteryAsync(
                context,
                readRoundId,
                StringTable.BeM(),
                cancellationToken);
        }

        /// <summary>
        /// Runs a round under the read source. This is the only source that allows reusing a
        /// verified level up to 5000 ms old and waking a gamepad for a live read.
        /// </summary>
        public Task GetBatteryAsync(
            IBatteryProviderContext context,
            int readRoundId,
            string? refreshTrigger,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(
                context,
                StringTable.Cfk());

            // The round id is stored on every entry the round touches and shows up in the logs.
            // Null leaves the stored id of each entry unchanged.
            return RefreshAsync(
                context,
                StringTable.arV(),
                readRoundId,
                refreshTrigger,
                cancellationToken);
        }

        /// <summary>
        /// Takes the round lock, gets the HID key map, and then runs every pass and the pruning
        /// step on a thread-pool thread. The passes block on HID I/O and Thread.Sleep, so running
        /// them on the caller's context would tie it up for many seconds.
        /// </summary>
        private async Task RefreshAsync(
            IBatteryProviderContext context,
            string source,
            int? readRoundId,
            string? refreshTrigger,
            CancellationToken cancellationToken)
        {
            // If the token is cancelled while waiting, WaitAsync throws before the try block, so
            // no Release runs for a lock that was never taken.
            await _refreshLock.WaitAsync(
                    cancellationToken)
                .ConfigureAwait(
                    false);

            try
            {
                IReadOnlyDictionary<string, Guid> hidKeys;

                try
                {
                    // The map lets DeviceScanner.ResolveDeviceKey put several HID interfaces of
                    // one physical device under one group key. Pause and cancellation exceptions
                    // pass through, and any other failure gives an empty map and the round
                    // continues.
                    hidKeys = await DeviceScanner.ScanGuidsAsync(
                            cancellationToken)
                        .ConfigureAwait(
                            false);
                }
                catch (Exception ex)
                    when (ex is not PauseBlockedException
                              and not OperationCanceledException)
                {
                    Logger.Warn(
                        StringTable.CachedString13675() +
                        ex.GetType().Name +
                        StringTable.Pz() +
                        ex.Message,
                        StringTable.CXT(),
                        StringTable.Cvp());

                    // Uses the same ordinal-ignore-case comparer as the real map, so key lookups
                    // behave the same way in both cases.
                    hidKeys = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
                }

                // Passing the token to Task.Run means a round that is already cancelled never
                // starts its passes.
                await Task.Run(
                        () =>
                        {
                            HashSet<string> presentKeys = new(StringComparer.OrdinalIgnoreCase);

                            // Cleared at the start of every round. From here on, GetOrCreateEntry
                            // will not let a new key inherit an entry that an earlier pass of this
                            // round has already claimed.
                            _touchedKeys.Clear();

                            // The order of the passes matters. Keys claimed by gamepads and dongle
                            // devices are touched before the HID and profile passes create
                            // entries, which limits what a new key can inherit in
                            // GetOrCreateEntry.
                            presentKeys.UnionWith(
                                RefreshGamepads(context, source, readRoundId, refreshTrigger, cancellationToken));

                            presentKeys.UnionWith(
                                RefreshDongleDevices(context, source, readRoundId, cancellationToken));

                            // The multi-product profile runs before the standard/alternate probe,
                            // and the wide-report profile runs after it.
                            presentKeys.UnionWith(
                                RefreshProfileDevices(MultiPidProfile, context, source, readRoundId, hidKeys, cancellationToken));

                            presentKeys.UnionWith(
                                RefreshHidDevices(context, source, readRoundId, hidKeys, cancellationToken));

                            presentKeys.UnionWith(
                                RefreshProfileDevices(WideReportProfile, context, source, readRoundId, hidKeys, cancellationToken));

                            // Some passes stop early on cancellation and return only some of their
                            // keys, for example the dongle loop. This check keeps a cut-short
                            // round from pruning entries only because their pass never reached
                            // them.
                            cancellationToken.ThrowIfCancellationRequested();

                            // A pause that starts during the passes likewise stops the round
                            // before any entry is held or removed.
                            PauseGate.ThrowIfDisallowed();

                            // The presence source is asked for its scan options only here, after
                            // all passes have finished, with the same token.
                            PruneMissing(
                                presentKeys,
                                context,
                                _controllerPresence.GetScanOptions(cancellationToken));
                        },
                        cancellationToken)
                    .ConfigureAwait(
                        false);
            }
            finally
            {
                // Always released, even when a pass or the pruning step throws, so the next round
                // is not blocked forever.
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Scans gamepads, registers each one, and then either publishes its cached or unknown
        /// level or wakes it for a live read. The key of every scanned gamepad goes into the result
        /// even when its read fails, so a gamepad that is present is never pruned.
        /// </summary>
        private HashSet<string> RefreshGamepads(
            IBatteryProviderContext context,
            string source,
            int? readRoundId,
            string? refreshTrigger,
            CancellationToken cancellationToken)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            IReadOnlyList<GamepadScanner.GamepadInfo> gamepads;
            IReadOnlyList<string> diagnostics;

            try
            {
                // Every exception except PauseBlockedException is logged here and gives an empty
                // set. Gamepad entries from earlier rounds then count as missing for PruneMissing.
                gamepads = GamepadScanner.ScanGamepads(out diagnostics);
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Warn(
                    StringTable.Cvo() + source + StringTable.RI() + ex.GetType().Name + StringTable.Pz() + ex.Message,
                    StringTable.CvP(),
                    StringTable.Cvp());

                return keys;
            }

            // Always logs the gamepad count and the number of diagnostic lines. The diagnostic
            // lines themselves are logged only in verbose mode.
            Logger.Info(
                StringTable.CvQ() + source + StringTable.byI() + FormatRound(readRoundId) +
                StringTable.PB() + gamepads.Count + StringTable.Cvq() + diagnostics.Count,
                StringTable.CvP(),
                StringTable.Cvp());

            // At most the first 16 diagnostic lines are written, so a long scan report does not
            // flood the log.
            if (VerboseProtocolLogs)
            {
                foreach (string line in diagnostics.Take(16))
                {
                    Logger.Info(
                        StringTable.CvR() + line,
                        StringTable.CvP(),
                        StringTable.Cvp());
                }
            }

            // Each gamepad checks for cancellation and pause before any work, so a round stops
            // between devices and not in the middle of a registration.
            foreach (GamepadScanner.GamepadInfo gamepad in gamepads)
            {
                cancellationToken.ThrowIfCancellationRequested();

                PauseGate.ThrowIfDisallowed();

                keys.Add(gamepad.PhysicalKey);

                // Also records the key in `_touchedKeys`. On a first sighting, the new entry can
                // inherit the DeviceId and level of a verified entry with the same display name
                // that this round has not claimed.
                DeviceEntry entry = GetOrCreateEntry(gamepad.PhysicalKey, gamepad.DeviceId, gamepad.DisplayName);

                // Folds in an older entry stored under a legacy key prefix that has the same
                // DeviceId, so one controller does not show up twice.
                MergeLegacyDuplicate(gamepad.PhysicalKey, entry);

                // RefreshIdentity changes the DeviceId only until the first verified reading. The
                // display name is always updated.
                entry.RefreshIdentity(gamepad.DeviceId, gamepad.DisplayName);
                // Stored here so the next live read in Publish adds this vendor/product pair to
                // ObservedIdentities, which PruneMissing passes to the hold decision.
                entry.CurrentTransportIdentity = new TransportIdentity(gamepad.VendorId, gamepad.ProductId);

                // Registers with the DeviceId of the entry, which may have been inherited, and not
                // with the id the scan reported.
                RegisterGamepad(gamepad, context, entry.DeviceId);

                // Without a round id, the entry keeps whatever round id it had before, which is
                // used only in log lines.
                if (readRoundId.HasValue)
                {
                    entry.SetRoundId(readRoundId.Value);
                }

                // Only the read source may pulse a controller. A scan round publishes the cached
                // or unknown level and moves on.
                if (!string.Equals(source, StringTable.arV(), StringComparison.OrdinalIgnoreCase))
                {
                    PublishCachedOrUnknown(entry, context, false);
                    continue;
                }

                // A null trigger counts as an empty string for the name check and the log line.
                string trigger = refreshTrigger ?? string.Empty;

                // A trigger that fails the name check never wakes the controller. The entry
                // publishes its cached level, or -1 if it has none verified.
                if (!ProtocolHelper.IsGameSirNameMatch(trigger))
                {
                    Logger.Info(
                        StringTable.Cvr() + StringTable.CvS() + trigger + StringTable.Cvs() +
                        StringTable.CvT() + entry.HasVerifiedBattery + StringTable.BIN() + gamepad.PhysicalKey,
                        StringTable.CvP(),
                        StringTable.Cvp());

                    // markSleeping is false here, so a verified entry is shown as sleeping only if
                    // it was already marked asleep.
                    PublishCachedOrUnknown(entry, context, false);
                }
                else
                {
                    // The wait is synchronous on the worker thread. If it is cancelled, it throws
                    // before the try block, so the lock is not released without having been taken.
                    PulseLock.Wait(cancellationToken);

                    try
                    {
                        // The current gamepad count goes along so RestorePadMode can wait until
                        // that many gamepads are visible again after the pulse.
                        ReadBatteryByWakingController(
                            gamepad,
                            gamepads.Count,
                            entry,
                            context,
                            source,
                            readRoundId,
                            cancellationToken);
                    }
                    finally
                    {
                        PulseLock.Release();
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Builds a registration from the scan data under the plugin id and the plugin's device
        /// source. The fixed role key and match kind A are the same as in the dongle and profile
        /// registrations.
        /// </summary>
        private static void RegisterGamepad(
            GamepadScanner.GamepadInfo gamepad,
            IBatteryProviderContext context,
            string deviceId)
        {
            // CandidateDeviceId comes from the caller, not from the scan, so a DeviceId that
            // GetOrCreateEntry inherited is the one registered.
            context.RegisterDevice(new DeviceRegistration
            {
                PluginId = GameSirPlugin.PluginInfo.Id,
                Source = DeviceSource.Gamesir,
                PhysicalKey = gamepad.PhysicalKey,
                VendorId = gamepad.VendorId,
                ProductId = gamepad.ProductId,
                RoleKey = StringTable.PZ(),
                ModelKey = gamepad.DisplayName,
                CandidateDeviceId = deviceId,
                CandidateDisplayName = gamepad.DisplayName,
                MatchType = MatchKind.A
            });
        }

        /// <summary>
        /// Pulses the controller, waits up to 5000 ms for a new target pad to appear, and reads
        /// that pad with the short query. In every case where the pulse succeeded, the finally
        /// block tries to find the pad and put it back into its mode. If no live level was
        /// published, it falls back to the cached or unknown level marked as sleeping.
        /// </summary>
        private void ReadBatteryByWakingController(
            GamepadScanner.GamepadInfo gamepad,
            int gamepadCount,
            DeviceEntry entry,
            IBatteryProviderContext context,
            string source,
            int? readRoundId,
            CancellationToken cancellationToken)
        {
            // An eight-character id cut from a new GUID. It only ties the log lines of one
            // wake-and-read together.
            var readId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);

            using IDisposable suppression = SuppressionGate.BeginSuppression();

            // Taken before the pulse. Any target pad whose key is not in this set afterwards is
            // treated as the pad the pulse woke.
            var knownPads = GetTargetPads()
                .Select(pad => pad.PhysicalKey)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // These three flags tell the finally block how far the read got: whether a pulse went
            // out, which pad appeared, and whether a level was published.
            DeviceModels.DeviceIdentity2? wokenPad = null;
            var pulsed = false;
            var published = false;

            try
            {
                Logger.Info(
                    StringTable.Cvt() + readId + StringTable.CvU() + gamepad.PhysicalKey + StringTable.Cvu() + knownPads.Count,
                    StringTable.CvV(),
                    StringTable.Cvp());

                // If the pulse fails, the method returns with `pulsed` still false, so the finally
                // block skips the mode restore and publishes only the cached or unknown level.
                if (!GamepadScanner.PulseGamepad(gamepad, cancellationToken, out string pulseError))
                {
                    Logger.Warn(
                        StringTable.Cvt() + readId + StringTable.Cvv() + gamepad.PhysicalKey + StringTable.RI() + pulseError,
                        StringTable.CvV(),
                        StringTable.Cvp());

                    return;
                }

                // Set only after a successful pulse. From here on, the finally block will always
                // try to restore the pad's mode.
                pulsed = true;

                // Uses the round's token. If the token is cancelled, the wait throws, the
                // cancellation handler logs and rethrows, and the finally block waits again
                // without a token.
                wokenPad = WaitForNewPad(knownPads, 5000, cancellationToken, readId);

                // No pad appeared within 5000 ms. The method returns, and the finally block gives
                // the pad a second 5000 ms window before it restores the mode.
                if (!wokenPad.HasValue)
                {
                    Logger.Warn(
                        StringTable.Cvt() + readId + StringTable.CvW() + 5000,
                        StringTable.CvV(),
                        StringTable.Cvp());

                    return;
                }

                Logger.Info(
                    StringTable.Cvt() + readId + StringTable.Cvw() + wokenPad.Value.Describe(),
                    StringTable.CvV(),
                    StringTable.Cvp());

                // The woken pad answers the short query. The dongle pass uses the full query
                // packet.
                if (TryReadDongleBattery(wokenPad.Value, source, readRoundId, cancellationToken, true, out var reading))
                {
                    // A live, non-cached publish. It records the level, marks the entry awake, and
                    // sets `published` so the fallback publish in finally is skipped.
                    Publish(entry, reading.Percent, reading.IsCharging, context, false, true, false);

                    published = true;

                    Logger.Info(
                        StringTable.Cvt() + readId + StringTable.CvX() + reading.Percent + StringTable.BSE() +
                        reading.IsCharging + StringTable.HK() + entry.DeviceId,
                        StringTable.CvV(),
                        StringTable.Cvp());
                }
                else
                {
                    Logger.Warn(
                        StringTable.Cvt() + readId + StringTable.Cvx() + gamepad.PhysicalKey,
                        StringTable.CvV(),
                        StringTable.Cvp());
                }
            }
            catch (OperationCanceledException ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Info(
                    StringTable.Cvt() + readId + StringTable.CvY(),
                    StringTable.CvV(),
                    StringTable.Cvp());

                // Rethrown after logging so the round stops. The finally block still runs first
                // and restores the pad's mode.
                throw;
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Warn(
                    StringTable.Cvt() + readId + StringTable.Cvy() + ex.GetType().Name + StringTable.Pz() + ex.Message,
                    StringTable.CvV(),
                    StringTable.Cvp());
            }
            finally
            {
                // The cleanup runs after any exception, including cancellation and pause.
                if (pulsed)
                {
                    if (!wokenPad.HasValue)
                    {
                        // Uses CancellationToken.None, so an earlier cancellation cannot skip the
                        // mode restore. In the worst case this adds another 5000 ms of polling
                        // after the first wait.
                        wokenPad = WaitForNewPad(knownPads, 5000, CancellationToken.None, readId);
                    }

                    if (wokenPad.HasValue)
                    {
                        // Passes the gamepad count from before the pulse, so the restore waits
                        // until that many gamepads can be seen again.
                        RestorePadMode(wokenPad.Value, gamepadCount, readId);
                    }
                    else
                    {
                        Logger.Warn(
                            StringTable.Cvt() + readId + StringTable.CvZ(),
                            StringTable.CvV(),
                            StringTable.Cvp());
                    }
                }

                // Covers every path without a live publish: a failed pulse, no new pad, a failed
                // read, or an exception.
                if (!published)
                {
                    // markSleeping is true, so a verified entry is reported as held with its last
                    // level instead of as a fresh reading.
                    PublishCachedOrUnknown(entry, context, true);
                }
            }
        }

        /// <summary>
        /// Lists the devices from DeviceModels that have vendor 13623 and product 4264. On failure
        /// it returns an empty list, so WaitForNewPad sees no new pad yet. If the snapshot taken
        /// before the pulse failed, every existing target pad will later look new.
        /// </summary>
        private static IReadOnlyList<DeviceModels.DeviceIdentity2> GetTargetPads()
        {
            try
            {
                // The diagnostics from the scan are thrown away here. Only the roster and read
                // passes log them.
                return DeviceModels.ScanDevices(out _)
                    .Where(pad => pad.VendorId == 13623 && pad.ProductId == 4264)
                    .ToList();
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Warn(
                    StringTable.Cvz() + ex.GetType().Name + StringTable.Pz() + ex.Message,
                    StringTable.CWA(),
                    StringTable.Cvp());

                return Array.Empty<DeviceModels.DeviceIdentity2>();
            }
        }

        /// <summary>
        /// Polls for a target pad whose key is not in the known set, scanning every 100 ms until
        /// the timeout. Elapsed time is checked only at the top of the loop, so a slow scan can
        /// push the real wait past the timeout.
        /// </summary>
        private static DeviceModels.DeviceIdentity2? WaitForNewPad(
            IReadOnlySet<string> knownKeys,
            int timeoutMs,
            CancellationToken cancellationToken,
            string readId)
        {
            var stopwatch = Stopwatch.StartNew();

            // Example: with a 5000 ms timeout and scans that take about 20 ms, the loop runs about
            // 40 times before giving up.
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Sorting by key makes the choice stable when several new pads appear at once. The
                // first key in ordinal order wins.
                var candidates = GetTargetPads()
                    .Where(pad => !knownKeys.Contains(pad.PhysicalKey))
                    .OrderBy(pad => pad.PhysicalKey, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Having more than one candidate is only logged. The method still returns one pad.
                if (candidates.Count > 0)
                {
                    if (candidates.Count > 1)
                    {
                        Logger.Warn(
                            StringTable.Cvt() + readId + StringTable.CWa() + candidates.Count,
                            StringTable.CWB(),
                            StringTable.Cvp());
                    }

                    return candidates[0];
                }

                // With the round's token, Delay throws as soon as it is cancelled. With
                // CancellationToken.None, it is a plain 100 ms sleep.
                Delay(100, cancellationToken);
            }

            // Null tells the caller that no new pad appeared before the timeout.
            return null;
        }

        /// <summary>
        /// Sends the ack packet on report 5 to put the woken pad back into its mode, retrying once.
        /// It then waits up to 5000 ms for the gamepad scan to show at least the number of gamepads
        /// seen before the pulse. Every failure and timeout is only logged, so the caller's finally
        /// block never gets an exception from a failed send.
        /// </summary>
        private static void RestorePadMode(
            DeviceModels.DeviceIdentity2 pad,
            int expectedGamepadCount,
            string readId)
        {
            // The same ack packet is used for the first send and the retry.
            byte[] ack = ProtocolHelper.GetAckPacket();

            // Report id 5 is also the report TryReadDongleBattery uses for its init packet.
            bool sent = DeviceModels.SendToDevice(pad, 5, ack, out string error);

            if (!sent)
            {
                Logger.Warn(
                    StringTable.Cvt() + readId + StringTable.CWb() + error,
                    StringTable.CWC(),
                    StringTable.Cvp());

                // A single 250 ms pause before the one retry. The second result replaces the first
                // error.
                Thread.Sleep(250);

                // The second attempt. If it fails too, the method logs and returns without waiting
                // for gamepads.
                sent = DeviceModels.SendToDevice(pad, 5, ack, out error);
            }

            if (!sent)
            {
                Logger.Warn(
                    StringTable.Cvt() + readId + StringTable.CWc() + error,
                    StringTable.CWC(),
                    StringTable.Cvp());

                return;
            }

            Logger.Info(
                StringTable.Cvt() + readId + StringTable.CWD() + ((byte)5).ToString(StringTable.aBN()) +
                StringTable.all() + Convert.ToHexString(ack),
                StringTable.CWC(),
                StringTable.Cvp());

            // Starts timing only after a send succeeds, so the 5000 ms covers only the wait for
            // the gamepads to come back.
            var stopwatch = Stopwatch.StartNew();

            while (stopwatch.ElapsedMilliseconds < 5000)
            {
                var gamepads = GamepadScanner.ScanGamepads(out _);

                // Example: two gamepads were visible before the pulse, so the loop ends as soon as
                // a scan shows two or more.
                if (gamepads.Count >= expectedGamepadCount)
                {
                    Logger.Info(
                        StringTable.Cvt() + readId + StringTable.CWd() + gamepads.Count +
                        StringTable.arl() + stopwatch.ElapsedMilliseconds,
                        StringTable.CWC(),
                        StringTable.Cvp());

                    return;
                }

                Thread.Sleep(100);
            }

            // Reached only when the scan never showed the expected count within 5000 ms. The pad's
            // mode may still be changed, so this is logged as a warning.
            Logger.Warn(
                StringTable.Cvt() + readId + StringTable.CWE() + expectedGamepadCount + StringTable.BDe() + 5000,
                StringTable.CWC(),
                StringTable.Cvp());
        }

        /// <summary>
        /// Publishes a level without touching hardware. A verified entry republishes its last level
        /// as a non-live cached reading. Any other entry publishes -1, which Publish passes on as
        /// an unknown level.
        /// </summary>
        private void PublishCachedOrUnknown(
            DeviceEntry entry,
            IBatteryProviderContext context,
            bool markSleeping)
        {
            // Because isLiveRead is false, Publish also marks the entry as sleeping if it was
            // already asleep, even when markSleeping is false.
            if (entry.HasVerifiedBattery)
            {
                Publish(entry, entry.LastBatteryPercent, entry.LastIsCharging, context, markSleeping, false, true);
                return;
            }

            // An unverified entry never takes the held path in Publish, so -1 reaches the context
            // as an unknown level, not as a stored value.
            Publish(entry, -1, false, context, false, false, false);
        }

        /// <summary>
        /// Scans the dongle-side devices from DeviceModels, registers each one, and then publishes
        /// a cached level, a live read, or a held level. If cancellation shows up between devices,
        /// the loop returns the keys it has so far without throwing, and RefreshAsync then stops
        /// before pruning.
        /// </summary>
        private HashSet<string> RefreshDongleDevices(
            IBatteryProviderContext context,
            string source,
            int? readRoundId,
            CancellationToken cancellationToken)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A short id that ties together all log lines of this pass, separate from the ids of
            // the individual reads.
            string roundId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
            var stopwatch = Stopwatch.StartNew();

            Logger.Info(
                StringTable.Cvt() + roundId + StringTable.CWe() + source + StringTable.byI() +
                FormatRound(readRoundId) + StringTable.aCM() + _entries.Count,
                StringTable.CWF(),
                StringTable.Cvp());

            // Set only by the scan. Both are used for logging and for the loop below.
            IReadOnlyList<DeviceModels.DeviceIdentity2> devices;
            IReadOnlyList<string> diagnostics;

            try
            {
                devices = DeviceModels.ScanDevices(out diagnostics);
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Warn(
                    StringTable.CWf() + source + StringTable.RI() + ex.GetType().Name + StringTable.Pz() + ex.Message,
                    StringTable.CWF(),
                    StringTable.Cvp());

                return keys;
            }

            Logger.Info(
                StringTable.Cvt() + roundId + StringTable.CWG() + source + StringTable.PB() + devices.Count +
                StringTable.Cvq() + diagnostics.Count + StringTable.arl() + stopwatch.ElapsedMilliseconds,
                StringTable.CWF(),
                StringTable.Cvp());

            // Logs the roster before any device is read, so the log holds the device list even if
            // a later read hangs or throws.
            LogDeviceRoster(roundId, source, devices, diagnostics);

            // With no devices, an empty set is returned, and every dongle entry of earlier rounds
            // goes to PruneMissing as missing.
            if (devices.Count == 0)
            {
                Logger.Info(
                    StringTable.Cvt() + roundId + StringTable.CWg(),
                    StringTable.CWF(),
                    StringTable.Cvp());

                return keys;
            }

            // Devices are handled one at a time. A live read can take more than 30 seconds in the
            // worst case, so later devices wait behind earlier ones.
            foreach (DeviceModels.DeviceIdentity2 device in devices)
            {
                // Checked before the key is added, so the device being handled when cancellation
                // arrives is not counted as present.
                if (cancellationToken.IsCancellationRequested)
                {
                    return keys;
                }

                keys.Add(device.PhysicalKey);

                // Read before GetOrCreateEntry, which inserts the key. This tells apart a device
                // this provider has cached before from one first seen in this round, for the
                // verbose log.
                bool known = _entries.ContainsKey(device.PhysicalKey);

                DeviceEntry entry = GetOrCreateEntry(device.PhysicalKey, device.DeviceId, device.DisplayName);

                context.RegisterDevice(new DeviceRegistration
                {
                    PluginId = GameSirPlugin.PluginInfo.Id,
                    Source = DeviceSource.Gamesir,
                    PhysicalKey = device.PhysicalKey,
                    VendorId = device.VendorId,
                    ProductId = device.ProductId,
                    RoleKey = StringTable.PZ(),
                    ModelKey = device.DisplayName,
                    CandidateDeviceId = entry.DeviceId,
                    CandidateDisplayName = device.DisplayName,
                    MatchType = MatchKind.A
                });

                // Registration comes first, then duplicate merging. The registration therefore
                // carries the DeviceId the entry had before any merge.
                MergeLegacyDuplicate(device.PhysicalKey, entry);

                // If the entry already has a verified reading, the scanned DeviceId is ignored and
                // only the display name is updated.
                entry.RefreshIdentity(device.DeviceId, device.DisplayName);
                entry.CurrentTransportIdentity = new TransportIdentity(device.VendorId, device.ProductId);

                if (readRoundId.HasValue)
                {
                    entry.SetRoundId(readRoundId.Value);
                }

                // Example: in a read round, an awake entry verified 3000 ms ago republishes its
                // cached level without touching the device. At 6000 ms, or in a scan round, it is
                // read live.
                if (CanUseCache(source, entry))
                {
                    // Read before Publish, so the log shows the age of the value that was used.
                    int verifiedAgeMs = entry.LastVerifiedAgeMs;

                    // isLiveRead is false, so Publish turns this into a cached publish and does
                    // not refresh the verification time. After 5000 ms the entry is read live
                    // again.
                    Publish(entry, entry.LastBatteryPercent, entry.LastIsCharging, context, false, false, false);

                    Logger.Info(
                        StringTable.Cvt() + roundId + StringTable.CWH() + source + StringTable.byI() +
                        FormatRound(readRoundId) + StringTable.bTZ() + entry.DisplayName + StringTable.afq() +
                        entry.LastBatteryPercent + StringTable.BSE() + entry.LastIsCharging + StringTable.CWh() + verifiedAgeMs,
                        StringTable.CWF(),
                        StringTable.Cvp());

                    continue;
                }

                if (VerboseProtocolLogs)
                {
                    Logger.Info(
                        StringTable.Cvt() + roundId + StringTable.CWI() + source + StringTable.byI() +
                        FormatRound(readRoundId) + StringTable.BIN() + device.PhysicalKey + StringTable.CWi() + known +
                        StringTable.CWh() + entry.AgeMs + StringTable.Cfu() + entry.HasVerifiedBattery +
                        StringTable.CWJ() + entry.LastBatteryPercent + StringTable.CWj() + entry.LastIsCharging +
                        StringTable.CWK() + entry.LastBatteryReadRoundId + StringTable.CWk() + entry.LastVerifiedAgeMs,
                        StringTable.CWF(),
                        StringTable.Cvp());
                }

                // The full query packet is used here. The controller-wake path uses the short one.
                if (TryReadDongleBattery(device, source, readRoundId, cancellationToken, false, out var reading))
                {
                    Publish(entry, reading.Percent, reading.IsCharging, context, false, true, false);

                    Logger.Info(
                        StringTable.Cvt() + roundId + StringTable.CWL() + source + StringTable.byI() +
                        FormatRound(readRoundId) + StringTable.bTZ() + entry.DisplayName + StringTable.afq() +
                        reading.Percent + StringTable.BSE() + reading.IsCharging + StringTable.HK() + entry.DeviceId +
                        StringTable.arl() + stopwatch.ElapsedMilliseconds,
                        StringTable.CWF(),
                        StringTable.Cvp());
                }
                else
                {
                    // A read cancelled partway is not reported as a sleeping device. It throws
                    // here and the round stops.
                    cancellationToken.ThrowIfCancellationRequested();

                    PauseGate.ThrowIfDisallowed();

                    Logger.Info(
                        StringTable.Cvt() + roundId + StringTable.CWl() + source + StringTable.byI() +
                        FormatRound(readRoundId) + StringTable.BIN() + device.PhysicalKey + StringTable.Cfu() +
                        entry.HasVerifiedBattery + StringTable.arl() + stopwatch.ElapsedMilliseconds,
                        StringTable.CWF(),
                        StringTable.Cvp());

                    // Only a verified entry is published after a failed read, as held and
                    // sleeping. An unverified one publishes nothing this round, but its key is
                    // still counted as present, so it is not pruned.
                    if (entry.HasVerifiedBattery)
                    {
                        Publish(entry, entry.LastBatteryPercent, entry.LastIsCharging, context, true, false, false);

                        Logger.Info(
                            StringTable.Cvt() + roundId + StringTable.CWM() + device.PhysicalKey + StringTable.afq() +
                            entry.LastBatteryPercent + StringTable.aGD() + entry.LastIsCharging,
                            StringTable.CWF(),
                            StringTable.Cvp());
                    }
                }
            }

            // In verbose mode, writes a closing summary with the key count, the size of the cache,
            // the time taken and the DeviceModels status report.
            if (VerboseProtocolLogs)
            {
                Logger.Info(
                    StringTable.Cvt() + roundId + StringTable.CWm() + source + StringTable.byI() +
                    FormatRound(readRoundId) + StringTable.CaH() + keys.Count + StringTable.aCM() + _entries.Count +
                    StringTable.arl() + stopwatch.ElapsedMilliseconds + StringTable.apK() + DeviceModels.BuildStatusReport(),
                    StringTable.CWF(),
                    StringTable.Cvp());
            }

            return keys;
        }

        /// <summary>
        /// Always logs the size of the roster. Per-device lines, the first 16 diagnostic lines and
        /// the full diagnostic count are logged only in verbose mode.
        /// </summary>
        private static void LogDeviceRoster(
            string roundId,
            string source,
            IReadOnlyList<DeviceModels.DeviceIdentity2> devices,
            IReadOnlyList<string> diagnostics)
        {
            Logger.Info(
                StringTable.Cvt() + roundId + StringTable.CWN() + source + StringTable.PB() + devices.Count,
                StringTable.CWn(),
                StringTable.Cvp());

            // Nothing below the summary line runs when verbose logging is off.
            if (!VerboseProtocolLogs)
            {
                return;
            }

            foreach (DeviceModels.DeviceIdentity2 device in devices)
            {
                Logger.Info(
                    StringTable.Cvt() + roundId + StringTable.CWO() + device.Describe() + StringTable.bTZ() + device.DisplayName,
                    StringTable.CWn(),
                    StringTable.Cvp());
            }

            // The same limit of 16 lines as in the gamepad pass.
            foreach (string line in diagnostics.Take(16))
            {
                Logger.Info(
                    StringTable.Cvt() + roundId + StringTable.CWo() + line,
                    StringTable.CWn(),
                    StringTable.Cvp());
            }

            // Reports the full diagnostic count only when some lines were cut, so the reader knows
            // the list above is incomplete.
            if (diagnostics.Count > 16)
            {
                Logger.Info(
                    StringTable.Cvt() + roundId + StringTable.CWP() + diagnostics.Count,
                    StringTable.CWn(),
                    StringTable.Cvp());
            }
        }

        /// <summary>
        /// Allows reusing the cached level instead of a live read. This needs the read source, a
        /// verified reading, an entry not marked as sleeping, and a verification age of at most
        /// 5000 ms.
        /// </summary>
        private static bool CanUseCache(
            string source,
            DeviceEntry entry)
        {
            // A never-verified entry has an age of int.MaxValue, so it can fail only here if it
            // somehow passed the verified check.
            return string.Equals(source, StringTable.arV(), StringComparison.OrdinalIgnoreCase) &&
                   entry.HasVerifiedBattery &&
                   !entry.IsSleeping &&
                   entry.LastVerifiedAgeMs <= 5000;
        }

        /// <summary>
        /// Reads a level over the DeviceModels channel. It resets the channel, sends the init
        /// packet on report 5 and the mode command on report 9, waits 300 ms, and then makes up to
        /// 11 attempts. Each attempt sends the query on report 15 and drains incoming messages for
        /// 3000 ms, polling every 50 ms. The worst case is about 300 + 11 × 3000 = 33,300 ms. The
        /// finally block logs a summary with channel statistics whenever the reset ran.
        /// </summary>
        private static bool TryReadDongleBattery(
            DeviceModels.DeviceIdentity2 pad,
            string source,
            int? readRoundId,
            CancellationToken cancellationToken,
            bool useShortQuery,
            out BatteryReading reading)
        {
            // Assigned first so every early return has a defined out value.
            reading = default;

            string readId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
            var stopwatch = Stopwatch.StartNew();
            int attempt = 0;
            // Starts with a placeholder detail. It is replaced by the detail from the last parse
            // attempt and ends up in the failure summary.
            string parseDetail = StringTable.CWp();
            bool channelReset = false;
            bool succeeded = false;
            string outcome = StringTable.CWQ();
            byte[]? matchedPayload = null;
            byte[]? lastPayload = null;
            // The attempt limit of 11 and the 3000 ms per attempt above set the worst-case time of
            // one read.
            int maxAttempts = 11;
            // The short query is used only when the caller asks for it, which the controller-wake
            // path does.
            byte[] query = useShortQuery ? ProtocolHelper.GetShortQueryPacket() : ProtocolHelper.GetQueryPacket();

            try
            {
                Logger.Info(
                    StringTable.Cvt() + readId + StringTable.CWq() + source + StringTable.byI() +
                    FormatRound(readRoundId) + StringTable.BIN() + pad.PhysicalKey + StringTable.CWR() +
                    Convert.ToHexString(query) + StringTable.CWr() + maxAttempts + StringTable.CWS() + 3000 +
                    StringTable.CWs(),
                    StringTable.CWT(),
                    StringTable.Cvp());

                if (VerboseProtocolLogs)
                {
                    Logger.Info(
                        StringTable.Cvt() + readId + StringTable.CWt() + pad.Describe() + StringTable.CWU() + 300 +
                        StringTable.CWu() + 50 + StringTable.apK() + DeviceModels.BuildStatusReport(),
                        StringTable.CWT(),
                        StringTable.Cvp());
                }

                // Runs before any packet goes out. If the reset throws, `channelReset` stays false
                // and no summary is logged.
                DeviceModels.ResetChannel(pad);
                channelReset = true;

                // A failed send of the init or mode packet ends the read right away with an
                // outcome that names that step. It is not retried.
                if (!TrySend(pad, readId, StringTable.CWV(), 5, ProtocolHelper.GetInitPacket()))
                {
                    outcome = StringTable.CWv();
                    return false;
                }

                if (!TrySend(pad, readId, StringTable.CWW(), 9, ProtocolHelper.GetModeCommand()))
                {
                    outcome = StringTable.CWw();
                    return false;
                }

                if (VerboseProtocolLogs)
                {
                    Logger.Info(
                        StringTable.Cvt() + readId + StringTable.CWX() + 300 + StringTable.CWx() + 10 +
                        StringTable.CWY() + 3000,
                        StringTable.CWT(),
                        StringTable.Cvp());
                }

                // Gives the device 300 ms to settle after the mode command. Delay throws if the
                // token is cancelled during the wait.
                Delay(300, cancellationToken);

                // Restarted so attempt deadlines and the elapsed time in the summary count only
                // the query phase, not the setup.
                stopwatch.Restart();

                // Cancellation ends the loop without throwing. The outcome below then records the
                // read as cancelled.
                while (!cancellationToken.IsCancellationRequested && attempt < maxAttempts)
                {
                    attempt++;

                    if (!TrySend(pad, readId, StringTable.CWy() + attempt.ToString(StringTable.CGb()), 15, query))
                    {
                        outcome = StringTable.CWZ();
                        return false;
                    }

                    // Each attempt gets its own 3000 ms window, measured from the moment its query
                    // was sent.
                    long deadline = stopwatch.ElapsedMilliseconds + 3000;

                    if (VerboseProtocolLogs)
                    {
                        Logger.Info(
                            StringTable.Cvt() + readId + StringTable.CWz() + attempt + StringTable.CWr() + maxAttempts +
                            StringTable.arl() + stopwatch.ElapsedMilliseconds,
                            StringTable.CWT(),
                            StringTable.Cvp());
                    }

                    while (!cancellationToken.IsCancellationRequested && stopwatch.ElapsedMilliseconds < deadline)
                    {
                        // Drains every queued message before sleeping. The first payload that
                        // parses wins, so a stale reply already in the queue can satisfy the read.
                        while (DeviceModels.TryDequeueMessage(pad, out var packet))
                        {
                            if (TryParseDonglePayload(packet.Payload, out reading, out parseDetail))
                            {
                                succeeded = true;
                                outcome = StringTable.bfI();
                                matchedPayload = packet.Payload;
                                return true;
                            }

                            // Keeps the most recent payload that did not parse, so the summary can
                            // show what the device actually sent.
                            lastPayload = packet.Payload;
                        }

                        // Polls every 50 ms, so a 3000 ms window has about 60 queue checks.
                        Thread.Sleep(50);
                    }
                }

                // Reached when the attempts run out or the token is cancelled. The outcome records
                // which of the two happened.
                outcome = cancellationToken.IsCancellationRequested
                    ? StringTable.GetCachedString12631()
                    : StringTable.CwA();

                return false;
            }
            finally
            {
                // The summary runs on every path after the reset, including exceptions, so each
                // read writes exactly one summary line.
                if (channelReset)
                {
                    FrameStatistics statistics = DeviceModels.TakeChannelSnapshot(pad);

                    // Also covers a read ended by an exception after cancellation, which would
                    // otherwise keep an earlier outcome.
                    if (cancellationToken.IsCancellationRequested && !succeeded)
                    {
                        outcome = StringTable.GetCachedString12631();
                    }

                    // Picks the payload to show: the matched payload first, then the last payload
                    // that did not parse, then the channel's last non-candidate payload.
                    byte[]? payload = matchedPayload ?? lastPayload ?? statistics.LastNonCandidatePayload;

                    string payloadSource = matchedPayload != null
                        ? StringTable.Cwb()
                        : lastPayload != null
                            ? StringTable.CwB()
                            : statistics.LastNonCandidatePayload != null
                                ? StringTable.Cwa()
                                : StringTable.Lb();

                    // The whole payload is printed, since maxBytes equals its length.
                    string payloadText = payload == null ? StringTable.Lb() : FormatBytes(payload, payload.Length);

                    // On success the summary gives the parsed level. On failure it gives the last
                    // parse detail.
                    string result = succeeded
                        ? StringTable.arX() + reading.Percent + StringTable.aGD() + reading.IsCharging
                        : StringTable.CwC() + parseDetail;

                    string summary =
                        StringTable.Cvt() + readId + StringTable.Cwc() + outcome + StringTable.VY() +
                        StringTable.CwD() + source + StringTable.byI() + FormatRound(readRoundId) +
                        StringTable.BIN() + pad.PhysicalKey + StringTable.VY() +
                        StringTable.Cwd() + attempt + StringTable.arl() + stopwatch.ElapsedMilliseconds + StringTable.VY() +
                        StringTable.CwE() + statistics.ReceivedFrames + StringTable.Cwe() + statistics.CandidateFrames + StringTable.VY() +
                        StringTable.CwF() + statistics.NonCandidateFrames + StringTable.Cwf() + statistics.DiscardedAtClose + StringTable.VY() +
                        StringTable.CwG() + payloadSource + StringTable.Cwg() + (payload != null ? payload.Length : 0) + StringTable.VY() +
                        result + StringTable.all() + payloadText;

                    // A failed read logs its summary as a warning, which makes failed reads easy
                    // to find in the log.
                    if (succeeded)
                    {
                        Logger.Info(summary, StringTable.CWT(), StringTable.Cvp());
                    }
                    else
                    {
                        Logger.Warn(summary, StringTable.CWT(), StringTable.Cvp());
                    }
                }
            }
        }

        /// <summary>
        /// Sends one report and logs the step name, the report id, the elapsed time and the error
        /// when the send fails. It never retries, so each caller decides what a failure means.
        /// </summary>
        private static bool TrySend(
            DeviceModels.DeviceIdentity2 pad,
            string readId,
            string step,
            byte reportId,
            byte[] payload)
        {
            var stopwatch = Stopwatch.StartNew();

            // The stopwatch measures only this one send call and is used only in the failure log.
            if (DeviceModels.SendToDevice(pad, reportId, payload, out string error))
            {
                return true;
            }

            Logger.Warn(
                StringTable.Cvt() + readId + StringTable.CwH() + step + StringTable.BEp() +
                reportId.ToString(StringTable.aBN()) + StringTable.arl() + stopwatch.ElapsedMilliseconds +
                StringTable.aFQ() + error,
                StringTable.Cwh(),
                StringTable.Cvp());

            return false;
        }

        /// <summary>
        /// Waits up to the given time but wakes early if the token is cancelled, and then throws
        /// OperationCanceledException. With a token that cannot be cancelled, it is a plain sleep.
        /// </summary>
        private static void Delay(
            int milliseconds,
            CancellationToken cancellationToken)
        {
            // Zero or negative waits return right away, without touching the wait handle of the
            // token.
            if (milliseconds <= 0)
            {
                return;
            }

            // WaitOne returns true only when the token was cancelled during the wait. A full wait
            // returns false and the method simply returns.
            if (cancellationToken.WaitHandle.WaitOne(milliseconds))
            {
                cancellationToken.ThrowIfCancellationRequested();

                PauseGate.ThrowIfDisallowed();
            }
        }

        /// <summary>
        /// A null round id is shown with a fixed placeholder, so log lines from scan rounds still
        /// have the same layout.
        /// </summary>
        private static string FormatRound(int? readRoundId)
        {
            return readRoundId?.ToString() ?? StringTable.uw();
        }

        /// <summary>
        /// Formats up to maxBytes bytes with the byte format string and a separator, then adds how
        /// many bytes were left out. Example: a 65-byte read shown with maxBytes 64 prints 64
        /// values followed by a note of 1 more.
        /// </summary>
        private static string FormatBytes(
            byte[] bytes,
            int maxBytes)
        {
            // A maxBytes larger than the array is clamped, so passing the array length prints
            // everything.
            int count = Math.Min(bytes.Length, maxBytes);

            string text = string.Join(
                StringTable.StringAt610(),
                bytes.Take(count).Select(value => value.ToString(StringTable.aBN())));

            // The suffix is added only when bytes were actually left out.
            if (bytes.Length > count)
            {
                text += StringTable.CwI() + (bytes.Length - count) + StringTable.StringAt687();
            }

            return text;
        }

        /// <summary>
        /// Wraps the payload parser of ProtocolHelper. A successful parse is always a fresh
        /// reading, never one taken from the cache.
        /// </summary>
        private static bool TryParseDonglePayload(
            byte[] payload,
            out BatteryReading reading,
            out string detail)
        {
            if (ProtocolHelper.TryParsePayload(payload, out int percent, out bool isCharging, out detail))
            {
                // Unlike the profile parsers, no ResolveReading step runs here, so a charging
                // frame with a negative level is passed on as is.
                reading = new BatteryReading(percent, isCharging, false);
                return true;
            }

            reading = default;
            return false;
        }

        /// <summary>
        /// Lists USB HID interfaces with products 4158 or 4176 and groups them by resolved device
        /// key. For each group it either reuses the cache or probes the interfaces with the
        /// identify request to find out which profile, standard or alternate, answers. The entry
        /// key depends on the profile that matched, so the same physical device gets a key with the
        /// prefix of whichever profile answered.
        /// </summary>
        private HashSet<string> RefreshHidDevices(
            IBatteryProviderContext context,
            string source,
            int? readRoundId,
            IReadOnlyDictionary<string, Guid> hidKeys,
            CancellationToken cancellationToken)
        {
            string roundId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<HidDevice> devices;

            try
            {
                // Only USB interfaces are kept. Within each group the ranking is done again below,
                // so this outer sort mainly keeps enumeration and logging stable.
                devices = DeviceList.Local.GetHidDevices(13623)
                    .Where(device => device.ProductID == 4158 || device.ProductID == 4176)
                    .Where(DeviceScanner.IsUsbDevice)
                    .OrderByDescending(device => ScoreDevice(device, StandardProfile))
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Warn(
                    StringTable.Cvt() + StringTable.Cwi() + StringTable.afM() + roundId + StringTable.CwJ() + source +
                    StringTable.RI() + ex.GetType().Name + StringTable.Pz() + ex.Message,
                    StringTable.Cwj(),
                    StringTable.Cvp());

                return keys;
            }

            Logger.Info(
                StringTable.Cvt() + StringTable.Cwi() + StringTable.afM() + roundId + StringTable.CwK() + source +
                StringTable.byI() + FormatRound(readRoundId) + StringTable.bue() + devices.Count,
                StringTable.Cwj(),
                StringTable.Cvp());

            // Interfaces that resolve to the same key with the HID map become one group, so a
            // device with several interfaces is read once.
            var groups = devices
                .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, hidKeys), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

            // Each group checks for cancellation and pause first, so an ongoing probe of one
            // device is not cut off by the check for the next.
            foreach (KeyValuePair<string, List<HidDevice>> group in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();

                PauseGate.ThrowIfDisallowed();

                List<HidDevice> candidates = group.Value
                    .OrderByDescending(device => ScoreDevice(device, StandardProfile))
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The first interface in the ranking gives the vendor and product IDs for the
                // registration. The list is never empty, since every group holds at least one
                // device.
                HidDevice primary = candidates[0];

                // Registered with the plain group key and match kind a, and with no model or
                // candidate id. Which profile the device speaks is not known until the probe.
                context.RegisterDevice(new DeviceRegistration
                {
                    PluginId = GameSirPlugin.PluginInfo.Id,
                    Source = DeviceSource.Gamesir,
                    PhysicalKey = group.Key,
                    VendorId = (ushort)primary.VendorID,
                    ProductId = (ushort)primary.ProductID,
                    RoleKey = StringTable.PZ(),
                    MatchType = MatchKind.a
                });

                // The alternate-prefixed key is looked up before the standard-prefixed one, so if
                // both exist the alternate entry drives the cache decision.
                DeviceEntry? existing = FindProbedEntry(group.Key);

                // Cache path. The entry's own prefixed key is reported as present, and it is added
                // to `_touchedKeys` by hand because GetOrCreateEntry is not called.
                if (existing != null && CanUseCache(source, existing))
                {
                    // The prefixed key is what `_entries` and PruneMissing use, not the group key.
                    keys.Add(existing.PhysicalKey);
                    _touchedKeys.Add(existing.PhysicalKey);

                    if (readRoundId.HasValue)
                    {
                        existing.SetRoundId(readRoundId.Value);
                    }

                    // Republished as a cached, non-live reading. The preferred path and identities
                    // of the entry stay unchanged.
                    Publish(existing, existing.LastBatteryPercent, existing.LastIsCharging, context, false, false, false);

                    Logger.Info(
                        StringTable.Cvt() + StringTable.Cwi() + StringTable.afM() + roundId + StringTable.Cwk() +
                        existing.DisplayName + StringTable.afq() + existing.LastBatteryPercent + StringTable.BSE() +
                        existing.LastIsCharging + StringTable.CWh() + existing.LastVerifiedAgeMs,
                        StringTable.Cwj(),
                        StringTable.Cvp());

                    continue;
                }

                // Passes the interface that answered last time, if any, so it is probed first.
                if (!TryProbeDevices(
                        candidates,
                        existing?.PreferredDevicePath,
                        cancellationToken,
                        out ProtocolProfile? profile,
                        out int percent,
                        out bool isCharging,
                        out int frameType,
                        out string devicePath))
                {
                    // A probe cut short by cancellation or pause throws here instead of being
                    // reported as a silent device.
                    cancellationToken.ThrowIfCancellationRequested();

                    PauseGate.ThrowIfDisallowed();

                    // After a failed probe, only a verified entry stays present and is held as
                    // sleeping. For an unverified entry the key is not reported, so PruneMissing
                    // decides whether it is held or removed.
                    if (existing?.HasVerifiedBattery == true)
                    {
                        keys.Add(existing.PhysicalKey);
                        _touchedKeys.Add(existing.PhysicalKey);

                        Publish(existing, existing.LastBatteryPercent, existing.LastIsCharging, context, true, false, false);
                    }

                    // Nothing is registered under a prefixed key for a group whose probe failed.
                    continue;
                }

                // Example: the alternate prefix, the separator from StringTable and group key K
                // together form the entry key. The same device answering as standard would get a
                // separate entry under the standard prefix.
                string physicalKey = profile!.PhysicalKeyPrefix + StringTable.VO() + group.Key;
                // The alternate profile gets one fixed id. The standard profile gets an id
                // combined from its prefix and the group key.
                string deviceId = BuildDeviceId(profile, group.Key);

                // The display name of the profile that matched is used for both the inheritance
                // lookup and the new entry.
                DeviceEntry entry = GetOrCreateEntry(physicalKey, deviceId, profile.DisplayName);

                // Only alternate-profile entries are merged with other alternate-prefixed entries
                // that have the same DeviceId. This folds older alternate entries for the same
                // device into this one.
                if (ReferenceEquals(profile, AlternateProfile))
                {
                    MergeOtherRoleDuplicate(physicalKey, entry);
                }

                entry.RefreshIdentity(deviceId, profile.DisplayName);
                // The plain group key becomes the presence key. Publish uses it when it reports a
                // held level.
                entry.PresencePhysicalKey = group.Key;
                // Remembered so the next probe of this group tries this interface first.
                // ScorePreferredPath adds 1000 for it.
                entry.PreferredDevicePath = devicePath;

                if (readRoundId.HasValue)
                {
                    entry.SetRoundId(readRoundId.Value);
                }

                // Added only after a successful probe, so a group whose probe failed and has no
                // verified entry counts as missing.
                keys.Add(physicalKey);

                // A charging frame without a level takes the last verified level, and the publish
                // is then flagged as from cache.
                BatteryReading reading = ResolveReading(entry, percent, isCharging);

                Publish(entry, reading.Percent, reading.IsCharging, context, false, true, reading.IsFromCache);

                Logger.Info(
                    StringTable.Cvt() + profile.LogTag + StringTable.afM() + roundId + StringTable.CwL() +
                    reading.Percent + StringTable.aGD() + reading.IsCharging + StringTable.Cwl() + reading.IsFromCache +
                    StringTable.aFA() + frameType + StringTable.HK() + entry.DeviceId,
                    StringTable.Cwj(),
                    StringTable.Cvp());
            }

            return keys;
        }

        /// <summary>
        /// Looks up an existing entry for a group key under either probe prefix without creating
        /// one. It returns null when neither exists.
        /// </summary>
        private DeviceEntry? FindProbedEntry(string presenceKey)
        {
            // The alternate prefix is checked first, the same precedence RefreshHidDevices relies
            // on.
            if (_entries.TryGetValue(AlternateProfile.PhysicalKeyPrefix + StringTable.VO() + presenceKey, out var entry))
            {
                return entry;
            }

            return _entries.TryGetValue(StandardProfile.PhysicalKeyPrefix + StringTable.VO() + presenceKey, out entry)
                ? entry
                : null;
        }

        /// <summary>
        /// Looks for another entry whose key starts with either legacy prefix and whose DeviceId
        /// matches this entry's. The one verified most recently is merged in and removed, so the
        /// state of one device is not split across two keys.
        /// </summary>
        private void MergeLegacyDuplicate(
            string physicalKey,
            DeviceEntry entry)
        {
            // The entry's own key is excluded, so an entry whose key itself has a legacy prefix is
            // not merged into itself.
            var duplicate = _entries
                .Where(pair =>
                    !string.Equals(pair.Key, physicalKey, StringComparison.OrdinalIgnoreCase) &&
                    (pair.Key.StartsWith(StringTable.CachedString13674(), StringComparison.OrdinalIgnoreCase) ||
                     pair.Key.StartsWith(StringTable.Cfb(), StringComparison.OrdinalIgnoreCase)) &&
                    string.Equals(pair.Value.DeviceId, entry.DeviceId, StringComparison.OrdinalIgnoreCase))
                .Select(pair => (pair.Key, pair.Value))
                .OrderByDescending(item => item.Value.LastVerifiedAtUtc)
                .FirstOrDefault();

            // FirstOrDefault on an empty sequence gives a default tuple, and its null Value means
            // no duplicate was found.
            if (duplicate.Value == null)
            {
                return;
            }

            // Merges before removing, so the identities and a newer verified level are kept even
            // if the removal loses a race.
            entry.MergeFrom(duplicate.Value);

            // Only the merge of a single duplicate is logged. Further duplicates are picked up on
            // later calls.
            if (_entries.TryRemove(duplicate.Key, out _))
            {
                Logger.Info(
                    StringTable.CwM() + duplicate.Key + StringTable.bnf() + physicalKey + StringTable.HK() + entry.DeviceId,
                    StringTable.Cwm(),
                    StringTable.Cvp());
            }
        }

        /// <summary>
        /// Same as the legacy merge, but only among alternate-prefixed keys. BuildDeviceId gives
        /// alternate entries one fixed id, so entries created under it share a DeviceId unless
        /// RefreshIdentity kept an earlier one after verification.
        /// </summary>
        private void MergeOtherRoleDuplicate(
            string physicalKey,
            DeviceEntry entry)
        {
            // Sorted by verification time with the newest first. Entries never verified have null
            // and come last.
            var duplicate = _entries
                .Where(pair =>
                    !string.Equals(pair.Key, physicalKey, StringComparison.OrdinalIgnoreCase) &&
                    pair.Key.StartsWith(AlternateProfile.PhysicalKeyPrefix + StringTable.VO(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(pair.Value.DeviceId, entry.DeviceId, StringComparison.OrdinalIgnoreCase))
                .Select(pair => (pair.Key, pair.Value))
                .OrderByDescending(item => item.Value.LastVerifiedAtUtc)
                .FirstOrDefault();

            if (duplicate.Value == null)
            {
                return;
            }

            entry.MergeFrom(duplicate.Value);

            if (_entries.TryRemove(duplicate.Key, out _))
            {
                Logger.Info(
                    StringTable.CwN() + duplicate.Key + StringTable.bnf() + physicalKey + StringTable.HK() + entry.DeviceId,
                    StringTable.Cwn(),
                    StringTable.Cvp());
            }
        }

        /// <summary>
        /// A general version of the prefix-limited merge for any profile. It is called only for
        /// profiles with an alternate product ID, where one device can show up under several
        /// product IDs.
        /// </summary>
        private void MergeProfileDuplicate(
            ProtocolProfile profile,
            string physicalKey,
            DeviceEntry entry)
        {
            // Only keys with this profile's prefix and separator are searched, so entries of other
            // profiles are never merged in.
            var duplicate = _entries
                .Where(pair =>
                    !string.Equals(pair.Key, physicalKey, StringComparison.OrdinalIgnoreCase) &&
                    pair.Key.StartsWith(profile.PhysicalKeyPrefix + StringTable.VO(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(pair.Value.DeviceId, entry.DeviceId, StringComparison.OrdinalIgnoreCase))
                .Select(pair => (pair.Key, pair.Value))
                .OrderByDescending(item => item.Value.LastVerifiedAtUtc)
                .FirstOrDefault();

            if (duplicate.Value == null)
            {
                return;
            }

            entry.MergeFrom(duplicate.Value);

            if (_entries.TryRemove(duplicate.Key, out _))
            {
                Logger.Info(
                    StringTable.Cvt() + profile.LogTag + StringTable.CwO() + duplicate.Key + StringTable.bnf() +
                    physicalKey + StringTable.HK() + entry.DeviceId,
                    StringTable.Cwo(),
                    StringTable.Cvp());
            }
        }

        /// <summary>
        /// Builds the DeviceId for an entry created after a probe. Two profiles use one fixed
        /// formatted id. Any other profile combines its id prefix with the group key, so each
        /// device gets its own id.
        /// </summary>
        private static string BuildDeviceId(
            ProtocolProfile profile,
            string presenceKey)
        {
            // The fixed alternate id is formatted with product 4158, so it does not depend on
            // which 4176 interface answered.
            if (ReferenceEquals(profile, AlternateProfile))
            {
                return BatteryTextFormatter.FormatDeviceStatus(StringTable.CwP(), 13623, 4158);
            }

            if (ReferenceEquals(profile, MultiPidProfile))
            {
                return BatteryTextFormatter.FormatDeviceStatus(StringTable.Cwp(), 13623, 4348);
            }

            // For the standard profile, this gives a different DeviceId for each physical group
            // key.
            return DeviceScanner.CombineKey(profile.DeviceIdPrefix, presenceKey);
        }

        /// <summary>
        /// Probes the interfaces of one group in ranked order and stops at the first that answers.
        /// It returns the profile that matched, the parsed values and the path of that interface.
        /// On failure all out values keep their defaults, with frame type -1.
        /// </summary>
        private static bool TryProbeDevices(
            IReadOnlyList<HidDevice> devices,
            string? preferredDevicePath,
            CancellationToken cancellationToken,
            out ProtocolProfile? profile,
            out int percent,
            out bool isCharging,
            out int frameType,
            out string devicePath)
        {
            profile = null;
            percent = 0;
            isCharging = false;
            frameType = -1;
            devicePath = string.Empty;

            // The preferred path adds 1000 to its score, which is more than the largest
            // ScoreDevice result, so it always comes first. Ties between other interfaces are
            // broken by path.
            var ordered = devices
                .OrderByDescending(device =>
                    ScoreDevice(device, StandardProfile) + ScorePreferredPath(device, preferredDevicePath ?? string.Empty))
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

            foreach (HidDevice device in ordered)
            {
                cancellationToken.ThrowIfCancellationRequested();

                PauseGate.ThrowIfDisallowed();

                // Each failed probe can take about a second, so a group with three silent
                // interfaces costs about three seconds.
                if (TryProbeDevice(device, cancellationToken, out profile, out percent, out isCharging, out frameType))
                {
                    // A null path is stored as empty, which ScorePreferredPath treats as having no
                    // preference.
                    devicePath = device.DevicePath ?? string.Empty;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Opens one interface, sends the identify request, and reads for up to 1000 ms until a
        /// frame matches the standard or alternate parser. A product 4176 interface counts only
        /// when the alternate parser matches. Errors while opening or writing are logged at info
        /// level and give false.
        /// </summary>
        private static bool TryProbeDevice(
            HidDevice device,
            CancellationToken cancellationToken,
            out ProtocolProfile? profile,
            out int percent,
            out bool isCharging,
            out int frameType)
        {
            profile = null;
            percent = 0;
            isCharging = false;
            frameType = -1;

            string probeId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
            // Lengths are read before the stream is opened and serve both as a gate and as the
            // read buffer size.
            int inputLength = device.GetMaxInputReportLength();
            int outputLength = device.GetMaxOutputReportLength();
            string path = device.DevicePath ?? string.Empty;

            // The limits 32 and 14 are the output report length and response minimum of the
            // standard and alternate profiles. Interfaces too small for them are skipped without
            // being opened.
            if (outputLength < 32 || inputLength < 14)
            {
                Logger.Info(
                    StringTable.CwQ() + probeId + StringTable.Cks() + inputLength + StringTable.afx() + outputLength +
                    StringTable.Wt() + path,
                    StringTable.Cwq(),
                    StringTable.Cvp());

                return false;
            }

            // The stream is disposed when the try block ends, on success, on failure or when an
            // exception is caught.
            try
            {
                using HidStream stream = device.Open();

                // 250 ms timeouts let the 1000 ms loop try about four reads, with short sleeps in
                // between.
                stream.ReadTimeout = 250;
                stream.WriteTimeout = 250;

                byte[] request = ProtocolHelper.BuildIdentifyRequest();

                stream.Write(request);

                // The buffer is at least 14 bytes, even if the interface reports a smaller input
                // length.
                int bufferLength = Math.Max(inputLength, 14);
                var stopwatch = Stopwatch.StartNew();

                while (!cancellationToken.IsCancellationRequested && stopwatch.ElapsedMilliseconds < 1000)
                {
                    // A new buffer for each read, so bytes from an earlier longer read cannot leak
                    // into a shorter one.
                    byte[] buffer = new byte[bufferLength];

                    try
                    {
                        int read = stream.Read(buffer, 0, buffer.Length);

                        // An empty read goes straight to the next iteration without the 50 ms
                        // sleep.
                        if (read <= 0)
                        {
                            continue;
                        }

                        // A frame that does not match is logged only in verbose mode. The loop
                        // keeps reading until the time runs out.
                        if (TryMatchProbeResponse(buffer, read, out profile, out percent, out isCharging, out frameType, out string detail))
                        {
                            // A 4176 interface answering with a standard frame is ignored, and the
                            // loop reads the next frame right away, without the sleep.
                            if (device.ProductID == 4176 && !ReferenceEquals(profile, AlternateProfile))
                            {
                                Logger.Info(
                                    StringTable.CwQ() + probeId + StringTable.CwR() +
                                    device.ProductID.ToString(StringTable.hW()) + StringTable.Pz() + detail,
                                    StringTable.Cwq(),
                                    StringTable.Cvp());

                                continue;
                            }

                            return true;
                        }

                        if (VerboseProtocolLogs)
                        {
                            Logger.Info(
                                StringTable.CwQ() + probeId + StringTable.Cwr() + read + StringTable.RI() + detail +
                                StringTable.aFs() + FormatBytes(buffer.Take(read).ToArray(), Math.Min(read, 64)),
                                StringTable.Cwq(),
                                StringTable.Cvp());
                        }
                    }
                    catch (TimeoutException)
                    {
                    }

                    // Sleeps only if time remains, so the final iteration does not wait for
                    // nothing.
                    if (stopwatch.ElapsedMilliseconds < 1000)
                    {
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Info(
                    StringTable.CwQ() + probeId + StringTable.CkU() + ex.GetType().Name + StringTable.Pz() + ex.Message +
                    StringTable.Wt() + path,
                    StringTable.Cwq(),
                    StringTable.Cvp());
            }

            return false;
        }

        /// <summary>
        /// Tries the standard frame-type-6 parser first and then the variant. The profile returned
        /// is the one whose parser matched. If neither matches, the detail combines both parsers'
        /// reasons.
        /// </summary>
        private static bool TryMatchProbeResponse(
            byte[] buffer,
            int length,
            out ProtocolProfile? profile,
            out int percent,
            out bool isCharging,
            out int frameType,
            out string detail)
        {
            // A frame accepted by both parsers is always taken as standard, because this check
            // comes first.
            if (ProtocolHelper.TryParseFrameType6(buffer, length, out percent, out isCharging, out frameType, out detail))
            {
                profile = StandardProfile;
                return true;
            }

            // The variant parser overwrites the out values. On a match, the detail is cleared
            // because the standard parser's reason no longer applies.
            if (ProtocolHelper.TryParseFrameType6Variant(buffer, length, out percent, out isCharging, out frameType, out string alternateDetail))
            {
                profile = AlternateProfile;
                detail = string.Empty;
                return true;
            }

            profile = null;
            // Both failure reasons are kept so a verbose log shows why each parser rejected the
            // frame.
            detail = StringTable.CwS() + detail + StringTable.Cws() + alternateDetail;
            return false;
        }

        /// <summary>
        /// Runs one profile's pass. It lists matching USB interfaces, groups them by resolved key,
        /// registers each group, and then publishes a cached level, a live read or a held level.
        /// Unlike the probe pass, each group's key is counted as present before any read, so a
        /// device that stays silent here is never pruned.
        /// </summary>
        private HashSet<string> RefreshProfileDevices(
            ProtocolProfile profile,
            IBatteryProviderContext context,
            string source,
            int? readRoundId,
            IReadOnlyDictionary<string, Guid> hidKeys,
            CancellationToken cancellationToken)
        {
            string roundId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<HidDevice> devices;

            try
            {
                // A profile with extra product IDs lists every vendor device and filters by any of
                // its IDs. Otherwise HidSharp filters by the single product ID.
                IEnumerable<HidDevice> matches = profile.AlternateProductId.HasValue || profile.AdditionalProductId.HasValue
                    ? DeviceList.Local.GetHidDevices(13623)
                        .Where(device =>
                            device.ProductID == profile.ProductId ||
                            (profile.AlternateProductId.HasValue && device.ProductID == profile.AlternateProductId.Value) ||
                            (profile.AdditionalProductId.HasValue && device.ProductID == profile.AdditionalProductId.Value))
                    : DeviceList.Local.GetHidDevices(13623, profile.ProductId);

                // Inside the try block, so an enumeration failure is logged and gives an empty
                // result instead of ending the round.
                devices = matches
                    .Where(DeviceScanner.IsUsbDevice)
                    .OrderByDescending(device => ScoreDevice(device, profile))
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Warn(
                    StringTable.Cvt() + profile.LogTag + StringTable.afM() + roundId + StringTable.CwJ() + source +
                    StringTable.RI() + ex.GetType().Name + StringTable.Pz() + ex.Message,
                    StringTable.CwT(),
                    StringTable.Cvp());

                return keys;
            }

            Logger.Info(
                StringTable.Cvt() + profile.LogTag + StringTable.afM() + roundId + StringTable.CwK() + source +
                StringTable.byI() + FormatRound(readRoundId) + StringTable.bue() + devices.Count,
                StringTable.CwT(),
                StringTable.Cvp());

            // Groups the interfaces of one physical device under the key resolved with the map
            // from the start of the round.
            var groups = devices
                .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, hidKeys), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, List<HidDevice>> group in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();

                PauseGate.ThrowIfDisallowed();

                // Keys are formed as prefix, separator and group key, the same layout the probe
                // pass uses for its profiles.
                string physicalKey = profile.PhysicalKeyPrefix + StringTable.VO() + group.Key;

                // Added before any read, so a failed or skipped read still keeps this entry out of
                // PruneMissing.
                keys.Add(physicalKey);

                List<HidDevice> candidates = group.Value
                    .OrderByDescending(device => ScoreDevice(device, profile))
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                HidDevice primary = candidates[0];
                string deviceId = DeviceScanner.CombineKey(profile.DeviceIdPrefix, group.Key);

                // The deviceId built here is only a candidate. GetOrCreateEntry may carry over the
                // DeviceId of an unclaimed verified entry with the same display name.
                DeviceEntry entry = GetOrCreateEntry(physicalKey, deviceId, profile.DisplayName);

                // Only profiles with an alternate product ID merge duplicates, because only they
                // can list one device under several product IDs.
                if (profile.AlternateProductId.HasValue)
                {
                    MergeProfileDuplicate(profile, physicalKey, entry);
                }

                // Registers with the group key and the entry's current DeviceId, so any inherited
                // or merged id is the one the context sees.
                context.RegisterDevice(new DeviceRegistration
                {
                    PluginId = GameSirPlugin.PluginInfo.Id,
                    Source = DeviceSource.Gamesir,
                    PhysicalKey = group.Key,
                    VendorId = (ushort)primary.VendorID,
                    ProductId = (ushort)primary.ProductID,
                    RoleKey = StringTable.PZ(),
                    ModelKey = profile.DisplayName,
                    CandidateDeviceId = entry.DeviceId,
                    CandidateDisplayName = profile.DisplayName,
                    MatchType = MatchKind.A
                });

                // Until the first verified reading, this resets the DeviceId to the freshly built
                // one. After that, only the name is updated.
                entry.RefreshIdentity(deviceId, profile.DisplayName);
                // The presence key is always set before publishing, so a held report here uses the
                // group key.
                entry.PresencePhysicalKey = group.Key;

                if (readRoundId.HasValue)
                {
                    entry.SetRoundId(readRoundId.Value);
                }

                if (VerboseProtocolLogs)
                {
                    Logger.Info(
                        StringTable.Cvt() + profile.LogTag + StringTable.afM() + roundId + StringTable.Cwt() + physicalKey +
                        StringTable.aWE() + primary.ProductID.ToString(StringTable.hW()) +
                        StringTable.afY() + primary.GetMaxInputReportLength() +
                        StringTable.afx() + primary.GetMaxOutputReportLength() +
                        StringTable.afN() + primary.GetMaxFeatureReportLength() +
                        StringTable.Wt() + (primary.DevicePath ?? StringTable.bSw()),
                        StringTable.CwT(),
                        StringTable.Cvp());
                }

                // Three outcomes: a fresh-enough cached level, a live read, or, after a failed
                // read, a held level for a verified entry and nothing for an unverified one.
                if (CanUseCache(source, entry))
                {
                    Publish(entry, entry.LastBatteryPercent, entry.LastIsCharging, context, false, false, false);

                    Logger.Info(
                        StringTable.Cvt() + profile.LogTag + StringTable.afM() + roundId + StringTable.CwU() +
                        entry.LastBatteryPercent + StringTable.BSE() + entry.LastIsCharging + StringTable.CWh() +
                        entry.LastVerifiedAgeMs,
                        StringTable.CwT(),
                        StringTable.Cvp());
                }
                else if (TryReadProfileBattery(profile, candidates, entry, cancellationToken, out var reading))
                {
                    // The IsFromCache flag from ResolveReading is passed on, so a charging frame
                    // without a level does not overwrite the stored level.
                    Publish(entry, reading.Percent, reading.IsCharging, context, false, true, reading.IsFromCache);

                    Logger.Info(
                        StringTable.Cvt() + profile.LogTag + StringTable.afM() + roundId + StringTable.CwL() +
                        reading.Percent + StringTable.aGD() + reading.IsCharging + StringTable.Cwl() +
                        reading.IsFromCache + StringTable.HK() + entry.DeviceId,
                        StringTable.CwT(),
                        StringTable.Cvp());
                }
                else
                {
                    // A read cut off by cancellation or pause throws instead of being reported as
                    // a sleeping device.
                    cancellationToken.ThrowIfCancellationRequested();

                    PauseGate.ThrowIfDisallowed();

                    Logger.Info(
                        StringTable.Cvt() + profile.LogTag + StringTable.afM() + roundId + StringTable.Cwu() +
                        physicalKey + StringTable.Cfu() + entry.HasVerifiedBattery,
                        StringTable.CwT(),
                        StringTable.Cvp());

                    // An unverified entry publishes nothing after a failed read, but its key was
                    // already counted as present.
                    if (entry.HasVerifiedBattery)
                    {
                        Publish(entry, entry.LastBatteryPercent, entry.LastIsCharging, context, true, false, false);
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Tries the group's interfaces in ranked order, with the remembered path first, until one
        /// gives a reading. The interface that answered becomes the entry's preferred path for the
        /// next read.
        /// </summary>
        private static bool TryReadProfileBattery(
            ProtocolProfile profile,
            IReadOnlyList<HidDevice> devices,
            DeviceEntry entry,
            CancellationToken cancellationToken,
            out BatteryReading reading)
        {
            reading = default;

            // The same ranking as in TryProbeDevices, but scored against this profile's report
            // lengths.
            var ordered = devices
                .OrderByDescending(device => ScoreDevice(device, profile) + ScorePreferredPath(device, entry.PreferredDevicePath))
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

            foreach (HidDevice device in ordered)
            {
                cancellationToken.ThrowIfCancellationRequested();

                PauseGate.ThrowIfDisallowed();

                if (TryReadDeviceBattery(profile, device, entry, cancellationToken, out reading))
                {
                    // Stored only on success, so a preferred path that fails keeps its place until
                    // another interface answers.
                    entry.PreferredDevicePath = device.DevicePath ?? string.Empty;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads one interface with the profile's own query and parser. It checks the profile's
        /// report lengths first, uses 250 ms I/O timeouts, reads for up to 1000 ms, and replaces
        /// the charging flag by product ID when the profile asks for it.
        /// </summary>
        private static bool TryReadDeviceBattery(
            ProtocolProfile profile,
            HidDevice device,
            DeviceEntry entry,
            CancellationToken cancellationToken,
            out BatteryReading reading)
        {
            reading = default;

            string readId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
            int inputLength = device.GetMaxInputReportLength();
            int outputLength = device.GetMaxOutputReportLength();
            string path = device.DevicePath ?? string.Empty;

            // Example: for the multi-product profile, an interface must offer at least a 64-byte
            // output report and a 37-byte input report, or it is skipped without being opened.
            if (outputLength < profile.ReportLength || inputLength < profile.ResponseMinimumLength)
            {
                Logger.Info(
                    StringTable.Cvt() + profile.LogTag + StringTable.afM() + readId + StringTable.Cks() + inputLength +
                    StringTable.afx() + outputLength + StringTable.Wt() + path,
                    StringTable.CwV(),
                    StringTable.Cvp());

                return false;
            }

            try
            {
                using HidStream stream = device.Open();

                // The same 250 ms timeouts as the probe, so the 1000 ms window allows about four
                // blocking reads.
                stream.ReadTimeout = 250;
                stream.WriteTimeout = 250;

                // Each profile builds its own request. The request bytes are always logged before
                // writing, not only in verbose mode.
                byte[] request = profile.BuildQuery();

                Logger.Info(
                    StringTable.Cvt() + profile.LogTag + StringTable.afM() + readId + StringTable.CcP() + request.Length +
                    StringTable.aFs() + FormatBytes(request, request.Length) + StringTable.Wt() + path,
                    StringTable.CwV(),
                    StringTable.Cvp());

                stream.Write(request);

                // At least the profile's response minimum, even if the interface reports a smaller
                // input length.
                int bufferLength = Math.Max(inputLength, profile.ResponseMinimumLength);
                var stopwatch = Stopwatch.StartNew();
                int readCount = 0;
                // Holds the reason for the last failure: a parser rejection or a timeout. The exit
                // log uses it when no frame matches.
                string lastDetail = StringTable.bzE();

                // The count includes reads that timed out or returned nothing, so the success log
                // shows how many tries it took.
                while (!cancellationToken.IsCancellationRequested && stopwatch.ElapsedMilliseconds < 1000)
                {
                    readCount++;

                    byte[] buffer = new byte[bufferLength];

                    try
                    {
                        int read = stream.Read(buffer, 0, buffer.Length);

                        if (read <= 0)
                        {
                            continue;
                        }

                        if (VerboseProtocolLogs)
                        {
                            Logger.Info(
                                StringTable.Cvt() + profile.LogTag + StringTable.afM() + readId + StringTable.afP() +
                                readCount + StringTable.afp() + read + StringTable.aFs() +
                                FormatBytes(buffer.Take(read).ToArray(), Math.Min(read, 64)),
                                StringTable.CwV(),
                                StringTable.Cvp());
                        }

                        if (TryParseProfileResponse(profile, buffer, read, entry, out reading, out int frameType, out lastDetail))
                        {
                            // The product ID of the interface replaces the charging flag.
                            // ResolveReading has already run on the frame's own flag, so whether a
                            // cached level was used was decided by the frame.
                            if (profile.ResolveChargingByProductId != null)
                            {
                                reading = new BatteryReading(
                                    reading.Percent,
                                    profile.ResolveChargingByProductId(device.ProductID),
                                    reading.IsFromCache);
                            }

                            Logger.Info(
                                StringTable.Cvt() + profile.LogTag + StringTable.afM() + readId + StringTable.CEl() +
                                reading.Percent + StringTable.aGD() + reading.IsCharging + StringTable.Cwl() +
                                reading.IsFromCache + StringTable.aFA() + frameType + StringTable.alW() + readCount,
                                StringTable.CwV(),
                                StringTable.Cvp());

                            return true;
                        }
                    }
                    catch (TimeoutException)
                    {
                        // A timeout only changes the last detail. The loop goes on until the 1000
                        // ms window closes.
                        lastDetail = StringTable.Cft();
                    }

                    // No sleep after the last iteration once the time is up.
                    if (stopwatch.ElapsedMilliseconds < 1000)
                    {
                        Thread.Sleep(50);
                    }
                }

                // Reached when the window closes or the token is cancelled without a matching
                // frame. Cancellation is left to the caller to check.
                Logger.Info(
                    StringTable.Cvt() + profile.LogTag + StringTable.afM() + readId + StringTable.Ckw() + lastDetail +
                    StringTable.Wt() + path,
                    StringTable.CwV(),
                    StringTable.Cvp());

                return false;
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Info(
                    StringTable.Cvt() + profile.LogTag + StringTable.afM() + readId + StringTable.CkU() +
                    ex.GetType().Name + StringTable.Pz() + ex.Message + StringTable.Wt() + path,
                    StringTable.CwV(),
                    StringTable.Cvp());

                return false;
            }
        }

        /// <summary>
        /// Runs the profile's parser and passes a successful result through ResolveReading, so a
        /// charging frame without a level can take the entry's last verified level.
        /// </summary>
        private static bool TryParseProfileResponse(
            ProtocolProfile profile,
            byte[] buffer,
            int length,
            DeviceEntry entry,
            out BatteryReading reading,
            out int frameType,
            out string detail)
        {
            if (!profile.TryParseBattery(buffer, length, out int percent, out bool isCharging, out frameType, out detail))
            {
                reading = default;
                return false;
            }

            // The frame type is set by the parser and is only logged by the caller.
            reading = ResolveReading(entry, percent, isCharging);
            return true;
        }

        /// <summary>
        /// Decides what a parsed frame publishes. Only the case of charging with a negative level
        /// is changed, and every other combination is passed on as a fresh reading.
        /// </summary>
        private static BatteryReading ResolveReading(
            DeviceEntry entry,
            int percent,
            bool isCharging)
        {
            // A negative level while charging means the frame gave no usable level.
            if (isCharging && percent < 0)
            {
                // Example: a charging frame with level -1, and an entry verified at 57, gives 57,
                // charging and from cache, so the stored level is not overwritten.
                if (entry.HasVerifiedBattery && entry.LastBatteryPercent is >= 0 and <= 100)
                {
                    return new BatteryReading(entry.LastBatteryPercent, true, true);
                }

                // With no usable stored level, it reports unknown while charging, and Publish
                // shows -1.
                return new BatteryReading(-1, true, false);
            }

            // A negative level while not charging is passed on as is. Publish shows it as -1, and
            // RecordBattery keeps the old level.
            return new BatteryReading(percent, isCharging, false);
        }

        /// <summary>
        /// Ranks interfaces for a profile: 100 points for each report length that meets the
        /// profile's minimum, plus the input and output lengths, each capped at 64. Example with
        /// the wide-report profile: input 64 and output 65 give 100 + 100 + 64 + 64 = 328. An
        /// interface with 8-byte reports gets only 16.
        /// </summary>
        private static int ScoreDevice(
            HidDevice device,
            ProtocolProfile profile)
        {
            int score = 0;

            if (device.GetMaxInputReportLength() >= profile.ResponseMinimumLength)
            {
                score += 100;
            }

            if (device.GetMaxOutputReportLength() >= profile.ReportLength)
            {
                score += 100;
            }

            // The cap of 64 keeps a very large report from outranking an interface that meets both
            // minimums.
            score += Math.Min(device.GetMaxInputReportLength(), 64);
            score += Math.Min(device.GetMaxOutputReportLength(), 64);

            return score;
        }

        /// <summary>
        /// Adds 1000 when the interface path equals the remembered one, ignoring case. That is more
        /// than the maximum of 328 from ScoreDevice, so the remembered interface always ranks
        /// first.
        /// </summary>
        private static int ScorePreferredPath(
            HidDevice device,
            string preferredDevicePath)
        {
            if (string.IsNullOrEmpty(preferredDevicePath) ||
                !string.Equals(device.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            // An empty preferred path never matches, so an entry with no remembered interface gets
            // no bonus.
            return 1000;
        }

        /// <summary>
        /// Maps a profile's display name to its plugin defaults by exact ordinal comparison.
        /// Gamepads, dongle devices and any other names get the fallback value A.
        /// </summary>
        private static PluginDefaults ResolveDefaults(string displayName)
        {
            if (displayName == StringTable.CfB())
            {
                return PluginDefaults.a;
            }

            if (displayName == StringTable.Tq())
            {
                return PluginDefaults.B;
            }

            if (displayName == StringTable.TR())
            {
                return PluginDefaults.b;
            }

            if (displayName == StringTable.Tr())
            {
                return PluginDefaults.C;
            }

            // The fallback also covers display names from gamepad and device scans, which never
            // equal a profile name.
            return PluginDefaults.A;
        }

        /// <summary>
        /// Gives back the entry for a key, creating it when needed. A new entry may take over a
        /// verified, unclaimed entry with the same display name, including its DeviceId, level and
        /// identities, and that older key is removed.
        /// </summary>
        private DeviceEntry GetOrCreateEntry(
            string physicalKey,
            string deviceId,
            string displayName)
        {
            // Recorded before the lookup, so even an existing entry counts as claimed for the rest
            // of the round.
            _touchedKeys.Add(physicalKey);

            // An existing entry is returned as is. The caller updates its identity and other
            // fields.
            if (_entries.TryGetValue(physicalKey, out var existing))
            {
                return existing;
            }

            // A new key inherits the first verified entry with the same display name that was not
            // already claimed in this round, so a device
            // that shows up under a new path keeps its level and DeviceId. Which one is taken is
            // not defined when several entries share a name.
            KeyValuePair<string, DeviceEntry> previous = _entries.FirstOrDefault(
                pair => pair.Value.HasVerifiedBattery && pair.Value.DisplayName == displayName &&
                        !_touchedKeys.Contains(pair.Key));

            // The inherited DeviceId takes priority, so a device that reappears under a new key
            // keeps the id the context already knows.
            var entry = new DeviceEntry(physicalKey, previous.Value?.DeviceId ?? deviceId, displayName);

            if (previous.Value != null)
            {
                entry.MergeFrom(previous.Value);
                // Cleared after the merge because the old preferred path belongs to an interface
                // under a different key.
                entry.PreferredDevicePath = string.Empty;

                // Removing the old key stops PruneMissing from holding or removing it as a
                // separate device.
                _entries.TryRemove(previous.Key, out _);

                Logger.Info(
                    StringTable.Cwv() + previous.Key + StringTable.bIs() + physicalKey + StringTable.CfP() + entry.DeviceId,
                    StringTable.CwW(),
                    StringTable.Cvp());
            }

            // Indexer assignment, so a concurrent insert of the same key would be overwritten, not
            // duplicated.
            _entries[physicalKey] = entry;

            return entry;
        }

        /// <summary>
        /// Handles every cached entry that no pass reported this round. BatteryStateEvaluator
        /// decides, based on verification, defaults, scan options and observed identities, whether
        /// it is held as sleeping or removed. Then the context is told which DeviceIds of this
        /// source remain.
        /// </summary>
        private void PruneMissing(
            IEnumerable<string> presentKeys,
            IBatteryProviderContext context,
            ScanOptions options)
        {
            var present = new HashSet<string>(presentKeys, StringComparer.OrdinalIgnoreCase);

            // Loops over a snapshot, so removing entries while looping does not affect the
            // enumeration.
            foreach (KeyValuePair<string, DeviceEntry> pair in _entries.ToArray())
            {
                if (present.Contains(pair.Key))
                {
                    continue;
                }

                // Uses the entry's current display name, so entries from the four profiles get
                // their own defaults and all others get the fallback.
                PluginDefaults defaults = ResolveDefaults(pair.Value.DisplayName);

                // The reason is logged when an entry is held and ignored when it is removed.
                if (BatteryStateEvaluator.ShouldHold(
                        pair.Value.HasVerifiedBattery,
                        defaults,
                        options,
                        pair.Value.ObservedIdentities,
                        out string reason))
                {
                    // A non-live publish with markSleeping set. A verified entry takes the held
                    // path in Publish and keeps its last level.
                    Publish(pair.Value, pair.Value.LastBatteryPercent, false, context, true, false, false);

                    Logger.Info(
                        StringTable.Cww() + pair.Value.DeviceId + StringTable.mC() + reason,
                        StringTable.axi(),
                        StringTable.Cvp());
                }
                else if (_entries.TryRemove(pair.Key, out var removed))
                {
                    // Removal only drops the entry from the cache. The context learns of it
                    // through the DeviceId set sent below.
                    Logger.Info(
                        StringTable.CwX() + removed.DisplayName + StringTable.BIN() + removed.PhysicalKey,
                        StringTable.axi(),
                        StringTable.Cvp());
                }
            }

            try
            {
                // Collected after pruning, so held entries are still listed and removed ones are
                // not.
                HashSet<string> deviceIds = _entries.Values
                    .Select(entry => entry.DeviceId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Blocks on the async refresh, which is acceptable here because the round runs on
                // a thread-pool thread. A failure is logged and does not fail the round.
                context.RefreshSourceAsync(DeviceSource.Gamesir, deviceIds).GetAwaiter().GetResult();
            }
            catch (Exception ex)
                when (ex is not PauseBlockedException)
            {
                Logger.Warn(
                    StringTable.Cwx() + ex.GetType().Name + StringTable.Pz() + ex.Message,
                    StringTable.axi(),
                    StringTable.Cvp());
            }
        }

        /// <summary>
        /// The only way levels reach the context. It updates the entry's cache fields and then
        /// either reports a held level through BatteryStateStore or upserts the device. A live,
        /// non-cached call records the level and adds the transport identities. A non-live call is
        /// always sent to the context as cached.
        /// </summary>
        private void Publish(
            DeviceEntry entry,
            int percent,
            bool isCharging,
            IBatteryProviderContext context,
            bool markSleeping = false,
            bool isLiveRead = true,
            bool isFromCache = false)
        {
            // A non-live publish for an entry already marked as sleeping stays sleeping, even if
            // the caller did not ask for that.
            markSleeping |= !isLiveRead && entry.IsSleeping;

            // The held path applies only to verified entries. An unverified one falls through and
            // is upserted with markSleeping passed on.
            if (markSleeping && entry.HasVerifiedBattery)
            {
                entry.IsSleeping = true;
                entry.LastIsCharging = false;

                // Reports with the presence key and the last verified level. It returns without
                // calling UpsertDevice, so the percent passed in is not used on this path.
                BatteryStateStore.ReportHeld(
                    context,
                    GameSirPlugin.PluginInfo.Id,
                    DeviceSource.Gamesir,
                    entry.PresencePhysicalKey,
                    entry.DeviceId,
                    entry.DisplayName,
                    entry.LastBatteryPercent,
                    ResolveDefaults(entry.DisplayName));

                return;
            }

            // Any live publish marks the entry as awake and stores the charging flag, even when
            // the level came from the cache.
            if (isLiveRead)
            {
                entry.LastIsCharging = isCharging;
                entry.IsSleeping = false;
            }

            // A live publish with a cached level skips RecordBattery, so the stored level and
            // verification time stay as they are.
            if (isLiveRead && !isFromCache)
            {
                entry.RecordBattery(percent, isCharging);

                // The identity parsed from the preferred path and the current transport identity
                // are recorded only for a valid, non-negative level.
                TransportIdentity? pathIdentity = TransportIdentity.FromDevicePath(entry.PreferredDevicePath);

                // Together with 2065: both identities are added only when the reading gave a level
                // of zero or more.
                if (percent >= 0 && pathIdentity.HasValue)
                {
                    entry.ObservedIdentities.Add(pathIdentity.Value);
                }

                if (percent >= 0 && entry.CurrentTransportIdentity.HasValue)
                {
                    entry.ObservedIdentities.Add(entry.CurrentTransportIdentity.Value);
                }
            }

            // A non-live publish is always sent as from cache, whatever the caller passed.
            isFromCache |= !isLiveRead;

            // Example: a level of 130 or -5 is sent as -1. RecordBattery has already ignored it
            // for the stored level but still updated the verification time.
            int level = percent is >= 0 and <= 100 ? percent : -1;

            // The positional booleans follow the context's signature. markSleeping reaches the
            // context only for entries without a verified reading, because verified ones returned
            // on the held path.
            context.UpsertDevice(
                entry.DisplayName,
                entry.DeviceId,
                level,
                StringTable.Qz(),
                DeviceSource.Gamesir,
                false,
                markSleeping,
                false,
                isCharging,
                isFromCache,
                null);
        }

        /// <summary>
        /// The common shape of the profile parsers. They return false when the frame does not
        /// match, and in every case the detail explains the result for the logs.
        /// </summary>
        private delegate bool BatteryParseHandler(
            byte[] buffer,
            int length,
            out int percent,
            out bool isCharging,
            out int frameType,
            out string detail);

        /// <summary>
        /// Describes one report protocol: identifying product IDs, key and id prefixes, the display
        /// name, minimum report lengths, and how to build a query and parse a reply. The code
        /// always tells profiles apart with ReferenceEquals against the static instances, not with
        /// record equality.
        /// </summary>
        private sealed record ProtocolProfile(
            string LogTag,
            ushort ProductId,
            string PhysicalKeyPrefix,
            string DeviceIdPrefix,
            string DisplayName,
            int ReportLength,
            int ResponseMinimumLength,
            Func<byte[]> BuildQuery,
            BatteryParseHandler TryParseBattery,
            ushort? AlternateProductId = null,
            Func<int, bool>? ResolveChargingByProductId = null,
            ushort? AdditionalProductId = null);

        /// <summary>
        /// One parsed reading. IsFromCache is true when ResolveReading used the entry's stored
        /// level because the frame had none.
        /// </summary>
        private readonly record struct BatteryReading(
            int Percent,
            bool IsCharging,
            bool IsFromCache = false);

        /// <summary>
        /// Cached state for one physical key across rounds: identity, last level, sleep state,
        /// verification time and observed identities. It has no synchronization of its own and
        /// depends on the round lock.
        /// </summary>
        private sealed class DeviceEntry
        {
            public DeviceEntry(
                string physicalKey,
                string deviceId,
                string displayName)
            {
                PhysicalKey = physicalKey;
                // Starts out equal to the entry key. The HID and profile passes later set it to
                // the plain group key.
                PresencePhysicalKey = physicalKey;
                DeviceId = deviceId;
                DisplayName = displayName;
                // Records when this entry object was created. A merge does not copy it, so AgeMs
                // starts over for a renamed device.
                FirstSeenAtUtc = DateTimeOffset.UtcNow;
            }

            public string PhysicalKey { get; }

            public string PresencePhysicalKey { get; set; }

            public DateTimeOffset FirstSeenAtUtc { get; }

            /// <summary>
            /// Clamped at zero in case the clock goes backwards. It is used only in verbose logs.
            /// </summary>
            public int AgeMs => (int)Math.Max(0d, (DateTimeOffset.UtcNow - FirstSeenAtUtc).TotalMilliseconds);

            public string DeviceId { get; private set; }

            public string DisplayName { get; private set; }

            /// <summary>
            /// Holds only values from 0 to 100. It stays 0 until the first valid reading, and
            /// HasVerifiedBattery is what tells a real level from that default.
            /// </summary>
            public int LastBatteryPercent { get; private set; }

            public bool LastIsCharging { get; set; }

            public bool IsSleeping { get; set; }

            /// <summary>
            /// Vendor/product pairs seen together with a valid reading. They are merged from
            /// duplicates and passed to the hold decision in PruneMissing.
            /// </summary>
            public HashSet<TransportIdentity> ObservedIdentities { get; } = new HashSet<TransportIdentity>();

            /// <summary>
            /// Set by the gamepad and dongle passes before a publish. Publish adds it to
            /// ObservedIdentities on a valid live read.
            /// </summary>
            public TransportIdentity? CurrentTransportIdentity { get; set; }

            public bool HasVerifiedBattery { get; private set; }

            public DateTimeOffset? LastVerifiedAtUtc { get; private set; }

            public string PreferredDevicePath { get; set; } = string.Empty;

            /// <summary>
            /// Gives int.MaxValue when never verified, so the check of at most 5000 ms in
            /// CanUseCache can never pass for such an entry.
            /// </summary>
            public int LastVerifiedAgeMs => LastVerifiedAtUtc.HasValue
                ? (int)Math.Max(0d, (DateTimeOffset.UtcNow - LastVerifiedAtUtc.Value).TotalMilliseconds)
                : int.MaxValue;

            /// <summary>
            /// Starts at -1 and is set on every round with an id, even when no read takes place. It
            /// is used only in logs.
            /// </summary>
            public int LastBatteryReadRoundId { get; private set; } = -1;

            /// <summary>
            /// The DeviceId is fixed after the first verified reading, so later scans or probes
            /// cannot change the id the context already shows. The display name is always replaced.
            /// </summary>
            public void RefreshIdentity(
                string deviceId,
                string displayName)
            {
                // Before verification, the DeviceId follows whatever the current scan or profile
                // gives.
                if (!HasVerifiedBattery)
                {
                    DeviceId = deviceId;
                }

                DisplayName = displayName;
            }

            public void SetRoundId(int roundId)
            {
                LastBatteryReadRoundId = roundId;
            }

            /// <summary>
            /// Records one live reading. Only a level from 0 to 100 replaces the stored level and
            /// sets the verified flag. The charging flag and the verification time are updated in
            /// any case.
            /// </summary>
            public void RecordBattery(
                int percent,
                bool isCharging)
            {
                // Example: recording -1 while verified at 40 keeps 40 and leaves the entry
                // verified, but resets the age used by CanUseCache to zero.
                bool isValid = percent is >= 0 and <= 100;

                if (isValid)
                {
                    LastBatteryPercent = percent;
                }

                LastIsCharging = isCharging;
                // Once set, the verified flag is never cleared, so an invalid reading cannot undo
                // an earlier valid one.
                HasVerifiedBattery = isValid || HasVerifiedBattery;
                LastVerifiedAtUtc = DateTimeOffset.UtcNow;
            }

            /// <summary>
            /// Takes over another entry's state. Identities are combined, the sleep flag is copied,
            /// the battery state is taken when the other entry is verified and newer or this one
            /// has no verified reading, and the preferred path fills in only an empty one.
            /// </summary>
            public void MergeFrom(DeviceEntry other)
            {
                ObservedIdentities.UnionWith(other.ObservedIdentities);
                // Copied even when the other entry's battery state is not taken, so merging a
                // sleeping duplicate can mark an awake entry as sleeping.
                IsSleeping = other.IsSleeping;

                // For two verified entries, the lifted comparison needs both times, and both are
                // set whenever HasVerifiedBattery is true.
                if (other.HasVerifiedBattery &&
                    (!HasVerifiedBattery || other.LastVerifiedAtUtc > LastVerifiedAtUtc))
                {
                    LastBatteryPercent = other.LastBatteryPercent;
                    LastIsCharging = other.LastIsCharging;
                    HasVerifiedBattery = true;
                    LastVerifiedAtUtc = other.LastVerifiedAtUtc;
                }

                // An existing preferred path takes priority. GetOrCreateEntry clears the path
                // after its merge in any case.
                if (string.IsNullOrWhiteSpace(PreferredDevicePath))
                {
                    PreferredDevicePath = other.PreferredDevicePath;
                }
            }
        }
    }
}
