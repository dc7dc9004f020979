/*
 * Recognises supported HID devices by vendor and product codes and by a trimmed, case-insensitive
 * path or name token, and reads their battery state. GetFreqModel ties the four primary product
 * codes to specific tokens and picks one of two models. EnumerateFeatureReports offers a report-6
 * record only for devices GetFreqModel accepts. QueryBatteryLevel then sends a request feature
 * report, waits, reads the reply and decodes its level and charging flag, checking cancellation,
 * PauseGate and the deadline between steps. Three private parsers decode other reply layouts and
 * return default whenever a header or checksum check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EasyBluetooth.Services;
using HidSharp;
using HidSharp.Reports;
using Core;
using Devices;
using Localization;

namespace Protocol
{
    internal static class ProductCatalog
    {
        internal const string RecordKeyOne = "EWEADN G5";
        internal const string RecordKeyTwo = "EWEADN E11 V2";
        internal const string RecordKeyThree = "EWEADN S9";
        internal const string RecordKeyFour = "EWEADN G2 SE";
        internal const string RecordKeyFive = "EWEADN E7 V2 Max";

        internal static IEnumerable<BatteryProtocol2.PowerModel> FreqModels => FLYMODELS.Select(product => product.model);

        /// <summary>
        /// The `is` pattern covers all four product codes, so the method is true only for vendor
        /// 46756 with one of 16528, 16529, 16576 or 16577.
        /// </summary>
        internal static bool IsPrimaryProductCode(int vid, int pid) => vid == 46756 && pid is 16528 or 16529 or 16576 or 16577;

        internal static bool IsKnownProductCode(int vid, int pid) => IsPrimaryProductCode(vid, pid)
                                                                   || IsSecondaryProductCode(vid, pid)
                                                                   || (vid == 2205 && pid == 1583)
                                                                   || (vid == 42752 && pid is 33557 or 33558);

        private static bool IsSecondaryProductCode(int vid, int pid) => vid is 43172 or 43173 && pid == 8789;

        /// <summary>
        /// The path matches if, once trimmed and compared without case, it equals either one fixed
        /// token or any token in FLYMODELS.
        /// </summary>
        internal static bool IsKnownProductName(string path) => PathMatchesToken(path, StringTable.GetString6194()) || FindProductModel(path) is not null;
        /// <summary>
        /// The vid argument is passed to GetFreqModel as the product id, so only the four primary
        /// product codes can match here.
        /// </summary>
        internal static bool IsKnownProductCodeAndName(int vid, string path) => GetFreqModel(vid, path) is not null;

        /// <summary>
        /// When no token matches, FirstOrDefault gives a default tuple, so the result is null.
        /// </summary>
        internal static BatteryProtocol2.PowerModel FindProductModel(string name) =>
            FLYMODELS.FirstOrDefault(product => PathMatchesToken(name, product.sn)).model;

        private static BatteryProtocol2.BatteryStatus2 ParseStatusReport(BatteryProtocol2.PowerModel model, ReadOnlySpan<byte> report, bool strictHeader)
        {
            // On strict input, byte 0 must be 170; otherwise 170 or 240 passes.
            if (report.Length < 10 || report[1] != 48 || (strictHeader ? report[0] != 170 : report[0] is not (170 or 240)))
                return default;
            // Level is byte 8 and charging is byte 9 == 1. With bytes 8 = 75 and 9 = 0 this gives
            // 75, not charging; if byte 9 is 2, the level is null.
            return new(model, report[8] > 100 || report[9] > 1 ? null : report[8], report[9] == 1, false);
        }

        private static BatteryProtocol2.BatteryStatus2 ParseModelReport(ReadOnlySpan<byte> report)
        {
            if (report.Length != 32 || report[0] != 48) return default;
            var tag = report.Slice(4, 4);
            // These two tags give a status with no model or level and only the last flag set.
            if (tag.SequenceEqual("M138"u8) || tag.SequenceEqual("M302"u8))
                return new(null, null, false, true);
            if (!tag.SequenceEqual("M156"u8)) return default;
            var model = new BatteryProtocol2.PowerModel(StringTable.GetString6195(), StringTable.GetString6196());
            // Level comes from byte 13 only when byte 14 is 1, byte 13 is at most 100 and byte 12
            // is at most 1; charging is byte 12 == 1.
            return new(model, report[14] != 1 || report[13] > 100 || report[12] > 1 ? null : report[13], report[12] == 1, false);
        }

        private static BatteryProtocol2.BatteryStatus2 ParseChecksumReport(ReadOnlySpan<byte> report, bool ignoreOnlineFlag)
        {
            if (report.Length != 64 || report[0] != 161 || (report[2] & 63) != 16 || report[3] != 0) return default;
            var sum = 0;
            // Bytes 6 to 62 are summed, and the sum's low byte must equal byte 63: a sum of 300
            // must match 44.
            foreach (var value in report.Slice(6, 57)) sum += value;
            if ((byte)sum != report[63]) return default;

            int? level;
            // Unless ignoreOnlineFlag is set, byte 17 must be 1. A byte 15 of 2 reports 100,
            // though charging stays false because it tests for 1.
            if (!ignoreOnlineFlag && report[17] != 1) level = null;
            else if (report[15] == 2) level = 100;
            else level = report[16] > 100 || report[15] > 1 ? null : report[16];
            return new(new BatteryProtocol2.PowerModel(StringTable.GetString6197(), StringTable.GetString6198()), level, report[15] == 1, false);
        }

        internal static IEnumerable<DeviceRecord2> EnumerateFeatureReports(ReportDescriptor rd, int productId, string path)
        {
            // As an iterator, nothing runs until enumeration, and an unrecognised code or path
            // yields nothing.
            if (GetFreqModel(productId, path) is null) yield break;
            // Only device items that carry a usage whose page, the upper 16 bits, is 0xFF00 or
            // higher.
            foreach (var device in rd.DeviceItems.Where(r => r.Usages.GetAllValues().Any(static v => v >> 16 >= 0xFF00)))
            {
                foreach (var report in device.FeatureReports)
                {
                    // Each report with ID 6 and length of at least 12 yields one record carrying
                    // that length.
                    if (report.ReportID is not 6 || report.Length < 12) continue;
                    yield return new(DeviceKind.FeatureReport, 6, report.Length);
                }
            }
        }

        /// <summary>
        /// The battery requests of the other product codes, whose replies ParseStatusReport,
        /// ParseModelReport and ParseChecksumReport read, are not in the tree, so no request is
        /// offered and those devices stay unread.
        /// </summary>
        internal static IEnumerable<BatteryReports.BatteryStatus2> EnumerateBatteryReports(ReportDescriptor descriptor, string path, int vendorId, int productId, string productName, Func<BatteryReports.IReportChannel> open)
            => [];

        internal static BatteryProtocol2.BatteryStatus2 QueryBatteryLevel(PhysicalDevice ddi, int maxMsgLen, ITimeSource sw, long deadline, CancellationToken ct, Func<byte> nextRequestCount)
        {
            ct.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            // Each wait is followed by a deadline check, so a late device gives default rather
            // than a stale reply.
            if (sw.Milliseconds >= deadline) return default;
            ddi.ClearCache();

            var isG5Device = ddi.ProductId is 16528 or 16529;
            // The wait is 30 ms for 16528 and 16529, else 50, clipped to the time left and never
            // negative.
            sw.Delay((int)Math.Min(isG5Device ? 30 : 50, Math.Max(0, deadline - sw.Milliseconds)), ct);
            ct.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            if (sw.Milliseconds >= deadline) return default;

            var req = new byte[maxMsgLen];
            // maxMsgLen must be at least 9, or these writes throw. Only 16528 and 16529 put a
            // counter byte at offset 4.
            req[0] = 6; req[3] = 0x81;
            if (isG5Device) req[4] = nextRequestCount();
            req[8] = 3;
            Logger.Log($"[HID] Going to ask {ddi.Path} for feature report of length {maxMsgLen}, content: {Convert.ToHexString(req)}");
            ddi.SendFeatureReport(req);
            // Gives the device up to 80 ms to prepare the reply before it is read.
            sw.Delay((int)Math.Min(80, Math.Max(0, deadline - sw.Milliseconds)), ct);
            if (sw.Milliseconds >= deadline) return default;

            var res = new byte[maxMsgLen];
            // Presetting byte 0 selects report ID 6 for the read.
            res[0] = 6;
            ddi.GetFeatureReport(res);
            // The reply must echo ID 6 and 0x81 at byte 3 and have zero at byte 5.
            if (sw.Milliseconds >= deadline || res[0] != 6 || res[3] != 0x81 || res[5] != 0) return default;

            // Byte 10 carries the level in its low seven bits and charging in its top bit: 0xD5
            // gives level 85, charging.
            var level = res[10] & 0x7F;
            if (isG5Device && res[8] == 0) return default;
            BatteryProtocol2.PowerModel model = isG5Device
                ? new(StringTable.GetString6204(), StringTable.GetString6205())
                : new(StringTable.GetString6202(), StringTable.GetString6203());

            Logger.Log($"[HID] We got a feature report from {ddi.Path}. work(res[9])={res[9]}. Dimension(res[10])={res[10]:x}, hitApertureLimit(res[11])={res[11]:x}");
            // Level is kept only when byte 9 is 1 and the value is at most 100.
            return new(model, res[9] is 1 && level <= 100 ? level : null, (res[10] & 128) is not 0, false);
        }

        private static BatteryProtocol2.PowerModel GetFreqModel(int productId, string? path)
        {
            // path must not be null here, since Trim is called on it directly.
            path = path.Trim();
            // Each of 16528 and 16529 accepts two tokens; both lead to the model that
            // QueryBatteryLevel uses for these codes.
            if (productId == 16528 && (PathMatchesToken(path, "05") || PathMatchesToken(path, "07")) || productId == 16529 && (PathMatchesToken(path, "06") || PathMatchesToken(path, "08")))
                return new(StringTable.GetString6204(), StringTable.GetString6205());
            if (productId == 16576 && PathMatchesToken(path, "19") || productId == 16577 && PathMatchesToken(path, "1D"))
                return new(StringTable.GetString6202(), StringTable.GetString6203());

            return null;
        }
        /// <summary>
        /// Only path is trimmed; token is compared as given.
        /// </summary>
        private static bool PathMatchesToken(string path, string token) =>
            string.Equals(path.Trim(), token, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each entry pairs a match token with its model; in some entries the token is reused as
        /// the model's second value.
        /// </summary>
        private static readonly (string sn, BatteryProtocol2.PowerModel model)[] FLYMODELS =
        [
            (StringTable.GetString6216(), new(StringTable.GetString6217(), StringTable.GetString6218())),
            (StringTable.GetString6219(), new(StringTable.GetString6220(), StringTable.GetString6221())),
            (StringTable.GetString6222(), new(StringTable.GetString6223(), StringTable.GetString6222())),
            (StringTable.GetString6224(), new(StringTable.GetString6225(), StringTable.GetString6226())),
            (StringTable.GetString6227(), new(StringTable.GetString6228(), StringTable.GetString6229())),
            (StringTable.GetString6230(), new(StringTable.GetString6231(), StringTable.GetString6230())),
            (StringTable.GetString6232(), new(StringTable.GetString6233(), StringTable.GetString6234())),
            (StringTable.GetString6235(), new(StringTable.GetString6236(), StringTable.GetString6157())),
            (StringTable.GetString6237(), new(StringTable.GetString6238(), StringTable.GetString6239())),
            (StringTable.GetString6240(), new(StringTable.GetString6241(), StringTable.GetString6242())),
        ];
    }
}
