/*
 * Uses SetupAPI to find Bluetooth serial devices belonging to one receiver pairing, and probes a
 * serial port for a receiver status reply. ListComPorts walks the device information set and keeps
 * BTHENUM entries whose instance ID carries one of two known IDs and whose registry Name starts
 * with T5R:. For each kept entry it builds a device path from a property read or, failing that,
 * from the instance ID. QueryPort opens the named port, sends a query built from the profile for
 * PID 1324, and scans incoming bytes for a matching reply for up to two seconds. Both methods
 * check the cancellation token between blocking steps.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DeviceProfiles;
using DeviceProtocol;

namespace App.Battery.Protocol;

using SetupDiHandle = IntPtr;

//──────────────────────── Native wrappers ─────────────────────────//
internal static class SetupApi
{
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SetupDiHandle SetupDiGetClassDevs(
        IntPtr ClassGuid, string? Enumerator, IntPtr hwndParent, uint Flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    static extern bool SetupDiEnumDeviceInfo(
        SetupDiHandle DeviceInfoSet, uint MemberIndex,
        ref DeviceInfoData DeviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetupDiGetDeviceInstanceId(
        SetupDiHandle DeviceInfoSet, ref DeviceInfoData DeviceInfoData,
        StringBuilder DeviceInstanceId, int DeviceInstanceIdSize,
        out uint RequiredSize);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetupDiGetDeviceProperty(
        SetupDiHandle DeviceInfoSet, ref DeviceInfoData DeviceInfoData,
        ref DevPropKey PropertyKey, out uint PropertyType,
        byte[] PropertyBuffer, int PropertyBufferSize,
        out uint RequiredSize, uint Flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    static extern bool SetupDiDestroyDeviceInfoList(SetupDiHandle DeviceInfoSet);


    // ─────────────────── SetupAPI structs ──────────────────── //
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfoData
    {
        /// <summary>
        /// Must hold the marshalled struct size before enumeration; the IntPtr field makes that
        /// size differ between 32- and 64-bit processes, which is why Marshal.SizeOf is used.
        /// </summary>
        public int    Size;
        public Guid   ClassGuid;
        public uint   DevInst;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DevPropKey
    {
        public Guid FormatId;
        public uint PropertyId;
    }


    public sealed record PortInfo(
        string Name,
        ushort Pid,
        string Physical
    );

    internal static List<PortInfo> ListComPorts(CancellationToken ct)
    {
        var devices = new List<PortInfo>();

        // Get all present devices
        SetupDiHandle dis = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, 0x00000002 | 0x00000004);
        // Both zero and INVALID_HANDLE_VALUE (-1) mean failure, and the caller then receives an
        // empty list.
        if (dis == IntPtr.Zero || dis == new IntPtr(-1))
            return devices;

        try
        {
            var data = new DeviceInfoData { Size = Marshal.SizeOf<DeviceInfoData>() };

            // The same struct is refilled for each index, and enumeration stops at the first index
            // the call rejects.
            for (uint index = 0; SetupDiEnumDeviceInfo(dis, index, ref data); index++)
            {
                // Cancelling throws out of the loop, and the finally block still releases the set.
                Throw(ct);

                var instanceId = new StringBuilder(1024);
                // An instance ID longer than the buffer makes this call fail, and the device is
                // skipped.
                if (!SetupDiGetDeviceInstanceId(dis, ref data, instanceId, instanceId.Capacity, out _))
                    continue;

                var iid = instanceId.ToString();

                // Receiver PID
                var pid = iid.Contains("VID_248A&PID_033E", StringComparison.OrdinalIgnoreCase) ? (ushort)1324
                        : iid.Contains("VID_248A&PID_033F", StringComparison.OrdinalIgnoreCase) ? (ushort)1325
                        : (ushort)0;

                // The two matches map to 1324 and 1325, the receiver and body PIDs of one
                // ProfileTable row; any other ID, or one not under BTHENUM, is dropped.
                if (pid == 0 || !iid.StartsWith("BTHENUM", StringComparison.OrdinalIgnoreCase))
                    continue;

                using var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Enum\" + iid + @"\Device Parameters");

                // A missing key or value, a non-string value, or a name without the T5R: prefix
                // skips the device.
                if (reg?.GetValue("Name") is not string deviceName ||
                    !deviceName.StartsWith("T5R:", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Get device physical address (MAC)
                var key = new DevPropKey
                {
                    FormatId   = new Guid("{54399F5A-69AD-445E-8B78-B69A3F7262EC}"),
                    PropertyId = 2
                };

                var buf     = new byte[16];
                var pidHex  = pid == 1325 ? "033F" : "033E";
                // Fallback path built from the device instance ID, used when no valid address can be
                // read.
                var phys    = @"\\?\" + iid.Replace('\\', '#');

                // When the read fails, or Mac.IsValidMac rejects the value, phys keeps the
                // fallback built from the instance ID.
                if (SetupDiGetDeviceProperty(dis, ref data, ref key, out _, buf, buf.Length, out _, 0))
                {
                    var guid = new Guid(buf);
                    if (Mac.IsValidMac(guid))
                        phys = $@"\\?\BTHENUM#{{2BC39D34-0008-40AC-A1E5-38733C503857}}_VID&0002248A_PID&{pidHex}#{guid:N}";
                }

                devices.Add(new PortInfo(deviceName, pid, phys));
            }
        }
        finally
        {
            _ = SetupDiDestroyDeviceInfoList(dis);
        }

        // Devices sharing a name, ignoring case, collapse to the first one enumerated.
        return devices.DistinctBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static ReceiverStatus? QueryPort(string? portName, CancellationToken ct)
    {
        if (portName is null)
            return null;

        Throw(ct);

        using var port = new System.IO.Ports.SerialPort(portName, 115_200, Parity.None, 8, StopBits.One)
        {
            ReadTimeout  = 100,
            WriteTimeout = 1_000
        };
        Throw(ct);
        port.Open();

        // Send handshake packet
        var spec  = ProfileTable.FindProfile(1324)!;
        var probe = FrameCodec.CreateQueryRequest(spec, 1324, 0x01);

        Throw(ct);
        port.Write(probe.Request, 0, probe.Request.Length);

        // Read handshake response
        var acc = new List<byte>();
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var buf = new byte[256];
        while (timer.ElapsedMilliseconds < 2_000)
        {
            Throw(ct);
            // Clamps each read to the remaining time, between 1 and 100 ms: at 500 ms elapsed the
            // timeout is 100 ms, at 1,950 ms it is 50 ms, and at 1,999 ms it is 1 ms.
            port.ReadTimeout = Math.Max(1, Math.Min(100, 2_000 - (int)timer.ElapsedMilliseconds));
            try
            {
                int n = port.Read(buf, 0, buf.Length);
                acc.AddRange(buf.AsSpan(0, n).ToArray());

                // Loop buffer for valid receiver status packet
                for (int i = 0; i <= acc.Count - 14; i++)
                {
                    // Every start offset that leaves at least 14 bytes is tried, so with 20
                    // buffered bytes offsets 0 to 6 are checked, and the first match is returned.
                    if (FrameCodec.TryCheckQueryResponse(probe, acc.Skip(i).ToArray(), out var data))
                        return data;
                }

                // Keep only the latest 256 bytes once more than 1KB has piled up
                if (acc.Count > 1_024)
                    acc.RemoveRange(0, acc.Count - 256);
            }
            catch (TimeoutException)
            {
                // no new data – expected
            }
        }
        // Returns null when no matching reply arrives within two seconds; exceptions other than
        // TimeoutException, including any from Open or Write, propagate to the caller.
        return null;
    }

    private static void Throw(CancellationToken ct)
        => CancellationGuard.ThrowIfCancelled(ct);
}
