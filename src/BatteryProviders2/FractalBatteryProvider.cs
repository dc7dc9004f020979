/*
 * Reads battery level and charging state from USB HID devices with vendor id 0x36BC and passes
 * them to the provider context. Each HID endpoint of that vendor is grouped under one device key,
 * and the highest scoring endpoint of each group is queried. StartScanAsync runs a full pass that
 * marks a device verified after its first successful read. ReportValueAsync re-queries only
 * devices already cached and verified, so a device is polled there only after a full scan has
 * verified it. Both passes share _deviceStates and drop entries whose key is no longer present.
 */
using System.Collections.Concurrent;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;

namespace BatteryProviders2;

/// <summary>
/// Reads battery status from Fractal HID devices that present vendor-specific wireless receiver HID ids.
/// </summary>
public sealed class FractalBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Vendor id used to filter HID endpoints in both scan paths.
    /// </summary>
    private const int FractalVendorId = 0x36BC;
    /// <summary>
    /// Request size in bytes; ScoreDevice and the feature-report fallback compare report lengths
    /// against this size.
    /// </summary>
    private const int BatteryRequestLength = 64;
    private const int ReadTimeoutMilliseconds = 1500;
    /// <summary>
    /// Byte index of the battery percent, counted from where the three-byte response header starts.
    /// </summary>
    private const int BatteryPayloadOffset = 15;
    /// <summary>
    /// Byte index of the charging flag from the header start; it is the highest index read, so it
    /// sets the minimum response length.
    /// </summary>
    private const int ChargingStatePayloadOffset = 23;

    /// <summary>
    /// Built once and shared read-only by the send actions, the response header check and the
    /// report length comparisons.
    /// </summary>
    private static readonly byte[] BatteryRequestTemplate = BuildBatteryRequestTemplate();
    /// <summary>
    /// Keyed by the "HID"-prefixed device key, case-insensitive like the grouping comparers, so
    /// keys from both scan paths match.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> _deviceStates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Kept from the latest call because RemoveMissingDevices takes no context parameter and needs
    /// one to report removals.
    /// </summary>
    private IBatteryProviderContext? _context;

    /// <inheritdoc />
    public string Name => "Fractal 3.6.3";

    /// <inheritdoc />
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // Stored before any await so removals during this pass go to the current context.
        _context = context;
        Dictionary<string, Guid> interfaceGuidCache = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        // The HID enumeration and blocking reads run on the thread pool; a token already cancelled
        // keeps the work from starting.
        await Task.Run(() => ScanAndQueryDevices(interfaceGuidCache, context, cancellationToken), cancellationToken);
    }

    /// <inheritdoc />
    public async Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
    {
        _context = context;
        Dictionary<string, Guid> interfaceGuidCache = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        // Same handoff as the full scan, but only cached verified devices are read.
        await Task.Run(() => QueryKnownDevices(interfaceGuidCache, context, batteryRound, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Scans HID topology and queries eligible Fractal receiver endpoints.
    /// </summary>
    /// <param name="interfaceGuidCache">Device interface class cache.</param>
    /// <param name="context">Downstream provider context.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    private void ScanAndQueryDevices(Dictionary<string, Guid> interfaceGuidCache, IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        try
        {
            // GetHidDevices is enumerated fresh on each pass, so unplugged endpoints drop out of
            // the grouping.
            DeviceList hidDevices = DeviceList.Local;
            // Composite devices expose several endpoints under one key; ordering by score, then
            // lowest product id, then path picks one stable endpoint per key.
            List<HidDevice> fractalDevices = hidDevices.GetHidDevices()
                .Where(static device => device.VendorID == FractalVendorId)
                .Where(DeviceScanner.IsUsbDevice)
                .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, interfaceGuidCache), StringComparer.OrdinalIgnoreCase)
                .Select(static group => group
                    .OrderByDescending(ScoreDevice)
                    .ThenBy(static device => device.ProductID)
                    .ThenBy(static device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .First())
                .ToList();

            Logger.Log("Fractal: enumerated HID endpoints from vendor 0x" + FractalVendorId.ToString("X4") + " after filtering: " + fractalDevices.Count);
            var activeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (HidDevice device in fractalDevices)
            {
                // Checked per device so cancellation or a pause stops the pass between reads
                // rather than during one.
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                // Same key shape as QueryKnownDevices builds in its GroupBy, which lets the fast
                // path find this state again.
                string deviceId = DeviceScanner.CombineKey("HID", DeviceScanner.ResolveDeviceKey(device, interfaceGuidCache));
                activeIds.Add(deviceId);
                // GetOrAdd keeps the existing state for a known key, so the IsVerified and
                // UiReported flags survive across scans.
                DeviceState state = _deviceStates.GetOrAdd(deviceId, static key => new DeviceState(key));
                state.DisplayName = FormatDeviceName(device);
                state.ProductId = (ushort)device.ProductID;
                state.DevicePath = device.DevicePath ?? string.Empty;

                Logger.Log("Fractal candidate: " + state.DisplayName + " VID 0x" + device.VendorID.ToString("X4") + " PID 0x" + device.ProductID.ToString("X4") + " path " + state.DevicePath);
                Logger.Log("Fractal report capabilities: input=" + device.GetMaxInputReportLength() + " output=" + device.GetMaxOutputReportLength() + " feature=" + device.GetMaxFeatureReportLength());

                // A device read successfully once is not read again here; it only gets a
                // placeholder entry if the UI has not yet seen it.
                if (state.IsVerified)
                {
                    if (!state.UiReported)
                    {
                        // Percent -1 with "Unknown" status is the placeholder used whenever no
                        // reading is available.
                        context.UpsertDevice(state.DisplayName, state.DeviceId, -1, "Unknown", DeviceSource.Fractal, false, false, false, false, false, null);
                        state.UiReported = true;
                    }
                    continue;
                }

                // A device that fails stays unverified, so the next full scan tries it again,
                // while QueryKnownDevices skips it.
                if (!TryReadBatteryWithStream(device, state, out BatteryReading battery))
                {
                    if (!state.UiReported)
                    {
                        context.UpsertDevice(state.DisplayName, state.DeviceId, -1, "Unknown", DeviceSource.Fractal, false, false, false, false, false, null);
                        state.UiReported = true;
                    }
                    continue;
                }

                // From here on QueryKnownDevices polls this device on each round.
                state.IsVerified = true;
                state.UiReported = true;
                context.UpsertDevice(state.DisplayName, state.DeviceId, battery.Percent, battery.IsCharging ? "Charging" : "Unknown", DeviceSource.Fractal, false, false, false, battery.IsCharging, false, null);
                Logger.Log("Fractal battery reading: " + state.DisplayName + " = " + battery.Percent + "%, charging=" + battery.IsCharging);
            }

            // Cached states whose key was not seen in this pass are removed and reported to the
            // context.
            RemoveMissingDevices(activeIds);
        }
        catch (Exception exception) when (exception is not PauseBlockedException)
        {
            Logger.Log("Fractal battery scan threw: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Queries only devices previously identified by a full scan.
    /// </summary>
    /// <param name="interfaceGuidCache">Device interface class cache.</param>
    /// <param name="context">Downstream provider context.</param>
    /// <param name="batteryRound">Battery round from the monitor.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    private void QueryKnownDevices(Dictionary<string, Guid> interfaceGuidCache, IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
    {
        try
        {
            // Keys here already carry the "HID" prefix, matching the DeviceState.DeviceId values,
            // so TryGetValue can look them up directly.
            var hidDevicesById = DeviceList.Local.GetHidDevices()
                .Where(static device => device.VendorID == FractalVendorId)
                .Where(DeviceScanner.IsUsbDevice)
                .GroupBy(device => DeviceScanner.CombineKey("HID", DeviceScanner.ResolveDeviceKey(device, interfaceGuidCache)), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    static group => group.Key,
                    static group => group
                        .OrderByDescending(ScoreDevice)
                        .ThenBy(static device => device.ProductID)
                        .ThenBy(static device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .First(),
                    StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, DeviceState> pair in _deviceStates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                DeviceState state = pair.Value;
                // Called for each cached device, including unverified or absent ones, before
                // deciding whether to read it.
                context.NotifyBatteryLevel(state.DeviceId, batteryRound);
                // Unverified devices and verified ones with no current endpoint are skipped;
                // absent ones are removed after the loop.
                if (!state.IsVerified || !hidDevicesById.TryGetValue(state.DeviceId, out HidDevice? device))
                {
                    continue;
                }

                // Refreshed because the chosen endpoint path can differ from the one stored during
                // the full scan.
                state.DevicePath = device.DevicePath ?? string.Empty;
                if (!TryReadBatteryWithStream(device, state, out BatteryReading battery))
                {
                    Logger.Log("Fractal lifecycle battery read failed: " + state.DisplayName + " " + state.DeviceId);
                    // A failed read on a verified device publishes a flagged update with "Unknown"
                    // status instead of removing it.
                    BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.Fractal, "Unknown");
                    continue;
                }

                context.UpsertDevice(state.DisplayName, state.DeviceId, battery.Percent, battery.IsCharging ? "Charging" : "Unknown", DeviceSource.Fractal, false, false, false, battery.IsCharging, false, null);
            }

            // Any cached key not among the present endpoints is removed, whether or not it was
            // verified.
            RemoveMissingDevices(new HashSet<string>(hidDevicesById.Keys, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is not PauseBlockedException)
        {
            Logger.Log("Fractal lifecycle update failed: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Removes cached device state for unplugged receivers.
    /// </summary>
    /// <param name="activeDeviceIds">Device ids seen in the current scan.</param>
    private void RemoveMissingDevices(IReadOnlySet<string> activeDeviceIds)
    {
        // ConcurrentDictionary allows TryRemove while it is being enumerated, so no snapshot copy
        // is needed.
        foreach (KeyValuePair<string, DeviceState> pair in _deviceStates)
        {
            // Skips keys still present, and keys another caller removed first, so RemoveDevice is
            // sent only once per removal.
            if (activeDeviceIds.Contains(pair.Key) || !_deviceStates.TryRemove(pair.Key, out DeviceState? state))
            {
                continue;
            }

            Logger.Log("Fractal wireless receiver removed: " + state.DisplayName);
            _context?.RemoveDevice(state.DeviceId);
        }
    }

    /// <summary>
    /// Reads a battery response over a single HID stream.
    /// </summary>
    /// <param name="device">HID device.</param>
    /// <param name="state">Target receiver state.</param>
    /// <param name="battery">Decoded battery state.</param>
    /// <returns><see langword="true"/> when a battery value was read.</returns>
    private static bool TryReadBatteryWithStream(HidDevice device, DeviceState state, out BatteryReading battery)
    {
        battery = default;
        // A short random tag that ties together the log lines of one open-and-query attempt.
        string attemptId = Guid.NewGuid().ToString("N")[..8];

        try
        {
            using HidStream stream = device.Open();
            stream.ReadTimeout = ReadTimeoutMilliseconds;

            // An output report is tried first; only if it yields no valid response is the request
            // sent again as a feature report.
            if (TryReadBatteryWithWrite(device, stream, attemptId, state, "write", static receiverStream => receiverStream.Write(BatteryRequestTemplate), out battery))
            {
                return true;
            }

            // The feature-report attempt runs only when the endpoint accepts a feature report at
            // least as long as the 64-byte request.
            if (device.GetMaxFeatureReportLength() >= BatteryRequestTemplate.Length &&
                TryReadBatteryWithWrite(device, stream, attemptId, state, "feature-report", static receiverStream => receiverStream.SetFeature(BatteryRequestTemplate), out battery))
            {
                return true;
            }

            Logger.LogWarning("Fractal battery query " + attemptId + ": no raw-IO response for " + state.DevicePath);
            return false;
        }
        catch (Exception exception) when (exception is not PauseBlockedException)
        {
            Logger.LogWarning("Fractal battery query " + attemptId + ": stream failure: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes one request and waits for one HID response through the same open stream handle.
    /// </summary>
    /// <param name="device">HID device.</param>
    /// <param name="stream">Open receiver stream.</param>
    /// <param name="attemptId">Stream attempt id.</param>
    /// <param name="state">Target receiver state.</param>
    /// <param name="operationName">Logical request operation label.</param>
    /// <param name="sendRequestAction">Write action to perform once before reading the response.</param>
    /// <param name="battery">Decoded battery state.</param>
    /// <returns><see langword="true"/> when a battery value was read.</returns>
    private static bool TryReadBatteryWithWrite(
        HidDevice device,
        HidStream stream,
        string attemptId,
        DeviceState state,
        string operationName,
        Action<HidStream> sendRequestAction,
        out BatteryReading battery)
    {
        battery = default;
        byte[] response;

        try
        {
            Logger.Log(
                "Fractal battery query " + attemptId +
                ": sending " + operationName +
                " request bytes=" + BatteryRequestTemplate.Length +
                " payload=" + HexString(BatteryRequestTemplate));
            sendRequestAction(stream);

            // At least 64 bytes, so a device reporting a smaller or zero input length can still
            // deliver a full response.
            byte[] responseBuffer = new byte[Math.Max(device.GetMaxInputReportLength(), BatteryRequestTemplate.Length)];
            int bytesRead = stream.Read(responseBuffer, 0, responseBuffer.Length);
            // A zero-byte read counts as no response; a read that throws is handled by the catch
            // below instead.
            if (bytesRead <= 0)
            {
                Logger.LogWarning("Fractal battery query " + attemptId + ": response timeout or empty read after " + operationName + " read bytes=" + bytesRead);
                return false;
            }

            // Trimmed to the bytes actually read so that the length checks in the parser see the
            // real response size.
            response = responseBuffer.Take(bytesRead).ToArray();
            Logger.Log("Fractal battery query " + attemptId + ": received response from " + operationName + " bytes=" + bytesRead + " payload=" + HexString(response));

            if (!TryParseBatteryResponse(response, out battery, out int batteryOffset, out string decodeStatus))
            {
                Logger.LogWarning("Fractal battery query " + attemptId + ": decode failed after " + operationName + " status=" + decodeStatus);
                return false;
            }

            Logger.Log("Fractal battery query " + attemptId + ": decoded via " + operationName + " responseOffset=" + batteryOffset + " battery=" + battery.Percent + "%, charging=" + battery.IsCharging + " for " + state.DevicePath);
            return true;
        }
        catch (Exception exception) when (exception is not PauseBlockedException)
        {
            Logger.LogWarning("Fractal battery query " + attemptId + ": " + operationName + " failure: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Parses a Fractal HID response carrying a probable battery value.
    /// </summary>
    /// <param name="response">Raw response bytes.</param>
    /// <param name="battery">Decoded battery state.</param>
    /// <param name="responseOffset">Offset where the response starts.</param>
    /// <param name="status">Diagnostic decode status.</param>
    /// <returns><see langword="true"/> when response shape and battery byte look valid.</returns>
    private static bool TryParseBatteryResponse(byte[] response, out BatteryReading battery, out int responseOffset, out string status)
    {
        battery = default;
        responseOffset = -1;
        status = string.Empty;

        // Offset 0 expects the header at the first byte; offset 1 allows one extra leading byte
        // before it. For example, a 25-byte response starting 00 02 F1 21 fails at offset 0 and
        // matches at offset 1, giving percent from byte 16 and charging from byte 24.
        foreach (int offset in new[] { 0, 1 })
        {
            // Needs more than offset + 23 bytes, so at least 24 bytes at offset 0 and 25 at offset
            // 1, and the first three bytes must equal the request header.
            if (response.Length <= offset + ChargingStatePayloadOffset ||
                response[offset] != BatteryRequestTemplate[0] ||
                response[offset + 1] != BatteryRequestTemplate[1] ||
                response[offset + 2] != BatteryRequestTemplate[2])
            {
                continue;
            }

            int rawPercent = response[offset + BatteryPayloadOffset];
            // A matching header with a value above 100 fails immediately; the other offset is not
            // tried.
            if (rawPercent is < 0 or > 100)
            {
                status = "battery payload out of range: raw=" + rawPercent + " responseOffset=" + offset;
                return false;
            }

            byte chargingByte = response[offset + ChargingStatePayloadOffset];
            // Only a byte equal to exactly 1 counts as charging; every other value reads as not
            // charging.
            battery = new BatteryReading(rawPercent, chargingByte == 1);
            responseOffset = offset;
            return true;
        }

        // For the log, responses of three or more bytes show their first four bytes at most;
        // shorter ones, including empty, are shown whole.
        string prefix = response.Length >= 3
            ? HexString(response.Take(Math.Min(response.Length, 4)).ToArray())
            : HexString(response);
        status = "unsupported response prefix: " + prefix;
        return false;
    }

    /// <summary>
    /// Builds the known HID request template.
    /// </summary>
    /// <returns>64-byte request with report ID 0x02 and command header.</returns>
    private static byte[] BuildBatteryRequestTemplate()
    {
        // All bytes after the three-byte header stay zero.
        byte[] payload = new byte[BatteryRequestLength];
        payload[0] = 0x02;
        payload[1] = 0xF1;
        payload[2] = 0x21;
        return payload;
    }

    /// <summary>
    /// Ranks a device by likelihood of reporting battery responses.
    /// </summary>
    /// <param name="device">HID device.</param>
    /// <returns>Higher values are preferred.</returns>
    private static int ScoreDevice(HidDevice device)
    {
        // Weights favor an endpoint that can take the request as an output report, then as a
        // feature report, then one that can return a 64-byte input. An endpoint with 64-byte
        // output and input reports on a "&col01#" path scores 4 + 2 + 1 = 7, ahead of one with
        // only a 64-byte feature report at 3.
        int score = 0;
        if (device.GetMaxOutputReportLength() >= BatteryRequestTemplate.Length)
        {
            score += 4;
        }

        if (device.GetMaxFeatureReportLength() >= BatteryRequestTemplate.Length)
        {
            score += 3;
        }

        if (device.GetMaxInputReportLength() >= BatteryRequestTemplate.Length)
        {
            score += 2;
        }

        string devicePath = device.DevicePath ?? string.Empty;
        if (devicePath.Contains("&col01#", StringComparison.OrdinalIgnoreCase))
        {
            score += 1;
        }

        return score;
    }

    /// <summary>
    /// Formats human-readable device names from HID metadata.
    /// </summary>
    /// <param name="device">HID device.</param>
    /// <returns>Product name or a stable fallback.</returns>
    private static string FormatDeviceName(HidDevice device)
    {
        string? productName = device.GetProductName();
        // Blank names and the placeholder "Unnamed HID" both fall back to the fixed receiver name.
        return string.IsNullOrWhiteSpace(productName) || string.Equals(productName, "Unnamed HID", StringComparison.OrdinalIgnoreCase)
            ? "Fractal Wireless Receiver"
            : productName;
    }

    /// <summary>
    /// Converts a byte sequence to spaced hex for trace output.
    /// </summary>
    /// <param name="bytes">Bytes to format.</param>
    /// <returns>Hex display string.</returns>
    private static string HexString(byte[] bytes)
    {
        // BitConverter yields "02-F1-21"; the dashes become spaces, giving "02 F1 21".
        return BitConverter.ToString(bytes).Replace('-', ' ');
    }

    /// <summary>
    /// Cached state of one detected receiver.
    /// </summary>
    private sealed class DeviceState
    {
        /// <summary>
        /// The id is fixed at creation because it is also the dictionary key; the other properties
        /// are refreshed on each scan.
        /// </summary>
        public DeviceState(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; }

        public string DevicePath { get; set; } = string.Empty;

        public string DisplayName { get; set; } = "Fractal Wireless Receiver";

        public ushort ProductId { get; set; }

        /// <summary>
        /// Set only by the full scan after a successful read; QueryKnownDevices reads only states
        /// where this is true.
        /// </summary>
        public bool IsVerified { get; set; }

        /// <summary>
        /// Tracks whether the context has received any entry for this device, so the full scan
        /// sends the placeholder once.
        /// </summary>
        public bool UiReported { get; set; }
    }

    /// <summary>
    /// Decoded battery level and charging flag.
    /// </summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging);
}
