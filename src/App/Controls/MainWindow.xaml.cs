/*
 * Handles the main window's show, hide and restore, the announcement side panel and detail
 * windows, and the re-application of the current theme skin. HideWithReason hides the window and
 * sets isHiddenToTray; ApplyWindowPlacement reads and clears that flag to decide whether to
 * rebuild the saved size and position before showing the window. Announcement clicks and id
 * lookups first mark the item read, then share a single reusable details window that is also
 * tracked in detailWindows. RefreshTheme runs the skin steps in a fixed order: requested theme,
 * resource re-resolution, backdrop, element styles, then logo and background layers. Most UI steps
 * catch their exceptions and either log them or drop them.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using App.Taskbar;
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using Localization;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ThemeSkin = EasyBluetooth.Services.ThemeService.ThemeSkin;

namespace App.Controls;

public sealed partial class MainWindow2 : Window
{
    /// <summary>
    /// Slides the guide panel in or out by animating guideTranslate; the PanelSlideOutHandler only
    /// holds the owner and transform so its HidePanel can run once the hide animation ends.
    /// </summary>
    private void SlidePanel(bool show)
    {
        var slide = new PanelSlideOutHandler
        {
            Owner = this,
            Transform = guideTranslate
        };
        // With no transform there is nothing to animate, so the call does nothing instead of
        // starting an empty storyboard.
        if (slide.Transform == null)
        {
            return;
        }

        var storyboard = new Storyboard();
        // 160 ms with cubic ease-out; the target is 0 (panel in place) when showing and 380
        // (pushed aside by 380 units) when hiding.
        var animation = new DoubleAnimation
        {
            Duration = new Duration(TimeSpan.FromMilliseconds(160)),
            EasingFunction = new CubicEase
            {
                EasingMode = EasingMode.EaseOut
            },
            To = show ? 0d : 380d
        };

        Storyboard.SetTarget(animation, slide.Transform);
        Storyboard.SetTargetProperty(animation, StringTable.NJ());
        storyboard.Children.Add(animation);

        // 如果是关闭侧边栏弹窗，在动画完成时隐藏它
        if (!show)
        {
            storyboard.Completed += slide.HidePanel;
        }

        // 如果是显示，确保初始位置是关闭状态
        if (show)
        {
            // Starting from 380 means the panel slides in from the same offset the hide animation
            // leaves it at, instead of appearing at its old position.
            slide.Transform.X = 380;
        }

        storyboard.Begin();
    }


    /// <summary>
    /// Both the routed and the pointer handler lead to HideAnnouncementsPanel, so a click on the
    /// dismiss layer and a button click close the panel the same way.
    /// </summary>
    private void OnRoutedButtonClick(object sender, RoutedEventArgs e) => HideAnnouncementsPanel();

    private void OnPointerButtonClick(object sender, PointerRoutedEventArgs e) => HideAnnouncementsPanel();

    private void SuppressPointerEvent(object sender, PointerRoutedEventArgs e)
    {
        // 阻止弹窗内的点击事件传播到关闭层
        e.Handled = true;
    }

    /// <summary>
    /// Marks the item read before opening it, so the read state is updated even if opening the
    /// details window fails; any exception is dropped so a bad click cannot break the list.
    /// </summary>
    private void OnAnnouncementClicked(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
    {
        try
        {
            if (e.ClickedItem is AnnouncementItemViewModel announcement)
            {
                ViewModel.MarkAnnouncementAsRead(announcement.Id);
                OpenAnnouncementDetails(announcement);
            }
        }
        catch { /* 忽略页面点击异常 */ }
    }

    /// <summary>
    /// Keeps at most one details window referenced in announcementDetailsWindow: an open one is
    /// refilled and brought forward, otherwise a new one is created.
    /// </summary>
    private void OpenAnnouncementDetails(AnnouncementItemViewModel announcement)
    {
        try
        {
            if (announcementDetailsWindow != null)
            {
                try
                {
                    // 如果详情窗口已存在，更新内容并激活
                    announcementDetailsWindow.UpdateAnnouncement(announcement);
                    announcementDetailsWindow.Activate();
                    return;
                }
                catch
                {
                    // 无法更新当前内容，清空后重新创建窗口
                    announcementDetailsWindow = null;
                }
            }

            // On detach the callback removes the window from detailWindows and clears the
            // single-window reference, so the next open builds a fresh window.
            var details = new global::EasyBluetooth.Views.AnnouncementDetailsWindow(announcement);
            WindowDetacher.Attach(details, (_, _) =>
            {
                // 移除窗口引用
                detailWindows.Remove(details);
                announcementDetailsWindow = null;
            });
            // The window is registered and stored before Activate, so the detach callback always
            // finds it in the list.
            detailWindows.Add(details);
            announcementDetailsWindow = details;
            details.Activate();
        }
        catch { /* 忽略详情页打开异常 */ }
    }

    /// <summary>
    /// Public entry to rerun the full placement and show logic.
    /// </summary>
    public void RefreshPlacement()
    {
        ApplyWindowPlacement();
    }



    public void OpenSidebar()
    {
        SetAnnouncementsPanelVisible(true);
    }

    /// <summary>
    /// Returns false when no loaded announcement has the id or when lookup or marking throws
    /// (logged). True means it was found and an open was attempted, because OpenAnnouncementDetails
    /// swallows its own errors.
    /// </summary>
    public bool OpenAnnouncementById(long id)
    {
        try
        {
            // 查找指定ID的公告
            var announcement = ViewModel.Announcements.FirstOrDefault(item => item.Id == id);
            if (announcement == null)
            {
                return false;
            }

            // 标记为已读
            ViewModel.MarkAnnouncementAsRead(announcement.Id);

            // 打开详情窗口
            OpenAnnouncementDetails(announcement);

            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"{StringTable.Nj()}{ex.Message}", StringTable.NK(), StringTable.mD());
            return false;
        }
    }

    /// <summary>
    /// Brings the window up in steps: AppWindow.Show, restore if minimized, then the Win32
    /// foreground and show calls on windowHandle. If any step throws, it logs and falls back to a
    /// bare appWindow.Show.
    /// </summary>
    private void ShowMainWindow()
    {
        try
        {
            appWindow.Show();

            if (appWindow.Presenter is OverlappedPresenter presenter
                && presenter.State == OverlappedPresenterState.Minimized)
            {
                presenter.Restore();
            }

            // 将窗口置于前台并显示
            SetForegroundWindow(windowHandle);

            ShowWindow(windowHandle, 5);

            Logger.Info($"{StringTable.Nk()}{windowHandle}", StringTable.NL(), StringTable.mD());
        }
        catch (Exception ex)
        {
            Logger.Warn($"{StringTable.Nl()}{ex.Message}", StringTable.NL(), StringTable.mD());
            appWindow?.Show();
        }
    }

    /// <summary>
    /// Restores the window from tray or minimized state. Saved size and position are applied only
    /// when it was hidden to tray; otherwise it is just shown.
    /// </summary>
    private void ApplyWindowPlacement()
    {
        // The flag is captured before it is cleared, because the rest of the method must know the
        // earlier state while everything it calls already sees the window as visible.
        bool wasHidden = isHiddenToTray;

        // 先将状态设置为可见，确保后续操作不会被跳过
        isHiddenToTray = false;

        if (appWindow.Presenter is OverlappedPresenter presenter
            && presenter.State == OverlappedPresenterState.Minimized)
        {
            presenter.Restore();
        }

        // A window that was merely minimized or already visible keeps its current bounds, and
        // EnqueueCallback is not reached on this path.
        if (!wasHidden)
        {
            ShowMainWindow();
            return;
        }

        // 根据保存的大小与位置重设窗口
        var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
        if (displayArea != null)
        {
            var workArea = displayArea.WorkArea;
            var size = appWindow.Size;

            // 判断当前是否最大化（最大化时不要移动/缩放，避免覆盖全屏状态）
            bool isMaximized;
            if (appWindow.Presenter is OverlappedPresenter currentPresenter)
            {
                isMaximized = currentPresenter.State == OverlappedPresenterState.Maximized;
            }
            else
            {
                isMaximized = false;
            }

            bool positionHandled = false;

            // BeginInit and EndInit on the state manager bracket every resize and move below, and
            // the finally block makes sure EndInit runs even when placement throws.
            windowStateManager?.BeginInit();

            try
            {
                // 默认尺寸，若保存了大小则使用保存值
                int width = 560;
                int height = 700;
                // Saved values are used only if present and positive, so a stored 0 or negative
                // keeps the 560 by 700 default.
                if (AppSettings.MainWindowWidth.HasValue && AppSettings.MainWindowWidth.Value > 0)
                {
                    width = AppSettings.MainWindowWidth.Value;
                }

                if (AppSettings.MainWindowHeight.HasValue && AppSettings.MainWindowHeight.Value > 0)
                {
                    height = AppSettings.MainWindowHeight.Value;
                }

                // A maximized window is neither resized nor moved, so its maximized state is kept.
                if (!isMaximized)
                {
                    try
                    {
                        ResizeWindowToContent(StringTable.NM());
                        (int minWidth, int minHeight) = GetMinimumWindowSize();

                        // Saved bounds are raised to the content minimum per axis: saved 400x700
                        // with minimum 480x600 becomes 480x700, and only width changes.
                        if (width < minWidth || height < minHeight)
                        {
                            Logger.Info($"{StringTable.Nm()}{width}{StringTable.StringAt609()}{height}{StringTable.mN()}{minWidth}{StringTable.StringAt609()}{minHeight}", StringTable.NM(),
                                StringTable.mD());
                            width = Math.Max(width, minWidth);
                            height = Math.Max(height, minHeight);
                        }

                        appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
                        Logger.Info($"{StringTable.NN()}{width}{StringTable.StringAt609()}{height}{StringTable.StringAt610()}{(AppSettings.MainWindowWidth.HasValue ? StringTable.StringAt612() : StringTable.StringAt611())}",
                            StringTable.NM(), StringTable.mD());
                    }
                    catch (Exception resizeEx)
                    {
                        Logger.Warn($"{StringTable.Nn()}{resizeEx.Message}", StringTable.NM(), StringTable.mD());
                    }

                    // The size is read back after resizing because the on-screen check and the
                    // fallback position use the real size, which may differ from the request or
                    // stay old if the resize failed.
                    size = appWindow.Size;
                }

                // 恢复保存的位置（仅当其位于某个屏幕内）
                if (AppSettings.MainWindowX.HasValue && AppSettings.MainWindowY.HasValue)
                {
                    int savedX = AppSettings.MainWindowX.Value;
                    int savedY = AppSettings.MainWindowY.Value;

                    // 跨屏幕检测：检查窗口是否与任何可用屏幕有交集
                    var displayAreas = DisplayArea.FindAll();
                    bool onScreen = false;

                    // The saved rectangle is tested against each display's work area in turn, and
                    // the first sufficient overlap stops the loop. A position saved on a monitor
                    // that is now unplugged fails every test and falls through to the default
                    // placement.
                    for (int index = 0; index < displayAreas.Count; index++)
                    {
                        var screenArea = displayAreas[index].WorkArea;
                        var windowRect = new Windows.Graphics.RectInt32(savedX, savedY, size.Width, size.Height);

                        if (IsSufficientOverlap(windowRect, screenArea))
                        {
                            onScreen = true;
                            break;
                        }
                    }

                    if (onScreen)
                    {
                        if (!isMaximized)
                        {
                            // 仅当不是最大化时才移动位置，防止触发最大化/全屏
                            appWindow.Move(new Windows.Graphics.PointInt32(savedX, savedY));
                            Logger.Info($"{StringTable.NO()}{savedX}{StringTable.Nf()}{savedY}", StringTable.NM(), StringTable.mD());
                            positionHandled = true;
                        }
                        else
                        {
                            // A maximized window on a valid screen counts as handled without
                            // moving, so the default right-edge placement is not applied to it.
                            positionHandled = true;
                        }
                    }
                    else
                    {
                        Logger.Info($"{StringTable.No()}{savedX}{StringTable.StringAt649()}{savedY}{StringTable.NP()}", StringTable.NM(), StringTable.mD());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"{StringTable.Np()}{ex.Message}", StringTable.NM(), StringTable.mD());
            }
            finally
            {
                windowStateManager?.EndInit();
                Logger.Info(StringTable.NQ(), StringTable.NM(), StringTable.mD());
            }

            // Default placement: right edge minus a 20 margin, centered vertically. For work area
            // 0,0 1920x1040 and size 560x700: x = 1920-560-20 = 1340 and y = (1040-700)/2 = 170,
            // both within maxX 1360 and maxY 340.
            if (!positionHandled)
            {
                const int rightMargin = 20; // 距屏幕右侧的边距
                int x = workArea.X + workArea.Width - size.Width - rightMargin;
                int y = workArea.Y + (workArea.Height - size.Height) / 2;

                // 确保窗口不超出屏幕且距右侧保持设定距离
                int maxX = workArea.X + workArea.Width - size.Width;
                int maxY = workArea.Y + workArea.Height - size.Height;

                // When the window is larger than the work area, max would fall below the origin;
                // for width 2000 on 1920, x is -100 and maxX -80, so maxX is raised to 0 and x
                // clamps to 0, keeping the top-left corner visible.
                if (maxX < workArea.X)
                {
                    maxX = workArea.X;
                }

                if (maxY < workArea.Y)
                {
                    maxY = workArea.Y;
                }

                x = Math.Min(Math.Max(x, workArea.X), maxX);
                y = Math.Min(Math.Max(y, workArea.Y), maxY);

                // Only COMException from Move is swallowed here; the window is still shown below.
                try
                {
                    if (!isMaximized)
                    {
                        appWindow.Move(new Windows.Graphics.PointInt32(x, y));
                        Logger.Info($"{StringTable.Nq()}{x}{StringTable.Nf()}{y}", StringTable.NM(), StringTable.mD());
                    }
                }
                catch (COMException)
                {
                    // 忽略移动异常
                }
            }
        }

        ShowMainWindow();
        EnqueueCallback();
    }

    /// <summary>
    /// Chooses the system backdrop from the current skin: Mica Base for Dreamy, acrylic for the
    /// fluent and transparent skins with Mica BaseAlt as fallback, and no backdrop for any other
    /// skin.
    /// </summary>
    private void ApplyBackdrop()
    {
        try
        {
            switch (ThemeService.CurrentSkin)
            {
                case ThemeSkin.Dreamy:
                    // The acrylic controller is released before a Mica backdrop is assigned, so
                    // the two are never active together.
                    ClearThemeState();
                    SystemBackdrop = new MicaBackdrop { Kind = MicaKind.Base };
                    break;

                case ThemeSkin.FluentDark:
                case ThemeSkin.FluentLight:
                case ThemeSkin.Transparent:
                    if (!TryApplyTheme())
                    {
                        // 亚克力不可用时回退到 Mica
                        ClearThemeState();
                        SystemBackdrop = new MicaBackdrop { Kind = MicaKind.BaseAlt };
                        Logger.Warn(StringTable.NR(), StringTable.Nr(), StringTable.mD());
                    }
                    else
                    {
                        Logger.Info(StringTable.NS(), StringTable.Nr(), StringTable.mD());
                    }
                    break;

                default:
                    ClearThemeState();
                    SystemBackdrop = null;
                    break;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The controller, configuration and dispatcher helper fields are passed by ref so
    /// BackdropHelper can create or reuse them and they stay on the window for the later release.
    /// </summary>
    private bool TryApplyTheme()
    {
        bool applied = BackdropHelper.TrySetAcrylicBackdrop(this, ThemeService.CurrentSkin, ref dispatcherInitializer, ref acrylicController, ref backdropConfiguration);
        if (!applied)
        {
            Logger.Warn(StringTable.Ns(), StringTable.NT(), StringTable.mD());
        }

        return applied;
    }

    private void ClearThemeState()
    {
        BackdropHelper.ReleaseController(ref acrylicController);
    }

    /// <summary>
    /// The plugin guide is asked to hide outside the try, before any window state is captured.
    /// isHiddenToTray is set only after Hide succeeds, so a failed hide leaves ApplyWindowPlacement
    /// treating the window as visible.
    /// </summary>
    private void HideWithReason(string reason)
    {
        global::EasyBluetooth.App.Current.PluginGuide.HideIfIdle();
        try
        {
            // Window state is captured before hiding, while the window still has its on-screen
            // bounds.
            windowStateManager?.CaptureIfNeeded(false);
            appWindow?.Hide();
            isHiddenToTray = true;
            Logger.Info(StringTable.Nt() + reason, StringTable.NU(), StringTable.mD());
        }
        catch (Exception ex)
        {
            Logger.Warn(StringTable.Nu() + reason + StringTable.NV() + ex.Message, StringTable.NU(), StringTable.mD());
        }
    }

    /// <summary>
    /// Reapplies the current skin to the whole window. The order matters: theme and resources are
    /// refreshed first so the lookups below read the new skin's values.
    /// </summary>
    private void RefreshTheme()
    {
        try
        {
            ToggleRequestedTheme();
            RefreshLayout();
            ApplyBackdrop();
            ApplyResourceStyles();

            var resources = Application.Current.Resources;

            if (resources.TryGetValue(StringTable.Nv(), out object logoValue) && logoValue is ImageSource logoSource)
            {
                logoImage.Source = logoSource;
            }

            if (resources.TryGetValue(StringTable.NW(), out object opacityValue) && opacityValue is double logoOpacity)
            {
                logoImage.Opacity = logoOpacity;
            }

            // Only the first direct child grid with the matching name gets the background brush.
            // Its opacity is 0.08 for Transparent (checked first), 0.05 for other fluent skins and
            // fully opaque otherwise.
            if (resources.TryGetValue(StringTable.Nw(), out object backgroundValue)
                && backgroundValue is Brush background
                && Content is Grid root)
            {
                foreach (UIElement child in root.Children)
                {
                    if (child is Grid layer && layer.Name == StringTable.NX())
                    {
                        layer.Background = background;
                        if (ThemeService.CurrentSkin == ThemeSkin.Transparent)
                        {
                            layer.Opacity = 0.08;
                            break;
                        }

                        layer.Opacity = ThemeService.IsFluentSkin(ThemeService.CurrentSkin) ? 0.05 : 1d;
                        break;
                    }
                }
            }

            ResetOverlayBackground();
            ViewModel?.RefreshDeviceCardsUI();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Every theme refresh resets the left border to the background brush, when the resource
    /// exists, and always collapses it at zero opacity, whatever skin is active.
    /// </summary>
    private void ResetOverlayBackground()
    {
        try
        {
            if (leftBorder == null)
            {
                return;
            }

            if (Application.Current.Resources.TryGetValue(StringTable.Nw(), out object value) && value is Brush brush)
            {
                leftBorder.Background = brush;
            }

            leftBorder.Visibility = Visibility.Collapsed;
            leftBorder.Opacity = 0d;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps the skin to an element theme: FluentLight and Transparent give Light, FluentDark gives
    /// Dark, and any other skin follows the system with Default.
    /// </summary>
    private void ToggleRequestedTheme()
    {
        try
        {
            if (Content is not FrameworkElement root)
            {
                return;
            }

            ElementTheme target = ThemeService.CurrentSkin switch
            {
                ThemeSkin.FluentLight => ElementTheme.Light,
                ThemeSkin.FluentDark => ElementTheme.Dark,
                ThemeSkin.Transparent => ElementTheme.Light,
                _ => ElementTheme.Default
            };

            // 主题相同时先切换到相反主题，强制刷新资源
            if (root.RequestedTheme == target)
            {
                ElementTheme interim = target switch
                {
                    ElementTheme.Light => ElementTheme.Dark,
                    ElementTheme.Dark => ElementTheme.Light,
                    _ => root.ActualTheme == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark
                };
                root.RequestedTheme = interim;
                root.UpdateLayout();
            }

            root.RequestedTheme = target;
            root.UpdateLayout();
        }
        catch
        {
        }
    }

    /// <summary>
    /// When a dispatcher queue exists, the work is posted to it as InitializeView and nothing else
    /// runs here; the inline theme, spinner and resize steps run only without a queue.
    /// </summary>
    private void ReloadAppearance()
    {
        if (dispatcherQueue != null)
        {
            dispatcherQueue.TryEnqueue(InitializeView);
            return;
        }

        RefreshTheme();
        UpdateSpinnerState();
        ScheduleWindowResize(StringTable.Nx());
    }

    private void DispatchAppearance()
    {
        if (dispatcherQueue != null)
        {
            dispatcherQueue.TryEnqueue(LogWindowState);
            return;
        }

        LogWindowState();
    }

    /// <summary>
    /// The storyboard is looked up in contentHost's resources; if it is missing or of another type
    /// nothing happens, otherwise it runs only for the Cyberpunk skin and is stopped for any other.
    /// </summary>
    private void UpdateSpinnerState()
    {
        try
        {
            if (!contentHost.Resources.TryGetValue(StringTable.mQ(), out object value)
                || value is not Storyboard storyboard)
            {
                return;
            }

            if (ThemeService.CurrentSkin == ThemeSkin.Cyberpunk)
            {
                storyboard.Begin();
            }
            else
            {
                storyboard.Stop();
            }
        }
        catch
        {
        }
    }

    private void RefreshLayout()
    {
        try
        {
            if (Content is FrameworkElement root)
            {
                // 临时合并空字典，促使资源重新解析
                var dictionary = new ResourceDictionary();
                root.Resources.MergedDictionaries.Add(dictionary);
                root.Resources.MergedDictionaries.Remove(dictionary);
                root.InvalidateMeasure();
                root.InvalidateArrange();
                root.UpdateLayout();
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(StringTable.NY() + ex.Message, StringTable.Ny(), StringTable.mD());
        }
    }

    /// <summary>
    /// Copies skin resources onto named elements. Each key is optional and type-checked, so a skin
    /// that lacks a resource, or gives the wrong type, leaves that property as it was.
    /// </summary>
    private void ApplyResourceStyles()
    {
        try
        {
            var resources = Application.Current.Resources;

            if (resources.TryGetValue(StringTable.NZ(), out object buttonThicknessValue) && buttonThicknessValue is Thickness buttonThickness)
            {
                minimizeButton.BorderThickness = buttonThickness;
                maximizeButton.BorderThickness = buttonThickness;
                refreshButton.BorderThickness = buttonThickness;
            }

            if (resources.TryGetValue(StringTable.Nz(), out object buttonBorderValue) && buttonBorderValue is Brush buttonBorder)
            {
                minimizeButton.BorderBrush = buttonBorder;
                maximizeButton.BorderBrush = buttonBorder;
                refreshButton.BorderBrush = buttonBorder;
            }

            if (resources.TryGetValue(StringTable.nA(), out object dividerHeightValue) && dividerHeightValue is double dividerHeight)
            {
                dividerRectangle.Height = dividerHeight;
            }

            if (resources.TryGetValue(StringTable.na(), out object dividerFillValue) && dividerFillValue is Brush dividerFill)
            {
                dividerRectangle.Fill = dividerFill;
            }

            if (resources.TryGetValue(StringTable.nB(), out object guideThicknessValue) && guideThicknessValue is Thickness guideThickness)
            {
                guideContainer.BorderThickness = guideThickness;
            }

            if (resources.TryGetValue(StringTable.nb(), out object guideBorderValue) && guideBorderValue is Brush guideBorder)
            {
                guideContainer.BorderBrush = guideBorder;
            }

            if (resources.TryGetValue(StringTable.nC(), out object contentBackgroundValue) && contentBackgroundValue is Brush contentBackground)
            {
                contentHost.Background = contentBackground;
            }

            if (resources.TryGetValue(StringTable.nc(), out object fontValue) && fontValue is FontFamily fontFamily)
            {
                statusLabelText.FontFamily = fontFamily;
                deviceNameText.FontFamily = fontFamily;
                addressText.FontFamily = fontFamily;
            }

            if (resources.TryGetValue(StringTable.nD(), out object iconFillValue) && iconFillValue is Brush iconFill)
            {
                iconPath.Fill = iconFill;
            }

            // Panel icons are recolored only when both the primary and the secondary brush are
            // present.
            if (resources.TryGetValue(StringTable.nd(), out object primaryIconValue)
                && primaryIconValue is Brush primaryIconBrush
                && resources.TryGetValue(StringTable.nE(), out object secondaryIconValue)
                && secondaryIconValue is Brush secondaryIconBrush)
            {
                ApplyPanelBrushes(primaryIconBrush, secondaryIconBrush);
            }

            bool isCyberpunk = ThemeService.CurrentSkin == ThemeSkin.Cyberpunk;
            ApplyTitleBarTheme();

            if (versionText != null)
            {
                if (resources.TryGetValue(StringTable.ne(), out object versionForegroundValue) && versionForegroundValue is Brush versionForeground)
                {
                    versionText.Foreground = versionForeground;
                }

                // The version text is hidden for Cyberpunk and shown for every other skin; the
                // sidebar grid below does the opposite.
                versionText.Visibility = isCyberpunk ? Visibility.Collapsed : Visibility.Visible;
            }

            if (sidebarGrid != null)
            {
                // The status label gets the same foreground resource as the version text, but only
                // while sidebarGrid exists.
                if (statusLabelText != null
                    && resources.TryGetValue(StringTable.ne(), out object statusForegroundValue)
                    && statusForegroundValue is Brush statusForeground)
                {
                    statusLabelText.Foreground = statusForeground;
                }

                sidebarGrid.Visibility = isCyberpunk ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(StringTable.nF() + ex.Message, StringTable.nf(), StringTable.mD());
        }
    }

    private void ApplyPanelBrushes(Brush primaryBrush, Brush secondaryBrush)
    {
        try
        {
            // One index is shared by ref across both panels, so whatever position the body panel
            // call reaches carries on into the footer panel call.
            int index = 0;
            ColorPanelIcons(bodyPanel, primaryBrush, secondaryBrush, ref index);
            ColorPanelIcons(footerPanel, primaryBrush, secondaryBrush, ref index);
        }
        catch (Exception ex)
        {
            Logger.Warn(StringTable.nG() + ex.Message, StringTable.ng(), StringTable.mD());
        }
    }
}
