/*
 * Remembers one window handle together with a name and the time it was recorded, and produces
 * diagnostic text about it. TrackWindow and TrackHandle overwrite the shared static state and log
 * the result, and TryGetTracked reads it back. DescribeState combines the stored values with live
 * Win32 checks on the handle and the current foreground window.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using EasyBluetooth.Services;
using Localization;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace App.Taskbar;

internal static class WindowTracker
{
    private static nint trackedHandle = IntPtr.Zero;
    private static string trackedName = string.Empty;
    private static DateTimeOffset trackedAt;

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// Returns true whenever a nonzero handle has been recorded; it does not check that the window
    /// still exists.
    /// </summary>
    public static bool TryGetTracked(out nint handle, out string name)
    {
        handle = trackedHandle;
        name = trackedName;
        return handle != IntPtr.Zero;
    }

    public static string DescribeState()
    {
        if (trackedHandle == IntPtr.Zero)
            return $"{StringTable.Yy()}";
        // Age in milliseconds since tracking, floored at 0, or -1 if no time was recorded.
        var accentThreadMs = trackedAt != default ? (long)Math.Max(0, (DateTimeOffset.UtcNow - trackedAt).TotalMilliseconds) : -1;
        return $"{StringTable.YZ()}{trackedHandle}{StringTable.oE()}{trackedName}{StringTable.Yz()}{accentThreadMs}{StringTable.yA()}{Probe(IsWindow, trackedHandle)}{StringTable.ya()}{Probe(IsWindowVisible, trackedHandle)}{StringTable.yB()}{Probe(IsIconic, trackedHandle)}{StringTable.yb()}{GetForegroundWindow()}";
    }

    private static string Probe(Func<nint, bool> check, nint handle)
    {
        // Any exception from the native check becomes text naming the exception type, so one
        // failing check does not stop the description.
        try
        {
            return check(handle) ? $"{StringTable.yc()}" : $"{StringTable.yC()}";
        }
        catch (Exception e)
        {
            return $"{StringTable.yD()}{e.GetType().Name}";
        }
    }

    public static void TrackWindow(Window window, string? name)
    {
        if (window == null) return;
        try
        {
            nint nextWindowHandle = WindowNative.GetWindowHandle(window);
            // A zero handle is ignored and the previously tracked window is kept; errors are
            // logged as warnings instead of being thrown.
            if (nextWindowHandle == IntPtr.Zero) return;
            trackedHandle = nextWindowHandle;
            trackedName = name ?? string.Empty;
            trackedAt = DateTimeOffset.UtcNow;
            Logger.Info($"{StringTable.yd()}{DescribeState()}", $"{StringTable.yE()}", $"{StringTable.ye()}");
        }
        catch (Exception e)
        {
            Logger.Warn($"{StringTable.yF()}{e.Message}", $"{StringTable.yE()}", $"{StringTable.ye()}");
        }
    }

    public static void TrackHandle(nint handle, string? name)
    {
        if (handle == IntPtr.Zero) return;
        trackedHandle = handle;
        trackedName = name ?? string.Empty;
        trackedAt = DateTimeOffset.UtcNow;
        Logger.Info($"{StringTable.yd()}{DescribeState()}", $"{StringTable.yf()}", $"{StringTable.ye()}");
    }
}
