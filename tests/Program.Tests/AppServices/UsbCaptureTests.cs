/*
 * Tests the USB capture pipeline on a classic pcap stream built in memory. CaptureStreamParser
 * turns bytes into numbered packets even when the stream arrives in pieces. PipeServer listens on
 * a named pipe, writes what it receives to a file and raises PacketsRead. LogTailReader returns
 * only the packets added to a capture file since its last read. The packet filter compiler is
 * tested on blank, missing-field and malformed expressions.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using UsbCapture;
using Xunit;

namespace Program.Tests.AppServices;

public class UsbCaptureTests
{
    /// <summary>
    /// The 24-byte pcap global header, little-endian: magic, version 2.4, snapshot length 65535 at
    /// offset 16 and the link-type field at offset 20.
    /// </summary>
    private static byte[] GlobalHeader()
    {
        var header = new byte[24];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0xA1B2C3D4);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), 4);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 65535);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(20), 249);
        return header;
    }

    /// <summary>
    /// A pcap record is a 16-byte header (seconds, microseconds, captured length, original length)
    /// followed by the data. The original length is set 4 bytes longer than the data, so the 4-byte
    /// second packet reports 8.
    /// </summary>
    private static byte[] Record(uint seconds, uint micros, byte[] data)
    {
        var record = new byte[16 + data.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(record, seconds);
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(4), micros);
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(8), (uint)data.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(12), (uint)data.Length + 4);
        data.CopyTo(record, 16);
        return record;
    }

    /// <summary>
    /// 63 bytes in all: the 24-byte header, a 19-byte record at 100 s and a 20-byte record half a
    /// second later.
    /// </summary>
    private static byte[] Capture() =>
        [.. GlobalHeader(), .. Record(100, 0, [0x1B, 0x00, 0xAA]), .. Record(100, 500_000, [0x1B, 0x01, 0xBB, 0xCC])];

    [Fact]
    public void PcapStreamSplitAtAnyByteGivesThePacketsInOrder()
    {
        byte[] capture = Capture();
        // Splits at every position from 1 to 62, so the parser must keep partial headers and
        // records from the first call and finish them on the second.
        for (int split = 1; split < capture.Length; split++)
        {
            var parser = new CaptureStreamParser();
            var packets = parser.ReadPackets(capture.AsSpan(0, split)).Concat(parser.ReadPackets(capture.AsSpan(split))).ToList();

            Assert.Equal(2, packets.Count);
            Assert.Equal([1, 2], packets.Select(p => p.Number));
            Assert.Equal(new byte[] { 0x1B, 0x01, 0xBB, 0xCC }, packets[1].PacketData);
            Assert.Equal(8, packets[1].OriginalLength);
            // Relative time is measured from the first packet, so 500000 µs later gives 0.5.
            Assert.Equal(0.5, packets[1].RelativeSeconds, 6);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(100), packets[0].Timestamp);
        }
    }

    [Fact]
    public async Task CapturePipeSavesTheStreamAndReportsItsPackets()
    {
        string path = Path.Combine(Path.GetTempPath(), $"capture-{Guid.NewGuid():N}.pcap");
        var packets = new List<CapturedPacket>();
        try
        {
            await using (var server = new PipeServer(path))
            {
                server.PacketsRead += batch => { lock (packets) packets.AddRange(batch); };
                server.Start();
                Assert.True(await server.WaitStartedAsync(TimeSpan.FromSeconds(5)));
                // Before any client connects, waiting for a connection times out and returns
                // false.
                Assert.False(await server.WaitConnectedAsync(TimeSpan.FromMilliseconds(200)));
                // The client is disposed before the test waits on Completion, which ends the
                // stream the server reads.
                using (var client = new NamedPipeClientStream(".", server.PipeName, PipeDirection.Out))
                {
                    await client.ConnectAsync(5000);
                    Assert.True(await server.WaitConnectedAsync(TimeSpan.FromSeconds(5)));
                    await client.WriteAsync(Capture());
                }
                await server.Completion.WaitAsync(TimeSpan.FromSeconds(5));
            }

            // Checked after the server is disposed: the file holds the stream byte for byte.
            Assert.Equal(Capture(), File.ReadAllBytes(path));
            Assert.Equal([1, 2], packets.Select(p => p.Number));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task CapturePipeToABareFileNameStartsListening()
    {
        await using var server = new PipeServer($"capture-{Guid.NewGuid():N}.pcap");
        server.Start();
        Assert.True(await server.WaitStartedAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void StreamThatIsNotPcapOrHasACorruptLengthIsRefused()
    {
        // 24 zero bytes lack the pcap magic.
        Assert.Throws<FilterException>(() => new CaptureStreamParser().ReadPackets(new byte[24]));

        byte[] corrupt = [.. GlobalHeader(), .. Record(1, 0, [])];
        // Overwrites the first record's captured length (offset 24 + 8) with the largest value,
        // and the parser refuses it.
        BinaryPrimitives.WriteUInt32LittleEndian(corrupt.AsSpan(24 + 8), uint.MaxValue);
        Assert.Throws<FilterException>(() => new CaptureStreamParser().ReadPackets(corrupt));
    }

    [Fact]
    public void TailReaderReturnsOnlyNewPacketsAndStartsOverOnANewFile()
    {
        string path = Path.Combine(Path.GetTempPath(), $"capture-{Guid.NewGuid():N}.pcap");
        try
        {
            byte[] capture = Capture();
            // 24 + 19 bytes: the header and exactly the first record.
            File.WriteAllBytes(path, capture.AsSpan(0, 24 + 19).ToArray());
            var reader = new LogTailReader(path);
            Assert.Single(reader.ReadNewEntries());

            File.WriteAllBytes(path, capture);
            // After the file grows, only the second packet is new. A read with no change returns
            // nothing.
            Assert.Equal(2, Assert.Single(reader.ReadNewEntries()).Number);
            Assert.Empty(reader.ReadNewEntries());

            // Rewriting the file shorter starts the reader over from packet 1.
            File.WriteAllBytes(path, capture.AsSpan(0, 24 + 19).ToArray());
            Assert.Equal(1, Assert.Single(reader.ReadNewEntries()).Number);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void BlankFilterMatchesAllAndAMissingFieldFailsEveryComparison()
    {
        var packet = new UsbPacket { FrameNumber = 3 };
        Assert.True(ExpressionParser.Compile("  ")(packet));
        Assert.False(ExpressionParser.Compile("nosuchfield != 1")(packet));
        // A comparison on a missing field is false, so its negation is true: !(false) || false
        // gives true.
        Assert.True(ExpressionParser.Compile("!(nosuchfield != 1) || nosuchfield != 2")(packet));
    }

    [Theory]
    [InlineData("length != \"abc")]
    [InlineData("length & 1")]
    [InlineData("length != 1 extra")]
    [InlineData("(length != 1")]
    [InlineData("length 1")]
    public void MalformedFilterIsRefused(string filter)
    {
        Assert.Throws<PacketFilterException>(() => ExpressionParser.Compile(filter));
    }
}
