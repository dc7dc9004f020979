/*
 * Shows one announcement in its own window, with buttons to open its link or close. The
 * constructor resolves the native handle into an AppWindow and attaches the theme host. It then
 * creates the minimum-size guard before restoring the saved size and position, and links that
 * geometry back to AppSettings through the state binder. The announcement is bound last. Closing
 * unhooks every event and disposes the helpers the constructor created.
 */
using System;
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;
using App.Controls;
using App.Interop;
using App.Taskbar;
using Localization2;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;

namespace EasyBluetooth.Views;

public sealed partial class AnnouncementDetailsWindow : Window
{
    private AppWindow? _appWindow;
    private AnnouncementItemViewModel? _item;
    private readonly nint _windowHandle;
    private WindowStateManager? _windowStateManager;
    /// <summary>
    /// Created in InitializeMinSizeGuard; it must exist before RestoreWindowState runs, or the
    /// restored size is never clamped.
    /// </summary>
    private WindowMinSizeTracker? _minSizeGuard;
    private readonly WindowThemeHost _themeHelper;

    public AnnouncementDetailsWindow(AnnouncementItemViewModel item)
    {
        InitializeComponent();
        Localizer.LocalizeObject(this);

        _windowHandle = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        // The theme host calls ApplyThemeVisuals back whenever the skin is applied, and receives
        // RootGrid lazily through the lambda.
        _themeHelper = new WindowThemeHost(this, _appWindow, () => RootGrid, ApplyThemeVisuals, AppTitleBar);
        _themeHelper.Attach();
        InitializeMinSizeGuard();
        RestoreWindowState();

        // The setters write the same four AppSettings keys that RestoreWindowState reads, so the
        // geometry saved here is restored on the next open.
        _windowStateManager = WindowStateBinder.Connect(
            this,
            "AnnouncementDetailsWindow",
            w => AppSettings.AnnouncementDetailsWindowWidth = w,
            h => AppSettings.AnnouncementDetailsWindowHeight = h,
            x => AppSettings.AnnouncementDetailsWindowX = x,
            y => AppSettings.AnnouncementDetailsWindowY = y);

        // Localization runs again on first activation, and the handler removes itself so later
        // activations skip it.
        Activated += AnnouncementDetailsWindow_ActivatedForLocalization;
        SizeChanged += AnnouncementDetailsWindow_SizeChanged;
        Closed += AnnouncementDetailsWindow_Closed;

        WindowContentRegistrar.ApplyToRootWindow(this, ("root", Content));
        UpdateAnnouncement(item);
    }

    private void AnnouncementDetailsWindow_ActivatedForLocalization(object sender, WindowActivatedEventArgs e)
    {
        Activated -= AnnouncementDetailsWindow_ActivatedForLocalization;
        Localizer.LocalizeObject(this);
        ApplyLocalizedStaticTexts();
    }

    private void AnnouncementDetailsWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
    {
        // The guard is null after Closed, so a late resize event does nothing.
        _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");
    }

    private void AnnouncementDetailsWindow_Closed(object sender, WindowEventArgs args)
    {
        Closed -= AnnouncementDetailsWindow_Closed;
        // Activated is removed here as well, in case the window closes before it was ever
        // activated.
        Activated -= AnnouncementDetailsWindow_ActivatedForLocalization;
        SizeChanged -= AnnouncementDetailsWindow_SizeChanged;

        _windowStateManager?.Disconnect();
        _windowStateManager = null;

        _themeHelper.Dispose();
        _minSizeGuard?.Dispose();
        _minSizeGuard = null;
        WindowDetacher.Dispose(this);
    }

    private void ApplyThemeVisuals(ThemeService.ThemeSkin displaySkin)
    {
        RootGrid.Background = WindowThemeHost.GetFallbackBrush();
        // Dark skins get the fallback brush on the card. Otherwise ClearValue drops the local
        // value so the card falls back to its XAML or style background.
        if (WindowThemeHost.IsDarkSkin(displaySkin))
        {
            ContentCard.Background = WindowThemeHost.GetFallbackBrush();
        }
        else
        {
            ContentCard.ClearValue(Border.BackgroundProperty);
        }
    }

    /// <summary>
    /// Public so a caller can reuse an open window for another item. Resetting DataContext rebinds
    /// every field, and the button texts are refreshed.
    /// </summary>
    public void UpdateAnnouncement(AnnouncementItemViewModel item)
    {
        _item = item;
        RootGrid.DataContext = _item;
        ApplyLocalizedStaticTexts();
    }

    private void ApplyLocalizedStaticTexts()
    {
        Title = Localizer.Localize("公告详情");
        OpenLinkButton.Content = Localizer.Localize("打开链接");
        CloseButtonControl.Content = Localizer.Localize("关闭");
    }

    private void OpenLinkButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A missing item or a blank link makes the click do nothing.
            if (_item == null || string.IsNullOrWhiteSpace(_item.LinkUrl))
                return;

            // Only absolute http or https URIs are opened; anything else, such as a file path, is
            // ignored.
            if (!Uri.TryCreate(_item.LinkUrl, UriKind.Absolute, out var linkUri) ||
                (linkUri.Scheme != Uri.UriSchemeHttp && linkUri.Scheme != Uri.UriSchemeHttps))
                return;

            // UseShellExecute hands the URL to the system's default handler instead of starting it
            // as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = _item.LinkUrl,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Close();
        }
        catch
        {
        }
    }

    private void RestoreWindowState()
    {
        bool hasSavedSize =
            AppSettings.AnnouncementDetailsWindowWidth.HasValue &&
            AppSettings.AnnouncementDetailsWindowHeight.HasValue;

        // The saved size is used only when both width and height exist; otherwise the window opens
        // at 560 by 680.
        int width = hasSavedSize ? AppSettings.AnnouncementDetailsWindowWidth!.Value : 560;
        int height = hasSavedSize ? AppSettings.AnnouncementDetailsWindowHeight!.Value : 680;
        _minSizeGuard?.ClampToMinSize(ref width, ref height);

        try
        {
            // The window id is used only for the DisplayArea lookup below.
            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            _appWindow!.Resize(new Windows.Graphics.SizeInt32(width, height));

            var savedX = AppSettings.AnnouncementDetailsWindowX;
            var savedY = AppSettings.AnnouncementDetailsWindowY;
            if (savedX.HasValue && savedY.HasValue)
            {
                var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest);
                if (displayArea != null)
                {
                    var workArea = displayArea.WorkArea;
                    int x = savedX.Value;
                    int y = savedY.Value;
                    // The saved corner must lie inside the work area with at least 100 pixels to
                    // spare. With a work area at X 0 and 1920 wide, x must be between 0 and 1819,
                    // so the window stays grabbable on screen.
                    if (x >= workArea.X && x < workArea.X + workArea.Width - 100 &&
                        y >= workArea.Y && y < workArea.Y + workArea.Height - 100)
                    {
                        _appWindow.Move(new Windows.Graphics.PointInt32(x, y));
                        return;
                    }
                }
            }

            // Reached when no position is saved, no display area is found, or the saved position
            // fails the bounds check.
            CenterWindow(width, height);
        }
        catch (Exception ex)
        {
            Logger.Warning("[AnnouncementDetailsWindow] 恢复窗口状态失败: " + ex.Message);
        }
    }

    private void CenterWindow(int width, int height)
    {
        try
        {
            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest);
            if (displayArea != null)
            {
                var workArea = displayArea.WorkArea;
                // With a work area at X 0, 1920 wide and 1040 high, a 560 by 680 window moves to
                // (680, 180).
                int x = workArea.X + (workArea.Width - width) / 2;
                int y = workArea.Y + (workArea.Height - height) / 2;
                _appWindow!.Move(new Windows.Graphics.PointInt32(x, y));
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[AnnouncementDetailsWindow] 居中窗口失败: " + ex.Message);
        }
    }

    private void InitializeMinSizeGuard()
    {
        _minSizeGuard = new WindowMinSizeTracker(
            "AnnouncementDetailsWindow",
            _windowHandle,
            GetDynamicMinWindowSizeLogical,
            460,
            520);
    }

    private (double Width, double Height) GetDynamicMinWindowSizeLogical()
    {
        // This evaluates to Max(460, 72 + 420) = 492, so the dynamic minimum width is 492, not the
        // 460 passed to the tracker.
        double minWidth = Math.Max(460, 72 + Math.Min(420, 720));
        double minHeight = 520;
        return (minWidth, minHeight);
    }
}
