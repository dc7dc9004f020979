/*
 * Lets the user give a device a custom display name in a small window with a fixed light theme.
 * The constructor localizes the texts, resolves the window handle and AppWindow, and applies the
 * theme. It then builds the minimum-size tracker before restoring the saved bounds, so the
 * restored size can be clamped, and attaches a binder that writes size and position back into
 * AppSettings. Enter in the text box or the Save button both call SaveAndClose, which stores or
 * clears the name in AppSettings and on the device model and then closes. Closing removes every
 * handler and releases the tracker and the state manager.
 */
using System;
using System.Linq;
using App.Taskbar;
using Localization2;
using App.Interop;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Windows.Graphics;
using WinRT.Interop;
using Microsoft.UI.Xaml.Input;
using Windows.UI;
using Windows.System;
using App.Controls;
using Core;
using Microsoft.UI;

namespace EasyBluetooth.Views
{
    /// <summary>
    /// 重命名设备窗口
    /// </summary>
    public sealed partial class RenameDeviceWindow : Window
    {
        /// <summary>
        /// This is the device model whose CustomName is changed in place, so any holder of the same
        /// instance sees the new name.
        /// </summary>
        private readonly DeviceModel _device;
        private readonly nint _windowHandle;
        private readonly AppWindow _appWindow;

        /// <summary>窗口布局保存管理。</summary>
        private WindowStateManager? _windowStateManager;

        /// <summary>窗口最小尺寸守护。</summary>
        private WindowMinSizeTracker? _minSizeGuard;

        /// <summary>
        /// 初始化重命名设备窗口。
        /// </summary>
        /// <param name="device">要重命名的设备模型.</param>
        public RenameDeviceWindow(DeviceModel device)
        {
            _device = device;
            this.InitializeComponent();
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();

            _windowHandle = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            _appWindow = AppWindow.GetFromWindowId(windowId);
            ApplyForcedFluentLightTheme();

            // The tracker must exist before RestoreWindowState, because that method clamps through
            // a null-conditional call. If the order were reversed, clamping would be skipped.
            InitializeMinSizeGuard();
            RestoreWindowState();
            // The binder receives one setter for each AppSettings field that RestoreWindowState
            // reads back: width, height, X and Y.
            _windowStateManager = WindowStateBinder.Attach(
                this,
                nameof(RenameDeviceWindow),
                w => AppSettings.RenameDeviceWindowWidth = w,
                h => AppSettings.RenameDeviceWindowHeight = h,
                x => AppSettings.RenameDeviceWindowX = x,
                y => AppSettings.RenameDeviceWindowY = y);

            // 绑定窗口事件
            Activated += RenameDeviceWindow_Activated;
            SizeChanged += RenameDeviceWindow_SizeChanged;
            Closed += RenameDeviceWindow_Closed;

            WindowContentRegistrar.Attach(this, ("root", Content));
            // The box is prefilled with the custom name, then the device name, then an empty
            // string.
            NameTextBox.Text = _device.CustomName ?? _device.Name ?? string.Empty;

            // 支持回车快捷键触发保存
            NameTextBox.KeyDown += NameTextBox_KeyDown;

            // The queued callback runs on the UI thread after the constructor returns and applies
            // the localized texts once more.
            DispatcherQueue.TryEnqueue(() =>
            {
                Localizer.LocalizeObject(this);
                ApplyLocalizedStaticTexts();
            });
        }

        private void RenameDeviceWindow_Activated(object sender, WindowActivatedEventArgs e)
        {
            // The handler removes itself, so focus and select-all happen only on the first
            // activation and later reactivations leave the selection alone.
            Activated -= RenameDeviceWindow_Activated;
            NameTextBox.Focus(FocusState.Programmatic);
            NameTextBox.SelectAll();
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();
        }

        private void RenameDeviceWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
        {
            // Each resize asks the tracker to schedule a recheck, tagged with the reason string.
            _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");
        }

        private void RenameDeviceWindow_Closed(object sender, WindowEventArgs args)
        {
            Closed -= RenameDeviceWindow_Closed;
            Activated -= RenameDeviceWindow_Activated;
            SizeChanged -= RenameDeviceWindow_SizeChanged;
            // The KeyDown handler was attached to the text box directly, so it is removed here
            // together with the window events.
            NameTextBox.KeyDown -= NameTextBox_KeyDown;

            // 释放布局管理与尺寸守护
            _windowStateManager?.Detach();
            _windowStateManager = null;

            _minSizeGuard?.Dispose();
            _minSizeGuard = null;

            WindowDetacher.Detach(this);
        }

        private void NameTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
            {
                SaveAndClose();
                e.Handled = true; // 阻止回车触发按钮默认 Click
            }
        }

        /// <summary>
        /// 处理「取消」按钮点击，直接关闭窗口
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 处理「保存」按钮点击，保存重命名并关闭窗口
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveAndClose();
        }

        /// <summary>
        /// 保存设备自定义名称并关闭窗口（无论成功或异常都会关闭）
        /// </summary>
        private void SaveAndClose()
        {
            try
            {
                // If the model has no stored config key, one is built from the model. When neither
                // yields a non-blank key, nothing is saved.
                var key = !string.IsNullOrWhiteSpace(_device.UserConfigKey)
                    ? _device.UserConfigKey
                    : DeviceNameResolver.BuildDeviceKeyFromModel(_device);
                if (string.IsNullOrWhiteSpace(key))
                {
                    Close();
                    return;
                }

                // Trimming happens before the comparison. The comparison is against Name, not
                // CustomName, so a device named "Headset" with input " Headset " ends up with its
                // custom name cleared.
                var newName = NameTextBox.Text.Trim();
                // 与原名一致或留空则视为清除自定义名称
                if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, _device.Name, StringComparison.Ordinal))
                {
                    AppSettings.SetCustomDeviceName(key, null);
                    _device.CustomName = null;
                    Logger.Info($"[RenameDeviceWindow] 设备 {_device.Name} 已恢复默认名称");
                }
                else
                {
                    AppSettings.SetCustomDeviceName(key, newName);
                    _device.CustomName = newName;
                    Logger.Info($"[RenameDeviceWindow] 设备 {_device.DeviceId} 已重命名为 {newName}");
                }
            }
            finally
            {
                // The finally block closes the window whether the save succeeds or throws. An
                // exception still propagates after Close runs.
                Close();
            }
        }

        /// <summary>
        /// 按小窗自身标题/标签/输入框/按钮内容算动态最小尺寸（DPI 缩放）。
        /// </summary>
        private void InitializeMinSizeGuard()
        {
            // The tracker calls GetDynamicMinWindowSizeLogical to get the current logical minimum.
            _minSizeGuard = new WindowMinSizeTracker(
                nameof(RenameDeviceWindow),
                _windowHandle,
                GetDynamicMinWindowSizeLogical,
                520,
                320);
        }

        /// <summary>
        /// Width is 48 plus the widest of several text-plus-padding needs, with a floor of 520. For
        /// example, title 150, label 200, hint 250 and input 360 give max(270, 290, 330, 440) =
        /// 440, then 488, so the result is 520. Height sums the element heights plus fixed gaps:
        /// with 42, 28 and 28 it is 172, then 48+172+56 = 276, so the result is the floor of 320.
        /// </summary>
        private (double minWidthLogical, double minHeightLogical) GetDynamicMinWindowSizeLogical()
        {
            // When an element is null, the Chinese source text is measured instead; these are the
            // same literals that ApplyLocalizedStaticTexts passes to the localizer.
            var titleMin = WindowMinSizeTracker.MeasureTextWidth(WindowTitleText?.Text ?? "重命名设备", 24);
            var labelMin = WindowMinSizeTracker.MeasureTextWidth(DescriptionText?.Text ?? "为设备设置自定义名称：", 14);
            var hintMin = WindowMinSizeTracker.MeasureTextWidth(HintText?.Text ?? "提示：自定义名称不会影响设备识别", 12);
            var inputMinW = Math.Max(360, NameTextBox?.MinWidth ?? 360);
            var minWidth = Math.Max(520, 48 + Math.Max(
                Math.Max(titleMin + 120, labelMin + 90),
                Math.Max(hintMin + 80, inputMinW + 80)));
            var minHeight = WindowMinSizeTracker.GetElementHeight(WindowTitleText, 42)
                          + WindowMinSizeTracker.GetElementHeight(DescriptionText, 28)
                          + 38
                          + WindowMinSizeTracker.GetElementHeight(HintText, 28)
                          + 36;
            return (minWidth, Math.Max(320, 48 + minHeight + 56));
        }

        /// <summary>
        /// 恢复窗口大小和位置（带历史最小值补偿 + 屏幕内可见性校验）
        /// </summary>
        private void RestoreWindowState()
        {
            // A saved size is used only when both width and height are present. Otherwise the
            // window falls back to 620×360, and either way the size is then clamped to the
            // minimum.
            var hasSavedSize = AppSettings.RenameDeviceWindowWidth.HasValue
                               && AppSettings.RenameDeviceWindowHeight.HasValue;
            var savedWidth = hasSavedSize ? AppSettings.RenameDeviceWindowWidth!.Value : 620;
            var savedHeight = hasSavedSize ? AppSettings.RenameDeviceWindowHeight!.Value : 360;
            _minSizeGuard?.ClampToMinSize(ref savedWidth, ref savedHeight);

            try
            {
                _appWindow.Resize(new SizeInt32(savedWidth, savedHeight));

                var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
                // A saved position requires both X and Y. A missing one, or a missing display
                // area, leads to centering.
                if (AppSettings.RenameDeviceWindowX.HasValue && AppSettings.RenameDeviceWindowY.HasValue)
                {
                    var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                    if (displayArea != null)
                    {
                        var screenWorkArea = displayArea.WorkArea;
                        var savedX = AppSettings.RenameDeviceWindowX.Value;
                        var savedY = AppSettings.RenameDeviceWindowY.Value;

                        // 可见性阈值（100px）
                        if (savedX >= screenWorkArea.X && savedX < screenWorkArea.X + screenWorkArea.Width - 100 &&
                            savedY >= screenWorkArea.Y && savedY < screenWorkArea.Y + screenWorkArea.Height - 100)
                        {
                            _appWindow.Move(new PointInt32(savedX, savedY));
                            return;
                        }
                    }
                }

                // 没有保存的位置或保存的位置不可见，居中显示
                CenterWindow(savedWidth, savedHeight);
            }
            catch (Exception ex)
            {
                // On failure the error is only logged, and the window keeps whatever size and
                // position it had reached.
                Logger.Error($"[RenameDeviceWindow] 恢复窗口状态失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 窗口居中显示
        /// </summary>
        private void CenterWindow(int width, int height)
        {
            try
            {
                var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
                var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                if (displayArea != null)
                {
                    var workArea = displayArea.WorkArea;
                    // Integer division rounds down. A window larger than the work area gets a
                    // coordinate before the work area's origin.
                    var x = workArea.X + (workArea.Width - width) / 2;
                    var y = workArea.Y + (workArea.Height - height) / 2;
                    _appWindow.Move(new PointInt32(x, y));
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[RenameDeviceWindow] 居中窗口失败: {ex.Message}");
            }
        }

        private void ApplyForcedFluentLightTheme()
        {
            try
            {
                // The light theme is set on the root element, so the content ignores the system
                // theme.
                if (Content is FrameworkElement root)
                {
                    root.RequestedTheme = ElementTheme.Light;
                }

                if (_appWindow?.TitleBar != null)
                {
                    var titleBar = _appWindow.TitleBar;
                    // Alpha 0 makes the title bar backgrounds transparent so the backdrop shows
                    // through. The opaque near-black foreground keeps the caption and buttons
                    // readable on the light theme.
                    var transparent = Color.FromArgb(0, 255, 255, 255);
                    var foreground = Color.FromArgb(255, 26, 26, 26);
                    titleBar.BackgroundColor = transparent;
                    titleBar.InactiveBackgroundColor = transparent;
                    titleBar.ButtonBackgroundColor = transparent;
                    titleBar.ButtonInactiveBackgroundColor = transparent;
                    titleBar.ForegroundColor = foreground;
                    titleBar.InactiveForegroundColor = foreground;
                    titleBar.ButtonForegroundColor = foreground;
                    titleBar.ButtonInactiveForegroundColor = foreground;
                    titleBar.ButtonHoverForegroundColor = foreground;
                    titleBar.ButtonPressedForegroundColor = foreground;
                }

                // The Mica backdrop is set last, inside the same try block. Any exception earlier
                // in the method skips it and is logged.
                SystemBackdrop = new MicaBackdrop
                {
                    Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"[RenameDeviceWindow] 固定浅色样式应用失败: {ex.Message}");
            }
        }

        private void ApplyLocalizedStaticTexts()
        {
            // The window title and the in-page heading use the same localized string.
            Title = Localizer.Localize("重命名设备");
            WindowTitleText.Text = Localizer.Localize("重命名设备");
            DescriptionText.Text = Localizer.Localize("为设备设置自定义名称：");
            NameTextBox.PlaceholderText = Localizer.Localize("输入设备名称");
            HintText.Text = Localizer.Localize("提示：自定义名称不会影响设备识别");
            CancelButton.Content = Localizer.Localize("取消");
            SaveButton.Content = Localizer.Localize("保存");
        }
    }
}
