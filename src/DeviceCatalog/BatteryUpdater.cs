/*
 * Reads one device's battery over its streams and caches which path and read mode worked, so later
 * refreshes try them first. RefreshBattery takes one of two routes. Receiver IDs are scanned with
 * attempt numbers 3 and 4. Other devices get a standard pass and, for mode-selectable IDs, a
 * second protocol pass. Each route walks streams ordered by EnumerateCandidates, records the
 * winning path (and mode) in DeviceState, applies the estimate, and reports unavailability when
 * nothing parsed. EnsureActive is rechecked between steps, so a cancellation or a throwing active
 * check ends the refresh.
 */
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;

namespace DeviceCatalog;

internal static class BatteryUpdater
{
    /// <summary>
    /// When omitted, clock, delay and checkActive fall back to Environment.TickCount64,
    /// Thread.Sleep and PauseGate.ThrowIfDisallowed. All three are handed to the BatteryReader
    /// along with the token.
    /// </summary>
    internal static void RefreshBattery(
        IBatteryProviderContext context,
        DeviceState device,
        IReadOnlyList<DeviceStream> streams,
        CancellationToken cancellationToken,
        Func<long>? clock = null,
        Action<int>? delay = null,
        Action? checkActive = null)
    {
        var activeCheck = checkActive ?? PauseGate.ThrowIfDisallowed;
        EnsureActive();
        // This tag is included in every log message this method writes, so lines from one refresh
        // can be matched. It is the first 8 characters of a new GUID.
        var sessionId = Guid.NewGuid().ToString(StringTable.GetString890()).Substring(0, 8);
        var transport = new BatteryReader(clock ?? (() => Environment.TickCount64), delay ?? Thread.Sleep, activeCheck, cancellationToken, LogDeviceEvent);

        if (DeviceIds.IsReceiver(device.VendorId, device.ProductId))
        {
            var handled = false;
            // The break below only leaves the stream loop, so attempt 4 is still scanned after
            // attempt 3 succeeds. Each attempt has its own PreferredPaths key.
            foreach (var attempt in new[] { 3, 4 })
            {
                EnsureActive();
                var operation = StringTable.GetString7546() + attempt;
                foreach (var detail in EnumerateCandidates(streams.Where(static stream => stream.Channel == DeviceStreamChannel.Receiver), device, operation))
                {
                    try
                    {
                        if (!transport.TryScan(detail, attempt, out var levels))
                        {
                            continue;
                        }

                        // Receivers store the bare path. EnumerateCandidates matches either this
                        // form or path plus channel.
                        device.PreferredPaths[operation] = detail.Path;
                        device.ApplyBatteryEstimate(context, levels, DateTimeOffset.UtcNow);
                        handled = true;
                        break;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Logger.LogException($"{StringTable.GetString7547()}{sessionId}{StringTable.GetString7548()}{detail.Path}{StringTable.GetString1784()}{ex}");
                    }
                }
            }

            if (!handled)
            {
                EnsureActive();
                device.ReportUnavailableOnce(context, false);
            }

            return;
        }

        // The standard pass always runs first. The protocol pass runs only when
        // SupportsModeSelection is true. Each pass reports its own unavailability.
        foreach (var infinityProtocol in new[] { false, true })
        {
            EnsureActive();
            if (infinityProtocol && !DeviceIds.SupportsModeSelection(device.VendorId, device.ProductId))
            {
                continue;
            }

            var operation = infinityProtocol ? StringTable.GetString5379() : StringTable.GetString1610();
            var handledChannel = false;

            foreach (var detail in EnumerateCandidates(streams, device, operation))
            {
                // The mode cache is keyed per operation, path and channel, so one stream's working
                // mode never reorders another stream's modes.
                string channelOperation = operation + StringTable.GetString2212() + detail.Path + StringTable.GetString2212() + detail.Channel;
                // Alternate-channel streams get a fixed list of explicit modes, and only the
                // non-protocol, non-wireless case tries two. Every other channel gets a
                // one-element array holding the enum's default value.
                var orderedModes = detail.Channel == DeviceStreamChannel.Alternate
                    ? infinityProtocol ? new[] { AngryMiaoKnownBatteryMode.InfinityBattery } : ((device.ProductId == DeviceIds.InfinityWirelessProductId) ? new[] { AngryMiaoKnownBatteryMode.KnownStat02 } : new[] { AngryMiaoKnownBatteryMode.KnownStat116, AngryMiaoKnownBatteryMode.KnownStatFallback })
                    : new AngryMiaoKnownBatteryMode[1];
                // Sorting on a bool puts the cached mode first, and the stable sort keeps the rest
                // in listed order. For example, with KnownStatFallback cached, the order becomes
                // Fallback, then Stat116.
                foreach (var mode in orderedModes.OrderByDescending(preferred => device.PreferredModes.TryGetValue(channelOperation, out var cached) && preferred == cached))
                {
                    try
                    {
                        bool parsed;
                        BatteryStatus3 estimate;
                        if (mode == AngryMiaoKnownBatteryMode.Auto)
                        {
                            // Auto mode may read from any stream on the same channel that has a
                            // read length, not only the one being written.
                            var candidates = streams.Where(stream => stream.Channel == detail.Channel && stream.ReadLength > 0).ToArray();
                            parsed = transport.TryReadFromAny(detail, candidates, infinityProtocol, DeviceIds.SupportsModeSelection(device.VendorId, device.ProductId), device.ProductId == DeviceIds.MouseWiredProductId, out estimate);
                        }
                        else
                        {
                            parsed = transport.TryReadStatus(detail, mode, out estimate);
                        }

                        if (!parsed)
                        {
                            continue;
                        }

                        // The cache is updated only after a successful parse. The path is stored
                        // with its channel suffix.
                        device.PreferredModes[channelOperation] = mode;
                        device.PreferredPaths[operation] = detail.Path + StringTable.GetString2212() + detail.Channel;
                        Logger.Log($"{StringTable.GetString7547()}{sessionId}{StringTable.GetString7551()}{operation}{StringTable.GetString5311()}{mode}{StringTable.GetString7552()}{detail.Channel}{StringTable.GetString2232()}{StringTable.GetString2214()}{detail.Path}{StringTable.GetString3309()}{estimate.Percent}{StringTable.GetString3334()}{estimate.IsCharging}{StringTable.GetString7553()}{estimate.Exists}");
                        device.ApplyBatteryEstimate(context, infinityProtocol, estimate, DateTimeOffset.UtcNow);
                        handledChannel = true;
                        break;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Logger.LogException($"{StringTable.GetString7547()}{sessionId}{StringTable.GetString2448()}{operation}{StringTable.GetString823()}{mode}{StringTable.GetString7554()}{detail.Path}{StringTable.GetString1784()}{ex}");
                    }
                }

                // The first stream that yields a reading ends the pass.
                if (handledChannel)
                {
                    break;
                }
            }

            if (!handledChannel)
            {
                EnsureActive();
                device.ReportUnavailableOnce(context, infinityProtocol);
            }
        }

        void EnsureActive()
        {
            cancellationToken.ThrowIfCancellationRequested();
            activeCheck();
        }

        // Passed to BatteryReader so its messages carry this session tag and the device's keys.
        void LogDeviceEvent(string message) =>
            Logger.Log($"{StringTable.GetString7547()}{sessionId}{StringTable.GetString6699()}{device.PhysicalKey}{StringTable.GetString5913()}{device.DeviceId}{StringTable.GetString2232()}{message}");
    }

    /// <summary>
    /// Only writable streams qualify. The cached path for this operation comes first, then streams
    /// by channel, then by path case-insensitively. For example, with "b" cached, streams "a" and
    /// "b" on one channel come out as b, a.
    /// </summary>
    private static IEnumerable<DeviceStream> EnumerateCandidates(IEnumerable<DeviceStream> streams, DeviceState device, string operation) =>
        streams
            .Where(static stream => stream.WriteLength > 0)
            .OrderByDescending(stream => device.PreferredPaths.TryGetValue(operation, out var preferred)
                && (preferred == stream.Path || preferred == stream.Path + StringTable.GetString2212() + stream.Channel))
            .ThenBy(static stream => stream.Channel)
            .ThenBy(static stream => stream.Path, StringComparer.OrdinalIgnoreCase);
}
