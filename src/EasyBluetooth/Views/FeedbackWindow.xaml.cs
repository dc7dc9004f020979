/*
 * Hosts the feedback form window. It binds a FeedbackViewModel as DataContext, localizes the
 * static texts and applies theme visuals. The user can attach a screenshot by picking an image
 * file, or by pasting a clipboard bitmap that is re-encoded as a PNG temp file. The constructor
 * keeps a fixed order: window handle and AppWindow, then the theme host and minimum-size guard,
 * then the size and position restored from AppSettings, then the binder that writes them back. The
 * view model's submit-success event closes the window, and OnWindowClosed removes the
 * subscriptions, saves state, disposes the helpers and deletes any pasted temp file.
 */
using System;
using App.Controls;
using App.Interop;
using App.Taskbar;
using EasyBluetooth.Services;
using Localization2;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using EasyBluetooth.ViewModels;
using System.IO;

namespace EasyBluetooth.Views;

public sealed partial class FeedbackWindow : Window
{
    private readonly FeedbackViewModel _viewModel;
    private string? _tempScreenshotPath; // 临时截图路径（用于在窗口关闭时删除）
    /// <summary>
    /// Set in the constructor from the native handle; RestoreWindowState and CenterWindow depend on
    /// it being set before they run.
    /// </summary>
    private Microsoft.UI.Windowing.AppWindow? _appWindow;
    private WindowStateManager? _windowStateManager; // 窗口状态管理器
    /// <summary>
    /// Native handle used to find the AppWindow, to parent the file picker and to feed the
    /// minimum-size tracker.
    /// </summary>
    private IntPtr _windowHandle;
    /// <summary>
    /// Created before RestoreWindowState so the restored size can be clamped; disposed and set to
    /// null on close.
    /// </summary>
    private WindowMinSizeTracker? _minSizeGuard;
    private readonly WindowThemeHost _themeHelper;

    public FeedbackViewModel ViewModel => _viewModel;

    public FeedbackWindow(FeedbackViewModel viewModel)
    {
        _viewModel = viewModel;
        
        // Must run first so that named elements such as RootGrid and AppTitleBar exist for the
        // theme host and the localization calls below.
        this.InitializeComponent();

        // 应用初始语言
        Localizer.LocalizeObject(this);

        // 设置 DataContext
        if (this.Content is FrameworkElement root)
        {
            // Bindings in the XAML resolve against the view model through this DataContext; the
            // step is skipped if the content is not a FrameworkElement.
            root.DataContext = viewModel;
        }

        // 获取窗口句柄
        _windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_windowHandle);
        _appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);

        _themeHelper = new WindowThemeHost(
            this,
            _appWindow,
            () => RootGrid,
            ApplyThemeVisuals,
            AppTitleBar);
        _themeHelper.Attach();

        // Must come before RestoreWindowState, which clamps through this guard; with the order
        // swapped the guard would still be null and a saved size below the minimum would be
        // applied unclamped.
        InitializeMinSizeGuard();

        // 恢复窗口状态
        RestoreWindowState();

        // 初始化窗口状态管理器
        _windowStateManager = WindowStateBinder.Attach(
            this,
            "FeedbackWindow",
            width => AppSettings.FeedbackWindowWidth = width,
            height => AppSettings.FeedbackWindowHeight = height,
            x => AppSettings.FeedbackWindowX = x,
            y => AppSettings.FeedbackWindowY = y);

        SizeChanged += FeedbackWindow_SizeChanged;
        // Localization is applied again on first activation.
        Activated += FeedbackWindow_ActivatedForLocalization;

        // 窗口关闭时自动保存
        Closed += OnWindowClosed;

        WindowContentRegistrar.Register(this, new (string, object)[]
        {
            ("root", Content)
        });

        // 订阅 ViewModel 事件
        _viewModel.OnSubmitSuccess += OnSubmitSuccess;
        _viewModel.OnCancel += OnCancelRequested;

        ApplyLocalizedStaticTexts();
    }

    /// <summary>
    /// Every resize asks the guard to schedule a minimum-size update; the null check covers events
    /// after close, when the guard has been cleared.
    /// </summary>
    private void FeedbackWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
        => _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");

    private void FeedbackWindow_ActivatedForLocalization(object sender, WindowActivatedEventArgs e)
    {
        // Removing the handler first makes it run only once, so later activations do not translate
        // again.
        this.Activated -= FeedbackWindow_ActivatedForLocalization;
        Localizer.LocalizeObject(this);
        ApplyLocalizedStaticTexts();
    }

    /// <summary>
    /// Sets each visible string by key through Localizer.Translate; called from the constructor and
    /// once more on first activation.
    /// </summary>
    private void ApplyLocalizedStaticTexts()
    {
        this.Title = Localizer.Translate("FeedbackWindow.Title");
        MainTitleTextBlock.Text = Localizer.Translate("FeedbackWindow.MainTitle.Text");
        DescriptionTitleTextBlock.Text = Localizer.Translate("FeedbackWindow.DescriptionTitle.Text");
        DescriptionBox.PlaceholderText = Localizer.Translate("FeedbackWindow.DescriptionBox.PlaceholderText");
        ScreenshotTitleTextBlock.Text = Localizer.Translate("FeedbackWindow.ScreenshotTitle.Text");
        SelectScreenshotButtonControl.Content = Localizer.Translate("FeedbackWindow.SelectScreenshotButton.Content");
        PasteScreenshotButtonControl.Content = Localizer.Translate("FeedbackWindow.PasteScreenshotButton.Content");
        RemoveScreenshotButtonControl.Content = Localizer.Translate("FeedbackWindow.RemoveScreenshotButton.Content");
        ContactTitleTextBlock.Text = Localizer.Translate("FeedbackWindow.ContactTitle.Text");
        ContactBox.PlaceholderText = Localizer.Translate("FeedbackWindow.ContactBox.PlaceholderText");
        ContactHintTextBlock.Text = Localizer.Translate("FeedbackWindow.ContactHint.Text");
        CancelButtonControl.Content = Localizer.Translate("FeedbackWindow.CancelButton.Content");
        SubmitButtonControl.Content = Localizer.Translate("FeedbackWindow.SubmitButton.Content");
    }

    /// <summary>
    /// Callback handed to WindowThemeHost. The root grid always gets the fallback brush. On a dark
    /// skin both cards get it too, while on a light skin ClearValue drops the local background so
    /// the card's XAML-defined value applies again.
    /// </summary>
    private void ApplyThemeVisuals(ThemeService.ThemeSkin displaySkin)
    {
        RootGrid.Background = WindowThemeHost.GetFallbackBrush();

        if (WindowThemeHost.IsDarkSkin(displaySkin))
        {
            ContentCard.Background = WindowThemeHost.GetFallbackBrush();
            ScreenshotPreviewCard.Background = WindowThemeHost.GetFallbackBrush();
            return;
        }

        ContentCard.ClearValue(Border.BackgroundProperty);
        ScreenshotPreviewCard.ClearValue(Border.BackgroundProperty);
    }

    /// <summary>
    /// 选择截图按钮点击事件
    /// </summary>
    private async void SelectScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                ViewMode = Windows.Storage.Pickers.PickerViewMode.List,
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop
            };

            picker.FileTypeFilter.Add(".png");
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".bmp");

            // A file picker in a desktop WinUI app must be tied to its owner window handle before
            // it is shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, _windowHandle);

            StorageFile? file = await picker.PickSingleFileAsync();
            // Null means the user cancelled the picker, which leaves the current screenshot
            // unchanged.
            if (file != null)
            {
                var properties = await file.GetBasicPropertiesAsync();
                
                // The limit is 5 * 1024 * 1024 = 5,242,880 bytes; a file of exactly that size
                // passes, and one byte more shows the error and keeps the previous screenshot.
                if (properties.Size > 5 * 1024 * 1024)
                {
                    ShowErrorDialog(Localizer.Translate("FeedbackWindow.ErrorImageTooLarge"));
                    return;
                }

                // The picked file's own path is stored and never recorded in _tempScreenshotPath,
                // so it is not deleted on close.
                _viewModel.ScreenshotPath = file.Path;
                ScreenshotImage.Source = new BitmapImage(new Uri(file.Path));
                Logger.Info($"[FeedbackWindow] 用户选择截图: {file.Path}");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("[FeedbackWindow] 加载截图失败", ex);
            ShowErrorDialog(Localizer.Translate("FeedbackWindow.ErrorImageLoadFailed"));
        }
    }

    /// <summary>
    /// 移除截图按钮点击事件
    /// </summary>
    private void RemoveScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        // The view model clears its path through its command; the preview source is set in
        // code-behind, so it is cleared here as well, while any temp file stays until the window
        // closes.
        _viewModel.RemoveScreenshotCommand.Execute(null);
        ScreenshotImage.Source = null;
    }

    /// <summary>
    /// 粘贴截图按钮点击事件
    /// </summary>
    private async void PasteScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dataPackageView = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            
            // Only bitmap content is accepted; any other clipboard content ends with the error
            // dialog.
            if (!dataPackageView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap))
            {
                ShowErrorDialog(Localizer.Translate("FeedbackWindow.ErrorNoImageInClipboard"));
                return;
            }

            var imageReceived = await dataPackageView.GetBitmapAsync();
            var imageStream = await imageReceived.OpenReadAsync();
            
            // Same 5,242,880-byte limit as the file picker, checked on the clipboard stream before
            // conversion.
            if (imageStream.Size > 5 * 1024 * 1024)
            {
                ShowErrorDialog(Localizer.Translate("FeedbackWindow.ErrorClipboardImageTooLarge"));
                return;
            }

            var tempFolder = Path.GetTempPath();
            // A new GUID for each paste keeps the file names unique in the system temp folder.
            var tempFile = Path.Combine(tempFolder, $"pasted_screenshot_{Guid.NewGuid()}.png");
            
            // Decoding to a SoftwareBitmap and re-encoding with the PNG encoder stores the
            // clipboard image as PNG, whatever its source format.
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(imageStream);
            var softwareBitmap = await decoder.GetSoftwareBitmapAsync();
            
            // The using block disposes the stream after FlushAsync, so the file is complete before
            // BitmapImage reads it.
            using (var fileStream = File.Create(tempFile))
            {
                var pngStream = fileStream.AsRandomAccessStream();
                var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                    Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, pngStream);
                encoder.SetSoftwareBitmap(softwareBitmap);
                await encoder.FlushAsync();
            }
            
            _viewModel.ScreenshotPath = tempFile;
            // Recording the path here is what lets CleanupTempScreenshot delete this file when the
            // window closes.
            _tempScreenshotPath = tempFile;
            
            ScreenshotImage.Source = new BitmapImage(new Uri(tempFile));
            Logger.Info("[FeedbackWindow] 用户粘贴截图 (已转换为PNG格式)");
        }
        catch (Exception ex)
        {
            Logger.Error("[FeedbackWindow] 粘贴截图失败", ex);
            ShowErrorDialog(Localizer.Translate("FeedbackWindow.ErrorPasteFailed"));
        }
    }

    /// <summary>
    /// 取消按钮点击事件
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    /// <summary>
    /// 提交成功后关闭窗口
    /// </summary>
    private void OnSubmitSuccess()
    {
        // Closing raises Closed, so OnWindowClosed performs the cleanup after a successful submit.
        this.Close();
    }

    /// <summary>
    /// Takes no action, so the view model's cancel event does not close the window by itself.
    /// </summary>
    private void OnCancelRequested()
    {
    }

    /// <summary>
    /// 显示错误对话框
    /// </summary>
    private async void ShowErrorDialog(string message)
    {
        // A ContentDialog in a WinUI 3 window needs a XamlRoot to be shown, so the window's own is
        // passed.
        var dialog = new ContentDialog
        {
            Title = Localizer.Translate("FeedbackWindow.ErrorDialogTitle"),
            Content = message,
            CloseButtonText = Localizer.Translate("Common.OK"),
            XamlRoot = this.Content.XamlRoot
        };

        // Being async void, the method returns to its caller as soon as the dialog is awaited, so
        // the calling handler is not blocked.
        await DialogGate.ShowConfirmAsync(dialog, -1);
    }

    /// <summary>
    /// 窗口关闭时的清理工作
    /// </summary>
    private void OnWindowClosed(object sender, WindowEventArgs args)
    {
        // Removes each handler the constructor attached; Activated is removed too in case the
        // window closed before its first activation.
        Closed -= OnWindowClosed;
        Activated -= FeedbackWindow_ActivatedForLocalization;

        // 保存窗口状态
        _windowStateManager?.SaveState();
        // State is saved before the reference is dropped; clearing it prevents a second save
        // through this field.
        _windowStateManager = null;

        SizeChanged -= FeedbackWindow_SizeChanged;
        _themeHelper.Dispose();
        _minSizeGuard?.Dispose();
        _minSizeGuard = null;
        
        // 取消订阅
        _viewModel.OnSubmitSuccess -= OnSubmitSuccess;
        _viewModel.OnCancel -= OnCancelRequested;
        
        // 清理临时截图
        CleanupTempScreenshot();
        
        WindowDetacher.Detach(this);
    }

    /// <summary>
    /// 清理临时截图文件
    /// </summary>
    private void CleanupTempScreenshot()
    {
        // Only a paste sets the path. A missing file is skipped, and a failed delete is only
        // logged, so closing still completes.
        if (!string.IsNullOrEmpty(_tempScreenshotPath) && File.Exists(_tempScreenshotPath))
        {
            try
            {
                File.Delete(_tempScreenshotPath);
                Logger.Info($"[FeedbackWindow] 已清理临时截图: {_tempScreenshotPath}");
            }
            catch (Exception ex)
            {
                Logger.Error($"[FeedbackWindow] 清理临时截图失败: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// 恢复窗口状态（宽度和高度）
    /// </summary>
    private void RestoreWindowState()
    {
        // Size is restored only when both width and height were saved; otherwise the default 760 x
        // 750 is used.
        bool hasSavedSize = AppSettings.FeedbackWindowWidth.HasValue &&
                            AppSettings.FeedbackWindowHeight.HasValue;
        int width = hasSavedSize ? AppSettings.FeedbackWindowWidth!.Value : 760;
        int height = hasSavedSize ? AppSettings.FeedbackWindowHeight!.Value : 750;

        // The guard raises values below its minimum before the resize; it is a no-op if the guard
        // is null.
        _minSizeGuard?.ClampToMinSize(ref width, ref height);

        try
        {
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_windowHandle);
            
            _appWindow!.Resize(new Windows.Graphics.SizeInt32(width, height));

            var x = AppSettings.FeedbackWindowX;
            var y = AppSettings.FeedbackWindowY;
            if (x.HasValue && y.HasValue)
            {
                var displayArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                    windowId, 
                    Microsoft.UI.Windowing.DisplayAreaFallback.Primary);
                
                if (displayArea != null)
                {
                    var workArea = displayArea.WorkArea;
                    // The saved point must lie in the work area with 100 pixels to spare at the
                    // right and bottom. For a 1920 x 1040 work area at 0,0, x must be in 0..1819
                    // and y in 0..939; otherwise the window is centered.
                    if (x.Value >= workArea.X && x.Value < workArea.X + workArea.Width - 100 &&
                        y.Value >= workArea.Y && y.Value < workArea.Y + workArea.Height - 100)
                    {
                        _appWindow.Move(new Windows.Graphics.PointInt32(x.Value, y.Value));
                        return;
                    }
                }
            }

            // Reached when no position was saved, the display area is null, or the point failed
            // the bounds check.
            CenterWindow(width, height);
        }
        catch (Exception ex)
        {
            Logger.Error($"[FeedbackWindow] 恢复窗口状态失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 居中窗口
    /// </summary>
    private void CenterWindow(int width, int height)
    {
        try
        {
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_windowHandle);
            var displayArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                windowId, 
                Microsoft.UI.Windowing.DisplayAreaFallback.Primary);
            
            if (displayArea != null)
            {
                var workArea = displayArea.WorkArea;
                // With a 1920-wide work area and a 760-wide window, centerX = 0 + (1920 - 760) / 2
                // = 580; a window wider than the work area gets a negative offset.
                var centerX = workArea.X + (workArea.Width - width) / 2;
                var centerY = workArea.Y + (workArea.Height - height) / 2;
                
                _appWindow!.Move(new Windows.Graphics.PointInt32(centerX, centerY));
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[FeedbackWindow] 居中窗口失败: {ex.Message}");
        }
    }

    private void InitializeMinSizeGuard()
    {
        // The tracker receives the handle, the callback that computes the dynamic minimum, and 760
        // and 700 as fixed values.
        _minSizeGuard = new WindowMinSizeTracker(
            "FeedbackWindow",
            _windowHandle,
            GetDynamicMinWindowSizeLogical,
            760,
            700);
    }

    private (double Width, double Height) GetDynamicMinWindowSizeLogical()
    {
        const double appNavCollapsedWidth = 256;
        // Evaluates to Math.Max(760, Math.Max(808, 464)) = 808, so the callback reports 808 x 700,
        // wider than the 760 passed to the tracker.
        double minWidth = Math.Max(760d, Math.Max(808d, 88 + appNavCollapsedWidth + 120));
        double minHeight = 700d;
        return (minWidth, minHeight);
    }
}
