using System;
using App.Controls;
using App.Taskbar;
using EasyBluetooth.Services;
using Localization2;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace EasyBluetooth.Views;

/// <summary>
/// The Bluetooth capture helper window; App.OpenBluetoothCaptureHelper opens it. It restores and
/// stores its size and position as UsbCaptureHelperWindow does its own.
/// </summary>
public sealed partial class BluetoothCaptureHelperWindow : Window
{
    private WindowStateManager? _windowStateManager;

    public BluetoothCaptureHelperWindow()
    {
        InitializeComponent();
        Title = Localizer.Translate("BluetoothCaptureHelperWindow.Title");
        RestoreWindowState();
        // Attached after the restore, so the restored size and position are not written back.
        _windowStateManager = WindowStateBinder.Attach(this, nameof(BluetoothCaptureHelperWindow),
            w => AppSettings.BluetoothCaptureHelperWindowWidth = w,
            h => AppSettings.BluetoothCaptureHelperWindowHeight = h,
            x => AppSettings.BluetoothCaptureHelperWindowX = x,
            y => AppSettings.BluetoothCaptureHelperWindowY = y);
        Closed += BluetoothCaptureHelperWindow_Closed;
    }

    private void BluetoothCaptureHelperWindow_Closed(object sender, WindowEventArgs args)
    {
        Closed -= BluetoothCaptureHelperWindow_Closed;
        _windowStateManager?.Detach();
        _windowStateManager = null;
    }

    /// <summary>
    /// The saved size is applied only as a pair; the saved position only while its top-left
    /// corner lies in the current work area with 100 pixels to spare right and below.
    /// </summary>
    private void RestoreWindowState()
    {
        try
        {
            if (AppSettings.BluetoothCaptureHelperWindowWidth is int w && AppSettings.BluetoothCaptureHelperWindowHeight is int h)
            {
                AppWindow.Resize(new Windows.Graphics.SizeInt32(w, h));
            }

            if (AppSettings.BluetoothCaptureHelperWindowX is int x && AppSettings.BluetoothCaptureHelperWindowY is int y
                && DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary) is { } displayArea)
            {
                const int margin = 100;
                var workArea = displayArea.WorkArea;
                if (x >= workArea.X && x < workArea.X + workArea.Width - margin &&
                    y >= workArea.Y && y < workArea.Y + workArea.Height - margin)
                {
                    AppWindow.Move(new Windows.Graphics.PointInt32(x, y));
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[BluetoothCaptureHelperWindow] 恢复窗口状态失败: {ex.Message}", nameof(RestoreWindowState));
        }
    }
}
