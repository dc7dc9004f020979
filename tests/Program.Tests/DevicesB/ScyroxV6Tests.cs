/*
 * Exercises the V6 status frame protocol. StatusFrame builds frames, and TryParseStatus and
 * ValidateFrame parse them. The provider's TryReadStatus reads frames from a ReportStreamDouble,
 * and Report passes the result to a ProviderContextDouble.
 */
using BatteryProtocol;
using EasyBluetooth.Models;
using Localization;
using Plugins;
using Xunit;

namespace Program.Tests.DevicesB;

public class ScyroxV6Tests
{
    private static byte[] StatusFrame(byte level, byte sleep)
    {
        // A status frame is PacketLength bytes: 0x08 0x04 at the start, the level at byte 6, the
        // sleep flag at byte 7, and zeros elsewhere.
        var frame = new byte[ScyroxV6Protocol.PacketLength];
        frame[0] = 0x08;
        frame[1] = 0x04;
        frame[6] = level;
        frame[7] = sleep;
        return frame;
    }

    [Fact]
    public void PluginStatusFrameReachesContext()
    {
        Assert.IsType<ScyroxV6Provider>(new ScyroxV6Plugin().CreateBatteryProvider());

        // The stream first yields a two-byte report that is not a status frame, then the status
        // frame, so TryReadStatus reads past the first. The deadline is one second from now.
        var stream = new ReportStreamDouble(new byte[] { 0x01, 0x02 }, StatusFrame(85, 0));
        Assert.True(ScyroxV6Provider.TryReadStatus(stream, Environment.TickCount64 + 1000, out int percent, out bool sleeping));
        // Reading begins with a single write of the init packet.
        Assert.Equal(ScyroxV6Protocol.CreateInitPacket(), Assert.Single(stream.Written));
        Assert.Equal((85, false), (percent, sleeping));

        var context = new ProviderContextDouble();
        ScyroxV6Provider.Report(context, "scyrox:key", percent, sleeping);
        var upsert = Assert.Single(context.Upserts);
        // An awake mouse is reported unsuppressed, under the given key and with its level.
        Assert.Equal(("scyrox:key", 85, DeviceSource.Scyrox, false), (upsert.DeviceId, upsert.Battery, upsert.Source, upsert.IsSuppressed));
    }

    [Fact]
    public void SleepingMouseIsReportedSuppressed()
    {
        Assert.True(ScyroxV6Protocol.TryParseStatus(StatusFrame(40, 1), out int percent, out bool sleeping, out _));
        var context = new ProviderContextDouble();
        ScyroxV6Provider.Report(context, "id", percent, sleeping);
        // Sleep flag 1 marks the upsert suppressed but keeps the level.
        Assert.True(context.Upserts[0].IsSuppressed);
        Assert.Equal(40, context.Upserts[0].Battery);
    }

    [Fact]
    public void ReportIdPrefixIsSkipped()
    {
        // A leading report id 0 moves the frame to offset 1, and the parser reports that offset.
        byte[] withId = new byte[] { 0 }.Concat(StatusFrame(7, 0)).ToArray();
        Assert.True(ScyroxV6Protocol.TryParseStatus(withId, out int percent, out _, out int offset));
        Assert.Equal((7, 1), (percent, offset));
    }

    /// <summary>
    /// Level 101 lies above 100, and sleep flag 2 is neither 0 nor 1. Both refuse the frame and
    /// leave percent 0.
    /// </summary>
    [Theory]
    [InlineData(101, 0)]
    [InlineData(50, 2)]
    public void OutOfRangeFramesAreRefused(byte level, byte sleep)
    {
        Assert.False(ScyroxV6Protocol.TryParseStatus(StatusFrame(level, sleep), out int percent, out _, out _));
        Assert.Equal(0, percent);
    }

    [Fact]
    public void EndedStreamWithoutStatusGivesNoReading()
    {
        // Byte 1 is 0x05, not 0x04, so this is not a status frame, and the stream then ends
        // without one.
        var stream = new ReportStreamDouble(new byte[] { 0x08, 0x05, 0, 0, 0, 0, 50, 0 });
        Assert.False(ScyroxV6Provider.TryReadStatus(stream, Environment.TickCount64 + 1000, out int percent, out _));
        Assert.Equal(0, percent);
    }

    [Fact]
    public void ChecksumLowByteDecidesAck()
    {
        byte[] frame = StatusFrame(0, 0);
        // The frame's other bytes sum to 0x08 + 0x04 = 0x0C, so byte 16 becomes 0x49 and the byte
        // sum is 0x55, which gives the ack.
        frame[16] = 0x55 - 0x0C;
        Assert.Equal(StringTable.ScyroxV6BatteryStatusAck(), ScyroxV6Protocol.ValidateFrame(frame, 0));
        // One more makes the sum 0x56, which gives the unknown result.
        frame[16]++;
        Assert.Equal(StringTable.ScyroxV6BatteryStatusUnknown(), ScyroxV6Protocol.ValidateFrame(frame, 0));
        // A 16-byte slice stops before byte 16 and gives the empty result.
        Assert.Equal(StringTable.ScyroxV6BatteryStatusEmpty(), ScyroxV6Protocol.ValidateFrame(frame.AsSpan(0, 16), 0));
    }
}
