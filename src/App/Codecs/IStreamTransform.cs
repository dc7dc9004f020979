/*
 * Disposable chunk contract: write or append chunks, read with a timeout, and finish to one
 * buffer.
 */
using System;

namespace App.Codecs;

internal interface IStreamTransform : IDisposable
{
    void WriteChunk(byte[] data);

    byte[] Finish();

    void AppendChunk(byte[] data);

    byte[] ReadChunk(int timeout);
}
