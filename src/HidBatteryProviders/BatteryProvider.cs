/*
 * Finds matching USB HID game-pad collections with HidSharp, sends each a battery query and
 * reports the charge level and charging state to an IBatteryProviderContext. StartScanAsync
 * enumerates devices, picks one collection per resolved device key, probes at most two per pass
 * and marks those that answer as verified. ReportValueAsync re-reads only entries already verified
 * and present, so a scan must mark a controller before polling reads it. Both passes share the
 * _devices cache and the stored context, and both drop cache entries whose key is no longer seen.
 */
using Core;
using DeviceProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using SMS.Shared.Constants;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UsbCapture;

namespace HidBatteryProviders;

public sealed class BatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Discovery keeps only HID devices with this vendor ID.
    /// </summary>
    private const int VendorId = 9610;
    /// <summary>
    /// IsTogarXInputPad accepts only devices with this product ID.
    /// </summary>
    private const int ProductId = 336;
    /// <summary>
    /// Minimum output report length for a collection to be probed, and the smallest read buffer
    /// used.
    /// </summary>
    private const int ReportLength = 20;
    /// <summary>
    /// Each blocking read waits this long before raising TimeoutException.
    /// </summary>
    private const int ReadTimeoutMilliseconds = 250;
    /// <summary>
    /// Total read window per attempt; if every read times out, this allows about 4000 / 250 = 16
    /// reads.
    /// </summary>
    private const int MaximumReportWaitMilliseconds = 4000;

    /// <summary>
    /// Cached state for one controller, keyed by its identity key and shared by the scan and poll
    /// passes. IsVerified gates polling, UiReported keeps a controller from being added to the UI
    /// again, and LastSharedIdentity holds the identity seen in the latest read attempt.
    /// </summary>
    private sealed class DeviceEntry
    {
        private readonly string _deviceId;
        private ushort _productId;
        private bool _isVerified;
        private bool _uiReported;
        private DeviceIdentity2 _lastSharedIdentity;
        private string _devicePath = string.Empty;
        private string _displayName = Labels.Unknown;

        public DeviceEntry(string deviceId) { _deviceId = deviceId; }
        public string DeviceId => _deviceId;
        public string DevicePath { get => _devicePath; set => _devicePath = value; }
        public string DisplayName { get => _displayName; set => _displayName = value; }
        public ushort ProductId { get => _productId; set => _productId = value; }
        public bool IsVerified { get => _isVerified; set => _isVerified = value; }
        public bool UiReported { get => _uiReported; set => _uiReported = value; }
        public DeviceIdentity2 LastSharedIdentity { get => _lastSharedIdentity; set => _lastSharedIdentity = value; }
    }

    /// <summary>
    /// Percent comes from the parser and is 0 to 100; IsCharging is true only for status byte 16.
    /// </summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging);

    /// <summary>
    /// Keys are compared without case, matching the comparers used for grouping and for the
    /// active-key sets.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceEntry> _devices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built once and written unchanged as the first report of every read attempt.
    /// </summary>
    private static readonly byte[] _deviceReadySequence = BatteryProtocol3.BuildBatteryQuery();
    
    /// <summary>
    /// Kept so RemoveInactiveDevices can remove entries from the UI; each public entry point
    /// overwrites it with the context it receives.
    /// </summary>
    private IBatteryProviderContext _context;
    public string Name => BatterySourceIdentity.InteriorTogar;

    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        _context = context;
        // The key map is fetched asynchronously first; the blocking HID enumeration and reads then
        // run on a pool thread.
        var shareReportIds = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() => ReadTogarDevices(context, shareReportIds, cancellationToken), cancellationToken);
    }

    public async Task ReportValueAsync(IBatteryProviderContext context, int pollSeconds, CancellationToken cancellationToken)
    {
        _context = context;
        var shareReportIds = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() => ReadCachedTogarDevices(context, pollSeconds, shareReportIds, cancellationToken), cancellationToken);
    }

    private void ReadTogarDevices(IBatteryProviderContext context, IReadOnlyDictionary<string, Guid> shareReportIds, CancellationToken cancellationToken)
    {
        try
        {
            // Keeps vendor matches, drops product IDs that BatteryProtocol3 handles, then requires
            // the pad's product ID and path markers and a USB connection.
            var discovered = DeviceList.Local
                .GetHidDevices()
                .Where(device => device.VendorID == VendorId)
                .Where(device => !IsBatteryProtocol3Device(device))
                .Where(device => IsTogarXInputPad(device))
                .Where(device => DeviceScanner.IsUsbDevice(device))
                .ToList();

            // Several HID collections can share one device key; each group keeps its highest
            // PriorityScore, then lowest ProductID, then first path, and the survivors are probed
            // best-scored first.
            var orderedDevices = discovered
                .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, shareReportIds), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(PriorityScore).ThenBy(device => device.ProductID).ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase).First())
                .OrderByDescending(PriorityScore)
                .ToList();

            Logger.Info($"Discovering Togar interior battery targets. Vendor={VendorId:X4}. Matching HID Collections={orderedDevices.Count}. XInput={ProductId:X4}.");
            
            // Keys are added before any skip below, so skipped collections still count as present
            // and are not removed at the end.
            var activeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int verifiedControllerCount = 0;
            foreach (var info in orderedDevices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var identityKey = DeviceScanner.CombineKey(UsbConstants.XInput, DeviceScanner.ResolveDeviceKey(info, shareReportIds));
                activeKeys.Add(identityKey);
                
                // The same key returns the existing entry, so verification and UI flags survive
                // later scans.
                var controller = _devices.GetOrAdd(identityKey, _ => new DeviceEntry(identityKey));
                controller.DevicePath = info.DevicePath ?? string.Empty;
                controller.ProductId = (ushort)info.ProductID;
                controller.DisplayName = GetHidControllerName(info);
                
                Logger.Info($"Togar HID interface: name='{controller.DisplayName}', VID={info.VendorID:X4}, PID={info.ProductID:X4}, path='{controller.DevicePath}'.");
                Logger.Info($"Togar HID lengths: input={info.GetMaxInputReportLength()}, output={info.GetMaxOutputReportLength()}, feature={info.GetMaxFeatureReportLength()}");
                // An already verified controller is not probed again here; polling refreshes its
                // level.
                if (controller.IsVerified)
                {
                    if (!controller.UiReported)
                    {
                        // Reports -1 percent with the Plugged label because no reading is taken
                        // for this entry.
                        context.UpsertDevice(controller.DisplayName, controller.DeviceId, -1, Labels.Plugged, DeviceSource.Togar, false, false, false, false, false, null);
                        controller.UiReported = true;
                    }
                    continue;
                }
                // Collections without a 20-byte output report or without input reports cannot take
                // the query, so they are neither probed nor reported.
                if (!IsVerifyCapableHidCollection(info))
                {
                    Logger.Info($"Skipping non-verifiable Togar HID collection. InputBytes={PriorityScore(info)}, path={controller.DevicePath}");
                    continue;
                }
                // The counter rises before each probe, so the cap counts attempted probes in this
                // pass, whether or not they succeed.
                if (verifiedControllerCount >= 2)
                {
                    Logger.Info($"Skipping extra Togar collection after two controllers were already verified. InterfaceScore={PriorityScore(info)}, path={controller.DevicePath}");
                    continue;
                }

                verifiedControllerCount++;
                if (TryReadController(info, controller, cancellationToken, out var controllerReading))
                {
                    controller.IsVerified = true;
                    controller.UiReported = true;
                    context.UpsertDevice(controller.DisplayName, controller.DeviceId, controllerReading.Percent, controllerReading.IsCharging ? Labels.Charging : Labels.Plugged, DeviceSource.Togar, false, false, false, controllerReading.IsCharging, false, null);
                    Logger.Info($"Reported verified Togar controller: name='{controller.DisplayName}', percent={controllerReading.Percent}, charging={controllerReading.IsCharging}");
                }
                else if (!controller.UiReported && !IsVerifiedControllerReport(controller.LastSharedIdentity))
                {
                    context.UpsertDevice(controller.DisplayName, controller.DeviceId, -1, Labels.Plugged, DeviceSource.Togar, false, false, false, false, false, null);
                    controller.UiReported = true;
                }
            }

            // Drops cached entries whose key was not seen in this pass and removes them from the
            // UI.
            RemoveInactiveDevices(activeKeys);
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Error(Labels.TogarEnumerationFailedPrefix + ex.Message, ex);
        }
    }

    private void ReadCachedTogarDevices(IBatteryProviderContext context, int pollSeconds, IReadOnlyDictionary<string, Guid> shareReportIds, CancellationToken cancellationToken)
    {
        try
        {
            // Same filters as the scan, but grouped straight to the combined identity key so
            // lookups match DeviceEntry.DeviceId.
            var currentDevices = DeviceList.Local.GetHidDevices()
                .Where(device => device.VendorID == VendorId)
                .Where(device => !IsBatteryProtocol3Device(device))
                .Where(device => IsTogarXInputPad(device))
                .Where(device => DeviceScanner.IsUsbDevice(device))
                .GroupBy(device => DeviceScanner.CombineKey(UsbConstants.XInput, DeviceScanner.ResolveDeviceKey(device, shareReportIds)), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.OrderByDescending(PriorityScore).ThenBy(device => device.ProductID).ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase).First(), StringComparer.OrdinalIgnoreCase);

            foreach (var cached in _devices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var controller = cached.Value;
                // Called for every cached entry, including unverified or unplugged ones, before
                // they are filtered out.
                context.NotifyBatteryLevel(controller.DeviceId, pollSeconds);

                if (!controller.IsVerified || !currentDevices.TryGetValue(controller.DeviceId, out var device))
                {
                    continue;
                }

                // The path is refreshed because the chosen collection may have moved since the
                // scan.
                controller.DevicePath = device.DevicePath ?? string.Empty;
                if (!TryReadController(device, controller, cancellationToken, out var reading))
                {
                    // A Preserve or extended identity only logs; any other failure publishes a
                    // flagged Plugged update so the entry stays visible without a new level.
                    if (IsVerifiedControllerReport(controller.LastSharedIdentity))
                    {
                        Logger.Info($"Preserving shared Togar controller '{controller.DisplayName}', id={controller.DeviceId}");
                    }
                    else
                    {
                        Logger.Info($"Preserving cached Togar controller '{controller.DisplayName}', id={controller.DeviceId}");
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, controller.DisplayName, controller.DeviceId, DeviceSource.Togar, Labels.Plugged);
                    }
                    continue;
                }

                context.UpsertDevice(controller.DisplayName, controller.DeviceId, reading.Percent, reading.IsCharging ? Labels.Charging : Labels.Plugged, DeviceSource.Togar, false, false, false, reading.IsCharging, false, null);
            }

            // Entries whose key is missing from the current enumeration are removed, whether
            // verified or not.
            RemoveInactiveDevices(currentDevices.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Error(Labels.TogarEnumerationFailedPrefix + ex.Message, ex);
        }
    }

    /// <summary>
    /// Opens the collection, writes the query once, then reads until a battery packet parses or the
    /// 4000 ms window ends. Returns true with the reading on success; a Preserve or extended shared
    /// identity ends the attempt at once with false. Other exceptions, including cancellation
    /// raised in the loop, are logged and give false, so the caller's next cancellation check stops
    /// the pass.
    /// </summary>
    private static bool TryReadController(
        HidDevice info,
        DeviceEntry controller,
        CancellationToken cancellationToken,
        out BatteryReading reading)
    {
        reading = default;
        // Short random tag that ties together every log line of one attempt.
        var attemptId = Guid.NewGuid().ToString(Labels.DevicePathGuidFormat)[..8];
        // Built only for the log message.
        var devicePath = string.Concat(Labels.DevicePathPrefix, info.VendorID.ToString(Labels.HexFourDigitFormat), Labels.DevicePathProductPrefix, info.ProductID.ToString(Labels.HexFourDigitFormat), Labels.DevicePathSuffix, controller.DevicePath);
        bool sawSharedIdentity = false;
        // Cleared first so callers never see an identity left from an earlier attempt.
        controller.LastSharedIdentity = DeviceIdentity2.None;
        
        try
        {
            // Disposing the stream at the end of the method closes the handle on every return
            // path.
            using var connection = info.Open();
            connection.ReadTimeout = ReadTimeoutMilliseconds;

            Logger.Info($"Togar attempt {attemptId}: waiting for repairing handshake.");
            Logger.Info($"Togar attempt {attemptId}: checking path={devicePath}");
            SendReport(connection, attemptId, _deviceReadySequence, "device-ready-sequence-0");

            int attempts = 0;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < MaximumReportWaitMilliseconds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                attempts++;
                // Sized to the larger of the reported input length and 20 bytes, and allocated
                // fresh for each read.
                var buffer = new byte[Math.Max(info.GetMaxInputReportLength(), ReportLength)];
                try
                {
                    int count = connection.Read(buffer, 0, buffer.Length);
                    // Guards against a negative count before trimming the buffer to the bytes
                    // actually read.
                    var response = buffer.Take(Math.Max(count, 0)).ToArray();
                    Logger.Info($"Togar attempt {attemptId}: read #{attempts}, bytes={count}, response={ToHex(response)}");
                    if (count <= 0) { Logger.Warn($"Togar attempt {attemptId}: read returned bytes={count}"); continue; }

                    // A pre-battery packet carries an identity but no level, so reading goes on
                    // unless that identity is one that ends the attempt.
                    if (BatteryPacketSignatures.TryParsePreBatteryPacket(response, out var sharedIdentity, out var sharedIdentityOffset))
                    {
                        sawSharedIdentity = true;
                        controller.LastSharedIdentity = sharedIdentity;
                        Logger.Info($"Togar attempt {attemptId}: shared pad identity='{sharedIdentity}', offset={sharedIdentityOffset}, response={ToHex(response)}");
                        if (IsVerifiedControllerReport(sharedIdentity))
                        {
                            Logger.Warn($"Togar attempt {attemptId}: skipping report for shared pad identity='{sharedIdentity}', path={controller.DevicePath}");
                            return false;
                        }
                        continue;
                    }

                    if (!TryParseInteriorBattery(response, out reading, out var telemetryOffset, out var parseFailure))
                    {
                        Logger.Warn($"Togar attempt {attemptId}: read #{attempts} unsupported, reason={parseFailure}");
                        continue;
                    }

                    Logger.Info($"Togar attempt {attemptId}: accepted response at offset={telemetryOffset}, percent={reading.Percent}, charging={reading.IsCharging}, path={controller.DevicePath}");
                    if (!sawSharedIdentity)
                    {
                        Logger.Info($"Togar attempt {attemptId}: verified Togar controller at path={controller.DevicePath}");
                    }
                    return true;
                }
                catch (TimeoutException) { Logger.Info($"Togar attempt {attemptId}: read #{attempts} timed out."); }
            }
            Logger.Warn($"Togar attempt {attemptId}: no supported responses received after {attempts} reads, path={controller.DevicePath}");
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Warn($"Togar attempt {attemptId}: error. {ex.Message}");
        }
        return false;
    }

    private static bool IsVerifyCapableHidCollection(HidDevice info)
    {
        // For example, a collection with a 20-byte output report and 64-byte input report passes;
        // one with an 8-byte output report does not.
        return info.GetMaxOutputReportLength() >= ReportLength
            && info.GetMaxInputReportLength() > 0;
    }

    private static void SendReport(
        HidStream connection,
        string attemptId,
        byte[] report,
        string label)
    {
        Logger.Info($"Togar attempt {attemptId}: sending {label}, report={BitConverter.ToString(report)}");
        connection.Write(report);
    }

    private static bool IsTogarXInputPad(HidDevice info)
    {
        var path = info.DevicePath ?? string.Empty;
        // All three must hold: the exact product ID and both path markers, compared without case.
        return info.ProductID == ProductId
            && path.IndexOf(UsbConstants.ProductFamilyMarker, StringComparison.OrdinalIgnoreCase) >= 0
            && path.IndexOf(UsbConstants.MIPathMarker, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// True for the Preserve identity or any identity BatteryPacketSignatures treats as extended.
    /// </summary>
    private static bool IsVerifiedControllerReport(DeviceIdentity2 identity) =>
        identity == DeviceIdentity2.Preserve || BatteryPacketSignatures.IsExtendedSignature(identity);

    private static bool IsBatteryProtocol3Device(HidDevice info) => BatteryProtocol3.IsTargetDevice(info.ProductID);

    /// <summary>
    /// Ranks collections of one device so the one best suited to the query wins. Example: output
    /// 64, input 20, feature 0, product name containing the XInput marker and no mouse marker in
    /// the path gives 20 + 20 + 2 + 2 = 44; with input 64 instead it gives 20 + 4 + 2 + 2 = 28, and
    /// a mouse marker subtracts 8 more.
    /// </summary>
    private static int PriorityScore(HidDevice info)
    {
        int score = 0;
        int inputReportLength = info.GetMaxInputReportLength();
        int outputReportLength = info.GetMaxOutputReportLength();
        int featureReportLength = info.GetMaxFeatureReportLength();
        var path = info.DevicePath ?? string.Empty;
        var productName = info.GetProductName() ?? string.Empty;

        if (outputReportLength >= 20) score += 20;
        if (inputReportLength == 20) score += 20;
        else if (inputReportLength > 0) score += 4;
        if (featureReportLength == 0) score += 2;
        if (info.ProductID == 443) score += 4;
        if (productName.IndexOf(UsbConstants.XInput, StringComparison.OrdinalIgnoreCase) >= 0) score += 2;
        if (path.IndexOf(UsbConstants.MouInterfaceMarker, StringComparison.OrdinalIgnoreCase) >= 0) score -= 8;

        return score;
    }

    private static bool TryParseInteriorBattery(byte[] response, out BatteryReading reading, out int offset, out string reason)
    {
        reading = default;
        offset = -1;
        reason = string.Empty;
        // The header may start at the first or the second byte of the response.
        var candidateOffsets = new[] { 0, 1 };
        foreach (var candidateOffset in candidateOffsets)
        {
            // Skips an offset unless the response holds bytes at offset + 6 and offset + 7.
            if (response.Length <= candidateOffset + 7)
            {
                continue;
            }

            var hasExpectedPrefix = true;
            for (int index = 0; index < BatteryProtocol3.FinalResponseHeader.Length; index++)
            {
                if (response[candidateOffset + index] == BatteryProtocol3.FinalResponseHeader[index]) continue;
                hasExpectedPrefix = false;
                break;
            }

            // Only an offset whose bytes match the whole header is parsed; the first such offset
            // decides the result, and offset 1 is not tried after a rejected value at offset 0.
            if (!hasExpectedPrefix)
            {
                continue;
            }

            // Example: header at offset 1, byte 7 = 57 and byte 8 = 16 gives 57 percent, charging;
            // byte 8 = 0 gives 57 percent, not charging.
            int battery = response[candidateOffset + 6];
            if (battery < 0 || battery > 100)
            {
                reason = string.Format(Labels.UnsupportedOffsetBatteryFormat, battery, candidateOffset);
                return false;
            }
            var status = response[candidateOffset + 7];
            switch (status)
            {
                case 0:
                case 16:
                    reading = new BatteryReading(battery, status == 16);
                    offset = candidateOffset;
                    return true;
            }
            // Any status other than 0 or 16 rejects the packet, and the reason names the status
            // and offset.
            reason = string.Format(Labels.UnsupportedOffsetStatusFormat, status, candidateOffset);
            return false;
        }
        // When no offset matched, the reason shows the expected header beside the first header
        // length + 1 bytes received, or the whole response if it is shorter than the header.
        var prefix = response.Length >= BatteryProtocol3.FinalResponseHeader.Length
            ? ToHex(response.Take(Math.Min(response.Length, BatteryProtocol3.FinalResponseHeader.Length + 1)).ToArray())
            : ToHex(response);
        reason = Labels.UnrecognizedKnownOffsetResponsePrefix + ToHex(BatteryProtocol3.FinalResponseHeader.ToArray()) + Labels.ResponseSeparator + prefix;
        return false;
    }

    private static string GetHidControllerName(HidDevice info)
    {
        var productName = info.GetProductName();
        // Empty names and the generic default HID name both map to the Unknown label.
        if (string.IsNullOrWhiteSpace(productName) || string.Equals(productName, Labels.HidDeviceDefaultName, StringComparison.OrdinalIgnoreCase))
            return Labels.Unknown;
        return productName;
    }

    private void RemoveInactiveDevices(IReadOnlySet<string> activeKeys)
    {
        foreach (var pair in _devices)
        {
            // Skips keys still active and keys that another pass already removed, so each missing
            // entry is reported once.
            if (activeKeys.Contains(pair.Key) || !_devices.TryRemove(pair.Key, out var removed))
            {
                continue;
            }

            Logger.Info("Removing missing Togar controller: " + removed.DisplayName);
            // Uses the context stored by the most recent entry call.
            _context?.RemoveDevice(removed.DeviceId);
        }
    }

    /// <summary>
    /// Gives upper-case hex bytes separated by spaces, for example { 0x0A, 0xFF } becomes "0A FF";
    /// an empty array gives an empty string.
    /// </summary>
    private static string ToHex(byte[] bytes) => bytes.Length == 0
        ? string.Empty
        : BitConverter.ToString(bytes).Replace('-', ' ');
}
