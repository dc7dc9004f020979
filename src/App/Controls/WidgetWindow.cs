using System.Collections.Specialized;
using App.Controls;
using App.Taskbar;
using EasyBluetooth.Models;
using EasyBluetooth.ViewModels;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace EasyBluetooth;

/// <summary>
/// The desktop widget: a small window with the device cards of the main list (the combined
/// widget, <c>deviceId</c> null: every device not split off) or of one split-off device. Its
/// size and position are saved when it closes.
/// </summary>
public sealed class WidgetWindow : Window
{
    private readonly MainWindowViewModel _viewModel;
    private readonly string? _deviceId;
    private readonly StackPanel _cards = new() { Spacing = 6, Padding = new Thickness(8) };
    private bool _active = true;
    private bool _prepared;

    public WidgetWindow(MainWindowViewModel viewModel, string? deviceId)
    {
        _viewModel = viewModel;
        _deviceId = deviceId;
        Title = deviceId == null ? "EasyBluetooth" : "EasyBluetooth " + deviceId;
        Content = new ScrollViewer { Content = _cards };
        SetBackgroundDisabled(AppSettings.WidgetBackgroundDisabled);
        if (AppSettings.WidgetMousePassthroughEnabled) SetMousePassthrough(true);

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = IsAlwaysOnTop(_deviceId);
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }
        RestoreBounds();
        _viewModel.Devices.CollectionChanged += OnDevicesChanged;
        _cards.SizeChanged += OnCardsSizeChanged;
        Closed += OnClosed;
        RefreshDevices();
    }

    /// <summary>The devices this widget shows: its own device, or those not split into widgets of their own.</summary>
    internal static IEnumerable<DeviceModel> SelectDevices(IEnumerable<DeviceModel> devices, string? deviceId, IEnumerable<string> splitIds)
    {
        if (deviceId != null)
        {
            return devices.Where(d => string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase)).Take(1);
        }
        var split = new HashSet<string>(splitIds, StringComparer.OrdinalIgnoreCase);
        return devices.Where(d => !d.IsPlaceholder && !split.Contains(d.Id));
    }

    private void OnDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_active) DispatcherQueue.TryEnqueue(RefreshDevices);
    }

    /// <summary>Rebuilds the cards from the main list.</summary>
    public void RefreshDevices()
    {
        _cards.Children.Clear();
        foreach (var device in SelectDevices(_viewModel.Devices, _deviceId, AppSettings.WidgetSplitDeviceIds))
        {
            var card = new DeviceCard
            {
                Device = device,
                EnableSplitDevice = _deviceId == null,
                EnableUnsplitDevice = _deviceId != null,
                EnableWidgetAlwaysOnTopMenu = true,
                IsWidgetAlwaysOnTop = IsAlwaysOnTop(_deviceId),
            };
            card.RequestSplitDevice += OnSplitDevice;
            card.RequestUnsplitDevice += OnUnsplitDevice;
            card.RequestSetWidgetAlwaysOnTop += OnSetAlwaysOnTop;
            _cards.Children.Add(card);
        }
    }

    /// <summary>The always-on-top setting of this widget: the combined widget's, or its device's own.</summary>
    internal static bool IsAlwaysOnTop(string? deviceId) =>
        deviceId == null ? AppSettings.WidgetMainAlwaysOnTop : AppSettings.IsAlwaysOnTopForDevice(deviceId);

    /// <summary>The saved bounds of this widget: the combined widget's layout, or its device's own.</summary>
    internal static bool TryLoadLayout(string? deviceId, out WidgetWindowLayout layout) =>
        deviceId == null ? AppSettings.TryLoadWidgetMainLayout(out layout) : AppSettings.TryGetDeviceWindowLayout(deviceId, out layout);

    internal static void SaveLayout(string? deviceId, WidgetWindowLayout layout)
    {
        if (deviceId == null) AppSettings.SaveWidgetMainLayout(layout);
        else AppSettings.SetDeviceWindowLayout(deviceId, layout);
    }

    /// <summary>The client height (pixels) that fits the cards, or null when auto height is off.</summary>
    internal static int? AutoHeight(double contentHeight, double scale) =>
        AppSettings.WidgetAutoAdjustHeightEnabled && contentHeight > 0 ? (int)Math.Ceiling(contentHeight * scale) : null;

    private void OnCardsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (AutoHeight(e.NewSize.Height, _cards.XamlRoot?.RasterizationScale ?? 1.0) is int height)
            AppWindow.ResizeClient(new SizeInt32(AppWindow.ClientSize.Width, height));
    }

    /// <summary>A card of the combined widget asks for a widget of its own.</summary>
    private void OnSplitDevice(DeviceModel device)
    {
        AppSettings.AddSplitDevice(device.Id);
        App.Current.ShowDeviceWidget(device.Id);
        RefreshDevices();
    }

    private void OnUnsplitDevice(DeviceModel device) => App.Current.RemoveSplitDevice(device.Id);

    /// <summary>Stores the widget's always-on-top choice and opens the widget again with it.</summary>
    private void OnSetAlwaysOnTop(bool alwaysOnTop)
    {
        if (_deviceId == null)
        {
            AppSettings.WidgetMainAlwaysOnTop = alwaysOnTop;
            App.Current.RefreshAlwaysOnTop();
            _ = App.Current.RecreateWidgetWindowAsync();
        }
        else
        {
            AppSettings.SetAlwaysOnTopForDevice(_deviceId, alwaysOnTop);
            _ = App.Current.RecreateDeviceWidgetAsync(_deviceId);
        }
    }

    public void Refresh() => RefreshDevices();

    public void Refresh(string reason)
    {
        EasyBluetooth.Services.Logger.Info("[Widget] refresh: " + reason);
        RefreshDevices();
    }

    /// <summary>Pauses (false) or resumes (true) following the device list.</summary>
    public void SetActive(bool active)
    {
        _active = active;
        if (active) RefreshDevices();
    }

    /// <summary>The widget background switch: true takes the background away.</summary>
    public void SetBackgroundDisabled(bool backgroundDisabled)
    {
        if (Content is ScrollViewer viewer)
            viewer.Background = backgroundDisabled ? new SolidColorBrush(Microsoft.UI.Colors.Transparent) : null;
    }

    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x00000020;
    private const int WsExLayered = 0x00080000;
    private const int LwaAlpha = 0x2;

    /// <summary>Mouse pass-through: clicks go through the widget to the windows below (a transparent layered window).</summary>
    public void SetMousePassthrough(bool passthrough)
    {
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        int style = DpiHelper.GetWindowLong(hwnd, GwlExStyle);
        DpiHelper.SetWindowLong(hwnd, GwlExStyle, passthrough ? style | WsExLayered | WsExTransparent : style & ~(WsExLayered | WsExTransparent));
        if (passthrough) DpiHelper.SetLayeredWindowAttributes(hwnd, 0, 255, LwaAlpha);
    }

    /// <summary>Before Close: stops following the list and, when asked, saves the bounds.</summary>
    public void PrepareForClose(bool saveBounds)
    {
        if (_prepared) return;
        _prepared = true;
        SetActive(false);
        _viewModel.Devices.CollectionChanged -= OnDevicesChanged;
        if (saveBounds) SaveBounds();
    }

    /// <summary>Hides a split-off widget that is paused (the reason goes to the log).</summary>
    public void HideWithReason(string reason)
    {
        EasyBluetooth.Services.Logger.Info("[Widget] hide: " + reason);
        AppWindow.Hide();
    }

    /// <summary>Applies the always-on-top setting again.</summary>
    public void ApplyAlwaysOnTop()
    {
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = IsAlwaysOnTop(_deviceId);
        }
    }

    /// <summary>At app exit: as PrepareForClose.</summary>
    public void PrepareForExit(bool saveBounds) => PrepareForClose(saveBounds);

    private void OnClosed(object sender, WindowEventArgs args)
    {
        Closed -= OnClosed;
        PrepareForClose(true);
    }

    private void RestoreBounds()
    {
        try
        {
            if (TryLoadLayout(_deviceId, out var layout) && layout.Width > 0 && layout.Height > 0)
            {
                AppWindow.MoveAndResize(new RectInt32(layout.X, layout.Y, layout.Width, layout.Height));
            }
            else
            {
                AppWindow.Resize(new SizeInt32(320, _deviceId == null ? 240 : 140));
            }
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Warn("[Widget] restore bounds failed: " + ex.Message);
        }
    }

    private void SaveBounds()
    {
        try
        {
            var position = AppWindow.Position;
            var size = AppWindow.Size;
            if (size.Width <= 0 || size.Height <= 0) return;
            SaveLayout(_deviceId, new WidgetWindowLayout { Version = 1, X = position.X, Y = position.Y, Width = size.Width, Height = size.Height });
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Warn("[Widget] save bounds failed: " + ex.Message);
        }
    }
}
