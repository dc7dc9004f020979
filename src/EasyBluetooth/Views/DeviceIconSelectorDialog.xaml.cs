/*
 * A dialog that lets the user choose one of three icon kinds for a device (the default glyph, a
 * preset from the icon library, or an uploaded image cropped in an embedded editor) and saves the
 * choice to the device and to app settings. The constructor loads the preset list before reading
 * the device's current icon config, because restoring a saved preset looks it up in that list.
 * Pivot tab changes, preset clicks and uploads update the selection fields and the preview area.
 * When the primary button is pressed, those fields are turned into a DeviceIconModel. A custom
 * image is first exported from the crop editor and then copied to a file named by the device key.
 */
using EasyBluetooth;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using App.Controls;
using App.Interop;
using Core;
using Localization2;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.Pickers;
using Windows.Storage;
using WinRT.Interop;

namespace EasyBluetooth.Views
{
    public sealed partial class DeviceIconSelectorDialog : ContentDialog
    {
        /// <summary>
        /// The device being edited; it only receives the new IconConfig and UserConfigKey when the
        /// primary button succeeds.
        /// </summary>
        private readonly DeviceModel _device;
        /// <summary>
        /// Crop editor created in code and placed into IconEditorHost; it is disposed when the
        /// dialog closes.
        /// </summary>
        private readonly DeviceIconCropEditor _iconEditor;
        private readonly XamlRoot? _hostXamlRoot;
        /// <summary>
        /// Tracks which pivot tab is active, and decides which branch the primary button uses to
        /// build the saved config.
        /// </summary>
        private DeviceIconType _selectedIconType = DeviceIconType.Default;
        /// <summary>
        /// Id of the chosen preset; it is kept while other tabs are visited, so returning to the
        /// Preset tab restores the selection.
        /// </summary>
        private string? _selectedPresetIconId;
        /// <summary>
        /// Path of the temporary image for the current upload; the primary button replaces it with
        /// the path of the cropped export. Null means nothing new was uploaded in this session.
        /// </summary>
        private string? _previewTempFilePath;
        /// <summary>
        /// File name recorded for the custom icon: the stored name when loaded from config, or the
        /// device key plus ".png" after an upload.
        /// </summary>
        private string? _uploadedCustomIconFileName;

        /// <summary>
        /// Filled from PresetIconLibrary during construction and used as the source for preset
        /// lookups by id.
        /// </summary>
        public List<PresetIconInfo> PresetIcons { get; private set; } = new List<PresetIconInfo>();

        /// <summary>
        /// hostXamlRoot is applied right away so the dialog can be shown before it is in the visual
        /// tree; it is also the first choice of root for the follow-up membership dialog.
        /// </summary>
        public DeviceIconSelectorDialog(DeviceModel device, XamlRoot? hostXamlRoot = null)
        {
            _device = device;
            _hostXamlRoot = hostXamlRoot;
            InitializeComponent();
            _iconEditor = new DeviceIconCropEditor();
            IconEditorHost.Content = _iconEditor;
            // Crop changes only reach the preview while the Custom tab is active, so editor events
            // never overwrite a default or preset glyph preview. A successful preview also hides
            // any earlier inline error.
            _iconEditor.PreviewChanged += image =>
            {
                if (_selectedIconType != DeviceIconType.Custom)
                    return;

                IconEditorError.Visibility = Visibility.Collapsed;
                PreviewCustomIcon.Source = image;
                PreviewCustomIcon.Visibility = Visibility.Visible;
                PreviewIconGlyph.Visibility = Visibility.Collapsed;
            };
            
            // 强制应用亮色主题
            this.RequestedTheme = ElementTheme.Light;
            DialogRootGrid.RequestedTheme = ElementTheme.Light;
            
            // 初始化本地化
            Localizer.LocalizeObject(this);

            Loaded += OnLoaded;
            // Disposal is tied to Closed, so the editor's resources are released however the
            // dialog is dismissed.
            Closed += (_, _) =>
            {
                _iconEditor.Dispose();
            };

            // 如果提供了宿主的 XamlRoot，立即设置
            if (_hostXamlRoot != null)
            {
                this.XamlRoot = _hostXamlRoot;
            }

            // 预加载所有图标
            LoadAllPresetIcons();

            // 加载当前配置
            LoadCurrentIconConfig();
        }
        
        /// <summary>
        /// Theme and localization are applied again once the visual tree exists. Sizing runs here
        /// because element measurements are only meaningful after load.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 再次强制应用亮色主题（确保在 Loaded 事件中也应用）
            this.RequestedTheme = ElementTheme.Light;
            DialogRootGrid.RequestedTheme = ElementTheme.Light;
            
            // 应用本地化（再次确保）
            Localizer.LocalizeObject(this);

            LocalizeSelectedPivotItemDeferred();
            ApplyDynamicMinDialogSize();
        }

        /// <summary>
        /// Localization of the selected pivot item is queued on the dispatcher, so it runs after
        /// the pivot has produced the item's content, which may not exist yet when the selection
        /// changes.
        /// </summary>
        private void LocalizeSelectedPivotItemDeferred()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                if (IconTypePivot.SelectedItem is PivotItem selectedItem)
                {
                    Localizer.LocalizeObject(selectedItem);

                    if (selectedItem.Content is FrameworkElement content)
                    {
                        Localizer.LocalizeObject(content);
                    }
                }
            });
        }

        /// <summary>
        /// Restores the UI from the device's saved IconConfig; with no config, the Default tab and
        /// glyph are shown. A saved preset id that is no longer in PresetIcons is dropped and the
        /// default glyph is shown instead.
        /// </summary>
        private void LoadCurrentIconConfig()
        {
            if (_device.IconConfig != null)
            {
                _selectedIconType = _device.IconConfig.IconType;

                switch (_selectedIconType)
                {
                    case DeviceIconType.Preset:
                        IconTypePivot.SelectedIndex = 1;
                        _selectedPresetIconId = _device.IconConfig.PresetIconId;
                        if (!string.IsNullOrEmpty(_selectedPresetIconId))
                        {
                            var selectedIcon = PresetIcons.FirstOrDefault(i => i.Id == _selectedPresetIconId);
                            if (selectedIcon != null)
                            {
                                PresetIconsGridView.SelectedItem = selectedIcon;
                                PreviewIconGlyph.Glyph = selectedIcon.Glyph;
                                PreviewCustomIcon.Visibility = Visibility.Collapsed;
                                PreviewIconGlyph.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                _selectedPresetIconId = null;
                                PresetIconsGridView.SelectedItem = null;
                                ShowDefaultIconPreview();
                            }
                        }
                        else
                        {
                            PresetIconsGridView.SelectedItem = null;
                            ShowDefaultIconPreview();
                        }
                        break;

                    // A stored custom icon is previewed from its staged directory path.
                    // _previewTempFilePath is still null here, so ShowPreviewAsync passes false as
                    // the editor's second argument; the comparison is path versus null.
                    case DeviceIconType.Custom:
                        IconTypePivot.SelectedIndex = 2;
                        _uploadedCustomIconFileName = _device.IconConfig.CustomIconFileName;
                        if (!string.IsNullOrEmpty(_uploadedCustomIconFileName))
                        {
                            _ = ShowPreviewAsync(StagedFiles.GetSafeDirectoryPath(_uploadedCustomIconFileName));
                        }
                        break;

                    default:
                        IconTypePivot.SelectedIndex = 0;
                        ShowDefaultIconPreview();
                        break;
                }
            }
            else
            {
                _selectedIconType = DeviceIconType.Default;
                IconTypePivot.SelectedIndex = 0;
                ShowDefaultIconPreview();
            }
        }

        /// <summary>
        /// Must run before LoadCurrentIconConfig, since an empty list would make every saved preset
        /// id look unknown.
        /// </summary>
        private void LoadAllPresetIcons()
        {
            PresetIcons = PresetIconLibrary.GetAllIcons();
        }

        /// <summary>
        /// Switches the mode from the selected item's Tag and refreshes the preview for that mode,
        /// then recomputes the minimum dialog size for the newly shown content.
        /// </summary>
        private void OnIconTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IconTypePivot.SelectedItem is PivotItem item)
            {
                Localizer.LocalizeObject(item);
                LocalizeSelectedPivotItemDeferred();

                // A missing Tag becomes "Default", and any tag other than "Preset" or "Custom"
                // also falls into the default branch.
                var tag = item.Tag?.ToString() ?? "Default";
                switch (tag)
                {
                    default:
                        _selectedIconType = DeviceIconType.Default;
                        ShowDefaultIconPreview();
                        break;
                    case "Preset":
                        _selectedIconType = DeviceIconType.Preset;
                        if (!string.IsNullOrEmpty(_selectedPresetIconId))
                        {
                            var selectedIcon = PresetIcons.FirstOrDefault(i => i.Id == _selectedPresetIconId);
                            if (selectedIcon != null)
                            {
                                PresetIconsGridView.SelectedItem = selectedIcon;
                                PreviewIconGlyph.Glyph = selectedIcon.Glyph;
                                PreviewCustomIcon.Visibility = Visibility.Collapsed;
                                PreviewIconGlyph.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                _selectedPresetIconId = null;
                                PresetIconsGridView.SelectedItem = null;
                                ShowDefaultIconPreview();
                            }
                        }
                        else
                        {
                            PresetIconsGridView.SelectedItem = null;
                            ShowDefaultIconPreview();
                        }
                        break;
                    case "Custom":
                        _selectedIconType = DeviceIconType.Custom;
                        if (!string.IsNullOrEmpty(_uploadedCustomIconFileName))
                        {
                            // A fresh upload from this session takes precedence over the
                            // previously stored file, so switching tabs away and back does not
                            // lose an unsaved image.
                            if (!string.IsNullOrEmpty(_previewTempFilePath))
                            {
                                _ = ShowPreviewAsync(_previewTempFilePath);
                            }
                            else
                            {
                                _ = ShowPreviewAsync(StagedFiles.GetSafeDirectoryPath(_uploadedCustomIconFileName));
                            }
                        }
                        else
                        {
                            ShowDefaultIconPreview();
                        }
                        break;
                }

                ApplyDynamicMinDialogSize();
            }
        }

        /// <summary>
        /// Sets the minimum width and height of the dialog and its root grid from measured element
        /// sizes, and only ever widens the current Width, never narrows it. Any exception leaves
        /// fixed minimums of 460 by 520.
        /// </summary>
        private void ApplyDynamicMinDialogSize()
        {
            try
            {
                // 按“真实需要”动态计算：提示区高度 + 预览区高度 + 选项卡最大高度，统一考虑所有选项。
                var hintWidth = WindowMinSizeTracker.MeasureTextWidth(HintTextBlock?.Text ?? string.Empty, 13);
                // Horizontal padding of 56 is added to the hint text width, with a floor of 360;
                // for example, a 300-wide hint gives max(360, 356) = 360.
                var requiredContentWidth = Math.Max(360, hintWidth + 56);

                // 关键：使用 Pivot 的宽度需求确保图标、上传按钮、重置按钮都完整可见
                var previewRequired = WindowMinSizeTracker.GetElementWidth(PreviewBorder, 160);
                var pivotRequired = WindowMinSizeTracker.GetElementWidth(IconTypePivot, 420);
                // The widest need wins. With measures of 360, 160 and 420, the result is max(360,
                // 160+120, 420+24) = 444, which the 460 floor below then raises to 460.
                var minContentWidth = Math.Max(Math.Max(requiredContentWidth, previewRequired + 120), pivotRequired + 24);

                var hintRequiredHeight = WindowMinSizeTracker.GetElementHeight(HintBorder, 44);
                var previewRequiredHeight = WindowMinSizeTracker.GetElementHeight(PreviewBorder, 140);
                var pivotContentRequiredHeight = WindowMinSizeTracker.GetElementHeight(IconTypePivot, 280);
                // Stacked section heights plus 48 of spacing; for example, 44 + 140 + 280 + 48 =
                // 512, which the 520 floor then raises to 520.
                var contentRequiredHeight = hintRequiredHeight + previewRequiredHeight + pivotContentRequiredHeight + 48;

                var targetWidth = Math.Max(460, minContentWidth);
                var targetHeight = Math.Max(520, contentRequiredHeight);

                DialogRootGrid.MinWidth = targetWidth;
                DialogRootGrid.MinHeight = targetHeight;
                MinWidth = targetWidth;
                MinHeight = targetHeight;

                // Width is only raised, so a dialog the user has already made wider keeps its
                // size.
                if (Width < targetWidth)
                {
                    Width = targetWidth;
                }
            }
            catch (Exception ex)
            {
                // The fallback values match the floors used above, so a failed measurement still
                // gives the same minimum layout as the smallest computed one.
                Logger.Warn($"[DeviceIconSelectorDialog] 动态最小尺寸计算失败: {ex.Message}");
                DialogRootGrid.MinWidth = 460;
                DialogRootGrid.MinHeight = 520;
                MinWidth = 460;
                MinHeight = 520;

                if (Width < 460)
                {
                    Width = 460;
                }
            }
        }

        /// <summary>
        /// Handles clicks on preset items. It sets the same state as the selection handler, so
        /// clicking an already selected item still updates the preview.
        /// </summary>
        private void OnPresetIconItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is PresetIconInfo iconInfo)
            {
                PresetIconsGridView.SelectedItem = iconInfo;
                // Queued so the visual states are corrected after the GridView has finished its
                // own selection update.
                PresetIconsGridView.DispatcherQueue.TryEnqueue(EnforcePresetIconsSingleSelectionVisualState);
                _selectedPresetIconId = iconInfo.Id;
                PreviewIconGlyph.Glyph = iconInfo.Glyph;
                PreviewCustomIcon.Visibility = Visibility.Collapsed;
                PreviewIconGlyph.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Runs on every selection change, including clearing; a null selection leaves the current
        /// preview and stored preset id unchanged.
        /// </summary>
        private void OnPresetIconSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PresetIconsGridView.DispatcherQueue.TryEnqueue(EnforcePresetIconsSingleSelectionVisualState);

            if (PresetIconsGridView.SelectedItem is PresetIconInfo selectedInfo)
            {
                _selectedPresetIconId = selectedInfo.Id;
                PreviewIconGlyph.Glyph = selectedInfo.Glyph;
                PreviewCustomIcon.Visibility = Visibility.Collapsed;
                PreviewIconGlyph.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Forces exactly one realized container to show the selected visual state. Only containers
        /// that currently exist in ItemsPanelRoot are visited, and nothing happens before the panel
        /// exists.
        /// </summary>
        private void EnforcePresetIconsSingleSelectionVisualState()
        {
            var panel = PresetIconsGridView.ItemsPanelRoot;
            if (panel == null)
                return;

            var selectedItem = PresetIconsGridView.SelectedItem;
            foreach (var child in panel.Children)
            {
                if (child is not GridViewItem item)
                    continue;

                // Items are matched by reference equality against SelectedItem; when nothing is
                // selected, every container is set to Unselected.
                bool shouldBeSelected = selectedItem != null && item.Content == selectedItem;
                item.IsSelected = shouldBeSelected;
                VisualStateManager.GoToState(item, shouldBeSelected ? "Selected" : "Unselected", true);
            }
        }

        /// <summary>
        /// Upload flow: pick, validate, copy to a temp file, then load it into the crop editor. A
        /// cancelled picker or a picker failure returns silently, while validation and copy
        /// failures show the inline error.
        /// </summary>
        private async void OnUploadIconButtonClick(object sender, RoutedEventArgs e)
        {
            var file = await PickImageFileAsync();
            if (file == null)
                return;

            var (isValid, errorMessage) = await StagedFiles.ValidateFileAsync(file);
            if (!isValid)
            {
                await ShowErrorDialogAsync(errorMessage);
                return;
            }

            // A GUID name means repeated uploads do not collide in the staging area before one is
            // saved.
            var tempName = Guid.NewGuid().ToString();
            _previewTempFilePath = await StagedFiles.CopyNamedFileAsync(file, tempName);
            if (!string.IsNullOrEmpty(_previewTempFilePath))
            {
                // The recorded name is always the device key plus ".png", whatever the source
                // file's extension.
                _uploadedCustomIconFileName = GetConfigKey() + ".png";
                await ShowPreviewAsync(_previewTempFilePath);
            }
            else
            {
                await ShowErrorDialogAsync(Localizer.Localize("图片保存失败，请重试。"));
            }
        }

        /// <summary>
        /// Offers png, jpg, jpeg and ico files starting in the Pictures library. Any exception is
        /// logged and returned as null, which the caller treats the same as a cancel.
        /// </summary>
        private async Task<StorageFile?> PickImageFileAsync()
        {
            try
            {
                var picker = new FileOpenPicker();
                var window = App.MainWindow;
                // In a desktop WinUI app a FileOpenPicker must be associated with a window handle
                // before use. If MainWindow is null, this step is skipped.
                if (window != null)
                {
                    var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
                    WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                }

                picker.ViewMode = PickerViewMode.Thumbnail;
                picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
                picker.FileTypeFilter.Add(".png");
                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
                picker.FileTypeFilter.Add(".ico");

                return await picker.PickSingleFileAsync();
            }
            catch (Exception ex)
            {
                Logger.Error("[DeviceIconSelectorDialog] 选择图片失败: " + ex.Message, null);
                return null;
            }
        }

        /// <summary>
        /// A null, empty or nonexistent path does nothing. Load failures are logged and shown as
        /// the localized inline error instead of being thrown.
        /// </summary>
        private async Task ShowPreviewAsync(string? imagePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
                {
                    // The second argument is true only when the image is this session's temp
                    // upload, and false for a previously stored custom icon.
                    await _iconEditor.LoadAsync(imagePath, imagePath == _previewTempFilePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[IconEditor] Image load failed: {ex.Message}");
                await ShowErrorDialogAsync(Localizer.Translate("DeviceIconEditor.Error"));
            }
        }

        /// <summary>
        /// Resets the preview to the fixed glyph used for the default icon and hides the custom
        /// image.
        /// </summary>
        private void ShowDefaultIconPreview()
        {
            PreviewCustomIcon.Visibility = Visibility.Collapsed;
            PreviewIconGlyph.Visibility = Visibility.Visible;
            PreviewIconGlyph.Glyph = "\uE95F";
        }

        /// <summary>
        /// Selecting the first tab raises the pivot selection handler, which switches the mode to
        /// Default and updates the preview.
        /// </summary>
        private void OnResetToDefaultClick(object sender, RoutedEventArgs e)
        {
            IconTypePivot.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds and saves the icon config. args.Cancel keeps the dialog open on any error, and
        /// the deferral holds the close until all awaited work finishes.
        /// </summary>
        private async void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Completed in finally, so the dialog is never left waiting on an unfinished deferral,
            // even after an early return.
            var deferral = args.GetDeferral();

            try
            {
                // 【VIP校验】如果选择了自定义图标但不是 VIP，弹窗引导开通
                if (_selectedIconType == DeviceIconType.Custom && !AuthService.IsVip)
                {
                    // The dialog is hidden before the membership prompt is queued, because WinUI
                    // allows only one ContentDialog open at a time. No config is saved on this
                    // path.
                    Hide(); // 先关闭当前弹窗
                    DispatcherQueue.TryEnqueue(async () => await ShowVipUpgradeDialogAsync());
                    return;
                }

                // 如果是自定义图标，先导出裁切后的图像并覆盖 _previewTempFilePath
                if (_selectedIconType == DeviceIconType.Custom)
                {
                    try
                    {
                        // Cropping happens here, at save time. The exported file replaces the temp
                        // path, so the copy below stores the cropped image rather than the raw
                        // upload.
                        var exportedPath = await _iconEditor.ExportAsync();
                        _previewTempFilePath = exportedPath;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"[IconEditor] Export failed: {ex.Message}");
                        args.Cancel = true;
                        await ShowErrorDialogAsync(Localizer.Translate("DeviceIconEditor.Error"));
                        return;
                    }
                }

                DeviceIconModel? iconConfig = null;
                switch (_selectedIconType)
                {
                    case DeviceIconType.Preset:
                        // An empty preset id leaves iconConfig null, and that null is still
                        // written to the device and settings below.
                        if (!string.IsNullOrEmpty(_selectedPresetIconId))
                        {
                            iconConfig = DeviceIconModel.CreatePreset(_selectedPresetIconId);
                        }
                        break;

                    case DeviceIconType.Custom:
                        if (!string.IsNullOrEmpty(_uploadedCustomIconFileName))
                        {
                            // A temp path means new image data, which is copied to a persistent
                            // file named by the device key before the config is created.
                            if (!string.IsNullOrEmpty(_previewTempFilePath))
                            {
                                var file = await StorageFile.GetFileFromPathAsync(_previewTempFilePath);
                                var persistentPath = await StagedFiles.CopyFileAsync(file, GetConfigKey());
                                if (!string.IsNullOrEmpty(persistentPath))
                                {
                                    iconConfig = DeviceTypeResolver.CreateCustomIcon(_device, persistentPath);
                                }
                                else
                                {
                                    args.Cancel = true;
                                    await ShowErrorDialogAsync(Localizer.Translate("DeviceIconEditor.Error"));
                                    return;
                                }
                            }
                            else
                            {
                                // With no new image, the stored name is reused only if it still
                                // matches the device's saved custom icon; otherwise iconConfig
                                // stays null.
                                if (_device.IconConfig?.CustomIconFileName == _uploadedCustomIconFileName)
                                {
                                    iconConfig = DeviceTypeResolver.CreateCustomIcon(_device, _uploadedCustomIconFileName);
                                }
                            }
                        }
                        break;

                    default:
                        // Both the Default tab and any unrecognized type save a default config for
                        // the general device type.
                        iconConfig = DeviceIconModel.CreateDefault(DeviceType.General);
                        break;
                }

                // Device state and persisted settings are updated together, under the same key
                // that GetConfigKey may have just created.
                _device.IconConfig = iconConfig;
                _device.UserConfigKey = GetConfigKey();
                AppSettings.SetDeviceIcon(_device.UserConfigKey, iconConfig);
                // Cleared after saving, which discards the GUID-named upload copies and any crop
                // export once the persistent copy exists.
                StagedFiles.ClearTempDirectory();

                Logger.Info($"[DeviceIconSelectorDialog] 设备 {_device.Name} 图标配置已更新");
            }
            catch (Exception ex)
            {
                args.Cancel = true;
                Logger.Warn($"[IconEditor] Save failed: {ex.Message}");
                await ShowErrorDialogAsync(Localizer.Translate("DeviceIconEditor.Error"));
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Builds the device key lazily and stores it on the device, so calling this method has the
        /// side effect of filling UserConfigKey.
        /// </summary>
        private string GetConfigKey()
        {
            if (string.IsNullOrWhiteSpace(_device.UserConfigKey))
            {
                _device.UserConfigKey = DeviceNameResolver.BuildDeviceKeyFromModel(_device);
            }

            return _device.UserConfigKey;
        }

        private async Task ShowVipUpgradeDialogAsync()
        {
            // The body text is chosen by whether the current language starts with "zh", ignoring
            // case; every other language gets the English text.
            var vipDialog = new ContentDialog
            {
                Title = Localizer.Localize("需要会员权限"),
                Content = Localizer.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                    ? "自定义图标功能为会员专属功能。\n\n• 预设图标：所有用户可免费使用\n• 自定义图标：需要会员权限"
                    : "Custom icon is a membership-only feature.\n\n• Preset icons: free for all users\n• Custom icons: membership required",
                CloseButtonText = Localizer.Localize("关闭"),
                PrimaryButtonText = Localizer.Localize("了解会员"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = _hostXamlRoot ?? this.XamlRoot
            };

            // If the user picks the primary button, the default purchase flow is opened; closing
            // the prompt does nothing further.
            var result = await DialogGate.ShowConfirmAsync(vipDialog, -1);
            if (result == ContentDialogResult.Primary)
            {
                App.Current.OpenPurchaseDefault();
            }
        }

        /// <summary>
        /// Despite its name, this shows no dialog: it writes the message into the inline
        /// IconEditorError text and returns an already completed task, so awaiting it never blocks.
        /// </summary>
        private Task ShowErrorDialogAsync(string message)
        {
            IconEditorError.Text = message;
            IconEditorError.Visibility = Visibility.Visible;
            return Task.CompletedTask;
        }
    }
}
