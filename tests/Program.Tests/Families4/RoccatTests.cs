using BatteryProtocol;
using Xunit;

namespace Program.Tests.Families4;

/// <summary>Replies of the Roccat Burst Pro Air (Plugins.BatteryProvider2), through the BurstProCommands parsers it reads them with.</summary>
public class RoccatTests
{
    [Fact]
    public void FeatureReplyGivesLevelAndChargingAndAnUnknownChargingStateIsRefused()
    {
        // GetFeature reply of the 2.4G receiver (mode 1): 06 01 44 08 06 01, charging state 0 (charging), 75 %.
        byte[] reply = new byte[BurstProCommands.MinPacketLength];
        reply[0] = 0x06; reply[1] = 0x01; reply[2] = 0x44; reply[3] = 0x08; reply[4] = 0x06; reply[5] = 0x01; reply[6] = 0x00; reply[7] = 75;
        Assert.True(BurstProCommands.TryParseBattery(reply, out var status, out int offset, out _));
        Assert.Equal((75, true, 0), (status.Percent, status.IsCharging, offset));

        reply[6] = 0x02;
        Assert.False(BurstProCommands.TryParseBattery(reply, out _, out offset, out string error));
        Assert.Equal(-1, offset);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void InputReplyBehindAZeroReportIdGivesLevelAndNotCharging()
    {
        // Input report after the profile request: 08 00 53 .. 0B, state 1 (not charging), 64 %, 01 FF 02.
        byte[] reply = [0x00, 0x08, 0x00, 0x53, 0x00, 0x0B, 0x01, 64, 0x01, 0xFF, 0x02];
        Assert.True(BurstProCommands.TryParseBatteryAlt(reply, out var status, out int offset, out _));
        Assert.Equal((64, false, 1), (status.Percent, status.IsCharging, offset));
    }
}
