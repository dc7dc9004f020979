/*
 * Polls HS98T devices for one battery reading within a 3000 ms total budget. Matching devices are
 * tried in order, and each gets a share of the time left. For each device the query is written
 * once, then replies are read until one parses or a deadline passes. The first parsed reply
 * becomes the BatteryReport2, while errors other than cancellation are logged and the next device
 * is tried.
 */
using Localization;

namespace Devices;

internal static class SampleCollector
{
    public static bool TryCollectSample(
        IReadOnlyList<DeviceEntry> devices,
        string cachedPath,
        Func<long> getElapsedMs,
        Action ensurePluginActive,
        CancellationToken cancellationToken,
        Action<string> appendLog,
        out BatteryReport2? sample
    )
    {
        sample = null;
        // Gives the time left in the shared 3000 ms budget, clamped at zero so the outer loop
        // stops once the budget is spent.
        int RemainingMilliseconds() => (int)Math.Max(0L, 3000L - getElapsedMs());

        // The device matching cachedPath is tried first, and the rest follow in case-insensitive
        // path order.
        var ordered = devices
            .Where(device => device.Layout == Hs98tDevice.Layout && Hs98tDevice.IsHs98tDevicePath(device.Path))
            .OrderByDescending(device =>
                string.Equals(device.Path, cachedPath, StringComparison.OrdinalIgnoreCase)
            )
            .ThenBy(device => device.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        for (var index = 0; index < ordered.Length && RemainingMilliseconds() > 0; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ensurePluginActive();
            var device = ordered[index];
            // This is an absolute deadline in elapsed time: the current time plus an even split of
            // what remains over the devices not yet tried. With 600 ms elapsed and three devices
            // left, the deadline is 600 + 2400 / 3 = 1400 ms. Time a device leaves unused carries
            // over to the next device.
            var remainingDeviceBudgetMs =
                getElapsedMs() + (int)Math.Max(0, 3000 - getElapsedMs()) / (ordered.Length - index);

            try
            {
                using var state = device.Open();

                if (state.Layout != Hs98tDevice.Layout)
                {
                    throw new InvalidOperationException(StringTable.UnexpectedLayout());
                }

                cancellationToken.ThrowIfCancellationRequested();
                ensurePluginActive();
                // Time left until the nearer of the device deadline and the total budget. Opening
                // may already have used it all, in which case continue skips the device after its
                // state is disposed.
                var deviceTimeoutMs = (int)
                    Math.Min(3000 - getElapsedMs(), remainingDeviceBudgetMs - getElapsedMs());

                if (deviceTimeoutMs <= 0)
                {
                    continue;
                }

                var query = Hs98tDevice.CreateQueryCommand();
                appendLog(StringTable.SendingQueryPrefix() + Convert.ToHexString(query) + StringTable.PathLabel() + device.Path);
                // The write is capped at 500 ms even when the device has more time than that.
                state.Write(query, Math.Min(500, deviceTimeoutMs));
                appendLog(StringTable.QuerySentPrefix() + device.Path + StringTable.ElapsedLabel() + getElapsedMs());

                const int timeoutMs = ReportBuilder.MaxReadChunk;
                var reads = 0;
                while (getElapsedMs() < 3000 && getElapsedMs() < remainingDeviceBudgetMs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var remainingTotalMs = 3000 - getElapsedMs();
                    var remainingDeviceMs = remainingDeviceBudgetMs - getElapsedMs();

                    // Each read waits at most 250 ms, never past either deadline, and at least 1
                    // ms. With 1300 ms elapsed and a 1400 ms deadline, it waits 100 ms.
                    var readTimeoutMs = Math.Max(
                        1,
                        (int)Math.Min(timeoutMs, Math.Min(remainingTotalMs, remainingDeviceMs))
                    );
                    reads++;

                    try
                    {
                        var response = state.Read(readTimeoutMs);
                        var parsed = Hs98tDevice.TryParseResponse(response, out var parsedPercent, out var parseError);
                        var charging = response.Length > 0 && response[0] == Hs98tDevice.ReportMarker;
                        appendLog(
                            StringTable.ReadAttemptPrefix()
                                + reads
                                + StringTable.LengthLabel()
                                + response.Length
                                + StringTable.ParsedLabel()
                                + parsed
                                + StringTable.PercentLabel()
                                + parsedPercent
                                + StringTable.ErrorLabel()
                                + parseError
                                + StringTable.DataLabel()
                                + (charging ? Convert.ToHexString(response) : StringTable.OmittedData())
                                + StringTable.ElapsedLabel()
                                + getElapsedMs()
                                + StringTable.PathLabel()
                                + device.Path
                        );
                        // Replies that fail to parse are logged and ignored, and reading continues
                        // within the same device budget.
                        if (!parsed)
                        {
                            continue;
                        }

                        appendLog(
                            StringTable.BatteryReadPrefix()
                                + response[3].ToString(StringTable.ByteFormat())
                                + StringTable.StatusLabel()
                                + response[ReportBuilder.ReportIdIndex].ToString(StringTable.ByteFormat())
                                + StringTable.DeviceLabel()
                                + device.Path
                        );

                        // Keeps the percentage parsed from index 3 and byte 2 as the status value,
                        // and passes null for the remaining three arguments.
                        sample = new BatteryReport2(
                            device.Path,
                            Hs98tDevice.Layout,
                            parsedPercent,
                            null,
                            response[ReportBuilder.ReportIdIndex],
                            null,
                            null
                        );
                        return true;
                    }
                    catch (TimeoutException)
                    {
                        // A read timeout only logs the attempt, and the loop keeps reading until a
                        // deadline passes.
                        appendLog(StringTable.ReadTimeoutPrefix() + reads + StringTable.TimeoutLabel() + readTimeoutMs + StringTable.ElapsedLabel() + getElapsedMs() + StringTable.PathLabel() + device.Path);
                    }
                }

                appendLog(StringTable.NoResponsePrefix() + reads + StringTable.ElapsedLabel() + getElapsedMs() + StringTable.PathLabel() + device.Path);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Win32 errors log their native code and other exceptions log their HResult; the
                // device is then abandoned and the loop moves on.
                var nativeCode = ex switch
                {
                    System.ComponentModel.Win32Exception win32 => win32.NativeErrorCode,
                    _ => ex.HResult,
                };

                appendLog(
                    StringTable.ReadErrorPrefix()
                        + nativeCode.ToString(StringTable.StringAt653())
                        + StringTable.ErrorMessageLabel()
                        + ex.Message
                        + StringTable.PathLabel()
                        + device.Path
                );
            }
        }

        // Reached when the devices run out or the total budget is spent without a parsed reply,
        // leaving sample null.
        return false;
    }
}
