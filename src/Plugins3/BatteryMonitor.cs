/*
 * Finds the local USB HID devices that the protocol supports, groups them by a resolved device
 * key, and keeps one DeviceTracker per key in a dictionary that lasts across scans. A one-slot
 * semaphore lets only one scan run at a time. Each scan probes every group and then either stops
 * the tracker's reading, reports sleep or resets its sampler, or starts a background loop that
 * feeds input reports into the sampler. Trackers whose key is missing from a completed scan are
 * disposed and their device is removed from the context. Dispose cancels a token linked into every
 * scan and disposes all trackers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Devices;
using BatteryProtocol;
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;
using static Localization.StringTable;

namespace Plugins3;

public sealed class BatteryMonitor : IBatteryProvider, IDisposable
{
    /// <summary>
    /// Kept as an int holding 0 or 1 so Interlocked.Exchange and Volatile.Read can use it; only
    /// Dispose sets it.
    /// </summary>
    private int _disposed;

    public string Name => Cbe();

    /// <summary>
    /// Both entry points share RunAsync and differ only in the round they store on each tracker.
    /// </summary>
    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken) => RunAsync(context, 0, cancellationToken);

    public Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken) => RunAsync(context, batteryRound, cancellationToken);

    private async Task RunAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
    {
        // Linking to _disposeCts lets Dispose cancel a scan that is still waiting on the gate or
        // already running.
        using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCts.Token);
        var token = linkedSource.Token;
        // The wait is outside the try, so Release in the finally runs only after the gate was
        // actually taken.
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Checked after taking the gate, so a scan that was queued before Dispose does
            // nothing.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            ProbeRunner.ThrowIfStopped(token);

            var deviceGuids = await DeviceScanner.ScanGuidsAsync(token).ConfigureAwait(false);
            await Task.Run(async () =>
            {
                // Grouping uses the same case-insensitive comparer as _trackers, so several HID
                // interfaces that resolve to one key share a single tracker.
                var groups = DeviceList.Local.GetHidDevices()
                    .Where(device => ProbeProtocol.IsSupportedDevice(device.VendorID, device.ProductID))
                    .Where(DeviceScanner.IsUsbDevice)
                    .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, deviceGuids), StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var seenKeys = groups.Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var deviceGroup in groups)
                {
                    ProbeRunner.ThrowIfStopped(token);
                    var devices = deviceGroup.ToList();
                    // Dispose may have swept the dictionary before this GetOrAdd, so a tracker
                    // added after disposal is removed and disposed here rather than left behind.
                    var tracker = _trackers.GetOrAdd(deviceGroup.Key, (string key) => new DeviceTracker(key));
                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        if (_trackers.TryRemove(deviceGroup.Key, out var removed))
                        {
                            removed.Dispose();
                        }

                        return;
                    }

                    // The read loop uses the latest context and round, so a running loop picks up
                    // new values without being restarted.
                    tracker.Context = context;
                    tracker.BatteryRound = batteryRound;
                    lock (tracker.SyncRoot)
                    {
                        // The first device in the group supplies the product id for every device
                        // that shares the key.
                        tracker.Sampler.ProductId = (ushort)devices[0].ProductID;
                        tracker.Sampler.RegisterDevice(context);
                    }

                    var probeResult = await HidDeviceProbe.ProbeHidDevices(tracker.Session.Session, devices, deviceGroup.Key, token).ConfigureAwait(false);
                    // Any result other than DeviceProbing.B cancels the current read.
                    // DeviceProbing.a also resets the sampler, and the enum's default value
                    // reports sleep.
                    if (probeResult != DeviceProbing.B)
                    {
                        tracker.Stop();
                        if (probeResult == DeviceProbing.a)
                        {
                            lock (tracker.SyncRoot)
                            {
                                tracker.Sampler.Reset();
                            }
                        }

                        if (probeResult == default)
                        {
                            lock (tracker.SyncRoot)
                            {
                                tracker.Sampler.ReportSleep(context);
                            }
                        }
                    }
                    else if (tracker.TryAcquireSample(DateTimeOffset.UtcNow))
                    {
                        // A true result means a read task is still running but has produced no
                        // sample for two minutes, so the device is reported as sleeping and its
                        // reading is stopped.
                        lock (tracker.SyncRoot)
                        {
                            tracker.Sampler.ReportSleep(context);
                            tracker.Stop();
                        }

                        // Runs outside the lock, after Stop, so the next probe starts from a fresh
                        // session state.
                        tracker.Session.Session.Invalidate();
                    }
                    else
                    {
                        // StartReading does nothing while a read task is still running, so
                        // repeated scans never start a second loop for the same key.
                        tracker.StartReading(devices, token);
                    }
                }

                // Pruning runs only after every group has been handled, because a cancelled pass
                // throws before it gets here.
                token.ThrowIfCancellationRequested();
                // TryRemove guards against Dispose clearing the same entries at the same time.
                foreach (var staleKey in _trackers.Keys.Where((string k) => !seenKeys.Contains(k)))
                {
                    if (_trackers.TryRemove(staleKey, out var staleTracker))
                    {
                        staleTracker.Dispose();
                        lock (staleTracker.SyncRoot)
                        {
                            context.RemoveDevice(staleTracker.Sampler.Id);
                        }
                    }
                }
            }, token).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        // Only the first call sees 0, so the cleanup below runs once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _disposeCts.Cancel();
        foreach (var value in _trackers.Values)
        {
            value.Dispose();
        }

        _trackers.Clear();
    }

    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();

    private readonly ConcurrentDictionary<string, DeviceTracker> _trackers = new ConcurrentDictionary<string, DeviceTracker>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Owns one device key's sampler, its session handle and at most one background read task.
    /// SyncRoot guards the sampler and the read-task fields.
    /// </summary>
    private sealed class DeviceTracker : IDisposable
    {
        private string _key;
        public readonly object SyncRoot;
        public readonly DeviceRecord2 Sampler;
        public readonly SessionRegistry.SessionHandle Session;
        public IBatteryProviderContext Context;
        public int BatteryRound;
        private CancellationTokenSource _readCts;
        private Task _readTask;
        private bool _disposed;
        private DateTimeOffset _readStartedUtc;
        /// <summary>
        /// Starts as default(DateTimeOffset), so the first stall check is never blocked by this
        /// field.
        /// </summary>
        private DateTimeOffset _lastStallUtc;

        public DeviceTracker(string key)
        {
            _key = key;
            SyncRoot = new object();
            Sampler = new DeviceRecord2(_key);
            Session = SessionRegistry.Acquire(_key);
        }

        /// <summary>
        /// For example, a task started at 10:00 with no sample returns false at 10:01. At 10:02:30
        /// it returns true and records the stall, and it cannot return true again before 10:04:30.
        /// </summary>
        public bool TryAcquireSample(DateTimeOffset now)
        {
            lock (SyncRoot)
            {
                var task = _readTask;
                if (task == null || task.IsCompleted || now - (Sampler.LastSampleUtc ?? _readStartedUtc) < TimeSpan.FromMinutes(2.0) || now - _lastStallUtc < TimeSpan.FromMinutes(2.0))
                {
                    return false;
                }

                _lastStallUtc = now;
                return true;
            }
        }

        public void StartReading(IReadOnlyList<HidDevice> devices, CancellationToken token)
        {
            lock (SyncRoot)
            {
                if (!_disposed)
                {
                    var task = _readTask;
                    if (task == null || task.IsCompleted)
                    {
                        ProbeRunner.ThrowIfStopped(token);
                        // The old source is disposed only here, when its task is null or has
                        // completed.
                        _readCts?.Dispose();
                        _readCts = new CancellationTokenSource();
                        var linkedCTS = _readCts.Token;
                        _readStartedUtc = DateTimeOffset.UtcNow;
                        // The read token is not linked to the scan token, so the loop outlives the
                        // scan and only Stop or Dispose ends it.
                        _readTask = Task.Run(() => TrackDeviceAsync(devices, linkedCTS), CancellationToken.None);
                    }
                }
            }
        }

        /// <summary>
        /// Only cancels the token. _readTask stays set until it completes, and StartReading can
        /// start a new one after that.
        /// </summary>
        public void Stop()
        {
            lock (SyncRoot)
            {
                var cts = _readCts;
                if (cts == null)
                {
                    return;
                }

                cts.Cancel();
            }
        }

        /// <summary>
        /// The flag is set under the lock, and the session is released only by the call that set
        /// it.
        /// </summary>
        public void Dispose()
        {
            lock (SyncRoot)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _readCts?.Cancel();
            }

            Session.Dispose();
        }

        private async Task TrackDeviceAsync(IReadOnlyList<HidDevice> devices, CancellationToken token)
        {
            try
            {
                // A null lease ends tracking quietly. The lease token is linked below, so losing
                // the lease stops every reader.
                using var lease = await Session.Session.AcquireLeaseAsync(LeaseOwner.a, token).ConfigureAwait(false);
                if (lease == null)
                {
                    return;
                }

                using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(token, lease.Token);

                string lastDevicePath = null;
                // ToArray starts all readers at once. A stop raised inside Where is thrown during
                // enumeration and handled by the outer catches.
                var array = devices
                    .Where(device =>
                    {
                        ProbeRunner.ThrowIfStopped(linkedSource.Token);
                        return HidDeviceProbe.SupportsHidReports(device);
                    })
                    .Select(device => ReadDeviceAsync(device))
                    .ToArray();
                await Task.WhenAll(array).ConfigureAwait(false);
                // The readers ended without the tracker's own token being cancelled, for example
                // because the lease ended or every stream failed, so the session is invalidated.
                if (!token.IsCancellationRequested)
                {
                    lease.TryRead(_ => Session.Session.Invalidate());
                }

                Task ReadDeviceAsync(HidDevice device)
                {
                    return Task.Run(delegate
                    {
                        try
                        {
                            ProbeRunner.ThrowIfStopped(linkedSource.Token);
                            using var hidStream = device.Open();
                            // The 200 ms timeout makes the loop check for cancellation at least
                            // that often, and the timeouts themselves are ignored.
                            hidStream.ReadTimeout = 200;
                            var buffer = new byte[device.GetMaxInputReportLength()];
                            while (!linkedSource.IsCancellationRequested)
                            {
                                int num;
                                try
                                {
                                    num = hidStream.Read(buffer, 0, buffer.Length);
                                }
                                catch (TimeoutException)
                                {
                                    continue;
                                }

                                if (num > 0 && !linkedSource.IsCancellationRequested)
                                {
                                    lease.TryRead(delegate (DeviceProbing probing)
                                    {
                                        lock (SyncRoot)
                                        {
                                            // lastDevicePath ties the tracker to the first
                                            // interface whose report was accepted, and reports
                                            // from its other interfaces are dropped after that.
                                            // The field is shared by all readers and written only
                                            // under SyncRoot.
                                            if (_disposed || linkedSource.IsCancellationRequested || Context == null || (lastDevicePath != null && !string.Equals(lastDevicePath, device.DevicePath, StringComparison.OrdinalIgnoreCase)))
                                            {
                                                return;
                                            }

                                            if (Sampler.TryApplySample(Context, buffer.AsSpan(0, num), (ushort)device.ProductID, probing, DateTimeOffset.UtcNow))
                                            {
                                                lastDevicePath = device.DevicePath;
                                                Logger.Info(string.Concat(CachedString13647(), _key, Wt(), device.DevicePath, alC(), device.ProductID.ToString(hW()), aGa(), num.ToString(), BsV(), buffer[1].ToString(aBN()), aFs(), Convert.ToHexString(buffer.AsSpan(0, num))), CachedString13645(), CachedString13646(), 170);
                                                // A round of zero, as used by StartScanAsync,
                                                // records samples without notifying.
                                                if (BatteryRound > 0)
                                                {
                                                    Context.NotifyBatteryLevel(Sampler.Id, BatteryRound);
                                                }
                                            }
                                        }
                                    });
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception ex)
                        {
                            // Only a failure of the pinned interface invalidates the session.
                            // Failures on other interfaces are only logged.
                            if (!linkedSource.IsCancellationRequested && string.Equals(lastDevicePath, device.DevicePath, StringComparison.OrdinalIgnoreCase))
                            {
                                lease.TryRead(_ => Session.Session.Invalidate());
                            }

                            Logger.Warn(string.Concat(CachedString13644(), _key, Wt(), device.DevicePath, aiI(), ex.HResult.ToString(StringAt653()), aFQ(), ex.Message), CachedString13645(), CachedString13646(), 182);
                        }
                    }, CancellationToken.None);
                }
            }
            catch (PauseBlockedException)
            {
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Pause blocks and cancellations end tracking silently, and any other error is
                // logged with the device key.
                Logger.Warn(CachedString13648() + _key + Pz() + ex.Message, CachedString13645(), CachedString13646(), 191);
            }
        }
    }
}
