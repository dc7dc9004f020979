namespace EasyBluetooth.Models;

/// <summary>
/// The part levels of a multi-battery device (left, right, case; -1 = not reported).
/// </summary>
public readonly record struct BatteryReadings(int Left, int Right, int Case)
{
    /// <summary>The lower valid earbud level; the case does not count. -1 when neither is known.</summary>
    public int Main => Left >= 0 && Right >= 0 ? Math.Min(Left, Right) : Left >= 0 ? Left : Right >= 0 ? Right : -1;

    /// <summary>
    /// A newer reading over these parts: each part it reports replaces the stored one, each part
    /// it lacks (below 0) keeps the stored one.
    /// </summary>
    public BatteryReadings MergeWith(BatteryReadings newer)
        => new(newer.Left >= 0 ? newer.Left : Left,
               newer.Right >= 0 ? newer.Right : Right,
               newer.Case >= 0 ? newer.Case : Case);
}
