namespace DeviceProfiles;

/// Revisioned power state with the time of its last change.
public sealed record StateSnapshot(PowerState State, long Revision, long ChangedAt);

public sealed record DeviceIdentity2(
    string PhysicalKey, DeviceRole Role, ushort ModelPid, long Generation);
