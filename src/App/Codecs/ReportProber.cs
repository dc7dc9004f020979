/*
 * Looks through a list of HID devices for one that answers a battery-status request, all within
 * one millisecond deadline read from an injected ITimeSource. ProbeDevices first collects output
 * reports whose ID also has an input report of the same length. It may then run a short wireless
 * pass through ReadValue that can end the probe early, and after that tries each candidate with an
 * even share of the remaining time. RequestReport picks a wired exchange (one 64-byte write) or a
 * wireless one (five 14-byte chunks, each retried until acknowledged, with replies reassembled).
 * PendingReport keeps each candidate's sequence counter and last read value across both passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Core;
using Devices;
using EasyBluetooth.Services;
using Localization;

namespace App.Codecs;

internal sealed class ReportProber
{
    /// <summary>
    /// Paired with any status that parses, whichever device produced it.
    /// </summary>
    private static readonly KeyBinding DefaultModel = new(StringTable.BCK(), StringTable.BCk(), true);

    private readonly ITimeSource clock;

    public ReportProber(ITimeSource clock)
    {
        this.clock = clock;
    }

    /// <summary>
    /// The last flag of the result is true after the wireless shortcut. Otherwise it is true only
    /// when skipIdleWireless is set and no candidate ever read a nonzero value, which also holds
    /// when there are no candidates at all.
    /// </summary>
    internal DeviceReport ProbeDevices(
        IReadOnlyList<PhysicalDevice> devices,
        long deadline,
        CancellationToken cancellationToken,
        bool checkWireless = true,
        bool skipIdleWireless = false)
    {
        var pending = new List<PendingReport>();
        foreach (var device in devices)
        {
            CheckContinue(cancellationToken);
            if (!FrameCodec.IsKnownDevice(device.VendorId, device.ProductId))
            {
                continue;
            }

            // Product 0x106C is handled as wireless, with 20-byte reports. Every other known
            // device uses 64-byte reports.
            bool wireless = device.ProductId == 0x106C;
            int expectedLength = wireless ? 20 : 64;
            foreach (var output in device.Reports
                         .Where(report => report.Kind == DeviceKind.Output && report.Length == expectedLength)
                         .Distinct())
            {
                // An output report only becomes a candidate when an input report with the same ID
                // and length exists to carry the reply.
                if (device.Reports.Any(report =>
                        report.Kind == DeviceKind.Input &&
                        report.Id == output.Id &&
                        report.Length == expectedLength))
                {
                    pending.Add(new PendingReport(device, output.Id, wireless));
                }
            }
        }

        // A hit in the shortcut ends the probe without a model or status.
        if (checkWireless && TryWirelessShortcut(pending, deadline, cancellationToken))
        {
            return new DeviceReport(null, null, true);
        }

        int remaining = pending.Count;
        foreach (var candidate in pending)
        {
            CheckContinue(cancellationToken);
            if (clock.Milliseconds >= deadline)
            {
                break;
            }

            // The remaining time is split evenly over the candidates not yet tried. For example,
            // 900 ms left with 3 remaining gives 300 ms. The count drops even for skipped
            // candidates, so their share passes to later ones. It never reaches zero here, because
            // the loop runs at most pending.Count times.
            long slotDeadline = clock.Milliseconds + (deadline - clock.Milliseconds) / remaining--;
            // lastValue is still 0 when the shortcut read nothing or never ran (checkWireless
            // false), so such wireless candidates are skipped.
            if (candidate.Wireless && skipIdleWireless && candidate.lastValue == 0)
            {
                continue;
            }

            var transport = candidate.Transport;
            try
            {
                transport.Open();
                byte[] request = FrameCodec.BuildStatusRequest(candidate.ReportId);
                byte[]? response = RequestReport(
                    transport,
                    candidate.ReportId,
                    candidate.Wireless,
                    request,
                    IsStatusReport,
                    slotDeadline,
                    cancellationToken,
                    ref candidate.sequence,
                    false);
                // The first candidate whose reply parses as status ends the search, and later
                // candidates are not tried.
                if (response != null && FrameCodec.TryParseInfo(response, out BatteryState? state))
                {
                    return new DeviceReport(DefaultModel, state, false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warn(
                    $"{StringTable.BCE()}{transport.Path}{StringTable.aiI()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.StringAt610()}{ex.Message}");
            }
        }

        return new DeviceReport(
            null,
            null,
            skipIdleWireless && pending.All(candidate => candidate.lastValue == 0));
    }

    private bool TryWirelessShortcut(List<PendingReport> pending, long deadline, CancellationToken cancellationToken)
    {
        var wireless = pending.Where(candidate => candidate.Wireless).ToArray();
        long start = clock.Milliseconds;
        // The shortcut gets half the time left, capped at 1000 ms. For example, 3000 ms left gives
        // 1000 ms and 800 ms left gives 400 ms. If the deadline has already passed, the loop does
        // not run.
        long budgetEnd = start + Math.Min(1000L, (deadline - start) / 2L);
        for (int i = 0; i < wireless.Length && clock.Milliseconds < budgetEnd; i++)
        {
            CheckContinue(cancellationToken);
            var candidate = wireless[i];
            long now = clock.Milliseconds;
            // The divisor is at least 1 and shares what is left of the budget among the wireless
            // candidates not yet read.
            long slotDeadline = now + (budgetEnd - now) / (wireless.Length - i);
            try
            {
                candidate.Transport.Open();
                // The value is stored even when it is not special, because ProbeDevices later uses
                // it to skip idle wireless candidates.
                candidate.lastValue = ReadValue(
                    candidate.Transport,
                    candidate.ReportId,
                    true,
                    slotDeadline,
                    cancellationToken,
                    ref candidate.sequence,
                    false);
                if (FrameCodec.IsSpecialAddress(candidate.lastValue))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warn(
                    $"{StringTable.BCF()}{candidate.Transport.Path}{StringTable.aiI()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.StringAt610()}{ex.Message}");
            }
        }

        return false;
    }

    /// <summary>
    /// Sends a config request and accepts the first reply whose parsed address is nonzero. It
    /// returns 0 when nothing qualifies, so 0 also means no answer.
    /// </summary>
    internal ulong ReadValue(
        PhysicalDevice device,
        byte reportId,
        bool wireless,
        long deadline,
        CancellationToken cancellationToken,
        ref int sequence,
        bool stopOnError = false)
    {
        byte[] request = FrameCodec.BuildConfigRequest(reportId);
        byte[]? response = RequestReport(
            device,
            reportId,
            wireless,
            request,
            static report => FrameCodec.ParseAddress(report) != 0UL,
            deadline,
            cancellationToken,
            ref sequence,
            stopOnError);
        return response != null ? FrameCodec.ParseAddress(response) : 0UL;
    }

    /// <summary>
    /// Returns null at once if the deadline has passed. The sequence counter is used only on the
    /// wireless path.
    /// </summary>
    internal byte[]? RequestReport(
        PhysicalDevice device,
        byte reportId,
        bool wireless,
        byte[] request,
        Predicate<byte[]> accept,
        long deadline,
        CancellationToken cancellationToken,
        ref int sequence,
        bool stopOnError = false)
    {
        if (clock.Milliseconds >= deadline)
        {
            return null;
        }

        if (!wireless)
        {
            return RequestWired(device, reportId, request, accept, deadline, cancellationToken, stopOnError);
        }

        return RequestWireless(device, reportId, request, accept, deadline, cancellationToken, ref sequence, stopOnError);
    }

    private static bool IsStatusReport(byte[] report)
    {
        return FrameCodec.TryParseInfo(report, out BatteryState? _);
    }

    /// <summary>
    /// Writes once, then reads 64-byte frames until the deadline. Only frames that start with the
    /// report ID count, and the ID byte is dropped from the payload passed to accept. Other frames
    /// are ignored.
    /// </summary>
    private byte[]? RequestWired(
        PhysicalDevice device,
        byte reportId,
        byte[] request,
        Predicate<byte[]> accept,
        long deadline,
        CancellationToken cancellationToken,
        bool stopOnError)
    {
        CheckContinue(cancellationToken);
        LogFrame(device, StringTable.ayV(), request);
        device.WriteReport(request);
        while (clock.Milliseconds < deadline)
        {
            byte[]? frame = ReadFrame(device, 64, deadline, cancellationToken);
            if (frame != null && frame.Length == 64 && frame[0] == reportId)
            {
                byte[] payload = frame[1..];
                if (stopOnError && IsErrorResponse(payload))
                {
                    return null;
                }

                if (accept(payload))
                {
                    return payload;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The sequence counter rises once per chunk, and its low three bits become the sync value. For
    /// example, sequence 9 gives sync 1. Five chunks cover 70 bytes, and the last takes whatever
    /// remains of the request.
    /// </summary>
    private byte[]? RequestWireless(
        PhysicalDevice device,
        byte reportId,
        byte[] request,
        Predicate<byte[]> accept,
        long deadline,
        CancellationToken cancellationToken,
        ref int sequence,
        bool stopOnError)
    {
        var assembler = new FrameAssembler();
        byte[]? matched = null;
        for (int chunk = 0; chunk < 5; chunk++)
        {
            int offset = chunk * 14;
            sequence++;
            int sync = sequence & 7;
            byte[] frame = FrameCodec.BuildPacket(
                reportId,
                5,
                chunk + 1,
                sync,
                request.AsSpan(offset, Math.Min(14, request.Length - offset)));
            bool acknowledged = false;
            // Each chunk is written up to 10 times, each try waiting at most 100 ms. An
            // acknowledgement is an empty-payload packet with total 5, this chunk's number and the
            // same sync.
            for (int attempt = 0; attempt < 10 && clock.Milliseconds < deadline && !acknowledged; attempt++)
            {
                CheckContinue(cancellationToken);
                LogFrame(device, $"{StringTable.BCG()}{chunk + 1}{StringTable.BCg()}{attempt + 1}", frame);
                device.WriteReport(frame);
                long attemptDeadline = Math.Min(deadline, clock.Milliseconds + 100L);
                while (clock.Milliseconds < attemptDeadline && !acknowledged)
                {
                    byte[]? response = ReadFrame(device, 20, attemptDeadline, cancellationToken);
                    if (response == null || !FrameCodec.TryParsePacket(response, reportId, out Frame chunkInfo))
                    {
                        continue;
                    }

                    if (chunkInfo.Payload.Length == 0)
                    {
                        acknowledged = chunkInfo.Total == 5 && chunkInfo.Current == chunk + 1 && chunkInfo.Sync == sync;
                    }
                    else
                    {
                        // Data packets that arrive while sending are acknowledged and fed to the
                        // assembler. An accepted reply is kept in matched, but sending continues
                        // with the remaining chunks.
                        byte[]? payload = Acknowledge(device, reportId, response, chunkInfo, assembler, cancellationToken);
                        if (stopOnError && IsErrorResponse(payload))
                        {
                            return null;
                        }

                        if (payload != null && accept(payload))
                        {
                            matched = payload;
                        }
                    }
                }
            }

            // One chunk left unacknowledged aborts the whole exchange.
            if (!acknowledged)
            {
                return null;
            }
        }

        if (matched != null)
        {
            return matched;
        }

        // With no reply matched during sending, data packets are read and acknowledged until the
        // deadline.
        while (clock.Milliseconds < deadline)
        {
            byte[]? response = ReadFrame(device, 20, deadline, cancellationToken);
            if (response != null && FrameCodec.TryParsePacket(response, reportId, out Frame chunkInfo) && chunkInfo.Payload.Length != 0)
            {
                byte[]? payload = Acknowledge(device, reportId, response, chunkInfo, assembler, cancellationToken);
                if (stopOnError && IsErrorResponse(payload))
                {
                    return null;
                }

                if (payload != null && accept(payload))
                {
                    return payload;
                }
            }
        }

        return null;
    }

    private static bool IsErrorResponse(byte[]? payload)
    {
        // An error reply is a payload starting with 0xFE 0x02.
        return payload != null && payload.Length >= 2 && payload[0] == 0xFE && payload[1] == 0x02;
    }

    private static byte[]? Acknowledge(
        PhysicalDevice device,
        byte reportId,
        byte[] frame,
        Frame chunkInfo,
        FrameAssembler assembler,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The acknowledgement goes out before reassembly. The method returns whatever the
        // assembler yields for this chunk, and callers treat null as no payload yet.
        byte[] ack = FrameCodec.BuildShortFrame(reportId, frame);
        LogFrame(device, StringTable.BCH(), ack);
        device.WriteReport(ack);
        return assembler.Reassemble(chunkInfo);
    }

    private byte[]? ReadFrame(PhysicalDevice device, int length, long deadline, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        byte[] buffer = new byte[length];
        long start = clock.Milliseconds;
        // The read timeout is clamped to 1–100 ms. For example, 250 ms left gives 100, and a
        // deadline already reached gives 1.
        int read = device.ReadReport(buffer, (int)Math.Min(100L, Math.Max(1L, deadline - start)));
        cancellationToken.ThrowIfCancellationRequested();
        // A frame read after the deadline is discarded.
        if (clock.Milliseconds >= deadline)
        {
            return null;
        }

        if (read <= 0)
        {
            // When the read failed without the clock moving, a 1 ms delay keeps callers' deadline
            // loops from spinning without progress.
            if (clock.Milliseconds == start)
            {
                clock.Delay(1, cancellationToken);
            }

            return null;
        }

        if (read > buffer.Length)
        {
            return null;
        }

        byte[] frame = buffer.AsSpan(0, read).ToArray();
        // Only frames whose second byte is one of these values are logged here.
        if (read > 1 && frame[1] is 0x66 or 0x82 or 0x87 or 0xFE)
        {
            LogFrame(device, StringTable.BCh(), frame);
        }

        return frame;
    }

    private static void CheckContinue(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Each step checks both the cancellation token and the pause gate.
        PauseGate.ThrowIfDisallowed();
    }

    private static void LogFrame(PhysicalDevice device, string label, byte[] frame)
    {
        Logger.Info(
            $"{StringTable.BCI()}{label}{StringTable.BCi()}{device.PhysicalKey}{StringTable.BCJ()}{device.Path}{StringTable.afp()}{frame.Length}{StringTable.BCj()}{Convert.ToHexString(frame)}");
    }

    /// <summary>
    /// The fields are passed by ref. The sequence counter carries over from the wireless pass to
    /// the status pass, so sync values keep advancing.
    /// </summary>
    private sealed class PendingReport
    {
        internal int sequence;
        internal ulong lastValue;

        public PendingReport(PhysicalDevice transport, byte reportId, bool wireless)
        {
            Transport = transport;
            ReportId = reportId;
            Wireless = wireless;
        }

        internal PhysicalDevice Transport { get; }

        internal byte ReportId { get; }

        internal bool Wireless { get; }
    }
}
