/*
 * Opens a HID device path for synchronous I/O and exchanges fixed-size feature reports with it.
 * CreateBarracudaProCore scans the vendor's HID devices, sorts the candidates and returns a
 * wrapper around the first path that opens, while OpenDevice wraps a path the caller already
 * holds. A send wraps a 90-byte ReportFrame after one leading zero byte, and a read strips that
 * byte off again. Both run under one semaphore so a set and a get never overlap on the shared
 * handle. DisposeAsync releases the semaphore and handle once, after which both report methods
 * throw.
 */
using App.Battery.Protocol;
using DeviceProfiles;
using EasyBluetooth.Services;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using MouseMode.Ui;

namespace App.Battery;

public sealed class HidFeatureDevice : DeviceConnection, IAsyncDisposable
{
    /// <summary>
    /// Smallest buffer used for any feature report: one leading byte plus the 90-byte frame.
    /// </summary>
    private const int FeatureReportLength = 91;

    private readonly SafeFileHandle _handle;
    private readonly int _reportLength;
    private readonly string _devicePath;
    /// <summary>
    /// Single-entry gate around the shared handle, so one caller's set and another caller's get
    /// cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    private bool _disposed;

    private HidFeatureDevice(
        SafeFileHandle handle,
        int featureReportLength,
        string devicePath)
    {
        _handle = handle;
        // Clamped so buffers are never shorter than 91 bytes. A discovery candidate that reports
        // only 90 still gets 91-byte buffers.
        _reportLength = Math.Max(featureReportLength, FeatureReportLength);
        _devicePath = devicePath;
    }

    internal static Task<DeviceConnection> OpenDevice(
        string devicePath,
        int featureReportLength,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Unlike discovery, which accepts 90, a direct open requires the full 91 bytes.
        if (featureReportLength < FeatureReportLength)
        {
            throw new InvalidOperationException(
                "完美对战平台 HidSharp 线程兼容 Transport 的特性报告长度不足。");
        }

        return Task.FromResult<DeviceConnection>(
            new HidFeatureDevice(
                DeviceFileIo.Open(devicePath, overlapped: false),
                featureReportLength,
                devicePath));
    }

    public static Task<HidFeatureDevice?> FindDeviceAsync(
        CancellationToken cancellationToken = default)
    {
        // Throws inside the task when no candidate opens, so the returned task faults rather than
        // completing with null.
        return Task.Run(
            () => CreateBarracudaProCore(cancellationToken)
            ?? throw new InvalidOperationException("未找到巴塞利斯蛇 Pro 的 Interface 0 控制设备路径。"),
            cancellationToken);
    }

    public static Task<HidFeatureDevice?> TryFindDeviceAsync(
        CancellationToken cancellationToken = default)
    {
        // Same scan as FindDeviceAsync, but completes with null when no candidate opens.
        return Task.Run(
            () => CreateBarracudaProCore(cancellationToken),
            cancellationToken);
    }

    private static HidFeatureDevice? CreateBarracudaProCore(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Candidates with at least 91 bytes come first, then longer reports, then paths in
        // case-insensitive order, so repeated scans try them in the same order. Example: lengths
        // 90, 91 and 129 are tried as 129, 91, 90.
        var candidates = HidDeviceScanner
            .Enumerate(BarracudaConstants.VendorId)
            .Where(device => device.ProductId == 219)
            .Where(device => device.FeatureReportLength >= 90)
            .OrderByDescending(device => device.FeatureReportLength >= FeatureReportLength)
            .ThenByDescending(device => device.FeatureReportLength)
            .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (candidates.Count == 0)
        {
            return null;
        }

        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var handle = DeviceFileIo.Open(candidate.DevicePath, overlapped: false);

                return new HidFeatureDevice(
                    handle,
                    candidate.FeatureReportLength,
                    candidate.DevicePath);
            }
            catch (Exception ex)
            {
                // A path that fails to open is logged and the next candidate is tried. Null is
                // returned only after every candidate has failed.
                Logger.Log(
                    $"打开 Razer 巴塞利斯蛇 Pro 控制设备失败：{candidate.DevicePath}，"
                    + $"Feature 报告长度：{candidate.FeatureReportLength}。{ex.Message}",
                    "控制通道",
                    "设备发现",
                    79);
            }
        }

        return null;
    }

    public async Task SendFeatureReportAsync(
        byte[] requestFrame,
        CancellationToken cancellationToken = default)
    {
        ThrowIfCompletelyDisposed();
        // The frame is validated before waiting, so a bad frame throws without taking the
        // semaphore.
        ValidateRequestFrame(requestFrame);

        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var outputReport = CreateOutputReport(requestFrame);

            // The blocking call runs on the thread pool. The token can only stop it before it
            // starts, and the semaphore stays held until the call returns.
            await Task.Run(
                    () => DeviceFileIo.SetFeature(_handle, outputReport, overlapped: false),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task<byte[]> GetFeatureReportAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfCompletelyDisposed();

        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // The leading byte is zero and the frame bytes follow it; GetFeature fills this buffer
            // in place.
            var inputReport = new byte[Math.Max(_reportLength, FeatureReportLength)];
            inputReport[0] = 0x00;

            await Task.Run(
                    () => DeviceFileIo.GetFeature(
                        _handle,
                        inputReport,
                        overlapped: false),
                    cancellationToken)
                .ConfigureAwait(false);

            return ExtractFrame(inputReport);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// A second call returns at once because the flag is set before anything is disposed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }

        _disposed = true;

        _semaphore.Dispose();
        _handle.Dispose();

        return ValueTask.CompletedTask;
    }

    private byte[] CreateOutputReport(byte[] requestFrame)
    {
        var outputReport = new byte[Math.Max(_reportLength, FeatureReportLength)];
        outputReport[0] = 0x00;
        // Example: a 90-byte frame lands in bytes 1 to 90 of a 91-byte report, and any longer tail
        // stays zero.
        Array.Copy(requestFrame, 0, outputReport, 1, requestFrame.Length);

        return outputReport;
    }

    private static byte[] ExtractFrame(byte[] inputReport)
    {
        var responseFrame = new byte[ReportFrame.FrameLength];

        // Callers always pass at least 91 bytes, so this branch drops the leading byte. The else
        // branch copies from index 0 for shorter arrays.
        if (inputReport.Length >= FeatureReportLength)
        {
            Array.Copy(inputReport, 1, responseFrame, 0, ReportFrame.FrameLength);
        }
        else
        {
            Array.Copy(inputReport, 0, responseFrame, 0, Math.Min(inputReport.Length, responseFrame.Length));
        }

        return responseFrame;
    }

    private static void ValidateRequestFrame(byte[]? frame)
    {
        if (frame == null)
        {
            throw new ArgumentNullException(nameof(frame));
        }

        if (frame.Length != ReportFrame.FrameLength)
        {
            throw new ArgumentException(
                $"Feature report frame must be {ReportFrame.FrameLength} bytes.",
                nameof(frame));
        }
    }

    private void ThrowIfCompletelyDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(HidFeatureDevice));
        }

        // Besides disposal, an invalid or already closed handle raises a Win32Exception, and the
        // device has to be rediscovered and reopened.
        if (_handle.IsInvalid || _handle.IsClosed)
        {
            throw new Win32Exception(
                "HID 控制备用句柄已经关闭。请重新执行设备发现并打开控制连接。");
        }
    }
}
