using App.Aula;
using App.Codecs;
using Devices;
using Xunit;

namespace Program.Tests.DevicesA;

/// <summary>Gravastar readers through their PhysicalDevice seam, and the Aula model identity.</summary>
public class GravastarAndAulaTests
{
    [Fact]
    public void AulaModelFrameWithTheFullTwelveByteIdentityNamesTheModel()
    {
        byte[] frame = new byte[AulaProtocol.ReportLength];
        frame[0] = AulaProtocol.ReportId; frame[1] = 0x05; frame[2] = 0x01; frame[4] = 0x0C;
        Convert.FromHexString(AulaProtocol.SecondaryKeyboard.Identity).CopyTo(frame, 5);

        Assert.True(AulaProtocol.TryParseModel(frame, out var model));
        Assert.Same(AulaProtocol.SecondaryKeyboard, model);

        frame[16] ^= 0x01;
        Assert.True(AulaProtocol.TryParseModel(frame, out model));
        Assert.Null(model);
    }

    [Fact]
    public void WiredHeadsetProbeSendsTheStatusRequestAndReadsLevelAndChargingFromTheReply()
    {
        byte[] reply = new byte[64];
        reply[0] = 5; reply[1] = 0x87; reply[4] = 0x01; reply[6] = 2; reply[7] = 77; reply[8] = 0x10;
        var device = new DeviceDouble(14126, 4325, 5, 64, reply);

        var report = new ReportProber(new ClockDouble()).ProbeDevices([device], 3000, CancellationToken.None);

        Assert.Equal(new BatteryState(77, true, false), report.Battery);
        Assert.True(device.Opened);
        Assert.Equal(FrameCodec.BuildStatusRequest(5), Assert.Single(device.Written));
    }

    [Fact]
    public void WiredHeadsetReplyAboveOneHundredPercentGivesNoReading()
    {
        byte[] reply = new byte[64];
        reply[0] = 5; reply[1] = 0x87; reply[4] = 0x01; reply[6] = 2; reply[7] = 101;
        var device = new DeviceDouble(14126, 4325, 5, 64, reply);

        var report = new ReportProber(new ClockDouble()).ProbeDevices([device], 3000, CancellationToken.None);

        Assert.Null(report.Battery);
        Assert.False(report.Contradiction);
    }

    [Fact]
    public void ChunkedFrameKeepsItsSyncBitsAndChecksumAndTheAssemblerJoinsTheChunks()
    {
        byte[] first = FrameCodec.BuildPacket(7, 2, 1, 5, [1, 2, 3]);
        byte[] second = FrameCodec.BuildPacket(7, 2, 2, 6, [4]);
        Assert.True(FrameCodec.TryParsePacket(first, 7, out var a));
        Assert.True(FrameCodec.TryParsePacket(second, 7, out var b));
        Assert.Equal((2, 1, 5), (a!.Total, a.Current, a.Sync));

        var assembler = new FrameAssembler();
        Assert.Null(assembler.Reassemble(a));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, assembler.Reassemble(b!));

        second[6] ^= 0xFF;
        Assert.False(FrameCodec.TryParsePacket(second, 7, out _));
    }

    [Fact]
    public void KeyboardReadingNeedsTheSumChecksumAndTakesTheSecondLevelWhenFlagged()
    {
        byte[] frame = DeviceSession.BuildCommand(4, [60, 1, 0, 0, 1, 90]);
        Assert.True(DeviceSession.TryParseReading(frame, out var state));
        Assert.Equal(new BatteryState(90, true, false), state);

        frame[6] = 61;
        Assert.False(DeviceSession.TryParseReading(frame, out _));
    }

    private sealed class ClockDouble : ITimeSource
    {
        private long _now;
        public long Milliseconds => _now += 1;
        public void Delay(int milliseconds, CancellationToken cancellationToken) => _now += milliseconds;
    }

    private sealed class DeviceDouble(int vendorId, int productId, byte reportId, int length, byte[] reply) : PhysicalDevice
    {
        public readonly List<byte[]> Written = new();
        public bool Opened;
        public string Path => "hid#test";
        public string PhysicalKey => "usb:test";
        public int VendorId => vendorId;
        public int ProductId => productId;
        public IReadOnlyList<DeviceRecord2> Reports { get; } =
            [new(DeviceKind.Input, reportId, length), new(DeviceKind.Output, reportId, length)];
        public void Open() => Opened = true;
        public void SendFeatureReport(byte[] buffer) => throw new NotSupportedException();
        public void GetFeatureReport(byte[] buffer) => throw new NotSupportedException();
        public void WriteReport(byte[] buffer) => Written.Add(buffer);
        public int ReadReport(byte[] buffer, int timeoutMs)
        {
            if (Written.Count == 0) return 0;
            reply.CopyTo(buffer, 0);
            return reply.Length;
        }
        public void Dispose() { }
    }
}
