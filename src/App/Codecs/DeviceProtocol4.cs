/*
 * Decodes battery readings from raw HID reports and Bluetooth advertisement data into status
 * records, and picks device entries by product id and model. TryParseFrame checks the buffer, then
 * either reads a 33-byte full frame whose model comes from the probing mode, or tries offsets 0
 * and 1 through TryMatchFrameType, whose start byte and sub-type pick the model before the next
 * byte is split into percent and charging flag. AdvertisementParser does the same for a
 * manufacturer data block and also pulls out an optional 48-bit address. All members are static
 * and share no state.
 */
using System.Runtime.InteropServices;
using BatteryProtocol;
using Localization;

namespace App.Codecs;

internal static class DeviceProtocol4
{
    public const int VendorId = 2362;
    public const ushort G23ProductId = 21036;
    public const ushort G23ProProductId = 25132;
    public const ushort StandardProductId = 21036;
    public const ushort ProProductId = 25132;
    public const ushort ProProductIdAlt = 25132;
    public const string G23Name = "incott g23";
    public const ushort StandardProductIdAlt = 21036;
    public const string G23V2Name = "Incott G23 V2";
    public const int FullFrameLength = 33;
    public const byte ChargeCodeEight = 8;
    public const string G23ProName = "Incott G23 Pro";
    public const string G23LookupKey = @"incott:g23:vid=093a:pid=522c";
    public const string G23ProLookupKey = @"incott:g23pro:vid=093a:pid=522c";
    public const int MaxDataLength = 200;
    public const int ModeNone = 0;
    public const int ModeOne = 1;
    public const int ModeThree = 3;
    public const int FrameTypeFive = 5;
    public const int HeaderLength = 6;
    public const int MinimumFrameLength = 7;
    public const int FrameLength = 33;
    public const byte FrameStart = 9;
    public const byte SubTypeTwo = 2;
    public const byte StatusCodeA = 47;
    public const byte StatusCodeB = 47;
    public const byte SubTypeOne = 1;
    public const byte SubTypeFive = 5;
    public const byte CommandCodeA = 35;
    public const byte CommandCodeB = 29;
    public const byte SubTypeEight = 8;
    public const byte ReportCode = 17;
    public const byte ReportCodeAlt = 17;
    public const ushort LegacyProductId = 21036;

    /// <summary>
    /// Collects entries for each of the two product ids that carry either this model or no model,
    /// and succeeds only when each id yields exactly one entry and both name the model explicitly,
    /// so a duplicate or an untagged match returns null.
    /// </summary>
    internal static (string, string)? FindModelPair(ProductEntry[] entries, CommandCode model)
    {
        var standard = entries.Where(entry => entry.Pid == StandardProductId && (entry.Model == model || !entry.Model.HasValue)).ToArray();
        var pro = entries.Where(entry => entry.Pid == ProProductId && (entry.Model == model || !entry.Model.HasValue)).ToArray();
        if (standard.Length == 1 && pro.Length == 1 && standard[0].Model == model && pro[0].Model == model)
        {
            return (standard[0].Key, pro[0].Key);
        }

        return null;
    }

    /// <summary>
    /// Needs exactly one present device with a nonzero id, and no other present verified record of
    /// the same model (case-insensitive) under a different key. It then wants a single absent
    /// verified record of that model with a nonzero, different id; e.g. current id 21036 and one
    /// such record with 25132 yields its key, while two such records yield null.
    /// </summary>
    internal static string? FindUniqueKey(string key, string model, ushort productId, int presentCount, DeviceRecord[] records)
    {
        if (presentCount != 1 || productId == 0) return null;
        if (records.Any(record => record.Present && record.Verified && !string.Equals(record.Key, key, StringComparison.OrdinalIgnoreCase) && string.Equals(record.Model, model, StringComparison.OrdinalIgnoreCase))) return null;
        var candidates = records.Where(record => !record.Present && record.Verified && record.Pid != 0 && record.Pid != productId && string.Equals(record.Model, model, StringComparison.OrdinalIgnoreCase)).ToArray();
        return candidates.Length == 1 ? candidates[0].Key : null;
    }

    public static bool IsKnownProductId(int productId) => productId is StandardProductId or ProProductId;

    public static bool IsProProductId(ushort productId) => productId == ProProductId;

    /// <summary>
    /// Matches a 9-byte report beginning 09 8F 01 02; the byte tested for F1 moves from index 5 to
    /// index 6 when byte 4 is 02.
    /// </summary>
    internal static bool IsBatteryReport(byte[] report) => report is { Length: 9 }
        && report[0] == 0x09
        && report[1] == 0x8F
        && report[2] == 0x01
        && report[3] == 0x02
        && (report[4] == 0x02 ? report[6] : report[5]) == 0xF1;

    /// <summary>
    /// Covers the eight CommandCode values; any other value throws ArgumentOutOfRangeException.
    /// </summary>
    public static string GetModelName(CommandCode model)
    {
        return model switch
        {
            CommandCode.Idle => StringTable.tm(),
            CommandCode.Active => StringTable.tN(),
            CommandCode.Paused => StringTable.tM(),
            CommandCode.Resumed => StringTable.tn(),
            CommandCode.Stopped => StringTable.tO(),
            CommandCode.Halted => StringTable.to(),
            CommandCode.Faulted => StringTable.tP(),
            CommandCode.Recovering => StringTable.tp(),
            _ => throw new ArgumentOutOfRangeException(StringTable.uX())
        };
    }

    /// <summary>
    /// Accepts the same eight values as GetModelName, so a model that has a name also has a key.
    /// </summary>
    public static string GetModelLookupKey(CommandCode model, string suffix)
    {
        return model switch
        {
            CommandCode.Idle => StringTable.BBt() + suffix,
            CommandCode.Active => StringTable.BBU() + suffix,
            CommandCode.Paused => StringTable.BBu() + suffix,
            CommandCode.Resumed => StringTable.BBV() + suffix,
            CommandCode.Stopped => StringTable.BBv() + suffix,
            CommandCode.Halted => StringTable.BBW() + suffix,
            CommandCode.Faulted => StringTable.BBw() + suffix,
            CommandCode.Recovering => StringTable.BBX() + suffix,
            _ => throw new ArgumentOutOfRangeException(StringTable.uX())
        };
    }

    /// <summary>
    /// On every failure status stays default, offset stays -1 and error holds a message; on success
    /// offset is the index of the frame start byte, 0 or 1.
    /// </summary>
    internal static bool TryParseFrame(byte[] buffer, int length, ushort productId, out BatteryStatus3 status, out int offset, out string error, DeviceProbing probing = DeviceProbing.A, bool fullFrame = false, CommandCode? hint = null)
    {
        status = default;
        offset = -1;
        error = string.Empty;
        // Rejects a null buffer, a length past the buffer's end, and anything under 7 bytes; the
        // message ends with the length.
        if (buffer == null || length > buffer.Length || length < MinimumFrameLength)
        {
            error = $"{StringTable.BBx()}{length}";
            return false;
        }

        // The full-frame path runs only when asked, with length exactly 33, first byte 9, and
        // probing other than A or B. The model then comes from the probing mode, not the frame; C
        // gives Active only when hint is Active, else Idle.
        if (fullFrame && length == FrameLength && buffer[0] == FrameStart && probing != DeviceProbing.A && probing != DeviceProbing.B)
        {
            CommandCode? model = probing switch
            {
                DeviceProbing.C => hint.GetValueOrDefault() == CommandCode.Active ? CommandCode.Active : CommandCode.Idle,
                DeviceProbing.b => CommandCode.Active,
                DeviceProbing.a => CommandCode.Paused,
                DeviceProbing.c => CommandCode.Resumed,
                DeviceProbing.D => CommandCode.Stopped,
                DeviceProbing.d => CommandCode.Halted,
                DeviceProbing.E => CommandCode.Faulted,
                DeviceProbing.e => CommandCode.Recovering,
                _ => null
            };
            // The low 7 bits of byte 1 hold the level, e.g. 0xD0 (208) gives 80; levels 101 to 127
            // fail.
            int level = buffer[1] & 0x7F;
            if (model.HasValue && level <= 100)
            {
                // Charging is set only for Idle or Active, when byte 1 exceeds 0x80 or the id is
                // the pro id; 0xD0 charges, 0x50 charges only on the pro id.
                bool isCharging = (model is CommandCode.Idle or CommandCode.Active) && (buffer[1] > 0x80 || IsProProductId(productId));
                status = new BatteryStatus3(level, isCharging, productId, model.Value);
                offset = 0;
                return true;
            }

            error = StringTable.BBY();
            return false;
        }

        // The scan path continues only for probing A, C, b or a.
        if (probing != DeviceProbing.A && probing != DeviceProbing.C && probing != DeviceProbing.b && probing != DeviceProbing.a)
        {
            error = StringTable.BBy();
            return false;
        }

        // Offset 0 is tried before 1, and the first offset that passes every check wins.
        foreach (int start in new[] { 0, 1 })
        {
            // An offset needs at least start + 7 bytes.
            if (length <= start + 6) continue;
            // With C and an Active hint, matching behaves as under b, so a full-length sub-type 8
            // frame maps to Active instead of Paused.
            DeviceProbing effective = probing == DeviceProbing.C && hint.GetValueOrDefault() == CommandCode.Active ? DeviceProbing.b : probing;
            if (!TryMatchFrameType(buffer, length, start, productId, effective, out CommandCode frameModel)) continue;
            // Each probing mode below keeps only the model it expects and moves on to the next
            // offset otherwise.
            if (probing == DeviceProbing.a && frameModel != CommandCode.Paused) continue;
            if (probing == DeviceProbing.b && frameModel != CommandCode.Active) continue;
            if (probing == DeviceProbing.C && frameModel != (hint.GetValueOrDefault() == CommandCode.Active ? CommandCode.Active : CommandCode.Idle)) continue;
            // A frame matched as Paused ends the scan with an error unless probing is a.
            if (probing == DeviceProbing.B || (frameModel == CommandCode.Paused && probing != DeviceProbing.a))
            {
                error = StringTable.BBZ();
                return false;
            }

            // Raw 0 to 100 is the percent itself, with charging reported only for the pro id.
            // Above 128 (not Paused) it means charging plus raw - 128, e.g. 0xE4 (228) gives 100.
            // Raw 101 to 128 fails.
            int raw = buffer[start + 1];
            int percent;
            bool charging;
            if (raw >= 0 && raw <= 100)
            {
                percent = raw;
                charging = IsProProductId(productId);
            }
            else if (raw > 128 && frameModel != CommandCode.Paused)
            {
                percent = raw - 128;
                charging = true;
            }
            else
            {
                error = $"{StringTable.BBz()}{frameModel}{StringTable.BbA()}{raw}{StringTable.aFA()}{start}";
                return false;
            }

            // Catches raw 229 to 255, which leaves percent 101 to 127.
            if (percent < 0 || percent > 100)
            {
                error = $"{StringTable.Bba()}{percent}{StringTable.awE()}{raw}{StringTable.aFA()}{start}";
                return false;
            }

            status = new BatteryStatus3(percent, charging, productId, frameModel);
            offset = start;
            return true;
        }

        // When no offset matches, the error shows up to the first 8 bytes as space-separated hex,
        // then the length.
        string hex = BitConverter.ToString(buffer.Take(Math.Min(length, 8)).ToArray()).Replace('-', ' ');
        error = $"{StringTable.BbB()}{hex}{StringTable.agn()}{length}";
        return false;
    }

    /// <summary>
    /// Needs byte 9 at start. Sub-type 2 at start + 3 gives Idle at either offset and any length.
    /// Sub-type 5 gives Active only at offset 0 with length 33. Sub-type 8 needs offset 0, length
    /// 33 and id 21036, and gives Active under b, else Paused.
    /// </summary>
    private static bool TryMatchFrameType(byte[] buffer, int length, int start, ushort productId, DeviceProbing probing, out CommandCode model)
    {
        model = CommandCode.Idle;
        if (buffer[start] != FrameStart)
        {
            return false;
        }

        byte subType = buffer[start + 3];
        if (subType == SubTypeTwo)
        {
            model = CommandCode.Idle;
            return true;
        }

        if (start == 0 && length == FrameLength && subType == SubTypeFive)
        {
            model = CommandCode.Active;
            return true;
        }

        if (start == 0 && productId == StandardProductId && length == FrameLength && subType == SubTypeEight)
        {
            model = probing == DeviceProbing.b ? CommandCode.Active : CommandCode.Paused;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A null Model lets FindModelPair count the entry as a candidate for any model, though such an
    /// entry makes the pair fail.
    /// </summary>
    internal readonly record struct ProductEntry(string Key, ushort Pid, CommandCode? Model);

    /// <summary>
    /// Present, Verified, Pid and the case-insensitive Model drive every filter in FindUniqueKey.
    /// </summary>
    internal readonly record struct DeviceRecord(string Key, string Model, ushort Pid, bool Present, bool Verified);
}

internal readonly record struct BatteryStatus3(int Percent, bool IsCharging, ushort ProductId, CommandCode Model);

internal static class AdvertisementParser
{
    public const ushort FrameSignature = 52242;
    public const int MinFrameLength = 12;
    public const string V11MaxName = "iKF-V11 Max";
    public const string PluginKey = "ikf-bluetooth-plugin";

    /// <summary>
    /// Needs company id 52242, at least 12 bytes and a leading 3F 77. In byte 2 the low 7 bits give
    /// the percent and the high bit gives charging; e.g. 0xB2 is 50 and charging. A percent of 0 or
    /// above 100 is rejected.
    /// </summary>
    public static bool TryParseAdvertisement(ushort companyId, ReadOnlySpan<byte> data, out BatteryReport2 report)
    {
        report = default;
        if (companyId != FrameSignature || data.Length < MinFrameLength || data[0] != 0x3F || data[1] != 0x77)
        {
            return false;
        }

        int percent = data[2] & 0x7F;
        if (percent is < 1 or > 100)
        {
            return false;
        }

        ulong mac = 0;
        // When the high bit of byte 5 is set, bytes 6 to 11 are read big-endian into 48 bits, e.g.
        // 01 02 03 04 05 06 gives 0x010203040506.
        if ((data[5] & 0x80) != 0)
        {
            foreach (byte value in data.Slice(6, 6))
            {
                mac = mac << 8 | value;
            }
        }

        bool isCharging = (data[2] & 0x80) != 0;
        // With the flag clear the value stays 0 and so becomes null.
        ulong? address = IsValidMac(mac) ? mac : null;
        report = new BatteryReport2(percent, isCharging, address);
        return true;
    }

    public static bool IsValidMac(ulong mac)
    {
        // Rejects 0 and the all-ones 48-bit value or anything above it.
        return mac > 0 && mac < 0xFFFFFFFFFFFF;
    }

    /// <summary>
    /// Cuts the formatted hex into six two-character groups, the last taking the rest, joined by a
    /// separator string; Substring throws if the text is under 11 characters.
    /// </summary>
    public static string FormatMacAddress(ulong mac)
    {
        string hex = mac.ToString(StringTable.BbC());
        return $"{StringTable.Bbc()}{hex.Substring(0, 2)}{StringTable.VO()}{hex.Substring(2, 2)}{StringTable.VO()}{hex.Substring(4, 2)}{StringTable.VO()}{hex.Substring(6, 2)}{StringTable.VO()}{hex.Substring(8, 2)}{StringTable.VO()}{hex.Substring(10)}";
    }
}
