/*
 * Finds USB HID interfaces with vendor ID 13652 and product ID 64009, probes them for a battery
 * frame and reports percentage and charging state to the host context. StartScanAsync picks the
 * best-scoring interface per device key, tries to verify unverified devices with a query/response
 * probe and adds them to the shared devices map. ReportValueAsync later re-reads only the devices
 * a scan verified. Both methods store the context and prune map entries whose devices have gone,
 * so RemoveDevice reaches the host only after one of them has run. Blocking HID I/O runs on the
 * thread pool through Task.Run.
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
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using UsbCapture;

namespace Plugins;

public sealed class BatteryProvider3 : IBatteryProvider
{
    /// <summary>
    /// Built once and reused for every probe write on every device.
    /// </summary>
    private static readonly byte[] batteryQuery = Ks99Device.BuildBatteryQuery();

    /// <summary>
    /// Keyed by the combined device ID, compared case-insensitively, so path-casing differences map
    /// to the same entry; scans and refreshes read and write it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> devices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by both public entry points; RemoveMissingDevices uses it and does nothing when it is
    /// still null.
    /// </summary>
    private IBatteryProviderContext? context;

    public string Name => StringTable.bSd();

    public async Task StartScanAsync(IBatteryProviderContext providerContext, CancellationToken cancellation)
    {
        // Stored first so RemoveMissingDevices can notify the host during this scan.
        context = providerContext;
        Dictionary<string, Guid> deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellation).ConfigureAwait(continueOnCapturedContext: false);
        await Task.Run(delegate
        {
            try
            {
                // Several HID interfaces of one physical device share a resolved key; each group
                // keeps its highest-scoring interface, with ties broken by product ID and then
                // path, and the survivors are ordered by score so the likeliest interfaces are
                // probed first.
                List<HidDevice> candidates = DeviceList.Local.GetHidDevices()
                    .Where(device => device.VendorID == 13652)
                    .Where(IsTargetProduct)
                    .Where(DeviceScanner.IsUsbDevice)
                    .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, deviceGuids), StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.OrderByDescending(ScoreDevice)
                        .ThenBy(device => device.ProductID)
                        .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .First())
                    .OrderByDescending(ScoreDevice)
                    .ToList();
                Logger.Info(StringTable.GetString12820() + 13652.ToString(StringTable.hW()) + StringTable.GetString12663() + candidates.Count + StringTable.GetString12664() + 64009.ToString(StringTable.hW()), StringTable.GetCachedString12551(), StringTable.bSe());
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Caps battery probes per scan, since each can block for up to about four seconds.
                int pendingProbes = 0;
                foreach (HidDevice device in candidates)
                {
                    cancellation.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    // Same ID format ReportValueAsync builds, so its lookups hit these entries.
                    string normalizedDeviceId = DeviceScanner.CombineKey(StringTable.tB(), DeviceScanner.ResolveDeviceKey(device, deviceGuids));
                    seen.Add(normalizedDeviceId);
                    // An existing entry keeps its IsVerified and UiReported flags; only the path,
                    // product ID and name below are refreshed.
                    DeviceState state = devices.GetOrAdd(normalizedDeviceId, _ => new DeviceState(normalizedDeviceId));
                    state.DevicePath = device.DevicePath ?? string.Empty;
                    state.ProductId = (ushort)device.ProductID;
                    state.DisplayName = GetDisplayName(device);
                    Logger.Info(StringTable.GetString12821() + state.DisplayName + StringTable.GetCachedString12613() + device.VendorID.ToString(StringTable.hW()) + StringTable.BIm() + device.ProductID.ToString(StringTable.hW()) + StringTable.BSx() + state.DevicePath + StringTable.StringAt687(), StringTable.GetCachedString12551(), StringTable.bSe());
                    Logger.Info(StringTable.GetString12822() + device.GetMaxInputReportLength() + StringTable.BSN() + device.GetMaxOutputReportLength() + StringTable.BSn() + device.GetMaxFeatureReportLength(), StringTable.GetCachedString12551(), StringTable.bSe());
                    // A verified device is never re-probed during a scan; it is only shown in the
                    // UI once with an unknown level of -1, and the battery value waits for
                    // ReportValueAsync.
                    if (state.IsVerified)
                    {
                        if (!state.UiReported)
                        {
                            providerContext.UpsertDevice(state.DisplayName, state.DeviceId, -1, StringTable.Qz(), DeviceSource.Redragon, false, false, false, false, false, null);
                            state.UiReported = true;
                        }
                        continue;
                    }
                    // Without a usable output and input report the query cannot be sent or
                    // answered, so no probe is counted.
                    if (!HasOutputPath(device))
                    {
                        Logger.Info(StringTable.GetString12823() + ScoreDevice(device) + StringTable.Wt() + state.DevicePath, StringTable.GetCachedString12551(), StringTable.bSe());
                        continue;
                    }
                    // Only the first two devices that reach this point are probed; the counter
                    // grows whether or not the probe succeeds, so later ones wait for a future
                    // scan.
                    if (pendingProbes >= 2)
                    {
                        Logger.Info(StringTable.GetString12824() + ScoreDevice(device) + StringTable.Wt() + state.DevicePath, StringTable.GetCachedString12551(), StringTable.bSe());
                        continue;
                    }
                    pendingProbes++;
                    // Success marks the device verified, which is what makes ReportValueAsync read
                    // it later.
                    if (TryReadBattery(device, state, cancellation, out var reading))
                    {
                        state.IsVerified = true;
                        state.UiReported = true;
                        providerContext.UpsertDevice(state.DisplayName, state.DeviceId, reading.Percent, reading.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.Redragon, false, false, false, reading.IsCharging, false, null);
                        Logger.Info(StringTable.GetString12825() + state.DisplayName + StringTable.GetCachedString12616() + reading.Percent + StringTable.GetCachedString12617() + reading.IsCharging, StringTable.GetCachedString12551(), StringTable.bSe());
                    }
                    else if (!state.UiReported && ShouldReportWithoutBattery(state, device))
                    {
                        // A failed probe can still list the device with an unknown level, once,
                        // when the probe's identity result or the device itself qualifies.
                        providerContext.UpsertDevice(state.DisplayName, state.DeviceId, -1, StringTable.Qz(), DeviceSource.Redragon, false, false, false, false, false, null);
                        state.UiReported = true;
                    }
                }
                // Any tracked ID not seen in this pass is dropped and removed from the host.
                RemoveMissingDevices(seen);
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // PauseBlockedException is filtered out and propagates to the caller; any other
                // error, including a cancellation thrown inside this block, is only logged and
                // ends the scan.
                Logger.Info(StringTable.GetString12826() + ex.Message, ex, StringTable.GetCachedString12551(), StringTable.bSe());
            }
        }, cancellation).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Refreshes battery values for devices a scan already verified; it never verifies new ones.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext providerContext, int refreshIndex, CancellationToken cancellation)
    {
        context = providerContext;
        Dictionary<string, Guid> deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellation).ConfigureAwait(continueOnCapturedContext: false);
        await Task.Run(delegate
        {
            try
            {
                // Keys use the same combined form as StartScanAsync, and each key maps to its
                // best-scoring interface by the same ordering rules.
                Dictionary<string, HidDevice> present = (from device in DeviceList.Local.GetHidDevices()
                    where device.VendorID == 13652
                    where IsTargetProduct(device)
                    where DeviceScanner.IsUsbDevice(device)
                    select device).GroupBy(device => DeviceScanner.CombineKey(StringTable.tB(), DeviceScanner.ResolveDeviceKey(device, deviceGuids)), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.OrderByDescending(ScoreDevice).ThenBy(device => device.ProductID).ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase).First(), StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, DeviceState> item in devices)
                {
                    cancellation.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    DeviceState state = item.Value;
                    // Sent for every tracked device, including unverified or absent ones, before
                    // deciding whether to read it.
                    providerContext.NotifyBatteryLevel(state.DeviceId, refreshIndex);
                    // Unverified devices are skipped but stay in the map; absent ones are pruned
                    // below.
                    if (!state.IsVerified || !present.TryGetValue(state.DeviceId, out var device))
                    {
                        continue;
                    }
                    state.DevicePath = device.DevicePath ?? string.Empty;
                    // A failed read keeps the device and publishes a flagged update instead of a
                    // value.
                    if (!TryReadBattery(device, state, cancellation, out var reading))
                    {
                        Logger.Info(StringTable.GetString12827() + state.DisplayName + StringTable.HK() + state.DeviceId, StringTable.GetCachedString12545(), StringTable.bSe());
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(providerContext, state.DisplayName, state.DeviceId, DeviceSource.Redragon, StringTable.Qz());
                        continue;
                    }
                    providerContext.UpsertDevice(state.DisplayName, state.DeviceId, reading.Percent, reading.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.Redragon, false, false, false, reading.IsCharging, false, null);
                }
                // Tracked devices missing from this enumeration are removed, whether verified or
                // not.
                RemoveMissingDevices(present.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(StringTable.GetString12828() + ex.Message, ex, StringTable.GetCachedString12545(), StringTable.bSe());
            }
        }, cancellation).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Removing entries while enumerating is allowed because ConcurrentDictionary enumeration
    /// tolerates concurrent changes.
    /// </summary>
    private void RemoveMissingDevices(IReadOnlySet<string> presentIds)
    {
        foreach (KeyValuePair<string, DeviceState> kvp in devices)
        {
            DeviceState removed;
            // TryRemove succeeding means this call did the removal, so logging and host
            // notification happen once per entry.
            if (!presentIds.Contains(kvp.Key) && devices.TryRemove(kvp.Key, out removed))
            {
                Logger.Info(StringTable.bSE() + removed.DisplayName, StringTable.axi(), StringTable.bSe());
                context?.RemoveDevice(removed.DeviceId);
            }
        }
    }

    /// <summary>
    /// Sends the battery query and polls input reports for up to 4000 ms, returning true only for a
    /// valid final frame from a device allowed to report. Pre-battery packets seen on the way
    /// update state.LastSharedIdentity and can end the probe early or allow reporting.
    /// </summary>
    private static bool TryReadBattery(HidDevice device, DeviceState state, CancellationToken cancellation, out BatteryReading reading)
    {
        reading = default(BatteryReading);
        // Short tag from a fresh GUID, placed in every log line of this probe so they can be
        // correlated.
        string probeId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
        string descriptor = StringTable.BIp() + device.VendorID.ToString(StringTable.hW()) + StringTable.bOx() + device.ProductID.ToString(StringTable.hW()) + StringTable.bOY() + state.DevicePath;
        // Verified devices, or ones Ks99Device accepts, may report right away; others need
        // identity B to be seen first.
        bool canReport = state.IsVerified || Ks99Device.IsSupportedDevice(device);
        // Reset before each probe, so the identity ShouldReportWithoutBattery checks comes from
        // this probe only.
        state.LastSharedIdentity = DeviceIdentity2.A;
        try
        {
            using HidStream hidStream = device.Open();
            // Short read timeout keeps each poll brief; a 250 ms timeout within the 4000 ms window
            // allows about 16 timed-out polls.
            hidStream.ReadTimeout = 250;
            Logger.Info(StringTable.bSF() + probeId + StringTable.bOZ(), StringTable.Bkz(), StringTable.bSe());
            Logger.Info(StringTable.bSF() + probeId + StringTable.bOz() + descriptor, StringTable.Bkz(), StringTable.bSe());
            WriteReport(hidStream, probeId, batteryQuery, StringTable.arV());
            Stopwatch stopwatch = Stopwatch.StartNew();
            int pollCount = 0;
            while (stopwatch.ElapsedMilliseconds < 4000)
            {
                cancellation.ThrowIfCancellationRequested();
                pollCount++;
                // At least 20 bytes, even if the device reports a smaller or zero input length.
                byte[] buffer = new byte[Math.Max(device.GetMaxInputReportLength(), 20)];
                try
                {
                    int bytesRead = hidStream.Read(buffer, 0, buffer.Length);
                    // Only the bytes actually read are parsed; a negative count gives an empty
                    // array.
                    byte[] data = buffer.Take(Math.Max(bytesRead, 0)).ToArray();
                    Logger.Info(StringTable.bSF() + probeId + StringTable.boA() + pollCount + StringTable.boa() + bytesRead + StringTable.bJS() + FormatBytes(data), StringTable.Bkz(), StringTable.bSe());
                    // An empty read doesn't end the probe; polling goes on until the time runs
                    // out.
                    if (bytesRead <= 0)
                    {
                        Logger.Warn(StringTable.bSF() + probeId + StringTable.boB() + bytesRead, StringTable.Bkz(), StringTable.bSe());
                        continue;
                    }
                    // Pre-battery packets are checked before the final-frame parser, so they are
                    // never read as battery data.
                    if (BatteryPacketSignatures.TryParsePreBatteryPacket(data, out DeviceIdentity2 identity, out int signatureOffset))
                    {
                        state.LastSharedIdentity = identity;
                        Logger.Info(StringTable.bSF() + probeId + StringTable.bob() + identity + StringTable.aFA() + signatureOffset + StringTable.awE() + FormatBytes(data), StringTable.Bkz(), StringTable.bSe());
                        // Identity a ends the probe at once, and it also stops
                        // ShouldReportWithoutBattery from listing the device.
                        if (identity == DeviceIdentity2.a)
                        {
                            Logger.Warn(StringTable.bSF() + probeId + StringTable.bSf() + state.DevicePath, StringTable.Bkz(), StringTable.bSe());
                            return false;
                        }
                        // Extended signatures end the probe without a reading.
                        if (BatteryPacketSignatures.IsExtendedSignature(identity))
                        {
                            Logger.Warn(StringTable.bSF() + probeId + StringTable.bSG() + identity + StringTable.boc() + state.DevicePath, StringTable.Bkz(), StringTable.bSe());
                            return false;
                        }
                        // Identity B allows a later final frame to be reported, then polling
                        // continues for it.
                        if (identity == DeviceIdentity2.B)
                        {
                            canReport = true;
                        }
                        continue;
                    }
                    // Frames that fail to parse are logged with the reason and skipped; the window
                    // is not reset.
                    if (!TryParseFinalBattery(data, out reading, out var frameOffset, out var reason))
                    {
                        Logger.Warn(StringTable.bSF() + probeId + StringTable.boD() + pollCount + StringTable.VY() + reason, StringTable.Bkz(), StringTable.bSe());
                        continue;
                    }
                    // A valid frame from a device not yet allowed to report is ignored, not
                    // returned.
                    if (!canReport)
                    {
                        Logger.Warn(StringTable.bSF() + probeId + StringTable.bSg() + state.DevicePath, StringTable.Bkz(), StringTable.bSe());
                        continue;
                    }
                    Logger.Info(StringTable.bSF() + probeId + StringTable.bod() + frameOffset + StringTable.afq() + reading.Percent + StringTable.aGD() + reading.IsCharging + StringTable.Wt() + state.DevicePath, StringTable.Bkz(), StringTable.bSe());
                    return true;
                }
                catch (TimeoutException)
                {
                    Logger.Info(StringTable.bSF() + probeId + StringTable.boe() + pollCount + StringTable.StringAt687(), StringTable.Bkz(), StringTable.bSe());
                }
            }
            // Reached only when the 4000 ms window ends with no accepted frame.
            Logger.Warn(StringTable.bSF() + probeId + StringTable.boF() + pollCount + StringTable.Wt() + state.DevicePath, StringTable.Bkz(), StringTable.bSe());
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            // Open or write failures and cancellations thrown in the loop land here and give
            // false; PauseBlockedException is not caught.
            Logger.Warn(StringTable.bSF() + probeId + StringTable.bof() + ex.Message, StringTable.Bkz(), StringTable.bSe());
        }
        return false;
    }

    /// <summary>
    /// A device passes only if its output reports hold at least 20 bytes and it has any input
    /// report.
    /// </summary>
    private static bool HasOutputPath(HidDevice device)
    {
        return device.GetMaxOutputReportLength() >= 20 && device.GetMaxInputReportLength() > 0;
    }

    /// <summary>
    /// Logs the exact bytes as hyphen-separated hex before writing them.
    /// </summary>
    private static void WriteReport(HidStream stream, string probeId, byte[] report, string label)
    {
        Logger.Info(StringTable.bSF() + probeId + StringTable.boG() + label + StringTable.bog() + BitConverter.ToString(report), StringTable.boH(), StringTable.bSe());
        stream.Write(report);
    }

    private static bool IsTargetProduct(HidDevice device)
    {
        return device.ProductID == 64009;
    }

    /// <summary>
    /// Called only after a failed probe; lists the device with no level unless the probe saw
    /// identity a.
    /// </summary>
    private static bool ShouldReportWithoutBattery(DeviceState state, HidDevice device)
    {
        return state.LastSharedIdentity != DeviceIdentity2.a && (Ks99Device.IsSupportedDevice(device) || state.LastSharedIdentity == DeviceIdentity2.B);
    }

    /// <summary>
    /// Ranks interfaces of one device. For example, output 20, input 20, no feature report and a
    /// supported path scores 20 + 20 + 2 + 8 = 50, while an input length of 8 would give 4 instead
    /// of 20.
    /// </summary>
    private static int ScoreDevice(HidDevice device)
    {
        int score = 0;
        int maxInputReportLength = device.GetMaxInputReportLength();
        int maxOutputReportLength = device.GetMaxOutputReportLength();
        int maxFeatureReportLength = device.GetMaxFeatureReportLength();
        string path = device.DevicePath ?? string.Empty;
        string productName = Ks99Device.TryGetProductName(device);
        if (maxOutputReportLength >= 20)
        {
            score += 20;
        }
        if (maxInputReportLength == 20)
        {
            score += 20;
        }
        else if (maxInputReportLength > 0)
        {
            score += 4;
        }
        if (maxFeatureReportLength == 0)
        {
            score += 2;
        }
        // Either the product name or the path can earn these points, but only once.
        if (Ks99Device.IsSupportedDevicePath(productName) || Ks99Device.IsSupportedDevicePath(path))
        {
            score += 8;
        }
        if (productName.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score += 2;
        }
        // A path match lowers the score, so such interfaces lose ties to others of the same
        // device.
        if (path.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 8;
        }
        return score;
    }

    /// <summary>
    /// Looks for Ks99Device.FinalResponseHeader at offset 0 and then 1, so a frame shifted by one
    /// byte is also accepted. The percent is at header start + 6 and the flag at + 7. For example,
    /// a header at offset 1 with data[7] = 85 and data[8] = 16 gives 85 percent, charging.
    /// </summary>
    private static bool TryParseFinalBattery(byte[] data, out BatteryReading reading, out int offset, out string reason)
    {
        reading = default(BatteryReading);
        offset = -1;
        reason = string.Empty;
        int[] offsets = new int[2] { 0, 1 };
        foreach (int start in offsets)
        {
            // The buffer must reach the flag byte at start + 7, or this offset is skipped.
            if (data.Length <= start + 7)
            {
                continue;
            }
            bool headerMatches = true;
            // Any mismatching header byte moves on to the next offset.
            for (int i = 0; i < Ks99Device.FinalResponseHeader.Length; i++)
            {
                if (data[start + i] != Ks99Device.FinalResponseHeader[i])
                {
                    headerMatches = false;
                    break;
                }
            }
            if (!headerMatches)
            {
                continue;
            }
            // Once the header matches, a bad percent or flag returns false at once without trying
            // the next offset.
            int percent = data[start + 6];
            if (percent < 0 || percent > 100)
            {
                reason = StringTable.aFc() + percent + StringTable.aFA() + start;
                return false;
            }
            // Flag 16 means charging and 1 means not charging; any other value is rejected with
            // its hex in the reason.
            byte flag = data[start + 7];
            switch (flag)
            {
                case 16:
                case 1:
                    reading = new BatteryReading(percent, flag == 16);
                    offset = start;
                    return true;
                default:
                    reason = StringTable.bSH() + flag.ToString(StringTable.aBN()) + StringTable.aFA() + start;
                    return false;
            }
        }
        // With no header at either offset, the reason shows the expected header and up to one byte
        // more than its length from the data.
        string observed = ((data.Length >= Ks99Device.FinalResponseHeader.Length) ? FormatBytes(data.Take(Math.Min(data.Length, Ks99Device.FinalResponseHeader.Length + 1)).ToArray()) : FormatBytes(data));
        reason = StringTable.boi() + FormatBytes(Ks99Device.FinalResponseHeader.ToArray()) + StringTable.boJ() + observed;
        return false;
    }

    /// <summary>
    /// The product name is used only when it is non-blank, differs from one fixed name and passes
    /// Ks99Device's support check; otherwise the default name, also DeviceState's initial name, is
    /// returned.
    /// </summary>
    private static string GetDisplayName(HidDevice device)
    {
        string productName = Ks99Device.TryGetProductName(device);
        if (!string.IsNullOrWhiteSpace(productName) && !string.Equals(productName, StringTable.Oy(), StringComparison.OrdinalIgnoreCase) && Ks99Device.IsSupportedDevicePath(productName))
        {
            return productName;
        }
        return StringTable.tb();
    }

    private static string FormatBytes(byte[] data)
    {
        if (data.Length != 0)
        {
            // Turns BitConverter output such as "0A-1B" into "0A 1B"; an empty array gives an
            // empty string.
            return BitConverter.ToString(data).Replace('-', ' ');
        }
        return string.Empty;
    }

    /// <summary>
    /// Per-device record stored in the devices map and changed by both scan and refresh passes.
    /// </summary>
    private sealed class DeviceState
    {
        public DeviceState(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; }

        public string DevicePath { get; set; } = string.Empty;

        public string DisplayName { get; set; } = StringTable.tb();

        public ushort ProductId { get; set; }

        /// <summary>
        /// Set only after a successful probe in StartScanAsync; required for refresh reads.
        /// </summary>
        public bool IsVerified { get; set; }

        /// <summary>
        /// Keeps StartScanAsync from upserting the same device more than once with an unknown
        /// level.
        /// </summary>
        public bool UiReported { get; set; }

        /// <summary>
        /// Reset to A at the start of each probe and replaced by any pre-battery identity it sees.
        /// </summary>
        public DeviceIdentity2 LastSharedIdentity { get; set; }
    }

    /// <summary>
    /// Percent is 0 to 100 as checked by TryParseFinalBattery; IsCharging is true only for flag 16.
    /// </summary>
    private readonly record struct BatteryReading(int Percent, bool IsCharging);
}
