using System;
using System.Threading;
using System.Threading.Tasks;

namespace Devices2
{
    /// <summary>
    /// IsRunning reports whether the background loop is active. Disposing it stops that loop.
    /// </summary>
    internal interface IBackgroundReader : IDisposable
    {
        bool IsRunning { get; }
    }
    internal enum ReadStage
    {
        Idle = 0,
        Requesting = 1,
        Waiting = 2,
        Reading = 3,
        Done = 4,
        Failed = 5,
    }
    internal enum DeviceFamilies
    {
        Unknown = 0,
        Headset = 1,
        Speaker = 2,
    }
    internal enum BatteryKind
    {
        Single = 0,
        Dual = 1,
    }
    internal interface IRequestChannel : IDisposable
    {
        /// <summary>
        /// The timeout comes from a delegate, so it can be re-evaluated per exchange.
        /// </summary>
        byte[] Exchange(byte[] request, Func<int> getTimeout, CancellationToken cancellationToken);
    }
    internal enum ProtocolKind
    {
        Unknown = 0,
        V1 = 1,
        V2 = 2,
        V3 = 3,
    }
    internal enum ReportKind
    {
        Input = 0,
        Output = 1,
        Feature = 2,
    }
    internal enum ChannelState
    {
        Closed = 0,
        Open = 1,
        Faulted = 2,
    }
    /// <summary>
    /// Async send and receive pair. Each response must be awaited after its request.
    /// </summary>
    internal interface BoseTransport : IDisposable
    {
        Task SendAsync(byte[] data, CancellationToken cancellationToken);
        Task<byte[]> ReceiveAsync(CancellationToken cancellationToken);
    }
}
