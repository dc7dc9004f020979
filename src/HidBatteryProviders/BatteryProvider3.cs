/*
 * Finds HID devices that SteamControllerProtocol accepts, groups them by physical key and slot,
 * registers each group with the provider context, and starts background readers that parse battery
 * reports and publish them. StartScanAsync resolves device GUIDs, then runs ScanDevices on the
 * thread pool. ReportValueAsync stamps every known DeviceState with the round id and checks
 * staleness, then rescans. Each DeviceState tracks its candidate paths, the path chosen by the
 * first valid report, and a cancellation round so only one set of readers runs at a time. States
 * missing from a completed scan are cancelled and dropped.
 */
using System.Collections.Concurrent;
using BatteryProtocol;
using Core;
using DeviceProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using UsbCapture;
using BatteryStatus2 = DeviceProtocol.BatteryStatus2;

namespace HidBatteryProviders;

public sealed class BatteryProvider3 : IBatteryProvider, IDisposable
{
    /// <summary>
    /// Replaced on every scan or report call; readers on other threads copy it into a local before
    /// using it.
    /// </summary>
    private IBatteryProviderContext? _context;
    /// <summary>
    /// Keyed by BuildKey output, case-insensitively, so RemoveMissing can match it against a scan's
    /// group keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 0 until Dispose sets it to 1 with Interlocked.Exchange; other methods read it with
    /// Volatile.Read.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Window passed to Activity.TryTakeReportSlot in CheckStale.
    /// </summary>
    private static readonly TimeSpan StaleTimeout = TimeSpan.FromSeconds(12);

    public string Name => StringTable.bpf();

    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // Once disposed, no further scans start.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        _context = context;
        // The GUID map is needed before ScanDevices can resolve each device's physical key;
        // enumeration and registration are synchronous, so they go to the thread pool.
        var guidsByKey = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await Task.Run(() => ScanDevices(context, guidsByKey, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    public async Task ReportValueAsync(IBatteryProviderContext context, int roundId, CancellationToken cancellationToken)
    {
        _context = context;

        // Stamping the round id first lets reports published during the rescan notify with this
        // round; CheckStale may publish a flagged update here.
        foreach (var state in _states.Values)
        {
            state.LatestRoundId = roundId;
            CheckStale(state);
        }

        await StartScanAsync(context, cancellationToken).ConfigureAwait(false);
    }

    private void ScanDevices(IBatteryProviderContext context, IReadOnlyDictionary<string, Guid> guidsByKey, CancellationToken cancellationToken)
    {
        try
        {
            // Keeps expected vendor/product USB devices whose input report is at least 15 bytes; a
            // device whose path TryParseEndpoint rejects becomes null and is filtered out.
            var discoveries = DeviceList.Local.GetHidDevices()
                .Where(static device => SteamControllerProtocol.IsExpectedDevice(device.VendorID, device.ProductID))
                .Where(DeviceScanner.IsUsbDevice)
                .Where(static device => device.GetMaxInputReportLength() >= 15)
                .Select(device => SteamControllerProtocol.TryParseEndpoint(device.DevicePath, out var slot)
                    ? new DeviceCandidate(device, DeviceScanner.ResolveDeviceKey(device, guidsByKey), slot)
                    : null)
                .Where(static candidate => candidate != null)
                .Cast<DeviceCandidate>()
                .ToList();
            // One group per physical key and slot; ordering by score descending means
            // pair.Value[0] has the longest input report. Example: lengths 64 and 15 score 640 and
            // 150, so the 64-byte device is first; equal scores fall back to path order.
            var groups = discoveries.GroupBy(static d => BuildKey(d.PhysicalKey, d.Slot.SlotNumber), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(static g => g.Key, g => g.OrderByDescending(static t => GetScore(t.Device)).ThenBy(static t => t.Device.DevicePath, StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);
            // Snapshot of keys seen in this scan, used by RemoveMissing after the loop.
            var expectedDevices = new HashSet<string>(groups.Keys, StringComparer.OrdinalIgnoreCase);
            var physicalReceiverCount = discoveries.Select(static t => t.PhysicalKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            EasyBluetooth.Services.Logger.Info(StringTable.bpG() + 10462.ToString(StringTable.hW()) + StringTable.BIm() + ((ushort)4868).ToString(StringTable.hW()) + StringTable.bpg() + physicalReceiverCount + StringTable.bpH() + groups.Count, StringTable.bph(), StringTable.bpI());

            foreach (var pair in groups)
            {
                // PauseBlockedException is excluded from both catches below, so a pause block
                // propagates out of ScanDevices.
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                var first = pair.Value[0];
                var physicalKey = first.PhysicalKey;
                var id = SteamControllerProtocol.FormatNamedSlot(physicalKey, first.Slot.SlotNumber);
                // An existing state is reused on rescan, keeping its selected path, round and
                // activity; key, slot and id come from the scan that created it.
                var state = _states.GetOrAdd(pair.Key, _ => new DeviceState(physicalKey, first.Slot, id));
                context.RegisterDevice(new DeviceRegistration
                {
                    PluginId = BluetoothBatteryPlugin.DefaultPluginInfo.Id,
                    Source = DeviceSource.Steam,
                    PhysicalKey = physicalKey,
                    VendorId = 10462,
                    ProductId = 4868,
                    RoleKey = state.RoleKey,
                    ModelKey = StringTable.bpi(),
                    CandidateDeviceId = id,
                    CandidateDisplayName = state.DisplayName,
                    MatchType = MatchKind.Configured
                });

                // Blank paths are dropped and duplicates collapsed case-insensitively.
                var paths = pair.Value.Select(static c => c.Device.DevicePath)
                    .Where(static p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // If the previously selected path is gone, SetKeys clears the selection so all
                // remaining paths compete again.
                state.SetKeys(paths);
                StartReaders(state);
            }

            // Only reached when the loop finishes; a cancelled scan removes nothing.
            RemoveMissing(expectedDevices);
        }
        catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
        {
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            // Other failures are logged and end this scan; the next ReportValueAsync retries.
            EasyBluetooth.Services.Logger.Info(StringTable.bpJ() + ex.Message, ex, StringTable.bph(), StringTable.bpI());
        }
    }

    private void StartReaders(DeviceState state)
    {
        // TryBeginRound refuses while the previous round's token source is still live, so repeated
        // scans don't stack duplicate readers.
        if (Volatile.Read(ref _disposed) != 0 || !state.TryBeginRound(out var token, out var round))
        {
            return;
        }

        // GetKeys yields only the selected path once one exists, otherwise every path.
        foreach (var path in state.GetKeys())
        {
            // Each successful check increments the active reader count that ReadDevice's finally
            // later decrements.
            if (state.IsCurrentRound(round))
            {
                // CancellationToken.None guarantees ReadDevice starts and so reaches EndRound,
                // keeping the reader count balanced.
                _ = Task.Run(() => ReadDevice(state, path, round, token), CancellationToken.None);
            }
        }
    }

    private void ReadDevice(DeviceState state, string devicePath, int round, CancellationToken cancellationToken)
    {
        try
        {
            PauseGate.WaitWhilePaused(cancellationToken);
            // The device may have vanished since the scan; returning here still runs EndRound.
            var device = DeviceList.Local.GetHidDevices().FirstOrDefault(d => string.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
            if (device is null || !SteamControllerProtocol.IsExpectedDevice(device.VendorID, device.ProductID) || device.GetMaxInputReportLength() < 15)
            {
                return;
            }

            var cfg = new OpenConfiguration();
            cfg.SetOption(OpenOption.Interruptible, true);
            cfg.SetOption(OpenOption.Exclusive, false);
            PauseGate.WaitWhilePaused(cancellationToken);
            using var stream = device.Open(cfg);
            // A 1000 ms timeout makes Read throw TimeoutException periodically, which drives
            // CheckStale and lets the loop re-check cancellation and selection.
            stream.ReadTimeout = 1000;
            // Never smaller than the 15 bytes the filters require.
            var buffer = new byte[Math.Max(device.GetMaxInputReportLength(), 15)];
            // Stops once cancelled or once another path has been selected.
            while (!cancellationToken.IsCancellationRequested && state.IsSelectable(devicePath))
            {
                try
                {
                    var count = stream.Read(buffer, 0, buffer.Length);
                    if (count <= 0)
                    {
                        continue;
                    }

                    if (SteamControllerProtocol.TryParseBatteryReport(buffer, count, out var report, out var error))
                    {
                        // First path to deliver a parsed report wins. Example: paths A and B; A
                        // parses first, so A is selected, B's next report returns false and B's
                        // loop ends at its next check.
                        if (state.SelectKey(devicePath))
                        {
                            PublishReport(state, report);
                        }
                    }
                    else
                    {
                        // Unparsed reports are only logged at debug level; reading continues.
                        EasyBluetooth.Services.Logger.Debug(StringTable.bpj() + state.DeviceId + StringTable.Wt() + devicePath + StringTable.aFQ() + error, StringTable.bpK(), StringTable.bpI());
                    }
                }
                catch (TimeoutException)
                {
                    CheckStale(state);
                }
            }
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
        }
        finally
        {
            // When the last reader of the current round ends, the token source is released so the
            // next scan can begin a new round.
            state.EndRound(round);
        }
    }

    private void PublishReport(DeviceState state, BatteryStatus2 report)
    {
        // Activity is marked before the context check, so stale detection sees the report even
        // without a context.
        state.Activity.MarkVerified(DateTimeOffset.UtcNow);
        var context = _context;
        if (context == null)
        {
            return;
        }

        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = BluetoothBatteryPlugin.DefaultPluginInfo.Id,
            Source = DeviceSource.Steam,
            PhysicalKey = state.PhysicalKey,
            VendorId = 10462,
            ProductId = 4868,
            RoleKey = state.RoleKey,
            ModelKey = StringTable.bpi(),
            DisplayName = state.DisplayName,
            ConfirmedDeviceId = state.DeviceId
        });
        context.UpsertDevice(state.DisplayName, state.DeviceId, report.Percent, report.IsCharging ? StringTable.qA() : StringTable.Qz(), DeviceSource.Steam, false, false, false, report.IsCharging, false, null);
        // 0 is the default, meaning ReportValueAsync has not yet supplied a round.
        if (state.LatestRoundId > 0)
        {
            context.NotifyBatteryLevel(state.DeviceId, state.LatestRoundId);
        }
    }

    private void CheckStale(DeviceState state)
    {
        // Nothing is published unless the tracker grants a report slot for this timeout.
        if (!state.Activity.TryTakeReportSlot(StaleTimeout, DateTimeOffset.UtcNow))
        {
            return;
        }

        var context = _context;
        if (context != null)
        {
            // Uses the same status text PublishReport uses when not charging.
            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.Steam, StringTable.Qz());
            if (state.LatestRoundId > 0)
            {
                context.NotifyBatteryLevel(state.DeviceId, state.LatestRoundId);
            }
        }
    }

    private void RemoveMissing(IReadOnlySet<string> expectedDevices)
    {
        // ConcurrentDictionary allows removal while enumerating.
        foreach (var (key, _) in _states)
        {
            if (!expectedDevices.Contains(key) && _states.TryRemove(key, out var removed))
            {
                removed.Cancel();
                // The context is told to remove the device only if the tracker says it was
                // reported to the UI.
                if (removed.Activity.UiReported)
                {
                    _context?.RemoveDevice(removed.DeviceId);
                }
            }
        }
    }

    private static int GetScore(HidDevice device)
    {
        // Only the relative order matters; the factor does not change the ranking.
        return device.GetMaxInputReportLength() * 10;
    }

    private static string BuildKey(string physicalKey, int slotNumber)
    {
        return physicalKey + StringTable.bpk() + slotNumber;
    }

    public void Dispose()
    {
        // Exchange makes Dispose run its body once even under concurrent calls.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        foreach (var value in _states.Values)
        {
            value.Cancel();
        }

        // States are cleared without notifying the context.
        _states.Clear();
    }


    /// <summary>
    /// Per-group reader state; fields touched by multiple readers are guarded by _sync.
    /// </summary>
    private sealed class DeviceState
    {
        private readonly object _sync = new();
        private CancellationTokenSource? _cts;
        private string[] _paths = Array.Empty<string>();
        /// <summary>
        /// Null means no path has produced a valid report yet, so every path is read.
        /// </summary>
        private string? _selectedPath;
        /// <summary>
        /// Incremented per TryBeginRound; readers carry their round number so stale ones cannot
        /// affect a newer round.
        /// </summary>
        private int _round;
        private int _activeReaders;
        private readonly string _physicalKey;
        private readonly InterfaceEndpoint _slot;
        private readonly string _deviceId;
        private readonly string _roleKey;
        private readonly string _displayName;
        private readonly VerificationTracker _activity = new();
        /// <summary>
        /// Plain field outside the lock; written by ReportValueAsync, read by publishing threads.
        /// </summary>
        private int _latestRoundId;

        public DeviceState(string physicalKey, InterfaceEndpoint slot, string deviceId)
        {
            _physicalKey = physicalKey;
            _slot = slot;
            _deviceId = deviceId;
            _roleKey = SteamControllerProtocol.FormatSlotLabel(slot.SlotNumber);
            _displayName = SteamControllerProtocol.FormatInterfaceLabel(slot.SlotNumber);
        }

        public string PhysicalKey => _physicalKey;

        public InterfaceEndpoint Slot => _slot;

        public string DeviceId => _deviceId;

        public string RoleKey => _roleKey;

        public string DisplayName => _displayName;

        public VerificationTracker Activity => _activity;

        public int LatestRoundId
        {
            get => _latestRoundId;
            set => _latestRoundId = value;
        }

        public void SetKeys(string[] paths)
        {
            lock (_sync)
            {
                _paths = paths;
                if (_selectedPath != null && !_paths.Contains(_selectedPath, StringComparer.OrdinalIgnoreCase))
                {
                    _selectedPath = null;
                }
            }
        }

        public string[] GetKeys()
        {
            lock (_sync)
            {
                // A copy is returned so callers iterate without holding the lock.
                return string.IsNullOrEmpty(_selectedPath)
                    ? _paths.ToArray()
                    : _paths.Where(IsSelectedPath).ToArray();
            }
        }

        public bool TryBeginRound(out CancellationToken token, out int round)
        {
            lock (_sync)
            {
                // A live, uncancelled source means readers may still be running; a cancelled one
                // is replaced.
                if (_cts != null && !_cts.IsCancellationRequested)
                {
                    token = default;
                    round = 0;
                    return false;
                }

                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                _activeReaders = 0;
                // Example: _round 3 becomes 4; a reader from round 3 calling EndRound(3) no longer
                // touches the new source.
                round = ++_round;
                token = _cts.Token;
                return true;
            }
        }

        public bool IsCurrentRound(int round)
        {
            lock (_sync)
            {
                if (round != _round || _cts is null || _cts.IsCancellationRequested)
                {
                    return false;
                }

                _activeReaders++;
                return true;
            }
        }

        public void EndRound(int round)
        {
            lock (_sync)
            {
                // Calls from older rounds are ignored.
                if (round == _round && --_activeReaders <= 0)
                {
                    _cts?.Dispose();
                    _cts = null;
                }
            }
        }

        public bool SelectKey(string path)
        {
            lock (_sync)
            {
                // Assigns only when nothing is selected yet, so the first caller wins.
                _selectedPath ??= path;
                return string.Equals(_selectedPath, path, StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsSelectable(string path)
        {
            lock (_sync)
            {
                return _selectedPath is null || string.Equals(_selectedPath, path, StringComparison.OrdinalIgnoreCase);
            }
        }

        public void Cancel()
        {
            lock (_sync)
            {
                // Only cancels; disposal happens in EndRound or TryBeginRound.
                _cts?.Cancel();
            }
        }

        /// <summary>
        /// Called from GetKeys while _sync is held.
        /// </summary>
        private bool IsSelectedPath(string path)
        {
            return string.Equals(path, _selectedPath, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed record DeviceCandidate(HidDevice Device, string PhysicalKey, InterfaceEndpoint Slot);
}
