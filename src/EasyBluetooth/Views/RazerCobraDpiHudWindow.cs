/*
 * Shows a small borderless popup that displays a short message near the top of the current
 * display's work area and closes itself about 1.4 seconds later. The constructor builds a rounded
 * panel holding the text, gets the native handle and AppWindow for this window, and applies the
 * window styles once. Each ShowMessage call sets the text and background colour, repositions and
 * shows the window without taking focus, and restarts the close timer, so repeated calls keep it
 * visible. When the timer fires the window closes, and the Closed handler removes the event hooks
 * and detaches the window.
 */
namespace EasyBluetooth.Views;

using EasyBluetooth.Services;
using global::App.Controls;
using global::App.Taskbar;
using global::Windows.Graphics;
using global::WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

internal sealed class RazerCobraDpiHudWindow : Window
{
    /// <summary>
    /// Window size in pixels: the AppWindow is resized to it, and PositionWindow uses the width to
    /// centre the window.
    /// </summary>
    private const int HudWidth = 320;
    private const int HudHeight = 88;
    /// <summary>
    /// Win32 values for the extended-style index and the ShowWindow and SetWindowPos flags passed
    /// to the DpiHelper calls.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;
    private const int SwShowNoActivate = 4;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;

    private readonly nint _hwnd;
    private readonly AppWindow _appWindow;
    /// <summary>
    /// One timer per window; Stop followed by Start in ShowMessage restarts the countdown instead
    /// of adding another Tick handler.
    /// </summary>
    private readonly DispatcherTimer _closeTimer = new();
    private readonly Border _panel;
    private readonly TextBlock _messageText;

    public RazerCobraDpiHudWindow()
    {
        _messageText = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 21,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
            MaxLines = 2
        };

        _panel = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 12, 18, 12),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(242, 24, 28, 34)),
            Child = _messageText
        };
        // The transparent root leaves only the rounded panel visible, since the window's own
        // border and title bar are removed in ConfigureWindow.
        var root = new Grid
        {
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0))
        };
        root.Children.Add(_panel);
        Content = root;

        // The native handle is needed both for the AppWindow lookup and for the ex-style and
        // z-order calls, so it is read once and kept.
        _hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(_hwnd);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        ConfigureWindow();

        _closeTimer.Interval = TimeSpan.FromMilliseconds(1400);
        _closeTimer.Tick += CloseTimer_Tick;
        Closed += RazerCobraDpiHudWindow_Closed;
        WindowContentRegistrar.Register(this, new (string, object)[] { ("root", Content) });
    }

    public void ShowMessage(string message, bool isError)
    {
        _messageText.Text = message;
        _panel.Background = new SolidColorBrush(
            isError
                ? Windows.UI.Color.FromArgb(242, 128, 42, 42)
                : Windows.UI.Color.FromArgb(242, 24, 28, 34));

        // The window is positioned before it is shown, so it appears in place on whichever display
        // holds it at that moment.
        PositionWindow();
        DpiHelper.ShowWindow(_hwnd, SwShowNoActivate);
        // NoMove and NoSize ignore the zero coordinates, so this call only raises the window to
        // the topmost band and shows it; NoActivate keeps focus in the window the user is working
        // in.
        DpiHelper.SetWindowPos(
            _hwnd,
            DpiHelper.HwndTopMost,
            0,
            0,
            0,
            0,
            SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
        // Stopping first makes the full 1400 ms count from the latest message.
        _closeTimer.Stop();
        _closeTimer.Start();
    }

    private void ConfigureWindow()
    {
        try
        {
            // Configuration failures are only logged, so the window is still built and usable with
            // default styling.
            _appWindow.Resize(new SizeInt32(HudWidth, HudHeight));
            _appWindow.TitleBar.ExtendsContentIntoTitleBar = true;
            _appWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Collapsed;
            if (_appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.SetBorderAndTitleBar(false, false);
                presenter.IsAlwaysOnTop = true;
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }

            // OR-ing keeps the existing extended styles: tool-window keeps the popup off the
            // taskbar and Alt+Tab, and no-activate stops it taking focus when clicked.
            var exStyle = DpiHelper.GetWindowLong(_hwnd, GwlExStyle);
            DpiHelper.SetWindowLong(_hwnd, GwlExStyle, exStyle | WsExToolWindow | WsExNoActivate);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Razer Cobra][DPI HUD] Configure failed: {ex.Message}");
        }
    }

    private void PositionWindow()
    {
        try
        {
            var windowId = Win32Interop.GetWindowIdFromWindow(_hwnd);
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
            var workArea = displayArea.WorkArea;
            // Centred horizontally in the work area; for a 1920x1040 work area at (0,0), x = (1920
            // - 320) / 2 = 800.
            var x = workArea.X + ((workArea.Width - HudWidth) / 2);
            // One fifth of the way down, but at least 24 px: with height 1040 this gives 208, and
            // with height 100 it gives 24 (100 / 5 = 20).
            var y = workArea.Y + Math.Max(24, workArea.Height / 5);
            _appWindow.Move(new PointInt32(x, y));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Razer Cobra][DPI HUD] Position failed: {ex.Message}");
        }
    }

    private void CloseTimer_Tick(object? sender, object e)
    {
        // Stopping before Close keeps the tick from firing again while the window shuts down.
        _closeTimer.Stop();
        Close();
    }

    private void RazerCobraDpiHudWindow_Closed(object sender, WindowEventArgs args)
    {
        // Removing both handlers here means that closing by the timer or any other way leaves no
        // subscriptions holding the window.
        _closeTimer.Stop();
        _closeTimer.Tick -= CloseTimer_Tick;
        Closed -= RazerCobraDpiHudWindow_Closed;
        WindowDetacher.Detach(this);
    }
}
