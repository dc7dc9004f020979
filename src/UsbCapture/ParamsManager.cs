/*
 * Resolves a feature id string to a DeviceSource through a fixed lookup table and defines the
 * metadata that a plugin declares about itself. The table is built once, when the static field is
 * first initialized, from the values returned by Localization.StringTable, and it matches keys
 * without regard to case. PluginManifest exposes only init-only properties, so callers fill it in
 * an object initializer and it cannot be changed afterward.
 */
using EasyBluetooth.Models;
using System;
using System.Collections.Generic;

namespace UsbCapture;

internal static class DeviceSourceLookup
{
    /// <summary>
    /// The indexer initializer assigns through the dictionary's setter, so if two of these calls
    /// returned keys equal when case is ignored, the later entry would silently replace the earlier
    /// one instead of throwing. An exception from any of these calls surfaces as a
    /// TypeInitializationException the first time the class is used.
    /// </summary>
    private static readonly Dictionary<string, DeviceSource> FeatureSources = new(StringComparer.OrdinalIgnoreCase)
    {
        [Localization.StringTable.aEP()] = DeviceSource.Rog,
        [Localization.StringTable.aEp()] = DeviceSource.Logitech,
        [Localization.StringTable.aEQ()] = DeviceSource.Atk,
        [Localization.StringTable.aEq()] = DeviceSource.HyperX,
        [Localization.StringTable.aER()] = DeviceSource.Fractal,
        [Localization.StringTable.aEr()] = DeviceSource.Razer,
        [Localization.StringTable.aES()] = DeviceSource.Rapoo,
        [Localization.StringTable.aEs()] = DeviceSource.Mchose,
        [Localization.StringTable.aET()] = DeviceSource.SteelSeries,
        [Localization.StringTable.aEt()] = DeviceSource.Ninjutso,
        [Localization.StringTable.aEU()] = DeviceSource.Cherry,
        [Localization.StringTable.aEu()] = DeviceSource.Edifier,
        [Localization.StringTable.aEV()] = DeviceSource.Togar,
        [Localization.StringTable.aEv()] = DeviceSource.Redragon,
        [Localization.StringTable.aEW()] = DeviceSource.Hp,
        [Localization.StringTable.aEw()] = DeviceSource.Pmo,
        [Localization.StringTable.aEX()] = DeviceSource.Evoworks,
        [Localization.StringTable.aEx()] = DeviceSource.Pulsar,
        [Localization.StringTable.aEY()] = DeviceSource.WanlingJingji,
        [Localization.StringTable.aEy()] = DeviceSource.GWolves,
        [Localization.StringTable.aEZ()] = DeviceSource.Glorious,
        [Localization.StringTable.aEz()] = DeviceSource.Lunafury,
        [Localization.StringTable.aeA()] = DeviceSource.Valkyrie,
        [Localization.StringTable.aea()] = DeviceSource.Eweadn,
        [Localization.StringTable.aeB()] = DeviceSource.Weikav,
        [Localization.StringTable.aeb()] = DeviceSource.Ajazz,
        [Localization.StringTable.aeC()] = DeviceSource.Aula,
        [Localization.StringTable.aec()] = DeviceSource.DarmoShark,
        [Localization.StringTable.aeD()] = DeviceSource.Dareu,
        [Localization.StringTable.aed()] = DeviceSource.Vaxee,
        [Localization.StringTable.aeE()] = DeviceSource.Rawm,
        [Localization.StringTable.aee()] = DeviceSource.Sony,
        [Localization.StringTable.aeF()] = DeviceSource.JingZao,
        [Localization.StringTable.aef()] = DeviceSource.Jbl,
        [Localization.StringTable.aeG()] = DeviceSource.Inphic,
        [Localization.StringTable.aeg()] = DeviceSource.Lenovo,
        [Localization.StringTable.aeH()] = DeviceSource.Epos,
        [Localization.StringTable.aeh()] = DeviceSource.Incott,
        [Localization.StringTable.aeI()] = DeviceSource.Gamesir,
        [Localization.StringTable.aei()] = DeviceSource.Delux,
        [Localization.StringTable.aeJ()] = DeviceSource.Finalmouse,
        [Localization.StringTable.aej()] = DeviceSource.Maono,
        [Localization.StringTable.aeK()] = DeviceSource.Royalaxe,
        [Localization.StringTable.aek()] = DeviceSource.Flydigi,
        [Localization.StringTable.aeL()] = DeviceSource.Xiaomi,
        [Localization.StringTable.ael()] = DeviceSource.AngryMiao,
        [Localization.StringTable.aeM()] = DeviceSource.Leobog,
        [Localization.StringTable.aem()] = DeviceSource.Flesports,
        [Localization.StringTable.aeN()] = DeviceSource.Lamzu,
        [Localization.StringTable.aen()] = DeviceSource.Scyrox,
        [Localization.StringTable.aeO()] = DeviceSource.Antgamer,
        [Localization.StringTable.aeo()] = DeviceSource.CoolerMaster,
        [Localization.StringTable.aeP()] = DeviceSource.Audeze,
        [Localization.StringTable.aep()] = DeviceSource.TurtleBeach,
        [Localization.StringTable.aeQ()] = DeviceSource.Betop,
        [Localization.StringTable.aeq()] = DeviceSource.Roccat,
        [Localization.StringTable.aeR()] = DeviceSource.Ganss,
        [Localization.StringTable.aer()] = DeviceSource.BitDo,
        [Localization.StringTable.aeS()] = DeviceSource.Steam,
        [Localization.StringTable.aes()] = DeviceSource.Corsair,
        [Localization.StringTable.aeT()] = DeviceSource.Bloody,
        [Localization.StringTable.aet()] = DeviceSource.Xinmeng,
        [Localization.StringTable.aeU()] = DeviceSource.Acer,
        [Localization.StringTable.aeu()] = DeviceSource.Mision
    };
    /// <summary>
    /// On a miss this returns false and sets source to the enum's default value. A null featureId
    /// throws ArgumentNullException from Dictionary.TryGetValue rather than returning false.
    /// </summary>
    public static bool TryGetSource(string featureId, out DeviceSource source)
    {
        return FeatureSources.TryGetValue(featureId, out source);
    }
}

public sealed class PluginManifest
{
    public string Id { get; init; } = string.Empty;
    public string BrandName { get; init; } = string.Empty;
    /// <summary>
    /// A manifest that sets no version reports 1.0.0.
    /// </summary>
    public Version Version { get; init; } = new(1, 0, 0);
    public bool Is24GPlugin { get; init; }
    public bool Requires24GAddon { get; init; }
    /// <summary>
    /// Computed on each read rather than stored, and true when either of the two flags above is
    /// set.
    /// </summary>
    public bool IsAddonRequired => Is24GPlugin || Requires24GAddon;
    /// <summary>
    /// When left unset, this holds the zero value of DeviceSource.
    /// </summary>
    public DeviceSource DeviceSource { get; init; }
    public bool RequiresSystemBluetooth { get; init; }
    public bool RequiresAuthorization { get; init; }
    /// <summary>
    /// These text properties have no initializer, so they stay null unless set, unlike Id and
    /// BrandName, which default to empty strings.
    /// </summary>
    public string Description { get; init; }
    public string DescriptionEn { get; init; }
    public string ImportantNotice { get; init; }
    public string ImportantNoticeEn { get; init; }
    public string FirmwareUpgradeNotice { get; init; }
    public string FirmwareUpgradeNoticeEn { get; init; }
    /// <summary>
    /// Both arrays are null unless set, so enumerating them without a null check throws.
    /// </summary>
    public string[] SupportedDevices { get; init; }
    public string[] SearchKeywords { get; init; }
    public string Author { get; init; }
}
