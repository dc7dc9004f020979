/*
 * Main-window view model that exposes observable state for the device list, tray tooltip, login
 * and membership entries, desktop widget toggles and announcements. The constructor resolves
 * shared services from the App container, wraps the optional ones as nullable, and subscribes to
 * auth, VIP, add-on, update-notes, battery and tray-setting events. It then seeds the initial
 * state and starts a 60-second refresh timer. Handlers that can fire off the UI thread re-post
 * their work to a dispatcher queue before touching bound properties. Announcements are shown from
 * the local cache first, then replaced by a channel-filtered network fetch when one arrives.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Updates;
using App.Controls;
using App.Taskbar;
using Localization2;

namespace EasyBluetooth.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Fixed id and display name for an entry that stands for this PC's own battery rather than
        /// a Bluetooth device.
        /// </summary>
        private const string WindowsBatteryDeviceId = "WINDOWS_BATTERY_PC";
        private const string WindowsBatteryDeviceName = "Windows";

        /// <summary>
        /// The CommunityToolkit source generator turns each [ObservableProperty] field into a
        /// public property, such as HasDevices, that raises PropertyChanged, so code should assign
        /// the property and not the field.
        /// </summary>
        [ObservableProperty]
        private bool _hasDevices;

        [ObservableProperty]
        private ObservableCollection<DeviceModel> _devices = new();

        [ObservableProperty]
        private string _trayToolTip = "EasyBluetooth: 初始化...";

        [ObservableProperty]
        private Visibility _emptyStateVisibility;

        [ObservableProperty]
        private ObservableCollection<DeviceModel> _hiddenDevices = new();

        [ObservableProperty]
        private string _loginMenuText = "";

        [ObservableProperty]
        private string _loginMenuIcon = "Contact";

        [ObservableProperty]
        private string _expirationText = "";

        [ObservableProperty]
        private Visibility _expirationVisibility = Visibility.Collapsed;

        [ObservableProperty]
        private string _addon24GText = "";

        [ObservableProperty]
        private Visibility _referralCenterVisibility = Visibility.Collapsed;

        /// <summary>
        /// These backing fields sit behind hand-written properties that call SetProperty, so their
        /// setters can run extra refresh logic.
        /// </summary>
        private string _trayWidgetToggleText = string.Empty;
        private string _trayWidgetMousePassthroughToggleText = string.Empty;
        private string _trayWidgetBackgroundToggleText = string.Empty;
        private bool _isWidgetMousePassthroughEnabled;
        private bool _isWidgetBackgroundDisabled;

        /// <summary>
        /// 小组件是否启用。
        /// </summary>
        [ObservableProperty]
        private bool _isWidgetEnabled;

        /// <summary>
        /// 小组件主窗口是否置顶。
        /// </summary>
        [ObservableProperty]
        private bool _isWidgetMainAlwaysOnTop;

        public event Action? ExportPolicyChanged;

        public bool IsVipQueryCompleted { get; private set; }
        
        private readonly HashSet<string> _remindedDevices = new();
        private readonly BackendClient _apiService;
        private readonly AnnouncementRepository? _announcementService;
        private readonly NotificationService? _appNotificationService;
        private readonly UpdateNotesStateService? _updateNotesStateService;
        private readonly EntitlementManager? _entitlementService;
        private readonly AddonEntitlementService? _addonEntitlementService;
        private readonly DispatcherTimer _refreshTimer;
        private readonly DispatcherQueue? _uiQueue;
        private DateTime? _expireTimeBeijing;
        private DateTime? _lastExpirationQueryBeijing;
        private bool _isUpdatingAuth;
        private static int _authChangedCallCount;
        private static int _updateAuthUiCallCount;
        private static int _queryExpirationCallCount;
        private static int _instanceCount;
        /// <summary>
        /// The throttle starts at DateTimeOffset.MinValue, so the first referral refresh always
        /// counts as more than 5 minutes old and is never skipped.
        /// </summary>
        private static readonly TimeSpan ReferralStatusRefreshThrottle = TimeSpan.FromMinutes(5);
        private DateTimeOffset _lastReferralStatusRefreshUtc = DateTimeOffset.MinValue;

        /// <summary>
        /// RSA 公钥字符串（从嵌入资源加载）
        /// </summary>
        private static string _rsaPublicKeyPem = string.Empty;

        /// <summary>
        /// Loads the PEM once per type; the instance constructor retries if this yielded an empty
        /// or whitespace string.
        /// </summary>
        static MainWindowViewModel()
        {
            _rsaPublicKeyPem = LoadPublicKeyPem();
        }

        /// <summary>
        /// 主界面「会员中心 / 24GHz」按钮可见性。
        /// </summary>
        public Visibility UpgradeMembershipVisibility
        {
            get
            {
                // This is computed and has no backing field, so a binding re-reads it only when a
                // change notification names it. A missing add-on service counts as not purchased.
                if (PurchaseNavigation.GetHeaderUpgradeAction(AuthService.IsVip, _addonEntitlementService?.IsPurchased ?? false) != HeaderUpgradeAction.None)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 主界面「会员中心 / 24GHz」按钮文案。
        /// </summary>
        public string UpgradeMembershipText
        {
            get
            {
                // Only the Addon24GOffer action picks the unlock caption. Every other action,
                // including None, where the button is hidden anyway, falls back to the membership
                // caption.
                if (PurchaseNavigation.GetHeaderUpgradeAction(AuthService.IsVip, _addonEntitlementService?.IsPurchased ?? false) == HeaderUpgradeAction.Addon24GOffer)
                {
                    return Localizer.Translate("MainWindow.Unlock24GButton.Content");
                }

                return Localizer.Translate("MainWindow.UpgradeMembershipButton.Content");
            }
        }

        /// <summary>
        /// 托盘小组件开关菜单按钮文本。
        /// </summary>
        public string TrayWidgetToggleText
        {
            get => _trayWidgetToggleText;
            // The setter is private, so the caption changes only through this class's
            // Refresh…ToggleText methods.
            private set => SetProperty(ref _trayWidgetToggleText, value);
        }

        /// <summary>
        /// 小组件鼠标穿透状态。
        /// </summary>
        public bool IsWidgetMousePassthroughEnabled
        {
            get => _isWidgetMousePassthroughEnabled;
            set
            {
                // SetProperty returns true only when the value actually differs, so assigning the
                // current value leaves the menu text untouched.
                if (SetProperty(ref _isWidgetMousePassthroughEnabled, value))
                {
                    RefreshTrayWidgetMousePassthroughToggleText();
                }
            }
        }

        /// <summary>
        /// 托盘小组件鼠标穿透开关菜单文本。
        /// </summary>
        public string TrayWidgetMousePassthroughToggleText
        {
            get => _trayWidgetMousePassthroughToggleText;
            private set => SetProperty(ref _trayWidgetMousePassthroughToggleText, value);
        }

        /// <summary>
        /// 小组件取消背景状态。
        /// </summary>
        public bool IsWidgetBackgroundDisabled
        {
            get => _isWidgetBackgroundDisabled;
            set
            {
                if (SetProperty(ref _isWidgetBackgroundDisabled, value))
                {
                    RefreshTrayWidgetBackgroundToggleText();
                }
            }
        }

        /// <summary>
        /// 托盘小组件取消背景开关菜单文本。
        /// </summary>
        public string TrayWidgetBackgroundToggleText
        {
            get => _trayWidgetBackgroundToggleText;
            private set => SetProperty(ref _trayWidgetBackgroundToggleText, value);
        }

        /// <summary>
        /// These are raised by the view model and handled by the window, which keeps UI actions
        /// such as dialogs, showing the window and exit out of this class.
        /// </summary>
        public event Action<int>? RequestTrayIconUpdate;
        public event Func<Task>? RequestSettingsDialog;
        public event Action? RequestShowWindow;
        public event Action? RequestExit;
        public event Action<AboutWindowSection>? RequestOpenAbout;
        public event Action<DeviceModel>? RequestOpenDeviceDetails;
        public event Action? RequestOpenFeedback;
        public event Action? RequestToggleAnnouncementsPanel;

        // ========== 【核心】公告相关属性 ==========

        [ObservableProperty]
        private bool _isRefreshingDevices;

        /// <summary>
        /// 连接电量是否正在刷新中。
        /// </summary>
        [ObservableProperty]
        private bool _isRefreshingBattery;

        [ObservableProperty]
        private ObservableCollection<AnnouncementItemViewModel> _announcements = new();

        [ObservableProperty]
        private bool _hasUnreadAnnouncements;

        /// <summary>
        /// 是否有"重要级别"的未读公告
        /// </summary>
        [ObservableProperty]
        private bool _hasUnreadImportantAnnouncements;

        [ObservableProperty]
        private bool _hasUnreadUpdateNotes;

        [ObservableProperty]
        private string _aboutUpdateToolTip = string.Empty;

        /// <summary>
        /// Keys compare case-insensitively, so device ids that differ only by letter case share one
        /// timestamp under the one-minute throttle.
        /// </summary>
        private readonly Dictionary<string, DateTime> _airPodsLastUiUpdateAt = new(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan AirPodsUiUpdateThrottle = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan TrayIconSameStateThrottle = TimeSpan.FromMinutes(1);
        /// <summary>
        /// The sentinels (MinValue, int.MinValue, -1) can never match a real previous state, so the
        /// first tray icon update is never treated as a repeat.
        /// </summary>
        private DateTime _lastTrayIconAppliedAtUtc = DateTime.MinValue;
        private int _lastTrayIconValue = int.MinValue;
        private int _lastTrayIconDeviceCount = -1;

        private string? _lastTraySelectedDeviceId;
        private bool _restoringBatteryHistory;

        [DllImport("User32.dll", EntryPoint = "MessageBeep")]
        private static extern bool MessageBeep(uint uType);

        /// <summary>
        /// Standard Win32 MessageBeep type 0x30, which plays the system exclamation sound.
        /// </summary>
        private const uint MB_ICONEXCLAMATION = 0x00000030;

        /// <summary>
        /// 中国时区（UTC+8）
        /// </summary>
        private static readonly TimeZoneInfo ChinaTz = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");

        // 构造函数：接收 UI 线程队列 + 初始化定时器 + 订阅登录状态变化
        public MainWindowViewModel()
        {
            Logger.Info($"========== MainWindowViewModel 构造函数 #{++_instanceCount} ==========");
            Logger.Info($"实例 HashCode: {this.GetHashCode()}");

            // Retries the key load if the static constructor produced nothing usable.
            if (string.IsNullOrWhiteSpace(_rsaPublicKeyPem))
            {
                _rsaPublicKeyPem = LoadPublicKeyPem();
            }

            // 尽量复用 App 容器中的单例 ApiService，避免每个 ViewModel 都 new 一份
            _apiService = App.Current.Services.GetService(typeof(BackendClient)) as BackendClient
                           ?? new BackendClient();

            _entitlementService = App.Current.Services.GetService(typeof(EntitlementManager)) as EntitlementManager;
            _addonEntitlementService = App.Current.Services.GetService(typeof(AddonEntitlementService)) as AddonEntitlementService;

            // 公告服务注入
            _announcementService =
                App.Current.Services.GetService(typeof(AnnouncementRepository)) as AnnouncementRepository;

            // 通知与提醒服务注入
            _appNotificationService =
                App.Current.Services.GetService(typeof(NotificationService)) as NotificationService;
            
            _updateNotesStateService =
                App.Current.Services.GetService(typeof(UpdateNotesStateService)) as UpdateNotesStateService;

            // Syncs right after subscribing so the badge reflects the current state without
            // waiting for the first StateChanged.
            if (_updateNotesStateService != null)
            {
                _updateNotesStateService.StateChanged += OnUpdateNotesStateChanged;
                SyncUpdateNotesState();
            }

            // 统一捕获当前 UI 线程队列：供后续订阅/刷新使用
            _uiQueue = DispatcherQueue.GetForCurrentThread() ?? App.MainWindow?.DispatcherQueue;
            
            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60)
            };
            // The timer ticks on this thread's dispatcher every 60 seconds until stopped.
            _refreshTimer.Tick += RefreshTimer_Tick;
            _refreshTimer.Start();
            
            // ✅ 只订阅一次登录变化，不再订阅 StateChanged
            Logger.Info("订阅 AuthManager.AuthStateChanged事件");
            AuthService.AuthStateChanged += OnAuthStateChanged;
            Logger.Info("订阅 AuthManager.VipStateChanged事件");
            AuthService.VipStateChanged += OnVipStateChanged;

            if (_addonEntitlementService != null)
            {
                _addonEntitlementService.StateChanged += OnAddonEntitlementStateChanged;
                // Sets the 24G caption from the service's current state, as later changes arrive
                // only through StateChanged.
                UpdateAddon24GTextFromService();
            }

            RefreshUpgradeMembershipEntry();
            
            // 只有在异步加密串已经加载回来后，才首次执行真正的 UI 刷新。
            // 否则这里会误把「未登录」当成稳定启动状态缓存。
            if (AuthService.CredentialsLoaded)
            {
                Logger.Info("首次调用 OnAuthStateChanged()");
                OnAuthStateChanged();
            }
            else
            {
                Logger.Info("跳过首次 OnAuthStateChanged()：凭据尚未加载，等待 AuthStateChanged");
            }
            
            StartupSkinClean();
            
            // 初始化 Widget 状态
            IsWidgetEnabled = AppSettings.WidgetEnabled;
            IsWidgetMainAlwaysOnTop = AppSettings.WidgetMainAlwaysOnTop;
            IsWidgetMousePassthroughEnabled = AppSettings.WidgetMousePassthroughEnabled;
            IsWidgetBackgroundDisabled = AppSettings.WidgetBackgroundDisabled;
            RefreshTrayWidgetToggleText();
            // These explicit refreshes are needed: if a loaded setting equals the field default
            // false, SetProperty returns false and the setters skip their own refresh, leaving the
            // captions empty.
            RefreshTrayWidgetMousePassthroughToggleText();
            RefreshTrayWidgetBackgroundToggleText();
            Logger.Info($"Widget 启用状态: {IsWidgetEnabled}, 鼠标穿透状态: {IsWidgetMousePassthroughEnabled}, 取消背景状态: {IsWidgetBackgroundDisabled}");

            BatteryMonitor.Instance.BatteryLevelChanged += OnWindowsBatteryChanged;
            AppSettings.TrayDisplaySettingsChanged += OnTrayDisplaySettingsChanged;
            // Applies the current tray settings now, since the two subscriptions above only react
            // to later changes.
            SyncWindowsBatteryFromSettings();
            
            Logger.Info("========== MainWindowViewModel 构造函数结束 ==========");
        }
        
        /// <summary>
        /// 更新说明状态变化 → 派发到 UI 线程（绑定属性要求）
        /// </summary>
        private void OnUpdateNotesStateChanged(object? sender, EventArgs e)
        {
            // 🔥 必须派发到 UI 线程
            var q = App.MainWindow?.DispatcherQueue ?? _uiQueue;
            // From a worker thread the sync is queued and the method returns at once; TryEnqueue's
            // result is ignored, so a shut-down queue silently drops it. With no queue at all, the
            // sync runs on the calling thread.
            if (q != null && DispatcherQueue.GetForCurrentThread() != q)
            {
                q.TryEnqueue(SyncUpdateNotesState);
                return;
            }

            SyncUpdateNotesState();
        }

        private void SyncUpdateNotesState()
        {
            // Comparing with true maps a missing service (null) to false.
            HasUnreadUpdateNotes = _updateNotesStateService?.HasUnreadUpdateNotes == true;
            AboutUpdateToolTip = HasUnreadUpdateNotes
                ? Localizer.Translate("MainWindow.AboutUpdatesButton.UnreadToolTip")
                : Localizer.Translate("MainWindow.AboutUpdatesButton.ToolTip");
        }

        /// <summary>
        /// ✅ 拉取+应用公告（给定时器、重试、Reply 通用）
        /// 必须在 UI 线程操作绑定属性
        /// </summary>
        public async Task RefreshAnnouncementsAsync(CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(true) resumes on the captured context, so callers that go on to touch
            // bound properties stay on the UI thread.
            await RefreshAnnouncementsCoreAsync(cancellationToken).ConfigureAwait(true);
        }

        public async Task<long?> RefreshAnnouncementsAndGetLatestAutoOpenCandidateAsync(CancellationToken cancellationToken = default)
        {
            var snapshot = await RefreshAnnouncementsCoreAsync(cancellationToken).ConfigureAwait(true);
            // A null snapshot, from a missing service or a failed refresh, passes nulls to the
            // selector together with the last auto-opened id.
            return AnnouncementSelector.GetLatestUnseenId(
                snapshot?.Announcements,
                snapshot?.ReadIds,
                AppSettings.LastAutoOpenedAnnouncementId);
        }

        private async Task<AnnouncementRefreshSnapshot?> RefreshAnnouncementsCoreAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Without the repository the method returns null and leaves the current
                // announcement list as it is.
                if (_announcementService == null)
                {
                    return null;
                }

                // 先展示本地快照，避免刚启动时顶部铃铛和红点等首个网络响应。
                var effectiveAnnouncements = FilterAnnouncementsForCurrentChannel(_announcementService.LoadCachedAnnouncements());
                var effectiveReadIds = _announcementService.LoadDismissedIds();
                // This first pass applies the cached snapshot and dismissed ids; the fetched list
                // below replaces it.
                ApplyAnnouncementsOnUiThread(effectiveAnnouncements, effectiveReadIds);

                // 拉取最新公告
                var freshAnnouncements = await _announcementService
                    .FetchAsync(cancellationToken)
                    .ConfigureAwait(true);

                // A null fetch keeps the cached list. Dismissed ids are re-read so ids dismissed
                // while the fetch was in flight are included.
                if (freshAnnouncements != null)
                {
                    effectiveAnnouncements = FilterAnnouncementsForCurrentChannel(freshAnnouncements);
                    effectiveReadIds = _announcementService.LoadDismissedIds();
                    ApplyAnnouncementsOnUiThread(effectiveAnnouncements, effectiveReadIds);
                }

                // The snapshot holds whichever list and id set were last applied: fresh if the
                // fetch returned data, cached otherwise.
                return new AnnouncementRefreshSnapshot(effectiveAnnouncements, effectiveReadIds);
            }
            catch (Exception ex)
            {
                // OperationCanceledException derives from Exception, so cancellation also lands
                // here and returns null instead of propagating.
                Logger.Debug($"刷新公告失败（已忽略）：{ex.Message}");
                return null;
            }
        }

        private static IReadOnlyList<BluetoothAnnouncement> FilterAnnouncementsForCurrentChannel(IReadOnlyList<BluetoothAnnouncement>? announcements)
        {
            // The packaging check runs once per call rather than once per item; a null input
            // produces an empty list.
            var isPackagedApp = PackageDetector.IsPackaged();
            return (announcements ?? Array.Empty<BluetoothAnnouncement>())
                .Where(a => ChannelFilter.MatchesChannel(a, isPackagedApp))
                .ToList();
        }

        private void ApplyAnnouncementsOnUiThread(
            IReadOnlyList<BluetoothAnnouncement> list,
            HashSet<long> readIds)
        {
            // The main window's queue is preferred over the one captured at construction. The
            // queued lambda holds the same list and set instances, so they should not be mutated
            // after this call.
            var q = App.MainWindow?.DispatcherQueue ?? _uiQueue;

            if (q != null && DispatcherQueue.GetForCurrentThread() != q)
            {
                q.TryEnqueue(() => ApplyAnnouncements(list, readIds));
                return;
            }

            ApplyAnnouncements(list, readIds);
        }
    }
}
