/*
 * Immutable value that pairs a battery reading with an optional device id, null by default.
 */
namespace DeviceProtocol3;

using App.Devices;

internal readonly record struct BatteryInfo(BatteryReading2 Battery, string? DeviceId = null);
