/*
 * Localizes user-interface text for a WinUI app. It picks a UI language at startup, translates
 * single strings, and walks windows, dialogs and visual trees to rewrite the text properties of
 * known controls in place. Lookups run through sources in a fixed order: Localize tries the
 * KnownUiTranslations table and then a map built once from two bundled XML dictionaries, while
 * Translate tries the bundled dictionaries for each lookup language and then the Windows
 * ResourceLoader models. Bundled dictionaries are loaded lazily from disk and cached per language,
 * and loader models that fail with one specific COM error are switched off for the rest of the
 * process. Diagnostic warnings are deduplicated through hash sets that share one lock, so each
 * distinct problem is logged only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using App.Controls;
using EasyBluetooth.Services;
using Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.Resources;
using Windows.Globalization;
using Windows.System.UserProfile;

namespace Localization2
{
    /// <summary>
    /// Every cache, flag and log set below is static, so all callers and threads share it. Nothing
    /// in the class ever clears the dictionary cache, the UI text map or the disable flags, so
    /// changing the language at run time leaves whatever was already loaded in place.
    /// </summary>
    public static class Localizer
    {
        /// <summary>
        /// Guards all five logged-key sets below; each Add on them happens inside this lock because
        /// HashSet is not thread-safe.
        /// </summary>
        private static readonly object LoggedKeysSync = new();
        /// <summary>
        /// Collects every value that Translate resolved; the set only grows for the life of the
        /// process.
        /// </summary>
        private static readonly HashSet<string> TranslatedLoggedKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Collects every value that Translate could not resolve; like the resolved set, it only
        /// grows.
        /// </summary>
        private static readonly HashSet<string> UntranslatedLoggedKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the values that Localize left unresolved while they still contained CJK
        /// ideographs, so LogUnresolvedInterfaceTranslation warns once per distinct value.
        /// </summary>
        private static readonly HashSet<string> UntranslatedInterfaceLoggedKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by control type, property and value joined with StringTable.RD(), so
        /// LogInterfaceLocalizationResult warns once per distinct combination.
        /// </summary>
        private static readonly HashSet<string> UnlocalizedInterfaceValueLoggedKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by preference, current language and effective language, so each distinct mismatch
        /// seen by GetEffectiveLanguage is warned about once.
        /// </summary>
        private static readonly HashSet<string> LanguageMismatchLoggedKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Per-language cache of parsed bundled dictionaries. The key comparison ignores case, so
        /// language codes that differ only in case share one entry. A missing or unreadable file is
        /// cached as an empty dictionary, so the disk is tried once per language.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> BundledDictionaryCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object BundledDictionaryCacheSync = new();
        private static readonly object UiTextMapSync = new();
        /// <summary>
        /// One-way switch set by DisableLoaderModel. Once true, TryGetTextFromCurrentViewLoaders
        /// skips ResourceLoader.GetForCurrentView for the rest of the process. It is volatile so
        /// other threads see the change without taking a lock.
        /// </summary>
        private static volatile bool currentViewLoadersDisabled;
        /// <summary>
        /// One-way switch for the view-independent ResourceLoader calls. DisableLoaderModel sets it
        /// the same way as the current-view flag.
        /// </summary>
        private static volatile bool independentLoadersDisabled;
        /// <summary>
        /// Lazily built by TryGetUiText with double-checked locking under UiTextMapSync. It is
        /// volatile so a thread that reads a non-null reference sees a fully built map. It is
        /// assigned only once.
        /// </summary>
        private static volatile Dictionary<string, string>? uiTextMap;
        /// <summary>
        /// Exact, ordinal lookup table that Localize consults before anything else. Keys and values
        /// are fetched from StringTable once, during type initialization. Because the initializer
        /// uses the indexer form, a key listed twice replaces its earlier value instead of
        /// throwing, so the last listed value for a key is the one used.
        /// </summary>
        private static readonly Dictionary<string, string> KnownUiTranslations = new(StringComparer.Ordinal)
        {
            [StringTable.uc()] = StringTable.Bvw(),
            [StringTable.BvX()] = StringTable.Bvx(),
            [StringTable.BvY()] = StringTable.Bvy(),
            [StringTable.BvZ()] = StringTable.Bvz(),
            [StringTable.BWA()] = StringTable.BWa(),
            [StringTable.BWB()] = StringTable.BWb(),
            [StringTable.BWC()] = StringTable.BWc(),
            [StringTable.BWD()] = StringTable.BWd(),
            [StringTable.BWE()] = StringTable.BWe(),
            [StringTable.BWF()] = StringTable.BWf(),
            [StringTable.BWG()] = StringTable.BWg(),
            [StringTable.BWH()] = StringTable.BWh(),
            [StringTable.BWI()] = StringTable.BWi(),
            [StringTable.BWJ()] = StringTable.BWj(),
            [StringTable.BWK()] = StringTable.BWk(),
            [StringTable.BWL()] = StringTable.kR(),
            [StringTable.BWl()] = StringTable.BWM(),
            [StringTable.BWm()] = StringTable.BWN(),
            [StringTable.BWn()] = StringTable.BWO(),
            [StringTable.BWo()] = StringTable.BWP(),
            [StringTable.BWp()] = StringTable.BWQ(),
            [StringTable.BWq()] = StringTable.BWR(),
            [StringTable.BWr()] = StringTable.BWS(),
            [StringTable.BWs()] = StringTable.BWT(),
            [StringTable.BWt()] = StringTable.GetString78(),
            [StringTable.BWU()] = StringTable.BWu(),
            [StringTable.BVV()] = StringTable.BJg(),
            [StringTable.BWV()] = StringTable.BWv(),
            [StringTable.BWW()] = StringTable.BWw(),
            [StringTable.BWX()] = StringTable.qZ(),
            [StringTable.BWx()] = StringTable.BWY(),
            [StringTable.BWy()] = StringTable.BWZ(),
            [StringTable.BWz()] = StringTable.BwA(),
            [StringTable.Bwa()] = StringTable.BwB(),
            [StringTable.Bwb()] = StringTable.BwC(),
            [StringTable.Bwc()] = StringTable.BwD(),
            [StringTable.Bwd()] = StringTable.BwE(),
            [StringTable.Bwe()] = StringTable.BwF(),
            [StringTable.Bwf()] = StringTable.BwG(),
            [StringTable.Bwg()] = StringTable.BwH(),
            [StringTable.Bwh()] = StringTable.BwI(),
            [StringTable.Bwi()] = StringTable.BwJ(),
            [StringTable.Bwj()] = StringTable.BwK(),
            [StringTable.Bwk()] = StringTable.BwL(),
            [StringTable.Bwl()] = StringTable.BwM(),
            [StringTable.Bwm()] = StringTable.BwN(),
            [StringTable.Bwn()] = StringTable.BwO(),
            [StringTable.Bwo()] = StringTable.BwP(),
            [StringTable.Bwp()] = StringTable.BwQ(),
            [StringTable.Bwq()] = StringTable.BwR(),
            [StringTable.Bwr()] = StringTable.BwS(),
            [StringTable.Bws()] = StringTable.BwT(),
            [StringTable.Bwt()] = StringTable.BwU(),
            [StringTable.Bwu()] = StringTable.BwV(),
            [StringTable.Bwv()] = StringTable.BwW(),
            [StringTable.Bww()] = StringTable.BwX(),
            [StringTable.Bwx()] = StringTable.BwY(),
            [StringTable.Bwy()] = StringTable.BwZ(),
            [StringTable.Bwz()] = StringTable.BXA(),
            [StringTable.BXa()] = StringTable.BXB(),
            [StringTable.BXb()] = StringTable.BXC(),
            [StringTable.BXc()] = StringTable.BXD(),
            [StringTable.BXd()] = StringTable.BXE(),
            [StringTable.BXe()] = StringTable.BXF(),
            [StringTable.BXf()] = StringTable.BXG(),
            [StringTable.BXg()] = StringTable.BXH(),
            [StringTable.Ml()] = StringTable.BXh(),
            [StringTable.MM()] = StringTable.BXI(),
            [StringTable.BXi()] = StringTable.BXJ(),
            [StringTable.BXj()] = StringTable.BXK(),
            [StringTable.BXk()] = StringTable.BXL(),
            [StringTable.BXl()] = StringTable.BXM(),
            [StringTable.BXm()] = StringTable.BXN(),
            [StringTable.BXn()] = StringTable.BXO(),
            [StringTable.BXo()] = StringTable.BXP(),
            [StringTable.BXp()] = StringTable.BXQ(),
            [StringTable.BXq()] = StringTable.BXR(),
            [StringTable.BXr()] = StringTable.BXS(),
            [StringTable.BXs()] = StringTable.BXT(),
            [StringTable.Rg()] = StringTable.BXt(),
            [StringTable.RH()] = StringTable.BXU(),
            [StringTable.RK()] = StringTable.BXu(),
            [StringTable.Rj()] = StringTable.BXV(),
            [StringTable.BXv()] = StringTable.BXW(),
            [StringTable.BXw()] = StringTable.BXX(),
            [StringTable.BXx()] = StringTable.BXY(),
            [StringTable.BXy()] = StringTable.BXZ(),
            [StringTable.BXz()] = StringTable.BxA(),
            [StringTable.Bxa()] = StringTable.BxB(),
            [StringTable.Bxb()] = StringTable.BxC(),
            [StringTable.Bxc()] = StringTable.BxD(),
            [StringTable.Bxd()] = StringTable.BxE(),
            [StringTable.Bxe()] = StringTable.Bxe(),
            [StringTable.BxF()] = StringTable.Bxf(),
            [StringTable.BxG()] = StringTable.Bxg(),
            [StringTable.BxH()] = StringTable.BxH(),
            [StringTable.RM()] = StringTable.RM(),
            [StringTable.Bxh()] = StringTable.BxI(),
            [StringTable.Bxi()] = StringTable.BxJ(),
            [StringTable.Bxj()] = StringTable.BxK(),
            [StringTable.Bxk()] = StringTable.BxL(),
            [StringTable.Bxl()] = StringTable.BxM(),
            [StringTable.Bxm()] = StringTable.BxN(),
            [StringTable.Bxn()] = StringTable.BxO(),
            [StringTable.Bxo()] = StringTable.BxP(),
            [StringTable.Bxp()] = StringTable.BxQ(),
            [StringTable.Bxq()] = StringTable.BxR(),
            [StringTable.Bxr()] = StringTable.BxS(),
            [StringTable.Bxs()] = StringTable.BxT(),
            [StringTable.Bxt()] = StringTable.BxU(),
            [StringTable.Bxu()] = StringTable.BxV(),
            [StringTable.Bxv()] = StringTable.BxW(),
            [StringTable.Bxw()] = StringTable.BxX(),
            [StringTable.Bxx()] = StringTable.BxY(),
            [StringTable.Bxy()] = StringTable.BxZ(),
            [StringTable.Bxz()] = StringTable.BYA(),
            [StringTable.BYa()] = StringTable.BYB(),
            [StringTable.BYb()] = StringTable.BYC(),
            [StringTable.BYc()] = StringTable.BYD(),
            [StringTable.BYd()] = StringTable.BYE(),
            [StringTable.BYe()] = StringTable.BYF(),
            [StringTable.BYf()] = StringTable.Vz(),
            [StringTable.BYG()] = StringTable.BYg(),
            [StringTable.rn()] = StringTable.BYH(),
            [StringTable.rP()] = StringTable.BYh(),
            [StringTable.rQ()] = StringTable.BYI(),
            [StringTable.rR()] = StringTable.BYi(),
            [StringTable.BYJ()] = StringTable.BYj(),
            [StringTable.BYK()] = StringTable.BYk(),
            [StringTable.RR()] = StringTable.BYL(),
            [StringTable.Rq()] = StringTable.BYl(),
            [StringTable.ro()] = StringTable.BYM(),
            [StringTable.rO()] = StringTable.BYm(),
            [StringTable.rp()] = StringTable.BYN(),
            [StringTable.rq()] = StringTable.BYn(),
            [StringTable.rr()] = StringTable.BYO(),
            [StringTable.rT()] = StringTable.BYo(),
            [StringTable.rt()] = StringTable.BYP(),
            [StringTable.rU()] = StringTable.BYp(),
            [StringTable.ru()] = StringTable.BYQ(),
            [StringTable.rV()] = StringTable.BYq(),
            [StringTable.rv()] = StringTable.BYR(),
            [StringTable.rW()] = StringTable.BYr(),
            [StringTable.BYS()] = StringTable.BYs(),
            [StringTable.Rs()] = StringTable.BYT(),
            [StringTable.Rt()] = StringTable.BYt(),
            [StringTable.Ru()] = StringTable.BYU(),
            [StringTable.BYu()] = StringTable.BYU(),
            [StringTable.Rx()] = StringTable.BYV(),
            [StringTable.Ry()] = StringTable.BYv(),
            [StringTable.Rz()] = StringTable.BYW(),
            [StringTable.Rv()] = StringTable.BYw(),
            [StringTable.ra()] = StringTable.BYX(),
            [StringTable.rD()] = StringTable.BYx(),
            [StringTable.rE()] = StringTable.BYY(),
            [StringTable.RT()] = StringTable.BYy(),
            [StringTable.RU()] = StringTable.BYZ(),
            [StringTable.RV()] = StringTable.BYz(),
            [StringTable.RY()] = StringTable.ByA(),
            [StringTable.RZ()] = StringTable.Bya(),
            [StringTable.rA()] = StringTable.ByB(),
            [StringTable.RW()] = StringTable.Byb(),
            [StringTable.rb()] = StringTable.ByC(),
            [StringTable.rC()] = StringTable.Byc(),
            [StringTable.rc()] = StringTable.ByD(),
            [StringTable.rB()] = StringTable.Byd(),
            [StringTable.rd()] = StringTable.ByE(),
            [StringTable.re()] = StringTable.Bye(),
            [StringTable.rf()] = StringTable.ByF(),
            [StringTable.Byf()] = StringTable.ByG(),
            [StringTable.Byg()] = StringTable.ByH(),
            [StringTable.Byh()] = StringTable.ByI(),
            [StringTable.Byi()] = StringTable.ByJ(),
            [StringTable.Byj()] = StringTable.ByK(),
            [StringTable.Byk()] = StringTable.aLf(),
            [StringTable.ByL()] = StringTable.Byl(),
            [StringTable.ByM()] = StringTable.Bym(),
            [StringTable.ByN()] = StringTable.Byn(),
            [StringTable.ByO()] = StringTable.Byo(),
            [StringTable.ByP()] = StringTable.Byp(),
            [StringTable.ByQ()] = StringTable.Byq(),
            [StringTable.ByR()] = StringTable.Byr(),
            [StringTable.ByS()] = StringTable.Bys(),
            [StringTable.ByT()] = StringTable.Byt(),
            [StringTable.ByU()] = StringTable.Byu(),
            [StringTable.ByV()] = StringTable.Byv(),
            [StringTable.ByW()] = StringTable.Byw(),
            [StringTable.ByX()] = StringTable.Byx(),
            [StringTable.ByY()] = StringTable.Byy(),
            [StringTable.ByZ()] = StringTable.Byz(),
            [StringTable.BZA()] = StringTable.BZa(),
            [StringTable.BZB()] = StringTable.BZb(),
            [StringTable.BZC()] = StringTable.BZc(),
            [StringTable.BZD()] = StringTable.BZd(),
            [StringTable.BZE()] = StringTable.BZe(),
            [StringTable.BZF()] = StringTable.BZf(),
            [StringTable.BZG()] = StringTable.BYC(),
            [StringTable.BZg()] = StringTable.BZH(),
            [StringTable.BZh()] = StringTable.BZI(),
            [StringTable.BZi()] = StringTable.BZJ(),
            [StringTable.BZj()] = StringTable.BZK(),
            [StringTable.BZk()] = StringTable.BZL(),
            [StringTable.BZl()] = StringTable.BZM(),
            [StringTable.BZm()] = StringTable.BZN(),
            [StringTable.BZn()] = StringTable.BZO(),
            [StringTable.BZo()] = StringTable.BZP(),
            [StringTable.BZp()] = StringTable.BZQ(),
            [StringTable.BZq()] = StringTable.BZR(),
            [StringTable.BZr()] = StringTable.BZS(),
            [StringTable.BZs()] = StringTable.BZT(),
            [StringTable.BZt()] = StringTable.BZU(),
            [StringTable.BZu()] = StringTable.BZV(),
            [StringTable.BZv()] = StringTable.BZW(),
            [StringTable.BZw()] = StringTable.BZX(),
            [StringTable.BZx()] = StringTable.BZY(),
            [StringTable.BZy()] = StringTable.BZZ(),
            [StringTable.BZz()] = StringTable.BzA(),
            [StringTable.Bza()] = StringTable.BzB(),
            [StringTable.Buv()] = StringTable.Buv(),
            [StringTable.Bzb()] = StringTable.BzC(),
            [StringTable.Bzc()] = StringTable.BzD(),
            [StringTable.Bzd()] = StringTable.BzD(),
            [StringTable.BzE()] = StringTable.Bze(),
            [StringTable.BzF()] = StringTable.Bzf(),
            [StringTable.BzG()] = StringTable.Bzg(),
            [StringTable.BzH()] = StringTable.Bzh(),
            [StringTable.BzI()] = StringTable.Bzi(),
            [StringTable.BzJ()] = StringTable.Bzj(),
            [StringTable.BzK()] = StringTable.Bzk(),
            [StringTable.BzL()] = StringTable.Bzl(),
            [StringTable.BzM()] = StringTable.Bzm(),
            [StringTable.BzN()] = StringTable.Bzn(),
            [StringTable.BzO()] = StringTable.Bzo(),
            [StringTable.BzP()] = StringTable.Bzp(),
            [StringTable.BzQ()] = StringTable.Bzq(),
            [StringTable.BzR()] = StringTable.Bzr(),
            [StringTable.BzS()] = StringTable.Bzs(),
            [StringTable.BzT()] = StringTable.Bzt(),
            [StringTable.BzU()] = StringTable.Bzu(),
            [StringTable.BzV()] = StringTable.Bzv(),
            [StringTable.BzW()] = StringTable.Bzw(),
            [StringTable.BzX()] = StringTable.Bzx(),
            [StringTable.BzY()] = StringTable.Bzy(),
            [StringTable.BzZ()] = StringTable.Bzz(),
            [StringTable.bAA()] = StringTable.bAa(),
            [StringTable.bAB()] = StringTable.bAb(),
            [StringTable.bAC()] = StringTable.bAc(),
            [StringTable.bAD()] = StringTable.bAd(),
            [StringTable.bAE()] = StringTable.bAe(),
            [StringTable.bAF()] = StringTable.bAf(),
            [StringTable.bAG()] = StringTable.bAg(),
            [StringTable.bAH()] = StringTable.bAh(),
            [StringTable.bAI()] = StringTable.bAi(),
            [StringTable.bAJ()] = StringTable.bAj(),
            [StringTable.bAK()] = StringTable.bAk(),
            [StringTable.bAL()] = StringTable.bAl(),
            [StringTable.bAM()] = StringTable.bAm(),
            [StringTable.bAN()] = StringTable.bAn(),
            [StringTable.bAO()] = StringTable.bAo(),
            [StringTable.bAP()] = StringTable.bAp(),
            [StringTable.bAQ()] = StringTable.bAq(),
            [StringTable.bAR()] = StringTable.bAr(),
            [StringTable.bAS()] = StringTable.bAs(),
            [StringTable.bAT()] = StringTable.bAt(),
            [StringTable.bAU()] = StringTable.bAu(),
            [StringTable.bAV()] = StringTable.bAV(),
            [StringTable.bAv()] = StringTable.bAW(),
            [StringTable.bAw()] = StringTable.bAX(),
            [StringTable.bAx()] = StringTable.bAY(),
            [StringTable.bAy()] = StringTable.bAZ(),
            [StringTable.bAz()] = StringTable.baA(),
            [StringTable.baa()] = StringTable.baB(),
            [StringTable.bab()] = StringTable.baC(),
            [StringTable.bac()] = StringTable.baD(),
            [StringTable.aAC()] = StringTable.bad(),
            [StringTable.baE()] = StringTable.bae(),
            [StringTable.baF()] = StringTable.baf(),
            [StringTable.baG()] = StringTable.bag(),
            [StringTable.baH()] = StringTable.bah(),
            [StringTable.baI()] = StringTable.bai(),
            [StringTable.baJ()] = StringTable.baj(),
            [StringTable.baK()] = StringTable.bak(),
            [StringTable.baL()] = StringTable.bal(),
            [StringTable.baM()] = StringTable.bam(),
            [StringTable.baN()] = StringTable.ban(),
            [StringTable.baO()] = StringTable.bao(),
            [StringTable.baP()] = StringTable.bap(),
            [StringTable.baQ()] = StringTable.baq(),
            [StringTable.baR()] = StringTable.bar(),
            [StringTable.baS()] = StringTable.bas(),
            [StringTable.baT()] = StringTable.bat(),
            [StringTable.baU()] = StringTable.bau(),
            [StringTable.baV()] = StringTable.bav(),
            [StringTable.baW()] = StringTable.baw(),
            [StringTable.baX()] = StringTable.bax(),
            [StringTable.baY()] = StringTable.bay(),
            [StringTable.baZ()] = StringTable.baz(),
            [StringTable.bBA()] = StringTable.bBa(),
            [StringTable.bBB()] = StringTable.bBb(),
            [StringTable.bBC()] = StringTable.bBc(),
            [StringTable.bBD()] = StringTable.bBd(),
            [StringTable.bBE()] = StringTable.bBe(),
            [StringTable.bBF()] = StringTable.bBf(),
            [StringTable.bBG()] = StringTable.bBg(),
            [StringTable.bBH()] = StringTable.bBh(),
            [StringTable.bBI()] = StringTable.bBi(),
            [StringTable.BVt()] = StringTable.BVT(),
            [StringTable.bBJ()] = StringTable.bBj(),
            [StringTable.bBK()] = StringTable.bBk(),
            [StringTable.bBL()] = StringTable.bBl(),
            [StringTable.bBM()] = StringTable.bBm(),
            [StringTable.bBN()] = StringTable.bBn(),
            [StringTable.bBO()] = StringTable.bBo(),
            [StringTable.bBP()] = StringTable.bBp(),
            [StringTable.bBQ()] = StringTable.bBq(),
            [StringTable.bBR()] = StringTable.bBr(),
            [StringTable.bBS()] = StringTable.bBs(),
            [StringTable.bBT()] = StringTable.bBt(),
            [StringTable.bBU()] = StringTable.bBu(),
            [StringTable.bBV()] = StringTable.bBv(),
            [StringTable.bBW()] = StringTable.bBw(),
            [StringTable.bBX()] = StringTable.bBx(),
            [StringTable.bBY()] = StringTable.bBy(),
            [StringTable.bBZ()] = StringTable.bBz(),
            [StringTable.bbA()] = StringTable.bba(),
            [StringTable.bbB()] = StringTable.bbb(),
            [StringTable.bbC()] = StringTable.bbc(),
            [StringTable.bbD()] = StringTable.bbd(),
            [StringTable.bbE()] = StringTable.bbe(),
            [StringTable.bbF()] = StringTable.bbf(),
            [StringTable.bbG()] = StringTable.bbg(),
            [StringTable.bbH()] = StringTable.bbh(),
            [StringTable.bbI()] = StringTable.bbi(),
            [StringTable.bbJ()] = StringTable.bbj(),
            [StringTable.bbK()] = StringTable.bbk(),
            [StringTable.bbL()] = StringTable.bbl(),
            [StringTable.bbM()] = StringTable.bbm(),
            [StringTable.bbN()] = StringTable.bbn(),
            [StringTable.bbO()] = StringTable.bbo(),
            [StringTable.bbP()] = StringTable.bbp(),
            [StringTable.bbQ()] = StringTable.bbq(),
            [StringTable.bbR()] = StringTable.bbr(),
            [StringTable.bbS()] = StringTable.bbs(),
            [StringTable.bbT()] = StringTable.bbt(),
            [StringTable.bbU()] = StringTable.bbu(),
            [StringTable.bbV()] = StringTable.bbv(),
            [StringTable.bbW()] = StringTable.bbw(),
            [StringTable.bbX()] = StringTable.bbx(),
            [StringTable.bbY()] = StringTable.bby(),
            [StringTable.bbZ()] = StringTable.bbz(),
            [StringTable.bCA()] = StringTable.bCa(),
            [StringTable.bCB()] = StringTable.bCB(),
            [StringTable.bCb()] = StringTable.bbu(),
            [StringTable.bCC()] = StringTable.bCc(),
            [StringTable.bCD()] = StringTable.bCd(),
            [StringTable.bCE()] = StringTable.bCe(),
            [StringTable.bCF()] = StringTable.bCf(),
            [StringTable.bCG()] = StringTable.bCg(),
            [StringTable.bCH()] = StringTable.bCh(),
            [StringTable.bCI()] = StringTable.bCi(),
            [StringTable.bCJ()] = StringTable.bCj(),
            [StringTable.bCK()] = StringTable.bCk(),
            [StringTable.bCL()] = StringTable.bCl(),
            [StringTable.bCM()] = StringTable.bCm(),
            [StringTable.bCN()] = StringTable.bCn(),
            [StringTable.bCO()] = StringTable.bCo(),
            [StringTable.BWr()] = StringTable.BWS(),
            [StringTable.bCP()] = StringTable.bCp(),
            [StringTable.bCQ()] = StringTable.bCq(),
            [StringTable.bCR()] = StringTable.bCr(),
            [StringTable.bCS()] = StringTable.bCs(),
            [StringTable.bCT()] = StringTable.bCt(),
            [StringTable.bCU()] = StringTable.bCu(),
            [StringTable.bCV()] = StringTable.bCv(),
            [StringTable.bCW()] = StringTable.bCw(),
            [StringTable.bCX()] = StringTable.bCx(),
            [StringTable.bCY()] = StringTable.bCy(),
            [StringTable.Bwl()] = StringTable.BwM(),
            [StringTable.bCZ()] = StringTable.bCz(),
            [StringTable.bcA()] = StringTable.bca(),
            [StringTable.bcB()] = StringTable.bcb(),
            [StringTable.bcC()] = StringTable.bcc(),
            [StringTable.bcD()] = StringTable.bcd(),
            [StringTable.bcE()] = StringTable.bce(),
            [StringTable.bcF()] = StringTable.bcf(),
            [StringTable.bcG()] = StringTable.bcg(),
            [StringTable.bcH()] = StringTable.bch(),
            [StringTable.bcI()] = StringTable.bci(),
            [StringTable.bcJ()] = StringTable.bcj(),
            [StringTable.bcK()] = StringTable.bck(),
            [StringTable.BVU()] = StringTable.BVT(),
            [StringTable.BVv()] = StringTable.BVu(),
            [StringTable.bcL()] = StringTable.bcl(),
            [StringTable.bcM()] = StringTable.bcm(),
            [StringTable.bcN()] = StringTable.bcn(),
            [StringTable.bcO()] = StringTable.bco(),
            [StringTable.bcP()] = StringTable.bcp(),
            [StringTable.bcQ()] = StringTable.bcq(),
            [StringTable.bcR()] = StringTable.bcr(),
            [StringTable.bcS()] = StringTable.bcs(),
            [StringTable.bcT()] = StringTable.bct(),
            [StringTable.bcU()] = StringTable.bcu(),
            [StringTable.bcV()] = StringTable.bcv(),
            [StringTable.bcW()] = StringTable.bcw(),
            [StringTable.bcX()] = StringTable.bcx(),
            [StringTable.bcY()] = StringTable.bcy(),
            [StringTable.bcZ()] = StringTable.bcz(),
            [StringTable.bDA()] = StringTable.bDa(),
            [StringTable.bDB()] = StringTable.bDb(),
            [StringTable.bDC()] = StringTable.bDc(),
            [StringTable.bDD()] = StringTable.bDd(),
            [StringTable.pM()] = StringTable.bDE(),
            [StringTable.bDe()] = StringTable.bDF(),
            [StringTable.bDf()] = StringTable.bDG(),
            [StringTable.bDg()] = StringTable.bDH(),
            [StringTable.bDh()] = StringTable.bDI(),
            [StringTable.bDi()] = StringTable.bDJ(),
            [StringTable.pl()] = StringTable.bDj(),
            [StringTable.bDK()] = StringTable.bDk(),
            [StringTable.bDL()] = StringTable.bDl(),
            [StringTable.bDM()] = StringTable.bDm(),
            [StringTable.bDN()] = StringTable.bDn(),
            [StringTable.bDO()] = StringTable.bDo(),
            [StringTable.bDP()] = StringTable.bDp(),
            [StringTable.bDQ()] = StringTable.bDq(),
            [StringTable.bDR()] = StringTable.bDr(),
            [StringTable.bDS()] = StringTable.bDs(),
            [StringTable.bDT()] = StringTable.bDt(),
            [StringTable.bDU()] = StringTable.bDu(),
            [StringTable.bDV()] = StringTable.aai(),
            [StringTable.bDv()] = StringTable.bDW(),
            [StringTable.bDw()] = StringTable.bDX(),
            [StringTable.bDx()] = StringTable.bDY(),
            [StringTable.bDy()] = StringTable.bDZ(),
            [StringTable.bDz()] = StringTable.bdA(),
            [StringTable.bda()] = StringTable.bdB(),
            [StringTable.bdb()] = StringTable.bdC(),
            [StringTable.bdc()] = StringTable.bdD(),
            [StringTable.bdd()] = StringTable.bdE(),
            [StringTable.bde()] = StringTable.bdF(),
            [StringTable.bdf()] = StringTable.bdF(),
            [StringTable.bdG()] = StringTable.bdg(),
            [StringTable.bdH()] = StringTable.bdh(),
            [StringTable.bdI()] = StringTable.bdi(),
            [StringTable.ajq()] = StringTable.bdJ(),
            [StringTable.VA()] = StringTable.bdj(),
            [StringTable.ajR()] = StringTable.bdK(),
            [StringTable.bdk()] = StringTable.BEH(),
            [StringTable.bdL()] = StringTable.bdl(),
            [StringTable.bdM()] = StringTable.bdm(),
            [StringTable.bdN()] = StringTable.bdn(),
            [StringTable.bdO()] = StringTable.bdo(),
            [StringTable.bdP()] = StringTable.bdp(),
            [StringTable.bdQ()] = StringTable.bdq(),
            [StringTable.bdR()] = StringTable.bdr(),
            [StringTable.bdS()] = StringTable.bds(),
            [StringTable.bdT()] = StringTable.bdt(),
            [StringTable.bdU()] = StringTable.bdu(),
            [StringTable.bdV()] = StringTable.bdv(),
            [StringTable.bdW()] = StringTable.bdw(),
            [StringTable.bdX()] = StringTable.bdx(),
            [StringTable.bdY()] = StringTable.IE(),
            [StringTable.bdy()] = StringTable.bdZ(),
            [StringTable.bdz()] = StringTable.va(),
            [StringTable.bEA()] = StringTable.bEa(),
            [StringTable.bEB()] = StringTable.bEb(),
            [StringTable.bEC()] = StringTable.bEc(),
            [StringTable.bED()] = StringTable.bEd(),
            [StringTable.bEE()] = StringTable.bEe(),
            [StringTable.bEF()] = StringTable.bEf(),
            [StringTable.bEG()] = StringTable.bEg(),
            [StringTable.bEH()] = StringTable.bEh(),
            [StringTable.bEI()] = StringTable.bEi(),
            [StringTable.bEJ()] = StringTable.bEj(),
            [StringTable.bEK()] = StringTable.Qf(),
            [StringTable.bEk()] = StringTable.bEL(),
            [StringTable.bEl()] = StringTable.bEM(),
            [StringTable.bEm()] = StringTable.bEN(),
            [StringTable.bEn()] = StringTable.bEO(),
            [StringTable.bEo()] = StringTable.bEP(),
            [StringTable.bEp()] = StringTable.bEQ(),
            [StringTable.bEq()] = StringTable.bER(),
            [StringTable.bEr()] = StringTable.bEQ(),
            [StringTable.bES()] = StringTable.bER(),
            [StringTable.bEs()] = StringTable.bEQ(),
            [StringTable.bET()] = StringTable.bEt(),
            [StringTable.bEU()] = StringTable.bEu(),
            [StringTable.bEV()] = StringTable.bEu(),
            [StringTable.bEv()] = StringTable.bEW(),
            [StringTable.bEw()] = StringTable.bEX(),
            [StringTable.bEx()] = StringTable.bEY(),
        };

        /// <summary>
        /// Starts as StringTable.kW(), the same code that NormalizeLanguage and ResolveLanguage
        /// fall back to. It keeps that value until InitializeLanguage runs.
        /// </summary>
        public static string CurrentLanguage { get; private set; } = StringTable.kW();
        /// <summary>
        /// Must run before the other members are relied on. Until it runs, CurrentLanguage keeps
        /// its initial value, and GetEffectiveLanguage and GetLookupLanguages are computed from
        /// that value.
        /// </summary>
        public static void InitializeLanguage()
        {
            string preference = AppSettings.UiLanguagePreference;
            // The result is always one of StringTable.kV(), kX() or kW(), because both branches of
            // ResolveLanguage end in NormalizeLanguage or return kW() directly.
            string resolved = ResolveLanguage(preference);

            // CurrentLanguage is set before anything else so that later reads in
            // GetEffectiveLanguage compare against the newly resolved value.
            CurrentLanguage = resolved;
            // The override is attempted on its own. Any failure is logged and swallowed inside
            // ApplyPrimaryLanguageOverride, so the culture assignments below still run.
            ApplyPrimaryLanguageOverride(resolved);

            // Sets the process default culture and UI culture from the resolved code. This is what
            // .NET formatting and resource lookups then use when a thread has not set its own
            // culture.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(resolved);
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(resolved);
        }

        /// <summary>
        /// Resolves one key or string through TryGetText's whole chain: bundled dictionaries, then
        /// the ResourceLoader models. Unlike Localize, it does not check ShouldSkipLocalization, so
        /// it performs the lookup whatever the effective language is.
        /// </summary>
        public static string Translate(string value)
        {
            // A null, empty or whitespace input yields an empty string, not the input itself.
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string modelUsed;
            string candidates;
            // modelUsed names the source that answered, and candidates is the joined trail of
            // every lookup tried. Both are always assigned by TryGetText, even when it returns
            // null.
            string? localized = TryGetText(value, out modelUsed, out candidates);
            // A blank translation counts as a miss, so an entry that maps to whitespace never
            // replaces the original text.
            if (!string.IsNullOrWhiteSpace(localized))
            {
                LogResolvedTranslation(value, localized, modelUsed);
                return localized;
            }

            // On a miss the input is returned unchanged, so callers can pass display text as well
            // as keys and still get something shown.
            LogUnresolvedTranslation(value, candidates);
            return value;
        }

        /// <summary>
        /// Maps display text to its localized form for the control walkers. A null or blank input
        /// comes back as an empty string, or as itself when it is whitespace. The same happens to
        /// every input while ShouldSkipLocalization is true.
        /// </summary>
        public static string Localize(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || ShouldSkipLocalization())
            {
                return value ?? string.Empty;
            }

            // The KnownUiTranslations table wins over the bundled map. For example, if a text
            // appears in both, the table's value is returned and the XML map is never consulted.
            if (KnownUiTranslations.TryGetValue(value, out string? knownTranslation))
            {
                return knownTranslation;
            }

            // The first call builds the UI text map from disk under a lock. Later calls only do a
            // dictionary lookup.
            if (TryGetUiText(value, out string? uiDictionaryValue))
            {
                return uiDictionaryValue!;
            }

            // Text that reached this point untranslated is reported only if it contains a
            // character from U+4E00 to U+9FFF. Any other untranslated text passes through
            // silently.
            if (ContainsChineseCharacters(value))
            {
                LogUnresolvedInterfaceTranslation(value);
            }

            return value;
        }

        /// <summary>
        /// Adds one extra step ahead of Localize. When CurrentLanguage starts with the
        /// StringTable.kw() prefix, it first does a reverse lookup from the kV() dictionary's
        /// values to the kX() dictionary, and falls back to Localize when that finds nothing.
        /// </summary>
        public static string TranslateWithFallback(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || ShouldSkipLocalization())
            {
                return value ?? string.Empty;
            }

            // The prefix check uses the raw CurrentLanguage, not GetEffectiveLanguage, so a
            // preference changed after InitializeLanguage does not affect this branch.
            if (CurrentLanguage.StartsWith(StringTable.kw(), StringComparison.OrdinalIgnoreCase) &&
                TryGetDictionaryValue(value, StringTable.kX(), out string? primaryValue))
            {
                return primaryValue!;
            }

            return Localize(value);
        }

        /// <summary>
        /// Returns true only when the key is one of the source texts in the map built by
        /// BuildUiTextMap. On a miss, localized ends up null, because Dictionary.TryGetValue sets
        /// the out value to default.
        /// </summary>
        private static bool TryGetUiText(string key, out string? localized)
        {
            localized = string.Empty;
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // The field is read once into a local so that the null check and the lookup use the
            // same reference, even if another thread publishes the map in between.
            Dictionary<string, string>? map = uiTextMap;
            if (map is null)
            {
                lock (UiTextMapSync)
                {
                    // Checked again inside the lock, because another thread may have built and
                    // published the map while this one was waiting. Without this check the map
                    // would be built twice.
                    map = uiTextMap;
                    if (map is null)
                    {
                        // If either bundled dictionary is missing or empty, BuildUiTextMap returns
                        // an empty map, and that empty map is stored permanently. Every later
                        // TryGetUiText call then misses until the process restarts.
                        map = BuildUiTextMap();
                        uiTextMap = map;
                    }
                }
            }

            return map.TryGetValue(key, out localized);
        }

        /// <summary>
        /// Reverse lookup: finds the resource name whose value in the StringTable.kV() dictionary
        /// equals the given text, then returns that name's entry in the target-language dictionary.
        /// For example, if the source maps a name N to the given text and the target maps N to a
        /// translated text, the translated text is returned.
        /// </summary>
        private static bool TryGetDictionaryValue(
            string value,
            string targetLanguage,
            out string? localized)
        {
            localized = string.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // The attempts list only satisfies GetBundledDictionary's signature here; its contents
            // are not used afterwards.
            var attempts = new List<string>();
            var sourceDictionary = GetBundledDictionary(StringTable.kV(), attempts);
            var targetDictionary = GetBundledDictionary(targetLanguage, attempts);
            // A null result means the file was missing or failed to load on this first try. Later
            // calls get the cached empty dictionary instead, and the loop below then finds
            // nothing.
            if (sourceDictionary is null || targetDictionary is null)
            {
                return false;
            }

            // This is a linear scan over every source entry, so each call costs time proportional
            // to the dictionary size. When several names share the same source text, the first one
            // the enumeration yields wins.
            foreach (var kvp in sourceDictionary)
            {
                // The text must match exactly and with case. The candidate must also be non-blank,
                // or the scan moves on to the next source entry with the same text.
                if (string.Equals(kvp.Value, value, StringComparison.Ordinal) &&
                    targetDictionary.TryGetValue(kvp.Key, out var candidate) &&
                    !string.IsNullOrWhiteSpace(candidate))
                {
                    localized = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a map from each source text in the StringTable.kV() dictionary to the text under
        /// the same resource name in the StringTable.kW() dictionary. Resource names act only as
        /// the join key and do not appear in the result.
        /// </summary>
        private static Dictionary<string, string> BuildUiTextMap()
        {
            var attempts = new List<string>();
            var sourceDictionary = GetBundledDictionary(StringTable.kV(), attempts);
            var fallbackDictionary = GetBundledDictionary(StringTable.kW(), attempts);
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            // Any missing or empty dictionary yields an empty map instead of a partial one.
            // TryGetUiText caches that empty map permanently.
            if (sourceDictionary is null || fallbackDictionary is null || sourceDictionary.Count == 0 || fallbackDictionary.Count == 0)
            {
                return map;
            }

            foreach (var kvp in sourceDictionary)
            {
                string sourceValue = kvp.Value;
                // Entries with a blank source text, a name missing from the fallback dictionary,
                // or a blank fallback text are skipped. When two names share a source text, the
                // first one enumerated keeps the slot, because of the ContainsKey check.
                if (!string.IsNullOrWhiteSpace(sourceValue) &&
                    fallbackDictionary.TryGetValue(kvp.Key, out var fallbackValue) &&
                    !string.IsNullOrWhiteSpace(fallbackValue) &&
                    !map.ContainsKey(sourceValue))
                {
                    map[sourceValue] = fallbackValue;
                }
            }

            return map;
        }

        /// <summary>
        /// Returns the parsed dictionary for one language and appends a description of what
        /// happened to attempts. Results are cached under BundledDictionaryCacheSync. Only a
        /// missing or failed file returns null, and only on the first call for that language; later
        /// calls return the cached empty dictionary.
        /// </summary>
        private static Dictionary<string, string>? GetBundledDictionary(string language, List<string> attempts)
        {
            // The lock covers only the cache check. File I/O and parsing happen outside it, so two
            // threads that miss at once may both load the file, and the last one to store its
            // result wins.
            lock (BundledDictionaryCacheSync)
            {
                if (BundledDictionaryCache.TryGetValue(language, out var cached))
                {
                    attempts.Add(StringTable.Bvq() + language + StringTable.BvS());
                    return cached;
                }
            }

            // The file lives under the application base directory, in a folder named by
            // StringTable.Bvs(), then a subfolder named after the language code, with the file
            // name from StringTable.BvT().
            string dictionaryPath = Path.Combine(AppContext.BaseDirectory, StringTable.Bvs(), language, StringTable.BvT());
            if (!File.Exists(dictionaryPath))
            {
                attempts.Add(StringTable.Bvq() + language + StringTable.Bvt() + dictionaryPath);
                // An empty dictionary is cached so that later calls skip the file check. Callers
                // that test only for null will see a non-null, empty result from then on.
                lock (BundledDictionaryCacheSync)
                {
                    BundledDictionaryCache[language] =
                        new Dictionary<string, string>(StringComparer.Ordinal);
                }

                return null;
            }

            try
            {
                var document = XDocument.Load(dictionaryPath);
                var root = document.Root;
                // Reads each child of the root named by StringTable.aDJ(). The name comes from the
                // attribute StringTable.CnX() and the text from the child element
                // StringTable.Buz(). Elements with a blank name or no such child are dropped. A
                // name that appears twice makes ToDictionary throw, and the catch below then
                // caches the whole language as empty.
                var dictionary = root is null
                    ? new Dictionary<string, string>(StringComparer.Ordinal)
                    : root.Elements(StringTable.aDJ()).Select(element => new
                    {
                        Name = (string?)element.Attribute(StringTable.CnX()),
                        Value = element.Element(StringTable.Buz())?.Value
                    }).Where(x => !string.IsNullOrWhiteSpace(x.Name) && x.Value is not null).ToDictionary(x => x.Name!, x => x.Value!, StringComparer.Ordinal);

                lock (BundledDictionaryCacheSync)
                {
                    BundledDictionaryCache[language] = dictionary;
                }

                attempts.Add($"{StringTable.Bvq()}{language}{StringTable.BvU()}{dictionary.Count}");
                return dictionary;
            }
            catch (Exception ex)
            {
                // Any load or parse error is recorded by exception type only. The language is then
                // cached as empty, so the failure is not retried in this process.
                attempts.Add(StringTable.Bvq() + language + StringTable.Bvu() + ex.GetType().Name);
                lock (BundledDictionaryCacheSync)
                {
                    BundledDictionaryCache[language] =
                        new Dictionary<string, string>(StringComparer.Ordinal);
                }

                return null;
            }
        }

        /// <summary>
        /// Entry point for localizing any UI object. It dispatches on the runtime type, and objects
        /// that are not a Window or a DependencyObject are ignored without notice.
        /// </summary>
        public static void LocalizeObject(object root)
        {
            if (root is null)
            {
                return;
            }

            // The root type, the current language, the stored preference and the effective
            // language are traced only when verbose tracing is enabled. IsVerboseTraceEnabled
            // never throws.
            if (IsVerboseTraceEnabled())
            {
                Logger.Debug(
                    $"{StringTable.BVi()}{root.GetType().FullName}{StringTable.gR()}{CurrentLanguage}{StringTable.BVJ()}{AppSettings.UiLanguagePreference}{StringTable.BVj()}{GetEffectiveLanguage()}");
            }
            // Skipping is decided once here, and each Localize call checks again. Returning early
            // avoids walking the whole tree when nothing would change.
            if (ShouldSkipLocalization())
            {
                if (IsVerboseTraceEnabled())
                {
                    Logger.Debug(
                        $"{StringTable.BVL()}{root.GetType().FullName}{StringTable.gR()}{CurrentLanguage}{StringTable.BVJ()}{AppSettings.UiLanguagePreference}");
                }

                return;
            }

            // ContentDialog must be matched before DependencyObject because it derives from it. If
            // the cases were swapped, the dialog's title and button texts would only be reached if
            // they appeared in its visual tree.
            switch (root)
            {
                case Window window:
                    LocalizeWindow(window);
                    break;
                case ContentDialog dialog:
                    LocalizeContentDialog(dialog);
                    break;
                case DependencyObject dependencyObject:
                    LocalizeTree(dependencyObject);
                    break;
            }
        }

        /// <summary>
        /// Localizes the window title and then the whole content tree. Window is handled separately
        /// because WinUI windows are not DependencyObjects.
        /// </summary>
        public static void LocalizeWindow(Window window)
        {
            if (window is null || ShouldSkipLocalization())
            {
                return;
            }

            // A null title goes through Localize and comes back as an empty string.
            window.Title = Localize(window.Title);
            LogInterfaceLocalizationResult(nameof(Window), nameof(Window.Title), window.Title);
            if (window.Content is DependencyObject content)
            {
                LocalizeTree(content);
            }
        }

        /// <summary>
        /// Dialog title and content are rewritten only when they are plain strings. Non-string
        /// titles are left alone, and object content is walked as a visual tree instead.
        /// </summary>
        public static void LocalizeContentDialog(ContentDialog dialog)
        {
            if (dialog is null || ShouldSkipLocalization())
            {
                return;
            }

            if (dialog.Title is string title)
            {
                dialog.Title = Localize(title);
                LogInterfaceLocalizationResult(nameof(ContentDialog), nameof(ContentDialog.Title), dialog.Title?.ToString());
            }

            if (dialog.Content is string contentText)
            {
                dialog.Content = Localize(contentText);
                LogInterfaceLocalizationResult(nameof(ContentDialog), nameof(ContentDialog.Content), dialog.Content?.ToString());
            }
            else if (dialog.Content is DependencyObject contentObject)
            {
                LocalizeTree(contentObject);
            }

            // The three button texts are always reassigned. A null text becomes an empty string
            // through Localize, and an empty text hides the button in ContentDialog, so a button
            // with no text stays hidden.
            dialog.PrimaryButtonText = Localize(dialog.PrimaryButtonText);
            dialog.SecondaryButtonText = Localize(dialog.SecondaryButtonText);
            dialog.CloseButtonText = Localize(dialog.CloseButtonText);
            LogInterfaceLocalizationResult(nameof(ContentDialog), nameof(ContentDialog.PrimaryButtonText), dialog.PrimaryButtonText);
            LogInterfaceLocalizationResult(nameof(ContentDialog), nameof(ContentDialog.SecondaryButtonText), dialog.SecondaryButtonText);
            LogInterfaceLocalizationResult(nameof(ContentDialog), nameof(ContentDialog.CloseButtonText), dialog.CloseButtonText);
        }

        /// <summary>
        /// Turns the stored preference into a language code. Any preference other than
        /// StringTable.IV() (compared ignoring case) is normalized directly. IV() means the system
        /// candidates are searched in order.
        /// </summary>
        private static string ResolveLanguage(string preference)
        {
            if (!string.Equals(preference, StringTable.IV(), StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeLanguage(preference);
            }

            // Example: with candidates [A, B], where A normalizes to kW() and does not start with
            // kv(), and B starts with the kw() prefix, A is passed over and the method returns
            // kX() for B.
            foreach (string candidate in GetLanguageCandidates())
            {
                string normalized = NormalizeLanguage(candidate);
                // The first candidate that normalizes to anything other than the default code
                // wins, so recognized languages earlier in the list take priority.
                if (!string.Equals(normalized, StringTable.kW(), StringComparison.OrdinalIgnoreCase))
                {
                    return normalized;
                }

                // A candidate that begins with StringTable.kv() ends the search at once with the
                // default code, even if later candidates would have matched another language.
                if (!string.IsNullOrWhiteSpace(candidate) &&
                    candidate.StartsWith(StringTable.kv(), StringComparison.OrdinalIgnoreCase))
                {
                    return StringTable.kW();
                }
            }

            // Reached when no candidate was recognized or the list was empty, for example when
            // every system query failed.
            return StringTable.kW();
        }

        /// <summary>
        /// Maps any tag to exactly one of three codes by prefix, ignoring case. The
        /// StringTable.ku() prefix gives kV(), the kw() prefix gives kX(), and everything else,
        /// including null and blank input, gives kW().
        /// </summary>
        private static string NormalizeLanguage(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
            {
                return StringTable.kW();
            }

            // The ku() prefix is tested first, so a tag that begins with both prefixes maps to
            // kV().
            if (language.StartsWith(StringTable.ku(), StringComparison.OrdinalIgnoreCase))
            {
                return StringTable.kV();
            }

            if (language.StartsWith(StringTable.kw(), StringComparison.OrdinalIgnoreCase))
            {
                return StringTable.kX();
            }

            return StringTable.kW();
        }

        /// <summary>
        /// Runs the translation sources in a fixed order and stops at the first non-blank result.
        /// The order is: bundled dictionaries, then the current-view loaders (packaged apps only),
        /// then the view-independent loaders. Every step appends its outcome to attempts, and
        /// candidates is that trail joined with StringTable.Zm().
        /// </summary>
        private static string? TryGetText(string value, out string modelUsed, out string candidates)
        {
            List<string> attempts = [];
            // Checked first but used only after the bundled dictionaries, because those need no
            // package identity.
            bool packaged = PackageDetector.IsPackaged();
            // Even when this finds nothing, it assigns modelUsed as empty. Every later stage
            // assigns it again.
            string? bundledText = TryGetTextFromBundledDictionaries(value, attempts, out modelUsed);
            if (!string.IsNullOrWhiteSpace(bundledText))
            {
                candidates = string.Join(StringTable.Zm(), attempts);
                return bundledText;
            }
            // Current-view loaders are tried only in packaged processes. Unpackaged runs just
            // record the StringTable.BvG() note and go straight to the view-independent loaders.
            if (packaged)
            {
                string? currentViewText = TryGetTextFromCurrentViewLoaders(value, attempts, out modelUsed);
                if (!string.IsNullOrWhiteSpace(currentViewText))
                {
                    candidates = string.Join(StringTable.Zm(), attempts);
                    return currentViewText;
                }
            }
            else
            {
                attempts.Add(StringTable.BvG());
            }
            bundledText = TryGetTextFromIndependentLoaders(value, attempts, out modelUsed);
            if (!string.IsNullOrWhiteSpace(bundledText))
            {
                candidates = string.Join(StringTable.Zm(), attempts);
                return bundledText;
            }
            // All sources missed. modelUsed is cleared so Translate never reports a stale model.
            modelUsed = string.Empty;
            candidates = string.Join(StringTable.Zm(), attempts);
            return null;
        }

        /// <summary>
        /// Tries ResourceLoader.GetForCurrentView, first with the default resource map and then
        /// with the map named by StringTable.Cnw(). It returns as soon as one yields text. The
        /// model label of the loader that answered is reported through modelUsed.
        /// </summary>
        private static string? TryGetTextFromCurrentViewLoaders(string value, List<string> attempts, out string modelUsed)
        {
            // Once DisableLoaderModel has tripped this flag, the method only records a note, so a
            // process where the resource map is unavailable stops paying for repeated COM
            // failures.
            if (currentViewLoadersDisabled)
            {
                attempts.Add(StringTable.Bvg());
                modelUsed = string.Empty;
                return null;
            }

            // The loader is created through a factory delegate so that exceptions from creating it
            // are caught inside TryGetTextFromLoader. Those errors are handled the same way as
            // errors from GetString.
            string? viewLookup = TryGetTextFromLoader(
                () => ResourceLoader.GetForCurrentView(),
                value,
                StringTable.BvH(),
                attempts);
            if (!string.IsNullOrWhiteSpace(viewLookup))
            {
                modelUsed = StringTable.BvH();
                return viewLookup;
            }

            viewLookup = TryGetTextFromLoader(
                () => ResourceLoader.GetForCurrentView(StringTable.Cnw()),
                value,
                StringTable.Bvh(),
                attempts);
            if (!string.IsNullOrWhiteSpace(viewLookup))
            {
                modelUsed = StringTable.Bvh();
                return viewLookup;
            }

            modelUsed = string.Empty;
            return null;
        }

        /// <summary>
        /// Same two-step pattern as TryGetTextFromCurrentViewLoaders, but using
        /// ResourceLoader.GetForViewIndependentUse, which does not depend on a current view.
        /// </summary>
        private static string? TryGetTextFromIndependentLoaders(string value, List<string> attempts, out string modelUsed)
        {
            // Controlled by its own flag, so disabling the current-view loaders does not disable
            // these.
            if (independentLoadersDisabled)
            {
                attempts.Add(StringTable.BvI());
                modelUsed = string.Empty;
                return null;
            }

            string? loaderLookup = TryGetTextFromLoader(
                () => ResourceLoader.GetForViewIndependentUse(),
                value,
                StringTable.Bvi(),
                attempts);
            if (!string.IsNullOrWhiteSpace(loaderLookup))
            {
                modelUsed = StringTable.Bvi();
                return loaderLookup;
            }

            loaderLookup = TryGetTextFromLoader(
                () => ResourceLoader.GetForViewIndependentUse(StringTable.Cnw()),
                value,
                StringTable.BvJ(),
                attempts);
            if (!string.IsNullOrWhiteSpace(loaderLookup))
            {
                modelUsed = StringTable.BvJ();
                return loaderLookup;
            }

            modelUsed = string.Empty;
            return null;
        }

        /// <summary>
        /// Creates a loader and looks up the key, and if that fails, the key with the
        /// StringTable.BvM() prefix. It never throws. Each outcome is recorded in attempts as the
        /// model label followed by a marker string.
        /// </summary>
        private static string? TryGetTextFromLoader(Func<ResourceLoader> loaderFactory, string key, string model, List<string> attempts)
        {
            ResourceLoader? loader;
            try
            {
                loader = loaderFactory();
            }
            catch (Exception ex)
            {
                // Only a COMException with HRESULT 0x80073B27 disables the loader model. Any other
                // exception just fails this one lookup, and the next call tries again.
                if (ex is COMException comException && IsResourceMapUnavailable(comException))
                {
                    DisableLoaderModel(model);
                    attempts.Add(model + StringTable.Bvj() + ((uint)comException.HResult).ToString(StringTable.StringAt653()));
                }

                // This line runs even after the disable note above, so attempts holds two entries
                // for that case.
                attempts.Add(model + StringTable.BvK() + ex.GetType().Name);
                return null;
            }

            // A factory that returns null is treated as a miss rather than an error.
            if (loader is null)
            {
                attempts.Add(model + StringTable.Bvk());
                return null;
            }

            try
            {
                string localized = loader.GetString(key);
                // A result that is blank, or that equals the key itself, is treated as not found.
                if (!string.IsNullOrWhiteSpace(localized) && !string.Equals(localized, key, StringComparison.Ordinal))
                {
                    attempts.Add(model + StringTable.BvL() + key);
                    return localized;
                }

                attempts.Add(model + StringTable.Bvl() + key);
                // The prefixed retry is skipped when the key already carries the prefix, so the
                // prefix is never doubled.
                if (!key.StartsWith(StringTable.BvM(), StringComparison.Ordinal))
                {
                    string prefixedLocalized = loader.GetString(StringTable.BvM() + key);
                    // The prefixed result is compared with the unprefixed key, so a loader that
                    // echoes back the prefixed key would be accepted as text.
                    if (!string.IsNullOrWhiteSpace(prefixedLocalized) && !string.Equals(prefixedLocalized, key, StringComparison.Ordinal))
                    {
                        attempts.Add(model + StringTable.Bvm() + key);
                        return prefixedLocalized;
                    }

                    attempts.Add(model + StringTable.BvN() + key);
                }

                return null;
            }
            catch (Exception ex)
            {
                // Failures during GetString get the same disable handling as failures while
                // creating the loader. This covers a loader that is created fine but cannot
                // resolve its map.
                if (ex is COMException comException && IsResourceMapUnavailable(comException))
                {
                    DisableLoaderModel(model);
                    attempts.Add(model + StringTable.Bvj() + ((uint)comException.HResult).ToString(StringTable.StringAt653()));
                }

                attempts.Add(model + StringTable.Bvn() + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Matches exactly one HRESULT. The signed HResult is cast to uint so it can be compared
        /// with the unsigned literal.
        /// </summary>
        private static bool IsResourceMapUnavailable(COMException exception)
        {
            uint hresult = (uint)exception.HResult;
            return hresult == 0x80073B27u;
        }

        /// <summary>
        /// Chooses which flag to trip by the model label's prefix. Labels that begin with
        /// StringTable.BvO() select the current-view flag, labels that begin with StringTable.Bvp()
        /// select the independent flag, and any other label changes nothing.
        /// </summary>
        private static void DisableLoaderModel(string model)
        {
            if (model.StartsWith(StringTable.BvO(), StringComparison.Ordinal))
            {
                // The warning is logged only on the first switch from false to true, so repeated
                // failures do not repeat the warning.
                if (!currentViewLoadersDisabled)
                {
                    currentViewLoadersDisabled = true;
                    Logger.Warn(StringTable.Bvo());
                }

                return;
            }

            if (model.StartsWith(StringTable.Bvp(), StringComparison.Ordinal) && !independentLoadersDisabled)
            {
                independentLoadersDisabled = true;
                Logger.Warn(StringTable.BvQ());
            }
        }

        /// <summary>
        /// Looks the value up directly in each lookup language's dictionary, then with the
        /// StringTable.BvM() prefix. The first language with a non-blank hit wins. Example: with
        /// languages [X, Y], if X lacks both forms and Y has the prefixed form, Y's text is
        /// returned and attempts holds X's miss followed by Y's hit.
        /// </summary>
        private static string? TryGetTextFromBundledDictionaries(string value, List<string> attempts, out string modelUsed)
        {
            foreach (string language in GetLookupLanguages())
            {
                // On the first call for a language this may read the file from disk. A null result
                // here means that read failed, and the language is skipped.
                var dictionary = GetBundledDictionary(language, attempts);
                if (dictionary is null)
                {
                    continue;
                }

                if (dictionary.TryGetValue(value, out string? localized) && !string.IsNullOrWhiteSpace(localized))
                {
                    attempts.Add(StringTable.Bvq() + language + StringTable.BvR() + value);
                    modelUsed = StringTable.Bvq() + language + StringTable.StringAt687();
                    return localized;
                }

                // Values that already start with the prefix are not prefixed again. For example, a
                // value K with no prefix is also tried as BvM() + K.
                if (!value.StartsWith(StringTable.BvM(), StringComparison.Ordinal))
                {
                    string prefixedKey = StringTable.BvM() + value;
                    if (dictionary.TryGetValue(prefixedKey, out localized) && !string.IsNullOrWhiteSpace(localized))
                    {
                        attempts.Add(StringTable.Bvq() + language + StringTable.BvR() + prefixedKey);
                        modelUsed = StringTable.Bvq() + language + StringTable.StringAt687();
                        return localized;
                    }
                }

                attempts.Add(StringTable.Bvq() + language + StringTable.Bvr() + value);
            }

            modelUsed = string.Empty;
            return null;
        }

        /// <summary>
        /// Builds the order of languages to search: the effective language first, then the
        /// normalized CurrentLanguage if it is different, then the default code. Duplicates are
        /// removed ignoring case. Example: if both the effective and the current language normalize
        /// to kX(), the list is [kX(), kW()], or just [kW()] when that code equals kX().
        /// </summary>
        private static IEnumerable<string> GetLookupLanguages()
        {
            var languages = new List<string>();
            // Every call re-reads the preference setting and may log a mismatch, so a preference
            // changed at run time is reflected here at once.
            string effectiveLanguage = GetEffectiveLanguage();
            if (!string.IsNullOrWhiteSpace(effectiveLanguage))
            {
                languages.Add(effectiveLanguage);
            }

            if (!string.IsNullOrWhiteSpace(CurrentLanguage) &&
                !languages.Contains(NormalizeLanguage(CurrentLanguage), StringComparer.OrdinalIgnoreCase))
            {
                languages.Add(NormalizeLanguage(CurrentLanguage));
            }

            // The default code is always present, so a key missing from every other language can
            // still come from the default dictionary.
            if (!languages.Contains(StringTable.kW(), StringComparer.OrdinalIgnoreCase))
            {
                languages.Add(StringTable.kW());
            }

            return languages;
        }

        /// <summary>
        /// Sets the WinRT PrimaryLanguageOverride to the resolved code. It returns false for a
        /// blank code or when the assignment throws, for example in a process without package
        /// identity. Failures are logged with the exception type and message.
        /// </summary>
        private static bool ApplyPrimaryLanguageOverride(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
            {
                return false;
            }

            try
            {
                ApplicationLanguages.PrimaryLanguageOverride = language;
                Logger.Info(StringTable.BvV() + language);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn($"{StringTable.BvW()}{language}{StringTable.mC()}{ex.GetType().Name}{StringTable.Pz()}{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Only records the key in TranslatedLoggedKeys under the shared lock; the translated text
        /// and model label are not stored.
        /// </summary>
        private static void LogResolvedTranslation(string value, string localized, string modelUsed)
        {
            lock (LoggedKeysSync)
            {
                TranslatedLoggedKeys.Add(value);
            }
        }

        /// <summary>
        /// Only records the key in UntranslatedLoggedKeys; the candidates trail is not kept.
        /// </summary>
        private static void LogUnresolvedTranslation(string value, string candidates)
        {
            lock (LoggedKeysSync)
            {
                UntranslatedLoggedKeys.Add(value);
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first, handling a parent before its children, so recursion
        /// depth equals tree depth. Only children that VisualTreeHelper reports are visited.
        /// Flyouts are reached through LocalizeFlyoutBase instead.
        /// </summary>
        private static void LocalizeTree(DependencyObject root)
        {
            LocalizeElement(root);

            // The child count is read once before the loop; the loop only changes text properties,
            // not the tree.
            int childrenCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                LocalizeTree(child);
            }
        }

        /// <summary>
        /// Rewrites the text properties of one element according to its type, then handles tooltips
        /// and flyouts for any FrameworkElement. Each rewritten value is passed to
        /// LogInterfaceLocalizationResult, which warns when the value still contains CJK
        /// ideographs.
        /// </summary>
        private static void LocalizeElement(DependencyObject root)
        {
            switch (root)
            {
                case TextBlock textBlock:
                    textBlock.Text = Localize(textBlock.Text);
                    LogInterfaceLocalizationResult(nameof(TextBlock), nameof(TextBlock.Text), textBlock.Text);
                    break;

                // Button content is rewritten only when it is a plain string; content that is an
                // element is reached by the tree walk instead.
                case Button button:
                    if (button.Content is string buttonText)
                    {
                        button.Content = Localize(buttonText);
                        LogInterfaceLocalizationResult(nameof(Button), nameof(Button.Content), button.Content?.ToString());
                    }
                    break;

                case RadioButton radioButton:
                    if (radioButton.Content is string radioText)
                    {
                        radioButton.Content = Localize(radioText);
                        LogInterfaceLocalizationResult(nameof(RadioButton), nameof(RadioButton.Content), radioButton.Content?.ToString());
                    }
                    break;

                // ToggleMenuFlyoutItem derives from MenuFlyoutItem, so it must be matched first.
                // C# rejects a case that an earlier case already covers.
                case ToggleMenuFlyoutItem toggleMenuFlyoutItem:
                    toggleMenuFlyoutItem.Text = Localize(toggleMenuFlyoutItem.Text);
                    LogInterfaceLocalizationResult(nameof(ToggleMenuFlyoutItem), nameof(ToggleMenuFlyoutItem.Text), toggleMenuFlyoutItem.Text);
                    break;

                case MenuFlyoutItem menuFlyoutItem:
                    menuFlyoutItem.Text = Localize(menuFlyoutItem.Text);
                    LogInterfaceLocalizationResult(nameof(MenuFlyoutItem), nameof(MenuFlyoutItem.Text), menuFlyoutItem.Text);
                    break;

                case MenuFlyoutSubItem menuFlyoutSubItem:
                    menuFlyoutSubItem.Text = Localize(menuFlyoutSubItem.Text);
                    LogInterfaceLocalizationResult(nameof(MenuFlyoutSubItem), nameof(MenuFlyoutSubItem.Text), menuFlyoutSubItem.Text);
                    break;

                // ToggleSwitch has three parts. The header is localized only if it is a string.
                // OnContent and OffContent are replaced by fixed texts when they are blank or
                // match either of two known texts, and are otherwise passed through Localize.
                case ToggleSwitch toggleSwitch:
                    if (toggleSwitch.Header is string toggleHeader)
                    {
                        toggleSwitch.Header = Localize(toggleHeader);
                        LogInterfaceLocalizationResult(nameof(ToggleSwitch), nameof(ToggleSwitch.Header), toggleSwitch.Header?.ToString());
                    }

                    // OnContent is converted with ToString, so non-string content is turned into
                    // text here and the switch then holds that text instead of the original
                    // object.
                    string? originalOnContent = toggleSwitch.OnContent?.ToString();
                    // Blank content gets the StringTable.BVT() text. So does content equal to
                    // StringTable.BVt() or StringTable.BVU(). This means a switch with no explicit
                    // labels still shows a fixed label.
                    if (string.IsNullOrWhiteSpace(originalOnContent))
                    {
                        toggleSwitch.OnContent = StringTable.BVT();
                    }
                    else if (string.Equals(originalOnContent, StringTable.BVt(), StringComparison.Ordinal) ||
                        string.Equals(originalOnContent, StringTable.BVU(), StringComparison.Ordinal))
                    {
                        toggleSwitch.OnContent = StringTable.BVT();
                    }
                    else
                    {
                        toggleSwitch.OnContent = Localize(originalOnContent);
                    }

                    // OffContent follows the same rules, using StringTable.BVu() as the fixed text
                    // and StringTable.BVV() or StringTable.BVv() as the texts it replaces.
                    string? originalOffContent = toggleSwitch.OffContent?.ToString();
                    if (string.IsNullOrWhiteSpace(originalOffContent))
                    {
                        toggleSwitch.OffContent = StringTable.BVu();
                    }
                    else if (string.Equals(originalOffContent, StringTable.BVV(), StringComparison.Ordinal) ||
                             string.Equals(originalOffContent, StringTable.BVv(), StringComparison.Ordinal))
                    {
                        toggleSwitch.OffContent = StringTable.BVu();
                    }
                    else
                    {
                        toggleSwitch.OffContent = Localize(originalOffContent);
                    }

                    LogInterfaceLocalizationResult(nameof(ToggleSwitch), nameof(ToggleSwitch.OnContent), toggleSwitch.OnContent?.ToString());
                    LogInterfaceLocalizationResult(nameof(ToggleSwitch), nameof(ToggleSwitch.OffContent), toggleSwitch.OffContent?.ToString());
                    break;

                case TextBox textBox:
                    if (textBox.Header is string textBoxHeader)
                    {
                        textBox.Header = Localize(textBoxHeader);
                        LogInterfaceLocalizationResult(nameof(TextBox), nameof(TextBox.Header), textBox.Header?.ToString());
                    }

                    // PlaceholderText is always reassigned, so a null placeholder becomes an empty
                    // string.
                    textBox.PlaceholderText = Localize(textBox.PlaceholderText);
                    LogInterfaceLocalizationResult(nameof(TextBox), nameof(TextBox.PlaceholderText), textBox.PlaceholderText);
                    break;

                case NumberBox numberBox:
                    if (numberBox.Header is string numberHeader)
                    {
                        numberBox.Header = Localize(numberHeader);
                        LogInterfaceLocalizationResult(nameof(NumberBox), nameof(NumberBox.Header), numberBox.Header?.ToString());
                    }
                    break;

                case ComboBox comboBox:
                    if (comboBox.Header is string comboHeader)
                    {
                        comboBox.Header = Localize(comboHeader);
                        LogInterfaceLocalizationResult(nameof(ComboBox), nameof(ComboBox.Header), comboBox.Header?.ToString());
                    }

                    // Unlike TextBox, a blank ComboBox placeholder is left untouched.
                    if (!string.IsNullOrWhiteSpace(comboBox.PlaceholderText))
                    {
                        comboBox.PlaceholderText = Localize(comboBox.PlaceholderText);
                        LogInterfaceLocalizationResult(nameof(ComboBox), nameof(ComboBox.PlaceholderText), comboBox.PlaceholderText);
                    }

                    // Only ComboBoxItem entries with string content are rewritten. Plain string
                    // items in Items are left as they are, because a string element cannot be
                    // replaced through the foreach variable.
                    foreach (var item in comboBox.Items)
                    {
                        if (item is ComboBoxItem comboBoxItem && comboBoxItem.Content is string comboText)
                        {
                            comboBoxItem.Content = Localize(comboText);
                            LogInterfaceLocalizationResult(nameof(ComboBoxItem), nameof(ComboBoxItem.Content), comboBoxItem.Content?.ToString());
                        }
                    }
                    break;

                case CheckBox checkBox:
                    if (checkBox.Content is string checkText)
                    {
                        checkBox.Content = Localize(checkText);
                        LogInterfaceLocalizationResult(nameof(CheckBox), nameof(CheckBox.Content), checkBox.Content?.ToString());
                    }
                    break;

                // Catches ComboBoxItem containers met directly in the visual tree, for example
                // while a dropdown is open. The when clause lets items with object content fall
                // through to the tooltip and flyout handling.
                case ComboBoxItem comboBoxItem when comboBoxItem.Content is string localizedText:
                    comboBoxItem.Content = Localize(localizedText);
                    LogInterfaceLocalizationResult(nameof(ComboBoxItem), nameof(ComboBoxItem.Content), comboBoxItem.Content?.ToString());
                    break;

                case PivotItem pivotItem when pivotItem.Header is string pivotHeader:
                    pivotItem.Header = Localize(pivotHeader);
                    LogInterfaceLocalizationResult(nameof(PivotItem), nameof(PivotItem.Header), pivotItem.Header?.ToString());
                    break;

                case HyperlinkButton hyperlinkButton when hyperlinkButton.Content is string hyperlinkText:
                    hyperlinkButton.Content = Localize(hyperlinkText);
                    LogInterfaceLocalizationResult(nameof(HyperlinkButton), nameof(HyperlinkButton.Content), hyperlinkButton.Content?.ToString());
                    break;

                // Run is a text element inside a TextBlock's Inlines rather than a visual child.
                // This case fires only if a Run is passed in directly.
                case Microsoft.UI.Xaml.Documents.Run run:
                    run.Text = Localize(run.Text);
                    LogInterfaceLocalizationResult(nameof(Microsoft.UI.Xaml.Documents.Run), nameof(Microsoft.UI.Xaml.Documents.Run.Text), run.Text);
                    break;
            }

            // Tooltips and flyouts are handled for every FrameworkElement, including types that
            // none of the cases above matched.
            if (root is FrameworkElement element)
            {
                // Only string tooltips are localized. A ToolTip object or another element set as
                // the tooltip is left as it is.
                object? tooltip = ToolTipService.GetToolTip(element);
                if (tooltip is string tooltipText)
                {
                    ToolTipService.SetToolTip(element, Localize(tooltipText));
                    LogInterfaceLocalizationResult(
                        nameof(ToolTip),
                        nameof(TextBlock.Text),
                        ToolTipService.GetToolTip(element)?.ToString());
                }

                // Context flyouts are localized explicitly, because their items are not reached
                // through VisualTreeHelper.
                LocalizeFlyoutBase(element.ContextFlyout);

                if (element is Button buttonElement)
                {
                    LocalizeFlyoutBase(buttonElement.Flyout);
                }
            }
        }

        /// <summary>
        /// Handles the two flyout kinds. A MenuFlyout's items are localized recursively; a Flyout's
        /// content is walked as a visual tree. Other FlyoutBase types and null are ignored.
        /// </summary>
        private static void LocalizeFlyoutBase(Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase? flyout)
        {
            if (flyout is null)
            {
                return;
            }

            switch (flyout)
            {
                case MenuFlyout menuFlyout:
                    foreach (MenuFlyoutItemBase item in menuFlyout.Items)
                    {
                        LocalizeMenuFlyoutItemBase(item);
                    }
                    break;

                case Flyout classicFlyout:
                    if (classicFlyout.Content is DependencyObject dependencyObject)
                    {
                        LocalizeTree(dependencyObject);
                    }
                    break;
            }
        }

        /// <summary>
        /// Recurses through nested submenus. Separators and other item types fall through without
        /// change.
        /// </summary>
        private static void LocalizeMenuFlyoutItemBase(MenuFlyoutItemBase item)
        {
            switch (item)
            {
                // ToggleMenuFlyoutItem is listed before MenuFlyoutItem because it is a subclass.
                // MenuFlyoutSubItem is a separate branch of MenuFlyoutItemBase, so its position
                // does not matter.
                case ToggleMenuFlyoutItem toggleMenuFlyoutItem:
                    toggleMenuFlyoutItem.Text = Localize(toggleMenuFlyoutItem.Text);
                    LogInterfaceLocalizationResult(nameof(ToggleMenuFlyoutItem), nameof(ToggleMenuFlyoutItem.Text), toggleMenuFlyoutItem.Text);
                    break;
                case MenuFlyoutSubItem subItem:
                    subItem.Text = Localize(subItem.Text);
                    LogInterfaceLocalizationResult(nameof(MenuFlyoutSubItem), nameof(MenuFlyoutSubItem.Text), subItem.Text);
                    foreach (MenuFlyoutItemBase child in subItem.Items)
                    {
                        LocalizeMenuFlyoutItemBase(child);
                    }
                    break;
                case MenuFlyoutItem menuFlyoutItem:
                    menuFlyoutItem.Text = Localize(menuFlyoutItem.Text);
                    LogInterfaceLocalizationResult(nameof(MenuFlyoutItem), nameof(MenuFlyoutItem.Text), menuFlyoutItem.Text);
                    break;
            }
        }

        /// <summary>
        /// True when the normalized effective language begins with the StringTable.ku() prefix.
        /// Because the effective language is always one of kV(), kX() or kW(), the result depends
        /// only on which of those begins with ku().
        /// </summary>
        public static bool IsFallbackLanguageActive()
        {
            return GetEffectiveLanguage().StartsWith(StringTable.ku(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The single switch behind every early return in the localization paths. Note that each
        /// call re-reads the preference and may log a mismatch.
        /// </summary>
        private static bool ShouldSkipLocalization()
        {
            return IsFallbackLanguageActive();
        }

        /// <summary>
        /// When the preference is StringTable.IV(), the normalized CurrentLanguage is used.
        /// Otherwise the normalized preference is used. The preference therefore takes effect at
        /// once even if InitializeLanguage has not run again.
        /// </summary>
        private static string GetEffectiveLanguage()
        {
            string preference = AppSettings.UiLanguagePreference;
            string effectiveLanguage = string.Equals(preference, StringTable.IV(), StringComparison.OrdinalIgnoreCase)
                ? NormalizeLanguage(CurrentLanguage)
                : NormalizeLanguage(preference);
            // Example: if the preference now normalizes to kX() while CurrentLanguage normalizes
            // to kW(), this logs a mismatch once for that triple and still returns kX().
            if (!string.IsNullOrWhiteSpace(CurrentLanguage) &&
                !string.Equals(effectiveLanguage, NormalizeLanguage(CurrentLanguage), StringComparison.OrdinalIgnoreCase))
            {
                LogLanguageMismatch(preference, CurrentLanguage, effectiveLanguage);
            }

            return effectiveLanguage;
        }

        /// <summary>
        /// Tests each UTF-16 code unit against the range U+4E00 to U+9FFF. Ideographs outside that
        /// range, including those encoded as surrogate pairs, do not count.
        /// </summary>
        private static bool ContainsChineseCharacters(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            foreach (char character in value)
            {
                if (character >= '\u4E00' && character <= '\u9FFF')
                {
                    return true;
                }
            }

            return false;
        }

        private static void LogUnresolvedInterfaceTranslation(string value)
        {
            lock (LoggedKeysSync)
            {
                // HashSet.Add returns false for a value already recorded, so each untranslated
                // text is warned about only once per process.
                if (!UntranslatedInterfaceLoggedKeys.Add(value))
                {
                    return;
                }
            }

            Logger.Warn(
                $"{StringTable.Bvb()}{value}{StringTable.BvC()}{CurrentLanguage}{StringTable.BVJ()}{AppSettings.UiLanguagePreference}{StringTable.BVj()}{GetEffectiveLanguage()}");
        }

        /// <summary>
        /// Warns when a control property still holds CJK ideographs after localization. It stays
        /// silent while ShouldSkipLocalization is true and for blank values.
        /// </summary>
        private static void LogInterfaceLocalizationResult(string controlType, string propertyName, string? value)
        {
            if (ShouldSkipLocalization() || string.IsNullOrWhiteSpace(value) || !ContainsChineseCharacters(value))
            {
                return;
            }

            // Control type, property and value are joined with StringTable.RD(), so the same text
            // on a different property or control type is logged separately.
            string logKey = $"{controlType}{StringTable.RD()}{propertyName}{StringTable.RD()}{value}";
            lock (LoggedKeysSync)
            {
                if (!UnlocalizedInterfaceValueLoggedKeys.Add(logKey))
                {
                    return;
                }
            }

            Logger.Warn(
                $"{StringTable.BvD()}{controlType}{StringTable.Bvd()}{propertyName}{StringTable.BvE()}{value}{StringTable.BvC()}{CurrentLanguage}{StringTable.BVJ()}{AppSettings.UiLanguagePreference}{StringTable.BVj()}{GetEffectiveLanguage()}");
        }

        private static void LogLanguageMismatch(string preference, string currentLanguage, string effectiveLanguage)
        {
            // The three values are joined with the same separator used for the interface-log keys.
            string logKey = $"{preference}{StringTable.RD()}{currentLanguage}{StringTable.RD()}{effectiveLanguage}";
            lock (LoggedKeysSync)
            {
                if (!LanguageMismatchLoggedKeys.Add(logKey))
                {
                    return;
                }
            }

            Logger.Warn(
                $"{StringTable.BvF()}{preference}{StringTable.gR()}{currentLanguage}{StringTable.BVj()}{effectiveLanguage}");
        }

        /// <summary>
        /// Reading the setting may throw; any exception is treated as tracing off, so logging
        /// cannot break localization.
        /// </summary>
        private static bool IsVerboseTraceEnabled()
        {
            try
            {
                return AppSettings.EnableVerboseTrace;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects system language tags in priority order for ResolveLanguage. The order is: user
        /// profile languages, then application languages, then the current UI culture, the
        /// installed UI culture and the current culture. Duplicates are kept, and blank entries are
        /// dropped.
        /// </summary>
        private static IEnumerable<string> GetLanguageCandidates()
        {
            var ordered = new List<string>();

            // A failure while reading the WinRT language lists is swallowed, so the tags gathered
            // before the failure are kept and the CultureInfo fallbacks below are still added.
            try
            {
                foreach (var language in GlobalizationPreferences.Languages)
                {
                    if (!string.IsNullOrWhiteSpace(language))
                    {
                        ordered.Add(language);
                    }
                }
            }
            catch
            {
            }

            try
            {
                foreach (var language in ApplicationLanguages.Languages)
                {
                    if (!string.IsNullOrWhiteSpace(language))
                    {
                        ordered.Add(language);
                    }
                }
            }
            catch
            {
            }

            // The invariant culture has an empty name, so this check keeps it out of the list.
            if (!string.IsNullOrWhiteSpace(CultureInfo.CurrentUICulture.Name))
            {
                ordered.Add(CultureInfo.CurrentUICulture.Name);
            }

            if (!string.IsNullOrWhiteSpace(CultureInfo.InstalledUICulture.Name))
            {
                ordered.Add(CultureInfo.InstalledUICulture.Name);
            }

            if (!string.IsNullOrWhiteSpace(CultureInfo.CurrentCulture.Name))
            {
                ordered.Add(CultureInfo.CurrentCulture.Name);
            }

            // The list may be empty. ResolveLanguage then returns the default code.
            return ordered;
        }
    }
}
