using System;
using System.Linq;
using Localization;

namespace App.Codecs {
    internal static class ReportParser {
        /// <summary>
        /// True only for a valid non-dongle device whose product name matches and that has a
        /// 65-byte report with id 0.
        /// </summary>
        internal static bool HasPairingReport(bool IsValid, string Product, bool Dongle, int RuleCount, (byte ReportID, int Length)[] Reports) => IsValid && Product.Contains(StringTable.agC(), StringComparison.OrdinalIgnoreCase) && !Dongle && RuleCount == 65 && Reports.Any(r => r.ReportID == 0 && r.Length == 65);
        /// <summary>
        /// Accepts a dongle layout with one output report of 6 to 65 bytes matching OutputLength,
        /// and exactly one input report of at least 15 bytes.
        /// </summary>
        internal static bool TryParseReport(bool Dongle, int OutputLength, int InputLength, (byte ReportID, int Length)[] Outputs, (byte ReportID, int Length)[] Inputs, out byte InvalidID, out int InvalidLength, out byte ResponseID) {
            InvalidID = 0;
            InvalidLength = 64;
            ResponseID = 0;
            if (!Dongle || Outputs.Length == 0) {
                return false;
            }
            var o = Outputs[0];
            var input = Inputs.Where(i => i.Length >= 15).ToArray();
            if (o.Length < 6 || o.Length > 65 || OutputLength != o.Length || input.Length != 1 || InputLength < input[0].Length) {
                return false;
            }
            InvalidID = o.ReportID;
            // Drops the report id byte; a 65-byte report gives 64, the upper limit BuildPacket
            // accepts.
            InvalidLength = o.Length - 1;
            ResponseID = input[0].ReportID;
            return true;
        }
    }
}
