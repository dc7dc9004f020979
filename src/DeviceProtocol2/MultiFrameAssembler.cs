/*
 * Appends 14 bytes from offset 5 of each accepted frame, taking the packet total from the first
 * frame's byte 2 and checking later frames against it. Rejected frames leave partial state intact,
 * so a caller must call Reset to restart.
 */
using System;
using System.Collections.Generic;
namespace DeviceProtocol2;

/// <summary>
/// 分割通知（種別0x05）を結合する。
/// byte[2]が総パケット数、byte[3]がパケット番号（0始まり連続）。
/// </summary>
internal sealed class MultiFrameAssembler
{
    private readonly List<byte> m_buffer = new();

    private int m_expectedPacket;

    private int m_expectedSequence;

    public void Reset()
    {
        m_buffer.Clear();
        m_expectedPacket = 0;
        m_expectedSequence = 0;
    }

    public bool Accept(ReadOnlySpan<byte> read, out byte[] payload)
    {
        payload = Array.Empty<byte>();
        if (!FrameCodec.IsFrameOfType(read, 5) || read[3] != m_expectedPacket || (m_expectedPacket != 0 && read[2] != m_expectedSequence))
        {
            return false;
        }
        m_expectedSequence = read[2];
        ReadOnlySpan<byte> chunk = read.Slice(5, 14);
        for (int i = 0; i < chunk.Length; i++)
        {
            byte item = chunk[i];
            m_buffer.Add(item);
        }
        m_expectedPacket++;
        // Example: with a total of 2, packets 0 and 1 release 28 bytes and reset the state.
        if (m_expectedPacket != m_expectedSequence)
        {
            return false;
        }
        payload = m_buffer.ToArray();
        Reset();
        return true;
    }
}
