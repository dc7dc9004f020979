/*
 * Persisted device selection: the mode, the custom device list, and the device keys already seen.
 */
using System.Collections.Generic;

namespace App.Taskbar;

public sealed class DeviceSettings
{
    public DeviceMode Mode { get; set; } = DeviceMode.All;
    public List<CustomDevice>? CustomDevices { get; set; }
    public List<string>? KnownDeviceKeys { get; set; }
}
