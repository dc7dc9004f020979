/*
 * Immutable description of a HID report: its direction, report ID and length.
 */
namespace DeviceProtocol2;

internal sealed record HidReport(
    ReportDirection Direction,
    byte ReportId,
    int Length);
