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
        Mouse = 1,
        Keyboard = 2,
        Headset = 3,
        Mousepad = 4,
        Dock = 5,
        Receiver = 6,
        Speaker = 7,
        Microphone = 8,
        Controller = 9,
    }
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
    /// Unknown is -1 so that zero stays the success value.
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
    /// Feature-report connection. Dispose it asynchronously.
    /// </summary>
    public interface DeviceConnection : IAsyncDisposable
    {
        Task SendFeatureReportAsync(byte[] data, CancellationToken cancellationToken = default);
        Task<byte[]> GetFeatureReportAsync(CancellationToken cancellationToken = default);
    }
    /// <summary>
    /// Explicit value 8 matches the effect code the device expects.
    /// </summary>
    public enum CobraLightingEffect
    {
        Spectrum = 8,
    }
    internal enum StatusLoopStateMachine
    {
        Request = 0,
        Response = 1,
    }
    internal enum ReportKind
    {
        Input = 0,
        Output = 1,
        Feature = 2,
        Vendor = 3,
    }
    /// <summary>
    /// Sends with or without a loop-stage tag.
    /// </summary>
    internal interface ProcessDeviceStateMachine : IDisposable
    {
        void Send(StatusLoopStateMachine kind, byte[] data);
        void Send(byte[] data);
    }
    /// <summary>
    /// Battery read sequence. The level is read before the charge query, and both are published
    /// before closing.
    /// </summary>
    internal enum ReadBatteryStateMachine
    {
        Idle = 0,
        Opening = 1,
        Opened = 2,
        SendingQuery = 3,
        AwaitingQuery = 4,
        ReadingLevel = 5,
        LevelRead = 6,
        SendingCharge = 7,
        AwaitingCharge = 8,
        ReadingCharge = 9,
        ChargeRead = 10,
        Publishing = 11,
        Closing = 12,
        Completed = 13,
        Failed = 14,
    }
}
