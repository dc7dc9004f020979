/*
 * Picks the single device path whose profile uses report IDs and includes report 0x05 with length
 * 16.
 */
using System.Text.Json;

namespace DeviceProfiles;

internal static class HidProfileResolver
{
    internal sealed record HidDeviceProfile(string Path, bool UsesReportIds, IReadOnlyList<ReportDescriptor2> Reports);

    internal static string? FindSinglePath(IEnumerable<HidDeviceProfile> entries)
    {
        var ids = entries
            .Where(entry => entry.UsesReportIds && entry.Reports.Any(report => report.Id == 0x05 && report.Length == 16))
            .Select(entry => entry.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Paths are compared case-insensitively, so duplicates count once. Finding no match or
        // several distinct matches returns null.
        return ids.Length == 1 ? ids[0] : null;
    }

    /// <summary>A HID report supported by the device, with its expected length.</summary>
    internal sealed record ReportDescriptor2(byte Id, int Length);
}
