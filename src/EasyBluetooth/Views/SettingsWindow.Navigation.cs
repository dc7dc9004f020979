/*
 * Keeps a settings window alive between uses, syncs its controls with the view model and app
 * state, and runs its section navigation, account, test-device and localization handlers.
 * HideForReuse and ShowForReuse form a pair. Hiding saves window state, removes the TrayController
 * StateChanged subscription and sets _isHiddenForReuse. Showing re-subscribes and re-initializes
 * only when that flag is set. OnClosingForReuse turns a user close into a hide until
 * CloseForShutdown clears _reuseEnabled, so the real Close goes through. View-model changes and
 * auth or VIP events reach the controls through DispatcherQueue. _suppressTestDeviceHandlers stops
 * the test-device handlers from re-entering each other while one of them updates a sibling
 * control.
 */
using Windows.Graphics;
using System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using System.Runtime.InteropServices;
using WinRT.Interop;
using Microsoft.UI.Dispatching;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Automation;
using App.Controls;
using App.Taskbar;
using Core;
using Localization2;

namespace EasyBluetooth.Views
{
    /// <summary>
    /// 设置窗口 - 显示应用设置和配置选项
    /// </summary>
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// Brings the window back after a hide or on first show. State work is redone only when the
        /// window was hidden, so calling it on a window that is already visible just restores it
        /// from minimized and activates it.
        /// </summary>
        internal void ShowForReuse()
        {
            if (_isHiddenForReuse)
            {
                var taskbarService = App.Current.Services.GetRequiredService<TrayController>();
                taskbarService.StateChanged += OnTaskbarDisplayChanged;
                // Runs the tray handler once by hand so the window picks up any tray state change
                // it missed while unsubscribed.
                OnTaskbarDisplayChanged();
                InitializeViewModel(ViewModel);
                _windowStateManager?.Restore();
                Bindings?.Update();
            }

            // The flag is cleared before Activate so the queued guide callbacks, which check it,
            // see the window as visible.
            _isHiddenForReuse = false;
            // The pattern matches only an overlapped presenter in the Minimized state. Maximized
            // or normal windows are left as they are.
            if (_appWindow?.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            {
                presenter.Restore();
            }

            Activate();
            WindowContentRegistrar.SetRegistered(this, true);
        }

        /// <summary>
        /// Cancels the AppWindow close and hides instead. When reuse is disabled, as after
        /// CloseForShutdown, or the window is already closed, it returns without cancelling, so the
        /// close goes ahead.
        /// </summary>
        private void OnClosingForReuse(AppWindow sender, AppWindowClosingEventArgs args)
        {
            if (!_reuseEnabled || _isClosed)
            {
                return;
            }

            args.Cancel = true;
            HideForReuse();
        }

        /// <summary>
        /// With reuse off this is the same as Close. Otherwise it is idempotent: a second call
        /// while already hidden or closed does nothing.
        /// </summary>
        internal void HideForReuse()
        {
            if (!_reuseEnabled)
            {
                Close();
                return;
            }

            if (_isHiddenForReuse || _isClosed)
            {
                return;
            }

            App.Current.PluginGuide.OnSettingsWindowClosed(this);
            // The window state is captured before it is saved. The order matters because Save
            // writes whatever was last captured.
            _windowStateManager?.CaptureIfNeeded(false);
            _windowStateManager?.Save();
            _airPodsRssiRefreshTimer?.Stop();
            // A running theme preview is cancelled so it does not stay applied while the window is
            // out of view.
            if (Services.ThemePreviewManager.IsPreviewing)
            {
                Services.ThemePreviewManager.CancelPreview();
            }
            _appWindow.Hide();
            var taskbarService = App.Current.Services.GetRequiredService<TrayController>();
            // Mirrors the subscription made in ShowForReuse, so show and hide cycles never stack
            // duplicate tray handlers.
            taskbarService.StateChanged -= OnTaskbarDisplayChanged;

            _isHiddenForReuse = true;
            WindowContentRegistrar.SetRegistered(this, false);
        }

        /// <summary>
        /// Turns reuse off first, so OnClosingForReuse lets this Close through instead of turning
        /// it into a hide.
        /// </summary>
        internal void CloseForShutdown()
        {
            _reuseEnabled = false;
            Close();
        }
        /// <summary>
        /// The handler is kept in a field so a repeated call can detach the previous delegate from
        /// ViewModel before attaching a new one, giving one handler per view model.
        /// </summary>
        private void HookViewModelPropertyChanged()
        {
            if (ViewModel == null) return;

            if (_viewModelPropertyChangedHandler != null)
                ViewModel.PropertyChanged -= _viewModelPropertyChangedHandler;
            _viewModelPropertyChangedHandler = (_, e) =>
            {
                // A null or empty PropertyName means that all properties changed, so every branch
                // below runs in that case. Each update is queued on the window's DispatcherQueue,
                // not run inline.
                if (string.IsNullOrEmpty(e.PropertyName) ||
                    e.PropertyName == nameof(MainWindowViewModel.ExpirationText) ||
                    e.PropertyName == nameof(MainWindowViewModel.Addon24GText))
                {
                    DispatcherQueue.TryEnqueue(UpdateEntitlementStatusTexts);
                }

                if (string.IsNullOrEmpty(e.PropertyName) ||
                    e.PropertyName == nameof(MainWindowViewModel.ReferralCenterVisibility))
                {
                    DispatcherQueue.TryEnqueue(UpdateReferralEntry);
                }

                if (string.IsNullOrEmpty(e.PropertyName) ||
                    e.PropertyName == nameof(MainWindowViewModel.IsWidgetEnabled))
                {
                    // _isClosed is checked here when queueing, and again inside each Sync method,
                    // because the window can close before the queued item runs.
                    if (!_isClosed)
                    {
                        DispatcherQueue.TryEnqueue(SyncWidgetSwitchFromViewModel);
                    }
                }
                if (string.IsNullOrEmpty(e.PropertyName) ||
                    e.PropertyName == nameof(MainWindowViewModel.IsWidgetMousePassthroughEnabled))
                {
                    if (!_isClosed)
                    {
                        DispatcherQueue.TryEnqueue(SyncWidgetMousePassthroughSwitchFromViewModel);
                    }
                }
                if (string.IsNullOrEmpty(e.PropertyName) ||
                    e.PropertyName == nameof(MainWindowViewModel.IsWidgetMainAlwaysOnTop))
                {
                    if (!_isClosed)
                    {
                        DispatcherQueue.TryEnqueue(SyncWidgetAlwaysOnTopSwitchFromViewModel);
                    }
                }
                if (string.IsNullOrEmpty(e.PropertyName) ||
                    e.PropertyName == nameof(MainWindowViewModel.IsWidgetBackgroundDisabled))
                {
                    if (!_isClosed)
                    {
                        DispatcherQueue.TryEnqueue(SyncWidgetBackgroundSwitchFromViewModel);
                    }
                }
            };
            ViewModel.PropertyChanged += _viewModelPropertyChangedHandler;
        }

        /// <summary>
        /// All four Sync methods follow one pattern. They bail out when closed or without a view
        /// model, change the switch only when it differs from the view model, and use
        /// SetToggleSilently. Failures are logged with the exception type and HRESULT instead of
        /// being thrown to the dispatcher.
        /// </summary>
        private void SyncWidgetSwitchFromViewModel()
        {
            if (_isClosed || ViewModel == null) return;
            try
            {
                if (WidgetSwitch.IsOn != ViewModel.IsWidgetEnabled)
                    SetToggleSilently(WidgetSwitch, ViewModel.IsWidgetEnabled);
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    $"[SettingsWindow] 同步桌面悬浮开关失败: type={ex.GetType().Name}, hr=0x{ex.HResult:X8}, msg={ex.Message}");
            }
        }

        private void SyncWidgetMousePassthroughSwitchFromViewModel()
        {
            if (_isClosed || ViewModel == null) return;
            try
            {
                if (WidgetMousePassthroughSwitch.IsOn != ViewModel.IsWidgetMousePassthroughEnabled)
                    SetToggleSilently(WidgetMousePassthroughSwitch, ViewModel.IsWidgetMousePassthroughEnabled);
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    $"[SettingsWindow] 同步鼠标穿透开关失败: type={ex.GetType().Name}, hr=0x{ex.HResult:X8}, msg={ex.Message}");
            }
        }

        private void SyncWidgetAlwaysOnTopSwitchFromViewModel()
        {
            if (_isClosed || ViewModel == null) return;
            try
            {
                if (WidgetAlwaysOnTopSwitch.IsOn != ViewModel.IsWidgetMainAlwaysOnTop)
                    SetToggleSilently(WidgetAlwaysOnTopSwitch, ViewModel.IsWidgetMainAlwaysOnTop);
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    $"[SettingsWindow] 同步悬浮窗置顶开关失败: type={ex.GetType().Name}, hr=0x{ex.HResult:X8}, msg={ex.Message}");
            }
        }

        private void SyncWidgetBackgroundSwitchFromViewModel()
        {
            if (_isClosed || ViewModel == null) return;
            try
            {
                // The switch mirrors IsWidgetBackgroundDisabled directly, so On here means the
                // widget background is disabled.
                if (WidgetBackgroundSwitch.IsOn != ViewModel.IsWidgetBackgroundDisabled)
                    SetToggleSilently(WidgetBackgroundSwitch, ViewModel.IsWidgetBackgroundDisabled);
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    $"[SettingsWindow] 同步悬浮窗背景开关失败: type={ex.GetType().Name}, hr=0x{ex.HResult:X8}, msg={ex.Message}");
            }
        }

        /// <summary>
        /// Falls back to a fixed VIP placeholder and a localized addon text when the view model is
        /// null. It also refreshes the referral entry, because that label depends on the same
        /// entitlements.
        /// </summary>
        private void UpdateEntitlementStatusTexts()
        {
            if (VipEntitlementText != null)
                VipEntitlementText.Text = ViewModel?.ExpirationText ?? "VIP：-";
            if (AddonEntitlementText != null)
                AddonEntitlementText.Text = ViewModel?.Addon24GText ?? Localizer.Translate("SettingsWindow.AddonEntitlementText.Text");
            UpdateReferralEntry();
        }

        internal PluginGuideCard ThemeGuide => ThemeGuideCard;

        /// <summary>
        /// Switches to the Advanced section first, so the panel holding the theme section is
        /// visible before the guide card and highlight are shown.
        /// </summary>
        internal void ShowThemeGuide()
        {
            SetCurrentSection(SettingsSection.Advanced);
            ThemeGuideHighlight.Visibility = Visibility.Visible;
            ThemeGuideCard.Present(
                GuideStep.ThemeSettings,
                PluginGuideController.Localize("ThemeTitle"),
                PluginGuideController.Localize("ThemeBody"),
                PluginGuideController.Localize("Finish"),
                false,
                false,
                false);

            // Scrolling is queued at Low priority so it runs after the section change is laid out.
            // The checks are repeated because the window may be hidden, closed or the guide
            // dismissed by then. A VerticalAlignmentRatio of 0.5 centers the section vertically,
            // with no animation.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (_isClosed || _isHiddenForReuse || ThemeGuideCard.Visibility != Visibility.Visible)
                    return;
                ThemeGuideSection.UpdateLayout();
                ThemeGuideSection.StartBringIntoView(new BringIntoViewOptions
                {
                    AnimationDesired = false,
                    VerticalAlignmentRatio = 0.5
                });
            });
        }

        internal void HideThemeGuide()
        {
            ThemeGuideCard.Hide();
            ThemeGuideHighlight.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Leaving Advanced while the theme guide card is visible reports the window as closed to
        /// the plugin guide, the same call HideForReuse makes. Exactly one of the three panels ends
        /// up visible.
        /// </summary>
        private void SetCurrentSection(SettingsSection section)
        {
            if (section != SettingsSection.Advanced &&
                ThemeGuideCard.Visibility == Visibility.Visible)
            {
                App.Current.PluginGuide.OnSettingsWindowClosed(this);
            }

            // The scroll reset to the top happens only on a real change, so clicking the active
            // section keeps the scroll position. ChangeView with disableAnimation true jumps
            // without animating.
            var sectionChanged = _currentSection != section;
            _currentSection = section;
            GeneralSectionPanel.Visibility = section == SettingsSection.General ? Visibility.Visible : Visibility.Collapsed;
            SystemSectionPanel.Visibility = section == SettingsSection.System ? Visibility.Visible : Visibility.Collapsed;
            AdvancedSectionPanel.Visibility = section == SettingsSection.Advanced ? Visibility.Visible : Visibility.Collapsed;
            if (sectionChanged)
            {
                SectionScrollViewer.ChangeView(null, 0, null, true);
            }
            UpdateNavigationVisualState();
        }

        private void UpdateNavigationVisualState()
        {
            ApplyNavButtonStyle(GeneralNavButton, _currentSection == SettingsSection.General);
            ApplyNavButtonStyle(SystemNavButton, _currentSection == SettingsSection.System);
            ApplyNavButtonStyle(AdvancedNavButton, _currentSection == SettingsSection.Advanced);
        }

        /// <summary>
        /// Active buttons take AccentButtonStyle when that resource exists, otherwise they keep
        /// their current style, and always get semi-bold text. Inactive buttons take
        /// SettingsNavButtonStyle, or lose any local style so the default applies, and get normal
        /// weight.
        /// </summary>
        private static void ApplyNavButtonStyle(Button button, bool active)
        {
            if (button == null)
            {
                return;
            }

            if (active)
            {
                if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var accentObj) &&
                    accentObj is Style accentStyle)
                {
                    button.Style = accentStyle;
                }

                button.FontWeight = FontWeights.SemiBold;
                return;
            }

            if (Application.Current.Resources.TryGetValue("SettingsNavButtonStyle", out var navObj) &&
                navObj is Style navStyle)
            {
                button.Style = navStyle;
            }
            else
            {
                button.ClearValue(FrameworkElement.StyleProperty);
            }

            button.FontWeight = FontWeights.Normal;
        }

        private void GeneralNavButton_Click(object sender, RoutedEventArgs e)
        {
            SetCurrentSection(SettingsSection.General);
        }

        private void SystemNavButton_Click(object sender, RoutedEventArgs e)
        {
            SetCurrentSection(SettingsSection.System);
        }

        private void AdvancedNavButton_Click(object sender, RoutedEventArgs e)
        {
            SetCurrentSection(SettingsSection.Advanced);
        }

        /// <summary>
        /// The auth event is handled on the UI thread. It refreshes the account rows, the
        /// entitlement texts and the UI font combo selection together.
        /// </summary>
        private void OnAuthStateChanged()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateAccountSection();
                UpdateEntitlementStatusTexts();
                SelectUiFontComboByPreset(AppSettings.UiFontPreset);
            });
        }

        private void MembershipBenefitsButton_Click(object sender, RoutedEventArgs e)
            => App.Current.OpenPurchase(PurchaseEntryPoint.GeneralComparison);

        private void ReferralCenterButton_Click(object sender, RoutedEventArgs e)
            => App.Current.OpenReferralCenter(null);

        /// <summary>
        /// Packaged builds always hide the referral button. Otherwise it follows the view model,
        /// and it is collapsed when the view model is null.
        /// </summary>
        private void UpdateReferralEntry()
        {
            if (ReferralCenterButton == null) return;
            ReferralCenterButton.Visibility = PackageDetector.IsPackaged()
                ? Visibility.Collapsed
                : (ViewModel?.ReferralCenterVisibility ?? Visibility.Collapsed);

            // For example, a VIP whose expiration year is 2999 and who has the addon purchased
            // gets the Owned label. A VIP expiring in an earlier year, or one without the addon,
            // gets the normal button text.
            var isReferralOwned =
                AuthService.IsVip
                && AuthService.VipExpirationTime is { Year: > 2200 }
                && App.Current.Services.GetRequiredService<AddonEntitlementService>().IsPurchased;
            ReferralCenterLabel.Text = Localizer.Translate(isReferralOwned
                ? "SettingsWindow.ReferralCenterOwned.Text"
                : "SettingsWindow.ReferralCenterButtonText.Text");
        }

        /// <summary>
        /// Reapplies the font override before the combo is reselected, so the combo is evaluated
        /// against the font state that was just applied.
        /// </summary>
        private void OnVipStateChanged()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                UiFontOverride.ApplyFontOverride();
                // VIP 状态变更时重新评估界面字体下拉框（降级/续费场景联动）
                SelectUiFontComboByPreset(AppSettings.UiFontPreset);
                UpdateReferralEntry();
            });
        }

        /// <summary>
        /// In packaged builds the account text, logout button and referral button are collapsed and
        /// the method returns early, so their text and enabled state are not refreshed there.
        /// </summary>
        private void UpdateAccountSection()
        {
            if (PackageDetector.IsPackaged())
            {
                if (AccountUserIdText != null)
                {
                    AccountUserIdText.Visibility = Visibility.Collapsed;
                }
                if (AccountLogoutButton != null)
                {
                    AccountLogoutButton.Visibility = Visibility.Collapsed;
                }
                if (ReferralCenterButton != null)
                {
                    ReferralCenterButton.Visibility = Visibility.Collapsed;
                }
                return;
            }

            // A recoverable session counts as logged in, so the masked id is shown and logout
            // stays enabled even before the session is restored.
            var isLoggedIn = AuthService.IsLoggedIn || AuthService.IsSessionRecoverable;
            var accountLabel = Localizer.Translate("SettingsWindow.AccountLabel");
            if (AccountUserIdText != null)
            {
                AccountUserIdText.Text = isLoggedIn
                    ? $"{accountLabel}: {MaskUserId(AuthService.UserId)}"
                    : $"{accountLabel}: -";
                AccountUserIdText.Visibility = Visibility.Visible;
            }

            if (AccountLogoutButton != null)
            {
                AccountLogoutButton.Content = Localizer.Translate("SettingsWindow.AccountLogoutButton.Content");
                AccountLogoutButton.IsEnabled = isLoggedIn;
                AccountLogoutButton.Visibility = Visibility.Visible;
            }

            UpdateReferralEntry();
        }

        /// <summary>
        /// Null or whitespace gives "-". The id is trimmed first. Examples: "abcd" stays "abcd",
        /// "abcdefgh" becomes "ab****gh", and "abcdefghijkl" becomes "abc****ijkl".
        /// </summary>
        private static string MaskUserId(string? userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return "-";
            }

            var value = userId.Trim();
            if (value.Length <= 4)
            {
                return value;
            }

            if (value.Length <= 8)
            {
                return value[..2] + "****" + value[^2..];
            }

            return value[..3] + "****" + value[^4..];
        }

        /// <summary>
        /// This is an async void event handler, so any failure from logout is caught and logged
        /// here. The account and entitlement UI is refreshed only when logout completes without
        /// throwing.
        /// </summary>
        private async void AccountLogoutButton_Click(object sender, RoutedEventArgs e)
        {
            if (!AuthService.IsLoggedIn && !AuthService.IsSessionRecoverable)
            {
                return;
            }

            try
            {
                await AuthService.LogoutAsync("settings-account-logout", null);
                UpdateAccountSection();
                UpdateEntitlementStatusTexts();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[SettingsWindow] 注销失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Persists the switch state and enables or disables the dependent controls. When turned
        /// on, it also saves the slider's current value, rounded, as the battery level.
        /// </summary>
        private void TestDeviceSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (ShouldIgnoreToggleEvents() || _suppressTestDeviceHandlers) return;

            var isOn = TestDeviceSwitch.IsOn;
            AppSettings.EnableTestDevice = isOn;
            SetTestBatteryControlsEnabled(isOn);

            if (isOn)
            {
                // Math.Round uses banker's rounding, so 42.6 becomes 43 but 42.5 becomes 42.
                var value = (int)Math.Round(TestBatterySlider.Value);
                AppSettings.TestDeviceBatteryLevel = value;
            }
        }

        /// <summary>
        /// Slider moves are copied to the NumberBox through SetTestBatterySilently. The level is
        /// saved only while the test device switch is on.
        /// </summary>
        private void TestBatterySlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_isInitializing || _suppressTestDeviceHandlers) return;

            var value = (int)Math.Round(TestBatterySlider.Value);
            SetTestBatterySilently(value);

            if (TestDeviceSwitch.IsOn)
            {
                AppSettings.TestDeviceBatteryLevel = value;
            }
        }

        private void TestBatteryBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (_isInitializing || _suppressTestDeviceHandlers) return;

            // A NumberBox reports NaN when its text is cleared. That case is ignored, so the
            // stored level and the slider keep their last value.
            if (double.IsNaN(sender.Value)) return;
            var value = (int)Math.Round(sender.Value);
            SetTestBatterySilently(value);

            if (TestDeviceSwitch.IsOn)
            {
                AppSettings.TestDeviceBatteryLevel = value;
            }
        }

        /// <summary>
        /// Clamps the value to 0 to 100, for example 130 becomes 100 and -5 becomes 0, then writes
        /// it to both controls. The flag makes the slider and box handlers return early, so these
        /// writes do not trigger each other.
        /// </summary>
        private void SetTestBatterySilently(int value)
        {
            _suppressTestDeviceHandlers = true;
            if (value < 0) value = 0;
            if (value > 100) value = 100;

            TestBatterySlider.Value = value;
            TestBatteryBox.Value = value;
            _suppressTestDeviceHandlers = false;
        }

        private void SetTestBatteryControlsEnabled(bool enabled)
        {
            TestBatterySlider.IsEnabled = enabled;
            TestBatteryBox.IsEnabled = enabled;
            if (TestDeviceBrandCombo != null)
                TestDeviceBrandCombo.IsEnabled = enabled;
            if (TestDeviceSleepSwitch != null)
                TestDeviceSleepSwitch.IsEnabled = enabled && TestDeviceChargingSwitch?.IsOn != true;
            if (TestDeviceChargingSwitch != null)
                TestDeviceChargingSwitch.IsEnabled = enabled;
        }

        /// <summary>
        /// 根据设置中保存的品牌初始化 ComboBox 选中状态
        /// </summary>
        private void InitializeTestDeviceBrandCombo()
        {
            // Matches the saved brand against each ComboBoxItem's content string. The first exact
            // match wins.
            if (TestDeviceBrandCombo == null) return;

            var brand = AppSettings.TestDeviceBrand;
            int targetIndex = -1;
            for (int i = 0; i < TestDeviceBrandCombo.Items.Count; i++)
            {
                if (TestDeviceBrandCombo.Items[i] is ComboBoxItem item &&
                    item.Content?.ToString() == brand)
                {
                    targetIndex = i;
                    break;
                }
            }

            if (targetIndex >= 0)
            {
                TestDeviceBrandCombo.SelectedIndex = targetIndex;
            }
            else
            {
                TestDeviceBrandCombo.SelectedIndex = 0; // 回退到列表第一个品牌
            }
        }

        private void TestDeviceBrandCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ShouldIgnoreToggleEvents() || _suppressTestDeviceHandlers) return;

            if (TestDeviceBrandCombo.SelectedItem is ComboBoxItem selectedItem)
            {
                // "ATK" is used when the selected item has no content.
                var newBrand = selectedItem.Content?.ToString() ?? "ATK";
                AppSettings.TestDeviceBrand = newBrand;
                Logger.Info($"[SettingsWindow] 测试设备品牌切换为: {newBrand}");
            }
        }

        private void TestDeviceSleepSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (ShouldIgnoreToggleEvents() || _suppressTestDeviceHandlers) return;

            AppSettings.TestDeviceSleeping = TestDeviceSleepSwitch.IsOn;
        }

        /// <summary>
        /// Charging and sleeping are kept mutually exclusive. Turning charging on forces sleep off,
        /// both on the switch, with its handler suppressed, and in settings. Turning charging off
        /// leaves sleep as it was.
        /// </summary>
        private void TestDeviceChargingSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (ShouldIgnoreToggleEvents() || _suppressTestDeviceHandlers) return;

            AppSettings.TestDeviceCharging = TestDeviceChargingSwitch.IsOn;

            if (TestDeviceChargingSwitch.IsOn)
            {
                _suppressTestDeviceHandlers = true;
                TestDeviceSleepSwitch.IsOn = false;
                _suppressTestDeviceHandlers = false;
                AppSettings.TestDeviceSleeping = false;
            }

            // Re-evaluates enablement so the sleep switch becomes disabled while charging is on.
            SetTestBatteryControlsEnabled(TestDeviceSwitch.IsOn);
        }

        /// <summary>
        /// An RSSI value that arrived before its controls existed is applied here and then cleared.
        /// Static texts are translated before Localizer.LocalizeObject runs. TrySetResult marks
        /// loading as done, and a second Loaded event does not throw.
        /// </summary>
        private void Root_Loaded(object sender, RoutedEventArgs e)
        {
            TryEnsureAirPodsRssiControls();
            if (_pendingAirPodsRssiValue.HasValue)
            {
                SetAirPodsRssiSilently(_pendingAirPodsRssiValue.Value);
                _pendingAirPodsRssiValue = null;
            }
            ApplyLocalizedStaticTexts();
            Localizer.LocalizeObject(this);
            _minSizeGuard?.ApplyMinSize("RootLoaded");
            _settingsLoaded = true;
            _settingsLoadTaskSource.TrySetResult(true);
        }

        /// <summary>
        /// Walks the settings visual tree and translates every static
        /// Text / Header / OnContent / OffContent / ComboBoxItem.Content / Button.Content.
        /// The runtime-updated entitlement texts and the logout button are skipped.
        /// </summary>
        private void ApplyLocalizedStaticTexts()
        {
            // The alert switch gets its accessible name from the alert section title.
            AutomationProperties.SetName(AlertSwitch, Localizer.Translate("SettingsWindow.AlertSectionTitle.Text"));

            if (Content is DependencyObject root)
            {
                ApplyLocalizedStaticTexts(root);
            }
        }

        /// <summary>
        /// Recursive depth-first walk over the visual tree. Each node is handled by the first case
        /// that matches, and its children are then visited whatever matched. The two entitlement
        /// TextBlocks and the logout button are skipped because their text is set at runtime.
        /// </summary>
        private void ApplyLocalizedStaticTexts(DependencyObject node)
        {
            switch (node)
            {
                case TextBlock textBlock when textBlock != VipEntitlementText && textBlock != AddonEntitlementText:
                    textBlock.Text = Localizer.TranslateWithFallback(textBlock.Text);
                    break;
                case Button button when button != AccountLogoutButton
                                       && button.Content is string buttonContent:
                    button.Content = Localizer.TranslateWithFallback(buttonContent);
                    break;
                case NumberBox numberBox when numberBox.Header is string numberBoxHeader:
                    numberBox.Header = Localizer.TranslateWithFallback(numberBoxHeader);
                    break;
                // Every ToggleSwitch gets the shared On and Off strings, whatever content it
                // declared.
                case ToggleSwitch toggleSwitch:
                    if (toggleSwitch.Header is string toggleHeader)
                    {
                        toggleSwitch.Header = Localizer.TranslateWithFallback(toggleHeader);
                    }
                    toggleSwitch.OnContent = Localizer.Translate("Common.On");
                    toggleSwitch.OffContent = Localizer.Translate("Common.Off");
                    break;
                case ComboBox comboBox:
                    if (comboBox.Header is string comboHeader)
                    {
                        comboBox.Header = Localizer.TranslateWithFallback(comboHeader);
                    }
                    foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
                    {
                        if (item.Content is string itemContent)
                        {
                            item.Content = Localizer.TranslateWithFallback(itemContent);
                        }
                    }
                    break;
                case ComboBoxItem item:
                    if (item.Content is string comboItemContent)
                    {
                        item.Content = Localizer.TranslateWithFallback(comboItemContent);
                    }
                    break;
            }

            var childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);
            for (var i = 0; i < childCount; i++)
            {
                ApplyLocalizedStaticTexts(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, i));
            }
        }

        /// <summary>
        /// The minimum size is reapplied on every resize.
        /// </summary>
        private void SettingsWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
        {
            _minSizeGuard?.ApplyMinSize("WindowSizeChanged");
        }

        /// <summary>
        /// 打开插件市场窗口按钮点击
        /// </summary>
        private void PluginMarketplaceButton_Click(object sender, RoutedEventArgs e)
        {
            // A failure to open the marketplace is logged as a warning and does not propagate out
            // of the click handler.
            try
            {
                App.Current.OpenMarketplace();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[SettingsWindow] 打开插件市场窗口失败: {ex.Message}");
            }
        }
    }
}
