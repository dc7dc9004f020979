/*
 * Finds the present USB nodes of one Sony product through SetupAPI and returns one record per
 * physical device for the serial-port probing to use. GetDevices opens a device information set
 * over the "USB" enumerator and walks it by index. It filters each node on its instance id and
 * resolves a physical key from the container id. It then reads the friendly name, bus number,
 * address and location text through the ReadText and ReadNumber helpers. The set is created and
 * destroyed inside the one call, so no state outlives it and callers may call it repeatedly.
 */
using System.Runtime.InteropServices;
using System.Text;
using UsbCapture;
using UsbDeviceRecord = BatteryProtocol.PingSerialPortScanner;

namespace BatteryProtocol
{
    /// <summary>
    /// One present USB device node of the Sony product that HidBatteryProvider5 queries over its
    /// serial port; ComPortScanner probes the serial ports on its behalf. PhysicalKey is the
    /// container id, as for the HID interfaces, or the lower-cased instance id when Windows gives
    /// no container.
    /// </summary>
    internal sealed record PingSerialPortScanner(string DeviceId, string PhysicalKey, string DisplayName, int BusNumber, int DeviceAddress, string PortPath);
}

namespace HidBatteryProviders
{
    /// <summary>
    /// Lists the present USB device nodes of vendor 0x054C, product 0x0E53 through SetupAPI; the
    /// interface children (MI_xx) of a composite device are left out.
    /// </summary>
    internal static class UsbDeviceEnumerator
    {
        /// <summary>
        /// Matched as a substring of the instance id, ignoring case. An id shaped like
        /// USB\VID_054C&amp;PID_0E53\serial passes. The composite child
        /// USB\VID_054C&amp;PID_0E53&amp;MI_00\... also contains this text, so it relies on the
        /// separate &amp;MI_ test to be dropped.
        /// </summary>
        private const string HardwareId = "VID_054C&PID_0E53";
        /// <summary>
        /// DIGCF_PRESENT limits the set to devices connected now. DIGCF_ALLCLASSES lets the class
        /// GUID argument be zero, so the "USB" enumerator name does the narrowing.
        /// </summary>
        private const uint DigcfPresent = 0x2, DigcfAllClasses = 0x4;
        /// <summary>
        /// SPDRP codes for SetupDiGetDeviceRegistryProperty. The friendly name and location
        /// information are read as UTF-16 text, and the bus number and address as 32-bit integers.
        /// </summary>
        private const uint SpdrpFriendlyName = 0x0C, SpdrpLocationInformation = 0x0D, SpdrpBusNumber = 0x15, SpdrpAddress = 0x1C;

        // DEVPKEY_Device_ContainerId
        private static readonly DevPropKey ContainerIdKey = new() { FormatId = new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), PropertyId = 2 };
        private static readonly Guid NoContainer = new("00000000-0000-0000-ffff-ffffffffffff");

        /// <summary>
        /// Never returns null. When the set cannot be created the list comes back empty, and
        /// callers cannot tell that case from "no matching device".
        /// </summary>
        internal static IReadOnlyList<UsbDeviceRecord> GetDevices()
        {
            var result = new List<UsbDeviceRecord>();
            var set = SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, DigcfPresent | DigcfAllClasses);
            // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE (-1), and zero is
            // rejected as well, before any enumeration or cleanup is tried.
            if (set == IntPtr.Zero || set == new IntPtr(-1))
            {
                return result;
            }

            try
            {
                // SP_DEVINFO_DATA must carry its own size before the first SetupDiEnumDeviceInfo
                // call, or the call fails and the loop ends at once. The same struct is reused,
                // and refilled, for every index.
                var info = new DeviceInfoData { Size = Marshal.SizeOf<DeviceInfoData>() };
                // The loop stops at the first index the call rejects. Normally that is the end of
                // the set, but any failure at that index ends the walk just the same.
                for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref info); index++)
                {
                    // Room for 512 UTF-16 characters. An instance id that does not fit makes the
                    // call fail, and that device is skipped, not truncated.
                    var instance = new StringBuilder(512);
                    if (!SetupDiGetDeviceInstanceId(set, ref info, instance, instance.Capacity, out _))
                    {
                        continue;
                    }

                    var instanceId = instance.ToString();
                    if (instanceId.IndexOf(HardwareId, StringComparison.OrdinalIgnoreCase) < 0
                        || instanceId.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    var key = ContainerIdKey;
                    var container = new byte[16];
                    // The container id arrives as 16 raw bytes turned into a Guid. If the read
                    // fails, or the Guid is one of the two values taken as "no container", the key
                    // falls back to the lower-cased instance id. That way every interface of one
                    // physical device still shares a key when Windows groups them, and a node with
                    // no container still gets a stable key of its own.
                    var physicalKey = SetupDiGetDeviceProperty(set, ref info, ref key, out _, container, container.Length, out _, 0)
                        && new Guid(container) is var guid && guid != Guid.Empty && guid != NoContainer
                        ? guid.ToString("D")
                        : instanceId.ToLowerInvariant();
                    // DeviceId is built from the "usb" prefix and the physical key by
                    // DeviceScanner.CombineKey. Text properties that cannot be read come through
                    // as empty strings, and numeric ones as -1, so a record is added even when
                    // every optional property is missing.
                    result.Add(new UsbDeviceRecord(
                        DeviceScanner.CombineKey("usb", physicalKey),
                        physicalKey,
                        ReadText(set, ref info, SpdrpFriendlyName),
                        ReadNumber(set, ref info, SpdrpBusNumber),
                        ReadNumber(set, ref info, SpdrpAddress),
                        ReadText(set, ref info, SpdrpLocationInformation)));
                }
            }
            finally
            {
                // In the finally block, so the device information set is released even if a
                // property read or record construction throws partway through the walk.
                SetupDiDestroyDeviceInfoList(set);
            }

            return result;
        }

        private static string ReadText(IntPtr set, ref DeviceInfoData info, uint property)
        {
            // Holds 512 UTF-16 characters. required is a byte count that includes the terminating
            // null, so "Mouse" yields 12 bytes, six characters, and then "Mouse" after TrimEnd.
            // The Math.Min clamp keeps GetString within the buffer. A value too large for the
            // buffer makes the call return false, and the result is empty.
            var buffer = new byte[1024];
            return SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, buffer, (uint)buffer.Length, out var required)
                ? Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(required, (uint)buffer.Length)).TrimEnd('\0')
                : string.Empty;
        }

        /// <summary>-1 when the property is not set.</summary>
        private static int ReadNumber(IntPtr set, ref DeviceInfoData info, uint property)
        {
            // Four bytes read as a little-endian Int32. Bus number 2 arrives as 02 00 00 00 and
            // yields 2. A failed read, including a missing property, yields -1.
            var buffer = new byte[4];
            return SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, buffer, (uint)buffer.Length, out _)
                ? BitConverter.ToInt32(buffer)
                : -1;
        }

        /// <summary>
        /// Mirrors SP_DEVINFO_DATA field for field. With the 8-byte pointer of a 64-bit process,
        /// Marshal.SizeOf gives 32 (4 + 16 + 4, padded to 24, plus 8). A 32-bit process gets 28, so
        /// Size must come from Marshal.SizeOf and not from a constant.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceInfoData
        {
            public int Size;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Mirrors DEVPROPKEY, a property-set GUID plus a property id, passed by reference to
        /// SetupDiGetDeviceProperty.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DevPropKey
        {
            public Guid FormatId;
            public uint PropertyId;
        }

        /// <summary>
        /// CharSet.Unicode makes the marshaller bind the W entry points of setupapi.dll, so strings
        /// cross as UTF-16, matching the Encoding.Unicode decoding in ReadText.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string? enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref DeviceInfoData info);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr set, ref DeviceInfoData info, StringBuilder value, int size, out int required);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref DeviceInfoData info, uint property, out uint dataType, byte[] buffer, uint size, out uint required);

        /// <summary>
        /// Flags must be zero for this call. The property type written to propertyType is ignored
        /// here, because only a Guid-sized value is expected in the 16-byte buffer.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceProperty(IntPtr set, ref DeviceInfoData info, ref DevPropKey key, out uint propertyType, byte[] buffer, int size, out uint required, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    }
}
