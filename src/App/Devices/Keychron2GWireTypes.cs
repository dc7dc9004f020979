/*
 * Records for a model entry, a battery reading, and the device state that joins them.
 */
namespace App.Devices;

internal sealed record DeviceModel2(ushort Pid, string Name, bool Trackball = false);

internal readonly record struct BatteryStatus2(int Percent, bool Charging);

internal readonly record struct DeviceState(DeviceModel2 Model, BatteryStatus2? Battery = default, bool RejectHistory = false);
