/*
 * Declares the battery protocol's shared values and two byte-moving contracts, with no behaviour
 * of its own: every member is an enum or an interface. DeviceConnection sends and fetches feature
 * reports asynchronously and is itself disposed asynchronously. ProcessDeviceStateMachine sends
 * bytes either tagged with a StatusLoopStateMachine value or untagged, and is disposed
 * synchronously. The enums name packet layouts, device families, polling rates, transports, read
 * outcomes and report kinds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace App.Battery.Protocol
{
    internal enum PacketLayout
    {
        Unknown = 0,
        Short = 1,
        Long = 2,
        Extended = 3,
        Compact = 4,
        Standard = 5,
        Legacy = 6,
        Wireless = 7,
        Wired = 8,
        Custom = 9,
    }
    internal enum DeviceFamily
    {
        Unknown = 0,
        Legacy = 1,
        Alpha = 2,
        Beta = 3,
        Gamma = 4,
        Delta = 5,
        Epsilon = 6,
        Zeta = 7,
        Eta = 8,
        Theta = 9,
        Mars = 10,
        Unlisted = 11,
    }
    /// <summary>
    /// Each value is the rate in hertz, so a cast gives the number directly: (int)Hz500 is 500.
    /// </summary>
    public enum PollingRate2
    {
        Hz125 = 125,
        Hz500 = 500,
        Hz1000 = 1000,
    }
    internal enum TransportKind
    {
        Unknown = 0,
        Wired = 1,
        Wireless = 2,
    }
    /// <summary>
    /// Unknown is -1 so that Success can be 0, which makes a default ReadOutcome read as Success
    /// rather than Unknown.
    /// </summary>
    internal enum ReadOutcome
    {
        Unknown = -1,
        Success = 0,
        Timeout = 1,
        Busy = 2,
        Invalid = 3,
        Unsupported = 4,
        Failed = 5,
    }
    /// <summary>
    /// Both calls take an optional token that defaults to none, and disposal is asynchronous, so
    /// holders release it with await using.
    /// </summary>
    public interface DeviceConnection : IAsyncDisposable
    {
        Task SendFeatureReportAsync(byte[] data, CancellationToken cancellationToken = default);
        Task<byte[]> GetFeatureReportAsync(CancellationToken cancellationToken = default);
    }
    public enum CobraLightingEffect
    {
        StaticColor = 1,
        Spectrum = 8,
    }
    internal enum StatusLoopStateMachine
    {
        Request = 0,
        Response = 1,
    }
    /// <summary>
    /// Unknown sits last at 7, so a default ReportKind is Input, not Unknown.
    /// </summary>
    internal enum ReportKind
    {
        Input = 0,
        Output = 1,
        Feature = 2,
        Vendor = 3,
        Sh = 4,
        Sa = 5,
        Mh = 6,
        Unknown = 7,
    }
    internal interface ProcessDeviceStateMachine : IDisposable
    {
        void Send(StatusLoopStateMachine kind, byte[] data);
        void Send(byte[] data);
    }
    /// <summary>
    /// Rapoo device family of an endpoint (EndpointRegistry in DeviceProtocol2).
    /// </summary>
    internal enum ReadBatteryStateMachine
    {
        /// <summary>
        /// Values run 0 to 15 in pairs, each lowercase letter even and its uppercase twin one
        /// higher, e.g. c = 4 and C = 5.
        /// </summary>
        a = 0,
        A = 1,
        b = 2,
        B = 3,
        c = 4,
        C = 5,
        d = 6,
        D = 7,
        e = 8,
        E = 9,
        f = 10,
        F = 11,
        g = 12,
        G = 13,
        h = 14,
        H = 15,
    }
}
