/*
 * Declares an immutable per-model device description whose optional settings default to report ID
 * 6, false flags and null values.
 */
namespace DeviceProtocol2;

internal sealed record DeviceProfile2(
    DeviceFamily Family,
    string ModelKey,
    bool IsWireless,
    byte UsbReportId = 6,
    bool PreserveG75E4 = false,
    bool NumberedHeadset65 = false,
    int? MinimumReceiverFirmware = null,
    ushort? ExpectedTrueProductId = null,
    bool RecheckMouseIdentityOnNotification = false);
