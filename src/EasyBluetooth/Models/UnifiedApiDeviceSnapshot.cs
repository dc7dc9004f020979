using System;

namespace EasyBluetooth.Models;

/// <summary>
/// One device of the Unified API's status payload (and of BatteryMonitor's device snapshot).
/// </summary>
public sealed class UnifiedApiDeviceSnapshot
{
    /// <summary>
    /// Strings default to empty when not set, while the level fields use null rather than the
    /// model's -1.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? RenamedName { get; init; }
    public string DeviceType { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string ConnectionStatus { get; init; } = string.Empty;
    public int? Battery { get; init; }
    public bool IsCharging { get; init; }
    public bool IsSleeping { get; init; }
    public bool IsBatteryUnsupported { get; init; }
    public bool IsShownInTray { get; init; }
    /// <summary>
    /// This carries an offset, unlike the model's DateTime timestamps.
    /// </summary>
    public DateTimeOffset? BatteryLastUpdatedUtc { get; init; }
    public int? AirPodsLeftBattery { get; init; }
    public int? AirPodsRightBattery { get; init; }
    public int? AirPodsCaseBattery { get; init; }
}
