/*
 * Holds two fixed lists of known device models and the lookups over them. Hub models are matched
 * by a model code and an event code read from a report, plus the receiver's product id, as
 * BatteryReportParser.TryParseCore does with the two bytes after the leading 3. Cloud models are
 * matched by a firmware id, gated on the low byte of a second value. Both lists feed the combined
 * name list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Codecs;

/// <summary>
/// Describes one model. Hub entries set ModelCode, EventCode and sometimes WiredProductId for
/// report matching, while Cloud entries set only FirmwareId and leave both codes at 0.
/// </summary>
internal sealed record DeviceModel2(
    string Key,
    string DisplayName,
    uint FirmwareId = 0,
    byte ModelCode = 0,
    byte EventCode = 0,
    ushort? WiredProductId = null)
{
    /// <summary>
    /// False for every Hub entry, since none sets FirmwareId, and true for every Cloud entry.
    /// </summary>
    public bool IsCloud => FirmwareId != 0;
}

internal static class DeviceRegistry
{
    /// <summary>
    /// Each ModelCode appears once here, so FindHubModel matches at most one entry. The first six
    /// entries use EventCode 64 and the last five use EventCode 65.
    /// </summary>
    public static IReadOnlyList<DeviceModel2> Hub { get; } =
    [
        new(DeviceKeys.In6, "INPHIC In6", ModelCode: 65, EventCode: 64),
        new(DeviceKeys.In9Ultra3950, "INPHIC IN9 Ultra 3950", ModelCode: 149, EventCode: 64, WiredProductId: 64149),
        new(DeviceKeys.In10, "INPHIC In10", ModelCode: 144, EventCode: 64, WiredProductId: 64144),
        new(DeviceKeys.In10rMax, "INPHIC In10R MAX", ModelCode: 147, EventCode: 64, WiredProductId: 64147),
        new(DeviceKeys.In19None, "INPHIC IN19", ModelCode: 153, EventCode: 64),
        new(DeviceKeys.In19MaxHex, "INPHIC IN19 MAX", ModelCode: 152, EventCode: 64, WiredProductId: 64152),
        new(DeviceKeys.In19Blue, "INPHIC IN19 Blue", ModelCode: 115, EventCode: 65, WiredProductId: 8819),
        new(DeviceKeys.In19BlueCase, "INPHIC IN19 Blue Case", ModelCode: 113, EventCode: 65, WiredProductId: 8817),
        new(DeviceKeys.In19Black, "INPHIC IN19 Black", ModelCode: 116, EventCode: 65, WiredProductId: 8820),
        new(DeviceKeys.In19BlackCase, "INPHIC IN19 Black Case", ModelCode: 114, EventCode: 65, WiredProductId: 8818),
        new(DeviceKeys.In19Red, "INPHIC IN19 Red", ModelCode: 119, EventCode: 65, WiredProductId: 8823),
    ];

    /// <summary>
    /// Entries may share a DisplayName, as both SC.ARTISAN K9 entries do; they stay distinct
    /// through Key and FirmwareId.
    /// </summary>
    public static IReadOnlyList<DeviceModel2> Cloud { get; } =
    [
        new(DeviceKeys.KX7Max500, "QIMIAO / 起因 KX7 MAX", 7405826),
        new(DeviceKeys.KX10Plus500, "QIMIAO / 起因 KX10 PLUS", 7405831),
        new(DeviceKeys.KX7Plus300, "QIMIAO / 起因 KX7 Plus", 7406162),
        new(DeviceKeys.KX9300Plus, "QIMIAO / 起因 KX9300 Plus", 7406697),
        new(DeviceKeys.A8x, "QIMIAO A8X", 7405936),
        new(DeviceKeys.MelodM3, "QIMIAO MELOD M3", 7405846),
        new(DeviceKeys.KS10, "QIMIAO KS10", 7405937),
        new(DeviceKeys.KS08, "QIMIAO KS08", 7406420),
        new(DeviceKeys.T08, "QIMIAO T08", 7405957),
        new(DeviceKeys.SuperGame300, "QIMIAO Super Game300", 7406115),
        new(DeviceKeys.SuperGame301, "QIMIAO Super Game301", 7405825),
        new(DeviceKeys.LS09, "QIMIAO / 起因 LS09", 7406403),
        new(DeviceKeys.LeichongX6, "LEICHONG 雷冲 X6", 7406341),
        new(DeviceKeys.LRicSandStarK6, "L'ric 冧力卡 SandStar K6", 7406599),
        new(DeviceKeys.FLepeiK10Beijixing, "F-LEPEI 飞乐沛 K10 北极星", 7406217),
        new(DeviceKeys.FLepeiK10, "F-LEPEI 飞乐沛 K10", 7406216),
        new(DeviceKeys.LRicPearlMini, "L'ric 冧力卡 PEARL MINI", 7406450),
        new(DeviceKeys.FLepeiK9300, "F-LEPEI 飞乐沛 K9300", 7405572),
        new(DeviceKeys.FLepeiK8, "F-LEPEI 飞乐沛 K8", 7405824),
        new(DeviceKeys.FLepeiStarGemK9, "F-LEPEI 飞乐沛 STAR-GEM K9", 7406087),
        new(DeviceKeys.FLepeiC29, "F-LEPEI 飞乐沛 STAR-GEM K9", 7406088),
        new(DeviceKeys.FLepeiC29Tws01, "旋律 C29 TWS01", 7405955),
        new(DeviceKeys.FLepeiK13, "F-LEPEI 飞乐沛 K13", 7406615),
        new(DeviceKeys.FLepeiC29Tws03, "旋律 C29 TWS03", 7405956),
        new(DeviceKeys.Pixelworks, "PIXELWORKS", 7406643),
        new(DeviceKeys.ScArtisanK9, "SC.ARTISAN K9", 7406611),
        new(DeviceKeys.ScArtisanK9Color, "SC.ARTISAN K9", 7406612),
        new(DeviceKeys.EJiaE10, "E-JIA 伊佳 E10", 7406113),
        new(DeviceKeys.FLepeiC251C, "F-LEPEI 飞乐沛 C251C", 7405954),
        new(DeviceKeys.EJiaE9, "E-JIA 伊佳 E9", 7406114),
        new(DeviceKeys.KS10PlusPlus, "QIMIAO / 起因 KS10 PlUS PLUS", 7405961),
        new(DeviceKeys.MelodM6, "QIMIAO / 起因 MELOD M6", 7405830),
        new(DeviceKeys.TGC, "TGC", 7406480),
        new(DeviceKeys.KS200Max, "Inomoe 爱诺摩 KS200 MAX", 7405622),
        new(DeviceKeys.TealineC19, "推林 C19", 7405672),
        new(DeviceKeys.IqodKJ11, "AIQOD / 艾琦澳德 KJ-11", 7405881),
        new(DeviceKeys.TopowK026, "TOPOW 图派奥 K026", 7405904),
        new(DeviceKeys.WetonE8, "WETON 唯腾 E8", 7406690),
        new(DeviceKeys.ScArtisanK9Sora, "SC.ARTISAN K9 SORA", 7406132),
    ];

    /// <summary>
    /// Rebuilt on each access. Hub names come first, then Cloud names, and case-insensitive
    /// duplicates keep only their first occurrence, so the two SC.ARTISAN K9 entries yield one
    /// name.
    /// </summary>
    public static string[] SupportedNames => Hub.Concat(Cloud)
        .Select(d => d.DisplayName)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public static DeviceModel2? FindCloudByFirmware(uint firmwareId, ushort rid)
    {
        // Searches only when the low byte of rid is 2. For example, rid 0x0102 allows the search,
        // while 0x0103 returns null whatever firmwareId is. A firmwareId that is absent from Cloud
        // also gives null.
        return (rid & 0xFF) == 2 ? Cloud.FirstOrDefault(d => d.FirmwareId == firmwareId) : null;
    }

    public static bool IsCloudFirmwareVersion(uint firmwareId, ushort rid)
    {
        // Neither accepted firmware value is a FirmwareId in the Cloud list, so a true result here
        // does not mean FindCloudByFirmware will find a model.
        return (rid & 0xFF) == 2 && firmwareId is 23461891 or 23461892;
    }

    public static DeviceModel2? FindHubModel(byte modelCode, byte eventCode, int pid)
    {
        // Code and event must both match. Model code 65 also needs pid 64096, codes 115 and 147
        // accept any pid, and the others accept pid 64096, 64101 or their own WiredProductId.
        // Example: code 144, event 64 and pid 64144 match In10 through WiredProductId, while pid
        // 64200 gives null. An entry with no WiredProductId compares null with pid, which is
        // false, so IN19 (code 153) needs pid 64096 or 64101.
        return Hub.FirstOrDefault(d =>
            d.ModelCode == modelCode &&
            d.EventCode == eventCode &&
            (modelCode == 65
                ? pid == 64096
                : (modelCode is 115 or 147) || pid is 64096 or 64101 || d.WiredProductId == pid));
    }
}
