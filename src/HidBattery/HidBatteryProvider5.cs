/*
 * Exposes HID battery polling through IBatteryProvider by delegating to one BatteryPoller owned by
 * the instance. A scan and a reported value both run RefreshAsync on the thread pool; the scan
 * passes null where the other passes the value, so both paths share the poller's state. Disposing
 * the provider disposes the poller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Devices2;
using Localization;
using UsbCapture;

namespace HidBattery;
using DeviceScanner = UsbCapture.DeviceScanner;

public sealed class HidBatteryProvider5 : IBatteryProvider, IDisposable
{
    private readonly BatteryPoller poller;

    public HidBatteryProvider5()
        : this(EnumerateDevicesAsync)
    {
    }

    /// <summary>
    /// Callers can supply the device enumeration and the clock; the public constructor passes
    /// EnumerateDevicesAsync and no TimeProvider.
    /// </summary>
    internal HidBatteryProvider5(Func<CancellationToken, Task<IReadOnlyList<IHidDevice>>> enumerate, TimeProvider? time = null)
    {
        poller = new BatteryPoller(enumerate, time);
    }

    public string Name => StringTable.CjK();

    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken) => Task.Run(() => poller.RefreshAsync(context, null, cancellationToken), cancellationToken);

    public Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken cancellationToken) => Task.Run(() => poller.RefreshAsync(context, value, cancellationToken), cancellationToken);

    public void Dispose() => poller.Dispose();

    private static async Task<IReadOnlyList<IHidDevice>> EnumerateDevicesAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked on both sides of the GUID scan, because the HID listing that
        // follows is synchronous.
        ReportScanner.CheckCancellation(cancellationToken);
        Dictionary<string, Guid> guids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        ReportScanner.CheckCancellation(cancellationToken);
        // Keeps local USB HID devices known to DeviceCatalog2 and wraps each one with the key
        // resolved from the scanned GUIDs.
        return DeviceList.Local.GetHidDevices()
            .Where(DeviceScanner.IsUsbDevice)
            .Where(device => DeviceCatalog2.IsKnown(device.ProductID, device.VendorID))
            .Select<HidDevice, IHidDevice>(device => new HidDeviceAdapter(device, DeviceScanner.ResolveDeviceKey(device, guids)))
            .ToArray();
    }
}
