/*
 * Reads battery level and charging state from HID devices with vendor ID 0x046A and publishes them
 * through an IBatteryProviderContext. Both public entry points first fetch an instance-GUID map
 * asynchronously, then run the blocking HID work on the thread pool. StartScanAsync discovers
 * devices, reduces each physical device to its best-scoring interface and tries a first read,
 * while ReportValueAsync re-reads only devices that are already verified and still present.
 * Per-device state is kept between rounds in a case-insensitive concurrent dictionary, including
 * the verified flag and the last protocol that answered. Devices missing from an enumeration are
 * dropped from both the dictionary and the context.
 */
using Core;
using Devices2;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UsbCapture;

namespace App.Aula.HidTransport;
using DeviceScanner = UsbCapture.DeviceScanner;

/// <summary>
/// 樱葩键盘电量获取 Provider。
/// 
/// 总体流程：
/// 1. 枚举 VID=0x046A 的 HID 设备，同一设备的多个接口只保留报告能力最好的一个
/// 2. 按候选 protocol 顺序，通过 Output Report 或 Feature Report 发送电量查询命令
/// 3. 解析响应中的电量和充电状态，并记录成功的 protocol 供下次优先使用
/// 4. 将结果更新到设备列表，拔出的设备从列表中移除
/// </summary>
public sealed class CherryBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Read timeout for the main battery response, applied to each freshly opened stream in
    /// TryReadBattery.
    /// </summary>
    private const int BatteryReadTimeoutMs = 1500;
    /// <summary>
    /// Shorter timeout used only while waiting for a prelude reply; SendPreludeIfDeclared restores
    /// the stream's previous timeout afterwards.
    /// </summary>
    private const int PreludeReadTimeoutMs = 250;
    /// <summary>
    /// Only HID devices with this vendor ID are enumerated, in both the scan and the poll pass.
    /// </summary>
    private const int CherryVendorId = 0x046A;
    /// <summary>
    /// Product IDs 227 (0x00E3) and 303 (0x012F) get a one-point bonus in GetReportScore and a
    /// dedicated display name in GetHidDeviceName.
    /// </summary>
    private const int Mk8ProductId = 227;
    private const int Mk870ProductId = 303;
    private const string CherryLogPrefix = "[Cherry] ";
    private const string CherryDeviceIdPrefix = "Cherry";
    /// <summary>
    /// Substring searched case-insensitively in a device path; an interface whose path contains it
    /// gains two points in GetReportScore.
    /// </summary>
    private const string KeyboardInterfaceMi02DevicePath = "mi_02";

    /// <summary>
    /// 按设备 ID 保存樱葩设备状态。
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> _cherryDevices =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced at the start of every public call; RemoveUnavailableCherryDevices reads it through
    /// a null-conditional, so removals are only reported to a context once one has been supplied.
    /// </summary>
    private IBatteryProviderContext? _context;

    public string Name => Lang.CherryBatteryProviderName;

    /// <summary>
    /// The token passed to Task.Run only stops the work from starting if cancellation has already
    /// been requested; once started, ScanDevices checks the token before each device.
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        _context = context;
        var instanceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() => ScanDevices(context, instanceGuids, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Gives the same round ID to every known device through NotifyBatteryLevel, whether or not
    /// that device is read in this round.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext context, int roundId, CancellationToken cancellationToken)
    {
        _context = context;
        var instanceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() => PollDevices(context, instanceGuids, roundId, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// 清理已经拔出的樱葩设备，避免旧设备继续留在列表中。
    /// </summary>
    private void RemoveUnavailableCherryDevices(IReadOnlySet<string> availableDeviceIds)
    {
        // Enumerating a ConcurrentDictionary while removing from it does not throw, so entries can
        // be removed inside the loop.
        foreach (var kvp in _cherryDevices)
        {
            // If TryRemove fails, another caller has already removed the entry, so it is skipped
            // and not reported a second time.
            if (availableDeviceIds.Contains(kvp.Key) ||
                !_cherryDevices.TryRemove(kvp.Key, out var removed))
            {
                continue;
            }

            Logger.Log($"{CherryLogPrefix}设备已移除：{removed.DisplayName}");
            _context?.RemoveDevice(removed.DeviceId);
        }
    }

    /// <summary>
    /// 枚举樱葩 HID 设备并加入列表，尚未通过校验的设备尝试读取一次电量。
    /// </summary>
    private void ScanDevices(
        IBatteryProviderContext context,
        Dictionary<string, Guid> instanceGuids,
        CancellationToken cancellationToken)
    {
        try
        {
            // Interfaces are grouped by ResolveDeviceKey, so several HID interfaces of one
            // physical device become one entry; SelectPreferredDevice picks which interface
            // represents the group.
            var devices = DeviceList.Local.GetHidDevices()
                .Where(device => device.VendorID == CherryVendorId)
                .Where(DeviceScanner.IsUsbDevice)
                .GroupBy(
                    device => DeviceScanner.ResolveDeviceKey(device, instanceGuids),
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => SelectPreferredDevice(group))
                .ToList();

            Logger.Log($"{CherryLogPrefix}枚举到 VID={CherryVendorId:X4} 的候选设备数量={devices.Count}");

            // Collects the ID of every device seen in this enumeration. Removal runs only after
            // the loop finishes, so an exception partway through leaves the dictionary without any
            // removals.
            var availableDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var device in devices)
            {
                // Cancellation is checked before each device. The resulting
                // OperationCanceledException is caught by the general handler below and logged,
                // like any other exception.
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                // The group key is rebuilt from the chosen interface; every member of a group
                // shares that key, so this is the same ID that PollDevices produces with
                // CombineKey.
                var deviceId = DeviceScanner.CombineKey(
                    CherryDeviceIdPrefix,
                    DeviceScanner.ResolveDeviceKey(device, instanceGuids));
                availableDeviceIds.Add(deviceId);

                // GetOrAdd keeps the existing state, including IsVerified and
                // LastSuccessfulProtocolKind, for a device seen in an earlier scan. Only the path
                // and name are refreshed here.
                var deviceState = _cherryDevices.GetOrAdd(deviceId, _ => new DeviceState(deviceId));
                deviceState.DevicePath = device.DevicePath ?? string.Empty;
                deviceState.DisplayName = GetHidDeviceName(device);
                deviceState.ProductId = (ushort)device.ProductID;

                Logger.Log($"{CherryLogPrefix}发现候选设备 {deviceState.DisplayName} (VID={device.VendorID:X4}, PID={device.ProductID:X4}, DevicePath={deviceState.DevicePath})");
                Logger.Log($"{CherryLogPrefix}HID 报告长度 Input={device.GetMaxInputReportLength()}, Output={device.GetMaxOutputReportLength()}, Feature={device.GetMaxFeatureReportLength()}");

                // A verified device is not read again during a scan; PollDevices refreshes its
                // level. The scan only makes sure the device has been shown once.
                if (deviceState.IsVerified)
                {
                    if (!deviceState.UiReported)
                    {
                        // Passes -1 instead of a percentage because no reading was taken in this
                        // branch.
                        context.UpsertDevice(
                            deviceState.DisplayName,
                            deviceState.DeviceId,
                            -1,
                            Lang.DeviceStatusNormal,
                            DeviceSource.Cherry,
                            false,
                            false,
                            false,
                            false,
                            false,
                            null);
                        deviceState.UiReported = true;
                    }

                    continue;
                }

                // An unverified device gets one read attempt in every scan until one succeeds.
                // Until then it is shown with -1 and stays unverified, so PollDevices skips it.
                if (!TryReadBattery(device, deviceState, out var reading))
                {
                    if (!deviceState.UiReported)
                    {
                        context.UpsertDevice(
                            deviceState.DisplayName,
                            deviceState.DeviceId,
                            -1,
                            Lang.DeviceStatusNormal,
                            DeviceSource.Cherry,
                            false,
                            false,
                            false,
                            false,
                            false,
                            null);
                        deviceState.UiReported = true;
                    }

                    continue;
                }

                // IsVerified is set only after a successful read, and only here. That success is
                // what admits the device to the polling path.
                deviceState.IsVerified = true;
                deviceState.UiReported = true;
                context.UpsertDevice(
                    deviceState.DisplayName,
                    deviceState.DeviceId,
                    reading.Percent,
                    reading.IsCharging ? Lang.DeviceStatusCharging : Lang.DeviceStatusNormal,
                    DeviceSource.Cherry,
                    false,
                    false,
                    false,
                    reading.IsCharging,
                    false,
                    null);
                Logger.Log($"{CherryLogPrefix}{deviceState.DisplayName} 电量读取成功, Percent={reading.Percent}, IsCharging={reading.IsCharging}, Protocol={deviceState.LastSuccessfulProtocolKind?.ToString() ?? Lang.ProviderUnknown}");
            }

            // Runs only when the loop finishes without an exception, and removes every stored
            // device whose ID did not appear in this enumeration.
            RemoveUnavailableCherryDevices(availableDeviceIds);
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.LogError($"{CherryLogPrefix}扫描樱葩设备时遇到异常: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 对已通过校验且仍然在线的樱葩设备重新读取电量。
    /// 读取结束后无论成功或失败都会关闭设备句柄。
    /// </summary>
    private void PollDevices(
        IBatteryProviderContext context,
        Dictionary<string, Guid> instanceGuids,
        int roundId,
        CancellationToken cancellationToken)
    {
        try
        {
            // Unlike the scan, the key here is the full combined ID, so it can be looked up
            // directly against the dictionary keys.
            var devices = DeviceList.Local.GetHidDevices()
                .Where(device => device.VendorID == CherryVendorId)
                .Where(DeviceScanner.IsUsbDevice)
                .GroupBy(
                    device => DeviceScanner.CombineKey(
                        CherryDeviceIdPrefix,
                        DeviceScanner.ResolveDeviceKey(device, instanceGuids)),
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => SelectPreferredDevice(group),
                    StringComparer.OrdinalIgnoreCase);

            // Iterates the stored states rather than the enumeration, so a device plugged in since
            // the last scan is neither added nor read until ScanDevices runs again.
            foreach (var kvp in _cherryDevices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                var deviceState = kvp.Value;
                // Sent for every stored state before the verified and presence checks, so a
                // skipped device still gets this round's ID.
                context.NotifyBatteryLevel(deviceState.DeviceId, roundId);

                // Skips devices that are unverified or missing from this enumeration. A missing
                // device is removed after the loop.
                if (!deviceState.IsVerified || !devices.TryGetValue(deviceState.DeviceId, out var device))
                {
                    continue;
                }

                // Refreshes the path because the OS can give the same device a different path
                // after it reconnects; DevicePath appears in the read logs.
                deviceState.DevicePath = device.DevicePath ?? string.Empty;

                // A failed read leaves IsVerified set, so the device is tried again next round;
                // the flagged update is sent instead of a level.
                if (!TryReadBattery(device, deviceState, out var reading))
                {
                    Logger.Log($"{CherryLogPrefix}{deviceState.DisplayName} 电量状态不可用，DeviceId={deviceState.DeviceId}");
                    BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                        context,
                        deviceState.DisplayName,
                        deviceState.DeviceId,
                        DeviceSource.Cherry,
                        Lang.DeviceStatusNormal);
                    continue;
                }

                context.UpsertDevice(
                    deviceState.DisplayName,
                    deviceState.DeviceId,
                    reading.Percent,
                    reading.IsCharging ? Lang.DeviceStatusCharging : Lang.DeviceStatusNormal,
                    DeviceSource.Cherry,
                    false,
                    false,
                    false,
                    reading.IsCharging,
                    false,
                    null);
            }

            // The keys of the enumeration act as the set of available IDs. Any stored device not
            // present in this poll is removed.
            RemoveUnavailableCherryDevices(devices.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.LogError($"{CherryLogPrefix}读取樱葩电量时遇到异常: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 同一设备的多个 HID 接口中，优先选择报告能力得分最高的接口。
    /// </summary>
    private static HidDevice SelectPreferredDevice(IGrouping<string, HidDevice> group) =>
        group.OrderByDescending(device => GetReportScore(device))
            .ThenBy(device => device.ProductID)
            .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
            .First();

    /// <summary>
    /// 使用 Raw Read/Write 命令并集校验电量设备。
    /// 每次刷新重新打开句柄并重新激活，成功后记录 protocol。
    /// </summary>
    private static bool TryReadBattery(
        HidDevice device,
        DeviceState deviceState,
        out BatteryReading reading)
    {
        // Each call opens and disposes its own stream, so no handle is held between rounds.
        reading = default;
        // The first eight characters of a new Guid string serve as a tag that groups all log lines
        // belonging to one read.
        var readTag = Guid.NewGuid().ToString(Lang.Capacity).Substring(0, 8);

        try
        {
            using var stream = device.Open();
            stream.ReadTimeout = BatteryReadTimeoutMs;

            // The order comes from BatteryCommands and depends on the product ID and on the
            // protocol kind that last succeeded for this device.
            var protocols = BatteryCommands.GetCommandOrder(device.ProductID, deviceState.LastSuccessfulProtocolKind);

            Logger.Log($"{CherryLogPrefix}[{readTag}] {deviceState.DisplayName} Raw Read/Write 候选打开设备成功 PID={device.ProductID:X4}, DevicePath={deviceState.DevicePath}");
            Logger.Log($"{CherryLogPrefix}[{readTag}] HID 报告长度 Input={device.GetMaxInputReportLength()}, Output={device.GetMaxOutputReportLength()}, Feature={device.GetMaxFeatureReportLength()}");
            Logger.Log($"{CherryLogPrefix}[{readTag}] 协议选择 LastSuccessfulProtocolKind={deviceState.LastSuccessfulProtocolKind?.ToString() ?? Lang.ProviderUnknown}, Candidates={FormatProtocols(protocols)}");

            for (var i = 0; i < protocols.Count; i++)
            {
                var protocol = protocols[i];
                var isLastSuccessfulProtocol = deviceState.LastSuccessfulProtocolKind == protocol.Kind;
                // The 200 ms pause runs only between attempts, never before the first. With three
                // candidates and no success, at least 400 ms is spent in pauses on top of the read
                // timeouts.
                if (i > 0)
                {
                    var previousProtocol = protocols[i - 1];
                    Logger.Log($"{CherryLogPrefix}[{readTag}] 协议失败后重试，等待 {200}ms 再切换下一个 protocol，Previous={previousProtocol.Name}，Next={protocol.Name}");
                    Thread.Sleep(200);
                }

                Logger.Log($"{CherryLogPrefix}[{readTag}] 尝试 {protocol.Name}，LastSuccess={isLastSuccessfulProtocol}，AttemptIndex={i + 1}/{protocols.Count}");

                if (!TrySendAndReadBatteryByProtocol(
                        device,
                        stream,
                        readTag,
                        deviceState,
                        protocol,
                        out var protocolReading))
                {
                    continue;
                }

                // Stored on the shared DeviceState, so the next TryReadBattery for this device
                // passes it to GetCommandOrder.
                var protocolChanged = deviceState.LastSuccessfulProtocolKind != protocol.Kind;
                deviceState.LastSuccessfulProtocolKind = protocol.Kind;
                Logger.Log($"{CherryLogPrefix}[{readTag}] 记录成功 protocol={protocol.Name}，保存供下次优先使用，ProtocolChanged={protocolChanged}");
                reading = protocolReading;
                return true;
            }

            Logger.LogWarning($"{CherryLogPrefix}[{readTag}] 候选 Raw Read/Write protocol 都无合法电量，DevicePath={deviceState.DevicePath}, Protocols={FormatProtocols(protocols)}");
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.LogWarning($"{CherryLogPrefix}[{readTag}] Raw Read/Write 候选读取失败 PID={device.ProductID:X4}, DevicePath={deviceState.DevicePath}, Message={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 对单个 protocol 运行 Prelude + 主通道命令。
    /// </summary>
    private static bool TrySendAndReadBatteryByProtocol(
        HidDevice device,
        HidStream stream,
        string readTag,
        DeviceState deviceState,
        BatteryCommands.ProbeCommand protocol,
        out BatteryReading reading)
    {
        reading = default;

        // First channel: an output report followed by an input read. It needs an output report of
        // at least 64 bytes and some input report. BuildQuery sizes the buffer to the output
        // report length.
        if (device.GetMaxOutputReportLength() >= 64 && device.GetMaxInputReportLength() > 0)
        {
            var outputCommandBuffer = BatteryCommands.BuildQuery(protocol, device.GetMaxOutputReportLength());
            if (TrySendAndReadBatteryBySetReport(device, stream, readTag, deviceState, protocol,
                    Lang.CherryRawReadWriteOutputShort, outputCommandBuffer,
                    s => s.Write(outputCommandBuffer), out reading))
            {
                return true;
            }
        }

        // The feature channels need a feature report of at least 64 bytes. One buffer sized to the
        // feature report length serves both feature attempts.
        if (device.GetMaxFeatureReportLength() >= 64)
        {
            var featureCommandBuffer = BatteryCommands.BuildQuery(protocol, device.GetMaxFeatureReportLength());

            // SetFeature with an input read is tried only when the device has input reports.
            // Otherwise the code goes straight to the GetFeature round trip.
            if (device.GetMaxInputReportLength() > 0)
            {
                if (TrySendAndReadBatteryBySetReport(device, stream, readTag, deviceState, protocol,
                        Lang.CherryRawReadWriteSetFeature, featureCommandBuffer,
                        s => s.SetFeature(featureCommandBuffer), out reading))
                {
                    return true;
                }
            }

            // Last resort, which needs no input reports at all: the reply is fetched as a feature
            // report.
            if (TrySendAndReadBatteryByGetReport(
                    device,
                    stream,
                    readTag,
                    deviceState,
                    protocol,
                    featureCommandBuffer,
                    out reading))
            {
                return true;
            }
        }

        Logger.Log($"{CherryLogPrefix}[{readTag}] protocol 没有可用输出通道或读取通道失败，Protocol={protocol.Name}, DevicePath={deviceState.DevicePath}");
        return false;
    }

    /// <summary>
    /// 发送主命令后，从 Input Report 读取电量响应。
    /// </summary>
    private static bool TrySendAndReadBatteryBySetReport(
        HidDevice device,
        HidStream stream,
        string readTag,
        DeviceState deviceState,
        BatteryCommands.ProbeCommand protocol,
        string method,
        byte[] commandBuffer,
        Action<HidStream> sendCommand,
        out BatteryReading reading)
    {
        reading = default;

        try
        {
            // Each channel sends the prelude itself, so one protocol that falls through all three
            // channels can send the prelude up to three times.
            SendPreludeIfDeclared(device, stream, readTag, deviceState, protocol, method);

            Logger.Log($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} 发送主命令，Length={commandBuffer.Length}, Bytes={FormatBytes(commandBuffer)}");
            sendCommand(stream);

            // The buffer is at least 64 bytes even when the descriptor reports a shorter input
            // length.
            var maxInputReportLength = Math.Max(device.GetMaxInputReportLength(), 64);
            var responseBuffer = new byte[maxInputReportLength];
            // Blocks for up to the stream's ReadTimeout. An exception from the read, such as a
            // timeout, is caught below and the channel counts as failed.
            var responseLength = stream.Read(responseBuffer, 0, responseBuffer.Length);

            if (responseLength <= 0)
            {
                Logger.LogWarning($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} 主命令响应为空 ResponseLength={responseLength}, DevicePath={deviceState.DevicePath}");
                return false;
            }

            // Only the bytes actually read are handed to the parser.
            var fullResponse = responseBuffer.Take(responseLength).ToArray();
            Logger.Log($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} Input Report 完整响应，Length={responseLength}, Bytes={FormatBytes(fullResponse)}");

            if (!TryParseBatteryResponse(fullResponse, protocol, out var parsedReading, out var responseOffset, out var failureReason))
            {
                Logger.LogWarning($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} 主命令响应未通过 ResponseHeader/Ack 验证，Reason={failureReason}");
                return false;
            }

            reading = parsedReading;
            Logger.Log($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} 电量解析结果 ResponseOffset={responseOffset}, Percent={parsedReading.Percent}, IsCharging={parsedReading.IsCharging}, DevicePath={deviceState.DevicePath}");
            return true;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.LogWarning($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} 主命令失败，Message={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 通过 Feature Report 直接读取电量响应。
    /// </summary>
    private static bool TrySendAndReadBatteryByGetReport(
        HidDevice device,
        HidStream stream,
        string readTag,
        DeviceState deviceState,
        BatteryCommands.ProbeCommand protocol,
        byte[] commandBuffer,
        out BatteryReading reading)
    {
        reading = default;

        try
        {
            // The method label passed to the prelude is the GetFeature one, although the command
            // itself still goes out through SetFeature below.
            SendPreludeIfDeclared(device, stream, readTag, deviceState, protocol, Lang.CherryRawReadWriteGetFeature);

            Logger.Log($"{CherryLogPrefix}[{readTag}] {protocol.Name} GetFeature 发送主命令，Length={commandBuffer.Length}, Bytes={FormatBytes(commandBuffer)}");
            stream.SetFeature(commandBuffer);

            // At least 64 bytes. The whole buffer is parsed, not a trimmed length, because
            // GetFeature fills a buffer of fixed size.
            var maxFeatureReportLength = Math.Max(device.GetMaxFeatureReportLength(), 64);
            var responseBuffer = new byte[maxFeatureReportLength];
            // GetFeature takes the report ID from the buffer's first byte, so the command's
            // leading bytes are copied in to request the same report.
            Array.Copy(commandBuffer, responseBuffer, Math.Min(commandBuffer.Length, responseBuffer.Length));
            stream.GetFeature(responseBuffer);

            Logger.Log($"{CherryLogPrefix}[{readTag}] {protocol.Name} GetFeature 完整响应，Length={responseBuffer.Length}, Bytes={FormatBytes(responseBuffer)}");
            if (!TryParseBatteryResponse(responseBuffer, protocol, out var parsedReading, out var responseOffset, out var failureReason))
            {
                Logger.LogWarning($"{CherryLogPrefix}[{readTag}] {protocol.Name} GetFeature 响应未通过 ResponseHeader/Ack 验证，Reason={failureReason}");
                return false;
            }

            reading = parsedReading;
            Logger.Log($"{CherryLogPrefix}[{readTag}] {protocol.Name} GetFeature 电量解析结果 ResponseOffset={responseOffset}, Percent={parsedReading.Percent}, IsCharging={parsedReading.IsCharging}, DevicePath={deviceState.DevicePath}");
            return true;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.LogWarning($"{CherryLogPrefix}[{readTag}] {protocol.Name} GetFeature 失败，Message={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// protocol 声明了 Prelude 时，先通过 Output Report 发送激活命令，再从 Input Report 校验应答。
    /// Prelude 失败只记录日志，不阻止后续主命令。
    /// </summary>
    private static void SendPreludeIfDeclared(
        HidDevice device,
        HidStream stream,
        string readTag,
        DeviceState deviceState,
        BatteryCommands.ProbeCommand protocol,
        string method)
    {
        // Protocols without a PreludeCommand skip activation completely.
        if (protocol.PreludeCommand is not { } preludeCommand)
        {
            return;
        }

        var maxOutputReportLength = device.GetMaxOutputReportLength();
        // The prelude is always sent as an output report, even on the feature channels, so a
        // device with output reports shorter than 64 bytes cannot be activated.
        if (maxOutputReportLength < 64)
        {
            Logger.Log($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} 无法激活（OutputReportLength={maxOutputReportLength}），后续主命令可能失败, DevicePath={deviceState.DevicePath}");
            return;
        }

        var preludeBuffer = BatteryCommands.BuildPreludeQuery(
            preludeCommand,
            maxOutputReportLength);

        // Saved before the try so the finally block can restore the 1500 ms main timeout after the
        // 250 ms prelude wait.
        var originalReadTimeout = stream.ReadTimeout;
        try
        {
            Logger.Log($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} 发送 Prelude Command，Length={preludeBuffer.Length}, Bytes={FormatBytes(preludeBuffer)}");
            stream.Write(preludeBuffer);

            var maxInputReportLength = device.GetMaxInputReportLength();
            // Without input reports the prelude is still written, but no reply is read. The
            // finally block still runs.
            if (maxInputReportLength <= 0)
            {
                Logger.Log($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} 设备不支持 Input Report，跳过 Prelude 响应读取, DevicePath={deviceState.DevicePath}");
                return;
            }

            // The shorter timeout keeps a silent prelude from using up the main read's time
            // budget.
            stream.ReadTimeout = PreludeReadTimeoutMs;
            var responseBufferLength = Math.Max(maxInputReportLength, 64);
            var responseBuffer = new byte[responseBufferLength];
            var responseLength = stream.Read(responseBuffer, 0, responseBuffer.Length);

            if (responseLength <= 0)
            {
                Logger.LogWarning($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} Prelude 响应为空 ResponseLength={responseLength}, DevicePath={deviceState.DevicePath}");
                return;
            }

            var fullResponse = responseBuffer.Take(responseLength).ToArray();
            Logger.Log($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} Prelude 响应，Length={responseLength}, Bytes={FormatBytes(fullResponse)}");

            // The prelude reply is checked only for logging. A failed check returns without
            // throwing, and the main command is still sent.
            if (!TryFindCommandResponse(fullResponse, preludeCommand, out var responseOffset, out var failureReason))
            {
                Logger.LogWarning($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} Prelude 响应未通过 ResponseHeader/Ack 验证，Reason={failureReason}");
                return;
            }

            Logger.Log($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} Prelude 响应验证成功，ResponseOffset={responseOffset}, AckValue=0x{preludeCommand.AckValue:X2}, DevicePath={deviceState.DevicePath}");
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.LogWarning($"{CherryLogPrefix}[{readTag}] {protocol.Name} {method} Prelude 发送失败, Message={ex.Message}");
        }
        finally
        {
            // Restoring the timeout has its own try so that a failure here is logged and does not
            // replace the outcome of the prelude.
            try
            {
                stream.ReadTimeout = originalReadTimeout;
            }
            catch (Exception timeoutEx) when (timeoutEx is not PauseBlockedException)
            {
                Logger.LogWarning($"{CherryLogPrefix}[{readTag}] {protocol.Name} Prelude 超时恢复失败, Message={timeoutEx.Message}");
            }
        }
    }

    private static bool TryParseBatteryResponse(
        byte[] response,
        BatteryCommands.ProbeCommand protocol,
        out BatteryReading reading,
        out int responseOffset,
        out string failureReason)
    {
        reading = default;
        // Converts BatteryCommands' parsed result into this class's private BatteryReading. The
        // offset and failure reason are passed through for logging.
        if (!BatteryCommands.TryParseResponse(response, protocol, out var parsedReading, out responseOffset, out failureReason))
        {
            return false;
        }

        reading = new BatteryReading(parsedReading.Percent, parsedReading.IsCharging);
        return true;
    }

    /// <summary>
    /// 在偏移 0 或 1 处查找与命令 ResponseHeader 匹配且 Ack 正确的响应。
    /// </summary>
    private static bool TryFindCommandResponse(
        byte[] response,
        BatteryCommands.AcknowledgeCommand command,
        out int responseOffset,
        out string failureReason)
    {
        responseOffset = -1;
        failureReason = string.Empty;
        string? ackMismatchReason = null;

        // Offset 1 allows for a leading report-ID byte. For example, with a reply of 00 followed
        // by the header, offset 0 fails the header check and offset 1 matches.
        foreach (var offset in new[] { 0, 1 })
        {
            // The response must reach the ack byte at this offset. Otherwise the offset is skipped
            // and does not count as a header mismatch.
            if (response.Length <= offset + command.AckIndex)
            {
                continue;
            }

            var headerMatches = true;
            // Null entries in ResponseHeader are wildcards; only entries that have a value must
            // equal the response byte.
            for (var i = 0; i < command.ResponseHeader.Length; i++)
            {
                var expected = command.ResponseHeader[i];
                if (expected.HasValue && response[offset + i] != expected.Value)
                {
                    headerMatches = false;
                    break;
                }
            }

            if (!headerMatches)
            {
                continue;
            }

            // The ack byte is read relative to the same offset as the header.
            var ackValue = response[offset + command.AckIndex];
            if (ackValue != command.AckValue)
            {
                ackMismatchReason = $"Ack 不匹配 Expected=0x{command.AckValue:X2}, Actual=0x{ackValue:X2}, ResponseOffset={offset}";
                continue;
            }

            responseOffset = offset;
            return true;
        }

        // An ack mismatch at an offset whose header matched is reported in preference to a header
        // mismatch. If both offsets mismatch the ack, the reason from offset 1 is kept.
        if (!string.IsNullOrEmpty(ackMismatchReason))
        {
            failureReason = ackMismatchReason;
            return false;
        }

        // The preview covers the header plus two bytes, or up to the ack byte if that is longer,
        // capped at the response length. With a 3-byte header and AckIndex 5 it is max(5, 6) = 6
        // bytes.
        var previewLength = Math.Min(response.Length, Math.Max(command.ResponseHeader.Length + 2, command.AckIndex + 1));
        var preview = FormatBytes(response.Take(previewLength).ToArray());
        failureReason = "ResponseHeader 不匹配 Expected=" + FormatBytes(command.ResponseHeader) + ", Actual=" + preview;
        return false;
    }

    private static int GetReportScore(HidDevice device)
    {
        // Weights used to rank interfaces: input 8, output 6, feature 3, path match 2, known PID
        // 1. For example, an interface with 64-byte input and output whose path contains the
        // substring scores 8 + 6 + 2 = 16, or 17 with product ID 227.
        var score = 0;

        if (device.GetMaxInputReportLength() >= 64)
        {
            score += 8;
        }

        if (device.GetMaxOutputReportLength() >= 64)
        {
            score += 6;
        }

        if (device.GetMaxFeatureReportLength() >= 64)
        {
            score += 3;
        }

        // A null path counts as empty, so it never earns the path bonus.
        var path = device.DevicePath ?? string.Empty;
        if (path.IndexOf(KeyboardInterfaceMi02DevicePath, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score += 2;
        }

        // This bonus is the same for every interface of one device, so it can only matter across
        // groups, and SelectPreferredDevice ranks within a group.
        if (device.ProductID is Mk8ProductId or Mk870ProductId)
        {
            score += 1;
        }

        return score;
    }

    private static string GetHidDeviceName(HidDevice device)
    {
        // The product name from the device is used unless it is blank or equal to the localized
        // unknown text.
        var productName = device.GetProductName();
        if (!string.IsNullOrWhiteSpace(productName) &&
            !string.Equals(productName, Lang.ProviderUnknown, StringComparison.OrdinalIgnoreCase))
        {
            return productName;
        }

        // Fallback name. An unrecognised PID appears as four hex digits, so product ID 256 appears
        // as 0100.
        return device.ProductID switch
        {
            Mk8ProductId => Lang.CherryBatteryDeviceMk8,
            Mk870ProductId => Lang.CherryBatteryDeviceMk870,
            _ => $"Cherry HID 设备 (PID={device.ProductID:X4})"
        };
    }

    /// <summary>
    /// 候选 protocol 名称，用于日志展示。
    /// </summary>
    private static string FormatProtocols(IReadOnlyList<BatteryCommands.ProbeCommand> protocols) =>
        string.Join(Lang.CherryBatteryProtocolSeparator, protocols.Select(p => p.Name));

    /// <summary>
    /// BitConverter separates bytes with hyphens; these are replaced with spaces, so {0x01, 0xAB}
    /// becomes "01 AB".
    /// </summary>
    private static string FormatBytes(IEnumerable<byte> bytes) =>
        BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');

    /// <summary>
    /// Formats ResponseHeader patterns. A wildcard (null) entry is shown as the localized unknown
    /// text instead of a hex value.
    /// </summary>
    private static string FormatBytes(IEnumerable<byte?> bytes) =>
        string.Join(Lang.CherryBatteryByteSeparator, bytes.Select(b => b.HasValue ? b.Value.ToString(Lang.CapacityFormat) : Lang.ProviderUnknown));

    /// <summary>
    /// Private copy of a parsed result, produced only by TryParseBatteryResponse.
    /// </summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging);

    /// <summary>
    /// Mutable per-device record. It is shared between scan and poll rounds through the dictionary
    /// and lives until the device goes missing from an enumeration.
    /// </summary>
    private sealed class DeviceState
    {
        public DeviceState(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; }

        public string DevicePath { get; set; } = string.Empty;

        public string DisplayName { get; set; } = Lang.CherryBatteryDeviceName;

        public ushort ProductId { get; set; }

        /// <summary>
        /// Set by ScanDevices after its first successful read, and never cleared while the entry
        /// exists; PollDevices reads only devices with this flag set.
        /// </summary>
        public bool IsVerified { get; set; }

        /// <summary>
        /// Stops ScanDevices from sending the -1 placeholder again on later scans once the device
        /// has been shown.
        /// </summary>
        public bool UiReported { get; set; }

        /// <summary>
        /// Null until a read succeeds. After that it names the protocol kind passed to
        /// GetCommandOrder on the next read.
        /// </summary>
        public BatteryProtocolType? LastSuccessfulProtocolKind { get; set; }
    }
}
