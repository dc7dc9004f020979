/*
 * Asks a HID device for its battery percentage and reports whether a valid answer arrived. Two
 * probes send one feature report and then poll feature reports, handing each reply to a parser in
 * FrameCodec2. A third writes an output report, polls input reports, and parses them locally,
 * which also yields a charging flag. Every probe checks report lengths, opens a stream, and sends
 * its request once. It then retries for up to PollWindowMs, sleeping PollDelayMs between tries.
 * Cancellation is rethrown, while any other exception is logged and returns false.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using EasyBluetooth.Services;
namespace DeviceProtocol;
internal static class HidFeatureProbe
{
    /// <summary>
    /// Set on each opened stream. In TryExchangeInputReport a TimeoutException from Read only ends
    /// that attempt, not the probe.
    /// </summary>
    private const int ReadTimeoutMs = 250;
    /// <summary>
    /// Measured from just after the request is sent and checked before each attempt. An attempt
    /// starting just under 3000 ms can therefore finish later.
    /// </summary>
    private const int PollWindowMs = 3000;
    private const int PollDelayMs = 50;
    /// <summary>
    /// Returns true only when FrameCodec2.TryParse accepts a reply. On every false path
    /// actualPercent stays 0.
    /// </summary>
    public static bool TryPollFeatureReport(HidSharp.HidDevice device, string context, System.Threading.CancellationToken ct, bool verbose, out int actualPercent)
    {
        actualPercent = 0;
        string TraceTag;
        // The "N" format gives 32 hex digits without hyphens, and the range keeps the first eight.
        // Every log line of this call carries them so one probe's lines can be grouped.
        TraceTag = System.Guid.NewGuid().ToString("N")[0..8];
        try
        {
            // Devices under 64 bytes are skipped before being opened, so no request is sent to
            // them.
            if (device.GetMaxFeatureReportLength() < 64)
            {
                Logger.Debug($"[HID][{context}] {TraceTag} Skipping device (FeatureReportLen < 64, " + $"minimal Apple 0x914 request) 0x{device.ProductID:X4} feat={device.GetMaxFeatureReportLength()}" + $". Hint: {device.DevicePath}");
                return false;
            }

            // The using declaration disposes the stream on every exit, including the rethrown
            // cancellation.
            using var stream = device.Open();
            stream.ReadTimeout = ReadTimeoutMs;
            // The request and every response buffer share the same maximum feature length. For
            // example, a device reporting 65 gets 65-byte buffers.
            byte[] request = FrameCodec2.CreatePacket(device.GetMaxFeatureReportLength());
            Logger.Debug($"[HID][{context}] {TraceTag} Sending report 0x3D (Set)" + $": len={request.Length}, data={ToHex(request)}");
            // The request is sent once; the loop below only reads, so a lost request is never
            // resent within the window.
            stream.SetFeature(request);
            var sw = Stopwatch.StartNew();
            var attempt = 0;
            while (sw.ElapsedMilliseconds < PollWindowMs)
            {
                // Cancellation is only seen here, once per attempt, not during GetFeature or the
                // sleep.
                ct.ThrowIfCancellationRequested();
                attempt++;
                // A fresh buffer per attempt keeps bytes from an earlier reply away from the
                // parser.
                var response = FrameCodec2.CreateEmptyBuffer(device.GetMaxFeatureReportLength());
                stream.GetFeature(response);
                Logger.Debug($"[HID][{context}] {TraceTag} Polling attempt #{attempt}" + $": len={response.Length}, data={ToHex(response)}");
                if (FrameCodec2.TryParse(response, out var parsed, out var number, out var error))
                {
                    actualPercent = parsed.Percent;
                    Logger.Debug($"[HID][{context}] {TraceTag} Polling attempt #{number}" + $": PARSED percent={actualPercent}" + $". Hint: {device.DevicePath}");
                    return true;
                }

                // A failed parse does not end polling. Each failure is logged, at Info level when
                // verbose.
                LogFailure(context, TraceTag, verbose, "Polling attempt: " + error);
                // Skipping the sleep once the window is spent lets the loop exit without a
                // pointless 50 ms wait.
                if (sw.ElapsedMilliseconds < PollWindowMs)
                {
                    Thread.Sleep(PollDelayMs);
                }
            }

            LogFailure(context, TraceTag, verbose, $"Timeout without valid response, ms={PollWindowMs}. Hint: {device.DevicePath}");
            return false;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers can tell cancellation apart from a device that gave no answer.
            throw;
        }
        catch (Exception ex)
        {
            // Errors from Open, SetFeature or GetFeature all become false here, with actualPercent
            // still 0.
            LogFailure(context, TraceTag, verbose, $"HID read failed for 0x{device.ProductID:X4}. Hint: {device.DevicePath}. Error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Same flow as TryPollFeatureReport; only the parser (FrameCodec2.ChargingParser.TryParse) and
    /// the log wording differ.
    /// </summary>
    public static bool TryPollFeatureReportAlt(HidSharp.HidDevice device, string context, System.Threading.CancellationToken ct, bool verbose, out int actualPercent)
    {
        actualPercent = 0;
        string TraceTag;
        TraceTag = System.Guid.NewGuid().ToString("N")[0..8];
        try
        {
            if (device.GetMaxFeatureReportLength() < 64)
            {
                Logger.Debug($"[HID][{context}] {TraceTag} Skipping device (FeatureReportLen < 64, minimal " + $"Cloud 554 request) 0x{device.ProductID:X4} feat={device.GetMaxFeatureReportLength()}" + $". Hint: {device.DevicePath}");
                return false;
            }

            using var stream = device.Open();
            stream.ReadTimeout = ReadTimeoutMs;
            byte[] request = FrameCodec2.CreatePacket(device.GetMaxFeatureReportLength());
            Logger.Debug($"[HID][{context}] {TraceTag} Sending Cloud 554 report 0x3D (Set)" + $": len={request.Length}, data={ToHex(request)}");
            stream.SetFeature(request);
            var sw = Stopwatch.StartNew();
            var attempt = 0;
            while (sw.ElapsedMilliseconds < PollWindowMs)
            {
                ct.ThrowIfCancellationRequested();
                attempt++;
                var response = FrameCodec2.CreateEmptyBuffer(device.GetMaxFeatureReportLength());
                stream.GetFeature(response);
                Logger.Debug($"[HID][{context}] {TraceTag} Cloud 554 polling attempt #{attempt}" + $": len={response.Length}, data={ToHex(response)}");
                if (FrameCodec2.ChargingParser.TryParse(response, out var parsed, out var number, out var error))
                {
                    actualPercent = parsed.Percent;
                    Logger.Debug($"[HID][{context}] {TraceTag} Cloud 554 polling attempt #{number}" + $": PARSED percent={actualPercent}" + $". Hint: {device.DevicePath}");
                    return true;
                }

                LogFailure(context, TraceTag, verbose, "Cloud 554 polling attempt: " + error);
                if (sw.ElapsedMilliseconds < PollWindowMs)
                {
                    Thread.Sleep(PollDelayMs);
                }
            }

            LogFailure(context, TraceTag, verbose, $"Cloud 554 timeout without valid response, ms={PollWindowMs}. Hint: {device.DevicePath}");
            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogFailure(context, TraceTag, verbose, $"Cloud 554 HID read failed for 0x{device.ProductID:X4}. Hint: {device.DevicePath}. Error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Uses an output-report write and input-report reads instead of feature reports. Replies are
    /// parsed by TryParseInputReport, which also yields the charging state.
    /// </summary>
    public static bool TryExchangeInputReport(HidSharp.HidDevice device, string context, System.Threading.CancellationToken ct, bool verbose, out int actualPercent, out bool charging)
    {
        actualPercent = 0;
        charging = false;
        string TraceTag;
        TraceTag = System.Guid.NewGuid().ToString("N")[0..8];
        // The three lengths are read before the try so the skip, timeout and exception messages
        // can all include them.
        var inLen = device.GetMaxInputReportLength();
        var outLen = device.GetMaxOutputReportLength();
        var featLen = device.GetMaxFeatureReportLength();
        var dp = device.DevicePath ?? string.Empty;
        try
        {
            // An input length of 14 is the smallest reply TryParseInputReport can check at offset
            // 0.
            if (outLen < 32)
            {
                LogFailure(context, TraceTag, verbose, $"[HID][LHAC] Skipping device (OutputReportLen < 32, speculative 21 bytes " + $"in + padding) 0x{device.ProductID:X4} out={outLen} in={inLen} feat={featLen}. Hint: {dp}");
                return false;
            }
            if (inLen < 14)
            {
                LogFailure(context, TraceTag, verbose, $"[HID][LHAC] Skipping device (InputReportLen < 14, can't read reply) " + $"0x{device.ProductID:X4} out={outLen} in={inLen} feat={featLen}. Hint: {dp}");
                return false;
            }

            using var stream = device.Open();
            stream.ReadTimeout = ReadTimeoutMs;
            byte[] setRequest = FrameCodec2.ResponseBuilder.CreateResponseBuffer(outLen);
            Logger.Debug($"[HID][{context}] {TraceTag} Sending report 0x00 0x10 " + $"(Set 31) len={setRequest.Length}, data={ToHex(setRequest)}" + $". Hint: {dp}");
            stream.Write(setRequest);
            // Reads use at least 32 bytes even when the device reports less. For example, inLen 20
            // gives a 32-byte buffer.
            int attemptByteLen = System.Math.Max(inLen, 32);
            var sw = Stopwatch.StartNew();
            var attempt = 0;
            while (sw.ElapsedMilliseconds < PollWindowMs)
            {
                ct.ThrowIfCancellationRequested();
                attempt++;
                var buffer = new byte[attemptByteLen];
                try
                {
                    // Read may fill only part of the buffer. A non-positive count is logged and
                    // the loop continues to the next attempt.
                    int bytesRead = stream.Read(buffer, 0, buffer.Length);
                    if (bytesRead <= 0)
                    {
                        Logger.Debug($"[HID][{context}] {TraceTag} Read returned no data, continuing, attempt #{attempt}" + $". Hint: {dp}");
                    }
                    else
                    {
                        // Only the bytes actually read reach the parser, so trailing zeros from
                        // the buffer cannot be mistaken for data.
                        var got = buffer.Take(bytesRead).ToArray();
                        Logger.Debug($"[HID][{context}] {TraceTag} Polling attempt #{attempt}" + $": len={bytesRead}, data={ToHex(got)}. Hint: {dp}");
                        // On failure the parser resets actualPercent and charging to 0 and false,
                        // so no partial result leaks out.
                        if (TryParseInputReport(got, out actualPercent, out charging, out var offset, out var error))
                        {
                            Logger.Debug($"[HID][{context}] {TraceTag} Polling attempt #{offset}" + $": PARSED percent={actualPercent} charging={charging}" + $". Hint: {dp}");
                            return true;
                        }

                        Logger.Debug($"[HID][{context}] {TraceTag} Polling attempt #{attempt}" + $": {error}. Hint: {dp}");
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Debug($"[HID][{context}] {TraceTag} Polling attempt #{attempt}" + $": Read T/O, trying again, ms={ReadTimeoutMs}. Hint: {dp}");
                }

                if (sw.ElapsedMilliseconds < PollWindowMs)
                {
                    Thread.Sleep(PollDelayMs);
                }
            }

            LogFailure(context, TraceTag, verbose, $"[HID][LHAC] Timeout without valid response, ms={PollWindowMs}. Hint: {dp}");
            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogFailure(context, TraceTag, verbose, $"[HID][LHAC] HID write/write failed for 0x{device.ProductID:X4} out={outLen} in={inLen} feat={featLen}. Hint: {dp}. Error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Looks for ResponseHeader at offset 0 and then at offset 1, allowing a one-byte shift in the
    /// reply. Relative to the header start, byte 12 is the charging flag and byte 13 is the
    /// percentage.
    /// </summary>
    private static bool TryParseInputReport(byte[] response, out int percent, out bool charging, out int offset, out string error)
    {
        percent = 0;
        charging = false;
        offset = -1;
        error = string.Empty;
        int[] offsetsToTry = [0, 1];
        foreach (var off in offsetsToTry)
        {
            // An offset needs at least off + 14 bytes. For example, a 14-byte reply is tried only
            // at offset 0, while a 15-byte reply is tried at both.
            if (response.Length <= off + 13)
            {
                continue;
            }
            var match = true;
            for (var i = 0; i < FrameCodec2.ResponseBuilder.ResponseHeader.Length; i++)
            {
                if (response[off + i] != FrameCodec2.ResponseBuilder.ResponseHeader[i])
                {
                    match = false;
                    break;
                }
            }

            // A header mismatch moves on to the next offset; no field values are checked at that
            // position.
            if (!match)
            {
                continue;
            }

            // Once a header matches, bad field values return false right away without trying
            // offset 1.
            int pct = response[off + 13];
            if (pct < 0 || pct > 100)
            {
                error = $"BatteryPercent invalid (0..100): {pct} @ offset {off}";
                return false;
            }
            var chargeFlag = response[off + 12];
            // Only 0 or 1 is accepted, so charging is true exactly for 1.
            if (chargeFlag != 0 && chargeFlag != 1)
            {
                error = $"ChargingFlag invalid: 0x{chargeFlag:X2} @ offset {off}";
                return false;
            }

            percent = pct;
            charging = chargeFlag == 1;
            offset = off;
            return true;
        }

        // Reached when neither offset both fits and matches the header. The error shows up to the
        // first 17 bytes to help spot a shifted or unknown header.
        error = "Header not found. Start: " + ToHex(response.Take(System.Math.Min(response.Length, 17)).ToArray());
        return false;
    }

    /// <summary>
    /// Routes failure messages to Info when verbose and to Debug otherwise, in the same bracketed
    /// format as the other log lines.
    /// </summary>
    private static void LogFailure(string context, string traceId, bool verbose, string message)
    {
        string line;
        line = $"[HID][{context}] {traceId}: {message}";
        if (verbose)
        {
            Logger.Info(line);
        }
        else
        {
            Logger.Debug(line);
        }
    }

    private static string ToHex(System.Collections.Generic.IEnumerable<byte> bytes)
    {
        // BitConverter yields "0A-FF-01" and the replacement gives "0A FF 01"; empty input gives
        // an empty string.
        return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
    }
}
