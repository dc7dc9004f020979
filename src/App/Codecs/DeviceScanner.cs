/*
 * Finds attached USB HID devices that match the legacy or modern product lists and turns each into
 * a HidDeviceInfo holding a key, the IDs, report parameters and a factory that opens a transport.
 * ScanAsync fetches a GUID map once, then for each matching device resolves a key, reads the
 * report descriptor and asks ReportParser whether the device is usable. The result is captured by
 * the factory, which throws later if the device is not usable. The nested transport opens its own
 * HidStream and talks through feature reports or through output and input reports, logging each
 * exchange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth.Services;
using HidSharp;
using HidSharp.Reports;
using Localization;

namespace App.Codecs;

internal static class DeviceScanner
{
    /// <summary>
    /// Builds a key from the brand name and the given name through CombineKey.
    /// </summary>
    internal static string ResolveName(string name)
    {
        return global::UsbCapture.DeviceScanner.CombineKey(StringTable.BrandName(), name);
    }

    internal static async Task<IReadOnlyList<HidDeviceInfo>> ScanAsync(CancellationToken cancellationToken)
    {
        // Checked before the GUID scan so that an already cancelled token stops work before any
        // device is touched. The token is checked again for each device and again when a transport
        // is opened.
        TimedTransport.CheckCancelled(cancellationToken);
        // The GUID map is fetched once and reused by ResolveDeviceKey for every device in the
        // loop. ConfigureAwait(false) keeps the rest of the scan off the caller's context.
        Dictionary<string, Guid> guids = await global::UsbCapture.DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(
            continueOnCapturedContext: false
        );
        List<HidDeviceInfo> result = [];
        // Only USB HID devices whose vendor and product IDs match either list are probed. A device
        // that matches both lists is treated as legacy, because isLegacy is tested first.
        foreach (HidDevice device in from d in DeviceList.Local.GetHidDevices()
                                     where global::UsbCapture.DeviceScanner.IsUsbDevice(d)
                                     where Protocol2.IsLegacyDevice(d.VendorID, d.ProductID)
                                         || Protocol2.IsModernDevice(d.VendorID, d.ProductID)
                                     select d
                )
        {
            TimedTransport.CheckCancelled(cancellationToken);
            bool isLegacy = Protocol2.IsLegacyDevice(device.VendorID, device.ProductID);
            // Resolved outside the try block, so a failure here ends the whole scan instead of
            // adding a fallback entry.
            string key = global::UsbCapture.DeviceScanner.ResolveDeviceKey(device, guids);
            if (!isLegacy)
            {
                // Modern devices get a suffix and their formatted product ID appended to the key.
                // Legacy keys are used as resolved.
                key = string.Concat(new string[3] {
                    key,
                    StringTable.ProductIdSuffix(),
                    device.ProductID.ToString(
                        StringTable.ProductIdFormat()
                    )
                });
            }
            try
            {
                ReportDescriptor reportDescriptor = device.GetReportDescriptor();
                // Each family looks for a different usage value in the descriptor. The result only
                // feeds ReportParser and the log.
                uint usage = isLegacy ? 0xFFFF0002u : 0xFF020002u;
                bool hasUsage = reportDescriptor.DeviceItems.Any((DeviceItem di) => di.Usages.GetAllValues().Contains(usage));
                // Defaults used for legacy devices, which exchange through feature reports and
                // never set a report ID, input report ID or length here.
                byte reportID = 0;
                byte inputReportID = 0;
                int maxReportLength = 64;
                bool isSupported;
                // Legacy support depends on the feature reports; modern support depends on the
                // output and input reports, which also yield the report ID, length and input
                // report ID.
                if (isLegacy)
                {
                    // Legacy support is decided from the feature reports alone, passed as
                    // (ReportID, Length) pairs along with the maximum feature length and whether
                    // reports carry IDs.
                    isSupported = ReportParser.HasPairingReport(
                        hasUsage,
                        device.DevicePath,
                        reportDescriptor.ReportsUseID,
                        device.GetMaxFeatureReportLength(),
                        reportDescriptor.FeatureReports.Select((d) => (d.ReportID, d.Length)).ToArray()
                    );
                }
                else
                {
                    // TryParseReport writes reportID, maxReportLength and inputReportID through
                    // its out parameters. These values are stored in the result even when it
                    // returns false.
                    isSupported = ReportParser.TryParseReport(
                        hasUsage,
                        device.GetMaxOutputReportLength(),
                        device.GetMaxInputReportLength(),
                        reportDescriptor.OutputReports.Select((d) => (d.ReportID, d.Length)).ToArray(),
                        reportDescriptor.InputReports.Select((d) => (d.ReportID, d.Length)).ToArray(),
                        out reportID,
                        out maxReportLength,
                        out inputReportID
                    );
                }
                // Writes one log line per probed device with the descriptor facts and the chosen
                // report parameters, whether or not the device is supported.
                Logger.Log(
                    $"{StringTable.ProbeLogPrefix()}{key}"
                    + $"{StringTable.LogPathLabel()}{device.DevicePath}"
                    + $"{StringTable.LogModeLabel()}{(isLegacy ? StringTable.LegacyModeName() : StringTable.ModernModeName())}"
                    + $"{StringTable.LogUsageLabel()}{usage.ToString(StringTable.StringAt653())}"
                    + $"{StringTable.LogHasUsageLabel()}{hasUsage}"
                    + $"{StringTable.LogInputLengthLabel()}{device.GetMaxInputReportLength()}"
                    + $"{StringTable.LogOutputLengthLabel()}{device.GetMaxOutputReportLength()}"
                    + $"{StringTable.LogFeatureLengthLabel()}{device.GetMaxFeatureReportLength()}"
                    + $"{StringTable.LogReportsUseIdLabel()}{reportDescriptor.ReportsUseID}"
                    + $"{StringTable.LogPolicyLabel()}{inputReportID.ToString(StringTable.ByteHexFormat())}"
                    + $"{StringTable.LogReportIdLabel()}{reportID.ToString(StringTable.ByteHexFormat())}"
                    + $"{StringTable.LogMaxLengthLabel()}{maxReportLength}"
                    + $"{StringTable.LogSupportedLabel()}{isSupported}",
                    StringTable.ScanMemberName(),
                    StringTable.SourceFilePath(),
                    44
                );
                // Unsupported devices are still listed. The factory delegate captures isSupported
                // and the token, so the failure appears only when a caller asks for a transport.
                // Each call opens a new HidTransport2 on the device.
                result.Add(new HidDeviceInfo(
                    key,
                    device.DevicePath,
                    (ushort)device.VendorID,
                    (ushort)device.ProductID,
                    isLegacy,
                    reportID,
                    maxReportLength,
                    inputReportID,
                    delegate
                    {
                        TimedTransport.CheckCancelled(cancellationToken);
                        if (!isSupported)
                        {
                            throw new NotSupportedException(StringTable.UnsupportedProbeMessage());
                        }
                        return new HidTransport2(device);
                    }
                ));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it aborts the scan rather than being caught and
                // logged as a probe failure by the next handler.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(
                    $"{StringTable.ProbeFailedLogPrefix()}{device.DevicePath}"
                    + $"{StringTable.LogHResultLabel()}{ex.HResult.ToString(StringTable.StringAt653())}"
                    + $"{StringTable.LogMessageLabel()}{ex.Message}",
                    StringTable.ScanMemberName(),
                    StringTable.SourceFilePath(),
                    57
                );
                // A device whose probe threw is still listed with the same key and IDs, but with
                // default report values (0, 64, 0) and a factory that always throws.
                result.Add(new HidDeviceInfo(
                    key,
                    device.DevicePath,
                    (ushort)device.VendorID,
                    (ushort)device.ProductID,
                    isLegacy,
                    0,
                    64,
                    0,
                    delegate
                    {
                        throw new NotSupportedException(StringTable.UnsupportedDeviceMessage());
                    }
                ));
            }
        }
        // The list keeps enumeration order and is empty when no device matches.
        return result;
    }

    /// <summary>
    /// Wraps one open HidStream. WriteChunk and Finish use feature reports, while AppendChunk and
    /// ReadChunk use output and input reports. The caller owns the instance and must dispose it to
    /// close the stream.
    /// </summary>
    private sealed class HidTransport2 : IStreamTransform, IDisposable
    {
        private readonly HidStream stream;
        private readonly string devicePath;
        private readonly byte[] inputBuffer;

        internal HidTransport2(HidDevice device)
        {
            devicePath = device.DevicePath;
            // The buffer is at least one byte, so it stays usable even when the device reports no
            // input length.
            inputBuffer = new byte[Math.Max(1, device.GetMaxInputReportLength())];
            stream = device.Open();
            // Starting timeouts in milliseconds. ReadChunk replaces the read timeout on every
            // call.
            stream.ReadTimeout = 200;
            stream.WriteTimeout = 500;
        }

        public void WriteChunk(byte[] data)
        {
            // The handler's constructor arguments are only capacity hints; the text comes from the
            // appended StringTable parts. The whole payload is logged in hex before it is sent.
            System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(38, 3);
            message.AppendLiteral(StringTable.FeatureWriteLogPrefix());
            message.AppendFormatted(devicePath);
            message.AppendLiteral(StringTable.LogLengthLabel());
            message.AppendFormatted<int>(data.Length);
            message.AppendLiteral(StringTable.LogDataLabel());
            message.AppendFormatted(Convert.ToHexString(data));
            Logger.Log(message.ToStringAndClear(), StringTable.WriteChunkMemberName(), StringTable.SourceFilePath(), 76);
            // Sends the buffer unchanged as one feature report.
            stream.SetFeature(data);
        }

        public byte[] Finish()
        {
            // A fixed 65-byte buffer is read whatever the device's feature length is, and the full
            // buffer is both logged and returned.
            byte[] data = new byte[65];
            stream.GetFeature(data);
            System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(38, 3);
            message.AppendLiteral(StringTable.FeatureReadLogPrefix());
            message.AppendFormatted(devicePath);
            message.AppendLiteral(StringTable.LogLengthLabel());
            message.AppendFormatted<int>(data.Length);
            message.AppendLiteral(StringTable.LogDataLabel());
            message.AppendFormatted(Convert.ToHexString(data));
            Logger.Log(message.ToStringAndClear(), StringTable.FinishMemberName(), StringTable.SourceFilePath(), 82);
            return data;
        }

        public void AppendChunk(byte[] data)
        {
            System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(37, 3);
            message.AppendLiteral(StringTable.OutputWriteLogPrefix());
            message.AppendFormatted(devicePath);
            message.AppendLiteral(StringTable.LogLengthLabel());
            message.AppendFormatted<int>(data.Length);
            message.AppendLiteral(StringTable.LogDataLabel());
            message.AppendFormatted(Convert.ToHexString(data));
            Logger.Log(message.ToStringAndClear(), StringTable.AppendChunkMemberName(), StringTable.SourceFilePath(), 87);
            // Writes the whole array as an output report, bounded by the stream's write timeout.
            stream.Write(data, 0, data.Length);
        }

        public byte[] ReadChunk(int timeout)
        {
            // The caller's timeout stays set on the stream after this call.
            stream.ReadTimeout = timeout;

            int bytesRead = stream.Read(inputBuffer, 0, inputBuffer.Length);
            // Copies only the bytes read, so reusing the shared inputBuffer on the next read does
            // not change data already returned.
            byte[] data = MemoryExtensions.AsSpan(inputBuffer, 0, bytesRead).ToArray();
            // Only reports at least six bytes long with this exact header in bytes 1 to 5 are
            // logged in hex. Any other report is logged as a placeholder, though its length is
            // still logged.
            bool hasHeader = data.Length >= 6 && data[1] == 170 && data[2] == 85 && data[3] == 204 && data[4] == 51 && data[5] == 14;

            Logger.Log($"{StringTable.InputReadLogPrefix()}{devicePath}{StringTable.LogLengthLabel()}{bytesRead}{StringTable.LogDataLabel()}{(hasHeader ? Convert.ToHexString(data) : StringTable.HiddenDataPlaceholder())}", StringTable.ReadChunkMemberName(), StringTable.SourceFilePath(), 96);
            return data;
        }

        public void Dispose()
        {
            // Closes the stream opened in the constructor.
            stream.Dispose();
        }
    }
}
