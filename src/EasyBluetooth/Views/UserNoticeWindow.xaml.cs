/*
 * Builds the welcome notice window: the constructor wires a theme host, a minimum-size tracker and
 * localized texts, then sizes the window to a compact default and centers it on its display's work
 * area. Texts are localized twice, once during construction and again on the first activation,
 * after which that handler removes itself. The minimum size is recomputed on demand from the
 * measured widths of translated strings, so longer translations widen the window. Link buttons
 * fetch URLs from the app's service container and hand them to the shell. Closing unsubscribes
 * every handler and disposes the theme host and size tracker.
 */
using System;
using System.Diagnostics;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using WinRT.Interop;
using Microsoft.Extensions.DependencyInjection;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Updates;
using App.Interop;
using App.Taskbar;
using Localization2;

namespace EasyBluetooth.Views;

public sealed partial class UserNoticeWindow : Window
{
    // 核心窗口属性声明
    private readonly IntPtr _windowHandle;
    private readonly AppWindow _appWindow;
    /// <summary>
    /// Nullable because InitializeMinSizeGuard assigns it after the handle exists and the Closed
    /// handler sets it back to null, so every use goes through ?.
    /// </summary>
    private WindowMinSizeTracker? _minSizeGuard;
    private readonly WindowThemeHost _themeHelper;

    public UserNoticeWindow()
    {
        this.InitializeComponent();
        Localizer.LocalizeObject(this);
        // The native handle must be read before the AppWindow lookup and the min-size tracker,
        // because both are derived from it.
        _windowHandle = WindowNative.GetWindowHandle(this);

        var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
        _appWindow = AppWindow.GetFromWindowId(windowId);

        // 使用统一的主题管理器
        _themeHelper = new WindowThemeHost(
            this,
            _appWindow,
            () => RootGrid,
            ApplyThemeVisuals,
            AppTitleBar  // 传入标题栏
        );
        _themeHelper.Attach();

        InitializeMinSizeGuard();

        // Hidden when running as a packaged app; GetDynamicMinWindowSizeLogical mirrors this by
        // measuring an empty notice string in the same case.
        ReferralCampaignNotice.Visibility = PackageDetector.IsPackaged() ? Visibility.Collapsed : Visibility.Visible;

        // 设置动态标题
        ApplyLocalizedStaticTexts();
        Title = Localizer.Translate("UserNoticeWindow.Title");

        int compactWidth = 620;
        int compactHeight = 680;
        // The requested size is passed by ref so the tracker can change it; the resize and the
        // centering then both use the adjusted values.
        _minSizeGuard?.ClampToMinSize(ref compactWidth, ref compactHeight);

        _appWindow.Resize(new SizeInt32(compactWidth, compactHeight));
        CenterWindow(compactWidth, compactHeight);

        Activated += UserNoticeWindow_ActivatedForLocalization;
        this.SizeChanged += UserNoticeWindow_SizeChanged;
        Closed += UserNoticeWindow_Closed;

        WindowContentRegistrar.Register(this, new (string, object)[] { ("root", this.Content) });
    }

    private void UserNoticeWindow_ActivatedForLocalization(object sender, WindowActivatedEventArgs e)
    {
        // Unsubscribing first makes this run only on the first activation, re-applying
        // translations once the window is live.
        Activated -= UserNoticeWindow_ActivatedForLocalization;
        Localizer.LocalizeObject(this);
        ApplyLocalizedStaticTexts();
    }

    private void UserNoticeWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
    {
        // A size change only asks the tracker to schedule an update, tagged with a reason string.
        _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");
    }

    private void UserNoticeWindow_Closed(object sender, WindowEventArgs args)
    {
        // 先取消事件订阅
        Closed -= UserNoticeWindow_Closed;
        Activated -= UserNoticeWindow_ActivatedForLocalization;
        this.SizeChanged -= UserNoticeWindow_SizeChanged;

        // 清理主题监控
        _themeHelper.Dispose();
        // Nulling the tracker after disposal turns any later ?. call on it into a no-op.
        _minSizeGuard?.Dispose();
        _minSizeGuard = null;

        WindowDetacher.Detach(this);
    }

    private void ApplyThemeVisuals(EasyBluetooth.Services.ThemeService.ThemeSkin displaySkin)
    {
        // WindowThemeHost calls this with the skin to display; the root always gets the fallback
        // brush, while the card gets it only for dark skins.
        RootGrid.Background = WindowThemeHost.GetFallbackBrush();

        if (WindowThemeHost.IsDarkSkin(displaySkin))
        {
            ContentCard.Background = WindowThemeHost.GetFallbackBrush();
        }
        else
        {
            // ClearValue removes the local brush set for dark skins so the card falls back to its
            // XAML or style background.
            ContentCard.ClearValue(Border.BackgroundProperty);
        }
    }

    private void CenterWindow(int width, int height)
    {
        try
        {
            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
            if (displayArea is not null)
            {
                var workArea = displayArea.WorkArea;
                // Integer division centers the window within the work area; for example, a work
                // area at X 0 that is 1920 wide with a 620-wide window gives x = 650. A window
                // wider than the work area gets a negative offset.
                var x = workArea.X + (workArea.Width - width) / 2;
                var y = workArea.Y + (workArea.Height - height) / 2;
                _appWindow.Move(new PointInt32(x, y));
            }
        }
        catch { }
    }

    private void InitializeMinSizeGuard()
    {
        // The tracker receives a callback rather than fixed numbers, so the minimum follows the
        // current language each time it is queried.
        _minSizeGuard = new WindowMinSizeTracker(
            nameof(UserNoticeWindow),
            _windowHandle,
            GetDynamicMinWindowSizeLogical,
            420,
            360);
    }

    private (double width, double height) GetDynamicMinWindowSizeLogical()
    {
        const double horizontalPadding = 80;

        var welcomeTitle = Localizer.Translate("UserNoticeWindow.WelcomeTitle.Text");
        var welcomeSubtitle = Localizer.Translate("UserNoticeWindow.WelcomeSubtitle.Text");
        var referralNotice = PackageDetector.IsPackaged()
            ? string.Empty
            : Localizer.Translate("UserNoticeWindow.ReferralCampaignNotice.Text");
        var noticeLinkText = Localizer.Translate("UserNoticeWindow.OpenNoticeLink.Content");
        var deviceLinkText = Localizer.Translate("UserNoticeWindow.SupportedDevicesLink.Content");
        var discordButtonText = Localizer.Translate("UserNoticeWindow.DiscordButton.Content");

        // Title and subtitle widths are capped at 500 and the notice at 440, while the link and
        // button labels are not capped, so a long label can push the minimum past those limits.
        var titleWidth = Math.Min(WindowMinSizeTracker.MeasureTextWidth(welcomeTitle, 24), 500);
        var subtitleWidth = Math.Min(WindowMinSizeTracker.MeasureTextWidth(welcomeSubtitle, 15), 500);
        var noticeWidth = Math.Min(WindowMinSizeTracker.MeasureTextWidth(referralNotice, 15), 440);
        var noticeLinkWidth = WindowMinSizeTracker.MeasureTextWidth(noticeLinkText, 14);
        var deviceLinkWidth = WindowMinSizeTracker.MeasureTextWidth(deviceLinkText, 14);
        var discordButtonWidth = WindowMinSizeTracker.MeasureTextWidth(discordButtonText, 14);

        var maxContentWidth = Math.Max(titleWidth, subtitleWidth);
        maxContentWidth = Math.Max(maxContentWidth, noticeWidth);
        maxContentWidth = Math.Max(maxContentWidth, noticeLinkWidth);
        maxContentWidth = Math.Max(maxContentWidth, deviceLinkWidth);
        maxContentWidth = Math.Max(maxContentWidth, discordButtonWidth);

        // Example: if the widest text is the title capped at 500, minWidth = max(620, 80 + 500 +
        // 88) = 668; when every measured width is under 452, the 620 floor wins. The height is
        // always 560.
        var minWidth = Math.Max(620, horizontalPadding + maxContentWidth + 88);
        var minHeight = 560;
        return (minWidth, minHeight);
    }

    private void ApplyLocalizedStaticTexts()
    {
        // The first-activation handler also calls this method, so each assignment here must be
        // safe to run more than once.
        Title = Localizer.Translate("UserNoticeWindow.Title");
        WelcomeTitleTextBlock.Text = Localizer.Translate("UserNoticeWindow.WelcomeTitle.Text");
        WelcomeSubtitleTextBlock.Text = Localizer.Translate("UserNoticeWindow.WelcomeSubtitle.Text");
        WelcomeStep1TextBlock.Text = Localizer.Translate("UserNoticeWindow.WelcomeStep1.Text");
        WelcomeStep2TextBlock.Text = Localizer.Translate("UserNoticeWindow.WelcomeStep2.Text");
        WelcomeStep3TextBlock.Text = Localizer.Translate("UserNoticeWindow.WelcomeStep3.Text");
        OpenTutorialButton.Content = Localizer.Translate("UserNoticeWindow.OpenTutorialButton.Content");
        // Set even when packaged; the Collapsed visibility from the constructor keeps it hidden in
        // that case.
        ReferralCampaignNoticeTextBlock.Text = Localizer.Translate("UserNoticeWindow.ReferralCampaignNotice.Text");
        OpenNoticeLinkButton.Content = Localizer.Translate("UserNoticeWindow.OpenNoticeLink.Content");
        SupportedDevicesLinkButton.Content = Localizer.Translate("UserNoticeWindow.SupportedDevicesLink.Content");
        DiscordHintTextBlock.Text = Localizer.Translate("UserNoticeWindow.DiscordHintText.Text");
        DiscordButtonControl.Content = Localizer.Translate("UserNoticeWindow.DiscordButton.Content");
        ConfirmButtonControl.Content = Localizer.Translate("UserNoticeWindow.ConfirmButton.Content");
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OpenNoticeLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The service is resolved from the app container on every click; GetRequiredService
            // throws if it is unregistered, and the empty catch keeps that, or a failed launch,
            // from escaping the handler.
            var updateConfigurationService = App.Current.Services.GetRequiredService<UpdateConfigurationService>();
            OpenExternalUrl(updateConfigurationService.GetUserNoticeUrl());
        }
        catch { }
    }

    private void OpenTutorialLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same pattern as the notice link; only the URL getter differs.
            var updateConfigurationService = App.Current.Services.GetRequiredService<UpdateConfigurationService>();
            OpenExternalUrl(updateConfigurationService.GetTutorialUrl());
        }
        catch { }
    }

    private void SupportedDevicesLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var updateConfigurationService = App.Current.Services.GetRequiredService<UpdateConfigurationService>();
            OpenExternalUrl(updateConfigurationService.GetSupportedDevicesUrl());
        }
        catch { }
    }

    private void DiscordButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var updateConfigurationService = App.Current.Services.GetRequiredService<UpdateConfigurationService>();
            OpenExternalUrl(updateConfigurationService.GetDiscordInviteUrl());
        }
        catch { }
    }

    private void QqGroupCopyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard.SetContent takes a DataPackage, not a string, so the text is wrapped
            // first; unlike the link handlers, failures here are logged.
            var package = new DataPackage();
            package.SetText("123456789");
            Clipboard.SetContent(package);
        }
        catch (Exception ex)
        {
            Logger.Log($"[UserNotice] 复制QQ群号失败: {ex.Message}");
        }
    }

    private static void OpenExternalUrl(string? url)
    {
        // Null or whitespace URLs are ignored, so an unset address makes the button do nothing.
        if (string.IsNullOrWhiteSpace(url))
            return;

        // With UseShellExecute set to true, the shell opens the URL with its default handler
        // instead of Process.Start trying to run it as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }
}
