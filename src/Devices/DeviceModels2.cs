/*
 * Holds a fixed catalog of device profiles, each with a numeric type, a code, a short key, a
 * display name and flags. Find looks up a profile by type and, optionally, by code. Names gives
 * the display names for listing. HasKeyPrefix recognizes strings that start with the "Id_<key>_"
 * form that DeviceIdentity2.ToKey builds.
 */
using System.Linq;

namespace Devices;

internal static class DeviceModels2
{
    /// <summary>
    /// Every entry has a distinct DeviceType, but codes and keys repeat: "v1" appears under several
    /// codes, so a key alone never identifies one model.
    /// </summary>
    public static readonly IReadOnlyList<DeviceModel2> Models =
    [
        new(28, "9C:DA:3A:BC:00:AC", "v1", "EB-PODS L82"),
        new(80, "242C:0005:EAA9", "v1", "EB-Pods L81"),
        new(81, "242C:0005:EAA9", "v2", "EB-Pods L83"),
        new(88, "242C:0005:EAA9", "v3", "EB-PODS-L57 Cross"),
        new(85, "242C:0005:EAAA", "v1", "EB-P33 Galaxy", Hid: false),
        new(91, "242C:0005:EAAA", "v2", "EB-WIND W2", Hid: false),
        new(130, "242C:0005:EAAC", "v1", "EB-G1"),
        new(145, "242C:0005:EAAC", "v2", "EB_S10_Pro_Max"),
        new(144, "242C:0005:EAAC", "v3", "EB-S10-Pro-Max", Hid: true, RequiresCodeEvidence: true),
        new(95, "242C:0005:EAAB", "v1", "HAMA HEAD PHONES"),
        new(97, "242C:0005:EAAB", "v2", "EB_P33_Dual_", RequiresCodeEvidence: true),
        new(84, "242C:0005:EAA8", "v1", "EB-LINK_H21", Hid: false, LegacyService: true),
        new(102, "242C:0005:EAA8", "v2", "EB-LINK-H21", Hid: false, LegacyService: true),
        new(86, "242C:0005:EAA8", "v3", "LINK_EB75", Hid: false),
        new(87, "242C:0005:EAA8", "v4", "EB_LINK", Hid: false),
        new(92, "242C:0005:EAA8", "v5", "EB-P20-Galaxy", Hid: false),
        new(93, "242C:0005:EAA8", "v6", "YETI-50", Hid: false),
        new(103, "242C:0005:EAA8", "v101", "EB-HEAD CAP", Hid: false),
        new(104, "242C:0005:EAA8", "v102", "EB-LINK PRO H25", Hid: false),
        new(132, "242C:0005:EAAD", "v1", "EB-Lilko", LegacyService: true),
        new(146, "242C:0005:EAAD", "v2", "EBA_GALAXY2"),
        new(147, "242C:0005:EAAD", "v3", "EB-R33 Anti_noise"),
        new(148, "242C:0005:EAAD", "v4", "EB-R33ANC"),
        new(128, "242C:0005:EAAE", "v1", "EB_OPL_X", Hid: false),
        new(129, "242C:0005:EAAE", "v2", "ZBOX Max 7", Hid: false),
        new(133, "242C:0005:EAAE", "v3", "EB_Flash7_Galaxy", Hid: false),
        new(134, "242C:0005:EAAE", "v4", "ZBOX_Boom_8", Hid: false),
        new(135, "242C:0005:EAAE", "v5", "EB-Extreme-L60-ANC", Hid: false),
        new(136, "242C:0005:EAAE", "v6", "EB-L93 Ultra", Hid: false, RequiresCodeEvidence: true),
    ];

    /// <summary>
    /// With no code, the match is by type alone; the code comparison ignores case. For example,
    /// Find(80, "242c:0005:eaa9") returns the "EB-Pods L81" profile, while Find(80,
    /// "242C:0005:EAAA") returns null.
    /// </summary>
    public static DeviceModel2? Find(int deviceType, string? code = null) =>
        Models.FirstOrDefault(device => device.DeviceType == deviceType
            && (code is null || string.Equals(device.Code, code, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Recomputed on each access, with "Android" added after the model names and duplicates dropped
    /// in first-seen order.
    /// </summary>
    public static IEnumerable<string> Names => Models.Select(static device => device.Name).Append("Android").Distinct();

    /// <summary>
    /// The trailing underscore keeps key "v1" from matching a line starting "Id_v101_". A match
    /// only shows that some model uses that key, not which one.
    /// </summary>
    public static bool HasKeyPrefix(string line) =>
        Models.Any(device => line.StartsWith("Id_" + device.Key + "_", StringComparison.OrdinalIgnoreCase));
}
