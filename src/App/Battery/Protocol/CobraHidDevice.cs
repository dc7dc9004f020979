using DeviceProfiles;
using HidSharp;

namespace App.Battery.Protocol;

/// <summary>
/// The Cobra's 90-byte feature-report interface, opened with HidSharp. Frames go out and come
/// back behind a leading report id byte of 0, as FeatureReportDevice does for the Viper.
/// </summary>
internal sealed class CobraHidDevice : HidDeviceBase
{
    private const int RazerVendorId = 0x1532;

    private readonly HidStream _stream;
    private readonly int _featureLength;

    private CobraHidDevice(HidStream stream, int featureLength)
    {
        _stream = stream;
        _featureLength = featureLength;
    }

    /// <summary>Null when no Cobra with a control interface is connected.</summary>
    public static Task<HidDeviceBase?> OpenAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // The control interface is the one whose feature report holds a whole frame plus the
            // report id byte.
            HidDevice? device = DeviceList.Local.GetHidDevices(RazerVendorId)
                .Where(candidate => candidate.ProductID is CobraClient.WiredProductId or CobraClient.WirelessProductId)
                .Where(candidate => candidate.GetMaxFeatureReportLength() > ReportFrame.FrameLength)
                .OrderByDescending(candidate => candidate.GetMaxFeatureReportLength())
                .FirstOrDefault();
            if (device == null)
            {
                return null;
            }

            cancellationToken.ThrowIfCancellationRequested();
            return (HidDeviceBase?)new CobraHidDevice(device.Open(), device.GetMaxFeatureReportLength());
        }, cancellationToken);
    }

    public Task WriteAsync(byte[] data, CancellationToken cancellationToken = default)
    {
        var packet = new byte[_featureLength];
        Array.Copy(data, 0, packet, 1, data.Length);
        return Task.Run(() => _stream.SetFeature(packet), cancellationToken);
    }

    public async Task<byte[]> ReadAsync(CancellationToken cancellationToken = default)
    {
        var buffer = new byte[_featureLength];
        await Task.Run(() => _stream.GetFeature(buffer), cancellationToken).ConfigureAwait(false);
        return buffer.AsSpan(1, ReportFrame.FrameLength).ToArray();
    }

    public ValueTask DisposeAsync()
    {
        _stream.Dispose();
        return ValueTask.CompletedTask;
    }
}
