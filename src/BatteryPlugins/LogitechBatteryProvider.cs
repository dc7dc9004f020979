/*
 * Reports battery levels for Logitech-sourced devices by combining a HID scanner, a
 * HidBatteryMonitor and a DeviceSessionManager whose receiver sessions hold HidppDevice entries.
 * StartScanAsync must run first: it creates and starts the session manager once, waits with
 * retries until named devices appear, syncs one LogitechBatteryDevice per receiver key, and
 * publishes or removes each device in the context. ReportValueAsync then runs once per round,
 * scanning again, refreshing receivers and reading each device's battery unless the context
 * already updated that identifier this round. The directDevices set holds identifiers that
 * answered a battery read or were confirmed by the monitor, and it decides whether a failed read
 * uses the flagged or the plain fallback publisher. Dispose releases the scanner, the monitor and
 * the session manager.
 */
using System.Collections.Concurrent;
using System.Linq;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using DeviceProtocol3;
using App.Devices;
using Localization;
using BatteryProtocol;
using Plugins2;
using HidDeviceScanner = DeviceProtocol3.HidDeviceScanner;

namespace BatteryPlugins;

/// <summary>
/// All scanning work runs inside Task.Run, and every identifier or physical key lookup in the
/// collections below ignores case, so keys that differ only in case are treated as one device.
/// </summary>
public sealed class LogitechBatteryProvider : IBatteryProvider, IDisposable
{
    /// <summary>
    /// Used with MaxRetryAttempts: four attempts at 2000 ms each add at least 8 seconds of fixed
    /// delay before startup gives up, not counting the device waits inside each attempt.
    /// </summary>
    private const int RetryDelayMs = 2000;
    private const int MaxRetryAttempts = 4;
    /// <summary>
    /// Written into the VendorId of every registration that CreateRegistration builds.
    /// </summary>
    private const ushort LogitechVendorId = 1133;
    /// <summary>
    /// Shared empty array passed as the third argument when the session manager is constructed.
    /// </summary>
    private static readonly string[] EmptyFilter = [];
    private readonly HidDeviceScanner hidScanner = new();
    private readonly HidBatteryMonitor batteryMonitor = new(null, null);
    /// <summary>
    /// One LogitechBatteryDevice per receiver PhysicalKey. Entries are created lazily by
    /// SyncReceivers and RefreshReceiversAsync, read by IsKnownDevice, and removed only by
    /// SyncReceivers once their receiver is no longer listed.
    /// </summary>
    private readonly Dictionary<string, LogitechBatteryDevice> receiverDevices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a concurrent set; the byte value is always 0 and only key presence matters.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> directDevices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays null until the first StartScanAsync; every helper checks for null and returns false,
    /// zero, null or nothing in that case.
    /// </summary>
    private DeviceSessionManager? sessionManager;
    /// <summary>
    /// Set only after the session manager has started without throwing; later StartScanAsync calls
    /// then only drop stale sessions and poll instead of creating a new manager.
    /// </summary>
    private bool started;

    /// <summary>
    /// Gets the human-readable channel name.
    /// </summary>
    public string Name => StringTable.GetString10786();

    /// <summary>
    /// Same predicate as CountIdentifiedDevices, but stops at the first device that has both a
    /// non-blank name and a non-blank identifier.
    /// </summary>
    private bool HasNamedDevice()
    {
        // Any exception except PauseBlockedException is turned into false, so a pause still
        // propagates to the caller.
        try
        {
            if (sessionManager == null)
            {
                return false;
            }

            var sessions = sessionManager.GetSessionsById();
            return sessions.Values
                .SelectMany(static session => session.DeviceCollection.Values)
                .Any(static device => !string.IsNullOrWhiteSpace(device.DeviceName) && !string.IsNullOrWhiteSpace(device.Identifier));
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Counts devices across all sessions that have both a non-blank name and identifier;
    /// WaitForDevicesAsync uses this count to decide when enumeration has settled.
    /// </summary>
    private int CountIdentifiedDevices()
    {
        try
        {
            if (sessionManager == null)
            {
                return 0;
            }

            // GetSessionsById is called again on each check rather than cached, so every count
            // reflects the manager's current sessions.
            var sessions = sessionManager.GetSessionsById();
            return sessions.Values
                .SelectMany(static session => session.DeviceCollection.Values)
                .Count(static device => !string.IsNullOrWhiteSpace(device.DeviceName) && !string.IsNullOrWhiteSpace(device.Identifier));
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            return 0;
        }
    }

    /// <summary>
    /// A session counts as active when it is not disposed and has at least one non-zero handle
    /// among DevShort, DevLong and DevVeryLong, or already holds devices.
    /// </summary>
    private bool HasActiveSession()
    {
        try
        {
            if (sessionManager == null)
            {
                return false;
            }

            var sessions = sessionManager.GetSessionsById();
            if (sessions.Count == 0)
            {
                return false;
            }

            return sessions.Values.Any(static session => !session.Disposed
                && (session.DevShort != IntPtr.Zero
                    || session.DevLong != IntPtr.Zero
                    || session.DevVeryLong != IntPtr.Zero
                    || session.DeviceCollection.Count > 0));
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Waits until the number of identified devices is non-zero and has stayed stable, within a bounded time.
    /// </summary>
    /// <param name="cancellationToken">Stops the bounded wait.</param>
    /// <returns><c>true</c> when identified devices are present; otherwise <c>false</c>.</returns>
    private async Task<bool> WaitForDevicesAsync(CancellationToken cancellationToken)
    {
        // A fixed one-second head start comes before any polling; a canceled token makes this
        // delay throw instead of returning.
        await Task.Delay(1000, cancellationToken);
        // The polling window is 3.5 seconds measured after the head start, so a call lasts about
        // 4.5 seconds at most plus the final 200 ms delay.
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(3500);
        // Starting at -1 guarantees that the first count, even 0, counts as a change and resets
        // stableSince.
        var lastCount = -1;
        var stableSince = DateTimeOffset.UtcNow;

        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = CountIdentifiedDevices();
            if (count != lastCount)
            {
                lastCount = count;
                stableSince = DateTimeOffset.UtcNow;
            }

            // Returns only once the count is non-zero and unchanged for 800 ms. Example: the count
            // becomes 2 at the first poll and stays 2; polls follow every 200 ms, so true is
            // returned about four polls later. A count that keeps changing never qualifies here.
            if (count > 0 && (DateTimeOffset.UtcNow - stableSince).TotalMilliseconds >= 800)
            {
                return true;
            }

            await Task.Delay(200, cancellationToken);
        }

        // After the deadline, any non-zero count is accepted even if it never held steady for 800
        // ms.
        return CountIdentifiedDevices() > 0;
    }

    /// <inheritdoc />
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // Passing the token to Task.Run as well means an already canceled token stops the work
        // before it starts.
        await Task.Run(async () =>
        {
            // Runs before the try block; ScanHidDevicesAsync logs its own failures, so only
            // cancellation can escape from it.
            await ScanHidDevicesAsync(context, null, cancellationToken);

            try
            {
                if (!started)
                {
                    // Start and then StartWithCancellation are called on the new manager. If
                    // either throws, started stays false and the next call builds another manager.
                    sessionManager = new DeviceSessionManager(5, 10, EmptyFilter);
                    sessionManager.Start();
                    sessionManager.StartWithCancellation(cancellationToken);
                    started = true;

                    var hidPresent = false;
                    // Without an active session the device wait is skipped entirely, hidPresent
                    // stays false and the retry loop below runs.
                    if (HasActiveSession())
                    {
                        hidPresent = await WaitForDevicesAsync(cancellationToken);
                    }
                    else
                    {
                        Logger.Info(StringTable.CachedString13608());
                    }

                    if (!hidPresent)
                    {
                        // Each attempt checks cancellation and the pause gate, waits RetryDelayMs,
                        // drops stale sessions and polls, then waits for devices; the first
                        // attempt that finds identified devices ends the loop early.
                        for (var attempt = 0; attempt < MaxRetryAttempts; attempt++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            PauseGate.ThrowIfDisallowed();
                            Logger.Info($"{StringTable.CachedString13609()}{attempt + 1}{StringTable.GetString823()}{MaxRetryAttempts}{StringTable.CachedString13610()}{RetryDelayMs}{StringTable.GetString3597()}");
                            await Task.Delay(RetryDelayMs, cancellationToken);

                            try
                            {
                                sessionManager?.RemoveStaleSessions();
                                sessionManager?.PollDevices(cancellationToken);
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation is rethrown so it reaches the outer handler, which
                                // rethrows it again; other polling errors are logged and the
                                // attempt goes on.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn($"{StringTable.CachedString13611()}{ex.Message}");
                            }

                            if (HasActiveSession())
                            {
                                var deviceDiscovered = await WaitForDevicesAsync(cancellationToken);
                                if (deviceDiscovered)
                                {
                                    Logger.Info(StringTable.CachedString13612());
                                    break;
                                }
                            }
                            else
                            {
                                Logger.Info($"{StringTable.CachedString13609()}{(attempt + 1)}{StringTable.GetString823()}{MaxRetryAttempts}{StringTable.CachedString13613()}");
                            }
                        }
                    }
                }
                else
                {
                    // On later calls the existing manager is refreshed in place rather than
                    // restarted.
                    sessionManager?.RemoveStaleSessions();
                    sessionManager?.PollDevices(cancellationToken);
                }

                // This settle wait runs on every path, so the first call can wait for devices once
                // more even after a retry already succeeded.
                if (HasActiveSession())
                {
                    await WaitForDevicesAsync(cancellationToken);
                }
                else
                {
                    Logger.Info(StringTable.CachedString13614());
                }

                // Receivers are synced before the monitor scan so that IsKnownDevice, which the
                // monitor calls back, can already match identifiers held in receiverDevices.
                SyncReceivers(context, cancellationToken);

                // The monitor scan also marks confirmed identifiers as direct, which changes the
                // IsDirectMarked checks in the device pass below.
                await ScanBatteryMonitorAsync(context, null, cancellationToken);

                var responders = sessionManager?.GetSessionsById();
                // Collects identifiers of every device the first pass handled, whether published,
                // skipped as already known, or failed; the second pass removes only devices whose
                // identifier is missing from this set.
                var enumeratedGpw5Ults = new HashSet<string>();
                if (responders != null)
                {
                    foreach (var responder in responders.Values)
                    {
                        var deviceSlots = responder.DeviceCollection;
                        foreach (var (_, device) in deviceSlots)
                        {
                            // Gpw5Ultra devices are handled per receiver by RefreshReceiversAsync
                            // and SyncReceivers, not by this pass.
                            if (device.IsGpw5Ultra)
                            {
                                continue;
                            }

                            // Devices without both a name and an identifier are logged and skipped
                            // without being added to the set.
                            if (string.IsNullOrWhiteSpace(device.DeviceName)
                                || string.IsNullOrWhiteSpace(device.Identifier))
                            {
                                Logger.Info($"{StringTable.CachedString13615()}{device.DeviceIdx.ToString(StringTable.GetString2834())}{StringTable.GetString10823()}{device.DeviceName}{StringTable.CachedString13616()}{device.Identifier}{StringTable.GetString3647()}");
                                continue;
                            }

                            // Devices that are not direct-connect are not read here. Unless
                            // already direct-marked or confirmed by the monitor, they get a
                            // placeholder entry with level -1, the pending status and all four
                            // flags false.
                            if (!device.IsDirectConnect)
                            {
                                enumeratedGpw5Ults.Add(device.Identifier);
                                if (IsDirectMarked(device.Identifier) || batteryMonitor.IsConfirmed(device.Identifier))
                                {
                                    Logger.Info($"{StringTable.CachedString13625()}{device.DeviceName}");
                                }
                                else
                                {
                                    var pendingStatus = GetPendingStatus(device);
                                    context.UpsertDevice(
                                        device.DeviceName,
                                        device.Identifier,
                                        -1,
                                        pendingStatus,
                                        DeviceSource.Logitech,
                                        false,
                                        false,
                                        false,
                                        false
                                    );
                                }

                                continue;
                            }

                            // Direct-connect devices have their battery read immediately during
                            // startup.
                            Logger.Info($"{StringTable.CachedString13617()}{device.DeviceName}");

                            try
                            {
                                var info = await device.ReadBatteryAsync(cancellationToken);
                                // A reading stores the percentage truncated to int and sets the
                                // last flag only when the state is Charging.
                                if (info is { } batteryInfo)
                                {
                                    Logger.Info($"{StringTable.CachedString13618()}{device.DeviceName}{StringTable.GetString2232()}{batteryInfo.BatteryPercentage}{StringTable.GetString1613()}");
                                    enumeratedGpw5Ults.Add(device.Identifier);

                                    // Marking the identifier makes later failed reads publish
                                    // through the flagged fallback instead of the plain one.
                                    MarkDirect(device.Identifier);

                                    var status = batteryInfo.DisplayStatus;

                                    context.UpsertDevice(
                                        device.DeviceName,
                                        device.Identifier,
                                        (int)batteryInfo.BatteryPercentage,
                                        status,
                                        DeviceSource.Logitech,
                                        false,
                                        false,
                                        false,
                                        batteryInfo.Status == BatteryState.Charging
                                    );
                                }
                                else
                                {
                                    // With no reading, the connection kind is chosen in this
                                    // order: a non-receiver PID counts as mouse-direct; a receiver
                                    // PID already marked direct counts as receiver-direct;
                                    // anything else is the third kind.
                                    var isMouseDirect = !HidppDevice.IsReceiverPid(device.Pid);
                                    var isReceiverDirect = !isMouseDirect && IsDirectMarked(device.Identifier);
                                    var connectionKind = isReceiverDirect
                                        ? StringTable.CachedString13621()
                                        : isMouseDirect
                                            ? StringTable.CachedString13620()
                                            : StringTable.CachedString13619();
                                    Logger.Info($"{StringTable.CachedString13622()}{connectionKind}{StringTable.GetString1611()}{device.DeviceName}");
                                    enumeratedGpw5Ults.Add(device.Identifier);

                                    if (isReceiverDirect)
                                    {
                                        PublishFlaggedFallback(context, device);
                                    }
                                    else
                                    {
                                        // isMouseDirect is passed as the isBluetooth argument of
                                        // the plain fallback.
                                        PublishFallback(context, device, isMouseDirect);
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // A failed read still adds the identifier to the set, so the
                                // second pass does not remove the device; the fallback is picked
                                // by the direct mark.
                                Logger.Error($"{StringTable.CachedString13623()}{device.DeviceName}{StringTable.GetString2232()}{ex.Message}", null);
                                enumeratedGpw5Ults.Add(device.Identifier);
                                if (IsDirectMarked(device.Identifier))
                                {
                                    Logger.Info($"{StringTable.CachedString13624()}{device.DeviceName}");
                                    PublishFlaggedFallback(context, device);
                                }
                                else
                                {
                                    PublishFallback(context, device, isBluetooth: false);
                                }
                            }
                        }
                    }
                }

                // Since the first pass adds every non-Gpw5Ultra device that has both a name and an
                // identifier, the leftovers here are devices with an identifier but a blank name.
                // Example: a device with identifier X and no name is skipped above, then has its
                // mark cleared here and is removed unless the monitor confirmed X.
                foreach (var responder in responders?.Values ?? Enumerable.Empty<ReceiverSession>())
                {
                    var deviceSlots = responder.DeviceCollection;
                    var validDevices = deviceSlots.Values
                        .Where(device => !device.IsGpw5Ultra &&
                                         !string.IsNullOrWhiteSpace(device.Identifier) &&
                                         !enumeratedGpw5Ults.Contains(device.Identifier))
                        .ToList();

                    foreach (var device in validDevices)
                    {
                        Logger.Info($"{StringTable.CachedString13626()}{device.DeviceName}");
                        ClearDirect(device.Identifier);
                        if (!this.batteryMonitor.IsConfirmed(device.Identifier))
                        {
                            context.RemoveDevice(device.Identifier);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are logged and swallowed, so StartScanAsync still completes
                // normally.
                Logger.Error($"{StringTable.CachedString13627()}{ex.Message}", null);
            }
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task ReportValueAsync(IBatteryProviderContext context, int round, CancellationToken cancellationToken)
    {
        // Runs once per round; the three scans run in this order so the monitor marks confirmed
        // identifiers before receivers and devices are read.
        await Task.Run(async () =>
        {
            await ScanHidDevicesAsync(context, round, cancellationToken);
            await ScanBatteryMonitorAsync(context, round, cancellationToken);
            await RefreshReceiversAsync(context, round, cancellationToken);

            try
            {
                // When the context accepts a round-wide update with a null identifier, the whole
                // per-device pass is skipped, including the NotifyBatteryLevel call at the end.
                if (context.TryUpdateLevel(null, round))
                {
                    return;
                }

                // Copies non-Gpw5Ultra devices from every session into a list first, so that the
                // sessions can be queried again inside the loop.
                var devices = new List<HidppDevice>();
                if (sessionManager != null)
                {
                    var responders = sessionManager.GetSessionsById();
                    foreach (var responder in responders.Values)
                    {
                        foreach (var device in responder.DeviceCollection.Values)
                        {
                            if (!device.IsGpw5Ultra)
                            {
                                devices.Add(device);
                            }
                        }
                    }
                }

                // Ignores case and holds only identifiers that gave a successful reading this
                // round, so a duplicate entry is skipped only after a read succeeded; failed
                // identifiers may be tried again.
                var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var device in devices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Devices are also skipped when the context reports it already updated that
                    // identifier for this round.
                    if (string.IsNullOrWhiteSpace(device.DeviceName)
                        || string.IsNullOrWhiteSpace(device.Identifier)
                        || reported.Contains(device.Identifier)
                        || context.TryUpdateLevel(device.Identifier, round))
                    {
                        continue;
                    }

                    // Queries the sessions again and requires the same object at the device's
                    // DeviceIdx; a replaced or detached device is dropped. The == true comparison
                    // turns a null manager into false.
                    var stillAttached = sessionManager?.GetSessionsById().Values.Any(session =>
                        session.DeviceCollection.TryGetValue(device.DeviceIdx, out var current) && current == device) == true;
                    if (!stillAttached)
                    {
                        Logger.Info($"{StringTable.CachedString13628()}{device.DeviceName}{StringTable.CachedString13629()}");
                        ClearDirect(device.Identifier);
                        if (!batteryMonitor.IsConfirmed(device.Identifier))
                        {
                            context.RemoveDevice(device.Identifier);
                        }

                        continue;
                    }

                    try
                    {
                        Logger.Info($"{StringTable.CachedString13630()}{device.DeviceName}");
                        // The four handle checks are used only for the diagnostic log line that
                        // follows.
                        var hasLong = device.Parent.DevLong != IntPtr.Zero;
                        var hasShort = device.Parent.DevShort != IntPtr.Zero;
                        var hasVeryLong = device.Parent.DevVeryLong != IntPtr.Zero;
                        var hasVeryLongAlt = device.Parent.DevVeryLongAlt != IntPtr.Zero;
                        var handleFormat = StringTable.GetString1370();
                        Logger.Info($"{StringTable.CachedString13631()}{device.Parent.DevLong.ToString(handleFormat)}{StringTable.GetString10965()}{device.Parent.DevShort.ToString(handleFormat)}{StringTable.CachedString13632()}{device.Parent.DevVeryLong.ToString(handleFormat)}{StringTable.CachedString13633()}{device.Parent.DevVeryLongAlt.ToString(handleFormat)}{StringTable.GetString5169()}{hasLong}{StringTable.GetString5168()}{hasShort}{StringTable.GetString5170()}{hasVeryLong}{StringTable.CachedString13634()}{hasVeryLongAlt}");

                        // May throw DeviceDisconnectedException, which is handled below by
                        // removing the device.
                        var info = await device.ReadBatteryAsync(cancellationToken);
                        Logger.Info($"{StringTable.CachedString13635()}{device.DeviceName}{StringTable.GetString1611()}{(info.HasValue ? info.Value.BatteryPercentage.ToString() : StringTable.StringAt677())}");

                        // A successful read follows the same publish path as startup and records
                        // the identifier in reported.
                        if (info is { } batteryInfo)
                        {
                            var status = batteryInfo.DisplayStatus;
                            MarkDirect(device.Identifier);
                            context.UpsertDevice(
                                device.DeviceName,
                                device.Identifier,
                                (int)batteryInfo.BatteryPercentage,
                                status,
                                DeviceSource.Logitech,
                                false,
                                false,
                                false,
                                batteryInfo.Status == BatteryState.Charging
                            );
                            reported.Add(device.Identifier);
                        }
                        else if (device.IsDirectConnect)
                        {
                            if (IsDirectMarked(device.Identifier))
                            {
                                Logger.Info($"{StringTable.CachedString13636()}{device.DeviceName}");
                                PublishFlaggedFallback(context, device);
                            }
                            else
                            {
                                Logger.Info($"{StringTable.CachedString13637()}{device.DeviceName}");
                                PublishFallback(context, device, false);
                            }
                        }
                        else if (IsDirectMarked(device.Identifier))
                        {
                            Logger.Info($"{StringTable.CachedString13638()}{device.DeviceName}");
                            PublishFlaggedFallback(context, device);
                        }
                        else
                        {
                            Logger.Info($"{StringTable.CachedString13639()}{device.DeviceName}");
                            PublishFallback(context, device, false);
                        }
                    }
                    catch (ReceiverSession.DeviceDisconnectedException)
                    {
                        // The session manager is told the device is gone, the mark is cleared, and
                        // the context entry is removed unless the monitor confirmed it.
                        Logger.Info($"{StringTable.CachedString13640()}{device.DeviceName}");
                        sessionManager?.HandleDeviceRemoved(device);
                        ClearDirect(device.Identifier);
                        if (!batteryMonitor.IsConfirmed(device.Identifier))
                        {
                            context.RemoveDevice(device.Identifier);
                        }

                        Logger.Info($"{StringTable.CachedString13641()}{device.Identifier}");
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Other per-device errors are logged and the loop moves on; cancellation
                        // is excluded by the filter so the outer handler rethrows it.
                        Logger.Error($"{StringTable.CachedString13642()}{device.DeviceName}{StringTable.GetString1611()}{ex.Message}", null);
                    }
                }

                // Sends the round-wide notification with a null identifier after every device has
                // been handled.
                context.NotifyBatteryLevel(null, round);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Failures outside the per-device handlers are logged and swallowed so the round
                // still completes.
                Logger.Error($"{StringTable.CachedString13643()}{ex.Message}", null);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Round is null when called from StartScanAsync and the round number when called from
    /// ReportValueAsync.
    /// </summary>
    private async Task ScanHidDevicesAsync(IBatteryProviderContext context, int? round, CancellationToken cancellationToken)
    {
        try
        {
            // Any failure other than cancellation is logged and swallowed, so the caller goes on
            // to the next scan.
            await hidScanner.ScanAsync(context, round, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Error(StringTable.GetString12963() + ex.Message, null);
        }
    }

    /// <summary>
    /// Gives the monitor IsKnownDevice and CreateRegistration as callbacks, then marks as direct
    /// every session device the monitor confirms, so later fallbacks for those identifiers are
    /// flagged.
    /// </summary>
    private async Task ScanBatteryMonitorAsync(IBatteryProviderContext context, int? round, CancellationToken cancellationToken)
    {
        try
        {
            await batteryMonitor.ScanAsync(context, Plugin.pluginInfo.Id, round, IsKnownDevice, cancellationToken, CreateRegistration);
            if (sessionManager != null)
            {
                foreach (var session in sessionManager.GetSessionsById().Values)
                {
                    foreach (var device in session.DeviceCollection.Values)
                    {
                        if (batteryMonitor.IsConfirmed(device.Identifier))
                        {
                            MarkDirect(device.Identifier);
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Error(StringTable.GetString12966() + ex.Message, null);
        }
    }

    /// <summary>
    /// True when the identifier is on a device in a non-disposed session, on a Gpw5Ultra device in
    /// any Gpw5 receiver's session, or equals the DeviceId stored for that receiver's key; every
    /// comparison ignores case.
    /// </summary>
    private bool IsKnownDevice(string identifier)
    {
        if (sessionManager == null)
        {
            return false;
        }

        return sessionManager.GetSessionsById().Values.Any(session =>
                   !session.Disposed
                   && session.DeviceCollection.Values.Any(device => string.Equals(device.Identifier, identifier, StringComparison.OrdinalIgnoreCase)))
               || sessionManager.Gpw5Receivers.Any(receiver =>
               {
                   var receiverSession = receiver.Session;
                   var hasDevice = receiverSession != null
                       && receiverSession.DeviceCollection.Values.Any(device => device.IsGpw5Ultra && string.Equals(device.Identifier, identifier, StringComparison.OrdinalIgnoreCase));
                   return hasDevice
                       || (receiverDevices.TryGetValue(receiver.PhysicalKey, out var known)
                           && string.Equals(known.DeviceId, identifier, StringComparison.OrdinalIgnoreCase));
               });
    }

    /// <summary>
    /// Builds a registration only when exactly one Gpw5 receiver holds a Gpw5Ultra device with this
    /// identifier; zero or several matches return null, so the device is never tied to the wrong
    /// receiver.
    /// </summary>
    private DeviceRegistration? CreateRegistration(string deviceId)
    {
        if (sessionManager == null)
        {
            return null;
        }

        var receivers = sessionManager.Gpw5Receivers
            .Where(receiver => receiver.Session != null
                && receiver.Session.DeviceCollection.Values.Any(device => device.IsGpw5Ultra && string.Equals(device.Identifier, deviceId, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        if (receivers.Length != 1)
        {
            return null;
        }

        // Apart from the physical key and candidate identifier, every field is fixed for all
        // registrations.
        return new DeviceRegistration
        {
            PluginId = Plugin.pluginInfo.Id,
            Source = DeviceSource.Logitech,
            PhysicalKey = receivers[0].PhysicalKey,
            VendorId = LogitechVendorId,
            ProductId = 50511,
            RouteKey = StringTable.GetString5056(),
            RoleKey = StringTable.GetString1610(),
            MatchType = MatchKind.Exact,
            ModelKey = StringTable.GetString5056(),
            CandidateDeviceId = deviceId,
            CandidateDisplayName = StringTable.GetString5059()
        };
    }

    /// <summary>
    /// Keeps receiverDevices in step with the manager's Gpw5 receivers: every listed key gets an
    /// entry that is registered again on each call, and entries for receivers no longer listed are
    /// dropped.
    /// </summary>
    private void SyncReceivers(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        if (sessionManager == null)
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        var knownKeys = sessionManager.Gpw5Receivers
            .Select(static receiver => receiver.PhysicalKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var key in knownKeys)
        {
            if (!receiverDevices.TryGetValue(key, out var receiverDevice))
            {
                receiverDevices[key] = receiverDevice = new LogitechBatteryDevice(key);
            }

            receiverDevice.RegisterBasicDevice(context, Plugin.pluginInfo.Id);
        }

        // ToArray snapshots the stale keys first, because removing entries while enumerating the
        // dictionary's key collection would throw.
        foreach (var key in receiverDevices.Keys.Where(key => !knownKeys.Contains(key)).ToArray())
        {
            var deviceId = receiverDevices[key].DeviceId;
            // The device is removed from the context only when the entry has a DeviceId and the
            // monitor has not confirmed it; the entry itself is always dropped.
            if (deviceId != null && !batteryMonitor.IsConfirmed(deviceId))
            {
                context.RemoveDevice(deviceId);
            }

            receiverDevices.Remove(key);
        }
    }

    /// <summary>
    /// Refreshes each Gpw5 receiver at most once per round, tracked by each entry's LastRound;
    /// example: a second call with round 7 skips receivers already marked with round 7.
    /// </summary>
    private async Task RefreshReceiversAsync(IBatteryProviderContext context, int round, CancellationToken cancellationToken)
    {
        if (sessionManager == null)
        {
            return;
        }

        foreach (var receiver in sessionManager.Gpw5Receivers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            if (!receiverDevices.TryGetValue(receiver.PhysicalKey, out var receiverDevice))
            {
                receiverDevices[receiver.PhysicalKey] = receiverDevice = new LogitechBatteryDevice(receiver.PhysicalKey);
            }

            if (receiverDevice.LastRound == round)
            {
                continue;
            }

            // A receiver without a session yields an empty candidate array.
            var candidates = receiver.Session?.DeviceCollection.Values
                .Where(static device => device.IsGpw5Ultra && !string.IsNullOrWhiteSpace(device.Identifier))
                .ToArray() ?? Array.Empty<HidppDevice>();
            // With zero or several candidates no read happens; the stored state is published and
            // the round is recorded, but no notification is sent.
            if (candidates.Length != 1)
            {
                receiverDevice.PublishBattery(context);
                receiverDevice.SetLastRound(round);
                continue;
            }

            var device = candidates[0];
            // When the context already updated this identifier, LastRound is left unchanged and
            // nothing is published.
            if (context.TryUpdateLevel(device.Identifier, round))
            {
                continue;
            }

            try
            {
                var batteryInfo = await device.ReadBatteryAsync(cancellationToken);
                // Checked again after the await so a cancellation that arrives during the read
                // stops the loop before publishing.
                cancellationToken.ThrowIfCancellationRequested();
                if (batteryInfo.HasValue)
                {
                    // Registers the reading under this receiver together with the alias the
                    // monitor holds for the identifier.
                    receiverDevice.RegisterDevice(context, Plugin.pluginInfo.Id, device.Identifier, batteryInfo.Value, batteryMonitor.GetAlias(device.Identifier));
                }
                else
                {
                    // A read with no value still checks the pause gate and then publishes the
                    // stored state.
                    PauseGate.ThrowIfDisallowed();
                    receiverDevice.PublishBattery(context);
                }

                receiverDevice.SetLastRound(round);
                context.NotifyBatteryLevel(device.Identifier, round);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation and pause are checked first so they propagate instead of publishing
                // stale data.
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                Logger.Warn(StringTable.GetString12968() + receiver.PhysicalKey + StringTable.GetString1304() + ex.Message);
                // A disconnected device causes its receiver session to be disposed.
                if (ex is ReceiverSession.DeviceDisconnectedException)
                {
                    receiver.Session?.Dispose();
                }

                // On any other failure the stored state is still published and the round recorded
                // and notified, so the receiver is not read again this round.
                receiverDevice.PublishBattery(context);
                receiverDevice.SetLastRound(round);
                context.NotifyBatteryLevel(device.Identifier, round);
            }
        }
    }

    /// <summary>
    /// Blank identifiers are never stored, so they always read as unmarked; matching ignores case.
    /// </summary>
    private bool IsDirectMarked(string identifier)
    {
        return !string.IsNullOrWhiteSpace(identifier) && directDevices.ContainsKey(identifier);
    }

    /// <summary>
    /// Marking an identifier twice just sets the same key again.
    /// </summary>
    private void MarkDirect(string identifier)
    {
        if (!string.IsNullOrWhiteSpace(identifier))
        {
            directDevices[identifier] = 0;
        }
    }

    /// <summary>
    /// Clearing an identifier that was never marked does nothing.
    /// </summary>
    private void ClearDirect(string identifier)
    {
        if (!string.IsNullOrWhiteSpace(identifier))
        {
            directDevices.TryRemove(identifier, out _);
        }
    }

    /// <summary>
    /// Publishes the pending status instead of a level; isBluetooth defaults to false.
    /// </summary>
    private static void PublishFallback(IBatteryProviderContext context, HidppDevice device, bool isBluetooth = false)
    {
        BatteryStatusPublisher.PublishBatteryUpdate(context, device.DeviceName, device.Identifier, DeviceSource.Logitech, GetPendingStatus(device), isBluetooth);
    }

    /// <summary>
    /// Same as PublishFallback but through the flagged publisher, used for identifiers already
    /// marked direct.
    /// </summary>
    private static void PublishFlaggedFallback(IBatteryProviderContext context, HidppDevice device)
    {
        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, device.DeviceName, device.Identifier, DeviceSource.Logitech, GetPendingStatus(device));
    }

    /// <summary>
    /// Returns the same table string for every device; the argument is not read.
    /// </summary>
    private static string GetPendingStatus(HidppDevice device)
    {
        return StringTable.GetString1720();
    }

    /// <summary>
    /// The session manager is null if StartScanAsync never ran, hence the null-conditional call.
    /// </summary>
    public void Dispose()
    {
        hidScanner.Dispose();
        batteryMonitor.Dispose();
        sessionManager?.Dispose();
    }
}
