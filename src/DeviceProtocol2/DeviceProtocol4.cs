/*
 * Holds the vendor and product ID pairs of several devices, and predicates that identify them. It
 * also builds the byte frames sent to those devices and parses the frames they return. Callers
 * pick a builder or parser by running the ID predicates. For devices that prefix frames with a
 * report ID, a withReportId flag shifts the payload by one byte. Parsers check fixed header bytes
 * and keep only levels from 0 to 100. On any mismatch they return false with level -1 and charging
 * false.
 */
using Localization;

namespace DeviceProtocol2;

internal static class DeviceProtocol4
{
    public const int K99V1Vendor = 1452;
    public const int K99V1Product = 591;
    public const string K99V1Name = "MCHOSE K99 V1";
    public const int MchoseVendorA = 16868;
    public const int K99V2Product = 8193;
    public const int DongleProduct = 9610;
    public const int DongleRevision = 268;
    public const string K99V2Name = "mchose:k99-v2";
    public const int MchoseVendorB = 16868;
    public const int G87Product = 8705;
    public const string G87Name = "mchose:g87";
    public const int G87ReportLength = 64;
    public const int G87Offset21 = 21;
    public const int G87Offset19 = 19;
    public const int G87Offset20 = 20;
    public const byte G87ModeOff = 0;
    public const byte G87ModeOn = 1;
    public const int K7V2Vendor = 14391;
    public const int K7V2UltraProduct = 4120;
    public const string K7V2Name = "Mchose K7V2 Ultra";
    public const int K7V2ReportLength = 64;
    public const int K7V2Offset21 = 21;
    public const int K7V2Offset19 = 19;
    public const int K7V2Offset20 = 20;
    public const byte K7V2ModeOff = 0;
    public const byte K7V2ModeOn = 1;
    public const int G98Vendor = 14391;
    public const int G98Product = 4117;
    public const string G98Name = "MCHOSE G98 V3";
    public const int G98ReportLength = 64;
    public const int G98Offset21 = 21;
    public const int G98Offset19 = 19;
    public const int G98Offset20 = 20;
    public const int PairingOffset20 = 20;
    public const byte ProbeCommandA = 19;
    public const byte ProbeCommandB = 74;
    public const int BatchSize = 5;
    public const int RetryLimit = 6;
    public const byte LightModeA = 16;
    public const byte LightModeB = 1;
    public const byte LightModeC = 17;
    public const byte LightModeOff = 0;
    public const byte ChecksumSeed = 94;
    public const int SettleDelayMs = 150;
    public const int TimeoutMs = 600;
    public const int VendorOther = 14391;
    public const int DongleAltProduct = 8219;
    public const byte SettingsCmd = 5;
    public const int SettingsPayloadLen = 9;
    public const byte SettingsFlagOn = 1;
    public const byte RateDataA = 223;
    public const byte RateFlagOn = 1;
    public const byte RateModeTwo = 2;
    public const byte RateDataB = 28;
    public const byte RateFlagOne = 1;
    public const int ReportBufferSize = 520;
    public const byte HeaderByteA = 6;
    public const byte HeaderByteB = 135;
    public const int BatteryIndex = 8;
    public const int DongleVendor = 9610;
    public const int K99V1ProductAlt = 591;
    public const int DongleVendorAlt = 9610;
    public const int ProductGamma = 8245;
    public const int DongleProductTwo = 8219;
    public const int ReceiverVendor = 13652;
    public const int ReceiverCmdA = 64294;
    public const int ReceiverCmdB = 64293;
    public const int ReceiverVendorAlt = 13652;
    public const int ReceiverCmdC = 62933;
    public const int TypeVendor = 43173;
    public const int TypeProduct = 8789;
    public const int VendorThird = 14391;
    public const int PlainProduct = 24595;
    public const string R9Name = "MCHOSE R9";
    public const int Length64A = 64;
    public const int PollTimeoutMs = 3000;
    public const int Length64B = 64;
    public const byte MagicA = 85;
    public const byte MagicB = 101;
    public const byte MagicFlag = 1;
    public const int MagicTwo = 2;
    public const int ThreeCount = 3;
    public const int PacketSize = 64;
    public const int PacketSizeAlt = 64;
    public const int PacketSizePlus = 65;
    public const byte ZeroByte = 0;
    public const int OneCount = 1;
    public const byte MagicC = 85;
    public const byte CmdFive = 5;
    public const byte CmdZero = 0;
    public const byte CmdFiftySix = 56;
    public const byte CmdFiftySixB = 56;
    public const byte MagicAA = 170;
    public const byte CmdFiveB = 5;
    public const byte CmdZeroB = 0;
    public const byte MagicA5 = 165;
    public const byte CmdFiftySixC = 56;
    public const int ReportLength40 = 40;
    public const byte CmdE4 = 228;
    public const int PacketSizeC = 65;
    public const byte CmdEighteen = 18;
    public const byte CmdSeventeen = 17;
    public const int HeaderLength = 21;
    public const byte CmdF9 = 249;
    public const byte Cmd97 = 151;
    public const byte CmdNineteen = 19;
    public const byte CmdTwentyNine = 29;
    public const int CountThree = 3;
    public const int CountFour = 4;
    public const int CountFive = 5;
    public const byte CmdFD = 253;
    public const byte CmdFE = 254;
    public const byte CmdFF = 255;
    public const byte CmdFEAlt = 254;
    public const int FrameLength = 64;
    public const int FrameLengthPlus = 65;
    public const int IndexZero = 0;
    public const int IndexOne = 1;
    public const int IndexOneAlt = 1;
    public const int OffsetZero = 0;
    public const int OffsetOne = 1;
    public const int StateZero = 0;
    public const int StateOne = 1;
    public const int StateTwo = 2;
    public const int StateFive = 5;
    public const int StateSix = 6;
    public const int StateSeven = 7;
    public const int StateEight = 8;
    public const int StateNine = 9;
    public const byte MagicAAC = 170;
    public const byte CmdFortyEight = 48;
    public const byte MagicA5B = 165;
    public const byte MagicD = 85;
    public const byte ModeThree = 3;
    public const byte MagicAAB = 170;
    public const byte ModeThreeB = 3;
    public const byte ModeOne = 1;
    public const byte ModeZero = 0;
    public const byte ModeOneB = 1;

    /// <summary>
    /// These values are compared against the vendor ID in IsKnownDevice.
    /// </summary>
    public static readonly int[] KnownVendorIds = { 16868, 13652, 10525, 21075, 14391, 9610, 43173 };

    /// <summary>
    /// A vendor in the list matches any product, while vendor 1452 matches only with product 591.
    /// For example, (14391, 1) is true but (1452, 1) is false.
    /// </summary>
    public static bool IsKnownDevice(int vendorId, int productId)
    {
        return Array.IndexOf(KnownVendorIds, vendorId) >= 0 || vendorId == K99V1Vendor && productId == K99V1Product;
    }

    /// <summary>
    /// The five ID pairs tested here are all distinct, so the order of checks does not change the
    /// result. Unlisted pairs return null.
    /// </summary>
    public static string? GetDeviceName(int vendorId, int productId)
    {
        if (IsPlainDevice(vendorId, productId))
            return StringTable.aUp();
        if (IsG98V3(vendorId, productId))
            return StringTable.aUP();
        if (IsK7V2Ultra(vendorId, productId))
            return StringTable.aUo();
        if (IsG87Wired(vendorId, productId))
            return StringTable.aUO();
        if (IsG87Dongle(vendorId, productId))
            return StringTable.aUn();
        return null;
    }

    public static bool IsK99V1(int vendorId, int productId)
    {
        return vendorId == K99V1Vendor && productId == K99V1Product;
    }

    public static bool IsK7V2Ultra(int vendorId, int productId)
    {
        return vendorId == K7V2Vendor && productId == K7V2UltraProduct;
    }

    public static bool IsG98V3(int vendorId, int productId)
    {
        return vendorId == G98Vendor && productId == G98Product;
    }

    public static bool IsK7OrG98(int vendorId, int productId)
    {
        return IsK7V2Ultra(vendorId, productId) || IsG98V3(vendorId, productId);
    }

    public static bool IsHandshake(int vendorId, int productId)
    {
        return vendorId == 20 && productId == 20;
    }

    public static bool IsMchoseVariantA(int vendorId, int productId)
    {
        return vendorId == 16868 && productId == 8193;
    }

    public static bool IsG87Wired(int vendorId, int productId)
    {
        return vendorId == 9610 && productId == 268;
    }

    /// <summary>
    /// Gives the same result as IsG87Wired for every input.
    /// </summary>
    public static bool IsDongleMatch(int vendorId, int productId)
    {
        return IsG87Wired(vendorId, productId);
    }

    public static bool IsG87Dongle(int vendorId, int productId)
    {
        return vendorId == 16868 && productId == 8705;
    }

    public static bool IsAnyDongle(int vendorId, int productId)
    {
        return IsG87Wired(vendorId, productId) || IsG87Dongle(vendorId, productId);
    }

    /// <summary>
    /// ParseVariant compares case-insensitively against these same two strings, so a name returned
    /// here maps back to Wired or Dongle.
    /// </summary>
    public static string? GetDongleName(int vendorId, int productId)
    {
        if (IsG87Wired(vendorId, productId))
            return StringTable.aUq();
        if (IsG87Dongle(vendorId, productId))
            return StringTable.aUQ();
        return null;
    }

    /// <summary>
    /// Returns the same strings that GetDeviceName gives for the wired and dongle pairs, rather
    /// than the strings of GetDongleName.
    /// </summary>
    public static string? NameOf(DeviceVariant variant)
    {
        switch (variant)
        {
            case DeviceVariant.Wired:
                return StringTable.aUO();
            case DeviceVariant.Dongle:
                return StringTable.aUn();
            default:
                return null;
        }
    }

    public static DeviceVariant ParseVariant(string value)
    {
        if (string.Equals(value, StringTable.aUq(), StringComparison.OrdinalIgnoreCase))
            return DeviceVariant.Wired;
        if (string.Equals(value, StringTable.aUQ(), StringComparison.OrdinalIgnoreCase))
            return DeviceVariant.Dongle;
        return DeviceVariant.Unknown;
    }

    public static bool IsReceiverPair(int vendorId, int productId)
    {
        return vendorId == 14391 && productId == 8219;
    }

    /// <summary>
    /// Builds a 520-byte buffer with only bytes 0, 1, 4 and 6 set. TryParseBatteryLevel expects
    /// these same four bytes to be echoed in the reply.
    /// </summary>
    public static byte[] BuildInitPacket()
    {
        var packet = new byte[520];
        packet[0] = 6;
        packet[1] = 135;
        packet[4] = 1;
        packet[6] = 2;
        return packet;
    }

    /// <summary>
    /// The reply must have at least 9 bytes and echo the request header, and byte 8 is taken as the
    /// level. For example, a byte-8 value of 101 is rejected and leaves the level at -1.
    /// </summary>
    public static bool TryParseBatteryLevel(byte[] response, out int level)
    {
        level = -1;
        if (response.Length <= 8 || response[0] != 6 || response[1] != 135 || response[4] != 1 || response[6] != 2)
            return false;

        int value = response[8];
        if (value < 0 || value > 100)
            return false;

        level = value;
        return true;
    }

    public static bool IsReceiverCmd(int vendorId, int productId)
    {
        return vendorId == 13652 && (productId == 64294 || productId == 64293);
    }

    public static bool IsReceiverCmdB(int vendorId, int productId)
    {
        return vendorId == 13652 && productId == 62743;
    }

    public static bool IsReceiverCmdC(int vendorId, int productId)
    {
        return vendorId == 13652 && productId == 62967;
    }

    public static bool IsReceiverCmdD(int vendorId, int productId)
    {
        return vendorId == 13652 && productId == 62933;
    }

    public static bool IsTypeDevice(int vendorId, int productId)
    {
        return vendorId == TypeVendor && productId == TypeProduct;
    }

    public static bool IsPlainDevice(int vendorId, int productId)
    {
        return vendorId == 14391 && productId == 24595;
    }

    /// <summary>
    /// With a report ID, both reports must use ID 85 and length 64. Without one, padded is true and
    /// both must use ID 0 and length 65.
    /// </summary>
    public static bool CheckLightPattern(bool hasReportId, int inputReportId, int inputLength, int outputReportId, int outputLength, out bool padded)
    {
        padded = !hasReportId;
        int expectedId = hasReportId ? 85 : 0;
        int expectedLength = FrameLength + (padded ? 1 : 0);
        return inputReportId == expectedId && outputReportId == expectedId && inputLength == expectedLength && outputLength == expectedLength;
    }

    /// <summary>
    /// Returns 64 bytes, or 65 when withReportId is set. In the 65-byte case the header starts at
    /// byte 1 and byte 0 stays zero.
    /// </summary>
    public static byte[] BuildLightPattern(bool withReportId)
    {
        var packet = new byte[FrameLength + (withReportId ? 1 : 0)];
        ReadOnlySpan<byte> header = new byte[] { 85, 170, 1, 0, 1, 0, 1, 11 };
        header.CopyTo(packet.AsSpan(withReportId ? 1 : 0));
        return packet;
    }

    /// <summary>
    /// The frame must hold at least 64 bytes plus the offset, start with a zero byte when
    /// withReportId is set, and carry the nine-byte signature. The status byte that follows packs
    /// the level in its low 7 bits and charging in its high bit. For example, 228 gives level 100
    /// with charging true, while 101 is rejected.
    /// </summary>
    public static bool TryParseStatus(ReadOnlySpan<byte> data, bool withReportId, out int level, out bool charging)
    {
        level = -1;
        charging = false;
        int offset = withReportId ? 1 : 0;
        ReadOnlySpan<byte> expected = new byte[] { 85, 170, 1, 1, 3, 0, 1, 11, 1 };
        if (data.Length < FrameLength + offset
            || (withReportId && data[0] != 0)
            || !data.Slice(offset, expected.Length).SequenceEqual(expected))
            return false;

        byte status = data[offset + 9];
        int value = status & 127;
        if (value > 100)
            return false;

        level = value;
        charging = (status & 128) != 0;
        return true;
    }

    /// <summary>
    /// Byte 19 holds the byte sum of bytes 0 to 18, computed the way Checksum does it: 19 + 74 + 1
    /// = 94.
    /// </summary>
    public static byte[] BuildQueryPacket()
    {
        var packet = new byte[20];
        packet[0] = 19;
        packet[1] = 74;
        packet[2] = 1;
        packet[3] = 0;
        packet[19] = 94;
        return packet;
    }

    /// <summary>
    /// Returns a 64-byte frame with no report-ID prefix; the remaining bytes stay zero.
    /// </summary>
    public static byte[] BuildHandshake()
    {
        var packet = new byte[FrameLength];
        packet[0] = 85;
        packet[1] = 101;
        packet[2] = 1;
        return packet;
    }

    /// <summary>
    /// With withReportId set, the frame is 65 bytes, byte 0 is report ID 0, and the payload shifts
    /// to start at byte 1.
    /// </summary>
    public static byte[] BuildConfigPacket(bool withReportId)
    {
        var packet = new byte[withReportId ? 65 : FrameLength];
        int offset = withReportId ? 1 : 0;
        if (withReportId)
            packet[0] = 0;
        packet[offset] = 85;
        packet[offset + 1] = 5;
        packet[offset + 2] = 0;
        packet[offset + 3] = 56;
        packet[offset + 4] = 56;
        return packet;
    }

    public static byte[] BuildReportRequest(bool withReportId = false, int length = 64)
    {
        ReadOnlySpan<byte> payload = new byte[] { 77, 1, 1, 0, 0, 9, 0, 0, 8 };
        return PadRequest(payload, withReportId, length);
    }

    public static byte[] BuildReportRequestV2(bool withReportId = false, int length = 64)
    {
        ReadOnlySpan<byte> payload = new byte[] { 77, 1, 3, 0, 0, 9, 0, 2, 8 };
        return PadRequest(payload, withReportId, length);
    }

    /// <summary>
    /// Only the two ID pairs tested here get a request. Any other pair throws
    /// ArgumentOutOfRangeException, unlike TryParseFor, which just returns false.
    /// </summary>
    public static byte[] BuildRequestFor(int vendorId, int productId, bool withReportId = false, int length = 64)
    {
        if (IsK7V2Ultra(vendorId, productId))
            return BuildReportRequest(withReportId, length);
        if (IsG98V3(vendorId, productId))
            return BuildReportRequestV2(withReportId, length);

        throw new ArgumentOutOfRangeException(
            StringTable.aUR(),
            $"{StringTable.aUr()}{vendorId.ToString(StringTable.hW())}{StringTable.VO()}{productId.ToString(StringTable.hW())}");
    }

    /// <summary>
    /// The size never drops below 64 plus the offset. For example, length 32 with a report ID gives
    /// 65 bytes with the payload at bytes 1 to 9, while length 128 is kept as is.
    /// </summary>
    private static byte[] PadRequest(ReadOnlySpan<byte> payload, bool withReportId, int length)
    {
        int offset = withReportId ? 1 : 0;
        int size = Math.Max(length, FrameLength + offset);
        var packet = new byte[size];
        payload.CopyTo(packet.AsSpan(offset));
        return packet;
    }

    /// <summary>
    /// This header repeats the first eight bytes of the BuildReportRequest payload, except that
    /// byte 3 is 16 instead of 0.
    /// </summary>
    public static bool TryParseBlockA(ReadOnlySpan<byte> data, out int level, out bool charging, out int offset)
    {
        ReadOnlySpan<byte> header = new byte[] { 77, 1, 1, 16, 0, 9, 0, 0 };
        return TryParseBlock(data, header, out level, out charging, out offset);
    }

    /// <summary>
    /// This header repeats the BuildReportRequestV2 payload, except that byte 3 is 20 instead of 0.
    /// </summary>
    public static bool TryParseBlockB(ReadOnlySpan<byte> data, out int level, out bool charging, out int offset)
    {
        ReadOnlySpan<byte> header = new byte[] { 77, 1, 3, 20, 0, 9, 0, 2 };
        return TryParseBlock(data, header, out level, out charging, out offset);
    }

    public static bool TryParseFor(int vendorId, int productId, ReadOnlySpan<byte> data, out int level, out bool charging, out int offset)
    {
        if (IsK7V2Ultra(vendorId, productId))
            return TryParseBlockA(data, out level, out charging, out offset);
        if (IsG98V3(vendorId, productId))
            return TryParseBlockB(data, out level, out charging, out offset);

        level = -1;
        charging = false;
        offset = -1;
        return false;
    }

    /// <summary>
    /// Tries start offset 0 and then 1, so replies with or without a leading report-ID byte are
    /// both accepted; the first offset that validates wins. Each try needs at least start + 21
    /// bytes. The byte at start+19 must be 0 or 1, where 1 means charging, and the byte at start+20
    /// is the level. For example, a header at offset 1 with data[20] = 1 and data[21] = 55 gives
    /// level 55, charging true and offset 1.
    /// </summary>
    private static bool TryParseBlock(ReadOnlySpan<byte> data, ReadOnlySpan<byte> header, out int level, out bool charging, out int offset)
    {
        level = -1;
        charging = false;
        offset = -1;
        foreach (int start in new[] { 0, 1 })
        {
            if (data.Length < start + HeaderLength || !data.Slice(start, header.Length).SequenceEqual(header))
                continue;

            byte mode = data[start + 19];
            if (mode != 0 && mode != 1)
                continue;

            int value = data[start + 20];
            if (value < 0 || value > 100)
                continue;

            level = value;
            charging = mode == 1;
            offset = start;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The trailing byte again equals the byte sum of bytes 0 to 18: 19 + 5 + 1 = 25.
    /// </summary>
    public static byte[] BuildSettingsQuery()
    {
        var packet = new byte[20];
        packet[0] = 19;
        packet[1] = 5;
        packet[2] = 1;
        packet[3] = 0;
        packet[19] = 25;
        return packet;
    }

    /// <summary>
    /// Needs at least 20 bytes and a fixed six-byte prefix. Bytes 9 to 11 then select the variant:
    /// (1, 223, 1) means Wired and (2, 28, 1) means Dongle. Any other triple leaves Unknown and
    /// returns false.
    /// </summary>
    public static bool TryParseModeReply(ReadOnlySpan<byte> data, out DeviceVariant variant)
    {
        variant = DeviceVariant.Unknown;
        if (data.Length < 20 || data[0] != 19 || data[1] != 5 || data[2] != 1 || data[3] != 0 || data[4] != 10 || data[5] != 3)
            return false;

        byte kind = data[9];
        byte rate = data[10];
        byte flag = data[11];
        if (kind == 1 && rate == 223 && flag == 1)
            variant = DeviceVariant.Wired;
        else if (kind == 2 && rate == 28 && flag == 1)
            variant = DeviceVariant.Dongle;
        else
            variant = DeviceVariant.Unknown;

        return variant != DeviceVariant.Unknown;
    }

    /// <summary>
    /// The reply must be exactly 20 bytes, and byte 19 must equal the sum of the first 19 bytes.
    /// The state byte may be 0, 1, 16 or 17. The unsigned cast makes (state - 16) &lt;= 1 true only
    /// for 16 and 17; for state 5, the result -11 wraps to a huge value. Only states 16 and 17
    /// report charging.
    /// </summary>
    public static bool TryParseLevelReply(ReadOnlySpan<byte> data, out int level, out bool charging)
    {
        level = -1;
        charging = false;
        if (data.Length != 20 || data[0] != 19 || data[1] != 74 || data[2] != 1 || data[3] != 0 || data[4] != 2)
            return false;

        int value = data[5];
        if (value < 0 || value > 100)
            return false;

        byte state = data[6];
        bool known = state <= 1 || (uint)(state - 16) <= 1u;
        if (!known)
            return false;

        if (data[19] != Checksum(data.Slice(0, 19)))
            return false;

        level = value;
        charging = (uint)(state - 16) <= 1u;
        return true;
    }

    /// <summary>
    /// Adds the bytes modulo 256. For example, 200 and 100 give 300, which wraps to 44.
    /// </summary>
    public static byte Checksum(ReadOnlySpan<byte> data)
    {
        int sum = 0;
        foreach (byte value in data)
        {
            sum = (sum + value) & 255;
        }
        return (byte)sum;
    }

    /// <summary>
    /// Fills all 65 bytes with 255 and then overwrites only the first two.
    /// </summary>
    public static byte[] BuildCommand(byte command)
    {
        var packet = new byte[65];
        Array.Fill(packet, (byte)255);
        packet[0] = 18;
        packet[1] = command;
        return packet;
    }

    /// <summary>
    /// Byte 0 is report ID 0, and the remaining bytes after index 8 stay zero.
    /// </summary>
    public static byte[] BuildSetupPacket()
    {
        var packet = new byte[65];
        packet[0] = 0;
        packet[1] = 85;
        packet[2] = 48;
        packet[3] = 165;
        packet[4] = 11;
        packet[5] = 46;
        packet[6] = 1;
        packet[7] = 1;
        packet[8] = 1;
        return packet;
    }

    public static byte[] BuildSyncPacket()
    {
        var packet = new byte[65];
        packet[0] = 0;
        packet[1] = 85;
        packet[2] = 3;
        return packet;
    }

    /// <summary>
    /// The length is raised to at least 2 so that both header bytes fit. For example, a length of 0
    /// gives [reportId, command].
    /// </summary>
    public static byte[] BuildPairPacket(byte reportId, int length, byte command)
    {
        int size = Math.Max(2, length);
        var packet = new byte[size];
        Array.Fill(packet, (byte)255);
        packet[0] = reportId;
        packet[1] = command;
        return packet;
    }
}
