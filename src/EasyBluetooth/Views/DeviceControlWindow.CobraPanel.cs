/*
 * Builds the Cobra mouse control panel in code and loads its local profiles. The panel has a
 * profile row, DPI stage rows, a DPI hotkey toggle, polling-rate and sleep settings, lighting
 * controls and status text, and each control is kept in a window field that other handlers read
 * and write. Every DPI row up to the maximum count is created up front, so UpdateCobraDpiRows can
 * later show or hide rows instead of rebuilding them. LoadCobraProfilesAndStateAsync cancels any
 * earlier load, reads the profile set for the resolved device key and repairs it with
 * EnsureCobraProfileSet. It then pushes the selected profile into the UI and the keep-alive
 * service and writes the repaired set back. NumberBoxes made here hide their clear button after
 * loading by searching their template's visual tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Battery.Protocol;
using App.Controls;
using Core;
using EasyBluetooth.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Windows.ApplicationModel;
using Windows.UI;
using WinRT.Interop;

namespace EasyBluetooth.Views;

public sealed partial class DeviceControlWindow : Window
{
    /// <summary>
    /// Creates every control and stores it in its field, attaches the finished tree to
    /// CobraControlPanel, and only then seeds the initial DPI rows, polling rate, color and status
    /// texts.
    /// </summary>
    private void BuildCobraControlPanel()
    {
        // Repeat calls return here, so the existing controls keep their single set of event
        // subscriptions and no second tree replaces the first.
        if (_cobraUiBuilt)
        {
            return;
        }

        _cobraUiBuilt = true;

        var root = new StackPanel
        {
            Spacing = 14
        };

        root.Children.Add(CreateSectionLabel("\u672c\u5730\u914d\u7f6e\u6587\u4ef6"));

        var profileRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        // The combo shows each item's Label property; its items are supplied elsewhere, not in
        // this method.
        _cobraProfileComboBox = new ComboBox { MinWidth = 180, DisplayMemberPath = "Label" };
        _cobraProfileComboBox.SelectionChanged += CobraProfileComboBox_SelectionChanged;
        _cobraNewProfileButton = new Button { Content = L("新建") };
        _cobraNewProfileButton.Click += CobraNewProfileButton_Click;
        _cobraRenameProfileButton = new Button { Content = L("重命名") };
        _cobraRenameProfileButton.Click += CobraRenameProfileButton_Click;
        _cobraDeleteProfileButton = new Button { Content = L("删除") };
        _cobraDeleteProfileButton.Click += CobraDeleteProfileButton_Click;
        _cobraSaveProfileButton = new Button { Content = L("保存") };
        _cobraSaveProfileButton.Click += CobraSaveProfileButton_Click;
        _cobraApplyButton = new Button { Content = L("应用到设备") };
        _cobraApplyButton.Click += CobraApplyButton_Click;

        profileRow.Children.Add(_cobraProfileComboBox);
        profileRow.Children.Add(_cobraNewProfileButton);
        profileRow.Children.Add(_cobraRenameProfileButton);
        profileRow.Children.Add(_cobraDeleteProfileButton);
        profileRow.Children.Add(_cobraSaveProfileButton);
        profileRow.Children.Add(_cobraApplyButton);
        root.Children.Add(profileRow);

        root.Children.Add(CreateSectionLabel("DPI"));
        var dpiCountRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };

        // Stage choices start with one entry per default stage: with N default stages the items
        // carry values 1 through N.
        _cobraCurrentStageComboBox = new ComboBox
        {
            Header = L("当前档位"),
            Width = 130,
            DisplayMemberPath = "Label",
            ItemsSource = CreateCobraStageOptions(CobraDefaultDpiStages.Length)
        };
        _cobraAddDpiStageButton = new Button
        {
            Content = L("添加档位"),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        _cobraAddDpiStageButton.Click += CobraAddDpiStageButton_Click;
        _cobraApplyDpiButton = new Button
        {
            Content = L("应用"),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        _cobraApplyDpiButton.Click += CobraApplyDpiButton_Click;
        dpiCountRow.Children.Add(_cobraCurrentStageComboBox);
        dpiCountRow.Children.Add(_cobraAddDpiStageButton);
        dpiCountRow.Children.Add(_cobraApplyDpiButton);
        root.Children.Add(dpiCountRow);

        var dpiRows = new StackPanel
        {
            Spacing = 6
        };
        // All four arrays have the maximum stage count and are filled in step, so index i always
        // holds the controls for stage i + 1.
        _cobraDpiRows = new StackPanel[CobraMaxDpiStageCount];
        _cobraDpiXBoxes = new NumberBox[CobraMaxDpiStageCount];
        _cobraDpiYBoxes = new NumberBox[CobraMaxDpiStageCount];
        _cobraDpiDeleteButtons = new Button[CobraMaxDpiStageCount];

        for (var index = 0; index < CobraMaxDpiStageCount; index++)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };

            var label = new TextBlock
            {
                Text = FormatCobraStageLabel(index + 1),
                Width = 56,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The X and Y limits match the ushort range 1 to 65535. Each starts at 800 and steps
            // by 100, which makes LargeChange 500 through CreateNumberBox.
            var xBox = CreateNumberBox(
                header: "X DPI",
                minimum: 1,
                maximum: ushort.MaxValue,
                step: 100,
                value: 800);
            var yBox = CreateNumberBox(
                header: "Y DPI",
                minimum: 1,
                maximum: ushort.MaxValue,
                step: 100,
                value: 800);
            // Tag holds the 1-based stage number, so the one shared delete handler can tell which
            // row's button was clicked.
            var deleteButton = new Button
            {
                Content = L("删除"),
                Tag = index + 1,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            deleteButton.Click += CobraDeleteDpiStageButton_Click;

            row.Children.Add(label);
            row.Children.Add(xBox);
            row.Children.Add(yBox);
            row.Children.Add(deleteButton);

            _cobraDpiRows[index] = row;
            _cobraDpiXBoxes[index] = xBox;
            _cobraDpiYBoxes[index] = yBox;
            _cobraDpiDeleteButtons[index] = deleteButton;
            dpiRows.Children.Add(row);
        }

        root.Children.Add(dpiRows);

        var dpiHotkeyRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        // The initial toggle state and the hotkey button text both come from the current DPI
        // hotkey binding, read once for each.
        _cobraDpiHotkeySwitch = new ToggleSwitch
        {
            Header = L("DPI 快捷切换"),
            OnContent = L("开"),
            OffContent = L("关"),
            IsOn = GetCurrentCobraDpiHotkeyBinding().Enabled,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        _cobraDpiHotkeySwitch.Toggled += CobraDpiHotkeySwitch_Toggled;
        _cobraDpiHotkeyButton = new Button
        {
            Content = GetCurrentCobraDpiHotkeyBinding().Hotkey,
            VerticalAlignment = VerticalAlignment.Bottom,
            MinWidth = 126
        };
        _cobraDpiHotkeyButton.Click += CobraDpiHotkeyButton_Click;
        dpiHotkeyRow.Children.Add(_cobraDpiHotkeySwitch);
        dpiHotkeyRow.Children.Add(_cobraDpiHotkeyButton);
        root.Children.Add(dpiHotkeyRow);
        _cobraDpiHotkeyStatusTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.76
        };
        root.Children.Add(_cobraDpiHotkeyStatusTextBlock);

        root.Children.Add(CreateSectionLabel("\u6027\u80fd\u4e0e\u4f11\u7720"));
        var performanceRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        _cobraPollingRateComboBox = new ComboBox
        {
            Header = L("回报率"),
            Width = 150,
            DisplayMemberPath = "Label",
            ItemsSource = CreateCobraPollingRateOptions()
        };
        // Zero is allowed here, unlike the DPI boxes. The step of 30 gives a LargeChange of 150,
        // and the box starts at 300.
        _cobraSleepSecondsNumberBox = CreateNumberBox(
            header: L("休眠秒数"),
            minimum: 0,
            maximum: ushort.MaxValue,
            step: 30,
            value: 300);
        performanceRow.Children.Add(_cobraPollingRateComboBox);
        performanceRow.Children.Add(_cobraSleepSecondsNumberBox);
        root.Children.Add(performanceRow);

        root.Children.Add(CreateSectionLabel("\u706f\u5149"));
        var lightRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        _cobraLightingPowerSwitch = new ToggleSwitch
        {
            Header = L("灯光"),
            OnContent = L("开"),
            OffContent = L("关")
        };

        var brightnessPanel = new StackPanel { Spacing = 4, Width = 220 };
        brightnessPanel.Children.Add(new TextBlock { Text = L("亮度 %") });
        var brightnessRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // ValueChanged is attached only after Value is set to 100, so the handler does not run for
        // the starting value. That is why the value text below is set to "100" by hand.
        _cobraBrightnessSlider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            StepFrequency = 1,
            SmallChange = 1,
            LargeChange = 10,
            Value = 100,
            Width = 160
        };
        _cobraBrightnessSlider.ValueChanged += CobraBrightnessSlider_ValueChanged;
        _cobraBrightnessValueTextBlock = new TextBlock
        {
            Text = "100",
            Width = 36,
            VerticalAlignment = VerticalAlignment.Center
        };
        brightnessRow.Children.Add(_cobraBrightnessSlider);
        brightnessRow.Children.Add(_cobraBrightnessValueTextBlock);
        brightnessPanel.Children.Add(brightnessRow);

        var colorPanel = new StackPanel { Spacing = 4 };
        colorPanel.Children.Add(new TextBlock { Text = L("静态颜色") });
        _cobraColorPreviewBorder = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(128, 128, 128, 128))
        };
        // The hex text starts as white; UpdateCobraColor(RgbColor.White) near the end of this
        // method sets the color state again once the tree is attached.
        _cobraColorHexTextBlock = new TextBlock
        {
            Text = RgbColor.White.ToHexString(),
            VerticalAlignment = VerticalAlignment.Center
        };
        var colorButtonContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        colorButtonContent.Children.Add(_cobraColorPreviewBorder);
        colorButtonContent.Children.Add(_cobraColorHexTextBlock);
        _cobraColorButton = new Button
        {
            MinWidth = 132,
            Content = colorButtonContent
        };
        _cobraColorButton.Click += CobraColorButton_Click;
        colorPanel.Children.Add(_cobraColorButton);

        lightRow.Children.Add(_cobraLightingPowerSwitch);
        lightRow.Children.Add(brightnessPanel);
        lightRow.Children.Add(colorPanel);
        // The keep-alive switch starts on and gets no Toggled handler in this method.
        _cobraKeepAliveSwitch = new ToggleSwitch
        {
            Header = L("后台保持静态灯光"),
            OnContent = L("开"),
            OffContent = L("关"),
            IsOn = true
        };
        lightRow.Children.Add(_cobraKeepAliveSwitch);
        root.Children.Add(lightRow);

        _cobraKeepAliveStatusTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.76
        };
        root.Children.Add(_cobraKeepAliveStatusTextBlock);

        _cobraStatusTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.76
        };
        root.Children.Add(_cobraStatusTextBlock);

        // The tree is attached before the seeding calls below, so those calls act on controls that
        // are already in the panel.
        CobraControlPanel.Child = root;

        // Shows as many rows as there are default stages, with stage 1 as the current one.
        UpdateCobraDpiRows(CobraDefaultDpiStages.Length, 1);
        SelectOptionByValue(_cobraPollingRateComboBox, PollingRate2.Hz1000);
        UpdateCobraColor(RgbColor.White);
        SetCobraKeepAliveStatus(_cobraKeepAliveService.StatusText);
        SetCobraDpiHotkeyStatus(_deviceControlHotkeyService.StatusText);
    }

    /// <summary>
    /// Text always goes through L here, so callers pass the raw text, including the literal "DPI".
    /// </summary>
    private static TextBlock CreateSectionLabel(string text) => new()
    {
        Text = L(text),
        FontSize = 14,
        FontWeight = FontWeights.SemiBold
    };

    /// <summary>
    /// LargeChange is always five times the step: step 100 gives 500 and step 30 gives 150. Every
    /// box made here hooks the Loaded handler that hides its clear button.
    /// </summary>
    private NumberBox CreateNumberBox(string header, double minimum, double maximum, double step, double value)
    {
        var box = new NumberBox
        {
            Header = header,
            Width = 144,
            Minimum = minimum,
            Maximum = maximum,
            SmallChange = step,
            LargeChange = step * 5,
            Value = value,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
        };
        box.Loaded += DeviceControlNumberBox_Loaded;
        return box;
    }

    /// <summary>
    /// The clear button is hidden once right away and again on a later dispatcher turn. The second
    /// pass covers template parts that are not yet in the visual tree at Loaded, and repeating it
    /// only sets the same properties again.
    /// </summary>
    private void DeviceControlNumberBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not NumberBox numberBox)
        {
            return;
        }

        HideNumberBoxClearButton(numberBox);
        _ = numberBox.DispatcherQueue.TryEnqueue(() => HideNumberBoxClearButton(numberBox));
    }

    /// <summary>
    /// Applying the NumberBox template and then the inner "InputBox" TextBox template makes the
    /// "DeleteButton" part exist to be found. The button is then collapsed to zero width, made
    /// fully transparent, excluded from hit testing and removed from tab order, but it stays in the
    /// tree. If it is not found, nothing changes.
    /// </summary>
    private static void HideNumberBoxClearButton(NumberBox numberBox)
    {
        numberBox.ApplyTemplate();
        FindDescendantByName<TextBox>(numberBox, "InputBox")?.ApplyTemplate();
        if (FindDescendantByName<Button>(numberBox, "DeleteButton") is not { } clearButton)
        {
            return;
        }

        clearButton.Width = 0;
        clearButton.MinWidth = 0;
        clearButton.Padding = new Thickness(0);
        clearButton.Opacity = 0;
        clearButton.IsHitTestVisible = false;
        clearButton.IsTabStop = false;
    }

    /// <summary>
    /// Depth-first search that tests each child before its own subtree, so it returns the first
    /// match in visual-tree order. Names are compared ordinally and case-sensitively, and null
    /// comes back when nothing matches.
    /// </summary>
    private static T? FindDescendantByName<T>(DependencyObject source, string name) where T : FrameworkElement
    {
        var childCount = VisualTreeHelper.GetChildrenCount(source);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(source, index);
            if (child is T element && string.Equals(element.Name, name, StringComparison.Ordinal))
            {
                return element;
            }

            if (FindDescendantByName<T>(child, name) is { } found)
            {
                return found;
            }
        }

        return default;
    }

    private static List<OptionItem> CreateCobraStageOptions(int stageCount)
    {
        // Out-of-range counts are clamped, not rejected: zero becomes the minimum stage count, and
        // anything above the maximum becomes the maximum.
        stageCount = Math.Clamp(stageCount, CobraMinDpiStageCount, CobraMaxDpiStageCount);
        return Enumerable.Range(1, stageCount)
            .Select(i => new OptionItem(FormatCobraCurrentStageLabel(i), i))
            .ToList();
    }

    /// <summary>
    /// Option values are PollingRate2 members, so SelectOptionByValue can match against them
    /// directly.
    /// </summary>
    private static List<OptionItem> CreateCobraPollingRateOptions() =>
    [
        new OptionItem("125 Hz", PollingRate2.Hz125),
        new OptionItem("500 Hz", PollingRate2.Hz500),
        new OptionItem("1000 Hz", PollingRate2.Hz1000)
    ];

    private static string FormatCobraStageLabel(int stage) => string.Format(L("档位 {0}"), stage);

    private static string FormatCobraCurrentStageLabel(int stage) => string.Format(L("第 {0} 档"), stage);

    private async Task LoadCobraProfilesAndStateAsync()
    {
        // Cancels and disposes any load still running before starting a new one. The token is
        // copied to a local, so this call keeps its own token even after a later call replaces
        // _cobraLoadCts.
        _cobraLoadCts?.Cancel();
        _cobraLoadCts?.Dispose();
        _cobraLoadCts = new CancellationTokenSource();
        var cancellationToken = _cobraLoadCts.Token;

        try
        {
            SetCobraBusy(true);
            SetCobraStatus(L("正在加载本地配置..."));

            var deviceKey = ResolveDeviceKey(_device);
            // The resolved key is recorded as the last controlled Cobra device before the profile
            // read begins.
            AppSettings.RazerCobraLastControlDeviceKey = deviceKey;
            var loaded = await _profileStore.LoadAsync<DeviceProfile2, SettingsPatch>(
                deviceKey,
                "razer-cobra-hyperspeed",
                cancellationToken);

            var profileSet = loaded;
            // Repairs the loaded set in place before anything reads its profiles or selected id.
            EnsureCobraProfileSet(profileSet);
            _cobraProfileSet = profileSet;
            _cobraSelectedProfile = ResolveSelectedCobraProfile(profileSet);
            RefreshCobraProfileComboBox();
            ApplyCobraProfileToUi(_cobraSelectedProfile);
            // Saving right after loading writes back any ids, names or DPI configs that
            // EnsureCobraProfileSet filled in or normalized.
            await SaveCobraProfileSetAsync(cancellationToken);
            // The keep-alive service receives the same selected profile that was just applied to
            // the UI, and its status text is shown straight after.
            _cobraKeepAliveService.ApplyProfile(_cobraSelectedProfile);
            SetCobraKeepAliveStatus(_cobraKeepAliveService.StatusText);
            SyncCobraDpiHotkeyUiFromSettings();
            SetCobraDpiHotkeyStatus(_deviceControlHotkeyService.StatusText);
            SetCobraStatus(L("已加载本地配置。"));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            SetCobraStatus(L("加载 Cobra 控制状态失败：") + ex.Message);
            Logger.Log("[Razer Cobra][UI] Load failed: " + ex.Message);
        }
        finally
        {
            SetCobraBusy(false);
        }
    }

    /// <summary>
    /// Repairs a loaded profile set in place. A null list becomes empty, and an empty list gets one
    /// new default profile. A blank selected id, or one that matches no profile id
    /// case-insensitively, is replaced by the first profile's id. After that, each profile gets an
    /// id, a name and a normalized DPI config.
    /// </summary>
    private void EnsureCobraProfileSet(ProfileState<DeviceProfile2, SettingsPatch> profileSet)
    {
        profileSet.Profiles ??= [];
        if (profileSet.Profiles.Count == 0)
        {
            profileSet.Profiles.Add(DeviceProfile2.Create());
        }

        // The selection is checked before blank profile ids are filled in by the loop below, so
        // the id copied here is the first profile's id as it stood before the loop.
        if (string.IsNullOrWhiteSpace(profileSet.SelectedProfileId) ||
            !profileSet.Profiles.Any(p => string.Equals(p.Id, profileSet.SelectedProfileId, StringComparison.OrdinalIgnoreCase)))
        {
            profileSet.SelectedProfileId = profileSet.Profiles[0].Id;
        }

        foreach (var profile in profileSet.Profiles)
        {
            if (string.IsNullOrWhiteSpace(profile.Id))
            {
                // "N" formatting gives 32 hex digits with no hyphens.
                profile.Id = Guid.NewGuid().ToString("N");
            }

            if (string.IsNullOrWhiteSpace(profile.Name))
            {
                // Only blank or whitespace names are replaced; any other name is kept as loaded.
                profile.Name = "Profile";
            }

            // Runs for every profile, not just the selected one, so every saved profile carries a
            // normalized DPI config.
            profile.DpiConfig = NormalizeCobraDpiConfig(profile.DpiConfig);
        }
    }

    /// <summary>
    /// Default DPI config: Mode 1, current stage 1, and one stage per default DPI value, with X and
    /// Y equal. For example, a default value of 800 gives a stage of 800 by 800.
    /// </summary>
    private static DpiConfig CreateDefaultCobraDpiConfig() => new()
    {
        Mode = 1,
        CurrentStage = 1,
        Stages = CobraDefaultDpiStages.Select(dpi => new DpiStage2 { X = dpi, Y = dpi }).ToList()
    };
}
