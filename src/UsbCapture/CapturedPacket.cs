/*
 * Carries one captured packet's number, times, lengths and raw bytes, which can be set only during
 * initialization.
 */
using System;

namespace UsbCapture;

public sealed class CapturedPacket
{
    public int Number { get; init; }
    public DateTimeOffset Timestamp { get; init; }
    public double RelativeSeconds { get; init; }
    public int CapturedLength { get; init; }
    public int OriginalLength { get; init; }
    /// <summary>
    /// Holds an empty array rather than null when no initializer sets it.
    /// </summary>
    public byte[] PacketData { get; init; } = Array.Empty<byte>();
}
