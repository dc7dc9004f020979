/*
 * Tracks battery levels of discovered devices using three sources. Passive listening sessions read
 * each device's paths continuously. Bounded active queries cover devices whose primary path has an
 * active endpoint. Aa probes cover devices whose passive data has gone stale.
 * SyncDiscoveredDevices builds and prunes the per-device DeviceState map and restarts listeners,
 * and SetThresholdAndPoll runs one polling round of active queries followed by Aa probes. Device
 * state changes under the instance lock sync. A static lease list, shared by every poller
 * instance, keeps Aa probes and wake writes off the same device or path at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;

namespace DeviceProtocol2 {
  internal sealed class BluetoothBatteryPoller {
    /// <summary>
    /// Time a new device gets to produce a passive sample before Aa probes target it, and before an
    /// unconfirmed legacy device is marked sleeping.
    /// </summary>
    private const int GracePeriodMs = 20000;
    /// <summary>
    /// Total budget in ms for one active or Aa query, split across the device's paths.
    /// </summary>
    private const int QueryBudgetMs = 3000;
    /// <summary>
    /// Limit on Aa leases held at once across all pollers, since the lease list is static.
    /// </summary>
    private const int MaxAaLeases = 4;
    /// <summary>
    /// Age in ms after which passive data or a listening session counts as stale, and a device with
    /// no report for this long may be marked sleeping.
    /// </summary>
    private const int StaleAfterMs = 120000;
    private readonly TimeProvider timeProvider;
    private readonly object sync;
    private readonly Dictionary<string, DeviceState> devices;
    /// <summary>
    /// Origin for Now(); every DeviceState timestamp is milliseconds since this point.
    /// </summary>
    private readonly long startTimestamp;
    private static readonly object leaseSync = new object();
    private static readonly List<DeviceLease> leases = new List<DeviceLease>();
    /// <summary>
    /// Set by SetThresholdAndPoll; when positive, each Publish also forwards it to
    /// NotifyBatteryLevel.
    /// </summary>
    private int notifyThreshold;

    /// <summary>
    /// Picks devices whose passive data is not fresh, have Aa-capable paths and can get a lease,
    /// least recently attempted first. It starts a probe for each and returns a task that completes
    /// when all finish. Selection and leasing happen under sync; blocking reads run on the thread
    /// pool.
    /// </summary>
    private Task StartAaQueries(IBatteryProviderContext context, CancellationToken cancellationToken) {
      List<Task> tasks = new List<Task>();
      lock (sync) {
        long now = Now();
        // LastAaAttempt starts at -1, so never-probed devices come first when the four Aa slots
        // are handed out.
        foreach (DeviceState device in devices.Values.OrderBy(static state => state.LastAaAttempt)) {
          // With a passive sample a device stays fresh for 120000 ms after it; without one, for
          // 20000 ms after discovery. Example: discovered at 5000 with no sample, at now=30000 it
          // is 25000 past discovery and gets probed.
          bool fresh = device.LastPassiveAt is long lastPassive ? now - lastPassive < StaleAfterMs : now - device.DiscoveredAt < GracePeriodMs;
          if (fresh) continue;
          D[] paths = device.Paths.Where(static path => path.Aa != null).ToArray();
          if (paths.Length == 0) continue;
          // One lease covers the device ID and all its Aa paths, so it conflicts with any other
          // lease on that device or those paths.
          DeviceLease lease = new DeviceLease(device.Id, paths.Select(static path => path.Path).ToArray(), true);
          if (!TryAcquire(lease)) continue;
          // Set only after the lease is granted, so a refused device keeps its place at the front
          // of the order.
          device.LastAaAttempt = now;
          // Generation and passive version are captured now so the probe can discard its answer if
          // paths change or a passive sample arrives meanwhile.
          tasks.Add(QueryAaAsync(context, device, paths, lease, device.ConnectionGeneration, device.PassiveVersion, now + QueryBudgetMs, cancellationToken));
        }
      }
      return Task.WhenAll(tasks);
    }

    /// <summary>
    /// Runs QueryAaPaths on the thread pool and waits no longer than the deadline. Then, under
    /// sync, it publishes the level if the device is still current, or may mark a confirmed device
    /// sleeping. The lease is released only after the background probe has really finished.
    /// </summary>
    private async Task QueryAaAsync(IBatteryProviderContext context, DeviceState device, D[] paths, DeviceLease lease, long generation, long passiveVersion, long deadline, CancellationToken cancellationToken) {
      // Current means the same DeviceState is still mapped and neither ConnectionGeneration nor
      // PassiveVersion moved since the probe began.
      bool IsStillCurrent() => devices.TryGetValue(device.Id, out DeviceState? current) && ReferenceEquals(current, device) && device.ConnectionGeneration == generation && device.PassiveVersion == passiveVersion;

      // The continue check takes sync because it reads DeviceState from a pool thread.
      Task<int?> probe = Task.Run(() => QueryAaPaths(paths, () => {
        lock (sync) {
          return Now() < deadline && IsStillCurrent();
        }
      }, deadline, cancellationToken));
      try {
        int? level = null;
        try {
          // A timeout leaves level null and falls through to the sleep check; cancellation
          // propagates, and the finally still arranges the lease release.
          level = await probe.WaitAsync(TimeSpan.FromMilliseconds(Math.Max(0L, deadline - Now())), timeProvider, cancellationToken).ConfigureAwait(false);
        } catch (TimeoutException) {
        }

        lock (sync) {
          cancellationToken.ThrowIfCancellationRequested();
          if (!IsStillCurrent()) return;
          // A level arriving after the deadline is dropped. The charging flag comes from the last
          // passive sample, since the probe yields only a level.
          if (level.HasValue && Now() < deadline) {
            Publish(context, device, device.Id, device.PublishedName ?? device.Name, new B(level.Value, device.LastPassiveCharging));
          } else if (!Core.PauseGate.IsPaused && device.Confirmed && Now() - device.LastReport >= StaleAfterMs) {
            // Reached without a fresh level: only a confirmed device with no report for 120000 ms
            // is marked, and not while paused.
            MarkSleeping(context, device);
          }
        }
      } finally {
        // Holding the lease until the probe completes keeps other Aa probes and wakes off these
        // paths while a timed-out read still runs; reading Exception observes any fault.
        if (probe.IsCompleted) {
          _ = probe.Exception;
          Release(lease);
        } else {
          probe.ContinueWith(task => {
            _ = task.Exception;
            Release(lease);
          }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
      }
    }

    /// <summary>
    /// Tries paths in order and returns the first level read before that path's deadline, or null.
    /// Each path gets an equal share of the remaining time: with 3000 ms left and three paths the
    /// first gets 1000; if it fails after 400, the second gets 2600/2 = 1300.
    /// </summary>
    private int? QueryAaPaths(D[] paths, Func<bool> shouldContinue, long deadline, CancellationToken cancellationToken) {
      for (int i = 0; i < paths.Length; i++) {
        if (!shouldContinue()) return null;
        long now = Now();
        long pathDeadline = now + (deadline - now) / (paths.Length - i);
        D path = paths[i];
        try {
          int? level = global::App.Battery.Protocol.Z.A(path, () => Now() < pathDeadline && shouldContinue(), cancellationToken);
          // A late level is ignored and the next path is tried.
          if (level.HasValue && Now() < pathDeadline) return level;
        } catch (Exception exception) when (exception is not OperationCanceledException) {
          // Non-cancellation failures are logged and the next path is tried; cancellation reaches
          // the caller.
          LogFailure(path, Localization.StringTable.ate(), exception);
        }
      }

      return null;
    }

    /// <summary>
    /// Takes a non-Aa lease on one path so the wake never overlaps an Aa probe on that device or
    /// path. Returns false when refused, so ListenOnPath retries next loop, and true once SendWake
    /// returns, even after a write failure SendWake logged.
    /// </summary>
    private static bool TryWake(c handle, D path, CancellationToken cancellationToken) {
      DeviceLease lease = new DeviceLease(path.DeviceId, new[] {path.Path}, false);
      if (!TryAcquire(lease)) return false;
      try {
        SendWake(handle, path, cancellationToken);
        return true;
      } finally {
        Release(lease);
      }
    }

    /// <summary>
    /// Refuses an Aa lease when four are held, and any lease that meets a held one where either
    /// side is Aa and they share the device ID or a path, compared case-insensitively. Two non-Aa
    /// leases never conflict.
    /// </summary>
    private static bool TryAcquire(DeviceLease lease) {
      lock (leaseSync) {
        if (lease.IsAa && leases.Count(static other => other.IsAa) >= MaxAaLeases)
          return false;
        foreach (DeviceLease other in leases) {
          if ((lease.IsAa || other.IsAa) && (string.Equals(other.DeviceId, lease.DeviceId, StringComparison.OrdinalIgnoreCase) || other.Paths.Intersect(lease.Paths, StringComparer.OrdinalIgnoreCase).Any())) return false;
        }

        leases.Add(lease);
        return true;
      }
    }

    /// <summary>
    /// Remove uses record equality, where Paths compares by array reference; each lease builds its
    /// own array, so the exact lease passed in is removed.
    /// </summary>
    private static void Release(DeviceLease lease) {
      lock (leaseSync) leases.Remove(lease);
    }

    /// <summary>
    /// A null provider falls back to the system clock.
    /// </summary>
    public BluetoothBatteryPoller(TimeProvider? timeProvider = default) {
      this.timeProvider = timeProvider ?? TimeProvider.System;
      this.sync = new object();
      this.devices = new Dictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase);
      startTimestamp = (timeProvider ?? TimeProvider.System).GetTimestamp();
    }

    private long Now() => (long)this.timeProvider.GetElapsedTime(startTimestamp).TotalMilliseconds;

    /// <summary>
    /// Re-registers every tracked device's claim, after checking cancellation and the pause gate.
    /// </summary>
    internal void PollAllDevices(IBatteryProviderContext context, CancellationToken cancellationToken) {
      lock (sync) {
        ThrowIfStopped(cancellationToken);
        foreach (var device in devices.Values) RegisterClaim(context, device);
      }
    }

    /// <summary>
    /// Reconciles tracked devices with the latest discovered paths. New devices are added and
    /// existing paths refreshed, and passive listening is restarted where needed. Absent devices
    /// listed in retainedIds are kept; the rest are dropped with their session, query and published
    /// entry.
    /// </summary>
    internal void SyncDiscoveredDevices(IBatteryProviderContext context, IEnumerable<D> paths, IReadOnlySet<string> retainedIds, CancellationToken cancellationToken) {
      // Grouped case-insensitively and sorted by layout priority, highest first, then by path, so
      // index 0 is the primary path that decides whether a device counts as active.
      Dictionary<string, D[]> discovered = paths.GroupBy(static path => path.DeviceId, StringComparer.OrdinalIgnoreCase).ToDictionary(static group => group.Key, static group => group.OrderByDescending(static path => path.Layout.Priority).ThenBy(static path => path.Path, StringComparer.OrdinalIgnoreCase).ToArray(), StringComparer.OrdinalIgnoreCase);
      lock (sync) {
        foreach ((string id, D[] devicePaths) in discovered) {
          ThrowIfStopped(cancellationToken);
          if (!devices.TryGetValue(id, out DeviceState? device)) {
            // A new device is built from its primary path and tries to recover a published
            // identity before its claim is registered.
            devices.Add(id, device = new DeviceState(devicePaths[0], Now()));
            RestoreIdentity(context, device);
          }

          RegisterClaim(context, device);
          // A legacy device without a published ID is reported under its own ID with percent -1,
          // so it appears before any reading.
          if (device.IsLegacy && device.PublishedId == null) {
            device.PublishedId = id;
            Report(context, device.Name, id, null);
          }

          // A new device starts with empty Paths, so changed is true and its ConnectionGeneration
          // goes from 0 to 1.
          bool changed = !device.Paths.Select(Fingerprint).SequenceEqual(devicePaths.Select(Fingerprint));
          device.Paths = devicePaths;
          if (changed) {
            // The new generation makes running Aa probes discard their answers; cancelling the
            // query makes QueryDevice stop quietly, because only its linked token fired.
            device.ConnectionGeneration++;
            device.QueryCancellation?.Cancel();
          }

          // Devices without an active primary endpoint rely on passive listening; StartListening
          // keeps a healthy session unless paths changed.
          if (devicePaths[0].Endpoint?.IsActive != true) StartListening(context, device, changed);
        }

        ThrowIfStopped(cancellationToken);
        // Snapshotting the map lets entries be removed during the loop.
        foreach ((string id, DeviceState device) in devices.ToArray()) {
          if (discovered.ContainsKey(id)) continue;
          if (retainedIds.Contains(id)) RegisterClaim(context, device);
          else {
            devices.Remove(id);
            device.Session?.CancelAndStop();
            device.QueryCancellation?.Cancel();
            if (device.PublishedId != null) context.RemoveDevice(device.PublishedId);
          }
        }
      }
    }

    /// <summary>
    /// Stores the threshold, ensures passive sessions for inactive-endpoint devices, then queries
    /// each active-endpoint device and blocks until all Aa probes finish. Active queries run on a
    /// snapshot outside sync, so blocking reads do not hold the lock.
    /// </summary>
    internal void SetThresholdAndPoll(IBatteryProviderContext context, int threshold, CancellationToken cancellationToken) {
      DeviceState[] activeDevices;
      lock (sync) {
        ThrowIfStopped(cancellationToken);
        notifyThreshold = threshold;
        foreach (DeviceState device in devices.Values.Where(static state => state.Paths[0].Endpoint?.IsActive != true)) this.StartListening(context, device, false);
        activeDevices = devices.Values.Where(static state => state.Paths[0].Endpoint?.IsActive ?? false).ToArray();
      }
      foreach (DeviceState device in activeDevices) {
        QueryDevice(context, device, cancellationToken);
      }

      StartAaQueries(context, cancellationToken).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Reads one device actively, trying paths in order within a 3000 ms budget split evenly over
    /// the remaining paths, and stops at the first result with a sample. If none arrives, the
    /// device may be marked sleeping. QueryCancellation allows one query per device at a time.
    /// </summary>
    private void QueryDevice(IBatteryProviderContext context, DeviceState device, CancellationToken cancellationToken) {
      D[] paths;
      CancellationTokenSource queryCancellation;
      CancellationToken token;
      long deadline;
      lock (sync) {
        ThrowIfStopped(cancellationToken);
        // Skips when a query is already running or the device was removed or replaced since the
        // snapshot.
        if (device.QueryCancellation != null || !devices.TryGetValue(device.Id, out DeviceState? current) || !ReferenceEquals(current, device)) return;
        // Linked to the caller's token, so SyncDiscoveredDevices can stop just this query on a
        // path change or removal.
        device.QueryCancellation = queryCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        paths = device.Paths;
      }

      token = queryCancellation.Token;
      deadline = Now() + QueryBudgetMs;
      try {
        for (int i = 0; i < paths.Length; i++) {
          ThrowIfStopped(token);
          D path = paths[i];
          long now = Now();
          // An exhausted budget ends the loop and falls through to MarkSleeping.
          if (now >= deadline) break;
          long pathDeadline = now + (deadline - now) / (paths.Length - i);
          d result;
          try {
            using (c handle = path.Open()) {
              E reader = new E(handle, path, pathDeadline, Now, token);
              result = path.Layout.Family switch {
                global::App.Battery.Protocol.ReadBatteryStateMachine.E => reader.b(),
                global::App.Battery.Protocol.ReadBatteryStateMachine.e => reader.a(),
                global::App.Battery.Protocol.ReadBatteryStateMachine.g => reader.b(),
                global::App.Battery.Protocol.ReadBatteryStateMachine.H => reader.b(),
                _ => reader.A()
              };
            }

          }
          catch (Exception exception) when (exception is not OperationCanceledException) {
            // A failing path is logged and skipped; cancellation is not caught here.
            LogFailure(path, Localization.StringTable.atF(), exception);
            continue;
          }

          lock (sync) {
            token.ThrowIfCancellationRequested();
            // The check under sync drops a result that arrived after this query was cancelled.
            ApplyReadResult(context, device, path.Layout.Family, result);
          }

          // A result without a sample is still applied but does not end the query.
          if (result.Sample != null) return;
        }

        lock (sync) {
          ThrowIfStopped(token);
          MarkSleeping(context, device);
        }
      }
      catch (OperationCanceledException exception) when (exception is not Core.PauseBlockedException && token.IsCancellationRequested && !cancellationToken.IsCancellationRequested) {
      }
      finally {
        // Cancellation is swallowed above only when the query's own token fired while the caller's
        // did not and it is not a PauseBlockedException. Clearing QueryCancellation under sync
        // lets a later query start.
        lock (sync) device.QueryCancellation = null;
        queryCancellation.Dispose();
      }
    }

    /// <summary>
    /// A child PID means the sample belongs to a child endpoint whose ID is the device ID, a
    /// separator and the formatted PID, formed only when the family and endpoint check passes.
    /// </summary>
    private void ApplyReadResult(IBatteryProviderContext context, DeviceState device, global::App.Battery.Protocol.ReadBatteryStateMachine family, d result) {
      ushort? childPid = result.ChildPid;
      if (childPid != null) {
        ushort pid = childPid.Value;
        EndpointInfo endpoint = EndpointRegistry.GetEndpoint(pid);
        string? childId = DeviceProtocol2.C.A(family, endpoint) ? $"{device.Id}{Localization.StringTable.atf()}{endpoint.UsbPid.ToString(Localization.StringTable.hW())}" : null;
        // A published ID that differs from the child ID, or any ID when none can be formed, is
        // invalidated and removed. The device becomes unconfirmed, so the next Publish re-applies
        // registry data.
        if (device.PublishedId != null && !string.Equals(childId, device.PublishedId, StringComparison.OrdinalIgnoreCase)) {
          context.RegisterDevice(device.Claim with {InvalidateHistoricalIdentity = true});
          context.RemoveDevice(device.PublishedId);
          device.PublishedId = null;
          device.Confirmed = device.Sleeping = false;
          RegisterClaim(context, device);
        }

        // Without a child ID the sample is dropped.
        if (childId != null && result.Sample is { } childSample) Publish(context, device, childId, endpoint.Model, childSample);
      }
      else if (result.Sample is { } sample) {
        // Without a child PID the sample goes under the device's own ID and name.
        Publish(context, device, device.Id, device.Name, sample);
      }
    }

    /// <summary>
    /// A running session is kept when paths are unchanged and it is not stale. It is stale once
    /// neither its start nor the last passive sample lies within 120000 ms: started at 10000 with a
    /// sample at 100000, it turns stale at 220000.
    /// </summary>
    private void StartListening(IBatteryProviderContext context, DeviceState device, bool pathsChanged) {
      long now = Now();
      var previous = device.Session;
      bool stale = previous != null && now - Math.Max(previous.StartedAt, device.LastPassiveAt ?? 0) >= StaleAfterMs;
      if (!pathsChanged && !stale && previous?.Work is { IsCompleted: false }) {
        return;
      }

      previous?.CancelAndStop();
      if (stale && now - device.LastReport >= StaleAfterMs) MarkSleeping(context, device);
      // Stable sort puts the last winning path first and keeps priority order otherwise.
      D[] paths = device.Paths.OrderByDescending((path) => string.Equals(path.Path, device.PreferredPath, StringComparison.OrdinalIgnoreCase)).ToArray();
      PollSession session = new PollSession(now);
      device.Session = session;
      session.Work = Task.Run(async () => {
        // Waiting for the previous listeners means their handles are disposed before the paths are
        // reopened.
        if (previous != null) await previous.Work.ConfigureAwait(false);
        Task[] listeners = paths.Select((path, index) => Task.Run(() => ListenOnPath(context, device, session, path, index))).ToArray();
        // Only legacy devices get the unconfirmed-sleep timer, and it is not awaited.
        if (device.IsLegacy) _ = SleepIfUnconfirmedAsync(context, device, session);
        await Task.WhenAll(listeners).ConfigureAwait(false);
      });
    }

    /// <summary>
    /// After the grace period, marks a still-unconfirmed device sleeping if the session is current
    /// and not paused; session cancellation ends the wait silently.
    /// </summary>
    private async Task SleepIfUnconfirmedAsync(IBatteryProviderContext context, DeviceState device, PollSession session) {
      try {
        await Task.Delay(TimeSpan.FromMilliseconds(GracePeriodMs), timeProvider, session.Token).ConfigureAwait(false);
        lock (sync) {
          if (IsCurrent(device, session) && !Core.PauseGate.IsPaused && !device.Confirmed) MarkSleeping(context, device);
        }
      }
      catch (OperationCanceledException) {
      }
    }

    /// <summary>
    /// Reads reports from one path until the session is cancelled or replaced, or another path
    /// wins. The first path to yield a sample becomes session.Winner and PreferredPath, and the
    /// other listeners return at their next IsCurrent check.
    /// </summary>
    private void ListenOnPath(IBatteryProviderContext context, DeviceState device, PollSession session, D path, int index) {
      CancellationToken token = session.Token;
      try {
        // Later paths wait 500 ms, giving the preferred path a head start; cancellation during the
        // wait ends the listener.
        if (index > 0 && token.WaitHandle.WaitOne(500)) return;
        lock (sync) {
          if (!IsCurrent(device, session, path.Path)) return;
        }

        ThrowIfStopped(token);
        using c handle = path.Open();
        // needsWake stays true until TryWake gets a lease, so the wake is retried on every loop
        // pass.
        bool needsWake = path.Layout.Family == global::App.Battery.Protocol.ReadBatteryStateMachine.A;
        byte[] buffer = new byte[path.BufferLength];
        while (!token.IsCancellationRequested) {
          lock (sync) if (!IsCurrent(device, session, path.Path)) return;
          if (needsWake) needsWake = !TryWake(handle, path, token);
          int read = handle.Read2(buffer, 200);
          var report = path.Layout.A(buffer.AsSpan(0, read));
          if (DeviceProtocol2.C.A(path.Layout.Family, report) is { } sample) {
            lock (sync) {
              if (!IsCurrent(device, session, path.Path)) return;
              session.Winner = device.PreferredPath = path.Path;
              // Publishing as passive bumps PassiveVersion, which invalidates any Aa probe already
              // running.
              Publish(context, device, device.Id, device.Name, sample, true);
            }
          }
        }
      }
      catch (OperationCanceledException) {
      }
      catch (Exception exception) {
        // Other failures end only this listener; the session and other paths keep running.
        LogFailure(path, Localization.StringTable.atG(), exception);
      }
    }

    /// <summary>
    /// Copies a fixed command into a zeroed buffer of the layout's output length, truncated if that
    /// is shorter, and writes it. Write failures are logged; cancellation and pause still throw.
    /// </summary>
    private static void SendWake(c handle, D path, CancellationToken token) {
      ThrowIfStopped(token);
      byte[] output = new byte[path.Layout.OutputLength];
      ReadOnlySpan<byte> command = new byte[] {6, 165, 163};
      var prefix = command.Slice(0, Math.Min(command.Length, output.Length));
      prefix.CopyTo(output);
      try {
        handle.Write(output, 3000);
      }
      catch (Exception exception) when (exception is not OperationCanceledException) {
        LogFailure(path, Localization.StringTable.atg(), exception);
      }
    }

    /// <summary>
    /// An unconfirmed device first has registry data applied with its confirmed ID. Passive samples
    /// also update LastPassiveAt, PassiveVersion and LastPassiveCharging, the charging state Aa
    /// results reuse. Publishing clears Sleeping.
    /// </summary>
    private void Publish(IBatteryProviderContext context, DeviceState device, string id, string name, B sample, bool passive = false) {
      if (!device.Confirmed) {
        var claim = device.Claim;
        context.ApplyRegistry(new BatteryProtocol.BatteryUpdate {PluginId = claim.PluginId, Source = claim.Source, PhysicalKey = claim.PhysicalKey, VendorId = claim.VendorId, ProductId = claim.ProductId, RouteKey = claim.RouteKey, RoleKey = claim.RoleKey, ModelKey = name, DisplayName = name, ConfirmedDeviceId = id, PromoteHistoricalIdentity = false});
      }

      device.Confirmed = true;
      device.PublishedId = id;
      device.PublishedName = name;
      device.LastReport = Now();
      if (passive) {
        device.LastPassiveAt = device.LastReport;
        device.PassiveVersion++;
        device.LastPassiveCharging = sample.Charging;
      }

      device.Sleeping = false;
      Report(context, name, id, sample, false, timeProvider.GetUtcNow());
      if (notifyThreshold > 0) context.NotifyBatteryLevel(id, notifyThreshold);
    }

    /// <summary>
    /// The candidate ID is the published ID, else the device ID for legacy devices only, else null.
    /// </summary>
    private static void RegisterClaim(IBatteryProviderContext context, DeviceState device) {
      var claim = device.Claim;
      context.RegisterDevice(claim with {CandidateDeviceId = device.PublishedId ?? (device.IsLegacy ? device.Id : null), CandidateDisplayName = device.PublishedName});
    }

    /// <summary>
    /// Looks up a stored ID and name for the claim, retrying with the fallback role key only when
    /// MatchType is 0. They are adopted only if they fit: for the dock role key the ID must start
    /// with the device ID and child separator, otherwise it must equal the device ID.
    /// </summary>
    private static void RestoreIdentity(IBatteryProviderContext context, DeviceState device)
    {
      var claim = device.Claim;
      if (!context.TryResolveDevice(claim.PluginId, claim.PhysicalKey, claim.RoleKey, out var id, out var name)) {
        if (claim.MatchType != 0 || !context.TryResolveDevice(claim.PluginId, claim.PhysicalKey, Localization.StringTable.PZ(), out id, out name)) return;
      }

      if (claim.RoleKey == Localization.StringTable.Ur() ? !id.StartsWith(device.Id + Localization.StringTable.atf(), StringComparison.OrdinalIgnoreCase) : !string.Equals(id, device.Id, StringComparison.OrdinalIgnoreCase)) return;
      device.PublishedId = id;
      device.PublishedName = name;
    }

    /// <summary>
    /// Reports no sample with the sleeping flag at most once until the next Publish; devices
    /// without a published ID are skipped.
    /// </summary>
    private static void MarkSleeping(IBatteryProviderContext context, DeviceState device) {
      if (device.PublishedId == null || device.Sleeping) return;
      device.Sleeping = true;
      Report(context, device.PublishedName ?? device.Name, device.PublishedId, null, true);
    }

    private static bool IsCurrent(DeviceState device, PollSession session) => ReferenceEquals(device.Session, session) && !session.Token.IsCancellationRequested;

    /// <summary>
    /// The path overload also requires that no other path has won the session.
    /// </summary>
    private static bool IsCurrent(DeviceState device, PollSession session, string path) => IsCurrent(device, session) && (session.Winner == null || string.Equals(session.Winner, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Upper-casing makes the change check ignore path case, matching the grouping.
    /// </summary>
    private static (string, b, int, global::App.Battery.Protocol.x?) Fingerprint(D path) => (path.Path.ToUpperInvariant(), path.Layout, path.BufferLength, path.Aa?.Layout);

    private static void ThrowIfStopped(CancellationToken token) {
      token.ThrowIfCancellationRequested();
      Core.PauseGate.ThrowIfDisallowed();
    }

    /// <summary>
    /// Without a sample, percent is -1 and charging false.
    /// </summary>
    private static void Report(IBatteryProviderContext context, string name, string id, B? sample, bool sleeping = false, DateTimeOffset? updatedAt = default) => context.UpsertDevice(name, id, sample?.Percent ?? -1, Localization.StringTable.Qz(), DeviceSource.Rapoo, false, sleeping, true, sample?.Charging ?? false, false, updatedAt);
    private static void LogFailure(D path, string message, Exception exception) { }

    /// <summary>
    /// IsAa marks a probe lease, which is capped in number and conflicts with any lease on its
    /// device or paths.
    /// </summary>
    private sealed record DeviceLease(string DeviceId, string[] Paths, bool IsAa);

    private sealed class DeviceState {
      public DeviceState(D first, long discoveredAt) {
        this.Id = first.DeviceId;
        this.DiscoveredAt = discoveredAt;
        this.Name = first.DisplayName;
        EndpointInfo? endpoint = first.Endpoint;
        // No endpoint on the primary path makes the device legacy, which selects its route key,
        // role key, match type and sleep timer.
        this.IsLegacy = endpoint == null;
        this.Claim = new BatteryProtocol.DeviceRegistration {PluginId = Localization.StringTable.aES(), Source = DeviceSource.Rapoo, PhysicalKey = this.Id, VendorId = 0x24AE, ProductId = first.ProductId, RouteKey = this.IsLegacy ? Localization.StringTable.bvS() : string.Empty, RoleKey = endpoint == null ? Localization.StringTable.PZ() : endpoint.IsDock ? Localization.StringTable.Ur() : endpoint.IsUsb ? Localization.StringTable.BMY() : Localization.StringTable.bmT(), MatchType = endpoint != null && !endpoint.IsDock ? BatteryProtocol.MatchKind.cDevice : BatteryProtocol.MatchKind.cProduct, ModelKey = endpoint != null && !endpoint.IsDock ? endpoint.Model : null, AllowVidPidFallback = false, PromoteHistoricalIdentity = false};
      }

      public string Id { get; }
      public long DiscoveredAt { get; }
      public string Name { get; }
      public bool IsLegacy { get; }
      public BatteryProtocol.DeviceRegistration Claim { get; }
      /// <summary>
      /// Empty at first, so the first sync always counts as a path change.
      /// </summary>
      public D[] Paths { get; set; } = [];
      public PollSession? Session { get; set; }
      public CancellationTokenSource? QueryCancellation { get; set; }
      public string? PreferredPath { get; set; }
      public string? PublishedId { get; set; }
      public string? PublishedName { get; set; }
      public long LastReport { get; set; }
      public long? LastPassiveAt { get; set; }
      /// <summary>
      /// Bumped on each passive publish so Aa probes can tell a sample arrived while they ran.
      /// </summary>
      public long PassiveVersion { get; set; }
      public bool LastPassiveCharging { get; set; }
      public long ConnectionGeneration { get; set; }
      /// <summary>
      /// Now() starts at 0, so -1 sorts never-probed devices first.
      /// </summary>
      public long LastAaAttempt { get; set; } = -1L;
      public bool Confirmed { get; set; }
      public bool Sleeping { get; set; }
    }

    private sealed class PollSession {
      private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
      public PollSession(long startedAt) {
        this.StartedAt = startedAt;
        this.Token = this.cancellation.Token;
      }

      public long StartedAt { get; }
      public CancellationToken Token { get; }
      public string? Winner { get; set; }
      public Task Work { get; set; } = Task.CompletedTask;
      /// <summary>
      /// The source is disposed only after Work completes, because listeners still wait on the
      /// token's WaitHandle.
      /// </summary>
      public void CancelAndStop() {
        this.cancellation.Cancel();
        this.Work.ContinueWith((_) => this.cancellation.Dispose(), TaskScheduler.Default);
      }
    }
  }
}
