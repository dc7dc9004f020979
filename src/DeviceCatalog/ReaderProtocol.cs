using System;

namespace DeviceCatalog;

/// <summary>
/// The report shape, battery request and reply prefix of the Classic2 family. None of them is in
/// the tree, so no report matches, no Classic2 device gets a layout and it is never queried.
/// </summary>
internal static class ReaderProtocol
{
    internal static bool IsValidHeader(bool usesIds, int reportId, int length, bool output) => false;

    internal static byte[] BuildPacket(bool usesIds) => throw new NotSupportedException();

    internal static bool HasValidPrefix(byte[] data, bool usesIds) => false;
}
