/*
 * An immutable record that holds the history switch, the parts-support flag and per-part levels
 * defaulting to -1. Its predicates decide which battery history legends the view shows.
 */
namespace EasyBluetooth.Models;

/// <summary>
/// 把电量历史界面需要共享的展示规则固定在同一个不可变对象里，界面层只做结果渲染。
/// </summary>
internal sealed record BatteryHistoryDisplaySnapshot(
    bool Enabled,
    bool SupportsParts,
    int Left = -1,
    int Right = -1,
    int Case = -1
)
{
    /// <summary>
    /// 判断主图例是否应该显示。
    /// </summary>
    public bool ShowMainHistory(bool restricted, int current, int previous)
    {
        // Example: enabled, unrestricted, current -1 and previous 80 gives true. Any current
        // reading of 0 or more hides the main history.
        return Enabled && !restricted && current < 0 && previous >= 0;
    }

    /// <summary>
    /// 判断部件图例是否应该出现在主图例下方。
    /// </summary>
    public bool HasPart(int current, int previous)
    {
        // Because && binds tighter than ||, a live part reading (current >= 0) shows the legend
        // even when history is disabled.
        return current >= 0 || Enabled && SupportsParts && previous >= 0;
    }

    /// <summary>
    /// Windows 普通电量属于通用来源，是否有部件历史不能单凭连接来源判断。
    /// </summary>
    public static bool CanRestoreParts(DeviceSource source, bool observedMultiBattery)
    {
        // The listed sources restore parts from the source alone. Any other source needs
        // observedMultiBattery.
        return observedMultiBattery || source is DeviceSource.AirPods or DeviceSource.Sony or
            DeviceSource.Razer or DeviceSource.Rog or DeviceSource.SteelSeries;
    }
}
