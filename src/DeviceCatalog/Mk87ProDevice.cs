using System;
using Localization;

namespace DeviceCatalog;

/// <summary>
/// Hardware profile for the AJAZZ MK87 Pro keyboard: USB identifiers,
/// query report builders and battery response parsing.
/// </summary>
internal static class Mk87ProDevice
{
    /// <summary>2.4 GHz dongle Vendor ID.</summary>
    public const int DongleVendorId = 0x248A;

    /// <summary>Wired USB Vendor ID.</summary>
    public const ushort VendorId = 0x0C45;

    /// <summary>Wired USB Product ID.</summary>
    public const ushort ProductId = 0xFEFC;

    /// <summary>Name shown to the user.</summary>
    public const string DisplayName = "AJAZZ MK87 Pro";

    /// <summary>Identifier used in settings and file names.</summary>
    public const string SlugName = "ajazz-mk87-pro";

    /// <summary>VID:PID text of the wired connection.</summary>
    public const string HardwareIdText = "0C45:FEFC";

    /// <summary>2.4 GHz dongle Product ID.</summary>
    public const ushort DongleProductId = 0x5B2F;

    /// <summary>Alternate Vendor ID.</summary>
    public const int AltVendorId = 0x3151;

    /// <summary>Alternate Product ID.</summary>
    public const ushort AltProductId = 0x402D;

    /// <summary>Pairing receiver Vendor ID.</summary>
    public const int PairVendorId = 0x7768;

    /// <summary>Pairing receiver Product ID.</summary>
    public const ushort PairProductId = 0x6426;

    /// <summary>HID feature report size in bytes.</summary>
    public const int ReportSize = 33;

    /// <summary>Length of the query header.</summary>
    public const int HeaderLength = 4;

    /// <summary>Lowest value of the query cycle.</summary>
    public const byte MinCycleValue = 1;

    /// <summary>Number of values in the query cycle.</summary>
    public const byte CycleLength = 10;

    /// <summary>Byte offset of the battery level in the response.</summary>
    public const int ResponseLevelOffset = 18;

    /// <summary>Byte offset of the charging state; the response must be longer than this.</summary>
    public const int ResponseLengthRequired = 19;

    /// <summary>Byte offset of the model signature in the response.</summary>
    public const int ModelOffset = 8;

    /// <summary>First byte of every query report.</summary>
    public const byte ReportId = 0x0C;

    /// <summary>Mode value for off.</summary>
    public const byte ModeOff = 0;

    /// <summary>Mode value for on.</summary>
    public const byte ModeOn = 1;

    /// <summary>Feature code of the battery query.</summary>
    public const ushort FeatureCode = 0x0206;

    /// <summary>Sub-command byte.</summary>
    public const byte SubCommand = 2;

    /// <summary>Command group byte.</summary>
    public const byte CommandGroup = 6;

    /// <summary>Size of the 64-byte query frame.</summary>
    public const int QueryBufferLength = 64;

    /// <summary>Byte offset of the response code.</summary>
    public const int ResponseCodeOffset = 13;

    /// <summary>Byte offset of the response status.</summary>
    public const int ResponseStatusOffset = 14;

    /// <summary>Byte offset of the response mode.</summary>
    public const int ResponseModeOffset = 15;

    /// <summary>Identity bytes embedded in a decoded frame at offset 12.</summary>
    private static System.ReadOnlySpan<byte> Mk87ProEmbeddedIdentity
        => new byte[] { 0x45, 0x0C, 0x02, 0x88 };

    /// <summary>Returns true for the wired VID/PID.</summary>
    /// <param name="vendorId">USB VendorID.</param>
    /// <param name="productId">USB ProductID.</param>
    public static bool IsMk87ProUsbId(int vendorId, int productId)
        => vendorId == VendorId && productId == ProductId;

    /// <summary>Returns true when the decoded frame carries the MK87 Pro identity.</summary>
    public static bool HasEmbeddedIdentity(System.ReadOnlySpan<byte> frame)
        => frame.Slice(12, 4).SequenceEqual(Mk87ProEmbeddedIdentity);

    /// <summary>Decodes a frame and reads battery level and state from it.</summary>
    public static bool TryReadState(
        System.ReadOnlySpan<byte> frame,
        bool isWireless,
        out int batteryPercentage,
        out bool? charging,
        out byte state)
    {
        // Both checks must pass; HasEmbeddedIdentity slices bytes 12..15 of the decoded payload,
        // so a payload shorter than 16 bytes throws instead of returning false.
        if (Devices.FrameDecoder.TryExtractPayload(frame, isWireless, out var payload) && HasEmbeddedIdentity(payload))
        {
            // Level and state are read straight from offsets 25 and 26 with no range check, so the
            // payload must be at least 27 bytes long.
            batteryPercentage = payload[25];
            state = payload[26];
            // The raw state byte is returned as well, so callers can still see the value when the
            // decoder maps it to null.
            charging = Devices.FrameDecoder.ParseChargingState(state);
            return true;
        }

        // On failure every out value gets a sentinel: level -1, charging null and state 0.
        batteryPercentage = -1;
        charging = null;
        state = 0;
        return false;
    }

    /// <summary>Returns true for the alternate VID/PID.</summary>
    /// <param name="vendorId">USB VendorID.</param>
    /// <param name="productId">USB ProductID.</param>
    public static bool IsAltDevice(int vendorId, int productId)
        => vendorId == AltVendorId && productId == AltProductId;

    /// <summary>Returns true for the pairing receiver VID/PID.</summary>
    /// <param name="vendorId">USB VendorID.</param>
    /// <param name="productId">USB ProductID.</param>
    public static bool IsPairDevice(int vendorId, int productId)
        => vendorId == PairVendorId && productId == PairProductId;

    /// <summary>Query header prefix.</summary>
    public static System.ReadOnlySpan<byte> QueryPrefix => new byte[] { 0x0C, 0x01, 0x20, 0x00 };

    /// <summary>Response header prefix; identical to the query prefix.</summary>
    public static System.ReadOnlySpan<byte> ResponseHeaderPrefix => new byte[] { 0x0C, 0x01, 0x20, 0x00 };

    /// <summary>Response header suffix, expected at offset 5.</summary>
    public static System.ReadOnlySpan<byte> ResponseHeaderSuffix => new byte[] { 0x01, 0x10 };

    /// <summary>Model signature of the AJ159P mouse.</summary>
    public static System.ReadOnlySpan<byte> Aj159PModelSignature
        => new byte[] { 0x4D, 0x36, 0x32, 0x30, 0x33 };  // ASCII "M6203"

    /// <summary>Model signature of the Delux M800 Pro mouse.</summary>
    public static System.ReadOnlySpan<byte> DeluxM800ProModelSignature
        => new byte[] { 0x4D, 0x38, 0x30, 0x32, 0x29 };  // ASCII "M802)"

    /// <summary>AJ159NL query prefix.</summary>
    public static System.ReadOnlySpan<byte> Aj159NlQueryPrefix
        => new byte[] { 0x06, 0x05 };

    /// <summary>AJ159NL response header.</summary>
    public static System.ReadOnlySpan<byte> Aj159NlResponseHeader
        => new byte[] { 0x06, 0x05, 0x24 };

    /// <summary>Builds the 33-byte query command feature report for a given index.</summary>
    /// <param name="idx">Index byte written at offset 4.</param>
    public static byte[] BuildCommand(byte idx)
    {
        var buffer = new byte[ReportSize];
        // Bytes 0..3 receive the prefix, so the report ID 0x0C lands at byte 0 and the index lands
        // right after the header.
        QueryPrefix.CopyTo(buffer);
        buffer[4] = idx;
        return buffer;
    }

    /// <summary>Builds the AJ159NL query frame (64 bytes).</summary>
    public static byte[] BuildNlQuery()
    {
        // Only the two prefix bytes are set; the remaining 62 bytes stay zero.
        var buffer = new byte[QueryBufferLength];  // 64-byte query frame
        Aj159NlQueryPrefix.CopyTo(buffer);
        return buffer;
    }

    /// <summary>Builds an empty 33-byte report carrying only the report ID.</summary>
    public static byte[] BuildBlankReport()
    {
        var buffer = new byte[ReportSize];
        // Byte 0 carries the same report ID as QueryPrefix; every other byte stays zero.
        buffer[0] = ReportId;
        return buffer;
    }

    /// <summary>Returns the next value of the 1..10 query cycle.</summary>
    /// <param name="value">Current counter.</param>
    public static byte NextCycleValue(int value)
    {
        // Maps any non-negative counter into 1..10, for example 0 gives 1, 9 gives 10 and 10 wraps
        // to 1. A negative counter gives values of 1 or less, and -10 gives 1 again.
        return (byte)(MinCycleValue + (value % CycleLength));
    }

    /// <summary>Returns true for the 2.4 GHz dongle VID/PID.</summary>
    /// <param name="vendorId">USB VendorID.</param>
    /// <param name="productId">USB ProductID.</param>
    public static bool IsDongleDevice(int vendorId, int productId)
        => vendorId == DongleVendorId && productId == DongleProductId;

    /// <summary>Returns true when the supplied response bytes form a structurally
    /// valid battery response.</summary>
    /// <param name="buffer">Full input report bytes including report-ID prefix byte.</param>
    /// <param name="knownModel">On success, the recognized model.</param>
    /// <param name="batteryPercentage">On success, parsed battery percentage.</param>
    /// <param name="charging">On success, parsed charging state.</param>
    /// <param name="headerOffset">Offset of the confirmed response header in buffer.</param>
    /// <param name="validationError">On failure, human-readable explanation for diagnostics.</param>
    /// <returns>True when all structural checks and the model signature check pass.</returns>
    public static bool TryParseResponse(
        byte[] buffer,
        out ModelKind knownModel,
        out int batteryPercentage,
        out bool charging,
        out int headerOffset,
        out string validationError)
    {
        // Every out value is set before the first return, so callers always see these defaults
        // when the method fails.
        knownModel = ModelKind.Unknown;
        batteryPercentage = -1;
        charging = false;
        headerOffset = -1;
        validationError = string.Empty;

        // The charging byte sits at 0x13 (19), so at least 20 bytes are needed even with a zero
        // shift. This also keeps null out of the loop below.
        if (buffer == null || buffer.Length <= ResponseLengthRequired)
        {
            // The literal 20 is the minimum length shown to the user; it matches 0x13 + 1.
            validationError = $"{StringTable.GetResponseTooShortText()}{20}{StringTable.GetReceivedLengthText()}{buffer?.Length ?? 0}";
            return false;
        }

        // Header may start at offset 0 or 1
        foreach (var shift in new int[] { 0, 1 })
        {
            // With a shift of 1 the charging byte moves to offset 20, so the buffer needs 21
            // bytes. A 20-byte buffer tries only shift 0.
            if (buffer.Length > shift + ResponseLengthRequired)
            {
                // The shift-0 match is tried first and wins. A buffer that matches at both offsets
                // is always parsed at shift 0.
                if (buffer.AsSpan(shift, ResponseHeaderPrefix.Length).SequenceEqual(ResponseHeaderPrefix))
                {
                    // The suffix starts at shift + 5, so the byte at shift + 4 is skipped and
                    // never checked.
                    if (buffer.AsSpan(shift + 4 + 1, ResponseHeaderSuffix.Length)
                            .SequenceEqual(ResponseHeaderSuffix))
                    {
                        // Battery level must be 0-100, charging state 0 or 1
                        var candidatePct = buffer[shift + ResponseLevelOffset];
                        // The value is a byte, so it can never be below 0 and that test never
                        // fires. Any value from 0 to 100 is accepted.
                        if (candidatePct < 0 || candidatePct > 100)
                        {
                            validationError =
                                $"{StringTable.GetLevelOutOfRangeText()}{candidatePct}{StringTable.GetAtOffsetText()}{shift}";
                            return false;
                        }

                        // This is read only after the level check passes, so an out-of-range level
                        // is reported even when the charging byte is bad too.
                        var candidateCharging = buffer[shift + ResponseLengthRequired];
                        // Only 0 and 1 pass. Any other value fails the whole parse instead of
                        // being read as charging.
                        if (candidateCharging != 0x00 && candidateCharging != 0x01)
                        {
                            validationError =
                                $"{StringTable.GetInvalidChargingText()}{candidateCharging.ToString(StringTable.GetHexByteFormat())}{StringTable.GetAtOffsetText()}{shift}";
                            return false;
                        }

                        // The model signature is checked only after the level and charging checks
                        // pass, so a bad level or charging byte is reported first.
                        if (buffer.AsSpan(shift + ModelOffset, Aj159PModelSignature.Length)
                                .SequenceEqual(Aj159PModelSignature))
                        {
                            knownModel = ModelKind.Aj159P;
                        }
                        else if (buffer.AsSpan(shift + ModelOffset, DeluxM800ProModelSignature.Length)
                                     .SequenceEqual(DeluxM800ProModelSignature))
                        {
                            knownModel = ModelKind.DeluxM800Pro;
                        }
                        else
                        {
                            // Once a header matches, any validation failure returns at once. The
                            // other shift is not tried, so a failure at shift 0 never falls
                            // through to shift 1.
                            validationError = $"{StringTable.GetUnknownModelText()}{shift}";
                            return false;
                        }

                        // The out values are set only after every check passes, so a partial parse
                        // never leaks a level or charging value.
                        batteryPercentage = candidatePct;
                        charging = candidateCharging == 0x01;
                        headerOffset = shift;
                        return true;
                    }
                }
            }
        }

        // No header found: report the first bytes for diagnostics
        var headBytes = BitConverter.ToString(buffer, 0, Math.Min(buffer.Length, 20)).Replace('-', ' ');
        // When no header matches at shift 0 or 1, the first bytes are shown as hex, up to 20 of
        // them (for example "0C 01 20 ..."), to help with diagnostics.
        validationError = StringTable.GetNoHeaderText() + headBytes;
        return false;
    }
}
