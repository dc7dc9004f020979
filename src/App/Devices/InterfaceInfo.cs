/*
 * Holds one HID interface of a device: its wire kind, the input report lengths keyed by report ID
 * and an optional slot output length. It also checks whether a device's report sizes match one
 * fixed layout.
 */
using HidSharp;
using UsbCapture;

namespace App.Devices;

internal sealed record InterfaceInfo(
    HidDevice Device,
    WireKind Wire,
    IReadOnlyDictionary<byte, int> InputLengths,
    int SlotOutputLength = 0
)
{
    private const uint ConfigurationUsage = 0xffc10001;
    private const uint ReceiverUsage = 0x008c0001;
    private const uint TrackballUsage = 0xff0a0001;
    private const uint RawHidUsage = 0xff600061;
    internal const byte ReportIdCheck = 0xb5;
    private const int MinimumReportLength = 21;

    /// <summary>
    /// Needs 64-byte input and output buffers, 504 bits for input report 180 and output report 179,
    /// and, only when requireSlots is set, at least 160 output bits for ReportIdCheck; a missing
    /// report ID reads as 0 and fails.
    /// </summary>
    private static bool HasModernReportShape(ReportReader.ReportData data, bool requireSlots)
    {
        return data.InputBufferLength == 64
            && data.OutputBufferLength == 64
            && data.InputBits.GetValueOrDefault((byte)180) == 504
            && data.OutputBits.GetValueOrDefault((byte)179) == 504
            && (!requireSlots || data.OutputBits.GetValueOrDefault(ReportIdCheck) >= 160);
    }
}
