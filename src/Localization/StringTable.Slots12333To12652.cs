/*
 * Returns strings for slots 12333 to 12652, one static accessor per slot. Each accessor reads its
 * own index of CachedStrings. Only when that entry is null does it return what DecodeAndCache
 * gives for the same index plus two fixed numbers, a start and a length. The accessors keep no
 * state of their own, so they may be called in any order. Their start and length pairs tile one
 * unbroken run: each start is the previous start plus the previous length, from 338598 to 347204,
 * which is 8606 units over 320 slots.
 */
namespace Localization
{
    internal partial class StringTable
    {
        /// <summary>
        /// First slot of the run. Start 338598 is the lowest in this file, and length 3 ends the
        /// range at 338601, exactly where slot 12334 begins.
        /// </summary>
        public static string GetCachedString12333()
        {
            // The ?? operator calls DecodeAndCache only when CachedStrings[12333] is null, and a
            // non-null entry is returned as is with no further work. The index appears twice, as
            // the lookup and as the first argument. In every accessor the two must match, or the
            // method would read one slot yet pass another slot's number to DecodeAndCache.
            return CachedStrings[12333] ?? DecodeAndCache(12333, 338598, 3);
        }
        /// <summary>
        /// Public on an internal class, so this accessor, like every one in the file, is reachable
        /// only from code in the same assembly.
        /// </summary>
        public static string GetCachedString12334()
        {
            // Start 338601 is 338598 + 3 from the slot above, and 338601 + 8 = 338609 is where
            // slot 12335 starts. That start-plus-length chain links every neighbouring pair in
            // this file.
            return CachedStrings[12334] ?? DecodeAndCache(12334, 338601, 8);
        }
        /// <summary>
        /// Length 56 spans 338609 to 338665, the first long range in the run.
        /// </summary>
        public static string GetCachedString12335()
        {
            // The lookup of CachedStrings[12335] runs on every call, and only the DecodeAndCache
            // call is skipped once the slot is non-null.
            return CachedStrings[12335] ?? DecodeAndCache(12335, 338609, 56);
        }
        public static string GetCachedString12336()
        {
            // Worked check: 338665 + 14 = 338679, the start passed by slot 12337.
            return CachedStrings[12336] ?? DecodeAndCache(12336, 338665, 14);
        }
        public static string GetCachedString12337()
        {
            // Length 58 takes the run from 338679 to 338737. Changing any length means moving
            // every later start in the file, down to 347180 in slot 12652, by the same difference,
            // because each start is a running sum of the lengths before it.
            return CachedStrings[12337] ?? DecodeAndCache(12337, 338679, 58);
        }
        public static string GetCachedString12338()
        {
            // This method never writes CachedStrings[12338] itself. Whether a later call skips
            // DecodeAndCache depends on that call having left a non-null value in the slot.
            return CachedStrings[12338] ?? DecodeAndCache(12338, 338737, 23);
        }
        public static string GetCachedString12339()
        {
            // 338760 + 39 = 338799, the start used by slot 12340. If DecodeAndCache throws,
            // nothing here catches it, so the exception goes straight to the caller.
            return CachedStrings[12339] ?? DecodeAndCache(12339, 338760, 39);
        }
        public static string GetCachedString12340()
        {
            return CachedStrings[12340] ?? DecodeAndCache(12340, 338799, 17);
        }
        public static string GetCachedString12341()
        {
            // 338816 + 37 = 338853: the range ends where slot 12342 starts, with no gap between
            // them.
            return CachedStrings[12341] ?? DecodeAndCache(12341, 338816, 37);
        }
        public static string GetCachedString12342()
        {
            return CachedStrings[12342] ?? DecodeAndCache(12342, 338853, 39);
        }
        /// <summary>
        /// A short range of 7, from 338892 to 338899. Short and long entries sit side by side
        /// because ranges follow slot order, not length.
        /// </summary>
        public static string GetCachedString12343()
        {
            return CachedStrings[12343] ?? DecodeAndCache(12343, 338892, 7);
        }
        public static string GetCachedString12344()
        {
            return CachedStrings[12344] ?? DecodeAndCache(12344, 338899, 28);
        }
        public static string GetCachedString12345()
        {
            // 338927 + 31 = 338958. If DecodeAndCache returns null, ?? passes that null straight
            // back, since the right-hand side is returned as is.
            return CachedStrings[12345] ?? DecodeAndCache(12345, 338927, 31);
        }
        public static string GetCachedString12346()
        {
            return CachedStrings[12346] ?? DecodeAndCache(12346, 338958, 20);
        }
        /// <summary>
        /// Length 5 from 338978 to 338983, one of several 5-unit ranges in the file.
        /// </summary>
        public static string GetCachedString12347()
        {
            return CachedStrings[12347] ?? DecodeAndCache(12347, 338978, 5);
        }
        public static string GetCachedString12348()
        {
            return CachedStrings[12348] ?? DecodeAndCache(12348, 338983, 12);
        }
        public static string GetCachedString12349()
        {
            // 338995 + 5 = 339000, the start of slot 12350. The running sum crosses a round value
            // with no special case.
            return CachedStrings[12349] ?? DecodeAndCache(12349, 338995, 5);
        }
        public static string GetCachedString12350()
        {
            // Range 339000 to 339011. The pair of numbers is fixed in the source, so this slot
            // always passes the same start and length.
            return CachedStrings[12350] ?? DecodeAndCache(12350, 339000, 11);
        }
        public static string GetCachedString12351()
        {
            return CachedStrings[12351] ?? DecodeAndCache(12351, 339011, 41);
        }
        public static string GetCachedString12352()
        {
            // Slots 12352 and 12353 both have length 13 yet cover separate ranges: 339052 to
            // 339065 here, then 339065 to 339078.
            return CachedStrings[12352] ?? DecodeAndCache(12352, 339052, 13);
        }
        public static string GetCachedString12353()
        {
            return CachedStrings[12353] ?? DecodeAndCache(12353, 339065, 13);
        }
        public static string GetCachedString12354()
        {
            return CachedStrings[12354] ?? DecodeAndCache(12354, 339078, 14);
        }
        public static string GetCachedString12355()
        {
            return CachedStrings[12355] ?? DecodeAndCache(12355, 339092, 13);
        }
        public static string GetCachedString12356()
        {
            // 339105 + 24 = 339129, which slot 12357 uses as its start.
            return CachedStrings[12356] ?? DecodeAndCache(12356, 339105, 24);
        }
        public static string GetCachedString12357()
        {
            return CachedStrings[12357] ?? DecodeAndCache(12357, 339129, 28);
        }
        public static string GetCachedString12358()
        {
            return CachedStrings[12358] ?? DecodeAndCache(12358, 339157, 22);
        }
        public static string GetCachedString12359()
        {
            // Length 31 from 339179 to 339210. Inserting a new slot between existing ones would
            // mean renumbering the slots after it and shifting their starts.
            return CachedStrings[12359] ?? DecodeAndCache(12359, 339179, 31);
        }
        public static string GetCachedString12360()
        {
            return CachedStrings[12360] ?? DecodeAndCache(12360, 339210, 27);
        }
        public static string GetCachedString12361()
        {
            return CachedStrings[12361] ?? DecodeAndCache(12361, 339237, 21);
        }
        public static string GetCachedString12362()
        {
            // Length 50 spans 339258 to 339308.
            return CachedStrings[12362] ?? DecodeAndCache(12362, 339258, 50);
        }
        public static string GetCachedString12363()
        {
            return CachedStrings[12363] ?? DecodeAndCache(12363, 339308, 12);
        }
        public static string GetCachedString12364()
        {
            return CachedStrings[12364] ?? DecodeAndCache(12364, 339320, 24);
        }
        public static string GetCachedString12365()
        {
            return CachedStrings[12365] ?? DecodeAndCache(12365, 339344, 26);
        }
        public static string GetCachedString12366()
        {
            // Length 79 runs from 339370 to 339449. Slot 12374 has the same length over 339657 to
            // 339736, so equal lengths at different starts are distinct ranges.
            return CachedStrings[12366] ?? DecodeAndCache(12366, 339370, 79);
        }
        public static string GetCachedString12367()
        {
            return CachedStrings[12367] ?? DecodeAndCache(12367, 339449, 25);
        }
        public static string GetCachedString12368()
        {
            return CachedStrings[12368] ?? DecodeAndCache(12368, 339474, 15);
        }
        public static string GetCachedString12369()
        {
            return CachedStrings[12369] ?? DecodeAndCache(12369, 339489, 14);
        }
        public static string GetCachedString12370()
        {
            // 339503 + 49 = 339552, the start of slot 12371.
            return CachedStrings[12370] ?? DecodeAndCache(12370, 339503, 49);
        }
        public static string GetCachedString12371()
        {
            return CachedStrings[12371] ?? DecodeAndCache(12371, 339552, 30);
        }
        public static string GetCachedString12372()
        {
            return CachedStrings[12372] ?? DecodeAndCache(12372, 339582, 50);
        }
        public static string GetCachedString12373()
        {
            return CachedStrings[12373] ?? DecodeAndCache(12373, 339632, 25);
        }
        public static string GetCachedString12374()
        {
            // The second length-79 range, 339657 to 339736. Since the ranges never overlap in this
            // file, no two slots here share any part of the run.
            return CachedStrings[12374] ?? DecodeAndCache(12374, 339657, 79);
        }
        public static string GetCachedString12375()
        {
            return CachedStrings[12375] ?? DecodeAndCache(12375, 339736, 25);
        }
        public static string GetCachedString12376()
        {
            return CachedStrings[12376] ?? DecodeAndCache(12376, 339761, 49);
        }
        public static string GetCachedString12377()
        {
            return CachedStrings[12377] ?? DecodeAndCache(12377, 339810, 30);
        }
        public static string GetCachedString12378()
        {
            // 339840 + 18 = 339858, where slot 12379 begins.
            return CachedStrings[12378] ?? DecodeAndCache(12378, 339840, 18);
        }
        public static string GetCachedString12379()
        {
            return CachedStrings[12379] ?? DecodeAndCache(12379, 339858, 40);
        }
        public static string GetCachedString12380()
        {
            return CachedStrings[12380] ?? DecodeAndCache(12380, 339898, 31);
        }
        public static string GetCachedString12381()
        {
            // Range 339929 to 339940, length 11.
            return CachedStrings[12381] ?? DecodeAndCache(12381, 339929, 11);
        }
        public static string GetCachedString12382()
        {
            return CachedStrings[12382] ?? DecodeAndCache(12382, 339940, 30);
        }
        public static string GetCachedString12383()
        {
            return CachedStrings[12383] ?? DecodeAndCache(12383, 339970, 20);
        }
        public static string GetCachedString12384()
        {
            return CachedStrings[12384] ?? DecodeAndCache(12384, 339990, 41);
        }
        public static string GetCachedString12385()
        {
            return CachedStrings[12385] ?? DecodeAndCache(12385, 340031, 27);
        }
        public static string GetCachedString12386()
        {
            // Length 66 from 340058 to 340124. Slot 12595 has the same length at a different
            // start.
            return CachedStrings[12386] ?? DecodeAndCache(12386, 340058, 66);
        }
        public static string GetCachedString12387()
        {
            return CachedStrings[12387] ?? DecodeAndCache(12387, 340124, 26);
        }
        public static string GetCachedString12388()
        {
            return CachedStrings[12388] ?? DecodeAndCache(12388, 340150, 29);
        }
        public static string GetCachedString12389()
        {
            return CachedStrings[12389] ?? DecodeAndCache(12389, 340179, 20);
        }
        public static string GetCachedString12390()
        {
            // 340199 + 63 = 340262. Slot 12395 also has length 63, from 340430 to 340493.
            return CachedStrings[12390] ?? DecodeAndCache(12390, 340199, 63);
        }
        public static string GetCachedString12391()
        {
            return CachedStrings[12391] ?? DecodeAndCache(12391, 340262, 20);
        }
        public static string GetCachedString12392()
        {
            return CachedStrings[12392] ?? DecodeAndCache(12392, 340282, 47);
        }
        public static string GetCachedString12393()
        {
            return CachedStrings[12393] ?? DecodeAndCache(12393, 340329, 26);
        }
        public static string GetCachedString12394()
        {
            // Length 75 from 340355 to 340430, ending exactly at the start of slot 12395.
            return CachedStrings[12394] ?? DecodeAndCache(12394, 340355, 75);
        }
        public static string GetCachedString12395()
        {
            // Range 340430 to 340493. As with every accessor, calling it does not depend on any
            // other accessor having run first.
            return CachedStrings[12395] ?? DecodeAndCache(12395, 340430, 63);
        }
        public static string GetCachedString12396()
        {
            return CachedStrings[12396] ?? DecodeAndCache(12396, 340493, 28);
        }
        public static string GetCachedString12397()
        {
            return CachedStrings[12397] ?? DecodeAndCache(12397, 340521, 30);
        }
        public static string GetCachedString12398()
        {
            return CachedStrings[12398] ?? DecodeAndCache(12398, 340551, 20);
        }
        public static string GetCachedString12399()
        {
            return CachedStrings[12399] ?? DecodeAndCache(12399, 340571, 53);
        }
        /// <summary>
        /// Worked offset: 340624 − 338598 = 2026, the total length of the 67 slots from 12333
        /// through 12399 that come before this one.
        /// </summary>
        public static string GetCachedString12400()
        {
            // Range 340624 to 340638, length 14.
            return CachedStrings[12400] ?? DecodeAndCache(12400, 340624, 14);
        }
        public static string GetCachedString12401()
        {
            return CachedStrings[12401] ?? DecodeAndCache(12401, 340638, 55);
        }
        public static string GetCachedString12402()
        {
            return CachedStrings[12402] ?? DecodeAndCache(12402, 340693, 12);
        }
        public static string GetCachedString12403()
        {
            return CachedStrings[12403] ?? DecodeAndCache(12403, 340705, 21);
        }
        public static string GetCachedString12404()
        {
            return CachedStrings[12404] ?? DecodeAndCache(12404, 340726, 15);
        }
        public static string GetCachedString12405()
        {
            return CachedStrings[12405] ?? DecodeAndCache(12405, 340741, 33);
        }
        public static string GetCachedString12406()
        {
            // 340774 + 8 = 340782, the start of slot 12407.
            return CachedStrings[12406] ?? DecodeAndCache(12406, 340774, 8);
        }
        public static string GetCachedString12407()
        {
            return CachedStrings[12407] ?? DecodeAndCache(12407, 340782, 20);
        }
        public static string GetCachedString12408()
        {
            return CachedStrings[12408] ?? DecodeAndCache(12408, 340802, 43);
        }
        public static string GetCachedString12409()
        {
            return CachedStrings[12409] ?? DecodeAndCache(12409, 340845, 16);
        }
        public static string GetCachedString12410()
        {
            return CachedStrings[12410] ?? DecodeAndCache(12410, 340861, 13);
        }
        public static string GetCachedString12411()
        {
            return CachedStrings[12411] ?? DecodeAndCache(12411, 340874, 51);
        }
        public static string GetCachedString12412()
        {
            // Length 62 from 340925 to 340987.
            return CachedStrings[12412] ?? DecodeAndCache(12412, 340925, 62);
        }
        public static string GetCachedString12413()
        {
            return CachedStrings[12413] ?? DecodeAndCache(12413, 340987, 19);
        }
        public static string GetCachedString12414()
        {
            return CachedStrings[12414] ?? DecodeAndCache(12414, 341006, 9);
        }
        public static string GetCachedString12415()
        {
            return CachedStrings[12415] ?? DecodeAndCache(12415, 341015, 49);
        }
        public static string GetCachedString12416()
        {
            return CachedStrings[12416] ?? DecodeAndCache(12416, 341064, 14);
        }
        public static string GetCachedString12417()
        {
            return CachedStrings[12417] ?? DecodeAndCache(12417, 341078, 42);
        }
        public static string GetCachedString12418()
        {
            return CachedStrings[12418] ?? DecodeAndCache(12418, 341120, 11);
        }
        public static string GetCachedString12419()
        {
            return CachedStrings[12419] ?? DecodeAndCache(12419, 341131, 41);
        }
        public static string GetCachedString12420()
        {
            return CachedStrings[12420] ?? DecodeAndCache(12420, 341172, 40);
        }
        public static string GetCachedString12421()
        {
            // Length 60 spans 341212 to 341272, then slot 12422 continues at 341272.
            return CachedStrings[12421] ?? DecodeAndCache(12421, 341212, 60);
        }
        public static string GetCachedString12422()
        {
            return CachedStrings[12422] ?? DecodeAndCache(12422, 341272, 9);
        }
        public static string GetCachedString12423()
        {
            return CachedStrings[12423] ?? DecodeAndCache(12423, 341281, 37);
        }
        public static string GetCachedString12424()
        {
            return CachedStrings[12424] ?? DecodeAndCache(12424, 341318, 25);
        }
        public static string GetCachedString12425()
        {
            return CachedStrings[12425] ?? DecodeAndCache(12425, 341343, 31);
        }
        public static string GetCachedString12426()
        {
            return CachedStrings[12426] ?? DecodeAndCache(12426, 341374, 30);
        }
        public static string GetCachedString12427()
        {
            return CachedStrings[12427] ?? DecodeAndCache(12427, 341404, 35);
        }
        public static string GetCachedString12428()
        {
            // Length 4 from 341439 to 341443. Slot 12429 follows with length 3, ending at 341446.
            return CachedStrings[12428] ?? DecodeAndCache(12428, 341439, 4);
        }
        public static string GetCachedString12429()
        {
            // 341443 + 3 = 341446, where slot 12430 begins.
            return CachedStrings[12429] ?? DecodeAndCache(12429, 341443, 3);
        }
        public static string GetCachedString12430()
        {
            return CachedStrings[12430] ?? DecodeAndCache(12430, 341446, 16);
        }
        public static string GetCachedString12431()
        {
            return CachedStrings[12431] ?? DecodeAndCache(12431, 341462, 32);
        }
        public static string GetCachedString12432()
        {
            // Another 3-unit range, 341494 to 341497.
            return CachedStrings[12432] ?? DecodeAndCache(12432, 341494, 3);
        }
        public static string GetCachedString12433()
        {
            return CachedStrings[12433] ?? DecodeAndCache(12433, 341497, 30);
        }
        public static string GetCachedString12434()
        {
            return CachedStrings[12434] ?? DecodeAndCache(12434, 341527, 18);
        }
        public static string GetCachedString12435()
        {
            return CachedStrings[12435] ?? DecodeAndCache(12435, 341545, 24);
        }
        public static string GetCachedString12436()
        {
            return CachedStrings[12436] ?? DecodeAndCache(12436, 341569, 18);
        }
        public static string GetCachedString12437()
        {
            // 341587 + 9 = 341596, the start of slot 12438.
            return CachedStrings[12437] ?? DecodeAndCache(12437, 341587, 9);
        }
        public static string GetCachedString12438()
        {
            return CachedStrings[12438] ?? DecodeAndCache(12438, 341596, 10);
        }
        public static string GetCachedString12439()
        {
            return CachedStrings[12439] ?? DecodeAndCache(12439, 341606, 19);
        }
        public static string GetCachedString12440()
        {
            return CachedStrings[12440] ?? DecodeAndCache(12440, 341625, 9);
        }
        public static string GetCachedString12441()
        {
            // Length 3 from 341634 to 341637. Slot 12442 then jumps to length 51, so neighbouring
            // lengths can differ widely.
            return CachedStrings[12441] ?? DecodeAndCache(12441, 341634, 3);
        }
        public static string GetCachedString12442()
        {
            return CachedStrings[12442] ?? DecodeAndCache(12442, 341637, 51);
        }
        public static string GetCachedString12443()
        {
            // Length 69 from 341688 to 341757.
            return CachedStrings[12443] ?? DecodeAndCache(12443, 341688, 69);
        }
        public static string GetCachedString12444()
        {
            return CachedStrings[12444] ?? DecodeAndCache(12444, 341757, 51);
        }
        public static string GetCachedString12445()
        {
            return CachedStrings[12445] ?? DecodeAndCache(12445, 341808, 31);
        }
        public static string GetCachedString12446()
        {
            return CachedStrings[12446] ?? DecodeAndCache(12446, 341839, 32);
        }
        public static string GetCachedString12447()
        {
            return CachedStrings[12447] ?? DecodeAndCache(12447, 341871, 9);
        }
        public static string GetCachedString12448()
        {
            return CachedStrings[12448] ?? DecodeAndCache(12448, 341880, 38);
        }
        public static string GetCachedString12449()
        {
            return CachedStrings[12449] ?? DecodeAndCache(12449, 341918, 20);
        }
        public static string GetCachedString12450()
        {
            // 341938 + 12 = 341950, the start of slot 12451.
            return CachedStrings[12450] ?? DecodeAndCache(12450, 341938, 12);
        }
        public static string GetCachedString12451()
        {
            return CachedStrings[12451] ?? DecodeAndCache(12451, 341950, 6);
        }
        public static string GetCachedString12452()
        {
            // Length 2, the shortest in this file, shared only with slots 12453, 12462, 12463 and
            // 12464. It covers 341956 to 341958.
            return CachedStrings[12452] ?? DecodeAndCache(12452, 341956, 2);
        }
        public static string GetCachedString12453()
        {
            // Second length-2 range, 341958 to 341960, directly after the first with nothing
            // between them.
            return CachedStrings[12453] ?? DecodeAndCache(12453, 341958, 2);
        }
        public static string GetCachedString12454()
        {
            return CachedStrings[12454] ?? DecodeAndCache(12454, 341960, 30);
        }
        public static string GetCachedString12455()
        {
            return CachedStrings[12455] ?? DecodeAndCache(12455, 341990, 3);
        }
        public static string GetCachedString12456()
        {
            return CachedStrings[12456] ?? DecodeAndCache(12456, 341993, 15);
        }
        public static string GetCachedString12457()
        {
            // 342008 + 8 = 342016, which slot 12458 uses as its start.
            return CachedStrings[12457] ?? DecodeAndCache(12457, 342008, 8);
        }
        public static string GetCachedString12458()
        {
            return CachedStrings[12458] ?? DecodeAndCache(12458, 342016, 39);
        }
        public static string GetCachedString12459()
        {
            return CachedStrings[12459] ?? DecodeAndCache(12459, 342055, 12);
        }
        public static string GetCachedString12460()
        {
            return CachedStrings[12460] ?? DecodeAndCache(12460, 342067, 12);
        }
        public static string GetCachedString12461()
        {
            return CachedStrings[12461] ?? DecodeAndCache(12461, 342079, 35);
        }
        public static string GetCachedString12462()
        {
            // First of three length-2 ranges in a row, starting at 342114.
            return CachedStrings[12462] ?? DecodeAndCache(12462, 342114, 2);
        }
        public static string GetCachedString12463()
        {
            // 342116 = 342114 + 2. The middle short range starts here.
            return CachedStrings[12463] ?? DecodeAndCache(12463, 342116, 2);
        }
        public static string GetCachedString12464()
        {
            // Third length-2 range. 342118 + 2 = 342120, where slot 12465 begins.
            return CachedStrings[12464] ?? DecodeAndCache(12464, 342118, 2);
        }
        public static string GetCachedString12465()
        {
            return CachedStrings[12465] ?? DecodeAndCache(12465, 342120, 8);
        }
        public static string GetCachedString12466()
        {
            return CachedStrings[12466] ?? DecodeAndCache(12466, 342128, 6);
        }
        public static string GetCachedString12467()
        {
            // Length 48 from 342134 to 342182.
            return CachedStrings[12467] ?? DecodeAndCache(12467, 342134, 48);
        }
        public static string GetCachedString12468()
        {
            return CachedStrings[12468] ?? DecodeAndCache(12468, 342182, 9);
        }
        public static string GetCachedString12469()
        {
            return CachedStrings[12469] ?? DecodeAndCache(12469, 342191, 7);
        }
        public static string GetCachedString12470()
        {
            return CachedStrings[12470] ?? DecodeAndCache(12470, 342198, 23);
        }
        public static string GetCachedString12471()
        {
            return CachedStrings[12471] ?? DecodeAndCache(12471, 342221, 10);
        }
        public static string GetCachedString12472()
        {
            // 342231 + 34 = 342265, the start of slot 12473.
            return CachedStrings[12472] ?? DecodeAndCache(12472, 342231, 34);
        }
        public static string GetCachedString12473()
        {
            return CachedStrings[12473] ?? DecodeAndCache(12473, 342265, 16);
        }
        public static string GetCachedString12474()
        {
            return CachedStrings[12474] ?? DecodeAndCache(12474, 342281, 30);
        }
        public static string GetCachedString12475()
        {
            // Length 5 from 342311 to 342316. Slots 12476 through 12478 keep the ranges short,
            // with lengths 5, 3 and 5.
            return CachedStrings[12475] ?? DecodeAndCache(12475, 342311, 5);
        }
        public static string GetCachedString12476()
        {
            return CachedStrings[12476] ?? DecodeAndCache(12476, 342316, 5);
        }
        public static string GetCachedString12477()
        {
            return CachedStrings[12477] ?? DecodeAndCache(12477, 342321, 3);
        }
        public static string GetCachedString12478()
        {
            // 342324 + 5 = 342329, the start of slot 12479.
            return CachedStrings[12478] ?? DecodeAndCache(12478, 342324, 5);
        }
        public static string GetCachedString12479()
        {
            return CachedStrings[12479] ?? DecodeAndCache(12479, 342329, 10);
        }
        public static string GetCachedString12480()
        {
            return CachedStrings[12480] ?? DecodeAndCache(12480, 342339, 4);
        }
        public static string GetCachedString12481()
        {
            return CachedStrings[12481] ?? DecodeAndCache(12481, 342343, 5);
        }
        public static string GetCachedString12482()
        {
            return CachedStrings[12482] ?? DecodeAndCache(12482, 342348, 13);
        }
        public static string GetCachedString12483()
        {
            // Range 342361 to 342371, length 10.
            return CachedStrings[12483] ?? DecodeAndCache(12483, 342361, 10);
        }
        public static string GetCachedString12484()
        {
            return CachedStrings[12484] ?? DecodeAndCache(12484, 342371, 17);
        }
        public static string GetCachedString12485()
        {
            return CachedStrings[12485] ?? DecodeAndCache(12485, 342388, 21);
        }
        public static string GetCachedString12486()
        {
            return CachedStrings[12486] ?? DecodeAndCache(12486, 342409, 25);
        }
        public static string GetCachedString12487()
        {
            return CachedStrings[12487] ?? DecodeAndCache(12487, 342434, 34);
        }
        public static string GetCachedString12488()
        {
            // 342468 + 37 = 342505, where slot 12489 begins.
            return CachedStrings[12488] ?? DecodeAndCache(12488, 342468, 37);
        }
        public static string GetCachedString12489()
        {
            return CachedStrings[12489] ?? DecodeAndCache(12489, 342505, 10);
        }
        public static string GetCachedString12490()
        {
            return CachedStrings[12490] ?? DecodeAndCache(12490, 342515, 40);
        }
        public static string GetCachedString12491()
        {
            return CachedStrings[12491] ?? DecodeAndCache(12491, 342555, 8);
        }
        public static string GetCachedString12492()
        {
            // Length 4 from 342563 to 342567.
            return CachedStrings[12492] ?? DecodeAndCache(12492, 342563, 4);
        }
        public static string GetCachedString12493()
        {
            return CachedStrings[12493] ?? DecodeAndCache(12493, 342567, 26);
        }
        public static string GetCachedString12494()
        {
            return CachedStrings[12494] ?? DecodeAndCache(12494, 342593, 8);
        }
        public static string GetCachedString12495()
        {
            // 342601 + 8 = 342609. Slots 12494 and 12495 both have length 8 and sit back to back.
            return CachedStrings[12495] ?? DecodeAndCache(12495, 342601, 8);
        }
        public static string GetCachedString12496()
        {
            return CachedStrings[12496] ?? DecodeAndCache(12496, 342609, 13);
        }
        public static string GetCachedString12497()
        {
            return CachedStrings[12497] ?? DecodeAndCache(12497, 342622, 9);
        }
        public static string GetCachedString12498()
        {
            return CachedStrings[12498] ?? DecodeAndCache(12498, 342631, 15);
        }
        public static string GetCachedString12499()
        {
            return CachedStrings[12499] ?? DecodeAndCache(12499, 342646, 20);
        }
        /// <summary>
        /// Worked offset: 342666 − 338598 = 4068, the summed lengths of the 167 slots from 12333
        /// through 12499.
        /// </summary>
        public static string GetCachedString12500()
        {
            // Range 342666 to 342697, length 31.
            return CachedStrings[12500] ?? DecodeAndCache(12500, 342666, 31);
        }
        public static string GetCachedString12501()
        {
            return CachedStrings[12501] ?? DecodeAndCache(12501, 342697, 9);
        }
        public static string GetCachedString12502()
        {
            return CachedStrings[12502] ?? DecodeAndCache(12502, 342706, 24);
        }
        public static string GetCachedString12503()
        {
            return CachedStrings[12503] ?? DecodeAndCache(12503, 342730, 10);
        }
        public static string GetCachedString12504()
        {
            return CachedStrings[12504] ?? DecodeAndCache(12504, 342740, 6);
        }
        public static string GetCachedString12505()
        {
            // 342746 + 14 = 342760, the start of slot 12506.
            return CachedStrings[12505] ?? DecodeAndCache(12505, 342746, 14);
        }
        public static string GetCachedString12506()
        {
            return CachedStrings[12506] ?? DecodeAndCache(12506, 342760, 24);
        }
        public static string GetCachedString12507()
        {
            return CachedStrings[12507] ?? DecodeAndCache(12507, 342784, 26);
        }
        public static string GetCachedString12508()
        {
            return CachedStrings[12508] ?? DecodeAndCache(12508, 342810, 28);
        }
        public static string GetCachedString12509()
        {
            return CachedStrings[12509] ?? DecodeAndCache(12509, 342838, 30);
        }
        public static string GetCachedString12510()
        {
            // Length 40 from 342868 to 342908.
            return CachedStrings[12510] ?? DecodeAndCache(12510, 342868, 40);
        }
        public static string GetCachedString12511()
        {
            return CachedStrings[12511] ?? DecodeAndCache(12511, 342908, 16);
        }
        public static string GetCachedString12512()
        {
            return CachedStrings[12512] ?? DecodeAndCache(12512, 342924, 30);
        }
        public static string GetCachedString12513()
        {
            return CachedStrings[12513] ?? DecodeAndCache(12513, 342954, 9);
        }
        public static string GetCachedString12514()
        {
            return CachedStrings[12514] ?? DecodeAndCache(12514, 342963, 23);
        }
        public static string GetCachedString12515()
        {
            // 342986 + 25 = 343011, where slot 12516 begins.
            return CachedStrings[12515] ?? DecodeAndCache(12515, 342986, 25);
        }
        public static string GetCachedString12516()
        {
            return CachedStrings[12516] ?? DecodeAndCache(12516, 343011, 34);
        }
        public static string GetCachedString12517()
        {
            return CachedStrings[12517] ?? DecodeAndCache(12517, 343045, 16);
        }
        public static string GetCachedString12518()
        {
            return CachedStrings[12518] ?? DecodeAndCache(12518, 343061, 14);
        }
        public static string GetCachedString12519()
        {
            return CachedStrings[12519] ?? DecodeAndCache(12519, 343075, 16);
        }
        public static string GetCachedString12520()
        {
            // Range 343091 to 343112, length 21.
            return CachedStrings[12520] ?? DecodeAndCache(12520, 343091, 21);
        }
        public static string GetCachedString12521()
        {
            return CachedStrings[12521] ?? DecodeAndCache(12521, 343112, 12);
        }
        public static string GetCachedString12522()
        {
            return CachedStrings[12522] ?? DecodeAndCache(12522, 343124, 25);
        }
        public static string GetCachedString12523()
        {
            return CachedStrings[12523] ?? DecodeAndCache(12523, 343149, 19);
        }
        public static string GetCachedString12524()
        {
            return CachedStrings[12524] ?? DecodeAndCache(12524, 343168, 27);
        }
        public static string GetCachedString12525()
        {
            // 343195 + 35 = 343230, the start of slot 12526.
            return CachedStrings[12525] ?? DecodeAndCache(12525, 343195, 35);
        }
        public static string GetCachedString12526()
        {
            return CachedStrings[12526] ?? DecodeAndCache(12526, 343230, 15);
        }
        public static string GetCachedString12527()
        {
            return CachedStrings[12527] ?? DecodeAndCache(12527, 343245, 14);
        }
        public static string GetCachedString12528()
        {
            return CachedStrings[12528] ?? DecodeAndCache(12528, 343259, 18);
        }
        public static string GetCachedString12529()
        {
            return CachedStrings[12529] ?? DecodeAndCache(12529, 343277, 14);
        }
        public static string GetCachedString12530()
        {
            // Length 8 from 343291 to 343299.
            return CachedStrings[12530] ?? DecodeAndCache(12530, 343291, 8);
        }
        public static string GetCachedString12531()
        {
            return CachedStrings[12531] ?? DecodeAndCache(12531, 343299, 11);
        }
        public static string GetCachedString12532()
        {
            return CachedStrings[12532] ?? DecodeAndCache(12532, 343310, 10);
        }
        public static string GetCachedString12533()
        {
            return CachedStrings[12533] ?? DecodeAndCache(12533, 343320, 23);
        }
        public static string GetCachedString12534()
        {
            return CachedStrings[12534] ?? DecodeAndCache(12534, 343343, 33);
        }
        public static string GetCachedString12535()
        {
            // 343376 + 9 = 343385, where slot 12536 starts.
            return CachedStrings[12535] ?? DecodeAndCache(12535, 343376, 9);
        }
        public static string GetCachedString12536()
        {
            return CachedStrings[12536] ?? DecodeAndCache(12536, 343385, 23);
        }
        public static string GetCachedString12537()
        {
            return CachedStrings[12537] ?? DecodeAndCache(12537, 343408, 23);
        }
        public static string GetCachedString12538()
        {
            return CachedStrings[12538] ?? DecodeAndCache(12538, 343431, 25);
        }
        public static string GetCachedString12539()
        {
            // Length 46 from 343456 to 343502.
            return CachedStrings[12539] ?? DecodeAndCache(12539, 343456, 46);
        }
        public static string GetCachedString12540()
        {
            return CachedStrings[12540] ?? DecodeAndCache(12540, 343502, 12);
        }
        public static string GetCachedString12541()
        {
            return CachedStrings[12541] ?? DecodeAndCache(12541, 343514, 19);
        }
        public static string GetCachedString12542()
        {
            return CachedStrings[12542] ?? DecodeAndCache(12542, 343533, 22);
        }
        public static string GetCachedString12543()
        {
            return CachedStrings[12543] ?? DecodeAndCache(12543, 343555, 20);
        }
        public static string GetCachedString12544()
        {
            return CachedStrings[12544] ?? DecodeAndCache(12544, 343575, 17);
        }
        public static string GetCachedString12545()
        {
            // 343592 + 19 = 343611, the start of slot 12546.
            return CachedStrings[12545] ?? DecodeAndCache(12545, 343592, 19);
        }
        public static string GetCachedString12546()
        {
            return CachedStrings[12546] ?? DecodeAndCache(12546, 343611, 25);
        }
        public static string GetCachedString12547()
        {
            return CachedStrings[12547] ?? DecodeAndCache(12547, 343636, 14);
        }
        public static string GetCachedString12548()
        {
            return CachedStrings[12548] ?? DecodeAndCache(12548, 343650, 28);
        }
        public static string GetCachedString12549()
        {
            return CachedStrings[12549] ?? DecodeAndCache(12549, 343678, 41);
        }
        public static string GetCachedString12550()
        {
            // Range 343719 to 343753, length 34.
            return CachedStrings[12550] ?? DecodeAndCache(12550, 343719, 34);
        }
        public static string GetCachedString12551()
        {
            return CachedStrings[12551] ?? DecodeAndCache(12551, 343753, 19);
        }
        public static string GetCachedString12552()
        {
            return CachedStrings[12552] ?? DecodeAndCache(12552, 343772, 18);
        }
        public static string GetCachedString12553()
        {
            return CachedStrings[12553] ?? DecodeAndCache(12553, 343790, 27);
        }
        public static string GetCachedString12554()
        {
            return CachedStrings[12554] ?? DecodeAndCache(12554, 343817, 12);
        }
        public static string GetCachedString12555()
        {
            return CachedStrings[12555] ?? DecodeAndCache(12555, 343829, 14);
        }
        public static string GetCachedString12556()
        {
            // 343843 + 36 = 343879, where slot 12557 begins.
            return CachedStrings[12556] ?? DecodeAndCache(12556, 343843, 36);
        }
        public static string GetCachedString12557()
        {
            return CachedStrings[12557] ?? DecodeAndCache(12557, 343879, 20);
        }
        public static string GetCachedString12558()
        {
            return CachedStrings[12558] ?? DecodeAndCache(12558, 343899, 39);
        }
        public static string GetCachedString12559()
        {
            return CachedStrings[12559] ?? DecodeAndCache(12559, 343938, 25);
        }
        public static string GetCachedString12560()
        {
            return CachedStrings[12560] ?? DecodeAndCache(12560, 343963, 21);
        }
        public static string GetCachedString12561()
        {
            return CachedStrings[12561] ?? DecodeAndCache(12561, 343984, 27);
        }
        public static string GetCachedString12562()
        {
            return CachedStrings[12562] ?? DecodeAndCache(12562, 344011, 29);
        }
        public static string GetCachedString12563()
        {
            // Length 112 spans 344040 to 344152, the second longest range here. It is still passed
            // to DecodeAndCache in one call, the same as every other slot.
            return CachedStrings[12563] ?? DecodeAndCache(12563, 344040, 112);
        }
        public static string GetCachedString12564()
        {
            return CachedStrings[12564] ?? DecodeAndCache(12564, 344152, 30);
        }
        public static string GetCachedString12565()
        {
            return CachedStrings[12565] ?? DecodeAndCache(12565, 344182, 8);
        }
        public static string GetCachedString12566()
        {
            return CachedStrings[12566] ?? DecodeAndCache(12566, 344190, 29);
        }
        public static string GetCachedString12567()
        {
            // 344219 + 47 = 344266, the start of slot 12568.
            return CachedStrings[12567] ?? DecodeAndCache(12567, 344219, 47);
        }
        public static string GetCachedString12568()
        {
            return CachedStrings[12568] ?? DecodeAndCache(12568, 344266, 48);
        }
        public static string GetCachedString12569()
        {
            return CachedStrings[12569] ?? DecodeAndCache(12569, 344314, 51);
        }
        public static string GetCachedString12570()
        {
            return CachedStrings[12570] ?? DecodeAndCache(12570, 344365, 36);
        }
        public static string GetCachedString12571()
        {
            return CachedStrings[12571] ?? DecodeAndCache(12571, 344401, 44);
        }
        public static string GetCachedString12572()
        {
            return CachedStrings[12572] ?? DecodeAndCache(12572, 344445, 29);
        }
        public static string GetCachedString12573()
        {
            // Length 82 from 344474 to 344556, followed directly by slot 12574.
            return CachedStrings[12573] ?? DecodeAndCache(12573, 344474, 82);
        }
        public static string GetCachedString12574()
        {
            // Length 98 from 344556 to 344654. Two long ranges in a row still meet end to start
            // with no gap.
            return CachedStrings[12574] ?? DecodeAndCache(12574, 344556, 98);
        }
        public static string GetCachedString12575()
        {
            return CachedStrings[12575] ?? DecodeAndCache(12575, 344654, 20);
        }
        public static string GetCachedString12576()
        {
            // 344674 + 78 = 344752, where slot 12577 begins.
            return CachedStrings[12576] ?? DecodeAndCache(12576, 344674, 78);
        }
        public static string GetCachedString12577()
        {
            return CachedStrings[12577] ?? DecodeAndCache(12577, 344752, 55);
        }
        public static string GetCachedString12578()
        {
            return CachedStrings[12578] ?? DecodeAndCache(12578, 344807, 33);
        }
        public static string GetCachedString12579()
        {
            return CachedStrings[12579] ?? DecodeAndCache(12579, 344840, 29);
        }
        public static string GetCachedString12580()
        {
            return CachedStrings[12580] ?? DecodeAndCache(12580, 344869, 38);
        }
        public static string GetCachedString12581()
        {
            return CachedStrings[12581] ?? DecodeAndCache(12581, 344907, 7);
        }
        public static string GetCachedString12582()
        {
            // Length 87 from 344914 to 345001. Slot 12639 has the same length at 346597.
            return CachedStrings[12582] ?? DecodeAndCache(12582, 344914, 87);
        }
        public static string GetCachedString12583()
        {
            return CachedStrings[12583] ?? DecodeAndCache(12583, 345001, 35);
        }
        public static string GetCachedString12584()
        {
            return CachedStrings[12584] ?? DecodeAndCache(12584, 345036, 17);
        }
        public static string GetCachedString12585()
        {
            return CachedStrings[12585] ?? DecodeAndCache(12585, 345053, 16);
        }
        public static string GetCachedString12586()
        {
            return CachedStrings[12586] ?? DecodeAndCache(12586, 345069, 27);
        }
        public static string GetCachedString12587()
        {
            // Third length-79 range in the file, 345096 to 345175.
            return CachedStrings[12587] ?? DecodeAndCache(12587, 345096, 79);
        }
        public static string GetCachedString12588()
        {
            return CachedStrings[12588] ?? DecodeAndCache(12588, 345175, 35);
        }
        public static string GetCachedString12589()
        {
            return CachedStrings[12589] ?? DecodeAndCache(12589, 345210, 28);
        }
        public static string GetCachedString12590()
        {
            return CachedStrings[12590] ?? DecodeAndCache(12590, 345238, 25);
        }
        public static string GetCachedString12591()
        {
            return CachedStrings[12591] ?? DecodeAndCache(12591, 345263, 19);
        }
        public static string GetCachedString12592()
        {
            return CachedStrings[12592] ?? DecodeAndCache(12592, 345282, 17);
        }
        public static string GetCachedString12593()
        {
            return CachedStrings[12593] ?? DecodeAndCache(12593, 345299, 27);
        }
        public static string GetCachedString12594()
        {
            return CachedStrings[12594] ?? DecodeAndCache(12594, 345326, 19);
        }
        public static string GetCachedString12595()
        {
            // 345345 + 66 = 345411, the start of slot 12596.
            return CachedStrings[12595] ?? DecodeAndCache(12595, 345345, 66);
        }
        public static string GetCachedString12596()
        {
            return CachedStrings[12596] ?? DecodeAndCache(12596, 345411, 31);
        }
        public static string GetCachedString12597()
        {
            return CachedStrings[12597] ?? DecodeAndCache(12597, 345442, 36);
        }
        public static string GetCachedString12598()
        {
            // Length 92 from 345478 to 345570.
            return CachedStrings[12598] ?? DecodeAndCache(12598, 345478, 92);
        }
        public static string GetCachedString12599()
        {
            return CachedStrings[12599] ?? DecodeAndCache(12599, 345570, 36);
        }
        /// <summary>
        /// Worked offset: 345606 − 338598 = 7008, the total length of the 267 slots from 12333
        /// through 12599.
        /// </summary>
        public static string GetCachedString12600()
        {
            // Range 345606 to 345623, length 17.
            return CachedStrings[12600] ?? DecodeAndCache(12600, 345606, 17);
        }
        public static string GetCachedString12601()
        {
            return CachedStrings[12601] ?? DecodeAndCache(12601, 345623, 16);
        }
        public static string GetCachedString12602()
        {
            return CachedStrings[12602] ?? DecodeAndCache(12602, 345639, 9);
        }
        public static string GetCachedString12603()
        {
            return CachedStrings[12603] ?? DecodeAndCache(12603, 345648, 32);
        }
        public static string GetCachedString12604()
        {
            return CachedStrings[12604] ?? DecodeAndCache(12604, 345680, 18);
        }
        public static string GetCachedString12605()
        {
            // 345698 + 53 = 345751, exactly where the longest range starts.
            return CachedStrings[12605] ?? DecodeAndCache(12605, 345698, 53);
        }
        public static string GetCachedString12606()
        {
            // Length 122, the longest in this file, covers 345751 to 345873. Slot 12607 starts
            // right at 345873.
            return CachedStrings[12606] ?? DecodeAndCache(12606, 345751, 122);
        }
        public static string GetCachedString12607()
        {
            return CachedStrings[12607] ?? DecodeAndCache(12607, 345873, 26);
        }
        public static string GetCachedString12608()
        {
            return CachedStrings[12608] ?? DecodeAndCache(12608, 345899, 37);
        }
        public static string GetCachedString12609()
        {
            return CachedStrings[12609] ?? DecodeAndCache(12609, 345936, 19);
        }
        public static string GetCachedString12610()
        {
            return CachedStrings[12610] ?? DecodeAndCache(12610, 345955, 19);
        }
        public static string GetCachedString12611()
        {
            return CachedStrings[12611] ?? DecodeAndCache(12611, 345974, 13);
        }
        public static string GetCachedString12612()
        {
            return CachedStrings[12612] ?? DecodeAndCache(12612, 345987, 30);
        }
        public static string GetCachedString12613()
        {
            // 346017 + 8 = 346025, where slot 12614 begins.
            return CachedStrings[12613] ?? DecodeAndCache(12613, 346017, 8);
        }
        public static string GetCachedString12614()
        {
            return CachedStrings[12614] ?? DecodeAndCache(12614, 346025, 33);
        }
        public static string GetCachedString12615()
        {
            return CachedStrings[12615] ?? DecodeAndCache(12615, 346058, 36);
        }
        public static string GetCachedString12616()
        {
            return CachedStrings[12616] ?? DecodeAndCache(12616, 346094, 9);
        }
        public static string GetCachedString12617()
        {
            return CachedStrings[12617] ?? DecodeAndCache(12617, 346103, 10);
        }
        public static string GetCachedString12618()
        {
            return CachedStrings[12618] ?? DecodeAndCache(12618, 346113, 43);
        }
        public static string GetCachedString12619()
        {
            // Length 99 from 346156 to 346255.
            return CachedStrings[12619] ?? DecodeAndCache(12619, 346156, 99);
        }
        public static string GetCachedString12620()
        {
            return CachedStrings[12620] ?? DecodeAndCache(12620, 346255, 43);
        }
        public static string GetCachedString12621()
        {
            // Length 3 from 346298 to 346301, a short range between two longer ones.
            return CachedStrings[12621] ?? DecodeAndCache(12621, 346298, 3);
        }
        public static string GetCachedString12622()
        {
            return CachedStrings[12622] ?? DecodeAndCache(12622, 346301, 23);
        }
        public static string GetCachedString12623()
        {
            return CachedStrings[12623] ?? DecodeAndCache(12623, 346324, 10);
        }
        public static string GetCachedString12624()
        {
            return CachedStrings[12624] ?? DecodeAndCache(12624, 346334, 26);
        }
        public static string GetCachedString12625()
        {
            return CachedStrings[12625] ?? DecodeAndCache(12625, 346360, 17);
        }
        public static string GetCachedString12626()
        {
            return CachedStrings[12626] ?? DecodeAndCache(12626, 346377, 25);
        }
        public static string GetCachedString12627()
        {
            return CachedStrings[12627] ?? DecodeAndCache(12627, 346402, 15);
        }
        public static string GetCachedString12628()
        {
            // 346417 + 8 = 346425, the start of slot 12629.
            return CachedStrings[12628] ?? DecodeAndCache(12628, 346417, 8);
        }
        public static string GetCachedString12629()
        {
            return CachedStrings[12629] ?? DecodeAndCache(12629, 346425, 5);
        }
        public static string GetCachedString12630()
        {
            return CachedStrings[12630] ?? DecodeAndCache(12630, 346430, 6);
        }
        public static string GetCachedString12631()
        {
            return CachedStrings[12631] ?? DecodeAndCache(12631, 346436, 9);
        }
        public static string GetCachedString12632()
        {
            // Range 346445 to 346467, length 22.
            return CachedStrings[12632] ?? DecodeAndCache(12632, 346445, 22);
        }
        public static string GetCachedString12633()
        {
            return CachedStrings[12633] ?? DecodeAndCache(12633, 346467, 15);
        }
        public static string GetCachedString12634()
        {
            return CachedStrings[12634] ?? DecodeAndCache(12634, 346482, 18);
        }
        public static string GetCachedString12635()
        {
            return CachedStrings[12635] ?? DecodeAndCache(12635, 346500, 26);
        }
        public static string GetCachedString12636()
        {
            return CachedStrings[12636] ?? DecodeAndCache(12636, 346526, 16);
        }
        public static string GetCachedString12637()
        {
            return CachedStrings[12637] ?? DecodeAndCache(12637, 346542, 30);
        }
        public static string GetCachedString12638()
        {
            return CachedStrings[12638] ?? DecodeAndCache(12638, 346572, 25);
        }
        public static string GetCachedString12639()
        {
            // 346597 + 87 = 346684, the start of slot 12640.
            return CachedStrings[12639] ?? DecodeAndCache(12639, 346597, 87);
        }
        public static string GetCachedString12640()
        {
            return CachedStrings[12640] ?? DecodeAndCache(12640, 346684, 25);
        }
        public static string GetCachedString12641()
        {
            return CachedStrings[12641] ?? DecodeAndCache(12641, 346709, 35);
        }
        public static string GetCachedString12642()
        {
            // Length 91 from 346744 to 346835.
            return CachedStrings[12642] ?? DecodeAndCache(12642, 346744, 91);
        }
        public static string GetCachedString12643()
        {
            return CachedStrings[12643] ?? DecodeAndCache(12643, 346835, 35);
        }
        public static string GetCachedString12644()
        {
            return CachedStrings[12644] ?? DecodeAndCache(12644, 346870, 21);
        }
        public static string GetCachedString12645()
        {
            return CachedStrings[12645] ?? DecodeAndCache(12645, 346891, 30);
        }
        public static string GetCachedString12646()
        {
            // 346921 + 33 = 346954, where slot 12647 begins.
            return CachedStrings[12646] ?? DecodeAndCache(12646, 346921, 33);
        }
        public static string GetCachedString12647()
        {
            return CachedStrings[12647] ?? DecodeAndCache(12647, 346954, 28);
        }
        public static string GetCachedString12648()
        {
            return CachedStrings[12648] ?? DecodeAndCache(12648, 346982, 28);
        }
        public static string GetCachedString12649()
        {
            return CachedStrings[12649] ?? DecodeAndCache(12649, 347010, 38);
        }
        public static string GetCachedString12650()
        {
            // Length 94 from 347048 to 347142.
            return CachedStrings[12650] ?? DecodeAndCache(12650, 347048, 94);
        }
        public static string GetCachedString12651()
        {
            return CachedStrings[12651] ?? DecodeAndCache(12651, 347142, 38);
        }
        /// <summary>
        /// Last slot of the run. CachedStrings must accept every index from 12333 up to this one,
        /// 12652.
        /// </summary>
        public static string GetCachedString12652()
        {
            // 347180 + 24 = 347204 ends the run. 347204 − 338598 = 8606, the sum of all 320
            // lengths in this file.
            return CachedStrings[12652] ?? DecodeAndCache(12652, 347180, 24);
        }
    }
}
