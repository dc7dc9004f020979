/*
 * Describes the device's vendor report protocol, matching the device by IDs and path and checking
 * its HID descriptor for the vendor collection. Request frames are built and response frames are
 * parsed here. A frame is 65 bytes: byte 0 is the report-ID slot and stays zero, and the message
 * starts at byte 1. The message has a 9-byte prefix with a little-endian payload length at offset
 * 7, then opcode/length/data items, then a big-endian CRC-16 (polynomial 0x1021, initial 0xFFFF)
 * over prefix and payload.
 */
using System;
using System.Buffers.Binary;
using HidSharp;
using HidSharp.Reports;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Devices2;

/// <summary>
/// Протокол Dradetec 2.4G: VID 0x3654, PID 0x6901, отчёты без report ID длиной 65 байт.
/// Использует коллекцию 0xFF02/0x0002; пакет содержит заголовок, TLV-payload и CRC-CCITT.
/// </summary>
internal static class ReportProtocol
{
    public const string PluginKey = "dradetec-2.4g-plugin";
    public const string DeviceDisplayName = "DRADETEC SHADOW";
    public const string ShadowIdentifier = "dradetec-shadow";

    public const string UsbVidPid = "3654:6901";
    public const ushort VendorId = 0x3654;
    public const ushort ProductId = 0x6901;
    public const int ReportLength = 65;
    /// <summary>
    /// Usage page in the high 16 bits and usage in the low 16, the combined form in which HidSharp
    /// returns usages.
    /// </summary>
    internal const uint VendorUsagePage = 0xFF020002;

    private const int MessagePrefixLength = 9;
    private const int CrcLength = 2;

    public static bool IsSupportedDevice(int vendorId, int productId, string devicePath)
    {
        // Matching IDs are not enough; the path must also contain one of the two ID spellings or
        // end with the fixed wireless suffix.
        return vendorId == VendorId
            && productId == ProductId
            && (devicePath.Contains(UsbVidPid, StringComparison.OrdinalIgnoreCase)
                || devicePath.Contains(@"VID_3654&PID_6901", StringComparison.OrdinalIgnoreCase)
                || devicePath.EndsWith("#dradetecwireless#1", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ищет коллекцию 0xFF02/0x0002 с input- и output-отчётами длиной 65 байт.
    /// </summary>
    public static bool HasVendorUsageItem(ReportDescriptor descriptor)
    {
        // Descriptors that use report IDs are rejected, because frames here put the message
        // directly after a zero byte 0.
        if (descriptor.ReportsUseID)
        {
            return false;
        }

        // The vendor usage, the input report and the output report must all belong to the same
        // device item.
        return descriptor.DeviceItems.Any(item =>
            item.Usages.GetAllValues().Contains(VendorUsagePage)
            && item.Reports.Any(report =>
                IsReportShape(report, ReportType.Input))
            && item.Reports.Any(report =>
                IsReportShape(report, ReportType.Output)));
    }

    private static bool IsReportShape(Report report, ReportType reportType)
    {
        return report.ReportType == reportType
            && report.ReportID == 0
            && report.Length == ReportLength;
    }

    public static byte[] BuildRequest(byte reportType)
    {
        byte[] packet = new byte[ReportLength];
        // Byte 0 stays zero as the report-ID slot; the 11 header bytes and the 2 CRC bytes fill
        // bytes 1 to 13, and the rest is zero padding.
        Span<byte> remaining = packet.AsSpan(1);
        ReadOnlySpan<byte> header =
        [
            0xFE, reportType, 0x10, 0x00,
            0x01, 0x00, 0x01, 0x02,
            0x00, 0x01, 0x00,
        ];

        header.CopyTo(remaining);
        // The CRC covers only the header, not byte 0 or the padding, and is stored big-endian
        // right after it.
        BinaryPrimitives.WriteUInt16BigEndian(remaining[header.Length..], CalculateCrc(header));
        return packet;
    }

    public static bool IsReportFrame(ReadOnlySpan<byte> packet)
    {
        // Byte 2 is not checked here, so frames for any report type pass; ParseBatteryReport
        // compares it separately.
        return packet.Length >= 6
            && packet[0] == 0x00
            && packet[1] == 0xFE
            && packet[3] == 0x10
            && packet[4] == 0x00
            && packet[5] == 0x02;
    }

    public static BatteryReading? ParseBatteryReport(ReadOnlySpan<byte> packet, byte requestedReportType)
    {
        if (packet.Length != ReportLength
            || !IsReportFrame(packet)
            || packet[2] != requestedReportType)
        {
            return null;
        }

        ReadOnlySpan<byte> message = packet[1..];
        int dataLength = BinaryPrimitives.ReadUInt16LittleEndian(message[7..]);
        // Example: a data length of 3 gives payloadEnd 12, the CRC sits at message[12..13], and 14
        // must fit within the 64-byte message.
        int payloadEnd = MessagePrefixLength + dataLength;
        if (message[5] != 0x00
            || message[6] > 0x01
            || payloadEnd + 2 > message.Length)
        {
            return null;
        }

        // CRC проверяет заголовок и payload без байта report ID.
        ushort calculatedCrc = CalculateCrc(message[..payloadEnd]);
        ushort storedCrc = BinaryPrimitives.ReadUInt16BigEndian(message[payloadEnd..]);
        if (calculatedCrc != storedCrc)
        {
            return null;
        }

        BatteryReading? result = null;
        int payloadOffset = MessagePrefixLength;
        while (payloadOffset < payloadEnd)
        {
            int opcode = message[payloadOffset];
            int itemDataOffset = payloadOffset + 2;
            // Each item needs its opcode and length bytes inside the payload, otherwise the whole
            // frame is rejected.
            if (itemDataOffset > payloadEnd)
            {
                return null;
            }

            int itemLength = message[payloadOffset + 1];
            if (itemLength > payloadEnd - itemDataOffset)
            {
                return null;
            }

            if (opcode == 0x01)
            {
                // A second battery item, a length other than 1, or a percentage above 100 in the
                // low seven bits rejects the frame rather than choosing one value.
                if (itemLength != 1 || result != null || (message[itemDataOffset] & 0x7F) > 100)
                {
                    return null;
                }

                // The offset is shifted by one because message starts at packet[1], so
                // ReportOffset indexes the full input packet.
                result = new BatteryReading(message[itemDataOffset], itemDataOffset + 1);
            }

            // Items with other opcodes are skipped by their declared length.
            payloadOffset = itemDataOffset + itemLength;
        }

        // A valid frame without a battery item still yields null.
        return result;
    }

    private static ushort CalculateCrc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (byte value in data)
        {
            crc ^= (ushort)(value << 8);
            for (int bit = 0; bit < 8; bit++)
            {
                // Shifts out one bit at a time MSB-first and XORs in 0x1021 whenever the top bit
                // was set.
                crc = (ushort)((crc << 1) ^ ((crc & 0x8000) != 0 ? 0x1021 : 0));
            }
        }

        return crc;
    }
}
