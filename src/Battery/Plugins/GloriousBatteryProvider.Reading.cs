/*
 * Performs the actual battery query over HID. The list overload tries each interface of one
 * physical device in preference order and remembers the one that answered. The single-device
 * overload opens that interface and runs up to three request/response exchanges. Each exchange
 * polls for about three seconds until TryParseBatteryResponse accepts a reply. Cancellation is
 * checked between interfaces and between polls, and PauseBlockedException is never caught. Every
 * other failure is logged and turned into a false return, so the next interface can be tried.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Core;
using Devices;
using EasyBluetooth.Services;
using HidSharp;

namespace Battery.Plugins
{
    public sealed partial class GloriousBatteryProvider
    {
        private static bool TryReadBattery(IReadOnlyList<HidDevice> devices, DeviceEntry entry, CancellationToken cancellationToken, out BatteryReading reading)
        {
            reading = default;
            string preferredPath = entry.PreferredDevicePath;
            // The ordering adds GetPreferredPathBonus to the score, so the last interface that
            // answered is usually tried first. Ties break on PID and then path, as in
            // GroupPhysicalCandidates.
            IOrderedEnumerable<HidDevice> ordered = devices
                .OrderByDescending(d => GetCandidateScore(d) + GetPreferredPathBonus(d, preferredPath))
                .ThenBy(d => d.ProductID)
                .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase);
            foreach (HidDevice device in ordered)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                // Stops at the first interface that gives a valid reading; later candidates are
                // not opened.
                if (TryReadBattery(device, entry, cancellationToken, out reading))
                {
                    // Remembered for the next pass's ordering; a null path is stored as empty,
                    // which earns no bonus.
                    entry.PreferredDevicePath = device.DevicePath ?? string.Empty;
                    return true;
                }
            }
            return false;
        }

        private static bool TryReadBattery(HidDevice device, DeviceEntry entry, CancellationToken cancellationToken, out BatteryReading reading)
        {
            reading = default;
            // Eight hex characters of a fresh GUID tag every log line of this attempt, so
            // interleaved attempts can be told apart.
            string batchTag = Guid.NewGuid().ToString("D").Substring(0, 8);
            try
            {
                if (!IsFeatureCapable(device))
                {
                    Logger.Info($"[{batchTag}] [Unknown:Glorious] feature 未対応: pid=0x{device.ProductID:X4} path={device.DevicePath}.", "TryReadBattery", SourceKey);
                    return false;
                }

                // The stream is disposed on every exit path, including exceptions.
                using (HidStream stream = device.Open())
                {
                    // 250 ms bounds each Read in TryInputExchange; a timeout there is retried, not
                    // treated as failure.
                    stream.ReadTimeout = 250;
                    Logger.Info($"[{batchTag}] [Unknown:Glorious] detected: {entry.DisplayName}, pid=0x{device.ProductID:X4} path={device.DevicePath}.", "TryReadBattery", SourceKey);
                    Logger.Info($"[{batchTag}] [Unknown:Glorious] feature 応答情報: 入力={device.GetMaxInputReportLength()} 出力={device.GetMaxOutputReportLength()} 設定={device.GetMaxFeatureReportLength()}.", "TryReadBattery", SourceKey);
                    // Path one sends the query as a feature report and polls feature reads. If
                    // that fails and the device has input reports, the same buffer is sent again
                    // by SET Feature and the answer is awaited on the input channel instead.
                    if (device.GetMaxFeatureReportLength() >= 64)
                    {
                        byte[] featureReport = ReportBuilder.CreateQueryBuffer(device.GetMaxFeatureReportLength());
                        if (TryFeatureExchange(device, stream, batchTag, featureReport, cancellationToken, out reading))
                        {
                            return true;
                        }
                        if (device.GetMaxInputReportLength() > 0 && TryInputExchange(device, stream, batchTag, "GET Feature 0x08 device-ID request", featureReport, delegate (HidStream s)
                        {
                            s.SetFeature(featureReport);
                        }, cancellationToken, out reading))
                        {
                            return true;
                        }
                    }
                    // Path two runs when path one is absent or failed: it writes the query as an
                    // output report sized to the output length and reads input reports.
                    if (device.GetMaxOutputReportLength() >= 64 && device.GetMaxInputReportLength() > 0)
                    {
                        byte[] outputTransfer = ReportBuilder.CreateQueryBuffer(device.GetMaxOutputReportLength());
                        if (TryInputExchange(device, stream, batchTag, "Output Report 0x08 / GET Input 0x08", outputTransfer, delegate (HidStream s)
                        {
                            s.Write(outputTransfer);
                        }, cancellationToken, out reading))
                        {
                            return true;
                        }
                    }
                    // Reached only after every applicable path failed. Three exchanges of about
                    // 3000 ms each make roughly nine seconds in the worst case.
                    Logger.Warn($"[{batchTag}] [Unknown:Glorious] detected 失敗: path={device.DevicePath}", "TryReadBattery", SourceKey);
                    return false;
                }
            }
            catch (Exception ex) when (!(ex is PauseBlockedException))
            {
                // Errors from opening the device or querying report lengths end here;
                // PauseBlockedException is not caught and propagates to the caller.
                Logger.Warn($"[{batchTag}] [Unknown:Glorious] initialize: pid=0x{device.ProductID:X4} path={device.DevicePath}: {ex.Message}", "TryReadBattery", SourceKey);
                return false;
            }
        }

        /// <summary>
        /// The request is sent once, and the loop then only repeats GET Feature, giving the device
        /// time to prepare its answer.
        /// </summary>
        private static bool TryFeatureExchange(HidDevice device, HidStream stream, string batchTag, byte[] request, CancellationToken cancellationToken, out BatteryReading reading)
        {
            reading = default;
            try
            {
                Logger.Info($"[{batchTag}] [Unknown:Glorious] SET Feature ({request.Length} bytes) {ToHex(request)}.", "TryFeatureExchange", SourceKey);
                stream.SetFeature(request);
                Stopwatch stopwatch = Stopwatch.StartNew();
                int attempt = 0;
                while (stopwatch.ElapsedMilliseconds < 3000L)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    attempt++;
                    // Each attempt uses a fresh buffer from ReportBuilder sized to the feature
                    // report length.
                    byte[] response = ReportBuilder.CreateHeaderBuffer(device.GetMaxFeatureReportLength());
                    stream.GetFeature(response);
                    Logger.Info($"[{batchTag}] [Unknown:Glorious] GET Feature attempt={attempt}: {response.Length} bytes response={ToHex(response)}.", "TryFeatureExchange", SourceKey);
                    // A parse failure is logged and retried; the first valid frame ends the loop.
                    if (TryParseBatteryResponse(response, (ushort)device.ProductID, out reading, out int payloadStart, out string failureReason))
                    {
                        Logger.Info($"[{batchTag}] [Unknown:Glorious] GET Feature attempt={attempt} payload start={payloadStart}: battery={reading.Percent}%, charging={reading.IsCharging} path={device.DevicePath}.", "TryFeatureExchange", SourceKey);
                        return true;
                    }
                    Logger.Warn($"[{batchTag}] [Unknown:Glorious] GET Feature attempt={attempt}: {failureReason}.", "TryFeatureExchange", SourceKey);
                    // The 50 ms pause is skipped once the 3000 ms budget is spent, so the loop
                    // exits without an extra delay.
                    if (stopwatch.ElapsedMilliseconds < 3000L)
                    {
                        Thread.Sleep(50);
                    }
                }
                Logger.Warn($"[{batchTag}] [Unknown:Glorious] GET Feature grace before failing: {3000} ms path={device.DevicePath}.", "TryFeatureExchange", SourceKey);
                return false;
            }
            catch (Exception ex) when (!(ex is PauseBlockedException))
            {
                // Any other exception, including cancellation thrown inside the loop, is logged
                // and reported as false here.
                Logger.Warn($"[{batchTag}] [Unknown:Glorious] GET Feature verification: {ex.Message}", "TryFeatureExchange", SourceKey);
                return false;
            }
        }

        /// <summary>
        /// sendTransfer lets the caller choose how the request goes out (SET Feature or output
        /// write), while the reply is always read from the input channel.
        /// </summary>
        private static bool TryInputExchange(HidDevice device, HidStream stream, string batchTag, string transferName, byte[] transfer, Action<HidStream> sendTransfer, CancellationToken cancellationToken, out BatteryReading reading)
        {
            reading = default;
            try
            {
                Logger.Info($"[{batchTag}] [Unknown:Glorious] {transferName} を送信 ({transfer.Length} バイト) {ToHex(transfer)}.", "TryReadBattery", SourceKey);
                sendTransfer(stream);
                // The buffer is at least 64 bytes, even when the reported input length is smaller.
                int bufferLength = Math.Max(device.GetMaxInputReportLength(), 64);
                Stopwatch stopwatch = Stopwatch.StartNew();
                int attempt = 0;
                while (stopwatch.ElapsedMilliseconds < 3000L)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    attempt++;
                    byte[] buffer = new byte[bufferLength];
                    try
                    {
                        int count = stream.Read(buffer, 0, buffer.Length);
                        // An empty read retries at once, skipping the 50 ms pause.
                        if (count <= 0)
                        {
                            Logger.Warn($"[{batchTag}] [Unknown:Glorious] read_nonblocking {transferName} attempt={attempt}: {count} bytes path={device.DevicePath}.", "TryReadBattery", SourceKey);
                            continue;
                        }
                        // Only the bytes actually read are parsed, so a reply shorter than 8 bytes
                        // fails the length check.
                        byte[] response = buffer.Take(count).ToArray();
                        Logger.Info($"[{batchTag}] [Unknown:Glorious] read_nonblocking {transferName} attempt={attempt}: {count} bytes response={ToHex(response)}.", "TryReadBattery", SourceKey);
                        if (TryParseBatteryResponse(response, (ushort)device.ProductID, out reading, out int payloadStart, out string failureReason))
                        {
                            Logger.Info($"[{batchTag}] [Unknown:Glorious] {transferName} attempt={attempt} payload start={payloadStart}: battery={reading.Percent}%, charging={reading.IsCharging} path={device.DevicePath}.", "TryReadBattery", SourceKey);
                            return true;
                        }
                        Logger.Warn($"[{batchTag}] [Unknown:Glorious] {transferName} attempt={attempt}: {failureReason}.", "TryReadBattery", SourceKey);
                    }
                    catch (TimeoutException)
                    {
                        // A timed-out read is logged as information, and the loop keeps polling
                        // until 3000 ms pass.
                        Logger.Info($"[{batchTag}] [Unknown:Glorious] {transferName} attempt={attempt}: max_wait {250} ms path={device.DevicePath}.", "TryReadBattery", SourceKey);
                    }
                    if (stopwatch.ElapsedMilliseconds < 3000L)
                    {
                        Thread.Sleep(50);
                    }
                }
                Logger.Warn($"[{batchTag}] [Unknown:Glorious] {transferName} grace before failing: {3000} ms path={device.DevicePath}.", "TryReadBattery", SourceKey);
                return false;
            }
            catch (Exception ex) when (!(ex is PauseBlockedException))
            {
                // Errors while sending or reading end only this exchange; the caller may still try
                // the other path.
                Logger.Warn($"[{batchTag}] [Unknown:Glorious] {transferName} verification: {ex.Message}", "TryReadBattery", SourceKey);
                return false;
            }
        }
    }
}
