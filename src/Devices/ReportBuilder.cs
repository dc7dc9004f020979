/*
 * Builds zero-padded output buffers of at least 64 bytes, with the query buffer starting from a
 * fixed seven-byte prefix. SampleCollector also uses MaxReadChunk as its per-read timeout cap and
 * ReportIdIndex as the position of the status byte.
 */
using HidSharp.Reports;

namespace Devices;

internal static class ReportBuilder
{
    public const int ProductIdPrimary = 0x258A;
    public const ushort ProductIdSecondary = 0x2035;
    public const ushort ProductIdTertiary = 0x201B;
    public const int MinBufferLength = 64;
    public const int MaxReadChunk = 250;
    public const int SampleWindowMs = 3000;
    public const int ReadRetryLimit = 50;
    public const int StartIndex = 0;
    public const int ReportIdIndex = 2;
    public const int SizeOffset = 3;
    public const int MaxRetries = 5;
    public const int ChunkLimit = 6;
    public const int LayoutCode = 7;
    public const byte CommandHeader = 0xA1;
    public const byte CommandSubtype = 0x02;
    public const byte CommandSuffix = 0x83;
    public const byte PaddingByte = 0x00;
    public const byte ReadyFlag = 0x01;

    public static ReadOnlySpan<byte> QueryPrefix =>
        [0x00, 0x00, 0x00, CommandSubtype, 0x02, 0x00, CommandSuffix];

    public static byte[] CreateQueryBuffer(int outputReportLength)
    {
        // Short report lengths are padded up to MinBufferLength and longer ones are kept, so 33
        // gives 64 and 65 gives 65; bytes after the prefix stay zero.
        var paddedLength = Math.Max(MinBufferLength, outputReportLength);
        var buffer = new byte[paddedLength];
        QueryPrefix.CopyTo(buffer);
        return buffer;
    }

    public static byte[] CreateHeaderBuffer(int outputReportLength)
    {
        var paddedLength = Math.Max(MinBufferLength, outputReportLength);
        var buffer = new byte[paddedLength];
        // Only the first byte is taken from the prefix, and every other byte stays zero.
        buffer[0] = QueryPrefix[0];
        return buffer;
    }
}
