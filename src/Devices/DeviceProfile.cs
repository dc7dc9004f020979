namespace Devices;

/// <summary>
/// Describes a supported model. Protocol defaults to the first ProtocolKind value when it is not
/// given.
/// </summary>
internal sealed record DeviceProfile(
    string ModelKey,
    string DisplayName,
    ushort VendorId,
    ushort ProductId,
    string ProductName,
    int? Manufacturer,
    int? Product,
    ProtocolKind Protocol = default);
