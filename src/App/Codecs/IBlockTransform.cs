/*
 * Disposable contract for writing blocks, building a block from a byte and length, and timed
 * reads.
 */
using System;

namespace App.Codecs;

internal interface IBlockTransform : IDisposable
{
    void WriteBlock(byte[] data);

    byte[] TransformBlock(byte value, int length);

    byte[] ReadBlock(int timeout);
}
