using System;
using System.Linq;
using Localization;

namespace App.Codecs {
    internal static class ReportParser {
        /// <summary>
        /// True only when the usage is present, the device path matches, reports carry no id, the
        /// feature length is 65 and there is a 65-byte report with id 0.
        /// </summary>
        internal static bool HasPairingReport(bool HasUsage, string DevicePath, bool ReportsUseID, int FeatureLength, (byte ReportID, int Length)[] Reports) => HasUsage && DevicePath.Contains(StringTable.agC(), StringComparison.OrdinalIgnoreCase) && !ReportsUseID && FeatureLength == 65 && Reports.Any(r => r.ReportID == 0 && r.Length == 65);
        /// <summary>
        /// Accepts a layout with the usage present, one output report of 6 to 65 bytes matching
        /// OutputLength, and exactly one input report of at least 15 bytes.
        /// </summary>
        internal static bool TryParseReport(bool HasUsage, int OutputLength, int InputLength, (byte ReportID, int Length)[] Outputs, (byte ReportID, int Length)[] Inputs, out byte OutputID, out int PayloadLength, out byte ResponseID) {
            OutputID = 0;
            PayloadLength = 64;
            ResponseID = 0;
            if (!HasUsage || Outputs.Length == 0) {
                return false;
            }
            var output = Outputs[0];
            var input = Inputs.Where(i => i.Length >= 15).ToArray();
            if (output.Length < 6 || output.Length > 65 || OutputLength != output.Length || input.Length != 1 || InputLength < input[0].Length) {
                return false;
            }
            OutputID = output.ReportID;
            // Drops the report id byte; a 65-byte report gives 64, the upper limit BuildPacket
            // accepts.
            PayloadLength = output.Length - 1;
            ResponseID = input[0].ReportID;
            return true;
        }
    }
}
