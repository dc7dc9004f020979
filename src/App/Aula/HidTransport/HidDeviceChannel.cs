/*
 * Wraps one opened HID stream as an IRequestSession with at most one asynchronous read
 * outstanding, so replies that arrive between Receive calls wait in the pending read. Receive
 * waits on that read with a timeout, returns a copy of the bytes, and starts the next read
 * straight away. Dispose closes the stream and ends any pending read in the background.
 * FindDevices lists HID devices with the supported vendor and product IDs and decides which ones
 * get an opener.
 */
using System.Linq;
using Core;
using HidSharp;
using HidSharp.Reports;
using EasyBluetooth.Services;

namespace App.Aula.HidTransport;

/// <summary>
/// 长连接通道：以 BeginRead 异步执行 HID 读取，只要不显式中断就不会停止
/// </summary>
internal sealed class HidDeviceChannel : IRequestSession {
    private readonly HidSharp.HidStream stream;
    private IAsyncResult? pendingRead;
    private readonly byte[] buffer = new byte[AulaProtocol.ReportLength];

    public HidDeviceChannel(HidSharp.HidDevice device) {
        PauseGate.ThrowIfDisallowed();
        stream = device.Open();
        // Reads never time out on their own, because Receive bounds the wait through the wait
        // handle. Writes give up after 250 ms.
        stream.ReadTimeout = -1;
        stream.WriteTimeout = 250;
    }

    public void Open() {
        if (pendingRead == null) {
            pendingRead = stream.BeginRead(buffer, 0, buffer.Length, null, null);
        }
    }

    public void Send(byte[] packet) {
        PauseGate.ThrowIfDisallowed();
        stream.Write(packet);
    }

    public byte[]? Receive(int timeoutMs, System.Threading.CancellationToken token) {
        token.ThrowIfCancellationRequested();
        Open();
        System.IAsyncResult read = pendingRead!;
        // Index 0 means the read finished and index 1 means the token fired. On timeout the read
        // stays pending, and the next call picks up its data.
        int signaled = System.Threading.WaitHandle.WaitAny([read.AsyncWaitHandle, token.WaitHandle], timeoutMs);
        token.ThrowIfCancellationRequested();
        if (signaled == System.Threading.WaitHandle.WaitTimeout) {
            return null;
        }

        int count = stream.EndRead(read);
        read.AsyncWaitHandle.Dispose();
        pendingRead = null;
        // Zero bytes means the stream ended, and this is treated as a failure rather than an empty
        // reply.
        if (count <= 0) {
            throw new System.IO.IOException("Aula HID 输入流在读取期间返回了结束状态");
        }

        // The data is copied because the read started next reuses the shared buffer.
        byte[] data = buffer.AsSpan(0, count).ToArray();
        Open();
        return data;
    }

    public void Dispose() {
        System.IAsyncResult? read = pendingRead;
        pendingRead = null;
        stream.Dispose();
        if (read == null) {
            return;
        }

        // After the stream is disposed, the pending read is ended on another thread with any error
        // ignored, so its wait handle is released without blocking Dispose.
        _ = System.Threading.Tasks.Task.Run(() => {
            try {
                stream.EndRead(read);
            } catch { } finally {
                read.AsyncWaitHandle.Dispose();
            }
        });
    }

    /// <summary>
    /// 在 Aula 电池 ReportID 19/长度 20 上发现匹配设备
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<HidCandidate> FindDevices(System.Collections.Generic.IReadOnlyDictionary<string, System.Guid> knownGuids) {
        System.Collections.Generic.List<HidCandidate> candidates = new();
        foreach (HidSharp.HidDevice device in
                 HidSharp.DeviceList.Local.GetHidDevices().Where(q => AulaProtocol.IsSupportedDevice(q.VendorID, q.ProductID))) {
            PauseGate.ThrowIfDisallowed();
            string key = global::UsbCapture.DeviceScanner.ResolveDeviceKey(device, knownGuids);
            // Each matching device is listed once without an opener, so its key stays known even
            // if the descriptor check below fails or throws.
            candidates.Add(new HidCandidate(key, device.DevicePath, null));
            try {
                HidSharp.Reports.ReportDescriptor descriptor = device.GetReportDescriptor();
                // Page 0xFF02 and usage 0x0002 are combined here as one 32-bit usage value.
                bool hasVendorUsage = descriptor.DeviceItems.Any(q => q.Usages.GetAllValues().Contains(0xFF020002u));
                bool hasInput = descriptor.InputReports.Any(q => q is { ReportID: AulaProtocol.ReportId, Length: AulaProtocol.ReportLength });
                bool hasOutput = descriptor.OutputReports.Any(q => q is { ReportID: AulaProtocol.ReportId, Length: AulaProtocol.ReportLength });
                EasyBluetooth.Services.Logger.Info(
                    $"Aula HID 枚举：路径={device.DevicePath}，含0xFF02八字专用集合={hasVendorUsage}，ReportID={descriptor.ReportsUseID}，入口19/20={hasInput}，出口19/20={hasOutput}，InputLength={device.GetMaxInputReportLength()}，OutputLength={device.GetMaxOutputReportLength()}");
                if (!AulaProtocol.IsValidHandshake(hasVendorUsage ? 0xFF02 : 0, hasVendorUsage ? 0x0002 : 0, descriptor.ReportsUseID, hasInput,
                        device.GetMaxInputReportLength(), hasOutput, device.GetMaxOutputReportLength())) {
                    continue;
                }

                // A second entry for the same path carries the opener. Only devices that pass
                // IsValidHandshake get one.
                candidates.Add(new HidCandidate(key, device.DevicePath, () => new HidDeviceChannel(device)));
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                EasyBluetooth.Services.Logger.Warn(
                    $"Aula HID 枚举跳过：路径={device.DevicePath}，错误={ex.HResult:x}，信息={ex.Message}");
            }
        }

        return candidates;
    }
}
