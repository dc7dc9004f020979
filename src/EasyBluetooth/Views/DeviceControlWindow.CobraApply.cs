/*
 * Edits, saves and applies Cobra mouse profiles, and also hosts the model picker, generic feature
 * actions and the X1 DPI read and switch flow for the device control window. Both Cobra apply
 * handlers first save the form through SaveCurrentCobraProfileFromUiAsync, then write to the
 * device through _cobraCommandService, and only after the write succeeds record LastKnownState and
 * persist the profile set again. SetCobraBusy disables the Cobra controls around each write, and a
 * finally block always re-enables them. X1 operations are tied to the _atkX1Lifetime token that is
 * captured at the start, and their results are dropped if the window closes, the lifetime is
 * replaced or the item leaves _featureItems before the await returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Battery.Protocol;
using App.Controls;
using App.Interop;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization2;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace EasyBluetooth.Views;

public sealed partial class DeviceControlWindow : Window
{
    /// <summary>
    /// Writes only the DPI part of the selected profile. The profile and then its CurrentStage are
    /// sent in one ExecuteAsync call, and only when both succeed does LastKnownState.DpiConfig
    /// change and get persisted; other LastKnownState fields keep their earlier values.
    /// </summary>
    private async void CobraApplyDpiButton_Click(object sender, RoutedEventArgs e)
    {
        // 手选与 VID/PID 不一致则阻止写入。
        if (_snapshot?.Recognition.ManualSelectionVidPidMismatch == true)
        {
            SetCobraStatus(L("手动选择的型号与当前 VID/PID 不一致，已阻止写入。"));
            return;
        }

        // The save step returns false when no profile set is loaded or the form is invalid, and in
        // the invalid case it sets the status message itself; either way nothing reaches the
        // device.
        var saved = await SaveCurrentCobraProfileFromUiAsync(CancellationToken.None).ConfigureAwait(true);
        if (!saved || _cobraProfileSet == null || _cobraSelectedProfile == null)
        {
            return;
        }

        // The fields are copied into locals before the awaits, so the lambda and the later state
        // updates work on the same objects even if the fields are reassigned while the write runs.
        var profileSet = _cobraProfileSet;
        var selectedProfile = _cobraSelectedProfile;
        try
        {
            SetCobraBusy(true);
            SetCobraStatus(L("正在写入 DPI 配置..."));
            await _cobraCommandService.ExecuteAsync(async (client, cancellationToken) =>
            {
                await client.WriteProfile(selectedProfile.DpiConfig, cancellationToken).ConfigureAwait(false);
                await client.SetCurrentStage(
                    selectedProfile.DpiConfig,
                    selectedProfile.DpiConfig.CurrentStage,
                    cancellationToken).ConfigureAwait(false);
            }, CancellationToken.None).ConfigureAwait(true);

            // LastKnownState is created on the first apply; after that only its DpiConfig is
            // replaced.
            profileSet.LastKnownState ??= new SettingsPatch();
            profileSet.LastKnownState.DpiConfig = selectedProfile.DpiConfig.Clone();
            await SaveCobraProfileSetAsync(CancellationToken.None).ConfigureAwait(true);
            SetCobraStatus(L("已应用 DPI 到 Razer Cobra HyperSpeed。"));
            await ShowMessageAsync("设备控制", "已应用").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Failures from the write or from persisting land here; finally still clears the busy
            // state.
            SetCobraStatus(L("写入 DPI 失败：") + ex.Message);
            Logger.LogError($"[Razer Cobra][UI] DPI apply failed: {ex.Message}");
        }
        finally
        {
            SetCobraBusy(false);
        }
    }

    /// <summary>
    /// Sends the whole selected profile through ApplyDpi together with the remembered non-zero
    /// brightness. On success it replaces LastKnownState with a snapshot built from the profile,
    /// persists the set and hands the profile to the keep-alive service.
    /// </summary>
    private async void CobraApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // 手选与 VID/PID 不一致则阻止写入。
        if (_snapshot?.Recognition.ManualSelectionVidPidMismatch == true)
        {
            SetCobraStatus(L("手动选择的型号与当前 VID/PID 不一致，已阻止写入。"));
            return;
        }

        var saved = await SaveCurrentCobraProfileFromUiAsync(CancellationToken.None).ConfigureAwait(true);
        if (!saved || _cobraProfileSet == null || _cobraSelectedProfile == null)
        {
            return;
        }

        var profileSet = _cobraProfileSet;
        var selectedProfile = _cobraSelectedProfile;
        try
        {
            SetCobraBusy(true);
            SetCobraStatus(L("正在按本地配置写入设备..."));
            await _cobraCommandService.ExecuteAsync((client, cancellationToken) =>
                client.ApplyDpi(
                    selectedProfile,
                    profileSet.LastNonZeroBrightnessPercent,
                    cancellationToken), CancellationToken.None).ConfigureAwait(true);
            // 这是本机配置，不从硬件状态机找；保存归一化后的完整持久副本。
            profileSet.LastKnownState = CreateStateFromProfile(selectedProfile);
            // A zero brightness is never remembered, so applying 0% after 60% keeps 60 as
            // LastNonZeroBrightnessPercent.
            if (selectedProfile.BrightnessPercent > 0)
            {
                profileSet.LastNonZeroBrightnessPercent = selectedProfile.BrightnessPercent;
            }
            await SaveCobraProfileSetAsync(CancellationToken.None).ConfigureAwait(true);
            // The keep-alive service receives the profile only after the device write and the save
            // have both succeeded.
            _cobraKeepAliveService.ApplyProfile(selectedProfile);
            SetCobraStatus(L("已应用到 Razer Cobra HyperSpeed。"));
            await ShowMessageAsync("设备控制", "已应用").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SetCobraStatus(L("写入设备失败：") + ex.Message);
            Logger.LogError($"[Razer Cobra][UI] Apply failed: {ex.Message}");
        }
        finally
        {
            SetCobraBusy(false);
        }
    }

    /// <summary>
    /// Returns false and changes nothing when no set is loaded or the form fails validation.
    /// Otherwise the form's profile replaces the entry with the same Id, or is appended, becomes
    /// the selected profile, and is persisted before the combo box is refreshed.
    /// </summary>
    private async Task<bool> SaveCurrentCobraProfileFromUiAsync(
        CancellationToken cancellationToken,
        bool showSavedDialog = false)
    {
        if (_cobraProfileSet == null)
        {
            return false;
        }

        if (!TryReadCobraProfileFromUi(out var profile, out var error))
        {
            SetCobraStatus(error);
            return false;
        }

        // Ids are compared case-insensitively, so "Work" replaces an existing "work" instead of
        // adding a second entry.
        var existingIndex = _cobraProfileSet.Profiles.FindIndex(
            existing => string.Equals(existing.Id, profile.Id, StringComparison.OrdinalIgnoreCase));
        if (existingIndex >= 0)
        {
            _cobraProfileSet.Profiles[existingIndex] = profile;
        }
        else
        {
            _cobraProfileSet.Profiles.Add(profile);
        }
        _cobraProfileSet.SelectedProfileId = profile.Id;
        _cobraSelectedProfile = profile;
        if (profile.BrightnessPercent > 0)
        {
            _cobraProfileSet.LastNonZeroBrightnessPercent = profile.BrightnessPercent;
        }
        await SaveCobraProfileSetAsync(cancellationToken).ConfigureAwait(true);
        RefreshCobraProfileComboBox();
        // SetCobraStatus localizes the message itself.
        SetCobraStatus("已保存到本地配置。");
        if (showSavedDialog)
        {
            await ShowMessageAsync("设备控制", "已保存").ConfigureAwait(true);
        }
        return true;
    }

    /// <summary>
    /// Returns the trimmed name. It returns null when the dialog is cancelled or the name is blank,
    /// and a blank name also sets a status message.
    /// </summary>
    private async Task<string> ShowCobraProfileNameDialogAsync(string title, string initialName)
    {
        var nameBox = new TextBox
        {
            Header = L("配置名称"),
            Text = initialName,
            MaxLength = 64,
            MinWidth = 280,
            SelectionStart = initialName.Length
        };
        var dialog = new ContentDialog
        {
            Title = L(title),
            Content = nameBox,
            PrimaryButtonText = L("确定"),
            CloseButtonText = L("取消"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot
        };
        var result = await DialogGate.ShowConfirmAsync(dialog, -1).ConfigureAwait(true);
        // Any result other than Primary, including the close button, counts as cancel.
        if (result != ContentDialogResult.Primary)
        {
            return null;
        }
        var name = (nameBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            SetCobraStatus(L("配置名称不能为空。"));
            return null;
        }
        return name;
    }

    /// <summary>
    /// Persists the whole profile set under the device key with a fixed type identifier, and
    /// records that key in AppSettings as the last controlled device. Does nothing when no set is
    /// loaded.
    /// </summary>
    private async Task SaveCobraProfileSetAsync(CancellationToken cancellationToken)
    {
        if (_cobraProfileSet == null)
        {
            return;
        }

        var key = ResolveDeviceKey(_device);
        AppSettings.RazerCobraLastControlDeviceKey = key;
        await _profileStore.SaveAsync(
            key,
            "razer-cobra-hyperspeed",
            _cobraProfileSet,
            cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// When lighting is disabled the brightness is recorded as 0. For example, LightingEnabled
    /// false with BrightnessPercent 70 stores 0, while the profile keeps 70.
    /// </summary>
    private static SettingsPatch CreateStateFromProfile(DeviceProfile2 profile)
    {
        return new SettingsPatch
        {
            DpiConfig = profile.DpiConfig.Clone(),
            PollingRate = profile.PollingRate,
            SleepSeconds = profile.SleepSeconds,
            BrightnessPercent = profile.LightingEnabled ? profile.BrightnessPercent : 0,
            LightingEnabled = profile.LightingEnabled,
            StaticColor = profile.StaticColor,
            LightingEffect = profile.LightingEffect
        };
    }

    private void CobraBrightnessSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        UpdateCobraBrightnessValueText(e.NewValue);
    }

    /// <summary>
    /// Shows the slider value rounded and clamped to 0–100: 42.6 shows as 43, and 120 shows as 100.
    /// </summary>
    private void UpdateCobraBrightnessValueText(double value)
    {
        if (_cobraBrightnessValueTextBlock != null)
        {
            _cobraBrightnessValueTextBlock.Text = Math.Clamp(
                (int)Math.Round(value),
                0,
                100).ToString();
        }
    }

    /// <summary>
    /// The picker starts from the current color and hides all alpha input. The chosen color is
    /// committed only on the primary button, and converting it back keeps only R, G and B.
    /// </summary>
    private async void CobraColorButton_Click(object sender, RoutedEventArgs e)
    {
        var currentColor = GetCurrentCobraColor();
        var colorPicker = new ColorPicker
        {
            Color = ToWindowsColor(currentColor),
            IsAlphaEnabled = false,
            IsAlphaSliderVisible = false,
            IsAlphaTextInputVisible = false,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true,
            Language = GetXamlLanguage(),
            Width = 320
        };
        colorPicker.Loaded += (_, _) => ApplyColorPickerLocalization(colorPicker);
        var dialog = new ContentDialog
        {
            Title = L("选择静态颜色"),
            Content = colorPicker,
            PrimaryButtonText = L("确定"),
            CloseButtonText = L("取消"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot
        };
        var result = await DialogGate.ShowConfirmAsync(dialog, -1).ConfigureAwait(true);
        if (result == ContentDialogResult.Primary)
        {
            UpdateCobraColor(FromWindowsColor(colorPicker.Color));
        }
    }

    /// <summary>
    /// The hex text block is where the current color is read from; missing or unparsable text falls
    /// back to white.
    /// </summary>
    private RgbColor GetCurrentCobraColor()
    {
        return RgbColor.TryParse(_cobraColorHexTextBlock?.Text, out var color)
            ? color
            : RgbColor.White;
    }

    private void UpdateCobraColor(RgbColor color)
    {
        if (_cobraColorHexTextBlock != null)
        {
            _cobraColorHexTextBlock.Text = color.ToHexString();
        }
        if (_cobraColorPreviewBorder != null)
        {
            _cobraColorPreviewBorder.Background = new SolidColorBrush(ToWindowsColor(color));
        }
    }

    private void ApplyColorPickerLocalization(ColorPicker colorPicker)
    {
        colorPicker.Language = GetXamlLanguage();
        if (Localizer.IsFallbackLanguageActive())
        {
            return;
        }

        // Localization runs once immediately and once more queued on the picker's dispatcher. When
        // the fallback language is active, only Language is set.
        Localizer.LocalizeObject(colorPicker);
        colorPicker.DispatcherQueue.TryEnqueue(() => Localizer.LocalizeObject(colorPicker));
    }

    /// <summary>
    /// The fallback language maps to zh-CN; any other active language gives en-US.
    /// </summary>
    private static string GetXamlLanguage()
    {
        return Localizer.IsFallbackLanguageActive() ? "zh-CN" : "en-US";
    }

    /// <summary>
    /// The result is always opaque, with alpha fixed at 255.
    /// </summary>
    private static Windows.UI.Color ToWindowsColor(RgbColor color)
    {
        return Windows.UI.Color.FromArgb(255, color.R, color.G, color.B);
    }

    private static RgbColor FromWindowsColor(Windows.UI.Color color)
    {
        return new RgbColor(color.R, color.G, color.B);
    }

    /// <summary>
    /// A non-blank UserConfigKey wins; otherwise the key is built from the device model.
    /// </summary>
    private static string ResolveDeviceKey(DeviceModel device)
        => string.IsNullOrWhiteSpace(device.UserConfigKey)
            ? DeviceNameResolver.BuildDeviceKeyFromModel(device)
            : device.UserConfigKey;

    /// <summary>
    /// Records _cobraBusy and toggles every Cobra control present together, skipping null ones.
    /// RefreshCobraDpiButtonStates runs last, after the flag is already updated.
    /// </summary>
    private void SetCobraBusy(bool busy)
    {
        _cobraBusy = busy;
        if (_cobraNewProfileButton != null)
        {
            _cobraNewProfileButton.IsEnabled = !busy;
        }
        if (_cobraRenameProfileButton != null)
        {
            _cobraRenameProfileButton.IsEnabled = !busy;
        }
        if (_cobraDeleteProfileButton != null)
        {
            _cobraDeleteProfileButton.IsEnabled = !busy;
        }
        if (_cobraSaveProfileButton != null)
        {
            _cobraSaveProfileButton.IsEnabled = !busy;
        }
        if (_cobraApplyButton != null)
        {
            _cobraApplyButton.IsEnabled = !busy;
        }
        if (_cobraApplyDpiButton != null)
        {
            _cobraApplyDpiButton.IsEnabled = !busy;
        }
        if (_cobraDpiHotkeySwitch != null)
        {
            _cobraDpiHotkeySwitch.IsEnabled = !busy;
        }
        if (_cobraDpiHotkeyButton != null)
        {
            _cobraDpiHotkeyButton.IsEnabled = !busy;
        }
        if (_cobraColorButton != null)
        {
            _cobraColorButton.IsEnabled = !busy;
        }
        if (_cobraKeepAliveSwitch != null)
        {
            _cobraKeepAliveSwitch.IsEnabled = !busy;
        }
        RefreshCobraDpiButtonStates();
    }

    private void SetCobraStatus(string message)
    {
        if (_cobraStatusTextBlock != null)
        {
            _cobraStatusTextBlock.Text = L(message);
        }
    }

    /// <summary>
    /// Empty or whitespace input clears the text; otherwise the localized prefix is joined with the
    /// localized message.
    /// </summary>
    private void SetCobraKeepAliveStatus(string message)
    {
        if (_cobraKeepAliveStatusTextBlock != null)
        {
            _cobraKeepAliveStatusTextBlock.Text = string.IsNullOrWhiteSpace(message)
                ? string.Empty
                : L("后台状态：") + L(message);
        }
    }

    private void SetCobraDpiHotkeyStatus(string message)
    {
        if (_cobraDpiHotkeyStatusTextBlock != null)
        {
            _cobraDpiHotkeyStatusTextBlock.Text = string.IsNullOrWhiteSpace(message)
                ? string.Empty
                : L("设备控制快捷键：") + L(message);
        }
    }

    /// <summary>
    /// Selects the first item whose OptionItem.Value is a T equal to value. With no match, or a
    /// null combo box, the current selection stays as it is.
    /// </summary>
    private static void SelectOptionByValue<T>(ComboBox comboBox, T value)
    {
        if (comboBox == null)
        {
            return;
        }

        foreach (var item in comboBox.Items)
        {
            if (item is OptionItem option
                && option.Value is T typed
                && EqualityComparer<T>.Default.Equals(typed, value))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Returns fallback when nothing is selected, the item is not an OptionItem, or its value is
    /// not a T.
    /// </summary>
    private static T GetSelectedOptionValue<T>(ComboBox comboBox, T fallback)
    {
        return comboBox?.SelectedItem is OptionItem option && option.Value is T typed
            ? typed
            : fallback;
    }

    /// <summary>
    /// IDs are shown as four upper-case hex digits, so a ProductId of 255 shows as 00FF. If either
    /// ID is missing, a localized "not specified" text is shown instead.
    /// </summary>
    private static string FormatVidPidDisplay(DeviceModelCatalogEntry entry)
        => entry.VendorId.HasValue && entry.ProductId.HasValue
            ? $"VID {entry.VendorId.Value:X4} / PID {entry.ProductId.Value:X4}"
            : L("VID/PID 未指定");

    private async void SelectModelButton_Click(object sender, RoutedEventArgs e)
    {
        await ShowModelPickerAsync();
    }

    /// <summary>
    /// Primary binds the selected model. Secondary passes null, which clears the manual choice in
    /// favour of automatic recognition. Closing leaves everything unchanged, and the snapshot is
    /// refreshed after either change.
    /// </summary>
    private async Task ShowModelPickerAsync()
    {
        var items = new ObservableCollection<DeviceModelPickerItem>();
        // Declared ahead of the local functions so RefreshModelPickerActions can capture it; it is
        // still null during the first Refresh, so only later selection changes update the primary
        // button.
        ContentDialog? dialog = null;
        var searchBox = new TextBox { PlaceholderText = L("搜索品牌或型号") };
        var showAllSwitch = new ToggleSwitch
        {
            OffContent = L("兼容优先"),
            OnContent = L("显示全部型号")
        };
        var listView = new ListView
        {
            ItemsSource = items,
            Height = 320,
            SelectionMode = ListViewSelectionMode.Single
        };

        void Refresh()
        {
            // The selected ModelId is read before Clear, which drops the selection, and is then
            // matched again case-insensitively while the list is rebuilt.
            var selectedId = (listView.SelectedItem as DeviceModelPickerItem)?.Entry.ModelId;
            items.Clear();
            var search = _controlService.SearchModels(
                _device,
                _snapshot?.Recognition.SelectedEntry?.ModelId,
                showAllSwitch.IsOn);
            foreach (var item in search.Select(found => new DeviceModelPickerItem(found.Entry, found.Match)).Where(item => item.Matches(searchBox.Text ?? string.Empty)))
            {
                items.Add(item);
                if (!string.IsNullOrWhiteSpace(selectedId)
                    && string.Equals(item.Entry.ModelId, selectedId, StringComparison.OrdinalIgnoreCase))
                {
                    listView.SelectedItem = item;
                }
            }
        }

        searchBox.TextChanged += (_, _) => Refresh();
        showAllSwitch.Toggled += (_, _) => Refresh();
        listView.SelectionChanged += (_, _) => RefreshModelPickerActions();

        var panel = new StackPanel { Spacing = 10, MinWidth = 520 };
        panel.Children.Add(new TextBlock
        {
            Text = L("优先展示与当前设备类型、来源、名称、VID/PID 兼容的型号。VID/PID 复用时请手动指定真实型号。"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.76
        });
        panel.Children.Add(searchBox);
        panel.Children.Add(showAllSwitch);
        panel.Children.Add(listView);
        Refresh();

        // Saving needs a picked model; the primary button follows the list's selection.
        void RefreshModelPickerActions()
        {
            if (dialog != null)
                dialog.IsPrimaryButtonEnabled = listView.SelectedItem is DeviceModelPickerItem;
        }

        dialog = new ContentDialog
        {
            Title = L("选择设备型号"),
            Content = panel,
            PrimaryButtonText = L("保存选择"),
            SecondaryButtonText = L("使用自动识别"),
            CloseButtonText = L("取消"),
            XamlRoot = RootGrid.XamlRoot
        };

        var result = await DialogGate.ShowConfirmAsync(dialog, -1);
        if (result == ContentDialogResult.Primary
            && listView.SelectedItem is DeviceModelPickerItem selected)
        {
            _controlService.SetSelectedModel(_device, selected.Entry);
            RefreshSnapshot();
            return;
        }

        if (result == ContentDialogResult.Secondary)
        {
            _controlService.SetSelectedModel(_device, null);
            RefreshSnapshot();
        }
    }

    /// <summary>
    /// Items flagged IsAudezeEq or IsAcerControl go straight to their own runners, before any model
    /// checks. NotAdapted items open the contribution entry. Every other item needs a bound model,
    /// an explicit confirmation when there is a VID/PID mismatch, and a valid command value before
    /// it is applied.
    /// </summary>
    private async void FeatureActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: DeviceControlFeatureItem item })
        {
            return;
        }

        if (item.IsAudezeEq)
        {
            await RunEqOperationAsync(item, switching: true);
            return;
        }
        if (item.IsAcerControl)
        {
            await RunAcerOperationAsync(item, true);
            return;
        }

        if (item.Status == DeviceControlSupportStatus.NotAdapted)
        {
            OpenContributionEntry();
            return;
        }
        if (_snapshot?.Recognition.SelectedEntry == null)
        {
            await ShowMessageAsync("需要选择型号", "真实写入前必须绑定唯一设备型号。");
            return;
        }

        // Stays false unless the user confirms the warning, and is then passed on as permission to
        // write despite the mismatch.
        var confirmMismatch = false;
        if (_snapshot.Recognition.ManualSelectionVidPidMismatch)
        {
            var warning = new ContentDialog
            {
                Title = L("确认手动型号"),
                Content = L("当前手动选择与 VID/PID 证据不一致。真实写入前需要再次确认设备型号，首版不会写入真实设备。"),
                PrimaryButtonText = L("我已确认"),
                CloseButtonText = L("取消"),
                XamlRoot = RootGrid.XamlRoot
            };
            var confirmation = await DialogGate.ShowConfirmAsync(warning, -1);
            if (confirmation != ContentDialogResult.Primary)
            {
                return;
            }
            confirmMismatch = true;
        }

        if (!item.TryGetCommandValue(out var value, out var validationMessage))
        {
            await ShowMessageAsync("设备控制", validationMessage);
            return;
        }

        if (item.IsAtkX1Dpi)
        {
            await RunX1OperationAsync(item, switching: true, confirmMismatch);
            return;
        }

        var result = await _controlService.ApplyFeatureAsync(
            _device,
            item.State.Definition.FeatureId,
            value,
            confirmMismatch);
        await ShowMessageAsync(result.Success ? "设备控制" : "设备控制失败", result.Message);
    }

    private async void X1RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: DeviceControlFeatureItem item })
        {
            await RunX1OperationAsync(item, switching: false, allowMismatch: false);
        }
    }

    /// <summary>
    /// Returns silently when the window is closed, the item is not an X1 DPI item, it is no longer
    /// listed, it is busy, or the lifetime is missing or cancelled. The lifetime is captured here
    /// so results can later be checked against the same instance.
    /// </summary>
    private async Task RunX1OperationAsync(
        DeviceControlFeatureItem item,
        bool switching,
        bool allowMismatch = false)
    {
        var lifetime = _atkX1Lifetime;
        if (_controlWindowClosed
            || !item.IsAtkX1Dpi
            || !_featureItems.Contains(item)
            || item.IsBusy
            || lifetime == null
            || lifetime.IsCancellationRequested)
        {
            return;
        }

        object value = null;
        if (switching)
        {
            // 绑定编辑需要时间，提交前重新验证当前已经就绪的挡位值。
            if (!item.CanExecute
                || !item.TryGetCommandValue(out value, out _))
            {
                return;
            }
        }

        // All awaits use this token from the captured lifetime, so cancelling that lifetime aborts
        // this operation.
        var token = lifetime.Token;
        item.IsBusy = true;
        item.ResultMessage = switching ? "正在切换并确认…" : "正在读取 DPI 配置…";
        item.ResultSeverity = InfoBarSeverity.Informational;
        try
        {
            var result = switching
                ? await _controlService.ApplyFeatureAsync(
                    _device,
                    DeviceControlFeatureId.DpiStage,
                    value,
                    allowMismatch,
                    token)
                : await _controlService.ReadFeatureAsync(
                    _device,
                    DeviceControlFeatureId.DpiStage,
                    token);
            // A result that arrives after the window closed, the lifetime was replaced or the item
            // was removed is discarded rather than written into a newer item list.
            if (_controlWindowClosed || token.IsCancellationRequested
                || !ReferenceEquals(lifetime, _atkX1Lifetime)
                || !_featureItems.Contains(item))
            {
                return;
            }
            item.ApplyX1Result(result);
            item.ResultMessage = result.Message;
            // A failure gives Warning when it is unconfirmed and Error otherwise. A success gives
            // Success only when both the X and the Y DPI are known; otherwise it gives Warning.
            item.ResultSeverity = !result.Success
                ? result.IsUnconfirmed
                    ? InfoBarSeverity.Warning
                    : InfoBarSeverity.Error
                : result.CurrentDpiX.HasValue && result.CurrentDpiY.HasValue
                    ? InfoBarSeverity.Success
                    : InfoBarSeverity.Warning;
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the operation without a message or log entry.
            return;
        }
        catch (Exception exception)
        {
            Logger.LogError($"[ATK/X1-Control UI] {exception}");
            if (!_controlWindowClosed && !token.IsCancellationRequested
                && ReferenceEquals(lifetime, _atkX1Lifetime)
                && _featureItems.Contains(item))
            {
                item.ApplyX1Result(DpiControlResult.CreateFailure("读取失败"));
                item.ResultMessage = "当前 DPI 配置未知，请刷新重试。";
                item.ResultSeverity = InfoBarSeverity.Error;
            }
        }
        finally
        {
            // IsBusy is cleared only when the lifetime is unchanged; after a replacement the old
            // item is left untouched.
            if (ReferenceEquals(lifetime, _atkX1Lifetime))
            {
                item.IsBusy = false;
            }
        }
    }

    private async void AcerRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // A null item with false asks RunAcerOperationAsync for a refresh rather than a switch.
        await RunAcerOperationAsync(null, false);
    }

}
