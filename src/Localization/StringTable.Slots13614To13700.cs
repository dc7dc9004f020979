/*
 * Returns the strings for slots 13614 to 13700: each method reads its slot from CachedStrings and,
 * only when that holds null, calls DecodeAndCache with the slot number and two more integers. The
 * second integers form one gapless ascending run ordered by slot, each being the previous slot's
 * second plus third integer. To keep the run gapless, a change to one slot's third integer must
 * move the second integer of every later slot.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using AbiCollections;
using App.Taskbar;
using Microsoft.UI;
using Microsoft.UI.Content;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT;
using WinRT.Interop;
namespace Localization
{
    internal partial class StringTable
    {
        /// <summary>
        /// Opens the run: 381274 + 60 = 381334, the second integer passed by CachedString13615.
        /// </summary>
        public static string CachedString13614()
        {
            // The CachedStrings index and DecodeAndCache's first argument are the same number, so
            // a method copied for another slot must change both together.
            return CachedStrings[13614] ?? DecodeAndCache(13614, 381274, 60);
        }
        public static string CachedString13615()
        {
            return CachedStrings[13615] ?? DecodeAndCache(13615, 381334, 49);
        }
        /// <summary>
        /// 381383 + 15 = 381398, the second integer of slot 13617.
        /// </summary>
        public static string CachedString13616()
        {
            return CachedStrings[13616] ?? DecodeAndCache(13616, 381383, 15);
        }
        public static string CachedString13617()
        {
            return CachedStrings[13617] ?? DecodeAndCache(13617, 381398, 62);
        }
        public static string CachedString13618()
        {
            return CachedStrings[13618] ?? DecodeAndCache(13618, 381460, 55);
        }
        /// <summary>
        /// 381515 + 18 = 381533 for slot 13620, which then adds 15 to reach 381548.
        /// </summary>
        public static string CachedString13619()
        {
            return CachedStrings[13619] ?? DecodeAndCache(13619, 381515, 18);
        }
        public static string CachedString13620()
        {
            return CachedStrings[13620] ?? DecodeAndCache(13620, 381533, 15);
        }
        public static string CachedString13621()
        {
            return CachedStrings[13621] ?? DecodeAndCache(13621, 381548, 38);
        }
        /// <summary>
        /// 381586 + 61 = 381647, the second integer of slot 13623.
        /// </summary>
        public static string CachedString13622()
        {
            return CachedStrings[13622] ?? DecodeAndCache(13622, 381586, 61);
        }
        public static string CachedString13623()
        {
            return CachedStrings[13623] ?? DecodeAndCache(13623, 381647, 40);
        }
        /// <summary>
        /// A third integer of 87 takes the run from 381687 to 381774, where slot 13625 adds 91 to
        /// reach 381865.
        /// </summary>
        public static string CachedString13624()
        {
            return CachedStrings[13624] ?? DecodeAndCache(13624, 381687, 87);
        }
        public static string CachedString13625()
        {
            return CachedStrings[13625] ?? DecodeAndCache(13625, 381774, 91);
        }
        public static string CachedString13626()
        {
            return CachedStrings[13626] ?? DecodeAndCache(13626, 381865, 49);
        }
        public static string CachedString13627()
        {
            return CachedStrings[13627] ?? DecodeAndCache(13627, 381914, 37);
        }
        /// <summary>
        /// 381951 + 18 = 381969 for slot 13629.
        /// </summary>
        public static string CachedString13628()
        {
            return CachedStrings[13628] ?? DecodeAndCache(13628, 381951, 18);
        }
        public static string CachedString13629()
        {
            return CachedStrings[13629] ?? DecodeAndCache(13629, 381969, 39);
        }
        /// <summary>
        /// 382008 + 32 = 382040, the second integer of slot 13631.
        /// </summary>
        public static string CachedString13630()
        {
            return CachedStrings[13630] ?? DecodeAndCache(13630, 382008, 32);
        }
        public static string CachedString13631()
        {
            return CachedStrings[13631] ?? DecodeAndCache(13631, 382040, 39);
        }
        public static string CachedString13632()
        {
            return CachedStrings[13632] ?? DecodeAndCache(13632, 382079, 16);
        }
        public static string CachedString13633()
        {
            return CachedStrings[13633] ?? DecodeAndCache(13633, 382095, 19);
        }
        public static string CachedString13634()
        {
            return CachedStrings[13634] ?? DecodeAndCache(13634, 382114, 17);
        }
        public static string CachedString13635()
        {
            return CachedStrings[13635] ?? DecodeAndCache(13635, 382131, 30);
        }
        /// <summary>
        /// Slots 13636 and 13637 pass 101 and 102: 382161 + 101 = 382262, then 382262 + 102 =
        /// 382364.
        /// </summary>
        public static string CachedString13636()
        {
            return CachedStrings[13636] ?? DecodeAndCache(13636, 382161, 101);
        }
        public static string CachedString13637()
        {
            return CachedStrings[13637] ?? DecodeAndCache(13637, 382262, 102);
        }
        public static string CachedString13638()
        {
            return CachedStrings[13638] ?? DecodeAndCache(13638, 382364, 86);
        }
        public static string CachedString13639()
        {
            return CachedStrings[13639] ?? DecodeAndCache(13639, 382450, 87);
        }
        /// <summary>
        /// 382537 + 61 = 382598 for slot 13641.
        /// </summary>
        public static string CachedString13640()
        {
            return CachedStrings[13640] ?? DecodeAndCache(13640, 382537, 61);
        }
        public static string CachedString13641()
        {
            return CachedStrings[13641] ?? DecodeAndCache(13641, 382598, 34);
        }
        public static string CachedString13642()
        {
            return CachedStrings[13642] ?? DecodeAndCache(13642, 382632, 37);
        }
        /// <summary>
        /// Slots 13642 and 13643 both pass 37, so their second integers differ by exactly 37:
        /// 382669 − 382632.
        /// </summary>
        public static string CachedString13643()
        {
            return CachedStrings[13643] ?? DecodeAndCache(13643, 382669, 37);
        }
        public static string CachedString13644()
        {
            return CachedStrings[13644] ?? DecodeAndCache(13644, 382706, 36);
        }
        public static string CachedString13645()
        {
            return CachedStrings[13645] ?? DecodeAndCache(13645, 382742, 12);
        }
        /// <summary>
        /// The largest third integer in this range is 111: 382754 + 111 = 382865 for slot 13647.
        /// </summary>
        public static string CachedString13646()
        {
            return CachedStrings[13646] ?? DecodeAndCache(13646, 382754, 111);
        }
        public static string CachedString13647()
        {
            return CachedStrings[13647] ?? DecodeAndCache(13647, 382865, 19);
        }
        public static string CachedString13648()
        {
            return CachedStrings[13648] ?? DecodeAndCache(13648, 382884, 35);
        }
        /// <summary>
        /// 382919 + 89 = 383008, the second integer of slot 13650.
        /// </summary>
        public static string CachedString13649()
        {
            return CachedStrings[13649] ?? DecodeAndCache(13649, 382919, 89);
        }
        public static string CachedString13650()
        {
            return CachedStrings[13650] ?? DecodeAndCache(13650, 383008, 43);
        }
        /// <summary>
        /// 383008 + 43 = 383051 for slot 13651.
        /// </summary>
        public static string CachedString13651()
        {
            return CachedStrings[13651] ?? DecodeAndCache(13651, 383051, 40);
        }
        public static string CachedString13652()
        {
            return CachedStrings[13652] ?? DecodeAndCache(13652, 383091, 31);
        }
        public static string CachedString13653()
        {
            return CachedStrings[13653] ?? DecodeAndCache(13653, 383122, 27);
        }
        public static string CachedString13654()
        {
            return CachedStrings[13654] ?? DecodeAndCache(13654, 383149, 24);
        }
        /// <summary>
        /// 383173 + 34 = 383207, the second integer of slot 13656.
        /// </summary>
        public static string CachedString13655()
        {
            return CachedStrings[13655] ?? DecodeAndCache(13655, 383173, 34);
        }
        public static string CachedString13656()
        {
            return CachedStrings[13656] ?? DecodeAndCache(13656, 383207, 43);
        }
        public static string CachedString13657()
        {
            return CachedStrings[13657] ?? DecodeAndCache(13657, 383250, 40);
        }
        /// <summary>
        /// 383290 + 106 = 383396 for slot 13659.
        /// </summary>
        public static string CachedString13658()
        {
            return CachedStrings[13658] ?? DecodeAndCache(13658, 383290, 106);
        }
        public static string CachedString13659()
        {
            return CachedStrings[13659] ?? DecodeAndCache(13659, 383396, 52);
        }
        /// <summary>
        /// 383448 + 49 = 383497, the second integer of slot 13661.
        /// </summary>
        public static string CachedString13660()
        {
            return CachedStrings[13660] ?? DecodeAndCache(13660, 383448, 49);
        }
        public static string CachedString13661()
        {
            return CachedStrings[13661] ?? DecodeAndCache(13661, 383497, 45);
        }
        public static string CachedString13662()
        {
            return CachedStrings[13662] ?? DecodeAndCache(13662, 383542, 15);
        }
        /// <summary>
        /// A short step: 383557 + 9 = 383566 for slot 13664.
        /// </summary>
        public static string CachedString13663()
        {
            return CachedStrings[13663] ?? DecodeAndCache(13663, 383557, 9);
        }
        public static string CachedString13664()
        {
            return CachedStrings[13664] ?? DecodeAndCache(13664, 383566, 22);
        }
        public static string CachedString13665()
        {
            return CachedStrings[13665] ?? DecodeAndCache(13665, 383588, 17);
        }
        public static string CachedString13666()
        {
            return CachedStrings[13666] ?? DecodeAndCache(13666, 383605, 26);
        }
        /// <summary>
        /// 383631 + 15 = 383646, the second integer of slot 13668.
        /// </summary>
        public static string CachedString13667()
        {
            return CachedStrings[13667] ?? DecodeAndCache(13667, 383631, 15);
        }
        public static string CachedString13668()
        {
            return CachedStrings[13668] ?? DecodeAndCache(13668, 383646, 20);
        }
        public static string CachedString13669()
        {
            return CachedStrings[13669] ?? DecodeAndCache(13669, 383666, 23);
        }
        /// <summary>
        /// 383689 + 31 = 383720 for slot 13671.
        /// </summary>
        public static string CachedString13670()
        {
            return CachedStrings[13670] ?? DecodeAndCache(13670, 383689, 31);
        }
        public static string CachedString13671()
        {
            return CachedStrings[13671] ?? DecodeAndCache(13671, 383720, 24);
        }
        public static string CachedString13672()
        {
            return CachedStrings[13672] ?? DecodeAndCache(13672, 383744, 20);
        }
        public static string CachedString13673()
        {
            return CachedStrings[13673] ?? DecodeAndCache(13673, 383764, 16);
        }
        /// <summary>
        /// The smallest third integer here is 4: 383780 + 4 = 383784, the second integer of slot
        /// 13675.
        /// </summary>
        public static string CachedString13674()
        {
            return CachedStrings[13674] ?? DecodeAndCache(13674, 383780, 4);
        }
        /// <summary>
        /// 383784 + 44 = 383828, the second integer of slot 13676.
        /// </summary>
        public static string CachedString13675()
        {
            return CachedStrings[13675] ?? DecodeAndCache(13675, 383784, 44);
        }
        /// <summary>
        /// Its second integer, 383848, is 383828 + 20 from slot 13676, and its 75 leads to 383923
        /// for slot 13678.
        /// </summary>
        public static string CachedString13677()
        {
            return CachedStrings[13677] ?? DecodeAndCache(13677, 383848, 75);
        }
        /// <summary>
        /// Sits after slot 13677, yet its 383828 comes before 13677's 383848; the run follows slot
        /// numbers, and moving the method changes nothing, since each lookup is by slot number.
        /// </summary>
        public static string CachedString13676()
        {
            return CachedStrings[13676] ?? DecodeAndCache(13676, 383828, 20);
        }
        public static string CachedString13678()
        {
            return CachedStrings[13678] ?? DecodeAndCache(13678, 383923, 42);
        }
        public static string CachedString13679()
        {
            return CachedStrings[13679] ?? DecodeAndCache(13679, 383965, 39);
        }
        public static string CachedString13680()
        {
            return CachedStrings[13680] ?? DecodeAndCache(13680, 384004, 23);
        }
        /// <summary>
        /// 384027 + 105 = 384132 for slot 13682.
        /// </summary>
        public static string CachedString13681()
        {
            return CachedStrings[13681] ?? DecodeAndCache(13681, 384027, 105);
        }
        public static string CachedString13682()
        {
            return CachedStrings[13682] ?? DecodeAndCache(13682, 384132, 32);
        }
        public static string CachedString13683()
        {
            return CachedStrings[13683] ?? DecodeAndCache(13683, 384164, 45);
        }
        /// <summary>
        /// 384209 + 46 = 384255, the second integer of slot 13685.
        /// </summary>
        public static string CachedString13684()
        {
            return CachedStrings[13684] ?? DecodeAndCache(13684, 384209, 46);
        }
        public static string CachedString13685()
        {
            return CachedStrings[13685] ?? DecodeAndCache(13685, 384255, 28);
        }
        public static string CachedString13686()
        {
            return CachedStrings[13686] ?? DecodeAndCache(13686, 384283, 44);
        }
        /// <summary>
        /// 384327 + 90 = 384417 for slot 13688.
        /// </summary>
        public static string CachedString13687()
        {
            return CachedStrings[13687] ?? DecodeAndCache(13687, 384327, 90);
        }
        public static string CachedString13688()
        {
            return CachedStrings[13688] ?? DecodeAndCache(13688, 384417, 49);
        }
        /// <summary>
        /// 384466 + 45 = 384511, the second integer of slot 13690.
        /// </summary>
        public static string CachedString13689()
        {
            return CachedStrings[13689] ?? DecodeAndCache(13689, 384466, 45);
        }
        public static string CachedString13690()
        {
            return CachedStrings[13690] ?? DecodeAndCache(13690, 384511, 39);
        }
        public static string CachedString13691()
        {
            return CachedStrings[13691] ?? DecodeAndCache(13691, 384550, 31);
        }
        public static string CachedString13692()
        {
            return CachedStrings[13692] ?? DecodeAndCache(13692, 384581, 24);
        }
        /// <summary>
        /// 384605 + 50 = 384655, and slot 13694 adds 60 to reach 384715.
        /// </summary>
        public static string CachedString13693()
        {
            return CachedStrings[13693] ?? DecodeAndCache(13693, 384605, 50);
        }
        public static string CachedString13694()
        {
            return CachedStrings[13694] ?? DecodeAndCache(13694, 384655, 60);
        }
        public static string CachedString13695()
        {
            return CachedStrings[13695] ?? DecodeAndCache(13695, 384715, 22);
        }
        /// <summary>
        /// 384737 + 54 = 384791 for slot 13697.
        /// </summary>
        public static string CachedString13696()
        {
            return CachedStrings[13696] ?? DecodeAndCache(13696, 384737, 54);
        }
        public static string CachedString13697()
        {
            return CachedStrings[13697] ?? DecodeAndCache(13697, 384791, 51);
        }
        public static string CachedString13698()
        {
            return CachedStrings[13698] ?? DecodeAndCache(13698, 384842, 75);
        }
        /// <summary>
        /// 384917 + 99 = 385016, the second integer of slot 13700.
        /// </summary>
        public static string CachedString13699()
        {
            return CachedStrings[13699] ?? DecodeAndCache(13699, 384917, 99);
        }
        /// <summary>
        /// Ends the run at 385016 + 60 = 385076; 385076 − 381274 = 3802, the sum of all 87 third
        /// integers from 13614 to 13700.
        /// </summary>
        public static string CachedString13700()
        {
            return CachedStrings[13700] ?? DecodeAndCache(13700, 385016, 60);
        }
    }
}
