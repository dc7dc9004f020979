using Devices;
using Protocol;
using Xunit;

namespace Program.Tests.DevicesB;

public class FlydigiTests
{
    /// <summary>A receiver battery report as the dongle sends it, checksum included.</summary>
    private static byte[] Report(byte encoded, bool usesIds)
    {
        var payload = new byte[ReceiverProtocol.ReportLength];
        payload[0] = 90;
        payload[1] = 165;
        payload[2] = 1;
        payload[3] = 1;
        payload[11] = encoded;
        int sum = 0;
        for (int i = 2; i < 31; i++) sum += payload[i];
        payload[31] = (byte)sum;
        return usesIds ? payload : new byte[] { 0 }.Concat(payload).ToArray();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ReceiverReportGivesTensOfPercentAndCharging(bool usesIds)
    {
        Assert.True(ReceiverProtocol.TryParseReport(Report(0x17, usesIds), usesIds, out int percent, out bool charging, out byte encoded, out string error));
        Assert.Equal((70, true, (byte)0x17, ""), (percent, charging, encoded, error));
    }

    [Fact]
    public void BadChecksumLevelOrHeaderIsRefused()
    {
        byte[] report = Report(0x05, true);
        report[31]++;
        Assert.False(ReceiverProtocol.TryParseReport(report, true, out int percent, out _, out _, out _));
        Assert.Equal(-1, percent);
        Assert.False(ReceiverProtocol.TryParseReport(Report(0x0B, true), true, out _, out _, out _, out _));
        Assert.False(ReceiverProtocol.TryParseReport(Report(0x25, true), true, out _, out _, out _, out _));
        Assert.False(ReceiverProtocol.TryParseReport(Report(0x05, true), false, out _, out _, out _, out _));
    }

    [Fact]
    public void ProbeWakesThenPollsReadersUntilOneParses()
    {
        int wakeups = 0;
        var replies = new Queue<byte[]>(new[] { Report(0x05, true).Take(10).ToArray(), Report(0x09, true) });
        var readers = new[] { new ReadProbe.ProbeReader(true, _ => replies.Dequeue()) };
        Assert.True(ReadProbe.TryProbeReaders(
            new Action[] { () => throw new IOException("gone"), () => wakeups++ },
            readers, () => Environment.TickCount64, () => { }, CancellationToken.None,
            (_, _, _) => { }, (_, _, _, _, _, _) => { },
            out int wakeupIndex, out int readerIndex, out int percent, out bool charging));
        Assert.Equal((1, 1, 0, 90, false), (wakeups, wakeupIndex, readerIndex, percent, charging));
    }

    [Fact]
    public void ServiceBatteryStepsScaleByTwenty()
    {
        Assert.True(FrameCodec.TryScaleLevel(3, out int percent));
        Assert.Equal(60, percent);
        Assert.False(FrameCodec.TryScaleLevel(6, out percent));
        Assert.Equal(-1, percent);
    }
}
