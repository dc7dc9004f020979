/*
 * Holds the fixed values for the dongle battery query and builds its 20-byte request packet.
 * IsTargetDevice checks a product id against ProductCode alone, without using the device ids or
 * path fragments declared alongside it.
 */
namespace DeviceProtocol;
using System;
using Localization;
using Windows.Devices.Enumeration;
using EasyBluetooth.Services.Providers;

/// <summary>
/// Constants and helpers for the dongle battery query.
/// </summary>
internal static class BatteryProtocol3
{
    #region Constants

    public const int PrimaryDeviceId = 0x258A;
    public const int SecondaryDeviceId = 0x150; // 336
    public const int ProductCode = 591;
    public const string InterfaceMi01Path = "&mi_01";
    public const string Collection01Path = "&col01";

    /// <summary>
    /// BuildBatteryQuery uses this as the request length, so the request is a 20-byte array.
    /// </summary>
    public const int BatteryPacketLength = 0x14; // 20 bytes
    public const int PollIntervalMs = 0xFA; // 250
    public const int ConnectTimeoutMs = 0xFA0; // 4000
    public const int HeaderLength = 2;
    public const int PayloadOffset = 6;
    public const int StatusIndex = 7;

    public static ReadOnlySpan<byte> BatteryQueryPrefix => [0x13, 0x05, 0x01, 0x00];
    public static ReadOnlySpan<byte> FinalResponseHeader => [0x13, 0x0A, 0x01, 0x00, 0x04, 0x05];
    public const byte CommandCode = 0x00;
    public const byte BatteryCommand = 0x10;
    public const byte BatteryLevelFlag = 0x19;

    #endregion

    #region Helper Methods

    public static byte[] BuildBatteryQuery()
    {
        var buffer = new byte[BatteryPacketLength];
        // Copies the four prefix bytes into indexes 0 to 3; the new array starts zeroed, so
        // indexes 4 to 18 stay 0.
        BatteryQueryPrefix.CopyTo(buffer);
        // Index 19 is the last byte of the 20-byte packet; it receives 0x19, the same value as
        // BatteryLevelFlag.
        buffer[19] = 0x19;
        return buffer;
    }

    /// <summary>
    /// Returns true only when productId equals 591; any other value, including the two device ids
    /// above, returns false.
    /// </summary>
    public static bool IsTargetDevice(int productId) => productId is (ProductCode);
    #endregion
}
