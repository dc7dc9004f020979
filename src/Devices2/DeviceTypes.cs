/*
 * Declares background-reader and request-channel contracts plus stage, family, battery, protocol,
 * report and channel-state enums. IRequestChannel trades one request for a reply, with the timeout
 * supplied by a function; BoseTransport sends and receives byte arrays asynchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Devices2
{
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
        Standard = 0,
        Legacy = 1,
        Alternate = 2,
        Bragi = 3,
        StatusReport = 4,
        SteppedLevel = 5,
        Marquee = 6,
        Streaming = 7,
    }
    internal enum BatteryKind
    {
        Level = 0,
        Percent = 1,
    }
    internal interface IRequestChannel : IDisposable
    {
        /// <summary>
        /// The timeout arrives as a Func&lt;int&gt;, so its value is whatever the delegate returns
        /// when the implementation calls it, not a number fixed at the call.
        /// </summary>
        byte[] Exchange(byte[] request, Func<int> getTimeout, CancellationToken cancellationToken);
    }
    internal enum ProtocolKind
    {
        A = 0,
        a = 1,
        B = 2,
        b = 3,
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
    internal interface BoseTransport : IDisposable
    {
        Task SendAsync(byte[] data, CancellationToken cancellationToken);
        Task<byte[]> ReceiveAsync(CancellationToken cancellationToken);
    }
}
