/*
 * Hosts a single window for editing low-battery voice alerts, either as the global rule or as a
 * per-device override kept in VoiceRuleStore. The scope list is built from the main window's
 * device list. Picking an entry sets _deviceId and _isDeviceOverrideScope, and LoadSettings then
 * copies the matching stored rule into _currentRule and rebuilds the threshold and voice panels.
 * Every edit changes _currentRule and goes through SaveCurrentRule, which does nothing while
 * _isLoadingUi is set or while a device scope inherits the global rule. Limits on thresholds,
 * voice packs and play modes depend on AuthService.IsVip, and window size, position, theme and
 * minimum size are set up in the constructor and released in the Closed handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Controls;
using App.Interop;
using App.Taskbar;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization2;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Windows.UI;
using WinRT.Interop;

namespace EasyBluetooth.Views;

public partial class VoiceSettingsWindow : Window
{
    /// <summary>
    /// Holds the one open instance. OpenOrActivate reuses it, and the detach callback clears it.
    /// </summary>
    private static VoiceSettingsWindow? _singletonWindow;

    /// <summary>
    /// Set by LoadSettings to a clone of a stored rule or to a fresh default rule. Edit handlers
    /// change it and then call SaveCurrentRule to send it to the store.
    /// </summary>
    private VoiceRuleModel? _currentRule;
    /// <summary>
    /// Trimmed id of the device being edited. Null stands for the global scope.
    /// </summary>
    private string? _deviceId;
    private string? _deviceDisplayName;
    /// <summary>
    /// Id to select each time the scope list is rebuilt. Null or an id that is not in the list
    /// selects the global entry.
    /// </summary>
    private string? _pendingSelectDeviceId;
    /// <summary>
    /// True when a device entry, not the global entry, is selected.
    /// </summary>
    private bool _isDeviceOverrideScope;
    /// <summary>
    /// In device scope, tells whether the device has its own stored rule. In global scope
    /// LoadSettings sets it to true, so the editor stays enabled and SaveCurrentRule is not
    /// blocked.
    /// </summary>
    private bool _isDeviceOverrideEnabled;
    /// <summary>
    /// Set for the whole of LoadSettings. Checked and ValueChanged events raised by its own control
    /// updates see it and return without writing back or saving.
    /// </summary>
    private bool _isLoadingUi;
    /// <summary>
    /// Raised by one on each RefreshThresholdsUI. Each handler keeps the value from its own build
    /// and ignores events once a newer build has replaced its controls.
    /// </summary>
    private int _thresholdsUiGeneration;

    private AppWindow? _appWindow;
    private WindowStateManager? _windowStateManager;
    private readonly IntPtr _windowHandle;
    private WindowMinSizeTracker? _minSizeGuard;
    private readonly WindowThemeHost _themeHelper;
    /// <summary>
    /// Makes the activation-time localization pass run only once per window.
    /// </summary>
    private bool _localizedOnActivation;

    /// <summary>
    /// One row of the scope list. A null or whitespace DeviceId marks the global entry.
    /// </summary>
    private sealed class VoiceScopeItem
    {
        public string? DeviceId { get; init; }
        public bool IsGlobal => string.IsNullOrWhiteSpace(DeviceId);
        public string DisplayName { get; init; } = string.Empty;
    }
    
    /// <summary>
    /// Creates the window if none exists, otherwise redirects the existing one to the requested
    /// scope, and activates it in both cases. Whitespace ids become null, which means the global
    /// scope.
    /// </summary>
    public static void OpenOrActivate(string? deviceId = null, string? deviceDisplayName = null)
    {
        var normalizedDeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();

        if (_singletonWindow == null)
        {
            _singletonWindow = new VoiceSettingsWindow(normalizedDeviceId, deviceDisplayName);
            // The callback clears the static field only if it still points at the window being
            // detached, so a newer instance is never dropped by an older one.
            WindowDetacher.Attach(_singletonWindow, (window, _) =>
            {
                if (ReferenceEquals(_singletonWindow, window))
                {
                    _singletonWindow = null;
                }
            });
        }
        else
        {
            // Only reselects an entry in the list. The settings reload comes from the
            // selection-changed handler when the selected item actually changes.
            _singletonWindow.NavigateToScope(normalizedDeviceId, deviceDisplayName);
        }
        _singletonWindow.Activate();
    }

    public VoiceSettingsWindow() : this(null, null)
    {
    }

    private readonly List<VoiceScopeItem> _scopeItems = new();

    /// <summary>
    /// _pendingSelectDeviceId is set before LoadScopeItems runs, so the list first opens on the
    /// requested device, or on the global entry when no id is given.
    /// </summary>
    public VoiceSettingsWindow(string? deviceId, string? deviceDisplayName)
    {
        _deviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();
        _deviceDisplayName = deviceDisplayName;
        _isDeviceOverrideScope = !string.IsNullOrWhiteSpace(_deviceId);
        _pendingSelectDeviceId = _deviceId;

        InitializeComponent();
        Localizer.LocalizeObject(this);
        // Localization runs now, again on first activation and once more from the dispatcher queue
        // below, so the texts are refreshed at several points after construction.
        Activated += VoiceSettingsWindow_ActivatedForLocalization;

        if (Content is UIElement rootElement)
        {
            // Passing true for handledEventsToo lets the handler see presses that child controls
            // already marked as handled.
            rootElement.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(RootGrid_PointerPressed), true);
        }
        
        _windowHandle = WindowNative.GetWindowHandle(this);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_windowHandle);
        _appWindow = AppWindow.GetFromWindowId(windowId);

        // The theme host calls ApplyThemeVisuals with the active skin and gets the root element
        // through the lambda, so it always uses the current Content.
        _themeHelper = new WindowThemeHost(
            this,
            _appWindow,
            () => Content as FrameworkElement,
            ApplyThemeVisuals,
            AppTitleBar);
        _themeHelper.Attach();

        // Must run before RestoreWindowState, which clamps the restored size through
        // _minSizeGuard. If the order is swapped, the clamp is skipped because the field is still
        // null.
        InitializeMinSizeGuard();
        RestoreWindowState();

        // Binds size and position tracking, which writes the values back into AppSettings through
        // the four setters for the next restore.
        _windowStateManager = WindowStateBinder.Bind(
            this,
            "VoiceSettingsWindow",
            w => AppSettings.VoiceSettingsWindowWidth = w,
            h => AppSettings.VoiceSettingsWindowHeight = h,
            x => AppSettings.VoiceSettingsWindowX = x,
            y => AppSettings.VoiceSettingsWindowY = y);

        // LoadSettings is called directly after the list selection, so the editor is filled
        // whether or not the selection raised SelectionChanged.
        LoadScopeItems();
        LoadSettings();
        ApplyLocalizedStaticTexts();
        UpdateVipLimitHints();
        // Queued on the dispatcher, so it runs after the constructor returns and repeats
        // localization once the window content exists.
        DispatcherQueue.TryEnqueue(() =>
        {
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();
        });

        // These handlers on shared, static or singleton event sources are removed in
        // VoiceSettingsWindow_Closed. While subscribed, the sources keep this window reachable.
        VoicePlayer.PlaybackStateChanged += OnPlaybackStateChanged;
        VoiceRuleStore.Instance.BaseThresholdChanged += OnBaseThresholdChanged;

        Closed += VoiceSettingsWindow_Closed;

        WindowContentRegistrar.Register(this, ("root", Content));
        SizeChanged += VoiceSettingsWindow_SizeChanged;
    }

    /// <summary>
    /// Returns the translated text for a resource key.
    /// </summary>
    private static string L(string key) => Localizer.Translate(key);

    /// <summary>
    /// Formats the translated pattern with string.Format. A pattern that refers to more arguments
    /// than are passed throws FormatException.
    /// </summary>
    private static string LF(string key, params object[] args) => string.Format(L(key), args);

    /// <summary>
    /// Changes the target scope of an open window. The selection in the rebuilt list drives the
    /// reload of settings.
    /// </summary>
    public void NavigateToScope(string? deviceId, string? deviceDisplayName)
    {
        _pendingSelectDeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();
        _deviceDisplayName = deviceDisplayName;
        LoadScopeItems();
        ApplyLocalizedStaticTexts();
    }

    /// <summary>
    /// Dark skins paint the cards with the fallback brush. Other skins clear the local value so the
    /// style's own background shows again.
    /// </summary>
    private void ApplyThemeVisuals(ThemeService.ThemeSkin displaySkin)
    {
        RootGrid.Background = WindowThemeHost.GetFallbackBrush();
        bool isTransparentSkin = WindowThemeHost.IsDarkSkin(displaySkin);
        ApplyCardBackgroundOverride("VoiceSettingsCardStyle", isTransparentSkin);
        ApplyCardBackgroundOverride("VoiceSettingsInsetCardStyle", isTransparentSkin);
    }

    /// <summary>
    /// Looks up the style in the root element's resources. It returns without change if the content
    /// is not a FrameworkElement or the key is missing or not a Style.
    /// </summary>
    private void ApplyCardBackgroundOverride(string styleKey, bool transparent)
    {
        if (Content is not FrameworkElement root)
        {
            return;
        }

        if (!root.Resources.TryGetValue(styleKey, out var styleObj) || styleObj is not Style targetStyle)
        {
            return;
        }

        ApplyCardBackgroundRecursive(root, targetStyle, transparent);
    }

    /// <summary>
    /// Walks the whole visual tree depth first. A Border is matched by reference to the exact Style
    /// instance, so borders with another or a derived style are left alone.
    /// </summary>
    private static void ApplyCardBackgroundRecursive(DependencyObject node, Style targetStyle, bool transparent)
    {
        if (node is Border border && ReferenceEquals(border.Style, targetStyle))
        {
            if (transparent)
            {
                border.Background = WindowThemeHost.GetFallbackBrush();
            }
            else
            {
                // ClearValue drops the local background, so the value from the style, or the
                // default, applies again.
                border.ClearValue(Border.BackgroundProperty);
            }
        }

        int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, i);
            ApplyCardBackgroundRecursive(child, targetStyle, transparent);
        }
    }

    /// <summary>
    /// Rebuilds the scope list with the global entry first, then one entry per device id. Duplicate
    /// ids are merged case-insensitively, keeping the first, and entries are sorted by display
    /// name. For example, devices "AA", "aa" and "BB" give two device rows.
    /// </summary>
    private void LoadScopeItems()
    {
        _scopeItems.Clear();
        _scopeItems.Add(new VoiceScopeItem
        {
            DeviceId = null,
            DisplayName = $"🌐 {L("VoiceSettingsWindow.GlobalSettings")}"
        });

        try
        {
            // If the main window is not a MainWindow2 or has no view model, only the global entry
            // is listed.
            if (App.MainWindow is MainWindow2 { ViewModel: not null } mainWindow)
            {
                var devices = mainWindow.ViewModel.Devices
                    .Where(d => !string.IsNullOrWhiteSpace(d.DeviceId))
                    .Where(d => !DeviceIdentity.IsSyntheticAlias(d.DeviceId))
                    .GroupBy(d => d.DeviceId, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderBy(d => d.DisplayName, StringComparer.CurrentCultureIgnoreCase);

                foreach (var device in devices)
                {
                    _scopeItems.Add(new VoiceScopeItem
                    {
                        DeviceId = device.DeviceId,
                        DisplayName = string.IsNullOrWhiteSpace(device.DisplayName)
                            ? (device.DeviceId ?? "-")
                            : device.DisplayName
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading devices is logged. The list still gets the global entry
            // and a selection.
            Logger.Log($"[VoiceSettings] 加载设备作用域列表失败: {ex.Message}");
        }

        // Clearing ItemsSource first makes the ListView rebind, because the same List instance is
        // reused and raises no change events.
        ScopeListView.ItemsSource = null;
        ScopeListView.ItemsSource = _scopeItems;
        SelectScopeInList(_pendingSelectDeviceId);
    }

    /// <summary>
    /// Matches device ids case-insensitively. An id that is not in the list falls back to the
    /// global entry, so some item is always selected when the list is not empty.
    /// </summary>
    private void SelectScopeInList(string? deviceId)
    {
        VoiceScopeItem? item = string.IsNullOrWhiteSpace(deviceId)
            ? _scopeItems.FirstOrDefault(i => i.IsGlobal)
            : _scopeItems.FirstOrDefault(i => string.Equals(i.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));

        if (item == null)
        {
            item = _scopeItems.FirstOrDefault(i => i.IsGlobal);
        }

        if (item != null)
        {
            ScopeListView.SelectedItem = item;
        }
    }

    /// <summary>
    /// Asks the minimum-size tracker to recompute after each resize. The tracker is null once the
    /// window has closed.
    /// </summary>
    private void VoiceSettingsWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
    {
        _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");
    }

    /// <summary>
    /// Runs on every activation except deactivation. The notification hint is refreshed each time,
    /// but localization only runs the first time.
    /// </summary>
    private void VoiceSettingsWindow_ActivatedForLocalization(object sender, WindowActivatedEventArgs e)
    {
        if (e.WindowActivationState == WindowActivationState.Deactivated)
        {
            return;
        }

        // Shown only while AppSettings.UseToastNotification is on. It is read on each activation
        // because the setting can change while the window stays open.
        WindowsNotificationActiveHint.Visibility = AppSettings.UseToastNotification ? Visibility.Visible : Visibility.Collapsed;

        if (_localizedOnActivation)
        {
            return;
        }

        _localizedOnActivation = true;
        Localizer.LocalizeObject(this);
        ApplyLocalizedStaticTexts();
        Logger.Log($"[I18N-DIAG] VoiceSettingsWindow localized on first Activated, lang={Localizer.CurrentLanguage}, pref={AppSettings.UiLanguagePreference}");
    }

    /// <summary>
    /// Rewrites every static label from translation keys and then the scope title. It is called
    /// after each scope change, because the title depends on the current scope.
    /// </summary>
    private void ApplyLocalizedStaticTexts()
    {
        string title = L("VoiceSettingsWindow.Title");
        WindowTitleText.Text = title;
        Title = title;

        ScopeHeaderText.Text = title;

        InheritGlobalRadio.Content = L("VoiceSettingsWindow.InheritGlobalRadio.Content");
        DeviceOverrideRadio.Content = L("VoiceSettingsWindow.DeviceOverrideRadio.Content");
        RestoreInheritanceButton.Content = L("VoiceSettingsWindow.RestoreInheritanceButton.Content");
        InheritHintText.Text = L("VoiceSettingsWindow.InheritHintText.Text");

        VoiceModeHeaderText.Text = L("VoiceSettingsWindow.VoiceModeHeaderText.Text");
        SystemSoundRadio.Content = L("VoiceSettingsWindow.SystemSoundRadio.Content");
        CustomVoiceRadio.Content = L("VoiceSettingsWindow.CustomVoiceRadio.Content");
        WindowsNotificationActiveHint.Text = L("VoiceSettingsWindow.WindowsNotificationActiveHint.Text");

        ThresholdHeaderText.Text = L("VoiceSettingsWindow.ThresholdHeaderText.Text");
        ThresholdDescriptionRun.Text = L("VoiceSettingsWindow.ThresholdDescriptionRun.Text");
        AddThresholdButton.Content = L("VoiceSettingsWindow.AddThresholdButton.Content");
        ResetThresholdsButton.Content = L("VoiceSettingsWindow.ResetThresholdsButton.Content");

        VoiceFilesHeaderText.Text = L("VoiceSettingsWindow.VoiceFilesHeaderText.Text");
        VoiceFormatsRun.Text = L("VoiceSettingsWindow.VoiceFormatsRun.Text");
        AddVoiceButton.Content = L("VoiceSettingsWindow.AddVoiceButton.Content");
        NoVoiceText.Text = L("VoiceSettingsWindow.NoVoiceText.Text");

        PlayModeHeaderText.Text = L("VoiceSettingsWindow.PlayModeHeaderText.Text");
        SingleModeRadio.Content = L("VoiceSettingsWindow.SingleModeRadio.Content");
        RotateModeRadio.Content = L("VoiceSettingsWindow.RotateModeRadio.Content");
        RandomModeRadio.Content = L("VoiceSettingsWindow.RandomModeRadio.Content");

        CloseActionButton.Content = L("VoiceSettingsWindow.CloseActionButton.Content");

        UpdateCurrentScopeTitle();
    }

    /// <summary>
    /// The global scope shows the translated global label. A device scope shows the display name,
    /// or the id, or "-" when both are empty.
    /// </summary>
    private void UpdateCurrentScopeTitle()
    {
        if (!_isDeviceOverrideScope)
        {
            CurrentScopeTitleText.Text = $"🌐 {L("VoiceSettingsWindow.GlobalSettings")}";
            return;
        }

        string deviceName = !string.IsNullOrWhiteSpace(_deviceDisplayName)
            ? _deviceDisplayName!
            : (_deviceId ?? "-");
        CurrentScopeTitleText.Text = deviceName;
    }

    /// <summary>
    /// Playback events can arrive off the UI thread, so the update is queued on the dispatcher. No
    /// file name is passed, so every preview or pause button follows the new state.
    /// </summary>
    private void OnPlaybackStateChanged(bool isPlaying)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdatePreviewButtonText(isPlaying);
        });
    }

    /// <summary>
    /// 基础阈值变更时的回调（从设置界面同步）
    /// </summary>
    private void OnBaseThresholdChanged(int newThreshold)
    {
        // Applies only in global scope, because only there does the first threshold mirror
        // AppSettings.LowBatteryThreshold. In device scope the value is ignored.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!_isDeviceOverrideScope && _currentRule != null && _currentRule.Thresholds.Length > 0)
            {
                _currentRule.Thresholds[0] = newThreshold;
                // Only the in-memory rule and the panel change here. Nothing is saved from this
                // callback.
                RefreshThresholdsUI();
                Logger.Log($"[VoiceSettings] 从设置界面同步基础阈值: {newThreshold}%");
            }
        });
    }

    /// <summary>
    /// Builds the hint texts from the current VIP state. VIP users get the VIP hint with limits of
    /// 5 custom thresholds and 10 voice packs, and other users get the free hints.
    /// </summary>
    private void UpdateVipLimitHints()
    {
        bool isVip = AuthService.IsVip;
        int customThresholdLimit = isVip ? 5 : 0;
        ThresholdLimitHint.Text = isVip
            ? LF("VoiceSettingsWindow.ThresholdLimitHint.Vip", customThresholdLimit)
            : LF("VoiceSettingsWindow.ThresholdLimitHint.Free", 5);

        int voicePackLimit = isVip ? 10 : 1;
        VoiceLimitHint.Text = isVip
            ? LF("VoiceSettingsWindow.VoiceLimitHint.Vip", voicePackLimit)
            : LF("VoiceSettingsWindow.VoiceLimitHint.Free", voicePackLimit, 10);

        VoiceSizeDurationHint.Text = isVip
            ? L("VoiceSettingsWindow.VoiceSizeDurationHint.Vip")
            : L("VoiceSettingsWindow.VoiceSizeDurationHint.Free");
    }

    /// <summary>
    /// Chooses _currentRule for the current scope and pushes it into the controls. _isLoadingUi
    /// stays set until the finally block, so the programmatic Checked and ValueChanged events
    /// raised here never save.
    /// </summary>
    private void LoadSettings()
    {
        _isLoadingUi = true;
        try
        {
            var globalRule = VoiceRuleStore.Instance.FindRule(null, EventType.BatteryLow);
            var deviceRule = _isDeviceOverrideScope
                ? VoiceRuleStore.Instance.FindRule(_deviceId, EventType.BatteryLow)
                : null;

            if (!_isDeviceOverrideScope)
            {
                _isDeviceOverrideEnabled = true;
                // Global scope works on a priority 0 copy of the stored global rule, or on a
                // default rule if none is stored.
                _currentRule = CloneRule(globalRule, null, 0) ?? VoiceRuleModel.CreateDefaultLowBatteryRule();
            }
            else if (deviceRule != null)
            {
                _isDeviceOverrideEnabled = true;
                // A device with its own rule edits a priority 1 copy of that rule.
                _currentRule = CloneRule(deviceRule, _deviceId, 1);
            }
            else
            {
                // A device without its own rule shows a copy of the global rule, or of the
                // default, for read-only display. _isDeviceOverrideEnabled is false, so
                // SaveCurrentRule never stores it.
                _isDeviceOverrideEnabled = false;
                _currentRule = CloneRule(globalRule, _deviceId, 1)
                    ?? CloneRule(VoiceRuleModel.CreateDefaultLowBatteryRule(), _deviceId, 1)
                    ?? VoiceRuleModel.CreateDefaultLowBatteryRule();
            }

            if (_currentRule == null)
            {
                return;
            }

            // In global scope the first threshold is always replaced by
            // AppSettings.LowBatteryThreshold. For example, a stored rule [25, 10] with the
            // setting at 20 shows [20, 10]. An empty array becomes [20].
            if (!_isDeviceOverrideScope)
            {
                if (_currentRule.Thresholds.Length == 0)
                {
                    _currentRule.Thresholds = new[] { AppSettings.LowBatteryThreshold };
                }
                else
                {
                    _currentRule.Thresholds[0] = AppSettings.LowBatteryThreshold;
                }
            }

            if (_currentRule.Enabled)
            {
                CustomVoiceRadio.IsChecked = true;
                CustomVoicePanel.Visibility = Visibility.Visible;
            }
            else
            {
                SystemSoundRadio.IsChecked = true;
                CustomVoicePanel.Visibility = Visibility.Collapsed;
            }

            // The inherit and override radios appear only in device scope. The hint and the
            // restore button show whichever of the two states is active.
            SourceModePanel.Visibility = _isDeviceOverrideScope ? Visibility.Visible : Visibility.Collapsed;
            InheritHintText.Visibility = (_isDeviceOverrideScope && !_isDeviceOverrideEnabled)
                ? Visibility.Visible
                : Visibility.Collapsed;
            RestoreInheritanceButton.Visibility = (_isDeviceOverrideScope && _isDeviceOverrideEnabled)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // While a device inherits, the editor is dimmed to 0.72 opacity and ignores pointer
            // input, but it still shows the inherited values.
            bool canEditSettings = !_isDeviceOverrideScope || _isDeviceOverrideEnabled;
            EditorPanel.IsHitTestVisible = canEditSettings;
            EditorPanel.Opacity = canEditSettings ? 1 : 0.72;

            if (_isDeviceOverrideScope)
            {
                InheritGlobalRadio.IsChecked = !_isDeviceOverrideEnabled;
                DeviceOverrideRadio.IsChecked = _isDeviceOverrideEnabled;
            }

            UpdateCurrentScopeTitle();
            RefreshThresholdsUI();
            RefreshVoicesUI();
            UpdatePlayModeUI();

            Logger.Log($"[VoiceSettings] 加载设置完成, scope={(_isDeviceOverrideScope ? _deviceId : "global")}, override={_isDeviceOverrideEnabled}, 阈值数量={_currentRule.Thresholds.Length}, 语音数量={_currentRule.VoicePackIds.Length}");
        }
        finally
        {
            _isLoadingUi = false;
        }
    }

    /// <summary>
    /// Copies the threshold and voice arrays, so edits to the copy leave the source's arrays alone.
    /// Callers pass priority 0 for the global rule and 1 for device rules, and a null source gives
    /// null.
    /// </summary>
    private static VoiceRuleModel? CloneRule(VoiceRuleModel? source, string? deviceId, int priority)
    {
        if (source == null)
        {
            return null;
        }

        return new VoiceRuleModel
        {
            DeviceId = deviceId,
            EventType = source.EventType,
            Thresholds = (int[])source.Thresholds.Clone(),
            VoicePackIds = (string[])source.VoicePackIds.Clone(),
            Priority = priority,
            Enabled = source.Enabled,
            PlayMode = source.PlayMode,
            CurrentIndex = source.CurrentIndex
        };
    }

    /// <summary>
    /// Seeds a new device rule from the stored global rule, or from the default rule if there is
    /// none, and tags it with this device id at priority 1.
    /// </summary>
    private VoiceRuleModel BuildDeviceRuleFromGlobal()
    {
        var globalRule = VoiceRuleStore.Instance.FindRule(null, EventType.BatteryLow) ?? VoiceRuleModel.CreateDefaultLowBatteryRule();
        return CloneRule(globalRule, _deviceId, 1) ?? VoiceRuleModel.CreateDefaultLowBatteryRule();
    }

    /// <summary>
    /// Copies the chosen entry into the scope fields and reloads. A selection cleared to null is
    /// ignored, so the previous scope stays loaded.
    /// </summary>
    private void ScopeListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ScopeListView.SelectedItem is not VoiceScopeItem selected)
        {
            return;
        }

        _pendingSelectDeviceId = selected.DeviceId;
        _deviceId = selected.DeviceId;
        // The display name is kept only for device entries and feeds UpdateCurrentScopeTitle.
        _deviceDisplayName = selected.IsGlobal ? null : selected.DisplayName;
        _isDeviceOverrideScope = !selected.IsGlobal;

        LoadSettings();
        ApplyLocalizedStaticTexts();
    }

    /// <summary>
    /// A press outside any interactive control moves focus to the root element, so a control being
    /// edited, such as a NumberBox, loses focus.
    /// </summary>
    private void RootGrid_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not UIElement rootElement)
        {
            return;
        }

        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        if (IsInteractiveControlTarget(source))
        {
            return;
        }

        rootElement.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// True if the pressed element is, or sits inside, any of the listed control types.
    /// </summary>
    private static bool IsInteractiveControlTarget(DependencyObject source)
    {
        return HasAncestorOfType<NumberBox>(source)
            || HasAncestorOfType<TextBox>(source)
            || HasAncestorOfType<PasswordBox>(source)
            || HasAncestorOfType<ComboBox>(source)
            || HasAncestorOfType<ToggleSwitch>(source)
            || HasAncestorOfType<Slider>(source)
            || HasAncestorOfType<RadioButton>(source)
            || HasAncestorOfType<CheckBox>(source)
            || HasAncestorOfType<Button>(source)
            || HasAncestorOfType<HyperlinkButton>(source)
            || HasAncestorOfType<ListViewItem>(source);
    }

    /// <summary>
    /// Climbs the visual tree through GetParent until it finds a T or reaches the top, where
    /// GetParent returns null.
    /// </summary>
    private static bool HasAncestorOfType<T>(DependencyObject source) where T : DependencyObject
    {
        while (source != null)
        {
            if (source is T)
            {
                return true;
            }

            source = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    /// <summary>
    /// Deletes the device's own rule, so the device falls back to the global one, and reloads in
    /// inherit mode. It does nothing while loading or outside device scope, so the programmatic
    /// check in LoadSettings cannot delete anything.
    /// </summary>
    private void InheritGlobalRadio_Checked(object sender, RoutedEventArgs e)
    {
        Logger.Log($"[VoiceSettings] 点击继承全局设置, isLoading={_isLoadingUi}, isDeviceScope={_isDeviceOverrideScope}, deviceId={_deviceId ?? "<null>"}");
        if (_isLoadingUi || !_isDeviceOverrideScope || string.IsNullOrWhiteSpace(_deviceId))
        {
            return;
        }

        VoiceRuleStore.Instance.RemoveRule(_deviceId, EventType.BatteryLow);
        _isDeviceOverrideEnabled = false;
        LoadSettings();
    }

    /// <summary>
    /// Creates a device rule copied from the global rule only if none exists yet. An existing
    /// override is kept as it is, and the editor is reloaded in override mode.
    /// </summary>
    private void DeviceOverrideRadio_Checked(object sender, RoutedEventArgs e)
    {
        Logger.Log($"[VoiceSettings] 点击使用设备单独设置, isLoading={_isLoadingUi}, isDeviceScope={_isDeviceOverrideScope}, deviceId={_deviceId ?? "<null>"}");
        if (_isLoadingUi || !_isDeviceOverrideScope || string.IsNullOrWhiteSpace(_deviceId))
        {
            return;
        }

        var existingDeviceRule = VoiceRuleStore.Instance.FindRule(_deviceId, EventType.BatteryLow);
        if (existingDeviceRule == null)
        {
            var deviceRule = BuildDeviceRuleFromGlobal();
            VoiceRuleStore.Instance.AddRule(deviceRule);
            Logger.Log($"[VoiceSettings] 已为设备创建独立规则: {_deviceId}");
        }

        _isDeviceOverrideEnabled = true;
        LoadSettings();
    }

    /// <summary>
    /// Has the same effect as choosing the inherit radio. It is only reachable in device scope with
    /// an override, because LoadSettings hides the button otherwise.
    /// </summary>
    private void RestoreInheritanceButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isDeviceOverrideScope || string.IsNullOrWhiteSpace(_deviceId))
        {
            return;
        }

        VoiceRuleStore.Instance.RemoveRule(_deviceId, EventType.BatteryLow);
        _isDeviceOverrideEnabled = false;
        LoadSettings();
    }

    /// <summary>
    /// Rebuilds the threshold editor from _currentRule.Thresholds. Index 0 is the base threshold:
    /// it gets a label and a note and cannot be deleted. Every other index gets a delete button.
    /// </summary>
    private void RefreshThresholdsUI()
    {
        // Moving to a new generation first means handlers of the controls about to be cleared will
        // reject any late events.
        _thresholdsUiGeneration++;
        int uiGeneration = _thresholdsUiGeneration;

        ThresholdsPanel.Children.Clear();
        
        if (_currentRule == null || _currentRule.Thresholds.Length == 0)
        {
            ThresholdsPanel.Children.Add(new TextBlock
            {
                Text = L("VoiceSettingsWindow.NoThresholdsText.Text"),
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                FontSize = 12
            });
            return;
        }
        
        for (int i = 0; i < _currentRule.Thresholds.Length; i++)
        {
            var index = i;
            var threshold = _currentRule.Thresholds[i];
            bool isBaseThreshold = (i == 0);

            var itemPanel = new StackPanel { Spacing = 8 };
            
            if (isBaseThreshold)
            {
                var baseLabel = new TextBlock
                {
                    Text = L("VoiceSettingsWindow.BaseThresholdText.Text"),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13,
                    Foreground = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
                };
                itemPanel.Children.Add(baseLabel);
            }
            
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            
            var numberBox = new NumberBox
            {
                Value = threshold,
                Minimum = 1,
                Maximum = 100,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                Width = 100,
                Tag = index
            };
            
            // Writes the edited value into the array slot named by the box's Tag and saves. The
            // checks below drop events raised while loading, by stale controls, or for indexes
            // that no longer exist.
            numberBox.ValueChanged += (s, e) =>
            {
                if (_isLoadingUi || _currentRule == null)
                {
                    return;
                }

                if (uiGeneration != _thresholdsUiGeneration)
                {
                    return;
                }

                if (s.Tag is not int itemIndex)
                {
                    return;
                }

                if (itemIndex < 0 || itemIndex >= _currentRule.Thresholds.Length)
                {
                    Logger.Warn($"[VoiceSettings] 忽略失效阈值变更事件: index={itemIndex}, count={_currentRule.Thresholds.Length}, generation={uiGeneration}");
                    return;
                }

                // NaN is the NumberBox value when its text is cleared. The stored threshold is
                // left as it was.
                if (double.IsNaN(e.NewValue))
                {
                    return;
                }

                // The cast drops any fraction, for example 12.7 becomes 12. Minimum and Maximum
                // limit the box to 1 to 100.
                var newValue = (int)e.NewValue;
                _currentRule.Thresholds[itemIndex] = newValue;
                
                // In global scope the base threshold is also written to
                // AppSettings.LowBatteryThreshold, which LoadSettings reads back as the source of
                // index 0.
                if (itemIndex == 0 && !_isDeviceOverrideScope)
                {
                    AppSettings.LowBatteryThreshold = newValue;
                    Logger.Log($"[VoiceSettings] 基础阈值已更新并同步到设置: {newValue}%");
                }
                
                SaveCurrentRule();
                Logger.Log($"[VoiceSettings] 阈值已更新: [{itemIndex}] = {newValue}%");
            };
            
            row.Children.Add(numberBox);
            row.Children.Add(new TextBlock
            {
                Text = "%",
                VerticalAlignment = VerticalAlignment.Center
            });
            
            if (isBaseThreshold)
            {
                var baseNote = new TextBlock
                {
                    Text = L("VoiceSettingsWindow.BaseThresholdNote.Text"),
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                row.Children.Add(baseNote);
            }
            else
            {
                var deleteButton = new Button
                {
                    Content = L("VoiceSettingsWindow.DeleteButton.Content"),
                    Tag = index
                };
                
                // Removes the threshold at the button's Tag index, saves, and rebuilds the panel,
                // which also raises the generation so the remaining controls' old indexes are
                // retired.
                deleteButton.Click += (s, e) =>
                {
                    if (_currentRule == null || uiGeneration != _thresholdsUiGeneration)
                    {
                        return;
                    }

                    if (deleteButton.Tag is not int itemIndex)
                    {
                        return;
                    }

                    // Index 0 is the base threshold and is never removed.
                    if (itemIndex <= 0)
                    {
                        return;
                    }

                    if (itemIndex >= _currentRule.Thresholds.Length)
                    {
                        Logger.Warn($"[VoiceSettings] 忽略失效阈值删除事件: index={itemIndex}, count={_currentRule.Thresholds.Length}, generation={uiGeneration}");
                        return;
                    }

                    var list = _currentRule.Thresholds.ToList();
                    list.RemoveAt(itemIndex);
                    _currentRule.Thresholds = list.ToArray();
                    
                    SaveCurrentRule();
                    RefreshThresholdsUI();
                    
                    Logger.Log($"[VoiceSettings] 自定义阈值已删除: 剩余{list.Count}个");
                };
                
                row.Children.Add(deleteButton);
            }
            
            itemPanel.Children.Add(row);
            
            // A separator follows the base row only when at least one custom threshold comes after
            // it.
            if (isBaseThreshold && _currentRule.Thresholds.Length > 1)
            {
                var separator = new Border
                {
                    Height = 1,
                    Background = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 8)
                };
                itemPanel.Children.Add(separator);
            }
            
            ThresholdsPanel.Children.Add(itemPanel);
        }
    }

    /// <summary>
    /// Rebuilds one card per voice pack id. An id with no pack in VoicePackStore is skipped in the
    /// display but stays in the rule. NoVoiceText is shown only when the rule has no ids at all.
    /// </summary>
    private void RefreshVoicesUI()
    {
        VoicesPanel.Children.Clear();
        
        if (_currentRule == null || _currentRule.VoicePackIds.Length == 0)
        {
            NoVoiceText.Visibility = Visibility.Visible;
            return;
        }
        
        NoVoiceText.Visibility = Visibility.Collapsed;
        
        foreach (var voiceId in _currentRule.VoicePackIds)
        {
            var pack = VoicePackStore.FindPackById(voiceId);
            if (pack == null)
            {
                continue;
            }
            
            var itemBorder = new Border
            {
                Background = (Brush)Application.Current.Resources["LayerFillColorDefaultBrush"],
                Padding = new Microsoft.UI.Xaml.Thickness(12),
                CornerRadius = new CornerRadius(6)
            };
            
            var infoStack = new StackPanel { Spacing = 8 };
            
            var nameText = new TextBlock
            {
                Text = pack.Name,
                FontWeight = FontWeights.SemiBold
            };
            
            var detailText = new TextBlock
            {
                Text = $"{pack.FormattedDuration} · {pack.FormattedFileSize}",
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                FontSize = 12
            };
            
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            
            // The Tag holds the file name, which is the key used by TogglePlayPause and by
            // UpdatePreviewButtonText.
            var previewButton = new Button
            {
                Content = L("VoiceSettingsWindow.PreviewButton.Content"),
                Tag = pack.FileName // 使用文件名而不是ID
            };
            
            // TogglePlayPause returns the new playing state. Only the button whose Tag matches
            // this file is relabelled.
            previewButton.Click += (s, e) =>
            {
                if (previewButton.Tag is string fileName)
                {
                    try
                    {
                        bool isPreviewPlaying = VoicePlayer.TogglePlayPause(fileName);
                        UpdatePreviewButtonText(isPreviewPlaying, fileName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[VoiceSettings] 播放失败: {ex.Message}", ex);
                    }
                }
            };
            
            var deleteButton = new Button
            {
                Content = L("VoiceSettingsWindow.DeleteButton.Content"),
                Tag = voiceId
            };
            
            // List.Remove deletes only the first occurrence of the id. The panel is then rebuilt
            // from the shortened array.
            deleteButton.Click += (s, e) =>
            {
                if (deleteButton.Tag is string voiceIdToDelete && _currentRule != null)
                {
                    var list = _currentRule.VoicePackIds.ToList();
                    list.Remove(voiceIdToDelete);
                    _currentRule.VoicePackIds = list.ToArray();
                    
                    SaveCurrentRule();
                    RefreshVoicesUI();
                    
                    Logger.Log($"[VoiceSettings] 语音已删除: {voiceIdToDelete}, 剩余{list.Count}条");
                }
            };
            
            buttonPanel.Children.Add(previewButton);
            buttonPanel.Children.Add(deleteButton);
            
            infoStack.Children.Add(nameText);
            infoStack.Children.Add(detailText);
            infoStack.Children.Add(buttonPanel);

            itemBorder.Child = infoStack;
            VoicesPanel.Children.Add(itemBorder);
        }
    }
    
    /// <summary>
    /// Non-VIP users are always set to Single in memory. LoadSettings does not save, so that value
    /// reaches the store only with the next SaveCurrentRule.
    /// </summary>
    private void UpdatePlayModeUI()
    {
        if (_currentRule == null)
            return;
        
        bool isVip = AuthService.IsVip;
        
        // F1版本强制使用单次循环
        if (!isVip)
        {
            _currentRule.PlayMode = VoicePlayMode.Single;
            SingleModeRadio.IsChecked = true;
            RotateModeRadio.IsChecked = false;
            RandomModeRadio.IsChecked = false;
            return;
        }
        
        // A play mode value outside these three cases leaves the radios unchanged.
        switch (_currentRule.PlayMode)
        {
            case VoicePlayMode.Single:
                SingleModeRadio.IsChecked = true;
                break;
            case VoicePlayMode.Rotate:
                RotateModeRadio.IsChecked = true;
                break;
            case VoicePlayMode.Random:
                RandomModeRadio.IsChecked = true;
                break;
        }
    }
    
    /// <summary>
    /// Finds preview buttons by their current text, because the buttons are not kept in fields. A
    /// button whose text is the translated or English "Preview" or "Pause" counts. isPlaying true
    /// sets every match, or only the one whose Tag equals currentFileName, to the pause label.
    /// </summary>
    private void UpdatePreviewButtonText(bool isPlaying, string? currentFileName = null)
    {
        foreach (var child in VoicesPanel.Children)
        {
            if (child is not Border itemBorder || itemBorder.Child is not StackPanel infoStack)
            {
                continue;
            }

            foreach (var subChild in infoStack.Children)
            {
                if (subChild is not StackPanel buttonPanel)
                {
                    continue;
                }

                foreach (var buttonChild in buttonPanel.Children)
                {
                    if (buttonChild is not Button btn)
                    {
                        continue;
                    }

                    var content = btn.Content?.ToString() ?? "";

                    bool isPreviewLikeButton = string.Equals(content, L("VoiceSettingsWindow.PreviewButton.Content"), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(content, "Preview", StringComparison.OrdinalIgnoreCase);
                    bool isPauseLikeButton = string.Equals(content, L("VoiceSettingsWindow.PauseButton.Content"), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(content, "Pause", StringComparison.OrdinalIgnoreCase);

                    if (!isPreviewLikeButton && !isPauseLikeButton)
                    {
                        continue;
                    }

                    // If currentFileName is specified, only update if it matches
                    if (currentFileName != null && btn.Tag?.ToString() != currentFileName)
                    {
                        continue;
                    }

                    btn.Content = isPlaying
                        ? L("VoiceSettingsWindow.PauseButton.Content")
                        : L("VoiceSettingsWindow.PreviewButton.Content");
                }
            }
        }
    }
    
    /// <summary>
    /// Stores _currentRule only when it exists, no load is running, and the scope is global or a
    /// device with an override. An inheriting device scope therefore never writes to the store.
    /// </summary>
    private void SaveCurrentRule()
    {
        if (_currentRule == null)
            return;

        if (_isLoadingUi)
        {
            return;
        }

        if (_isDeviceOverrideScope && !_isDeviceOverrideEnabled)
        {
            return;
        }
        
        try
        {
            // An InvalidOperationException from the store is logged and its message is shown in a
            // dialog. Other exceptions are not caught here.
            VoiceRuleStore.Instance.AddRule(_currentRule);
            Logger.Log($"[VoiceSettings] 规则已保存: 阈值数量={_currentRule.Thresholds.Length}, 语音数量={_currentRule.VoicePackIds.Length}");
        }
        catch (InvalidOperationException ex)
        {
            Logger.Log($"[VoiceSettings] 保存规则失败: {ex.Message}", (Exception?)null);
            ShowErrorDialog(ex.Message);
        }
    }
    
    /// <summary>
    /// async void, so callers do not wait for it. The dialog is sent through DialogGate to be
    /// shown.
    /// </summary>
    private async void ShowErrorDialog(string message)
    {
        var dialog = new ContentDialog
        {
            Title = L("VoiceSettingsWindow.OperationFailedDialog.Title"),
            Content = message,
            CloseButtonText = L("VoiceSettingsWindow.OkButton.Text"),
            XamlRoot = Content.XamlRoot
        };

        await DialogGate.ShowConfirmAsync(dialog, -1);
    }

    /// <summary>
    /// Disables the custom voice rule, hides its panel, and saves. It is skipped during loading so
    /// LoadSettings' own radio change does not save.
    /// </summary>
    private void SystemSoundRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_currentRule == null || _isLoadingUi)
            return;
        
        _currentRule.Enabled = false;
        CustomVoicePanel.Visibility = Visibility.Collapsed;
        SaveCurrentRule();
    }
    
    /// <summary>
    /// Turns on the custom voice rule, shows its panel and localizes again, because the newly
    /// visible panel holds texts that may not have been localized, then saves.
    /// </summary>
    private void CustomVoiceRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_currentRule == null || _isLoadingUi)
            return;
        
        _currentRule.Enabled = true;
        CustomVoicePanel.Visibility = Visibility.Visible;
        Localizer.LocalizeObject(this);
        ApplyLocalizedStaticTexts();
        SaveCurrentRule();
    }

    /// <summary>
    /// Maps the checked radio to PlayMode and saves. Non-VIP users who pick Rotate or Random are
    /// switched back to Single with a message, and nothing is saved.
    /// </summary>
    private void PlayMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_currentRule == null || _isLoadingUi)
            return;
        
        bool isVip = AuthService.IsVip;
        
        // F1版本强制使用单次循环
        if (!isVip)
        {
            if (RotateModeRadio.IsChecked == true || RandomModeRadio.IsChecked == true)
            {
                SingleModeRadio.IsChecked = true;
                RotateModeRadio.IsChecked = false;
                RandomModeRadio.IsChecked = false;
                ShowErrorDialog(L("VoiceSettingsWindow.FreePlayModeRequiredMessage"));
                return;
            }
        }
        
        if (SingleModeRadio.IsChecked == true)
        {
            _currentRule.PlayMode = VoicePlayMode.Single;
        }
        else if (RotateModeRadio.IsChecked == true)
        {
            _currentRule.PlayMode = VoicePlayMode.Rotate;
        }
        else if (RandomModeRadio.IsChecked == true)
        {
            _currentRule.PlayMode = VoicePlayMode.Random;
        }
        
        SaveCurrentRule();
        Logger.Log($"[VoiceSettings] 播放模式已更改: {_currentRule.PlayMode}");
    }

    /// <summary>
    /// Counts custom thresholds as all but the base. For example, VIP [20, 30, 10] has 2 custom,
    /// which is under 5, so 15, the first unused preferred value, is added. The values after the
    /// base are then sorted, giving [20, 10, 15, 30].
    /// </summary>
    private void AddThresholdButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRule == null || _isLoadingUi)
            return;
        
        bool isVip = AuthService.IsVip;
        int currentCustomCount = _currentRule.Thresholds.Length - 1;
        int maxCustomCount = isVip ? 5 : 0;
        
        if (currentCustomCount >= maxCustomCount)
        {
            ShowErrorDialog(isVip
                ? LF("VoiceSettingsWindow.VipThresholdLimitMessage", 6)
                : LF("VoiceSettingsWindow.FreeThresholdLimitMessage", 5));
            return;
        }
        
        var list = _currentRule.Thresholds.ToList();
        var existingValues = new HashSet<int>(list);
        
        int[] preferredThresholds = { 15, 10, 25, 30, 5, 35, 40, 45, 50 };
        
        // FirstOrDefault returns 0 when every preferred value is already in use. 0 is outside the
        // 1 to 100 range, so it means nothing was found.
        int newThreshold = preferredThresholds.FirstOrDefault(v => !existingValues.Contains(v));
        
        if (newThreshold == 0)
        {
            for (int v = 1; v <= 100; v++)
            {
                if (!existingValues.Contains(v))
                {
                    newThreshold = v;
                    break;
                }
            }
        }
        
        // 100 is used only if every value from 1 to 100 is already present, so the new entry may
        // repeat one.
        if (newThreshold == 0)
        {
            newThreshold = 100;
        }
        
        list.Add(newThreshold);
        // Only the values after index 0 are sorted ascending, so the base threshold stays at
        // index 0 even when a smaller value is added.
        list.Sort(1, list.Count - 1, null);
        _currentRule.Thresholds = list.ToArray();
        
        SaveCurrentRule();
        RefreshThresholdsUI();
        
        Logger.Log($"[VoiceSettings] 自定义阈值已添加: {newThreshold}%, 总数量={_currentRule.Thresholds.Length}");
    }
    
    /// <summary>
    /// Replaces all thresholds with [30, 20, 10] for VIP or [20] otherwise. In global scope the
    /// next LoadSettings replaces index 0 with AppSettings.LowBatteryThreshold again.
    /// </summary>
    private void ResetThresholdsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRule == null || _isLoadingUi)
            return;
        
        bool isVip = AuthService.IsVip;
        _currentRule.Thresholds = isVip ? new[] { 30, 20, 10 } : new[] { 20 };
        
        SaveCurrentRule();
        RefreshThresholdsUI();
        
        Logger.Log($"[VoiceSettings] 阈值已重置: [{string.Join(", ", _currentRule.Thresholds)}]");
    }

    /// <summary>
    /// Checks the pack count limit, 10 for VIP and 1 otherwise, before opening a file picker. It
    /// then converts the chosen file into a voice pack, stores it, and adds its id to the rule.
    /// </summary>
    private async void AddVoiceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRule == null || _isLoadingUi)
        {
            return;
        }

        bool isVip = AuthService.IsVip;
        int maxCount = isVip ? 10 : 1;
        
        if (_currentRule.VoicePackIds.Length >= maxCount)
        {
            ShowErrorDialog(isVip
                ? LF("VoiceSettingsWindow.VipVoiceLimitMessage", maxCount)
                : LF("VoiceSettingsWindow.FreeVoiceLimitMessage", maxCount, 10));
            return;
        }
        
        try
        {
            var picker = new FileOpenPicker();
            picker.ViewMode = PickerViewMode.List;
            picker.SuggestedStartLocation = PickerLocationId.MusicLibrary;
            picker.FileTypeFilter.Add(".wav");
            picker.FileTypeFilter.Add(".mp3");
            picker.FileTypeFilter.Add(".m4a");
            picker.FileTypeFilter.Add(".aac");
            
            var hwnd = WindowNative.GetWindowHandle(this);
            // Desktop WinUI windows must attach pickers to a window handle before showing them,
            // otherwise the picker call fails.
            InitializeWithWindow.Initialize(picker, hwnd);

            // Returns null when the user cancels, and then nothing changes.
            var file = await picker.PickSingleFileAsync();
            if (file != null)
            {
                Logger.Log($"[VoiceSettings] Phase 2: 用户选择文件: {file.Path}");

                // ConfirmAudioConversionAsync is passed as the callback the converter can use to
                // ask the user before converting.
                var importResult = await VoicePackConverter.CreateVoicePackAsync(file.Path, new BatteryProbeDelegate(ConfirmAudioConversionAsync));

                var pack = importResult;
                VoicePackStore.AddPack(pack);

                // The rule was non-null when the handler started. The picker await in between is
                // why the null-forgiving operator is used.
                var list = _currentRule!.VoicePackIds.ToList();
                list.Add(pack.Id.ToString());
                _currentRule.VoicePackIds = list.ToArray();

                SaveCurrentRule();
                RefreshVoicesUI();

                Logger.Log($"[VoiceSettings] Phase 2: 语音已添加: {pack.Name}, 当前数量={_currentRule.VoicePackIds.Length}");

                var dialog = new ContentDialog
                {
                    Title = L("VoiceSettingsWindow.ImportSuccessDialog.Title"),
                    Content = LF("VoiceSettingsWindow.ImportSuccessDialog.Content", pack.Name, pack.FormattedDuration, pack.FormattedFileSize),
                    CloseButtonText = L("VoiceSettingsWindow.OkButton.Text"),
                    XamlRoot = Content.XamlRoot
                };
                await DialogGate.ShowConfirmAsync(dialog, -1);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including in the picker or the conversion, is logged and shown in a
            // dialog. The rule is changed only after AddPack succeeds.
            Logger.Log($"[VoiceSettings] 导入语音失败: {ex.Message}", ex);
            ShowErrorDialog(LF("VoiceSettingsWindow.ImportFailedMessage", ex.Message));
        }
    }

    /// <summary>
    /// May be called from a background thread, so the dialog is built on the dispatcher and a
    /// TaskCompletionSource carries the answer back. It returns true only when the primary button
    /// is chosen.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ConfirmAudioConversionAsync(string reason, double duration, double maxDuration, long fileSize, long maxFileSize)
    {
        bool userChoice = false;
        var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();

        DispatcherQueue.TryEnqueue(() =>
        {
            // The maximum size uses integer division and the actual size keeps two decimals. For
            // example, a limit of 5242880 shows "5MB", and a 524288-byte file shows "512.00KB".
            string maxFileSizeDisplay = maxFileSize >= 1048576 ? $"{maxFileSize / 1048576}MB" : $"{maxFileSize / 1024}KB";
            string fileSizeDisplay = fileSize >= 1048576 ? $"{fileSize / 1048576.0:F2}MB" : $"{fileSize / 1024.0:F2}KB";

            var dialog = new ContentDialog
            {
                Title = L("VoiceSettingsWindow.AudioLimitDialog.Title"),
                Content = LF("VoiceSettingsWindow.AudioLimitDialog.Content", reason, duration, fileSizeDisplay, maxDuration, maxFileSizeDisplay),
                PrimaryButtonText = L("VoiceSettingsWindow.AudioLimitDialog.PrimaryButton"),
                CloseButtonText = L("VoiceSettingsWindow.CancelButton.Text"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            // The continuation turns the dialog result into the bool that completes the awaited
            // task.
            _ = DialogGate.ShowConfirmAsync(dialog, -1).ContinueWith(t =>
            {
                userChoice = t.Result == ContentDialogResult.Primary;
                tcs.SetResult(userChoice);
            });
        });

        return await tcs.Task;
    }
    
    private void LowBatteryCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        // 已废弃
        Logger.Debug($"[VoiceSettings] LowBatteryCheckBox_Checked已废弃");
    }

    private void LowBatteryCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        // 已废弃
        Logger.Debug($"[VoiceSettings] LowBatteryCheckBox_Unchecked已废弃");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Removes every subscription made in the constructor and disposes the theme and size helpers.
    /// Detaching clears the singleton, so the next OpenOrActivate builds a new window.
    /// </summary>
    private void VoiceSettingsWindow_Closed(object sender, WindowEventArgs args)
    {
        Closed -= VoiceSettingsWindow_Closed;
        Activated -= VoiceSettingsWindow_ActivatedForLocalization;
        // Any pending save of size and position is cancelled, so it does not run after the window
        // is gone.
        _windowStateManager?.CancelScheduledSave();
        _windowStateManager = null;
        _themeHelper.Dispose();
        _minSizeGuard?.Dispose();
        _minSizeGuard = null;

        // 取消事件订阅，防止内存泄漏
        VoiceRuleStore.Instance.BaseThresholdChanged -= OnBaseThresholdChanged;
        VoicePlayer.PlaybackStateChanged -= OnPlaybackStateChanged;
        SizeChanged -= VoiceSettingsWindow_SizeChanged;
        WindowDetacher.Detach(this);
    }

    /// <summary>
    /// Uses the saved size, or 920×852 if none is saved, clamped to the minimum. A saved position
    /// is used only if its top-left corner lies inside the work area and at least 100 px from the
    /// right and bottom edges, otherwise the window is centred.
    /// </summary>
    private void RestoreWindowState()
    {
        var hasSavedSize = AppSettings.VoiceSettingsWindowWidth.HasValue && AppSettings.VoiceSettingsWindowHeight.HasValue;
        var width = hasSavedSize ? AppSettings.VoiceSettingsWindowWidth!.Value : 920;
        var height = hasSavedSize ? AppSettings.VoiceSettingsWindowHeight!.Value : 852;
        _minSizeGuard?.ClampToMinSize(ref width, ref height);

        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            
            _appWindow!.Resize(new SizeInt32 { Width = width, Height = height });
            
            if (AppSettings.VoiceSettingsWindowX.HasValue && AppSettings.VoiceSettingsWindowY.HasValue)
            {
                var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                if (displayArea != null)
                {
                    var workArea = displayArea.WorkArea;
                    var savedX = AppSettings.VoiceSettingsWindowX.Value;
                    var savedY = AppSettings.VoiceSettingsWindowY.Value;
                    
                    // For example, in a 1920×1040 work area at the origin, X must be 0 to 1819 and
                    // Y must be 0 to 939.
                    if (savedX >= workArea.X && savedX < workArea.X + workArea.Width - 100 &&
                        savedY >= workArea.Y && savedY < workArea.Y + workArea.Height - 100)
                    {
                        _appWindow.Move(new PointInt32 { X = savedX, Y = savedY });
                        return;
                    }
                }
            }

            CenterWindow(width, height);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[VoiceSettingsWindow] 恢复窗口状态失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Centres with integer division in the work area of the window's display, or of the primary
    /// display. A window larger than the work area gets a negative offset.
    /// </summary>
    private void CenterWindow(int width, int height)
    {
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
            
            if (displayArea != null)
            {
                var workArea = displayArea.WorkArea;
                var x = workArea.X + (workArea.Width - width) / 2;
                var y = workArea.Y + (workArea.Height - height) / 2;
                _appWindow!.Move(new PointInt32 { X = x, Y = y });
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[VoiceSettingsWindow] 居中窗口失败: {ex.Message}");
        }
    }

    /// <summary>
    /// The size tracker combines the dynamic measurement with a floor of 860×692.
    /// </summary>
    private void InitializeMinSizeGuard()
    {
        _minSizeGuard = new WindowMinSizeTracker(
            nameof(VoiceSettingsWindow),
            _windowHandle,
            GetDynamicMinWindowSizeLogical,
            860,
            692);
    }

    /// <summary>
    /// Width is the larger of 860 and 80 plus the wider of panel + 20 and header text + 120. A 680
    /// px panel gives 860, and an 800 px panel gives 900. Height is at least 692, because 212 + 32
    /// + a 40 px button + 120 is only 404.
    /// </summary>
    private (double width, double height) GetDynamicMinWindowSizeLogical()
    {
        double voiceModeTextWidth = WindowMinSizeTracker.MeasureTextWidth(VoiceModeHeaderText?.Text ?? "语音提醒方式", 18);
        double voicePanelMinWidth = WindowMinSizeTracker.GetElementWidth(CustomVoicePanel, 680);
        double requiredInnerWidth = Math.Max(voicePanelMinWidth + 20, voiceModeTextWidth + 120);
        double minWidth = Math.Max(860, 80 + requiredInnerWidth);

        double closeButtonHeight = WindowMinSizeTracker.GetElementHeight(CloseActionButton, 40);
        double alwaysVisibleHeight = 32 + closeButtonHeight;
        double minHeight = Math.Max(692, 212 + alwaysVisibleHeight + 120);

        return (minWidth, minHeight);
    }

    private void OnAppWindowChanged(AppWindow sender, object args)
    {
    }
}
