/*
 * Enumerates HID interfaces for one vendor ID, groups them into logical devices and reads their
 * battery levels for the host context. Wireless mice get one entry per physical device key, and
 * receiver compartments get one entry per physical key plus a mouse or keyboard role. Both public
 * entry points first resolve device GUIDs asynchronously and then run a synchronous scan on the
 * thread pool. ResolveCurrentCandidates builds the current set, RemoveMissingDevices drops cached
 * devices that have gone, GetOrUpdateDevice caches each entry, and TryQueryBattery tries its HID
 * paths in score order. The _devices cache, shared under _sync, keeps the preferred path and
 * resolved descriptor between scans.
 */
using Core;
using UsbCapture;
using BatteryProtocol;
using Localization;
using HidSharp;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;

namespace Plugins
{
    /// <summary>
    /// ROG 无线鼠标 / Omni 接收器电量 provider:枚举 HID 候选,读取电量并上报给宿主。
    /// </summary>
    public sealed class BatteryProvider : IBatteryProvider, IDisposable
    {
        /// <summary>
        /// Used for every HID enumeration and in every registration and registry update sent to the
        /// host.
        /// </summary>
        private const int VendorId = 0x0B05;
        /// <summary>
        /// When a device with this product ID is unavailable, PublishUnavailable sends a three-part
        /// report (left, right, case) of -1 values instead of a single level.
        /// </summary>
        private const ushort MultiBatteryProductId = 0x1CAC;

        public string Name => StringTable.ProviderName();

        public BatteryProvider()
        {
        }

        /// <summary>
        /// Guards only the _devices dictionary; the DeviceState objects handed out under the lock
        /// are then changed outside it by the scan loops.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Keyed by DeviceId with case-insensitive comparison, matching every other key comparison
        /// in this class, so IDs that differ only in case share one state.
        /// </summary>
        private readonly Dictionary<string, DeviceState> _devices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the context from the most recent call to either entry point; RemoveMissingDevices
        /// sends removals to it, not to the context of the scan that found the removal.
        /// </summary>
        private IBatteryProviderContext? _currentContext;

        /// <inheritdoc />
        public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        {
            // 保存 context 用于设备移除时通知
            _currentContext = context;

            // The GUID lookup is awaited before Task.Run; its map is later passed to
            // DeviceScanner.ResolveDeviceKey to group HID interfaces by physical key.
            Dictionary<string, Guid> deviceHandles = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            // The scan does blocking HID I/O, so it runs on the thread pool; if the token is
            // already cancelled, the task is cancelled before the work starts.
            await Task.Run(
                () => RunScan(context, deviceHandles, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
        {
            // 保存 context 用于设备移除时通知
            _currentContext = context;

            Dictionary<string, Guid> deviceHandles = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            await Task.Run(
                () => RunScanAndPublish(context, deviceHandles, batteryRound, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Registration pass: it registers every current candidate with the host, and for devices
        /// not yet shown it publishes only an unavailable placeholder, never a battery value. Once
        /// UiReported is set, later calls skip the query for that device.
        /// </summary>
        private void RunScan(
            IBatteryProviderContext context,
            Dictionary<string, Guid> deviceHandles,
            CancellationToken cancellationToken)
        {
            try
            {
                // Candidates are resolved before removal so that removal compares against this
                // scan's set.
                Dictionary<string, DeviceEntry> candidates = ResolveCurrentCandidates(deviceHandles, cancellationToken);
                RemoveMissingDevices(candidates.Keys);

                // Ordering by DeviceId keeps registration and publishing order the same from scan
                // to scan.
                foreach (DeviceEntry candidate in candidates.Values.OrderBy(entry => entry.DeviceId, StringComparer.OrdinalIgnoreCase))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // PauseGate signals through PauseBlockedException, which both catch filters
                    // below let propagate to the caller, unlike cancellation and other errors.
                    PauseGate.ThrowIfDisallowed();

                    // A compartment entry uses its role suffix as the role key; every mouse entry
                    // shares the mouse role key.
                    string roleKey = candidate.IsOmni
                        ? (candidate.RoleSuffix ?? StringTable.MouseRoleKey())
                        : StringTable.MouseRoleKey();
                    // Compartments are matched by physical key plus role and carry no model key;
                    // mice are matched by model, which is their display name.
                    context.RegisterDevice(new DeviceRegistration
                    {
                        PluginId = HeadsetPlugin.Descriptor.Id,
                        Source = DeviceSource.Rog,
                        PhysicalKey = candidate.PhysicalKey,
                        VendorId = VendorId,
                        ProductId = candidate.ProductId,
                        RoleKey = roleKey,
                        ModelKey = candidate.IsOmni ? null : candidate.DisplayName,
                        CandidateDeviceId = candidate.DeviceId,
                        CandidateDisplayName = candidate.DisplayName,
                        MatchType = candidate.IsOmni ? MatchKind.PhysicalRole : MatchKind.Model
                    });

                    // Registration comes before the state lookup, so a candidate is registered
                    // even on the scan that first caches it.
                    DeviceState device = GetOrUpdateDevice(candidate);
                    EnsureProductTitleLogged(context, device);
                    // EnsureProductTitleLogged may have just set this flag for a compartment whose
                    // name the host resolved, which skips the query on this pass.
                    if (device.UiReported)
                    {
                        continue;
                    }

                    // For mice, HasProtocolValue and IsAvailableNow both return true, so a mouse
                    // gets a placeholder whether or not the read succeeds. A compartment reaching
                    // here has UiReported false, so it gets a placeholder only when the read
                    // returns a battery of 0 or more.
                    if (TryQueryBattery(candidate, device, out BatteryReading result))
                    {
                        if (HasProtocolValue(device, result))
                        {
                            PublishUnavailable(context, device);
                            device.UiReported = true;
                        }
                        else
                        {
                            Logger.Debug($"{SourceToString(device.IsOmni)}{StringTable.GetString12806()}{device.DisplayName}{StringTable.LogIdLabel()}{device.DeviceId}");
                        }
                    }
                    else if (IsAvailableNow(device))
                    {
                        PublishUnavailable(context, device);
                        device.UiReported = true;
                    }
                    else
                    {
                        // Compartments reach this branch whenever no interface returned a status,
                        // because UiReported is false at this point.
                        Logger.Debug($"{SourceToString(device.IsOmni)}{StringTable.GetString12807()}{device.DisplayName}{StringTable.LogIdLabel()}{device.DeviceId}");
                    }
                }
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
            {
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // Any other error ends the whole pass after logging, and devices later in the
                // order are not handled this round.
                Logger.Error(StringTable.GetString12808() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Value pass: the same enumeration as RunScan, but without registration and without the
        /// UiReported skip, so every current device is queried on each call.
        /// </summary>
        private void RunScanAndPublish(
            IBatteryProviderContext context,
            Dictionary<string, Guid> deviceHandles,
            int batteryRound,
            CancellationToken cancellationToken)
        {
            try
            {
                Dictionary<string, DeviceEntry> candidates = ResolveCurrentCandidates(deviceHandles, cancellationToken);
                RemoveMissingDevices(candidates.Keys);

                foreach (DeviceEntry candidate in candidates.Values.OrderBy(entry => entry.DeviceId, StringComparer.OrdinalIgnoreCase))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    DeviceState device = GetOrUpdateDevice(candidate);
                    EnsureProductTitleLogged(context, device);

                    // A successful read publishes real values. A failed read publishes a
                    // placeholder for mice and for compartments already shown. A compartment never
                    // shown that has no battery value, or whose read fails, is only logged.
                    if (TryQueryBattery(candidate, device, out BatteryReading result))
                    {
                        if (HasProtocolValue(device, result))
                        {
                            // The host is told which battery round produced a value before the value
                            // itself is applied.
                            context.NotifyBatteryLevel(device.DeviceId, batteryRound);
                            PublishBatteryResult(context, device, result);
                            device.UiReported = true;
                        }
                        else
                        {
                            Logger.Debug($"{SourceToString(device.IsOmni)}{StringTable.GetString12809()}{device.DisplayName}{StringTable.LogIdLabel()}{device.DeviceId}");
                        }
                    }
                    else if (IsAvailableNow(device))
                    {
                        // The round is reported for placeholders too, before the placeholder is
                        // published.
                        context.NotifyBatteryLevel(device.DeviceId, batteryRound);
                        PublishUnavailable(context, device);
                        device.UiReported = true;
                    }
                    else
                    {
                        Logger.Debug($"{SourceToString(device.IsOmni)}{StringTable.GetString12810()}{device.DisplayName}{StringTable.LogIdLabel()}{device.DeviceId}");
                    }
                }
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
            {
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // As in RunScan, a non-cancellation error stops the rest of this round after
                // logging.
                Logger.Error(StringTable.GetString12811() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Mouse entries are written first and compartment entries second, so if both produce the
        /// same DeviceId the compartment entry overwrites the mouse entry.
        /// </summary>
        private Dictionary<string, DeviceEntry> ResolveCurrentCandidates(
            IReadOnlyDictionary<string, Guid> deviceHandles,
            CancellationToken cancellationToken)
        {
            Dictionary<string, DeviceEntry> result = new(StringComparer.OrdinalIgnoreCase);

            foreach (DeviceEntry candidate in QueryOfficialWirelessMouseCandidates(deviceHandles, cancellationToken))
            {
                result[candidate.DeviceId] = candidate;
            }

            foreach (DeviceEntry candidate in QueryOmniCompartmentCandidates(cancellationToken))
            {
                result[candidate.DeviceId] = candidate;
            }

            return result;
        }

        /// <summary>
        /// Collects interfaces from three product-ID lists. The first and third lists only use IDs
        /// whose catalog definition is marked wireless, while the second wraps every ID in a
        /// generic mouse definition. Interfaces from the first two lists must pass the interface
        /// path check; the third needs only USB and a path. One interface can appear several times
        /// with different definitions.
        /// </summary>
        private static IEnumerable<DeviceEntry> QueryOfficialWirelessMouseCandidates(
            IReadOnlyDictionary<string, Guid> deviceHandles,
            CancellationToken cancellationToken)
        {
            DeviceList deviceList = DeviceList.Local;
            List<HidCandidate> candidates = [];

            foreach (ushort pid in DeviceCatalog2.GetWirelessProductIds())
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                if (DeviceCatalog2.IsSupportedProduct(pid))
                {
                    continue;
                }

                DeviceDefinition? deviceInfo = DeviceCatalog2.FindWirelessDefinition(pid);
                if (!deviceInfo.HasValue || !deviceInfo.Value.IsWireless)
                {
                    continue;
                }

                foreach (HidDevice device in deviceList.GetHidDevices(VendorId, pid))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    if (IsCandidate(device, requireInputCapability: true))
                    {
                        candidates.Add(new HidCandidate(device, deviceInfo.Value));
                    }
                }
            }

            foreach (ushort pid in DeviceCatalog2.GetProductIds())
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                DeviceDefinition deviceInfo = CreateUnknownMouseInfo(pid);

                foreach (HidDevice device in deviceList.GetHidDevices(VendorId, pid))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    if (IsCandidate(device, requireInputCapability: true))
                    {
                        candidates.Add(new HidCandidate(device, deviceInfo));
                    }
                }
            }

            foreach (ushort pid in DeviceCatalog2.GetWiredProductIds())
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                DeviceDefinition? deviceInfo = DeviceCatalog2.FindWiredDefinition(pid);
                if (!deviceInfo.HasValue || !deviceInfo.Value.IsWireless)
                {
                    continue;
                }

                foreach (HidDevice device in deviceList.GetHidDevices(VendorId, pid))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    if (IsCandidate(device, requireInputCapability: false))
                    {
                        candidates.Add(new HidCandidate(device, deviceInfo.Value));
                    }
                }
            }

            // ResolveDeviceKey with the GUID map is the grouping key, so the interfaces of one
            // physical device become one entry; the results are sorted by DeviceId.
            return candidates
                .GroupBy(candidate => DeviceScanner.ResolveDeviceKey(candidate.Device, deviceHandles), StringComparer.OrdinalIgnoreCase)
                .Select(group => CreateMouseEntry(group.Key, group.ToList()))
                .OrderBy(candidate => candidate.DeviceId, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// GroupBy yields no empty groups and deduplication keeps at least one item, so ranked[0]
        /// exists. The top-scored candidate supplies the type, report ID and product ID. Without a
        /// preferred path or resolved info, scoring uses only path pattern, collection marker and
        /// report lengths, and ties go to the ordinally smaller path ignoring case.
        /// </summary>
        private static DeviceEntry CreateMouseEntry(string physicalKey, List<HidCandidate> candidates)
        {
            List<HidCandidate> ranked = DeduplicateCandidates(candidates)
                .OrderByDescending(candidate => ScoreCandidate(candidate, null, null))
                .ThenBy(candidate => candidate.Device.DevicePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
            DeviceDefinition deviceInfo = ranked[0].DeviceInfo;

            return new DeviceEntry
            {
                PhysicalKey = physicalKey,
                DeviceId = DeviceScanner.CombineKey(StringTable.MouseKeyPrefix(), physicalKey),
                DisplayName = ResolveDisplayName(ranked),
                DeviceType = deviceInfo.DeviceType,
                IsOmni = false,
                ProductId = (ushort)ranked[0].Device.ProductID,
                ReportId = deviceInfo.ReportId,
                Candidates = ranked
            };
        }

        /// <summary>
        /// Takes USB interfaces of the primary product IDs, keeps one per distinct path and
        /// classifies each by path marker into a mouse or keyboard role; paths with neither marker
        /// are dropped. Grouping by DeviceId (prefix, physical key and role) lets one physical
        /// receiver yield up to two entries.
        /// </summary>
        private static IEnumerable<DeviceEntry> QueryOmniCompartmentCandidates(CancellationToken cancellationToken)
        {
            DeviceList deviceList = DeviceList.Local;
            List<OmniCandidate> candidates = DeviceCatalog2.PrimaryProductIds
                .SelectMany(pid => deviceList.GetHidDevices(VendorId, pid))
                .Where(DeviceScanner.IsUsbDevice)
                .Where(device => !string.IsNullOrWhiteSpace(device.DevicePath))
                .GroupBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Select(TryCreateOmniCandidate)
                .Where(candidate => candidate.HasValue)
                .Select(candidate => candidate!.Value)
                .ToList();

            // The query above has already run at ToList; this loop checks cancellation and the
            // pause gate once per collected candidate before the entries are built.
            foreach (OmniCandidate _ in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
            }

            // PhysicalKey and RoleSuffix are taken from the first candidate in each group.
            return candidates
                .GroupBy(static candidate => candidate.DeviceId, StringComparer.OrdinalIgnoreCase)
                .Select(static group => CreateOmniEntry(
                    group.Key,
                    group.First().PhysicalKey,
                    group.First().RoleSuffix,
                    group.ToList()))
                .OrderBy(static candidate => candidate.DeviceId, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Works like CreateMouseEntry, except the name comes straight from the top-ranked
        /// definition and the role suffix is kept.
        /// </summary>
        private static DeviceEntry CreateOmniEntry(
            string deviceId,
            string physicalKey,
            string roleSuffix,
            List<OmniCandidate> candidates)
        {
            List<HidCandidate> ranked = DeduplicateCandidates(candidates.Select(static candidate => candidate.Candidate))
                .OrderByDescending(static candidate => ScoreCandidate(candidate, null, null))
                .ThenBy(static candidate => candidate.Device.DevicePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
            DeviceDefinition deviceInfo = ranked[0].DeviceInfo;

            return new DeviceEntry
            {
                PhysicalKey = physicalKey,
                DeviceId = deviceId,
                DisplayName = deviceInfo.Name,
                DeviceType = deviceInfo.DeviceType,
                IsOmni = true,
                ProductId = (ushort)ranked[0].Device.ProductID,
                ReportId = deviceInfo.ReportId,
                RoleSuffix = roleSuffix,
                Candidates = ranked
            };
        }

        private static string SourceToString(bool isOmni)
        {
            return isOmni
                ? StringTable.OmniSourceLabel()
                : StringTable.MouseSourceLabel();
        }

        /// <summary>
        /// Returns the cached state for the entry's DeviceId, and creates and logs it the first
        /// time. Until a read succeeds and sets ResolvedDeviceInfo, the descriptor fields are
        /// refreshed from each scan's entry; after that only TryQueryBattery changes them in this
        /// class. Candidate paths are always replaced, which can clear PreferredDevicePath.
        /// </summary>
        private DeviceState GetOrUpdateDevice(DeviceEntry candidate)
        {
            lock (_sync)
            {
                if (!_devices.TryGetValue(candidate.DeviceId, out DeviceState? device))
                {
                    device = new DeviceState(candidate.PhysicalKey, candidate.DeviceId, candidate.IsOmni)
                    {
                        DisplayName = candidate.DisplayName,
                        DeviceType = candidate.DeviceType,
                        ProductId = candidate.ProductId,
                        ReportId = candidate.ReportId,
                        RoleKey = candidate.IsOmni
                            ? (candidate.RoleSuffix ?? StringTable.MouseRoleKey())
                            : StringTable.MouseRoleKey()
                    };
                    _devices[candidate.DeviceId] = device;
                    Logger.Debug($"{SourceToString(device.IsOmni)}{StringTable.LogCacheAdded()}{device.DisplayName}{StringTable.LogIdLabel()}{device.DeviceId}{StringTable.LogPhysicalKeyLabel()}{device.PhysicalKey}");
                }

                // For example, a compartment whose reads keep failing takes the scan's name every
                // time; after one success, the name from the working definition is no longer
                // overwritten here.
                if (!device.HasResolvedDescriptor)
                {
                    device.DisplayName = candidate.DisplayName;
                    device.DeviceType = candidate.DeviceType;
                    device.ProductId = candidate.ProductId;
                    device.ReportId = candidate.ReportId;
                    device.RoleKey = candidate.IsOmni
                        ? (candidate.RoleSuffix ?? StringTable.MouseRoleKey())
                        : StringTable.MouseRoleKey();
                }

                // Blank paths and paths that repeat apart from case are dropped before the state
                // keeps the list.
                device.SetCandidatePaths([
                    .. candidate.Candidates
                        .Select(item => item.Device.DevicePath)
                        .Where(path => !string.IsNullOrWhiteSpace(path))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                ]);
                return device;
            }
        }

        /// <summary>
        /// Cached states whose IDs are not in the current set are removed under the lock; logging
        /// and the host notification happen outside it. A device that comes back is cached anew
        /// with UiReported false and no preferred path.
        /// </summary>
        private void RemoveMissingDevices(IEnumerable<string> currentDeviceIds)
        {
            HashSet<string> currentSet = currentDeviceIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            List<DeviceState> removedDevices;

            lock (_sync)
            {
                removedDevices = [.. _devices.Values.Where(device => !currentSet.Contains(device.DeviceId))];
                foreach (DeviceState removed in removedDevices)
                {
                    _ = _devices.Remove(removed.DeviceId);
                }
            }

            foreach (DeviceState removed in removedDevices)
            {
                Logger.Debug($"{SourceToString(removed.IsOmni)}{StringTable.LogDeviceRemoved()}{removed.DisplayName}{StringTable.LogIdLabel()}{removed.DeviceId}");

                // 设备已拔掉,通知上下文移除
                _currentContext?.RemoveDevice(removed.DeviceId);
            }
        }

        /// <summary>
        /// Tries the entry's interfaces in score order, now counting the preferred path and
        /// resolved definition, so the last working interface goes first. The first interface that
        /// returns a status wins and its details are written into the state. A null status or an
        /// exception other than PauseBlockedException moves on to the next interface; if none
        /// succeed, it returns false with a default result.
        /// </summary>
        private static bool TryQueryBattery(
            DeviceEntry candidateGroup,
            DeviceState device,
            out BatteryReading result)
        {
            result = default;
            List<HidCandidate> orderedCandidates = candidateGroup.Candidates
                .OrderByDescending(candidate => ScoreCandidate(candidate, device.PreferredDevicePath, device.ResolvedDeviceInfo))
                .ThenBy(candidate => candidate.Device.DevicePath, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (HidCandidate candidate in orderedCandidates)
            {
                try
                {
                    using HidBatteryConnection connection = OpenConnection(candidate.Device, candidate.DeviceInfo);
                    BatteryStatus4? status = connection.ReadBatteryStatus();
                    if (!status.HasValue)
                    {
                        Logger.Debug(
                            $"{SourceToString(candidateGroup.IsOmni)}{StringTable.StringAt610()}{candidate.DeviceInfo.Name}{StringTable.LogNoBatteryValue()}{candidate.Device.DevicePath}");
                        continue;
                    }

                    // A null path is stored as an empty string, so UsedDevicePath is never null.
                    result = new BatteryReading(
                        candidate.DeviceInfo,
                        (ushort)candidate.Device.ProductID,
                        candidate.Device.DevicePath ?? string.Empty,
                        status.Value.Percent,
                        status.Value.IsCharging,
                        status.Value.IsSleeping,
                        status.Value.LeftBattery,
                        status.Value.RightBattery,
                        status.Value.CaseBattery);

                    device.ResolvedDeviceInfo = candidate.DeviceInfo;
                    device.DisplayName = candidate.DeviceInfo.Name;
                    device.DeviceType = candidate.DeviceInfo.DeviceType;
                    device.ProductId = result.ProductId;
                    device.ReportId = candidate.DeviceInfo.ReportId;
                    // On the next call this path scores +1000; SetCandidatePaths clears it if the
                    // path no longer appears.
                    device.PreferredDevicePath = result.UsedDevicePath;
                    return true;
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    Logger.Trace(
                        $"{SourceToString(candidateGroup.IsOmni)}{StringTable.StringAt610()}{candidate.DeviceInfo.Name}{StringTable.LogCandidateFailed()}{candidate.Device.DevicePath}{StringTable.LogErrorSeparator()}{ex.Message}");
                }
            }

            return false;
        }

        /// <summary>
        /// The registry update is sent when the device is awake and has either a main level of 0 or
        /// more or any per-part level. Per-part detail is sent as a three-part report and ends the
        /// method; otherwise a single level is upserted.
        /// </summary>
        private static void PublishBatteryResult(IBatteryProviderContext context, DeviceState device, BatteryReading result)
        {
            if (!result.IsSleeping && (result.Battery >= 0 || result.HasMultiBatteryDetail))
            {
                context.ApplyRegistry(new BatteryUpdate
                {
                    PluginId = HeadsetPlugin.Descriptor.Id,
                    Source = DeviceSource.Rog,
                    PhysicalKey = device.PhysicalKey,
                    VendorId = VendorId,
                    ProductId = device.ProductId,
                    RoleKey = device.RoleKey,
                    ModelKey = device.DisplayName,
                    DisplayName = device.DisplayName,
                    ConfirmedDeviceId = device.DeviceId
                });
            }

            if (result.HasMultiBatteryDetail && !result.IsSleeping)
            {
                context.ApplyBatteryReport(
                    device.DisplayName,
                    device.DeviceId,
                    DeviceSource.Rog,
                    result.LeftBattery,
                    result.RightBattery,
                    result.CaseBattery,
                    StringTable.StatusConnected(),
                    false);
                return;
            }

            // 休眠或无电量时不报告电量,其余 clamp 到 [0, 100]
            int battery = result.IsSleeping || result.Battery < 0
                ? -1
                : Math.Clamp(result.Battery, 0, 100);

            // While sleeping the level is -1, but the charging status and flag still pass through.
            // Examples: awake with 105 sends 100, awake with -1 sends -1, and sleeping with 60
            // sends -1.
            string batteryStatus = result.IsCharging
                ? StringTable.StatusCharging()
                : StringTable.StatusConnected();

            context.UpsertDevice(
                device.DisplayName,
                device.DeviceId,
                battery,
                batteryStatus,
                DeviceSource.Rog,
                false,
                result.IsSleeping,
                false,
                result.IsCharging,
                false,
                null);
        }

        /// <summary>
        /// Applies only to compartments without a resolved descriptor. If the host resolves the
        /// physical key and role to this state's own DeviceId, the host's name is adopted and
        /// UiReported is set, so RunScan skips the query. GetOrUpdateDevice resets the name on
        /// every scan until resolution, so the name is applied again on each scan.
        /// </summary>
        private static void EnsureProductTitleLogged(IBatteryProviderContext context, DeviceState device)
        {
            if (device.IsOmni && !device.HasResolvedDescriptor)
            {
                if (!context.TryResolveDevice(
                    HeadsetPlugin.Descriptor.Id,
                    device.PhysicalKey,
                    device.RoleKey,
                    out string candidateDeviceId,
                    out string resolvedName))
                {
                    return;
                }

                if (!string.Equals(candidateDeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                device.DisplayName = resolvedName;
                device.UiReported = true;
            }
        }

        /// <summary>
        /// Callers set UiReported only after this returns, so a compartment's first placeholder
        /// uses one of the later branches and only later ones use the flagged publisher.
        /// </summary>
        private static void PublishUnavailable(IBatteryProviderContext context, DeviceState device)
        {
            if (device.IsOmni && device.UiReported)
            {
                BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                    context,
                    device.DisplayName,
                    device.DeviceId,
                    DeviceSource.Rog,
                    StringTable.StatusConnected());
                return;
            }

            // The cached product ID and the resolved definition's ID are both checked, so either
            // one can select the three-part form.
            if (device.ProductId == MultiBatteryProductId
                || device.ResolvedDeviceInfo?.Pid == MultiBatteryProductId)
            {
                context.ApplyBatteryReport(
                    device.DisplayName,
                    device.DeviceId,
                    DeviceSource.Rog,
                    -1,
                    -1,
                    -1,
                    StringTable.StatusConnected(),
                    false);
                return;
            }

            context.UpsertDevice(
                device.DisplayName,
                device.DeviceId,
                -1,
                StringTable.StatusConnected(),
                DeviceSource.Rog,
                false,
                false,
                false,
                false,
                false,
                null);
        }

        /// <summary>
        /// Mouse definitions are opened with a report ID, and the compartment type with only a
        /// name. Every other type, including the keyboard definitions built in
        /// TryCreateOmniCandidate, also passes the protocol variant.
        /// </summary>
        private static HidBatteryConnection OpenConnection(HidDevice device, DeviceDefinition deviceInfo)
        {
            return deviceInfo.DeviceType switch
            {
                DeviceType2.Mouse =>
                    HidBatteryConnection.Create(device, deviceInfo.ReportId, deviceInfo.Name),
                DeviceType2.OmniCompartment =>
                    HidBatteryConnection.Create(device, deviceInfo.Name),
                _ =>
                    HidBatteryConnection.Create(device, deviceInfo.ReportId, deviceInfo.Name, deviceInfo.MouseProtocolVariant)
            };
        }

        private static bool IsCandidate(HidDevice device, bool requireInputCapability)
        {
            // Only devices that DeviceScanner.IsUsbDevice accepts, with a non-blank path,
            // qualify; requireInputCapability adds the interface path check.
            if (!DeviceScanner.IsUsbDevice(device))
            {
                return false;
            }

            string? devicePath = device.DevicePath;
            if (string.IsNullOrWhiteSpace(devicePath))
            {
                return false;
            }

            return !requireInputCapability
                || DeviceCatalog2.IsMatchingInterfacePath(devicePath);
        }

        /// <summary>
        /// Builds a generic definition for IDs from GetProductIds. Its empty path pattern earns no
        /// pattern points in ScoreCandidate, and its mouse type makes OpenConnection pass a report
        /// ID.
        /// </summary>
        private static DeviceDefinition CreateUnknownMouseInfo(ushort productId)
        {
            return new DeviceDefinition(
                productId,
                DeviceCatalog2.GetDeviceName(productId),
                string.Empty,
                2,
                DeviceType2.Mouse,
                true,
                MouseProtocol.Standard);
        }

        /// <summary>
        /// The path is lowercased before the marker checks, and the mouse marker is checked first,
        /// so a path containing both markers gets the mouse role. The DeviceId joins the
        /// compartment prefix and physical key with the role through the role separator.
        /// </summary>
        private static OmniCandidate? TryCreateOmniCandidate(HidDevice device)
        {
            if (string.IsNullOrWhiteSpace(device.DevicePath))
            {
                return null;
            }

            string devicePath = device.DevicePath.ToLowerInvariant();
            DeviceDefinition deviceInfo;
            string role;
            if (devicePath.Contains(StringTable.OmniMouseMarker()))
            {
                role = StringTable.OmniMouseRole();
                deviceInfo = new DeviceDefinition(
                    (ushort)device.ProductID,
                    StringTable.OmniMouseName(),
                    StringTable.OmniMousePathPattern(),
                    2,
                    DeviceType2.Mouse,
                    true,
                    MouseProtocol.Standard);
            }
            else if (devicePath.Contains(StringTable.OmniKeyboardMarker()))
            {
                role = StringTable.OmniKeyboardRole();
                deviceInfo = new DeviceDefinition(
                    (ushort)device.ProductID,
                    StringTable.OmniKeyboardName(),
                    StringTable.OmniKeyboardPathPattern(),
                    3,
                    DeviceType2.Keyboard,
                    true,
                    MouseProtocol.Standard);
            }
            else
            {
                return null;
            }

            string physicalKey = DeviceScanner.GetDeviceKey(device);
            string deviceId = string.Concat(
                DeviceScanner.CombineKey(StringTable.OmniKeyPrefix(), physicalKey),
                StringTable.RoleSeparator(),
                role);
            return new OmniCandidate(physicalKey, role, deviceId, new HidCandidate(device, deviceInfo));
        }

        /// <summary>
        /// Keeps the first candidate of each signature group, in order of first appearance.
        /// </summary>
        private static List<HidCandidate> DeduplicateCandidates(IEnumerable<HidCandidate> candidates)
        {
            return candidates
                .GroupBy(BuildCandidateSignature, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Two candidates count as duplicates only when path, definition product ID, type and
        /// report ID all match, ignoring case.
        /// </summary>
        private static string BuildCandidateSignature(HidCandidate candidate)
        {
            return string.Join(
                StringTable.SignatureSeparator(),
                candidate.Device.DevicePath ?? string.Empty,
                candidate.DeviceInfo.Pid.ToString(StringTable.PidFormat()),
                candidate.DeviceInfo.DeviceType.ToString(),
                candidate.DeviceInfo.ReportId.ToString(StringTable.ReportIdFormat()));
        }

        /// <summary>
        /// Points: preferred path 1000; resolved type 300, product ID 150, report ID 80; path
        /// pattern found 200; mouse with collection marker 120, mouse without it 40; output reports
        /// 20; input reports 10. Without the preferred path the most is 880, so a matching
        /// preferred path always ranks first. Example: a preferred-path mouse with the marker and
        /// both report types scores 1000+120+20+10 = 1150.
        /// </summary>
        private static int ScoreCandidate(
            HidCandidate candidate,
            string? preferredDevicePath,
            DeviceDefinition? resolvedDeviceInfo)
        {
            int score = 0;
            string devicePath = candidate.Device.DevicePath ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(preferredDevicePath)
                && string.Equals(devicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase))
            {
                score += 1000;
            }

            if (resolvedDeviceInfo.HasValue)
            {
                DeviceDefinition resolution = resolvedDeviceInfo.Value;
                if (resolution.DeviceType == candidate.DeviceInfo.DeviceType)
                {
                    score += 300;
                }

                if (resolution.Pid == candidate.DeviceInfo.Pid)
                {
                    score += 150;
                }

                if (resolution.ReportId == candidate.DeviceInfo.ReportId)
                {
                    score += 80;
                }
            }

            if (!string.IsNullOrWhiteSpace(candidate.DeviceInfo.PathPattern))
            {
                if (devicePath.IndexOf(candidate.DeviceInfo.PathPattern, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 200;
                }
            }

            // This and the next check are mutually exclusive, so a mouse gets either 120 or 40,
            // never both.
            if (candidate.DeviceInfo.DeviceType == DeviceType2.Mouse
                && devicePath.IndexOf(StringTable.CollectionMarker(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 120;
            }

            if (candidate.DeviceInfo.DeviceType == DeviceType2.Mouse
                && devicePath.IndexOf(StringTable.CollectionMarker(), StringComparison.OrdinalIgnoreCase) < 0)
            {
                score += 40;
            }

            if (candidate.Device.GetMaxOutputReportLength() > 0)
            {
                score += 20;
            }

            if (candidate.Device.GetMaxInputReportLength() > 0)
            {
                score += 10;
            }

            return score;
        }

        /// <summary>
        /// With exactly one distinct non-blank name, that name is used. Otherwise, if all
        /// candidates share one type, the top-ranked candidate's name is used even when it is
        /// blank; mixed types fall back to the default mouse name. Example: two mouse definitions
        /// with different names give the first-ranked name.
        /// </summary>
        private static string ResolveDisplayName(
            IReadOnlyList<HidCandidate> candidates)
        {
            List<string> names = [.. candidates
                .Select(candidate => candidate.DeviceInfo.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)];
            if (names.Count == 1)
            {
                return names[0];
            }

            List<DeviceType2> deviceTypes = [.. candidates
                .Select(static candidate => candidate.DeviceInfo.DeviceType)
                .Distinct()];
            if (deviceTypes.Count == 1)
            {
                return candidates[0].DeviceInfo.Name;
            }

            return StringTable.DefaultMouseName();
        }

        /// <summary>
        /// Mice always count as available for a placeholder; compartments count only once they have
        /// been shown.
        /// </summary>
        private static bool IsAvailableNow(DeviceState device)
        {
            if (!device.IsOmni)
            {
                return true;
            }

            return device.UiReported;
        }

        /// <summary>
        /// Mice always count; a compartment counts when it was shown before or the reading has a
        /// battery of 0 or more.
        /// </summary>
        private static bool HasProtocolValue(DeviceState device, BatteryReading result)
        {
            if (!device.IsOmni)
            {
                return true;
            }

            return device.UiReported || result.Battery >= 0;
        }

        /// <summary>
        /// Only the cache is cleared; the saved context is kept.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _devices.Clear();
            }
        }

        /// <summary>
        /// Per-device state kept across scans until RemoveMissingDevices drops the device.
        /// </summary>
        private sealed class DeviceState
        {
            private string[] _candidatePaths = Array.Empty<string>();

            public DeviceState(string physicalKey, string deviceId, bool isOmni)
            {
                PhysicalKey = physicalKey;
                DeviceId = deviceId;
                IsOmni = isOmni;
            }

            public string PhysicalKey { get; }

            public string DeviceId { get; }

            public bool IsOmni { get; }

            /// <summary>
            /// Holds the default mouse name only until GetOrUpdateDevice copies the entry's name.
            /// </summary>
            public string DisplayName { get; set; } = StringTable.DefaultMouseName();

            public DeviceType2 DeviceType { get; set; }

            public string? PreferredDevicePath { get; set; }

            public ushort ProductId { get; set; }

            public byte ReportId { get; set; }

            public string RoleKey { get; set; } = StringTable.MouseRoleKey();

            /// <summary>
            /// Set once a placeholder or value has been published or the host resolved the
            /// compartment; it is cleared only when the state is removed and created again.
            /// </summary>
            public bool UiReported { get; set; }

            /// <summary>
            /// Set by the first successful read. It stops the descriptor refresh in
            /// GetOrUpdateDevice and adds type, product ID and report ID points in ScoreCandidate.
            /// </summary>
            public DeviceDefinition? ResolvedDeviceInfo { get; set; }

            public bool HasResolvedDescriptor => ResolvedDeviceInfo.HasValue;

            public IReadOnlyList<string> CandidatePaths => _candidatePaths;

            /// <summary>
            /// The preferred path is cleared when the new list no longer contains it, ignoring
            /// case.
            /// </summary>
            public void SetCandidatePaths(string[] paths)
            {
                _candidatePaths = paths;
                if (!string.IsNullOrWhiteSpace(PreferredDevicePath)
                    && !_candidatePaths.Contains(PreferredDevicePath, StringComparer.OrdinalIgnoreCase))
                {
                    PreferredDevicePath = null;
                }
            }
        }

        /// <summary>
        /// Per-scan snapshot of one logical device; Candidates is already deduplicated and ranked.
        /// </summary>
        private sealed class DeviceEntry
        {
            public required string PhysicalKey { get; init; }

            public required string DeviceId { get; init; }

            public required string DisplayName { get; init; }

            public required DeviceType2 DeviceType { get; init; }

            public required bool IsOmni { get; init; }

            public required ushort ProductId { get; init; }

            public required byte ReportId { get; init; }

            /// <summary>
            /// Set only for compartment entries.
            /// </summary>
            public string? RoleSuffix { get; init; }

            public required IReadOnlyList<HidCandidate> Candidates { get; init; }
        }

        /// <summary>
        /// Pairs an HID interface with the definition used to open and score it.
        /// </summary>
        private readonly record struct HidCandidate(HidDevice Device, DeviceDefinition DeviceInfo);

        /// <summary>
        /// One classified compartment interface, grouped by DeviceId in
        /// QueryOmniCompartmentCandidates.
        /// </summary>
        private readonly record struct OmniCandidate(
            string PhysicalKey,
            string RoleSuffix,
            string DeviceId,
            HidCandidate Candidate);

        /// <summary>
        /// A per-part level of -1 means that part reported no value.
        /// </summary>
        private readonly record struct BatteryReading(
            DeviceDefinition DeviceInfo,
            ushort ProductId,
            string UsedDevicePath,
            int Battery,
            bool IsCharging,
            bool IsSleeping,
            int LeftBattery = -1,
            int RightBattery = -1,
            int CaseBattery = -1)
        {
            /// <summary>
            /// Example: Left 80 with Right and Case at -1 gives true, which sends a three-part
            /// report.
            /// </summary>
            public bool HasMultiBatteryDetail => LeftBattery >= 0 || RightBattery >= 0 || CaseBattery >= 0;
        }
    }
}
