/*
 * Handles the main window's desktop widget switches, the referral center's visibility and
 * low-battery alerts. ToggleWidget, ToggleWidgetMousePassthrough and ToggleWidgetBackground each
 * flip a view-model flag, write the same value to AppSettings and push it to the App. CheckAlerts
 * runs CheckSingleDeviceAlert for each device. That method picks thresholds through
 * TryGetVoiceRule, plays a sound through SelectVoiceFromRule or a fallback, and records reminders
 * in _remindedDevices so each device and threshold alerts once until the battery recovers.
 * RecalculateLowBatteryState uses ResolveVisualLowBatteryThreshold to set the displayed
 * low-battery flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using App.Controls;
using App.Taskbar;
using App.Interop;
using Localization2;

namespace EasyBluetooth.ViewModels
{
    /// <summary>
    /// 主窗口ViewModel
    /// </summary>
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// 切换桌面小组件显示
        /// </summary>
        [RelayCommand]
        public async Task ToggleWidget(object? xamlRoot)
        {
            #region Vip检测逻辑
            // The membership gate applies only when turning the widget on; a non-member can still
            // turn an enabled widget off.
            if (!AuthService.IsVip && !IsWidgetEnabled)
            {
                // If the command parameter is not a XamlRoot, the dialog falls back to the main
                // window content's XamlRoot.
                var dialog = new ContentDialog
                {
                    Title = Localizer.Translate("MainWindow.WidgetMemberDialog.Title"),
                    Content = Localizer.Translate("MainWindow.WidgetMemberDialog.Content"),
                    PrimaryButtonText = Localizer.Translate("MainWindow.WidgetMemberDialog.PrimaryButton"),
                    CloseButtonText = Localizer.Translate("MainWindow.WidgetMemberDialog.CloseButton"),
                    XamlRoot = xamlRoot as XamlRoot ?? App.MainWindow?.Content?.XamlRoot
                };

                ContentDialogResult result;
                try
                {
                    // ConfigureAwait(true) resumes on the captured context, so the App calls that
                    // follow run where they were started.
                    result = await DialogGate.ShowConfirmAsync(dialog, -1).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // If the dialog cannot be shown, the error is logged and the method returns
                    // without opening the purchase page or changing widget state.
                    Logger.LogError($"[Widget] 显示会员提示失败: type={ex.GetType().Name}, hr=0x{ex.HResult:X8}, msg={ex.Message}", "ToggleWidget");
                    return;
                }

                // Only the primary button opens the purchase page; either way the method returns
                // without enabling the widget.
                if (result == ContentDialogResult.Primary)
                {
                    App.Current.OpenPurchaseDefault();
                }
                return;
            }
            #endregion

            if (!IsWidgetEnabled)
            {
                // 开启桌面小组件
                Logger.LogInfo("[WidgetToggle] 请求开启桌面悬浮", "ToggleWidget");
                // The widget is shown first, then the view-model flag and the persisted setting
                // are set to the same value so they stay in step.
                App.Current.ShowWidget();
                IsWidgetEnabled = true;
                AppSettings.WidgetEnabled = true;
                Logger.LogInfo($"[WidgetToggle] 开启完成: IsWidgetEnabled={IsWidgetEnabled}, AppSettings.WidgetEnabled={AppSettings.WidgetEnabled}", "ToggleWidget");
            }
            else
            {
                // 关闭桌面小组件
                Logger.LogInfo("[WidgetToggle] 请求关闭桌面悬浮", "ToggleWidget");
                // The widget host is shut down before both flags are cleared, mirroring the enable
                // path.
                App.Current.ShutdownWidgetHost();
                IsWidgetEnabled = false;
                AppSettings.WidgetEnabled = false;
                Logger.LogInfo($"[WidgetToggle] 关闭完成: IsWidgetEnabled={IsWidgetEnabled}, AppSettings.WidgetEnabled={AppSettings.WidgetEnabled}", "ToggleWidget");
            }
        }
        
        /// <summary>
        /// 切换小组件彻底鼠标穿透
        /// </summary>
        [RelayCommand]
        private void ToggleWidgetMousePassthrough()
        {
            // The new state is persisted and bound before it is applied, so an exception from
            // ApplyWidgetState still leaves the setting changed; the failure is only logged.
            bool newState = !IsWidgetMousePassthroughEnabled;
            AppSettings.WidgetMousePassthroughEnabled = newState;
            IsWidgetMousePassthroughEnabled = newState;

            try
            {
                App.Current.ApplyWidgetState(newState);
            }
            catch (Exception ex)
            {
                Logger.LogError($"[WidgetMousePassthrough] 应用到已打开悬浮窗失败: {ex.Message}", "ToggleWidgetMousePassthrough");
            }

            Logger.LogInfo($"[WidgetMousePassthrough] 切换完成: IsWidgetMousePassthroughEnabled={IsWidgetMousePassthroughEnabled}, AppSettings.WidgetMousePassthroughEnabled={AppSettings.WidgetMousePassthroughEnabled}", "ToggleWidgetMousePassthrough");
        }

        public async Task RefreshReferralStatusAsync(bool force = false)
        {
            // Packaged installs always hide and close the referral center and make no request; the
            // throttle timestamp is left untouched.
            if (PackageDetector.IsPackaged())
            {
                ReferralCenterVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                App.Current.CloseReferralCenter();
                return;
            }

            // 同一次会话内（或频繁触发时）避免反复打接口；force=true 表示登录成功等必须刷新的时机
            if (!force && DateTimeOffset.UtcNow - _lastReferralStatusRefreshUtc < ReferralStatusRefreshThrottle)
            {
                // Without force, a call arriving within ReferralStatusRefreshThrottle of the last
                // recorded refresh returns with visibility unchanged.
                return;
            }

            // The timestamp is recorded before the request, so a failed or still-running request
            // also counts toward the throttle window.
            _lastReferralStatusRefreshUtc = DateTimeOffset.UtcNow;

            try
            {
                // The default token means this request cannot be cancelled from here.
                var result = await _apiService.GetReferralPublicStatus(default(CancellationToken));
                // Visibility requires a successful result, non-null Data and a true result from
                // EntitlementChecker.IsExclusiveFlag on the Visible value; any other outcome hides
                // the center.
                var shouldShow = result.Success && result.Data != null && EntitlementChecker.IsExclusiveFlag(false, result.Data.Visible);
                
                ReferralCenterVisibility = shouldShow 
                    ? Microsoft.UI.Xaml.Visibility.Visible 
                    : Microsoft.UI.Xaml.Visibility.Collapsed;

                if (!shouldShow)
                {
                    // Hiding also closes a referral center that is already open, so it does not
                    // stay on screen after being withdrawn.
                    App.Current.CloseReferralCenter();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[Referral] Public status refresh failed: {ex.Message}", "RefreshReferralStatusAsync");
                // Any exception is treated like a hidden result: the center is collapsed and
                // closed.
                ReferralCenterVisibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                App.Current.CloseReferralCenter();
            }
        }
        
        /// <summary>
        /// 切换小组件背景色模式
        /// </summary>
        [RelayCommand]
        private void ToggleWidgetBackground()
        {
            // This follows the passthrough toggle: the setting is saved first, then the change is
            // applied to an open widget, and an apply failure is only logged.
            bool newState = !IsWidgetBackgroundDisabled;
            AppSettings.WidgetBackgroundDisabled = newState;
            IsWidgetBackgroundDisabled = newState;

            // 应用到已打开的悬浮窗
            try
            {
                App.Current.SetBackgroundDisabled(newState);
            }
            catch (Exception ex)
            {
                Logger.LogError($"[WidgetBackground] 应用悬浮窗背景模式失败: {ex.Message}", "ToggleWidgetBackground");
            }

            Logger.LogInfo($"[WidgetBackground] 切换完成: IsWidgetBackgroundDisabled={IsWidgetBackgroundDisabled}, AppSettings.WidgetBackgroundDisabled={AppSettings.WidgetBackgroundDisabled}", "ToggleWidgetBackground");
        }


        /// <summary>
        /// 刷新设备卡片UI显示（在语言切换后调用）
        /// </summary>
        public void RefreshDeviceCardsUI()
        {
            // An empty list needs no re-render, so the method returns at once.
            if (Devices.Count == 0) return;

            // 保存当前设备列表
            var tempDevices = new List<DeviceModel>(Devices);
            
            // 清空并重新添加，触发 UI 重新渲染
            Devices.Clear();
            // The copy is required because Clear empties Devices before this loop runs; the same
            // instances are added back in their original order.
            foreach (var device in tempDevices)
            {
                Devices.Add(device);
            }
        }

        /// <summary>
        /// 检查设备告警（支持多阈值和语音规则系统）
        /// </summary>
        private void CheckAlerts(List<DeviceModel> currentDevices)
        {
            // Each device is checked on its own, and each check reads and updates the shared
            // _remindedDevices set.
            foreach (var device in currentDevices)
            {
                CheckSingleDeviceAlert(device);
            }
        }

        /// <summary>
        /// 检查单个设备的告警（多阈值支持）
        /// </summary>
        private void CheckSingleDeviceAlert(DeviceModel device)
        {
            // Devices without a name are skipped without logging, because the name is the fallback
            // key for reminder markers.
            if (string.IsNullOrEmpty(device.Name))
                return;

            // A negative level means the battery is unknown; the device is skipped before any
            // reminder marker is added or removed.
            if (device.BatteryLevel < 0)
            {
                LogBatteryUpdate(device.Source, $"[Alert] 跳过未知电量设备: {device.Name}, battery={device.BatteryLevel}");
                return;
            }

            // 判断应该使用哪个系统（传统Toast 或 新的语音规则系统）
            bool useTraditionalToast = AppSettings.UseToastNotification;
            // This stays null in Toast mode, because the rule lookup is short-circuited there.
            VoiceRuleModel? voiceRule = null;

            // 尝试从语音规则系统获取阈值（Toast 模式不启用语音提醒）
            bool shouldUseVoiceRule = !useTraditionalToast
                && TryGetVoiceRule(device, out voiceRule);
            
            int[] thresholdsToCheck;
            int effectiveThreshold;
            
            // A rule with an empty Thresholds array is treated like no rule for thresholds and
            // falls back to the global threshold.
            if (shouldUseVoiceRule && voiceRule != null && voiceRule.Thresholds.Length > 0)
            {
                // 使用新系统：多阈值
                thresholdsToCheck = voiceRule.Thresholds
                    .Where(t => t > 0 && t <= 100)
                    .Distinct()
                    .OrderBy(t => t)
                    .ToArray();
                
                // If every rule threshold falls outside 1..100, the global threshold is used
                // instead, while shouldUseVoiceRule stays true for voice selection.
                if (thresholdsToCheck.Length == 0)
                {
                    thresholdsToCheck = new[] { AppSettings.LowBatteryThreshold };
                }
                
                // 取不低于当前电量的最小阈值；电量高于所有阈值时取最大阈值
                var highestThreshold = thresholdsToCheck.Max();
                // This picks the smallest threshold at or above the level, or the highest
                // threshold otherwise. With [10,20,30]: battery 15 gives 20, battery 5 gives 10,
                // and battery 50 gives 30, which then fails the check below and goes to the
                // recovery branch.
                effectiveThreshold = thresholdsToCheck.FirstOrDefault(t => device.BatteryLevel <= t, highestThreshold);
            }
            else
            {
                // 降级到传统系统：单阈值
                thresholdsToCheck = new[] { AppSettings.LowBatteryThreshold };
                // The legacy path has a single threshold, so the threshold to check and the
                // effective threshold are the same.
                effectiveThreshold = AppSettings.LowBatteryThreshold;
            }

            bool isLowBatteryAlertEnabled = AppSettings.EnableLowBatteryAlert;
            // Custom voice is never used in Toast mode, even if the setting is on.
            bool canUseCustomVoice = !useTraditionalToast && AppSettings.CustomVoiceEnabled;

            LogBatteryUpdate(device.Source, $"[Alert] 检查低电量提醒: {device.Name}, 电量={device.BatteryLevel}%, 触发阈值={effectiveThreshold}%, 所有阈值=[{string.Join(",", thresholdsToCheck)}], 启用={isLowBatteryAlertEnabled}, 使用新规则={shouldUseVoiceRule}");

            // The effective threshold is compared again because the battery may be above all
            // thresholds, in which case the recovery branch runs.
            if (device.BatteryLevel <= effectiveThreshold)
            {
                // An empty DeviceId falls back to the name, so devices that share a name and have
                // no id share one set of markers.
                var deviceKey = !string.IsNullOrEmpty(device.DeviceId) ? device.DeviceId : device.Name;
                // 使用实际触发的阈值作为标记的一部分
                var reminderKey = $"{deviceKey}_T{effectiveThreshold}";
                // With thresholds [10,20], a level of 15 records "id_T20". Dropping to 8 gives a
                // new key, "id_T10", so a second reminder fires; staying at 15 is skipped.
                if (!_remindedDevices.Contains(reminderKey))
                {
                    LogBatteryUpdate(device.Source, $"[Alert] 触发低电量提醒: {device.Name} 电量 {device.BatteryLevel}%，阈值 {effectiveThreshold}%（首次提醒）");
                    
                    // 播放语音/提示音
                    bool reminderSucceeded = false;

                    // When alerts are disabled, reminderSucceeded stays false and no marker is
                    // written, so this branch runs and logs again on every check.
                    if (isLowBatteryAlertEnabled)
                {
                        // The rule path needs at least one voice pack id; a rule with thresholds
                        // but no packs falls through to the legacy or default paths.
                        if (shouldUseVoiceRule && voiceRule != null && voiceRule.VoicePackIds.Length > 0)
                        {
                            // Phase 2: 使用新语音规则系统
                            Logger.LogInfo($"[Alert] Phase 2: 使用新规则系统，语音包数量: {voiceRule.VoicePackIds.Length}, 播放模式: {voiceRule.PlayMode}", "CheckSingleDeviceAlert");
                            
                            try
                            {
                                // 根据播放模式选择语音包
                                string selectedVoicePackId = SelectVoiceFromRule(voiceRule);
                                
                                // An empty id from SelectVoiceFromRule falls back to the system
                                // beep rather than skipping the reminder.
                                if (!string.IsNullOrEmpty(selectedVoicePackId))
                                {
                                    var voicePack = VoicePackStore.FindPackById(selectedVoicePackId);
                                    if (voicePack != null)
                                    {
                                        Logger.LogInfo($"[Alert] Phase 2: 找到语音包: {voicePack.Name} ({voicePack.FileName}), 时长={voicePack.Duration}秒", "CheckSingleDeviceAlert");
                                        // Success is recorded once Play returns without throwing;
                                        // whether the sound was actually heard is not checked.
                                        VoicePlayer.Play(voicePack.FileName);
                                        LogBatteryUpdate(device.Source, $"[Alert] Phase 2: 已调用播放自定义语音: {device.Name} 电量 {device.BatteryLevel}%");
                                        reminderSucceeded = true;
                                    }
                                    else
                                    {
                                        Logger.LogError($"[Alert] Phase 2: 语音包不存在（ID={selectedVoicePackId}），使用系统提示音", "CheckSingleDeviceAlert");
                                        // MessageBeep's boolean result decides success, so a
                                        // failed beep leaves no marker and the reminder is retried
                                        // later.
                                        reminderSucceeded = MessageBeep(MB_ICONEXCLAMATION);
                                    }
                                }
                                else
                                {
                                    Logger.LogError("[Alert] Phase 2: SelectVoiceFromRule返回空ID，使用系统提示音", "CheckSingleDeviceAlert");
                                    reminderSucceeded = MessageBeep(MB_ICONEXCLAMATION);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException($"[Alert] Phase 2: 自定义语音播放失败: {ex.Message}", ex, "CheckSingleDeviceAlert");
                                reminderSucceeded = MessageBeep(MB_ICONEXCLAMATION);
                            }
                        }
                        else if (canUseCustomVoice)
                {
                            // Phase 0 兼容：使用旧的 LowBatteryVoicePackId 系统
                            string? voicePackIdToPlay = shouldUseVoiceRule && voiceRule != null && voiceRule.VoicePackIds.Length > 0
                                ? voiceRule.VoicePackIds[0]
                                : AppSettings.LowBatteryVoicePackId;
                            
                            // This path is reached when the rule path did not apply and the custom
                            // voice setting is on in non-Toast mode.
                            Logger.LogInfo($"[Alert] Phase 0兼容: 尝试播放自定义语音包: {voicePackIdToPlay}", "CheckSingleDeviceAlert");
                            
                            try
                            {
                                // A missing pack, or an exception during lookup or playback, falls
                                // back to the system beep.
                                var voicePack = VoicePackStore.FindPackById(voicePackIdToPlay);
                                if (voicePack != null)
                                {
                                    Logger.LogInfo($"[Alert] Phase 0兼容: 找到语音包: {voicePack.Name} ({voicePack.FileName}), 时长={voicePack.Duration}秒", "CheckSingleDeviceAlert");
                                    VoicePlayer.Play(voicePack.FileName);
                                    LogBatteryUpdate(device.Source, $"[Alert] Phase 0兼容: 已调用播放自定义语音: {device.Name} 电量 {device.BatteryLevel}%");
                                    reminderSucceeded = true;
                                }
                                else
                                {
                                    Logger.LogError($"[Alert] Phase 0兼容: 语音包不存在（ID={voicePackIdToPlay}），使用系统提示音", "CheckSingleDeviceAlert");
                                    reminderSucceeded = MessageBeep(MB_ICONEXCLAMATION);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException($"[Alert] Phase 0兼容: 自定义语音播放失败: {ex.Message}", ex, "CheckSingleDeviceAlert");
                                reminderSucceeded = MessageBeep(MB_ICONEXCLAMATION);
                            }
                        }
                        else if (useTraditionalToast)
                        {
                            // 传统Toast通知
                            Logger.LogInfo("[Alert] 使用Toast通知", "CheckSingleDeviceAlert");
                            // If the notification service is absent, a failed result is built so
                            // the same fallback below runs.
                            var notificationResult = _appNotificationService?.ShowNotificationWithCode(device.Name, device.BatteryLevel)
                                ?? AvailabilityResult.Fail(
                                    EventKind.Err,
                                    "AppNotificationService is unavailable.",
                                    null);

                            if (notificationResult.Success)
                            {
                                reminderSucceeded = true;
                            }
                            else
                            {
                                // A failed Toast turns Toast mode off in settings, so later checks
                                // use the voice-rule and beep paths; the beep here makes up for
                                // the current alert.
                                AppSettings.UseToastNotification = false;
                                Logger.LogError(
                                    $"[Alert] Toast 发送失败，已关闭 Toast 并回退系统提示音: device={device.Name}, availability={notificationResult.Availability}, hresult={FormatHResult(notificationResult.HResult)}",
                                    "CheckSingleDeviceAlert");
                                reminderSucceeded = MessageBeep(MB_ICONEXCLAMATION);
                            }
                        }
                        else
                        {
                            // 系统提示音（Beep）
                            Logger.LogInfo("[Alert] 使用系统提示音（MessageBeep）", "CheckSingleDeviceAlert");
                            // This is the default path: alerts are on, no Toast, no usable rule
                            // packs and custom voice is off.
                            reminderSucceeded = MessageBeep(MB_ICONEXCLAMATION);
                        }
                    }
                    else
                    {
                        // Nothing is played and reminderSucceeded stays false, so no marker is
                        // written.
                        LogBatteryUpdate(device.Source, $"[Alert] 低电量提醒已禁用: {device.Name} 电量 {device.BatteryLevel}%");
                }

                    if (reminderSucceeded)
                    {
                // The marker is written only after success, so a failed attempt is retried on the
                // next check at the same threshold.
                _remindedDevices.Add(reminderKey);
                        Logger.LogInfo($"[Alert] 提醒已完成并写入标记: {reminderKey}", "CheckSingleDeviceAlert");
                }
                    else
                {
                        Logger.LogError($"[Alert] 提醒未成功，不写入标记: {reminderKey}", "CheckSingleDeviceAlert");
                }
                }
                else
                {
                    // This threshold's marker already exists, so the alert is not repeated until
                    // the battery recovers.
                    Logger.LogDebug($"[Alert] 已提醒过（阈值{effectiveThreshold}%），跳过: {device.Name}", "CheckSingleDeviceAlert");
                }
            }
            else
            {
                // 电量恢复：清除该设备所有阈值的提醒标记
                var maxThreshold = thresholdsToCheck.Max();
                // The 5-point margin keeps small changes near the top threshold from resetting
                // markers. With a top threshold of 20, markers clear only at 26 or above; 21 to 25
                // keeps them.
                if (device.BatteryLevel > maxThreshold + 5) // 高于最高阈值5%以上才重置
                {
                    // The prefix matches every "_T" marker for this device key, so all thresholds
                    // reset together.
                    var prefix = (!string.IsNullOrEmpty(device.DeviceId) ? device.DeviceId : device.Name) + "_";
                    var toRemove = _remindedDevices.Where(k => k.StartsWith(prefix)).ToList();
                    foreach (var key in toRemove)
                    {
                        // Removal happens over a copied list because the set cannot change while
                        // the Where query is being enumerated.
                        _remindedDevices.Remove(key);
                        Logger.LogInfo($"[Alert] 电量恢复，移除提醒标记: {key}", "CheckSingleDeviceAlert");
                    }
                }
            }
        }

        /// <summary>
        /// 尝试获取设备的语音规则（Phase 2）
        /// </summary>
        private bool TryGetVoiceRule(DeviceModel device, out VoiceRuleModel? voiceRule)
        {
            // The rule's Enabled value is only logged here; any BatteryLow rule found is returned
            // and used.
            try
            {
                // 使用 DeviceId，为空时传 null
                var deviceId = !string.IsNullOrEmpty(device.DeviceId) ? device.DeviceId : null;
                // An empty DeviceId is passed as null, so the store's lookup for null decides
                // which rules apply.
                var rules = VoiceRuleStore.Instance.GetRulesForDevice(deviceId);
                
                // 查找低电量规则
                voiceRule = rules.FirstOrDefault(r => r.EventType == EventType.BatteryLow);
                
                if (voiceRule != null)
                {
                    Logger.LogInfo($"[VoiceRule] 找到语音规则: DeviceId={voiceRule.DeviceId}, EventType={voiceRule.EventType}, Enabled={voiceRule.Enabled}", "TryGetVoiceRule");
                    return true;
                }
                
                Logger.LogDebug($"[VoiceRule] 未找到语音规则，将使用旧设置系统", "TryGetVoiceRule");
                voiceRule = null;
                return false;
            }
            catch (Exception ex)
            {
                // A store exception is logged and reported as no rule, so the caller falls back to
                // the global threshold.
                Logger.LogException($"[VoiceRule] 获取语音规则失败: {ex.Message}", ex, "TryGetVoiceRule");
                voiceRule = null;
                return false;
            }
        }

        /// <summary>
        /// The on-screen flag uses the highest valid rule threshold, so a device shows as low from
        /// the top threshold down, even before an alert fires at a lower one.
        /// </summary>
        private int ResolveVisualLowBatteryThreshold(string deviceId)
        {
            if (AppSettings.UseToastNotification)
            {
                return AppSettings.LowBatteryThreshold;
            }

            try
            {
                var normalizedDeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
                var rules = VoiceRuleStore.Instance.GetRulesForDevice(normalizedDeviceId);
                var voiceRule = rules.FirstOrDefault(r => r.EventType == EventType.BatteryLow);
                // Thresholds is checked for null here, unlike in CheckSingleDeviceAlert.
                if (voiceRule?.Thresholds != null)
                {
                    var thresholds = voiceRule.Thresholds.Where(t => t > 0 && t <= 100).Distinct().ToArray();
                    if (thresholds.Length > 0)
                    {
                        // With [10,20,30] this returns 30; with [0,150] no value is valid and the
                        // global threshold is used.
                        return thresholds.Max();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[VoiceRule] 解析低电量显示阈值失败，回退全局阈值: {ex.Message}", "ResolveVisualLowBatteryThreshold");
            }

            return AppSettings.LowBatteryThreshold;
        }

        private void RecalculateLowBatteryState(DeviceModel device, bool unsupported = false)
        {
            var effectiveThreshold = ResolveVisualLowBatteryThreshold(device.DeviceId);
            // Example with a threshold of 30: battery 25 gives true, 31 gives false, and -1
            // (unknown) gives false. Setting unsupported forces false whatever the level.
            device.IsLowBattery = !unsupported && device.BatteryLevel >= 0 && device.BatteryLevel <= effectiveThreshold;
        }

        /// <summary>
        /// 根据语音规则选择语音包（Phase 2 多模式支持）
        /// </summary>
        private string SelectVoiceFromRule(VoiceRuleModel rule)
        {
            // An empty result tells the caller to use the system beep.
            if (rule.VoicePackIds == null || rule.VoicePackIds.Length == 0)
            {
                Logger.LogError("[SelectVoice] 语音包ID数组为空", "SelectVoiceFromRule");
                return string.Empty;
            }

            string selectedId;

            switch (rule.PlayMode)
            {
                case VoicePlayMode.Single:
                    // 单个模式：始终返回第一个
                    selectedId = rule.VoicePackIds[0];
                    Logger.LogDebug($"[SelectVoice] Single模式: {selectedId}", "SelectVoiceFromRule");
                    break;

                case VoicePlayMode.Rotate:
                    // 轮流模式：根据索引返回，并自动递增
                    rule.CurrentIndex = rule.CurrentIndex % rule.VoicePackIds.Length;
                    selectedId = rule.VoicePackIds[rule.CurrentIndex];
                    rule.CurrentIndex = (rule.CurrentIndex + 1) % rule.VoicePackIds.Length;
                    
                    // 保存更新的索引
                    try
                    {
                        // AddRule stores the rule with its new index. If saving fails the
                        // selection still stands, and the advanced index remains on this in-memory
                        // rule.
                        VoiceRuleStore.Instance.AddRule(rule);
                        Logger.LogDebug($"[SelectVoice] Rotate模式: {selectedId}, 下次索引: {rule.CurrentIndex}", "SelectVoiceFromRule");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException($"[SelectVoice] 保存规则索引失败: {ex.Message}", ex, "SelectVoiceFromRule");
                    }
                    break;

                case VoicePlayMode.Random:
                    // 随机模式：随机返回一个
                    var random = new Random();
                    // The upper bound is exclusive, so index ranges over 0 to Length-1.
                    var index = random.Next(0, rule.VoicePackIds.Length);
                    selectedId = rule.VoicePackIds[index];
                    Logger.LogDebug($"[SelectVoice] Random模式: {selectedId}, 索引: {index}", "SelectVoiceFromRule");
                    break;

                // An unrecognized PlayMode is treated like Single, and an error is logged.
                default:
                    // 未知模式：回退到第一个
                    selectedId = rule.VoicePackIds[0];
                    Logger.LogError($"[SelectVoice] 未知的播放模式: {rule.PlayMode}，使用Single模式", "SelectVoiceFromRule");
                    break;
            }

            return selectedId;
        }

        private static string FormatHResult(int? hResult)
        {
            // A value of 5 formats as "0x00000005", and null gives "n/a".
            return hResult.HasValue ? $"0x{hResult.Value:X8}" : "n/a";
        }

        [RelayCommand]
        public void OpenAbout()
        {
            // With no subscriber to RequestOpenAbout, this does nothing.
            RequestOpenAbout?.Invoke(AboutWindowSection.About); 
        }

        [RelayCommand]
        public void OpenAboutOrUpdates()
        {
            // Unread update notes open the Updates section; otherwise the About section opens.
            RequestOpenAbout?.Invoke(HasUnreadUpdateNotes ? AboutWindowSection.Updates : AboutWindowSection.About);
        }

        [RelayCommand]
        public void OpenFeedback()
        {
            RequestOpenFeedback?.Invoke();
        }

        /// <summary>
        /// 检测当前被选中设备的电量状态，以允许 Tray 的图标对应选中的设备电量
        /// </summary>
        public int GetPrimaryDeviceBatteryLevel()
        {
            // The tray icon's level comes from the battery value of the current tray selection
            // result.
            return GetTraySelectionResult().BatteryValue;
        }
    }
}
