using System;

namespace App.Codecs;

/// <summary>Builds request reports and reads the reply reports of the headset protocol. Pure; no parameter mutates.</summary>
internal static class PacketCodec
{
    /// <summary>Vendor id of the cloud (wireless) module.</summary>
    public const int CloudVendorId = 12994;

    /// <summary>
    /// Length of an output report; callers pass the transport's output length, which may differ
    /// from this.
    /// </summary>
    public const int RequestLength = 39;

    public const int WiredProductId = 36;

    /// <summary>Length of a reply report.</summary>
    public const int ReportLength = 32;

    public const int ResponseTimeoutMs = 3000;

    /// <summary>Builds an output report with report id 14 in byte 0 and the command id in byte 1; the rest is zero-filled.</summary>
    public static byte[] BuildRequest(byte command, bool wired, int length)
    {
        // Wired output reports must hold a full reply-length frame; wireless ones need only 16
        // bytes, so a shorter buffer is rejected before allocation.
        int required = wired ? ReportLength : 16;
        if (length < required)
            throw new ArgumentOutOfRangeException(nameof(length));
        // Only the four commands this protocol uses are accepted; any other id throws rather than
        // sending an unknown request.
        switch (command)
        {
            case 32:
            case 33:
            case 45:
            case 97:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(command));
        }
        byte[] report = new byte[length];
        report[0] = 14;
        report[1] = command;
        return report;
    }

    /// <summary>True iff <paramref name="report"/> is a full-length report with id 14 and byte 1 == <paramref name="command"/>.</summary>
    public static bool IsResponseTo(System.ReadOnlySpan<byte> report, byte command)
        => report.Length == ReportLength && report[0] == 14 && report[1] == command;

    /// <summary>Reads the two big-endian values at [14..18) and [18..20) of a matched reply.</summary>
    public static bool TryParseResponse(System.ReadOnlySpan<byte> report, byte command, out uint firmwareId, out ushort productId)
    {
        // Outputs are zeroed first so a rejected report never leaves partial values behind.
        firmwareId = 0; productId = 0;
        if(!IsResponseTo(report, command)) return false;
        firmwareId = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(report.Slice(14, 4));
        productId  = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(report.Slice(18, 2));
        return true;
    }

    /// <summary>Reads a device reply (command 45): resolves the model and the unit id (0 when the wire holds 0 or 0xFFFFFFFF).</summary>
    public static bool TryParseDevice(System.ReadOnlySpan<byte> report, out DeviceModel2? model, out uint UnitID)
    {
        model = null; UnitID = 0; 
        if(!IsResponseTo(report, 45)) return false;

        // Two little-endian halves are packed high then low, so bytes 8..10 end up in the upper 16
        // bits; for example 0x1234 and 0x5678 give 0x12345678.
        uint vidpidPacked = (uint)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(report.Slice(8, 2)) << 16
                         | System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(report.Slice(10, 2));
        model = DeviceRegistry.FindCloudByFirmware(vidpidPacked, System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(report.Slice(12, 2)));

        // The unit id is little-endian even though neighbouring fields are big-endian.
        UnitID = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report.Slice(2, 4));
        if(UnitID == 0u || UnitID == uint.MaxValue)
            UnitID = 0u;
        // A well-formed reply whose ids match no registered model still yields false, though the
        // unit id is already set.
        return model is not null;
    }

    /// <summary>Reads a battery reply (command 32). <paramref name="percent"/> is −1 (unknown) when offline or above 100.</summary>
    public static bool TryParseBattery(System.ReadOnlySpan<byte> report, out int percent, out bool charging, out bool online)
    {
        percent = -1; charging = online = false;
        if(!IsResponseTo(report, 32)) return false;

        // Bit 7 of byte 9 marks the link as up; bit 7 of byte 8 marks charging and its low seven
        // bits carry the level.
        online   = (report[9] & 0x80) != 0;
        charging = (report[8] & 0x80) != 0;
        int raw = report[8] & 0x7F;
        // A level above 100 or an offline link leaves percent at -1 while still returning true.
        if(raw <= 100 && online) percent = raw;
        return true;
    }
}
