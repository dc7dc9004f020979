/*
 * Finds USB HID interfaces that match one vendor and product id and groups them per physical
 * device key. For each group with exactly one qualifying feature interface, it opens or reuses a
 * controller session, starts that session's power monitor and publishes battery readings to the
 * provider context. RunAsync does the full scan and then drops sessions, subscriptions and
 * published identities for keys that are no longer present. PowerChanged events from subscribed
 * monitors start ReadBatteryAsync in the background to take a fresh mouse reading. Both paths hold
 * the same one-slot semaphore, so a scan and an event-driven read never use a monitor at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Battery;
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using Microsoft.Extensions.DependencyInjection;
using Plugins;
using UsbCapture;
using MouseMode.Ui;

namespace DeviceProfiles;

internal sealed class MouseBatteryWatcher : IDisposable
{
    private const ushort VendorId = 0x1532;
    private const ushort ProductId = 0x00A4;

    /// <summary>
    /// One-slot lock shared by RunAsync and ReadBatteryAsync; each releases it in a finally block,
    /// so a thrown exception cannot leave it held.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    /// <summary>
    /// Maps each group key from a scan to its BatteryDevice id; keys missing from a later scan are
    /// republished through PublishDeviceId and removed. It is case-insensitive to match the
    /// grouping comparer.
    /// </summary>
    private readonly Dictionary<string, string> _identityByDevicePath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled only by Dispose; event-driven reads use its token both while waiting for the lock
    /// and while reading.
    /// </summary>
    private readonly CancellationTokenSource _disposeTokenSource = new();
    /// <summary>
    /// Monitors whose PowerChanged handler is already attached, so a monitor returned again by
    /// GetOrCreateSession on a later scan does not get a second handler.
    /// </summary>
    private readonly HashSet<DevicePowerMonitor> _subscribedCompanionDevices = [];

    /// <summary>
    /// Controller from the latest RunAsync, kept so Dispose can remove its sessions.
    /// </summary>
    private LightingController? _companionRuntimeSet;

    private void SubscribeToPowerChanges(DevicePowerMonitor monitor, IBatteryProviderContext context)
    {
        // HashSet.Add returns false when the monitor is already present, which ends the method
        // without subscribing again.
        if (!_subscribedCompanionDevices.Add(monitor))
            return;

        monitor.PowerChanged += (sender, snapshot) =>
        {
            // Only MouseConnected snapshots start a read; every other power state is ignored.
            if (snapshot.State != PowerState.MouseConnected)
                return;

            // The mouse identity is captured at event time so ReadBatteryAsync can tell whether a
            // different mouse appeared before it got the lock.
            var mouse = sender.Mouse;
            // Runs on the thread pool so the code raising the event never waits for the lock;
            // ReadBatteryAsync catches its own exceptions.
            _ = Task.Run(() => ReadBatteryAsync(context, sender, mouse, snapshot));
        };
    }

    private async Task ReadBatteryAsync(
        IBatteryProviderContext context,
        DevicePowerMonitor monitor,
        DeviceIdentity2 mouse,
        StateSnapshot snapshot)
    {
        try
        {
            // Falls back to PauseGate.Policy when no IdleMonitor is registered, and that policy
            // stays applied for the whole read.
            var idleMonitor = context.Services.GetService<IdleMonitor>() ?? PauseGate.Policy;
            using (PauseGate.ApplyPolicy(idleMonitor))
            {
                // Waiting with the dispose token means Dispose ends a pending read, which lands in
                // the OperationCanceledException catch below.
                await _operationLock.WaitAsync(_disposeTokenSource.Token).ConfigureAwait(false);
                try
                {
                    // Skips the read if, while it waited for the lock, the monitor went offline,
                    // the mouse changed, the power state moved to a newer revision, or this
                    // revision was already read. RunAsync marks a revision as read through
                    // CompleteBatteryRead. For example, if the snapshot has revision 7 and a scan
                    // already completed revision 7, nothing is read a second time.
                    if (!monitor.Online ||
                        monitor.Mouse != mouse ||
                        monitor.Power.Revision != snapshot.Revision ||
                        monitor.BatteryReadPowerRevision == snapshot.Revision)
                    {
                        return;
                    }

                    PauseGate.ThrowIfDisallowed();
                    var mouseRead = await monitor.ReadMousePowerAsync(_disposeTokenSource.Token).ConfigureAwait(false);
                    // Rechecked after the await because the monitor can change during the read,
                    // and a result for an outdated state must not be published.
                    if (mouseRead &&
                        monitor.Online &&
                        monitor.Mouse == mouse &&
                        monitor.Power.Revision == snapshot.Revision)
                    {
                        // Publishes under the monitor's PhysicalKey; the last argument is true
                        // only when ChargingStatus is 1 or 4.
                        new BatteryDevice(monitor.PhysicalKey).PublishDevice(
                            context,
                            monitor.MouseBatteryPercent,
                            true,
                            monitor.ChargingStatus is 1 or 4);
                    }
                }
                finally
                {
                    _operationLock.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures are only logged, so the background task never ends faulted.
            Logger.Warn(StringTable.GetString12850() + ex.Message);
        }
    }

    public async Task RunAsync(
        IBatteryProviderContext context,
        IReadOnlyDictionary<string, Guid> bluetoothDevicePaths,
        CancellationToken cancellationToken)
    {
        var idleMonitor = context.Services.GetService<IdleMonitor>() ?? PauseGate.Policy;
        using (PauseGate.ApplyPolicy(idleMonitor))
        {
            // The gate is checked before waiting and again after the lock is acquired, because it
            // can change during the wait.
            PauseGate.ThrowIfDisallowed();
            await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                var controller = context.Services.GetRequiredService<LightingController>();
                _companionRuntimeSet = controller;

                // Keeps only USB interfaces with the ids above and groups them by
                // ResolveDeviceKey, so several interfaces of one device share one key; the
                // Bluetooth path map is passed through to that resolver.
                var groupedCandidateDevices = RazerBatteryProvider
                    .EnumerateHidDevices()
                    .Where(device =>
                        device.ProductID == ProductId &&
                        device.VendorID == VendorId &&
                        DeviceScanner.IsUsbDevice(device))
                    .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, bluetoothDevicePaths), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The second enumeration, which supplies report lengths, is skipped when no
                // interface matched.
                var deviceInfos = groupedCandidateDevices.Count == 0
                    ? new List<HidDeviceScanner.HidDeviceInfo>()
                    : HidDeviceScanner.Enumerate(VendorId, ProductId);

                // Keys seen in this scan; after the loop they decide which sessions and identities
                // are kept.
                var candidateDevicePaths = groupedCandidateDevices
                    .Select(group => group.Key)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var group in groupedCandidateDevices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();

                    // The identity is recorded and published as a candidate before any device I/O,
                    // so the device is announced even if opening it fails later.
                    var identity = new BatteryDevice(group.Key);
                    var identityId = identity.Id;
                    _identityByDevicePath[group.Key] = identityId;
                    identity.PublishCandidate(context);

                    var groupDevicePaths = group
                        .Select(device => device.DevicePath)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // A feature interface must belong to this group, have a feature report length
                    // of at least 91 and a path containing a fixed substring. Exactly one must
                    // remain for the group to get a session.
                    var featureCandidates = deviceInfos
                        .Where(info =>
                            info.ProductId == ProductId &&
                            groupDevicePaths.Contains(info.DevicePath) &&
                            info.FeatureReportLength >= 91 &&
                            info.DevicePath.Contains(StringTable.GetString3651(), StringComparison.OrdinalIgnoreCase))
                        .OrderBy(info => info.DevicePath)
                        .ToList();

                    var mouseRead = false;
                    // Zero matches and several matches are treated alike: the session for this key
                    // is removed, and the device is published with mouseRead still false.
                    if (featureCandidates.Count == 1)
                    {
                        var featureCandidate = featureCandidates[0];
                        // A factory is passed instead of an open handle, so opening happens inside
                        // the controller with a token it supplies.
                        var monitor = controller.GetOrCreateSession(
                            group.Key,
                            token => HidFeatureDevice.OpenDevice(featureCandidate.DevicePath, featureCandidate.FeatureReportLength, token),
                            featureCandidate.DevicePath);
                        SubscribeToPowerChanges(monitor, context);
                        // Captured before any read; CompleteBatteryRead records this revision so a
                        // PowerChanged event carrying the same revision is skipped by
                        // ReadBatteryAsync.
                        var powerRevision = monitor.Power.Revision;

                        // Input interfaces of this group with a 16-byte input report length and a
                        // path containing another fixed substring.
                        var inputCandidates = deviceInfos
                            .Where(info =>
                                groupDevicePaths.Contains(info.DevicePath) &&
                                info.InputReportLength == 16 &&
                                info.DevicePath.Contains(StringTable.GetString3612(), StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        var profiles = new List<HidProfileResolver.HidDeviceProfile>();
                        foreach (var inputCandidate in inputCandidates)
                        {
                            try
                            {
                                // Single throws when no device or several devices match the path;
                                // the catch below logs it and moves on to the next candidate.
                                var hidDevice = group.Single(device =>
                                    string.Equals(device.DevicePath, inputCandidate.DevicePath, StringComparison.OrdinalIgnoreCase));
                                var descriptor = hidDevice.GetReportDescriptor();
                                var reports = descriptor.InputReports
                                    .Select(report => new HidProfileResolver.ReportDescriptor2(report.ReportID, report.Length))
                                    .ToArray();
                                profiles.Add(new HidProfileResolver.HidDeviceProfile(inputCandidate.DevicePath, descriptor.ReportsUseID, reports));

                                // The final logged value is true only when reports use ids and an
                                // input report with id 5 and length 16 exists.
                                Logger.Info(
                                    $"{StringTable.GetString10246()}{group.Key}{StringTable.GetString2327()}{inputCandidate.DevicePath}" +
                                    $"{StringTable.GetString4535()}{descriptor.ReportsUseID}" +
                                    $"{StringTable.GetString10247()}{string.Join(',', reports.Select(FormatReport))}" +
                                    $"{StringTable.GetString10248()}{descriptor.ReportsUseID && reports.Any(report => report.Id == 5 && report.Length == 16)}");
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn(
                                    $"{StringTable.GetString10246()}{group.Key}{StringTable.GetString2327()}{inputCandidate.DevicePath}" +
                                    $"{StringTable.GetString10251()}{ex.Message}");
                            }
                        }

                        // FindSinglePath yields one path from the collected profiles or null; with
                        // null the monitor is started with no input stream.
                        var inputDevicePath = HidProfileResolver.FindSinglePath(profiles);
                        Logger.Info(
                            $"{StringTable.GetString10252()}{group.Key}{StringTable.GetString10253()}{inputCandidates.Count}" +
                            $"{StringTable.GetString10254()}{profiles.Count}" +
                            $"{StringTable.GetString10255()}{inputDevicePath ?? StringTable.GetString1147()}{StringTable.GetString10256()}");

                        if (inputDevicePath != null)
                            monitor.StartPowerMonitor(inputDevicePath, () => NativeFileStreams.OpenSharedStream(inputDevicePath));
                        else
                            monitor.StartPowerMonitor(null, null);

                        // The device is confirmed only after the dock refresh succeeds. A failure
                        // other than cancellation is logged and the loop continues, leaving
                        // mouseRead as set by the time of the failure.
                        try
                        {
                            PauseGate.ThrowIfDisallowed();
                            await monitor.RefreshDockAsync(cancellationToken, true).ConfigureAwait(false);
                            identity.PublishConfirmedDevice(context);

                            PauseGate.ThrowIfDisallowed();
                            mouseRead = await monitor.ReadMousePowerAsync(cancellationToken).ConfigureAwait(false);
                            await monitor.RefreshMouseAsync(cancellationToken).ConfigureAwait(false);
                            monitor.CompleteBatteryRead(powerRevision);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown to abort the whole scan; the outer finally
                            // still releases the lock.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(StringTable.GetString10257() + group.Key + StringTable.GetString1611() + ex.Message);
                        }

                        // Runs even after a logged failure above, as long as the scan was not
                        // cancelled.
                        await controller.LoadDefaultsAsync(monitor, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        controller.RemoveSession(group.Key);
                    }

                    // Published for every group. FindSession is looked up by identity id, and a
                    // null session gives a null percent and false for the last argument.
                    identity.PublishDevice(
                        context,
                        controller.FindSession(identityId)?.MouseBatteryPercent,
                        mouseRead,
                        controller.FindSession(identityId)?.ChargingStatus is 1 or 4);
                }

                PauseGate.ThrowIfDisallowed();
                // Sessions whose key did not appear in this scan are removed.
                controller.RemoveSessionsExcept(candidateDevicePaths);
                // Offline monitors are dropped from the set, so a monitor that comes back can be
                // subscribed again.
                _subscribedCompanionDevices.RemoveWhere(monitor => !monitor.Online);
                // ToArray copies the stale keys first, because removing entries while enumerating
                // the dictionary's Keys would throw.
                foreach (var staleKey in _identityByDevicePath.Keys.Where(key => !candidateDevicePaths.Contains(key)).ToArray())
                {
                    new BatteryDevice(staleKey).PublishDeviceId(context);
                    _identityByDevicePath.Remove(staleKey);
                }
            }
            finally
            {
                _operationLock.Release();
            }
        }
    }

    private static string FormatReport(HidProfileResolver.ReportDescriptor2 report)
    {
        // Formats the report id with a format string from the table, then a separator, then the
        // report length.
        return report.Id.ToString(StringTable.GetString2834()) + StringTable.GetString823() + report.Length;
    }

    public void Dispose()
    {
        // Cancelling first stops event-driven reads that are waiting for the lock or already
        // running.
        _disposeTokenSource.Cancel();
        // An empty keep-set means no key is kept, so every session of the last controller is
        // removed.
        _companionRuntimeSet?.RemoveSessionsExcept(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        _subscribedCompanionDevices.Clear();
    }
}
