/*
 * Runs a window where the user picks a device icon from three pivot tabs: the default glyph, a
 * preset glyph from the icon library, or a custom image cropped in an embedded editor. The
 * constructor sets up the window handle, theme, minimum-size tracking, saved size and position,
 * presets and the device's current icon, in an order the later steps rely on. The pivot and preset
 * handlers share four selection fields, and SaveAsync reads them to build the new icon config.
 * Saving a custom icon requires membership and exports the editor's crop. The config is then
 * stored on the device and in AppSettings, and the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Controls;
using App.Interop;
using App.Taskbar;
using Core;
using EasyBluetooth.Models;
using Localization2;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace EasyBluetooth.Views;

public sealed partial class DeviceIconSelectorWindow : Window
{
    /// <summary>
    /// The device being edited; its IconConfig is read on load, and both IconConfig and
    /// UserConfigKey are overwritten on save.
    /// </summary>
    private readonly DeviceModel _device;
    private readonly DeviceIconCropEditor _iconEditor;
    /// <summary>
    /// Re-entrancy guard so a second Save click while SaveAsync is awaiting does nothing.
    /// </summary>
    private bool _savingIcon;
    /// <summary>
    /// Set in the Closed handler and checked after awaits, so dialogs and button re-enabling are
    /// skipped once the window is gone.
    /// </summary>
    private bool _iconWindowClosed;
    /// <summary>
    /// Tracks the active tab; it decides whether editor previews are shown and which branch
    /// SaveAsync takes.
    /// </summary>
    private DeviceIconType _selectedIconType;
    private string? _selectedPresetIconId;
    /// <summary>
    /// Path of the working image file: set by the upload copy, then replaced by the editor's export
    /// during save. ShowPreviewAsync compares against it to tell the editor whether it is loading
    /// this file.
    /// </summary>
    private string? _previewTempFilePath;
    /// <summary>
    /// Non-empty means a custom image exists to preview or save; it comes from the saved config or,
    /// after an upload, from the config key plus ".png".
    /// </summary>
    private string? _uploadedCustomIconFileName;
    private readonly IntPtr _windowHandle;
    private readonly AppWindow _appWindow;
    private WindowStateManager? _windowStateManager;
    private WindowMinSizeTracker? _minSizeGuard;

    /// <summary>
    /// Replaced wholesale by LoadAllPresetIcons; saved and selected preset ids are resolved against
    /// this list by Id.
    /// </summary>
    public List<PresetIconInfo> PresetIcons { get; private set; } = new();

    public DeviceIconSelectorWindow(DeviceModel device)
    {
        _device = device;
        InitializeComponent();
        _iconEditor = new DeviceIconCropEditor();
        IconEditorHost.Content = _iconEditor;
        // Editor previews only reach the shared preview image while the Custom tab is active, so
        // cropping never overrides a preset or default glyph preview.
        _iconEditor.PreviewChanged += image =>
        {
            if (_selectedIconType != DeviceIconType.Custom)
            {
                return;
            }

            PreviewCustomIcon.Source = image;
            PreviewCustomIcon.Visibility = Visibility.Visible;
            PreviewIconGlyph.Visibility = Visibility.Collapsed;
        };

        // Localization runs here, again in the queued callback below, and once more on first
        // activation; each pass also re-applies the static texts.
        Localizer.LocalizeObject(this);
        ApplyLocalizedStaticTexts();

        // The handle and AppWindow must exist before the theme, min-size guard and window restore,
        // which all use them.
        _windowHandle = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        ApplyForcedFluentLightTheme();
        // The guard is created before RestoreWindowState so the restored size gets clamped;
        // otherwise the null-conditional ClampToMinSize call would be skipped.
        InitializeMinSizeGuard();

        RestoreWindowState();
        // The binder receives setters for the four saved window values and writes them through
        // SaveState when the window closes.
        _windowStateManager = WindowStateBinder.Bind(this, "DeviceIconSelectorWindow",
            w => AppSettings.DeviceIconSelectorWindowWidth = w,
            h => AppSettings.DeviceIconSelectorWindowHeight = h,
            x => AppSettings.DeviceIconSelectorWindowX = x,
            y => AppSettings.DeviceIconSelectorWindowY = y);

        // Presets must be loaded first, because LoadCurrentIconConfig looks up the saved preset id
        // in PresetIcons.
        LoadAllPresetIcons();
        LoadCurrentIconConfig();

        Activated += DeviceIconSelectorWindow_Activated;
        SizeChanged += DeviceIconSelectorWindow_SizeChanged;
        Closed += DeviceIconSelectorWindow_Closed;
        WindowContentRegistrar.Register(this, new (string, object)[] { ("root", Content) });
        // Queued so it runs after the constructor returns. It ends by rescheduling the size check,
        // since localized texts change the measured title and hint widths.
        DispatcherQueue.TryEnqueue(new Microsoft.UI.Dispatching.DispatcherQueueHandler(() =>
        {
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();
            LocalizeAllPivotItems();
            LocalizeSelectedPivotItemDeferred();
            _minSizeGuard?.ScheduleUpdate("InitialLocalized");
        }));
    }

    private void DeviceIconSelectorWindow_Activated(object sender, WindowActivatedEventArgs e)
    {
        // Unsubscribes itself, so this pass runs only on the first activation.
        Activated -= DeviceIconSelectorWindow_Activated;
        Localizer.LocalizeObject(this);
        ApplyLocalizedStaticTexts();
        LocalizeAllPivotItems();
        LocalizeSelectedPivotItemDeferred();
        _minSizeGuard?.ScheduleUpdate("Activated");
    }

    /// <summary>
    /// Replaces each string header with its localized form and localizes the item and its content;
    /// entries that are not PivotItems are skipped.
    /// </summary>
    private void LocalizeAllPivotItems()
    {
        foreach (var item in IconTypePivot.Items)
        {
            if (item is not PivotItem pivotItem)
            {
                continue;
            }

            if (pivotItem.Header is string header)
            {
                pivotItem.Header = Localizer.Localize(header);
            }

            Localizer.LocalizeObject(pivotItem);
            if (pivotItem.Content is FrameworkElement content)
            {
                Localizer.LocalizeObject(content);
            }
        }
    }

    private void DeviceIconSelectorWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
    {
        _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");
    }

    private void DeviceIconSelectorWindow_Closed(object sender, WindowEventArgs args)
    {
        // Set first so any save or dialog still awaiting sees the window as closed.
        _iconWindowClosed = true;
        Closed -= DeviceIconSelectorWindow_Closed;
        _iconEditor.Dispose();
        Activated -= DeviceIconSelectorWindow_Activated;
        WindowDetacher.Detach(this, Bindings);
        Bindings?.StopTracking();
        SizeChanged -= DeviceIconSelectorWindow_SizeChanged;
        // State is saved before the manager is dropped; after this, nothing else persists the
        // window's size or position.
        _windowStateManager?.SaveState();
        _windowStateManager = null;
        _minSizeGuard?.Dispose();
        _minSizeGuard = null;
        WindowDetacher.Detach(this);
    }

    /// <summary>
    /// Queued so it applies to whichever item is selected when the dispatcher runs it, after the
    /// current handler finishes.
    /// </summary>
    private void LocalizeSelectedPivotItemDeferred()
    {
        DispatcherQueue.TryEnqueue(new Microsoft.UI.Dispatching.DispatcherQueueHandler(() =>
        {
            if (IconTypePivot.SelectedItem is PivotItem pivotItem)
            {
                Localizer.LocalizeObject(pivotItem);
                if (pivotItem.Content is FrameworkElement content)
                {
                    Localizer.LocalizeObject(content);
                }
            }
        }));
    }

    private void ApplyLocalizedStaticTexts()
    {
        Title = Localizer.Localize("自定义设备图标");
        WindowTitleText.Text = Localizer.Localize("自定义设备图标");
        HintTextBlock.Text = Localizer.Localize("预设图标可直接使用，自定义图标支持预览，保存应用需会员");
        CancelButton.Content = Localizer.Localize("取消");
        SaveButton.Content = Localizer.Localize("保存");
    }

    private void InitializeMinSizeGuard()
    {
        // The tracker calls GetDynamicMinWindowSizeLogical for the current minimum; 560 and 620
        // match that method's fallback values.
        _minSizeGuard = new WindowMinSizeTracker("DeviceIconSelectorWindow", _windowHandle, GetDynamicMinWindowSizeLogical, 560, 620);
    }

    /// <summary>
    /// Width is the largest of 560, the title width plus 100, and max(380, hint width plus 56); the
    /// 530 and 340 terms never win over 560. For example, a title of 200 gives 300 and a hint of
    /// 600 gives 656, so the width is 656. The height adds the measured title and hint heights to a
    /// fixed 582 (44+140+320+36+42). If those measure 42 and 44, the height is 668, above the 620
    /// floor.
    /// </summary>
    private (double width, double height) GetDynamicMinWindowSizeLogical()
    {
        try
        {
            var titleWidth = WindowMinSizeTracker.MeasureTextWidth(WindowTitleText?.Text ?? string.Empty, 24) + 100;
            var hintWidth = WindowMinSizeTracker.MeasureTextWidth(HintTextBlock?.Text ?? string.Empty, 13) + 24 + 32;
            var minWidth = Math.Max(380, hintWidth);
            const int minWidthCap = 560;
            var finalMinWidth = Math.Max(minWidthCap, Math.Max(Math.Max(titleWidth, minWidth), Math.Max(530, Math.Max(340, 340))));

            var hintHeight = WindowMinSizeTracker.GetElementHeight(HintBorder, 44);
            var titleHeight = WindowMinSizeTracker.GetElementHeight(WindowTitleText, 42);
            var pivotHeaderHeight = 44;
            var previewHeight = 140;
            var listHeight = 8 * 40;
            var footerHeight = 36;
            var footerButtonHeight = 42;
            var finalMinHeight = Math.Max(620, titleHeight + pivotHeaderHeight + hintHeight + previewHeight + listHeight + footerHeight + footerButtonHeight);
            return (finalMinWidth, finalMinHeight);
        }
        catch
        {
            return (560, 620);
        }
    }

    private void RestoreWindowState()
    {
        // The saved size is used only when both width and height exist; otherwise the window opens
        // at 680x760, and either way the size is clamped to the minimum.
        var hasSavedSize = AppSettings.DeviceIconSelectorWindowWidth.HasValue && AppSettings.DeviceIconSelectorWindowHeight.HasValue;
        var restoredWidth = hasSavedSize ? AppSettings.DeviceIconSelectorWindowWidth!.Value : 680;
        var restoredHeight = hasSavedSize ? AppSettings.DeviceIconSelectorWindowHeight!.Value : 760;
        _minSizeGuard?.ClampToMinSize(ref restoredWidth, ref restoredHeight);

        try
        {
            _appWindow.Resize(new Windows.Graphics.SizeInt32(restoredWidth, restoredHeight));

            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            // The saved position is used only if both coordinates exist and the top-left corner
            // lies inside the nearest work area with a 100-pixel margin from the right and bottom
            // edges. For a work area at X=0 with width 1920, x must be 0 to 1819. Otherwise the
            // window is centered.
            if (AppSettings.DeviceIconSelectorWindowX.HasValue && AppSettings.DeviceIconSelectorWindowY.HasValue)
            {
                var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest);
                if (displayArea != null)
                {
                    var workArea = displayArea.WorkArea;
                    var x = AppSettings.DeviceIconSelectorWindowX.Value;
                    var y = AppSettings.DeviceIconSelectorWindowY.Value;
                    if (x >= workArea.X && x < workArea.X + workArea.Width - 100 &&
                        y >= workArea.Y && y < workArea.Y + workArea.Height - 100)
                    {
                        _appWindow.Move(new Windows.Graphics.PointInt32(x, y));
                        return;
                    }
                }
            }

            CenterWindow(restoredWidth, restoredHeight);
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Write($"[DeviceIconSelectorWindow] 恢复窗口状态失败: {ex.Message}");
        }
    }

    private void CenterWindow(int width, int height)
    {
        try
        {
            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest);
            if (displayArea != null)
            {
                var workArea = displayArea.WorkArea;
                // Integer centering: a 680-wide window in a 1920-wide work area at X=0 gets x =
                // 620. A window larger than the work area gets a negative offset.
                var x = workArea.X + (workArea.Width - width) / 2;
                var y = workArea.Y + (workArea.Height - height) / 2;
                _appWindow.Move(new Windows.Graphics.PointInt32(x, y));
            }
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Write($"[DeviceIconSelectorWindow] 居中窗口失败: {ex.Message}");
        }
    }

    private void ApplyForcedFluentLightTheme()
    {
        try
        {
            // Forces the light theme on the root element whatever the system theme is.
            if (Content is FrameworkElement root)
            {
                root.RequestedTheme = ElementTheme.Light;
            }

            if (_appWindow?.TitleBar != null)
            {
                var titleBar = _appWindow.TitleBar;
                // Alpha 0 makes every title bar background fully transparent, while all foreground
                // states share one dark gray.
                var titleBarColor = Windows.UI.Color.FromArgb(0, 255, 255, 255);
                var titleBarForeground = Windows.UI.Color.FromArgb(255, 0x1A, 0x1A, 0x1A);

                titleBar.BackgroundColor = titleBarColor;
                titleBar.InactiveBackgroundColor = titleBarColor;
                titleBar.ButtonBackgroundColor = titleBarColor;
                titleBar.ButtonInactiveBackgroundColor = titleBarColor;
                titleBar.ForegroundColor = titleBarForeground;
                titleBar.InactiveForegroundColor = titleBarForeground;
                titleBar.ButtonForegroundColor = titleBarForeground;
                titleBar.ButtonInactiveForegroundColor = titleBarForeground;
                titleBar.ButtonHoverForegroundColor = titleBarForeground;
                titleBar.ButtonPressedForegroundColor = titleBarForeground;
            }

            SystemBackdrop = new MicaBackdrop
            {
                Kind = MicaKind.Base
            };
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Write($"[DeviceIconSelectorWindow] 固定浅色样式应用失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps the saved icon type to pivot index 0 (default), 1 (preset) or 2 (custom). A saved
    /// preset id that is missing from the library is cleared, and the default glyph is shown
    /// instead.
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
                        var presetIcon = PresetIcons.FirstOrDefault(i => i.Id == _selectedPresetIconId);
                        if (presetIcon != null)
                        {
                            PresetIconsGridView.SelectedItem = presetIcon;
                            PreviewIconGlyph.Glyph = presetIcon.Glyph;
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
                case DeviceIconType.Custom:
                    IconTypePivot.SelectedIndex = 2;
                    _uploadedCustomIconFileName = _device.IconConfig.CustomIconFileName;
                    if (!string.IsNullOrEmpty(_uploadedCustomIconFileName))
                    {
                        // Not awaited; ShowPreviewAsync catches and reports its own errors. The
                        // staged file for the saved name is loaded into the editor.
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
            // Without any saved config, the window starts on the default tab.
            _selectedIconType = DeviceIconType.Default;
            IconTypePivot.SelectedIndex = 0;
            ShowDefaultIconPreview();
        }
    }

    private void LoadAllPresetIcons()
    {
        PresetIcons = PresetIconLibrary.GetAllIcons();
    }

    /// <summary>
    /// The tab is identified by its Tag; a null Tag becomes "Default", and any unknown tag falls
    /// into the default branch.
    /// </summary>
    private void OnIconTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IconTypePivot.SelectedItem is PivotItem pivotItem)
        {
            Localizer.LocalizeObject(pivotItem);
            LocalizeSelectedPivotItemDeferred();
            var tag = pivotItem.Tag?.ToString() ?? "Default";
            switch (tag)
            {
                case "Preset":
                    _selectedIconType = DeviceIconType.Preset;
                    if (!string.IsNullOrEmpty(_selectedPresetIconId))
                    {
                        var presetIcon = PresetIcons.FirstOrDefault(i => i.Id == _selectedPresetIconId);
                        if (presetIcon != null)
                        {
                            PresetIconsGridView.SelectedItem = presetIcon;
                            PreviewIconGlyph.Glyph = presetIcon.Glyph;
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
                    // Prefers the working file from this session over the staged file, so an
                    // unsaved upload stays visible when the user switches tabs back. Without any
                    // custom image, the default glyph is shown.
                    if (!string.IsNullOrEmpty(_uploadedCustomIconFileName))
                    {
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
                default:
                    _selectedIconType = DeviceIconType.Default;
                    ShowDefaultIconPreview();
                    break;
            }

            _minSizeGuard?.ScheduleUpdate("PivotChanged");
        }
    }

    /// <summary>
    /// Updates the selection and preview directly, and queues a pass that forces a single visual
    /// selection in the grid.
    /// </summary>
    private void OnPresetIconItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is PresetIconInfo presetIcon)
        {
            PresetIconsGridView.SelectedItem = presetIcon;
            PresetIconsGridView.DispatcherQueue.TryEnqueue(EnforcePresetIconsSingleSelectionVisualState);
            _selectedPresetIconId = presetIcon.Id;
            PreviewIconGlyph.Glyph = presetIcon.Glyph;
            PreviewCustomIcon.Visibility = Visibility.Collapsed;
            PreviewIconGlyph.Visibility = Visibility.Visible;
        }
    }

    private void OnPresetIconSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Queued on every change, including when the selection is cleared. A cleared selection
        // leaves _selectedPresetIconId and the preview unchanged.
        PresetIconsGridView.DispatcherQueue.TryEnqueue(EnforcePresetIconsSingleSelectionVisualState);

        if (PresetIconsGridView.SelectedItem is PresetIconInfo presetIcon)
        {
            _selectedPresetIconId = presetIcon.Id;
            PreviewIconGlyph.Glyph = presetIcon.Glyph;
            PreviewCustomIcon.Visibility = Visibility.Collapsed;
            PreviewIconGlyph.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// 强制网格中只有当前选中的那一项处于 Selected 视觉状态。
    /// </summary>
    private void EnforcePresetIconsSingleSelectionVisualState()
    {
        // ItemsPanelRoot is null until the grid's template is applied, and only containers
        // currently in the panel are updated. A container counts as selected when its Content is
        // the same object as SelectedItem.
        var panel = PresetIconsGridView.ItemsPanelRoot;
        if (panel == null)
        {
            return;
        }

        var selected = PresetIconsGridView.SelectedItem;
        foreach (var child in panel.Children)
        {
            if (child is not GridViewItem gvi)
            {
                continue;
            }

            var isSelected = selected != null && ReferenceEquals(gvi.Content, selected);
            gvi.IsSelected = isSelected;
            VisualStateManager.GoToState(gvi, isSelected ? "Selected" : "Unselected", true);
        }
    }

    /// <summary>
    /// Cancelling the picker does nothing. A valid image is copied to a new GUID-named working file
    /// and previewed. The custom file name is set from the config key, and GetConfigKey may assign
    /// the device's UserConfigKey as a side effect.
    /// </summary>
    private async void OnUploadIconButtonClick(object sender, RoutedEventArgs e)
    {
        var file = await PickImageFileAsync();
        if (file != null)
        {
            var (isValid, errorMessage) = await StagedFiles.ValidateFileAsync(file);
            if (!isValid)
            {
                await ShowErrorDialogAsync(errorMessage);
                return;
            }

            var tempFileId = Guid.NewGuid().ToString();
            _previewTempFilePath = await StagedFiles.CopyNamedFileAsync(file, tempFileId);
            if (!string.IsNullOrEmpty(_previewTempFilePath))
            {
                _uploadedCustomIconFileName = GetConfigKey() + ".png";
                await ShowPreviewAsync(_previewTempFilePath);
            }
            else
            {
                await ShowErrorDialogAsync(Localizer.Localize("图片保存失败，请重试。"));
            }
        }
    }

    private async Task<Windows.Storage.StorageFile?> PickImageFileAsync()
    {
        try
        {
            // A desktop WinUI picker must be initialized with the owning window handle before it
            // is shown; only png, jpg, jpeg and ico files are offered.
            var picker = new FileOpenPicker();
            var windowHandle = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, windowHandle);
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
            // Errors are logged and returned as null, the same result as a cancelled pick.
            EasyBluetooth.Services.Logger.Error($"[DeviceIconSelectorWindow] 选择图片失败: {ex.Message}");
            return null;
        }
    }

    private async Task ShowPreviewAsync(string imagePath)
    {
        try
        {
            // A missing file is skipped silently. The second argument is true only when the path
            // is the current working file.
            if (System.IO.File.Exists(imagePath))
            {
                await _iconEditor.LoadAsync(imagePath, imagePath == _previewTempFilePath);
            }
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Write($"[IconEditor] Image load failed: {ex.Message}");
            await ShowErrorDialogAsync(Localizer.Translate("DeviceIconEditor.Error"));
        }
    }

    private void ShowDefaultIconPreview()
    {
        PreviewCustomIcon.Visibility = Visibility.Collapsed;
        PreviewIconGlyph.Visibility = Visibility.Visible;
        PreviewIconGlyph.Glyph = "\uE95F";
    }

    private void OnResetToDefaultClick(object sender, RoutedEventArgs e)
    {
        IconTypePivot.SelectedIndex = 0;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_savingIcon)
        {
            return;
        }

        _savingIcon = true;
        // All three controls are disabled during the save. They are re-enabled only if the window
        // is still open, since a successful SaveAsync closes it.
        SaveButton.IsEnabled = CancelButton.IsEnabled = IconTypePivot.IsEnabled = false;
        try
        {
            await SaveAsync();
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Write($"[IconEditor] Save failed: {ex.Message}");
            if (!_iconWindowClosed)
            {
                await ShowErrorDialogAsync(Localizer.Translate("DeviceIconEditor.Error"));
            }
        }
        finally
        {
            _savingIcon = false;
            if (!_iconWindowClosed)
            {
                SaveButton.IsEnabled = CancelButton.IsEnabled = IconTypePivot.IsEnabled = true;
            }
        }
    }

    private async Task SaveAsync()
    {
        // The membership check runs before export, so a non-member gets the upgrade dialog and
        // nothing is written.
        if (_selectedIconType == DeviceIconType.Custom && !AuthService.IsVip)
        {
            await ShowVipUpgradeDialogAsync();
            return;
        }

        if (_selectedIconType == DeviceIconType.Custom)
        {
            try
            {
                // The working path is replaced by the editor's exported crop; an export failure
                // stops the save with nothing written.
                _previewTempFilePath = await _iconEditor.ExportAsync();
            }
            catch (Exception ex)
            {
                EasyBluetooth.Services.Logger.Write($"[IconEditor] Export failed: {ex.Message}");
                if (!_iconWindowClosed)
                {
                    await ShowErrorDialogAsync(Localizer.Translate("DeviceIconEditor.Error"));
                }
                return;
            }
        }

        // For Preset with no id, or Custom with no file name, iconConfig stays null and null is
        // what gets stored. The same happens for Custom with no working file and a name that
        // differs from the saved one.
        DeviceIconModel? iconConfig = null;

        switch (_selectedIconType)
        {
            case DeviceIconType.Preset:
                if (!string.IsNullOrEmpty(_selectedPresetIconId))
                {
                    iconConfig = DeviceIconModel.CreatePreset(_selectedPresetIconId);
                }
                break;

            case DeviceIconType.Custom:
                if (!string.IsNullOrEmpty(_uploadedCustomIconFileName))
                {
                    if (!string.IsNullOrEmpty(_previewTempFilePath))
                    {
                        // The working file is copied into staged storage under the config key, and
                        // the returned key names the custom icon. An empty result shows an error
                        // and stops the save before anything is written.
                        var tempFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(_previewTempFilePath);
                        var savedConfigKey = await StagedFiles.CopyFileAsync(tempFile, GetConfigKey());
                        if (!string.IsNullOrEmpty(savedConfigKey))
                        {
                            iconConfig = DeviceTypeResolver.CreateCustomIcon(_device, savedConfigKey);
                        }
                        else
                        {
                            await ShowErrorDialogAsync(Localizer.Translate("DeviceIconEditor.Error"));
                            return;
                        }
                    }
                    else if (_device.IconConfig?.CustomIconFileName == _uploadedCustomIconFileName)
                    {
                        iconConfig = DeviceTypeResolver.CreateCustomIcon(_device, _uploadedCustomIconFileName);
                    }
                }
                break;

            default:
                iconConfig = DeviceIconModel.CreateDefault(DeviceType.General);
                break;
        }

        _device.IconConfig = iconConfig;
        // GetConfigKey builds the key from the device model if the device has none, so the
        // settings entry always has a non-blank key.
        _device.UserConfigKey = GetConfigKey();

        AppSettings.SetDeviceIcon(_device.UserConfigKey, iconConfig);

        // The temp directory is cleared only on this completed path; early returns leave working
        // files in place.
        StagedFiles.ClearTempDirectory();

        EasyBluetooth.Services.Logger.Info($"[DeviceIconSelectorWindow] 设备 {_device.Name} 图标配置已更新");

        Close();
    }

    private string GetConfigKey()
    {
        // Builds and stores the key on the device on first use, so the device is changed even if
        // the user later cancels.
        if (string.IsNullOrWhiteSpace(_device.UserConfigKey))
        {
            _device.UserConfigKey = DeviceNameResolver.BuildDeviceKeyFromModel(_device);
        }

        return _device.UserConfigKey;
    }

    private async Task ShowVipUpgradeDialogAsync()
    {
        // The membership message is picked by a "zh" language prefix instead of going through the
        // Localizer; choosing the primary button opens the purchase page.
        var message = Localizer.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? "自定义图标功能为会员专属功能。\n\n• 预设图标：所有用户可免费使用\n• 自定义图标：需要会员权限"
            : "Custom icon is a membership-only feature.\n\n• Preset icons: free for all users\n• Custom icons: membership required";

        var dialog = new ContentDialog
        {
            Title = Localizer.Localize("需要会员权限"),
            Content = message,
            CloseButtonText = Localizer.Localize("关闭"),
            PrimaryButtonText = Localizer.Localize("了解会员"),
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.XamlRoot = (Content as FrameworkElement)?.XamlRoot;

        var result = await DialogGate.ShowConfirmAsync(dialog, -1);
        if (result == ContentDialogResult.Primary)
        {
            App.Current.OpenPurchaseDefault();
        }
    }

    private async Task ShowErrorDialogAsync(string message)
    {
        // After the window closes there is no XamlRoot to host a dialog, so the error is dropped.
        if (_iconWindowClosed)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            Title = Localizer.Localize("操作失败"),
            Content = message,
            CloseButtonText = Localizer.Localize("确定")
        };
        dialog.XamlRoot = (Content as FrameworkElement)?.XamlRoot;
        await DialogGate.ShowConfirmAsync(dialog, -1);
    }
}
