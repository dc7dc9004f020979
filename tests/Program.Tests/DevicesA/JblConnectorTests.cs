using App.Codecs;
using App.Devices;
using Xunit;

namespace Program.Tests.DevicesA;

/// <summary>JBL headsets through DeviceConnector and its IBlockTransform seam.</summary>
public class JblConnectorTests
{
    // Feature frame: 00 DD, version 1, 01 00, payload length 12, then features 0x35 (link) and 0x0D (case battery).
    private static byte[] FeatureFrame(byte link, byte battery) =>
        [0x00, 0xDD, 0x01, 0x00, 0x01, 0x00, 12, 0, 0, 0, 0x35, 0, 1, 0, link, 0x0D, 0, 1, 0, battery];

    [Fact]
    public void LinkedHeadsetReportsItsCaseBatteryWithTheChargeBit()
    {
        var session = new SessionDouble(FeatureFrame(0x80, 0x8A));
        var status = Connect(session);

        Assert.True(status.Connected);
        // 0x8A is 0x80 | 10: the low seven bits give 10 percent, the top bit marks charging, and
        // the raw byte is kept as well.
        Assert.Equal(new BatteryLevel(10, true, 0x8A), status.Batteries["case"]);
        // Requests go out for the link feature, then the battery feature, little-endian at bytes 9 and 10.
        Assert.Equal(new byte[] { 0x35, 0x0D }, session.Written.Select(report => report[9]));
    }

    [Fact]
    public void UnlinkedHeadsetOrALevelAboveOneHundredKeepsNoBattery()
    {
        var unlinked = Connect(new SessionDouble(FeatureFrame(0x00, 0x8A)));
        Assert.False(unlinked.Connected);
        Assert.Empty(unlinked.Batteries);

        // 0xE5 masks to 0x65 = 101, above 100, so no battery is kept even though the link byte is
        // set.
        Assert.Empty(Connect(new SessionDouble(FeatureFrame(0x80, 0xE5))).Batteries);
    }

    private static DeviceStatus Connect(SessionDouble session)
    {
        var model = new DeviceProfile2(0x208A, "headset", DeviceFamily.HID);
        var candidate = new DeviceDescriptor("usb:jbl", "hid#jbl", model, 64, () => session);
        return new DeviceConnector(session.Clock).Connect([candidate], CancellationToken.None);
    }

    private sealed class ClockDouble : TimeProvider
    {
        public long Now;
        /// <summary>
        /// A frequency of 1000 makes one tick one millisecond.
        /// </summary>
        public override long TimestampFrequency => 1000;
        public override long GetTimestamp() => Now;
    }

    private sealed class SessionDouble(byte[] reply) : IBlockTransform
    {
        public readonly ClockDouble Clock = new();
        public readonly List<byte[]> Written = new();
        private bool _answered;

        public void WriteBlock(byte[] data) => Written.Add(data);
        public byte[] TransformBlock(byte value, int length) => throw new NotSupportedException();
        /// <summary>
        /// Answers the first read only; each later read advances the clock by the requested length
        /// before timing out, so any wait bounded by the clock runs out without real delay.
        /// </summary>
        public byte[] ReadBlock(int length)
        {
            if (!_answered)
            {
                _answered = true;
                return reply;
            }

            Clock.Now += length;
            throw new TimeoutException();
        }

        public void Dispose() { }
    }
}
