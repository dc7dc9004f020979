/*
 * Sets up the WinUI application. It builds a dependency-injection container and installs global
 * handlers that log exceptions and, where the API allows, keep the app running. It then creates
 * the main window hidden, sized from saved settings or defaults, and starts background services
 * resolved from that container. Window references, service references and one-shot flags are kept
 * in instance fields, and the static MainWindow mirrors mainAppWindow. The constructor must finish
 * building serviceProvider before any helper resolves a service, and ShowMainWindow must run
 * before ActivateMainWindow or ShowUserNotice do anything, because both return early while
 * mainAppWindow is null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.Extensions.DependencyInjection;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Updates;
using EasyBluetooth.ViewModels;
using App.Controls;
using App.Interop;
using App.Taskbar;
using App.Battery;
using App.Battery.Protocol;
using BatteryMonitoring;
using BatteryProviders;
using BluetoothPlugins;
using Core;
using DeviceProfiles;
using Localization;
using Localization2;
using Plugins;
using UsbCapture;
using BatteryMonitor = BatteryMonitoring.BatteryMonitor;
using DeviceBatteryReader = App.Controls.DeviceBatteryReader;
using DeviceSession = DeviceProfiles.DeviceSession;

namespace EasyBluetooth
{
    public partial class App : Application
    {
        /// <summary>
        /// Created lazily on the first read of PluginGuide, so it stays null until the guide is
        /// first needed.
        /// </summary>
        private PluginGuideController? pluginGuide;
        /// <summary>
        /// Set by ShowUserNotice and passed to GuideSession.CanApplyChange through
        /// CanOfferPluginGuide.
        /// </summary>
        private bool userNoticeShown;
        /// <summary>
        /// Set by ShowPluginGuide; it is the last input to CanOfferPluginGuide.
        /// </summary>
        private bool pluginGuideRequested;
        /// <summary>
        /// Static so that code without an App instance can reach the window through MainWindow.
        /// ShowMainWindow points it at mainAppWindow.
        /// </summary>
        private static Microsoft.UI.Xaml.Window? mainWindow;
        /// <summary>
        /// The single main window instance. Once it is set, later ShowMainWindow calls reuse it
        /// instead of building a new one.
        /// </summary>
        private Microsoft.UI.Xaml.Window? mainAppWindow;
        private Microsoft.UI.Xaml.Window? purchaseWindow;
        private PurchaseViewModel? purchaseViewModel;
        private Microsoft.UI.Xaml.Window? marketplaceWindow;
        private EasyBluetooth.Views.DeviceControlWindow? deviceControlWindow;
        private EasyBluetooth.Views.UsbCaptureHelperWindow? usbCaptureHelperWindow;
        private EasyBluetooth.Views.BluetoothCaptureHelperWindow? bluetoothCaptureHelperWindow;
        private EasyBluetooth.Views.ExternalDisplaySettingsWindow? externalDisplaySettingsWindow;
        private EasyBluetooth.Views.UnifiedApiSettingsWindow? unifiedApiSettingsWindow;
        private WidgetWindow? widgetWindow;
        private bool isBatchUpdating;
        private int backgroundRequestCount;
        private bool devicesHooked;
        private bool isSplitting;
        private CancellationTokenSource? splitCancellation;
        private EasyBluetooth.Views.SettingsWindow? settingsWindow;
        private EasyBluetooth.Views.AboutWindow? aboutWindow;
        private Microsoft.UI.Xaml.Window? feedbackWindow;
        private Microsoft.UI.Xaml.Window? loginWindow;
        private EasyBluetooth.Views.ReferralCenterWindow? referralCenterWindow;
        private bool servicesStarted;
        private bool deviceListLoaded;
        private bool telemetryStarted;
        private bool startupCompleted;
        private bool entitlementRefreshed;
        private bool eventsSubscribed;
        /// <summary>
        /// ORed with AppSettings.LaunchMinimized when CanOfferPluginGuide is evaluated, so either
        /// source counts as a minimized launch.
        /// </summary>
        private bool launchedMinimized;
        private BatteryMonitor? batteryMonitor;
        private UnifiedApiServer? unifiedApiServer;
        private OsdStatusMonitor? osdStatusMonitor;
        private SnapshotPoller? snapshotPoller;
        private GameBarPipeHost? gameBarPipeHost;
        private LightingKeepAlive? lightingKeepAlive;
        private HotkeyManager? hotkeyManager;
        private HudPresenter? hudPresenter;
        private DisplayStateMonitor? displayStateMonitor;
        private CancellationTokenSource? entitlementCancellation;
        private Task? entitlementTask;
        private CancellationTokenSource? devicesCancellation;
        private Task? devicesTask;
        private CancellationTokenSource? activationCancellation;
        private Task? activationTask;
        /// <summary>
        /// Readonly, so it can only be assigned in the constructor. Every service lookup in this
        /// class goes through it.
        /// </summary>
        private readonly IServiceProvider serviceProvider;

        /// <summary>
        /// The ??= operator creates the controller on first access with this App as its argument,
        /// then returns the same instance on every later access.
        /// </summary>
        internal PluginGuideController PluginGuide => pluginGuide ??= new PluginGuideController(this);

        /// <summary>
        /// The decision is delegated entirely to GuideSession.CanApplyChange. It receives startup
        /// completion, whether the notice was shown, whether a dialog is showing, the combined
        /// minimized flag and whether the guide was requested.
        /// </summary>
        internal bool CanOfferPluginGuide =>
            GuideSession.CanApplyChange(
                startupCompleted,
                userNoticeShown,
                DialogGate.IsShowing,
                launchedMinimized || AppSettings.LaunchMinimized,
                pluginGuideRequested);

        /// <summary>
        /// The request flag is set before polling starts, so any CanOfferPluginGuide check made
        /// while polling already sees the request.
        /// </summary>
        internal void ShowPluginGuide()
        {
            pluginGuideRequested = true;
            PluginGuide.StartPollingIfNeeded();
        }

        /// <summary>
        /// Readable by any code but assignable only inside App; ShowMainWindow is where it is set.
        /// </summary>
        public static Microsoft.UI.Xaml.Window? MainWindow
        {
            get => mainWindow;
            private set => mainWindow = value;
        }

        public IServiceProvider Services => serviceProvider;
        /// <summary>
        /// Casts Application.Current, so it is only valid when the running application object is
        /// this App class.
        /// </summary>
        public static App Current => (App)Application.Current;

        /// <summary>
        /// Exposes entitlementRefreshed read-only, so callers can check the startup refresh state
        /// but cannot change it.
        /// </summary>
        public bool StartupEntitlementRefreshCompleted => entitlementRefreshed;

        /// <summary>
        /// These device-keyed collections use OrdinalIgnoreCase, so keys such as "ABC" and "abc"
        /// refer to the same entry.
        /// </summary>
        private readonly Dictionary<string, WidgetWindow> activeWidgets = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WidgetWindow> hiddenDeviceWindows = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WidgetWindow> stoppedWidgets = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CancellationTokenSource> pendingCancellations = new Dictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> handledDeviceIds = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at DateTimeOffset.MinValue, the earliest representable time, so it compares as
        /// older than any real timestamp.
        /// </summary>
        private DateTimeOffset lastRefreshTime = DateTimeOffset.MinValue;
        private string appIdentifier = StringTable.StringAt599();
        /// <summary>
        /// A count of 1 with a maximum of 1 makes each semaphore admit one holder at a time, and
        /// WaitAsync lets async code wait on it without blocking a thread.
        /// </summary>
        private readonly SemaphoreSlim startupLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim refreshLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The order matters here: the language is initialized first, then XAML components are
        /// loaded, then the container is built, and only then are the exception handlers installed.
        /// Any exception thrown by the earlier steps therefore reaches none of these handlers.
        /// </summary>
        public App()
        {
            Localizer.InitializeLanguage();
            this.InitializeComponent();
            serviceProvider = BuildServiceProvider();
            ConfigureExceptionHandlers();
        }

        /// <summary>
        /// Installs five handlers: the XAML UnhandledException, the TaskScheduler
        /// UnobservedTaskException, the AppDomain UnhandledException, binding failures and
        /// resource-lookup failures. Each one only writes to the Logger.
        /// </summary>
        private void ConfigureExceptionHandlers()
        {
            this.UnhandledException += (sender, e) =>
            {
                // The null-conditional operator keeps the logging call from throwing when
                // e.Exception is null; a null message is passed through instead.
                Logger.LogException(e.Exception?.Message, e.Exception, nameof(App), nameof(App), 321);

                // If it's not already handled, stop things from crashing the app
                e.Handled = true;
            };

            // Provide handling for exceptions that escape to the TaskScheduler layer (async/background).
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                Logger.LogException("TaskScheduler.UnobservedTaskException: " + (e.Exception?.Message ?? "null"),
                    e.Exception, nameof(App), nameof(App), 137);
                // Marks the task exception as observed once it has been logged, so the runtime
                // treats it as handled.
                e.SetObserved();
            };

            // This event cannot prevent process termination, so the handler only logs. The
            // try/catch keeps a logging failure from throwing inside the handler. If
            // ExceptionObject is not an Exception, the as-cast passes null, but its ToString text
            // is still logged.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try
                {
                    Logger.LogException("AppDomain.UnhandledException: " + (e.ExceptionObject?.ToString() ?? "null"),
                        e.ExceptionObject as Exception, nameof(App), nameof(App), 147);
                }
                catch { }
            };

            // Log important XAML binding/resource failures to help debugging
            try
            {
                // Attaching to DebugSettings is wrapped in try/catch, so if that access throws,
                // the hook is skipped and startup continues.
                this.DebugSettings.BindingFailed += (s, args) =>
                {
                    try
                    {
                        var msg = $"MainWindowPage Binding Failed - Message: {args.Message}";
                        Logger.Log(msg, nameof(App), nameof(App), 157);
                    }
                    catch { }
                };
            }
            catch { }

            // Same guarded pattern as the binding hook, here for failed resource-key lookups.
            try
            {
                this.DebugSettings.XamlResourceReferenceFailed += (s, args) =>
                {
                    try
                    {
                        var msg = $"MainWindowPage ResourceKey lookup failed: {args.Message}";
                        Logger.Log(msg, nameof(App), nameof(App), 167);
                    }
                    catch { }
                };
            }
            catch { }

            // Logged only after every handler is attached.
            Logger.Log("Logger initialized", nameof(App), nameof(App), 161);
        }

        /// <summary>
        /// Most registrations are singletons, so every GetRequiredService call returns the same
        /// instance. The three view models registered with AddTransient get a new instance per
        /// resolution.
        /// </summary>
        private static IServiceProvider BuildServiceProvider()
        {
            var services = new ServiceCollection();
            services.AddSingleton<BackendClient>();
            services.AddSingleton<AddonEntitlementService>();
            services.AddSingleton<EntitlementCache>();
            services.AddSingleton<StoreLicenseChecker>();
            services.AddSingleton<MembershipProvider>();
            services.AddSingleton<StorePurchaseService>();
            services.AddSingleton<EntitlementManager>();
            services.AddTransient<ReferralCenterViewModel>();
            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<DeviceBatteryReader>();
            services.AddSingleton<DeviceRegistry2>();
            services.AddSingleton<DeviceRegistry>();
            services.AddSingleton<DeviceModelCatalog>();
            services.AddSingleton<DeviceConfigManager>();
            services.AddSingleton<ProfileStorage>();
            services.AddSingleton<DeviceControlService>();
            services.AddSingleton<CobraCommandService>();
            // Uses the factory delegate from LightingControllerFactory.Instance, which the
            // container calls once on first resolution.
            services.AddSingleton<LightingController>(LightingControllerFactory.Instance.CreateLightingController);
            services.AddSingleton<DeviceSession>();
            services.AddSingleton<LightingKeepAlive>();
            services.AddSingleton<HudPresenter>();
            // Both lines register HotkeyActionBase. Resolving IEnumerable<HotkeyActionBase> yields
            // both implementations, while resolving a single HotkeyActionBase returns the last
            // registration, DpiStageCycler.
            services.AddSingleton<HotkeyActionBase, DpiCycleCommand>();
            services.AddSingleton<HotkeyActionBase, DpiStageCycler>();
            services.AddSingleton<HotkeyManager>();
            services.AddSingleton<BatteryHistoryCache>();
            services.AddSingleton<BatteryEstimator>();
            services.AddSingleton<DeviceNotifier>();
            services.AddSingleton<NotificationService>();
            services.AddTransient<DeviceDetailsViewModel>();
            // Requests for IPortReader are served by a DeviceSyncService singleton.
            services.AddSingleton<IPortReader, DeviceSyncService>();
            // IdleMonitor is produced by DeviceSyncService.CreateIdleMonitor, which the container
            // calls with the provider on first resolution.
            services.AddSingleton<IdleMonitor>(DeviceSyncService.CreateIdleMonitor);
            services.AddSingleton<BatteryMonitor>();
            services.AddSingleton<UnifiedApiSnapshotBuilder>();
            services.AddSingleton<GameBarPipeHost>();
            services.AddSingleton<UnifiedApiServer>();
            services.AddSingleton<OsdStatusMonitor>();
            services.AddSingleton<SnapshotPoller>();
            services.AddSingleton<TrayController>();
            services.AddSingleton<FeedbackService>();
            services.AddTransient<FeedbackViewModel>();
            services.AddSingleton<UpdateConfigurationService>();
            services.AddSingleton<CloudChangelogService>();
            services.AddSingleton<UpdateNotesStateService>();
            services.AddSingleton<AnnouncementRepository>();
            services.AddSingleton<UpdateManagerService>();

            return services.BuildServiceProvider();
        }

        /// <summary>
        /// A second call only re-points MainWindow at the existing window and returns. The monitor
        /// creation, theme, font, device hook and sizing below therefore run once per window
        /// instance.
        /// </summary>
        private void ShowMainWindow()
        {
            if (mainAppWindow is not null)
            {
                Logger.Log(StringTable.StringAt603(), StringTable.StringAt604(), StringTable.StringAt602(), 394);
                MainWindow = mainAppWindow;
                return;
            }

            Logger.Log(StringTable.StringAt605(), StringTable.StringAt604(), StringTable.StringAt602(), 400);
            mainAppWindow = new MainWindow2();
            MainWindow = mainAppWindow;

            try
            {
                // A failure here is logged and does not stop window setup; displayStateMonitor
                // then stays null.
                displayStateMonitor = new DisplayStateMonitor(
                    WinRT.Interop.WindowNative.GetWindowHandle(mainAppWindow),
                    Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<LightingController>(this.Services));
            }
            catch (Exception ex)
            {
                Logger.LogError(StringTable.StringAt606() + ex.Message, StringTable.StringAt604(), StringTable.StringAt602(), 408);
            }

            Logger.Log(StringTable.StringAt607(), StringTable.StringAt604(), StringTable.StringAt602(), 411);

            ThemeService.SyncSkinFromSettings();
            UiFontOverride.Initialize();
            // Theme, font and device hooks are applied before the window is sized and hidden.
            HookDevicesChanged();

            var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(mainAppWindow);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);

            // Defaults are used when a saved dimension is missing or not positive.
            int width = 560;
            int height = 700;

            bool usedSavedSize = false;
            // Width and height are checked independently, but only a saved width sets
            // usedSavedSize. For example, a saved width of 800 with no height gives 800x700 with
            // usedSavedSize true, while a saved height of 900 alone gives 560x900 with
            // usedSavedSize false.
            if (AppSettings.MainWindowWidth is int savedWidth && savedWidth > 0)
            {
                width = savedWidth;
                usedSavedSize = true;
            }

            if (AppSettings.MainWindowHeight is int savedHeight && savedHeight > 0)
            {
                height = savedHeight;
            }

            // On this path the pattern always matches, because mainAppWindow was just created as
            // MainWindow2.
            if (mainAppWindow is MainWindow2 mainWindowForSize)
            {
                mainWindowForSize.ResizeWindow(width, height, usedSavedSize);
            }

            Logger.Log(
                $"{StringTable.StringAt608()}{width}{StringTable.StringAt609()}{height}{StringTable.StringAt610()}{(usedSavedSize ? StringTable.StringAt612() : StringTable.StringAt611())}",
                StringTable.StringAt604(), StringTable.StringAt602(), 447);

            // The window ends this method hidden; making it visible is left to other code such as
            // ActivateMainWindow.
            appWindow.Hide();
            Logger.Log(StringTable.StringAt613(), StringTable.StringAt604(), StringTable.StringAt602(), 451);
        }

        /// <summary>
        /// eventsSubscribed is set only after every subscription succeeds. If one throws, the
        /// exception is swallowed, the flag stays false and a later call runs all the subscriptions
        /// again.
        /// </summary>
        private void SubscribeToServiceEvents()
        {
            if (eventsSubscribed)
            {
                return;
            }

            try
            {
                var entitlementManager = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<EntitlementManager>(this.Services);
                if (entitlementManager != null)
                {
                    entitlementManager.RefreshCompleted += ScheduleRetry;
                }

                var addonEntitlementService = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<AddonEntitlementService>(this.Services);
                if (addonEntitlementService != null)
                {
                    // The AuthService handler is attached only when the app is not running as a
                    // package.
                    if (!PackageDetector.IsPackaged())
                    {
                        AuthService.AuthStateChanged += RunPendingTasks;
                    }

                    addonEntitlementService.StateChanged += StartBatteryMonitor;
                }

                eventsSubscribed = true;
            }
            catch { }
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription even if this method
        /// is called repeatedly.
        /// </summary>
        private void SubscribeNotifications()
        {
            var notificationService = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<NotificationService>(this.Services);
            notificationService.NotificationInvoked -= NotifyWindowMessage;
            notificationService.NotificationInvoked += NotifyWindowMessage;

            // Notification availability is only logged here and does not change behaviour.
            AvailabilityResult availability = notificationService.GetAvailability();
            Logger.Log(
                $"{StringTable.StringAt614()}{availability.Availability}{StringTable.StringAt615()}{availability.Success}",
                StringTable.StringAt616(), StringTable.StringAt602(), 507);
        }

        /// <summary>
        /// A single try block covers the whole sequence, so if any step throws, the steps after it
        /// are skipped and the exception is logged. Each field is assigned before its Start call,
        /// so it still holds the instance if Start fails.
        /// </summary>
        private void StartServices()
        {
            try
            {
                // The saved device order is applied to the view model before any monitor starts
                // producing updates.
                var vm = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<MainWindowViewModel>(this.Services);
                vm.ApplySavedDeviceOrder();
                Logger.Log(StringTable.StringAt617(), StringTable.StringAt618(), StringTable.StringAt602(), 517);

                batteryMonitor = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<BatteryMonitor>(this.Services);
                Logger.Log(StringTable.StringAt619(), StringTable.StringAt618(), StringTable.StringAt602(), 520);
                batteryMonitor.Start();
                Logger.Log(StringTable.StringAt620(), StringTable.StringAt618(), StringTable.StringAt602(), 522);
                Logger.Log(StringTable.StringAt621(), StringTable.StringAt618(), StringTable.StringAt602(), 523);

                unifiedApiServer = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<UnifiedApiServer>(this.Services);
                unifiedApiServer.ApplyConfiguration();
                Logger.Log(StringTable.StringAt622(), StringTable.StringAt618(), StringTable.StringAt602(), 527);

                gameBarPipeHost = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<GameBarPipeHost>(this.Services);
                gameBarPipeHost.Start();
                Logger.Log(StringTable.StringAt623(), StringTable.StringAt618(), StringTable.StringAt602(), 531);

                osdStatusMonitor = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<OsdStatusMonitor>(this.Services);
                osdStatusMonitor.Start();
                Logger.Log(StringTable.StringAt624(), StringTable.StringAt618(), StringTable.StringAt602(), 535);

                // TrayController is not kept in a field; the container's singleton is what keeps
                // it alive.
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<TrayController>(this.Services).Start2();

                snapshotPoller = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<SnapshotPoller>(this.Services);
                snapshotPoller.Start();
                Logger.Log(StringTable.StringAt625(), StringTable.StringAt618(), StringTable.StringAt602(), 541);

                lightingKeepAlive = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<LightingKeepAlive>(this.Services);
                lightingKeepAlive.Start();
                Logger.Log(StringTable.StringAt626(), StringTable.StringAt618(), StringTable.StringAt602(), 545);

                // hudPresenter is only resolved here, which creates the singleton, while
                // hotkeyManager is also refreshed.
                hudPresenter = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<HudPresenter>(this.Services);
                hotkeyManager = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<HotkeyManager>(this.Services);
                hotkeyManager.Refresh();
                Logger.Log(StringTable.StringAt627(), StringTable.StringAt618(), StringTable.StringAt602(), 550);
            }
            catch (Exception ex)
            {
                Logger.Log(StringTable.StringAt628(), ex, StringTable.StringAt618(), StringTable.StringAt602(), 554);
            }
        }

        /// <summary>
        /// Acts only when the window is hidden: MainWindow2 instances use RefreshPlacement, and any
        /// other window type is activated. If that step throws, the catch falls back to Activate.
        /// </summary>
        private void ActivateMainWindow()
        {
            if (mainAppWindow is null)
            {
                return;
            }

            try
            {
                if (!mainAppWindow.Visible)
                {
                    if (mainAppWindow is MainWindow2 mainWindow2)
                    {
                        mainWindow2.RefreshPlacement();
                    }
                    else
                    {
                        mainAppWindow.Activate();
                    }
                }
            }
            catch
            {
                mainAppWindow.Activate();
            }
        }

        /// <summary>
        /// closeHandler is created before the null check, so it is simply discarded when there is
        /// no main window. userNoticeShown is set before the notice opens, so CanOfferPluginGuide
        /// sees it immediately.
        /// </summary>
        private void ShowUserNotice()
        {
            var closeHandler = new HideOnCloseHandler();
            closeHandler.Owner = this;
            if (mainAppWindow is null)
            {
                return;
            }

            var noticeWindow = new EasyBluetooth.Views.UserNoticeWindow();
            userNoticeShown = true;
            // Visibility is recorded before ActivateMainWindow runs, so StartMinimized reflects
            // the state from before this call.
            closeHandler.StartMinimized = !mainAppWindow.Visible;
            if (closeHandler.StartMinimized)
            {
                ActivateMainWindow();
            }

            // closeHandler.OnWindowHide is attached to the notice window's close before the notice
            // is activated.
            WindowDetacher.AttachClosed(noticeWindow, closeHandler.OnWindowHide);
            noticeWindow.Activate();
        }

        /// <summary>
        /// A null, empty or whitespace value returns a translated fallback text. Any other value is
        /// inserted as argument {0} into a translated format string.
        /// </summary>
        private static string LocalizeOrDefault(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return Localizer.Translate(StringTable.StringAt629());
            }

            return string.Format(Localizer.Translate(StringTable.StringAt630()), value);
        }
    }
}
