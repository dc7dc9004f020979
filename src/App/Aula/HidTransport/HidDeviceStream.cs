/*
 * Opens a HID device only if its report descriptor can carry the protocol for the identity's
 * family, then wraps the stream as a response session. Open takes the report ID and lengths from
 * BatteryReader.ProtocolFor. For the Busy family, requests go out as feature reports; otherwise
 * they go out as output reports. The input report IDs accepted in the matching item, with their
 * longest lengths, are kept so that reads can drop or trim unrelated reports. Open returns null
 * when no item fits, and the session owns the opened stream.
 */
using Core;
using EasyBluetooth.Services;
using HidSharp;
using HidSharp.Reports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace App.Aula.HidTransport;

sealed class HidDeviceStream : IResponseSession, IDisposable
{
    private readonly HidDevice _device;
    private readonly HidStream _stream;
    /// <summary>
    /// In feature mode this holds the device's maximum feature length; otherwise it holds the
    /// chosen output report's length.
    /// </summary>
    private readonly int _requestLength;
    /// <summary>
    /// This is nonzero only in feature mode. It switches SendChunk to SetFeature and bounds
    /// ReadFeature.
    /// </summary>
    private readonly int _featureLength;
    private readonly IReadOnlyDictionary<byte, int> _inputs;

    public HidDeviceStream(HidDevice device, HidStream stream, int requestLength, int featureLength, IReadOnlyDictionary<byte, int> inputs)
    {
        _device = device;
        _stream = stream;
        _requestLength = requestLength;
        _featureLength = featureLength;
        _inputs = inputs;
    }

    public int RequestLength => _requestLength;

    internal static IResponseSession Open(
        HidDevice device,
        DeviceIdentity2 identity,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        var (reportId, minLength, inputLength) = BatteryReader.ProtocolFor(identity.Family);
        var useFeature = identity.Family == ChannelKind.Busy;
        var maxInput = device.GetMaxInputReportLength();
        var maxOutput = device.GetMaxOutputReportLength();
        var maxFeature = device.GetMaxFeatureReportLength();
        foreach (var item in device.GetReportDescriptor().DeviceItems)
        {
            // Only descriptor items that declare the identity's usage are considered.
            if (item.Usages.GetAllValues().Contains(identity.Usage))
            {
                var report = (useFeature ? item.FeatureReports : item.OutputReports)
                    .FirstOrDefault(r => r.ReportID == reportId && r.Length >= minLength);
                // The report must also fit within the device's maximum length for its kind.
                if (report is not null && report.Length <= (useFeature ? maxFeature : maxOutput))
                {
                    // Inputs shorter than 2 bytes or longer than the device maximum are dropped,
                    // and for the Ready family only ID 0 is kept. For each ID the longest length
                    // wins: ID 5 declared at 33 and 65 maps to 65.
                    var inputs = item.InputReports.Where(r => r.Length >= 2 && r.Length <= maxInput)
                        .Where(r => identity.Family != ChannelKind.Ready || r.ReportID == 0)
                        .GroupBy(r => r.ReportID).ToDictionary(g => g.Key, g => g.Max(r => r.Length));
                    // Output mode also needs an input report long enough for the reply; otherwise
                    // the search moves on to the next item.
                    if (useFeature || inputs.Values.Any(length => length >= inputLength))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();
                        Logger.Debug($"HID open {identity.Route} path={device.DevicePath} usage=0x{identity.Usage:X8} lengths={maxInput}/{maxOutput}/{maxFeature} report=0x{reportId:X2}/{report.Length}");
                        return new HidDeviceStream(device, device.Open(), useFeature ? maxFeature : report.Length,
                            useFeature ? report.Length : 0, inputs);
                    }
                }
            }
        }
        // Reached when no item passed every check, so callers must handle a null session.
        Logger.Debug($"HID no matching report {identity.Route} path={device.DevicePath} usage=0x{identity.Usage:X8} report=0x{reportId:X2}/{minLength} input>={inputLength} lengths={maxInput}/{maxOutput}/{maxFeature}");
        return null;
    }

    public void SendChunk(byte[] data, int timeout)
    {
        // Timeouts are set on each call, because reads and writes share one stream.
        _stream.WriteTimeout = timeout;
        Logger.Debug($"HID {(_featureLength > 0 ? "feature" : "output")} write path={_device.DevicePath} length={data.Length} data={Convert.ToHexString(data)}");
        if (_featureLength > 0)
        {
            _stream.SetFeature(data);
            return;
        }
        _stream.Write(data);
    }

    public byte[] ReceiveChunk(int timeout)
    {
        _stream.ReadTimeout = timeout;
        var buffer = new byte[_device.GetMaxInputReportLength()];
        try
        {
            var read = _stream.Read(buffer, 0, buffer.Length);
            // Byte 0 is the report ID. Undeclared IDs and empty reads give an empty array, as a
            // timeout does. A 65-byte read of an ID declared at 33 returns its first 33 bytes.
            return read > 0 && _inputs.TryGetValue(buffer[0], out var length)
                ? buffer[..Math.Min(read, length)]
                : Array.Empty<byte>();
        }
        catch (TimeoutException)
        {
            return Array.Empty<byte>();
        }
    }

    public byte[] ReadFeature(byte reportId)
    {
        // The buffer is sized by _requestLength, which in feature mode is the device's maximum
        // feature length. In output mode _featureLength is 0, so the result is empty.
        var buffer = new byte[_requestLength];
        buffer[0] = reportId;
        _stream.GetFeature(buffer);
        return buffer[.._featureLength];
    }

    /// <summary>
    /// Closes the stream opened in Open.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}
