/*
 * A plugin marketplace window: it shows a searchable plugin list held by a view model, turns the
 * user's toggle switch changes into enable or disable requests, and reports each outcome to the
 * app's plugin guide. The constructor wires localization, theme visuals, a minimum size tracker,
 * the restored size and position, and size persistence. InitializeViewModel must be called
 * afterwards to attach the view model, and several members do nothing while ViewModel is null. The
 * shared _suppressToggleHandler flag keeps programmatic IsOn changes from re-entering the toggle
 * handler. OnClosed detaches the guide, unsubscribes events and disposes the helpers and the view
 * model.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using App.Controls;
using App.Taskbar;
using App.Interop;
using Localization2;

namespace EasyBluetooth.Views
{
    /// <summary>
    /// 插件应用市场窗口
    /// </summary>
    public sealed partial class PluginMarketplaceWindow : Window
    {
        internal PluginGuideCard GuideCard => MarketGuideCard;

        /// <summary>
        /// True only after both the root grid and the search box have loaded and a view model has
        /// been attached through InitializeViewModel.
        /// </summary>
        internal bool GuideIsReady => RootGrid.IsLoaded && ViewModel != null && SearchTextBox.IsLoaded;

        internal void FocusGuideSearch()
        {
            SearchTextBox.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Clearing the text raises TextChanged, which updates ViewModel.SearchText and resets the
        /// guide notice when the old text was not empty; focus is then returned to the box.
        /// </summary>
        internal void ClearGuideSearch()
        {
            SearchTextBox.Text = string.Empty;
            FocusGuideSearch();
        }

        /// <summary>
        /// 引导时的低可见性强调：搜索结果较少时，高亮尚未开启且可切换的插件。不影响开关命令。
        /// </summary>
        internal void SetGuideHighlights(bool active)
        {
            // With no view model there are no plugins to mark, so the call is ignored.
            if (ViewModel == null) return;
            // Highlighting applies only during an active guide with a non-blank search that leaves
            // at most three matches; for example, a search with 2 matches can highlight, while one
            // with 4 matches collapses every marker.
            bool show = active
                && !string.IsNullOrWhiteSpace(ViewModel.SearchText)
                && ViewModel.FilteredPlugins.Count <= 3;

            // Iterates all plugins, not only the filtered ones, so that plugins which dropped out
            // of the results are reset to Collapsed.
            foreach (var plugin in ViewModel.Plugins)
            {
                bool highlight = show
                    && !plugin.IsEnabled
                    && plugin.IsToggleEnabled
                    && ViewModel.FilteredPlugins.Contains(plugin);
                plugin.GuideToggleHighlight = highlight ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 插件市场 ViewModel
        /// </summary>
        public PluginMarketplaceViewModel ViewModel { get; private set; }

        // 窗口状态管理
        private AppWindow? _appWindow;
        private WindowStateManager? _windowStateManager;
        /// <summary>
        /// Native handle captured once in the constructor and given to the minimum size tracker.
        /// </summary>
        private readonly nint _windowHandle;
        private WindowMinSizeTracker? _minSizeGuard;
        private readonly WindowThemeHost _themeHelper;
        /// <summary>
        /// While true, every Toggled event from any plugin switch returns at once; it is set during
        /// a running enable or disable request and during programmatic restores.
        /// </summary>
        private bool _suppressToggleHandler = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        public PluginMarketplaceWindow()
        {
            // The generated controls must exist before the guide card is attached to RootGrid and
            // before any control text is set.
            InitializeComponent();
            MarketGuideCard.Attach(RootGrid);

            Localizer.LocalizeObject(this);
            // The close button text is set explicitly after the object-wide localization pass.
            CloseMarketplaceButton.Content = Localizer.Translate("Common.Close");

            // 如果构造期间（窗口就绪前）语言偏好尚未确定，
            // 第一次 Activated 时再刷一次，确保窗口使用用户保存的语言显示。
            Activated += PluginMarketplaceWindow_ActivatedForLocalization;

            // 获取窗口句柄和 AppWindow
            _windowHandle = WindowNative.GetWindowHandle(this);
            // The AppWindow is resolved from the native handle because resizing, moving and
            // theming go through AppWindow.
            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            _appWindow = AppWindow.GetFromWindowId(windowId);

            // 初始化窗口主题
            _themeHelper = new WindowThemeHost(this, _appWindow, () => Content as FrameworkElement, ApplyThemeVisuals, AppTitleBar);
            // Theme handling calls back into ApplyThemeVisuals, so the card styles are refreshed
            // whenever the skin is applied.
            _themeHelper.Attach();

            // 初始化最小窗口尺寸守卫
            InitializeMinSizeGuard();

            // 恢复窗口大小和位置
            RestoreWindowState();

            // 初始化窗口状态管理器
            _windowStateManager = WindowStateBinder.CreateStandard(this,
                nameof(PluginMarketplaceWindow),
                w => AppSettings.PluginMarketplaceWindowWidth = w,
                h => AppSettings.PluginMarketplaceWindowHeight = h,
                x => AppSettings.PluginMarketplaceWindowX = x,
                y => AppSettings.PluginMarketplaceWindowY = y);

            // Each size change asks the tracker to recompute the minimum; the string only labels
            // the reason.
            SizeChanged += PluginMarketplaceWindow_SizeChanged;
            Closed += OnClosed;

            // 注册窗口内容
            WindowContentRegistrar.Register(this, new (string, object)[] { ("root", Content) });
        }

        private void PluginMarketplaceWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
        {
            _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");
        }

        /// <summary>
        /// 关闭按钮点击事件
        /// </summary>
        private void CloseMarketplaceButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 第一次 Activated 时应用本地化并修正窗口标题（构造期间语言可能尚未确定）
        /// </summary>
        private void PluginMarketplaceWindow_ActivatedForLocalization(object sender, WindowActivatedEventArgs e)
        {
            // Unsubscribing first makes this handler run only on the first activation.
            Activated -= PluginMarketplaceWindow_ActivatedForLocalization;
            Localizer.LocalizeObject(this);
            // ApplyStaticText does nothing if the view model is not attached yet; in that case
            // InitializeViewModel applies the texts later.
            ApplyStaticText();
            Logger.WriteInfo($"[I18N-DIAG] PluginMarketplaceWindow localized on first Activated, lang={Localizer.CurrentLanguage}, pref={AppSettings.UiLanguagePreference}");
        }

        public void InitializeViewModel(PluginMarketplaceViewModel vm)
        {
            // Initialize runs before ApplyStaticText because every static text apart from the
            // trial hint is read from the view model.
            ViewModel = vm;
            ViewModel.Initialize();
            ApplyStaticText();
            // This raises TextChanged, but the text equals ViewModel.SearchText, so the ordinal
            // check there skips the update and the guide reset.
            SearchTextBox.Text = ViewModel.SearchText;
        }

        private void ApplyStaticText()
        {
            if (ViewModel == null) return;
            Title = ViewModel.WindowTitleText;
            AddonPackLabelTextBlock.Text = ViewModel.AddonPackLabelText;
            // The trial hint is built by joining two separately translated pieces.
            TrialHintTextBlock.Text = Localizer.Translate("PluginMarketplaceWindow.TrialHintPrefix.Text")
                                    + Localizer.Translate("PluginMarketplaceWindow.TrialHintHighlight.Text");
            BuyButton.Content = ViewModel.BuyButtonText;
            SearchTextBox.PlaceholderText = ViewModel.SearchPlaceholderText;
            NoSearchResultsTextBlock.Text = ViewModel.NoSearchResultsText;
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Events that arrive before a view model is attached are dropped.
            if (ViewModel == null || sender is not TextBox textBox) return;
            string newSearch = textBox.Text ?? string.Empty;
            // An ordinal comparison skips redundant writes, so echoes of the current text never
            // reset the guide notice.
            if (!string.Equals(ViewModel.SearchText, newSearch, StringComparison.Ordinal))
            {
                ViewModel.SearchText = newSearch;
                App.Current.PluginGuide.ResetMarketplaceNotice(this);
            }
        }

        private void ApplyThemeVisuals(ThemeService.ThemeSkin displaySkin)
        {
            // The root always uses the fallback brush; the cards follow it only for dark skins.
            RootGrid.Background = WindowThemeHost.GetFallbackBrush();
            bool transparent = WindowThemeHost.IsDarkSkin(displaySkin);
            ApplyCardBackgroundOverride("PluginMarketplaceSectionCardStyle", transparent);
            ApplyCardBackgroundOverride("PluginMarketplaceItemCardStyle", transparent);
        }

        #region 市场通透皮肤

        /// <summary>
        /// 从根容器的资源字典按 key 取样式，深度扫描可视树，把仍然挂着该样式的 Border 背景替换为窗口后备画刷，
        /// 非通透时清除本地值。只动当前仍在树内的元素。
        /// </summary>
        private void ApplyCardBackgroundOverride(string styleKey, bool transparent)
        {
            // Returns quietly when the content is not a FrameworkElement, or when the key is
            // missing or does not resolve to a Style.
            if (Content is not FrameworkElement root
                || !root.Resources.TryGetValue(styleKey, out var resource)
                || resource is not Style targetStyle)
                return;

            ApplyCardBackgroundRecursive(root, targetStyle, transparent);
        }

        /// <summary>
        /// Depth-first walk of the visual tree; a Border matches only if it carries exactly the
        /// same Style instance.
        /// </summary>
        private static void ApplyCardBackgroundRecursive(DependencyObject node, Style targetStyle, bool transparent)
        {
            if (node is Border border && border.Style == targetStyle)
            {
                // Dark skins set a local fallback background; otherwise clearing the local value
                // lets the style's own background apply again.
                if (transparent)
                    border.Background = WindowThemeHost.GetFallbackBrush();
                else
                    border.ClearValue(Border.BackgroundProperty);
            }

            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
                ApplyCardBackgroundRecursive(VisualTreeHelper.GetChild(node, i), targetStyle, transparent);
        }

        #endregion

        #region Toggle内部事件处理

        /// <summary>
        /// 判断本次状态变化是否来自用户交互。
        /// 只有真实的键盘/指针输入才应发起副作用操作；
        /// 程序化恢复与绑定初始同步都可能触发同样的状态变化，必须忽略。
        /// </summary>
        private static bool IsUserInitiatedToggle(ToggleSwitch toggleSwitch)
        {
            // Programmatic and Unfocused states count as non-user, so only keyboard or pointer
            // focus passes.
            return toggleSwitch.FocusState == FocusState.Keyboard
                || toggleSwitch.FocusState == FocusState.Pointer;
        }

        /// <summary>
        /// 将 ToggleSwitch 视觉状态恢复到非用户来源的状态。
        /// 显式抑制副作用，避免恢复过程再次落入启停命令逻辑。
        /// </summary>
        private void RestoreToggleVisualState(ToggleSwitch toggleSwitch, bool isOn)
        {
            // The earlier value is kept and put back in finally, so a restore that runs while a
            // toggle request has the flag set does not clear it early.
            bool previousSuppress = _suppressToggleHandler;
            _suppressToggleHandler = true;
            try
            {
                toggleSwitch.IsOn = isOn;
            }
            finally
            {
                _suppressToggleHandler = previousSuppress;
            }
        }

        #endregion

        #region 窗口状态管理

        private void RestoreWindowState()
        {
            // 获取保存的大小或使用默认值
            bool hasSavedSize = AppSettings.PluginMarketplaceWindowWidth.HasValue &&
                                AppSettings.PluginMarketplaceWindowHeight.HasValue;
            // Either dimension missing makes both fall back to the 720 by 592 default.
            int width = hasSavedSize ? AppSettings.PluginMarketplaceWindowWidth!.Value : 720;
            int height = hasSavedSize ? AppSettings.PluginMarketplaceWindowHeight!.Value : 592;

            // The tracker created earlier in the constructor receives width and height by
            // reference and may adjust them before the resize; this is skipped if no tracker
            // exists.
            _minSizeGuard?.ClampToMinSize(ref width, ref height);

            try
            {
                nint hWnd = WindowNative.GetWindowHandle(this);
                WindowId windowId = Win32Interop.GetWindowIdFromWindow(hWnd);

                _appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));

                if (AppSettings.PluginMarketplaceWindowX.HasValue &&
                    AppSettings.PluginMarketplaceWindowY.HasValue)
                {
                    DisplayArea displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                    if (displayArea != null)
                    {
                        Windows.Graphics.RectInt32 workArea = displayArea.WorkArea;
                        int savedX = AppSettings.PluginMarketplaceWindowX.Value;
                        int savedY = AppSettings.PluginMarketplaceWindowY.Value;

                        // A saved top-left corner is kept only inside the work area and at least
                        // 100 pixels from its right and bottom edges; for a work area at X 0 and
                        // width 1920, X 1819 is kept, while X 1820 centres the window.
                        if (savedX >= workArea.X && savedX < workArea.X + workArea.Width - 100 &&
                            savedY >= workArea.Y && savedY < workArea.Y + workArea.Height - 100)
                        {
                            _appWindow.Move(new Windows.Graphics.PointInt32(savedX, savedY));
                        }
                        else
                        {
                            CenterWindow(width, height);
                        }
                    }
                }
                else
                {
                    // With no saved position, the window is centred at the size it was just given.
                    CenterWindow(width, height);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"[PluginMarketplaceWindow] 恢复窗口状态失败: {ex.Message}");
            }
        }

        /// <summary>
        /// When no display area is found, the window is not moved, and failures are only logged.
        /// </summary>
        private void CenterWindow(int width, int height)
        {
            try
            {
                nint hWnd = WindowNative.GetWindowHandle(this);
                WindowId windowId = Win32Interop.GetWindowIdFromWindow(hWnd);
                DisplayArea displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);

                if (displayArea != null)
                {
                    Windows.Graphics.RectInt32 workArea = displayArea.WorkArea;
                    // Centring uses the work area, not the full screen; for a width of 1920 and a
                    // window width of 720, x is 600, and for a height of 1040 and a window height
                    // of 592, y is 224. A window larger than the work area gets a negative offset.
                    int x = workArea.X + (workArea.Width - width) / 2;
                    int y = workArea.Y + (workArea.Height - height) / 2;

                    _appWindow.Move(new Windows.Graphics.PointInt32(x, y));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"[PluginMarketplaceWindow] 居中窗口失败: {ex.Message}");
            }
        }

        #endregion

        #region 其他按钮事件处理

        /// <summary>
        /// 购买按钮点击事件
        /// </summary>
        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exceptions thrown by the view model are shown in a dialog that is not awaited.
                ViewModel.OpenBuyAddon24G();
            }
            catch (Exception ex)
            {
                _ = ShowMessageAsync(Localizer.Localize("打开购买失败"), ex.Message);
            }
        }

        /// <summary>
        /// 功能对比按钮点击事件
        /// </summary>
        private void CompareBenefitsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ViewModel.OpenMembershipComparison();
            }
            catch (Exception ex)
            {
                _ = ShowMessageAsync(Localizer.Localize("打开功能对比失败"), ex.Message);
            }
        }

        /// <summary>
        /// Async void handler: it filters out binding echoes and non-user changes, sends the
        /// request, puts the switch back on failure, and reports the result to the plugin guide.
        /// </summary>
        private async void PluginToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_suppressToggleHandler) return;
            if (sender is not ToggleSwitch ts) return;

            var dataContext = ts.DataContext;
            if (dataContext is not PluginMarketplaceItemViewModel item) return;

            bool desired = ts.IsOn;
            Logger.WriteDebug($"[PluginMarketplace][UI] Toggled begin pluginId={item.PluginId}, desired={desired}, item.IsEnabled(before)={item.IsEnabled}, ts.IsOn={ts.IsOn}, ts.IsLoaded={ts.IsLoaded}, focus={ts.FocusState}, suppress={_suppressToggleHandler}");
            // A switch that already matches the model is treated as a binding sync, not a request.
            if (desired == item.IsEnabled)
            {
                Logger.WriteDebug($"[PluginMarketplace][UI] Ignore sync toggle pluginId={item.PluginId}, desired={desired}, focus={ts.FocusState}");
                return;
            }

            // 非用户来源的状态变化不应发起启停命令，否则会出现"关不掉/自动打开"的循环。
            if (!IsUserInitiatedToggle(ts))
            {
                Logger.WriteDebug($"[PluginMarketplace][UI] Ignore non-user toggle pluginId={item.PluginId}, desired={desired}, modelState={item.IsEnabled}, focus={ts.FocusState}");
                // The switch is put back to the model state with the flag held, so the restore
                // cannot re-enter this handler.
                RestoreToggleVisualState(ts, item.IsEnabled);
                return;
            }

            // Set before the await so that programmatic changes during the request are ignored;
            // the finally block clears it again.
            _suppressToggleHandler = true;
            // The session id is read before awaiting, so the result is recorded against the guide
            // session that was active when the toggle began.
            long guideSessionId = App.Current.PluginGuide.SessionId;
            try
            {
                var (success, message) = await ViewModel.SetPluginEnabledAsync(item.PluginId, desired);
                Logger.WriteDebug($"[PluginMarketplace][UI] Toggled result pluginId={item.PluginId}, desired={desired}, success={success}, message='{message}', item.IsEnabled(afterVM)={item.IsEnabled}");

                // 若底层操作失败，将 UI 恢复为模型状态
                if (!success)
                {
                    // Switches that have been unloaded, for example by filtering, are not touched.
                    if (ts.IsLoaded) RestoreToggleVisualState(ts, item.IsEnabled);
                }

                // 引导会话消费了结果时不再单独弹出失败提示，避免重复反馈。
                bool guideConsumed = App.Current.PluginGuide.TryRecordPluginToggle(
                    guideSessionId, item.PluginId, desired, success, item.IsEnabled, message);

                if (!success && !guideConsumed)
                {
                    await ShowMessageAsync(Localizer.Localize("插件启停失败"), message);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"[PluginMarketplace] Toggle 操作失败: {ex.Message}");
                Logger.WriteError($"[PluginMarketplace][UI] Exception pluginId={item.PluginId}, desired={desired}, ex={ex}");
                // The exception path also restores the switch and reports the toggle to the guide
                // as a failure, with the exception message.
                if (ts.IsLoaded) RestoreToggleVisualState(ts, item.IsEnabled);
                // 异常路径按失败上报引导会话。
                App.Current.PluginGuide.TryRecordPluginToggle(
                    guideSessionId, item.PluginId, desired, false, item.IsEnabled, ex.Message);
            }
            finally
            {
                // The flag is cleared to false rather than to an earlier value.
                _suppressToggleHandler = false;
                Logger.WriteDebug($"[PluginMarketplace][UI] Toggled end pluginId={item.PluginId}, desired={desired}, item.IsEnabled(final)={item.IsEnabled}");
            }
        }

        #endregion

        /// <summary>
        /// Any exception from building or showing the dialog is swallowed, so callers never fail
        /// here.
        /// </summary>
        private async Task ShowMessageAsync(string title, string content)
        {
            try
            {
                ContentDialog dialog = new()
                {
                    Title = title,
                    Content = content,
                    CloseButtonText = Localizer.Localize("知道了"),
                    XamlRoot = Content.XamlRoot
                };

                await DialogGate.ShowConfirmAsync(dialog, -1);
            }
            catch
            {
                // 忽略对话框显示异常
            }
        }

        /// <summary>
        /// Teardown starts by detaching the guide, then unsubscribes events, disposes the view
        /// model and finally disposes the theme and size helpers.
        /// </summary>
        private void OnClosed(object sender, WindowEventArgs args)
        {
            // 关闭前先清理引导宿主
            App.Current.PluginGuide.DetachMarketplace(this);
            MarketGuideCard.Detach();

            // Removing this handler keeps teardown from running a second time.
            Closed -= OnClosed;

            // 释放 ViewModel
            if (ViewModel != null)
            {
                ViewModel.Dispose();
            }

            // 取消本地化事件订阅
            Activated -= PluginMarketplaceWindow_ActivatedForLocalization;
            WindowDetacher.Detach(this, Bindings);

            // Bindings can be null, so StopTracking is called only when they exist.
            Bindings?.StopTracking();
            if (_windowStateManager != null)
            {
                _windowStateManager.Detach();
                _windowStateManager = null;
            }
            SizeChanged -= PluginMarketplaceWindow_SizeChanged;
            _themeHelper.Dispose();
            _minSizeGuard?.Dispose();
            // Clearing the field makes later size events skip the disposed tracker through the
            // null-conditional call.
            _minSizeGuard = null;

            WindowDetacher.Detach(this);
        }

        #region 最小化窗口防护

        /// <summary>
        /// 初始化动态窗口尺寸守卫，使用 DPI 感知的最小尺寸计算
        /// </summary>
        private void InitializeMinSizeGuard()
        {
            // Base minimum in logical units, passed to the tracker together with a callback that
            // can raise the width for the current text.
            const int minW = 700;
            const int minH = 552;

            _minSizeGuard = new WindowMinSizeTracker(
                "PluginMarketplaceWindow",
                _windowHandle,
                GetDynamicMinWindowSizeLogical,
                minW,
                minH);
        }

        private (double width, double height) GetDynamicMinWindowSizeLogical()
        {
            // The buy button width is the measured label at size 14 plus 24 on each side plus
            // another 24; for a label measuring 120 this gives 192.
            double buyLabelW = WindowMinSizeTracker.MeasureTextWidth(
                "购买 2.4G 扩展包", 14) + 24 * 2 + 24;
            double statusLabelW = WindowMinSizeTracker.MeasureTextWidth(
                "2.4G 扩展包：已激活", 14) + 160;

            // The minimum is the largest of 700, the buy width plus 120, and the status width;
            // with a buy width of 192 and a status width of 310, this gives 700.
            double minW = Math.Max(700, Math.Max(buyLabelW + 24 * 5, statusLabelW));
            double minH = 552;
            return (minW, minH);
        }

        #endregion
    }
}
