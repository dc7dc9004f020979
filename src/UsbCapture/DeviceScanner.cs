using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth.Services;
using HidSharp;

namespace UsbCapture;

/// <summary>
/// Shared HID helpers of the providers: which physical device a HID interface belongs to (its
/// container id, read through SetupAPI), and the keys built from it.
/// </summary>
public static class DeviceScanner
{
    private static readonly Guid HidInterfaceClass = new("4d1e55b2-f16f-11cf-88cb-001111000030");
    // DEVPKEY_Device_ContainerId
    private static readonly DevPropKey ContainerIdKey = new() { FormatId = new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), PropertyId = 2 };
    // The container of devices Windows cannot place (and of the machine itself).
    private static readonly Guid NoContainer = new("00000000-0000-0000-ffff-ffffffffffff");

    private const uint DigcfPresent = 0x2;
    private const uint DigcfDeviceInterface = 0x10;

    /// <summary>
    /// Maps each present HID interface path (case-insensitive) to the container id of its physical
    /// device, so that the interfaces and collections of one device share one key.
    /// </summary>
    public static Task<Dictionary<string, Guid>> ScanGuidsAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => ScanGuids(cancellationToken), cancellationToken);

    private static Dictionary<string, Guid> ScanGuids(CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        IntPtr set = IntPtr.Zero;
        try
        {
            var hidClass = HidInterfaceClass;
            set = SetupDiGetClassDevs(ref hidClass, null, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
            if (set == IntPtr.Zero || set == new IntPtr(-1))
                return result;
            var interfaceData = new DeviceInterfaceData { Size = Marshal.SizeOf<DeviceInterfaceData>() };
            for (uint index = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref hidClass, index, ref interfaceData); index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var infoData = new DeviceInfoData { Size = Marshal.SizeOf<DeviceInfoData>() };
                SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, IntPtr.Zero, 0, out var required, ref infoData);
                if (required == 0)
                    continue;
                var detail = Marshal.AllocHGlobal((int)required);
                try
                {
                    // SP_DEVICE_INTERFACE_DETAIL_DATA_W.cbSize: 8 on 64-bit, 6 on 32-bit.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    if (!SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, detail, required, out _, ref infoData))
                        continue;
                    var path = Marshal.PtrToStringUni(detail + 4);
                    var key = ContainerIdKey;
                    var buffer = new byte[16];
                    if (string.IsNullOrEmpty(path)
                        || !SetupDiGetDeviceProperty(set, ref infoData, ref key, out _, buffer, buffer.Length, out _, 0))
                        continue;
                    result[path] = new Guid(buffer);
                }
                finally
                {
                    Marshal.FreeHGlobal(detail);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // No SetupAPI (or a failing call): every device falls back to its path key.
            Logger.Debug("DeviceScanner: container scan failed: " + ex.Message);
        }
        finally
        {
            if (set != IntPtr.Zero && set != new IntPtr(-1))
                SetupDiDestroyDeviceInfoList(set);
        }
        return result;
    }

    /// <summary>
    /// The filter the providers apply before opening a HID interface: true for interfaces attached
    /// over USB (wired or a 2.4G receiver), false for Bluetooth HID interfaces, which the Bluetooth
    /// providers read.
    /// </summary>
    public static bool IsUsbDevice(HidDevice device)
    {
        var path = device?.DevicePath;
        if (string.IsNullOrEmpty(path))
            return false;
        return path.IndexOf("{00001124-0000-1000-8000-00805f9b34fb}", StringComparison.OrdinalIgnoreCase) < 0
            && path.IndexOf("{00001812-0000-1000-8000-00805f9b34fb}", StringComparison.OrdinalIgnoreCase) < 0
            && path.IndexOf("bthenum", StringComparison.OrdinalIgnoreCase) < 0
            && path.IndexOf("bthledevice", StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// The physical key of a HID interface: its container id when the scan found a real one,
    /// otherwise a key derived from its path.
    /// </summary>
    public static string ResolveDeviceKey(HidDevice device, IReadOnlyDictionary<string, Guid>? containerIds)
    {
        var path = device.DevicePath ?? string.Empty;
        if (containerIds != null
            && containerIds.TryGetValue(path, out var container)
            && container != Guid.Empty
            && container != NoContainer)
        {
            return container.ToString("D");
        }
        return GetDeviceKey(device);
    }

    /// <summary>
    /// The path key of a HID interface: the path, lower-cased, without its interface, collection
    /// and class parts, e.g. "\\?\hid#vid_046d&amp;pid_c539&amp;mi_01&amp;col02#8&amp;1a&amp;0&amp;0001#{...}" gives
    /// "hid#vid_046d&amp;pid_c539#8&amp;1a&amp;0".
    /// </summary>
    public static string GetDeviceKey(HidDevice device)
    {
        var path = (device.DevicePath ?? string.Empty).ToLowerInvariant();
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            path = path[4..];
        path = Regex.Replace(path, "#\\{[0-9a-f-]+\\}$", string.Empty);
        path = Regex.Replace(path, "&(mi|col)_?[0-9a-f]{2}", string.Empty);
        path = Regex.Replace(path, "&[0-9a-f]{4}$", string.Empty);
        return path;
    }

    /// <summary>
    /// Prefixes a key, e.g. ("HID", "k") gives "HID:k".
    /// </summary>
    public static string CombineKey(string prefix, string key) => $"{prefix}:{key}";

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInterfaceData
    {
        public int Size;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfoData
    {
        public int Size;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DevPropKey
    {
        public Guid FormatId;
        public uint PropertyId;
    }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string? enumerator, IntPtr hwndParent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref DeviceInterfaceData deviceInterfaceData);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref DeviceInterfaceData deviceInterfaceData, IntPtr detail, uint detailSize, out uint requiredSize, ref DeviceInfoData deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceProperty(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, ref DevPropKey propertyKey, out uint propertyType, byte[] propertyBuffer, int propertyBufferSize, out uint requiredSize, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);
}
