using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace App.Taskbar;

/// <summary>
/// Saves a window's size and position through four setters while the user moves or resizes it:
/// changes are collected and written once they settle. Minimized or maximized bounds, hidden
/// windows and changes made between BeginInit and EndInit are not saved.
/// </summary>
public sealed class WindowStateManager
{
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);

    private readonly AppWindow? _appWindow;
    private readonly string _key;
    private readonly Action<int> _setWidth;
    private readonly Action<int> _setHeight;
    private readonly Action<int> _setX;
    private readonly Action<int> _setY;
    private DispatcherQueueTimer? _saveTimer;
    private int _suspendCount;
    private bool _tracking;
    private bool _pending;
    private RectInt32? _lastBounds;

    public WindowStateManager(Window window, string key, Action<int> setWidth, Action<int> setHeight, Action<int> setX, Action<int> setY)
    {
        _key = key;
        _setWidth = setWidth;
        _setHeight = setHeight;
        _setX = setX;
        _setY = setY;
        try
        {
            _appWindow = window.AppWindow;
            _saveTimer = DispatcherQueue.GetForCurrentThread()?.CreateTimer();
            if (_saveTimer != null)
            {
                _saveTimer.Interval = SaveDelay;
                _saveTimer.IsRepeating = false;
                _saveTimer.Tick += OnSaveTimerTick;
            }
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Warn($"[WindowState] {key}: {ex.Message}");
        }
        Restore();
    }

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (!args.DidSizeChange && !args.DidPositionChange) return;
        if (_suspendCount > 0) return;
        if (!TryReadBounds(out var bounds)) return;
        _lastBounds = bounds;
        _pending = true;
        if (_saveTimer != null)
        {
            _saveTimer.Stop();
            _saveTimer.Start();
        }
        else
        {
            Save();
        }
    }

    private void OnSaveTimerTick(DispatcherQueueTimer sender, object args) => Save();

    private bool TryReadBounds(out RectInt32 bounds)
    {
        bounds = default;
        if (_appWindow == null || !_appWindow.IsVisible) return false;
        if (_appWindow.Presenter is OverlappedPresenter { State: not OverlappedPresenterState.Restored }) return false;
        var position = _appWindow.Position;
        var size = _appWindow.Size;
        if (size.Width <= 0 || size.Height <= 0) return false;
        bounds = new RectInt32(position.X, position.Y, size.Width, size.Height);
        return true;
    }

    /// <summary>Stops saving until the matching EndInit (calls nest).</summary>
    public void BeginInit() => _suspendCount++;

    public void EndInit()
    {
        if (_suspendCount > 0) _suspendCount--;
    }

    /// <summary>Writes the last collected bounds now, if any; true when something was written.</summary>
    public bool SaveLastCaptured()
    {
        _saveTimer?.Stop();
        _pending = false;
        if (_lastBounds is not RectInt32 b) return false;
        try
        {
            _setWidth(b.Width);
            _setHeight(b.Height);
            _setX(b.X);
            _setY(b.Y);
            return true;
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Warn($"[WindowState] {_key} save failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Reads the current bounds (when they can be saved) and writes them.</summary>
    public void Save()
    {
        if (_suspendCount == 0 && TryReadBounds(out var bounds))
        {
            _lastBounds = bounds;
        }
        SaveLastCaptured();
    }

    /// <summary>
    /// Before hiding: writes the pending change, or the current bounds when
    /// <paramref name="force"/> is set.
    /// </summary>
    public void CaptureIfNeeded(bool force)
    {
        if (_pending || force) Save();
    }

    /// <summary>Drops a scheduled save; with <paramref name="save"/> it is written first.</summary>
    public void StopTracking(bool save)
    {
        if (save && _pending) SaveLastCaptured();
        _saveTimer?.Stop();
        _pending = false;
    }

    public void CancelScheduledSave() => StopTracking(false);

    /// <summary>(Re)starts following the window's moves and resizes.</summary>
    public void Restore()
    {
        if (_tracking || _appWindow == null) return;
        _appWindow.Changed += OnAppWindowChanged;
        _tracking = true;
    }

    /// <summary>Writes a pending change and stops following the window.</summary>
    public void Detach()
    {
        if (_pending) SaveLastCaptured();
        _saveTimer?.Stop();
        _pending = false;
        if (_tracking && _appWindow != null)
        {
            _appWindow.Changed -= OnAppWindowChanged;
        }
        _tracking = false;
    }

    public void SaveState() => Save();
    public void Disconnect() => Detach();
    public void Dispose() => Detach();
    public void Release() => Detach();
    public void Stop() => Detach();
}

/// <summary>Creates the <see cref="WindowStateManager"/> of a window (one function, several names).</summary>
public static class WindowStateBinder
{
    public static WindowStateManager Attach(Window window, string key, Action<int> setWidth, Action<int> setHeight, Action<int> setX, Action<int> setY)
        => new(window, key, setWidth, setHeight, setX, setY);

    public static WindowStateManager Bind(Window w, string key, Action<int> sw, Action<int> sh, Action<int> sx, Action<int> sy) => Attach(w, key, sw, sh, sx, sy);
    public static WindowStateManager Subscribe(Window w, string key, Action<int> sw, Action<int> sh, Action<int> sx, Action<int> sy) => Attach(w, key, sw, sh, sx, sy);
    public static WindowStateManager Create(Window w, string key, Action<int> sw, Action<int> sh, Action<int> sx, Action<int> sy) => Attach(w, key, sw, sh, sx, sy);
    public static WindowStateManager CreateManagerForWindow(Window w, string key, Action<int> sw, Action<int> sh, Action<int> sx, Action<int> sy) => Attach(w, key, sw, sh, sx, sy);
    public static WindowStateManager SetupDebouncedWindowStateTracking(Window w, string key, Action<int> sw, Action<int> sh, Action<int> sx, Action<int> sy) => Attach(w, key, sw, sh, sx, sy);
    public static WindowStateManager Connect(Window w, string key, Action<int> sw, Action<int> sh, Action<int> sx, Action<int> sy) => Attach(w, key, sw, sh, sx, sy);
    public static WindowStateManager Initialize(Window w, string key, Action<int> sw, Action<int> sh, Action<int> sx, Action<int> sy) => Attach(w, key, sw, sh, sx, sy);
    public static WindowStateManager CreateStandard(Window w, string key, Action<int> sw, Action<int> sh, Action<int> sx, Action<int> sy) => Attach(w, key, sw, sh, sx, sy);
}
