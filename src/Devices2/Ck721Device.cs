/*
 * Identifies the keyboard by vendor and product id, builds the fixed probe packet written to it,
 * and parses its battery reply. TryParseResponse accepts a reply whose preamble starts at byte 0,
 * or at byte 1 after a leading zero.
 */
using System;

namespace Devices2;

internal static class Ck721Device
{
    public const int VendorId = 0x2516;
    public const ushort ProductId = 0x0183;
    public const string DeviceName = "COOLER MASTER CK721";
    public const string HardwareId = "2516:0183";
    public const string StableKey = "coolermaster-ck721";
    public const int DefaultTimeout = 3_000;

    public static bool IsCkDevice(int vendorId, int productId)
    {
        return vendorId == VendorId && productId == ProductId;
    }

    /// <summary>
    /// The packet is 33 bytes, all zero except bytes 1 and 2. The length matches the provider's
    /// filter for output reports of at least 33 bytes.
    /// </summary>
    public static byte[] BuildProbePacket()
    {
        byte[] query = new byte[33];
        query[1] = 0x18;
        query[2] = 0x81;
        return query;
    }

    public static bool TryParseResponse(
        ReadOnlySpan<byte> response,
        out int batteryLevel,
        out bool isCharging,
        out int preambleOffset)
    {
        batteryLevel = -1;
        isCharging = false;
        preambleOffset = -1;
        // Offset 1 is tried only when byte 0 is zero. Example: 00 01 86 81 40 80 fails at offset
        // 0. At offset 1 it gives level 0x40 = 64, and charging because byte 5 is 0x80. A level
        // above 100, or a flag byte other than 0x00 or 0x80, rejects that offset.
        for (int offset = 0; offset <= 1; offset++)
        {
            if (offset == 1 && (response.Length == 0 || response[0] != 0))
            {
                continue;
            }

            bool validPreamble = response.Length >= offset + 5 &&
                response[offset] == 0x01 &&
                response[offset + 1] == 0x86 &&
                response[offset + 2] == 0x81 &&
                response[offset + 3] <= 100 &&
                response[offset + 4] is 0x00 or 0x80;
            if (!validPreamble)
            {
                continue;
            }

            batteryLevel = response[offset + 3];
            isCharging = response[offset + 4] == 0x80;
            preambleOffset = offset;
            return true;
        }

        return false;
    }
}
