/*
 * Defines byte-sized charge and battery-state codes, report, family, wire and mode enums, and two
 * contracts. DeviceBase exposes a device by path, physical key, vendor and product ids and its
 * report list, with open, feature-report, write and timed read calls. IClock supplies a
 * millisecond counter, the current UTC time and a cancellable delay, so timing can be supplied
 * from outside.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace App.Devices
{
    /// <summary>
    /// Stored as a byte with gaps: only 0, 3 and 8 are named, and any other byte cast to
    /// ChargeStatus has no name.
    /// </summary>
    public enum ChargeStatus : byte
    {
        None = 0,
        Charging = 3,
        Full = 8,
    }
    public enum BatteryState : byte
    {
        Unknown = 0,
        Discharging = 1,
        Charging = 2,
        Full = 3,
        Error = 4,
        // The names BatteryReading2 (ILibre3GlucoseEngine.cs) uses, in the same order.
        C = Unknown,
        /// <summary>
        /// Each alias shares its target's number, e.g. a and Discharging are both 1; Enum.ToString
        /// on a shared number may return either name, so compare values, not strings.
        /// </summary>
        a = Discharging,
        B = Charging,
        A = Full,
        b = Error,
    }
    internal enum ReportKind
    {
        Input = 0,
        Output = 1,
        Feature = 2,
    }
    internal interface DeviceBase : IDisposable
    {
        string PhysicalKey { get; }
        string Path { get; }
        int VendorId { get; }
        int ProductId { get; }
        IReadOnlyList<FrameHeader> Reports { get; }
        void OpenStream();
        void SendFeatureReport(byte[] buffer);
        void GetFeatureReport(byte[] buffer);
        void WriteReport(byte[] buffer);
        int ReadReport(byte[] buffer, int timeoutMs);
    }
    internal enum DeviceFamily
    {
        Unknown = 0,
        Mouse = 1,
        Keyboard = 2,
        Headset = 3,
        HID = 4,
        GOSPY = 5,
        SetPoint = 6,
        Gaming = 7,
        FeatureReport = 8,
        Hidpp = 9,
        HidppTws = 10,
        Speaker = 11,
    }
    internal interface IClock
    {
        long Milliseconds { get; }
        DateTimeOffset UtcNow { get; }
        void Delay(int milliseconds, CancellationToken cancellationToken);
    }
    internal enum WireKind
    {
        Unknown = 0,
        Usb = 1,
        Dongle = 2,
        Bluetooth = 3,
        A = 4,
        a = 5,
        B = 6,
        b = 7,
        Bluetooth_EF15 = 8,
        TrackballLeProtocol = 9,
    }
    internal enum DeviceMode
    {
        Unknown = 0,
        Wired = 1,
        Wireless = 2,
        Charging = 3,
        Sleeping = 4,
        Default = 5,
        Obsolete = 6,
        Spare = 7,
        A6 = 8,
        Ble = 9,
        HeadBand = 10,
    }
}
