/*
 * Serves strings for slots 10731 through 11051 of StringTable through 321 public static accessors,
 * one per slot. Each accessor reads its slot from CachedStrings. Only when that read yields null
 * does it pass the slot number and two more integers to DecodeAndCache, and then it returns
 * whatever that call gives back. The accessors keep no state of their own, and CachedStrings and
 * DecodeAndCache are the only things they share. Read as pairs, the second and third integers run
 * end to end from 285143 to 296472: each call's second value equals the previous call's second
 * value plus its third value.
 */
namespace Localization
{
    internal partial class StringTable
    {
        /// <summary>
        /// Worked trace for the first slot: on an empty cache this call sends 285143 and 20, and
        /// 285143 + 20 = 285163, which is the second argument StringAt10732 sends. Every later
        /// second argument depends on all earlier third values. Changing the 20 here without adding
        /// the same difference to all 320 following second arguments would leave a gap or an
        /// overlap in the chain.
        /// </summary>
        public static string StringAt10731() => CachedStrings[10731] ?? DecodeAndCache(10731, 285143, 20);
        /// <summary>
        /// The ?? test is for null only, so a slot that already holds an empty string returns that
        /// empty string without calling DecodeAndCache. A later call skips DecodeAndCache only if
        /// something has stored a non-null value in CachedStrings[10732] in the meantime, because
        /// this accessor writes nothing itself.
        /// </summary>
        public static string StringAt10732() => CachedStrings[10732] ?? DecodeAndCache(10732, 285163, 25);
        /// <summary>
        /// The slot number appears three times on this line: in the method name, in the cache index
        /// and as the first DecodeAndCache argument. A copied line must have all three changed
        /// together. Otherwise the accessor reads one cache slot and asks DecodeAndCache for
        /// another.
        /// </summary>
        public static string StringAt10733() => CachedStrings[10733] ?? DecodeAndCache(10733, 285188, 14);
        public static string StringAt10734() => CachedStrings[10734] ?? DecodeAndCache(10734, 285202, 20);
        public static string StringAt10735() => CachedStrings[10735] ?? DecodeAndCache(10735, 285222, 29);
        /// <summary>
        /// Slot 10736 passes 107, the first value above 100 in this block. The sum 285251 + 107 =
        /// 285358 is exactly the start that StringAt10737 sends, so large third values follow the
        /// same chaining rule as small ones.
        /// </summary>
        public static string StringAt10736() => CachedStrings[10736] ?? DecodeAndCache(10736, 285251, 107);
        public static string StringAt10737() => CachedStrings[10737] ?? DecodeAndCache(10737, 285358, 8);
        public static string StringAt10738() => CachedStrings[10738] ?? DecodeAndCache(10738, 285366, 53);
        public static string StringAt10739() => CachedStrings[10739] ?? DecodeAndCache(10739, 285419, 52);
        public static string StringAt10740() => CachedStrings[10740] ?? DecodeAndCache(10740, 285471, 31);
        public static string StringAt10741() => CachedStrings[10741] ?? DecodeAndCache(10741, 285502, 30);
        public static string StringAt10742() => CachedStrings[10742] ?? DecodeAndCache(10742, 285532, 49);
        public static string StringAt10743() => CachedStrings[10743] ?? DecodeAndCache(10743, 285581, 35);
        public static string StringAt10744() => CachedStrings[10744] ?? DecodeAndCache(10744, 285616, 25);
        public static string StringAt10745() => CachedStrings[10745] ?? DecodeAndCache(10745, 285641, 31);
        /// <summary>
        /// The method takes no parameters and all three integers are constants. Every call for slot
        /// 10746 that finds the slot empty therefore makes the identical request
        /// DecodeAndCache(10746, 285672, 71), no matter who calls it or how often.
        /// </summary>
        public static string StringAt10746() => CachedStrings[10746] ?? DecodeAndCache(10746, 285672, 71);
        public static string StringAt10747() => CachedStrings[10747] ?? DecodeAndCache(10747, 285743, 34);
        public static string StringAt10748() => CachedStrings[10748] ?? DecodeAndCache(10748, 285777, 19);
        public static string StringAt10749() => CachedStrings[10749] ?? DecodeAndCache(10749, 285796, 33);
        public static string StringAt10750() => CachedStrings[10750] ?? DecodeAndCache(10750, 285829, 32);
        public static string StringAt10751() => CachedStrings[10751] ?? DecodeAndCache(10751, 285861, 46);
        public static string StringAt10752() => CachedStrings[10752] ?? DecodeAndCache(10752, 285907, 32);
        public static string StringAt10753() => CachedStrings[10753] ?? DecodeAndCache(10753, 285939, 35);
        public static string StringAt10754() => CachedStrings[10754] ?? DecodeAndCache(10754, 285974, 20);
        public static string StringAt10755() => CachedStrings[10755] ?? DecodeAndCache(10755, 285994, 34);
        public static string StringAt10756() => CachedStrings[10756] ?? DecodeAndCache(10756, 286028, 33);
        public static string StringAt10757() => CachedStrings[10757] ?? DecodeAndCache(10757, 286061, 47);
        public static string StringAt10758() => CachedStrings[10758] ?? DecodeAndCache(10758, 286108, 33);
        public static string StringAt10759() => CachedStrings[10759] ?? DecodeAndCache(10759, 286141, 57);
        public static string StringAt10760() => CachedStrings[10760] ?? DecodeAndCache(10760, 286198, 55);
        public static string StringAt10761() => CachedStrings[10761] ?? DecodeAndCache(10761, 286253, 20);
        public static string StringAt10762() => CachedStrings[10762] ?? DecodeAndCache(10762, 286273, 31);
        /// <summary>
        /// Slot 10763 passes one of the smaller values here, 6. Its start 286304 is 286273 + 31
        /// from the slot before, and 286304 + 6 = 286310 is the start used by slot 10764.
        /// </summary>
        public static string StringAt10763() => CachedStrings[10763] ?? DecodeAndCache(10763, 286304, 6);
        public static string StringAt10764() => CachedStrings[10764] ?? DecodeAndCache(10764, 286310, 14);
        public static string StringAt10765() => CachedStrings[10765] ?? DecodeAndCache(10765, 286324, 44);
        public static string StringAt10766() => CachedStrings[10766] ?? DecodeAndCache(10766, 286368, 42);
        public static string StringAt10767() => CachedStrings[10767] ?? DecodeAndCache(10767, 286410, 23);
        public static string StringAt10768() => CachedStrings[10768] ?? DecodeAndCache(10768, 286433, 28);
        public static string StringAt10769() => CachedStrings[10769] ?? DecodeAndCache(10769, 286461, 113);
        public static string StringAt10770() => CachedStrings[10770] ?? DecodeAndCache(10770, 286574, 44);
        /// <summary>
        /// Slots 10771 and 10772 both pass 11: 286618 + 11 = 286629 and 286629 + 11 = 286640. Two
        /// equal values in a row advance the start by 22 across the pair, and each slot still makes
        /// its own call with its own cache index.
        /// </summary>
        public static string StringAt10771() => CachedStrings[10771] ?? DecodeAndCache(10771, 286618, 11);
        public static string StringAt10772() => CachedStrings[10772] ?? DecodeAndCache(10772, 286629, 11);
        public static string StringAt10773() => CachedStrings[10773] ?? DecodeAndCache(10773, 286640, 42);
        public static string StringAt10774() => CachedStrings[10774] ?? DecodeAndCache(10774, 286682, 15);
        public static string StringAt10775() => CachedStrings[10775] ?? DecodeAndCache(10775, 286697, 14);
        public static string StringAt10776() => CachedStrings[10776] ?? DecodeAndCache(10776, 286711, 45);
        public static string StringAt10777() => CachedStrings[10777] ?? DecodeAndCache(10777, 286756, 14);
        public static string StringAt10778() => CachedStrings[10778] ?? DecodeAndCache(10778, 286770, 21);
        public static string StringAt10779() => CachedStrings[10779] ?? DecodeAndCache(10779, 286791, 20);
        public static string StringAt10780() => CachedStrings[10780] ?? DecodeAndCache(10780, 286811, 8);
        public static string StringAt10781() => CachedStrings[10781] ?? DecodeAndCache(10781, 286819, 39);
        public static string StringAt10782() => CachedStrings[10782] ?? DecodeAndCache(10782, 286858, 45);
        public static string StringAt10783() => CachedStrings[10783] ?? DecodeAndCache(10783, 286903, 16);
        public static string StringAt10784() => CachedStrings[10784] ?? DecodeAndCache(10784, 286919, 15);
        /// <summary>
        /// Slot 10785 passes 113, the same third value as slot 10769, but starts at 286934 rather
        /// than 286461. The distance between the end of 10769 (286574) and this start is 360, which
        /// is exactly the sum of the third values of slots 10770 to 10784.
        /// </summary>
        public static string StringAt10785() => CachedStrings[10785] ?? DecodeAndCache(10785, 286934, 113);
        public static string StringAt10786() => CachedStrings[10786] ?? DecodeAndCache(10786, 287047, 15);
        public static string StringAt10787() => CachedStrings[10787] ?? DecodeAndCache(10787, 287062, 9);
        public static string StringAt10788() => CachedStrings[10788] ?? DecodeAndCache(10788, 287071, 10);
        public static string StringAt10789() => CachedStrings[10789] ?? DecodeAndCache(10789, 287081, 9);
        /// <summary>
        /// Slot 10790 passes 121, one of the largest steps in the first half: the next start,
        /// 287211, is 287090 + 121. Nothing in this accessor checks or limits these numbers, so
        /// they reach DecodeAndCache exactly as written.
        /// </summary>
        public static string StringAt10790() => CachedStrings[10790] ?? DecodeAndCache(10790, 287090, 121);
        public static string StringAt10791() => CachedStrings[10791] ?? DecodeAndCache(10791, 287211, 24);
        public static string StringAt10792() => CachedStrings[10792] ?? DecodeAndCache(10792, 287235, 17);
        public static string StringAt10793() => CachedStrings[10793] ?? DecodeAndCache(10793, 287252, 11);
        public static string StringAt10794() => CachedStrings[10794] ?? DecodeAndCache(10794, 287263, 26);
        public static string StringAt10795() => CachedStrings[10795] ?? DecodeAndCache(10795, 287289, 18);
        public static string StringAt10796() => CachedStrings[10796] ?? DecodeAndCache(10796, 287307, 17);
        public static string StringAt10797() => CachedStrings[10797] ?? DecodeAndCache(10797, 287324, 67);
        public static string StringAt10798() => CachedStrings[10798] ?? DecodeAndCache(10798, 287391, 82);
        public static string StringAt10799() => CachedStrings[10799] ?? DecodeAndCache(10799, 287473, 13);
        public static string StringAt10800() => CachedStrings[10800] ?? DecodeAndCache(10800, 287486, 18);
        public static string StringAt10801() => CachedStrings[10801] ?? DecodeAndCache(10801, 287504, 24);
        public static string StringAt10802() => CachedStrings[10802] ?? DecodeAndCache(10802, 287528, 13);
        public static string StringAt10803() => CachedStrings[10803] ?? DecodeAndCache(10803, 287541, 13);
        public static string StringAt10804() => CachedStrings[10804] ?? DecodeAndCache(10804, 287554, 13);
        public static string StringAt10805() => CachedStrings[10805] ?? DecodeAndCache(10805, 287567, 20);
        public static string StringAt10806() => CachedStrings[10806] ?? DecodeAndCache(10806, 287587, 22);
        public static string StringAt10807() => CachedStrings[10807] ?? DecodeAndCache(10807, 287609, 13);
        public static string StringAt10808() => CachedStrings[10808] ?? DecodeAndCache(10808, 287622, 17);
        public static string StringAt10809() => CachedStrings[10809] ?? DecodeAndCache(10809, 287639, 23);
        public static string StringAt10810() => CachedStrings[10810] ?? DecodeAndCache(10810, 287662, 16);
        public static string StringAt10811() => CachedStrings[10811] ?? DecodeAndCache(10811, 287678, 14);
        public static string StringAt10812() => CachedStrings[10812] ?? DecodeAndCache(10812, 287692, 16);
        public static string StringAt10813() => CachedStrings[10813] ?? DecodeAndCache(10813, 287708, 17);
        public static string StringAt10814() => CachedStrings[10814] ?? DecodeAndCache(10814, 287725, 13);
        /// <summary>
        /// Slots 10814 to 10819 form a run of six calls that all pass 13, so their second arguments
        /// climb by 13 each time: 287725, 287738, 287751, 287764, 287777, 287790. Then 287790 + 13
        /// = 287803 is where slot 10820 starts.
        /// </summary>
        public static string StringAt10815() => CachedStrings[10815] ?? DecodeAndCache(10815, 287738, 13);
        public static string StringAt10816() => CachedStrings[10816] ?? DecodeAndCache(10816, 287751, 13);
        public static string StringAt10817() => CachedStrings[10817] ?? DecodeAndCache(10817, 287764, 13);
        public static string StringAt10818() => CachedStrings[10818] ?? DecodeAndCache(10818, 287777, 13);
        public static string StringAt10819() => CachedStrings[10819] ?? DecodeAndCache(10819, 287790, 13);
        public static string StringAt10820() => CachedStrings[10820] ?? DecodeAndCache(10820, 287803, 16);
        public static string StringAt10821() => CachedStrings[10821] ?? DecodeAndCache(10821, 287819, 33);
        public static string StringAt10822() => CachedStrings[10822] ?? DecodeAndCache(10822, 287852, 63);
        public static string StringAt10823() => CachedStrings[10823] ?? DecodeAndCache(10823, 287915, 8);
        public static string StringAt10824() => CachedStrings[10824] ?? DecodeAndCache(10824, 287923, 8);
        /// <summary>
        /// No lock is taken between the null check and the DecodeAndCache call. Two threads that
        /// both find slot 10825 empty can both go on to call DecodeAndCache(10825, 287931, 17), and
        /// each thread receives the result of its own call.
        /// </summary>
        public static string StringAt10825() => CachedStrings[10825] ?? DecodeAndCache(10825, 287931, 17);
        public static string StringAt10826() => CachedStrings[10826] ?? DecodeAndCache(10826, 287948, 117);
        public static string StringAt10827() => CachedStrings[10827] ?? DecodeAndCache(10827, 288065, 79);
        public static string StringAt10828() => CachedStrings[10828] ?? DecodeAndCache(10828, 288144, 62);
        public static string StringAt10829() => CachedStrings[10829] ?? DecodeAndCache(10829, 288206, 13);
        public static string StringAt10830() => CachedStrings[10830] ?? DecodeAndCache(10830, 288219, 78);
        public static string StringAt10831() => CachedStrings[10831] ?? DecodeAndCache(10831, 288297, 19);
        public static string StringAt10832() => CachedStrings[10832] ?? DecodeAndCache(10832, 288316, 23);
        public static string StringAt10833() => CachedStrings[10833] ?? DecodeAndCache(10833, 288339, 8);
        /// <summary>
        /// The third value 118 appears three times in this block, at slots 10834, 10957 and 10963,
        /// with starts 288347, 292847 and 293152. The third value alone never identifies an entry;
        /// only the slot number and its start do.
        /// </summary>
        public static string StringAt10834() => CachedStrings[10834] ?? DecodeAndCache(10834, 288347, 118);
        public static string StringAt10835() => CachedStrings[10835] ?? DecodeAndCache(10835, 288465, 30);
        public static string StringAt10836() => CachedStrings[10836] ?? DecodeAndCache(10836, 288495, 13);
        public static string StringAt10837() => CachedStrings[10837] ?? DecodeAndCache(10837, 288508, 8);
        public static string StringAt10838() => CachedStrings[10838] ?? DecodeAndCache(10838, 288516, 55);
        public static string StringAt10839() => CachedStrings[10839] ?? DecodeAndCache(10839, 288571, 62);
        public static string StringAt10840() => CachedStrings[10840] ?? DecodeAndCache(10840, 288633, 57);
        public static string StringAt10841() => CachedStrings[10841] ?? DecodeAndCache(10841, 288690, 17);
        public static string StringAt10842() => CachedStrings[10842] ?? DecodeAndCache(10842, 288707, 54);
        public static string StringAt10843() => CachedStrings[10843] ?? DecodeAndCache(10843, 288761, 18);
        public static string StringAt10844() => CachedStrings[10844] ?? DecodeAndCache(10844, 288779, 44);
        public static string StringAt10845() => CachedStrings[10845] ?? DecodeAndCache(10845, 288823, 16);
        public static string StringAt10846() => CachedStrings[10846] ?? DecodeAndCache(10846, 288839, 29);
        public static string StringAt10847() => CachedStrings[10847] ?? DecodeAndCache(10847, 288868, 45);
        public static string StringAt10848() => CachedStrings[10848] ?? DecodeAndCache(10848, 288913, 13);
        public static string StringAt10849() => CachedStrings[10849] ?? DecodeAndCache(10849, 288926, 31);
        public static string StringAt10850() => CachedStrings[10850] ?? DecodeAndCache(10850, 288957, 46);
        public static string StringAt10851() => CachedStrings[10851] ?? DecodeAndCache(10851, 289003, 37);
        public static string StringAt10852() => CachedStrings[10852] ?? DecodeAndCache(10852, 289040, 54);
        public static string StringAt10853() => CachedStrings[10853] ?? DecodeAndCache(10853, 289094, 56);
        public static string StringAt10854() => CachedStrings[10854] ?? DecodeAndCache(10854, 289150, 14);
        public static string StringAt10855() => CachedStrings[10855] ?? DecodeAndCache(10855, 289164, 50);
        public static string StringAt10856() => CachedStrings[10856] ?? DecodeAndCache(10856, 289214, 10);
        public static string StringAt10857() => CachedStrings[10857] ?? DecodeAndCache(10857, 289224, 62);
        public static string StringAt10858() => CachedStrings[10858] ?? DecodeAndCache(10858, 289286, 26);
        /// <summary>
        /// Slot 10859 passes 5, and 289312 + 5 = 289317 becomes the next start. Very small values
        /// still hold their own position in the chain, so they cannot be dropped without shifting
        /// every later start.
        /// </summary>
        public static string StringAt10859() => CachedStrings[10859] ?? DecodeAndCache(10859, 289312, 5);
        public static string StringAt10860() => CachedStrings[10860] ?? DecodeAndCache(10860, 289317, 35);
        public static string StringAt10861() => CachedStrings[10861] ?? DecodeAndCache(10861, 289352, 22);
        public static string StringAt10862() => CachedStrings[10862] ?? DecodeAndCache(10862, 289374, 9);
        public static string StringAt10863() => CachedStrings[10863] ?? DecodeAndCache(10863, 289383, 23);
        public static string StringAt10864() => CachedStrings[10864] ?? DecodeAndCache(10864, 289406, 13);
        public static string StringAt10865() => CachedStrings[10865] ?? DecodeAndCache(10865, 289419, 12);
        public static string StringAt10866() => CachedStrings[10866] ?? DecodeAndCache(10866, 289431, 16);
        public static string StringAt10867() => CachedStrings[10867] ?? DecodeAndCache(10867, 289447, 60);
        public static string StringAt10868() => CachedStrings[10868] ?? DecodeAndCache(10868, 289507, 78);
        public static string StringAt10869() => CachedStrings[10869] ?? DecodeAndCache(10869, 289585, 44);
        public static string StringAt10870() => CachedStrings[10870] ?? DecodeAndCache(10870, 289629, 47);
        public static string StringAt10871() => CachedStrings[10871] ?? DecodeAndCache(10871, 289676, 30);
        public static string StringAt10872() => CachedStrings[10872] ?? DecodeAndCache(10872, 289706, 43);
        public static string StringAt10873() => CachedStrings[10873] ?? DecodeAndCache(10873, 289749, 23);
        public static string StringAt10874() => CachedStrings[10874] ?? DecodeAndCache(10874, 289772, 58);
        public static string StringAt10875() => CachedStrings[10875] ?? DecodeAndCache(10875, 289830, 37);
        public static string StringAt10876() => CachedStrings[10876] ?? DecodeAndCache(10876, 289867, 65);
        public static string StringAt10877() => CachedStrings[10877] ?? DecodeAndCache(10877, 289932, 14);
        public static string StringAt10878() => CachedStrings[10878] ?? DecodeAndCache(10878, 289946, 36);
        public static string StringAt10879() => CachedStrings[10879] ?? DecodeAndCache(10879, 289982, 37);
        public static string StringAt10880() => CachedStrings[10880] ?? DecodeAndCache(10880, 290019, 50);
        public static string StringAt10881() => CachedStrings[10881] ?? DecodeAndCache(10881, 290069, 29);
        public static string StringAt10882() => CachedStrings[10882] ?? DecodeAndCache(10882, 290098, 10);
        public static string StringAt10883() => CachedStrings[10883] ?? DecodeAndCache(10883, 290108, 49);
        public static string StringAt10884() => CachedStrings[10884] ?? DecodeAndCache(10884, 290157, 72);
        public static string StringAt10885() => CachedStrings[10885] ?? DecodeAndCache(10885, 290229, 30);
        public static string StringAt10886() => CachedStrings[10886] ?? DecodeAndCache(10886, 290259, 16);
        public static string StringAt10887() => CachedStrings[10887] ?? DecodeAndCache(10887, 290275, 27);
        public static string StringAt10888() => CachedStrings[10888] ?? DecodeAndCache(10888, 290302, 53);
        public static string StringAt10889() => CachedStrings[10889] ?? DecodeAndCache(10889, 290355, 90);
        public static string StringAt10890() => CachedStrings[10890] ?? DecodeAndCache(10890, 290445, 15);
        /// <summary>
        /// Midway check: slot 10891 starts at 290460, which is 285143 + 5317. So 5317 is the total
        /// of the third values of slots 10731 through 10890, and recomputing that total is a quick
        /// way to confirm that the chain survived an edit in the first half.
        /// </summary>
        public static string StringAt10891() => CachedStrings[10891] ?? DecodeAndCache(10891, 290460, 31);
        public static string StringAt10892() => CachedStrings[10892] ?? DecodeAndCache(10892, 290491, 55);
        public static string StringAt10893() => CachedStrings[10893] ?? DecodeAndCache(10893, 290546, 52);
        public static string StringAt10894() => CachedStrings[10894] ?? DecodeAndCache(10894, 290598, 58);
        public static string StringAt10895() => CachedStrings[10895] ?? DecodeAndCache(10895, 290656, 55);
        public static string StringAt10896() => CachedStrings[10896] ?? DecodeAndCache(10896, 290711, 53);
        public static string StringAt10897() => CachedStrings[10897] ?? DecodeAndCache(10897, 290764, 6);
        public static string StringAt10898() => CachedStrings[10898] ?? DecodeAndCache(10898, 290770, 58);
        public static string StringAt10899() => CachedStrings[10899] ?? DecodeAndCache(10899, 290828, 55);
        /// <summary>
        /// Reads in this block go up to index 11051, so CachedStrings must accept at least 11052
        /// positions for these accessors to work. If it is too short, the index throws before
        /// DecodeAndCache is reached, and the accessor returns nothing.
        /// </summary>
        public static string StringAt10900() => CachedStrings[10900] ?? DecodeAndCache(10900, 290883, 53);
        public static string StringAt10901() => CachedStrings[10901] ?? DecodeAndCache(10901, 290936, 14);
        public static string StringAt10902() => CachedStrings[10902] ?? DecodeAndCache(10902, 290950, 59);
        public static string StringAt10903() => CachedStrings[10903] ?? DecodeAndCache(10903, 291009, 7);
        public static string StringAt10904() => CachedStrings[10904] ?? DecodeAndCache(10904, 291016, 51);
        public static string StringAt10905() => CachedStrings[10905] ?? DecodeAndCache(10905, 291067, 25);
        public static string StringAt10906() => CachedStrings[10906] ?? DecodeAndCache(10906, 291092, 14);
        /// <summary>
        /// Slots 10907 and 10908 both pass 6, so the starts 291106, 291112 and 291118 step evenly
        /// by 6 across the pair.
        /// </summary>
        public static string StringAt10907() => CachedStrings[10907] ?? DecodeAndCache(10907, 291106, 6);
        public static string StringAt10908() => CachedStrings[10908] ?? DecodeAndCache(10908, 291112, 6);
        public static string StringAt10909() => CachedStrings[10909] ?? DecodeAndCache(10909, 291118, 18);
        public static string StringAt10910() => CachedStrings[10910] ?? DecodeAndCache(10910, 291136, 49);
        public static string StringAt10911() => CachedStrings[10911] ?? DecodeAndCache(10911, 291185, 12);
        public static string StringAt10912() => CachedStrings[10912] ?? DecodeAndCache(10912, 291197, 8);
        public static string StringAt10913() => CachedStrings[10913] ?? DecodeAndCache(10913, 291205, 27);
        public static string StringAt10914() => CachedStrings[10914] ?? DecodeAndCache(10914, 291232, 92);
        public static string StringAt10915() => CachedStrings[10915] ?? DecodeAndCache(10915, 291324, 71);
        public static string StringAt10916() => CachedStrings[10916] ?? DecodeAndCache(10916, 291395, 38);
        public static string StringAt10917() => CachedStrings[10917] ?? DecodeAndCache(10917, 291433, 63);
        public static string StringAt10918() => CachedStrings[10918] ?? DecodeAndCache(10918, 291496, 34);
        public static string StringAt10919() => CachedStrings[10919] ?? DecodeAndCache(10919, 291530, 10);
        public static string StringAt10920() => CachedStrings[10920] ?? DecodeAndCache(10920, 291540, 46);
        public static string StringAt10921() => CachedStrings[10921] ?? DecodeAndCache(10921, 291586, 28);
        public static string StringAt10922() => CachedStrings[10922] ?? DecodeAndCache(10922, 291614, 25);
        public static string StringAt10923() => CachedStrings[10923] ?? DecodeAndCache(10923, 291639, 7);
        public static string StringAt10924() => CachedStrings[10924] ?? DecodeAndCache(10924, 291646, 14);
        public static string StringAt10925() => CachedStrings[10925] ?? DecodeAndCache(10925, 291660, 14);
        public static string StringAt10926() => CachedStrings[10926] ?? DecodeAndCache(10926, 291674, 7);
        public static string StringAt10927() => CachedStrings[10927] ?? DecodeAndCache(10927, 291681, 60);
        public static string StringAt10928() => CachedStrings[10928] ?? DecodeAndCache(10928, 291741, 46);
        public static string StringAt10929() => CachedStrings[10929] ?? DecodeAndCache(10929, 291787, 14);
        public static string StringAt10930() => CachedStrings[10930] ?? DecodeAndCache(10930, 291801, 10);
        public static string StringAt10931() => CachedStrings[10931] ?? DecodeAndCache(10931, 291811, 28);
        public static string StringAt10932() => CachedStrings[10932] ?? DecodeAndCache(10932, 291839, 26);
        public static string StringAt10933() => CachedStrings[10933] ?? DecodeAndCache(10933, 291865, 43);
        public static string StringAt10934() => CachedStrings[10934] ?? DecodeAndCache(10934, 291908, 36);
        public static string StringAt10935() => CachedStrings[10935] ?? DecodeAndCache(10935, 291944, 43);
        public static string StringAt10936() => CachedStrings[10936] ?? DecodeAndCache(10936, 291987, 39);
        public static string StringAt10937() => CachedStrings[10937] ?? DecodeAndCache(10937, 292026, 54);
        public static string StringAt10938() => CachedStrings[10938] ?? DecodeAndCache(10938, 292080, 12);
        public static string StringAt10939() => CachedStrings[10939] ?? DecodeAndCache(10939, 292092, 30);
        /// <summary>
        /// When the cache slot is null, the accessor returns DecodeAndCache's result as is. If that
        /// result is null, the caller gets null, because the expression adds no fallback value of
        /// its own.
        /// </summary>
        public static string StringAt10940() => CachedStrings[10940] ?? DecodeAndCache(10940, 292122, 117);
        public static string StringAt10941() => CachedStrings[10941] ?? DecodeAndCache(10941, 292239, 18);
        public static string StringAt10942() => CachedStrings[10942] ?? DecodeAndCache(10942, 292257, 11);
        public static string StringAt10943() => CachedStrings[10943] ?? DecodeAndCache(10943, 292268, 57);
        public static string StringAt10944() => CachedStrings[10944] ?? DecodeAndCache(10944, 292325, 15);
        /// <summary>
        /// Slot 10945 passes 124, and 292340 + 124 = 292464 is the next start. Only slot 10970's
        /// 128 is larger anywhere in this block.
        /// </summary>
        public static string StringAt10945() => CachedStrings[10945] ?? DecodeAndCache(10945, 292340, 124);
        public static string StringAt10946() => CachedStrings[10946] ?? DecodeAndCache(10946, 292464, 64);
        public static string StringAt10947() => CachedStrings[10947] ?? DecodeAndCache(10947, 292528, 56);
        public static string StringAt10948() => CachedStrings[10948] ?? DecodeAndCache(10948, 292584, 44);
        public static string StringAt10949() => CachedStrings[10949] ?? DecodeAndCache(10949, 292628, 27);
        public static string StringAt10950() => CachedStrings[10950] ?? DecodeAndCache(10950, 292655, 60);
        public static string StringAt10951() => CachedStrings[10951] ?? DecodeAndCache(10951, 292715, 48);
        /// <summary>
        /// Slot 10952 passes 5 and slot 10956 passes 4, the smallest steps in this stretch: 292763
        /// + 5 = 292768, and four slots later 292843 + 4 = 292847.
        /// </summary>
        public static string StringAt10952() => CachedStrings[10952] ?? DecodeAndCache(10952, 292763, 5);
        public static string StringAt10953() => CachedStrings[10953] ?? DecodeAndCache(10953, 292768, 13);
        public static string StringAt10954() => CachedStrings[10954] ?? DecodeAndCache(10954, 292781, 10);
        public static string StringAt10955() => CachedStrings[10955] ?? DecodeAndCache(10955, 292791, 52);
        public static string StringAt10956() => CachedStrings[10956] ?? DecodeAndCache(10956, 292843, 4);
        public static string StringAt10957() => CachedStrings[10957] ?? DecodeAndCache(10957, 292847, 118);
        public static string StringAt10958() => CachedStrings[10958] ?? DecodeAndCache(10958, 292965, 40);
        public static string StringAt10959() => CachedStrings[10959] ?? DecodeAndCache(10959, 293005, 30);
        public static string StringAt10960() => CachedStrings[10960] ?? DecodeAndCache(10960, 293035, 16);
        public static string StringAt10961() => CachedStrings[10961] ?? DecodeAndCache(10961, 293051, 65);
        public static string StringAt10962() => CachedStrings[10962] ?? DecodeAndCache(10962, 293116, 36);
        public static string StringAt10963() => CachedStrings[10963] ?? DecodeAndCache(10963, 293152, 118);
        public static string StringAt10964() => CachedStrings[10964] ?? DecodeAndCache(10964, 293270, 46);
        public static string StringAt10965() => CachedStrings[10965] ?? DecodeAndCache(10965, 293316, 13);
        public static string StringAt10966() => CachedStrings[10966] ?? DecodeAndCache(10966, 293329, 86);
        public static string StringAt10967() => CachedStrings[10967] ?? DecodeAndCache(10967, 293415, 56);
        public static string StringAt10968() => CachedStrings[10968] ?? DecodeAndCache(10968, 293471, 36);
        public static string StringAt10969() => CachedStrings[10969] ?? DecodeAndCache(10969, 293507, 69);
        /// <summary>
        /// Slot 10970 passes 128, the largest third value in the whole block. The sum 293576 + 128
        /// = 293704 is exactly the start of slot 10971, so even the largest value keeps the chain
        /// unbroken.
        /// </summary>
        public static string StringAt10970() => CachedStrings[10970] ?? DecodeAndCache(10970, 293576, 128);
        public static string StringAt10971() => CachedStrings[10971] ?? DecodeAndCache(10971, 293704, 69);
        public static string StringAt10972() => CachedStrings[10972] ?? DecodeAndCache(10972, 293773, 11);
        public static string StringAt10973() => CachedStrings[10973] ?? DecodeAndCache(10973, 293784, 63);
        public static string StringAt10974() => CachedStrings[10974] ?? DecodeAndCache(10974, 293847, 52);
        /// <summary>
        /// StringTable is internal, so these public members are reachable only from the same
        /// assembly or from assemblies it grants internal access to. Making the class public would
        /// expose all 321 accessors at once.
        /// </summary>
        public static string StringAt10975() => CachedStrings[10975] ?? DecodeAndCache(10975, 293899, 56);
        public static string StringAt10976() => CachedStrings[10976] ?? DecodeAndCache(10976, 293955, 15);
        public static string StringAt10977() => CachedStrings[10977] ?? DecodeAndCache(10977, 293970, 14);
        public static string StringAt10978() => CachedStrings[10978] ?? DecodeAndCache(10978, 293984, 12);
        public static string StringAt10979() => CachedStrings[10979] ?? DecodeAndCache(10979, 293996, 11);
        public static string StringAt10980() => CachedStrings[10980] ?? DecodeAndCache(10980, 294007, 12);
        public static string StringAt10981() => CachedStrings[10981] ?? DecodeAndCache(10981, 294019, 22);
        public static string StringAt10982() => CachedStrings[10982] ?? DecodeAndCache(10982, 294041, 16);
        public static string StringAt10983() => CachedStrings[10983] ?? DecodeAndCache(10983, 294057, 65);
        public static string StringAt10984() => CachedStrings[10984] ?? DecodeAndCache(10984, 294122, 54);
        public static string StringAt10985() => CachedStrings[10985] ?? DecodeAndCache(10985, 294176, 6);
        public static string StringAt10986() => CachedStrings[10986] ?? DecodeAndCache(10986, 294182, 7);
        public static string StringAt10987() => CachedStrings[10987] ?? DecodeAndCache(10987, 294189, 21);
        public static string StringAt10988() => CachedStrings[10988] ?? DecodeAndCache(10988, 294210, 31);
        public static string StringAt10989() => CachedStrings[10989] ?? DecodeAndCache(10989, 294241, 21);
        /// <summary>
        /// Slot 10990 passes 109, the same value slot 11028 passes later. Each accessor carries its
        /// own start, so slot 10990 can be requested before slot 10731 or any other slot without
        /// this code needing an earlier accessor to have run.
        /// </summary>
        public static string StringAt10990() => CachedStrings[10990] ?? DecodeAndCache(10990, 294262, 109);
        public static string StringAt10991() => CachedStrings[10991] ?? DecodeAndCache(10991, 294371, 26);
        public static string StringAt10992() => CachedStrings[10992] ?? DecodeAndCache(10992, 294397, 61);
        public static string StringAt10993() => CachedStrings[10993] ?? DecodeAndCache(10993, 294458, 10);
        public static string StringAt10994() => CachedStrings[10994] ?? DecodeAndCache(10994, 294468, 17);
        public static string StringAt10995() => CachedStrings[10995] ?? DecodeAndCache(10995, 294485, 68);
        public static string StringAt10996() => CachedStrings[10996] ?? DecodeAndCache(10996, 294553, 79);
        public static string StringAt10997() => CachedStrings[10997] ?? DecodeAndCache(10997, 294632, 70);
        public static string StringAt10998() => CachedStrings[10998] ?? DecodeAndCache(10998, 294702, 68);
        public static string StringAt10999() => CachedStrings[10999] ?? DecodeAndCache(10999, 294770, 16);
        /// <summary>
        /// Slot numbers past 10999 change nothing in the pattern: slot 11000 starts at 294786,
        /// which is 294770 + 16 from slot 10999.
        /// </summary>
        public static string StringAt11000() => CachedStrings[11000] ?? DecodeAndCache(11000, 294786, 44);
        public static string StringAt11001() => CachedStrings[11001] ?? DecodeAndCache(11001, 294830, 43);
        public static string StringAt11002() => CachedStrings[11002] ?? DecodeAndCache(11002, 294873, 20);
        public static string StringAt11003() => CachedStrings[11003] ?? DecodeAndCache(11003, 294893, 43);
        public static string StringAt11004() => CachedStrings[11004] ?? DecodeAndCache(11004, 294936, 41);
        public static string StringAt11005() => CachedStrings[11005] ?? DecodeAndCache(11005, 294977, 44);
        public static string StringAt11006() => CachedStrings[11006] ?? DecodeAndCache(11006, 295021, 41);
        public static string StringAt11007() => CachedStrings[11007] ?? DecodeAndCache(11007, 295062, 39);
        /// <summary>
        /// Slot 11008 passes 3, tied for the smallest value in this block, so 295101 + 3 = 295104
        /// is the next start.
        /// </summary>
        public static string StringAt11008() => CachedStrings[11008] ?? DecodeAndCache(11008, 295101, 3);
        public static string StringAt11009() => CachedStrings[11009] ?? DecodeAndCache(11009, 295104, 27);
        public static string StringAt11010() => CachedStrings[11010] ?? DecodeAndCache(11010, 295131, 21);
        public static string StringAt11011() => CachedStrings[11011] ?? DecodeAndCache(11011, 295152, 9);
        public static string StringAt11012() => CachedStrings[11012] ?? DecodeAndCache(11012, 295161, 38);
        public static string StringAt11013() => CachedStrings[11013] ?? DecodeAndCache(11013, 295199, 18);
        public static string StringAt11014() => CachedStrings[11014] ?? DecodeAndCache(11014, 295217, 47);
        public static string StringAt11015() => CachedStrings[11015] ?? DecodeAndCache(11015, 295264, 29);
        public static string StringAt11016() => CachedStrings[11016] ?? DecodeAndCache(11016, 295293, 47);
        public static string StringAt11017() => CachedStrings[11017] ?? DecodeAndCache(11017, 295340, 32);
        public static string StringAt11018() => CachedStrings[11018] ?? DecodeAndCache(11018, 295372, 43);
        public static string StringAt11019() => CachedStrings[11019] ?? DecodeAndCache(11019, 295415, 44);
        public static string StringAt11020() => CachedStrings[11020] ?? DecodeAndCache(11020, 295459, 32);
        public static string StringAt11021() => CachedStrings[11021] ?? DecodeAndCache(11021, 295491, 30);
        /// <summary>
        /// Slot 11022 also passes 3. Its start, 295521, is 295491 + 30 from slot 11021, and 295521
        /// + 3 = 295524 is where slot 11023 begins.
        /// </summary>
        public static string StringAt11022() => CachedStrings[11022] ?? DecodeAndCache(11022, 295521, 3);
        public static string StringAt11023() => CachedStrings[11023] ?? DecodeAndCache(11023, 295524, 21);
        public static string StringAt11024() => CachedStrings[11024] ?? DecodeAndCache(11024, 295545, 52);
        /// <summary>
        /// The method name plays no part in the lookup. Renaming StringAt11025 leaves it reading
        /// slot 11025, because the index comes from the literal in the body, and callers keep
        /// working only if they are renamed as well.
        /// </summary>
        public static string StringAt11025() => CachedStrings[11025] ?? DecodeAndCache(11025, 295597, 43);
        public static string StringAt11026() => CachedStrings[11026] ?? DecodeAndCache(11026, 295640, 21);
        public static string StringAt11027() => CachedStrings[11027] ?? DecodeAndCache(11027, 295661, 30);
        public static string StringAt11028() => CachedStrings[11028] ?? DecodeAndCache(11028, 295691, 109);
        public static string StringAt11029() => CachedStrings[11029] ?? DecodeAndCache(11029, 295800, 9);
        public static string StringAt11030() => CachedStrings[11030] ?? DecodeAndCache(11030, 295809, 51);
        public static string StringAt11031() => CachedStrings[11031] ?? DecodeAndCache(11031, 295860, 24);
        public static string StringAt11032() => CachedStrings[11032] ?? DecodeAndCache(11032, 295884, 14);
        public static string StringAt11033() => CachedStrings[11033] ?? DecodeAndCache(11033, 295898, 18);
        /// <summary>
        /// Slot 11034 passes 87, and 295916 + 87 = 296003 is the start of slot 11035. Among the
        /// final thirty slots, only slot 11028's 109 and slot 11048's 115 are larger.
        /// </summary>
        public static string StringAt11034() => CachedStrings[11034] ?? DecodeAndCache(11034, 295916, 87);
        public static string StringAt11035() => CachedStrings[11035] ?? DecodeAndCache(11035, 296003, 29);
        public static string StringAt11036() => CachedStrings[11036] ?? DecodeAndCache(11036, 296032, 14);
        public static string StringAt11037() => CachedStrings[11037] ?? DecodeAndCache(11037, 296046, 10);
        public static string StringAt11038() => CachedStrings[11038] ?? DecodeAndCache(11038, 296056, 14);
        public static string StringAt11039() => CachedStrings[11039] ?? DecodeAndCache(11039, 296070, 10);
        /// <summary>
        /// Slot 11040 passes 4: 296080 + 4 = 296084, which is the start of slot 11041.
        /// </summary>
        public static string StringAt11040() => CachedStrings[11040] ?? DecodeAndCache(11040, 296080, 4);
        public static string StringAt11041() => CachedStrings[11041] ?? DecodeAndCache(11041, 296084, 41);
        public static string StringAt11042() => CachedStrings[11042] ?? DecodeAndCache(11042, 296125, 13);
        public static string StringAt11043() => CachedStrings[11043] ?? DecodeAndCache(11043, 296138, 52);
        public static string StringAt11044() => CachedStrings[11044] ?? DecodeAndCache(11044, 296190, 49);
        public static string StringAt11045() => CachedStrings[11045] ?? DecodeAndCache(11045, 296239, 39);
        public static string StringAt11046() => CachedStrings[11046] ?? DecodeAndCache(11046, 296278, 28);
        public static string StringAt11047() => CachedStrings[11047] ?? DecodeAndCache(11047, 296306, 17);
        /// <summary>
        /// Slot 11048 passes 115, the last large value in the block. The sum 296323 + 115 = 296438
        /// is exactly the start of slot 11049.
        /// </summary>
        public static string StringAt11048() => CachedStrings[11048] ?? DecodeAndCache(11048, 296323, 115);
        public static string StringAt11049() => CachedStrings[11049] ?? DecodeAndCache(11049, 296438, 7);
        public static string StringAt11050() => CachedStrings[11050] ?? DecodeAndCache(11050, 296445, 10);
        /// <summary>
        /// The last call starts at 296455, and its third value 17 ends the run at 296472. Across
        /// all 321 slots the third values therefore add up to 296472 − 285143 = 11329, a total
        /// worth rechecking after any edit to catch a gap or an overlap.
        /// </summary>
        public static string StringAt11051() => CachedStrings[11051] ?? DecodeAndCache(11051, 296455, 17);
    }
}
