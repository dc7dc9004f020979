/*
 * Reports battery levels for DarmoShark devices found among USB HID interfaces. A semaphore lets
 * only one refresh run at a time. Each refresh scans device GUIDs, then on the thread pool filters
 * supported interfaces, groups them by physical key and keeps a DeviceState per key between calls.
 * A group becomes tracked once it has a parent interface with the expected report shape, or once
 * the host already confirms its ID. Tracked groups are registered on every pass and are dropped
 * when their key stops appearing. They are read directly when a battery round is given and the
 * host cannot update the level itself.
 */
using BatteryProtocol;
using Core;
using Devices2;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using HidSharp.Reports;
using Localization;
using UsbCapture;
using ReportProtocol = Devices2.ReportProtocol;
using BatteryReading = Devices2.BatteryReading;

namespace HidBattery;
using DeviceScanner = UsbCapture.DeviceScanner;

public sealed class DarmoSharkBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Registrations and updates always report these receiver IDs, not the matched device's own
    /// vendor and product IDs.
    /// </summary>
    private const int ReceiverVendorId = 13908;
    private const int ReceiverProductId = 26881;
    private const uint VendorUsage = 0xFF020002u;

    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Uses the same case-insensitive comparer as the grouping and activeKeys, so the removal pass
    /// compares the same keys that the loop stored.
    /// </summary>
    private readonly Dictionary<string, DeviceState> _instances = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<long> _clock;

    /// <summary>
    /// Uses Environment.TickCount64 as the clock; the internal constructor lets another clock be
    /// passed through to BatteryReader.ReadBatteryStatus.
    /// </summary>
    public DarmoSharkBatteryProvider() : this(() => Environment.TickCount64) { }

    internal DarmoSharkBatteryProvider(Func<long> clock)
        => _clock = clock;

    public string Name
        => "DarmoShark24G";

    /// <summary>
    /// A null round makes ProcessDevices register devices without reading them.
    /// </summary>
    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        => RefreshAsync(context, null, cancellationToken);

    public Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
        => RefreshAsync(context, batteryRound, cancellationToken);

    /// <summary>
    /// The gate keeps _instances under one ProcessDevices call at a time. The release sits in
    /// finally, so a cancelled or failing scan does not block later refreshes.
    /// </summary>
    private async Task RefreshAsync(IBatteryProviderContext context, int? batteryRound, CancellationToken cancellationToken)
    {
        BatteryReader.ThrowIfCancelledAndPoll(cancellationToken);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            BatteryReader.ThrowIfCancelledAndPoll(cancellationToken);
            var deviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            await Task.Run(() => ProcessDevices(
                context,
                DeviceList.Local.GetHidDevices().Where(DeviceScanner.IsUsbDevice),
                device => DeviceScanner.ResolveDeviceKey(device, deviceGuids),
                batteryRound,
                cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal void ProcessDevices(
        IBatteryProviderContext context,
        IEnumerable<HidDevice> candidates,
        Func<HidDevice, string> keyOf,
        int? batteryRound,
        CancellationToken cancellationToken)
    {
        BatteryReader.ThrowIfCancelledAndPoll(cancellationToken);

        // ToList materializes the groups so the HID enumeration runs once and activeKeys and the
        // loop see the same set.
        var groups = candidates
            .Where(d => ReportProtocol.IsSupportedDevice(d.VendorID, d.ProductID, d.DevicePath))
            .GroupBy(keyOf, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var activeKeys = groups.Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            BatteryReader.ThrowIfCancelledAndPoll(cancellationToken);
            var parents = MatchParents(group, cancellationToken);
            // A new key gets state only when it has a matching parent or the host already resolves
            // it to this base ID; otherwise it is skipped this pass and tried again on the next
            // one.
            if (!_instances.TryGetValue(group.Key, out var state))
            {
                var baseId = DeviceScanner.CombineKey(StringTable.DarmoSharkDevicePrefix(), group.Key);
                if (parents.Count == 0 && !HasConfirmed(context, group.Key, baseId))
                    continue;
                _instances[group.Key] = state = new DeviceState(baseId);
            }

            Announce(context, group.Key, state.Id);
            // A direct read runs only when a round is given and TryUpdateLevel returns false for
            // this device.
            if (batteryRound is { } level && !context.TryUpdateLevel(state.Id, level))
            {
                var reading = BatteryReader.ReadBatteryStatus(parents, state.Id, state.AdvancePollCounter(), _clock, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (reading is { } value)
                {
                    PublishReading(context, group.Key, state.Id, value);
                    state.Verified = true;
                }
                else
                {
                    BatteryReader.ThrowIfCancelledAndPoll(cancellationToken);
                    Logger.Debug(StringTable.DarmoSharkReadFailedLog() + state.Id);
                    // After a failed read, a flagged update is published only for a device that
                    // was read successfully before or that the host confirms, so unproven groups
                    // stay silent.
                    if (state.Verified || HasConfirmed(context, group.Key, state.Id))
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, StringTable.DarmoSharkDisplayName(), state.Id,
                            DeviceSource.Dradetec, StringTable.DefaultDeviceKind());
                }
                context.NotifyBatteryLevel(state.Id, level);
            }
        }

        BatteryReader.ThrowIfCancelledAndPoll(cancellationToken);
        // ToArray snapshots the stale keys, since removing from the dictionary while enumerating
        // its Keys would throw. Keys skipped earlier are in activeKeys but never in _instances, so
        // they are unaffected.
        foreach (var key in _instances.Keys.Where(key => !activeKeys.Contains(key)).ToArray())
        {
            BatteryReader.ThrowIfCancelledAndPoll(cancellationToken);
            context.RemoveDevice(_instances[key].Id);
            _instances.Remove(key);
        }
    }

    /// <summary>
    /// A parent qualifies only if both its max input and output report lengths are 65 and either
    /// its descriptor has the vendor usage item or CheckReports finds VendorUsage with input and
    /// output reports of those lengths under report ID none.
    /// </summary>
    private static List<HidDevice> MatchParents(IEnumerable<HidDevice> group, CancellationToken cancellationToken)
    {
        var matched = new List<HidDevice>();
        foreach (var parent in group)
        {
            BatteryReader.ThrowIfCancelledAndPoll(cancellationToken);
            // Any error other than cancellation is logged and skips only this parent; cancellation
            // still propagates to the caller.
            try
            {
                int inputLength = parent.GetMaxInputReportLength();
                int outputLength = parent.GetMaxOutputReportLength();
                bool shaped = inputLength == DarmoSharkProtocol.ReportBufferLength
                    && outputLength == DarmoSharkProtocol.ReportBufferLength
                    && (HidDescriptorProbe.MatchesDescriptor(parent, ReportProtocol.HasVendorUsageItem)
                        || HidDescriptorProbe.CheckReports(parent.DevicePath, usage => usage == VendorUsage,
                            new (ReportType, byte, int)[]
                            {
                                (ReportType.Input, DarmoSharkProtocol.ReportIdNone, inputLength),
                                (ReportType.Output, DarmoSharkProtocol.ReportIdNone, outputLength),
                            }));
                Logger.Debug(
                    $"DarmoShark256/报告检测：父设备={parent.DevicePath}，输入长度={inputLength}，" +
                    $"输出长度={outputLength}，识别结果={shaped}");
                if (shaped)
                    matched.Add(parent);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Logger.Warn(
                    $"探测父接口报告长度失败，父设备已跳过 [{parent.DevicePath}]，" +
                    $"HResult={exception.HResult.ToString(StringTable.StringAt653())}，异常信息={exception.Message}");
            }
        }
        return matched;
    }

    /// <summary>
    /// True only when the host resolves the key under this plugin to exactly this ID, compared
    /// case-insensitively.
    /// </summary>
    private static bool HasConfirmed(IBatteryProviderContext context, string key, string id)
        => context.TryResolveDevice(StringTable.DarmoSharkProviderPluginId(), key, StringTable.ReceiverLookupKind(), out var deviceId, out _)
           && string.Equals(id, deviceId, StringComparison.OrdinalIgnoreCase);

    private static void Announce(IBatteryProviderContext context, string key, string id)
    {
        context.RegisterDevice(new DeviceRegistration
        {
            PluginId = StringTable.DarmoSharkProviderPluginId(),
            Source = DeviceSource.Dradetec,
            PhysicalKey = key,
            VendorId = ReceiverVendorId,
            ProductId = ReceiverProductId,
            RouteKey = StringTable.DarmoSharkRouteKey(),
            MatchType = MatchKind.Exact,
            ModelKey = StringTable.DarmoSharkModelKey(),
            CandidateDisplayName = StringTable.DarmoSharkDisplayName(),
            CandidateDeviceId = id,
            AllowVidPidFallback = false,
        });
    }

    /// <summary>
    /// First applies registry data that confirms this ID for the key, then upserts the percent and
    /// charging flag under the same ID.
    /// </summary>
    private static void PublishReading(IBatteryProviderContext context, string key, string id, BatteryReading reading)
    {
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = StringTable.DarmoSharkProviderPluginId(),
            Source = DeviceSource.Dradetec,
            PhysicalKey = key,
            VendorId = ReceiverVendorId,
            ProductId = ReceiverProductId,
            RouteKey = StringTable.DarmoSharkRouteKey(),
            ModelKey = StringTable.DarmoSharkModelKey(),
            DisplayName = StringTable.DarmoSharkDisplayName(),
            ConfirmedDeviceId = id,
        });
        context.UpsertDevice(StringTable.DarmoSharkDisplayName(), id, reading.Percent, StringTable.DefaultDeviceKind(),
            DeviceSource.Dradetec, false, false, false, reading.IsCharging, false, null);
    }

    private sealed class DeviceState(string id)
    {
        private byte _pollCounter;

        public string Id { get; } = id;

        public bool Verified { get; set; }

        /// <summary>
        /// Cycles through 1 to 15 and never returns 0: from 0 it gives 1, from 14 it gives 15, and
        /// from 15 it gives 15 % 15 + 1 = 1.
        /// </summary>
        public byte AdvancePollCounter()
            => _pollCounter = (byte)(_pollCounter % 15 + 1);
    }
}
