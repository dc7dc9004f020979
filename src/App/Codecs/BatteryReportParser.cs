namespace App.Codecs;

/// <summary>
/// Parses INPHIC battery frames from receiver reports.
/// </summary>
internal static class BatteryReportParser
{
    /// <summary>
    /// These constants must stay equal to the matching DisplayName strings in DeviceRegistry.Hub.
    /// </summary>
    public const string ModelIn6 = "INPHIC In6";
    public const string ModelIn9Ultra3950 = "INPHIC IN9 Ultra 3950";
    public const string ModelIn10 = "INPHIC In10";
    public const string ModelIn10RMax = "INPHIC In10R MAX";

    /// <summary>
    /// Attempts to parse an INPHIC battery frame and accepts it only when the percentage is valid.
    /// </summary>
    /// <param name="report">The report data.</param>
    /// <param name="length">Bytes available in the report.</param>
    /// <param name="productId">Product id of the receiver.</param>
    /// <param name="battery">Output battery reading when parse succeeds.</param>
    /// <param name="offset">Offset of the matched frame, or -1.</param>
    /// <param name="error">Diagnostic text for rejected data.</param>
    /// <returns>True if a frame with a valid percentage was extracted, false otherwise.</returns>
    public static bool TryParseReport(byte[] report, int length, int productId, out BatteryReading battery, out int offset, out string error)
    {
        // TryParseCore can return true with Percent -1 for a rejected value; this check turns that
        // into false.
        return TryParseCore(report, length, productId, out battery, out offset, out error) && battery.Percent >= 0;
    }

    /// <summary>
    /// Attempts to parse an INPHIC battery frame starting at offset 0 or 1.
    /// </summary>
    /// <param name="report">The report data.</param>
    /// <param name="length">Bytes available in the report.</param>
    /// <param name="productId">Product id of the receiver.</param>
    /// <param name="battery">Output battery reading; Percent is -1 when the value was rejected.</param>
    /// <param name="offset">Offset of the matched frame, or -1.</param>
    /// <param name="error">Diagnostic text for rejected data.</param>
    /// <returns>True if a frame of a known model was found, false otherwise.</returns>
    public static bool TryParseCore(byte[] report, int length, int productId, out BatteryReading battery, out int offset, out string error)
    {
        battery = default;
        offset = -1;
        error = string.Empty;

        // Five bytes are the minimum frame: marker 3, model code, event code, role byte and
        // percent.
        if (report == null || length < 5 || length > report.Length)
        {
            error = $"INPHIC invalid length {length}";
            return false;
        }

        // Offset 0 is tried before offset 1, so a frame at offset 0 wins over one at offset 1.
        foreach (int index in new[] { 0, 1 })
        {
            if (length < index + 5 || report[index] != 3) continue;

            DeviceModel2? model = DeviceRegistry.FindHubModel(report[index + 1], report[index + 2], productId);
            if (model == null) continue;

            bool supportsCase = model.ModelCode is 65 or 115 or 144 or 147;
            // At offset 1, a nonzero leading byte is accepted only for models that report a case.
            if (index == 1 && report[0] != 0 && !supportsCase) continue;

            byte roleByte = report[index + 3];
            // For model 144 only the low nibble is the role; for example, 0x13 gives role 3.
            int role = model.ModelCode == 144 ? roleByte & 0xF : roleByte;

            bool isIn6 = model.ModelCode == 65;
            // For In6, role 0 means not charging and 1 means charging. For other models, 1 means
            // not charging and 3 means charging.
            bool validRoleByte = isIn6 ? role <= 1 : role is 1 or 3;
            bool charging = isIn6 ? role == 1 : role == 3;

            int percent = report[index + 4];
            if (percent > 100)
            {
                error = $"INPHIC discarded={percent} at offset {index}";
                percent = -1;
            }

            // A charging report from a model without case support is kept as a frame, but its
            // percent is rejected.
            if (!validRoleByte || (charging && !supportsCase))
            {
                percent = -1;
            }

            // On receiver 64101, a zero reading from a model without case support is treated as no
            // value.
            if (!supportsCase && productId == 64101 && percent == 0)
            {
                percent = -1;
            }

            // HasChargingState is false when the role byte was invalid, so the charging flag
            // should not be relied on.
            battery = new BatteryReading(percent, charging, model.DisplayName, model, validRoleByte);
            offset = index;
            return true;
        }

        return false;
    }
}
