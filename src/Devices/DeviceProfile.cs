namespace Devices;

/// <summary>
/// Describes a supported model. Protocol defaults to the first ProtocolKind value, and the USB
/// manufacturer and product string indexes to null, when they are not given.
/// </summary>
internal sealed record DeviceProfile(
    string ModelKey,
    string DisplayName,
    ushort VendorId,
    ushort ProductId,
    string ProductName,
    int? Manufacturer = null,
    int? Product = null,
    ProtocolKind Protocol = default);
