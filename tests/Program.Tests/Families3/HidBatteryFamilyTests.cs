/*
 * Runs the replies of the HidBattery provider families through their parsers, calling private
 * static parsers through reflection and public ones directly. Invoke and TryInvoke find a
 * non-public static method by name and call it with an argument array. Reflection copies out
 * values back into that array, so callers read the reading, offset and flags from fixed slots
 * afterwards. Get reads a named property from a reading whose type the test cannot name.
 * DradetecReply builds frames with a computed CRC, so a change the test makes is what fails the
 * parse, not the checksum.
 */
using System.Buffers.Binary;
using System.Reflection;
using Xunit;

namespace Program.Tests.Families3;

/// <summary>Device replies of the HidBattery families, through each provider's own parser.</summary>
public class HidBatteryFamilyTests
{
    /// <summary>
    /// Asserts that the call returned true and hands back the same array, whose out slots now hold
    /// the results.
    /// </summary>
    private static object?[] Invoke(Type type, string method, params object?[] args)
    {
        Assert.True((bool)type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!);
        return args;
    }

    private static bool TryInvoke(Type type, string method, params object?[] args)
        => (bool)type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    private static T Get<T>(object reading, string name) => (T)reading.GetType().GetProperty(name)!.GetValue(reading)!;

    // EvoworksBatteryPlugin: D001 query; the reply echoes header and nonce, then level, pending, mode, D1 "D001", zero tail.
    [Fact]
    public async Task EvoworksReaderSkipsAReplyWithADirtyTailAndDecodesTheEchoedReply()
    {
        // The reply starts as a copy of the request so its header and nonce echo it. It gets level
        // 64 at 13, mode 0x01 at 15, 0xD1 at 16 and ASCII D001 from 17.
        byte[] request = global::Protocol.KnownDevices.BuildFrame([1, 2, 3, 4]);
        byte[] reply = (byte[])request.Clone();
        reply[13] = 64; reply[15] = 0x01; reply[16] = 0xD1;
        "D001"u8.CopyTo(reply.AsSpan(17));
        byte[] dirty = (byte[])reply.Clone();
        // A nonzero byte at 32 breaks the required zero tail, so the reader must reject this first
        // reply.
        dirty[32] = 1;
        var replies = new Queue<byte[]>([dirty, reply]);
        var verdicts = new List<bool>();

        // Replies are served in queue order; the verdict callback records false for the dirty
        // reply and true for the good one, and the reading comes from the second.
        var reading = await global::Protocol.ReportReader.ReadReportAsync(request, _ => Task.FromResult(replies.Dequeue()),
            sent => Assert.Same(request, sent), () => { }, (_, ok) => verdicts.Add(ok), CancellationToken.None);

        Assert.Equal(new[] { false, true }, verdicts);
        Assert.Equal(64, reading!.Value.Percent);

        reply[15] = 0x00; // not the charge mode: the reply parses but carries no level
        Assert.True(global::Protocol.KnownDevices.TryParseReading(reply, request, out var noLevel));
        Assert.Null(noLevel.Percent);
        reply[12] ^= 0xFF; // another query's nonce
        Assert.False(global::Protocol.KnownDevices.TryParseReading(reply, request, out _));
    }

    // DarmoSharkPlugin (HidBatteryProvider3): profile header at offset 0 or 1, model byte from the M5 Pro name map.
    [Fact]
    public void DarmoSharkM5ProReplyBehindAReportIdGivesLevelAndChargingAndABadChargeByteEndsTheCommand()
    {
        var profile = global::Devices2.DarmoSharkProtocol.M5ProDischarging;
        byte[] reply = new byte[65];
        // Copied from index 1 so the profile header sits behind a report id and the parser reports
        // offset 1; 140 at index 3 is the model byte and 80 at index 7 the level.
        new byte[] { 65, 0, 140, 1, 0, 1, 80 }.CopyTo(reply, 1);
        // After the call, slot 2 holds the reading, slot 3 the offset and slot 5 the flag the last
        // assertion checks.
        var args = Invoke(typeof(global::HidBattery.HidBatteryProvider3), "TryParseResponse", reply, profile, null, null, null, null);
        Assert.Equal((80, true, 1), (Get<int>(args[2]!, "Percent"), Get<bool>(args[2]!, "IsCharging"), (int)args[3]!));
        Assert.NotNull(Get<string?>(args[2]!, "DetectedDeviceName"));

        reply[3] = 141; // no such model byte
        Assert.False(TryInvoke(typeof(global::HidBattery.HidBatteryProvider3), "TryParseResponse", reply, profile, null, null, null, null));
        reply[3] = 142;
        // The charge byte 2 at index 6 fails the parse even with 142 at the model byte.
        reply[6] = 2;
        // Kept in a variable so that slot 5 can be read after the call.
        args = [reply, profile, null, null, null, null];
        Assert.False(TryInvoke(typeof(global::HidBattery.HidBatteryProvider3), "TryParseResponse", args));
        Assert.True((bool)args[5]!); // header matched: the command stops instead of waiting for more
    }

    // BatteryProviderFactory (HidBatteryProvider4): 12 04 07 80 header, charging at 6, level at 7; A950 swaps them.
    [Fact]
    public void DareuReplyIsReadAfterItsReportIdAndTheA950LayoutSwapsLevelAndChargeBytes()
    {
        var legacy = global::Devices2.ReportProtocols.LegacyReport00;
        // A zero report id gives offset 1, with the header at indices 1 to 4, charging 1 at index
        // 7 and level 73 at index 8.
        byte[] reply = { 0, 0x12, 0x04, 0x07, 0x80, 0, 0, 1, 73 };
        Assert.True(global::Devices2.ReportProtocols.TryParseBatteryResponse(reply, legacy, out var reading, out int offset, out _));
        Assert.Equal((73, true, 1), (reading.Percent, reading.IsCharging, offset));

        reply[0] = 0x0A; // another report's id in front
        Assert.False(global::Devices2.ReportProtocols.TryParseBatteryResponse(reply, legacy, out _, out _, out _));
        reply[0] = 0; reply[7] = 2;
        Assert.False(global::Devices2.ReportProtocols.TryParseBatteryResponse(reply, legacy, out _, out _, out _));

        // The level 45 comes at index 6 and the charge byte 0 at index 7, the reverse of the
        // legacy order, at offset 0.
        byte[] a950 = { 0x09, 0x04, 0, 0, 0, 0, 45, 0 };
        Assert.True(global::Devices2.ReportProtocols.TryParseBatteryResponse(a950, global::Devices2.ReportProtocols.A950Report08, out reading, out offset, out _));
        Assert.Equal((45, false, 0), (reading.Percent, reading.IsCharging, offset));
        Assert.False(global::Devices2.ReportProtocols.TryParseBatteryResponse(a950[..7], global::Devices2.ReportProtocols.A950Report08, out _, out _, out _)); // short read ends before the charge byte
    }

    private static byte[] DradetecReply(byte sequence, params byte[] tlv)
    {
        // The message starts at index 1 and leaves index 0 zero; the length goes little-endian at
        // 7, the payload at 9 and the CRC big-endian right after it.
        byte[] packet = new byte[global::Devices2.ReportProtocol.ReportLength];
        Span<byte> message = packet.AsSpan(1);
        new byte[] { 0xFE, sequence, 0x10, 0x00, 0x02, 0x00, 0x00 }.CopyTo(message);
        BinaryPrimitives.WriteUInt16LittleEndian(message[7..], (ushort)tlv.Length);
        tlv.CopyTo(message[9..]);
        ushort crc = 0xFFFF; // CRC-CCITT over header and payload
        foreach (byte value in message[..(9 + tlv.Length)])
        {
            crc ^= (ushort)(value << 8);
            // Shifts MSB first with polynomial 0x1021 from a start of 0xFFFF, so the parser's own
            // check accepts the frame.
            for (int bit = 0; bit < 8; bit++)
                crc = (ushort)((crc << 1) ^ ((crc & 0x8000) != 0 ? 0x1021 : 0));
        }
        BinaryPrimitives.WriteUInt16BigEndian(message[(9 + tlv.Length)..], crc);
        return packet;
    }

    // DradetecPlugin (DarmoSharkBatteryProvider): FE frame with TLV payload and CRC; battery item 01, bit 7 = charging.
    [Fact]
    public void DradetecUsbPathIsAcceptedAndItsBatteryItemGivesLevelAndChargeBitAndABadCrcOrOtherSequenceIsRefused()
    {
        Assert.True(global::Devices2.ReportProtocol.IsSupportedDevice(0x3654, 0x6901, @"\\?\hid#vid_3654&pid_6901&mi_01#7&2a1b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}"));
        // 0xD5 is 0x80 plus 85, so bit 7 gives charging and the rest gives 85 %; it lands at
        // packet index 15 (1 + 9 + 5), which the reading reports as ReportOffset.
        byte[] reply = DradetecReply(3, 0x05, 0x01, 0x09, 0x01, 0x01, 0xD5);
        var reading = global::Devices2.ReportProtocol.ParseBatteryReport(reply, 3);
        Assert.Equal((85, true, 15), (reading!.Value.Percent, reading.Value.IsCharging, reading.Value.ReportOffset));

        // The parser is asked for sequence 4 while the frame carries 3, and it returns null.
        Assert.Null(global::Devices2.ReportProtocol.ParseBatteryReport(reply, 4));
        Assert.Null(global::Devices2.ReportProtocol.ParseBatteryReport(DradetecReply(3, 0x01, 0x01, 0xE5), 3)); // 101 %
        // Flipping a payload bit after the CRC was computed leaves the CRC mismatched.
        reply[15] ^= 0x01;
        Assert.Null(global::Devices2.ReportProtocol.ParseBatteryReport(reply, 3));
    }
}
