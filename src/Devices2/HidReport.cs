/*
 * Describes one HID report by its kind, identifier and byte length.
 */
namespace Devices2;

readonly record struct HidReport(ReportKind Kind, byte Id, int Length);
