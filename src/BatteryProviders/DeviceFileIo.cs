using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DeviceProfiles
{
    /// <summary>
    /// Raw HID access through a file handle on the interface path (kernel32 CreateFile, hid.dll
    /// feature reports), for interfaces HidSharp cannot drive. Partial: other parts add the calls
    /// they make in their own files.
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

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_SetFeature(SafeFileHandle device, byte[] reportBuffer, int reportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetFeature(SafeFileHandle device, byte[] reportBuffer, int reportBufferLength);
    }
}
