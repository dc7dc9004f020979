using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;

namespace Devices2;

/// <summary>
/// IHidDevice over a HidSharp device: its reports from the report descriptor and one stream,
/// opened on first use and reopened after Close.
/// </summary>
internal sealed class HidDeviceAdapter(HidDevice device, string physicalKey) : IHidDevice
{
    private HidStream? _stream;
    private IReadOnlyList<HidReport>? _reports;

    public string PhysicalKey => physicalKey;

    public string Path => device.DevicePath;

    public int ProductId => device.ProductID;

    public int VendorId => device.VendorID;

    public IReadOnlyList<HidReport> Reports => _reports ??= ReadReports();

    /// <summary>The product string, where the device names its protocol version ("v1", "H").</summary>
    public string BragiProtocol
    {
        get
        {
            try
            {
                return device.GetProductName() ?? string.Empty;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                return string.Empty;
            }
        }
    }

    private IReadOnlyList<HidReport> ReadReports()
    {
        try
        {
            var descriptor = device.GetReportDescriptor();
            return descriptor.InputReports.Select(report => new HidReport(ReportKind.Input, report.ReportID, report.Length))
                .Concat(descriptor.OutputReports.Select(report => new HidReport(ReportKind.Output, report.ReportID, report.Length)))
                .Concat(descriptor.FeatureReports.Select(report => new HidReport(ReportKind.Feature, report.ReportID, report.Length)))
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return Array.Empty<HidReport>();
        }
    }

    private HidStream Stream => _stream ??= device.Open();

    public void Close()
    {
        _stream?.Dispose();
        _stream = null;
    }

    public void SendFeatureReport(byte[] data) => Stream.SetFeature(data);

    public void SendOutputReport(byte[] data) => Stream.Write(data);

    /// <summary>Gets the feature report whose id is data[0] into data.</summary>
    public void SendRequest(byte[] data) => Stream.GetFeature(data);

    /// <summary>Reads one input report; 0 when none came within the timeout.</summary>
    public int ReadReport(byte[] data, int timeout)
    {
        Stream.ReadTimeout = Math.Max(1, timeout);
        try
        {
            return Stream.Read(data, 0, data.Length);
        }
        catch (TimeoutException)
        {
            return 0;
        }
    }

    public void Dispose() => Close();
}
