/*
 * Returns localized text for slots 12653 through 12973, with one static lookup method per slot:
 * 321 methods in all. Each method reads CachedStrings at its own slot number and returns that
 * entry when it is not null. Only on a null entry does it call DecodeAndCache, passing the slot
 * number, a start value and a length, and it returns whatever that call yields. The methods share
 * CachedStrings and DecodeAndCache, and none of them calls another, so they can be called in any
 * order. The start values form one unbroken run: each start equals the previous start plus the
 * previous length, covering 347204 up to 359643 with no gaps.
 */
namespace Localization
{
    internal partial class StringTable
    {
        /// <summary>
        /// The ?? operator evaluates CachedStrings[12653] first. When that entry is non-null it is
        /// returned and DecodeAndCache is not called at all, so its arguments are never evaluated.
        /// Only a null entry leads to DecodeAndCache(12653, 347204, 27), whose result is then
        /// returned. The first argument equals both the read index and the number in the method
        /// name, and every method below keeps that three-way match. Because these methods are
        /// static, CachedStrings and DecodeAndCache must also be static: a static method cannot
        /// reach instance members without an instance.
        /// </summary>
        public static string GetString12653() { return CachedStrings[12653] ?? DecodeAndCache(12653, 347204, 27); }
        /// <summary>
        /// This start is derived from the slot above: 347204 + 27 = 347231. The same rule holds
        /// from here to the end of the run. If a length is changed, every start after it must shift
        /// by the same amount, or two neighbouring spans will overlap or leave a gap.
        /// </summary>
        public static string GetString12654() { return CachedStrings[12654] ?? DecodeAndCache(12654, 347231, 32); }
        public static string GetString12655() { return CachedStrings[12655] ?? DecodeAndCache(12655, 347263, 23); }
        public static string GetString12656() { return CachedStrings[12656] ?? DecodeAndCache(12656, 347286, 18); }
        public static string GetString12657() { return CachedStrings[12657] ?? DecodeAndCache(12657, 347304, 16); }
        public static string GetString12658() { return CachedStrings[12658] ?? DecodeAndCache(12658, 347320, 17); }
        /// <summary>
        /// Two neighbours can have the same length without anything else changing. Slot 12658 spans
        /// 347320 + 17 = 347337, and this slot, also 17 long, spans 347337 + 17 = 347354, which is
        /// exactly where slot 12660 starts.
        /// </summary>
        public static string GetString12659() { return CachedStrings[12659] ?? DecodeAndCache(12659, 347337, 17); }
        public static string GetString12660() { return CachedStrings[12660] ?? DecodeAndCache(12660, 347354, 30); }
        public static string GetString12661() { return CachedStrings[12661] ?? DecodeAndCache(12661, 347384, 18); }
        public static string GetString12662() { return CachedStrings[12662] ?? DecodeAndCache(12662, 347402, 29); }
        public static string GetString12663() { return CachedStrings[12663] ?? DecodeAndCache(12663, 347431, 19); }
        public static string GetString12664() { return CachedStrings[12664] ?? DecodeAndCache(12664, 347450, 21); }
        public static string GetString12665() { return CachedStrings[12665] ?? DecodeAndCache(12665, 347471, 16); }
        public static string GetString12666() { return CachedStrings[12666] ?? DecodeAndCache(12666, 347487, 22); }
        public static string GetString12667() { return CachedStrings[12667] ?? DecodeAndCache(12667, 347509, 25); }
        /// <summary>
        /// This is the first length above 50 in the run. Even so, the next start follows the usual
        /// rule: 347534 + 57 = 347591, which is the start given to slot 12669. A long entry only
        /// moves the starts that come after it. It changes nothing in the lookup itself, which is
        /// identical for every slot.
        /// </summary>
        public static string GetString12668() { return CachedStrings[12668] ?? DecodeAndCache(12668, 347534, 57); }
        public static string GetString12669() { return CachedStrings[12669] ?? DecodeAndCache(12669, 347591, 51); }
        public static string GetString12670() { return CachedStrings[12670] ?? DecodeAndCache(12670, 347642, 28); }
        public static string GetString12671() { return CachedStrings[12671] ?? DecodeAndCache(12671, 347670, 35); }
        public static string GetString12672() { return CachedStrings[12672] ?? DecodeAndCache(12672, 347705, 78); }
        /// <summary>
        /// With length 91, this slot covers 347783 up to 347873. Slot 12674 therefore begins at
        /// 347874, and that value is the sum, not a separately chosen number. Check that sum first
        /// whenever a start near here looks wrong.
        /// </summary>
        public static string GetString12673() { return CachedStrings[12673] ?? DecodeAndCache(12673, 347783, 91); }
        public static string GetString12674() { return CachedStrings[12674] ?? DecodeAndCache(12674, 347874, 35); }
        public static string GetString12675() { return CachedStrings[12675] ?? DecodeAndCache(12675, 347909, 23); }
        public static string GetString12676() { return CachedStrings[12676] ?? DecodeAndCache(12676, 347932, 24); }
        public static string GetString12677() { return CachedStrings[12677] ?? DecodeAndCache(12677, 347956, 10); }
        public static string GetString12678() { return CachedStrings[12678] ?? DecodeAndCache(12678, 347966, 15); }
        public static string GetString12679() { return CachedStrings[12679] ?? DecodeAndCache(12679, 347981, 15); }
        public static string GetString12680() { return CachedStrings[12680] ?? DecodeAndCache(12680, 347996, 35); }
        /// <summary>
        /// This is a short span of length 8: 348031 + 8 = 348039, the start of slot 12682. Short
        /// and long spans are handled the same way. The method body never looks at the length; it
        /// only forwards it to DecodeAndCache when the cached entry is null.
        /// </summary>
        public static string GetString12681() { return CachedStrings[12681] ?? DecodeAndCache(12681, 348031, 8); }
        public static string GetString12682() { return CachedStrings[12682] ?? DecodeAndCache(12682, 348039, 19); }
        public static string GetString12683() { return CachedStrings[12683] ?? DecodeAndCache(12683, 348058, 28); }
        public static string GetString12684() { return CachedStrings[12684] ?? DecodeAndCache(12684, 348086, 12); }
        public static string GetString12685() { return CachedStrings[12685] ?? DecodeAndCache(12685, 348098, 31); }
        public static string GetString12686() { return CachedStrings[12686] ?? DecodeAndCache(12686, 348129, 34); }
        public static string GetString12687() { return CachedStrings[12687] ?? DecodeAndCache(12687, 348163, 41); }
        /// <summary>
        /// Length 97 is among the largest so far. It takes this span from 348204 to 348300, so slot
        /// 12689 starts at 348301. If this slot were removed, slot 12689 and every slot after it
        /// would need its start lowered by 97 to keep the run unbroken.
        /// </summary>
        public static string GetString12688() { return CachedStrings[12688] ?? DecodeAndCache(12688, 348204, 97); }
        public static string GetString12689() { return CachedStrings[12689] ?? DecodeAndCache(12689, 348301, 41); }
        /// <summary>
        /// This slot has one of the smallest lengths in the run, 5, placed between two longer
        /// spans: 348342 + 5 = 348347 for slot 12691. The lookup path does not depend on the size,
        /// so a tiny span costs the same cached read as a large one.
        /// </summary>
        public static string GetString12690() { return CachedStrings[12690] ?? DecodeAndCache(12690, 348342, 5); }
        public static string GetString12691() { return CachedStrings[12691] ?? DecodeAndCache(12691, 348347, 23); }
        public static string GetString12692() { return CachedStrings[12692] ?? DecodeAndCache(12692, 348370, 22); }
        public static string GetString12693() { return CachedStrings[12693] ?? DecodeAndCache(12693, 348392, 10); }
        public static string GetString12694() { return CachedStrings[12694] ?? DecodeAndCache(12694, 348402, 33); }
        public static string GetString12695() { return CachedStrings[12695] ?? DecodeAndCache(12695, 348435, 23); }
        public static string GetString12696() { return CachedStrings[12696] ?? DecodeAndCache(12696, 348458, 17); }
        public static string GetString12697() { return CachedStrings[12697] ?? DecodeAndCache(12697, 348475, 23); }
        public static string GetString12698() { return CachedStrings[12698] ?? DecodeAndCache(12698, 348498, 24); }
        public static string GetString12699() { return CachedStrings[12699] ?? DecodeAndCache(12699, 348522, 24); }
        public static string GetString12700() { return CachedStrings[12700] ?? DecodeAndCache(12700, 348546, 23); }
        public static string GetString12701() { return CachedStrings[12701] ?? DecodeAndCache(12701, 348569, 19); }
        public static string GetString12702() { return CachedStrings[12702] ?? DecodeAndCache(12702, 348588, 28); }
        /// <summary>
        /// Here the length is 95: 348616 + 95 = 348711, the start of slot 12704. Within these first
        /// fifty-odd slots, lengths have ranged from 5 to 97, yet every start still matches the
        /// running sum.
        /// </summary>
        public static string GetString12703() { return CachedStrings[12703] ?? DecodeAndCache(12703, 348616, 95); }
        public static string GetString12704() { return CachedStrings[12704] ?? DecodeAndCache(12704, 348711, 33); }
        public static string GetString12705() { return CachedStrings[12705] ?? DecodeAndCache(12705, 348744, 11); }
        public static string GetString12706() { return CachedStrings[12706] ?? DecodeAndCache(12706, 348755, 80); }
        public static string GetString12707() { return CachedStrings[12707] ?? DecodeAndCache(12707, 348835, 14); }
        public static string GetString12708() { return CachedStrings[12708] ?? DecodeAndCache(12708, 348849, 12); }
        public static string GetString12709() { return CachedStrings[12709] ?? DecodeAndCache(12709, 348861, 9); }
        /// <summary>
        /// After three short spans (14, 12 and 9) comes length 50: 348870 + 50 = 348920, which
        /// opens slot 12711. A maintainer adding up starts by hand can use this as a check point.
        /// The 9-long slot 12709 at 348861 gives 348861 + 9 = 348870, the start of this slot.
        /// </summary>
        public static string GetString12710() { return CachedStrings[12710] ?? DecodeAndCache(12710, 348870, 50); }
        public static string GetString12711() { return CachedStrings[12711] ?? DecodeAndCache(12711, 348920, 54); }
        public static string GetString12712() { return CachedStrings[12712] ?? DecodeAndCache(12712, 348974, 25); }
        public static string GetString12713() { return CachedStrings[12713] ?? DecodeAndCache(12713, 348999, 17); }
        public static string GetString12714() { return CachedStrings[12714] ?? DecodeAndCache(12714, 349016, 29); }
        public static string GetString12715() { return CachedStrings[12715] ?? DecodeAndCache(12715, 349045, 24); }
        public static string GetString12716() { return CachedStrings[12716] ?? DecodeAndCache(12716, 349069, 64); }
        public static string GetString12717() { return CachedStrings[12717] ?? DecodeAndCache(12717, 349133, 24); }
        public static string GetString12718() { return CachedStrings[12718] ?? DecodeAndCache(12718, 349157, 49); }
        /// <summary>
        /// A 6-long span: 349206 + 6 = 349212 for slot 12720. The lookup does not check whether the
        /// returned entry is empty. The only condition tested is null, so any non-null entry,
        /// whatever its length, is returned directly.
        /// </summary>
        public static string GetString12719() { return CachedStrings[12719] ?? DecodeAndCache(12719, 349206, 6); }
        public static string GetString12720() { return CachedStrings[12720] ?? DecodeAndCache(12720, 349212, 10); }
        public static string GetString12721() { return CachedStrings[12721] ?? DecodeAndCache(12721, 349222, 8); }
        public static string GetString12722() { return CachedStrings[12722] ?? DecodeAndCache(12722, 349230, 29); }
        public static string GetString12723() { return CachedStrings[12723] ?? DecodeAndCache(12723, 349259, 98); }
        public static string GetString12724() { return CachedStrings[12724] ?? DecodeAndCache(12724, 349357, 77); }
        public static string GetString12725() { return CachedStrings[12725] ?? DecodeAndCache(12725, 349434, 37); }
        public static string GetString12726() { return CachedStrings[12726] ?? DecodeAndCache(12726, 349471, 34); }
        /// <summary>
        /// This is the first length above 100: 349505 + 103 = 349608, the start of slot 12728.
        /// Lengths are passed as int literals, and these starts stay far below the int limit. The
        /// largest value formed anywhere here is 359643, so the sums cannot overflow.
        /// </summary>
        public static string GetString12727() { return CachedStrings[12727] ?? DecodeAndCache(12727, 349505, 103); }
        public static string GetString12728() { return CachedStrings[12728] ?? DecodeAndCache(12728, 349608, 14); }
        public static string GetString12729() { return CachedStrings[12729] ?? DecodeAndCache(12729, 349622, 90); }
        public static string GetString12730() { return CachedStrings[12730] ?? DecodeAndCache(12730, 349712, 34); }
        /// <summary>
        /// Length 111 spans 349746 to 349856, so slot 12732 starts at 349857. Across slots 12653 to
        /// 12731, the run has so far advanced from 347204 to 349857, an increase of 2653.
        /// </summary>
        public static string GetString12731() { return CachedStrings[12731] ?? DecodeAndCache(12731, 349746, 111); }
        public static string GetString12732() { return CachedStrings[12732] ?? DecodeAndCache(12732, 349857, 50); }
        public static string GetString12733() { return CachedStrings[12733] ?? DecodeAndCache(12733, 349907, 80); }
        public static string GetString12734() { return CachedStrings[12734] ?? DecodeAndCache(12734, 349987, 24); }
        public static string GetString12735() { return CachedStrings[12735] ?? DecodeAndCache(12735, 350011, 84); }
        public static string GetString12736() { return CachedStrings[12736] ?? DecodeAndCache(12736, 350095, 70); }
        public static string GetString12737() { return CachedStrings[12737] ?? DecodeAndCache(12737, 350165, 42); }
        public static string GetString12738() { return CachedStrings[12738] ?? DecodeAndCache(12738, 350207, 94); }
        /// <summary>
        /// From slot 12735 onward, lengths stay mostly between 40 and 95 for a stretch. Here 350301
        /// + 70 = 350371, the start of slot 12740. Each start in that stretch can be checked the
        /// same way against the line above.
        /// </summary>
        public static string GetString12739() { return CachedStrings[12739] ?? DecodeAndCache(12739, 350301, 70); }
        public static string GetString12740() { return CachedStrings[12740] ?? DecodeAndCache(12740, 350371, 67); }
        public static string GetString12741() { return CachedStrings[12741] ?? DecodeAndCache(12741, 350438, 60); }
        public static string GetString12742() { return CachedStrings[12742] ?? DecodeAndCache(12742, 350498, 81); }
        public static string GetString12743() { return CachedStrings[12743] ?? DecodeAndCache(12743, 350579, 14); }
        public static string GetString12744() { return CachedStrings[12744] ?? DecodeAndCache(12744, 350593, 42); }
        public static string GetString12745() { return CachedStrings[12745] ?? DecodeAndCache(12745, 350635, 71); }
        public static string GetString12746() { return CachedStrings[12746] ?? DecodeAndCache(12746, 350706, 76); }
        public static string GetString12747() { return CachedStrings[12747] ?? DecodeAndCache(12747, 350782, 66); }
        public static string GetString12748() { return CachedStrings[12748] ?? DecodeAndCache(12748, 350848, 78); }
        public static string GetString12749() { return CachedStrings[12749] ?? DecodeAndCache(12749, 350926, 70); }
        /// <summary>
        /// After a run of long spans, the lengths drop to 14, 12 and 14. Here 350996 + 14 = 351010
        /// feeds slot 12751, then 351010 + 12 = 351022 feeds slot 12752, and 351022 + 14 = 351036
        /// feeds slot 12753.
        /// </summary>
        public static string GetString12750() { return CachedStrings[12750] ?? DecodeAndCache(12750, 350996, 14); }
        public static string GetString12751() { return CachedStrings[12751] ?? DecodeAndCache(12751, 351010, 12); }
        public static string GetString12752() { return CachedStrings[12752] ?? DecodeAndCache(12752, 351022, 14); }
        public static string GetString12753() { return CachedStrings[12753] ?? DecodeAndCache(12753, 351036, 75); }
        public static string GetString12754() { return CachedStrings[12754] ?? DecodeAndCache(12754, 351111, 52); }
        public static string GetString12755() { return CachedStrings[12755] ?? DecodeAndCache(12755, 351163, 70); }
        /// <summary>
        /// Length 119 is the second largest in the run: 351233 + 119 = 351352 for slot 12757. Slots
        /// 12758 and 12759 follow with 109 and 102, so three of the run's longest spans sit within
        /// four slots of each other.
        /// </summary>
        public static string GetString12756() { return CachedStrings[12756] ?? DecodeAndCache(12756, 351233, 119); }
        public static string GetString12757() { return CachedStrings[12757] ?? DecodeAndCache(12757, 351352, 71); }
        public static string GetString12758() { return CachedStrings[12758] ?? DecodeAndCache(12758, 351423, 109); }
        public static string GetString12759() { return CachedStrings[12759] ?? DecodeAndCache(12759, 351532, 102); }
        public static string GetString12760() { return CachedStrings[12760] ?? DecodeAndCache(12760, 351634, 32); }
        public static string GetString12761() { return CachedStrings[12761] ?? DecodeAndCache(12761, 351666, 64); }
        public static string GetString12762() { return CachedStrings[12762] ?? DecodeAndCache(12762, 351730, 73); }
        public static string GetString12763() { return CachedStrings[12763] ?? DecodeAndCache(12763, 351803, 60); }
        public static string GetString12764() { return CachedStrings[12764] ?? DecodeAndCache(12764, 351863, 33); }
        public static string GetString12765() { return CachedStrings[12765] ?? DecodeAndCache(12765, 351896, 55); }
        public static string GetString12766() { return CachedStrings[12766] ?? DecodeAndCache(12766, 351951, 33); }
        public static string GetString12767() { return CachedStrings[12767] ?? DecodeAndCache(12767, 351984, 43); }
        public static string GetString12768() { return CachedStrings[12768] ?? DecodeAndCache(12768, 352027, 52); }
        public static string GetString12769() { return CachedStrings[12769] ?? DecodeAndCache(12769, 352079, 32); }
        /// <summary>
        /// This span is 12 long: 352111 + 12 = 352123, the start of slot 12771. Only the arguments
        /// differ from method to method. Each method has the same one-line body, so any change to
        /// the lookup pattern has to be repeated on every line to stay consistent.
        /// </summary>
        public static string GetString12770() { return CachedStrings[12770] ?? DecodeAndCache(12770, 352111, 12); }
        public static string GetString12771() { return CachedStrings[12771] ?? DecodeAndCache(12771, 352123, 56); }
        public static string GetString12772() { return CachedStrings[12772] ?? DecodeAndCache(12772, 352179, 47); }
        public static string GetString12773() { return CachedStrings[12773] ?? DecodeAndCache(12773, 352226, 76); }
        public static string GetString12774() { return CachedStrings[12774] ?? DecodeAndCache(12774, 352302, 43); }
        public static string GetString12775() { return CachedStrings[12775] ?? DecodeAndCache(12775, 352345, 66); }
        public static string GetString12776() { return CachedStrings[12776] ?? DecodeAndCache(12776, 352411, 107); }
        public static string GetString12777() { return CachedStrings[12777] ?? DecodeAndCache(12777, 352518, 102); }
        public static string GetString12778() { return CachedStrings[12778] ?? DecodeAndCache(12778, 352620, 42); }
        /// <summary>
        /// This short span of 7 sits between lengths 42 and 47: 352662 + 7 = 352669 for slot 12780.
        /// The slot above, 12778, covers 352620 + 42 = 352662, which confirms that the chain holds
        /// on both sides of this slot.
        /// </summary>
        public static string GetString12779() { return CachedStrings[12779] ?? DecodeAndCache(12779, 352662, 7); }
        public static string GetString12780() { return CachedStrings[12780] ?? DecodeAndCache(12780, 352669, 47); }
        public static string GetString12781() { return CachedStrings[12781] ?? DecodeAndCache(12781, 352716, 22); }
        public static string GetString12782() { return CachedStrings[12782] ?? DecodeAndCache(12782, 352738, 20); }
        public static string GetString12783() { return CachedStrings[12783] ?? DecodeAndCache(12783, 352758, 20); }
        public static string GetString12784() { return CachedStrings[12784] ?? DecodeAndCache(12784, 352778, 55); }
        public static string GetString12785() { return CachedStrings[12785] ?? DecodeAndCache(12785, 352833, 34); }
        public static string GetString12786() { return CachedStrings[12786] ?? DecodeAndCache(12786, 352867, 26); }
        public static string GetString12787() { return CachedStrings[12787] ?? DecodeAndCache(12787, 352893, 78); }
        public static string GetString12788() { return CachedStrings[12788] ?? DecodeAndCache(12788, 352971, 34); }
        public static string GetString12789() { return CachedStrings[12789] ?? DecodeAndCache(12789, 353005, 24); }
        public static string GetString12790() { return CachedStrings[12790] ?? DecodeAndCache(12790, 353029, 21); }
        public static string GetString12791() { return CachedStrings[12791] ?? DecodeAndCache(12791, 353050, 29); }
        public static string GetString12792() { return CachedStrings[12792] ?? DecodeAndCache(12792, 353079, 33); }
        public static string GetString12793() { return CachedStrings[12793] ?? DecodeAndCache(12793, 353112, 28); }
        /// <summary>
        /// Length 90 here, followed by 94 at slot 12797 and 94 again at slot 12827. For this slot,
        /// 353140 + 90 = 353230, the start of slot 12795.
        /// </summary>
        public static string GetString12794() { return CachedStrings[12794] ?? DecodeAndCache(12794, 353140, 90); }
        public static string GetString12795() { return CachedStrings[12795] ?? DecodeAndCache(12795, 353230, 28); }
        public static string GetString12796() { return CachedStrings[12796] ?? DecodeAndCache(12796, 353258, 38); }
        public static string GetString12797() { return CachedStrings[12797] ?? DecodeAndCache(12797, 353296, 94); }
        public static string GetString12798() { return CachedStrings[12798] ?? DecodeAndCache(12798, 353390, 38); }
        public static string GetString12799() { return CachedStrings[12799] ?? DecodeAndCache(12799, 353428, 12); }
        public static string GetString12800() { return CachedStrings[12800] ?? DecodeAndCache(12800, 353440, 15); }
        public static string GetString12801() { return CachedStrings[12801] ?? DecodeAndCache(12801, 353455, 16); }
        public static string GetString12802() { return CachedStrings[12802] ?? DecodeAndCache(12802, 353471, 15); }
        /// <summary>
        /// Lengths 13, 13 and 19 run back to back: 353486 + 13 = 353499, 353499 + 13 = 353512 and
        /// 353512 + 19 = 353531. These starts belong to slots 12804, 12805 and 12806.
        /// </summary>
        public static string GetString12803() { return CachedStrings[12803] ?? DecodeAndCache(12803, 353486, 13); }
        public static string GetString12804() { return CachedStrings[12804] ?? DecodeAndCache(12804, 353499, 13); }
        public static string GetString12805() { return CachedStrings[12805] ?? DecodeAndCache(12805, 353512, 19); }
        public static string GetString12806() { return CachedStrings[12806] ?? DecodeAndCache(12806, 353531, 65); }
        public static string GetString12807() { return CachedStrings[12807] ?? DecodeAndCache(12807, 353596, 55); }
        public static string GetString12808() { return CachedStrings[12808] ?? DecodeAndCache(12808, 353651, 33); }
        public static string GetString12809() { return CachedStrings[12809] ?? DecodeAndCache(12809, 353684, 59); }
        public static string GetString12810() { return CachedStrings[12810] ?? DecodeAndCache(12810, 353743, 47); }
        public static string GetString12811() { return CachedStrings[12811] ?? DecodeAndCache(12811, 353790, 33); }
        public static string GetString12812() { return CachedStrings[12812] ?? DecodeAndCache(12812, 353823, 19); }
        public static string GetString12813() { return CachedStrings[12813] ?? DecodeAndCache(12813, 353842, 19); }
        public static string GetString12814() { return CachedStrings[12814] ?? DecodeAndCache(12814, 353861, 61); }
        public static string GetString12815() { return CachedStrings[12815] ?? DecodeAndCache(12815, 353922, 25); }
        public static string GetString12816() { return CachedStrings[12816] ?? DecodeAndCache(12816, 353947, 32); }
        public static string GetString12817() { return CachedStrings[12817] ?? DecodeAndCache(12817, 353979, 17); }
        public static string GetString12818() { return CachedStrings[12818] ?? DecodeAndCache(12818, 353996, 24); }
        public static string GetString12819() { return CachedStrings[12819] ?? DecodeAndCache(12819, 354020, 21); }
        public static string GetString12820() { return CachedStrings[12820] ?? DecodeAndCache(12820, 354041, 32); }
        public static string GetString12821() { return CachedStrings[12821] ?? DecodeAndCache(12821, 354073, 25); }
        public static string GetString12822() { return CachedStrings[12822] ?? DecodeAndCache(12822, 354098, 28); }
        public static string GetString12823() { return CachedStrings[12823] ?? DecodeAndCache(12823, 354126, 60); }
        public static string GetString12824() { return CachedStrings[12824] ?? DecodeAndCache(12824, 354186, 54); }
        public static string GetString12825() { return CachedStrings[12825] ?? DecodeAndCache(12825, 354240, 31); }
        public static string GetString12826() { return CachedStrings[12826] ?? DecodeAndCache(12826, 354271, 38); }
        public static string GetString12827() { return CachedStrings[12827] ?? DecodeAndCache(12827, 354309, 94); }
        public static string GetString12828() { return CachedStrings[12828] ?? DecodeAndCache(12828, 354403, 38); }
        /// <summary>
        /// This is an 8-long span: 354441 + 8 = 354449 for slot 12830. Nothing in the method checks
        /// the length against other slots. Whether a span is correct depends entirely on the sum
        /// rule kept by the literals.
        /// </summary>
        public static string GetString12829() { return CachedStrings[12829] ?? DecodeAndCache(12829, 354441, 8); }
        public static string GetString12830() { return CachedStrings[12830] ?? DecodeAndCache(12830, 354449, 14); }
        public static string GetString12831() { return CachedStrings[12831] ?? DecodeAndCache(12831, 354463, 59); }
        public static string GetString12832() { return CachedStrings[12832] ?? DecodeAndCache(12832, 354522, 17); }
        public static string GetString12833() { return CachedStrings[12833] ?? DecodeAndCache(12833, 354539, 12); }
        /// <summary>
        /// This 6-long span: 354551 + 6 = 354557 opens slot 12835. The methods take no parameters,
        /// so a caller can only choose a slot by calling the matching method. No index argument
        /// exists that could be out of range at call time.
        /// </summary>
        public static string GetString12834() { return CachedStrings[12834] ?? DecodeAndCache(12834, 354551, 6); }
        public static string GetString12835() { return CachedStrings[12835] ?? DecodeAndCache(12835, 354557, 61); }
        public static string GetString12836() { return CachedStrings[12836] ?? DecodeAndCache(12836, 354618, 30); }
        public static string GetString12837() { return CachedStrings[12837] ?? DecodeAndCache(12837, 354648, 29); }
        public static string GetString12838() { return CachedStrings[12838] ?? DecodeAndCache(12838, 354677, 51); }
        public static string GetString12839() { return CachedStrings[12839] ?? DecodeAndCache(12839, 354728, 39); }
        public static string GetString12840() { return CachedStrings[12840] ?? DecodeAndCache(12840, 354767, 28); }
        public static string GetString12841() { return CachedStrings[12841] ?? DecodeAndCache(12841, 354795, 24); }
        public static string GetString12842() { return CachedStrings[12842] ?? DecodeAndCache(12842, 354819, 21); }
        public static string GetString12843() { return CachedStrings[12843] ?? DecodeAndCache(12843, 354840, 30); }
        public static string GetString12844() { return CachedStrings[12844] ?? DecodeAndCache(12844, 354870, 31); }
        public static string GetString12845() { return CachedStrings[12845] ?? DecodeAndCache(12845, 354901, 20); }
        public static string GetString12846() { return CachedStrings[12846] ?? DecodeAndCache(12846, 354921, 30); }
        public static string GetString12847() { return CachedStrings[12847] ?? DecodeAndCache(12847, 354951, 45); }
        public static string GetString12848() { return CachedStrings[12848] ?? DecodeAndCache(12848, 354996, 11); }
        public static string GetString12849() { return CachedStrings[12849] ?? DecodeAndCache(12849, 355007, 21); }
        public static string GetString12850() { return CachedStrings[12850] ?? DecodeAndCache(12850, 355028, 27); }
        public static string GetString12851() { return CachedStrings[12851] ?? DecodeAndCache(12851, 355055, 9); }
        public static string GetString12852() { return CachedStrings[12852] ?? DecodeAndCache(12852, 355064, 19); }
        public static string GetString12853() { return CachedStrings[12853] ?? DecodeAndCache(12853, 355083, 82); }
        public static string GetString12854() { return CachedStrings[12854] ?? DecodeAndCache(12854, 355165, 12); }
        /// <summary>
        /// Length 125 is the largest anywhere in the run: 355177 + 125 = 355302, which slot 12856
        /// uses as its start. The smallest length is 3 at slot 12912. Every length from slot 12653
        /// to slot 12973 lies between those two values.
        /// </summary>
        public static string GetString12855() { return CachedStrings[12855] ?? DecodeAndCache(12855, 355177, 125); }
        public static string GetString12856() { return CachedStrings[12856] ?? DecodeAndCache(12856, 355302, 41); }
        public static string GetString12857() { return CachedStrings[12857] ?? DecodeAndCache(12857, 355343, 65); }
        public static string GetString12858() { return CachedStrings[12858] ?? DecodeAndCache(12858, 355408, 13); }
        public static string GetString12859() { return CachedStrings[12859] ?? DecodeAndCache(12859, 355421, 20); }
        public static string GetString12860() { return CachedStrings[12860] ?? DecodeAndCache(12860, 355441, 14); }
        /// <summary>
        /// This 6-long span: 355455 + 6 = 355461 for slot 12862. Around this point the run has
        /// covered 355461 − 347204 = 8257 units over 209 slots, averaging a little under 40 per
        /// slot.
        /// </summary>
        public static string GetString12861() { return CachedStrings[12861] ?? DecodeAndCache(12861, 355455, 6); }
        public static string GetString12862() { return CachedStrings[12862] ?? DecodeAndCache(12862, 355461, 28); }
        public static string GetString12863() { return CachedStrings[12863] ?? DecodeAndCache(12863, 355489, 22); }
        public static string GetString12864() { return CachedStrings[12864] ?? DecodeAndCache(12864, 355511, 32); }
        public static string GetString12865() { return CachedStrings[12865] ?? DecodeAndCache(12865, 355543, 15); }
        public static string GetString12866() { return CachedStrings[12866] ?? DecodeAndCache(12866, 355558, 40); }
        public static string GetString12867() { return CachedStrings[12867] ?? DecodeAndCache(12867, 355598, 11); }
        public static string GetString12868() { return CachedStrings[12868] ?? DecodeAndCache(12868, 355609, 31); }
        public static string GetString12869() { return CachedStrings[12869] ?? DecodeAndCache(12869, 355640, 12); }
        public static string GetString12870() { return CachedStrings[12870] ?? DecodeAndCache(12870, 355652, 91); }
        public static string GetString12871() { return CachedStrings[12871] ?? DecodeAndCache(12871, 355743, 32); }
        public static string GetString12872() { return CachedStrings[12872] ?? DecodeAndCache(12872, 355775, 34); }
        public static string GetString12873() { return CachedStrings[12873] ?? DecodeAndCache(12873, 355809, 24); }
        public static string GetString12874() { return CachedStrings[12874] ?? DecodeAndCache(12874, 355833, 35); }
        public static string GetString12875() { return CachedStrings[12875] ?? DecodeAndCache(12875, 355868, 18); }
        public static string GetString12876() { return CachedStrings[12876] ?? DecodeAndCache(12876, 355886, 21); }
        public static string GetString12877() { return CachedStrings[12877] ?? DecodeAndCache(12877, 355907, 24); }
        public static string GetString12878() { return CachedStrings[12878] ?? DecodeAndCache(12878, 355931, 21); }
        public static string GetString12879() { return CachedStrings[12879] ?? DecodeAndCache(12879, 355952, 13); }
        public static string GetString12880() { return CachedStrings[12880] ?? DecodeAndCache(12880, 355965, 71); }
        public static string GetString12881() { return CachedStrings[12881] ?? DecodeAndCache(12881, 356036, 14); }
        public static string GetString12882() { return CachedStrings[12882] ?? DecodeAndCache(12882, 356050, 50); }
        public static string GetString12883() { return CachedStrings[12883] ?? DecodeAndCache(12883, 356100, 95); }
        public static string GetString12884() { return CachedStrings[12884] ?? DecodeAndCache(12884, 356195, 34); }
        public static string GetString12885() { return CachedStrings[12885] ?? DecodeAndCache(12885, 356229, 25); }
        public static string GetString12886() { return CachedStrings[12886] ?? DecodeAndCache(12886, 356254, 24); }
        public static string GetString12887() { return CachedStrings[12887] ?? DecodeAndCache(12887, 356278, 14); }
        public static string GetString12888() { return CachedStrings[12888] ?? DecodeAndCache(12888, 356292, 27); }
        public static string GetString12889() { return CachedStrings[12889] ?? DecodeAndCache(12889, 356319, 19); }
        public static string GetString12890() { return CachedStrings[12890] ?? DecodeAndCache(12890, 356338, 34); }
        public static string GetString12891() { return CachedStrings[12891] ?? DecodeAndCache(12891, 356372, 14); }
        /// <summary>
        /// This 7-long span: 356386 + 7 = 356393 opens slot 12893. A null entry is the only trigger
        /// for a call to DecodeAndCache, so the order in which callers first reach this slot and
        /// others does not change any result returned here.
        /// </summary>
        public static string GetString12892() { return CachedStrings[12892] ?? DecodeAndCache(12892, 356386, 7); }
        public static string GetString12893() { return CachedStrings[12893] ?? DecodeAndCache(12893, 356393, 31); }
        public static string GetString12894() { return CachedStrings[12894] ?? DecodeAndCache(12894, 356424, 26); }
        public static string GetString12895() { return CachedStrings[12895] ?? DecodeAndCache(12895, 356450, 26); }
        public static string GetString12896() { return CachedStrings[12896] ?? DecodeAndCache(12896, 356476, 36); }
        public static string GetString12897() { return CachedStrings[12897] ?? DecodeAndCache(12897, 356512, 92); }
        public static string GetString12898() { return CachedStrings[12898] ?? DecodeAndCache(12898, 356604, 36); }
        public static string GetString12899() { return CachedStrings[12899] ?? DecodeAndCache(12899, 356640, 25); }
        public static string GetString12900() { return CachedStrings[12900] ?? DecodeAndCache(12900, 356665, 25); }
        /// <summary>
        /// Two 5-long spans sit around a 10-long one. Here 356690 + 5 = 356695 for slot 12902,
        /// 356695 + 10 = 356705 for slot 12903, and 356705 + 5 = 356710 for slot 12904.
        /// </summary>
        public static string GetString12901() { return CachedStrings[12901] ?? DecodeAndCache(12901, 356690, 5); }
        public static string GetString12902() { return CachedStrings[12902] ?? DecodeAndCache(12902, 356695, 10); }
        public static string GetString12903() { return CachedStrings[12903] ?? DecodeAndCache(12903, 356705, 5); }
        public static string GetString12904() { return CachedStrings[12904] ?? DecodeAndCache(12904, 356710, 30); }
        public static string GetString12905() { return CachedStrings[12905] ?? DecodeAndCache(12905, 356740, 11); }
        public static string GetString12906() { return CachedStrings[12906] ?? DecodeAndCache(12906, 356751, 11); }
        public static string GetString12907() { return CachedStrings[12907] ?? DecodeAndCache(12907, 356762, 17); }
        public static string GetString12908() { return CachedStrings[12908] ?? DecodeAndCache(12908, 356779, 15); }
        public static string GetString12909() { return CachedStrings[12909] ?? DecodeAndCache(12909, 356794, 14); }
        public static string GetString12910() { return CachedStrings[12910] ?? DecodeAndCache(12910, 356808, 53); }
        public static string GetString12911() { return CachedStrings[12911] ?? DecodeAndCache(12911, 356861, 20); }
        /// <summary>
        /// Length 3 is the smallest in the run: 356881 + 3 = 356884, which slot 12913 takes as its
        /// start. Even this minimal span follows the same sum rule as the 125-long span at slot
        /// 12855.
        /// </summary>
        public static string GetString12912() { return CachedStrings[12912] ?? DecodeAndCache(12912, 356881, 3); }
        public static string GetString12913() { return CachedStrings[12913] ?? DecodeAndCache(12913, 356884, 21); }
        public static string GetString12914() { return CachedStrings[12914] ?? DecodeAndCache(12914, 356905, 32); }
        public static string GetString12915() { return CachedStrings[12915] ?? DecodeAndCache(12915, 356937, 36); }
        public static string GetString12916() { return CachedStrings[12916] ?? DecodeAndCache(12916, 356973, 44); }
        public static string GetString12917() { return CachedStrings[12917] ?? DecodeAndCache(12917, 357017, 35); }
        public static string GetString12918() { return CachedStrings[12918] ?? DecodeAndCache(12918, 357052, 95); }
        public static string GetString12919() { return CachedStrings[12919] ?? DecodeAndCache(12919, 357147, 36); }
        public static string GetString12920() { return CachedStrings[12920] ?? DecodeAndCache(12920, 357183, 38); }
        public static string GetString12921() { return CachedStrings[12921] ?? DecodeAndCache(12921, 357221, 99); }
        public static string GetString12922() { return CachedStrings[12922] ?? DecodeAndCache(12922, 357320, 38); }
        public static string GetString12923() { return CachedStrings[12923] ?? DecodeAndCache(12923, 357358, 31); }
        public static string GetString12924() { return CachedStrings[12924] ?? DecodeAndCache(12924, 357389, 53); }
        /// <summary>
        /// Length 114 spans 357442 to 357555, so slot 12926 starts at 357556. The very next span,
        /// 94 long, ends at 357650, the start of slot 12927.
        /// </summary>
        public static string GetString12925() { return CachedStrings[12925] ?? DecodeAndCache(12925, 357442, 114); }
        public static string GetString12926() { return CachedStrings[12926] ?? DecodeAndCache(12926, 357556, 94); }
        public static string GetString12927() { return CachedStrings[12927] ?? DecodeAndCache(12927, 357650, 56); }
        public static string GetString12928() { return CachedStrings[12928] ?? DecodeAndCache(12928, 357706, 10); }
        public static string GetString12929() { return CachedStrings[12929] ?? DecodeAndCache(12929, 357716, 98); }
        public static string GetString12930() { return CachedStrings[12930] ?? DecodeAndCache(12930, 357814, 52); }
        public static string GetString12931() { return CachedStrings[12931] ?? DecodeAndCache(12931, 357866, 30); }
        public static string GetString12932() { return CachedStrings[12932] ?? DecodeAndCache(12932, 357896, 32); }
        public static string GetString12933() { return CachedStrings[12933] ?? DecodeAndCache(12933, 357928, 70); }
        public static string GetString12934() { return CachedStrings[12934] ?? DecodeAndCache(12934, 357998, 53); }
        public static string GetString12935() { return CachedStrings[12935] ?? DecodeAndCache(12935, 358051, 83); }
        public static string GetString12936() { return CachedStrings[12936] ?? DecodeAndCache(12936, 358134, 43); }
        public static string GetString12937() { return CachedStrings[12937] ?? DecodeAndCache(12937, 358177, 21); }
        public static string GetString12938() { return CachedStrings[12938] ?? DecodeAndCache(12938, 358198, 43); }
        public static string GetString12939() { return CachedStrings[12939] ?? DecodeAndCache(12939, 358241, 32); }
        public static string GetString12940() { return CachedStrings[12940] ?? DecodeAndCache(12940, 358273, 24); }
        public static string GetString12941() { return CachedStrings[12941] ?? DecodeAndCache(12941, 358297, 52); }
        public static string GetString12942() { return CachedStrings[12942] ?? DecodeAndCache(12942, 358349, 31); }
        public static string GetString12943() { return CachedStrings[12943] ?? DecodeAndCache(12943, 358380, 46); }
        /// <summary>
        /// This is the last 5-long span: 358426 + 5 = 358431 for slot 12945. The neighbouring spans
        /// are 46 and 67 long. These sizes show that spans vary widely from slot to slot, while the
        /// sum rule still holds at every step.
        /// </summary>
        public static string GetString12944() { return CachedStrings[12944] ?? DecodeAndCache(12944, 358426, 5); }
        public static string GetString12945() { return CachedStrings[12945] ?? DecodeAndCache(12945, 358431, 67); }
        public static string GetString12946() { return CachedStrings[12946] ?? DecodeAndCache(12946, 358498, 18); }
        public static string GetString12947() { return CachedStrings[12947] ?? DecodeAndCache(12947, 358516, 22); }
        public static string GetString12948() { return CachedStrings[12948] ?? DecodeAndCache(12948, 358538, 26); }
        public static string GetString12949() { return CachedStrings[12949] ?? DecodeAndCache(12949, 358564, 30); }
        public static string GetString12950() { return CachedStrings[12950] ?? DecodeAndCache(12950, 358594, 25); }
        public static string GetString12951() { return CachedStrings[12951] ?? DecodeAndCache(12951, 358619, 49); }
        public static string GetString12952() { return CachedStrings[12952] ?? DecodeAndCache(12952, 358668, 25); }
        public static string GetString12953() { return CachedStrings[12953] ?? DecodeAndCache(12953, 358693, 35); }
        public static string GetString12954() { return CachedStrings[12954] ?? DecodeAndCache(12954, 358728, 91); }
        public static string GetString12955() { return CachedStrings[12955] ?? DecodeAndCache(12955, 358819, 35); }
        public static string GetString12956() { return CachedStrings[12956] ?? DecodeAndCache(12956, 358854, 21); }
        public static string GetString12957() { return CachedStrings[12957] ?? DecodeAndCache(12957, 358875, 17); }
        public static string GetString12958() { return CachedStrings[12958] ?? DecodeAndCache(12958, 358892, 92); }
        public static string GetString12959() { return CachedStrings[12959] ?? DecodeAndCache(12959, 358984, 31); }
        public static string GetString12960() { return CachedStrings[12960] ?? DecodeAndCache(12960, 359015, 38); }
        public static string GetString12961() { return CachedStrings[12961] ?? DecodeAndCache(12961, 359053, 92); }
        public static string GetString12962() { return CachedStrings[12962] ?? DecodeAndCache(12962, 359145, 38); }
        public static string GetString12963() { return CachedStrings[12963] ?? DecodeAndCache(12963, 359183, 33); }
        public static string GetString12964() { return CachedStrings[12964] ?? DecodeAndCache(12964, 359216, 17); }
        /// <summary>
        /// This 113-long span covers 359233 to 359345, so slot 12966 begins at 359346. It is the
        /// longest span among the final twenty slots.
        /// </summary>
        public static string GetString12965() { return CachedStrings[12965] ?? DecodeAndCache(12965, 359233, 113); }
        public static string GetString12966() { return CachedStrings[12966] ?? DecodeAndCache(12966, 359346, 42); }
        public static string GetString12967() { return CachedStrings[12967] ?? DecodeAndCache(12967, 359388, 21); }
        public static string GetString12968() { return CachedStrings[12968] ?? DecodeAndCache(12968, 359409, 58); }
        public static string GetString12969() { return CachedStrings[12969] ?? DecodeAndCache(12969, 359467, 23); }
        public static string GetString12970() { return CachedStrings[12970] ?? DecodeAndCache(12970, 359490, 27); }
        public static string GetString12971() { return CachedStrings[12971] ?? DecodeAndCache(12971, 359517, 36); }
        public static string GetString12972() { return CachedStrings[12972] ?? DecodeAndCache(12972, 359553, 54); }
        /// <summary>
        /// This is the final slot. Its span runs from 359607 for length 36 and ends at 359643.
        /// Across 321 slots, the whole run covers 359643 − 347204 = 12439 units, averaging 38.75
        /// per slot. A slot added after this one would, under the same rule, start at 359643.
        /// </summary>
        public static string GetString12973() { return CachedStrings[12973] ?? DecodeAndCache(12973, 359607, 36); }
    }
}
