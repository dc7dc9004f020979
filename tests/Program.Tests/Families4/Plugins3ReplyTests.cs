/*
 * Checks the reply parsers of the Plugins3 families in three ways: private parsers reached by
 * reflection, a record that applies a sample to a context double, and a prober that talks to a
 * fake HID device. Parser tests build a reply, check level, charging flag and offset, then change
 * one byte at a time to a value that is refused. The last test replaces the HidSharp device and
 * stream with doubles that answer each written command with the canned reply for its report byte.
 * That lets the prober's write-then-read path run with no hardware attached.
 */
using System.Reflection;
using App.Codecs;
using BatteryProtocol;
using EasyBluetooth.Models;
using HidSharp;
using Program.Tests.DevicesB;
using Xunit;
using BatteryStatus3 = App.Codecs.BatteryStatus3;
using IncottProtocol = App.Codecs.DeviceProtocol4;
using LingbaoRecord = App.Devices.DeviceRecord2;

namespace Program.Tests.Families4;

/// <summary>Device replies of the Plugins3 families, through each provider's own parser.</summary>
public class Plugins3ReplyTests
{
    // JblPlugin's provider (JingZao gamepad): header B4 06 at offset 0 or 1, status byte 20 bytes on.
    private static (bool Ok, int Percent, bool Charging, int Offset) ParseJingZao(byte[] reply)
    {
        // Reflection fills the reading into slot 1 and the offset into slot 2 after the call.
        object?[] args = [reply, null, null, null];
        bool ok = (bool)typeof(Plugins3.HidBatteryProvider3).GetMethod("TryParseResponse", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;
        object reading = args[1]!;
        return (ok, (int)reading.GetType().GetProperty("Percent")!.GetValue(reading)!,
            (bool)reading.GetType().GetProperty("IsCharging")!.GetValue(reading)!, (int)args[2]!);
    }

    [Fact]
    public void JingZaoReplyBehindAReportIdGivesLevelAndChargeBitAndRefusesAnOutOfRangeLevelOrForeignHeader()
    {
        byte[] reply = new byte[64];
        // The header at 1 and 2 gives offset 1, so the status byte 20 bytes on is index 21; in
        // 0x80 | 57 the top bit means charging and 57 is the level.
        reply[1] = 0xB4; reply[2] = 0x06; reply[21] = 0x80 | 57;
        Assert.Equal((true, 57, true, 1), ParseJingZao(reply));

        // 0x7F leaves 127 as the level, above 100, so it is refused.
        reply[21] = 0x7F;
        Assert.False(ParseJingZao(reply).Ok);
        reply[21] = 40;
        reply[1] = 0xB3;
        Assert.False(ParseJingZao(reply).Ok);
    }

    [Fact]
    public void InphicFrameGivesLevelAndChargingFromTheRoleByteAndRefusesABadRoleOrAReportIdOnACaselessModel()
    {
        // In10 (model 144): only the low nibble of the role byte counts, role 3 is charging.
        Assert.True(BatteryReportParser.TryParseCore([3, 144, 64, 0x13, 57], 5, 64096, out var reading, out int offset, out _));
        Assert.Equal((57, true, true, "INPHIC In10", 0), (reading.Percent, reading.IsCharging, reading.HasChargingState, reading.DisplayName, offset));

        // Low nibble 2 gives Percent -1 and no charging state, and TryParseReport refuses level
        // 101.
        Assert.True(BatteryReportParser.TryParseCore([3, 144, 64, 0x12, 57], 5, 64096, out reading, out _, out _));
        Assert.Equal((-1, false), (reading.Percent, reading.HasChargingState));
        Assert.False(BatteryReportParser.TryParseReport([3, 144, 64, 0x01, 101], 5, 64096, out _, out _, out _));

        // IN9 Ultra (149) has no case: a charging role drops the level, and a frame at offset 1 needs a zero lead byte.
        Assert.True(BatteryReportParser.TryParseCore([3, 149, 64, 3, 80], 5, 64096, out reading, out _, out _));
        Assert.Equal(-1, reading.Percent);
        // A zero lead byte shifts the frame to offset 1; a lead byte of 5 and model 150 are both
        // refused.
        Assert.True(BatteryReportParser.TryParseCore([0, 3, 149, 64, 1, 80], 6, 64096, out reading, out offset, out _));
        Assert.Equal((80, false, 1), (reading.Percent, reading.IsCharging, offset));
        Assert.False(BatteryReportParser.TryParseCore([5, 3, 149, 64, 1, 80], 6, 64096, out _, out _, out _));
        Assert.False(BatteryReportParser.TryParseCore([3, 150, 64, 1, 80], 5, 64096, out _, out _, out _));
    }

    [Fact]
    public void IncottShortFrameGivesLevelAndChargingAboveOneTwentyEightAndRefusesOutOfRangeOrForeignFrames()
    {
        // Byte 1 is 0x80 + 64: a value of 128 or more means charging, and 128 is taken off for the
        // level, while 55 reads as not charging.
        byte[] frame = [9, 0x80 + 64, 0, 2, 0, 0, 0, 0, 0];
        Assert.True(IncottProtocol.TryParseFrame(frame, frame.Length, IncottProtocol.StandardProductId, out var status, out int offset, out _));
        Assert.Equal(new BatteryStatus3(64, true, IncottProtocol.StandardProductId, CommandCode.Idle), status);
        Assert.Equal(0, offset);

        frame[1] = 55;
        Assert.True(IncottProtocol.TryParseFrame(frame, frame.Length, IncottProtocol.StandardProductId, out status, out _, out _));
        Assert.Equal((55, false), (status.Percent, status.IsCharging));

        // 112 is over 100 without the charge bit, and 229 is 128 + 101; both fail with offset -1
        // and an error text.
        foreach (byte raw in new byte[] { 112, 229 })
        {
            frame[1] = raw;
            Assert.False(IncottProtocol.TryParseFrame(frame, frame.Length, IncottProtocol.StandardProductId, out _, out offset, out string error));
            Assert.Equal(-1, offset);
            Assert.NotEmpty(error);
        }

        frame[1] = 55;
        frame[0] = 8;
        Assert.False(IncottProtocol.TryParseFrame(frame, frame.Length, IncottProtocol.StandardProductId, out _, out _, out _));
    }

    [Fact]
    public void IncottFullFrameTakesTheModelFromTheProbeAndOnlyIdleOrActiveModelsCharge()
    {
        byte[] frame = new byte[IncottProtocol.FullFrameLength];
        // 0xD5 is 0x80 + 85. With probe b the model is Active and charging; with probe c the same
        // byte gives Resumed and not charging.
        frame[0] = 9; frame[1] = 0xD5;
        Assert.True(IncottProtocol.TryParseFrame(frame, frame.Length, IncottProtocol.StandardProductId, out var status, out _, out _, DeviceProbing.b, fullFrame: true));
        Assert.Equal(new BatteryStatus3(85, true, IncottProtocol.StandardProductId, CommandCode.Active), status);

        Assert.True(IncottProtocol.TryParseFrame(frame, frame.Length, IncottProtocol.StandardProductId, out status, out _, out _, DeviceProbing.c, fullFrame: true));
        Assert.Equal((85, false, CommandCode.Resumed), (status.Percent, status.IsCharging, status.Model));
    }

    [Fact]
    public void LingbaoReceiverSampleReachesTheContextWithLevelAndChargingAndBadSamplesAreRefused()
    {
        var context = new ProviderContextDouble();
        var record = new LingbaoRecord("usb:lingbao");
        byte[] payload = new byte[33];
        // Byte 1 is 0xB2 (0x80 + 50), read as 50 % and charging; byte 3 is 8.
        payload[0] = 9; payload[1] = 0xB2; payload[3] = 8;

        // A good sample makes exactly one upsert on the context and marks the record verified.
        Assert.True(record.TryApplySample(context, payload, 0x522C, DeviceProbing.Receiver, DateTimeOffset.UtcNow));
        var upsert = Assert.Single(context.Upserts);
        Assert.Equal((record.Id, 50, true, DeviceSource.Lingbao), (upsert.DeviceId, upsert.Battery, upsert.IsCharging, upsert.Source));
        Assert.True(record.Verified);

        // Level 101, byte 3 set to 2, a 32-byte span and product id 0x1234 are each refused, and
        // the upsert count stays at one.
        payload[1] = 101;
        Assert.False(record.TryApplySample(context, payload, 0x522C, DeviceProbing.Receiver, DateTimeOffset.UtcNow));
        payload[1] = 50;
        payload[3] = 2;
        Assert.False(record.TryApplySample(context, payload, 0x522C, DeviceProbing.Receiver, DateTimeOffset.UtcNow));
        payload[3] = 8;
        Assert.False(record.TryApplySample(context, payload.AsSpan(0, 32), 0x522C, DeviceProbing.Receiver, DateTimeOffset.UtcNow));
        Assert.False(record.TryApplySample(context, payload, 0x1234, DeviceProbing.Receiver, DateTimeOffset.UtcNow));
        Assert.Single(context.Upserts);
    }

    [Fact]
    public void KeychronKnownReceiverTakesItsBatteryFromReportSixtyFiveNotFromTheInfoReply()
    {
        // Info (report 1): status 1, vendor 0x3434, pid 0xD033, bytes 11/12 unused; report 65: charging 1, level 80.
        byte[] info = new byte[65], battery = new byte[65];
        // The info reply has report byte 1 at index 1, vendor 0x3434 at 7–8 and product 0xD033 at
        // 9–10; the battery reply has 65 at index 1, charging 1 at 11 and level 80 at 12.
        info[1] = 1; info[4] = 1; info[5] = 1; info[7] = 0x34; info[8] = 0x34; info[9] = 0x33; info[10] = 0xD0;
        battery[1] = 65; battery[4] = 1; battery[11] = 1; battery[12] = 80;
        // Replies are keyed by report byte, which the double reads at index 1 of each written
        // command.
        var device = new KeychronDouble(new() { [1] = info, [65] = battery });

        var state = App.Devices.DeviceProber2.ProbeDevices(
            [new App.Devices.InterfaceInfo(device, App.Devices.WireKind.B, new Dictionary<byte, int> { [0] = 65 })],
            0xD033, () => Environment.TickCount64, CancellationToken.None);

        Assert.Equal("MDMINI03", state.Model.Name);
        // Level and charging match report 65, since the info reply leaves bytes 11 and 12 at zero.
        Assert.Equal(new App.Devices.BatteryStatus2(80, true), state.Battery);
    }

    /// <summary>A receiver interface whose stream answers each written command with the reply for its report byte.</summary>
    private sealed class KeychronDouble(Dictionary<byte, byte[]> replies) : HidDevice
    {
        /// <summary>
        /// Shared with the stream: Write enqueues and Read dequeues, so replies come back in write
        /// order.
        /// </summary>
        public readonly Queue<byte[]> Pending = new();
        /// <summary>
        /// Index 1 is the report byte behind the report id at 0; an unknown byte gives null, so
        /// nothing is queued.
        /// </summary>
        public byte[]? ReplyTo(byte[] command) => replies.GetValueOrDefault(command[1]);
        public override string DevicePath => "hid#vid_3434&pid_d033";
        public override int VendorID => 0x3434;
        public override int ProductID => 0xD033;
        public override int ReleaseNumberBcd => 0;
        public override int GetMaxInputReportLength() => 65;
        public override int GetMaxOutputReportLength() => 65;
        /// <summary>
        /// The feature length is zero and the stream throws on feature calls, so only writes and
        /// reads get answers.
        /// </summary>
        public override int GetMaxFeatureReportLength() => 0;
        public override string GetFileSystemName() => DevicePath;
        public override string GetFriendlyName() => "double";
        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new KeychronStream(this);
    }

    private sealed class KeychronStream(KeychronDouble device) : HidStream(device)
    {
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }
        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Slices the written range so that offset and count are honored before the lookup.
            if (device.ReplyTo(buffer[offset..(offset + count)]) is { } reply) device.Pending.Enqueue(reply);
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // A read with nothing queued throws TimeoutException, so a command without a reply
            // fails its read.
            if (!device.Pending.TryDequeue(out byte[]? reply)) throw new TimeoutException();
            reply.CopyTo(buffer, offset);
            return reply.Length;
        }
    }
}
