/*
 * Tests providers that read through their own seams. The receiver test runs
 * DeviceProber.ProbeDevices over one write delegate and one read delegate against a counter clock.
 * It then hands the level to a DeviceEntry that reports to ProviderContextDouble. The connection
 * tests open HidBatteryConnection over DeviceDouble, whose StreamDouble records each write and
 * answers each read from the device's reply queue.
 */
using BatteryProtocol;
using HidSharp;
using Program.Tests.DevicesB;
using Xunit;

namespace Program.Tests.Families2;

/// <summary>
/// Families whose provider reads through a seam of its own: the Acer receiver's prober (write
/// and read delegates) and the ROG connection (a HidSharp device and stream).
/// </summary>
public class ReceiverProbeTests
{
    [Fact]
    public void AcerStatusReplyWithItsChecksumGivesTheLevelTheEntryReportsAndABadSumGivesNone()
    {
        Assert.IsType<BluetoothPlugins.HidBatteryProvider>(new BluetoothPlugins.BatteryPlugin().CreateBatteryProvider());
        // Without report ids: a leading 0, then AA 30 01 <sum> 38 01 01 01 <level>, the sum
        // being the low byte of body bytes 4..63.
        byte[] reply = new byte[65];
        // The body starts at byte 1, behind the leading 0, and reply byte 4 holds the sum, which
        // is filled in next.
        new byte[] { 0xAA, 0x30, 1, 0, 56, 1, 1, 1, 80 }.CopyTo(reply, 1);
        // Body bytes 4 to 8 are 56, 1, 1, 1 and 80, and the rest are zero, so the sum is 139.
        reply[4] = 56 + 1 + 1 + 1 + 80;
        long now = 0;
        // The prober gets one no-op writer and one reader without report ids that returns the same
        // reply every time. The clock advances 500 per call.
        bool Probe(out int level) => Localization2.DeviceProber.ProbeDevices(
            [() => { }], [new Localization2.DeviceProber.ReaderDescriptor(false, _ => reply)],
            () => now += 500, () => { }, CancellationToken.None, (_, _, _) => { }, (_, _, _, _, _) => { },
            out _, out _, out level);

        Assert.True(Probe(out int level));
        var entry = new Localization2.DeviceEntry("key", "acer:key");
        var context = new ProviderContextDouble();
        // Confirming with the probed level upserts the entry's id with 80.
        entry.Confirm(context, level);
        Assert.Equal(("acer:key", 80), (context.Upserts[0].DeviceId, context.Upserts[0].Battery));
        // A confirmed receiver that stops answering is shown without a level.
        entry.Disconnect(context);
        Assert.Equal(-1, context.Upserts[1].Battery);

        // Flipping the sum's low bit gives 138, which fails the check, so probing finds nothing
        // and level is -1.
        reply[4] ^= 1;
        Assert.False(Probe(out level));
        Assert.Equal(-1, level);
    }

    [Fact]
    public void RogMouseReplyGivesLevelAndChargingAndTheSyncFrameMeansAsleep()
    {
        Assert.IsType<Plugins.BatteryProvider>(new Plugins.HeadsetPlugin().CreateBatteryProvider());
        // A mouse is opened with its report id (2): query 02 12 01, level at 6, charging at 9.
        byte[] reply = new byte[64];
        // The reply has level 77 at byte 6 and charging 1 at byte 9.
        reply[0] = 2; reply[1] = 0x12; reply[2] = 0x01; reply[6] = 77; reply[9] = 1;
        var mouse = new DeviceDouble(0x1A00, reply);
        using (var connection = HidBatteryConnection.Create(mouse, (byte)2, "mouse"))
        {
            Assert.Equal(new BatteryStatus4(77, true, false), connection.ReadBatteryStatus());
        }
        // Reading writes exactly one query.
        Assert.Equal(new byte[] { 2, 0x12, 0x01 }, Assert.Single(mouse.Written));

        // Under report id 0 the level stands at byte 11.
        reply[0] = 0; reply[11] = 55;
        // Byte 6 still holds 77 but is passed over in favour of byte 11.
        using (var connection = HidBatteryConnection.Create(new DeviceDouble(0x1A00, reply), (byte)2, "mouse"))
        {
            Assert.Equal(new BatteryStatus4(55, true, false), connection.ReadBatteryStatus());
        }

        // The three-byte frame 02 FF AA gives no level, not charging, and sleeping.
        using (var connection = HidBatteryConnection.Create(new DeviceDouble(0x1A00, [2, 0xFF, 0xAA]), (byte)2, "mouse"))
        {
            Assert.Equal(new BatteryStatus4(-1, false, true), connection.ReadBatteryStatus());
        }
    }

    [Fact]
    public void RogSplitBatteryProductGivesEachSideAndTheLowerAsItsLevel()
    {
        // CC 12 12 .. .. left right case; a side above 100 refuses the reply.
        byte[] reply = [0xCC, 0x12, 0x12, 0, 0, 60, 40, 90];
        // This product is opened without a report id. The reply holds left 60 at byte 5, right 40
        // at byte 6 and case 90 at byte 7.
        using (var connection = HidBatteryConnection.Create(new DeviceDouble(0x1CAC, reply), "buds"))
        {
            BatteryStatus4? status = connection.ReadBatteryStatus();
            // Percent is the lower side, min(60, 40) = 40; the case level is reported but does not
            // enter into it.
            Assert.Equal((40, 60, 40, 90, false, false), (status!.Value.Percent, status.Value.LeftBattery, status.Value.RightBattery, status.Value.CaseBattery, status.Value.IsSleeping, status.Value.IsCharging));
        }

        // A right side of 101 refuses the whole reply.
        reply[6] = 101;
        using (var connection = HidBatteryConnection.Create(new DeviceDouble(0x1CAC, reply), "buds"))
        {
            Assert.Null(connection.ReadBatteryStatus());
        }
    }

    /// <summary>A HID device whose stream records writes and answers reads from a queue.</summary>
    private sealed class DeviceDouble(int productId, params byte[][] replies) : HidDevice
    {
        public readonly List<byte[]> Written = new();
        public readonly Queue<byte[]> Replies = new(replies);
        /// <summary>
        /// The device poses as vendor 0x0B05 with 64-byte reports of every kind.
        /// </summary>
        public override string DevicePath => "hid#vid_0b05";
        public override int VendorID => 0x0B05;
        public override int ProductID => productId;
        public override int ReleaseNumberBcd => 0;
        public override int GetMaxInputReportLength() => 64;
        public override int GetMaxOutputReportLength() => 64;
        public override int GetMaxFeatureReportLength() => 64;
        public override string GetFileSystemName() => DevicePath;
        public override string GetFriendlyName() => "double";
        /// <summary>
        /// Opening builds a StreamDouble bound to this device, which holds the written frames and
        /// the reply queue.
        /// </summary>
        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new StreamDouble(this);
    }

    private sealed class StreamDouble(DeviceDouble device) : HidStream(device)
    {
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }
        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// Records a copy of the written range on the device.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => device.Written.Add(buffer[offset..(offset + count)]);
        public override int Read(byte[] buffer, int offset, int count)
        {
            // An empty reply queue reads as a timeout.
            if (!device.Replies.TryDequeue(out byte[]? reply)) throw new TimeoutException();
            // The whole reply is copied regardless of count, and its own length is returned.
            reply.CopyTo(buffer, offset);
            return reply.Length;
        }
    }
}
