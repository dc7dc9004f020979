/*
 * Supplies battery values by handing both full scans and per-round reports to one shared
 * BatteryScanner. The scanner's discovery callback lists local HID devices that pass
 * DeviceRegistry.IsSupportedProfile and DeviceScanner.IsUsbDevice. It wraps each one in a
 * HidDeviceConnection keyed through a GUID map.
 */
using App.Devices;
using Core;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;

namespace Plugins3;

public sealed class BatteryProvider : IBatteryProvider
{
    public string Name => "Langtu T88 Battery";

    private readonly BatteryScanner _scanner = new(DiscoverAsync, null);

    /// <summary>
    /// Scanning runs on the thread pool; a null battery round means a full scan.
    /// </summary>
    public Task StartScanAsync(
        IBatteryProviderContext context,
        CancellationToken token)
    {
        // Because the token is also passed to Task.Run, a token that is already cancelled yields a
        // cancelled task and no scan is started.
        return Task.Run(() => _scanner.ScanAsync(context, null, token), token);
    }

    public Task ReportValueAsync(
        IBatteryProviderContext context,
        int batteryRound,
        CancellationToken token)
    {
        // Same scan, given the battery round, for an on-demand report.
        return Task.Run(() => _scanner.ScanAsync(context, batteryRound, token), token);
    }

    private static async Task<IReadOnlyList<DeviceBase>> DiscoverAsync(
        CancellationToken token)
    {
        // Cancellation and PauseGate are checked both before and after the awaited GUID scan, so a
        // cancel or pause during the await stops the method before devices are enumerated.
        token.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        Dictionary<string, Guid> idMap = await DeviceScanner.ScanGuidsAsync(token).ConfigureAwait(false);

        token.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();

        // ToArray runs the filtering immediately, so the returned list is a snapshot of the
        // devices present now.
        return DeviceList.Local
            .GetHidDevices()
            .Where(device => App.Devices.DeviceRegistry.IsSupportedProfile(
                device.VendorID,
                device.ProductID))
            .Where(DeviceScanner.IsUsbDevice)
            .Select<HidDevice, DeviceBase>(hidDevice => new HidDeviceConnection(
                hidDevice,
                DeviceScanner.ResolveDeviceKey(hidDevice, idMap)))
            .ToArray();
    }
}
