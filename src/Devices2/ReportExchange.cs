/*
 * Pairs a send report with its expected reply, building outgoing buffers and measuring how many
 * payload bytes a received buffer carries, matched by its first byte.
 */
using System;
using System.Collections.Generic;

namespace Devices2;

sealed record ReportExchange(
    HidReport Send,
    HidReport Receive,
    bool Feature,
    int PayloadOffset,
    int ReceiveOffset,
    int BragiHeaderLength = 2,
    IReadOnlyList<HidReport>? InputReports = null)
{
    internal int GetReceiveLength(ReadOnlySpan<byte> received)
    {
        if (received.IsEmpty)
            return 0;

        if (InputReports is null)
        {
            if (received[0] != Receive.Id)
                return 0;
            // Clamps to the report length, then drops the offset; e.g. length 64, offset 2, 70
            // bytes received gives 62.
            return Math.Max(0, Math.Min(received.Length, Receive.Length) - ReceiveOffset);
        }

        foreach (var rep in InputReports)
        {
            if (received[0] == rep.Id)
                return Math.Max(0, Math.Min(received.Length, rep.Length) - ReceiveOffset);
        }

        return 0;
    }

    internal byte[] BuildSendReport(ReadOnlySpan<byte> payload)
    {
        var send = new byte[Send.Length];

        send[0] = Send.Id;
        // Payload is copied at PayloadOffset; any bytes left after it stay zero.
        if (payload.Length + PayloadOffset > send.Length)
            throw new ArgumentException("Payload too large for selected report");
        payload.CopyTo(send.AsSpan(PayloadOffset));
        return send;
    }
}
