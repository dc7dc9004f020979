namespace DeviceProtocol2;

// One independent query result.
internal readonly record struct ReadResult(
  DeviceRecord Device,
  bool Success,
  BatteryStatus2 Frame,
  byte[] Response,
  byte[] ChargingResponse,
  bool HasChargingState,
  int AttemptCount,
  string Error);
