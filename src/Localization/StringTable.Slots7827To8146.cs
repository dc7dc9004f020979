/*
 * Returns the string table entries for slots 7827 through 8146, with one static accessor for each
 * slot. Each accessor reads CachedStrings at its own index and returns that entry if it is
 * non-null. Otherwise it calls DecodeAndCache with the slot number and two integers. The second
 * integer of every call equals the second plus third integers of the call before it, so the
 * accessors cover one unbroken span from 199544 to 208687. CachedStrings and DecodeAndCache are
 * the only shared members these accessors touch.
 */
using System.Threading.Channels;
using Localization;

namespace Localization;

internal partial class StringTable
{
    /// <summary>
    /// A non-null value in CachedStrings[7827] is returned at once, and only a null slot reaches
    /// DecodeAndCache. The slot number appears twice, as the lookup index and as the first
    /// argument. Both copies must match, or the accessor would read one slot and hand a different
    /// one to DecodeAndCache. The second argument, 199544, plus the third, 12, gives 199556, which
    /// is the second argument on the next line.
    /// </summary>
    public static string StringAt7827() => CachedStrings[7827] ?? DecodeAndCache(7827, 199544, 12);
    /// <summary>
    /// The chaining rule traced once more: 199556 + 14 = 199570, which the 7829 accessor passes as
    /// its second argument. If any third argument changes, every later second argument in the file
    /// must move by the same difference to keep the span unbroken.
    /// </summary>
    public static string StringAt7828() => CachedStrings[7828] ?? DecodeAndCache(7828, 199556, 14);
    public static string StringAt7829() => CachedStrings[7829] ?? DecodeAndCache(7829, 199570, 18);
    /// <summary>
    /// Slots 7830, 7831 and 7832 share a third argument of 21, so their second arguments step by
    /// 21: 199588, 199609, 199630. Equal third arguments do not mean equal results, because each
    /// call still passes its own slot number and second argument.
    /// </summary>
    public static string StringAt7830() => CachedStrings[7830] ?? DecodeAndCache(7830, 199588, 21);
    public static string StringAt7831() => CachedStrings[7831] ?? DecodeAndCache(7831, 199609, 21);
    public static string StringAt7832() => CachedStrings[7832] ?? DecodeAndCache(7832, 199630, 21);
    /// <summary>
    /// 199651 + 24 = 199675 matches the next line. A typo in either number would show up as a gap
    /// or an overlap against the neighbouring accessor, so checking each pair this way is a quick
    /// consistency test after editing.
    /// </summary>
    public static string StringAt7833() => CachedStrings[7833] ?? DecodeAndCache(7833, 199651, 24);
    public static string StringAt7834() => CachedStrings[7834] ?? DecodeAndCache(7834, 199675, 23);
    public static string StringAt7835() => CachedStrings[7835] ?? DecodeAndCache(7835, 199698, 27);
    public static string StringAt7836() => CachedStrings[7836] ?? DecodeAndCache(7836, 199725, 25);
    public static string StringAt7837() => CachedStrings[7837] ?? DecodeAndCache(7837, 199750, 15);
    public static string StringAt7838() => CachedStrings[7838] ?? DecodeAndCache(7838, 199765, 15);
    public static string StringAt7839() => CachedStrings[7839] ?? DecodeAndCache(7839, 199780, 18);
    /// <summary>
    /// The 7840 accessor has a third argument of 49, much larger than its neighbours. The span
    /// grows accordingly: 199798 + 49 = 199847 is where slot 7841 begins. Nothing in the accessor
    /// itself changes with the size of the third argument.
    /// </summary>
    public static string StringAt7840() => CachedStrings[7840] ?? DecodeAndCache(7840, 199798, 49);
    public static string StringAt7841() => CachedStrings[7841] ?? DecodeAndCache(7841, 199847, 19);
    /// <summary>
    /// Slot 7842 carries 89, so slot 7843 starts at 199866 + 89 = 199955. Large and small entries
    /// are interleaved freely, and the file keeps them in slot order rather than grouping them by
    /// size.
    /// </summary>
    public static string StringAt7842() => CachedStrings[7842] ?? DecodeAndCache(7842, 199866, 89);
    public static string StringAt7843() => CachedStrings[7843] ?? DecodeAndCache(7843, 199955, 36);
    public static string StringAt7844() => CachedStrings[7844] ?? DecodeAndCache(7844, 199991, 27);
    /// <summary>
    /// Slot 7845 starts at 200018 with 87, and 200018 + 87 = 200105 feeds slot 7846. The 7846
    /// accessor in turn adds 92 to reach 200197 for slot 7847.
    /// </summary>
    public static string StringAt7845() => CachedStrings[7845] ?? DecodeAndCache(7845, 200018, 87);
    public static string StringAt7846() => CachedStrings[7846] ?? DecodeAndCache(7846, 200105, 92);
    public static string StringAt7847() => CachedStrings[7847] ?? DecodeAndCache(7847, 200197, 16);
    public static string StringAt7848() => CachedStrings[7848] ?? DecodeAndCache(7848, 200213, 17);
    /// <summary>
    /// Slots 7849 and 7850 both pass 10, giving second arguments 200230 and 200240, ten apart,
    /// before slot 7851 starts at 200250.
    /// </summary>
    public static string StringAt7849() => CachedStrings[7849] ?? DecodeAndCache(7849, 200230, 10);
    public static string StringAt7850() => CachedStrings[7850] ?? DecodeAndCache(7850, 200240, 10);
    public static string StringAt7851() => CachedStrings[7851] ?? DecodeAndCache(7851, 200250, 15);
    public static string StringAt7852() => CachedStrings[7852] ?? DecodeAndCache(7852, 200265, 20);
    public static string StringAt7853() => CachedStrings[7853] ?? DecodeAndCache(7853, 200285, 12);
    public static string StringAt7854() => CachedStrings[7854] ?? DecodeAndCache(7854, 200297, 16);
    /// <summary>
    /// No lock or other synchronisation appears around the check and the call. Two threads that
    /// both find CachedStrings[7855] null can therefore each reach DecodeAndCache for the same slot
    /// before either sees a stored value.
    /// </summary>
    public static string StringAt7855() => CachedStrings[7855] ?? DecodeAndCache(7855, 200313, 21);
    public static string StringAt7856() => CachedStrings[7856] ?? DecodeAndCache(7856, 200334, 23);
    public static string StringAt7857() => CachedStrings[7857] ?? DecodeAndCache(7857, 200357, 28);
    public static string StringAt7858() => CachedStrings[7858] ?? DecodeAndCache(7858, 200385, 33);
    public static string StringAt7859() => CachedStrings[7859] ?? DecodeAndCache(7859, 200418, 27);
    public static string StringAt7860() => CachedStrings[7860] ?? DecodeAndCache(7860, 200445, 24);
    public static string StringAt7861() => CachedStrings[7861] ?? DecodeAndCache(7861, 200469, 18);
    public static string StringAt7862() => CachedStrings[7862] ?? DecodeAndCache(7862, 200487, 15);
    public static string StringAt7863() => CachedStrings[7863] ?? DecodeAndCache(7863, 200502, 22);
    public static string StringAt7864() => CachedStrings[7864] ?? DecodeAndCache(7864, 200524, 16);
    public static string StringAt7865() => CachedStrings[7865] ?? DecodeAndCache(7865, 200540, 17);
    public static string StringAt7866() => CachedStrings[7866] ?? DecodeAndCache(7866, 200557, 10);
    public static string StringAt7867() => CachedStrings[7867] ?? DecodeAndCache(7867, 200567, 12);
    public static string StringAt7868() => CachedStrings[7868] ?? DecodeAndCache(7868, 200579, 20);
    public static string StringAt7869() => CachedStrings[7869] ?? DecodeAndCache(7869, 200599, 78);
    public static string StringAt7870() => CachedStrings[7870] ?? DecodeAndCache(7870, 200677, 86);
    /// <summary>
    /// Slots 7871, 7872 and 7873 each pass 12, stepping 200763, 200775, 200787, and slot 7874
    /// begins at 200799. A repeated third argument like this makes an off-by-one in a second
    /// argument easy to spot.
    /// </summary>
    public static string StringAt7871() => CachedStrings[7871] ?? DecodeAndCache(7871, 200763, 12);
    public static string StringAt7872() => CachedStrings[7872] ?? DecodeAndCache(7872, 200775, 12);
    public static string StringAt7873() => CachedStrings[7873] ?? DecodeAndCache(7873, 200787, 12);
    public static string StringAt7874() => CachedStrings[7874] ?? DecodeAndCache(7874, 200799, 18);
    /// <summary>
    /// The short run here passes 9, 8 and 9, moving the position from 200817 to 200826, 200834 and
    /// then 200843.
    /// </summary>
    public static string StringAt7875() => CachedStrings[7875] ?? DecodeAndCache(7875, 200817, 9);
    public static string StringAt7876() => CachedStrings[7876] ?? DecodeAndCache(7876, 200826, 8);
    public static string StringAt7877() => CachedStrings[7877] ?? DecodeAndCache(7877, 200834, 9);
    public static string StringAt7878() => CachedStrings[7878] ?? DecodeAndCache(7878, 200843, 12);
    public static string StringAt7879() => CachedStrings[7879] ?? DecodeAndCache(7879, 200855, 12);
    public static string StringAt7880() => CachedStrings[7880] ?? DecodeAndCache(7880, 200867, 18);
    public static string StringAt7881() => CachedStrings[7881] ?? DecodeAndCache(7881, 200885, 45);
    /// <summary>
    /// The accessor returns whatever DecodeAndCache returns. If that value is null, the caller
    /// receives null, and if the slot is still null afterwards, the next call to this accessor
    /// reaches DecodeAndCache again.
    /// </summary>
    public static string StringAt7882() => CachedStrings[7882] ?? DecodeAndCache(7882, 200930, 57);
    public static string StringAt7883() => CachedStrings[7883] ?? DecodeAndCache(7883, 200987, 21);
    public static string StringAt7884() => CachedStrings[7884] ?? DecodeAndCache(7884, 201008, 21);
    public static string StringAt7885() => CachedStrings[7885] ?? DecodeAndCache(7885, 201029, 17);
    public static string StringAt7886() => CachedStrings[7886] ?? DecodeAndCache(7886, 201046, 21);
    /// <summary>
    /// Four consecutive slots grow from 93 to 104, 138 and 180. The last of these, slot 7890,
    /// passes the largest third argument in this range: 201402 + 180 = 201582, which is the start
    /// passed by slot 7891.
    /// </summary>
    public static string StringAt7887() => CachedStrings[7887] ?? DecodeAndCache(7887, 201067, 93);
    public static string StringAt7888() => CachedStrings[7888] ?? DecodeAndCache(7888, 201160, 104);
    public static string StringAt7889() => CachedStrings[7889] ?? DecodeAndCache(7889, 201264, 138);
    public static string StringAt7890() => CachedStrings[7890] ?? DecodeAndCache(7890, 201402, 180);
    public static string StringAt7891() => CachedStrings[7891] ?? DecodeAndCache(7891, 201582, 21);
    public static string StringAt7892() => CachedStrings[7892] ?? DecodeAndCache(7892, 201603, 21);
    public static string StringAt7893() => CachedStrings[7893] ?? DecodeAndCache(7893, 201624, 12);
    public static string StringAt7894() => CachedStrings[7894] ?? DecodeAndCache(7894, 201636, 16);
    public static string StringAt7895() => CachedStrings[7895] ?? DecodeAndCache(7895, 201652, 18);
    public static string StringAt7896() => CachedStrings[7896] ?? DecodeAndCache(7896, 201670, 15);
    /// <summary>
    /// Slot 7897 adds 127 and slot 7898 adds 153, so the position goes 201685 → 201812 → 201965.
    /// </summary>
    public static string StringAt7897() => CachedStrings[7897] ?? DecodeAndCache(7897, 201685, 127);
    public static string StringAt7898() => CachedStrings[7898] ?? DecodeAndCache(7898, 201812, 153);
    public static string StringAt7899() => CachedStrings[7899] ?? DecodeAndCache(7899, 201965, 18);
    public static string StringAt7900() => CachedStrings[7900] ?? DecodeAndCache(7900, 201983, 19);
    public static string StringAt7901() => CachedStrings[7901] ?? DecodeAndCache(7901, 202002, 12);
    public static string StringAt7902() => CachedStrings[7902] ?? DecodeAndCache(7902, 202014, 14);
    public static string StringAt7903() => CachedStrings[7903] ?? DecodeAndCache(7903, 202028, 18);
    public static string StringAt7904() => CachedStrings[7904] ?? DecodeAndCache(7904, 202046, 18);
    public static string StringAt7905() => CachedStrings[7905] ?? DecodeAndCache(7905, 202064, 18);
    public static string StringAt7906() => CachedStrings[7906] ?? DecodeAndCache(7906, 202082, 24);
    public static string StringAt7907() => CachedStrings[7907] ?? DecodeAndCache(7907, 202106, 48);
    public static string StringAt7908() => CachedStrings[7908] ?? DecodeAndCache(7908, 202154, 55);
    public static string StringAt7909() => CachedStrings[7909] ?? DecodeAndCache(7909, 202209, 18);
    public static string StringAt7910() => CachedStrings[7910] ?? DecodeAndCache(7910, 202227, 20);
    /// <summary>
    /// Slot 7911 passes 129 and slot 7912 passes 168, so slot 7913 starts at 202376 + 168 = 202544.
    /// </summary>
    public static string StringAt7911() => CachedStrings[7911] ?? DecodeAndCache(7911, 202247, 129);
    public static string StringAt7912() => CachedStrings[7912] ?? DecodeAndCache(7912, 202376, 168);
    public static string StringAt7913() => CachedStrings[7913] ?? DecodeAndCache(7913, 202544, 12);
    public static string StringAt7914() => CachedStrings[7914] ?? DecodeAndCache(7914, 202556, 9);
    /// <summary>
    /// Slot 7915 passes 6, one of the smaller values here, taking the position from 202565 to
    /// 202571.
    /// </summary>
    public static string StringAt7915() => CachedStrings[7915] ?? DecodeAndCache(7915, 202565, 6);
    public static string StringAt7916() => CachedStrings[7916] ?? DecodeAndCache(7916, 202571, 19);
    public static string StringAt7917() => CachedStrings[7917] ?? DecodeAndCache(7917, 202590, 23);
    public static string StringAt7918() => CachedStrings[7918] ?? DecodeAndCache(7918, 202613, 13);
    public static string StringAt7919() => CachedStrings[7919] ?? DecodeAndCache(7919, 202626, 13);
    public static string StringAt7920() => CachedStrings[7920] ?? DecodeAndCache(7920, 202639, 18);
    public static string StringAt7921() => CachedStrings[7921] ?? DecodeAndCache(7921, 202657, 13);
    public static string StringAt7922() => CachedStrings[7922] ?? DecodeAndCache(7922, 202670, 9);
    public static string StringAt7923() => CachedStrings[7923] ?? DecodeAndCache(7923, 202679, 9);
    public static string StringAt7924() => CachedStrings[7924] ?? DecodeAndCache(7924, 202688, 15);
    public static string StringAt7925() => CachedStrings[7925] ?? DecodeAndCache(7925, 202703, 21);
    public static string StringAt7926() => CachedStrings[7926] ?? DecodeAndCache(7926, 202724, 15);
    public static string StringAt7927() => CachedStrings[7927] ?? DecodeAndCache(7927, 202739, 10);
    /// <summary>
    /// Slot 7928 jumps to 126 after a third argument of 10 on slot 7927. The position runs 202739 →
    /// 202749 → 202875.
    /// </summary>
    public static string StringAt7928() => CachedStrings[7928] ?? DecodeAndCache(7928, 202749, 126);
    public static string StringAt7929() => CachedStrings[7929] ?? DecodeAndCache(7929, 202875, 46);
    public static string StringAt7930() => CachedStrings[7930] ?? DecodeAndCache(7930, 202921, 74);
    public static string StringAt7931() => CachedStrings[7931] ?? DecodeAndCache(7931, 202995, 106);
    public static string StringAt7932() => CachedStrings[7932] ?? DecodeAndCache(7932, 203101, 72);
    public static string StringAt7933() => CachedStrings[7933] ?? DecodeAndCache(7933, 203173, 15);
    public static string StringAt7934() => CachedStrings[7934] ?? DecodeAndCache(7934, 203188, 20);
    public static string StringAt7935() => CachedStrings[7935] ?? DecodeAndCache(7935, 203208, 20);
    public static string StringAt7936() => CachedStrings[7936] ?? DecodeAndCache(7936, 203228, 10);
    public static string StringAt7937() => CachedStrings[7937] ?? DecodeAndCache(7937, 203238, 13);
    public static string StringAt7938() => CachedStrings[7938] ?? DecodeAndCache(7938, 203251, 20);
    public static string StringAt7939() => CachedStrings[7939] ?? DecodeAndCache(7939, 203271, 30);
    public static string StringAt7940() => CachedStrings[7940] ?? DecodeAndCache(7940, 203301, 12);
    public static string StringAt7941() => CachedStrings[7941] ?? DecodeAndCache(7941, 203313, 10);
    public static string StringAt7942() => CachedStrings[7942] ?? DecodeAndCache(7942, 203323, 10);
    public static string StringAt7943() => CachedStrings[7943] ?? DecodeAndCache(7943, 203333, 12);
    public static string StringAt7944() => CachedStrings[7944] ?? DecodeAndCache(7944, 203345, 14);
    public static string StringAt7945() => CachedStrings[7945] ?? DecodeAndCache(7945, 203359, 12);
    public static string StringAt7946() => CachedStrings[7946] ?? DecodeAndCache(7946, 203371, 14);
    public static string StringAt7947() => CachedStrings[7947] ?? DecodeAndCache(7947, 203385, 19);
    public static string StringAt7948() => CachedStrings[7948] ?? DecodeAndCache(7948, 203404, 13);
    public static string StringAt7949() => CachedStrings[7949] ?? DecodeAndCache(7949, 203417, 13);
    public static string StringAt7950() => CachedStrings[7950] ?? DecodeAndCache(7950, 203430, 9);
    public static string StringAt7951() => CachedStrings[7951] ?? DecodeAndCache(7951, 203439, 8);
    public static string StringAt7952() => CachedStrings[7952] ?? DecodeAndCache(7952, 203447, 16);
    public static string StringAt7953() => CachedStrings[7953] ?? DecodeAndCache(7953, 203463, 28);
    /// <summary>
    /// 203491 + 45 = 203536. Slots 7953 to 7966 form a stretch of mid-sized values between 25 and
    /// 51 before the sizes drop again.
    /// </summary>
    public static string StringAt7954() => CachedStrings[7954] ?? DecodeAndCache(7954, 203491, 45);
    public static string StringAt7955() => CachedStrings[7955] ?? DecodeAndCache(7955, 203536, 34);
    public static string StringAt7956() => CachedStrings[7956] ?? DecodeAndCache(7956, 203570, 31);
    public static string StringAt7957() => CachedStrings[7957] ?? DecodeAndCache(7957, 203601, 27);
    public static string StringAt7958() => CachedStrings[7958] ?? DecodeAndCache(7958, 203628, 28);
    public static string StringAt7959() => CachedStrings[7959] ?? DecodeAndCache(7959, 203656, 51);
    public static string StringAt7960() => CachedStrings[7960] ?? DecodeAndCache(7960, 203707, 33);
    public static string StringAt7961() => CachedStrings[7961] ?? DecodeAndCache(7961, 203740, 36);
    public static string StringAt7962() => CachedStrings[7962] ?? DecodeAndCache(7962, 203776, 37);
    public static string StringAt7963() => CachedStrings[7963] ?? DecodeAndCache(7963, 203813, 26);
    public static string StringAt7964() => CachedStrings[7964] ?? DecodeAndCache(7964, 203839, 26);
    public static string StringAt7965() => CachedStrings[7965] ?? DecodeAndCache(7965, 203865, 25);
    public static string StringAt7966() => CachedStrings[7966] ?? DecodeAndCache(7966, 203890, 33);
    public static string StringAt7967() => CachedStrings[7967] ?? DecodeAndCache(7967, 203923, 16);
    public static string StringAt7968() => CachedStrings[7968] ?? DecodeAndCache(7968, 203939, 13);
    public static string StringAt7969() => CachedStrings[7969] ?? DecodeAndCache(7969, 203952, 21);
    public static string StringAt7970() => CachedStrings[7970] ?? DecodeAndCache(7970, 203973, 22);
    public static string StringAt7971() => CachedStrings[7971] ?? DecodeAndCache(7971, 203995, 18);
    public static string StringAt7972() => CachedStrings[7972] ?? DecodeAndCache(7972, 204013, 22);
    public static string StringAt7973() => CachedStrings[7973] ?? DecodeAndCache(7973, 204035, 24);
    public static string StringAt7974() => CachedStrings[7974] ?? DecodeAndCache(7974, 204059, 22);
    /// <summary>
    /// From slot 7975 to slot 7997 every third argument lies between 6 and 10, so twenty-three
    /// accessors together cover only 204081 to 204273. That is 192 positions, averaging just over 8
    /// per slot.
    /// </summary>
    public static string StringAt7975() => CachedStrings[7975] ?? DecodeAndCache(7975, 204081, 6);
    public static string StringAt7976() => CachedStrings[7976] ?? DecodeAndCache(7976, 204087, 7);
    public static string StringAt7977() => CachedStrings[7977] ?? DecodeAndCache(7977, 204094, 8);
    public static string StringAt7978() => CachedStrings[7978] ?? DecodeAndCache(7978, 204102, 8);
    public static string StringAt7979() => CachedStrings[7979] ?? DecodeAndCache(7979, 204110, 9);
    public static string StringAt7980() => CachedStrings[7980] ?? DecodeAndCache(7980, 204119, 8);
    public static string StringAt7981() => CachedStrings[7981] ?? DecodeAndCache(7981, 204127, 9);
    public static string StringAt7982() => CachedStrings[7982] ?? DecodeAndCache(7982, 204136, 8);
    public static string StringAt7983() => CachedStrings[7983] ?? DecodeAndCache(7983, 204144, 9);
    public static string StringAt7984() => CachedStrings[7984] ?? DecodeAndCache(7984, 204153, 6);
    public static string StringAt7985() => CachedStrings[7985] ?? DecodeAndCache(7985, 204159, 10);
    public static string StringAt7986() => CachedStrings[7986] ?? DecodeAndCache(7986, 204169, 6);
    public static string StringAt7987() => CachedStrings[7987] ?? DecodeAndCache(7987, 204175, 10);
    public static string StringAt7988() => CachedStrings[7988] ?? DecodeAndCache(7988, 204185, 8);
    public static string StringAt7989() => CachedStrings[7989] ?? DecodeAndCache(7989, 204193, 8);
    public static string StringAt7990() => CachedStrings[7990] ?? DecodeAndCache(7990, 204201, 8);
    public static string StringAt7991() => CachedStrings[7991] ?? DecodeAndCache(7991, 204209, 9);
    public static string StringAt7992() => CachedStrings[7992] ?? DecodeAndCache(7992, 204218, 8);
    public static string StringAt7993() => CachedStrings[7993] ?? DecodeAndCache(7993, 204226, 9);
    public static string StringAt7994() => CachedStrings[7994] ?? DecodeAndCache(7994, 204235, 9);
    public static string StringAt7995() => CachedStrings[7995] ?? DecodeAndCache(7995, 204244, 10);
    public static string StringAt7996() => CachedStrings[7996] ?? DecodeAndCache(7996, 204254, 9);
    public static string StringAt7997() => CachedStrings[7997] ?? DecodeAndCache(7997, 204263, 10);
    /// <summary>
    /// Slots 7998 and 7999 break out of the short run with 78 and 94. The 7999 accessor's span ends
    /// at 204351 + 94 = 204445, where slot 8000 begins.
    /// </summary>
    public static string StringAt7998() => CachedStrings[7998] ?? DecodeAndCache(7998, 204273, 78);
    public static string StringAt7999() => CachedStrings[7999] ?? DecodeAndCache(7999, 204351, 94);
    /// <summary>
    /// Slots 8000 and 8001 both pass 44, so their starts differ by exactly 44: 204445 and 204489.
    /// </summary>
    public static string StringAt8000() => CachedStrings[8000] ?? DecodeAndCache(8000, 204445, 44);
    public static string StringAt8001() => CachedStrings[8001] ?? DecodeAndCache(8001, 204489, 44);
    public static string StringAt8002() => CachedStrings[8002] ?? DecodeAndCache(8002, 204533, 48);
    public static string StringAt8003() => CachedStrings[8003] ?? DecodeAndCache(8003, 204581, 60);
    public static string StringAt8004() => CachedStrings[8004] ?? DecodeAndCache(8004, 204641, 52);
    public static string StringAt8005() => CachedStrings[8005] ?? DecodeAndCache(8005, 204693, 69);
    public static string StringAt8006() => CachedStrings[8006] ?? DecodeAndCache(8006, 204762, 15);
    public static string StringAt8007() => CachedStrings[8007] ?? DecodeAndCache(8007, 204777, 17);
    public static string StringAt8008() => CachedStrings[8008] ?? DecodeAndCache(8008, 204794, 21);
    public static string StringAt8009() => CachedStrings[8009] ?? DecodeAndCache(8009, 204815, 23);
    public static string StringAt8010() => CachedStrings[8010] ?? DecodeAndCache(8010, 204838, 15);
    public static string StringAt8011() => CachedStrings[8011] ?? DecodeAndCache(8011, 204853, 18);
    public static string StringAt8012() => CachedStrings[8012] ?? DecodeAndCache(8012, 204871, 16);
    public static string StringAt8013() => CachedStrings[8013] ?? DecodeAndCache(8013, 204887, 17);
    public static string StringAt8014() => CachedStrings[8014] ?? DecodeAndCache(8014, 204904, 21);
    public static string StringAt8015() => CachedStrings[8015] ?? DecodeAndCache(8015, 204925, 29);
    public static string StringAt8016() => CachedStrings[8016] ?? DecodeAndCache(8016, 204954, 18);
    public static string StringAt8017() => CachedStrings[8017] ?? DecodeAndCache(8017, 204972, 24);
    public static string StringAt8018() => CachedStrings[8018] ?? DecodeAndCache(8018, 204996, 24);
    public static string StringAt8019() => CachedStrings[8019] ?? DecodeAndCache(8019, 205020, 30);
    public static string StringAt8020() => CachedStrings[8020] ?? DecodeAndCache(8020, 205050, 51);
    /// <summary>
    /// From slot 8020 to slot 8030 most third arguments fall between 45 and 75, so each step in the
    /// second argument is correspondingly wide. For example, slot 8022 goes from 205164 to 205239.
    /// </summary>
    public static string StringAt8021() => CachedStrings[8021] ?? DecodeAndCache(8021, 205101, 63);
    public static string StringAt8022() => CachedStrings[8022] ?? DecodeAndCache(8022, 205164, 75);
    public static string StringAt8023() => CachedStrings[8023] ?? DecodeAndCache(8023, 205239, 45);
    public static string StringAt8024() => CachedStrings[8024] ?? DecodeAndCache(8024, 205284, 54);
    public static string StringAt8025() => CachedStrings[8025] ?? DecodeAndCache(8025, 205338, 36);
    public static string StringAt8026() => CachedStrings[8026] ?? DecodeAndCache(8026, 205374, 50);
    public static string StringAt8027() => CachedStrings[8027] ?? DecodeAndCache(8027, 205424, 45);
    public static string StringAt8028() => CachedStrings[8028] ?? DecodeAndCache(8028, 205469, 58);
    public static string StringAt8029() => CachedStrings[8029] ?? DecodeAndCache(8029, 205527, 56);
    public static string StringAt8030() => CachedStrings[8030] ?? DecodeAndCache(8030, 205583, 63);
    public static string StringAt8031() => CachedStrings[8031] ?? DecodeAndCache(8031, 205646, 27);
    public static string StringAt8032() => CachedStrings[8032] ?? DecodeAndCache(8032, 205673, 33);
    public static string StringAt8033() => CachedStrings[8033] ?? DecodeAndCache(8033, 205706, 36);
    public static string StringAt8034() => CachedStrings[8034] ?? DecodeAndCache(8034, 205742, 52);
    public static string StringAt8035() => CachedStrings[8035] ?? DecodeAndCache(8035, 205794, 25);
    public static string StringAt8036() => CachedStrings[8036] ?? DecodeAndCache(8036, 205819, 33);
    public static string StringAt8037() => CachedStrings[8037] ?? DecodeAndCache(8037, 205852, 35);
    public static string StringAt8038() => CachedStrings[8038] ?? DecodeAndCache(8038, 205887, 41);
    public static string StringAt8039() => CachedStrings[8039] ?? DecodeAndCache(8039, 205928, 39);
    public static string StringAt8040() => CachedStrings[8040] ?? DecodeAndCache(8040, 205967, 45);
    public static string StringAt8041() => CachedStrings[8041] ?? DecodeAndCache(8041, 206012, 38);
    public static string StringAt8042() => CachedStrings[8042] ?? DecodeAndCache(8042, 206050, 53);
    public static string StringAt8043() => CachedStrings[8043] ?? DecodeAndCache(8043, 206103, 29);
    public static string StringAt8044() => CachedStrings[8044] ?? DecodeAndCache(8044, 206132, 31);
    public static string StringAt8045() => CachedStrings[8045] ?? DecodeAndCache(8045, 206163, 18);
    public static string StringAt8046() => CachedStrings[8046] ?? DecodeAndCache(8046, 206181, 14);
    public static string StringAt8047() => CachedStrings[8047] ?? DecodeAndCache(8047, 206195, 6);
    /// <summary>
    /// Slot 8048 passes 3, the smallest third argument in this range, moving the position only from
    /// 206201 to 206204. Slots 8050 and 8103 pass 5 and slot 8131 passes 4.
    /// </summary>
    public static string StringAt8048() => CachedStrings[8048] ?? DecodeAndCache(8048, 206201, 3);
    public static string StringAt8049() => CachedStrings[8049] ?? DecodeAndCache(8049, 206204, 6);
    public static string StringAt8050() => CachedStrings[8050] ?? DecodeAndCache(8050, 206210, 5);
    public static string StringAt8051() => CachedStrings[8051] ?? DecodeAndCache(8051, 206215, 15);
    public static string StringAt8052() => CachedStrings[8052] ?? DecodeAndCache(8052, 206230, 15);
    public static string StringAt8053() => CachedStrings[8053] ?? DecodeAndCache(8053, 206245, 12);
    public static string StringAt8054() => CachedStrings[8054] ?? DecodeAndCache(8054, 206257, 12);
    public static string StringAt8055() => CachedStrings[8055] ?? DecodeAndCache(8055, 206269, 12);
    public static string StringAt8056() => CachedStrings[8056] ?? DecodeAndCache(8056, 206281, 11);
    public static string StringAt8057() => CachedStrings[8057] ?? DecodeAndCache(8057, 206292, 15);
    public static string StringAt8058() => CachedStrings[8058] ?? DecodeAndCache(8058, 206307, 14);
    public static string StringAt8059() => CachedStrings[8059] ?? DecodeAndCache(8059, 206321, 27);
    public static string StringAt8060() => CachedStrings[8060] ?? DecodeAndCache(8060, 206348, 29);
    public static string StringAt8061() => CachedStrings[8061] ?? DecodeAndCache(8061, 206377, 27);
    public static string StringAt8062() => CachedStrings[8062] ?? DecodeAndCache(8062, 206404, 22);
    public static string StringAt8063() => CachedStrings[8063] ?? DecodeAndCache(8063, 206426, 12);
    public static string StringAt8064() => CachedStrings[8064] ?? DecodeAndCache(8064, 206438, 14);
    public static string StringAt8065() => CachedStrings[8065] ?? DecodeAndCache(8065, 206452, 10);
    public static string StringAt8066() => CachedStrings[8066] ?? DecodeAndCache(8066, 206462, 10);
    public static string StringAt8067() => CachedStrings[8067] ?? DecodeAndCache(8067, 206472, 11);
    public static string StringAt8068() => CachedStrings[8068] ?? DecodeAndCache(8068, 206483, 15);
    public static string StringAt8069() => CachedStrings[8069] ?? DecodeAndCache(8069, 206498, 21);
    public static string StringAt8070() => CachedStrings[8070] ?? DecodeAndCache(8070, 206519, 12);
    public static string StringAt8071() => CachedStrings[8071] ?? DecodeAndCache(8071, 206531, 13);
    /// <summary>
    /// Slot 8072 passes 6, and slots 8073 and 8074 each pass 8. The position goes 206544 → 206550 →
    /// 206558 → 206566.
    /// </summary>
    public static string StringAt8072() => CachedStrings[8072] ?? DecodeAndCache(8072, 206544, 6);
    public static string StringAt8073() => CachedStrings[8073] ?? DecodeAndCache(8073, 206550, 8);
    public static string StringAt8074() => CachedStrings[8074] ?? DecodeAndCache(8074, 206558, 8);
    public static string StringAt8075() => CachedStrings[8075] ?? DecodeAndCache(8075, 206566, 12);
    public static string StringAt8076() => CachedStrings[8076] ?? DecodeAndCache(8076, 206578, 12);
    public static string StringAt8077() => CachedStrings[8077] ?? DecodeAndCache(8077, 206590, 12);
    public static string StringAt8078() => CachedStrings[8078] ?? DecodeAndCache(8078, 206602, 18);
    public static string StringAt8079() => CachedStrings[8079] ?? DecodeAndCache(8079, 206620, 19);
    public static string StringAt8080() => CachedStrings[8080] ?? DecodeAndCache(8080, 206639, 27);
    public static string StringAt8081() => CachedStrings[8081] ?? DecodeAndCache(8081, 206666, 24);
    public static string StringAt8082() => CachedStrings[8082] ?? DecodeAndCache(8082, 206690, 24);
    public static string StringAt8083() => CachedStrings[8083] ?? DecodeAndCache(8083, 206714, 21);
    public static string StringAt8084() => CachedStrings[8084] ?? DecodeAndCache(8084, 206735, 34);
    public static string StringAt8085() => CachedStrings[8085] ?? DecodeAndCache(8085, 206769, 36);
    public static string StringAt8086() => CachedStrings[8086] ?? DecodeAndCache(8086, 206805, 43);
    public static string StringAt8087() => CachedStrings[8087] ?? DecodeAndCache(8087, 206848, 43);
    public static string StringAt8088() => CachedStrings[8088] ?? DecodeAndCache(8088, 206891, 39);
    public static string StringAt8089() => CachedStrings[8089] ?? DecodeAndCache(8089, 206930, 37);
    public static string StringAt8090() => CachedStrings[8090] ?? DecodeAndCache(8090, 206967, 23);
    public static string StringAt8091() => CachedStrings[8091] ?? DecodeAndCache(8091, 206990, 28);
    public static string StringAt8092() => CachedStrings[8092] ?? DecodeAndCache(8092, 207018, 57);
    public static string StringAt8093() => CachedStrings[8093] ?? DecodeAndCache(8093, 207075, 64);
    public static string StringAt8094() => CachedStrings[8094] ?? DecodeAndCache(8094, 207139, 39);
    public static string StringAt8095() => CachedStrings[8095] ?? DecodeAndCache(8095, 207178, 40);
    public static string StringAt8096() => CachedStrings[8096] ?? DecodeAndCache(8096, 207218, 24);
    public static string StringAt8097() => CachedStrings[8097] ?? DecodeAndCache(8097, 207242, 22);
    public static string StringAt8098() => CachedStrings[8098] ?? DecodeAndCache(8098, 207264, 9);
    public static string StringAt8099() => CachedStrings[8099] ?? DecodeAndCache(8099, 207273, 7);
    public static string StringAt8100() => CachedStrings[8100] ?? DecodeAndCache(8100, 207280, 27);
    public static string StringAt8101() => CachedStrings[8101] ?? DecodeAndCache(8101, 207307, 23);
    public static string StringAt8102() => CachedStrings[8102] ?? DecodeAndCache(8102, 207330, 9);
    /// <summary>
    /// Slot 8103 passes 5, taking 207339 to 207344, and slot 8104 then adds 26 to reach 207370.
    /// </summary>
    public static string StringAt8103() => CachedStrings[8103] ?? DecodeAndCache(8103, 207339, 5);
    public static string StringAt8104() => CachedStrings[8104] ?? DecodeAndCache(8104, 207344, 26);
    public static string StringAt8105() => CachedStrings[8105] ?? DecodeAndCache(8105, 207370, 23);
    public static string StringAt8106() => CachedStrings[8106] ?? DecodeAndCache(8106, 207393, 43);
    public static string StringAt8107() => CachedStrings[8107] ?? DecodeAndCache(8107, 207436, 38);
    public static string StringAt8108() => CachedStrings[8108] ?? DecodeAndCache(8108, 207474, 20);
    public static string StringAt8109() => CachedStrings[8109] ?? DecodeAndCache(8109, 207494, 21);
    public static string StringAt8110() => CachedStrings[8110] ?? DecodeAndCache(8110, 207515, 36);
    public static string StringAt8111() => CachedStrings[8111] ?? DecodeAndCache(8111, 207551, 42);
    public static string StringAt8112() => CachedStrings[8112] ?? DecodeAndCache(8112, 207593, 38);
    public static string StringAt8113() => CachedStrings[8113] ?? DecodeAndCache(8113, 207631, 34);
    public static string StringAt8114() => CachedStrings[8114] ?? DecodeAndCache(8114, 207665, 9);
    public static string StringAt8115() => CachedStrings[8115] ?? DecodeAndCache(8115, 207674, 7);
    public static string StringAt8116() => CachedStrings[8116] ?? DecodeAndCache(8116, 207681, 21);
    public static string StringAt8117() => CachedStrings[8117] ?? DecodeAndCache(8117, 207702, 27);
    /// <summary>
    /// Slots 8118 to 8127 form a block of larger values between 51 and 87. The position runs from
    /// 207729 to 208429, covering 700 positions across ten accessors.
    /// </summary>
    public static string StringAt8118() => CachedStrings[8118] ?? DecodeAndCache(8118, 207729, 69);
    public static string StringAt8119() => CachedStrings[8119] ?? DecodeAndCache(8119, 207798, 87);
    public static string StringAt8120() => CachedStrings[8120] ?? DecodeAndCache(8120, 207885, 69);
    public static string StringAt8121() => CachedStrings[8121] ?? DecodeAndCache(8121, 207954, 84);
    public static string StringAt8122() => CachedStrings[8122] ?? DecodeAndCache(8122, 208038, 63);
    public static string StringAt8123() => CachedStrings[8123] ?? DecodeAndCache(8123, 208101, 83);
    public static string StringAt8124() => CachedStrings[8124] ?? DecodeAndCache(8124, 208184, 51);
    public static string StringAt8125() => CachedStrings[8125] ?? DecodeAndCache(8125, 208235, 68);
    public static string StringAt8126() => CachedStrings[8126] ?? DecodeAndCache(8126, 208303, 57);
    public static string StringAt8127() => CachedStrings[8127] ?? DecodeAndCache(8127, 208360, 69);
    public static string StringAt8128() => CachedStrings[8128] ?? DecodeAndCache(8128, 208429, 12);
    public static string StringAt8129() => CachedStrings[8129] ?? DecodeAndCache(8129, 208441, 14);
    public static string StringAt8130() => CachedStrings[8130] ?? DecodeAndCache(8130, 208455, 6);
    /// <summary>
    /// Slot 8131 passes 4, moving the position from 208461 to 208465.
    /// </summary>
    public static string StringAt8131() => CachedStrings[8131] ?? DecodeAndCache(8131, 208461, 4);
    public static string StringAt8132() => CachedStrings[8132] ?? DecodeAndCache(8132, 208465, 18);
    public static string StringAt8133() => CachedStrings[8133] ?? DecodeAndCache(8133, 208483, 21);
    public static string StringAt8134() => CachedStrings[8134] ?? DecodeAndCache(8134, 208504, 18);
    public static string StringAt8135() => CachedStrings[8135] ?? DecodeAndCache(8135, 208522, 23);
    public static string StringAt8136() => CachedStrings[8136] ?? DecodeAndCache(8136, 208545, 12);
    public static string StringAt8137() => CachedStrings[8137] ?? DecodeAndCache(8137, 208557, 10);
    public static string StringAt8138() => CachedStrings[8138] ?? DecodeAndCache(8138, 208567, 15);
    public static string StringAt8139() => CachedStrings[8139] ?? DecodeAndCache(8139, 208582, 11);
    public static string StringAt8140() => CachedStrings[8140] ?? DecodeAndCache(8140, 208593, 15);
    public static string StringAt8141() => CachedStrings[8141] ?? DecodeAndCache(8141, 208608, 12);
    public static string StringAt8142() => CachedStrings[8142] ?? DecodeAndCache(8142, 208620, 16);
    public static string StringAt8143() => CachedStrings[8143] ?? DecodeAndCache(8143, 208636, 13);
    public static string StringAt8144() => CachedStrings[8144] ?? DecodeAndCache(8144, 208649, 12);
    public static string StringAt8145() => CachedStrings[8145] ?? DecodeAndCache(8145, 208661, 11);
    /// <summary>
    /// Slot 8146 is the last accessor in the file. Its call ends the span at 208672 + 15 = 208687.
    /// Whatever CachedStrings is, it must accept index 8146 for this lookup to run. Because the
    /// class is internal, these public accessors are reachable only from within the same assembly.
    /// </summary>
    public static string StringAt8146() => CachedStrings[8146] ?? DecodeAndCache(8146, 208672, 15);
}
