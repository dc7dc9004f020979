/*
 * The chosen tray device, which may be null, with the battery value to show and the reason for the
 * choice.
 */
namespace EasyBluetooth.Models;

/// <summary>
/// 托盘选择结果
/// </summary>
public sealed class TraySelectionResult
{
    public TraySelectionCandidate? Device { get; init; }
    public int BatteryValue { get; init; }
    public TraySelectionReason Reason { get; init; }
}
