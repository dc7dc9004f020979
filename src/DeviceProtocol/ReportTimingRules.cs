/*
 * Stateless rules that decide whether a report is accepted and whether a battery value is
 * published, from caller-supplied millisecond timestamps.
 */
namespace DeviceProtocol;

internal static class ReportTimingRules
{
    public const int ShortIntervalMs = 3000;

    public const int StaleTimeoutMs = 30000;

    public static bool ShouldAcceptReport(ushort productId, bool boardFound)
    {
        return boardFound && global::BatteryProtocol.BatteryProtocol2.IsBudsDevice(productId);
    }

    public static bool ShouldPublishBattery(bool hasRecentInput, bool isSuppressed, long lastInputMs, long lastPublishMs, long nowMs)
    {
        if (isSuppressed)
        {
            return false;
        }

        if (hasRecentInput && nowMs - lastInputMs < ShortIntervalMs)
        {
            return false;
        }

        // Zero means nothing was published yet; e.g. now 40000 and last 5000 give 35000, past the
        // 30000 limit, so publish.
        return lastPublishMs == 0L || nowMs - lastPublishMs >= StaleTimeoutMs;
    }
}
