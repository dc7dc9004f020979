/*
 * Brings the main window back and replays a short header animation when a theme preview ends, and
 * opens the settings window on request. OnPreviewExpiredAsync restores the window, resets the
 * overlay and percent text, and shows the theme's localized name. It then runs one storyboard that
 * fades the header in while pulsing guideScale.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using Windows.Graphics;
using Microsoft.UI.Dispatching;
using EasyBluetooth.Services;

namespace App.Controls
{
    public sealed partial class MainWindow2 : Window
    {
        /// <summary>
        /// Callback shape for a native window procedure, where the callee sets handled through the
        /// ref flag to report that it consumed the message.
        /// </summary>
        private delegate nint NativeWndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled);

        private async Task OnPreviewExpiredAsync(ThemeService.ThemeSkin theme)
        {
            try
            {
                // The presenter restore needs the AppWindow and the focus calls need the raw
                // handle, so if either is missing these steps are skipped and only the UI reset
                // below runs.
                if (this.appWindow is not null && this.windowHandle != nint.Zero)
                {
                    this.appWindow.Show();
                    // Show alone does not un-minimize, so a minimized overlapped presenter is
                    // restored explicitly.
                    if (this.appWindow.Presenter is OverlappedPresenter presenter && presenter.State is OverlappedPresenterState.Minimized)
                        presenter.Restore();
                    MainWindow2.SetForegroundWindow(this.windowHandle);
                    MainWindow2.ShowWindow(this.windowHandle, 5);
                }
            }
            catch (Exception)
            {
            }

            // Runs even when restoring threw, because that exception is swallowed above.
            this.overlayBorder.Visibility = Visibility.Collapsed;
            this.percentText.Foreground = new SolidColorBrush(Colors.White);
            this.percentText.FontSize = 13;
            // Any skin other than the four listed gets the default theme text.
            this.statusText.Text = theme switch
            {
                ThemeService.ThemeSkin.Cyberpunk => global::Localization2.Localizer.Translate((global::Localization.StringTable.GetCyberpunkThemeText())),
                ThemeService.ThemeSkin.Dreamy => global::Localization2.Localizer.Translate((global::Localization.StringTable.GetDreamyThemeText())),
                ThemeService.ThemeSkin.FluentDark => global::Localization2.Localizer.Translate((global::Localization.StringTable.GetFluentDarkThemeText())),
                ThemeService.ThemeSkin.FluentLight => global::Localization2.Localizer.Translate((global::Localization.StringTable.GetFluentLightThemeText())),
                _ => global::Localization2.Localizer.Translate((global::Localization.StringTable.GetDefaultThemeText()))
            };
            // Hiện thông báo
            this.headerGrid.Visibility = Visibility.Visible;
            DoubleAnimation fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(TimeSpan.FromMilliseconds(400)) };
            Storyboard storyboard = new Storyboard();
            Storyboard.SetTarget(fadeIn, this.headerGrid);
            Storyboard.SetTargetProperty(fadeIn, global::Localization.StringTable.GetFadeTargetProperty());
            storyboard.Children.Add(fadeIn);
            // With AutoReverse and two repeats, each pulse takes 600 ms up and 600 ms back, twice,
            // for 2400 ms in total.
            DoubleAnimation pulseFirst = new DoubleAnimation { From = 1.0, To = 1.15, Duration = new Duration(TimeSpan.FromMilliseconds(600)), AutoReverse = true, RepeatBehavior = new RepeatBehavior(2) };
            Storyboard.SetTarget(pulseFirst, (this.guideScale));
            Storyboard.SetTargetProperty(pulseFirst, global::Localization.StringTable.GetPulseTargetProperty1());
            storyboard.Children.Add(pulseFirst);
            DoubleAnimation pulseSecond = new DoubleAnimation { From = 1.0, To = 1.15, Duration = new Duration(TimeSpan.FromMilliseconds(600)), AutoReverse = true, RepeatBehavior = new RepeatBehavior(2) };
            Storyboard.SetTarget(pulseSecond, (this.guideScale));
            // Same target as the first pulse but a separate property path, so two guideScale
            // properties animate together.
            Storyboard.SetTargetProperty(pulseSecond, global::Localization.StringTable.GetPulseTargetProperty2());
            storyboard.Children.Add(pulseSecond);
            storyboard.Begin();
            await Task.CompletedTask;
        }

        private async Task OpenSettingsAsync()
        {
            await Task.CompletedTask;
            // The settings window gets this window's ViewModel.
            global::EasyBluetooth.App.Current.EnsureSettingsWindow(this.ViewModel);
        }
    }
}
