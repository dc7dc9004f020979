/*
 * Wraps one HID device as a handle that is opened once, then used for output writes, timed input
 * reads and feature reports through a single shared stream, and closed to release it. Open, writes
 * and feature-report calls first pass PauseGate.ThrowIfDisallowed. Every I/O call throws
 * InvalidOperationException while the stream is not open. A device profile and binding string can
 * be attached, but only when one of the profile's identities names this device's vendor and
 * product IDs.
 */
using Core;
using DeviceProtocol2;
using EasyBluetooth.Services;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Encodings;
using Localization;

namespace BatteryPlugins
{
    internal sealed partial class HidDeviceHandle : DeviceBase, IDisposable
    {
        private readonly HidDevice _hidDevice;
        private readonly string _physicalKey;
        /// <summary>
        /// Null until Open succeeds and again after Close; IsOpen and every I/O method key off this
        /// field.
        /// </summary>
        private HidStream? _stream;
        /// <summary>
        /// Filled on first access to Reports and reused afterwards.
        /// </summary>
        private IReadOnlyList<HidReport>? _reports;
        /// <summary>
        /// Set together with _sessionBinding by ApplyProfile only.
        /// </summary>
        private DeviceProfile? _deviceProtocol;
        private string? _sessionBinding;

        public HidDeviceHandle(HidDevice device, string physicalKey)
        {
            _hidDevice = device;
            _physicalKey = physicalKey;
        }

        public string Path => _hidDevice.DevicePath ?? string.Empty;

        public string PhysicalKey => _physicalKey;

        public int VendorId => _hidDevice.VendorID;

        public int ProductId => _hidDevice.ProductID;

        public string ProductName
        {
            get
            {
                try
                {
                    // Failures while reading the name are swallowed, so the property yields an
                    // empty string instead of throwing.
                    return _hidDevice.GetProductName() ?? string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Computed on first access and cached, so later reads return the same list.
        /// </summary>
        public IReadOnlyList<HidReport> Reports =>
            _reports ??= CollectReports();

        public bool IsOpen => _stream != null;

        /// <summary>
        /// A profile with no identity matching this device's vendor and product IDs is ignored,
        /// leaving any earlier profile and binding in place.
        /// </summary>
        internal void ApplyProfile(DeviceProfile profile, string binding)
        {
            if (!profile.Identities.Any(IsMatch))
                return;

            _deviceProtocol = profile;
            _sessionBinding = binding;
        }

        /// <summary>
        /// On an already open handle this returns true without reopening, so the existing stream
        /// and its timeouts stay. Failures from HidDevice.Open propagate as exceptions, and the
        /// method never returns false.
        /// </summary>
        public bool Open()
        {
            PauseGate.ThrowIfDisallowed();
            if (_stream != null) return true;
            _stream = _hidDevice.Open();
            _stream.WriteTimeout = 3000;
            return true;
        }

        public void Write3(byte[] report)
        {
            PauseGate.ThrowIfDisallowed();
            (_stream ?? throw new InvalidOperationException(L10n.T("hid.stream.not_open", "HID 流未打开"))).Write(report);
        }

        /// <summary>
        /// Returns the number of bytes read, or 0 when the read times out, so callers can poll
        /// without catching exceptions. The timeout is clamped to at least 1 ms; for example, 0 or
        /// -5 becomes 1.
        /// </summary>
        public int Read4(byte[] report, int timeoutMilliseconds)
        {
            var stream = _stream ?? throw new InvalidOperationException(L10n.T("hid.stream.not_open", "HID 流未打开"));
            stream.ReadTimeout = Math.Max(1, timeoutMilliseconds);
            try
            {
                return stream.Read(report, 0, report.Length);
            }
            catch (TimeoutException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns true on every completed call; errors surface as exceptions rather than as false.
        /// </summary>
        public bool SetFeatureReport(byte[] report)
        {
            PauseGate.ThrowIfDisallowed();
            (_stream ?? throw new InvalidOperationException(L10n.T("hid.stream.not_open", "HID 流未打开"))).SetFeature(report);
            return true;
        }

        public bool GetFeatureReport(byte[] report)
        {
            PauseGate.ThrowIfDisallowed();
            (_stream ?? throw new InvalidOperationException(L10n.T("hid.stream.not_open", "HID 流未打开"))).GetFeature(report);
            return true;
        }

        /// <summary>
        /// Interlocked.Exchange detaches the stream atomically, so at most one concurrent Close
        /// disposes it. Repeated calls do nothing, and Open can create a fresh stream afterwards.
        /// </summary>
        public void Close()
        {
            var stream = Interlocked.Exchange(ref _stream, null);
            stream?.Dispose();
        }

        public void Dispose()
        {
            Close();
        }

        private bool IsMatch(DeviceIdentity2 identity)
        {
            return identity.VendorId == VendorId && identity.ProductId == ProductId;
        }

        private void LogDevice(string detail)
        {
            Logger.Debug(
                $"{StringTable.byc()}{detail}{StringTable.aKD()}{PhysicalKey}{StringTable.Wt()}{Path}",
                StringTable.byD(),
                StringTable.byd(),
                83);
        }

        /// <summary>
        /// Keeps the device items that have any usage value accepted by the filter. Their input,
        /// output and feature reports are flattened, in that order for each item, into HidReport
        /// records carrying direction, report ID and length.
        /// </summary>
        private static HidReport[] SelectReports(ReportDescriptor descriptor, Func<uint, bool> usageFilter)
        {
            return descriptor.DeviceItems
                .Where(item => item.Usages.GetAllValues().Any(usageFilter))
                .SelectMany(item => item.InputReports
                    .Select(report => new HidReport(ReportDirection.Input, report.ReportID, report.Length))
                    .Concat(item.OutputReports
                        .Select(report => new HidReport(ReportDirection.Output, report.ReportID, report.Length)))
                    .Concat(item.FeatureReports
                        .Select(report => new HidReport(ReportDirection.Feature, report.ReportID, report.Length))))
                .ToArray();
        }
    }
}
