/*
 * Declares the second protocol layer's contracts. IDeviceTransport lists candidate DeviceRecord
 * entries and tries a ControlRequest on one, giving back response bytes and an error string
 * through out parameters. IHidChannel and DeviceBase wrap a raw channel and an openable device
 * with report writes, timed reads and feature reports, while IClock supplies UTC time and an
 * awaitable delay. The enums name variants, connection kinds, families, read modes and report
 * directions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceProtocol2
{
    internal interface IDeviceTransport
    {
        IReadOnlyList<DeviceRecord> EnumerateCandidates();
        /// <summary>
        /// C# requires both out parameters to be assigned before any implementation returns,
        /// whatever the bool result.
        /// </summary>
        bool TryRead(DeviceRecord device, ControlRequest request, out byte[] response, out string error);
    }
    internal enum DeviceVariant
    {
        Unknown = 0,
        Wired = 1,
        Dongle = 2,
        Primary = 3,
    }
    internal enum ConnectionKind
    {
        A = 0,
        a = 1,
        B = 2,
        Mouse = 3,
        Headset = 4,
    }
    internal enum DeviceFamily
    {
        A = 0,
        a = 1,
        B = 2,
        b = 3,
        C = 4,
        c = 5,
        E = 6,
        e = 7,
        Dongle = 8,
        UsbDirect = 9,
        Headset = 10,
    }
    internal interface IClock
    {
        DateTimeOffset UtcNow { get; }
        Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
    }
    internal interface IHidChannel : IDisposable
    {
        int Read2(byte[] buffer, int timeoutMs);
        void Write(byte[] buffer, int length);
        void ReadFeature(byte[] buffer);
    }
    internal enum ReadMode
    {
        Blocking = 0,
        NonBlocking = 1,
    }
    internal enum ReportDirection
    {
        Input = 0,
        Output = 1,
        Feature = 2,
    }
    internal interface DeviceBase : IDisposable
    {
        string Path { get; }
        string PhysicalKey { get; }
        int VendorId { get; }
        int ProductId { get; }
        string ProductName { get; }
        IReadOnlyList<HidReport> Reports { get; }
        bool IsOpen { get; }
        bool Open();
        void Write3(byte[] buffer);
        int Read4(byte[] buffer, int timeoutMs);
        bool SetFeatureReport(byte[] buffer);
        bool GetFeatureReport(byte[] buffer);
        void Close();
    }
}
