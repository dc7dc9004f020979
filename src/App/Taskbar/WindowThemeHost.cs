/*
 * Keeps one window's content theme, title bar and backdrop in step with ThemeService's current
 * skin. Attach subscribes once to the static theme-changed event and applies the skin at once;
 * each later change is queued onto the window's dispatcher. Apply runs in a fixed order: it
 * extends the title bar (once) and normalizes the skin. It then sets the content theme, the
 * optional callback, the title bar surface and colors, and the backdrop. Dispose unsubscribes and
 * releases the acrylic controller, after which Apply and Attach do nothing.
 */
using Core;
using EasyBluetooth.Services;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace App.Taskbar;

internal sealed class WindowThemeHost : IDisposable {
    private readonly Window _window;
    private readonly AppWindow? _appWindow;
    /// <summary>
    /// Called on every Apply instead of being read once, so the root may be created or replaced
    /// later; a null result skips the content theme step.
    /// </summary>
    private readonly Func<FrameworkElement?> _rootElementAccessor;
    private readonly Action<ThemeService.ThemeSkin>? _applyWindowVisuals;
    private readonly FrameworkElement? _customTitleBar;
    /// <summary>
    /// These three fields are passed by ref to BackdropHelper, which keeps the acrylic state in
    /// them between Apply calls; Dispose releases the controller.
    /// </summary>
    private DispatcherQueueInitializer _dispatcherQueueInitializer;
    private DesktopAcrylicController? _desktopAcrylicController;
    private SystemBackdropConfiguration? _backdropConfiguration;
    private bool _isDisposed;
    private bool _isThemeSubscribed;
    /// <summary>
    /// Set only after the title bar was extended without error, so a failed attempt is retried on
    /// the next Apply.
    /// </summary>
    private bool _hasExtendedTitleBar;

    public WindowThemeHost(
        Window window,
        AppWindow? appWindow,
        Func<FrameworkElement?> rootAccessor,
        Action<ThemeService.ThemeSkin>? applyWindowVisuals = null,
        FrameworkElement? customTitleBar = null) {
        _window = window ?? throw new ArgumentNullException(Localization.StringTable.YT());
        _appWindow = appWindow;
        _rootElementAccessor = rootAccessor ?? throw new ArgumentNullException(Localization.StringTable.Yt());
        _applyWindowVisuals = applyWindowVisuals;
        _customTitleBar = customTitleBar;
    }

    /// <summary>
    /// The subscription flag stops a second Attach from adding a duplicate handler, and after
    /// Dispose Attach does nothing.
    /// </summary>
    public void Attach() {
        if (_isDisposed || _isThemeSubscribed) {
            return;
        }

        ThemeService.OnThemeChanged += OnThemeChanged;
        _isThemeSubscribed = true;
        Apply();
    }

    public void Apply()
    {
        if (_isDisposed)
        {
            return;
        }

        ExtendTitleBarIntoContent();

        var skin = NormalizeSkin(ThemeService.CurrentSkin);
        ApplyContentTheme(skin);
        _applyWindowVisuals?.Invoke(skin);
        ApplyTitleBarSurface(skin);
        ApplyTitleBarColors(skin);
        ApplyBackdrop(skin);
    }

    /// <summary>
    /// Any skin other than FluentDark, FluentLight and Transparent becomes FluentLight, so the
    /// later steps only see those three.
    /// </summary>
    public static ThemeService.ThemeSkin NormalizeSkin(ThemeService.ThemeSkin skin)
    {
        return skin is ThemeService.ThemeSkin.FluentDark or ThemeService.ThemeSkin.FluentLight or
            ThemeService.ThemeSkin.Transparent
            ? skin
            : ThemeService.ThemeSkin.FluentLight;
    }

    public static bool IsDarkSkin(ThemeService.ThemeSkin skin)
    {
        return skin is ThemeService.ThemeSkin.Transparent;
    }

    /// <summary>
    /// Falls back when there is no application, no resource under the key, or a resource that is
    /// not a Brush.
    /// </summary>
    public static Brush GetBrushResource(string resourceKey, Brush fallback)
    {
        if (Application.Current?.Resources != null &&
            Application.Current.Resources.TryGetValue(resourceKey, out object? resource) &&
            resource is Brush brush)
        {
            return brush;
        }

        return fallback;
    }

    public static Brush GetFallbackBrush()
    {
        // Returns the one shared, fully transparent static brush, not a new instance.
        return HoverBrush;
    }

    public void Dispose() {
        if (_isDisposed) {
            return;
        }

        _isDisposed = true;
        if (_isThemeSubscribed) {
            ThemeService.OnThemeChanged -= OnThemeChanged;
            _isThemeSubscribed = false;
        }

        BackdropHelper.ReleaseController(ref _desktopAcrylicController);
        _backdropConfiguration = null;
    }

    /// <summary>
    /// Apply is queued on the window's dispatcher; when TryEnqueue returns false or throws, Apply
    /// runs directly on the thread that raised the event.
    /// </summary>
    private void OnThemeChanged() {
        try {
            if (!_window.DispatcherQueue.TryEnqueue(Apply)) {
                Apply();
            }
        }
        catch {
            Apply();
        }
    }

    private void ApplyContentTheme(ThemeService.ThemeSkin skin)
    {
        if (_rootElementAccessor() is not { } root)
        {
            return;
        }

        var requestedTheme = skin == ThemeService.ThemeSkin.FluentDark
            ? ElementTheme.Dark
            : ElementTheme.Light;

        // Setting an unchanged RequestedTheme changes nothing, so a root that already has the
        // target theme is first flipped to the other theme and laid out, then set back. Example:
        // FluentDark with a root already Dark goes Light, layout, Dark, layout. Transparent maps
        // to Light here.
        if (root.RequestedTheme == requestedTheme)
        {
            root.RequestedTheme = requestedTheme switch
            {
                ElementTheme.Dark => ElementTheme.Light,
                ElementTheme.Light => ElementTheme.Dark,
                _ => root.ActualTheme == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark
            };
            root.UpdateLayout();
        }

        root.RequestedTheme = requestedTheme;
        root.UpdateLayout();
    }

    private void ExtendTitleBarIntoContent() {
        // Needs both a custom title bar element and an AppWindow title bar; otherwise the system
        // title bar is left alone.
        if (_hasExtendedTitleBar || _customTitleBar == null || _appWindow?.TitleBar == null) {
            return;
        }

        try {
            _appWindow.TitleBar.ExtendsContentIntoTitleBar = true;
            _appWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;
            _window.SetTitleBar(_customTitleBar);
            _hasExtendedTitleBar = true;
        }
        catch (Exception ex) {
            Logger.Warning(Localization.StringTable.YU() + ex.Message, Localization.StringTable.Yu(), Localization.StringTable.YV(), 180);
        }
    }

    private void ApplyTitleBarSurface(ThemeService.ThemeSkin skin) {
        if (_customTitleBar == null) {
            return;
        }

        // Transparent and FluentDark use a resource brush with a nearly clear white fallback
        // (alpha 20), while FluentLight gets an opaque light surface.
        var isAcrylic = skin is ThemeService.ThemeSkin.Transparent or ThemeService.ThemeSkin.FluentDark;
        Brush surfaceBrush = isAcrylic
            ? GetBrushResource(Localization.StringTable.nC(), new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)))
            : new SolidColorBrush(Color.FromArgb(255, 245, 248, 252));

        // Only Panel, Border and Control get the new background; any other element type keeps the
        // one it has.
        switch (_customTitleBar) {
            case Panel panel:
                panel.Background = surfaceBrush;
                break;
            case Border border:
                border.Background = surfaceBrush;
                break;
            case Control control:
                control.Background = surfaceBrush;
                break;
        }
    }

    private void ApplyTitleBarColors(ThemeService.ThemeSkin skin)
    {
        if (_appWindow?.TitleBar == null)
        {
            return;
        }

        try {
            var titleBar = _appWindow.TitleBar;
            // Caption backgrounds are made fully transparent so the custom surface and backdrop
            // show through; the two branches differ only in foreground, hover and pressed colors.
            var transparent = Color.FromArgb(0, 255, 255, 255);
            titleBar.BackgroundColor = transparent;
            titleBar.InactiveBackgroundColor = transparent;
            titleBar.ButtonBackgroundColor = transparent;
            titleBar.ButtonInactiveBackgroundColor = transparent;

            var isAcrylic = skin is ThemeService.ThemeSkin.Transparent or ThemeService.ThemeSkin.FluentDark;
            if (isAcrylic) {
                // The foreground comes from an application SolidColorBrush resource when one
                // exists, otherwise near-black; hover and pressed use slightly stronger black
                // overlays (alpha 18 and 32) than the light branch (14 and 24).
                var foreground = GetDarkThemeSolidColor(Color.FromArgb(255, 26, 26, 26));
                var hover = Color.FromArgb(18, 0, 0, 0);
                var pressed = Color.FromArgb(32, 0, 0, 0);

                titleBar.ForegroundColor = foreground;
                titleBar.InactiveForegroundColor = foreground;
                titleBar.ButtonForegroundColor = foreground;
                titleBar.ButtonInactiveForegroundColor = foreground;
                titleBar.ButtonHoverBackgroundColor = hover;
                titleBar.ButtonHoverForegroundColor = foreground;
                titleBar.ButtonPressedBackgroundColor = pressed;
                titleBar.ButtonPressedForegroundColor = foreground;
            }
            else {
                var foreground = Color.FromArgb(255, 26, 26, 26);
                var hover = Color.FromArgb(14, 0, 0, 0);
                var pressed = Color.FromArgb(24, 0, 0, 0);

                titleBar.ForegroundColor = foreground;
                titleBar.InactiveForegroundColor = foreground;
                titleBar.ButtonForegroundColor = foreground;
                titleBar.ButtonInactiveForegroundColor = foreground;
                titleBar.ButtonHoverBackgroundColor = hover;
                titleBar.ButtonHoverForegroundColor = foreground;
                titleBar.ButtonPressedBackgroundColor = pressed;
                titleBar.ButtonPressedForegroundColor = foreground;
            }
        }
        catch (Exception ex) {
            Logger.Warning(Localization.StringTable.Yv() + ex.Message, Localization.StringTable.YW(), Localization.StringTable.YV(), 269);
        }
    }

    private void ApplyBackdrop(ThemeService.ThemeSkin skin)
    {
        try
        {
            // Acrylic is tried first. If BackdropHelper reports failure, Mica BaseAlt is used, and
            // if creating that throws, the window gets no system backdrop. The other branch
            // releases any acrylic controller before switching to Mica Base.
            if (ThemeService.IsFluentOrTransparent(skin))
            {
                if (!BackdropHelper.TrySetAcrylicBackdrop(_window, skin, ref _dispatcherQueueInitializer, ref _desktopAcrylicController,
                        ref _backdropConfiguration))
                {
                    try
                    {
                        _window.SystemBackdrop = new MicaBackdrop
                        {
                            Kind = MicaKind.BaseAlt
                        };
                    }
                    catch
                    {
                        _window.SystemBackdrop = null;
                    }
                }
            }
            else
            {
                BackdropHelper.ReleaseController(ref _desktopAcrylicController);
                _window.SystemBackdrop = new MicaBackdrop
                {
                    Kind = MicaKind.Base
                };
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(Localization.StringTable.Yw() + ex.Message, Localization.StringTable.YX(), Localization.StringTable.YV(), 304);
        }
    }

    /// <summary>
    /// Only a SolidColorBrush resource yields a color; a missing key or any other resource type
    /// gives the fallback.
    /// </summary>
    private static Color GetDarkThemeSolidColor(Color fallback)
    {
        if (Application.Current?.Resources != null &&
            Application.Current.Resources.TryGetValue(Localization.StringTable.nE(), out object? resource) &&
            resource is SolidColorBrush brush)
        {
            return brush.Color;
        }

        return fallback;
    }

    private static readonly Brush HoverBrush = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
}
