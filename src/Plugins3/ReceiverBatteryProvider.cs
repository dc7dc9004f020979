/*
 * Finds USB HID interfaces with vendor ID 0x17EF, groups them by physical device, and reads
 * battery level and charging state by sending one query feature report and polling GetFeature
 * until a reply carries a known header. StartScanAsync is the discovery pass: it creates an entry
 * per physical key, probes its interfaces, and marks the entry verified after a successful read.
 * ReportValueAsync is the refresh pass and re-reads only entries that are already verified, so
 * nothing is refreshed until a scan has verified something. Both passes share the _devices map and
 * the last context, and both drop entries whose physical key was not enumerated in that pass. The
 * interface that last answered is remembered per device and is tried first next time.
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
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;

namespace Plugins3;

/// <summary>
/// Lenovo 2.4G 接收器專用的電量提供者。
/// 掃描 VID=0x17EF 的 HID 介面，送出查詢 feature report 後輪詢 GetFeature，
/// 從回覆封包中解析電量 (offset + 18) 與充電旗標 (offset + 19)。
/// </summary>
public sealed class ReceiverBatteryProvider : IBatteryProvider
{
    private const string DefaultDeviceName = "Lenovo 2.4G Device";
    /// <summary>
    /// Used only as the stream read timeout for each call. The total polling time for one interface
    /// is bounded separately by DiscoveryTotalBudgetMs.
    /// </summary>
    private const int QueryReplyTimeoutMs = 250;
    /// <summary>
    /// Each interface whose feature reports are 33 bytes or longer may use up to this much time. A
    /// device whose interfaces all fail can therefore hold a pass for several seconds.
    /// </summary>
    private const int DiscoveryTotalBudgetMs = 3000;
    /// <summary>
    /// With a 3000 ms budget this allows at most about 60 attempts per interface, and fewer when
    /// GetFeature itself takes time.
    /// </summary>
    private const int PollingAttemptDelayMs = 50;

    /// <summary>
    /// ResolveBaseDisplayName checks this table before any device-reported string, so a listed PID
    /// always gets this name. ScoreCandidate also ranks that PID higher.
    /// </summary>
    private static readonly Dictionary<ushort, string> KnownProductNames = new()
    {
        [0x61B7] = "Lenovo 2.4G Controller",
    };

    /// <summary>
    /// Holds the context from the most recent call to either public method. PurgeMissingDevices
    /// uses it for removal notices and sends none while it is still null.
    /// </summary>
    private IBatteryProviderContext? _context;

    public string Name
        => "Lenovo 2.4G Receiver";

    /// <summary>
    /// 以實體裝置 key 索引的已知裝置。
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceEntry> _devices = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-device state that survives between passes. DeviceId is derived once from the physical
    /// key with a fixed prefix, so it stays the same as long as the key resolves the same way.
    /// </summary>
    private sealed class DeviceEntry(string physicalKey, string deviceId)
    {
        public string PhysicalKey { get; } = physicalKey;
        public string DeviceId { get; } = deviceId;
        public string DisplayName { get; set; } = DefaultDeviceName;
        /// <summary>
        /// An empty string means there is no preference, and ScorePreferredDevicePath then adds
        /// nothing.
        /// </summary>
        public string PreferredDevicePath { get; set; } = string.Empty;
        public ushort ProductId { get; set; }
        /// <summary>
        /// Set only by StartScanAsync after a successful read. It is never cleared, so a verified
        /// device stays in refresh passes until it is purged.
        /// </summary>
        public bool IsVerified { get; set; }
        /// <summary>
        /// Records that the device has been shown through an upsert or a flagged publish.
        /// PurgeMissingDevices uses it to decide whether removal must be announced.
        /// </summary>
        public bool UiReported { get; set; }
    }

    /// <summary>解析後的電量結果。</summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging, ushort ProductId);

    /// <summary>
    /// Refresh pass: it walks the known entries, not the enumerated groups, so a newly attached
    /// device appears only after StartScanAsync adds and verifies it.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext context, int refreshId, CancellationToken cancellationToken)
    {
        _context = context;

        // The PnP map is awaited before the worker starts. GroupInterfacesByPhysicalKey passes it
        // to DeviceScanner.ResolveDeviceKey to build the grouping keys.
        IReadOnlyDictionary<string, Guid> pnpNames = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() =>
        {
            try
            {
                var hidDevices = HidSharp.DeviceList.Local.GetHidDevices()
                    .Where(candidate => candidate.VendorID == 0x17EF)
                    .Where(DeviceScanner.IsUsbDevice)
                    .ToList();
                var interfacesByPhysicalKey = GroupInterfacesByPhysicalKey(hidDevices, pnpNames);

                foreach (KeyValuePair<string, DeviceEntry> pair in _devices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    DeviceEntry device = pair.Value;
                    // An unverified entry gets no refresh notice and no read. It waits for the
                    // next StartScanAsync to verify it.
                    if (!device.IsVerified)
                    {
                        continue;
                    }

                    // 只處理已驗證過的裝置，先通知本輪刷新。
                    context.NotifyBatteryLevel(device.DeviceId, refreshId);
                    // A verified device with no interfaces in this pass gets no upsert. The purge
                    // below then removes it and notifies the UI.
                    if (!interfacesByPhysicalKey.TryGetValue(pair.Key, out List<HidDevice>? interfaces))
                    {
                        continue;
                    }

                    // 更新裝置名稱
                    device.DisplayName = ResolveBaseDisplayName(interfaces);

                    if (!TryReadBatteryFromInterfaces(
                        interfaces,
                        device,
                        cancellationToken,
                        out BatteryReading snapshot))
                    {
                        // A failed read leaves IsVerified set. The UI gets a flagged "Connected"
                        // status without a percentage, and the device is read again next cycle.
                        Logger.Info($"Elixire 介面未通過驗證，將於下個循環重試：{device.DisplayName}, {device.DeviceId}");
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, device.DisplayName, device.DeviceId, DeviceSource.Lenovo, "Connected");
                    }
                    else
                    {
                        // Each upsert always passes false for the four flags beside IsCharging,
                        // which itself takes the parsed charging bit.
                        device.ProductId = snapshot.ProductId;
                        context.UpsertDevice(
                            device.DisplayName,
                            device.DeviceId,
                            snapshot.Percent,
                            snapshot.IsCharging ? "Charging" : "Connected",
                            DeviceSource.Lenovo,
                            false,
                            false,
                            false,
                            snapshot.IsCharging,
                            false,
                            null);
                    }
                }

                // 以此次列舉到的 physicalKey 剪除已消失的裝置
                PurgeMissingDevices(interfacesByPhysicalKey.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // PauseBlockedException passes through this filter and reaches the caller.
                // Cancellation raised inside the loop is caught here and logged, so the task still
                // completes.
                Logger.Error($"Elixire 掃描失敗：{ex.Message}", ex);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Discovery pass: it creates or reuses an entry for every enumerated physical device and tries
    /// to verify each one by reading its battery.
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        _context = context;

        IReadOnlyDictionary<string, Guid> pnpNames = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() =>
        {
            try
            {
                var hidDevices = HidSharp.DeviceList.Local.GetHidDevices()
                    .Where(candidate => candidate.VendorID == 0x17EF)
                    .Where(DeviceScanner.IsUsbDevice)
                    .ToList();
                var interfacesByPhysicalKey = GroupInterfacesByPhysicalKey(hidDevices, pnpNames);

                Logger.Info($"Elixire 驗證開始：VID=0x{0x17EF:X4} PID=0x{(ushort)0x61B7:X4} 找到 {hidDevices.Count} 個 HID 介面，{interfacesByPhysicalKey.Count} 個實體裝置");
                // Snapshot of every enumerated key, including devices that fail verification. Such
                // entries survive the purge and are probed again on the next scan.
                var hashSet = new HashSet<string>(interfacesByPhysicalKey.Keys, StringComparer.OrdinalIgnoreCase);

                foreach (KeyValuePair<string, List<HidDevice>> group in interfacesByPhysicalKey)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    string physicalKey = group.Key;
                    List<HidDevice> interfaces = group.Value;
                    if (interfaces.Count == 0)
                    {
                        continue;
                    }

                    // GetOrAdd reuses an existing entry, so IsVerified, UiReported and
                    // PreferredDevicePath carry over from earlier passes.
                    DeviceEntry device = _devices.GetOrAdd(physicalKey, static key => new DeviceEntry(key, DeviceScanner.CombineKey("lenovo-hid", key)));
                    device.DisplayName = ResolveBaseDisplayName(interfaces);

                    // Logs each interface's report lengths, the inputs ScoreCandidate uses to rank
                    // them.
                    foreach (HidDevice diagnostic in interfaces)
                    {
                        Logger.Info($"Elixire 介面 {device.DisplayName}: VID=0x{diagnostic.VendorID:X4} PID=0x{diagnostic.ProductID:X4} path={diagnostic.DevicePath}");
                        Logger.Info($"Elixire 介面 input={diagnostic.GetMaxInputReportLength()} output={diagnostic.GetMaxOutputReportLength()} feature={diagnostic.GetMaxFeatureReportLength()}");
                    }
                    if (!TryReadBatteryFromInterfaces(
                        interfaces,
                        device,
                        cancellationToken,
                        out BatteryReading snapshot))
                    {
                        // Only a device verified in an earlier pass is surfaced as flagged. A new
                        // device that fails stays hidden and is retried on the next scan.
                        if (device.IsVerified)
                        {
                            Logger.Info($"Elixire 掃描中尚未成功驗證：{device.DisplayName}, {device.DeviceId}");
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, device.DisplayName, device.DeviceId, DeviceSource.Lenovo, "Connected");
                            device.UiReported = true;
                        }
                        continue;
                    }

                    // This is the only place an entry becomes verified, which lets
                    // ReportValueAsync refresh it from now on.
                    device.IsVerified = true;
                    device.UiReported = true;
                    device.ProductId = snapshot.ProductId;
                    device.DisplayName = ResolveBaseDisplayName(interfaces);

                    context.UpsertDevice(
                        device.DisplayName,
                        device.DeviceId,
                        snapshot.Percent,
                        snapshot.IsCharging ? "Charging" : "Connected",
                        DeviceSource.Lenovo,
                        false,
                        false,
                        false,
                        snapshot.IsCharging,
                        false,
                        null);
                    // Logs the verified PID with the parsed percent and charging state.
                    Logger.Info($"Elixire 控制器 {device.DisplayName} PID=0x{snapshot.ProductId:X4} battery={snapshot.Percent}% charging={snapshot.IsCharging}");
                }

                PurgeMissingDevices(hashSet);
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Error($"Elixire 掃描失敗：{ex.Message}", ex);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 將 key 不在 <paramref name="activeKeys"/> 內的既有裝置全部剪除；
    /// 曾上報過或已驗證的裝置會透過 <see cref="IBatteryProviderContext.RemoveDevice"/> 通知 UI 移除。
    /// </summary>
    private void PurgeMissingDevices(IReadOnlySet<string> activeKeys)
    {
        // Removing from a ConcurrentDictionary while enumerating it does not throw, so entries can
        // be dropped inside this loop.
        foreach (KeyValuePair<string, DeviceEntry> pair in _devices)
        {
            if (activeKeys.Contains(pair.Key))
            {
                continue;
            }

            // TryRemove returns false if the key is already gone, so a device already removed is
            // never announced twice.
            if (_devices.TryRemove(pair.Key, out DeviceEntry? removed))
            {
                Logger.Info($"Elixire 裝置已移除: {removed.DisplayName}, {removed.DeviceId}");
                // An entry that was never shown and never verified is dropped silently, because
                // the UI never knew about it.
                if (removed.UiReported || removed.IsVerified)
                {
                    _context?.RemoveDevice(removed.DeviceId);
                }
            }
        }
    }

    /// <summary>
    /// Keys come from DeviceScanner.ResolveDeviceKey, compared case-insensitively. Within a group,
    /// interfaces are ordered by score, then PID, then path, so ties keep a fixed order.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> GroupInterfacesByPhysicalKey(
        IEnumerable<HidDevice>              candidates,
        IReadOnlyDictionary<string, Guid>  pnpNames)
        => candidates
            .GroupBy(candidate => DeviceScanner.ResolveDeviceKey(candidate, pnpNames),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderByDescending(ScoreCandidate)
                    .ThenBy(candidate => candidate.ProductID)
                    .ThenBy(candidate => candidate.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Re-ranks the interfaces with an 8-point bonus for the last interface that answered. Example:
    /// scores 30 and 24, where the 24 was preferred, become 30 and 32, so the preferred one is
    /// tried first. The first successful read stops the search.
    /// </summary>
    private static bool TryReadBatteryFromInterfaces(
        IReadOnlyList<HidDevice>                candidates,
        DeviceEntry                             device,
        CancellationToken                       cancellationToken,
        out BatteryReading snapshot)
    {
        snapshot = default;
        string preferredDevicePath = device.PreferredDevicePath;

        foreach (HidDevice candidate in candidates
                     .OrderByDescending(candidate =>
                         ScoreCandidate(candidate) + ScorePreferredDevicePath(candidate, preferredDevicePath))
                     .ThenBy(candidate => candidate.ProductID)
                     .ThenBy(candidate => candidate.DevicePath, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            if (TryReadBattery(candidate, cancellationToken, out snapshot))
            {
                // A null path is stored as empty, which clears the preference instead of pointing
                // at nothing.
                device.PreferredDevicePath = candidate.DevicePath ?? string.Empty;
                return true;
            }
        }

        return false;
    }

    /// <summary>為候選介面評分；評分越高越優先嘗試。</summary>
    private static int ScoreCandidate(HidDevice candidate)
    {
        // Example: feature length 33 (+24), PID 0x61B7 (+8), an input report (+4), no output
        // report, and a plain product name (+4) total 40. A 64-byte interface named "Aux HID" with
        // no input or output reports scores 12 - 6 = 6.
        int score = 0;
        int featureLength = candidate.GetMaxFeatureReportLength();
        string devicePath  = candidate.DevicePath ?? string.Empty;
        string productName = TryGetProductName(candidate);
        var    productId = (ushort)candidate.ProductID;

        // A feature length of exactly 33 scores highest. Longer lengths score half as much, and
        // shorter ones score nothing; TryReadBattery skips those without opening them.
        if (featureLength == 33)
        {
            score += 24;
        }
        else if (featureLength > 33)
        {
            score += 12;
        }

        // 已知的接收器 PID 0x61B7 優先嘗試。
        if (productId == 0x61B7)
        {
            score += 8;
        }
        // 有輸入報表即代表雙向
        if (candidate.GetMaxInputReportLength() > 0)
        {
            score += 4;
        }
        if (candidate.GetMaxOutputReportLength() > 0)
        {
            score += 2;
        }
        if (!string.IsNullOrWhiteSpace(productName))
        {
            // A usable name adds 4. An auxiliary-looking name subtracts 6 instead.
            score += IsAuxHidProduct(productName) ? -6 : 4;
        }
        // The path is checked against the same markers, so an auxiliary name and an auxiliary path
        // together subtract 12.
        if (IsAuxHidProduct(devicePath))
        {
            score -= 6;
        }
        // Any path containing "\OUT" is ranked 4 lower, with case ignored.
        if (devicePath.IndexOf("\\OUT", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 4;
        }

        return score;
    }

    /// <summary>
    /// 對指定候選介面送出查詢指令，並輪詢 GetFeature
    /// 直到取得有效電量封包或超時。
    /// </summary>
    private static bool TryReadBattery(
        HidDevice                              candidate,
        CancellationToken                      cancellationToken,
        out BatteryReading                     snapshot)
    {
        snapshot = default;
        // Eight hex characters that tie together every log line from one probe of one interface.
        string diagId = Guid.NewGuid().ToString("N")[..8];

        int max = candidate.GetMaxFeatureReportLength();
        string devicePath = candidate.DevicePath ?? string.Empty;
        ushort productId = (ushort)candidate.ProductID;

        try
        {
            // Parsing needs the header plus the bytes at offset + 18 and offset + 19. Interfaces
            // whose feature reports are shorter than 33 bytes fail here without being opened.
            if (max < 33)
            {
                Logger.Info($"Elixire diag {diagId} 跳過 PID=0x{candidate.ProductID:X4} max_feature={max} < 33 path={devicePath}");
                return false;
            }

            using HidSharp.HidStream stream  = candidate.Open();
            stream.ReadTimeout = QueryReplyTimeoutMs;       // 讓輪詢迴圈不會永久 block
            byte[] setBuffer = ReportBuilder.CreateQueryReport();

            Logger.Info($"Elixire diag {diagId} dispatch-poll cmd=0x{(ushort)0x030C:X4} type=0x{(byte)0x03:X2} sub=0x{(byte)0x0C:X2} length={setBuffer.Length} setHex={HexFormat(setBuffer)} PID=0x{candidate.ProductID:X4} path={devicePath}");
            // The query is sent once per probe. The loop below only reads replies until one parses
            // or the budget runs out.
            stream.SetFeature(setBuffer);

            // 在規定時間內等待韌體回應，避免卡住。
            Stopwatch polling  = Stopwatch.StartNew();
            var       attempt  = 0;
            // The stopwatch, not an attempt count, bounds the loop. A slow GetFeature therefore
            // uses up the 3000 ms budget with fewer attempts.
            while (polling.ElapsedMilliseconds < DiscoveryTotalBudgetMs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;

                byte[] feature = ReportBuilder.CreateEmptyReport();
                stream.GetFeature(feature);

                string hex = HexFormat(feature);
                Logger.Info(
                    $"Elixire diag {diagId} GetFeature attempt={attempt} length={feature.Length} hex={hex} PID=0x{candidate.ProductID:X4} path={devicePath}");

                // A reply that fails to parse is logged and polled again. Only exhausting the
                // budget, or an exception, ends the probe with false.
                if (TryParseBatteryReply(feature, productId, out snapshot, out int offset, out string diagnostic))
                {
                    Logger.Info($"Elixire diag {diagId} PARSED offset={offset} battery={snapshot.Percent} charging={snapshot.IsCharging} PID=0x{candidate.ProductID:X4} path={devicePath}");
                    return true;
                }

                Logger.Warn($"Elixire diag {diagId} NOT_PARSED attempt={attempt} reason={diagnostic} hex={hex} PID=0x{candidate.ProductID:X4} path={devicePath}");

                // Skips the sleep once the budget is spent, so a failing probe returns without an
                // extra 50 ms delay.
                if (polling.ElapsedMilliseconds < DiscoveryTotalBudgetMs)
                {
                    Thread.Sleep(PollingAttemptDelayMs);
                }
            }

            Logger.Warn($"Elixire diag {diagId} VERIFY_FAILED timeout={DiscoveryTotalBudgetMs} path={devicePath}");
            return false;
        }
        catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
        {
            // Cancellation is rethrown so it is not taken as a failed interface. Without this, the
            // next handler would log it and the caller would go on to the next candidate.
            throw;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            // Failures to open, set or get a feature report make only this interface fail, and
            // TryReadBatteryFromInterfaces then tries the next one.
            Logger.Warn($"Elixire diag {diagId} open/setfeature 異常 PID=0x{candidate.ProductID:X4} max={max} path={devicePath} msg={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 在 feature buffer 內 (offset 0 或 1) 搜尋已知的回應 header，
    /// 成功時回傳 true 並輸出電量結果與 header 所在的 offset；
    /// 失敗時 <paramref name="diagnostic"/> 帶有具體原因 (寫 log 用)。
    /// </summary>
    private static bool TryParseBatteryReply(
        byte[]                   feature,
        ushort                   productId,
        out BatteryReading       snapshot,
        out int                  offsetReturn,
        out string               diagnostic)
    {
        snapshot     = default;
        offsetReturn = -1;
        diagnostic   = string.Empty;

        // 韌體可能在前面加 1 byte report-id，所以 offset 0 與 1 都試。
        foreach (int candidate in new[] { 0, 1 })
        {
            // Index candidate + 19 must exist, so the buffer needs at least 20 bytes for offset 0
            // and 21 for offset 1.
            if (feature.Length <= candidate + 19)
            {
                continue;
            }

            var signatureMatches = true;
            for (var i = 0; i < ReportBuilder.ResponseHeaderPrefix.Length; i++)
            {
                if (feature[candidate + i] != ReportBuilder.ResponseHeaderPrefix[i])
                {
                    signatureMatches = false;
                    break;
                }
            }
            if (signatureMatches)
            {
                // The suffix is compared from candidate + 5, so the byte at candidate + 4 is never
                // checked and may hold any value.
                int suffixStart = candidate + 4 + 1;
                for (var i = 0; i < ReportBuilder.ResponseHeaderSuffix.Length; i++)
                {
                    if (feature[suffixStart + i] != ReportBuilder.ResponseHeaderSuffix[i])
                    {
                        signatureMatches = false;
                        break;
                    }
                }
            }
            if (signatureMatches)
            {
            // With offset 1, the battery is read from index 19 and the charging flag from index
            // 20.
            byte batteryByte = feature[candidate + 18];

            // Once the header matches, a bad value returns false at once, and the other offset is
            // not tried.
            if (batteryByte > 100)
                {
                    diagnostic = $"battery byte={batteryByte} >100 ignored offset={candidate}";
                    return false;
                }
            byte chargingByte = feature[candidate + 19];
            // Only 0 and 1 are accepted, and 1 means charging.
            if (chargingByte != 0 && chargingByte != 1)
                {
                    diagnostic = $"charging byte=0x{chargingByte:X2} not binary offset={candidate}";
                    return false;
                }

                snapshot = new BatteryReading(
                    Percent:    batteryByte,
                    IsCharging: chargingByte == 1,
                    ProductId:  productId);
                offsetReturn = candidate;
                return true;
            }
        }

        // Logs at most the first 23 bytes; shorter buffers are logged in full.
        byte[] firstBytes  = feature.Take(Math.Min(feature.Length, 23)).ToArray();
        diagnostic = $"no header match, head={HexFormat(firstBytes)}";
        return false;
    }

    /// <summary>
    /// Adds 8 when the paths match with case ignored. This equals the PID bonus in ScoreCandidate,
    /// so neither can lift an interface above a longer-tier feature match by itself.
    /// </summary>
    private static int ScorePreferredDevicePath(HidDevice candidate, string? preferredDevicePath)
    {
        if (string.IsNullOrWhiteSpace(preferredDevicePath))
        {
            return 0;
        }

        return string.Equals(candidate.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase)
            ? 8
            : 0;
    }

    /// <summary>
    /// Picks the name in three passes: a PID from KnownProductNames, then the first non-auxiliary
    /// product name, then any product name, and finally the default name.
    /// </summary>
    private static string ResolveBaseDisplayName(IEnumerable<HidDevice> candidates)
    {
        foreach (HidDevice candidate in candidates)
        {
            if (KnownProductNames.TryGetValue((ushort)candidate.ProductID, out string? knownName))
            {
                return knownName;
            }
        }

        foreach (HidDevice candidate in candidates)
        {
            string productName = TryGetProductName(candidate);
            if (!string.IsNullOrWhiteSpace(productName) && !IsAuxHidProduct(productName))
            {
                return productName;
            }
        }

        foreach (HidDevice candidate in candidates)
        {
            string productName = TryGetProductName(candidate);
            if (!string.IsNullOrWhiteSpace(productName))
            {
                return productName;
            }
        }

        return DefaultDeviceName;
    }

    /// <summary>
    /// An exception from GetProductName, other than PauseBlockedException, is swallowed. An
    /// "Unknown" or blank name is treated as missing and returns empty.
    /// </summary>
    private static string TryGetProductName(HidDevice candidate)
    {
        try
        {
            string? productName = candidate.GetProductName();
            if (!string.IsNullOrWhiteSpace(productName)
                && !string.Equals(productName, "Unknown", StringComparison.OrdinalIgnoreCase))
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
    /// A case-insensitive substring test, applied to both product names and device paths.
    /// </summary>
    private static bool IsAuxHidProduct(string productName)
        => productName.Contains("Aux HID", StringComparison.OrdinalIgnoreCase)
           || productName.Contains("Check", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: bytes 0x0A and 0xFF format as "0A FF".
    /// </summary>
    private static string HexFormat(IEnumerable<byte> bytes)
        => BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
}
