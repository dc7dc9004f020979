/*
 * Feeds hand-built reply bytes to the static parsers of several receiver families and checks the
 * level, charging flag and report offset they return. Each test then changes single bytes to show
 * that a state, level or header the parser does not accept is refused. Most tests first assert
 * which provider type a plugin creates, which ties the parser under test to that provider. Frame
 * zero-fills its buffers, so untouched bytes read as 0. One provider's private parser is reached
 * through reflection, which writes out arguments back into the argument array.
 */
using System.Reflection;
using Xunit;

namespace Program.Tests.Families2;

/// <summary>
/// Battery replies of the 2.4G receiver families, through the parser each provider calls on the
/// bytes it reads back: level, charging flag, and the refusal of a foreign header or value.
/// </summary>
public class ReplyParserTests
{
    /// <summary>
    /// Returns a zeroed array of the given length with bytes copied in from index start; a start of
    /// 1 puts the reply behind a report id byte, and bytes that run past the end make CopyTo throw.
    /// </summary>
    private static byte[] Frame(int length, int start, params byte[] bytes)
    {
        byte[] frame = new byte[length];
        bytes.CopyTo(frame, start);
        return frame;
    }

    [Fact]
    public void FlesportsReplyAfterAReportIdGivesLevelAndChargingAndRefusesAnUnknownStateOrLevel()
    {
        Assert.IsType<BatteryProviders2.DeviceBatteryProvider>(new BatteryProviders2.BatteryPlugin2().CreateBatteryProvider());
        // The reply echoes the markers of the query prefix (01 01 .. .. .. 01), then the
        // charging state at +9 and the level at +10; here behind a report id 0.
        byte[] reply = Frame(65, 1, 1, 1, 0, 0, 0, 1, 0, 0, 0, 1, 57);

        // With the prefix at index 1 the parser reports offset 1, so the state at +9 is index 10
        // (1, charging) and the level at +10 is index 11 (57).
        Assert.True(Protocol.DeviceProtocol4.TryParseStatus(reply, out var status, out int offset, out _));
        Assert.Equal((57, true, 1), (status.Percent, status.IsCharging, offset));

        // State 2 at index 10 fails; after restoring a valid state 0, level 101 at index 11 fails
        // too.
        reply[10] = 2;
        Assert.False(Protocol.DeviceProtocol4.TryParseStatus(reply, out _, out _, out _));
        reply[10] = 0;
        reply[11] = 101;
        Assert.False(Protocol.DeviceProtocol4.TryParseStatus(reply, out _, out _, out _));
    }

    [Fact]
    public void FinalmouseVoltageReplyGivesTheLevelAndTheChargingReplyTheFlag()
    {
        Assert.IsType<BatteryProviders2.FinalmouseBatteryProvider>(new BatteryProviders2.BatteryPlugin3().CreateBatteryProvider());
        // 0x0F0F = 3855 mV; 10 mV a percent above 3400 mV gives 45.5, rounded to 46.
        Assert.True(Protocol.FrameProtocol.TryParseBattery([0x00, 0x05, 0x04, 0x05, 0x02, 0x0F, 0x0F], out var battery, out int offset, out _));
        // The leading 0x00 shifts the frame, so the parser reports offset 1.
        Assert.Equal((46, 3855, 1), (battery.Percent, battery.VoltageMv, offset));
        // The same frame at offset 0, with 03 instead of 02 after 05 04 05, is not taken as a
        // battery reply.
        Assert.False(Protocol.FrameProtocol.TryParseBattery([0x05, 0x04, 0x05, 0x03, 0x0F, 0x0F], out _, out _, out _));

        // A final byte of 01 reads as charging, while 02 on the next line is refused rather than
        // read as not charging.
        Assert.True(Protocol.FrameProtocol.TryParseCharging([0x05, 0x03, 0x25, 0x01, 0x01], out var charging, out _, out _));
        Assert.True(charging.IsCharging);
        Assert.False(Protocol.FrameProtocol.TryParseCharging([0x05, 0x03, 0x25, 0x01, 0x02], out _, out _, out _));
    }

    [Fact]
    public void MaonoBatteryAndChargingRepliesAreReadAfterTheirHeadersAndBadValuesRefused()
    {
        Assert.IsType<BatteryPlugins.HidBatteryProvider2>(new BatteryPlugins.MaonoPd200wPlugin().CreateBatteryProvider());
        byte[] battery = [0x00, 0xC4, 0x0B, 0x00, 0x00, 0x04, 0x42, 0x00, 73];
        Assert.True(DeviceProtocol3.Pd200wProtocol.TryParseBattery(battery, out var level, out int offset, out _));
        // The leading 0x00 gives offset 1, so the level at +7 is index 8.
        Assert.Equal((73, 1), (level.Percent, offset));
        battery[8] = 101;
        Assert.False(DeviceProtocol3.Pd200wProtocol.TryParseBattery(battery, out _, out _, out _));

        // Starts at index 0, and at +5 carries 0x49 where the battery reply carries 0x42.
        byte[] charging = [0xC4, 0x0B, 0x00, 0x00, 0x04, 0x49, 0x00, 0x01];
        Assert.True(DeviceProtocol3.Pd200wProtocol.TryParseCharging(charging, out var state, out _, out _));
        Assert.True(state.IsCharging);
        // A battery reply is no charging reply, and an undocumented state is refused.
        Assert.False(DeviceProtocol3.Pd200wProtocol.TryParseCharging(battery, out _, out _, out _));
        charging[7] = 2;
        Assert.False(DeviceProtocol3.Pd200wProtocol.TryParseCharging(charging, out _, out _, out _));
    }

    [Fact]
    public void RoyalaxeFeatureReplyGivesLevelAndChargingAtEitherOffset()
    {
        Assert.IsType<Plugins.RoyalaxeBatteryProvider>(new Plugins.DevicePlugin().CreateBatteryProvider());
        // [+1] level, [+2] 0, [+3] 1, [+4] charging state.
        Assert.True(BatteryProtocol.ReportProtocol.TryParseBatteryReport([0xFB, 64, 0, 1, 1], out var status, out int offset, out _));
        Assert.Equal((64, true, 0), (status.Percent, status.IsCharging, offset));
        // A leading zero shifts every byte by one and gives offset 1; state 0 reads as not
        // charging.
        Assert.True(BatteryProtocol.ReportProtocol.TryParseBatteryReport([0x00, 0xFB, 64, 0, 1, 0], out status, out offset, out _));
        Assert.Equal((64, false, 1), (status.Percent, status.IsCharging, offset));

        // State 2 and level 101 each make the parse fail on their own.
        Assert.False(BatteryProtocol.ReportProtocol.TryParseBatteryReport([0xFB, 64, 0, 1, 2], out _, out _, out _));
        Assert.False(BatteryProtocol.ReportProtocol.TryParseBatteryReport([0xFB, 101, 0, 1, 0], out _, out _, out _));
    }

    [Fact]
    public void XinmengFeatureReplyNeedsBothMarkersAndAZeroReportIdForTheShiftedForm()
    {
        // Level at +2, marker 01 at +3 and 02 at +6; here shifted by a report id 0.
        byte[] reply = Frame(65, 0, 0x00, 0xF7, 0x00, 80, 0x01, 0x00, 0x00, 0x02);

        // Frame put a 0 at index 0, so the level 80 lands at index 3 (+2 from offset 1) and the
        // markers at indices 4 and 7.
        Assert.True(DeviceProtocol.FrameCodec.TryParseStatus(reply, out var status, out int offset, out _));
        Assert.Equal((80, 1), (status.Percent, offset));

        // A nonzero first byte rules out the shifted form, and at offset 0 the markers do not line
        // up (index 3 holds 80, not 01).
        reply[0] = 0x05;
        Assert.False(DeviceProtocol.FrameCodec.TryParseStatus(reply, out _, out _, out _));
        reply[0] = 0x00;
        reply[3] = 101;
        Assert.False(DeviceProtocol.FrameCodec.TryParseStatus(reply, out _, out _, out _));
    }

    [Fact]
    public void EweadnCompactReplyTakesTheChargingAndFullBitsAndNeedsAKnownModelWord()
    {
        Assert.IsType<BatteryProviders2.HidBatteryProvider2>(new BatteryProviders2.BatteryPlugin4().CreateBatteryProvider());
        // 55 AA 80 20, flags at 4 (0x80 charging, 0x40 full while charging), level at 5, model
        // word at 24 (little-endian); here behind a report id.
        byte[] reply = Frame(27, 1, 0x55, 0xAA, 0x80, 0x20, 0x80, 64);
        // With the report id at index 0, the model word at +24 spans indices 25 and 26, which read
        // little-endian as 0x0103.
        reply[25] = 0x03;
        reply[26] = 0x01;
        var status = Protocol.BatteryProtocol2.ParseCompactReport(reply);
        Assert.NotNull(status.Model);
        Assert.Equal(((int?)64, true), (status.Percent, status.Charging));

        // Flags 0xC0 set both the charging bit and the full bit; the reading then gives 100 % in
        // place of 64 and reports not charging.
        reply[5] = 0xC0;
        status = Protocol.BatteryProtocol2.ParseCompactReport(reply);
        Assert.Equal(((int?)100, false), (status.Percent, status.Charging));

        // The word becomes 0x0104, and the whole result then equals default.
        reply[25] = 0x04;
        Assert.Equal(default, Protocol.BatteryProtocol2.ParseCompactReport(reply));
    }

    [Fact]
    public void FractalReplyMustEchoTheRequestHeaderAndCarryAValidLevel()
    {
        Assert.IsType<BatteryProviders2.FractalBatteryProvider>(new BatteryProviders2.BatteryPlugin().CreateBatteryProvider());
        // The provider's parser is private: reached by reflection. Header 02 F1 21, level at +15,
        // charging (exactly 1) at +23; here behind one leading byte.
        MethodInfo parse = typeof(BatteryProviders2.FractalBatteryProvider).GetMethod("TryParseBatteryResponse", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Passes the reply with three null out slots; after the call the result holds the bool,
        // the reading from args[1] and the offset from args[2].
        object?[] Parse(byte[] reply)
        {
            object?[] args = [reply, null, null, null];
            return [parse.Invoke(null, args), args[1], args[2]];
        }

        byte[] reply = Frame(25, 1, 0x02, 0xF1, 0x21);
        // One leading byte puts the level at +15 on index 16 and the charging byte at +23 on index
        // 24.
        reply[16] = 62;
        reply[24] = 1;
        object?[] result = Parse(reply);
        Assert.Equal(true, result[0]);
        Assert.Equal(1, result[2]);
        // The reading's type is not visible here, so its properties are read by reflection.
        Type reading = result[1]!.GetType();
        Assert.Equal(62, reading.GetProperty("Percent")!.GetValue(result[1]));
        Assert.Equal(true, reading.GetProperty("IsCharging")!.GetValue(result[1]));

        reply[16] = 101;
        Assert.Equal(false, Parse(reply)[0]);
        reply[16] = 62;
        // Changing the third header byte to 0x22 breaks the echo of 02 F1 21, and the parse fails.
        reply[3] = 0x22;
        Assert.Equal(false, Parse(reply)[0]);
    }
}
