using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using App.Aula;
using App.Controls;
using BatteryProtocol;
using BatteryProviders;
using Core;
using DeviceProfiles;
using Devices;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using EasyBluetooth.ViewModels;
using Localization;
using Microsoft.Extensions.DependencyInjection;
using UsbCapture;
using Windows.Devices.Radios;
using DeviceBatteryReader = App.Controls.DeviceBatteryReader;
using DeviceMatcher = Devices.DeviceMatcher;
using DeviceRegistry = UsbCapture.DeviceRegistry;

namespace BatteryMonitoring;

public sealed partial class BatteryMonitor : IBatteryProviderContext, IDisposable
{
    #region 事件

    private Action? pluginStatesHandler;

    public event Action? PluginStatesChanged
    {
        add
        {
            // Lock-free add: combine onto the snapshot and publish only if no other thread changed
            // the field in between; on a lost race, retry with the value CompareExchange returned.
            Action? current = pluginStatesHandler;
            Action? previous;
            do
            {
                previous = current;
                var combined = (Action?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref pluginStatesHandler, combined, previous);
            } while (current != previous);
        }
        // Same compare-and-swap loop as add, so concurrent subscribe and unsubscribe never drop
        // each other's change.
        remove
        {
            Action? current = pluginStatesHandler;
            Action? previous;
            do
            {
                previous = current;
                var remaining = (Action?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref pluginStatesHandler, remaining, previous);
            } while (current != previous);
        }
    }

    #endregion

    #region 私有字段

    private int disposed;
    private readonly IdleMonitor idlePolicy;
    private readonly IdleGatedRunner idlePolicyGuard;
    private Task? pendingShutdown;
    private bool hasPendingDevice;
    private string? pendingDeviceId;
    private string? cachedDeviceId;
    private string? cachedDisplayName;
    private bool isStarted;
    private const int MaxPollCount = 100;
    private int pendingCount;
    private readonly List<IBatteryProvider> batteryProviders;
    private readonly IdentityRegistry deviceRegistry;
    private string? lastStatus;
    private readonly BatteryHistoryCache batteryHistory;
    private readonly DeviceBatteryReader bluetoothService;
    private readonly AddonEntitlementService addonEntitlement;
    private readonly DeviceRegistry2 pluginPolicies;
    private readonly DeviceRegistry bluetoothOwnership;
    private ConnectionMode connectionMode;

    /// <summary>
    /// The semaphores below start at zero with a maximum of one, so they act as wake-up signals:
    /// extra releases beyond one are not queued.
    /// </summary>
    private readonly SemaphoreSlim connectSignal = new(0, 1);
    private readonly CancellationTokenSource shutdownSource = new();
    private readonly SemaphoreSlim disposeSemaphore = new(1, 1);
    private readonly SemaphoreSlim batterySemaphore = new(0, 1);
    private readonly SemaphoreSlim deviceSemaphore = new(0, 1);
    private readonly object removalLock = new();
    /// <summary>
    /// Keyed case-insensitively so that plugin ids differing only in case share one cancellation
    /// slot and one dedupe timestamp.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> cancelsByKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CancellationTokenSource> cancelsByDevice = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> lastSeenByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first global dedupe window already elapsed, so the first read is never
    /// delayed.
    /// </summary>
    private DateTimeOffset lastGlobalSeen = DateTimeOffset.MinValue;
    private readonly ConcurrentDictionary<string, int> pauseLevels = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, PendingBatteryState> pendingBatteries = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DeviceEntry> deviceStates = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IBatteryProvider> providersById = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<PluginBase> plugins = [];
    private readonly object ioLock = new();
    private readonly List<Radio> radios = [];
    #endregion
    #region 构造函数

    public BatteryMonitor(DeviceBatteryReader bluetoothService, BatteryHistoryCache historyService, AddonEntitlementService addonEntitlement, IdleMonitor idlePolicy, DeviceRegistry2 pluginPolicies, DeviceRegistry bluetoothOwnership)
    {
        this.pluginPolicies = pluginPolicies;
        this.bluetoothOwnership = bluetoothOwnership;
        this.idlePolicy = idlePolicy;
        this.idlePolicyGuard = new IdleGatedRunner(idlePolicy);
        this.batteryHistory = historyService;
        this.bluetoothService = bluetoothService;
        this.addonEntitlement = addonEntitlement;
        // The registry persists under the app data folder and uses DeviceMatcher to reject entries
        // that belong to a different device.
        var registryPath = Logger.GetAppDataPath("nativeBluetooth");
        deviceRegistry = new IdentityRegistry(new DeviceEntryStore(() => File.Exists(registryPath) ? File.ReadAllText(registryPath) : string.Empty, value => File.WriteAllText(registryPath, value)), DeviceMatcher.IsMismatchedDevice);
        deviceRegistry.Diagnostic = value => Logger.Log(value);
        batteryProviders = [];

        // Registrations inside "#if PROTOCOL_UNAVAILABLE" are left out of the build: their providers
        // need protocol values that the source tree does not hold, or are not in it (README, "Parts left out").
        RegisterPlugin(new Plugins.HeadsetPlugin());
        RegisterPlugin(new Plugins2.Plugin());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new global::App.Audeze.AudezePlugin());
#endif
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new Battery.Plugins.BatteryPlugin());
#endif
        RegisterPlugin(new BatteryProviders2.BatteryPlugin());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new Plugins.BatteryPlugin2());
#endif
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new global::App.Battery.DongleBatteryPlugin());
#endif
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new BatteryPlugins.BatteryPlugin3());
#endif
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new BatteryPlugins.BatteryPlugin());
#endif
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new HidBatteryProviders.BatteryPlugin4());
#endif
        RegisterPlugin(new global::App.Aula.HidTransport.BatteryPlugin());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new HidBattery.BatteryPlugin());
#endif
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new HidBatteryProviders.BatteryPlugin3());
#endif
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new Plugins.BatteryPlugin());
#endif
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new Battery.Plugins.BatteryPlugin2());
#endif
        RegisterPlugin(new HidBattery.EvoworksBatteryPlugin());
        RegisterPlugin(new BatteryProviders2.HidBatteryPlugin());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new HidBattery.DellPlugin());
#endif
        RegisterPlugin(new HidBatteryProviders.BatteryPlugin5());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new BatteryPlugins.BatteryPlugin4());
#endif
        RegisterPlugin(new BatteryPlugins.BatteryPlugin5());
        RegisterPlugin(new HidBatteryProviders.BatteryPlugin());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new Battery.Plugins.BatteryPlugin3());
#endif
        RegisterPlugin(new Battery.Plugins.Hs98tPlugin());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new BatteryPlugins.LogitechAstroA50Plugin());
#endif
        RegisterPlugin(new HidBatteryProviders.HidBatteryPlugin());
        RegisterPlugin(new Battery.Plugins.IkbcPlugin());
        RegisterPlugin(new BatteryProviders2.BatteryPlugin4());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new BluetoothPlugins.BluetoothPlugin());
#endif
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new global::App.Aula.HidTransport.BatteryPlugin3());
#endif
        RegisterPlugin(new HidBattery.DarmoSharkPlugin());
        RegisterPlugin(new HidBattery.BatteryProviderFactory());
        RegisterPlugin(new global::App.Battery.BatteryPlugin());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new Plugins.BatteryPlugin3());
#endif
        RegisterPlugin(new Plugins3.JblPlugin());
        RegisterPlugin(new Plugins3.BatteryPlugin());
        RegisterPlugin(new Plugins3.InphicBatteryPlugin());
        RegisterPlugin(new HidBatteryProviders.BatteryProviderPlugin());
        RegisterPlugin(new Plugins3.MousePlugin());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new HidBattery.BatteryPlugin2());
#endif
        RegisterPlugin(new Plugins3.BatteryPlugin2());
        RegisterPlugin(new Plugins3.BatteryPlugin3());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new BatteryProviders2.GameSirPlugin());
#endif
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new HidBattery.BatteryPlugin3());
#endif
        RegisterPlugin(new BatteryProviders2.BatteryPlugin3());
        RegisterPlugin(new BatteryPlugins.MaonoPd200wPlugin());
        RegisterPlugin(new Plugins.DevicePlugin());
        RegisterPlugin(new BatteryProviders2.ControllerPlugin());
        RegisterPlugin(new HidBatteryProviders.PluginHolder());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new global::App.Audeze.BatteryPlugin());
#endif
        RegisterPlugin(new Plugins3.BatteryPlugin4());
        RegisterPlugin(new BatteryProviders2.BatteryPlugin2());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new Plugins3.LamzuPlugin());
#endif
        RegisterPlugin(new HidBatteryProviders.BatteryPlugin6());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new global::App.Audeze.AudezePlugin2());
#endif
        RegisterPlugin(new Plugins.ScyroxV6Plugin());
        RegisterPlugin(new global::App.Aula.HidTransport.CoolerMasterPlugin());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new global::App.Audeze.Agm535RPlugin());
#endif
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new BatteryPlugins.Rainbow2ProPlugin());
#endif
        RegisterPlugin(new HidBatteryProviders.WeikavBatteryPlugin());
        RegisterPlugin(new BluetoothPlugins.BatteryPlugin());
        RegisterPlugin(new HidBattery.DradetecPlugin());
        RegisterPlugin(new HidBatteryProviders.WobBatteryPlugin());
        RegisterPlugin(new global::App.Aula.HidTransport.GamepadPlugin());
        RegisterPlugin(new Plugins.BurstProAirPlugin());
        RegisterPlugin(new Battery.Plugins.DeviceBatteryPlugin());
        RegisterPlugin(new Plugins3.BatteryPluginFactory());
        RegisterPlugin(new global::App.Aula.HidTransport.BatteryPlugin2());
        RegisterPlugin(new HidBatteryProviders.BluetoothBatteryPlugin());
        RegisterPlugin(new HidBattery.KeyboardPlugin());
        RegisterPlugin(new global::App.Aula.HidTransport.HeadsetPlugin());
        RegisterPlugin(new HidBatteryProviders.BatteryPlugin2());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new BatteryPlugins.BatteryPlugin2());
#endif
        RegisterPlugin(new global::App.Aula.HidTransport.BoseQuietComfortPlugin());
        RegisterPlugin(new Plugins3.BluetoothPlugin());
        RegisterPlugin(new Battery.Plugins.GravastarPlugin());
#if PROTOCOL_UNAVAILABLE
        RegisterPlugin(new Plugins3.KeychronPlugin());
#endif
        // Goes last and resolves to the DeviceBatteryReader overload, which adds the Bluetooth
        // providers unconditionally, outside the purchase and settings filter.
        RegisterPlugin(bluetoothService);
    }

    /// <summary>
    /// Every plugin is recorded in the policy registry and the catalog, enabled or not, so the
    /// settings UI can list hidden ones; only enabled plugins get a provider.
    /// </summary>
    private void RegisterPlugin(PluginBase plugin)
    {
        pluginPolicies.AddDevice(plugin.Metadata);
        plugins.Add(plugin);
        var purchaseRequired = plugin.Metadata.IsAddonRequired;
        var globallyAllowed = !purchaseRequired;
        var purchased = DeviceRegistry2.PassesAddonRequirement(plugin.Metadata, addonEntitlement.IsPurchased);
        // The per-plugin setting defaults to on only when no add-on is required, so paid plugins
        // stay off until the user enables them, and the add-on filter still applies.
        plugin.IsEnabled = DeviceRegistry2.PassesAddonFilter(plugin.Metadata, addonEntitlement.IsPurchased, AppSettings.GetPrefixedBool(plugin.Metadata.Id, globallyAllowed));
        if (plugin.IsEnabled)
        {
            var readerProvider = plugin.CreateBatteryProvider();
            batteryProviders.Add(readerProvider);
            // A later plugin with the same id replaces the earlier mapping while both providers
            // stay in batteryProviders.
            providersById[plugin.Metadata.Id] = readerProvider;
            Logger.Log($"已注册插件：{plugin.Metadata.BrandName}（{plugin.Metadata.Version}");
            return;
        }
        Logger.Log($"已隐藏插件：{plugin.Metadata.BrandName}");
    }

    public bool IsAddonRequired(string? pluginId)
    {
        // Null or blank ids count as free.
        if (string.IsNullOrWhiteSpace(pluginId)) return false;
        var provider = plugins.FirstOrDefault(value => string.Equals(value.Metadata.Id, pluginId, StringComparison.OrdinalIgnoreCase));
        return provider?.Metadata.IsAddonRequired == true;
    }

    /// <summary>
    /// Returns a copy so callers can enumerate while plugins is mutated.
    /// </summary>
    public IReadOnlyList<PluginBase> GetPluginCatalog() => plugins.ToList();

    /// <summary>
    /// Subscriber exceptions are swallowed so a faulty UI handler cannot break plugin state
    /// changes.
    /// </summary>
    private void SafeInvokePluginStatesChanged()
    {
        try
        {
            pluginStatesHandler?.Invoke();
        }
        catch
        {
        }
    }

    private bool TryGetPluginSource(string pluginId, out DeviceSource source)
    {
        return pluginPolicies.TryGetSource(pluginId, out source);
    }

    private static void RemoveDevicesBySource(MainWindowViewModel viewModel, DeviceSource source)
    {
        try
        {
            // Covers both visible and hidden lists; ids are collected first because removing while
            // enumerating the collections would invalidate the enumeration.
            var deviceIds = viewModel.Devices.Concat(viewModel.HiddenDevices)
                .Where(device => device.Source == source)
                .Select(device => device.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var deviceId in deviceIds)
                viewModel.RemoveDeviceById(deviceId);
        }
        catch
        {
        }
    }

    private void RegisterPlugin(DeviceBatteryReader bluetoothService)
    {
        batteryProviders.Add(new XboxBatteryProvider(bluetoothService));
        batteryProviders.Add(new BluetoothBatteryProvider2());
        batteryProviders.Add(new BatteryProvider(bluetoothService));
        batteryProviders.Add(new BluetoothBatteryProvider());
    }

    /// <summary>
    /// True when plugin metadata asks for system Bluetooth, or for the built-in Bluetooth provider
    /// types, which have no plugin entry.
    /// </summary>
    private bool RequiresSystemBluetooth(IBatteryProvider provider)
    {
        if (TryGetPlugin(provider, out var plugin) && plugin.Metadata.RequiresSystemBluetooth)
            return true;
        return provider is PrimaryBatteryProvider or BluetoothBatteryProvider2 or BatteryProvider or BluetoothBatteryProvider;
    }

    /// <summary>
    /// 启动统一的蓝牙监听服务。
    /// </summary>
    public void Start()
    {
        // Not thread-safe: two concurrent calls can both pass this check.
        if (isStarted) return;
        isStarted = true;
        StartWatchers(shutdownSource.Token);
        // Only the monitor loop task is kept; the other loops are fire-and-forget and end through
        // shutdownSource.
        pendingShutdown = Task.Run(RunMonitorLoopAsync, shutdownSource.Token);
        _ = Task.Run(RunScanLoopAsync, shutdownSource.Token);
        _ = Task.Run(RunPeriodicCheckAsync, shutdownSource.Token);
        Logger.Log($"[系统] 启动蓝牙监听 Runtime 1×{MaxPollCount}ms");
        _ = Task.Run(StartMonitoringAsync, shutdownSource.Token);
    }

    public void RequestSingleDeviceRefresh(string deviceId, string? pluginId)
    {
        // The idle check runs before any argument checks, so a paused device is dropped silently
        // without logging.
        if (!idlePolicy.CanProceed(deviceId))
            return;
        if (string.IsNullOrWhiteSpace(pluginId)) return;
        // Normalizes the id, e.g. " Foo " becomes "foo", so repeated refreshes of one plugin hit
        // the same cancelsByKey slot.
        var pluginKey = pluginId.Trim().ToLowerInvariant();
        var deviceName = string.IsNullOrWhiteSpace(deviceId) ? StringTable.DefaultDeviceLabel() : deviceId.Trim();
        if (DeviceProtocol4.IsAuthorized(pluginKey))
        {
            Logger.Log(StringTable.RefreshSkippedAuthorized() + pluginKey + StringTable.DeviceLogSeparator() + deviceName);
            return;
        }
        if (SuppressionGate.IsSuppressedFor(pluginKey))
        {
            Logger.Log(StringTable.RefreshSkippedSuppressed() + pluginKey + StringTable.DeviceLogSeparator() + deviceName);
            return;
        }

        CancellationTokenSource cts;
        lock (removalLock)
        {
            // Checked under the lock so no new token source is created after shutdown or dispose
            // has started.
            if (!isStarted || shutdownSource.IsCancellationRequested || disposed != 0) return;
            if (cancelsByKey.TryGetValue(pluginKey, out var existing))
            {
                // A newer refresh of the same plugin cancels the in-flight one; only the latest
                // request runs.
                existing.Cancel();
                existing.Dispose();
            }
            cts = CancellationTokenSource.CreateLinkedTokenSource(shutdownSource.Token);
            cancelsByKey[pluginKey] = cts;
        }
        // The pause version is captured now so the read can tell whether an idle pause happened
        // before it ran.
        var version = idlePolicy.PauseVersion;
        _ = Task.Run(async () => await ReadOnePluginAsync(deviceName, pluginKey, cts, version));
    }

    /// <summary>
    /// Reverse lookup by reference identity; the Bluetooth providers added without a plugin fall
    /// through to false.
    /// </summary>
    private bool TryGetPlugin(IBatteryProvider provider, [NotNullWhen(true)] out PluginBase? plugin)
    {
        foreach (var entry in providersById)
        {
            if (ReferenceEquals(entry.Value, provider))
            {
                plugin = plugins.First(value => string.Equals(value.Metadata.Id, entry.Key, StringComparison.OrdinalIgnoreCase));
                return true;
            }
        }
        plugin = null;
        return false;
    }

    /// <summary>
    /// Reads are spaced per plugin and globally; at most one read is in flight, and one more
    /// request can wait behind it.
    /// </summary>
    private void QueueDeviceRead(string deviceId, string pluginId)
    {
        if (!idlePolicy.CanProceed(deviceId))
            return;
        if (DeviceProtocol4.IsAuthorized(pluginId))
        {
            Logger.Log(StringTable.ReadSkippedAuthorized() + pluginId + StringTable.DeviceLogSeparator() + deviceId);
            return;
        }
        if (SuppressionGate.IsSuppressedFor(pluginId))
        {
            Logger.Log(StringTable.ReadSkippedSuppressed() + pluginId + StringTable.DeviceLogSeparator() + deviceId);
            return;
        }
        lock (removalLock)
        {
            if (shutdownSource.IsCancellationRequested || disposed != 0) return;
            var now = DateTimeOffset.UtcNow;
            // Computed and applied under removalLock so the timestamps and the pending flag change
            // atomically with the decision.
            var delay = GetRemainingDedupeDelay(pluginId, now);
            if (delay > TimeSpan.Zero)
            {
                ScheduleDelayedRead(deviceId, pluginId, delay);
                Logger.Log($"{StringTable.ReadDeferredPrefix()}{pluginId}{StringTable.DeviceLogSeparator()}{deviceId}{StringTable.ReadDeferredDelay()}{(int)delay.TotalMilliseconds}");
                return;
            }
            if (hasPendingDevice)
            {
                // A second request for the plugin already being read is dropped.
                if (string.Equals(pendingDeviceId, pluginId, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log($"{StringTable.ReadAlreadyPendingPrefix()}{pluginId}{StringTable.DeviceLogSeparator()}{deviceId}{StringTable.ReadAlreadyPendingSuffix()}");
                    return;
                }
                // Only the latest waiting request is kept; an earlier waiting one is overwritten.
                // Note the display name slot holds the plugin id.
                cachedDeviceId = deviceId;
                cachedDisplayName = pluginId;
                Logger.Log(StringTable.ReadQueuedBehindPending() + pluginId + StringTable.DeviceLogSeparator() + deviceId);
                return;
            }
            StartDeviceRead(deviceId, pluginId, now);
        }
    }

    /// <summary>
    /// Caller must hold removalLock; it marks the read pending and stamps both dedupe clocks before
    /// starting it.
    /// </summary>
    private void StartDeviceRead(string deviceId, string pluginId, DateTimeOffset now)
    {
        hasPendingDevice = true;
        pendingDeviceId = pluginId;
        lastGlobalSeen = now;
        lastSeenByKey[pluginId] = now;
        var generation = idlePolicy.PauseVersion;
        _ = Task.Run(() => ProcessPendingDevicesAsync(deviceId, pluginId, generation));
    }

    private static bool IsMarkedDevice(string deviceId)
    {
        return deviceId.Contains(StringTable.DeviceMarker(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the longer of the per-plugin and global remaining waits, never negative. Example:
    /// with a 5 s window and a read 2 s ago the result is 3 s; after 6 s it is zero.
    /// </summary>
    private TimeSpan GetRemainingDedupeDelay(string pluginId, DateTimeOffset now)
    {
        var delay = TimeSpan.Zero;
        if (lastSeenByKey.TryGetValue(pluginId, out var lastSeen))
        {
            var remaining = ConnectTimeout - (now - lastSeen);
            if (remaining > delay)
                delay = remaining;
        }
        var globalRemaining = GlobalDedupeWindow - (now - lastGlobalSeen);
        if (globalRemaining > delay)
            delay = globalRemaining;
        return delay;
    }

    /// <summary>
    /// Completes once the UI dispatcher has drained work queued before it; without a window, or if
    /// enqueueing fails, it completes at once instead of hanging.
    /// </summary>
    private static Task WaitForDispatcherAsync()
    {
        try
        {
            var deviceQueue = EasyBluetooth.App.MainWindow?.DispatcherQueue;
            if (deviceQueue is null)
                return Task.CompletedTask;
            // Continuations run asynchronously so awaiting code never resumes inline on the UI
            // thread.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!deviceQueue.TryEnqueue(() => completion.TrySetResult(true)))
                return Task.CompletedTask;
            return completion.Task;
        }
        catch
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Runs the reset on the UI thread when a window exists, otherwise inline; any failure yields a
    /// completed task so callers never fault.
    /// </summary>
    private Task ResetBatteryReadFlagsAsync()
    {
        try
        {
            var mainWindowViewModel = EasyBluetooth.App.Current.Services.GetService(typeof(MainWindowViewModel)) as MainWindowViewModel;
            if (mainWindowViewModel is null)
                return Task.CompletedTask;

            var deviceQueue = EasyBluetooth.App.MainWindow?.DispatcherQueue;
            if (deviceQueue is null)
            {
                mainWindowViewModel.ResetBatteryReadFlags();
                return Task.CompletedTask;
            }

            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!deviceQueue.TryEnqueue(() =>
                {
                    mainWindowViewModel.ResetBatteryReadFlags();
                    completion.TrySetResult(true);
                }))
                return Task.CompletedTask;
            return completion.Task;
        }
        catch
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// True only when a level is stored for the device and it equals the given value; unknown
    /// devices give false.
    /// </summary>
    public bool TryUpdateLevel(string deviceId, int level)
    {
        if (string.IsNullOrEmpty(deviceId))
            return false;
        return pauseLevels.TryGetValue(deviceId, out var current) && current == level;
    }

    public void NotifyBatteryLevel(string deviceId, int level)
    {
        if (string.IsNullOrEmpty(deviceId))
            return;
        // Last write wins; the level simply overwrites any previous one.
        pauseLevels.AddOrUpdate(deviceId, level, (_, _) => level);
    }

    /// <summary>
    /// Returns a snapshot; concurrent updates during enumeration may or may not be included.
    /// </summary>
    public IReadOnlySet<string> GetDeviceIdsByState(int level)
    {
        var deviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in pauseLevels)
        {
            if (entry.Value == level)
                deviceIds.Add(entry.Key);
        }
        return deviceIds;
    }

    public void RemoveDevice(string deviceId)
    {
        if (string.IsNullOrEmpty(deviceId))
            return;

        // The fast read is cancelled and the monitor's entry dropped before the UI removal so a
        // late result cannot bring the device back.
        ForgetDevice(deviceId);
        try
        {
            var mainWindowViewModel = Services.GetService<MainWindowViewModel>();
            if (mainWindowViewModel is null)
                return;

            var deviceQueue = EasyBluetooth.App.MainWindow?.DispatcherQueue;
            if (deviceQueue is null)
            {
                mainWindowViewModel.RemoveDeviceById(deviceId);
                return;
            }

            // Removal is marshalled to the UI thread because the view model collections are bound
            // there.
            deviceQueue.TryEnqueue(() => mainWindowViewModel.RemoveDeviceById(deviceId));
        }
        catch
        {
            // 非 GUI 运行或 ServiceProvider 未初始化，忽略
        }
    }

    /// <summary>
    /// Moves a device from its old identity to a new one. Same or blank ids are ignored, and the
    /// plugin must still be allowed.
    /// </summary>
    public void MigrateDeviceIdentity(string deviceId, string previousIdentity, DeviceSource source, string? pluginId = null)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(previousIdentity) ||
            string.Equals(deviceId, previousIdentity, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (!IsPluginAllowed(previousIdentity, source)) return;
        // The ownership revision is taken before the work is queued; the queued step gives up if
        // ownership changed in between.
        var ownershipVersion = bluetoothOwnership.GetMaxRevision(previousIdentity);
        OnDeviceAdded(deviceId, previousIdentity, source);
        try
        {
            var mainWindowViewModel = Services.GetService<MainWindowViewModel>();
            if (mainWindowViewModel is null) return;
            var deviceQueue = EasyBluetooth.App.MainWindow?.DispatcherQueue;
            if (deviceQueue is null)
            {
                if (!IsPluginAllowed(previousIdentity, source)) return;
                mainWindowViewModel.MigrateDeviceIdentity(deviceId, previousIdentity, source, pluginId);
                return;
            }
            deviceQueue.TryEnqueue(() =>
            {
                if (bluetoothOwnership.GetMaxRevision(previousIdentity) != ownershipVersion) return;
                // Allowance is checked again at dispatch time, since the plugin can be disabled
                // while the work waits in the queue.
                if (!IsPluginAllowed(previousIdentity, source)) return;
                mainWindowViewModel.MigrateDeviceIdentity(deviceId, previousIdentity, source, pluginId);
            });
        }
        catch
        {
            // 非 GUI 运行或 ServiceProvider 未初始化，忽略
        }
    }

    #endregion
}
