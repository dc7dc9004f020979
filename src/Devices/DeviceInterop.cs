namespace Devices;

/// <summary>
/// Open is deferred so the probe opens candidates one at a time, in its own order, inside its
/// budget.
/// </summary>
internal sealed record CandidateDevice(string Path, Func<OpenedDevice> Open);

/// <param name="prependId">Whether reports on this connection are framed with a leading 0x00 report ID.</param>
internal sealed class OpenedDevice(bool prependId, Action<byte[], int> write, Func<int, byte[]> read, Action dispose) : IDisposable
{
    private readonly Action dispose = dispose;

    public bool PrependId { get; } = prependId;

    public Action<byte[], int> Write { get; } = write;

    public Func<int, byte[]> Read { get; } = read;

    /// <summary>
    /// Disposal is whatever the creator supplied; for OpenDevice it closes the HID stream.
    /// </summary>
    public void Dispose() => dispose();
}

/// <summary>
/// Percent is 0..100 when parsed; a null Charging means the state byte was not recognised.
/// </summary>
internal sealed record ProbeResult(string Path, bool PrependId, int Percent, bool? Charging, byte RawState);
