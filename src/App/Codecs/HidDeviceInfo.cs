/*
 * Immutable description of one HID device: identifiers, report IDs and lengths, plus a factory
 * that opens its stream.
 */
using System;

namespace App.Codecs
{
    internal sealed record HidDeviceInfo(
        string PhysicalKey,
        string Path,
        ushort Vid,
        ushort Pid,
        bool Rongyuan,
        byte OutputId,
        int OutputDataLength,
        byte InputId,
        Func<IStreamTransform> Open);
}
