/*
 * Picks one HID device to talk to, in two phases. First, each device is sorted: unsupported
 * products are queued with report id -1, and supported ones are kept only if their descriptor
 * matches or an active report check succeeds. Then the queued devices are tried in order. Known
 * report ids go through `Probe` within a shared 3000 ms budget, and -1 entries go through `Guess`.
 * The first device that answers is returned. Cancellation and `PauseGate` are checked before each
 * device, while any other exception is logged and only drops that device.
 */
using Core;
using UsbCapture;
using EasyBluetooth.Services;
using HidSharp;
using HidSharp.Reports;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Devices2
{
    internal static class DeviceScanner
    {
        /// <summary>
        /// Total budget for the probe phase of `TryFindDevice`. It is also the separate read window
        /// that `Guess` uses for its own device.
        /// </summary>
        private const int ProbeTimeoutMilliseconds = 3000;
        /// <summary>
        /// Upper limit on one blocking read, so the time and cancellation checks run at least this
        /// often.
        /// </summary>
        private const int ReadSliceMilliseconds = 250;

        internal static bool TryFindDevice(
            IReadOnlyList<HidDevice> devices,
            CancellationToken ct,
            [NotNullWhen(true)] out HidDevice? selected,
            out int reportId,
            out bool transferHealthy,
            HidDescriptorProbe.ReportCheck? sendReadReport = null)
        {
            // Failure values are set first, so every early `return false` leaves the outputs in a
            // defined state.
            reportId = -1;
            selected = null;
            transferHealthy = false;
            sendReadReport ??= HidDescriptorProbe.CheckReports;

            var ranked = new List<(HidDevice Device, int ReportId)>();
            foreach (var d in devices)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                try
                {
                    // Report id -1 marks a device for `Guess` in the second phase, and descriptor
                    // matching is skipped for it.
                    if (DeviceCatalog3.IsUnsupportedProduct(d.ProductID))
                    {
                        ranked.Add((d, -1));
                        continue;
                    }
                    var target = DeviceCatalog3.GetProfile(d.ProductID).Query;
                    var learnedReportId = 0;
                    // The passive descriptor match runs first. `Learn` sends test reports only
                    // when that match fails, and the device is queued only if one of the two
                    // succeeds.
                    if (HidDescriptorProbe.MatchesDescriptor(d, r => DeviceCatalog3.MatchesDescriptor(r, target, out learnedReportId)) ||
                        Learn(d.DevicePath, target, sendReadReport, out learnedReportId))
                        ranked.Add((d, learnedReportId));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Info($"列举设备 {d.DevicePath} 时异常：{ex.Message}");
                }
            }

            var probeWatch = Stopwatch.StartNew();
            for (int i = 0; i < ranked.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var (d, candidateReportId) = ranked[i];
                // Time is measured from the start of the probe phase, so slow devices early in the
                // list leave less time for later ones.
                var probeBudget = ProbeTimeoutMilliseconds - (int)probeWatch.ElapsedMilliseconds;
                // Once the budget is spent, devices with a known report id are skipped. Devices
                // marked -1 still get `Guess`, which ignores this budget.
                if (candidateReportId >= 0 && probeBudget <= 0) continue;
                // The remaining budget is split evenly over the devices not yet tried. For
                // example, 2400 ms left with 3 devices to go gives 800 ms each. `Math.Max` keeps
                // the value at least 1, so 2 ms split over 3 devices gives 1 rather than 0.
                var perDeviceTimeout = Math.Max(1, probeBudget / (ranked.Count - i));
                var found = candidateReportId < 0
                    ? Guess(d, ct, out reportId)
                    : Probe(d, candidateReportId, perDeviceTimeout, ct, out reportId, out transferHealthy);
                if (found)
                {
                    selected = d;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries up to three report layouts in turn and reports which report id worked. For
        /// `MouseReport`, a single feature layout of length 65 is tried, and `reportId` stays 1 if
        /// it passes. For other kinds, the output 129 / input 2 pair of 64 bytes yields 0. If that
        /// fails and the kind is not `Dongle`, an id-0 pair of 65 bytes is tried, and success
        /// leaves 1.
        /// </summary>
        private static bool Learn(string path, DeviceCatalog3.ProbeKind target, HidDescriptorProbe.ReportCheck send, out int reportId)
        {
            reportId = 1;
            var length = 64;
            if (target == DeviceCatalog3.ProbeKind.MouseReport)
                return send(path, id => DeviceCatalog3.IsVendorUsage(target, id), new[] { (ReportType.Feature, (byte)0, length + 1) });

            if (send(path, id => DeviceCatalog3.IsVendorUsage(target, id), new[] { (ReportType.Output, (byte)129, length), (ReportType.Input, (byte)2, length) }))
            {
                reportId = 0;
                return true;
            }
            return target != DeviceCatalog3.ProbeKind.Dongle && send(path, id => DeviceCatalog3.IsVendorUsage(target, id), new[] { (ReportType.Output, (byte)0, length + 1), (ReportType.Input, (byte)0, length + 1) });
        }

        private static bool Probe(HidDevice d, int reportId, int timeoutMs, CancellationToken ct, out int actualReportId, out bool transferHealthy)
        {
            actualReportId = -1;
            transferHealthy = false;
            var target = DeviceCatalog3.GetProfile(d.ProductID).Query;
            var watch = Stopwatch.StartNew();
            var probe = DeviceCatalog3.BuildCommand(target, reportId);
            int capacity;
            byte[] response;
            try
            {
                // `MouseReport` replies come back through `GetFeature` into a buffer the size of
                // the command. Other kinds are read from the stream, so the buffer must also hold
                // a full input report.
                capacity = target == DeviceCatalog3.ProbeKind.MouseReport ? probe.Length : Math.Max(probe.Length, d.GetMaxInputReportLength());
                response = new byte[capacity];
                using var stream = d.Open();
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                // Time spent opening the stream counts against this device's timeout.
                var remaining = timeoutMs - (int)watch.ElapsedMilliseconds;
                if (remaining <= 0) return false;
                stream.WriteTimeout = remaining;
                Logger.Info($"OTA探测：{target} path={d.DevicePath} w=0x{Convert.ToHexString(probe)}");
                if (target == DeviceCatalog3.ProbeKind.MouseReport)
                {
                    // The feature path needs at least 30 ms for the pause between `SetFeature` and
                    // `GetFeature`.
                    if (remaining < 30) return false;
                    stream.SetFeature(probe);
                    if (timeoutMs - watch.ElapsedMilliseconds <= 30) return false;
                    // The 30 ms wait ends early if cancellation is requested, and the following
                    // call then throws.
                    if (ct.WaitHandle.WaitOne(30)) ct.ThrowIfCancellationRequested();
                    if (watch.ElapsedMilliseconds >= timeoutMs) return false;
                    response[3] = 2;
                    stream.GetFeature(response);
                    return DeviceCatalog3.TryParseResponse(target, response, reportId, out actualReportId, out transferHealthy);
                }
                else
                {
                    stream.Write(probe);
                }

                // Reads in slices until the timeout runs out. For example, with `timeoutMs` 800
                // and 700 ms elapsed, the next read waits at most 100 ms. Replies that do not
                // parse are logged and reading continues, and read timeouts are swallowed so the
                // loop can check the time again.
                while ((remaining = timeoutMs - (int)watch.ElapsedMilliseconds) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    stream.ReadTimeout = Math.Min(ReadSliceMilliseconds, remaining);
                    try
                    {
                        var count = stream.Read(response, 0, response.Length);
                        var span = response.AsSpan(0, count);
                        if (DeviceCatalog3.TryParseResponse(target, span, reportId, out actualReportId, out transferHealthy)) return true;
                        Logger.Info($"OTA探测：{target} path={d.DevicePath} len={count}");
                    }
                    catch (TimeoutException) { }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Info($"OTA探测：{target} path={d.DevicePath}，{ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Fallback for unsupported products with no known report id. It writes one packet sized to
        /// the output report length, then reads for up to `ProbeTimeoutMilliseconds` until
        /// `TryFindBatteryReport` recognizes a reply and supplies the report id.
        /// </summary>
        private static bool Guess(HidDevice d, CancellationToken ct, out int reportId)
        {
            reportId = -1;
            var path = d.DevicePath ?? string.Empty;
            try
            {
                var capacity = d.GetMaxInputReportLength();
                var outputCapacity = d.GetMaxOutputReportLength();
                var writeLength = DeviceCatalog3.GetPacketLength(d.ProductID);
                // The device needs at least 11 input bytes and an output report as long as the
                // product's packet. Otherwise nothing is written.
                if (capacity < 11 || outputCapacity < writeLength)
                {
                    Logger.Info($"猜测OTA：PID 0x{d.ProductID:X4} 猜测写入报告或读取缓冲区太小 (input={capacity}, output={outputCapacity}, required={writeLength})，设备：{path}");
                    return false;
                }

                using var stream = d.Open();
                stream.ReadTimeout = ReadSliceMilliseconds;
                var probe = DeviceCatalog3.BuildPacket(d.ProductID, outputCapacity);
                Logger.Info($"OTA猜测：PID 0x{d.ProductID:X4} 尝试 rid=0（由输出报告长度={probe.Length}确定） w=0x{FormatHex(probe)}，设备：{path}");
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                stream.Write(probe);
                Logger.Info($"OTA猜测：PID 0x{d.ProductID:X4} 已一次性写入全部 rid=0 报告，设备：{path}");

                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < ProbeTimeoutMilliseconds)
                {
                    ct.ThrowIfCancellationRequested();
                    // A new buffer of at least 64 bytes is allocated for each read, so leftover
                    // bytes from an earlier reply cannot mix into the parse.
                    var response = new byte[Math.Max(capacity, 64)];
                    try
                    {
                        var count = stream.Read(response, 0, response.Length);
                        // `Math.Max` keeps the span length non-negative even if the read reports a
                        // negative count.
                        var span = response.AsSpan(0, Math.Max(0, count));
                        if (DeviceCatalog3.TryFindBatteryReport(span, out reportId, out var msgId, out var detail))
                        {
                            Logger.Info($"OTA猜测：识别成功 actualRid={reportId} msgId={msgId}，响应：0x{FormatHex(span.ToArray())}");
                            return true;
                        }
                        Logger.Info($"OTA猜测：未知 rid=0 响应（len={count}），设备：{path}");
                    }
                    catch (TimeoutException) { }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Info($"猜测OTA：猜测探测异常：{ex.Message}，设备：{path}");
            }
            return false;
        }

        /// <summary>
        /// Formats bytes as space-separated hex pairs, for example {0x01, 0xAB} becomes "01 AB".
        /// The `Guess` log lines use this format.
        /// </summary>
        private static string FormatHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace('-', ' ');
        }
    }
}
