/*
 * Reads a battery level over raw HID by opening every given interface, emptying its stale input,
 * writing one request frame to the first interface that accepts it, and then reading from all
 * opened interfaces in turn until a valid battery frame arrives. The `now` delegate is used as a
 * millisecond clock for the write and read deadlines. Cancellation exceptions are never caught and
 * pass to the caller, while other stream errors are logged and only drop the affected interface.
 * Every opened stream is disposed in the outer finally block, whatever the result.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using HidSharp;
using HidSharp.Reports;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Core;
using EasyBluetooth.Services;

namespace Devices2;

/// <summary>
/// Синхронный обмен с коллекцией 0xFF02/0x0002.
/// </summary>
internal static class BatteryReader
{
    private const int ReadPollMilliseconds = 200;
    /// <summary>
    /// Budget for the whole response phase, counted from just after the request is written and
    /// shared by every read on every interface.
    /// </summary>
    private const int ReadRoundLimitMilliseconds = 800;
    /// <summary>
    /// Per-read timeout that lets the loop rotate between interfaces, so one silent interface
    /// cannot use up the round budget.
    /// </summary>
    private const int ReadSliceMilliseconds = 40;
    /// <summary>
    /// Upper bound on queued reports discarded per interface; if every one of these reads returns
    /// data, DrainInput throws and that interface is dropped.
    /// </summary>
    private const int MaximumDrainReads = 16;

    public static BatteryReading? ReadBatteryStatus(
        IReadOnlyList<HidDevice> devices,
        string devicePath,
        byte reportType,
        Func<long> now,
        CancellationToken cancellationToken)
    {
        string logPrefix = $"Dradetec feature/input battery read {devicePath}, reportType=0x{reportType:X2}";
        // Owns every stream that opened and drained successfully; the finally block disposes
        // exactly these.
        List<HidStream> streams = new(devices.Count);
        // One buffer is reused for draining and for responses, so each read overwrites it and a
        // response is always sliced to bytesRead.
        byte[] packet = new byte[ReportProtocol.ReportLength];

        try
        {
            foreach (HidDevice device in devices)
            {
                ThrowIfCancelledAndPoll(cancellationToken);
                HidStream? candidate = null;
                try
                {
                    candidate = device.Open();
                    ThrowIfCancelledAndPoll(cancellationToken);
                    DrainInput(candidate, packet, cancellationToken);
                    streams.Add(candidate);
                    // Ownership now belongs to the list, and clearing the local stops the inner
                    // finally from disposing a stream that is still in use.
                    candidate = null;
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // An open or drain failure skips only this interface; cancellation is excluded
                    // from the filter so it aborts the whole read.
                    LogStreamFailure(logPrefix, "candidate open failure", device, error);
                }
                finally
                {
                    candidate?.Dispose();
                }
            }

            if (streams.Count == 0)
            {
                return null;
            }

            byte[] requestPacket = ReportProtocol.BuildRequest(reportType);
            // The request goes to a single interface, but the loop below reads from all of them
            // because the reply may come back on any opened interface.
            if (!SendRequest(streams, requestPacket, logPrefix, now, cancellationToken))
            {
                return null;
            }

            long deadline = now() + ReadRoundLimitMilliseconds;
            HashSet<HidStream> failedStreams = [];
            // Read timeouts never add to failedStreams, so while interfaces stay silent only the
            // deadline check ends this loop.
            while (failedStreams.Count < streams.Count)
            {
                foreach (HidStream stream in streams)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    long remainingTotal = deadline - now();
                    if (remainingTotal <= 0)
                    {
                        return null;
                    }

                    if (failedStreams.Contains(stream))
                    {
                        continue;
                    }

                    try
                    {
                        // The slice is clamped to what is left of the round: with 25 ms remaining
                        // the timeout is 25, with 300 ms remaining it is 40.
                        stream.ReadTimeout = (int)Math.Min(ReadSliceMilliseconds, remainingTotal);
                        int bytesRead = stream.Read(packet, 0, packet.Length);
                        cancellationToken.ThrowIfCancellationRequested();
                        // Не обрабатываем ответ, который пришёл после общего дедлайна.
                        if (now() >= deadline)
                        {
                            return null;
                        }

                        ReadOnlySpan<byte> response = packet.AsSpan(0, bytesRead);
                        // Null covers wrong length, a foreign frame, another report type, a bad
                        // CRC or a malformed payload.
                        BatteryReading? battery = ReportProtocol.ParseBatteryReport(response, reportType);
                        if (battery is { } battery0)
                        {
                            Logger.Info(
                                $"{logPrefix}, interface={stream.Device.DevicePath}, bytes={bytesRead}, response={Convert.ToHexString(response)}, offset={battery0.ReportOffset}, raw=0x{battery0.Raw:X2}, percent={battery0.Percent}, charging={battery0.IsCharging}");
                            return battery0;
                        }

                        // This split only chooses the log message; in both branches the loop moves
                        // on to the next interface.
                        if (ReportProtocol.IsReportFrame(response))
                        {
                            Logger.Info(
                                $"{logPrefix}, interface={stream.Device.DevicePath}, returned Dradetec battery payload but every checksum/length/battery value validation failed, bytes={bytesRead}, response={Convert.ToHexString(response)}");
                        }
                        else
                        {
                            Logger.Debug(
                                $"{logPrefix}, interface={stream.Device.DevicePath}, ignored non-battery input packet, bytes={bytesRead}");
                        }
                    }
                    catch (TimeoutException)
                    {
                        // This interface did not answer in its slot. Probe the other interface.
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        // A non-timeout error excludes this stream from later rounds; once all
                        // streams are in the set, the method returns null.
                        failedStreams.Add(stream);
                        LogStreamFailure(logPrefix, "interface response failure", stream.Device, error);
                    }
                }
            }

            return null;
        }
        finally
        {
            // Each dispose error is caught and logged so one failing close neither skips the
            // remaining streams nor replaces the method's result.
            foreach (HidStream stream in streams)
            {
                try
                {
                    stream.Dispose();
                }
                catch (Exception error)
                {
                    LogStreamFailure(logPrefix, "closing interface", stream.Device, error);
                }
            }
        }
    }

    /// <summary>
    /// Очищает входную очередь перед запросом.
    /// </summary>
    private static void DrainInput(HidStream stream, byte[] packet, CancellationToken cancellationToken)
    {
        // With a 1 ms timeout an empty queue shows up as a TimeoutException, which the catch below
        // treats as drained.
        stream.ReadTimeout = 1;
        try
        {
            for (int index = 0; index < MaximumDrainReads; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A zero-byte read is also taken as an empty queue.
                if (stream.Read(packet, 0, packet.Length) == 0)
                {
                    return;
                }
            }
        }
        catch (TimeoutException)
        {
            return;
        }

        // Reached only when all MaximumDrainReads reads returned data.
        throw new IOException("Dradetec input queue did not drain before battery request.");
    }

    private static bool SendRequest(
        IEnumerable<HidStream> streams,
        byte[] packet,
        string logPrefix,
        Func<long> now,
        CancellationToken cancellationToken)
    {
        // One 200 ms budget is shared by all write attempts, not granted to each interface
        // separately.
        long deadline = now() + 200;
        foreach (HidStream candidate in streams)
        {
            ThrowIfCancelledAndPoll(cancellationToken);
            if (now() >= deadline)
            {
                return false;
            }

            try
            {
                Logger.Info(
                    $"{logPrefix}, interface={candidate.Device.DevicePath}, request bytes={packet.Length}, request={Convert.ToHexString(packet)}");
                ThrowIfCancelledAndPoll(cancellationToken);
                long remaining = deadline - now();
                if (remaining <= 0)
                {
                    return false;
                }

                // The write may use only what is left of the shared budget.
                candidate.WriteTimeout = (int)remaining;
                candidate.Write(packet, 0, packet.Length);
                return true;
            }
            catch (TimeoutException timeout)
            {
                // A write timeout ends sending at once with false, whereas other write errors fall
                // through to the next interface.
                LogStreamFailure(logPrefix, "interface", candidate.Device, timeout);
                return false;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                LogStreamFailure(logPrefix, "interface write failure", candidate.Device, error);
            }
        }

        return false;
    }

    internal static void ThrowIfCancelledAndPoll(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    private static void LogStreamFailure(string prefix, string phase, HidDevice device, Exception error)
    {
        // The HResult is logged next to the message so the numeric error code is kept.
        Logger.Error(
            $"{prefix}, {phase}={device.DevicePath}, ({error.HResult}): {error.Message}");
    }
}
