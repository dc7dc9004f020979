/*
 * Returns strings by fixed slot number, with one public static accessor for each slot from 9439
 * through 9761, 323 in all. Each accessor reads CachedStrings at its own slot. Only when that
 * entry is null does it call DecodeAndCache and return what that call gives back. The call takes
 * three arguments: the same slot number, a start position and a length. The start positions are
 * chained, so each slot starts at the previous slot's start plus the previous length. Together the
 * slots cover 244974 up to but not including 254821, a run of 9847 units with no gaps or overlaps,
 * and no accessor here writes to CachedStrings itself.
 */
namespace Localization
{
    internal partial class StringTable
    {
        /// <summary>
        /// First slot in this run: it starts at 244974 with length 51, so its span ends just before
        /// 245025, which is exactly where slot 9440 begins. The class is internal, so public on
        /// these accessors makes them visible only inside the assembly.
        /// </summary>
        public static string GetCachedString9439()
        {
            // The ?? operator tests for null only, so an entry holding an empty string counts as
            // present and is returned without calling DecodeAndCache. When the entry is null,
            // DecodeAndCache's result is returned as is, null included. No lock is taken, so two
            // threads that both find the slot null can each make the call.
            return CachedStrings[9439] ?? DecodeAndCache(9439, 244974, 51);
        }

        /// <summary>
        /// Start 245025 is 244974 + 51, the previous slot's start plus its length. Length 39 then
        /// puts slot 9441 at 245064.
        /// </summary>
        public static string GetCachedString9440()
        {
            // The first argument repeats the index used on CachedStrings. Both must name the same
            // slot, or the null check and the DecodeAndCache call would concern different slots.
            return CachedStrings[9440] ?? DecodeAndCache(9440, 245025, 39);
        }

        /// <summary>
        /// Length 41 from 245064 reaches 245105, the start of slot 9442. Changing this length
        /// without moving every later start by the same amount would break the chain that all later
        /// slots rely on.
        /// </summary>
        public static string GetCachedString9441()
        {
            return CachedStrings[9441] ?? DecodeAndCache(9441, 245064, 41);
        }

        /// <summary>
        /// Slot 9442 spans 23 units from 245105 and ends before 245128. Every start in this run is
        /// a running total of the lengths before it, so this start also moves if any earlier length
        /// changes.
        /// </summary>
        public static string GetCachedString9442()
        {
            // A hit costs one index read and one null test. The right side of ?? is evaluated only
            // when the test fails, so DecodeAndCache is never called for a slot that already holds
            // a string.
            return CachedStrings[9442] ?? DecodeAndCache(9442, 245105, 23);
        }

        /// <summary>
        /// Length 41 also appears at slot 9441, but at a different start, 245128 against 245064.
        /// Equal lengths therefore do not mean equal spans.
        /// </summary>
        public static string GetCachedString9443()
        {
            return CachedStrings[9443] ?? DecodeAndCache(9443, 245128, 41);
        }

        public static string GetCachedString9444()
        {
            return CachedStrings[9444] ?? DecodeAndCache(9444, 245169, 20);
        }

        /// <summary>
        /// From 245189, length 42 ends before 245231, the start of slot 9446.
        /// </summary>
        public static string GetCachedString9445()
        {
            return CachedStrings[9445] ?? DecodeAndCache(9445, 245189, 42);
        }

        public static string GetCachedString9446()
        {
            return CachedStrings[9446] ?? DecodeAndCache(9446, 245231, 10);
        }

        /// <summary>
        /// A short span of 7 units from 245241, ending before 245248.
        /// </summary>
        public static string GetCachedString9447()
        {
            return CachedStrings[9447] ?? DecodeAndCache(9447, 245241, 7);
        }

        public static string GetCachedString9448()
        {
            return CachedStrings[9448] ?? DecodeAndCache(9448, 245248, 43);
        }

        /// <summary>
        /// Length 3 from 245291 ends before 245294. The body is a single expression with no try
        /// block, so any exception from reading CachedStrings or from DecodeAndCache reaches the
        /// caller unchanged.
        /// </summary>
        public static string GetCachedString9449()
        {
            return CachedStrings[9449] ?? DecodeAndCache(9449, 245291, 3);
        }

        public static string GetCachedString9450()
        {
            return CachedStrings[9450] ?? DecodeAndCache(9450, 245294, 8);
        }

        /// <summary>
        /// Length 6 from 245302 gives 245308 as the start of slot 9452.
        /// </summary>
        public static string GetCachedString9451()
        {
            return CachedStrings[9451] ?? DecodeAndCache(9451, 245302, 6);
        }

        public static string GetCachedString9452()
        {
            return CachedStrings[9452] ?? DecodeAndCache(9452, 245308, 15);
        }

        public static string GetCachedString9453()
        {
            return CachedStrings[9453] ?? DecodeAndCache(9453, 245323, 45);
        }

        /// <summary>
        /// Length 55 from 245368 carries the chain to 245423.
        /// </summary>
        public static string GetCachedString9454()
        {
            return CachedStrings[9454] ?? DecodeAndCache(9454, 245368, 55);
        }

        public static string GetCachedString9455()
        {
            return CachedStrings[9455] ?? DecodeAndCache(9455, 245423, 18);
        }

        /// <summary>
        /// 245441 + 19 = 245460, the start of slot 9457.
        /// </summary>
        public static string GetCachedString9456()
        {
            return CachedStrings[9456] ?? DecodeAndCache(9456, 245441, 19);
        }

        public static string GetCachedString9457()
        {
            return CachedStrings[9457] ?? DecodeAndCache(9457, 245460, 14);
        }

        /// <summary>
        /// Length 4 at 245474, so slot 9459 starts at 245478.
        /// </summary>
        public static string GetCachedString9458()
        {
            return CachedStrings[9458] ?? DecodeAndCache(9458, 245474, 4);
        }

        public static string GetCachedString9459()
        {
            return CachedStrings[9459] ?? DecodeAndCache(9459, 245478, 11);
        }

        /// <summary>
        /// 245489 + 38 = 245527 for slot 9461.
        /// </summary>
        public static string GetCachedString9460()
        {
            return CachedStrings[9460] ?? DecodeAndCache(9460, 245489, 38);
        }

        public static string GetCachedString9461()
        {
            return CachedStrings[9461] ?? DecodeAndCache(9461, 245527, 15);
        }

        /// <summary>
        /// The first span here longer than 100: 103 units from 245542, so slot 9463 begins at
        /// 245645.
        /// </summary>
        public static string GetCachedString9462()
        {
            return CachedStrings[9462] ?? DecodeAndCache(9462, 245542, 103);
        }

        public static string GetCachedString9463()
        {
            return CachedStrings[9463] ?? DecodeAndCache(9463, 245645, 34);
        }

        public static string GetCachedString9464()
        {
            return CachedStrings[9464] ?? DecodeAndCache(9464, 245679, 3);
        }

        /// <summary>
        /// 74 units from 245682 give 245756 as the start of slot 9466.
        /// </summary>
        public static string GetCachedString9465()
        {
            return CachedStrings[9465] ?? DecodeAndCache(9465, 245682, 74);
        }

        public static string GetCachedString9466()
        {
            return CachedStrings[9466] ?? DecodeAndCache(9466, 245756, 65);
        }

        /// <summary>
        /// 245821 + 21 = 245842, where slot 9468 begins.
        /// </summary>
        public static string GetCachedString9467()
        {
            return CachedStrings[9467] ?? DecodeAndCache(9467, 245821, 21);
        }

        public static string GetCachedString9468()
        {
            return CachedStrings[9468] ?? DecodeAndCache(9468, 245842, 8);
        }

        public static string GetCachedString9469()
        {
            return CachedStrings[9469] ?? DecodeAndCache(9469, 245850, 24);
        }

        /// <summary>
        /// 109 units from 245874 reach 245983, the start of slot 9471.
        /// </summary>
        public static string GetCachedString9470()
        {
            // This method never writes to CachedStrings[9470]. Whether a later call finds the slot
            // filled depends only on what DecodeAndCache does with the slot number it receives.
            return CachedStrings[9470] ?? DecodeAndCache(9470, 245874, 109);
        }

        public static string GetCachedString9471()
        {
            return CachedStrings[9471] ?? DecodeAndCache(9471, 245983, 33);
        }

        public static string GetCachedString9472()
        {
            // 246016 + 59 = 246075, the start of slot 9473.
            return CachedStrings[9472] ?? DecodeAndCache(9472, 246016, 59);
        }

        public static string GetCachedString9473()
        {
            return CachedStrings[9473] ?? DecodeAndCache(9473, 246075, 24);
        }

        public static string GetCachedString9474()
        {
            return CachedStrings[9474] ?? DecodeAndCache(9474, 246099, 15);
        }

        public static string GetCachedString9475()
        {
            return CachedStrings[9475] ?? DecodeAndCache(9475, 246114, 43);
        }

        public static string GetCachedString9476()
        {
            return CachedStrings[9476] ?? DecodeAndCache(9476, 246157, 51);
        }

        /// <summary>
        /// Length 6 from 246208 ends before 246214.
        /// </summary>
        public static string GetCachedString9477()
        {
            return CachedStrings[9477] ?? DecodeAndCache(9477, 246208, 6);
        }

        public static string GetCachedString9478()
        {
            return CachedStrings[9478] ?? DecodeAndCache(9478, 246214, 10);
        }

        public static string GetCachedString9479()
        {
            return CachedStrings[9479] ?? DecodeAndCache(9479, 246224, 28);
        }

        public static string GetCachedString9480()
        {
            return CachedStrings[9480] ?? DecodeAndCache(9480, 246252, 33);
        }

        /// <summary>
        /// The longest span in this run: 123 units from 246285, ending before 246408, where slot
        /// 9482 starts.
        /// </summary>
        public static string GetCachedString9481()
        {
            return CachedStrings[9481] ?? DecodeAndCache(9481, 246285, 123);
        }

        public static string GetCachedString9482()
        {
            return CachedStrings[9482] ?? DecodeAndCache(9482, 246408, 16);
        }

        public static string GetCachedString9483()
        {
            return CachedStrings[9483] ?? DecodeAndCache(9483, 246424, 21);
        }

        public static string GetCachedString9484()
        {
            return CachedStrings[9484] ?? DecodeAndCache(9484, 246445, 19);
        }

        public static string GetCachedString9485()
        {
            return CachedStrings[9485] ?? DecodeAndCache(9485, 246464, 45);
        }

        /// <summary>
        /// 246509 + 15 = 246524 for slot 9487.
        /// </summary>
        public static string GetCachedString9486()
        {
            return CachedStrings[9486] ?? DecodeAndCache(9486, 246509, 15);
        }

        public static string GetCachedString9487()
        {
            return CachedStrings[9487] ?? DecodeAndCache(9487, 246524, 36);
        }

        public static string GetCachedString9488()
        {
            return CachedStrings[9488] ?? DecodeAndCache(9488, 246560, 25);
        }

        /// <summary>
        /// 38 units from 246585 reach 246623.
        /// </summary>
        public static string GetCachedString9489()
        {
            return CachedStrings[9489] ?? DecodeAndCache(9489, 246585, 38);
        }

        public static string GetCachedString9490()
        {
            return CachedStrings[9490] ?? DecodeAndCache(9490, 246623, 19);
        }

        /// <summary>
        /// Slots 9491, 9492 and 9493 each have length 42, so their starts step by 42 through
        /// 246642, 246684 and 246726. Slot 9494 then follows at 246768.
        /// </summary>
        public static string GetCachedString9491()
        {
            return CachedStrings[9491] ?? DecodeAndCache(9491, 246642, 42);
        }

        public static string GetCachedString9492()
        {
            return CachedStrings[9492] ?? DecodeAndCache(9492, 246684, 42);
        }

        public static string GetCachedString9493()
        {
            return CachedStrings[9493] ?? DecodeAndCache(9493, 246726, 42);
        }

        public static string GetCachedString9494()
        {
            return CachedStrings[9494] ?? DecodeAndCache(9494, 246768, 49);
        }

        public static string GetCachedString9495()
        {
            return CachedStrings[9495] ?? DecodeAndCache(9495, 246817, 40);
        }

        public static string GetCachedString9496()
        {
            return CachedStrings[9496] ?? DecodeAndCache(9496, 246857, 21);
        }

        public static string GetCachedString9497()
        {
            return CachedStrings[9497] ?? DecodeAndCache(9497, 246878, 14);
        }

        /// <summary>
        /// Slots 9498 through 9503 all have length 21, so their starts rise by 21 each time, from
        /// 246892 to 246997. Slot 9504 breaks the run with length 17 at 247018.
        /// </summary>
        public static string GetCachedString9498()
        {
            return CachedStrings[9498] ?? DecodeAndCache(9498, 246892, 21);
        }

        public static string GetCachedString9499()
        {
            return CachedStrings[9499] ?? DecodeAndCache(9499, 246913, 21);
        }

        public static string GetCachedString9500()
        {
            // If CachedStrings itself were null, this read would throw NullReferenceException
            // before the null test. It has to be in place before the first accessor call.
            return CachedStrings[9500] ?? DecodeAndCache(9500, 246934, 21);
        }

        public static string GetCachedString9501()
        {
            return CachedStrings[9501] ?? DecodeAndCache(9501, 246955, 21);
        }

        public static string GetCachedString9502()
        {
            return CachedStrings[9502] ?? DecodeAndCache(9502, 246976, 21);
        }

        public static string GetCachedString9503()
        {
            return CachedStrings[9503] ?? DecodeAndCache(9503, 246997, 21);
        }

        /// <summary>
        /// 247018 + 17 = 247035. Slot 9505 then returns to length 21.
        /// </summary>
        public static string GetCachedString9504()
        {
            return CachedStrings[9504] ?? DecodeAndCache(9504, 247018, 17);
        }

        public static string GetCachedString9505()
        {
            return CachedStrings[9505] ?? DecodeAndCache(9505, 247035, 21);
        }

        public static string GetCachedString9506()
        {
            return CachedStrings[9506] ?? DecodeAndCache(9506, 247056, 66);
        }

        /// <summary>
        /// Length 3 at 247122, so slot 9508 starts at 247125.
        /// </summary>
        public static string GetCachedString9507()
        {
            return CachedStrings[9507] ?? DecodeAndCache(9507, 247122, 3);
        }

        public static string GetCachedString9508()
        {
            return CachedStrings[9508] ?? DecodeAndCache(9508, 247125, 26);
        }

        public static string GetCachedString9509()
        {
            return CachedStrings[9509] ?? DecodeAndCache(9509, 247151, 7);
        }

        /// <summary>
        /// 60 units from 247158 reach 247218.
        /// </summary>
        public static string GetCachedString9510()
        {
            return CachedStrings[9510] ?? DecodeAndCache(9510, 247158, 60);
        }

        public static string GetCachedString9511()
        {
            return CachedStrings[9511] ?? DecodeAndCache(9511, 247218, 51);
        }

        public static string GetCachedString9512()
        {
            return CachedStrings[9512] ?? DecodeAndCache(9512, 247269, 19);
        }

        public static string GetCachedString9513()
        {
            return CachedStrings[9513] ?? DecodeAndCache(9513, 247288, 14);
        }

        public static string GetCachedString9514()
        {
            return CachedStrings[9514] ?? DecodeAndCache(9514, 247302, 22);
        }

        /// <summary>
        /// 247324 + 32 = 247356, the start of slot 9516.
        /// </summary>
        public static string GetCachedString9515()
        {
            return CachedStrings[9515] ?? DecodeAndCache(9515, 247324, 32);
        }

        public static string GetCachedString9516()
        {
            return CachedStrings[9516] ?? DecodeAndCache(9516, 247356, 5);
        }

        /// <summary>
        /// 109 units from 247361 reach 247470.
        /// </summary>
        public static string GetCachedString9517()
        {
            return CachedStrings[9517] ?? DecodeAndCache(9517, 247361, 109);
        }

        public static string GetCachedString9518()
        {
            return CachedStrings[9518] ?? DecodeAndCache(9518, 247470, 4);
        }

        /// <summary>
        /// Slots 9519 and 9520 share length 85: 247474 + 85 = 247559, and 247559 + 85 = 247644 for
        /// slot 9521.
        /// </summary>
        public static string GetCachedString9519()
        {
            return CachedStrings[9519] ?? DecodeAndCache(9519, 247474, 85);
        }

        public static string GetCachedString9520()
        {
            return CachedStrings[9520] ?? DecodeAndCache(9520, 247559, 85);
        }

        public static string GetCachedString9521()
        {
            return CachedStrings[9521] ?? DecodeAndCache(9521, 247644, 20);
        }

        public static string GetCachedString9522()
        {
            return CachedStrings[9522] ?? DecodeAndCache(9522, 247664, 29);
        }

        /// <summary>
        /// 107 units from 247693 reach 247800.
        /// </summary>
        public static string GetCachedString9523()
        {
            return CachedStrings[9523] ?? DecodeAndCache(9523, 247693, 107);
        }

        public static string GetCachedString9524()
        {
            return CachedStrings[9524] ?? DecodeAndCache(9524, 247800, 47);
        }

        public static string GetCachedString9525()
        {
            return CachedStrings[9525] ?? DecodeAndCache(9525, 247847, 17);
        }

        /// <summary>
        /// Slots 9526 and 9527 both have length 9, at 247864 and 247873, and slot 9528 follows at
        /// 247882.
        /// </summary>
        public static string GetCachedString9526()
        {
            return CachedStrings[9526] ?? DecodeAndCache(9526, 247864, 9);
        }

        public static string GetCachedString9527()
        {
            return CachedStrings[9527] ?? DecodeAndCache(9527, 247873, 9);
        }

        public static string GetCachedString9528()
        {
            return CachedStrings[9528] ?? DecodeAndCache(9528, 247882, 15);
        }

        public static string GetCachedString9529()
        {
            return CachedStrings[9529] ?? DecodeAndCache(9529, 247897, 18);
        }

        public static string GetCachedString9530()
        {
            return CachedStrings[9530] ?? DecodeAndCache(9530, 247915, 24);
        }

        /// <summary>
        /// Length 8 from 247939 ends before 247947.
        /// </summary>
        public static string GetCachedString9531()
        {
            return CachedStrings[9531] ?? DecodeAndCache(9531, 247939, 8);
        }

        public static string GetCachedString9532()
        {
            return CachedStrings[9532] ?? DecodeAndCache(9532, 247947, 22);
        }

        public static string GetCachedString9533()
        {
            return CachedStrings[9533] ?? DecodeAndCache(9533, 247969, 33);
        }

        public static string GetCachedString9534()
        {
            return CachedStrings[9534] ?? DecodeAndCache(9534, 248002, 20);
        }

        public static string GetCachedString9535()
        {
            return CachedStrings[9535] ?? DecodeAndCache(9535, 248022, 26);
        }

        /// <summary>
        /// 57 units from 248048 give 248105 for slot 9537.
        /// </summary>
        public static string GetCachedString9536()
        {
            return CachedStrings[9536] ?? DecodeAndCache(9536, 248048, 57);
        }

        public static string GetCachedString9537()
        {
            return CachedStrings[9537] ?? DecodeAndCache(9537, 248105, 17);
        }

        public static string GetCachedString9538()
        {
            return CachedStrings[9538] ?? DecodeAndCache(9538, 248122, 5);
        }

        public static string GetCachedString9539()
        {
            return CachedStrings[9539] ?? DecodeAndCache(9539, 248127, 42);
        }

        public static string GetCachedString9540()
        {
            return CachedStrings[9540] ?? DecodeAndCache(9540, 248169, 23);
        }

        public static string GetCachedString9541()
        {
            return CachedStrings[9541] ?? DecodeAndCache(9541, 248192, 32);
        }

        /// <summary>
        /// 113 units from 248224 reach 248337, one of the longest spans in the run.
        /// </summary>
        public static string GetCachedString9542()
        {
            return CachedStrings[9542] ?? DecodeAndCache(9542, 248224, 113);
        }

        public static string GetCachedString9543()
        {
            return CachedStrings[9543] ?? DecodeAndCache(9543, 248337, 18);
        }

        public static string GetCachedString9544()
        {
            return CachedStrings[9544] ?? DecodeAndCache(9544, 248355, 17);
        }

        /// <summary>
        /// 248372 + 18 = 248390.
        /// </summary>
        public static string GetCachedString9545()
        {
            return CachedStrings[9545] ?? DecodeAndCache(9545, 248372, 18);
        }

        public static string GetCachedString9546()
        {
            return CachedStrings[9546] ?? DecodeAndCache(9546, 248390, 20);
        }

        public static string GetCachedString9547()
        {
            return CachedStrings[9547] ?? DecodeAndCache(9547, 248410, 19);
        }

        /// <summary>
        /// Length 5 at 248429, so slot 9549 starts at 248434.
        /// </summary>
        public static string GetCachedString9548()
        {
            return CachedStrings[9548] ?? DecodeAndCache(9548, 248429, 5);
        }

        public static string GetCachedString9549()
        {
            return CachedStrings[9549] ?? DecodeAndCache(9549, 248434, 18);
        }

        public static string GetCachedString9550()
        {
            return CachedStrings[9550] ?? DecodeAndCache(9550, 248452, 17);
        }

        public static string GetCachedString9551()
        {
            return CachedStrings[9551] ?? DecodeAndCache(9551, 248469, 20);
        }

        public static string GetCachedString9552()
        {
            return CachedStrings[9552] ?? DecodeAndCache(9552, 248489, 17);
        }

        /// <summary>
        /// Slots 9553 and 9554 both span 12, at 248506 and 248518, and slot 9555 begins at 248530.
        /// </summary>
        public static string GetCachedString9553()
        {
            return CachedStrings[9553] ?? DecodeAndCache(9553, 248506, 12);
        }

        public static string GetCachedString9554()
        {
            return CachedStrings[9554] ?? DecodeAndCache(9554, 248518, 12);
        }

        public static string GetCachedString9555()
        {
            return CachedStrings[9555] ?? DecodeAndCache(9555, 248530, 9);
        }

        public static string GetCachedString9556()
        {
            return CachedStrings[9556] ?? DecodeAndCache(9556, 248539, 29);
        }

        public static string GetCachedString9557()
        {
            return CachedStrings[9557] ?? DecodeAndCache(9557, 248568, 31);
        }

        /// <summary>
        /// Length 4 from 248599 ends before 248603.
        /// </summary>
        public static string GetCachedString9558()
        {
            return CachedStrings[9558] ?? DecodeAndCache(9558, 248599, 4);
        }

        public static string GetCachedString9559()
        {
            return CachedStrings[9559] ?? DecodeAndCache(9559, 248603, 31);
        }

        public static string GetCachedString9560()
        {
            // All accessors share the one static CachedStrings. Once index 9560 holds a non-null
            // string, every later call returns that string without calling DecodeAndCache, for as
            // long as the entry stays non-null.
            return CachedStrings[9560] ?? DecodeAndCache(9560, 248634, 23);
        }

        /// <summary>
        /// 54 units from 248657 reach 248711.
        /// </summary>
        public static string GetCachedString9561()
        {
            return CachedStrings[9561] ?? DecodeAndCache(9561, 248657, 54);
        }

        public static string GetCachedString9562()
        {
            return CachedStrings[9562] ?? DecodeAndCache(9562, 248711, 45);
        }

        public static string GetCachedString9563()
        {
            return CachedStrings[9563] ?? DecodeAndCache(9563, 248756, 15);
        }

        public static string GetCachedString9564()
        {
            return CachedStrings[9564] ?? DecodeAndCache(9564, 248771, 26);
        }

        public static string GetCachedString9565()
        {
            return CachedStrings[9565] ?? DecodeAndCache(9565, 248797, 25);
        }

        /// <summary>
        /// Length 3 at 248822, so slot 9567 starts at 248825.
        /// </summary>
        public static string GetCachedString9566()
        {
            return CachedStrings[9566] ?? DecodeAndCache(9566, 248822, 3);
        }

        public static string GetCachedString9567()
        {
            return CachedStrings[9567] ?? DecodeAndCache(9567, 248825, 15);
        }

        public static string GetCachedString9568()
        {
            return CachedStrings[9568] ?? DecodeAndCache(9568, 248840, 8);
        }

        public static string GetCachedString9569()
        {
            return CachedStrings[9569] ?? DecodeAndCache(9569, 248848, 9);
        }

        public static string GetCachedString9570()
        {
            return CachedStrings[9570] ?? DecodeAndCache(9570, 248857, 11);
        }

        /// <summary>
        /// 119 units from 248868 give 248987 for slot 9572.
        /// </summary>
        public static string GetCachedString9571()
        {
            return CachedStrings[9571] ?? DecodeAndCache(9571, 248868, 119);
        }

        public static string GetCachedString9572()
        {
            return CachedStrings[9572] ?? DecodeAndCache(9572, 248987, 54);
        }

        public static string GetCachedString9573()
        {
            return CachedStrings[9573] ?? DecodeAndCache(9573, 249041, 14);
        }

        public static string GetCachedString9574()
        {
            return CachedStrings[9574] ?? DecodeAndCache(9574, 249055, 23);
        }

        /// <summary>
        /// 249078 + 4 = 249082.
        /// </summary>
        public static string GetCachedString9575()
        {
            return CachedStrings[9575] ?? DecodeAndCache(9575, 249078, 4);
        }

        public static string GetCachedString9576()
        {
            return CachedStrings[9576] ?? DecodeAndCache(9576, 249082, 31);
        }

        public static string GetCachedString9577()
        {
            return CachedStrings[9577] ?? DecodeAndCache(9577, 249113, 7);
        }

        public static string GetCachedString9578()
        {
            return CachedStrings[9578] ?? DecodeAndCache(9578, 249120, 15);
        }

        public static string GetCachedString9579()
        {
            return CachedStrings[9579] ?? DecodeAndCache(9579, 249135, 8);
        }

        public static string GetCachedString9580()
        {
            return CachedStrings[9580] ?? DecodeAndCache(9580, 249143, 30);
        }

        public static string GetCachedString9581()
        {
            return CachedStrings[9581] ?? DecodeAndCache(9581, 249173, 12);
        }

        public static string GetCachedString9582()
        {
            return CachedStrings[9582] ?? DecodeAndCache(9582, 249185, 32);
        }

        public static string GetCachedString9583()
        {
            return CachedStrings[9583] ?? DecodeAndCache(9583, 249217, 7);
        }

        public static string GetCachedString9584()
        {
            return CachedStrings[9584] ?? DecodeAndCache(9584, 249224, 25);
        }

        /// <summary>
        /// One of the shortest spans in the run: 2 units at 249249, so slot 9586 starts at 249251.
        /// </summary>
        public static string GetCachedString9585()
        {
            return CachedStrings[9585] ?? DecodeAndCache(9585, 249249, 2);
        }

        public static string GetCachedString9586()
        {
            return CachedStrings[9586] ?? DecodeAndCache(9586, 249251, 4);
        }

        public static string GetCachedString9587()
        {
            return CachedStrings[9587] ?? DecodeAndCache(9587, 249255, 20);
        }

        public static string GetCachedString9588()
        {
            return CachedStrings[9588] ?? DecodeAndCache(9588, 249275, 15);
        }

        public static string GetCachedString9589()
        {
            return CachedStrings[9589] ?? DecodeAndCache(9589, 249290, 10);
        }

        /// <summary>
        /// 249300 + 30 = 249330.
        /// </summary>
        public static string GetCachedString9590()
        {
            return CachedStrings[9590] ?? DecodeAndCache(9590, 249300, 30);
        }

        public static string GetCachedString9591()
        {
            return CachedStrings[9591] ?? DecodeAndCache(9591, 249330, 21);
        }

        public static string GetCachedString9592()
        {
            return CachedStrings[9592] ?? DecodeAndCache(9592, 249351, 12);
        }

        public static string GetCachedString9593()
        {
            return CachedStrings[9593] ?? DecodeAndCache(9593, 249363, 10);
        }

        public static string GetCachedString9594()
        {
            return CachedStrings[9594] ?? DecodeAndCache(9594, 249373, 31);
        }

        public static string GetCachedString9595()
        {
            return CachedStrings[9595] ?? DecodeAndCache(9595, 249404, 12);
        }

        public static string GetCachedString9596()
        {
            return CachedStrings[9596] ?? DecodeAndCache(9596, 249416, 24);
        }

        /// <summary>
        /// Slots 9596 and 9597 both span 24, from 249416 and 249440, and slot 9598 starts at
        /// 249464.
        /// </summary>
        public static string GetCachedString9597()
        {
            return CachedStrings[9597] ?? DecodeAndCache(9597, 249440, 24);
        }

        public static string GetCachedString9598()
        {
            return CachedStrings[9598] ?? DecodeAndCache(9598, 249464, 32);
        }

        public static string GetCachedString9599()
        {
            return CachedStrings[9599] ?? DecodeAndCache(9599, 249496, 10);
        }

        /// <summary>
        /// 249506 + 35 = 249541, the start of slot 9601.
        /// </summary>
        public static string GetCachedString9600()
        {
            return CachedStrings[9600] ?? DecodeAndCache(9600, 249506, 35);
        }

        public static string GetCachedString9601()
        {
            return CachedStrings[9601] ?? DecodeAndCache(9601, 249541, 17);
        }

        public static string GetCachedString9602()
        {
            return CachedStrings[9602] ?? DecodeAndCache(9602, 249558, 48);
        }

        public static string GetCachedString9603()
        {
            return CachedStrings[9603] ?? DecodeAndCache(9603, 249606, 13);
        }

        public static string GetCachedString9604()
        {
            return CachedStrings[9604] ?? DecodeAndCache(9604, 249619, 27);
        }

        /// <summary>
        /// 58 units from 249646 reach 249704.
        /// </summary>
        public static string GetCachedString9605()
        {
            return CachedStrings[9605] ?? DecodeAndCache(9605, 249646, 58);
        }

        public static string GetCachedString9606()
        {
            return CachedStrings[9606] ?? DecodeAndCache(9606, 249704, 49);
        }

        /// <summary>
        /// 56 units from 249753 give 249809 for slot 9608.
        /// </summary>
        public static string GetCachedString9607()
        {
            return CachedStrings[9607] ?? DecodeAndCache(9607, 249753, 56);
        }

        public static string GetCachedString9608()
        {
            return CachedStrings[9608] ?? DecodeAndCache(9608, 249809, 21);
        }

        public static string GetCachedString9609()
        {
            return CachedStrings[9609] ?? DecodeAndCache(9609, 249830, 20);
        }

        public static string GetCachedString9610()
        {
            return CachedStrings[9610] ?? DecodeAndCache(9610, 249850, 36);
        }

        public static string GetCachedString9611()
        {
            return CachedStrings[9611] ?? DecodeAndCache(9611, 249886, 22);
        }

        public static string GetCachedString9612()
        {
            return CachedStrings[9612] ?? DecodeAndCache(9612, 249908, 11);
        }

        public static string GetCachedString9613()
        {
            return CachedStrings[9613] ?? DecodeAndCache(9613, 249919, 25);
        }

        /// <summary>
        /// 107 units from 249944 reach 250051, so this span crosses 250000.
        /// </summary>
        public static string GetCachedString9614()
        {
            return CachedStrings[9614] ?? DecodeAndCache(9614, 249944, 107);
        }

        public static string GetCachedString9615()
        {
            return CachedStrings[9615] ?? DecodeAndCache(9615, 250051, 7);
        }

        public static string GetCachedString9616()
        {
            return CachedStrings[9616] ?? DecodeAndCache(9616, 250058, 6);
        }

        public static string GetCachedString9617()
        {
            return CachedStrings[9617] ?? DecodeAndCache(9617, 250064, 8);
        }

        public static string GetCachedString9618()
        {
            return CachedStrings[9618] ?? DecodeAndCache(9618, 250072, 28);
        }

        public static string GetCachedString9619()
        {
            return CachedStrings[9619] ?? DecodeAndCache(9619, 250100, 16);
        }

        /// <summary>
        /// 250116 + 18 = 250134.
        /// </summary>
        public static string GetCachedString9620()
        {
            return CachedStrings[9620] ?? DecodeAndCache(9620, 250116, 18);
        }

        public static string GetCachedString9621()
        {
            return CachedStrings[9621] ?? DecodeAndCache(9621, 250134, 12);
        }

        public static string GetCachedString9622()
        {
            return CachedStrings[9622] ?? DecodeAndCache(9622, 250146, 35);
        }

        public static string GetCachedString9623()
        {
            return CachedStrings[9623] ?? DecodeAndCache(9623, 250181, 39);
        }

        public static string GetCachedString9624()
        {
            return CachedStrings[9624] ?? DecodeAndCache(9624, 250220, 36);
        }

        public static string GetCachedString9625()
        {
            return CachedStrings[9625] ?? DecodeAndCache(9625, 250256, 27);
        }

        public static string GetCachedString9626()
        {
            return CachedStrings[9626] ?? DecodeAndCache(9626, 250283, 24);
        }

        public static string GetCachedString9627()
        {
            return CachedStrings[9627] ?? DecodeAndCache(9627, 250307, 23);
        }

        /// <summary>
        /// 121 units from 250330 reach 250451.
        /// </summary>
        public static string GetCachedString9628()
        {
            return CachedStrings[9628] ?? DecodeAndCache(9628, 250330, 121);
        }

        public static string GetCachedString9629()
        {
            return CachedStrings[9629] ?? DecodeAndCache(9629, 250451, 24);
        }

        public static string GetCachedString9630()
        {
            return CachedStrings[9630] ?? DecodeAndCache(9630, 250475, 32);
        }

        public static string GetCachedString9631()
        {
            return CachedStrings[9631] ?? DecodeAndCache(9631, 250507, 19);
        }

        public static string GetCachedString9632()
        {
            return CachedStrings[9632] ?? DecodeAndCache(9632, 250526, 16);
        }

        public static string GetCachedString9633()
        {
            return CachedStrings[9633] ?? DecodeAndCache(9633, 250542, 8);
        }

        public static string GetCachedString9634()
        {
            return CachedStrings[9634] ?? DecodeAndCache(9634, 250550, 10);
        }

        public static string GetCachedString9635()
        {
            return CachedStrings[9635] ?? DecodeAndCache(9635, 250560, 6);
        }

        /// <summary>
        /// 47 units from 250566 end before 250613.
        /// </summary>
        public static string GetCachedString9636()
        {
            return CachedStrings[9636] ?? DecodeAndCache(9636, 250566, 47);
        }

        public static string GetCachedString9637()
        {
            return CachedStrings[9637] ?? DecodeAndCache(9637, 250613, 35);
        }

        public static string GetCachedString9638()
        {
            // Callers reach each slot through its method name. The number in the name, the
            // CachedStrings index and the first DecodeAndCache argument have to change together.
            return CachedStrings[9638] ?? DecodeAndCache(9638, 250648, 9);
        }

        public static string GetCachedString9639()
        {
            return CachedStrings[9639] ?? DecodeAndCache(9639, 250657, 6);
        }

        /// <summary>
        /// 250663 + 9 = 250672.
        /// </summary>
        public static string GetCachedString9640()
        {
            return CachedStrings[9640] ?? DecodeAndCache(9640, 250663, 9);
        }

        public static string GetCachedString9641()
        {
            return CachedStrings[9641] ?? DecodeAndCache(9641, 250672, 14);
        }

        public static string GetCachedString9642()
        {
            return CachedStrings[9642] ?? DecodeAndCache(9642, 250686, 43);
        }

        public static string GetCachedString9643()
        {
            return CachedStrings[9643] ?? DecodeAndCache(9643, 250729, 42);
        }

        public static string GetCachedString9644()
        {
            return CachedStrings[9644] ?? DecodeAndCache(9644, 250771, 11);
        }

        public static string GetCachedString9645()
        {
            return CachedStrings[9645] ?? DecodeAndCache(9645, 250782, 26);
        }

        /// <summary>
        /// Slots 9646 and 9647 each span 9, at 250808 and 250817, and slot 9648 begins at 250826.
        /// </summary>
        public static string GetCachedString9646()
        {
            return CachedStrings[9646] ?? DecodeAndCache(9646, 250808, 9);
        }

        public static string GetCachedString9647()
        {
            return CachedStrings[9647] ?? DecodeAndCache(9647, 250817, 9);
        }

        public static string GetCachedString9648()
        {
            return CachedStrings[9648] ?? DecodeAndCache(9648, 250826, 19);
        }

        public static string GetCachedString9649()
        {
            return CachedStrings[9649] ?? DecodeAndCache(9649, 250845, 19);
        }

        public static string GetCachedString9650()
        {
            return CachedStrings[9650] ?? DecodeAndCache(9650, 250864, 31);
        }

        /// <summary>
        /// 119 units from 250895 reach 251014.
        /// </summary>
        public static string GetCachedString9651()
        {
            return CachedStrings[9651] ?? DecodeAndCache(9651, 250895, 119);
        }

        public static string GetCachedString9652()
        {
            return CachedStrings[9652] ?? DecodeAndCache(9652, 251014, 20);
        }

        public static string GetCachedString9653()
        {
            return CachedStrings[9653] ?? DecodeAndCache(9653, 251034, 43);
        }

        public static string GetCachedString9654()
        {
            return CachedStrings[9654] ?? DecodeAndCache(9654, 251077, 30);
        }

        public static string GetCachedString9655()
        {
            return CachedStrings[9655] ?? DecodeAndCache(9655, 251107, 34);
        }

        public static string GetCachedString9656()
        {
            return CachedStrings[9656] ?? DecodeAndCache(9656, 251141, 54);
        }

        public static string GetCachedString9657()
        {
            return CachedStrings[9657] ?? DecodeAndCache(9657, 251195, 60);
        }

        /// <summary>
        /// 86 units from 251255 end before 251341.
        /// </summary>
        public static string GetCachedString9658()
        {
            return CachedStrings[9658] ?? DecodeAndCache(9658, 251255, 86);
        }

        /// <summary>
        /// Slots 9659, 9660 and 9661 each span 13: they start at 251341, 251354 and 251367, and
        /// slot 9662 follows at 251380.
        /// </summary>
        public static string GetCachedString9659()
        {
            return CachedStrings[9659] ?? DecodeAndCache(9659, 251341, 13);
        }

        public static string GetCachedString9660()
        {
            return CachedStrings[9660] ?? DecodeAndCache(9660, 251354, 13);
        }

        public static string GetCachedString9661()
        {
            return CachedStrings[9661] ?? DecodeAndCache(9661, 251367, 13);
        }

        public static string GetCachedString9662()
        {
            return CachedStrings[9662] ?? DecodeAndCache(9662, 251380, 38);
        }

        /// <summary>
        /// Slots 9663 and 9664 each span 4, at 251418 and 251422, so slot 9665 starts at 251426.
        /// </summary>
        public static string GetCachedString9663()
        {
            return CachedStrings[9663] ?? DecodeAndCache(9663, 251418, 4);
        }

        public static string GetCachedString9664()
        {
            return CachedStrings[9664] ?? DecodeAndCache(9664, 251422, 4);
        }

        public static string GetCachedString9665()
        {
            return CachedStrings[9665] ?? DecodeAndCache(9665, 251426, 52);
        }

        public static string GetCachedString9666()
        {
            return CachedStrings[9666] ?? DecodeAndCache(9666, 251478, 17);
        }

        public static string GetCachedString9667()
        {
            return CachedStrings[9667] ?? DecodeAndCache(9667, 251495, 12);
        }

        public static string GetCachedString9668()
        {
            return CachedStrings[9668] ?? DecodeAndCache(9668, 251507, 52);
        }

        public static string GetCachedString9669()
        {
            return CachedStrings[9669] ?? DecodeAndCache(9669, 251559, 55);
        }

        /// <summary>
        /// 251614 + 69 = 251683.
        /// </summary>
        public static string GetCachedString9670()
        {
            return CachedStrings[9670] ?? DecodeAndCache(9670, 251614, 69);
        }

        public static string GetCachedString9671()
        {
            return CachedStrings[9671] ?? DecodeAndCache(9671, 251683, 22);
        }

        public static string GetCachedString9672()
        {
            return CachedStrings[9672] ?? DecodeAndCache(9672, 251705, 14);
        }

        /// <summary>
        /// 83 units from 251719 reach 251802.
        /// </summary>
        public static string GetCachedString9673()
        {
            return CachedStrings[9673] ?? DecodeAndCache(9673, 251719, 83);
        }

        public static string GetCachedString9674()
        {
            return CachedStrings[9674] ?? DecodeAndCache(9674, 251802, 8);
        }

        public static string GetCachedString9675()
        {
            return CachedStrings[9675] ?? DecodeAndCache(9675, 251810, 34);
        }

        public static string GetCachedString9676()
        {
            return CachedStrings[9676] ?? DecodeAndCache(9676, 251844, 46);
        }

        public static string GetCachedString9677()
        {
            return CachedStrings[9677] ?? DecodeAndCache(9677, 251890, 23);
        }

        public static string GetCachedString9678()
        {
            return CachedStrings[9678] ?? DecodeAndCache(9678, 251913, 67);
        }

        public static string GetCachedString9679()
        {
            return CachedStrings[9679] ?? DecodeAndCache(9679, 251980, 17);
        }

        public static string GetCachedString9680()
        {
            return CachedStrings[9680] ?? DecodeAndCache(9680, 251997, 9);
        }

        public static string GetCachedString9681()
        {
            return CachedStrings[9681] ?? DecodeAndCache(9681, 252006, 10);
        }

        /// <summary>
        /// 77 units from 252016 give 252093 for slot 9683.
        /// </summary>
        public static string GetCachedString9682()
        {
            return CachedStrings[9682] ?? DecodeAndCache(9682, 252016, 77);
        }

        public static string GetCachedString9683()
        {
            return CachedStrings[9683] ?? DecodeAndCache(9683, 252093, 64);
        }

        public static string GetCachedString9684()
        {
            return CachedStrings[9684] ?? DecodeAndCache(9684, 252157, 58);
        }

        public static string GetCachedString9685()
        {
            return CachedStrings[9685] ?? DecodeAndCache(9685, 252215, 65);
        }

        /// <summary>
        /// 252280 + 68 = 252348.
        /// </summary>
        public static string GetCachedString9686()
        {
            return CachedStrings[9686] ?? DecodeAndCache(9686, 252280, 68);
        }

        public static string GetCachedString9687()
        {
            return CachedStrings[9687] ?? DecodeAndCache(9687, 252348, 34);
        }

        public static string GetCachedString9688()
        {
            return CachedStrings[9688] ?? DecodeAndCache(9688, 252382, 32);
        }

        public static string GetCachedString9689()
        {
            return CachedStrings[9689] ?? DecodeAndCache(9689, 252414, 73);
        }

        public static string GetCachedString9690()
        {
            return CachedStrings[9690] ?? DecodeAndCache(9690, 252487, 20);
        }

        /// <summary>
        /// Slots 9691 and 9692 both span 72, from 252507 and 252579, so slot 9693 starts at 252651.
        /// </summary>
        public static string GetCachedString9691()
        {
            return CachedStrings[9691] ?? DecodeAndCache(9691, 252507, 72);
        }

        public static string GetCachedString9692()
        {
            return CachedStrings[9692] ?? DecodeAndCache(9692, 252579, 72);
        }

        /// <summary>
        /// 88 units from 252651 reach 252739.
        /// </summary>
        public static string GetCachedString9693()
        {
            return CachedStrings[9693] ?? DecodeAndCache(9693, 252651, 88);
        }

        public static string GetCachedString9694()
        {
            return CachedStrings[9694] ?? DecodeAndCache(9694, 252739, 23);
        }

        public static string GetCachedString9695()
        {
            return CachedStrings[9695] ?? DecodeAndCache(9695, 252762, 30);
        }

        /// <summary>
        /// 252792 + 74 = 252866.
        /// </summary>
        public static string GetCachedString9696()
        {
            return CachedStrings[9696] ?? DecodeAndCache(9696, 252792, 74);
        }

        public static string GetCachedString9697()
        {
            return CachedStrings[9697] ?? DecodeAndCache(9697, 252866, 36);
        }

        public static string GetCachedString9698()
        {
            return CachedStrings[9698] ?? DecodeAndCache(9698, 252902, 25);
        }

        public static string GetCachedString9699()
        {
            return CachedStrings[9699] ?? DecodeAndCache(9699, 252927, 14);
        }

        public static string GetCachedString9700()
        {
            return CachedStrings[9700] ?? DecodeAndCache(9700, 252941, 48);
        }

        public static string GetCachedString9701()
        {
            return CachedStrings[9701] ?? DecodeAndCache(9701, 252989, 16);
        }

        public static string GetCachedString9702()
        {
            return CachedStrings[9702] ?? DecodeAndCache(9702, 253005, 49);
        }

        public static string GetCachedString9703()
        {
            return CachedStrings[9703] ?? DecodeAndCache(9703, 253054, 54);
        }

        /// <summary>
        /// 62 units from 253108 end before 253170.
        /// </summary>
        public static string GetCachedString9704()
        {
            return CachedStrings[9704] ?? DecodeAndCache(9704, 253108, 62);
        }

        public static string GetCachedString9705()
        {
            return CachedStrings[9705] ?? DecodeAndCache(9705, 253170, 13);
        }

        public static string GetCachedString9706()
        {
            return CachedStrings[9706] ?? DecodeAndCache(9706, 253183, 14);
        }

        public static string GetCachedString9707()
        {
            return CachedStrings[9707] ?? DecodeAndCache(9707, 253197, 13);
        }

        public static string GetCachedString9708()
        {
            return CachedStrings[9708] ?? DecodeAndCache(9708, 253210, 49);
        }

        /// <summary>
        /// Slots 9708 to 9711 have lengths 49, 50, 51 and 50, so their starts run 253210, 253259,
        /// 253309 and 253360, and slot 9712 begins at 253410.
        /// </summary>
        public static string GetCachedString9709()
        {
            return CachedStrings[9709] ?? DecodeAndCache(9709, 253259, 50);
        }

        public static string GetCachedString9710()
        {
            return CachedStrings[9710] ?? DecodeAndCache(9710, 253309, 51);
        }

        public static string GetCachedString9711()
        {
            return CachedStrings[9711] ?? DecodeAndCache(9711, 253360, 50);
        }

        public static string GetCachedString9712()
        {
            return CachedStrings[9712] ?? DecodeAndCache(9712, 253410, 31);
        }

        public static string GetCachedString9713()
        {
            return CachedStrings[9713] ?? DecodeAndCache(9713, 253441, 8);
        }

        public static string GetCachedString9714()
        {
            return CachedStrings[9714] ?? DecodeAndCache(9714, 253449, 5);
        }

        public static string GetCachedString9715()
        {
            return CachedStrings[9715] ?? DecodeAndCache(9715, 253454, 5);
        }

        /// <summary>
        /// Slots 9716, 9717 and 9718 each span 2, at 253459, 253461 and 253463, and slot 9719
        /// starts at 253465.
        /// </summary>
        public static string GetCachedString9716()
        {
            return CachedStrings[9716] ?? DecodeAndCache(9716, 253459, 2);
        }

        public static string GetCachedString9717()
        {
            return CachedStrings[9717] ?? DecodeAndCache(9717, 253461, 2);
        }

        public static string GetCachedString9718()
        {
            return CachedStrings[9718] ?? DecodeAndCache(9718, 253463, 2);
        }

        public static string GetCachedString9719()
        {
            return CachedStrings[9719] ?? DecodeAndCache(9719, 253465, 14);
        }

        public static string GetCachedString9720()
        {
            return CachedStrings[9720] ?? DecodeAndCache(9720, 253479, 14);
        }

        public static string GetCachedString9721()
        {
            return CachedStrings[9721] ?? DecodeAndCache(9721, 253493, 5);
        }

        /// <summary>
        /// Slots 9721, 9722 and 9723 each span 5, at 253493, 253498 and 253503, and slot 9724
        /// starts at 253508.
        /// </summary>
        public static string GetCachedString9722()
        {
            return CachedStrings[9722] ?? DecodeAndCache(9722, 253498, 5);
        }

        public static string GetCachedString9723()
        {
            return CachedStrings[9723] ?? DecodeAndCache(9723, 253503, 5);
        }

        public static string GetCachedString9724()
        {
            return CachedStrings[9724] ?? DecodeAndCache(9724, 253508, 8);
        }

        public static string GetCachedString9725()
        {
            return CachedStrings[9725] ?? DecodeAndCache(9725, 253516, 9);
        }

        /// <summary>
        /// 253525 + 28 = 253553.
        /// </summary>
        public static string GetCachedString9726()
        {
            return CachedStrings[9726] ?? DecodeAndCache(9726, 253525, 28);
        }

        public static string GetCachedString9727()
        {
            return CachedStrings[9727] ?? DecodeAndCache(9727, 253553, 10);
        }

        public static string GetCachedString9728()
        {
            return CachedStrings[9728] ?? DecodeAndCache(9728, 253563, 4);
        }

        public static string GetCachedString9729()
        {
            return CachedStrings[9729] ?? DecodeAndCache(9729, 253567, 43);
        }

        public static string GetCachedString9730()
        {
            return CachedStrings[9730] ?? DecodeAndCache(9730, 253610, 7);
        }

        /// <summary>
        /// 121 units from 253617 reach 253738.
        /// </summary>
        public static string GetCachedString9731()
        {
            return CachedStrings[9731] ?? DecodeAndCache(9731, 253617, 121);
        }

        public static string GetCachedString9732()
        {
            return CachedStrings[9732] ?? DecodeAndCache(9732, 253738, 20);
        }

        public static string GetCachedString9733()
        {
            return CachedStrings[9733] ?? DecodeAndCache(9733, 253758, 42);
        }

        public static string GetCachedString9734()
        {
            return CachedStrings[9734] ?? DecodeAndCache(9734, 253800, 48);
        }

        public static string GetCachedString9735()
        {
            return CachedStrings[9735] ?? DecodeAndCache(9735, 253848, 20);
        }

        public static string GetCachedString9736()
        {
            return CachedStrings[9736] ?? DecodeAndCache(9736, 253868, 34);
        }

        public static string GetCachedString9737()
        {
            return CachedStrings[9737] ?? DecodeAndCache(9737, 253902, 12);
        }

        public static string GetCachedString9738()
        {
            return CachedStrings[9738] ?? DecodeAndCache(9738, 253914, 18);
        }

        public static string GetCachedString9739()
        {
            return CachedStrings[9739] ?? DecodeAndCache(9739, 253932, 18);
        }

        /// <summary>
        /// 107 units from 253950 reach 254057.
        /// </summary>
        public static string GetCachedString9740()
        {
            return CachedStrings[9740] ?? DecodeAndCache(9740, 253950, 107);
        }

        public static string GetCachedString9741()
        {
            return CachedStrings[9741] ?? DecodeAndCache(9741, 254057, 21);
        }

        public static string GetCachedString9742()
        {
            return CachedStrings[9742] ?? DecodeAndCache(9742, 254078, 35);
        }

        public static string GetCachedString9743()
        {
            return CachedStrings[9743] ?? DecodeAndCache(9743, 254113, 42);
        }

        public static string GetCachedString9744()
        {
            return CachedStrings[9744] ?? DecodeAndCache(9744, 254155, 16);
        }

        /// <summary>
        /// Length 6 from 254171 ends before 254177.
        /// </summary>
        public static string GetCachedString9745()
        {
            return CachedStrings[9745] ?? DecodeAndCache(9745, 254171, 6);
        }

        public static string GetCachedString9746()
        {
            return CachedStrings[9746] ?? DecodeAndCache(9746, 254177, 13);
        }

        public static string GetCachedString9747()
        {
            return CachedStrings[9747] ?? DecodeAndCache(9747, 254190, 46);
        }

        public static string GetCachedString9748()
        {
            return CachedStrings[9748] ?? DecodeAndCache(9748, 254236, 51);
        }

        public static string GetCachedString9749()
        {
            return CachedStrings[9749] ?? DecodeAndCache(9749, 254287, 19);
        }

        public static string GetCachedString9750()
        {
            return CachedStrings[9750] ?? DecodeAndCache(9750, 254306, 28);
        }

        /// <summary>
        /// 105 units from 254334 give 254439 for slot 9752.
        /// </summary>
        public static string GetCachedString9751()
        {
            return CachedStrings[9751] ?? DecodeAndCache(9751, 254334, 105);
        }

        public static string GetCachedString9752()
        {
            return CachedStrings[9752] ?? DecodeAndCache(9752, 254439, 49);
        }

        public static string GetCachedString9753()
        {
            return CachedStrings[9753] ?? DecodeAndCache(9753, 254488, 18);
        }

        public static string GetCachedString9754()
        {
            return CachedStrings[9754] ?? DecodeAndCache(9754, 254506, 56);
        }

        /// <summary>
        /// 95 units from 254562 reach 254657.
        /// </summary>
        public static string GetCachedString9755()
        {
            return CachedStrings[9755] ?? DecodeAndCache(9755, 254562, 95);
        }

        /// <summary>
        /// 254657 + 4 = 254661, the start of slot 9757.
        /// </summary>
        public static string GetCachedString9756()
        {
            return CachedStrings[9756] ?? DecodeAndCache(9756, 254657, 4);
        }

        public static string GetCachedString9757()
        {
            return CachedStrings[9757] ?? DecodeAndCache(9757, 254661, 7);
        }

        public static string GetCachedString9758()
        {
            return CachedStrings[9758] ?? DecodeAndCache(9758, 254668, 31);
        }

        public static string GetCachedString9759()
        {
            return CachedStrings[9759] ?? DecodeAndCache(9759, 254699, 13);
        }

        public static string GetCachedString9760()
        {
            return CachedStrings[9760] ?? DecodeAndCache(9760, 254712, 55);
        }

        /// <summary>
        /// The last slot here: 54 units from 254767, so the run ends just before 254821, and 254821
        /// - 244974 = 9847 units across 323 slots. The highest index read is 9761, so CachedStrings
        /// must be indexable there before any of these accessors runs.
        /// </summary>
        public static string GetCachedString9761()
        {
            return CachedStrings[9761] ?? DecodeAndCache(9761, 254767, 54);
        }
    }
}
