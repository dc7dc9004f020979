/*
 * Probes a list of devices for an identity and a battery status, with all waits bounded by a
 * millisecond deadline from the injected clock and by a cancellation token. ResolveDevice maps the
 * first device's vendor and product ids to a registry profile and entry. When no entry follows
 * directly, it calls FindIdentity, which sends an init feature report and parses a vendor/product
 * pair from the reply. It then walks the devices, gives each a slice of the remaining time, and
 * returns the first battery status parsed from a wireless request, a feature exchange or an output
 * write. Non-cancellation exceptions are logged per device and the scan moves on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace App.Devices
{
    internal sealed class DeviceProber
    {
        /// <summary>
        /// All timing goes through this clock's Milliseconds and Delay, so every deadline below is
        /// in its time base.
        /// </summary>
        private IClock clock;
        public DeviceProber(IClock clock)
        {
            this.clock = clock;
        }

        /// <summary>
        /// Called before each blocking step, so either a cancelled token or the global pause gate
        /// aborts the probe by throwing.
        /// </summary>
        private static void CheckCancellation(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            global::Core.PauseGate.ThrowIfDisallowed();
        }

        /// <summary>
        /// Returns the first vendor/product pair parsed from any device that exposes a qualifying
        /// feature report, or null when none answers before the deadline.
        /// </summary>
        internal UsbDeviceId FindIdentity(IReadOnlyList<DeviceBase> devices, long deadline, CancellationToken ct)
        {
            foreach (DeviceBase device in devices)
            {
                CheckCancellation(ct);
                // Uses break rather than continue, because once the deadline passes no later
                // device can get any time.
                if (clock.Milliseconds >= deadline) break;
                try
                {
                    if (!HasFeatureReport(device)) continue;
                    CheckCancellation(ct);
                    device.OpenStream();
                    // Time per device is the remaining time divided by the total device count, at
                    // least 1 ms and never past the overall deadline; e.g. 900 ms left with 3
                    // devices gives each attempt 300 ms.
                    long stepDeadline = Math.Min(deadline, clock.Milliseconds + Math.Max(1L, (deadline - clock.Milliseconds) / Math.Max(1, devices.Count)));
                    byte[] reply = ExchangeFeatureSafe(device, DeviceProtocol5.BuildInitReport(), true, stepDeadline, ct);
                    int vendorId, productId;
                    // A non-null reply already passed TryParseResolution inside ExchangeFeature,
                    // and it is parsed again here only to get the two ids.
                    if (reply != null && DeviceProtocol5.TryParseResolution(reply, out vendorId, out productId))
                        return new UsbDeviceId(vendorId, productId);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // The exception filter lets OperationCanceledException propagate, so
                    // cancellation stops the whole probe instead of being logged.
                    EasyBluetooth.Services.Logger.Warn($"[DRV] 0x55 探测异常 {device.Path} hr=0x{ex.HResult:X8} {ex.Message}");
                }
            }
            return null;
        }

        /// <summary>
        /// Requires a non-empty list because devices[0] is read unconditionally. The third
        /// DeviceReport argument is true only when an identity was found but no registry entry
        /// matches it.
        /// </summary>
        internal DeviceReport ResolveDevice(IReadOnlyList<DeviceBase> devices, long deadline, CancellationToken ct)
        {
            DeviceBase first = devices[0];
            DeviceProfile profile = DeviceRegistry.FindProfile(first.VendorId, first.ProductId);
            // A candidate profile ends resolution at once with an empty report and no I/O.
            if (profile.Candidate) return new DeviceReport((DeviceEntry)null, (BatteryStatus3?)null, false, (string)null);

            // Rows[0] is used as a one-based index into Entries, hence the minus one.
            DeviceEntry entry = profile.IsUsb || first.VendorId == 13652 ? DeviceRegistry.Entries[profile.Rows[0] - 1] : null;
            if (entry == null)
            {
                // Identity lookup gets at most 1000 ms, leaving the rest of the deadline for the
                // battery query.
                long identityDeadline = Math.Min(deadline, clock.Milliseconds + 1000L);
                // For this one vendor/product pair the identity probe goes through ProbeCache,
                // keyed by PhysicalKey; every other pair probes each time.
                UsbDeviceId identity = first.VendorId == 14142 && first.ProductId == 1
                    ? ProbeCache.GetOrProbe(first.PhysicalKey, () => FindIdentity(devices, identityDeadline, ct), ct)
                    : FindIdentity(devices, identityDeadline, ct);
                if (identity != null)
                {
                    entry = DeviceRegistry.FindEntryForRow(profile, identity.VendorId, identity.ProductId);
                    if (entry == null) return new DeviceReport((DeviceEntry)null, (BatteryStatus3?)null, true, (string)null);
                }
                // With no identity, this specific pair falls back to the first registry entry
                // instead of failing.
                if (entry == null && first.VendorId == 14142 && first.ProductId == 30)
                {
                    entry = DeviceRegistry.Entries[0];
                }
                if (entry == null) return new DeviceReport((DeviceEntry)null, (BatteryStatus3?)null, false, (string)null);
            }

            // Remaining is used as the divisor and then decremented, so leftover time rolls
            // forward: with 900 ms and 3 devices the first gets 300, and the last device gets
            // everything still left.
            int remaining = devices.Count;
            foreach (DeviceBase device in devices)
            {
                CheckCancellation(ct);
                if (clock.Milliseconds >= deadline) break;

                long stepDeadline = Math.Min(deadline,
                    clock.Milliseconds + Math.Max(1L, (deadline - clock.Milliseconds) / remaining--));
                try
                {
                    // The Compx path only talks to devices that have both an output and an input
                    // report with id 8 and length 17, and it never falls through to the feature
                    // path.
                    if (entry.Compx)
                    {
                        bool ok = device.Reports.Any(static x =>
                                x.Kind == ReportKind.Output && x.Id == 8 && x.Length == 17)
                            && device.Reports.Any(static x =>
                                x.Kind == ReportKind.Input
                                && x.Id == 8
                                && x.Length == 17);
                        if (!ok) continue;
                        CheckCancellation(ct);
                        device.OpenStream();
                        CheckCancellation(ct);
                        byte[] request = DeviceProtocol5.BuildStatusRequest();
                        LogPacket(device, "Wireless", request);
                        device.WriteReport(request);
                        byte[] response = ReadMatchingInput(device, true, stepDeadline, ct);
                        if (response != null && DeviceProtocol5.TryParseBattery(response, out BatteryStatus3 status))
                            return new DeviceReport(entry, status, false, device.Path);
                        continue;
                    }

                    // Known products are probed even without a qualifying feature report, through
                    // the output-report branch below.
                    bool knownProduct = device.VendorId == 14142 && DeviceProtocol5.IsKnownProductId(device.ProductId);
                    if (!HasFeatureReport(device) && !knownProduct)
                        continue;
                    CheckCancellation(ct);
                    device.OpenStream();
                    byte[] query = DeviceProtocol5.BuildQueryReport(65);

                    if (HasFeatureReport(device))
                    {
                        // For known products the feature exchange is capped at 1000 ms so that
                        // time can remain for the two fallbacks.
                        long featureDeadline = knownProduct
                            ? Math.Min(stepDeadline, clock.Milliseconds + 1000L)
                            : stepDeadline;
                        byte[] featureReply = ExchangeFeatureSafe(device, query, false, featureDeadline, ct);
                        if (featureReply != null && DeviceProtocol5.TryParseBatteryReply(featureReply, out BatteryStatus3 featureStatus, out int featureCode, out string featureText))
                            return new DeviceReport(entry, featureStatus, false, device.Path);

                        // Fallback: the same query is sent as a feature report, but the reply is
                        // read from input reports, capped at 500 ms.
                        if (knownProduct && clock.Milliseconds < stepDeadline
                            && device.Reports.Any(static x => x.Kind == ReportKind.Input))
                        {
                            byte[] confReply = WriteAndRead(device, query, true,
                                    Math.Min(stepDeadline, clock.Milliseconds + 500L), ct);
                            if (confReply != null && DeviceProtocol5.TryParseBatteryReply(confReply, out BatteryStatus3 confStatus, out int confCode, out string confText))
                                return new DeviceReport(entry, confStatus, false, device.Path);
                        }
                    }
                    // Last fallback needs an output report of at least 64 bytes and some input
                    // report to read the reply from.
                    if (knownProduct && clock.Milliseconds < stepDeadline && device.Reports.Any(static x => x.Kind == ReportKind.Output && !(x.Length < 64)))
                    {
                        if (device.Reports.Any(static x => x.Kind == ReportKind.Input))
                        {
                            byte[] outputReply = WriteAndRead(device, query, false, stepDeadline, ct);
                            if (outputReply != null && DeviceProtocol5.TryParseBatteryReply(outputReply, out BatteryStatus3 outputStatus, out int outputCode, out string outputText))
                                return new DeviceReport(entry, outputStatus, false, device.Path);
                        }
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    EasyBluetooth.Services.Logger.Warn($"[DRV] -3 探测异常 {device.Path} hr=0x{ex.HResult:X8} {ex.Message}");
                }
            }
            // An entry was resolved but no device produced a battery status in time.
            return new DeviceReport(entry, (BatteryStatus3?)null, false, (string)null);
        }

        /// <summary>
        /// Qualifies only a feature report with id 0 and a length of 64 or 65.
        /// </summary>
        internal static bool HasFeatureReport(DeviceBase device) => device.Reports.Any(static x => x.Kind == ReportKind.Feature && x.Id == 0 && x.Length >= 64 && !(x.Length > 65));

        /// <summary>
        /// Sends the request as a feature or an output report and then polls input reports with the
        /// battery-reply parser. It returns null when the deadline has already passed or on any
        /// non-cancellation error.
        /// </summary>
        private byte[] WriteAndRead(DeviceBase device, byte[] request, bool viaFeature, long deadline, CancellationToken ct)
        {
            CheckCancellation(ct);
            if (clock.Milliseconds >= deadline) return null;

            try
            {
                LogPacket(device, viaFeature ? "Conf" : "PktF", request);
                if (viaFeature) device.SendFeatureReport(request);
                else device.WriteReport(request);
                return ReadMatchingInput(device, false, deadline, ct);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                EasyBluetooth.Services.Logger.Warn($"[DRV] 写入/读取异常 {device.Path} hr=0x{ex.HResult:X8} {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Turns any non-cancellation failure of ExchangeFeature into a logged null, so callers can
        /// treat errors like a missing reply.
        /// </summary>
        private byte[] ExchangeFeatureSafe(DeviceBase device, byte[] request, bool identity, long deadline, CancellationToken ct)
        {
            try
            {
                return ExchangeFeature(device, request, identity, deadline, ct);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                EasyBluetooth.Services.Logger.Warn($"[DRV] FB13 写入失败 {device.Path} hr=0x{ex.HResult:X8} {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sends the feature report, waits up to 15 ms, and then polls GetFeatureReport about every
        /// 50 ms until one buffer parses. The identity flag chooses between the resolution parser
        /// and the battery-reply parser.
        /// </summary>
        private byte[] ExchangeFeature(DeviceBase device, byte[] request, bool identity, long deadline, CancellationToken ct)
        {
            CheckCancellation(ct);
            if (clock.Milliseconds >= deadline) return null;

            LogPacket(device, "BdFB13", request);
            device.SendFeatureReport(request);
            // The delay is clamped to the remaining time and becomes 0 when the deadline has
            // already passed.
            clock.Delay((int)Math.Min(15L, Math.Max(0L, deadline - clock.Milliseconds)), ct);

            while (clock.Milliseconds < deadline)
            {
                ct.ThrowIfCancellationRequested();
                // A fresh 65-byte buffer on each pass means a returned buffer is never overwritten
                // by a later read.
                byte[] buffer = new byte[65];
                device.GetFeatureReport(buffer);
                if (identity ? DeviceProtocol5.TryParseResolution(buffer, out int code, out int extra)
                       : DeviceProtocol5.TryParseBatteryReply(buffer, out BatteryStatus3 status, out code, out string text))
                {
                    LogPacket(device, "RdFB13", buffer);
                    return buffer;
                }

                EasyBluetooth.Services.Logger.Info($"[DRV] FB13 读取 {device.Path} len={buffer.Length}");
                clock.Delay((int)Math.Min(50L, Math.Max(0L, deadline - clock.Milliseconds)), ct);
            }

            return null;
        }

        /// <summary>
        /// The buffer is sized to the largest input report but never below 65; input lengths 17 and
        /// 33 give 65, while a 129-byte input report gives 129.
        /// </summary>
        private byte[] ReadMatchingInput(DeviceBase device, bool battery, long deadline, CancellationToken ct)
        {
            int bufferSize = Math.Max(65, device.Reports.Where(static x => x.Kind == ReportKind.Input)
                .Select(static x => x.Length).DefaultIfEmpty(65).Max());

            while (clock.Milliseconds < deadline)
            {
                ct.ThrowIfCancellationRequested();
                byte[] buffer = new byte[bufferSize];
                // Each read waits between 1 ms and 250 ms, so the loop rechecks the deadline and
                // the token at least every 250 ms.
                int read = device.ReadReport(buffer, (int)Math.Min(250L, Math.Max(1L, deadline - clock.Milliseconds)));
                if (read > 0)
                {
                    // Only the bytes actually read are copied out, so the parsers and the log see
                    // the true length.
                    byte[] data = buffer.AsSpan(0, read).ToArray();
                    if (battery ? DeviceProtocol5.TryParseBattery(data, out BatteryStatus3 status) : DeviceProtocol5.TryParseBatteryReply(data, out status, out int code, out string text))
                    {
                        LogPacket(device, "Resp", data);
                        return data;
                    }
                    EasyBluetooth.Services.Logger.Info($"[DRV] 读取 {device.Path} len={read}");
                }
            }

            return null;
        }

        /// <summary>
        /// Writes one log line with the device ids, path, joined report list, tag, length and the
        /// data as hex.
        /// </summary>
        private static void LogPacket(DeviceBase device, string tag, byte[] data)
        {
            EasyBluetooth.Services.Logger.Info(
                $"[P] phys={device.PhysicalKey} vid=0x{device.VendorId:X4} pid=0x{device.ProductId:X4} path={device.Path} report={string.Join(global::Localization.StringTable.StringAt649(), device.Reports)} tag={tag} len={data.Length} data={Convert.ToHexString(data)}");
        }
    }
}
