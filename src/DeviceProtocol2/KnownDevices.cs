/*
 * Holds a fixed catalogue of device profiles and resolves a USB vendor/product ID pair, an
 * optional product name or a six-byte token to matching entries. The private factory helpers build
 * every entry through CreateProfile and then adjust family-specific fields with record `with`
 * expressions. FindDevices is the base lookup: it narrows by raw ID and then, when possible, by
 * normalized name. FindDevicesForProbe, FindDeviceInFamily and PickUnique layer probe rules,
 * family filters and uniqueness on top of it. The ID predicates are separate hard-coded checks and
 * are not derived from the table.
 */
namespace DeviceProtocol2;

/// <summary>
/// Stateless: the only data is the profile table, which is built once during static initialization
/// and never modified afterwards.
/// </summary>
internal static class KnownDevices
{
    /// <summary>
    /// Table order is kept by every lookup, since they all use LINQ over this list. Several entries
    /// share an ID pair, so raw lookups can return many profiles. For example, every dongle also
    /// carries (0x41E4, 0x2001), and pid 0x101D under 0x3837 matches three primary entries. The one
    /// primary entry with a `with` block keeps its own display name but takes its Key from its
    /// alias, so that Key does not come from DisplayName.
    /// </summary>
    private static readonly IReadOnlyList<DeviceProfile> AllModels = Array.AsReadOnly(new[]
    {
        PrimaryProfile(Localization.StringTable.auF(), 0x4035, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auf(), 0x4042, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auG(), 0x4026, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.aug(), 0x4034, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auH(), 0x403B, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auh(), 0x4027, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auI(), 0x403C, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.aui(), 0x4028, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auJ(), 0x4030, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auj(), 0x4031, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auK(), 0x4032, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auk(), 0x403D, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auL(), 0x4033, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.aul(), 0x403A, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auM(), 0x403F, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.aum(), 0x4040, [0x101C]),
        PrimaryProfile(Localization.StringTable.auN(), 0x4037, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.aun(), 0x4038, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auO(), 0x4036, [0x1014, 0x1018]),
        PrimaryProfile(Localization.StringTable.auo(), 0x402A, [0x1016]),
        PrimaryProfile(Localization.StringTable.auP(), 0x403E, [0x101D]),
        PrimaryProfile(Localization.StringTable.aup(), 0x4029, [0x101D]),
        PrimaryProfile(Localization.StringTable.auQ(), 0x4041, [0x101D]) with
        {
            Key = BuildKey(Localization.StringTable.auq(), DeviceFamily.A),
            Aliases = [Localization.StringTable.auq()]
        },
        VendorProfile(Localization.StringTable.auR(), [Identity(0x5253, 0x20, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], [Localization.StringTable.aur()], 0x20),
        VendorProfile(Localization.StringTable.auS(), [Identity(0x5253, 0x30, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x30),
        VendorProfile(Localization.StringTable.aus(), [Identity(0x5253, 0x31, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x31),
        VendorProfile(Localization.StringTable.auT(), [Identity(0x5253, 0xC0, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0xC0),
        VendorProfile(Localization.StringTable.aut(), [Identity(0x5253, 0xB0, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0xB0),
        VendorProfile(Localization.StringTable.auU(), [Identity(0x3837, 0x4015, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x4015),
        VendorProfile(Localization.StringTable.auu(), [Identity(0x5253, 0xB1, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0xB1),
        VendorProfile(Localization.StringTable.auV(), [Identity(0x3837, 0x4016, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x4016),
        VendorProfile(Localization.StringTable.auv(), [Identity(0x5253, 0x70, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x70),
        VendorProfile(Localization.StringTable.auW(), [Identity(0x5253, 0x10, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x10),
        VendorProfile(Localization.StringTable.auw(), [Identity(0x5253, 0x11, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x11),
        VendorProfile(Localization.StringTable.auX(), [Identity(0x3837, 0x4018, true), Identity(0x3837, 0x100A), Identity(0x3837, 0x100B), Identity(0x5253, 0x100A), Identity(0x5253, 0x100B), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x4018),
        VendorProfile(Localization.StringTable.aux(), [Identity(0x3837, 0x4023, true), Identity(0x3837, 0x100A), Identity(0x3837, 0x100B), Identity(0x5253, 0x100A), Identity(0x5253, 0x100B), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x4023),
        VendorProfile(Localization.StringTable.auY(), [Identity(0x3837, 0x4019, true), Identity(0x3837, 0x100A), Identity(0x3837, 0x100B), Identity(0x5253, 0x100A), Identity(0x5253, 0x100B), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x4019),
        VendorProfile(Localization.StringTable.auy(), [Identity(0x3837, 0x4021, true), Identity(0x3837, 0x100A), Identity(0x3837, 0x100B), Identity(0x5253, 0x100A), Identity(0x5253, 0x100B), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x4021),
        VendorProfile(Localization.StringTable.auZ(), [Identity(0x3837, 0x4011, true), Identity(0x3837, 0x100A), Identity(0x3837, 0x1009), Identity(0x5253, 0x100A), Identity(0x5253, 0x1009)], Array.Empty<string>(), 0x4011),
        VendorProfile(Localization.StringTable.auz(), [Identity(0x3837, 0x4110, true), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x4110),
        VendorProfile(Localization.StringTable.aVA(), [Identity(0x3837, 0x1001), Identity(0x3837, 0x4150, true), Identity(0x5253, 0x1001), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x4150),
        VendorProfile(Localization.StringTable.aVa(), [Identity(0x3837, 0x100A), Identity(0x3837, 0x4022, true), Identity(0x3837, 0x100B), Identity(0x5253, 0x100A), Identity(0x5253, 0x100B)], Array.Empty<string>(), 0x4022),
        VendorProfile(Localization.StringTable.aVB(), [Identity(0x41E4, 0x1102), Identity(0x3837, 0x100C), Identity(0x41E4, 0x1101, true), Identity(0x5253, 0x1102), Identity(0x5253, 0x100C)], Array.Empty<string>(), 0x1101),
        VendorProfile(Localization.StringTable.aVb(), [Identity(0x0BDA, 0x4762), Identity(0x3837, 0x100C), Identity(0x5253, 0x2B67, true), Identity(0x5253, 0x4762), Identity(0x5253, 0x100C)], Array.Empty<string>(), 0x2B67),
        VendorProfile(Localization.StringTable.aVC(), [Identity(0x0BDA, 0x4762, true), Identity(0x5253, 0x4762), Identity(0x5253, 0x1020)], [Localization.StringTable.aVc()], 0x4762),
        VendorProfile(Localization.StringTable.aVD(), [Identity(0x0BDA, 0x4762, true), Identity(0x3837, 0x100C), Identity(0x5253, 0x4762), Identity(0x5253, 0x1020), Identity(0x5253, 0x100C)], [Localization.StringTable.aVd()], 0x4762),
        VendorProfile(Localization.StringTable.aVE(), [Identity(0x3837, 0x4010, true), Identity(0x5253, 0xA1), Identity(0x5253, 0x1021), Identity(0x5253, 0x1020)], Array.Empty<string>(), 0x4010),
        DongleProfile(Localization.StringTable.aUn(), Localization.StringTable.aVe(), 6, [Identity(0x41E4, 0x2201, true)], [Localization.StringTable.aVF(), Localization.StringTable.aUn()]),
        DongleProfile(Localization.StringTable.aVf(), Localization.StringTable.aVG(), 6, [Identity(0x05AC, 0x024F, true)], [Localization.StringTable.aVg(), Localization.StringTable.aVH()]),
        DongleProfile(Localization.StringTable.aUO(), Localization.StringTable.aVh(), 6, [Identity(0x258A, 0x010C, true), Identity(0x3554, 0xFA09, true)], [Localization.StringTable.aVI(), Localization.StringTable.aUO()]),
        DongleProfile(Localization.StringTable.aVi(), Localization.StringTable.aVJ(), 6, [Identity(0x258A, 0x010C, true), Identity(0x3554, 0xFA09, true)], [Localization.StringTable.aVj(), Localization.StringTable.aVi()]),
        DongleProfile(Localization.StringTable.aVK(), Localization.StringTable.aVk(), 6, [Identity(0x258A, 0x010C, true), Identity(0x3554, 0xFA09, true)], [Localization.StringTable.aVL(), Localization.StringTable.aVK()]),
        DongleProfile(Localization.StringTable.aVl(), Localization.StringTable.aVM(), 9, [Identity(0x258A, 0x01B9, true), Identity(0x258A, 0x01BB, true)], [Localization.StringTable.aVm(), Localization.StringTable.aVl()]),
        DongleProfile(Localization.StringTable.aVN(), Localization.StringTable.aVn(), 6, [Identity(0x258A, 0x010C, true), Identity(0x3554, 0xFA09, true)], [Localization.StringTable.aVO(), Localization.StringTable.aVN()]),
        DongleProfile(Localization.StringTable.aVo(), Localization.StringTable.aVP(), 6, [Identity(0x258A, 0x010C, true), Identity(0x3554, 0xFA09, true)], [Localization.StringTable.aVp(), Localization.StringTable.aVo()]),
        DongleProfile(Localization.StringTable.aVQ(), Localization.StringTable.aVq(), 9, [Identity(0x41E4, 0x2203, true), Identity(0x41E4, 0x2004, true)], [Localization.StringTable.aVR(), Localization.StringTable.aVQ()]),
        DongleProfile(Localization.StringTable.aVr(), Localization.StringTable.aVS(), 9, [Identity(0x41E4, 0x2203, true), Identity(0x41E4, 0x2004, true)], [Localization.StringTable.aVs(), Localization.StringTable.aVr()]),
        DongleProfile(Localization.StringTable.aVT(), Localization.StringTable.aVt(), 9, [Identity(0x258A, 0x01B9, true), Identity(0x258A, 0x01BB, true)], [Localization.StringTable.aVU(), Localization.StringTable.aVT()]),
        DongleProfile(Localization.StringTable.aVu(), Localization.StringTable.aVV(), 9, [Identity(0x258A, 0x01B9, true), Identity(0x258A, 0x01BB, true)], [Localization.StringTable.aVv(), Localization.StringTable.aVu()]),
        DongleProfile(Localization.StringTable.aVW(), Localization.StringTable.aVw(), 6, [Identity(0x258A, 0x010C, true)], [Localization.StringTable.aVX(), Localization.StringTable.aVW()]),
        DongleProfile(Localization.StringTable.aVx(), Localization.StringTable.aVY(), 6, [Identity(0x258A, 0x010C, true), Identity(0x3554, 0xFA09, true)], [Localization.StringTable.aVy(), Localization.StringTable.aVx()]),
        DongleProfile(Localization.StringTable.aVZ(), Localization.StringTable.aVz(), 6, [Identity(0x258A, 0x010C, true), Identity(0x3554, 0xFA09, true)], [Localization.StringTable.avA(), Localization.StringTable.aVZ()]),
        DongleProfile(Localization.StringTable.ava(), Localization.StringTable.avB(), 6, [Identity(0x05AC, 0x024F, true), Identity(0x3554, 0xFA09, true)], [Localization.StringTable.avb(), Localization.StringTable.ava()]),
        DongleProfile(Localization.StringTable.avC(), Localization.StringTable.avc(), 6, [Identity(0x3837, 0x3016, true)], [Localization.StringTable.avD(), Localization.StringTable.avC()]),
        DongleProfile(Localization.StringTable.avd(), Localization.StringTable.avE(), 9, [Identity(0x05AC, 0x024F, true), Identity(0x258A, 0x010C, true), Identity(0x3554, 0xFA09, true), Identity(0x3837, 0x3016, true), Identity(0x258A, 0x01B9, true), Identity(0x258A, 0x01BB, true), Identity(0x41E4, 0x2201, true), Identity(0x41E4, 0x2203, true), Identity(0x41E4, 0x2004, true)], [Localization.StringTable.ave()]),
        ReceiverProfile(Localization.StringTable.aUP(), 0x2025),
        ReceiverProfile(Localization.StringTable.avF(), 0x2023),
        ReceiverProfile(Localization.StringTable.avf(), 0x2029),
        GlowProfile(Localization.StringTable.avG(), 0x200E, 130),
        GlowProfile(Localization.StringTable.avg(), 0x2015, 131),
        GlowProfile(Localization.StringTable.avH(), 0x2020, 132),
        GlowProfile(Localization.StringTable.avC(), 0x2021, 133),
        CreateProfile(Localization.StringTable.avh(), DeviceFamily.B, ConnectionKind.A, [Identity(0x41E4, 0x1204, true), Identity(0x41E4, 0x1001), Identity(0x41E4, 0x1003)]),
        CreateProfile(Localization.StringTable.avI(), DeviceFamily.b, ConnectionKind.A, [Identity(0xA8A4, 0x2255, true), Identity(0x3837, 0x4245), Identity(0x3837, 0x1008)]),
        CreateProfile(Localization.StringTable.avi(), DeviceFamily.b, ConnectionKind.A, [Identity(0xA8A4, 0x2255, true), Identity(0x3837, 0x4245), Identity(0x3837, 0x1008), Identity(0x3837, 0x418C, true)]),
        CreateProfile(Localization.StringTable.avJ(), DeviceFamily.b, ConnectionKind.A, [Identity(0xA8A4, 0x2255, true), Identity(0x3837, 0x4245), Identity(0x3837, 0x1008), Identity(0x3837, 0x4042, true)]),
        CreateProfile(Localization.StringTable.avj(), DeviceFamily.b, ConnectionKind.A, [Identity(0xA8A4, 0x2255, true), Identity(0x3837, 0x4245), Identity(0x3837, 0x1008)]),
        CreateProfile(Localization.StringTable.avK(), DeviceFamily.b, ConnectionKind.A, [Identity(0xA8A4, 0x2255, true), Identity(0x3837, 0x4245), Identity(0x3837, 0x1008)]),
        CreateProfile(Localization.StringTable.avk(), DeviceFamily.b, ConnectionKind.A, [Identity(0xA8A4, 0x2255, true), Identity(0x3837, 0x4245), Identity(0x3837, 0x1008), Identity(0x3837, 0x4012, true)]),
        CreateProfile(Localization.StringTable.avL(), DeviceFamily.b, ConnectionKind.A, [Identity(0xA8A4, 0x2255, true), Identity(0x3837, 0x4245), Identity(0x3837, 0x1008), Identity(0x3837, 0x4013, true)]),
        CreateProfile(Localization.StringTable.aUS(), DeviceFamily.E, ConnectionKind.B, [Identity(0x291D, 0x385D)], null, true, true),
        CreateProfile(Localization.StringTable.avl(), DeviceFamily.E, ConnectionKind.B, [Identity(0x3837, 0x6045)]),
        HeadsetProfile(Localization.StringTable.avM(), 0x3837, 0x600D),
        HeadsetProfile(Localization.StringTable.avm(), 0x3837, 0x600A),
        HeadsetProfile(Localization.StringTable.avN(), 0x291D, 0x385D, 6),
        HeadsetProfile(Localization.StringTable.aUs(), 0x291D, 0x385D, 8),
        CreateProfile(Localization.StringTable.avn(), DeviceFamily.e, ConnectionKind.B, [Identity(0x3837, 0x6011)], null, true),
        CreateProfile(Localization.StringTable.aUp(), DeviceFamily.e, ConnectionKind.B, [Identity(0x3837, 0x6013)])
    });

    /// <summary>
    /// `is` with `or` binds as a single pattern on pid, so this reads as vid == 0x3837 &amp;&amp;
    /// (pid is one of the twelve listed values).
    /// </summary>
    internal static bool IsInterfaceProduct(int vid, int pid) => vid == 0x3837 && pid is 0x1017 or 0x200F or 0x2010 or 0x2019 or 0x201F or 0x2022 or 0x2024 or 0x2026 or 0x202A or 0x6008 or 0x6010 or 0x6012;

    /// <summary>
    /// 0x4042 is also the true product ID of one primary table entry. FindDevicesForProbe uses this
    /// check to demand a name match for that pair.
    /// </summary>
    internal static bool IsPrimaryDevice(int vid, int pid) => vid == 0x3837 && pid == 0x4042;

    /// <summary>
    /// 0x1015 is the shared second identity of every ReceiverProfile entry, so a raw lookup on this
    /// pair returns all three receivers.
    /// </summary>
    internal static bool IsSecondaryDevice(int vid, int pid) => vid == 0x3837 && pid == 0x1015;

    internal static bool IsTertiaryDevice(int vid, int pid) => vid == 0x291D && pid == 0x385D;

    /// <summary>
    /// True only for the secondary pair (0x3837, 0x1015), and only when the trimmed name equals the
    /// first string or contains the second, both ignoring case. A null name gives false.
    /// </summary>
    internal static bool MatchesProductName(int vid, int pid, string? productName)
    {
        if (IsSecondaryDevice(vid, pid))
        {
            // Trimming is done here, not in NormalizeName, because this test compares the raw name
            // directly.
            var name = productName?.Trim();
            return name != null &&
                   (name.Equals(Localization.StringTable.auC(), StringComparison.OrdinalIgnoreCase) ||
                    name.Contains(Localization.StringTable.auc(), StringComparison.OrdinalIgnoreCase));
        }

        // Every other ID pair gives false, whatever the name is.
        return false;
    }

    /// <summary>
    /// The last clause covers the two 0x3837 headset product IDs. Devices that appear only in the
    /// table, such as dongles or vendor 0x5253 entries, are not counted as known by this check.
    /// </summary>
    internal static bool IsKnownDevice(int vid, int pid) =>
        IsInterfaceProduct(vid, pid) || IsPrimaryDevice(vid, pid) ||
        IsSecondaryDevice(vid, pid) ||
        IsTertiaryDevice(vid, pid) ||
        (vid == 0x3837 && pid is 0x600A or 0x600D);

    internal static IReadOnlyList<DeviceProfile> Models => AllModels;

    /// <summary>
    /// Two table entries share a display name, and dongles reuse names as aliases. Distinct with
    /// OrdinalIgnoreCase keeps the first spelling of each name in table order.
    /// </summary>
    internal static string[] SupportedDisplayNames =>
        Models.Select(static m => m.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Two-stage match. First it collects every profile that has an identity with this exact
    /// vid/pid, whether or not that identity is noised. Then it narrows that set by name.
    /// </summary>
    internal static IReadOnlyList<DeviceProfile> FindDevices(int vid, int pid, string? productName = null)
    {
        var byRaw = Models.Where(m => m.Identities.Any(i => i.VendorId == vid && i.ProductId == pid)).ToArray();
        // With no usable name, the raw set is returned as is. It may be empty or may hold many
        // entries.
        if (string.IsNullOrWhiteSpace(productName))
            return byRaw;

        var byName = byRaw.Where(m => NameContains(m, productName)).ToArray();
        // A name that matches none of the candidates does not empty the result. It falls back to
        // the full raw set, so callers must not read a non-empty result as a name confirmation.
        return byName.Length > 0 ? byName : byRaw;
    }

    /// <summary>
    /// Produces the candidates for probing a device, which can be fewer than FindDevices returns.
    /// </summary>
    internal static IReadOnlyList<DeviceProfile> FindDevicesForProbe(int vid, int pid, string? productName = null)
    {
        // A secondary-pair device whose name passes MatchesProductName is not probed at all.
        if (MatchesProductName(vid, pid, productName))
            return Array.Empty<DeviceProfile>();

        // A profile is kept when it does not need a name for probing and the device is not the
        // primary pair. Otherwise it is kept only when a non-blank name matches it. The name test
        // is repeated here because FindDevices may have fallen back to unnamed results. For
        // (0x3837, 0x4042) with no name, the result is therefore empty.
        return FindDevices(vid, pid, productName).Where(m =>
            (!m.RequiresNameForProbe && !IsPrimaryDevice(vid, pid)) ||
            (!string.IsNullOrWhiteSpace(productName) && NameContains(m, productName))).ToArray();
    }

    /// <summary>
    /// Looks up one profile by family and its TrueProductId, then resolves ties by name through
    /// PickUnique.
    /// </summary>
    internal static DeviceProfile? FindDeviceByFamilyAndId(DeviceFamily family, int vid, int pid, string? productName = null)
    {
        // For family a, any identity with the right vendor is enough, because the product match is
        // carried by TrueProductId alone. For example, the 0x4015 vendor entry also lists 0x5253
        // identities, so (0x5253, 0x4015) finds it. Other families need an identity that matches
        // the exact vid/pid as well as the TrueProductId.
        var raw = Models.Where(m => m.Family == family && m.TrueProductId == pid &&
                                    m.Identities.Any(i => i.VendorId == vid && (i.ProductId == pid || m.Family == DeviceFamily.a)))
            .ToArray();
        // Two family-a entries share TrueProductId 0x4762. For that ID, only a product name equal
        // to one of them can select a result.
        return PickUnique(raw, productName);
    }

    /// <summary>
    /// Builds the token from exactly six bytes. Any other length returns null without searching.
    /// </summary>
    internal static DeviceProfile? FindByRawToken(ReadOnlySpan<byte> mac)
    {
        if (mac.Length != 6) return null;
        // Convert.ToHexString yields 12 uppercase hex digits. The comparison below is ordinal, so
        // a stored token only matches if it is written in uppercase.
        var token = Convert.ToHexString(mac);
        // SingleOrDefault throws InvalidOperationException if two profiles carry the same token.
        // Profiles without a token cannot match, because the computed string is never null.
        return Models.SingleOrDefault(m => m.Token == token);
    }

    internal static DeviceProfile? FindByToken(string token)
    {
        // Null and any string whose length is not 12 are rejected before searching.
        if (token is not { Length: 12 }) return null;
        // Unlike FindByRawToken, this comparison ignores case, so lowercase hex input also
        // matches.
        return Models.SingleOrDefault(m => string.Equals(m.Token, token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Filters the FindDevices result by family before PickUnique. FindDevices has already fallen
    /// back to the raw set when no name matched.
    /// </summary>
    internal static DeviceProfile? FindDeviceInFamily(DeviceFamily family, int vid, int pid, string? productName = null)
    {
        // A UsbDirect request also accepts Dongle entries, which lets a directly attached device
        // resolve to a dongle profile.
        var pages = FindDevices(vid, pid, productName).Where(m => m.Family == family ||
                                                                  (family == DeviceFamily.UsbDirect && m.Family == DeviceFamily.Dongle)).ToArray();
        return PickUnique(pages, productName);
    }

    /// <summary>
    /// Resolves a candidate list to at most one profile. An exact single name match wins first.
    /// Otherwise a lone candidate is returned only if it does not require a name. Anything else
    /// gives null.
    /// </summary>
    private static DeviceProfile? PickUnique(DeviceProfile[] models, string? productName)
    {
        if (!string.IsNullOrWhiteSpace(productName))
        {
            var named = models.Where(m => NameContains(m, productName)).ToArray();
            // If two or more candidates match the name, this step gives up and the count check
            // below runs on the full list instead.
            if (named.Length == 1)
                return named[0];
        }

        // Entries with RequiresName, such as the headsets, are never chosen by elimination alone.
        if (models.Length == 1 && !models[0].RequiresName)
            return models[0];
        return null;
    }

    /// <summary>
    /// Despite the name, this tests equality after normalization, not substring containment. It
    /// checks the display name first and then each alias.
    /// </summary>
    private static bool NameContains(DeviceProfile model, string? productName)
    {
        // Every shown caller tests productName with IsNullOrWhiteSpace before calling, which is
        // what the null-forgiving operator relies on.
        var normalized = NormalizeName(productName!);
        return model.Aliases.Prepend(model.DisplayName).Any(name => NormalizeName(name) == normalized);
    }

    private static string NormalizeName(string text)
    {
        // Uppercasing happens before prefix removal. The prefixes are then compared ordinally
        // against the uppercased text.
        text = text.Trim().ToUpperInvariant();
        // Each prefix is checked once, in this order. Removing the first can expose the second,
        // but a prefix that occurs again after its own removal is not stripped a second time.
        foreach (var prefix in new[] { Localization.StringTable.auD(), Localization.StringTable.aud(), Localization.StringTable.auE() })
            if (text.StartsWith(prefix, StringComparison.Ordinal))
                text = text[prefix.Length..];
        // Three substrings are all rewritten to the same replacement, so names that differ only in
        // those spellings normalize to the same value.
        text = text.Replace(Localization.StringTable.sQ(), Localization.StringTable.hx()).Replace(Localization.StringTable.aue(), Localization.StringTable.hx())
            .Replace(Localization.StringTable.wj(), Localization.StringTable.hx());
        // All whitespace is removed last, including inner spaces, so spacing differences never
        // affect a match.
        return new string(text.Where(static c => !char.IsWhiteSpace(c)).ToArray());
    }

    /// <summary>
    /// The casts to ushort keep only the low 16 bits of each ID. Every value in the table fits in
    /// 16 bits.
    /// </summary>
    private static DeviceIdentity2 Identity(int vendorId, int productId, bool noised = false) => new((ushort)vendorId, (ushort)productId, noised);

    /// <summary>
    /// A key is the lowercased family enum name, a separator, and the lowercased normalized name.
    /// Entries with the same name in different families therefore get different keys.
    /// </summary>
    private static string BuildKey(string name, DeviceFamily family) => family.ToString().ToLowerInvariant() + Localization.StringTable.VO() + NormalizeName(name).ToLowerInvariant();

    /// <summary>
    /// Base factory that every other helper calls. A null alias list becomes an empty array, so
    /// Aliases can always be enumerated. The ID array is wrapped read-only rather than copied.
    /// </summary>
    private static DeviceProfile CreateProfile(string name, DeviceFamily family, ConnectionKind usbTransport, DeviceIdentity2[] ids, string[]? aliases = null,
        bool requiresName = false, bool numberedHeadset65 = false) =>
        new(BuildKey(name, family), name, family, usbTransport, Array.AsReadOnly(ids), aliases ?? Array.Empty<string>(),
            null, 6, null, null, requiresName, numberedHeadset65, false, null);

    /// <summary>
    /// The noised identity (0x3837, pid) comes first, followed by un-noised receiver identities
    /// under the same vendor. For example, pid 0x4035 with receivers [0x1014, 0x1018] gives
    /// (0x3837,0x4035,noised), (0x3837,0x1014), (0x3837,0x1018), with TrueProductId 0x4035.
    /// </summary>
    private static DeviceProfile PrimaryProfile(string name, int pid, int[] receiverIds) =>
        CreateProfile(name, DeviceFamily.A, ConnectionKind.A, receiverIds.Select(static i => Identity(0x3837, i))
            .Prepend(Identity(0x3837, pid, true)).ToArray()) with
        {
            TrueProductId = (ushort)pid
        };

    /// <summary>
    /// trueProductId becomes TrueProductId. For family a it is the only product ID that
    /// FindDeviceByFamilyAndId compares.
    /// </summary>
    private static DeviceProfile VendorProfile(string name, DeviceIdentity2[] ids, string[]? aliases, int trueProductId) =>
        CreateProfile(name, DeviceFamily.a, ConnectionKind.A, ids, aliases) with
        {
            TrueProductId = (ushort)trueProductId
        };

    /// <summary>
    /// Every dongle gets (0x41E4, 0x2001) prepended as an extra un-noised identity. The token is
    /// what FindByRawToken and FindByToken match on, and reportId is stored as UsbReportId (6 or 9
    /// in the table).
    /// </summary>
    private static DeviceProfile DongleProfile(string name, string token, byte reportId, DeviceIdentity2[] ids, string[] aliases) =>
        CreateProfile(name, DeviceFamily.Dongle, ConnectionKind.a, ids.Prepend(Identity(0x41E4, 0x2001)).ToArray(), aliases) with
        {
            Token = token, UsbReportId = reportId
        };

    /// <summary>
    /// Family c with the noised (0x3837, pid) identity first, plus the shared (0x3837, 0x1015)
    /// identity. TrueProductId is set to pid, so FindDeviceByFamilyAndId can tell the three
    /// receivers apart.
    /// </summary>
    private static DeviceProfile ReceiverProfile(string name, int pid) =>
        CreateProfile(name, DeviceFamily.c, ConnectionKind.a, [Identity(0x3837, pid, true), Identity(0x3837, 0x1015)]) with
        {
            TrueProductId = (ushort)pid
        };

    /// <summary>
    /// Headsets always require a name, since the same ID pair is shared by several entries
    /// (0x291D:0x385D appears three times). minimumFirmware, when given, is kept as
    /// MinimumReceiverFirmware.
    /// </summary>
    private static DeviceProfile HeadsetProfile(string name, int vid, int pid, int? minimumFirmware = null) =>
        CreateProfile(name, DeviceFamily.E, ConnectionKind.B, [Identity(vid, pid)], null, true, true) with
        {
            NumberedHeadset65 = true, MinimumReceiverFirmware = minimumFirmware
        };

    /// <summary>
    /// Family C with the noised (0x3837, pid) identity plus a shared (0x3837, 0x3033) identity. The
    /// glw argument becomes GlwType, which is 130 to 133 in the table, and TrueProductId is not set
    /// here.
    /// </summary>
    private static DeviceProfile GlowProfile(string name, int pid, int glw) =>
        CreateProfile(name, DeviceFamily.C, ConnectionKind.a, [Identity(0x3837, pid, true), Identity(0x3837, 0x3033)]) with
        {
            GlwType = glw
        };
}
