/*
 * Maps a byte buffer and a command byte to a result or null, with cancellation.
 */
using System.Threading;

#nullable enable

namespace Localization2;

internal interface IByteProcessor
{
    byte[]? Transform(byte[] data, byte command, CancellationToken cancellationToken);
}
