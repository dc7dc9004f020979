/*
 * One part of the USB capture helper window. It centres the window in the work area of its
 * display, sets up the minimum-size tracker, and swaps card backgrounds when the theme changes. It
 * localizes the UI once, on the first activation, and parses, formats, edits and saves the three
 * action hotkeys. The three hotkey strings are shared state: they are loaded from AppSettings or
 * set by the settings dialog, turned into KeyboardAccelerator keys by ApplyConfiguredHotkeys, and
 * shown in the summary text. The accelerator handlers call the same click handlers as the matching
 * buttons.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using App.Controls;
using App.Interop;
using App.Taskbar;
using EasyBluetooth.Services;
using Localization2;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using WinRT.Interop;

namespace EasyBluetooth.Views
{
    /// <summary>
    /// USB 抓包辅助工具窗口（流程：拔插对比 -&gt; 锁定 -&gt; 在线抓包 -&gt; 临时快照文件 -&gt; 保存快照文件）。
    /// </summary>
    public sealed partial class UsbCaptureHelperWindow : Window
    {
        /// <summary>
        /// Centres the window using the work area, which excludes the taskbar. Example: a work area
        /// at X=0 that is 1920 wide, with width 1004, gives x = 0 + (1920 - 1004) / 2 = 458. If the
        /// window is larger than the work area, the offset goes below the work area origin.
        /// </summary>
        private void CenterWindow(int width, int height)
        {
            try
            {
                var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
                // With the Primary fallback, a window whose display can't be found is centred on
                // the primary display.
                var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                if (displayArea != null)
                {
                    var workArea = displayArea.WorkArea;
                    var x = workArea.X + (workArea.Width - width) / 2;
                    var y = workArea.Y + (workArea.Height - height) / 2;
                    _appWindow.Move(new Windows.Graphics.PointInt32(x, y));
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[UsbCaptureHelperWindow] 居中窗口失败: {ex.Message}");
            }
        }

        private void InitializeMinSizeGuard()
        {
            // The tracker takes a callback for the current minimum size, not a fixed value, so it
            // asks GetDynamicMinWindowSizeLogical each time it needs the size.
            _minSizeGuard = new WindowMinSizeTracker(
                "UsbCaptureHelperWindow",
                _windowHandle,
                GetDynamicMinWindowSizeLogical,
                860,
                672);
        }

        /// <summary>
        /// Returns the same 1004 by 672 pair on every call, whatever the window state.
        /// </summary>
        private (double width, double height) GetDynamicMinWindowSizeLogical()
        {
            var minWidth = 1004d;
            var minHeight = 672d;
            return (minWidth, minHeight);
        }

        private void ApplyThemeVisuals(global::EasyBluetooth.Services.ThemeService.ThemeSkin displaySkin)
        {
            // Dark skins get the fallback brush on every card. Light skins clear the override so
            // the style's own background shows again.
            var transparent = WindowThemeHost.IsDarkSkin(displaySkin);
            ApplyCardBackgroundOverride("CaptureCardStyle", transparent);
        }

        /// <summary>
        /// 遍历视觉树，将匹配 targetStyle 的 Border 背景替换为自适应透明背景，或恢复为默认值。
        /// </summary>
        private void ApplyCardBackgroundOverride(string styleKey, bool transparent)
        {
            // Until Content is a FrameworkElement there is no tree to walk and no resources to
            // search, so nothing changes.
            if (Content is not FrameworkElement root)
            {
                return;
            }

            // A missing key, or a resource that is not a Style, leaves every border as it is.
            if (!root.Resources.TryGetValue(styleKey, out var styleObj) || styleObj is not Style targetStyle)
            {
                return;
            }

            ApplyCardBackgroundRecursive(root, targetStyle, transparent);
        }

        /// <summary>
        /// Depth-first walk over the visual tree. It only reaches elements realized at the time of
        /// the call, so cards created later keep whatever background their style gives them.
        /// </summary>
        private static void ApplyCardBackgroundRecursive(DependencyObject node, Style targetStyle, bool transparent)
        {
            // Compares the Style by reference, so a border using a copy or a derived style with
            // the same look is not matched.
            if (node is Border border && border.Style == targetStyle)
            {
                if (transparent)
                {
                    border.Background = WindowThemeHost.GetFallbackBrush();
                }
                else
                {
                    // 恢复样式默认背景
                    border.ClearValue(Border.BackgroundProperty);
                }
            }

            var childCount = VisualTreeHelper.GetChildrenCount(node);
            for (var i = 0; i < childCount; i++)
            {
                ApplyCardBackgroundRecursive(VisualTreeHelper.GetChild(node, i), targetStyle, transparent);
            }
        }

        private void Window_Activated(object sender, WindowActivatedEventArgs args)
        {
            // Runs only on the first activation. Later activations, such as switching back to the
            // window, return here.
            if (_postLoadLocalized)
            {
                return;
            }

            // The flag is set before localizing, so an activation raised during this work does not
            // run it a second time.
            _postLoadLocalized = true;
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();
            RefreshDynamicTexts();
        }

        /// <summary>
        /// Returns the translation only when it is not blank and differs from the key. A lookup
        /// that echoes the key back, as missing entries here are treated, yields the fallback
        /// instead.
        /// </summary>
        private static string L(string key, string fallback)
        {
            var value = Localizer.Translate(key);
            if (!string.IsNullOrWhiteSpace(value) && !string.Equals(value, key, StringComparison.Ordinal))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// If the translated template has bad placeholders, string.Format throws. The raw fallback
        /// is then returned as it is, with its {0}-style placeholders not filled in.
        /// </summary>
        private static string LF(string key, string fallback, params object[] args)
        {
            var template = L(key, fallback);
            try
            {
                return string.Format(template, args);
            }
            catch
            {
                return fallback;
            }
        }

        private void InitializeUiState()
        {
            // The three action buttons start disabled. Their hotkey handlers check IsEnabled, so
            // the hotkeys are inert too until something enables the buttons.
            ScanSnapshotAButton.IsEnabled = false;
            ScanSnapshotBButton.IsEnabled = false;
            CaptureToggleButton.IsEnabled = false;
            UsbPcapDownloadHintText.Visibility = Visibility.Collapsed;
            _liveEvents.Clear();
            // The live event list is cleared before the first event is added, so the "ready"
            // message is always the first entry.
            ResetPacketViewer(clearCapturedPackets: true);
            AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.Init", "工具已就绪，等待开始。"));
            RefreshDynamicTexts();
        }

        private void ApplyLocalizedStaticTexts()
        {
            CaptureModeTitleText.Text = L("UsbCaptureHelperWindow.CaptureModeTitle.Text", "2) Capture mode");
            SnapshotModeRadioButton.Content = L("UsbCaptureHelperWindow.CaptureMode.Snapshot.Content", "A/B snapshot location");
            FullInterfaceModeRadioButton.Content = L("UsbCaptureHelperWindow.CaptureMode.FullInterface.Content", "Full interface capture");
            FullInterfaceTitleText.Text = L("UsbCaptureHelperWindow.FullInterfaceTitle.Text", "3) USBPcap interface");
            FullInterfaceHintText.Text = L("UsbCaptureHelperWindow.FullInterfaceHint.Text", "Choose one USBPcap root hub interface for full capture.");
            RefreshFullInterfacesButton.Content = L("UsbCaptureHelperWindow.FullInterface.RefreshButton.Content", "Refresh interfaces");
            Title = L("UsbCaptureHelperWindow.Title", "USB抓包辅助工具");
            HeaderTitleText.Text = L("UsbCaptureHelperWindow.HeaderTitle.Text", "USB抓包辅助工具");
            HeaderHint1Text.Text = L("UsbCaptureHelperWindow.HeaderHint1.Text", "按“拔插对比法”定位接收器并导出 .pcap 文件");
            OpenAdaptationPlanButton.Content = L("UsbCaptureHelperWindow.OpenAdaptationPlanButton.Content", "查看适配说明网页");
            OpenVideoTutorialButton.Content = L("UsbCaptureHelperWindow.OpenVideoTutorialButton.Content", "查看视频教程");
            EnvTitleText.Text = L("UsbCaptureHelperWindow.EnvTitle.Text", "1) 环境检测");
            EnvRebootWarningText.Text = L("UsbCaptureHelperWindow.Env.RebootWarning", "安装 USBPcap 后，请按安装程序提示重启 Windows。");
            OpenOutputFolderButton.Content = L("CaptureHelper.OpenOutputFolder", "Open output folder");
            SnapshotTitleText.Text = L("UsbCaptureHelperWindow.SnapshotTitle.Text", "2) 拔插对比定位设备");
            CaptureTitleText.Text = L("UsbCaptureHelperWindow.CaptureTitle.Text", "3) 抓包与导出");
            CaptureHintFlowText.Text = L("UsbCaptureHelperWindow.CaptureHintFlow.Text", "1、完全退出官方驱动 2、开始抓包 3、打开官方驱动，直到识别出设备电量 4、结束抓包");
            CaptureRenameHintText.Text = L("UsbCaptureHelperWindow.CaptureRenameHint.Text", "5、重命名文件，格式为“品牌型号+VID+PID+电量+充电/放电”；至少提交三份：两份电量不同的放电文件和一份充电文件。充电文件需要先充电，再重新进行A/B快照");
            CaptureHotkeySettingButton.Content = L("UsbCaptureHelperWindow.Hotkey.SetButton.Content", "设置快捷键");
            LivePanelTitleText.Text = L("UsbCaptureHelperWindow.LivePanelTitle.Text", "抓包数据活动");
            LivePanelHintText.Text = L("UsbCaptureHelperWindow.LivePanelHint.Text", "显示正在写入的 USBPcap 数据包，可按常用字段筛选。");
            PacketFilterTextBox.PlaceholderText = L("UsbCaptureHelperWindow.PacketFilter.Placeholder", "length == 126");
            ApplyPacketFilterButton.Content = L("UsbCaptureHelperWindow.PacketFilter.Apply", "应用");
            ClearPacketFilterButton.Content = L("UsbCaptureHelperWindow.PacketFilter.Clear", "清除");
            ClearCapturedPacketsButton.Content = L("UsbCaptureHelperWindow.PacketFilter.ClearCapturedData", "清空数据");
            PacketNoHeaderText.Text = L("UsbCaptureHelperWindow.PacketColumn.No", "No.");
            PacketTimeHeaderText.Text = L("UsbCaptureHelperWindow.PacketColumn.Time", "Time");
            PacketSourceHeaderText.Text = L("UsbCaptureHelperWindow.PacketColumn.Source", "Source");
            PacketDestinationHeaderText.Text = L("UsbCaptureHelperWindow.PacketColumn.Destination", "Destination");
            PacketProtocolHeaderText.Text = L("UsbCaptureHelperWindow.PacketColumn.Protocol", "Protocol");
            PacketLengthHeaderText.Text = L("UsbCaptureHelperWindow.PacketColumn.Length", "Length");
            PacketInfoHeaderText.Text = L("UsbCaptureHelperWindow.PacketColumn.Info", "Info");
            PacketDetailsTitleText.Text = L("UsbCaptureHelperWindow.PacketDetails.Title", "包详情");
            PacketBytesTitleText.Text = L("UsbCaptureHelperWindow.PacketBytes.Title", "字节预览");
            UsbPcapDownloadHintText.Text = L("UsbCaptureHelperWindow.DownloadHint.Text", "请先下载usbpcap");
            ManualSelectUsbPcapButton.Content = L("UsbCaptureHelperWindow.ManualSelectButton.Content", "Manually Select Program");
            ScanSnapshotAButton.Content = L("UsbCaptureHelperWindow.ScanAButton.Content", "扫描环境（请先拔下设备的USB接收器）");
            ScanSnapshotBButton.Content = L("UsbCaptureHelperWindow.ScanBButton.Content", "锁定设备（请插入设备的USB接收器）");
            // The summary is built with LF, so it is rebuilt here to pick up the translated
            // template after localization.
            UpdateHotkeySummaryText();
            ApplyCaptureModeUi(false);
        }

        private void LoadHotkeySettings()
        {
            // The stored strings are taken as they are, even if they cannot be parsed.
            // ConfigureAccelerator and GetOrDefaultHotkey fall back to the defaults when needed.
            _scanAHotkeyText = AppSettings.UsbCaptureScanAHotkey;
            _scanBHotkeyText = AppSettings.UsbCaptureScanBHotkey;
            _captureToggleHotkeyText = AppSettings.UsbCaptureToggleHotkey;
        }

        /// <summary>
        /// Each accelerator falls back to its own default when its stored text does not parse. The
        /// summary text still shows the stored strings, not the parsed result.
        /// </summary>
        private void ApplyConfiguredHotkeys()
        {
            ConfigureAccelerator(ScanSnapshotAHotkeyAccelerator, _scanAHotkeyText, "Ctrl+Alt+1");
            ConfigureAccelerator(ScanSnapshotBHotkeyAccelerator, _scanBHotkeyText, "Ctrl+Alt+2");
            ConfigureAccelerator(CaptureToggleHotkeyAccelerator, _captureToggleHotkeyText, "Ctrl+Alt+3");
            UpdateHotkeySummaryText();
        }

        private void ConfigureAccelerator(KeyboardAccelerator accelerator, string configuredValue, string fallback)
        {
            // If the fallback also fails to parse, the key and modifiers stay None, because
            // TryParseHotkey resets them at its start.
            if (!TryParseHotkey(configuredValue, out var key, out var modifiers))
            {
                TryParseHotkey(fallback, out key, out modifiers);
            }

            accelerator.Key = key;
            accelerator.Modifiers = modifiers;
        }

        private void UpdateHotkeySummaryText()
        {
            CaptureHotkeySummaryText.Text = LF("UsbCaptureHelperWindow.Hotkey.Summary.Template",
                "快捷键：快照A {0} / 快照B {1} / 抓包 {2}",
                _scanAHotkeyText,
                _scanBHotkeyText,
                _captureToggleHotkeyText);
        }

        /// <summary>
        /// Parses text such as "Ctrl+Alt+Q": every part but the last is a modifier, and the last
        /// part is the key. Parts are trimmed and empty ones dropped, so "ctrl + alt + q" gives
        /// Control|Menu and VirtualKey.Q. The result is true only when there is both a key and at
        /// least one modifier. A lone "A" or "Foo+A" therefore returns false, because an unknown
        /// modifier name is skipped.
        /// </summary>
        private static bool TryParseHotkey(string? value, out VirtualKey key, out VirtualKeyModifiers modifiers)
        {
            key = VirtualKey.None;
            modifiers = VirtualKeyModifiers.None;

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Splitting on '+' means a plus sign can't itself be the main key.
            var parts = value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length < 2)
            {
                return false;
            }

            // The last part is left out of this loop, so in "Ctrl+Shift" the word Shift is read as
            // the main key, not as a modifier.
            for (var i = 0; i < parts.Length - 1; i++)
            {
                var part = parts[i];
                if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ||
                    part.Equals("Control", StringComparison.OrdinalIgnoreCase))
                {
                    modifiers |= VirtualKeyModifiers.Control;
                    continue;
                }

                if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase) ||
                    part.Equals("Menu", StringComparison.OrdinalIgnoreCase))
                {
                    // In VirtualKeyModifiers, Alt is named Menu, so both spellings map to the same
                    // flag.
                    modifiers |= VirtualKeyModifiers.Menu;
                    continue;
                }

                if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
                {
                    modifiers |= VirtualKeyModifiers.Shift;
                    continue;
                }
            }

            var main = parts[^1];
            // A single character is either a letter, turned into VirtualKey.A to Z, or a digit,
            // turned into Number0 to Number9. The digit form is needed because VirtualKey has no
            // member named "5". Other single characters, or letters with no matching VirtualKey
            // member, leave the key as None and end in false.
            if (main.Length == 1)
            {
                var upper = char.ToUpperInvariant(main[0]);
                if (char.IsLetter(upper) && Enum.TryParse<VirtualKey>(upper.ToString(), out var letterKey))
                {
                    key = letterKey;
                    return key != VirtualKey.None && modifiers != VirtualKeyModifiers.None;
                }

                if (char.IsDigit(upper))
                {
                    if (Enum.TryParse<VirtualKey>($"Number{upper}", out var numberKey))
                    {
                        key = numberKey;
                        return key != VirtualKey.None && modifiers != VirtualKeyModifiers.None;
                    }
                }
            }
            else if (Enum.TryParse<VirtualKey>(main, true, out var parsedKey))
            {
                key = parsedKey;
                return key != VirtualKey.None && modifiers != VirtualKeyModifiers.None;
            }

            return key != VirtualKey.None && modifiers != VirtualKeyModifiers.None;
        }

        /// <summary>
        /// Builds text in the fixed order Ctrl, Alt, Shift, then the key, so that TryParseHotkey
        /// can read it back. Example: Control|Menu with Number1 gives "Ctrl+Alt+1", and Shift with
        /// F5 gives "Shift+F5".
        /// </summary>
        private static string FormatHotkey(VirtualKey key, VirtualKeyModifiers modifiers)
        {
            var parts = new List<string>();
            if ((modifiers & VirtualKeyModifiers.Control) == VirtualKeyModifiers.Control)
            {
                parts.Add("Ctrl");
            }

            if ((modifiers & VirtualKeyModifiers.Menu) == VirtualKeyModifiers.Menu)
            {
                parts.Add("Alt");
            }

            if ((modifiers & VirtualKeyModifiers.Shift) == VirtualKeyModifiers.Shift)
            {
                parts.Add("Shift");
            }

            // Digit keys are turned into their digit by offset from Number0. For example, Number7
            // minus Number0 gives 7.
            var keyText = key >= VirtualKey.Number0 && key <= VirtualKey.Number9
                ? ((int)key - (int)VirtualKey.Number0).ToString()
                : key.ToString().Replace("Number", string.Empty, StringComparison.OrdinalIgnoreCase);
            parts.Add(keyText.ToUpperInvariant());
            return string.Join('+', parts);
        }

        /// <summary>
        /// Lists the keys offered in the dialog: A to Z, then 0 to 9, then F1 to F12, which is 48
        /// entries when every name parses.
        /// </summary>
        private static IReadOnlyList<KeyOption> BuildHotkeyKeyOptions()
        {
            var options = new List<KeyOption>();

            for (var letter = 'A'; letter <= 'Z'; letter++)
            {
                if (Enum.TryParse<VirtualKey>(letter.ToString(), out var key))
                {
                    options.Add(new KeyOption(letter.ToString(), key));
                }
            }

            for (var number = 0; number <= 9; number++)
            {
                if (Enum.TryParse<VirtualKey>($"Number{number}", out var key))
                {
                    options.Add(new KeyOption(number.ToString(), key));
                }
            }

            for (var functionKey = 1; functionKey <= 12; functionKey++)
            {
                if (Enum.TryParse<VirtualKey>($"F{functionKey}", out var key))
                {
                    options.Add(new KeyOption($"F{functionKey}", key));
                }
            }

            return options;
        }

        private async void CaptureHotkeySettingButton_Click(object sender, RoutedEventArgs e)
        {
            // Current values are resolved before the loop. Each time the dialog is rebuilt after a
            // conflict, it starts from these values again, not from the selections that were
            // rejected.
            var (scanAKey, scanAModifiers) = GetOrDefaultHotkey(_scanAHotkeyText, "Ctrl+Alt+1");
            var (scanBKey, scanBModifiers) = GetOrDefaultHotkey(_scanBHotkeyText, "Ctrl+Alt+2");
            var (captureKey, captureModifiers) = GetOrDefaultHotkey(_captureToggleHotkeyText, "Ctrl+Alt+3");

            while (true)
            {
                var panel = new StackPanel { Spacing = 12 };

                var scanARow = CreateHotkeyRow(L("UsbCaptureHelperWindow.Hotkey.ScanA.Label", "快照A"), scanAModifiers, scanAKey);
                panel.Children.Add(scanARow.Container);

                var scanBRow = CreateHotkeyRow(L("UsbCaptureHelperWindow.Hotkey.ScanB.Label", "快照B"), scanBModifiers, scanBKey);
                panel.Children.Add(scanBRow.Container);

                var captureRow = CreateHotkeyRow(L("UsbCaptureHelperWindow.Hotkey.Capture.Label", "抓包开始/停止"), captureModifiers, captureKey);
                panel.Children.Add(captureRow.Container);

                var dialog = new ContentDialog
                {
                    Title = L("UsbCaptureHelperWindow.Hotkey.Dialog.Title", "设置快捷键"),
                    Content = panel,
                    PrimaryButtonText = L("Common.Save", "保存"),
                    SecondaryButtonText = L("UsbCaptureHelperWindow.Hotkey.Dialog.Reset", "恢复默认"),
                    CloseButtonText = L("Common.Cancel", "取消"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = Content.XamlRoot
                };

                // ContentDialogResult.None comes from the Cancel button or from dismissing the
                // dialog, and it leaves the settings as they were.
                var result = await DialogGate.ShowConfirmAsync(dialog, -1);
                if (result == ContentDialogResult.None)
                {
                    return;
                }

                if (result == ContentDialogResult.Secondary)
                {
                    // Reset writes the three defaults, saves them and re-applies them at once,
                    // without a further check for duplicates.
                    _scanAHotkeyText = "Ctrl+Alt+1";
                    _scanBHotkeyText = "Ctrl+Alt+2";
                    _captureToggleHotkeyText = "Ctrl+Alt+3";
                    SaveHotkeySettings();
                    ApplyConfiguredHotkeys();
                    AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.HotkeyReset", "快捷键已恢复默认。"));
                    return;
                }

                var scanASelection = GetSelectedHotkey(scanARow.ModifierComboBox, scanARow.KeyComboBox);
                var scanBSelection = GetSelectedHotkey(scanBRow.ModifierComboBox, scanBRow.KeyComboBox);
                var captureSelection = GetSelectedHotkey(captureRow.ModifierComboBox, captureRow.KeyComboBox);

                // The selections are formatted first and the text is compared, so two choices that
                // map to the same key and modifiers count as a duplicate.
                var scanAText = FormatHotkey(scanASelection.key, scanASelection.modifiers);
                var scanBText = FormatHotkey(scanBSelection.key, scanBSelection.modifiers);
                var captureText = FormatHotkey(captureSelection.key, captureSelection.modifiers);

                // All three pairs must differ. If any two actions share a combination, nothing is
                // saved and the loop shows the conflict message, then opens the dialog again.
                if (!string.Equals(scanAText, scanBText, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(scanAText, captureText, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(scanBText, captureText, StringComparison.OrdinalIgnoreCase))
                {
                    _scanAHotkeyText = scanAText;
                    _scanBHotkeyText = scanBText;
                    _captureToggleHotkeyText = captureText;
                    SaveHotkeySettings();
                    ApplyConfiguredHotkeys();
                    AppendLiveEvent(L("UsbCaptureHelperWindow.LiveEvent.HotkeySaved", "快捷键设置已保存。"));
                    return;
                }

                await ShowInfoDialogAsync(
                    L("UsbCaptureHelperWindow.Hotkey.Dialog.Duplicate.Title", "快捷键冲突"),
                    L("UsbCaptureHelperWindow.Hotkey.Dialog.Duplicate.Content", "三个操作不能使用相同快捷键，请重新设置。"),
                    L("Common.OK", "确定"));
            }
        }

        /// <summary>
        /// Tries the stored text, then the given fallback, and finally Ctrl+Alt+1, so the caller
        /// always gets a usable pair.
        /// </summary>
        private static (VirtualKey key, VirtualKeyModifiers modifiers) GetOrDefaultHotkey(string value, string fallback)
        {
            if (TryParseHotkey(value, out var key, out var modifiers))
            {
                return (key, modifiers);
            }

            if (TryParseHotkey(fallback, out key, out modifiers))
            {
                return (key, modifiers);
            }

            return (VirtualKey.Number1, VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu);
        }

        /// <summary>
        /// Writes the three strings back to AppSettings in the same format that LoadHotkeySettings
        /// reads.
        /// </summary>
        private void SaveHotkeySettings()
        {
            AppSettings.UsbCaptureScanAHotkey = _scanAHotkeyText;
            AppSettings.UsbCaptureScanBHotkey = _scanBHotkeyText;
            AppSettings.UsbCaptureToggleHotkey = _captureToggleHotkeyText;
        }

        private static (VirtualKey key, VirtualKeyModifiers modifiers) GetSelectedHotkey(ComboBox modifierBox, ComboBox keyBox)
        {
            // A missing or mismatched selection falls back to Ctrl+Alt and Number1, so the caller
            // always receives a complete pair.
            var selectedModifier = modifierBox.SelectedItem as ModifierOption;
            var selectedKey = keyBox.SelectedItem as KeyOption;

            var modifiers = selectedModifier?.Modifiers ?? (VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu);
            var key = selectedKey?.Key ?? VirtualKey.Number1;
            return (key, modifiers);
        }

        /// <summary>
        /// Returns the row's container and both combo boxes, so the caller can read the selections
        /// after the dialog closes.
        /// </summary>
        private static HotkeySelectorRow CreateHotkeyRow(string title, VirtualKeyModifiers selectedModifiers, VirtualKey selectedKey)
        {
            var container = new StackPanel { Spacing = 4 };
            container.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold
            });

            var row = new Grid
            {
                ColumnSpacing = 8
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Modifier options are matched by exact flag equality. A stored combination not
            // offered in the list selects the first option instead.
            var modifierComboBox = new ComboBox
            {
                ItemsSource = HotkeyModifierOptions,
                DisplayMemberPath = nameof(ModifierOption.Display),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                SelectedItem = HotkeyModifierOptions
                    .FirstOrDefault(item => item.Modifiers == selectedModifiers) ?? HotkeyModifierOptions[0]
            };
            var keyComboBox = new ComboBox
            {
                ItemsSource = HotkeyKeyOptions,
                DisplayMemberPath = nameof(KeyOption.Display),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                SelectedItem = HotkeyKeyOptions
                    .FirstOrDefault(item => item.Key == selectedKey) ?? HotkeyKeyOptions[0]
            };

            Grid.SetColumn(modifierComboBox, 0);
            Grid.SetColumn(keyComboBox, 1);
            row.Children.Add(modifierComboBox);
            row.Children.Add(keyComboBox);
            container.Children.Add(row);

            return new HotkeySelectorRow(container, modifierComboBox, keyComboBox);
        }

        private bool CanHandleHotkeyAction()
        {
            // With no XamlRoot yet, there is no focus to check, so the hotkeys are allowed.
            if (Content?.XamlRoot == null)
            {
                return true;
            }

            var focusedElement = FocusManager.GetFocusedElement(Content.XamlRoot);
            // Hotkeys do nothing while a TextBox, such as the packet filter box, has focus. This
            // keeps typing from triggering snapshot or capture actions.
            return focusedElement is not TextBox;
        }

        private void ScanSnapshotAHotkeyAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            // Handled is set before the checks, so the accelerator is consumed even when the
            // action is then skipped.
            args.Handled = true;
            if (!CanHandleHotkeyAction() || !ScanSnapshotAButton.IsEnabled)
            {
                return;
            }

            // Calls the button's own click handler, so the hotkey follows the same path as a click
            // and is gated by the same IsEnabled state.
            ScanSnapshotAButton_Click(ScanSnapshotAButton, new RoutedEventArgs());
        }

        private void ScanSnapshotBHotkeyAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            args.Handled = true;
            if (!CanHandleHotkeyAction() || !ScanSnapshotBButton.IsEnabled)
            {
                return;
            }

            ScanSnapshotBButton_Click(ScanSnapshotBButton, new RoutedEventArgs());
        }

        private void CaptureToggleHotkeyAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            args.Handled = true;
            if (!CanHandleHotkeyAction() || !CaptureToggleButton.IsEnabled)
            {
                return;
            }

            CaptureToggleButton_Click(CaptureToggleButton, new RoutedEventArgs());
        }

        /// <summary>
        /// The handler is async void, so the catch keeps launch failures inside the method, where
        /// they are only logged.
        /// </summary>
        private async void OpenAdaptationPlanButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var uri = new Uri("https://adaptation.example/Device_Support");
                var opened = await Windows.System.Launcher.LaunchUriAsync(uri);
                // LaunchUriAsync returns false, without throwing, when no handler opened the URI.
                // That case is logged separately.
                if (!opened)
                {
                    Logger.Warning("[USBCaptureHelper] 无法打开适配计划链接。");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[USBCaptureHelper] 打开适配计划链接失败: {ex.Message}");
            }
        }
    }
}
