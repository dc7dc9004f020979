/*
 * Provides the settings window's setup and the start-with-Windows switch logic. The constructor
 * resolves the native handle and AppWindow, then applies size limits, title bar, backdrop and
 * saved position, and subscribes to theme, auth, VIP and tray events. InitializeViewModel copies
 * stored settings and the system's startup state into the controls while _isInitializing and the
 * suppression flags are set, then hooks view-model and base-threshold events once each.
 * EnableReuse attaches a Closing handler once. The startup toggle writes the requested state,
 * re-reads what the system applied, and rolls the switch back, with a possible explanatory dialog,
 * when they differ.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using App.Controls;
using App.Interop;
using App.Taskbar;
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using EasyBluetooth.Services.Updates;
using Localization2;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using Windows.ApplicationModel;
using WinRT.Interop;

namespace EasyBluetooth.Views
{
    /// <summary>
    /// 设置窗口 - 沉浸式现代化设计
    /// </summary>
    /// <remarks>
    /// <para>提供应用程序配置界面，包括：</para>
    /// <list type="bullet">
    /// <item>皮肤选择</item>
    /// <item>AirPods RSSI 检测阈值配置</item>
    /// <item>电量告警阈值配置</item>
    /// <item>开机自启动开关</item>
    /// <item>显示 Windows 电量开关</item>
    /// </list>
    /// <para>Windows 样式特性：</para>
    /// <list type="bullet">
    /// <item>亚克力背景效果</item>
    /// <item>沉浸式标题栏（No Chrome）</item>
    /// </list>
    /// </remarks>
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// Kept so the handler can be detached when InitializeViewModel receives a different view
        /// model instance.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler? _viewModelPropertyChangedHandler;
        /// <summary>
        /// Snapshot taken on every InitializeViewModel call, before the theme combo is synced to
        /// the same skin.
        /// </summary>
        private ThemeService.ThemeSkin _originalSkin;
        /// <summary>
        /// Raised only around the programmatic SelectThemeComboBySkin call in InitializeViewModel.
        /// </summary>
        private bool _suppressComboEvent;
        /// <summary>
        /// Set in the constructor and again at the start of InitializeViewModel, and cleared only
        /// after all controls are loaded, so it stays true between construction and the first
        /// InitializeViewModel call.
        /// </summary>
        private bool _isInitializing;
        private bool _isClosed;

        // 窗口复用支持
        private bool _reuseEnabled;
        private bool _isHiddenForReuse;

        /// <summary>
        /// Ensures BaseThresholdChanged is subscribed at most once, even though InitializeViewModel
        /// can run several times on the same window.
        /// </summary>
        private bool _baseThresholdSubscribed;
        private bool _suppressToggleHandlers;
        private int _silentToggleHandlerSuppressionDepth;
        private bool _suppressAirPodsRssiHandlers;
        private bool _suppressThresholdBoxHandlers;
        private bool _suppressRefreshIntervalHandlers;
        private bool _suppressUiFontHandlers;
        private int? _pendingAirPodsRssiValue;
        private bool _suppressTestDeviceHandlers;
        private bool _suppressLanguageHandlers;
        private bool _isSettingsTransferBusy;
        private bool _suppressTrayMultiToggle;
        private bool _taskbarToggleBusy;
        private readonly NotificationService _appNotificationService;
        private bool _isNotificationActionBusy;
        private bool _isSyncingAlertMode;
        private UnifiedApiSettingsWindow? _unifiedApiSettingsWindow;
        private UsbCaptureHelperWindow? _usbCaptureHelperWindow;
        private DispatcherQueueTimer? _airPodsRssiRefreshTimer;
        private int _lastScheduledAirPodsRssiThreshold;
        private SettingsWindow.SettingsSection _currentSection;
        private DispatcherQueueInitializer? _wsdqHelper;
        private DesktopAcrylicController? _desktopAcrylicController;
        private SystemBackdropConfiguration? _backdropConfiguration;
        private AppWindow _appWindow;
        private WindowStateManager? _windowStateManager;
        private readonly nint _windowHandle;
        private WindowMinSizeTracker? _minSizeGuard;
        private bool _multiDeviceSettingsOpening;
        private bool _loadingLastKnownBattery;
        private bool _settingsLoaded;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting this task from running inline on
        /// whichever thread completes it.
        /// </summary>
        private readonly TaskCompletionSource<bool> _settingsLoadTaskSource = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// ViewModel 属性，用于访问应用状态
        /// </summary>
        public MainWindowViewModel ViewModel { get; private set; } = null!;
        private EventKind _notificationAvailability = EventKind.Err;

        /// <summary>
        /// 初始化设置窗口
        /// </summary>
        public SettingsWindow()
        {
            // 标记正在初始化（防止创建骨架项目时触发 SelectionChanged）
            _isInitializing = true;

            // 初始化 XAML 组件
            this.InitializeComponent();

            // GetRequiredService throws when the service is not registered, so construction fails
            // rather than leaving this readonly field null.
            _appNotificationService = App.Current.Services.GetRequiredService<NotificationService>();
            // Localization runs before the title is assigned, so the translated title set below is
            // not overwritten afterwards.
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();

            // 设置窗口标题（标题栏版本）
            this.Title = Localizer.Translate("SettingsWindow.Title");

            // 监听窗口加载事件
            if (Content is FrameworkElement root)
            {
                root.Loaded += Root_Loaded;
                ThemeGuideCard.Attach(root);
            }

            // 初始化窗口句柄和 AppWindow
            _windowHandle = WindowNative.GetWindowHandle(this);
            // Handle to WindowId to AppWindow; _appWindow must exist before the title bar setup
            // and before EnableReuse attaches its Closing handler.
            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            _appWindow = AppWindow.GetFromWindowId(windowId);

            // 设置最小窗口大小
            InitializeMinSizeGuard();

            // 配置标题栏
            ConfigureWindowTitleBar();

            // 设置背景效果
            try { UpdateBackdropForCurrentTheme(); } catch { }

            // 恢复窗口状态（位置和大小）
            RestoreSettingsWindowState();

            // 初始化窗口状态管理器
            _windowStateManager = WindowStateBinder.Subscribe(
                this,
                "SettingsWindow",
                w => AppSettings.SettingsWindowWidth = w,
                h => AppSettings.SettingsWindowHeight = h,
                x => AppSettings.SettingsWindowX = x,
                y => AppSettings.SettingsWindowY = y
            );

            // 监听窗口大小变化（响应式导航切换）
            SizeChanged += SettingsWindow_SizeChanged;

            // 订阅皮肤变更和认证状态变更事件，以便跨窗口刷新
            Services.ThemeService.OnThemeChanged += OnThemeChanged;
            AuthService.AuthStateChanged += OnAuthStateChanged;
            AuthService.VipStateChanged += OnVipStateChanged;
            // Subscribed and then invoked once directly, so the taskbar-related UI reflects the
            // tray's current state before any change event arrives.
            App.Current.Services.GetRequiredService<TrayController>().StateChanged += OnTaskbarDisplayChanged;
            OnTaskbarDisplayChanged();

            // 确保测试设备面板默认隐藏
            this.TestDevicePanel.Visibility = Visibility.Collapsed;

            // 监听窗口关闭事件
            this.Closed += Window_Closed;

            WindowContentRegistrar.Apply(this, new (string, object)[] { ("root", Content) });
        }

        /// <summary>
        /// 初始化 ViewModel，注入数据库服务并加载当前设置
        /// </summary>
        /// <param name="vm">主窗口视图模型，包含应用状态和服务引用</param>
        public void InitializeViewModel(MainWindowViewModel vm)
        {
            // Detaches only when a different instance arrives; passing the same view model keeps
            // the existing handler, and the null check before HookViewModelPropertyChanged then
            // prevents a second subscription.
            if (_viewModelPropertyChangedHandler != null && ViewModel != null && ViewModel != vm)
            {
                ViewModel.PropertyChanged -= _viewModelPropertyChangedHandler;
                _viewModelPropertyChangedHandler = null;
            }

            ViewModel = vm;

            // 标记正在初始化（阻止滑块触发保存）
            _isInitializing = true;

            // 保存原始皮肤（用于取消时恢复）
            _originalSkin = ThemeService.CurrentSkin;

            // 设置为当前值（静默，不触发保存）
            ThresholdBox.Value = AppSettings.LowBatteryThreshold;
            // Goes through the silent setter so loading the stored threshold is not treated as a
            // user edit.
            SetAirPodsRssiSilently(AppSettings.AirPodsRssiThreshold);
            InitializeRefreshIntervalCombos();
            InitializeIdlePollingControls();

            // These assignments happen while _isInitializing is true, loading stored values into
            // the switches.
            AlertSwitch.IsOn = AppSettings.EnableLowBatteryAlert;
            RefreshNotificationAvailability();
            // Read from the system rather than from AppSettings, so the switch shows what is
            // actually registered.
            bool startupState = StartupManager.QueryStartupEnabled();
            StartupSwitch.IsOn = startupState;
            Logger.Trace($"[SettingsWindow] 初始化自启动开关状态: {startupState}");
            LaunchMinimizedSwitch.IsOn = AppSettings.LaunchMinimized;
            WindowsBatterySwitch.IsOn = AppSettings.ShowWindowsBattery;
            VerboseTraceSwitch.IsOn = AppSettings.EnableVerboseTrace;

            // Widget settings
            WidgetSwitch.IsOn = ViewModel.IsWidgetEnabled;
            WidgetAlwaysOnTopSwitch.IsOn = ViewModel.IsWidgetMainAlwaysOnTop;
            WidgetMousePassthroughSwitch.IsOn = ViewModel.IsWidgetMousePassthroughEnabled;
            WidgetBackgroundSwitch.IsOn = ViewModel.IsWidgetBackgroundDisabled;
            WidgetThemeFollowSystemSwitch.IsOn = AppSettings.FluentFollowSystemTheme;
            WidgetAutoHeightSwitch.IsOn = AppSettings.WidgetAutoAdjustHeightEnabled;

            InitializeLanguageCombo();
            InitializeUiFontCombo();
            // In packaged builds the user id and logout button are hidden; the null checks
            // tolerate either element being absent.
            if (PackageDetector.IsPackaged())
            {
                if (AccountUserIdText != null)
                {
                    AccountUserIdText.Visibility = Visibility.Collapsed;
                }
                if (AccountLogoutButton != null)
                {
                    AccountLogoutButton.Visibility = Visibility.Collapsed;
                }
            }

            // 同步自动更新开关（由更新地址配置控制显隐）
            try
            {
                // The auto-update switch is shown only for a non-blank update URL; a blank URL, or
                // any exception while resolving the service or reading the URL, hides it.
                var cfg = App.Current.Services.GetRequiredService<UpdateConfigurationService>();
                var url = cfg.GetUpdateUrl();
                if (string.IsNullOrWhiteSpace(url))
                {
                    AutoUpdateSwitch.Visibility = Visibility.Collapsed;
                }
                else
                {
                    AutoUpdateSwitch.Visibility = Visibility.Visible;
                    AutoUpdateSwitch.IsOn = AppSettings.EnableAutoUpdate;
                }
            }
            catch
            {
                AutoUpdateSwitch.Visibility = Visibility.Collapsed;
            }

            // 设置皮肤选择（静默）
            _suppressComboEvent = true;
            // Selection changes raised by this call happen while _suppressComboEvent is true.
            SelectThemeComboBySkin(ThemeService.CurrentSkin);
            _suppressComboEvent = false;

            // 标记初始化完成
            _isInitializing = false;

            // 默认显示常规配置（标题栏版本，使用导航按钮）
            SetCurrentSection(SettingsWindow.SettingsSection.General);
            // Navigation is set up after _isInitializing is cleared.
            UpdateNavigationVisualState();

            UpdateAccountSection();
            // Fire-and-forget: the task is discarded, so its completion and any exception are not
            // observed here.
            _ = ViewModel.RefreshReferralStatusAsync(false);
            UpdateEntitlementStatusTexts();
            if (_viewModelPropertyChangedHandler == null)
            {
                HookViewModelPropertyChanged();
            }
            if (!_baseThresholdSubscribed)
            {
                // Handler added once per window because of the flag set on the next line.
                VoiceRuleStore.Instance.BaseThresholdChanged += OnBaseThresholdChanged_Settings;
                _baseThresholdSubscribed = true;
            }
        }

        /// <summary>
        /// 启用窗口复用模式：拦截关闭事件改为隐藏窗口
        /// </summary>
        internal void EnableReuse()
        {
            // Idempotent, so repeated calls never stack multiple Closing handlers.
            if (_reuseEnabled) return;
            _reuseEnabled = true;
            _appWindow.Closing += OnClosingForReuse;
        }

        /// <summary>
        /// 开机自启动开关切换：写入系统设置并校验实际结果
        /// </summary>
        private async void StartupSwitch_Toggled_Enhanced(object sender, RoutedEventArgs e)
        {
            // Returns before any system query when toggle events are being ignored, for example
            // during silent updates.
            if (ShouldIgnoreToggleEvents())
            {
                return;
            }

            bool newState = StartupSwitch.IsOn;
            Logger.Trace($"[SettingsWindow] StartupSwitch 切换: {newState}");

            // Comparing with the live system state avoids a redundant write when the switch
            // already matches, such as after a silent rollback.
            bool currentState = StartupManager.QueryStartupEnabled();
            Logger.Trace($"[SettingsWindow] 当前系统自启动状态: {currentState}");
            if (newState == currentState)
            {
                Logger.Trace("[SettingsWindow] 开关状态与系统状态一致，无需更改");
                return;
            }

            Logger.Trace($"[SettingsWindow] 调用 SetStartupStateAsync({newState})");
            // ConfigureAwait(true) resumes on the UI thread, which the switch rollback and dialog
            // below require.
            await StartupManager.SetStartupStateAsync(newState).ConfigureAwait(true);

            // Re-queried because the request may not take effect; the system state is what decides
            // the switch.
            bool actualState = StartupManager.QueryStartupEnabled();
            Logger.Trace($"[SettingsWindow] 设置后系统实际状态: {actualState}");
            if (actualState == newState)
            {
                return;
            }

            // 设置未生效，回滚开关显示
            SetToggleSilently(StartupSwitch, actualState);
            Logger.Warn($"[SettingsWindow] 自启动设置失败! 用户期望:{newState}, 实际:{actualState}");
            await ShowStartupStateMismatchDialogAsync(newState).ConfigureAwait(true);
        }

        /// <summary>
        /// 自启动被用户或策略禁用时提示原因
        /// </summary>
        private async Task ShowStartupStateMismatchDialogAsync(bool expectedEnabled)
        {
            // The dialog applies only when enabling failed in a packaged app and the content root
            // can supply a XamlRoot.
            if (!expectedEnabled || !PackageDetector.IsPackaged() || Content is not FrameworkElement root)
            {
                return;
            }

            // Only DisabledByUser and DisabledByPolicy produce a dialog; null or any other state
            // returns without one.
            StartupTaskState? taskState = StartupManager.GetStartupTaskState();
            string titleKey;
            string contentKey;
            switch (taskState)
            {
                case StartupTaskState.DisabledByUser:
                    titleKey = "SettingsWindow.Dialog.StartupBlockedByUser.Title";
                    contentKey = "SettingsWindow.Dialog.StartupBlockedByUser.Content";
                    break;
                case StartupTaskState.DisabledByPolicy:
                    titleKey = "SettingsWindow.Dialog.StartupBlockedByPolicy.Title";
                    contentKey = "SettingsWindow.Dialog.StartupBlockedByPolicy.Content";
                    break;
                default:
                    return;
            }

            var dialog = new ContentDialog
            {
                Title = Localizer.Translate(titleKey),
                Content = Localizer.Translate(contentKey),
                CloseButtonText = Localizer.Translate("Common.OK"),
                XamlRoot = root.XamlRoot
            };
            // Shown through DialogGate rather than ShowAsync directly; the ConfigureAwait(true)
            // keeps the continuation on the UI thread.
            await DialogGate.ShowConfirmAsync(dialog, -1).ConfigureAwait(true);
        }
    }
}
