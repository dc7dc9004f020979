using System;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceProfiles
{
    /// <summary>
    /// Asynchronous HID channel. Dispose it asynchronously to release the device.
    /// </summary>
    public interface HidDeviceBase : IAsyncDisposable
    {
        Task WriteAsync(byte[] data, CancellationToken cancellationToken = default);
        Task<byte[]> ReadAsync(CancellationToken cancellationToken = default);
    }
    public enum DeviceRole
    {
        Primary = 0,
        Secondary = 1,
    }
    public enum PowerState
    {
        Unknown = 0,
        Awake = 1,
        Sleeping = 2,
    }
    internal interface IReportChannel : IDisposable
    {
        void WriteReport(byte[] buffer, int length, CancellationToken cancellationToken);
        byte[] ReadFeatureReport();
        /// <summary>
        /// Returns the number of bytes read into the buffer within timeoutMs.
        /// </summary>
        int ReadReport(byte[] buffer, int timeoutMs, CancellationToken cancellationToken);
    }
    internal enum ConnectionStage
    {
        Idle = 0,
        Opening = 1,
        Open = 2,
        Closing = 3,
        Closed = 4,
    }
    /// <summary>
    /// Values are the rates in hertz, so a member can be cast to int to get the rate directly.
    /// </summary>
    public enum PollingRate2
    {
        Hz125 = 125,
        Hz500 = 500,
        Hz1000 = 1000,
        Hz2000 = 2000,
        Hz4000 = 4000,
        Hz8000 = 8000,
    }
    public enum LightingEffect
    {
        Off = 0,
        Static = 1,
        Breathing = 2,
        Wave = 3,
    }
    internal enum DeviceRole2
    {
        Unknown = 0,
        Mouse = 1,
        Keyboard = 2,
        Headset = 3,
        Gamepad = 4,
        Receiver = 5,
        Other = 6,
    }
}
