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
internal sealed partial class WindowsHidDevice : IReportTransport, IDisposable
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
    public byte[] ExchangeReport(byte[] request, Func<int> generation, CancellationToken cancellationToken)
    {
        ReportProbe.CheckCancellation(cancellationToken);
        TransferReport(IoctlSet, request, generation, cancellationToken);
        var request8 = new byte[Protocol2.ReportLength];
        request8[0] = Protocol2.FeatureReportId;
        var length = TransferReport(IoctlGet, request8, generation, cancellationToken);
        return request8[..length];
    }

    public void Dispose() => _handle.Dispose();
}
