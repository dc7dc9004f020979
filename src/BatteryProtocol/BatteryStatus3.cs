namespace BatteryProtocol;

/// <summary>
/// 单次电量读取的结果
/// </summary>
internal readonly record struct BatteryStatus3(
    int Percent,
    bool IsCharging,
    byte ChargingState
);
