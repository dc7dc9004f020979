/*
 * Reads battery percent and charging state from USB HID interfaces with vendor ID 0x1FC9 by
 * writing a query report and polling for a response that DeviceProtocol4 can parse. StartScanAsync
 * and ReportValueAsync both enumerate matching interfaces and group them by a resolved device key.
 * The scan pass registers new groups in the shared devicesdic and reports every group, while the
 * report pass re-reads only devices already registered. A probe runs TryResolveProbeCandidate,
 * then TryProbeDevice, then TryQueryPlan: interfaces are tried in score order and layouts in the
 * order DeviceProtocol4 returns. The winning interface path and layout kind are stored in
 * DeviceState so the next pass tries them first. After each pass, registered devices that were not
 * seen are removed both here and from the context saved in DevicesMonitor.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Protocol;
using UsbCapture;
using EasyBluetooth.Properties;

namespace BatteryProviders2;

/// <summary>
/// 鼠标电量采集 Provider：通过 HID 查询报文读取电量与充电状态
/// </summary>
public sealed class DeviceBatteryProvider : IBatteryProvider {
    #region 常量配置参数

    /// <summary>
    /// Both passes enumerate only HID interfaces with this vendor ID.
    /// </summary>
    private const int VendorId = 0x1FC9;

    /// <summary>
    /// Output report length needed to send the query. Interfaces with smaller output reports are
    /// skipped in TryProbeDevice and do not get the 220-point scoring bonus.
    /// </summary>
    private const int QueryCommandReportLength = 64;

    /// <summary>
    /// Lower bound for the read buffer in TryQueryPlan, and the input length that earns the full
    /// 200 scoring points. For example, an interface that reports 33-byte input reports still reads
    /// into a 64-byte buffer.
    /// </summary>
    private const int ProtocolReportLength = 64;

    /// <summary>
    /// Smallest input report that can carry a response. Below this an interface is skipped; from
    /// this length up to 63 it scores 60 instead of 200.
    /// </summary>
    private const int MinimumResponseReportLength = 11;

    /// <summary>
    /// Maximum time a single stream Read blocks. The resulting TimeoutException is logged as one
    /// empty attempt, and the loop keeps reading until the response window closes.
    /// </summary>
    private const int ReadTimeoutMilliseconds = 250;

    /// <summary>
    /// Total time TryQueryPlan keeps reading after one write before giving up on that layout. A
    /// device that never answers therefore holds the worker thread about this long for every layout
    /// of every candidate interface.
    /// </summary>
    private const int ResponseWindowMilliseconds = 3000;

    /// <summary>
    /// Pause between reads inside the window. With 250 ms timeouts plus 50 ms pauses, a silent
    /// device gets roughly ten reads per layout.
    /// </summary>
    private const int QueryAttemptIntervalMilliseconds = 50;

    /// <summary>
    /// Registered devices keyed by the combined device key. The comparison is case-insensitive,
    /// matching the key sets used for grouping and pruning. Only StartScanAsync adds entries,
    /// ReportValueAsync only iterates them, and PruneMissingDevices removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> devicesdic = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Context from the most recent entry-point call. PruneMissingDevices has no context parameter
    /// and uses this one to remove devices.
    /// </summary>
    private IBatteryProviderContext? DevicesMonitor;

    /// <summary>
    /// Per-device record that lives across passes and carries the hints that make later probes
    /// start with what worked before.
    /// </summary>
    private sealed class DeviceState(
        string deviceId
    ) {
        public string DeviceId {
            get;
        } = deviceId;

        /// <summary>
        /// Starts as the generic name and is recomputed from the interface group on every pass.
        /// </summary>
        public string DisplayName { get; set; } = WirelessDeviceDetector.Generic;

        /// <summary>
        /// Path of the interface most recently probed. It is set before the size checks, so
        /// TryQueryPlan's log lines name it even when the probe fails.
        /// </summary>
        public string DevicePath { get; set; } = string.Empty;

        /// <summary>
        /// Path of the last interface that returned a valid reading. It adds 1000 points when
        /// candidates are ordered, so that interface is tried first next time.
        /// </summary>
        public string PreferredDevicePath { get; set; } = string.Empty;

        /// <summary>
        /// Product ID of the interface that last succeeded, cast to 16 bits.
        /// </summary>
        public ushort ProductId { get; set; }

        public bool LastIsCharging { get; set; }

        /// <summary>
        /// Becomes true after the first valid reading. From then on, a failed probe publishes a
        /// flagged update instead of the -1 placeholder entry.
        /// </summary>
        public bool IsVerified { get; set; }

        /// <summary>
        /// Stops the -1 placeholder from being upserted more than once for a device that has never
        /// answered.
        /// </summary>
        public bool UiReported { get; set; }

        /// <summary>
        /// Null until a query succeeds. Afterwards it is passed to DeviceProtocol4.GetLayoutOrder
        /// as the preferred kind and logged as Preferred.
        /// </summary>
        public ToggleKind? LastSuccessfulProfileKind { get; set; }
    }

    /// <summary>
    /// One parsed sample. ChargingState is the raw state byte and is only used in logs.
    /// </summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging, byte ChargingState);

    public string Name => Strings.Providers_Flesports;

    #endregion

    /// <summary>
    /// 核心采集循环：枚举 -> 握手探测 -> 设备状态更新
    /// </summary>
    /// <returns></returns>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken) {
        // Saved so that PruneMissingDevices can reach the context at the end of the pass.
        DevicesMonitor = context;

        #region 枚举目标设备

        // Container IDs are collected asynchronously first. The worker then uses them to resolve
        // each interface's grouping key.
        Dictionary<string, Guid> detectedContainerIdMap = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        // HID enumeration, Thread.Sleep and the synchronous stream reads all run on a thread-pool
        // thread, so they do not block the caller.
        await Task.Run(() => {
            try {
                List<HidDevice> detectedDevices = DeviceList.Local.GetHidDevices()
                    .Where(device => device.VendorID == VendorId)
                    .Where(device => DeviceScanner.IsUsbDevice(device))
                    .ToList();

                Dictionary<string, List<HidDevice>> detectedGroups = GroupCandidatesByResolvedDeviceId(
                    detectedDevices,
                    detectedContainerIdMap);

                Logger.LogInformation(
                    Strings.Core_TrayFlesportsFormat.Format(VendorId, detectedDevices.Count, detectedGroups.Count)
                );

                // Keys seen in this pass. Any other entry in devicesdic is pruned once the loop
                // finishes.
                HashSet<string> detectedDeviceIds = new(detectedGroups.Keys, StringComparer.OrdinalIgnoreCase);

                foreach (KeyValuePair<string, List<HidDevice>> pair in detectedGroups) {
                    // Checked once per group. PauseBlockedException is excluded from both catch
                    // filters below, so it leaves Task.Run and reaches the caller.
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    string resolvedDeviceId = pair.Key;
                    List<HidDevice> resolvedGroup = pair.Value;
                    if (resolvedGroup.Count == 0) {
                        continue;
                    }

                    // New devices are registered only here, the first time their key appears.
                    DeviceState deviceState =
                        devicesdic.GetOrAdd(resolvedDeviceId, static deviceId => new DeviceState(deviceId));
                    deviceState.DisplayName = ResolveDisplayName(resolvedGroup);

                    // Logs each interface's IDs, path and report lengths, for diagnosis when no
                    // interface answers.
                    foreach (HidDevice deviceCandidate in resolvedGroup) {
                        Logger.LogInformation(
                            Strings.Core_DeviceResolvedFormat.Format(
                                deviceState.DisplayName,
                                deviceCandidate.VendorID,
                                deviceCandidate.ProductID,
                                deviceCandidate.DevicePath
                            )
                        );
                        Logger.LogInformation(
                            Strings.Core_DeviceReportLengthsFormat.Format(
                                deviceCandidate.GetMaxInputReportLength(),
                                deviceCandidate.GetMaxOutputReportLength(),
                                deviceCandidate.GetMaxFeatureReportLength()
                            )
                        );
                    }

                    // On failure there are two cases. A verified device is published as flagged
                    // with USB status. A never-verified device is upserted once with -1 percent,
                    // guarded by UiReported. Either way the loop moves on to the next group.
                    if (!TryResolveProbeCandidate(resolvedGroup, deviceState, cancellationToken, out BatteryReading probeResult)) {
                        if (deviceState.IsVerified) {
                            Logger.LogInformation(
                                Strings.Core_DeviceDropOffFormat + $" Name={deviceState.DisplayName} DeviceId={deviceState.DeviceId}"
                            );
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                                context,
                                deviceState.DisplayName,
                                deviceState.DeviceId,
                                DeviceSource.Flesports,
                                WirelessDeviceDetector.StatusUsb
                            );
                            deviceState.UiReported = true;
                        } else if (!deviceState.UiReported) {
                            // A percent of -1 lists the device before any valid reading exists.
                            // All flags are false.
                            context.UpsertDevice(
                                deviceState.DisplayName,
                                deviceState.DeviceId,
                                -1,
                                WirelessDeviceDetector.StatusUsb,
                                DeviceSource.Flesports,
                                false,
                                false,
                                false,
                                false,
                                false,
                                null
                            );
                            deviceState.UiReported = true;
                        }

                        continue;
                    }

                    // Success path: store the reading, mark the device verified, then upsert the
                    // real percent.
                    ApplyProbeSuccess(deviceState, resolvedGroup, probeResult);
                    deviceState.IsVerified = true;
                    deviceState.UiReported = true;
                    // Status is Charging when the reading says so, otherwise USB. The same
                    // charging flag is also passed as the ninth argument.
                    context.UpsertDevice(
                        deviceState.DisplayName,
                        deviceState.DeviceId,
                        probeResult.Percent,
                        probeResult.IsCharging ? WirelessDeviceDetector.StatusCharging : WirelessDeviceDetector.StatusUsb,
                        DeviceSource.Flesports,
                        false,
                        false,
                        false,
                        probeResult.IsCharging,
                        false,
                        null
                    );
                    Logger.LogInformation(
                        Strings.Core_DeviceBatteryResultFormat.Format(
                            deviceState.DisplayName,
                            deviceState.ProductId,
                            probeResult.Percent,
                            probeResult.IsCharging,
                            probeResult.ChargingState
                        )
                    );
                }

                // Runs only if the loop completed. A cancellation or any other exception skips
                // pruning for this pass.
                PruneMissingDevices(detectedDeviceIds);
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException) {
                // ignore
            }
            catch (Exception ex) when (ex is not PauseBlockedException) {
                // Any other failure is logged and ends this pass without pruning; the next call
                // starts over.
                Logger.LogError(Strings.Core_TrayFlesportsOuterFormat + ex.Message, ex);
            }
        }, cancellationToken).ConfigureAwait(false);

        #endregion
    }

    /// <summary>
    /// 周期读取已登记设备的电量
    /// </summary>
    /// <returns></returns>
    public async Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken) {
        // Same context capture as in StartScanAsync, so pruning in this pass uses the current
        // context.
        DevicesMonitor = context;

        #region 更新已打开的设备状态

        Dictionary<string, Guid> detectedContainerIdMap = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() => {
            try {
                List<HidDevice> detectedDevices = DeviceList.Local.GetHidDevices()
                    .Where(device => device.VendorID == VendorId)
                    .Where(device => DeviceScanner.IsUsbDevice(device))
                    .ToList();

                Dictionary<string, List<HidDevice>> detectedGroups = GroupCandidatesByResolvedDeviceId(
                    detectedDevices,
                    detectedContainerIdMap);

                // Only registered devices are visited. A new key in detectedGroups is ignored
                // until the next StartScanAsync registers it.
                foreach (KeyValuePair<string, DeviceState> pair in devicesdic) {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    DeviceState deviceState = pair.Value;
                    // Called for every registered device with this round number, before checking
                    // whether the device is present.
                    context.NotifyBatteryLevel(deviceState.DeviceId, batteryRound);

                    // A device with no interfaces this pass is skipped here. Its key is also
                    // missing from the pruning set, so it is removed below.
                    if (!detectedGroups.TryGetValue(pair.Key, out List<HidDevice>? resolvedGroup) || resolvedGroup.Count == 0) {
                        continue;
                    }

                    deviceState.DisplayName = ResolveDisplayName(resolvedGroup);

                    // Unlike the scan pass, a failed probe on a device that was never verified
                    // publishes nothing and leaves UiReported as it was.
                    if (TryResolveProbeCandidate(resolvedGroup, deviceState, cancellationToken, out BatteryReading probeResult)) {
                        ApplyProbeSuccess(deviceState, resolvedGroup, probeResult);
                        deviceState.IsVerified = true;
                        context.UpsertDevice(
                            deviceState.DisplayName,
                            deviceState.DeviceId,
                            probeResult.Percent,
                            probeResult.IsCharging ? WirelessDeviceDetector.StatusCharging : WirelessDeviceDetector.StatusUsb,
                            DeviceSource.Flesports,
                            false,
                            false,
                            false,
                            probeResult.IsCharging,
                            false,
                            null
                        );
                    } else if (deviceState.IsVerified) {
                        Logger.LogInformation(
                            Strings.Core_DeviceDropOffFormat + $" Name={deviceState.DisplayName} DeviceId={deviceState.DeviceId}"
                        );
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                            context,
                            deviceState.DisplayName,
                            deviceState.DeviceId,
                            DeviceSource.Flesports,
                            WirelessDeviceDetector.StatusUsb
                        );
                    }
                }

                // Keys found in this enumeration, whether registered or not. Registered devices
                // that were not found are removed.
                PruneMissingDevices(detectedGroups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException) {
                // ignore
            }
            catch (Exception ex) when (ex is not PauseBlockedException) {
                Logger.LogError(Strings.Core_TrayFlesportsInnerFormat + ex.Message, ex);
            }
        }, cancellationToken).ConfigureAwait(false);

        #endregion
    }

    /// <summary>
    /// Removes every registered device whose key is not in the set, logs it, and tells the stored
    /// context to drop it.
    /// </summary>
    private void PruneMissingDevices(IReadOnlySet<string> detectedDeviceIds) {
        foreach (KeyValuePair<string, DeviceState> stalePair in devicesdic) {
            if (detectedDeviceIds.Contains(stalePair.Key)) {
                continue;
            }

            // If the key is already gone when TryRemove runs, nothing is logged or removed for it.
            if (!devicesdic.TryRemove(stalePair.Key, out DeviceState? removedDevice)) {
                continue;
            }

            Logger.LogInformation(
                Strings.Core_DeviceMissingFormat + $" Name={removedDevice.DisplayName} DeviceId={removedDevice.DeviceId}"
            );

            DevicesMonitor?.RemoveDevice(removedDevice.DeviceId);
        }
    }

    /// <summary>
    /// The key joins the first Flesports keyword with the device key resolved from the container
    /// map. Within each group, interfaces are ordered by protocol score (highest first), then
    /// product ID, then path. For example, an interface with 64-byte input and output reports (at
    /// least 420 points) comes before one with an 8-byte input report and no 64-byte output report
    /// (0 points).
    /// </summary>
    private static Dictionary<string, List<HidDevice>> GroupCandidatesByResolvedDeviceId(
        IEnumerable<HidDevice> devices,
        IReadOnlyDictionary<string, Guid> containerIdMap
    ) {
        return devices
            .GroupBy(device => DeviceScanner.CombineKey(
                FlesportsProtocol.FlesportsKeywords[0],
                DeviceScanner.ResolveDeviceKey(device, containerIdMap)),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderByDescending(candidate => GetProtocolInterfaceScore(candidate))
                    .ThenBy(candidate => candidate.ProductID)
                    .ThenBy(candidate => candidate.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase
            );
    }

    /// <summary>
    /// Re-sorts the group with the preferred-path bonus added. Example: interface A scores 480 and
    /// B scores 200, but B is the preferred path and gets 1200, so B is probed first. Returns on
    /// the first success and records that interface's path and product ID.
    /// </summary>
    private static bool TryResolveProbeCandidate(
        IReadOnlyList<HidDevice> deviceGroup,
        DeviceState deviceState,
        CancellationToken cancellationToken,
        out BatteryReading result
    ) {
        result = default;
        string preferredDevicePath = deviceState.PreferredDevicePath;

        IOrderedEnumerable<HidDevice> orderedCandidates = deviceGroup
            .OrderByDescending(candidate =>
                GetProtocolInterfaceScore(candidate) +
                GetPreferredPathScore(candidate, preferredDevicePath))
            .ThenBy(candidate => candidate.ProductID)
            .ThenBy(candidate => candidate.DevicePath, StringComparer.OrdinalIgnoreCase);

        foreach (HidDevice candidate in orderedCandidates) {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            // TryProbeDevice turns its own errors into false, so a faulty interface just moves the
            // loop on to the next candidate.
            if (!TryProbeDevice(candidate, deviceState, cancellationToken, out result)) {
                continue;
            }

            deviceState.PreferredDevicePath = candidate.DevicePath ?? string.Empty;
            // unchecked keeps only the low 16 bits of the product ID.
            deviceState.ProductId = unchecked((ushort)candidate.ProductID);
            return true;
        }

        return false;
    }

    private static bool TryProbeDevice(
        HidDevice device,
        DeviceState deviceState,
        CancellationToken cancellationToken,
        out BatteryReading result
    ) {
        result = default;
        // Eight hex characters from a new GUID tag every log line of this probe, so interleaved
        // output can be told apart.
        string probeLogId = Guid.NewGuid().ToString("N")[..8];
        int maxInputReportLength = device.GetMaxInputReportLength();
        int maxOutputReportLength = device.GetMaxOutputReportLength();
        int maxFeatureReportLength = device.GetMaxFeatureReportLength();
        string devicePath = device.DevicePath ?? string.Empty;

        try {
            // Recorded before the size checks, so later log lines show which path was attempted.
            deviceState.DevicePath = devicePath;

            // Both size checks run before the device is opened. An interface that cannot take the
            // query or return a response is rejected without opening a stream.
            if (maxOutputReportLength < QueryCommandReportLength) {
                Logger.LogInformation(
                    $"FLESPORTS[{probeLogId}] skip stream open because the output report is too small. ProductId={device.ProductID:X4} Output={maxOutputReportLength} Input={maxInputReportLength} Feature={maxFeatureReportLength} Path={devicePath}"
                );
                return false;
            }

            if (maxInputReportLength < MinimumResponseReportLength) {
                Logger.LogInformation(
                    $"FLESPORTS[{probeLogId}] skip stream open because the input report is too small. ProductId={device.ProductID:X4} Output={maxOutputReportLength} Input={maxInputReportLength} Feature={maxFeatureReportLength} Path={devicePath}"
                );
                return false;
            }

            using HidStream hidStream = device.Open();

            // Makes each Read throw TimeoutException after 250 ms instead of blocking
            // indefinitely.
            hidStream.ReadTimeout = ReadTimeoutMilliseconds;

            // Layout order depends on the output report length and the kind that last succeeded.
            PayloadLayout[] queryPlans = DeviceProtocol4.GetLayoutOrder(
                maxOutputReportLength,
                deviceState.LastSuccessfulProfileKind
            );

            Logger.LogInformation(
                $"FLESPORTS[{probeLogId}] stream opened. Name={deviceState.DisplayName} ProductId={device.ProductID:X4} Path={devicePath}"
            );
            Logger.LogInformation(
                $"FLESPORTS[{probeLogId}] report lengths. Input={maxInputReportLength} Output={maxOutputReportLength} Feature={maxFeatureReportLength}"
            );
            Logger.LogInformation(
                $"FLESPORTS[{probeLogId}] profile order. Preferred={(deviceState.LastSuccessfulProfileKind?.ToString() ?? "None")} Order={FormatPlanOrder(queryPlans)}"
            );

            // Layouts are tried in order on the same open stream, and the first one that yields a
            // valid reading ends the probe.
            for (int index = 0; index < queryPlans.Length; index++) {
                PayloadLayout queryPlan = queryPlans[index];
                Logger.LogInformation(
                    $"FLESPORTS[{probeLogId}] attempt plan. Profile={queryPlan.Name} BatteryStatusOffset={queryPlan.PayloadOffset} Attempt={index + 1}/{queryPlans.Length}"
                );

                if (TryQueryPlan(
                    device,
                    hidStream,
                    probeLogId,
                    deviceState,
                    queryPlan,
                    cancellationToken,
                    out result
                )) {
                    // Only feeds the Changed value in the log; the kind is stored either way.
                    bool profileChanged = deviceState.LastSuccessfulProfileKind != queryPlan.Kind;
                    deviceState.LastSuccessfulProfileKind = queryPlan.Kind;
                    Logger.LogInformation(
                        $"FLESPORTS[{probeLogId}] profile locked. Profile={queryPlan.Name} Changed={profileChanged}"
                    );

                    return true;
                }
            }

            Logger.LogWarning(
                $"FLESPORTS[{probeLogId}] all attempt plans exhausted without a valid response. Path={devicePath} Order={FormatPlanOrder(queryPlans)}"
            );

            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException) {
            // Any exception except PauseBlockedException is logged and reported as a failed probe.
            // This includes cancellation thrown inside TryQueryPlan, which
            // TryResolveProbeCandidate's next token check then raises again. The using declaration
            // disposes the stream on every exit.
            Logger.LogWarning(
                $"FLESPORTS[{probeLogId}] device probe error. ProductId={device.ProductID:X4} Output={maxOutputReportLength} Input={maxInputReportLength} Feature={maxFeatureReportLength} Path={devicePath} Message={ex.Message}"
            );
            return false;
        }
    }

    /// <summary>
    /// Writes one query built for the layout, then reads reports until one parses or 3000 ms pass.
    /// Reports that do not parse are logged and ignored, so unrelated input reports do not end the
    /// wait.
    /// </summary>
    private static bool TryQueryPlan(
        HidDevice device,
        HidStream hidStream,
        string probeLogId,
        DeviceState deviceState,
        PayloadLayout queryPlan,
        CancellationToken cancellationToken,
        out BatteryReading result
    ) {
        result = default;
        // The query is sized to the interface's current output report length.
        byte[] writeBuffer = DeviceProtocol4.BuildQuery(queryPlan, device.GetMaxOutputReportLength());
        Logger.LogInformation(
            $"FLESPORTS[{probeLogId}] write command. Profile={queryPlan.Name} Payload={writeBuffer.Length} Bytes={FormatBytes(writeBuffer)}"
        );

        hidStream.Write(writeBuffer);
        // The buffer is at least 64 bytes, even when the interface reports a shorter input report.
        int maxInputReportLength = Math.Max(device.GetMaxInputReportLength(), ProtocolReportLength);
        Stopwatch stopwatch = Stopwatch.StartNew();
        int responseIndex = 0;

        while (stopwatch.ElapsedMilliseconds < ResponseWindowMilliseconds) {
            cancellationToken.ThrowIfCancellationRequested();
            responseIndex += 1;

            byte[] batteryResponse = new byte[maxInputReportLength];
            try {
                int bytesRead = hidStream.Read(batteryResponse, 0, batteryResponse.Length);
                // A zero-byte read counts as an attempt. The continue skips the 50 ms pause and
                // goes straight back to the window check.
                if (bytesRead <= 0) {
                    Logger.LogInformation(
                        $"FLESPORTS[{probeLogId}] empty response chunk. Profile={queryPlan.Name} Attempt={responseIndex} Path={deviceState.DevicePath}"
                    );
                    continue;
                }

                // Trimmed to the bytes actually read, so the parser and the log see only received
                // data.
                byte[] response = batteryResponse.Take(bytesRead).ToArray();
                Logger.LogInformation(
                    $"FLESPORTS[{probeLogId}] raw response. Profile={queryPlan.Name} Attempt={responseIndex} BytesRead={bytesRead} Data={FormatBytes(response)}"
                );

                // DeviceProtocol4 alone decides whether a report is a battery response. On failure
                // it supplies the reason that is logged below.
                if (DeviceProtocol4.TryParseStatus(
                    response,
                    out BatteryStatus2 parsedResponse,
                    out int payloadOffset,
                    out string failureReason
                )) {
                    result = new BatteryReading(
                        parsedResponse.Percent,
                        parsedResponse.IsCharging,
                        parsedResponse.ChargingState
                    );

                    Logger.LogInformation(
                        $"FLESPORTS[{probeLogId}] battery sample valid. Profile={queryPlan.Name} Attempt={responseIndex} PayloadOffset={payloadOffset} Percent={result.Percent} Charging={result.IsCharging} ChargingState=0x{result.ChargingState:X2} Path={deviceState.DevicePath}"
                    );
                    return true;
                }

                Logger.LogInformation(
                    $"FLESPORTS[{probeLogId}] response rejected. Profile={queryPlan.Name} Attempt={responseIndex} Reason={failureReason} Path={deviceState.DevicePath}"
                );
            }
            catch (TimeoutException) {
                // A timeout is an expected empty attempt: it is logged, followed by the pause, and
                // reading continues.
                Logger.LogInformation(
                    $"FLESPORTS[{probeLogId}] response read timeout. Profile={queryPlan.Name} Attempt={responseIndex} Timeout={hidStream.ReadTimeout}ms Path={deviceState.DevicePath}"
                );
            }

            // Skips the pause once the window has closed, so the loop exits without an extra 50 ms
            // delay.
            if (stopwatch.ElapsedMilliseconds < ResponseWindowMilliseconds) {
                Thread.Sleep(QueryAttemptIntervalMilliseconds);
            }
        }

        Logger.LogWarning(
            $"FLESPORTS[{probeLogId}] query window expired. Profile={queryPlan.Name} WindowMs={ResponseWindowMilliseconds} Path={deviceState.DevicePath}"
        );
        return false;
    }

    /// <summary>
    /// Recomputes the display name from the group and stores the charging flag from the reading.
    /// </summary>
    private static void ApplyProbeSuccess(
        DeviceState deviceState,
        IReadOnlyList<HidDevice> deviceGroup,
        BatteryReading result
    ) {
        deviceState.DisplayName = ResolveDisplayName(deviceGroup);
        deviceState.LastIsCharging = result.IsCharging;
    }

    /// <summary>
    /// Worked example: a 64-byte output (220), a 64-byte input (200), a matching product (60), a
    /// name containing a keyword (24) and a path containing mi_02 (8) total 512. A path or name
    /// that looks like a keyboard then subtracts 8. The maximum of 512 is below the 1000-point
    /// preferred-path bonus.
    /// </summary>
    private static int GetProtocolInterfaceScore(HidDevice candidate) {
        int score = 0;
        int maxInputReportLength = candidate.GetMaxInputReportLength();
        int maxOutputReportLength = candidate.GetMaxOutputReportLength();
        string? devicePath = candidate.DevicePath ?? string.Empty;
        string productName = GetSafeProductName(candidate);

        if (maxOutputReportLength >= QueryCommandReportLength) {
            score += 220;
        }

        if (maxInputReportLength >= ProtocolReportLength) {
            score += 200;
        } else if (maxInputReportLength >= MinimumResponseReportLength) {
            score += 60;
        }

        if (DeviceProtocol4.IsProductMatch(candidate.ProductID)) {
            score += 60;
        }

        if (!string.IsNullOrWhiteSpace(productName)) {
            if (ContainsAny(productName, FlesportsProtocol.FlesportsKeywords)) {
                score += 24;
            }
        }

        // A small tie-breaker that favors paths containing mi_02.
        if (devicePath.Contains("mi_02", StringComparison.OrdinalIgnoreCase)) {
            score += 8;
        }

        if (LooksLikeKeyboardInterface(devicePath) || LooksLikeKeyboardInterface(productName)) {
            score -= 8;
        }

        return score;
    }

    /// <summary>
    /// Returns 1000 only when a preferred path exists and matches case-insensitively. Because 1000
    /// is above the highest protocol score, a matching path always sorts first.
    /// </summary>
    private static int GetPreferredPathScore(HidDevice candidate, string? preferredDevicePath) {
        if (string.IsNullOrWhiteSpace(preferredDevicePath)) {
            return 0;
        }

        return string.Equals(candidate.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase)
            ? 1000
            : 0;
    }

    /// <summary>
    /// Tries three sources in priority order. First, the protocol's name for any matching product
    /// ID. Then any product name containing a Flesports keyword. Then any non-empty name that does
    /// not look like a keyboard. If none is found, the generic name is used.
    /// </summary>
    private static string ResolveDisplayName(IEnumerable<HidDevice> group) {
        foreach (HidDevice deviceCandidate in group) {
            if (DeviceProtocol4.IsProductMatch(deviceCandidate.ProductID)) {
                return DeviceProtocol4.GetDeviceName(deviceCandidate.ProductID);
            }
        }

        foreach (HidDevice deviceCandidate in group) {
            string productName = GetSafeProductName(deviceCandidate);
            if (!string.IsNullOrWhiteSpace(productName) && ContainsAny(productName, FlesportsProtocol.FlesportsKeywords)) {
                return productName;
            }
        }

        foreach (HidDevice deviceCandidate in group) {
            string productName = GetSafeProductName(deviceCandidate);
            if (!string.IsNullOrWhiteSpace(productName) && !LooksLikeKeyboardInterface(productName)) {
                return productName;
            }
        }

        return WirelessDeviceDetector.Generic;
    }

    /// <summary>
    /// Returns an empty string for the generic vendor-defined name, for null, and for any failure
    /// other than PauseBlockedException while reading the name. Callers treat empty as no name.
    /// </summary>
    private static string GetSafeProductName(HidDevice deviceCandidate) {
        try {
            string? productName = deviceCandidate.GetProductName();
            return string.Equals(productName, "HID-compliant vendor-defined device", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : productName ?? string.Empty;
        }
        catch (Exception ex) when (ex is not PauseBlockedException) {
            return string.Empty;
        }
    }

    /// <summary>
    /// Case-insensitive substring match; returns false when there are no keywords.
    /// </summary>
    private static bool ContainsAny(string source, params string[] keywords) {
        return keywords.Any(keyword => source.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Case-insensitive match on "kbd" or on the detector's keyboard text. Used for both device
    /// paths and product names.
    /// </summary>
    private static bool LooksLikeKeyboardInterface(string source) {
        return source.Contains("kbd", StringComparison.OrdinalIgnoreCase) ||
               source.Contains(WirelessDeviceDetector.Keyboard, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, bytes 0x01 and 0xAB become "01 AB".
    /// </summary>
    private static string FormatBytes(IEnumerable<byte> bytes) {
        return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
    }

    /// <summary>
    /// Joins plan names in trial order, for example "A -&gt; B", for the log lines.
    /// </summary>
    private static string FormatPlanOrder(IEnumerable<PayloadLayout> plans) {
        return string.Join(" -> ", plans.Select(plan => plan.Name));
    }
}
