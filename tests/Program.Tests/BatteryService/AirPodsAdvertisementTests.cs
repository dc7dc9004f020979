using System.Reflection;
using BatteryProviders;
using UsbCapture;
using Xunit;

namespace Program.Tests.BatteryService;

public class AirPodsAdvertisementTests
{
    // The Apple proximity record the AirPods provider reads: version 7, model id little-endian at
    // 3..4, left/right nibbles at 6, charge status and case nibbles at 7, the flip bit in 10.
    private static byte[] Record(ushort model, byte buds, byte chargeAndCase, byte flags)
        => [0x07, 0x19, 0x01, (byte)model, (byte)(model >> 8), 0x55, buds, chargeAndCase, 0x00, 0x00, flags];

    private static int ToPercent(int raw, ushort model)
        => (int)typeof(BluetoothBatteryProvider).GetMethod("ConvertLevel", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [raw, model])!;

    [Fact]
    public void FlippedRecordSwapsTheBudsAndLevelsBecomePercents()
    {
        Assert.True(PacketParser.TryParse(Record(0x2014, 0x5A, 0x2F, 0x02), out var packet, out _));
        Assert.Equal((0x2014, 10, 5, 15, 2, true), (packet.ModelId, packet.LeftRaw, packet.RightRaw, packet.CaseRaw, packet.ChargeStatusRaw, packet.IsFlipped));

        Assert.Equal(100, ToPercent(packet.LeftRaw, packet.ModelId));
        Assert.Equal(55, ToPercent(packet.RightRaw, packet.ModelId));
        Assert.Equal(-1, ToPercent(packet.CaseRaw, packet.ModelId));
        // Single-battery models (e.g. 0x200A) report the lower bound of each tenth.
        Assert.Equal(30, ToPercent(3, 0x200A));
    }

    [Fact]
    public void ShortOrForeignRecordsAreRefused()
    {
        Assert.False(PacketParser.TryParse(Record(0x2014, 0x5A, 0x2F, 0)[..10], out _, out var shortError));
        Assert.NotNull(shortError);
        var foreign = Record(0x2014, 0x5A, 0x2F, 0);
        foreign[0] = 0x10;
        Assert.False(PacketParser.TryParse(foreign, out _, out _));
    }
}
