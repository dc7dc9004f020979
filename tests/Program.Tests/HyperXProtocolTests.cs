/*
 * Checks that HyperXProtocol.TryParseReport reads the level and the charging flag from a reply,
 * reports the offset the data began at, and refuses bad levels and lengths.
 */
using App.Codecs;
using Xunit;

namespace Program.Tests;

public class HyperXProtocolTests
{
    [Fact]
    public void BatteryReplyWithReportIdGivesPercentAndCharging()
    {
        byte[] reply = new byte[65];
        // With usesIds false the data still sits behind a leading byte, and the parser finds it at
        // offset 1: 0x51, 0x02, level 87, charging 1.
        reply[1] = 0x51;
        reply[2] = 0x02;
        reply[3] = 87;
        reply[4] = 0x01;

        Assert.True(HyperXProtocol.TryParseReport(reply, usesIds: false, out BatteryReading2? sample, out int offset, out _));
        Assert.Equal(1, offset);
        Assert.Equal(new BatteryReading2(87, true), sample);
    }

    [Fact]
    public void ReplyOverHundredPercentOrOfWrongLengthIsRefused()
    {
        byte[] reply = new byte[64];
        reply[0] = 0x51;
        reply[1] = 0x02;
        reply[2] = 101;
        // With usesIds true the data starts at byte 0; level 101 is refused and the sample is left
        // null.
        Assert.False(HyperXProtocol.TryParseReport(reply, usesIds: true, out BatteryReading2? sample, out _, out _));
        Assert.Null(sample);

        reply[2] = 50;
        // Level 50 is valid, so the 63-byte slice fails on its length alone.
        Assert.False(HyperXProtocol.TryParseReport(reply.AsSpan(0, 63), usesIds: true, out _, out _, out _));
    }
}
