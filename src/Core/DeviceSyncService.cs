using System.Runtime.InteropServices;
using App.Controls;
using EasyBluetooth.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Core;

/// <summary>
/// Reads how long the user has been idle: the milliseconds since the last keyboard or mouse
/// input of the session (GetLastInputInfo).
/// </summary>
public sealed class DeviceSyncService : IPortReader
{
    public bool TryReadCount(out uint count)
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info))
        {
            count = 0;
            return false;
        }

        // Both are 32-bit tick counts, so the unsigned difference stays right across a wrap.
        count = IdleMonitor.SubtractUnsigned(GetTickCount(), info.Time);
        return true;
    }

    /// <summary>
    /// The DI factory of the idle monitor: the idle reader above and the pause settings, read on
    /// every check.
    /// </summary>
    public static IdleMonitor CreateIdleMonitor(IServiceProvider services)
        => new(
            services.GetRequiredService<IPortReader>(),
            () => (AppSettings.PauseBatteryPollingWhenIdleEnabled, AppSettings.BatteryPollingIdleTimeoutMinutes),
            message => Logger.Info(message));

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("kernel32.dll")]
    private static extern uint GetTickCount();
}
