/*
 * Lists the local HID devices for one vendor ID that the device scanner accepts as USB, matches
 * each to a profile, and reads its report descriptor to decide whether a battery feature report
 * can be used. ScanAsync first awaits a path-to-GUID map, then runs the blocking descriptor work
 * on the thread pool. Each device becomes a DeviceDescriptor with a key from ResolveDeviceKey, a
 * usable report length (0 when not proven) and a factory that opens a HidDeviceChannel. A device
 * whose descriptor cannot be read is still listed, with length 0 and a factory that throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Codecs;
using EasyBluetooth.Services;
using HidSharp;
using UsbCapture;

namespace App.Devices;
using DeviceScanner = UsbCapture.DeviceScanner;

internal static class HidDeviceScanner {
    internal static async Task<IReadOnlyList<DeviceDescriptor>> ScanAsync(CancellationToken cancellationToken) {
        var paths = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

        // The token is passed to Task.Run too, so a scan cancelled before it starts never runs
        // BuildDeviceList.
        return await Task.Run(() => BuildDeviceList(paths, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    private static IReadOnlyList<DeviceDescriptor> BuildDeviceList(Dictionary<String, Guid> paths, CancellationToken cancellationToken) {
        var infos = new List<DeviceDescriptor>();
        var candidates = DeviceList.Local
            .GetHidDevices(vendorID: 0x0ECB)
            .Where(DeviceScanner.IsUsbDevice);

        foreach (var candidate in candidates) {
            DeviceConnector.Prepare(cancellationToken);

            var info = DeviceProfiles2.FindOrCreateUnknown(candidate.ProductID);

            // Null comes back only for product IDs in the NonKeyboards set, and such devices are
            // left out of the result entirely.
            if (info is null) continue;

            try {
                var descriptor = candidate.GetReportDescriptor();
                var usages = descriptor.DeviceItems
                    .SelectMany(static item => item.Usages.GetAllValues())
                    .ToArray();
                // The v1 layout (SetPoint or HID) uses feature report 0x0B or 0x49 and usage page
                // 0xFF13, while every other family uses report 0x88 and page 0xFF12.
                var v1 = info.Family is DeviceFamily.SetPoint or DeviceFamily.HID;
                var hid = info.VerifyHardware
                    || info.Mode == DeviceMode.Obsolete
                    || usages.Any(HasUsagePage);
                var reportID = info.Family == DeviceFamily.HID ? 0x0B : 0x49;
                // HID needs at least 7 bytes; SetPoint uses the profile's V1BatteryLength, which
                // is 0x40 for product 0x2047 and 2 otherwise.
                var length = info.Family == DeviceFamily.HID ? 0x07 : info.V1BatteryLength;
                // For non-v1 devices the minimum is 0x40 for Is950 or Obsolete, 8 for GOSPY and
                // 0x0B otherwise, so an unknown device (Gaming, Obsolete) needs report 0x88 of at
                // least 0x40 bytes.
                var reportLength = v1
                    ? GetFeatureReportLength(reportID, length)
                    : GetFeatureReportLength(0x88, info.Is950 || info.Mode == DeviceMode.Obsolete ? 0x40 : info.Family == DeviceFamily.GOSPY ? 0x08 : 0x0B);
                // v1 also needs feature report 0x68 of at least 2 bytes and, when VerifyHardware
                // is set, 0x50 of at least 3. Other families need an input report 0x86 of at least
                // 16 bytes, or for GOSPY any ID from 0x83 to 0x86 of at least 10 bytes.
                var battery = v1
                    ? reportLength > 0 && GetFeatureReportLength(0x68, 0x02) > 0 && (!info.VerifyHardware || GetFeatureReportLength(0x50, 0x03) > 0)
                    : reportLength > 0 && descriptor.InputReports.Any(report => (info.Family != DeviceFamily.GOSPY ? report.ReportID == 0x86 : report.ReportID is >= 0x83 and <= 0x86)
                        && report.Length >= (info.Family == DeviceFamily.GOSPY ? 0x0A : 0x10));

                Logger.Log($"VID: 046D, PID: {candidate.ProductID:X4}, Path: {candidate.DevicePath}, Usages: {String.Join(", ", usages.Select(static usage => usage.ToString("X8")))}, Input: {candidate.GetMaxInputReportLength()}, Output: {candidate.GetMaxOutputReportLength()}, Battery: {reportLength} bytes, Proven: {hid && battery}", nameof(HidDeviceScanner));

                // Unless report IDs are used and both checks pass, the descriptor gets length 0.
                var available = descriptor.ReportsUseID && hid && battery;

                infos.Add(new DeviceDescriptor(DeviceScanner.ResolveDeviceKey(candidate, paths), candidate.DevicePath, info, available ? reportLength : 0, () => new HidDeviceChannel(candidate)));

                // The shift keeps the usage page in the upper 16 bits, so 0xFF130001 >> 16 gives
                // 0xFF13.
                Boolean HasUsagePage(UInt32 possibleBattery) => (possibleBattery >> 16) == (v1 ? 0xFF13 : 0xFF12);

                // DefaultIfEmpty(0) makes Max return 0 instead of throwing when no report has that
                // ID and length.
                Int32 GetFeatureReportLength(Int32 featureReportID, Int32 minimumLength) {
                    return descriptor.FeatureReports
                        .Where(report => report.ReportID == featureReportID && report.Length >= minimumLength)
                        .Select(static report => report.Length)
                        .DefaultIfEmpty(0)
                        .Max();
                }
            } catch (Exception e) when (e is not OperationCanceledException) {
                // The exception filter lets cancellation propagate, while any other failure is
                // logged and the device is still listed.
                Logger.LogException($"Cannot open {candidate.DevicePath}, HRESULT: {e.HResult:X8}, message: {e.Message}", nameof(HidDeviceScanner));

                infos.Add(new DeviceDescriptor(DeviceScanner.ResolveDeviceKey(candidate, paths), candidate.DevicePath, info, 0, static () => throw new InvalidOperationException("Device cannot be opened.")));
            }
        }

        return infos;
    }

    /// <summary>
    /// Wraps one HidStream that stays open until Dispose.
    /// </summary>
    private sealed class HidDeviceChannel(HidDevice device) : IBlockTransform, IDisposable {
        /// <summary>
        /// The device is opened when the factory runs, not during the scan.
        /// </summary>
        private readonly HidStream stream = device.Open();

        private readonly Int32 maxInputLength = device.GetMaxInputReportLength();

        public void WriteBlock(Byte[] data) => stream.SetFeature(data);

        /// <summary>
        /// The first byte must carry the report ID before GetFeature fills the rest of the buffer
        /// of the requested length.
        /// </summary>
        public Byte[] TransformBlock(Byte reportID, Int32 length) {
            var buffer = new Byte[length];

            buffer[0] = reportID;
            stream.GetFeature(buffer);

            return buffer;
        }

        public Byte[] ReadBlock(Int32 timeout) {
            stream.ReadTimeout = timeout;

            // Sizing the buffer to the device's largest input report lets any report fit, and the
            // slice returns only the count bytes actually read.
            var buffer = new Byte[maxInputLength];
            var count = stream.Read(buffer, 0, buffer.Length);

            return buffer[0..count];
        }

        public void Dispose() => stream.Dispose();
    }
}
