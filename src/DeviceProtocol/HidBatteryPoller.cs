/*
 * Reads battery levels from supported USB HID receivers by exchanging feature reports, then
 * publishes each role's identity, binding and level to the provider context store. ScanAsync lets
 * only one scan run at a time, fetches the role GUIDs, and runs the blocking Scan on the thread
 * pool. Scan groups HID interfaces by a resolved physical key. For each group it tries the battery
 * interfaces in path order under a 3 s budget, and for each left/right role it handshakes,
 * identifies the device, re-checks the status and upserts the level. Per-key state in
 * _deviceStates lasts between scans, so roles not confirmed in a pass are flagged and keys that
 * disappear are removed from the store.
 */
using System.Diagnostics;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using EasyBluetooth.Models;
using BatteryProtocol;
using Core;
using HidBatteryProviders;
using HidSharp;
using Localization;
using UsbCapture;
using static DeviceProtocol.DeviceMapping;

namespace DeviceProtocol
{
    /// <summary>
    /// Polls 2.4G receivers through HID feature reports and publishes the battery level of each role
    /// behind a receiver, marking roles that could not be read.
    /// </summary>
    internal sealed class HidBatteryPoller
    {
        /// <summary>
        /// Time budget per physical device group, measured by one Stopwatch shared by the interface
        /// loop and every feature send and read in FeatureReportChannel. Once it is reached, those
        /// calls throw TimeoutException.
        /// </summary>
        private const long ScanBudgetMs = 3000;
        /// <summary>
        /// Read cutoff below the budget. ReadBatteryCore stops retrying past it, and the caller
        /// skips its second handshake past it, reusing the first status instead.
        /// </summary>
        private const long ReadDeadlineMs = 2700;

        /// <summary>
        /// One slot, so scans never overlap: Scan reads and mutates _deviceStates and the per-role
        /// entries without any other synchronisation.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Case-insensitive to match the comparer used when grouping interfaces by physical key, so
        /// the same device maps to the same state across scans.
        /// </summary>
        private readonly Dictionary<string, DeviceReadState> _deviceStates = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// State for one physical device. StatesByToggle is keyed by mainIsLeft, so it holds at
        /// most two role entries.
        /// </summary>
        private sealed class DeviceReadState
        {
            public readonly Dictionary<bool, DeviceBatteryState> StatesByToggle = new();
            /// <summary>
            /// Which role is read first on the next successful handshake. It starts true (left
            /// first) and flips on each one.
            /// </summary>
            public bool ToggleFlag = true;
        }

        /// <summary>
        /// Per-role cache. An empty ConfirmedDeviceId means nothing has been published for the
        /// role, and MarkRoleUnresolved then does nothing. MatchedProfile keeps the last identified
        /// model so a later failed identification can still publish.
        /// </summary>
        private sealed class DeviceBatteryState
        {
            public KnownDevice? MatchedProfile;
            public string ConfirmedDeviceId = string.Empty;
            public string DisplayName = string.Empty;
        }
        /// <summary>
        /// Waits for the gate, checks cancellation and the pause gate, resolves role GUIDs
        /// asynchronously, then hands them to Scan on a worker thread because HID I/O and its waits
        /// block.
        /// </summary>
        internal async Task ScanAsync(
            IBatteryProviderContext store,
            int? escapeMaxMs,
            CancellationToken cancellationToken)
        {
            // Acquired before the try, so the finally releases only a slot this call actually
            // holds; cancellation while waiting throws without releasing.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var roleIds = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
                await Task.Run(() => Scan(store, escapeMaxMs, roleIds, cancellationToken), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Runs one full pass: per group it reads or flags each role, then drops state for physical
        /// keys no longer present. Cancellation and pause checks throw out of the whole pass.
        /// </summary>
        private void Scan(
            IBatteryProviderContext store,
            int? escapeMaxMs,
            IReadOnlyDictionary<string, Guid> roleIds,
            CancellationToken cancellationToken)
        {
            // Keeps supported vendor/product pairs on USB and groups their interfaces by physical
            // key, so a receiver exposing several interfaces is handled once.
            var devices = DeviceList.Local.GetHidDevices()
                .Where(static device => DeviceMapping.IsSupportedDevice(device.VendorID, device.ProductID))
                .Where(static device => DeviceScanner.IsUsbDevice(device))
                .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, roleIds), StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Snapshot of keys present in this pass; cached keys outside it are removed from the
            // store at the end.
            var activePhysicalKeys = new HashSet<string>(devices.Select(device => device.Key), StringComparer.OrdinalIgnoreCase);

            foreach (var group in devices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                // Per-key lock held for the whole group iteration and released when the
                // iteration's scope ends.
                using var deviceLock = DeviceLockManager.AcquireLock(group.Key, cancellationToken);
                // The first interface supplies the vendor and product ids used for role keys,
                // route keys and bindings.
                var candidate = group.First();
                if (!_deviceStates.TryGetValue(group.Key, out var deviceState))
                {
                    _deviceStates[group.Key] = deviceState = new();
                }

                // Base for newly derived role ids: the main role uses it as is, and the other role
                // appends its role key.
                var mainDeviceId = DeviceScanner.CombineKey(StringTable.un(), group.Key);
                var timer = Stopwatch.StartNew();
                // Ids upserted with a real level in this pass; any cached role whose id is not
                // here is flagged after the interface loop.
                var confirmedDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Set once any interface answers the handshake. If it stays false, the offline
                // path below flags roles from cache or store.
                var discoveredPhysicalDevice = false;
                // Only interfaces passing IsBatteryInterface are tried, in path order so repeated
                // scans try them in the same sequence.
                foreach (var source in group.Where(IsBatteryInterface).OrderBy(static device => device.DevicePath, StringComparer.OrdinalIgnoreCase))
                {
                    if (timer.ElapsedMilliseconds >= ScanBudgetMs)
                    {
                        break;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    try
                    {
                        using var stream = source.Open();
                        // Caps each blocking feature read at 250 ms so one silent interface cannot
                        // eat the whole budget.
                        stream.ReadTimeout = 250;
                        var pipe = new FeatureReportChannel(
                            stream,
                            source.GetMaxFeatureReportLength(),
                            timer,
                            cancellationToken,
                            source.DevicePath);
                        // No parsable status from this interface; try the next one.
                        if (!pipe.TryHandshake(out var deviceInfo))
                        {
                            continue;
                        }
                        discoveredPhysicalDevice = true;
                        // Alternates the read order between scans: if this pass reads left then
                        // right, the next successful pass reads right then left.
                        var requestedMainIsLeft = deviceState.ToggleFlag;
                        deviceState.ToggleFlag = !requestedMainIsLeft;

                        foreach (var mainIsLeft in new[] { requestedMainIsLeft, !requestedMainIsLeft })
                        {
                            // Skips a role the status does not apply to, unless an entry already
                            // exists from an earlier pass; in that case it continues and ends up
                            // flagged at 154.
                            if (!deviceInfo.AppliesTo(mainIsLeft)
                                && !deviceState.StatesByToggle.ContainsKey(mainIsLeft))
                            {
                                continue;
                            }

                            var roleKey = BuildRoleKey(candidate, mainIsLeft);
                            if (!deviceState.StatesByToggle.TryGetValue(mainIsLeft, out var roleEntry))
                            {
                                deviceState.StatesByToggle[mainIsLeft] = roleEntry = new DeviceBatteryState();
                            }

                            // Registers the role binding before any read, so the store knows the
                            // role even if reading fails below.
                            EnsureMetadataSeen(
                                store,
                                candidate,
                                group.Key,
                                roleKey,
                                roleEntry);

                            // With no id yet, adopts an id and name the store already holds for
                            // this key and role, then re-registers the binding with them.
                            if (string.IsNullOrEmpty(roleEntry.ConfirmedDeviceId)
                                && store.TryResolveDevice(
                                    HidBatteryPlugin.PluginInfo.Id,
                                    group.Key,
                                    roleKey,
                                    out var metadataId,
                                    out var metadataName))
                            {
                                roleEntry.ConfirmedDeviceId = metadataId;
                                roleEntry.DisplayName = metadataName;
                                EnsureMetadataSeen(
                                    store,
                                    candidate,
                                    group.Key,
                                    roleKey,
                                    roleEntry);
                            }

                            // The receiver reports the role as unavailable, so the last published
                            // value is flagged instead of read.
                            if (!deviceInfo.IsAvailableFor(mainIsLeft))
                            {
                                MarkRoleUnresolved(store, roleEntry, escapeMaxMs);
                                continue;
                            }

                            // The out flag becomes true only when a device id was parsed from the
                            // reply. A null result with the flag set means the id matched no known
                            // device.
                            var profileResult = pipe.TryReadBattery(mainIsLeft, out var unsupportedDevice);
                            // For this one vendor/product pair, a failed left-role read that
                            // parsed no id falls back to a fixed entry of KnownDevices.
                            if (profileResult == null && !unsupportedDevice
                                && candidate.VendorID == 0x374A && candidate.ProductID == 0xA272
                                && mainIsLeft)
                            {
                                profileResult = DeviceMapping.KnownDevices[3581u];
                            }

                            // Identified but not a known model: only the identity is published,
                            // and the role entry is dropped so it is neither flagged below nor
                            // carried into the next scan.
                            if (unsupportedDevice && profileResult == null)
                            {
                                BatteryReportReader.PublishIdentity(
                                    store,
                                    HidBatteryPlugin.PluginInfo.Id,
                                    DeviceSource.Valkyrie,
                                    group.Key,
                                    (ushort)candidate.VendorID,
                                    (ushort)candidate.ProductID,
                                    GetRouteKey(candidate),
                                    roleKey,
                                    roleEntry.ConfirmedDeviceId);
                                // Removing the entry also clears any cached profile, so the next
                                // scan identifies the role from scratch.
                                deviceState.StatesByToggle.Remove(mainIsLeft);
                                continue;
                            }

                            // Falls back to the profile matched in an earlier pass, so a transient
                            // read failure can still publish a level.
                            profileResult ??= roleEntry.MatchedProfile;

                            if (profileResult == null)
                            {
                                MarkRoleUnresolved(store, roleEntry, escapeMaxMs);
                                continue;
                            }

                            // A newly identified model found after the read deadline is flagged
                            // rather than published, because no time is left for a fresh status.
                            if (unsupportedDevice && timer.ElapsedMilliseconds >= ReadDeadlineMs)
                            {
                                MarkRoleUnresolved(store, roleEntry, escapeMaxMs);
                                continue;
                            }

                            // Before the deadline a second handshake fetches a fresh status for
                            // the level; past it the first status is reused. A level above 100, an
                            // unavailable role or a failed re-handshake flags the role.
                            var latestInfo = deviceInfo;
                            if ((timer.ElapsedMilliseconds < ReadDeadlineMs && !pipe.TryHandshake(out latestInfo))
                                || !latestInfo.IsAvailableFor(mainIsLeft)
                                || latestInfo.BatteryFor(mainIsLeft) > 100)
                            {
                                MarkRoleUnresolved(store, roleEntry, escapeMaxMs);
                                continue;
                            }

                            roleEntry.MatchedProfile = profileResult;
                            // Keeps an existing id. Otherwise the main role key gets mainDeviceId
                            // alone, and any other role gets mainDeviceId + "·" + roleKey.
                            roleEntry.ConfirmedDeviceId = string.IsNullOrEmpty(roleEntry.ConfirmedDeviceId)
                                ? (roleKey == StringTable.PZ() ? mainDeviceId : mainDeviceId + "·" + roleKey)
                                : roleEntry.ConfirmedDeviceId;
                            // Adds a single leading "#": a name "X" becomes "#X", while "#X" stays
                            // unchanged.
                            roleEntry.DisplayName = profileResult.Name.StartsWith("#", StringComparison.Ordinal)
                                ? profileResult.Name
                                : "#" + profileResult.Name;

                            store.ApplyRegistry(new BatteryUpdate
                            {
                                PluginId = HidBatteryPlugin.PluginInfo.Id,
                                Source = DeviceSource.Valkyrie,
                                PhysicalKey = group.Key,
                                VendorId = (ushort)candidate.VendorID,
                                ProductId = (ushort)candidate.ProductID,
                                RouteKey = GetRouteKey(candidate),
                                RoleKey = roleKey,
                                ModelKey = "VR:" + profileResult.Id,
                                DisplayName = roleEntry.DisplayName,
                                ConfirmedDeviceId = roleEntry.ConfirmedDeviceId
                            });
                            // Registers again so the binding carries the id, name and profile set
                            // just above.
                            EnsureMetadataSeen(
                                store,
                                candidate,
                                group.Key,
                                roleKey,
                                roleEntry);

                            if (escapeMaxMs.HasValue)
                            {
                                store.NotifyBatteryLevel(
                                    roleEntry.ConfirmedDeviceId,
                                    escapeMaxMs.Value);
                            }

                            store.UpsertDevice(
                                roleEntry.DisplayName,
                                roleEntry.ConfirmedDeviceId,
                                latestInfo.BatteryFor(mainIsLeft),
                                StringTable.Qz(),
                                DeviceSource.Valkyrie, false, false, false, false, false, null);
                            // Recorded so the cache sweep after the loop does not flag this role.
                            confirmedDeviceIds.Add(roleEntry.ConfirmedDeviceId);
                        }
                        // After the first interface that handshakes, processing stops even if its
                        // roles were flagged. An exception skips this break and moves on to the
                        // next interface, with the timer still running.
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it ends the scan instead of being logged
                        // like an I/O failure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Valkyrie HID operation failed for {source.DevicePath}: {ex.Message}", "ValkyrieDevice", "ScanModel", 125);
                    }
                }

                // No interface answered: known roles are flagged with their last values instead of
                // being read.
                if (!discoveredPhysicalDevice)
                {
                    foreach (var mainIsLeft in new[] { true, false })
                    {
                        var roleKey = BuildRoleKey(candidate, mainIsLeft);
                        // Builds an entry from the store's record when none is cached; a role
                        // unknown to both is skipped.
                        if (!deviceState.StatesByToggle.TryGetValue(mainIsLeft, out var roleEntry))
                        {
                            if (store.TryResolveDevice(
                                    HidBatteryPlugin.PluginInfo.Id,
                                    group.Key,
                                    roleKey,
                                    out var deviceId,
                                    out var displayName))
                            {
                                roleEntry = new DeviceBatteryState
                                {
                                    ConfirmedDeviceId = deviceId,
                                    DisplayName = displayName
                                };
                                deviceState.StatesByToggle[mainIsLeft] = roleEntry;
                            }
                            else
                            {
                                continue;
                            }
                        }

                        EnsureMetadataSeen(
                            store,
                            candidate,
                            group.Key,
                            roleKey,
                            roleEntry);

                        if (string.IsNullOrEmpty(roleEntry.ConfirmedDeviceId)
                            && store.TryResolveDevice(
                                HidBatteryPlugin.PluginInfo.Id,
                                group.Key,
                                roleKey,
                                out var resolvedId,
                                out var resolvedName))
                        {
                            roleEntry.ConfirmedDeviceId = resolvedId;
                            roleEntry.DisplayName = resolvedName;
                            EnsureMetadataSeen(
                                store,
                                candidate,
                                group.Key,
                                roleKey,
                                roleEntry);
                        }

                        // If device read failed / offline, we have to mark the wing accordingly.
                        MarkRoleUnresolved(store, roleEntry, escapeMaxMs);
                    }

                    // With no role known at all, a binding with empty state is registered under
                    // the main role key so the physical device still appears.
                    if (deviceState.StatesByToggle.Count == 0)
                    {
                        EnsureMetadataSeen(
                            store,
                            candidate,
                            group.Key,
                            StringTable.PZ(),
                            new DeviceBatteryState());
                    }
                }

                // Re-registers every cached role and flags any not confirmed in this pass. In the
                // offline path this flags roles already flagged above.
                foreach (var cacheEntry in deviceState.StatesByToggle)
                {
                    var roleKey = BuildRoleKey(candidate, cacheEntry.Key);
                    var roleEntry = cacheEntry.Value;
                    EnsureMetadataSeen(
                        store,
                        candidate,
                        group.Key,
                        roleKey,
                        roleEntry);

                    if (!confirmedDeviceIds.Contains(roleEntry.ConfirmedDeviceId))
                    {
                        MarkRoleUnresolved(store, roleEntry, escapeMaxMs);
                    }
                }
            }

            // The ToList snapshot allows removing from _deviceStates inside the loop.
            foreach (var physicalKey in _deviceStates.Keys.Where(key => !activePhysicalKeys.Contains(key)).ToList())
            {
                foreach (var roleEntry in _deviceStates[physicalKey].StatesByToggle.Values)
                {
                    // Only entries with an id were ever published, so only those are removed from
                    // the store.
                    if (!string.IsNullOrEmpty(roleEntry.ConfirmedDeviceId))
                    {
                        store.RemoveDevice(roleEntry.ConfirmedDeviceId);
                    }
                }

                _deviceStates.Remove(physicalKey);
            }
        }

        /// <summary>
        /// The listed vendor/product and side combinations share the main role key; every other
        /// case gets a left or right key. The main key is the one the id derivation in Scan
        /// compares against.
        /// </summary>
        private static string BuildRoleKey(HidDevice device, bool mainIsLeft)
        {
            if ((device.VendorID == 0x374A && device.ProductID == 0xA272 && mainIsLeft)
                || (device.VendorID == 0x3151 && !mainIsLeft))
            {
                return StringTable.PZ();
            }

            return mainIsLeft ? StringTable.UR() : StringTable.Ur();
        }

        /// <summary>
        /// Formats vendor and product ids with the same format string and joins them with "·".
        /// </summary>
        private static string GetRouteKey(HidDevice device)
        {
            return device.VendorID.ToString(StringTable.hW()) + "·" + device.ProductID.ToString(StringTable.hW());
        }

        /// <summary>
        /// An interface qualifies only with feature reports of at least 64 bytes and either "mi_01"
        /// in its path or the listed vendor/product pair.
        /// </summary>
        private static bool IsBatteryInterface(HidDevice device)
        {
            if (device.GetMaxFeatureReportLength() >= 64)
            {
                return (device.DevicePath ?? string.Empty).Contains("mi_01", StringComparison.OrdinalIgnoreCase)
                    || (device.VendorID == 0x374A && device.ProductID == 0xA272);
            }

            return false;
        }

        /// <summary>
        /// Does nothing without a published id. Otherwise it sends the optional notification, then
        /// publishes a flagged update under the last known name.
        /// </summary>
        private static void MarkRoleUnresolved(
            IBatteryProviderContext store,
            DeviceBatteryState entry,
            int? escapeMaxMs)
        {
            if (string.IsNullOrEmpty(entry.ConfirmedDeviceId))
            {
                return;
            }

            if (escapeMaxMs.HasValue)
            {
                store.NotifyBatteryLevel(entry.ConfirmedDeviceId, escapeMaxMs.Value);
            }

            BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                store,
                entry.DisplayName,
                entry.ConfirmedDeviceId,
                DeviceSource.Valkyrie,
                StringTable.Qz());
        }

        /// <summary>
        /// Called repeatedly as the entry fills in, so each registration carries the current id,
        /// name and profile id (null before a match).
        /// </summary>
        private static void EnsureMetadataSeen(
            IBatteryProviderContext store,
            HidDevice device,
            string physicalKey,
            string roleKey,
            DeviceBatteryState entry)
        {
            store.RegisterDevice(DeviceMapping.CreateBinding(
                physicalKey,
                device.VendorID,
                device.ProductID,
                roleKey,
                entry.ConfirmedDeviceId,
                entry.DisplayName,
                entry.MatchedProfile?.Id));
        }

        /// <summary>
        /// Wraps one open stream for one pass. Every send and read checks cancellation and the
        /// shared stopwatch, so protocol steps stop at the group budget.
        /// </summary>
        private sealed class FeatureReportChannel
        {
            private readonly HidStream _stream;
            private readonly int _reportLength;
            private readonly Stopwatch _timer;
            private readonly CancellationToken _token;
            private readonly string _path;

            internal FeatureReportChannel(HidStream stream, int length, Stopwatch timer, CancellationToken token, string path)
            {
                _stream = stream;
                _reportLength = length;
                _timer = timer;
                _token = token;
                _path = path;
            }

            /// <summary>
            /// Throws TimeoutException once the budget is spent, so callers exit mid-protocol. It
            /// logs the report as hex before sending it.
            /// </summary>
            private void SendFeature(byte command, byte argument = 0)
            {
                _token.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                if (_timer.ElapsedMilliseconds >= ScanBudgetMs)
                {
                    throw new TimeoutException(StringTable.bnU());
                }

                var report = DeviceMapping.BuildReport(_reportLength, command, argument);
                Logger.Error(
                    $"{StringTable.bnu()}{_path}{StringTable.aGa()}{report.Length}{StringTable.aFs()}{Convert.ToHexString(report)}",
                    StringTable.bnV(),
                    "ScanModel",
                    189);
                _stream.SetFeature(report);
            }

            /// <summary>
            /// Unlike SendFeature, this does not check the pause gate; it reads a buffer of the
            /// interface's maximum feature report length.
            /// </summary>
            private byte[] ReadFeature()
            {
                _token.ThrowIfCancellationRequested();
                if (_timer.ElapsedMilliseconds >= ScanBudgetMs)
                {
                    throw new TimeoutException(StringTable.bnU());
                }

                var report = new byte[_reportLength];
                _stream.GetFeature(report);
                Logger.Error(
                    $"{StringTable.bnv()}{_path}{StringTable.aGa()}{report.Length}{StringTable.aFs()}{Convert.ToHexString(report)}",
                    StringTable.vf(),
                    "ScanModel",
                    198);
                return report;
            }

            /// <summary>
            /// Clamps the wait to the budget left. At 2950 ms elapsed, WaitFor(100) waits 50 ms;
            /// past the budget it returns at once. A cancellation signal ends the wait and throws.
            /// </summary>
            private void WaitFor(int milliseconds)
            {
                var remaining = Math.Max(0, (int)ScanBudgetMs - (int)_timer.ElapsedMilliseconds);
                if (_token.WaitHandle.WaitOne(Math.Min(milliseconds, remaining)))
                {
                    _token.ThrowIfCancellationRequested();
                }
            }

            /// <summary>
            /// Command 247, then a read parsed as the receiver status. The short waits on either
            /// side space the reports.
            /// </summary>
            internal bool TryHandshake(out ReceiverStatus status)
            {
                WaitFor(10);
                SendFeature(247, 0);
                WaitFor(10);
                return DeviceMapping.TryParseStatus(DeviceMapping.AsPayloadSpan(ReadFeature()), out status);
            }

            /// <summary>
            /// Converts budget timeouts into a null result; cancellation still propagates.
            /// </summary>
            internal KnownDevice? TryReadBattery(bool mainIsLeft, out bool identified)
            {
                identified = false;
                try
                {
                    return ReadBatteryCore(mainIsLeft, out identified);
                }
                catch (TimeoutException)
                {
                    return null;
                }
            }

            /// <summary>
            /// Makes up to three attempts while before the deadline. Each polls up to five times
            /// for CanSend, sends 246 with the side argument (10 left, 5 right) and then 143, and
            /// polls up to five times for CanRead before sending 252 and reading the payload.
            /// </summary>
            private KnownDevice? ReadBatteryCore(bool mainIsLeft, out bool identified)
            {
                identified = false;
                for (var attempt = 0; attempt < 3 && _timer.ElapsedMilliseconds < ReadDeadlineMs; attempt++)
                {
                    var ready = false;
                    for (var poll = 0; poll < 5; poll++)
                    {
                        WaitFor(100);
                        if (TryHandshake(out var status) && status.IsAvailableFor(mainIsLeft) && status.CanSend)
                        {
                            ready = true;
                            break;
                        }
                    }

                    if (!ready)
                    {
                        // The receiver never became ready to send, so it gives up without further
                        // attempts.
                        return null;
                    }

                    SendFeature(246, mainIsLeft ? (byte)10 : (byte)5);
                    WaitFor(10);
                    SendFeature(143, 0);
                    for (var poll = 0; poll < 5; poll++)
                    {
                        WaitFor(100);
                        if (TryHandshake(out var status) && status.IsAvailableFor(mainIsLeft) && status.CanRead)
                        {
                            SendFeature(252, 0);
                            WaitFor(10);
                            var payload = DeviceMapping.AsPayloadSpan(ReadFeature());
                            if (BatteryReportReader.TryReadDeviceId(payload, out _))
                            {
                                identified = true;
                                if (!DeviceMapping.TryFindKnownDevice(payload, mainIsLeft, out var knownDevice))
                                {
                                    // An id was read but matched no known device: null with
                                    // identified true, which the caller treats as identity-only.
                                    return null;
                                }

                                return knownDevice;
                            }
                        }
                    }

                    // No id in any read poll; pauses before the next attempt, clamped to the
                    // remaining budget.
                    WaitFor(500);
                }

                return null;
            }
        }
    }
}
