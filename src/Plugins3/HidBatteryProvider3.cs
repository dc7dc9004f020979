/*
 * Finds USB HID devices with vendor ID 13869, groups their interfaces by physical device key, and
 * reads a battery percentage and charging flag by writing a query frame and polling for a matching
 * response. StartScanAsync probes each group until it verifies and registers it with the context,
 * showing unresponsive groups with an unknown level. ReportValueAsync re-queries only verified
 * groups that are still connected. Both methods share the case-insensitive devices map of
 * per-device state, which remembers the interface path that last answered so later queries try it
 * first. Each pass ends by dropping states whose keys are no longer connected and telling the most
 * recent context to remove them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Devices;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using UsbCapture;

namespace Plugins3;

public sealed class HidBatteryProvider3 : IBatteryProvider
{
    /// <summary>
    /// Per-device state kept across scans and keyed by the group key. It is changed from the
    /// Task.Run workers of both public methods.
    /// </summary>
    private sealed class DeviceState
    {
        private readonly string deviceId;

        private ushort productId;

        /// <summary>
        /// Set once a battery query on this group has parsed successfully. Only verified devices
        /// are re-queried by ReportValueAsync.
        /// </summary>
        private bool isVerified;

        /// <summary>
        /// Set once the device has been sent to the context, so an unverified device is upserted
        /// with an unknown level only on the first scan that sees it.
        /// </summary>
        private bool uiReported;

        private string displayName = "JingZao Gamepad";

        /// <summary>
        /// Path of the interface that last answered a query, empty until then. TryQueryGroup gives
        /// a matching path a large score bonus so that interface is tried first.
        /// </summary>
        private string preferredDevicePath = string.Empty;

        public string DeviceId => this.deviceId;

        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
            set
            {
                this.displayName = value;
            }
        }

        public string PreferredDevicePath
        {
            get
            {
                return this.preferredDevicePath;
            }
            set
            {
                this.preferredDevicePath = value;
            }
        }

        public ushort ProductId
        {
            get
            {
                return productId;
            }
            set
            {
                productId = value;
            }
        }

        public bool IsVerified
        {
            get
            {
                return isVerified;
            }
            set
            {
                isVerified = value;
            }
        }

        public bool UiReported
        {
            get
            {
                return uiReported;
            }
            set
            {
                uiReported = value;
            }
        }

        public DeviceState(string deviceId)
        {
            this.deviceId = deviceId;
        }
    }

    private readonly record struct BatteryReading(int Percent, bool IsCharging);

    /// <summary>
    /// Case-insensitive to match the keys produced by GroupDevices. Entries stay until
    /// RemoveStaleDevices no longer sees their key.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> devices = new ConcurrentDictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stored by each public call so RemoveStaleDevices can report removals without taking a
    /// context parameter.
    /// </summary>
    private IBatteryProviderContext? currentContext;

    public string Name => StringTable.CcN();

    /// <summary>
    /// The GUID scan is awaited on the caller's flow, but HID enumeration and blocking I/O run
    /// inside Task.Run. Any exception other than PauseBlockedException is logged and swallowed,
    /// including cancellation thrown inside the loop. A PauseBlockedException propagates to the
    /// caller.
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        currentContext = context;
        Dictionary<string, Guid> guidsByDeviceId = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        await Task.Run(delegate
        {
            try
            {
                Dictionary<string, List<HidDevice>> groups = GroupDevices(guidsByDeviceId);
                global::EasyBluetooth.Services.Logger.Info($"{StringTable.CuW()}{13869.ToString(StringTable.hW())}{StringTable.GetCachedString12584()}{groups.Count}");
                // Snapshot of the keys connected now. After the loop it is passed to
                // RemoveStaleDevices so states for unplugged devices are removed.
                HashSet<string> seenKeys = new HashSet<string>(groups.Keys, StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, List<HidDevice>> entry in groups)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    string deviceId = entry.Key;
                    List<HidDevice> groupDevices = entry.Value;
                    if (groupDevices.Count == 0)
                    {
                        continue;
                    }
                    // The same state object is reused across scans, so IsVerified, UiReported and
                    // PreferredDevicePath survive between calls.
                    DeviceState state = devices.GetOrAdd(deviceId, (string _) => new DeviceState(deviceId));
                    state.DisplayName = GetDisplayName(groupDevices);
                    foreach (HidDevice device in groupDevices)
                    {
                        global::EasyBluetooth.Services.Logger.Info($"{StringTable.Cuw()}{state.DisplayName}{StringTable.aWE()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{device.DevicePath}");
                        global::EasyBluetooth.Services.Logger.Info($"[DeviceDetect] 报告长度: Input={device.GetMaxInputReportLength()}, Output={device.GetMaxOutputReportLength()}, Feature={device.GetMaxFeatureReportLength()}");
                    }
                    // Verified devices are not probed again here, because ReportValueAsync
                    // refreshes their readings. If one has not yet been reported, it only gets a
                    // placeholder upsert.
                    if (state.IsVerified)
                    {
                        if (!state.UiReported)
                        {
                            context.UpsertDevice(state.DisplayName, state.DeviceId, -1, StringTable.Qz(), DeviceSource.JingZao, false, false, false, false, false, null);
                            state.UiReported = true;
                        }
                        continue;
                    }
                    // Probing can block for up to 3000 ms per candidate interface, so a group with
                    // several silent interfaces can take several seconds.
                    if (!TryQueryGroup(groupDevices, state, cancellationToken, out BatteryReading query))
                    {
                        // A failed probe leaves the device unverified, so the next StartScanAsync
                        // probes it again. It is still upserted with level -1 only once.
                        if (!state.UiReported)
                        {
                            context.UpsertDevice(state.DisplayName, state.DeviceId, -1, StringTable.Qz(), DeviceSource.JingZao, false, false, false, false, false, null);
                            state.UiReported = true;
                        }
                        continue;
                    }
                    // From here on the device counts as verified even if later queries fail. In
                    // that case ReportValueAsync publishes a flagged update instead of dropping
                    // it.
                    state.IsVerified = true;
                    state.UiReported = true;
                    context.UpsertDevice(state.DisplayName, state.DeviceId, query.Percent, query.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.JingZao, false, false, false, query.IsCharging, false, null);
                    global::EasyBluetooth.Services.Logger.Info($"[JingZaoProvider] 设备枚举通过校验, 已上报 UI: {state.DisplayName}, Percent={query.Percent}, IsCharging={query.IsCharging}");
                }
                RemoveStaleDevices(seenKeys);
            }
            catch (Exception ex) when (!(ex is PauseBlockedException))
            {
                global::EasyBluetooth.Services.Logger.Info($"[JingZaoProvider] DiscoverDevicesAsync 异常: {ex.Message}", ex);
            }
        }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// batteryRound is forwarded to NotifyBatteryLevel for every tracked device, verified or not,
    /// before any probing.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
    {
        currentContext = context;
        Dictionary<string, Guid> guidsByDeviceId = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        await Task.Run(delegate
        {
            try
            {
                Dictionary<string, List<HidDevice>> groups = GroupDevices(guidsByDeviceId);
                // Iterates the tracked states rather than the groups, so a device not yet seen by
                // StartScanAsync is not probed here. ConcurrentDictionary enumeration tolerates
                // removal while the loop runs.
                foreach (KeyValuePair<string, DeviceState> entry in devices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    DeviceState state = entry.Value;
                    context.NotifyBatteryLevel(state.DeviceId, batteryRound);
                    // Skips devices that are unverified or no longer connected. Disconnected ones
                    // are removed by RemoveStaleDevices after the loop.
                    if (!state.IsVerified || !groups.TryGetValue(entry.Key, out List<HidDevice>? groupDevices))
                    {
                        continue;
                    }
                    state.DisplayName = GetDisplayName(groupDevices);
                    if (!TryQueryGroup(groupDevices, state, cancellationToken, out BatteryReading query))
                    {
                        global::EasyBluetooth.Services.Logger.Info(StringTable.Cuy() + state.DisplayName + StringTable.HK() + state.DeviceId);
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.JingZao, StringTable.Qz());
                    }
                    else
                    {
                        context.UpsertDevice(state.DisplayName, state.DeviceId, query.Percent, query.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.JingZao, false, false, false, query.IsCharging, false, null);
                    }
                }
                // Builds the set of connected keys from this pass's groups, the same way
                // StartScanAsync does.
                RemoveStaleDevices(groups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (!(ex is PauseBlockedException))
            {
                global::EasyBluetooth.Services.Logger.Info(StringTable.CuZ() + ex.Message, ex);
            }
        }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Removes each tracked state whose key is missing from currentDeviceIds. TryRemove succeeds
    /// for only one caller per key, so a device is logged and removed from the context at most
    /// once. If no context has been stored yet, the state is still dropped but nobody is notified.
    /// </summary>
    private void RemoveStaleDevices(IReadOnlySet<string> currentDeviceIds)
    {
        foreach (KeyValuePair<string, DeviceState> item in devices)
        {
            if (!currentDeviceIds.Contains(item.Key) && devices.TryRemove(item.Key, out DeviceState? value))
            {
                global::EasyBluetooth.Services.Logger.Info(StringTable.Ccn() + value.DisplayName);
                currentContext?.RemoveDevice(value.DeviceId);
            }
        }
    }

    /// <summary>
    /// Keeps local HID devices with vendor 13869 that DeviceScanner accepts as USB. It groups their
    /// interfaces under a combined key built from ResolveDeviceKey and the scanned GUIDs. Each
    /// group is sorted by descending ComputeDeviceScore, then product ID, then path, so ties
    /// resolve the same way on every scan.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> GroupDevices(IReadOnlyDictionary<string, Guid> matchIds)
    {
        return DeviceList.Local.GetHidDevices()
            .Where((HidDevice device) => device.VendorID == 13869)
            .Where(DeviceScanner.IsUsbDevice)
            .GroupBy((HidDevice device) => DeviceScanner.CombineKey(StringTable.tq(), DeviceScanner.ResolveDeviceKey(device, matchIds)), StringComparer.OrdinalIgnoreCase)
            .ToDictionary((IGrouping<string, HidDevice> group) => group.Key, (IGrouping<string, HidDevice> group) => group.OrderByDescending(ComputeDeviceScore).ThenBy((HidDevice device) => device.ProductID).ThenBy((HidDevice device) => device.DevicePath, StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the group's interfaces in score order and stops at the first that yields a parsed
    /// reading, caching its path and product ID in the state. Scores range from -100 to 462, so the
    /// 1000 bonus always puts the cached path first. Returns false with a default reading if no
    /// interface answers.
    /// </summary>
    private static bool TryQueryGroup(IReadOnlyList<HidDevice> groupDevices, DeviceState cache, CancellationToken cancellationToken, out BatteryReading query)
    {
        query = default(BatteryReading);
        string preferredPath = cache.PreferredDevicePath;
        IOrderedEnumerable<HidDevice> orderedDevices = groupDevices
            .OrderByDescending((HidDevice device) => ComputeDeviceScore(device) + GetPreferredPathBonus(device, preferredPath))
            .ThenBy((HidDevice device) => device.ProductID)
            .ThenBy((HidDevice device) => device.DevicePath, StringComparer.OrdinalIgnoreCase);
        foreach (HidDevice candidate in orderedDevices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            if (TryQueryDevice(candidate, cancellationToken, out query))
            {
                cache.PreferredDevicePath = candidate.DevicePath ?? string.Empty;
                cache.ProductId = (ushort)candidate.ProductID;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rejects an interface whose output report is under 64 bytes or input report under 21.
    /// Otherwise it opens the interface, writes one query frame sized to the output report, and
    /// polls reads for up to 3000 ms. Timeouts and unparsable reports keep the loop going. Any
    /// other exception except PauseBlockedException ends the probe with false, and the using
    /// declaration disposes the stream on every exit.
    /// </summary>
    private static bool TryQueryDevice(HidDevice device, CancellationToken cancellationToken, out BatteryReading query)
    {
        query = default(BatteryReading);
        // Short random tag that ties together the log lines of one probe.
        string probeId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
        int maxInputReportLength = device.GetMaxInputReportLength();
        int maxOutputReportLength = device.GetMaxOutputReportLength();
        int maxFeatureReportLength = device.GetMaxFeatureReportLength();
        string devicePath = device.DevicePath ?? string.Empty;
        try
        {
            if (maxOutputReportLength < 64)
            {
                global::EasyBluetooth.Services.Logger.Info($"{StringTable.Cco()}{probeId}{StringTable.bZN()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afx()}{maxOutputReportLength}{StringTable.afY()}{maxInputReportLength}{StringTable.afN()}{maxFeatureReportLength}{StringTable.Wt()}{devicePath}");
                return false;
            }
            // Input reports need at least 21 bytes so the status byte at index 20 can exist.
            if (maxInputReportLength < 21)
            {
                global::EasyBluetooth.Services.Logger.Info($"{StringTable.Cco()}{probeId}{StringTable.bZn()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afx()}{maxOutputReportLength}{StringTable.afY()}{maxInputReportLength}{StringTable.afN()}{maxFeatureReportLength}{StringTable.Wt()}{devicePath}");
                return false;
            }
            using HidStream hidStream = device.Open();
            hidStream.ReadTimeout = 250;
            byte[] request = ProtocolFrames.BuildQueryFrame(maxOutputReportLength);
            global::EasyBluetooth.Services.Logger.Info($"[JingZaoProvider]#{probeId} 尝试写入 REQ_BATTERY (长度={request.Length}): {FormatHex(request)}");
            hidStream.Write(request);
            global::EasyBluetooth.Services.Logger.Info($"{StringTable.Cco()}{probeId}{StringTable.Ccp()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{devicePath}");
            // After the check above this equals maxInputReportLength. The Max keeps the buffer
            // large enough for the parser's index 20.
            int bufferLength = Math.Max(maxInputReportLength, 21);
            Stopwatch stopwatch = Stopwatch.StartNew();
            int attempt = 0;
            while (stopwatch.ElapsedMilliseconds < 3000)
            {
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;
                byte[] buffer = new byte[bufferLength];
                try
                {
                    // Each read waits at most the 250 ms ReadTimeout. A TimeoutException is caught
                    // below, and the loop moves on to the next attempt.
                    int read = hidStream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        global::EasyBluetooth.Services.Logger.Info($"[JingZaoProvider]#{probeId} 轮询#{attempt}: 读取长度<=0 [路径: {devicePath}");
                    }
                    else
                    {
                        // Only the bytes actually read are parsed, so a short read cannot pass the
                        // length checks on zero padding.
                        byte[] source = buffer.Take(read).ToArray();
                        global::EasyBluetooth.Services.Logger.Info($"[JingZaoProvider]#{probeId} 轮询#{attempt}: 读取成功 Length={read}, Raw={FormatHex(source)}");
                        if (TryParseResponse(source, out query, out var offset, out var error))
                        {
                            global::EasyBluetooth.Services.Logger.Info($"{StringTable.Cco()}{probeId}{StringTable.afQ()}{offset}{StringTable.afq()}{query.Percent}{StringTable.aGD()}{query.IsCharging}{StringTable.Wt()}{devicePath}");
                            return true;
                        }
                        global::EasyBluetooth.Services.Logger.Info($"[JingZaoProvider]#{probeId} 轮询#{attempt}: 解析失败: {error} [路径: {devicePath}");
                    }
                }
                catch (TimeoutException)
                {
                    global::EasyBluetooth.Services.Logger.Info($"[JingZaoProvider]#{probeId} 轮询#{attempt}: 读取超时 (ReadTimeout={hidStream.ReadTimeout}ms) [路径: {devicePath}");
                }
                // Skips the sleep when time has already run out, so the loop ends promptly.
                if (stopwatch.ElapsedMilliseconds < 3000)
                {
                    Thread.Sleep(50);
                }
            }
            global::EasyBluetooth.Services.Logger.Warn($"[JingZaoProvider]#{probeId} 总耗时 {3000}ms 未读取到有效回复, 放弃候选 [路径: {devicePath}");
            return false;
        }
        catch (Exception ex) when (!(ex is PauseBlockedException))
        {
            global::EasyBluetooth.Services.Logger.Warn($"[JingZaoProvider]#{probeId} 打开/通讯 异常: PID={device.ProductID:X4} OutLen={maxOutputReportLength} InLen={maxInputReportLength} FeatureLen={maxFeatureReportLength} Path={devicePath} {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Accepts ProtocolFrames.ResponseHeader either at the start of the payload or one byte in. It
    /// decodes the byte 20 positions after where the header starts. Bit 7 is the charging flag and
    /// the low seven bits are the percentage: 0x85 gives charging at 5%, and 0x64 gives 100% not
    /// charging.
    /// </summary>
    private static bool TryParseResponse(byte[] payload, out BatteryReading query, out int offset, out string error)
    {
        query = default(BatteryReading);
        offset = -1;
        error = string.Empty;
        int[] headerOffsets = new int[2] { 0, 1 };
        foreach (int headerOffset in headerOffsets)
        {
            // Needs index headerOffset + 20 to exist. For example, at offset 1 the payload must be at least
            // 22 bytes long.
            if (payload.Length <= headerOffset + 20)
            {
                continue;
            }
            bool headerMatches = true;
            for (int i = 0; i < ProtocolFrames.ResponseHeader.Length; i++)
            {
                if (payload[headerOffset + i] != ProtocolFrames.ResponseHeader[i])
                {
                    headerMatches = false;
                    break;
                }
            }
            if (headerMatches)
            {
                byte statusByte = payload[headerOffset + 20];
                bool isCharging = (statusByte & 0x80u) != 0;
                // Masking keeps the value in 0..127, so only 101 to 127 are rejected. For example,
                // 0x7F yields 127 and fails with an out-of-range error.
                int percent = statusByte & 0x7F;
                if (percent < 0 || percent > 100)
                {
                    error = $"电量值越界 ({percent})，原始字节: 0x{statusByte:X2}, 偏移={headerOffset}";
                    return false;
                }
                query = new BatteryReading(percent, isCharging);
                offset = headerOffset;
                return true;
            }
        }
        // Includes up to the first 24 bytes so the error shows what arrived instead of the header.
        string head = FormatHex(payload.Take(Math.Min(payload.Length, 24)).ToArray());
        error = "未找到响应头 AA 06 00 0A [实际: " + head;
        return false;
    }

    /// <summary>
    /// Ranks interfaces by how likely they are to answer the query. Large output and input reports
    /// weigh most, followed by feature length (capped at 32), product ID 53511, and marker
    /// substrings in the product name and path. Example: output 64 (+200), input 64 (+180), no
    /// feature report, PID 53511 (+30) and a non-empty name without either marker (+12) score 422.
    /// </summary>
    private static int ComputeDeviceScore(HidDevice device)
    {
        int score = 0;
        int maxInputReportLength = device.GetMaxInputReportLength();
        int maxOutputReportLength = device.GetMaxOutputReportLength();
        int maxFeatureReportLength = device.GetMaxFeatureReportLength();
        string devicePath = device.DevicePath ?? string.Empty;
        string productName = GetProductNameSafe(device);
        if (maxOutputReportLength >= 64)
        {
            score += 200;
        }
        else if (maxOutputReportLength > 0)
        {
            score += 30;
        }
        if (maxInputReportLength >= 64)
        {
            score += 180;
        }
        else if (maxInputReportLength > 20)
        {
            score += 40;
        }
        if (maxFeatureReportLength > 0)
        {
            score += Math.Min(maxFeatureReportLength, 32);
        }
        if (device.ProductID == 53511)
        {
            score += 30;
        }
        // An empty or unreadable name adds nothing either way.
        if (!string.IsNullOrWhiteSpace(productName))
        {
            if (productName.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) < 0 && productName.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) < 0)
            {
                score += 12;
            }
            else
            {
                score -= 40;
            }
        }
        if (devicePath.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0 || devicePath.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 30;
        }
        if (devicePath.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 30;
        }
        if (devicePath.IndexOf(StringTable.aJf(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score += 8;
        }
        return score;
    }

    /// <summary>
    /// Requires an exact case-insensitive match with the cached path. An empty cache gives no
    /// interface a bonus.
    /// </summary>
    private static int GetPreferredPathBonus(HidDevice device, string preferredDevicePath)
    {
        if (string.IsNullOrWhiteSpace(preferredDevicePath) || !string.Equals(device.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        return 1000;
    }

    /// <summary>
    /// If any interface has product ID 53511, the whole group gets the alternate name. Otherwise it
    /// gets the fixed default name.
    /// </summary>
    private static string GetDisplayName(IEnumerable<HidDevice> deviceGroup)
    {
        if (!deviceGroup.Any((HidDevice device) => device.ProductID == 53511))
        {
            return "JingZao Gamepad";
        }
        return StringTable.tR();
    }

    /// <summary>
    /// Reading the product name can throw. Any failure except PauseBlockedException counts as no
    /// name, so scoring still completes.
    /// </summary>
    private static string GetProductNameSafe(HidDevice device)
    {
        try
        {
            return device.GetProductName() ?? string.Empty;
        }
        catch (Exception ex) when (!(ex is PauseBlockedException))
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// BitConverter yields "AA-06-00", and replacing the dashes gives "AA 06 00" for the logs.
    /// </summary>
    private static string FormatHex(IEnumerable<byte> bytes)
    {
        return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
    }
}
