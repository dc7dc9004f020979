/*
 * Finds Bloody receivers among the local HID devices, reports each one's battery level and
 * charging state to the host context, and drops devices that disappear. StartScanAsync and
 * ReportValueAsync both run RefreshAsync, which takes the refresh lock, fetches container ids and
 * runs RefreshOnce on the thread pool. RefreshOnce groups the HID interfaces of one physical
 * device under a device key and registers each group. It then asks TryQueryBattery, which opens
 * candidate interfaces and hands each stream to TryReadBattery. A DeviceState per key, kept in
 * _entries across refreshes, remembers the answering path, verification, charging flag and recent
 * level samples.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BatteryProtocol;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using HeadsetProtocol = Devices2.HeadsetProtocol;
using BatteryKind = Devices2.BatteryKind;

namespace App.Aula.HidTransport;
using DeviceScanner = UsbCapture.DeviceScanner;

/// <summary>
/// Polls Bloody 2.4G receivers (HeadsetProtocol) over HID. One refresh lock serializes scans and
/// polls, because the per-device state is not thread-safe.
/// </summary>
public sealed class BloodyBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// One permit: a second refresh waits until the first finishes, so _entries and every
    /// DeviceState are changed by one refresh at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Keyed by physical device key, compared case-insensitively like the grouping in RefreshOnce;
    /// an entry lives until a refresh no longer sees its key.
    /// </summary>
    private readonly Dictionary<string, DeviceState> _entries = new(StringComparer.OrdinalIgnoreCase);

    public string Name => HeadsetPlugin.PluginInfo.BrandName;

    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        => RefreshAsync(context, null, cancellationToken);

    public Task ReportValueAsync(IBatteryProviderContext context, int roundId, CancellationToken cancellationToken)
        => RefreshAsync(context, roundId, cancellationToken);

    /// <summary>
    /// Checks both the token and the pause gate, so either cancellation or a pause ends the refresh
    /// with an exception at the next check.
    /// </summary>
    private static void ThrowIfCancellationRequested(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    /// <summary>
    /// roundId is null for a plain scan; with a value, a level the context can update for that
    /// round skips the read, and verified devices are notified for the round.
    /// </summary>
    private async Task RefreshAsync(IBatteryProviderContext context, int? roundId, CancellationToken cancellationToken)
    {
        ThrowIfCancellationRequested(cancellationToken);
        // The token also cancels the wait for the lock.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfCancellationRequested(cancellationToken);
            Dictionary<string, Guid> containerIds = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            // The HID enumeration and the blocking reads run on the thread pool, not on the
            // caller's context.
            await Task.Run(() => RefreshOnce(context, containerIds, roundId, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a cancelled or failed refresh does not block later ones.
            _refreshLock.Release();
        }
    }

    private void RefreshOnce(IBatteryProviderContext context, Dictionary<string, Guid> containerIds, int? roundId, CancellationToken cancellationToken)
    {
        ThrowIfCancellationRequested(cancellationToken);
        // Keeps only USB interfaces whose vendor id HeadsetProtocol accepts; interfaces resolving
        // to the same key form one physical device.
        var groups = DeviceList.Local.GetHidDevices()
            .Where(device => HeadsetProtocol.IsVendorId(device.VendorID) && DeviceScanner.IsUsbDevice(device))
            .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, containerIds), StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Keys present in this scan; entries whose key is missing here are removed after the loop.
        var seen = groups.Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            ThrowIfCancellationRequested(cancellationToken);
            // The first interface supplies the vendor id, product id and display name for the
            // whole group.
            var first = group.First();
            if (!_entries.TryGetValue(group.Key, out var entry))
            {
                // The device id combines the prefix bloody with the physical key, so the same
                // receiver keeps the same id across refreshes.
                _entries[group.Key] = entry = new DeviceState(DeviceScanner.CombineKey("bloody", group.Key));
            }

            var displayName = HeadsetProtocol.GetDeviceName(first.ProductID);
            // Registered on every refresh, before any battery read, so the device is known to the
            // host even when it does not answer.
            context.RegisterDevice(new DeviceRegistration
            {
                PluginId = HeadsetPlugin.PluginInfo.Id,
                Source = DeviceSource.Bloody,
                PhysicalKey = group.Key,
                VendorId = (ushort)first.VendorID,
                ProductId = (ushort)first.ProductID,
                MatchType = MatchKind.Exact,
                CandidateDisplayName = displayName,
                CandidateDeviceId = entry.Id,
            });

            // When the context accepts an update for this round without a new read, the device is
            // skipped, including the round notification below.
            if (roundId.HasValue && context.TryUpdateLevel(entry.Id, roundId.Value))
            {
                continue;
            }

            if (TryQueryBattery(group.ToList(), entry, cancellationToken, out int percent, out bool charging))
            {
                // Verified stays true after the first successful read, even when later reads fail.
                entry.Verified = true;
                context.ApplyRegistry(new BatteryUpdate
                {
                    PluginId = HeadsetPlugin.PluginInfo.Id,
                    Source = DeviceSource.Bloody,
                    PhysicalKey = group.Key,
                    VendorId = (ushort)first.VendorID,
                    ProductId = (ushort)first.ProductID,
                    DisplayName = displayName,
                    ConfirmedDeviceId = entry.Id,
                });
                // The status text follows the charging flag from the last status report.
                context.UpsertDevice(displayName, entry.Id, percent, charging ? "Charging" : "Discharging", DeviceSource.Bloody,
                    false, false, false, charging, false, null);
            }
            else if (entry.Verified)
            {
                // A verified device that fails this read is published through the flagged update
                // instead of getting a new level; an unverified one gets nothing.
                BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, displayName, entry.Id, DeviceSource.Bloody, "Discharging");
            }

            // A device never verified is not notified for the round.
            if (roundId.HasValue && entry.Verified)
            {
                context.NotifyBatteryLevel(entry.Id, roundId.Value);
            }
        }

        ThrowIfCancellationRequested(cancellationToken);
        // ToList copies the keys first, because the loop removes entries from the dictionary it
        // reads.
        foreach (var key in _entries.Keys.Where(key => !seen.Contains(key)).ToList())
        {
            context.RemoveDevice(_entries[key].Id);
            _entries.Remove(key);
        }
    }

    /// <summary>
    /// Tries the interface that answered last time first; only interfaces that take the 72-byte
    /// output report and send reports of at least the minimum payload length are opened.
    /// </summary>
    private static bool TryQueryBattery(List<HidDevice> devices, DeviceState entry, CancellationToken cancellationToken, out int percent, out bool charging)
    {
        percent = -1;
        charging = false;
        // Sorting true before false puts the interface remembered in entry.Path first; the others
        // keep their enumeration order.
        foreach (var device in devices
            .Where(device => device.GetMaxOutputReportLength() >= HeadsetProtocol.ReportLength
                && device.GetMaxInputReportLength() >= HeadsetProtocol.MinPayloadLength)
            .OrderByDescending(device => string.Equals(device.DevicePath, entry.Path, StringComparison.OrdinalIgnoreCase)))
        {
            ThrowIfCancellationRequested(cancellationToken);
            try
            {
                // The stream is closed after each interface, whether it answered or not.
                using var stream = device.Open();
                if (TryReadBattery(stream, device.GetMaxInputReportLength(), entry, cancellationToken, out percent, out charging))
                {
                    // Remembered so the next query starts with this interface.
                    entry.Path = device.DevicePath;
                    return true;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failing interface is logged and the next one tried; cancellation still
                // propagates.
                Logger.Debug($"[Bloody] query failed on {device.DevicePath}: {ex.Message}");
            }
        }

        return false;
    }

    /// <summary>
    /// Sends the init report and reads for up to ResponseTimeoutMs. Level reports add their raw
    /// value to the device's last RetryCount samples; status reports give the charging state. The
    /// level shown is the median of those samples, so one stray reading does not move it.
    /// </summary>
    internal static bool TryReadBattery(Stream stream, int inputLength, DeviceState entry, CancellationToken cancellationToken, out int percent, out bool charging)
    {
        percent = -1;
        // Starts from the last known charging state, so a read with no status report keeps it.
        charging = entry.Charging;
        // A short per-read timeout lets the loop recheck the overall deadline and cancellation
        // between reads.
        stream.ReadTimeout = HeadsetProtocol.ReadIntervalMs;
        var init = HeadsetProtocol.BuildInitPacket();
        stream.Write(init, 0, init.Length);

        bool levelSeen = false;
        bool statusSeen = false;
        // At least MinPayloadLength bytes, even when the reported input length is smaller.
        var buffer = new byte[Math.Max(inputLength, HeadsetProtocol.MinPayloadLength)];
        var stopwatch = Stopwatch.StartNew();
        // Stops at the deadline, or earlier once both a level report and a status report have
        // arrived.
        while (stopwatch.ElapsedMilliseconds < HeadsetProtocol.ResponseTimeoutMs && !(levelSeen && statusSeen))
        {
            ThrowIfCancellationRequested(cancellationToken);
            int read;
            try
            {
                read = stream.Read(buffer, 0, buffer.Length);
            }
            catch (TimeoutException)
            {
                // A timed-out read just starts the next pass while time remains.
                continue;
            }

            if (read <= 0)
            {
                continue;
            }

            // Only the bytes actually read are parsed; rejected reports are logged and skipped.
            if (!HeadsetProtocol.TryParseStatus(buffer.AsSpan(0, read), out var status, out var error))
            {
                Logger.Debug($"[Bloody] report rejected: {error}");
                continue;
            }

            if (status.Kind == BatteryKind.Percent)
            {
                entry.Samples.Add(status.RawValue);
                // Sliding window: with RetryCount 3 and samples 50, 52, 51, a new sample 90 drops
                // the oldest 50 and leaves 52, 51, 90.
                if (entry.Samples.Count > HeadsetProtocol.RetryCount)
                {
                    entry.Samples.RemoveAt(0);
                }

                levelSeen = true;
            }
            else
            {
                entry.Charging = status.IsCharging;
                statusSeen = true;
            }
        }

        charging = entry.Charging;
        // Without a level report the read fails even if a status report arrived, though the
        // charging state has already been updated.
        if (!levelSeen)
        {
            return false;
        }

        // The level comes from GetMedian over the whole sample window, converted by
        // HeadsetProtocol.ToPercent.
        percent = HeadsetProtocol.ToPercent(HeadsetProtocol.GetMedian(entry.Samples));
        return true;
    }

    /// <summary>
    /// Per-device state kept between refreshes; only read and written under the refresh lock.
    /// </summary>
    internal sealed class DeviceState(string id)
    {
        public string Id { get; } = id;

        public bool Verified { get; set; }

        public string? Path { get; set; }

        public bool Charging { get; set; }

        /// <summary>
        /// Raw level samples, oldest first, capped at RetryCount by TryReadBattery.
        /// </summary>
        public List<byte> Samples { get; } = [];
    }
}
