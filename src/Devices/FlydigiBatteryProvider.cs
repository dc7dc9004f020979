/*
 * Reads battery levels of Flydigi 2.4G receivers and controllers. ScanAsync takes the container
 * GUIDs, then, holding a one-at-a-time gate, lists the HID interfaces that pass either the
 * receiver or the controller id check, keeps the USB ones and groups them by physical key. PollHid
 * runs on a pool thread. It opens each group's streams and polls a receiver through wakeup writes
 * and probe reads, or a controller through a request followed by reads. It then keeps or drops
 * trackers by what answered. PollService merges the FCS service list with the controller
 * observations, and the keys marked active go to RefreshSourceAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;

namespace Devices;

/// <summary>
/// Flydigi 2.4G battery provider: the receiver's battery report (ReceiverProtocol through
/// ReadProbe), each controller's own battery report (ReportParser), and, where the FCS service
/// runs, its device list (FlydigiBatteryProvider.Service.cs).
/// </summary>
public sealed partial class FlydigiBatteryProvider : IBatteryProvider
{
    /// <summary>Trackers by physical key.</summary>
    private readonly Dictionary<string, ReceiverBatteryTracker> _receivers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tracker dictionaries outlive a scan, so a device's tracker keeps its state from one pass to
    /// the next; keys match without regard to case.
    /// </summary>
    private readonly Dictionary<string, DeviceBatteryTracker> _controllers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// StartScanAsync and ReportValueAsync both go through this gate, so two scans never touch the
    /// tracker dictionaries at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public string Name => ReceiverProtocol.PluginName;

    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        => ScanAsync(context, null, cancellationToken);

    /// <summary>
    /// The value becomes userIndex, which makes this pass a refresh: PollHid gets confirmWhenIdle
    /// false, so unseen trackers are neither dropped nor put to sleep.
    /// </summary>
    public Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken cancellationToken)
        => ScanAsync(context, value, cancellationToken);

    private async Task ScanAsync(IBatteryProviderContext context, int? userIndex, CancellationToken cancellationToken)
    {
        // The GUID scan runs before the gate is taken; it reads no tracker state.
        Dictionary<string, Guid> guids = await UsbCapture.DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Blocking HidSharp reads and writes run on a pool thread; active is filled there and
            // read only after the await.
            await Task.Run(() =>
            {
                var groups = DeviceList.Local.GetHidDevices()
                    .Where(device => ReceiverProtocol.IsTargetDevice(device.VendorID, device.ProductID) || ReportParser.IsEligibleDevice(device.VendorID, device.ProductID))
                    .Where(UsbCapture.DeviceScanner.IsUsbDevice)
                    .GroupBy(device => UsbCapture.DeviceScanner.ResolveDeviceKey(device, guids), StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // A refresh for one level (userIndex) keeps every tracker; only a full scan drops
                // or puts to sleep what it did not see.
                PollHid(context, groups, userIndex == null, active, cancellationToken);
            }, cancellationToken).ConfigureAwait(false);

            // OfType keeps only trackers whose Observation is a DeviceStatus and skips null ones.
            PollService(context, userIndex, _controllers.Values.Select(tracker => tracker.Observation).OfType<DeviceStatus>().ToList(), active, cancellationToken);
            await context.RefreshSourceAsync(DeviceSource.Flydigi, active).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Error($"Flydigi scan failed: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Joins the FCS service's device list to the HID observations (FlydigiBatteryProvider.Service.cs).</summary>
    partial void PollService(IBatteryProviderContext context, int? userIndex, IReadOnlyList<DeviceStatus> hidDevices, ISet<string> matched, CancellationToken cancellationToken);

    /// <summary>Gives the id the FCS registry already uses for a controller, if any.</summary>
    partial void ResolveServiceId(DeviceIdentity2 identity, IBatteryProviderContext context, ref string? deviceId);

    private void PollHid(IBatteryProviderContext context, IEnumerable<IGrouping<string, HidDevice>> groups, bool confirmWhenIdle, ISet<string> active, CancellationToken cancellationToken)
    {
        // seen holds groups that gave a reading. present holds every receiver group found,
        // including one that gave no reading. RetainReceivers gets both sets.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            // Every stream opened for the group is listed here so the finally block disposes it,
            // whether polling succeeds or throws.
            var streams = new List<HidStream>();
            try
            {
                // One receiver interface is enough to treat the whole group as a receiver;
                // otherwise the group is polled as a controller.
                if (group.Any(device => ReceiverProtocol.IsTargetDevice(device.VendorID, device.ProductID)))
                {
                    present.Add(group.Key);
                    if (!_receivers.TryGetValue(group.Key, out var receiver))
                    {
                        _receivers[group.Key] = receiver = new ReceiverBatteryTracker(group.Key, UsbCapture.DeviceScanner.CombineKey(ReceiverProtocol.PluginName, group.Key));
                    }

                    receiver.VerifyWithProvider(context);
                    var outputs = new List<(Stream, bool)>();
                    var inputs = new List<(Stream, bool)>();
                    foreach (HidDevice device in group)
                    {
                        var descriptor = device.GetReportDescriptor();
                        // An interface is classed by its own descriptor; one stream can go into
                        // both the output and the input list.
                        bool input = descriptor.InputReports.Any(report => ReceiverProtocol.IsValidHeader(report.ReportID != 0, report.ReportID, report.Length));
                        bool output = descriptor.OutputReports.Any(report => ReceiverProtocol.IsValidHeader(report.ReportID != 0, report.ReportID, report.Length));
                        if ((input || output) && device.TryOpen(out HidStream stream))
                        {
                            streams.Add(stream);
                            // usesIds is true when either maximum report length equals
                            // ReceiverProtocol.ReportLength; it is passed to BuildRequest and to
                            // the probe reader.
                            bool usesIds = device.GetMaxInputReportLength() == ReceiverProtocol.ReportLength || device.GetMaxOutputReportLength() == ReceiverProtocol.ReportLength;
                            if (output) outputs.Add((stream, usesIds));
                            if (input) inputs.Add((stream, usesIds));
                        }
                    }

                    if (PollReceiver(context, receiver, outputs, inputs, cancellationToken))
                    {
                        seen.Add(group.Key);
                    }
                }
                else
                {
                    // The tracker is made once per key, with the product id of the group's first
                    // interface.
                    HidDevice first = group.First();
                    if (!_controllers.TryGetValue(group.Key, out var controller))
                    {
                        _controllers[group.Key] = controller = new DeviceBatteryTracker(group.Key, (ushort)first.ProductID);
                    }

                    controller.BindByName(context);
                    foreach (HidDevice device in group)
                    {
                        // The first output report that ReportParser accepts supplies the report id
                        // used as the request token.
                        var report = device.GetReportDescriptor().OutputReports
                            .FirstOrDefault(report => ReportParser.IsValidReport(report.ReportID != 0, report.ReportID, report.Length));
                        if (report == null || !device.TryOpen(out HidStream stream))
                        {
                            continue;
                        }

                        streams.Add(stream);
                        if (PollController(context, controller, stream, report.ReportID, cancellationToken))
                        {
                            seen.Add(group.Key);
                            // After the first interface that yields a reading, the group's
                            // remaining interfaces are not opened.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                Logger.Debug($"Flydigi read failed on {group.Key}: {ex.Message}");
            }
            finally
            {
                streams.ForEach(stream => stream.Dispose());
            }
        }

        ReceiverBatteryTracker.RetainReceivers(_receivers, seen, present, confirmWhenIdle, false, context, active);
        DeviceBatteryTracker.RetainTrackers(_controllers, seen, confirmWhenIdle, context, active);
    }

    /// <summary>
    /// Wakes the receiver through its first output interface that takes the request and reads its
    /// input interfaces until one gives a battery report (3 s).
    /// </summary>
    internal static bool PollReceiver(IBatteryProviderContext context, ReceiverBatteryTracker tracker,
        IReadOnlyList<(Stream Stream, bool UsesIds)> outputs, IReadOnlyList<(Stream Stream, bool UsesIds)> inputs, CancellationToken cancellationToken)
    {
        // The writes are only wrapped here; ReadProbe decides when each wakeup runs.
        var wakeups = outputs.Select(output => (Action)(() =>
        {
            byte[] request = ReceiverProtocol.BuildRequest(output.UsesIds);
            output.Stream.Write(request, 0, request.Length);
        })).ToList();
        var readers = inputs.Select(input => new ReadProbe.ProbeReader(input.UsesIds, timeout => ReadReport(input.Stream, timeout))).ToList();
        if (!ReadProbe.TryProbeReaders(wakeups, readers, () => Environment.TickCount64, () => { }, cancellationToken,
            (wakeup, index, error) => Logger.Debug($"Flydigi receiver {(wakeup ? "wakeup" : "reader")} {index} failed: {error.Message}"),
            (index, report, percent, charging, encoded, error) => Logger.Debug($"Flydigi receiver reader {index}: {Convert.ToHexString(report)} {error}"),
            out _, out _, out int level, out bool isCharging))
        {
            return false;
        }

        // The tracker is updated only after the probe reports success.
        tracker.ApplyConfirmedBattery(context, level, isCharging);
        return true;
    }

    /// <summary>
    /// Sends the battery request on the controller's report id and reads until a battery report
    /// of that id parses or 3 s pass. A report that carries the identity only registers it.
    /// </summary>
    internal bool PollController(IBatteryProviderContext context, DeviceBatteryTracker tracker, Stream stream, byte token, CancellationToken cancellationToken)
    {
        byte[] request = ReportParser.BuildReport(token);
        stream.Write(request, 0, request.Length);
        // Environment.TickCount64 counts milliseconds. If ReadReportTimeoutMs is 3000 and the
        // count is 10,000, reads stop once it reaches 13,000.
        long deadline = Environment.TickCount64 + ReportParser.ReadTimeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[] report;
            try
            {
                // The remaining time is clamped to at least 1 ms, so the last read never gets a
                // zero or negative timeout.
                report = ReadReport(stream, (int)Math.Max(1, deadline - Environment.TickCount64));
            }
            catch (TimeoutException)
            {
                // A timeout only ends this read; the loop tries again until the deadline.
                continue;
            }

            if (ReportParser.TryParseBattery(report, token, out BatteryReading value, out string error))
            {
                // The callback lets the tracker ask for an id through ResolveServiceId; deviceId
                // stays null when nothing assigns it.
                tracker.ApplyReading(context, value, identity =>
                {
                    string? deviceId = null;
                    ResolveServiceId(identity, context, ref deviceId);
                    return deviceId;
                });
                // A parsed report with a negative Percent is applied but returns false. The group
                // is then not marked seen, and PollHid tries its next interface.
                return value.Percent >= 0;
            }

            // A report that does not parse is logged and skipped, and reading goes on.
            Logger.Debug($"Flydigi controller report {Convert.ToHexString(report)}: {error}");
        }

        return false;
    }

    /// <summary>Reads one report; a closed stream throws, a read timeout is passed on.</summary>
    private static byte[] ReadReport(Stream stream, int timeoutMs)
    {
        // ReadTimeout is set only where the stream supports timeouts; elsewhere Read may block.
        if (stream.CanTimeout)
        {
            stream.ReadTimeout = timeoutMs;
        }

        byte[] buffer = new byte[ReceiverProtocol.ReportLength + 1];
        int read = stream.Read(buffer, 0, buffer.Length);
        // A zero-byte read is reported as EndOfStreamException. That is an IOException, so
        // PollController's caller catches it per group in PollHid.
        return read > 0 ? buffer[..read] : throw new EndOfStreamException();
    }
}
