using System.Runtime.InteropServices;
using HidSharp;
using HidSharp.Reports;
using static DeviceProtocol.HidReportReader;

namespace Devices2;

/// <summary>
/// Descriptor checks for the Dell and Dradetec receivers: HidSharp's parsed descriptor, or the
/// value reports hid.dll gives for an interface whose descriptor HidSharp cannot read.
/// </summary>
internal static class HidDescriptorProbe
{
    internal delegate bool ReportCheck(string devicePath, Func<uint, bool> collectionUsage, (ReportType Type, byte ReportId, int Length)[] reports);

    /// <summary>Null when the descriptor cannot be read or parsed.</summary>
    internal static ReportDescriptor? GetReportDescriptor(HidDevice device)
    {
        try
        {
            return device.GetReportDescriptor();
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static bool MatchesDescriptor(HidDevice device, Func<ReportDescriptor, bool> predicate) =>
        GetReportDescriptor(device) is { } descriptor && predicate(descriptor);

    /// <summary>
    /// True when, for every report asked for, the interface's buffer length of that type (with the
    /// report id byte, as HidSharp counts it) equals the length, and a value report with that id
    /// lies in a collection whose usage (page in the high word) passes the filter.
    /// </summary>
    internal static bool CheckReports(string devicePath, Func<uint, bool> collectionUsage, (ReportType Type, byte ReportId, int Length)[] reports)
    {
        using var handle = CreateFileW(devicePath, 0, 3, 0, 3, 0, 0);
        if (handle.IsInvalid || !HidD_GetPreparsedData(handle, out var preparsed))
        {
            return false;
        }

        try
        {
            return HidP_GetCaps(preparsed, out var caps) == HidpStatusSuccess && reports.All(report => report.Type switch
            {
                ReportType.Input => caps.InputReportByteLength == report.Length
                    && HasValueReport(preparsed, 0, caps.NumberInputValueCaps, report.ReportId, collectionUsage),
                ReportType.Output => caps.OutputReportByteLength == report.Length
                    && HasValueReport(preparsed, 1, caps.NumberOutputValueCaps, report.ReportId, collectionUsage),
                ReportType.Feature => caps.FeatureReportByteLength == report.Length
                    && HasValueReport(preparsed, 2, caps.NumberFeatureValueCaps, report.ReportId, collectionUsage),
                _ => false,
            });
        }
        finally
        {
            HidD_FreePreparsedData(preparsed);
        }
    }

    private static bool HasValueReport(nint preparsed, int reportType, ushort count, byte reportId, Func<uint, bool> collectionUsage)
    {
        if (count == 0)
        {
            return false;
        }

        var valueCaps = new HidpValueCaps[count];
        var length = count;
        if (HidP_GetValueCaps(reportType, valueCaps, ref length, preparsed) != HidpStatusSuccess)
        {
            return false;
        }

        foreach (var cap in valueCaps.AsSpan(0, length))
        {
            if (cap.ReportID == reportId && collectionUsage((uint)cap.LinkUsagePage << 16 | cap.LinkUsage))
            {
                return true;
            }
        }

        return false;
    }
}
