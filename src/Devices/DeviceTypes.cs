using System;
using System.Collections.Generic;
using System.Threading;

namespace Devices
{
    internal enum DeviceKind
    {
        Input = 0,
        Output = 1,
        Feature = 2,
        FeatureReport = 3,
        a = 4,
        B = 5,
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
        Standard = 0,
        Legacy = 1,
        Extended = 2,
        Alternate = 3,
        VendorHid = 4,
        Primary = 5,
        Secondary = 6,
        LenovoOriginal = 7,
        LenovoDuckyOneX = 8,
        LenovoF6Js = 9,
    }
}
