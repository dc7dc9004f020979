/*
 * Reads battery level and charging state from a device over DeviceStream channels by writing
 * request frames and polling for replies until a 3000 ms deadline taken from the injected clock.
 * Each public method sets its own deadline. The private Send, Receive and Pause helpers check
 * cancellation and limit each read and pause to the time left. Reply bytes are decoded by
 * PacketParser, DeviceIds and ProtocolParser. TryScan returns a dictionary of values instead of a
 * BatteryStatus3.
 */
namespace DeviceCatalog;

/// <summary>
/// now is treated as milliseconds, since deadlines add 3000 to it and the time left is passed to
/// delay and Read.
/// </summary>
sealed class BatteryReader(
    Func<long> now,
    Action<int> delay,
    Action active,
    CancellationToken token,
    Action<string> trace)
{
    readonly Func<long> clock = now;

    readonly Action<int> wait = delay;

    readonly Action onActive = active;

    readonly CancellationToken cancellation = token;

    readonly Action<string> log = trace;

    /// <summary>
    /// Writes call this before each send: it throws if cancellation is requested, then invokes
    /// onActive; reads and pauses only check cancellation.
    /// </summary>
    void EnsureActive() {
        cancellation.ThrowIfCancellationRequested();
        onActive();
    }

    void Send(DeviceStream stream, byte[] data, long deadline) {
        EnsureActive();
        // Once the deadline has passed, a write throws TimeoutException instead of being skipped.
        if (clock() >= deadline) {
            throw new TimeoutException(Localization.StringTable.WriteTimeoutMessage());
        }

        log($"{Localization.StringTable.WriteLogPrefix()}{stream.Channel}{Localization.StringTable.PathLogLabel()}{stream.Path}{Localization.StringTable.LengthLogLabel()}{data.Length}{Localization.StringTable.DataLogLabel()}{Convert.ToHexString(data)}");
        stream.Write(data);
    }

    byte[] Receive(DeviceStream stream, long deadline, bool interrupt = false) {
        cancellation.ThrowIfCancellationRequested();
        // The time left is clamped at zero, and a past deadline returns an empty array without
        // touching the stream, so callers treat empty data as nothing received yet.
        var remaining = (int)Math.Max(0, deadline - clock());
        if (remaining is 0) {
            return [];
        }

        try {
            // Each read waits at most 50 ms, or less near the deadline (with 20 ms left, Read gets
            // 20), so polling loops recheck the clock often.
            var data = stream.Read(Math.Min(50, remaining), interrupt);
            if (data.Length != 0) {
                log($"{Localization.StringTable.ReadLogPrefix()}{stream.Channel}{Localization.StringTable.InterruptLogLabel()}{interrupt}{Localization.StringTable.PathLogLabel()}{stream.Path}{Localization.StringTable.LengthLogLabel()}{data.Length}{Localization.StringTable.DataLogLabel()}{Convert.ToHexString(data)}");
            }

            return data;
        } catch (TimeoutException) {
            return [];
        }
    }

    void Pause(int milliseconds, long deadline) {
        cancellation.ThrowIfCancellationRequested();
        // The wait is cut to the time left, so Pause(1000) with 300 ms left waits 300.
        // Cancellation is checked again afterwards because the wait may have been long.
        wait((int)Math.Min(milliseconds, Math.Max(0, deadline - clock())));
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Sends one request on primary, then polls the streams in turn until one yields a status,
    /// every stream has failed, or 3000 ms pass. Each stream has its own PacketParser, so reports
    /// split over several reads are joined per stream.
    /// </summary>
    public bool TryReadFromAny(
        DeviceStream primary,
        IReadOnlyList<DeviceStream> streams,
        bool spare,
        bool remote,
        bool allowReport,
        out BatteryStatus3 status) {
        status = default;
        if (streams.Count is 0) {
            return false;
        }

        var deadline = clock() + 3000;
        // The request's report id depends on primary's channel, just as the expected reply id
        // below depends on each polled stream's channel.
        var reportId = primary.Channel is TransportChannel.Primary ? (byte)0x14 : (byte)0x6;
        Send(primary, PacketParser.BuildFrame(spare, remote, primary.WriteLength, reportId), deadline);
        var parsers = streams.Select(_ => new PacketParser(spare, remote)).ToArray();
        // failed holds indexes skipped for the rest of the call; interrupt holds indexes whose
        // next read uses the interrupt path.
        var failed = new HashSet<int>();
        var interrupt = new HashSet<int>();
        while (clock() < deadline && failed.Count < streams.Count) {
            for (var index = 0; index < streams.Count && clock() < deadline; index++) {
                if (failed.Contains(index)) {
                    continue;
                }

                var stream = streams[index];
                try {
                    var data = Receive(stream, deadline, interrupt.Contains(index));
                    var expectedId = stream.Channel is TransportChannel.Primary ? (byte)0x7 : (byte)0x14;
                    // A leading zero byte is treated as a prefix and skipped, unless it is the
                    // only byte.
                    var offset = data.Length > 1 && data[0] is 0 ? 1 : 0;
                    // When allowReport is set, and only for non-spare reads on a Primary channel,
                    // a reply matching these fixed bytes at offsets 5 to 9 goes to
                    // DeviceIds.TryParseReport before the chunked parser sees it.
                    if (allowReport && !spare && expectedId is 0x7 && data.Length >= offset + 12 && data[offset + 5] is 0x9 && data[offset + 6] is 0 && data[offset + 7] is 0xcf && data[offset + 8] is 0x30 && data[offset + 9] is 0 && DeviceIds.TryParseReport(data, out var report, out _, out _)) {
                        status = new BatteryStatus3(report.Percent, report.IsCharging);
                        return true;
                    }

                    if (parsers[index].TryParse(data, expectedId, out status)) {
                        return true;
                    }

                    // After a read gives no status, a stream with an interrupt path switches
                    // between plain and interrupt reads. Add succeeds if the index was absent;
                    // otherwise the index is removed.
                    if (stream.HasInterrupt && !interrupt.Add(index)) {
                        interrupt.Remove(index);
                    }
                } catch (Exception ex) when (ex is not OperationCanceledException) {
                    log($"{Localization.StringTable.ReadFailedLogPrefix()}{stream.Path}{Localization.StringTable.ErrorLogSeparator()}{ex}");
                    // On a first read error, a stream that has an interrupt path and is not using
                    // it moves to interrupt reads. A later error, or any error on a stream without
                    // that path, marks it failed.
                    if (stream.HasInterrupt && !interrupt.Contains(index)) {
                        interrupt.Add(index);
                    } else {
                        failed.Add(index);
                    }
                }
            }

            Pause(5, deadline);
        }

        return false;
    }

    /// <summary>
    /// Builds a zeroed frame of the stream's write length holding command and argument. The frame
    /// is shifted one byte when the write length is over 64, so a 65-byte frame puts the command at
    /// index 1. Command 0xd6 is built by DeviceIds.FrameCodec instead.
    /// </summary>
    static byte[] BuildCommand(DeviceStream stream, byte command, byte argument = 0) {
        if (command is 0xd6) {
            return DeviceIds.FrameCodec.BuildChargeFrame(stream.WriteLength);
        }

        var buffer = new byte[stream.WriteLength];
        var offset = stream.WriteLength > 64 ? 1 : 0;
        buffer[offset] = command;
        buffer[offset + 1] = argument;
        return buffer;
    }

    /// <summary>
    /// Drops a leading zero from replies longer than one byte, so that index 0 can be compared with
    /// the command byte.
    /// </summary>
    static ReadOnlySpan<byte> StripReportId(byte[] data) =>
        data.Length > 1 && data[0] is 0 ? data.AsSpan(1) : data;

    /// <summary>
    /// Runs a request sequence chosen by protocol, all under one 3000 ms deadline. Simple returns
    /// on its first 0xf7 reply. Handshake first needs a ready 0xf7 reply, then a confirmation, then
    /// a 0xfe write. Every protocol except Simple then sends the 0xd6 frame and polls for a status.
    /// </summary>
    public bool TryReadStatus(DeviceStream stream, BatteryProtocol protocol, out BatteryStatus3 status) {
        status = default;
        var deadline = clock() + 3000;
        if (protocol is BatteryProtocol.Simple) {
            Send(stream, BuildCommand(stream, 0xf7), deadline);
            while (clock() < deadline) {
                ReadOnlySpan<byte> reply = StripReportId(Receive(stream, deadline));
                if (reply.Length >= 11 && reply[0] is 0xf7) {
                    var level = reply[10];
                    // A level outside 1 to 100 ends the call with false rather than waiting for
                    // another reply.
                    if (level is > 0 and <= 100) {
                        status = new BatteryStatus3(reply[10]);
                        return true;
                    }

                    return false;
                }

                Pause(10, deadline);
            }

            return false;
        }

        if (protocol is BatteryProtocol.Handshake) {
            Send(stream, BuildCommand(stream, 0xf7), deadline);
            bool ready = false;
            while (clock() < deadline) {
                ReadOnlySpan<byte> reply = StripReportId(Receive(stream, deadline));
                if (reply.Length >= 11 && reply[0] is 0xf7) {
                    // Only the first 0xf7 reply counts; a non-zero byte 4 leaves ready false.
                    ready = reply[4] is 0;
                    break;
                }

                Pause(10, deadline);
            }

            if (!ready) {
                return false;
            }

            Send(stream, BuildCommand(stream, 0xf6, 5), deadline);
            bool confirmed = false;
            // 0xf7 is sent again on each pass while waiting for byte 5 to equal 1, with 50 ms
            // between polls.
            while (clock() < deadline) {
                Send(stream, BuildCommand(stream, 0xf7), deadline);
                ReadOnlySpan<byte> reply = StripReportId(Receive(stream, deadline));
                if (reply.Length >= 6 && reply[0] is 0xf7 && reply[5] is 1) {
                    confirmed = true;
                    break;
                }

                Pause(50, deadline);
            }

            if (!confirmed) {
                return false;
            }

            Send(stream, BuildCommand(stream, 0xfe, 64), deadline);
        }

        // Framed waits 200 ms before its 0xfc write. Handshake waits 30 ms and discards one read
        // before writing 0xfc. Any other protocol only pauses.
        Send(stream, BuildCommand(stream, 0xd6), deadline);
        if (protocol is BatteryProtocol.Framed) {
            Pause(200, deadline);
            Send(stream, BuildCommand(stream, 0xfc), deadline);
        } else if (protocol is BatteryProtocol.Handshake) {
            Pause(30, deadline);
            Receive(stream, deadline);
            Send(stream, BuildCommand(stream, 0xfc), deadline);
        } else {
            Pause(30, deadline);
        }
        // Reads start on the plain path. On a stream with an interrupt path, a first read error
        // switches to interrupt reads; an error while already using interrupt reads, or on a
        // stream without that path, returns false.
        bool useInterrupt = false;
        while (clock() < deadline) {
            byte[] data;
            try {
                data = Receive(stream, deadline, useInterrupt);
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                log($"{Localization.StringTable.StatusReadFailedLogPrefix()}{stream.Path}{Localization.StringTable.ErrorLogSeparator()}{ex}");
                if (!stream.HasInterrupt || useInterrupt) {
                    return false;
                }

                useInterrupt = true;
                continue;
            }

            if (protocol is BatteryProtocol.Framed) {
                if (DeviceIds.FrameCodec.TryParseFrame(data, out var frame, out _, out _)) {
                    status = new BatteryStatus3(frame.Percent, frame.IsCharging);
                    return true;
                }
            } else {
                ReadOnlySpan<byte> reply = StripReportId(data);
                // For example, the reply D6 01 01 4B gives 75 percent, charging: byte 2 must be
                // non-zero, byte 3 at most 100, and byte 1 equal to 1 means charging.
                if (reply.Length >= 4 && reply[0] is 0xd6 && reply[2] is not 0 && reply[3] <= 100) {
                    status = new BatteryStatus3(reply[3], reply[1] is 1);
                    return true;
                }
            }

            // When no status is found, streams with an interrupt path switch between plain and
            // interrupt reads on each poll.
            if (stream.HasInterrupt) {
                useInterrupt = !useInterrupt;
            }

            Pause(protocol is BatteryProtocol.Handshake ? 50 : 10, deadline);
            // Handshake sends 0xfc again after each unanswered poll, but only while time remains,
            // since Send throws once the deadline has passed.
            if (protocol is BatteryProtocol.Handshake && clock() < deadline) {
                Send(stream, BuildCommand(stream, 0xfc), deadline);
            }
        }

        return false;
    }

    /// <summary>
    /// Sends each init packet and waits for a header reply before sending the next, returning false
    /// if one goes unanswered. It then pauses, sends one request packet, and gives interrupt reads
    /// to a single ProtocolParser until it yields count values.
    /// </summary>
    public bool TryScan(DeviceStream stream, int count, out Dictionary<string, int> values) {
        values = [];
        var deadline = clock() + 3000;
        foreach (var packet in ProtocolParser.BuildInitPackets(count, stream.WriteLength)) {
            Send(stream, packet, deadline);
            var acknowledged = false;
            while (clock() < deadline) {
                var reply = Receive(stream, deadline, true);
                if (ProtocolParser.IsPacketHeader(reply)) {
                    acknowledged = true;
                    break;
                }

                Pause(5, deadline);
            }

            if (!acknowledged) {
                return false;
            }

            Pause(5, deadline);
        }

        // This pause counts against the same 3000 ms budget, so slow acknowledgements leave less
        // time to read the values.
        Pause(1000, deadline);
        Send(stream, ProtocolParser.BuildPacket(stream.WriteLength), deadline);
        Pause(5, deadline);
        var parser = new ProtocolParser();
        while (clock() < deadline) {
            if (parser.TryParseValues(Receive(stream, deadline, true), count, out values)) {
                return true;
            }

            Pause(5, deadline);
        }

        return false;
    }
}
