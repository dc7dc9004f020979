/*
 * Manages the settings panel for one mouse. The panel holds a list of locally stored profiles,
 * each with a DPI stage table, polling rate, sleep timeout and static lighting, plus a global
 * hotkey that steps to the next DPI stage. Profiles flow into the controls through
 * ApplyCobraProfileToUi, which first normalizes the DPI table, and back out through
 * TryReadCobraProfileFromUi, which validates every field onto a clone rather than editing the
 * stored profile. The shared _cobraUpdating flag is raised around programmatic control changes so
 * the selection and toggle handlers ignore them. DPI rows are a fixed pool of controls whose
 * visible count is _cobraActiveDpiStageCount, and hotkey edits are checked for conflicts in
 * HotkeyBindingStore before being saved and pushed to the hotkey service.
 */
namespace EasyBluetooth.Views;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using global::App.Battery.Protocol;
using global::App.Interop;
using Core;
using EasyBluetooth.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using WinRT.Interop;

public sealed partial class DeviceControlWindow
{
    /// <summary>
    /// Returns a new config that always has between CobraMinDpiStageCount and CobraMaxDpiStageCount
    /// stages, a non-zero mode and a current stage inside the stage range; the source is not
    /// modified and its stages are cloned.
    /// </summary>
    private static DpiConfig NormalizeCobraDpiConfig(DpiConfig source)
    {
        DpiConfig config = CreateDefaultCobraDpiConfig();
        // A null config, null stage list or empty stage list yields the full default config
        // unchanged.
        if (source?.Stages == null || source.Stages.Count == 0)
        {
            return config;
        }

        // A source longer than the maximum is truncated; one shorter than the minimum is padded
        // with defaults by the loop below.
        int stageCount = Math.Clamp(source.Stages.Count, CobraMinDpiStageCount, CobraMaxDpiStageCount);
        List<DpiStage2> normalizedStages = new(stageCount);
        for (int i = 0; i < stageCount; i++)
        {
            DpiStage2 stage = i < source.Stages.Count ? source.Stages[i] : null;
            // Padding and null stages take the default stage at the same index, or the last
            // default when the defaults are shorter; e.g. a null stage at index 4 with three
            // defaults copies default index 2.
            int fallbackIndex = Math.Min(i, config.Stages.Count - 1);
            normalizedStages.Add(stage?.Clone() ?? config.Stages[fallbackIndex].Clone());
        }

        return new DpiConfig
        {
            Mode = source.Mode == 0 ? (byte)1 : source.Mode,
            CurrentStage = Math.Clamp(source.CurrentStage, 1, stageCount),
            Stages = normalizedStages,
        };
    }

    /// <summary>
    /// Falls back to the first profile when no id matches case-insensitively, so Profiles must hold
    /// at least one entry or the indexer throws.
    /// </summary>
    private static DeviceProfile2 ResolveSelectedCobraProfile(ProfileState<DeviceProfile2, SettingsPatch> profileSet)
    {
        return profileSet.Profiles.FirstOrDefault(profile => string.Equals(profile.Id, profileSet.SelectedProfileId, StringComparison.OrdinalIgnoreCase))
            ?? profileSet.Profiles[0];
    }

    private void RefreshCobraProfileComboBox()
    {
        if (_cobraProfileComboBox == null || _cobraProfileSet == null)
        {
            return;
        }

        // Setting ItemsSource and SelectedItem raises SelectionChanged; the flag makes
        // CobraProfileComboBox_SelectionChanged ignore it so the UI is not reloaded mid-refresh.
        _cobraUpdating = true;
        try
        {
            List<ProfileOption> options = _cobraProfileSet.Profiles
                .Select(profile => new ProfileOption(profile.Name, profile.Id))
                .ToList();
            _cobraProfileComboBox.ItemsSource = options;
            // When SelectedProfileId matches no profile the combo box is left with no selection.
            _cobraProfileComboBox.SelectedItem = options.FirstOrDefault(option => string.Equals(option.ProfileId, _cobraProfileSet.SelectedProfileId, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _cobraUpdating = false;
        }
    }

    private void ApplyCobraProfileToUi(DeviceProfile2 profile)
    {
        if (profile == null)
        {
            return;
        }

        // Suppresses the change handlers while every control is written, then clears the flag even
        // if a write throws.
        _cobraUpdating = true;
        try
        {
            // Normalizes in place, so the profile object passed in, usually the one stored in
            // _cobraProfileSet, keeps the repaired DPI table.
            profile.DpiConfig = NormalizeCobraDpiConfig(profile.DpiConfig);
            int stageCount = Math.Clamp(profile.DpiConfig.Stages.Count, CobraMinDpiStageCount, CobraMaxDpiStageCount);
            int currentStage = Math.Clamp(profile.DpiConfig.CurrentStage, 1, stageCount);

            // Sets the visible row count and rebuilds the current-stage choices before the value
            // is selected on the next line.
            UpdateCobraDpiRows(stageCount, currentStage);
            SelectOptionByValue(_cobraCurrentStageComboBox, currentStage);
            // Writes all pooled boxes, not only visible ones, so hidden rows hold the last stage's
            // values; this assumes each box array has at least CobraMaxDpiStageCount entries.
            for (int i = 0; i < CobraMaxDpiStageCount; i++)
            {
                DpiStage2 stage = i < profile.DpiConfig.Stages.Count
                    ? profile.DpiConfig.Stages[i]
                    : profile.DpiConfig.Stages[^1];
                _cobraDpiXBoxes[i].Value = stage.X;
                _cobraDpiYBoxes[i].Value = stage.Y;
            }

            SelectOptionByValue(_cobraPollingRateComboBox, profile.PollingRate);
            if (_cobraSleepSecondsNumberBox != null)
            {
                _cobraSleepSecondsNumberBox.Value = profile.SleepSeconds;
            }

            if (_cobraLightingPowerSwitch != null)
            {
                _cobraLightingPowerSwitch.IsOn = profile.LightingEnabled;
            }

            if (_cobraBrightnessSlider != null)
            {
                _cobraBrightnessSlider.Value = Math.Clamp(profile.BrightnessPercent, 0, 100);
                // Keeps the label in step with the clamped slider value because the value-changed
                // path may be skipped while the flag is set.
                UpdateCobraBrightnessValueText(_cobraBrightnessSlider.Value);
            }

            if (_cobraKeepAliveSwitch != null)
            {
                _cobraKeepAliveSwitch.IsOn = profile.KeepStaticColorAlive;
            }

            UpdateCobraColor(profile.StaticColor);
        }
        finally
        {
            _cobraUpdating = false;
        }
    }

    private bool TryReadCobraProfileFromUi(out DeviceProfile2 profile, out string error)
    {
        // Builds on a clone of the selected profile so fields this form does not edit keep their
        // stored values, and nothing is changed unless every check passes.
        profile = _cobraSelectedProfile?.Clone() ?? DeviceProfile2.Create();
        error = string.Empty;

        // Only the visible rows are read; hidden pooled boxes are ignored.
        int dpiStageCount = Math.Clamp(_cobraActiveDpiStageCount, CobraMinDpiStageCount, CobraMaxDpiStageCount);
        int currentStage = GetSelectedOptionValue(_cobraCurrentStageComboBox, 1);
        if (currentStage < 1 || currentStage > dpiStageCount)
        {
            error = string.Format(L("当前 DPI 档位必须在 1-{0} 范围内。"), dpiStageCount);
            return false;
        }

        List<DpiStage2> stages = new(dpiStageCount);
        for (int i = 0; i < dpiStageCount; i++)
        {
            // Each axis must be a whole number from 1 to 65535; the first failing box returns with
            // its own labelled message in error.
            if (!TryReadWholeNumber(_cobraDpiXBoxes[i], FormatCobraStageLabel(i + 1) + " X DPI", 1, 65535, out int x, out error)
                || !TryReadWholeNumber(_cobraDpiYBoxes[i], FormatCobraStageLabel(i + 1) + " Y DPI", 1, 65535, out int y, out error))
            {
                return false;
            }

            stages.Add(new DpiStage2 { X = x, Y = y });
        }

        if (!TryReadWholeNumber(_cobraSleepSecondsNumberBox, L("休眠秒数"), 0, 65535, out int sleepSeconds, out error)
            || !TryReadSliderWholeNumber(_cobraBrightnessSlider, L("亮度"), 0, 100, out int brightness, out error))
        {
            return false;
        }

        // The color is taken from the hex text shown on screen, so it must parse as #RRGGBB.
        if (!RgbColor.TryParse(_cobraColorHexTextBlock?.Text, out RgbColor color))
        {
            error = L("静态颜色必须是 #RRGGBB 格式。");
            return false;
        }

        profile.DpiConfig = new DpiConfig
        {
            Mode = 1,
            CurrentStage = currentStage,
            Stages = stages,
        };
        // An unreadable polling-rate selection falls back to 1000 Hz, and missing switches default
        // to on.
        profile.PollingRate = GetSelectedOptionValue(_cobraPollingRateComboBox, PollingRate2.Hz1000);
        profile.SleepSeconds = sleepSeconds;
        profile.LightingEnabled = _cobraLightingPowerSwitch?.IsOn ?? true;
        profile.BrightnessPercent = brightness;
        profile.KeepStaticColorAlive = _cobraKeepAliveSwitch?.IsOn ?? true;
        profile.StaticColor = color;
        // The lighting effect is always forced to static color, whatever the stored profile had.
        profile.LightingEffect = CobraLightingEffect.StaticColor;
        return true;
    }

    /// <summary>
    /// Rejects a missing box, NaN (an empty NumberBox) or infinity, then values more than 0.001
    /// away from a whole number; e.g. 800.0004 reads as 800 while 800.5 is rejected. Only then is
    /// the range checked.
    /// </summary>
    private static bool TryReadWholeNumber(NumberBox numberBox, string label, int min, int max, out int value, out string error)
    {
        value = 0;
        error = string.Empty;
        if (numberBox == null || double.IsNaN(numberBox.Value) || double.IsInfinity(numberBox.Value))
        {
            error = string.Format(L("请输入{0}。"), label);
            return false;
        }

        double rounded = Math.Round(numberBox.Value);
        if (Math.Abs(numberBox.Value - rounded) > 0.001)
        {
            error = string.Format(L("{0}必须是整数。"), label);
            return false;
        }

        value = (int)rounded;
        if (value < min || value > max)
        {
            error = string.Format(L("{0}必须在 {1}-{2}。"), label, min, max);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike TryReadWholeNumber, fractional slider values are rounded rather than rejected, e.g.
    /// 42.6 reads as 43.
    /// </summary>
    private static bool TryReadSliderWholeNumber(Slider slider, string label, int min, int max, out int value, out string error)
    {
        value = 0;
        error = string.Empty;
        if (slider == null || double.IsNaN(slider.Value) || double.IsInfinity(slider.Value))
        {
            error = string.Format(L("请输入{0}。"), label);
            return false;
        }

        value = (int)Math.Round(slider.Value);
        if (value < min || value > max)
        {
            error = string.Format(L("{0}必须在 {1}-{2}。"), label, min, max);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The active count is clamped before use, and the delete button tags are renumbered 1..n after
    /// each change so CobraDeleteDpiStageButton_Click reads the stage number from its sender.
    /// </summary>
    private void UpdateCobraDpiRows(int stageCount, int currentStage)
    {
        _cobraActiveDpiStageCount = Math.Clamp(stageCount, CobraMinDpiStageCount, CobraMaxDpiStageCount);
        currentStage = Math.Clamp(currentStage, 1, _cobraActiveDpiStageCount);

        for (int i = 0; i < _cobraDpiRows.Length; i++)
        {
            _cobraDpiRows[i].Visibility = i < _cobraActiveDpiStageCount
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (i < _cobraDpiDeleteButtons.Length)
            {
                _cobraDpiDeleteButtons[i].Tag = i + 1;
            }
        }

        if (_cobraCurrentStageComboBox == null)
        {
            return;
        }

        _cobraCurrentStageComboBox.ItemsSource = CreateCobraStageOptions(_cobraActiveDpiStageCount);
        SelectOptionByValue(_cobraCurrentStageComboBox, currentStage);
        // Button states are refreshed only when the current-stage combo box exists, because the
        // early return above skips this line.
        RefreshCobraDpiButtonStates();
    }

    private void RefreshCobraDpiButtonStates()
    {
        if (_cobraAddDpiStageButton != null)
        {
            // Adding is blocked while busy or at the maximum, deleting while busy or at the
            // minimum.
            _cobraAddDpiStageButton.IsEnabled = !_cobraBusy && _cobraActiveDpiStageCount < CobraMaxDpiStageCount;
        }

        for (int i = 0; i < _cobraDpiDeleteButtons.Length; i++)
        {
            _cobraDpiDeleteButtons[i].IsEnabled = !_cobraBusy && _cobraActiveDpiStageCount > CobraMinDpiStageCount;
        }
    }

    /// <summary>
    /// Reveals the next pooled row, pre-filled with the last visible stage's values, and selects it
    /// as the current stage; nothing is persisted until save or apply.
    /// </summary>
    private void CobraAddDpiStageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cobraActiveDpiStageCount >= CobraMaxDpiStageCount)
        {
            SetCobraStatus(L("最多支持 6 个 DPI 档位。"));
            return;
        }

        int sourceIndex = Math.Max(0, _cobraActiveDpiStageCount - 1);
        int targetIndex = _cobraActiveDpiStageCount;
        // An empty X box falls back to the default DPI for that index, and an empty Y box falls
        // back to X, so the new row never starts blank.
        int sourceX = ReadNumberBoxIntOrFallback(_cobraDpiXBoxes[sourceIndex], CobraDefaultDpiStages[Math.Min(sourceIndex, CobraDefaultDpiStages.Length - 1)]);
        int sourceY = ReadNumberBoxIntOrFallback(_cobraDpiYBoxes[sourceIndex], sourceX);
        _cobraDpiXBoxes[targetIndex].Value = sourceX;
        _cobraDpiYBoxes[targetIndex].Value = sourceY;
        UpdateCobraDpiRows(_cobraActiveDpiStageCount + 1, targetIndex + 1);
        SetCobraStatus(L("已添加 DPI 档位，点击保存或应用写入配置。"));
    }

    /// <summary>
    /// Removes a stage by shifting the later rows' values up one slot and hiding the last row; the
    /// values left in that hidden row are overwritten when a row is next shown.
    /// </summary>
    private void CobraDeleteDpiStageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cobraActiveDpiStageCount <= CobraMinDpiStageCount)
        {
            SetCobraStatus(L("至少需要保留一个 DPI 档位。"));
            return;
        }

        if (sender is not Button button || button.Tag is not int stageNumber)
        {
            return;
        }

        // Example: with four stages and stage 2 deleted, deleteIndex is 1 and boxes 1 and 2 take
        // the values of boxes 2 and 3.
        int deleteIndex = Math.Clamp(stageNumber, 1, _cobraActiveDpiStageCount) - 1;
        for (int i = deleteIndex; i < _cobraActiveDpiStageCount - 1; i++)
        {
            _cobraDpiXBoxes[i].Value = _cobraDpiXBoxes[i + 1].Value;
            _cobraDpiYBoxes[i].Value = _cobraDpiYBoxes[i + 1].Value;
        }

        int selected = GetSelectedOptionValue(_cobraCurrentStageComboBox, 1);
        // A current stage after the deleted one moves down to follow its values, e.g. 3 becomes 2;
        // deleting the current stage itself leaves the same number, which now names the next
        // stage.
        if (selected > deleteIndex + 1)
        {
            selected--;
        }

        int nextStageCount = _cobraActiveDpiStageCount - 1;
        selected = Math.Clamp(selected, 1, nextStageCount);
        UpdateCobraDpiRows(nextStageCount, selected);
        SetCobraStatus(L("已删除 DPI 档位，点击保存或应用写入配置。"));
    }

    /// <summary>
    /// Used only to copy values into a new row, so the result is forced into 1..65535 instead of
    /// being rejected.
    /// </summary>
    private static int ReadNumberBoxIntOrFallback(NumberBox numberBox, int fallback)
    {
        if (double.IsNaN(numberBox.Value) || double.IsInfinity(numberBox.Value))
        {
            return fallback;
        }

        return Math.Clamp((int)Math.Round(numberBox.Value), 1, 65535);
    }

    private async void CobraDpiHotkeySwitch_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignores toggles caused by SyncCobraDpiHotkeyUiFromSettings or the revert below.
        if (_cobraUpdating || _cobraDpiHotkeySwitch == null)
        {
            return;
        }

        DeviceHotkeyBinding binding = GetCurrentCobraDpiHotkeyBinding();
        // Only enabling is checked for conflicts; disabling is always saved.
        if (_cobraDpiHotkeySwitch.IsOn)
        {
            HotkeyConflict conflict = FindCobraDpiHotkeyConflict(binding.Hotkey);
            if (conflict != null)
            {
                // The switch is flipped back under the flag so this handler does not run again,
                // and the binding is left unsaved.
                _cobraUpdating = true;
                try
                {
                    _cobraDpiHotkeySwitch.IsOn = false;
                }
                finally
                {
                    _cobraUpdating = false;
                }

                await ShowCobraDpiHotkeyConflictAsync(conflict);
                return;
            }
        }

        binding.Enabled = _cobraDpiHotkeySwitch.IsOn;
        SaveCurrentCobraDpiHotkeyBinding(binding);
        // The hotkey service is refreshed after every save so the new registration takes effect
        // and its status text is current.
        _deviceControlHotkeyService.Refresh();
        SetCobraDpiHotkeyStatus(_deviceControlHotkeyService.StatusText);
    }

    /// <summary>
    /// Loops on the dialog until the user cancels, restores the default, or picks a hotkey that is
    /// free or belongs to a disabled binding; a conflict shows a message and reopens the dialog.
    /// </summary>
    private async void CobraDpiHotkeyButton_Click(object sender, RoutedEventArgs e)
    {
        DeviceHotkeyBinding binding = GetCurrentCobraDpiHotkeyBinding();
        (VirtualKey selectedKey, VirtualKeyModifiers selectedModifiers) = HotkeyHelper.ParseHotkeyOrDefault(binding.Hotkey, "Ctrl+Alt+D");
        string selected;

        // Each pass builds a new dialog preselected with the hotkey parsed before the loop, not
        // with the choice that conflicted.
        while (true)
        {
            StackPanel panel = new() { Spacing = 12 };
            HotkeySelectorRow row = CreateCobraHotkeySelectorRow(
                "循环下一档",
                selectedModifiers,
                selectedKey);
            panel.Children.Add(row.Container);

            ContentDialog dialog = new()
            {
                Title = L("设置设备控制快捷键"),
                Content = panel,
                PrimaryButtonText = L("保存"),
                SecondaryButtonText = L("恢复默认"),
                CloseButtonText = L("取消"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
            };
            ContentDialogResult result = await DialogGate.ShowConfirmAsync(dialog, -1).ConfigureAwait(true);

            // None means the dialog was closed with Cancel, so nothing is saved.
            if (result == ContentDialogResult.None)
            {
                return;
            }

            if (result == ContentDialogResult.Secondary)
            {
                string hotkey = "Ctrl+Alt+D";
                // Conflicts matter only while the binding is enabled; a disabled binding may hold
                // a key another device uses.
                if (binding.Enabled)
                {
                    HotkeyConflict conflict = FindCobraDpiHotkeyConflict(hotkey);
                    if (conflict != null)
                    {
                        await ShowCobraDpiHotkeyConflictAsync(conflict);
                        continue;
                    }
                }

                binding.Hotkey = hotkey;
                SaveCurrentCobraDpiHotkeyBinding(binding);
                SyncCobraDpiHotkeyUiFromSettings();
                _deviceControlHotkeyService.Refresh();
                SetCobraDpiHotkeyStatus(_deviceControlHotkeyService.StatusText);
                return;
            }

            (VirtualKey key, VirtualKeyModifiers modifiers) = GetSelectedCobraHotkey(row.ModifierComboBox, row.KeyComboBox);
            selected = HotkeyHelper.FormatHotkey(key, modifiers);
            if (!binding.Enabled)
            {
                break;
            }

            HotkeyConflict selectedConflict = FindCobraDpiHotkeyConflict(selected);
            if (selectedConflict == null)
            {
                break;
            }

            await ShowCobraDpiHotkeyConflictAsync(selectedConflict);
        }

        binding.Hotkey = selected;
        SaveCurrentCobraDpiHotkeyBinding(binding);
        SyncCobraDpiHotkeyUiFromSettings();
        _deviceControlHotkeyService.Refresh();
        SetCobraDpiHotkeyStatus(_deviceControlHotkeyService.StatusText);
    }

    /// <summary>
    /// Every hotkey path reads the binding from the store keyed by this device and the DPI-next
    /// action, creating it with Ctrl+Alt+D when absent.
    /// </summary>
    private DeviceHotkeyBinding GetCurrentCobraDpiHotkeyBinding()
    {
        return HotkeyBindingStore.GetOrCreateBinding(
            ResolveDeviceKey(_device),
            "razer-cobra.dpi-next",
            _device.DisplayName,
            "Ctrl+Alt+D");
    }

    /// <summary>
    /// Re-stamps the device and action identity and canonicalizes the hotkey text, with Ctrl+Alt+D
    /// as fallback, before saving.
    /// </summary>
    private void SaveCurrentCobraDpiHotkeyBinding(DeviceHotkeyBinding binding)
    {
        binding.DeviceKey = ResolveDeviceKey(_device);
        binding.DeviceName = _device.DisplayName;
        binding.ActionKey = "razer-cobra.dpi-next";
        binding.Hotkey = HotkeyBindingStore.CanonicalizeHotkey(binding.Hotkey, "Ctrl+Alt+D");
        HotkeyBindingStore.Save(binding, "");
    }

    private HotkeyConflict FindCobraDpiHotkeyConflict(string hotkey)
    {
        return HotkeyBindingStore.FindConflict(
            ResolveDeviceKey(_device),
            "razer-cobra.dpi-next",
            hotkey,
            "Ctrl+Alt+D");
    }

    private async Task ShowCobraDpiHotkeyConflictAsync(HotkeyConflict conflict)
    {
        string message = string.Format(L("设备“{0}”已经绑定了快捷键：{1}。请为当前设备选择其他键位。"), conflict.DeviceName, conflict.Hotkey);
        SetCobraDpiHotkeyStatus(message);
        await ShowMessageAsync("快捷键冲突", message);
    }

    /// <summary>
    /// Builds a titled pair of side-by-side combo boxes for modifiers and key, preselecting the
    /// entries matching the given values or the first entries when none match.
    /// </summary>
    private static HotkeySelectorRow CreateCobraHotkeySelectorRow(string title, VirtualKeyModifiers selectedModifiers, VirtualKey selectedKey)
    {
        StackPanel container = new() { Spacing = 4 };
        container.Children.Add(new TextBlock
        {
            Text = L(title),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });

        Grid grid = new()
        {
            ColumnSpacing = 8
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        ComboBox modifierBox = new()
        {
            ItemsSource = HotkeyHelper.ModifierOptions,
            DisplayMemberPath = nameof(ModifierOption.Display),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        ComboBox keyBox = new()
        {
            ItemsSource = HotkeyHelper.KeyOptions,
            DisplayMemberPath = nameof(KeyOption.Display),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        modifierBox.SelectedItem = HotkeyHelper.ModifierOptions.FirstOrDefault(item => item.Modifiers == selectedModifiers)
            ?? HotkeyHelper.ModifierOptions[0];
        keyBox.SelectedItem = HotkeyHelper.KeyOptions.FirstOrDefault(item => item.Key == selectedKey)
            ?? HotkeyHelper.KeyOptions[0];

        Grid.SetColumn(modifierBox, 0);
        Grid.SetColumn(keyBox, 1);
        grid.Children.Add(modifierBox);
        grid.Children.Add(keyBox);
        container.Children.Add(grid);

        return new HotkeySelectorRow(container, modifierBox, keyBox);
    }

    private static (VirtualKey Key, VirtualKeyModifiers Modifiers) GetSelectedCobraHotkey(ComboBox modifierBox, ComboBox keyBox)
    {
        ModifierOption modifierOption = modifierBox.SelectedItem as ModifierOption;
        KeyOption keyOption = keyBox.SelectedItem as KeyOption;
        return (
            keyOption?.Key ?? VirtualKey.D,
            modifierOption?.Modifiers ?? (VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu));
    }

    /// <summary>
    /// Rewrites the switch and button from the stored binding under the flag so
    /// CobraDpiHotkeySwitch_Toggled does not fire and save again.
    /// </summary>
    private void SyncCobraDpiHotkeyUiFromSettings()
    {
        DeviceHotkeyBinding binding = GetCurrentCobraDpiHotkeyBinding();
        _cobraUpdating = true;
        try
        {
            if (_cobraDpiHotkeySwitch != null)
            {
                _cobraDpiHotkeySwitch.IsOn = binding.Enabled;
            }

            if (_cobraDpiHotkeyButton != null)
            {
                _cobraDpiHotkeyButton.Content = binding.Hotkey;
            }
        }
        finally
        {
            _cobraUpdating = false;
        }
    }

    /// <summary>
    /// Applies a stage change made by the hotkey service; events for another device, or ones with
    /// no stage, are ignored.
    /// </summary>
    private void ApplyCobraDpiHotkeySwitchToUi(HotkeyActionEventArgs e)
    {
        if (!string.Equals(e.DeviceKey, ResolveDeviceKey(_device), StringComparison.OrdinalIgnoreCase) || e.CurrentStage == null)
        {
            return;
        }

        if (_cobraProfileSet != null)
        {
            DeviceProfile2 storedProfile = _cobraProfileSet.Profiles.FirstOrDefault(item =>
                string.Equals(item.Id, e.ProfileId, StringComparison.OrdinalIgnoreCase));
            if (storedProfile != null)
            {
                // Updates the stored profile and keeps a clone in LastKnownState so later edits to
                // the profile do not also change the recorded device state.
                storedProfile.DpiConfig.CurrentStage = e.CurrentStage.Value;
                (_cobraProfileSet.LastKnownState ??= new SettingsPatch()).DpiConfig = storedProfile.DpiConfig.Clone();
            }
        }

        // The visible controls change only when the switched profile is the one shown; the profile
        // list may still have been updated above.
        if (_cobraSelectedProfile != null &&
            string.Equals(_cobraSelectedProfile.Id, e.ProfileId, StringComparison.OrdinalIgnoreCase))
        {
            _cobraSelectedProfile.DpiConfig.CurrentStage = e.CurrentStage.Value;
            SelectOptionByValue(_cobraCurrentStageComboBox, e.CurrentStage.Value);
            SetCobraStatus(string.Format(L("已快捷切换：{0}"), e.DisplayText));
        }
    }

    private void CobraProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips programmatic selection changes and empty or unexpected selections.
        if (_cobraUpdating || _cobraProfileSet == null || _cobraProfileComboBox?.SelectedItem is not ProfileOption option)
        {
            return;
        }

        _cobraProfileSet.SelectedProfileId = option.ProfileId;
        _cobraSelectedProfile = ResolveSelectedCobraProfile(_cobraProfileSet);
        ApplyCobraProfileToUi(_cobraSelectedProfile);
    }

    private async void CobraNewProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cobraProfileSet == null)
        {
            return;
        }

        // Suggests a name from the list size, e.g. "Profile 4" with three profiles; this can match
        // an existing name.
        string suggestedName = $"Profile {_cobraProfileSet.Profiles.Count + 1}";
        string name = await ShowCobraProfileNameDialogAsync("新建配置", suggestedName).ConfigureAwait(true);
        // A null name means the dialog was cancelled.
        if (name == null)
        {
            return;
        }

        // Copies the selected profile's stored values, not unsaved edits in the controls, under a
        // new id; it is kept in memory only until Save.
        DeviceProfile2 profile = _cobraSelectedProfile?.Clone() ?? DeviceProfile2.Create();
        profile.Id = Guid.NewGuid().ToString("N");
        profile.Name = name;
        _cobraProfileSet.Profiles.Add(profile);
        _cobraProfileSet.SelectedProfileId = profile.Id;
        _cobraSelectedProfile = profile;
        RefreshCobraProfileComboBox();
        ApplyCobraProfileToUi(profile);
        SetCobraStatus(L("已新建本地配置，点击保存写入本地文件。"));
    }

    private async void CobraRenameProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cobraProfileSet == null || _cobraSelectedProfile == null)
        {
            return;
        }

        string name = await ShowCobraProfileNameDialogAsync("重命名配置", _cobraSelectedProfile.Name).ConfigureAwait(true);
        if (name == null)
        {
            return;
        }

        // Unlike new and delete, renaming is written to the local file straight away.
        _cobraSelectedProfile.Name = name;
        await SaveCobraProfileSetAsync(CancellationToken.None).ConfigureAwait(true);
        RefreshCobraProfileComboBox();
        SetCobraStatus(L("已重命名本地配置。"));
    }

    private async void CobraDeleteProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cobraProfileSet == null || _cobraSelectedProfile == null)
        {
            return;
        }

        // Keeping at least one profile guarantees the Profiles[0] reads below and in
        // ResolveSelectedCobraProfile stay valid.
        if (_cobraProfileSet.Profiles.Count <= 1)
        {
            SetCobraStatus(L("至少需要保留一个本地配置。"));
            return;
        }

        // Removes by id, so duplicate ids would all be removed, then selects and shows the first
        // remaining profile before saving.
        _cobraProfileSet.Profiles.RemoveAll(profile => string.Equals(profile.Id, _cobraSelectedProfile.Id, StringComparison.OrdinalIgnoreCase));
        _cobraProfileSet.SelectedProfileId = _cobraProfileSet.Profiles[0].Id;
        _cobraSelectedProfile = _cobraProfileSet.Profiles[0];
        RefreshCobraProfileComboBox();
        ApplyCobraProfileToUi(_cobraSelectedProfile);
        await SaveCobraProfileSetAsync(CancellationToken.None).ConfigureAwait(true);
        SetCobraStatus(L("已删除本地配置。"));
        await ShowMessageAsync("设备控制", "已删除").ConfigureAwait(true);
    }

    private async void CobraSaveProfileButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveCurrentCobraProfileFromUiAsync(CancellationToken.None, showSavedDialog: true).ConfigureAwait(true);
    }
}
