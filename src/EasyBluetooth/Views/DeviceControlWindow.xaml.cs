/*
 * Shows the control window for one device and rebuilds its contents whenever a new device model is
 * passed in. The constructor resolves the control, profile, command, keep-alive and hotkey
 * services from the app container and subscribes to their events. It then builds the Cobra and
 * Viper panels ahead of time, wires up theming and saved window size and position, and finally
 * calls UpdateDevice. UpdateDevice decides whether a rebuild is needed; RefreshSnapshot then
 * either shows the dock panel or rebuilds the generic feature list and toggles the Cobra and Viper
 * panels. EQ, X1 and Acer background operations are started without awaiting, each paired with
 * state that is cancelled or checked on the next refresh.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;
using Windows.Foundation;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using App.Battery.Protocol;
using App.Controls;
using App.Interop;
using App.Taskbar;
using Core;
using DeviceProfiles;
using Localization2;
using CobraProfile = App.Battery.Protocol.DeviceProfile2;
using ViperProfile = DeviceProfiles.DeviceProfile2;
using ViperProfileState = DeviceProfiles.ProfileState;

namespace EasyBluetooth.Views;

/// <summary>
/// 设备控制独立窗口。
/// </summary>
public sealed partial class DeviceControlWindow : Window
{
    /// <summary>
    /// Bound as FeatureItemsControl.ItemsSource in the constructor, so RefreshSnapshot's Clear and
    /// Add calls update the list through collection notifications without rebinding.
    /// </summary>
    private readonly ObservableCollection<DeviceControlFeatureItem> _featureItems = new ();
    private readonly DeviceControlService _controlService;
    private readonly ProfileStorage _profileStore;
    private readonly CobraCommandService _cobraCommandService;
    private readonly DeviceSession _viperCommandService;
    private readonly LightingKeepAlive _cobraKeepAliveService;
    private readonly HotkeyManager _deviceControlHotkeyService;
    private readonly CancellationTokenSource _eqLifetime = new ();
    /// <summary>
    /// While this is true, RefreshSnapshot returns at once, so a running EQ operation keeps the
    /// item it was started with instead of having the list rebuilt under it.
    /// </summary>
    private bool _eqOperationRunning;
    /// <summary>
    /// Created only when the current snapshot has an Acer control item, and cancelled, disposed and
    /// nulled at the start of every RefreshSnapshot together with clearing _acerOperationRunning.
    /// </summary>
    private CancellationTokenSource? _acerLifetime;
    private bool _acerOperationRunning;
    /// <summary>
    /// Once true, UpdateDevice still records the incoming device but neither it nor RefreshSnapshot
    /// touches the UI.
    /// </summary>
    private bool _controlWindowClosed;
    /// <summary>
    /// The dock editor and the monitor it was built from are kept together, so the panel is rebuilt
    /// only when the monitor instance changes or the dock host is empty.
    /// </summary>
    private RazerDockControlPanel? _dockEditor;
    private DevicePowerMonitor? _dockSession;

    private readonly IntPtr _windowHandle;
    private readonly AppWindow _appWindow;
    private readonly WindowThemeHost _themeHelper;
    private WindowStateManager? _windowStateManager;
    private WindowMinSizeTracker? _minSizeGuard;
    private DeviceModel _device;
    /// <summary>
    /// Result of the most recent GetSnapshot call; UpdateDevice compares its selected ModelId
    /// against a fresh recognition to decide whether a refresh can be skipped.
    /// </summary>
    private DeviceControlSnapshot _snapshot;
    /// <summary>
    /// Makes the Activated handler do its localization work only on the first activation.
    /// </summary>
    private bool _localizedOnFirstActivation;

    // ── Razer Cobra HyperSpeed ──

    private bool _cobraUiBuilt;
    private bool _cobraUpdating;
    private bool _cobraBusy;
    private CancellationTokenSource? _cobraLoadCts;
    private ProfileState<CobraProfile, SettingsPatch>? _cobraProfileSet;
    private CobraProfile? _cobraSelectedProfile;
    private ProfileState<ViperProfile, ViperProfileState>? _viperProfileSet;
    private ViperProfile _viperProfile = new();
    private ComboBox? _viperProfileComboBox;
    private ComboBox? _viperCurrentStageComboBox;
    private NumberBox[] _viperDpiXBoxes = Array.Empty<NumberBox>();
    private NumberBox[] _viperDpiYBoxes = Array.Empty<NumberBox>();
    private ComboBox? _viperPollingComboBox;
    private NumberBox? _viperSleepMinutesBox;
    private NumberBox? _viperLowPowerBox;
    private TextBlock? _viperStatusTextBlock;
    private ToggleSwitch? _viperDpiHotkeySwitch;
    private Button? _viperDpiHotkeyButton;

    private const int CobraMinDpiStageCount = 1;
    private const int CobraMaxDpiStageCount = 6;
    /// <summary>
    /// Starts at the number of default stages and is meant to stay within the CobraMinDpiStageCount
    /// to CobraMaxDpiStageCount range of 1 to 6.
    /// </summary>
    private int _cobraActiveDpiStageCount = CobraDefaultDpiStages.Length;
    private StackPanel[] _cobraDpiRows = Array.Empty<StackPanel>();
    private NumberBox[] _cobraDpiXBoxes = Array.Empty<NumberBox>();
    private NumberBox[] _cobraDpiYBoxes = Array.Empty<NumberBox>();
    private Button[] _cobraDpiDeleteButtons = Array.Empty<Button>();
    private ComboBox? _cobraProfileComboBox;
    private Button? _cobraNewProfileButton;
    private Button? _cobraRenameProfileButton;
    private Button? _cobraDeleteProfileButton;
    private Button? _cobraSaveProfileButton;
    private Button? _cobraApplyButton;
    private Button? _cobraApplyDpiButton;
    private Button? _cobraAddDpiStageButton;
    private ToggleSwitch? _cobraDpiHotkeySwitch;
    private Button? _cobraDpiHotkeyButton;
    private ComboBox? _cobraCurrentStageComboBox;
    private ComboBox? _cobraPollingRateComboBox;
    private NumberBox? _cobraSleepSecondsNumberBox;
    private ToggleSwitch? _cobraLightingPowerSwitch;
    private ToggleSwitch? _cobraKeepAliveSwitch;
    private Slider? _cobraBrightnessSlider;
    private TextBlock? _cobraBrightnessValueTextBlock;
    private Button? _cobraColorButton;
    private Border? _cobraColorPreviewBorder;
    private TextBlock? _cobraColorHexTextBlock;
    private TextBlock? _cobraKeepAliveStatusTextBlock;
    private TextBlock? _cobraDpiHotkeyStatusTextBlock;
    private TextBlock? _cobraStatusTextBlock;
    private CancellationTokenSource? _atkX1Lifetime;

    /// <summary>
    /// Order matters here: services and event handlers come before InitializeComponent,
    /// localization and panel building need the XAML elements, the window handle is needed for
    /// AppWindow and theming, and UpdateDevice runs last so every control it fills already exists.
    /// </summary>
    public DeviceControlWindow(DeviceModel device)
    {
        _device = device;
        var services = App.Current.Services;
        _controlService = services.GetRequiredService<DeviceControlService>();
        _profileStore = services.GetRequiredService<ProfileStorage>();
        _cobraCommandService = services.GetRequiredService<CobraCommandService>();
        _viperCommandService = services.GetRequiredService<DeviceSession>();
        _cobraKeepAliveService = services.GetRequiredService<LightingKeepAlive>();
        _deviceControlHotkeyService = services.GetRequiredService<HotkeyManager>();
        _cobraKeepAliveService.StatusChanged += CobraKeepAliveService_StatusChanged;
        _deviceControlHotkeyService.StatusChanged += DeviceControlHotkeyService_StatusChanged;
        _deviceControlHotkeyService.ActionExecuted += DeviceControlHotkeyService_ActionExecuted;
        InitializeComponent();

        Localizer.LocalizeObject(this);
        ApplyLocalizedStaticTexts();
        FeatureItemsControl.ItemsSource = _featureItems;
        BuildCobraControlPanel();
        BuildViperV4ProControlPanel();

        // 获取窗口句柄
        _windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
        // The AppWindow is looked up from the native window id derived from the HWND; the theme
        // host uses it for the title bar.
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_windowHandle);
        _appWindow = AppWindow.GetFromWindowId(windowId);

        // 共享主题系统
        _themeHelper = new WindowThemeHost(
            this,
            _appWindow,
            () => RootGrid,
            ApplyThemeVisuals,
            AppTitleBar);

        _themeHelper.Attach();
        InitializeMinSizeGuard();
        RestoreWindowState();
        // Saved under the key "DeviceControlWindow"; the four setters write size and position back
        // into AppSettings, while RestoreWindowState has just applied the previous values.
        _windowStateManager = WindowStateBinder.Attach(this, "DeviceControlWindow",
            w => AppSettings.DeviceControlWindowWidth = w,
            h => AppSettings.DeviceControlWindowHeight = h,
            x => AppSettings.DeviceControlWindowX = x,
            y => AppSettings.DeviceControlWindowY = y);

        SizeChanged += DeviceControlWindow_SizeChanged;
        Closed += DeviceControlWindow_Closed;
        WindowContentRegistrar.Register(this, new (string, object)[] { ("root", Content) });
        Activated += DeviceControlWindow_Activated;

        // On this first call _device already equals device, so sameDeviceId is true, but
        // _featureItems is still empty, so the early return cannot trigger and RefreshSnapshot
        // always runs.
        UpdateDevice(device);
    }

    /// <summary>
    /// Always stores the new model. A refresh is skipped only when the device id matches
    /// case-insensitively, the list already holds an Acer or X1 item, there is no manual VID/PID
    /// mismatch, and the selected ModelId is unchanged (two nulls also count as equal). This avoids
    /// RefreshSnapshot cancelling those running operations.
    /// </summary>
    public void UpdateDevice(DeviceModel device)
    {
        bool sameDeviceId = string.Equals(_device.DeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase);
        _device = device;
        if (_controlWindowClosed)
        {
            return;
        }

        if (sameDeviceId &&
            _featureItems.Any(item => item.IsAcerControl || item.IsAtkX1Dpi))
        {
            // A full snapshot is built here only to read its recognition; the rest of it is
            // discarded.
            var result = _controlService.GetSnapshot(device).Recognition;
            if (!result.ManualSelectionVidPidMismatch &&
                result.SelectedEntry?.ModelId == _snapshot?.Recognition.SelectedEntry?.ModelId)
            {
                return;
            }
        }

        RefreshSnapshot();
    }

    private void RefreshSnapshot()
    {
        if (_controlWindowClosed)
        {
            return;
        }
        if (_eqOperationRunning)
        {
            return;
        }

        // Cancelling before taking the new snapshot stops X1 and Acer work tied to the old items;
        // nulling the fields keeps the ?. calls harmless on the next refresh.
        _atkX1Lifetime?.Cancel();
        _atkX1Lifetime?.Dispose();
        _atkX1Lifetime = null;

        _acerLifetime?.Cancel();
        _acerLifetime?.Dispose();
        _acerLifetime = null;
        _acerOperationRunning = false;

        _snapshot = _controlService.GetSnapshot(_device);
        // The comparison with true makes a null DeviceId count as not a dock.
        bool isRazerDock = _device.DeviceId?.StartsWith("RAZER_DOCK_", StringComparison.OrdinalIgnoreCase) == true;
        bool isCobraController = _snapshot.Recognition.SelectedEntry?.VendorId == 0x1532
            && _snapshot.Recognition.SelectedEntry?.ProductId == 0x00A4;
        if (isRazerDock || isCobraController)
        {
            var live = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<LightingController>(App.Current.Services);
            var session = live.SessionByPhysicalKey(_device.DeviceId);
            // The controller branch is treated as a preview: it uses a DevicePowerMonitor whose
            // connection factory always returns a faulted task, so the panel cannot open the
            // device.
            bool preview = !isRazerDock;
            DevicePowerMonitor? snapshot = session;
            string physicalKey = string.Empty;
            if (preview)
            {
                physicalKey = "preview:" + _device.DeviceId;
                // For DeviceId "X" the key is "preview:X"; an existing monitor is reused only if
                // it is online and has that same key, otherwise a new one is created, which
                // triggers a panel rebuild.
                snapshot = _dockSession is { Online: true } existing && existing.PhysicalKey == physicalKey
                    ? existing
                    : new DevicePowerMonitor(physicalKey, _ => Task.FromException<DeviceConnection>(new InvalidOperationException("Preview cannot open HID")));
            }
            Title = "设备控制 - Mouse Dock Pro";
            DeviceNameTextBlock.Text = _device.DisplayName;
            DeviceTypeTextBlock.Text = isRazerDock ? "底座与配对鼠标" : "独立无线控制器";
            DeviceSourceTextBlock.Text = preview ? $"真实来源：{_device.Source}；手动型号预览" : "来源：Razer";
            ModelNameTextBlock.Text = isRazerDock ? "Razer Mouse Dock Pro" : "Razer Cobra HyperSpeed 无线控制器";
            ModelMetaTextBlock.Text = preview
                ? "仅展示功能，不改变真实硬件身份，不发送设备命令"
                : isRazerDock ? "底座无独立电池；鼠标按实际连接型号控制" : "独立控制器固件在最后确认 Slot 发送命令";
            RecognitionStatusTextBlock.Text = preview ? "功能预览" : (snapshot?.Online == true ? (isRazerDock ? "底座已识别" : "控制器已识别") : "等待连接");
            RecognitionDetailTextBlock.Text = preview
                ? "实际底座控制需要在主列表刷新并识别到对应物理接口。"
                : isRazerDock ? "设备控制绑定当前底座物理实例。" : "需要当前硬件客户端已打开设备";
            SelectModelButton.IsEnabled = preview;
            RecognitionInfoBar.IsOpen = false;
            FeatureSectionTitleTextBlock.Text = "底座与已连接鼠标";
            // A chained assignment collapses all four elements at once, leaving only the dock host
            // visible.
            FeatureItemsControl.Visibility = NoFeatureTextBlock.Visibility =
                CobraControlPanel.Visibility = ViperV4ProControlPanel.Visibility = Visibility.Collapsed;
            DockControlPanel.Visibility = Visibility.Visible;
            // Identity comparison is used because the editor is bound to a specific monitor
            // object; the null-child check rebuilds the panel after the non-dock path has cleared
            // it.
            if (!ReferenceEquals(_dockSession, snapshot) || DockControlPanel.Child is null)
            {
                _dockEditor?.Dispose();
                _dockSession = snapshot;
                // When SessionByPhysicalKey finds no session for a real dock, a text message
                // stands in for the editor and _dockEditor keeps its previous reference.
                DockControlPanel.Child = snapshot is null ? new TextBlock { Text = "设备控制暂不可用，请刷新设备列表后重试。", TextWrapping = TextWrapping.Wrap } : (_dockEditor = new RazerDockControlPanel(snapshot, live, _profileStore, preview));
            }
            _themeHelper.Apply();
            // Returning here skips recognition display, the feature list rebuild and the
            // Cobra/Viper loading for dock and controller devices.
            return;
        }

        // Leaving the dock path disposes the editor and clears both fields, so a later return to a
        // dock always builds a fresh panel.
        DockControlPanel.Visibility = Visibility.Collapsed;
        SelectModelButton.IsEnabled = true;
        _dockEditor?.Dispose();
        _dockEditor = null;
        _dockSession = null;
        DockControlPanel.Child = null;
        Title = $"{L("设备控制")} - {_device.DisplayName}";
        DeviceNameTextBlock.Text = _device.DisplayName;
        DeviceTypeTextBlock.Text = GetDeviceTypeText(_snapshot.DeviceType);
        DeviceSourceTextBlock.Text = $"{L("来源：")}{_device.Source}";
        FeatureSectionTitleTextBlock.Text = string.Format(L("{0}控制"), GetDeviceTypeText(_snapshot.DeviceType));

        ApplyRecognition(_snapshot.Recognition);

        _featureItems.Clear();
        foreach (var feature in _snapshot.Features)
        {
            // The Audeze EQ flag requires the Audeze source, the EQ preset feature and Supported
            // status; the selection is cleared so no stale option shows before RunEqOperationAsync
            // starts with switching: false.
            var item = new DeviceControlFeatureItem(feature)
            {
                IsAudezeEq = _device.Source == DeviceSource.Audeze &&
                    feature.Definition.FeatureId == DeviceControlFeatureId.HeadsetEqPreset &&
                    feature.Status == DeviceControlSupportStatus.Supported
            };
            if (item.IsAudezeEq)
            {
                item.SelectedOption = null;
            }
            // Unlike the other flags, this one is not limited to a single feature id: every
            // supported feature of a device whose selected entry matches this exact VID/PID, with
            // no manual mismatch, becomes an Acer control item.
            item.IsAcerControl = _device.Source == DeviceSource.Acer &&
                !_snapshot.Recognition.ManualSelectionVidPidMismatch &&
                _snapshot.Recognition.SelectedEntry is { VendorId: 0xA8A6, ProductId: 0x3353 } &&
                feature.Status == DeviceControlSupportStatus.Supported;
            if (item.IsAcerControl)
            {
                item.SelectedOption = null;
            }
            // Only the DPI stage feature is flagged, and the selected entry's ProductId may be
            // either of the two values listed.
            item.IsAtkX1Dpi = feature.Definition.FeatureId == DeviceControlFeatureId.DpiStage &&
                feature.Status == DeviceControlSupportStatus.Supported &&
                _snapshot.Recognition.SelectedEntry is { VendorId: 0x373B, ProductId: 0x11D9 or 0x11E7 };
            _featureItems.Add(item);
        }

        // Only the first matching item of each kind gets an operation started.
        var eqItem = _featureItems.FirstOrDefault(item => item.IsAudezeEq);
        if (eqItem is not null)
        {
            _ = RunEqOperationAsync(eqItem, switching: false);
        }

        var x1Item = _featureItems.FirstOrDefault(item => item.IsAtkX1Dpi);
        if (x1Item is not null)
        {
            _atkX1Lifetime = new CancellationTokenSource();
            _ = RunX1OperationAsync(x1Item, switching: false);
        }

        // A single Acer operation serves every Acer item; it is started with a null item and
        // writing: false.
        if (_featureItems.Any(item => item.IsAcerControl))
        {
            _acerLifetime = new CancellationTokenSource();
            _ = RunAcerOperationAsync(null, writing: false);
        }

        ApplyLocalizedStaticTexts();
        // The Cobra call runs first and sets the feature list and empty-text visibility; the Viper
        // call changes them only when the Viper model matches, so its hiding wins.
        ConfigureCobraControlVisibility(IsRazerCobraHyperSpeed(_snapshot.Recognition.SelectedEntry));
        ConfigureViperV4ProControlVisibility(IsRazerViperV4Pro(_snapshot.Recognition.SelectedEntry));
        _themeHelper.Apply();
    }

    /// <summary>
    /// The info bar opens for Ambiguous or Unknown status or a manual VID/PID mismatch; the
    /// mismatch message takes precedence over the detail text.
    /// </summary>
    private void ApplyRecognition(DeviceModelRecognitionResult recognition)
    {
        var selected = recognition.SelectedEntry;
        ModelNameTextBlock.Text = selected?.DisplayName ?? L("未绑定设备型号");
        ModelMetaTextBlock.Text = selected == null
            ? L("写入命令需要唯一型号绑定；当前仅展示该设备类型的可扩展控制项。")
            : FormatVidPidDisplay(selected) + " · Profile: " + selected.ControlProfileId;
        RecognitionStatusTextBlock.Text = L(recognition.StatusText);
        RecognitionDetailTextBlock.Text = L(recognition.DetailText);

        bool showInfoBar = recognition.Status is DeviceModelRecognitionStatus.Ambiguous or DeviceModelRecognitionStatus.Unknown ||
            recognition.ManualSelectionVidPidMismatch;
        RecognitionInfoBar.IsOpen = showInfoBar;
        RecognitionInfoBar.Title = L(recognition.StatusText);
        RecognitionInfoBar.Message = recognition.ManualSelectionVidPidMismatch
            ? L("手动选择型号与当前设备 VID/PID 证据不一致。首版不会执行真实写入，后续真实写入前会要求二次确认。")
            : L(recognition.DetailText);
    }

    /// <summary>
    /// Activated fires on every focus change; the flag limits this to the first one, which
    /// localizes immediately and once more on a later dispatcher turn.
    /// </summary>
    private void DeviceControlWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        if (_localizedOnFirstActivation)
        {
            return;
        }

        _localizedOnFirstActivation = true;
        Localizer.LocalizeObject(this);
        ApplyLocalizedStaticTexts();
        DispatcherQueue.TryEnqueue(() =>
        {
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();
        });
    }

    /// <summary>
    /// Repeated from the constructor, each refresh and first activation; it only overwrites the
    /// same four texts, so calling it again has no other effect.
    /// </summary>
    private void ApplyLocalizedStaticTexts()
    {
        ExperimentalInfoBar.Title = L("实验功能");
        ExperimentalInfoBar.Message = L("设备控制仍处于实验阶段，请确认型号后再执行写入命令。");
        SelectModelButton.Content = L("选择型号");
        NoFeatureTextBlock.Text = L("当前设备类型暂未定义控制功能。");
    }

    /// <summary>
    /// When the model is not a Cobra, any pending Cobra load is cancelled and all three status
    /// lines are blanked. The no-feature text is shown only when the Cobra panel is hidden and the
    /// feature list is empty.
    /// </summary>
    private void ConfigureCobraControlVisibility(bool isCobra)
    {
        CobraControlPanel.Visibility = isCobra ? Visibility.Visible : Visibility.Collapsed;
        FeatureItemsControl.Visibility = isCobra ? Visibility.Collapsed : Visibility.Visible;
        NoFeatureTextBlock.Visibility = !isCobra && _featureItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!isCobra)
        {
            _cobraLoadCts?.Cancel();
            SetCobraStatus(string.Empty);
            SetCobraKeepAliveStatus(string.Empty);
            SetCobraDpiHotkeyStatus(string.Empty);
            return;
        }

        FeatureSectionTitleTextBlock.Text = L("Razer Cobra HyperSpeed 控制");
        // The load is started without awaiting, so it runs on after the refresh returns;
        // _cobraLoadCts is what the non-Cobra branch cancels.
        _ = LoadCobraProfilesAndStateAsync();
    }

    /// <summary>
    /// A false result only hides the Viper panel and leaves the feature list visibility as the
    /// Cobra method set it.
    /// </summary>
    private void ConfigureViperV4ProControlVisibility(bool isViper)
    {
        ViperV4ProControlPanel.Visibility = isViper ? Visibility.Visible : Visibility.Collapsed;
        if (!isViper)
        {
            return;
        }

        FeatureItemsControl.Visibility = Visibility.Collapsed;
        NoFeatureTextBlock.Visibility = Visibility.Collapsed;
        FeatureSectionTitleTextBlock.Text = L("Razer Viper V4 Pro 控制");
        // Started without awaiting, like the Cobra load, after the title and visibility are set.
        _ = LoadViperV4ProProfileAsync();
    }
}
