namespace EasyBluetooth.Models;

/// <summary>
/// 描述一条电量历史样本。
/// </summary>
public sealed class BatteryHistorySample
{
    /// <summary>
    /// 样本对应的时间。
    /// </summary>
    public DateTimeOffset Timestamp { get; set; }

    /// <summary>
    /// 样本时对应的电量百分比，范围通常为 0 到 100，-1 表示无电量信息。
    /// </summary>
    public int BatteryLevel { get; set; }

    /// <summary>
    /// 样本时对应的连接状态。
    /// </summary>
    public bool IsConnected { get; set; }
}
