/*
 * Tests the Flydigi receiver and controller battery protocols. It covers parsing a checksummed
 * receiver report with or without a leading report-id byte, and probing wake-up actions and
 * readers until one report parses. It also covers polling receivers and controllers through stream
 * doubles, and keeping or dropping receiver trackers. Results reach the host as upserts and
 * removals on ProviderContextDouble.
 */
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
        // The checksum at byte 31 is the low byte of the sum of bytes 2 to 30. When ids are not
        // used, a zero byte is put in front.
        for (int i = 2; i < 31; i++) sum += payload[i];
        payload[31] = (byte)sum;
        return usesIds ? payload : new byte[] { 0 }.Concat(payload).ToArray();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ReceiverReportGivesTensOfPercentAndCharging(bool usesIds)
    {
        // 0x17 decodes to 7 × 10 = 70 percent, with charging from the 1 in the high nibble. The
        // error string is empty on success.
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
        // 0x0B would be 11 tens, past 100 percent, and 0x25 is refused as well. A report built
        // with ids but parsed without them is also refused.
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
        // The first wake-up throws and the second runs once. The reader's first reply, cut to 10
        // bytes, fails to parse, and its second, 0x09, gives 90 percent, not charging.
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
        // Step 3 gives 60 percent. Step 6 is refused with -1.
        Assert.False(FrameCodec.TryScaleLevel(6, out percent));
        Assert.Equal(-1, percent);
    }

    [Fact]
    public void ReceiverPollReportsLevelAndChargingToTheHost()
    {
        var context = new ProviderContextDouble();
        var dongle = new ReportStreamDouble(Report(0x18, true));
        var tracker = new ReceiverBatteryTracker("usb-1", "flydigi:usb-1");
        // One request is written, and 0x18 gives 80 percent and charging under the tracker's
        // device id.
        Assert.True(FlydigiBatteryProvider.PollReceiver(context, tracker, new[] { ((Stream)dongle, true) }, new[] { ((Stream)dongle, true) }, CancellationToken.None));
        Assert.Equal(ReceiverProtocol.BuildRequest(true), dongle.Written.Single());
        Assert.Equal(("flydigi:usb-1", 80, true), (context.Upserts.Single().DeviceId, context.Upserts.Single().Battery, context.Upserts.Single().IsCharging));
    }

    /// <summary>A controller battery report on report id 5: model type 28, uid 11 22 33 44, level byte.</summary>
    private static byte[] ControllerReport(byte type, byte level)
        => new byte[] { 5, 90, 165, 1, 0, type, 2, 0x11, 0x22, 0x33, 0x44, level }.Concat(new byte[20]).ToArray();

    [Fact]
    public void ControllerPollRegistersTheModelAndItsLevel()
    {
        var context = new ProviderContextDouble();
        // The first report, with model type 0x63, gives no upsert, and the second, type 28,
        // registers the model. Level step 3 gives 60 percent, as with TryScaleLevel.
        var pad = new ReportStreamDouble(ControllerReport(0x63, 3), ControllerReport(28, 3));
        var tracker = new DeviceBatteryTracker("usb-2", 0x2412);
        Assert.True(new FlydigiBatteryProvider().PollController(context, tracker, pad, 5, CancellationToken.None));
        Assert.Equal(ReportParser.BuildReport(5), pad.Written.Single());
        Assert.Equal((DeviceModels2.Find(28)!.Name, 60), (context.Upserts.Single().Name, context.Upserts.Single().Battery));
        Assert.Equal(60, tracker.LastBattery);
    }

    [Fact]
    public void ControllerLevelOutOfRangeKeepsIdentityOnlyAndAClosedStreamThrows()
    {
        var context = new ProviderContextDouble();
        var pad = new ReportStreamDouble(ControllerReport(28, 0x10));
        var tracker = new DeviceBatteryTracker("usb-3", 0x2412);
        // A level byte of 0x10 is out of range, so the identity is recorded but nothing is
        // upserted. The stream is then empty, so the next poll throws EndOfStreamException.
        Assert.False(new FlydigiBatteryProvider().PollController(context, tracker, pad, 5, CancellationToken.None));
        Assert.NotNull(tracker.Identity);
        Assert.Empty(context.Upserts);
        Assert.Throws<EndOfStreamException>(() => new FlydigiBatteryProvider().PollController(context, tracker, pad, 5, CancellationToken.None));
    }

    [Fact]
    public void UnseenReceiverSleepsWhilePresentAndIsRemovedWhenGone()
    {
        var context = new ProviderContextDouble();
        var receivers = new Dictionary<string, ReceiverBatteryTracker> { ["usb-1"] = new("usb-1", "id-1"), ["usb-2"] = new("usb-2", "id-2") };
        receivers["usb-1"].ApplyConfirmedBattery(context, 50, true);
        var active = new HashSet<string>();
        // usb-1 is only in the second set and usb-2 is in neither. usb-1 is kept and upserted
        // again as suppressed, with its last level 50 and charging cleared, while usb-2 is
        // removed.
        ReceiverBatteryTracker.RetainReceivers(receivers, new HashSet<string>(), new HashSet<string> { "usb-1" }, true, false, context, active);
        var slept = context.Upserts.Last();
        Assert.Equal(("id-1", 50, true, false), (slept.DeviceId, slept.Battery, slept.IsSuppressed, slept.IsCharging));
        Assert.Equal(new[] { "id-2" }, context.Removed);
        Assert.Equal(new[] { "usb-1" }, receivers.Keys);
        Assert.Equal(new[] { "id-1" }, active);
    }
}
