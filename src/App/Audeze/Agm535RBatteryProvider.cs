/*
 * Polls the battery of AGM535R receivers over HID and reports it to the provider context. Both
 * entry points run the same pass under a one-slot gate. Container ids are scanned, matching USB
 * HID interfaces are grouped by physical receiver key, and each group gets a persistent
 * DeviceState. A query is then written and read through streams opened on every interface of the
 * group. Receivers absent from a pass are disposed and forgotten, so the tracked dictionary
 * mirrors the last scan. Cancellation and the pause gate are checked before waiting, inside the
 * gate and between receivers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using DeviceCatalog;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using UsbCapture;
using DeviceStream = DeviceCatalog.DeviceStream;

namespace App.Audeze;

/// <summary>
/// Antgamer AGM535R dongle gamepad battery provider.
/// </summary>
public sealed class Agm535RBatteryProvider : IBatteryProvider
{
    public string Name => "Antgamer AGM535R";
    /// <summary>
    /// Allows one refresh pass at a time per provider instance. _trackedDevices is only touched
    /// inside that pass, which is why the dictionary is not locked.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Keyed case-insensitively by the resolved receiver key, using the same comparer as the
    /// grouping below, so one receiver never gets two entries.
    /// </summary>
    private readonly Dictionary<string, DeviceState> _trackedDevices = new(StringComparer.OrdinalIgnoreCase);

    public Task StartScanAsync(
        IBatteryProviderContext context,
        CancellationToken cancellationToken)
    {
        // A scan carries no round id, so every receiver found is queried directly.
        return QueryAndSetBatteryAsync(context, roundId: null, cancellationToken);
    }

    public Task ReportValueAsync(
        IBatteryProviderContext context,
        int roundId,
        CancellationToken cancellationToken)
    {
        return QueryAndSetBatteryAsync(context, roundId, cancellationToken);
    }

    private async Task QueryAndSetBatteryAsync(
        IBatteryProviderContext context,
        int? roundId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();

        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();

            // Container ids are fetched before the worker starts and passed to ResolveDeviceKey,
            // so the HID interfaces of one receiver resolve to one key.
            var containerByPath = await DeviceScanner.ScanGuidsAsync(cancellationToken)
                .ConfigureAwait(false);

            // HID enumeration and blocking stream I/O run on the thread pool, and the gate stays
            // held until this work completes.
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                var groups = DeviceList.Local.GetHidDevices()
                    .Where(device => DeviceIds.IsSupportedDevice(device.VendorID, device.ProductID))
                    .Where(DeviceScanner.IsUsbDevice)
                    .GroupBy(
                        device => DeviceScanner.ResolveDeviceKey(
                            device,
                            containerByPath),
                        StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Collects the keys found in this pass, so the step after the loop can drop
                // receivers that disappeared.
                var seenDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var group in groups)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    seenDeviceIds.Add(group.Key);

                    var first = group.First();

                    // The first interface of a new group supplies the vendor and product ids
                    // stored in its state.
                    if (!_trackedDevices.TryGetValue(group.Key, out var tracked))
                    {
                        _trackedDevices[group.Key] = tracked = new DeviceState(
                            group.Key,
                            DeviceScanner.CombineKey(StringTable.sZ(), group.Key),
                            (ushort)first.VendorID,
                            (ushort)first.ProductID);
                    }

                    tracked.Refresh(context);

                    // With a round id the value is pushed to the context; if TryUpdateLevel
                    // succeeds the HID query is skipped for this receiver.
                    if (roundId.HasValue)
                    {
                        if (context.TryUpdateLevel(tracked.DeviceId, roundId.Value))
                        {
                            continue;
                        }

                        context.NotifyBatteryLevel(tracked.DeviceId, roundId.Value);
                    }

                    // Attempts are gathered across every interface of the group, passing along the
                    // paths the state prefers. All of them are disposed in finally, whether the
                    // query succeeds or throws.
                    var attempts = new List<DeviceStream>();

                    try
                    {
                        foreach (var candidate in group)
                        {
                            attempts.AddRange(Agm535RStreams.CreateWriteAttempts(
                                candidate,
                                cancellationToken,
                                tracked.PreferredWritePaths));
                        }

                        BatteryUpdater.RefreshBattery(
                            context,
                            tracked,
                            attempts,
                            cancellationToken,
                            null,
                            null,
                            null);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A failure on one receiver is logged and the loop moves on to the next
                        // one; cancellation still propagates.
                        Logger.Log($"Antgamer query failed for {group.Key}: {ex}");
                        tracked.SetOutputAvailable(context, false);
                        tracked.SetOutputAvailable(context, true);
                    }
                    finally
                    {
                        foreach (var attempt in attempts)
                        {
                            attempt.Dispose();
                        }
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                // ToArray snapshots the stale keys so entries can be removed while iterating. Each
                // entry is disposed against the context before it is removed.
                foreach (var deviceId in _trackedDevices.Keys
                    .Where(id => !seenDeviceIds.Contains(id))
                    .ToArray())
                {
                    _trackedDevices[deviceId].Dispose(context);
                    _trackedDevices.Remove(deviceId);
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _refreshGate.Release();
        }
    }
}
