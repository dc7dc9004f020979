/*
 * A snapshot of one device considered for the tray, fixed once it is initialized. If left unset,
 * BatteryLevel is -1, IsConnected is true and every other flag is false.
 */
namespace EasyBluetooth.Models;

/// <summary>
/// 托盘展示候选
/// </summary>
public sealed class TraySelectionCandidate
{
    public string DeviceKey { get; init; } = string.Empty;
    public string AlternateKey { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public int BatteryLevel { get; init; } = -1;
    public bool IsConnected { get; init; } = true;
    public bool IsHistorical { get; init; }
    public bool IsHidden { get; init; }
    public bool IsPlaceholder { get; init; }
    public bool IsBatteryRestricted { get; init; }
}
