#nullable enable

namespace Devices;

/// <summary>
/// Represents the reported battery state of a HID peripheral device.
/// The percent should be within the range from 0 to 100 inclusive.
/// <see cref="Charging"/> refers to whether the device is charging.
/// <see cref="Full"/> refers to whether the battery is full.
/// </summary>
internal readonly record struct BatteryState(int Percent, bool Charging, bool Full);
