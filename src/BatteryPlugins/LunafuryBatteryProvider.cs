/*
 * Polls wireless HID devices of one vendor ID for battery level and charging state, and reports
 * them through an IBatteryProviderContext. Both entry points list local HID interfaces and keep
 * USB ones whose product IDs ProtocolConstants.IsSupportedProduct rejects. They group the
 * interfaces by physical-device key, drop groups that a probe identifies as registered devices,
 * and try each group's interfaces in score order until one answers a battery query. Per-device
 * state outlives each poll in a case-insensitive ConcurrentDictionary, so the last working
 * interface path and query profile are tried first next time. Keys missing from a scan are
 * dropped, and their device IDs are removed from the context unless another key still uses them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;

using HidSharp;

using App.Devices;
using App.Interop;
using Core;
using DeviceProtocol3;
using Localization;
using Plugins3;
using UsbCapture;

using Logger = EasyBluetooth.Services.Logger;
using DeviceProfile2 = DeviceProtocol3.DeviceProfile2;

namespace BatteryPlugins;

/// <summary>
/// lunafury 无线设备电量提供程序，通过 HidSharp 读取。
/// </summary>
public sealed class LunafuryBatteryProvider : IBatteryProvider
{
    private const string ProductDisplayName = "Lunafury TYPE33 EVO";
    private const string ReceiverProductName = "Lunafury 2.4G Device";
    /// <summary>
    /// Keyed by physical key, ignoring case. Only StartScanAsync adds entries;
    /// MergeDuplicateIdentity and RemoveStaleDevices remove them.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> devices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by each StartScanAsync or ReportValueAsync call. RemoveStaleDevices has no context
    /// parameter and uses this one; before the first call it removes nothing from the UI.
    /// </summary>
    private IBatteryProviderContext? currentContext;

    /// <summary>
    /// Product IDs that get a fixed display name. A match adds 8 to ComputeInterfaceScore and is
    /// the first choice in ResolveDisplayName.
    /// </summary>
    private static readonly Dictionary<ushort, string> KnownProductNames = new()
    {
        [132] = "Lunafury TYPE33 EVO",
        [84] = "Lunafury TYPE33 EVO"
    };

    /// <summary>
    /// Mutable per-device record kept across polls. DeviceId is the ID given to the context: it
    /// starts as a key combined from the provider name and the physical key, and
    /// UpdateCanonicalDeviceId or MergeDuplicateIdentity can replace it.
    /// </summary>
    private sealed class DeviceState
    {
        private readonly string physicalKey;
        private string deviceId;

        /// <summary>
        /// Placeholder shown until ResolveDisplayName runs for this device.
        /// </summary>
        private string displayName = "未知设备";

        /// <summary>
        /// Path of the interface that last returned a valid reading, empty until then;
        /// TryReadBattery adds 8 to its score so it is tried first.
        /// </summary>
        private string preferredDevicePath = string.Empty;

        private ushort lastSeenPid;

        /// <summary>
        /// 0 while unknown. ResolveCanonicalPid only ever turns it into 132 and never back to 0, so
        /// once set it stays.
        /// </summary>
        private ushort canonicalPid;

        /// <summary>
        /// Profile that last produced a reading; GetQueryProfiles puts it ahead of the default
        /// profiles.
        /// </summary>
        private DeviceProfile2? lastSuccessfulProfile;

        /// <summary>
        /// Set after the first successful reading and never cleared. It selects the failure branch
        /// in both polls and the fallback name in ResolveDisplayName.
        /// </summary>
        private bool isVerified;

        /// <summary>
        /// Records whether the device was already pushed to the context. StartScanAsync uses it so
        /// an unverified, unreadable device is upserted only once.
        /// </summary>
        private bool uiReported;

        public DeviceState(string physicalKey, string deviceId)
        {
            this.physicalKey = physicalKey;
            DeviceId = deviceId;
        }

        public string PhysicalKey => physicalKey;

        public string DeviceId
        {
            get => deviceId;
            set => deviceId = value;
        }

        public string DisplayName
        {
            get => displayName;
            set => displayName = value;
        }

        public string PreferredDevicePath
        {
            get => preferredDevicePath;
            set => preferredDevicePath = value;
        }

        public ushort LastSeenPid
        {
            get => lastSeenPid;
            set => lastSeenPid = value;
        }

        public ushort CanonicalPid
        {
            get => canonicalPid;
            set => canonicalPid = value;
        }

        public DeviceProfile2? LastSuccessfulProfile
        {
            get => lastSuccessfulProfile;
            set => lastSuccessfulProfile = value;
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
    }

    /// <summary>
    /// One parsed reply: percent from 0 to 100, the charging flag, the product ID of the interface
    /// that answered, and the profile that was sent.
    /// </summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging, ushort ProductId, DeviceProfile2 QueryProfile);

    /// <summary>
    /// The same text is passed to DeviceScanner.CombineKey and
    /// BatteryTextFormatter.FormatDeviceStatus when device IDs are built.
    /// </summary>
    public string Name => "lunafury_device";

    /// <inheritdoc />
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        currentContext = context;
        // The GUID map is fetched asynchronously before the blocking HID work, and
        // ResolveDeviceKey uses it to group interfaces.
        Dictionary<string, Guid> guids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        // Enumeration, probing and reads are synchronous and sleep between polls, so they run on a
        // thread-pool task.
        await Task.Run(delegate
        {
            try
            {
                List<HidDevice> candidates = DeviceList.Local.GetHidDevices()
                    .Where((HidDevice d) => d.VendorID == 14142)
                    .Where((HidDevice d) => !ProtocolConstants.IsSupportedProduct(d.ProductID))
                    .Where(DeviceScanner.IsUsbDevice)
                    .ToList();
                Dictionary<string, List<HidDevice>> groups = GroupByPhysicalDevice(candidates, guids);
                // Runs before presentKeys is built. Groups removed here as identified devices
                // therefore count as absent, and RemoveStaleDevices drops their state.
                RemoveIdentifiedDevices(groups, cancellationToken);
                HashSet<string> presentKeys = new HashSet<string>(groups.Keys, StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, List<HidDevice>> item in groups)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Checked once per device; a PauseBlockedException is not caught below and
                    // ends the whole scan.
                    PauseGate.ThrowIfDisallowed();
                    string key = item.Key;
                    List<HidDevice> group = item.Value;
                    // An existing entry is reused, so its preferred path, last profile and
                    // verification carry over from earlier polls.
                    DeviceState state = devices.GetOrAdd(key, (string physicalKey) => new DeviceState(physicalKey, DeviceScanner.CombineKey("lunafury_device", physicalKey)));
                    // PIDs and name are refreshed before the read, so even a failure report uses
                    // the canonical device ID and the current name.
                    UpdatePidsFromDevices(state, group);
                    state.DisplayName = ResolveDisplayName(group, state.CanonicalPid, state.IsVerified);
                    BatteryReading reading;
                    bool success = TryReadBattery(group, state, cancellationToken, out reading);

                    if (!success)
                    {
                        // A verified device gets a flagged update with normal status on every
                        // failed scan. An unverified one is upserted once, with battery -1, so it
                        // appears without a level.
                        if (state.IsVerified)
                        {
                            Logger.Info("Lunafury 电量读取失败：" + state.DisplayName + ", deviceId=" + state.DeviceId, "LunafuryBattery", "LunafuryBatteryProvider.cs", 76);
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.Lunafury, StringTable.GetNormalStatus());
                            state.UiReported = true;
                        }
                        else if (!state.UiReported)
                        {
                            context.UpsertDevice(state.DisplayName, state.DeviceId, -1, StringTable.GetNormalStatus(), DeviceSource.Lunafury, false, false, false, false, false, null);
                            state.UiReported = true;
                        }

                        // A failed device still stays in presentKeys, so RemoveStaleDevices keeps
                        // its state.
                        continue;
                    }

                    // Comes before the upsert because it can change DeviceId and the name; the
                    // upsert must carry the final values.
                    ApplySuccessfulReading(key, state, group, reading);
                    state.UiReported = true;
                    context.UpsertDevice(state.DisplayName, state.DeviceId, reading.Percent, reading.IsCharging ? StringTable.GetChargingStatus() : StringTable.GetNormalStatus(), DeviceSource.Lunafury, false, false, false, reading.IsCharging, false, null);
                    Logger.Info("Lunafury 电量读取成功：" + state.DisplayName + ", pid=0x" + reading.ProductId.ToString("X4") + ", canonicalPid=0x" + state.CanonicalPid.ToString("X4") + ", query=" + ProtocolConstants.GetDeviceLabel(reading.QueryProfile) + $", battery={reading.Percent}%, charging={reading.IsCharging}", "LunafuryBattery", "LunafuryBatteryProvider.cs", 102);
                }

                RemoveStaleDevices(presentKeys);
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info("Lunafury 批量轮询异常：" + ex.Message, ex, "LunafuryBattery", "LunafuryBatteryProvider.cs", 109);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
    {
        currentContext = context;
        Dictionary<string, Guid> guids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(delegate
        {
            try
            {
                List<HidDevice> candidates = DeviceList.Local.GetHidDevices().Where((HidDevice d) => d.VendorID == 14142).Where((HidDevice d) => !ProtocolConstants.IsSupportedProduct(d.ProductID))
                    .Where(DeviceScanner.IsUsbDevice)
                    .ToList();
                Dictionary<string, List<HidDevice>> groups = GroupByPhysicalDevice(candidates, guids);
                RemoveIdentifiedDevices(groups, cancellationToken);
                // Walks existing state instead of the groups, so a physical key first seen in this
                // poll gets no entry here; only StartScanAsync adds entries.
                foreach (KeyValuePair<string, DeviceState> item in devices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    DeviceState state = item.Value;
                    // Called for every known device, present or not, before any read in this
                    // round.
                    context.NotifyBatteryLevel(state.DeviceId, batteryRound);
                    // Keys absent from this enumeration are skipped and then removed by
                    // RemoveStaleDevices below.
                    if (groups.TryGetValue(item.Key, out var group))
                    {
                        UpdatePidsFromDevices(state, group);
                        state.DisplayName = ResolveDisplayName(group, state.CanonicalPid, state.IsVerified);
                        BatteryReading reading;
                        if (!TryReadBattery(group, state, cancellationToken, out reading))
                        {
                            // Only verified devices get a flagged update. An unverified failure is
                            // silent, and UiReported is left as it was.
                            if (state.IsVerified)
                            {
                                Logger.Info("Lunafury 单设备电量读取失败：" + state.DisplayName + ", deviceId=" + state.DeviceId, "LunafuryBattery", "LunafuryBatteryProvider.cs", 152);
                                BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.Lunafury, StringTable.GetNormalStatus());
                            }

                            continue;
                        }

                        ApplySuccessfulReading(item.Key, state, group, reading);
                        context.UpsertDevice(state.DisplayName, state.DeviceId, reading.Percent, reading.IsCharging ? StringTable.GetChargingStatus() : StringTable.GetNormalStatus(), DeviceSource.Lunafury, false, false, false, reading.IsCharging, false, null);
                    }
                }

                // The present set is every group key left after RemoveIdentifiedDevices, whether
                // or not its read succeeded.
                RemoveStaleDevices(groups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info("Lunafury 单设备轮询异常：" + ex.Message, ex, "LunafuryBattery", "LunafuryBatteryProvider.cs", 176);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The order matters. The canonical PID and its device ID are settled first, so
    /// MergeDuplicateIdentity compares against the final canonical PID and may then overwrite
    /// DeviceId. The name is resolved last with IsVerified true, so the fallback name becomes the
    /// verified one.
    /// </summary>
    private void ApplySuccessfulReading(string physicalKey, DeviceState state, IReadOnlyList<HidDevice> group, BatteryReading reading)
    {
        state.LastSeenPid = reading.ProductId;
        state.CanonicalPid = ResolveCanonicalPid(reading.ProductId, state.CanonicalPid);
        UpdateCanonicalDeviceId(state);
        state.LastSuccessfulProfile = reading.QueryProfile;
        MergeDuplicateIdentity(physicalKey, state, reading.ProductId);
        state.IsVerified = true;
        state.DisplayName = ResolveDisplayName(group, state.CanonicalPid, state.IsVerified);
    }

    /// <summary>
    /// TryRemove guards against an entry another pass already removed. The context row is kept
    /// while another key still holds the same device ID, as happens when UpdateCanonicalDeviceId
    /// gives several keys the same ID.
    /// </summary>
    private void RemoveStaleDevices(IReadOnlySet<string> presentKeys)
    {
        foreach (var (key, _) in devices)
        {
            if (!presentKeys.Contains(key) && devices.TryRemove(key, out var removed))
            {
                Logger.Info("Lunafury 设备已断开：" + removed.DisplayName + ", deviceId=" + removed.DeviceId, "LunafuryBattery", "LunafuryBatteryProvider.cs", 203);
                if (!IsDeviceIdUsedElsewhere(removed.DeviceId, key))
                {
                    currentContext?.RemoveDevice(removed.DeviceId);
                }
            }
        }
    }

    /// <summary>
    /// Both the key and the device ID are compared ignoring case.
    /// </summary>
    private bool IsDeviceIdUsedElsewhere(string deviceId, string excludedKey)
    {
        return devices.Any(entry => !string.Equals(entry.Key, excludedKey, StringComparison.OrdinalIgnoreCase) && string.Equals(entry.Value.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Folds one other verified entry with the same canonical PID into this one. It does nothing if
    /// the canonical PID is 0, if no other entry or more than one matches, or if the IDs already
    /// match. For example, if this key A and key B are both verified with canonical 132 and have
    /// different IDs, A takes B's device ID and B is removed.
    /// </summary>
    private void MergeDuplicateIdentity(string physicalKey, DeviceState state, ushort productId)
    {
        ushort canonicalPid = state.CanonicalPid;
        if (canonicalPid == 0)
        {
            return;
        }

        var list = (from pair in devices.Where(entry => !string.Equals(entry.Key, physicalKey, StringComparison.OrdinalIgnoreCase))
                    let value = pair.Value
                    select (Key: pair.Key, Value: value) into entry
                    where entry.Value.IsVerified && entry.Value.CanonicalPid == canonicalPid
                    select entry).ToList();
        if (list.Count != 1)
        {
            return;
        }

        var match = list[0];
        if (string.Equals(state.DeviceId, match.Value.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string previousDeviceId = state.DeviceId;
        state.DeviceId = match.Value.DeviceId;
        // UiReported moves with the device ID, since the context row that ID refers to belongs to
        // the matched entry.
        state.UiReported = match.Value.UiReported;
        // Path and profile are only filled when this entry has none, so its own newer values win.
        if (string.IsNullOrWhiteSpace(state.PreferredDevicePath))
        {
            state.PreferredDevicePath = match.Value.PreferredDevicePath;
        }

        if (!state.LastSuccessfulProfile.HasValue)
        {
            state.LastSuccessfulProfile = match.Value.LastSuccessfulProfile;
        }

        // The matched entry is removed only after its values are copied; if it is already gone,
        // nothing is logged.
        if (devices.TryRemove(match.Key, out _))
        {
            Logger.Info($"Lunafury 设备身份已收敛：PID 0x{productId:x4}（表现 0x{canonicalPid:x4}）的稳定键 {match.Key} 并入 {physicalKey}，新 deviceId={state.DeviceId}，旧 deviceId={previousDeviceId}", "LunafuryBattery", "LunafuryBatteryProvider.cs", 259);
        }
    }

    /// <summary>
    /// Groups interfaces by DeviceScanner.ResolveDeviceKey, ignoring case. Each group is sorted by
    /// descending interface score, then product ID, then path, so group[0] is the best-scoring
    /// interface and the order is stable between polls.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> GroupByPhysicalDevice(IEnumerable<HidDevice> candidates, IReadOnlyDictionary<string, Guid> guids)
    {
        return candidates
            .GroupBy((HidDevice d) => DeviceScanner.ResolveDeviceKey(d, guids), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending((HidDevice d) => ComputeInterfaceScore(d)).ThenBy((HidDevice d) => d.ProductID)
                    .ThenBy((HidDevice d) => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the product ID of group[0], the best-scored interface. An empty group changes nothing,
    /// and a zero result leaves a known canonical PID in place.
    /// </summary>
    private static void UpdatePidsFromDevices(DeviceState state, IReadOnlyList<HidDevice> group)
    {
        if (group.Count != 0)
        {
            ushort productId = (ushort)group[0].ProductID;
            state.LastSeenPid = productId;
            ushort canonicalPid = ResolveCanonicalPid(productId, state.CanonicalPid);
            if (canonicalPid != 0)
            {
                state.CanonicalPid = canonicalPid;
                UpdateCanonicalDeviceId(state);
            }
        }
    }

    /// <summary>
    /// Only canonical PID 132 produces a formatted ID from the vendor ID and that PID, so every
    /// entry with it ends up with the same ID. Any other value leaves DeviceId unchanged.
    /// </summary>
    private static void UpdateCanonicalDeviceId(DeviceState state)
    {
        if (state.CanonicalPid == 132)
        {
            state.DeviceId = BatteryTextFormatter.FormatDeviceStatus("lunafury_device", 14142, state.CanonicalPid);
        }
    }

    private static void RemoveIdentifiedDevices(Dictionary<string, List<HidDevice>> groups, CancellationToken cancellationToken)
    {
        // Only groups that contain an interface with product ID 1 are probed. The ToArray snapshot
        // is required because groups is modified inside the loop.
        foreach (KeyValuePair<string, List<HidDevice>> item in groups.Where(entry => entry.Value.Any((HidDevice d) => d.ProductID == 1)).ToArray())
        {
            // ProbeCache.GetOrProbe caches the result per physical key, so the prober runs only
            // when the cache has no value for the key.
            UsbDeviceId? identity = ProbeCache.GetOrProbe(item.Key, () =>
            {
                // One connection per interface, all disposed in the finally block whether the
                // prober finds an identity, finds none or throws.
                DeviceBase[] connections = item.Value.Select<HidDevice, DeviceBase>((HidDevice d) => new HidDeviceConnection(d, item.Key)).ToArray();
                try
                {
                    Plugins3.SystemClock clock = new Plugins3.SystemClock();
                    // Deadline in clock milliseconds: the smaller of the cache's value and now
                    // plus 1000. For example, now 10000 with a cache value of 12500 gives 11000.
                    long timeoutMs = Math.Min(ProbeCache.GetTimeoutMs(item.Key, clock.Milliseconds), clock.Milliseconds + 1000L);
                    return new DeviceProber(clock).FindIdentity(connections, timeoutMs, cancellationToken);
                }
                finally
                {
                    foreach (DeviceBase connection in connections)
                    {
                        connection.Dispose();
                    }
                }
            }, cancellationToken);
            // The group is removed only when the probed vendor and product IDs match a registry
            // entry under the profile for vendor 14142 and product 1.
            if (identity != null && App.Devices.DeviceRegistry.FindEntryForRow(App.Devices.DeviceRegistry.FindProfile(14142, 1), identity.VendorId, identity.ProductId) != null)
            {
                groups.Remove(item.Key);
            }
        }
    }

    private static bool TryReadBattery(IReadOnlyList<HidDevice> group, DeviceState state, CancellationToken cancellationToken, out BatteryReading reading)
    {
        using IDisposable? probeLock = (group.Any((HidDevice d) => d.ProductID == 1) ? ProbeCache.LockKey(state.PhysicalKey, cancellationToken) : null);
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        reading = default(BatteryReading);
        string preferredDevicePath = state.PreferredDevicePath;
        // The order adds an 8-point bonus to the last working path. For example, an interface
        // scoring 28 that answered last time ranks at 36, ahead of one scoring 30.
        foreach (HidDevice device in group
                     .OrderByDescending((HidDevice d) => ComputeInterfaceScore(d) + GetPreferredPathBonus(d, preferredDevicePath))
                     .ThenBy((HidDevice d) => d.ProductID)
                     .ThenBy((HidDevice d) => d.DevicePath, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            if (TryQueryDevice(device, state, cancellationToken, out reading))
            {
                // A null path is stored as empty, and an empty path gets no bonus next time.
                state.PreferredDevicePath = device.DevicePath ?? string.Empty;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Opens the interface once and walks the query profiles. For each profile it tries three ways
    /// in turn: feature set and get, feature set with input reads, and output write with input
    /// reads. It returns on the first valid frame. Each way can poll for up to 3000 ms, so a silent
    /// interface takes several seconds per profile.
    /// </summary>
    private static bool TryQueryDevice(HidDevice device, DeviceState state, CancellationToken cancellationToken, out BatteryReading reading)
    {
        reading = default(BatteryReading);
        // Eight hex characters from a new GUID, used only to tie together the log lines of one
        // attempt.
        string probeId = Guid.NewGuid().ToString("N").Substring(0, 8);
        ushort productId = (ushort)device.ProductID;
        try
        {
            // Rejects interfaces on which neither the feature path nor the output path can run,
            // before the device is opened.
            if (!CanQuery(device))
            {
                return false;
            }

            using HidStream stream = device.Open();
            // Bounds each Read in TryInputExchange; that method catches the timeout and keeps
            // polling until its 3000 ms budget ends.
            stream.ReadTimeout = 250;
            foreach (DeviceProfile2 profile in GetQueryProfiles(productId, state.LastSuccessfulProfile))
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                if (device.GetMaxFeatureReportLength() >= 64)
                {
                    byte[] featureQuery = ProtocolConstants.BuildQueryBuffer(profile, device.GetMaxFeatureReportLength());
                    if (TryFeatureExchange(device, stream, probeId, profile, featureQuery, cancellationToken, out reading))
                    {
                        return true;
                    }

                    // Second try on the feature path: the same query is sent again as a feature
                    // report, and the reply is awaited as an input report.
                    if (device.GetMaxInputReportLength() > 0 && TryInputExchange(device, stream, probeId, profile, "FeatureQuery", featureQuery, delegate (HidStream s)
                    {
                        s.SetFeature(featureQuery);
                    }, cancellationToken, out reading))
                    {
                        return true;
                    }
                }

                // Output path: requires 64-byte output reports and an input report to read the
                // reply from.
                if (device.GetMaxOutputReportLength() >= 64 && device.GetMaxInputReportLength() > 0)
                {
                    byte[] outputQuery = ProtocolConstants.BuildQueryBuffer(profile, device.GetMaxOutputReportLength());
                    if (TryInputExchange(device, stream, probeId, profile, "OutputQuery", outputQuery, delegate (HidStream s)
                    {
                        s.Write(outputQuery);
                    }, cancellationToken, out reading))
                    {
                        return true;
                    }
                }
            }

            // Reached only when every profile and path ran without an exception and none gave a
            // valid frame.
            Logger.Debug("Lunafury 路径 " + probeId + " 可用但未返回有效电量：" + device.DevicePath, "LunafuryBattery", "LunafuryBatteryProvider.cs", 403);
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            // Open failures and other errors are logged at debug level, and the next interface in
            // the group is tried; PauseBlockedException still escapes.
            Logger.Debug($"Lunafury 路径 {probeId} 打开或查询异常，PID=0x{device.ProductID:x4}，path={device.DevicePath}，原因: {ex.Message}", "LunafuryBattery", "LunafuryBatteryProvider.cs", 408);
            return false;
        }
    }

    /// <summary>
    /// Sends the query once with SetFeature, then polls GetFeature about every 50 ms until a buffer
    /// parses or 3000 ms pass. Each poll uses a fresh buffer of the maximum feature length, and the
    /// last prefix and parse reason go into the failure log.
    /// </summary>
    private static bool TryFeatureExchange(HidDevice device, HidStream stream, string probeId, DeviceProfile2 profile, byte[] query, CancellationToken cancellationToken, out BatteryReading reading)
    {
        reading = default(BatteryReading);
        ushort productId = (ushort)device.ProductID;
        string queryLabel = ProtocolConstants.GetDeviceLabel(profile);
        try
        {
            stream.SetFeature(query);
            Stopwatch stopwatch = Stopwatch.StartNew();
            int readAttempts = 0;
            string failureReason = "未收到有效响应";
            string prefix = "无";
            while (stopwatch.ElapsedMilliseconds < 3000L)
            {
                cancellationToken.ThrowIfCancellationRequested();
                readAttempts++;
                byte[] buffer = ProtocolConstants.CreateEmptyBuffer(device.GetMaxFeatureReportLength());
                stream.GetFeature(buffer);
                prefix = FormatBytes(buffer.Take(8));
                if (TryParseBatteryFrame(buffer, productId, profile, out reading, out _, out var reason))
                {
                    return true;
                }

                failureReason = reason;
                // Skips the sleep once the budget is spent, so the loop exits without an extra
                // delay.
                if (stopwatch.ElapsedMilliseconds < 3000L)
                {
                    Thread.Sleep(50);
                }
            }

            Logger.Debug("Lunafury 路径 " + probeId + " 未采集到有效响应，query=" + queryLabel + $"，readAttempts={readAttempts}，elapsedBudget=3000ms，前缀={prefix}，原因={failureReason}，path={device.DevicePath}", "LunafuryBattery", "LunafuryBatteryProvider.cs", 454);
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Debug("Lunafury 路径 " + probeId + " 查询过程中异常，query=" + queryLabel + "，原因: " + ex.Message, "LunafuryBattery", "LunafuryBatteryProvider.cs", 459);
            return false;
        }
    }

    /// <summary>
    /// sendQuery selects the transport, either SetFeature or Write; the reply is then read as input
    /// reports under the same 3000 ms budget as TryFeatureExchange.
    /// </summary>
    private static bool TryInputExchange(HidDevice device, HidStream stream, string probeId, DeviceProfile2 profile, string queryPath, byte[] query, Action<HidStream> sendQuery, CancellationToken cancellationToken, out BatteryReading reading)
    {
        reading = default(BatteryReading);
        ushort productId = (ushort)device.ProductID;
        string queryLabel = ProtocolConstants.GetDeviceLabel(profile);
        try
        {
            sendQuery(stream);
            // At least 64 bytes even if the interface reports a smaller input length.
            int bufferLength = Math.Max(device.GetMaxInputReportLength(), 64);
            Stopwatch stopwatch = Stopwatch.StartNew();
            int readAttempts = 0;
            string failureReason = "未收到有效响应";
            string prefix = "无";
            while (stopwatch.ElapsedMilliseconds < 3000L)
            {
                cancellationToken.ThrowIfCancellationRequested();
                readAttempts++;
                byte[] buffer = new byte[bufferLength];
                try
                {
                    int bytesRead = stream.Read(buffer, 0, buffer.Length);
                    // A zero or negative count records a reason and loops again without the 50 ms
                    // sleep.
                    if (bytesRead <= 0)
                    {
                        failureReason = $"读取返回数量异常: {bytesRead}";
                        continue;
                    }

                    // Trimmed to the bytes actually read, so the parser never sees stale zeros
                    // past the reply.
                    byte[] response = buffer.Take(bytesRead).ToArray();
                    prefix = FormatBytes(response.Take(8));
                    if (TryParseBatteryFrame(response, productId, profile, out reading, out _, out var reason))
                    {
                        return true;
                    }

                    failureReason = reason;
                }
                catch (TimeoutException)
                {
                    // The 250 ms ReadTimeout only sets the reason here; polling continues until
                    // the budget ends.
                    failureReason = $"{250}ms read timeout waiting for response";
                }

                if (stopwatch.ElapsedMilliseconds < 3000L)
                {
                    Thread.Sleep(50);
                }
            }

            Logger.Debug("Lunafury 路径 " + probeId + " 输入报告未采集到有效响应，path=" + queryPath + "，query=" + queryLabel + $"，readAttempts={readAttempts}，elapsedBudget=3000ms，前缀={prefix}，原因={failureReason}，devicePath={device.DevicePath}", "LunafuryBattery", "LunafuryBatteryProvider.cs", 522);
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Debug("Lunafury 路径 " + probeId + " 输入报告处理异常，path=" + queryPath + "，query=" + queryLabel + "，原因: " + ex.Message, "LunafuryBattery", "LunafuryBatteryProvider.cs", 527);
            return false;
        }
    }

    /// <summary>
    /// Checks offsets 0 and 1 for a frame with byte 161 at start, 2 at start+3 and 131 at start+5,
    /// with at least start+8 bytes present. Byte start+6 is the charging flag and start+7 the
    /// percent. For example, {161,x,x,2,x,131,1,80} parses at start 0 as 80% and charging. A
    /// matching header with a bad percent or flag fails at once, without trying offset 1.
    /// </summary>
    private static bool TryParseBatteryFrame(byte[] data, ushort productId, DeviceProfile2 profile, out BatteryReading reading, out int payloadStart, out string failureReason)
    {
        reading = default(BatteryReading);
        payloadStart = -1;
        failureReason = string.Empty;
        string prefix;
        foreach (int start in new int[] { 0, 1 })
        {
            if (data.Length <= start + 7 || data[start] != 161 || data[start + 3] != 2 || data[start + 5] != 131)
            {
                continue;
            }

            int percent = data[start + 7];
            if (percent < 0 || percent > 100)
            {
                failureReason = $"候选电量值越界: {percent} payloadStart={start}";
                return false;
            }

            byte chargingFlag = data[start + 6];
            if (chargingFlag != 0 && chargingFlag != 1)
            {
                failureReason = $"候选充电标志无效: 0x{chargingFlag:X2} payloadStart={start}";
                return false;
            }

            reading = new BatteryReading(percent, chargingFlag == 1, productId, profile);
            payloadStart = start;
            return true;
        }

        // Neither offset matched; the reason carries up to the first eight bytes in hex for the
        // log.
        prefix = FormatBytes(data.Take(Math.Min(data.Length, 8)).ToArray());
        failureReason = "未找到电量响应帧起始标记 A1 ... 02 .. 83，前缀=" + prefix;
        return false;
    }

    /// <summary>
    /// Applies the same length conditions TryQueryDevice uses to pick its paths.
    /// </summary>
    private static bool CanQuery(HidDevice device)
    {
        if (device.GetMaxFeatureReportLength() >= 64)
        {
            return true;
        }

        if (device.GetMaxOutputReportLength() >= 64)
        {
            return device.GetMaxInputReportLength() > 0;
        }

        return false;
    }

    /// <summary>
    /// Ranks interfaces for grouping and read order. For example, a feature length of exactly 64,
    /// input reports, output of at least 64, a known PID, a non-Bluetooth name and "&amp;mi_00" in
    /// the path give 24+4+2+8+4+1 = 43.
    /// </summary>
    private static int ComputeInterfaceScore(HidDevice device)
    {
        int score = 0;
        int maxFeatureReportLength = device.GetMaxFeatureReportLength();
        string devicePath = device.DevicePath ?? string.Empty;
        string productName = GetProductName(device);
        ushort productId = (ushort)device.ProductID;
        if (maxFeatureReportLength == 64)
        {
            score += 24;
        }
        else if (maxFeatureReportLength > 64)
        {
            score += 16;
        }

        if (device.GetMaxInputReportLength() > 0)
        {
            score += 4;
        }

        if (device.GetMaxOutputReportLength() >= 64)
        {
            score += 2;
        }

        if (KnownProductNames.ContainsKey(productId))
        {
            score += 8;
        }

        if (!string.IsNullOrWhiteSpace(productName))
        {
            // A non-Bluetooth name adds 4 and a Bluetooth one subtracts 8. Names that
            // GetProductName hides, such as the receiver name, count as absent.
            score = ((!IsBluetoothName(productName)) ? (score + 4) : (score - 8));
        }

        // Checked separately from the name, so a Bluetooth name on a Bluetooth path costs 16 in
        // total.
        if (IsBluetoothName(devicePath))
        {
            score -= 8;
        }

        if (devicePath.IndexOf("&mi_05", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 4;
        }

        if (devicePath.IndexOf("&mi_00", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score++;
        }

        return score;
    }

    /// <summary>
    /// Gives 8 only when a preferred path is set and equals this interface's path, ignoring case.
    /// </summary>
    private static int GetPreferredPathBonus(HidDevice device, string preferredDevicePath)
    {
        if (string.IsNullOrWhiteSpace(preferredDevicePath) || !string.Equals(device.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        return 8;
    }

    /// <summary>
    /// Lists the last working profile first, then the defaults not already listed. For example,
    /// with Alternate last used on PID 132, the result is [Alternate, Standard].
    /// </summary>
    private static IReadOnlyList<DeviceProfile2> GetQueryProfiles(ushort productId, DeviceProfile2? lastProfile)
    {
        List<DeviceProfile2> list = new List<DeviceProfile2>(2);
        if (lastProfile.HasValue)
        {
            list.Add(lastProfile.Value);
        }

        foreach (DeviceProfile2 profile in GetDefaultProfiles(productId))
        {
            if (!list.Contains(profile))
            {
                list.Add(profile);
            }
        }

        return list;
    }

    /// <summary>
    /// PID 84 tries Alternate first; every other PID tries Standard first.
    /// </summary>
    private static IReadOnlyList<DeviceProfile2> GetDefaultProfiles(ushort productId)
    {
        DeviceProfile2[] profiles;
        if (productId != 84)
        {
            profiles = new DeviceProfile2[2]
            {
                DeviceProfile2.Standard,
                DeviceProfile2.Alternate
            };
            return new ReadOnlyArrayWrapper<DeviceProfile2>(profiles);
        }

        profiles = new DeviceProfile2[2]
        {
            DeviceProfile2.Alternate,
            DeviceProfile2.Standard
        };
        return new ReadOnlyArrayWrapper<DeviceProfile2>(profiles);
    }

    /// <summary>
    /// Product IDs 132 and 84 both map to 132. Anything else keeps the current canonical PID, which
    /// may be 0.
    /// </summary>
    private static ushort ResolveCanonicalPid(ushort productId, ushort currentCanonicalPid)
    {
        if (productId == 132 || productId == 84)
        {
            return 132;
        }

        if (currentCanonicalPid != 0)
        {
            return currentCanonicalPid;
        }

        return 0;
    }

    /// <summary>
    /// Picks the name in this order: the known name for the canonical PID, a known name for any
    /// interface PID, the first non-Bluetooth product name, any product name, and finally a
    /// fallback chosen by verification.
    /// </summary>
    private static string ResolveDisplayName(IEnumerable<HidDevice> group, ushort canonicalPid, bool isVerified)
    {
        if (canonicalPid != 0 && KnownProductNames.TryGetValue(canonicalPid, out string? value))
        {
            return value;
        }

        foreach (HidDevice device in group)
        {
            ushort productId = (ushort)device.ProductID;
            if (KnownProductNames.TryGetValue(productId, out value))
            {
                return value;
            }
        }

        foreach (HidDevice device in group)
        {
            string productName = GetProductName(device);
            if (!string.IsNullOrWhiteSpace(productName) && !IsBluetoothName(productName))
            {
                return productName;
            }
        }

        foreach (HidDevice device in group)
        {
            string productName = GetProductName(device);
            if (!string.IsNullOrWhiteSpace(productName))
            {
                return productName;
            }
        }

        if (!isVerified)
        {
            return "未知设备";
        }

        return "Lunafury 设备";
    }

    /// <summary>
    /// Returns empty for blank names, for the receiver's generic name, and when reading the name
    /// throws; a PauseBlockedException still escapes.
    /// </summary>
    private static string GetProductName(HidDevice device)
    {
        try
        {
            string productName = device.GetProductName();
            if (!string.IsNullOrWhiteSpace(productName) && !string.Equals(productName, "Lunafury 2.4G Device", StringComparison.OrdinalIgnoreCase))
            {
                return productName;
            }
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Matches the English word or the Chinese word for Bluetooth anywhere in the text, ignoring
    /// case.
    /// </summary>
    private static bool IsBluetoothName(string text)
    {
        if (text.IndexOf("Bluetooth", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (text.IndexOf("蓝牙", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Hex bytes separated by spaces; for example, bytes 161 and 0 give "A1 00".
    /// </summary>
    private static string FormatBytes(IEnumerable<byte> bytes)
    {
        return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
    }
}
