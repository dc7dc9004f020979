/*
 * Finds a HID device that answers the 9-byte feature-report probe built by ProbeProtocol.
 * ProbeProtocol IDs and the report descriptor filter the devices. Each device that passes is
 * wrapped as a feature stream that opens only when needed, and ProbeRunner runs the list.
 * ProbeRunner's response sink and IdentitySession's result getter share one captured local.
 */
using EasyBluetooth.Services;
using HidSharp;
using HidSharp.Reports;

namespace BatteryProtocol;

internal static class HidDeviceProbe
{
    /// <summary>
    /// Requires report IDs and a 33-byte input report with ProbeProtocol's ID. Descriptor errors
    /// are logged and count as unsupported; cancellation is rethrown.
    /// </summary>
    public static bool SupportsHidReports(HidDevice dev)
    {
        try
        {
            var desc = dev.GetReportDescriptor();
            return desc.ReportsUseID &&
                   dev.GetMaxInputReportLength() >= 33 &&
                   desc.InputReports.Any(r => r.ReportID == ProbeProtocol.ReportId && r.Length == 33);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Logger.Warn($@"Skipping HID device during telemetry search: {dev.DevicePath} (HResult=0x{ex.HResult:X8}, Message={ex.Message})");
            return false;
        }
    }

    public static Task<DeviceProbing> ProbeHidDevices(
        IdentitySession session,
        IReadOnlyList<HidDevice> candidates,
        string requestKind,
        CancellationToken cancellationToken)
    {
        // The response sink writes this value and the final delegate reads it back; it stays null
        // until a probe supplies a response.
        byte[]? validatedResponse = null;
        // Each entry holds the device path, the max input length and the max feature length.
        // Sorting the entries makes the text independent of the order of the candidates.
        var orderedCandidates = string.Join(PingProtocolConstants.ResponseSeparator,
            candidates.Select(dev => $@"{dev.DevicePath}{PingProtocolConstants.IdentityFieldSeparator}{dev.GetMaxInputReportLength()}{PingProtocolConstants.IdentityFieldSeparator}{dev.GetMaxFeatureReportLength()}")
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase));
        return session.FetchIdentityAsync(
            orderedCandidates,
            token => TryFindEasyBluetoothDeviceAsync(candidates, requestKind, token, response => validatedResponse = response),
            cancellationToken,
            () => validatedResponse);
    }

    private static Task<DeviceProbing> TryFindEasyBluetoothDeviceAsync(
        IReadOnlyList<HidDevice> candidates,
        string requestKind,
        CancellationToken cancellationToken,
        Action<byte[]> responseSink)
    {
        var subsetCandidates = new List<Func<IProbe>>();

        foreach (var dev in candidates.OrderBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase))
        {
            ProbeRunner.ThrowIfStopped(cancellationToken);

            try
            {
                // ProbeProtocol's request and reply are 9 bytes, so a device with smaller feature
                // reports cannot carry the probe.
                if (!ProbeProtocol.IsSupportedDevice(dev.VendorID, dev.ProductID) ||
                    dev.GetMaxFeatureReportLength() < 9)
                {
                    continue;
                }

                var desc = dev.GetReportDescriptor();
                bool matches = desc.ReportsUseID && desc.FeatureReports.Any(r =>
                    r.ReportID == ProbeProtocol.ReportId &&
                    r.Length == 9);
                Logger.Log($@"Telemetry {requestKind} evaluating HID device: {dev.DevicePath} (FeatureReportLength={dev.GetMaxFeatureReportLength()}, ReportsUseID={desc.ReportsUseID}, FeatureReportMatch={matches})");

                if (!matches)
                    continue;

                var candidateDevice = dev;
                // The device is opened only when ProbeRunner invokes this factory, and
                // cancellation is checked again first.
                subsetCandidates.Add(() => {
                    ProbeRunner.ThrowIfStopped(cancellationToken);
                    Logger.Log($@"Opening feature-report stream for telemetry {requestKind} device (ProductID=0x{candidateDevice.ProductID:X4}): {candidateDevice.DevicePath}");
                    return new HidFeatureStream(candidateDevice.Open());
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The error skips only this device, so the search over the remaining candidates
                // continues.
                Logger.Warn($@"Failed to evaluate telemetry {requestKind} HID device: {dev.DevicePath} (HResult=0x{ex.HResult:X8}, Message={ex.Message})");
            }
        }

        return ProbeRunner.RunProbesAsync(
            subsetCandidates,
            cancellationToken,
            message => Logger.Log($@"Telemetry {requestKind} HID feature-report attempt: {message}"),
            3000,
            responseSink);
    }

    private sealed class HidFeatureStream : IProbe, IDisposable
    {
        private HidStream stream;

        public HidFeatureStream(HidStream stream)
        {
            this.stream = stream;
        }

        public void SetFeatureReport(byte[] buffer) => stream.SetFeature(buffer);

        /// <summary>
        /// GetFeature fills the caller's buffer in place, so the full buffer length is returned.
        /// </summary>
        public int GetFeatureReport(byte[] buffer)
        {
            stream.GetFeature(buffer);
            return buffer.Length;
        }

        public void Dispose() => stream.Dispose();
    }
}
