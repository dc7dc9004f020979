/*
 * Reads the battery level of supported USB HID mice and reports it to a provider context. Both
 * public entry points store the context, fetch a GUID map asynchronously, and then run the
 * blocking HID work on a thread-pool thread through ScanAndReport. That method filters and ranks
 * devices, registers one candidate per physical key under a single device id, and asks
 * TryFindBattery for a reading. TryFindBattery tries the eligible interfaces in score order, and
 * TryReadBattery opens each one, runs an init sequence once per path and product, and makes up to
 * three request/response rounds. State that outlives a scan lives in _candidates, and
 * ForgetCandidate removes it when no device is present.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BatteryProtocol;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;
using BatteryResponseSource = BatteryProtocol.ReportKind;

namespace Plugins;

public sealed class BatteryProvider2 : IBatteryProvider
{
    private const ushort RoccatVendorId = 0x1E7D;
    private const ushort KonePureMilitaryProductId = 0x2CA6;
    /// <summary>
    /// Minimum feature and input report length for an interface to be eligible; a feature length of
    /// exactly this value also scores higher than a longer one, and it is the smallest input read
    /// buffer used.
    /// </summary>
    private const int FullReportLength = 30;

    /// <summary>
    /// Keyed by CreateDeviceId, which always gets the same constant arguments, so every scan reads
    /// and writes the same entry; keys compare case-insensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> _candidates =
        new ConcurrentDictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last context passed to either public method, kept because ForgetCandidate has no context
    /// parameter; it is null until the first call.
    /// </summary>
    private IBatteryProviderContext? _activeContext;

    public string Name => RoccatPluginStrings.ProductName;

    public async Task StartScanAsync(
        IBatteryProviderContext context,
        CancellationToken cancellationToken)
    {
        _activeContext = context;
        await ScanAsync(context, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same scan as StartScanAsync, but the round value is passed through and ScanAndReport reports
    /// it with NotifyBatteryLevel.
    /// </summary>
    public async Task ReportValueAsync(
        IBatteryProviderContext context,
        int batteryRound,
        CancellationToken cancellationToken)
    {
        _activeContext = context;
        await ScanAsync(context, batteryRound, cancellationToken).ConfigureAwait(false);
    }

    private async Task ScanAsync(
        IBatteryProviderContext context,
        int? batteryRound,
        CancellationToken cancellationToken)
    {
        var guidMap = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        // The token also goes to Task.Run, so a cancellation before the delegate starts makes the
        // awaited task throw to the caller instead of reaching ScanAndReport's catch blocks.
        await Task.Run(
                () => ScanAndReport(context, guidMap, batteryRound, cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Cancellation is swallowed silently, and any other failure is logged. PauseBlockedException
    /// is excluded from both filters, so it propagates out to the awaiting caller.
    /// </summary>
    private void ScanAndReport(
        IBatteryProviderContext context,
        Dictionary<string, Guid> guidMap,
        int? batteryRound,
        CancellationToken cancellationToken)
    {
        try
        {
            // Ranks by CandidateScore, then product id, then path, so the order is the same on
            // every scan. For example, an eligible interface with a 30-byte feature report scores
            // 1200, an eligible one with 64 bytes scores 1120, and an ineligible one with 30 bytes
            // scores 200.
            var devices = DeviceList.Local.GetHidDevices()
                .Where(device => BurstProCommands.IsSupportedDevice(device.VendorID, device.ProductID))
                .Where(DeviceScanner.IsUsbDevice)
                .OrderByDescending(CandidateScore)
                .ThenBy(device => device.ProductID)
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var deviceId = CreateDeviceId();

            if (devices.Count == 0)
            {
                // With nothing attached, the stored state and the device entry in the last context
                // are dropped; the next scan that finds hardware starts from a fresh DeviceState,
                // so the init sequence runs again.
                ForgetCandidate(deviceId);
                return;
            }

            // Several HID interfaces of one physical device resolve to the same key, so only the
            // first one in score order is registered for each key.
            var uniqueDevices = devices
                .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, guidMap), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First());
            foreach (var device in uniqueDevices)
            {
                RegisterCandidate(context, device, guidMap, deviceId);
            }

            // GetOrAdd returns the same DeviceState across scans, which carries the verified flag,
            // preferred path and init markers from earlier reads.
            var state = _candidates.GetOrAdd(deviceId, _ => new DeviceState(deviceId));
            if (batteryRound.HasValue)
            {
                // The round value is reported before any hardware read and whether or not that
                // read succeeds.
                context.NotifyBatteryLevel(state.DeviceId, batteryRound.Value);
            }

            Logger.Debug($"HID devices found for battery scan count={devices.Count}");

            foreach (var device in devices)
            {
                Logger.Debug(
                    $"HID device seen: {RoccatPluginStrings.ProductName} VID=0x{device.VendorID:X4} PID=0x{device.ProductID:X4} Input={device.GetMaxInputReportLength()} Output={device.GetMaxOutputReportLength()} Feature={device.GetMaxFeatureReportLength()} Path={device.DevicePath}");
            }

            if (!TryFindBattery(devices, state, guidMap, cancellationToken, out var reading))
            {
                // IsVerified stays true until ForgetCandidate drops the state, so a failed read
                // after an earlier success publishes a flagged discharging status, while a device
                // that never answered gets nothing.
                if (state.IsVerified)
                {
                    BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                        context,
                        RoccatPluginStrings.ProductName,
                        state.DeviceId,
                        DeviceSource.Roccat,
                        RoccatPluginStrings.DischargingState);
                }

                return;
            }

            state.IsVerified = true;
            state.UiReported = true;
            state.LastProductId = reading.ProductId;
            // The registry update carries the physical key of the interface that actually
            // answered, which TryFindBattery filled in, and confirms the shared device id.
            context.ApplyRegistry(new BatteryUpdate
            {
                PluginId = BurstProAirPlugin.PluginInfo.Id,
                Source = DeviceSource.Roccat,
                PhysicalKey = reading.PhysicalKey,
                VendorId = RoccatVendorId,
                ProductId = reading.ProductId,
                RoleKey = KonePureMilitaryProfile.RoleKey,
                ModelKey = KonePureMilitaryProfile.ModelKey,
                DisplayName = RoccatPluginStrings.ProductName,
                ConfirmedDeviceId = state.DeviceId
            });
            context.UpsertDevice(
                RoccatPluginStrings.ProductName,
                state.DeviceId,
                reading.Percent,
                reading.IsCharging
                    ? RoccatPluginStrings.ChargingState
                    : RoccatPluginStrings.DischargingState,
                DeviceSource.Roccat,
                false,
                false,
                false,
                reading.IsCharging,
                false,
                null);
            Logger.Debug(
                $"Battery read success pid=0x{reading.ProductId:X4} source=0x{KonePureMilitaryProductId:X4} percent={reading.Percent} charging={reading.IsCharging} chargingState=0x{reading.ChargingState:X2} responseSource={reading.ResponseSource}");
        }
        catch (OperationCanceledException exception) when (exception is not PauseBlockedException)
        {
        }
        catch (Exception exception) when (exception is not PauseBlockedException)
        {
            // Reached for every error except cancellation and PauseBlockedException; the scan ends
            // without publishing anything.
            Logger.Error(
                $"{RoccatPluginStrings.ProductName} battery read failed: {exception.Message}",
                exception);
        }
    }

    /// <summary>
    /// Each registration uses the same candidate device id and only differs by physical key, vendor
    /// id and product id, which are narrowed to ushort.
    /// </summary>
    private static void RegisterCandidate(
        IBatteryProviderContext context,
        HidDevice device,
        IReadOnlyDictionary<string, Guid> guidMap,
        string deviceId)
    {
        context.RegisterDevice(new DeviceRegistration
        {
            PluginId = BurstProAirPlugin.PluginInfo.Id,
            Source = DeviceSource.Roccat,
            PhysicalKey = DeviceScanner.ResolveDeviceKey(device, guidMap),
            VendorId = (ushort)device.VendorID,
            ProductId = (ushort)device.ProductID,
            RoleKey = KonePureMilitaryProfile.RoleKey,
            ModelKey = KonePureMilitaryProfile.ModelKey,
            CandidateDeviceId = deviceId,
            CandidateDisplayName = RoccatPluginStrings.ProductName,
            MatchType = MatchKind.Candidate
        });
    }

    /// <summary>
    /// Removes the device from the context only when state actually existed, so repeated empty
    /// scans log and remove once.
    /// </summary>
    private void ForgetCandidate(string deviceId)
    {
        if (_candidates.TryRemove(deviceId, out var staleCandidate))
        {
            Logger.Debug($"Roccat battery candidate forgotten deviceId={staleCandidate.DeviceId}");
            _activeContext?.RemoveDevice(staleCandidate.DeviceId);
        }
    }

    /// <summary>
    /// Only eligible interfaces are tried, and the interface that answered last gets a 1000 bonus.
    /// For example, two eligible 30-byte interfaces both score 1200, but the preferred one scores
    /// 2200 and is read first. If none answers, the result is false and batteryResult stays
    /// default.
    /// </summary>
    private static bool TryFindBattery(
        IReadOnlyList<HidDevice> deviceList,
        DeviceState state,
        IReadOnlyDictionary<string, Guid> guidMap,
        CancellationToken cancellationToken,
        out BatteryReading batteryResult)
    {
        batteryResult = default;
        var orderedCandidates = deviceList
            .Where(IsVerificationEligible)
            .OrderByDescending(device => CandidateScore(device) + CandidateScore(device, state.PreferredDevicePath))
            .ThenBy(device => device.ProductID)
            .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

        foreach (var device in orderedCandidates)
        {
            // Cancellation and pause are checked before each interface, because a single read can
            // block for several seconds.
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            if (!TryReadBattery(device, state, cancellationToken, out batteryResult))
            {
                continue;
            }

            // A null path is stored as empty, which CandidateScore treats as having no preference.
            state.PreferredDevicePath = device.DevicePath ?? string.Empty;
            // TryReadBattery leaves PhysicalKey empty; it is filled here from the interface that
            // answered.
            batteryResult = batteryResult with { PhysicalKey = DeviceScanner.ResolveDeviceKey(device, guidMap) };
            return true;
        }

        return false;
    }

    private static bool TryReadBattery(
        HidDevice device,
        DeviceState state,
        CancellationToken cancellationToken,
        out BatteryReading batteryResult)
    {
        batteryResult = default;
        // The first eight hex characters of a new GUID tie together all log lines of one read.
        var sessionId = Guid.NewGuid().ToString("N").Substring(0, 8);
        var devicePath = device.DevicePath ?? string.Empty;
        // The feature report length sizes every request built below and the feature read buffer.
        var reportedInputReportLength = device.GetMaxFeatureReportLength();

        // Product ids without a profile are skipped, because every request below is built from
        // that profile.
        if (!BurstProCommands.TryGetDevice(device.ProductID, out var profile))
        {
            Logger.Debug(
                $"B03 session={sessionId} read skipped reason=productNotVerified VID=0x{device.VendorID:X4} PID=0x{device.ProductID:X4} Path={devicePath}");
            return false;
        }

        // Repeats the eligibility check, so this method returns false for an ineligible interface
        // whatever its caller filtered.
        if (!IsVerificationEligible(device))
        {
            Logger.Debug(
                $"B03 session={sessionId} read skipped reason=notVerifiedCandidate pid=0x{device.ProductID:X4} Input={device.GetMaxInputReportLength()} Feature={reportedInputReportLength} Path={devicePath}");
            return false;
        }

        try
        {
            var openConfiguration = new OpenConfiguration();
            openConfiguration.SetOption(OpenOption.Interruptible, true);
            // The device is opened shared rather than exclusive, interruptible and with priority
            // 10.
            openConfiguration.SetOption(OpenOption.Exclusive, false);
            openConfiguration.SetOption(OpenOption.Priority, 10);

            using var stream = (HidStream)device.Open(openConfiguration);
            // This bounds stream.Read below; a timeout there throws TimeoutException, which is
            // handled within each attempt.
            stream.ReadTimeout = 500;

            // Init runs on the first read, and again whenever the path or product id differs from
            // the last initialized interface.
            var shouldInitializeDevice = !state.InitializationAttempted
                || !string.Equals(state.InitializedDevicePath, devicePath, StringComparison.OrdinalIgnoreCase)
                || state.InitializedProductId != device.ProductID;

            if (shouldInitializeDevice)
            {
                InitializeKonePureMilitary(
                    stream,
                    profile,
                    reportedInputReportLength,
                    cancellationToken,
                    sessionId,
                    device.ProductID);
                // The markers are set only when init returns. Failed init requests are caught
                // inside it, but a cancellation or pause escapes first and leaves the markers
                // unset, so the next read runs init again.
                state.InitializationAttempted = true;
                state.InitializedDevicePath = devicePath;
                state.InitializedProductId = (ushort)device.ProductID;
            }

            var featureRequest = BurstProCommands.BuildLightingReport(profile, reportedInputReportLength);
            Logger.Debug(
                $"B03 session={sessionId} read start pid=0x{device.ProductID:X4} profile={profile.Name} requestLength={featureRequest.Length} requestBytes={ToHexDump(featureRequest)}");

            // This request is not wrapped in a local catch; if it fails, the outer catch returns
            // false and the next interface is tried.
            stream.SetFeature(featureRequest);

            WaitForResponse(cancellationToken, sessionId, "after-setFeature");

            // Each attempt first tries a status request followed by GetFeature, then a profile
            // request followed by an input read. Counting only the waits and the read timeout, one
            // attempt can take about 4×100+500 = 900 ms, so three attempts plus the first wait
            // come to about 2.8 s per interface.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                var retryFeatureRequest = BurstProCommands.BuildStatusRequest(profile, reportedInputReportLength);
                Logger.Debug(
                    $"B03 session={sessionId} read retry pid=0x{device.ProductID:X4} profile={profile.Name} attempt={attempt}/{3} requestBytes={ToHexDump(retryFeatureRequest)}");

                try
                {
                    // A failed status request is only logged; GetFeature still runs in case an
                    // earlier request already produced data.
                    stream.SetFeature(retryFeatureRequest);
                }
                catch (Exception exception)
                    when (exception is not PauseBlockedException)
                {
                    Logger.Warn(
                        $"B03 session={sessionId} read retry error attempt={attempt} message={exception.Message}");
                }

                WaitForResponse(cancellationToken, sessionId, $"retry{attempt}");

                var readFeatureBuffer = BurstProCommands.BuildEmptyReport(reportedInputReportLength);
                try
                {
                    stream.GetFeature(readFeatureBuffer);
                    Logger.Debug(
                        $"B03 session={sessionId} feature-get-result responseSource={BatteryResponseSource.Feature} attempt={attempt} length={readFeatureBuffer.Length} bytes={ToHexDump(readFeatureBuffer)}");

                    if (BurstProCommands.TryParseBattery(
                        readFeatureBuffer,
                        out var featureValue,
                        out var featureOffset,
                        out var featureError))
                    {
                        // PhysicalKey is left empty here because TryFindBattery fills it in.
                        batteryResult = new BatteryReading(
                            featureValue.Percent,
                            featureValue.IsCharging,
                            featureValue.ChargingState,
                            (ushort)device.ProductID,
                            BatteryResponseSource.Feature,
                            string.Empty);
                        Logger.Debug(
                            $"B03 session={sessionId} parsed responseSource={BatteryResponseSource.Feature} offset={featureOffset} percent={featureValue.Percent} charging={featureValue.IsCharging} chargingState=0x{featureValue.ChargingState:X2}");
                        return true;
                    }

                    Logger.Debug(
                        $"B03 session={sessionId} parse result=invalid responseSource={BatteryResponseSource.Feature} attempt={attempt} error={featureError}");
                }
                catch (Exception exception)
                    when (exception is not PauseBlockedException)
                {
                    Logger.Warn(
                        $"B03 session={sessionId} feature-get-failed responseSource={BatteryResponseSource.Feature} attempt={attempt} message={exception.Message}");
                }
                finally
                {
                    // The finally block also runs on the successful return, so even a good reading
                    // costs this 100 ms.
                    WaitForResponse(cancellationToken, sessionId, $"feature-get-retry{attempt}");
                }

                var inputRequest = BurstProCommands.BuildProfileRequest(profile, reportedInputReportLength);
                try
                {
                    Logger.Debug(
                        $"B03 session={sessionId} input-request attempt={attempt} requestBytes={ToHexDump(inputRequest)}");
                    stream.SetFeature(inputRequest);
                }
                catch (Exception exception)
                    when (exception is not PauseBlockedException)
                {
                    Logger.Warn(
                        $"B03 session={sessionId} input-request failed attempt={attempt} message={exception.Message}");
                }

                WaitForResponse(cancellationToken, sessionId, $"after-input-request{attempt}");

                // The buffer is at least FullReportLength long; for example, an input report
                // length of 16 gives 30 bytes and 64 gives 64.
                var readFeatureRetryBuffer = new byte[Math.Max(device.GetMaxInputReportLength(), FullReportLength)];
                try
                {
                    var actualLength = stream.Read(readFeatureRetryBuffer, 0, readFeatureRetryBuffer.Length);
                    // Only the bytes actually read are parsed; Math.Max keeps Take from getting a
                    // negative count.
                    var actualBytes = readFeatureRetryBuffer.Take(Math.Max(0, actualLength)).ToArray();
                    Logger.Debug(
                        $"B03 session={sessionId} input-read-result responseSource={BatteryResponseSource.Input} attempt={attempt} length={actualLength} bytes={ToHexDump(actualBytes)}");

                    if (BurstProCommands.TryParseBatteryAlt(
                        actualBytes,
                        out var retryFeatureValue,
                        out var retryFeatureOffset,
                        out var retryFeatureError))
                    {
                        batteryResult = new BatteryReading(
                            retryFeatureValue.Percent,
                            retryFeatureValue.IsCharging,
                            retryFeatureValue.ChargingState,
                            (ushort)device.ProductID,
                            BatteryResponseSource.Input,
                            string.Empty);
                        Logger.Debug(
                            $"B03 session={sessionId} parsed responseSource={BatteryResponseSource.Input} offset={retryFeatureOffset} percent={retryFeatureValue.Percent} charging={retryFeatureValue.IsCharging} chargingState=0x{retryFeatureValue.ChargingState:X2}");
                        return true;
                    }

                    Logger.Debug(
                        $"B03 session={sessionId} parse result=invalid responseSource={BatteryResponseSource.Input} attempt={attempt} error={retryFeatureError}");
                }
                catch (TimeoutException)
                {
                    // A silent device is expected here, so the timeout is logged at debug level
                    // and the next attempt continues.
                    Logger.Debug(
                        $"B03 session={sessionId} input-read-timeout responseSource={BatteryResponseSource.Input} attempt={attempt} timeoutMs={500}");
                }
                catch (Exception exception)
                    when (exception is not PauseBlockedException)
                {
                    Logger.Warn(
                        $"B03 session={sessionId} input-read-failed responseSource={BatteryResponseSource.Input} attempt={attempt} message={exception.Message}");
                }
                finally
                {
                    // As with the feature read, this delay also runs before a successful return.
                    WaitForResponse(cancellationToken, sessionId, $"input-read-retry{attempt}");
                }
            }

            // Reached only after all three attempts failed to parse a reading from either response
            // path.
            Logger.Warn(
                $"B03 session={sessionId} read end pid=0x{device.ProductID:X4} profile={profile.Name} result=noValidResponse attempts={3} Path={devicePath}");

            return false;
        }
        catch (Exception exception)
            when (exception is not PauseBlockedException)
        {
            // Open failures and the unguarded lighting request end here. An
            // OperationCanceledException thrown inside the read is also caught here and becomes
            // false; the check at the top of TryFindBattery's next iteration then throws.
            Logger.Warn(
                $"B03 session={sessionId} read failed pid=0x{device.ProductID:X4} Feature={reportedInputReportLength} Path={devicePath} message={exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends each report from BuildReportSequence in order, with a 100 ms wait after each. A failed
    /// request is logged and skipped, so the sequence only stops early on cancellation or pause.
    /// The product id is used only in the log text.
    /// </summary>
    private static void InitializeKonePureMilitary(
        HidStream stream,
        DeviceDescriptor profile,
        int inputReportLength,
        CancellationToken cancellationToken,
        string sessionId,
        int productIdForDiagnostics)
    {
        var initRequests = BurstProCommands.BuildReportSequence(profile, inputReportLength);

        Logger.Debug(
            $"B03 session={sessionId} init start pid=0x{productIdForDiagnostics:X4} profile={profile.Name} requestCount={initRequests.Count} delayMs={100}");

        for (var index = 0; index < initRequests.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            var request = initRequests[index];
            try
            {
                Logger.Debug(
                    $"B03 session={sessionId} init request {index + 1}/{initRequests.Count} requestBytes={ToHexDump(request)}");
                stream.SetFeature(request);
                Logger.Debug(
                    $"B03 session={sessionId} init request ok {index + 1}/{initRequests.Count}");
            }
            catch (Exception exception)
                when (exception is not PauseBlockedException)
            {
                Logger.Warn(
                    $"B03 session={sessionId} init request failed {index + 1}/{initRequests.Count} message={exception.Message}");
            }

            WaitForResponse(cancellationToken, sessionId, $"init-{index + 1}/{initRequests.Count}");
        }

        Logger.Debug(
            $"B03 session={sessionId} init end pid=0x{productIdForDiagnostics:X4} requestCount={initRequests.Count}");
    }

    /// <summary>
    /// Blocks on the token's wait handle, so a cancellation wakes it before the 100 ms are up.
    /// WaitOne returns true only when the token is signalled, and only then are cancellation and
    /// the pause gate checked.
    /// </summary>
    private static void WaitForResponse(CancellationToken cancellationToken, string sessionId, string context)
    {
        const int delayMs = 100;
        Logger.Debug(
            $"B03 session={sessionId} read wait context={context} delayMs={delayMs}");
        if (cancellationToken.WaitHandle.WaitOne(delayMs))
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
        }
    }

    /// <summary>
    /// Uses the feature report length: exactly 30 adds 200, longer adds 120 and shorter adds
    /// nothing; eligibility adds 1000. Because eligibility needs at least 30 bytes, an eligible
    /// interface always scores 1200 or 1120.
    /// </summary>
    private static int CandidateScore(HidDevice device)
    {
        var score = 0;
        var inputLength = device.GetMaxFeatureReportLength();

        if (inputLength >= FullReportLength)
        {
            score += inputLength == FullReportLength ? 200 : 120;
        }

        if (IsVerificationEligible(device))
        {
            score += 1000;
        }

        return score;
    }

    /// <summary>
    /// A blank preference never matches, so the bonus only applies after a successful read has
    /// stored a path.
    /// </summary>
    private static int CandidateScore(HidDevice device, string? preferredDevicePath)
    {
        if (!string.IsNullOrWhiteSpace(preferredDevicePath)
            && string.Equals(device.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase))
        {
            return 1000;
        }

        return 0;
    }

    /// <summary>
    /// All four conditions are required: feature and input report lengths of at least 30, and a
    /// path containing both protocol markers, compared case-insensitively. A null path becomes
    /// empty and always fails.
    /// </summary>
    private static bool IsVerificationEligible(HidDevice device)
    {
        var inputLength = device.GetMaxFeatureReportLength();
        var outputLength = device.GetMaxInputReportLength();
        var path = device.DevicePath ?? string.Empty;

        return inputLength >= FullReportLength
            && outputLength >= FullReportLength
            && path.IndexOf(RoccatProtocol.MouseCollectionMarker, StringComparison.OrdinalIgnoreCase) >= 0
            && path.IndexOf(RoccatProtocol.UsbHidTransport, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The arguments are constants, so every call yields the same id, which every scan uses as the
    /// single _candidates key.
    /// </summary>
    private static string CreateDeviceId()
    {
        return BatteryTextFormatter.FormatDeviceStatus("roccat", RoccatVendorId, KonePureMilitaryProductId);
    }

    /// <summary>
    /// BitConverter gives uppercase pairs joined by dashes, so bytes 0x01 and 0xA0 become "01 A0".
    /// </summary>
    private static string ToHexDump(IEnumerable<byte> bytes)
    {
        return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
    }

    /// <summary>
    /// Mutable state shared across scans through _candidates. PreferredDevicePath records the
    /// interface that last answered, the Initialized fields record where the init sequence last
    /// ran, and the remaining flags and product id are set after a successful read.
    /// </summary>
    private sealed class DeviceState
    {
        public DeviceState(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; }

        public string PreferredDevicePath { get; set; } = string.Empty;

        public ushort LastProductId { get; set; }

        public bool IsVerified { get; set; }

        public bool InitializationAttempted { get; set; }

        public string InitializedDevicePath { get; set; } = string.Empty;

        public ushort InitializedProductId { get; set; }

        public bool UiReported { get; set; }
    }

    /// <summary>
    /// A single reading together with the interface it came from and the way it was obtained.
    /// PhysicalKey defaults to empty until TryFindBattery copies the reading with the resolved key.
    /// </summary>
    private readonly record struct BatteryReading(
        int Percent,
        bool IsCharging,
        byte ChargingState,
        ushort ProductId,
        BatteryResponseSource ResponseSource,
        string PhysicalKey = "");
}
