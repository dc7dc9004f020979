using System;
using System.Collections.Generic;
using System.Threading;

namespace Devices
{
    internal enum DeviceKind
    {
        Unknown = 0,
        Mouse = 1,
        Keyboard = 2,
    }
    internal interface ITimeSource
    {
        long Milliseconds { get; }
        void Delay(int milliseconds, CancellationToken cancellationToken);
    }
    /// <summary>
    /// Physical device handle. Call Open before issuing reports. ReadReport returns the byte count
    /// within timeoutMs.
    /// </summary>
    internal interface PhysicalDevice : IDisposable
    {
        string Path { get; }
        string PhysicalKey { get; }
        int VendorId { get; }
        int ProductId { get; }
        IReadOnlyList<DeviceRecord2> Reports { get; }
        void Open();
        void SendFeatureReport(byte[] buffer);
        void GetFeatureReport(byte[] buffer);
        void WriteReport(byte[] buffer);
        int ReadReport(byte[] buffer, int timeoutMs);
    }
    internal enum ProtocolKind
    {
        Unknown = 0,
        Legacy = 1,
        Current = 2,
    }
}
