/*
 * Decodes battery replies that arrive in chunks. Each report carries a report id, a payload length
 * and a flag byte. Payloads are appended to a buffer in which packets are marked by two header
 * bytes and a little-endian length. PacketParser keeps state, so one instance per stream joins
 * packets split across reads.
 */
namespace DeviceCatalog;

readonly record struct BatteryStatus3(
    int Percent,
    bool IsCharging = false,
    bool? Exists = null);

sealed class PacketParser {
    readonly List<byte> pending = [];
    readonly byte expectedFlag;
    readonly ushort expectedCommand;

    public PacketParser(bool spare, bool remote) {
        // The flag is 128 only for remote non-spare reads, which matches the frame that BuildFrame
        // sends.
        expectedCommand = spare ? (ushort)12303 : (ushort)12495;
        expectedFlag = remote && !spare ? (byte)128 : (byte)0;
    }

    /// <summary>
    /// Lengths below 62 throw. Otherwise nine header bytes are followed by zero padding, so a
    /// length of 64 gives 55 zeros.
    /// </summary>
    public static byte[] BuildFrame(bool spare, bool remote, int length, byte reportId = 0x6) =>
        length < 62
            ? throw new ArgumentOutOfRangeException(Localization.StringTable.LengthParamName())
            : [reportId, 0x6, remote && !spare ? (byte)128 : (byte)0, 0x5, 0x5a, 0x2, 0, spare ? (byte)0x0f : (byte)0xcf, 0x30, .. new byte[length - 9]];

    public bool TryParse(ReadOnlySpan<byte> data, byte reportId, out BatteryStatus3 status) {
        status = default;
        ReadOnlySpan<byte> report = data.Length > 1 && data[0] is 0 && data[1] == reportId ? data[1..] : data;
        if (report.Length < 4 || report[0] != reportId) {
            return false;
        }

        var payloadLength = report[1];
        if (report[2] != expectedFlag || payloadLength is 0 || payloadLength > report.Length - 3) {
            return false;
        }

        // The buffer is capped at 0x1000 bytes; an overflowing payload drops everything buffered.
        if (pending.Count + payloadLength > 0x1000) {
            pending.Clear();
            return false;
        }

        pending.AddRange(report.Slice(3, payloadLength).ToArray());
        while (pending.Count >= 6) {
            // Bytes are dropped one at a time until a valid two-byte header is found.
            if (pending[0] is not (5 or 21) || pending[1] is not (0x5b or 0x5d)) {
                pending.RemoveAt(0);
                continue;
            }

            // Size bytes 0x08 0x00 give a 12-byte packet, counting the four header bytes.
            var packetLength = 4 + pending[2] + (pending[3] << 8);
            if (packetLength is < 6 or > 0x1000) {
                pending.Clear();
                return false;
            }

            if (pending.Count < packetLength) {
                return false;
            }

            byte[] packet = [.. pending.GetRange(0, packetLength)];
            pending.RemoveRange(0, packetLength);
            // Packets with another command word are removed from the buffer and skipped.
            if ((packet[4] | (packet[5] << 8)) != expectedCommand) {
                continue;
            }

            ReadOnlySpan<byte> body = packet.AsSpan(6);
            if (body.Length >= 7 && body[0] is 0 && body[2] is <= 100) {
                status = new BatteryStatus3(body[2], body[1] is not 0, body[4] is not 0);
                return true;
            }
        }

        return false;
    }
}
