/*
 * Handles the preferences part of the settings window: language, interface font preset, device and
 * battery refresh intervals, idle polling pause, the AirPods RSSI threshold, the low battery
 * threshold and the theme. Initialize and Select methods set control values while a suppression
 * flag is raised, so the matching change handlers ignore those programmatic updates. Each handler
 * first checks _isInitializing and its flag, then normalizes the control's tag and writes it to
 * AppSettings. It then notifies BatteryMonitor, shows a dialog through DialogGate, or schedules a
 * refresh. AirPods threshold edits are clamped, mirrored to both controls and debounced through a
 * one-shot dispatcher timer before ViewModel.RefreshDataAsync runs.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using EasyBluetooth.ViewModels;
using EasyBluetooth.Services;
using EasyBluetooth.Models;
using App.Controls;
using App.Taskbar;
using App.Interop;
using Localization2;
using BatteryMonitoring;
using BatteryMonitor = BatteryMonitoring.BatteryMonitor;
using Launcher = global::Windows.System.Launcher;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Pickers;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Data;

namespace EasyBluetooth.Views
{
    public sealed partial class SettingsWindow
    {
        /// <summary>
        /// Looks up the slider and number box by name in the window content when their fields are
        /// still null. It does nothing if both are already set or the content is not a
        /// FrameworkElement. Because ??= is used, only a missing field is looked up, and a field
        /// stays null if FindName finds nothing or the element has another type.
        /// </summary>
        private void TryEnsureAirPodsRssiControls()
        {
            if (AirPodsRssiSlider != null && AirPodsRssiBox != null)
            {
                return;
            }

            if (Content is not FrameworkElement root)
            {
                return;
            }

            AirPodsRssiSlider ??= root.FindName("AirPodsRssiSlider") as Slider;
            AirPodsRssiBox ??= root.FindName("AirPodsRssiBox") as NumberBox;
        }
        // 初始化语言偏好下拉框。
        private void InitializeLanguageCombo()
        {
            if (LanguageCombo == null) return;

            string preference = NormalizeLanguagePreference(AppSettings.UiLanguagePreference);
            // Raised before SelectedIndex changes so LanguageCombo_SelectionChanged returns
            // without saving or showing the restart dialog.
            _suppressLanguageHandlers = true;

            // Index 0 is the fallback when no item matches. Both sides are normalized first, so a
            // stored "zh-TW" becomes "zh-CN" and selects the item tagged "zh-CN".
            int targetIndex = 0;
            for (int i = 0; i < LanguageCombo.Items.Count; i++)
            {
                if (LanguageCombo.Items[i] is not ComboBoxItem item) continue;
                string tag = NormalizeLanguagePreference(item.Tag?.ToString());
                if (string.Equals(tag, preference, StringComparison.OrdinalIgnoreCase))
                {
                    targetIndex = i;
                    break;
                }
            }

            LanguageCombo.SelectedIndex = targetIndex;
            _suppressLanguageHandlers = false;
        }

        private void InitializeUiFontCombo()
        {
            // Uses the same silent selection path that the font handler uses to revert or realign
            // the combo.
            SelectUiFontComboByPreset(AppSettings.UiFontPreset);
        }
        // 按字体预设 Tag 选中下拉项（如 theme / harmonyos-sans）。
        private void SelectUiFontComboByPreset(string? preset)
        {
            if (UiFontCombo == null) return;

            string normalized = NormalizeUiFontPreset(preset);
            _suppressUiFontHandlers = true;
            // The try/finally clears the flag on the early return below as well as on the fallback
            // path.
            try
            {
                for (int i = 0; i < UiFontCombo.Items.Count; i++)
                {
                    if (UiFontCombo.Items[i] is not ComboBoxItem item) continue;
                    string tag = NormalizeUiFontPreset(item.Tag?.ToString());
                    if (!string.Equals(tag, normalized, StringComparison.OrdinalIgnoreCase)) continue;
                    UiFontCombo.SelectedIndex = i;
                    return;
                }

                // An unmatched preset selects the first item but leaves the stored setting as it
                // is.
                UiFontCombo.SelectedIndex = 0;
            }
            finally
            {
                _suppressUiFontHandlers = false;
            }
        }
        // 规范化字体预设标识。
        private static string NormalizeUiFontPreset(string? value)
        {
            // Only "harmonyos-sans" survives, in any letter case. Null, empty or any other value
            // becomes "theme". For example, "HarmonyOS-Sans" gives "harmonyos-sans" and "serif"
            // gives "theme".
            return string.Equals(value, "harmonyos-sans", StringComparison.OrdinalIgnoreCase)
                ? "harmonyos-sans"
                : "theme";
        }
        // 初始化批量轮询空闲策略开关与空闲超时下拉框。
        private void InitializeIdlePollingControls()
        {
            IdlePollingSwitch.IsOn = AppSettings.PauseBatteryPollingWhenIdleEnabled;
            // The idle timeout combo reuses the interval helper, so its item tags must be plain
            // integers in the same form as the stored value.
            SetRefreshIntervalComboSelection(IdlePollingTimeoutCombo, AppSettings.BatteryPollingIdleTimeoutMinutes);
            // The timeout choice can be edited only while the pause switch is on; the toggle
            // handler keeps this in step.
            IdlePollingTimeoutCombo.IsEnabled = IdlePollingSwitch.IsOn;
        }
        // 处理空闲暂停开关切换：更新配置后立即触发一次调度刷新。
        private void IdlePollingSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            AppSettings.PauseBatteryPollingWhenIdleEnabled = IdlePollingSwitch.IsOn;
            IdlePollingTimeoutCombo.IsEnabled = IdlePollingSwitch.IsOn;
            // GetService returns null when no monitor is registered, and the null-conditional call
            // then skips the reschedule.
            App.Current.Services.GetService<BatteryMonitor>()?.EmitImmediate();
        }
        // 处理空闲超时下拉变更并立即触发调度刷新。
        private void IdlePollingTimeoutCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _suppressRefreshIntervalHandlers) return;
            // Unlike the interval handlers, this one does not skip an unchanged value, so
            // reselecting the same item still triggers an immediate emit.
            if (!TryGetRefreshIntervalFromSelection(IdlePollingTimeoutCombo.SelectedItem, out int seconds)) return;
            // The integer parsed from the tag is stored unchanged in this setting.
            AppSettings.BatteryPollingIdleTimeoutMinutes = seconds;
            App.Current.Services.GetService<BatteryMonitor>()?.EmitImmediate();
        }
        // 初始化设备/电量刷新间隔下拉框。
        private void InitializeRefreshIntervalCombos()
        {
            SetRefreshIntervalComboSelection(DeviceRefreshIntervalCombo, AppSettings.DeviceRefreshIntervalSeconds);
            SetRefreshIntervalComboSelection(BatteryRefreshIntervalCombo, AppSettings.BatteryRefreshIntervalSeconds);
        }
        // 设置刷新间隔下拉框选中项（静默更新，不触发保存事件）。
        private void SetRefreshIntervalComboSelection(ComboBox comboBox, int intervalSeconds)
        {
            if (comboBox == null)
            {
                return;
            }

            // Raised for the whole loop so that setting SelectedIndex does not re-enter the
            // interval or idle timeout handlers, which all check this flag.
            _suppressRefreshIntervalHandlers = true;
            try
            {
                // Tags match by exact ordinal text, so 30 matches Tag "30" but not "030" or "30s".
                var targetTag = intervalSeconds.ToString();
                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    if (comboBox.Items[i] is not ComboBoxItem item)
                    {
                        continue;
                    }

                    if (!string.Equals(item.Tag?.ToString(), targetTag, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    comboBox.SelectedIndex = i;
                    return;
                }

                // An interval with no matching item shows the first item, while AppSettings keeps
                // the unmatched value until the user picks another.
                comboBox.SelectedIndex = 0;
            }
            finally
            {
                _suppressRefreshIntervalHandlers = false;
            }
        }
        // 从刷新间隔下拉项 Tag 解析秒数。
        private static bool TryGetRefreshIntervalFromSelection(object selectedItem, out int intervalSeconds)
        {
            // Zero is also what int.TryParse leaves on failure, so callers only trust the value
            // when the method returns true.
            intervalSeconds = 0;
            if (selectedItem is not ComboBoxItem item)
            {
                return false;
            }

            string? tag = item.Tag?.ToString();
            return int.TryParse(tag, out intervalSeconds);
        }
        // 处理设备刷新间隔修改：保存并重算当前设备调度，避免重启生效。
        private void DeviceRefreshIntervalCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _suppressRefreshIntervalHandlers)
            {
                return;
            }
            if (!TryGetRefreshIntervalFromSelection(DeviceRefreshIntervalCombo.SelectedItem, out int seconds))
            {
                return;
            }
            // Equal values return early so the monitor is not rescheduled and nothing is logged
            // for a no-op selection.
            if (AppSettings.DeviceRefreshIntervalSeconds == seconds)
            {
                return;
            }

            AppSettings.DeviceRefreshIntervalSeconds = seconds;
            // Lets the monitor recompute its schedule with the new interval while the app runs.
            App.Current.Services.GetService<BatteryMonitor>()?.OnRefreshIntervalChanged();
            Logger.Info($"[SettingsWindow] 设备刷新间隔已更新: {seconds}s");
        }
        // 处理电量刷新间隔修改：保存并重算当前设备调度，避免重启生效。
        private void BatteryRefreshIntervalCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _suppressRefreshIntervalHandlers)
            {
                return;
            }
            if (!TryGetRefreshIntervalFromSelection(BatteryRefreshIntervalCombo.SelectedItem, out int seconds))
            {
                return;
            }
            // Same early return as the device interval handler, for the battery interval.
            if (AppSettings.BatteryRefreshIntervalSeconds == seconds)
            {
                return;
            }

            AppSettings.BatteryRefreshIntervalSeconds = seconds;
            App.Current.Services.GetService<BatteryMonitor>()?.OnRefreshIntervalChanged();
            Logger.Info($"[SettingsWindow] 电量刷新间隔已更新: {seconds}s");
        }

        // 规范化语言偏好标签。
        private static string NormalizeLanguagePreference(string? value)
        {
            // Checks run in order, so only the first matching rule applies. For example, "en-GB"
            // gives "en-US", "zh-Hant" gives "zh-CN", "es-MX" gives "es-ES", and "fr-FR" or
            // whitespace gives "system".
            if (string.IsNullOrWhiteSpace(value)) return "system";
            if (string.Equals(value, "system", StringComparison.OrdinalIgnoreCase)) return "system";
            if (value.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "zh-CN";
            if (value.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en-US";
            if (value.StartsWith("es", StringComparison.OrdinalIgnoreCase)) return "es-ES";
            return "system";
        }
        // 处理语言偏好变更并提示重启后完整生效。
        private async void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _suppressLanguageHandlers) return;
            if (LanguageCombo.SelectedItem is not ComboBoxItem selectedItem) return;

            string selectedLanguage = NormalizeLanguagePreference(selectedItem.Tag?.ToString());
            string existingLanguage = NormalizeLanguagePreference(AppSettings.UiLanguagePreference);
            // Compares normalized values, so moving between tags that normalize alike does not
            // save anything or prompt a restart.
            if (string.Equals(selectedLanguage, existingLanguage, StringComparison.OrdinalIgnoreCase)) return;

            // Saved before the dialog, so choosing Later still keeps the new language for the next
            // start.
            AppSettings.UiLanguagePreference = selectedLanguage;
            Logger.Info($"[SettingsWindow] 语言偏好已更新: {existingLanguage} -> {selectedLanguage}");

            var dialog = new ContentDialog
            {
                Title = Localizer.Translate("SettingsWindow.Dialog.LanguageChanged.Title"),
                Content = Localizer.Translate("SettingsWindow.Dialog.LanguageChanged.Content"),
                PrimaryButtonText = Localizer.Translate("SettingsWindow.Dialog.LanguageChanged.RestartNow"),
                CloseButtonText = Localizer.Translate("SettingsWindow.Dialog.LanguageChanged.Later"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.Content.XamlRoot
            };

            var result = await DialogGate.ShowConfirmAsync(dialog, -1);
            // Only the primary button restarts. Closing the dialog any other way leaves the app
            // running with the saved preference.
            if (result == ContentDialogResult.Primary)
            {
                RestartAfterLanguageChange();
            }
        }

        // 请求重启应用以完整应用语言切换。
        private void RestartAfterLanguageChange()
        {
            try
            {
                // RestartPending is treated as success. Any other returned reason falls through to
                // the warning and the failure dialog.
                var reason = Microsoft.Windows.AppLifecycle.AppInstance.Restart(string.Empty);
                if (reason == Windows.ApplicationModel.Core.AppRestartFailureReason.RestartPending)
                {
                    return;
                }
                Logger.Warn($"[SettingsWindow] 语言切换后自动重启请求失败: {reason}");
                // The failure dialog is started without being awaited, and the same dialog follows
                // a thrown exception below.
                ShowSettingsTransferDialogAsync(
                    "SettingsWindow.Dialog.LanguageRestartFailed.Title",
                    "SettingsWindow.Dialog.LanguageRestartFailed.Content");
            }
            catch (Exception ex)
            {
                Logger.Warn($"[SettingsWindow] 语言切换后自动重启异常: {ex.Message}");
                ShowSettingsTransferDialogAsync(
                    "SettingsWindow.Dialog.LanguageRestartFailed.Title",
                    "SettingsWindow.Dialog.LanguageRestartFailed.Content");
            }
        }
        // 处理界面字体预设变更并提示重启后完整生效。
        private async void UiFontCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _suppressUiFontHandlers) return;
            if (UiFontCombo.SelectedItem is not ComboBoxItem selectedItem) return;

            string newPreset = NormalizeUiFontPreset(selectedItem.Tag?.ToString());
            string oldPreset = NormalizeUiFontPreset(AppSettings.UiFontPreset);
            if (string.Equals(newPreset, oldPreset, StringComparison.OrdinalIgnoreCase)) return;

            // The HarmonyOS preset needs premium status and the font asset. Either failure puts
            // the combo back on the stored preset, which still holds the old value because nothing
            // has been saved yet.
            if (string.Equals(newPreset, "harmonyos-sans", StringComparison.OrdinalIgnoreCase))
            {
                if (!AuthService.IsVip)
                {
                    await PremiumGate.RequirePremiumAsync(this, "CustomUiFont", "界面字体自定义");
                    // Reselects through the suppressed path so the revert does not re-enter this
                    // handler.
                    SelectUiFontComboByPreset(AppSettings.UiFontPreset);
                    return;
                }

                if (!UiFontOverride.IsHarmonyOsFontAssetAvailable)
                {
                    var missingDialog = new ContentDialog
                    {
                        Title = Localizer.Translate("SettingsWindow.Dialog.UiFontMissing.Title"),
                        Content = Localizer.Translate("SettingsWindow.Dialog.UiFontMissing.Content"),
                        CloseButtonText = Localizer.Translate("Common.OK"),
                        XamlRoot = this.Content.XamlRoot
                    };
                    await DialogGate.ShowConfirmAsync(missingDialog, -1);
                    SelectUiFontComboByPreset(AppSettings.UiFontPreset);
                    return;
                }
            }

            // Save, apply, then realign the combo silently, so the combo shows the normalized
            // stored preset.
            AppSettings.UiFontPreset = newPreset;
            UiFontOverride.ApplyFontOverride();
            SelectUiFontComboByPreset(AppSettings.UiFontPreset);

            var dialog = new ContentDialog
            {
                Title = Localizer.Translate("SettingsWindow.Dialog.UiFontChanged.Title"),
                CloseButtonText = Localizer.Translate("Common.OK"),
                XamlRoot = this.Content.XamlRoot
            };
            await DialogGate.ShowConfirmAsync(dialog, -1);
            Logger.Info($"[SettingsWindow] UI font preset changed: {oldPreset} -> {AppSettings.UiFontPreset}");
        }
        // 处理 AirPods 近场阈值滑块变化并持久化。
        private void AirPodsRssiSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (_isInitializing || _suppressAirPodsRssiHandlers) return;
            // Math.Round uses banker's rounding, so -55.5 becomes -56 and -54.5 becomes -54.
            int value = (int)Math.Round(AirPodsRssiSlider.Value);
            // Updates both controls under suppression so the other control's ValueChanged does not
            // persist the same value a second time.
            SetAirPodsRssiSilently(value);
            PersistAirPodsRssiThreshold(value, "Slider");
        }
        // 处理 AirPods 近场阈值数字框变化并持久化。
        private void AirPodsRssiBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (_isInitializing || _suppressAirPodsRssiHandlers) return;
            // A cleared NumberBox reports NaN; that value is ignored and the stored threshold is
            // kept.
            if (double.IsNaN(sender.Value)) return;
            int value = (int)Math.Round(sender.Value);
            SetAirPodsRssiSilently(value);
            PersistAirPodsRssiThreshold(value, "Box");
        }
        // 持久化 AirPods 阈值并调度一次刷新。
        private void PersistAirPodsRssiThreshold(int value, string source)
        {
            // Clamped into the range from -100 to -20, so -10 is saved as -20 and -120 as -100. If
            // the clamped value equals the stored one, nothing is saved or scheduled.
            int clamped = Math.Clamp(value, -100, -20);
            int old = AppSettings.AirPodsRssiThreshold;
            if (old == clamped) return;

            AppSettings.AirPodsRssiThreshold = clamped;
            Logger.Info($"[AirPodsTest] 保存 AirPods RSSI 阈值: {old} -> {clamped} (source={source})");

            ScheduleRefreshForAirPodsRssiThreshold(clamped);
        }
        // 防抖调度一次刷新以应用新阈值。
        private void ScheduleRefreshForAirPodsRssiThreshold(int newThreshold)
        {
            EnsureAirPodsRssiRefreshTimer();
            // Only the latest value is kept. Stop followed by Start restarts the countdown, so a
            // fast slider drag causes one refresh 250 ms after the last change.
            _lastScheduledAirPodsRssiThreshold = newThreshold;
            _airPodsRssiRefreshTimer!.Stop();
            _airPodsRssiRefreshTimer.Start();
        }
        // 惰性创建 AirPods 阈值刷新防抖定时器。
        private void EnsureAirPodsRssiRefreshTimer()
        {
            if (_airPodsRssiRefreshTimer != null) return;
            // Created on the window's DispatcherQueue, so Tick runs on the UI thread. It is
            // non-repeating, so each Start fires at most one Tick.
            _airPodsRssiRefreshTimer = DispatcherQueue.CreateTimer();
            _airPodsRssiRefreshTimer.Interval = TimeSpan.FromMilliseconds(250);
            _airPodsRssiRefreshTimer.IsRepeating = false;
            _airPodsRssiRefreshTimer.Tick += AirPodsRssiRefreshTimer_Tick;
        }
        // 防抖结束后调用 RefreshDataAsync 刷新数据。
        private async void AirPodsRssiRefreshTimer_Tick(DispatcherQueueTimer sender, object args)
        {
            sender.Stop();
            if (ViewModel == null) return;
            // The snapshot is used only for the log; the refresh itself reads the threshold from
            // settings through the view model.
            int snapshot = _lastScheduledAirPodsRssiThreshold;
            Logger.Debug($"[AirPodsTest] 触发刷新以应用 RSSI 阈值: {snapshot}");
            try
            {
                // Exceptions are caught because this is an async void handler, so an exception
                // escaping it would not be observed by any caller.
                await ViewModel.RefreshDataAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn($"[AirPodsTest] 刷新以应用 RSSI 阈值失败: type={ex.GetType().Name}, hr=0x{ex.HResult:X8}, msg={ex.Message}");
            }
        }
        // 静默更新 AirPods 阈值滑块与数字框。
        private void SetAirPodsRssiSilently(int value)
        {
            // Raised before the controls change so their ValueChanged handlers return early; it is
            // lowered on both return paths.
            _suppressAirPodsRssiHandlers = true;
            int clamped = Math.Clamp(value, -100, -20);
            // If the controls are missing, cache the value instead.
            TryEnsureAirPodsRssiControls();
            if (AirPodsRssiSlider == null || AirPodsRssiBox == null)
            {
                // Keeps the clamped value for a later apply once the controls can be found.
                _pendingAirPodsRssiValue = clamped;
                _suppressAirPodsRssiHandlers = false;
                return;
            }

            AirPodsRssiSlider.Value = clamped;
            AirPodsRssiBox.Value = clamped;
            _suppressAirPodsRssiHandlers = false;
        }
        // 响应基础阈值语音规则变化并静默更新基础阈值输入框显示。
        private void OnBaseThresholdChanged_Settings(int newThreshold)
        {
            // Marshals to the UI dispatcher before touching ThresholdBox, and suppresses
            // ThresholdBox_ValueChanged so this sync is not written back to settings and the rule.
            DispatcherQueue.TryEnqueue(() =>
            {
                _suppressThresholdBoxHandlers = true;
                ThresholdBox.Value = newThreshold;
                _suppressThresholdBoxHandlers = false;
                Logger.Info($"[Settings] 从自定义语音界面同步基础阈值: {newThreshold}%");
            });
        }
        // 处理基础阈值输入框变化：写入配置并同步基础阈值语音规则。
        private void ThresholdBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (_isInitializing || _suppressThresholdBoxHandlers) return;

            if (double.IsNaN(sender.Value)) return;
            int value = (int)Math.Round(sender.Value);
            Logger.Info($"[Settings] ThresholdBox_ValueChanged触发: {value}%");
            // The rounded box value is saved as the low battery threshold before the voice rule is
            // checked.
            AppSettings.LowBatteryThreshold = value;

            // Looks up the rule with a null first argument for the BatteryLow event and treats its
            // first threshold as the base value. Only that first entry is changed, and AddRule is
            // called again with the same rule.
            var rule = VoiceRuleStore.Instance.FindRule(null, EventType.BatteryLow);
            // The length check guards the index on an empty threshold array. Comparing first means
            // an equal value causes no store write; the log line below then reports the skip.
            if (rule != null && rule.Thresholds.Length > 0 && rule.Thresholds[0] != value)
            {
                rule.Thresholds[0] = value;
                VoiceRuleStore.Instance.AddRule(rule);
                Logger.Info($"[Settings] 从设置界面更新基础阈值到VoiceRule: {value}%, 已触发BaseThresholdChanged事件");
            }
            else
            {
                Logger.Info($"[Settings] VoiceRule不存在或阈值相同,跳过更新: rule={rule != null}, threshold={rule?.Thresholds.Length ?? 0}");
            }
        }
        // 处理主题皮肤变更并刷新标题栏背景。
        private void OnThemeChanged()
        {
            // 应用新主题的 RequestedTheme 到整个控件树。
            ApplyRequestedThemeForDisplaySkin(GetSettingsDisplaySkin());
            // Runs after the requested theme is applied, so the title bar and backdrop read the
            // new theme.
            RefreshTitleBarVisuals();

            // Suppression flags keep the combo and switch resync from running their change
            // handlers during a theme change.
            _suppressComboEvent = true;
            SelectThemeComboBySkin(ThemeService.CurrentSkin);
            _suppressComboEvent = false;

            _suppressToggleHandlers = true;
            WidgetThemeFollowSystemSwitch.IsOn = AppSettings.FluentFollowSystemTheme;
            _suppressToggleHandlers = false;

            UpdateBackdropForCurrentTheme();
        }

        // 按当前主题皮肤刷新标题栏背景。
        private void RefreshTitleBarVisuals()
        {
            try
            {
                if (AppTitleBar == null) {
                    Logger.Warn("[SettingsWindow] RefreshTitleBarVisuals: AppTitleBar is null");
                    return;
                }

                var resources = Microsoft.UI.Xaml.Application.Current?.Resources;
                var titleBarSkin = GetSettingsTitleBarSkin();
                // The Transparent and FluentDark skins take HeaderBackgroundBrush from the
                // application resources, or a fixed fallback brush if it is missing. Every other
                // skin gets a fixed brush.
                bool needsAcrylic = titleBarSkin is ThemeService.ThemeSkin.Transparent or ThemeService.ThemeSkin.FluentDark;

                if (needsAcrylic)
                {
                    if (resources != null && resources.TryGetValue("HeaderBackgroundBrush", out var headerBrush) && headerBrush is Brush hb)
                    {
                        AppTitleBar.Background = hb;
                    }
                    else
                    {
                        AppTitleBar.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
                    }
                }
                else
                {
                    AppTitleBar.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xF5, 0xF8, 0xFC));
                }

                if (Content is FrameworkElement rootEl) {
                    Logger.Info($"[SettingsWindow] RefreshTitleBarVisuals: titleBarSkin={titleBarSkin}, RequestedTheme={rootEl.RequestedTheme}, ActualTheme={rootEl.ActualTheme}");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so OnThemeChanged continues to the combo,
                // switch and backdrop updates.
                Logger.Warn($"[SettingsWindow] 刷新标题栏视觉失败: {ex.Message}");
            }
        }

        // 根据皮肤选中主题下拉项。
        private void SelectThemeComboBySkin(ThemeService.ThemeSkin skin)
        {
            if (ThemeCombo == null) return;
            // An item matches when its parsed tag gives the same skin or its raw tag equals the
            // skin's resource name in any letter case. If nothing matches, the first item is
            // selected.
            var tag = ThemeService.GetSkinResourceName(skin);
            for (int i = 0; i < ThemeCombo.Items.Count; i++)
            {
                if (ThemeCombo.Items[i] is not ComboBoxItem item) continue;
                var itemTag = item.Tag?.ToString() ?? string.Empty;
                var resolvedSkin = ThemeService.ParseSkin(itemTag);
                if (resolvedSkin == skin || string.Equals(itemTag, tag, StringComparison.OrdinalIgnoreCase))
                {
                    ThemeCombo.SelectedIndex = i;
                    return;
                }
            }
            ThemeCombo.SelectedIndex = 0;
        }

        // 从主题下拉项解析皮肤且返回成功状态。
        private bool TryGetSkinFromThemeCombo(out ThemeService.ThemeSkin skin)
        {
            // Returns false only when the selection is not a ComboBoxItem, and then leaves skin as
            // Default. An empty tag still returns true, with whatever ParseSkin gives for an empty
            // string, after a warning is logged.
            skin = ThemeService.ThemeSkin.Default;
            if (ThemeCombo.SelectedItem is not ComboBoxItem selectedItem)
                {
                    Logger.Warn("[Settings] ThemeCombo.SelectedItem 不是 ComboBoxItem，无法解析主题");
                    return false;
                }

                var tag = selectedItem.Tag?.ToString() ?? string.Empty;
                skin = ThemeService.ParseSkin(tag);
                if (string.IsNullOrWhiteSpace(tag))
                {
                    Logger.Warn("[Settings] ThemeCombo 项 Tag 为空，已回退默认主题");
                }
            return true;
        }
    }
}
