/*
 * Runs reads and writes of device settings through the control service and shows each result on
 * its feature item. It also localizes status messages, recolours themed cards, restores the
 * window's size and position, and releases resources when the window closes. Two feature groups
 * have their own operations: controls flagged IsAcerControl, and a headset EQ preset. Each group
 * has one running flag and one cancellation lifetime. Every await is followed by a check that the
 * lifetime is still current and the item still listed; if not, the result is dropped. Closing the
 * window cancels these lifetimes, so late results never reach a closed window's items.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.WinUI;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using App.Controls;
using App.Interop;
using App.Taskbar;
using Core;
using Localization2;

namespace EasyBluetooth.Views;

/// <summary>
/// 设备控制子窗口：宿主当前选中设备的配置写入。
/// </summary>
public sealed partial class DeviceControlWindow : Window
{
    private static readonly int[] CobraDefaultDpiStages = [800, 1600, 3200, 6400, 26000];
    /// <summary>
    /// Reads or writes the flagged controls. A write sends only the target's command value. A read
    /// refreshes the DpiStage and PollingRate items. Every flagged control stays busy until the
    /// batch ends, so the user cannot start a second operation partway through.
    /// </summary>
    private async Task RunAcerOperationAsync(DeviceControlWindow.DeviceControlFeatureItem? target, bool writing)
    {
        var lifetime = _acerLifetime;
        // This is the only re-entry guard. A closed window, a batch already running, or a missing
        // or cancelled lifetime makes the call a no-op.
        if (_controlWindowClosed || _acerOperationRunning || lifetime == null || lifetime.IsCancellationRequested)
            return;
        object? value = null;
        if (writing)
        {
            if (target == null || !target.IsAcerControl || !target.CanExecute)
                return;
            // Input that fails validation never reaches the device. The message is shown on the
            // item as an error instead.
            if (!target.TryGetCommandValue(out value, out var validationMessage))
            {
                target.ResultMessage = validationMessage;
                target.ResultSeverity = InfoBarSeverity.Error;
                return;
            }
        }
        var token = lifetime.Token;
        var device = this._device;
        var controls = _featureItems.Where(item => item.IsAcerControl).ToArray();
        // A write runs the single target. A read runs the DpiStage and PollingRate items only,
        // although every item in controls is still marked busy.
        var operations = writing ? new[] { target! } : controls.Where(item => item.State.Definition.FeatureId is DeviceControlFeatureId.DpiStage or DeviceControlFeatureId.PollingRate).ToArray();
        // The flag is set before the first await. A click that arrives while the device call is
        // pending therefore returns at the guard above.
        _acerOperationRunning = true;
        foreach (var item in controls)
            item.IsBusy = true;

        try
        {
            foreach (var item in operations)
            {
                token.ThrowIfCancellationRequested();
                item.ResultMessage = writing ? "正在应用并确认…" : "正在读取当前设置…";
                item.ResultSeverity = InfoBarSeverity.Informational;
                var result = writing
                    ? await _controlService.ApplyFeatureAsync(device, item.State.Definition.FeatureId, value, false, token)
                    : await _controlService.ReadFeatureAsync(device, item.State.Definition.FeatureId, token);

                // The window closing sets _acerLifetime to null, which makes this identity check
                // fail. Removing the item also fails it. In either case the method stops without
                // writing to the item.
                if (token.IsCancellationRequested || lifetime != _acerLifetime || !_featureItems.Contains(item)) return;
                item.SetAcerConfirmed(result.ConfirmedValue);
                if (!writing)
                    item.SelectedOption = item.Options.FirstOrDefault(option => option.Value == item.AcerSelectedReadValue);
                item.ResultMessage = result.Message;
                // Severity mapping: Success gives Success, IsUnconfirmed gives Warning, and
                // anything else gives Error.
                item.ResultSeverity = result.Success ? InfoBarSeverity.Success : result.IsUnconfirmed ? InfoBarSeverity.Warning : InfoBarSeverity.Error;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Logger.Info($"[ACER/Control UI] {ex}");
            // Only a still-current lifetime marks items unknown. Every item in the batch is
            // marked, including items whose result was already shown as confirmed.
            if (lifetime == _acerLifetime && !token.IsCancellationRequested)
            {
                foreach (var item in operations)
                {
                    item.SetAcerConfirmed(null);
                    item.ResultMessage = writing ? "结果未确认，请刷新当前设置" : "当前设置未知，请刷新重试";
                    item.ResultSeverity = InfoBarSeverity.Warning;
                }
            }
        }
        finally
        {
            // Busy flags and the running flag are cleared only if the lifetime is unchanged. If it
            // was replaced or set to null, neither is reset here.
            if (lifetime == _acerLifetime)
            {
                foreach (var item in controls)
                    item.IsBusy = false;
                _acerOperationRunning = false;
            }
        }
    }

    private async void EqRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the feature item. This handler only refreshes and never
        // switches.
        if (sender is Button button && button.Tag is DeviceControlWindow.DeviceControlFeatureItem item)
            await RunEqOperationAsync(item, switching: false);
    }

    /// <summary>
    /// Reads or switches the headset EQ preset for one item, using the same pattern as the flagged
    /// controls but with _eqLifetime. _eqLifetime is used without a null check.
    /// </summary>
    private async Task RunEqOperationAsync(DeviceControlWindow.DeviceControlFeatureItem item, bool switching)
    {
        if (_eqOperationRunning || _eqLifetime.IsCancellationRequested) return;
        // Switching requires CanExecute, but a refresh is allowed regardless.
        if (switching && !item.CanExecute) return;

        _eqOperationRunning = true;
        item.IsBusy = true;
        item.ResultMessage = switching ? "正在切换并确认…" : "正在读取当前预设…";
        item.ResultSeverity = InfoBarSeverity.Informational;
        try
        {
            // A switch sends SelectedOption's value, which is null if nothing is selected.
            var result = switching
                ? await _controlService.ApplyFeatureAsync(_device, DeviceControlFeatureId.HeadsetEqPreset, item.SelectedOption?.Value, false, _eqLifetime.Token)
                : await _controlService.ReadFeatureAsync(_device, DeviceControlFeatureId.HeadsetEqPreset, _eqLifetime.Token);

            // Unlike the flagged-control path, there is no lifetime identity check here.
            // Cancellation or removal of the item is enough to drop the result.
            if (_eqLifetime.IsCancellationRequested || !_featureItems.Contains(item)) return;
            item.SetConfirmed(result.ConfirmedValue);
            if (!switching && result.ConfirmedValue.HasValue)
                item.SelectedOption = item.Options.FirstOrDefault(o => o.Value == result.ConfirmedValue.Value.ToString());
            item.ResultMessage = result.Message;
            item.ResultSeverity = result.Success ? InfoBarSeverity.Success : result.IsUnconfirmed ? InfoBarSeverity.Warning : InfoBarSeverity.Error;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Logger.Info($"[AUDEZE][EQ UI] {ex}");
            item.SetConfirmed(null);
            item.ResultMessage = switching ? "未能确认切换结果，请刷新当前预设" : "当前预设未知，请刷新重试";
            item.ResultSeverity = InfoBarSeverity.Warning;
        }
        finally
        {
            // This runs on every exit path, including cancellation, so the item and the running
            // flag are always released.
            item.IsBusy = false;
            _eqOperationRunning = false;
        }
    }

    private void OpenContributionEntry()
    {
        // Bluetooth sources open the Bluetooth capture helper. Every other known source opens the
        // USB helper. Unknown falls through to general feedback.
        if (IsBluetoothCaptureDevice(_device.Source))
        {
            App.Current.OpenBluetoothCaptureHelper();
            return;
        }

        if (IsUsbCaptureDevice(_device.Source))
        {
            App.Current.OpenUsbCaptureHelper();
            return;
        }

        App.Current.ShowFeedback();
    }

    private static bool IsBluetoothCaptureDevice(DeviceSource source)
    {
        return source is DeviceSource.Classic or DeviceSource.Ble or DeviceSource.AirPods or DeviceSource.WindowsBattery;
    }

    private static bool IsUsbCaptureDevice(DeviceSource source)
    {
        // Any source that is neither Unknown nor in the Bluetooth set counts as USB.
        return source != DeviceSource.Unknown && !IsBluetoothCaptureDevice(source);
    }

    /// <summary>
    /// Uses the localizer's result when the UI is Chinese or when the localizer changed the text.
    /// Otherwise it translates three known Chinese patterns by hand and leaves any embedded detail
    /// untranslated.
    /// </summary>
    private static string LocalizeDeviceControlMessage(string? value)
    {
        var localized = L(value);
        if (IsChineseUi() || !string.Equals(localized, value, StringComparison.Ordinal))
            return localized;

        if (value!.EndsWith(" 已发送。", StringComparison.Ordinal))
            return value[..^" 已发送。".Length] + " sent.";
        if (value!.StartsWith("写入 ", StringComparison.Ordinal) && value.Contains(" 失败：", StringComparison.Ordinal))
        {
            // The first occurrence of the separator splits the text. For example, "写入 DPI 失败：超时"
            // gives command "DPI" and detail "超时", which becomes "Failed to write DPI: 超时".
            var separator = value.IndexOf(" 失败：", StringComparison.Ordinal);
            var commandName = value["写入 ".Length..separator];
            var detail = value[(separator + " 失败：".Length)..];
            return $"Failed to write {commandName}: {detail}";
        }
        if (value!.StartsWith("写入 ", StringComparison.Ordinal) && value.EndsWith(" 前置响应超时，未收到 08 03。", StringComparison.Ordinal))
        {
            // The command name is the text between the prefix and the fixed suffix.
            var commandName = value["写入 ".Length..^" 前置响应超时，未收到 08 03。".Length];
            return $"Preamble timed out before writing {commandName}; did not receive 08 03.";
        }
        return localized;
    }

    private async Task ShowMessageAsync(string title, string content)
    {
        // Title and content both pass through message localization. XamlRoot must be set for a
        // ContentDialog in a desktop WinUI window.
        var dialog = new ContentDialog
        {
            Title = LocalizeDeviceControlMessage(title),
            Content = LocalizeDeviceControlMessage(content),
            CloseButtonText = L("知道了"),
            XamlRoot = RootGrid.XamlRoot
        };
        await DialogGate.ShowConfirmAsync(dialog, -1);
    }

    /// <summary>
    /// 应用主题视觉效果。
    /// </summary>
    private void ApplyThemeVisuals(ThemeService.ThemeSkin displaySkin)
    {
        // The root grid always gets the fallback brush, whatever the skin.
        RootGrid.Background = WindowThemeHost.GetFallbackBrush();

        // With a dark skin, the card backgrounds are replaced by the fallback brush. Otherwise the
        // local value is cleared, so the style's background applies again.
        var useTrans = WindowThemeHost.IsDarkSkin(displaySkin);
        ApplyCardBackgroundOverride("DeviceControlSectionCardStyle", useTrans);
        ApplyCardBackgroundOverride("DeviceControlItemCardStyle", useTrans);
    }

    /// <summary>
    /// 遍历视觉树，按 Style 定位卡片并设置其背景。
    /// </summary>
    private void ApplyCardBackgroundOverride(string styleKey, bool transparent)
    {
        // A missing key, or a resource that is not a Style, leaves the cards unchanged.
        if (!RootGrid.Resources.TryGetValue(styleKey, out var resource) || resource is not Style targetStyle)
            return;

        ApplyCardBackgroundRecursive(RootGrid, targetStyle, transparent);
    }

    private static void ApplyCardBackgroundRecursive(DependencyObject node, Style targetStyle, bool transparent)
    {
        // Matches only Borders whose Style is this exact instance, compared by reference. The
        // search is depth-first over elements currently in the visual tree.
        if (node is Border border && border.Style == targetStyle)
        {
            if (transparent)
                border.Background = WindowThemeHost.GetFallbackBrush();
            else
                border.ClearValue(Border.BackgroundProperty);
        }

        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            ApplyCardBackgroundRecursive(VisualTreeHelper.GetChild(node, i), targetStyle, transparent);
        }
    }

    private void RestoreWindowState()
    {
        // The saved size is used only if both width and height are stored. Otherwise the window
        // defaults to 760 by 640.
        var hasManagedSize = AppSettings.DeviceControlWindowWidth.HasValue && AppSettings.DeviceControlWindowHeight.HasValue;
        var width = hasManagedSize ? AppSettings.DeviceControlWindowWidth!.Value : 760;
        var height = hasManagedSize ? AppSettings.DeviceControlWindowHeight!.Value : 640;

        // The size is clamped to the tracked minimum before resizing, so a stored size smaller
        // than the minimum is enlarged.
        _minSizeGuard?.ClampToMinSize(ref width, ref height);
        try
        {
            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            _appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));

            if (AppSettings.DeviceControlWindowX.HasValue && AppSettings.DeviceControlWindowY.HasValue)
            {
                var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                if (displayArea != null)
                {
                    var workArea = displayArea.WorkArea;
                    var x = AppSettings.DeviceControlWindowX.Value;
                    var y = AppSettings.DeviceControlWindowY.Value;
                    // The saved position is kept only if the top-left corner lies in the work area
                    // with 100 pixels to spare on the right and bottom. On a 1920 by 1080 work
                    // area at origin, x must be 0 to 1819 and y 0 to 979.
                    if (x >= workArea.X && x < workArea.X + workArea.Width - 100 &&
                        y >= workArea.Y && y < workArea.Y + workArea.Height - 100)
                    {
                        _appWindow.Move(new PointInt32(x, y));
                        // Returning here skips the centering fallback.
                        return;
                    }
                }
            }
            CenterWindow(width, height);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the window keeps whatever size or position it already
            // had.
            Logger.Info($"[DeviceControlWindow] 恢复窗口状态失败: {ex.Message}");
        }
    }

    private void CenterWindow(int width, int height)
    {
        try
        {
            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
            if (displayArea == null) return;
            var workArea = displayArea.WorkArea;
            // For a 1920-wide work area and a 760-wide window, x = 0 + (1920 - 760) / 2 = 580. A
            // window wider than the work area gets a negative offset.
            var x = workArea.X + (workArea.Width - width) / 2;
            var y = workArea.Y + (workArea.Height - height) / 2;
            _appWindow.Move(new PointInt32(x, y));
        }
        catch (Exception ex)
        {
            Logger.Info($"[DeviceControlWindow] 居中窗口失败: {ex.Message}");
        }
    }

    private void InitializeMinSizeGuard()
    {
        // The tracker gets the window handle, a callback for the computed minimum, and the values
        // 700 and 560.
        _minSizeGuard = new WindowMinSizeTracker(
            "DeviceControlWindow",
            _windowHandle,
            GetDynamicMinWindowSizeLogical,
            700,
            560);
    }

    private (double Width, double Height) GetDynamicMinWindowSizeLogical()
    {
        var modelTextWidth = WindowMinSizeTracker.MeasureTextWidth(L("选择型号"), 14d) + 96d;
        var conflictTextWidth = WindowMinSizeTracker.MeasureTextWidth(L("候选冲突"), 12d) + 80d;
        // Width grows with the measured label widths. For labels measuring 60 and 50, the result
        // is max(700, 156 + 130 + 420) = 706. Height is fixed at 560.
        var width = Math.Max(700d, modelTextWidth + conflictTextWidth + 420d);
        return (width, 560d);
    }

    private void DeviceControlWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
    {
        // A size change only schedules a min-size update and does not apply it immediately.
        _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");
    }

    private void DeviceControlWindow_Closed(object sender, WindowEventArgs args)
    {
        // Setting this flag first makes any later call to the flagged-control operation return at
        // its guard. Setting _acerLifetime to null below also makes in-flight batches fail their
        // lifetime check.
        _controlWindowClosed = true;
        _atkX1Lifetime?.Cancel();
        _atkX1Lifetime?.Dispose();
        _atkX1Lifetime = null;
        _dockEditor?.Dispose();
        _acerLifetime?.Cancel();
        _acerLifetime?.Dispose();
        _acerLifetime = null;
        // Unhooks the window's own events and the service events, so these services stop calling
        // into the closed window.
        Closed -= DeviceControlWindow_Closed;
        _eqLifetime.Cancel();
        _eqLifetime.Dispose();
        SizeChanged -= DeviceControlWindow_SizeChanged;
        Activated -= DeviceControlWindow_Activated;
        _cobraKeepAliveService.StatusChanged -= CobraKeepAliveService_StatusChanged;
        _deviceControlHotkeyService.StatusChanged -= DeviceControlHotkeyService_StatusChanged;
        _deviceControlHotkeyService.ActionExecuted -= DeviceControlHotkeyService_ActionExecuted;
        _cobraLoadCts?.Cancel();
        _cobraLoadCts?.Dispose();
        _cobraLoadCts = null;
        _windowStateManager?.Detach();
        _windowStateManager = null;
        _themeHelper.Dispose();
        _minSizeGuard?.Dispose();
        _minSizeGuard = null;
        WindowDetacher.Detach(this);
    }

    private static string GetDeviceTypeText(EasyBluetooth.Models.DeviceType deviceType)
    {
        // Maps the device type to a Chinese label and then localizes it. Types without a case get
        // the generic-device label.
        return L(deviceType switch
        {
            EasyBluetooth.Models.DeviceType.Mouse => "鼠标",
            EasyBluetooth.Models.DeviceType.Keyboard => "键盘",
            EasyBluetooth.Models.DeviceType.Headphones => "耳机",
            EasyBluetooth.Models.DeviceType.Speaker => "音箱",
            EasyBluetooth.Models.DeviceType.Gamepad => "手柄",
            _ => "通用设备"
        });
    }

    private static bool IsChineseUi()
    {
        // Any language tag beginning with "zh", in any letter case, counts as Chinese, for example
        // "zh-CN" or "ZH-tw".
        return Localizer.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
    }

    private static string L(string? value)
    {
        return Localizer.Localize(value);
    }

    /// <summary>
    /// Immutable pair of a display label and its value.
    /// </summary>
    private sealed class OptionItem
    {
        public OptionItem(string label, object value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; }
        public object Value { get; }
    }

    /// <summary>
    /// Immutable pair of a display label and a profile id.
    /// </summary>
    private sealed class ProfileOption
    {
        public ProfileOption(string label, string profileId)
        {
            Label = label;
            ProfileId = profileId;
        }

        public string Label { get; }
        public string ProfileId { get; }
    }

    private sealed partial class DeviceControlFeatureItem : INotifyPropertyChanged
    {
        private readonly LightingValueState _acerViewState;
        private bool _isBusy;
        private int? _confirmed;
        private int? _lastConfirmed;
        private InfoBarSeverity _resultSeverity;
        private DeviceControlOption? _selectedOption;
        public DeviceControlFeatureItem(DeviceControlFeatureState state)
        {
            State = state;
            // DpiStage items get SessionKind.Read, PollingRate items get SessionKind.Write, and
            // every other feature gets Both.
            var commandState = state.Definition.FeatureId switch
            {
                DeviceControlFeatureId.DpiStage => SessionKind.Read,
                DeviceControlFeatureId.PollingRate => SessionKind.Write,
                _ => SessionKind.Both
            };
            _acerViewState = new LightingValueState(commandState);
            // Option labels are localized when the list is copied. A missing Input gives an empty
            // list and a NaN numeric value, and then the preselected first option is null.
            Options = state.Input?.Options
                .Select(option => new DeviceControlOption { Label = DeviceControlWindow.L(option.Label), Value = option.Value })
                .ToList() ?? [];
            NumericValue = state.Input?.DefaultNumber ?? double.NaN;
            SelectedOption = Options.FirstOrDefault();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        public bool IsAudezeEq { get; set; }
        public bool IsAcerControl { get; set; }
        public bool IsAtkX1Dpi { get; set; }
        /// <summary>
        /// Placeholder text shown until ApplyX1Result replaces it.
        /// </summary>
        private string _x1CurrentText = "DPI 配置尚未读取";
        private string _resultMessage = string.Empty;
        public Visibility X1Visibility => IsAtkX1Dpi ? Visibility.Visible : Visibility.Collapsed;
        public string X1CurrentText => _x1CurrentText;

        /// <summary>
        /// Replaces the option list, selects the confirmed level and builds the summary text.
        /// Options is notified before SelectedOption changes, so bindings see the new list first.
        /// With 5 options, selected label "1600" and X = Y = 1600, the text is "共 5 个档位，当前：1600 ·
        /// 1600 DPI". With X 800 and Y 1600, it ends "X 800 / Y 1600 DPI".
        /// </summary>
        public void ApplyX1Result(DpiControlResult result)
        {
            Options = result.AvailableOptions ?? [];
            Notify(nameof(Options));
            var selected = result.ConfirmedValue.HasValue
                ? Options.FirstOrDefault(option => option.Value == result.ConfirmedValue.Value.ToString())
                : null;
            SelectedOption = selected;
            _x1CurrentText = selected != null
                ? $"共 {Options.Count} 个档位，当前：{selected.Label} · {(result.CurrentDpiX is { } x && result.CurrentDpiY is { } y ? (x == y ? $"{x} DPI" : $"X {x} / Y {y} DPI") : "当前 DPI 未知")}"
                : "当前 DPI 配置未知，请刷新重试。";
            Notify(nameof(X1CurrentText));
        }
    }
}
