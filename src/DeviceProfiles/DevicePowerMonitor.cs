/*
 * Tracks the power state and identity of the wireless mouse behind one dock and serializes
 * requests sent to the device. StartPowerMonitor starts a background loop that reads 16-byte
 * reports from a stream and passes them to ApplyPowerReport under stateLock. Each real power
 * change gives a new StateSnapshot with a higher revision and raises PowerChanged. Dock identity
 * reads choose the mouse PID, clear cached mouse data and bump a generation, so that
 * DeviceIdentity2 values built earlier fail ValidateDevice. Close cancels the shutdown token, and
 * ShutdownAsync then disposes the connection under serialLock and awaits the background tasks.
 */
using App.Battery.Protocol;
using Core;
using EasyBluetooth.Services;
using Localization;

namespace DeviceProfiles;

/// <summary>
/// Owns the connection to one physical device (dock plus wireless mouse), tracks the mouse
/// power state reported by the device and serializes every request sent to it.
/// </summary>
public sealed partial class DevicePowerMonitor : IAsyncDisposable
{
    /// <summary>
    /// Fixed model PID of the dock. It is skipped when identity replies are scanned for a mouse,
    /// and ValidateDevice requires it on dock identities.
    /// </summary>
    private const ushort DockPid = 0xA4;
    private static readonly TimeSpan DockForgetFailingTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Admits one holder at a time. ShutdownAsync and SetLedColorsAsync hold it while they use or
    /// dispose the connection.
    /// </summary>
    private readonly SemaphoreSlim serialLock = new(1, 1);
    /// <summary>
    /// Cancelled once by Close. Monitor token sources and LED sends are linked to it, so they stop
    /// with the object.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    private readonly Func<CancellationToken, Task<DeviceConnection>> openConnection;
    private DeviceConnection? connection;
    private Task? shutdownCleanupTask;
    private int disposeStarted;
    /// <summary>
    /// Sequence number written into the low bits of report[1]. BuildReport keeps it in the range 0
    /// to 30.
    /// </summary>
    private byte frameCounter;
    /// <summary>
    /// While this is nonzero, SetLedColorsAsync returns false without touching the lock.
    /// </summary>
    private int exclusiveActive;
    /// <summary>
    /// -1 means no battery read is associated with a power revision. It is reset whenever the mouse
    /// identity changes.
    /// </summary>
    private long batteryReadPowerRevision = -1;
    private readonly object stateLock = new();
    /// <summary>
    /// Replaced as a whole on every change and read through Volatile, so readers see a consistent
    /// state, revision and timestamp. The revision starts at 0.
    /// </summary>
    private StateSnapshot power = new(PowerState.NotApplicable, 0, System.Diagnostics.Stopwatch.GetTimestamp());
    private bool online = true;
    private bool identityKnown;
    private ushort? mousePid;
    private int mouseBattery = -1;
    /// <summary>
    /// Raw charging level from 0 to 255, with -1 meaning unknown.
    /// </summary>
    private int chargingBatteryRaw = -1;
    private long? batteryReadTimestamp;
    /// <summary>
    /// Part of every Mouse identity. It is bumped on an identity change and on Close, so identities
    /// built before that fail validation.
    /// </summary>
    private long mouseIdentityGeneration;
    private byte? chargingStatus;
    private DateTimeOffset lastChargingReadTime;
    private DateTimeOffset? batterySampleTime;
    private DateTimeOffset lastIdentityReadTime;
    private CancellationTokenSource? monitorCancellation;
    private string? monitorKey;
    private Task? monitorTask;
    /// <summary>
    /// Background tasks that ShutdownAsync awaits before it disposes the token sources in
    /// monitorSources.
    /// </summary>
    private readonly List<Task> workTasks = new();
    private readonly List<CancellationTokenSource> monitorSources = new();

    public long BatteryReadPowerRevision { get => batteryReadPowerRevision; private set => batteryReadPowerRevision = value; }
    public DateTimeOffset? BatterySampleTime { get => batterySampleTime; private set => batterySampleTime = value; }
    public event Action<DevicePowerMonitor, StateSnapshot>? PowerChanged;
    public int? MouseBatteryPercent => mouseBattery < 0 ? null : mouseBattery;
    /// <summary>
    /// Integer scaling from 0..255 to 0..100. For example, 128 * 100 / 255 = 12800 / 255 = 50, and
    /// 255 gives 100.
    /// </summary>
    public int? ChargingBatteryPercent => chargingBatteryRaw < 0 ? null : chargingBatteryRaw * 100 / 255;
    public byte? ChargingStatus { get => chargingStatus; private set => chargingStatus = value; }
    public DateTimeOffset LastChargingRead { get => lastChargingReadTime; private set => lastChargingReadTime = value; }
    public DateTimeOffset LastIdentityRead { get => lastIdentityReadTime; private set => lastIdentityReadTime = value; }
    public bool PowerMonitorConfigured { get; private set; }
    public string PowerMonitorStatus { get; private set; } = StringTable.MonitorInitialStatus();
    public string PhysicalKey { get; }
    public bool Online => online;
    public ushort? MousePid => mousePid;
    public StateSnapshot Power => Volatile.Read(ref power);
    public DeviceIdentity2 Dock => new(PhysicalKey, DeviceRole.Dock, DockPid, 0);
    /// <summary>
    /// Null until an identity read has succeeded and found exactly one mouse PID.
    /// </summary>
    public DeviceIdentity2? Mouse => identityKnown && mousePid is ushort p ? new(PhysicalKey, DeviceRole.Mouse, p, mouseIdentityGeneration) : null;

    public DevicePowerMonitor(string key, Func<CancellationToken, Task<DeviceConnection>> open) { PhysicalKey = key; openConnection = open; }
    public event EventHandler? IdentityChanged;

    private void SetPowerState(PowerState state)
    {
        // Only a real change creates a snapshot, so the revision counts state transitions. The
        // event runs on the caller's thread, inside stateLock wherever the caller holds it.
        if (power.State != state)
        {
            Volatile.Write(ref power, new StateSnapshot(state, power.Revision + 1, System.Diagnostics.Stopwatch.GetTimestamp()));
            PowerChanged?.Invoke(this, power);
        }
    }

    public void Close()
    {
        // The exchange lets only the first call run the body. Later calls, including those from
        // DisposeAsync, return at once.
        if (Interlocked.Exchange(ref disposeStarted, 1) != 0) return;
        online = false;
        // Invalidates any Mouse identity held by callers, so ValidateDevice rejects it from now
        // on.
        mouseIdentityGeneration++;
        // Cancelling first stops monitor loops and LED sends before cleanup waits for them.
        shutdown.Cancel();
        IdentityChanged?.Invoke(this, EventArgs.Empty);
        // Kept so that DisposeAsync can await the cleanup started here.
        shutdownCleanupTask = ShutdownAsync();
    }

    private async Task ShutdownAsync()
    {
        // Waits for any serialized request still using the connection before disposing it.
        await serialLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await DisposeConnectionAsync().ConfigureAwait(false);
        }
        finally { serialLock.Release(); }
        Task[] tasks;
        // Takes a copy under the lock because StartPowerMonitor adds to the list. It adds nothing
        // once online is false.
        lock (stateLock) tasks = workTasks.ToArray();
        await Task.WhenAll(tasks).ConfigureAwait(false);
        lock (stateLock)
        {
            // Sources are disposed only after their tasks finish, because the loops still read
            // their tokens.
            foreach (var source in monitorSources)
                source.Dispose();
            monitorSources.Clear();
        }
    }

    private async Task DisposeConnectionAsync()
    {
        // The field is cleared before disposing, so the next OpenConnectionAsync opens a fresh
        // connection.
        var current = connection;
        connection = null;
        if (current != null)
            await current.DisposeAsync().ConfigureAwait(false);
    }

    private async Task<DeviceConnection> OpenConnectionAsync(CancellationToken ct)
    {
        // Opens lazily and reuses the cached connection. A connection opened just before
        // cancellation stays cached for the next caller.
        connection ??= await openConnection(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return connection;
    }

    public async ValueTask DisposeAsync()
    {
        Close();
        if (shutdownCleanupTask != null)
            await shutdownCleanupTask.ConfigureAwait(false);
    }

    /// <summary>Applies a 16-byte power report read from the device's power stream.</summary>
    public bool ApplyPowerReport(byte[] r)
    {
        lock (stateLock)
        {
            // Accepts only 16-byte reports that start with 0x05, have 0x0C or 0x3B as the second
            // byte and have 0 or 1 as the third byte. All reports are dropped once the device is
            // offline.
            bool shape = online && r.Length == 16 && r[0] == 0x05 && (r[1] == 0x0C || r[1] == 0x3B);
            if (!shape || r[2] > 1)
                return false;
            // Bytes 3 and 4 hold a big-endian PID. For example, 0x40 and 0x9A give 0x409A.
            ushort responsePid = (ushort)(r[3] << 8 | r[4]);
            // A 0x3B report that says the power is available and names a nonzero PID is ignored
            // when that PID, after normalizing, differs from the known mouse PID.
            if (r[1] == 0x3B && r[2] == 1 && responsePid != 0 && mousePid.HasValue
                && ModelCatalog.NormalizeProductId(responsePid) != mousePid.Value)
                return false;
            var previousPower = power;
            // A value of 1 means Available and 0 means Failing. Repeating the current state keeps
            // the same revision.
            SetPowerState(r[2] == 1 ? PowerState.Available : PowerState.Failing);
            PowerMonitorStatus = StringTable.ReportAppliedStatus();
            Logger.Information($"{StringTable.ReportLogDevice()}{PhysicalKey}{StringTable.ReportLogState()}{power.State}{StringTable.ReportLogRevision()}{power.Revision}{StringTable.ReportLogChanged()}{previousPower.Revision == power.Revision}{StringTable.ReportLogRaw()}{Convert.ToHexString(r)}");
            return true;
        }
    }

    internal void StartPowerMonitor(string key, Func<Stream> open)
    {
        lock (stateLock)
        {
            if (!online) return;
            // The same key with a monitor still running is a no-op. Once a monitor has given up
            // after its attempts, the same key can start it again.
            if (PowerMonitorConfigured && key == monitorKey && (monitorTask == null || !monitorTask.IsCompleted))
                return;
            PowerMonitorConfigured = true;
            monitorKey = key;
            // Cancels the old loop. Because monitorCancellation no longer matches its source, that
            // loop stops applying reports.
            monitorCancellation?.Cancel();
            // Power stays NotApplicable until the new stream delivers a valid report.
            SetPowerState(PowerState.NotApplicable);
            if (key == null || open == null)
            {
                monitorTask = null;
                PowerMonitorStatus = StringTable.MonitorNoSourceStatus();
                Logger.Warning(StringTable.MonitorLogDevice() + PhysicalKey + StringTable.LogSeparator() + PowerMonitorStatus);
                return;
            }
            // Linked to shutdown, so Close also stops this monitor.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
            monitorCancellation = cancellation;
            monitorSources.Add(cancellation);
            monitorTask = Task.Run(() => RunPowerMonitorAsync(key, open, cancellation));
            workTasks.Add(monitorTask);
        }
    }

    private async Task RunPowerMonitorAsync(string key, Func<Stream> open, CancellationTokenSource cancellation)
    {
        // Makes at most three attempts, with a 2-second pause between them. After the third
        // failure the task completes and the power state stays NotApplicable.
        for (int attempt = 1; attempt <= 3 && !cancellation.IsCancellationRequested; attempt++)
        {
            try
            {
                using var stream = open();
                // Disposing the stream on cancellation ends a pending ReadAsync.
                using var registration = cancellation.Token.Register(() => stream.Dispose());
                PowerMonitorStatus = StringTable.GetString12839();
                Logger.Information($"{StringTable.MonitorLogDevice()}{PhysicalKey}{StringTable.MonitorLogKey()}{key}{StringTable.GetString12840()}{attempt}");
                while (!cancellation.IsCancellationRequested)
                {
                    var buffer = new byte[16];
                    int read = await stream.ReadAsync(buffer, cancellation.Token).ConfigureAwait(false);
                    // A zero-byte read means the stream ended. It is treated as a failure so that
                    // the next attempt reopens the stream.
                    if (read == 0)
                        throw new IOException(StringTable.GetString12841());
                    lock (stateLock)
                    {
                        // Only full 16-byte reads from the current monitor are applied, and
                        // shorter reads are dropped. ApplyPowerReport takes stateLock again, which
                        // is allowed because Monitor locks are reentrant.
                        if (online && monitorCancellation == cancellation && !cancellation.IsCancellationRequested && read == 16)
                            ApplyPowerReport(buffer);
                    }
                }
            }
            catch (Exception ex) when (!cancellation.IsCancellationRequested)
            {
                lock (stateLock)
                {
                    // A monitor that has been replaced exits without changing the shared state.
                    if (monitorCancellation != cancellation) return;
                    SetPowerState(PowerState.NotApplicable);
                    PowerMonitorStatus = StringTable.GetString12842() + ex.Message;
                }
                Logger.Warning($"{StringTable.MonitorLogDevice()}{PhysicalKey}{StringTable.MonitorLogAttempt()}{attempt}{StringTable.LogErrorSeparator()}{ex.Message}");
            }
            catch (Exception) when (cancellation.IsCancellationRequested)
            {
                // Any exception raised during cancellation ends the loop quietly.
                return;
            }
            if (attempt < 3)
            {
                try { await Task.Delay(2000, cancellation.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    public void CompleteBatteryRead(long expectedPowerRevision)
    {
        lock (stateLock)
        {
            // Raises NotApplicable to Available only if no power change has happened since the
            // caller captured expectedPowerRevision and the last charging status was 1 or 4.
            if (online && power.Revision == expectedPowerRevision && power.State == PowerState.NotApplicable &&
                ChargingStatus is byte status && (status == 1 || status == 4))
            {
                // If the battery read was tied to this revision, it follows the bump. For example,
                // with expected revision 5 the state becomes Available at revision 6 and
                // BatteryReadPowerRevision becomes 6.
                bool itsTheirs = BatteryReadPowerRevision == expectedPowerRevision;
                SetPowerState(PowerState.Available);
                if (itsTheirs)
                    BatteryReadPowerRevision = power.Revision;
            }
        }
    }

    public async Task RefreshMouseAsync(CancellationToken ct = default)
    {
        var mouse = Mouse;
        // No charging read is made for an unknown mouse or a model missing from the catalog.
        if (mouse == null || ModelCatalog.FindModel(mouse.ModelPid) == null)
            return;
        await RunOnDeviceAsync<bool>(mouse, ReadChargingStatusAsync, ct, true).ConfigureAwait(false);
    }

    public async Task RefreshDockAsync(CancellationToken ct = default, bool forceRefresh = false)
    {
        await RunOnDeviceAsync<bool>(Dock, (channel, c) => ReadIdentityAsync(channel, forceRefresh, c), ct, forceRefresh).ConfigureAwait(false);
    }

    public async Task<bool> ReadMousePowerAsync(CancellationToken ct)
    {
        var device = Mouse;
        if (device == null)
            return false;
        // The revision is captured before the request is queued and is passed to ReadBatteryAsync
        // together with the identity.
        long revision = Power.Revision;
        return await RunOnDeviceAsync<bool>(device, (channel, c) => ReadBatteryAsync(channel, device, revision, c), ct, true, true).ConfigureAwait(false);
    }

    private async Task<bool> ReadChargingStatusAsync(FrameExchanger channel, CancellationToken ct)
    {
        PauseGate.ThrowIfDisallowed();
        byte[] reply = await channel.SendAsync(0x07, 0x84, new byte[2], ct, 0x1F).ConfigureAwait(false);
        // Byte 0 must be 0 and byte 1 must be a status code from 0 to 6. Codes 1 and 4 count as
        // charging, both here and in CompleteBatteryRead.
        if (reply.Length < 2 || reply[0] != 0 || reply[1] > 6)
            throw new InvalidOperationException(StringTable.BadChargingReplyMessage());
        ChargingStatus = reply[1];
        LastChargingRead = DateTimeOffset.UtcNow;
        Logger.Information($"{StringTable.ChargingLogDevice()}{PhysicalKey}{StringTable.ChargingLogStatus()}{ChargingStatus}{StringTable.ChargingLogCharging()}{ChargingStatus is 1 or 4}{StringTable.ChargingLogEnd()}");
        return true;
    }

    private async Task<bool> ReadIdentityAsync(FrameExchanger channel, bool forceRefresh, CancellationToken ct)
    {
        if (forceRefresh)
            PauseGate.ThrowIfDisallowed();
        bool wasKnown = identityKnown;
        byte[] reply = await channel.RequestStatusAsync(ct, forceRefresh).ConfigureAwait(false);
        // Byte 0 counts 3-byte entries, at most 26 of them, and the reply must hold them all. For
        // example, a count of 2 needs at least 7 bytes.
        if (reply.Length < 1 || reply[0] > 26 || reply.Length < 1 + 3 * reply[0])
            throw new InvalidOperationException(StringTable.GetString12843());
        var pids = new HashSet<ushort>();
        for (int i = 0; i < reply[0]; i++)
        {
            int offset = 1 + 3 * i;
            // Each entry skips one byte and then holds a big-endian PID. For entry 1 the offset is
            // 4, so the PID is in bytes 5 and 6.
            ushort pid = (ushort)(reply[offset + 1] << 8 | reply[offset + 2]);
            // Empty slots (0), the dock itself and 0xFFFF are not mouse candidates.
            if (pid is not (0 or DockPid or 0xFFFF))
                pids.Add(ModelCatalog.NormalizeProductId(pid));
        }
        // A mouse is recognized only when exactly one distinct normalized PID remains. Zero or
        // several PIDs mean no mouse.
        ushort? found = pids.Count == 1 ? pids.Single() : null;
        bool changed = mousePid != found;
        if (changed)
        {
            // Power is reset only when a mouse was known before. A first detection leaves the
            // power state alone.
            if (mousePid.HasValue)
            {
                lock (stateLock) SetPowerState(PowerState.NotApplicable);
            }
            // Clears cached battery and charging data so it is never attributed to a different
            // mouse.
            mouseBattery = -1;
            chargingBatteryRaw = -1;
            BatterySampleTime = null;
            BatteryReadPowerRevision = -1;
            ChargingStatus = null;
            LastChargingRead = default;
            batteryReadTimestamp = null;
            mousePid = found;
            Interlocked.Increment(ref mouseIdentityGeneration);
        }
        identityKnown = true;
        LastIdentityRead = DateTimeOffset.UtcNow;
        if (changed)
            Logger.Information($"{StringTable.GetString12844()}{PhysicalKey}{StringTable.IdentityLogPid()}{found?.ToString(StringTable.HexFormat())}{StringTable.IdentityLogGeneration()}{mouseIdentityGeneration}");
        // Fires on a change, and on the first successful read even when no mouse was found.
        if (changed || !wasKnown)
            IdentityChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void ValidateDevice(DeviceIdentity2 device) => ValidateDevice(device, false);

    internal void ValidateDeviceSkipModel(DeviceIdentity2 device) => ValidateDevice(device, true);

    private void ValidateDevice(DeviceIdentity2 device, bool skipModel)
    {
        // The role must be defined. A dock identity must carry DockPid and generation 0, matching
        // what the Dock property builds.
        if (!Enum.IsDefined(device.Role) || device.Role == DeviceRole.Dock && (device.ModelPid != DockPid || device.Generation != 0))
            throw new InvalidOperationException(StringTable.InvalidRoleMessage());
        if (!online || device.PhysicalKey != PhysicalKey)
            throw new InvalidOperationException(StringTable.OfflineOrForeignMessage());
        // A mouse identity is valid only for the current generation and PID, so identities from
        // before a re-identification or Close are rejected.
        if (device.Role == DeviceRole.Mouse && !(identityKnown && device.Generation == mouseIdentityGeneration && device.ModelPid == mousePid))
            throw new InvalidOperationException(StringTable.StaleMouseMessage());
        // ValidateDeviceSkipModel passes true here, which lets mice with no catalog entry through.
        if (!skipModel && device.Role == DeviceRole.Mouse && ModelCatalog.FindModel(device.ModelPid) == null)
            throw new InvalidOperationException(StringTable.UnknownModelMessage());
    }

    /// <summary>
    /// Forwards with the final flag set to false. ReadMousePowerAsync is the caller shown that
    /// passes true.
    /// </summary>
    public Task<T> RunOnDeviceAsync<T>(DeviceIdentity2 device, Func<FrameExchanger, CancellationToken, Task<T>> operation, CancellationToken cancellation = default, bool allowMissing = false)
        => RunOnDeviceAsync(device, operation, cancellation, allowMissing, false);

    public async Task<bool> SetLedColorsAsync(DeviceIdentity2 device, byte[] payload, CancellationToken cancellation = default, Func<bool>? stillCurrent = null)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, shutdown.Token);
        cancellation = linked.Token;
        // Never waits. The method returns false when exclusive mode is on or the lock is busy
        // (timeout 0), so that update is dropped rather than queued.
        if (Volatile.Read(ref exclusiveActive) != 0 || !await serialLock.WaitAsync(0, cancellation).ConfigureAwait(false))
            return false;
        try
        {
            try
            {
                ValidateDevice(device);
                // A null check counts as still current. Only an explicit false cancels the send.
                if (stillCurrent?.Invoke() == false)
                    return false;
                // The dock has 8 LEDs. For a mouse the count comes from the catalog, and
                // ValidateDevice has already ensured the model exists.
                int ledCount = device.Role == DeviceRole.Dock ? 8 : ModelCatalog.FindModel(device.ModelPid)!.LedCount;
                // Three colour bytes per LED. For example, a mouse with 2 LEDs needs exactly 6
                // bytes.
                if (payload.Length != ledCount * 3)
                    throw new ArgumentException(StringTable.LedPayloadLengthMessage());
                var current = await OpenConnectionAsync(cancellation).ConfigureAwait(false);
                await SendReportAsync(current, device, BuildReport(device, 0x0F, 0x03, BuildLedPayload(ledCount, payload)), StringTable.LedReportSource(), cancellation).ConfigureAwait(false);
                return true;
            }
            catch
            {
                // Any failure, including a validation failure, drops the connection so that the
                // next request reopens it. The exception still reaches the caller.
                await DisposeConnectionAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally { serialLock.Release(); }
    }

    internal static byte[] BuildLedPayload(int ledCount, byte[] colors)
    {
        // Layout is four zero bytes, then the index of the last LED at byte 4, then the colours.
        // With 8 LEDs and 24 colour bytes the result is 29 bytes and data[4] is 7.
        var data = new byte[5 + colors.Length];
        data[4] = (byte)(ledCount - 1);
        colors.CopyTo(data, 5);
        return data;
    }

    internal static Task SendReportAsync(DeviceConnection connection, DeviceIdentity2 device, byte[] report, string source, CancellationToken cancellation)
        => connection.SendFeatureReportAsync(report, cancellation);

    internal byte[] BuildReport(DeviceIdentity2 device, byte command, byte subCommand, byte[] payload)
    {
        // Wraps the counter after 30, so it never reaches the 0xE0 or 0x80 target bits. For
        // example, a dock report with counter 3 gets 0xE3.
        if (frameCounter >= 31)
            frameCounter = 0;
        byte[] report = ReportFrame.BuildFrame(command, subCommand, payload);
        byte target = device.Role == DeviceRole.Dock ? (byte)0xE0 : (byte)0x00;
        // Command 0 with subcommand 0x41 or 0xC3 uses different target bits: 0x00 for the dock and
        // 0x80 for the mouse.
        if (command == 0 && (subCommand == 0x41 || subCommand == 0xC3))
            target = device.Role == DeviceRole.Dock ? (byte)0x00 : (byte)0x80;
        report[1] = (byte)(target | frameCounter++);
        return report;
    }
}
