/*
 * Tests reply parsing for several battery families. In the receiver tests, FrameAssembler joins
 * JSON text across HID reports before TryParseReport reads it. One provider's private static
 * parser is reached by reflection. CachedBatteryProvider runs a full scan through a
 * TransformDouble and a ProviderContextDouble. The keyboard frame tests build replies whose last
 * byte is a sum checksum from ComputeChecksum.
 */
using System.Reflection;
using System.Text;
using App.Codecs;
using Battery.Plugins;
using EasyBluetooth.Models;
using Program.Tests.DevicesB;
using Xunit;
using GanssFrames = Devices.ProtocolFrames;
using ReceiverProtocol = App.Battery.Protocol.DeviceProtocol4;

namespace Program.Tests.Families1;

/// <summary>App.Battery and Battery.Plugins families: each provider's reply parser, or the provider through its seam.</summary>
public class BatteryFamilyTests
{
    [Fact]
    public void ReceiverJsonSplitOverTwoReportsIsJoinedAndGivesLevelAndCharging()
    {
        var assembler = new ReceiverProtocol.FrameAssembler(4096);
        // Byte 0 is a report id that the offset 1 given to TryAppend skips. The text before the
        // brace sits ahead of the JSON, and this first part leaves the object open.
        byte[] first = [0xBF, .. Encoding.UTF8.GetBytes("xx{\"B\":57,\"C\":1,")];
        byte[] second = [0xBF, .. Encoding.UTF8.GetBytes("\"D\":\"RAWM SA\"}")];

        Assert.True(assembler.TryAppend(first, 1, out string json));
        // The part is accepted but the object is incomplete, so there is no JSON yet.
        Assert.Null(json);
        Assert.True(assembler.TryAppend(second, 1, out json));
        // The joined object has B 57 and C 1, read as 57 % and charging.
        Assert.True(ReceiverProtocol.TryParseReport(json, ReceiverProtocol.ProductIdSh, out var report, out _));
        Assert.Equal((57, true), (report.Percent, report.IsCharging));
    }

    [Fact]
    public void ReceiverReportNeedsChargingForShDefaultsToChargingForSaAndRefusesALevelAboveOneHundred()
    {
        // Without C, the SH product refuses the report and the SA product takes it as charging.
        // The MH product refuses a B of 101 even with C present.
        Assert.False(ReceiverProtocol.TryParseReport("{\"B\":40}", ReceiverProtocol.ProductIdSh, out _, out _));
        Assert.True(ReceiverProtocol.TryParseReport("{\"B\":40}", ReceiverProtocol.ProductIdSa, out var report, out _));
        Assert.Equal((40, true), (report.Percent, report.IsCharging));
        Assert.False(ReceiverProtocol.TryParseReport("{\"B\":101,\"C\":0}", ReceiverProtocol.ProductIdMh, out _, out _));
    }

    [Fact]
    public void GloriousReplyAfterAReportIdGivesLevelAndChargingAndAnUnknownFlagOrLevelRefusesIt()
    {
        // The parser is private and static, so it is called by reflection, and its three out
        // parameters come back in args slots 2 to 4.
        var parse = typeof(GloriousBatteryProvider).GetMethod("TryParseBatteryResponse", BindingFlags.NonPublic | BindingFlags.Static)!;
        byte[] reply = new byte[65];
        // Byte 0 is the report id. After it: 0xA1 at 1, 0x02 at 3 and 4, 0x83 at 6, the charging
        // flag at 7 and the level 64 at 8.
        reply[1] = 0xA1; reply[3] = 0x02; reply[4] = 0x02; reply[6] = 0x83; reply[7] = 1; reply[8] = 64;
        object?[] args = [reply, (ushort)8245, null, null, null];

        Assert.True((bool)parse.Invoke(null, args)!);
        object reading = args[2]!;
        Assert.Equal(64, reading.GetType().GetProperty("Percent")!.GetValue(reading));
        Assert.Equal(true, reading.GetType().GetProperty("IsCharging")!.GetValue(reading));
        Assert.Equal(1, args[3]);

        // A charging flag of 2 refuses the reply. Below, flag 0 with level 101 is refused for its
        // level.
        reply[7] = 2;
        Assert.False((bool)parse.Invoke(null, [reply, (ushort)8245, null, null, null])!);
        reply[7] = 0; reply[8] = 101;
        Assert.False((bool)parse.Invoke(null, [reply, (ushort)8245, null, null, null])!);
    }

    [Fact]
    public async Task IkbcReceiverIsQueriedThroughItsStreamAndOnlyTheFrameWithItsReportIdAndAValidLevelIsShown()
    {
        // Each frame is a report id, the header AA 55 CC 33 0E, the level at byte 6, and fixed
        // trailing bytes.
        byte[] Frame(byte reportId, byte level) => [reportId, 0xAA, 0x55, 0xCC, 0x33, 0x0E, level, 1, 1, 0x1A, 0x2C, 0xA1, 0x20, 0, 0];
        // Only the third frame counts: the first has report id 0x05 rather than 0x07, and the
        // second has level 101.
        var stream = new TransformDouble(Frame(0x05, 30), Frame(0x07, 101), Frame(0x07, 64));
        var device = new HidDeviceInfo("rx-key", "path-a", 0x1A2C, 41248, false, 0x06, 20, 0x07, () => stream);
        var provider = new CachedBatteryProvider(_ => Task.FromResult<IReadOnlyList<HidDeviceInfo>>([device]));
        var context = new ProviderContextDouble();

        await provider.StartScanAsync(context, CancellationToken.None);

        // The single query written is 21 bytes: id 0x06, the same header, then zeros.
        byte[] query = new byte[21];
        new byte[] { 0x06, 0xAA, 0x55, 0xCC, 0x33, 0x0E }.CopyTo(query, 0);
        Assert.Equal(query, Assert.Single(stream.Appended));
        var upsert = Assert.Single(context.Upserts);
        // Byte 7 is 1 in every frame, and the one upsert shows 64 % and charging.
        Assert.Equal((64, true, DeviceSource.Ikbc), (upsert.Battery, upsert.IsCharging, upsert.Source));
    }

    [Fact]
    public void GanssLevelReplyNeedsItsHeaderZeroPaddingAndSumChecksum()
    {
        byte[] reply = new byte[33];
        // Byte 0 is a report id. The header 0x20 0x01 sits at bytes 1 and 2, the level at byte 4,
        // and byte 32 holds the sum of bytes 1 to 31.
        reply[1] = 0x20; reply[2] = 0x01; reply[4] = 72;
        reply[32] = GanssFrames.ComputeChecksum(reply.AsSpan(1, 31));
        Assert.True(GanssFrames.TryParseLevel(reply, out int level, out _));
        Assert.Equal(72, level);

        // Flipping one checksum bit refuses the reply and sets level to -1.
        reply[32] ^= 0x01;
        Assert.False(GanssFrames.TryParseLevel(reply, out level, out _));
        Assert.Equal(-1, level);
        // Byte 10 and the checksum both rise by 1, so the sum still matches and the reply fails
        // only on the nonzero padding.
        reply[32] ^= 0x01; reply[10] = 1; reply[32] += 1;
        Assert.False(GanssFrames.TryParseLevel(reply, out _, out _));
    }

    [Fact]
    public void GanssInfoReplyMustNameTheKeyboardsIdsBeforeTheLevelIsAskedFor()
    {
        byte[] info = new byte[32];
        // This frame has no report id. Bytes 7 to 10 carry the keyboard's ids, and byte 31 holds
        // the sum of bytes 0 to 30.
        info[0] = 2; info[3] = 64; info[7] = 0xAC; info[8] = 0x05; info[9] = 0x4F; info[10] = 0x02;
        info[31] = GanssFrames.ComputeChecksum(info.AsSpan(0, 31));
        Assert.True(GanssFrames.TryValidateHeader(info, out _));

        // Byte 9 and the checksum rise together, so the sum holds and the changed id alone refuses
        // the header.
        info[9] = 0x50; info[31] += 1;
        Assert.False(GanssFrames.TryValidateHeader(info, out _));
    }

    /// <summary>
    /// ReadChunk ignores the length asked for, returns queued frames in order, and throws
    /// TimeoutException once they run out. AppendChunk records each query sent.
    /// </summary>
    private sealed class TransformDouble(params byte[][] reports) : IStreamTransform
    {
        private readonly Queue<byte[]> _reports = new(reports);
        public readonly List<byte[]> Appended = new();
        public void AppendChunk(byte[] data) => Appended.Add(data);
        public byte[] ReadChunk(int length) => _reports.Count > 0 ? _reports.Dequeue() : throw new TimeoutException();
        public void WriteChunk(byte[] data) => throw new NotSupportedException();
        public byte[] Finish() => throw new NotSupportedException();
        public void Dispose() { }
    }
}
