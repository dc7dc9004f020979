/*
 * Declares bindings to the native hidapi library for starting and stopping it, enumerating
 * devices, opening them by path, reading, writing, closing and reporting its version. Write and
 * ReadTimeout each have two overloads: one takes a raw byte pointer the caller must keep pinned,
 * the other a managed array marshalled by the generated stub. OpenPath returns a plain nint handle
 * that is later passed to Write, ReadTimeout and Close.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DeviceProtocol3;

internal static unsafe partial class HidApi
{
    [LibraryImport("hidapi", EntryPoint = "hid_init")]
    internal static partial int Init();

    [LibraryImport("hidapi", EntryPoint = "hid_exit")]
    internal static partial int Exit();

    [LibraryImport("hidapi", EntryPoint = "hid_enumerate")]
    internal static partial HidDeviceInfo* Enumerate(ushort vendorId, ushort productId);

    /// <summary>
    /// Frees the list from Enumerate; HidDeviceInfo pointers from it, including Path, must not be
    /// used afterwards.
    /// </summary>
    [LibraryImport("hidapi", EntryPoint = "hid_free_enumeration")]
    internal static partial void FreeEnumeration(HidDeviceInfo* devices);

    [LibraryImport("hidapi", EntryPoint = "hid_open_path")]
    private static partial nint hid_open_path(byte* path);

    [LibraryImport("hidapi", EntryPoint = "hid_close")]
    internal static partial void Close(nint device);

    [LibraryImport("hidapi", EntryPoint = "hid_version")]
    private static partial VersionInfo* hid_version();

    [DllImport("hidapi", EntryPoint = "hid_write", ExactSpelling = true)]
    internal static extern int Write(nint device, byte* data, nuint length);

    [DllImport("hidapi", EntryPoint = "hid_read_timeout", ExactSpelling = true)]
    internal static extern int ReadTimeout(nint device, byte* data, nuint length, int milliseconds);

    internal static nint OpenPath(ref HidDeviceInfo device)
    {
        // Passes the native path pointer straight through, so it must be called before
        // FreeEnumeration releases the list.
        return hid_open_path(device.Path);
    }

    internal static nint OpenPath(string path)
    {
        // hid_open_path expects a NUL-terminated C string, hence the appended '\0'; the array
        // stays pinned only for this call.
        var bytes = Encoding.UTF8.GetBytes(path + '\0');
        fixed (byte* pathPtr = bytes)
        {
            return hid_open_path(pathPtr);
        }
    }

    [LibraryImport("hidapi", EntryPoint = "hid_write")]
    internal static partial
        int Write(nint device, [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] data, nuint length);

    // Synchronous read with timeout
    [LibraryImport("hidapi", EntryPoint = "hid_read_timeout")]
    internal static partial
        int ReadTimeout(nint device, [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] data, nuint length,
            int milliseconds);

    internal static VersionInfo GetVersion()
    {
        // Dereferencing copies the native struct into the returned value.
        return *hid_version();
    }
}
