/*
 * Handles the appearance and tray-icon side of the window. It colors the title bar for the current
 * skin and recolors icons inside button grids. It shows, updates and hides a percent overlay with
 * a fade-in, and animates and swaps the refresh icons. It also builds the tray icon and keeps it
 * in step with the view model and tray controller. The methods share window fields such as
 * appWindow, trayIcon, currentIcon, isBatteryIconShown, spinStoryboard and trayController.
 * InitializeTrayIcon wires the controller events, then creates the icon, then subscribes to
 * PropertyChanged, so the handlers only act once trayIcon exists.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Extensions.DependencyInjection;
using H.NotifyIcon;
using System;
using System.Runtime.InteropServices;
using EasyBluetooth.ViewModels;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Drawing;
using EasyBluetooth.Services;
using App.Taskbar;

namespace App.Controls{
    public sealed partial class MainWindow2: global::Microsoft.UI.Xaml.Window, global::System.IDisposable
    {
        /// <summary>
        /// Under the Transparent skin, the background is fully transparent (alpha 0) and the text
        /// is near-black, so the window content shows through. Hover and pressed states use black
        /// at alpha 18 and 32 out of 255 (about 7% and 13%). Every other skin takes the else
        /// branch. Any exception is logged as a warning and not rethrown, so a theme change never
        /// fails because of the title bar.
        /// </summary>
        private void ApplyTitleBarTheme()
        {       try
            {
                // Returns quietly if it is called before the AppWindow or its title bar is
                // available.
                if (appWindow == null) return;
                var titleBar = appWindow.TitleBar;
                if (titleBar == null) return;
                
                var skin = ThemeService.CurrentSkin;
                if (skin == ThemeService.ThemeSkin.Transparent)
                {
                    var background = Windows.UI.Color.FromArgb(0, 255, 255, 255);
                    var foreground = Windows.UI.Color.FromArgb(255, 26, 26, 26);
                    var hoverBackground = Windows.UI.Color.FromArgb(18, 0, 0, 0);
                    var pressedBackground = Windows.UI.Color.FromArgb(32, 0, 0, 0);

                    titleBar.BackgroundColor = background;
                    titleBar.ForegroundColor = foreground;
                    titleBar.InactiveBackgroundColor = background;
                    titleBar.InactiveForegroundColor = foreground;
                    titleBar.ButtonBackgroundColor = background;
                    titleBar.ButtonForegroundColor = foreground;
                    titleBar.ButtonInactiveBackgroundColor = background;
                    titleBar.ButtonInactiveForegroundColor = foreground;
                    titleBar.ButtonHoverBackgroundColor = hoverBackground;
                    titleBar.ButtonHoverForegroundColor = foreground;
                    titleBar.ButtonPressedBackgroundColor = pressedBackground;
                    titleBar.ButtonPressedForegroundColor = foreground;
                    Logger.Info(Localization.StringTable.nH(), Localization.StringTable.nh(), Localization.StringTable.mD(), 2336);
                }
                else
                {
                    // Setting each color to null restores the system default, so switching away
                    // from Transparent clears every custom color the other branch set.
                    titleBar.BackgroundColor = null;
                    titleBar.ForegroundColor = null;
                    titleBar.InactiveBackgroundColor = null;
                    titleBar.InactiveForegroundColor = null;
                    titleBar.ButtonBackgroundColor = null;
                    titleBar.ButtonForegroundColor = null;
                    titleBar.ButtonInactiveBackgroundColor = null;
                    titleBar.ButtonInactiveForegroundColor = null;
                    titleBar.ButtonHoverBackgroundColor = null;
                    titleBar.ButtonHoverForegroundColor = null;
                    titleBar.ButtonPressedBackgroundColor = null;
                    titleBar.ButtonPressedForegroundColor = null;
                    Logger.Info(Localization.StringTable.nI(), Localization.StringTable.nh(), Localization.StringTable.mD(), 2353);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Warn(Localization.StringTable.ni() + ex.Message, Localization.StringTable.nh(), Localization.StringTable.mD(), 2358);
            }
        }
        /// <summary>
        /// Only the container's direct children are checked. For each Button whose Content is a
        /// non-empty Grid, the first grid child gets primaryBrush and every later child gets
        /// secondaryBrush. For example, a grid with three children gives child 0 the primary brush
        /// and children 1 and 2 the secondary brush. count is passed by ref and adds up the
        /// recolored elements across calls. A null container leaves it unchanged.
        /// </summary>
        private static void ColorPanelIcons(global::Microsoft.UI.Xaml.Controls.Panel container, global::Microsoft.UI.Xaml.Media.Brush primaryBrush, global::Microsoft.UI.Xaml.Media.Brush secondaryBrush, ref int count)
        {
            if (container == null) return;
            foreach (var child in container.Children)
            {
                if (child is global::Microsoft.UI.Xaml.Controls.Button button && button.Content is global::Microsoft.UI.Xaml.Controls.Grid grid && grid.Children.Count > 0)
                {
                    ColorIconsRecursive(grid.Children[0], primaryBrush, ref count);
                    for (int index = 1; index < grid.Children.Count; index++)
                    {
                        ColorIconsRecursive(grid.Children[index], secondaryBrush, ref count);
                    }
                }
            }
        }

        /// <summary>
        /// Works depth-first. The element itself is recolored if it is a PathIcon, FontIcon or
        /// Shape, and then its visual children are always visited. A matched icon's own nested
        /// parts are therefore colored and counted too. Shapes get the brush as both Fill and
        /// Stroke, and each match adds exactly one to count.
        /// </summary>
        private static void ColorIconsRecursive(global::Microsoft.UI.Xaml.DependencyObject element, global::Microsoft.UI.Xaml.Media.Brush brush, ref int count)
        {
            if (element is global::Microsoft.UI.Xaml.Controls.PathIcon pathIcon)
            {
                pathIcon.Foreground = brush;
                count++;
            }
            else if (element is global::Microsoft.UI.Xaml.Controls.FontIcon fontIcon)
            {
                fontIcon.Foreground = brush;
                count++;
            }
            else if (element is global::Microsoft.UI.Xaml.Shapes.Shape shape)
            {
                shape.Fill = brush;
                shape.Stroke = brush;
                count++;
            }

            int childCount = global::Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(element);
            for (int index = 0; index < childCount; index++)
            {
                ColorIconsRecursive(global::Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(element, index), brush, ref count);
            }
        }

        /// <summary>
        /// Brings the window forward first: it shows it, restores it if minimized, then activates
        /// the native handle. Any failure there is swallowed, so the overlay still appears. A new
        /// Storyboard is built on each call and fades the overlay in over 300 ms, from 0 to 1.
        /// </summary>
        private void ShowOverlay(int percent)
        {
            try
            {
                // Window activation is skipped when the AppWindow or the native handle is not yet
                // set; the overlay below is still shown.
                if (appWindow != null && windowHandle != nint.Zero)
                {
                    appWindow.Show();
                    if (appWindow.Presenter is global::Microsoft.UI.Windowing.OverlappedPresenter presenter && presenter.State == global::Microsoft.UI.Windowing.OverlappedPresenterState.Minimized)
                    {
                        presenter.Restore();
                    }

                    SetForegroundWindow(windowHandle);
                    ShowWindow(windowHandle, 5);
                }
            }
            catch (System.Exception)
            {
            }

            // Visibility is set before the fade starts, so the animation runs on an element that
            // is already shown.
            overlayBorder.Visibility = Visibility.Visible;
            percentText.Text = $"{percent}{Localization.StringTable.nJ()}";

            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(System.TimeSpan.FromMilliseconds(300))
            };

            var storyboard = new Storyboard();
            Storyboard.SetTarget(fadeIn, overlayBorder);
            Storyboard.SetTargetProperty(fadeIn, Localization.StringTable.nj());
            storyboard.Children.Add(fadeIn);
            storyboard.Begin();
        }

        /// <summary>
        /// Changes the text only, with no animation. At 3 or below, the text turns OrangeRed at
        /// size 14. Higher values leave the style as it is, so going from 3 to 10 stays orange
        /// until HideOverlay resets it.
        /// </summary>
        private void UpdateOverlayText(int percent)
        {
            percentText.Text = $"{percent}{Localization.StringTable.nJ()}";
            if (percent <= 3)
            {
                percentText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
                percentText.FontSize = 14;
            }
        }

        /// <summary>
        /// Undoes the warning style from UpdateOverlayText (white, size 13), so the next
        /// ShowOverlay starts plain. Opacity is left alone because ShowOverlay animates from 0
        /// anyway.
        /// </summary>
        private void HideOverlay()
        {
            overlayBorder.Visibility = Visibility.Collapsed;
            percentText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
            percentText.FontSize = 13;
        }

        /// <summary>
        /// ApplySkin runs synchronously, and the await only completes the async method. All
        /// exceptions are swallowed, so the returned task never faults.
        /// </summary>
        private async Task ApplyThemeAsync(ThemeService.ThemeSkin theme)
        {
            try
            {
                ThemeService.ApplySkin(theme, true);
                await Task.CompletedTask;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The preview is cancelled before the purchase flow opens, so the purchase view does not
        /// start on a previewed skin.
        /// </summary>
        private void OnPreviewOpenClicked(object sender, RoutedEventArgs e)
        {
            headerGrid.Visibility = Visibility.Collapsed;
            ThemePreviewManager.CancelPreview();
            global::EasyBluetooth.App.Current.OpenPurchaseDefault();
        }

        private void OnPreviewCloseClicked(object sender, RoutedEventArgs e)
        {
            headerGrid.Visibility = Visibility.Collapsed;
            ThemePreviewManager.CancelPreview();
        }

        #region 托盘图标逻辑

        /// <summary>
        /// Uses the embedded icon when the controller reports battery display mode, and otherwise
        /// draws one for level. A null controller counts as not in battery mode. When the embedded
        /// icon is already shown, the method returns early instead of reloading it. The new icon is
        /// assigned before anything else changes: if the assignment throws, the new icon is
        /// disposed and the exception rethrown, and currentIcon stays as it was. The old icon is
        /// disposed only after a successful swap, so the tray never holds a disposed icon.
        /// </summary>
        private void UpdateTrayIcon(int level)
        {
            if (trayIcon == null) return;
            bool showBattery = trayController?.IsDisplayingBattery ?? false;
            if (showBattery && isBatteryIconShown) return;

            Icon newIcon = showBattery ? LoadEmbeddedIcon() : this.CreateTrayIcon(level);
            Icon oldIcon = currentIcon;
            try
            {
                trayIcon.Icon = newIcon;
            }
            catch
            {
                newIcon.Dispose();
                throw;
            }
            currentIcon = newIcon;
            isBatteryIconShown = showBattery;
            oldIcon?.Dispose();
        }

        /// <summary>
        /// The resource stream is disposed when the method returns. System.Drawing picks the image
        /// in the resource closest to 32x32.
        /// </summary>
        private static Icon LoadEmbeddedIcon()
        {
            using var stream = typeof(MainWindow2).Assembly.GetManifestResourceStream(Localization.StringTable.nK());
            return new Icon(stream!, 32, 32);
        }

        /// <summary>
        /// Hands the refresh to the window's dispatcher queue, so UpdateBatteryLevel runs on the UI
        /// thread; the TryEnqueue result is ignored.
        /// </summary>
        private void OnBatteryDisplayChanged()
        {
            dispatcherQueue.TryEnqueue(UpdateBatteryLevel);
        }

        /// <summary>
        /// The controller is resolved from the service container and its two events are subscribed
        /// only while trayController is null. ForceCreate makes the native tray icon right away, so
        /// the UpdateTrayIcon call below has an icon to set. Any exception is logged and swallowed,
        /// and the window carries on without a tray icon.
        /// </summary>
        private void InitializeTrayIcon()
        {
            try
            {
                if (trayController == null)
                {
                    trayController = global::EasyBluetooth.App.Current.Services.GetRequiredService<TrayController>();
                    trayController.ActivationChanged += OnActivationChanged;
                    trayController.BatteryDisplayChanged += OnBatteryDisplayChanged;
                }

                trayIcon = new TaskbarIcon
                {
                    NoLeftClickDelay = true,
                    ToolTipText = ViewModel.TrayToolTip,
                    LeftClickCommand = ViewModel.ShowAppCommand,
                    ContextFlyout = this.BuildContextMenu()
                };

                App.Interop.PropertyApplier.ApplySettings(trayIcon);
                trayIcon.ForceCreate(true);
                Logger.Info(Localization.StringTable.nk(), Localization.StringTable.nL(), Localization.StringTable.mD(), 2687);

                // Sets the first image as soon as the native icon exists; in battery mode the
                // level argument is not used.
                this.UpdateTrayIcon(-1);

                // The handler is attached only after trayIcon is assigned, so from then on it
                // updates the live icon.
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
                ViewModel.RefreshReferralStatusAsync(true);
            }
            catch (Exception ex)
            {
                Logger.Info(Localization.StringTable.nl(), ex, Localization.StringTable.nL(), Localization.StringTable.mD(), 2700);
            }
        }

        /// <summary>
        /// Both animations turn from 0 to 360 degrees in one second and repeat int.MaxValue times,
        /// which amounts to continuous spinning. Putting both in one storyboard makes them start
        /// and stop together. This must run before SetSpinning; otherwise spinStoryboard is null
        /// and SetSpinning only resets the angles.
        /// </summary>
        private void CreateSpinAnimations()
        {
            var expandSpin = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = new RepeatBehavior { Count = int.MaxValue }
            };
            Storyboard.SetTarget(expandSpin, expandRotate);
            Storyboard.SetTargetProperty(expandSpin, Localization.StringTable.nM());

            var collapseSpin = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = new RepeatBehavior { Count = int.MaxValue }
            };
            Storyboard.SetTarget(collapseSpin, collapseRotate);
            Storyboard.SetTargetProperty(collapseSpin, Localization.StringTable.nM());

            spinStoryboard = new Storyboard();
            spinStoryboard.Children.Add(expandSpin);
            spinStoryboard.Children.Add(collapseSpin);
        }

        /// <summary>
        /// After Stop, both Angles are reset to 0 so the icons rest upright instead of where the
        /// animation left them. The null checks let this run before the rotate transforms exist.
        /// </summary>
        private void SetSpinning(bool isSpinning)
        {
            if (isSpinning)
            {
                spinStoryboard?.Begin();
            }
            else
            {
                spinStoryboard?.Stop();
                if (expandRotate != null)
                {
                    expandRotate.Angle = 0;
                }

                if (collapseRotate != null)
                {
                    collapseRotate.Angle = 0;
                }
            }
        }

        /// <summary>
        /// Both icons get the same path string, but each one parses its own Geometry. If the
        /// conversion does not yield a Geometry, that icon keeps its current data.
        /// </summary>
        private void SetRefreshIcons(bool isRefreshing)
        {
            string pathData = isRefreshing ? Localization.StringTable.nN() : Localization.StringTable.nm();
            if (closeIcon != null)
            {
                if (Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Microsoft.UI.Xaml.Media.Geometry), pathData) is Microsoft.UI.Xaml.Media.Geometry closeGeometry)
                {
                    closeIcon.Data = closeGeometry;
                }
            }
            if (inviteIcon != null)
            {
                if (Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Microsoft.UI.Xaml.Media.Geometry), pathData) is Microsoft.UI.Xaml.Media.Geometry inviteGeometry)
                {
                    inviteIcon.Data = inviteGeometry;
                }
            }
        }

        /// <summary>
        /// A null or empty PropertyName means all properties changed. In that case the tooltip,
        /// refresh icons and context menu are updated, but spinning changes only when the name
        /// matches exactly. The context menu is rebuilt from scratch each time.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (trayIcon == null) return;

            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == Localization.StringTable.GetString66())
            {
                trayIcon.ToolTipText = ViewModel.TrayToolTip;
            }

            if (e.PropertyName == Localization.StringTable.GetString76())
            {
                this.SetSpinning(ViewModel.IsRefreshingDevices);
            }

            if ((string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == Localization.StringTable.GetString77()))
            {
                this.SetRefreshIcons(ViewModel.IsRefreshingBattery);
            }

            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == Localization.StringTable.GetString73())
            {
                trayIcon.ContextFlyout = this.BuildContextMenu();
            }
        }

        /// <summary>
        /// When raised off the UI thread, the handler queues itself on the dispatcher and returns;
        /// the queued call then passes the check. It does nothing until both the menu item and the
        /// controller exist.
        /// </summary>
        private void OnActivationChanged()
        {
            if (!dispatcherQueue.HasThreadAccess)
            {
                dispatcherQueue.TryEnqueue(OnActivationChanged);
                return;
            }

            if (activationMenuItem == null || trayController == null) return;
            activationMenuItem.Text = Localization2.Localizer.Translate(trayController.IsActive ? Localization.StringTable.nO() : Localization.StringTable.nn());
        }

        #endregion
    }
}
