using System;

namespace BatteryProtocol
{
    /// <summary>
    /// Names who holds the device lease, device matching or battery polling, so the two do not use
    /// it concurrently.
    /// </summary>
    internal enum LeaseOwner
    {
        DeviceMatching = 0,
        BatteryPolling = 1,
    }
    internal interface IProbe : IDisposable
    {
        void SetFeatureReport(byte[] buffer);
        /// <summary>
        /// Returns the number of bytes written into buffer.
        /// </summary>
        int GetFeatureReport(byte[] buffer);
    }
    internal enum ReportKind
    {
        Input = 0,
        Feature = 1,
    }
    internal enum DeviceType2
    {
        Unknown = 0,
        Headset = 1,
        Earbuds = 2,
    }
    internal enum ReportFormat
    {
        Short = 0,
        Long = 1,
    }
    public enum MatchKind
    {
        None = 0,
        Partial = 1,
        Exact = 2,
    }
    public enum DeviceKind
    {
        Unknown = 0,
        Mouse = 1,
        Earbuds = 2,
    }
    /// <summary>
    /// Probing stages, ending in either Succeeded or Failed.
    /// </summary>
    internal enum DeviceProbing
    {
        Idle = 0,
        Enumerating = 1,
        Opening = 2,
        Probing = 3,
        Writing = 4,
        Reading = 5,
        Parsing = 6,
        Retrying = 7,
        Succeeded = 8,
        Failed = 9,
    }
    internal enum MouseProtocol
    {
        Legacy = 0,
        Current = 1,
    }
    internal enum ProfileKind
    {
        Default = 0,
        Mouse = 1,
        Earbuds = 2,
    }
    internal enum QueryKind
    {
        Battery = 0,
        Charging = 1,
    }
}
