using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Devices2;
using Microsoft.Win32.SafeHandles;

namespace HidBattery;

/// <summary>Writes one 0x08 request over the HID control path and reads back the 0x08 response.</summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsHidDevice : IRequestChannel, IDisposable
{
    /// <summary>
    /// IOCTL codes for setting and getting a HID feature report on the control path.
    /// </summary>
    private const uint IoctlSet = 0x000B0191, IoctlGet = 0x000B0192;
    private const int ErrorIoPending = 997;
    private readonly SafeFileHandle _handle;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security,
        uint mode, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static unsafe extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte* input, int inputLength,
        byte* output, int outputLength, out int written, NativeOverlapped* overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static unsafe extern bool GetOverlappedResult(SafeFileHandle handle, NativeOverlapped* overlapped,
        out int written, bool wait);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static unsafe extern bool CancelIoEx(SafeFileHandle handle, NativeOverlapped* overlapped);

    internal WindowsHidDevice(string path)
    {
        // Read/write access with read and write sharing, open-existing, overlapped I/O. Overlapped
        // I/O is why TransferReport has to handle ERROR_IO_PENDING.
        _handle = CreateFileW(path, 0xC0000000, 3, 0, 3, 0x40000000, 0);
        if (_handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            // Read the error before disposing, so the last-error value is not overwritten.
            _handle.Dispose();
            throw new Win32Exception(error, "Dell 2.4G HID control path is unavailable: " + path);
        }
    }

    /// <summary>
    /// Sends the request, then reads the reply into a fresh buffer whose first byte is set to
    /// report ID 0x08, which selects the report to fetch. The result is cut to the byte count that
    /// was actually returned.
    /// </summary>
    public byte[] Exchange(byte[] request, Func<int> generation, CancellationToken cancellationToken)
    {
        ReportProbe.CheckCancellation(cancellationToken);
        TransferReport(IoctlSet, request, generation, cancellationToken);
        var request8 = new byte[Protocol2.ReportLength];
        request8[0] = Protocol2.FeatureReportId;
        var length = TransferReport(IoctlGet, request8, generation, cancellationToken);
        return request8[..length];
    }

    /// <summary>
    /// Issues one overlapped IOCTL with the buffer as both input and output and returns the byte
    /// count it gave. A pending request is waited on for the caller's timeout; on timeout or
    /// cancellation it is cancelled and waited out before the buffer is released, and a request
    /// that still completed keeps its result.
    /// </summary>
    private unsafe int TransferReport(uint code, byte[] buffer, Func<int> generation, CancellationToken cancellationToken)
    {
        using var done = new ManualResetEvent(false);
        var overlapped = new NativeOverlapped { EventHandle = done.SafeWaitHandle.DangerousGetHandle() };
        fixed (byte* data = buffer)
        {
            if (DeviceIoControl(_handle, code, data, buffer.Length, data, buffer.Length, out var written, &overlapped))
                return written;
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorIoPending)
                throw new Win32Exception(error);
            var signalled = WaitHandle.WaitAny([done, cancellationToken.WaitHandle], generation()) == 0;
            if (!signalled)
                CancelIoEx(_handle, &overlapped);
            if (GetOverlappedResult(_handle, &overlapped, out written, true))
                return written;
            error = Marshal.GetLastWin32Error();
            ReportProbe.CheckCancellation(cancellationToken);
            throw signalled ? new Win32Exception(error) : new TimeoutException();
        }
    }

    public void Dispose() => _handle.Dispose();
}
