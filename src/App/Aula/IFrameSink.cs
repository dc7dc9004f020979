/*
 * Accepts byte frames through Deliver and returns one, or null, from Collect.
 */
#nullable enable

namespace App.Aula;

internal interface IFrameSink
{
    void Deliver(byte[] data);

    byte[]? Collect();
}
