/*
 * Serves the indexed strings 345 through 689 by lazy lookup. Each accessor reads its own slot in
 * the shared CachedStrings array and returns that value when it is non-null. When the slot is
 * null, the accessor calls DecodeAndCache with three arguments: the slot number, a start position
 * and a count. The start positions run back to back, so each accessor's start plus its count
 * equals the next accessor's start, from 22432 for slot 345 up to 46062 + 58 = 46120 for slot 689.
 * CachedStrings is the only state these accessors share, and any slot may be requested first.
 */
namespace Localization
{
    internal partial class StringTable
    {
        /// <summary>
        /// Returns slot 345. Its range begins at 22432 and covers 43 positions, so it ends just
        /// before 22475, where StringAt346 starts.
        /// </summary>
        public static string StringAt345()
        {
            // The null-coalescing operator evaluates DecodeAndCache only when CachedStrings[345]
            // is null. A non-null value, including an empty one, comes back without decoding.
            return StringTable.CachedStrings[345] ?? StringTable.DecodeAndCache(345, 22432, 43);
        }

        /// <summary>
        /// Returns slot 346. Its start is 22475 = 22432 + 43, which is exactly where slot 345's
        /// range stops.
        /// </summary>
        public static string StringAt346()
        {
            // The slot index passed as the first argument matches the array index read on the
            // left. Keeping these two numbers equal ties the fallback to the same slot the lookup
            // just found null.
            return StringTable.CachedStrings[346] ?? StringTable.DecodeAndCache(346, 22475, 46);
        }

        /// <summary>
        /// Returns slot 347. It starts at 22521 = 22475 + 46 and spans 57 positions, through 22577.
        /// </summary>
        public static string StringAt347()
        {
            return StringTable.CachedStrings[347] ?? StringTable.DecodeAndCache(347, 22521, 57);
        }

        /// <summary>
        /// Returns slot 348. It starts at 22578 = 22521 + 57 and spans 35 positions.
        /// </summary>
        public static string StringAt348()
        {
            return StringTable.CachedStrings[348] ?? StringTable.DecodeAndCache(348, 22578, 35);
        }

        /// <summary>
        /// Returns slot 349. It starts at 22613 = 22578 + 35 and runs for 47 positions.
        /// </summary>
        public static string StringAt349()
        {
            return StringTable.CachedStrings[349] ?? StringTable.DecodeAndCache(349, 22613, 47);
        }

        /// <summary>
        /// Returns slot 350. It starts at 22660 = 22613 + 47, and its count of 42 leads to 22702.
        /// </summary>
        public static string StringAt350()
        {
            return StringTable.CachedStrings[350] ?? StringTable.DecodeAndCache(350, 22660, 42);
        }

        /// <summary>
        /// Returns slot 351. It starts at 22702 and has a count of 74, which is larger than its
        /// neighbours; the next range therefore begins at 22776.
        /// </summary>
        public static string StringAt351()
        {
            return StringTable.CachedStrings[351] ?? StringTable.DecodeAndCache(351, 22702, 74);
        }

        /// <summary>
        /// Returns slot 352. It starts at 22776 and spans 50 positions, ending just before 22826.
        /// </summary>
        public static string StringAt352()
        {
            return StringTable.CachedStrings[352] ?? StringTable.DecodeAndCache(352, 22776, 50);
        }

        /// <summary>
        /// Returns slot 353. It starts at 22826 with a count of 60, so slot 354 begins at 22886.
        /// </summary>
        public static string StringAt353()
        {
            return StringTable.CachedStrings[353] ?? StringTable.DecodeAndCache(353, 22826, 60);
        }

        /// <summary>
        /// Returns slot 354. It starts at 22886 = 22826 + 60 and spans 56 positions.
        /// </summary>
        public static string StringAt354()
        {
            return StringTable.CachedStrings[354] ?? StringTable.DecodeAndCache(354, 22886, 56);
        }

        /// <summary>
        /// Returns slot 355. It starts at 22942 with a count of 75, so the next start is 23017.
        /// </summary>
        public static string StringAt355()
        {
            return StringTable.CachedStrings[355] ?? StringTable.DecodeAndCache(355, 22942, 75);
        }

        /// <summary>
        /// Returns slot 356. It starts at 23017 and spans 84 positions, reaching 23100.
        /// </summary>
        public static string StringAt356()
        {
            return StringTable.CachedStrings[356] ?? StringTable.DecodeAndCache(356, 23017, 84);
        }

        /// <summary>
        /// Returns slot 357. It starts at 23101 = 23017 + 84 and has a count of 20, one of the
        /// shorter entries here.
        /// </summary>
        public static string StringAt357()
        {
            return StringTable.CachedStrings[357] ?? StringTable.DecodeAndCache(357, 23101, 20);
        }

        /// <summary>
        /// Returns slot 358. It starts at 23121 = 23101 + 20 and spans 56 positions.
        /// </summary>
        public static string StringAt358()
        {
            return StringTable.CachedStrings[358] ?? StringTable.DecodeAndCache(358, 23121, 56);
        }

        /// <summary>
        /// Returns slot 359. It starts at 23177 with a count of 48, so the next start is 23225.
        /// </summary>
        public static string StringAt359()
        {
            return StringTable.CachedStrings[359] ?? StringTable.DecodeAndCache(359, 23177, 48);
        }

        /// <summary>
        /// Returns slot 360. It starts at 23225 and spans 30 positions.
        /// </summary>
        public static string StringAt360()
        {
            return StringTable.CachedStrings[360] ?? StringTable.DecodeAndCache(360, 23225, 30);
        }

        /// <summary>
        /// Returns slot 361. It starts at 23255 = 23225 + 30 and has a count of 52.
        /// </summary>
        public static string StringAt361()
        {
            return StringTable.CachedStrings[361] ?? StringTable.DecodeAndCache(361, 23255, 52);
        }

        /// <summary>
        /// Returns slot 362. It starts at 23307 with a count of 15, so slot 363 begins at 23322.
        /// </summary>
        public static string StringAt362()
        {
            return StringTable.CachedStrings[362] ?? StringTable.DecodeAndCache(362, 23307, 15);
        }

        /// <summary>
        /// Returns slot 363. It starts at 23322 and spans 39 positions, up to 23360.
        /// </summary>
        public static string StringAt363()
        {
            return StringTable.CachedStrings[363] ?? StringTable.DecodeAndCache(363, 23322, 39);
        }

        /// <summary>
        /// Returns slot 364. It starts at 23361 = 23322 + 39 and has a count of 58.
        /// </summary>
        public static string StringAt364()
        {
            return StringTable.CachedStrings[364] ?? StringTable.DecodeAndCache(364, 23361, 58);
        }

        /// <summary>
        /// Returns slot 365. It starts at 23419 with a count of 66, so the next start is 23485.
        /// </summary>
        public static string StringAt365()
        {
            return StringTable.CachedStrings[365] ?? StringTable.DecodeAndCache(365, 23419, 66);
        }

        /// <summary>
        /// Returns slot 366. It starts at 23485 and spans 42 positions.
        /// </summary>
        public static string StringAt366()
        {
            return StringTable.CachedStrings[366] ?? StringTable.DecodeAndCache(366, 23485, 42);
        }

        /// <summary>
        /// Returns slot 367. It starts at 23527 = 23485 + 42 and has a count of 55.
        /// </summary>
        public static string StringAt367()
        {
            return StringTable.CachedStrings[367] ?? StringTable.DecodeAndCache(367, 23527, 55);
        }

        /// <summary>
        /// Returns slot 368. It starts at 23582 with a count of 72, so the next start is 23654.
        /// </summary>
        public static string StringAt368()
        {
            return StringTable.CachedStrings[368] ?? StringTable.DecodeAndCache(368, 23582, 72);
        }

        /// <summary>
        /// Returns slot 369. It starts at 23654 and spans 58 positions, ending before 23712.
        /// </summary>
        public static string StringAt369()
        {
            return StringTable.CachedStrings[369] ?? StringTable.DecodeAndCache(369, 23654, 58);
        }

        /// <summary>
        /// Returns slot 370. It starts at 23712, and its count of 118 is the first above 100 in
        /// this run; slot 371 therefore begins at 23830.
        /// </summary>
        public static string StringAt370()
        {
            return StringTable.CachedStrings[370] ?? StringTable.DecodeAndCache(370, 23712, 118);
        }

        /// <summary>
        /// Returns slot 371. It starts at 23830 = 23712 + 118 and has a count of 108.
        /// </summary>
        public static string StringAt371()
        {
            return StringTable.CachedStrings[371] ?? StringTable.DecodeAndCache(371, 23830, 108);
        }

        /// <summary>
        /// Returns slot 372. It starts at 23938 = 23830 + 108 and spans 116 positions.
        /// </summary>
        public static string StringAt372()
        {
            return StringTable.CachedStrings[372] ?? StringTable.DecodeAndCache(372, 23938, 116);
        }

        /// <summary>
        /// Returns slot 373. It starts at 24054 with a count of 104, so the next start is 24158.
        /// </summary>
        public static string StringAt373()
        {
            return StringTable.CachedStrings[373] ?? StringTable.DecodeAndCache(373, 24054, 104);
        }

        /// <summary>
        /// Returns slot 374. It starts at 24158 and spans 111 positions, up to 24268.
        /// </summary>
        public static string StringAt374()
        {
            return StringTable.CachedStrings[374] ?? StringTable.DecodeAndCache(374, 24158, 111);
        }

        /// <summary>
        /// Returns slot 375. It starts at 24269 with a count of 124, so slot 376 begins at 24393.
        /// </summary>
        public static string StringAt375()
        {
            return StringTable.CachedStrings[375] ?? StringTable.DecodeAndCache(375, 24269, 124);
        }

        /// <summary>
        /// Returns slot 376. It starts at 24393 and spans 109 positions.
        /// </summary>
        public static string StringAt376()
        {
            return StringTable.CachedStrings[376] ?? StringTable.DecodeAndCache(376, 24393, 109);
        }

        /// <summary>
        /// Returns slot 377. It starts at 24502 = 24393 + 109 and has a count of 79.
        /// </summary>
        public static string StringAt377()
        {
            return StringTable.CachedStrings[377] ?? StringTable.DecodeAndCache(377, 24502, 79);
        }

        /// <summary>
        /// Returns slot 378. It starts at 24581 with a count of 67, so the next start is 24648.
        /// </summary>
        public static string StringAt378()
        {
            return StringTable.CachedStrings[378] ?? StringTable.DecodeAndCache(378, 24581, 67);
        }

        /// <summary>
        /// Returns slot 379. It starts at 24648 and spans 104 positions, reaching 24751.
        /// </summary>
        public static string StringAt379()
        {
            return StringTable.CachedStrings[379] ?? StringTable.DecodeAndCache(379, 24648, 104);
        }

        /// <summary>
        /// Returns slot 380. It starts at 24752 with a count of 48, so the next start is 24800.
        /// </summary>
        public static string StringAt380()
        {
            return StringTable.CachedStrings[380] ?? StringTable.DecodeAndCache(380, 24752, 48);
        }

        /// <summary>
        /// Returns slot 381. It starts at 24800 and spans 66 positions.
        /// </summary>
        public static string StringAt381()
        {
            return StringTable.CachedStrings[381] ?? StringTable.DecodeAndCache(381, 24800, 66);
        }

        /// <summary>
        /// Returns slot 382. It starts at 24866 = 24800 + 66 and has a count of 78.
        /// </summary>
        public static string StringAt382()
        {
            return StringTable.CachedStrings[382] ?? StringTable.DecodeAndCache(382, 24866, 78);
        }

        /// <summary>
        /// Returns slot 383. It starts at 24944 = 24866 + 78 and spans 66 positions.
        /// </summary>
        public static string StringAt383()
        {
            return StringTable.CachedStrings[383] ?? StringTable.DecodeAndCache(383, 24944, 66);
        }

        /// <summary>
        /// Returns slot 384. It starts at 25010 with a count of 107, so the next start is 25117.
        /// </summary>
        public static string StringAt384()
        {
            return StringTable.CachedStrings[384] ?? StringTable.DecodeAndCache(384, 25010, 107);
        }

        /// <summary>
        /// Returns slot 385. It starts at 25117 and spans 108 positions, ending before 25225.
        /// </summary>
        public static string StringAt385()
        {
            return StringTable.CachedStrings[385] ?? StringTable.DecodeAndCache(385, 25117, 108);
        }

        /// <summary>
        /// Returns slot 386. It starts at 25225 with a count of 123, so the next start is 25348.
        /// </summary>
        public static string StringAt386()
        {
            return StringTable.CachedStrings[386] ?? StringTable.DecodeAndCache(386, 25225, 123);
        }

        /// <summary>
        /// Returns slot 387. It starts at 25348 and has the same count of 123, so it ends before
        /// 25471.
        /// </summary>
        public static string StringAt387()
        {
            return StringTable.CachedStrings[387] ?? StringTable.DecodeAndCache(387, 25348, 123);
        }

        /// <summary>
        /// Returns slot 388. It starts at 25471 and spans 111 positions.
        /// </summary>
        public static string StringAt388()
        {
            return StringTable.CachedStrings[388] ?? StringTable.DecodeAndCache(388, 25471, 111);
        }

        /// <summary>
        /// Returns slot 389. It starts at 25582 = 25471 + 111 and has a count of 112.
        /// </summary>
        public static string StringAt389()
        {
            return StringTable.CachedStrings[389] ?? StringTable.DecodeAndCache(389, 25582, 112);
        }

        /// <summary>
        /// Returns slot 390. It starts at 25694 with a count of 126, so slot 391 begins at 25820.
        /// </summary>
        public static string StringAt390()
        {
            return StringTable.CachedStrings[390] ?? StringTable.DecodeAndCache(390, 25694, 126);
        }

        /// <summary>
        /// Returns slot 391. It starts at 25820, and its count of 145 leads to 25965 for the next
        /// slot.
        /// </summary>
        public static string StringAt391()
        {
            return StringTable.CachedStrings[391] ?? StringTable.DecodeAndCache(391, 25820, 145);
        }

        /// <summary>
        /// Returns slot 392. It starts at 25965 and spans 70 positions.
        /// </summary>
        public static string StringAt392()
        {
            return StringTable.CachedStrings[392] ?? StringTable.DecodeAndCache(392, 25965, 70);
        }

        /// <summary>
        /// Returns slot 393. It starts at 26035 = 25965 + 70 and has a count of 111.
        /// </summary>
        public static string StringAt393()
        {
            return StringTable.CachedStrings[393] ?? StringTable.DecodeAndCache(393, 26035, 111);
        }

        /// <summary>
        /// Returns slot 394. It starts at 26146 with a count of 106, so the next start is 26252.
        /// </summary>
        public static string StringAt394()
        {
            return StringTable.CachedStrings[394] ?? StringTable.DecodeAndCache(394, 26146, 106);
        }

        /// <summary>
        /// Returns slot 395. It starts at 26252 and spans 121 positions.
        /// </summary>
        public static string StringAt395()
        {
            return StringTable.CachedStrings[395] ?? StringTable.DecodeAndCache(395, 26252, 121);
        }

        /// <summary>
        /// Returns slot 396. It starts at 26373 = 26252 + 121 and has a count of 152.
        /// </summary>
        public static string StringAt396()
        {
            return StringTable.CachedStrings[396] ?? StringTable.DecodeAndCache(396, 26373, 152);
        }

        /// <summary>
        /// Returns slot 397. It starts at 26525 = 26373 + 152 and spans 151 positions.
        /// </summary>
        public static string StringAt397()
        {
            return StringTable.CachedStrings[397] ?? StringTable.DecodeAndCache(397, 26525, 151);
        }

        /// <summary>
        /// Returns slot 398. It starts at 26676 with a count of 126, so the next start is 26802.
        /// </summary>
        public static string StringAt398()
        {
            return StringTable.CachedStrings[398] ?? StringTable.DecodeAndCache(398, 26676, 126);
        }

        /// <summary>
        /// Returns slot 399. It starts at 26802 and spans 124 positions.
        /// </summary>
        public static string StringAt399()
        {
            return StringTable.CachedStrings[399] ?? StringTable.DecodeAndCache(399, 26802, 124);
        }

        /// <summary>
        /// Returns slot 400. It starts at 26926 = 26802 + 124, and its count of 167 ties with slot
        /// 404 as the largest in this file.
        /// </summary>
        public static string StringAt400()
        {
            return StringTable.CachedStrings[400] ?? StringTable.DecodeAndCache(400, 26926, 167);
        }

        /// <summary>
        /// Returns slot 401. It starts at 27093 = 26926 + 167 and spans 118 positions.
        /// </summary>
        public static string StringAt401()
        {
            return StringTable.CachedStrings[401] ?? StringTable.DecodeAndCache(401, 27093, 118);
        }

        /// <summary>
        /// Returns slot 402. It starts at 27211 with a count of 123, so the next start is 27334.
        /// </summary>
        public static string StringAt402()
        {
            return StringTable.CachedStrings[402] ?? StringTable.DecodeAndCache(402, 27211, 123);
        }

        /// <summary>
        /// Returns slot 403. It starts at 27334 and spans 134 positions, reaching 27467.
        /// </summary>
        public static string StringAt403()
        {
            return StringTable.CachedStrings[403] ?? StringTable.DecodeAndCache(403, 27334, 134);
        }

        /// <summary>
        /// Returns slot 404. It starts at 27468 with a count of 167, so slot 405 begins at 27635.
        /// </summary>
        public static string StringAt404()
        {
            return StringTable.CachedStrings[404] ?? StringTable.DecodeAndCache(404, 27468, 167);
        }

        /// <summary>
        /// Returns slot 405. It starts at 27635 and spans 129 positions.
        /// </summary>
        public static string StringAt405()
        {
            return StringTable.CachedStrings[405] ?? StringTable.DecodeAndCache(405, 27635, 129);
        }

        /// <summary>
        /// Returns slot 406. It starts at 27764 = 27635 + 129 and has a count of 122.
        /// </summary>
        public static string StringAt406()
        {
            return StringTable.CachedStrings[406] ?? StringTable.DecodeAndCache(406, 27764, 122);
        }

        /// <summary>
        /// Returns slot 407. It starts at 27886 with a count of 137, so the next start is 28023.
        /// </summary>
        public static string StringAt407()
        {
            return StringTable.CachedStrings[407] ?? StringTable.DecodeAndCache(407, 27886, 137);
        }

        /// <summary>
        /// Returns slot 408. It starts at 28023 and spans 119 positions.
        /// </summary>
        public static string StringAt408()
        {
            return StringTable.CachedStrings[408] ?? StringTable.DecodeAndCache(408, 28023, 119);
        }

        /// <summary>
        /// Returns slot 409. It starts at 28142 = 28023 + 119 and has a count of 139.
        /// </summary>
        public static string StringAt409()
        {
            return StringTable.CachedStrings[409] ?? StringTable.DecodeAndCache(409, 28142, 139);
        }

        /// <summary>
        /// Returns slot 410. It starts at 28281 with a count of 135, so the next start is 28416.
        /// </summary>
        public static string StringAt410()
        {
            return StringTable.CachedStrings[410] ?? StringTable.DecodeAndCache(410, 28281, 135);
        }

        /// <summary>
        /// Returns slot 411. It starts at 28416 and spans 111 positions.
        /// </summary>
        public static string StringAt411()
        {
            return StringTable.CachedStrings[411] ?? StringTable.DecodeAndCache(411, 28416, 111);
        }

        /// <summary>
        /// Returns slot 412. It starts at 28527 = 28416 + 111 and has a count of 127.
        /// </summary>
        public static string StringAt412()
        {
            return StringTable.CachedStrings[412] ?? StringTable.DecodeAndCache(412, 28527, 127);
        }

        /// <summary>
        /// Returns slot 413. It starts at 28654 with a count of 152, so the next start is 28806.
        /// </summary>
        public static string StringAt413()
        {
            return StringTable.CachedStrings[413] ?? StringTable.DecodeAndCache(413, 28654, 152);
        }

        /// <summary>
        /// Returns slot 414. It starts at 28806 and spans 114 positions.
        /// </summary>
        public static string StringAt414()
        {
            return StringTable.CachedStrings[414] ?? StringTable.DecodeAndCache(414, 28806, 114);
        }

        /// <summary>
        /// Returns slot 415. It starts at 28920 = 28806 + 114 and has a count of 126.
        /// </summary>
        public static string StringAt415()
        {
            return StringTable.CachedStrings[415] ?? StringTable.DecodeAndCache(415, 28920, 126);
        }

        /// <summary>
        /// Returns slot 416. It starts at 29046 with a count of 164, so the next start is 29210.
        /// </summary>
        public static string StringAt416()
        {
            return StringTable.CachedStrings[416] ?? StringTable.DecodeAndCache(416, 29046, 164);
        }

        /// <summary>
        /// Returns slot 417. It starts at 29210 and spans 137 positions.
        /// </summary>
        public static string StringAt417()
        {
            return StringTable.CachedStrings[417] ?? StringTable.DecodeAndCache(417, 29210, 137);
        }

        /// <summary>
        /// Returns slot 418. It starts at 29347 = 29210 + 137 and has a count of 85.
        /// </summary>
        public static string StringAt418()
        {
            return StringTable.CachedStrings[418] ?? StringTable.DecodeAndCache(418, 29347, 85);
        }

        /// <summary>
        /// Returns slot 419. It starts at 29432 with a count of 120, so the next start is 29552.
        /// </summary>
        public static string StringAt419()
        {
            return StringTable.CachedStrings[419] ?? StringTable.DecodeAndCache(419, 29432, 120);
        }

        /// <summary>
        /// Returns slot 420. It starts at 29552 and spans 166 positions, ending before 29718.
        /// </summary>
        public static string StringAt420()
        {
            return StringTable.CachedStrings[420] ?? StringTable.DecodeAndCache(420, 29552, 166);
        }

        /// <summary>
        /// Returns slot 421. It starts at 29718 with a count of 163, so the next start is 29881.
        /// </summary>
        public static string StringAt421()
        {
            return StringTable.CachedStrings[421] ?? StringTable.DecodeAndCache(421, 29718, 163);
        }

        /// <summary>
        /// Returns slot 422. It starts at 29881 and spans 126 positions.
        /// </summary>
        public static string StringAt422()
        {
            return StringTable.CachedStrings[422] ?? StringTable.DecodeAndCache(422, 29881, 126);
        }

        /// <summary>
        /// Returns slot 423. It starts at 30007 = 29881 + 126 and has a count of 136.
        /// </summary>
        public static string StringAt423()
        {
            return StringTable.CachedStrings[423] ?? StringTable.DecodeAndCache(423, 30007, 136);
        }

        /// <summary>
        /// Returns slot 424. It starts at 30143 with a count of 122, so the next start is 30265.
        /// </summary>
        public static string StringAt424()
        {
            return StringTable.CachedStrings[424] ?? StringTable.DecodeAndCache(424, 30143, 122);
        }

        /// <summary>
        /// Returns slot 425. It starts at 30265 and spans 92 positions.
        /// </summary>
        public static string StringAt425()
        {
            return StringTable.CachedStrings[425] ?? StringTable.DecodeAndCache(425, 30265, 92);
        }

        /// <summary>
        /// Returns slot 426. It starts at 30357 = 30265 + 92 and has a count of 123.
        /// </summary>
        public static string StringAt426()
        {
            return StringTable.CachedStrings[426] ?? StringTable.DecodeAndCache(426, 30357, 123);
        }

        /// <summary>
        /// Returns slot 427. It starts at 30480 with a count of 138, so the next start is 30618.
        /// </summary>
        public static string StringAt427()
        {
            return StringTable.CachedStrings[427] ?? StringTable.DecodeAndCache(427, 30480, 138);
        }

        /// <summary>
        /// Returns slot 428. It starts at 30618 and spans 164 positions.
        /// </summary>
        public static string StringAt428()
        {
            return StringTable.CachedStrings[428] ?? StringTable.DecodeAndCache(428, 30618, 164);
        }

        /// <summary>
        /// Returns slot 429. It starts at 30782 = 30618 + 164 and has a count of 82.
        /// </summary>
        public static string StringAt429()
        {
            return StringTable.CachedStrings[429] ?? StringTable.DecodeAndCache(429, 30782, 82);
        }

        /// <summary>
        /// Returns slot 430. It starts at 30864 with a count of 124, so the next start is 30988.
        /// </summary>
        public static string StringAt430()
        {
            return StringTable.CachedStrings[430] ?? StringTable.DecodeAndCache(430, 30864, 124);
        }

        /// <summary>
        /// Returns slot 431. It starts at 30988 and spans 123 positions.
        /// </summary>
        public static string StringAt431()
        {
            return StringTable.CachedStrings[431] ?? StringTable.DecodeAndCache(431, 30988, 123);
        }

        /// <summary>
        /// Returns slot 432. It starts at 31111 = 30988 + 123 and has a count of 85.
        /// </summary>
        public static string StringAt432()
        {
            return StringTable.CachedStrings[432] ?? StringTable.DecodeAndCache(432, 31111, 85);
        }

        /// <summary>
        /// Returns slot 433. It starts at 31196 with a count of 139, so the next start is 31335.
        /// </summary>
        public static string StringAt433()
        {
            return StringTable.CachedStrings[433] ?? StringTable.DecodeAndCache(433, 31196, 139);
        }

        /// <summary>
        /// Returns slot 434. It starts at 31335 and spans 51 positions.
        /// </summary>
        public static string StringAt434()
        {
            return StringTable.CachedStrings[434] ?? StringTable.DecodeAndCache(434, 31335, 51);
        }

        /// <summary>
        /// Returns slot 435. It starts at 31386 = 31335 + 51 and has a count of 122.
        /// </summary>
        public static string StringAt435()
        {
            return StringTable.CachedStrings[435] ?? StringTable.DecodeAndCache(435, 31386, 122);
        }

        /// <summary>
        /// Returns slot 436. It starts at 31508 with a count of 112, so the next start is 31620.
        /// </summary>
        public static string StringAt436()
        {
            return StringTable.CachedStrings[436] ?? StringTable.DecodeAndCache(436, 31508, 112);
        }

        /// <summary>
        /// Returns slot 437. It starts at 31620 and spans 71 positions.
        /// </summary>
        public static string StringAt437()
        {
            return StringTable.CachedStrings[437] ?? StringTable.DecodeAndCache(437, 31620, 71);
        }

        /// <summary>
        /// Returns slot 438. It starts at 31691 = 31620 + 71 and has a count of 61.
        /// </summary>
        public static string StringAt438()
        {
            return StringTable.CachedStrings[438] ?? StringTable.DecodeAndCache(438, 31691, 61);
        }

        /// <summary>
        /// Returns slot 439. It starts at 31752 with a count of 56, so the next start is 31808.
        /// </summary>
        public static string StringAt439()
        {
            return StringTable.CachedStrings[439] ?? StringTable.DecodeAndCache(439, 31752, 56);
        }

        /// <summary>
        /// Returns slot 440. It starts at 31808 and spans 60 positions.
        /// </summary>
        public static string StringAt440()
        {
            return StringTable.CachedStrings[440] ?? StringTable.DecodeAndCache(440, 31808, 60);
        }

        /// <summary>
        /// Returns slot 441. It starts at 31868 = 31808 + 60 and has a count of 64.
        /// </summary>
        public static string StringAt441()
        {
            return StringTable.CachedStrings[441] ?? StringTable.DecodeAndCache(441, 31868, 64);
        }

        /// <summary>
        /// Returns slot 442. It starts at 31932 with a count of 65, so the next start is 31997.
        /// </summary>
        public static string StringAt442()
        {
            return StringTable.CachedStrings[442] ?? StringTable.DecodeAndCache(442, 31932, 65);
        }

        /// <summary>
        /// Returns slot 443. It starts at 31997 and spans 26 positions, up to 32022.
        /// </summary>
        public static string StringAt443()
        {
            return StringTable.CachedStrings[443] ?? StringTable.DecodeAndCache(443, 31997, 26);
        }

        /// <summary>
        /// Returns slot 444. It starts at 32023 with a count of 29, so the next start is 32052.
        /// </summary>
        public static string StringAt444()
        {
            return StringTable.CachedStrings[444] ?? StringTable.DecodeAndCache(444, 32023, 29);
        }

        /// <summary>
        /// Returns slot 445. It starts at 32052 and spans 52 positions.
        /// </summary>
        public static string StringAt445()
        {
            return StringTable.CachedStrings[445] ?? StringTable.DecodeAndCache(445, 32052, 52);
        }

        /// <summary>
        /// Returns slot 446. It starts at 32104 = 32052 + 52 and has a count of 44.
        /// </summary>
        public static string StringAt446()
        {
            return StringTable.CachedStrings[446] ?? StringTable.DecodeAndCache(446, 32104, 44);
        }

        /// <summary>
        /// Returns slot 447. It starts at 32148 with a count of 45, so the next start is 32193.
        /// </summary>
        public static string StringAt447()
        {
            return StringTable.CachedStrings[447] ?? StringTable.DecodeAndCache(447, 32148, 45);
        }

        /// <summary>
        /// Returns slot 448. It starts at 32193 and spans 33 positions.
        /// </summary>
        public static string StringAt448()
        {
            return StringTable.CachedStrings[448] ?? StringTable.DecodeAndCache(448, 32193, 33);
        }

        /// <summary>
        /// Returns slot 449. It starts at 32226 = 32193 + 33 and has a count of 38.
        /// </summary>
        public static string StringAt449()
        {
            return StringTable.CachedStrings[449] ?? StringTable.DecodeAndCache(449, 32226, 38);
        }

        /// <summary>
        /// Returns slot 450. It starts at 32264 with a count of 33, so the next start is 32297.
        /// </summary>
        public static string StringAt450()
        {
            return StringTable.CachedStrings[450] ?? StringTable.DecodeAndCache(450, 32264, 33);
        }

        /// <summary>
        /// Returns slot 451. It starts at 32297 and spans 29 positions.
        /// </summary>
        public static string StringAt451()
        {
            return StringTable.CachedStrings[451] ?? StringTable.DecodeAndCache(451, 32297, 29);
        }

        /// <summary>
        /// Returns slot 452. It starts at 32326 = 32297 + 29 and has a count of 20.
        /// </summary>
        public static string StringAt452()
        {
            return StringTable.CachedStrings[452] ?? StringTable.DecodeAndCache(452, 32326, 20);
        }

        /// <summary>
        /// Returns slot 453. It starts at 32346 with a count of 34, so the next start is 32380.
        /// </summary>
        public static string StringAt453()
        {
            return StringTable.CachedStrings[453] ?? StringTable.DecodeAndCache(453, 32346, 34);
        }

        /// <summary>
        /// Returns slot 454. It starts at 32380 and spans 37 positions.
        /// </summary>
        public static string StringAt454()
        {
            return StringTable.CachedStrings[454] ?? StringTable.DecodeAndCache(454, 32380, 37);
        }

        /// <summary>
        /// Returns slot 455. It starts at 32417 = 32380 + 37 and has a count of 80.
        /// </summary>
        public static string StringAt455()
        {
            return StringTable.CachedStrings[455] ?? StringTable.DecodeAndCache(455, 32417, 80);
        }

        /// <summary>
        /// Returns slot 456. It starts at 32497 with a count of 98, so the next start is 32595.
        /// </summary>
        public static string StringAt456()
        {
            return StringTable.CachedStrings[456] ?? StringTable.DecodeAndCache(456, 32497, 98);
        }

        /// <summary>
        /// Returns slot 457. It starts at 32595 and spans 93 positions.
        /// </summary>
        public static string StringAt457()
        {
            return StringTable.CachedStrings[457] ?? StringTable.DecodeAndCache(457, 32595, 93);
        }

        /// <summary>
        /// Returns slot 458. It starts at 32688 = 32595 + 93 and has a count of 70.
        /// </summary>
        public static string StringAt458()
        {
            return StringTable.CachedStrings[458] ?? StringTable.DecodeAndCache(458, 32688, 70);
        }

        /// <summary>
        /// Returns slot 459. It starts at 32758 with a count of 110, so the next start is 32868.
        /// </summary>
        public static string StringAt459()
        {
            return StringTable.CachedStrings[459] ?? StringTable.DecodeAndCache(459, 32758, 110);
        }

        /// <summary>
        /// Returns slot 460. It starts at 32868 and spans 51 positions.
        /// </summary>
        public static string StringAt460()
        {
            return StringTable.CachedStrings[460] ?? StringTable.DecodeAndCache(460, 32868, 51);
        }

        /// <summary>
        /// Returns slot 461. It starts at 32919 = 32868 + 51 and has a count of 87.
        /// </summary>
        public static string StringAt461()
        {
            return StringTable.CachedStrings[461] ?? StringTable.DecodeAndCache(461, 32919, 87);
        }

        /// <summary>
        /// Returns slot 462. It starts at 33006 with a count of 116, so the next start is 33122.
        /// </summary>
        public static string StringAt462()
        {
            return StringTable.CachedStrings[462] ?? StringTable.DecodeAndCache(462, 33006, 116);
        }

        /// <summary>
        /// Returns slot 463. It starts at 33122 and spans 115 positions.
        /// </summary>
        public static string StringAt463()
        {
            return StringTable.CachedStrings[463] ?? StringTable.DecodeAndCache(463, 33122, 115);
        }

        /// <summary>
        /// Returns slot 464. It starts at 33237 = 33122 + 115 and has a count of 97.
        /// </summary>
        public static string StringAt464()
        {
            return StringTable.CachedStrings[464] ?? StringTable.DecodeAndCache(464, 33237, 97);
        }

        /// <summary>
        /// Returns slot 465. It starts at 33334 with a count of 98, so the next start is 33432.
        /// </summary>
        public static string StringAt465()
        {
            return StringTable.CachedStrings[465] ?? StringTable.DecodeAndCache(465, 33334, 98);
        }

        /// <summary>
        /// Returns slot 466. It starts at 33432 and spans 80 positions.
        /// </summary>
        public static string StringAt466()
        {
            return StringTable.CachedStrings[466] ?? StringTable.DecodeAndCache(466, 33432, 80);
        }

        /// <summary>
        /// Returns slot 467. It starts at 33512 = 33432 + 80 and has a count of 68.
        /// </summary>
        public static string StringAt467()
        {
            return StringTable.CachedStrings[467] ?? StringTable.DecodeAndCache(467, 33512, 68);
        }

        /// <summary>
        /// Returns slot 468. It starts at 33580 with a count of 119, so the next start is 33699.
        /// </summary>
        public static string StringAt468()
        {
            return StringTable.CachedStrings[468] ?? StringTable.DecodeAndCache(468, 33580, 119);
        }

        /// <summary>
        /// Returns slot 469. It starts at 33699 and spans 87 positions.
        /// </summary>
        public static string StringAt469()
        {
            return StringTable.CachedStrings[469] ?? StringTable.DecodeAndCache(469, 33699, 87);
        }

        /// <summary>
        /// Returns slot 470. It starts at 33786 = 33699 + 87 and has a count of 110.
        /// </summary>
        public static string StringAt470()
        {
            return StringTable.CachedStrings[470] ?? StringTable.DecodeAndCache(470, 33786, 110);
        }

        /// <summary>
        /// Returns slot 471. It starts at 33896 with a count of 105, so the next start is 34001.
        /// </summary>
        public static string StringAt471()
        {
            return StringTable.CachedStrings[471] ?? StringTable.DecodeAndCache(471, 33896, 105);
        }

        /// <summary>
        /// Returns slot 472. It starts at 34001 and spans 97 positions.
        /// </summary>
        public static string StringAt472()
        {
            return StringTable.CachedStrings[472] ?? StringTable.DecodeAndCache(472, 34001, 97);
        }

        /// <summary>
        /// Returns slot 473. It starts at 34098 = 34001 + 97 and has a count of 102.
        /// </summary>
        public static string StringAt473()
        {
            return StringTable.CachedStrings[473] ?? StringTable.DecodeAndCache(473, 34098, 102);
        }

        /// <summary>
        /// Returns slot 474. It starts at 34200 with a count of 73, so the next start is 34273.
        /// </summary>
        public static string StringAt474()
        {
            return StringTable.CachedStrings[474] ?? StringTable.DecodeAndCache(474, 34200, 73);
        }

        /// <summary>
        /// Returns slot 475. It starts at 34273 and spans 91 positions.
        /// </summary>
        public static string StringAt475()
        {
            return StringTable.CachedStrings[475] ?? StringTable.DecodeAndCache(475, 34273, 91);
        }

        /// <summary>
        /// Returns slot 476. It starts at 34364 = 34273 + 91 and has a count of 81.
        /// </summary>
        public static string StringAt476()
        {
            return StringTable.CachedStrings[476] ?? StringTable.DecodeAndCache(476, 34364, 81);
        }

        /// <summary>
        /// Returns slot 477. It starts at 34445 and also has a count of 81, so slot 478 begins at
        /// 34526.
        /// </summary>
        public static string StringAt477()
        {
            return StringTable.CachedStrings[477] ?? StringTable.DecodeAndCache(477, 34445, 81);
        }

        /// <summary>
        /// Returns slot 478. It starts at 34526 and spans 63 positions.
        /// </summary>
        public static string StringAt478()
        {
            return StringTable.CachedStrings[478] ?? StringTable.DecodeAndCache(478, 34526, 63);
        }

        /// <summary>
        /// Returns slot 479. It starts at 34589 = 34526 + 63 and has a count of 70.
        /// </summary>
        public static string StringAt479()
        {
            return StringTable.CachedStrings[479] ?? StringTable.DecodeAndCache(479, 34589, 70);
        }

        /// <summary>
        /// Returns slot 480. It starts at 34659 with a count of 112, so the next start is 34771.
        /// </summary>
        public static string StringAt480()
        {
            return StringTable.CachedStrings[480] ?? StringTable.DecodeAndCache(480, 34659, 112);
        }

        /// <summary>
        /// Returns slot 481. It starts at 34771 and spans 69 positions.
        /// </summary>
        public static string StringAt481()
        {
            return StringTable.CachedStrings[481] ?? StringTable.DecodeAndCache(481, 34771, 69);
        }

        /// <summary>
        /// Returns slot 482. It starts at 34840 = 34771 + 69 and has a count of 66.
        /// </summary>
        public static string StringAt482()
        {
            return StringTable.CachedStrings[482] ?? StringTable.DecodeAndCache(482, 34840, 66);
        }

        /// <summary>
        /// Returns slot 483. It starts at 34906 with a count of 78, so the next start is 34984.
        /// </summary>
        public static string StringAt483()
        {
            return StringTable.CachedStrings[483] ?? StringTable.DecodeAndCache(483, 34906, 78);
        }

        /// <summary>
        /// Returns slot 484. It starts at 34984 and spans 80 positions.
        /// </summary>
        public static string StringAt484()
        {
            return StringTable.CachedStrings[484] ?? StringTable.DecodeAndCache(484, 34984, 80);
        }

        /// <summary>
        /// Returns slot 485. It starts at 35064 = 34984 + 80 and has a count of 68.
        /// </summary>
        public static string StringAt485()
        {
            return StringTable.CachedStrings[485] ?? StringTable.DecodeAndCache(485, 35064, 68);
        }

        /// <summary>
        /// Returns slot 486. It starts at 35132 with a count of 71, so the next start is 35203.
        /// </summary>
        public static string StringAt486()
        {
            return StringTable.CachedStrings[486] ?? StringTable.DecodeAndCache(486, 35132, 71);
        }

        /// <summary>
        /// Returns slot 487. It starts at 35203 and spans 53 positions.
        /// </summary>
        public static string StringAt487()
        {
            return StringTable.CachedStrings[487] ?? StringTable.DecodeAndCache(487, 35203, 53);
        }

        /// <summary>
        /// Returns slot 488. It starts at 35256 = 35203 + 53 and has a count of 17.
        /// </summary>
        public static string StringAt488()
        {
            return StringTable.CachedStrings[488] ?? StringTable.DecodeAndCache(488, 35256, 17);
        }

        /// <summary>
        /// Returns slot 489. It starts at 35273 = 35256 + 17 and spans 47 positions.
        /// </summary>
        public static string StringAt489()
        {
            return StringTable.CachedStrings[489] ?? StringTable.DecodeAndCache(489, 35273, 47);
        }

        /// <summary>
        /// Returns slot 490. It starts at 35320 with a count of 65, so the next start is 35385.
        /// </summary>
        public static string StringAt490()
        {
            return StringTable.CachedStrings[490] ?? StringTable.DecodeAndCache(490, 35320, 65);
        }

        /// <summary>
        /// Returns slot 491. It starts at 35385 and spans 48 positions.
        /// </summary>
        public static string StringAt491()
        {
            return StringTable.CachedStrings[491] ?? StringTable.DecodeAndCache(491, 35385, 48);
        }

        /// <summary>
        /// Returns slot 492. It starts at 35433 = 35385 + 48 and has a count of 66.
        /// </summary>
        public static string StringAt492()
        {
            return StringTable.CachedStrings[492] ?? StringTable.DecodeAndCache(492, 35433, 66);
        }

        /// <summary>
        /// Returns slot 493. It starts at 35499 with a count of 15, so the next start is 35514.
        /// </summary>
        public static string StringAt493()
        {
            return StringTable.CachedStrings[493] ?? StringTable.DecodeAndCache(493, 35499, 15);
        }

        /// <summary>
        /// Returns slot 494. It starts at 35514 and spans 68 positions.
        /// </summary>
        public static string StringAt494()
        {
            return StringTable.CachedStrings[494] ?? StringTable.DecodeAndCache(494, 35514, 68);
        }

        /// <summary>
        /// Returns slot 495. It starts at 35582 = 35514 + 68 and has a count of 125.
        /// </summary>
        public static string StringAt495()
        {
            return StringTable.CachedStrings[495] ?? StringTable.DecodeAndCache(495, 35582, 125);
        }

        /// <summary>
        /// Returns slot 496. It starts at 35707 with a count of 69, so the next start is 35776.
        /// </summary>
        public static string StringAt496()
        {
            return StringTable.CachedStrings[496] ?? StringTable.DecodeAndCache(496, 35707, 69);
        }

        /// <summary>
        /// Returns slot 497. It starts at 35776 and spans 68 positions.
        /// </summary>
        public static string StringAt497()
        {
            return StringTable.CachedStrings[497] ?? StringTable.DecodeAndCache(497, 35776, 68);
        }

        /// <summary>
        /// Returns slot 498. It starts at 35844 = 35776 + 68 and has a count of 101.
        /// </summary>
        public static string StringAt498()
        {
            return StringTable.CachedStrings[498] ?? StringTable.DecodeAndCache(498, 35844, 101);
        }

        /// <summary>
        /// Returns slot 499. It starts at 35945 with a count of 70, so the next start is 36015.
        /// </summary>
        public static string StringAt499()
        {
            return StringTable.CachedStrings[499] ?? StringTable.DecodeAndCache(499, 35945, 70);
        }

        /// <summary>
        /// Returns slot 500. It starts at 36015 and spans 67 positions.
        /// </summary>
        public static string StringAt500()
        {
            return StringTable.CachedStrings[500] ?? StringTable.DecodeAndCache(500, 36015, 67);
        }

        /// <summary>
        /// Returns slot 501. It starts at 36082 = 36015 + 67 and has a count of 49.
        /// </summary>
        public static string StringAt501()
        {
            return StringTable.CachedStrings[501] ?? StringTable.DecodeAndCache(501, 36082, 49);
        }

        /// <summary>
        /// Returns slot 502. It starts at 36131 with a count of 56, so the next start is 36187.
        /// </summary>
        public static string StringAt502()
        {
            return StringTable.CachedStrings[502] ?? StringTable.DecodeAndCache(502, 36131, 56);
        }

        /// <summary>
        /// Returns slot 503. It starts at 36187 and spans 125 positions.
        /// </summary>
        public static string StringAt503()
        {
            return StringTable.CachedStrings[503] ?? StringTable.DecodeAndCache(503, 36187, 125);
        }

        /// <summary>
        /// Returns slot 504. It starts at 36312 = 36187 + 125 and has a count of 42.
        /// </summary>
        public static string StringAt504()
        {
            return StringTable.CachedStrings[504] ?? StringTable.DecodeAndCache(504, 36312, 42);
        }

        /// <summary>
        /// Returns slot 505. It starts at 36354 with a count of 48, so the next start is 36402.
        /// </summary>
        public static string StringAt505()
        {
            return StringTable.CachedStrings[505] ?? StringTable.DecodeAndCache(505, 36354, 48);
        }

        /// <summary>
        /// Returns slot 506. It starts at 36402 and spans 66 positions.
        /// </summary>
        public static string StringAt506()
        {
            return StringTable.CachedStrings[506] ?? StringTable.DecodeAndCache(506, 36402, 66);
        }

        /// <summary>
        /// Returns slot 507. It starts at 36468 = 36402 + 66 and has a count of 68.
        /// </summary>
        public static string StringAt507()
        {
            return StringTable.CachedStrings[507] ?? StringTable.DecodeAndCache(507, 36468, 68);
        }

        /// <summary>
        /// Returns slot 508. It starts at 36536 with a count of 114, so the next start is 36650.
        /// </summary>
        public static string StringAt508()
        {
            return StringTable.CachedStrings[508] ?? StringTable.DecodeAndCache(508, 36536, 114);
        }

        /// <summary>
        /// Returns slot 509. It starts at 36650 and spans 70 positions.
        /// </summary>
        public static string StringAt509()
        {
            return StringTable.CachedStrings[509] ?? StringTable.DecodeAndCache(509, 36650, 70);
        }

        /// <summary>
        /// Returns slot 510. It starts at 36720 = 36650 + 70 and has a count of 75.
        /// </summary>
        public static string StringAt510()
        {
            return StringTable.CachedStrings[510] ?? StringTable.DecodeAndCache(510, 36720, 75);
        }

        /// <summary>
        /// Returns slot 511. It starts at 36795 with a count of 70, so the next start is 36865.
        /// </summary>
        public static string StringAt511()
        {
            return StringTable.CachedStrings[511] ?? StringTable.DecodeAndCache(511, 36795, 70);
        }

        /// <summary>
        /// Returns slot 512. It starts at 36865 and spans 127 positions.
        /// </summary>
        public static string StringAt512()
        {
            return StringTable.CachedStrings[512] ?? StringTable.DecodeAndCache(512, 36865, 127);
        }

        /// <summary>
        /// Returns slot 513. It starts at 36992 = 36865 + 127 and has a count of 95.
        /// </summary>
        public static string StringAt513()
        {
            return StringTable.CachedStrings[513] ?? StringTable.DecodeAndCache(513, 36992, 95);
        }

        /// <summary>
        /// Returns slot 514. It starts at 37087 with a count of 69, so the next start is 37156.
        /// </summary>
        public static string StringAt514()
        {
            return StringTable.CachedStrings[514] ?? StringTable.DecodeAndCache(514, 37087, 69);
        }

        /// <summary>
        /// Returns slot 515. It starts at 37156 and spans 83 positions.
        /// </summary>
        public static string StringAt515()
        {
            return StringTable.CachedStrings[515] ?? StringTable.DecodeAndCache(515, 37156, 83);
        }

        /// <summary>
        /// Returns slot 516. It starts at 37239 = 37156 + 83 and has a count of 50.
        /// </summary>
        public static string StringAt516()
        {
            return StringTable.CachedStrings[516] ?? StringTable.DecodeAndCache(516, 37239, 50);
        }

        /// <summary>
        /// Returns slot 517. It starts at 37289 with a count of 14, so the next start is 37303.
        /// </summary>
        public static string StringAt517()
        {
            return StringTable.CachedStrings[517] ?? StringTable.DecodeAndCache(517, 37289, 14);
        }

        /// <summary>
        /// Returns slot 518. It starts at 37303 and spans 87 positions.
        /// </summary>
        public static string StringAt518()
        {
            return StringTable.CachedStrings[518] ?? StringTable.DecodeAndCache(518, 37303, 87);
        }

        /// <summary>
        /// Returns slot 519. It starts at 37390 = 37303 + 87 and has a count of 83.
        /// </summary>
        public static string StringAt519()
        {
            return StringTable.CachedStrings[519] ?? StringTable.DecodeAndCache(519, 37390, 83);
        }

        /// <summary>
        /// Returns slot 520. It starts at 37473 with a count of 93, so the next start is 37566.
        /// </summary>
        public static string StringAt520()
        {
            return StringTable.CachedStrings[520] ?? StringTable.DecodeAndCache(520, 37473, 93);
        }

        /// <summary>
        /// Returns slot 521. It starts at 37566 and spans 102 positions.
        /// </summary>
        public static string StringAt521()
        {
            return StringTable.CachedStrings[521] ?? StringTable.DecodeAndCache(521, 37566, 102);
        }

        /// <summary>
        /// Returns slot 522. It starts at 37668 = 37566 + 102 and has a count of 70.
        /// </summary>
        public static string StringAt522()
        {
            return StringTable.CachedStrings[522] ?? StringTable.DecodeAndCache(522, 37668, 70);
        }

        /// <summary>
        /// Returns slot 523. It starts at 37738 with a count of 34, so the next start is 37772.
        /// </summary>
        public static string StringAt523()
        {
            return StringTable.CachedStrings[523] ?? StringTable.DecodeAndCache(523, 37738, 34);
        }

        /// <summary>
        /// Returns slot 524. It starts at 37772 and spans 81 positions.
        /// </summary>
        public static string StringAt524()
        {
            return StringTable.CachedStrings[524] ?? StringTable.DecodeAndCache(524, 37772, 81);
        }

        /// <summary>
        /// Returns slot 525. It starts at 37853 = 37772 + 81 and has a count of 46.
        /// </summary>
        public static string StringAt525()
        {
            return StringTable.CachedStrings[525] ?? StringTable.DecodeAndCache(525, 37853, 46);
        }

        /// <summary>
        /// Returns slot 526. It starts at 37899 with a count of 64, so the next start is 37963.
        /// </summary>
        public static string StringAt526()
        {
            return StringTable.CachedStrings[526] ?? StringTable.DecodeAndCache(526, 37899, 64);
        }

        /// <summary>
        /// Returns slot 527. It starts at 37963 and spans 127 positions.
        /// </summary>
        public static string StringAt527()
        {
            return StringTable.CachedStrings[527] ?? StringTable.DecodeAndCache(527, 37963, 127);
        }

        /// <summary>
        /// Returns slot 528. It starts at 38090 = 37963 + 127 and has a count of 110.
        /// </summary>
        public static string StringAt528()
        {
            return StringTable.CachedStrings[528] ?? StringTable.DecodeAndCache(528, 38090, 110);
        }

        /// <summary>
        /// Returns slot 529. It starts at 38200 with a count of 95, so the next start is 38295.
        /// </summary>
        public static string StringAt529()
        {
            return StringTable.CachedStrings[529] ?? StringTable.DecodeAndCache(529, 38200, 95);
        }

        /// <summary>
        /// Returns slot 530. It starts at 38295 and spans 13 positions.
        /// </summary>
        public static string StringAt530()
        {
            return StringTable.CachedStrings[530] ?? StringTable.DecodeAndCache(530, 38295, 13);
        }

        /// <summary>
        /// Returns slot 531. It starts at 38308 = 38295 + 13 and has a count of 104.
        /// </summary>
        public static string StringAt531()
        {
            return StringTable.CachedStrings[531] ?? StringTable.DecodeAndCache(531, 38308, 104);
        }

        /// <summary>
        /// Returns slot 532. It starts at 38412 with a count of 82, so the next start is 38494.
        /// </summary>
        public static string StringAt532()
        {
            return StringTable.CachedStrings[532] ?? StringTable.DecodeAndCache(532, 38412, 82);
        }

        /// <summary>
        /// Returns slot 533. It starts at 38494 and spans 15 positions.
        /// </summary>
        public static string StringAt533()
        {
            return StringTable.CachedStrings[533] ?? StringTable.DecodeAndCache(533, 38494, 15);
        }

        /// <summary>
        /// Returns slot 534. It starts at 38509 = 38494 + 15 and has a count of 81.
        /// </summary>
        public static string StringAt534()
        {
            return StringTable.CachedStrings[534] ?? StringTable.DecodeAndCache(534, 38509, 81);
        }

        /// <summary>
        /// Returns slot 535. It starts at 38590 with a count of 68, so the next start is 38658.
        /// </summary>
        public static string StringAt535()
        {
            return StringTable.CachedStrings[535] ?? StringTable.DecodeAndCache(535, 38590, 68);
        }

        /// <summary>
        /// Returns slot 536. It starts at 38658 and spans 52 positions.
        /// </summary>
        public static string StringAt536()
        {
            return StringTable.CachedStrings[536] ?? StringTable.DecodeAndCache(536, 38658, 52);
        }

        /// <summary>
        /// Returns slot 537. It starts at 38710 = 38658 + 52 and has a count of 105.
        /// </summary>
        public static string StringAt537()
        {
            return StringTable.CachedStrings[537] ?? StringTable.DecodeAndCache(537, 38710, 105);
        }

        /// <summary>
        /// Returns slot 538. It starts at 38815 with a count of 91, so the next start is 38906.
        /// </summary>
        public static string StringAt538()
        {
            return StringTable.CachedStrings[538] ?? StringTable.DecodeAndCache(538, 38815, 91);
        }

        /// <summary>
        /// Returns slot 539. It starts at 38906 and spans 41 positions.
        /// </summary>
        public static string StringAt539()
        {
            return StringTable.CachedStrings[539] ?? StringTable.DecodeAndCache(539, 38906, 41);
        }

        /// <summary>
        /// Returns slot 540. It starts at 38947 = 38906 + 41 and has a count of 52.
        /// </summary>
        public static string StringAt540()
        {
            return StringTable.CachedStrings[540] ?? StringTable.DecodeAndCache(540, 38947, 52);
        }

        /// <summary>
        /// Returns slot 541. It starts at 38999 with a count of 91, so the next start is 39090.
        /// </summary>
        public static string StringAt541()
        {
            return StringTable.CachedStrings[541] ?? StringTable.DecodeAndCache(541, 38999, 91);
        }

        /// <summary>
        /// Returns slot 542. It starts at 39090 and spans 48 positions.
        /// </summary>
        public static string StringAt542()
        {
            return StringTable.CachedStrings[542] ?? StringTable.DecodeAndCache(542, 39090, 48);
        }

        /// <summary>
        /// Returns slot 543. It starts at 39138 = 39090 + 48 and has a count of 52.
        /// </summary>
        public static string StringAt543()
        {
            return StringTable.CachedStrings[543] ?? StringTable.DecodeAndCache(543, 39138, 52);
        }

        /// <summary>
        /// Returns slot 544. It starts at 39190 with a count of 50, so the next start is 39240.
        /// </summary>
        public static string StringAt544()
        {
            return StringTable.CachedStrings[544] ?? StringTable.DecodeAndCache(544, 39190, 50);
        }

        /// <summary>
        /// Returns slot 545. It starts at 39240 and spans 72 positions.
        /// </summary>
        public static string StringAt545()
        {
            return StringTable.CachedStrings[545] ?? StringTable.DecodeAndCache(545, 39240, 72);
        }

        /// <summary>
        /// Returns slot 546. It starts at 39312 = 39240 + 72 and has a count of 50.
        /// </summary>
        public static string StringAt546()
        {
            return StringTable.CachedStrings[546] ?? StringTable.DecodeAndCache(546, 39312, 50);
        }

        /// <summary>
        /// Returns slot 547. It starts at 39362 with a count of 94, so the next start is 39456.
        /// </summary>
        public static string StringAt547()
        {
            return StringTable.CachedStrings[547] ?? StringTable.DecodeAndCache(547, 39362, 94);
        }

        /// <summary>
        /// Returns slot 548. It starts at 39456 and spans 51 positions.
        /// </summary>
        public static string StringAt548()
        {
            return StringTable.CachedStrings[548] ?? StringTable.DecodeAndCache(548, 39456, 51);
        }

        /// <summary>
        /// Returns slot 549. It starts at 39507 = 39456 + 51 and has a count of 28.
        /// </summary>
        public static string StringAt549()
        {
            return StringTable.CachedStrings[549] ?? StringTable.DecodeAndCache(549, 39507, 28);
        }

        /// <summary>
        /// Returns slot 550. It starts at 39535 with a count of 87, so the next start is 39622.
        /// </summary>
        public static string StringAt550()
        {
            return StringTable.CachedStrings[550] ?? StringTable.DecodeAndCache(550, 39535, 87);
        }

        /// <summary>
        /// Returns slot 551. It starts at 39622 and spans 50 positions.
        /// </summary>
        public static string StringAt551()
        {
            return StringTable.CachedStrings[551] ?? StringTable.DecodeAndCache(551, 39622, 50);
        }

        /// <summary>
        /// Returns slot 552. It starts at 39672 = 39622 + 50 and has a count of 93.
        /// </summary>
        public static string StringAt552()
        {
            return StringTable.CachedStrings[552] ?? StringTable.DecodeAndCache(552, 39672, 93);
        }

        /// <summary>
        /// Returns slot 553. It starts at 39765 with a count of 50, so the next start is 39815.
        /// </summary>
        public static string StringAt553()
        {
            return StringTable.CachedStrings[553] ?? StringTable.DecodeAndCache(553, 39765, 50);
        }

        /// <summary>
        /// Returns slot 554. It starts at 39815 and spans 87 positions.
        /// </summary>
        public static string StringAt554()
        {
            return StringTable.CachedStrings[554] ?? StringTable.DecodeAndCache(554, 39815, 87);
        }

        /// <summary>
        /// Returns slot 555. It starts at 39902 = 39815 + 87 and has a count of 74.
        /// </summary>
        public static string StringAt555()
        {
            return StringTable.CachedStrings[555] ?? StringTable.DecodeAndCache(555, 39902, 74);
        }

        /// <summary>
        /// Returns slot 556. It starts at 39976 with a count of 53, so the next start is 40029.
        /// </summary>
        public static string StringAt556()
        {
            return StringTable.CachedStrings[556] ?? StringTable.DecodeAndCache(556, 39976, 53);
        }

        /// <summary>
        /// Returns slot 557. It starts at 40029 and spans 80 positions.
        /// </summary>
        public static string StringAt557()
        {
            return StringTable.CachedStrings[557] ?? StringTable.DecodeAndCache(557, 40029, 80);
        }

        /// <summary>
        /// Returns slot 558. It starts at 40109 = 40029 + 80 and has a count of 62.
        /// </summary>
        public static string StringAt558()
        {
            return StringTable.CachedStrings[558] ?? StringTable.DecodeAndCache(558, 40109, 62);
        }

        /// <summary>
        /// Returns slot 559. It starts at 40171 with a count of 70, so the next start is 40241.
        /// </summary>
        public static string StringAt559()
        {
            return StringTable.CachedStrings[559] ?? StringTable.DecodeAndCache(559, 40171, 70);
        }

        /// <summary>
        /// Returns slot 560. It starts at 40241 and spans 62 positions.
        /// </summary>
        public static string StringAt560()
        {
            return StringTable.CachedStrings[560] ?? StringTable.DecodeAndCache(560, 40241, 62);
        }

        /// <summary>
        /// Returns slot 561. It starts at 40303 = 40241 + 62 and has a count of 95.
        /// </summary>
        public static string StringAt561()
        {
            return StringTable.CachedStrings[561] ?? StringTable.DecodeAndCache(561, 40303, 95);
        }

        /// <summary>
        /// Returns slot 562. It starts at 40398 with a count of 61, so the next start is 40459.
        /// </summary>
        public static string StringAt562()
        {
            return StringTable.CachedStrings[562] ?? StringTable.DecodeAndCache(562, 40398, 61);
        }

        /// <summary>
        /// Returns slot 563. It starts at 40459 and spans 58 positions.
        /// </summary>
        public static string StringAt563()
        {
            return StringTable.CachedStrings[563] ?? StringTable.DecodeAndCache(563, 40459, 58);
        }

        /// <summary>
        /// Returns slot 564. It starts at 40517 = 40459 + 58 and has a count of 53.
        /// </summary>
        public static string StringAt564()
        {
            return StringTable.CachedStrings[564] ?? StringTable.DecodeAndCache(564, 40517, 53);
        }

        /// <summary>
        /// Returns slot 565. It starts at 40570 with a count of 47, so the next start is 40617.
        /// </summary>
        public static string StringAt565()
        {
            return StringTable.CachedStrings[565] ?? StringTable.DecodeAndCache(565, 40570, 47);
        }

        /// <summary>
        /// Returns slot 566. It starts at 40617 and spans 48 positions.
        /// </summary>
        public static string StringAt566()
        {
            return StringTable.CachedStrings[566] ?? StringTable.DecodeAndCache(566, 40617, 48);
        }

        /// <summary>
        /// Returns slot 567. It starts at 40665 = 40617 + 48 and has a count of 49.
        /// </summary>
        public static string StringAt567()
        {
            return StringTable.CachedStrings[567] ?? StringTable.DecodeAndCache(567, 40665, 49);
        }

        /// <summary>
        /// Returns slot 568. It starts at 40714 with a count of 105, so the next start is 40819.
        /// </summary>
        public static string StringAt568()
        {
            return StringTable.CachedStrings[568] ?? StringTable.DecodeAndCache(568, 40714, 105);
        }

        /// <summary>
        /// Returns slot 569. It starts at 40819 and spans 49 positions.
        /// </summary>
        public static string StringAt569()
        {
            return StringTable.CachedStrings[569] ?? StringTable.DecodeAndCache(569, 40819, 49);
        }

        /// <summary>
        /// Returns slot 570. It starts at 40868 = 40819 + 49 and has a count of 67.
        /// </summary>
        public static string StringAt570()
        {
            return StringTable.CachedStrings[570] ?? StringTable.DecodeAndCache(570, 40868, 67);
        }

        /// <summary>
        /// Returns slot 571. It starts at 40935 with a count of 89, so the next start is 41024.
        /// </summary>
        public static string StringAt571()
        {
            return StringTable.CachedStrings[571] ?? StringTable.DecodeAndCache(571, 40935, 89);
        }

        /// <summary>
        /// Returns slot 572. It starts at 41024 and spans 50 positions.
        /// </summary>
        public static string StringAt572()
        {
            return StringTable.CachedStrings[572] ?? StringTable.DecodeAndCache(572, 41024, 50);
        }

        /// <summary>
        /// Returns slot 573. It starts at 41074 = 41024 + 50 and has a count of 49.
        /// </summary>
        public static string StringAt573()
        {
            return StringTable.CachedStrings[573] ?? StringTable.DecodeAndCache(573, 41074, 49);
        }

        /// <summary>
        /// Returns slot 574. It starts at 41123 with a count of 38, so the next start is 41161.
        /// </summary>
        public static string StringAt574()
        {
            return StringTable.CachedStrings[574] ?? StringTable.DecodeAndCache(574, 41123, 38);
        }

        /// <summary>
        /// Returns slot 575. It starts at 41161 and spans 111 positions.
        /// </summary>
        public static string StringAt575()
        {
            return StringTable.CachedStrings[575] ?? StringTable.DecodeAndCache(575, 41161, 111);
        }

        /// <summary>
        /// Returns slot 576. It starts at 41272 = 41161 + 111 and has a count of 87.
        /// </summary>
        public static string StringAt576()
        {
            return StringTable.CachedStrings[576] ?? StringTable.DecodeAndCache(576, 41272, 87);
        }

        /// <summary>
        /// Returns slot 577. It starts at 41359 with a count of 61, so the next start is 41420.
        /// </summary>
        public static string StringAt577()
        {
            return StringTable.CachedStrings[577] ?? StringTable.DecodeAndCache(577, 41359, 61);
        }

        /// <summary>
        /// Returns slot 578. It starts at 41420 and spans 96 positions.
        /// </summary>
        public static string StringAt578()
        {
            return StringTable.CachedStrings[578] ?? StringTable.DecodeAndCache(578, 41420, 96);
        }

        /// <summary>
        /// Returns slot 579. It starts at 41516 = 41420 + 96 and has a count of 62.
        /// </summary>
        public static string StringAt579()
        {
            return StringTable.CachedStrings[579] ?? StringTable.DecodeAndCache(579, 41516, 62);
        }

        /// <summary>
        /// Returns slot 580. It starts at 41578 with a count of 72, so the next start is 41650.
        /// </summary>
        public static string StringAt580()
        {
            return StringTable.CachedStrings[580] ?? StringTable.DecodeAndCache(580, 41578, 72);
        }

        /// <summary>
        /// Returns slot 581. It starts at 41650 and spans 50 positions.
        /// </summary>
        public static string StringAt581()
        {
            return StringTable.CachedStrings[581] ?? StringTable.DecodeAndCache(581, 41650, 50);
        }

        /// <summary>
        /// Returns slot 582. It starts at 41700 = 41650 + 50 and has a count of 106.
        /// </summary>
        public static string StringAt582()
        {
            return StringTable.CachedStrings[582] ?? StringTable.DecodeAndCache(582, 41700, 106);
        }

        /// <summary>
        /// Returns slot 583. It starts at 41806 with a count of 82, so the next start is 41888.
        /// </summary>
        public static string StringAt583()
        {
            return StringTable.CachedStrings[583] ?? StringTable.DecodeAndCache(583, 41806, 82);
        }

        /// <summary>
        /// Returns slot 584. It starts at 41888 and spans 49 positions.
        /// </summary>
        public static string StringAt584()
        {
            return StringTable.CachedStrings[584] ?? StringTable.DecodeAndCache(584, 41888, 49);
        }

        /// <summary>
        /// Returns slot 585. It starts at 41937 = 41888 + 49 and has a count of 57.
        /// </summary>
        public static string StringAt585()
        {
            return StringTable.CachedStrings[585] ?? StringTable.DecodeAndCache(585, 41937, 57);
        }

        /// <summary>
        /// Returns slot 586. It starts at 41994 with a count of 49, so the next start is 42043.
        /// </summary>
        public static string StringAt586()
        {
            return StringTable.CachedStrings[586] ?? StringTable.DecodeAndCache(586, 41994, 49);
        }

        /// <summary>
        /// Returns slot 587. It starts at 42043 and spans 82 positions.
        /// </summary>
        public static string StringAt587()
        {
            return StringTable.CachedStrings[587] ?? StringTable.DecodeAndCache(587, 42043, 82);
        }

        /// <summary>
        /// Returns slot 588. It starts at 42125 = 42043 + 82 and has a count of 57.
        /// </summary>
        public static string StringAt588()
        {
            return StringTable.CachedStrings[588] ?? StringTable.DecodeAndCache(588, 42125, 57);
        }

        /// <summary>
        /// Returns slot 589. It starts at 42182 with a count of 80, so the next start is 42262.
        /// </summary>
        public static string StringAt589()
        {
            return StringTable.CachedStrings[589] ?? StringTable.DecodeAndCache(589, 42182, 80);
        }

        /// <summary>
        /// Returns slot 590. It starts at 42262 and spans 89 positions.
        /// </summary>
        public static string StringAt590()
        {
            return StringTable.CachedStrings[590] ?? StringTable.DecodeAndCache(590, 42262, 89);
        }

        /// <summary>
        /// Returns slot 591. It starts at 42351 = 42262 + 89 and has a count of 50.
        /// </summary>
        public static string StringAt591()
        {
            return StringTable.CachedStrings[591] ?? StringTable.DecodeAndCache(591, 42351, 50);
        }

        /// <summary>
        /// Returns slot 592. It starts at 42401 with a count of 56, so the next start is 42457.
        /// </summary>
        public static string StringAt592()
        {
            return StringTable.CachedStrings[592] ?? StringTable.DecodeAndCache(592, 42401, 56);
        }

        /// <summary>
        /// Returns slot 593. It starts at 42457 and spans 47 positions.
        /// </summary>
        public static string StringAt593()
        {
            return StringTable.CachedStrings[593] ?? StringTable.DecodeAndCache(593, 42457, 47);
        }

        /// <summary>
        /// Returns slot 594. It starts at 42504 = 42457 + 47 and has a count of 106.
        /// </summary>
        public static string StringAt594()
        {
            return StringTable.CachedStrings[594] ?? StringTable.DecodeAndCache(594, 42504, 106);
        }

        /// <summary>
        /// Returns slot 595. It starts at 42610 with a count of 92, so the next start is 42702.
        /// </summary>
        public static string StringAt595()
        {
            return StringTable.CachedStrings[595] ?? StringTable.DecodeAndCache(595, 42610, 92);
        }

        /// <summary>
        /// Returns slot 596. It starts at 42702 and spans 91 positions.
        /// </summary>
        public static string StringAt596()
        {
            return StringTable.CachedStrings[596] ?? StringTable.DecodeAndCache(596, 42702, 91);
        }

        /// <summary>
        /// Returns slot 597. It starts at 42793 = 42702 + 91 and has a count of 56.
        /// </summary>
        public static string StringAt597()
        {
            return StringTable.CachedStrings[597] ?? StringTable.DecodeAndCache(597, 42793, 56);
        }

        /// <summary>
        /// Returns slot 598. It starts at 42849 with a count of 85, so the next start is 42934.
        /// </summary>
        public static string StringAt598()
        {
            return StringTable.CachedStrings[598] ?? StringTable.DecodeAndCache(598, 42849, 85);
        }

        /// <summary>
        /// Returns slot 599. It starts at 42934 and covers only 6 positions, so slot 600 begins at
        /// 42940.
        /// </summary>
        public static string StringAt599()
        {
            return StringTable.CachedStrings[599] ?? StringTable.DecodeAndCache(599, 42934, 6);
        }

        /// <summary>
        /// Returns slot 600. It starts at 42940 = 42934 + 6 and spans 30 positions.
        /// </summary>
        public static string StringAt600()
        {
            return StringTable.CachedStrings[600] ?? StringTable.DecodeAndCache(600, 42940, 30);
        }

        /// <summary>
        /// Returns slot 601. It starts at 42970 with a count of 22, so the next start is 42992.
        /// </summary>
        public static string StringAt601()
        {
            return StringTable.CachedStrings[601] ?? StringTable.DecodeAndCache(601, 42970, 22);
        }

        /// <summary>
        /// Returns slot 602. It starts at 42992 and spans 70 positions.
        /// </summary>
        public static string StringAt602()
        {
            return StringTable.CachedStrings[602] ?? StringTable.DecodeAndCache(602, 42992, 70);
        }

        /// <summary>
        /// Returns slot 603. It starts at 43062 = 42992 + 70 and has a count of 54.
        /// </summary>
        public static string StringAt603()
        {
            return StringTable.CachedStrings[603] ?? StringTable.DecodeAndCache(603, 43062, 54);
        }

        /// <summary>
        /// Returns slot 604. It starts at 43116 with a count of 23, so the next start is 43139.
        /// </summary>
        public static string StringAt604()
        {
            return StringTable.CachedStrings[604] ?? StringTable.DecodeAndCache(604, 43116, 23);
        }

        /// <summary>
        /// Returns slot 605. It starts at 43139 and spans 17 positions.
        /// </summary>
        public static string StringAt605()
        {
            return StringTable.CachedStrings[605] ?? StringTable.DecodeAndCache(605, 43139, 17);
        }

        /// <summary>
        /// Returns slot 606. It starts at 43156 = 43139 + 17 and has a count of 46.
        /// </summary>
        public static string StringAt606()
        {
            return StringTable.CachedStrings[606] ?? StringTable.DecodeAndCache(606, 43156, 46);
        }

        /// <summary>
        /// Returns slot 607. It starts at 43202 with a count of 22, so the next start is 43224.
        /// </summary>
        public static string StringAt607()
        {
            return StringTable.CachedStrings[607] ?? StringTable.DecodeAndCache(607, 43202, 22);
        }

        /// <summary>
        /// Returns slot 608. It starts at 43224 and spans 29 positions, ending before 43253.
        /// </summary>
        public static string StringAt608()
        {
            return StringTable.CachedStrings[608] ?? StringTable.DecodeAndCache(608, 43224, 29);
        }

        /// <summary>
        /// Returns slot 609. Its count of 1 is the smallest in this file: the range covers position
        /// 43253 alone, and slot 610 starts at 43254.
        /// </summary>
        public static string StringAt609()
        {
            return StringTable.CachedStrings[609] ?? StringTable.DecodeAndCache(609, 43253, 1);
        }

        /// <summary>
        /// Returns slot 610. It also has a count of 1, covering only position 43254, so slot 611
        /// starts at 43255.
        /// </summary>
        public static string StringAt610()
        {
            return StringTable.CachedStrings[610] ?? StringTable.DecodeAndCache(610, 43254, 1);
        }

        /// <summary>
        /// Returns slot 611. It starts at 43255 with a count of 8, so the next start is 43263.
        /// </summary>
        public static string StringAt611()
        {
            return StringTable.CachedStrings[611] ?? StringTable.DecodeAndCache(611, 43255, 8);
        }

        /// <summary>
        /// Returns slot 612. It starts at 43263 and spans 14 positions.
        /// </summary>
        public static string StringAt612()
        {
            return StringTable.CachedStrings[612] ?? StringTable.DecodeAndCache(612, 43263, 14);
        }

        /// <summary>
        /// Returns slot 613. It starts at 43277 = 43263 + 14 and has a count of 96.
        /// </summary>
        public static string StringAt613()
        {
            return StringTable.CachedStrings[613] ?? StringTable.DecodeAndCache(613, 43277, 96);
        }

        /// <summary>
        /// Returns slot 614. It starts at 43373 with a count of 51, so the next start is 43424.
        /// </summary>
        public static string StringAt614()
        {
            return StringTable.CachedStrings[614] ?? StringTable.DecodeAndCache(614, 43373, 51);
        }

        /// <summary>
        /// Returns slot 615. It starts at 43424 and spans 10 positions.
        /// </summary>
        public static string StringAt615()
        {
            return StringTable.CachedStrings[615] ?? StringTable.DecodeAndCache(615, 43424, 10);
        }

        /// <summary>
        /// Returns slot 616. It starts at 43434 = 43424 + 10 and has a count of 32.
        /// </summary>
        public static string StringAt616()
        {
            return StringTable.CachedStrings[616] ?? StringTable.DecodeAndCache(616, 43434, 32);
        }

        /// <summary>
        /// Returns slot 617. It starts at 43466 with a count of 62, so the next start is 43528.
        /// </summary>
        public static string StringAt617()
        {
            return StringTable.CachedStrings[617] ?? StringTable.DecodeAndCache(617, 43466, 62);
        }

        /// <summary>
        /// Returns slot 618. It starts at 43528 and spans 23 positions.
        /// </summary>
        public static string StringAt618()
        {
            return StringTable.CachedStrings[618] ?? StringTable.DecodeAndCache(618, 43528, 23);
        }

        /// <summary>
        /// Returns slot 619. It starts at 43551 = 43528 + 23 and has a count of 69.
        /// </summary>
        public static string StringAt619()
        {
            return StringTable.CachedStrings[619] ?? StringTable.DecodeAndCache(619, 43551, 69);
        }

        /// <summary>
        /// Returns slot 620. It starts at 43620 with a count of 31, so the next start is 43651.
        /// </summary>
        public static string StringAt620()
        {
            return StringTable.CachedStrings[620] ?? StringTable.DecodeAndCache(620, 43620, 31);
        }

        /// <summary>
        /// Returns slot 621. It starts at 43651 and spans 53 positions.
        /// </summary>
        public static string StringAt621()
        {
            return StringTable.CachedStrings[621] ?? StringTable.DecodeAndCache(621, 43651, 53);
        }

        /// <summary>
        /// Returns slot 622. It starts at 43704 = 43651 + 53 and has a count of 88.
        /// </summary>
        public static string StringAt622()
        {
            return StringTable.CachedStrings[622] ?? StringTable.DecodeAndCache(622, 43704, 88);
        }

        /// <summary>
        /// Returns slot 623. It starts at 43792 with a count of 85, so the next start is 43877.
        /// </summary>
        public static string StringAt623()
        {
            return StringTable.CachedStrings[623] ?? StringTable.DecodeAndCache(623, 43792, 85);
        }

        /// <summary>
        /// Returns slot 624. It starts at 43877 and spans 82 positions.
        /// </summary>
        public static string StringAt624()
        {
            return StringTable.CachedStrings[624] ?? StringTable.DecodeAndCache(624, 43877, 82);
        }

        /// <summary>
        /// Returns slot 625. It starts at 43959 = 43877 + 82 and has a count of 122.
        /// </summary>
        public static string StringAt625()
        {
            return StringTable.CachedStrings[625] ?? StringTable.DecodeAndCache(625, 43959, 122);
        }

        /// <summary>
        /// Returns slot 626. It starts at 44081 with a count of 44, so the next start is 44125.
        /// </summary>
        public static string StringAt626()
        {
            return StringTable.CachedStrings[626] ?? StringTable.DecodeAndCache(626, 44081, 44);
        }

        /// <summary>
        /// Returns slot 627. It starts at 44125 and spans 42 positions.
        /// </summary>
        public static string StringAt627()
        {
            return StringTable.CachedStrings[627] ?? StringTable.DecodeAndCache(627, 44125, 42);
        }

        /// <summary>
        /// Returns slot 628. It starts at 44167 = 44125 + 42 and has a count of 34.
        /// </summary>
        public static string StringAt628()
        {
            return StringTable.CachedStrings[628] ?? StringTable.DecodeAndCache(628, 44167, 34);
        }

        /// <summary>
        /// Returns slot 629. It starts at 44201 with a count of 27, so the next start is 44228.
        /// </summary>
        public static string StringAt629()
        {
            return StringTable.CachedStrings[629] ?? StringTable.DecodeAndCache(629, 44201, 27);
        }

        /// <summary>
        /// Returns slot 630. It starts at 44228 and spans 34 positions.
        /// </summary>
        public static string StringAt630()
        {
            return StringTable.CachedStrings[630] ?? StringTable.DecodeAndCache(630, 44228, 34);
        }

        /// <summary>
        /// Returns slot 631. It starts at 44262 = 44228 + 34 and has a count of 16.
        /// </summary>
        public static string StringAt631()
        {
            return StringTable.CachedStrings[631] ?? StringTable.DecodeAndCache(631, 44262, 16);
        }

        /// <summary>
        /// Returns slot 632. It starts at 44278 with a count of 7, so the next start is 44285.
        /// </summary>
        public static string StringAt632()
        {
            return StringTable.CachedStrings[632] ?? StringTable.DecodeAndCache(632, 44278, 7);
        }

        /// <summary>
        /// Returns slot 633. It starts at 44285 and spans 49 positions.
        /// </summary>
        public static string StringAt633()
        {
            return StringTable.CachedStrings[633] ?? StringTable.DecodeAndCache(633, 44285, 49);
        }

        /// <summary>
        /// Returns slot 634. It starts at 44334 = 44285 + 49 and has a count of 23.
        /// </summary>
        public static string StringAt634()
        {
            return StringTable.CachedStrings[634] ?? StringTable.DecodeAndCache(634, 44334, 23);
        }

        /// <summary>
        /// Returns slot 635. It starts at 44357 with a count of 43, so the next start is 44400.
        /// </summary>
        public static string StringAt635()
        {
            return StringTable.CachedStrings[635] ?? StringTable.DecodeAndCache(635, 44357, 43);
        }

        /// <summary>
        /// Returns slot 636. It starts at 44400 and spans 11 positions.
        /// </summary>
        public static string StringAt636()
        {
            return StringTable.CachedStrings[636] ?? StringTable.DecodeAndCache(636, 44400, 11);
        }

        /// <summary>
        /// Returns slot 637. It starts at 44411 = 44400 + 11 and has a count of 49.
        /// </summary>
        public static string StringAt637()
        {
            return StringTable.CachedStrings[637] ?? StringTable.DecodeAndCache(637, 44411, 49);
        }

        /// <summary>
        /// Returns slot 638. It starts at 44460 with a count of 35, so the next start is 44495.
        /// </summary>
        public static string StringAt638()
        {
            return StringTable.CachedStrings[638] ?? StringTable.DecodeAndCache(638, 44460, 35);
        }

        /// <summary>
        /// Returns slot 639. It starts at 44495 and spans 110 positions.
        /// </summary>
        public static string StringAt639()
        {
            return StringTable.CachedStrings[639] ?? StringTable.DecodeAndCache(639, 44495, 110);
        }

        /// <summary>
        /// Returns slot 640. It starts at 44605 = 44495 + 110 and has a count of 28.
        /// </summary>
        public static string StringAt640()
        {
            return StringTable.CachedStrings[640] ?? StringTable.DecodeAndCache(640, 44605, 28);
        }

        /// <summary>
        /// Returns slot 641. It starts at 44633 with a count of 69, so the next start is 44702.
        /// </summary>
        public static string StringAt641()
        {
            return StringTable.CachedStrings[641] ?? StringTable.DecodeAndCache(641, 44633, 69);
        }

        /// <summary>
        /// Returns slot 642. It starts at 44702 and spans 65 positions.
        /// </summary>
        public static string StringAt642()
        {
            return StringTable.CachedStrings[642] ?? StringTable.DecodeAndCache(642, 44702, 65);
        }

        /// <summary>
        /// Returns slot 643. It starts at 44767 = 44702 + 65 and has a count of only 3.
        /// </summary>
        public static string StringAt643()
        {
            return StringTable.CachedStrings[643] ?? StringTable.DecodeAndCache(643, 44767, 3);
        }

        /// <summary>
        /// Returns slot 644. It starts at 44770 = 44767 + 3 and spans 32 positions.
        /// </summary>
        public static string StringAt644()
        {
            return StringTable.CachedStrings[644] ?? StringTable.DecodeAndCache(644, 44770, 32);
        }

        /// <summary>
        /// Returns slot 645. It starts at 44802 with a count of 45, so the next start is 44847.
        /// </summary>
        public static string StringAt645()
        {
            return StringTable.CachedStrings[645] ?? StringTable.DecodeAndCache(645, 44802, 45);
        }

        /// <summary>
        /// Returns slot 646. It starts at 44847 and spans 39 positions.
        /// </summary>
        public static string StringAt646()
        {
            return StringTable.CachedStrings[646] ?? StringTable.DecodeAndCache(646, 44847, 39);
        }

        /// <summary>
        /// Returns slot 647. It starts at 44886 = 44847 + 39 and has a count of 54.
        /// </summary>
        public static string StringAt647()
        {
            return StringTable.CachedStrings[647] ?? StringTable.DecodeAndCache(647, 44886, 54);
        }

        /// <summary>
        /// Returns slot 648. It starts at 44940 with a count of 31, so the next start is 44971.
        /// </summary>
        public static string StringAt648()
        {
            return StringTable.CachedStrings[648] ?? StringTable.DecodeAndCache(648, 44940, 31);
        }

        /// <summary>
        /// Returns slot 649. It has a count of 1, covering only position 44971, so slot 650 starts
        /// at 44972.
        /// </summary>
        public static string StringAt649()
        {
            return StringTable.CachedStrings[649] ?? StringTable.DecodeAndCache(649, 44971, 1);
        }

        /// <summary>
        /// Returns slot 650. It starts at 44972 and spans 31 positions.
        /// </summary>
        public static string StringAt650()
        {
            return StringTable.CachedStrings[650] ?? StringTable.DecodeAndCache(650, 44972, 31);
        }

        /// <summary>
        /// Returns slot 651. It starts at 45003 = 44972 + 31 and has a count of 36.
        /// </summary>
        public static string StringAt651()
        {
            return StringTable.CachedStrings[651] ?? StringTable.DecodeAndCache(651, 45003, 36);
        }

        /// <summary>
        /// Returns slot 652. It starts at 45039 with a count of 7, so the next start is 45046.
        /// </summary>
        public static string StringAt652()
        {
            return StringTable.CachedStrings[652] ?? StringTable.DecodeAndCache(652, 45039, 7);
        }

        /// <summary>
        /// Returns slot 653. It starts at 45046 and covers 2 positions, so slot 654 begins at
        /// 45048.
        /// </summary>
        public static string StringAt653()
        {
            return StringTable.CachedStrings[653] ?? StringTable.DecodeAndCache(653, 45046, 2);
        }

        /// <summary>
        /// Returns slot 654. It starts at 45048 with a count of 6, so the next start is 45054.
        /// </summary>
        public static string StringAt654()
        {
            return StringTable.CachedStrings[654] ?? StringTable.DecodeAndCache(654, 45048, 6);
        }

        /// <summary>
        /// Returns slot 655. It starts at 45054 and spans 15 positions.
        /// </summary>
        public static string StringAt655()
        {
            return StringTable.CachedStrings[655] ?? StringTable.DecodeAndCache(655, 45054, 15);
        }

        /// <summary>
        /// Returns slot 656. It starts at 45069 = 45054 + 15 and has a count of 18.
        /// </summary>
        public static string StringAt656()
        {
            return StringTable.CachedStrings[656] ?? StringTable.DecodeAndCache(656, 45069, 18);
        }

        /// <summary>
        /// Returns slot 657. It starts at 45087 and also has a count of 18, so the next start is
        /// 45105.
        /// </summary>
        public static string StringAt657()
        {
            return StringTable.CachedStrings[657] ?? StringTable.DecodeAndCache(657, 45087, 18);
        }

        /// <summary>
        /// Returns slot 658. It starts at 45105 and spans 24 positions.
        /// </summary>
        public static string StringAt658()
        {
            return StringTable.CachedStrings[658] ?? StringTable.DecodeAndCache(658, 45105, 24);
        }

        /// <summary>
        /// Returns slot 659. It starts at 45129 = 45105 + 24 and also has a count of 24.
        /// </summary>
        public static string StringAt659()
        {
            return StringTable.CachedStrings[659] ?? StringTable.DecodeAndCache(659, 45129, 24);
        }

        /// <summary>
        /// Returns slot 660. It starts at 45153 with a count of 27, so the next start is 45180.
        /// </summary>
        public static string StringAt660()
        {
            return StringTable.CachedStrings[660] ?? StringTable.DecodeAndCache(660, 45153, 27);
        }

        /// <summary>
        /// Returns slot 661. It starts at 45180 and spans 30 positions.
        /// </summary>
        public static string StringAt661()
        {
            return StringTable.CachedStrings[661] ?? StringTable.DecodeAndCache(661, 45180, 30);
        }

        /// <summary>
        /// Returns slot 662. It starts at 45210 = 45180 + 30 and has a count of 26.
        /// </summary>
        public static string StringAt662()
        {
            return StringTable.CachedStrings[662] ?? StringTable.DecodeAndCache(662, 45210, 26);
        }

        /// <summary>
        /// Returns slot 663. It starts at 45236 with a count of 23, so the next start is 45259.
        /// </summary>
        public static string StringAt663()
        {
            return StringTable.CachedStrings[663] ?? StringTable.DecodeAndCache(663, 45236, 23);
        }

        /// <summary>
        /// Returns slot 664. It starts at 45259 and spans 30 positions.
        /// </summary>
        public static string StringAt664()
        {
            return StringTable.CachedStrings[664] ?? StringTable.DecodeAndCache(664, 45259, 30);
        }

        /// <summary>
        /// Returns slot 665. It starts at 45289 = 45259 + 30 and has a count of 29.
        /// </summary>
        public static string StringAt665()
        {
            return StringTable.CachedStrings[665] ?? StringTable.DecodeAndCache(665, 45289, 29);
        }

        /// <summary>
        /// Returns slot 666. It starts at 45318 with a count of 26, so the next start is 45344.
        /// </summary>
        public static string StringAt666()
        {
            return StringTable.CachedStrings[666] ?? StringTable.DecodeAndCache(666, 45318, 26);
        }

        /// <summary>
        /// Returns slot 667. It starts at 45344 and spans 35 positions.
        /// </summary>
        public static string StringAt667()
        {
            return StringTable.CachedStrings[667] ?? StringTable.DecodeAndCache(667, 45344, 35);
        }

        /// <summary>
        /// Returns slot 668. It starts at 45379 = 45344 + 35 and has a count of 30.
        /// </summary>
        public static string StringAt668()
        {
            return StringTable.CachedStrings[668] ?? StringTable.DecodeAndCache(668, 45379, 30);
        }

        /// <summary>
        /// Returns slot 669. It starts at 45409 with a count of 32, so the next start is 45441.
        /// </summary>
        public static string StringAt669()
        {
            return StringTable.CachedStrings[669] ?? StringTable.DecodeAndCache(669, 45409, 32);
        }

        /// <summary>
        /// Returns slot 670. It starts at 45441 and spans 36 positions.
        /// </summary>
        public static string StringAt670()
        {
            return StringTable.CachedStrings[670] ?? StringTable.DecodeAndCache(670, 45441, 36);
        }

        /// <summary>
        /// Returns slot 671. It starts at 45477 = 45441 + 36 and has a count of 38.
        /// </summary>
        public static string StringAt671()
        {
            return StringTable.CachedStrings[671] ?? StringTable.DecodeAndCache(671, 45477, 38);
        }

        /// <summary>
        /// Returns slot 672. It starts at 45515 with a count of 33, so the next start is 45548.
        /// </summary>
        public static string StringAt672()
        {
            return StringTable.CachedStrings[672] ?? StringTable.DecodeAndCache(672, 45515, 33);
        }

        /// <summary>
        /// Returns slot 673. It starts at 45548 and spans 44 positions.
        /// </summary>
        public static string StringAt673()
        {
            return StringTable.CachedStrings[673] ?? StringTable.DecodeAndCache(673, 45548, 44);
        }

        /// <summary>
        /// Returns slot 674. It starts at 45592 = 45548 + 44 and has a count of 46.
        /// </summary>
        public static string StringAt674()
        {
            return StringTable.CachedStrings[674] ?? StringTable.DecodeAndCache(674, 45592, 46);
        }

        /// <summary>
        /// Returns slot 675. It starts at 45638 with a count of 36, so the next start is 45674.
        /// </summary>
        public static string StringAt675()
        {
            return StringTable.CachedStrings[675] ?? StringTable.DecodeAndCache(675, 45638, 36);
        }

        /// <summary>
        /// Returns slot 676. It starts at 45674 and spans 9 positions.
        /// </summary>
        public static string StringAt676()
        {
            return StringTable.CachedStrings[676] ?? StringTable.DecodeAndCache(676, 45674, 9);
        }

        /// <summary>
        /// Returns slot 677. It starts at 45683 = 45674 + 9 and has a count of 4.
        /// </summary>
        public static string StringAt677()
        {
            return StringTable.CachedStrings[677] ?? StringTable.DecodeAndCache(677, 45683, 4);
        }

        /// <summary>
        /// Returns slot 678. It starts at 45687 = 45683 + 4 and spans 44 positions.
        /// </summary>
        public static string StringAt678()
        {
            return StringTable.CachedStrings[678] ?? StringTable.DecodeAndCache(678, 45687, 44);
        }

        /// <summary>
        /// Returns slot 679. It starts at 45731 with a count of 18, so the next start is 45749.
        /// </summary>
        public static string StringAt679()
        {
            return StringTable.CachedStrings[679] ?? StringTable.DecodeAndCache(679, 45731, 18);
        }

        /// <summary>
        /// Returns slot 680. It starts at 45749 and spans 100 positions, ending before 45849.
        /// </summary>
        public static string StringAt680()
        {
            return StringTable.CachedStrings[680] ?? StringTable.DecodeAndCache(680, 45749, 100);
        }

        /// <summary>
        /// Returns slot 681. It starts at 45849 with a count of 41, so the next start is 45890.
        /// </summary>
        public static string StringAt681()
        {
            return StringTable.CachedStrings[681] ?? StringTable.DecodeAndCache(681, 45849, 41);
        }

        /// <summary>
        /// Returns slot 682. It starts at 45890 and spans 19 positions.
        /// </summary>
        public static string StringAt682()
        {
            return StringTable.CachedStrings[682] ?? StringTable.DecodeAndCache(682, 45890, 19);
        }

        /// <summary>
        /// Returns slot 683. It starts at 45909 = 45890 + 19 and has a count of 40.
        /// </summary>
        public static string StringAt683()
        {
            return StringTable.CachedStrings[683] ?? StringTable.DecodeAndCache(683, 45909, 40);
        }

        /// <summary>
        /// Returns slot 684. It starts at 45949 with a count of 22, so the next start is 45971.
        /// </summary>
        public static string StringAt684()
        {
            return StringTable.CachedStrings[684] ?? StringTable.DecodeAndCache(684, 45949, 22);
        }

        /// <summary>
        /// Returns slot 685. It starts at 45971 and spans 26 positions.
        /// </summary>
        public static string StringAt685()
        {
            return StringTable.CachedStrings[685] ?? StringTable.DecodeAndCache(685, 45971, 26);
        }

        /// <summary>
        /// Returns slot 686. It starts at 45997 = 45971 + 26 and has a count of 29.
        /// </summary>
        public static string StringAt686()
        {
            return StringTable.CachedStrings[686] ?? StringTable.DecodeAndCache(686, 45997, 29);
        }

        /// <summary>
        /// Returns slot 687. It has a count of 1, covering only position 46026, so slot 688 starts
        /// at 46027.
        /// </summary>
        public static string StringAt687()
        {
            return StringTable.CachedStrings[687] ?? StringTable.DecodeAndCache(687, 46026, 1);
        }

        /// <summary>
        /// Returns slot 688. It starts at 46027 with a count of 35, so the next start is 46062.
        /// </summary>
        public static string StringAt688()
        {
            return StringTable.CachedStrings[688] ?? StringTable.DecodeAndCache(688, 46027, 35);
        }

        /// <summary>
        /// Returns slot 689, the last accessor in this class body. It starts at 46062 and spans 58
        /// positions, so its range ends just before 46120. Adding a slot 690 here without breaking
        /// the back-to-back layout would mean starting it at 46120.
        /// </summary>
        public static string StringAt689()
        {
            // As in every accessor above, a later call skips DecodeAndCache only if
            // CachedStrings[689] is no longer null by then.
            return StringTable.CachedStrings[689] ?? StringTable.DecodeAndCache(689, 46062, 58);
        }
    }
}
