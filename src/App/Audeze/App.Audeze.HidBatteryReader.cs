/*
 * Finds a HID device that matches a catalog entry and reads its battery status, under one
 * elapsed-time budget of 3000 from the shared elapsedMs clock. DetectDevice matches a device to a
 * DeviceSpec, parses its report descriptor into a ReportLayout and checks that the device's report
 * lengths can hold it. FindReadableDevice tries each candidate: it opens a stream, wraps it in a
 * HidBatteryReader and hands that to DeviceIdentifier.Identify. The reader offers two exchanges:
 * output/input report round-trips and feature-report round-trips. Every step checks the
 * cancellation token, PauseGate and the budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HidSharp;
using Core;
using DeviceCatalog;
using EasyBluetooth.Services;
using Localization;

namespace App.Audeze
{
    /// <summary>
    /// Transport over one open HidStream; it does not own the stream, which FindReadableDevice
    /// disposes after Identify returns.
    /// </summary>
    internal sealed class HidBatteryReader : DeviceConnection
    {
        private HidStream stream;

        /// <summary>
        /// Clock shared by the whole scan, so every reader and check counts against the same 3000
        /// limit rather than a limit per device.
        /// </summary>
        private Func<long> elapsedMs;

        private CancellationToken token;

        private string path;

        /// <summary>
        /// Report sizes found for this device; SendFeatureReport sizes its buffer from
        /// FeatureLength.
        /// </summary>
        private readonly ReportLayout layout;

        public HidBatteryReader(HidStream stream, ReportLayout layout, Func<long> elapsedMs, CancellationToken token, string path)
        {
            this.stream = stream;
            this.elapsedMs = elapsedMs;
            this.token = token;
            this.path = path;
            this.layout = layout;
        }

        public ReportLayout Layout => layout;

        /// <summary>
        /// Identification-only overload: it skips the usable-endpoint lookup and returns
        /// Rongyuan-family specs without reading their descriptor.
        /// </summary>
        internal static DeviceSpec DetectDevice(HidDevice device)
        {
            return DetectDevice(device, out _, true);
        }

        internal static DeviceSpec DetectDevice(HidDevice device, out ReportLayout layout, bool identifyOnly = false)
        {
            // Assigned first so the out value is defined on every early null return.
            layout = default(ReportLayout);
            if (!EndpointCatalog.IsSupported(device.VendorID, device.ProductID))
            {
                return null;
            }
            try
            {
                // The product name is read only for these two vendor IDs; for any other device
                // FindEndpoint receives null.
                string productName = ((device.VendorID == 12815 || device.VendorID == 43173) ? device.GetProductName() : null);
                DeviceSpec spec = (identifyOnly ? null : EndpointCatalog.FindUsableEndpoint(device.VendorID, device.ProductID));
                if (spec == null)
                {
                    // A null DevicePath is replaced by a placeholder so the lookup always receives
                    // a path string.
                    spec = EndpointCatalog.FindEndpoint(device.VendorID, device.ProductID, device.DevicePath ?? StringTable.UnknownPath(), productName);
                }
                if (spec == null)
                {
                    return null;
                }
                if (identifyOnly && spec.UsesRongyuanFeature)
                {
                    return spec;
                }
                if (spec.UsesRongyuanFeature)
                {
                    // For Rongyuan families the device's own maximum feature length replaces the
                    // descriptor's value, and a non-positive length rejects the device.
                    int featureLength = device.GetMaxFeatureReportLength();
                    if (featureLength <= 0)
                    {
                        return null;
                    }
                    if (!ReportLocator.TryFindReport(spec.Family, device.GetReportDescriptor(), out layout))
                    {
                        string message = $"{StringTable.DescriptorMissPrefix()}{spec.Route}{StringTable.StringAt610()}{device.DevicePath}{StringTable.DescriptorMissSuffix()}";
                        Logger.Warn(message, StringTable.DescriptorMissSource(), StringTable.DescriptorMissTitle(), 36);
                        return null;
                    }
                    // The with-expression makes a copy of the layout with only FeatureLength
                    // replaced.
                    layout = layout with { FeatureLength = featureLength };
                    return spec;
                }
                if (!ReportLocator.TryFindReport(spec.Family, device.GetReportDescriptor(), out layout))
                {
                    return null;
                }
                // A nonzero FeatureLength means the protocol uses feature reports, so only the
                // feature capacity is checked. Otherwise both output and input capacities must
                // cover the layout; for example, an input maximum of 32 against a layout input of
                // 64 rejects the device.
                if (layout.FeatureLength != 0)
                {
                    if (device.GetMaxFeatureReportLength() < layout.FeatureLength)
                    {
                        return null;
                    }
                    return spec;
                }
                if (device.GetMaxOutputReportLength() < layout.OutputLength || device.GetMaxInputReportLength() < layout.InputLength)
                {
                    return null;
                }
                return spec;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Any failure other than cancellation, such as a descriptor that cannot be read,
                // turns into null so the caller skips the device.
                return null;
            }
        }

        /// <summary>
        /// Returns the first status that has both a model and a percent; otherwise it returns the
        /// best partial status seen, or the default.
        /// </summary>
        internal static DeviceBatteryStatus FindReadableDevice(IReadOnlyList<HidDevice> devices, DeviceSpec spec, string preferredPath, Func<long> elapsedMs, CancellationToken token, out string usedPath)
        {
            usedPath = null;
            DeviceBatteryStatus result = default(DeviceBatteryStatus);
            // Ordering by a bool in descending order puts the preferred path first. The stable
            // sort keeps every other device in its listed order.
            foreach (HidDevice item in devices.OrderByDescending((HidDevice device) => string.Equals(device.DevicePath, preferredPath, StringComparison.OrdinalIgnoreCase)))
            {
                token.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                if (elapsedMs() >= 3000)
                {
                    break;
                }
                ReportLayout layout;
                // Each device is detected again in full mode to obtain its layout. The != check
                // compares records by value, so an equal spec built separately still matches.
                DeviceSpec deviceDescriptor = DetectDevice(item, out layout, false);
                if (deviceDescriptor != spec)
                {
                    continue;
                }
                try
                {
                    token.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    // Checked again because detection itself may have used up the budget.
                    if (elapsedMs() >= 3000)
                    {
                        break;
                    }
                    using HidStream hidStream = item.Open();
                    // A null path falls back to the same placeholder that DetectDevice uses.
                    HidBatteryReader reader = new HidBatteryReader(hidStream, layout, elapsedMs, token, item.DevicePath ?? StringTable.UnknownPath());
                    DeviceBatteryStatus status = DeviceIdentifier.Identify(spec, reader);
                    token.ThrowIfCancellationRequested();
                    if (status.Model != null && status.Percent.HasValue)
                    {
                        usedPath = item.DevicePath;
                        return status;
                    }
                    // A status with a model replaces any earlier partial result. A foreign status
                    // is kept only while no model-bearing result exists: foreign, then model
                    // without percent, then foreign ends holding the second.
                    if (status.Model != null || (status.Foreign && result.Model == null))
                    {
                        result = status;
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                }
            }
            // usedPath stays null unless a complete status was found.
            return result;
        }

        /// <summary>
        /// Sends one output report, then polls reads until a reply passes every check or the
        /// deadline passes; returns null on timeout or when the budget is already spent.
        /// </summary>
        public byte[] WriteAndAwaitReply(byte[] request, byte reportId, int replyLength, Func<byte[], bool> isReply, int timeoutMs)
        {
            if (!CanContinue())
            {
                return null;
            }
            // The write timeout is the remaining budget, capped at 350 and floored at 1. For
            // example, at elapsed 2900 it is 100.
            stream.WriteTimeout = Math.Max(1, Math.Min(350, 3000 - (int)elapsedMs()));
            stream.Write(request, 0, request.Length);
            // The deadline never extends past the global 3000 limit, whatever timeoutMs is.
            long deadline = Math.Min(3000L, elapsedMs() + timeoutMs);
            byte[] buffer = new byte[replyLength];
            while (elapsedMs() < deadline)
            {
                token.ThrowIfCancellationRequested();
                // Short reads of at most 40 let the loop recheck cancellation and the deadline
                // often.
                stream.ReadTimeout = Math.Max(1, Math.Min(40, (int)(deadline - elapsedMs())));
                try
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    token.ThrowIfCancellationRequested();
                    // Reports of the wrong length, with a different first byte or rejected by
                    // isReply are dropped, and polling continues with the same buffer.
                    if (read == replyLength && buffer[0] == reportId && isReply(buffer))
                    {
                        return buffer;
                    }
                }
                catch (TimeoutException)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the feature report, waits briefly, then reads back a report of the layout's
        /// FeatureLength.
        /// </summary>
        public byte[] SendFeatureReport(byte[] report)
        {
            if (!CanContinue())
            {
                return null;
            }
            stream.SetFeature(report);
            // WaitOne returns true only when the token is cancelled during the 10 wait, which
            // turns the pause into a cancellable delay.
            if (token.WaitHandle.WaitOne(10))
            {
                token.ThrowIfCancellationRequested();
            }
            token.ThrowIfCancellationRequested();
            byte[] buffer = new byte[Layout.FeatureLength];
            stream.GetFeature(buffer);
            token.ThrowIfCancellationRequested();
            return buffer;
        }

        /// <summary>
        /// Cancellation and pause surface as exceptions; an exhausted budget is reported as false.
        /// </summary>
        private bool CanContinue()
        {
            token.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            return elapsedMs() < 3000;
        }
    }
}
