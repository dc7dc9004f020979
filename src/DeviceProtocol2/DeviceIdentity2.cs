/*
 * Holds a vendor and product id plus a USB-connection flag.
 */
namespace DeviceProtocol2;

internal readonly record struct DeviceIdentity2(
    ushort VendorId,
    ushort ProductId,
    bool IsUsb);
