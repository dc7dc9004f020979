/*
 * Talks to devices over fixed-size checksummed reports. DeviceSession walks candidate interfaces
 * under one shared deadline and trades 17-byte command frames with each: an identity query, then
 * an optional status check, then a battery query, until one interface yields a model and a
 * reading. FrameCodec builds 64-byte requests and parses their replies into an address or a
 * battery reading. It also packs payloads into 20-byte fragments and unpacks them. FrameAssembler
 * keeps state across calls so that parsed fragments, fed in arrival order, come back as whole
 * payloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Core;
using Devices;
using Localization;
using EasyBluetooth.Services;

namespace App.Codecs
{
    /// <summary>Probes a device's candidate interfaces for its model and battery reading.</summary>
    internal sealed class DeviceSession
    {
        /// <summary>
        /// Supplies both the deadline readings and the one-millisecond waits in Exchange.
        /// </summary>
        private readonly ITimeSource _clock;

        // The deadline runs on this clock, so the whole probe shares one timeline with its caller.
        public DeviceSession(ITimeSource clock) => _clock = clock;

        // [8][command][0][0][0][len][data...][zero-padding][checksum]; the checksum is 0x55 minus
        // the sum of the bytes before it.
        internal static byte[] BuildCommand(byte command, byte[]? data = null)
        {
            // The frame size is fixed, so data longer than 11 bytes does not fit after index 6,
            // and CopyTo throws.
            byte[] frame = new byte[17];
            frame[0] = 8;
            frame[1] = command;
            if (data != null)
            {
                frame[5] = (byte)data.Length;
                data.CopyTo(frame, 6);
            }

            // For command 4 with no data the bytes sum to 12, so the checksum is (85 - 12) & 255 =
            // 73. The whole frame then sums to 85, which IsValidResponse requires.
            frame[16] = (byte)(85 - frame.Take(16).Sum(b => b) & 255);
            return frame;
        }

        // A valid reply is 17 bytes starting with 8, echoes the command, and its bytes sum to 85 mod 256.
        internal static bool IsValidResponse(ReadOnlySpan<byte> frame, byte command)
        {
            // Byte 5 is the payload length, capped at 10 here, and byte 2 must be zero.
            if (frame.Length != 17 || frame[0] != 8 || frame[1] != command || frame[2] != 0 || frame[5] > 10)
                return false;

            int sum = 0;
            foreach (byte value in frame)
                sum += value;
            // The sum includes the checksum byte, so any frame built by BuildCommand passes this
            // test.
            return (sum & 255) == 85;
        }

        // Reads the battery payload from a reply to command 4. Returns false for an invalid reply, a
        // payload too short to carry a level, or a level outside 0-100.
        internal static bool TryParseReading(ReadOnlySpan<byte> frame, out BatteryState state)
        {
            state = default(BatteryState);
            if (!IsValidResponse(frame, 4) || frame[5] < 2)
                return false;

            // Byte 7 must be 0 or 1; it becomes the second BatteryState argument.
            if (frame[7] > 1)
                return false;

            // A payload of six or more bytes with byte 10 equal to 1 takes the level from byte 11;
            // anything else uses byte 6. For example, a two-byte payload of 57 and 1 gives level
            // 57 with the flag set.
            int level = (frame[5] >= 6 && frame[10] == 1) ? frame[11] : frame[6];
            if (level > 100)
                return false;

            state = new BatteryState(level, frame[7] == 1, level == 100);
            return true;
        }

        // Tries each interface that carries both 17-byte reports with id 8, giving every candidate an
        // even share of the remaining time.
        internal DeviceReport ProbeDevices(IReadOnlyList<PhysicalDevice> devices, long deadline, CancellationToken cancellationToken)
        {
            KeyBinding? lastModel = null;
            // Interfaces lacking either report are never opened.
            PhysicalDevice[] candidates = devices
                .Where(d => d.Reports.Any(r => r.Kind == DeviceKind.Output && r.Id == 8 && r.Length == 17)
                    && d.Reports.Any(r => r.Kind == DeviceKind.Input && r.Id == 8 && r.Length == 17))
                .ToArray();
            for (int i = 0; i < candidates.Length && _clock.Milliseconds < deadline; i++)
            {
                var device = candidates[i];
                // Each slot gets the remaining time divided by the candidates left. With 900 ms
                // left and three candidates the first gets 300 ms. If it returns after 100 ms, the
                // next gets 800 / 2 = 400 ms.
                long slotDeadline = _clock.Milliseconds + (deadline - _clock.Milliseconds) / (candidates.Length - i);
                try
                {
                    CheckCancellation(cancellationToken);
                    device.Open();

                    // Only these two product ids skip the command 3 connection check.
                    bool needsHandshake = !(device.ProductId is 62793 or 62838);
                    if (needsHandshake && !IsConnected(device, slotDeadline, cancellationToken))
                        continue;

                    byte[] nonce = new byte[8];
                    // Only the first four nonce bytes are random and the last four stay zero, but
                    // the payload length still reads 8.
                    Random.Shared.NextBytes(nonce.AsSpan(0, 4));
                    byte[]? info = Exchange(device, BuildCommand(1, nonce), slotDeadline, cancellationToken);
                    // The identity reply must carry exactly eight payload bytes, and the model is
                    // read from bytes 10 to 12.
                    if (info == null || info[5] != 8)
                        continue;

                    KeyBinding? model = DeviceCatalog3.GetDevice(info[10], info[11], info[12]);
                    // An unrecognised model ends the whole probe with the third flag set, and
                    // later candidates are not tried.
                    if (model == null)
                        return new DeviceReport(null, null, true);

                    lastModel = model;

                    bool isReceiver = info[12] is 2 or 3;
                    // The probe goes on only when an interface that needed the handshake reports
                    // byte 12 outside 2–3, or one that skipped it reports 2 or 3. Every other
                    // pairing ends the probe with the third flag set.
                    if (isReceiver == needsHandshake)
                        return new DeviceReport(null, null, true);

                    if (needsHandshake && (info[11] is 1 or 2))
                    {
                        // A missing or out-of-range status reply ends the probe with the model but
                        // no reading.
                        byte[]? status = Exchange(device, BuildCommand(14), slotDeadline, cancellationToken);
                        if (status == null || status[5] != 1 || status[6] > 3)
                            return new DeviceReport(model, null, false);
                    }

                    byte[]? reading = Exchange(device, BuildCommand(4), slotDeadline, cancellationToken);
                    // A failed reading returns nothing here, so the loop moves to the next
                    // candidate and keeps the model in lastModel.
                    if (reading != null && TryParseReading(reading, out BatteryState state))
                        return new DeviceReport(model, state, false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The failure is logged with its HResult and the loop moves on; cancellation
                    // is excluded by the filter and propagates.
                    Logger.Error($"{StringTable.CachedText5614()}{device.Path}{StringTable.CachedText5615()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.CachedString1784()}{ex.Message}");
                }
            }

            // Reached when candidates or time run out; it carries the last model identified, if
            // any.
            return new DeviceReport(lastModel, null, false);
        }

        private bool IsConnected(PhysicalDevice device, long deadline, CancellationToken cancellationToken)
        {
            byte[]? reply = Exchange(device, BuildCommand(3), deadline, cancellationToken);
            // The connection reply needs a payload of at least one byte whose first byte is 1.
            return reply != null && reply[5] >= 1 && reply[6] == 1;
        }

        // Writes and reads until a frame with the expected command arrives or the deadline elapses.
        private byte[]? Exchange(PhysicalDevice device, byte[] request, long deadline, CancellationToken cancellationToken)
        {
            CheckCancellation(cancellationToken);

            // Past the deadline nothing is written to the device.
            if (_clock.Milliseconds >= deadline)
                return null;

            Logger.Debug($"{StringTable.CachedText5617()}{device.PhysicalKey}{StringTable.GetString2327()}{device.Path}{StringTable.LookupString3329()}{request.Length}{StringTable.GetString3261()}{Convert.ToHexString(request)}");
            device.WriteReport(request);
            while (_clock.Milliseconds < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A read that returns without the clock moving waits a millisecond, so the loop
                // always reaches the deadline.
                byte[] buffer = new byte[17];
                long attempt_ms = _clock.Milliseconds;
                // The read timeout is capped at 100 ms and at the time left.
                int bytes = device.ReadReport(buffer, (int)Math.Min(100, deadline - _clock.Milliseconds));
                if (_clock.Milliseconds == attempt_ms)
                    _clock.Delay(1, cancellationToken);

                // Replies of another size or report id are dropped, and the loop keeps reading.
                if (bytes == 17 && buffer[0] == 8)
                {
                    // An error status (command 10) ends this exchange.
                    if (IsValidResponse(buffer, 10))
                        return null;

                    // Frames with another command are ignored; only an echo of the request counts.
                    if (IsValidResponse(buffer, request[1]))
                    {
                        Logger.Debug($"{StringTable.CachedText5618()}{device.Path}{StringTable.LookupString3329()}{bytes}{StringTable.GetString3261()}{Convert.ToHexString(buffer)}");
                        return buffer;
                    }
                }
            }

            return null;
        }

        private static void CheckCancellation(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
        }
    }

    /// <summary>Builds and parses the 64-byte requests and the 20-byte packet frames.</summary>
    internal static class FrameCodec
    {
        /// <summary>
        /// The pattern binds to productId, so the vendor must match and the product may be either
        /// id.
        /// </summary>
        internal static bool IsKnownDevice(int vendorId, int productId) => vendorId == 14126 && productId is 4204 or 4325;

        internal static byte[] BuildStatusRequest(byte reportId) => BuildRequest(reportId, 0x87, 0x00, 0x00);

        internal static byte[] BuildConfigRequest(byte reportId) => BuildRequest(reportId, 0x82, 0x01, 0x06);

        private static byte[] BuildRequest(byte reportId, byte command, byte argument, byte selector)
        {
            byte[] buf = new byte[64];
            buf[0] = reportId;
            buf[1] = command;
            buf[2] = argument;
            buf[4] = 0x01;
            buf[6] = selector;
            // The checksum makes all bytes sum to 255 mod 256. With report id 2 a status request
            // sums to 2 + 135 + 1 = 138, so byte 63 is 117.
            buf[63] = (byte)(255 - (reportId + command + argument + 1 + selector & 255));
            return buf;
        }

        // The six address bytes of a 63-byte reply; zero when the frame does not qualify or the
        // address is all ones.
        internal static ulong ParseAddress(ReadOnlySpan<byte> data)
        {
            // Only a reply to command 0x82 qualifies, with a length byte of 6 to 56.
            if (data.Length != 63 || data[0] != 130 || data[1] != 1 || data[3] != 1 || data[4] != 0 || data[5] is < 6 or > 56)
                return 0;

            ulong address = 0;
            // Bytes are packed big-endian: 01 02 03 04 05 06 gives 0x010203040506.
            foreach (byte value in data.Slice(6, 6))
                address = (address << 8) | value;
            return address != 0xFFFFFFFFFFFF ? address : 0;
        }

        internal static bool IsSpecialAddress(ulong address) => address is 0x140000000003 or 0x140000000004;

        internal static bool TryParseInfo(ReadOnlySpan<byte> data, out BatteryState? state)
        {
            state = default;
            int level, flags;
            // Accepts either a short FE 05 frame or a 63-byte reply to command 0x87, with the
            // level and flags in different places.
            if (data.Length >= 4 && data[0] == 0xFE && data[1] == 0x05)
            {
                level = data[2];
                flags = data[3];
            }
            else if (data.Length == 63 && data[0] == 0x87 && data[1] == 0x00 && data[3] == 0x01 && data[4] == 0x00 && data[5] is >= 2 and <= 56)
            {
                level = data[6];
                flags = data[7];
            }
            else
                return false;

            if (level > 100)
                return false;

            // A nonzero high nibble sets the second argument and a nonzero low nibble sets the
            // third; flags 0x10 gives true and false.
            state = new BatteryState(level, (flags & 0xF0) != 0, (flags & 0x0F) != 0);
            return true;
        }

        // [report id][0x66][total | sync bit 2][current | sync bit 1][length | sync bit 0][payload][checksum]
        internal static byte[] BuildPacket(byte reportId, int total, int current, int sync, ReadOnlySpan<byte> payload)
        {
            // Building allows up to 127 fragments, but TryParsePacket accepts totals of only 1 to
            // 5.
            if (total is < 1 or > 127 || current < 1 || current > total || payload.Length is < 1 or > 14)
                throw new ArgumentOutOfRangeException(StringTable.CachedText5619());

            byte[] packet = new byte[20];
            packet[0] = reportId;
            packet[1] = 102;
            // The three sync bits ride in the top bit of bytes 2, 3 and 4. Sync 5 sets the top
            // bits of bytes 2 and 4 only.
            packet[2] = (byte)(total | (sync & 4) << 5);
            packet[3] = (byte)(current | (sync & 2) << 6);
            packet[4] = (byte)(payload.Length | (sync & 1) << 7);
            payload.CopyTo(packet.AsSpan(5));
            // The checksum covers bytes 1 through the last payload byte, not the report id; with
            // 14 payload bytes it lands at index 19.
            packet[5 + payload.Length] = Checksum(packet.AsSpan(1, 4 + payload.Length));
            return packet;
        }

        internal static bool TryParsePacket(ReadOnlySpan<byte> data, byte reportId, out Frame? frame)
        {
            frame = null;
            if (data.Length != 20 || data[0] != reportId || data[1] != 102)
                return false;

            // Masking strips the sync bits that BuildPacket folded into these bytes.
            int total = data[2] & 127;
            int current = data[3] & 127;
            int length = data[4] & 127;
            // A zero length passes here, but FrameAssembler rejects empty payloads.
            if (total < 1 || total > 5 || current < 1 || current > total || length > 14 || data[5 + length] != Checksum(data.Slice(1, 4 + length)))
                return false;

            // This reverses the packing in BuildPacket, so sync 5 comes back as 5.
            int sync = (data[2] & 128) >> 5 | (data[3] & 128) >> 6 | (data[4] & 128) >> 7;
            frame = new Frame(total, current, sync, data.Slice(5, length).ToArray());
            return true;
        }

        internal static byte[] BuildShortFrame(byte reportId, ReadOnlySpan<byte> header)
        {
            byte[] frame = new byte[20];
            frame[0] = reportId;
            // The header must hold at least five bytes. Its counts and their sync bits are copied,
            // while byte 4 keeps only its sync bit, so the frame declares a zero-length payload.
            header.Slice(1, 3).CopyTo(frame.AsSpan(1));
            frame[4] = (byte)(header[4] & 128);
            frame[5] = Checksum(frame.AsSpan(1, 4));
            return frame;
        }

        private static byte Checksum(ReadOnlySpan<byte> data)
        {
            int sum = 0;
            foreach (byte value in data)
                sum += value;
            // The byte cast keeps the sum mod 256.
            return (byte)sum;
        }
    }

    /// <summary>A parsed packet frame: its count marks, sync mark and payload.</summary>
    internal sealed record Frame(int Total, int Current, int Sync, byte[] Payload);

    /// <summary>Reassembles packet frames into whole payloads.</summary>
    internal sealed class FrameAssembler
    {
        /// <summary>
        /// Sync of the last accepted fragment; a non-header fragment that repeats it is treated as
        /// a duplicate.
        /// </summary>
        private int _lastSync;
        private int _received;
        private int _expected;

        private readonly List<byte> _buffer = new(64);

        // Restarts on any unexpected fragment rather than stitching across a lost one.
        internal byte[]? Reassemble(Frame frame)
        {
            if (frame.Payload.Length == 0)
                return null;

            bool header = frame.Current == 1;
            // Header fragments skip this check, so a repeated header always restarts the transfer.
            if (_lastSync == frame.Sync && !header)
                return null;

            // A header fragment restarts the transfer.
            if (header)
            {
                _buffer.Clear();
                _received = 0;
                _expected = frame.Total;
            }

            // For a transfer of total 2, header (2, 1) leaves _received at 1; only (2, 2) is then
            // accepted. A skipped or mismatched fragment returns null without clearing the buffer.
            if (frame.Current != _received + 1 || frame.Total != _expected || _buffer.Count + frame.Payload.Length > 64)
                return null;

            _lastSync = frame.Sync;
            _buffer.AddRange(frame.Payload);
            ++_received;
            if (_received != _expected)
                return null;

            // _expected is not reset here, so with _received back at 0 only a header fragment can
            // start the next payload.
            byte[] payload = _buffer.ToArray();
            _buffer.Clear();
            _received = 0;
            return payload;
        }
    }
}
