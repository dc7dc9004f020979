using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace HidBatteryProviders;

/// <summary>
/// Raw HID file I/O on an interface path: CreateFile, WriteFile for interrupt output reports and
/// hid.dll for input and output reports over the control pipe. Every failure throws
/// Win32Exception with the system error.
/// </summary>
internal static class HidFileIo
{
    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    private const uint ShareReadWrite = 3, OpenExisting = 3;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint mode, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle handle, byte[] buffer, int length, out int written, nint overlapped);

    [DllImport("hid.dll", SetLastError = true)]
    private static extern bool HidD_GetInputReport(SafeFileHandle handle, byte[] buffer, int length);

    [DllImport("hid.dll", SetLastError = true)]
    private static extern bool HidD_SetOutputReport(SafeFileHandle handle, byte[] buffer, int length);

    /// <summary>Opens the interface for reading and writing.</summary>
    internal static SafeFileHandle Open(string path)
    {
        var handle = CreateFileW(path, GenericRead | GenericWrite, ShareReadWrite, 0, OpenExisting, 0, 0);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error, "HID interface could not be opened: " + path);
        }

        return handle;
    }

    internal static SafeFileHandle OpenDevice(string path) => Open(path);

    /// <summary>
    /// Tries read/write, then read-only, then no access (enough for control-pipe reports). opened
    /// is false, and the handle invalid, when all three fail.
    /// </summary>
    internal static SafeFileHandle OpenWithFallback(string path, out string accessMode, out bool opened)
    {
        foreach (var (access, mode) in new[] { (GenericRead | GenericWrite, "read/write"), (GenericRead, "read-only"), (0u, "no access") })
        {
            var handle = CreateFileW(path, access, ShareReadWrite, 0, OpenExisting, 0, 0);
            if (!handle.IsInvalid)
            {
                accessMode = mode;
                opened = true;
                return handle;
            }

            handle.Dispose();
        }

        accessMode = "none";
        opened = false;
        return new SafeFileHandle(0, true);
    }

    /// <summary>Writes one output report (report id first) on the interrupt pipe.</summary>
    internal static void WriteReport(SafeFileHandle handle, byte[] report)
    {
        if (!WriteFile(handle, report, report.Length, out _, 0))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    /// <summary>Sends one output report over the control pipe.</summary>
    internal static void SendReport(SafeFileHandle handle, byte[] report)
    {
        if (!HidD_SetOutputReport(handle, report, report.Length))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    /// <summary>Fills report with the input report whose id is in report[0].</summary>
    internal static void GetInputReport(SafeFileHandle handle, byte[] report)
    {
        if (!HidD_GetInputReport(handle, report, report.Length))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
