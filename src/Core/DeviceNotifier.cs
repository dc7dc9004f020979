/*
 * Asks Windows to send device-interface change messages for the audio interface class to a given
 * window, then filters the WM_DEVICECHANGE messages that the window procedure passes to
 * HandleWindowMessage. For an arrival or completed removal, the broadcast must carry the audio
 * class GUID and a device path with four-hex-digit vid_ and pid_ fields. Such events yield a
 * "vid_xxxx&pid_xxxx" key, which is passed with a reason string to a BatteryMonitor resolved from
 * the service provider. Register must run before messages can arrive, and Unregister or Dispose
 * releases the registration. After Dispose, Register and HandleWindowMessage do nothing, and
 * exceptions in the public methods are logged rather than thrown.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using App.Controls;
using BatteryMonitoring;
using EasyBluetooth.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Core;

/// <summary>
/// Registers a window for audio device interface notifications and, when a USB audio device
/// arrives or is removed, asks the battery monitor to refresh that device.
/// </summary>
public sealed class DeviceNotifier : IDisposable
{
    /// <summary>
    /// Byte offset of the name field: a 12-byte header (size, device type, reserved) followed by a
    /// 16-byte class GUID ends at 28.
    /// </summary>
    private const int DeviceNameOffset = 28;
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
    private readonly IServiceProvider services;
    private IntPtr notificationHandle;
    /// <summary>
    /// Window the current registration targets; Register compares against it to skip re-registering
    /// the same window.
    /// </summary>
    private IntPtr windowHandle;
    private bool disposed;

    /// <summary>
    /// Initializes a new notifier.
    /// </summary>
    public DeviceNotifier(IServiceProvider services)
    {
        this.services = services;
    }

    /// <summary>
    /// Registers <paramref name="hwnd"/> for audio device interface notifications.
    /// </summary>
    public void Register(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || disposed) return;
        // The same window is already registered, so there is nothing to do; a different hwnd falls
        // through and replaces the old registration.
        if (notificationHandle != IntPtr.Zero && windowHandle == hwnd)
        {
            return;
        }

        Unregister();
        windowHandle = hwnd;
        IntPtr filterBuffer = IntPtr.Zero;

        try
        {
            DpiHelper.DeviceInterfaceFilter filter = new() {
                Size = Marshal.SizeOf<DpiHelper.DeviceInterfaceFilter>(),
                DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
                Reserved = 0,
                ClassGuid = DpiHelper.AudioInterfaceClassGuid,
                Name = string.Empty,
            };
            // The filter is copied into unmanaged memory for the call, and the finally block frees
            // it whether or not registration succeeded.
            filterBuffer = Marshal.AllocHGlobal(filter.Size);
            Marshal.StructureToPtr(filter, filterBuffer, false);
            // A flags value of 0 tells the API that the recipient is a window handle.
            notificationHandle = DpiHelper.RegisterDeviceNotification(hwnd, filterBuffer, 0);
            // On failure the handle stays zero, so a later Register call with the same window
            // retries instead of returning early.
            if (notificationHandle == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                Logger.Error(
                    $"VolumeChangeNotificationService: RegisterDeviceNotification failed, GetLastWin32Error={error}, " +
                        $"Message={new Win32Exception(error).Message}");
            }
            else
            {
                Logger.Info(
                    "VolumeChangeNotificationService: re-subclassed with DefSubclassProc chaining.");
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"VolumeChangeNotificationService: Register threw {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            if (filterBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(filterBuffer);
            }
        }
    }

    /// <summary>
    /// Called from the window procedure. For arrival and removal of audio device interfaces with a
    /// USB vendor and product id, asks the battery monitor to refresh that device.
    /// </summary>
    public void HandleWindowMessage(int message, IntPtr wParam, IntPtr lParam)
    {
        if (disposed) return;
        if (message != WM_DEVICECHANGE) return;
        // lParam points to the broadcast structure; without it there is nothing to read.
        if (lParam == IntPtr.Zero) return;

        int eventType = wParam.ToInt32();
        switch (eventType)
        {
            case DBT_DEVICEARRIVAL:
            case DBT_DEVICEREMOVECOMPLETE:
                {
                    try
                    {
                        // The common header gives the structure's size and type, and that size
                        // bounds the later reads of the GUID and the name.
                        var header = Marshal.PtrToStructure<DpiHelper.BroadcastHeader>(lParam);
                        if (header.DeviceType != DBT_DEVTYP_DEVICEINTERFACE)
                        {
                            // This break, inside the try, leaves the switch and skips both the log
                            // and the monitor call.
                            break;
                        }

                        var classGuid = ReadClassGuid(lParam, header.Size);
                        if (classGuid != DpiHelper.AudioInterfaceClassGuid)
                        {
                            break;
                        }

                        string devicePath = ReadDeviceName(lParam, header.Size);
                        if (string.IsNullOrWhiteSpace(devicePath))
                        {
                            break;
                        }

                        if (!TryParseVidPid(devicePath, out var vidPid))
                        {
                            break;
                        }

                        Logger.Info(
                            $"VolumeChangeNotificationService: {DescribeEvent(eventType)}, Device: {vidPid}, Path={devicePath}");

                        // GetService returns null when no BatteryMonitor is registered, and the ?.
                        // operator then skips the refresh.
                        var monitor = services.GetService<BatteryMonitor>();
                        // The reason reads, for example, "hardware parameters changed by
                        // dbt_devicearrival".
                        monitor?.InvalidateDevice("hardware parameters changed by " + DescribeEvent(eventType).ToLowerInvariant(), vidPid);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(
                            $"VolumeChangeNotificationService: device change handling threw {ex.GetType().Name}: {ex.Message}");
                    }

                    break;
                }
            default:
                break;
        }
    }

    /// <summary>
    /// Removes the notification registration; safe if already unregistered.
    /// </summary>
    public void Unregister()
    {
        // When already unregistered, only the window is cleared, so repeated calls are harmless.
        if (notificationHandle == IntPtr.Zero)
        {
            windowHandle = IntPtr.Zero;
            return;
        }

        // The field is cleared before the API call, so a failure or exception still leaves the
        // object unregistered and a second call returns early.
        IntPtr handle = notificationHandle;
        notificationHandle = IntPtr.Zero;
        windowHandle = IntPtr.Zero;

        try
        {
            if (!DpiHelper.UnregisterDeviceNotification(handle))
            {
                int error = Marshal.GetLastWin32Error();
                Logger.Error(
                    $"VolumeChangeNotificationService: UnregisterDeviceNotification failed, GetLastWin32Error={error}, " +
                        $"Message={new Win32Exception(error).Message}");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(
                $"VolumeChangeNotificationService: UnregisterDeviceNotification threw {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        // The flag is set before unregistering, so Register and HandleWindowMessage ignore every
        // later call.
        disposed = true;
        Unregister();
    }


    private static string ReadDeviceName(IntPtr buffer, int size)
    {
        // A size of exactly 28 means no name characters follow the GUID; otherwise the name is
        // read as a null-terminated UTF-16 string at the offset.
        if (size <= DeviceNameOffset)
        {
            return string.Empty;
        }

        var namePointer = IntPtr.Add(buffer, DeviceNameOffset);
        return Marshal.PtrToStringUni(namePointer) ?? string.Empty;
    }

    private static Guid ReadClassGuid(IntPtr buffer, int size)
    {
        // The GUID is read from offset 12, just after the header; a structure shorter than 28
        // bytes yields Guid.Empty.
        if (size < DeviceNameOffset)
        {
            return Guid.Empty;
        }

        return Marshal.PtrToStructure<Guid>(IntPtr.Add(buffer, 12));
    }

    /// <summary>
    /// Example: a path containing "VID_1A2B&amp;PID_3C4D" is lowered, the four characters after
    /// each prefix's first occurrence are checked as hex, and the result is
    /// "vid_1a2b&amp;pid_3c4d". If either prefix is missing or is not followed by four hex digits,
    /// the method returns false with vidPid empty.
    /// </summary>
    private static bool TryParseVidPid(string devicePath, out string vidPid)
    {
        vidPid = string.Empty;
        var lowered = devicePath.ToLowerInvariant();
        var vidIndex = lowered.IndexOf("vid_", StringComparison.Ordinal);
        var pidIndex = lowered.IndexOf("pi" + "d_", StringComparison.Ordinal);
        if (vidIndex < 0 || pidIndex < 0)
        {
            return false;
        }

        var vid = ReadHexQuad(lowered, vidIndex + 4);
        var pid = ReadHexQuad(lowered, pidIndex + 4);
        if (vid.Length != 4 || pid.Length != 4)
        {
            return false;
        }

        vidPid = "vid_" + vid + "&" + "pi" + "d_" + pid;
        return true;
    }

    private static string ReadHexQuad(string text, int start)
    {
        // This rejects a prefix that sits fewer than four characters from the end of the text.
        if (start < 0 || start + 4 > text.Length)
        {
            return string.Empty;
        }

        for (int i = 0; i < 4; i++)
        {
            char c = text[start + i];
            // Only lowercase hex is accepted, which works because the caller lowered the text
            // first.
            bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
            if (!isHex)
            {
                return string.Empty;
            }
        }

        return text.Substring(start, 4);
    }

    private static string DescribeEvent(int eventType)
    {
        // An unknown code falls back to its invariant decimal text, though HandleWindowMessage
        // only passes the two handled codes.
        return eventType switch
        {
            DBT_DEVICEARRIVAL => "DBT_DEVICEARRIVAL",
            DBT_DEVICEREMOVECOMPLETE => "DBT_DEVICEREMOVECOMPLETE",
            _ => eventType.ToString(CultureInfo.InvariantCulture),
        };
    }
}
