/*
 * Drives how the settings window looks under the current theme skin, and also handles several
 * setting switches, helper-window buttons and cleanup when the window closes.
 * UpdateBackdropForCurrentTheme is the theme entry point. It reduces the current skin to a display
 * skin and a title bar skin, sets the content's RequestedTheme, then pane and card backgrounds
 * (cards are found by walking the visual tree), then the system title bar colors, and finally the
 * backdrop: acrylic through BackdropHelper with a Mica fallback, or plain Mica. The switch
 * handlers each start with the ShouldIgnoreToggleEvents guard, write to AppSettings or the
 * ViewModel, and some snap the switch back when the ViewModel state disagrees. Window_Closed
 * undoes subscriptions, timers and backdrop resources.
 */
using App.Controls;
using App.Taskbar;
using Core;
using EasyBluetooth.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;

namespace EasyBluetooth.Views;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Steps run in a fixed order: theme, backgrounds, title bar colors, title bar refresh,
    /// backdrop. Both skin helpers map any skin they do not keep to FluentLight, so a custom skin
    /// ends up styled as FluentLight everywhere in this window.
    /// </summary>
    private void UpdateBackdropForCurrentTheme()
    {
        // Settings 显示皮肤与标题栏皮肤
        var actualSkin = GetSettingsDisplaySkin();
        var titleSkin = GetSettingsTitleBarSkin();

        // 首先设置窗口内容的 RequestedTheme，使 ThemeResource 按对应主题解析
        ApplyRequestedThemeForDisplaySkin(actualSkin);

        // 设置导航区与内容区容器背景以及卡片背景
        ApplySettingsVisualsForDisplaySkin(actualSkin);

        // 设置标题栏颜色
        ApplySystemTitleBarColorsForDisplaySkin(titleSkin);

        // 主动刷新标题栏按钮和文字颜色
        RefreshTitleBarVisuals();

        // An exception from the backdrop step is only logged. The theme, background and title bar
        // changes made above stay applied.
        try
        {
            // Fluent/透明皮肤：使用始终激活的 Acrylic
            if (ThemeService.IsFluentOrTransparent(actualSkin))
            {
                // On failure the fallback is Mica BaseAlt. If creating that also throws,
                // SystemBackdrop is set to null. The controller has already been released inside
                // TrySetAlwaysActiveAcrylicBackdrop when the failure was an exception.
                if (!TrySetAlwaysActiveAcrylicBackdrop(actualSkin))
                {
                    // 降级：使用 MicaBackdrop 兜底
                    try
                    {
                        SystemBackdrop = new MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt };
                    }
                    catch { SystemBackdrop = null; }
                    Logger.Error($"[SettingsWindow] Acrylic failed, fallback for displaySkin={actualSkin}", "UpdateBackdropForCurrentTheme");
                }
                else
                {
                    Logger.Info($"[SettingsWindow] Acrylic applied for displaySkin={actualSkin}", "UpdateBackdropForCurrentTheme");
                }
            }
            else
            {
                // 其余皮肤: 使用 MicaBackdrop.Base
                DisposeBackdropController();
                // The acrylic controller is released before Mica is assigned, so no acrylic
                // controller is left attached when the window switches to Mica.
                SystemBackdrop = new MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base };
                Logger.Info($"[SettingsWindow] Using Mica Base for displaySkin={actualSkin}", "UpdateBackdropForCurrentTheme");
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[SettingsWindow] UpdateBackdropForCurrentTheme failed: {ex.Message}", "UpdateBackdropForCurrentTheme");
        }
    }

    /// <summary>
    /// 根据显示皮肤设置窗口的背景容器颜色和卡片外观。
    /// 透明皮肤：导航区、内容区与卡片背景设为 Transparent，使 backdrop 可见；
    /// 其余皮肤：清除本地值，恢复 ThemeResource。
    /// </summary>
    private void ApplySettingsVisualsForDisplaySkin(ThemeService.ThemeSkin displaySkin)
    {
        // Only Transparent takes the transparent branch. FluentDark and FluentLight both go
        // through the restore branch.
        bool isTransparent = displaySkin == ThemeService.ThemeSkin.Transparent;

        if (isTransparent)
        {
            // 仅设置 Transparent，不设 Visibility
            var transparent = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            // Each named border is checked on its own, so a missing pane does not stop the other
            // pane or the cards from being updated.
            if (SettingsNavPaneBorder != null)
            {
                SettingsNavPaneBorder.Background = transparent;
            }
            if (SettingsContentPaneBorder != null)
            {
                SettingsContentPaneBorder.Background = transparent;
            }

            // 卡片背景也直接设为 Transparent
            ApplyCardBackgroundToVisualTree(transparent);
        }
        else
        {
            // 非透明皮肤：清除 BackgroundProperty，恢复 ThemeResource
            if (SettingsNavPaneBorder != null)
            {
                // ClearValue removes the local value so the style or ThemeResource value applies
                // again. Assigning a theme brush directly would pin it and stop it following later
                // theme changes.
                SettingsNavPaneBorder.ClearValue(Border.BackgroundProperty);
            }
            if (SettingsContentPaneBorder != null)
            {
                SettingsContentPaneBorder.ClearValue(Border.BackgroundProperty);
            }

            RestoreCardBackgroundThemeResource();
        }

        // This tail only feeds the log line. Backgrounds have already been handled even when the
        // content is not a FrameworkElement.
        var root = Content as FrameworkElement;
        if (root == null) return;

        Logger.Info($"[SettingsWindow] ApplySettingsVisualsForDisplaySkin: display={displaySkin}, transparent={isTransparent}, RequestedTheme={root.RequestedTheme}, ActualTheme={root.ActualTheme}, FollowSystem={AppSettings.FluentFollowSystemTheme}", "ApplySettingsVisualsForDisplaySkin");
    }

    /// <summary>
    /// 通过 VisualTree 遍历，直接设置所有使用 SettingsCardStyle 的卡片 Border 的 BackgroundProperty 本地值。
    /// </summary>
    private void ApplyCardBackgroundToVisualTree(Brush brush)
    {
        var root = Content as FrameworkElement;
        if (root == null) return;

        // 获取卡片 Style 以便匹配
        Style targetStyle = null;
        // The style is looked up only in the root element's own Resources. If the lookup fails,
        // targetStyle stays null, no border matches and the count is 0, but the tree is still
        // walked.
        if (root.Resources.TryGetValue("SettingsCardStyle", out var styleObj) && styleObj is Style s)
        {
            targetStyle = s;
        }

        int count = ApplyCardBackgroundRecursive(root, targetStyle, brush);
        Logger.Info($"[SettingsWindow] Card background updated: count={count}, hasStyle={targetStyle != null}", "ApplyCardBackgroundToVisualTree");
    }

    /// <summary>
    /// 将所有使用卡片样式的 Border 背景恢复为 ThemeResource。
    /// </summary>
    private void RestoreCardBackgroundThemeResource()
    {
        var root = Content as FrameworkElement;
        if (root == null) return;

        Style targetStyle = null;
        if (root.Resources.TryGetValue("SettingsCardStyle", out var styleObj) && styleObj is Style s)
        {
            targetStyle = s;
        }

        int count = RestoreCardBackgroundRecursive(root, targetStyle);
        Logger.Info($"[SettingsWindow] Card background restored to ThemeResource: count={count}, hasStyle={targetStyle != null}", "RestoreCardBackgroundThemeResource");
    }

    /// <summary>
    /// Depth-first walk that matches borders by reference equality with the style instance, so a
    /// border using a different Style object is skipped. Only elements currently in the visual tree
    /// are visited; cards created later keep their style's background. Example: a root holding two
    /// card borders, one nested inside the other, returns 2.
    /// </summary>
    private static int ApplyCardBackgroundRecursive(DependencyObject node, Style targetStyle, Brush brush)
    {
        int count = 0;

        if (node is Border border)
        {
            bool isCardBorder = targetStyle != null && border.Style == targetStyle;
            if (isCardBorder)
            {
                border.Background = brush;
                count++;
            }
        }

        int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < childCount; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, i);
            count += ApplyCardBackgroundRecursive(child, targetStyle, brush);
        }

        return count;
    }

    /// <summary>
    /// 递归遍历视觉树，将卡片 Border 的 BackgroundProperty 清除回 ThemeResource 绑定。
    /// </summary>
    private static int RestoreCardBackgroundRecursive(DependencyObject node, Style targetStyle)
    {
        int count = 0;

        if (node is Border border)
        {
            bool isCardBorder = targetStyle != null && border.Style == targetStyle;
            if (isCardBorder)
            {
                // Mirrors ApplyCardBackgroundRecursive, but clears the local value instead of
                // setting it, with the same style matching and the same counting.
                border.ClearValue(Border.BackgroundProperty);
                count++;
            }
        }

        int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < childCount; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, i);
            count += RestoreCardBackgroundRecursive(child, targetStyle);
        }

        return count;
    }

    /// <summary>
    /// 为 Settings 应用标题栏颜色。
    /// 透明皮肤与 FluentDark 使用 HeaderForegroundBrush 的颜色作为前景；
    /// 其余皮肤始终按 FluentLight 配色着色。
    /// </summary>
    private void ApplySystemTitleBarColorsForDisplaySkin(ThemeService.ThemeSkin displaySkin)
    {
        try
        {
            // With no AppWindow or title bar, nothing is changed and nothing is logged.
            if (_appWindow == null) return;

            var titleBar = _appWindow.TitleBar;
            if (titleBar == null) return;

            // Alpha 0 makes every title bar and button background fully see-through, so the
            // content extended into the title bar area shows through.
            var transparent = Windows.UI.Color.FromArgb(0, 255, 255, 255);
            titleBar.BackgroundColor = transparent;
            titleBar.InactiveBackgroundColor = transparent;
            titleBar.ButtonBackgroundColor = transparent;
            titleBar.ButtonInactiveBackgroundColor = transparent;

            // FluentDark and Transparent share this branch. The fallback is the same dark gray the
            // other branch uses, so when HeaderForegroundBrush is missing the only difference is
            // the hover and pressed alpha (18/32 here versus 14/24).
            bool isSettingsTransparent =
                displaySkin == ThemeService.ThemeSkin.Transparent ||
                displaySkin == ThemeService.ThemeSkin.FluentDark;

            if (isSettingsTransparent)
            {
                // 优先跟随 HeaderForegroundBrush 资源
                var settingsHeaderFg = GetHeaderForegroundColorFromResources(Windows.UI.Color.FromArgb(255, 26, 26, 26));

                // Hover and pressed states are translucent black overlays, not opaque colors.
                Windows.UI.Color hoverBg = Windows.UI.Color.FromArgb(18, 0, 0, 0);
                Windows.UI.Color pressedBg = Windows.UI.Color.FromArgb(32, 0, 0, 0);

                titleBar.ForegroundColor = settingsHeaderFg;
                titleBar.InactiveForegroundColor = settingsHeaderFg;
                titleBar.ButtonForegroundColor = settingsHeaderFg;
                titleBar.ButtonInactiveForegroundColor = settingsHeaderFg;
                titleBar.ButtonHoverBackgroundColor = hoverBg;
                titleBar.ButtonHoverForegroundColor = settingsHeaderFg;
                titleBar.ButtonPressedBackgroundColor = pressedBg;
                titleBar.ButtonPressedForegroundColor = settingsHeaderFg;

                Logger.Info($"[SettingsWindow] Applied transparent(main-style) titlebar colors: fg={settingsHeaderFg}", "ApplySystemTitleBarColorsForDisplaySkin");
            }
            else
            {
                // 其余皮肤始终应用 FluentLight 颜色
                Windows.UI.Color fluentForeground = Windows.UI.Color.FromArgb(255, 26, 26, 26);
                Windows.UI.Color fluentHoverBg = Windows.UI.Color.FromArgb(14, 0, 0, 0);
                Windows.UI.Color fluentPressedBg = Windows.UI.Color.FromArgb(24, 0, 0, 0);

                titleBar.ForegroundColor = fluentForeground;
                titleBar.InactiveForegroundColor = fluentForeground;
                titleBar.ButtonForegroundColor = fluentForeground;
                titleBar.ButtonInactiveForegroundColor = fluentForeground;
                titleBar.ButtonHoverBackgroundColor = fluentHoverBg;
                titleBar.ButtonHoverForegroundColor = fluentForeground;
                titleBar.ButtonPressedBackgroundColor = fluentPressedBg;
                titleBar.ButtonPressedForegroundColor = fluentForeground;

                Logger.Info($"[SettingsWindow] Applied forced FluentLight titlebar colors: fg={fluentForeground}", "ApplySystemTitleBarColorsForDisplaySkin");
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[SettingsWindow] 应用标题栏透明样式失败: {ex.Message}", "ApplySystemTitleBarColorsForDisplaySkin");
        }
    }

    /// <summary>
    /// Only a SolidColorBrush yields a color. Any other brush type returns null, which makes the
    /// caller use its fallback.
    /// </summary>
    private static Windows.UI.Color? TryGetColorFromBrush(object brushObj)
    {
        if (brushObj is SolidColorBrush scb) return scb.Color;
        return null;
    }

    /// <summary>
    /// 从全局资源读取 HeaderForegroundBrush 的颜色用于标题栏按钮/文字，失败时使用 fallback。
    /// </summary>
    private Windows.UI.Color GetHeaderForegroundColorFromResources(Windows.UI.Color fallback)
    {
        // Falls back when Application.Current is null, when the key is absent, or when the
        // resource is not a solid brush.
        var resources = Microsoft.UI.Xaml.Application.Current?.Resources;
        if (resources != null && resources.TryGetValue("HeaderForegroundBrush", out var headerFgObj))
        {
            var color = TryGetColorFromBrush(headerFgObj);
            if (color.HasValue) return color.Value;
        }
        return fallback;
    }

    /// <summary>
    /// Extends the content into the title bar and, when AppTitleBar exists, registers it through
    /// SetTitleBar. Without AppTitleBar the content is still extended but no title element is set.
    /// Exceptions are logged and swallowed.
    /// </summary>
    private void ConfigureWindowTitleBar()
    {
        try
        {
            if (_appWindow == null) return;

            _appWindow.TitleBar.ExtendsContentIntoTitleBar = true;
            _appWindow.TitleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Standard;

            if (AppTitleBar != null)
            {
                SetTitleBar(AppTitleBar);
            }

            RefreshTitleBarVisuals();

            Logger.Info($"[SettingsWindow] ConfigureWindowTitleBar: Extends={_appWindow.TitleBar.ExtendsContentIntoTitleBar}, PreferredHeight={_appWindow.TitleBar.PreferredHeightOption}, HasTitleBarElement={AppTitleBar != null}", "ConfigureWindowTitleBar");
        }
        catch (Exception ex)
        {
            Logger.Error($"[SettingsWindow] 配置窗口标题栏失败: {ex.Message}", "ConfigureWindowTitleBar");
        }
    }

    /// <summary>
    /// Settings 显示皮肤：FluentDark / FluentLight / Transparent 保持当前皮肤，其余皮肤按 FluentLight 显示。
    /// </summary>
    private ThemeService.ThemeSkin GetSettingsDisplaySkin()
    {
        // Example: FluentDark stays FluentDark, while any custom or other skin becomes
        // FluentLight.
        var skin = ThemeService.CurrentSkin;
        if (skin == ThemeService.ThemeSkin.FluentDark ||
            skin == ThemeService.ThemeSkin.FluentLight ||
            skin == ThemeService.ThemeSkin.Transparent)
        {
            return skin;
        }
        return ThemeService.ThemeSkin.FluentLight;
    }

    /// <summary>
    /// Settings 标题栏皮肤：Transparent / FluentDark 保持当前皮肤，其余皮肤按 FluentLight 着色。
    /// </summary>
    private ThemeService.ThemeSkin GetSettingsTitleBarSkin()
    {
        // Example: FluentLight and custom skins both return FluentLight, while Transparent and
        // FluentDark are returned unchanged.
        if (ThemeService.CurrentSkin != ThemeService.ThemeSkin.Transparent &&
            ThemeService.CurrentSkin != ThemeService.ThemeSkin.FluentDark)
        {
            return ThemeService.ThemeSkin.FluentLight;
        }
        return ThemeService.CurrentSkin;
    }

    /// <summary>
    /// 根据显示皮肤设置窗口内容的 RequestedTheme：
    /// FluentLight=Light / FluentDark=Dark / Transparent=Light / 其余=Default。
    /// </summary>
    private void ApplyRequestedThemeForDisplaySkin(ThemeService.ThemeSkin displaySkin)
    {
        try
        {
            var root = Content as FrameworkElement;
            if (root == null) return;

            // Transparent is given the Light theme. Default is reachable only for skins that
            // GetSettingsDisplaySkin never returns.
            ElementTheme targetTheme = displaySkin switch
            {
                ThemeService.ThemeSkin.FluentLight => ElementTheme.Light,
                ThemeService.ThemeSkin.FluentDark => ElementTheme.Dark,
                ThemeService.ThemeSkin.Transparent => ElementTheme.Light,
                _ => ElementTheme.Default,
            };

            // Returns early when the theme already matches. Any exception in this method is
            // swallowed, leaving the previous theme in place.
            if (root.RequestedTheme == targetTheme) return;

            root.RequestedTheme = targetTheme;
        }
        catch { }
    }

    /// <summary>
    /// The window's helper, controller and configuration fields are passed by ref so BackdropHelper
    /// can create or replace them. An exception releases the controller and returns false, which
    /// sends the caller to the Mica fallback.
    /// </summary>
    private bool TrySetAlwaysActiveAcrylicBackdrop(ThemeService.ThemeSkin displaySkin)
    {
        try
        {
            return BackdropHelper.TrySetAcrylicBackdrop(this, displaySkin, ref _wsdqHelper, ref _desktopAcrylicController, ref _backdropConfiguration);
        }
        catch (Exception ex)
        {
            Logger.Error("[SettingsWindow] 应用始终激活亚克力失败: " + ex.Message, "TrySetAlwaysActiveAcrylicBackdrop");
            DisposeBackdropController();
            return false;
        }
    }

    /// <summary>
    /// Shared by the Mica path, the acrylic failure path and Window_Closed.
    /// </summary>
    private void DisposeBackdropController()
    {
        BackdropHelper.ReleaseController(ref _desktopAcrylicController);
    }

    /// <summary>
    /// Like every switch handler here, does nothing when ShouldIgnoreToggleEvents is true.
    /// </summary>
    private void AlertSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents()) return;
        AppSettings.EnableLowBatteryAlert = AlertSwitch.IsOn;
        UpdateNotificationControls(false);
    }

    /// <summary>
    /// async void: the state the user asked for is captured before the await and compared with the
    /// ViewModel afterwards. Example: the switch is turned on, the command fails and
    /// IsWidgetEnabled stays false, so the switch is set back to off without re-entering this
    /// handler's logic.
    /// </summary>
    private async void WidgetSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents()) return;

        var expectedState = WidgetSwitch.IsOn;
        try
        {
            if (ViewModel.ToggleWidgetCommand is not null)
            {
                await ViewModel.ToggleWidgetCommand.ExecuteAsync(Content?.XamlRoot);
            }
            else
            {
                ViewModel.ToggleWidgetCommand.Execute(Content?.XamlRoot);
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[Settings] ToggleWidgetCommand 执行失败: type={ex.GetType().Name}, hr=0x{ex.HResult:X8}, msg={ex.Message}", "WidgetSwitch_Toggled");
        }

        if (ViewModel.IsWidgetEnabled != expectedState)
        {
            // 实际状态与开关不一致时回退开关，避免显示错误
            SetToggleSilently(WidgetSwitch, ViewModel.IsWidgetEnabled);
        }
    }

    /// <summary>
    /// The setting is written before the skin is reapplied, so ApplySkin sees the new follow-system
    /// value. Non-Fluent skins are not reapplied.
    /// </summary>
    private void WidgetThemeFollowSystemSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents()) return;
        AppSettings.FluentFollowSystemTheme = WidgetThemeFollowSystemSwitch.IsOn;
        Logger.Info($"[Settings] Fluent 跟随系统开关: {AppSettings.FluentFollowSystemTheme}", "WidgetThemeFollowSystemSwitch_Toggled");

        // 如果当前皮肤是 Fluent 皮肤，重新应用皮肤以同步系统主题
        if (EasyBluetooth.Services.ThemeService.IsFluentSkin(EasyBluetooth.Services.ThemeService.CurrentSkin))
        {
            EasyBluetooth.Services.ThemeService.ApplySkin(EasyBluetooth.Services.ThemeService.CurrentSkin, true);
        }
    }

    /// <summary>
    /// Writes the setting directly, with no revert check.
    /// </summary>
    private void WidgetAutoHeightSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents()) return;
        AppSettings.WidgetAutoAdjustHeightEnabled = WidgetAutoHeightSwitch.IsOn;
    }

    /// <summary>
    /// Passes the switch state straight to the ViewModel, with no revert check.
    /// </summary>
    private void WidgetAlwaysOnTopSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents()) return;
        ViewModel.SetWidgetMainAlwaysOnTop(WidgetAlwaysOnTopSwitch.IsOn);
    }

    /// <summary>
    /// The command takes no parameter and toggles the state itself. The switch is corrected
    /// afterwards if the resulting ViewModel state differs from what the user chose.
    /// </summary>
    private void WidgetMousePassthroughSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents()) return;

        var expectedState = WidgetMousePassthroughSwitch.IsOn;
        try
        {
            ViewModel.ToggleWidgetMousePassthroughCommand.Execute(null);
        }
        catch (Exception ex)
        {
            Logger.Error($"[Settings] ToggleWidgetMousePassthroughCommand 执行失败: type={ex.GetType().Name}, hr=0x{ex.HResult:X8}, msg={ex.Message}", "WidgetMousePassthroughSwitch_Toggled");
        }

        if (ViewModel.IsWidgetMousePassthroughEnabled != expectedState)
        {
            SetToggleSilently(WidgetMousePassthroughSwitch, ViewModel.IsWidgetMousePassthroughEnabled);
        }
    }

    /// <summary>
    /// Here the switch represents the disabled state: it is compared with
    /// IsWidgetBackgroundDisabled, so On means the widget background is disabled.
    /// </summary>
    private void WidgetBackgroundSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreToggleEvents()) return;

        var expectedState = WidgetBackgroundSwitch.IsOn;
        try
        {
            ViewModel.ToggleWidgetBackgroundCommand.Execute(null);
        }
        catch (Exception ex)
        {
            Logger.Error($"[Settings] ToggleWidgetBackgroundCommand 执行失败: type={ex.GetType().Name}, hr=0x{ex.HResult:X8}, msg={ex.Message}", "WidgetBackgroundSwitch_Toggled");
        }

        if (ViewModel.IsWidgetBackgroundDisabled != expectedState)
        {
            SetToggleSilently(WidgetBackgroundSwitch, ViewModel.IsWidgetBackgroundDisabled);
        }
    }

    /// <summary>
    /// Example: follow-system is on and GetSystemSkin returns FluentDark; choosing FluentLight
    /// turns follow-system off. Choosing the same skin as the system, or any non-Fluent skin,
    /// changes nothing.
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

        // The setting is changed first and the switch updated second. _suppressToggleHandlers
        // brackets only the IsOn assignment and is cleared right after it.
        AppSettings.FluentFollowSystemTheme = false;
        _suppressToggleHandlers = true;
        WidgetThemeFollowSystemSwitch.IsOn = false;
        _suppressToggleHandlers = false;

        Logger.Info($"[Settings] 手动选择与系统相反的 Fluent 主题，已自动关闭“跟随系统”：system={systemSkin}, selected={selectedSkin}", "EnsureManualFluentSelectionCanOverrideSystem");
    }

    /// <summary>
    /// 根据 ThemeCombo 的选中项切换皮肤。
    /// VIP 用户直接应用；非 VIP 用户选择自定义皮肤时进入预览，否则直接应用。
    /// </summary>
    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns without effect when the combo event is suppressed or the selected item does not
        // map to a skin.
        if (_suppressComboEvent) return;
        if (!TryGetSkinFromThemeCombo(out var skin)) return;

        // Runs before the VIP check, so the follow-system adjustment applies to every user.
        EnsureManualFluentSelectionCanOverrideSystem(skin);

        // VIP 用户直接生效
        if (AuthService.IsVip)
        {
            // VIP path: preview timers are stopped rather than the preview cancelled, then the
            // skin is applied with true. The non-VIP, non-custom path cancels the preview and
            // applies with false.
            if (ThemePreviewManager.IsPreviewing)
            {
                ThemePreviewManager.StopTimers();
            }
            ThemeService.ApplySkin(skin, true);
            return;
        }

        // 非 VIP 用户：自定义皮肤进入预览，其余皮肤直接应用
        if (ThemeService.IsCustomSkin(skin))
        {
            ThemePreviewManager.StartPreview(skin);
        }
        else
        {
            if (ThemePreviewManager.IsPreviewing)
            {
                ThemePreviewManager.CancelPreview();
            }
            ThemeService.ApplySkin(skin, false);
        }
    }

    /// <summary>
    /// 打开 UnifiedApiSettingsWindow。
    /// 已有窗口时直接 Activate，否则新建并注册关闭回收。
    /// </summary>
    private void UnifiedApiSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Keeps at most one instance. The close callback clears the field only if it still points
        // to the closed window, so a newer instance is not forgotten.
        if (_unifiedApiSettingsWindow == null)
        {
            var w = new UnifiedApiSettingsWindow();
            WindowDetacher.RegisterClosed(w, (closedWindow, _) =>
            {
                if (_unifiedApiSettingsWindow == closedWindow) _unifiedApiSettingsWindow = null;
            });
            _unifiedApiSettingsWindow = w;
        }
        _unifiedApiSettingsWindow.Activate();
    }

    private void ExternalDisplaySettingsButton_Click(object sender, RoutedEventArgs e)
    {
        App.Current.OpenExternalDisplaySettings();
    }

    /// <summary>
    /// Same single-instance pattern as the unified API settings window.
    /// </summary>
    private void UsbCaptureHelperButton_Click(object sender, RoutedEventArgs e)
    {
        // 已有窗口时直接 Activate，否则新建并注册关闭回收
        if (_usbCaptureHelperWindow == null)
        {
            var w = new UsbCaptureHelperWindow();
            WindowDetacher.RegisterClosed(w, (closedWindow, _) =>
            {
                if (_usbCaptureHelperWindow == closedWindow) _usbCaptureHelperWindow = null;
            });
            _usbCaptureHelperWindow = w;
        }
        _usbCaptureHelperWindow.Activate();
    }

    private void BluetoothCaptureHelperButton_Click(object sender, RoutedEventArgs e)
    {
        App.Current.OpenBluetoothCaptureHelper();
    }

    // 该窗口关闭时的资源清理
    private void Window_Closed(object sender, WindowEventArgs args)
    {
        // The handler unsubscribes itself first, so it runs once per subscription.
        Closed -= Window_Closed;

        if (_appWindow != null)
        {
            _appWindow.Closing -= OnClosingForReuse;
        }

        // 解除绑定并停止绑定跟踪
        WindowDetacher.DetachBindings(this, Bindings);
        // Null-conditional because Bindings may be null here.
        Bindings?.StopTracking();
        _isClosed = true;
        // Waits for the settings load end here; they see the window closed.
        _settingsLoadTaskSource.TrySetResult(false);

        App.Current.PluginGuide.OnSettingsWindowClosed(this);
        ThemeGuideCard.Detach();

        // The field is nulled after Release, so later null-conditional calls do nothing.
        _windowStateManager?.Release();
        _windowStateManager = null;

        // The acrylic controller is released and its configuration dropped together.
        DisposeBackdropController();
        _backdropConfiguration = null;

        // These are static events. Removing the handlers stops callbacks into the closed window
        // and stops the event sources from keeping it alive.
        ThemeService.OnThemeChanged -= OnThemeChanged;
        AuthService.AuthStateChanged -= OnAuthStateChanged;
        AuthService.VipStateChanged -= OnVipStateChanged;
        // GetRequiredService throws if TrayController is not registered, which would skip the
        // remaining cleanup below.
        App.Current.Services.GetRequiredService<TrayController>().StateChanged -= OnTaskbarDisplayChanged;
        VoiceRuleStore.Instance.BaseThresholdChanged -= OnBaseThresholdChanged_Settings;
        _baseThresholdSubscribed = false;

        if (_viewModelPropertyChangedHandler != null && ViewModel != null)
        {
            ViewModel.PropertyChanged -= _viewModelPropertyChangedHandler;
            _viewModelPropertyChangedHandler = null;
        }

        // The timer is stopped and its Tick handler removed before the field is cleared.
        if (_airPodsRssiRefreshTimer != null)
        {
            _airPodsRssiRefreshTimer.Stop();
            _airPodsRssiRefreshTimer.Tick -= AirPodsRssiRefreshTimer_Tick;
            _airPodsRssiRefreshTimer = null;
        }

        // The size handler is removed and the minimum-size guard disposed and nulled.
        this.SizeChanged -= SettingsWindow_SizeChanged;
        _minSizeGuard?.Dispose();
        _minSizeGuard = null;

        // 关闭 Settings 时若正在预览则取消预览
        if (ThemePreviewManager.IsPreviewing)
        {
            ThemePreviewManager.CancelPreview();
        }

        // Runs last, after every handler and resource above has been released.
        WindowDetacher.Detach(this);
    }
}
