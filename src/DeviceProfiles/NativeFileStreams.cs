/*
 * Opens an existing device path as a read-only asynchronous FileStream through Win32 CreateFile.
 * Other handles may still read from and write to the same path.
 */
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DeviceProfiles;

internal static class NativeFileStreams
{
    internal static Stream OpenSharedStream(string path)
    {
        uint DesiredAccess = 0x80000000U;
        uint SharedModes = 0x00000001U | 0x00000002U;
        uint CreationDisposition = 3;
        // The overlapped flag is needed because the FileStream below is created with isAsync set
        // to true.
        uint FlagsAndAttributes = 0x40000000U;
        SafeFileHandle Handle = Native.CreateFile(path, DesiredAccess, SharedModes, IntPtr.Zero, CreationDisposition, FlagsAndAttributes, IntPtr.Zero);
        if (Handle.IsInvalid)
        {
            // The error code is read before Dispose, so later calls cannot overwrite it.
            int Error = Marshal.GetLastWin32Error();
            Handle.Dispose();
            throw new Win32Exception(Error);
        }

        try
        {
            return new FileStream(Handle, FileAccess.Read, bufferSize: 16, isAsync: true);
        }
        catch
        {
            // If the FileStream cannot be built, the handle is still closed before the exception
            // propagates.
            Handle.Dispose();
            throw;
        }
    }

    private static class Native
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(string FileName, uint DesiredAccess, uint ShareMode, IntPtr SecurityAttributes, uint CreationDisposition, uint FlagsAndAttributes, IntPtr TemplateFile);
    }
}
