/*
 * Validates a status record and unpacks its fields into a BatteryStatusPacket, reporting failure
 * as text rather than an exception.
 */
using System;

namespace UsbCapture;

internal static class PacketParser
{
    /// <summary>
    /// Byte 10 is the highest index read, so shorter records are rejected; extra bytes are ignored.
    /// </summary>
    public const int HeaderLength = 11;
    public const byte ExpectedVersion = 0x07;

    public static bool TryParse(
        ReadOnlySpan<byte> statusRecord,
        out BatteryStatusPacket result,
        out string? error)
    {
        result = default;
        error = null;
        if (statusRecord.Length < HeaderLength)
        {
            error = $"expected at least {HeaderLength} bytes, got {statusRecord.Length}";
            return false;
        }

        if (statusRecord[0] != ExpectedVersion)
        {
            error = $"invalid AirPods paring line, must start with 0x{ExpectedVersion:X2}";
            return false;
        }

        // Little-endian: bytes 0x12 at index 3 and 0x34 at index 4 give 0x3412.
        ushort modelId = (ushort)(statusRecord[4] << 8 | statusRecord[3]);
        int left = (statusRecord[6] & 0xF0) >> 4;
        int right = statusRecord[6] & 0xF;
        int caseRaw = statusRecord[7] & 0xF;
        int chargeStatus = (statusRecord[7] & 0xF0) >> 4;
        // When bit 1 is set, the byte-6 nibbles swap: 0x8A gives left 10 and right 8.
        bool isFlipped = (statusRecord[10] & 0b10) != 0;

        result = new BatteryStatusPacket(
            modelId,
            isFlipped ? right : left,
            isFlipped ? left : right,
            caseRaw,
            chargeStatus,
            isFlipped);
        return true;
    }
}
