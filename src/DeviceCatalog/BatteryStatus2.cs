/*
 * Immutable battery reading: percent, charging flag, raw charging-state byte.
 */
namespace DeviceCatalog;

internal readonly record struct BatteryStatus2(int Percent, bool IsCharging, byte ChargingState);
