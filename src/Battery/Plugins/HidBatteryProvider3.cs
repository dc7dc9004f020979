/*
 * Finds USB HID interfaces with one vendor ID, groups them into logical devices and probes each
 * group for a battery level and charging flag, which it reports to the provider context.
 * StartScanAsync and ReportValueAsync both await a GUID map from DeviceScanner and then run the
 * blocking HID work on the thread pool. RunScan adds and probes groups, while RefreshAll only
 * re-reads groups already known and verified. Both paths share _devices, one DeviceState per group
 * key, and _context, which the instance helpers use to remove devices. Probing runs FindReading,
 * then TryReadDevice, then the receiver or direct path, the feature or input probes and the two
 * parsers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Codecs;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using Microsoft.Win32.SafeHandles;
using UsbCapture;
using DeviceScanner = UsbCapture.DeviceScanner;

namespace Battery.Plugins
{
    /// <summary>
    /// Each entry point stores the context it is given and then works through the shared per-group
    /// state below.
    /// </summary>
    public sealed class HidBatteryProvider3 : IBatteryProvider
    {
        /// <summary>
        /// Per-read timeout on an open HidStream. A read that exceeds it throws TimeoutException,
        /// which the polling loops catch as an empty attempt and retry.
        /// </summary>
        private const int ReadTimeoutMs = 250;
        /// <summary>
        /// Total budget of each polling loop. If every read times out, one loop gets about 3000 /
        /// (250 + 50) = 10 attempts.
        /// </summary>
        private const int ProbeTimeoutMs = 3000;
        /// <summary>
        /// Sleep between poll attempts. It is skipped once the budget is already spent.
        /// </summary>
        private const int PollDelayMs = 50;
        /// <summary>
        /// Only HID devices with this vendor ID are enumerated. It is also one input to the
        /// formatted DeviceId in ApplyCanonicalDeviceId.
        /// </summary>
        private const int VendorId = 0x33E4;
        /// <summary>
        /// Canonical product ID whose groups get a formatted DeviceId and can take part in
        /// MergeDuplicate.
        /// </summary>
        private const ushort MergedProductId = 0x3854;

        /// <summary>
        /// Product IDs with a fixed display name and a priority that is added to probe scores. Here
        /// two IDs add 24 and one adds 16.
        /// </summary>
        private static readonly Dictionary<ushort, KnownProductInfo> KnownProducts = new Dictionary<ushort, KnownProductInfo>
        {
            [(ushort)0x3717] = new KnownProductInfo(StringTable.TZ(), 16),
            [(ushort)0x3854] = new KnownProductInfo(StringTable.Tz(), 24),
            [(ushort)0x4718] = new KnownProductInfo(StringTable.Tz(), 24),
        };

        /// <summary>
        /// Per-group state keyed by group key. The case-insensitive comparer matches the one
        /// GroupDevices and RemoveMissingDevices use, so the same key always finds the same entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceState> _devices = new ConcurrentDictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Last context passed to either entry point. The null-conditional calls on it skip removal
        /// if neither entry point has run yet.
        /// </summary>
        private IBatteryProviderContext _context;

        public string Name => StringTable.Cel();

        /// <summary>
        /// The GUID scan is awaited first because GroupDevices needs it. The cancellation token
        /// given to Task.Run only prevents the work from starting, and RunScan checks it again for
        /// each group.
        /// </summary>
        public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        {
            _context = context;
            Dictionary<string, Guid> deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            await Task.Run(() => RunScan(context, deviceGuids, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Same shape as StartScanAsync, but it refreshes known devices. The refreshId is passed
        /// through to NotifyBatteryLevel for each stored state.
        /// </summary>
        public async Task ReportValueAsync(IBatteryProviderContext context, int refreshId, CancellationToken cancellationToken)
        {
            _context = context;
            Dictionary<string, Guid> deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            await Task.Run(() => RefreshAll(context, deviceGuids, refreshId, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// For each present group it ensures a state, updates its product IDs and name, and then
        /// reports it. Already verified groups only get a one-time placeholder here, and their
        /// level comes from RefreshAll. Unverified groups are probed on every scan until a reading
        /// succeeds. Exceptions other than PauseBlockedException, including the
        /// OperationCanceledException from the token, are logged and swallowed. When that happens,
        /// RemoveMissingDevices is not reached.
        /// </summary>
        private void RunScan(IBatteryProviderContext context, Dictionary<string, Guid> deviceGuids, CancellationToken cancellationToken)
        {
            try
            {
                // The list is materialised once so that the logged count and the grouping see the
                // same devices.
                List<HidDevice> devices = DeviceList.Local.GetHidDevices()
                    .Where(d => d.VendorID == VendorId)
                    .Where(DeviceScanner.IsUsbDevice)
                    .ToList();
                Dictionary<string, List<HidDevice>> groups = GroupDevices(devices, deviceGuids);
                Logger.Info($"{StringTable.Cvd()}{VendorId.ToString(StringTable.hW())}{StringTable.GetCachedString12609()}{devices.Count}{StringTable.GetCachedString12610()}{groups.Count}", StringTable.GetCachedString12551(), StringTable.Cem(), 49);
                // The set of group keys seen in this scan. Stored states whose key is not in it
                // are dropped at the end.
                var presentKeys = new HashSet<string>(groups.Keys, StringComparer.OrdinalIgnoreCase);

                foreach (KeyValuePair<string, List<HidDevice>> group in groups)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // PauseBlockedException is let through by every catch filter in this class, so
                    // a pause always reaches the caller.
                    PauseGate.ThrowIfDisallowed();
                    string key = group.Key;
                    List<HidDevice> groupDevices = group.Value;
                    // A new state starts with the group key as its DeviceId.
                    // ApplyCanonicalDeviceId or MergeDuplicate may replace it later.
                    DeviceState state = _devices.GetOrAdd(key, _ => new DeviceState(key));
                    // Uses the first, highest-scoring interface of the group, because GroupDevices
                    // sorted the list.
                    UpdateProductIds(state, groupDevices);
                    state.DisplayName = ResolveDisplayName(groupDevices, state.CanonicalProductId);

                    foreach (HidDevice device in groupDevices)
                    {
                        Logger.Info($"{StringTable.CvE()}{state.DisplayName}{StringTable.GetCachedString12613()}{device.VendorID.ToString(StringTable.hW())}{StringTable.BIm()}{device.ProductID.ToString(StringTable.hW())}{StringTable.BSx()}{device.DevicePath}{StringTable.StringAt687()}", StringTable.GetCachedString12551(), StringTable.Cem(), 66);
                        Logger.Info($"{StringTable.Cve()}{device.GetMaxInputReportLength()}{StringTable.BSN()}{device.GetMaxOutputReportLength()}{StringTable.BSn()}{device.GetMaxFeatureReportLength()}", StringTable.GetCachedString12551(), StringTable.Cem(), 67);
                    }

                    // A verified group gets a level of -1 and the same status string, reported
                    // once. Later scans send nothing for it here.
                    if (state.IsVerified)
                    {
                        if (!state.UiReported)
                        {
                            context.UpsertDevice(state.DisplayName, state.DeviceId, -1, StringTable.Qz(), DeviceSource.GWolves, false, false, false, false, false, null);
                            state.UiReported = true;
                        }
                    }
                    else if (!FindReading(groupDevices, state, out BatteryReading reading))
                    {
                        if (!state.UiReported)
                        {
                            context.UpsertDevice(state.DisplayName, state.DeviceId, -1, StringTable.Qz(), DeviceSource.GWolves, false, false, false, false, false, null);
                            state.UiReported = true;
                        }
                    }
                    else
                    {
                        // ApplyReading may change DeviceId through canonicalisation or a merge, so
                        // the upsert below uses the updated state.DeviceId.
                        ApplyReading(key, state, groupDevices, reading);
                        state.UiReported = true;
                        context.UpsertDevice(state.DisplayName, state.DeviceId, reading.Percent, reading.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.GWolves, false, false, false, reading.IsCharging, false, null);
                        Logger.Info($"{StringTable.CvF()}{state.DisplayName}{StringTable.GetCachedString12616()}{reading.Percent}{StringTable.GetCachedString12617()}{reading.IsCharging}", StringTable.GetCachedString12551(), StringTable.Cem(), 105);
                    }
                }

                RemoveMissingDevices(presentKeys);
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(StringTable.Cvf() + ex.Message, ex, StringTable.GetCachedString12551(), StringTable.Cem(), 112);
            }
        }

        /// <summary>
        /// Works through the stored states rather than the current groups, so a group that only
        /// appears now is added only by a later RunScan. NotifyBatteryLevel is called for every
        /// stored state, including unverified or absent ones. Only states that are verified and
        /// still present are read again. The catch behaves as in RunScan.
        /// </summary>
        private void RefreshAll(IBatteryProviderContext context, Dictionary<string, Guid> deviceGuids, int refreshId, CancellationToken cancellationToken)
        {
            try
            {
                List<HidDevice> devices = DeviceList.Local.GetHidDevices()
                    .Where(d => d.VendorID == VendorId)
                    .Where(DeviceScanner.IsUsbDevice)
                    .ToList();
                Dictionary<string, List<HidDevice>> groups = GroupDevices(devices, deviceGuids);

                // The ConcurrentDictionary enumerator does not throw when MergeDuplicate removes
                // an entry during this loop. A removed entry may or may not still be visited.
                foreach (KeyValuePair<string, DeviceState> entry in _devices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    DeviceState state = entry.Value;
                    context.NotifyBatteryLevel(state.DeviceId, refreshId);

                    if (state.IsVerified && groups.TryGetValue(entry.Key, out List<HidDevice> groupDevices))
                    {
                        UpdateProductIds(state, groupDevices);
                        state.DisplayName = ResolveDisplayName(groupDevices, state.CanonicalProductId);
                        // A failed re-read does not drop the device. It publishes a flagged update
                        // under its current id and name.
                        if (!FindReading(groupDevices, state, out BatteryReading reading))
                        {
                            Logger.Info(string.Concat(StringTable.CvG(), state.DisplayName, StringTable.HK(), state.DeviceId), StringTable.GetCachedString12545(), StringTable.Cem(), 156);
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.GWolves, StringTable.Qz());
                        }
                        else
                        {
                            ApplyReading(entry.Key, state, groupDevices, reading);
                            context.UpsertDevice(state.DisplayName, state.DeviceId, reading.Percent, reading.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.GWolves, false, false, false, reading.IsCharging, false, null);
                        }
                    }
                }

                // States missing from this enumeration are removed, whether or not they were
                // verified.
                RemoveMissingDevices(groups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Info(StringTable.Cvg() + ex.Message, ex, StringTable.GetCachedString12545(), StringTable.Cem(), 178);
            }
        }

        /// <summary>
        /// Drops each stored state whose key is not in presentKeys. The context is told to remove
        /// the DeviceId only when no remaining state still uses that id. For example, groups A and
        /// B with canonical ID MergedProductId share one formatted id, so if only A vanishes, the
        /// UI entry stays for B.
        /// </summary>
        private void RemoveMissingDevices(IReadOnlySet<string> presentKeys)
        {
            foreach (KeyValuePair<string, DeviceState> entry in _devices)
            {
                // TryRemove also guards against the entry having already been removed by a merge
                // or by the other path.
                if (!presentKeys.Contains(entry.Key) && _devices.TryRemove(entry.Key, out DeviceState state))
                {
                    Logger.Info(StringTable.CeM() + state.DisplayName, StringTable.axi(), StringTable.Cem(), 194);
                    if (!IsDeviceIdShared(state.DeviceId, entry.Key))
                    {
                        _context?.RemoveDevice(state.DeviceId);
                    }
                }
            }
        }

        /// <summary>
        /// True when any entry other than excludedKey has the same DeviceId, compared
        /// case-insensitively.
        /// </summary>
        private bool IsDeviceIdShared(string deviceId, string excludedKey)
        {
            return _devices.Any(e => !string.Equals(e.Key, excludedKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Value.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The order matters. The canonical ID must be set before ApplyCanonicalDeviceId and
        /// MergeDuplicate, because both test it. The display name is resolved last, from the
        /// updated canonical ID.
        /// </summary>
        private void ApplyReading(string key, DeviceState state, IReadOnlyList<HidDevice> devices, BatteryReading reading)
        {
            state.ProductId = reading.ProductId;
            state.CanonicalProductId = ProductRegistry.GetCanonicalProductId(reading.ProductId, state.CanonicalProductId);
            ApplyCanonicalDeviceId(state);
            MergeDuplicate(key, state, reading.ProductId);
            state.IsVerified = true;
            state.DisplayName = ResolveDisplayName(devices, state.CanonicalProductId);
        }

        /// <summary>
        /// Runs only for MergedProductId. It looks for exactly one other verified state with the
        /// same canonical ID. If that state has a different DeviceId, this state takes over its id,
        /// UiReported flag and, if it has none, its preferred path. The other entry is then
        /// removed, and the context drops this state's previous id.
        /// </summary>
        private void MergeDuplicate(string key, DeviceState state, ushort productId)
        {
            ushort canonicalProductId = state.CanonicalProductId;
            if (canonicalProductId != MergedProductId)
            {
                return;
            }

            List<(string Key, DeviceState State)> matches = _devices
                .Where(e => !string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))
                .Select(e => (e.Key, e.Value))
                .Where(e => e.Value.IsVerified && e.Value.CanonicalProductId == canonicalProductId)
                .ToList();
            // No match, or two or more matches, leaves everything unchanged, since the partner
            // would be ambiguous.
            if (matches.Count != 1)
            {
                return;
            }

            (string Key, DeviceState State) match = matches[0];
            if (string.Equals(state.DeviceId, match.State.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string previousId = state.DeviceId;
            state.DeviceId = match.State.DeviceId;
            // Kept true if either side had already reported, so RunScan does not send a second
            // placeholder.
            state.UiReported = state.UiReported || match.State.UiReported;
            if (string.IsNullOrWhiteSpace(state.PreferredDevicePath))
            {
                state.PreferredDevicePath = match.State.PreferredDevicePath;
            }

            if (_devices.TryRemove(match.Key, out _))
            {
                Logger.Info($"{StringTable.CeN()}{productId.ToString(StringTable.hW())}{StringTable.bne()}{canonicalProductId.ToString(StringTable.hW())}{StringTable.bnF()}{match.Key}{StringTable.bnf()}{key}{StringTable.bnG()}{state.DeviceId}{StringTable.bng()}{previousId}", StringTable.bnH(), StringTable.Cem(), 255);
            }

            // Only a non-blank id that differs from the adopted one is removed from the context.
            if (!string.Equals(previousId, state.DeviceId, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(previousId))
            {
                _context?.RemoveDevice(previousId);
            }
        }

        /// <summary>
        /// Orders the interfaces by probe score plus the preferred-path bonus, then by product ID
        /// and path, and tries each in turn until one yields a reading. For example, interfaces
        /// scoring 26 and 24, where the 24 one succeeded last time, become 26 and 28, so the
        /// previous winner is tried first. An empty list returns false with a default reading.
        /// </summary>
        private static bool FindReading(IReadOnlyList<HidDevice> devices, DeviceState state, out BatteryReading reading)
        {
            reading = default;
            string preferredPath = state.PreferredDevicePath;
            IOrderedEnumerable<HidDevice> ordered = devices
                .OrderByDescending(d => ComputeProbeScore(d) + PreferredPathBonus(d, preferredPath))
                .ThenBy(d => d.ProductID)
                .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase);

            foreach (HidDevice device in ordered)
            {
                if (TryReadDevice(device, state, out reading))
                {
                    // On success the working path becomes the preferred path for the next
                    // ordering. On failure, DevicePath is left holding the last path that TryRead*
                    // set.
                    state.DevicePath = device.DevicePath ?? string.Empty;
                    state.PreferredDevicePath = state.DevicePath;
                    state.ProductId = reading.ProductId;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Chooses the protocol from the interface's product ID, as ProductRegistry classifies it.
        /// </summary>
        private static bool TryReadDevice(HidDevice device, DeviceState state, out BatteryReading reading)
        {
            ushort productId = (ushort)device.ProductID;
            if (ProductRegistry.IsReceiverProduct((int)productId))
            {
                return TryReadReceiver(device, state, productId, out reading);
            }

            return TryReadDirect(device, state, productId, out reading);
        }

        /// <summary>
        /// Opens the interface and tries up to three probes in order: a feature request answered by
        /// a feature report, the same feature request answered by an input report, and an output
        /// write answered by an input report. Each probe can run for up to ProbeTimeoutMs, so an
        /// interface that does not respond can cost roughly three of those budgets before
        /// FindReading moves on.
        /// </summary>
        private static bool TryReadDirect(HidDevice device, DeviceState state, ushort productId, out BatteryReading reading)
        {
            reading = default;
            // Short tag that ties together the log lines of one probe. It is the first eight
            // characters of a new Guid.
            string probeId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
            try
            {
                // Set before Open so that the log lines and any failure refer to this interface.
                state.DevicePath = device.DevicePath ?? string.Empty;
                using HidStream stream = device.Open();
                stream.ReadTimeout = ReadTimeoutMs;
                Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.bNj()}{state.DisplayName}{StringTable.aWE()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{state.DevicePath}", StringTable.CeO(), StringTable.Cem(), 311);
                Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.bNK()}{device.GetMaxInputReportLength()}{StringTable.BSN()}{device.GetMaxOutputReportLength()}{StringTable.BSn()}{device.GetMaxFeatureReportLength()}", StringTable.CeO(), StringTable.Cem(), 312);

                // Same condition as the two branches below. If it is false, neither branch could
                // run, so the method returns early.
                if (!HasProbeInterface(device))
                {
                    Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.bNk()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{state.DevicePath}", StringTable.CeO(), StringTable.Cem(), 316);
                    return false;
                }

                // The feature probes need a feature report length of at least 64. The request is
                // sized to that length.
                if (device.GetMaxFeatureReportLength() >= 64)
                {
                    byte[] featureReport = ProductRegistry.DirectProtocol.BuildRequest(device.GetMaxFeatureReportLength());
                    if (TryFeatureProbe(device, stream, probeId, state, productId, featureReport, out reading))
                    {
                        return true;
                    }

                    // The feature request is sent again, and this time the answer is awaited as an
                    // input report.
                    if (device.GetMaxInputReportLength() > 0 && TryInputProbe(device, stream, probeId, state, productId, StringTable.bNL(), featureReport, s => s.SetFeature(featureReport), out reading))
                    {
                        return true;
                    }
                }

                // Fallback path that writes an output report of at least 64 bytes and reads the
                // answer as input.
                if (device.GetMaxOutputReportLength() >= 64 && device.GetMaxInputReportLength() > 0)
                {
                    byte[] outputReport = ProductRegistry.DirectProtocol.BuildRequest(device.GetMaxOutputReportLength());
                    if (TryInputProbe(device, stream, probeId, state, productId, StringTable.BJj(), outputReport, s => s.Write(outputReport), out reading))
                    {
                        return true;
                    }
                }

                Logger.Warn(StringTable.Cen() + probeId + StringTable.bNl() + state.DevicePath, StringTable.CeO(), StringTable.Cem(), 345);
                return false;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn($"{StringTable.Cen()}{probeId}{StringTable.bNM()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{state.DevicePath}{StringTable.afs()}{ex.Message}", StringTable.CeO(), StringTable.Cem(), 350);
                return false;
            }
        }

        /// <summary>
        /// Requires a non-blank path, an output length of at least 17 and an input length of at
        /// least 8. It opens a HidStream for reading, writes the request through a separate FileIo
        /// handle on the same path, and polls input reads until TryParseReceiverResponse succeeds
        /// or ProbeTimeoutMs passes. The lengths are read before the try so that the catch can log
        /// them.
        /// </summary>
        private static bool TryReadReceiver(HidDevice device, DeviceState state, ushort productId, out BatteryReading reading)
        {
            reading = default;
            string probeId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
            int inputLength = device.GetMaxInputReportLength();
            int outputLength = device.GetMaxOutputReportLength();
            int featureLength = device.GetMaxFeatureReportLength();
            string devicePath = device.DevicePath ?? string.Empty;
            try
            {
                state.DevicePath = devicePath;
                if (string.IsNullOrWhiteSpace(devicePath))
                {
                    Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.Ceo()}{productId.ToString(StringTable.hW())}", StringTable.CeP(), StringTable.Cem(), 370);
                    return false;
                }

                if (outputLength < 17)
                {
                    Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.Cep()}{productId.ToString(StringTable.hW())}{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}{StringTable.Wt()}{devicePath}", StringTable.CeP(), StringTable.Cem(), 376);
                    return false;
                }

                if (inputLength < 8)
                {
                    Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.CeQ()}{productId.ToString(StringTable.hW())}{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}{StringTable.Wt()}{devicePath}", StringTable.CeP(), StringTable.Cem(), 382);
                    return false;
                }

                using HidStream stream = device.Open();
                stream.ReadTimeout = ReadTimeoutMs;
                byte[] request = ProductRegistry.ReceiverProtocol.BuildRequest();
                Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.Ceq()}{((ushort)520).ToString(StringTable.hW())}{StringTable.bmb()}{((byte)2).ToString(StringTable.aBN())}{StringTable.aWO()}{((byte)8).ToString(StringTable.aBN())}{StringTable.aGa()}{request.Length}{StringTable.aFs()}{ToHex(request)}{StringTable.Wt()}{devicePath}", StringTable.CeP(), StringTable.Cem(), 390);

                // The stream is already open when the request is written. The write handle is
                // disposed as soon as the write completes.
                using (SafeFileHandle handle = FileIo.Open(devicePath))
                {
                    FileIo.Write(handle, request);
                }

                // The buffer is at least 17 bytes. For example, an input length of 8 gives 17
                // bytes, and 20 gives 20.
                int bufferLength = Math.Max(inputLength, 17);
                Stopwatch stopwatch = Stopwatch.StartNew();
                int attempt = 0;
                while (stopwatch.ElapsedMilliseconds < ProbeTimeoutMs)
                {
                    attempt++;
                    byte[] buffer = new byte[bufferLength];
                    try
                    {
                        int read = stream.Read(buffer, 0, buffer.Length);
                        // A zero-length read counts as an empty attempt. The loop continues after
                        // the delay.
                        if (read <= 0)
                        {
                            Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.CeR()}{attempt}{StringTable.Wt()}{devicePath}", StringTable.CeP(), StringTable.Cem(), 410);
                        }
                        else
                        {
                            // Trimmed to the bytes actually read, so the parser's length check
                            // sees the real count.
                            byte[] response = buffer.Take(read).ToArray();
                            Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.Cer()}{attempt}{StringTable.afp()}{read}{StringTable.aFs()}{ToHex(response)}", StringTable.CeP(), StringTable.Cem(), 415);
                            if (TryParseReceiverResponse(response, productId, out reading, out string reason))
                            {
                                Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.CeS()}{reading.Percent}{StringTable.aGD()}{reading.IsCharging}{StringTable.Wt()}{devicePath}", StringTable.CeP(), StringTable.Cem(), 419);
                                return true;
                            }

                            Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.Ces()}{attempt}{StringTable.aFQ()}{reason}{StringTable.Wt()}{devicePath}", StringTable.CeP(), StringTable.Cem(), 423);
                        }
                    }
                    catch (TimeoutException)
                    {
                        Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.CeT()}{attempt}{StringTable.aGe()}{ReadTimeoutMs}{StringTable.Wt()}{devicePath}", StringTable.CeP(), StringTable.Cem(), 428);
                    }

                    if (stopwatch.ElapsedMilliseconds < ProbeTimeoutMs)
                    {
                        Thread.Sleep(PollDelayMs);
                    }
                }

                Logger.Warn($"{StringTable.Cen()}{probeId}{StringTable.Cet()}{ProbeTimeoutMs}{StringTable.Wt()}{devicePath}", StringTable.CeP(), StringTable.Cem(), 437);
                return false;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn($"{StringTable.Cen()}{probeId}{StringTable.CeU()}{productId.ToString(StringTable.hW())}{StringTable.afx()}{outputLength}{StringTable.afY()}{inputLength}{StringTable.afN()}{featureLength}{StringTable.Wt()}{devicePath}{StringTable.afs()}{ex.Message}", StringTable.CeP(), StringTable.Cem(), 442);
                return false;
            }
        }

        /// <summary>
        /// Sends the request once with SetFeature, then repeatedly fetches a feature report into a
        /// new buffer and parses it. There is no TimeoutException catch inside the loop, so any
        /// exception from GetFeature ends this probe through the outer catch and returns false.
        /// </summary>
        private static bool TryFeatureProbe(HidDevice device, HidStream stream, string probeId, DeviceState state, ushort productId, byte[] featureReport, out BatteryReading reading)
        {
            reading = default;
            try
            {
                Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.bNm()}{featureReport.Length}{StringTable.aFs()}{ToHex(featureReport)}", StringTable.bNN(), StringTable.Cem(), 453);
                stream.SetFeature(featureReport);
                Stopwatch stopwatch = Stopwatch.StartNew();
                int attempt = 0;
                while (stopwatch.ElapsedMilliseconds < ProbeTimeoutMs)
                {
                    attempt++;
                    // A new buffer for each attempt means bytes from an earlier attempt are never
                    // parsed again.
                    byte[] buffer = ProductRegistry.DirectProtocol.CreateResponseBuffer(device.GetMaxFeatureReportLength());
                    stream.GetFeature(buffer);
                    Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.bNn()}{attempt}{StringTable.afp()}{buffer.Length}{StringTable.aFs()}{ToHex(buffer)}", StringTable.bNN(), StringTable.Cem(), 465);
                    if (TryParseBatteryReport(buffer, productId, out reading, out int offset, out string reason))
                    {
                        Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.bNO()}{attempt}{StringTable.aFA()}{offset}{StringTable.afq()}{reading.Percent}{StringTable.aGD()}{reading.IsCharging}{StringTable.Wt()}{state.DevicePath}", StringTable.bNN(), StringTable.Cem(), 469);
                        return true;
                    }

                    Logger.Warn($"{StringTable.Cen()}{probeId}{StringTable.bNo()}{attempt}{StringTable.VY()}{reason}", StringTable.bNN(), StringTable.Cem(), 473);
                    if (stopwatch.ElapsedMilliseconds < ProbeTimeoutMs)
                    {
                        Thread.Sleep(PollDelayMs);
                    }
                }

                Logger.Warn($"{StringTable.Cen()}{probeId}{StringTable.bNP()}{ProbeTimeoutMs}{StringTable.Wt()}{state.DevicePath}", StringTable.bNN(), StringTable.Cem(), 481);
                return false;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn(StringTable.Cen() + probeId + StringTable.bNp() + ex.Message, StringTable.bNN(), StringTable.Cem(), 486);
                return false;
            }
        }

        /// <summary>
        /// Shared input-report probe. The send delegate decides how the request goes out, mode only
        /// labels the log lines, and request is used only for logging. The response buffer is at
        /// least 64 bytes.
        /// </summary>
        private static bool TryInputProbe(HidDevice device, HidStream stream, string probeId, DeviceState state, ushort productId, string mode, byte[] request, Action<HidStream> send, out BatteryReading reading)
        {
            reading = default;
            try
            {
                Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.bNQ()}{mode}{StringTable.aGa()}{request.Length}{StringTable.aFs()}{ToHex(request)}", StringTable.bNq(), StringTable.Cem(), 497);
                send(stream);
                int bufferLength = Math.Max(device.GetMaxInputReportLength(), 64);
                Stopwatch stopwatch = Stopwatch.StartNew();
                int attempt = 0;
                while (stopwatch.ElapsedMilliseconds < ProbeTimeoutMs)
                {
                    attempt++;
                    byte[] buffer = new byte[bufferLength];
                    try
                    {
                        int read = stream.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                        {
                            Logger.Warn($"{StringTable.Cen()}{probeId}{StringTable.bNR()}{mode}{StringTable.alW()}{attempt}{StringTable.bNr()}{read}{StringTable.Wt()}{state.DevicePath}", StringTable.bNq(), StringTable.Cem(), 514);
                            // The continue skips the sleep below, so a zero-length read is retried
                            // immediately. The stopwatch still bounds the loop.
                            continue;
                        }

                        byte[] response = buffer.Take(read).ToArray();
                        Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.bNS()}{mode}{StringTable.alW()}{attempt}{StringTable.afp()}{read}{StringTable.aFs()}{ToHex(response)}", StringTable.bNq(), StringTable.Cem(), 519);
                        if (TryParseBatteryReport(response, productId, out reading, out int offset, out string reason))
                        {
                            Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.bNs()}{mode}{StringTable.alW()}{attempt}{StringTable.aFA()}{offset}{StringTable.afq()}{reading.Percent}{StringTable.aGD()}{reading.IsCharging}{StringTable.Wt()}{state.DevicePath}", StringTable.bNq(), StringTable.Cem(), 523);
                            return true;
                        }

                        Logger.Warn($"{StringTable.Cen()}{probeId}{StringTable.bNT()}{mode}{StringTable.alW()}{attempt}{StringTable.VY()}{reason}", StringTable.bNq(), StringTable.Cem(), 527);
                    }
                    catch (TimeoutException)
                    {
                        Logger.Info($"{StringTable.Cen()}{probeId}{StringTable.bNt()}{mode}{StringTable.alW()}{attempt}{StringTable.aGe()}{ReadTimeoutMs}{StringTable.Wt()}{state.DevicePath}", StringTable.bNq(), StringTable.Cem(), 531);
                    }

                    if (stopwatch.ElapsedMilliseconds < ProbeTimeoutMs)
                    {
                        Thread.Sleep(PollDelayMs);
                    }
                }

                Logger.Warn($"{StringTable.Cen()}{probeId}{StringTable.bNt()}{mode}{StringTable.bNU()}{ProbeTimeoutMs}{StringTable.Wt()}{state.DevicePath}", StringTable.bNq(), StringTable.Cem(), 540);
                return false;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn($"{StringTable.Cen()}{probeId}{StringTable.bNu()}{mode}{StringTable.afs()}{ex.Message}", StringTable.bNq(), StringTable.Cem(), 545);
                return false;
            }
        }

        /// <summary>
        /// Looks for a fixed marker layout at offset 0 and then at offset 1, so a report with one
        /// extra leading byte is also accepted. A match needs more than start + 7 bytes and fixed
        /// values at start, start+2, start+3 and start+5. The charging flag is at start+6 and the
        /// percent at start+7. For example, with start 1 the report needs at least 9 bytes and the
        /// percent is byte 8.
        /// </summary>
        private static bool TryParseBatteryReport(byte[] report, ushort productId, out BatteryReading reading, out int offset, out string reason)
        {
            reading = default;
            offset = -1;
            reason = string.Empty;
            foreach (int start in new[] { 0, 1 })
            {
                // If the markers match but a value is out of range, the method returns false right
                // away and does not try the next offset.
                if (report.Length > start + 7 && report[start] == 0xA1 && report[start + 2] == 2 && report[start + 3] == 2 && report[start + 5] == 0x83)
                {
                    int percent = report[start + 7];
                    // The value comes from a byte in 0..255, so the values actually rejected here
                    // are 101..255.
                    if (percent < 0 || percent > 100)
                    {
                        reason = $"{StringTable.aFc()}{percent}{StringTable.aFA()}{start}";
                        return false;
                    }

                    byte charging = report[start + 6];
                    if (charging != 0 && charging != 1)
                    {
                        reason = $"{StringTable.aGG()}{charging.ToString(StringTable.aBN())}{StringTable.aFA()}{start}";
                        return false;
                    }

                    reading = new BatteryReading(percent, charging == 1, productId);
                    offset = start;
                    return true;
                }
            }

            // When no offset matches, the reason carries up to the first 8 bytes as hex.
            string head = ToHex(report.Take(Math.Min(report.Length, 8)).ToArray());
            reason = StringTable.bNV() + head;
            return false;
        }

        /// <summary>
        /// Receiver replies have one fixed layout: at least 8 bytes, the first two equal to the
        /// first two ResponseHeader bytes, the percent at index 6 and the charging flag at index 7.
        /// For example, a matching 17-byte reply with byte 6 equal to 75 and byte 7 equal to 1
        /// gives 75% and charging. Only two header bytes are compared, whatever the header's
        /// length.
        /// </summary>
        private static bool TryParseReceiverResponse(byte[] response, ushort productId, out BatteryReading reading, out string reason)
        {
            reading = default;
            reason = string.Empty;
            if (response.Length < 8)
            {
                reason = $"{StringTable.bWj()}{8}{StringTable.apR()}{response.Length}";
                return false;
            }

            ReadOnlySpan<byte> header = ProductRegistry.ReceiverProtocol.ResponseHeader;
            if (response[0] != header[0] || response[1] != header[1])
            {
                string head = ToHex(response.Take(Math.Min(response.Length, header.Length + 8)).ToArray());
                reason = StringTable.bWK() + head;
                return false;
            }

            int percent = response[6];
            if (percent < 0 || percent > 100)
            {
                reason = $"{StringTable.aFc()}{percent}";
                return false;
            }

            byte charging = response[7];
            if (charging != 0 && charging != 1)
            {
                reason = $"{StringTable.aGG()}{charging.ToString(StringTable.aBN())}";
                return false;
            }

            reading = new BatteryReading(percent, charging == 1, productId);
            return true;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this means: feature length at least 64, or
        /// output length at least 64 together with any input report.
        /// </summary>
        private static bool HasProbeInterface(HidDevice device)
        {
            return device.GetMaxFeatureReportLength() >= 64 || device.GetMaxOutputReportLength() >= 64 && device.GetMaxInputReportLength() > 0;
        }

        /// <summary>
        /// The score orders the interfaces inside a group. Higher scores are tried first and supply
        /// the group's first-device product ID.
        /// </summary>
        private static int ComputeProbeScore(HidDevice device)
        {
            if (!ProductRegistry.IsReceiverProduct(device.ProductID))
            {
                return ScoreDirectDevice(device);
            }

            return ScoreReceiverDevice(device);
        }

        /// <summary>
        /// Sums weights for direct interfaces. Feature length exactly 64 gives 20, and a larger one
        /// gives 8. Any input report adds 4, output of at least 64 adds 2, the known-product
        /// priority is added, and a product name without the table's marker adds 2. A path
        /// containing another table string subtracts 4. For example, 64/64/64 lengths on a
        /// 24-priority product with a name give 20+4+2+24+2 = 52.
        /// </summary>
        private static int ScoreDirectDevice(HidDevice device)
        {
            int score = 0;
            int featureLength = device.GetMaxFeatureReportLength();
            string devicePath = device.DevicePath ?? string.Empty;
            string productName = GetProductName(device);
            if (featureLength == 64)
            {
                score += 20;
            }
            else if (featureLength > 64)
            {
                score += 8;
            }

            if (device.GetMaxInputReportLength() > 0)
            {
                score += 4;
            }

            if (device.GetMaxOutputReportLength() >= 64)
            {
                score += 2;
            }

            if (TryGetKnownProduct((ushort)device.ProductID, out KnownProductInfo info))
            {
                score += info.ProbePriority;
            }

            if (!string.IsNullOrWhiteSpace(productName) && productName.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) < 0)
            {
                score += 2;
            }

            if (devicePath.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 4;
            }

            return score;
        }

        /// <summary>
        /// Sums weights for receiver interfaces. Input length of at least 17 gives 20, and at least
        /// 8 gives 12. Output of at least 17 adds 16, the known priority is added, and a product
        /// name adds 2. Each of the two path checks can subtract 4. For example, 20-byte input and
        /// output on a 16-priority product score 20+16+16 = 52 before the name and path
        /// adjustments.
        /// </summary>
        private static int ScoreReceiverDevice(HidDevice device)
        {
            int score = 0;
            int inputLength = device.GetMaxInputReportLength();
            int outputLength = device.GetMaxOutputReportLength();
            string devicePath = device.DevicePath ?? string.Empty;
            string productName = GetProductName(device);
            if (inputLength >= 17)
            {
                score += 20;
            }
            else if (inputLength >= 8)
            {
                score += 12;
            }

            if (outputLength >= 17)
            {
                score += 16;
            }

            if (TryGetKnownProduct((ushort)device.ProductID, out KnownProductInfo info))
            {
                score += info.ProbePriority;
            }

            if (!string.IsNullOrWhiteSpace(productName) && productName.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) < 0)
            {
                score += 2;
            }

            // Either marker in the path costs 4 once, because the two tests are joined by ||.
            if (devicePath.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0 || devicePath.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 4;
            }

            if (devicePath.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 4;
            }

            return score;
        }

        /// <summary>
        /// Adds 4 only when a preferred path is recorded and matches exactly, ignoring case. That
        /// is enough to lift an interface over one that scores up to 3 higher.
        /// </summary>
        private static int PreferredPathBonus(HidDevice device, string preferredPath)
        {
            if (string.IsNullOrWhiteSpace(preferredPath) || !string.Equals(device.DevicePath, preferredPath, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            return 4;
        }

        /// <summary>
        /// Groups the interfaces by a key that DeviceScanner resolves from each device and the GUID
        /// map, with a fixed prefix. Each group is sorted by score, product ID and path, so
        /// devices[0] is the best-scoring interface. The preferred-path bonus is not included in
        /// this sort.
        /// </summary>
        private static Dictionary<string, List<HidDevice>> GroupDevices(IEnumerable<HidDevice> devices, IReadOnlyDictionary<string, Guid> deviceGuids)
        {
            return devices
                .GroupBy(d => DeviceScanner.CombineKey(StringTable.Ty(), DeviceScanner.ResolveDeviceKey(d, deviceGuids)), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(ComputeProbeScore)
                        .ThenBy(d => d.ProductID)
                        .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        private static bool TryGetKnownProduct(ushort productId, out KnownProductInfo info)
        {
            return KnownProducts.TryGetValue(productId, out info);
        }

        /// <summary>
        /// An empty group leaves the state unchanged. Otherwise ProductId is always overwritten
        /// from the first device. The canonical ID and DeviceId are updated only when the registry
        /// returns a non-zero canonical ID.
        /// </summary>
        private static void UpdateProductIds(DeviceState state, IReadOnlyList<HidDevice> devices)
        {
            if (devices.Count == 0)
            {
                return;
            }

            ushort productId = (ushort)devices[0].ProductID;
            state.ProductId = productId;
            ushort canonicalProductId = ProductRegistry.GetCanonicalProductId(productId, state.CanonicalProductId);
            if (canonicalProductId != 0)
            {
                state.CanonicalProductId = canonicalProductId;
                ApplyCanonicalDeviceId(state);
            }
        }

        /// <summary>
        /// Only MergedProductId changes DeviceId. Every state with that canonical ID gets the same
        /// formatted id from the same inputs, which is why RemoveMissingDevices checks whether an
        /// id is shared.
        /// </summary>
        private static void ApplyCanonicalDeviceId(DeviceState state)
        {
            if (state.CanonicalProductId == MergedProductId)
            {
                state.DeviceId = BatteryTextFormatter.FormatDeviceStatus(StringTable.Ty(), VendorId, state.CanonicalProductId);
            }
        }

        /// <summary>
        /// Returns the first name found in this order: the known name of the canonical ID, the
        /// known name of the first known product in group order, the first product name without the
        /// table's marker, any product name, and finally the fixed fallback.
        /// </summary>
        private static string ResolveDisplayName(IEnumerable<HidDevice> devices, ushort canonicalProductId)
        {
            if (canonicalProductId != 0 && TryGetKnownProduct(canonicalProductId, out KnownProductInfo known))
            {
                return known.DisplayName;
            }

            foreach (HidDevice device in devices)
            {
                if (TryGetKnownProduct((ushort)device.ProductID, out KnownProductInfo info))
                {
                    return info.DisplayName;
                }
            }

            foreach (HidDevice device in devices)
            {
                string productName = GetProductName(device);
                if (!string.IsNullOrWhiteSpace(productName) && productName.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return productName;
                }
            }

            foreach (HidDevice device in devices)
            {
                string productName = GetProductName(device);
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    return productName;
                }
            }

            return StringTable.Ceu();
        }

        /// <summary>
        /// A blank name and the one excluded table string both come back as an empty string, so
        /// callers treat them the same way.
        /// </summary>
        private static string GetProductName(HidDevice device)
        {
            string productName = device.GetProductName();
            if (!string.IsNullOrWhiteSpace(productName) && !string.Equals(productName, StringTable.Oy(), StringComparison.OrdinalIgnoreCase))
            {
                return productName;
            }

            return string.Empty;
        }

        /// <summary>
        /// BitConverter yields text such as "A1-02-FF", and the replace turns it into "A1 02 FF"
        /// for the logs.
        /// </summary>
        private static string ToHex(IEnumerable<byte> bytes)
        {
            return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
        }

        /// <summary>
        /// Mutable state for one group, read and written by both the scan path and the refresh
        /// path.
        /// </summary>
        private sealed class DeviceState
        {
            public DeviceState(string deviceId)
            {
                DeviceId = deviceId;
            }

            /// <summary>
            /// Starts as the group key. It may become the formatted canonical id or a merge
            /// partner's id.
            /// </summary>
            public string DeviceId { get; set; }

            /// <summary>
            /// Path of the interface tried most recently.
            /// </summary>
            public string DevicePath { get; set; } = string.Empty;

            /// <summary>
            /// Path of the last interface that produced a reading. It earns the ordering bonus in
            /// FindReading.
            /// </summary>
            public string PreferredDevicePath { get; set; } = string.Empty;

            public string DisplayName { get; set; } = StringTable.Ceu();

            public ushort ProductId { get; set; }

            public ushort CanonicalProductId { get; set; }

            /// <summary>
            /// Set after the first successful reading. Nothing in this class resets it to false.
            /// </summary>
            public bool IsVerified { get; set; }

            /// <summary>
            /// Records that a placeholder or reading has been sent, so RunScan does not send the
            /// placeholder again.
            /// </summary>
            public bool UiReported { get; set; }
        }

        /// <summary>
        /// Percent is 0..100 and ProductId is that of the interface that answered, as both parsers
        /// enforce.
        /// </summary>
        private readonly record struct BatteryReading(int Percent, bool IsCharging, ushort ProductId);

        /// <summary>
        /// Display name and score bonus used by ResolveDisplayName and the scoring methods.
        /// </summary>
        private readonly record struct KnownProductInfo(string DisplayName, int ProbePriority);
    }
}
