/*
 * Polls battery state from a USB HID mouse by writing query reports and parsing the replies.
 * StartScanAsync and ReportValueAsync both list HID interfaces with vendor ID 13853 and group them
 * per physical device. They keep per-device state in _devices across calls. A scan probes each
 * newly seen device once and marks it verified; later report passes re-read only verified devices,
 * publish their percent and charging state, and flag failed reads. Each probe tries a device's
 * interfaces best-scored first, with the last successful path strongly preferred. A device missing
 * from the current listing is removed from both the cache and the context.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using BatteryProtocol;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using Protocol;
using UsbCapture;

namespace BatteryProviders2;

/// <summary>
/// Finalmouse 鼠标电量 provider，直接以 HID report 通讯。
/// </summary>
public sealed class FinalmouseBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Per-device state keyed by the combined key from CollectDevices, compared case-insensitively
    /// to match the grouping and the lookups. It persists between scan and report calls, and
    /// entries leave only through RemoveMissingDevices.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> _devices = new ConcurrentDictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set at the start of each entry point so RemoveMissingDevices, which takes no context
    /// argument, can report removals; it stays null until the first call.
    /// </summary>
    private IBatteryProviderContext? _context;

    public string Name => StringTable.CGU();

    /// <summary>
    /// Discovery pass: registers every matched device and probes the ones not yet verified. The
    /// GUID scan is awaited first, then the blocking HID work runs on the thread pool. Exceptions
    /// other than PauseBlockedException raised inside the work are logged and swallowed.
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        _context = context;
        var physicalKeys = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        await Task.Run(() =>
        {
            try
            {
                var matches = CollectDevices(physicalKeys);
                Logger.Info($"{StringTable.CXy()}{13853.ToString(StringTable.hW())}{StringTable.CXZ()}{matches.Count}", StringTable.GetCachedString12551(), StringTable.CGV(), 33);

                // Snapshot of this pass's device keys, used at the end to drop cached devices that
                // were not listed this time.
                var activeDeviceIds = new HashSet<string>(matches.Keys, StringComparer.OrdinalIgnoreCase);
                foreach (var pair in matches)
                {
                    // Checked per device so a loop of blocking probes can stop between devices
                    // when cancelled or paused.
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    var deviceId = pair.Key;
                    var streams = pair.Value;
                    if (streams.Count == 0)
                    {
                        continue;
                    }

                    // GetOrAdd keeps an existing entry, so IsVerified and PreferredDevicePath
                    // survive from earlier passes.
                    var device = _devices.GetOrAdd(deviceId, _ => new DeviceState(deviceId));
                    device.DisplayName = ResolveDisplayName(streams);

                    // Streams arrive sorted by ScoreStream, so the first one is the best-scored
                    // interface and supplies the registration's key and IDs.
                    var primaryStream = streams[0];
                    // Registration happens on every scan and before any probe, so a device is
                    // registered even when its battery read later fails.
                    context.RegisterDevice(new DeviceRegistration
                    {
                        PluginId = BatteryPlugin3.Manifest.Id,
                        Source = DeviceSource.Finalmouse,
                        PhysicalKey = DeviceScanner.ResolveDeviceKey(primaryStream, physicalKeys),
                        VendorId = unchecked((ushort)primaryStream.VendorID),
                        ProductId = unchecked((ushort)primaryStream.ProductID),
                        RoleKey = StringTable.PZ(),
                        MatchType = MatchKind.a
                    });

                    foreach (var stream in streams)
                    {
                        Logger.Info($"{StringTable.CXz()}{device.DisplayName}{StringTable.aWd()}{stream.VendorID.ToString(StringTable.hW())}{StringTable.aWE()}{stream.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{stream.DevicePath}", StringTable.GetCachedString12551(), StringTable.CGV(), 64);
                        Logger.Info($"{StringTable.CxA()}{stream.GetMaxInputReportLength()}{StringTable.BSN()}{stream.GetMaxOutputReportLength()}{StringTable.BSn()}{stream.GetMaxFeatureReportLength()}", StringTable.GetCachedString12551(), StringTable.CGV(), 65);
                    }

                    // A verified device is not probed again during discovery; reading its level is
                    // left to ReportValueAsync.
                    if (device.IsVerified)
                    {
                        if (!device.UiReported)
                        {
                            context.UpsertDevice(device.DisplayName, device.DeviceId, -1, StringTable.Qz(), DeviceSource.Finalmouse, false, false, false, false);
                            device.UiReported = true;
                        }
                        continue;
                    }

                    // On failure the entry stays in _devices unverified, so the next scan retries
                    // it while report passes skip it.
                    if (!TryReadBattery(streams, device, cancellationToken, out var reading))
                    {
                        Logger.Info(StringTable.Cxa() + device.DisplayName + StringTable.HK() + device.DeviceId, StringTable.GetCachedString12551(), StringTable.CGV(), 81);
                        continue;
                    }

                    // IsVerified and UiReported are set together after a successful read, so later
                    // report passes include this device.
                    UpdateDeviceCache(device, streams, reading);
                    device.IsVerified = true;
                    device.UiReported = true;
                    context.UpsertDevice(device.DisplayName, device.DeviceId, reading.Percent, reading.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.Finalmouse, false, false, false, reading.IsCharging);

                    Logger.Info($"{StringTable.CxB()}{device.DisplayName}{StringTable.afq()}{reading.Percent}{StringTable.Cxb()}{reading.VoltageMv}{StringTable.CxC()}{reading.IsCharging}", StringTable.GetCachedString12551(), StringTable.CGV(), 99);
                }

                // Runs only if the loop finished; cancellation or any exception above skips
                // pruning for this pass.
                RemoveMissingDevices(activeDeviceIds);
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(StringTable.Cxc() + ex.Message, ex, StringTable.GetCachedString12551(), StringTable.CGV(), 106);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Periodic refresh: re-reads every verified device that is currently listed and pushes the
    /// result. Unverified entries are left for the next scan, and errors are logged and swallowed
    /// as in StartScanAsync.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext context, int refreshCounter, CancellationToken cancellationToken)
    {
        _context = context;
        var physicalKeys = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        await Task.Run(() =>
        {
            try
            {
                var matches = CollectDevices(physicalKeys);

                // Iterates the cache, not the HID listing, so newly plugged devices are not read
                // here until a scan verifies them.
                foreach (var pair in _devices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    var device = pair.Value;
                    if (!device.IsVerified)
                    {
                        continue;
                    }

                    // Called for every verified device before checking whether it is still
                    // present. A device missing from this listing is still notified with the
                    // counter and is then removed at the end of the pass.
                    context.NotifyBatteryLevel(device.DeviceId, refreshCounter);
                    if (!matches.TryGetValue(pair.Key, out var streams) || streams.Count == 0)
                    {
                        continue;
                    }

                    device.DisplayName = ResolveDisplayName(streams);
                    // A failed read publishes a flagged update instead of leaving the last value
                    // standing, and the device stays verified.
                    if (!TryReadBattery(streams, device, cancellationToken, out var reading))
                    {
                        Logger.Info(StringTable.CxD() + device.DisplayName + StringTable.HK() + device.DeviceId, StringTable.GetCachedString12545(), StringTable.CGV(), 144);
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, device.DisplayName, device.DeviceId, DeviceSource.Finalmouse, StringTable.Qz());
                        continue;
                    }

                    UpdateDeviceCache(device, streams, reading);
                    context.UpsertDevice(device.DisplayName, device.DeviceId, reading.Percent, reading.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.Finalmouse, false, false, false, reading.IsCharging);
                }

                // Prunes against the current listing, which also drops unverified entries whose
                // device has gone.
                RemoveMissingDevices(matches.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(StringTable.Cxd() + ex.Message, ex, StringTable.GetCachedString12545(), StringTable.CGV(), 166);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 清理已经不再存在的设备条目。
    /// </summary>
    private void RemoveMissingDevices(IReadOnlySet<string> activeDeviceIds)
    {
        // Removing from a ConcurrentDictionary while enumerating it is allowed; its enumerator
        // does not throw on concurrent changes.
        foreach (var pair in _devices)
        {
            if (activeDeviceIds.Contains(pair.Key))
            {
                continue;
            }
            // TryRemove fails if the entry was already removed, and then RemoveDevice is not
            // called a second time.
            if (!_devices.TryRemove(pair.Key, out var removedDevice))
            {
                continue;
            }

            Logger.Info(StringTable.CGu() + removedDevice.DisplayName, StringTable.axi(), StringTable.CGV(), 182);
            // Null-conditional because the context is known only after an entry point has run.
            _context?.RemoveDevice(removedDevice.DeviceId);
        }
    }

    /// <summary>
    /// 收集所有 Finalmouse 相关的 HID 设备句柄，并按设备 ID 分组。
    /// </summary>
    private static Dictionary<string, List<HidDevice>> CollectDevices(IReadOnlyDictionary<string, Guid> physicalKeys)
    {
        // Keeps local HID interfaces with vendor ID 13853 that are on USB, groups them under a
        // prefixed physical-device key, and orders each group by descending ScoreStream, then
        // ProductID, then path. The tie-breakers make the order deterministic when scores are
        // equal.
        return DeviceList.Local
            .GetHidDevices()
            .Where(device => device.VendorID == 13853)
            .Where(device => DeviceScanner.IsUsbDevice(device))
            .GroupBy(device => DeviceScanner.CombineKey(StringTable.TL(), DeviceScanner.ResolveDeviceKey(device, physicalKeys)), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(device => ScoreStream(device))
                    .ThenBy(device => device.ProductID)
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 执行单个设备的一轮 HID battery 事务，成功时返回当前电量与充电状态。
    /// </summary>
    private static bool TryReadBattery(IReadOnlyList<HidDevice> streams, DeviceState device, CancellationToken cancellationToken, out BatteryReading reading)
    {
        reading = default;
        var preferredDevicePath = device.PreferredDevicePath;

        // Ranking adds PreferredPathBonus to ScoreStream. ScoreStream ranges from -24 to 508, so
        // the bonus of 1000 always puts the last successful path first. For example, a preferred
        // stream scoring 60 ranks at 1060, above a fresh stream at 436. The first success wins and
        // the remaining interfaces are not opened.
        foreach (var stream in streams.OrderByDescending(streamItem => ScoreStream(streamItem) + PreferredPathBonus(streamItem, preferredDevicePath))
            .ThenBy(streamItem => streamItem.ProductID)
            .ThenBy(streamItem => streamItem.DevicePath, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            // LastIsCharging is passed down as the fallback charging state for replies without a
            // charging frame.
            if (TryReadBattery(stream, device.LastIsCharging, cancellationToken, out reading))
            {
                // Remembering the winning path makes the next call try this interface first.
                device.PreferredDevicePath = stream.DevicePath ?? string.Empty;
                device.ProductId = unchecked((ushort)stream.ProductID);
                return true;
            }
        }

        // False when every interface failed or the list was empty; reading stays default.
        return false;
    }

    /// <summary>
    /// 在单个 HID 设备流上尝试通过 battery / state-feature 报文读取当前电量。
    /// </summary>
    private static bool TryReadBattery(HidDevice device, bool lastIsCharging, CancellationToken cancellationToken, out BatteryReading reading)
    {
        // One probe: opens the stream, writes the battery query and then the charging query, and
        // reads replies for up to 3000 ms until both a battery frame and a charging frame have
        // been parsed.
        reading = default;

        // Short random tag that ties together all log lines of this one probe.
        var probeId = Guid.NewGuid().ToString(StringTable.iD())[..8];
        var inputLength = device.GetMaxInputReportLength();
        var outputLength = device.GetMaxOutputReportLength();
        var featureLength = device.GetMaxFeatureReportLength();
        var devicePath = device.DevicePath ?? string.Empty;

        // Interfaces whose output report is shorter than 64 bytes are rejected before opening.
        if (outputLength < 64)
        {
            Logger.Info(
                $"{StringTable.CGv()}{probeId}{StringTable.bZN()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}{StringTable.Wt()}{devicePath}",
                StringTable.BLF(),
                StringTable.CGV(),
                243);
            return false;
        }

        // An input report under 6 bytes is also rejected without opening; these are the same
        // thresholds ScoreStream rewards.
        if (inputLength < 6)
        {
            Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.bZn()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}{StringTable.Wt()}{devicePath}", StringTable.BLF(), StringTable.CGV(), 249);
            return false;
        }

        try
        {
            // The using declaration closes the stream on every return path, including the early
            // return inside the read loop.
            using var stream = device.Open();
            // Each Read waits at most 250 ms before throwing TimeoutException, which the loop
            // catches, so the 3000 ms deadline is checked regularly. With no replies, a probe
            // makes roughly ten reads of about 250 ms each plus a 50 ms pause.
            stream.ReadTimeout = 250;

            var batteryRequest = FrameProtocol.GetBatteryQuery();
            var stateRequest = FrameProtocol.GetChargingQuery();

            Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.CGW()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{devicePath}", StringTable.BLF(), StringTable.CGV(), 259);
            Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.bqW()}{inputLength}{StringTable.BSN()}{outputLength}{StringTable.BSn()}{featureLength}", StringTable.BLF(), StringTable.CGV(), 260);
            Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.CGw()}{batteryRequest.Length}{StringTable.aFs()}{FormatHex(batteryRequest)}", StringTable.BLF(), StringTable.CGV(), 261);
            stream.Write(batteryRequest);

            Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.CGX()}{stateRequest.Length}{StringTable.aFs()}{FormatHex(stateRequest)}", StringTable.BLF(), StringTable.CGV(), 263);
            stream.Write(stateRequest);

            // The buffer is never smaller than 64 bytes, even when the reported input length is
            // between 6 and 63.
            var readBufferLength = Math.Max(inputLength, 64);
            var stopwatch = Stopwatch.StartNew();
            var readCount = 0;
            var hasBatteryFrame = false;
            var hasChargingFrame = false;
            var percent = -1;
            var voltageMv = 0;
            // Seeded with the previous state so a probe that sees no charging frame keeps the last
            // known value.
            var isCharging = lastIsCharging;

            while (stopwatch.ElapsedMilliseconds < 3000)
            {
                cancellationToken.ThrowIfCancellationRequested();
                readCount++;

                // A fresh buffer for each read, so bytes from an earlier reply cannot end up in
                // the parsed payload.
                var buffer = new byte[readBufferLength];
                try
                {
                    var bytesRead = stream.Read(buffer, 0, buffer.Length);
                    if (bytesRead <= 0)
                    {
                        Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.CcQ()}{readCount}{StringTable.Wt()}{devicePath}", StringTable.BLF(), StringTable.CGV(), 286);
                    }
                    else
                    {
                        // Only the bytes actually read are parsed, so the unused tail of the
                        // buffer is excluded.
                        var payload = buffer.Take(bytesRead).ToArray();
                        Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.afP()}{readCount}{StringTable.afp()}{bytesRead}{StringTable.aFs()}{FormatHex(payload)}", StringTable.BLF(), StringTable.CGV(), 291);

                        var hasUsefulFrame = false;
                        var summary = string.Empty;
                        var stateSummary = string.Empty;

                        // Both parsers run on every payload, so frames may arrive in either order;
                        // a later frame of the same kind overwrites the earlier values.
                        if (FrameProtocol.TryParseBattery(payload, out var batteryPacket, out var payloadLength, out summary))
                        {
                            hasBatteryFrame = true;
                            percent = batteryPacket.Percent;
                            voltageMv = batteryPacket.VoltageMv;
                            hasUsefulFrame = true;
                            Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.CGx()}{payloadLength}{StringTable.CGY()}{voltageMv}{StringTable.CGy()}{percent}{StringTable.bOf()}{devicePath}", StringTable.BLF(), StringTable.CGV(), 303);
                        }

                        if (FrameProtocol.TryParseCharging(payload, out var statePacket, out var stateFrameLength, out stateSummary))
                        {
                            hasChargingFrame = true;
                            isCharging = statePacket.IsCharging;
                            hasUsefulFrame = true;
                            Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.CGZ()}{stateFrameLength}{StringTable.bmR()}{statePacket.State.ToString(StringTable.aBN())}{StringTable.aGD()}{isCharging}{StringTable.Wt()}{devicePath}", StringTable.BLF(), StringTable.CGV(), 311);
                        }

                        // Returns as soon as both kinds have been seen, possibly across different
                        // reads, without waiting for the deadline.
                        if (hasBatteryFrame && hasChargingFrame)
                        {
                            reading = new BatteryReading(percent, isCharging, voltageMv, hasChargingFrame);
                            return true;
                        }

                        // The parser summaries are logged only when neither parser accepted the
                        // payload.
                        if (!hasUsefulFrame)
                        {
                            Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.Ccq()}{readCount}{StringTable.afq()}{summary}{StringTable.aGD()}{stateSummary}{StringTable.Wt()}{devicePath}", StringTable.BLF(), StringTable.CGV(), 322);
                        }
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.bmh()}{readCount}{StringTable.aGe()}{((Stream)stream).ReadTimeout}{StringTable.Wt()}{devicePath}", StringTable.BLF(), StringTable.CGV(), 328);
                }

                // Skips the pause once the deadline has passed so the loop exits promptly.
                if (stopwatch.ElapsedMilliseconds < 3000)
                {
                    Thread.Sleep(50);
                }
            }

            // 只有电量帧、没有充电状态帧时仍给出电池百分比，充电位退回上次已知状态。
            if (hasBatteryFrame)
            {
                if (!hasChargingFrame)
                {
                    Logger.Info($"{StringTable.CGv()}{probeId}{StringTable.bZR()}{lastIsCharging}{StringTable.Wt()}{devicePath}", StringTable.BLF(), StringTable.CGV(), 341);
                }

                // ChargingFrameSeen records whether isCharging came from the device or from the
                // fallback.
                reading = new BatteryReading(percent, isCharging, voltageMv, hasChargingFrame);
                return true;
            }

            // No battery frame by the deadline means failure, even if a charging frame arrived.
            Logger.Warn($"{StringTable.CGv()}{probeId}{StringTable.CGz()}{3000}{StringTable.Wt()}{devicePath}", StringTable.BLF(), StringTable.CGV(), 348);
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warn($"{StringTable.CGv()}{probeId}{StringTable.bnJ()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}{StringTable.Wt()}{devicePath}{StringTable.afs()}{ex.Message}", StringTable.BLF(), StringTable.CGV(), 353);
            // Errors from opening, writing or reading, other than read timeouts, end this probe
            // with false so the caller moves on to the next interface.
            return false;
        }
    }

    /// <summary>
    /// 把本轮 HID 读取到的电池状态写回设备缓存，后续失败时可退回上一轮已知值。
    /// </summary>
    private static void UpdateDeviceCache(DeviceState device, IReadOnlyList<HidDevice> streams, BatteryReading reading)
    {
        // The display name is recomputed, and LastIsCharging becomes the fallback for a later
        // probe that misses the charging frame.
        device.DisplayName = ResolveDisplayName(streams);
        device.LastIsCharging = reading.IsCharging;
        device.LastVoltageMv = reading.VoltageMv;
    }

    /// <summary>
    /// 给候选 HID 流打分，优先保留更像真实 battery receiver 的报告长度和命名特征。
    /// </summary>
    private static int ScoreStream(HidDevice device)
    {
        // Builds a rank from report sizes, product ID, product name and path. Example: output 64
        // (+220), input 64 (+200) and feature 32 (capped at +16) with nothing else matching give
        // 436. Output 64 with input 8 gives 280. The highest possible total is 508.
        var score = 0;
        var inputLength = device.GetMaxInputReportLength();
        var outputLength = device.GetMaxOutputReportLength();
        var featureLength = device.GetMaxFeatureReportLength();
        var devicePath = device.DevicePath ?? string.Empty;
        var productName = ReadProductName(device);

        if (outputLength >= 64)
        {
            score += 220;
        }

        if (inputLength >= 64)
        {
            score += 200;
        }
        else if (inputLength >= 6)
        {
            score += 60;
        }

        if (FrameProtocol.IsUltralightX(device.ProductID))
        {
            score += 40;
        }

        if (featureLength > 0)
        {
            // Feature length adds at most 16 points, so it mainly separates streams that are
            // otherwise close.
            score += Math.Min(featureLength, 16);
        }

        if (!string.IsNullOrWhiteSpace(productName)
            && (productName.IndexOf(StringTable.TL(), StringComparison.OrdinalIgnoreCase) >= 0
                || productName.IndexOf(StringTable.CgA(), StringComparison.OrdinalIgnoreCase) >= 0))
        {
            score += 24;
        }

        if (devicePath.IndexOf(StringTable.aJf(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score += 8;
        }

        // The only negative term: a path containing this substring loses 24 points.
        if (devicePath.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 24;
        }

        return score;
    }

    /// <summary>
    /// 对上一次成功的 HID 路由赋予额外稳定性加分。
    /// </summary>
    private static int PreferredPathBonus(HidDevice device, string? preferredDevicePath)
    {
        // A blank preferred path or a different path earns nothing; the comparison ignores case,
        // like the rest of the path handling.
        if (string.IsNullOrWhiteSpace(preferredDevicePath)
            || !string.Equals(device.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // 1000 exceeds the 532-point spread of ScoreStream (-24 to 508), so a matching path always
        // ranks first.
        return 1000;
    }

    /// <summary>
    /// 聚合同一物理设备下的多条 HID 路径名，优先把真正的 Finalmouse 收口路径对外展示。
    /// </summary>
    private static string ResolveDisplayName(IEnumerable<HidDevice> streams)
    {
        // First priority: a product ID that FrameProtocol.IsUltralightX accepts takes its name
        // from FrameProtocol.
        foreach (var stream in streams)
        {
            if (FrameProtocol.IsUltralightX(stream.ProductID))
            {
                return FrameProtocol.GetDeviceName(stream.ProductID);
            }
        }

        // Second priority: a product name containing either of the two substrings that ScoreStream
        // also rewards.
        foreach (var stream in streams)
        {
            var productName = ReadProductName(stream);
            if (!string.IsNullOrWhiteSpace(productName)
                && (productName.IndexOf(StringTable.TL(), StringComparison.OrdinalIgnoreCase) >= 0
                    || productName.IndexOf(StringTable.CgA(), StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return productName;
            }
        }

        // Third priority: any non-blank product name.
        foreach (var stream in streams)
        {
            var productName = ReadProductName(stream);
            if (!string.IsNullOrWhiteSpace(productName))
            {
                return productName;
            }
        }

        // Same default that a new DeviceState starts with.
        return StringTable.BGQ();
    }

    /// <summary>
    /// 读取 HID 产品名，失败时返回空字符串而不是抛出中断监控线程。
    /// </summary>
    private static string ReadProductName(HidDevice device)
    {
        try
        {
            // A product name equal to this table value, ignoring case, is treated like a missing
            // name and becomes empty.
            var productName = device.GetProductName();
            return string.Equals(productName, StringTable.Oy(), StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : productName ?? string.Empty;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            // Any exception except PauseBlockedException yields an empty name, which callers treat
            // as having no name.
            return string.Empty;
        }
    }

    /// <summary>
    /// 把请求或响应字节格式化成以空格分隔的十六进制大写文本，方便直接对照抓包。
    /// </summary>
    private static string FormatHex(IEnumerable<byte> bytes)
    {
        // BitConverter.ToString gives uppercase pairs separated by dashes; replacing the dashes
        // turns bytes 0x0A, 0xFF into "0A FF".
        return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
    }

    /// <summary>
    /// Finalmouse 设备的当前内存态。
    /// `IsVerified` 表示这台设备已经完成过一次真实 battery 报文校验，
    /// 后续发现轮次就不必再做一次 battery 请求。
    /// </summary>
    private sealed class DeviceState
    {
        /// <summary>
        /// Matches ResolveDisplayName's fallback, so a new entry has a name before the first
        /// resolve.
        /// </summary>
        private string _displayName = StringTable.BGQ();

        /// <summary>
        /// 初始化单台 Finalmouse 的运行时内存状态。
        /// </summary>
        public DeviceState(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; }

        public string DisplayName
        {
            get => _displayName;
            set => _displayName = value;
        }

        /// <summary>
        /// Set after a successful probe; TryReadBattery gives this path the ranking bonus on the
        /// next call.
        /// </summary>
        public string PreferredDevicePath { get; set; } = string.Empty;

        public ushort ProductId { get; set; }

        /// <summary>
        /// Fallback charging state for a probe that sees no charging frame; false until the first
        /// successful read.
        /// </summary>
        public bool LastIsCharging { get; set; }

        public int LastVoltageMv { get; set; }

        /// <summary>
        /// Set only after a successful read during a scan; report passes skip entries where it is
        /// false.
        /// </summary>
        public bool IsVerified { get; set; }

        /// <summary>
        /// Records whether the device has been upserted to the context at least once.
        /// </summary>
        public bool UiReported { get; set; }
    }

    /// <summary>
    /// 单次 HID 事务读出来的结果。
    /// </summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging, int VoltageMv, bool ChargingFrameSeen);
}
