/*
 * Builds a WinUI editor for one dock or mouse target. It reads the target's live settings through
 * the DevicePowerMonitor session, shows them in controls, and sends each user change back to the
 * device after a short debounce. Control events call QueueEdit, which collects setting kinds in a
 * set and restarts a 300 ms timer. The timer tick sends each pending kind through Run, which
 * allows one operation at a time and disables the controls while it runs. Local profiles are
 * cloned drafts saved through ProfileStorage, and saving one never sends anything to the device.
 */
using DeviceProfiles;
using Core;
using EasyBluetooth.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI;

namespace EasyBluetooth.Views;

/// <summary>
/// One CancellationTokenSource covers every device and storage call. Dispose cancels it and sets
/// _disposed, after which Run and QueueEdit return without doing anything.
/// </summary>
internal sealed class RazerDockObjectEditor : UserControl, IDisposable
{
    private readonly StackPanel _root = new() { Spacing = 12 };
    /// <summary>
    /// Profile type tag passed with Key on both load and save, so stored profiles are found only
    /// when both calls use the same tag.
    /// </summary>
    private const string ProfileType = "razer-dock-control-v1";
    private readonly DevicePowerMonitor _session;
    private readonly DeviceIdentity2 _target;
    private readonly LightingController _runtime;
    private readonly ProfileStorage _store;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// In preview mode the editor loads defaults and shows three empty DPI rows. Run refuses every
    /// operation except the initial open-read.
    /// </summary>
    private readonly bool _preview;
    /// <summary>
    /// Container of stored profiles plus LastKnownState, which records the last values read from
    /// the device. It is replaced wholesale by LoadAsync.
    /// </summary>
    private ProfileState<ProfileSettings, LightingSettings2> _profiles = new();
    /// <summary>
    /// Working copy cloned from a stored profile. Edits change only this copy, and Persist copies
    /// it back into _profiles.
    /// </summary>
    private ProfileSettings _draft = new();
    private readonly ComboBox _profileSelector = new() { Header = "本地配置", DisplayMemberPath = "Name", MinWidth = 170 };
    private readonly TextBox _profileName = new() { Header = "配置名称", MaxLength = 80 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Text = "读取设备设置后，操作即可生效" };
    private readonly TextBlock _liveStatus = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.75 };
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly ToggleSwitch _enabled = new() { Header = "灯光", OnContent = "开启", OffContent = "关闭" };
    private readonly Slider _brightness = new() { Header = "亮度（%）", Minimum = 0, Maximum = 100, StepFrequency = 1 };
    private readonly ComboBox _effect = new() { Header = "灯效", PlaceholderText = "保留当前灯效；选择后生效", ItemsSource = new[] { "静态", "呼吸", "光谱循环", "波浪" } };
    private readonly ColorPicker _color = new() { IsAlphaEnabled = false, IsMoreButtonVisible = true, IsColorSliderVisible = true, MaxWidth = 380 };
    private readonly ComboBox _speed = new() { Header = "速度", ItemsSource = new[] { "慢（8秒）", "标准（4秒）", "快（2秒）" } };
    private readonly ToggleSwitch _reverse = new() { Header = "反向波浪" };
    private readonly CheckBox _displayOff = new() { Content = "显示器关闭时关闭灯光" };
    private readonly CheckBox _idleOff = new() { Content = "闲置后关闭灯光" };
    private readonly NumberBox _idleSeconds = new() { Header = "闲置时间（秒，1～900）", Minimum = 1, Maximum = 900, SmallChange = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
    private readonly ToggleSwitch _dimming = new() { Header = "无线模式智能调光" };
    private readonly ComboBox _dimLevel = new() { Header = "移动鼠标时的亮度", ItemsSource = new[] { "0%", "25%", "50%" } };
    private readonly StackPanel _dpiRows = new() { Spacing = 8 };
    /// <summary>
    /// One X/Y NumberBox pair per DPI stage, rebuilt by ResizeDpi. CapturePerformance compares its
    /// count with _stageCount to detect a stage count that was never applied.
    /// </summary>
    private readonly List<(NumberBox X, NumberBox Y)> _dpi = [];
    private readonly NumberBox _stageCount = new() { Header = "DPI 档位数", Minimum = 1, Maximum = 6, Value = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
    private readonly ComboBox _current = new() { Header = "当前档位" };
    private readonly ComboBox _polling = new() { Header = "回报率（Hz）", ItemsSource = ModelCatalog.SupportedModel.PollingRates };
    private readonly ComboBox _tracking = new() { Header = "智能追踪", ItemsSource = new[] { "低", "高" }, PlaceholderText = "选择后直接生效" };
    private readonly NumberBox _sleepSeconds = new() { Header = "鼠标硬件休眠时间（秒，1～600）", Minimum = 1, Maximum = 600, SmallChange = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
    /// <summary>
    /// Every button made by Buttons is added here so Run can disable all of them during an
    /// operation.
    /// </summary>
    private readonly List<Button> _operationButtons = [];
    private readonly DispatcherTimer _editTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// A set of setting kinds waiting for the debounce tick. Repeated changes of one kind within
    /// the window are sent only once.
    /// </summary>
    private readonly HashSet<string> _pending = [];
    /// <summary>
    /// Becomes true only after the first load finishes. Control events fired while initial values
    /// are filled in therefore never reach the device.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Raised around programmatic control updates. QueueEdit and the profile selector ignore events
    /// while it is set.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Held by Run for the length of one operation. A tick that arrives while it is set returns
    /// without stopping the timer, so the pending kinds are retried on the next tick.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only after a successful DPI read. CapturePerformance refuses to build settings before
    /// that, so empty rows are never uploaded.
    /// </summary>
    private bool _readPerformance;
    private bool _disposed;
    /// <summary>
    /// Keeps the Loaded handler from reading the device again if the control is loaded a second
    /// time.
    /// </summary>
    private bool _loaded;
    private bool _fresh;
    /// <summary>
    /// Last smart dimming state read back from the device, or null when unknown. Null disables both
    /// dimming controls.
    /// </summary>
    private (bool Enabled, int Percent)? _observedDimming;
    private UIElementCollection Children => _root.Children;
    /// <summary>
    /// Combines physical key, role and the model PID as four uppercase hex digits. For example, PID
    /// 165 formats as 00A5.
    /// </summary>
    private string Key => $"{_target.PhysicalKey}/{_target.Role}/{_target.ModelPid:X4}";
    /// <summary>
    /// A dock gets only the lighting card. Any other role gets a pivot with performance, lighting,
    /// calibration and power pages. All control events are wired after the layout is built.
    /// </summary>
    public RazerDockObjectEditor(
        DevicePowerMonitor session,
        DeviceIdentity2 target,
        LightingController runtime,
        ProfileStorage store,
        bool preview = false)
    {
        _session = session;
        _target = target;
        _runtime = runtime;
        _store = store;
        _preview = preview;
        Content = _root;
        Margin = new Thickness(12);
        StackPanel profileCard = new() { Spacing = 8 };
        profileCard.Children.Add(_profileSelector);
        profileCard.Children.Add(_profileName);
        profileCard.Children.Add(Buttons(("新建", NewProfile), ("删除", DeleteProfile), ("保存本地配置", SaveDraft)));
        Children.Add(Card(profileCard));
        Children.Add(_status);
        Children.Add(_liveStatus);
        // Refreshes the live power and runtime line once per second while the editor is loaded.
        _statusTimer.Tick += (_, _) => UpdateLiveStatus();
        if (target.Role == DeviceRole.Dock) Children.Add(BuildLighting());
        else
        {
            Pivot pivot = new();
            pivot.Items.Add(new PivotItem { Header = "性能", Content = BuildPerformance() });
            pivot.Items.Add(new PivotItem { Header = "灯光", Content = BuildLighting() });
            StackPanel calibration = new() { Spacing = 12 };
            calibration.Children.Add(_tracking);
            calibration.Children.Add(new TextBlock { Text = "控制当前配对鼠标的智能追踪高度；不会进行表面扫描或写入板载槽。", TextWrapping = TextWrapping.Wrap });
            pivot.Items.Add(new PivotItem { Header = "校准", Content = Card(calibration) });
            StackPanel power = new() { Spacing = 12 };
            power.Children.Add(_sleepSeconds);
            power.Children.Add(new TextBlock { Text = "设置鼠标自身进入省电休眠的时间。此设置由设备执行，软件闲置关灯仍单独设置。", TextWrapping = TextWrapping.Wrap });
            power.Children.Add(Buttons(("读取休眠时间", ReadSleep)));
            pivot.Items.Add(new PivotItem { Header = "电源", Content = Card(power) });
            Children.Add(pivot);
        }
        // Picking a local profile only loads its clone into the controls; nothing is sent to the
        // device.
        _profileSelector.SelectionChanged += (_, _) =>
        {
            if (_loading || _profileSelector.SelectedItem is not ProfileSettings selected) return;
            LogOperation("input", $"select-local-profile:{selected.Name}");
            // Drops edits queued against the previous draft so they are not sent after the swap.
            _pending.Clear();
            _editTimer.Stop();
            _draft = Clone(selected);
            _profiles.SelectedProfileId = selected.Id;
            LoadDraft();
        };
        _effect.SelectionChanged += (_, _) => { UpdateEffectInputs(); QueueEdit("effect", "effectSelection"); };
        // Only whole values resize the rows. The resize runs under _loading so value events from
        // the rebuilt boxes do not queue; one dpi edit is queued afterwards.
        _stageCount.ValueChanged += (_, _) => { if (!_loading && double.IsFinite(_stageCount.Value) && _stageCount.Value == Math.Truncate(_stageCount.Value)) { _loading = true; ResizeDpi((int)_stageCount.Value); _loading = false; QueueEdit("dpi", "stageCount"); } };
        // Turning the light off remembers a nonzero brightness. Turning it on at zero restores
        // that value, e.g. 60. The restore fires its own brightness event, which merges into the
        // same pending kind.
        _enabled.Toggled += (_, _) =>
        {
            if (_loading) return;
            if (!_enabled.IsOn && _brightness.Value > 0) _draft.Lighting.LastNonZeroBrightness = (int)_brightness.Value;
            if (_enabled.IsOn && _brightness.Value == 0) _brightness.Value = _draft.Lighting.LastNonZeroBrightness;
            QueueEdit("brightness", "lightingEnabled");
        };
        _brightness.ValueChanged += (_, _) => QueueEdit("brightness", "brightness");
        _current.SelectionChanged += (_, _) => QueueEdit("dpi", "currentStage");
        _polling.SelectionChanged += (_, _) => QueueEdit("polling", "pollingHz");
        _tracking.SelectionChanged += (_, _) => QueueEdit("tracking", "trackingHeight");
        _color.ColorChanged += (_, _) => QueueEdit("effect", "colorRgb");
        _speed.SelectionChanged += (_, _) => QueueEdit("effect", "effectSpeed");
        _reverse.Toggled += (_, _) => QueueEdit("effect", "waveDirection");
        _displayOff.Checked += (_, _) => QueueEdit("policy", "displayOffChecked");
        _displayOff.Unchecked += (_, _) => QueueEdit("policy", "displayOffChecked");
        _idleOff.Checked += (_, _) => QueueEdit("policy", "idleOffChecked");
        _idleOff.Unchecked += (_, _) => QueueEdit("policy", "idleOffChecked");
        _sleepSeconds.ValueChanged += (_, _) => QueueEdit("sleep", "sleepSeconds");
        _idleSeconds.ValueChanged += (_, _) => QueueEdit("policy", "idleSeconds");
        _dimming.Toggled += (_, _) => QueueEdit("dimming", "smartDimmingEnabled");
        _dimLevel.SelectionChanged += (_, _) => QueueEdit("dimming", "smartDimmingPercent");
        // Drains the set before awaiting, so changes made while sends run start a new debounce
        // round. Each kind goes through its own Run, and Run catches failures, so one failed kind
        // does not stop the next.
        _editTimer.Tick += async (_, _) =>
        {
            if (_busy || _disposed) return; _editTimer.Stop();
            string[] edits = _pending.ToArray(); _pending.Clear();
            foreach (string edit in edits) await Run(() => SendEdit(edit), $"send-{edit}");
        };
        // Status updates start before the read. _ready stays false if the editor was disposed
        // during the first read.
        Loaded += async (_, _) =>
        {
            if (_loaded) return; _loaded = true;
            _statusTimer.Start(); UpdateLiveStatus();
            await Run(LoadAsync, "open-read");
            _ready = !_disposed;
        };
    }
    private void UpdateLiveStatus()
    {
        string power = _session.Power.State switch
        {
            PowerState.OnCharger => "在座",
            PowerState.OnBattery => "离座",
            _ => "未知"
        };
        _liveStatus.Text = $"在座供电：{power}；{_session.PowerMonitorStatus}；{_runtime.GetStatus(_target)}";
    }
    /// <summary>
    /// JSON round trip gives a deep copy, so editing the draft never changes the stored profile
    /// object. Only serialised properties survive the copy.
    /// </summary>
    private static ProfileSettings Clone(ProfileSettings profile) => System.Text.Json.JsonSerializer.Deserialize<ProfileSettings>(System.Text.Json.JsonSerializer.Serialize(profile))!;
    /// <summary>
    /// Loaded from markup so the border and fill brushes resolve as theme resources.
    /// </summary>
    private static Border Card(UIElement content) { Border border = (Border)XamlReader.Load("<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Padding='14' CornerRadius='8' BorderThickness='1' BorderBrush='{ThemeResource CardStrokeColorDefaultBrush}' Background='{ThemeResource LayerFillColorDefaultBrush}' />"); border.Child = content; return border; }
    /// <summary>
    /// Each button runs its action through Run and passes the button caption as the operation name
    /// written to the log.
    /// </summary>
    private UIElement Buttons(params (string Name, Func<Task> Action)[] actions)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach ((string name, Func<Task> action) in actions)
        {
            Button button = new() { Content = name };
            button.Click += async (_, _) => await Run(action, name);
            _operationButtons.Add(button);
            panel.Children.Add(button);
        }
        return panel;
    }
    /// <summary>
    /// The display-off checkbox is disabled, with a note, when the runtime cannot observe display
    /// state. Dimming controls are added only for a mouse.
    /// </summary>
    private UIElement BuildLighting()
    {
        StackPanel panel = new() { Spacing = 12 };
        foreach (UIElement child in new UIElement[] { _enabled, _brightness, _effect, _color, _speed, _reverse, _displayOff, _idleOff, _idleSeconds })
            panel.Children.Add(child);
        _displayOff.IsEnabled = _runtime.DisplayStateAvailable;
        if (!_runtime.DisplayStateAvailable) panel.Children.Add(new TextBlock { Text = "当前无法监听显示器状态，关屏关灯暂不可用。", TextWrapping = TextWrapping.Wrap });
        if (_target.Role == DeviceRole.Mouse)
        {
            panel.Children.Add(_dimming); panel.Children.Add(_dimLevel);
        }
        panel.Children.Add(new TextBlock { Text = "设置操作直接生效。只有选择灯效或操作颜色、速度、方向才接管灯效；亮度和关灯策略保留原效果。软件关灯和动态灯效需要应用保持运行。重启后自动恢复已应用的灯效；仅切换或保存本地草稿不会应用。", TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
        panel.Children.Add(Buttons(("读取设备亮度", ReadBrightness)));
        return Card(panel);
    }
    private UIElement BuildPerformance()
    {
        StackPanel panel = new() { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "DPI需先成功读取档位；回报率可独立修改。操作后分别发送，仅修改运行档，不写入板载槽。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(_stageCount); panel.Children.Add(_current); panel.Children.Add(_dpiRows); panel.Children.Add(_polling);
        panel.Children.Add(Buttons(("读取性能配置", ReadPerformance)));
        return Card(panel);
    }
    /// <summary>
    /// Returns immediately if another operation is running or the editor is disposed. Cancellations
    /// and failures are shown in the status text and logged, not rethrown, so callers such as the
    /// tick loop keep going. The finally block restores the controls unless disposed.
    /// </summary>
    private async Task Run(Func<Task> action, string operation)
    {
        if (_busy || _disposed) return;
        if (_preview && operation != "open-read") { _status.Text = "当前为功能预览，未向设备发送命令。"; return; }
        LogOperation("begin", operation);
        _busy = true; foreach (Button button in _operationButtons) button.IsEnabled = false; IsEnabled = false; _profileSelector.IsEnabled = false;
        try { await action(); LogOperation("completed", operation); }
        catch (OperationCanceledException) { LogOperation("cancelled", operation); if (!_disposed) _status.Text = "操作已取消。"; }
        catch (Exception ex)
        {
            LogOperation("failed", operation);
            if (!_disposed) _status.Text = "设置未完成，请重新读取：" + ex.Message;
            Logger.LogError("[Razer Dock UI] " + ex.Message);
        }
        finally { _busy = false; if (!_disposed) { IsEnabled = true; foreach (Button button in _operationButtons) button.IsEnabled = true; _profileSelector.IsEnabled = true; } }
    }
    /// <summary>
    /// Creates one default profile when none are stored, then uses the selected profile or the
    /// first. It then reads brightness and, for a mouse, sleep, performance and dimming. Each read
    /// failure is collected instead of stopping the load. Everything runs under _loading so the
    /// reads queue no edits.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_preview)
        {
            // Preview never touches the store or device; the three DPI rows stay empty.
            LoadDraft(); _loading = true; _stageCount.Value = 3; ResizeDpi(3); _loading = false;
            _status.Text = "功能预览：空白值未从设备读取；操作不会写入设备。";
            return;
        }
        _profiles = await _store.LoadAsync<ProfileSettings, LightingSettings2>(Key, ProfileType, _lifetime.Token);
        _profiles.Profiles ??= [];
        _fresh = _profiles.Profiles.Count == 0; if (_fresh) _profiles.Profiles.Add(new ProfileSettings());
        // Falls back to the first profile when SelectedProfileId matches none.
        _draft = Clone(_profiles.Profiles.FirstOrDefault(p => p.Id == _profiles.SelectedProfileId) ?? _profiles.Profiles[0]);
        RefreshProfiles(); LoadDraft();
        _loading = true; _status.Text = "已加载本地草稿；" + _runtime.GetStatus(_target);
        List<string> errors = [];
        try { await ReadBrightness(); }
        catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add("亮度读取失败：" + ex.Message); }
        if (_target.Role == DeviceRole.Mouse)
        {
            try { await ReadSleep(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add("休眠读取失败：" + ex.Message); }
            try { await ReadPerformance(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add("性能读取失败：" + ex.Message); }
            try { await ReadDimming(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { SetDimmingUnknown(); errors.Add("智能调光读取失败：" + ex.Message); }
        }
        LightingSettings? active = _runtime.GetConfig(_target);
        // An active runtime lighting config overrides the stored draft's lighting. The active
        // effect is then shown in the effect box.
        if (active != null) { _draft.Lighting = active; LoadDraft(true); }
        _fresh = false; _loading = false;
        if (errors.Count > 0) _status.Text = string.Join("\n", errors) + "\n未使用默认值写入设备。";
    }
    /// <summary>
    /// Clearing ItemsSource first makes the box re-read the same list after it was changed in
    /// place. The selection is set under _loading so the selector handler does not reload the
    /// draft.
    /// </summary>
    private void RefreshProfiles()
    {
        _loading = true; _profileSelector.ItemsSource = null; _profileSelector.ItemsSource = _profiles.Profiles;
        _profileSelector.SelectedItem = _profiles.Profiles.FirstOrDefault(p => p.Id == _draft.Id);
        _loading = false;
    }
    /// <summary>
    /// Writes the draft into the controls under _loading. The effect box stays empty (-1) unless
    /// the active effect is being shown and the runtime has custom frames. That way an effect is
    /// taken over only when the user picks one.
    /// </summary>
    private void LoadDraft(bool showActiveEffect = false)
    {
        _loading = true;
        _profileName.Text = _draft.Name;
        LightingSettings state = _draft.Lighting;
        _enabled.IsOn = state.Enabled;
        _brightness.Value = state.Brightness;
        _effect.SelectedIndex = showActiveEffect && _runtime.HasCustomFrames(_target) ? (int)state.Effect : -1;
        // Maps a period of 8 s to slow and 2 s to fast. Any other period shows as standard.
        _speed.SelectedIndex = state.PeriodSeconds == 8 ? 0 : (state.PeriodSeconds == 2 ? 2 : 1);
        byte[] rgb = state.GetColorBytes(); _color.Color = Color.FromArgb(255, rgb[0], rgb[1], rgb[2]);
        _reverse.IsOn = state.Reverse;
        _displayOff.IsChecked = state.OffWhenDisplayOff; _idleOff.IsChecked = state.OffWhenIdle;
        _idleSeconds.Value = state.IdleSeconds;
        // Outside preview the dimming controls show the state read from the device, not the draft.
        if (_preview) { _dimming.IsOn = state.SmartDimming; _dimLevel.SelectedIndex = state.DimmingPercent == 50 ? 2 : (state.DimmingPercent == 25 ? 1 : 0); }
        else ShowDimming();
        _tracking.SelectedIndex = _draft.TrackingHigh == null ? -1 : (_draft.TrackingHigh.Value ? 1 : 0);
        // Uses stored seconds first, otherwise minutes times 60 (e.g. 5 becomes 300). With
        // neither, NaN leaves the box empty.
        _sleepSeconds.Value = _draft.SleepSeconds ?? (_draft.SleepMinutes == null ? double.NaN : _draft.SleepMinutes.Value * 60);
        // Uses DPI settings from the draft, then from the last device read. If neither exists, the
        // rows are cleared.
        if (_draft.Performance != null) SetPerformance(_draft.Performance);
        else if (_profiles.LastKnownState?.Performance != null) SetPerformance(_profiles.LastKnownState.Performance);
        else { _dpi.Clear(); _dpiRows.Children.Clear(); _current.ItemsSource = null; _polling.SelectedItem = null; }
        _loading = false; UpdateEffectInputs();
    }
    /// <summary>
    /// Color shows for indices 0 and 1, speed for indices above 0, and reverse only for index 3.
    /// With no effect chosen (-1), all three are hidden.
    /// </summary>
    private void UpdateEffectInputs()
    {
        _color.Visibility = _effect.SelectedIndex is >= 0 and <= 1 ? Visibility.Visible : Visibility.Collapsed;
        _speed.Visibility = _effect.SelectedIndex <= 0 ? Visibility.Collapsed : Visibility.Visible;
        _reverse.Visibility = _effect.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Copies the controls into the draft lighting and throws on an invalid idle time before
    /// Validate runs. An empty effect box keeps the draft's previous effect.
    /// </summary>
    private void CaptureLighting()
    {
        LightingSettings state = _draft.Lighting; state.Enabled = _enabled.IsOn; state.Brightness = (int)_brightness.Value;
        if (state.Brightness > 0) state.LastNonZeroBrightness = state.Brightness;
        if (_effect.SelectedIndex >= 0) state.Effect = (LightingEffect)_effect.SelectedIndex;
        // Speed index 0 becomes 8 s and index 2 becomes 2 s. Any other index, including none,
        // becomes 4 s.
        state.PeriodSeconds = _speed.SelectedIndex == 0 ? 8 : (_speed.SelectedIndex == 2 ? 2 : 4);
        // Formats the color as six hex digits, e.g. R=255, G=128, B=0 gives #FF8000.
        Color c = _color.Color; state.Color = $"#{c.R:X2}{c.G:X2}{c.B:X2}"; state.Reverse = _reverse.IsOn;
        // Display-off is forced false when the display state cannot be observed, even if the box
        // is checked.
        state.OffWhenDisplayOff = _runtime.DisplayStateAvailable && _displayOff.IsChecked == true; state.OffWhenIdle = _idleOff.IsChecked == true;
        if (!double.IsFinite(_idleSeconds.Value) || _idleSeconds.Value != Math.Truncate(_idleSeconds.Value)) throw new ArgumentException("闲置时间需要1～900的整数秒。");
        state.IdleSeconds = (int)_idleSeconds.Value; state.SmartDimming = _dimming.IsOn;
        state.DimmingPercent = _dimLevel.SelectedIndex == 1 ? 25 : (_dimLevel.SelectedIndex == 2 ? 50 : 0);
        state.Validate();
    }
    /// <summary>
    /// Requires a non-blank name. Replaces the profile with the same Id or appends a new one,
    /// stores clones, then saves the whole container.
    /// </summary>
    private async Task Persist()
    {
        if (string.IsNullOrWhiteSpace(_profileName.Text)) throw new ArgumentException("请输入配置名称。");
        _draft.Name = _profileName.Text.Trim(); int index = _profiles.Profiles.FindIndex(p => p.Id == _draft.Id);
        if (index >= 0) _profiles.Profiles[index] = Clone(_draft); else _profiles.Profiles.Add(Clone(_draft));
        _profiles.SelectedProfileId = _draft.Id;
        await _store.SaveAsync(Key, ProfileType, _profiles, _lifetime.Token);
        RefreshProfiles();
    }
    /// <summary>
    /// DPI settings are saved only after a successful read. Tracking is saved as null when no level
    /// is chosen.
    /// </summary>
    private async Task SaveDraft()
    {
        CaptureLighting();
        if (_readPerformance) _draft.Performance = CapturePerformance();
        _draft.TrackingHigh = _tracking.SelectedIndex < 0 ? null : _tracking.SelectedIndex == 1;
        await Persist(); _status.Text = "本地配置已保存，设备未更改。";
    }
    /// <summary>
    /// Copies the current draft under a new Id, numbered one past the profile count. With two
    /// profiles the new name ends in 3.
    /// </summary>
    private async Task NewProfile()
    {
        _draft = Clone(_draft); _draft.Id = Guid.NewGuid().ToString("N"); _draft.Name = "配置 " + (_profiles.Profiles.Count + 1);
        _profileName.Text = _draft.Name; await Persist(); LoadDraft();
    }
    /// <summary>
    /// Refuses to delete the last profile. After removal the draft switches to the first remaining
    /// profile and the change is persisted.
    /// </summary>
    private async Task DeleteProfile()
    {
        if (_profiles.Profiles.Count <= 1) throw new InvalidOperationException("至少保留一个配置。");
        _profiles.Profiles.RemoveAll(p => p.Id == _draft.Id);
        _draft = Clone(_profiles.Profiles[0]); _profileName.Text = _draft.Name;
        await Persist(); LoadDraft(); _status.Text = "已删除本地配置，设备未更改。";
    }
    /// <summary>
    /// The runtime's active config takes precedence over the level read from the device. The read
    /// value is used only when no config is active. The previous _loading value is restored
    /// afterwards so nested calls inside LoadAsync keep suppressing edits.
    /// </summary>
    private async Task ReadBrightness()
    {
        int actual = await _session.RunOnDeviceAsync(_target, (t, ct) => DeviceCommands.ReadLevelAsync(t, _target.Role, ct), _lifetime.Token);
        _profiles.LastKnownState ??= new(); _profiles.LastKnownState.Brightness = actual;
        bool oldLoading = _loading; _loading = true;
        LightingSettings? active = _runtime.GetConfig(_target);
        if (active != null) _draft.Lighting = active; else _draft.Lighting.SetBrightness(actual);
        _brightness.Value = _draft.Lighting.Brightness; _enabled.IsOn = _draft.Lighting.Enabled; _loading = oldLoading;
        Logger.Log($"[Razer Dock Brightness Observation] physical={_target.PhysicalKey}, target={(_target.Role == DeviceRole.Mouse ? "mouse" : "dock")}, observedBrightness={actual}, savedEnabled={_draft.Lighting.Enabled}, savedBrightness={_draft.Lighting.Brightness}, lastNonZeroBrightness={_draft.Lighting.LastNonZeroBrightness}, action=read-only, switchUnchanged=True");
        // A zero reading leaves the user's switch and saved brightness unchanged. The status only
        // notes possible causes.
        _status.Text = $"设备实际亮度：{actual}%；" + (actual == 0 ? "零亮度可能来自休眠、调光或关灯策略，保留用户灯光开关和设置亮度；" : "") + _runtime.GetStatus(_target);
    }
    /// <summary>
    /// Dimming percent 50 maps to index 2 and 25 to index 1; anything else maps to 0. A known state
    /// is also copied into the draft lighting.
    /// </summary>
    private void ShowDimming()
    {
        bool oldLoading = _loading; _loading = true;
        _dimming.Header = _observedDimming == null ? "无线模式智能调光（状态未知，重新进入页面读取）" : "无线模式智能调光";
        _dimming.IsEnabled = _dimLevel.IsEnabled = _observedDimming != null;
        _dimming.IsOn = _observedDimming?.Enabled == true;
        _dimLevel.SelectedIndex = _observedDimming == null ? -1 : (_observedDimming.Value.Percent == 50 ? 2 : (_observedDimming.Value.Percent == 25 ? 1 : 0));
        if (_observedDimming != null)
        {
            _draft.Lighting.SmartDimming = _observedDimming.Value.Enabled;
            _draft.Lighting.DimmingPercent = _observedDimming.Value.Percent;
        }
        _loading = oldLoading;
    }
    private void SetDimmingUnknown() { _observedDimming = null; ShowDimming(); }
    /// <summary>
    /// Stores the read-back state in both _observedDimming and LastKnownState, then updates the
    /// controls.
    /// </summary>
    private async Task ReadDimming()
    {
        (bool Enabled, int Percent) actual = await _session.RunOnDeviceAsync(_target, DeviceCommands.ReadModeAsync, _lifetime.Token);
        _observedDimming = actual;
        _profiles.LastKnownState ??= new(); _profiles.LastKnownState.SmartDimming = actual.Enabled; _profiles.LastKnownState.DimmingPercent = actual.Percent;
        ShowDimming();
    }
    /// <summary>
    /// Does nothing while no effect is chosen. Otherwise it hands the captured lighting to the
    /// runtime. The status text depends on the current power state.
    /// </summary>
    private async Task ApplyLighting()
    {
        if (_effect.SelectedIndex < 0) return; CaptureLighting(); await _runtime.SetConfigAsync(_session, _target, _draft.Lighting, _lifetime.Token);
        _status.Text = _session.Power.State == PowerState.OnCharger
            ? "普通灯效已记录；在座时按电量显示充电灯效，离座后恢复。"
            : _session.PowerMonitorConfigured && _session.Power.State == PowerState.Unknown
                ? "灯效已记录；在座供电状态未知，请放上或拿下鼠标以同步事件。"
                : "所选灯效已启用，后台保持中。";
    }
    /// <summary>
    /// Ignores counts outside 1 to 6. Existing values are kept for surviving stages, and new stages
    /// start empty. The current stage is clamped, so a third-stage selection becomes the second
    /// when the count is 2, and no selection becomes the first.
    /// </summary>
    private void ResizeDpi(int count)
    {
        if (count is < 1 or > 6) return;
        (double X, double Y)[] previous = _dpi.Select(p => (p.X.Value, p.Y.Value)).ToArray();
        _dpi.Clear(); _dpiRows.Children.Clear();
        for (int i = 0; i < count; i++)
        {
            StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            NumberBox x = new() { Header = $"第{i + 1}档 X", Minimum = 100, Maximum = 26000, Value = i < previous.Length ? previous[i].X : double.NaN, Width = 135 };
            NumberBox y = new() { Header = "Y", Minimum = 100, Maximum = 26000, Value = i < previous.Length ? previous[i].Y : double.NaN, Width = 135 };
            int stage = i + 1;
            // Each box queues a dpi edit labelled with its one-based stage number for the log.
            x.ValueChanged += (_, _) => QueueEdit("dpi", $"stage{stage}.X"); y.ValueChanged += (_, _) => QueueEdit("dpi", $"stage{stage}.Y");
            _dpi.Add((x, y)); row.Children.Add(x); row.Children.Add(y); _dpiRows.Children.Add(row);
        }
        int old = _current.SelectedIndex; _current.ItemsSource = Enumerable.Range(1, count).ToArray(); _current.SelectedIndex = Math.Clamp(old, 0, count - 1);
    }
    /// <summary>
    /// Setting _stageCount raises its handler, so callers hold _loading to keep the rows from being
    /// rebuilt twice and to avoid queuing edits. CurrentStage is one-based and becomes a zero-based
    /// index.
    /// </summary>
    private void SetPerformance(PerformanceSettings state)
    {
        _stageCount.Value = state.Stages.Count; ResizeDpi(state.Stages.Count);
        for (int i = 0; i < state.Stages.Count; i++) { _dpi[i].X.Value = state.Stages[i].DpiX; _dpi[i].Y.Value = state.Stages[i].DpiY; }
        _current.SelectedIndex = state.CurrentStage - 1; _polling.SelectedItem = state.PollingRate;
    }
    /// <summary>
    /// Requires a prior successful read, and a row count equal to _stageCount. Polling falls back
    /// to 1000 when nothing is selected. Every DPI value must be a whole number before Validate
    /// checks it against the model.
    /// </summary>
    private PerformanceSettings CapturePerformance()
    {
        if (!_readPerformance) throw new InvalidOperationException("请先成功读取实际性能配置。");
        if (_stageCount.Value != _dpi.Count) throw new ArgumentException("档位数需要是 1～6 的整数。");
        PerformanceSettings state = new() { CurrentStage = _current.SelectedIndex + 1, PollingRate = _polling.SelectedItem is int r ? r : 1000 };
        foreach ((NumberBox x, NumberBox y) in _dpi)
        {
            if (!double.IsFinite(x.Value) || !double.IsFinite(y.Value) || x.Value != Math.Truncate(x.Value) || y.Value != Math.Truncate(y.Value)) throw new ArgumentException("每档 X/Y DPI 都需要整数。");
            state.Stages.Add(new() { DpiX = (int)x.Value, DpiY = (int)y.Value });
        }
        state.Validate(ModelCatalog.SupportedModel); return state;
    }
    /// <summary>
    /// DPI and polling are read separately, so one can succeed when the other fails. Both failures
    /// are collected and thrown together for Run to report.
    /// </summary>
    private async Task ReadPerformance()
    {
        List<string> errors = [];
        try
        {
            PerformanceSettings state = await _session.RunOnDeviceAsync(_target, DeviceCommands.ReadProgramAsync, _lifetime.Token);
            _readPerformance = true;
            _profiles.LastKnownState ??= new(); _profiles.LastKnownState.Performance = state; _draft.Performance = state;
            bool oldLoading = _loading; _loading = true;
            // Keeps the polling selection through SetPerformance; the separate polling read below
            // sets it.
            object? polling = _polling.SelectedItem; SetPerformance(state); _polling.SelectedItem = polling; _loading = oldLoading;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add("DPI读取失败：" + ex.Message); }
        try
        {
            int polling = await _session.RunOnDeviceAsync(_target, (t, ct) => DeviceCommands.ReadBandAsync(t, ct), _lifetime.Token);
            bool oldLoading = _loading; _loading = true; _polling.SelectedItem = polling; _loading = oldLoading;
            if (_draft.Performance != null) _draft.Performance.PollingRate = polling;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add("回报率读取失败：" + ex.Message); }
        if (errors.Count > 0) throw new InvalidOperationException(string.Join("\n", errors));
        _status.Text = "已读取DPI和回报率，后续操作分别直接生效。";
    }
    /// <summary>
    /// Logs a snapshot of every control value, including each DPI pair as stage:X/Y.
    /// </summary>
    private void LogOperation(string phase, string operation)
    {
        string pairs = string.Join(";", _dpi.Select((p, i) => $"{i + 1}:{p.X.Value}/{p.Y.Value}"));
        Logger.Log($"[Razer Dock UI Operation] physical={_target.PhysicalKey}, target={(_target.Role == DeviceRole.Dock ? "dock" : "mouse")}, pid={_target.ModelPid:X4}, generation={_target.Generation}, phase={phase}, operation={operation}, profile={_profileName.Text}, enabled={_enabled.IsOn}, brightness={_brightness.Value}, effectIndex={_effect.SelectedIndex}, effect={_effect.SelectedItem}, rgb={_color.Color.R:X2}{_color.Color.G:X2}{_color.Color.B:X2}, speedIndex={_speed.SelectedIndex}, reverse={_reverse.IsOn}, displayMonitorAvailable={_runtime.DisplayStateAvailable}, displayOffChecked={_displayOff.IsChecked}, displayCheckboxEffectiveEnabled={_displayOff.IsEnabled}, idleOffChecked={_idleOff.IsChecked}, idleSeconds={_idleSeconds.Value}, smartDimming={_dimming.IsOn}, dimIndex={_dimLevel.SelectedIndex}, stageCount={_stageCount.Value}, currentStage={_current.SelectedItem}, dpi=[{pairs}], pollingHz={_polling.SelectedItem}, sleepSeconds={_sleepSeconds.Value}, tracking={_tracking.SelectedItem}");
    }
    /// <summary>
    /// Ignores changes before the first load, during programmatic updates and after disposal.
    /// Restarting the timer means a burst of changes is sent 300 ms after the last one.
    /// </summary>
    private void QueueEdit(string kind, string control = "")
    {
        if (!_ready || _loading || _disposed) return;
        LogOperation("input", $"{kind}:{control}");
        _pending.Add(kind); _editTimer.Stop(); _editTimer.Start();
    }
    private async Task SendEdit(string kind)
    {
        Logger.Log($"[Razer Dock UI Edit] physical={_target.PhysicalKey}, role={_target.Role}, pid={_target.ModelPid:X4}, setting={kind}");
        if (kind == "sleep")
        {
            double value = _sleepSeconds.Value;
            if (!double.IsFinite(value) || value != Math.Truncate(value)) throw new ArgumentException("休眠时间需要1～600的整数秒。");
            await _session.RunOnDeviceAsync(_target, async (t, ct) => { await DeviceCommands.SetDelayAsync(t, (int)value, ct); return true; }, _lifetime.Token);
            // Clears minutes so LoadDraft reads the seconds value.
            _draft.SleepSeconds = (int)value; _draft.SleepMinutes = null; _status.Text = "鼠标硬件休眠时间已设置并回读确认。";
            return;
        }
        if (kind == "dpi")
        {
            PerformanceSettings state = CapturePerformance();
            await _session.RunOnDeviceAsync(_target, async (t, ct) => { await DeviceCommands.UploadProgramAsync(t, state, ct); return true; }, _lifetime.Token);
            _draft.Performance = state;
        }
        else if (kind == "polling")
        {
            // Sends nothing when no rate is selected.
            if (_polling.SelectedItem is not int rate) return;
            await _session.RunOnDeviceAsync(_target, async (t, ct) => { await DeviceCommands.VerifyBandAsync(t, rate, ct); return true; }, _lifetime.Token);
            if (_draft.Performance != null) _draft.Performance.PollingRate = rate;
        }
        else if (kind == "tracking") { await ApplyTracking(); return; }
        else if (kind == "effect") { await ApplyLighting(); return; }
        else
        {
            // Brightness, policy and dimming all capture the lighting first, so an invalid idle
            // time stops the send.
            CaptureLighting();
            if (kind == "dimming")
            {
                (bool Enabled, int Percent) requested = (_draft.Lighting.SmartDimming, _draft.Lighting.DimmingPercent);
                // Cleared before sending so a failed read-back leaves the state unknown instead of
                // stale.
                _observedDimming = null;
                try
                {
                    // Sends the requested enabled flag and the code from ModeToCode as a raw
                    // command. The device is then read back.
                    await _session.RunOnDeviceAsync(_target, (t, ct) => t.SendAsync(0x07, 0x13, [1, requested.Enabled ? (byte)1 : (byte)0, DeviceCommands.ModeToCode(requested.Percent)], ct, null), _lifetime.Token);
                    await ReadDimming();
                    // Compares the requested and read-back tuples; a mismatch throws, but the
                    // read-back state is already shown.
                    if (_observedDimming != requested) throw new InvalidOperationException("智能调光回读与请求不一致，已显示设备实际状态。");
                }
                catch
                {
                    // Keeps a read-back state if one was obtained, otherwise marks it unknown.
                    // Rethrowing lets Run show the failure.
                    if (_observedDimming == null) SetDimmingUnknown();
                    throw;
                }
            }
            else await _runtime.UpdateDeviceAsync(_session, _target, _draft.Lighting, kind == "brightness", _lifetime.Token);
        }
        // Maps the kind to a status label; policy and any other kind get their own or a generic
        // one.
        string what = kind switch { "dpi" => "DPI", "polling" => "回报率", "brightness" => "亮度", "policy" => "关灯策略", "dimming" => "智能调光", _ => "设置" };
        _status.Text = $"{what}已更新。本地配置可单独保存。";
    }
    /// <summary>
    /// Throws when no level is chosen. The draft records the level only after the device call
    /// succeeds.
    /// </summary>
    private async Task ApplyTracking()
    {
        if (_tracking.SelectedIndex < 0) throw new InvalidOperationException("请选择低或高。");
        bool high = _tracking.SelectedIndex == 1;
        await _session.RunOnDeviceAsync(_target, async (t, ct) => { await DeviceCommands.SetToggleAsync(t, high, ct); return true; }, _lifetime.Token);
        _draft.TrackingHigh = high;
        _status.Text = "智能追踪已应用：" + (high ? "高" : "低");
    }
    /// <summary>
    /// The raw reading goes into LastKnownState and the status text. Only 1 to 600 seconds is kept
    /// in the draft; other values leave the box empty.
    /// </summary>
    private async Task ReadSleep()
    {
        int seconds = await _session.RunOnDeviceAsync(_target, DeviceCommands.ReadCounterAsync, _lifetime.Token);
        _profiles.LastKnownState ??= new(); _profiles.LastKnownState.SleepSeconds = seconds;
        _draft.SleepSeconds = seconds is >= 1 and <= 600 ? seconds : null;
        _draft.SleepMinutes = null;
        bool oldLoading = _loading; _loading = true;
        _sleepSeconds.Value = _draft.SleepSeconds ?? double.NaN;
        _loading = oldLoading;
        _status.Text = $"设备硬件休眠时间：{seconds}秒。";
    }
    /// <summary>
    /// Marks disposal before cancelling, so Run's finally and any later events skip UI updates.
    /// Cancelling ends any device or storage call in flight.
    /// </summary>
    public void Dispose()
    {
        LogOperation("closed", "editor");
        _disposed = true;
        _statusTimer.Stop();
        _editTimer.Stop();
        _pending.Clear();
        _lifetime.Cancel();
    }
}
