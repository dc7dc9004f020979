#nullable enable

namespace Devices;

/// <summary>
/// Represents the model of a HID peripheral device.
/// The principle purpose of this is to encapsulate and consolidate the
/// key and name of the device.
/// The <see cref="Keyboard"/> field refers to
/// whether the device can be reliably considered a keyboard.
/// </summary>
internal sealed record KeyBinding(
    string Key,
    string Name,
    bool Keyboard);

/// <summary>
/// Represents a snapshot of a HID peripheral device's data.
/// This provides a snapshot of both the device's model and the
/// report-supplied battery state.
/// It also specifies in the <see cref="Contradiction"/>
/// field whether the HID report demonstrated that the
/// device model information provided was incorrect.
/// </summary>
internal sealed record DeviceReport(
    KeyBinding Model,
    BatteryState? Battery,
    bool Contradiction = false);
