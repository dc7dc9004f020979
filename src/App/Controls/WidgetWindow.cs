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
        if (AppSettings.WidgetBackgroundDisabled && Content is ScrollViewer viewer)
        {
            viewer.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = AppSettings.WidgetMainAlwaysOnTop;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }
        RestoreBounds();
        _viewModel.Devices.CollectionChanged += OnDevicesChanged;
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
            _cards.Children.Add(new DeviceCard { Device = device });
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

    /// <summary>Shows or hides the widget without closing it.</summary>
    public void B(bool visible)
    {
        if (visible) AppWindow.Show(false);
        else AppWindow.Hide();
    }

    public void a(bool visible) => B(visible);

    /// <summary>Before Close: stops following the list and, when asked, saves the bounds.</summary>
    public void PrepareForClose(bool saveBounds)
    {
        if (_prepared) return;
        _prepared = true;
        SetActive(false);
        _viewModel.Devices.CollectionChanged -= OnDevicesChanged;
        if (saveBounds) SaveBounds();
    }

    public void A(bool saveBounds) => PrepareForClose(saveBounds);

    /// <summary>Hides a split-off widget that is paused (the reason goes to the log).</summary>
    public void A(string reason)
    {
        EasyBluetooth.Services.Logger.Info("[Widget] hide: " + reason);
        B(false);
    }

    /// <summary>Applies the always-on-top setting again.</summary>
    public void G()
    {
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = AppSettings.WidgetMainAlwaysOnTop;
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
            if (_deviceId == null)
            {
                if (AppSettings.WidgetWindowWidth is int w && AppSettings.WidgetWindowHeight is int h && w > 0 && h > 0)
                    AppWindow.Resize(new SizeInt32(w, h));
                else
                    AppWindow.Resize(new SizeInt32(320, 240));
                if (AppSettings.WidgetWindowX is int x && AppSettings.WidgetWindowY is int y)
                    AppWindow.Move(new PointInt32(x, y));
            }
            else if (AppSettings.TryGetDeviceWindowLayout(_deviceId, out var layout) && layout.Width > 0 && layout.Height > 0)
            {
                AppWindow.MoveAndResize(new RectInt32(layout.X, layout.Y, layout.Width, layout.Height));
            }
            else
            {
                AppWindow.Resize(new SizeInt32(320, 140));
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
            if (_deviceId == null)
            {
                AppSettings.WidgetWindowX = position.X;
                AppSettings.WidgetWindowY = position.Y;
                AppSettings.WidgetWindowWidth = size.Width;
                AppSettings.WidgetWindowHeight = size.Height;
            }
            else
            {
                AppSettings.SetDeviceWindowLayout(_deviceId, new WidgetWindowLayout { Version = 1, X = position.X, Y = position.Y, Width = size.Width, Height = size.Height });
            }
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Warn("[Widget] save bounds failed: " + ex.Message);
        }
    }
}
