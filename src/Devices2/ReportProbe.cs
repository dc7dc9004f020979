/*
 * Decides whether a HID interface can carry the 32-byte feature report 0x08 and input report 0x01.
 * Each report type is checked first against the parsed report descriptor and the device's maximum
 * report length; only when that fails is the checkReports fallback asked, with a usage filter and
 * the expected report ID and length. The result is logged, and CheckCancellation gives callers one
 * place to stop on cancellation or the pause gate.
 */
using System;
using System.Linq;
using System.Threading;
using Core;
using HidSharp;
using HidSharp.Reports;
using UsbCapture;
using static EasyBluetooth.Services.Logger;

namespace Devices2;

/// <summary>Checks whether a HID interface exposes the 0x08 feature report and the 0x01 input report.</summary>
internal static class ReportProbe
{
    private const uint VendorUsage = 0xFF010001;

    internal static (bool Feature, bool Input) CheckReportSupport(HidDevice device,
        HidDescriptorProbe.ReportCheck? checkReports = null)
    {
        var descriptor = HidDescriptorProbe.GetReportDescriptor(device);
        checkReports ??= HidDescriptorProbe.CheckReports;

        // Because && binds tighter than ||, the descriptor test and the fallback are alternatives,
        // and the fallback runs only when the descriptor route fails.
        var feature = descriptor?.ReportsUseID == true
                      && descriptor.DeviceItems.Any(IsFeatureCollection)
                      && device.GetMaxFeatureReportLength() == Protocol2.ReportLength
                      || checkReports(device.DevicePath, usage => usage == VendorUsage,
                          new[] { (ReportType.Feature, Protocol2.FeatureReportId, Protocol2.ReportLength) });

        // Input accepts any vendor-page usage, whereas the feature check needs exactly
        // VendorUsage.
        var input = descriptor?.ReportsUseID == true
                    && descriptor.DeviceItems.Any(IsInputCollection)
                    && device.GetMaxInputReportLength() == Protocol2.ReportLength
                    || checkReports(device.DevicePath, IsVendorPage,
                        new[] { (ReportType.Input, Protocol2.InputReportId, Protocol2.ReportLength) });

        Syndiag($"Dell24: report probe {device.DevicePath}, reportsUseId={descriptor?.ReportsUseID}, feature={feature}, input={input}");
        return (feature, input);
    }

    /// <summary>
    /// HID usage pages from 0xFF00 upward are vendor-defined, and the page is the upper 16 bits of
    /// the extended usage.
    /// </summary>
    private static bool IsVendorPage(uint usage) => usage >> 16 >= 0xFF00;

    internal static void CheckCancellation(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    private static bool IsFeatureCollection(DeviceItem item) =>
        item.Usages.GetAllValues().Contains(VendorUsage)
        && item.FeatureReports.Any(report => report.ReportID == Protocol2.FeatureReportId && report.Length == Protocol2.ReportLength);

    private static bool IsInputCollection(DeviceItem item) =>
        item.Usages.GetAllValues().Any(IsVendorPage)
        && item.InputReports.Any(report => report.ReportID == Protocol2.InputReportId && report.Length == Protocol2.ReportLength);
}
