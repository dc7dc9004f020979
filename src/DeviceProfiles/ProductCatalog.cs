/*
 * Maps product IDs to a display name and a one-byte transaction ID by combining a fixed table with
 * profiles returned by ProfileTable.FindProfile. TryGetTransaction is the core lookup: it reads
 * TransactionTable first, then lets a matching profile supply the name, keeping the table's byte
 * when there is one and falling back to DefaultTransactionId otherwise. GetTransactionDomain
 * reduces that result to the byte alone, or null. ResolveCanonicalPid and IsLegacyPid treat two
 * legacy IDs as aliases of canonical ones, and the table gives each alias and its canonical ID
 * identical rows. All state is static and built once at type initialization.
 */
using System.Collections.Generic;
using App.Battery.Protocol;
using Localization;

namespace DeviceProfiles;

/// <summary>
/// Product IDs with their display names and transaction bytes.
/// </summary>
internal static class ProductCatalog {
    public const ushort VendorSpecificPid = 0x1532;
    /// <summary>
    /// Canonical counterpart of AltPid: ResolveCanonicalPid maps 0x00E5 to this value, and the
    /// table gives both the same name string and byte 0x1F.
    /// </summary>
    public const ushort CanonicalAltPid = 0x00E6;
    /// <summary>
    /// Legacy alias: IsLegacyPid returns true for it, and ResolveCanonicalPid rewrites it to
    /// CanonicalAltPid without consulting ProfileTable.
    /// </summary>
    public const ushort AltPid = 0x00E5;
    /// <summary>
    /// Canonical target for PrimaryPid; its table row has the same name string and byte 0x1F as the
    /// alias row.
    /// </summary>
    public const ushort CanonicalPrimaryPid = 0x00DF;
    /// <summary>
    /// Legacy alias of CanonicalPrimaryPid: 0x00DE resolves to 0x00DF, and IsLegacyPid is true for
    /// it but false for 0x00DF.
    /// </summary>
    public const ushort PrimaryPid = 0x00DE;
    /// <summary>
    /// Used here only as a TransactionTable key; its row carries transaction byte 0x0D.
    /// </summary>
    public const ushort FallbackPid = 0x0570;

    /// <summary>
    /// Returns true when either the table or a profile knows the pid. There are four cases: table
    /// hit plus profile gives the profile's name with the table's byte; profile only gives the
    /// profile's name with 0x1F; table only gives the table row unchanged; neither gives false,
    /// with info left as default(TransactionInfo), whose Name is null and TransactionId is 0. For
    /// example, 0x0258 with a matching profile yields the profile's name and 0x9F.
    /// </summary>
    public static bool TryGetTransaction(ushort pid, out TransactionInfo info) {
        // TryGetValue runs first so the table's byte is still available when a profile overrides
        // the name. On a miss it assigns the default struct, which is handed back only when no
        // profile matches either.
        bool found = TransactionTable.TryGetValue(pid, out info);
        // ProfileTable is consulted for every pid, table hits included, so whenever a profile
        // exists its name replaces the table's name.
        var profile = ProfileTable.FindProfile(pid);
        // A non-null profile is the only way to get a true result after a table miss.
        if (profile != null) {
            // found must be checked because info holds byte 0 after a miss; without the check, a
            // profile-only pid would get 0 instead of 0x1F.
            info = new TransactionInfo(profile.Name, found ? info.TransactionId : DefaultTransactionId());
            // Returns true even on a table miss, since the profile supplies the name and
            // DefaultTransactionId supplies the byte.
            return true;
        }

        // Reached only when no profile matched. A false result leaves info as the default struct,
        // so callers should not read it.
        return found;
    }

    /// <summary>
    /// Rewrites a pid to its canonical form. The two legacy IDs are matched as constant patterns
    /// before ProfileTable is asked, so no profile can override them: 0x00DE becomes 0x00DF and
    /// 0x00E5 becomes 0x00E6. Any other pid takes the profile's CanonicalPid when a profile exists
    /// and otherwise comes back unchanged. Unknown IDs and the canonical IDs themselves therefore
    /// pass through unless a profile names a different canonical pid.
    /// </summary>
    public static ushort ResolveCanonicalPid(ushort pid) =>
        pid switch {
            PrimaryPid => CanonicalPrimaryPid,
            AltPid => CanonicalAltPid,
            _ => ProfileTable.FindProfile(pid)?.CanonicalPid ?? pid,
        };

    /// <summary>
    /// Only the two alias values count. The canonical 0x00DF and 0x00E6 return false, as does any
    /// pid that a profile maps to a different canonical pid.
    /// </summary>
    public static bool IsLegacyPid(ushort pid) => pid == AltPid || pid == PrimaryPid;

    /// <summary>
    /// Reduces TryGetTransaction to its byte and returns null when neither the table nor a profile
    /// knows the pid. A known pid never yields null, and 0x053A yields 0, so callers should test
    /// for null rather than zero.
    /// </summary>
    public static byte? GetTransactionDomain(ushort pid) {
        if (TryGetTransaction(pid, out TransactionInfo info)) {
            return info.TransactionId;
        }

        return null;
    }

    /// <summary>
    /// 0x1F is the byte given to pids that have a profile but no table row; many table rows carry
    /// the same value.
    /// </summary>
    public static byte DefaultTransactionId() => 0x1F;

    /// <summary>
    /// Keyed by pid; each value pairs a StringTable name with a transaction byte. The initializer
    /// uses index assignment, so a repeated key overwrites the earlier row instead of throwing, and
    /// the last one listed wins. Every StringTable call runs once, during type initialization. Each
    /// legacy ID and its canonical ID get the same string and byte, so lookups agree before and
    /// after ResolveCanonicalPid. Some rows share a name string, such as 0x02A1 with 0x028F and
    /// 0x02A2 with 0x0294. The field is public and the dictionary is mutable, so entries changed at
    /// run time affect every later lookup.
    /// </summary>
    public static readonly Dictionary<ushort, TransactionInfo> TransactionTable =
        new()
        {
            [0x053A] = new(StringTable.GetString3952(), 0x00),
            [0x0258] = new(StringTable.GetString3953(), 0x9F),
            [0x0271] = new(StringTable.GetString3954(), 0x9F),
            [0x02B9] = new(StringTable.GetString3955(), 0x1F),
            [0x02BA] = new(StringTable.GetString3956(), 0x9F),
            [0x025A] = new(StringTable.GetString3957(), 0x3F),
            [0x025C] = new(StringTable.GetString3958(), 0x9F),
            [0x0290] = new(StringTable.GetString3959(), 0x9F),
            [0x0292] = new(StringTable.GetString3960(), 0x1F),
            [0x0296] = new(StringTable.GetString3961(), 0x9F),
            [0x0298] = new(StringTable.GetString3962(), 0x1F),
            [0x00AF] = new(StringTable.GetString3963(), 0x1F),
            [0x00B0] = new(StringTable.GetString3964(), 0x1F),
            [0x00DB] = new(StringTable.GetString3885(), 0x1F),
            [0x001F] = new(StringTable.GetString3965(), 0xFF),
            [0x003E] = new(StringTable.GetString3966(), 0xFF),
            [0x003F] = new(StringTable.GetString3967(), 0xFF),
            [0x0024] = new(StringTable.GetString3968(), 0xFF),
            [0x0025] = new(StringTable.GetString3969(), 0xFF),
            [0x0032] = new(StringTable.GetString3970(), 0xFF),
            [0x0044] = new(StringTable.GetString3971(), 0xFF),
            [0x0045] = new(StringTable.GetString3972(), 0xFF),
            [0x0059] = new(StringTable.GetString3973(), 0x3F),
            [0x005A] = new(StringTable.GetString3974(), 0x3F),
            [0x006F] = new(StringTable.GetString3975(), 0x3F),
            [0x0070] = new(StringTable.GetString3976(), 0x3F),
            [0x0072] = new(StringTable.GetString3977(), 0x3F),
            [0x0073] = new(StringTable.GetString3978(), 0x3F),
            [0x007A] = new(StringTable.GetString3979(), 0xFF),
            [0x007B] = new(StringTable.GetString3980(), 0xFF),
            [0x0077] = new(StringTable.GetString3981(), 0x1F),
            [0x0080] = new(StringTable.GetString3982(), 0x1F),
            [0x0083] = new(StringTable.GetString3983(), 0xFF),
            [0x0062] = new(StringTable.GetString3984(), 0x1F),
            [0x007C] = new(StringTable.GetString3985(), 0x3F),
            [0x007D] = new(StringTable.GetString3986(), 0x3F),
            [0x0094] = new(StringTable.GetString3987(), 0x1F),
            [0x0095] = new(StringTable.GetString3988(), 0x1F),
            [0x009A] = new(StringTable.GetString3989(), 0x1F),
            [0x009C] = new(StringTable.GetString3990(), 0x1F),
            [0x009E] = new(StringTable.GetString3991(), 0x1F),
            [0x009F] = new(StringTable.GetString3992(), 0x1F),
            [0x00A5] = new(StringTable.GetString3993(), 0x1F),
            [0x00A6] = new(StringTable.GetString3994(), 0x1F),
            [0x00A4] = new(StringTable.GetString3897(), 0x1F),
            [0x00A7] = new(StringTable.GetString3995(), 0x1F),
            [0x00A8] = new(StringTable.GetString3996(), 0x1F),
            [0x00AA] = new(StringTable.GetString3997(), 0x1F),
            [0x00AB] = new(StringTable.GetString3998(), 0x1F),
            [0x00B2] = new(StringTable.GetString3999(), 0x1F),
            [0x00B3] = new(StringTable.GetString4000(), 0x1F),
            [0x00B4] = new(StringTable.GetString4001(), 0x1F),
            [0x00B6] = new(StringTable.GetString4002(), 0x1F),
            [0x00B7] = new(StringTable.GetString4003(), 0x1F),
            [0x00C2] = new(StringTable.GetString4004(), 0x1F),
            [0x00C3] = new(StringTable.GetString4005(), 0x1F),
            [0x00B8] = new(StringTable.GetString4006(), 0x1F),
            [0x00B9] = new(StringTable.GetString4007(), 0x1F),
            [0x00BE] = new(StringTable.GetString4008(), 0x1F),
            [0x00BF] = new(StringTable.GetString4009(), 0x1F),
            [0x00C0] = new(StringTable.GetString4010(), 0x1F),
            [0x00C1] = new(StringTable.GetString4011(), 0x1F),
            [0x00C4] = new(StringTable.GetString4012(), 0x1F),
            [0x00C5] = new(StringTable.GetString4013(), 0x1F),
            [0x00C7] = new(StringTable.GetString4014(), 0x1F),
            [0x00C8] = new(StringTable.GetString4015(), 0x1F),
            [0x00CB] = new(StringTable.GetString4016(), 0x1F),
            [0x00CC] = new(StringTable.GetString4017(), 0x1F),
            [0x00CD] = new(StringTable.GetString4018(), 0x1F),
            [0x00D6] = new(StringTable.GetString4019(), 0x1F),
            [0x00D7] = new(StringTable.GetString4020(), 0x1F),
            [0x00D0] = new(StringTable.GetString4021(), 0x1F),
            [0x00D1] = new(StringTable.GetString4022(), 0x1F),
            [CanonicalAltPid] = new(StringTable.GetString4023(), 0x1F),
            [AltPid] = new(StringTable.GetString4023(), 0x1F),
            [CanonicalPrimaryPid] = new(StringTable.GetString4024(), 0x1F),
            [PrimaryPid] = new(StringTable.GetString4024(), 0x1F),
            [0x0013] = new(StringTable.GetString4025(), 0x1F),
            [0x0015] = new(StringTable.GetString4026(), 0x1F),
            [0x0016] = new(StringTable.GetString4027(), 0x1F),
            [0x0020] = new(StringTable.GetString4028(), 0x1F),
            [0x0029] = new(StringTable.GetString4029(), 0x1F),
            [0x002E] = new(StringTable.GetString4030(), 0x1F),
            [0x002F] = new(StringTable.GetString4031(), 0x1F),
            [0x0034] = new(StringTable.GetString4032(), 0x1F),
            [0x0036] = new(StringTable.GetString4033(), 0x1F),
            [0x0037] = new(StringTable.GetString4034(), 0x1F),
            [0x0038] = new(StringTable.GetString4035(), 0x1F),
            [0x0039] = new(StringTable.GetString4036(), 0x1F),
            [0x0040] = new(StringTable.GetString4037(), 0x1F),
            [0x0041] = new(StringTable.GetString4038(), 0x1F),
            [0x0042] = new(StringTable.GetString4039(), 0x1F),
            [0x0043] = new(StringTable.GetString4040(), 0x1F),
            [0x0046] = new(StringTable.GetString4041(), 0x1F),
            [0x0048] = new(StringTable.GetString4042(), 0x1F),
            [0x004C] = new(StringTable.GetString4043(), 0x1F),
            [0x004F] = new(StringTable.GetString4044(), 0x1F),
            [0x0050] = new(StringTable.GetString4045(), 0x1F),
            [0x0053] = new(StringTable.GetString4046(), 0x1F),
            [0x0054] = new(StringTable.GetString4047(), 0x1F),
            [0x005B] = new(StringTable.GetString4048(), 0x1F),
            [0x005C] = new(StringTable.GetString4049(), 0x1F),
            [0x005E] = new(StringTable.GetString4050(), 0x1F),
            [0x0060] = new(StringTable.GetString4051(), 0x1F),
            [0x0064] = new(StringTable.GetString4052(), 0x1F),
            [0x0065] = new(StringTable.GetString4053(), 0x1F),
            [0x0067] = new(StringTable.GetString4054(), 0x1F),
            [0x006A] = new(StringTable.GetString4055(), 0x1F),
            [0x006B] = new(StringTable.GetString4056(), 0x1F),
            [0x006C] = new(StringTable.GetString4057(), 0x1F),
            [0x006E] = new(StringTable.GetString4058(), 0x1F),
            [0x0071] = new(StringTable.GetString4059(), 0x1F),
            [0x0078] = new(StringTable.GetString4060(), 0x1F),
            [0x0084] = new(StringTable.GetString4061(), 0x1F),
            [0x0085] = new(StringTable.GetString4062(), 0x1F),
            [0x0086] = new(StringTable.GetString4063(), 0x1F),
            [0x0088] = new(StringTable.GetString4064(), 0x1F),
            [0x008A] = new(StringTable.GetString4065(), 0x1F),
            [0x008C] = new(StringTable.GetString4066(), 0x1F),
            [0x008D] = new(StringTable.GetString4067(), 0x1F),
            [0x008F] = new(StringTable.GetString4068(), 0x1F),
            [0x0090] = new(StringTable.GetString4069(), 0x1F),
            [0x0091] = new(StringTable.GetString4070(), 0x1F),
            [0x0096] = new(StringTable.GetString4071(), 0x1F),
            [0x0098] = new(StringTable.GetString4072(), 0x1F),
            [0x0099] = new(StringTable.GetString4073(), 0x1F),
            [0x00A1] = new(StringTable.GetString4074(), 0x1F),
            [0x00A3] = new(StringTable.GetString4075(), 0x1F),
            [0x010D] = new(StringTable.GetString4076(), 0x1F),
            [0x010E] = new(StringTable.GetString4077(), 0x1F),
            [0x010F] = new(StringTable.GetString4078(), 0x1F),
            [0x0118] = new(StringTable.GetString4079(), 0x1F),
            [0x011A] = new(StringTable.GetString4080(), 0x1F),
            [0x011B] = new(StringTable.GetString4081(), 0x1F),
            [0x011C] = new(StringTable.GetString4082(), 0x1F),
            [0x0202] = new(StringTable.GetString4083(), 0x1F),
            [0x0203] = new(StringTable.GetString4084(), 0x1F),
            [0x0204] = new(StringTable.GetString4085(), 0x1F),
            [0x0205] = new(StringTable.GetString4086(), 0x1F),
            [0x0209] = new(StringTable.GetString4087(), 0x1F),
            [0x020F] = new(StringTable.GetString4088(), 0x1F),
            [0x0210] = new(StringTable.GetString4089(), 0x1F),
            [0x0211] = new(StringTable.GetString4090(), 0x1F),
            [0x0214] = new(StringTable.GetString4091(), 0x1F),
            [0x0216] = new(StringTable.GetString4092(), 0x1F),
            [0x0217] = new(StringTable.GetString4093(), 0x1F),
            [0x021A] = new(StringTable.GetString4094(), 0x1F),
            [0x021E] = new(StringTable.GetString4095(), 0x1F),
            [0x021F] = new(StringTable.GetString4096(), 0x1F),
            [0x0220] = new(StringTable.GetString4097(), 0x1F),
            [0x0221] = new(StringTable.GetString4098(), 0x1F),
            [0x0224] = new(StringTable.GetString4099(), 0x1F),
            [0x0225] = new(StringTable.GetString4100(), 0x1F),
            [0x0226] = new(StringTable.GetString4101(), 0x1F),
            [0x0227] = new(StringTable.GetString4102(), 0x1F),
            [0x0228] = new(StringTable.GetString4103(), 0x1F),
            [0x022A] = new(StringTable.GetString4104(), 0x1F),
            [0x022C] = new(StringTable.GetString4105(), 0x1F),
            [0x022D] = new(StringTable.GetString4106(), 0x1F),
            [0x022F] = new(StringTable.GetString4107(), 0x1F),
            [0x0232] = new(StringTable.GetString4108(), 0x1F),
            [0x0233] = new(StringTable.GetString4109(), 0x1F),
            [0x0234] = new(StringTable.GetString4110(), 0x1F),
            [0x0235] = new(StringTable.GetString4111(), 0x1F),
            [0x0237] = new(StringTable.GetString4112(), 0x1F),
            [0x0239] = new(StringTable.GetString4113(), 0x1F),
            [0x023A] = new(StringTable.GetString4114(), 0x1F),
            [0x023B] = new(StringTable.GetString4115(), 0x1F),
            [0x023F] = new(StringTable.GetString4116(), 0x1F),
            [0x0240] = new(StringTable.GetString4117(), 0x1F),
            [0x0241] = new(StringTable.GetString4118(), 0x1F),
            [0x0243] = new(StringTable.GetString4119(), 0x1F),
            [0x0245] = new(StringTable.GetString4120(), 0x1F),
            [0x0246] = new(StringTable.GetString4121(), 0x1F),
            [0x024A] = new(StringTable.GetString4122(), 0x1F),
            [0x024B] = new(StringTable.GetString4123(), 0x1F),
            [0x024C] = new(StringTable.GetString4124(), 0x1F),
            [0x024D] = new(StringTable.GetString4125(), 0x1F),
            [0x024E] = new(StringTable.GetString4126(), 0x1F),
            [0x0252] = new(StringTable.GetString4127(), 0x1F),
            [0x0253] = new(StringTable.GetString4128(), 0x1F),
            [0x0255] = new(StringTable.GetString4129(), 0x1F),
            [0x0256] = new(StringTable.GetString4130(), 0x1F),
            [0x0257] = new(StringTable.GetString4131(), 0x1F),
            [0x0259] = new(StringTable.GetString4132(), 0x1F),
            [0x025D] = new(StringTable.GetString4133(), 0x1F),
            [0x025E] = new(StringTable.GetString4134(), 0x1F),
            [0x0266] = new(StringTable.GetString4135(), 0x1F),
            [0x0268] = new(StringTable.GetString4136(), 0x1F),
            [0x0269] = new(StringTable.GetString4137(), 0x1F),
            [0x026A] = new(StringTable.GetString4138(), 0x1F),
            [0x026B] = new(StringTable.GetString4139(), 0x1F),
            [0x026C] = new(StringTable.GetString4140(), 0x1F),
            [0x026D] = new(StringTable.GetString4141(), 0x1F),
            [0x026E] = new(StringTable.GetString4142(), 0x1F),
            [0x026F] = new(StringTable.GetString4143(), 0x1F),
            [0x0270] = new(StringTable.GetString4144(), 0x1F),
            [0x0276] = new(StringTable.GetString4145(), 0x1F),
            [0x0279] = new(StringTable.GetString4146(), 0x1F),
            [0x0282] = new(StringTable.GetString4147(), 0x1F),
            [0x0287] = new(StringTable.GetString4148(), 0x1F),
            [0x028A] = new(StringTable.GetString4149(), 0x1F),
            [0x028B] = new(StringTable.GetString4150(), 0x1F),
            [0x028C] = new(StringTable.GetString4151(), 0x1F),
            [0x028D] = new(StringTable.GetString4152(), 0x1F),
            [0x028F] = new(StringTable.GetString4153(), 0x1F),
            [0x0293] = new(StringTable.GetString4154(), 0x1F),
            [0x0294] = new(StringTable.GetString4155(), 0x1F),
            [0x0295] = new(StringTable.GetString4156(), 0x1F),
            [0x029D] = new(StringTable.GetString4157(), 0x1F),
            [0x029E] = new(StringTable.GetString4158(), 0x1F),
            [0x029F] = new(StringTable.GetString4159(), 0x1F),
            [0x02A0] = new(StringTable.GetString4160(), 0x1F),
            [0x02A1] = new(StringTable.GetString4153(), 0x1F),
            [0x02A2] = new(StringTable.GetString4155(), 0x1F),
            [0x02A3] = new(StringTable.GetString4161(), 0x1F),
            [0x02A5] = new(StringTable.GetString4162(), 0x1F),
            [0x02A6] = new(StringTable.GetString4163(), 0x1F),
            [0x02A7] = new(StringTable.GetString4164(), 0x1F),
            [0x02B6] = new(StringTable.GetString4165(), 0x1F),
            [0x02B8] = new(StringTable.GetString4166(), 0x1F),
            [0x02C5] = new(StringTable.GetString4167(), 0x1F),
            [0x02C6] = new(StringTable.GetString4168(), 0x1F),
            [0x02C7] = new(StringTable.GetString4169(), 0x1F),
            [0x0A24] = new(StringTable.GetString4170(), 0x1F),
            [0x0555] = new(StringTable.GetString4171(), 0x3F),
            [0x0528] = new(StringTable.GetString4172(), 0x3F),
            [0x0565] = new(StringTable.GetString4173(), 0x3F),
            [0x0577] = new(StringTable.GetString4174(), 0x3F),
            [FallbackPid] = new(StringTable.GetString4175(), 0x0D),
            [0x02B4] = new(StringTable.GetString4176(), 0x1F),
            [0x027B] = new(StringTable.GetString4177(), 0x87),
        };

    /// <summary>
    /// Holds four bytes, each of which appears as a transaction byte somewhere in TransactionTable.
    /// </summary>
    public static readonly byte[] ValidTransactionIds = [0x1F, 0x3F, 0x9F, 0xFF];
}
