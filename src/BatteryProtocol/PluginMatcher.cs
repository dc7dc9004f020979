/*
 * Looks up a device definition from a display name. It checks the name against a fixed table keyed
 * by StringTable strings and matches on a case-insensitive prefix. Many keys map to identical
 * definitions, so several name variants resolve to the same settings. The table is built once in a
 * static initializer and only read afterwards.
 */
using System;
using System.Collections.Generic;
using Localization;

namespace BatteryProtocol;

internal static class PluginMatcher
{
    /// <summary>
    /// Each entry has the same 3, DeviceType2.Headset, true and StringTable.ajE() values. Only the
    /// entry for product 7180 uses MouseProtocol.Alternate. Indexer-style initialization overwrites
    /// on a repeated key instead of throwing, so two keys with equal text keep the later entry.
    /// </summary>
    private static readonly Dictionary<string, DeviceDefinition> KnownProfiles = new()
    {
        [StringTable.ajd()] = new DeviceDefinition(6582, StringTable.aJW(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.aje()] = new DeviceDefinition(6582, StringTable.aJW(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajF()] = new DeviceDefinition(6582, StringTable.aJW(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajf()] = new DeviceDefinition(6947, StringTable.ajb(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajG()] = new DeviceDefinition(6947, StringTable.ajb(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajg()] = new DeviceDefinition(6988, StringTable.aJz(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajH()] = new DeviceDefinition(6988, StringTable.aJz(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajh()] = new DeviceDefinition(6988, StringTable.aJz(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajI()] = new DeviceDefinition(6988, StringTable.aJz(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.aji()] = new DeviceDefinition(6951, StringTable.ajJ(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajj()] = new DeviceDefinition(6951, StringTable.ajJ(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajK()] = new DeviceDefinition(7180, StringTable.ajk(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Alternate),
        [StringTable.ajL()] = new DeviceDefinition(6956, StringTable.aja(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajl()] = new DeviceDefinition(7022, StringTable.aJI(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajM()] = new DeviceDefinition(7022, StringTable.aJI(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajm()] = new DeviceDefinition(7022, StringTable.aJI(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajN()] = new DeviceDefinition(7022, StringTable.aJI(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajn()] = new DeviceDefinition(7022, StringTable.aJI(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard),
        [StringTable.ajO()] = new DeviceDefinition(6946, StringTable.ajB(), StringTable.ajE(), 3, DeviceType2.Headset, true, MouseProtocol.Standard)
    };

    /// <summary>
    /// A null or empty name returns null before the scan. A name that merely begins with a key,
    /// followed by any suffix, still matches.
    /// </summary>
    public static DeviceDefinition? FindPlugin(string? displayName)
    {
        if (string.IsNullOrEmpty(displayName))
        {
            return null;
        }

        // Linear scan that stops at the first hit. When several keys are prefixes of the name, the
        // result is whichever the dictionary enumerates first.
        foreach (var profile in KnownProfiles)
        {
            if (displayName.StartsWith(profile.Key, StringComparison.OrdinalIgnoreCase))
            {
                return profile.Value;
            }
        }

        return null;
    }
}
