/*
 * Wraps one HidSharp HID interface as a DeviceBase. It exposes the interface's path, vendor and
 * product ids, and forwards feature, write and read calls to a HidStream that OpenStream creates
 * on first use. The report list is built from the report descriptor on first access and then kept.
 * Dispose closes the stream and clears it, so a later OpenStream opens a fresh one.
 */
using App.Devices;
using HidSharp;

namespace Plugins3;

/// <summary>
/// DeviceBase over one HidSharp interface. Reports lists the descriptor's input, output and feature
/// reports (lengths include the report id byte); OpenStream must come before any report call, and
/// a read that times out gives 0.
/// </summary>
internal sealed class HidDeviceConnection(HidDevice device, string physicalKey) : DeviceBase
{
    /// <summary>
    /// Null until OpenStream and again after Dispose; the Stream property throws while it is null.
    /// </summary>
    private HidStream? _stream;
    /// <summary>
    /// Filled by the first Reports access; a failed descriptor read leaves an empty array here, and
    /// that empty array is kept too.
    /// </summary>
    private IReadOnlyList<FrameHeader>? _reports;

    public string PhysicalKey => physicalKey;

    public string Path => device.DevicePath;

    public int VendorId => device.VendorID;

    public int ProductId => device.ProductID;

    public IReadOnlyList<FrameHeader> Reports => _reports ??= ReadReports();

    public void OpenStream() => _stream ??= device.Open();

    public void SendFeatureReport(byte[] buffer) => Stream.SetFeature(buffer);

    public void GetFeatureReport(byte[] buffer) => Stream.GetFeature(buffer);

    public void WriteReport(byte[] buffer) => Stream.Write(buffer);

    public int ReadReport(byte[] buffer, int timeoutMs)
    {
        // Timeouts of zero or below become 1 ms, e.g. 0 gives 1.
        Stream.ReadTimeout = Math.Max(1, timeoutMs);
        try
        {
            return Stream.Read(buffer, 0, buffer.Length);
        }
        catch (TimeoutException)
        {
            return 0;
        }
    }

    public void Dispose()
    {
        _stream?.Dispose();
        // Clearing the field lets OpenStream open a new stream, and a second Dispose does nothing.
        _stream = null;
    }

    private HidStream Stream => _stream ?? throw new InvalidOperationException("HID interface not open: " + device.DevicePath);

    private IReadOnlyList<FrameHeader> ReadReports()
    {
        try
        {
            var descriptor = device.GetReportDescriptor();
            return descriptor.InputReports.Select(r => new FrameHeader(ReportKind.Input, r.ReportID, r.Length))
                .Concat(descriptor.OutputReports.Select(r => new FrameHeader(ReportKind.Output, r.ReportID, r.Length)))
                .Concat(descriptor.FeatureReports.Select(r => new FrameHeader(ReportKind.Feature, r.ReportID, r.Length)))
                .ToArray();
        }
        catch (Exception)
        {
            // Any exception from fetching or parsing the descriptor yields an empty list rather
            // than failing the caller.
            return Array.Empty<FrameHeader>();
        }
    }
}
