namespace DeviceProtocol2;

// Normalized battery telemetry.
internal readonly record struct BatteryStatus2(
  int Percent,
  bool IsCharging);
