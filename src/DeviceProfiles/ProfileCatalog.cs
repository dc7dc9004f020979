/*
 * Looks up battery-protocol device profiles in a fixed catalogue and turns a profile plus a
 * product id into a DeviceProfile record for one connection. FindProfile matches a catalogue entry
 * on BodyPid, ReceiverPid and Family together. TryFindEndpoint and BuildConnection both start from
 * that match and then scan the entry's endpoints for the given pid. BuildConnection returns one of
 * four shapes: one for the Unlisted family, one when no entry matches, one when an endpoint with
 * the pid exists and fallback is not forced, and a fallback for everything else. The only shared
 * state is the static Profiles array, which the Wired and Wireless helpers fill once during class
 * initialisation.
 */
using System;
using System.Linq;
using App.Battery.Protocol;
using Localization;
using BatteryProfile = App.Battery.Protocol.DeviceProfile;

namespace DeviceProfiles;

/// <summary>
/// Holds no instance state, since every member is static. The lookups read Profiles on each call
/// without caching anything, so an edit to the table takes effect with no other change.
/// </summary>
internal static class ProfileCatalog
{
    /// <summary>
    /// FindProfile needs BodyPid, ReceiverPid and Family to match together, so two entries may list
    /// the same wireless endpoint pid as long as those three differ. Entries 0x0075 and 0x023E both
    /// list 0x0904, and 0x0A22 and 0x0A23 both list 0x0A21. If all three ever repeated,
    /// FirstOrDefault would return the earlier entry, so order would matter. Legacy entries pass a
    /// transaction domain of 0 or 0x80 positionally, while the other families leave it null. The
    /// StringTable calls run once, in the static initialiser, so the strings stored here are the
    /// ones returned at that moment.
    /// </summary>
    internal static readonly DeviceDescriptor[] Profiles = new[]
    {
        new DeviceDescriptor(0x0059, 0x005A, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x0059,
            StringTable.DeviceName0(), StringTable.GroupName0(),
            new[] { Wired(0x0059, 0), Wireless(0x005A, 0) }),
        new DeviceDescriptor(0x0062, 0x0062, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x0062,
            StringTable.DeviceName1(), StringTable.GroupName0(),
            new[] { Wireless(0x0062, 0) }),
        new DeviceDescriptor(0x0070, 0x006F, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x0070,
            StringTable.DeviceName2(), StringTable.GroupName0(),
            new[] { Wired(0x0070, 0), Wireless(0x006F, 0) }),
        new DeviceDescriptor(0x0073, 0x0072, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x0073,
            StringTable.DeviceName3(), StringTable.GroupName0(),
            new[] { Wired(0x0073, 0), Wireless(0x0072, 0) }),
        new DeviceDescriptor(0x0075, 0x0904, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x0075,
            StringTable.DeviceName4(), StringTable.GroupName0(),
            new[] { Wired(0x0075, 0), Wireless(0x0904, 0) }),
        new DeviceDescriptor(0x007A, 0x007B, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x007A,
            StringTable.DeviceName5(), StringTable.GroupName0(),
            new[] { Wired(0x007A, 0), Wireless(0x007B, 0) }),
        new DeviceDescriptor(0x007C, 0x007D, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x007C,
            StringTable.DeviceName6(), StringTable.GroupName0(),
            new[] { Wired(0x007C, 0), Wireless(0x007D, 0) }),
        new DeviceDescriptor(0x0080, 0x0077, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x0080,
            StringTable.DeviceName7(), StringTable.GroupName0(),
            new[] { Wired(0x0080, 0), Wireless(0x0077, 0) }),
        new DeviceDescriptor(0x0083, 0x0083, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x0083,
            StringTable.DeviceName8(), StringTable.GroupName0(),
            new[] { Wireless(0x0083, 0) }),
        new DeviceDescriptor(0x0086, 0x0088, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x0086,
            StringTable.DeviceName9(), StringTable.GroupName0(),
            new[] { Wired(0x0086, 0), Wireless(0x0088, 0) }),
        new DeviceDescriptor(0x008F, 0x0090, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x008F,
            StringTable.DeviceName10(), StringTable.GroupName0(),
            new[] { Wired(0x008F, 0), Wireless(0x0090, 0) }),
        new DeviceDescriptor(0x0094, 0x0094, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x0094,
            StringTable.DeviceName11(), StringTable.GroupName0(),
            new[] { Wireless(0x0094, 0) }),
        new DeviceDescriptor(0x009A, 0x009A, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x009A,
            StringTable.DeviceName12(), StringTable.GroupName0(),
            new[] { Wireless(0x009A, 0) }),
        new DeviceDescriptor(0x009C, 0x009C, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x009C,
            StringTable.DeviceName13(), StringTable.GroupName0(),
            new[] { Wireless(0x009C, 0) }),
        new DeviceDescriptor(0x009E, 0x009F, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x009E,
            StringTable.DeviceName14(), StringTable.GroupName0(),
            new[] { Wired(0x009E, 0), Wireless(0x009F, 0) }),
        new DeviceDescriptor(0x00A5, 0x00A6, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00A5,
            StringTable.DeviceName15(), StringTable.GroupName0(),
            new[] { Wired(0x00A5, 0), Wireless(0x00A6, 0) }),
        new DeviceDescriptor(0x00A7, 0x00A8, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00A7,
            StringTable.DeviceName16(), StringTable.GroupName0(),
            new[] { Wired(0x00A7, 0), Wireless(0x00A8, 0) }),
        new DeviceDescriptor(0x00AA, 0x00AB, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00AA,
            StringTable.DeviceName17(), StringTable.GroupName0(),
            new[] { Wired(0x00AA, 0), Wireless(0x00AB, 0) }),
        new DeviceDescriptor(0x00AF, 0x00B0, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00AF,
            StringTable.DeviceName18(), StringTable.GroupName0(),
            new[] { Wired(0x00AF, 0), Wireless(0x00B0, 0) }),
        new DeviceDescriptor(0x00B4, 0x00B4, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00B4,
            StringTable.DeviceName19(), StringTable.GroupName0(),
            new[] { Wireless(0x00B4, 0) }),
        new DeviceDescriptor(0x00B6, 0x00B7, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00B6,
            StringTable.DeviceName20(), StringTable.GroupName0(),
            new[] { Wired(0x00B6, 0), Wireless(0x00B7, 0) }),
        new DeviceDescriptor(0x00B8, 0x00B8, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00B8,
            StringTable.DeviceName21(), StringTable.GroupName0(),
            new[] { Wireless(0x00B8, 0) }),
        new DeviceDescriptor(0x00B9, 0x00B9, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00B9,
            StringTable.DeviceName22(), StringTable.GroupName0(),
            new[] { Wireless(0x00B9, 0) }),
        new DeviceDescriptor(0x00BE, 0x00BF, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00BE,
            StringTable.DeviceName23(), StringTable.GroupName0(),
            new[] { Wired(0x00BE, 0), Wireless(0x00BF, 0) }),
        new DeviceDescriptor(0x00C0, 0x00C1, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00C0,
            StringTable.DeviceName24(), StringTable.GroupName0(),
            new[] { Wired(0x00C0, 0), Wireless(0x00C1, 0) }),
        new DeviceDescriptor(0x00C2, 0x00C3, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00C2,
            StringTable.DeviceName25(), StringTable.GroupName0(),
            new[] { Wired(0x00C2, 0), Wireless(0x00C3, 0) }),
        new DeviceDescriptor(0x00C4, 0x00C5, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00C4,
            StringTable.DeviceName26(), StringTable.GroupName0(),
            new[] { Wired(0x00C4, 0), Wireless(0x00C5, 0) }),
        new DeviceDescriptor(0x00C7, 0x00C8, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00C7,
            StringTable.DeviceName27(), StringTable.GroupName0(),
            new[] { Wired(0x00C7, 0), Wireless(0x00C8, 0) }),
        new DeviceDescriptor(0x00CC, 0x00CD, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00CC,
            StringTable.DeviceName28(), StringTable.GroupName0(),
            new[] { Wired(0x00CC, 0), Wireless(0x00CD, 0) }),
        new DeviceDescriptor(0x00D0, 0x00D1, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00D0,
            StringTable.DeviceName29(), StringTable.GroupName0(),
            new[] { Wired(0x00D0, 0), Wireless(0x00D1, 0) }),
        new DeviceDescriptor(0x00D3, 0x00D4, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00D3,
            StringTable.DeviceName30(), StringTable.GroupName0(),
            new[] { Wired(0x00D3, 0), Wireless(0x00D4, 0) }),
        new DeviceDescriptor(0x00D6, 0x00D7, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00D6,
            StringTable.DeviceName31(), StringTable.GroupName0(),
            new[] { Wired(0x00D6, 0), Wireless(0x00D7, 0) }),
        new DeviceDescriptor(0x00DA, 0x00DB, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00DA,
            StringTable.DeviceName32(), StringTable.GroupName0(),
            new[] { Wired(0x00DA, 0), Wireless(0x00DB, 0) }),
        new DeviceDescriptor(0x00DD, 0x00DD, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00DD,
            StringTable.DeviceName33(), StringTable.GroupName0(),
            new[] { Wireless(0x00DD, 0) }),
        new DeviceDescriptor(0x00DE, 0x00DF, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00DE,
            StringTable.DeviceName34(), StringTable.GroupName0(),
            new[] { Wired(0x00DE, 0), Wireless(0x00DF, 0) }),
        new DeviceDescriptor(0x00E0, 0x00E0, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00E0,
            StringTable.DeviceName35(), StringTable.GroupName0(),
            new[] { Wireless(0x00E0, 0) }),
        new DeviceDescriptor(0x00E2, 0x00E3, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00E2,
            StringTable.DeviceName36(), StringTable.GroupName0(),
            new[] { Wired(0x00E2, 0), Wireless(0x00E3, 0) }),
        new DeviceDescriptor(0x00E5, 0x00E6, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00E5,
            StringTable.DeviceName37(), StringTable.GroupName0(),
            new[] { Wired(0x00E5, 0), Wireless(0x00E6, 0) }),
        new DeviceDescriptor(0x00E7, 0x00E8, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00E7,
            StringTable.DeviceName38(), StringTable.GroupName0(),
            new[] { Wired(0x00E7, 0), Wireless(0x00E8, 0) }),
        new DeviceDescriptor(0x00EB, 0x00EA, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00EB,
            StringTable.DeviceName39(), StringTable.GroupName0(),
            new[] { Wired(0x00EB, 0), Wireless(0x00EA, 0) }),
        new DeviceDescriptor(0x00EF, 0x00F0, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x00EF,
            StringTable.DeviceName40(), StringTable.GroupName0(),
            new[] { Wired(0x00EF, 0), Wireless(0x00F0, 0) }),
        new DeviceDescriptor(0x023E, 0x0904, DeviceFamily.Legacy, DeviceRole2.RoleD, 0x023E,
            StringTable.DeviceName41(), StringTable.GroupName0(),
            new[] { Wired(0x023E, 0), Wireless(0x0904, 0x80) }),
        new DeviceDescriptor(0x0249, 0x0249, DeviceFamily.Legacy, DeviceRole2.RoleB, 0x0249,
            StringTable.DeviceName42(), StringTable.GroupName0(),
            new[] { Wireless(0x0249, 0) }),
        new DeviceDescriptor(0x0258, 0x0271, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x0258,
            StringTable.DeviceName43(), StringTable.GroupName0(),
            new[] { Wired(0x0258, 0), Wireless(0x0271, 0x80) }),
        new DeviceDescriptor(0x025A, 0x025C, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x025A,
            StringTable.DeviceName44(), StringTable.GroupName0(),
            new[] { Wired(0x025A, 0), Wireless(0x025C, 0x80) }),
        new DeviceDescriptor(0x0277, 0x027B, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x0277,
            StringTable.DeviceName45(), StringTable.GroupName0(),
            new[] { Wired(0x0277, 0), Wireless(0x027B, 0x80, StringTable.CompatibilityMode1()) }),
        new DeviceDescriptor(0x0292, 0x0290, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x0292,
            StringTable.DeviceName46(), StringTable.GroupName0(),
            new[] { Wired(0x0292, 0), Wireless(0x0290, 0x80) }),
        new DeviceDescriptor(0x0298, 0x0296, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x0298,
            StringTable.DeviceName47(), StringTable.GroupName0(),
            new[] { Wired(0x0298, 0), Wireless(0x0296, 0x80) }),
        new DeviceDescriptor(0x02B3, 0x02B4, DeviceFamily.Legacy, DeviceRole2.RoleB, 0x02B3,
            StringTable.DeviceName48(), StringTable.GroupName1(),
            new[] { Wired(0x02B3, 0), Wireless(0x02B4, 0) }),
        new DeviceDescriptor(0x02B9, 0x02BA, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x02B9,
            StringTable.DeviceName49(), StringTable.GroupName0(),
            new[] { Wired(0x02B9, 0), Wireless(0x02BA, 0x80) }),
        new DeviceDescriptor(0x02C4, 0x02C2, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x02C4,
            StringTable.DeviceName50(), StringTable.GroupName0(),
            new[] { Wired(0x02C4, 0), Wireless(0x02C2, 0x80) }),
        new DeviceDescriptor(0x02CC, 0x02C9, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x02CC,
            StringTable.DeviceName51(), StringTable.GroupName0(),
            new[] { Wired(0x02CC, 0), Wireless(0x02C9, 0x80) }),
        new DeviceDescriptor(0x02CD, 0x02DA, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x02CD,
            StringTable.DeviceName52(), StringTable.GroupName0(),
            new[] { Wired(0x02CD, 0), Wireless(0x02DA, 0x80) }),
        new DeviceDescriptor(0x02D4, 0x02D2, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x02D4,
            StringTable.DeviceName53(), StringTable.GroupName0(),
            new[] { Wired(0x02D4, 0), Wireless(0x02D2, 0x80) }),
        new DeviceDescriptor(0x02D7, 0x02D5, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x02D7,
            StringTable.DeviceName54(), StringTable.GroupName0(),
            new[] { Wired(0x02D7, 0), Wireless(0x02D5, 0x80) }),
        new DeviceDescriptor(0x02F4, 0x02F5, DeviceFamily.Legacy, DeviceRole2.RoleC, 0x02F4,
            StringTable.DeviceName55(), StringTable.GroupName0(),
            new[] { Wired(0x02F4, 0), Wireless(0x02F5, 0x80) }),
        new DeviceDescriptor(0x0528, 0x0528, DeviceFamily.Epsilon, DeviceRole2.Default, 0x0528,
            StringTable.DeviceName56(), StringTable.GroupName2(),
            new[] { Wireless(0x0528) }),
        new DeviceDescriptor(0x052D, 0x052C, DeviceFamily.Delta, DeviceRole2.Default, 0x052D,
            StringTable.DeviceName57(), StringTable.GroupName3(),
            new[] { Wired(0x052D), Wireless(0x052C) }),
        new DeviceDescriptor(0x0539, 0x053A, DeviceFamily.Beta, DeviceRole2.Default, 0x0539,
            StringTable.DeviceName58(), StringTable.GroupName4(),
            new[] { Wired(0x0539), Wireless(0x053A, compatibility: StringTable.CompatibilityMode2()) }),
        new DeviceDescriptor(0x053B, 0x053C, DeviceFamily.Beta, DeviceRole2.Default, 0x053B,
            StringTable.DeviceName59(), StringTable.GroupName4(),
            new[] { Wired(0x053B), Wireless(0x053C) }),
        new DeviceDescriptor(0x0555, 0x0555, DeviceFamily.Beta, DeviceRole2.Default, 0x0555,
            StringTable.DeviceName60(), StringTable.GroupName4(),
            new[] { Wireless(0x0555, compatibility: StringTable.CompatibilityMode0()) }),
        new DeviceDescriptor(0x0567, 0x0568, DeviceFamily.Gamma, DeviceRole2.Default, 0x0567,
            StringTable.DeviceName61(), StringTable.GroupName5(),
            new[] { Wired(0x0567), Wireless(0x0568) }),
        new DeviceDescriptor(0x056B, 0x056C, DeviceFamily.Gamma, DeviceRole2.Default, 0x056B,
            StringTable.DeviceName62(), StringTable.GroupName6(),
            new[] { Wired(0x056B), Wireless(0x056C) }),
        new DeviceDescriptor(0x056E, 0x0565, DeviceFamily.Gamma, DeviceRole2.Default, 0x056E,
            StringTable.DeviceName63(), StringTable.GroupName7(),
            new[] { Wired(0x056E), Wireless(0x0565, compatibility: StringTable.CompatibilityMode0()) }),
        new DeviceDescriptor(0x0570, 0x0570, DeviceFamily.Alpha, DeviceRole2.Default, 0x0570,
            StringTable.DeviceName64(), StringTable.GroupName8(),
            new[] { Wireless(0x0570, compatibility: StringTable.CompatibilityMode0()) }),
        new DeviceDescriptor(0x0574, 0x0574, DeviceFamily.Gamma, DeviceRole2.Default, 0x0574,
            StringTable.DeviceName65(), StringTable.GroupName9(),
            new[] { Wireless(0x0574) }),
        new DeviceDescriptor(0x0576, 0x0577, DeviceFamily.Gamma, DeviceRole2.Default, 0x0576,
            StringTable.DeviceName66(), StringTable.GroupName10(),
            new[] { Wired(0x0576), Wireless(0x0577, compatibility: StringTable.CompatibilityMode0()) }),
        new DeviceDescriptor(0x0579, 0x057A, DeviceFamily.Gamma, DeviceRole2.Default, 0x0579,
            StringTable.DeviceName67(), StringTable.GroupName10(),
            new[] { Wired(0x0579), Wireless(0x057A) }),
        new DeviceDescriptor(0x057C, 0x057D, DeviceFamily.Alpha, DeviceRole2.Default, 0x057C,
            StringTable.DeviceName68(), StringTable.GroupName11(),
            new[] { Wired(0x057C), Wireless(0x057D) }),
        new DeviceDescriptor(0x05B3, 0x05B2, DeviceFamily.Alpha, DeviceRole2.Default, 0x05B3,
            StringTable.DeviceName69(), StringTable.GroupName11(),
            new[] { Wireless(0x05B2, interfaceNumber: 0), Wired(0x05B3, interfaceNumber: 0) }),
        new DeviceDescriptor(0x0583, 0x0583, DeviceFamily.Beta, DeviceRole2.Default, 0x0583,
            StringTable.DeviceName70(), StringTable.GroupName4(),
            new[] { Wireless(0x0583) }),
        new DeviceDescriptor(0x0584, 0x0584, DeviceFamily.Beta, DeviceRole2.Default, 0x0584,
            StringTable.DeviceName71(), StringTable.GroupName4(),
            new[] { Wireless(0x0584) }),
        new DeviceDescriptor(0x0587, 0x0588, DeviceFamily.Gamma, DeviceRole2.Default, 0x0587,
            StringTable.DeviceName72(), StringTable.GroupName12(),
            new[] { Wired(0x0587), Wireless(0x0588) }),
        new DeviceDescriptor(0x0593, 0x0592, DeviceFamily.Eta, DeviceRole2.Default, 0x0593,
            StringTable.DeviceName73(), StringTable.GroupName13(),
            new[] { Wired(0x0593), Wireless(0x0592) }),
        new DeviceDescriptor(0x0A22, 0x0A21, DeviceFamily.Legacy, DeviceRole2.RoleA, 0x0A22,
            StringTable.DeviceName74(), StringTable.GroupName0(),
            new[] { Wired(0x0A22, 0), Wireless(0x0A21, 0) }),
        new DeviceDescriptor(0x0A23, 0x0A21, DeviceFamily.Legacy, DeviceRole2.RoleD, 0x0A23,
            StringTable.DeviceName75(), StringTable.GroupName0(),
            new[] { Wired(0x0A23, 0), Wireless(0x0A21, 0x80) }),
        new DeviceDescriptor(0x0A4E, 0x0A55, DeviceFamily.Gamma, DeviceRole2.Default, 0x0A4E,
            StringTable.DeviceName76(), StringTable.GroupName10(),
            new[] { Wired(0x0A4E), Wireless(0x0A55) }),
        new DeviceDescriptor(0x0A51, 0x0A58, DeviceFamily.Gamma, DeviceRole2.Default, 0x0A51,
            StringTable.DeviceName77(), StringTable.GroupName10(),
            new[] { Wired(0x0A51), Wireless(0x0A58) }),
        new DeviceDescriptor(0x0A54, 0x0A5B, DeviceFamily.Alpha, DeviceRole2.Default, 0x0A54,
            StringTable.DeviceName78(), StringTable.GroupName11(),
            new[] { Wired(0x0A54), Wireless(0x0A5B) }),
        new DeviceDescriptor(0x0A57, 0x0A59, DeviceFamily.Theta, DeviceRole2.Extended, 0x0A57,
            StringTable.DeviceName79(), StringTable.GroupName14(),
            new[] { Wired(0x0A57), Wireless(0x0A59) }),
        new DeviceDescriptor(0x0A61, 0x0A61, DeviceFamily.Zeta, DeviceRole2.Default, 0x0A61,
            StringTable.DeviceName80(), StringTable.GroupName15(),
            new[] { Wireless(0x0A61) }),
        new DeviceDescriptor(0x0A64, 0x0A64, DeviceFamily.Zeta, DeviceRole2.Default, 0x0A64,
            StringTable.DeviceName81(), StringTable.GroupName15(),
            new[] { Wireless(0x0A64) }),
        new DeviceDescriptor(0x0A68, 0x0A68, DeviceFamily.Zeta, DeviceRole2.Default, 0x0A68,
            StringTable.DeviceName82(), StringTable.GroupName15(),
            new[] { Wireless(0x0A68) }),
        new DeviceDescriptor(0x0A6C, 0x0A6C, DeviceFamily.Zeta, DeviceRole2.Default, 0x0A6C,
            StringTable.DeviceName83(), StringTable.GroupName15(),
            new[] { Wireless(0x0A6C) }),
        new DeviceDescriptor(0x0A74, 0x0A78, DeviceFamily.Theta, DeviceRole2.Extended, 0x0A74,
            StringTable.DeviceName84(), StringTable.GroupName14(),
            new[] { Wired(0x0A74), Wireless(0x0A78), Wired(0x0A75), Wireless(0x0A79) }),
        new DeviceDescriptor(0x0A81, 0x0A81, DeviceFamily.Zeta, DeviceRole2.Default, 0x0A81,
            StringTable.DeviceName85(), StringTable.GroupName15(),
            new[] { Wireless(0x0A81) }),
        new DeviceDescriptor(0x101C, 0x101B, DeviceFamily.Gamma, DeviceRole2.Default, 0x101C,
            StringTable.DeviceName86(), StringTable.GroupName10(),
            new[] { Wired(0x101C), Wireless(0x101B) }),
        new DeviceDescriptor(0x1022, 0x1021, DeviceFamily.Alpha, DeviceRole2.Default, 0x1022,
            StringTable.DeviceName87(), StringTable.GroupName11(),
            new[] { Wired(0x1022), Wireless(0x1021) }),
        new DeviceDescriptor(0x1025, 0x1027, DeviceFamily.Theta, DeviceRole2.Extended, 0x1025,
            StringTable.DeviceName88(), StringTable.GroupName14(),
            new[] { Wired(0x1025), Wireless(0x1027), Wired(0x1024), Wireless(0x1026) }),
        new DeviceDescriptor(0x1030, 0x1032, DeviceFamily.Theta, DeviceRole2.Extended, 0x1030,
            StringTable.DeviceName89(), StringTable.GroupName14(),
            new[] { Wired(0x1030), Wireless(0x1032), Wired(0x102F), Wireless(0x1031) }),
        new DeviceDescriptor(0xB005, 0xB005, DeviceFamily.Legacy, DeviceRole2.RoleA, 0xB005,
            StringTable.DeviceName90(), StringTable.GroupName0(),
            new[] { Wireless(0xB005, 0) }),
        new DeviceDescriptor(0xB007, 0xB007, DeviceFamily.Legacy, DeviceRole2.RoleA, 0xB007,
            StringTable.DeviceName91(), StringTable.GroupName0(),
            new[] { Wireless(0xB007, 0) }),
        new DeviceDescriptor(0xB00A, 0xB00B, DeviceFamily.Legacy, DeviceRole2.RoleA, 0xB00A,
            StringTable.DeviceName92(), StringTable.GroupName0(),
            new[] { Wired(0xB00A, 0), Wireless(0xB00B, 0) }),
    };

    /// <summary>
    /// Returns the first entry whose BodyPid, ReceiverPid and Family all equal the profile's, or
    /// null when none does. A profile with matching pids but a different family finds nothing. The
    /// whole array is scanned linearly, and both other lookups call this once per call.
    /// </summary>
    internal static DeviceDescriptor? FindProfile(BatteryProfile profile) =>
        Profiles.FirstOrDefault(descriptor =>
            descriptor.BodyPid == profile.BodyPid
            && descriptor.ReceiverPid == profile.ReceiverPid
            && descriptor.Family == profile.Family);

    /// <summary>
    /// Reports whether the matching entry lists an endpoint with this pid and, if so, the
    /// endpoint's Wired value. For example, in the entry whose endpoints are Wired(0x0059, 0) and
    /// Wireless(0x005A, 0), pid 0x005A returns true with wired false. Pid 0x0059 returns true with
    /// wired true, and a pid the entry does not list returns false.
    /// </summary>
    internal static bool TryFindEndpoint(BatteryProfile profile, ushort pid, out bool wired)
    {
        // A null result is not returned early; the loop below turns it into an empty scan.
        var descriptor = FindProfile(profile);

        // When no entry matched, the null-conditional yields null and the empty array takes its
        // place. The loop body then never runs and control reaches the not-found result.
        foreach (var endpoint in descriptor?.Endpoints ?? Array.Empty<EndpointDescriptor>())
        {
            // The comparison is exact and the first matching endpoint decides the result. In the
            // shown entries each pid appears at most once per entry, so endpoint order does not
            // change the answer there.
            if (endpoint.Pid == pid)
            {
                wired = endpoint.Wired;
                return true;
            }
        }

        // An out parameter must be assigned on every path, so the not-found result still sets
        // wired to false. That value carries no meaning; read it only when the method returns
        // true.
        wired = false;
        return false;
    }

    /// <summary>
    /// Checks its cases in order: the Unlisted family, a missing catalogue entry, an endpoint
    /// matching pid, then the fallback. forceFallback skips the endpoint branch and changes the
    /// sixth constructor argument in each of the other three branches. The third argument is true
    /// exactly when a catalogue entry was found. The ninth and tenth arguments carry an endpoint's
    /// compatibility string and interface number only in the endpoint branch; every other branch
    /// passes null for both.
    /// </summary>
    internal static DeviceProfile BuildConnection(BatteryProfile profile, ushort pid, bool forceFallback = false)
    {
        // Unlisted profiles return before any catalogue lookup. No entry in Profiles uses that
        // family, so FindProfile could not match them anyway.
        if (profile.Family == DeviceFamily.Unlisted)
        {
            // The key is the fixed UnlistedFamilyName string, so every Unlisted connection gets
            // the same key whatever its pid. The sixth argument is true only for pid 0x0550
            // without forceFallback. Pid 0x0550 gives true, the same pid with forceFallback gives
            // false, and any other pid gives false. Role is Default and the remaining values are
            // false or null.
            return new DeviceProfile(
                StringTable.UnlistedFamilyName(),
                DeviceRole2.Default,
                false,
                false,
                null,
                pid == 0x0550 && !forceFallback,
                false,
                false,
                null,
                null);
        }

        // The lookup decides which of the three remaining branches builds the result.
        var descriptor = FindProfile(profile);

        if (descriptor is null)
        {
            // Without a catalogue entry, compatibility is inferred here. Legacy profiles always
            // use it, and other families use it only for the four pids listed. Those four are
            // exactly the wireless endpoint pids the catalogue declares with CompatibilityMode0.
            // An unmatched profile on one of them therefore gets the same seventh argument the
            // endpoint branch would give. The list and the catalogue are kept separately, so a new
            // CompatibilityMode0 endpoint in Profiles is not picked up here by itself.
            var usesCompatibility = profile.Family == DeviceFamily.Legacy
                || pid is 0x0555 or 0x0565 or 0x0570 or 0x0577;

            // The key joins UnknownKeyPrefix, the profile's BodyPid and the connection pid, both
            // formatted with PidFormat, so the key changes with either pid. Role is Unknown and
            // the fourth argument comes from profile.IsWithin(pid). The sixth argument is the
            // negation of forceFallback. The eighth is false and the transaction domain,
            // compatibility and interface number are null.
            return new DeviceProfile(
                $"{StringTable.UnknownKeyPrefix()}{profile.BodyPid.ToString(StringTable.PidFormat())}{StringTable.KeySeparator()}{pid.ToString(StringTable.PidFormat())}",
                DeviceRole2.Unknown,
                false,
                profile.IsWithin(pid),
                null,
                !forceFallback,
                usesCompatibility,
                false,
                null,
                null);
        }

        // Collects every endpoint of the entry with this pid. Only the first is used below, and an
        // empty result sends the call to the fallback branch.
        var endpoints = descriptor.Endpoints.Where(endpoint => endpoint.Pid == pid).ToArray();

        // forceFallback skips this branch even when the pid is listed. The same connection is then
        // built through the fallback path, with its own key separator and transaction domain rule.
        if (endpoints.Length != 0 && !forceFallback)
        {
            var endpoint = endpoints[0];
            // The comparison is by string value against what CompatibilityMode0 returns now. It
            // holds for an endpoint built with compatibility: StringTable.CompatibilityMode0(),
            // such as Wireless(0x0565) in its Gamma entry. An endpoint whose Compatibility is null
            // does not match here.
            var sharedCompatibility = endpoint.Compatibility == StringTable.CompatibilityMode0();

            // The key joins KnownKeyPrefix, the entry's SourceProductId with default formatting,
            // and the pid with PidFormat. The fourth and fifth arguments are the endpoint's Wired
            // value and transaction domain, and the sixth is always true here. The seventh is true
            // for Legacy or shared compatibility. The eighth needs shared compatibility outside
            // Alpha, so Wireless 0x0565 in the Gamma entry gives true for both. Wireless 0x0570 in
            // the Alpha entry gives seventh true and eighth false. Only the entry listing 0x05B2
            // and 0x05B3 sets an interface number, so every other endpoint passes null as the
            // tenth argument.
            return new DeviceProfile(
                $"{StringTable.KnownKeyPrefix()}{descriptor.SourceProductId}{StringTable.KeySeparator()}{pid.ToString(StringTable.PidFormat())}",
                descriptor.Role,
                true,
                endpoint.Wired,
                endpoint.TransactionDomain,
                true,
                profile.Family == DeviceFamily.Legacy || sharedCompatibility,
                sharedCompatibility && profile.Family != DeviceFamily.Alpha,
                endpoint.Compatibility,
                endpoint.InterfaceNumber);
        }

        // The fallback transaction domain depends on family and role. Legacy entries get 0x80 for
        // RoleB, RoleC or RoleD and 0 for any other role, and other families get null. For
        // example, the Legacy RoleC entry listing 0x0258 and 0x0271, asked for a pid it does not
        // list, yields 0x80, while the RoleA Legacy entries yield 0. The cast narrows the int 0x80
        // or 0 to a byte and gives the outer conditional a byte? branch to pair with null.
        byte? transactionDomain = profile.Family == DeviceFamily.Legacy
            ? (byte?)(descriptor.Role is DeviceRole2.RoleB or DeviceRole2.RoleC or DeviceRole2.RoleD ? 0x80 : 0)
            : null;

        // The key uses FallbackKeySeparator instead of KeySeparator, so this branch and the
        // endpoint branch build keys with separate separators. The fourth argument is always
        // false, and compatibility and interface number are null. The sixth is true only when
        // fallback was forced on a Legacy profile. A Legacy profile with forceFallback gives true,
        // while a Gamma profile, or any profile reaching here without forceFallback, gives false.
        // The seventh follows the Legacy family alone, and the eighth is always false.
        return new DeviceProfile(
            $"{StringTable.KnownKeyPrefix()}{descriptor.SourceProductId}{StringTable.FallbackKeySeparator()}{pid.ToString(StringTable.PidFormat())}",
            descriptor.Role,
            true,
            false,
            transactionDomain,
            forceFallback && profile.Family == DeviceFamily.Legacy,
            profile.Family == DeviceFamily.Legacy,
            false,
            null,
            null);
    }

    /// <summary>
    /// Wired passes true as the second EndpointDescriptor argument; otherwise it forwards its own
    /// arguments unchanged. The second positional argument is transactionDomain, so Wired(0x0059,
    /// 0) sets a domain of 0, while Wired(0x052D) leaves it null. compatibility is passed
    /// positionally only for the 0x027B endpoint and by name elsewhere. interfaceNumber is always
    /// passed by name.
    /// </summary>
    private static EndpointDescriptor Wired(ushort pid,
        byte? transactionDomain = null,
        string? compatibility = null,
        int? interfaceNumber = null) => new(
            pid,
            true,
            transactionDomain,
            compatibility,
            interfaceNumber);

    /// <summary>
    /// Differs from Wired only in passing false instead of true as the second constructor argument.
    /// The defaults and the order of the optional parameters match Wired, so the positional calls
    /// in the table mean the same thing for both helpers.
    /// </summary>
    private static EndpointDescriptor Wireless(ushort pid,
        byte? transactionDomain = null,
        string? compatibility = null,
        int? interfaceNumber = null) => new(
            pid,
            false,
            transactionDomain,
            compatibility,
            interfaceNumber);
}
