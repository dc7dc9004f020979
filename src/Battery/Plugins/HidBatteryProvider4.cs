/*
 * Finds USB HID devices whose vendor and product ids are expected or known, groups them by a
 * physical key, and reports their battery levels to a provider context. On each refresh, groups
 * whose model key is neither the verified nor the probed key become candidates for a shared
 * BatterySyncService. Groups with one of those two keys are registered and read directly over HID
 * reports, and the result is published as registry, device and level updates. Per-group records
 * persist between refreshes in a concurrent dictionary, and keys missing from a scan are pruned.
 * Cancellation and PauseGate are checked between every blocking step.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using App.Devices;
using BatteryProtocol;
using Core;
using DeviceProfiles;
using Devices;
using HidSharp;
using HidSharp.Reports;
using Localization;
using UsbCapture;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using ProtocolFrames = Devices.ProtocolFrames;
using DeviceRecord = Devices.DeviceRecord;
using DeviceProber = Devices.DeviceProber;
using DeviceEntry = Devices.DeviceEntry;

namespace Battery.Plugins;
using DeviceScanner = UsbCapture.DeviceScanner;

/// <summary>
/// Battery provider for HID devices that are grouped by physical key and queried with protocol frames.
/// </summary>
public sealed class HidBatteryProvider4 : IBatteryProvider
{
    /// <summary>
    /// Receives the same dictionary instance as _verifiedDevices in the constructor, so the sync
    /// service and this provider share one set of records.
    /// </summary>
    private readonly BatterySyncService _reader;
    /// <summary>
    /// Keyed case-insensitively by physical key, the same comparer the grouping uses. A record
    /// outlives a single refresh, so its device id, names and last successful path carry over to
    /// the next one. Entries are added by GetOrAdd in RefreshAsync and removed only by
    /// PruneVerifiedDevices.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceRecord> _verifiedDevices = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The most recent context passed to either entry point. PruneVerifiedDevices uses it to remove
    /// devices, and the null-conditional call skips removal if no refresh has run yet.
    /// </summary>
    private IBatteryProviderContext? _context;

    public HidBatteryProvider4()
    {
        _reader = new BatterySyncService(_verifiedDevices, null, message => Logger.Info(message));
    }

    public string Name => StringTable.ProviderName();

    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // Both entry points store the context and run the same refresh. They differ only in the
        // round: null for the initial scan, a value when a level report is requested.
        _context = context;
        await RefreshAsync(context, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
    {
        _context = context;
        await RefreshAsync(context, batteryRound, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one full pass: scan, candidate sync, direct reads for the verified and probed groups,
    /// then pruning. A non-null round means each handled device is also notified with that round
    /// number.
    /// </summary>
    private async Task RefreshAsync(IBatteryProviderContext context, int? batteryRound, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();

        // Instance ids are gathered asynchronously before the blocking work starts;
        // ResolveDeviceKey uses them to map each HID interface to its physical key.
        var instanceIds = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        // Enumeration and the blocking HID reads run on the thread pool. The token passed to
        // Task.Run only stops the delegate from starting if cancellation has already been
        // requested.
        await Task.Run(() =>
        {
            try
            {
                // Keeps devices with expected protocol ids or ids known to DeviceLookup, limited
                // to USB devices. The query is lazy and only runs at the ToList below.
                var hidDevices = DeviceList.Local.GetHidDevices()
                    .Where(d => ProtocolFrames.IsExpectedIds(d.VendorID, d.ProductID) || DeviceLookup.IsKnownDevice(d.VendorID, d.ProductID))
                    .Where(DeviceScanner.IsUsbDevice);
                // Each product name is read once here and reused. GetProductName logs the read and
                // yields an empty string if it fails.
                var pidCandidates = hidDevices
                    .Select(d => new DeviceTuple<HidDevice, string, string>(d, GetProductName(d), DeviceScanner.ResolveDeviceKey(d, instanceIds)))
                    .ToList();
                // Interfaces of one physical device share a key, so each group stands for one
                // device. The case-insensitive comparer matches the dictionary's.
                var groupedDevices = pidCandidates
                    .GroupBy(x => x.PhysicalKey, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Only groups outside the verified and probed model keys reach the sync service,
                // and within them only devices known to DeviceLookup. For example, a group
                // resolving to the verified key is skipped here and read in the loop below.
                var candidates = groupedDevices
                    .Where(group =>
                    {
                        var modelKey = DeviceLookup.ResolveModelKey(group.Select(x => (x.Device.VendorID, x.Device.ProductID, x.ProductName)));
                        return !(modelKey == StringTable.ProbedModelKey() || modelKey == StringTable.VerifiedModelKey());
                    })
                    .SelectMany(group => group
                        .Where(x => DeviceLookup.IsKnownDevice(x.Device.VendorID, x.Device.ProductID))
                        .Select(x => CreateCandidate(x.Device, x.PhysicalKey, x.ProductName, cancellationToken)))
                    .ToArray();
                // Synchronization with the shared service finishes before any direct read. The
                // candidate array may be empty.
                _reader.SyncDevices(context, batteryRound, candidates, cancellationToken);

                foreach (var group in groupedDevices)
                {
                    // Checked once per group, so a long run of reads can stop between devices.
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    var physicalKey = group.Key;
                    var modelKey = DeviceLookup.ResolveModelKey(group.Select(x => (x.Device.VendorID, x.Device.ProductID, x.ProductName)));
                    var isVerifiedModel = modelKey == StringTable.VerifiedModelKey();
                    var isProbedModel = modelKey == StringTable.ProbedModelKey();
                    // Groups already handed to the sync service are skipped here.
                    if (!isVerifiedModel && !isProbedModel)
                    {
                        continue;
                    }

                    // The first sighting creates a record with no device id; later refreshes reuse
                    // it along with its stored path and names.
                    var record = _verifiedDevices.GetOrAdd(physicalKey, key => new DeviceRecord(key, null));
                    // Registration uses the first interface's ids and happens before any read, so
                    // the group is published even if the read fails.
                    RegisterDevice(context, physicalKey, record, group.First().Device);
                    // Names are looked up from the context only while the record has no device id;
                    // once applied, later refreshes skip the lookup.
                    if (string.IsNullOrWhiteSpace(record.DeviceId)
                        && context.TryResolveDevice(StringTable.PluginId(), physicalKey, StringTable.RoleKey(), out var deviceId, out var displayName))
                    {
                        record.ApplyNames(deviceId, displayName);
                    }

                    // Filled only for the probed model, because the first filter is false
                    // otherwise. Paths must have expected ids, a known model name, report lengths
                    // accepted by IsSecondaryIds, and the interface marker. Sorting puts the last
                    // successful path first (true sorts above false when descending), then the
                    // rest alphabetically. With paths A and B where B last succeeded, the order is
                    // B, A.
                    var orderedDevices = group
                        .Where(x => isProbedModel && ProtocolFrames.IsExpectedIds(x.Device.VendorID, x.Device.ProductID) && ProtocolFrames.IsKnownModel(x.ProductName))
                        .Select(x => x.Device)
                        .Where(d => ProtocolFrames.IsSecondaryIds(d.GetMaxInputReportLength(), d.GetMaxOutputReportLength()))
                        .Where(HasInterfaceMarker)
                        .OrderByDescending(d => string.Equals(d.DevicePath, record.SuccessfulPath, StringComparison.OrdinalIgnoreCase))
                        .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // If the context accepts the round for a known device id, the HID read for
                    // this group is skipped entirely.
                    if (batteryRound.HasValue
                        && !string.IsNullOrWhiteSpace(record.DeviceId)
                        && context.TryUpdateLevel(record.DeviceId, batteryRound.Value))
                    {
                        continue;
                    }

                    int batteryPercentage;
                    bool succeeded;
                    if (isVerifiedModel)
                    {
                        // The verified model is read through DeviceProbe using every interface in
                        // the group; the record is updated inside that call.
                        succeeded = TryReadBattery(group.Select(x => x.Device).ToList(), record, cancellationToken, out batteryPercentage);
                    }
                    else
                    {
                        // Storing the successful path makes it sort first on the next refresh.
                        succeeded = TryReadBattery(orderedDevices, cancellationToken, out batteryPercentage, out var successfulPath);
                        if (succeeded)
                        {
                            record.ApplyPath(successfulPath);
                        }
                    }

                    if (!succeeded)
                    {
                        // For a probed group with a LangtuProtocol profile name, the stored path
                        // is cleared, so the next ordering has no preferred path. Any other
                        // failure persists the record to the context.
                        if (isProbedModel && group.Any(x => LangtuProtocol.IsKnownProfile(x.ProductName)))
                        {
                            record.ClearPath();
                        }
                        else
                        {
                            record.Persist(context);
                        }

                        // Even without a new level, the round is still reported for a verified
                        // record that has a device id.
                        if (batteryRound.HasValue && record.IsVerified && !string.IsNullOrWhiteSpace(record.DeviceId))
                        {
                            context.NotifyBatteryLevel(record.DeviceId, batteryRound.Value);
                        }
                    }
                    else
                    {
                        var firstDevice = group.First().Device;
                        // The route key is built from the ids formatted with IdFormat and the
                        // separator, the same way RegisterDevice builds it.
                        context.ApplyRegistry(new BatteryUpdate
                        {
                            PluginId = StringTable.PluginId(),
                            Source = DeviceSource.Ganss,
                            PhysicalKey = physicalKey,
                            VendorId = (ushort)firstDevice.VendorID,
                            ProductId = (ushort)firstDevice.ProductID,
                            RouteKey = $"{firstDevice.VendorID.ToString(StringTable.IdFormat())}{StringTable.RouteKeySeparator()}{firstDevice.ProductID.ToString(StringTable.IdFormat())}",
                            RoleKey = StringTable.RoleKey(),
                            ModelKey = record.ModelKey,
                            DisplayName = record.DisplayName,
                            ConfirmedDeviceId = record.DeviceId,
                        });
                        // The percentage comes from this read; the charging flag and status text
                        // come from the record.
                        context.UpsertDevice(
                            record.DisplayName,
                            record.DeviceId,
                            batteryPercentage,
                            record.IsCharging ? StringTable.ChargingStatus() : StringTable.DischargingStatus(),
                            DeviceSource.Ganss,
                            false,
                            false,
                            false,
                            record.IsCharging,
                            false,
                            null);
                        if (batteryRound.HasValue)
                        {
                            context.NotifyBatteryLevel(record.DeviceId, batteryRound.Value);
                        }

                        Logger.Info($"{StringTable.LevelReportedText()}{batteryPercentage}{StringTable.PhysicalKeyText()}{physicalKey}{StringTable.DeviceIdText()}{record.DeviceId}");
                    }
                }

                // The cancellation check before pruning means a cancelled pass never removes
                // records. Pruning uses every group key, including keys only the sync service
                // handles, so those records are kept while their device is present.
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                PruneVerifiedDevices(groupedDevices.Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
            {
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // Cancellation is swallowed silently and other errors are logged. The filters let
                // PauseBlockedException escape through the awaited task to the caller.
                Logger.Error(StringTable.ScanFailedText() + ex.Message, ex);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Publishes an exact-match registration for the group. The device id and display name are
    /// passed only once the record is verified; until then both are null.
    /// </summary>
    private static void RegisterDevice(IBatteryProviderContext context, string physicalKey, DeviceRecord record, HidDevice device)
    {
        var registration = new DeviceRegistration
        {
            PluginId = StringTable.PluginId(),
            Source = DeviceSource.Ganss,
            PhysicalKey = physicalKey,
            VendorId = (ushort)device.VendorID,
            ProductId = (ushort)device.ProductID,
            RouteKey = $"{device.VendorID.ToString(StringTable.IdFormat())}{StringTable.RouteKeySeparator()}{device.ProductID.ToString(StringTable.IdFormat())}",
            RoleKey = StringTable.RoleKey(),
            MatchType = MatchKind.Exact,
        };
        CandidatePublisher.Publish(context, registration, record.IsVerified ? record.DeviceId : null, record.IsVerified ? record.DisplayName : null);
    }

    /// <summary>
    /// Tries devices in order and returns the first success along with its path. If every device
    /// fails, it returns false and the percentage holds whatever the last attempt left.
    /// </summary>
    private static bool TryReadBattery(IReadOnlyList<HidDevice> devices, CancellationToken cancellationToken, out int batteryPercentage, out string? successfulPath)
    {
        batteryPercentage = -1;
        successfulPath = null;
        foreach (var device in devices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            if (TryReadBattery(device, cancellationToken, out batteryPercentage))
            {
                successfulPath = device.DevicePath;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Enumerating a ConcurrentDictionary while calling TryRemove on it is permitted. The context
    /// removes a device only when the removed record was verified.
    /// </summary>
    private void PruneVerifiedDevices(IReadOnlySet<string> currentGroupKeys)
    {
        foreach (var entry in _verifiedDevices)
        {
            if (!currentGroupKeys.Contains(entry.Key) && _verifiedDevices.TryRemove(entry.Key, out var removedDevice) && removedDevice.IsVerified)
            {
                _context?.RemoveDevice(removedDevice.DeviceId);
            }
        }
    }

    /// <summary>
    /// The verified-model path keeps interfaces with expected ids and a target name, sorts them by
    /// path, and wraps each one with a deferred opener. TryReadSample is given the record's last
    /// successful path and a callback for elapsed time. On success the record takes the sample
    /// under a key combined from the verified prefix and the physical key.
    /// </summary>
    private static bool TryReadBattery(IReadOnlyList<HidDevice> devices, DeviceRecord record, CancellationToken cancellationToken, out int batteryPercentage)
    {
        batteryPercentage = -1;
        var stopwatch = Stopwatch.StartNew();
        var orderedDevices = devices
            .Where(d => ProtocolFrames.IsExpectedIds(d.VendorID, d.ProductID))
            .Where(d => FrameDecoder.IsTargetName(GetProductName(d)))
            .OrderBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
            .Select(d => new CandidateDevice(d.DevicePath, () => DeviceProbe.OpenDevice(d, cancellationToken, message => Logger.Info(StringTable.ProbeLogPrefix() + message), false)))
            .ToArray();
        if (!DeviceProbe.TryReadSample(orderedDevices, record.SuccessfulPath, () => stopwatch.ElapsedMilliseconds, PauseGate.ThrowIfDisallowed, cancellationToken,
            message => Logger.Info(StringTable.ProbeLogPrefix() + message), out var result, null))
        {
            return false;
        }

        batteryPercentage = result.Percent;
        record.ApplySample(result, DeviceScanner.CombineKey(StringTable.VerifiedKeyPrefix(), record.PhysicalKey));
        return true;
    }

    /// <summary>
    /// Reads a probed-model device with a two-step exchange. It sends a query frame and waits up to
    /// 500 ms for a valid header. It then waits until at least 50 ms have passed since the stream
    /// opened, sends an info frame, and reads for up to 5 s for a level.
    /// </summary>
    private static bool TryReadBattery(HidDevice device, CancellationToken cancellationToken, out int batteryPercentage)
    {
        batteryPercentage = -1;
        var devicePath = device.DevicePath ?? string.Empty;
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();

        var productName = GetProductName(device);
        // Checked by name before the device is opened, so non-matching interfaces are never
        // opened.
        if (!ProtocolFrames.IsKnownModel(productName))
        {
            return false;
        }

        Logger.Info($"{StringTable.ProbeStartText()}{productName}{StringTable.InputLengthText()}{device.GetMaxInputReportLength()}{StringTable.OutputLengthText()}{device.GetMaxOutputReportLength()}{StringTable.FeatureLengthText()}{device.GetMaxFeatureReportLength()}{StringTable.DevicePathText()}{devicePath}");
        try
        {
            var openOptions = new OpenConfiguration();
            // The stream is opened non-exclusively, so other holders of the device are not locked
            // out.
            openOptions.SetOption(OpenOption.Interruptible, true);
            openOptions.SetOption(OpenOption.Exclusive, false);
            openOptions.SetOption(OpenOption.Priority, 10);

            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            using var stream = device.Open(openOptions);
            // Each Read throws TimeoutException after 250 ms; the loops below catch it and retry
            // until their own deadline.
            stream.ReadTimeout = 250;

            var inputReportLength = device.GetMaxInputReportLength();
            var outputReportLength = device.GetMaxOutputReportLength();
            var request = ProtocolFrames.BuildQueryFrame();
            var infoRequest = ProtocolFrames.BuildInfoFrame();
            // Both frames are padded to the device's output report length before writing.
            var paddedRequest = ProtocolFrames.WrapPayload(request, outputReportLength);
            var paddedInfoRequest = ProtocolFrames.WrapPayload(infoRequest, outputReportLength);

            var stopwatch = Stopwatch.StartNew();

            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            // The product name is read again before each write, so a different device behind the
            // same path is not written to.
            if (!IsKnownModelDevice(device))
            {
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            stream.Write(paddedRequest);
            Logger.Info($"{StringTable.QuerySentText()}{((byte)0).ToString(StringTable.ReportIdFormat())}{StringTable.LengthText()}{outputReportLength}{StringTable.DataText()}{BitConverter.ToString(paddedRequest)}{StringTable.DevicePathText()}{devicePath}");

            if (!WaitForPossibleResponse(stream, inputReportLength, cancellationToken))
            {
                Logger.Info(StringTable.QueryTimeoutText() + devicePath);
                return false;
            }

            // Keeps at least 50 ms between opening and the second write. If the header arrived
            // after 30 ms, the wait is 20 ms; after 60 ms the delay is negative and no wait
            // happens. WaitOne returns true only when the token is signalled, which then throws.
            var requestDelayMs = 50 - (int)stopwatch.ElapsedMilliseconds;
            if (requestDelayMs > 0 && cancellationToken.WaitHandle.WaitOne(requestDelayMs))
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
            }

            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            if (!IsKnownModelDevice(device))
            {
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            stream.Write(paddedInfoRequest);

            Logger.Info($"{StringTable.InfoSentText()}{((byte)0).ToString(StringTable.ReportIdFormat())}{StringTable.LengthText()}{outputReportLength}{StringTable.ElapsedText()}{stopwatch.ElapsedMilliseconds}{StringTable.DataText()}{BitConverter.ToString(paddedInfoRequest)}{StringTable.DevicePathText()}{devicePath}");

            var responseStopwatch = Stopwatch.StartNew();
            // With a 250 ms read timeout, roughly twenty empty reads fit in the 5 s window.
            // Rejected responses are logged and reading continues.
            while (responseStopwatch.ElapsedMilliseconds < 5000L)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var responseBuffer = new byte[inputReportLength];
                try
                {
                    var bytesRead = stream.Read(responseBuffer, 0, responseBuffer.Length);
                    // Math.Max keeps the slice length from going negative.
                    var response = responseBuffer.AsSpan(0, Math.Max(bytesRead, 0));

                    if (ProtocolFrames.TryParseLevel(response, out batteryPercentage, out var validationDetail))
                    {
                        Logger.Info($"{StringTable.LevelReadText()}{batteryPercentage}{StringTable.ResponseText()}{BitConverter.ToString(responseBuffer)}");
                        return true;
                    }

                    Logger.Info($"{StringTable.ResponseRejectedText()}{bytesRead}{StringTable.ReasonText()}{validationDetail}");
                }
                catch (TimeoutException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure while opening, writing or reading is logged and turned into false;
            // cancellation is rethrown instead.
            Logger.Info(StringTable.ReadFailedText() + ex.Message + StringTable.DevicePathText() + devicePath);
        }

        return false;
    }

    /// <summary>
    /// Reads until a response passes header validation or 500 ms have elapsed. Invalid reports are
    /// logged and skipped, and timeouts are simply retried.
    /// </summary>
    private static bool WaitForPossibleResponse(HidStream stream, int inputReportLength, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < 500L)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var responseBuffer = new byte[inputReportLength];
            try
            {
                var bytesRead = stream.Read(responseBuffer, 0, responseBuffer.Length);
                var response = responseBuffer.AsSpan(0, Math.Max(bytesRead, 0));

                if (ProtocolFrames.TryValidateHeader(response, out var validationDetail))
                {
                    Logger.Info($"{StringTable.HeaderReceivedText()}{bytesRead}{StringTable.DataText()}{BitConverter.ToString(responseBuffer, 0, Math.Max(bytesRead, 0))}");
                    return true;
                }

                Logger.Info($"{StringTable.HeaderRejectedText()}{bytesRead}{StringTable.ReasonText()}{validationDetail}");
            }
            catch (TimeoutException)
            {
            }
        }

        return false;
    }

    private static bool IsKnownModelDevice(HidDevice device)
    {
        return ProtocolFrames.IsKnownModel(GetProductName(device));
    }

    /// <summary>
    /// The case-insensitive path test treats a null path as empty.
    /// </summary>
    private static bool HasInterfaceMarker(HidDevice device)
    {
        return (device.DevicePath ?? string.Empty).Contains(StringTable.InterfaceMarker(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every read is logged. Any failure other than cancellation yields an empty name, which no
    /// known-model check accepts unless an empty name is itself known.
    /// </summary>
    private static string GetProductName(HidDevice device)
    {
        PauseGate.ThrowIfDisallowed();
        try
        {
            var productName = device.GetProductName() ?? string.Empty;
            Logger.Info(StringTable.ProductNameReadText() + device.DevicePath + StringTable.ProductNameText() + productName);
            return productName;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Info($"{StringTable.ProductNameFailedText()}{device.DevicePath}{StringTable.HResultText()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.StringAt610()}{ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds a sync candidate for one interface. If the profiles list the Secondary protocol, it
    /// uses feature reports with the fixed Hs98tDevice layout when FeatureSupport accepts the
    /// device. Otherwise the layout is derived from the report descriptor, and it is accepted only
    /// if there is no Primary profile or DeviceProber confirms a match. The candidate is returned
    /// even without a layout, with a null entry.
    /// </summary>
    private static DeviceCandidate CreateCandidate(HidDevice device, string physicalKey, string productName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();

        ReportLayout? layout = null;
        var hasPrimaryProfile = DeviceLookup.FindDevices(device.VendorID, device.ProductID, productName).Any(profile => profile.Protocol == ProtocolKind.Primary);
        var useFeatureReports = DeviceLookup.FindDevices(device.VendorID, device.ProductID, productName).Any(profile => profile.Protocol == ProtocolKind.Secondary);
        DeviceEntry? entry;
        try
        {
            if (useFeatureReports)
            {
                if (FeatureSupport.IsSupportedDevice(device, null))
                {
                    layout = Hs98tDevice.Layout;
                }

                Logger.Info($"{StringTable.FeatureCandidateText()}{physicalKey}{StringTable.ProductNameText()}{productName}{StringTable.DevicePathText()}{device.DevicePath}{StringTable.ListSeparatorText()}{StringTable.FeatureLayoutText()}{layout.HasValue}");
            }
            else
            {
                var capabilities = DescribeCapabilities(device.GetReportDescriptor());
                if (HidProtocol.TryCreateLayout(capabilities, out var candidateLayout))
                {
                    if (!hasPrimaryProfile || DeviceProber.IsMatchingDevice(device.DevicePath, candidateLayout))
                    {
                        layout = candidateLayout;
                    }
                }

                var usagePages = string.Join(',', capabilities.UsagePages.Select(page => page.ToString(StringTable.IdFormat())));
                var dataLength = layout?.DataLength.ToString() ?? StringTable.NoneText();
                Logger.Info($"{StringTable.DescriptorCandidateText()}{device.DevicePath}{StringTable.InputLengthText()}{capabilities.MaximumInputLength}{StringTable.OutputLengthText()}{capabilities.MaximumOutputLength}{StringTable.ReportsUseIdText()}{capabilities.ReportsUseId}{StringTable.UsagePagesText()}{usagePages}{StringTable.DataLengthText()}{dataLength}");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Info($"{StringTable.CandidateFailedText()}{device.DevicePath}{StringTable.HResultText()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.StringAt610()}{ex.Message}");
        }

        // Opening is deferred into the factory. The chosen layout is captured so OpenChannel can
        // confirm the device still produces it.
        entry = layout.HasValue
            ? new DeviceEntry(device.DevicePath, layout.Value, () => OpenChannel(device, layout.Value, productName, hasPrimaryProfile, useFeatureReports, cancellationToken))
            : null;
        return new DeviceCandidate(device.DevicePath, physicalKey, (ushort)device.VendorID, (ushort)device.ProductID, productName, entry);
    }

    /// <summary>
    /// Summarizes the descriptor for layout creation. A HID usage keeps its page in the upper 16
    /// bits, so 0x000C0001 contributes page 0x0C. Maximum lengths fall back to 0 when there are no
    /// reports, and pages are de-duplicated.
    /// </summary>
    private static DeviceCapabilities DescribeCapabilities(ReportDescriptor reportDescriptor)
    {
        var usagePages = new List<int>();
        foreach (var item in reportDescriptor.DeviceItems)
        {
            var values = item.Usages?.GetAllValues();
            if (values is null)
            {
                continue;
            }

            foreach (var usage in values)
            {
                usagePages.Add((int)(usage >> 16));
            }
        }

        return new DeviceCapabilities(
            reportDescriptor.ReportsUseID,
            reportDescriptor.InputReports.Select(report => report.Length).DefaultIfEmpty(0).Max(),
            reportDescriptor.OutputReports.Select(report => report.Length).DefaultIfEmpty(0).Max(),
            reportDescriptor.InputReports.Select(report => report.Length).ToArray(),
            reportDescriptor.OutputReports.Select(report => report.Length).ToArray(),
            usagePages.Distinct().ToArray());
    }

    /// <summary>
    /// Rechecks the layout against the one captured when the candidate was made and throws if the
    /// device no longer yields it. It returns an HidStream2 built from write, read and dispose
    /// delegates, so the opened stream is released through that object's dispose action.
    /// </summary>
    private static HidStream2 OpenChannel(HidDevice device, ReportLayout layout, string productName, bool requireUsageMatch, bool useFeatureReports, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();

        ReportLayout activeLayout;
        if (useFeatureReports)
        {
            if (layout != Hs98tDevice.Layout || !FeatureSupport.IsSupportedDevice(device, null))
            {
                throw new InvalidOperationException(StringTable.FeatureLayoutChangedText());
            }

            activeLayout = Hs98tDevice.Layout;
        }
        else if (!HidProtocol.TryCreateLayout(DescribeCapabilities(device.GetReportDescriptor()), out activeLayout)
            || activeLayout != layout
            || requireUsageMatch && !DeviceProber.IsMatchingDevice(device.DevicePath, activeLayout))
        {
            throw new InvalidOperationException(StringTable.DescriptorLayoutChangedText());
        }

        var openOptions = new OpenConfiguration();
        openOptions.SetOption(OpenOption.Interruptible, true);
        openOptions.SetOption(OpenOption.Exclusive, false);
        openOptions.SetOption(OpenOption.Priority, 10);

        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        var stream = device.Open(openOptions);

        return new HidStream2(
            activeLayout,
            (data, timeout) =>
            {
                // When a usage match was required or feature reports are in use, every write
                // re-reads the product name and refuses to write if the device behind the path has
                // changed.
                if ((requireUsageMatch | useFeatureReports) && !string.Equals(GetProductName(device), productName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(StringTable.DeviceChangedText());
                }

                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                if (useFeatureReports)
                {
                    // Feature-report mode writes the output report by device path through
                    // HidNative rather than the opened stream. The stream is still opened and
                    // disposed.
                    HidNative.WriteOutputReport(device.DevicePath, data, cancellationToken);
                    return;
                }

                stream.WriteTimeout = timeout;
                stream.Write(data);
            },
            timeout =>
            {
                stream.ReadTimeout = timeout;
                // The buffer is sized to the layout's report length, and the returned array is a
                // copy trimmed to the bytes actually read.
                var buffer = new byte[activeLayout.ApiReportLength];
                var bytesRead = stream.Read(buffer, 0, buffer.Length);
                return buffer.AsSpan(0, Math.Max(0, bytesRead)).ToArray();
            },
            stream.Dispose);
    }
}
