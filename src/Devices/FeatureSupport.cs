/*
 * Decides whether a HID device is the HS98T. It applies a path filter first, then a descriptor
 * match through HidDescriptorProbe, and if that fails, a report-list check that tests can replace.
 */
using HidSharp;

namespace Devices;

internal static class FeatureSupport
{
    internal static bool IsSupportedDevice(
        HidDevice device,
        global::Devices2.HidDescriptorProbe.ReportCheck? checkReports = null
    )
    {
        // The cheap path test runs first, so descriptor probing only happens for paths that
        // already look like the HS98T.
        if (!Hs98tDevice.IsHs98tDevicePath(device.DevicePath))
        {
            return false;
        }

        // Matches when reports carry IDs, some item lists the vendor usage, an input and an output
        // report both have ID 0xB5 and length 8, and both maximum report lengths equal 8.
        if (
            global::Devices2.HidDescriptorProbe.MatchesDescriptor(
                device,
                _ =>
                    _.ReportsUseID
                    && _.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Hs98tDevice.VendorUsage))
                    && _.InputReports.Any(x => Hs98tDevice.IsValidReport(true, x.ReportID, x.Length))
                    && _.OutputReports.Any(x => Hs98tDevice.IsValidReport(true, x.ReportID, x.Length))
                    && device.GetMaxInputReportLength() == Hs98tDevice.ReportSize
                    && device.GetMaxOutputReportLength() == Hs98tDevice.ReportSize
            )
        )
        {
            return true;
        }

        // Tests can inject checkReports. Otherwise it falls back to HidDescriptorProbe.CheckReports.
        checkReports ??= global::Devices2.HidDescriptorProbe.CheckReports;

        return checkReports(
            device.DevicePath,
            reportId => reportId == Hs98tDevice.VendorUsage,
            new (HidSharp.Reports.ReportType, byte, int)[]
            {
                (HidSharp.Reports.ReportType.Input, Hs98tDevice.ReportMarker, Hs98tDevice.ReportSize),
                (HidSharp.Reports.ReportType.Output, Hs98tDevice.ReportMarker, Hs98tDevice.ReportSize),
            }
        );
    }
}
