/*
 * Shows a picked image inside a clipped 192-pixel square over a checkerboard, and lets the user
 * pan it by dragging and scale it with a slider. Zoom and pan are kept as fractions of the square.
 * CropPlacement turns them into the image's size and position. Each placement change restarts a
 * short one-shot timer, so the rendered preview tile is rebuilt only after input pauses and is
 * then raised through PreviewChanged. A shared revision counter lets async loads and previews drop
 * results that have gone stale. ExportAsync renders the same tile and writes it to a temp PNG
 * file.
 */
using Core;
using EasyBluetooth.Services;
using Localization2;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI;

namespace EasyBluetooth.Views;

public sealed class DeviceIconCropEditor : UserControl, IDisposable
{
    /// <summary>
    /// Side in pixels, which is 12 checkerboard cells of 16 pixels each.
    /// </summary>
    private const double Side = 192;
    private readonly Canvas _canvas;
    private readonly Image _image;
    private readonly Slider _zoom;
    private readonly DispatcherQueueTimer _timer;
    private PreparedIcon? _source;
    private Task? _load;
    private string? _loadedPath;
    private double _offsetX;
    private double _offsetY;
    private Point _lastPointer;
    private bool _dragging;
    private bool _disposed;
    private uint _pointerId;
    /// <summary>
    /// Bumped by each new load, placement change and Dispose. Async work captures it first and
    /// discards its result when it no longer matches.
    /// </summary>
    private int _revision;
    public event Action<ImageSource?>? PreviewChanged;
    public bool HasImage => _source != null;
    public DeviceIconCropEditor()
    {
        _canvas = new Canvas { Width = Side, Height = Side };
        _image = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
        Visibility = Visibility.Collapsed;
        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(new TextBlock
        {
            Text = L("DeviceIconEditor.Hint"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        });
        var canvasGrid = new Grid { Width = Side, Height = Side, HorizontalAlignment = HorizontalAlignment.Center };
        // Draws a 12 by 12 checkerboard behind the canvas. (x + y) % 2 alternates the two greys,
        // so cell (0,0) is light and cell (1,0) is dark.
        for (var y = 0; y < 12; y++)
            for (var x = 0; x < 12; x++)
                canvasGrid.Children.Add(new Rectangle
                {
                    Width = 16,
                    Height = 16,
                    Fill = new SolidColorBrush((x + y) % 2 == 0
                        ? Color.FromArgb(255, 240, 240, 240)
                        : Color.FromArgb(255, 220, 220, 220)),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(x * 16, y * 16, 0, 0)
                });
        _canvas.Clip = new RectangleGeometry { Rect = new Rect(0, 0, Side, Side) };
        // A nearly transparent brush still makes every point of the canvas hit-testable, so a drag
        // can start on empty area. The image itself has hit testing turned off.
        _canvas.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        _canvas.Children.Add(_image);
        _canvas.PointerPressed += OnPointerPressed;
        _canvas.PointerMoved += OnPointerMoved;
        _canvas.PointerReleased += OnPointerReleased;
        // A cancelled pointer ends the drag the same way a release does.
        _canvas.PointerCanceled += OnPointerReleased;
        _canvas.PointerCaptureLost += (_, _) => _dragging = false;
        canvasGrid.Children.Add(_canvas);
        content.Children.Add(new Border
        {
            Child = canvasGrid,
            BorderBrush = new SolidColorBrush(Color.FromArgb(255, 160, 160, 160)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        _zoom = new Slider
        {
            Minimum = 0.25,
            Maximum = 4,
            Value = 1,
            StepFrequency = 0.05,
            Header = L("DeviceIconEditor.Zoom")
        };
        AutomationProperties.SetName(_zoom, L("DeviceIconEditor.Zoom"));
        _zoom.ValueChanged += (_, _) =>
        {
            // Slider moves made before any image is loaded are ignored.
            if (_source != null) UpdatePlacement();
        };
        content.Children.Add(_zoom);
        var reset = new Button
        {
            Content = L("DeviceIconEditor.Reset"),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        reset.Click += (_, _) => Reset();
        content.Children.Add(reset);
        Content = content;
        // One-shot debounce timer: each UpdatePlacement restarts it, so preview rendering waits
        // until 100 ms pass with no change.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(100);
        _timer.IsRepeating = false;
        _timer.Tick += OnPreviewTick;
    }

    public Task LoadAsync(string path, bool trimTransparentMargins = true)
    {
        // Loading the same path again skips decoding and only rebuilds the preview from the
        // current settings.
        if (_loadedPath == path && _source != null) return UpdatePreviewAsync();
        _loadedPath = path;
        _load = LoadCoreAsync(path, trimTransparentMargins);
        return _load;
    }
    private static string L(string key) => Localizer.Translate(key);

    private async Task LoadCoreAsync(string path, bool trimTransparentMargins)
    {
        // Clearing _source marks the control as empty while loading, so pointer and slider input
        // is ignored. The captured revision makes this load give way to any newer load or to
        // Dispose.
        var revision = ++_revision;
        _source = null;
        var bytes = await File.ReadAllBytesAsync(path);
        var prepared = await Task.Run(() => IconProcessor.Prepare(bytes, trimTransparentMargins));
        var source = await ImageSourceAsync(prepared.Png);
        if (_disposed || revision != _revision) return;
        _source = prepared;
        _image.Source = source;
        Visibility = Visibility.Visible;
        // Reset centres the image at zoom 1 and also calls UpdatePlacement directly, because
        // setting the slider to its current value raises no ValueChanged.
        Reset();
        await UpdatePreviewAsync();
    }

    private void Reset()
    {
        _offsetX = _offsetY = 0;
        _zoom.Value = 1;
        UpdatePlacement();
    }

    private void UpdatePlacement()
    {
        if (_source == null || _disposed) return;
        // Placement values are fractions of the square and are scaled by Side. For example, a
        // width of 1.5 becomes 288 pixels.
        var placement = CropPlacement.Calculate(_source.Width, _source.Height, _zoom.Value, _offsetX, _offsetY);
        _image.Width = placement.Width * Side;
        _image.Height = placement.Height * Side;
        Canvas.SetLeft(_image, placement.Left * Side);
        Canvas.SetTop(_image, placement.Top * Side);
        // Invalidates any preview already running with older settings, then restarts the debounce
        // timer.
        _revision++;
        _timer.Stop();
        _timer.Start();
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs args)
    {
        if (_source == null || !args.GetCurrentPoint(_canvas).Properties.IsLeftButtonPressed) return;
        _pointerId = args.Pointer.PointerId;
        // Dragging starts only if pointer capture succeeds, which keeps the moves coming while the
        // pointer is outside the canvas.
        _dragging = _canvas.CapturePointer(args.Pointer);
        _lastPointer = args.GetCurrentPoint(_canvas).Position;
        args.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs args)
    {
        if (!_dragging || args.Pointer.PointerId != _pointerId) return;
        var point = args.GetCurrentPoint(_canvas).Position;
        // Converts pixel movement to a fraction of the square and clamps it to [-1, 1]. For
        // example, dragging 48 pixels right from offset 0.9 gives 0.9 + 0.25, which is clamped to
        // 1.
        _offsetX = Math.Clamp(_offsetX + (point.X - _lastPointer.X) / Side, -1, 1);
        _offsetY = Math.Clamp(_offsetY + (point.Y - _lastPointer.Y) / Side, -1, 1);
        _lastPointer = point;
        UpdatePlacement();
        args.Handled = true;
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs args)
    {
        if (!_dragging || args.Pointer.PointerId != _pointerId) return;
        _dragging = false;
        _canvas.ReleasePointerCapture(args.Pointer);
        args.Handled = true;
    }

    /// <summary>
    /// Async void timer handler, so errors are logged here instead of escaping the callback.
    /// </summary>
    private async void OnPreviewTick(DispatcherQueueTimer sender, object args)
    {
        try
        {
            await UpdatePreviewAsync();
        }
        catch (Exception error)
        {
            Logger.Warn($"[IconEditor] Preview failed: {error.Message}");
        }
    }
    private async Task UpdatePreviewAsync()
    {
        if (_source == null || _disposed) return;
        // Revision, source, zoom and offsets are copied on the UI thread before background
        // rendering, so later input does not change this render.
        var revision = _revision;
        var source = _source;
        var zoom = _zoom.Value;
        var x = _offsetX;
        var y = _offsetY;
        var tile = await Task.Run(() =>
            IconProcessor.PrepareProcessTile(source, zoom, x, y));
        var preview = await ImageSourceAsync(tile);
        // Only a render whose revision is still current reaches subscribers.
        if (!_disposed && revision == _revision) PreviewChanged?.Invoke(preview);
    }
    public async Task<string> ExportAsync()
    {
        // Waits for a pending load so a freshly chosen file is exported. A load failure is
        // rethrown here.
        if (_load != null) await _load;
        if (_source == null || _disposed) throw new InvalidOperationException("No image is selected.");
        var source = _source;
        var zoom = _zoom.Value;
        var x = _offsetX;
        var y = _offsetY;
        var png = await Task.Run(() =>
            IconProcessor.PrepareProcessTile(source, zoom, x, y));
        // If the control was disposed during rendering, the export is reported as cancelled.
        if (_disposed) throw new OperationCanceledException();
        var directory = StagedFiles.GetTempDirectory();
        // A GUID formatted without hyphens gives each export its own file name.
        var path = System.IO.Path.Combine(directory, $"{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(path, png);
        return path;
    }

    private static async Task<BitmapImage> ImageSourceAsync(byte[] png)
    {
        using var memory = new InMemoryRandomAccessStream();
        // The writer is disposed after StoreAsync has committed the bytes, before the stream is
        // decoded.
        using (var writer = new DataWriter(memory.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(png);
            await writer.StoreAsync();
        }
        // Rewinds the stream so the bitmap decodes from its first byte.
        memory.Seek(0);
        var image = new BitmapImage();
        await image.SetSourceAsync(memory);
        return image;
    }
    public void Dispose()
    {
        _disposed = true;
        // Invalidates any pending load or preview so that neither touches the control after
        // disposal.
        _revision++;
        _timer.Stop();
        _timer.Tick -= OnPreviewTick;
        _canvas.ReleasePointerCaptures();
        _source = null;
        _image.Source = null;
        PreviewChanged = null;
    }
}
