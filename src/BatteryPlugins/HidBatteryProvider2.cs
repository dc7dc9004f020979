/*
 * Reads battery level and charging state from USB HID interfaces with vendor ID 13615 for an
 * IBatteryProviderContext. Both public methods enumerate those interfaces and group them by a
 * resolved device key. Each key owns one DeviceState in a shared concurrent dictionary.
 * StartScanAsync makes the first read per group and marks the group verified on success;
 * ReportValueAsync re-reads only verified groups that are still present. A read tries a group's
 * interfaces best-scored first, sends a battery query and then a charging query per candidate
 * profile, and polls up to 3000 ms for each reply. Groups absent from a scan are dropped and
 * removed from the context.
 */
using System.Collections.Concurrent;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using DeviceProtocol3;
using HidSharp;
using Localization;
using UsbCapture;

namespace BatteryPlugins;

/// <summary>
/// Battery reader for Maono HID microphones.
/// </summary>
public sealed class HidBatteryProvider2 : IBatteryProvider
{
    /// <summary>
    /// Expression-bodied, so the name is fetched from the string table on every access.
    /// </summary>
    public string Name => StringTable.bZL();

    /// <summary>
    /// Per-device state keyed by the group key from GroupDevices. The case-insensitive comparer
    /// matches the one used for grouping and for the known-key sets, so keys that differ only in
    /// case refer to one entry. Entries persist across calls, which is how IsVerified, the
    /// preferred path and the last profile kind carry over from one scan to the next.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> devices =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Context from the most recent StartScanAsync or ReportValueAsync call. RemoveMissingDevices
    /// has no context parameter and uses this one, so removals go to whichever context called last.
    /// </summary>
    private IBatteryProviderContext? currentContext;

    /// <summary>
    /// Mutable record for one device group that outlives a single scan. The read helpers update it
    /// in place so that later reads can reuse what earlier ones learned.
    /// </summary>
    private sealed class DeviceState
    {
        public DeviceState(string deviceId)
        {
            this.deviceId = deviceId;
        }

        public string DeviceId => deviceId;

        /// <summary>
        /// Set from the dictionary key in GetOrAdd, so it equals the key the state is stored under.
        /// </summary>
        private readonly string deviceId;

        /// <summary>
        /// Starts with the same default that ResolveDisplayName falls back to, and is overwritten
        /// from the group on every scan and every read.
        /// </summary>
        public string DisplayName { get; set; } = StringTable.aWP();
        /// <summary>
        /// Path of the interface most recently attempted. It is set at the start of TryReadDevice
        /// whether or not the read succeeds, and appears in the read loops' log lines.
        /// </summary>
        public string DevicePath { get; set; } = string.Empty;
        /// <summary>
        /// Path of the interface that last produced a reading. ScorePreferredPath gives it a
        /// 1000-point bonus so it is tried first next time; the value is empty until a read
        /// succeeds.
        /// </summary>
        public string PreferredDevicePath { get; set; } = string.Empty;
        /// <summary>
        /// Product ID of the interface that last produced a reading.
        /// </summary>
        public ushort ProductId { get; set; }
        /// <summary>
        /// Charging flag from the last successful reading. TryQueryProfile reuses it when no
        /// charging reply parses.
        /// </summary>
        public bool LastIsCharging { get; set; }
        /// <summary>
        /// Set after the first successful read in StartScanAsync. StartScanAsync does not query
        /// verified groups again, and ReportValueAsync re-reads only verified groups.
        /// </summary>
        public bool IsVerified { get; set; }
        /// <summary>
        /// Records that the context has already received an UpsertDevice for this group, so the
        /// level -1 entry is sent at most once.
        /// </summary>
        public bool UiReported { get; set; }
        /// <summary>
        /// Profile kind that last answered. It is passed to GetCandidates for the next read and is
        /// null until the first success.
        /// </summary>
        public PayloadKind? LastSuccessfulProfileKind { get; set; }
    }

    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // Stored before any await, so RemoveMissingDevices at the end of this scan targets this
        // context.
        currentContext = context;
        // GUIDs are gathered asynchronously first and passed to GroupDevices, which uses them
        // through ResolveDeviceKey to build group keys.
        Dictionary<string, Guid> guidsByKey = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        // HID enumeration and the blocking stream reads run on a pool thread. The catch below also
        // catches OperationCanceledException from the cancellation checks, so a cancellation
        // during the scan is logged and the task completes normally. Only PauseBlockedException
        // escapes the delegate and faults the returned task.
        await Task.Run(() =>
        {
            try
            {
                // Keeps interfaces with vendor ID 13615 that DeviceScanner reports as USB. ToList
                // materialises them once, so the logged count and the grouping see the same set.
                List<HidDevice> hidDevices = HidSharp.DeviceList.Local.GetHidDevices()
                    .Where(static device => device.VendorID == 13615)
                    .Where(static device => DeviceScanner.IsUsbDevice(device))
                    .ToList();

                Dictionary<string, List<HidDevice>> groups = GroupDevices(hidDevices, guidsByKey);

                global::EasyBluetooth.Services.Logger.Info(
                    StringTable.GetString12948() +
                    13615.ToString(StringTable.hW()) +
                    StringTable.GetCachedString12636() +
                    hidDevices.Count.ToString() +
                    StringTable.GetCachedString12584() +
                    groups.Count.ToString(),
                    StringTable.GetCachedString12551(),
                    StringTable.bZM(),
                    37);

                // Built from every group before any read, including groups whose read later fails,
                // so a device that is present but unreadable is not removed at the end of the
                // scan.
                HashSet<string> knownKeys = new(groups.Keys, StringComparer.OrdinalIgnoreCase);

                foreach ((string key, List<HidDevice> group) in groups)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Cancellation and the pause gate are checked once per group. A
                    // PauseBlockedException passes every exception filter in this class.
                    global::Core.PauseGate.ThrowIfDisallowed();

                    if (group.Count == 0)
                    {
                        continue;
                    }

                    // Existing state is reused, so verification, preferred path and last profile
                    // kind survive repeated scans. The static factory captures nothing.
                    DeviceState state = devices.GetOrAdd(key, static deviceKey => new DeviceState(deviceKey));
                    state.DisplayName = ResolveDisplayName(group);

                    // Only logs each interface with its report lengths; no interface is opened in
                    // this loop.
                    foreach (HidDevice device in group)
                    {
                        global::EasyBluetooth.Services.Logger.Info(
                            StringTable.GetString12949() +
                            state.DisplayName +
                            StringTable.aWd() +
                            device.VendorID.ToString(StringTable.hW()) +
                            StringTable.aWE() +
                            device.ProductID.ToString(StringTable.hW()) +
                            StringTable.Wt() +
                            device.DevicePath,
                            StringTable.GetCachedString12551(),
                            StringTable.bZM(),
                            57);

                        global::EasyBluetooth.Services.Logger.Info(
                            StringTable.GetString12950() +
                            device.GetMaxInputReportLength().ToString() +
                            StringTable.BSN() +
                            device.GetMaxOutputReportLength().ToString() +
                            StringTable.BSn() +
                            device.GetMaxFeatureReportLength().ToString(),
                            StringTable.GetCachedString12551(),
                            StringTable.bZM(),
                            58);
                    }

                    // Verified groups are not queried again during a scan; ReportValueAsync
                    // refreshes their levels.
                    if (state.IsVerified)
                    {
                        if (!state.UiReported)
                        {
                            // Level -1 with the non-charging status string and all flags false
                            // gives the group an entry before any level is known.
                            context.UpsertDevice(
                                state.DisplayName,
                                state.DeviceId,
                                -1,
                                StringTable.Qz(),
                                DeviceSource.Maono,
                                false,
                                false,
                                false,
                                false,
                                false,
                                default(DateTimeOffset?));
                            state.UiReported = true;
                        }
                        continue;
                    }

                    // A failed read leaves IsVerified false, so the next StartScanAsync tries this
                    // group again.
                    if (!TryReadBattery(group, state, cancellationToken, out BatteryReading reading))
                    {
                        if (!state.UiReported)
                        {
                            context.UpsertDevice(
                                state.DisplayName,
                                state.DeviceId,
                                -1,
                                StringTable.Qz(),
                                DeviceSource.Maono,
                                false,
                                false,
                                false,
                                false,
                                false,
                                default(DateTimeOffset?));
                            state.UiReported = true;
                        }
                        continue;
                    }

                    // The state is updated and marked verified and reported before the empty
                    // check. Even a 0% non-charging result therefore counts as verified and is not
                    // read again by later scans.
                    UpdateState(state, group, reading);
                    state.IsVerified = true;
                    state.UiReported = true;

                    // A reading of 0% that is not charging is published inside
                    // TryHandleEmptyReading and only logged here. Any other reading is upserted
                    // with its percent and charging flag.
                    if (TryHandleEmptyReading(context, state, reading))
                    {
                        global::EasyBluetooth.Services.Logger.Info(
                            StringTable.GetString12951() +
                            state.DisplayName +
                            StringTable.afq() +
                            reading.Percent.ToString() +
                            StringTable.BSE() +
                            reading.IsCharging.ToString() +
                            StringTable.bZy() +
                            reading.ChargingFrameSeen.ToString(),
                            StringTable.GetCachedString12551(),
                            StringTable.bZM(),
                            89);
                    }
                    else
                    {
                        // The status string follows the charging flag: qA when charging, otherwise
                        // Qz, which is the same string used for the level -1 entries.
                        context.UpsertDevice(
                            state.DisplayName,
                            state.DeviceId,
                            reading.Percent,
                            reading.IsCharging ? StringTable.qA() : StringTable.Qz(),
                            DeviceSource.Maono,
                            false,
                            false,
                            false,
                            reading.IsCharging,
                            false,
                            default(DateTimeOffset?));

                        global::EasyBluetooth.Services.Logger.Info(
                            StringTable.GetString12952() +
                            state.DisplayName +
                            StringTable.afq() +
                            reading.Percent.ToString() +
                            StringTable.BSE() +
                            reading.IsCharging.ToString() +
                            StringTable.bZy() +
                            reading.ChargingFrameSeen.ToString(),
                            StringTable.GetCachedString12551(),
                            StringTable.bZM(),
                            103);
                    }
                }

                // Drops state for keys not seen in this scan and removes those devices from the
                // context.
                RemoveMissingDevices(knownKeys);
            }
            catch (Exception ex) when (ex is not global::Core.PauseBlockedException)
            {
                global::EasyBluetooth.Services.Logger.Info(
                    StringTable.GetString12953() + ex.Message,
                    ex,
                    StringTable.GetCachedString12551(),
                    StringTable.bZM());
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task ReportValueAsync(
        IBatteryProviderContext context,
        int value,
        CancellationToken cancellationToken)
    {
        // Stored for RemoveMissingDevices, as in StartScanAsync.
        currentContext = context;
        Dictionary<string, Guid> guidsByKey = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        await Task.Run(() =>
        {
            try
            {
                List<HidDevice> hidDevices = HidSharp.DeviceList.Local.GetHidDevices()
                    .Where(static device => device.VendorID == 13615)
                    .Where(static device => DeviceScanner.IsUsbDevice(device))
                    .ToList();

                // Groups are rebuilt from a fresh enumeration, so each read uses the interfaces
                // present now rather than those from the last scan.
                Dictionary<string, List<HidDevice>> groups = GroupDevices(hidDevices, guidsByKey);

                // Iterates tracked state rather than the new groups. Groups that appeared after
                // the last StartScanAsync are neither notified nor read here.
                foreach ((string key, DeviceState state) in devices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    global::Core.PauseGate.ThrowIfDisallowed();

                    // The value is forwarded for every tracked device before any filtering,
                    // including unverified devices and devices no longer connected.
                    context.NotifyBatteryLevel(state.DeviceId, value);

                    // Only verified groups that are still present with at least one interface are
                    // re-read.
                    if (!state.IsVerified || !groups.TryGetValue(key, out var group) || group.Count == 0)
                    {
                        continue;
                    }

                    state.DisplayName = ResolveDisplayName(group);

                    // On failure the group keeps IsVerified and is published through the flagged
                    // path with the non-charging status. It stays tracked and is retried on the
                    // next call.
                    if (!TryReadBattery(group, state, cancellationToken, out BatteryReading reading))
                    {
                        global::EasyBluetooth.Services.Logger.Info(
                            StringTable.GetString12954() +
                            state.DisplayName +
                            StringTable.HK() +
                            state.DeviceId,
                            StringTable.GetCachedString12545(),
                            StringTable.bZM());

                        global::Core.BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                            context,
                            state.DisplayName,
                            state.DeviceId,
                            DeviceSource.Maono,
                            StringTable.Qz());

                        continue;
                    }

                    UpdateState(state, group, reading);

                    // Unlike StartScanAsync there is no extra log line for the empty case here,
                    // although TryHandleEmptyReading still logs and publishes it.
                    if (!TryHandleEmptyReading(context, state, reading))
                    {
                        context.UpsertDevice(
                            state.DisplayName,
                            state.DeviceId,
                            reading.Percent,
                            reading.IsCharging ? StringTable.qA() : StringTable.Qz(),
                            DeviceSource.Maono,
                            false,
                            false,
                            false,
                            reading.IsCharging,
                            false,
                            default(DateTimeOffset?));
                    }
                }

                // Keys come from the fresh enumeration, so any tracked device whose interfaces are
                // gone is removed here, whether or not it was verified.
                RemoveMissingDevices(new HashSet<string>(groups.Keys, StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not global::Core.PauseBlockedException)
            {
                global::EasyBluetooth.Services.Logger.Info(
                    StringTable.GetString12955() + ex.Message,
                    ex,
                    StringTable.GetCachedString12545(),
                    StringTable.bZM());
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes from the shared dictionary each key not in knownKeys. ConcurrentDictionary allows
    /// TryRemove during its own enumeration. TryRemove returns false when the entry is already
    /// gone, so the context gets one RemoveDevice per actual removal. The removed state is
    /// discarded, and a device that returns starts over unverified with no preferred path.
    /// </summary>
    private void RemoveMissingDevices(IReadOnlySet<string> knownKeys)
    {
        foreach (var kvp in devices)
        {
            if (!knownKeys.Contains(kvp.Key) &&
                devices.TryRemove(kvp.Key, out var removed))
            {
                global::EasyBluetooth.Services.Logger.Info(
                    StringTable.bZl() +
                    removed.DisplayName,
                    StringTable.axi(),
                    StringTable.bZM());

                // Uses the context of the latest public call; the dictionary entry is removed even
                // when this is null.
                currentContext?.RemoveDevice(removed.DeviceId);
            }
        }
    }

    /// <summary>
    /// Groups interfaces by a key built from a fixed string-table prefix and
    /// DeviceScanner.ResolveDeviceKey, so interfaces that resolve to the same key share one
    /// DeviceState. Within a group, interfaces are ordered by ScoreDevice descending, then product
    /// ID, then path, which keeps the order stable between scans. ResolveDisplayName depends on
    /// this order; TryReadBattery re-sorts with the preferred-path bonus.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> GroupDevices(
        IEnumerable<HidDevice> hidDevices,
        IReadOnlyDictionary<string, Guid> guidsByKey)
    {
        return hidDevices
            .GroupBy(device => DeviceScanner.CombineKey(StringTable.Ul(), DeviceScanner.ResolveDeviceKey(device, guidsByKey)), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                static group => group.Key,
                static group => group.OrderByDescending(static device => ScoreDevice(device))
                    .ThenBy(static device => device.ProductID)
                    .ThenBy(static device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries each interface of a group and returns on the first success. On success it records the
    /// path and product ID so the next call puts that interface first; on failure the preferred
    /// path is left unchanged. Returns false with a default reading when every interface fails or
    /// the list is empty.
    /// </summary>
    private static bool TryReadBattery(
        IReadOnlyList<HidSharp.HidDevice> candidates,
        DeviceState state,
        CancellationToken cancellationToken,
        out BatteryReading reading)
    {
        reading = default;

        string preferredPath = state.PreferredDevicePath;

        // The 1000-point preferred-path bonus exceeds the whole ScoreDevice range of -40 to 484,
        // so the remembered interface is always tried first whenever it is in the group. Ties fall
        // back to product ID and then path, as in GroupDevices.
        IOrderedEnumerable<HidDevice> ordered = candidates
            .OrderByDescending(device =>
                ScoreDevice(device) + ScorePreferredPath(device, preferredPath))
            .ThenBy(static device => device.ProductID)
            .ThenBy(static device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

        foreach (HidDevice device in ordered)
        {
            cancellationToken.ThrowIfCancellationRequested();
            global::Core.PauseGate.ThrowIfDisallowed();

            // A failing interface is skipped and the next one is tried. TryReadDevice turns
            // exceptions other than PauseBlockedException into false.
            if (!TryReadDevice(device, state, cancellationToken, out reading))
            {
                continue;
            }

            // A null path is stored as empty, which ScorePreferredPath treats as having no
            // preference.
            state.PreferredDevicePath = device.DevicePath ?? string.Empty;
            state.ProductId = (ushort)device.ProductID;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Opens one interface and tries each candidate profile on the same stream until one produces a
    /// reading. Interfaces whose output reports are under 64 bytes or whose input reports are under
    /// 8 bytes are rejected before opening. Any exception except PauseBlockedException, including a
    /// cancellation raised inside the read loops, is logged and becomes false, so the caller moves
    /// on to the next interface.
    /// </summary>
    private static bool TryReadDevice(
        HidDevice device,
        DeviceState state,
        CancellationToken cancellationToken,
        out BatteryReading reading)
    {
        reading = default;

        // The first eight characters of a new GUID tag every log line of this one attempt so those
        // lines can be matched up.
        string traceId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
        int inputLength = device.GetMaxInputReportLength();
        int outputLength = device.GetMaxOutputReportLength();
        int featureLength = device.GetMaxFeatureReportLength();
        string devicePath = device.DevicePath ?? string.Empty;

        try
        {
            // Recorded before the length checks, so DevicePath names the last interface attempted
            // even when that interface is rejected.
            state.DevicePath = devicePath;

            if (outputLength < 64)
            {
                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.bZm()}{traceId}{StringTable.bZN()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}{StringTable.Wt()}{devicePath}",
                    StringTable.BLF(),
                    StringTable.bZM());
                return false;
            }

            if (inputLength < 8)
            {
                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.bZm()}{traceId}{StringTable.bZn()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}{StringTable.Wt()}{devicePath}",
                    StringTable.BLF(),
                    StringTable.bZM());
                return false;
            }

            using HidStream stream = device.Open();
            // Each Read blocks for at most 250 ms and then throws TimeoutException. The frame
            // loops catch that exception and retry until their 3000 ms window ends.
            stream.ReadTimeout = 250;

            // The candidate list depends on the output report length and on the last successful
            // profile kind.
            global::DeviceProtocol3.PayloadDescriptor[] profiles = Pd200wProtocol.GetCandidates(outputLength, state.LastSuccessfulProfileKind);

            global::EasyBluetooth.Services.Logger.Info(
                $"{StringTable.bZm()}{traceId}{StringTable.bqv()}{state.DisplayName}{StringTable.aWE()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{devicePath}",
                StringTable.BLF(),
                StringTable.bZM());

            global::EasyBluetooth.Services.Logger.Info(
                $"{StringTable.bZm()}{traceId}{StringTable.bqW()}{inputLength}{StringTable.BSN()}{outputLength}{StringTable.BSn()}{featureLength}",
                StringTable.BLF(),
                StringTable.bZM());

            global::EasyBluetooth.Services.Logger.Info(
                $"{StringTable.bZm()}{traceId}{StringTable.bZO()}{state.LastSuccessfulProfileKind?.ToString() ?? StringTable.bqX()}{StringTable.bqx()}{FormatProfiles(profiles)}",
                StringTable.BLF(),
                StringTable.bZM());

            // Profiles are tried in the order returned. The first one that yields a reading wins,
            // and later profiles are not sent.
            for (int index = 0; index < profiles.Length; index++)
            {
                global::DeviceProtocol3.PayloadDescriptor profile = profiles[index];

                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.bZm()}{traceId}{StringTable.bZo()}{profile.Name}{StringTable.BkA()}{profile.PayloadOffset}{StringTable.alW()}{index + 1}{StringTable.hv()}{profiles.Length}",
                    StringTable.BLF(),
                    StringTable.bZM());

                if (TryQueryProfile(device, stream, traceId, state, profile, cancellationToken, out reading))
                {
                    var previousKind = state.LastSuccessfulProfileKind;
                    var currentKind = profile.Kind;
                    // True when a different kind answered than last time, and also on the first
                    // success, when the previous kind is null.
                    var changed = previousKind != currentKind;

                    state.LastSuccessfulProfileKind = profile.Kind;

                    global::EasyBluetooth.Services.Logger.Info(
                        $"{StringTable.bZm()}{traceId}{StringTable.bZP()}{profile.Name}{StringTable.bqZ()}{changed}",
                        StringTable.BLF(),
                        StringTable.bZM());

                    return true;
                }
            }

            // Reached only when every profile failed, so the interface counts as unreadable for
            // this call.
            global::EasyBluetooth.Services.Logger.Warn(
                $"{StringTable.bZm()}{traceId}{StringTable.bZp()}{devicePath}{StringTable.bqx()}{FormatProfiles(profiles)}",
                StringTable.BLF(),
                StringTable.bZM());

            return false;
        }
        catch (Exception ex) when (ex is not global::Core.PauseBlockedException)
        {
            global::EasyBluetooth.Services.Logger.Warn(
                $"{StringTable.bZm()}{traceId}{StringTable.bnJ()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}{StringTable.Wt()}{devicePath}{StringTable.afs()}" +
                ex.Message,
                StringTable.BLF(),
                StringTable.bZM());

            return false;
        }
    }

    /// <summary>
    /// Sends the battery query and waits for a battery frame, then sends the charging query and
    /// waits for a charging frame. The battery frame is required: without it no charging query is
    /// sent and the result is false. The charging frame is optional; if none parses, the stored
    /// charging flag is kept and ChargingFrameSeen is false. One profile can therefore block for
    /// roughly six seconds when the battery reply arrives late and the charging reply never does.
    /// </summary>
    private static bool TryQueryProfile(
        HidDevice device,
        HidStream stream,
        string traceId,
        DeviceState state,
        global::DeviceProtocol3.PayloadDescriptor profile,
        CancellationToken cancellationToken,
        out BatteryReading reading)
    {
        reading = default;

        // The query length follows the interface's maximum output report length.
        byte[] batteryQuery = Pd200wProtocol.BuildBatteryQuery(profile, device.GetMaxOutputReportLength());

        global::EasyBluetooth.Services.Logger.Info(
            $"{StringTable.bZm()}{traceId}{StringTable.bRD()}{profile.Name}{StringTable.bZQ()}{batteryQuery.Length}{StringTable.aFs()}" +
            FormatBytes(batteryQuery),
            StringTable.bRE(),
            StringTable.bZM());

        stream.Write(batteryQuery);

        if (!TryReadBatteryFrame(device, stream, traceId, state, profile, cancellationToken, out var level))
        {
            return false;
        }

        byte[] chargingQuery = Pd200wProtocol.BuildChargingQuery(profile, device.GetMaxOutputReportLength());

        global::EasyBluetooth.Services.Logger.Info(
            $"{StringTable.bZm()}{traceId}{StringTable.bZq()}{profile.Name}{StringTable.bZQ()}{chargingQuery.Length}{StringTable.aFs()}" +
            FormatBytes(chargingQuery),
            StringTable.bRE(),
            StringTable.bZM());

        stream.Write(chargingQuery);

        // Falls back to the previous reading's flag until a charging frame parses.
        bool isCharging = state.LastIsCharging;
        bool chargingFrameSeen = false;

        if (TryReadChargingFrame(device, stream, traceId, state, profile, cancellationToken, out var charging))
        {
            isCharging = charging.IsCharging;
            chargingFrameSeen = true;
        }
        else
        {
            global::EasyBluetooth.Services.Logger.Info(
                $"{StringTable.bZm()}{traceId}{StringTable.bZR()}{state.LastIsCharging}{StringTable.Wt()}{state.DevicePath}",
                StringTable.bRE(),
                StringTable.bZM());
        }

        // Percent comes from the battery frame; the charging fields come from the charging frame
        // or from the fallback above.
        reading = new BatteryReading(level.Percent, isCharging, chargingFrameSeen);
        return true;
    }

    /// <summary>
    /// Polls the stream until a frame parses as a battery reply or 3000 ms pass. Frames that do not
    /// parse are logged with the parser's reason and skipped, so unrelated input reports that
    /// arrive first do not end the wait. With a silent device each attempt takes about 250 ms of
    /// read timeout plus a 50 ms pause, which gives roughly ten attempts before the method gives
    /// up.
    /// </summary>
    private static bool TryReadBatteryFrame(
        HidDevice device,
        HidStream stream,
        string traceId,
        DeviceState state,
        global::DeviceProtocol3.PayloadDescriptor profile,
        CancellationToken cancellationToken,
        out global::DeviceProtocol3.BatteryLevel level)
    {
        level = default;

        // At least 64 bytes even when the interface reports a smaller input length; only the bytes
        // actually read are parsed.
        int bufferLength = Math.Max(device.GetMaxInputReportLength(), 64);

        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        int attempt = 0;

        // The deadline is checked only before each attempt, so a read started just before 3000 ms
        // can still block for up to the read timeout.
        while (stopwatch.ElapsedMilliseconds < 3000)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempt++;

            byte[] buffer = new byte[bufferLength];

            try
            {
                int read = stream.Read(buffer, 0, buffer.Length);

                // A zero-length read is logged and retried immediately, without the 50 ms pause.
                if (read <= 0)
                {
                    global::EasyBluetooth.Services.Logger.Info(
                        $"{StringTable.bZm()}{traceId}{StringTable.bZr()}{profile.Name}{StringTable.alW()}{attempt}{StringTable.Wt()}{state.DevicePath}",
                        StringTable.bZS(),
                        StringTable.bZM());
                    continue;
                }

                // Trimmed to the bytes read, so the parser never sees the unused tail of the
                // buffer.
                byte[] frame = buffer.Take(read).ToArray();

                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.bZm()}{traceId}{StringTable.bZs()}{profile.Name}{StringTable.alW()}{attempt}{StringTable.afp()}{read}{StringTable.aFs()}" +
                    FormatBytes(frame),
                    StringTable.bZS(),
                    StringTable.bZM());

                // Besides the level, the parser reports where it found the value and, on
                // rejection, a reason text; both are used only for logging.
                if (global::DeviceProtocol3.Pd200wProtocol.TryParseBattery(
                        frame,
                        out level,
                        out int offset,
                        out string reason))
                {
                    global::EasyBluetooth.Services.Logger.Info(
                        $"{StringTable.bZm()}{traceId}{StringTable.bZT()}{profile.Name}{StringTable.aFA()}{offset}{StringTable.afq()}{level.Percent}{StringTable.Wt()}{state.DevicePath}",
                        StringTable.bZS(),
                        StringTable.bZM());

                    return true;
                }

                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.bZm()}{traceId}{StringTable.bZt()}{profile.Name}{StringTable.alW()}{attempt}{StringTable.VY()}{reason}{StringTable.Wt()}{state.DevicePath}",
                    StringTable.bZS(),
                    StringTable.bZM());
            }
            catch (TimeoutException)
            {
                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.bZm()}{traceId}{StringTable.bZU()}{profile.Name}{StringTable.alW()}{attempt}{StringTable.aGe()}{stream.ReadTimeout}{StringTable.Wt()}{state.DevicePath}",
                    StringTable.bZS(),
                    StringTable.bZM());
            }

            // Skipping the pause once the deadline has passed lets the loop exit without an extra
            // 50 ms delay.
            if (stopwatch.ElapsedMilliseconds < 3000)
            {
                Thread.Sleep(50);
            }
        }

        global::EasyBluetooth.Services.Logger.Warn(
            $"{StringTable.bZm()}{traceId}{StringTable.bRI()}{profile.Name}{StringTable.bNU()}{3000}{StringTable.Wt()}{state.DevicePath}",
            StringTable.bZS(),
            StringTable.bZM());

        return false;
    }

    /// <summary>
    /// Uses the same polling scheme as TryReadBatteryFrame but parses charging replies. The 3000 ms
    /// window, the 50 ms pause and the 64-byte minimum buffer are written separately in each of the
    /// two loops.
    /// </summary>
    private static bool TryReadChargingFrame(
        HidDevice device,
        HidStream stream,
        string traceId,
        DeviceState state,
        global::DeviceProtocol3.PayloadDescriptor profile,
        CancellationToken cancellationToken,
        out global::DeviceProtocol3.ChargingStatus charging)
    {
        charging = default;

        int bufferLength = Math.Max(device.GetMaxInputReportLength(), 64);

        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        int attempt = 0;

        while (stopwatch.ElapsedMilliseconds < 3000)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempt++;

            byte[] buffer = new byte[bufferLength];

            try
            {
                int read = stream.Read(buffer, 0, buffer.Length);

                if (read <= 0)
                {
                    global::EasyBluetooth.Services.Logger.Info(
                        $"{StringTable.bZm()}{traceId}{StringTable.bZu()}{profile.Name}{StringTable.alW()}{attempt}{StringTable.Wt()}{state.DevicePath}",
                        StringTable.bZV(),
                        StringTable.bZM());
                    continue;
                }

                byte[] frame = buffer.Take(read).ToArray();

                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.bZm()}{traceId}{StringTable.bZv()}{profile.Name}{StringTable.alW()}{attempt}{StringTable.afp()}{read}{StringTable.aFs()}" +
                    FormatBytes(frame),
                    StringTable.bZV(),
                    StringTable.bZM());

                // The parsed status carries a raw State, which is logged in a string-table format,
                // and the IsCharging flag that the caller uses.
                if (global::DeviceProtocol3.Pd200wProtocol.TryParseCharging(
                        frame,
                        out charging,
                        out int offset,
                        out string reason))
                {
                    global::EasyBluetooth.Services.Logger.Info(
                        $"{StringTable.bZm()}{traceId}{StringTable.bZW()}{profile.Name}{StringTable.aFA()}{offset}{StringTable.bmR()}{charging.State.ToString(StringTable.aBN())}{StringTable.aGD()}{charging.IsCharging}{StringTable.Wt()}{state.DevicePath}",
                        StringTable.bZV(),
                        StringTable.bZM());

                    return true;
                }

                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.bZm()}{traceId}{StringTable.bZw()}{profile.Name}{StringTable.alW()}{attempt}{StringTable.VY()}{reason}{StringTable.Wt()}{state.DevicePath}",
                    StringTable.bZV(),
                    StringTable.bZM());
            }
            catch (TimeoutException)
            {
                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.bZm()}{traceId}{StringTable.bZX()}{profile.Name}{StringTable.alW()}{attempt}{StringTable.aGe()}{stream.ReadTimeout}{StringTable.Wt()}{state.DevicePath}",
                    StringTable.bZV(),
                    StringTable.bZM());
            }

            if (stopwatch.ElapsedMilliseconds < 3000)
            {
                Thread.Sleep(50);
            }
        }

        global::EasyBluetooth.Services.Logger.Warn(
            $"{StringTable.bZm()}{traceId}{StringTable.bZx()}{profile.Name}{StringTable.bNU()}{3000}{StringTable.Wt()}{state.DevicePath}",
            StringTable.bZV(),
            StringTable.bZM());

        return false;
    }

    /// <summary>
    /// Refreshes the display name from the current group and stores the charging flag for the
    /// fallback in TryQueryProfile. The percent itself is not kept in state.
    /// </summary>
    private static void UpdateState(
        DeviceState state,
        IReadOnlyList<HidDevice> group,
        BatteryReading reading)
    {
        state.DisplayName = ResolveDisplayName(group);
        state.LastIsCharging = reading.IsCharging;
    }

    /// <summary>
    /// Treats 0% while not charging as a reading with no usable level. It logs the reading and
    /// publishes it through the flagged path with the non-charging status instead of letting the
    /// caller upsert a level. For example, Percent 0 with IsCharging false returns true, while
    /// Percent 0 when charging, or Percent 37 when not charging, returns false and the caller
    /// upserts.
    /// </summary>
    private static bool TryHandleEmptyReading(
        IBatteryProviderContext context,
        DeviceState state,
        BatteryReading reading)
    {
        if (reading.Percent != 0 || reading.IsCharging)
        {
            return false;
        }

        global::EasyBluetooth.Services.Logger.Info(
            $"{StringTable.bZY()}{state.DisplayName}{StringTable.HK()}{state.DeviceId}{StringTable.bZy()}{reading.ChargingFrameSeen}",
            StringTable.bZZ(),
            StringTable.bZM());

        global::Core.BatteryStatusPublisher.PublishBatteryUpdateFlagged(
            context,
            state.DisplayName,
            state.DeviceId,
            DeviceSource.Maono,
            StringTable.Qz());

        return true;
    }

    /// <summary>
    /// Ranks how likely an interface is to answer battery queries, with report sizes weighing most.
    /// An output report of 64 bytes or more adds 220. An input report of 64 or more adds 200,
    /// otherwise 8 or more adds 60. A recognised product ID adds 40, and a product name containing
    /// either name marker adds 24. Path markers subtract 8 or 24, and product-name markers subtract
    /// 8. Example: output 64, input 64, a recognised ID and a matching name give 220 + 200 + 40 +
    /// 24 = 484.
    /// </summary>
    private static int ScoreDevice(HidSharp.HidDevice device)
    {
        int score = 0;
        int inputLength = device.GetMaxInputReportLength();
        int outputLength = device.GetMaxOutputReportLength();
        string devicePath = device.DevicePath ?? string.Empty;
        // ReadProductName returns empty on failure, so an unreadable name simply scores as no
        // name.
        string productName = ReadProductName(device);

        if (outputLength >= 64)
        {
            score += 220;
        }

        if (inputLength >= 64)
        {
            score += 200;
        }
        else if (inputLength >= 8)
        {
            score += 60;
        }

        if (global::DeviceProtocol3.Pd200wProtocol.IsTargetProduct(device.ProductID))
        {
            score += 40;
        }

        if (!string.IsNullOrWhiteSpace(productName))
        {
            if (productName.IndexOf(StringTable.Ul(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                productName.IndexOf(StringTable.bZz(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 24;
            }
        }

        if (devicePath.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0 ||
            devicePath.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 8;
        }

        if (devicePath.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 24;
        }

        if (!string.IsNullOrWhiteSpace(productName))
        {
            if (productName.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                productName.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 8;
            }
        }

        return score;
    }

    /// <summary>
    /// Adds 1000 only when the path matches the remembered path exactly, ignoring case. An empty
    /// preference gives 0 to every interface.
    /// </summary>
    private static int ScorePreferredPath(HidSharp.HidDevice device, string preferredPath)
    {
        if (string.IsNullOrWhiteSpace(preferredPath) ||
            !string.Equals(device.DevicePath, preferredPath, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        return 1000;
    }

    /// <summary>
    /// Chooses the display name in three passes over the group's order. The first pass uses the
    /// protocol's name for the first interface whose product ID it recognises. The second takes the
    /// first product name containing either name marker, and the third takes any non-blank product
    /// name. Otherwise it returns the same default that DeviceState starts with. Because
    /// GroupDevices sorts by score, higher-scoring interfaces are checked first in each pass.
    /// </summary>
    private static string ResolveDisplayName(IEnumerable<HidSharp.HidDevice> group)
    {
        foreach (HidSharp.HidDevice device in group)
        {
            if (global::DeviceProtocol3.Pd200wProtocol.IsTargetProduct(device.ProductID))
            {
                return global::DeviceProtocol3.Pd200wProtocol.GetDeviceName(device.ProductID);
            }
        }

        foreach (HidSharp.HidDevice device in group)
        {
            string productName = ReadProductName(device);
            if (!string.IsNullOrWhiteSpace(productName))
            {
                if (productName.IndexOf(StringTable.Ul(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                    productName.IndexOf(StringTable.bZz(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return productName;
                }
            }
        }

        foreach (HidSharp.HidDevice device in group)
        {
            string productName = ReadProductName(device);
            if (!string.IsNullOrWhiteSpace(productName))
            {
                return productName;
            }
        }

        return StringTable.aWP();
    }

    /// <summary>
    /// Returns the product string, or empty when the string is null, equals the string-table value
    /// it is compared to (ignoring case), or cannot be read. The filter does not catch
    /// PauseBlockedException, so a pause still aborts the scan.
    /// </summary>
    private static string ReadProductName(HidSharp.HidDevice device)
    {
        try
        {
            string productName = device.GetProductName();

            return string.Equals(productName, StringTable.Oy(), StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : productName ?? string.Empty;
        }
        catch (Exception ex) when (ex is not global::Core.PauseBlockedException)
        {
            return string.Empty;
        }
    }

    private static string FormatProfiles(IEnumerable<global::DeviceProtocol3.PayloadDescriptor> profiles)
    {
        // Joins the profile names with a string-table separator for the log.
        return string.Join(StringTable.Kd(), profiles.Select(static profile => profile.Name));
    }

    private static string FormatBytes(IEnumerable<byte> bytes)
    {
        // BitConverter.ToString produces dash-separated hex pairs; replacing the dashes gives a
        // space-separated dump, so bytes 0x01 and 0xFF become 01 FF.
        return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
    }

    /// <summary>
    /// Result of one successful query. When ChargingFrameSeen is false, IsCharging was carried over
    /// from the previous reading rather than read from the device.
    /// </summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging, bool ChargingFrameSeen);
}
