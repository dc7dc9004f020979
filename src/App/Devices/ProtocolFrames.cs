/*
 * Holds fixed protocol values and builds the outgoing query report, a zeroed buffer whose first
 * two bytes are the query prefix.
 */
using System;

namespace App.Devices;

internal static class ProtocolFrames
{
    public const int ReportMagic = 13869;
    public const ushort ControlMagic = 53511;
    public const int MinFrameSize = 64;
    public const int MaxFrameSize = 250;
    public const int ResponseTimeoutMs = 3000;
    public const int RetryLimit = 50;
    public const int ShortTimeoutMs = 20;
    public const int ExtendedFrameLength = 21;
    public const byte FlagSet = 0x80;
    public const byte FlagMask = 0x7f;

    public static ReadOnlySpan<byte> QueryPrefix => [0xb3, 0x06];
    public static ReadOnlySpan<byte> ResponseHeader => [0xb4, 0x06];

    public static byte[] BuildQueryFrame(int reportSize)
    {
        // Short sizes are padded up to MinFrameSize: a reportSize of 20 yields 64 bytes, and 100
        // yields 100.
        var size = Math.Max(MinFrameSize, reportSize);
        var report = new byte[size];
        // Only the first two bytes are written; every other byte stays zero.
        QueryPrefix.CopyTo(report.AsSpan());
        return report;
    }
}
