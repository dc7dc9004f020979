/*
 * Tests the reply parsers and small protocol pieces of several HID transports by feeding them the
 * bytes a device would send. BatteryCommands parses a header-matched reply for each command
 * variant. SequentialPoller walks a list of read delegates against a counter clock, and
 * DeviceCatalog3 parses probe replies by kind and offset. BoseSession talks to a
 * BoseTransportDouble whose queued chunks play the device's side of the exchange.
 */
using Devices2;
using Xunit;

namespace Program.Tests.Families1;

/// <summary>App.Aula.HidTransport families: each provider's own reply parser, fed the bytes a device sends.</summary>
public class HidTransportFamilyTests
{
    [Fact]
    public void BraveWhaleReplyIsFoundAfterAReportIdAndAnUnknownChargingFlagOrLevelRejectsIt()
    {
        byte[] reply = new byte[64];
        // The header starts at byte 1, after a report id of 0. The level is at byte 9 and the
        // charging flag at byte 10.
        byte[] header = [0x04, 0xA0, 0x55, 0x9A, 0x06];
        header.CopyTo(reply, 1);
        reply[9] = 88; reply[10] = 0x01;

        // The Variant9A header is found at offset 1, giving 88 % and charging.
        Assert.True(BatteryCommands.TryParseResponse(reply, BatteryCommands.Variant9A, out var sample, out int offset, out _));
        Assert.Equal((88, true, 1), (sample.Percent, sample.IsCharging, offset));
        // The Legacy variant does not accept this header.
        Assert.False(BatteryCommands.TryParseResponse(reply, BatteryCommands.Legacy, out _, out _, out _));

        // Charging flag 2 refuses the reply, and so does level 101 with flag 0.
        reply[10] = 0x02;
        Assert.False(BatteryCommands.TryParseResponse(reply, BatteryCommands.Variant9A, out _, out _, out _));
        reply[10] = 0x00; reply[9] = 101;
        Assert.False(BatteryCommands.TryParseResponse(reply, BatteryCommands.Variant9A, out _, out _, out _));
    }

    [Fact]
    public void BraveWhaleMx82ServiceUsesOnlyTheF7FrameWhoseReplyCarriesTheLevelAtByteOne()
    {
        // The Mx82 service id limits the order to the Mx82 command alone, whose query opens with
        // report id 0 and then 0xF7.
        var order = BatteryCommands.GetCommandOrder(BatteryCommands.Mx82ServiceId, null);
        Assert.Equal(BatteryCommands.Mx82, Assert.Single(order));
        Assert.Equal(new byte[] { 0x00, 0xF7 }, BatteryCommands.BuildQuery(BatteryCommands.Mx82, 0)[..2]);

        // This reply has no report id: 0xF7 is at byte 0 and the level at byte 1. Byte 4 set to
        // 0x01 reads as not charging.
        byte[] reply = [0xF7, 63, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00];
        Assert.True(BatteryCommands.TryParseResponse(reply, BatteryCommands.Mx82, out var sample, out _, out _));
        Assert.Equal((63, false), (sample.Percent, sample.IsCharging));

        // Setting byte 4 to 2 refuses the reply.
        reply[4] = 0x02;
        Assert.False(BatteryCommands.TryParseResponse(reply, BatteryCommands.Mx82, out _, out _, out _));
    }

    [Fact]
    public void CoolerMasterPollSkipsAFailedChannelAndABadFlagAndReadsLevelAndChargingAfterAZeroReportId()
    {
        // Only channel 1 reads from this queue. Its first reply has flag 0x40 and is passed over.
        // The second has report id 0, then 0x01 0x86 0x81, level 77 and flag 0x80, which is read
        // as charging.
        var replies = new Queue<byte[]>([[0x01, 0x86, 0x81, 50, 0x40], [0x00, 0x01, 0x86, 0x81, 77, 0x80]]);
        var errors = new List<int>();
        long now = 0;

        // Channel 0 throws IOException on every read, and the clock advances 5 per call.
        bool found = SequentialPoller.TryPollUntilSuccess(
            [_ => throw new IOException("gone"), _ => replies.Dequeue()],
            () => now += 5,
            CancellationToken.None,
            (_, _, _, _, _) => { },
            (index, _) => errors.Add(index),
            out int channel,
            out int level,
            out bool charging);

        Assert.True(found);
        Assert.Equal((1, 77, true), (channel, level, charging));
        // The error callback fires once, for channel 0.
        Assert.Equal(new[] { 0 }, errors);
        // The probe packet opens with report id 0, then 0x18 0x81.
        Assert.Equal(new byte[] { 0x00, 0x18, 0x81 }, Ck721Device.BuildProbePacket()[..3]);
    }

    [Fact]
    public void BitDoProbeReplyNeedsItsExactLengthAndHeaderAndOnlyTheDongleReportsCharging()
    {
        // The dongle reply is 65 bytes, with the header from byte 1, the level at 1 + 18, and a 2
        // at 1 + 23 that reads as charging.
        byte[] dongle = new byte[65];
        byte[] header = [2, 4, 4, 0, 33, 1];
        header.CopyTo(dongle, 1);
        dongle[1 + 18] = 80; dongle[1 + 23] = 2;
        Assert.True(DeviceCatalog3.TryParseResponse(DeviceCatalog3.ProbeKind.Dongle, dongle, 1, out int level, out bool charging));
        Assert.Equal((80, true), (level, charging));
        // With offset 0 the parser looks one byte early and refuses the same bytes.
        Assert.False(DeviceCatalog3.TryParseResponse(DeviceCatalog3.ProbeKind.Dongle, dongle, 0, out _, out _));

        // The standard reply has no report id: the header sits at bytes 0 to 3 and the level 55 at
        // byte 10. Byte 23 is 2 again, but a standard probe reports not charging.
        byte[] keyboard = new byte[64];
        keyboard[0] = 2; keyboard[1] = 4; keyboard[2] = 3; keyboard[3] = 10; keyboard[10] = 55; keyboard[23] = 2;
        Assert.True(DeviceCatalog3.TryParseResponse(DeviceCatalog3.ProbeKind.Standard, keyboard, 0, out level, out charging));
        Assert.Equal((55, false), (level, charging));
        keyboard[10] = 101;
        // Level 101 refuses the reply.
        Assert.False(DeviceCatalog3.TryParseResponse(DeviceCatalog3.ProbeKind.Standard, keyboard, 0, out _, out _));
    }

    [Fact]
    public void BitDoGuessedReplyForThePrimaryKeyboardsIsFoundAfterAReportIdAndALevelAboveOneHundredStopsIt()
    {
        Assert.True(DeviceCatalog3.IsUnsupportedProduct(DeviceCatalog3.PrimaryProductId));
        byte[] reply = new byte[64];
        // The header 2 4 3 10 starts at byte 1, after a report id, with the level at byte 11, so
        // the search reports offset 1.
        reply[1] = 2; reply[2] = 4; reply[3] = 3; reply[4] = 10; reply[11] = 42;
        Assert.True(DeviceCatalog3.TryFindBatteryReport(reply, out int percent, out int offset, out _));
        Assert.Equal((42, 1), (percent, offset));

        // Level 150 stops the search and leaves percent -1.
        reply[11] = 150;
        Assert.False(DeviceCatalog3.TryFindBatteryReport(reply, out percent, out _, out _));
        Assert.Equal(-1, percent);
    }

    [Fact]
    public async Task BoseSessionInitialisesOnceSkipsOtherFramesAndJoinsASplitBatteryReply()
    {
        // The chunks play the device in order. First comes an init reply. Next is a chunk holding
        // another frame, 5 5 3 0, followed by the header 2 2 3 1 of a battery reply whose level 57
        // arrives in the following chunk. Last comes a whole battery reply with level 64.
        var transport = new BoseTransportDouble([0, 1, 3, 0], [5, 5, 3, 0, 2, 2, 3, 1], [57], [2, 2, 3, 1, 64]);
        var session = new BoseSession(transport);

        Assert.Equal(57, await session.GetBatteryLevelAsync(CancellationToken.None));
        Assert.Equal(64, await session.GetBatteryLevelAsync(CancellationToken.None));
        // The init request is sent once, before the first battery request only.
        Assert.Equal(new[] { BoseProtocol.InitRequest, BoseProtocol.BatteryRequest, BoseProtocol.BatteryRequest }, transport.Sent);
    }

    [Fact]
    public async Task BoseReplyWithALevelAboveOneHundredIsRefusedAndTheSessionClosesItsLink()
    {
        // After the init reply, the battery reply carries 101.
        var transport = new BoseTransportDouble([0, 1, 3, 0], [2, 2, 3, 1, 101]);
        var session = new BoseSession(transport);

        await Assert.ThrowsAsync<InvalidDataException>(() => session.GetBatteryLevelAsync(CancellationToken.None));
        // Refusing the reply also disposes the transport.
        Assert.True(transport.Disposed);
    }

    private sealed class BoseTransportDouble(params byte[][] chunks) : BoseTransport
    {
        private readonly Queue<byte[]> _chunks = new(chunks);
        public readonly List<byte[]> Sent = new();
        public bool Disposed;
        public Task SendAsync(byte[] data, CancellationToken cancellationToken) { Sent.Add(data); return Task.CompletedTask; }
        /// <summary>
        /// An empty queue answers with an empty chunk rather than waiting.
        /// </summary>
        public Task<byte[]> ReceiveAsync(CancellationToken cancellationToken) => Task.FromResult(_chunks.Count > 0 ? _chunks.Dequeue() : Array.Empty<byte>());
        public void Dispose() => Disposed = true;
    }
}
