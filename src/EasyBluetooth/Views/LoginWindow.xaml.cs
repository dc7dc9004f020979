/*
 * Runs the phone-and-code login window for LoginViewModel: it localizes its texts, restores its
 * size and position, and keeps a DPI-aware minimum size derived from the measured content.
 * Root-grid and window size changes, DPI changes and the view model's info and referral properties
 * all feed one 120 ms debounce timer, whose tick remeasures content, grows the window for the
 * status InfoBar and grows it up to the minimum. A Win32 subclass answers WM_GETMINMAXINFO with
 * that same minimum in physical pixels, so drag-resizing stops there. Login success closes the
 * window and hands the referral outcome to the app, and closing unhooks the handlers. Three bool
 * converters follow.
 */
using EasyBluetooth.ViewModels;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using App.Controls;
using App.Interop;
using App.Taskbar;
using Localization2;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System.ComponentModel;
using Windows.Graphics;
using Microsoft.UI.Xaml.Input;
using System;
using WinRT.Interop;
using System.Runtime.InteropServices;

namespace EasyBluetooth.Views
{
    public sealed partial class LoginWindow : Window
    {
        /// <summary>
        /// Size used when no saved width exists, and also the lower bound applied to the restored
        /// size before the first resize.
        /// </summary>
        private const int DefaultWindowWidth = 460;
        private const int DefaultWindowHeight = 360;
        /// <summary>
        /// Floors for the dynamic minimum size; the recalculation takes the larger of each floor
        /// and the measured value, so the minimum never drops below 460 x 360 logical pixels.
        /// </summary>
        private const int FallbackMinWindowHeightLogical = 360;     // 逻辑像素，100% 缩放下的“当前截图高度”
        private const int FallbackMinWindowWidthLogical = 460;      // 逻辑像素，可按需要微调
        

        private readonly AppWindow _appWindow;

        /// <summary>
        /// DPI seen on the last minimum-size query; it starts at 96, so the first query on a scaled
        /// display queues one recalculation.
        /// </summary>
        private uint _lastKnownDpi = 96;
        /// <summary>
        /// Current minimums in logical pixels; they are converted to physical pixels only when read
        /// through GetDpiAwareMinSize.
        /// </summary>
        private int _dynamicMinWindowHeightLogical = FallbackMinWindowHeightLogical;
        private int _dynamicMinWindowWidthLogical = FallbackMinWindowWidthLogical;
        /// <summary>
        /// Reason passed with the latest debounce request, used only in debug logging; earlier
        /// reasons are overwritten when requests arrive within the interval.
        /// </summary>
        private string _pendingMinHeightRecalcReason = "Init";

        private WindowStateManager? _windowStateManager;
        private readonly IntPtr _windowHandle;
        /// <summary>
        /// Kept in a field so the same delegate can be passed to RemoveWindowSubclass on close and
        /// stays referenced while the native subclass holds it.
        /// </summary>
        private SubclassNative.SubclassProc? _dpiSubclassProc;
        private DispatcherTimer? _recalculateMinHeightTimer;
        /// <summary>
        /// InfoBar growth state: whether the window was grown for the InfoBar, the physical height
        /// to return to when it hides, and the last InfoBar height in physical pixels.
        /// </summary>
        private bool _infoBarExpansionApplied;
        private int _compactWindowHeightBeforeInfoBar;
        private int _lastInfoBarHeight;

        public LoginViewModel ViewModel { get; }

        public LoginWindow(LoginViewModel viewModel)
        {
            ViewModel = viewModel;
            this.InitializeComponent();
            Localizer.LocalizeObject(this);
            this.RootGrid.DataContext = ViewModel;

            // The native handle is fetched once and reused for DPI queries and subclassing;
            // AppWindow is resolved from it for resizing and moving.
            _windowHandle = WindowNative.GetWindowHandle(this);
            WindowId windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            _appWindow = AppWindow.GetFromWindowId(windowId);

            // 设置窗口大小和恢复位置（使用统一配置）

            // 恢复窗口位置（如果有保存的位置则使用，否则居中）
            RestoreWindowPosition();

            // 使用 WindowStateManager 管理窗口状态
            _windowStateManager = WindowStateBinder.CreateManagerForWindow(
                this, 
                "LoginWindow",
                w => AppSettings.LoginWindowWidth = w,
                h => AppSettings.LoginWindowHeight = h,
                x => AppSettings.LoginWindowX = x,
                y => AppSettings.LoginWindowY = y
            );

            // 让窗口可以调整大小，但不能最大化或最小化
            if (_appWindow.Presenter is OverlappedPresenter presenter)
            {
                // Resizing stays enabled so the user can enlarge the window, while the subclass
                // and the timer keep it from going below the content minimum.
                presenter.IsResizable = true;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }

            this.Title = Localizer.Translate("LoginWindow.Title");
            // Texts are applied here and again on each activation, so a language change made while
            // the window is open appears the next time it is activated.
            ApplyLocalizedUiTexts();
            ViewModel.RefreshLocalizedTexts();

            ViewModel.OnLoginSuccess += OnLoginSuccess;

            this.Activated += LoginWindow_Activated;
            this.SizeChanged += LoginWindow_SizeChanged;
            Closed += OnClosed;

            WindowContentRegistrar.Register(this, new (string, object)[] { ("root", Content) });
            if (RootGrid != null)
            {
                RootGrid.SizeChanged += RootGrid_SizeChanged;
            }
            if (ViewModel is INotifyPropertyChanged vmNotify)
            {
                vmNotify.PropertyChanged += ViewModel_PropertyChanged;
            }

            // The subclass is installed before the first recalculation is queued; that measurement
            // runs 120 ms later on the UI thread, not inside the constructor.
            InitializeDpiAwareMinSize();
            QueueRecalculateMinWindowHeight("Initialize");
            // The task is discarded, so the constructor does not wait for the referral status and
            // any exception stays inside that task.
            _ = ViewModel.LoadReferralStatusAsync();
        }

        private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Content and window size changes both restart the debounce, so a continuous drag
            // resize leads to one remeasure 120 ms after the last change.
            QueueRecalculateMinWindowHeight("RootGridSizeChanged");
        }

        private void LoginWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
        {
            QueueRecalculateMinWindowHeight("WindowSizeChanged");
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only InfoBar visibility, its message and referral visibility trigger a remeasure;
            // other property changes are ignored here.
            if (e.PropertyName == nameof(LoginViewModel.IsInfoOpen)
                || e.PropertyName == nameof(LoginViewModel.InfoMessage)
                || e.PropertyName == nameof(LoginViewModel.IsReferralVisible))
            {
                QueueRecalculateMinWindowHeight($"ViewModel.{e.PropertyName}");
            }
        }

        private void LoginWindow_Activated(object sender, WindowActivatedEventArgs args)
        {
            // Runs on every activation, including each time the window regains focus, not only the
            // first one.
            Localizer.LocalizeObject(this);
            ApplyLocalizedUiTexts();
            ViewModel.RefreshLocalizedTexts();
        }

        private void ApplyLocalizedUiTexts()
        {
            this.Title = Localizer.Translate("LoginWindow.Title");
            PhoneBox.Header = Localizer.Translate("LoginWindow.PhoneBox.Header");
            PhoneBox.PlaceholderText = Localizer.Translate("LoginWindow.PhoneBox.PlaceholderText");
            CodeBox.Header = Localizer.Translate("LoginWindow.CodeBox.Header");
            CodeBox.PlaceholderText = Localizer.Translate("LoginWindow.CodeBox.PlaceholderText");
            CancelButton.Content = Localizer.Translate("LoginWindow.CancelButton.Content");
            LoginButton.Content = Localizer.Translate("LoginWindow.LoginButton.Content");
            // These two keys go through LocalizedOrFallback, so a missing translation shows the
            // built-in Chinese text instead of a blank or the raw key.
            InviteCodeBox.Header = LocalizedOrFallback("LoginWindow.InviteCodeBox.Header", "邀请码（选填）");
            InviteCodeBox.PlaceholderText = LocalizedOrFallback("LoginWindow.InviteCodeBox.PlaceholderText", "请输入 8 位邀请码");
        }

        private static string LocalizedOrFallback(string key, string fallback)
        {
            var value = Localizer.Translate(key);
            // A translation counts as missing when it is null, blank, or exactly equal to the key;
            // for example, if Translate returns "LoginWindow.InviteCodeBox.Header" unchanged, the
            // fallback is returned.
            return !string.IsNullOrWhiteSpace(value) && !string.Equals(value, key, StringComparison.Ordinal)
                ? value
                : fallback;
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Checking CanExecute first means a click while the command is disabled does nothing.
            if (ViewModel.LoginCommand.CanExecute(null))
            {
                ViewModel.LoginCommand.Execute(null);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OnLoginSuccess(ReferralBindOutcomeDto referralBindOutcome)
        {
            // Closing and the app callback are queued onto this window's dispatcher, so they run
            // on the UI thread even when the event is raised elsewhere; if enqueueing fails,
            // neither runs.
            DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    this.Close();
                }
                catch
                {
                    // 忽略关闭失败的异常
                }

                // Because a failed Close is swallowed above, the app still receives the referral
                // outcome.
                App.Current.OnReferralBound(referralBindOutcome);
            });
        }

        private void OnClosed(object sender, WindowEventArgs args)
        {
            // The handler removes itself first, so a repeated Closed event does not repeat the
            // teardown.
            Closed -= OnClosed;

            // 保存窗口位置和大小
            _windowStateManager?.Dispose();
            this.Activated -= LoginWindow_Activated;
            this.SizeChanged -= LoginWindow_SizeChanged;
            if (RootGrid != null)
            {
                RootGrid.SizeChanged -= RootGrid_SizeChanged;
            }
            if (ViewModel is INotifyPropertyChanged vmNotify)
            {
                vmNotify.PropertyChanged -= ViewModel_PropertyChanged;
            }
            // The debounce timer is stopped and dropped so a pending tick cannot measure or resize
            // a closed window.
            if (_recalculateMinHeightTimer != null)
            {
                _recalculateMinHeightTimer.Stop();
                _recalculateMinHeightTimer.Tick -= RecalculateMinHeightTimer_Tick;
                _recalculateMinHeightTimer = null;
            }

            // The login event is unhooked before the view model is disposed, so the window no
            // longer reacts to it.
            ViewModel.OnLoginSuccess -= OnLoginSuccess;

            ViewModel.Dispose();

            if (_dpiSubclassProc != null)
            {
                // Removal passes the same delegate and subclass id (zero) that SetWindowSubclass
                // was given.
                SubclassNative.RemoveWindowSubclass(_windowHandle, _dpiSubclassProc, IntPtr.Zero);
                _dpiSubclassProc = null;
            }

            WindowDetacher.Detach(this);
        }

        private void QueueRecalculateMinWindowHeight(string reason)
        {
            // The timer is created lazily on the first request; every request stops and restarts
            // it, so a burst of events yields one recalculation 120 ms after the last one, tagged
            // with the last reason.
            if (_recalculateMinHeightTimer == null)
            {
                _recalculateMinHeightTimer = new Microsoft.UI.Xaml.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(120)
                };
                _recalculateMinHeightTimer.Tick += RecalculateMinHeightTimer_Tick;
            }

            _pendingMinHeightRecalcReason = reason;
            _recalculateMinHeightTimer.Stop();
            _recalculateMinHeightTimer.Start();
        }

        private void RecalculateMinHeightTimer_Tick(object? sender, object? e)
        {
            // The timer stops itself on each tick, so it fires once per burst and only a new
            // request starts it again.
            _recalculateMinHeightTimer?.Stop();
            RecalculateDynamicMinWindowHeight(_pendingMinHeightRecalcReason);
        }

        private void RecalculateDynamicMinWindowHeight(string reason)
        {
            // Remeasures the content panel, derives new logical minimums, then applies InfoBar
            // growth and the grow-only minimum check; on any exception the previous minimums stay
            // and a warning is logged.
            try
            {
                if (RootGrid == null || LoginContentPanel == null)
                {
                    return;
                }

                // Measuring width is the panel's explicit Width if set, else the grid width minus
                // horizontal padding, else the 460 fallback; an unset Width is NaN, and NaN > 0 is
                // false.
                var availableWidth = LoginContentPanel.Width > 0
                    ? LoginContentPanel.Width
                    : Math.Max(0, RootGrid.ActualWidth - RootGrid.Padding.Left - RootGrid.Padding.Right);

                if (availableWidth <= 0)
                {
                    availableWidth = FallbackMinWindowWidthLogical;
                }

                // 使用当前宽度重新测量内容真实高度（而非固定截图高度）
                LoginContentPanel.Measure(new Windows.Foundation.Size(availableWidth, double.PositiveInfinity));
                // After measuring with unbounded height, DesiredSize.Height is the height the
                // content needs at that width.
                var contentDesiredHeight = LoginContentPanel.DesiredSize.Height;

                var contentVerticalPadding = RootGrid.Padding.Top + RootGrid.Padding.Bottom;
                // Example: desired height 300 with 24 top and bottom padding gives ceil(300 + 48 +
                // 16) = 364, which the floor keeps because it exceeds 360.
                var measuredHeight = Math.Ceiling(contentDesiredHeight + contentVerticalPadding + 16);

                // 左右最小宽度：按控件实际需求计算，不再固定死 460
                var sendCodeWidth = SendCodeButton?.ActualWidth > 0 ? SendCodeButton.ActualWidth : 132;
                var phoneMinWidth = 178;                                           // PhoneBox MinWidth
                var codeRowMinWidth = 200 + sendCodeWidth;                         // CodeBox MinWidth + 间距 + 发送按钮
                // Example: a 132-wide send button gives a code row of 332, so content width is
                // max(360, 178, 332) = 360; with 24 padding on each side the measured width is 360
                // + 48 + 12 = 420, which the 460 floor raises to 460.
                var requiredContentWidth = Math.Max(360, Math.Max(phoneMinWidth, codeRowMinWidth));
                var measuredWidth = Math.Ceiling(requiredContentWidth + RootGrid.Padding.Left + RootGrid.Padding.Right + 12);

                var nextMinHeight = (int)Math.Max(FallbackMinWindowHeightLogical, measuredHeight);
                var nextMinWidth = (int)Math.Max(FallbackMinWindowWidthLogical, measuredWidth);

                // Each minimum is overwritten and logged only when its value actually changes.
                if (nextMinHeight != _dynamicMinWindowHeightLogical)
                {
                    _dynamicMinWindowHeightLogical = nextMinHeight;
                    Logger.Debug($"[LoginWindow] 动态最小高度更新: logical={_dynamicMinWindowHeightLogical}, content={contentDesiredHeight:F1}, reason={reason}");
                }

                if (nextMinWidth != _dynamicMinWindowWidthLogical)
                {
                    _dynamicMinWindowWidthLogical = nextMinWidth;
                    Logger.Debug($"[LoginWindow] 动态最小宽度更新: logical={_dynamicMinWindowWidthLogical}, sendButton={sendCodeWidth:F1}, reason={reason}");
                }

                // InfoBar growth runs before the minimum check, so the check sees the size after
                // any InfoBar resize.
                AdjustWindowHeightForStatusInfoBar();

                // 自动扩展窗口尺寸：如果窗口当前小于动态最小值，立即 Resize（仅向上扩展）
                EnsureWindowNotSmallerThanDynamicMin();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[LoginWindow] 动态最小高度计算失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 当窗口当前尺寸小于动态计算的最小宽高时，立即 Resize 到安全范围。
        /// 仅执行「向上扩展」—— 绝不收缩用户已经拉大的窗口。
        /// </summary>
        private void EnsureWindowNotSmallerThanDynamicMin()
        {
            try
            {
                // Both bounds are physical pixels, the same unit as AppWindow.Size.
                var (minW, minH) = GetDpiAwareMinSize();
                var currentSize = _appWindow.Size;

                var currentIsSmaller = currentSize.Width < minW || currentSize.Height < minH;
                if (!currentIsSmaller)
                {
                    return; // 绝不收缩，用户已自行拉大则完全尊重
                }

                // Each dimension is raised only if it is below its minimum; for example, 500 x 300
                // against a 460 x 360 minimum becomes 500 x 360.
                var targetWidth = Math.Max(currentSize.Width, minW);
                var targetHeight = Math.Max(currentSize.Height, minH);

                _appWindow.Resize(new SizeInt32(targetWidth, targetHeight));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[LoginWindow] 自动扩展窗口尺寸失败: {ex.Message}");
            }
        }

        private void AdjustWindowHeightForStatusInfoBar()
        {
            try
            {
                if (StatusInfoBar == null)
                {
                    return;
                }

                // The InfoBar counts as shown only when the view model reports it open and it has
                // been laid out with a nonzero height.
                var infoBarVisible = ViewModel.IsInfoOpen && StatusInfoBar.ActualHeight > 0;
                var currentSize = _appWindow.Size;
                var (_, minH) = GetDpiAwareMinSize();

                if (!infoBarVisible)
                {
                    // Hiding with no earlier growth changes nothing; after growth, the window
                    // returns to its recorded pre-InfoBar height, never below the current minimum,
                    // and the growth state is reset.
                    if (!_infoBarExpansionApplied)
                    {
                        return;
                    }

                    var compactHeight = Math.Max(minH, _compactWindowHeightBeforeInfoBar);
                    if (currentSize.Height != compactHeight)
                    {
                        _appWindow.Resize(new SizeInt32(currentSize.Width, compactHeight));
                    }

                    _infoBarExpansionApplied = false;
                    _compactWindowHeightBeforeInfoBar = 0;
                    _lastInfoBarHeight = 0;
                    return;
                }

                // ActualHeight is in logical pixels, so it is scaled by DPI to match AppWindow
                // sizes; at 120 DPI a 48-high InfoBar becomes 60 physical pixels and the padding
                // becomes 20.
                var dpi = _windowHandle == IntPtr.Zero ? 96 : DpiHelper.GetDpiForWindow(_windowHandle);
                var scale = dpi / 96.0;
                var infoBarHeight = (int)Math.Ceiling(StatusInfoBar.ActualHeight * scale);
                var bottomSafetyPadding = (int)Math.Ceiling(16 * scale);

                if (!_infoBarExpansionApplied)
                {
                    // On first appearance the current height is recorded as the compact height,
                    // and the window grows only if it is shorter than compact + InfoBar + padding;
                    // at 96 DPI, 360 + 48 + 16 = 424.
                    _compactWindowHeightBeforeInfoBar = currentSize.Height;
                    _lastInfoBarHeight = infoBarHeight;
                    _infoBarExpansionApplied = true;

                    var expandedHeight = Math.Max(minH, _compactWindowHeightBeforeInfoBar + infoBarHeight + bottomSafetyPadding);
                    if (currentSize.Height < expandedHeight)
                    {
                        _appWindow.Resize(new SizeInt32(currentSize.Width, expandedHeight));
                    }
                    return;
                }

                // 展开态下，如果 InfoBar 高度增大，继续同步窗口高度
                if (infoBarHeight > _lastInfoBarHeight)
                {
                    // While grown, only an increase in InfoBar height grows the window further, by
                    // the difference; a shrinking InfoBar leaves the window unchanged and just
                    // updates the stored height.
                    var expandedHeight = Math.Max(minH, currentSize.Height + (infoBarHeight - _lastInfoBarHeight));
                    _appWindow.Resize(new SizeInt32(currentSize.Width, expandedHeight));
                }

                _lastInfoBarHeight = infoBarHeight;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[LoginWindow] 调整提示信息窗口高度失败: {ex.Message}");
            }
        }

        private (int minWidth, int minHeight) GetDpiAwareMinSize()
        {
            // Scales the logical minimums by window DPI / 96 and rounds; at 144 DPI, 460 x 360
            // becomes 690 x 540. A zero handle is treated as 96 DPI.
            var dpi = _windowHandle == IntPtr.Zero ? 96 : DpiHelper.GetDpiForWindow(_windowHandle);
            var scale = dpi / 96.0;

            // A DPI change noticed here queues a remeasure of the logical minimums; this can
            // happen while answering WM_GETMINMAXINFO.
            if (dpi != _lastKnownDpi)
            {
                _lastKnownDpi = dpi;
                QueueRecalculateMinWindowHeight("DpiChanged");
            }

            var minWidth = (int)Math.Round(_dynamicMinWindowWidthLogical * scale);
            var minHeight = (int)Math.Round(_dynamicMinWindowHeightLogical * scale);
            return (minWidth, minHeight);
        }

        /// <summary>
        /// Only WM_GETMINMAXINFO is handled: the MINMAXINFO at lParam is copied out, its minimum
        /// tracking size set to the physical minimum, and copied back, which stops drag-resizing
        /// below it; zero is returned for it.
        /// </summary>
        private nint WindowProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            const int WM_GETMINMAXINFO = 0x0024;

            if (msg == WM_GETMINMAXINFO)
            {
                var (minWidth, minHeight) = GetDpiAwareMinSize();
                var mmi = Marshal.PtrToStructure<DpiHelper.MinMaxInfo>(lParam);
                mmi.ptMinTrackSize.X = minWidth;
                mmi.ptMinTrackSize.Y = minHeight;
                Marshal.StructureToPtr(mmi, lParam, false);
                handled = true;
            }

            return IntPtr.Zero;
        }

        private void InitializeDpiAwareMinSize()
        {
            if (_windowHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                // The callback forwards to WindowProc and passes every message it leaves unhandled
                // to DefSubclassProc, so normal window processing continues.
                _dpiSubclassProc = (hWnd, msg, wParam, lParam, uIdSubclass, dwRefData) =>
                {
                    bool handled = false;
                    var result = WindowProc(hWnd, (int)msg, wParam, lParam, ref handled);
                    return handled
                        ? result
                        : SubclassNative.DefSubclassProc(hWnd, msg, wParam, lParam, uIdSubclass, dwRefData);
                };

                var success = SubclassNative.SetWindowSubclass(_windowHandle, _dpiSubclassProc, IntPtr.Zero, IntPtr.Zero);
                // SetWindowSubclass returns zero on failure; the window then has no drag limit,
                // and only the timer-driven growth enforces the minimum.
                if (success == 0)
                {
                    Logger.Warning("[LoginWindow] SetWindowSubclass 调用失败");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[LoginWindow] 初始化 DPI 感知最小尺寸失败: {ex.Message}");
            }
        }
        
        private void RestoreWindowPosition()
        {
            try
            {
                // 首先恢复窗口大小（使用统一配置）
                var width = AppSettings.LoginWindowWidth is int savedWidth && savedWidth > 0
                    ? savedWidth
                    : DefaultWindowWidth;
                // Only the width comes from settings; the height always starts at the default, and
                // both are raised to at least the defaults before resizing.
                var height = DefaultWindowHeight;

                // 确保窗口大小不小于最小值
                width = Math.Max(width, DefaultWindowWidth);
                height = Math.Max(height, DefaultWindowHeight);
                _appWindow.Resize(new SizeInt32(width, height));

                // 获取窗口句柄和显示区域
                var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
                var windowId = Win32Interop.GetWindowIdFromWindow(hWnd);
                // With DisplayAreaFallback.Primary, the primary display is used when the window
                // maps to no display.
                var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);

                if (displayArea == null)
                {
                    return;
                }

                var workArea = displayArea.WorkArea;

                // 如果有保存的位置，使用保存的位置
                if (AppSettings.LoginWindowX.HasValue &&
                    AppSettings.LoginWindowY.HasValue)
                {
                    // A saved position is used only if its top-left corner lies in the work area
                    // with more than 100 pixels to spare on the right and bottom; otherwise the
                    // window is centered.
                    var x = AppSettings.LoginWindowX.Value;
                    var y = AppSettings.LoginWindowY.Value;

                    // 确保窗口在工作区域内
                    if (x >= workArea.X && x < workArea.X + workArea.Width - 100 &&
                        y >= workArea.Y && y < workArea.Y + workArea.Height - 100)
                    {
                        _appWindow.Move(new PointInt32(x, y));
                        return;
                    }
                }

                // 否则居中显示
                var centerX = workArea.X + (workArea.Width - width) / 2;
                // Example: a 1920 x 1040 work area at 0,0 with a 460 x 360 window puts the
                // top-left at (730, 340).
                var centerY = workArea.Y + (workArea.Height - height) / 2;
                _appWindow.Move(new PointInt32(centerX, centerY));
            }
            catch
            {
                // 忽略错误，使用默认位置
            }
        }
    }

    /// <summary>
    /// Inverts a bool in both directions, so it works for two-way bindings; the value is unboxed
    /// directly, so null or a non-bool throws.
    /// </summary>
    public class BoolNegationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            return !(bool)value;
        }
    }

    /// <summary>
    /// Maps true to Visible and false to Collapsed; it is one-way only, since ConvertBack throws.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Gives Error for true and Success for false, so one flag picks the InfoBar style; one-way
    /// only, since ConvertBack throws.
    /// </summary>
    public class BoolToSeverityConverter : Microsoft.UI.Xaml.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            var isError = (bool)value;
            return isError ? InfoBarSeverity.Error : InfoBarSeverity.Success;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }
}
