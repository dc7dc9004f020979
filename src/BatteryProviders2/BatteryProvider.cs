/*
 * Reads battery levels from supported HID devices and reports them through a provider context.
 * Both public entry points store the context and run one serialized discovery: a semaphore admits
 * one scan at a time, the Bluetooth GUID map is fetched asynchronously, and the blocking HID work
 * runs on a thread-pool task. Discovery groups matching USB HID interfaces by a resolved device
 * key and keeps one BatteryDevice per key in a shared dictionary. It probes each group's
 * interfaces within a time budget, then drops, and reports the removal of, any stored device whose
 * key was not seen in this scan. PauseGate and the cancellation token are checked between steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using EasyBluetooth;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Microsoft.Win32.SafeHandles;
using Protocol;
using UsbCapture;
using EasyBluetooth.Properties;

namespace BatteryProviders2;

/// <summary>
/// 直连 HID 电池读取工具
/// 通过设备接口路径匹配 Windows 蓝牙设备，直接向 HID 输入/输出句柄发送指令，
/// 不依赖任何全局 HID 同步输入上下文。
/// </summary>
internal sealed class BatteryProvider : IBatteryProvider
{
    public string Name => Strings.EasySSBLEBatteryProviderName;

    /// <summary>
    /// Keys are the "hid"-prefixed group keys from EnumerateCandidateDevices, compared
    /// case-insensitively, so a device's state and preferred path carry over between scans while
    /// that device stays present.
    /// </summary>
    private readonly ConcurrentDictionary<string, BatteryDevice> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A count of 1 makes DiscoverAsync exclusive, so a second call waits (cancellably) instead of
    /// running against the same devices at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Overwritten by each public call and read by RemoveMissingDevices to report removals.
    /// </summary>
    private IBatteryProviderContext? _context;

    public async Task StartScanAsync(
        IBatteryProviderContext context,
        CancellationToken cancellationToken)
    {
        _context = context;

        await DiscoverAsync(
            context,
            null,
            cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the same discovery as a scan, but the given level is sent to the context for every
    /// found device before that device's own read result is applied.
    /// </summary>
    public async Task ReportValueAsync(
        IBatteryProviderContext context,
        int level,
        CancellationToken cancellationToken)
    {
        _context = context;

        await DiscoverAsync(
            context,
            level,
            cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task DiscoverAsync(
        IBatteryProviderContext context,
        int? level,
        CancellationToken cancellationToken)
    {
        // The wait comes before the try, so Release only runs when the semaphore was actually
        // acquired.
        await _gate.WaitAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            PauseGate.ThrowIfDisallowed();

            Dictionary<string, Guid> bleDevices =
                await DeviceScanner
                    .ScanGuidsAsync(cancellationToken)
                    .ConfigureAwait(false);

            // HID enumeration and reads block, so they run off the caller's thread; the token
            // passed to Task.Run only prevents the work from starting.
            await Task.Run(
                () => DiscoverCore(
                    context,
                    bleDevices,
                    level,
                    cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void DiscoverCore(
        IBatteryProviderContext context,
        Dictionary<string, Guid> bleDevices,
        int? level,
        CancellationToken cancellationToken)
    {
        // Cancellation ends the scan silently and other errors are only logged, but
        // PauseBlockedException is excluded from both filters so it reaches the caller.
        try
        {
            Dictionary<string, List<HidDevice>> groups = EnumerateCandidateDevices(bleDevices);
            // Captured before any reads, so RemoveMissingDevices keeps every device enumerated in
            // this pass, even one whose read failed.
            var activeKeys = new HashSet<string>(groups.Keys, StringComparer.OrdinalIgnoreCase);

            Logger.Info($"HID scan VID=0x{(ushort)0x3554:X4} PID=0x{(ushort)0xF517:X4}; groups={groups.Count}");

            foreach (KeyValuePair<string, List<HidDevice>> group in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                string deviceKey = group.Key;
                List<HidDevice> devices = group.Value;
                if (devices.Count == 0)
                    continue;

                // Identity comes from the first, highest-priority interface; GetOrAdd only uses it
                // when the key is new, so an existing state keeps its first identity.
                string identity = DeviceScanner.ResolveDeviceKey(devices[0], bleDevices);
                BatteryDevice state = _states.GetOrAdd(deviceKey, _ => new BatteryDevice(identity, deviceKey));
                state.Attach(context);

                if (level.HasValue)
                {
                    context.NotifyBatteryLevel(state.DeviceId, level.Value);
                }

                foreach (HidDevice device in devices)
                {
                    Logger.Info($"HID candidate VID=0x{device.VendorID:X4} PID=0x{device.ProductID:X4}; input={device.GetMaxInputReportLength()}; output={device.GetMaxOutputReportLength()}; path={device.DevicePath}");
                }

                BatteryReading2 reading = TryReadSingleModel(devices, state, cancellationToken);
                // Applied even when the reading is default because no interface answered.
                state.ApplyReading(context, reading);

                if (reading.Percent.HasValue)
                {
                    Logger.Info($"Battery read: model={state.Model}, percent={reading.Percent}, charging={reading.Charging}, device={state.DeviceId}");
                }
            }

            // Checked again so removal does not run after a cancel or pause that arrived during
            // the last read.
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            RemoveMissingDevices(activeKeys);
        }
        catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
        {
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Error("HID battery scan failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// 使用 HidSharp 枚举受支持的 HID 设备，并按设备标识分组。
    /// </summary>
    private static Dictionary<string, List<HidDevice>>
        EnumerateCandidateDevices(
            IReadOnlyDictionary<string, Guid> bleDevices)
    {
        // Keeps supported vendor/product IDs that DeviceScanner treats as USB, groups the
        // interfaces of one device by key, and orders each group with candidate interfaces (score
        // 20) first, then by path for a stable order.
        return DeviceList.Local
            .GetHidDevices()
            .Where(device => SupportedDevices.IsSupported(device.VendorID, device.ProductID))
            .Where(DeviceScanner.IsUsbDevice)
            .GroupBy(
                device => DeviceScanner.CombineKey(
                    "hid",
                    DeviceScanner.ResolveDeviceKey(device, bleDevices)),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g
                    .OrderByDescending(GetPriorityScore)
                    .ThenBy(
                        device => device.DevicePath,
                        StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 直接请求输入报告。
    /// </summary>
    private static BatteryReading2 TryReadSingleModel(
        IReadOnlyList<HidDevice> candidates,
        BatteryDevice state,
        CancellationToken cancellationToken)
    {
        // One budget of 3000 ms covers the whole group: after 2200 ms ReadBudget returns 800, and
        // after 3100 ms it returns 0 and the loop stops.
        var stopwatch = Stopwatch.StartNew();

        int ReadBudget() =>
            Math.Max(0, 3000 - (int)stopwatch.ElapsedMilliseconds);

        int ScoreCandidate(HidDevice device) =>
            PreferKnownDevicePath(device, state.PreferredDevicePath);

        // Non-candidate interfaces are skipped. The path that answered last scores 1000 and is
        // tried first, and the stable sort leaves the others in their enumeration order.
        foreach (HidDevice candidate in candidates
            .Where(IsCandidateDevice)
            .OrderByDescending(ScoreCandidate))
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            if (ReadBudget() <= 0)
                break;

            try
            {
                using HidStream stream = candidate.Open();

                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                using SafeFileHandle handle = DeviceFile.Open(candidate.DevicePath);

                // A short random label tags this attempt's TX, RX and parse log lines so that
                // separate attempts can be told apart.
                string logicalDeviceLabel = Guid.NewGuid().ToString("N")[..8];
                // Sized to the interface's largest input report and reused for every read in this
                // probe.
                byte[] inputReport = new byte[candidate.GetMaxInputReportLength()];

                // ReportProbe drives the exchange. Writes go through the raw file handle, and
                // reads go through the HidStream with the timeout it supplies. A read timeout
                // returns null to it instead of throwing.
                BatteryReading2 transaction = ReportProbe.Probe(
                    (report) => {
                        Logger.Info($"[{logicalDeviceLabel}] TX output: bytes={report.Length}; data={ToHex(report)}; path={candidate.DevicePath}");
                        DeviceFile.Write(handle, report);
                    },
                    (timeout) => {
                        stream.ReadTimeout = timeout;
                        int readLength;
                        try
                        {
                            readLength = stream.Read(inputReport, 0, inputReport.Length);
                        }
                        catch (TimeoutException)
                        {
                            return null;
                        }
                        // Copied to a new array because inputReport is overwritten by the next
                        // read.
                        Span<byte> span = inputReport.AsSpan(0, readLength);
                        byte[] rxData = span.ToArray();
                        // Reports starting with 0x08 followed by 0x01 or 0x04 are logged at Info
                        // with their bytes, and other reports only by length at Debug; all of them
                        // are returned to the probe.
                        if (readLength >= 2 && rxData[0] == 0x08 && (rxData[1] == 0x01 || rxData[1] == 0x04))
                        {
                            Logger.Info($"[{logicalDeviceLabel}] RX input: bytes={readLength}; data={ToHex(rxData)}");
                        }
                        else
                        {
                            Logger.Debug($"[{logicalDeviceLabel}] RX other input: bytes={readLength}");
                        }
                        return rxData;
                    },
                    ReadBudget,
                    PauseGate.ThrowIfDisallowed,
                    cancellationToken);
                Logger.Info($"[{logicalDeviceLabel}] Parsed response: hasModelResponse={transaction.HasModelResponse}, model={transaction.Model}, percent={transaction.Percent}, charging={transaction.Charging}");

                // A reply without a model response moves on to the next interface.
                if (!transaction.HasModelResponse)
                    continue;

                // Remembered so the next scan tries this path first through PreferKnownDevicePath.
                state.PreferredDevicePath = candidate.DevicePath;
                return transaction;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation is not swallowed by the general handler below, which
                // logs and moves on to the next interface.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warning($"HID device explicit communication failed: {candidate.DevicePath}: {ex}");
            }
        }

        // Default when no interface gave a model response or the budget ran out.
        return default;
    }

    private static bool IsCandidateDevice(HidDevice device)
    {
        // A null path is replaced by an empty string before the check.
        return SupportedDevices.IsCandidateDevice(
            (device.DevicePath ?? string.Empty),
            device.GetMaxInputReportLength(),
            device.GetMaxOutputReportLength());
    }

    private static int GetPriorityScore(HidDevice device)
    {
        if (!IsCandidateDevice(device))
            return 0;

        return 20;
    }

    private static int PreferKnownDevicePath(
        HidDevice device,
        string? preferredDevicePath)
    {
        // A null or blank preferred path gives every device 0, so ordering then falls back to the
        // enumeration order.
        if (
            string.IsNullOrWhiteSpace(preferredDevicePath)
            ||
            !string.Equals(
                device.DevicePath,
                preferredDevicePath,
                StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        return 1000;
    }

    private void RemoveMissingDevices(
        IReadOnlySet<string> activeKeys)
    {
        // ConcurrentDictionary enumeration allows TryRemove during the loop without throwing.
        foreach (var item in _states)
        {
            if (activeKeys.Contains(item.Key))
            {
                continue;
            }

            // Removal is only logged and reported when this call actually took the entry out.
            if (_states.TryRemove(
                item.Key,
                out BatteryDevice? removed))
            {
                Logger.Info(
                    Strings.DiscoverDevicesRemoved +
                    removed.DeviceId);

                _context?.RemoveDevice(removed.DeviceId);
            }
        }
    }

    private static string ToHex(IEnumerable<byte> bytes)
    {
        // For example, the bytes 0x08 and 0x01 become "08 01".
        return BitConverter.ToString(bytes.ToArray())
            .Replace('-', ' ');
    }
}
