/*
 * Feeds replies of the HidBatteryProviders families to their parsers and readers. Private parsers
 * are invoked through reflection on an argument array whose out slots are read back afterwards.
 * Single-reply tests check the level, charging flag and offset, then a value the parser refuses.
 * Two tests give a reader a queue whose first reply is bad, checking that the reader moves on to
 * the good one and counting the writes and errors that takes.
 */
using System.Reflection;
using DeviceProtocol;
using Xunit;

namespace Program.Tests.Families3;

/// <summary>Device replies of the HidBatteryProviders families, through each provider's own parser.</summary>
public class HidBatteryProvidersFamilyTests
{
    private static bool TryInvoke(Type type, string method, object?[] args)
        => (bool)type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    private static T Get<T>(object reading, string name) => (T)reading.GetType().GetProperty(name)!.GetValue(reading)!;

    // BatteryPlugin (SteelSeries): the Nova Pro OMNI (0x2290) answers 01 B0 01 00, level at 6, flags at 15 (2 = charging, 8 = on battery).
    [Fact]
    public void SteelSeriesOmniStatusReplyBehindAReportIdGivesLevelAndChargingAndOtherFlagsAreRefused()
    {
        byte[] reply = new byte[65];
        // Behind a report id at 0, the header 01 B0 01 sits at indices 1 to 3, level 60 at 7 (+6)
        // and flags 2, charging, at 16 (+15).
        reply[1] = 1; reply[2] = 0xB0; reply[3] = 1; reply[7] = 60; reply[16] = 2;
        // After the call, slot 2 holds the reading and slot 3 the offset.
        object?[] args = [0x2290, reply, null, null, null];
        Assert.True(TryInvoke(typeof(global::HidBatteryProviders.SteelSeriesBatteryProvider), "TryParseBatteryReport", args));
        Assert.Equal((60, true, 1), (Get<int>(args[2]!, "Percent"), Get<bool>(args[2]!, "IsCharging"), (int)args[3]!));

        // Flags 5 is neither 2 nor 8 and is refused.
        reply[16] = 5;
        Assert.False(TryInvoke(typeof(global::HidBatteryProviders.SteelSeriesBatteryProvider), "TryParseBatteryReport", [0x2290, reply, null, null, null]));
    }

    // BatteryPlugin2 (XINMENG zero3, 3151:5045): its provider polls until a frame with markers 01 at 3 and 02 at 6 carries a level at 2.
    [Fact]
    public void XinmengPluginProviderPollsPastAnOutOfRangeFrameToTheLevel()
    {
        var provider = new global::HidBatteryProviders.BatteryPlugin2().CreateBatteryProvider();
        byte[] bad = new byte[64];
        // The bad frame has both markers but level 101; the good copy differs only in its level of
        // 77.
        bad[2] = 101; bad[3] = 1; bad[6] = 2;
        byte[] good = (byte[])bad.Clone();
        good[2] = 77;
        var replies = new Queue<byte[]>([bad, good]);
        Func<byte[]> read = replies.Dequeue;
        // The last slot receives the level that the poll returns.
        object?[] args = [read, "out", "t1", "hid-1", CancellationToken.None, null];

        Assert.True(TryInvoke(provider.GetType(), "TryPollBattery", args));
        Assert.Equal(77, (int)args[5]!);
        // An empty queue shows that the poll read exactly twice, moving past the out-of-range
        // frame to the good one.
        Assert.Empty(replies);
    }

    // BatteryPlugin5 (Sony): header 02 15 04 FF 12, charging at 14, level at 15; INZONE Buds give left/right/case at 15/17/19.
    [Fact]
    public void SonyReplyGivesLevelAndChargingAndBudsGiveTheirThreeLevels()
    {
        var protocol = global::BatteryProtocol.BatteryProtocol2.GetProtocol(0x0FA8);
        byte[] reply = new byte[18];
        // A header at index 1 means offset 1, so charging sits at 15 (+14) and level 90 at 16
        // (+15); charging 2 is then refused.
        new byte[] { 2, 21, 4, 255, 18 }.CopyTo(reply, 1);
        reply[15] = 1; reply[16] = 90;
        Assert.True(global::BatteryProtocol.BatteryProtocol2.TryParseReport(reply, protocol, out var reading, out int offset, out _));
        Assert.Equal((90, true, 1), (reading.Percent, reading.IsCharging, offset));
        reply[15] = 2;
        Assert.False(global::BatteryProtocol.BatteryProtocol2.TryParseReport(reply, protocol, out _, out _, out _));

        var buds = global::BatteryProtocol.BatteryProtocol2.GetProtocol(global::BatteryProtocol.BatteryProtocol2.ProductIdInzoneBuds);
        byte[] budsReply = new byte[20];
        // The buds protocol expects its own header, here at index 0, with levels at 15, 17 and 19;
        // one side at 101 fails the whole reply.
        new byte[] { 2, 25, 4, 255, 22 }.CopyTo(budsReply, 0);
        budsReply[15] = 70; budsReply[17] = 65; budsReply[19] = 100;
        Assert.True(global::BatteryProtocol.BatteryProtocol2.TryParseReport(budsReply, buds, out reading, out _, out _));
        Assert.Equal((70, 65, 100, false), (reading.LeftBattery, reading.RightBattery, reading.CaseBattery, reading.IsCharging));
        budsReply[17] = 101;
        Assert.False(global::BatteryProtocol.BatteryProtocol2.TryParseReport(budsReply, buds, out _, out _, out _));
    }

    // BatteryProviderPlugin (VAXEE): 0E A5 0B at offset 0 or 1, level in 5 % steps at 5; only the wired PID counts as charging.
    [Fact]
    public void VaxeeReplyGivesFivePercentStepsAndChargingFromTheWiredPid()
    {
        var vaxee = typeof(global::HidBatteryProviders.VaxeeBatteryProvider);
        // Level byte 17 at index 6 (+5 from offset 1) counts in 5 % steps: 17 * 5 = 85.
        byte[] reply = { 0, 0x0E, 0xA5, 0x0B, 0, 0, 17 };
        // For the same bytes the product id decides the charging flag: 0x1011 gives true and
        // 0x2001 false.
        object?[] wired = [reply, (ushort)0x1011, null, null, null];
        Assert.True(TryInvoke(vaxee, "TryParseBatteryResponse", wired));
        Assert.Equal((85, true, 1), (Get<int>(wired[2]!, "Percent"), Get<bool>(wired[2]!, "IsCharging"), (int)wired[3]!));
        object?[] wireless = [reply, (ushort)0x2001, null, null, null];
        Assert.True(TryInvoke(vaxee, "TryParseBatteryResponse", wireless));
        Assert.False(Get<bool>(wireless[2]!, "IsCharging"));

        // 21 * 5 = 105, which is above 100, so the reply is refused.
        reply[6] = 21;
        Assert.False(TryInvoke(vaxee, "TryParseBatteryResponse", [reply, (ushort)0x2001, null, null, null]));
    }

    // WeikavBatteryPlugin: 55 10 30 reply (behind a zero byte without report ids), 11 00 1C 00 at 20, level at 25, charging at 26.
    [Fact]
    public void WeikavReaderSkipsAMalformedReplyAndReturnsLevelWithTheChargeBit()
    {
        // One extra byte puts the reply behind a zero at index 0: 55 10 30 at 1, 11 00 1C 00 at
        // 21, level 80 at 26 and charging 1 at 27.
        byte[] good = new byte[WeikavProtocol.ReportLength + 1];
        new byte[] { 0x55, 0x10, 0x30 }.CopyTo(good, 1);
        new byte[] { 0x11, 0x00, 0x1C, 0x00 }.CopyTo(good, 21);
        good[26] = 80; good[27] = 1;
        byte[] malformed = (byte[])good.Clone();
        // Clearing index 23 breaks the 1C marker, so this copy is rejected and the reader reads
        // again.
        malformed[23] = 0;
        var replies = new Queue<byte[]>([malformed, good]);
        var written = new List<byte[]>();
        var errors = new List<string>();

        // One writer and one read candidate; the exception callback rethrows, and the messages
        // passed to the last callback are collected for counting.
        bool found = DeviceReader.TryReadDevice(
            [() => written.Add(WeikavProtocol.BuildRequest(false))],
            [new DeviceReader.ReadCandidate(false, _ => replies.Dequeue())],
            () => 0, () => { }, CancellationToken.None, (_, _, ex) => throw ex,
            (_, _, _, _, error) => errors.Add(error),
            out int writeIndex, out int readIndex, out int battery);

        Assert.True(found);
        // The result packs the charge flag as 0x100 above the level (80 | 0x100 = 336), and the
        // single write shows that one request served both reads.
        Assert.Equal((0, 0, 80 | 0x100), (writeIndex, readIndex, battery));
        Assert.Single(written);
        Assert.Equal(2, errors.Count);
        Assert.NotEmpty(errors[0]);

        good[26] = 101;
        Assert.False(WeikavProtocol.TryParseReport(good, false, out _, out _, out _));
    }

    // BluetoothBatteryPlugin (Steam Controller 2026): input report 0x43, state 1/2 (2 = charging), level, at least 15 bytes.
    [Fact]
    public void SteamControllerReportGivesLevelAndChargingAndRefusesBadIdStateOrLength()
    {
        byte[] report = new byte[15];
        report[0] = 0x43; report[1] = 2; report[2] = 55;
        Assert.True(SteamControllerProtocol.TryParseBatteryReport(report, report.Length, out var status, out _));
        Assert.Equal(new BatteryStatus2(55, true, 2), status);

        // Only the length argument changes to 14 on the same buffer, and the report is refused.
        Assert.False(SteamControllerProtocol.TryParseBatteryReport(report, 14, out _, out _));
        // State 3 fails, and with the valid state 1 restored, id 0x42 fails as well.
        report[1] = 3;
        Assert.False(SteamControllerProtocol.TryParseBatteryReport(report, report.Length, out _, out _));
        report[1] = 1; report[0] = 0x42;
        Assert.False(SteamControllerProtocol.TryParseBatteryReport(report, report.Length, out _, out _));
    }
}
