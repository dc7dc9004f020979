/*
 * One enumerated HID interface; SyncDevices leaves out of probing any candidate whose
 * QueryCandidate is null.
 */
namespace Devices
{
    internal sealed record DeviceCandidate(
        string Path, string PhysicalKey, ushort VendorId, ushort ProductId, string? ProductName, DeviceEntry? QueryCandidate);
}
