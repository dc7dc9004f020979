/*
 * Finds HID interfaces with vendor ID 9639 that the scanner accepts as USB, groups them into one
 * logical device per resolved key, and reads a battery percentage and charging flag from each
 * group through feature reports. StartScanAsync discovers groups and registers them with the
 * provider context, while ReportValueAsync only re-reads groups already held in _devices; both run
 * their blocking work on the thread pool and end by removing states whose key is gone. A group
 * read tries its interfaces best-scored first, each through a HidSharp stream and, if that throws,
 * through a native handle, and each profile is polled for up to 3000 ms. DeviceState remembers the
 * last working path and profile kind between calls.
 */
using System.Linq;

namespace Plugins {
    /// <summary>
    /// Keeps one DeviceState per group key in _devices, plus the last context passed in, which
    /// RemoveMissingDevices uses to report removals.
    /// </summary>
    public sealed class RoyalaxeBatteryProvider : EasyBluetooth.Services.Providers.IBatteryProvider {
        /// <summary>
        /// Overwritten by every StartScanAsync and ReportValueAsync call, so RemoveMissingDevices
        /// reports to whichever context came last; while it is still null, removals are only
        /// logged.
        /// </summary>
        private EasyBluetooth.Services.Providers.IBatteryProviderContext _context;
        public string Name {
            get {
                return Localization.StringTable.GetString9867();
            }
        }
        /// <summary>
        /// Registers every group found in this enumeration. A group that reads successfully is
        /// upserted with its percent and charging flag. A group that has never been read gets one
        /// placeholder entry with percent -1. A previously verified group that now fails is
        /// published as flagged. The profile GUID map is fetched once, before the blocking work
        /// starts, and the local function captures it.
        /// </summary>
        public async System.Threading.Tasks.Task StartScanAsync(EasyBluetooth.Services.Providers.IBatteryProviderContext context, System.Threading.CancellationToken cancellationToken) {
            _context = context;
            var profileGuids = await UsbCapture.DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            void RefreshDevices() {
                try {
                    // Only interfaces with vendor ID 9639 that IsUsbDevice accepts are kept;
                    // ToList takes one snapshot, so the logged count and the grouping describe the
                    // same set.
                    var devices = HidSharp.DeviceList.Local.GetHidDevices().Where(x => x.VendorID == 9639).Where(UsbCapture.DeviceScanner.IsUsbDevice).ToList();
                    var groups = GroupDevices(devices, profileGuids);
                    EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString12791(), 9639.ToString(Localization.StringTable.GetString824()), Localization.StringTable.GetCachedString12636(), devices.Count, Localization.StringTable.GetCachedString12584(), groups.Count), Localization.StringTable.GetCachedString12551(), Localization.StringTable.GetString9869());
                    // Copied before the loop so the removal pass at the end compares _devices
                    // against exactly this scan's groups, ignoring case like the dictionaries do.
                    var knownKeys = new System.Collections.Generic.HashSet<string>(groups.Keys, System.StringComparer.OrdinalIgnoreCase);
                    foreach (var kvp in groups) {
                        // The OperationCanceledException thrown here is caught by the catch below
                        // and only logged, so a cancelled scan skips the removal pass and leaves
                        // _devices as it was.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Any PauseBlockedException, whether from this gate or from a helper,
                        // passes every catch filter in this file and leaves the Task.Run instead
                        // of being logged.
                        Core.PauseGate.ThrowIfDisallowed();
                        var deviceKey = kvp.Key;
                        var group = kvp.Value;
                        if (group.Count == 0) {
                            continue;
                        }
                        // A state is created the first time a key is seen and then kept across
                        // scans, so IsVerified, UiReported and the preferred path carry over; the
                        // key itself is the DeviceId sent to the context.
                        var state = _devices.GetOrAdd(deviceKey, k => new DeviceState(deviceKey));
                        // Recomputed on every scan from the current group, because the group's
                        // interfaces and their sort order come from this enumeration.
                        state.DisplayName = GetDisplayName(group);
                        foreach (var device in group) {
                            EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString12792(), state.DisplayName, Localization.StringTable.GetString4999(), device.VendorID.ToString(Localization.StringTable.GetString824()), Localization.StringTable.GetString5000(), device.ProductID.ToString(Localization.StringTable.GetString824()), Localization.StringTable.GetString2327(), device.DevicePath), Localization.StringTable.GetCachedString12551(), Localization.StringTable.GetString9869());
                            EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString12793(), device.GetMaxInputReportLength().ToString(), Localization.StringTable.GetString7306(), device.GetMaxOutputReportLength().ToString(), Localization.StringTable.GetString7307(), device.GetMaxFeatureReportLength().ToString()), Localization.StringTable.GetCachedString12551(), Localization.StringTable.GetString9869());
                        }
                        // On failure the state decides what the UI sees. A verified device is
                        // published as flagged on each failing scan. An unverified, unreported one
                        // gets a single placeholder. Once an unverified device has UiReported set,
                        // later failures send nothing.
                        if (!TryReadGroup(group, state, cancellationToken, out var reading)) {
                            if (state.IsVerified) {
                                EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString12794(), state.DisplayName, Localization.StringTable.GetString748(), state.DeviceId), Localization.StringTable.GetCachedString12551(), Localization.StringTable.GetString9869());
                                Core.BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, EasyBluetooth.Models.DeviceSource.Royalaxe, Localization.StringTable.GetString1715());
                                state.UiReported = true;
                            }
                            else if (!state.UiReported) {
                                // Percent -1 marks a device whose battery has not been read yet;
                                // setting UiReported keeps this placeholder from being upserted
                                // again on later failed scans.
                                context.UpsertDevice(state.DisplayName, state.DeviceId, -1, Localization.StringTable.GetString1715(), EasyBluetooth.Models.DeviceSource.Royalaxe, false, false, false, false, false, null);
                                state.UiReported = true;
                            }
                            continue;
                        }
                        // Nothing in this class clears IsVerified after this point, so every later
                        // failure for this key goes through the flagged branch and never back to
                        // the placeholder.
                        ApplyReading(state, group, reading);
                        state.IsVerified = true;
                        state.UiReported = true;
                        // The status text switches between two string-table values on IsCharging,
                        // and the same flag is also passed as its own argument.
                        context.UpsertDevice(state.DisplayName, state.DeviceId, reading.Percent, reading.IsCharging ? Localization.StringTable.GetString1716() : Localization.StringTable.GetString1715(), EasyBluetooth.Models.DeviceSource.Royalaxe, false, false, false, reading.IsCharging, false, null);
                        EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString12795(), state.DisplayName, Localization.StringTable.GetString5000(), state.ProductId.ToString(Localization.StringTable.GetString824()), Localization.StringTable.GetString3309(), reading.Percent.ToString(), Localization.StringTable.GetString7288(), reading.IsCharging.ToString(), Localization.StringTable.GetString9892(), reading.ChargingState.ToString(Localization.StringTable.GetString2834())), Localization.StringTable.GetCachedString12551(), Localization.StringTable.GetString9869());
                    }
                    // Drops every state whose key was not grouped in this scan, including keys
                    // added by earlier scans; it runs only if the loop finished without throwing.
                    RemoveMissingDevices(knownKeys);
                }
                catch (System.Exception ex) when (!(ex is Core.PauseBlockedException)) {
                    EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString12796(), ex.Message), ex, Localization.StringTable.GetCachedString12551(), Localization.StringTable.GetString9869());
                }
            }
            // Passing the token to Task.Run means a token that is already cancelled never starts
            // RefreshDevices, and the await then throws a cancellation to the caller.
            await System.Threading.Tasks.Task.Run(RefreshDevices, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Re-reads only devices already in _devices; groups this enumeration finds for new keys
        /// are not added here. On a failed read it never sends a placeholder and never changes
        /// UiReported. The attempt number is forwarded for each known state before its group is
        /// looked up.
        /// </summary>
        public async System.Threading.Tasks.Task ReportValueAsync(EasyBluetooth.Services.Providers.IBatteryProviderContext context, int attempt, System.Threading.CancellationToken cancellationToken) {
            _context = context;
            var profileGuids = await UsbCapture.DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            void RefreshKnownDevices() {
                try {
                    var devices = HidSharp.DeviceList.Local.GetHidDevices().Where(x => x.VendorID == 9639).Where(UsbCapture.DeviceScanner.IsUsbDevice).ToList();
                    var groups = GroupDevices(devices, profileGuids);
                    foreach (var kvp in _devices) {
                        cancellationToken.ThrowIfCancellationRequested();
                        Core.PauseGate.ThrowIfDisallowed();
                        var state = kvp.Value;
                        // Sent for every known state before its presence is checked, so a device
                        // about to be removed below is still notified with this attempt.
                        context.NotifyBatteryLevel(state.DeviceId, attempt);
                        // A known key missing from this enumeration is skipped here and then
                        // removed by the pass after the loop.
                        if (!groups.TryGetValue(kvp.Key, out var group) || group.Count == 0) {
                            continue;
                        }
                        state.DisplayName = GetDisplayName(group);
                        // On failure only a verified device is published as flagged. An unverified
                        // one stays as StartScanAsync last left it.
                        if (!TryReadGroup(group, state, cancellationToken, out var reading)) {
                            if (state.IsVerified) {
                                EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString12797(), state.DisplayName, Localization.StringTable.GetString748(), state.DeviceId), Localization.StringTable.GetCachedString12545(), Localization.StringTable.GetString9869());
                                Core.BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, EasyBluetooth.Models.DeviceSource.Royalaxe, Localization.StringTable.GetString1715());
                            }
                            continue;
                        }
                        ApplyReading(state, group, reading);
                        state.IsVerified = true;
                        context.UpsertDevice(state.DisplayName, state.DeviceId, reading.Percent, reading.IsCharging ? Localization.StringTable.GetString1716() : Localization.StringTable.GetString1715(), EasyBluetooth.Models.DeviceSource.Royalaxe, false, false, false, reading.IsCharging, false, null);
                    }
                    // The removal set is every key grouped in this enumeration, so a known state
                    // survives whenever its key is still present, even if its read failed.
                    RemoveMissingDevices(groups.Keys.ToHashSet(System.StringComparer.OrdinalIgnoreCase));
                }
                catch (System.Exception ex) when (!(ex is Core.PauseBlockedException)) {
                    EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString12798(), ex.Message), ex, Localization.StringTable.GetCachedString12545(), Localization.StringTable.GetString9869());
                }
            }
            // Runs the blocking HID work on the thread pool; as in StartScanAsync, a token
            // cancelled before start means RefreshKnownDevices never runs.
            await System.Threading.Tasks.Task.Run(RefreshKnownDevices, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Removes each state whose key is not in presentKeys. ConcurrentDictionary allows removal
        /// while it is being enumerated. TryRemove returns false if another caller already removed
        /// the key, so each removal is logged and sent to the context at most once.
        /// </summary>
        private void RemoveMissingDevices(System.Collections.Generic.IReadOnlySet<string> presentKeys) {
            foreach (var kvp in _devices) {
                if (presentKeys.Contains(kvp.Key)) {
                    continue;
                }
                if (_devices.TryRemove(kvp.Key, out var removed)) {
                    EasyBluetooth.Services.Logger.Log(Localization.StringTable.GetString9868() + removed.DisplayName + Localization.StringTable.GetString748() + removed.DeviceId, Localization.StringTable.GetString5165(), Localization.StringTable.GetString9869());
                    _context?.RemoveDevice(removed.DeviceId);
                }
            }
        }
        /// <summary>
        /// Keys each interface by CombineKey of a fixed string-table prefix and the scanner's
        /// resolved key, so interfaces that resolve to the same key share one list; grouping and
        /// dictionary both ignore case. Each list is sorted by GetDeviceScore descending, then
        /// ProductID, then path, which makes the order repeatable between scans.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<HidSharp.HidDevice>> GroupDevices(System.Collections.Generic.IEnumerable<HidSharp.HidDevice> devices, System.Collections.Generic.IReadOnlyDictionary<string, System.Guid> profileGuids) {
            return devices.GroupBy(x => UsbCapture.DeviceScanner.CombineKey(Localization.StringTable.GetString2122(), UsbCapture.DeviceScanner.ResolveDeviceKey(x, profileGuids)), System.StringComparer.OrdinalIgnoreCase).ToDictionary(p => p.Key, p => p.OrderByDescending(GetDeviceScore).ThenBy(x => x.ProductID).ThenBy(x => x.DevicePath, System.StringComparer.OrdinalIgnoreCase).ToList(), System.StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Tries each interface once until one yields a reading. The preferred-path bonus of 1000
        /// exceeds the highest possible score of 314 (220+60+24+8+2), so the interface that last
        /// worked is always tried first. The rest keep the score order. An empty list returns false
        /// with reading at default.
        /// </summary>
        private static bool TryReadGroup(System.Collections.Generic.IReadOnlyList<HidSharp.HidDevice> devices, DeviceState state, System.Threading.CancellationToken cancellationToken, out BatteryReading reading) {
            reading = default;
            var preferredPath = state.PreferredDevicePath;
            foreach (var device in devices.OrderByDescending(x => GetDeviceScore(x) + GetPreferredPathBonus(x, preferredPath)).ThenBy(x => x.ProductID).ThenBy(x => x.DevicePath, System.StringComparer.OrdinalIgnoreCase)) {
                cancellationToken.ThrowIfCancellationRequested();
                Core.PauseGate.ThrowIfDisallowed();
                if (TryReadDevice(device, state, cancellationToken, out reading)) {
                    // Only a successful read updates PreferredDevicePath and ProductId; a null
                    // path is stored as empty, and GetPreferredPathBonus then gives no interface
                    // the bonus.
                    state.PreferredDevicePath = device.DevicePath ?? string.Empty;
                    state.ProductId = (ushort)device.ProductID;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reads one interface through a HidSharp stream, trying payload profiles in turn. Any
        /// exception other than PauseBlockedException switches to TryReadDeviceNative with the same
        /// trace id. That covers failing to open the stream and a cancellation raised inside a
        /// profile read.
        /// </summary>
        private static bool TryReadDevice(HidSharp.HidDevice device, DeviceState state, System.Threading.CancellationToken cancellationToken, out BatteryReading reading) {
            reading = default;
            // The first 8 characters of a new GUID tag every log line of this attempt, so the
            // lines of one read, native fallback included, can be matched up.
            var traceId = System.Guid.NewGuid().ToString(Localization.StringTable.GetString890()).Substring(0, 8);
            var inputLength = device.GetMaxInputReportLength();
            var outputLength = device.GetMaxOutputReportLength();
            var featureLength = device.GetMaxFeatureReportLength();
            var path = device.DevicePath ?? string.Empty;
            try {
                // Set before any check, so DevicePath always names the last interface tried,
                // whether it worked or not; the profile log lines print it.
                state.DevicePath = path;
                // Interfaces whose feature reports are shorter than 64 bytes are skipped without
                // being opened; TryReadDeviceNative applies the same limit.
                if (featureLength < 64) {
                    EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString3301()}{device.ProductID.ToString(Localization.StringTable.GetString824())}{Localization.StringTable.GetString3324()}{inputLength}{Localization.StringTable.GetString3323()}{outputLength}{Localization.StringTable.GetString3302()}{featureLength}{Localization.StringTable.GetString2327()}{path}", Localization.StringTable.GetString6562(), Localization.StringTable.GetString9869());
                    return false;
                }
                var stream = OpenStream(device);
                try {
                    // A 250 ms read timeout, far below the 3000 ms polling window in
                    // TryReadProfile, whose TimeoutException catch counts a timeout as one failed
                    // poll.
                    stream.ReadTimeout = 250;
                    // The order depends on the feature length and the last kind that worked for
                    // this device, which is null until some profile has succeeded.
                    var profiles = BatteryProtocol.ReportProtocol.GetPayloadOrder(featureLength, state.LastSuccessfulProfileKind);
                    EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString9870(), traceId, Localization.StringTable.GetString9871(), state.DisplayName, Localization.StringTable.GetString5000(), device.ProductID.ToString(Localization.StringTable.GetString824()), Localization.StringTable.GetString2327(), path), Localization.StringTable.GetString6562(), Localization.StringTable.GetString9869());
                    EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString9870(), traceId, Localization.StringTable.GetString9872(), inputLength.ToString(), Localization.StringTable.GetString7306(), outputLength.ToString(), Localization.StringTable.GetString7307(), featureLength.ToString()), Localization.StringTable.GetString6562(), Localization.StringTable.GetString9869());
                    EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString9870(), traceId, Localization.StringTable.GetString9873(), state.LastSuccessfulProfileKind?.ToString() ?? Localization.StringTable.GetString9874(), Localization.StringTable.GetString9875(), FormatProfiles(profiles)), Localization.StringTable.GetString6562(), Localization.StringTable.GetString9869());
                    for (var index = 0; index < profiles.Length; index++) {
                        var profile = profiles[index];
                        EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString9870(), traceId, Localization.StringTable.GetString9876(), profile.Name, Localization.StringTable.GetString6500(), profile.PayloadOffset.ToString(), Localization.StringTable.GetString3944(), (index + 1).ToString(), Localization.StringTable.GetString823(), profiles.Length.ToString()), Localization.StringTable.GetString6562(), Localization.StringTable.GetString9869());
                        if (!TryReadProfile(device, stream, traceId, state, profile, cancellationToken, out reading)) {
                            continue;
                        }
                        // profileChanged is only logged; storing the kind is what lets the next
                        // GetPayloadOrder call for this device receive it.
                        var profileChanged = !(state.LastSuccessfulProfileKind == profile.Kind);
                        state.LastSuccessfulProfileKind = profile.Kind;
                        EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString9870(), traceId, Localization.StringTable.GetString9877(), profile.Name, Localization.StringTable.GetString9878(), profileChanged), Localization.StringTable.GetString6562(), Localization.StringTable.GetString9869());
                        return true;
                    }
                    // Every profile was tried and none parsed, which includes the case of an empty
                    // profile list.
                    EasyBluetooth.Services.Logger.LogWarning($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9879()}{path}{Localization.StringTable.GetString9875()}{FormatProfiles(profiles)}", Localization.StringTable.GetString6562(), Localization.StringTable.GetString9869());
                    return false;
                }
                finally {
                    // Runs before the outer catch sees any exception, so this stream is closed
                    // before the native fallback opens its own handle to the same path.
                    stream?.Dispose();
                }
            }
            catch (System.Exception ex) when (!(ex is Core.PauseBlockedException)) {
                EasyBluetooth.Services.Logger.LogWarning($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9534()}{device.ProductID.ToString(Localization.StringTable.GetString824())}{Localization.StringTable.GetString3324()}{inputLength}{Localization.StringTable.GetString3323()}{outputLength}{Localization.StringTable.GetString3302()}{featureLength}{Localization.StringTable.GetString2327()}{path}{Localization.StringTable.GetString3313()}{ex.Message}", Localization.StringTable.GetString6562(), Localization.StringTable.GetString9869());
                return TryReadDeviceNative(device, state, traceId, cancellationToken, out reading);
            }
        }
        /// <summary>
        /// Opens the interface non-exclusively, so other programs may keep it open too, with the
        /// Interruptible option set and a priority of 10.
        /// </summary>
        private static HidSharp.HidStream OpenStream(HidSharp.HidDevice device) {
            var config = new HidSharp.OpenConfiguration();
            config.SetOption(HidSharp.OpenOption.Interruptible, true);
            config.SetOption(HidSharp.OpenOption.Exclusive, false);
            config.SetOption(HidSharp.OpenOption.Priority, 10);
            return device.Open(config);
        }
        /// <summary>
        /// Fallback that repeats the profile loop over a handle from DeviceFileIo. It returns false
        /// without trying on short feature reports or a blank path. Every exception except
        /// PauseBlockedException becomes false, including a cancellation from TryReadProfileNative,
        /// so TryReadGroup moves on and its next cancellation check stops the loop.
        /// </summary>
        private static bool TryReadDeviceNative(HidSharp.HidDevice device, DeviceState state, string traceId, System.Threading.CancellationToken cancellationToken, out BatteryReading reading) {
            reading = default;
            var featureLength = device.GetMaxFeatureReportLength();
            var path = device.DevicePath ?? string.Empty;
            if (featureLength < 64 || string.IsNullOrWhiteSpace(path)) {
                return false;
            }
            try {
                EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9880()}{device.ProductID.ToString(Localization.StringTable.GetString824())}{Localization.StringTable.GetString3302()}{featureLength}{Localization.StringTable.GetString2327()}{path}", Localization.StringTable.GetString9881(), Localization.StringTable.GetString9869());
                // using var keeps one handle open across all profiles and closes it whenever the
                // try block is left, on success, failure or exception.
                using var handle = DeviceProfiles.DeviceFileIo.OpenDeviceHandle(path, false);
                var profiles = BatteryProtocol.ReportProtocol.GetPayloadOrder(featureLength, state.LastSuccessfulProfileKind);
                for (var index = 0; index < profiles.Length; index++) {
                    var profile = profiles[index];
                    EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9882()}{profile.Name}{Localization.StringTable.GetString6500()}{profile.PayloadOffset.ToString()}{Localization.StringTable.GetString3944()}{(index + 1).ToString()}{Localization.StringTable.GetString823()}{profiles.Length.ToString()}", Localization.StringTable.GetString9881(), Localization.StringTable.GetString9869());
                    if (!TryReadProfileNative(device, handle, traceId, state, profile, cancellationToken, out reading)) {
                        continue;
                    }
                    // Same bookkeeping as the stream path: the stored kind is what the next
                    // GetPayloadOrder call receives for this device.
                    var profileChanged = !(state.LastSuccessfulProfileKind == profile.Kind);
                    state.LastSuccessfulProfileKind = profile.Kind;
                    EasyBluetooth.Services.Logger.Log(string.Concat(Localization.StringTable.GetString9870(), traceId, Localization.StringTable.GetString9883(), profile.Name, Localization.StringTable.GetString9878(), profileChanged), Localization.StringTable.GetString9881(), Localization.StringTable.GetString9869());
                    return true;
                }
                EasyBluetooth.Services.Logger.LogWarning($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9884()}{path}{Localization.StringTable.GetString9875()}{FormatProfiles(profiles)}", Localization.StringTable.GetString9881(), Localization.StringTable.GetString9869());
                return false;
            }
            catch (System.Exception ex) when (!(ex is Core.PauseBlockedException)) {
                EasyBluetooth.Services.Logger.LogWarning($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9885()}{device.ProductID.ToString(Localization.StringTable.GetString824())}{Localization.StringTable.GetString3302()}{featureLength}{Localization.StringTable.GetString2327()}{path}{Localization.StringTable.GetString3313()}{ex.Message}", Localization.StringTable.GetString9881(), Localization.StringTable.GetString9869());
                return false;
            }
        }
        /// <summary>
        /// Sends one profile's request with SetFeature, then polls GetFeature until a buffer parses
        /// or 3000 ms pass. A failed SetFeature, or a GetFeature error other than a timeout, ends
        /// this profile at once so the caller tries the next. A parse failure or a timeout is
        /// logged and polled again.
        /// </summary>
        private static bool TryReadProfile(HidSharp.HidDevice device, HidSharp.HidStream stream, string traceId, DeviceState state, BatteryProtocol.PayloadDescriptor profile, System.Threading.CancellationToken cancellationToken, out BatteryReading reading) {
            reading = default;
            // The request buffer is sized from the interface's maximum feature length, the same
            // length used for each reply buffer below.
            var request = BatteryProtocol.ReportProtocol.BuildPayloadBuffer(profile, device.GetMaxFeatureReportLength());
            EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9886()}{profile.Name}{Localization.StringTable.GetString9887()}{request.Length.ToString()}{Localization.StringTable.GetString3261()}{ToHex(request)}", Localization.StringTable.GetString9888(), Localization.StringTable.GetString9869());
            try {
                stream.SetFeature(request);
            }
            catch (System.Exception ex) when (!(ex is Core.PauseBlockedException)) {
                EasyBluetooth.Services.Logger.LogWarning($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9889()}{profile.Name}{Localization.StringTable.GetString2327()}{state.DevicePath}{Localization.StringTable.GetString3313()}{ex.Message}", Localization.StringTable.GetString9888(), Localization.StringTable.GetString9869());
                return false;
            }
            // The window is measured from after the request, so SetFeature time does not count.
            // With a 50 ms sleep after each unsuccessful poll, a device that answers instantly
            // with unparsable data is polled about 60 times (3000 / 50).
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var attempt = 0;
            while (stopwatch.ElapsedMilliseconds < 3000L) {
                // This check is outside the inner try, so the cancellation leaves this method and
                // reaches the catch in TryReadDevice.
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;
                var buffer = BatteryProtocol.ReportProtocol.CreateReportBuffer(device.GetMaxFeatureReportLength());
                try {
                    stream.GetFeature(buffer);
                    EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9890()}{profile.Name}{Localization.StringTable.GetString3944()}{attempt.ToString()}{Localization.StringTable.GetString3307()}{buffer.Length.ToString()}{Localization.StringTable.GetString3261()}{ToHex(buffer)}", Localization.StringTable.GetString9888(), Localization.StringTable.GetString9869());
                    BatteryProtocol.BatteryStatus3 status;
                    // On success it also gives the offset at which the status was found. On
                    // failure it gives a reason, which is logged before the next poll.
                    var parsed = BatteryProtocol.ReportProtocol.TryParseBatteryReport(buffer, out status, out var offset, out var reason);
                    if (parsed) {
                        reading = new BatteryReading(status.Percent, status.IsCharging, status.ChargingState);
                        EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9891()}{profile.Name}{Localization.StringTable.GetString3224()}{offset.ToString()}{Localization.StringTable.GetString3309()}{reading.Percent.ToString()}{Localization.StringTable.GetString3334()}{reading.IsCharging.ToString()}{Localization.StringTable.GetString9892()}{reading.ChargingState.ToString(Localization.StringTable.GetString2834())}{Localization.StringTable.GetString2327()}{state.DevicePath}", Localization.StringTable.GetString9888(), Localization.StringTable.GetString9869());
                        return true;
                    }
                    EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9893()}{profile.Name}{Localization.StringTable.GetString3944()}{attempt.ToString()}{Localization.StringTable.GetString2232()}{reason}{Localization.StringTable.GetString2327()}{state.DevicePath}", Localization.StringTable.GetString9888(), Localization.StringTable.GetString9869());
                }
                catch (System.TimeoutException) {
                    // A timeout is not treated as an error: it is logged and the loop keeps
                    // polling until the window closes.
                    EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9894()}{profile.Name}{Localization.StringTable.GetString3944()}{attempt.ToString()}{Localization.StringTable.GetString3337()}{stream.ReadTimeout.ToString()}{Localization.StringTable.GetString2327()}{state.DevicePath}", Localization.StringTable.GetString9888(), Localization.StringTable.GetString9869());
                }
                catch (System.Exception ex) when (!(ex is Core.PauseBlockedException)) {
                    EasyBluetooth.Services.Logger.LogWarning($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9895()}{profile.Name}{Localization.StringTable.GetString3944()}{attempt.ToString()}{Localization.StringTable.GetString2327()}{state.DevicePath}{Localization.StringTable.GetString3313()}{ex.Message}", Localization.StringTable.GetString9888(), Localization.StringTable.GetString9869());
                    return false;
                }
                // The sleep is skipped once the window has ended, so the final failure returns
                // without an extra 50 ms wait.
                if (stopwatch.ElapsedMilliseconds < 3000L) {
                    System.Threading.Thread.Sleep(50);
                }
            }
            // Reached only when the full 3000 ms passed without any reply parsing; the caller then
            // tries the next profile.
            EasyBluetooth.Services.Logger.LogWarning($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9896()}{profile.Name}{Localization.StringTable.GetString9504()}{3000.ToString()}{Localization.StringTable.GetString2327()}{state.DevicePath}", Localization.StringTable.GetString9888(), Localization.StringTable.GetString9869());
            return false;
        }
        /// <summary>
        /// Same request-then-poll sequence as TryReadProfile, over a native handle, with the same
        /// 3000 ms window and 50 ms pause. There is no separate timeout case: any exception from
        /// GetFeature other than PauseBlockedException ends this profile and returns false.
        /// </summary>
        private static bool TryReadProfileNative(HidSharp.HidDevice device, Microsoft.Win32.SafeHandles.SafeFileHandle handle, string traceId, DeviceState state, BatteryProtocol.PayloadDescriptor profile, System.Threading.CancellationToken cancellationToken, out BatteryReading reading) {
            reading = default;
            var request = BatteryProtocol.ReportProtocol.BuildPayloadBuffer(profile, device.GetMaxFeatureReportLength());
            EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9886()}{profile.Name}{Localization.StringTable.GetString9897()}{request.Length.ToString()}{Localization.StringTable.GetString3261()}{ToHex(request)}", Localization.StringTable.GetString9898(), Localization.StringTable.GetString9869());
            try {
                DeviceProfiles.DeviceFileIo.SetFeature(handle, request, false);
            }
            catch (System.Exception ex) when (!(ex is Core.PauseBlockedException)) {
                EasyBluetooth.Services.Logger.LogWarning($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9899()}{profile.Name}{Localization.StringTable.GetString2327()}{state.DevicePath}{Localization.StringTable.GetString3313()}{ex.Message}", Localization.StringTable.GetString9898(), Localization.StringTable.GetString9869());
                return false;
            }
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var attempt = 0;
            while (stopwatch.ElapsedMilliseconds < 3000L) {
                // A cancellation here leaves this method and is caught in TryReadDeviceNative,
                // which then returns false for the whole interface.
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;
                var buffer = BatteryProtocol.ReportProtocol.CreateReportBuffer(device.GetMaxFeatureReportLength());
                try {
                    DeviceProfiles.DeviceFileIo.GetFeature(handle, buffer, false);
                    EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9900()}{profile.Name}{Localization.StringTable.GetString3944()}{attempt.ToString()}{Localization.StringTable.GetString3307()}{buffer.Length.ToString()}{Localization.StringTable.GetString3261()}{ToHex(buffer)}", Localization.StringTable.GetString9898(), Localization.StringTable.GetString9869());
                    BatteryProtocol.BatteryStatus3 status;
                    var parsed = BatteryProtocol.ReportProtocol.TryParseBatteryReport(buffer, out status, out var offset, out var reason);
                    if (parsed) {
                        reading = new BatteryReading(status.Percent, status.IsCharging, status.ChargingState);
                        EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9891()}{profile.Name}{Localization.StringTable.GetString3224()}{offset.ToString()}{Localization.StringTable.GetString3309()}{reading.Percent.ToString()}{Localization.StringTable.GetString3334()}{reading.IsCharging.ToString()}{Localization.StringTable.GetString9892()}{reading.ChargingState.ToString(Localization.StringTable.GetString2834())}{Localization.StringTable.GetString2327()}{state.DevicePath}", Localization.StringTable.GetString9898(), Localization.StringTable.GetString9869());
                        return true;
                    }
                    EasyBluetooth.Services.Logger.Log($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9901()}{profile.Name}{Localization.StringTable.GetString3944()}{attempt.ToString()}{Localization.StringTable.GetString2232()}{reason}{Localization.StringTable.GetString2327()}{state.DevicePath}", Localization.StringTable.GetString9898(), Localization.StringTable.GetString9869());
                }
                catch (System.Exception ex) when (!(ex is Core.PauseBlockedException)) {
                    EasyBluetooth.Services.Logger.LogWarning($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9902()}{profile.Name}{Localization.StringTable.GetString3944()}{attempt.ToString()}{Localization.StringTable.GetString2327()}{state.DevicePath}{Localization.StringTable.GetString3313()}{ex.Message}", Localization.StringTable.GetString9898(), Localization.StringTable.GetString9869());
                    return false;
                }
                if (stopwatch.ElapsedMilliseconds < 3000L) {
                    System.Threading.Thread.Sleep(50);
                }
            }
            EasyBluetooth.Services.Logger.LogWarning($"{Localization.StringTable.GetString9870()}{traceId}{Localization.StringTable.GetString9903()}{profile.Name}{Localization.StringTable.GetString9504()}{3000.ToString()}{Localization.StringTable.GetString2327()}{state.DevicePath}", Localization.StringTable.GetString9898(), Localization.StringTable.GetString9869());
            return false;
        }
        /// <summary>
        /// Refreshes the display name from the group and keeps the charging flag. The percent is
        /// not stored in DeviceState; the callers pass it straight to UpsertDevice.
        /// </summary>
        private static void ApplyReading(DeviceState state, System.Collections.Generic.IReadOnlyList<HidSharp.HidDevice> devices, BatteryReading reading) {
            state.DisplayName = GetDisplayName(devices);
            state.LastIsCharging = reading.IsCharging;
        }
        /// <summary>
        /// Orders interfaces for reading, and feature length dominates: exactly 64 bytes gives 220,
        /// more gives 180. Any interface with at least 64 bytes (lowest 172 after the penalty)
        /// therefore outranks any with less (at most 60+24+8+2 = 94). A main-product interface with
        /// a 64-byte report and a matching name scores 220+60+24 = 304.
        /// </summary>
        private static int GetDeviceScore(HidSharp.HidDevice device) {
            var score = 0;
            var featureLength = device.GetMaxFeatureReportLength();
            var path = device.DevicePath ?? string.Empty;
            var productName = ReadProductName(device);
            if (featureLength >= 64) {
                score += featureLength == 64 ? 220 : 180;
            }
            if (BatteryProtocol.ReportProtocol.IsMainProduct(device.ProductID)) {
                score += 60;
            }
            if (!string.IsNullOrWhiteSpace(productName)) {
                // Adds 24 if the product name contains any of three string-table words, ignoring
                // case; it is added once even when several match.
                if (productName.IndexOf(Localization.StringTable.GetString2122(), System.StringComparison.OrdinalIgnoreCase) >= 0 || productName.IndexOf(Localization.StringTable.GetString9904(), System.StringComparison.OrdinalIgnoreCase) >= 0 || productName.IndexOf(Localization.StringTable.GetString9905(), System.StringComparison.OrdinalIgnoreCase) >= 0) {
                    score += 24;
                }
            }
            // Two independent substring tests on the device path add 8 and 2; both can apply,
            // giving 10.
            if (path.IndexOf(Localization.StringTable.GetString9507(), System.StringComparison.OrdinalIgnoreCase) >= 0) {
                score += 8;
            }
            if (path.IndexOf(Localization.StringTable.GetString9449(), System.StringComparison.OrdinalIgnoreCase) >= 0) {
                score += 2;
            }
            // A single -8 penalty when the path or the product name contains an excluded word,
            // applied once even if both do.
            if (IsExcludedName(path) || IsExcludedName(productName)) {
                score -= 8;
            }
            return score;
        }
        /// <summary>
        /// Gives 1000 only to the interface whose path equals the stored preferred path, ignoring
        /// case; it gives 0 to every other interface, and to all of them while no path is stored.
        /// </summary>
        private static int GetPreferredPathBonus(HidSharp.HidDevice device, string preferredPath) {
            return (string.IsNullOrWhiteSpace(preferredPath) || !string.Equals(device.DevicePath, preferredPath, System.StringComparison.OrdinalIgnoreCase)) ? 0 : 1000;
        }
        /// <summary>
        /// Picks a name in three passes of falling priority over the group's order. First the
        /// ReportProtocol name of the first main-product interface, then the first product name
        /// containing either of two string-table words, then the first non-blank name that is not
        /// excluded. An empty group falls through to the default DeviceState starts with.
        /// </summary>
        private static string GetDisplayName(System.Collections.Generic.IEnumerable<HidSharp.HidDevice> devices) {
            foreach (var device in devices) {
                if (BatteryProtocol.ReportProtocol.IsMainProduct(device.ProductID)) {
                    return BatteryProtocol.ReportProtocol.GetDeviceName(device.ProductID);
                }
            }
            foreach (var device in devices) {
                var name = ReadProductName(device);
                if (!string.IsNullOrWhiteSpace(name)) {
                    if (name.IndexOf(Localization.StringTable.GetString2122(), System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(Localization.StringTable.GetString9904(), System.StringComparison.OrdinalIgnoreCase) >= 0) {
                        return name;
                    }
                }
            }
            foreach (var device in devices) {
                var name = ReadProductName(device);
                if (!string.IsNullOrWhiteSpace(name) && !IsExcludedName(name)) {
                    return name;
                }
            }
            return Localization.StringTable.GetString3615();
        }
        /// <summary>
        /// Never returns null. A null name, an exception other than PauseBlockedException, or a
        /// name equal to one string-table value (ignoring case) all yield an empty string, which
        /// callers treat as having no name.
        /// </summary>
        private static string ReadProductName(HidSharp.HidDevice device) {
            try {
                var name = device.GetProductName();
                return string.Equals(name, Localization.StringTable.GetString1505(), System.StringComparison.OrdinalIgnoreCase) ? string.Empty : (name ?? string.Empty);
            }
            catch (System.Exception ex) when (!(ex is Core.PauseBlockedException)) {
                return string.Empty;
            }
        }
        /// <summary>
        /// Case-insensitive substring test against two string-table words. The argument must not be
        /// null, which holds for both callers because paths and product names are turned into empty
        /// strings first.
        /// </summary>
        private static bool IsExcludedName(string value) {
            return value.IndexOf(Localization.StringTable.GetString9450(), System.StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf(Localization.StringTable.GetString9451(), System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Joins the profile names with a string-table separator, for the log lines that list the
        /// order tried.
        /// </summary>
        private static string FormatProfiles(System.Collections.Generic.IEnumerable<BatteryProtocol.PayloadDescriptor> profiles) {
            return string.Join(Localization.StringTable.GetString1047(), profiles.Select(x => x.Name));
        }
        /// <summary>
        /// BitConverter writes uppercase hex pairs joined by hyphens, and the hyphens become
        /// spaces, so { 0x01, 0xAB } becomes "01 AB".
        /// </summary>
        private static string ToHex(System.Collections.Generic.IEnumerable<byte> bytes) {
            return System.BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
        }
        /// <summary>
        /// One DeviceState per group key, ignoring case to match GroupDevices; entries are added by
        /// StartScanAsync and removed only by RemoveMissingDevices.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DeviceState> _devices = new System.Collections.Concurrent.ConcurrentDictionary<string, DeviceState>(System.StringComparer.OrdinalIgnoreCase);
        public RoyalaxeBatteryProvider() {
        }
        /// <summary>
        /// Mutable per-device memory that outlives single scans. It is reached only through
        /// _devices and has no locking of its own.
        /// </summary>
        private sealed class DeviceState {
            private readonly string _deviceId;
            private string _displayName = Localization.StringTable.GetString3615();
            /// <summary>
            /// Path of the last interface tried, written at the start of each TryReadDevice whether
            /// or not the read succeeds.
            /// </summary>
            private string _devicePath = string.Empty;
            /// <summary>
            /// Path of the last interface that produced a reading; empty until one does, and
            /// TryReadGroup uses it to try that interface first.
            /// </summary>
            private string _preferredDevicePath = string.Empty;
            /// <summary>
            /// Product ID of the interface that last produced a reading, logged by StartScanAsync
            /// after each successful scan.
            /// </summary>
            private ushort _productId;
            private bool _lastIsCharging;
            /// <summary>
            /// Becomes true after the first successful read, and from then on failures are
            /// published as flagged instead of shown as placeholders.
            /// </summary>
            private bool _isVerified;
            /// <summary>
            /// Marks that StartScanAsync has already sent this device to the context, so the -1
            /// placeholder is upserted at most once.
            /// </summary>
            private bool _uiReported;
            /// <summary>
            /// Kind of the profile that last parsed, passed to GetPayloadOrder; null until some
            /// profile succeeds on this device.
            /// </summary>
            private System.Nullable<BatteryProtocol.ReportKind> _lastSuccessfulProfileKind;
            public DeviceState(string deviceId) {
                this._deviceId = deviceId;
            }
            public string DeviceId {
                get {
                    return this._deviceId;
                }
            }
            public string DisplayName {
                get {
                    return this._displayName;
                }
                set {
                    this._displayName = value;
                }
            }
            public string DevicePath {
                get {
                    return this._devicePath;
                }
                set {
                    this._devicePath = value;
                }
            }
            public string PreferredDevicePath {
                get {
                    return this._preferredDevicePath;
                }
                set {
                    this._preferredDevicePath = value;
                }
            }
            public ushort ProductId {
                get {
                    return this._productId;
                }
                set {
                    this._productId = value;
                }
            }
            public bool LastIsCharging {
                get {
                    return this._lastIsCharging;
                }
                set {
                    this._lastIsCharging = value;
                }
            }
            public bool IsVerified {
                get {
                    return this._isVerified;
                }
                set {
                    this._isVerified = value;
                }
            }
            public bool UiReported {
                get {
                    return this._uiReported;
                }
                set {
                    this._uiReported = value;
                }
            }
            public System.Nullable<BatteryProtocol.ReportKind> LastSuccessfulProfileKind {
                get {
                    return this._lastSuccessfulProfileKind;
                }
                set {
                    this._lastSuccessfulProfileKind = value;
                }
            }
        }
        /// <summary>
        /// Immutable result of one parsed report. Equality, hashing, ToString and Deconstruct all
        /// use the same three fields, so two readings are equal only when percent, charging flag
        /// and raw charging state all match.
        /// </summary>
        private readonly struct BatteryReading : System.IEquatable<BatteryReading> {
            private readonly int _percent;
            private readonly bool _isCharging;
            private readonly byte _chargingState;
            public BatteryReading(int Percent, bool IsCharging, byte ChargingState) {
                this._percent = Percent;
                this._isCharging = IsCharging;
                this._chargingState = ChargingState;
            }
            public int Percent {
                get {
                    return this._percent;
                }
                
                init {
                    this._percent = value;
                }
            }
            public bool IsCharging {
                get {
                    return this._isCharging;
                }
                
                init {
                    this._isCharging = value;
                }
            }
            public byte ChargingState {
                get {
                    return this._chargingState;
                }
                
                init {
                    this._chargingState = value;
                }
            }
            /// <summary>
            /// Builds type name, opening text, members and closing brace; PrintMembers always
            /// returns true, so a space always precedes the closing brace.
            /// </summary>
            public override string ToString() {
                var b = new System.Text.StringBuilder();
                b.Append(Localization.StringTable.GetString12790());
                b.Append(Localization.StringTable.GetString1776());
                if (this.PrintMembers(b)) {
                    b.Append(' ');
                }
                b.Append('}');
                return b.ToString();
            }
            private bool PrintMembers(System.Text.StringBuilder n) {
                n.Append(Localization.StringTable.GetString3227());
                n.Append(this.Percent);
                n.Append(Localization.StringTable.GetString3228());
                n.Append(this.IsCharging);
                n.Append(Localization.StringTable.GetString3248());
                n.Append(this.ChargingState);
                return true;
            }
            public static bool operator !=(BatteryReading left, BatteryReading right) {
                return !(left == right);
            }
            public static bool operator ==(BatteryReading left, BatteryReading right) {
                return left.Equals(right);
            }
            public override int GetHashCode() {
                // Folds the three field hashes in field order, multiplying the running value by
                // -1521134295 before adding the next one.
                return (System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this._percent) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this._isCharging)) * -1521134295 + System.Collections.Generic.EqualityComparer<byte>.Default.GetHashCode(this._chargingState);
            }
            public override bool Equals(object obj) {
                // The object overload is true only for a boxed BatteryReading, and then it
                // compares the same three fields as the typed overload.
                return obj is BatteryReading && this.Equals((BatteryReading)obj);
            }
            public bool Equals(BatteryReading other) {
                return System.Collections.Generic.EqualityComparer<int>.Default.Equals(this._percent, other._percent) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this._isCharging, other._isCharging) && System.Collections.Generic.EqualityComparer<byte>.Default.Equals(this._chargingState, other._chargingState);
            }
            /// <summary>
            /// Lets callers write var (percent, charging, state) = reading, in constructor
            /// parameter order.
            /// </summary>
            public void Deconstruct(out int Percent, out bool IsCharging, out byte ChargingState) {
                Percent = this.Percent;
                IsCharging = this.IsCharging;
                ChargingState = this.ChargingState;
            }
        }
    }
}
