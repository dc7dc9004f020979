using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using UsbCapture;

namespace EasyBluetooth.Views;

/// <summary>
/// One USBPcap root hub interface as USBPcapCMD --extcap-interfaces lists it.
/// </summary>
internal sealed class UsbPcapInterfaceItem(string interfaceName, string readableName)
{
    public string InterfaceName { get; } = interfaceName;

    /// <summary>
    /// The last path segment, for example "USBPcap1" for "\\.\USBPcap1".
    /// </summary>
    public string ShortName => InterfaceName.Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? InterfaceName;

    public string DisplayName => string.IsNullOrWhiteSpace(readableName) ? ShortName : readableName;

    public override string ToString() => DisplayName;
}

/// <summary>
/// One device attached to a USBPcap interface; VID and PID are null when the listing does not name them.
/// </summary>
internal sealed record DeviceSnapshotItem(string InterfaceName, int Address, string? Vid, string? Pid)
{
    /// <summary>
    /// The devices of the second snapshot that the first one lacks (same interface, address, VID and
    /// PID, compared ignoring case), in the second snapshot's order.
    /// </summary>
    public static List<DeviceSnapshotItem> FindAdded(IEnumerable<DeviceSnapshotItem> before, IEnumerable<DeviceSnapshotItem> after)
    {
        var known = new HashSet<string>(before.Select(Key), StringComparer.OrdinalIgnoreCase);
        return after.Where(item => !known.Contains(Key(item))).ToList();
    }

    private static string Key(DeviceSnapshotItem item) => $"{item.InterfaceName}|{item.Address}|{item.Vid}|{item.Pid}";
}

/// <summary>
/// Decodes one captured USBPcap record (USBPCAP_BUFFER_PACKET_HEADER, little-endian, then the
/// transfer data) into a packet row.
/// </summary>
internal static class PacketDecoder
{
    private const int BaseHeaderLength = 27;

    public static UsbPacket DecodePacket(CapturedPacket raw)
    {
        byte[] bytes = raw.PacketData;
        if (bytes.Length < BaseHeaderLength)
        {
            throw new FormatException($"USBPcap record {raw.Number} is {bytes.Length} bytes, shorter than its {BaseHeaderLength}-byte header.");
        }

        ReadOnlySpan<byte> span = bytes;
        ushort headerLength = BinaryPrimitives.ReadUInt16LittleEndian(span);
        ulong irpId = BinaryPrimitives.ReadUInt64LittleEndian(span[2..]);
        uint status = BinaryPrimitives.ReadUInt32LittleEndian(span[10..]);
        ushort function = BinaryPrimitives.ReadUInt16LittleEndian(span[14..]);
        byte info = span[16];
        ushort bus = BinaryPrimitives.ReadUInt16LittleEndian(span[17..]);
        ushort device = BinaryPrimitives.ReadUInt16LittleEndian(span[19..]);
        byte endpoint = span[21];
        byte transfer = span[22];
        int dataLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[23..]);
        if (headerLength < BaseHeaderLength || headerLength > bytes.Length)
        {
            throw new FormatException($"USBPcap record {raw.Number} names a header of {headerLength} bytes in {bytes.Length}.");
        }

        // Info bit 0 set: the record travels from the device (PDO) up to the host (FDO).
        bool fromDevice = (info & 0x01) != 0;
        string deviceAddress = $"{bus}.{device}.{endpoint & 0x0F}";
        string transferName = transfer switch
        {
            0 => "URB_ISOCHRONOUS",
            1 => "URB_INTERRUPT",
            2 => "URB_CONTROL",
            3 => "URB_BULK",
            _ => "URB_UNKNOWN"
        };
        string direction = (endpoint & 0x80) != 0 ? "in" : "out";

        byte[] payload = bytes[headerLength..];
        byte? stage = transfer == 2 && headerLength > BaseHeaderLength ? span[BaseHeaderLength] : null;
        byte? bmRequestType = null;
        byte? bRequest = null;
        ushort? wValue = null;
        ushort? wIndex = null;
        ushort? wLength = null;
        byte[] transferData = payload;
        byte[] dataFragment = Array.Empty<byte>();
        // The setup stage carries the 8-byte setup packet first; any bytes after it are a data fragment.
        if (stage == 0 && payload.Length >= 8)
        {
            bmRequestType = payload[0];
            bRequest = payload[1];
            wValue = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(2));
            wIndex = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(4));
            wLength = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(6));
            transferData = Array.Empty<byte>();
            dataFragment = payload[8..];
        }

        return new UsbPacket
        {
            FrameNumber = raw.Number,
            Timestamp = raw.Timestamp,
            TimeSeconds = raw.RelativeSeconds,
            Source = fromDevice ? deviceAddress : "host",
            Destination = fromDevice ? "host" : deviceAddress,
            Protocol = "USB",
            Length = raw.OriginalLength,
            Info = $"{transferName} {direction}",
            HeaderLength = headerLength,
            IrpId = irpId,
            Status = status,
            Function = function,
            InfoByte = info,
            Bus = bus,
            Device = device,
            EndpointAddress = endpoint,
            Transfer = transfer,
            TransferName = transferName,
            Direction = direction,
            ControlStage = stage,
            ControlStageName = stage switch
            {
                0 => "Setup",
                1 => "Data",
                2 => "Status",
                3 => "Complete",
                null => string.Empty,
                _ => "Unknown"
            },
            BmRequestType = bmRequestType,
            BRequest = bRequest,
            WValue = wValue,
            WIndex = wIndex,
            WLength = wLength,
            CapturedLength = raw.CapturedLength,
            DataLength = dataLength,
            PacketBytes = bytes,
            TransferData = transferData,
            DataFragment = dataFragment
        };
    }
}
