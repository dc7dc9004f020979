using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DeviceProfiles
{
    /// <summary>
    /// Raw HID access through a file handle on the interface path (kernel32 CreateFile, hid.dll
    /// feature and input reports, interrupt-pipe reads and writes), for interfaces HidSharp cannot
    /// drive.
    /// </summary>
    internal static partial class DeviceFileIo
    {
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint FileShareReadWrite = 0x3;
        private const uint OpenExisting = 3;
        private const uint FileFlagOverlapped = 0x40000000;

        /// <summary>
        /// Opens the interface for reading and writing; throws Win32Exception when it cannot.
        /// </summary>
        internal static SafeFileHandle CreateOverlappedHandle(string devicePath, bool overlapped)
        {
            var handle = CreateFile(devicePath, GenericRead | GenericWrite, FileShareReadWrite, IntPtr.Zero, OpenExisting, overlapped ? FileFlagOverlapped : 0, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                var error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }
            return handle;
        }

        /// <summary>
        /// Sends a feature report (byte 0 is the report id); throws Win32Exception on failure.
        /// </summary>
        internal static void SetFeatureReport(SafeFileHandle handle, byte[] report, bool overlapped)
        {
            if (!HidD_SetFeature(handle, report, report.Length))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Reads a feature report into the buffer (byte 0 holds the report id to ask for).
        /// </summary>
        internal static void GetFeatureReport(SafeFileHandle handle, byte[] buffer, bool overlapped)
        {
            if (!HidD_GetFeature(handle, buffer, buffer.Length))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // The other parts call the same operations under these names.
        internal static SafeFileHandle Open(string devicePath, bool overlapped) => CreateOverlappedHandle(devicePath, overlapped);
        internal static SafeFileHandle OpenDeviceHandle(string devicePath, bool overlapped) => CreateOverlappedHandle(devicePath, overlapped);
        internal static void SetFeature(SafeFileHandle handle, byte[] report, bool overlapped) => SetFeatureReport(handle, report, overlapped);
        internal static void GetFeature(SafeFileHandle handle, byte[] buffer, bool overlapped) => GetFeatureReport(handle, buffer, overlapped);

        /// <summary>
        /// Reads an input report through the control pipe (byte 0 holds the report id to ask for).
        /// </summary>
        internal static void ReadInputReport(SafeFileHandle handle, byte[] buffer, bool overlapped)
        {
            if (!HidD_GetInputReport(handle, buffer, buffer.Length))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Writes an output report through the interrupt pipe; an overlapped handle is waited on.
        /// </summary>
        internal static void Write(SafeFileHandle handle, byte[] report, bool overlapped)
            => Transfer(handle, report, overlapped, write: true);

        /// <summary>
        /// Reads the next input report from the interrupt pipe; an overlapped handle is waited on.
        /// </summary>
        internal static void Read(SafeFileHandle handle, byte[] buffer, bool overlapped)
            => Transfer(handle, buffer, overlapped, write: false);

        private static unsafe void Transfer(SafeFileHandle handle, byte[] buffer, bool overlapped, bool write)
        {
            using var done = overlapped ? new ManualResetEvent(false) : null;
            var native = new NativeOverlapped { EventHandle = done?.SafeWaitHandle.DangerousGetHandle() ?? IntPtr.Zero };
            fixed (byte* data = buffer)
            {
                var ok = write
                    ? WriteFile(handle, data, buffer.Length, out _, overlapped ? &native : null)
                    : ReadFile(handle, data, buffer.Length, out _, overlapped ? &native : null);
                if (ok)
                    return;
                var error = Marshal.GetLastWin32Error();
                if (!overlapped || error != ErrorIoPending || !GetOverlappedResult(handle, &native, out _, true))
                    throw new Win32Exception(overlapped && error == ErrorIoPending ? Marshal.GetLastWin32Error() : error);
            }
        }

        private const int ErrorIoPending = 997;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool WriteFile(SafeFileHandle file, byte* buffer, int count, out int written, NativeOverlapped* overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool ReadFile(SafeFileHandle file, byte* buffer, int count, out int read, NativeOverlapped* overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool GetOverlappedResult(SafeFileHandle file, NativeOverlapped* overlapped, out int transferred, bool wait);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetInputReport(SafeFileHandle device, byte[] reportBuffer, int reportBufferLength);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_SetFeature(SafeFileHandle device, byte[] reportBuffer, int reportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetFeature(SafeFileHandle device, byte[] reportBuffer, int reportBufferLength);
    }
}
