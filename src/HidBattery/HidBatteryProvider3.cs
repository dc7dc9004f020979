/*
 * Finds HID interfaces that have vendor ID 6421, a supported product ID and a USB connection, and
 * groups them into one logical device per resolved physical key. It then reads each device's
 * battery level by writing a query report and polling input reports for a matching response.
 * StartScanAsync registers each group with the context and marks it verified after a first
 * successful read; ReportValueAsync re-reads only verified entries. Both methods share the
 * _devices dictionary, which keeps per-device state (verified flag, display name, last working
 * interface path) across calls, and both remove entries whose key no longer appears. A read tries
 * interfaces in score order, then each command profile, polling for up to 3000 ms per profile.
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
using Devices2;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using UsbCapture;
using DeviceScanner = UsbCapture.DeviceScanner;

namespace HidBattery
{
    /// <summary>
    /// Battery provider whose state lives only in _devices and _context. It holds no open handles
    /// between calls, because every HID stream is opened and disposed inside TryReadDevice.
    /// </summary>
    public sealed class HidBatteryProvider3 : IBatteryProvider
    {
        /// <summary>
        /// Keyed by the combined key built in GroupDevices and compared case-insensitively, so keys
        /// that differ only in case share one entry. Entries are created by StartScanAsync and
        /// outlive single calls until RemoveMissingDevices drops them.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceEntry> _devices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Context from the most recent call, kept so RemoveMissingDevices can report removals. It
        /// is null until one of the two public methods has run, hence the null-conditional call
        /// there.
        /// </summary>
        private IBatteryProviderContext? _context;

        public string Name => StringTable.Ciq();

        /// <summary>
        /// Discovery pass: every group found now is registered, and groups that are not yet
        /// verified get a battery read that decides whether they become verified.
        /// </summary>
        public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        {
            _context = context;

            // The string-to-Guid map is awaited before the blocking work starts and is passed on
            // to key resolution for grouping and registration.
            var bluetoothMap = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

            // Synchronous HID reads, writes and Thread.Sleep run on a pool thread so the caller is
            // not blocked. If the token is already cancelled, the delegate never starts.
            await Task.Run(() =>
            {
                try
                {
                    var hidDevicesByBluetoothDevice = GroupDevices(bluetoothMap);
                    Logger.Info(
                        $"{StringTable.CYW()}{6421.ToString(StringTable.hW())}{StringTable.CYw()}{((ushort)2049).ToString(StringTable.hW())}{StringTable.ahV()}{((ushort)1844).ToString(StringTable.hW())}{StringTable.ahV()}{((ushort)1829).ToString(StringTable.hW())}{StringTable.ahV()}{((ushort)1853).ToString(StringTable.hW())}{StringTable.GetCachedString12584()}{hidDevicesByBluetoothDevice.Count}",
                        StringTable.GetCachedString12551(),
                        StringTable.Cir());

                    // Snapshot of the keys found in this enumeration, used for pruning once the
                    // loop ends.
                    var discoveredDeviceIds = new HashSet<string>(hidDevicesByBluetoothDevice.Keys, StringComparer.OrdinalIgnoreCase);

                    foreach (var candidate in hidDevicesByBluetoothDevice)
                    {
                        // A cancellation thrown here is caught by the handler below and logged, so
                        // the pruning step is skipped for that pass. A PauseBlockedException
                        // escapes the task.
                        cancellationToken.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();
                        var deviceId = candidate.Key;
                        var hidDevices = candidate.Value;

                        if (hidDevices.Count == 0)
                        {
                            continue;
                        }

                        // GetOrAdd keeps an existing entry, so its verified flag and preferred
                        // path survive from earlier scans.
                        var device = _devices.GetOrAdd(deviceId, _ => new DeviceEntry(deviceId));

                        // Recomputed on every scan; a model name found in a successful response
                        // can replace it further down.
                        device.DisplayName = ResolveDisplayName(hidDevices);

                        // GroupDevices sorts each list by descending score, so index 0 is the
                        // best-scored interface; its IDs and key represent the whole group.
                        var firstDevice = hidDevices[0];
                        // Registration runs on every scan for every non-empty group, including
                        // devices that are already verified.
                        context.RegisterDevice(new DeviceRegistration
                        {
                            PluginId = DarmoSharkPlugin.DefaultMetadata.Id,
                            Source = DeviceSource.DarmoShark,
                            PhysicalKey = DeviceScanner.ResolveDeviceKey(
                                firstDevice,
                                bluetoothMap),
                            VendorId = (ushort)firstDevice.VendorID,
                            ProductId = (ushort)firstDevice.ProductID,
                            RoleKey = StringTable.PZ(),
                            MatchType = MatchKind.PhysicalKey,
                        });

                        foreach (var hidDevice in hidDevices)
                        {
                            Logger.Info(
                                $"{StringTable.CYX()}{device.DisplayName}{StringTable.aWE()}{hidDevice.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{hidDevice.DevicePath}",
                                StringTable.GetCachedString12551(),
                                StringTable.Cir());
                            Logger.Info(
                                $"{StringTable.CYx()}{hidDevice.GetMaxInputReportLength()}{StringTable.BSN()}{hidDevice.GetMaxOutputReportLength()}{StringTable.BSn()}{hidDevice.GetMaxFeatureReportLength()}",
                                StringTable.GetCachedString12551(),
                                StringTable.Cir());
                        }

                        // Verified devices are not read again during a scan. Their refreshes come
                        // from ReportValueAsync.
                        if (device.IsVerified)
                        {
                            if (!device.UiReported)
                            {
                                context.UpsertDevice(device.DisplayName, device.DeviceId, -1, StringTable.Qz(), DeviceSource.DarmoShark, false, false, false, false, false, null);
                                device.UiReported = true;
                            }

                            continue;
                        }

                        // On failure the entry stays unverified, so the next scan tries it again.
                        if (!TryReadBattery(
                                hidDevices,
                                device,
                                cancellationToken,
                                out var batteryStatus))
                        {
                            Logger.Info(string.Concat(
                                    StringTable.CYY(),
                                    device.DisplayName,
                                    StringTable.HK(),
                                    device.DeviceId),
                                StringTable.GetCachedString12551(),
                                StringTable.Cir());
                            continue;
                        }

                        // A model name decoded from the device's own response takes precedence
                        // over the name derived from HID strings.
                        if (!string.IsNullOrWhiteSpace(batteryStatus.DetectedDeviceName))
                        {
                            device.DisplayName = batteryStatus.DetectedDeviceName;
                        }

                        // Both flags are set before the upsert. From here on, ReportValueAsync
                        // handles this device and later scans skip the read.
                        device.IsVerified = true;
                        device.UiReported = true;
                        // Percent is 0 to 100 as checked in TryParseResponse, and the status
                        // string is chosen by the charging bit.
                        context.UpsertDevice(device.DisplayName, device.DeviceId, batteryStatus.Percent, batteryStatus.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.DarmoShark, false, false, false, batteryStatus.IsCharging, false, null);
                        Logger.Info(
                            $"{StringTable.CYy()}{device.DisplayName}{StringTable.afq()}{batteryStatus.Percent}{StringTable.BSE()}{batteryStatus.IsCharging}",
                            StringTable.GetCachedString12551(),
                            StringTable.Cir());
                    }

                    // Reached only when the loop finishes without an exception. Any entry whose
                    // key is not in this scan's snapshot is removed.
                    RemoveMissingDevices(discoveredDeviceIds);
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    // Every other exception, including cancellation, is logged and swallowed, so
                    // the returned task completes normally.
                    Logger.Info(string.Concat(StringTable.CYZ(), ex.Message), ex, StringTable.GetCachedString12551(), StringTable.Cir());
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Refresh pass over devices that StartScanAsync already verified; refreshReason is only
        /// forwarded to NotifyBatteryLevel.
        /// </summary>
        public async Task ReportValueAsync(IBatteryProviderContext context, int refreshReason, CancellationToken cancellationToken)
        {
            _context = context;

            var bluetoothMap = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

            await Task.Run(() =>
            {
                try
                {
                    var hidDevicesByBluetoothDevice = GroupDevices(bluetoothMap);

                    // Iterates the stored entries, not the fresh grouping, so devices that have
                    // just appeared are picked up only by the next StartScanAsync. Enumerating a
                    // ConcurrentDictionary tolerates the removals made later in this call.
                    foreach (var entry in _devices)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();
                        var device = entry.Value;
                        if (!device.IsVerified)
                        {
                            continue;
                        }

                        // Sent for every verified entry, before checking whether the device is
                        // still present.
                        context.NotifyBatteryLevel(device.DeviceId, refreshReason);

                        // A verified entry missing from the fresh grouping gets no read here; the
                        // pruning step below removes it.
                        if (!hidDevicesByBluetoothDevice.TryGetValue(entry.Key, out var hidDevices) ||
                            hidDevices.Count == 0)
                        {
                            continue;
                        }

                        device.DisplayName = ResolveDisplayName(hidDevices);

                        if (!TryReadBattery(
                                hidDevices,
                                device,
                                cancellationToken,
                                out var batteryStatus))
                        {
                            // A failed refresh does not clear IsVerified. The device is published
                            // as flagged and is read again on the next refresh.
                            Logger.Info(string.Concat(
                                    StringTable.CYz(),
                                    device.DisplayName,
                                    StringTable.HK(),
                                    device.DeviceId),
                                StringTable.GetCachedString12545(),
                                StringTable.Cir());
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, device.DisplayName, device.DeviceId, DeviceSource.DarmoShark, StringTable.Qz());
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(batteryStatus.DetectedDeviceName))
                        {
                            device.DisplayName = batteryStatus.DetectedDeviceName;
                        }

                        context.UpsertDevice(device.DisplayName, device.DeviceId, batteryStatus.Percent, batteryStatus.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.DarmoShark, false, false, false, batteryStatus.IsCharging, false, null);
                    }

                    // Pruning uses the keys of this enumeration, so unverified entries that have
                    // disappeared are also removed.
                    RemoveMissingDevices(hidDevicesByBluetoothDevice.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    Logger.Info(string.Concat(StringTable.CyA(), ex.Message), ex, StringTable.GetCachedString12545(), StringTable.Cir());
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Drops entries whose key is absent from the given set and tells the context. Removing
        /// during enumeration is allowed for ConcurrentDictionary. If TryRemove fails, another call
        /// already removed the entry, so RemoveDevice is not reported twice.
        /// </summary>
        private void RemoveMissingDevices(IReadOnlySet<string> discoveredDeviceIds)
        {
            foreach (var entry in _devices)
            {
                if (discoveredDeviceIds.Contains(entry.Key) ||
                    !_devices.TryRemove(entry.Key, out var removedDevice))
                {
                    continue;
                }

                Logger.Info(StringTable.CiR() + removedDevice.DisplayName,
                    StringTable.axi(), StringTable.Cir());
                _context?.RemoveDevice(removedDevice.DeviceId);
            }
        }

        /// <summary>
        /// One HidSharp enumeration is filtered to vendor 6421, supported products and USB
        /// interfaces. The interfaces are grouped by the physical key joined to a fixed prefix.
        /// Within a group, the order is score descending, then product ID, then path. For example,
        /// two interfaces of one device scoring 430 and 10 are listed with the 430 one first.
        /// </summary>
        private static Dictionary<string, List<HidDevice>> GroupDevices(
            IReadOnlyDictionary<string, Guid> bluetoothMap) =>
            DeviceList.Local.GetHidDevices()
                .Where(device => device.VendorID == 6421 && DarmoSharkProtocol.IsSupportedProduct(device.ProductID))
                .Where(DeviceScanner.IsUsbDevice)
                .GroupBy(device =>
                    DeviceScanner.CombineKey(StringTable.TF(), DeviceScanner.ResolveDeviceKey(device, bluetoothMap)),
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group
                        .OrderByDescending(ScoreDevice)
                        .ThenBy(device => device.ProductID)
                        .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tries the group's interfaces until one yields a valid reading, and records which
        /// interface worked so later reads start there.
        /// </summary>
        private static bool TryReadBattery(
            IReadOnlyList<HidDevice> hidDevices,
            DeviceEntry device,
            CancellationToken cancellationToken,
            out BatteryReading batteryStatus)
        {
            var preferredDevicePath = device.PreferredDevicePath;
            // The 1000-point bonus for the remembered path exceeds the largest possible
            // ScoreDevice total (200+180+16+10+12+20+8 = 446), so the last working interface is
            // always tried first. The ordering is lazy, so scores are computed when the loop
            // begins.
            var orderedDevices = hidDevices
                .OrderByDescending(hidDevice =>
                    ScoreDevice(hidDevice)
                    + ScorePreferredPath(hidDevice, preferredDevicePath))
                .ThenBy(hidDevice => hidDevice.ProductID)
                .ThenBy(hidDevice => hidDevice.DevicePath, StringComparer.OrdinalIgnoreCase);

            foreach (var hidDevice in orderedDevices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                // The first successful interface ends the search; the rest are not opened.
                if (TryReadDevice(hidDevice, cancellationToken, out batteryStatus))
                {
                    // A null path is stored as empty, which ScorePreferredPath treats as "no
                    // preference".
                    device.PreferredDevicePath = hidDevice.DevicePath ?? string.Empty;
                    device.ProductId = (ushort)hidDevice.ProductID;
                    return true;
                }
            }

            // Every interface failed or the list was empty.
            batteryStatus = default;
            return false;
        }

        /// <summary>
        /// Opens one interface and tries each command profile for its product on the same stream.
        /// Returns false on any failure other than a pause, so the caller moves on to the next
        /// interface.
        /// </summary>
        private static bool TryReadDevice(
            HidDevice device,
            CancellationToken cancellationToken,
            out BatteryReading batteryStatus)
        {
            batteryStatus = default;
            // The first 8 characters of a fresh Guid tag every log line of this attempt, so
            // interleaved logs can be told apart.
            var operationId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
            var inputReportLength = device.GetMaxInputReportLength();
            var outputReportLength = device.GetMaxOutputReportLength();
            var featureReportLength = device.GetMaxFeatureReportLength();
            var devicePath = device.DevicePath ?? string.Empty;

            HidStream? stream = null;

            try
            {
                // Interfaces with report lengths under 64 in either direction are rejected before
                // being opened; the query needs full-size reports.
                if (outputReportLength < 64)
                {
                    Logger.Info(
                        $"{StringTable.CiS()}{operationId}{StringTable.bZN()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afx()}{outputReportLength}{StringTable.afY()}{inputReportLength}{StringTable.afN()}{featureReportLength}{StringTable.Wt()}{devicePath}",
                        StringTable.BLF(),
                        StringTable.Cir());
                    return false;
                }

                if (inputReportLength < 64)
                {
                    Logger.Info(
                        $"{StringTable.CiS()}{operationId}{StringTable.bZn()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afx()}{outputReportLength}{StringTable.afY()}{inputReportLength}{StringTable.afN()}{featureReportLength}{StringTable.Wt()}{devicePath}",
                        StringTable.BLF(),
                        StringTable.Cir());
                    return false;
                }

                // An empty profile list means there is no command to send, so the device is not
                // opened at all.
                var commands = DarmoSharkProtocol.ProfilesForProduct(device.ProductID);
                if (commands.Count == 0)
                {
                    Logger.Info(
                        $"{StringTable.CiS()}{operationId}{StringTable.Cis()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{devicePath}",
                        StringTable.BLF(),
                        StringTable.Cir());
                    return false;
                }

                // A 250 ms read timeout makes each Read return or throw quickly, so the polling
                // loop can check elapsed time and cancellation between reads.
                stream = device.Open();
                stream.ReadTimeout = 250;

                Logger.Info(
                    $"{StringTable.CiS()}{operationId}{StringTable.CGW()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{devicePath}{StringTable.CiT()}{DescribeCommands(commands)}",
                    StringTable.BLF(),
                    StringTable.Cir());
                Logger.Info(
                    $"{StringTable.CiS()}{operationId}{StringTable.bqW()}{inputReportLength}{StringTable.BSN()}{outputReportLength}{StringTable.BSn()}{featureReportLength}",
                    StringTable.BLF(),
                    StringTable.Cir());

                // Profiles are tried in list order, and the first one that parses successfully
                // wins.
                foreach (var command in commands)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    if (TryQueryCommand(
                            device,
                            stream,
                            operationId,
                            devicePath,
                            inputReportLength,
                            outputReportLength,
                            command,
                            cancellationToken,
                            out batteryStatus))
                    {
                        return true;
                    }
                }

                Logger.Warn(
                    $"{StringTable.CiS()}{operationId}{StringTable.Cit()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{devicePath}{StringTable.bqx()}{DescribeCommands(commands)}",
                    StringTable.BLF(),
                    StringTable.Cir());
                return false;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn(
                    $"{StringTable.CiS()}{operationId}{StringTable.bnJ()}{device.ProductID.ToString(StringTable.hW())}{StringTable.afx()}{outputReportLength}{StringTable.afY()}{inputReportLength}{StringTable.afN()}{featureReportLength}{StringTable.Wt()}{devicePath}{StringTable.afs()}{ex.Message}",
                    StringTable.BLF(),
                    StringTable.Cir());
                return false;
            }
            finally
            {
                // Runs on success, on failure and when a PauseBlockedException propagates.
                stream?.Dispose();
            }
        }

        /// <summary>
        /// Sends one profile's query and polls incoming reports until a matching response arrives,
        /// a matching header carries bad values, or 3000 ms pass.
        /// </summary>
        private static bool TryQueryCommand(
            HidDevice device,
            HidStream stream,
            string operationId,
            string devicePath,
            int inputReportLength,
            int outputReportLength,
            DarmoSharkProtocol.DeviceProfile command,
            CancellationToken cancellationToken,
            out BatteryReading batteryStatus)
        {
            batteryStatus = default;
            // The long form is chosen only when output reports are at least 65 bytes. For example,
            // 64 gives the short form and 65 gives the long form.
            var useLongReport = outputReportLength >= 65;
            var commandBytes = DarmoSharkProtocol.BuildQuery(command, useLongReport);

            Logger.Info(
                $"{StringTable.CiS()}{operationId}{StringTable.CiU()}{command.Name}{StringTable.Ciu()}{useLongReport}{StringTable.aWO()}{((byte)0).ToString(StringTable.aBN())}{StringTable.aGa()}{commandBytes.Length}{StringTable.aFs()}{FormatBytes(commandBytes)}",
                StringTable.CiV(),
                StringTable.Cir());

            try
            {
                // A failed write ends only this profile; TryReadDevice then goes on to the next
                // profile.
                stream.Write(commandBytes);

                Logger.Info(
                    $"{StringTable.CiS()}{operationId}{StringTable.Civ()}{command.Name}{StringTable.aWE()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{devicePath}",
                    StringTable.CiV(),
                    StringTable.Cir());
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn(
                    $"{StringTable.CiS()}{operationId}{StringTable.CiW()}{command.Name}{StringTable.aWE()}{device.ProductID.ToString(StringTable.hW())}{StringTable.Wt()}{devicePath}{StringTable.afs()}{ex.Message}",
                    StringTable.CiV(),
                    StringTable.Cir());
                return false;
            }

            // Callers already require an input length of at least 64, so this is normally just
            // inputReportLength.
            var readLength = Math.Max(inputReportLength, 64);
            var stopwatch = Stopwatch.StartNew();
            var readCount = 0;

            // With a 250 ms timeout plus a 50 ms sleep per empty poll, a silent device gets
            // roughly ten reads before the 3000 ms budget runs out. Unrelated reports keep the
            // loop going until then.
            while (stopwatch.ElapsedMilliseconds < 3000)
            {
                cancellationToken.ThrowIfCancellationRequested();
                readCount++;

                // A fresh buffer per read means the payload slice never mixes bytes from an
                // earlier report.
                var buffer = new byte[readLength];

                try
                {
                    var bytesReadCount = stream.Read(buffer, 0, buffer.Length);
                    if (bytesReadCount <= 0)
                    {
                        Logger.Info(
                            $"{StringTable.CiS()}{operationId}{StringTable.Ciw()}{command.Name}{StringTable.alW()}{readCount}{StringTable.Wt()}{devicePath}",
                            StringTable.CiV(),
                            StringTable.Cir());
                    }
                    else
                    {
                        var payload = buffer.Take(bytesReadCount).ToArray();
                        Logger.Info(
                            $"{StringTable.CiS()}{operationId}{StringTable.CiX()}{command.Name}{StringTable.alW()}{readCount}{StringTable.afp()}{bytesReadCount}{StringTable.aFs()}{FormatBytes(payload)}",
                            StringTable.CiV(),
                            StringTable.Cir());

                        // Both offsets 0 and 1 are tried inside the parser, so responses shifted
                        // by one leading byte still match.
                        if (TryParseResponse(payload, command, out batteryStatus, out var offset, out var reason, out var headerMatched))
                        {
                            Logger.Info(
                                $"{StringTable.CiS()}{operationId}{StringTable.Cix()}{command.Name}{StringTable.aFA()}{offset}{StringTable.afq()}{batteryStatus.Percent}{StringTable.aGD()}{batteryStatus.IsCharging}{StringTable.CiY()}{batteryStatus.DetectedDeviceName ?? StringTable.Ciy()}{StringTable.Wt()}{devicePath}",
                                StringTable.CiV(),
                                StringTable.Cir());
                            return true;
                        }

                        // A matching header with out-of-range values is treated as a definite
                        // answer for this profile, so the loop stops instead of waiting out the
                        // budget.
                        if (headerMatched)
                        {
                            Logger.Info(
                                $"{StringTable.CiS()}{operationId}{StringTable.CiZ()}{command.Name}{StringTable.alW()}{readCount}{StringTable.aFQ()}{reason}{StringTable.Wt()}{devicePath}",
                                StringTable.CiV(),
                                StringTable.Cir());
                            return false;
                        }

                        Logger.Info(
                            $"{StringTable.CiS()}{operationId}{StringTable.Ciz()}{command.Name}{StringTable.alW()}{readCount}{StringTable.aFQ()}{reason}{StringTable.Wt()}{devicePath}",
                            StringTable.CiV(),
                            StringTable.Cir());
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Info(
                        $"{StringTable.CiS()}{operationId}{StringTable.CJA()}{command.Name}{StringTable.alW()}{readCount}{StringTable.aGe()}{stream.ReadTimeout}{StringTable.Wt()}{devicePath}",
                        StringTable.CiV(),
                        StringTable.Cir());
                }

                // Skips the sleep when the budget has already run out, so the method does not wait
                // needlessly before giving up.
                if (stopwatch.ElapsedMilliseconds < 3000)
                {
                    Thread.Sleep(50);
                }
            }

            Logger.Warn(
                $"{StringTable.CiS()}{operationId}{StringTable.CJa()}{command.Name}{StringTable.bNU()}{3000}{StringTable.Wt()}{devicePath}",
                StringTable.CiV(),
                StringTable.Cir());
            return false;
        }

        /// <summary>
        /// Matches a payload against the profile's response header at offset 0 or 1 and extracts
        /// the battery and charging bytes. headerMatched tells the caller whether a failure was a
        /// wrong report or a right report with bad values.
        /// </summary>
        private static bool TryParseResponse(
            byte[] payload,
            DarmoSharkProtocol.DeviceProfile command,
            out BatteryReading status,
            out int offset,
            out string reason,
            out bool headerMatched)
        {
            status = default;
            offset = -1;
            reason = string.Empty;
            headerMatched = false;

            foreach (var searchOffset in new[] { 0, 1 })
            {
                // The payload must hold the farther of the two value indexes. For example, with
                // battery index 7, charging index 8 and offset 1, at least 10 bytes are needed.
                if (payload.Length <= searchOffset + Math.Max(command.BatteryIndex, command.ChargingIndex))
                {
                    continue;
                }

                var matchesHeader = true;
                for (var i = 0; i < command.ResponseHeader.Length; i++)
                {
                    // At the model index, the byte matches if it is any key of the model-names
                    // map, rather than having to equal the header byte.
                    if (i == command.ResponseModelIndex && command.ResponseModelNames != null)
                    {
                        if (!command.ResponseModelNames.ContainsKey(payload[searchOffset + i]))
                        {
                            matchesHeader = false;
                            break;
                        }

                        continue;
                    }

                    if (payload[searchOffset + i] != command.ResponseHeader[i])
                    {
                        matchesHeader = false;
                        break;
                    }
                }

                if (!matchesHeader)
                {
                    continue;
                }

                // Set before the values are validated, so a later rejection still reports that the
                // header matched.
                headerMatched = true;
                string? detectedDeviceName = null;

                // An unknown model byte cannot occur when the map exists, because the header loop
                // already required it to be a key. Without a map, the name stays null.
                if (command.ResponseModelIndex >= 0 &&
                    command.ResponseModelNames != null &&
                    payload.Length > searchOffset + command.ResponseModelIndex)
                {
                    command.ResponseModelNames.TryGetValue(
                        payload[searchOffset + command.ResponseModelIndex],
                        out detectedDeviceName);
                }

                int battery = payload[searchOffset + command.BatteryIndex];

                // The value comes from a single byte, so only values above 100 can fail here. For
                // example, 0x65 (101) is rejected with a reason naming the offset.
                if (battery is < 0 or > 100)
                {
                    reason = $"{StringTable.aFc()}{battery}{StringTable.aFA()}{searchOffset}";
                    return false;
                }

                var charging = payload[searchOffset + command.ChargingIndex];

                // Only exactly 0 or 1 is accepted, and 1 means charging. For example, 0x02 is
                // rejected.
                if (charging is not (0 or 1))
                {
                    reason = $"{StringTable.aGG()}{charging.ToString(StringTable.aBN())}{StringTable.aFA()}{searchOffset}";
                    return false;
                }

                status = new BatteryReading(battery, charging == 1, detectedDeviceName);
                offset = searchOffset;
                return true;
            }

            // The reason shows the first max(header length, highest index + 1) bytes, capped by
            // the payload. For example, a 3-byte header with indexes 7 and 8 shows 9 bytes.
            var length = Math.Min(
                payload.Length,
                Math.Max(
                    command.ResponseHeader.Length,
                    Math.Max(command.BatteryIndex, command.ChargingIndex) + 1));
            var payloadBytes = FormatBytes(payload.Take(length).ToArray());

            reason = StringTable.aIm() + FormatBytes(command.ResponseHeader) + StringTable.aFE() + payloadBytes;
            return false;
        }

        /// <summary>
        /// Heuristic rank for interfaces: full-size output (+200) and input (+180) reports
        /// dominate. Feature length adds up to 16. A supported product adds 10. Product-name tokens
        /// add 12 or subtract 40, and five other name tokens add 20. Path tokens subtract 30 each
        /// or add 8. For example, 65/65 lengths, feature 8, a supported product, and a plain name
        /// containing a bonus token give 200+180+8+10+12+20 = 430.
        /// </summary>
        private static int ScoreDevice(HidDevice device)
        {
            var score = 0;

            var inputReportLength = device.GetMaxInputReportLength();
            var outputReportLength = device.GetMaxOutputReportLength();
            var featureReportLength = device.GetMaxFeatureReportLength();
            var devicePath = device.DevicePath ?? string.Empty;
            var productName = GetProductName(device);

            if (outputReportLength >= 64) score += 200;
            if (inputReportLength >= 64) score += 180;
            // The cap at 16 keeps feature length a tie-breaker below the report-length terms.
            if (featureReportLength > 0) score += Math.Min(featureReportLength, 16);

            if (DarmoSharkProtocol.IsSupportedProduct(device.ProductID)) score += 10;

            if (!string.IsNullOrWhiteSpace(productName))
            {
                var looksLikeKeyboard =
                    productName.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0
                    || productName.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0;

                var looksLikeMouse =
                    productName.IndexOf(StringTable.UR(), StringComparison.OrdinalIgnoreCase) >= 0
                    || productName.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0;

                if (!looksLikeKeyboard && !looksLikeMouse)
                {
                    score += 12;
                }
                else
                {
                    score -= 40;
                }

                if (productName.IndexOf(StringTable.CJB(), StringComparison.OrdinalIgnoreCase) >= 0
                    || productName.IndexOf(StringTable.CJb(), StringComparison.OrdinalIgnoreCase) >= 0
                    || productName.IndexOf(StringTable.CJC(), StringComparison.OrdinalIgnoreCase) >= 0
                    || productName.IndexOf(StringTable.CJc(), StringComparison.OrdinalIgnoreCase) >= 0
                    || productName.IndexOf(StringTable.CJD(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 20;
                }
            }

            if (devicePath.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0
                || devicePath.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 30;
            }

            // The same token used in the name test above is also checked against the path, so one
            // interface can lose points for both.
            if (devicePath.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0)
                score -= 30;

            if (devicePath.IndexOf(StringTable.aJf(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 8;
            }

            return score;
        }

        /// <summary>
        /// Returns 1000 only for an exact case-insensitive path match with a non-blank preference,
        /// which guarantees that interface sorts first in TryReadBattery.
        /// </summary>
        private static int ScorePreferredPath(HidDevice device, string? preferredDevicePath)
        {
            if (string.IsNullOrWhiteSpace(preferredDevicePath) ||
                !string.Equals(device.DevicePath, preferredDevicePath, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            return 1000;
        }

        /// <summary>
        /// Picks the name from most to least specific. First, a fixed name if any interface has
        /// product ID 1844. Next, the first product name that fails the keyboard and mouse token
        /// tests and contains one of the five bonus tokens. Next, any name that fails those token
        /// tests. Next, the first per-product protocol name that differs from the default. Last,
        /// the default. The input order decides ties, and GroupDevices puts the best-scored
        /// interface first.
        /// </summary>
        private static string ResolveDisplayName(IEnumerable<HidDevice> hidDevices)
        {
            if (hidDevices.Any(device => device.ProductID == 1844))
            {
                return StringTable.BiZ();
            }

            foreach (var device in hidDevices)
            {
                var productName = GetProductName(device);
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    var looksLikeKeyboard =
                        productName.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0
                        || productName.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0;

                    var looksLikeMouse =
                        productName.IndexOf(StringTable.UR(), StringComparison.OrdinalIgnoreCase) >= 0
                        || productName.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!looksLikeKeyboard && !looksLikeMouse
                        && (productName.IndexOf(StringTable.CJB(), StringComparison.OrdinalIgnoreCase) >= 0
                            || productName.IndexOf(StringTable.CJb(), StringComparison.OrdinalIgnoreCase) >= 0
                            || productName.IndexOf(StringTable.CJC(), StringComparison.OrdinalIgnoreCase) >= 0
                            || productName.IndexOf(StringTable.CJc(), StringComparison.OrdinalIgnoreCase) >= 0
                            || productName.IndexOf(StringTable.CJD(), StringComparison.OrdinalIgnoreCase) >= 0))
                        return productName;
                }
            }

            foreach (var device in hidDevices)
            {
                var productName = GetProductName(device);
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    var looksLikeKeyboard =
                        productName.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0
                        || productName.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0;

                    var looksLikeMouse =
                        productName.IndexOf(StringTable.UR(), StringComparison.OrdinalIgnoreCase) >= 0
                        || productName.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!looksLikeKeyboard && !looksLikeMouse)
                        return productName;
                }
            }

            foreach (var device in hidDevices)
            {
                var fallbackName = DarmoSharkProtocol.DisplayNameForProduct(device.ProductID);
                // The default name is compared ordinally, and it is the same string DeviceEntry
                // starts with.
                if (!string.Equals(fallbackName, StringTable.Biz(), StringComparison.Ordinal))
                {
                    return fallbackName;
                }
            }

            return StringTable.Biz();
        }

        /// <summary>
        /// Errors and nulls become an empty string, so scoring and naming treat an unreadable name
        /// like a missing one.
        /// </summary>
        private static string GetProductName(HidDevice device)
        {
            try
            {
                return device.GetProductName() ?? string.Empty;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Hex pairs separated by spaces, for example {0x01, 0xAB} becomes "01 AB".
        /// </summary>
        private static string FormatBytes(IEnumerable<byte> bytes) =>
            BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');

        private static string DescribeCommands(IReadOnlyList<DarmoSharkProtocol.DeviceProfile> commands) =>
            string.Join(StringTable.Kd(), commands.Select(command => command.Name));

        /// <summary>
        /// Mutable per-key state kept between calls. It is read and written by both the scan and
        /// the refresh paths.
        /// </summary>
        private sealed class DeviceEntry
        {
            public DeviceEntry(string deviceId)
            {
                DeviceId = deviceId;
            }

            public string DeviceId { get; }

            /// <summary>
            /// Starts as the same default that ResolveDisplayName returns as its last fallback.
            /// </summary>
            public string DisplayName { get; set; } = StringTable.Biz();

            /// <summary>
            /// Path of the interface that last returned a valid reading; empty means no preference.
            /// </summary>
            public string PreferredDevicePath { get; set; } = string.Empty;

            public ushort ProductId { get; set; }

            /// <summary>
            /// Set only after a successful read in StartScanAsync and never cleared.
            /// ReportValueAsync skips entries where it is false.
            /// </summary>
            public bool IsVerified { get; set; }

            public bool UiReported { get; set; }
        }

        /// <summary>
        /// Percent is 0 to 100 and DetectedDeviceName is null when the response carries no known
        /// model byte. The default value (0, false, null) marks a failed read.
        /// </summary>
        private readonly record struct BatteryReading(int Percent, bool IsCharging, string? DetectedDeviceName);
    }
}
