/*
 * Disposable session that opens, sends bytes, and receives with timeout and cancellation.
 */
using System;
using System.Threading;

#nullable enable

namespace App.Aula;

internal interface IRequestSession : IDisposable
{
    void Open();

    void Send(byte[] data);

    byte[]? Receive(int timeoutMs, CancellationToken cancellationToken);
}
