namespace DeviceProtocol2;

// Interface Path and Device Instance ID are Windows PnP endpoint values.
internal sealed record DeviceRecord(
  string PhysicalKey,
  string DeviceId,
  string InterfacePath,
  string InstanceId)
{
  /// <summary>
  /// Records built without an explicit Model fall back to AlphaPro, so the default decides protocol
  /// handling.
  /// </summary>
  public DeviceModel2 Model { get; init; } = DeviceRegistry.AlphaPro;
}
