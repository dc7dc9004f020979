/*
 * Adds a synthetic output report with ID 85 and length 64 to a device's report list. This happens
 * only when the device passes the tertiary check, has a recognised profile name and exposes
 * exactly one input report with ID 85 and length 64. A callback must also confirm that the output
 * length reads as 64. In every other case, including when that read fails, the original list is
 * returned unchanged, and the outcome is logged.
 */
using Localization;

namespace DeviceProtocol2;

internal static class ProductQuirks
{
    internal static IReadOnlyList<HidReport> ResolveReportList(
        int vendorId,
        int productId,
        string productName,
        IReadOnlyList<HidReport> reports,
        Func<int> readOutputLength,
        Action prepare,
        Action<string> log,
        bool allowSecondary = false)
    {
        var profile = KnownDevices.FindDevicesForProbe(vendorId, productId, productName).FirstOrDefault();
        string? displayName = profile?.DisplayName;

        string? label;
        // The second name is accepted only when allowSecondary is set; a null label stops the
        // rewrite below.
        if (displayName == StringTable.aUS())
            label = StringTable.aUT();
        else if (displayName == StringTable.aUs() && allowSecondary)
            label = StringTable.aUt();
        else
            label = null;

        if (!KnownDevices.IsTertiaryDevice(vendorId, productId)
            || label == null
            || reports.Count != 1
            || reports[0] != new HidReport(ReportDirection.Input, (byte)85, 64))
            return reports;

        // Runs only after every gate has passed, and always before the length read.
        prepare();

        int length;
        try
        {
            length = readOutputLength();
        }
        catch (Exception ex)
        {
            log($"{StringTable.aUU()}{label}{StringTable.aUu()}{ex.GetType().Name}{StringTable.Pz()}{ex.Message}");
            return reports;
        }

        if (length != 64)
        {
            log($"{StringTable.aUU()}{label}{StringTable.aUV()}{length}{StringTable.aUv()}");
            return reports;
        }

        log(StringTable.aUU() + label + StringTable.aUW());
        return reports.Append(new HidReport(ReportDirection.Output, (byte)85, 64)).ToArray();
    }
}
