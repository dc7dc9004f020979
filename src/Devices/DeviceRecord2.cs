/*
 * An immutable record pairing a device kind with a byte id and a length.
 */
namespace Devices;

internal sealed record DeviceRecord2(DeviceKind Kind, byte Id, int Length);
