/*
 * Draws several device tiles into the taskbar tray area through an overlay, and allows it only
 * while a paid setting is on or a timed trial runs. Settings, account, theme, device and window
 * events all turn into refresh requests, which are collapsed into one queued update on the UI
 * dispatcher. That update reads the taskbar frame, builds the device entries, and waits for an
 * asynchronous geometry capture with a timeout. It adopts the captured geometry only if it still
 * matches the live frame and layout revision. A 5-second management tick, an 80ms settle timer and
 * two trial timers keep the display current, and Start2 must run before anything takes effect.
 */
using App.Controls;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using Localization;
using Localization2;
using Microsoft.UI.Dispatching;
using System.Collections.Specialized;
using System.ComponentModel;

namespace App.Taskbar;

/// <summary>
/// 托盘多设备显示的三态状态机（关闭/试用/开启）。
/// 工作循环：5000ms 管理 + 80ms 布局合并。
/// </summary>
public sealed class TrayController : IDisposable
{
    private readonly MainWindowViewModel viewModel;
    private readonly TrialTimer trial;
    /// <summary>
    /// Returns the current taskbar frame, or null when there is none; the internal constructor lets
    /// it be swapped out.
    /// </summary>
    private readonly Func<AppBarInfo?> readFrame;
    /// <summary>
    /// Starts an asynchronous capture of the full taskbar geometry, which can take long enough that
    /// the update waits for it with a timeout.
    /// </summary>
    private readonly Func<Task<TaskbarState>> readGeometry;
    private readonly LayoutTracker layoutEngine = new();
    /// <summary>
    /// Maps each device whose PropertyChanged is subscribed to the IconConfig instance currently
    /// subscribed, so the old instance can be unsubscribed when a device gets a new one.
    /// </summary>
    private readonly Dictionary<DeviceModel, DeviceIconModel?> observedIcons = new();
    private DispatcherQueue? dispatcher;
    private DispatcherQueueTimer? managementTimer;
    private DispatcherQueueTimer? settleTimer;
    private DispatcherQueueTimer? incrementalTimer;
    private DispatcherQueueTimer? countdownTimer;
    private ForegroundWatcher? taskbarHook;
    /// <summary>
    /// Geometry adopted by the last successful capture, paired with the frame it matched; both are
    /// cleared together once the live frame stops being equivalent.
    /// </summary>
    private TaskbarState? activeGeometry;
    private AppBarInfo? activeFrame;
    /// <summary>
    /// Last frame and tray snapshot seen by SyncIdentity, kept so it can report whether anything
    /// changed since the previous call.
    /// </summary>
    private AppBarInfo? lastIdentityFrame;
    private string? lastIdentitySnapshot;
    /// <summary>
    /// The overlay is created lazily by ShowActive, hidden by Fail, and disposed and nulled by
    /// StopRenderer.
    /// </summary>
    private DeviceTrayOverlay? rasterCache;
    /// <summary>
    /// An unfinished capture is kept across updates, so a timed-out capture is awaited again rather
    /// than restarted; geometryTaskRevision is the layout revision current when it began.
    /// </summary>
    private Task<TaskbarState>? geometryTask;
    /// <summary>
    /// Non-null from RequestTrialAsync until the first successful render or a failure; while set,
    /// Allowed and IsActive are true even though the trial clock has not started.
    /// </summary>
    private TaskCompletionSource<bool>? trialStartRequest;
    private bool started;
    private bool stopped;
    /// <summary>
    /// updating is true while UpdateCoreAsync runs, including its await; a refresh arriving then
    /// sets pendingUpdate, and the update reruns when the running one finishes.
    /// </summary>
    private bool updating;
    private bool pendingUpdate;
    private bool iconsDirty;
    /// <summary>
    /// Set once a trial has really started, so ExpireTrialIfNeeded can tell a trial that ran out
    /// from no trial at all.
    /// </summary>
    private bool trialStartBlock;
    /// <summary>
    /// 0 or 1, swapped atomically so at most one RunQueuedUpdate sits in the dispatcher queue at a
    /// time.
    /// </summary>
    private int updateQueued;
    /// <summary>
    /// Incremented whenever access changes (trial request, end, VIP change, dispose); an update
    /// compares it with the value it captured before awaiting and drops stale results.
    /// </summary>
    private int updateGeneration;
    private int geometryTaskRevision;
    private string? accountIdentity;
    /// <summary>
    /// Kept untranslated; StatusText passes it through T only when it is read.
    /// </summary>
    private string unavailableMessage = StringTable.zb();
    private event Action? stateChanged;
    /// <summary>
    /// Last IsActive value reported, so activationChanged fires only on a transition.
    /// </summary>
    private bool lastActive;
    private event Action? activationChanged;

    public event Action? ActivationChanged
    {
        add => activationChanged += value;
        remove => activationChanged -= value;
    }

    /// <summary>开启、试用或正在开始试用时为真。</summary>
    public bool IsActive => IsEnabled || IsTrial || IsStartingTrial;

    internal event Action? BatteryDisplayChanged;

    internal bool IsDisplayingBattery => rasterCache?.IsDisplayingBattery ?? false;

    /// <summary>
    /// Adding or removing a handler reschedules RefreshCountdownTimer, because the 1-second
    /// countdown runs only while someone listens.
    /// </summary>
    public event Action? StateChanged
    {
        add
        {
            stateChanged += value;
            Schedule(RefreshCountdownTimer);
        }
        remove
        {
            stateChanged -= value;
            Schedule(RefreshCountdownTimer);
        }
    }

    public bool IsTrial => trial.IsTrial;
    public int RemainingSeconds => trial.RemainingSeconds;
    public bool IsEnabled => AppSettings.TrayMultiDeviceDisplayEnabled && AuthService.IsVip;
    public bool IsStartingTrial => trialStartRequest is not null;
    /// <summary>
    /// Outside a trial this is just the translated status. During a trial it is the formatted
    /// remaining seconds, with the status appended only when it differs from the value ShowActive
    /// sets after a successful render.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (!IsTrial)
            {
                return T(unavailableMessage);
            }

            string remaining = string.Format(T(StringTable.ZZ()), RemainingSeconds);
            return remaining + (unavailableMessage == StringTable.ys()
                ? StringTable.hx()
                : StringTable.Zz() + T(unavailableMessage));
        }
    }
    /// <summary>
    /// The trial label wins over the enabled label, which wins over the default.
    /// </summary>
    public string ButtonText => IsTrial ? T(StringTable.zB()) : IsEnabled ? T(StringTable.za()) : T(StringTable.zA());

    private static string T(string text) => Localizer.Translate(text);

    /// <summary>
    /// A pending trial request counts as access, so the first update may try to render before the
    /// trial clock starts.
    /// </summary>
    private bool Allowed => trial.HasAccess(AppSettings.TrayMultiDeviceDisplayEnabled, AuthService.IsVip) || trialStartRequest is not null;

    /// <summary>
    /// Wires the real frame reader and geometry capture; passing null for the clock leaves
    /// TrialTimer to pick its own time source.
    /// </summary>
    public TrayController(MainWindowViewModel viewModel)
        : this(viewModel, ForegroundWatcher.GetTaskbarInfo, WorkAreaProbe.RunCaptureAsync, null)
    {
    }

    internal TrayController(
        MainWindowViewModel viewModel,
        Func<AppBarInfo?> readFrame,
        Func<Task<TaskbarState>> readGeometry,
        Func<long>? milliseconds)
    {
        this.viewModel = viewModel;
        this.readFrame = readFrame;
        this.readGeometry = readGeometry;
        trial = new TrialTimer(milliseconds);
    }

    /// <summary>
    /// Idempotent and gated on both flags. If no dispatcher is found it returns without setting
    /// started, so a later call can try again. The trial-end timer gets no interval here;
    /// RefreshCountdownTimer sets it from the remaining trial time. The final ResetStatusAndRefresh
    /// queues the first update.
    /// </summary>
    public void Start2()
    {
        if (started || stopped)
        {
            return;
        }

        dispatcher = EasyBluetooth.App.MainWindow?.DispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
        if (dispatcher is null)
        {
            return;
        }

        started = true;
        accountIdentity = AuthService.UserId;
        managementTimer = dispatcher.CreateTimer();
        managementTimer.Interval = TimeSpan.FromSeconds(5);
        managementTimer.Tick += OnManagementTick;

        settleTimer = dispatcher.CreateTimer();
        settleTimer.Interval = TimeSpan.FromMilliseconds(80);
        settleTimer.IsRepeating = false;
        settleTimer.Tick += OnSettleTick;

        incrementalTimer = dispatcher.CreateTimer();
        incrementalTimer.IsRepeating = false;
        incrementalTimer.Tick += OnTrialEndTick;

        countdownTimer = dispatcher.CreateTimer();
        countdownTimer.Interval = TimeSpan.FromSeconds(1);
        countdownTimer.Tick += OnCountdownTick;

        viewModel.Devices.CollectionChanged += Devices_CollectionChanged;
        viewModel.ExportPolicyChanged += ScheduleRefresh;
        AuthService.AuthStateChanged += OnAuthStateChanged;
        AuthService.VipStateChanged += OnVipStateChanged;
        AppSettings.TrayMultiDeviceSettingsChanged += ResetStatusAndRefresh;
        AppSettings.TrayIconSettingsChanged += ScheduleRefresh;
        ThemeService.OnSystemThemeChanged += ScheduleRefresh;
        SubscribeIcons();
        ResetStatusAndRefresh();
    }

    /// <summary>
    /// The status is reset only when neither the setting, a running trial nor a pending trial
    /// request could give access.
    /// </summary>
    public void ResetStatusAndRefresh()
    {
        if (!started)
        {
            return;
        }

        if (!AppSettings.TrayMultiDeviceDisplayEnabled && !IsTrial && trialStartRequest is null)
        {
            unavailableMessage = StringTable.zb();
        }

        RaiseActivationState();
        ScheduleRefresh();
    }

    /// <summary>
    /// Enabling needs VIP and is otherwise ignored; disabling also ends any trial before the
    /// setting is saved.
    /// </summary>
    public void SetTrayEnabled(bool value)
    {
        Start2();
        if (value && !AuthService.IsVip)
        {
            return;
        }

        if (!value)
        {
            EndTrial();
        }

        AppSettings.TrayMultiDeviceDisplayEnabled = value;
        ScheduleRefresh();
    }

    /// <summary>
    /// Returns false for VIP users or when no dispatcher is available, and true if a trial is
    /// already running. Duplicate calls share the pending task. The task completes true at the
    /// first successful render and false on Fail, EndTrial or Dispose.
    /// </summary>
    public Task<bool> RequestTrialAsync()
    {
        Start2();
        if (stopped || dispatcher is null || AuthService.IsVip)
        {
            return Task.FromResult(false);
        }

        if (IsTrial)
        {
            return Task.FromResult(true);
        }

        if (trialStartRequest is not null)
        {
            return trialStartRequest.Task;
        }

        // RunContinuationsAsynchronously keeps awaiting code from running inline inside
        // CompleteTrialStart while this controller is mid-update.
        trialStartRequest = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        RaiseActivationState();
        Task<bool> result = trialStartRequest.Task;
        // An update already awaiting a capture must not reuse results from before the request
        // existed.
        _ = Interlocked.Increment(ref updateGeneration);
        ScheduleRefresh();
        return result;
    }

    public void EndTrial()
    {
        _ = Interlocked.Increment(ref updateGeneration);
        trial.Stop();
        trialStartBlock = false;
        CompleteTrialStart(false);
        unavailableMessage = StringTable.zb();
        StopRenderer();
        ScheduleRefresh();
    }

    /// <summary>
    /// Exchange returns the previous value, so every call after the first and before
    /// RunQueuedUpdate clears the flag is absorbed. If TryEnqueue fails, the flag is cleared so
    /// later calls can retry.
    /// </summary>
    public void ScheduleRefresh()
    {
        if (!started || stopped || dispatcher is null || Interlocked.Exchange(ref updateQueued, 1) == 1)
        {
            return;
        }

        if (!dispatcher.TryEnqueue(RunQueuedUpdate))
        {
            _ = Interlocked.Exchange(ref updateQueued, 0);
        }
    }

    private void RaiseActivationState()
    {
        bool active = IsActive;
        if (lastActive == active)
        {
            return;
        }

        lastActive = active;
        activationChanged?.Invoke();
    }

    private void RaiseStateChanged()
    {
        RaiseActivationState();
        RefreshCountdownTimer();
        stateChanged?.Invoke();
    }

    /// <summary>
    /// Keeps the two trial timers in step with the trial state. The one-shot timer is armed for the
    /// remaining time and clamped to at least 1 ms, so 2500 ms left fires once after 2.5 s and 0 or
    /// less fires almost at once. The 1-second countdown runs only while StateChanged has
    /// subscribers.
    /// </summary>
    private void RefreshCountdownTimer()
    {
        if (incrementalTimer is null || countdownTimer is null)
        {
            return;
        }

        // A started trial that no longer reports IsTrial has run out, so it goes straight to
        // expiry.
        if (!IsTrial && trialStartBlock)
        {
            ExpireTrialIfNeeded();
            return;
        }

        if (!IsTrial)
        {
            incrementalTimer.Stop();
            countdownTimer.Stop();
            return;
        }

        if (!incrementalTimer.IsRunning)
        {
            incrementalTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, trial.RemainingMilliseconds));
            incrementalTimer.Start();
        }

        if (stateChanged is not null)
        {
            if (!countdownTimer.IsRunning)
            {
                countdownTimer.Start();
            }
        }
        else
        {
            countdownTimer.Stop();
        }
    }

    // The trial ran out: stop it and restore the user's tray icons.
    private void ExpireTrialIfNeeded()
    {
        // Returns early while the clock still runs, or when no trial was ever started.
        if (trial.IsTrial || !trialStartBlock)
        {
            return;
        }

        trial.Stop();
        trialStartBlock = false;
        // Expiry changes access, so any update awaiting a capture must drop its result.
        _ = Interlocked.Increment(ref updateGeneration);
        unavailableMessage = StringTable.zC();
        StopRenderer();
        RaiseStateChanged();
    }

    private void OnManagementTick(DispatcherQueueTimer sender, object args)
    {
        ManagementTickCore();
    }

    /// <summary>
    /// Called every 5 seconds and after overlay ticks. It drops the display when access is gone,
    /// follows the taskbar window with the hook, and queues a refresh only when something could
    /// have changed.
    /// </summary>
    private void ManagementTickCore()
    {
        if (stopped)
        {
            return;
        }

        ExpireTrialIfNeeded();
        if (!Allowed)
        {
            StopRenderer();
            return;
        }

        AppBarInfo? frame = readFrame();
        taskbarHook?.TrackWindow(frame?.Handle ?? nint.Zero);
        bool frameChanged = SyncIdentity(frame);
        bool overlayStale = rasterCache?.Visible == true
            && (frame is not { } current || !rasterCache.IsShowingFor(current.Handle, current.Dpi));

        // Skips the refresh only when every condition holds: the identity is unchanged, the
        // overlay is still attached to the current handle and DPI, no layout is pending on a fully
        // visible frame, and the overlay is visible or the status is one of two specific messages.
        if (!frameChanged
            && !overlayStale
            && (!layoutEngine.NeedsLayout || frame is not { FullyVisible: true })
            && (rasterCache?.Visible == true
                || unavailableMessage == StringTable.yH()
                || unavailableMessage == StringTable.yg()))
        {
            return;
        }

        // A hidden overlay forces a fresh geometry capture on the next update.
        if (rasterCache?.Visible != true)
        {
            layoutEngine.Invalidate();
        }

        ScheduleRefresh();
    }

    /// <summary>
    /// Reports a change when the frame differs from the previous call, when the adopted geometry no
    /// longer fits the live frame (then it is dropped and the overlay hidden), or when the live
    /// tray and task-list rectangles moved. The snapshot is null while no geometry is adopted.
    /// </summary>
    private bool SyncIdentity(AppBarInfo? frame)
    {
        bool changed = lastIdentityFrame != frame;
        lastIdentityFrame = frame;
        if (activeFrame is { } active
            && !(frame is { } current && TaskbarGeometry.IsEquivalent(active, current)))
        {
            activeFrame = null;
            activeGeometry = null;
            layoutEngine.Invalidate();
            rasterCache?.Hide();
            changed = true;
        }

        string? snapshot = BuildSnapshot(activeGeometry);
        if (lastIdentitySnapshot != snapshot)
        {
            lastIdentitySnapshot = snapshot;
            layoutEngine.Invalidate();
            changed = true;
        }

        return changed;
    }

    // A window change may arrive before the 80ms coalescing timer.
    // It cannot paint yet, but it must invalidate now.
    private void OnWindowSignal(ReadReason reason)
    {
        if (stopped)
        {
            return;
        }

        ExpireTrialIfNeeded();
        if (!Allowed)
        {
            StopRenderer();
            return;
        }

        AppBarInfo? frame = readFrame();
        bool changed = SyncIdentity(frame);
        // A WindowChanged signal always needs a new layout, even if the frame identity is
        // unchanged.
        if (reason == ReadReason.WindowChanged)
        {
            layoutEngine.Invalidate();
        }

        if (changed)
        {
            rasterCache?.Reset();
        }

        // Restarting the one-shot settle timer on every signal means a burst of signals produces a
        // single refresh 80ms after the last one.
        if (changed || layoutEngine.NeedsLayout)
        {
            settleTimer?.Stop();
            settleTimer?.Start();
        }
    }

    /// <summary>
    /// Builds a string from the tray handle, left edge and width, plus the task list's when it has
    /// one, read from the live window rectangles. Any move or resize changes it; when a rectangle
    /// cannot be read, a fixed marker is used in its place.
    /// </summary>
    private static string? BuildSnapshot(TaskbarState? geometry)
    {
        if (geometry is null)
        {
            return null;
        }

        if (!NativeMethods.GetWindowRect(geometry.TrayHandle, out NativeMethods.NativeRect trayRect))
        {
            return StringTable.zc();
        }

        string snapshot = $"{geometry.TrayHandle}{StringTable.VO()}{trayRect.Left}{StringTable.VO()}{trayRect.Width}";
        if (geometry.TaskListHandle != nint.Zero)
        {
            snapshot += NativeMethods.GetWindowRect(geometry.TaskListHandle, out NativeMethods.NativeRect taskListRect)
                ? $"{StringTable.hv()}{geometry.TaskListHandle}{StringTable.VO()}{taskListRect.Left}{StringTable.VO()}{taskListRect.Width}"
                : StringTable.zD();
        }

        return snapshot;
    }

    /// <summary>
    /// Returns null unless the adopted geometry still fits the live frame. Otherwise it shifts the
    /// captured intervals by how far the tray has moved since capture and clamps them to the row
    /// ending a gap before the tray. The gap is max(4, 6·dpi/96), so dpi 144 gives 9 px and a tray
    /// at x 1500 gives rowRight 1491. When the tray rectangle cannot be read, the intervals stay as
    /// captured.
    /// </summary>
    private TaskbarState? ApplyOverflowClip(AppBarInfo? frame)
    {
        TaskbarState? geometry = activeGeometry;
        if (geometry is null
            || activeFrame is not { } active
            || frame is not { } current
            || !TaskbarGeometry.IsEquivalent(active, current))
        {
            return null;
        }

        IReadOnlyList<(int, int)> intervals = geometry.Intervals;
        if (NativeMethods.GetWindowRect(geometry.TrayHandle, out NativeMethods.NativeRect trayClientBounds))
        {
            int offset = trayClientBounds.Left - geometry.TrayBounds.Left;
            int rowLeft = current.Left;
            int rowRight = trayClientBounds.Left - Math.Max(4, (int)(6u * current.Dpi / 96u));
            // When a task list exists, the row is narrowed further to its horizontal extent.
            if (geometry.TaskListHandle != nint.Zero &&
                NativeMethods.GetWindowRect(geometry.TaskListHandle, out NativeMethods.NativeRect taskListBounds))
            {
                rowLeft = Math.Max(rowLeft, taskListBounds.Left);
                rowRight = Math.Min(rowRight, taskListBounds.Right);
            }
            intervals = TaskbarGeometry.ClampIntervals(geometry.Intervals, offset, rowLeft, rowRight);
        }

        // The with expression makes a modified copy, so the adopted activeGeometry keeps its
        // original bounds and intervals.
        TaskbarState clipped = geometry with
        {
            Bounds = new NativeMethods.NativeRect
            {
                Left = current.Left,
                Top = current.Top,
                Right = current.Left + current.Width,
                Bottom = current.Top + current.Height
            },
            Intervals = intervals
        };
        return clipped;
    }

    /// <summary>
    /// Redraws with the adopted geometry without waiting for a capture. It returns false while a
    /// trial request is pending, so a trial can only start through a fresh capture in
    /// UpdateCoreAsync. It also returns false when no geometry fits the frame, and true when it
    /// handled the entries, empty ones included.
    /// </summary>
    private bool DrawFrame(AppBarInfo? frame, IReadOnlyList<TileSprite> entries)
    {
        if (trialStartRequest is not null)
        {
            return false;
        }

        TaskbarState? geometry = ApplyOverflowClip(frame);
        if (geometry is null)
        {
            return false;
        }

        if (entries.Count == 0)
        {
            Fail(DeviceSettingsHelper.DescribeMode(AppSettings.TrayMultiDeviceSelection));
            return true;
        }

        ShowActive(geometry, entries);
        return true;
    }

    /// <summary>
    /// Renders the tiles and marks success. TryRender returns None on success or a label kind
    /// describing the failure, which becomes the status through Fail. A pending trial request
    /// starts the trial clock only here, so the trial time counts from the first real render.
    /// </summary>
    private void ShowActive(TaskbarState geometry, IReadOnlyList<TileSprite> entries)
    {
        rasterCache ??= new DeviceTrayOverlay(dispatcher, ScheduleRefresh, OnOverlayTick, OpenSettings, RaiseBatteryDisplayChanged);
        // After any icon change, the image cache is cleared once on the next render.
        if (iconsDirty)
        {
            rasterCache.ClearImageCache();
            iconsDirty = false;
        }

        bool isDark = ThemeService.IsSystemDarkMode();
        LabelKind result = rasterCache.TryRender(
            geometry,
            entries,
            new TrayIconRenderer(TrayIconRenderer.ActiveConfig, isDark),
            isDark,
            AppSettings.TrayMultiDeviceIconScalePercent,
            AppSettings.TrayMultiDeviceBatteryScalePercent);
        if (result != LabelKind.None)
        {
            Fail(TaskbarLayout.GetLabelText(result));
            return;
        }

        if (trialStartRequest is not null)
        {
            trial.Start();
            trialStartBlock = true;
            CompleteTrialStart(true);
        }

        unavailableMessage = StringTable.ys();
        RaiseStateChanged();
    }

    /// <summary>
    /// Called by the overlay; it runs the same checks as a management tick without waiting for the
    /// next 5-second tick.
    /// </summary>
    private void OnOverlayTick()
    {
        ExpireTrialIfNeeded();
        RefreshCountdownTimer();
        ManagementTickCore();
    }

    /// <summary>
    /// Falls back to the adopted geometry; if there is none, the given fallback message becomes the
    /// status.
    /// </summary>
    private void ShowOnScreens(AppBarInfo? frame, IReadOnlyList<TileSprite> entries, string fallback)
    {
        if (!DrawFrame(frame, entries))
        {
            Fail(fallback);
            return;
        }

        LayoutDiagnostics.RecordValue(StringTable.zd(), StringTable.zE() + fallback);
    }

    /// <summary>
    /// The full update. It checks access, reads the frame, builds the entries, redraws at once with
    /// the adopted geometry, then waits up to 1200ms for a capture and adopts it only if it is
    /// still current. Any exception becomes a failure status, and a refresh deferred during the run
    /// is replayed at the end.
    /// </summary>
    private async Task UpdateCoreAsync()
    {
        updating = true;
        ExpireTrialIfNeeded();
        // Captured before any await, so later code can tell whether access changed while it
        // waited.
        int generation = updateGeneration;
        try
        {
            try
            {
                if (!Allowed)
                {
                    StopRenderer();
                    RaiseStateChanged();
                    return;
                }

                // Started here and stopped by StopRenderer, so the 5-second tick runs only while
                // the display is allowed.
                managementTimer?.Start();
                AppBarInfo? frame = readFrame();
                taskbarHook ??= new ForegroundWatcher(dispatcher, OnWindowSignal);
                taskbarHook.TrackWindow(frame?.Handle ?? nint.Zero);
                SyncIdentity(frame);
                List<TileSprite> entries = BuildEntries();
                if (entries.Count == 0)
                {
                    Fail(DeviceSettingsHelper.DescribeMode(AppSettings.TrayMultiDeviceSelection));
                    return;
                }

                if (activeGeometry is null)
                {
                    layoutEngine.Invalidate();
                }

                // A frame that is not fully visible cannot be measured, so only the adopted
                // geometry is used.
                if (frame is not { FullyVisible: true })
                {
                    if (!DrawFrame(frame, entries))
                    {
                        Fail(StringTable.bLC());
                    }

                    return;
                }

                if (!layoutEngine.NeedsLayout)
                {
                    DrawFrame(frame, entries);
                    return;
                }

                // Draws the old geometry now so the tiles keep showing during the capture.
                DrawFrame(frame, entries);
                int revision = layoutEngine.Revision;
                // An unfinished capture from an earlier update is reused, and its recorded
                // revision may be older than the current one.
                if (geometryTask is null)
                {
                    geometryTaskRevision = revision;
                    geometryTask = readGeometry();
                }

                int revisionForThisTask = geometryTaskRevision;
                TaskbarState? current;
                try
                {
                    // WaitAsync stops waiting but does not stop the capture; the finally block
                    // keeps an unfinished task in geometryTask for the next update to await again.
                    current = await geometryTask.WaitAsync(TimeSpan.FromMilliseconds(1200));
                }
                catch (TimeoutException)
                {
                    if (!stopped && generation == updateGeneration)
                    {
                        ShowOnScreens(readFrame(), BuildEntries(), StringTable.bLc());
                    }
                    return;
                }
                finally
                {
                    if (geometryTask?.IsCompleted == true)
                    {
                        geometryTask = null;
                    }
                }

                // The await allowed other dispatcher work to run, so stop, generation and access
                // are checked again before using the result.
                if (stopped || generation != updateGeneration)
                {
                    return;
                }

                ExpireTrialIfNeeded();
                if (generation != updateGeneration || !Allowed)
                {
                    return;
                }

                frame = readFrame();
                entries = BuildEntries();
                if (entries.Count == 0)
                {
                    Fail(DeviceSettingsHelper.DescribeMode(AppSettings.TrayMultiDeviceSelection));
                    return;
                }

                // The capture counts as current only if it is valid, fits the live frame in
                // handle, DPI and rectangle, and the live tray and task-list rectangles still
                // equal the captured ones. For example, a tray that moved 20 px during the capture
                // changes the left edge and rejects the capture.
                bool sameGeometry = current is not null
                    && current.Valid
                    && frame is { } visible
                    && visible.FullyVisible
                    && current.Handle == visible.Handle
                    && current.Dpi == visible.Dpi
                    && current.Bounds.Left == visible.Left && current.Bounds.Top == visible.Top
                    && current.Bounds.Width == visible.Width && current.Bounds.Height == visible.Height
                    && BuildSnapshot(current) == (
                        $"{current.TrayHandle}{StringTable.VO()}{current.TrayBounds.Left}{StringTable.VO()}{current.TrayBounds.Width}" +
                        (current.TaskListHandle != nint.Zero
                            ? $"{StringTable.hv()}{current.TaskListHandle}{StringTable.VO()}{current.TaskListBounds.Left}{StringTable.VO()}{current.TaskListBounds.Width}"
                            : StringTable.hx()));

                // A stale capture, a capture from an older revision, or a revision the layout
                // engine refuses leaves the old geometry on screen. An older revision also
                // restarts the settle timer so a new capture follows.
                if (!sameGeometry || revisionForThisTask != revision || !layoutEngine.TryValidate(revision))
                {
                    ShowOnScreens(frame, entries, StringTable.bLc());
                    if (revisionForThisTask != revision)
                    {
                        settleTimer?.Stop();
                        settleTimer?.Start();
                    }

                    return;
                }

                // Adopting also records the snapshot, so the next SyncIdentity does not count the
                // adoption itself as a change.
                activeGeometry = current;
                activeFrame = frame;
                lastIdentitySnapshot = BuildSnapshot(current);
                ShowActive(current!, entries);
            }
            catch (Exception ex)
            {
                Logger.Log($"{StringTable.bLD()}{ex}", StringTable.bLd(), StringTable.bLE(), 374);
                Fail(StringTable.yt());
            }
        }
        finally
        {
            // A refresh that arrived while this update was awaiting is replayed now, unless the
            // controller has stopped.
            updating = false;
            if (pendingUpdate && !stopped)
            {
                pendingUpdate = false;
                ScheduleRefresh();
            }
        }
    }

    /// <summary>
    /// Converts every device to an entry and merges new or renamed devices into the saved
    /// selection, saving it only when something changed. It then returns the selection's available
    /// devices whose battery is known or restricted. Entries are matched by key ignoring case;
    /// entries with blank keys are left out, and for duplicate keys the first entry wins.
    /// </summary>
    private List<TileSprite> BuildEntries()
    {
        HashSet<string> hiddenIds = new(AppSettings.HiddenDeviceIds, StringComparer.OrdinalIgnoreCase);
        List<TileSprite> entries = viewModel.Devices
            .Select(device => ToEntry(device, hiddenIds))
            .ToList();
        DeviceSettings selection = AppSettings.TrayMultiDeviceSelection;
        DeviceRecord[] records = entries.Select(entry => entry.State).ToArray();
        bool changed = DeviceSettingsHelper.MergeDiscovered(selection, records);
        changed |= DeviceSettingsHelper.RefreshNames(selection, records);
        if (changed)
        {
            AppSettings.TrayMultiDeviceSelection = selection;
        }

        Dictionary<string, TileSprite> entriesByKey = entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.State.Key))
            .GroupBy(entry => entry.State.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        return DeviceSettingsHelper.GetAvailableDevices(entries.Select(entry => entry.State), selection)
            .Where(TaskbarLayout.IsBatteryKnownOrRestricted)
            .Select(record => entriesByKey[record.Key])
            .ToList();
    }

    /// <summary>
    /// A device counts as connected when it is not sleeping and its status contains any of three
    /// markers, ignoring case. A restricted battery is recorded as -1. A device is hidden when
    /// either its device id or its user config key is in the hidden set. Only custom icons with a
    /// file name get an icon path.
    /// </summary>
    private static TileSprite ToEntry(DeviceModel device, HashSet<string> hiddenIds)
    {
        string status = device.ConnectionStatus ?? StringTable.hx();
        bool connected = !device.IsSleeping
            && (status.Contains(StringTable.Qx(), StringComparison.OrdinalIgnoreCase)
                || status.Contains(StringTable.QY(), StringComparison.OrdinalIgnoreCase)
                || status.Contains(StringTable.bLB(), StringComparison.OrdinalIgnoreCase));
        DeviceRecord record = new(
            DeviceOrderService.GetOrderKey(device),
            device.DisplayName,
            device.IsBatteryRestricted ? -1 : device.DisplayBatteryLevel,
            device.IsBatteryRestricted,
            connected,
            device.IsPlaceholder,
            hiddenIds.Contains(device.DeviceId ?? StringTable.hx()) || hiddenIds.Contains(device.UserConfigKey ?? StringTable.hx()),
            device.IsHistoricalBattery);
        string? iconPath = device.IconConfig?.IsCustomIcon == true && !string.IsNullOrEmpty(device.IconConfig.CustomIconFileName)
            ? StagedFiles.GetSafeDirectoryPath(device.IconConfig.CustomIconFileName)
            : null;
        return new TileSprite(record, device.DisplayIconGlyph, iconPath);
    }

    /// <summary>
    /// Hides the overlay instead of disposing it, so the next successful render can reuse it. A
    /// pending trial request also completes false and stops the renderer.
    /// </summary>
    private void Fail(string message)
    {
        LayoutDiagnostics.RecordValue(StringTable.ze(), StringTable.zF() + message);
        unavailableMessage = message;
        rasterCache?.Hide();
        if (trialStartRequest is not null)
        {
            CompleteTrialStart(false);
            StopRenderer();
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// The field is cleared before TrySetResult so IsStartingTrial is already false when the result
    /// arrives; TrySetResult ignores a second completion.
    /// </summary>
    private void CompleteTrialStart(bool result)
    {
        TaskCompletionSource<bool>? request = trialStartRequest;
        trialStartRequest = null;
        request?.TrySetResult(result);
        RaiseActivationState();
    }

    // RT-TRAY-MULTI-DEVICE-DISPLAY：停止渲染器以便托盘图标恢复原状。
    private void StopRenderer()
    {
        // Also drops the hook and the adopted geometry, so the next allowed update starts from a
        // fresh capture.
        settleTimer?.Stop();
        taskbarHook?.Dispose();
        taskbarHook = null;
        activeFrame = null;
        activeGeometry = null;
        layoutEngine.Invalidate();
        if (rasterCache is not null)
        {
            LayoutDiagnostics.RecordValue(StringTable.ze(), StringTable.zf());
        }

        rasterCache?.Dispose();
        rasterCache = null;
        managementTimer?.Stop();
        RefreshCountdownTimer();
    }

    private void OnVipStateChanged() => Schedule(ReconcileVipState);

    private void OnAuthStateChanged() => Schedule(ReconcileAuthenticationChange);

    /// <summary>
    /// Moves the work onto the dispatcher and checks stopped again when it runs, because Dispose
    /// may happen in between. Before Start2 there is no dispatcher and the action is dropped.
    /// </summary>
    private void Schedule(Action action)
    {
        if (!stopped)
        {
            _ = dispatcher?.TryEnqueue(() =>
            {
                if (!stopped)
                {
                    action();
                }
            });
        }
    }

    private void Devices_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        Schedule(OnDevicesChanged);

    /// <summary>
    /// Unsubscribes devices that left the collection, then subscribes each new device once. It
    /// moves the icon subscription when a device's IconConfig is a different instance, compared by
    /// reference.
    /// </summary>
    private void SubscribeIcons()
    {
        foreach (DeviceModel removed in observedIcons.Keys.Except(viewModel.Devices).ToArray())
        {
            removed.PropertyChanged -= Device_PropertyChanged;
            if (observedIcons[removed] is { } removedIcon)
            {
                removedIcon.PropertyChanged -= IconConfig_PropertyChanged;
            }

            observedIcons.Remove(removed);
        }

        foreach (DeviceModel device in viewModel.Devices)
        {
            if (!observedIcons.TryGetValue(device, out DeviceIconModel? previousIcon))
            {
                device.PropertyChanged += Device_PropertyChanged;
            }
            else if (ReferenceEquals(previousIcon, device.IconConfig))
            {
                continue;
            }

            if (previousIcon is not null)
            {
                previousIcon.PropertyChanged -= IconConfig_PropertyChanged;
            }

            observedIcons[device] = device.IconConfig;
            if (device.IconConfig is not null)
            {
                device.IconConfig.PropertyChanged += IconConfig_PropertyChanged;
            }
        }
    }

    /// <summary>
    /// Runs on the dispatcher. One property name marks icons dirty and resubscribes the icon
    /// config; a fixed set of names queues a refresh, and any other property is ignored.
    /// </summary>
    private void Device_PropertyChanged(object? sender, PropertyChangedEventArgs e) => Schedule(() =>
    {
        if (e.PropertyName == StringTable.lX())
        {
            iconsDirty = true;
            SubscribeIcons();
        }

        string? name = e.PropertyName;
        if (name is not null
            && (name == StringTable.GetString17()
                || name == StringTable.lx()
                || name == StringTable.GetString26()
                || name == StringTable.lv()
                || name == StringTable.lX()
                || name == StringTable.lw()
                || name == StringTable.GetString14()
                || name == StringTable.bLb()
                || name == StringTable.GetString27()))
        {
            ScheduleRefresh();
        }
    });

    private void IconConfig_PropertyChanged(object? sender, PropertyChangedEventArgs e) =>
        Schedule(MarkIconsDirty);

    /// <summary>
    /// Sets stopped first so queued actions and updates bail out. The trial and renderer are shut
    /// down even if Start2 never ran, but handlers are removed only after a start, since only then
    /// were they added and managementTimer created.
    /// </summary>
    public void Dispose()
    {
        if (stopped)
        {
            return;
        }

        stopped = true;
        _ = Interlocked.Increment(ref updateGeneration);
        trial.Stop();
        trialStartBlock = false;
        CompleteTrialStart(false);
        StopRenderer();
        if (!started)
        {
            return;
        }

        managementTimer!.Tick -= OnManagementTick;
        viewModel.Devices.CollectionChanged -= Devices_CollectionChanged;
        viewModel.ExportPolicyChanged -= ScheduleRefresh;
        AuthService.AuthStateChanged -= OnAuthStateChanged;
        AuthService.VipStateChanged -= OnVipStateChanged;
        AppSettings.TrayMultiDeviceSettingsChanged -= ResetStatusAndRefresh;
        AppSettings.TrayIconSettingsChanged -= ScheduleRefresh;
        ThemeService.OnSystemThemeChanged -= ScheduleRefresh;
        foreach (KeyValuePair<DeviceModel, DeviceIconModel?> observed in observedIcons)
        {
            observed.Key.PropertyChanged -= Device_PropertyChanged;
            if (observed.Value is not null)
            {
                observed.Value.PropertyChanged -= IconConfig_PropertyChanged;
            }
        }

        observedIcons.Clear();
    }

    private void OnSettleTick(DispatcherQueueTimer sender, object args)
    {
        ScheduleRefresh();
    }

    /// <summary>
    /// The timer is one-shot. If it fired before the trial really ended, RefreshCountdownTimer arms
    /// it again with the remaining time.
    /// </summary>
    private void OnTrialEndTick(DispatcherQueueTimer sender, object args)
    {
        incrementalTimer!.Stop();
        ExpireTrialIfNeeded();
        RefreshCountdownTimer();
    }

    private void OnCountdownTick(DispatcherQueueTimer sender, object args)
    {
        ExpireTrialIfNeeded();
        RaiseStateChanged();
    }

    /// <summary>
    /// Clears the queued flag first so a refresh requested during this run can enqueue again. While
    /// an update is awaiting its capture, no second one starts; the refresh is marked pending and
    /// the tiles are redrawn with the adopted geometry, or the renderer stops if access is gone.
    /// </summary>
    private void RunQueuedUpdate()
    {
        _ = Interlocked.Exchange(ref updateQueued, 0);
        if (stopped)
        {
            return;
        }

        if (updating)
        {
            pendingUpdate = true;
            ExpireTrialIfNeeded();
            if (Allowed)
            {
                DrawFrame(readFrame(), BuildEntries());
                return;
            }

            StopRenderer();
            return;
        }

        // Not awaited; UpdateCoreAsync catches its own exceptions.
        _ = UpdateCoreAsync();
    }

    private void OpenSettings()
    {
        EasyBluetooth.App.Current.OpenMultiDeviceSettings(viewModel);
    }

    private void RaiseBatteryDisplayChanged()
    {
        BatteryDisplayChanged?.Invoke();
    }

    /// <summary>
    /// On becoming VIP with a pending request, or when trial.TryEndTrial(true) succeeds, the trial
    /// gives way to the enabled setting and the request completes true. Losing VIP without a trial
    /// stops the display.
    /// </summary>
    private void ReconcileVipState()
    {
        _ = Interlocked.Increment(ref updateGeneration);
        if (AuthService.IsVip && (trialStartRequest is not null || trial.TryEndTrial(true)))
        {
            trial.Stop();
            trialStartBlock = false;
            AppSettings.TrayMultiDeviceDisplayEnabled = true;
            CompleteTrialStart(true);
        }

        if (!AuthService.IsVip && !IsTrial)
        {
            StopRenderer();
            unavailableMessage = StringTable.zb();
        }

        RefreshCountdownTimer();
        ScheduleRefresh();
    }

    // An account change ends the trial of the previous account.
    private void ReconcileAuthenticationChange()
    {
        // Compares with the user id recorded at Start2 or at the previous change.
        if (accountIdentity != AuthService.UserId)
        {
            accountIdentity = AuthService.UserId;
            EndTrial();
        }
    }

    private void OnDevicesChanged()
    {
        SubscribeIcons();
        // The result is discarded; this call is for merging new devices into the saved selection.
        BuildEntries();
        ScheduleRefresh();
    }

    private void MarkIconsDirty()
    {
        // The flag is consumed by the next successful ShowActive, which clears the overlay's image
        // cache.
        iconsDirty = true;
        ScheduleRefresh();
    }
}
