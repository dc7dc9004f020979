using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceProtocol2
{
    /// <summary>
    /// Transfer reports failure through its return value and an error string instead of throwing.
    /// </summary>
    internal interface IDeviceTransport
    {
        IReadOnlyList<DeviceRecord> GetDevices();
        /// <summary>
        /// When this returns false, check error. The response is meaningful only on success.
        /// </summary>
        bool TryTransfer(DeviceRecord device, ControlRequest request, out byte[] response, out string error);
    }
    internal enum DeviceVariant
    {
        Standard = 0,
        Pro = 1,
        Mini = 2,
    }
    internal enum ConnectionKind
    {
        Unknown = 0,
        Wired = 1,
        Wireless = 2,
    }
    internal enum DeviceFamily
    {
        Unknown = 0,
        Generic = 1,
        Mouse = 2,
        Keyboard = 3,
        Headset = 4,
        Gamepad = 5,
        Dongle = 6,
        UsbDirect = 7,
        Speaker = 8,
        Other = 9,
    }
    internal interface IClock
    {
        DateTimeOffset UtcNow { get; }
        Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
    }
    /// <summary>
    /// Read2 returns the number of bytes read within timeoutMs. Write sends only the first length
    /// bytes of buffer.
    /// </summary>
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
    /// <summary>
    /// Open returns false on failure, and the feature report calls likewise return success as bool.
    /// Check IsOpen before reading or writing.
    /// </summary>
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
