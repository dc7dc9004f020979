namespace App.Devices;

/// <summary>
/// Report shape of one HID interface, as InterfaceInfo checks it: the buffer lengths and the bit
/// size of each input and output report by report ID.
/// </summary>
internal static class ReportReader
{
    internal sealed record ReportData(
        int InputBufferLength,
        int OutputBufferLength,
        IReadOnlyDictionary<byte, int> InputBits,
        IReadOnlyDictionary<byte, int> OutputBits);
}
