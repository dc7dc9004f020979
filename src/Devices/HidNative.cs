/*
 * Sends one HID output report to a device path through Win32. It opens the device, pushes the
 * buffer with HidD_SetOutputReport and closes the handle, turning each failure into a
 * Win32Exception that carries the last error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Core;
using Localization;
using Microsoft.Win32.SafeHandles;

namespace Devices;

internal static class HidNative
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        nint securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        nint templateFile
    );

    [DllImport("hid.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_SetOutputReport(
        SafeFileHandle hidDeviceObject,
        byte[] buffer,
        int bufferLength
    );

    public static void WriteOutputReport(string devicePath, byte[] outputReport, CancellationToken cancellationToken)
    {
        // Cancellation and the PauseGate check run before opening and again before sending, so a
        // stop requested while the open call runs still prevents the write.
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        // Opens an existing device for read and write with shared read and write; the using
        // declaration disposes the handle on every exit, including the throws below.
        using var handle = CreateFile(
            devicePath,
            0xC0000000,
            0x00000003,
            0,
            3,
            0,
            0
        );

        if (handle.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), StringTable.OpenDeviceFailed());
        }

        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        if (!HidD_SetOutputReport(handle, outputReport, outputReport.Length))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), StringTable.SetOutputReportFailed());
        }
    }
}
