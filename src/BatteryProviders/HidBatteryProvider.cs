/*
 * Discovers HID interfaces accepted by FrameCodec.IsSupportedDevice and DeviceScanner.IsUsbDevice,
 * groups them by physical key, and registers each group as a candidate before querying it for
 * battery status. Both public entry points run the same pass; ReportValueAsync also forwards a
 * battery round to the context for each group. Each group's interfaces are tried in score order,
 * first through a HidSharp stream and then through a raw file handle, and the feature report is
 * polled until FrameCodec parses a status or three seconds pass. A parsed response confirms the
 * device through ApplyRegistry and UpsertDevice. The _devices cache keeps per-key state between
 * passes, and keys absent from a completed pass are removed from the cache and from the context.
 */
using HidSharp;
using System.Collections.Concurrent;
using EasyBluetooth.Models;
using System.Diagnostics;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using EasyBluetooth.Helpers;
using BatteryProtocol;
using Core;
using DeviceProfiles;
using DeviceProtocol;
using HidBatteryProviders;
using UsbCapture;

namespace BatteryProviders;

/// <summary>
/// Independent battery provider for Xinmeng HID receivers.
///
/// Discovery is opportunistic and identity-first: every grouped HID object
/// first registers a candidate, and only a parsed battery response confirms
/// the device and reports its level.
///
/// Each interface is queried through HidSharp first; when that fails the
/// same request is sent through a raw file handle.
/// </summary>
public sealed class HidBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Reported in the scan log and the confirmed registry update; interface selection itself goes
    /// through FrameCodec.IsSupportedDevice, not these values.
    /// </summary>
    private const ushort XinmengVid = 0x3151;
    private const ushort XinmengPid = 0x5045;
    /// <summary>
    /// Printed in the send log lines next to the request bytes that FrameCodec.BuildCommand
    /// produces.
    /// </summary>
    private const ushort QueryCommand = 0x0300;
    private const ushort QueryArgument = 2;

    /// <summary>
    /// Keyed by the combined physical key, case-insensitively, so entries and their
    /// PreferredDevicePath and IsVerified survive from one pass to the next until RemoveStale drops
    /// them.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceEntry> _devices =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Assigned by both entry points just before scanning; RemoveStale reads this field instead of
    /// a parameter.
    /// </summary>
    private IBatteryProviderContext? _context;

    public string Name => "Xinmeng";

    /// <summary>
    /// Per-physical-key state cached across scans.
    /// </summary>
    private sealed class DeviceEntry(string deviceId)
    {
        /// <summary>
        /// Always the physical key the entry was created under, so it matches the candidate id
        /// registered by EmitLegacyDescriptor.
        /// </summary>
        public string DeviceId { get; } = deviceId;

        /// <summary>Preferred HID path.  Tried first on the next poll.</summary>
        public string PreferredDevicePath { get; set; } = string.Empty;

        /// <summary>True once at least one response has been received.</summary>
        public bool IsVerified { get; set; }
    }

    /// <summary>
    /// Runs a pass with no battery round, so NotifyBatteryLevel is not called.
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        _context = context;
        await ScanAsync(context, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the same pass as StartScanAsync, but passes batteryRound to NotifyBatteryLevel for each
    /// group before that group is queried.
    /// </summary>
    public async Task ReportValueAsync(
        IBatteryProviderContext context,
        int batteryRound,
        CancellationToken cancellationToken)
    {
        _context = context;
        await ScanAsync(context, batteryRound, cancellationToken).ConfigureAwait(false);
    }

    #region Scan

    /// <summary>Performs one discovery pass and writes the initial battery query.</summary>
    private async Task ScanAsync(
        IBatteryProviderContext context,
        int? batteryRound,
        CancellationToken cancellationToken)
    {
        // The path-to-GUID map is built asynchronously first and then feeds both the grouping key
        // and the model key.
        var pathToGuid = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        // Enumeration and the blocking feature-report I/O run on a pool thread. The token is also
        // passed to Task.Run, so an already-cancelled token cancels the task before the body runs.
        await Task.Run(() =>
        {
            try
            {
                var allCandidates = FindCandidates(pathToGuid);

                // Every key found in this pass counts as active, including groups whose query
                // fails, so only interfaces that disappeared are removed.
                var activeIds = new HashSet<string>(
                    allCandidates.Keys,
                    StringComparer.OrdinalIgnoreCase);
                Logger.Info(
                    $"[Xinmeng] Scan VID={XinmengVid:X4}  PID={XinmengPid:X4}  "
                    + $"found {allCandidates.Count} candidate interface(s).");

                foreach (var (physicalHwid, candidates) in allCandidates)
                {
                    // PauseBlockedException is excluded from every catch filter below, so a paused
                    // gate aborts the whole pass and propagates to the caller.
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    // Guards the candidates[0] accesses below.
                    if (candidates.Count == 0)
                        continue;

                    // Taken from the best-scored interface. This raw key becomes PhysicalKey,
                    // while physicalHwid combines it with PhysicalKeyBuilder.HashVendorId and
                    // serves as the device id.
                    string modelKey =
                        DeviceScanner.ResolveDeviceKey(
                            candidates[0],
                            pathToGuid);

                    // Registration happens on every pass and before any I/O, so a group appears as
                    // a candidate even if it never answers.
                    EmitLegacyDescriptor(
                        context,
                        candidates[0],
                        modelKey,
                        physicalHwid);

                    // GetOrAdd keeps an existing entry, which preserves the preferred path and
                    // verified flag learned in earlier passes.
                    var entry = _devices.GetOrAdd(
                        physicalHwid,
                        _ => new DeviceEntry(physicalHwid));
                    if (batteryRound.HasValue)
                        context.NotifyBatteryLevel(entry.DeviceId, batteryRound.Value);

                    foreach (var dev in candidates)
                    {
                        Logger.Info(
                            $"[Xinmeng]   VID={dev.VendorID:X4}  PID={dev.ProductID:X4}  "
                            + $"Cached GetFeatureReport length={dev.GetMaxFeatureReportLength()}  "
                            + $"Path={dev.DevicePath}");
                    }

                    // Tries the group's filtered interfaces in turn and stops at the first one
                    // that yields a parsed percent.
                    if (!TryRequestBattery(
                        candidates,
                        entry,
                        cancellationToken,
                        out int percent))
                    {
                        // Only devices that answered at least once get a flagged update on
                        // silence; never-verified groups stay plain candidates.
                        if (entry.IsVerified)
                        {
                            Logger.Info($"[Xinmeng] Known device No response: {entry.DeviceId}");
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                                context,
                                DeviceDisplayNameHelper.Xinmeng,
                                entry.DeviceId,
                                DeviceSource.Xinmeng,
                                DeviceTypeHelper.Mouse);
                        }
                        continue;
                    }

                    // Once set, the flag stays true for as long as the entry stays in the cache.
                    entry.IsVerified = true;
                    // Confirms the candidate: ConfirmedDeviceId repeats the CandidateDeviceId sent
                    // at registration, so the context can pair the two.
                    context.ApplyRegistry(new BatteryUpdate
                    {
                        PluginId = BatteryPlugin2.defaultMetadata.Id,
                        Source = DeviceSource.Xinmeng,
                        PhysicalKey = modelKey,
                        VendorId = XinmengVid,
                        ProductId = XinmengPid,
                        RouteKey = XinmengIdentityResolver.RouteKey,
                        RoleKey = XinmengIdentityResolver.RoleKey,
                        ModelKey = XinmengIdentityResolver.ModelKey,
                        DisplayName = DeviceDisplayNameHelper.Xinmeng,
                        ConfirmedDeviceId = entry.DeviceId
                    });
                    // Publishes the parsed percent under the same id used for registration and
                    // confirmation.
                    context.UpsertDevice(
                        DeviceDisplayNameHelper.Xinmeng,
                        entry.DeviceId,
                        percent,
                        DeviceTypeHelper.Mouse,
                        DeviceSource.Xinmeng,
                        false,
                        false,
                        false,
                        false,
                        false,
                        null);
                    Logger.Info($"[Xinmeng] Battery: {percent}%  Id={entry.DeviceId}");
                }

                // Reached only when the loop finishes; a cancellation or error part-way through
                // skips stale removal for that pass.
                RemoveStale(activeIds);
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException) { /* shutdown */ }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // Other errors are logged and swallowed, so the awaiting caller completes
                // normally.
                Logger.Error($"[Xinmeng] ScanAsync error: {ex.Message}", ex);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Groups the matching HID interfaces by physical key, best-scored interface first.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> FindCandidates(
        IReadOnlyDictionary<string, Guid> guids)
    {
        // Within each group, interfaces are sorted by DeviceScore descending and then by path.
        // Example: a 64-byte report with the marker scores 40, a 128-byte one with the marker
        // scores 30, and a 65-byte one without it scores 20.
        return DeviceList.Local.GetHidDevices()
            .Where(d => FrameCodec.IsSupportedDevice(d.VendorID, d.ProductID))
            .Where(DeviceScanner.IsUsbDevice)
            .GroupBy(
                d => DeviceScanner.CombineKey(
                    PhysicalKeyBuilder.HashVendorId,
                    DeviceScanner.ResolveDeviceKey(d, guids)),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(DeviceScore)
                      .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                      .ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    #endregion

    #region HID I/O

    private static bool TryRequestBattery(
        IReadOnlyList<HidDevice> candidates,
        DeviceEntry entry,
        CancellationToken cancellationToken,
        out int percent)
    {
        percent = 0;

        // Adds the 1000-point preferred-path bonus to DeviceScore. An interface passing
        // IsXinmengHidCandidate scores 30 to 40 on its own, so the path that last answered always
        // sorts first.
        var devices = candidates
            .Where(IsXinmengHidCandidate)
            .OrderByDescending(d => DeviceScore(d) + ScoreDeviceForBatteryPoll(d, entry.PreferredDevicePath))
            .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase);

        foreach (var dev in devices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            if (TryRequestBattery(dev, cancellationToken, out percent))
            {
                // Remembers the interface that answered so the next pass tries it first.
                entry.PreferredDevicePath = dev.DevicePath ?? string.Empty;
                return true;
            }
        }

        return false;
    }

    private static bool TryRequestBattery(
        HidDevice device,
        CancellationToken cancellationToken,
        out int percent)
    {
        // The raw-handle route runs only when the HidSharp route returns false; cancellation is
        // rethrown there, so it does not fall through.
        if (TryRequestBatteryClassicHid(
                device,
                cancellationToken,
                out percent))
            return true;

        return TryRequestBatteryHidDFamily(
            device,
            cancellationToken,
            out percent);
    }

    /// <summary>
    /// Sends the battery query as a feature report through HidSharp
    /// and polls the feature report for the response.
    /// </summary>
    /// <returns>True when a valid battery response was parsed.</returns>
    private static bool TryRequestBatteryClassicHid(
        HidDevice device,
        CancellationToken cancellationToken,
        out int percent)
    {
        percent = 0;

        // Eight hex characters from a new GUID tag the send, poll, parse and failure log lines of
        // one request.
        string requestId = Guid.NewGuid().ToString("N").Substring(0, 8);
        // The same length sizes both the request and every response buffer.
        int reportLength = device.GetMaxFeatureReportLength();

        try
        {
            using var stream = device.Open();
            stream.ReadTimeout = 250;

            byte[] request = FrameCodec.BuildCommand(reportLength);
            Logger.Info(
                $"[Xinmeng] {requestId} HID send  "
                + $"Cmd={QueryCommand:X4}  Arg={QueryArgument}  "
                + $"Buf={request.Length}  Data={FormatBytes(request)}");
            // The request is sent once; polling only reads the feature report and never resends
            // it.
            stream.SetFeature(request);

            return TryPollBattery(
                () =>
                {
                    // A fresh buffer on each read keeps a previous reply from being parsed again.
                    byte[] response = FrameCodec.CreateBuffer(reportLength);
                    stream.GetFeature(response);
                    return response;
                },
                "HID",
                requestId,
                device.DevicePath ?? string.Empty,
                cancellationToken,
                out percent);
        }
        catch (OperationCanceledException ex) when (ex is not PauseBlockedException) { throw; }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            // Failures are logged and reported as false, which sends TryRequestBattery to the
            // raw-handle route for the same interface.
            Logger.Info($"[Xinmeng] {requestId} HID failed  Error={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends the same battery query through a raw file handle on the device
    /// path and polls the feature report for the response.
    /// </summary>
    private static bool TryRequestBatteryHidDFamily(
        HidDevice device,
        CancellationToken cancellationToken,
        out int percent)
    {
        percent = 0;

        string requestId = Guid.NewGuid().ToString("N").Substring(0, 8);
        string devicePath = device.DevicePath ?? string.Empty;
        int reportLength = device.GetMaxFeatureReportLength();

        // With no path there is nothing to open, so the method returns false at once.
        if (string.IsNullOrWhiteSpace(devicePath))
            return false;

        try
        {
            // The handle stays open until polling ends and is then disposed by the using
            // declaration.
            using var handle = DeviceFileIo.CreateOverlappedHandle(devicePath, false);

            byte[] request = FrameCodec.BuildCommand(reportLength);
            Logger.Info(
                $"[Xinmeng] {requestId} DFAMILY send  "
                + $"Cmd={QueryCommand:X4}  Arg={QueryArgument}  "
                + $"Buf={request.Length}  Data={FormatBytes(request)}");
            DeviceFileIo.SetFeatureReport(handle, request, false);

            return TryPollBattery(
                () =>
                {
                    byte[] response = FrameCodec.CreateBuffer(reportLength);
                    DeviceFileIo.GetFeatureReport(handle, response, false);
                    return response;
                },
                "DFAMILY",
                requestId,
                devicePath,
                cancellationToken,
                out percent);
        }
        catch (OperationCanceledException ex) when (ex is not PauseBlockedException) { throw; }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            // Logged at Debug, unlike the HidSharp failure, which is logged at Info.
            Logger.Debug(
                $"[Xinmeng] {requestId} DFAMILY failed  Path={devicePath}  Error={ex.Message}");
            return false;
        }
    }

    #endregion

    #region Polling

    /// <summary>
    /// Polls for a battery response until it parses or the time runs out.
    /// </summary>
    /// <returns>True if a valid response was received.</returns>
    private static bool TryPollBattery(
        Func<byte[]> readResponse,
        string label,
        string requestId,
        string devicePath,
        CancellationToken cancellationToken,
        out int percent)
    {
        percent = 0;
        // The loop condition is checked before each read, so a read started just before 3000 ms
        // still runs. With instant reads and 50 ms gaps, that is roughly 60 attempts.
        const int PollMs    = 3000;
        const int PollDelay = 50;

        var sw   = Stopwatch.StartNew();
        int poll = 0;

        while (sw.ElapsedMilliseconds < PollMs)
        {
            cancellationToken.ThrowIfCancellationRequested();

            poll++;
            byte[] res = readResponse();
            Logger.Info(
                $"[Xinmeng] {requestId} poll  Rep={label}  #={poll}  Data={FormatBytes(res)}");

            // Only the percent is passed back; the voltage and the parse error appear in the log
            // only.
            if (FrameCodec.TryParseStatus(res, out var batt, out var voltageMv, out var batError))
            {
                percent = batt.Percent;
                Logger.Info(
                    $"[Xinmeng] {requestId} parsed  "
                    + $"{voltageMv}mV  {percent}%  Path={devicePath}");
                return true;
            }

            Logger.Info($"[Xinmeng] {requestId} no parse  {batError}");

            // WaitOne serves as the 50 ms delay and returns true early only when the token is
            // cancelled, which then throws.
            if (cancellationToken.WaitHandle.WaitOne(PollDelay))
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
            }
        }

        Logger.Debug(
            $"[Xinmeng] {requestId} timeout  Rep={label}  {PollMs}ms  Path={devicePath}");
        // Returns false after the time limit with percent still 0.
        return false;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Example: bytes 0x01, 0xAB give "01 AB".
    /// </summary>
    private static string FormatBytes(IEnumerable<byte> data)
        => BitConverter.ToString(data.ToArray()).Replace('-', ' ');

    /// <summary>
    /// Accepts only interfaces with a feature report of at least 64 bytes
    /// whose path carries the vendor marker.
    /// </summary>
    private static bool IsXinmengHidCandidate(HidDevice device)
    {
        // The marker is the plugin metadata Id, matched as a case-insensitive substring of the
        // device path.
        string path = device.DevicePath ?? string.Empty;
        int featureLen = device.GetMaxFeatureReportLength();

        return featureLen >= 64
            && path.IndexOf(BatteryPlugin2.defaultMetadata.Id, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns a confidence score for an HID device object.
    /// A 64/65-byte feature report and the vendor marker in the path score highest.
    /// </summary>
    private static int DeviceScore(HidDevice device)
    {
        // Report length and path marker add up independently: a 64- or 65-byte report gives 20,
        // any longer report gives 10, shorter gives 0, and the marker adds 20, for a maximum of
        // 40.
        int score = 0;
        int featureLen = device.GetMaxFeatureReportLength();
        string path = device.DevicePath ?? string.Empty;

        if (featureLen is 64 or 65) score += 20;
        else if (featureLen > 64) score += 10;

        if (path.IndexOf(BatteryPlugin2.defaultMetadata.Id, StringComparison.OrdinalIgnoreCase) >= 0)
            score += 20;

        return score;
    }

    private static int ScoreDeviceForBatteryPoll(HidDevice device, string? preferredDevicePath)
    {
        // A new entry has an empty preferred path, so no interface gets the bonus until one has
        // answered.
        if (string.IsNullOrWhiteSpace(preferredDevicePath))
            return 0;

        return string.Equals(
            device.DevicePath,
            preferredDevicePath,
            StringComparison.OrdinalIgnoreCase) ? 1000 : 0;
    }

    #region Device Removal Detection

    /// <summary>
    /// Removes every cached device that was not seen during the most
    /// recent scan and tells the context that it is gone.
    /// </summary>
    private void RemoveStale(IReadOnlySet<string> activeIds)
    {
        // ConcurrentDictionary allows removal while it is being enumerated. TryRemove returning
        // true ensures only the call that removed the key notifies the context.
        foreach (var kvp in _devices)
        {
            if (activeIds.Contains(kvp.Key)) continue;
            if (_devices.TryRemove(kvp.Key, out var entry))
            {
                Logger.Info($"[Xinmeng] Removed stale: {entry.DeviceId}");
                _context?.RemoveDevice(entry.DeviceId);
            }
        }
    }

    #endregion

    /// <summary>
    /// Registers the grouped interface as a candidate device before any
    /// battery response has confirmed it.
    /// </summary>
    private static void EmitLegacyDescriptor(
        IBatteryProviderContext context,
        HidDevice device,
        string modelKey,
        string physicalHwid)
    {
        // VendorID and ProductID are narrowed to ushort with unchecked casts. CandidateDeviceId
        // carries the same physical key that later becomes ConfirmedDeviceId.
        context.RegisterDevice(new DeviceRegistration
        {
            PluginId = BatteryPlugin2.defaultMetadata.Id,
            Source = DeviceSource.Xinmeng,
            PhysicalKey = modelKey,
            VendorId = unchecked((ushort)device.VendorID),
            ProductId = unchecked((ushort)device.ProductID),
            RouteKey = XinmengIdentityResolver.RouteKey,
            RoleKey = XinmengIdentityResolver.RoleKey,
            ModelKey = XinmengIdentityResolver.ModelKey,
            CandidateDeviceId = physicalHwid,
            CandidateDisplayName = DeviceDisplayNameHelper.Xinmeng,
            MatchType = MatchKind.Candidate
        });
    }

    #endregion
}
