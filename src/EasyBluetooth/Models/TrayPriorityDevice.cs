/*
 * Names a device, by key and display name, to be shown first in the tray.
 */
namespace EasyBluetooth.Models;

/// <summary>
/// 托盘优先显示设备
/// </summary>
public sealed class TrayPriorityDevice
{
    public string DeviceKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
