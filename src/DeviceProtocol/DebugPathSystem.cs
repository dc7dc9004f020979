namespace DeviceProtocol;

/// <summary>
/// Log labels of the battery probes: each read of Serial gives the next probe number, so the log
/// lines of one probe can be told from another's on the same device path.
/// </summary>
internal static class DebugPathSystem
{
    private static int _serial;

    public static string Serial => $"#{Interlocked.Increment(ref _serial)} ";
}
