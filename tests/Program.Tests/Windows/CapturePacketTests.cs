/*
 * Builds USBPcap packet records by hand and checks how PacketDecoder.DecodePacket turns them into
 * rows. Endpoint and direction become source and destination, control setup data is split into its
 * fields, and short or inconsistent headers raise FormatException. The last test checks
 * DeviceSnapshotItem.FindAdded.
 */
using System.Buffers.Binary;
using EasyBluetooth.Views;
using UsbCapture;
using Xunit;

namespace Program.Tests.Windows;

public class CapturePacketTests
{
    /// <summary>A USBPcap record: the 27-byte header (plus the stage byte for control transfers), then the data.</summary>
    private static byte[] Record(byte info, byte endpoint, byte transfer, byte[] data, byte? stage = null)
    {
        // The header holds its length at offset 0, the IRP id at 2, the function at 14, the info
        // at 16, bus 1 at 17, device 5 at 19, the endpoint at 21, the transfer type at 22 and the
        // data length at 23, all little-endian. The status at 10 stays zero.
        int headerLength = stage.HasValue ? 28 : 27;
        var bytes = new byte[headerLength + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, (ushort)headerLength);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(2), 0xFFFF0001);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(14), 0x0009);
        bytes[16] = info;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(17), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(19), 5);
        bytes[21] = endpoint;
        bytes[22] = transfer;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(23), (uint)data.Length);
        if (stage.HasValue) bytes[27] = stage.Value;
        data.CopyTo(bytes, headerLength);
        return bytes;
    }

    private static CapturedPacket Captured(byte[] data) => new() { Number = 7, RelativeSeconds = 1.5, CapturedLength = data.Length, OriginalLength = data.Length, PacketData = data };

    [Fact]
    public void InterruptInFromTheDeviceBecomesARowWithItsData()
    {
        // Info 1 marks a transfer from the device, and endpoint 0x81 is endpoint 1 on bus 1,
        // device 5. That gives source 1.5.1 and direction in.
        var row = PacketDecoder.DecodePacket(Captured(Record(info: 1, endpoint: 0x81, transfer: 1, [0x05, 0x64])));

        Assert.Equal(7, row.FrameNumber);
        Assert.Equal("1.5.1", row.Source);
        Assert.Equal("host", row.Destination);
        Assert.Equal("URB_INTERRUPT", row.TransferName);
        Assert.Equal("in", row.Direction);
        Assert.Equal(new byte[] { 0x05, 0x64 }, row.TransferData);
        Assert.Null(row.ControlStage);
        Assert.Equal(0xFFFF0001UL, row.IrpId);
    }

    [Fact]
    public void ControlSetupStageIsSplitIntoTheSetupFieldsAndTheFragment()
    {
        byte[] setup = [0x21, 0x09, 0x00, 0x03, 0x02, 0x00, 0x40, 0x00, 0xAA];
        // Info 0 means the transfer goes to the device, at endpoint 0. The first eight bytes are
        // the setup packet in little-endian words, so 00 03 is wValue 0x0300 and 40 00 is wLength
        // 0x40; the ninth byte is left over as the fragment.
        var row = PacketDecoder.DecodePacket(Captured(Record(info: 0, endpoint: 0x00, transfer: 2, setup, stage: 0)));

        Assert.Equal("host", row.Source);
        Assert.Equal("1.5.0", row.Destination);
        Assert.Equal((byte)0x21, row.BmRequestType);
        Assert.Equal((byte)0x09, row.BRequest);
        Assert.Equal((ushort)0x0300, row.WValue);
        Assert.Equal((ushort)2, row.WIndex);
        Assert.Equal((ushort)0x40, row.WLength);
        Assert.Equal(new byte[] { 0xAA }, row.DataFragment);
        Assert.Empty(row.TransferData);
        Assert.Equal("Setup", row.ControlStageName);
    }

    [Fact]
    public void RecordShorterThanItsHeaderIsRefused()
    {
        // Twenty bytes cannot hold the 27-byte header.
        Assert.Throws<FormatException>(() => PacketDecoder.DecodePacket(Captured(new byte[20])));
        byte[] lying = Record(0, 0x81, 1, []);
        // The header now claims 40 bytes, while the record holds only 27.
        BinaryPrimitives.WriteUInt16LittleEndian(lying, 40);
        Assert.Throws<FormatException>(() => PacketDecoder.DecodePacket(Captured(lying)));
    }

    [Fact]
    public void SnapshotDiffKeepsOnlyDevicesTheFirstSnapshotLacks()
    {
        List<DeviceSnapshotItem> before = [new(@"\\.\USBPcap1", 2, "046D", "C52B"), new(@"\\.\USBPcap1", 3, null, null)];
        List<DeviceSnapshotItem> after = [new(@"\\.\usbpcap1", 2, "046d", "c52b"), new(@"\\.\USBPcap1", 3, "1532", "00A4"), new(@"\\.\USBPcap2", 2, "046D", "C52B")];

        // Paths and ids compare without regard to case. Device 3 counts as added because its ids
        // went from null to known, and USBPcap2 is a new path.
        Assert.Equal([after[1], after[2]], DeviceSnapshotItem.FindAdded(before, after));
        // With the lists reversed, before's first item matches after's first item, so nothing is
        // added.
        Assert.Empty(DeviceSnapshotItem.FindAdded(after, before.Take(1)));
    }
}
