/*
 * Finds the serial port of a matching device by sending each one a request and keeping the first
 * reply that parses as a battery report. EnumerateCandidates scans every present device through
 * SetupAPI. It keeps those whose IDs contain the protocol identifier and resolves each one to a
 * port name through the registry. ProbeComPorts then passes the sorted ports one at a time to
 * TryValidateCandidate. Access, I/O, argument and invalid-operation failures on a port become
 * rejection text, while cancellation propagates.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;
using EasyBluetooth.Services;

namespace BatteryProtocol;

internal static class ComPortScanner
{
    /// <summary>
    /// With a null class GUID, these two flags ask SetupDiGetClassDevs for every attached device of
    /// any setup class.
    /// </summary>
    private const uint DiGetClassDevsPresent = 0x00000002; private const uint DiGetClassDevsAllClasses = 0x00000004;
    /// <summary>
    /// Only the hardware and compatible IDs affect which devices are kept; the other properties are
    /// read only for the candidate log line.
    /// </summary>
    private const uint SpdrpDeviceDesc = 0x00000000, SpdrpHardwareId = 0x00000001, SpdrpCompatibleIds = 0x00000002, SpdrpService = 0x00000004, SpdrpClass = 0x00000007, SpdrpClassGuid = 0x00000008, SpdrpMfg = 0x0000000B, SpdrpFriendlyName = 0x0000000C, SpdrpLocationInformation = 0x0000000D;
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr SetupDiGetClassDevs(IntPtr guid, string? enumerator, IntPtr hwnd, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref DeviceInfoData info);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiGetDeviceInstanceId(IntPtr set, ref DeviceInfoData info, System.Text.StringBuilder value, int size, out int required);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref DeviceInfoData info, uint property, out uint dataType, byte[]? buffer, uint capacity, out uint required);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    /// <summary>
    /// The response parameter is the request written to every port. On failure
    /// singleBoundaryResponse is the empty array left by the last attempt. rejectionReason then
    /// holds one entry per port in the form port, separator, reason, so two failed ports give two
    /// entries.
    /// </summary>
    public static bool ProbeComPorts(PingSerialPortScanner scanner, byte[] response, string scanGeneration, CancellationToken cancellationToken, out byte[] singleBoundaryResponse, out string rejectionReason)
    {
        singleBoundaryResponse = [];
        rejectionReason = string.Empty;
        var candidates = EnumerateCandidates(scanGeneration);
        // Zero candidates can mean enumeration failed, no device matched, or no match had a
        // registry port name.
        if (candidates.Count == 0) { rejectionReason = PingSerialPortStrings.NoSetupApiCandidates; return false; }
        var rejections = new List<string>();
        foreach (var candidate in candidates)
        {
            // Checking here stops the scan before the next port is opened.
            cancellationToken.ThrowIfCancellationRequested();
            if (TryValidateCandidate(candidate, response, scanGeneration, cancellationToken, out singleBoundaryResponse, out var reason)) return true;
            rejections.Add(candidate.PortName + PingSerialPortStrings.RejectionSeparator + reason);
        }
        rejectionReason = string.Join(PingSerialPortStrings.MultiCandidateSeparator, rejections);
        return false;
    }

    private static IReadOnlyList<PortInfo> EnumerateCandidates(string generation)
    {
        var raw = new List<PortInfo>();
        var set = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DiGetClassDevsPresent | DiGetClassDevsAllClasses);
        // Zero or INVALID_HANDLE_VALUE (-1) means failure; an empty list is returned, so the
        // caller reports that there are no candidates.
        if (set == IntPtr.Zero || set.ToInt64() == -1) { var err = Marshal.GetLastWin32Error(); Logger.Warn(PingSerialPortStrings.SetupApiEnumFailedPrefix + generation + PingSerialPortStrings.SetupApiError + err + PingSerialPortStrings.HResultSeparator + new System.ComponentModel.Win32Exception(err).Message); return raw; }
        try
        {
            // SetupAPI requires cbSize to be set before enumeration; each SetupDiEnumDeviceInfo
            // call refills this one struct.
            var info = new DeviceInfoData { size = Marshal.SizeOf<DeviceInfoData>() };
            // The loop ends when SetupDiEnumDeviceInfo returns false past the last index, or on an
            // error.
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref info); i++)
            {
                var instance = Text(set, ref info); var hardware = MultiText(set, ref info, SpdrpHardwareId); var compatible = MultiText(set, ref info, SpdrpCompatibleIds);
                // Joining the three fields lets one substring test find the identifier wherever it
                // appears.
                var source = string.Join(PingSerialPortStrings.SerializedFieldSeparator, new[] { instance, hardware, compatible });
                if (!IsCandidate(source)) continue;
                // A matching device without a registered port name is still logged, then dropped
                // by the blank check below.
                var port = RegPort(instance);
                Logger.Log(PingSerialPortStrings.SetupApiCandidateDetailsPrefix + generation
                    + PingSerialPortStrings.ItemSuffix + instance + PingSerialPortStrings.FieldSeparator
                    + PingSerialPortStrings.ResolvedPortPrefix + port + PingSerialPortStrings.FieldSeparator
                    + PingSerialPortStrings.ClassLabel + MultiText(set, ref info, SpdrpClass) + PingSerialPortStrings.FieldSeparator
                    + PingSerialPortStrings.ClassGuidLabel + MultiText(set, ref info, SpdrpClassGuid) + PingSerialPortStrings.FieldSeparator
                    + PingSerialPortStrings.ServiceLabel + MultiText(set, ref info, SpdrpService) + PingSerialPortStrings.FieldSeparator
                    + PingSerialPortStrings.ManufacturerLabel + MultiText(set, ref info, SpdrpMfg) + PingSerialPortStrings.FieldSeparator
                    + PingSerialPortStrings.FriendlyNameLabel + MultiText(set, ref info, SpdrpFriendlyName) + PingSerialPortStrings.FieldSeparator
                    + PingSerialPortStrings.DescriptionLabel + MultiText(set, ref info, SpdrpDeviceDesc) + PingSerialPortStrings.FieldSeparator
                    + PingSerialPortStrings.LocationLabel + MultiText(set, ref info, SpdrpLocationInformation) + PingSerialPortStrings.FieldSeparator
                    + PingSerialPortStrings.HardwareIdsLabel + hardware
                    + PingSerialPortStrings.CompatibleIdsLabel + compatible);
                if (!string.IsNullOrWhiteSpace(port)) raw.Add(new PortInfo(port, instance));
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        // Devices that share a port name collapse to the one enumerated first. The ordinal,
        // case-insensitive sort probes COM10 before COM3.
        return raw.GroupBy(x=>x.PortName, StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).OrderBy(x=>x.PortName,StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Reads the reply in 64-byte chunks and re-parses the whole accumulated buffer after every
    /// non-empty read. A report split across several reads is accepted as soon as its last piece
    /// arrives.
    /// </summary>
    private static bool TryValidateCandidate(PortInfo candidate, byte[] requestPayload, string scanGeneration, CancellationToken cancellationToken, out byte[] validatedResponse, out string rejectionReason)
    {
        validatedResponse = [];
        rejectionReason = string.Empty;
        try
        {
            // The 250 ms read timeout keeps each Read short, so the deadline and cancellation are
            // rechecked roughly twelve times in the 3000 ms window.
            using var port = new SerialPort(candidate.PortName, 460800, Parity.None, 8, StopBits.One) { ReadTimeout = 250, WriteTimeout = 1000, DtrEnable = true, RtsEnable = true };
            Logger.Log(PingSerialPortStrings.ProbeStartPrefix + scanGeneration + PingSerialPortStrings.OpeningPortPrefix + candidate.PortName + PingSerialPortStrings.BaudPrefix + 460800 + PingSerialPortStrings.InstanceIdPrefix + candidate.InstanceId);
            // Clearing both buffers first means only bytes that arrive after this request reach
            // the parser.
            port.Open(); port.DiscardInBuffer(); port.DiscardOutBuffer();
            Logger.Log(PingSerialPortStrings.ProbeStartPrefix + scanGeneration + PingSerialPortStrings.RequestSentPrefix + candidate.PortName + PingSerialPortStrings.LengthPrefix + requestPayload.Length + PingSerialPortStrings.PayloadPrefix + ToHex(requestPayload));
            port.Write(requestPayload, 0, requestPayload.Length);
            var bytes = new List<byte>(64);
            var chunk = new byte[64];
            var sw = Stopwatch.StartNew();
            var readCount=0;
            // The deadline is tested only before a read, so a late read can extend the window by
            // up to one ReadTimeout.
            while (sw.ElapsedMilliseconds < 3000)
            {
                cancellationToken.ThrowIfCancellationRequested();
                readCount++;
                try
                {
                    int n = port.Read(chunk, 0, chunk.Length);
                    if (n <= 0) continue;
                    bytes.AddRange(chunk.Take(n));
                    var response = bytes.ToArray();
                    Logger.Log(PingSerialPortStrings.ProbeStartPrefix + scanGeneration + PingSerialPortStrings.ReadAttemptPrefix + readCount + PingSerialPortStrings.ReturnedPrefix + n + PingSerialPortStrings.BytesTotalPrefix + response.Length + PingSerialPortStrings.PayloadPrefix + ToHex(response) + PingSerialPortStrings.ResponseCandidatePrefix + candidate.PortName);
                    // The parsed values are discarded; parsing only decides whether the bytes form
                    // a valid report.
                    if (BatteryProtocol2.TryParseReport(response, BatteryProtocol2.MultiBatteryProfile, out _, out _, out _))
                    {
                        validatedResponse = response;
                        return true;
                    }
                }
                catch (TimeoutException)
                {
                    // A timeout only means no bytes arrived yet, so the loop keeps reading until
                    // the deadline.
                    Logger.Debug(PingSerialPortStrings.ProbeStartPrefix + scanGeneration + PingSerialPortStrings.PartialReadTimeoutPrefix + readCount + PingSerialPortStrings.PartialReadTimeoutMiddle + port.ReadTimeout + PingSerialPortStrings.PortPrefix + candidate.PortName);
                }
            }
            rejectionReason = string.Format(System.Globalization.CultureInfo.CurrentCulture, PingSerialPortStrings.NoExpectedResponseTemplate, 3000);
            return false;
        }
        catch (UnauthorizedAccessException error)
        {
            rejectionReason = PingSerialPortStrings.AccessDeniedPrefix + candidate.PortName + PingSerialPortStrings.ErrorSeparator + error.Message;
            return false;
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or ArgumentException)
        {
            // Only the listed types become a rejection; cancellation and any other exception reach
            // the caller.
            rejectionReason = error.Message;
            return false;
        }
    }

    private sealed record PortInfo(string PortName, string InstanceId);
    /// <summary>
    /// Matches the native SP_DEVINFO_DATA layout; the pointer-sized reserved field keeps the struct
    /// size right in both 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct DeviceInfoData { public int size; public Guid classGuid; public uint flags; public IntPtr reserved; }
    private static string Text(IntPtr s, ref DeviceInfoData d) { var b = new System.Text.StringBuilder(512); return SetupDiGetDeviceInstanceId(s, ref d, b, b.Capacity, out _) ? b.ToString() : string.Empty; }
    /// <summary>
    /// Uses two calls: the first, with a null buffer, returns the byte size needed, and the second
    /// fills the buffer. Trailing NULs are trimmed and inner NULs become '|', so the multi-string
    /// A\0B\0\0 turns into A|B.
    /// </summary>
    private static string MultiText(IntPtr s, ref DeviceInfoData d, uint p) { SetupDiGetDeviceRegistryProperty(s,ref d,p,out _,null,0,out var need); if(need==0) return string.Empty; var b=new byte[(int)need]; if(!SetupDiGetDeviceRegistryProperty(s,ref d,p,out _,b,need,out _)) return string.Empty; var t=System.Text.Encoding.Unicode.GetString(b).TrimEnd('\0'); return t.Replace('\0','|'); }
    /// <summary>
    /// A missing key or a value that is not a string yields an empty port name.
    /// </summary>
    private static string RegPort(string instance){ if(string.IsNullOrWhiteSpace(instance)) return string.Empty; using var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PingSerialPortProtocol.ParametersPath+instance+PingSerialPortProtocol.ParametersSuffix); return key?.GetValue(PingSerialPortProtocol.PortNameValue) as string ?? string.Empty; }
    private static bool IsCandidate(string source) => source.IndexOf(PingSerialPortProtocol.HardwareIdentifier, StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>
    /// The bytes 0x01 and 0xAB log as "01 AB".
    /// </summary>
    private static string ToHex(IEnumerable<byte> bytes)=>BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
}
