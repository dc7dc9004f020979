/*
 * Hooks a window's message procedure and registers that window for display power-setting
 * notifications, then turns each matching broadcast into an on/off call on the lighting
 * controller. The constructor installs the subclass before registering, and it sets the
 * controller's availability flag only when both steps succeed. Dispose clears the flag and undoes
 * both registrations. The callback runs for every message the window receives and always passes
 * the message on.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Runtime.InteropServices;
using EasyBluetooth.Services;

namespace DeviceProfiles;

/// Subclasses a window to receive console display-state power notifications
/// and forwards each display on/off change to the lighting controller.
internal sealed class DisplayStateMonitor : IDisposable {
    private static readonly Guid DisplayStateGuid = new("6fe69556-704a-47a0-8f24-c28d936fda47");
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable while the subclass is
    /// installed; removal must receive this same instance.
    /// </summary>
    private readonly SubclassProc subclassProc;
    private readonly IntPtr windowHandle;
    private readonly IntPtr notificationHandle;
    private readonly LightingController controller;

    private delegate IntPtr SubclassProc(
        IntPtr window, uint message, IntPtr wParam, IntPtr lParam, nuint subclassId, IntPtr referenceData);

    [DllImport("user32.dll")]
    private static extern IntPtr RegisterPowerSettingNotification(
        IntPtr recipient, ref Guid powerSettingGuid, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnregisterPowerSettingNotification(IntPtr registrationHandle);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(
        IntPtr window, SubclassProc callback, nuint subclassId, IntPtr referenceData);

    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(
        IntPtr window, SubclassProc callback, nuint subclassId);

    [DllImport("comctl32.dll")]
    private static extern IntPtr DefSubclassProc(
        IntPtr window, uint message, IntPtr w, IntPtr l);

    public DisplayStateMonitor(IntPtr window, LightingController runtime) {
        windowHandle = window;
        controller = runtime;
        subclassProc = SubclassCallback;
        if (!SetWindowSubclass(window, subclassProc, 0xA4D0, IntPtr.Zero))
            throw new InvalidOperationException("Display-state subclass registration failed.");
        // Copied to a local because a static readonly field cannot be passed by ref.
        Guid power = DisplayStateGuid;
        notificationHandle = RegisterPowerSettingNotification(window, ref power, 0);
        if (notificationHandle == IntPtr.Zero) {
            // Removes the subclass so that a failed constructor leaves the window as it found it.
            RemoveWindowSubclass(window, subclassProc, 0xA4D0);
            throw new InvalidOperationException("Display-power notification registration failed.");
        }
        runtime.DisplayStateAvailable = true;
        Logger.Info("UI", "INFO", "Connected native therapy display-state notifications.", 0x18);
    }

    private IntPtr SubclassCallback(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, nuint subclassId, IntPtr referenceData) {
        const uint WmPowerBroadcast = 0x218;
        const long PbtPowerSettingChange = 0x8013;
        const int DataOffset = 20;
        if (message == WmPowerBroadcast && (long)wParam == PbtPowerSettingChange && lParam != IntPtr.Zero) {
            Guid setting = Marshal.PtrToStructure<Guid>(lParam);
            // The buffer is a POWERBROADCAST_SETTING: the GUID fills bytes 0-15, the data length
            // sits at offset 16 and the data starts at 20. At least four data bytes must be
            // present before an Int32 is read there, and any nonzero value is passed as true.
            if (setting == DisplayStateGuid && Marshal.ReadInt32(lParam, 16) >= 4)
                controller.SetDisplayState(Marshal.ReadInt32(lParam, DataOffset) != 0);
        }
        return DefSubclassProc(window, message, wParam, lParam);
    }

    public void Dispose() {
        controller.DisplayStateAvailable = false;
        if (notificationHandle != IntPtr.Zero) UnregisterPowerSettingNotification(notificationHandle);
        RemoveWindowSubclass(windowHandle, subclassProc, 0xA4D0);
    }
}
