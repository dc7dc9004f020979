/*
 * Gathers native glue for HID access: hotplug registration bindings, loading hidapi.dll from the
 * application folder, reading a device's container id, classifying interfaces by usage page and
 * usage, and a handle wrapper for I/O. NativeLoader keeps the library handle and an availability
 * flag in static state, so LoadLibrary returns early after a success and UnloadLibrary resets
 * both. Failures in loading and in handle I/O are logged and become false or -1, while
 * PauseBlockedException always propagates.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Core;
using EasyBluetooth.Services;

namespace DeviceProtocol3;

internal static unsafe partial class HidHotplug
{
    [LibraryImport("hidapi", EntryPoint = "hid_hotplug_deregister_callback")]
    internal static partial int HotplugDeregister(int callbackHandle);

    /// <summary>
    /// This overload takes a raw function pointer; the next one takes a HotplugCallback delegate,
    /// which must stay alive while registered.
    /// </summary>
    [DllImport("hidapi", EntryPoint = "hid_hotplug_register_callback", ExactSpelling = true)]
    internal static extern int HotplugRegister(
        ushort vendorId, ushort productId,
        HotplugEvents events, HotplugFlags flags,
        nint callback, nint userData,
        int* callbackHandle);

    [LibraryImport("hidapi", EntryPoint = "hid_hotplug_register_callback")]
    internal static partial int HotplugRegister(
        ushort vendorId, ushort productId,
        HotplugEvents events, HotplugFlags flags,
        HotplugCallback? callback,
        nint userData, int* callbackHandle);
}

internal static class NativeLoader
{
    const string DLL = "hidapi.dll";
    private static IntPtr _library = IntPtr.Zero;
    private static bool _available = false;

    [DllImport(DLL, EntryPoint = "hid_winapi_get_container_id", CallingConvention = CallingConvention.Cdecl)]
    static extern unsafe int hid_winapi_get_container_id(IntPtr device, Guid* container_id);

    public static bool LoadLibrary()
    {
        // A failed attempt leaves _available false, so the next call tries again.
        if (_available) return true;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "hidapi.dll");
            if (File.Exists(path))
            {
                _library = NativeLibrary.Load(path);
                _available = true;
                return true;
            }
            Logger.Warn($"[WIN] hidapi.dll not found at {path}");
            return false;
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Error($"[WIN] hidapi.dll load failed: {ex.Message}");
            return false;
        }
    }

    public static void UnloadLibrary()
    {
        if (_library != IntPtr.Zero)
        {
            // Errors from Free are swallowed, so the handle and flag are still reset.
            try { NativeLibrary.Free(_library); } catch (Exception ex) when (ex is not PauseBlockedException) { }
            _library = IntPtr.Zero;
        }
        _available = false;
    }

    internal static unsafe int GetContainerId(IntPtr device, out Guid id)
    {
        id = default;
        Guid g = default;
        // The native return code is passed back unchanged.
        var ret = hid_winapi_get_container_id(device, &g);
        id = g;
        return ret;
    }
}

internal static class HidDeviceExtensions
{
    internal static unsafe string GetPath(this HidDeviceInfo info)
    {
        // Path is a native C string in the enumeration list, read as ANSI.
        return Marshal.PtrToStringAnsi((nint)info.Path);
    }

    internal static DeviceKind GetDeviceKind(this HidDeviceInfo info)
    {
        var usagePage = info.UsagePage;
        var usage = info.Usage;
        // Examples: 0xFF43 with usage 0x202 is HidppLong, but any other 0xFFxx page with 0x202 is
        // HidppShort.
        if (usagePage is 0xFF43)
        {
            return usage == 0x202
                ? DeviceKind.HidppLong
                : DeviceKind.Unknown;
        }

        // This check precedes the generic vendor-page rule, which would otherwise classify these
        // pages with usage 1 as HidppShort.
        if (usagePage is 0xFF13 or 0xFFA0 && usage == 1)
        {
            return DeviceKind.Special;
        }

        if ((usagePage & 0xFF00) == 0xFF00)
        {
            return usage switch
            {
                1 => DeviceKind.HidppShort,
                2 => DeviceKind.HidppLong,
                0x202 => DeviceKind.HidppShort,
                _ => DeviceKind.Unknown
            };
        }


        return DeviceKind.Unknown;
    }

}

public readonly struct HidDeviceHandle
{
    readonly nint _handle;
    private HidDeviceHandle(nint ptr) => _handle = ptr;
    /// <summary>
    /// These conversions let a handle go straight into HidApi calls that take nint and be built
    /// from OpenPath's result.
    /// </summary>
    public static implicit operator nint(HidDeviceHandle handle) => handle._handle;
    public static implicit operator HidDeviceHandle(nint ptr) => new HidDeviceHandle(ptr);
    private static readonly Action<string> LogError =
        msg => Logger.Error(msg);
    /// <summary>HidApi_Write equivalent — async.</summary>
    public Task<int> WriteAsync(byte[] data)
    {
        // The write runs on the calling thread; the Task only wraps the byte count, or -1 when the
        // call throws.
        try
        {
            var written = HidApi.Write(this, data, (nuint)data.Length);
            return Task.FromResult(written);
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            LogError($"[HID-FFI] WriteAsync error: {ex.GetType().Name}: {ex.Message}");
            return Task.FromResult(-1);
        }
    }

    /// <summary>Synchronous read with timeout (milliseconds). Returns bytes read, or -1 on error.</summary>
    public int Write(byte[] buffer, int length, int timeoutMs)
    {
        try
        {
            // Fills buffer with at most length bytes, waiting up to timeoutMs; hidapi's own -1
            // error can't be told apart from the -1 returned here for an exception.
            return HidApi.ReadTimeout(this, buffer, (nuint)length, timeoutMs);
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            LogError($"[HID-FFI] ReadSync error: {ex.GetType().Name}: {ex.Message}");
            return -1;
        }
    }
}
