/*
 * Hosts a settings window with three export switches (RTSS OSD, RTSS overlay editor and AIDA64
 * import values). Each switch saves its state to AppSettings and then starts a matching service
 * from the app's service container. The constructor sets up localization, theming, a minimum-size
 * guard and the restored window size, loads the switches from settings, shows VIP state and
 * subscribes to entitlement events. The _isInitializing and _suppressHandlers flags keep IsOn
 * changes made in code from re-entering the Toggled handlers. Turning a switch on first requires
 * the Unified Standard Data API, which a confirm dialog offers to enable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using App.Controls;
using App.Interop;
using App.Taskbar;
using Core;
using Localization2;

namespace EasyBluetooth.Views
{
    /// <summary>
    /// External display settings submenu window.
    /// </summary>
    public sealed partial class ExternalDisplaySettingsWindow : Window
    {
        #region Fields

        /// <summary>
        /// True until the constructor has loaded the switches from settings. While it is set, the
        /// Toggled handlers return early, so loading stored values neither writes settings back nor
        /// starts services.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Set around IsOn changes made in code so the Toggled handlers ignore them. It is always
        /// reset in a finally block, so an exception cannot leave the handlers disabled.
        /// </summary>
        private bool _suppressHandlers = false;
        /// <summary>
        /// Lets the Activated handler localize again on the first activation only; later
        /// activations return at once.
        /// </summary>
        private bool _postLoadLocalized = false;

        /// <summary>
        /// Taken once in the constructor. It is used to look up the AppWindow and is passed to the
        /// minimum-size tracker.
        /// </summary>
        private readonly IntPtr _windowHandle;
        /// <summary>
        /// Its IsPurchased value selects the hint text, and its StateChanged event triggers a
        /// refresh until the window closes.
        /// </summary>
        private readonly AddonEntitlementService _addonEntitlement;
        private readonly WindowThemeHost _themeHelper;
        /// <summary>
        /// RestoreWindowState returns without resizing when this is null.
        /// </summary>
        private AppWindow? _appWindow;
        private WindowStateManager? _windowStateManager;
        private WindowMinSizeTracker? _minSizeGuard;

        #endregion

        /// <summary>
        /// Both paths are resolved against AppContext.BaseDirectory; the Chinese file is used when
        /// the fallback language is active.
        /// </summary>
        private const string GuideRelativePath = @"md\RTSS-AIDA64-Guide.md";
        private const string ChineseGuideRelativePath = @"md\RTSS-AIDA64-Guide.zh-CN.md";

        #region Constructor

        public ExternalDisplaySettingsWindow()
        {
            _isInitializing = true;

            // GetRequiredService throws when the service is not registered, so the window cannot
            // be built without it.
            _addonEntitlement = App.Current.Services.GetRequiredService<AddonEntitlementService>();

            InitializeComponent();
            WindowContentRegistrar.Attach(this, ("root", Content));

            // Texts are localized here and again on the first activation, through
            // ExternalDisplaySettingsWindow_Activated.
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();

            _windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_windowHandle);
            _appWindow = AppWindow.GetFromWindowId(windowId);

            // Theme
            _themeHelper = new WindowThemeHost(
                this,
                _appWindow,
                () => Content as FrameworkElement,
                ApplyThemeVisuals,
                AppTitleBar);
            _themeHelper.Attach();

            // Must run before RestoreWindowState. That method clamps through _minSizeGuard with a
            // null-conditional call, so a guard created later would let the restored size skip the
            // clamp.
            InitializeMinSizeGuard();

            // Window state restore / save
            RestoreWindowState();
            // The width and height callbacks write into the same AppSettings values that
            // RestoreWindowState reads, so the next window opens at the saved size. Null is passed
            // for the last two parameters.
            _windowStateManager = WindowStateBinder.Initialize(
                this,
                "ExternalDisplaySettingsWindow",
                w => AppSettings.ExternalDisplaySettingsWindowWidth = w,
                h => AppSettings.ExternalDisplaySettingsWindowHeight = h,
                null,
                null);
            // Each size change asks the min-size tracker for an update, tagged with the reason
            // "WindowSizeChanged".
            SizeChanged += ExternalDisplaySettingsWindow_SizeChanged;
            Activated += ExternalDisplaySettingsWindow_Activated;

            // Load export settings
            RtssSwitch.IsOn = AppSettings.RtssOsdEnabled;
            RtssOverlayEditorSwitch.IsOn = AppSettings.RtssOverlayEditorExportEnabled;
            Aida64ImportValuesSwitch.IsOn = AppSettings.Aida64ImportValuesExportEnabled;

            // Cleared only after all three switches are loaded, so any Toggled events raised by
            // those assignments hit the early return.
            _isInitializing = false;

            // Entitlement
            ApplyEntitlementState();

            // AuthService's event is static and holds a reference to this window until
            // Window_Closed removes the handler.
            AuthService.VipStateChanged += OnEntitlementStateChanged;
            _addonEntitlement.StateChanged += OnEntitlementStateChanged;
        }

        #endregion

        #region Window Events

        private void ExternalDisplaySettingsWindow_SizeChanged(object? sender, WindowSizeChangedEventArgs args)
        {
            _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");
        }

        private void ExternalDisplaySettingsWindow_Activated(object? sender, WindowActivatedEventArgs args)
        {
            // The first activation falls through, sets the flag and localizes once more; every
            // later activation stops here.
            if (_postLoadLocalized)
            {
                return;
            }

            _postLoadLocalized = true;
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();
        }

        #endregion

        #region Theme

        private void ApplyThemeVisuals(Services.ThemeService.ThemeSkin displaySkin)
        {
            // The root grid always gets the fallback brush, whatever the skin.
            RootGrid.Background = WindowThemeHost.GetFallbackBrush();

            if (WindowThemeHost.IsDarkSkin(displaySkin))
            {
                ContentCard.Background = WindowThemeHost.GetFallbackBrush();
            }
            else
            {
                // ClearValue drops the locally set brush, so the card goes back to the background
                // its XAML or style gives it.
                ContentCard.ClearValue(Border.BackgroundProperty);
            }
        }

        #endregion

        #region Window State

        private void RestoreWindowState()
        {
            if (_appWindow == null)
            {
                return;
            }

            // Example: a stored width of null or 0 becomes 700 and a null or 0 height becomes 620,
            // so 700x620 is passed on for clamping.
            int width = AppSettings.ExternalDisplaySettingsWindowWidth ?? 700;
            int height = AppSettings.ExternalDisplaySettingsWindowHeight ?? 620;

            if (width <= 0)
            {
                width = 700;
            }

            if (height <= 0)
            {
                height = 620;
            }

            // Passed by ref so the guard can change the values before the resize.
            _minSizeGuard?.ClampToMinSize(ref width, ref height);

            try
            {
                // A failed resize is only logged; the window keeps its current size.
                _appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
            }
            catch (Exception ex)
            {
                Services.Logger.LogError($"[ExternalDisplaySettingsWindow] 恢复窗口大小失败: {ex.Message}");
            }
        }

        #endregion

        #region VIP

        private void ApplyEntitlementState()
        {
            bool isVip = AuthService.IsVip;

            // The switch stays enabled whatever the VIP state; VIP status only changes the buy
            // button and the hint text.
            RtssSwitch.IsEnabled = true;
            BuyVipButton.Visibility = isVip ? Visibility.Collapsed : Visibility.Visible;

            // Example: a VIP user without the add-on gets VipActiveHint, a VIP user with it gets
            // VipAndAddonActiveHint, and a non-VIP user always gets VipRequiredHint.
            string hintKey = !isVip
                ? "ExternalDisplaySettingsWindow.VipRequiredHint"
                : _addonEntitlement.IsPurchased
                    ? "ExternalDisplaySettingsWindow.VipAndAddonActiveHint"
                    : "ExternalDisplaySettingsWindow.VipActiveHint";

            VipHintText.Text = Localizer.Translate(hintKey);

        }

        #endregion

        #region Localization

        private void ApplyLocalizedStaticTexts()
        {
            Title = Localizer.Translate("ExternalDisplaySettingsWindow.Title");

            HeaderTitleText.Text = Localizer.Translate("ExternalDisplaySettingsWindow.HeaderTitle.Text");
            HeaderSubtitleText.Text = Localizer.Translate("ExternalDisplaySettingsWindow.HeaderSubtitle.Text");

            RtssSectionTitleText.Text = Localizer.Translate("ExternalDisplaySettingsWindow.RtssSectionTitle.Text");
            RtssSectionDescriptionText.Text = Localizer.Translate("ExternalDisplaySettingsWindow.RtssSectionDescription.Text");
            RtssSwitch.Header = Localizer.Translate("ExternalDisplaySettingsWindow.RtssSwitch.Header");
            RtssSwitch.OnContent = Localizer.Translate("ExternalDisplaySettingsWindow.RtssSwitch.OnContent");
            RtssSwitch.OffContent = Localizer.Translate("ExternalDisplaySettingsWindow.RtssSwitch.OffContent");
            RtssSectionFootnoteText.Text = Localizer.Translate("ExternalDisplaySettingsWindow.RtssSectionFootnote.Text");
            Aida64SectionTitleText.Text = Localizer.Translate("ExternalDisplaySettingsWindow.Aida64SectionTitle.Text");
            Aida64SectionDescriptionText.Text = Localizer.Translate("ExternalDisplaySettingsWindow.Aida64SectionDescription.Text");
            RtssOverlayEditorSwitch.Header = Localizer.Translate("ExternalDisplaySettingsWindow.RtssOverlayEditorSwitch.Header");
            RtssOverlayEditorSwitch.OnContent = Localizer.Translate("ExternalDisplaySettingsWindow.RtssOverlayEditorSwitch.OnContent");
            RtssOverlayEditorSwitch.OffContent = Localizer.Translate("ExternalDisplaySettingsWindow.RtssOverlayEditorSwitch.OffContent");
            Aida64ImportValuesSwitch.Header = Localizer.Translate("ExternalDisplaySettingsWindow.Aida64ImportValuesSwitch.Header");
            Aida64ImportValuesSwitch.OnContent = Localizer.Translate("ExternalDisplaySettingsWindow.Aida64ImportValuesSwitch.OnContent");
            Aida64ImportValuesSwitch.OffContent = Localizer.Translate("ExternalDisplaySettingsWindow.Aida64ImportValuesSwitch.OffContent");
            Aida64SectionFootnoteText.Text = Localizer.Translate("ExternalDisplaySettingsWindow.Aida64SectionFootnote.Text");

            OpenGuideButton.Content = Localizer.Translate("ExternalDisplaySettingsWindow.OpenGuideButton.Content");
            BuyVipButton.Content = Localizer.Translate("ExternalDisplaySettingsWindow.BuyVipButton.Content");
            CloseButtonControl.Content = Localizer.Translate("ExternalDisplaySettingsWindow.CloseButton.Content");
        }

        #endregion

        #region RTSS

        private void ApplyRtssSettings()
        {
            try
            {
                // GetService returns null for an unregistered service, and the ?. then skips
                // Start. Start is called whichever way the switch was flipped, and any exception
                // is logged, not rethrown.
                var rtss = App.Current.Services.GetService<OsdStatusMonitor>();
                rtss?.Start();
            }
            catch (Exception ex)
            {
                Services.Logger.LogError($"[ExternalDisplaySettingsWindow] 应用 RTSS 设置失败: {ex.Message}");
            }
        }

        private void ApplyUnifiedApiSettings()
        {
            try
            {
                // Called only after UnifiedApiEnabled has been set to true, so ApplyConfiguration
                // sees the new value.
                var service = App.Current.Services.GetService<UnifiedApiServer>();
                service?.ApplyConfiguration();
            }
            catch (Exception ex)
            {
                Services.Logger.LogError($"[ExternalDisplaySettingsWindow] 应用统一 API 设置失败: {ex.Message}");
            }
        }

        private void ApplyExternalDisplayExportSettings()
        {
            try
            {
                // Shared by both the overlay editor switch and the AIDA64 switch, so flipping
                // either one calls Start on the same poller.
                var service = App.Current.Services.GetService<SnapshotPoller>();
                service?.Start();
            }
            catch (Exception ex)
            {
                Services.Logger.LogError($"[ExternalDisplaySettingsWindow] 应用外部显示导出设置失败: {ex.Message}");
            }
        }

        #endregion

        #region Event Handlers

        private void OnEntitlementStateChanged()
        {
            // Entitlement events are raised from code outside this window, so the refresh is
            // queued onto the window's dispatcher thread before any control is touched.
            // TryEnqueue's result is ignored.
            DispatcherQueue.TryEnqueue(() =>
            {
                ApplyEntitlementState();
            });
        }

        /// <summary>
        /// Public so other code can sync the switches after changing the stored settings. The work
        /// is queued on the dispatcher, so it can be called from any thread.
        /// </summary>
        public void RefreshExportSwitchesFromSettings()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Suppression keeps these assignments from running the Toggled handlers, which
                // would write settings and start services again.
                _suppressHandlers = true;
                try
                {
                    RtssSwitch.IsOn = AppSettings.RtssOsdEnabled;
                    RtssOverlayEditorSwitch.IsOn = AppSettings.RtssOverlayEditorExportEnabled;
                    Aida64ImportValuesSwitch.IsOn = AppSettings.Aida64ImportValuesExportEnabled;
                }
                finally
                {
                    _suppressHandlers = false;
                }
            });
        }

        /// <summary>
        /// Example: the user turns the switch on while UnifiedApiEnabled is false, and the dialog
        /// opens. On Cancel the switch is silently reset to off and RtssOsdEnabled is not written.
        /// On Enable the API is turned on and the setting is saved as true.
        /// </summary>
        private async void RtssSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _suppressHandlers)
            {
                return;
            }

            // Turning a switch off never prompts; only the on direction needs the API.
            if (RtssSwitch.IsOn
                && !(await EnsureUnifiedApiEnabledForExportAsync()))
            {
                SetSwitchSilently(RtssSwitch, false);
                return;
            }

            // Reached when turning off, or when turning on once the API is confirmed; the value
            // written matches the switch.
            AppSettings.RtssOsdEnabled = RtssSwitch.IsOn;
            ApplyRtssSettings();
        }

        private async void RtssOverlayEditorSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _suppressHandlers)
            {
                return;
            }

            if (RtssOverlayEditorSwitch.IsOn
                && !(await EnsureUnifiedApiEnabledForExportAsync()))
            {
                SetSwitchSilently(RtssOverlayEditorSwitch, false);
                return;
            }

            AppSettings.RtssOverlayEditorExportEnabled = RtssOverlayEditorSwitch.IsOn;
            // Same pattern as RtssSwitch_Toggled, but this switch starts the snapshot poller
            // instead of the OSD monitor.
            ApplyExternalDisplayExportSettings();
        }

        private async void Aida64ImportValuesSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _suppressHandlers)
            {
                return;
            }

            if (Aida64ImportValuesSwitch.IsOn
                && !(await EnsureUnifiedApiEnabledForExportAsync()))
            {
                SetSwitchSilently(Aida64ImportValuesSwitch, false);
                return;
            }

            // Writes only the AIDA64 setting, then shares the poller start with the overlay editor
            // switch.
            AppSettings.Aida64ImportValuesExportEnabled = Aida64ImportValuesSwitch.IsOn;
            ApplyExternalDisplayExportSettings();
        }

        private async Task<bool> EnsureUnifiedApiEnabledForExportAsync()
        {
            // Returns at once without a dialog when the API is already enabled, so the prompt
            // appears only while it is off.
            if (AppSettings.UnifiedApiEnabled)
            {
                return true;
            }

            // ContentDialog needs XamlRoot set to this window's content so it shows over this
            // window.
            var dialog = new ContentDialog
            {
                Title = GetLocalizedOrDefault(
                    "ExternalDisplaySettingsWindow.DataApiRequiredDialog.Title",
                    "Enable Data API"),
                Content = GetLocalizedOrDefault(
                    "ExternalDisplaySettingsWindow.DataApiRequiredDialog.Content",
                    "This export requires Unified Standard Data API. Enable it now?"),
                PrimaryButtonText = GetLocalizedOrDefault(
                    "ExternalDisplaySettingsWindow.DataApiRequiredDialog.PrimaryButton",
                    "Enable"),
                CloseButtonText = Localizer.Translate("Common.Cancel"),
                XamlRoot = Content.XamlRoot
            };

            var result = await DialogGate.ShowConfirmAsync(dialog, -1);
            // Any result other than Primary (Cancel or a dismissal) counts as a refusal, and the
            // caller resets its switch.
            if (result != ContentDialogResult.Primary)
            {
                return false;
            }

            // The setting is saved before ApplyUnifiedApiSettings, which then applies the new
            // configuration.
            AppSettings.UnifiedApiEnabled = true;
            ApplyUnifiedApiSettings();
            Services.Logger.Log("[ExternalDisplaySettingsWindow] Unified Standard Data API enabled from export prompt");
            return true;
        }

        private void SetSwitchSilently(ToggleSwitch toggleSwitch, bool isOn)
        {
            // Setting IsOn here raises Toggled again. The flag makes that call return early, so
            // the reset neither writes settings nor reopens the dialog.
            _suppressHandlers = true;
            try
            {
                toggleSwitch.IsOn = isOn;
            }
            finally
            {
                _suppressHandlers = false;
            }
        }

        private static string GetLocalizedOrDefault(string key, string fallback)
        {
            string text = Localizer.Translate(key);
            // Treats a blank result, or one equal to the key itself, as missing. Example: if
            // Translate returns "ExternalDisplaySettingsWindow.DataApiRequiredDialog.Title"
            // unchanged, the title shows "Enable Data API".
            if (!string.IsNullOrWhiteSpace(text)
                && !string.Equals(text, key, StringComparison.Ordinal))
            {
                return text;
            }

            return fallback;
        }

        private async void OpenGuideButton_Click(object sender, RoutedEventArgs e)
        {
            string guideRelativePath = Localizer.IsFallbackLanguageActive()
                ? ChineseGuideRelativePath
                : GuideRelativePath;
            // Combined with the app's base directory, so the guide is looked up next to the
            // installed binaries and not in the working directory.
            string guidePath = Path.Combine(
                AppContext.BaseDirectory,
                guideRelativePath);

            // When the file is missing, the dialog text is formatted with the full path that was
            // checked.
            if (!File.Exists(guidePath))
            {
                await ShowOpenFailedDialogAsync(
                    string.Format(
                        Localizer.Translate("ExternalDisplaySettingsWindow.OpenFailedDialog.GuideMissingContent"),
                        guidePath));
                return;
            }

            try
            {
                // UseShellExecute makes the shell open the markdown file with its registered
                // application. A launch failure goes to the same dialog, formatted with the
                // exception message.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = guidePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                await ShowOpenFailedDialogAsync(
                    string.Format(
                        Localizer.Translate("ExternalDisplaySettingsWindow.OpenFailedDialog.ExceptionContent"),
                        ex.Message));
            }
        }

        private async Task ShowOpenFailedDialogAsync(string content)
        {
            var dialog = new ContentDialog
            {
                Title = Localizer.Translate("ExternalDisplaySettingsWindow.OpenFailedDialog.Title"),
                Content = content,
                CloseButtonText = Localizer.Translate("Common.OK"),
                XamlRoot = Content.XamlRoot
            };

            // Only a close button is set, so the result is ignored.
            await DialogGate.ShowConfirmAsync(dialog, -1);
        }

        private void BuyVipButton_Click(object sender, RoutedEventArgs e)
        {
            App.Current.OpenPurchaseDefault();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, WindowEventArgs args)
        {
            // Removes this handler first, so later cleanup cannot run it a second time.
            Closed -= Window_Closed;

            // The state manager is nulled after Release, so its later ?. calls do nothing.
            _windowStateManager?.Release();
            _windowStateManager = null;
            SizeChanged -= ExternalDisplaySettingsWindow_SizeChanged;
            Activated -= ExternalDisplaySettingsWindow_Activated;
            _themeHelper.Dispose();
            _minSizeGuard?.Dispose();
            _minSizeGuard = null;

            // Both entitlement events would otherwise keep this window reachable and keep queueing
            // refreshes to a closed window.
            AuthService.VipStateChanged -= OnEntitlementStateChanged;
            _addonEntitlement.StateChanged -= OnEntitlementStateChanged;

            // Detached last, after every subscription and helper owned by the window has been
            // released.
            WindowDetacher.Detach(this);
        }

        #endregion

        #region Utilities

        private void InitializeMinSizeGuard()
        {
            // 600 and 560 are the fixed minimum size; the callback below returns the same pair.
            _minSizeGuard = new WindowMinSizeTracker(
                "ExternalDisplaySettingsWindow",
                _windowHandle,
                GetDynamicMinWindowSizeLogical,
                600,
                560);
        }

        /// <summary>
        /// The name marks the values as logical units; the same pair is returned on every call.
        /// </summary>
        private (double width, double height) GetDynamicMinWindowSizeLogical()
        {
            return (
                600,
                560);
        }

        #endregion
    }
}
