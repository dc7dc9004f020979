/*
 * Builds, fills and saves the Razer Viper V4 Pro settings panel of DeviceControlWindow. It also
 * routes hotkey and keep-alive service events to the UI. A per-device profile set is loaded from
 * _profileStore under "razer-viper-v4-pro" and normalized. The selected profile is shown in the
 * controls. Edits are read back into a cloned profile, which SaveViperProfileAsync merges into the
 * set and writes back in full; Apply first sends the profile through _viperCommandService.
 * _viperProfileSet and _viperProfile hold the shared state, and the panel must be built before a
 * profile is applied, because ApplyViperProfileToUi writes to controls without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core;
using DeviceProfiles;
using EasyBluetooth.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VSetting = Core.ProfileState<DeviceProfiles.DeviceProfile2, DeviceProfiles.ProfileState>;
using VHotkey = Core.DeviceHotkeyBinding;
using VProfile = DeviceProfiles.DeviceProfile2;

namespace EasyBluetooth.Views;

public sealed partial class DeviceControlWindow
{
    /// <summary>
    /// Creates every Viper control in code, stores the ones read later in the _viper* fields, and
    /// hosts the tree in ViperV4ProControlPanel; it loads no values, leaving that to
    /// ApplyViperProfileToUi.
    /// </summary>
    private void BuildViperV4ProControlPanel()
    {
        var root = new StackPanel { Spacing = 10 };
        root.Children.Add(new TextBlock { Text = "Razer Viper V4 Pro", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = L("固定五档 DPI；设置将保存到本地配置，点击应用后写入设备。"), Opacity = 0.72, TextWrapping = TextWrapping.Wrap });

        var profiles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Items are ProfileOption objects set by RefreshViperProfileComboBox, so DisplayMemberPath
        // assumes they expose a Label property like OptionItem.
        _viperProfileComboBox = new ComboBox { Header = L("本地配置文件"), Width = 180, DisplayMemberPath = nameof(OptionItem.Label) };
        _viperProfileComboBox.SelectionChanged += ViperProfileComboBox_SelectionChanged;
        var newButton = new Button { Content = L("新建") };
        newButton.Click += ViperNewProfileButton_Click;
        var renameButton = new Button { Content = L("重命名") };
        renameButton.Click += ViperRenameProfileButton_Click;
        var deleteButton = new Button { Content = L("删除") };
        deleteButton.Click += ViperDeleteProfileButton_Click;
        profiles.Children.Add(_viperProfileComboBox);
        profiles.Children.Add(newButton);
        profiles.Children.Add(renameButton);
        profiles.Children.Add(deleteButton);
        root.Children.Add(profiles);

        _viperCurrentStageComboBox = new ComboBox
        {
            Header = L("当前 DPI 档位"),
            Width = 180,
            DisplayMemberPath = nameof(OptionItem.Label),
            ItemsSource = Enumerable.Range(1, 5).Select(x => new OptionItem($"{L("第")} {x} {L("档")}", x)).ToList()
        };
        root.Children.Add(_viperCurrentStageComboBox);

        var dpiPanel = new StackPanel { Spacing = 6 };
        dpiPanel.Children.Add(new TextBlock { Text = L("DPI（100–50000）"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        _viperDpiXBoxes = new NumberBox[5];
        _viperDpiYBoxes = new NumberBox[5];
        // Exactly five rows are built, and ApplyViperProfileToUi and TryReadViperProfileFromUi
        // both index these arrays 0 to 4.
        for (var i = 0; i < 5; i++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock { Text = $"{L("档位")} {i + 1}", Width = 70, VerticalAlignment = VerticalAlignment.Center });
            // The 100 and 50000 bounds match the range TryReadViperProfileFromUi enforces for
            // every stage.
            _viperDpiXBoxes[i] = CreateNumberBox("X DPI", 100, 50000, 1, 800);
            _viperDpiXBoxes[i].Width = 130;
            _viperDpiYBoxes[i] = CreateNumberBox("Y DPI", 100, 50000, 1, 800);
            _viperDpiYBoxes[i].Width = 130;
            row.Children.Add(_viperDpiXBoxes[i]);
            row.Children.Add(_viperDpiYBoxes[i]);
            dpiPanel.Children.Add(row);
        }
        root.Children.Add(dpiPanel);

        var powerPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        _viperPollingComboBox = new ComboBox
        {
            Header = L("回报率"),
            Width = 150,
            DisplayMemberPath = nameof(OptionItem.Label),
            ItemsSource = new List<OptionItem>
            {
                new("125 Hz", PollingRate2.Hz125),
                new("500 Hz", PollingRate2.Hz500),
                new("1000 Hz", PollingRate2.Hz1000),
                new("2000 Hz", PollingRate2.Hz2000),
                new("4000 Hz", PollingRate2.Hz4000),
                new("8000 Hz", PollingRate2.Hz8000)
            }
        };
        // The 1–15 and 1–100 bounds here match the checks in TryReadViperProfileFromUi.
        _viperSleepMinutesBox = CreateNumberBox(L("休眠时间（分钟）"), 1, 15, 1, 5);
        _viperSleepMinutesBox.Width = 190;
        _viperLowPowerBox = CreateNumberBox(L("低能耗阈值（%）"), 1, 100, 1, 5);
        _viperLowPowerBox.Width = 190;
        powerPanel.Children.Add(_viperPollingComboBox);
        powerPanel.Children.Add(_viperSleepMinutesBox);
        powerPanel.Children.Add(_viperLowPowerBox);
        root.Children.Add(powerPanel);

        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var saveButton = new Button { Content = L("保存本地配置") };
        saveButton.Click += ViperSaveButton_Click;
        var applyButton = new Button { Content = L("应用到设备") };
        applyButton.Click += ViperApplyButton_Click;
        buttonPanel.Children.Add(saveButton);
        buttonPanel.Children.Add(applyButton);
        root.Children.Add(buttonPanel);

        // The stored binding is read once here, so the switch starts in its persisted state; later
        // changes go through ViperDpiHotkeySwitch_Toggled.
        var dpiHotkeyBinding = GetCurrentViperDpiHotkeyBinding();
        var dpiHotkeyPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        _viperDpiHotkeySwitch = new ToggleSwitch
        {
            Header = L("DPI 快捷切换"),
            OnContent = L("开"),
            OffContent = L("关"),
            IsOn = dpiHotkeyBinding.Enabled
        };
        _viperDpiHotkeySwitch.Toggled += ViperDpiHotkeySwitch_Toggled;
        // Disabled, so it only displays the bound hotkey text and cannot be used to edit it.
        _viperDpiHotkeyButton = new Button { Content = dpiHotkeyBinding.Hotkey, IsEnabled = false };
        dpiHotkeyPanel.Children.Add(_viperDpiHotkeySwitch);
        dpiHotkeyPanel.Children.Add(_viperDpiHotkeyButton);
        root.Children.Add(dpiHotkeyPanel);

        _viperStatusTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.78 };
        root.Children.Add(_viperStatusTextBlock);

        ViperV4ProControlPanel.Child = root;
    }

    /// <summary>
    /// Any failure, including a store error or missing controls, is caught and reported through the
    /// status text instead of being thrown.
    /// </summary>
    private async Task LoadViperV4ProProfileAsync()
    {
        try
        {
            var key = ResolveDeviceKey(_device);
            var set = await _profileStore
                .LoadAsync<VProfile, ProfileState>(key, "razer-viper-v4-pro")
                .ConfigureAwait(true);
            // Normalizing first guarantees SelectedProfileId matches an existing profile, so the
            // First call below cannot throw.
            EnsureViperProfileSet(set);
            _viperProfileSet = set;
            _viperProfile = set.Profiles.First(x => x.Id == set.SelectedProfileId);
            RefreshViperProfileComboBox();
            ApplyViperProfileToUi(_viperProfile);
            // Saving straight after load persists any ids, names or selection that
            // EnsureViperProfileSet filled in, so later loads see the same ids.
            await _profileStore
                .SaveAsync(
                    key,
                    "razer-viper-v4-pro",
                    set)
                .ConfigureAwait(true);
            SetViperStatus(L("已加载本地配置。"));
        }
        catch (Exception ex)
        {
            SetViperStatus(L("加载 Viper V4 Pro 配置失败：") + ex.Message);
        }
    }

    /// <summary>
    /// Expects DpiConfig.Stages to hold at least five entries; a shorter list throws on indexing.
    /// </summary>
    private void ApplyViperProfileToUi(DeviceProfile2 profile)
    {
        SelectOptionByValue(_viperCurrentStageComboBox, profile.DpiConfig.CurrentStage);
        for (var i = 0; i < 5; i++)
        {
            _viperDpiXBoxes[i].Value = profile.DpiConfig.Stages[i].HorizontalDpi;
            _viperDpiYBoxes[i].Value = profile.DpiConfig.Stages[i].VerticalDpi;
        }

        SelectOptionByValue(_viperPollingComboBox, profile.PollingRate);
        _viperSleepMinutesBox.Value = profile.SleepMinutes;
        _viperLowPowerBox.Value = profile.LowPowerThresholdPercent;
    }

    /// <summary>
    /// Starts from a clone of the current profile, so Id, Name and any fields not on this panel
    /// carry over. On failure it returns false with the first validation message in error.
    /// </summary>
    private bool TryReadViperProfileFromUi(out DeviceProfile2 profile, out string error)
    {
        profile = _viperProfile.Clone();
        error = string.Empty;
        // Falls back to stage 3 when nothing is selected in the stage box.
        var currentStage = GetSelectedOptionValue(_viperCurrentStageComboBox, 3);
        var stages = new List<DpiStage2>();
        for (var i = 0; i < 5; i++)
        {
            // Short-circuits: the Y box is read only if X passed, and the loop stops at the first
            // invalid field, so error names a single field.
            if (!TryReadWholeNumber(_viperDpiXBoxes[i], $"DPI {i + 1} X", 100, 50000, out var x, out error)
                || !TryReadWholeNumber(_viperDpiYBoxes[i], $"DPI {i + 1} Y", 100, 50000, out var y, out error))
            {
                return false;
            }

            stages.Add(new DpiStage2 { HorizontalDpi = x, VerticalDpi = y });
        }

        if (!TryReadWholeNumber(_viperSleepMinutesBox, L("休眠时间"), 1, 15, out var sleep, out error)
            || !TryReadWholeNumber(_viperLowPowerBox, L("低能耗阈值"), 1, 100, out var lowPower, out error))
        {
            return false;
        }

        // A new DpiSettings replaces the cloned one, so the five stages come only from the boxes,
        // in row order.
        profile.DpiConfig = new DpiSettings
        {
            CurrentStage = currentStage,
            Stages = stages
        };
        // Falls back to 1000 Hz when no polling rate is selected.
        profile.PollingRate = GetSelectedOptionValue(_viperPollingComboBox, PollingRate2.Hz1000);
        profile.SleepMinutes = sleep;
        profile.LowPowerThresholdPercent = lowPower;
        return true;
    }

    /// <summary>
    /// Saves locally only; nothing is sent to the device.
    /// </summary>
    private async void ViperSaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadViperProfileFromUi(out var profile, out var error))
        {
            SetViperStatus(error);
            return;
        }

        await SaveViperProfileAsync(profile).ConfigureAwait(true);
        SetViperStatus(L("已保存本地配置。"));
    }

    private async void ViperApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // A null snapshot passes this check; only a recorded mismatch between the manually chosen
        // model and its VID/PID stops the write.
        if (_snapshot?.Recognition.ManualSelectionVidPidMismatch == true)
        {
            SetViperStatus(L("型号与 VID/PID 不一致，已阻止写入。"));
            return;
        }

        if (!TryReadViperProfileFromUi(out var profile, out var error))
        {
            SetViperStatus(error);
            return;
        }

        try
        {
            SetViperStatus(L("正在写入 DPI、回报率、休眠和低能耗设置..."));
            // The device write comes first, so the profile is saved only if it succeeds; a thrown
            // write leaves the stored set unchanged.
            await _viperCommandService.RunExclusiveAsync((client, token) => client.ApplySettingsAsync(profile, token)).ConfigureAwait(true);
            await SaveViperProfileAsync(profile).ConfigureAwait(true);
            SetViperStatus(L("已应用到 Razer Viper V4 Pro。"));
        }
        catch (Exception ex)
        {
            SetViperStatus(L("写入失败：") + ex.Message);
        }
    }

    /// <summary>
    /// Makes profile current, replaces the entry with the same Id or appends it, selects it,
    /// records a LastKnownState snapshot and writes the whole set to the store.
    /// </summary>
    private async Task SaveViperProfileAsync(DeviceProfile2 profile)
    {
        _viperProfile = profile;
        // With no loaded set, EnsureViperProfileSet adds a fresh default profile first. Example: a
        // null set becomes [default, profile], with profile selected.
        _viperProfileSet ??= new VSetting();
        EnsureViperProfileSet(_viperProfileSet);
        var index = _viperProfileSet.Profiles.FindIndex(x => x.Id == profile.Id);
        if (index >= 0)
        {
            _viperProfileSet.Profiles[index] = profile;
        }
        else
        {
            _viperProfileSet.Profiles.Add(profile);
        }

        _viperProfileSet.SelectedProfileId = profile.Id;
        // DpiConfig is cloned rather than shared with the profile, so the snapshot is a separate
        // instance from the profile's own settings.
        _viperProfileSet.LastKnownState = new ProfileState
        {
            DpiConfig = profile.DpiConfig.Clone(),
            PollingRate = profile.PollingRate,
            SleepMinutes = profile.SleepMinutes,
            LowPowerThresholdPercent = profile.LowPowerThresholdPercent
        };
        await _profileStore
            .SaveAsync(
                ResolveDeviceKey(_device),
                "razer-viper-v4-pro",
                _viperProfileSet)
            .ConfigureAwait(true);
        // Rebuilds the list so renamed or added profiles appear, and reselects the saved one.
        RefreshViperProfileComboBox();
    }

    /// <summary>
    /// Enforces the rules the rest of the code relies on: at least one profile, every profile with
    /// a non-blank Id and Name, and a SelectedProfileId that names an existing profile.
    /// </summary>
    private static void EnsureViperProfileSet(VSetting set)
    {
        set.Profiles ??= [];
        if (set.Profiles.Count == 0)
        {
            set.Profiles.Add(new VProfile());
        }

        foreach (var profile in set.Profiles)
        {
            if (string.IsNullOrWhiteSpace(profile.Id))
            {
                profile.Id = Guid.NewGuid().ToString("N");
            }

            if (string.IsNullOrWhiteSpace(profile.Name))
            {
                profile.Name = "Profile";
            }
        }

        // Example: a null selection or the id of a deleted profile falls back to the first
        // profile's id.
        if (!set.Profiles.Any(p => p.Id == set.SelectedProfileId))
        {
            set.SelectedProfileId = set.Profiles[0].Id;
        }
    }

    private void RefreshViperProfileComboBox()
    {
        // Can run before the panel is built or a set is loaded; it then does nothing.
        if (_viperProfileComboBox is null || _viperProfileSet is null)
        {
            return;
        }

        // New ProfileOption instances are created on every refresh, so selection is matched by
        // ProfileId, not by reference.
        var items = _viperProfileSet.Profiles
            .Select(p => new ProfileOption(p.Name, p.Id))
            .ToList();
        _viperProfileComboBox.ItemsSource = items;
        _viperProfileComboBox.SelectedItem = items.FirstOrDefault(p => p.ProfileId == _viperProfileSet.SelectedProfileId);
    }

    /// <summary>
    /// Selecting a profile switches it in memory and overwrites the controls with its stored
    /// values, discarding unsaved edits; the choice is persisted only by a later save.
    /// </summary>
    private void ViperProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also covers the null selection a ComboBox reports while its ItemsSource is being
        // replaced.
        if (_viperProfileSet is null || _viperProfileComboBox?.SelectedItem is not ProfileOption option)
        {
            return;
        }

        _viperProfileSet.SelectedProfileId = option.ProfileId;
        _viperProfile = _viperProfileSet.Profiles.First(p => p.Id == option.ProfileId);
        ApplyViperProfileToUi(_viperProfile);
    }

    /// <summary>
    /// The new profile clones the stored _viperProfile, not unsaved control values, and exists only
    /// in memory until Save or Apply writes the set.
    /// </summary>
    private async void ViperNewProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viperProfileSet is null)
        {
            return;
        }

        // The default name counts existing profiles, e.g. two profiles suggest "Profile 3". A null
        // result means the dialog was cancelled.
        var name = await ShowCobraProfileNameDialogAsync("新建配置", $"Profile {_viperProfileSet.Profiles.Count + 1}").ConfigureAwait(true);
        if (name is null)
        {
            return;
        }

        var profile = _viperProfile.Clone();
        profile.Id = Guid.NewGuid().ToString("N");
        profile.Name = name;
        _viperProfileSet.Profiles.Add(profile);
        _viperProfileSet.SelectedProfileId = profile.Id;
        _viperProfile = profile;
        RefreshViperProfileComboBox();
        ApplyViperProfileToUi(profile);
    }

    /// <summary>
    /// Renames the current profile in place and saves it as stored, so unsaved control edits are
    /// not included.
    /// </summary>
    private async void ViperRenameProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viperProfileSet is null)
        {
            return;
        }

        var name = await ShowCobraProfileNameDialogAsync("重命名配置", _viperProfile.Name).ConfigureAwait(true);
        if (name is null)
        {
            return;
        }

        _viperProfile.Name = name;
        await SaveViperProfileAsync(_viperProfile).ConfigureAwait(true);
    }

    private async void ViperDeleteProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Refuses when only one profile remains, keeping the at-least-one rule from
        // EnsureViperProfileSet. The same message is shown when no set is loaded.
        if (_viperProfileSet is null || _viperProfileSet.Profiles.Count <= 1)
        {
            SetViperStatus(L("至少需要保留一个本地配置。"));
            return;
        }

        // Removes by the current profile's Id, then falls back to the first remaining profile.
        // Example: deleting the second of three selects the first.
        _viperProfileSet.Profiles.RemoveAll(p => p.Id == _viperProfile.Id);
        _viperProfile = _viperProfileSet.Profiles[0];
        _viperProfileSet.SelectedProfileId = _viperProfile.Id;
        // The save also refreshes the ComboBox, and the next line reloads the controls from the
        // newly selected profile.
        await SaveViperProfileAsync(_viperProfile).ConfigureAwait(true);
        ApplyViperProfileToUi(_viperProfile);
    }

    /// <summary>
    /// The null check lets load errors and hotkey events report status before the panel exists.
    /// </summary>
    private void SetViperStatus(string text)
    {
        if (_viperStatusTextBlock is not null)
        {
            _viperStatusTextBlock.Text = text;
        }
    }

    /// <summary>
    /// Looks up the binding by device key and the "razer-viper-v4-pro.dpi-next" action key, with
    /// "Ctrl+Alt+V" as its default hotkey.
    /// </summary>
    private VHotkey GetCurrentViperDpiHotkeyBinding()
    {
        return HotkeyBindingStore.GetBinding(
            ResolveDeviceKey(_device),
            "razer-viper-v4-pro.dpi-next",
            _device.DisplayName,
            "Ctrl+Alt+V");
    }

    /// <summary>
    /// Persists only the enabled flag and resets the hotkey to Ctrl+Alt+V, then refreshes the
    /// hotkey service so the change takes effect and shows its status.
    /// </summary>
    private void ViperDpiHotkeySwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_viperDpiHotkeySwitch is null)
        {
            return;
        }

        var binding = GetCurrentViperDpiHotkeyBinding();
        binding.Enabled = _viperDpiHotkeySwitch.IsOn;
        binding.Hotkey = "Ctrl+Alt+V";
        HotkeyBindingStore.SaveBinding(binding, "");
        _deviceControlHotkeyService.Refresh();
        SetViperStatus(_deviceControlHotkeyService.StatusText);
    }

    private void CobraKeepAliveService_StatusChanged(object? sender, EventArgs e)
    {
        // The status is read on the raising thread before queuing, so the text shown is the one
        // current when the event fired.
        var statusText = _cobraKeepAliveService.StatusText;
        // Without a dispatcher the status is set directly; otherwise it is queued onto the UI
        // thread.
        if (DispatcherQueue is null)
        {
            SetCobraKeepAliveStatus(statusText);
            return;
        }

        DispatcherQueue.TryEnqueue(() => SetCobraKeepAliveStatus(statusText));
    }

    private void DeviceControlHotkeyService_StatusChanged(object? sender, EventArgs e)
    {
        var statusText = _deviceControlHotkeyService.StatusText;
        if (DispatcherQueue is null)
        {
            SetCobraDpiHotkeyStatus(statusText);
            return;
        }

        DispatcherQueue.TryEnqueue(() => SetCobraDpiHotkeyStatus(statusText));
    }

    /// <summary>
    /// Dispatches by action key: Viper DPI cycling updates the Viper panel, Cobra DPI cycling goes
    /// to the Cobra handler, and any other key is ignored.
    /// </summary>
    private void DeviceControlHotkeyService_ActionExecuted(object? sender, HotkeyActionEventArgs e)
    {
        if (string.Equals(e.ActionKey, "razer-viper-v4-pro.dpi-next", StringComparison.OrdinalIgnoreCase))
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                if (e.CurrentStage.HasValue)
                {
                    // Only the in-memory profile and the combo are updated; the new stage is
                    // written to the store on the next save.
                    _viperProfile.DpiConfig.CurrentStage = e.CurrentStage.Value;
                    SelectOptionByValue(_viperCurrentStageComboBox, e.CurrentStage.Value);
                }
                SetViperStatus(e.DisplayText);
            });
            return;
        }

        if (!string.Equals(e.ActionKey, "razer-cobra.dpi-next", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (DispatcherQueue is null)
        {
            ApplyCobraDpiHotkeySwitchToUi(e);
            return;
        }

        DispatcherQueue.TryEnqueue(() => ApplyCobraDpiHotkeySwitchToUi(e));
    }

    // Razer Cobra HyperSpeed: VID_1532 PID_00DB
    private static bool IsRazerCobraHyperSpeed(DeviceModelCatalogEntry? entry) =>
        entry is not null
        && string.Equals(entry.ControlProfileId, "razer-cobra-hyperspeed", StringComparison.OrdinalIgnoreCase)
        && entry.VendorId == 0x1532
        && entry.ProductId == 0x00DB;

    // Razer Viper V4 Pro: VID_1532 PID_00E6 or PID_00E5
    private static bool IsRazerViperV4Pro(DeviceModelCatalogEntry? entry) =>
        entry is not null
        && string.Equals(entry.ControlProfileId, "razer-viper-v4-pro", StringComparison.OrdinalIgnoreCase)
        && entry.VendorId == 0x1532
        && (entry.ProductId == 0x00E6 || entry.ProductId == 0x00E5);
}
