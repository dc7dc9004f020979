/*
 * Turns pcap bytes that arrive in chunks of any size into numbered packets. Each call appends the
 * chunk to a pending buffer, reads the global header once to learn the byte order and timestamp
 * precision, then slices out every complete record and drops the bytes it consumed. Packet numbers
 * and relative times keep counting across calls until Reset.
 */
using System.Buffers.Binary;

namespace UsbCapture;

/// <summary>
/// Reads a pcap stream (as USBPcapCmd writes it) in chunks of any size: the global header first,
/// then one CapturedPacket a record. A record cut by the chunk end is kept until the next chunk.
/// </summary>
public sealed class CaptureStreamParser
{
    private const int GlobalHeaderLength = 24;
    private const int RecordHeaderLength = 16;
    /// <summary>
    /// A length above 16 MiB is treated as corruption; otherwise the loop would keep breaking to
    /// wait for a body that never completes.
    /// </summary>
    private const int MaxRecordLength = 16 * 1024 * 1024;

    private readonly List<byte> pending = new();
    private bool headerRead;
    private bool bigEndian;
    private bool nanoseconds;
    private int packetNumber;
    private DateTimeOffset? firstTimestamp;

    /// <summary>Throws FilterException when the stream is not pcap or a record length is corrupt.</summary>
    public IReadOnlyList<CapturedPacket> ReadPackets(ReadOnlySpan<byte> chunk)
    {
        pending.AddRange(chunk.ToArray());
        List<CapturedPacket> packets = new();
        int offset = 0;
        // The whole pending buffer is copied each call, so the spans below read a stable array.
        byte[] data = pending.ToArray();

        if (!headerRead)
        {
            if (data.Length < GlobalHeaderLength)
            {
                // With fewer than 24 bytes nothing is consumed, and everything stays pending.
                return packets;
            }
            ReadGlobalHeader(data);
            // The header bytes stay in pending until RemoveRange, which drops them together with
            // the records.
            offset = GlobalHeaderLength;
        }

        while (data.Length - offset >= RecordHeaderLength)
        {
            ReadOnlySpan<byte> header = data.AsSpan(offset, RecordHeaderLength);
            uint seconds = ReadUInt32(header);
            uint fraction = ReadUInt32(header[4..]);
            uint capturedLength = ReadUInt32(header[8..]);
            uint originalLength = ReadUInt32(header[12..]);
            if (capturedLength > MaxRecordLength)
            {
                throw new FilterException($"Corrupt capture record length {capturedLength}.");
            }
            if (data.Length - offset - RecordHeaderLength < capturedLength)
            {
                // An incomplete body stops the loop; its header and partial bytes remain for the
                // next chunk.
                break;
            }

            DateTimeOffset timestamp = DateTimeOffset.FromUnixTimeSeconds(seconds)
                .AddTicks(nanoseconds ? fraction / 100 : fraction * 10L);
            // The first record ever read becomes time zero for RelativeSeconds.
            firstTimestamp ??= timestamp;
            packets.Add(new CapturedPacket
            {
                Number = ++packetNumber,
                Timestamp = timestamp,
                RelativeSeconds = (timestamp - firstTimestamp.Value).TotalSeconds,
                CapturedLength = (int)capturedLength,
                OriginalLength = (int)originalLength,
                PacketData = data.AsSpan(offset + RecordHeaderLength, (int)capturedLength).ToArray(),
            });
            offset += RecordHeaderLength + (int)capturedLength;
        }

        pending.RemoveRange(0, offset);
        return packets;
    }

    /// <summary>Forgets all state, for a stream that starts over from its global header.</summary>
    public void Reset()
    {
        pending.Clear();
        headerRead = false;
        bigEndian = false;
        nanoseconds = false;
        packetNumber = 0;
        firstTimestamp = null;
    }

    private void ReadGlobalHeader(ReadOnlySpan<byte> data)
    {
        // The magic is read little-endian, so a file written big-endian shows the byte-swapped
        // value, e.g. 0xD4C3B2A1.
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(data);
        (bigEndian, nanoseconds) = magic switch
        {
            0xA1B2C3D4 => (false, false),
            0xA1B23C4D => (false, true),
            0xD4C3B2A1 => (true, false),
            0x4D3CB2A1 => (true, true),
            _ => throw new FilterException($"Not a pcap capture (magic 0x{magic:X8})."),
        };
        // Set only after an accepted magic; if the magic throws, the bytes stay pending and the
        // next call reads them again.
        headerRead = true;
    }

    private uint ReadUInt32(ReadOnlySpan<byte> bytes)
        => bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : BinaryPrimitives.ReadUInt32LittleEndian(bytes);
}
