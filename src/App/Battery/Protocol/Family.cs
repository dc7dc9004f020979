/*
 * Holds a fixed table of device profiles and answers lookups against it; each profile pairs a
 * localized name with a body PID, a receiver PID, a device family and optional extra PIDs.
 * ProfileTable.FindProfiles scans Profiles in array order using DeviceProfile.MatchesPid. As a
 * result, FindProfile returns the earliest matching row, and row order decides which profile wins
 * when a PID appears in several rows. SupportedNames builds a sorted, case-insensitively distinct
 * list of names from the same table on every access. DeviceProfile.IsWithin first asks
 * ProfileCatalog and uses its own PID rules only when that lookup returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceProfiles;
using Localization;

namespace App.Battery.Protocol;

/// <summary>
/// Immutable description of one device. BodyPid and ReceiverPid may be equal, in which case the
/// fallback in IsWithin always returns false. ExtraPids is null for most rows in ProfileTable.
/// </summary>
internal sealed record DeviceProfile(
    string Name,
    ushort BodyPid,
    ushort ReceiverPid,
    DeviceFamily Family,
    ushort[]? ExtraPids = null)
{
    /// <summary>Receiver PID, or the body PID for profiles on a shared receiver.</summary>
    public ushort CanonicalPid
        => ReceiverPid is 2308 or 2593 ? BodyPid : ReceiverPid;

    /// <summary>True when the PID is the body, receiver or one of the extra PIDs.</summary>
    public bool MatchesPid(ushort pid)
        => pid == BodyPid || pid == ReceiverPid || (ExtraPids?.Contains(pid) ?? false);

    /// <summary>
    /// Decides whether a PID counts as one of this profile's endpoints. Example for the row (4133,
    /// 4135, extras 4132 and 4134) when the catalog gives no answer: 4133 is true as the body, and
    /// 4132 and 4134 are true because each is below 4135, but 4135 itself is false. For the row
    /// (2676, 2680, extras 2677 and 2681), 2677 is true but 2681 is false.
    /// </summary>
    public bool IsWithin(ushort pid)
    {
        // A catalog answer, true or false, overrides every rule below, so the fallback applies
        // only when TryFindEndpoint returns false.
        if (ProfileCatalog.TryFindEndpoint(this, pid, out var result))
            return result;

        // Profiles whose body and receiver share one PID, such as (1360, 1360), are rejected here
        // for every PID, including the shared one.
        if (BodyPid == ReceiverPid)
            return false;

        // The body PID is accepted here, but the receiver PID never is, because it reaches the
        // check below and is not below itself.
        if (pid == BodyPid)
            return true;

        // Extra PIDs count only when they are numerically below the receiver PID, whereas
        // MatchesPid accepts every extra PID and the receiver PID.
        return (ExtraPids?.Contains(pid) ?? false) && pid < ReceiverPid;
    }
}

/// <summary>
/// Static lookups over the profile table, with nothing cached, so each call re-enumerates Profiles.
/// SupportedNames keeps the first spelling seen for each name ignoring case, with the appended
/// SadesGX entry considered last, and then sorts with the default string comparer.
/// </summary>
internal static class ProfileTable
{
    /// <summary>
    /// Equals both the body and the receiver PID of the single Mars row in Profiles.
    /// </summary>
    internal const ushort PrimaryPid   = 1360; // 0x0550
    /// <summary>
    /// Receiver PID of the row whose body PID is TertiaryPid.
    /// </summary>
    internal const ushort SecondaryPid = 1458; // 0x05B2
    /// <summary>
    /// Body PID of the Alpha row that uses SecondaryPid as its receiver.
    /// </summary>
    internal const ushort TertiaryPid  = 1459; // 0x05B3

    /// <summary>Profiles that include the given PID.</summary>
    public static IEnumerable<DeviceProfile> FindProfiles(ushort pid)
        => Profiles.Where(d => d.MatchesPid(pid));

    /// <summary>Returns the first profile that includes the input PID, or null.</summary>
    public static DeviceProfile? FindProfile(ushort pid)
        => FindProfiles(pid).FirstOrDefault();

    /// <summary>Distinct device names supported by the app,
    /// including SadesGX.</summary>
    public static string[] SupportedNames
        => Profiles
            .Select(d => d.Name)
            .Append("SadesGX")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n)
            .ToArray();

    /// <summary>
    /// Row order matters because FindProfile returns the first match: FindProfile(2308) yields the
    /// row with body 117 rather than 574, and FindProfile(2593) yields body 2594 rather than 2595.
    /// Several names appear on more than one row, and SupportedNames collapses them. Each name is
    /// fetched from StringTable once, during type initialization, and is not read again.
    /// </summary>
    public static readonly DeviceProfile[] Profiles =
    {
        new(StringTable.GetString4374(), 89, 90, DeviceFamily.Legacy),
        new(StringTable.GetString4375(), 98, 98, DeviceFamily.Legacy),
        new(StringTable.GetString3974(), 112, 111, DeviceFamily.Legacy),
        new(StringTable.GetString3972(), 115, 114, DeviceFamily.Legacy),
        new(StringTable.GetString4376(), 117, 2308, DeviceFamily.Legacy),
        new(StringTable.GetString4377(), 122, 123, DeviceFamily.Legacy),
        new(StringTable.GetString4378(), 124, 125, DeviceFamily.Legacy),
        new(StringTable.GetString4379(), 128, 119, DeviceFamily.Legacy),
        new(StringTable.GetString3983(), 131, 131, DeviceFamily.Legacy),
        new(StringTable.GetString4380(), 134, 136, DeviceFamily.Legacy),
        new(StringTable.GetString4381(), 143, 144, DeviceFamily.Legacy),
        new(StringTable.GetString4382(), 148, 148, DeviceFamily.Legacy),
        new(StringTable.GetString4383(), 154, 154, DeviceFamily.Legacy),
        new(StringTable.GetString3990(), 156, 156, DeviceFamily.Legacy),
        new(StringTable.GetString4384(), 158, 159, DeviceFamily.Legacy),
        new(StringTable.GetString4385(), 165, 166, DeviceFamily.Legacy),
        new(StringTable.GetString4386(), 167, 168, DeviceFamily.Legacy),
        new(StringTable.GetString4387(), 170, 171, DeviceFamily.Legacy),
        new(StringTable.GetString4388(), 175, 176, DeviceFamily.Legacy),
        new(StringTable.GetString4389(), 180, 180, DeviceFamily.Legacy),
        new(StringTable.GetString4390(), 182, 183, DeviceFamily.Legacy),
        new(StringTable.GetString4006(), 184, 184, DeviceFamily.Legacy),
        new(StringTable.GetString4007(), 185, 185, DeviceFamily.Legacy),
        new(StringTable.GetString4391(), 190, 191, DeviceFamily.Legacy),
        new(StringTable.GetString4392(), 192, 193, DeviceFamily.Legacy),
        new(StringTable.GetString4393(), 194, 195, DeviceFamily.Legacy),
        new(StringTable.GetString4394(), 196, 197, DeviceFamily.Legacy),
        new(StringTable.GetString4395(), 199, 200, DeviceFamily.Legacy),
        new(StringTable.GetString4396(), 204, 205, DeviceFamily.Legacy),
        new(StringTable.GetString4397(), 208, 209, DeviceFamily.Legacy),
        new(StringTable.GetString4398(), 211, 212, DeviceFamily.Legacy),
        new(StringTable.GetString4399(), 214, 215, DeviceFamily.Legacy),
        new(StringTable.GetString3885(), 218, 219, DeviceFamily.Legacy),
        new(StringTable.GetString4400(), 221, 221, DeviceFamily.Legacy),
        new(StringTable.GetString4024(), 222, 223, DeviceFamily.Legacy),
        new(StringTable.GetString4382(), 224, 224, DeviceFamily.Legacy),
        new(StringTable.GetString4401(), 226, 227, DeviceFamily.Legacy),
        new(StringTable.GetString4023(), 229, 230, DeviceFamily.Legacy),
        new(StringTable.GetString4402(), 231, 232, DeviceFamily.Legacy),
        new(StringTable.GetString4403(), 235, 234, DeviceFamily.Legacy),
        new(StringTable.GetString4404(), 239, 240, DeviceFamily.Legacy),
        new(StringTable.GetString4405(), 574, 2308, DeviceFamily.Legacy),
        new(StringTable.GetString4406(), 585, 585, DeviceFamily.Legacy),
        new(StringTable.GetString4407(), 600, 625, DeviceFamily.Legacy),
        new(StringTable.GetString4408(), 602, 604, DeviceFamily.Legacy),
        new(StringTable.GetString4177(), 631, 635, DeviceFamily.Legacy),
        new(StringTable.GetString4409(), 658, 656, DeviceFamily.Legacy),
        new(StringTable.GetString4410(), 664, 662, DeviceFamily.Legacy),
        new(StringTable.GetString4176(), 691, 692, DeviceFamily.Legacy),
        new(StringTable.GetString4411(), 697, 698, DeviceFamily.Legacy),
        new(StringTable.GetString4412(), 708, 706, DeviceFamily.Legacy),
        new(StringTable.GetString4413(), 716, 713, DeviceFamily.Legacy),
        new(StringTable.GetString4414(), 717, 730, DeviceFamily.Legacy),
        new(StringTable.GetString4415(), 724, 722, DeviceFamily.Legacy),
        new(StringTable.GetString4416(), 727, 725, DeviceFamily.Legacy),
        new(StringTable.GetString4417(), 756, 757, DeviceFamily.Legacy),
        new(StringTable.GetString4418(), 1320, 1320, DeviceFamily.Epsilon),
        new(StringTable.GetString4419(), 1325, 1324, DeviceFamily.Delta),
        new(StringTable.GetString3952(), 1337, 1338, DeviceFamily.Beta),
        new(StringTable.GetString4420(), 1339, 1340, DeviceFamily.Beta),
        new(StringTable.GetString4421(), 1360, 1360, DeviceFamily.Mars),
        new(StringTable.GetString4418(), 1365, 1365, DeviceFamily.Beta),
        new(StringTable.GetString4422(), 1383, 1384, DeviceFamily.Gamma),
        new(StringTable.GetString4423(), 1387, 1388, DeviceFamily.Gamma),
        new(StringTable.GetString4424(), 1390, 1381, DeviceFamily.Gamma),
        new(StringTable.GetString4175(), 1392, 1392, DeviceFamily.Alpha),
        new(StringTable.GetString4425(), 1396, 1396, DeviceFamily.Gamma),
        new(StringTable.GetString4174(), 1398, 1399, DeviceFamily.Gamma),
        new(StringTable.GetString4426(), 1401, 1402, DeviceFamily.Gamma),
        new(StringTable.GetString4427(), 1404, 1405, DeviceFamily.Alpha),
        new(StringTable.GetString3952(), 1411, 1411, DeviceFamily.Beta),
        new(StringTable.GetString4420(), 1412, 1412, DeviceFamily.Beta),
        new(StringTable.GetString4428(), 1415, 1416, DeviceFamily.Gamma),
        new(StringTable.GetString4429(), 1427, 1426, DeviceFamily.Eta),
        new(StringTable.GetString4430(), 1459, 1458, DeviceFamily.Alpha),
        new(StringTable.GetString4431(), 2594, 2593, DeviceFamily.Legacy),
        new(StringTable.GetString4432(), 2595, 2593, DeviceFamily.Legacy),
        new(StringTable.GetString4433(), 2638, 2645, DeviceFamily.Gamma),
        new(StringTable.GetString4434(), 2641, 2648, DeviceFamily.Gamma),
        new(StringTable.GetString4435(), 2644, 2651, DeviceFamily.Alpha),
        new(StringTable.GetString4436(), 2647, 2649, DeviceFamily.Theta),
        new(StringTable.GetString4437(), 2657, 2657, DeviceFamily.Zeta),
        new(StringTable.GetString4438(), 2660, 2660, DeviceFamily.Zeta),
        new(StringTable.GetString4439(), 2664, 2664, DeviceFamily.Zeta),
        new(StringTable.GetString4438(), 2668, 2668, DeviceFamily.Zeta),
        new(StringTable.GetString4440(), 2676, 2680, DeviceFamily.Theta, new ushort[] { 2677, 2681 }),
        new(StringTable.GetString4441(), 2689, 2689, DeviceFamily.Zeta),
        new(StringTable.GetString4442(), 4124, 4123, DeviceFamily.Gamma),
        new(StringTable.GetString4443(), 4130, 4129, DeviceFamily.Alpha),
        new(StringTable.GetString4444(), 4133, 4135, DeviceFamily.Theta, new ushort[] { 4132, 4134 }),
        new(StringTable.GetString4445(), 4144, 4146, DeviceFamily.Theta, new ushort[] { 4143, 4145 }),
        new(StringTable.GetString4446(), 45061, 45061, DeviceFamily.Legacy),
        new(StringTable.GetString4447(), 45063, 45063, DeviceFamily.Legacy),
        new(StringTable.GetString4448(), 45066, 45067, DeviceFamily.Legacy),
        new(StringTable.GetString4449(), 62, 63, DeviceFamily.Legacy),
        new(StringTable.GetString4450(), 36, 37, DeviceFamily.Legacy),
        new(StringTable.GetString4451(), 68, 69, DeviceFamily.Legacy),
        new(StringTable.GetString3965(), 31, 31, DeviceFamily.Legacy),
        new(StringTable.GetString3970(), 50, 50, DeviceFamily.Legacy),
    };
}
