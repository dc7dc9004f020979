/*
 * Holds the fixed identifiers, limits and byte layout of a 32-byte controller report protocol.
 * BuildInitCommand makes the outgoing command frame. TryParseResponse checks a reply's length and
 * leading bytes, then turns the byte at offset 12 into a percentage according to the mode byte at
 * offset 7. TryIdentify runs a stricter header check and builds a DeviceIdentity2 from the model
 * byte and a byte-reversed serial. The other helpers compare vendor and product ids or choose
 * display text.
 */
using System;
using Localization;

namespace Devices;

internal static class PacketCodec
{
    public const int OctopusVendorId = 1204;
    public const ushort OctopusProductId = 9234;
    public const int DirewolfVendorId = 1118;
    public const ushort DirewolfProductId = 654;
    public const string Octopus4Name = "Flydigi Octopus 4";
    public const string ApexDeviceName = "Controller (Flydigi APEX4 HSH Wireless)";
    public const string Direwolf4Name = "Flydigi Direwolf 4";
    public const int ApexVendorId = 14295;
    public const ushort ApexProductId = 9473;
    public const string Octopus5Name = "Flydigi Octopus 5 / 飞智八爪鱼 5";
    public const string Generic24GName = "Flydigi 2.4G Device";
    /// <summary>
    /// Outgoing frames have this length; replies need only MinResponseLength bytes, because offset
    /// 12 is the last byte TryParseResponse reads.
    /// </summary>
    public const int FrameLength = 32;
    public const int MinResponseLength = 13;
    public const int PollIntervalMs = 250;
    public const int DefaultTimeoutMs = 1000;
    public const int RetryDelayMs = 50;
    public const int TypeOffset = 7;
    public const byte ModeTwoCode = 2;
    public const byte ModeOneCode = 1;
    public const int ValueOffset = 12;
    public const byte MinValueOne = 1;
    public const byte MaxValueTwo = 5;
    public const byte MinValueTwo = 1;
    public const byte MaxValueOne = 37;

    public static bool IsApexDevice(int vendorId, int productId)
    {
        return vendorId == ApexVendorId && productId == ApexProductId;
    }

    /// <summary>
    /// Only the first six bytes are set; the remaining bytes of the 32 stay zero.
    /// </summary>
    public static byte[] BuildInitCommand()
    {
        byte[] command = new byte[FrameLength];
        command[0] = 3;
        command[1] = 90;
        command[2] = 165;
        command[3] = 1;
        command[4] = 2;
        command[5] = 3;
        return command;
    }

    /// <summary>
    /// The outputs are reset first. On a false return, error gives the reason and percentage stays
    /// 0, but rawValue and charging may already hold the read byte and the mode-1 flag. The length
    /// argument, not buffer.Length, is checked, so callers pass the count actually received.
    /// </summary>
    public static bool TryParseResponse(byte[] buffer, int length, out int percentage, out byte rawValue, out bool charging, out string error)
    {
        percentage = 0;
        rawValue = 0;
        charging = false;
        error = string.Empty;

        if (length < MinResponseLength)
        {
            error = $"{StringTable.ResponseTooShortPrefix()}{MinResponseLength}{StringTable.ResponseTooShortMiddle()}{length}";
            return false;
        }

        if (buffer[0] != 4 || buffer[1] != 90 || buffer[2] != 165 || buffer[3] != 1)
        {
            error = StringTable.InvalidResponseHeader();
            return false;
        }

        byte mode = buffer[TypeOffset];
        rawValue = buffer[ValueOffset];

        // Mode 2 accepts 1 to 5 and multiplies by 20: raw 3 gives 60, raw 5 gives 100.
        if (mode == ModeTwoCode)
        {
            if (rawValue < MinValueTwo || rawValue > MaxValueTwo)
            {
                error = $"{StringTable.WiredLevelOutOfRangePrefix()}{MinValueTwo.ToString(StringTable.ByteFormat())}{StringTable.RangeSeparator()}{MaxValueTwo.ToString(StringTable.ByteFormat())}{StringTable.ActualValueSeparator()}{rawValue.ToString(StringTable.ByteFormat())}";
                return false;
            }

            percentage = rawValue * 20;
            return true;
        }

        if (mode == ModeOneCode)
        {
            // Set before validation, so a rejected mode-1 frame still leaves charging true.
            charging = true;
            // The upper bound 37 is 0x25, the highest packed value that decodes to 25.
            if (rawValue < MinValueOne || rawValue > MaxValueOne)
            {
                error = $"{StringTable.WirelessLevelOutOfRangePrefix()}{MinValueOne.ToString(StringTable.ByteFormat())}{StringTable.RangeSeparator()}{MaxValueOne.ToString(StringTable.ByteFormat())}{StringTable.ActualValueSeparator()}{rawValue.ToString(StringTable.ByteFormat())}";
                return false;
            }

            // Packed decimal: 0x19 (25) decodes to 19, giving 76 percent. 0x1A fails because its
            // low nibble is above 9, and 0 is already stopped by the range check, so results run
            // from 4 to 100.
            if (!TryDecodeBcd(rawValue, out int level) || level < 1 || level > 25)
            {
                error = $"{StringTable.InvalidBcdLevelPrefix()}{rawValue.ToString(StringTable.ByteFormat())}";
                return false;
            }

            percentage = level * 4;
            return true;
        }

        error = $"{StringTable.UnknownModePrefix()}{TypeOffset}{StringTable.ModeExpectedSeparator()}{ModeTwoCode.ToString(StringTable.ByteFormat())}{StringTable.ModeAlternativeSeparator()}{ModeOneCode.ToString(StringTable.ByteFormat())}{StringTable.ActualValueSeparator()}{mode.ToString(StringTable.ByteFormat())}";
        return false;
    }

    public static string DescribeFlag(bool charging)
    {
        if (!charging)
        {
            return StringTable.NotChargingText();
        }

        return StringTable.ChargingText();
    }

    public static int GetMaxRetries()
    {
        return 100;
    }

    /// <summary>
    /// Treats the high and low nibbles as two decimal digits; a nibble above 9 makes the byte
    /// undecodable.
    /// </summary>
    private static bool TryDecodeBcd(byte value, out int decoded)
    {
        int tens = value >> 4 & 15;
        int ones = value & 15;
        if (tens > 9 || ones > 9)
        {
            decoded = 0;
            return false;
        }

        decoded = tens * 10 + ones;
        return true;
    }

    public static bool IsApexProduct(int productId)
    {
        return productId == ApexProductId;
    }

    /// <summary>
    /// Stricter than TryParseResponse: byte 4 must also be non-zero and byte 5 zero.
    /// </summary>
    public static bool IsValidHeader(ReadOnlySpan<byte> frame)
    {
        return frame.Length >= MinResponseLength && frame[0] == 4 && frame[1] == 90 && frame[2] == 165 && frame[3] == 1 && frame[4] > 0 && frame[5] == 0;
    }

    /// <summary>
    /// The model comes from byte 6 and its code must equal the table's expected code. The serial is
    /// bytes 8 to 11 in reverse order as uppercase hex, so bytes 01 02 03 04 give "04030201". A
    /// candidate whose ToKey returns null is rejected and identity stays null.
    /// </summary>
    public static bool TryIdentify(ReadOnlySpan<byte> frame, out DeviceIdentity2? identity)
    {
        identity = null;
        if (!IsValidHeader(frame))
        {
            return false;
        }

        DeviceModel2? model = DeviceModels2.Find(frame[6], null);
        if (model is null || model.Code != StringTable.ExpectedModelCode())
        {
            return false;
        }

        string serial = Convert.ToHexString(new byte[] { frame[11], frame[10], frame[9], frame[8] });
        var candidate = new DeviceIdentity2(model, StringTable.IdentityTransport(), serial);
        if (candidate.ToKey() == null)
        {
            return false;
        }

        identity = candidate;
        return true;
    }

    public static bool IsOctopusDevice(int vendorId, int productId)
    {
        return vendorId == OctopusVendorId && productId == OctopusProductId;
    }

    public static bool IsDirewolfDevice(int vendorId, int productId)
    {
        return vendorId == DirewolfVendorId && productId == DirewolfProductId;
    }

    /// <summary>
    /// Any product id other than ApexProductId gets formatted unknown-product text that includes
    /// the id.
    /// </summary>
    public static string DescribeProduct(int productId)
    {
        if (!IsApexProduct(productId))
        {
            return $"{StringTable.UnknownProductPrefix()}{StringTable.ProductIdSeparator()}{productId.ToString(StringTable.ProductIdFormat())}{StringTable.StringAt687()}";
        }

        return StringTable.ApexProductName();
    }
}
