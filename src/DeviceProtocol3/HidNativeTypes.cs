/*
 * Describes the native HID layer. IHidNative reads from and closes devices by raw handle.
 * HidDeviceInfo mirrors a native device record reached by pointer and linked to another through
 * next, and HotplugCallback receives such a record with HotplugEvents bits and user data. The
 * remaining enums classify payload offsets, device classes, bus types and device kinds.
 */
using System;
using System.Threading.Tasks;

namespace DeviceProtocol3
{
    internal enum PayloadKind
    {
        PayloadOffset0 = 0,
        ReportId00PayloadOffset1 = 1,
    }
    internal enum DeviceClass
    {
        Unknown = 0,
        Mouse = 1,
        WiredHeadset = 2,
        UsbHeadset = 3,
        Standard = 4,
        Framed = 5,
        Feature = 6,
        FeatureReport = 7,
        Bluetooth = 8,
        Lightspeed = 9,
        Unifying = 10,
        Hidpp20 = 11,
        HidppAdc = 12,
        LongReport = 13,
        RawReport = 14,
        Report2 = 15,
        Report36 = 16,
        Report80 = 17,
        Report80Legacy = 18,
    }
    internal interface IHidNative
    {
        Task<int> ReadAsync(nint handle, byte[] buffer);
        int Read(nint handle, byte[] buffer, int length, int timeoutMs);
        void Close(nint handle);
    }
    internal readonly struct VersionInfo
    {
        private readonly int major;
        private readonly int minor;
        private readonly int patch;
    }
    [Flags]
    internal enum HotplugEvents
    {
        /// <summary>
        /// Flags, so one value can carry both bits: 3 means Arrived and Left together.
        /// </summary>
        Arrived = 1,
        Left = 2,
    }
    /// <summary>
    /// The device argument is a raw pointer, so a callback needs an unsafe context to read the
    /// record.
    /// </summary>
    internal unsafe delegate int HotplugCallback(int callbackHandle, HidDeviceInfo* device, HotplugEvents events, nint userData);
    /// <summary>
    /// Fields use the default sequential layout, so their order must match the native record read
    /// through HidDeviceInfo*; adding or reordering one shifts every later field.
    /// </summary>
    internal readonly struct HidDeviceInfo
    {
        internal readonly unsafe byte* path;
        internal readonly ushort vendorId;
        internal readonly ushort productId;
        internal readonly unsafe byte* serialNumber;
        internal readonly ushort releaseNumber;
        internal readonly unsafe byte* manufacturerString;
        internal readonly unsafe byte* productString;
        internal readonly ushort usagePage;
        internal readonly ushort usage;
        internal readonly int interfaceNumber;
        /// <summary>
        /// Points to another HidDeviceInfo, letting records link into a list.
        /// </summary>
        internal readonly unsafe HidDeviceInfo* next;
        internal readonly BusType busType;

        /// <summary>
        /// Returns the raw pointer itself, so the text still lives in native memory and is not a
        /// managed string.
        /// </summary>
        internal unsafe byte* Path => path;

        internal ushort UsagePage => usagePage;

        internal ushort Usage => usage;
    }
    /// <summary>
    /// The Lunafury battery query: Standard sends the discharging prefix, Alternate the charging
    /// one (ProtocolConstants).
    /// </summary>
    internal enum DeviceProfile2
    {
        Standard = 0,
        Alternate = 1,
    }
    [Flags]
    internal enum HotplugFlags
    {
        /// <summary>
        /// None is 0 so that the empty set can be written; Enumerate is the only flag.
        /// </summary>
        None = 0,
        Enumerate = 1,
    }
    internal enum BusType
    {
        Unknown = 0,
        Usb = 1,
        Bluetooth = 2,
        I2c = 3,
        Spi = 4,
    }
    /// <summary>
    /// Stored as a 16-bit short, so an unchecked cast from a larger integer keeps only the low 16
    /// bits.
    /// </summary>
    public enum DeviceKind : short
    {
        Unknown = 0,
        HidppShort = 1,
        HidppLong = 2,
        Special = 3,
    }
}
