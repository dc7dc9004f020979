/*
 * Opens a matching HID interface and exchanges fixed 90-byte feature report payloads with it.
 * OpenAsync scans on a worker thread and throws when nothing matches. WriteAsync and ReadAsync
 * then share one handle and hold a one-slot semaphore, so only one transfer runs at a time. Each
 * shifts the payload by one byte inside a buffer sized to the device's feature report length, and
 * DisposeAsync closes the handle and semaphore.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceProfiles;
using MouseMode.Ui;
using EasyBluetooth.Properties;

namespace Plugins;

public sealed class FeatureReportDevice : HidDeviceBase, IAsyncDisposable
{
    private const int MinimumBufferSize = 91;
    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;
    private readonly int _featureLength;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;

    private FeatureReportDevice(Microsoft.Win32.SafeHandles.SafeFileHandle handle, int featureLength)
    {
        _handle = handle;
        // Raised to at least 91 so the buffer always holds one leading byte plus the 90-byte
        // payload. A device reporting exactly 90 gets a 91-byte buffer.
        _featureLength = Math.Max(featureLength, MinimumBufferSize);
    }

    public static Task<FeatureReportDevice> OpenAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(
            () => FindDevice(cancellationToken) ?? throw new InvalidOperationException(AppStrings.ViperV4ProNotFound),
            cancellationToken);
    }

    private static FeatureReportDevice? FindDevice(CancellationToken cancellationToken)
    {
        // Keeps product IDs 0x00E5 or 0x00E6 whose feature report is at least 90 bytes and prefers
        // the largest, so a smaller interface of the same device is passed over.
        var candidate = HidDeviceScanner.Enumerate(0x1532, null)
            .Where(device => device.ProductId is 0x00E5 or 0x00E6)
            .Where(device => device.FeatureReportLength >= 90)
            .OrderByDescending(device => device.FeatureReportLength)
            .FirstOrDefault();

        if (candidate is null)
        {
            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();
        return new FeatureReportDevice(DeviceFileIo.Open(candidate.DevicePath, false), candidate.FeatureReportLength);
    }

    public async Task WriteAsync(byte[] report, CancellationToken cancellationToken = default)
    {
        if (report?.Length != 90)
        {
            throw new ArgumentException("Expected a 90-byte Razer Synapse report payload.", nameof(report));
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureOpen();
            var packet = new byte[_featureLength];
            // Byte 0 stays zero and the payload fills bytes 1 to 90. Any bytes past that also stay
            // zero.
            Array.Copy(report, 0, packet, 1, report.Length);
            // The blocking call runs on the thread pool, and the token only stops it before it
            // starts.
            await Task.Run(() => DeviceFileIo.SetFeature(_handle, packet, false), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<byte[]> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureOpen();
            var buffer = new byte[_featureLength];
            await Task.Run(() => DeviceFileIo.GetFeature(_handle, buffer, false), cancellationToken).ConfigureAwait(false);
            var report = new byte[90];
            // Drops byte 0 and returns bytes 1 to 90, the same layout WriteAsync sends.
            Array.Copy(buffer, 1, report, 0, report.Length);
            return report;
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        // The flag makes a second dispose a no-op.
        if (!_disposed)
        {
            _disposed = true;
            _handle.Dispose();
            _gate.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    private void EnsureOpen()
    {
        if (_disposed || _handle.IsClosed || _handle.IsInvalid)
        {
            throw new Win32Exception(AppStrings.DeviceHandleClosed);
        }
    }
}
