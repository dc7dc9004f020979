/*
 * Immutable value holding one decoded status record's model id and raw readings.
 */
namespace UsbCapture;

internal readonly record struct BatteryStatusPacket(
    ushort ModelId,
    int LeftRaw,
    int RightRaw,
    int CaseRaw,
    int ChargeStatusRaw,
    bool IsFlipped);
