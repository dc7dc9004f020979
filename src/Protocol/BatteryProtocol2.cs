/*
 * Identifies a family of HID battery-reporting devices by vendor and product ID, chooses which of
 * their output and input reports to use, builds request packets and parses replies into a
 * BatteryStatus2. EnumerateOutputReports walks a HidSharp report descriptor and yields each usable
 * output report together with the input reports to read back. BuildOutputPacket turns one of those
 * into a zero-filled request in one of two byte layouts. Replies that begin with HfdHeader are
 * read by ParseHfdReport, which also needs the receiver's product ID and product name to choose a
 * model; the other layout is read by ParseCompactReport. All members are static, no state is
 * shared, and both parsers return the default BatteryStatus2 for bytes they do not recognise.
 */
using System;
using System.Linq;

namespace Protocol;

internal static class BatteryProtocol2
{
    /// <summary>
    /// Pairs a model key with a display name; both parsers fill the two values from
    /// Localization.StringTable rather than from report bytes.
    /// </summary>
    internal sealed record PowerModel(string Key, string Name)
    {
        /// <summary>
        /// Builds record-style text from two table strings, the members, a space and a closing
        /// brace; PrintMembers always returns true, so the space is always added.
        /// </summary>
        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(Localization.StringTable.bnQ())
                .Append(Localization.StringTable.RE());

            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Required for name visibility in ToString.")]
        private bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack if
            // formatting recurses too deeply.
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Localization.StringTable.vd())
                .Append(this.Key)
                .Append(Localization.StringTable.vE())
                .Append(this.Name);
            return true;
        }
    }
    /// <summary>
    /// The default value (no model, no percent, not charging, not foreign) is what both parsers
    /// return for an unrecognised reply, so callers can test Model for null.
    /// </summary>
    internal readonly record struct BatteryStatus2(PowerModel? Model, int? Percent, bool Charging, bool Foreign = false)
    {
        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(Localization.StringTable.CHF())
                .Append(Localization.StringTable.RE());

            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Required for name visibility in ToString.")]
        private bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            // Model and Percent go through Append(object), so a null model or percent adds nothing
            // after its label, and a model is written with PowerModel.ToString.
            builder.Append(Localization.StringTable.afL())
                .Append(this.Model)
                .Append(Localization.StringTable.aHB())
                .Append(this.Percent)
                .Append(Localization.StringTable.aHK())
                .Append(this.Charging)
                .Append(Localization.StringTable.BUU())
                .Append(this.Foreign);
            return true;
        }
    }
    /// <summary>
    /// One output report to write, with the input reports that EnumerateOutputReports found on the
    /// same device item; every request from that item shares the same Inputs array.
    /// </summary>
    internal sealed record OutputRequest(byte OutputId, int OutputLength, global::System.Collections.Generic.IReadOnlyList<global::HidSharp.Reports.Report> Inputs)
    {
        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(Localization.StringTable.CHf())
                .Append(Localization.StringTable.RE());

            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Required for name visibility in ToString.")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static", Justification = "Required for name visibility in ToString.")]
        private bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            // Inputs is appended as an object, so its own ToString is written, not the individual
            // reports.
            builder.Append(Localization.StringTable.BUS())
                .Append(this.OutputId)
                .Append(Localization.StringTable.aSf())
                .Append(this.OutputLength)
                .Append(Localization.StringTable.CHG())
                .Append(this.Inputs);
            return true;
        }
    }
    /// <summary>
    /// Trims only productName, not reference, and compares ordinally ignoring case.
    /// </summary>
    private static bool IsProductName(
        string productName,
        string reference)
        => string.Equals(productName.Trim(), reference, global::System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every ParseHfdReport reply must start with these five bytes; they match the first five bytes
    /// of the hfd request built in BuildOutputPacket except for the first byte.
    /// </summary>
    private static global::System.ReadOnlySpan<byte> HfdHeader => new byte[] { 0x55, 0x10, 0x38, 0x00, 0x00 };
    internal const string ModelX87Neon = "EWEADN X87 Neon";
    internal const string ModelX75Gc = "EWEADN X75GC";
    internal const string ModelX75ProHyphen = "EWEADN X75-Pro";
    internal const string ModelX98OneK = "EWEADN X98 (1K)";
    internal const string ModelV102 = "EWEADN V102";
    internal const string ModelV80 = "EWEADN V80";
    internal const string ModelM98EightK = "EWEADN M98 (8K)";
    internal const string ModelM98 = "EWEADN M98";
    internal const string ModelM98Screen = "EWEADN M98 Screen";
    internal const string ModelSmart875 = "EWEADN SMART875";
    internal const string ModelX75Pro = "EWEADN X75 Pro";
    internal const string ModelX75ProScreen = "EWEADN X75 Pro Screen";
    internal const string ModelDk108 = "EWEADN DK108";
    /// <summary>
    /// In hex these product IDs are 0x80B2, 0xFEF9, 0xFEFA, 0xFEFC and 0xFEFE, the receiver IDs
    /// that ParseHfdReport's switch tests.
    /// </summary>
    internal static bool MatchesDeviceIds(int vendorId, int productId)
    {
        return vendorId == 3141 && productId is 32946 or 65273 or 65274 or 65276 or 65278;
    }

    internal static bool MatchesAltDeviceIds(int vendorId, int productId)
        => vendorId == 1452 && productId == 591;
    /// <summary>
    /// True when either ID pair matches.
    /// </summary>
    internal static bool IsKnownDevice(int vendorId, int productId)
        => MatchesDeviceIds(vendorId, productId) || MatchesAltDeviceIds(vendorId, productId);

    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Code Smell", "S3776:Cognitive Complexity of methods should not be too high. Read the \"Cognitive Complexity\" topic for more information.", Justification = "Clearer as is.")]
    internal static global::System.Collections.Generic.IEnumerable<OutputRequest> EnumerateOutputReports(
        global::HidSharp.Reports.ReportDescriptor descriptor,
        bool strictMode,
        bool skipVendorPage)
    {
        // This is a lazy iterator, so the descriptor is walked only as the caller enumerates, and
        // again on each new enumeration.
        foreach (var item in descriptor.DeviceItems)
        {
            var usages = item.Usages.GetAllValues();
            // In non-strict mode an item needs one of three exact usages. In strict mode it needs
            // a usage whose upper 16 bits are 0xFF00 or above (for example 0xFF000001 shifts to
            // 0xFF00), unless skipVendorPage is set, in which case every item passes.
            var usageMatches = !strictMode
                ? usages.Any((uint u) => u is 0x8C0006 or 0xC00001 or 0xFF00000E)
                : !skipVendorPage
                ? usages.Any(u => u >> 16 >= 0xFF00)
                : true;
            if (!usageMatches)
            {
                continue;
            }

            // Strict mode accepts only 65-byte input reports with report ID 0; otherwise any input
            // of 27 bytes or more, the minimum ParseHfdReport accepts.
            bool Predicate(global::HidSharp.Reports.Report r)
                => strictMode ? r.ReportID is 0 && r.Length is 65 : r.Length >= 27;

            var inputs = item.InputReports
                .Where(Predicate)
                .ToArray();
            // Items with no usable input report yield nothing, even if they have suitable outputs.
            if (inputs.Length == 0)
            {
                continue;
            }

            foreach (var output in item.OutputReports)
            {
                // Output rules mirror the input rules: ID 0 and 65 bytes in strict mode, at least
                // 4 bytes otherwise.
                if (strictMode
                    ? output.ReportID is not 0 || output.Length is not 65
                    : output.Length < 4)
                {
                    continue;
                }

                yield return new OutputRequest(
                    output.ReportID,
                    output.Length,
                    inputs);
            }
        }
    }

    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "Clearer as is.")]
    internal static byte[] BuildOutputPacket(
        OutputRequest request,
        bool hfdFormat)
    {
        // The buffer is zero-filled, so every byte after the copied header stays zero.
        var hfdRequest = new byte[request.OutputLength];
        // Byte 0 holds the report ID and the header is copied from index 1, so OutputLength must
        // be at least 9 for the hfd layout or 4 for the other, or CopyTo throws.
        hfdRequest[0] = request.OutputId;
        (hfdFormat
            ? (global::System.ReadOnlySpan<byte>)new byte[] { 0xAA, 0x10, 0x38, 0x00, 0x00, 0x00, 0x01, 0x00 }
            : new byte[] { 0x55, 0xAA, 0x80 })
            .CopyTo(hfdRequest.AsSpan(1));
        return hfdRequest;
    }

    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S1871:Two branches in a conditional structure should not have exactly the same implementation", Justification = "Clearer as is.")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long", Justification = "Clearer as is.")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0071:Simplify interpolation", Justification = "AOT may not work with this change.")]
    internal static BatteryStatus2 ParseHfdReport(
        int receiverProductId,
        string productName,
        global::System.ReadOnlySpan<byte> report)
    {
        // Too short or a wrong header gives the default status, with Foreign false.
        if (report.Length < 27 || !report.StartsWith(HfdHeader))
        {
            return default;
        }

        // The device IDs are little-endian 16-bit values at offsets 20 and 22, and a 32-bit value
        // at offset 12 is read to tell apart models that share IDs.
        var vendorId = global::System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(report[20..]);
        var productId = global::System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(report[22..]);
        var storage = global::System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report[12..]);

        // This ID pair on receiver 0xFEF9 is always reported as foreign, without checking the
        // product name.
        if (receiverProductId == 0xFEF9 && vendorId == 17 && productId == 28)
        {
            return new(default, default, default, Foreign: true);
        }

        // Arms are tried in order and the first match wins. A guarded arm whose condition fails
        // falls through: for example, (0xFEF9, 2, 18) with a different storage value reaches the
        // (0xFEF9, _, _) arm and then depends on the product name. Unguarded arms that use a
        // ternary return null on a name mismatch and never reach later arms. On 0xFEFE, (2, 1)
        // only matches when the (_, 1) arm's name check has failed.
        var identity = (receiverProductId, vendorId, productId) switch
        {
            (0xFEF9, 3, 10) => new PowerModel(
                Localization.StringTable.BHO(),
                Localization.StringTable.BHo()),
            (0xFEF9, 2, 18) when storage is 0x80BB0C45 => new PowerModel(
                Localization.StringTable.BHB(),
                Localization.StringTable.TX()),
            (0xFEF9, _, _) => IsProductName(productName, Localization.StringTable.BHP())
                                    ? new PowerModel(Localization.StringTable.BHp(), Localization.StringTable.BHQ())
                                    : null,
            (0xFEFA, 2, 27) => IsProductName(productName, Localization.StringTable.BdS())
                                    ? new PowerModel(Localization.StringTable.BHq(), Localization.StringTable.BHR())
                                    : null,
            (0xFEFE, _, 1) when IsProductName(productName, Localization.StringTable.BHT())
                                    => new PowerModel(Localization.StringTable.BHt(), Localization.StringTable.BHU()),
            (0xFEFE, _, 5) when IsProductName(productName, Localization.StringTable.BHT())
                                    => new PowerModel(Localization.StringTable.BHu(), Localization.StringTable.BHV()),
            (0xFEFE, 2, 2) when IsProductName(productName, Localization.StringTable.BdS())
                                    => new PowerModel(Localization.StringTable.BHv(), Localization.StringTable.BHW()),
            (0xFEFE, 2, 1) when IsProductName(productName, Localization.StringTable.BdS())
                                    => new PowerModel(Localization.StringTable.BHw(), Localization.StringTable.BHX()),
            (0xFEFE, 1, 26) when IsProductName(productName, Localization.StringTable.BdS())
                                    => new PowerModel(Localization.StringTable.BHx(), Localization.StringTable.BHY()),
            (0xFEFE, _, _) => IsProductName(productName, Localization.StringTable.BHy())
                                    ? new PowerModel(Localization.StringTable.BHZ(), Localization.StringTable.BHz())
                                    : null,
            (0x80B2, 2, 21) when storage is 0x80B20C45 => new PowerModel(
                Localization.StringTable.BhA(),
                Localization.StringTable.Bha()),
            (0xFEFC, _, _) when IsProductName(productName, Localization.StringTable.BHr())
                                    => new PowerModel(Localization.StringTable.BHS(), Localization.StringTable.BHs()),
            _ => null,
        };
        // An unmatched reply counts as foreign only when both IDs are non-zero; an all-zero ID
        // pair gives the plain default.
        if (identity is null)
        {
            return new(default, default, default, Foreign: vendorId is not 0 && productId is not 0);
        }

        // Byte 25 is the percent and byte 26 the charge state: 80 and 1 give 80% charging. Percent
        // becomes null if byte 25 is over 100 or byte 26 is over 2, and only 1 counts as charging.
        return new(
            identity,
            report[25] > 100 || report[26] > 2 ? default(int?) : report[25],
            report[26] is 1);
    }

    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0072:Add missing cases", Justification = "Pointless and makes the code harder to read.")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0071:Simplify interpolation", Justification = "AOT may not work with this change.")]
    internal static BatteryStatus2 ParseCompactReport(global::System.ReadOnlySpan<byte> data)
    {
        var report = data;
        // For example, 00 55 AA 80 loses its first byte so that the header checks line up.
        if (report.Length > 1 && report[0] is not 0x55 && report[1] is 0x55)
        {
            // Some HID abstraction layers use the first byte as a report ID (or as padding)
            report = report[1..];
        }

        // The length is checked after any stripping, and 26 bytes cover the model word read at
        // offsets 24 and 25.
        if (report.Length < 26 ||
            report[0] is not 0x55 ||
            report[1] is not (0xAA or 0xBB) ||
            report[2] is not 0x80 ||
            report[3] is not 0x20)
        {
            return default;
        }

        // 0x0101 and 0x0102 map to the same model; any other value leaves the model null, and the
        // method then returns default.
        var model = global::System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(report[24..]) switch
        {
            0x0101 or 0x0102 => new PowerModel(Localization.StringTable.BhB(), Localization.StringTable.Bhb()),
            0x0103 => new PowerModel(Localization.StringTable.BhC(), Localization.StringTable.Bhc()),
            _ => default(PowerModel?)
        };

        // Bit 7 of byte 4 means on charge, and bit 6 means full, which counts only while bit 7 is
        // set.
        var charging = (report[4] & 0x80) is not 0;
        var full = charging && (report[4] & 0x40) is not 0;
        // Full reports 100 regardless of byte 5; otherwise byte 5 is the percent, or null above
        // 100. For example, byte 4 = 0x80 and byte 5 = 42 give 42.
        var percent = !full
            ? report[5] is var x && x <= 100
                ? x
                : default(int?)
            : 100;

        // A full battery on charge is reported as not charging: byte 4 = 0xC0 gives 100 and false.
        return model is not null
            ? new(model, percent, charging && !full)
            : default;
    }
}
