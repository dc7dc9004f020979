/*
 * Disposable session with a request length, timed chunk send and receive, and feature reads by
 * report id.
 */
using System;

#nullable enable

namespace App.Aula;

internal interface IResponseSession : IDisposable
{
    int RequestLength { get; }

    void SendChunk(byte[] data, int timeout);

    byte[]? ReceiveChunk(int timeout);

    byte[]? ReadFeature(byte reportId);
}
