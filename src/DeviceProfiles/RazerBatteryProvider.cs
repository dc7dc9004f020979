using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;

namespace DeviceProfiles;

/// <summary>
/// Battery provider of the Razer mouse dock (0x1532/0x00A4): each scan hands the present HID
/// interfaces to the MouseBatteryWatcher, which reads the docked mouse through the dock's session.
/// </summary>
public sealed class RazerBatteryProvider : IBatteryProvider, IDisposable
{
    private readonly MouseBatteryWatcher _watcher = new();

    public string Name => "Razer Mouse Dock";

    internal static IEnumerable<HidDevice> EnumerateHidDevices() => DeviceList.Local.GetHidDevices();

    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        Dictionary<string, Guid> paths = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        await _watcher.RunAsync(context, paths, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A refresh is a new scan; the watcher keeps its sessions between scans.</summary>
    public Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken cancellationToken)
        => StartScanAsync(context, cancellationToken);

    public void Dispose() => _watcher.Dispose();
}
