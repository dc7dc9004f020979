/*
 * Sizes the main window to fit its content and keeps it from shrinking below a minimum that scales
 * with DPI; it also wires up the sidebar guide card. Content size changes go to
 * ScheduleWindowResize, which debounces them into one OnResizeDebounceTick. That tick calls
 * ResizeWindowToContent, which measures the header, body and footer panels into contentWidth and
 * then lets EnsureWindowMinimumSize grow the window if it is too small. The same minimum from
 * GetMinimumWindowSize is written into message 36 by the subclassed window procedure, so dragging
 * the border stops at that size. ResizeWindow applies a requested size inside a windowStateManager
 * BeginInit/EndInit pair. The shared state is contentWidth, lastDpi and pendingResizeStage.
 */
#pragma warning disable CA1416, CA1422

using System;
using App.Battery.Protocol;
using App.Interop;
using App.Taskbar;
using Core;
using H.NotifyIcon;
using Localization;
using Localization2;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace App.Controls
{
    /// <summary>
    /// 主窗口 / Main window
    /// 管理主窗口的显示、UI交互和各项功能模块
    /// Manages the main window's display, UI interactions, and feature modules
    /// </summary>
    public sealed partial class MainWindow2 : Window, IDisposable
    {
        /// <summary>
        /// 获取视图模型 / Gets the view model
        /// </summary>
        public global::EasyBluetooth.ViewModels.MainWindowViewModel ViewModel => mainViewModel;
        // 视图模型实例 / View model instance
        private readonly global::EasyBluetooth.ViewModels.MainWindowViewModel mainViewModel;

        /// <summary>
        /// Every sizing method returns early while this is null, so nothing is resized until it is
        /// assigned.
        /// </summary>
        private AppWindow? appWindow;

        #region 多窗口计数与生命周期控制 / Multi-Window Counting & Lifecycle Control
        private static int instanceCounter = 0;
        private bool isShutdown = false;
        private bool disposed = false;
        #endregion

        private readonly DispatcherQueue dispatcherQueue;  // UI 线程调度器 / UI thread dispatcher
        private bool isDraggingWindow = false;
        private Windows.Foundation.Point dragStartCursor;
        private PointInt32 dragStartWindowPosition;

        #region 任务栏图标 / Taskbar Icon
        private TaskbarIcon trayIcon;
        private MenuFlyoutItem activationMenuItem;
        private TrayController trayController;
        private MenuFlyoutItem firstInfoItem;
        private MenuFlyoutItem secondInfoItem;
        private System.Drawing.Icon? currentIcon;  // 图标 / Icon
        #endregion

        private bool isBatteryIconShown = false;
        /// <summary>
        /// While this is zero, GetScaleFactor returns 1.0, GetMinimumWindowSize assumes 96 DPI and
        /// InstallWindowProc installs nothing.
        /// </summary>
        private nint windowHandle = nint.Zero;   // 当前窗口句柄(缓存) / Current HWND window handle (cached)

        #region 动画与视觉效果 / Animation & Visual Effects
        // 设备详情独立窗口 / Standalone device details window
        private global::EasyBluetooth.Views.DeviceDetailsWindow? reusableDetailsWindow;
        // Announcement details window
        private global::EasyBluetooth.Views.AnnouncementDetailsWindow? announcementDetailsWindow;

        private Microsoft.UI.Xaml.DispatcherTimer? refreshTimer;

        private Microsoft.UI.Xaml.Media.Animation.Storyboard? spinStoryboard;

        private const string ClipboardOutlinePath = "M9 4V3C9 2.44772 9.44772 2 10 2H14C14.5523 2 15 2.44772 15 3V4H18C18.5523 4 19 4.44772 19 5V21C19 21.5523 18.5523 22 18 22H6C5.44772 22 5 21.5523 5 21V5C5 4.44772 5.44772 4 6 4H9Z";
        private const string ClipboardAlertPath = "M11 6H7V20H17V6H13V4H11V6ZM9 4V3C9 2.44772 9.44772 2 10 2H14C14.5523 2 15 2.44772 15 3V4H18C18.5523 4 19 4.44772 19 5V21C19 21.5523 18.5523 22 18 22H6C5.44772 22 5 21.5523 5 21V5C5 4.44772 5.44772 4 6 4H9Z";

        private bool isAnnouncementsPanelVisible = false;
        #endregion

        #region 窗口动态尺寸计算 / Dynamic window size calculation

        private const double CollapsedWidth = 380.0;

        private const int TitleBarPadding = 9;

        private const int ItemSpacing = 5;

        private WindowStateManager windowStateManager = null!;

        private global::EasyBluetooth.Models.DeviceModel? draggedDevice;

        private global::EasyBluetooth.Views.DragDropStackPanel? dragDropPanel;

        private Microsoft.UI.Xaml.DispatcherTimer? dragTimer;

        private static int loadedCardCount = 0;

        private static int unloadedCardCount = 0;
        #endregion

        private Windows.Foundation.TypedEventHandler<object, Microsoft.UI.Xaml.WindowActivatedEventArgs>? activatedHandler;

        // WndProc 子类化回调引用(防止被 GC 回收) / WndProc subclass callback reference (prevents GC)
        private SubclassNative.SubclassProc subclassProc = null!;

        private HotkeyManager hotkeyManager = null!;

        private DeviceNotifier deviceNotifier = null!;

        private HudPresenter hudPresenter = null!;

        // 动态窗口尺寸常量 / Dynamic window size constants
        private const int MinWindowWidth = 520;     // 最小布局宽度(96 DPI) / Min layout width (96 DPI)
        /// <summary>
        /// Floor in physical pixels, applied after DPI scaling; at 96 DPI the minimum width is
        /// therefore at least 700 even though contentWidth itself is floored only at MinWindowWidth
        /// (520).
        /// </summary>
        private const int MinPhysicalWidth = 700;
        private const int MinHeightDip = 0;

        // 尺寸重算防抖计时器 / Resize debounce timer
        private DispatcherTimer? resizeDebounceTimer;
        private DispatcherQueueInitializer dispatcherInitializer = null!;
        private DesktopAcrylicController? acrylicController;
        private SystemBackdropConfiguration? backdropConfiguration;

        /// <summary>
        /// Win32 call that frees an icon handle; SetLastError lets a failure code be read
        /// afterwards through Marshal.GetLastWin32Error.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(
            // 图标句柄 / Icon handle
            IntPtr hIcon
        );

        /// <summary>
        /// 获取当前前景窗口句柄 / Get current foreground window handle
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// 获取指定窗口的线程ID和进程ID / Get thread ID and process ID for specified window
        /// </summary>
        /// <param name="hWnd">窗口句柄 / Window handle</param>
        /// <param name="lpdwProcessId">接收进程ID / Receives process ID</param>
        /// <returns>线程ID，失败返回0 / Thread ID, returns 0 on failure</returns>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// 将指定窗口设置为前台窗口 / Set specified window as foreground window
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// 显示/隐藏窗口 / Show/hide window
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// 检查窗口是否最小化 / Check if window is minimized
        /// </summary>
        /// <param name="hWnd">窗口句柄 / Window handle</param>
        /// <returns>true表示已最小化，false表示未最小化 / True if minimized, false otherwise</returns>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        #region 侧边栏引导卡片 / Sidebar Guide Card
        internal global::EasyBluetooth.Views.PluginGuideCard GuideCard => pluginGuideCard;

        /// <summary>
        /// True only when the window is not disposed, not hidden to the tray, rootGrid is loaded
        /// and has a XamlRoot, and no announcement details window is open; WinUI needs a XamlRoot
        /// to host flyouts and dialogs.
        /// </summary>
        internal bool GuideCanInvite =>
            !disposed &&
            !isHiddenToTray &&
            rootGrid.IsLoaded &&
            rootGrid.XamlRoot is not null &&
            announcementDetailsWindow is null;

        /// <summary>
        /// Attaches the guide card to rootGrid and fills localized texts for the menu items,
        /// subtitle and action button. The invite button's automation name goes through
        /// PluginGuideController.Localize rather than Localizer.Translate. The window registers
        /// with the app's plugin guide only as the last step.
        /// </summary>
        private void InitializeGuide()
        {
            pluginGuideCard.Attach(rootGrid);

            showMenuItem.Text = Localizer.Translate(StringTable.MU());
            connectMenuItem.Text = Localizer.Translate(StringTable.Mu());
            disconnectMenuItem.Text = Localizer.Translate(StringTable.MV());
            subtitleText.Text = Localizer.Translate(StringTable.Mv());
            guideActionButton.Content = Localizer.Translate(StringTable.MW());
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(guideInviteButton, PluginGuideController.Localize(StringTable.Mw()));
            global::EasyBluetooth.App.Current.PluginGuide.AttachWindow(this);
        }

        internal void SetGuideVisibility(bool showGuideBorder, bool showDetailsBorder)
        {
            pluginGuideBorder.Visibility = showGuideBorder ? Visibility.Visible : Visibility.Collapsed;
            detailsBorder.Visibility = showDetailsBorder ? Visibility.Visible : Visibility.Collapsed;
            // The card moves with the details border: it goes to row 0 when details are shown and
            // to row 2 when they are hidden.
            Grid.SetRow(pluginGuideCard, showDetailsBorder ? 0 : 2);
        }

        private void OnGuideActionClick(object sender, RoutedEventArgs e)
        {
            // One handler serves several buttons; the guide action button starts the invitation
            // with one key and any other sender uses the other.
            global::EasyBluetooth.App.Current.PluginGuide.StartInvitation(
                sender == (object)guideActionButton
                    ? StringTable.Mx()
                    : StringTable.MX());
        }
        #endregion

        private void ShowMainWindow2()
        {
            // The plugin guide is shown before the saved window placement is applied.
            global::EasyBluetooth.App.Current.ShowPluginGuide();

            this.ApplyWindowPlacement();
        }

        /// <summary>获取进程私有内存(MB) / Get process private memory (MB)</summary>
        private static long GetPrivateMemoryMb()
        {
            using (System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess())
            {
                // Integer division truncates bytes to whole MiB, for example 157,286,399 bytes
                // gives 149.
                return process.PrivateMemorySize64 / 1024L / 1024L;
            }
        }

        /// <summary>获取当前窗口 DPI 缩放比例（基准 96 DPI）/ Get current window DPI scale (baseline 96 DPI)</summary>
        private double GetScaleFactor()
        {
            if (windowHandle == nint.Zero)
            {
                return 1.0;
            }

            // Example: 144 DPI gives 144 / 96 = 1.5, and 120 DPI gives 1.25.
            uint dpi = DpiHelper.GetDpiForWindow(windowHandle);
            return dpi / 96.0;
        }

        private void AttachGuideSizeHandler()
        {
            // 布局实际宽度变化时重新计算尺寸 / Recalculate size on layout width change
            if (contentHost != null)
            {
                // Without contentHost no layout changes are tracked, but the initial resize below
                // is still scheduled.
                contentHost.SizeChanged += OnContentSizeChanged;
            }

            this.ScheduleWindowResize(StringTable.MY());
        }

        private void OnContentSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Each size change of the content restarts the debounce instead of resizing at once.
            this.ScheduleWindowResize(StringTable.My());
        }

        /// <summary>
        /// 防抖调度窗口尺寸重算 / Debounced scheduling of window size recalculation
        /// </summary>
        /// <param name="stage">日志标识 / Log stage</param>
        private void ScheduleWindowResize(string stage)
        {
            // The timer is created and its Tick subscribed only once, so repeated calls never add
            // duplicate handlers.
            if (resizeDebounceTimer == null)
            {
                // 创建新的计时器实例 / Create new timer instance
                resizeDebounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(120)
                };
                // 绑定Tick事件处理器 / Bind Tick event handler
                resizeDebounceTimer.Tick += OnResizeDebounceTick;
            }

            // Only the latest stage is kept for the log. Stop then Start restarts the 120 ms
            // interval, so a burst of calls yields a single resize 120 ms after the last one.
            pendingResizeStage = stage;
            resizeDebounceTimer.Stop();
            resizeDebounceTimer.Start();
        }

        private void OnResizeDebounceTick(object sender, object e)
        {
            // A DispatcherTimer keeps ticking until stopped; stopping it here makes each burst
            // resize exactly once.
            resizeDebounceTimer?.Stop();
            this.ResizeWindowToContent(pendingResizeStage);
        }

        private void ResizeWindowToContent(string stage)
        {
            try
            {
                // 优先使用实测布局宽度，首次布局前回落到样式最小宽度 / Prefer measured width, fall back to style MinWidth before layout
                double headerWidth = GetElementWidth(headerPanel);
                double bodyWidth = GetElementWidth(bodyPanel);
                double footerWidth = GetElementWidth(footerPanel);
                double titleBarInset = GetTitleBarRightInset();
                // The three panel widths are summed, then 56 and 8 DIP plus the title bar inset
                // are added and the total is rounded up. Example: 150 + 200 + 100 + 56 + 46 + 8 =
                // 560. With a smaller sum such as 394, the floor below raises it to 520.
                double totalWidth = Math.Ceiling(headerWidth + bodyWidth + footerWidth + 56 + titleBarInset + 8);
                int newWidth = (int)Math.Max(MinWindowWidth, totalWidth);
                // An unchanged width skips both the log and EnsureWindowMinimumSize, so repeated
                // layout passes with the same widths leave the window alone.
                if (newWidth == contentWidth)
                {
                    return;
                }

                contentWidth = newWidth;
                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.MZ()}{contentWidth}{StringTable.Mz()}{headerWidth.ToString(StringTable.mA())}{StringTable.ma()}{bodyWidth.ToString(StringTable.mA())}{StringTable.mB()}{footerWidth.ToString(StringTable.mA())}{StringTable.mb()}{titleBarInset.ToString(StringTable.mA())}{StringTable.mC()}{stage}",
                    StringTable.mc(), StringTable.mD(), 238);
                // 布局稳定 → 调整窗口尺寸
                // Layout stable → adjust window size
                this.EnsureWindowMinimumSize(stage);
            }
            catch (Exception ex)
            {
                // Failures are only logged, and contentWidth keeps its earlier value.
                global::EasyBluetooth.Services.Logger.Warn(StringTable.md() + ex.Message, StringTable.mc(), StringTable.mD(), 244);
            }
        }

        private void EnsureWindowMinimumSize(string stage)
        {
            if (appWindow == null)
            {
                return;
            }

            try
            {
                // 最大化/最小化窗口不参与尺寸计算 / Maximized/minimized windows are not resized
                if (appWindow.Presenter is OverlappedPresenter presenter &&
                    (presenter.State == OverlappedPresenterState.Maximized || presenter.State == OverlappedPresenterState.Minimized))
                {
                    return;
                }

                var (minWidth, minHeight) = GetMinimumWindowSize();

                var size = appWindow.Size;
                // The window is only ever enlarged, never shrunk. Example: an 800×600 window with
                // a 900×0 minimum becomes 900×600.
                int newWidth = Math.Max(size.Width, minWidth);
                int newHeight = Math.Max(size.Height, minHeight);

                // When both sides already meet the minimum, no Resize call is made and nothing is
                // logged.
                if (newWidth == size.Width && newHeight == size.Height)
                {
                    return;
                }

                appWindow.Resize(new SizeInt32(newWidth, newHeight));
                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.mE()}{size.Width}{StringTable.StringAt609()}{size.Height}{StringTable.Kd()}{newWidth}{StringTable.StringAt609()}{newHeight}{StringTable.mC()}{stage}",
                    StringTable.me(), StringTable.mD(), 274);
            }
            catch (Exception ex)
            {
                global::EasyBluetooth.Services.Logger.Warn(StringTable.mF() + ex.Message, StringTable.me(), StringTable.mD(), 278);
            }
        }

        /// <summary>
        /// 获取元素实际宽度(含外边距) / Get element's actual width (including margin)
        /// </summary>
        /// <param name="element">待测量元素 / Element for width measurement</param>
        /// <returns>实际宽度(DIP) / Actual width (DIP)</returns>
        private static double GetElementWidth(FrameworkElement element)
        {
            // A null element adds nothing to the total width.
            if (element == null)
            {
                return 0;
            }

            // Once layout has run, the real width plus the left and right margins is used.
            double measuredWidth = element.ActualWidth + element.Margin.Left + element.Margin.Right;
            if (element.ActualWidth > 0)
            {
                return measuredWidth;
            }

            // 首次布局 Actual==0 时回落到期望宽度或样式宽度 / Fall back to desired or style width when Actual==0 on first layout
            element.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            if (element.DesiredSize.Width > 0)
            {
                return element.DesiredSize.Width;
            }

            return element.MinWidth;
        }

        /// <summary>标题栏右侧保留宽度(DIP) / Title bar right inset (DIP)</summary>
        private double GetTitleBarRightInset()
        {
            try
            {
                if (appWindow?.TitleBar == null)
                {
                    return 0;
                }

                // RightInset is in physical pixels and is divided by the scale to get DIP, for
                // example 69 px at 1.5 gives 46 DIP. A DPI of 0 would give a scale of 0, which is
                // replaced by 1 to avoid dividing by zero.
                double scale = GetScaleFactor();
                if (scale <= 0)
                {
                    scale = 1;
                }

                return appWindow.TitleBar.RightInset / scale;
            }
            catch
            {
                // Any failure reading the title bar counts as no inset.
                return 0;
            }
        }

        /// <summary>当前 DPI 下的最小窗口尺寸(物理像素) / Minimum window size at current DPI (physical pixels)</summary>
        private (int, int) GetMinimumWindowSize()
        {
            // Without a handle, 96 DPI is assumed and the scale is 1.
            uint dpi = windowHandle == nint.Zero ? 96u : DpiHelper.GetDpiForWindow(windowHandle);
            double scale = dpi / 96.0;
            // A DPI change since the last call requests a fresh width pass, because contentWidth
            // is in DIP and the measured panel widths can change with scaling. The size returned
            // now still uses the old contentWidth.
            if (dpi != lastDpi)
            {
                lastDpi = dpi;
                this.ScheduleWindowResize(StringTable.mf());
            }

            // The width is contentWidth scaled by DPI, then raised to
            // MinPhysicalWidth; the height uses MinHeightDip, which is 0, so the minimum height
            // is always 0. Example: contentWidth 600 at 144 DPI gives max(900, 700) = 900 by 0.
            int minWidth = Math.Max((int)Math.Round(contentWidth * scale), MinPhysicalWidth);
            int minHeight = (int)Math.Round(MinHeightDip * scale);
            global::EasyBluetooth.Services.Logger.Info(
                $"{StringTable.mG()}{DpiHelper.GetDpiForWindow(windowHandle)}{StringTable.mg()}{scale.ToString(StringTable.mH())}{StringTable.mh()}{minWidth}{StringTable.StringAt609()}{minHeight}",
                StringTable.mI(), StringTable.mD(), 348);
            return (minWidth, minHeight);
        }

        /// <summary>
        /// Returns a fixed 700 by 700 DIP square in physical pixels, for example 875×875 at a scale
        /// of 1.25.
        /// </summary>
        private (int, int) GetGuideSize()
        {
            double scale = GetScaleFactor();
            int width = (int)Math.Round(700 * scale);
            int height = (int)Math.Round(700 * scale);
            global::EasyBluetooth.Services.Logger.Info(
                $"{StringTable.mG()}{DpiHelper.GetDpiForWindow(windowHandle)}{StringTable.mg()}{scale.ToString(StringTable.mH())}{StringTable.mi()}{width}{StringTable.StringAt609()}{height}",
                StringTable.mJ(), StringTable.mD(), 367);
            return (width, height);
        }

        /// <summary>
        /// Every message reaches deviceNotifier first, and its result does not stop processing. If
        /// hotkeyManager reports a hotkey, the message is marked handled and processing ends. The
        /// method always returns zero; handled is set only for hotkeys and for message 36.
        /// </summary>
        private unsafe nint HandleWindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            deviceNotifier?.HandleWindowMessage(msg, wParam, lParam);
            if (hotkeyManager?.HandleHotkeyMessage(msg, wParam) ?? false)
            {
                handled = true;
                return IntPtr.Zero;
            }

            // WM_GETMINMAXINFO：写入最小跟踪尺寸 / Write minimum tracking size
            if (msg == 36)
            {
                var (minWidth, minHeight) = GetMinimumWindowSize();
                // lParam points to a MINMAXINFO structure, which is why the method is unsafe.
                // ptMinTrackSize gets the same minimum that EnsureWindowMinimumSize enforces, so a
                // drag-resize stops at the size the code would restore. Calling
                // GetMinimumWindowSize here can also schedule a width pass if the DPI changed.
                DpiHelper.MinMaxInfo* minMaxInfo = (DpiHelper.MinMaxInfo*)lParam;
                minMaxInfo->ptMinTrackSize.X = minWidth;
                minMaxInfo->ptMinTrackSize.Y = minHeight;
                handled = true;
            }

            return IntPtr.Zero;
        }

        private void InstallWindowProc()
        {
            // Without a window handle there is nothing to subclass, so the call is a no-op.
            if (windowHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                // The delegate is stored in the field before it is handed to native code, so it
                // stays reachable for as long as the subclass may call it.
                subclassProc = new SubclassNative.SubclassProc(this.WindowProc);

                // 安装窗口子类过程 / Install window subclass procedure
                nint installed = SubclassNative.SetWindowSubclass(windowHandle, subclassProc, IntPtr.Zero, IntPtr.Zero);

                // SetWindowSubclass returns nonzero on success; a failure is only logged and the
                // window stays without the subclass.
                if (installed != 0)
                {
                    global::EasyBluetooth.Services.Logger.Info(StringTable.mj(), StringTable.mK(), StringTable.mD(), 428);
                }
                else
                {
                    global::EasyBluetooth.Services.Logger.Warn(StringTable.mk(), StringTable.mK(), StringTable.mD(), 432);
                }
            }
            catch (Exception ex)
            {
                // Exceptions during installation are logged and not rethrown.
                global::EasyBluetooth.Services.Logger.Warn(StringTable.mL() + ex.Message, StringTable.mK(), StringTable.mD(), 437);
            }
        }

        /// <summary>
        /// 应用窗口尺寸 / Apply window size
        /// 不低于当前 DPI 下的最小尺寸 / Never below the minimum size at the current DPI
        /// </summary>
        internal void ResizeWindow(int width, int height, bool usedSavedSize)
        {
            // Without an AppWindow the requested size is dropped.
            if (appWindow == null)
            {
                return;
            }

            // The resize is bracketed by BeginInit and EndInit on windowStateManager. EndInit is
            // in finally, so the pair stays balanced even if measuring, resizing or logging
            // throws.
            windowStateManager?.BeginInit();

            try
            {
                // The content width is recalculated first so that the minimum below reflects the
                // current panels, not a stale contentWidth.
                this.ResizeWindowToContent(usedSavedSize ? StringTable.mM() : StringTable.ml());

                // The request is raised to the current minimum. Example: 600×500 requested with a
                // 900×0 minimum becomes 900×500, and the clamp is logged.
                var (minWidth, minHeight) = this.GetMinimumWindowSize();
                int newWidth = Math.Max(width, minWidth);
                int newHeight = Math.Max(height, minHeight);

                if (newWidth != width || newHeight != height)
                {
                    global::EasyBluetooth.Services.Logger.Info(
                        $"{StringTable.mm()}{width}{StringTable.StringAt609()}{height}{StringTable.mN()}{minWidth}{StringTable.StringAt609()}{minHeight}{StringTable.mn()}{newWidth}{StringTable.StringAt609()}{newHeight}",
                        StringTable.mO(), StringTable.mD(), 459);
                }

                // Resize runs even when the size is unchanged; the final log notes whether a saved
                // size was used.
                appWindow.Resize(new SizeInt32(newWidth, newHeight));
                global::EasyBluetooth.Services.Logger.Info(
                    $"{StringTable.mo()}{newWidth}{StringTable.StringAt609()}{newHeight}{StringTable.StringAt610()}{(usedSavedSize ? StringTable.StringAt612() : StringTable.StringAt611())}",
                    StringTable.mO(), StringTable.mD(), 463);
            }
            catch (Exception ex)
            {
                global::EasyBluetooth.Services.Logger.Warn(StringTable.mP() + ex.Message, StringTable.mO(), StringTable.mD(), 467);
            }
            finally
            {
                windowStateManager?.EndInit();
            }
        }
    }
}
