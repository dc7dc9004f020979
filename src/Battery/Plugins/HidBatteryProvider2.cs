/*
 * Finds USB HID devices with a fixed vendor and product ID, probes them with a battery query
 * report, and publishes their charge level and charging state through the provider context.
 * StartScanAsync and ReportValueAsync both fetch a GUID map from DeviceScanner first, then run the
 * blocking HID work on a thread-pool thread. The scan path discovers devices and verifies them by
 * probing, while the refresh path re-reads only entries already marked verified. Both paths keep
 * the shared _devices dictionary in step with attached hardware and remove vanished entries from
 * the context. TryReadBattery writes the query, then reads input reports for up to four seconds
 * until a valid final response arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Codecs;
using BatteryProtocol;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;
using Strings = Localization.StringTable;
using BatteryProtocol2 = App.Codecs.BatteryProtocol2;

namespace Battery.Plugins;
using DeviceScanner = UsbCapture.DeviceScanner;

public sealed class HidBatteryProvider2 : IBatteryProvider
{
    /// <summary>
    /// Both scan paths keep only devices whose VendorID equals VendorId, and IsCandidate also
    /// requires ProductID to equal ProductId.
    /// </summary>
    private const int VendorId = 13652;
    private const int ProductId = 64009;

    /// <summary>
    /// Built once when the type initializes, so every probe writes the same bytes.
    /// </summary>
    private static readonly byte[] BatteryQuery = BatteryProtocol2.BuildBatteryQuery();

    /// <summary>
    /// Entries outlive a single call, so IsVerified and UiReported carry over between scans and
    /// refreshes. Keys ignore case, and the concurrent dictionary lets RemoveMissingDevices remove
    /// items while it enumerates.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceEntry> _devices =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stored on every call so RemoveMissingDevices can notify the context. While it is still null,
    /// removals are not reported.
    /// </summary>
    private IBatteryProviderContext? _context;

    public string Name => Strings.Cef();

    /// <summary>
    /// The GUID map must be fetched first because ResolveDeviceKey needs it to build device keys.
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        _context = context;
        Dictionary<string, Guid> guids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() => ScanDevices(context, guids, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// batteryRound is only forwarded to NotifyBatteryLevel for each stored entry.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
    {
        _context = context;
        Dictionary<string, Guid> guids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() => RefreshDevices(context, guids, batteryRound, cancellationToken), cancellationToken);
    }

    private void ScanDevices(
        IBatteryProviderContext context,
        Dictionary<string, Guid> guids,
        CancellationToken cancellationToken)
    {
        // Exceptions other than PauseBlockedException are logged and swallowed, including
        // cancellation from ThrowIfCancellationRequested. A pass that stops early never reaches
        // RemoveMissingDevices.
        try
        {
            IEnumerable<HidDevice> candidates = DeviceList.Local.GetHidDevices()
                .Where(device => device.VendorID == VendorId)
                .Where(IsCandidate)
                .Where(DeviceScanner.IsUsbDevice);

            // HID interfaces that resolve to the same key are collapsed into one device by
            // SelectPreferredDevice. Sorting by score then gives the limited probe slots to the
            // likeliest devices first.
            List<HidDevice> devices = candidates
                .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, guids), StringComparer.OrdinalIgnoreCase)
                .Select(SelectPreferredDevice)
                .OrderByDescending(GetCandidateScore)
                .ToList();

            Logger.Info(
                Strings.CVx() + VendorId.ToString(Strings.hW()) +
                Strings.GetString12663() + devices.Count +
                Strings.GetString12664() + ProductId.ToString(Strings.hW()));

            HashSet<string> activeDeviceIds = new(StringComparer.OrdinalIgnoreCase);
            // At most two unverified devices are probed per scan, because each probe can block for
            // about four seconds.
            int probeCount = 0;
            foreach (HidDevice device in devices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                string deviceId = DeviceScanner.CombineKey(
                    Strings.tA(),
                    DeviceScanner.ResolveDeviceKey(device, guids));
                activeDeviceIds.Add(deviceId);

                // GetOrAdd reuses any existing entry so its verification state survives. Path,
                // product ID and name are refreshed every pass.
                DeviceEntry entry = _devices.GetOrAdd(deviceId, _ => new DeviceEntry(deviceId));
                entry.DevicePath = device.DevicePath ?? string.Empty;
                entry.ProductId = (ushort)device.ProductID;
                entry.DisplayName = GetDisplayName(device);

                Logger.Info(
                    Strings.CVY() + entry.DisplayName +
                    Strings.GetCachedString12613() + device.VendorID.ToString(Strings.hW()) +
                    Strings.BIm() + device.ProductID.ToString(Strings.hW()) +
                    Strings.BSx() + entry.DevicePath +
                    Strings.StringAt687());
                Logger.Info(
                    Strings.CVy() + device.GetMaxInputReportLength() +
                    Strings.BSN() + device.GetMaxOutputReportLength() +
                    Strings.BSn() + device.GetMaxFeatureReportLength());

                // Verified devices are not probed again during a scan. They are upserted once with
                // a percent of -1 and the Qz status, and their reading comes from RefreshDevices.
                if (entry.IsVerified)
                {
                    if (!entry.UiReported)
                    {
                        context.UpsertDevice(entry.DisplayName, entry.DeviceId, -1, Strings.Qz(), DeviceSource.Hp, false, false, false, false, false, null);
                        entry.UiReported = true;
                    }
                }
                else if (!HasUsableReportLengths(device))
                {
                    // A device without an output report of at least 20 bytes, or without any input
                    // report, is only logged and is never shown in the UI.
                    Logger.Info(Strings.CVZ() + GetCandidateScore(device) + Strings.Wt() + entry.DevicePath);
                }
                else if (probeCount >= 2)
                {
                    // A third or later unverified candidate in this pass is only logged, and a
                    // later scan may probe it.
                    Logger.Info(Strings.CVz() + GetCandidateScore(device) + Strings.Wt() + entry.DevicePath);
                }
                else
                {
                    probeCount++;
                    if (!TryReadBattery(device, entry, cancellationToken, out BatteryReading reading))
                    {
                        // After a failed probe the device is still shown with an unknown level,
                        // unless the last pre-battery packet carried an extended signature, which
                        // keeps it hidden. UiReported prevents repeated upserts.
                        if (!entry.UiReported && !BatteryPacketSignatures.IsExtendedSignature(entry.LastSharedIdentity))
                        {
                            context.UpsertDevice(entry.DisplayName, entry.DeviceId, -1, Strings.Qz(), DeviceSource.Hp, false, false, false, false, false, null);
                            entry.UiReported = true;
                        }
                    }
                    else
                    {
                        // Marking the entry verified makes RefreshDevices poll it and stops later
                        // scans from probing it again.
                        entry.IsVerified = true;
                        entry.UiReported = true;
                        context.UpsertDevice(
                            entry.DisplayName,
                            entry.DeviceId,
                            reading.Percent,
                            reading.IsCharging ? Strings.qA() : Strings.Qz(),
                            DeviceSource.Hp,
                            false,
                            false,
                            false,
                            reading.IsCharging,
                            false,
                            null);

                        Logger.Info(
                            Strings.CvA() + entry.DisplayName +
                            Strings.GetCachedString12616() + reading.Percent +
                            Strings.GetCachedString12617() + reading.IsCharging);
                    }
                }
            }

            // Receives only ids seen in this pass, so entries for unplugged devices are dropped.
            RemoveMissingDevices(activeDeviceIds);
        }
        catch (Exception exception) when (exception is not PauseBlockedException)
        {
            Logger.Info(Strings.Cva() + exception.Message, exception);
        }
    }

    private void RefreshDevices(
        IBatteryProviderContext context,
        Dictionary<string, Guid> guids,
        int batteryRound,
        CancellationToken cancellationToken)
    {
        try
        {
            IEnumerable<HidDevice> candidates = DeviceList.Local.GetHidDevices()
                .Where(device => device.VendorID == VendorId)
                .Where(IsCandidate)
                .Where(DeviceScanner.IsUsbDevice);

            // Keys are built with the same CombineKey prefix that ScanDevices uses, so they match
            // the keys in _devices. Grouping first guarantees that ToDictionary never sees a
            // duplicate key.
            Dictionary<string, HidDevice> devices = candidates
                .GroupBy(
                    device => DeviceScanner.CombineKey(Strings.tA(), DeviceScanner.ResolveDeviceKey(device, guids)),
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, SelectPreferredDevice, StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, DeviceEntry> item in _devices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                DeviceEntry entry = item.Value;
                // Called for every stored entry, verified or not, before any read takes place.
                context.NotifyBatteryLevel(entry.DeviceId, batteryRound);

                // Unverified entries, and verified entries whose hardware is absent, get no read
                // here. Absent entries are removed at the end of the pass.
                if (entry.IsVerified && devices.TryGetValue(entry.DeviceId, out HidDevice? device))
                {
                    entry.DevicePath = device.DevicePath ?? string.Empty;
                    if (!TryReadBattery(device, entry, cancellationToken, out BatteryReading reading))
                    {
                        Logger.Info(Strings.CvB() + entry.DisplayName + Strings.HK() + entry.DeviceId);
                        // A failed read publishes a flagged update instead of removing the device.
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, entry.DisplayName, entry.DeviceId, DeviceSource.Hp, Strings.Qz());
                    }
                    else
                    {
                        context.UpsertDevice(
                            entry.DisplayName,
                            entry.DeviceId,
                            reading.Percent,
                            reading.IsCharging ? Strings.qA() : Strings.Qz(),
                            DeviceSource.Hp,
                            false,
                            false,
                            false,
                            reading.IsCharging,
                            false,
                            null);
                    }
                }
            }

            // The set holds every attached candidate, verified or not, so only entries whose
            // hardware disappeared are removed.
            RemoveMissingDevices(devices.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is not PauseBlockedException)
        {
            Logger.Info(Strings.Cvb() + exception.Message, exception);
        }
    }

    private void RemoveMissingDevices(IReadOnlySet<string> activeDeviceIds)
    {
        foreach (KeyValuePair<string, DeviceEntry> item in _devices)
        {
            // If TryRemove returns false, another caller removed the entry first, so RemoveDevice
            // is not called twice for it.
            if (!activeDeviceIds.Contains(item.Key) && _devices.TryRemove(item.Key, out DeviceEntry? removed))
            {
                Logger.Info(Strings.CeG() + removed.DisplayName);
                _context?.RemoveDevice(removed.DeviceId);
            }
        }
    }

    /// <summary>
    /// Ties on score are broken by lowest ProductID and then by path, ignoring case, so the same
    /// set of devices always yields the same pick. IsCandidate already fixes ProductID, so in
    /// practice the path decides.
    /// </summary>
    private static HidDevice SelectPreferredDevice(IGrouping<string, HidDevice> group)
    {
        return group
            .OrderByDescending(GetCandidateScore)
            .ThenBy(device => device.ProductID)
            .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
            .First();
    }

    private static bool TryReadBattery(
        HidDevice device,
        DeviceEntry entry,
        CancellationToken cancellationToken,
        out BatteryReading reading)
    {
        reading = default;
        // The first eight characters tag all log lines that belong to one probe.
        string traceId = Guid.NewGuid().ToString(Strings.iD()).Substring(0, 8);
        string deviceDescription =
            Strings.BIp() + device.VendorID.ToString(Strings.hW()) +
            Strings.bOx() + device.ProductID.ToString(Strings.hW()) +
            Strings.bOY() + entry.DevicePath;

        // Reset at the start of each probe so that an identity left over from an earlier probe
        // cannot hide the device after this probe fails.
        entry.LastSharedIdentity = DeviceIdentity2.A;
        try
        {
            using HidStream stream = device.Open();
            // A short timeout lets the loop recheck cancellation and the 4000 ms deadline. With no
            // traffic, about sixteen timeouts pass before the probe gives up.
            stream.ReadTimeout = 250;
            Logger.Info(Strings.CeH() + traceId + Strings.bOZ());
            Logger.Info(Strings.CeH() + traceId + Strings.bOz() + deviceDescription);
            WriteReport(stream, traceId, BatteryQuery, Strings.arV());

            Stopwatch stopwatch = Stopwatch.StartNew();
            int attempt = 0;
            while (stopwatch.ElapsedMilliseconds < 4000L)
            {
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;
                // The buffer is at least 20 bytes even when the device reports a smaller maximum
                // input length, and a fresh buffer is allocated for each attempt.
                byte[] buffer = new byte[Math.Max(device.GetMaxInputReportLength(), 20)];
                try
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    // Clamping read at zero keeps Take from receiving a negative count.
                    byte[] data = buffer.Take(Math.Max(read, 0)).ToArray();
                    Logger.Info(
                        Strings.CeH() + traceId +
                        Strings.boA() + attempt +
                        Strings.boa() + read +
                        Strings.bJS() + ToHex(data));

                    if (read <= 0)
                    {
                        Logger.Warn(Strings.CeH() + traceId + Strings.boB() + read);
                        continue;
                    }

                    // Pre-battery packets are intermediate replies. The identity is recorded, an
                    // extended signature ends the probe with false, and any other identity keeps
                    // the loop reading.
                    if (BatteryPacketSignatures.TryParsePreBatteryPacket(data, out DeviceIdentity2 identity, out int packetOffset))
                    {
                        entry.LastSharedIdentity = identity;
                        Logger.Info(
                            Strings.CeH() + traceId +
                            Strings.bob() + identity +
                            Strings.aFA() + packetOffset +
                            Strings.awE() + ToHex(data));

                        if (BatteryPacketSignatures.IsExtendedSignature(identity))
                        {
                            Logger.Warn(
                                Strings.CeH() + traceId +
                                Strings.bSG() + identity +
                                Strings.boc() + entry.DevicePath);
                            return false;
                        }

                        continue;
                    }

                    // A report that fails to parse is logged, and reading continues until the
                    // deadline.
                    if (!TryParseFinalResponse(data, out reading, out int headerOffset, out string failure))
                    {
                        Logger.Warn(
                            Strings.CeH() + traceId +
                            Strings.boD() + attempt +
                            Strings.VY() + failure);
                        continue;
                    }

                    Logger.Info(
                        Strings.CeH() + traceId +
                        Strings.bod() + headerOffset +
                        Strings.afq() + reading.Percent +
                        Strings.aGD() + reading.IsCharging +
                        Strings.Wt() + entry.DevicePath);
                    return true;
                }
                catch (TimeoutException)
                {
                    // A timeout still counts as an attempt, and the loop goes on to the next read.
                    Logger.Info(Strings.CeH() + traceId + Strings.boe() + attempt + Strings.StringAt687());
                }
            }

            Logger.Warn(
                Strings.CeH() + traceId +
                Strings.boF() + attempt +
                Strings.Wt() + entry.DevicePath);
        }
        catch (Exception exception) when (exception is not PauseBlockedException)
        {
            // Failures to open the device or write to it end up here, and the method returns
            // false.
            Logger.Warn(Strings.CeH() + traceId + Strings.bof() + exception.Message);
        }

        return false;
    }

    private static bool HasUsableReportLengths(HidDevice device)
    {
        // Uses the same 20-byte output threshold that GetCandidateScore rewards.
        return device.GetMaxOutputReportLength() >= 20 && device.GetMaxInputReportLength() > 0;
    }

    private static void WriteReport(HidStream stream, string traceId, byte[] report, string label)
    {
        Logger.Info(
            Strings.CeH() + traceId +
            Strings.boG() + label +
            Strings.bog() + BitConverter.ToString(report));
        stream.Write(report);
    }

    private static bool IsCandidate(HidDevice device)
    {
        if (device.ProductID != ProductId)
        {
            return false;
        }

        // Devices accepted by Ks99Device.IsSupportedDevice are logged and excluded, even when
        // their product ID matches.
        if (Ks99Device.IsSupportedDevice(device))
        {
            Logger.Info(
                Strings.Ceh() + device.VendorID.ToString(Strings.hW()) +
                Strings.BIm() + device.ProductID.ToString(Strings.hW()) +
                Strings.BSx() + device.DevicePath);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Example: output length 20, input length 20, feature length 0, a product name containing the
    /// bmT text, and a path without the bNv text give 20+20+2+2=44. With the bNv text in the path
    /// the score drops to 36. An input length of 64 instead of 20 contributes 4 instead of 20.
    /// </summary>
    private static int GetCandidateScore(HidDevice device)
    {
        int score = 0;
        int inputLength = device.GetMaxInputReportLength();
        int outputLength = device.GetMaxOutputReportLength();
        int featureLength = device.GetMaxFeatureReportLength();
        string devicePath = device.DevicePath ?? string.Empty;
        string productName = device.GetProductName() ?? string.Empty;

        if (outputLength >= 20)
        {
            score += 20;
        }

        if (inputLength == 20)
        {
            score += 20;
        }
        else if (inputLength > 0)
        {
            score += 4;
        }

        if (featureLength == 0)
        {
            score += 2;
        }

        if (productName.IndexOf(Strings.bmT(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score += 2;
        }

        if (devicePath.IndexOf(Strings.bNv(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score -= 8;
        }

        return score;
    }

    private static bool TryParseFinalResponse(
        byte[] data,
        out BatteryReading reading,
        out int headerOffset,
        out string failure)
    {
        reading = default;
        headerOffset = -1;
        failure = string.Empty;

        // The header is tried at offset 0 and then at 1. Each offset needs more than offset+7
        // bytes so that the percent and state bytes exist.
        foreach (int offset in new[] { 0, 1 })
        {
            if (data.Length <= offset + 7)
            {
                continue;
            }

            bool matches = true;
            for (int index = 0; index < BatteryProtocol2.FinalResponseHeader.Length; index++)
            {
                if (data[offset + index] != BatteryProtocol2.FinalResponseHeader[index])
                {
                    matches = false;
                    break;
                }
            }

            if (!matches)
            {
                continue;
            }

            // The first offset whose header matches decides the result. Example: byte offset+6 =
            // 80 and byte offset+7 = 17 yields 80 percent, charging. Because the value comes from
            // a byte, only values above 100 fail.
            int percent = data[offset + 6];
            if (percent < 0 || percent > 100)
            {
                failure = Strings.aFc() + percent + Strings.aFA() + offset;
                return false;
            }

            byte state = data[offset + 7];
            // Only state 1 (not charging) and state 17 (charging) are accepted; any other state
            // fails.
            if (state == 1 || state == 17)
            {
                reading = new BatteryReading(percent, state == 17);
                headerOffset = offset;
                return true;
            }

            failure = Strings.Cei() + state.ToString(Strings.aBN()) + Strings.aFA() + offset;
            return false;
        }

        // The failure text shows at most header length plus one of the received bytes, or all of
        // them when the report is shorter than the header.
        string received = data.Length >= BatteryProtocol2.FinalResponseHeader.Length
            ? ToHex(data.Take(Math.Min(data.Length, BatteryProtocol2.FinalResponseHeader.Length + 1)).ToArray())
            : ToHex(data);
        failure = Strings.boi() + ToHex(BatteryProtocol2.FinalResponseHeader.ToArray()) + Strings.boJ() + received;
        return false;
    }

    private static string GetDisplayName(HidDevice device)
    {
        // Blank names, and names equal to the Oy text regardless of case, fall back to the Cej
        // text.
        string productName = device.GetProductName();
        if (!string.IsNullOrWhiteSpace(productName) &&
            !string.Equals(productName, Strings.Oy(), StringComparison.OrdinalIgnoreCase))
        {
            return productName;
        }

        return Strings.Cej();
    }

    private static string ToHex(byte[] data)
    {
        if (data.Length != 0)
        {
            // Bytes become hex pairs separated by spaces, so {0x0A, 0xFF} becomes "0A FF".
            return BitConverter.ToString(data).Replace('-', ' ');
        }

        return string.Empty;
    }

    /// <summary>
    /// Per-device state that persists in _devices between scans and refreshes.
    /// </summary>
    private sealed class DeviceEntry
    {
        public DeviceEntry(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; }

        public string DevicePath { get; set; } = string.Empty;

        public string DisplayName { get; set; } = Strings.Cej();

        public ushort ProductId { get; set; }

        public bool IsVerified { get; set; }

        public bool UiReported { get; set; }

        /// <summary>
        /// Identity taken from the last pre-battery packet. Each probe resets it to
        /// DeviceIdentity2.A.
        /// </summary>
        public DeviceIdentity2 LastSharedIdentity { get; set; }
    }

    private readonly record struct BatteryReading(int Percent, bool IsCharging);
}
