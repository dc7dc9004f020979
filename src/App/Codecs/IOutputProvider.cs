/*
 * Processes input bytes and produces output within a timeout, and exposes the output length.
 */
namespace App.Codecs;

internal interface IOutputProvider
{
    int OutputLength { get; }
    void Process(byte[] data);
    byte[] Produce(int timeout);
}
