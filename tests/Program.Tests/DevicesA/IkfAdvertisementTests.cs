using App.Codecs;
using Xunit;

namespace Program.Tests.DevicesA;

/// <summary>iKF advertisements through the parser that BatteryScanning.BatteryProvider is fed from.</summary>
public class IkfAdvertisementTests
{
    // 3F 77, level 64 with the charging bit, two bytes, the address flag, then the classic address 11:22:33:44:55:66.
    private static readonly byte[] Frame = [0x3F, 0x77, 0x80 | 64, 0, 0, 0x80, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66];

    [Fact]
    public void FrameGivesLevelChargingAndClassicAddressAndRejectsAZeroLevel()
    {
        Assert.True(AdvertisementParser.TryParseAdvertisement(AdvertisementParser.FrameSignature, Frame, out var report));
        Assert.Equal(new BatteryReport2(64, true, 0x112233445566), report);

        byte[] empty = (byte[])Frame.Clone();
        empty[2] = 0x80;
        Assert.False(AdvertisementParser.TryParseAdvertisement(AdvertisementParser.FrameSignature, empty, out _));
        Assert.False(AdvertisementParser.TryParseAdvertisement(0x004C, Frame, out _));
    }
}
