/*
 * Finds and reads one battery sample from a list of candidate HID interfaces. TryReadSample tries
 * candidates one at a time under a single shared time budget, opening each, sending a request
 * frame built by FrameDecoder and reading replies until one parses. OpenDevice turns a HidSharp
 * device into an OpenedDevice, but only after its report descriptor and report lengths match the
 * expected frame shape. Failures on one candidate are logged and the search moves on, while
 * cancellation stops the whole search.
 */
using System.ComponentModel;
using Localization;

namespace Devices;

internal static class DeviceProbe
{
    // parse is injectable so handshake round-trips and deadline behavior are testable headlessly.
    internal delegate bool ProbeOptions(ReadOnlySpan<byte> report, bool prependId, out int percent, out bool? charging, out byte rawState);

    /// <summary>
    /// Bounded sequential probe: the cached interface is tried first, all candidates share
    /// one 3 s budget, and each candidate gets an even share of the remaining time.
    /// </summary>
    public static bool TryReadSample(
        IReadOnlyList<CandidateDevice> candidates,
        string? cachedPath,
        Func<long> elapsedMilliseconds,
        Action checkCancellation,
        CancellationToken cancellationToken,
        Action<string> logCallback,
        out ProbeResult? sample,
        ProbeOptions? parse = null)
    {
        sample = null;
        parse ??= FrameDecoder.TryParseSample;
        // Clamped at zero, so the budget never goes negative. For example, 3200 ms elapsed against
        // the 3000 ms limit gives 0.
        int Remaining() => (int)Math.Max(0, FrameDecoder.SearchTimeoutMs - elapsedMilliseconds());
        // Stable sort keeps the given order within each partition.
        var ordered = candidates.OrderByDescending(candidate =>
                     string.Equals(candidate.Path, cachedPath, StringComparison.OrdinalIgnoreCase))
                 .ToArray();
        // The loop also ends once the budget is spent. If no candidate matched, the method returns
        // false with a null sample.
        for (var index = 0; index < ordered.Length && Remaining() > 0; index++)
        {
            // Both the token and the callback are checked before each open, so a cancelled search
            // never opens another device.
            cancellationToken.ThrowIfCancellationRequested();
            checkCancellation();
            var candidate = ordered[index];
            try
            {
                // The using statement disposes the connection when the try block is left. This
                // includes the early return on a match.
                using var stream = candidate.Open();
                cancellationToken.ThrowIfCancellationRequested();
                checkCancellation();
                // Opening can use up the rest of the budget. In that case the search stops without
                // writing anything.
                if (Remaining() <= 0)
                {
                    break;
                }
                var request = FrameDecoder.BuildRequest(stream.PrependId);
                logCallback($"{StringTable.CachedString5222()}{candidate.Path}{StringTable.GetString3224()}{(stream.PrependId ? 1 : 0)}{StringTable.LookupString3329()}{request.Length}{StringTable.GetString3261()}{Convert.ToHexString(request)}");
                // The write may wait at most 1000 ms, or less if less budget remains.
                stream.Write(request, Math.Min(1000, Remaining()));
                // Each candidate gets an equal share of what is left. With 3 candidates and 3000
                // ms left, the first gets 1000 ms. If it gives up at 400 ms elapsed, the next gets
                // 2600 / 2 = 1300 ms.
                var deadlineMilliseconds = elapsedMilliseconds() + Remaining() / (ordered.Length - index);
                while (Remaining() > 0 && elapsedMilliseconds() < deadlineMilliseconds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Each read waits at most 250 ms, and less near the deadline. The minimum
                        // wait is 1 ms, so a zero or negative wait is never passed. This lets the
                        // token be checked between reads.
                        var received = stream.Read(Math.Max(1, (int)Math.Min(250L, Math.Min(Remaining(), deadlineMilliseconds - elapsedMilliseconds()))));
                        cancellationToken.ThrowIfCancellationRequested();
                        var matched = parse(received, stream.PrependId, out var percent, out var charging, out var rawState);
                        // When the parse fails, percent, rawState and charging hold the parser's
                        // failure values. The report is shown in hex only when its header is
                        // valid.
                        logCallback($"{StringTable.CachedString5051()}{candidate.Path}{StringTable.LookupString3329()}{received.Length}{StringTable.GetString3224()}{(stream.PrependId ? 1 : 0)}{StringTable.LoadString1187()}{matched}{StringTable.CachedString5053()}{percent}{StringTable.CachedText5739()}{rawState.ToString(StringTable.LookupString2834())}{StringTable.LookupString3334()}{charging?.ToString() ?? "unknown"}{StringTable.GetString3261()}{(FrameDecoder.HasValidHeader(received, stream.PrependId) ? Convert.ToHexString(received) : StringTable.CachedString5224())}");
                        // The first report that parses ends the whole search. Reports that don't
                        // parse just lead to another read until the deadline.
                        if (matched)
                        {
                            sample = new ProbeResult(candidate.Path, stream.PrependId, percent, charging, rawState);
                            return true;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Failures other than cancellation only skip this candidate. This includes the
                // InvalidOperationException from OpenDevice. Win32 errors log their native code,
                // and other exceptions log their HResult.
                logCallback($"{StringTable.CachedText5740()}{candidate.Path}{StringTable.LookupString3604()}{(ex is Win32Exception win32 ? win32.NativeErrorCode : ex.HResult).ToString(StringTable.StringAt653())}{StringTable.StringAt610()}{ex.Message}");
            }
        }
        return false;
    }

    /// <summary>
    /// HidSharp stream over an already-discovered device, opened interruptible and
    /// non-exclusive once the report descriptor matches the expected report pair.
    /// </summary>
    public static OpenedDevice OpenDevice(HidSharp.HidDevice device, CancellationToken cancellationToken, Action<string> logCallback, bool hasGanssInterface = false)
    {
        // Both checks run before the descriptor is read and again just before opening.
        cancellationToken.ThrowIfCancellationRequested();
        Core.PauseGate.ThrowIfDisallowed();
        var descriptor = device.GetReportDescriptor();
        // When the descriptor declares no report IDs, every report carries a leading 0x00 byte.
        // That byte is added on write and expected on read.
        var prependId = !descriptor.ReportsUseID;
        var inputReportLength = device.GetMaxInputReportLength();
        var outputReportLength = device.GetMaxOutputReportLength();
        var featureReportLength = device.GetMaxFeatureReportLength();
        // This gives 33 bytes with the prefix and 32 without.
        var expectedReportLength = prependId
            ? FrameDecoder.ReportLength + 1
            : FrameDecoder.ReportLength;
        var hasFeatureInput = descriptor.InputReports.Any(report => FrameDecoder.IsValidFrame(descriptor.ReportsUseID, (int)report.ReportID, report.Length, output: false));
        var hasFeatureOutput = descriptor.OutputReports.Any(report => FrameDecoder.IsValidFrame(descriptor.ReportsUseID, (int)report.ReportID, report.Length, output: true));
        // When the flag is false, this check always passes. Otherwise some item must have a usage
        // whose upper 16 bits, the HID usage page, are at least 0xFF00, which is the
        // vendor-defined range.
        var hasGanssUsage = !hasGanssInterface || descriptor.DeviceItems.Any(item => item.Usages?.GetAllValues()?.Any(usage => usage >> 16 >= 0xFF00u) == true);
        logCallback($"{StringTable.CachedString5029()}{device.DevicePath}{StringTable.LookupString3324()}{inputReportLength}{StringTable.LookupString3323()}{outputReportLength}{StringTable.GetString3302()}{featureReportLength}{StringTable.CachedString5030()}{descriptor.ReportsUseID}{StringTable.CachedText5741()}{expectedReportLength}{StringTable.CachedString5033()}{hasFeatureInput}{StringTable.CachedString5034()}{hasFeatureOutput}{StringTable.CachedText5742()}{hasGanssUsage}");
        // All five conditions must hold. Otherwise the device is rejected before it is opened.
        if (!hasFeatureInput || !hasFeatureOutput || inputReportLength != expectedReportLength || outputReportLength != expectedReportLength || (hasGanssInterface && !hasGanssUsage))
        {
            throw new InvalidOperationException(StringTable.CachedText5743());
        }
        cancellationToken.ThrowIfCancellationRequested();
        Core.PauseGate.ThrowIfDisallowed();
        // The stream is opened interruptible, non-exclusive and with priority 10.
        var configuration = new HidSharp.OpenConfiguration();
        configuration.SetOption(HidSharp.OpenOption.Interruptible, true);
        configuration.SetOption(HidSharp.OpenOption.Exclusive, false);
        configuration.SetOption(HidSharp.OpenOption.Priority, 10);
        var stream = device.Open(configuration);
        return new OpenedDevice(
            prependId,
            (bytes, timeout) =>
            {
                stream.WriteTimeout = timeout;
                stream.Write(bytes);
            },
            timeout =>
            {
                stream.ReadTimeout = timeout;
                // The buffer is sized to the maximum input report length. Only the bytes actually
                // read are returned, so a negative count gives an empty array.
                var buffer = new byte[inputReportLength];
                var read = stream.Read(buffer, 0, buffer.Length);
                return buffer.AsSpan(0, Math.Max(0, read)).ToArray();
            },
            stream.Dispose);
    }
}
