/*
 * Defines capture-side contracts and enums. RetryStep is a Try-style step that gets an input and
 * an attempt number and hands back a result through an out parameter. ControllerPresenceSource
 * yields scan options, PluginBase describes a plugin that can be switched on or off and builds an
 * IBatteryProvider, and DeviceSession can be reset.
 */
using System.Threading;
using EasyBluetooth.Services.Providers;

namespace UsbCapture
{
    internal delegate bool RetryStep<TInput, TResult>(TInput input, int attempt, out TResult result);
    internal enum PluginDefaults
    {
        A = 0,
        a = 1,
        B = 2,
        b = 3,
        C = 4,
        HoldDuration = 5,
    }
    internal interface ControllerPresenceSource
    {
        ScanOptions GetScanOptions(CancellationToken cancellationToken);
    }
    public interface PluginBase
    {
        PluginManifest Metadata { get; }
        IBatteryProvider CreateBatteryProvider();
        bool IsEnabled { get; set; }
    }
    internal enum SettingsBackupError
    {
        None = 0,
        NotFound = 1,
        InvalidFormat = 2,
        AccessDenied = 3,
        UnsupportedVersion = 4,
        FileTooLarge = 5,
    }
    public interface DeviceSession
    {
        void Reset();
    }
    internal enum DeviceIdentity2
    {
        Unknown = 0,
        Vendor = 1,
        Product = 2,
        Serial = 3,
        Path = 4,
    }
}
