/*
 * Tracks battery levels of two USB HID device families and pushes them into a shared BatteryCache.
 * StartScanAsync serializes rescans and runs RunScan, which syncs the cache with both device
 * lists. Each vendor-12994 group gets a DeviceSlot whose MonitorSlot task probes through
 * BatteryReader. Each InphicVendorId group gets a DeviceState whose ReadPath tasks race across
 * candidate paths until one parses a report and becomes the locked path. ReportValueAsync asks
 * every running slot for a probe and awaits them all. Unverified states cycle through a 20-second
 * countdown and 30- or 60-second retry waits, and Dispose cancels every linked token.
 */
using App.Codecs;
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using HidSharp.Reports;
using Localization;
using System.Collections.Concurrent;
using System.Threading;
using UsbCapture;

using DeviceScanner = UsbCapture.DeviceScanner;
namespace Plugins3;

/// <summary>
/// Callers refresh the device set with StartScanAsync and drive per-round probes with
/// ReportValueAsync. Dispose runs once, guarded by the disposed flag.
/// </summary>
public sealed class InphicBatteryProvider : IBatteryProvider, IDisposable
{
    /// <summary>
    /// Vendor filter for GetInphicGroups. The slot family uses its own literal IDs in
    /// GetCandidateGroups instead.
    /// </summary>
    private const int InphicVendorId = 7511;
    /// <summary>
    /// This ID and At39ProductId are the only product IDs that HasAnyWirelessCandidate accepts.
    /// </summary>
    private const int At36ProductId = 64096;
    private const int At39ProductId = 64101;
    /// <summary>
    /// GetInphicGroups drops devices with this product ID through IsStableDt2.
    /// </summary>
    private const int Dt2ProductId = 64129;
    /// <summary>
    /// Used twice: GetInphicGroups skips interfaces with shorter input reports, and ReadPath uses
    /// it as the lower bound for its read buffer.
    /// </summary>
    private const int MinInputReportLength = 5;
    /// <summary>
    /// Returned by GetDisplayName when there is no verified name and no candidate has a usable
    /// product name. It is also the initial DeviceState name.
    /// </summary>
    private const string DefaultDisplayName = "INPHIC Wireless device";
    /// <summary>
    /// Receives SyncDevices, UpdateDevice and DeviceDisconnected calls. Each call carries the
    /// sequence that GetSequence gave when the slot was created or the state was last scanned.
    /// </summary>
    private readonly BatteryCache deviceStore = new BatteryCache();
    /// <summary>
    /// One DeviceSlot per vendor-12994 group, keyed case-insensitively by resolved device key.
    /// SynchronizeMonitors adds and removes entries, and Dispose clears the map.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceSlot> slots = new ConcurrentDictionary<string, DeviceSlot>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One DeviceState per InphicVendorId group, keyed by the combined group key. Entries persist
    /// across scans until RemoveStaleStates or Dispose removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceState> deviceStates = new ConcurrentDictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single-permit gate, so only one StartScanAsync runs its scan at a time. Later callers wait
    /// their turn.
    /// </summary>
    private readonly SemaphoreSlim refreshLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// MonitorSlot and ReadPath both acquire this keyed lock on a device path before opening it.
    /// Opens of the same path therefore go through the same key.
    /// </summary>
    private readonly KeyedLock pathLocks = new KeyedLock();
    /// <summary>
    /// Linked into every slot token and every DeviceState monitor or wait token, so cancelling it
    /// in Dispose reaches all background work.
    /// </summary>
    private readonly CancellationTokenSource disposeSource = new CancellationTokenSource();
    /// <summary>
    /// Set by StartScanAsync and ReportValueAsync. It stays null until one of them runs, and every
    /// publisher checks it for null before use.
    /// </summary>
    private IBatteryProviderContext? providerContext;
    /// <summary>
    /// 0 while live and 1 after Dispose. Dispose swaps it with Interlocked, and the other entry
    /// points read it with Volatile.
    /// </summary>
    private int disposed;
    /// <summary>
    /// How long a new monitoring run may go without a valid reading before RunVerificationAsync
    /// stops it and schedules a retry.
    /// </summary>
    private static readonly TimeSpan VerificationDelay = TimeSpan.FromSeconds(20d);
    /// <summary>
    /// Wait before the first retry after a failed verification. A retry counter of 1 selects this
    /// delay.
    /// </summary>
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(30d);
    /// <summary>
    /// Wait before every retry after the first, until CancelVerification(true) resets the counter.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(60d);

    /// <summary>
    /// Selects USB HID interfaces with vendor 12994 and product 36 or 39, then groups them by
    /// resolved device key. Keys that differ only in case fall into the same group. Each group is
    /// sorted by DevicePath, which fixes the order in which MonitorSlot tries them.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> GetCandidateGroups(IReadOnlyDictionary<string, Guid> physicalKeys)
    {
        return DeviceList.Local.GetHidDevices()
            .Where(device => device.VendorID == 12994 && (device.ProductID == 36 || device.ProductID == 39))
            .Where(DeviceScanner.IsUsbDevice)
            .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, physicalKeys), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderBy(device => device.DevicePath).ToList(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reconciles slots with the current groups. Slots whose key vanished are removed and
    /// cancelled. Each present key gets a slot, and a MonitorSlot task starts only when none is
    /// running. A running task keeps the device list it started with.
    /// </summary>
    private void SynchronizeMonitors(Dictionary<string, List<HidDevice>> groups)
    {
        // Copies the stale keys first, so the removals below work on a fixed list.
        string[] staleKeys = slots.Keys.Where(key => !groups.ContainsKey(key)).ToArray();
        foreach (string staleKey in staleKeys)
        {
            // Only the caller whose TryRemove succeeds cancels the slot, so a slot removed
            // concurrently is cancelled once.
            if (slots.TryRemove(staleKey, out DeviceSlot? removed))
            {
                removed.cancelSource.Cancel();
            }
        }
        foreach (KeyValuePair<string, List<HidDevice>> group in groups)
        {
            // The epoch is read from deviceStore only when the slot is created. An existing slot
            // keeps its first epoch for as long as it lives.
            DeviceSlot slot = slots.GetOrAdd(group.Key, key => new DeviceSlot(key)
            {
                epoch = deviceStore.GetSequence(key)
            });
            // Locks the same object that RequestProbe, TakeWaiter and Close lock, so a restart
            // cannot interleave with waiter handoff or closing.
            lock (slot)
            {
                Task monitorTask = slot.currentTask;
                // A slot whose task ended, for example because no interface passed the profile
                // check, is restarted on every scan. A running one is skipped.
                if (monitorTask != null && !monitorTask.IsCompleted)
                {
                    continue;
                }
                // Captures the current pause policy. MonitorSlot applies it on its own worker
                // thread.
                slot.policy = PauseGate.Policy;
                // Reopens the slot, so RequestProbe accepts waiters again after an earlier Close.
                slot.closed = false;
                slot.currentTask = Task.Run(() => MonitorSlot(slot, group.Value));
            }
        }
    }

    /// <summary>
    /// Tries the group's interfaces in order. Incompatible ones are skipped, and the first
    /// compatible interface that opens is used until cancellation. A failure before open moves on
    /// to the next interface, while a failure after open ends the task. The slot is closed in every
    /// case.
    /// </summary>
    private void MonitorSlot(DeviceSlot slot, List<HidDevice> devices)
    {
        // Keeps the captured pause policy active for the whole monitoring run.
        using (PauseGate.ApplyPolicy(slot.policy))
        {
            using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(slot.cancelSource.Token, disposeSource.Token);
            CancellationToken token = cancellationTokenSource.Token;
            try
            {
                foreach (HidDevice item in devices)
                {
                    PauseGate.WaitWhilePaused(token);
                    // Product 36 needs output report 14 to be at least 32 bytes, and other
                    // products need at least 16. For example, product 39 with a 16-byte output
                    // report qualifies.
                    bool isLongProduct = item.ProductID == 36;
                    bool opened = false;
                    try
                    {
                        ReportDescriptor reportDescriptor = item.GetReportDescriptor();
                        int maxInputReportLength = item.GetMaxInputReportLength();
                        int maxOutputReportLength = item.GetMaxOutputReportLength();
                        // True when any device item of the report descriptor lists the 0xFF0F0001
                        // usage value.
                        bool supported = reportDescriptor.DeviceItems.Any(deviceItem => deviceItem.Usages != null && deviceItem.Usages.GetAllValues().Contains(0xFF0F0001u));
                        // Besides that usage, the descriptor must use report IDs and declare input
                        // report 14 at exactly 32 bytes. It must also have an output report 14 and
                        // a device maximum that both meet the product's output length.
                        bool profileCompatible = supported && reportDescriptor.ReportsUseID && maxInputReportLength >= 32
                            && reportDescriptor.InputReports.Any(report => report.ReportID == 14 && report.Length == 32)
                            && reportDescriptor.OutputReports.Any(report => report.ReportID == 14 && report.Length >= (isLongProduct ? 32 : 16))
                            && maxOutputReportLength >= (isLongProduct ? 32 : 16);
                        // Logged before the compatibility check, so rejected interfaces and their
                        // lengths are also recorded.
                        Logger.LogMuted($"Candidate HID 监测接口，key={slot.deviceKey}，PID=0x{item.ProductID:X4}，path={item.DevicePath}，InputLength={maxInputReportLength}，OutputLength={maxOutputReportLength}，FeatureLength={item.GetMaxFeatureReportLength()}，functional={supported}，profileCompatible={profileCompatible}");
                        if (!profileCompatible)
                        {
                            continue;
                        }
                        // Taken before opening and released in the finally below, whether the loop
                        // exits normally or by exception.
                        IDisposable releaseLock = pathLocks.Acquire(item.DevicePath, token);
                        try
                        {
                            PauseGate.WaitWhilePaused(token);
                            using HidStream hidStream = item.Open();
                            // Marks that the stream was opened. After this point a failure ends
                            // the task instead of moving to the next interface.
                            opened = true;
                            // Bounds each transport write to 500 ms.
                            hidStream.WriteTimeout = 500;
                            HidDeviceTransport transport = new HidDeviceTransport(hidStream, maxInputReportLength, maxOutputReportLength, slot.deviceKey, item.DevicePath);
                            // The reader receives the long-report flag and a millisecond tick
                            // source.
                            BatteryReader reader = new BatteryReader(isLongProduct, () => Environment.TickCount64);
                            // Pre-sets the pending flag, so the first loop iteration probes
                            // immediately without waiting for ReportValueAsync.
                            Interlocked.Exchange(ref slot.pendingFlag, 1);
                            while (!token.IsCancellationRequested)
                            {
                                // While paused, a waiting ReportValueAsync probe fails with
                                // PauseBlockedException and the pending request is dropped, not
                                // deferred.
                                if (PauseGate.IsPaused)
                                {
                                    slot.TakeWaiter()?.completion.TrySetException(new PauseBlockedException());
                                    Interlocked.Exchange(ref slot.pendingFlag, 0);
                                }
                                // Exchange clears the flag atomically. A RequestProbe that arrives
                                // during this probe sets it again and causes another probe on the
                                // next pass.
                                if (!PauseGate.IsPaused && Interlocked.Exchange(ref slot.pendingFlag, 0) != 0)
                                {
                                    ProbeWaiter? waiter = slot.TakeWaiter();
                                    using CancellationTokenSource probeSource = CancellationTokenSource.CreateLinkedTokenSource(token, waiter != null ? waiter.Token : token);
                                    try
                                    {
                                        // The reader calls this check between its steps. It throws
                                        // on cancellation or when the pause gate disallows work.
                                        BatteryStatus2 batteryStatus = reader.ReadStatus(transport, delegate
                                        {
                                            probeSource.Token.ThrowIfCancellationRequested();
                                            PauseGate.ThrowIfDisallowed();
                                        }, probeSource.Token);
                                        // A status without a model counts as no device. A
                                        // disconnect is reported unless the monitor itself is
                                        // stopping.
                                        if (batteryStatus.Model != null)
                                        {
                                            PublishSlotStatus(slot, batteryStatus);
                                        }
                                        else if (!token.IsCancellationRequested)
                                        {
                                            deviceStore.DeviceDisconnected(providerContext, slot.deviceKey, slot.epoch);
                                        }
                                    }
                                    catch (PauseBlockedException)
                                    {
                                        // The waiter is failed here. The TrySetResult in the
                                        // finally then has no effect, because the completion is
                                        // already set.
                                        waiter?.completion.TrySetException(new PauseBlockedException());
                                    }
                                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                                    {
                                    }
                                    finally
                                    {
                                        // Completes the waiter with true for a published status, a
                                        // missing model, or a caller-side cancellation that the
                                        // filter above swallowed.
                                        waiter?.completion.TrySetResult(true);
                                    }
                                }
                                try
                                {
                                    // Reads with a 200 ms timeout. The swallowed TimeoutException
                                    // makes the loop recheck cancellation, pause and pendingFlag
                                    // at least that often.
                                    byte[] input = transport.Produce(200);
                                    // Unsolicited input is published only when the reader
                                    // recognizes it as a status.
                                    if (reader.TryGetCached(input, out BatteryStatus2 status))
                                    {
                                        PublishSlotStatus(slot, status);
                                    }
                                }
                                catch (TimeoutException)
                                {
                                }
                            }
                            // Once the token is cancelled, the remaining interfaces in the group
                            // are not tried.
                            return;
                        }
                        finally
                        {
                            if (releaseLock != null)
                            {
                                releaseLock.Dispose();
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown, so the outer catch ends the task without the
                        // failure log below.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogNotice($"候选 HID 没有读到合法电量报告，key={slot.deviceKey}，path={item.DevicePath}，HResult=0x{ex.HResult:X}，message={ex.Message}");
                        // Reports a disconnect only while not stopping and only once a context
                        // exists.
                        if (!token.IsCancellationRequested && providerContext != null)
                        {
                            deviceStore.DeviceDisconnected(providerContext, slot.deviceKey, slot.epoch);
                        }
                        // An interface that was opened and then failed ends the task. Another
                        // interface is tried only after a later scan restarts the slot.
                        if (opened)
                        {
                            return;
                        }
                        // Between interfaces, a disallowed pause throws out of the loop. The outer
                        // finally still closes the slot.
                        PauseGate.ThrowIfDisallowed();
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Closing fails any queued waiter with false. Until the next restart, RequestProbe
                // returns completed tasks.
                slot.Close();
            }
        }
    }

    /// <summary>
    /// Drops statuses from a slot that was cancelled, or that is no longer the instance stored
    /// under its key. A slot removed by a scan, whose task is still winding down, therefore cannot
    /// overwrite the cache.
    /// </summary>
    private void PublishSlotStatus(DeviceSlot slot, BatteryStatus2 status)
    {
        if (slot.cancelSource.IsCancellationRequested || providerContext == null || status.Model == null || !slots.TryGetValue(slot.deviceKey, out DeviceSlot? value) || !ReferenceEquals(value, slot))
        {
            return;
        }
        // Uses the slot's creation-time epoch, together with the reading's online state and unit
        // ID.
        deviceStore.UpdateDevice(providerContext, slot.deviceKey, status.Model, status.Percent, status.Charging, status.Online, status.UnitId, DateTimeOffset.UtcNow, slot.epoch);
    }

    public string Name => StringTable.CDd();

    /// <summary>
    /// Returns at once after disposal. Otherwise it records the context, waits for the scan gate,
    /// resolves physical keys, and runs the synchronous RunScan on the thread pool. If the token
    /// fires while waiting for the gate, WaitAsync throws and no release happens, because the try
    /// starts only after the gate is acquired.
    /// </summary>
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken stopToken)
    {
        if (Volatile.Read(in disposed) != 0)
        {
            return;
        }
        // Stored before waiting for the gate, so running monitors publish to the newest context.
        providerContext = context;
        using CancellationTokenSource providerToken = CancellationTokenSource.CreateLinkedTokenSource(stopToken, disposeSource.Token);
        CancellationToken token = providerToken.Token;
        await refreshLock.WaitAsync(token).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            Dictionary<string, Guid> physicalKeys = await DeviceScanner.ScanGuidsAsync(token).ConfigureAwait(continueOnCapturedContext: false);
            // RunScan swallows cancellation and most errors itself. Task.Run can still throw if
            // the token fires before the work starts.
            await Task.Run(() => RunScan(context, physicalKeys, token), token).ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            refreshLock.Release();
        }
    }

    /// <summary>
    /// Does one refresh pass. It enumerates both device families, syncs the cache, reconciles
    /// slots, then updates each DeviceState's ranking, paths and monitoring, and finally drops
    /// states whose group disappeared.
    /// </summary>
    private void RunScan(IBatteryProviderContext context, Dictionary<string, Guid> physicalKeys, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            if (Volatile.Read(in disposed) != 0)
            {
                return;
            }
            // These keys decide which DeviceStates survive RemoveStaleStates at the end of the
            // pass.
            Dictionary<string, List<HidDevice>> inphicGroups = GetInphicGroups(physicalKeys);
            HashSet<string> activeKeys = new HashSet<string>(inphicGroups.Keys, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<HidDevice>> candidateGroups = GetCandidateGroups(physicalKeys);
            token.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            // Registers the first device of every group from both families. Keys are recomputed
            // with ResolveDeviceKey, so an InphicVendorId group is registered under its raw
            // physical key, not its combined group key. That raw key is also what
            // DeviceState.PhysicalKey holds.
            deviceStore.SyncDevices(context, inphicGroups.Values.Select(group => group[0]).Concat(candidateGroups.Values.Select(group => group[0]))
                .Select(candidate => new DeviceInfo(DeviceScanner.ResolveDeviceKey(candidate, physicalKeys), (ushort)candidate.VendorID, (ushort)candidate.ProductID))
                .ToArray());
            // Slot monitors are reconciled only after the cache has received the current device
            // list.
            SynchronizeMonitors(candidateGroups);
            Logger.LogMuted($"执行 Wired HID 监测刷新，match=0x{InphicVendorId:X4}，候选={inphicGroups.Count}");
            foreach (var (key, list) in inphicGroups)
            {
                token.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                if (list.Count == 0)
                {
                    continue;
                }
                // Created once per group key with the dispose token as parent, and reused on later
                // scans.
                DeviceState state = deviceStates.GetOrAdd(key, deviceId => new DeviceState(deviceId, disposeSource.Token));
                string lockedPath = state.LockedPath ?? string.Empty;
                // Ranks interfaces by ScoreDevice, then by larger input report, lower product ID,
                // and path. Whatever ranks first supplies the product ID, physical key and the
                // order of the candidate paths.
                List<HidDevice> ordered = list
                    .OrderByDescending(device => ScoreDevice(device, lockedPath))
                    .ThenByDescending(device => device.GetMaxInputReportLength())
                    .ThenBy(device => device.ProductID)
                    .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // A verified model name wins. Otherwise the first usable product name in ranked
                // order is used.
                state.DisplayName = GetDisplayName(ordered, state);
                state.LastSeenProductId = (ushort)ordered[0].ProductID;
                bool hasWireless = HasAnyWirelessCandidate(ordered);
                state.PhysicalKey = DeviceScanner.ResolveDeviceKey(ordered[0], physicalKeys);
                // Unlike a slot's epoch, this sequence is refreshed from the cache on every scan.
                state.RegistryEpoch = deviceStore.GetSequence(state.PhysicalKey);
                // TryClaimReport succeeds once per state, so this log is written at most once for
                // each state object.
                if (hasWireless && state.TryClaimReport())
                {
                    Logger.LogMuted(StringTable.CVD() + At39ProductId.ToString("X4") + StringTable.CVd() + state.DeviceId + StringTable.CVE());
                }
                // Blank paths are dropped and duplicates removed case-insensitively, keeping the
                // ranked order.
                string[] candidatePaths = ordered.Select(device => device.DevicePath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // The comparison is order-sensitive, so a change in ranking alone counts as a
                // change.
                bool pathsChanged = state.SetCandidatePaths(candidatePaths);
                // The locked path has disappeared. The state unlocks, stops readers, and cancels
                // any pending retry with its attempt counter reset, so StartMonitoring below races
                // all current paths again.
                if (state.HasLockedPath && !candidatePaths.Contains(state.LockedPath, StringComparer.OrdinalIgnoreCase))
                {
                    Logger.LogMuted($"DeviceId={state.DeviceId} 的锁定路径已离开候选集合：{state.LockedPath}");
                    state.UnlockPath();
                    state.StopMonitoring();
                    if (state.CancelVerification(true))
                    {
                        Logger.LogMuted($"INPH 锁定路径失效后，取消旧的高难度验证等待：DeviceId={state.DeviceId}");
                    }
                }
                else if (!state.HasLockedPath && pathsChanged && state.IsMonitoring)
                {
                    Logger.LogMuted($"候选 HID 集合已变化，取消旧监听，等待重新协商，DeviceId={state.DeviceId}");
                    // With no locked path yet, a changed path set stops the old readers, so
                    // StartMonitoring below starts fresh ones on the new set.
                    state.StopMonitoring();
                }
                // Any path change resets the retry counter, so the next retry waits
                // FirstRetryDelay again.
                if (pathsChanged && state.CancelVerification(true))
                {
                    Logger.LogMuted($"INPH 候选 HID 集合已变化，取消旧的高难度验证等待：DeviceId={state.DeviceId}");
                }
                // Treats a verified state as gone when both its last valid reading and its current
                // monitoring run are older than two minutes. Example: a run started five minutes
                // ago whose last reading was three minutes ago stops here and reports a
                // disconnect.
                if (state.IsVerified && state.IsMonitoring && DateTimeOffset.UtcNow - state.LastValidUtc > TimeSpan.FromMinutes(2.0) && DateTimeOffset.UtcNow - state.LastMonitoringStartedUtc > TimeSpan.FromMinutes(2.0))
                {
                    state.StopMonitoring();
                    deviceStore.DeviceDisconnected(context, state.PhysicalKey, state.RegistryEpoch);
                }
                // Does nothing if readers are already running. Otherwise it starts a new
                // generation on the current paths.
                StartMonitoring(state);
            }
            // States whose key is absent from this pass are stopped and removed.
            RemoveStaleStates(activeKeys);
        }
        catch (OperationCanceledException ex) when (!(ex is PauseBlockedException))
        {
        }
        catch (Exception ex) when (!(ex is PauseBlockedException))
        {
            // Cancellation ends the pass quietly and other errors are logged.
            // PauseBlockedException passes both filters and reaches the StartScanAsync caller.
            Logger.LogMuted(StringTable.CVg() + ex.Message, ex);
        }
    }

    /// <summary>
    /// Records the round ID in the cache and every state, and asks every slot for a probe. It then
    /// awaits all probes, or the stop token. A slot without a running task contributes a completed
    /// task, and a waiter failed by a pause faults the combined wait.
    /// </summary>
    public async Task ReportValueAsync(IBatteryProviderContext context, int roundId, CancellationToken stopToken)
    {
        if (Volatile.Read(in disposed) != 0)
        {
            return;
        }
        providerContext = context;
        stopToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        deviceStore.RoundId = roundId;
        // ToArray issues every probe request before the first await. When a slot already has a
        // waiter, the request shares it, and that waiter keeps the first requester's token.
        Task[] probes = slots.Values.Select(slot => slot.RequestProbe(stopToken)).ToArray();
        foreach (DeviceState state in deviceStates.Values)
        {
            stopToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            state.LatestRoundId = roundId;
        }
        // WaitAsync ends the wait when stopToken fires. The probes themselves are linked to the
        // same token through their waiters.
        await Task.WhenAll(probes).WaitAsync(stopToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Runs once. It cancels the shared dispose source first, which fires every linked token. It
    /// then stops each state and its retry wait, cancels every slot, and empties both maps.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }
        disposeSource.Cancel();
        foreach (DeviceState item in deviceStates.Values)
        {
            item.StopMonitoring();
            item.CancelVerification(false);
        }
        deviceStates.Clear();
        foreach (DeviceSlot slot in slots.Values)
        {
            slot.cancelSource.Cancel();
        }
        slots.Clear();
    }

    /// <summary>
    /// Skipped when disposed, already monitoring, or with no candidate paths. TryBeginMonitoring
    /// opens a new generation. The verification countdown and each path reader then hold a round,
    /// and the monitor token is dropped only when all of them have released.
    /// </summary>
    private void StartMonitoring(DeviceState state)
    {
        if (Volatile.Read(in disposed) != 0 || state.IsMonitoring)
        {
            return;
        }
        string[] hidPaths = state.CandidatePaths;
        if (hidPaths.Length == 0 || !state.TryBeginMonitoring(out CancellationToken token, out int monitorGeneration))
        {
            return;
        }
        // Cancels a pending retry wait without resetting the counter, so a later retry still uses
        // RetryDelay.
        if (state.CancelVerification(false))
        {
            Logger.LogMuted("INPH 候选 HID 监听开始，DeviceId=" + state.DeviceId);
        }
        Logger.LogMuted($"INPH 高难度验证倒计时开始，DeviceId={state.DeviceId}，Verified={state.IsVerified}，候选路径数={hidPaths.Length}");
        // The countdown takes a round like a reader does, so the monitor token stays alive while
        // the countdown is pending.
        if (!state.IsVerified && state.TryAcquireRound(monitorGeneration))
        {
            // Started with CancellationToken.None so the task always runs, and its finally always
            // releases the round.
            Task.Run(() => RunVerificationAsync(state, token, monitorGeneration), CancellationToken.None);
        }
        foreach (string hidPath in hidPaths)
        {
            if (state.TryAcquireRound(monitorGeneration))
            {
                Task.Run(() => ReadPath(state, hidPath, monitorGeneration, token), CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Schedules the next restart attempt for an unverified state. It declines when a wait is
    /// already pending. The attempt number decides the delay: 30 s for the first and 60 s after
    /// that.
    /// </summary>
    private void ScheduleReadRetry(DeviceState state)
    {
        if (Volatile.Read(in disposed) != 0 || state.IsVerified)
        {
            return;
        }
        if (!state.TryBeginVerification(FirstRetryDelay, RetryDelay, out CancellationToken token, out int verifyRound, out TimeSpan delay, out int attempt))
        {
            return;
        }
        Logger.LogMuted(StringTable.CDf() + state.DeviceId + StringTable.alW() + attempt + StringTable.bIm() + (int)delay.TotalMilliseconds);
        // Recorded here so RunReadRetryAsync can tell whether a pause happened during the wait.
        long pauseVersion = PauseGate.Policy?.PauseVersion ?? 0L;
        Task.Run(() => RunReadRetryAsync(state, delay, token, verifyRound, attempt, pauseVersion), CancellationToken.None);
    }

    /// <summary>
    /// Waits VerificationDelay on the monitor token. If no reading arrives, it stops monitoring and
    /// schedules a retry. Timeline for a silent device: start at 0 s, stop at 20 s, restart at 50
    /// s, stop at 70 s, then restart at 130 s.
    /// </summary>
    private async Task RunVerificationAsync(DeviceState state, CancellationToken token, int generation)
    {
        try
        {
            await Task.Delay(VerificationDelay, token).ConfigureAwait(continueOnCapturedContext: false);
            if (token.IsCancellationRequested || PauseGate.IsPaused || state.IsVerified)
            {
                return;
            }
            Logger.LogMuted(StringTable.CachedString13652() + (state.UiReported ? StringTable.CachedString13654() : StringTable.CachedString13653()) + StringTable.CachedString13655() + state.DeviceId);
            // Stopping cancels the path readers of this generation before the retry is scheduled.
            state.StopMonitoring();
            ScheduleReadRetry(state);
        }
        catch (OperationCanceledException ex) when (!(ex is PauseBlockedException))
        {
        }
        finally
        {
            // Releases the countdown's round on every exit path, including cancellation.
            state.ReleaseRound(generation);
        }
    }

    /// <summary>
    /// After the delay, it restarts monitoring only if the wait is still current, the state is
    /// still unverified, and no pause started or ended meanwhile. When it gives up, monitoring
    /// resumes only when a later scan calls StartMonitoring.
    /// </summary>
    private async Task RunReadRetryAsync(DeviceState state, TimeSpan delay, CancellationToken token, int verifyRound, int attempt, long pauseVersion)
    {
        try
        {
            await Task.Delay(delay, token).ConfigureAwait(continueOnCapturedContext: false);
            if (token.IsCancellationRequested || Volatile.Read(in disposed) != 0 || state.IsVerified)
            {
                return;
            }
            // Fails once CancelVerification has bumped the generation or dropped the token, which
            // discards retries that a reset made stale.
            if (!state.EndVerification(verifyRound))
            {
                return;
            }
            if (PauseGate.IsPaused || (PauseGate.Policy?.PauseVersion ?? 0L) != pauseVersion)
            {
                return;
            }
            Logger.LogMuted(StringTable.CachedString13656() + state.DeviceId + StringTable.alW() + attempt);
            StartMonitoring(state);
        }
        catch (OperationCanceledException ex) when (!(ex is PauseBlockedException))
        {
        }
        catch (Exception ex) when (!(ex is PauseBlockedException))
        {
            Logger.LogNotice("发布高难度等待消息失败，DeviceId=" + state.DeviceId + "，ExceptionType=" + ex.GetType().Name + "，Message=" + ex.Message);
        }
    }

    /// <summary>
    /// One reader per candidate path. The first path that yields a parseable report gets locked,
    /// and readers on other paths then exit. A valid reading marks the state verified, cancels any
    /// retry, and publishes the level.
    /// </summary>
    private void ReadPath(DeviceState state, string hidPath, int monitorGeneration, CancellationToken monitorToken)
    {
        try
        {
            PauseGate.WaitWhilePaused(monitorToken);
            if (string.IsNullOrWhiteSpace(hidPath))
            {
                return;
            }
            // Another path already won, so this reader does not open its device.
            if (state.HasLockedPath && !state.IsLockedTo(hidPath))
            {
                return;
            }
            // Re-enumerates devices, because the path may have gone away since the scan.
            HidDevice? hidDevice = FindDevice(hidPath);
            if (hidDevice == null)
            {
                return;
            }
            try
            {
                using (pathLocks.Acquire(hidPath, monitorToken))
                {
                    PauseGate.WaitWhilePaused(monitorToken);
                    using HidStream stream = hidDevice.Open();
                    stream.ReadTimeout = 200;
                    // The buffer is at least MinInputReportLength bytes, even when the device
                    // reports a smaller maximum.
                    int inputLen = Math.Max(hidDevice.GetMaxInputReportLength(), MinInputReportLength);
                    byte[] buffer = new byte[inputLen];
                    while (!monitorToken.IsCancellationRequested)
                    {
                        // Checked on every pass, so a losing reader exits soon after another path
                        // locks.
                        if (state.HasLockedPath && !state.IsLockedTo(hidPath))
                        {
                            return;
                        }
                        int bytesRead;
                        try
                        {
                            bytesRead = stream.Read(buffer, 0, buffer.Length);
                        }
                        catch (TimeoutException)
                        {
                            // A timeout only returns control here, which keeps the cancellation
                            // check at most about 200 ms apart.
                            continue;
                        }
                        catch (Exception ex) when (!(ex is PauseBlockedException))
                        {
                            // A read error reports a disconnect only when this is the locked path.
                            // An unlocked reader just stops.
                            if (!monitorToken.IsCancellationRequested && state.IsLockedTo(hidPath) && providerContext != null)
                            {
                                deviceStore.DeviceDisconnected(providerContext, state.PhysicalKey, state.RegistryEpoch);
                            }
                            return;
                        }
                        if (bytesRead <= 0)
                        {
                            continue;
                        }
                        if (!BatteryReportParser.TryParseCore(buffer, bytesRead, hidDevice.ProductID, out BatteryReading reading, out int reportId, out string parseError))
                        {
                            if (!string.IsNullOrEmpty(parseError))
                            {
                                Logger.LogDebug("INPH 候选报告解析失败，DeviceId=" + state.DeviceId + "，path=" + hidPath + "，reason=" + parseError);
                            }
                            continue;
                        }
                        // Drops readings from an older generation, or from a state that was
                        // removed or replaced in deviceStates.
                        if (monitorToken.IsCancellationRequested || !state.IsCurrentMonitorGeneration(monitorGeneration) || !deviceStates.TryGetValue(state.DeviceId, out DeviceState? value) || !ReferenceEquals(value, state))
                        {
                            return;
                        }
                        // TryLockPath succeeds only for the first caller, so concurrent readers
                        // cannot both lock.
                        if (!state.HasLockedPath && state.TryLockPath(hidPath))
                        {
                            Logger.LogMuted($"INPH 电量候选 HID 监听已收敛，DeviceId={state.DeviceId}，productId=0x{hidDevice.ProductID:X4}，path={hidPath}，reportId={reportId}");
                        }
                        if (state.HasLockedPath && !state.IsLockedTo(hidPath))
                        {
                            return;
                        }
                        // Rechecked after locking, because monitoring may have stopped while the
                        // lock was taken.
                        if (monitorToken.IsCancellationRequested || !state.IsCurrentMonitorGeneration(monitorGeneration) || !deviceStates.TryGetValue(state.DeviceId, out DeviceState? current) || !ReferenceEquals(current, state))
                        {
                            return;
                        }
                        state.LastValidUtc = DateTimeOffset.UtcNow;
                        state.IsVerified = true;
                        state.UiReported = true;
                        state.LastSeenProductId = (ushort)hidDevice.ProductID;
                        state.VerifiedModelDisplayName = reading.DisplayName;
                        state.DisplayName = reading.DisplayName;
                        // Cancels any pending retry and resets the attempt counter, so a future
                        // failure starts again at FirstRetryDelay.
                        state.CancelVerification(true);
                        PublishMonitoredBatteryOwner(state, reading);
                    }
                }
            }
            catch (Exception ex) when (!(ex is PauseBlockedException))
            {
            }
        }
        finally
        {
            // When the last round of the current generation is released, the monitor token is
            // dropped. IsMonitoring then turns false, and the next scan can restart monitoring.
            state.ReleaseRound(monitorGeneration);
        }
    }

    /// <summary>
    /// Copies the context once to avoid a second read of the field. Readings without a model are
    /// ignored. Published readings are marked online with unit ID 0, and the charging flag is null
    /// when the report lacks one.
    /// </summary>
    private void PublishMonitoredBatteryOwner(DeviceState state, BatteryReading reading)
    {
        IBatteryProviderContext? context = providerContext;
        if (context == null)
        {
            return;
        }
        if (reading.Model != null)
        {
            deviceStore.UpdateDevice(context, state.PhysicalKey, reading.Model, reading.Percent, reading.HasChargingState ? reading.IsCharging : null, true, 0u, state.LastValidUtc, state.RegistryEpoch);
        }
    }

    /// <summary>
    /// TryRemove decides which caller stops the state, so each removed state is stopped and its
    /// wait cancelled exactly once here. Enumerating the concurrent map while removing from it is
    /// permitted.
    /// </summary>
    private void RemoveStaleStates(IReadOnlySet<string> activeKeys)
    {
        foreach (KeyValuePair<string, DeviceState> entry in deviceStates)
        {
            if (activeKeys.Contains(entry.Key) || !deviceStates.TryRemove(entry.Key, out DeviceState? removed))
            {
                continue;
            }
            removed.StopMonitoring();
            removed.CancelVerification(false);
            Logger.LogMuted($"候选状态失去验证条件，取消高难度等待消息：DeviceId={removed.DeviceId}，DisplayName={removed.DisplayName}");
        }
    }

    /// <summary>
    /// Selects USB interfaces of InphicVendorId, except the excluded product, whose input reports
    /// are at least MinInputReportLength bytes long. It groups them under a combined key and orders
    /// each group by product ID, then path.
    /// </summary>
    private static Dictionary<string, List<HidDevice>> GetInphicGroups(IReadOnlyDictionary<string, Guid> physicalKeys)
    {
        return DeviceList.Local.GetHidDevices()
            .Where(device => device.VendorID == InphicVendorId)
            .Where(device => !IsStableDt2(device.ProductID))
            .Where(DeviceScanner.IsUsbDevice)
            .Where(device => device.GetMaxInputReportLength() >= MinInputReportLength)
            .GroupBy(device => DeviceScanner.CombineKey(StringTable.tQ(), DeviceScanner.ResolveDeviceKey(device, physicalKeys)), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderBy(device => device.ProductID).ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first interface with a case-insensitively equal path, or null when none matches
    /// or enumeration throws.
    /// </summary>
    private static HidDevice? FindDevice(string path)
    {
        try
        {
            return DeviceList.Local.GetHidDevices().FirstOrDefault(item => string.Equals(item.DevicePath, path, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (!(ex is PauseBlockedException))
        {
            return null;
        }
    }

    /// <summary>
    /// Scores how strongly an interface is preferred. Example: the locked path, a non-generic name,
    /// a non-generic path and a 64-byte input report give 10000 + 1000 + 200 + 64 = 11264. A
    /// generic name and generic path with a 32-byte report give -300 - 100 + 32 = -368. An empty
    /// name is not treated as generic, so it also earns 1000.
    /// </summary>
    private static int ScoreDevice(HidDevice device, string lockedPath)
    {
        int score = 0;
        string devicePath = device.DevicePath ?? string.Empty;
        string productName = GetProductName(device);
        if (!string.IsNullOrWhiteSpace(lockedPath) && string.Equals(devicePath, lockedPath, StringComparison.OrdinalIgnoreCase))
        {
            score += 10000;
        }
        if (!IsGenericHidTransportName(productName))
        {
            score += 1000;
        }
        else if (!string.IsNullOrWhiteSpace(productName))
        {
            score -= 300;
        }
        if (!IsGenericHidTransportName(devicePath))
        {
            score += 200;
        }
        else
        {
            score -= 100;
        }
        // The input length bonus is capped at 512, so it can never outweigh the name bonus.
        score += Math.Min(device.GetMaxInputReportLength(), 512);
        return score;
    }

    /// <summary>
    /// Prefers the name from a verified reading. It then takes the first non-blank, non-generic
    /// product name in the given order, and falls back to DefaultDisplayName.
    /// </summary>
    private static string GetDisplayName(IEnumerable<HidDevice> candidates, DeviceState state)
    {
        if (!string.IsNullOrWhiteSpace(state.VerifiedModelDisplayName))
        {
            return state.VerifiedModelDisplayName;
        }
        foreach (HidDevice candidate in candidates)
        {
            string productName = GetProductName(candidate);
            if (!string.IsNullOrWhiteSpace(productName) && !IsGenericHidTransportName(productName))
            {
                return productName;
            }
        }
        return DefaultDisplayName;
    }

    private static bool HasAnyWirelessCandidate(IEnumerable<HidDevice> candidates)
    {
        return candidates.Any(device => device.ProductID == At36ProductId || device.ProductID == At39ProductId);
    }

    private static bool IsStableDt2(int productId)
    {
        return productId == Dt2ProductId;
    }

    /// <summary>
    /// Any failure while reading the product string becomes an empty name.
    /// </summary>
    private static string GetProductName(HidDevice device)
    {
        try
        {
            return device.GetProductName() ?? string.Empty;
        }
        catch (Exception ex) when (!(ex is PauseBlockedException))
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Case-insensitive substring match against two StringTable values. Blank input is never
    /// treated as generic.
    /// </summary>
    private static bool IsGenericHidTransportName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        return value.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Per-group monitor state for the vendor-12994 family. The fields are public and are changed
    /// under lock(this) by SynchronizeMonitors and the methods below. pendingFlag is only touched
    /// through Interlocked.
    /// </summary>
    private sealed class DeviceSlot
    {
        public string deviceKey;
        /// <summary>
        /// Cache sequence captured when the slot was created. It is passed with every update and
        /// disconnect.
        /// </summary>
        public long epoch;
        /// <summary>
        /// Cancelled when the slot is removed or the provider is disposed. It is never reset, so a
        /// cancelled slot is not restarted.
        /// </summary>
        public CancellationTokenSource cancelSource;
        /// <summary>
        /// The running MonitorSlot task. RequestProbe treats a null or completed task as idle.
        /// </summary>
        public Task currentTask;
        public IdleMonitor policy;
        /// <summary>
        /// 1 means a probe is wanted. It is set by RequestProbe and at monitor start, and consumed
        /// by the monitor loop.
        /// </summary>
        public int pendingFlag;
        /// <summary>
        /// Set by Close and cleared on restart. While set, RequestProbe returns at once.
        /// </summary>
        public bool closed;

        /// <summary>
        /// At most one waiter is pending. Concurrent RequestProbe calls share it until the monitor
        /// takes it.
        /// </summary>
        private ProbeWaiter? waiter;

        public DeviceSlot(string key)
        {
            this.deviceKey = key;
            this.cancelSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Returns a completed task for an idle or closed slot. Otherwise it reuses or creates the
        /// shared waiter, flags a probe, and returns the waiter's task. That task completes with
        /// true after the probe, false on Close, or fails on pause.
        /// </summary>
        public Task RequestProbe(CancellationToken token)
        {
            lock (this)
            {
                if (closed || currentTask == null || currentTask.IsCompleted)
                {
                    return Task.CompletedTask;
                }
                if (waiter == null)
                {
                    waiter = new ProbeWaiter(token);
                }
                Interlocked.Exchange(ref pendingFlag, 1);
                return waiter.completion.Task;
            }
        }

        /// <summary>
        /// Hands the current waiter to the monitor loop. Requests after this point create a fresh
        /// waiter for the next probe.
        /// </summary>
        public ProbeWaiter? TakeWaiter()
        {
            lock (this)
            {
                ProbeWaiter? result = waiter;
                waiter = null;
                return result;
            }
        }

        /// <summary>
        /// Marks the slot closed and completes any waiter with false, so callers of
        /// ReportValueAsync are released.
        /// </summary>
        public void Close()
        {
            lock (this)
            {
                closed = true;
                waiter?.completion.TrySetResult(false);
                waiter = null;
            }
        }
    }

    /// <summary>
    /// One pending probe request. The token comes from the first requester.
    /// </summary>
    private sealed class ProbeWaiter
    {
        public CancellationToken Token;
        public TaskCompletionSource<bool> completion;

        public ProbeWaiter(CancellationToken token)
        {
            this.Token = token;
            // Asynchronous continuations keep awaiting code from running inline on the monitor
            // thread when it completes this source.
            completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// Adapts an open HidStream to the write and read calls that BatteryReader makes. Writes send
    /// whole reports, and reads return only the bytes actually received.
    /// </summary>
    private sealed class HidDeviceTransport : IOutputProvider
    {
        private HidStream stream;
        private int inputLength;
        private int outputLength;
        private string deviceKey;
        private string path;

        public HidDeviceTransport(HidStream stream, int inputLength, int outputLength, string key, string path)
        {
            this.stream = stream;
            this.inputLength = inputLength;
            this.outputLength = outputLength;
            this.deviceKey = key;
            this.path = path;
        }

        public int OutputLength => outputLength;

        public void Process(byte[] report)
        {
            Logger.LogDebug($"INPH 状态指令 TX，key={deviceKey}，path={path}，length={report.Length}，bytes={Convert.ToHexString(report)}");
            stream.Write(report, 0, report.Length);
        }

        /// <summary>
        /// Sets the read timeout, with a floor of 1 ms. It reads one report into an inputLength
        /// buffer and trims it to the byte count, then logs it. A timeout surfaces as
        /// TimeoutException to the caller.
        /// </summary>
        public byte[] Produce(int timeoutMilliseconds)
        {
            stream.ReadTimeout = Math.Max(1, timeoutMilliseconds);
            byte[] buffer = new byte[inputLength];
            int read = stream.Read(buffer, 0, buffer.Length);
            Array.Resize(ref buffer, read);
            // The full hex is logged only for report 14 with one of four second-byte values.
            // Example: a 32-byte read starting 14, 33 is logged with its bytes, while any other
            // report logs just its length.
            if (read >= 2 && buffer[0] == 14)
            {
                byte b = buffer[1];
                if (b == 32 || b == 33 || b == 45 || b == 97)
                {
                    Logger.LogDebug($"SoftPad RX，key={deviceKey}，path={path}，length={read}，bytes={Convert.ToHexString(buffer)}");
                    return buffer;
                }
            }
            Logger.LogDebug($"SoftPad RX，key={deviceKey}，path={path}，length={read}");
            return buffer;
        }
    }

    /// <summary>
    /// Monitoring state for one InphicVendorId group. syncRoot guards the token, generation,
    /// counter and path fields. The plain properties are read and written without it.
    /// </summary>
    private sealed class DeviceState
    {
        /// <summary>
        /// Non-null and not cancelled means monitoring is active. This source is the parent of
        /// every reader's token.
        /// </summary>
        private CancellationTokenSource? monitorToken;
        /// <summary>
        /// Non-null while a retry wait is pending.
        /// </summary>
        private CancellationTokenSource? waitToken;
        /// <summary>
        /// Incremented by each TryBeginMonitoring. Readers carry the value they started with, and
        /// older values are ignored.
        /// </summary>
        private int monitorGeneration;
        /// <summary>
        /// Advanced on each new wait and each cancellation, so EndVerification rejects a retry that
        /// belongs to an older wait.
        /// </summary>
        private int waitGeneration;
        /// <summary>
        /// Number of readers and countdowns holding a round in the current generation.
        /// </summary>
        private int readerTokenCount;
        /// <summary>
        /// Retry attempt counter. 1 selects FirstRetryDelay, and CancelVerification(true) resets it
        /// to 0.
        /// </summary>
        private int waitMessageSequence;
        /// <summary>
        /// The path that produced the first valid reading. Null or blank means no lock.
        /// </summary>
        private string? lockedPath;
        /// <summary>
        /// Set by the first TryClaimReport and never cleared.
        /// </summary>
        private bool degradeCompleted;
        /// <summary>
        /// Parent of every monitor and wait source, so disposal cancels them.
        /// </summary>
        private readonly CancellationToken providerToken;
        private readonly string deviceId;
        private long registryEpoch;
        private DateTimeOffset lastValidUtc;
        private DateTimeOffset lastMonitoringStartedUtc;
        private ushort lastSeenProductId;
        private bool isVerified;
        private bool uiReported;
        private int latestCompletedRoundId;
        private readonly object syncRoot = new object();
        private string[] candidatePaths = Array.Empty<string>();
        private string physicalKey = StringTable.hx();
        private string displayName = DefaultDisplayName;
        private string verifiedModelDisplayName = string.Empty;

        public DeviceState(string deviceId, CancellationToken providerStopToken)
        {
            this.deviceId = deviceId;
            this.providerToken = providerStopToken;
        }

        public string DeviceId => deviceId;

        public string PhysicalKey
        {
            get
            {
                return physicalKey;
            }
            set
            {
                physicalKey = value;
            }
        }

        public long RegistryEpoch
        {
            get
            {
                return registryEpoch;
            }
            set
            {
                registryEpoch = value;
            }
        }

        public DateTimeOffset LastValidUtc
        {
            get
            {
                return lastValidUtc;
            }
            set
            {
                lastValidUtc = value;
            }
        }

        public DateTimeOffset LastMonitoringStartedUtc
        {
            get
            {
                return lastMonitoringStartedUtc;
            }
            set
            {
                lastMonitoringStartedUtc = value;
            }
        }

        /// <summary>
        /// True only while the given generation is the current one and its token is live. After
        /// StopMonitoring it is false for every generation.
        /// </summary>
        public bool IsCurrentMonitorGeneration(int generation)
        {
            lock (syncRoot)
            {
                return monitorGeneration == generation && monitorToken != null && !monitorToken.IsCancellationRequested;
            }
        }

        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                displayName = value;
            }
        }

        public string VerifiedModelDisplayName
        {
            get
            {
                return verifiedModelDisplayName;
            }
            set
            {
                verifiedModelDisplayName = value;
            }
        }

        public ushort LastSeenProductId
        {
            get
            {
                return lastSeenProductId;
            }
            set
            {
                lastSeenProductId = value;
            }
        }

        public bool IsVerified
        {
            get
            {
                return isVerified;
            }
            set
            {
                isVerified = value;
            }
        }

        public bool UiReported
        {
            get
            {
                return uiReported;
            }
            set
            {
                uiReported = value;
            }
        }

        /// <summary>
        /// Holds the round ID that ReportValueAsync last assigned.
        /// </summary>
        public int LatestRoundId
        {
            get
            {
                return latestCompletedRoundId;
            }
            set
            {
                latestCompletedRoundId = value;
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored array.
        /// </summary>
        public string[] CandidatePaths
        {
            get
            {
                lock (syncRoot)
                {
                    return candidatePaths.ToArray();
                }
            }
        }

        public string? LockedPath
        {
            get
            {
                lock (syncRoot)
                {
                    return lockedPath;
                }
            }
        }

        public bool HasLockedPath
        {
            get
            {
                lock (syncRoot)
                {
                    return !string.IsNullOrWhiteSpace(lockedPath);
                }
            }
        }

        public bool IsMonitoring
        {
            get
            {
                lock (syncRoot)
                {
                    return monitorToken != null && !monitorToken.IsCancellationRequested;
                }
            }
        }

        /// <summary>
        /// Null becomes empty. It compares paths in order, case-insensitively, and stores the given
        /// array itself. Example: changing [a, b] to [A, B] is no change, but [b, a] is a change.
        /// </summary>
        public bool SetCandidatePaths(string[] nextPaths)
        {
            if (nextPaths == null)
            {
                nextPaths = Array.Empty<string>();
            }
            lock (syncRoot)
            {
                bool result = !Equals(candidatePaths, nextPaths);
                candidatePaths = nextPaths;
                return result;
            }
        }

        /// <summary>
        /// Returns false with the live token when monitoring is already on. Otherwise it disposes
        /// the old source, links a new one, advances the generation, resets the round count and
        /// stamps the start time. Example: generation 3 becomes 4, and readers from generation 3
        /// can no longer release or publish.
        /// </summary>
        public bool TryBeginMonitoring(out CancellationToken token, out int generation)
        {
            lock (syncRoot)
            {
                if (monitorToken != null && !monitorToken.IsCancellationRequested)
                {
                    token = monitorToken.Token;
                    generation = monitorGeneration;
                    return false;
                }
                monitorToken?.Dispose();
                monitorToken = CancellationTokenSource.CreateLinkedTokenSource(providerToken);
                monitorGeneration++;
                LastMonitoringStartedUtc = DateTimeOffset.UtcNow;
                readerTokenCount = 0;
                token = monitorToken.Token;
                generation = monitorGeneration;
                return true;
            }
        }

        /// <summary>
        /// Refuses when verified or when a wait is pending. Otherwise it creates a new wait source
        /// and advances both the generation and the attempt counter. The counter picks the delay.
        /// </summary>
        public bool TryBeginVerification(TimeSpan firstDelay, TimeSpan delay, out CancellationToken token, out int generation, out TimeSpan nextDelay, out int sequence)
        {
            lock (syncRoot)
            {
                token = CancellationToken.None;
                generation = 0;
                nextDelay = TimeSpan.Zero;
                sequence = 0;
                if (IsVerified || waitToken != null && !waitToken.IsCancellationRequested)
                {
                    return false;
                }
                waitToken?.Dispose();
                waitToken = CancellationTokenSource.CreateLinkedTokenSource(providerToken);
                waitGeneration++;
                waitMessageSequence++;
                token = waitToken.Token;
                generation = waitGeneration;
                sequence = waitMessageSequence;
                // Example: the first attempt after a reset gets firstDelay (30 s), and the second
                // and later attempts get delay (60 s).
                nextDelay = sequence == 1 ? firstDelay : delay;
                return true;
            }
        }

        /// <summary>
        /// Consumes the wait without cancelling it, and only when the generation still matches and
        /// the wait is live. Disposal happens outside the lock.
        /// </summary>
        public bool EndVerification(int generation)
        {
            CancellationTokenSource? cancellationTokenSource = null;
            lock (syncRoot)
            {
                if (waitGeneration != generation || waitToken == null || waitToken.IsCancellationRequested)
                {
                    return false;
                }
                cancellationTokenSource = waitToken;
                waitToken = null;
            }
            if (cancellationTokenSource != null)
            {
                try
                {
                    cancellationTokenSource.Dispose();
                }
                catch (Exception ex) when (!(ex is PauseBlockedException))
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Adds a round only for the live current generation. A stale generation is refused, so no
        /// task is started for it.
        /// </summary>
        public bool TryAcquireRound(int generation)
        {
            lock (syncRoot)
            {
                if (monitorToken == null || monitorToken.IsCancellationRequested || monitorGeneration != generation)
                {
                    return false;
                }
                readerTokenCount++;
                return true;
            }
        }

        /// <summary>
        /// Releases apply only to the current generation. When the count reaches zero, the live
        /// source is dropped without cancelling it, which turns IsMonitoring false.
        /// </summary>
        public void ReleaseRound(int generation)
        {
            CancellationTokenSource? cancellationTokenSource = null;
            lock (syncRoot)
            {
                if (monitorGeneration != generation)
                {
                    return;
                }
                if (readerTokenCount > 0)
                {
                    readerTokenCount--;
                }
                if (readerTokenCount == 0 && monitorToken != null && !monitorToken.IsCancellationRequested)
                {
                    cancellationTokenSource = monitorToken;
                    monitorToken = null;
                }
            }
            if (cancellationTokenSource != null)
            {
                try
                {
                    cancellationTokenSource.Dispose();
                }
                catch (Exception ex) when (!(ex is PauseBlockedException))
                {
                }
            }
        }

        /// <summary>
        /// Optionally resets the attempt counter even when no wait exists. It then cancels and
        /// drops any pending wait and advances the wait generation. Returns true only when a wait
        /// was actually cancelled.
        /// </summary>
        public bool CancelVerification(bool resetAttempts)
        {
            CancellationTokenSource? cancellationTokenSource = null;
            lock (syncRoot)
            {
                if (resetAttempts)
                {
                    waitMessageSequence = 0;
                }
                if (waitToken == null)
                {
                    return false;
                }
                try
                {
                    waitToken.Cancel();
                }
                catch (Exception ex) when (!(ex is PauseBlockedException))
                {
                }
                cancellationTokenSource = waitToken;
                waitToken = null;
                waitGeneration++;
            }
            if (cancellationTokenSource != null)
            {
                try
                {
                    cancellationTokenSource.Dispose();
                }
                catch (Exception ex2) when (!(ex2 is PauseBlockedException))
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Cancels and drops the monitor source and zeroes the round count, without advancing the
        /// generation. Releases from the old readers then find no token and do nothing.
        /// </summary>
        public void StopMonitoring()
        {
            CancellationTokenSource? cancellationTokenSource = null;
            lock (syncRoot)
            {
                if (monitorToken == null)
                {
                    return;
                }
                try
                {
                    monitorToken.Cancel();
                }
                catch (Exception ex) when (!(ex is PauseBlockedException))
                {
                }
                cancellationTokenSource = monitorToken;
                monitorToken = null;
                readerTokenCount = 0;
            }
            if (cancellationTokenSource != null)
            {
                try
                {
                    cancellationTokenSource.Dispose();
                }
                catch (Exception ex2) when (!(ex2 is PauseBlockedException))
                {
                }
            }
        }

        /// <summary>
        /// Locks only when no path is locked yet, so the first caller wins. Blank keys are refused.
        /// </summary>
        public bool TryLockPath(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }
            lock (syncRoot)
            {
                if (!string.IsNullOrWhiteSpace(lockedPath))
                {
                    return false;
                }
                lockedPath = key;
                return true;
            }
        }

        /// <summary>
        /// Case-insensitive match against the locked path. It is false while nothing is locked.
        /// </summary>
        public bool IsLockedTo(string key)
        {
            lock (syncRoot)
            {
                return !string.IsNullOrWhiteSpace(lockedPath) && string.Equals(lockedPath, key, StringComparison.OrdinalIgnoreCase);
            }
        }

        public void UnlockPath()
        {
            lock (syncRoot)
            {
                lockedPath = null;
            }
        }

        /// <summary>
        /// One-shot latch: the first caller gets true, and every later caller gets false.
        /// </summary>
        public bool TryClaimReport()
        {
            lock (syncRoot)
            {
                if (degradeCompleted)
                {
                    return false;
                }
                degradeCompleted = true;
                return true;
            }
        }

        /// <summary>
        /// Order-sensitive, case-insensitive comparison of the elements. Same reference means
        /// equal, and a different length means unequal.
        /// </summary>
        private static bool Equals(string[] left, string[] right)
        {
            if (left == right)
            {
                return true;
            }
            if (left.Length != right.Length)
            {
                return false;
            }
            for (int i = 0; i < left.Length; i++)
            {
                if (!string.Equals(left[i], right[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
