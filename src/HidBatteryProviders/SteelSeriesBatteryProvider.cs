/*
 * Finds USB HID interfaces with vendor ID 0x1038 and one of HeadsetProtocol's supported product
 * IDs, reads their battery state, and publishes it through an IBatteryProviderContext.
 * StartScanAsync enumerates and groups the interfaces per physical device, keeps one DeviceState
 * per group in _deviceRuntimes, and probes each unverified group until an interface answers.
 * ReportValueAsync later re-reads only the groups that a scan has verified. A probe tries
 * interfaces in priority order, writes a product-specific request through a file handle or the
 * HidStream, then reads input reports and hands them to a per-product parser that builds a
 * BatteryReading. Groups missing from the latest enumeration are dropped and removed from the
 * context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BatteryProtocol;
using Core;
using DeviceProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;
using HidDevice = HidSharp.HidDevice;
using HidStream = HidSharp.HidStream;
using HeadsetProtocol = DeviceProtocol.HeadsetProtocol;

namespace HidBatteryProviders;

/// <summary>
/// Steel Series 外接电池提供者
/// </summary>
public sealed class SteelSeriesBatteryProvider : IBatteryProvider
{
    #region 私有成员变量
    private const string ExactModelTopologyProviderId = "steelseries:gamebuds";

    /// <summary>
    /// Per-group runtime state, keyed by the GetPhysicalGroupKey value and compared
    /// case-insensitively to match the dictionary EnumerateAndGroupCandidates builds. Entries are
    /// created only by GetOrAdd in StartScanAsync and deleted only by ReleaseDevicesNotSeen.
    /// ReportValueAsync iterates this dictionary, so a device is refreshed only after a scan has
    /// created its entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> _deviceRuntimes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set at the start of each entry point and read only by ReleaseDevicesNotSeen, which takes no
    /// context parameter. It stays null until the first call, and in that case removals are not
    /// forwarded.
    /// </summary>
    private IBatteryProviderContext? _context;
    #endregion

    #region 实现 IBatteryProvider 接口
    public string Name => StringTable.ProviderName();

    /// <summary>
    /// 执行方法，获取所有 SS HID 设备电量
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // Stored first so that removals in ReleaseDevicesNotSeen during this scan go to the same
        // context that received this scan's updates.
        _context = context;
        // The physical-key map is awaited outside the thread-pool work. It is used both to build
        // group keys and to resolve the exact-model physical key in RegisterTopologyCandidate.
        var physicalKeys = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        // HidDevice 枚举与设备扫描交给线程池，避免 UI 线程阻塞
        await Task.Run(() =>
        {
            // Any exception other than OperationCanceledException is logged and swallowed, so one
            // failing enumeration does not fault the task. Cancellation still propagates to the
            // caller.
            try
            {
                // Produces group key → interfaces already sorted by OrderCandidates. Every
                // interface of one physical device lands in a single list.
                var groupedDevices = EnumerateAndGroupCandidates(physicalKeys);
                // Diagnostic line listing the vendor ID, every supported product ID in hex, and
                // how many groups were found.
                Logger.Debug(
                  $"{StringTable.GetString12676()}{0x1038.ToString(StringTable.HexWordFormat())}"
                + $"{StringTable.GetString12681()}"
                + $"{string.Join(StringTable.ListSeparator(), HeadsetProtocol.SupportedProductIds.Select(p => $"{StringTable.HexPrefix()}{p.ToString(StringTable.HexWordFormat())}"))}"
                + $"{StringTable.GetString12682()}{groupedDevices.Count}");

                foreach (var keyValues in groupedDevices)
                {
                    // Cancellation and the pause gate are checked before each group, so a long
                    // scan can stop between devices. An exception from the gate that is not an
                    // OperationCanceledException ends up in the catch below.
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    var key = keyValues.Key;
                    var groupDevices = keyValues.Value;
                    // A group with no interfaces gets no state here. Its key still counts as seen
                    // when devices are released at the end.
                    if (groupDevices.Count == 0)
                    {
                        continue;
                    }

                    // GetOrAdd keeps state across scans. A new state's DeviceId starts as the
                    // group key, and RegisterTopologyCandidate may later replace it.
                    var runtimeState = _deviceRuntimes.GetOrAdd(key, _ => new DeviceState(key));
                    // The result is null only when the list is empty. Otherwise it is the top
                    // interface under GetCandidatePriority, which favours the last path that
                    // returned a reading.
                    var selectedDevice = SelectPreferredDevicePath(groupDevices, runtimeState.PreferredDevicePath);
                    if (selectedDevice is null)
                    {
                        continue;
                    }

                    // The display name and path are refreshed on every scan.
                    // RegisterTopologyCandidate runs before any UpsertDevice below because it may
                    // switch DeviceId, and the upserts must use the final id.
                    runtimeState.DisplayName = GetDisplayName(groupDevices);
                    runtimeState.DevicePath = selectedDevice.DevicePath ?? string.Empty;
                    RegisterTopologyCandidate(context, selectedDevice, physicalKeys, runtimeState);
                    Logger.Debug(
                      $"{StringTable.GetString12683()}{runtimeState.DisplayName}"
                    + $"{StringTable.GetString12684()}{groupDevices.Count}"
                    + $"{StringTable.PathLabel()}{runtimeState.DevicePath}{StringTable.StringAt687()}");
                    // Logs the report sizes of the chosen interface. These are the same lengths
                    // that drive GetReportLengthScore and IsCompatibleCandidateDevice.
                    Logger.Debug(
                      $"{StringTable.GetString12685()}{selectedDevice.GetMaxInputReportLength()}"
                    + $"{StringTable.OutputLengthLabel()}{selectedDevice.GetMaxOutputReportLength()}"
                    + $"{StringTable.FeatureLengthLabel()}{selectedDevice.GetMaxFeatureReportLength()}");
                    // Verified groups are not probed again by a scan; ReportValueAsync refreshes
                    // them. The placeholder below is upserted only if the device has not been
                    // shown yet.
                    if (runtimeState.IsVerified)
                    {
                        if (!runtimeState.UiReported)
                        {
                            // Percent -1 with the connected status lists the device without a
                            // battery value.
                            context.UpsertDevice(
                              runtimeState.DisplayName,
                              runtimeState.DeviceId,
                              -1,
                              StringTable.ConnectedStatus(),
                              DeviceSource.SteelSeries,
                              false,
                              false,
                              false,
                              false,
                              false,
                              null);
                            runtimeState.UiReported = true;
                        }

                        continue;
                    }

                    // Probes the group's interfaces. It can block for up to the per-interface
                    // timeouts, which is why the whole loop runs inside Task.Run.
                    if (!TryGetBatteryInfoFromDevices(groupDevices, runtimeState, out var batteryInfo,
                          cancellationToken))
                    {
                        // On failure, a placeholder is shown only once, and only for groups with
                        // no exact-model key (that is, groups whose selected interface was not
                        // 0x12AD or 0x12C2). Exact-model devices stay hidden until a reading
                        // succeeds.
                        if (runtimeState.ExactModelPhysicalKey.Length <= 0 && !runtimeState.UiReported)
                        {
                            context.UpsertDevice(
                              runtimeState.DisplayName,
                              runtimeState.DeviceId,
                              -1,
                              StringTable.ConnectedStatus(),
                              DeviceSource.SteelSeries,
                              false,
                              false,
                              false,
                              false,
                              false,
                              null);
                            runtimeState.UiReported = true;
                        }

                        continue;
                    }

                    // Once verified, later scans skip this group's probe and ReportValueAsync
                    // starts refreshing it. UiReported is set because ReportBatteryReading is
                    // about to publish.
                    runtimeState.IsVerified = true;
                    runtimeState.UiReported = true;
                    ReportBatteryReading(context, runtimeState, batteryInfo);
                    Logger.Debug(
                      StringTable.GetString12686() + runtimeState.DisplayName
                    + StringTable.ListSeparator() + GetBatteryDiagnosticText(batteryInfo));
                }

                // Only keys from this enumeration survive. This includes groups skipped above for
                // being empty or failing to read; every other state is removed along with its
                // device.
                ReleaseDevicesNotSeen(groupedDevices.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Error(StringTable.GetString12687() + ex.Message, ex);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// 切片轮询调用，刷新已确认设备的电量
    /// </summary>
    public async Task ReportValueAsync(
      IBatteryProviderContext context,
      int providerSliceOrder,
      CancellationToken cancellationToken)
    {
        // Same setup as StartScanAsync. The physical keys are needed again because
        // RegisterTopologyCandidate may run for exact-model devices.
        _context = context;
        var physicalKeys = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        await Task.Run(() =>
        {
            try
            {
                // Re-enumerated on every slice, so unplugged devices are detected here and
                // released at the end.
                var groupedDevices = EnumerateAndGroupCandidates(physicalKeys);

                // Iterates only existing states. A newly plugged device is not picked up until the
                // next StartScanAsync creates its entry.
                foreach (var kvp in _deviceRuntimes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    var runtimeState = kvp.Value;
                    // Every state is notified with the slice order before any filtering, including
                    // unverified ones and ones absent from this enumeration.
                    context.NotifyBatteryLevel(runtimeState.DeviceId, providerSliceOrder);

                    // Unverified states are left for StartScanAsync. States whose group is missing
                    // are skipped here and removed by ReleaseDevicesNotSeen below.
                    if (!runtimeState.IsVerified
                      || !groupedDevices.TryGetValue(kvp.Key, out var groupDevices)
                      || groupDevices.Count == 0)
                    {
                        continue;
                    }

                    // selectedDevice is non-null here because the group was checked to be
                    // non-empty. The null handling only keeps DevicePath a non-null string.
                    var selectedDevice = SelectPreferredDevicePath(groupDevices, runtimeState.PreferredDevicePath);
                    runtimeState.DisplayName = GetDisplayName(groupDevices);
                    runtimeState.DevicePath = selectedDevice?.DevicePath ?? string.Empty;
                    if (selectedDevice is not null)
                    {
                        RegisterTopologyCandidate(context, selectedDevice, physicalKeys, runtimeState);
                    }

                    // HidDevice 遍历读取电量 → 就地推送；无法读取设备电量时维持断开显示
                    if (!TryGetBatteryInfoFromDevices(groupDevices, runtimeState, out var batteryInfo,
                          cancellationToken))
                    {
                        // When a verified device stops answering, it is kept listed with the
                        // connected status through PublishBatteryUpdateFlagged rather than
                        // removed. IsVerified stays true, so the next slice tries again.
                        Logger.Debug(
                          StringTable.GetString12688() + runtimeState.DisplayName
                        + StringTable.DeviceIdLabel() + runtimeState.DeviceId);
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                          context,
                          runtimeState.DisplayName,
                          runtimeState.DeviceId,
                          DeviceSource.SteelSeries,
                          StringTable.ConnectedStatus());
                        continue;
                    }

                    // On success the reading is published the same way as after a first
                    // verification in StartScanAsync.
                    ReportBatteryReading(context, runtimeState, batteryInfo);
                }

                // Same release rule as the scan: states whose key is not in this enumeration are
                // removed.
                ReleaseDevicesNotSeen(groupedDevices.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Error(StringTable.GetString12689() + ex.Message, ex);
            }
        }, cancellationToken);
    }
    #endregion

    #region 设备运行时状态
    /// <summary>
    /// 单设备运行时状态
    /// </summary>
    private sealed class DeviceState
    {
        /// <summary>
        /// DeviceId starts equal to the dictionary key. Only DeviceId can change afterwards (see
        /// RegisterTopologyCandidate), while the dictionary key stays the group key, so the two may
        /// differ.
        /// </summary>
        public DeviceState(string deviceId)
        {
            DeviceId = deviceId;
        }

        /// <summary>
        /// Settable so RegisterTopologyCandidate can rebind the device to an owner id that the
        /// context already knows.
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Placeholder name used until GetDisplayName runs for the group.
        /// </summary>
        public string DisplayName { get; set; } = StringTable.GetString12675();

        /// <summary>
        /// 当前设备分组内最近尝试的枚举 DevicePath
        /// </summary>
        public string DevicePath { get; set; } = string.Empty;

        /// <summary>
        /// 最近一次成功读取电量的 DevicePath。
        /// </summary>
        public string PreferredDevicePath { get; set; } = string.Empty;

        /// <summary>
        /// Empty unless RegisterTopologyCandidate has seen a 0x12AD or 0x12C2 interface. When
        /// non-empty, ReportBatteryReading also sends a registry update, and a failed first read
        /// shows no placeholder.
        /// </summary>
        public string ExactModelPhysicalKey { get; set; } = string.Empty;

        /// <summary>
        /// Holds 0x12AD or 0x12C2 once set. It chooses between the wired-headset and charge-station
        /// route and model keys in ReportBatteryReading.
        /// </summary>
        public int ExactModelProductId { get; set; }

        /// <summary>
        /// Set true only after the first successful read in StartScanAsync and never reset. It goes
        /// away only when ReleaseDevicesNotSeen removes the whole state.
        /// </summary>
        public bool IsVerified { get; set; }

        /// <summary>
        /// Guards the placeholder upserts in StartScanAsync so each device is announced without a
        /// reading at most once.
        /// </summary>
        public bool UiReported { get; set; }
    }
    #endregion

    #region 电量报告结构
    /// <summary>
    /// SteelSeries 电量报告统一结构
    /// </summary>
    private readonly record struct BatteryReading(
      int Percent,
      int Level,
      byte StatusByte,
      string StatusName,
      string ConnectionStatus,
      bool IsCharging,
      int LeftBattery = -1,
      int RightBattery = -1,
      int CaseBattery = -1)
    {
        /// <summary>
        /// 是否拿到左右耳或充电盒中的明确分项电量。
        /// </summary>
        public bool HasMultiBatteryDetail => LeftBattery >= 0 || RightBattery >= 0 || CaseBattery >= 0;
    }
    #endregion

    #region 上报与拓扑
    /// <summary>
    /// Publishes one reading. Exact-model devices first get a registry update keyed by their
    /// physical key; then either a per-side report or a single-percent upsert follows. For example,
    /// a dual reading with left 80, right 60 and case 50 goes to ApplyBatteryReport, while a single
    /// reading of 50% goes to UpsertDevice with percent 50.
    /// </summary>
    private void ReportBatteryReading(IBatteryProviderContext context, DeviceState runtimeState, BatteryReading batteryInfo)
    {
        if (runtimeState.ExactModelPhysicalKey.Length > 0)
        {
            // The registry update repeats the keys used when RegisterTopologyCandidate registered
            // the candidate: 0x12C2 selects the wired-headset keys and any other exact model
            // selects the charge-station keys. ConfirmedDeviceId carries the possibly rebound
            // DeviceId.
            context.ApplyRegistry(new BatteryUpdate
            {
                PluginId = BatteryPlugin.Descriptor.Id,
                Source = DeviceSource.SteelSeries,
                PhysicalKey = runtimeState.ExactModelPhysicalKey,
                VendorId = 0x1038,
                ProductId = (ushort)runtimeState.ExactModelProductId,
                RouteKey = runtimeState.ExactModelProductId == 0x12C2
                    ? StringTable.WiredHeadsetRouteKey()
                    : StringTable.ChargeStationRouteKey(),
                RoleKey = StringTable.HeadsetRoleKey(),
                ModelKey = runtimeState.ExactModelProductId == 0x12C2
                    ? StringTable.WiredHeadsetModelKey()
                    : StringTable.ChargeStationModelKey(),
                DisplayName = runtimeState.DisplayName,
                ConfirmedDeviceId = runtimeState.DeviceId
            });
        }

        // The early return means a reading with any side value at or above 0 is never also sent as
        // a single percent.
        if (batteryInfo.HasMultiBatteryDetail)
        {
            context.ApplyBatteryReport(
              runtimeState.DisplayName,
              runtimeState.DeviceId,
              DeviceSource.SteelSeries,
              batteryInfo.LeftBattery,
              batteryInfo.RightBattery,
              batteryInfo.CaseBattery,
              batteryInfo.ConnectionStatus,
              batteryInfo.IsCharging);
            return;
        }

        // The single-value path. Only the percent, connection status and charging flag come from
        // the reading.
        context.UpsertDevice(
          runtimeState.DisplayName,
          runtimeState.DeviceId,
          batteryInfo.Percent,
          batteryInfo.ConnectionStatus,
          DeviceSource.SteelSeries,
          false,
          false,
          false,
          batteryInfo.IsCharging,
          false,
          null);
    }

    /// <summary>
    /// Registers a topology candidate for 0x12AD and 0x12C2 interfaces only; other products return
    /// without touching the state. It records the resolved physical key and product ID, then
    /// registers an exact-match candidate under the current DeviceId. For an unverified wired
    /// headset it may then rebind to an existing owner.
    /// </summary>
    private static void RegisterTopologyCandidate(
      IBatteryProviderContext context,
      HidDevice device,
      IReadOnlyDictionary<string, Guid> physicalKeys,
      DeviceState runtimeState)
    {
        if (device.ProductID != 0x12AD && device.ProductID != 0x12C2)
        {
            return;
        }

        // The key comes from DeviceScanner.ResolveDeviceKey using the scanned map. An empty result
        // leaves ExactModelPhysicalKey empty, which ReportBatteryReading treats as not an exact
        // model.
        runtimeState.ExactModelPhysicalKey = DeviceScanner.ResolveDeviceKey(device, physicalKeys);
        runtimeState.ExactModelProductId = device.ProductID;
        var isWiredHeadset = device.ProductID == 0x12C2;
        var candidate = new DeviceRegistration
        {
            PluginId = BatteryPlugin.Descriptor.Id,
            Source = DeviceSource.SteelSeries,
            PhysicalKey = runtimeState.ExactModelPhysicalKey,
            VendorId = 0x1038,
            ProductId = (ushort)device.ProductID,
            RouteKey = isWiredHeadset
                ? StringTable.WiredHeadsetRouteKey()
                : StringTable.ChargeStationRouteKey(),
            RoleKey = StringTable.HeadsetRoleKey(),
            ModelKey = isWiredHeadset
                ? StringTable.WiredHeadsetModelKey()
                : StringTable.ChargeStationModelKey(),
            CandidateDeviceId = runtimeState.DeviceId,
            CandidateDisplayName = runtimeState.DisplayName,
            MatchType = MatchKind.Exact
        };
        context.RegisterDevice(candidate);

        // Rebinding applies only to an unverified 0x12C2 device. The context must already resolve
        // an owner for this physical key and the headset role, the owner's name must equal the
        // wired-headset name, and its id must differ from ours. TryResolveDevice is not called at
        // all for other cases because of short-circuiting.
        if (isWiredHeadset && !runtimeState.IsVerified &&
            context.TryResolveDevice(
              BatteryPlugin.Descriptor.Id,
              runtimeState.ExactModelPhysicalKey,
              StringTable.HeadsetRoleKey(),
              out var ownerId,
              out var ownerDisplayName) &&
            !string.IsNullOrWhiteSpace(ownerId) &&
            string.Equals(ownerDisplayName, StringTable.WiredHeadsetName(), StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(runtimeState.DeviceId, ownerId, StringComparison.OrdinalIgnoreCase))
        {
            // All later upserts and reports for this state use the owner's id. The candidate is
            // then registered again under that id with every other field unchanged.
            runtimeState.DeviceId = ownerId;
            context.RegisterDevice(candidate with
            {
                CandidateDeviceId = ownerId
            });
        }
    }

    /// <summary>
    /// Removes every state whose key is not in activeKeys. ConcurrentDictionary allows removal
    /// while it is being enumerated, and TryRemove succeeds for only one caller, so RemoveDevice is
    /// issued once per removed entry.
    /// </summary>
    private void ReleaseDevicesNotSeen(IReadOnlySet<string> activeKeys)
    {
        foreach (var kvp in _deviceRuntimes)
        {
            if (!activeKeys.Contains(kvp.Key) && _deviceRuntimes.TryRemove(kvp.Key, out var removed))
            {
                Logger.Debug(StringTable.DeviceRemovedPrefix() + removed.DisplayName);
                // Uses the state's DeviceId, which may be an owner id adopted in
                // RegisterTopologyCandidate, rather than the dictionary key.
                _context?.RemoveDevice(removed.DeviceId);
            }
        }
    }
    #endregion

    #region HID 设备枚举
    /// <summary>
    /// 枚举 HID 设备并按物理设备分组
    /// </summary>
    private static Dictionary<string, List<HidDevice>> EnumerateAndGroupCandidates(
      IReadOnlyDictionary<string, Guid> physicalKeys)
    {
        // For each supported product ID, this asks HidSharp for local devices with vendor 0x1038
        // and keeps only USB ones. It groups them by physical key and sorts each group with
        // OrderCandidates. A device that exposes several HID interfaces appears as several
        // HidDevice entries, and they share a key.
        return HeadsetProtocol.SupportedProductIds
          .SelectMany(productId => HidSharp.DeviceList.Local.GetHidDevices(0x1038, productId))
          .Where(DeviceScanner.IsUsbDevice)
          .GroupBy(device => GetPhysicalGroupKey(device, physicalKeys), StringComparer.OrdinalIgnoreCase)
          .ToDictionary(
            g => g.Key,
            g => OrderCandidates(g).ToList(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every interface whose product passes IsKnownProduct gets the same fixed key whatever its
    /// port, so those interfaces form one group. That group later goes to TryGetDualBatteryInfo.
    /// Every other interface is keyed by the device prefix plus the key DeviceScanner resolves from
    /// the scanned map.
    /// </summary>
    private static string GetPhysicalGroupKey(
      HidDevice device,
      IReadOnlyDictionary<string, Guid> physicalKeys)
    {
        if (HeadsetProtocol.IsKnownProduct(device.ProductID))
        {
            return StringTable.SharedDeviceGroupKey();
        }

        return DeviceScanner.CombineKey(
          StringTable.DeviceGroupPrefix(),
          DeviceScanner.ResolveDeviceKey(device, physicalKeys));
    }

    /// <summary>
    /// 按型号优先级 + 报告长度质量 + 稳定枚举路径顺序排列候选路径
    /// </summary>
    private static IReadOnlyList<HidDevice> OrderCandidates(IEnumerable<HidDevice> devices)
    {
        // Sort order within a group: product priority (0x230C before 0x230A before the rest), then
        // higher report-length score, then lower product ID, then path. The last two keys make
        // ties deterministic between enumerations.
        return devices
          .OrderByDescending(GetProductPathPriority)
          .ThenByDescending(GetReportLengthScore)
          .ThenBy(device => device.ProductID)
          .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
          .ToList();
    }

    /// <summary>
    /// Same ordering as OrderCandidates, except that a path matching preferredDevicePath ranks
    /// ahead of a better length score within the same product priority. Descending order on the
    /// bool puts true first. An empty preferred path matches nothing that has a real path.
    /// </summary>
    private static IReadOnlyList<HidDevice> GetCandidatePriority(
      IReadOnlyList<HidDevice> groupDevices,
      string preferredDevicePath)
    {
        return groupDevices
          .OrderByDescending(GetProductPathPriority)
          .ThenByDescending(device => string.Equals(
            device.DevicePath,
            preferredDevicePath,
            StringComparison.OrdinalIgnoreCase))
          .ThenByDescending(GetReportLengthScore)
          .ThenBy(device => device.ProductID)
          .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
          .ToList();
    }

    /// <summary>
    /// Returns null only when groupDevices is empty.
    /// </summary>
    private static HidDevice? SelectPreferredDevicePath(
      IReadOnlyList<HidDevice> groupDevices,
      string preferredDevicePath)
    {
        return GetCandidatePriority(groupDevices, preferredDevicePath).FirstOrDefault();
    }

    /// <summary>
    /// Only 0x230C (20) and 0x230A (10) raise priority. All other products tie at 0 and are ordered
    /// by the later keys.
    /// </summary>
    private static int GetProductPathPriority(HidDevice device)
    {
        return device.ProductID switch
        {
            0x230C => 20,
            0x230A => 10,
            _ => 0
        };
    }

    /// <summary>
    /// Ranks interfaces by how likely they are to carry a battery exchange. Example: for 0x12C2
    /// (minimum 63) with input 64, output 64 and feature 0, the score is 200 + 1000 + 0 + 64 + 64 +
    /// 0 = 1328. For a generic product (minimum 15) with input 65, output 0 and feature 65, it is
    /// 200 + 0 + 900 + 65 + 0 + 65 = 1230, so the output-capable interface ranks first.
    /// </summary>
    private static int GetReportLengthScore(HidDevice device)
    {
        var productId = device.ProductID;
        var inputLength = device.GetMaxInputReportLength();
        var outputLength = device.GetMaxOutputReportLength();
        var featureLength = device.GetMaxFeatureReportLength();
        var expectedMin = GetExpectedBatteryPacketMinLength(productId);
        var score = 0;

        // Strictly greater, matching the input check in IsCompatibleCandidateDevice.
        if (inputLength > expectedMin)
        {
            score += 200;
        }

        if (outputLength >= 64)
        {
            score += 1000;
        }
        else if (outputLength > 0)
        {
            score += 300;
        }

        if (featureLength >= 64)
        {
            score += 900;
        }
        else if (featureLength > 0)
        {
            score += 250;
        }

        // Each report length adds at most 128, so together they add at most 384 on top of the tier
        // bonuses.
        score += Math.Min(inputLength, 128);
        score += Math.Min(outputLength, 128);
        score += Math.Min(featureLength, 128);
        return score;
    }

    /// <summary>
    /// Decides whether an interface may be probed. 0x12C2, 0x12AD and 0x2290 use HeadsetProtocol's
    /// own checks. Everything else needs input longer than the product minimum. The named products
    /// 0x1848, 0x22A1 and 0x220E, and known products, then need output of at least 64, while other
    /// products accept output or feature of at least 64. Example: a generic interface with input
    /// 16, output 0 and feature 64 passes, but 0x22A1 with the same lengths fails.
    /// </summary>
    private static bool IsCompatibleCandidateDevice(HidDevice device)
    {
        if (device.ProductID == 0x12C2)
        {
            return HeadsetProtocol.IsWiredHeadset(
              device.VendorID,
              device.ProductID,
              device.DevicePath,
              device.GetMaxInputReportLength(),
              device.GetMaxOutputReportLength());
        }

        if (device.ProductID == 0x12AD)
        {
            return HeadsetProtocol.IsChargeStation(
              device.VendorID,
              device.ProductID,
              device.DevicePath,
              device.GetMaxInputReportLength(),
              device.GetMaxOutputReportLength());
        }

        if (device.ProductID == 0x2290)
        {
            return HeadsetProtocol.IsWirelessHeadset(
              device.VendorID,
              device.ProductID,
              device.DevicePath,
              device.GetMaxInputReportLength(),
              device.GetMaxOutputReportLength());
        }

        var inputLength = device.GetMaxInputReportLength();
        var expectedMin = GetExpectedBatteryPacketMinLength(device.ProductID);
        if (inputLength <= expectedMin)
        {
            return false;
        }

        if (device.ProductID == 0x1848
            || device.ProductID == 0x22A1
            || device.ProductID == 0x220E
            || HeadsetProtocol.IsKnownProduct(device.ProductID))
        {
            return device.GetMaxOutputReportLength() >= 64;
        }

        return device.GetMaxOutputReportLength() >= 64
         || device.GetMaxFeatureReportLength() >= 64;
    }
    #endregion

    #region 电量读取
    /// <summary>
    /// 枚举时同一设备产生多个 HID 接口，有的不返回电量，必须遍历而非仅尝试第一个。
    /// </summary>
    private static bool TryGetBatteryInfoFromDevices(
      IReadOnlyList<HidDevice> groupDevices,
      DeviceState runtimeState,
      out BatteryReading batteryInfo,
      CancellationToken cancellationToken)
    {
        // Groups containing any known product go entirely to the dual path, which reads the 0x230C
        // and 0x230A interfaces separately. That path does not use the shared time budget or the
        // onSent guard below.
        if (groupDevices.Any(device => HeadsetProtocol.IsKnownProduct(device.ProductID)))
        {
            return TryGetDualBatteryInfo(groupDevices, runtimeState, out batteryInfo);
        }

        batteryInfo = default;
        var deviceAttempted = false;
        // A stopwatch exists only when the group has a 0x12AD or 0x12C2 interface. It turns the
        // 3000 ms into one budget shared across all interfaces tried. Without it, each interface
        // gets the full 3000 ms.
        var deviceStopwatch = groupDevices.Any(static device => device.ProductID == 0x12AD || device.ProductID == 0x12C2)
            ? Stopwatch.StartNew()
            : null;
        const int transportAttemptBudgetMilliseconds = 3_000;
        // Captured by the onSent lambda passed for 0x12C2 interfaces. It becomes true once a
        // request has actually been written to one of them.
        var reportSent = false;

        // The preferred path comes first within its product priority, so a device that answered
        // before is usually read on the first try.
        foreach (var device in GetCandidatePriority(groupDevices, runtimeState.PreferredDevicePath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            var candidatePath = device.DevicePath ?? string.Empty;
            var inputLength = device.GetMaxInputReportLength();
            var outputLength = device.GetMaxOutputReportLength();
            var featureLength = device.GetMaxFeatureReportLength();

            // Incompatible interfaces are logged and skipped. They do not count as attempts, which
            // decides which warning is logged at the end.
            if (!IsCompatibleCandidateDevice(device))
            {
                Logger.Debug(
                  $"{StringTable.IncompatibleInterfacePrefix()}{inputLength}"
                + $"{StringTable.OutputLengthLabel()}{outputLength}"
                + $"{StringTable.FeatureLengthLabel()}{featureLength}"
                + $"{StringTable.PathLabel()}{candidatePath}");
                continue;
            }

            deviceAttempted = true;
            // Records the path being tried even if the read fails. DevicePath shows the last
            // attempted interface, not the last working one.
            runtimeState.DevicePath = candidatePath;
            Logger.Debug(
              $"{StringTable.TryingInterfacePrefix()}{device.ProductID.ToString(StringTable.HexWordFormat())}"
            + $"{StringTable.InputLengthLabel()}{inputLength}"
            + $"{StringTable.OutputLengthLabel()}{outputLength}"
            + $"{StringTable.FeatureLengthLabel()}{featureLength}"
            + $"{StringTable.PathLabel()}{candidatePath}");

            // Example: if a 0x12C2 read used 2400 ms, the next interface gets 3000 − 2400 = 600
            // ms. Once 3000 ms or more have passed, the loop ends without trying the remaining
            // interfaces.
            var transportBudgetRemaining = deviceStopwatch is null
                ? transportAttemptBudgetMilliseconds
                : transportAttemptBudgetMilliseconds - (int)deviceStopwatch.ElapsedMilliseconds;
            if (transportBudgetRemaining <= 0)
            {
                break;
            }

            // After a request has been written to one 0x12C2 interface, the loop stops instead of
            // writing to another one, including any interface of a different product still waiting
            // in the list. If the write itself threw, onSent never ran and the next 0x12C2
            // interface may still be tried.
            if (device.ProductID == 0x12C2 && reportSent)
            {
                break;
            }

            // 尝试通过枚举路径读取电量
            if (TryReadBatteryFromHidDevice(
                  device,
                  runtimeState,
                  out batteryInfo,
                  transportBudgetRemaining,
                  device.ProductID == 0x12C2 ? () => reportSent = true : null,
                  cancellationToken))
            {
                // Remembered so the next GetCandidatePriority call tries this path first.
                runtimeState.PreferredDevicePath = candidatePath;
                return true;
            }
        }

        // One warning means no interface passed the compatibility check; the other means at least
        // one was tried and none produced a reading.
        if (!deviceAttempted)
        {
            Logger.Warn(
              StringTable.NoMatchingInterfacePrefix() + runtimeState.DisplayName
            + StringTable.DeviceIdLabel() + runtimeState.DeviceId);
        }
        else
        {
            Logger.Warn(
              StringTable.DeviceUnresponsivePrefix() + runtimeState.DisplayName
            + StringTable.DeviceIdLabel() + runtimeState.DeviceId);
        }

        return false;
    }

    /// <summary>
    /// 分别读取双接口设备的两个接口，并合并左右耳电量
    /// </summary>
    private static bool TryGetDualBatteryInfo(
      IReadOnlyList<HidDevice> groupDevices,
      DeviceState runtimeState,
      out BatteryReading batteryInfo)
    {
        // Reads the 0x230C interface first and then the 0x230A interface, one after the other,
        // each with its own 3000 ms per-interface timeout. deviceAttempted is shared through ref
        // so the final warning reflects both products.
        batteryInfo = default;
        var candidates = GetCandidatePriority(groupDevices, runtimeState.PreferredDevicePath);
        var deviceAttempted = false;
        var primarySuccess = TryReadProductInterfaces(
          candidates, 0x230C, runtimeState, ref deviceAttempted, out var primaryInfo, out var primaryPath);
        var secondarySuccess = TryReadProductInterfaces(
          candidates, 0x230A, runtimeState, ref deviceAttempted, out var secondaryInfo, out var secondaryPath);

        // When both answer, left and right come from the 0x230A reading unless it reports 0/0
        // while 0x230C has a positive side. Example: 0x230A gives 90/85 and 0x230C gives 70/65, so
        // the combined value is 85. If 0x230A gives 0/0 instead, the 0x230C values are used and
        // the combined value is 65.
        if (primarySuccess && secondarySuccess)
        {
            var useSecondary = PreferSecondaryLevels(secondaryInfo, primaryInfo);
            var leftBattery = useSecondary ? secondaryInfo.LeftBattery : primaryInfo.LeftBattery;
            var rightBattery = useSecondary ? secondaryInfo.RightBattery : primaryInfo.RightBattery;
            // The combined percent is the lower of the chosen pair, skipping negative sides.
            var combined = GetLowestBattery(leftBattery, rightBattery);
            if (!useSecondary)
            {
                Logger.Debug(
                  $"{StringTable.DualLevelsMismatchPrefix()}{secondaryInfo.LeftBattery}"
                + $"{StringTable.SecondaryRightLabel()}{secondaryInfo.RightBattery}"
                + $"{StringTable.PrimaryLeftLabel()}{primaryInfo.LeftBattery}"
                + $"{StringTable.PrimaryRightLabel()}{primaryInfo.RightBattery}{StringTable.PercentSuffix()}");
            }

            // Status, connection, charging and case values always come from the 0x230C reading,
            // whichever interface supplied left and right.
            batteryInfo = new BatteryReading(
              combined,
              combined,
              primaryInfo.StatusByte,
              primaryInfo.StatusName,
              primaryInfo.ConnectionStatus,
              primaryInfo.IsCharging,
              leftBattery,
              rightBattery,
              primaryInfo.CaseBattery);
            // The 0x230C path is stored even when the levels came from 0x230A. The next
            // GetCandidatePriority therefore favours that interface, although 0x230C already ranks
            // first by product priority.
            runtimeState.DevicePath = primaryPath;
            runtimeState.PreferredDevicePath = primaryPath;
            var levelSource = useSecondary ? StringTable.SecondarySourceName() : StringTable.PrimarySourceName();
            Logger.Debug(
              $"{StringTable.DualReadingPrefix()}{0x230A.ToString(StringTable.HexWordFormat())}"
            + $"{StringTable.DualReadingJoin()}{0x230C.ToString(StringTable.HexWordFormat())}"
            + $"{StringTable.SourceLabel()}{levelSource}"
            + $"{StringTable.ListSeparator()}{GetBatteryDiagnosticText(batteryInfo)}");
            return true;
        }

        // If only one product answers, its reading is used unchanged, including that product's own
        // status and case value.
        if (primarySuccess)
        {
            batteryInfo = primaryInfo;
            runtimeState.DevicePath = primaryPath;
            runtimeState.PreferredDevicePath = primaryPath;
            Logger.Debug(
              $"{StringTable.PrimaryReadingPrefix()}{0x230C.ToString(StringTable.HexWordFormat())}"
            + $"{StringTable.ListSeparator()}{GetBatteryDiagnosticText(batteryInfo)}");
            return true;
        }

        if (secondarySuccess)
        {
            batteryInfo = secondaryInfo;
            runtimeState.DevicePath = secondaryPath;
            runtimeState.PreferredDevicePath = secondaryPath;
            Logger.Debug(
              $"{StringTable.SecondaryReadingPrefix()}{0x230A.ToString(StringTable.HexWordFormat())}"
            + $"{StringTable.ListSeparator()}{GetBatteryDiagnosticText(batteryInfo)}");
            return true;
        }

        // Same distinction as in TryGetBatteryInfoFromDevices: nothing compatible versus nothing
        // answering.
        if (!deviceAttempted)
        {
            Logger.Warn(
              StringTable.NoMatchingInterfacePrefix() + runtimeState.DisplayName
            + StringTable.DeviceIdLabel() + runtimeState.DeviceId);
        }
        else
        {
            Logger.Warn(
              StringTable.DualUnresponsivePrefix() + runtimeState.DisplayName
            + StringTable.DeviceIdLabel() + runtimeState.DeviceId);
        }

        return false;
    }

    /// <summary>
    /// Tries each interface of one product in the given order and stops at the first reading,
    /// returning its path. Each attempt gets a fixed 3000 ms timeout. When none answers, it returns
    /// false with a default reading and an empty path.
    /// </summary>
    private static bool TryReadProductInterfaces(
      IReadOnlyList<HidDevice> candidates,
      int productId,
      DeviceState runtimeState,
      ref bool deviceAttempted,
      out BatteryReading batteryInfo,
      out string devicePath)
    {
        batteryInfo = default;
        devicePath = string.Empty;

        foreach (var device in candidates.Where(device => device.ProductID == productId))
        {
            var candidatePath = device.DevicePath ?? string.Empty;
            var inputLength = device.GetMaxInputReportLength();
            var outputLength = device.GetMaxOutputReportLength();
            var featureLength = device.GetMaxFeatureReportLength();

            if (!IsCompatibleCandidateDevice(device))
            {
                Logger.Debug(
                  $"{StringTable.IncompatibleInterfacePrefix()}{inputLength}"
                + $"{StringTable.OutputLengthLabel()}{outputLength}"
                + $"{StringTable.FeatureLengthLabel()}{featureLength}"
                + $"{StringTable.PathLabel()}{candidatePath}");
                continue;
            }

            // Set only when a compatible interface is actually tried. Because the flag is passed
            // by ref, a true from the 0x230C call survives the 0x230A call.
            deviceAttempted = true;
            runtimeState.DevicePath = candidatePath;
            Logger.Debug(
              $"{StringTable.TryingInterfacePrefix()}{device.ProductID.ToString(StringTable.HexWordFormat())}"
            + $"{StringTable.InputLengthLabel()}{inputLength}"
            + $"{StringTable.OutputLengthLabel()}{outputLength}"
            + $"{StringTable.FeatureLengthLabel()}{featureLength}"
            + $"{StringTable.PathLabel()}{candidatePath}");

            if (TryReadBatteryFromHidDevice(device, runtimeState, out batteryInfo, 3_000, null, default))
            {
                devicePath = candidatePath;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 尝试通过 HidStream 读取电量
    /// </summary>
    private static bool TryReadBatteryFromHidDevice(
        HidDevice device,
        DeviceState runtimeState,
        out BatteryReading batteryInfo,
        int timeoutMilliseconds = 3_000,
        Action? onSent = null,
        CancellationToken cancellationToken = default)
    {
        // Runs one probe on one interface. Some products get extra gating and a descriptor check,
        // then the stream is opened and the request is dispatched to a transport helper chosen by
        // product. The short probe id, taken from a new GUID, tags every log line of this probe so
        // that concurrent or repeated probes can be told apart.
        batteryInfo = default;
        var probeId = Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 8);
        var devicePath = device.DevicePath ?? string.Empty;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // These three products repeat the compatibility check and the pause-gate check before
            // anything is opened.
            if (device.ProductID == 0x2290 || device.ProductID == 0x12AD || device.ProductID == 0x12C2)
            {
                if (!IsCompatibleCandidateDevice(device))
                {
                    return false;
                }

                PauseGate.ThrowIfDisallowed();
            }

            if (device.ProductID == 0x12C2)
            {
                // The 0x12C2 interface is written only if its descriptor has at least one input
                // report and at least one output report that IsReadyState accepts, given whether
                // the descriptor uses report IDs. Otherwise the probe fails before opening the
                // device.
                var descriptor = device.GetReportDescriptor();
                if (!descriptor.InputReports.Any(report => HeadsetProtocol.IsReadyState(
                      descriptor.ReportsUseID,
                      report.ReportID,
                      report.Length)) ||
                    !descriptor.OutputReports.Any(report => HeadsetProtocol.IsReadyState(
                      descriptor.ReportsUseID,
                      report.ReportID,
                      report.Length)))
                {
                    Logger.Warn(StringTable.ProbeLogPrefix() + probeId + StringTable.DescriptorMismatchLabel() + devicePath);
                    return false;
                }

                PauseGate.ThrowIfDisallowed();
            }

            cancellationToken.ThrowIfCancellationRequested();

            // The stream stays open for this whole probe and is disposed on return. The helpers
            // read responses from it, while some send the request through a separate file handle.
            using var stream = device.Open();
            // 1500 ms applies to the single-read helpers. TrySendOutputAndPollInput sets its own
            // shorter timeout for each read.
            stream.ReadTimeout = 1500;

            // Same strict input-length threshold as IsCompatibleCandidateDevice. It gates the
            // branches after the three dedicated products.
            var hasInputLength = device.GetMaxInputReportLength() > GetExpectedBatteryPacketMinLength(device.ProductID);
            var batteryPayload = HeadsetProtocol.GetReportForProduct(device.ProductID);

            // The three dedicated products return the helper's result directly, so no later branch
            // runs for them. Only 0x12C2 receives the caller's onSent and cancellation token;
            // 0x12AD receives the budget only; 0x2290 uses the helper's defaults.
            if (device.ProductID == 0x12C2)
            {
                return TrySendOutputAndPollInput(
                  device, stream, probeId, runtimeState, devicePath, batteryPayload,
                  StringTable.WiredHeadsetName(), out batteryInfo, timeoutMilliseconds, onSent, cancellationToken);
            }

            if (device.ProductID == 0x12AD)
            {
                return TrySendOutputAndPollInput(
                  device, stream, probeId, runtimeState, devicePath, batteryPayload,
                  StringTable.ChargeStationName(), out batteryInfo, timeoutMilliseconds);
            }

            if (device.ProductID == 0x2290)
            {
                return TrySendOutputAndPollInput(
                  device, stream, probeId, runtimeState, devicePath, batteryPayload,
                  StringTable.WirelessHeadsetName(), out batteryInfo);
            }

            // Each remaining branch is entered only when the product matches and the lengths allow
            // it. A false result falls through to the next check, ending at the warning below.
            if (HeadsetProtocol.IsKnownProduct(device.ProductID) && hasInputLength &&
                device.GetMaxOutputReportLength() >= 64 &&
                TrySendOutputAndPollInput(
                  device, stream, probeId, runtimeState, devicePath, batteryPayload,
                  StringTable.DualHeadsetTransportLabel(), out batteryInfo))
            {
                return true;
            }

            if (device.ProductID == 0x220E && hasInputLength &&
                device.GetMaxOutputReportLength() >= 64 &&
                TrySendOutputAndPollInput(
                  device, stream, probeId, runtimeState, devicePath, batteryPayload,
                  StringTable.IndexedTransportLabel(), out batteryInfo))
            {
                return true;
            }

            if (device.ProductID == 0x22A1 && hasInputLength &&
                device.GetMaxOutputReportLength() >= 64 &&
                TrySendOutputAndPollInput(
                  device, stream, probeId, runtimeState, devicePath, batteryPayload,
                  StringTable.StatusTransportLabel(), out batteryInfo))
            {
                return true;
            }

            // 0x1848 is the only product that writes through the file handle and then performs a
            // single read, with no polling.
            if (device.ProductID == 0x1848 && hasInputLength &&
                device.GetMaxOutputReportLength() >= 64 &&
                TryWriteFileAndRead(device, stream, probeId, runtimeState, devicePath, batteryPayload, out batteryInfo))
            {
                return true;
            }

            // Generic means none of the product-specific branches above applies.
            var isGenericProduct = device.ProductID != 0x1848 && device.ProductID != 0x22A1 &&
                                   device.ProductID != 0x220E && !HeadsetProtocol.IsKnownProduct(device.ProductID);

            // Generic products try an output report on the stream first and then a feature report
            // on the same stream. Example: a generic interface with output 0 and feature 64 skips
            // straight to SetFeature.
            if (isGenericProduct && hasInputLength &&
                device.GetMaxOutputReportLength() >= 64 &&
                TryWriteStreamAndRead(
                  device, stream, probeId, runtimeState, StringTable.OutputTransportLabel(), batteryPayload,
                  s => s.Write(batteryPayload), out batteryInfo))
            {
                return true;
            }

            if (isGenericProduct && hasInputLength &&
                device.GetMaxFeatureReportLength() >= 64 &&
                TryWriteStreamAndRead(
                  device, stream, probeId, runtimeState, StringTable.FeatureTransportLabel(), batteryPayload,
                  s => s.SetFeature(batteryPayload), out batteryInfo))
            {
                return true;
            }

            Logger.Warn(StringTable.ProbeLogPrefix() + probeId + StringTable.BatteryUnconfirmedLabel() + runtimeState.DevicePath);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn(StringTable.ProbeLogPrefix() + probeId + StringTable.ReadExceptionLabel() + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 通过设备文件句柄写入输出报告，再从 HidStream 读取响应
    /// </summary>
    private static bool TryWriteFileAndRead(
      HidDevice device,
      HidStream stream,
      string probeId,
      DeviceState runtimeState,
      string devicePath,
      byte[] batteryPayload,
      out BatteryReading batteryInfo)
    {
        // Writes the request through a fresh file handle on devicePath, closes the handle, then
        // reads one report from the already open stream using its 1500 ms timeout. The first
        // non-empty report must parse, because there is no retry.
        batteryInfo = default;

        try
        {
            if (string.IsNullOrWhiteSpace(devicePath))
            {
                Logger.Warn(StringTable.ProbeLogPrefix() + probeId + StringTable.MissingPathLabel());
                return false;
            }

            // Padding to the output report length is applied only when that length is 65 or more.
            // Otherwise the payload is sent as is.
            var packet = device.GetMaxOutputReportLength() >= 65
                ? HeadsetProtocol.PadReport(batteryPayload, device.GetMaxOutputReportLength())
                : batteryPayload;
            // The write type, report kind and report ID in this line are fixed values that appear
            // only in the log.
            Logger.Debug(
              $"{StringTable.ProbeLogPrefix()}{probeId}"
            + $"{StringTable.FileWriteTypeLabel()}{((ushort)0x0200).ToString(StringTable.HexWordFormat())}"
            + $"{StringTable.ReportKindLabel()}{((byte)2).ToString(StringTable.HexByteFormat())}"
            + $"{StringTable.ReportIdLabel()}{((byte)0).ToString(StringTable.HexByteFormat())}"
            + $"{StringTable.PacketLengthLabel()}{packet.Length}"
            + $"{StringTable.PayloadLengthLabel()}{batteryPayload.Length}"
            + $"{StringTable.PacketHexLabel()}{FormatHex(packet)}"
            + $"{StringTable.PayloadHexLabel()}{FormatHex(batteryPayload)}");

            // The handle is disposed before reading. The reply is expected on the stream, not on
            // the handle.
            using (var handle = HidFileIo.OpenDevice(devicePath))
            {
                HidFileIo.WriteReport(handle, packet);
            }

            // The buffer is never shorter than 64 bytes, even when the declared input length is
            // smaller.
            var buffer = new byte[Math.Max(device.GetMaxInputReportLength(), 64)];
            var bytesRead = stream.Read(buffer, 0, buffer.Length);
            if (bytesRead <= 0)
            {
                Logger.Warn(
                  $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.FileReadEmptyLabel()}{bytesRead}");
                return false;
            }

            // Trimmed to the bytes actually read, so the parsers' length checks see the real
            // report size.
            var response = buffer.Take(bytesRead).ToArray();
            Logger.Debug(
              $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.FileReadLengthLabel()}{bytesRead}"
            + $"{StringTable.HexLabel()}{FormatHex(response)}");

            if (!TryParseBatteryReport(device.ProductID, response, out batteryInfo, out var offset, out var message))
            {
                Logger.Warn(StringTable.ProbeLogPrefix() + probeId + StringTable.FileParseFailedLabel() + message);
                return false;
            }

            Logger.Debug(
              $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.FileParsedOffsetLabel()}{offset}"
            + $"{StringTable.ListSeparator()}{GetBatteryDiagnosticText(batteryInfo)}"
            + $"{StringTable.PathSuffixLabel()}{runtimeState.DevicePath}");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn(
              $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.FileReadFailedLabel()}{device.GetMaxOutputReportLength()}"
            + $"{StringTable.ErrorLabel()}{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 通过设备文件句柄发送请求，在预算时间内轮询输入报告直到解析出电量
    /// </summary>
    private static bool TrySendOutputAndPollInput(
      HidDevice device,
      HidStream stream,
      string probeId,
      DeviceState runtimeState,
      string devicePath,
      byte[] batteryPayload,
      string operation,
      out BatteryReading batteryInfo,
      int timeoutMilliseconds = 3_000,
      Action? onSent = null,
      CancellationToken cancellationToken = default)
    {
        // Writes the request through a file handle, then polls the stream in short reads until a
        // report parses or timeoutMilliseconds passes. Reports that do not parse, such as
        // unrelated input reports, are logged and polling continues, unlike the single-read
        // helpers.
        batteryInfo = default;

        try
        {
            if (string.IsNullOrWhiteSpace(devicePath))
            {
                Logger.Warn(
                  $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.OperationLabel()}{operation}"
                + $"{StringTable.MissingPathSuffix()}");
                return false;
            }

            var isWirelessHeadset = device.ProductID == 0x2290;
            var isChargeStation = device.ProductID == 0x12AD;
            var isWiredHeadset = device.ProductID == 0x12C2;
            // 0x2290 and 0x12AD always send the raw payload. Other products are padded to the
            // output length only when it is 65 or more.
            var packet = !isWirelessHeadset && !isChargeStation && device.GetMaxOutputReportLength() >= 65
                ? HeadsetProtocol.PadReport(batteryPayload, device.GetMaxOutputReportLength())
                : batteryPayload;
            // The write type and report ID vary by product but are used only in the debug line
            // below.
            var writeType = isWirelessHeadset ? (ushort)0x0201 : isChargeStation ? (ushort)0x0206 : (ushort)0x0200;
            var reportId = isWirelessHeadset ? (byte)1 : isChargeStation ? (byte)6 : (byte)0;
            cancellationToken.ThrowIfCancellationRequested();
            Logger.Debug(
              $"{StringTable.ProbeLogPrefix()}{probeId}"
            + $"{StringTable.OutputWriteTypeLabel()}{writeType.ToString(StringTable.HexWordFormat())}"
            + $"{StringTable.ReportKindLabel()}{((byte)2).ToString(StringTable.HexByteFormat())}"
            + $"{StringTable.ReportIdLabel()}{reportId.ToString(StringTable.HexByteFormat())}"
            + $"{StringTable.PacketLengthLabel()}{packet.Length}"
            + $"{StringTable.PayloadLengthLabel()}{batteryPayload.Length}"
            + $"{StringTable.PacketHexLabel()}{FormatHex(packet)}"
            + $"{StringTable.PayloadHexLabel()}{FormatHex(batteryPayload)}"
            + $"{StringTable.TimeoutLabel()}{3000}"
            + $"{StringTable.PathSuffixLabel()}{devicePath}");

            // For the three dedicated products the pause gate is checked before opening the handle
            // and again just before writing. A pause that starts while the handle is opening still
            // stops the write.
            if (isWirelessHeadset || isChargeStation || isWiredHeadset)
            {
                PauseGate.ThrowIfDisallowed();
            }

            using (var handle = HidFileIo.OpenDevice(devicePath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (isWirelessHeadset || isChargeStation || isWiredHeadset)
                {
                    PauseGate.ThrowIfDisallowed();
                }

                HidFileIo.WriteReport(handle, packet);
                // onSent runs only after WriteReport returns. If the write throws, the caller's
                // reportSent stays false.
                onSent?.Invoke();
            }

            stream.ReadTimeout = 250;
            // The read buffer is at least as long as the request payload, even if the declared
            // input length is smaller.
            var readLength = Math.Max(device.GetMaxInputReportLength(), batteryPayload.Length);
            var pollStopwatch = Stopwatch.StartNew();
            var attempt = 0;
            // Each pass performs one bounded read, then sleeps up to 50 ms if time remains. With
            // the default 3000 ms, that is roughly ten reads of up to 250 ms each when nothing
            // arrives.
            while (pollStopwatch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each read waits at most 250 ms and never past the deadline, with a floor of 1
                // ms. Example: at 2900 ms elapsed of 3000, the timeout is min(250, 100) = 100. At
                // 2999 ms elapsed, it is 1.
                stream.ReadTimeout = Math.Min(250, Math.Max(1, timeoutMilliseconds - (int)pollStopwatch.ElapsedMilliseconds));
                attempt++;
                // A fresh buffer each attempt keeps bytes from a longer earlier report out of a
                // shorter later one.
                var buffer = new byte[readLength];
                try
                {
                    var bytesRead = stream.Read(buffer, 0, buffer.Length);
                    if (bytesRead <= 0)
                    {
                        Logger.Debug(
                          $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.OperationLabel()}{operation}"
                        + $"{StringTable.EmptyReadAttemptLabel()}{attempt}"
                        + $"{StringTable.PathSuffixLabel()}{devicePath}");
                    }
                    else
                    {
                        var response = buffer.Take(bytesRead).ToArray();
                        Logger.Debug(
                          $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.ReadAttemptLabel()}{attempt}"
                        + $"{StringTable.LengthLabel()}{bytesRead}"
                        + $"{StringTable.HexLabel()}{FormatHex(response)}"
                        + $"{StringTable.PathSuffixLabel()}{devicePath}");

                        // The first report that parses ends the poll. The parsed reading is kept
                        // in batteryInfo.
                        if (TryParseBatteryReport(device.ProductID, response, out batteryInfo, out var offset, out var message))
                        {
                            Logger.Debug(
                              $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.ParsedAttemptLabel()}{attempt}"
                            + $"{StringTable.OffsetLabel()}{offset}"
                            + $"{StringTable.ListSeparator()}{GetBatteryDiagnosticText(batteryInfo)}"
                            + $"{StringTable.PathSuffixLabel()}{runtimeState.DevicePath}");
                            return true;
                        }

                        Logger.Debug(
                          $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.UnparsedAttemptLabel()}{attempt}"
                        + $"{StringTable.ReasonLabel()}{message}"
                        + $"{StringTable.PathSuffixLabel()}{devicePath}");
                    }
                }
                catch (TimeoutException)
                {
                    // A read timeout is an expected outcome while polling. It is only logged, and
                    // the loop goes on until the overall deadline.
                    Logger.Debug(
                      $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.OperationLabel()}{operation}"
                    + $"{StringTable.TimeoutAttemptLabel()}{attempt}"
                    + $"{StringTable.ReadTimeoutLabel()}{stream.ReadTimeout}"
                    + $"{StringTable.PathSuffixLabel()}{devicePath}");
                }

                // No sleep once the deadline has passed, so the loop exits right after the last
                // read.
                if (pollStopwatch.ElapsedMilliseconds < timeoutMilliseconds)
                {
                    Thread.Sleep(Math.Min(50, Math.Max(1, timeoutMilliseconds - (int)pollStopwatch.ElapsedMilliseconds)));
                }
            }

            // Reached only when the deadline expires without any report parsing.
            Logger.Warn(
              $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.OperationLabel()}{operation}"
            + $"{StringTable.NoResponseLabel()}{3000}"
            + $"{StringTable.PathSuffixLabel()}{devicePath}");
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn(
              $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.PollFailedLabel()}{device.GetMaxOutputReportLength()}"
            + $"{StringTable.ErrorLabel()}{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 通过 HidStream 写入（输出或 Feature 报告）后读取一次响应
    /// </summary>
    private static bool TryWriteStreamAndRead(
      HidDevice device,
      HidStream stream,
      string probeId,
      DeviceState runtimeState,
      string transport,
      byte[] batteryPayload,
      Action<HidStream> write,
      out BatteryReading batteryInfo)
    {
        // Sends the request through the stream itself using the supplied action (Write or
        // SetFeature), then performs one read with the timeout the caller set. The payload is not
        // padded on this path.
        batteryInfo = default;

        try
        {
            Logger.Debug(
              $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.StreamWriteLabel()}{transport}"
            + $"{StringTable.SizeLabel()}{batteryPayload.Length}"
            + $"{StringTable.HexLabel()}{FormatHex(batteryPayload)}");
            write(stream);

            // At least 64 bytes, as in TryWriteFileAndRead.
            var buffer = new byte[Math.Max(device.GetMaxInputReportLength(), 64)];
            var bytesRead = stream.Read(buffer, 0, buffer.Length);
            if (bytesRead <= 0)
            {
                Logger.Warn(
                  $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.StreamEmptyReadLabel()}{transport}"
                + $"{StringTable.BytesReadLabel()}{bytesRead}");
                return false;
            }

            var response = buffer.Take(bytesRead).ToArray();
            Logger.Debug(
              $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.StreamReadLabel()}{transport}"
            + $"{StringTable.LengthLabel()}{bytesRead}"
            + $"{StringTable.HexLabel()}{FormatHex(response)}");

            if (!TryParseBatteryReport(device.ProductID, response, out batteryInfo, out var offset, out var message))
            {
                Logger.Warn(
                  $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.StreamParseFailedLabel()}{transport}"
                + $"{StringTable.ListSeparator()}{message}");
                return false;
            }

            Logger.Debug(
              $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.StreamParsedLabel()}{transport}"
            + $"{StringTable.OffsetLabel()}{offset}"
            + $"{StringTable.ListSeparator()}{GetBatteryDiagnosticText(batteryInfo)}"
            + $"{StringTable.PathSuffixLabel()}{runtimeState.DevicePath}");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn(
              $"{StringTable.ProbeLogPrefix()}{probeId}{StringTable.StreamFailedLabel()}{transport}"
            + $"{StringTable.ErrorLabel()}{ex.Message}");
            return false;
        }
    }
    #endregion

    #region 报告解析
    /// <summary>
    /// Chooses the parser by product ID, in the order shown. The named IDs are checked before
    /// IsKnownProduct, and anything else falls to the generic parser. offset tells whether the
    /// report matched at index 0 or 1. message holds the failure reason for the probe logs.
    /// </summary>
    private static bool TryParseBatteryReport(
      int productId,
      byte[] response,
      out BatteryReading batteryInfo,
      out int offset,
      out string message)
    {
        if (productId == 0x12C2)
        {
            batteryInfo = default;
            // The 0x12C2 parser supplies both a percent and a separate level. The status byte is
            // fixed at 0 and the device is always reported as connected and not charging.
            if (!HeadsetProtocol.TryParseLevelReport(response, out var percent, out var level, out offset, out message))
            {
                return false;
            }

            batteryInfo = new BatteryReading(
              percent, level, 0, StringTable.WiredHeadsetStatusName(), StringTable.ConnectedStatus(), false, -1, -1, -1);
            return true;
        }

        if (productId == 0x12AD)
        {
            batteryInfo = default;
            // The 0x12AD parser returns only a percent, so the offset is set to 0 here and the
            // percent doubles as the level.
            offset = 0;
            if (!HeadsetProtocol.TryParseBatteryReport(response, out var percent, out message))
            {
                return false;
            }

            batteryInfo = new BatteryReading(
              percent, percent, 0, StringTable.ChargeStationStatusName(), StringTable.ConnectedStatus(), false, -1, -1, -1);
            return true;
        }

        if (productId == 0x2290)
        {
            batteryInfo = default;
            // For 0x2290 the parser's charging flag alone selects the status and connection texts,
            // and its status byte is kept as is.
            if (!HeadsetProtocol.TryParseStatusReport(
                  response, out var percent, out var statusByte, out var isCharging, out offset, out message))
            {
                return false;
            }

            batteryInfo = new BatteryReading(
              percent,
              percent,
              statusByte,
              isCharging ? StringTable.ChargingStatus() : StringTable.NotChargingStatus(),
              isCharging ? StringTable.ChargingConnection() : StringTable.ConnectedStatus(),
              isCharging,
              -1,
              -1,
              -1);
            return true;
        }

        if (productId == 0x220E)
        {
            batteryInfo = default;
            if (!HeadsetProtocol.TryParseIndexedReport(
                  response, out var percent, out var statusByte, out var isCharging, out offset, out message))
            {
                return false;
            }

            // Level is the raw byte two past the offset the parser returned, while Percent is the
            // parser's value. The status is charging when the flag is set, not charging when the
            // status byte is 3, and unknown otherwise.
            batteryInfo = new BatteryReading(
              percent,
              response[offset + 2],
              statusByte,
              isCharging
                  ? StringTable.ChargingStatus()
                  : statusByte == 3 ? StringTable.NotChargingStatus() : StringTable.UnknownChargeStatus(),
              isCharging ? StringTable.ChargingConnection() : StringTable.ConnectedStatus(),
              isCharging,
              -1,
              -1,
              -1);
            Logger.Debug(StringTable.IndexedReadingPrefix() + GetBatteryDiagnosticText(batteryInfo));
            return true;
        }

        if (productId == 0x1848)
        {
            return TryParseLevelFlagReport(response, out batteryInfo, out offset, out message);
        }

        if (productId == 0x22A1)
        {
            return TryParseStatusCodeReport(response, out batteryInfo, out offset, out message);
        }

        if (HeadsetProtocol.IsKnownProduct(productId))
        {
            return TryParseDualReport(productId, response, out batteryInfo, out offset, out message);
        }

        return TryParseGenericReport(productId, response, out batteryInfo, out offset, out message);
    }

    /// <summary>
    /// Accepts reports whose five header bytes start at index 0 or 1, the latter allowing a leading
    /// byte before the header. The first offset whose header matches decides the result, and a bad
    /// level or status there fails without trying the other offset. Example: a 17-byte report with
    /// the header at index 1 fails the header test at 0, then passes the length test at 1 (17 &gt;
    /// 16) and reads the level from index 7.
    /// </summary>
    private static bool TryParseGenericReport(
      int productId,
      byte[] response,
      out BatteryReading batteryInfo,
      out int offset,
      out string message)
    {
        batteryInfo = default;
        offset = -1;
        message = string.Empty;

        foreach (var start in new[] { 0, 1 })
        {
            // The length check comes first, so HasBatteryReportHeader and the reads at start + 6
            // and start + 15 stay inside the array.
            if (response.Length <= start + 15 || !HasBatteryReportHeader(productId, response, start))
            {
                continue;
            }

            int level = response[start + 6];
            // Only levels 0 through 8 are accepted. HeadsetProtocol.ToPercent converts them to a
            // percent, and the raw level is kept in Level.
            if (level < 0 || level > 8)
            {
                message = $"{StringTable.LevelOutOfRangeLabel()}{level}{StringTable.OffsetLabel()}{start}";
                return false;
            }

            var statusByte = response[start + 15];
            // The status byte must map through TryMapStatusByte (values 1, 2 or 8). Any other
            // value fails the whole parse.
            if (!TryMapStatusByte(statusByte, out var connectionStatus, out var isCharging, out var statusName))
            {
                message =
                    $"{StringTable.UnknownStatusByteLabel()}{statusByte.ToString(StringTable.HexByteFormat())}"
                  + $"{StringTable.OffsetLabel()}{start}";
                return false;
            }

            batteryInfo = new BatteryReading(
              HeadsetProtocol.ToPercent(level), level, statusByte, statusName, connectionStatus, isCharging, -1, -1, -1);
            offset = start;
            return true;
        }

        // The failure message shows up to the first 6 bytes, or the whole response when it is
        // shorter than 5 bytes.
        var prefix = response.Length >= 5
            ? FormatHex(response.Take(Math.Min(response.Length, 6)).ToArray())
            : FormatHex(response);
        message = StringTable.UnrecognizedReportLabel() + GetReportModelName(productId)
                + StringTable.DataPrefixLabel() + prefix;
        return false;
    }

    /// <summary>
    /// Looks for header 0xD2 at index 0 or 1, with the level byte right after it.
    /// HeadsetProtocol.DecodeLevelByte turns the raw byte into the percent, and an
    /// ArgumentOutOfRangeException from it is reported as a parse failure. The raw byte is kept as
    /// Level.
    /// </summary>
    private static bool TryParseLevelFlagReport(
      byte[] response,
      out BatteryReading batteryInfo,
      out int offset,
      out string message)
    {
        batteryInfo = default;
        offset = -1;
        message = string.Empty;

        foreach (var start in new[] { 0, 1 })
        {
            if (response.Length <= start + 1 || response[start] != 0xD2)
            {
                continue;
            }

            int rawLevel = response[start + 1];
            int percent;
            try
            {
                percent = HeadsetProtocol.DecodeLevelByte(rawLevel);
            }
            catch (ArgumentOutOfRangeException)
            {
                message = $"{StringTable.InvalidLevelByteLabel()}{rawLevel}{StringTable.OffsetLabel()}{start}";
                return false;
            }

            // Only the top bit (0x80) goes into StatusByte. A clear bit reads as not charging. A
            // set bit reads as charging only when IsValidStatusFlag accepts the raw byte, and as
            // unknown otherwise, while the charging flag itself comes only from IsValidStatusFlag.
            var isCharging = HeadsetProtocol.IsValidStatusFlag(rawLevel);
            batteryInfo = new BatteryReading(
              percent,
              rawLevel,
              (byte)(rawLevel & 0x80),
              (rawLevel & 0x80) == 0
                  ? StringTable.NotChargingFlagStatus()
                  : isCharging ? StringTable.ChargingFlagStatus() : StringTable.UnknownFlagStatus(),
              isCharging ? StringTable.ChargingConnection() : StringTable.ConnectedStatus(),
              isCharging,
              -1,
              -1,
              -1);
            offset = start;
            return true;
        }

        var prefix = FormatHex(response.Take(Math.Min(response.Length, 3)).ToArray());
        message = StringTable.UnrecognizedReportLabel() + GetReportModelName(0x1848)
                + StringTable.DataPrefixLabel() + prefix;
        return false;
    }

    /// <summary>
    /// Looks for header 0xB0 at index 0 or 1, with the percent two bytes later and the status code
    /// three bytes later. Example: bytes B0 ?? 55 01 give 0x55 = 85 % and charging. Status 3 means
    /// not charging, and any other code fails.
    /// </summary>
    private static bool TryParseStatusCodeReport(
      byte[] response,
      out BatteryReading batteryInfo,
      out int offset,
      out string message)
    {
        batteryInfo = default;
        offset = -1;
        message = string.Empty;

        foreach (var start in new[] { 0, 1 })
        {
            // At least four bytes from the start offset are required before the percent and status
            // are read.
            if (response.Length <= start + 3 || response[start] != 0xB0)
            {
                continue;
            }

            int percent = response[start + 2];
            // A percent above 100 fails the parse instead of being clamped.
            if (percent < 0 || percent > 100)
            {
                message = $"{StringTable.PercentOutOfRangeLabel()}{percent}{StringTable.OffsetLabel()}{start}";
                return false;
            }

            var statusByte = response[start + 3];
            bool isCharging;
            string statusName;
            string connectionStatus;
            switch (statusByte)
            {
                case 1:
                    isCharging = true;
                    statusName = StringTable.ChargingStatus();
                    connectionStatus = StringTable.ChargingConnection();
                    break;
                case 3:
                    isCharging = false;
                    statusName = StringTable.NotChargingStatus();
                    connectionStatus = StringTable.ConnectedStatus();
                    break;
                default:
                    message =
                        $"{StringTable.UnknownStatusCodeLabel()}{statusByte.ToString(StringTable.HexByteFormat())}"
                      + $"{StringTable.OffsetLabel()}{start}";
                    return false;
            }

            batteryInfo = new BatteryReading(
              percent, percent, statusByte, statusName, connectionStatus, isCharging, -1, -1, -1);
            offset = start;
            return true;
        }

        var prefix = FormatHex(response.Take(Math.Min(response.Length, 4)).ToArray());
        message = StringTable.UnrecognizedReportLabel() + GetReportModelName(0x22A1)
                + StringTable.DataPrefixLabel() + prefix;
        return false;
    }

    /// <summary>
    /// Two layouts share this parser. 0x230C expects header 0xB7 followed by left, right and case
    /// bytes and is always reported as charging with status byte 2. Every other product expects
    /// header 0xB0 with left and right at start + 5 and start + 6, has no case value (-1), and is
    /// reported as discharging with status byte 8. Example: B0 ?? ?? ?? ?? 32 28 gives left 50,
    /// right 40 and combined 40.
    /// </summary>
    private static bool TryParseDualReport(
      int productId,
      byte[] response,
      out BatteryReading batteryInfo,
      out int offset,
      out string message)
    {
        batteryInfo = default;
        offset = -1;
        message = string.Empty;
        var isPrimary = productId == 0x230C;
        var header = isPrimary ? (byte)0xB7 : (byte)0xB0;
        var minOffset = isPrimary ? 3 : 6;

        foreach (var start in new[] { 0, 1 })
        {
            // minOffset equals the highest index read for each layout, so the strict length test
            // keeps every read in bounds.
            if (response.Length <= start + minOffset || response[start] != header)
            {
                continue;
            }

            int leftBattery = isPrimary ? response[start + 1] : response[start + 5];
            int rightBattery = isPrimary ? response[start + 2] : response[start + 6];
            var caseBattery = isPrimary ? response[start + 3] : -1;

            if (leftBattery < 0 || leftBattery > 100)
            {
                message = $"{StringTable.LeftOutOfRangeLabel()}{leftBattery}{StringTable.OffsetLabel()}{start}";
                return false;
            }

            if (rightBattery < 0 || rightBattery > 100)
            {
                message = $"{StringTable.RightOutOfRangeLabel()}{rightBattery}{StringTable.OffsetLabel()}{start}";
                return false;
            }

            // The case value is checked against the upper bound only. For 0x230A it is always -1.
            if (caseBattery > 100)
            {
                message = $"{StringTable.CaseOutOfRangeLabel()}{caseBattery}{StringTable.OffsetLabel()}{start}";
                return false;
            }

            // The combined percent is the lower side. The HasMultiBatteryDetail check on the
            // result then sends the reading down the per-side report path.
            var combined = GetLowestBattery(leftBattery, rightBattery);
            if (combined < 0)
            {
                message =
                    $"{StringTable.NoValidBatteryLabel()}{leftBattery}{StringTable.RightValueLabel()}{rightBattery}"
                  + $"{StringTable.OffsetLabel()}{start}";
                return false;
            }

            var statusByte = isPrimary ? (byte)2 : (byte)8;
            var statusName = isPrimary ? StringTable.ChargingStatus() : StringTable.DischargingStatus();
            var connectionStatus = isPrimary ? StringTable.ChargingConnection() : StringTable.ConnectedStatus();
            batteryInfo = new BatteryReading(
              combined, combined, statusByte, statusName, connectionStatus, isPrimary, leftBattery, rightBattery, caseBattery);
            offset = start;
            return true;
        }

        var prefix = FormatHex(response.Take(Math.Min(response.Length, 4)).ToArray());
        message = StringTable.UnrecognizedReportLabel() + GetReportModelName(productId)
                + StringTable.DataPrefixLabel() + prefix;
        return false;
    }

    /// <summary>
    /// Compares the first five bytes at start against a fixed header. 0x12E0 swaps the third and
    /// fourth header bytes relative to all other products. The caller has already ensured the array
    /// reaches start + 15.
    /// </summary>
    private static bool HasBatteryReportHeader(int productId, byte[] response, int start)
    {
        if (productId == 0x12E0)
        {
            return response[start] == 6 && response[start + 1] == 0xB0 && response[start + 2] == 1 &&
                   response[start + 3] == 0 && response[start + 4] == 1;
        }

        return response[start] == 6 && response[start + 1] == 0xB0 && response[start + 2] == 0 &&
               response[start + 3] == 1 && response[start + 4] == 1;
    }

    /// <summary>
    /// Used only to name the model in parse-failure messages. Several product IDs share the same
    /// wireless-headset name.
    /// </summary>
    private static string GetReportModelName(int productId)
    {
        return productId switch
        {
            0x12C2 => StringTable.WiredHeadsetModel(),
            0x12AD => StringTable.ChargeStationModel(),
            0x220E => StringTable.WirelessHeadsetModel(),
            0x1848 => StringTable.LegacyHeadsetModel(),
            0x22A1 => StringTable.WirelessHeadsetModel(),
            0x230A => StringTable.WirelessHeadsetModel(),
            0x230C => StringTable.DualHeadsetModel(),
            0x12E0 => StringTable.EarbudsModel(),
            _ => StringTable.UnknownModel()
        };
    }

    /// <summary>
    /// Maps the generic report's status byte: 1 is offline, 2 is charging, and 8 is connected but
    /// discharging. Any other value returns false, and TryParseGenericReport then rejects the
    /// report.
    /// </summary>
    private static bool TryMapStatusByte(
      byte statusByte,
      out string connectionStatus,
      out bool isCharging,
      out string statusName)
    {
        connectionStatus = StringTable.ConnectedStatus();
        isCharging = false;
        statusName = string.Empty;

        switch (statusByte)
        {
            case 1:
                connectionStatus = StringTable.OfflineConnection();
                statusName = StringTable.OfflineStatus();
                return true;
            case 2:
                connectionStatus = StringTable.ChargingConnection();
                isCharging = true;
                statusName = StringTable.ChargingStatus();
                return true;
            case 8:
                connectionStatus = StringTable.ConnectedStatus();
                statusName = StringTable.DischargingStatus();
                return true;
            default:
                return false;
        }
    }
    #endregion

    #region 辅助方法
    /// <summary>
    /// Picks the first name that applies, in a fixed order: wired headset, charge station, wireless
    /// headset, indexed headset, then known dual-interface products. Only after those does a
    /// non-empty product string from the device win, unless it equals the generic product name.
    /// 0x1848 and 0x22A1 fall back to their fixed names only when no such product string exists.
    /// </summary>
    private static string GetDisplayName(IReadOnlyList<HidDevice> devices)
    {
        if (devices.Any(device => device.ProductID == 0x12C2))
        {
            return StringTable.WiredHeadsetName();
        }

        if (devices.Any(device => device.ProductID == 0x12AD))
        {
            return StringTable.ChargeStationName();
        }

        if (devices.Any(device => device.ProductID == 0x2290))
        {
            return StringTable.WirelessHeadsetName();
        }

        if (devices.Any(device => device.ProductID == 0x220E))
        {
            return StringTable.IndexedHeadsetName();
        }

        if (devices.Any(device => HeadsetProtocol.IsKnownProduct(device.ProductID)))
        {
            return StringTable.DualHeadsetName();
        }

        foreach (var device in devices)
        {
            var productName = device.GetProductName();
            if (!string.IsNullOrWhiteSpace(productName) && !string.Equals(
                  productName,
                  StringTable.GenericProductName(),
                  StringComparison.OrdinalIgnoreCase))
            {
                return productName;
            }
        }

        if (devices.Any(device => device.ProductID == 0x1848))
        {
            return StringTable.LegacyHeadsetName();
        }

        if (devices.Any(device => device.ProductID == 0x22A1))
        {
            return StringTable.StatusHeadsetName();
        }

        return StringTable.UnknownDeviceName();
    }

    /// <summary>
    /// Inputs must be strictly longer than these values. For example, 0x12C2 needs at least 64
    /// bytes of input and a generic product at least 16, which matches the generic parser reading
    /// index start + 15.
    /// </summary>
    private static int GetExpectedBatteryPacketMinLength(int productId)
    {
        return productId switch
        {
            0x12C2 => 63,
            0x2290 => 63,
            0x1848 => 1,
            0x22A1 => 3,
            0x220E => 3,
            0x12AD => 30,
            0x230A => 6,
            0x230C => 3,
            _ => 15,
        };
    }

    /// <summary>
    /// Negative sides count as missing. Example: (-1, 40) gives 40, (70, 65) gives 65, and (-1, -1)
    /// gives -1.
    /// </summary>
    private static int GetLowestBattery(int leftBattery, int rightBattery)
    {
        var levels = new List<int>(2);
        if (leftBattery >= 0)
        {
            levels.Add(leftBattery);
        }

        if (rightBattery >= 0)
        {
            levels.Add(rightBattery);
        }

        return levels.Count != 0 ? levels.Min() : -1;
    }

    /// <summary>
    /// The 0x230A levels are rejected only when both sides read 0 while the 0x230C reading has at
    /// least one positive side. Any other pair, including a single zero side, keeps the 0x230A
    /// values.
    /// </summary>
    private static bool PreferSecondaryLevels(BatteryReading secondaryInfo, BatteryReading primaryInfo)
    {
        var secondaryZeroed = secondaryInfo.LeftBattery == 0 && secondaryInfo.RightBattery == 0 &&
                              HasPositiveBattery(primaryInfo);
        return !secondaryZeroed;
    }

    private static bool HasPositiveBattery(BatteryReading batteryInfo)
    {
        return batteryInfo.LeftBattery > 0 || batteryInfo.RightBattery > 0;
    }

    /// <summary>
    /// Formats a reading for debug logs. Multi-side readings list left, right and case, showing the
    /// not-available text for a negative case value. Single readings list percent and level
    /// instead.
    /// </summary>
    private static string GetBatteryDiagnosticText(BatteryReading batteryInfo)
    {
        if (batteryInfo.HasMultiBatteryDetail)
        {
            var caseText = batteryInfo.CaseBattery < 0
                ? StringTable.NotAvailableText()
                : $"{batteryInfo.CaseBattery}{StringTable.PercentSuffix()}";
            return $"{StringTable.MultiReadingPrefix()}{batteryInfo.Percent}"
                 + $"{StringTable.LeftValueLabel()}{batteryInfo.LeftBattery}"
                 + $"{StringTable.RightReadingLabel()}{batteryInfo.RightBattery}"
                 + $"{StringTable.CaseLabel()}{caseText}"
                 + $"{StringTable.StatusByteLabel()}{batteryInfo.StatusByte.ToString(StringTable.HexByteFormat())}"
                 + $"{StringTable.StatusNameLabel()}{batteryInfo.StatusName}{StringTable.StringAt687()}";
        }

        return $"{StringTable.ReadingPrefix()}{batteryInfo.Percent}"
             + $"{StringTable.LevelLabel()}{batteryInfo.Level}"
             + $"{StringTable.StatusByteLabel()}{batteryInfo.StatusByte.ToString(StringTable.HexByteFormat())}"
             + $"{StringTable.StatusNameLabel()}{batteryInfo.StatusName}{StringTable.StringAt687()}";
    }

    /// <summary>
    /// BitConverter gives "0A-1B", which becomes "0A 1B". An empty array yields an empty string.
    /// </summary>
    private static string FormatHex(byte[] bytes)
    {
        return BitConverter.ToString(bytes).Replace('-', ' ');
    }
    #endregion
}
