/*
 * Describes a family of HID keyboards, gamepads and mice by product ID and supplies the byte-level
 * helpers for asking them for a battery level. GetProfile looks an ID up in ProductTable and falls
 * back to a generic keyboard profile. The profile's ProbeKind then drives the rest.
 * MatchesDescriptor decides from a HID report descriptor whether a device item fits that kind and
 * whether reports carry a leading byte. BuildCommand creates the request for that kind and offset,
 * and TryParseResponse checks the reply and reads the level. BuildPacket and TryFindBatteryReport
 * form a separate pair keyed only on the two main product IDs.
 */
using EasyBluetooth.Models;
using Localization;
using HidSharp.Reports;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Devices2;
internal static class DeviceCatalog3
{
    /// <summary>
    /// Selects both the request bytes and the rules for reading the reply; several product IDs
    /// share one kind, and the USB and wireless entries of one model can use different kinds.
    /// </summary>
    internal enum ProbeKind
    {
        Standard,
        StandardAlt,
        GamepadLegacy,
        GamepadExtended,
        KeyboardMode,
        Dongle,
        MouseReport,
    }
    /// <summary>
    /// Uses the same field-wise equality, hashing, cloning and deconstruction pattern as a record;
    /// Role is derived from Type, so it is printed but not compared.
    /// </summary>
    internal sealed class DeviceProfile(string Name, string ModelKey, DeviceType Type, ProbeKind Query, bool IsUsb = false) : IEquatable<DeviceProfile>
    {
        private readonly string name = Name;
        private readonly string modelKey = ModelKey;
        private readonly DeviceType type = Type;
        private readonly ProbeKind query = Query;
        private readonly bool isUsb = IsUsb;

        private Type EqualityContract => typeof(DeviceProfile);

        public string Name
        {
            get => name;
            init => name = value;
        }

        public string ModelKey
        {
            get => modelKey;
            init => modelKey = value;
        }

        public DeviceType Type
        {
            get => type;
            init => type = value;
        }

        public ProbeKind Query
        {
            get => query;
            init => query = value;
        }

        public bool IsUsb
        {
            get => isUsb;
            init => isUsb = value;
        }

        /// <summary>
        /// Mouse and Gamepad map to their own table strings; every other DeviceType, Keyboard
        /// included, gets the third.
        /// </summary>
        public string Role
        {
            get
            {
                var deviceType = Type;
                if (deviceType == DeviceType.Mouse)
                {
                    return StringTable.Ur();
                }

                if (deviceType == DeviceType.Gamepad)
                {
                    return StringTable.Us();
                }

                return StringTable.UR();
            }
        }

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(StringTable.CkP());
            builder.Append(StringTable.RE());
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(StringTable.aQB());
            builder.Append((object?)Name);
            builder.Append(StringTable.aKU());
            builder.Append((object?)ModelKey);
            builder.Append(StringTable.BIx());
            builder.Append(Type.ToString());
            builder.Append(StringTable.afG());
            builder.Append(Query.ToString());
            builder.Append(StringTable.aSL());
            builder.Append(IsUsb.ToString());
            builder.Append(StringTable.aLn());
            builder.Append((object?)Role);
            return true;
        }

        public static bool operator !=(DeviceProfile? left, DeviceProfile? right)
        {
            return !(left == right);
        }

        public static bool operator ==(DeviceProfile? left, DeviceProfile? right)
        {
            return (object?)left == right || (left is not null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            // Combines the type hash and the five stored fields by multiply-and-add with
            // -1521134295; Role is left out because it follows from Type.
            return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(name)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(modelKey)) * -1521134295 + EqualityComparer<DeviceType>.Default.GetHashCode(type)) * -1521134295 + EqualityComparer<ProbeKind>.Default.GetHashCode(query)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isUsb);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as DeviceProfile);
        }

        /// <summary>
        /// After the reference and type checks, compares only the five stored fields, so separate
        /// instances built from the same values are equal.
        /// </summary>
        public bool Equals(DeviceProfile? other)
        {
            return (object?)this == other || ((object?)other is not null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(name, other.name) && EqualityComparer<string>.Default.Equals(modelKey, other.modelKey) && EqualityComparer<DeviceType>.Default.Equals(type, other.type) && EqualityComparer<ProbeKind>.Default.Equals(query, other.query) && EqualityComparer<bool>.Default.Equals(isUsb, other.isUsb));
        }

        public DeviceProfile Clone()
        {
            return new DeviceProfile(this);
        }

        /// <summary>
        /// Copy constructor behind Clone; it chains to the primary constructor with the original's
        /// fields.
        /// </summary>
        private DeviceProfile(DeviceProfile original)
            : this(original.name, original.modelKey, original.type, original.query, original.isUsb)
        {
        }

        public void Deconstruct(out string name, out string modelKey, out DeviceType type, out ProbeKind query, out bool isUsb)
        {
            name = Name;
            modelKey = ModelKey;
            type = Type;
            query = Query;
            isUsb = IsUsb;
        }
    }

    public const int VendorId = 11720;

    /// <summary>
    /// Also a key of ProductTable; BuildDefaultPacket uses it, so default packets get the full
    /// 64-byte layout with the header at index 0.
    /// </summary>
    public const ushort PrimaryProductId = 8238;

    /// <summary>
    /// The one product whose packets are CompactReportSize bytes long, with the header shifted to
    /// index 1, in both BuildPacket and GetPacketLength.
    /// </summary>
    public const ushort SecondaryProductId = 20993;

    public const string BrandKey = "8bitdo";

    public const string Retro87Name = "8BitDo Retro87";

    public const string Retro87C64Name = "8BitDo Retro87 C64";

    public const string Dongle24GName = "8BitDo 2.4G Device";

    /// <summary>
    /// Length of the probe request and reply, before the extra leading byte added when a descriptor
    /// uses no report IDs.
    /// </summary>
    public const int ReportSize = 64;

    public const int CompactReportSize = 33;

    public const int HeaderLength = 11;

    public const int PayloadLength = 10;

    public const int RetryDelayMs = 250;

    public const int ProbeTimeoutMs = 3000;

    internal const string ControllerDisplayName = "8BitDo Ultimate 2 Wireless Controller - WUCHANG: Fallen Feathers";

    /// <summary>
    /// Base profiles reused in ProductTable; the USB entries are new copies of these with IsUsb
    /// set, and some also swap the ProbeKind.
    /// </summary>
    private static readonly DeviceProfile KeyboardA = new DeviceProfile(StringTable.BLl(), StringTable.BLM(), DeviceType.Keyboard, ProbeKind.Standard);

    private static readonly DeviceProfile KeyboardB = new DeviceProfile(StringTable.BLm(), StringTable.BLN(), DeviceType.Keyboard, ProbeKind.Standard);

    private static readonly DeviceProfile KeyboardC = new DeviceProfile(StringTable.BLn(), StringTable.BLO(), DeviceType.Keyboard, ProbeKind.StandardAlt);

    private static readonly DeviceProfile GamepadA = new DeviceProfile(StringTable.BLo(), StringTable.BLP(), DeviceType.Gamepad, ProbeKind.GamepadLegacy);

    private static readonly DeviceProfile GamepadB = new DeviceProfile(StringTable.BLp(), StringTable.BLQ(), DeviceType.Gamepad, ProbeKind.GamepadLegacy);

    /// <summary>
    /// Maps each known product ID to its profile. Because equality is by value, entry 8232 differs
    /// from 8238 only by IsUsb. Key 8265 copies KeyboardC with GamepadExtended and keeps IsUsb
    /// false, while 8297 and 8334 switch their gamepad base to KeyboardMode.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, DeviceProfile> ProductTable = new Dictionary<int, DeviceProfile>
    {
        [8238] = KeyboardA,
        [20993] = new DeviceProfile(StringTable.BLq(), StringTable.BLR(), DeviceType.Keyboard, ProbeKind.Standard),
        [8232] = new DeviceProfile(KeyboardA.Name, KeyboardA.ModelKey, KeyboardA.Type, KeyboardA.Query, IsUsb: true),
        [12326] = new DeviceProfile(KeyboardB.Name, KeyboardB.ModelKey, KeyboardB.Type, KeyboardB.Query, IsUsb: true),
        [12327] = KeyboardB,
        [8250] = new DeviceProfile(KeyboardC.Name, KeyboardC.ModelKey, KeyboardC.Type, KeyboardC.Query, IsUsb: true),
        [8265] = new DeviceProfile(KeyboardC.Name, KeyboardC.ModelKey, KeyboardC.Type, ProbeKind.GamepadExtended, KeyboardC.IsUsb),
        [8282] = new DeviceProfile(StringTable.BLr(), StringTable.BLS(), DeviceType.Keyboard, ProbeKind.StandardAlt, IsUsb: true),
        [8285] = new DeviceProfile(StringTable.BLs(), StringTable.BLT(), DeviceType.Mouse, ProbeKind.GamepadExtended, IsUsb: true),
        [24595] = new DeviceProfile(StringTable.BLt(), StringTable.BLU(), DeviceType.Gamepad, ProbeKind.Dongle),
        [8294] = new DeviceProfile(GamepadB.Name, GamepadB.ModelKey, GamepadB.Type, GamepadB.Query, IsUsb: true),
        [8297] = new DeviceProfile(GamepadB.Name, GamepadB.ModelKey, GamepadB.Type, ProbeKind.KeyboardMode, IsUsb: true),
        [8317] = GamepadB,
        [8332] = new DeviceProfile(GamepadA.Name, GamepadA.ModelKey, GamepadA.Type, GamepadA.Query, IsUsb: true),
        [8334] = new DeviceProfile(GamepadA.Name, GamepadA.ModelKey, GamepadA.Type, ProbeKind.KeyboardMode, IsUsb: true),
        [8335] = GamepadA,
        [8309] = new DeviceProfile(StringTable.BLu(), StringTable.BLV(), DeviceType.Mouse, ProbeKind.MouseReport),
        [8310] = new DeviceProfile(StringTable.BLv(), StringTable.BLV(), DeviceType.Mouse, ProbeKind.MouseReport, IsUsb: true)
    };

    internal static IReadOnlyDictionary<int, DeviceProfile> Products => ProductTable;

    /// <summary>
    /// Never returns null: an unknown ID gets a new generic keyboard profile with the Standard
    /// probe, so callers that must tell known from unknown IDs use IsKnownProduct instead.
    /// </summary>
    internal static DeviceProfile GetProfile(int productId)
    {
        if (!Products.TryGetValue(productId, out var profile))
        {
            return new DeviceProfile(StringTable.BLi(), StringTable.BLJ(), DeviceType.Keyboard, ProbeKind.Standard);
        }

        return profile;
    }

    public static byte[] BuildDefaultPacket(int length)
    {
        return BuildPacket(PrimaryProductId, length);
    }

    /// <summary>
    /// Rejects a length shorter than GetPacketLength for the ID, then writes three header bytes at
    /// index 0, or at 1 for SecondaryProductId, and leaves the rest zero. For example,
    /// BuildPacket(20993, 33) gives 33 bytes with 129, 4, 10 at indices 1 to 3, and
    /// BuildPacket(20993, 32) throws. Longer lengths are accepted and zero-padded.
    /// </summary>
    public static byte[] BuildPacket(int productId, int length)
    {
        var required = GetPacketLength(productId);
        if (length < required)
        {
            throw new ArgumentOutOfRangeException(StringTable.BLj(), length, $"{StringTable.BLK()}{required}{StringTable.BLk()}{productId.ToString(StringTable.hW())}{StringTable.Lk()}");
        }

        var packet = new byte[length];
        var start = productId == SecondaryProductId ? 1 : 0;
        packet[start] = 129;
        packet[start + 1] = 4;
        packet[start + 2] = 10;
        return packet;
    }

    public static int GetPacketLength(int productId)
    {
        if (productId != SecondaryProductId)
        {
            return ReportSize;
        }

        return CompactReportSize;
    }

    /// <summary>
    /// Tries offsets 0 and 1, so a reply with or without a leading byte is accepted. At a given
    /// start the data must extend past start + 10 and begin with 2, 4, 3, 10, and the byte at start
    /// + 10 is the percent. For example, 2,4,3,10, then six zeros, then 57 gives percent 57 at
    /// offset 0. A matched value above 100 fails at once, without trying offset 1.
    /// </summary>
    public static bool TryFindBatteryReport(ReadOnlySpan<byte> data, out int percent, out int offset, out string error)
    {
        percent = -1;
        offset = -1;
        error = string.Empty;
        int length;
        foreach (var start in new int[2]
        {
            0,
            1
        })
        {
            if (data.Length > start + 10 && data[start] == 2 && data[start + 1] == 4 && data[start + 2] == 3 && data[start + 3] == 10)
            {
                int value = data[start + 10];
                if (value is < 0 or > 100)
                {
                    error = $"{StringTable.aFc()}{value}{StringTable.aFA()}{start}";
                    return false;
                }

                percent = value;
                offset = start;
                return true;
            }
        }

        // When neither offset matches, the error ends with a hex dump of at most the first 16
        // bytes; empty input leaves only the prefix text.
        length = Math.Min(data.Length, 16);
        error = StringTable.BLL() + ToHex(data.Slice(0, length));
        return false;
    }

    public static bool IsKnownProduct(int productId)
    {
        return Products.ContainsKey(productId);
    }

    public static string GetProductName(int productId)
    {
        return GetProfile(productId).Name;
    }

    public static string GetModelKey(int productId)
    {
        return GetProfile(productId).ModelKey;
    }

    /// <summary>
    /// Returns false only for table IDs other than PrimaryProductId and SecondaryProductId; those
    /// two IDs and any unknown ID return true.
    /// </summary>
    internal static bool IsUnsupportedProduct(int productId)
    {
        if (productId is not PrimaryProductId and not SecondaryProductId && Products.ContainsKey(productId))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every product ID passes except 8288, which is not a key of ProductTable.
    /// </summary>
    internal static bool IsSupportedRevision(int productId)
    {
        return productId != 8288;
    }

    /// <summary>
    /// Sets offset to 1 when the descriptor uses no report IDs, so every report carries a leading
    /// zero byte, and to 0 otherwise. It then looks for any device item with a vendor usage for the
    /// kind. With report IDs, that item needs an output report with ID 129 and an input report with
    /// ID 2, both of length 64. Without report IDs, both reports use ID 0 and length 65.
    /// MouseReport instead needs no report IDs and a feature report with ID 0 and length 65.
    /// </summary>
    internal static bool MatchesDescriptor(ReportDescriptor descriptor, ProbeKind kind, out int offset)
    {
        offset = ((!descriptor.ReportsUseID) ? 1 : 0);
        var reportLength = ReportSize + offset;
        var outputReportId = ((offset == 0) ? 129 : 0);
        var inputReportId = ((offset == 0) ? 2 : 0);
        var usesNoReportId = offset == 1;
        // Dongle devices match only when the descriptor uses report IDs.
        if (kind == ProbeKind.Dongle && usesNoReportId)
        {
            return false;
        }

        return descriptor.DeviceItems.Any(delegate(DeviceItem item)
        {
            if (item.Usages.GetAllValues().Any(usage => IsVendorUsage(kind, usage)))
            {
                if (kind == ProbeKind.MouseReport)
                {
                    if (usesNoReportId)
                    {
                        return item.Reports.Any((Report report) => report.ReportType == ReportType.Feature && report.ReportID == 0 && report.Length == 65);
                    }

                    return false;
                }

                return item.Reports.Any((Report report) => report.ReportType == ReportType.Output && report.ReportID == outputReportId && report.Length == reportLength) && item.Reports.Any((Report report) => report.ReportType == ReportType.Input && report.ReportID == inputReportId && report.Length == reportLength);
            }

            return false;
        });
    }

    /// <summary>
    /// Reads the usage page from the upper 16 bits: Dongle needs exactly page 65440, and every
    /// other kind accepts any page from 65280 up.
    /// </summary>
    internal static bool IsVendorUsage(ProbeKind kind, uint usage)
    {
        if (kind != ProbeKind.Dongle)
        {
            return usage >> 16 >= 65280;
        }

        return usage >> 16 == 65440u;
    }

    /// <summary>
    /// MouseReport ignores offset and always builds a 65-byte buffer with fixed bytes at indices 3,
    /// 4 and 6. This works because MatchesDescriptor accepts that kind only when offset is 1. Other
    /// kinds get ReportSize + offset bytes with their prefix copied at offset, so with offset 1 the
    /// first byte stays 0. For example, Standard with offset 1 gives 65 bytes starting 0, 129, 4,
    /// 10.
    /// </summary>
    internal static byte[] BuildCommand(ProbeKind kind, int offset)
    {
        byte[] command;
        ReadOnlySpan<byte> body;
        if (kind == ProbeKind.MouseReport)
        {
            command = new byte[65];
            command[3] = 2;
            command[4] = 2;
            command[6] = 131;
            return command;
        }

        command = new byte[ReportSize + offset];
        ReadOnlySpan<byte> prefix;
        switch (kind)
        {
            case ProbeKind.GamepadLegacy:
                prefix = new byte[3] { 129, 5, 192 };
                break;
            case ProbeKind.GamepadExtended:
                prefix = new byte[11]
                {
                    129,
                    5,
                    192,
                    0,
                    0,
                    0,
                    46,
                    0,
                    0,
                    0,
                    48
                };
                break;
            case ProbeKind.KeyboardMode:
                prefix = new byte[3] { 129, 133, 192 };
                break;
            case ProbeKind.Dongle:
                prefix = new byte[7] { 129, 4, 33, 1, 0, 0, 6 };
                break;
            default:
                prefix = new byte[3] { 129, 4, 10 };
                break;
        }

        body = prefix;
        body.CopyTo(command.AsSpan(offset));
        return command;
    }

    internal static bool TryParseResponse(ProbeKind kind, ReadOnlySpan<byte> response, int offset, out int level, out bool charging)
    {
        level = -1;
        charging = false;
        // The reply must have the same length as the request, and with offset 1 its leading byte
        // must be 0; payload is then the 64 bytes after that byte.
        if (response.Length != ReportSize + offset || (offset == 1 && response[0] != 0))
        {
            return false;
        }

        var payload = response.Slice(offset, response.Length - offset);
        bool matches;
        // Header checks per kind; the default branch covers GamepadLegacy and KeyboardMode and
        // accepts either 4 or 5 as the second byte.
        switch (kind)
        {
            case ProbeKind.Standard:
            case ProbeKind.StandardAlt:
                matches = payload.StartsWith(new byte[4] { 2, 4, 3, 10 });
                break;
            case ProbeKind.Dongle:
                matches = payload.StartsWith(new byte[6] { 2, 4, 4, 0, 33, 1 });
                break;
            case ProbeKind.MouseReport:
                matches = payload[0] == 161 && payload[2] == 2 && payload[3] == 2 && payload[5] == 131;
                break;
            case ProbeKind.GamepadExtended:
                matches = payload[0] == 2 && payload[1] == 5 && payload[4] == 192;
                break;
            default:
                matches = payload[0] == 2 && (payload[1] is 4 or 5) && payload[4] == 192;
                break;
        }

        int levelIndex;
        // StandardAlt falls through to the default index 21 together with the gamepad kinds, not
        // the index 10 that Standard uses.
        switch (kind)
        {
            case ProbeKind.Standard:
                levelIndex = 10;
                break;
            case ProbeKind.Dongle:
                levelIndex = 18;
                break;
            case ProbeKind.MouseReport:
                levelIndex = 7;
                break;
            default:
                levelIndex = 21;
                break;
        }

        var index = levelIndex;
        // The && short-circuits, so the level byte is read only after the header has matched; a
        // level above 100 rejects the reply.
        var valid = matches && payload[index] <= 100;
        if (!valid)
        {
            return false;
        }

        level = payload[index];
        // Charging is reported only for Dongle, from payload byte 23; every other kind returns
        // false.
        charging = kind == ProbeKind.Dongle && payload[23] == 2;
        return true;
    }

    /// <summary>
    /// BitConverter joins the bytes with dashes, and swapping those for spaces gives text like 02
    /// 04 03.
    /// </summary>
    private static string ToHex(ReadOnlySpan<byte> data)
    {
        return BitConverter.ToString(data.ToArray()).Replace('-', ' ');
    }
}
