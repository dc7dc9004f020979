using System;
using System.Threading.Tasks;
using App.Devices;

namespace DeviceProtocol3;

/// <summary>
/// The report-80 battery query and the status layout of the long (242) report. The tree holds
/// neither the request bytes of the one nor the reply layout of the other, so both give no
/// reading and those devices stay unread.
/// </summary>
internal static class UnreadReports
{
    internal static Task<BatteryReading2?> QueryReport80Async(byte reportId, bool current, Func<byte[], Func<byte[], bool>, Task<byte[]>> exchange)
        => Task.FromResult<BatteryReading2?>(null);

    internal static BatteryReading2? ParseLongReportStatus(ReadOnlySpan<byte> status) => null;
}
