/*
 * Declares user32 entry points and the sequential-layout structs they exchange, so field order
 * must match the Win32 structures. Callers pass window handles and get results straight from
 * Windows. Most imports set SetLastError, so a failure code can be read with
 * Marshal.GetLastWin32Error right after the call.
 */
using System.Runtime.InteropServices;

namespace App.Controls;

/// <summary>
/// user32 calls shared by the windows (DPI, styles, z-order, min size, cursor), the hotkey manager
/// (RegisterHotKey) and the audio device watcher (RegisterDeviceNotification).
/// </summary>
public static class DpiHelper
{
    /// <summary>
    /// HWND_TOPMOST: passed as insertAfter to SetWindowPos, it places the window above all
    /// non-topmost windows.
    /// </summary>
    public static readonly IntPtr HwndTopMost = new(-1);

    /// <summary>KSCATEGORY_AUDIO: the device interface class of audio endpoints.</summary>
    public static readonly Guid AudioInterfaceClassGuid = new("6994AD04-93EF-11D0-A3CC-00A0C9223196");

    /// <summary>
    /// Two 32-bit ints, X then Y, matching the Win32 POINT that GetCursorPos fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>MINMAXINFO of WM_GETMINMAXINFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MinMaxInfo
    {
        public Point ptReserved;
        public Point ptMaxSize;
        public Point ptMaxPosition;
        /// <summary>
        /// The smallest size the user can drag the window to; a WM_GETMINMAXINFO handler writes it
        /// back through the lParam pointer.
        /// </summary>
        public Point ptMinTrackSize;
        public Point ptMaxTrackSize;
    }

    /// <summary>DEV_BROADCAST_HDR.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BroadcastHeader
    {
        public int Size;
        public int DeviceType;
        public int Reserved;
    }

    /// <summary>DEV_BROADCAST_DEVICEINTERFACE used as a registration filter.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DeviceInterfaceFilter
    {
        public int Size;
        public int DeviceType;
        public int Reserved;
        public Guid ClassGuid;
        /// <summary>
        /// ByValTStr with Unicode charset makes the name an inline 255-char buffer, so
        /// Marshal.SizeOf gives a fixed size for the Size field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string Name;
    }

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out Point point);

    /// <summary>
    /// With index -20 (GWL_EXSTYLE) these read and write the extended window style as one 32-bit
    /// value.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
    public static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    public static extern int SetWindowLong(IntPtr hwnd, int index, int newLong);

    /// <summary>
    /// With LWA_ALPHA, alpha sets the opacity of the whole window (255 is opaque) and colorKey is
    /// ignored.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint colorKey, byte alpha, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(IntPtr hwnd, int command);

    /// <summary>
    /// Fails when the key combination is already taken; Unregister needs the same hwnd and id.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool Register(IntPtr hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool Unregister(IntPtr hwnd, int id);

    /// <summary>
    /// filter points to a marshalled DeviceInterfaceFilter; a zero result means failure, and any
    /// other handle must later go to UnregisterDeviceNotification.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotificationW", SetLastError = true)]
    public static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr filter, int flags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterDeviceNotification(IntPtr handle);
}
