/*
 * Checks the Wanling reply parser by calling HidBatteryProvider3's private static TryParse through
 * reflection and unpacking the reading and the offset it reports.
 */
using System.Reflection;
using Xunit;

namespace Program.Tests.Families4;

/// <summary>Wanling Jingji replies, through the provider's own parser.</summary>
public class WanlingTests
{
    // HidBatteryProviders.HidBatteryProvider3: A1 ?? 02 02 ?? 83 at offset 0 or 1, charging at +6, level at +7.
    private static (bool Ok, int Percent, bool Charging, int Offset) Parse(byte[] reply)
    {
        // TryParse takes the reply and three out slots; slot 1 receives the reading and slot 2 the
        // offset, and the third is not used here.
        object?[] args = [reply, null, null, null];
        bool ok = (bool)typeof(HidBatteryProviders.HidBatteryProvider3).GetMethod("TryParse", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;
        object reading = args[1]!;
        return (ok, (int)reading.GetType().GetProperty("Percent")!.GetValue(reading)!,
            (bool)reading.GetType().GetProperty("IsCharging")!.GetValue(reading)!, (int)args[2]!);
    }

    [Fact]
    public void FeatureReplyBehindAReportIdGivesLevelAndChargingAndAnOutOfRangeLevelIsRefused()
    {
        byte[] reply = new byte[65];
        // Byte 0 is left as a report id, so the pattern starts at offset 1: the charging byte 7
        // holds 1 and the level byte 8 holds 64.
        reply[1] = 0xA1; reply[2] = 0x5A; reply[3] = 0x02; reply[4] = 0x02; reply[6] = 0x83; reply[7] = 1; reply[8] = 64;
        Assert.Equal((true, 64, true, 1), Parse(reply));

        // A level of 101 makes the whole parse fail.
        reply[8] = 101;
        Assert.False(Parse(reply).Ok);
    }
}
