using System;
using System.Text;

namespace DeviceProtocol3;

/// <summary>
/// Builds a device identifier from the HID++ 2.0 device information (0x0003) replies: the serial
/// number when the device gave one, else the 4-byte unit id at offsets 1-4 of the info reply.
/// </summary>
internal static class IdentifierFormatter
{
    internal static string FormatIdentifier(ReadOnlySpan<byte> info, ReadOnlySpan<byte> serial)
    {
        string text = Encoding.ASCII.GetString(serial).Trim('\0', ' ');
        if (text.Length > 0)
        {
            return text;
        }
        return info.Length >= 5 ? Convert.ToHexString(info.Slice(1, 4)) : string.Empty;
    }
}
