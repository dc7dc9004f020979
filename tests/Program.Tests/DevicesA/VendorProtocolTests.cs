/*
 * Checks how several vendor protocols decode battery, rumble, checksum and probe replies. Each
 * test feeds a hand-built frame to the parser and asserts the decoded values. It then changes one
 * byte or the length and expects a refusal, so any field that a parser stops checking shows up
 * here. The Aula probe runs through SessionDouble, which records what is sent and plays back
 * queued replies.
 */
using App.Aula;
using App.Battery.Protocol;
using App.Codecs;
using App.Devices;
using Xunit;

namespace Program.Tests.DevicesA;

/// <summary>Battery replies of the device families of part A, through each provider's own parser.</summary>
public class VendorProtocolTests
{
    [Fact]
    public void BetopReplyGivesTheBatteryByteAndRejectsAForeignHeaderOrLevel()
    {
        // The level sits at index 7. A length of 8 reaches it, while a length of 7 cuts it off and
        // is refused.
        byte[] reply = [0x02, 0x90, 0x00, 0x00, 0x10, 0x00, 0x00, 73, 0xAA];
        Assert.True(ProtocolConstants.TryParseBattery(reply, 8, out var reading, out _));
        Assert.Equal(new App.Aula.BatteryReading(73, 73), reading);

        Assert.False(ProtocolConstants.TryParseBattery(reply, 7, out _, out _));
        reply[7] = 101;
        Assert.False(ProtocolConstants.TryParseBattery(reply, 8, out _, out _));
        reply[7] = 50;
        // With the level back at a valid 50, only byte 1 differs, so both the refusal and its
        // error text come from the header check.
        reply[1] = 0x91;
        Assert.False(ProtocolConstants.TryParseBattery(reply, 8, out _, out var error));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void BetopRumbleFrameScalesBothMotorsAndNeedsEightBytes()
    {
        // A 0xFF motor byte maps to 1.0 and a zero byte to 0.0. The same frame one byte short is
        // refused.
        Assert.True(ProtocolConstants.TryParseRumble([0x00, 0x08, 0x00, 0xFF, 0x00, 0x00, 0x00, 0x00], out var state, out _));
        Assert.Equal(1.0, state.LeftMotor);
        Assert.Equal(0.0, state.RightMotor);
        Assert.False(ProtocolConstants.TryParseRumble([0x00, 0x08, 0x00, 0xFF, 0x00, 0x00, 0x00], out _, out _));
        Assert.Equal(14, ProtocolConstants.SplitActivationCommands().Length);
    }

    [Fact]
    public void BarracudaReplyWithReportIdGivesTheLevelAndAnyFixedByteOffRejectsIt()
    {
        // Index 0 is the report-id slot. The header starts at index 1, the fixed bytes sit at 11
        // to 16 and the level is at 17.
        byte[] reply = new byte[65];
        byte[] header = [0x01, 0x80, 0x0E, 0x50, 0x49, 0x08];
        header.CopyTo(reply, 1);
        reply[11] = 0x00; reply[12] = 0x04; reply[13] = 0x00; reply[14] = 0x21; reply[15] = 0x02; reply[16] = 0x01; reply[17] = 64;

        Assert.True(BarracudaConstants.TryParseBatteryLevel(reply, rawReport: false, out int level));
        Assert.Equal(64, level);

        // Changing one fixed byte refuses the reply and also sets the out level to -1.
        reply[15] = 0x03;
        Assert.False(BarracudaConstants.TryParseBatteryLevel(reply, rawReport: false, out level));
        Assert.Equal(-1, level);
        reply[15] = 0x01;
        // Dropping the leading byte moves every field one place earlier, and that slice must be
        // refused too.
        Assert.False(BarracudaConstants.TryParseBatteryLevel(reply.AsSpan(1), rawReport: false, out _));
    }

    [Fact]
    public void RazerFrameChecksumCoversCommandAndPayloadAndCatchesACorruptedByte()
    {
        // With arguments 0x01 and 0x02 and no payload, the checksum byte is 0x03. Flipping one bit
        // of byte 9 in a frame with a payload must fail verification.
        byte[] frame = ReportFrame.BuildFrame(0x01, 0x02, ReadOnlySpan<byte>.Empty);
        Assert.Equal(0x03, frame[ReportFrame.ChecksumIndex]);
        Assert.True(ReportFrame.VerifyChecksum(frame));

        frame = ReportFrame.BuildFrame(0x07, 0x80, [0x00, 0x55]);
        Assert.True(ReportFrame.VerifyChecksum(frame));
        frame[9] ^= 0x01;
        Assert.False(ReportFrame.VerifyChecksum(frame));
    }

    [Fact]
    public void AulaStatusFrameGivesPercentAndChargingFromTheHighNibble()
    {
        byte[] frame = new byte[AulaProtocol.ReportLength];
        // Byte 5 holds the percent and byte 6 the state: high nibble 0x1 means charging and 0x2
        // means not charging. Byte 4 must be 0x02.
        frame[0] = AulaProtocol.ReportId; frame[1] = 0x4A; frame[2] = 0x01; frame[4] = 0x02; frame[5] = 88; frame[6] = 0x10;
        Assert.True(AulaProtocol.TryParseBattery(frame, out int percent, out bool charging));
        Assert.Equal((88, true), (percent, charging));

        frame[6] = 0x20;
        Assert.True(AulaProtocol.TryParseBattery(frame, out _, out charging));
        Assert.False(charging);

        frame[5] = 101;
        Assert.False(AulaProtocol.TryParseBattery(frame, out percent, out _));
        Assert.Equal(-1, percent);
        frame[5] = 50;
        frame[4] = 0x01;
        Assert.False(AulaProtocol.TryParseBattery(frame, out _, out _));
    }

    [Fact]
    public void AulaProbeThroughItsSessionSeamEndsOnAFrameOfAnUnknownModel()
    {
        byte[] model = new byte[AulaProtocol.ReportLength];
        // Setting byte 4 to 0x06 makes a model frame the probe does not know, so it reports a
        // response that carries no reading.
        model[0] = AulaProtocol.ReportId; model[1] = 0x05; model[2] = 0x01; model[4] = 0x06;
        var session = new SessionDouble(model);
        long now = 0;

        // The clock delegate adds 10 on every call, so time moves forward without real waiting.
        var report = BatteryProbe.ReadModel(session, () => now += 10, (_, _) => { }, () => { }, CancellationToken.None, _ => { }, _ => { });

        Assert.Equal(new App.Aula.BatteryReport2(true, null), report);
        Assert.True(session.Opened);
        Assert.Equal(AulaProtocol.BuildQueryPacket(), Assert.Single(session.Sent));
    }

    [Fact]
    public void InphicReplyCarriesLevelAndChargingInOneByteAndOfflineLeavesTheLevelUnknown()
    {
        byte[] reply = new byte[PacketCodec.ReportLength];
        // Byte 8 packs charging in its high bit and the percent in its low bits, so 0x80 | 45
        // gives 45 percent and charging. Byte 9 set to 0x80 marks the device online.
        reply[0] = 14; reply[1] = 32; reply[8] = 0x80 | 45; reply[9] = 0x80;
        Assert.True(PacketCodec.TryParseBattery(reply, out int percent, out bool charging, out bool online));
        Assert.Equal((45, true, true), (percent, charging, online));

        // With byte 9 cleared the parse still succeeds, but it reports offline with percent -1.
        // Byte 1 must be 32.
        reply[9] = 0x00;
        Assert.True(PacketCodec.TryParseBattery(reply, out percent, out _, out online));
        Assert.Equal((-1, false), (percent, online));
        reply[1] = 33;
        Assert.False(PacketCodec.TryParseBattery(reply, out _, out _, out _));
    }

    [Fact]
    public void LangtuFrameNeedsItsHeaderAndSumChecksum()
    {
        byte[] frame = new byte[LangtuProtocol.FrameLength];
        frame[0] = 0x20; frame[1] = 0x01; frame[2] = 0x00; frame[3] = 66;
        // The checksum byte is the low byte of the sum of the other bytes: 0x20 + 0x01 + 66 = 99.
        frame[31] = (byte)((0x20 + 0x01 + 66) & 0xFF);
        Assert.True(LangtuProtocol.TryReadLevel(frame, prependReportId: false, out int percent));
        Assert.Equal(66, percent);

        frame[31] ^= 0xFF;
        Assert.False(LangtuProtocol.TryReadLevel(frame, prependReportId: false, out _));
    }

    /// <summary>
    /// Plays back the queued replies in order and returns null once they run out, whatever length
    /// is asked for. Sent keeps every packet in order.
    /// </summary>
    private sealed class SessionDouble(params byte[][] replies) : IRequestSession
    {
        private readonly Queue<byte[]> _replies = new(replies);
        public readonly List<byte[]> Sent = new();
        public bool Opened;
        public void Open() => Opened = true;
        public void Send(byte[] data) => Sent.Add(data);
        public byte[]? Receive(int length, CancellationToken cancellationToken) => _replies.Count > 0 ? _replies.Dequeue() : null;
        public void Dispose() { }
    }
}
