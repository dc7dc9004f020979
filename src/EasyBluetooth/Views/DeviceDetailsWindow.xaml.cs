/*
 * Shows a detail window for one device: a header device card and a battery history chart bound to
 * a shared view model, a time-range selector, and a theme selector that can run a timed theme
 * preview. Skin changes raised by ThemeService are marshalled to the UI thread and replayed
 * through one refresh path that re-applies the element theme, title bar colours, backdrop, combo
 * selection, background layers, header card and chart brushes. Window size and position are
 * restored from AppSettings at construction and written back through a WindowStateManager. After
 * EnableReuse, closing only hides the window for later reuse, and the real teardown in
 * OnWindowClosed unsubscribes every static event this window attached.
 */
using App.Controls;
using App.Interop;
using App.Taskbar;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using Localization2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WinRT.Interop;
using Windows.Graphics;
using Windows.UI;
using Controls = Microsoft.UI.Xaml.Controls;
using Window = Microsoft.UI.Xaml.Window;

namespace EasyBluetooth.Views;

/// <summary>
/// 设备详情窗口
/// </summary>
public sealed partial class DeviceDetailsWindow : Window
{
    /// <summary>
    /// Starts as a placeholder model and is replaced only by SetDevice with a non-null device.
    /// </summary>
    public DeviceModel Device { get; private set; }
    /// <summary>
    /// Resolved from the DI container and used both as RootLayout's DataContext and as the source
    /// for the header card's device.
    /// </summary>
    private readonly DeviceDetailsViewModel _viewModel;
    private DeviceCard? _headerCard;
    /// <summary>
    /// Snapshot of the skin taken at construction and again each time a hidden window is shown.
    /// </summary>
    private ThemeService.ThemeSkin _originalSkin;
    /// <summary>
    /// Raised while code selects a combo item itself, so ThemeCombo_SelectionChanged returns early
    /// instead of applying the skin again.
    /// </summary>
    private bool _suppressComboEvent;
    private bool _isSidebarExpanded;
    /// <summary>
    /// One-shot guard so the first Activated event re-localizes the UI and later activations do
    /// nothing.
    /// </summary>
    private bool _localizedOnFirstActivated;
    /// <summary>
    /// Once set, the AppWindow Closing handler turns a user close into a hide; CloseForShutdown
    /// clears it so Close really closes.
    /// </summary>
    private bool _reuseEnabled;
    /// <summary>
    /// True between HideForReuse and the next ShowForReuse; it blocks a second hide and tells
    /// ShowForReuse to redo its resume steps.
    /// </summary>
    private bool _isHiddenForReuse;
    /// <summary>
    /// Set in OnWindowClosed so that the Closing handler, or any later hide request, no longer
    /// cancels or hides anything.
    /// </summary>
    private bool _isClosed;
    private AppWindow _appWindow;
    private WindowStateManager? _windowStateManager;
    /// <summary>
    /// These three backdrop fields are passed by ref into BackdropHelper, which fills them and
    /// keeps them alive on this window between theme changes.
    /// </summary>
    private DispatcherQueueInitializer _wsdqHelper;
    private DesktopAcrylicController? _desktopAcrylicController;
    private SystemBackdropConfiguration? _backdropConfiguration;

    /// <summary>
    /// Construction order matters: XAML elements exist only after InitializeComponent, the
    /// AppWindow has to be fetched before the title bar, size and backdrop can be set, and the
    /// state manager is created last.
    /// </summary>
    public DeviceDetailsWindow()
    {
        Device = new DeviceModel
        {
            Name = "(未选择设备)",
            BatteryLevel = 0,
            DeviceId = string.Empty,
            ConnectionStatus = "UNKNOWN"
        };

        // Throws if the view model is not registered in the service container.
        _viewModel = App.Current.Services.GetRequiredService<DeviceDetailsViewModel>();
        // Named elements such as ThemeCombo, AppTitleBar and BatteryChart are null until this
        // call.
        InitializeComponent();
        ApplyLocalizedUiTexts();
        Localizer.LocalizeObject(this);
        // The sidebar starts collapsed, so the tooltip starts with the expand text.
        ToolTipService.SetToolTip(SidebarToggleButton, Localizer.Translate("DeviceDetailsWindow.SidebarTooltip.Expand"));

        Activated += OnFirstActivated;

        // The combo is set to the active skin with the suppress flag raised, so this initial
        // selection does not apply the skin again.
        _originalSkin = ThemeService.CurrentSkin;
        _suppressComboEvent = true;
        SelectThemeComboBySkin(_originalSkin);
        _suppressComboEvent = false;

        RootLayout.DataContext = _viewModel;
        // ThemeService and ThemePreviewManager are static publishers; every handler added here is
        // removed in OnWindowClosed.
        ThemeService.OnThemeChanged += OnThemeChanged;
        ThemePreviewManager.PreviewStarted += OnPreviewStarted;
        ThemePreviewManager.CountdownTick += OnCountdownTick;
        ThemePreviewManager.PreviewExpired += OnPreviewExpiredAsync;
        ThemePreviewManager.PreviewCancelled += OnPreviewCancelled;
        Closed += OnWindowClosed;
        nint hWnd = WindowNative.GetWindowHandle(this);
        WindowId wId = Win32Interop.GetWindowIdFromWindow(hWnd);
        // The AppWindow is reached through the native window handle and is the object used for
        // resizing, moving, hiding and title bar colours.
        _appWindow = AppWindow.GetFromWindowId(wId);

        ConfigureWindowTitleBar();
        // _windowStateManager is still null at this point, so the BeginInit and EndInit calls
        // inside RestoreWindowState have no effect on this first run.
        RestoreWindowState();
        UpdateBackdropForCurrentTheme();

        UpdateBackground();
        RefreshHeaderDeviceCard();

        // The binder reports size and position changes through these callbacks, which write them
        // into the AppSettings values that RestoreWindowState reads.
        _windowStateManager = WindowStateBinder.Create(
            this,
            "DeviceDetailsWindow",
            w => { AppSettings.DeviceDetailsWindowWidth = w; },
            h => { AppSettings.DeviceDetailsWindowHeight = h; },
            x => { AppSettings.DeviceDetailsWindowX = x; },
            y => { AppSettings.DeviceDetailsWindowY = y; });
        WindowContentRegistrar.Register(this, ("root", RootLayout), ("viewModel", _viewModel), ("chart", BatteryChart));
    }

    /// <summary>
    /// Runs the full parameterless setup first, then swaps the placeholder for the given device.
    /// </summary>
    public DeviceDetailsWindow(DeviceModel device) : this()
    {
        SetDevice(device);
    }

    /// <summary>
    /// A null device is ignored, so the window keeps its previous device, and the header card is
    /// rebuilt only for a real change.
    /// </summary>
    private void SetDevice(DeviceModel device)
    {
        if (device == null) return;
        Device = device;
        _viewModel.SetDevice(Device);
        RefreshHeaderDeviceCard();
    }

    /// <summary>
    /// Uses reference equality: passing the same instance pushes it to the view model again and
    /// also starts a refresh without awaiting it; a different instance only goes through SetDevice.
    /// </summary>
    public void UpdateDevice(DeviceModel device)
    {
        var isSameDevice = Device == device;
        SetDevice(device);
        if (isSameDevice)
        {
            _ = _viewModel.RefreshAsync();
        }
    }

    /// <summary>
    /// Repeated calls do nothing, so the Closing handler is attached only once.
    /// </summary>
    internal void EnableReuse()
    {
        if (_reuseEnabled)
        {
            return;
        }

        _reuseEnabled = true;
        _appWindow.Closing += OnClosingForReuse;
    }

    /// <summary>
    /// Resuming from hidden refreshes the skin snapshot and texts and ends the state manager's init
    /// phase that HideForReuse began, so the two calls stay paired.
    /// </summary>
    internal void ShowForReuse()
    {
        if (_isHiddenForReuse)
        {
            _originalSkin = ThemeService.CurrentSkin;
            ApplyLocalizedUiTexts();
            _windowStateManager?.EndInit();
        }

        _isHiddenForReuse = false;
        // A minimized window is restored before Activate so it comes back at its normal size.
        if (_appWindow.Presenter is OverlappedPresenter presenter
            && presenter.State == OverlappedPresenterState.Minimized)
        {
            presenter.Restore();
        }

        Activate();
        WindowContentRegistrar.SetVisible(this, true);
    }

    /// <summary>
    /// Cancelling the close keeps the window alive and hides it; the close goes through only when
    /// reuse is off or teardown has already begun.
    /// </summary>
    private void OnClosingForReuse(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // App 退出或手动强制关闭时才真正关闭窗口
        if (!_reuseEnabled || _isClosed)
        {
            return;
        }

        args.Cancel = true;
        HideForReuse();
    }

    /// <summary>
    /// Without reuse this becomes a real close; with reuse it pauses state tracking, drops any
    /// pending view-model refresh and cancels a running theme preview before hiding.
    /// </summary>
    internal void HideForReuse()
    {
        if (!_reuseEnabled)
        {
            Close();
            return;
        }

        // Hiding twice, or hiding after teardown, would begin a second init phase with no matching
        // end, so both cases return early.
        if (_isHiddenForReuse || _isClosed)
        {
            return;
        }

        _windowStateManager?.StopTracking(false);
        _windowStateManager?.BeginInit();
        _viewModel.InvalidatePendingRefresh();
        if (ThemePreviewManager.IsPreviewing)
        {
            ThemePreviewManager.CancelPreview();
        }

        _appWindow.Hide();
        _isHiddenForReuse = true;
        WindowContentRegistrar.SetVisible(this, false);
    }

    /// <summary>
    /// Reuse is cleared before Close, so OnClosingForReuse returns without cancelling and the
    /// window is really destroyed.
    /// </summary>
    internal void CloseForShutdown()
    {
        _reuseEnabled = false;
        Close();
    }

    /// <summary>
    /// Teardown releases in order: handlers and state tracking first, then chart, header cards,
    /// view-model resources, data context and backdrop, then any live preview, static event
    /// handlers and finally the content tree.
    /// </summary>
    private void OnWindowClosed(object sender, WindowEventArgs args)
    {
        Closed -= OnWindowClosed;
        _isClosed = true;
        _appWindow.Closing -= OnClosingForReuse;
        _windowStateManager?.Dispose();
        _windowStateManager = null;
        BatteryChart?.Dispose();
        DisposeHeaderDeviceCards();
        _viewModel.ReleaseResources();
        RootLayout.DataContext = null;
        DisposeBackdropController();
        _backdropConfiguration = null;
        SystemBackdrop = null;
        if (ThemePreviewManager.IsPreviewing)
        {
            ThemePreviewManager.CancelPreview();
        }

        ThemeService.OnThemeChanged -= OnThemeChanged;
        ThemePreviewManager.PreviewStarted -= OnPreviewStarted;
        ThemePreviewManager.CountdownTick -= OnCountdownTick;
        ThemePreviewManager.PreviewExpired -= OnPreviewExpiredAsync;
        ThemePreviewManager.PreviewCancelled -= OnPreviewCancelled;
        Activated -= OnFirstActivated;
        Content = null;
    }

    /// <summary>
    /// 窗口首次激活时应用本地化文本
    /// </summary>
    private void OnFirstActivated(object sender, WindowActivatedEventArgs args)
    {
        // The constructor already localized once; this repeats it on first activation and keeps
        // the sidebar tooltip in step with the current expanded state.
        if (_localizedOnFirstActivated) return;
        _localizedOnFirstActivated = true;
        ApplyLocalizedUiTexts();
        Localizer.LocalizeObject(this);
        if (_isSidebarExpanded)
        {
            ToolTipService.SetToolTip(SidebarToggleButton, Localizer.Translate("DeviceDetailsWindow.SidebarTooltip.Collapse"));
        }
        else
        {
            ToolTipService.SetToolTip(SidebarToggleButton, Localizer.Translate("DeviceDetailsWindow.SidebarTooltip.Expand"));
        }
    }

    /// <summary>
    /// Every element is null-checked, so this can run on both construction and resume without
    /// failing when an element is missing.
    /// </summary>
    private void ApplyLocalizedUiTexts()
    {
        Title = Localizer.Translate("DeviceDetailsWindow.Title");
        if (TimeRangeTitleText != null)
            TimeRangeTitleText.Text = Localizer.Translate("DeviceDetailsWindow.TimeRangeTitle.Text");
        if (Range1Hour != null)
            Range1Hour.Content = Localizer.Translate("DeviceDetailsWindow.Range1Hour.Content");
        if (Range6Hours != null)
            Range6Hours.Content = Localizer.Translate("DeviceDetailsWindow.Range6Hours.Content");
        if (Range24Hours != null)
            Range24Hours.Content = Localizer.Translate("DeviceDetailsWindow.Range24Hours.Content");
        if (Range7Days != null)
            Range7Days.Content = Localizer.Translate("DeviceDetailsWindow.Range7Days.Content");
        if (RangeCustom != null)
            RangeCustom.Content = Localizer.Translate("DeviceDetailsWindow.RangeCustom.Content");
        if (SidebarThemeTitleText != null)
            SidebarThemeTitleText.Text = Localizer.Translate("DeviceDetailsWindow.SidebarThemeTitle.Text");
        if (ThemeDefaultItem != null)
            ThemeDefaultItem.Content = Localizer.Translate("DeviceDetailsWindow.Theme.Default.Content");
        if (ThemeDreamyItem != null)
            ThemeDreamyItem.Content = Localizer.Translate("DeviceDetailsWindow.Theme.Dreamy.Content");
        if (ThemeCyberpunkItem != null)
            ThemeCyberpunkItem.Content = Localizer.Translate("DeviceDetailsWindow.Theme.Cyberpunk.Content");
        if (ThemeFluentDarkItem != null)
            ThemeFluentDarkItem.Content = Localizer.Translate("DeviceDetailsWindow.Theme.FluentDark.Content");
        if (ThemeFluentLightItem != null)
            ThemeFluentLightItem.Content = Localizer.Translate("DeviceDetailsWindow.Theme.FluentLight.Content");
        if (ThemeTransparentItem != null)
            ThemeTransparentItem.Content = Localizer.Translate("DeviceDetailsWindow.Theme.Transparent.Content");
        if (HistoryTitleText != null)
            HistoryTitleText.Text = Localizer.Translate("DeviceDetailsWindow.HistoryTitle.Text");
        if (NoDataTextBlock != null)
            NoDataTextBlock.Text = Localizer.Translate("DeviceDetailsWindow.NoDataText.Text");
        if (AverageTrendLabelText != null)
            AverageTrendLabelText.Text = Localizer.Translate("DeviceDetailsWindow.AverageTrendLabel.Text");
        if (CurrentStateLabelText != null)
            CurrentStateLabelText.Text = Localizer.Translate("DeviceDetailsWindow.CurrentStateLabel.Text");
        if (LastChangeLabelText != null)
            LastChangeLabelText.Text = Localizer.Translate("DeviceDetailsWindow.LastChangeLabel.Text");
        if (CountdownText != null)
            CountdownText.Text = string.Format(Localizer.Translate("DeviceDetailsWindow.CountdownTemplate"), 15);
        if (PreviewThemeName != null)
            PreviewThemeName.Text = Localizer.Translate("DeviceDetailsWindow.PreviewThemeName.Text");
        if (PurchaseButton != null)
            PurchaseButton.Content = Localizer.Translate("DeviceDetailsWindow.PurchaseButton.Content");
        if (RevertButton != null)
            RevertButton.Content = Localizer.Translate("DeviceDetailsWindow.RevertButton.Content");
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the refresh is queued on this window's
    /// dispatcher; a second refresh is queued from inside the first, so it runs on a later
    /// dispatcher pass.
    /// </summary>
    private void OnThemeChanged()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            ApplyThemeRefresh();
            DispatcherQueue.TryEnqueue(() => ApplyThemeRefresh());
        });
    }

    /// <summary>
    /// UpdateBackdropForCurrentTheme also calls ApplyRequestedThemeForCurrentSkin, so each refresh
    /// applies the requested theme twice before the combo, background, header card and chart are
    /// updated.
    /// </summary>
    private void ApplyThemeRefresh()
    {
        ApplyRequestedThemeForCurrentSkin();
        RefreshTitleBarVisuals();
        UpdateBackdropForCurrentTheme();
        _suppressComboEvent = true;
        SelectThemeComboBySkin(ThemeService.CurrentSkin);
        _suppressComboEvent = false;

        UpdateBackground();
        RefreshHeaderDeviceCard();
        UpdateChartThemeResources();
    }

    /// <summary>
    /// Copies the app-level HeaderBackgroundBrush onto the custom title bar element; if the
    /// resource is missing or not a Brush, the previous background stays. Failures are only logged.
    /// </summary>
    private void RefreshTitleBarVisuals()
    {
        try
        {
            if (AppTitleBar == null)
            {
                Logger.Warning("[DeviceDetails] RefreshTitleBarVisuals: AppTitleBar is null");
                return;
            }

            var resources = Microsoft.UI.Xaml.Application.Current?.Resources;
            if (resources != null && resources.TryGetValue("HeaderBackgroundBrush", out var bgObj))
            {
                if (bgObj is Brush bgBrush)
                {
                    AppTitleBar.Background = bgBrush;
                }
            }

            if (Content is FrameworkElement fe)
            {
                Logger.Info($"[DeviceDetails] RefreshTitleBarVisuals: RequestedTheme={fe.RequestedTheme}, ActualTheme={fe.ActualTheme}, Skin={ThemeService.CurrentSkin}");
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[DeviceDetails] 刷新标题栏视觉失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Fluent and Transparent skins get an acrylic backdrop, with Mica BaseAlt if acrylic cannot be
    /// set; every other skin drops the acrylic controller and clears the backdrop.
    /// </summary>
    private void UpdateBackdropForCurrentTheme()
    {
        ApplyRequestedThemeForCurrentSkin();
        ApplySystemTitleBarColorsForCurrentSkin();
        try
        {
            if (ThemeService.IsFluentOrTransparent(ThemeService.CurrentSkin))
            {
                if (!TrySetAlwaysActiveAcrylicBackdrop())
                {
                    SystemBackdrop = new MicaBackdrop { Kind = MicaKind.BaseAlt };
                    Logger.Warning("[DeviceDetails] Acrylic failed, fallback to Mica BaseAlt");
                }
                else
                {
                    Logger.Info("[DeviceDetails] Acrylic applied successfully");
                }
            }
            else
            {
                DisposeBackdropController();
                SystemBackdrop = null;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// 设备详情窗口标题栏颜色处理（与主窗口保持一致）：
    /// 背景透明，按钮背景透明，按钮符号使用当前主题前景色。
    /// </summary>
    private void ApplySystemTitleBarColorsForCurrentSkin()
    {
        // Uses a missing AppWindow as a signal to skip; otherwise every title bar and caption
        // button background is transparent, and every foreground uses one colour so active,
        // inactive, hover and pressed states match.
        try
        {
            var titleBar = _appWindow?.TitleBar;
            if (titleBar == null)
            {
                return;
            }
            var transparent = Windows.UI.Color.FromArgb(0, 255, 255, 255);
            // Fallback used when HeaderForegroundBrush is missing or not a solid colour brush.
            var fallbackForeground = Windows.UI.Color.FromArgb(255, 26, 26, 26);
            var foreground = GetHeaderForegroundColorFromResources(fallbackForeground);
            // Hover and pressed fills are black with alpha 18 and 32 out of 255, so the pressed
            // state is a little darker than the hover state.
            var hoverBg = Windows.UI.Color.FromArgb(18, 0, 0, 0);
            var pressedBg = Windows.UI.Color.FromArgb(32, 0, 0, 0);
            // 主标题栏按钮和窗口背景颜色处理，这里严格保持和主窗口一致，避免出现两种风格。
            titleBar.BackgroundColor = transparent;
            titleBar.ForegroundColor = foreground;
            titleBar.InactiveBackgroundColor = transparent;
            titleBar.InactiveForegroundColor = foreground;
            titleBar.ButtonBackgroundColor = transparent;
            titleBar.ButtonForegroundColor = foreground;
            titleBar.ButtonInactiveBackgroundColor = transparent;
            titleBar.ButtonInactiveForegroundColor = foreground;
            titleBar.ButtonHoverBackgroundColor = hoverBg;
            titleBar.ButtonHoverForegroundColor = foreground;
            titleBar.ButtonPressedBackgroundColor = pressedBg;
            titleBar.ButtonPressedForegroundColor = foreground;
            Logger.Info($"[DeviceDetails] Applied main-style titlebar colors for skin={ThemeService.CurrentSkin}, fg={foreground}");
        }
        catch (Exception ex)
        {
            Logger.Warning("[DeviceDetails] 应用标题栏透明样式失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Only a SolidColorBrush has a single colour; any other brush type, or null, gives null so the
    /// caller uses its fallback.
    /// </summary>
    private static Windows.UI.Color? TryGetColorFromBrush(object? brushObj)
    {
        if (brushObj is SolidColorBrush scb)
        {
            return scb.Color;
        }
        return null;
    }

    private Windows.UI.Color GetHeaderForegroundColorFromResources(Windows.UI.Color fallback)
    {
        var resources = Microsoft.UI.Xaml.Application.Current?.Resources;
        if (resources != null && resources.TryGetValue("HeaderForegroundBrush", out var fgObj))
        {
            var c = TryGetColorFromBrush(fgObj);
            if (c != null)
            {
                return c.Value;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Extends content into the title bar and registers AppTitleBar as the title bar element, which
    /// WinUI then treats as the drag region, before applying the current header brush.
    /// </summary>
    private void ConfigureWindowTitleBar()
    {
        try
        {
            if (_appWindow == null)
            {
                return;
            }
            _appWindow.TitleBar.ExtendsContentIntoTitleBar = true;
            _appWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;
            if (AppTitleBar != null)
            {
                SetTitleBar(AppTitleBar);
            }
            RefreshTitleBarVisuals();
            Logger.Info($"[DeviceDetails] ConfigureWindowTitleBar: Extends={_appWindow.TitleBar.ExtendsContentIntoTitleBar}, PreferredHeight={_appWindow.TitleBar.PreferredHeightOption}, HasTitleBarElement={AppTitleBar != null}");
        }
        catch (Exception ex)
        {
            Logger.Warning("[DeviceDetails] 配置窗口标题栏失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Maps the skin to an element theme: FluentLight and Transparent are Light, FluentDark is
    /// Dark, and other skins follow Default.
    /// </summary>
    private void ApplyRequestedThemeForCurrentSkin()
    {
        try
        {
            if (Content is not FrameworkElement root)
            {
                return;
            }

            var requestedTheme = ThemeService.CurrentSkin switch
            {
                ThemeService.ThemeSkin.FluentLight => ElementTheme.Light,
                ThemeService.ThemeSkin.FluentDark => ElementTheme.Dark,
                ThemeService.ThemeSkin.Transparent => ElementTheme.Light,
                _ => ElementTheme.Default
            };
            // If the root already has the target theme, setting it again would change nothing. The
            // root is flipped to the opposite theme and laid out first. Example: FluentLight on a
            // root already set to Light goes Dark, then back to Light. For Default, the flip goes
            // away from the current ActualTheme.
            if (root.RequestedTheme == requestedTheme)
            {
                // 强制一次主题刷新，确保控件在切换主题后立即重算前景色
                var refreshTheme = requestedTheme == ElementTheme.Light
                    ? ElementTheme.Dark
                    : requestedTheme == ElementTheme.Dark
                        ? ElementTheme.Light
                        : (root.ActualTheme == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark);
                root.RequestedTheme = refreshTheme;
                root.UpdateLayout();
            }

            root.RequestedTheme = requestedTheme;
            root.UpdateLayout();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The refs let the helper create or reuse the dispatcher queue helper, acrylic controller and
    /// backdrop configuration held in this window's fields.
    /// </summary>
    private bool TrySetAlwaysActiveAcrylicBackdrop()
    {
        var success = BackdropHelper.TrySetAcrylicBackdrop(
            this,
            ThemeService.CurrentSkin,
            ref _wsdqHelper,
            ref _desktopAcrylicController,
            ref _backdropConfiguration);
        if (!success)
        {
            Logger.Warning("[DeviceDetails] 始终激活亚克力应用失败，将回退到 Mica Alt");
        }
        return success;
    }

    private void DisposeBackdropController()
    {
        BackdropHelper.ReleaseController(ref _desktopAcrylicController);
    }

    /// <summary>
    /// An item matches when its tag parses to the skin or equals the skin's resource name ignoring
    /// case, and the first match wins; with no match, index 0 is selected. Callers raise
    /// _suppressComboEvent around this.
    /// </summary>
    private void SelectThemeComboBySkin(ThemeService.ThemeSkin skin)
    {
        if (ThemeCombo == null)
        {
            return;
        }

        var skinTag = ThemeService.GetSkinResourceName(skin);
        for (int i = 0; i < ThemeCombo.Items.Count; i++)
        {
            if (ThemeCombo.Items[i] is ComboBoxItem item)
            {
                var itemTag = item.Tag?.ToString() ?? string.Empty;
                var parsed = ThemeService.ParseSkin(itemTag);
                if (parsed == skin || string.Equals(itemTag, skinTag, StringComparison.OrdinalIgnoreCase))
                {
                    ThemeCombo.SelectedIndex = i;
                    return;
                }
            }
        }

        ThemeCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns false only when the selection is not a ComboBoxItem. An empty tag is logged but
    /// still returns true with whatever ParseSkin gives.
    /// </summary>
    private bool TryGetSkinFromThemeCombo(out ThemeService.ThemeSkin skin)
    {
        skin = ThemeService.ThemeSkin.Default;
        if (ThemeCombo.SelectedItem is not ComboBoxItem selected)
        {
            Logger.Warning("[DeviceDetails] ThemeCombo.SelectedItem 不是 ComboBoxItem，无法解析主题");
            return false;
        }

        var tag = selected.Tag?.ToString() ?? string.Empty;
        skin = ThemeService.ParseSkin(tag);
        if (string.IsNullOrWhiteSpace(tag))
        {
            Logger.Warning("[DeviceDetails] ThemeCombo 项 Tag 为空，已回退默认主题");
        }
        return true;
    }

    /// <summary>
    /// Acts only when "follow system" is on and a Fluent skin other than the system's own is
    /// picked. Example: the system skin is FluentDark and the user picks FluentLight, so the
    /// setting is switched off and the manual choice holds.
    /// </summary>
    private void EnsureManualFluentSelectionCanOverrideSystem(ThemeService.ThemeSkin selectedSkin)
    {
        if (!AppSettings.FluentFollowSystemTheme || !ThemeService.IsFluentSkin(selectedSkin))
        {
            return;
        }

        var systemSkin = ThemeService.GetSystemSkin();
        if (selectedSkin == systemSkin)
        {
            return;
        }

        AppSettings.FluentFollowSystemTheme = false;
        Logger.Info($"[DeviceDetails] 手动选择与系统相反的 Fluent 主题，已自动关闭“跟随系统”：system={systemSkin}, selected={selectedSkin}");
    }

    /// <summary>
    /// Each chart property is set only when its resource exists with the expected type (Brush,
    /// Color, double or string); any other property keeps its previous value, and the chart is then
    /// redrawn.
    /// </summary>
    private void UpdateChartThemeResources()
    {
        try
        {
            var resources = Microsoft.UI.Xaml.Application.Current.Resources;

            if (BatteryChart == null) return;

            if (resources.TryGetValue("ChartStrokeBrush", out var strokeBrushObj) && strokeBrushObj is Brush strokeBrush)
            {
                BatteryChart.StrokeBrush = strokeBrush;
            }

            if (resources.TryGetValue("ChartFillBrush", out var fillBrushObj) && fillBrushObj is Brush fillBrush)
            {
                BatteryChart.FillBrush = fillBrush;
            }

            if (resources.TryGetValue("ChartAxisBrush", out var axisBrushObj) && axisBrushObj is Brush axisBrush)
            {
                BatteryChart.AxisBrush = axisBrush;
            }

            if (resources.TryGetValue("ChartEffectColor", out var effectColorObj) && effectColorObj is Windows.UI.Color effectColor)
            {
                BatteryChart.EffectColor = effectColor;
            }

            if (resources.TryGetValue("ChartLineSmoothness", out var lineSmoothnessObj) && lineSmoothnessObj is double lineSmoothness)
            {
                BatteryChart.LineSmoothness = lineSmoothness;
            }

            if (resources.TryGetValue("ChartGeometrySize", out var geometrySizeObj) && geometrySizeObj is double geometrySize)
            {
                BatteryChart.GeometrySize = geometrySize;
            }

            if (resources.TryGetValue("ChartRenderPreset", out var renderPresetObj) && renderPresetObj is string renderPreset)
            {
                BatteryChart.RenderPreset = renderPreset;
            }

            RefreshBatteryChart();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Background image, its opacity and the overlay brush are each taken only when the resource
    /// exists with the right type. Overlay opacity is 0.08 for Transparent, 0.05 for other Fluent
    /// skins and 1.0 otherwise, and is set only when an overlay brush was found.
    /// </summary>
    private void UpdateBackground()
    {
        try
        {
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AppBackgroundImage", out var imageObj) &&
                imageObj is ImageSource image)
            {
                AppBgImage.Source = image;
            }

            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AppBackgroundOpacity", out var opacityObj) &&
                opacityObj is double opacity)
            {
                AppBgImage.Opacity = opacity;
            }

            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AppOverlayBrush", out var overlayObj) &&
                overlayObj is Brush overlayBrush)
            {
                OverlayBg.Background = overlayBrush;
                if (ThemeService.CurrentSkin == ThemeService.ThemeSkin.Transparent)
                {
                    OverlayBg.Opacity = 0.08;
                }
                else
                {
                    OverlayBg.Opacity = ThemeService.IsFluentSkin(ThemeService.CurrentSkin) ? 0.05 : 1.0;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each call disposes and removes the old cards and builds a fresh one from _viewModel.Device,
    /// with its history and control buttons hidden.
    /// </summary>
    private void RefreshHeaderDeviceCard()
    {
        if (HeaderCardContainer == null) return;

        DisposeHeaderDeviceCards();
        HeaderCardContainer.Children.Clear();

        _headerCard = new DeviceCard
        {
            Device = _viewModel.Device,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ShowHistoryButton = false,
            ShowControlButton = false
        };

        HeaderCardContainer.Children.Add(_headerCard);
    }

    /// <summary>
    /// Disposes every container child that implements IDisposable, not just the tracked header
    /// card, but leaves the children in the container.
    /// </summary>
    private void DisposeHeaderDeviceCards()
    {
        if (HeaderCardContainer == null) return;

        foreach (var child in HeaderCardContainer.Children)
        {
            if (child is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        _headerCard = null;
    }

    /// <summary>
    /// Setting Samples to null and then back to the same collection gives its setter two changed
    /// values, so the chart redraws with the brushes just applied even though the data is
    /// unchanged.
    /// </summary>
    private void RefreshBatteryChart()
    {
        if (BatteryChart != null)
        {
            var temp = BatteryChart.Samples;
            BatteryChart.Samples = null;
            BatteryChart.Samples = temp;
        }
    }

    /// <summary>
    /// Resizes, then centres in the work area of the window's display, using the primary display as
    /// fallback. Example: a 1920x1040 work area at 0,0 and a 1280x820 window give (1920-1280)/2=320
    /// and (1040-820)/2=110. Errors are swallowed.
    /// </summary>
    private void TryInitWindowBounds(int width, int height)
    {
        try
        {
            var hWnd = WindowNative.GetWindowHandle(this);
            var wid = Win32Interop.GetWindowIdFromWindow(hWnd);
            var appWindow = AppWindow.GetFromWindowId(wid);
            appWindow.Resize(new SizeInt32(width, height));

            var display = DisplayArea.GetFromWindowId(wid, DisplayAreaFallback.Primary);
            if (display != null)
            {
                var work = display.WorkArea;
                int centerX = work.X + (work.Width - width) / 2;
                int centerY = work.Y + (work.Height - height) / 2;
                appWindow.Move(new PointInt32(centerX, centerY));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Falls back to 1280x820 unless both saved width and height exist. A saved position is used
    /// only if it lies inside the work area and at least 100 px from the right and bottom edges;
    /// otherwise the window is centred.
    /// </summary>
    private void RestoreWindowState()
    {
        var hasSavedSize = AppSettings.DeviceDetailsWindowWidth.HasValue && AppSettings.DeviceDetailsWindowHeight.HasValue;
        var width = hasSavedSize ? AppSettings.DeviceDetailsWindowWidth!.Value : 1280;
        var height = hasSavedSize ? AppSettings.DeviceDetailsWindowHeight!.Value : 820;

        _windowStateManager?.BeginInit();

        try
        {
            var hWnd = WindowNative.GetWindowHandle(this);
            var wid = Win32Interop.GetWindowIdFromWindow(hWnd);
            _appWindow.Resize(new SizeInt32(width, height));

            if (AppSettings.DeviceDetailsWindowX.HasValue && AppSettings.DeviceDetailsWindowY.HasValue)
            {
                var display = DisplayArea.GetFromWindowId(wid, DisplayAreaFallback.Primary);
                if (display != null)
                {
                    var workArea = display.WorkArea;
                    var x = AppSettings.DeviceDetailsWindowX!.Value;
                    var y = AppSettings.DeviceDetailsWindowY!.Value;

                    // Example: with a work area of 0,0,1920,1040, a saved x of 1850 fails because
                    // 1850 is not below 1920-100=1820, so the window is centred instead.
                    if (x >= workArea.X && x < workArea.X + workArea.Width - 100 &&
                        y >= workArea.Y && y < workArea.Y + workArea.Height - 100)
                    {
                        _appWindow.Move(new PointInt32(x, y));
                    }
                    else
                    {
                        CenterWindow(width, height);
                    }
                }
            }
            else
            {
                CenterWindow(width, height);
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[DeviceDetailsWindow] 恢复窗口状态失败: " + ex.Message);
        }
        finally
        {
            // EndInit sits in finally so a failed resize or move cannot leave the state manager in
            // its init phase.
            _windowStateManager?.EndInit();
        }
    }

    /// <summary>
    /// A window larger than the work area gets a negative offset. Example: a width of 2000 in a
    /// 1920-wide area at 0 gives X = (1920-2000)/2 = -40.
    /// </summary>
    private void CenterWindow(int width, int height)
    {
        try
        {
            var hWnd = WindowNative.GetWindowHandle(this);
            var wid = Win32Interop.GetWindowIdFromWindow(hWnd);
            var display = DisplayArea.GetFromWindowId(wid, DisplayAreaFallback.Primary);
            if (display != null)
            {
                var workArea = display.WorkArea;
                int centerX = workArea.X + (workArea.Width - width) / 2;
                int centerY = workArea.Y + (workArea.Height - height) / 2;
                _appWindow.Move(new PointInt32(centerX, centerY));
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[DeviceDetailsWindow] 居中窗口失败: " + ex.Message);
        }
    }

    private void OnAppWindowChanged(AppWindow sender, object args)
    {
    }

    /// <summary>
    /// Hides for reuse, or closes outright when reuse is not enabled.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        HideForReuse();
    }

    /// <summary>
    /// Shows the countdown bubble with the full duration and fades it in over 300 ms.
    /// </summary>
    private void OnPreviewStarted(int totalSeconds)
    {
        PreviewCountdownBubble.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        CountdownText.Text = string.Format(Localizer.Translate("DeviceDetailsWindow.CountdownTemplate"), totalSeconds);

        var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(TimeSpan.FromMilliseconds(300)) };
        var storyboard = new Storyboard();
        Storyboard.SetTarget(fadeIn, PreviewCountdownBubble);
        Storyboard.SetTargetProperty(fadeIn, "Opacity");
        storyboard.Children.Add(fadeIn);
        storyboard.Begin();
    }

    private void OnCountdownTick(int remainingSeconds)
    {
        CountdownText.Text = string.Format(Localizer.Translate("DeviceDetailsWindow.CountdownTemplate"), remainingSeconds);

        // From 3 seconds left down, the text turns orange-red and grows to 14; the cancel and
        // expiry handlers set it back to white and 13.
        if (remainingSeconds <= 3)
        {
            CountdownText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
            CountdownText.FontSize = 14;
        }
    }

    private void OnPreviewCancelled()
    {
        PreviewCountdownBubble.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        CountdownText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        CountdownText.FontSize = 13;
    }

    /// <summary>
    /// Resets the countdown bubble, shows the expired skin's localized name (any skin not listed
    /// gets a generic name), and fades in the overlay over 400 ms.
    /// </summary>
    private async Task OnPreviewExpiredAsync(ThemeService.ThemeSkin skin)
    {
        PreviewCountdownBubble.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        CountdownText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        CountdownText.FontSize = 13;

        PreviewThemeName.Text = skin switch
        {
            ThemeService.ThemeSkin.Cyberpunk => Localizer.Translate("DeviceDetailsWindow.Theme.Cyberpunk.Content"),
            ThemeService.ThemeSkin.Dreamy => Localizer.Translate("DeviceDetailsWindow.Theme.Dreamy.Content"),
            ThemeService.ThemeSkin.FluentDark => Localizer.Translate("DeviceDetailsWindow.Theme.FluentDark.Content"),
            ThemeService.ThemeSkin.FluentLight => Localizer.Translate("DeviceDetailsWindow.Theme.FluentLight.Content"),
            ThemeService.ThemeSkin.Transparent => Localizer.Translate("DeviceDetailsWindow.Theme.Transparent.Content"),
            _ => Localizer.Translate("DeviceDetailsWindow.PreviewThemeName.Text")
        };
        PreviewExpiredOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

        var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(TimeSpan.FromMilliseconds(400)) };
        var storyboard = new Storyboard();
        Storyboard.SetTarget(fadeIn, PreviewExpiredOverlay);
        Storyboard.SetTargetProperty(fadeIn, "Opacity");
        storyboard.Children.Add(fadeIn);

        // The lock icon pulses from 1.0 to 1.15 and back on both axes, twice: each cycle is 600 ms
        // out and 600 ms back, so 2.4 s in total.
        var scaleX = new DoubleAnimation
        {
            From = 1.0,
            To = 1.15,
            Duration = new Duration(TimeSpan.FromMilliseconds(600)),
            AutoReverse = true,
            RepeatBehavior = new RepeatBehavior(2)
        };
        Storyboard.SetTarget(scaleX, LockScale);
        Storyboard.SetTargetProperty(scaleX, "ScaleX");
        storyboard.Children.Add(scaleX);

        var scaleY = new DoubleAnimation
        {
            From = 1.0,
            To = 1.15,
            Duration = new Duration(TimeSpan.FromMilliseconds(600)),
            AutoReverse = true,
            RepeatBehavior = new RepeatBehavior(2)
        };
        Storyboard.SetTarget(scaleY, LockScale);
        Storyboard.SetTargetProperty(scaleY, "ScaleY");
        storyboard.Children.Add(scaleY);

        storyboard.Begin();
        await Task.CompletedTask;
    }

    /// <summary>
    /// The overlay is hidden and the preview cancelled before the purchase window opens.
    /// </summary>
    private void OnPurchaseButtonClick(object sender, RoutedEventArgs e)
    {
        // 隐藏预览过期浮层并取消预览
        PreviewExpiredOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ThemePreviewManager.CancelPreview();

        // 调用 App 打开购买窗口
        App.Current.OpenPurchaseDefault();
    }

    private void OnRevertButtonClick(object sender, RoutedEventArgs e)
    {
        PreviewExpiredOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ThemePreviewManager.CancelPreview();
    }

    /// <summary>
    /// Skips selections made by code. A custom skin is applied only for VIP users; everyone else
    /// gets a timed preview through ThemePreviewManager, while non-custom skins are applied
    /// directly.
    /// </summary>
    private async void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboEvent) return;
        if (!TryGetSkinFromThemeCombo(out var newSkin)) return;
        EnsureManualFluentSelectionCanOverrideSystem(newSkin);

        if (ThemeService.IsCustomSkin(newSkin))
        {
            if (AuthService.IsVip)
            {
                ThemeService.ApplySkin(newSkin, false);
            }
            else
            {
                ThemePreviewManager.StartPreview(newSkin);
            }
        }
        else
        {
            ThemeService.ApplySkin(newSkin, false);
        }
    }

    /// <summary>
    /// Flips the sidebar between expanded and collapsed, running the matching storyboard, swapping
    /// which sections are visible and updating the icon and tooltip.
    /// </summary>
    private void OnSidebarToggle(object sender, RoutedEventArgs e)
    {
        _isSidebarExpanded = !_isSidebarExpanded;

        if (_isSidebarExpanded)
        {
            ExpandStoryboard.Begin();
            SidebarContent.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            SidebarThemeSection.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            SidebarIconHints.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            if (SidebarToggleButton.Content is FontIcon expandIcon)
                expandIcon.Glyph = "\uE76B";
            ToolTipService.SetToolTip(SidebarToggleButton, Localizer.Translate("DeviceDetailsWindow.SidebarTooltip.Collapse"));
        }
        else
        {
            CollapseStoryboard.Begin();
            SidebarContent.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            SidebarThemeSection.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            SidebarIconHints.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            if (SidebarToggleButton.Content is FontIcon collapseIcon)
                collapseIcon.Glyph = "\uE76C";
            ToolTipService.SetToolTip(SidebarToggleButton, Localizer.Translate("DeviceDetailsWindow.SidebarTooltip.Expand"));
        }
    }

    /// <summary>
    /// Every range button is reset to size 13 and the checked one set to 14. Tags 1, 6 and 24 map
    /// to indexes 0 to 2; 7d maps to 3 and custom opens a dialog, but both fall back to 24 hours
    /// for non-VIP users. An unknown tag changes only font sizes.
    /// </summary>
    private void OnTimeRangeChecked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb)
        {
            var tag = rb.Tag?.ToString();

            if (Range1Hour != null) Range1Hour.FontSize = 13;
            if (Range6Hours != null) Range6Hours.FontSize = 13;
            if (Range24Hours != null) Range24Hours.FontSize = 13;
            if (Range7Days != null) Range7Days.FontSize = 13;
            if (RangeCustom != null) RangeCustom.FontSize = 13;

            rb.FontSize = 14;

            switch (tag)
            {
                case "1":
                    _viewModel.SelectedRangeIndex = 0;
                    break;
                case "6":
                    _viewModel.SelectedRangeIndex = 1;
                    break;
                case "24":
                    _viewModel.SelectedRangeIndex = 2;
                    break;
                case "7d":
                    if (!AuthService.IsVip)
                    {
                        // The upgrade dialog is started without being awaited, so the range is
                        // moved back to 24 hours at once while the dialog is still open.
                        ShowVipUpgradeDialogAsync(Localizer.Translate("DeviceDetailsWindow.Range7Days.Content"));
                        RestoreRangeTo24Hours();
                    }
                    else
                    {
                        _viewModel.SelectedRangeIndex = 3;
                    }
                    break;
                case "custom":
                    if (!AuthService.IsVip)
                    {
                        ShowVipUpgradeDialogAsync(Localizer.Translate("DeviceDetailsWindow.RangeCustom.Content"));
                        RestoreRangeTo24Hours();
                    }
                    else
                    {
                        _ = HandleCustomRangeAsync();
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Checking the 24-hour button raises its Checked event, which runs OnTimeRangeChecked again
    /// with tag "24"; the index is also set here directly.
    /// </summary>
    private void RestoreRangeTo24Hours()
    {
        if (Range24Hours != null)
        {
            Range24Hours.IsChecked = true;
        }
        _viewModel.SelectedRangeIndex = 2;
    }

    /// <summary>
    /// Builds a start and end picker dialog, then validates in order: a start older than 30 days is
    /// clamped to 30 days ago, an end not after the start becomes start plus 24 hours, and an end
    /// in the future is capped at now.
    /// </summary>
    private async Task HandleCustomRangeAsync()
    {
        var now = DateTimeOffset.Now;
        var thirtyDaysAgo = now.AddDays(-30);

        // MinYear and MaxYear limit only the year, so earlier days in the same year can still be
        // picked; the 30-day check after the dialog covers that case.
        var startDatePicker = new DatePicker
        {
            Header = Localizer.Translate("DeviceDetailsWindow.Dialog.CustomRange.StartDate"),
            Date = now,
            MaxYear = now,
            MinYear = thirtyDaysAgo
        };

        // The start time defaults to the top of the current hour and the end time to the current
        // minute, so by default the range covers this hour so far.
        var startTimePicker = new TimePicker
        {
            Header = Localizer.Translate("DeviceDetailsWindow.Dialog.CustomRange.StartTime"),
            Time = new TimeSpan(now.Hour, 0, 0)
        };

        var endDatePicker = new DatePicker
        {
            Header = Localizer.Translate("DeviceDetailsWindow.Dialog.CustomRange.EndDate"),
            Date = now,
            MaxYear = now,
            MinYear = thirtyDaysAgo
        };

        var endTimePicker = new TimePicker
        {
            Header = Localizer.Translate("DeviceDetailsWindow.Dialog.CustomRange.EndTime"),
            Time = new TimeSpan(now.Hour, now.Minute, 0)
        };

        var panel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                startDatePicker,
                startTimePicker,
                new Border
                {
                    Height = 1,
                    Background = new SolidColorBrush(Microsoft.UI.Colors.Gray),
                    Opacity = 0.3,
                    Margin = new Thickness(0, 8, 0, 8)
                },
                endDatePicker,
                endTimePicker
            }
        };

        var dialog = new ContentDialog
        {
            Title = Localizer.Translate("DeviceDetailsWindow.Dialog.CustomRange.Title"),
            Content = panel,
            PrimaryButtonText = Localizer.Translate("Common.OK"),
            CloseButtonText = Localizer.Translate("Common.Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootLayout.XamlRoot
        };

        var result = await DialogGate.ShowConfirmAsync(dialog, -1);
        // Any answer other than OK, including closing the dialog, goes back to the 24-hour range.
        if (result != ContentDialogResult.Primary)
        {
            RestoreRangeTo24Hours();
            return;
        }

        var startDate = startDatePicker.Date.Date;
        var startTime = startTimePicker.Time;
        // Both ends are built with seconds set to zero and the current local offset, whatever
        // offset the picked date would have.
        var startLocal = new DateTimeOffset(startDate.Year, startDate.Month, startDate.Day, startTime.Hours, startTime.Minutes, 0, now.Offset);

        var endDate = endDatePicker.Date.Date;
        var endTime = endTimePicker.Time;
        var endLocal = new DateTimeOffset(endDate.Year, endDate.Month, endDate.Day, endTime.Hours, endTime.Minutes, 0, now.Offset);

        if (startLocal < thirtyDaysAgo)
        {
            var warningDialog = new ContentDialog
            {
                Title = Localizer.Translate("DeviceDetailsWindow.Dialog.OutOfRange.Title"),
                Content = string.Format(Localizer.Translate("DeviceDetailsWindow.Dialog.OutOfRange.Content"), thirtyDaysAgo.ToLocalTime().ToString("MM-dd HH:mm")),
                CloseButtonText = Localizer.Translate("Common.OK"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = RootLayout.XamlRoot
            };
            await DialogGate.ShowConfirmAsync(warningDialog, -1);
            startLocal = thirtyDaysAgo;
        }

        if (endLocal <= startLocal)
        {
            var warningDialog2 = new ContentDialog
            {
                Title = Localizer.Translate("DeviceDetailsWindow.Dialog.InvalidEndTime.Title"),
                Content = Localizer.Translate("DeviceDetailsWindow.Dialog.InvalidEndTime.Content"),
                CloseButtonText = Localizer.Translate("Common.OK"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = RootLayout.XamlRoot
            };
            await DialogGate.ShowConfirmAsync(warningDialog2, -1);
            // Example: start 10:00 and end 09:00 on the same day gives an end of 10:00 the next
            // day, which the check below then caps at now if that is later.
            endLocal = startLocal.AddHours(24);
        }

        if (endLocal > now)
        {
            endLocal = now;
        }

        // Stores the offset-free wall-clock values using DateTime.ToBinary, then selects the
        // custom index and waits for the refresh.
        _viewModel.CustomFromTicks = startLocal.DateTime.ToBinary();
        _viewModel.CustomToTicks = endLocal.DateTime.ToBinary();
        _viewModel.SelectedRangeIndex = 4;
        await _viewModel.RefreshAsync();
    }

    /// <summary>
    /// Offers a route to membership for a locked feature; only the primary button opens the
    /// purchase window.
    /// </summary>
    private async Task ShowVipUpgradeDialogAsync(string featureName)
    {
        var dialog = new ContentDialog
        {
            Title = Localizer.Translate("DeviceDetailsWindow.Dialog.VipRequired.Title"),
            Content = string.Format(Localizer.Translate("DeviceDetailsWindow.Dialog.VipRequired.Content"), featureName),
            CloseButtonText = Localizer.Localize("关闭"),
            PrimaryButtonText = Localizer.Localize("了解会员"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootLayout.XamlRoot
        };

        var result = await DialogGate.ShowConfirmAsync(dialog, -1);
        if (result == ContentDialogResult.Primary)
        {
            // 打开会员购买
            App.Current.OpenPurchaseDefault();
        }
    }
}
