/*
 * Returns the text for slots 6546 through 6865 of the string table, one public static accessor per
 * slot. Each accessor first reads its own element of CachedStrings and returns it if it is
 * non-null. Otherwise it calls DecodeAndCache with the slot number and two integers, and returns
 * that result unchanged. Within each method the slot number appears twice, once as the array index
 * and once as the first argument. Across the traced neighbours, each call's second argument equals
 * the previous call's second argument plus the previous call's third argument.
 */
namespace Localization
{
    internal partial class StringTable
    {
        /// <summary>
        /// All accessors in this class read CachedStrings with a constant index. So CachedStrings
        /// must be non-null and hold at least 6866 elements here, or the read throws before
        /// DecodeAndCache is reached.
        /// </summary>
        public static string GetString6546()
        {
            // The ?? operator evaluates DecodeAndCache only when CachedStrings[6546] is null. A
            // non-null value, including an empty string, is returned with no call at all. Trace:
            // 176702 + 40 = 176742, which is the second argument used by slot 6547.
            return CachedStrings[6546] ?? DecodeAndCache(6546, 176702, 40);
        }
        public static string GetString6547()
        {
            // Slot 6547 passes a third argument of 7. 176742 + 7 = 176749 is the second argument
            // of slot 6548, so the running sum holds from 6546 through 6548.
            return CachedStrings[6547] ?? DecodeAndCache(6547, 176742, 7);
        }
        public static string GetString6548()
        {
            // Slot 6548 uses 176749 and 20. 176749 + 20 = 176769 matches slot 6549's second
            // argument.
            return CachedStrings[6548] ?? DecodeAndCache(6548, 176749, 20);
        }
        public static string GetString6549()
        {
            // If DecodeAndCache returns null, that null is passed straight to the caller. Each
            // later call then reads null again and calls DecodeAndCache again, unless the slot has
            // been filled by then.
            return CachedStrings[6549] ?? DecodeAndCache(6549, 176769, 13);
        }
        public static string GetString6550()
        {
            // Slot 6550 passes 42. 176782 + 42 = 176824 becomes slot 6551's second argument.
            return CachedStrings[6550] ?? DecodeAndCache(6550, 176782, 42);
        }
        public static string GetString6551()
        {
            return CachedStrings[6551] ?? DecodeAndCache(6551, 176824, 14);
        }
        /// <summary>
        /// The first argument to DecodeAndCache must match the array index read on the same line.
        /// If the two are edited apart, the null check and the call refer to different slots.
        /// </summary>
        public static string GetString6552()
        {
            // Slot 6552 has one of the larger third arguments in this range, at 100. 176838 + 100
            // = 176938, which slot 6553 uses as its second argument.
            return CachedStrings[6552] ?? DecodeAndCache(6552, 176838, 100);
        }
        public static string GetString6553()
        {
            return CachedStrings[6553] ?? DecodeAndCache(6553, 176938, 14);
        }
        public static string GetString6554()
        {
            // Slots 6554 and 6547 both pass a third argument of 7 but different second arguments.
            // Equal third arguments do not share a second argument here.
            return CachedStrings[6554] ?? DecodeAndCache(6554, 176952, 7);
        }
        public static string GetString6555()
        {
            return CachedStrings[6555] ?? DecodeAndCache(6555, 176959, 14);
        }
        /// <summary>
        /// Slots 6556 and 6557 both pass 16. Their second arguments 176973 and 176989 differ by
        /// exactly 16.
        /// </summary>
        public static string GetString6556()
        {
            return CachedStrings[6556] ?? DecodeAndCache(6556, 176973, 16);
        }
        public static string GetString6557()
        {
            return CachedStrings[6557] ?? DecodeAndCache(6557, 176989, 16);
        }
        public static string GetString6558()
        {
            // 177005 + 9 = 177014, which matches slot 6559's second argument.
            return CachedStrings[6558] ?? DecodeAndCache(6558, 177005, 9);
        }
        public static string GetString6559()
        {
            return CachedStrings[6559] ?? DecodeAndCache(6559, 177014, 20);
        }
        /// <summary>
        /// Slot 6560 passes 44. 177034 + 44 = 177078 feeds slot 6561.
        /// </summary>
        public static string GetString6560()
        {
            return CachedStrings[6560] ?? DecodeAndCache(6560, 177034, 44);
        }
        /// <summary>
        /// Two callers that read a null slot at the same time will each call DecodeAndCache. The ??
        /// expression gives no mutual exclusion between them.
        /// </summary>
        public static string GetString6561()
        {
            return CachedStrings[6561] ?? DecodeAndCache(6561, 177078, 14);
        }
        public static string GetString6562()
        {
            return CachedStrings[6562] ?? DecodeAndCache(6562, 177092, 24);
        }
        public static string GetString6563()
        {
            // Slot 6563: 177116 + 35 = 177151, which is slot 6564's second argument.
            return CachedStrings[6563] ?? DecodeAndCache(6563, 177116, 35);
        }
        public static string GetString6564()
        {
            // Slot 6564: 177151 + 46 = 177197. Slot 6565 then adds 44 to reach 177241 for slot
            // 6566.
            return CachedStrings[6564] ?? DecodeAndCache(6564, 177151, 46);
        }
        public static string GetString6565()
        {
            return CachedStrings[6565] ?? DecodeAndCache(6565, 177197, 44);
        }
        public static string GetString6566()
        {
            return CachedStrings[6566] ?? DecodeAndCache(6566, 177241, 10);
        }
        public static string GetString6567()
        {
            // Slot 6567 passes 43. 177251 + 43 = 177294 is slot 6568's second argument.
            return CachedStrings[6567] ?? DecodeAndCache(6567, 177251, 43);
        }
        public static string GetString6568()
        {
            return CachedStrings[6568] ?? DecodeAndCache(6568, 177294, 23);
        }
        public static string GetString6569()
        {
            return CachedStrings[6569] ?? DecodeAndCache(6569, 177317, 18);
        }
        public static string GetString6570()
        {
            return CachedStrings[6570] ?? DecodeAndCache(6570, 177335, 11);
        }
        /// <summary>
        /// The method takes no parameters. The slot it serves is fixed by the constant 6571 that
        /// appears twice in its body.
        /// </summary>
        public static string GetString6571()
        {
            return CachedStrings[6571] ?? DecodeAndCache(6571, 177346, 15);
        }
        public static string GetString6572()
        {
            // Slot 6572: 177361 + 31 = 177392, used by slot 6573.
            return CachedStrings[6572] ?? DecodeAndCache(6572, 177361, 31);
        }
        public static string GetString6573()
        {
            return CachedStrings[6573] ?? DecodeAndCache(6573, 177392, 17);
        }
        public static string GetString6574()
        {
            // Slot 6574 passes 60. 177409 + 60 = 177469 becomes slot 6575's second argument.
            return CachedStrings[6574] ?? DecodeAndCache(6574, 177409, 60);
        }
        public static string GetString6575()
        {
            return CachedStrings[6575] ?? DecodeAndCache(6575, 177469, 14);
        }
        /// <summary>
        /// Slots 6575 and 6576 both pass 14. Their second arguments step from 177469 to 177483, a
        /// difference of 14.
        /// </summary>
        public static string GetString6576()
        {
            return CachedStrings[6576] ?? DecodeAndCache(6576, 177483, 14);
        }
        public static string GetString6577()
        {
            return CachedStrings[6577] ?? DecodeAndCache(6577, 177497, 24);
        }
        public static string GetString6578()
        {
            return CachedStrings[6578] ?? DecodeAndCache(6578, 177521, 22);
        }
        public static string GetString6579()
        {
            // Slot 6579: 177543 + 30 = 177573, matching slot 6580.
            return CachedStrings[6579] ?? DecodeAndCache(6579, 177543, 30);
        }
        public static string GetString6580()
        {
            return CachedStrings[6580] ?? DecodeAndCache(6580, 177573, 18);
        }
        public static string GetString6581()
        {
            // Slot 6581: 177591 + 38 = 177629, matching slot 6582. Changing a third argument here
            // without moving every later second argument by the same amount would break the
            // running sum.
            return CachedStrings[6581] ?? DecodeAndCache(6581, 177591, 38);
        }
        public static string GetString6582()
        {
            return CachedStrings[6582] ?? DecodeAndCache(6582, 177629, 18);
        }
        public static string GetString6583()
        {
            // Slot 6583 passes 39. 177647 + 39 = 177686 feeds slot 6584.
            return CachedStrings[6583] ?? DecodeAndCache(6583, 177647, 39);
        }
        public static string GetString6584()
        {
            return CachedStrings[6584] ?? DecodeAndCache(6584, 177686, 23);
        }
        public static string GetString6585()
        {
            return CachedStrings[6585] ?? DecodeAndCache(6585, 177709, 18);
        }
        /// <summary>
        /// Slots 6585 and 6586 both pass 18, from 177709 and 177727 respectively.
        /// </summary>
        public static string GetString6586()
        {
            return CachedStrings[6586] ?? DecodeAndCache(6586, 177727, 18);
        }
        public static string GetString6587()
        {
            return CachedStrings[6587] ?? DecodeAndCache(6587, 177745, 23);
        }
        public static string GetString6588()
        {
            // Slots 6587 and 6588 both pass 23. Their second arguments 177745 and 177768 differ by
            // 23.
            return CachedStrings[6588] ?? DecodeAndCache(6588, 177768, 23);
        }
        public static string GetString6589()
        {
            return CachedStrings[6589] ?? DecodeAndCache(6589, 177791, 20);
        }
        public static string GetString6590()
        {
            return CachedStrings[6590] ?? DecodeAndCache(6590, 177811, 20);
        }
        public static string GetString6591()
        {
            // Slot 6591: 177831 + 37 = 177868, which is slot 6592's second argument.
            return CachedStrings[6591] ?? DecodeAndCache(6591, 177831, 37);
        }
        public static string GetString6592()
        {
            // Slot 6592: 177868 + 26 = 177894. Slot 6593 adds 28 to reach 177922.
            return CachedStrings[6592] ?? DecodeAndCache(6592, 177868, 26);
        }
        public static string GetString6593()
        {
            return CachedStrings[6593] ?? DecodeAndCache(6593, 177894, 28);
        }
        public static string GetString6594()
        {
            return CachedStrings[6594] ?? DecodeAndCache(6594, 177922, 25);
        }
        public static string GetString6595()
        {
            // Slot 6595: 177947 + 28 = 177975, matching slot 6596.
            return CachedStrings[6595] ?? DecodeAndCache(6595, 177947, 28);
        }
        public static string GetString6596()
        {
            return CachedStrings[6596] ?? DecodeAndCache(6596, 177975, 20);
        }
        public static string GetString6597()
        {
            return CachedStrings[6597] ?? DecodeAndCache(6597, 177995, 14);
        }
        public static string GetString6598()
        {
            // Slot 6598 passes 12. 178009 + 12 = 178021 becomes slot 6599's second argument.
            return CachedStrings[6598] ?? DecodeAndCache(6598, 178009, 12);
        }
        public static string GetString6599()
        {
            return CachedStrings[6599] ?? DecodeAndCache(6599, 178021, 17);
        }
        public static string GetString6600()
        {
            return CachedStrings[6600] ?? DecodeAndCache(6600, 178038, 16);
        }
        /// <summary>
        /// The result of a null read is whatever DecodeAndCache returns. This method adds no check
        /// or fallback of its own.
        /// </summary>
        public static string GetString6601()
        {
            return CachedStrings[6601] ?? DecodeAndCache(6601, 178054, 17);
        }
        public static string GetString6602()
        {
            return CachedStrings[6602] ?? DecodeAndCache(6602, 178071, 16);
        }
        public static string GetString6603()
        {
            return CachedStrings[6603] ?? DecodeAndCache(6603, 178087, 26);
        }
        public static string GetString6604()
        {
            // Slot 6604 passes 32. 178113 + 32 = 178145 matches slot 6605.
            return CachedStrings[6604] ?? DecodeAndCache(6604, 178113, 32);
        }
        public static string GetString6605()
        {
            return CachedStrings[6605] ?? DecodeAndCache(6605, 178145, 23);
        }
        public static string GetString6606()
        {
            return CachedStrings[6606] ?? DecodeAndCache(6606, 178168, 16);
        }
        public static string GetString6607()
        {
            // Slot 6607: 178184 + 26 = 178210. Slot 6608 then adds 23 to reach 178233.
            return CachedStrings[6607] ?? DecodeAndCache(6607, 178184, 26);
        }
        public static string GetString6608()
        {
            return CachedStrings[6608] ?? DecodeAndCache(6608, 178210, 23);
        }
        public static string GetString6609()
        {
            return CachedStrings[6609] ?? DecodeAndCache(6609, 178233, 26);
        }
        /// <summary>
        /// Slots 6609, 6610 and 6611 each pass 26. Their second arguments run 178233, 178259 and
        /// 178285, each 26 apart.
        /// </summary>
        public static string GetString6610()
        {
            return CachedStrings[6610] ?? DecodeAndCache(6610, 178259, 26);
        }
        public static string GetString6611()
        {
            return CachedStrings[6611] ?? DecodeAndCache(6611, 178285, 26);
        }
        public static string GetString6612()
        {
            // Slots 6612 and 6613 both pass 27. 178311 + 27 = 178338, then 178338 + 27 = 178365.
            return CachedStrings[6612] ?? DecodeAndCache(6612, 178311, 27);
        }
        public static string GetString6613()
        {
            return CachedStrings[6613] ?? DecodeAndCache(6613, 178338, 27);
        }
        public static string GetString6614()
        {
            return CachedStrings[6614] ?? DecodeAndCache(6614, 178365, 26);
        }
        public static string GetString6615()
        {
            // Slots 6615 and 6616 both pass 28. 178391 + 28 = 178419, then 178419 + 28 = 178447.
            return CachedStrings[6615] ?? DecodeAndCache(6615, 178391, 28);
        }
        public static string GetString6616()
        {
            return CachedStrings[6616] ?? DecodeAndCache(6616, 178419, 28);
        }
        public static string GetString6617()
        {
            return CachedStrings[6617] ?? DecodeAndCache(6617, 178447, 26);
        }
        public static string GetString6618()
        {
            return CachedStrings[6618] ?? DecodeAndCache(6618, 178473, 23);
        }
        public static string GetString6619()
        {
            // Slot 6619 passes 18. 178496 + 18 = 178514 becomes slot 6620's second argument.
            return CachedStrings[6619] ?? DecodeAndCache(6619, 178496, 18);
        }
        public static string GetString6620()
        {
            // Slot 6620: 178514 + 19 = 178533, matching slot 6621.
            return CachedStrings[6620] ?? DecodeAndCache(6620, 178514, 19);
        }
        public static string GetString6621()
        {
            return CachedStrings[6621] ?? DecodeAndCache(6621, 178533, 26);
        }
        public static string GetString6622()
        {
            // Slots 6621 and 6622 both pass 26. 178533 + 26 = 178559, and 178559 + 26 = 178585 for
            // slot 6623.
            return CachedStrings[6622] ?? DecodeAndCache(6622, 178559, 26);
        }
        public static string GetString6623()
        {
            return CachedStrings[6623] ?? DecodeAndCache(6623, 178585, 17);
        }
        public static string GetString6624()
        {
            return CachedStrings[6624] ?? DecodeAndCache(6624, 178602, 12);
        }
        public static string GetString6625()
        {
            // Slot 6625: 178614 + 15 = 178629, matching slot 6626.
            return CachedStrings[6625] ?? DecodeAndCache(6625, 178614, 15);
        }
        public static string GetString6626()
        {
            return CachedStrings[6626] ?? DecodeAndCache(6626, 178629, 25);
        }
        public static string GetString6627()
        {
            return CachedStrings[6627] ?? DecodeAndCache(6627, 178654, 14);
        }
        public static string GetString6628()
        {
            // A repeated call after a non-null read never reaches DecodeAndCache. Only the array
            // element is read.
            return CachedStrings[6628] ?? DecodeAndCache(6628, 178668, 16);
        }
        public static string GetString6629()
        {
            return CachedStrings[6629] ?? DecodeAndCache(6629, 178684, 22);
        }
        public static string GetString6630()
        {
            return CachedStrings[6630] ?? DecodeAndCache(6630, 178706, 17);
        }
        public static string GetString6631()
        {
            return CachedStrings[6631] ?? DecodeAndCache(6631, 178723, 20);
        }
        public static string GetString6632()
        {
            // Slot 6632: 178743 + 25 = 178768, which is slot 6633's second argument.
            return CachedStrings[6632] ?? DecodeAndCache(6632, 178743, 25);
        }
        public static string GetString6633()
        {
            return CachedStrings[6633] ?? DecodeAndCache(6633, 178768, 24);
        }
        public static string GetString6634()
        {
            return CachedStrings[6634] ?? DecodeAndCache(6634, 178792, 14);
        }
        public static string GetString6635()
        {
            return CachedStrings[6635] ?? DecodeAndCache(6635, 178806, 17);
        }
        public static string GetString6636()
        {
            return CachedStrings[6636] ?? DecodeAndCache(6636, 178823, 14);
        }
        public static string GetString6637()
        {
            // Slot 6637 passes 32. 178837 + 32 = 178869 feeds slot 6638.
            return CachedStrings[6637] ?? DecodeAndCache(6637, 178837, 32);
        }
        public static string GetString6638()
        {
            return CachedStrings[6638] ?? DecodeAndCache(6638, 178869, 11);
        }
        public static string GetString6639()
        {
            // Slot 6639 passes 108, one of the largest third arguments in this range. 178880 + 108
            // = 178988, which slot 6640 uses.
            return CachedStrings[6639] ?? DecodeAndCache(6639, 178880, 108);
        }
        public static string GetString6640()
        {
            // Slot 6640: 178988 + 35 = 179023, matching slot 6641.
            return CachedStrings[6640] ?? DecodeAndCache(6640, 178988, 35);
        }
        public static string GetString6641()
        {
            return CachedStrings[6641] ?? DecodeAndCache(6641, 179023, 18);
        }
        public static string GetString6642()
        {
            return CachedStrings[6642] ?? DecodeAndCache(6642, 179041, 17);
        }
        public static string GetString6643()
        {
            return CachedStrings[6643] ?? DecodeAndCache(6643, 179058, 7);
        }
        public static string GetString6644()
        {
            // Slot 6644 passes 45. 179065 + 45 = 179110 becomes slot 6645's second argument.
            return CachedStrings[6644] ?? DecodeAndCache(6644, 179065, 45);
        }
        public static string GetString6645()
        {
            // Slot 6645: 179110 + 59 = 179169. Slot 6646 adds 58 to give 179227 for slot 6647.
            return CachedStrings[6645] ?? DecodeAndCache(6645, 179110, 59);
        }
        public static string GetString6646()
        {
            return CachedStrings[6646] ?? DecodeAndCache(6646, 179169, 58);
        }
        public static string GetString6647()
        {
            return CachedStrings[6647] ?? DecodeAndCache(6647, 179227, 26);
        }
        public static string GetString6648()
        {
            return CachedStrings[6648] ?? DecodeAndCache(6648, 179253, 17);
        }
        public static string GetString6649()
        {
            // Slot 6649: 179270 + 24 = 179294, matching slot 6650.
            return CachedStrings[6649] ?? DecodeAndCache(6649, 179270, 24);
        }
        public static string GetString6650()
        {
            return CachedStrings[6650] ?? DecodeAndCache(6650, 179294, 15);
        }
        public static string GetString6651()
        {
            return CachedStrings[6651] ?? DecodeAndCache(6651, 179309, 18);
        }
        public static string GetString6652()
        {
            return CachedStrings[6652] ?? DecodeAndCache(6652, 179327, 14);
        }
        public static string GetString6653()
        {
            return CachedStrings[6653] ?? DecodeAndCache(6653, 179341, 15);
        }
        public static string GetString6654()
        {
            // Slot 6654 passes 8. 179356 + 8 = 179364 is slot 6655's second argument.
            return CachedStrings[6654] ?? DecodeAndCache(6654, 179356, 8);
        }
        public static string GetString6655()
        {
            // Slot 6655: 179364 + 38 = 179402, matching slot 6656.
            return CachedStrings[6655] ?? DecodeAndCache(6655, 179364, 38);
        }
        public static string GetString6656()
        {
            return CachedStrings[6656] ?? DecodeAndCache(6656, 179402, 25);
        }
        public static string GetString6657()
        {
            // Slot 6657 passes 115, the largest third argument in this file. 179427 + 115 =
            // 179542, which is slot 6658's second argument.
            return CachedStrings[6657] ?? DecodeAndCache(6657, 179427, 115);
        }
        public static string GetString6658()
        {
            // Slot 6658: 179542 + 41 = 179583. Slot 6659 adds 34 to reach 179617.
            return CachedStrings[6658] ?? DecodeAndCache(6658, 179542, 41);
        }
        public static string GetString6659()
        {
            return CachedStrings[6659] ?? DecodeAndCache(6659, 179583, 34);
        }
        public static string GetString6660()
        {
            return CachedStrings[6660] ?? DecodeAndCache(6660, 179617, 22);
        }
        public static string GetString6661()
        {
            // Slot 6661 passes 66. 179639 + 66 = 179705 matches slot 6662.
            return CachedStrings[6661] ?? DecodeAndCache(6661, 179639, 66);
        }
        public static string GetString6662()
        {
            return CachedStrings[6662] ?? DecodeAndCache(6662, 179705, 13);
        }
        public static string GetString6663()
        {
            return CachedStrings[6663] ?? DecodeAndCache(6663, 179718, 36);
        }
        public static string GetString6664()
        {
            // Slot 6664: 179754 + 38 = 179792, matching slot 6665.
            return CachedStrings[6664] ?? DecodeAndCache(6664, 179754, 38);
        }
        public static string GetString6665()
        {
            return CachedStrings[6665] ?? DecodeAndCache(6665, 179792, 9);
        }
        public static string GetString6666()
        {
            return CachedStrings[6666] ?? DecodeAndCache(6666, 179801, 10);
        }
        public static string GetString6667()
        {
            return CachedStrings[6667] ?? DecodeAndCache(6667, 179811, 26);
        }
        public static string GetString6668()
        {
            return CachedStrings[6668] ?? DecodeAndCache(6668, 179837, 16);
        }
        public static string GetString6669()
        {
            // Slot 6669 passes 49. 179853 + 49 = 179902 becomes slot 6670's second argument.
            return CachedStrings[6669] ?? DecodeAndCache(6669, 179853, 49);
        }
        public static string GetString6670()
        {
            return CachedStrings[6670] ?? DecodeAndCache(6670, 179902, 14);
        }
        public static string GetString6671()
        {
            // Slot 6671 passes 109. 179916 + 109 = 180025, which slot 6672 uses.
            return CachedStrings[6671] ?? DecodeAndCache(6671, 179916, 109);
        }
        public static string GetString6672()
        {
            return CachedStrings[6672] ?? DecodeAndCache(6672, 180025, 12);
        }
        public static string GetString6673()
        {
            return CachedStrings[6673] ?? DecodeAndCache(6673, 180037, 24);
        }
        public static string GetString6674()
        {
            return CachedStrings[6674] ?? DecodeAndCache(6674, 180061, 18);
        }
        public static string GetString6675()
        {
            // Slot 6675 passes 6. 180079 + 6 = 180085 matches slot 6676.
            return CachedStrings[6675] ?? DecodeAndCache(6675, 180079, 6);
        }
        public static string GetString6676()
        {
            return CachedStrings[6676] ?? DecodeAndCache(6676, 180085, 13);
        }
        public static string GetString6677()
        {
            return CachedStrings[6677] ?? DecodeAndCache(6677, 180098, 14);
        }
        public static string GetString6678()
        {
            return CachedStrings[6678] ?? DecodeAndCache(6678, 180112, 16);
        }
        public static string GetString6679()
        {
            return CachedStrings[6679] ?? DecodeAndCache(6679, 180128, 26);
        }
        public static string GetString6680()
        {
            // Slot 6680 passes 56. 180154 + 56 = 180210 becomes slot 6681's second argument.
            return CachedStrings[6680] ?? DecodeAndCache(6680, 180154, 56);
        }
        public static string GetString6681()
        {
            return CachedStrings[6681] ?? DecodeAndCache(6681, 180210, 17);
        }
        public static string GetString6682()
        {
            return CachedStrings[6682] ?? DecodeAndCache(6682, 180227, 16);
        }
        public static string GetString6683()
        {
            return CachedStrings[6683] ?? DecodeAndCache(6683, 180243, 15);
        }
        public static string GetString6684()
        {
            return CachedStrings[6684] ?? DecodeAndCache(6684, 180258, 9);
        }
        public static string GetString6685()
        {
            return CachedStrings[6685] ?? DecodeAndCache(6685, 180267, 15);
        }
        /// <summary>
        /// As in every accessor here, the method's name suffix, the array index and
        /// DecodeAndCache's first argument all carry 6686.
        /// </summary>
        public static string GetString6686()
        {
            return CachedStrings[6686] ?? DecodeAndCache(6686, 180282, 26);
        }
        public static string GetString6687()
        {
            return CachedStrings[6687] ?? DecodeAndCache(6687, 180308, 12);
        }
        public static string GetString6688()
        {
            return CachedStrings[6688] ?? DecodeAndCache(6688, 180320, 13);
        }
        public static string GetString6689()
        {
            return CachedStrings[6689] ?? DecodeAndCache(6689, 180333, 8);
        }
        public static string GetString6690()
        {
            // Slots 6689 and 6690 both pass 8. Their second arguments 180333 and 180341 differ by
            // 8.
            return CachedStrings[6690] ?? DecodeAndCache(6690, 180341, 8);
        }
        public static string GetString6691()
        {
            return CachedStrings[6691] ?? DecodeAndCache(6691, 180349, 12);
        }
        public static string GetString6692()
        {
            return CachedStrings[6692] ?? DecodeAndCache(6692, 180361, 12);
        }
        public static string GetString6693()
        {
            return CachedStrings[6693] ?? DecodeAndCache(6693, 180373, 12);
        }
        /// <summary>
        /// Slots 6691 to 6694 each pass 12. Their second arguments step 180349, 180361, 180373,
        /// 180385.
        /// </summary>
        public static string GetString6694()
        {
            return CachedStrings[6694] ?? DecodeAndCache(6694, 180385, 12);
        }
        public static string GetString6695()
        {
            return CachedStrings[6695] ?? DecodeAndCache(6695, 180397, 18);
        }
        public static string GetString6696()
        {
            return CachedStrings[6696] ?? DecodeAndCache(6696, 180415, 19);
        }
        public static string GetString6697()
        {
            return CachedStrings[6697] ?? DecodeAndCache(6697, 180434, 16);
        }
        public static string GetString6698()
        {
            return CachedStrings[6698] ?? DecodeAndCache(6698, 180450, 10);
        }
        public static string GetString6699()
        {
            return CachedStrings[6699] ?? DecodeAndCache(6699, 180460, 11);
        }
        public static string GetString6700()
        {
            // Slot 6700 passes 100. 180471 + 100 = 180571 matches slot 6701.
            return CachedStrings[6700] ?? DecodeAndCache(6700, 180471, 100);
        }
        public static string GetString6701()
        {
            return CachedStrings[6701] ?? DecodeAndCache(6701, 180571, 8);
        }
        public static string GetString6702()
        {
            return CachedStrings[6702] ?? DecodeAndCache(6702, 180579, 11);
        }
        public static string GetString6703()
        {
            return CachedStrings[6703] ?? DecodeAndCache(6703, 180590, 19);
        }
        public static string GetString6704()
        {
            // Slot 6704 passes 3, among the smallest third arguments here. 180609 + 3 = 180612 is
            // slot 6705's second argument.
            return CachedStrings[6704] ?? DecodeAndCache(6704, 180609, 3);
        }
        public static string GetString6705()
        {
            return CachedStrings[6705] ?? DecodeAndCache(6705, 180612, 15);
        }
        public static string GetString6706()
        {
            // Slot 6706: 180627 + 6 = 180633, matching slot 6707.
            return CachedStrings[6706] ?? DecodeAndCache(6706, 180627, 6);
        }
        public static string GetString6707()
        {
            return CachedStrings[6707] ?? DecodeAndCache(6707, 180633, 13);
        }
        public static string GetString6708()
        {
            return CachedStrings[6708] ?? DecodeAndCache(6708, 180646, 13);
        }
        public static string GetString6709()
        {
            return CachedStrings[6709] ?? DecodeAndCache(6709, 180659, 10);
        }
        public static string GetString6710()
        {
            return CachedStrings[6710] ?? DecodeAndCache(6710, 180669, 15);
        }
        public static string GetString6711()
        {
            // Slot 6711: 180684 + 13 = 180697, matching slot 6712.
            return CachedStrings[6711] ?? DecodeAndCache(6711, 180684, 13);
        }
        public static string GetString6712()
        {
            return CachedStrings[6712] ?? DecodeAndCache(6712, 180697, 14);
        }
        public static string GetString6713()
        {
            return CachedStrings[6713] ?? DecodeAndCache(6713, 180711, 7);
        }
        public static string GetString6714()
        {
            return CachedStrings[6714] ?? DecodeAndCache(6714, 180718, 16);
        }
        public static string GetString6715()
        {
            return CachedStrings[6715] ?? DecodeAndCache(6715, 180734, 14);
        }
        public static string GetString6716()
        {
            return CachedStrings[6716] ?? DecodeAndCache(6716, 180748, 19);
        }
        public static string GetString6717()
        {
            return CachedStrings[6717] ?? DecodeAndCache(6717, 180767, 17);
        }
        public static string GetString6718()
        {
            // Slot 6718: 180784 + 20 = 180804, matching slot 6719.
            return CachedStrings[6718] ?? DecodeAndCache(6718, 180784, 20);
        }
        public static string GetString6719()
        {
            return CachedStrings[6719] ?? DecodeAndCache(6719, 180804, 11);
        }
        public static string GetString6720()
        {
            return CachedStrings[6720] ?? DecodeAndCache(6720, 180815, 14);
        }
        public static string GetString6721()
        {
            return CachedStrings[6721] ?? DecodeAndCache(6721, 180829, 13);
        }
        public static string GetString6722()
        {
            return CachedStrings[6722] ?? DecodeAndCache(6722, 180842, 13);
        }
        public static string GetString6723()
        {
            return CachedStrings[6723] ?? DecodeAndCache(6723, 180855, 11);
        }
        public static string GetString6724()
        {
            return CachedStrings[6724] ?? DecodeAndCache(6724, 180866, 13);
        }
        public static string GetString6725()
        {
            // Slot 6725: 180879 + 13 = 180892, which is slot 6726's second argument.
            return CachedStrings[6725] ?? DecodeAndCache(6725, 180879, 13);
        }
        public static string GetString6726()
        {
            return CachedStrings[6726] ?? DecodeAndCache(6726, 180892, 12);
        }
        public static string GetString6727()
        {
            return CachedStrings[6727] ?? DecodeAndCache(6727, 180904, 11);
        }
        public static string GetString6728()
        {
            return CachedStrings[6728] ?? DecodeAndCache(6728, 180915, 14);
        }
        public static string GetString6729()
        {
            return CachedStrings[6729] ?? DecodeAndCache(6729, 180929, 7);
        }
        public static string GetString6730()
        {
            return CachedStrings[6730] ?? DecodeAndCache(6730, 180936, 13);
        }
        public static string GetString6731()
        {
            return CachedStrings[6731] ?? DecodeAndCache(6731, 180949, 14);
        }
        public static string GetString6732()
        {
            return CachedStrings[6732] ?? DecodeAndCache(6732, 180963, 11);
        }
        public static string GetString6733()
        {
            // Slot 6733: 180974 + 21 = 180995. Slot 6734 adds 6 to reach 181001.
            return CachedStrings[6733] ?? DecodeAndCache(6733, 180974, 21);
        }
        public static string GetString6734()
        {
            return CachedStrings[6734] ?? DecodeAndCache(6734, 180995, 6);
        }
        public static string GetString6735()
        {
            // Slot 6735 passes 62. 181001 + 62 = 181063 feeds slot 6736.
            return CachedStrings[6735] ?? DecodeAndCache(6735, 181001, 62);
        }
        public static string GetString6736()
        {
            return CachedStrings[6736] ?? DecodeAndCache(6736, 181063, 7);
        }
        public static string GetString6737()
        {
            // Slot 6737 passes 98. 181070 + 98 = 181168 becomes slot 6738's second argument.
            return CachedStrings[6737] ?? DecodeAndCache(6737, 181070, 98);
        }
        public static string GetString6738()
        {
            return CachedStrings[6738] ?? DecodeAndCache(6738, 181168, 16);
        }
        public static string GetString6739()
        {
            return CachedStrings[6739] ?? DecodeAndCache(6739, 181184, 22);
        }
        public static string GetString6740()
        {
            return CachedStrings[6740] ?? DecodeAndCache(6740, 181206, 16);
        }
        public static string GetString6741()
        {
            return CachedStrings[6741] ?? DecodeAndCache(6741, 181222, 9);
        }
        public static string GetString6742()
        {
            // Slot 6742: 181231 + 30 = 181261, matching slot 6743.
            return CachedStrings[6742] ?? DecodeAndCache(6742, 181231, 30);
        }
        public static string GetString6743()
        {
            return CachedStrings[6743] ?? DecodeAndCache(6743, 181261, 6);
        }
        public static string GetString6744()
        {
            return CachedStrings[6744] ?? DecodeAndCache(6744, 181267, 15);
        }
        public static string GetString6745()
        {
            // Slot 6745 passes 100. 181282 + 100 = 181382, which slot 6746 uses.
            return CachedStrings[6745] ?? DecodeAndCache(6745, 181282, 100);
        }
        public static string GetString6746()
        {
            return CachedStrings[6746] ?? DecodeAndCache(6746, 181382, 36);
        }
        public static string GetString6747()
        {
            return CachedStrings[6747] ?? DecodeAndCache(6747, 181418, 9);
        }
        public static string GetString6748()
        {
            // Slot 6748 passes 47. 181427 + 47 = 181474 matches slot 6749.
            return CachedStrings[6748] ?? DecodeAndCache(6748, 181427, 47);
        }
        public static string GetString6749()
        {
            return CachedStrings[6749] ?? DecodeAndCache(6749, 181474, 14);
        }
        public static string GetString6750()
        {
            return CachedStrings[6750] ?? DecodeAndCache(6750, 181488, 10);
        }
        public static string GetString6751()
        {
            return CachedStrings[6751] ?? DecodeAndCache(6751, 181498, 11);
        }
        public static string GetString6752()
        {
            return CachedStrings[6752] ?? DecodeAndCache(6752, 181509, 16);
        }
        public static string GetString6753()
        {
            return CachedStrings[6753] ?? DecodeAndCache(6753, 181525, 12);
        }
        public static string GetString6754()
        {
            return CachedStrings[6754] ?? DecodeAndCache(6754, 181537, 22);
        }
        public static string GetString6755()
        {
            // Slot 6755 passes 3. 181559 + 3 = 181562, which is slot 6756's second argument.
            return CachedStrings[6755] ?? DecodeAndCache(6755, 181559, 3);
        }
        public static string GetString6756()
        {
            return CachedStrings[6756] ?? DecodeAndCache(6756, 181562, 22);
        }
        public static string GetString6757()
        {
            return CachedStrings[6757] ?? DecodeAndCache(6757, 181584, 6);
        }
        public static string GetString6758()
        {
            return CachedStrings[6758] ?? DecodeAndCache(6758, 181590, 24);
        }
        public static string GetString6759()
        {
            // Slots 6758, 6759 and 6760 each pass 24. Their second arguments run 181590, 181614
            // and 181638.
            return CachedStrings[6759] ?? DecodeAndCache(6759, 181614, 24);
        }
        public static string GetString6760()
        {
            return CachedStrings[6760] ?? DecodeAndCache(6760, 181638, 24);
        }
        public static string GetString6761()
        {
            return CachedStrings[6761] ?? DecodeAndCache(6761, 181662, 18);
        }
        public static string GetString6762()
        {
            return CachedStrings[6762] ?? DecodeAndCache(6762, 181680, 18);
        }
        public static string GetString6763()
        {
            // Slot 6763 passes 67. 181698 + 67 = 181765 becomes slot 6764's second argument.
            return CachedStrings[6763] ?? DecodeAndCache(6763, 181698, 67);
        }
        public static string GetString6764()
        {
            return CachedStrings[6764] ?? DecodeAndCache(6764, 181765, 22);
        }
        public static string GetString6765()
        {
            return CachedStrings[6765] ?? DecodeAndCache(6765, 181787, 6);
        }
        public static string GetString6766()
        {
            return CachedStrings[6766] ?? DecodeAndCache(6766, 181793, 12);
        }
        public static string GetString6767()
        {
            return CachedStrings[6767] ?? DecodeAndCache(6767, 181805, 10);
        }
        public static string GetString6768()
        {
            return CachedStrings[6768] ?? DecodeAndCache(6768, 181815, 9);
        }
        public static string GetString6769()
        {
            return CachedStrings[6769] ?? DecodeAndCache(6769, 181824, 11);
        }
        public static string GetString6770()
        {
            return CachedStrings[6770] ?? DecodeAndCache(6770, 181835, 9);
        }
        public static string GetString6771()
        {
            // Slot 6771: 181844 + 36 = 181880, matching slot 6772.
            return CachedStrings[6771] ?? DecodeAndCache(6771, 181844, 36);
        }
        public static string GetString6772()
        {
            return CachedStrings[6772] ?? DecodeAndCache(6772, 181880, 18);
        }
        public static string GetString6773()
        {
            return CachedStrings[6773] ?? DecodeAndCache(6773, 181898, 13);
        }
        public static string GetString6774()
        {
            return CachedStrings[6774] ?? DecodeAndCache(6774, 181911, 11);
        }
        public static string GetString6775()
        {
            return CachedStrings[6775] ?? DecodeAndCache(6775, 181922, 17);
        }
        public static string GetString6776()
        {
            return CachedStrings[6776] ?? DecodeAndCache(6776, 181939, 15);
        }
        public static string GetString6777()
        {
            return CachedStrings[6777] ?? DecodeAndCache(6777, 181954, 15);
        }
        public static string GetString6778()
        {
            return CachedStrings[6778] ?? DecodeAndCache(6778, 181969, 19);
        }
        public static string GetString6779()
        {
            return CachedStrings[6779] ?? DecodeAndCache(6779, 181988, 12);
        }
        public static string GetString6780()
        {
            // Slot 6780: 182000 + 27 = 182027, which slot 6781 uses.
            return CachedStrings[6780] ?? DecodeAndCache(6780, 182000, 27);
        }
        public static string GetString6781()
        {
            return CachedStrings[6781] ?? DecodeAndCache(6781, 182027, 14);
        }
        public static string GetString6782()
        {
            return CachedStrings[6782] ?? DecodeAndCache(6782, 182041, 11);
        }
        public static string GetString6783()
        {
            return CachedStrings[6783] ?? DecodeAndCache(6783, 182052, 12);
        }
        public static string GetString6784()
        {
            return CachedStrings[6784] ?? DecodeAndCache(6784, 182064, 8);
        }
        public static string GetString6785()
        {
            return CachedStrings[6785] ?? DecodeAndCache(6785, 182072, 17);
        }
        public static string GetString6786()
        {
            // Slot 6786 passes 5. 182089 + 5 = 182094 matches slot 6787.
            return CachedStrings[6786] ?? DecodeAndCache(6786, 182089, 5);
        }
        public static string GetString6787()
        {
            return CachedStrings[6787] ?? DecodeAndCache(6787, 182094, 8);
        }
        public static string GetString6788()
        {
            return CachedStrings[6788] ?? DecodeAndCache(6788, 182102, 9);
        }
        public static string GetString6789()
        {
            return CachedStrings[6789] ?? DecodeAndCache(6789, 182111, 12);
        }
        public static string GetString6790()
        {
            return CachedStrings[6790] ?? DecodeAndCache(6790, 182123, 12);
        }
        public static string GetString6791()
        {
            // Slots 6789 to 6791 each pass 12, starting from 182111, 182123 and 182135.
            return CachedStrings[6791] ?? DecodeAndCache(6791, 182135, 12);
        }
        public static string GetString6792()
        {
            return CachedStrings[6792] ?? DecodeAndCache(6792, 182147, 21);
        }
        public static string GetString6793()
        {
            return CachedStrings[6793] ?? DecodeAndCache(6793, 182168, 11);
        }
        public static string GetString6794()
        {
            return CachedStrings[6794] ?? DecodeAndCache(6794, 182179, 6);
        }
        public static string GetString6795()
        {
            return CachedStrings[6795] ?? DecodeAndCache(6795, 182185, 20);
        }
        public static string GetString6796()
        {
            return CachedStrings[6796] ?? DecodeAndCache(6796, 182205, 24);
        }
        public static string GetString6797()
        {
            return CachedStrings[6797] ?? DecodeAndCache(6797, 182229, 21);
        }
        public static string GetString6798()
        {
            return CachedStrings[6798] ?? DecodeAndCache(6798, 182250, 30);
        }
        public static string GetString6799()
        {
            // Slot 6799: 182280 + 29 = 182309, matching slot 6800.
            return CachedStrings[6799] ?? DecodeAndCache(6799, 182280, 29);
        }
        public static string GetString6800()
        {
            return CachedStrings[6800] ?? DecodeAndCache(6800, 182309, 17);
        }
        public static string GetString6801()
        {
            return CachedStrings[6801] ?? DecodeAndCache(6801, 182326, 27);
        }
        public static string GetString6802()
        {
            return CachedStrings[6802] ?? DecodeAndCache(6802, 182353, 10);
        }
        public static string GetString6803()
        {
            return CachedStrings[6803] ?? DecodeAndCache(6803, 182363, 14);
        }
        public static string GetString6804()
        {
            return CachedStrings[6804] ?? DecodeAndCache(6804, 182377, 6);
        }
        public static string GetString6805()
        {
            // Slot 6805 passes 5. 182383 + 5 = 182388 becomes slot 6806's second argument.
            return CachedStrings[6805] ?? DecodeAndCache(6805, 182383, 5);
        }
        public static string GetString6806()
        {
            return CachedStrings[6806] ?? DecodeAndCache(6806, 182388, 7);
        }
        public static string GetString6807()
        {
            return CachedStrings[6807] ?? DecodeAndCache(6807, 182395, 11);
        }
        public static string GetString6808()
        {
            return CachedStrings[6808] ?? DecodeAndCache(6808, 182406, 11);
        }
        public static string GetString6809()
        {
            return CachedStrings[6809] ?? DecodeAndCache(6809, 182417, 14);
        }
        public static string GetString6810()
        {
            return CachedStrings[6810] ?? DecodeAndCache(6810, 182431, 14);
        }
        public static string GetString6811()
        {
            // Slots 6809, 6810 and 6811 each pass 14. Their second arguments step 182417, 182431,
            // 182445.
            return CachedStrings[6811] ?? DecodeAndCache(6811, 182445, 14);
        }
        public static string GetString6812()
        {
            return CachedStrings[6812] ?? DecodeAndCache(6812, 182459, 23);
        }
        public static string GetString6813()
        {
            return CachedStrings[6813] ?? DecodeAndCache(6813, 182482, 12);
        }
        public static string GetString6814()
        {
            return CachedStrings[6814] ?? DecodeAndCache(6814, 182494, 16);
        }
        public static string GetString6815()
        {
            return CachedStrings[6815] ?? DecodeAndCache(6815, 182510, 8);
        }
        public static string GetString6816()
        {
            return CachedStrings[6816] ?? DecodeAndCache(6816, 182518, 9);
        }
        public static string GetString6817()
        {
            return CachedStrings[6817] ?? DecodeAndCache(6817, 182527, 9);
        }
        public static string GetString6818()
        {
            return CachedStrings[6818] ?? DecodeAndCache(6818, 182536, 7);
        }
        public static string GetString6819()
        {
            return CachedStrings[6819] ?? DecodeAndCache(6819, 182543, 6);
        }
        public static string GetString6820()
        {
            // Slots 6819 and 6820 both pass 6, from 182543 and 182549 respectively.
            return CachedStrings[6820] ?? DecodeAndCache(6820, 182549, 6);
        }
        public static string GetString6821()
        {
            return CachedStrings[6821] ?? DecodeAndCache(6821, 182555, 12);
        }
        public static string GetString6822()
        {
            return CachedStrings[6822] ?? DecodeAndCache(6822, 182567, 9);
        }
        public static string GetString6823()
        {
            return CachedStrings[6823] ?? DecodeAndCache(6823, 182576, 13);
        }
        public static string GetString6824()
        {
            return CachedStrings[6824] ?? DecodeAndCache(6824, 182589, 9);
        }
        public static string GetString6825()
        {
            return CachedStrings[6825] ?? DecodeAndCache(6825, 182598, 9);
        }
        public static string GetString6826()
        {
            // Slot 6826: 182607 + 18 = 182625, matching slot 6827.
            return CachedStrings[6826] ?? DecodeAndCache(6826, 182607, 18);
        }
        public static string GetString6827()
        {
            return CachedStrings[6827] ?? DecodeAndCache(6827, 182625, 8);
        }
        public static string GetString6828()
        {
            return CachedStrings[6828] ?? DecodeAndCache(6828, 182633, 10);
        }
        public static string GetString6829()
        {
            return CachedStrings[6829] ?? DecodeAndCache(6829, 182643, 12);
        }
        public static string GetString6830()
        {
            return CachedStrings[6830] ?? DecodeAndCache(6830, 182655, 9);
        }
        public static string GetString6831()
        {
            return CachedStrings[6831] ?? DecodeAndCache(6831, 182664, 14);
        }
        public static string GetString6832()
        {
            return CachedStrings[6832] ?? DecodeAndCache(6832, 182678, 14);
        }
        public static string GetString6833()
        {
            return CachedStrings[6833] ?? DecodeAndCache(6833, 182692, 23);
        }
        public static string GetString6834()
        {
            return CachedStrings[6834] ?? DecodeAndCache(6834, 182715, 20);
        }
        public static string GetString6835()
        {
            // Slot 6835: 182735 + 29 = 182764. Slots 6836 to 6838 then each pass 20.
            return CachedStrings[6835] ?? DecodeAndCache(6835, 182735, 29);
        }
        public static string GetString6836()
        {
            return CachedStrings[6836] ?? DecodeAndCache(6836, 182764, 20);
        }
        public static string GetString6837()
        {
            return CachedStrings[6837] ?? DecodeAndCache(6837, 182784, 20);
        }
        public static string GetString6838()
        {
            return CachedStrings[6838] ?? DecodeAndCache(6838, 182804, 20);
        }
        public static string GetString6839()
        {
            return CachedStrings[6839] ?? DecodeAndCache(6839, 182824, 12);
        }
        public static string GetString6840()
        {
            return CachedStrings[6840] ?? DecodeAndCache(6840, 182836, 10);
        }
        public static string GetString6841()
        {
            return CachedStrings[6841] ?? DecodeAndCache(6841, 182846, 14);
        }
        public static string GetString6842()
        {
            return CachedStrings[6842] ?? DecodeAndCache(6842, 182860, 10);
        }
        public static string GetString6843()
        {
            // Slots 6840 to 6845 alternate third arguments of 10 and 14. Their second arguments
            // advance by those amounts from 182836 to 182894.
            return CachedStrings[6843] ?? DecodeAndCache(6843, 182870, 14);
        }
        public static string GetString6844()
        {
            return CachedStrings[6844] ?? DecodeAndCache(6844, 182884, 10);
        }
        public static string GetString6845()
        {
            return CachedStrings[6845] ?? DecodeAndCache(6845, 182894, 14);
        }
        public static string GetString6846()
        {
            return CachedStrings[6846] ?? DecodeAndCache(6846, 182908, 11);
        }
        public static string GetString6847()
        {
            return CachedStrings[6847] ?? DecodeAndCache(6847, 182919, 12);
        }
        public static string GetString6848()
        {
            // Slot 6848: 182931 + 14 = 182945, matching slot 6849.
            return CachedStrings[6848] ?? DecodeAndCache(6848, 182931, 14);
        }
        public static string GetString6849()
        {
            return CachedStrings[6849] ?? DecodeAndCache(6849, 182945, 11);
        }
        public static string GetString6850()
        {
            return CachedStrings[6850] ?? DecodeAndCache(6850, 182956, 12);
        }
        public static string GetString6851()
        {
            return CachedStrings[6851] ?? DecodeAndCache(6851, 182968, 15);
        }
        public static string GetString6852()
        {
            return CachedStrings[6852] ?? DecodeAndCache(6852, 182983, 12);
        }
        public static string GetString6853()
        {
            return CachedStrings[6853] ?? DecodeAndCache(6853, 182995, 12);
        }
        public static string GetString6854()
        {
            // Slots 6852, 6853 and 6854 each pass 12. The second arguments step 182983, 182995,
            // 183007.
            return CachedStrings[6854] ?? DecodeAndCache(6854, 183007, 12);
        }
        public static string GetString6855()
        {
            return CachedStrings[6855] ?? DecodeAndCache(6855, 183019, 15);
        }
        public static string GetString6856()
        {
            return CachedStrings[6856] ?? DecodeAndCache(6856, 183034, 14);
        }
        public static string GetString6857()
        {
            return CachedStrings[6857] ?? DecodeAndCache(6857, 183048, 12);
        }
        public static string GetString6858()
        {
            // Slot 6858: 183060 + 15 = 183075. Slot 6859 adds 15 again to reach 183090.
            return CachedStrings[6858] ?? DecodeAndCache(6858, 183060, 15);
        }
        public static string GetString6859()
        {
            return CachedStrings[6859] ?? DecodeAndCache(6859, 183075, 15);
        }
        public static string GetString6860()
        {
            return CachedStrings[6860] ?? DecodeAndCache(6860, 183090, 14);
        }
        public static string GetString6861()
        {
            return CachedStrings[6861] ?? DecodeAndCache(6861, 183104, 12);
        }
        public static string GetString6862()
        {
            // Slots 6862 and 6863 both pass 15. Their second arguments 183116 and 183131 differ by
            // 15.
            return CachedStrings[6862] ?? DecodeAndCache(6862, 183116, 15);
        }
        public static string GetString6863()
        {
            return CachedStrings[6863] ?? DecodeAndCache(6863, 183131, 15);
        }
        public static string GetString6864()
        {
            return CachedStrings[6864] ?? DecodeAndCache(6864, 183146, 10);
        }
        /// <summary>
        /// Slot 6865 closes this range; the next accessor in the class is GetString6866, not
        /// declared here.
        /// </summary>
        public static string GetString6865()
        {
            // Slot 6865 ends this run at 183156 + 15 = 183171. That is 6469 past the 176702 used
            // by slot 6546.
            return CachedStrings[6865] ?? DecodeAndCache(6865, 183156, 15);
        }
    }
}
