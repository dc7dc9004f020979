/*
 * Declares device profile contracts and enums. HidDeviceBase writes and reads whole byte arrays
 * asynchronously with optional cancellation and async disposal. IReportChannel works
 * synchronously: it writes a length-bounded part of a buffer, reads a feature report as a new
 * array, and reads input into a caller buffer with a millisecond timeout. The enums name roles,
 * power states, connection stages, polling rates and lighting effects.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceProfiles
{
    public interface HidDeviceBase : IAsyncDisposable
    {
        Task WriteAsync(byte[] data, CancellationToken cancellationToken = default);
        Task<byte[]> ReadAsync(CancellationToken cancellationToken = default);
    }
    public enum DeviceRole
    {
        Mouse = 0,
        Dock = 1,
        Keyboard = 2,
        Trackball = 3,
    }
    public enum PowerState
    {
        Unknown = 0,
        Awake = 1,
        Asleep = 2,
        Available = 3,
        Failing = 4,
        NotApplicable = 5,
        MouseConnected = 6,
        OnBattery = 7,
        OnCharger = 8,
    }
    internal interface IReportChannel : IDisposable
    {
        void WriteReport(byte[] buffer, int length, CancellationToken cancellationToken);
        byte[] ReadFeatureReport();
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
    /// Each value is the rate in hertz, so (int)Hz8000 gives 8000 directly.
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
        Static = 0,
        Breathing = 1,
        Spectrum = 2,
        Wave = 3,
    }
    internal enum DeviceRole2
    {
        Unknown = 0,
        Default = 1,
        Extended = 2,
        RoleA = 3,
        RoleB = 4,
        RoleC = 5,
        RoleD = 6,
    }
}
