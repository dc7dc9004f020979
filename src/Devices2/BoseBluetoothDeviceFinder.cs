/*
 * Finds and opens RFCOMM links to the supported headset. FindDevicesAsync lists services
 * advertising BoseProtocol.RfcommServiceUuid with their hardware-id properties, IsBoseDevice
 * filters them by vendor source, vendor and product id, and ConnectToDeviceAsync opens a paired,
 * connected one and wraps it with an identifier and alias list. The resulting DeviceConnection
 * owns the service, its BluetoothDevice and any attached BoseSession.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Core;
using EasyBluetooth.Services;
using Localization;

namespace Devices2;

internal static class BoseDeviceDiscovery
{
    public const string VendorIdSourceKey = "System.DeviceInterface.Bluetooth.VendorIdSource";
    public const string VendorIdKey = "System.DeviceInterface.Bluetooth.VendorId";
    public const string ProductIdKey = "System.DeviceInterface.Bluetooth.ProductId";

    /// <summary>
    /// Requested with every lookup so the hardware-id values appear on the returned
    /// DeviceInformation; without them IsBoseDevice sees only nulls and rejects every device.
    /// </summary>
    private static readonly string[] HardwareIdProperties =
    {
        StringTable.VendorIdSourceProperty(),
        StringTable.VendorIdProperty(),
        StringTable.ProductIdProperty(),
        StringTable.AdditionalDeviceProperty()
    };

    public static async Task<DeviceInformationCollection> FindDevicesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();

        // Links the caller's token with a 3-second limit, so enumeration ends at whichever comes
        // first; disposing the source on return stops the timer.
        using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        operationCts.CancelAfter(TimeSpan.FromSeconds(3));

        var selector = RfcommDeviceService.GetDeviceSelector(
            RfcommServiceId.FromUuid(BoseProtocol.RfcommServiceUuid));

        return await DeviceInformation.FindAllAsync(selector, HardwareIdProperties).AsTask(operationCts.Token);
    }

    /// <summary>
    /// Checks only that the three values exist with the types byte, ushort and ushort, not their
    /// values; IsBoseDevice does the value match.
    /// </summary>
    public static bool HasBoseProperties(DeviceInformation info)
        => info.Properties.TryGetValue(StringTable.VendorIdSourceProperty(), out var vendorIdSource)
           && vendorIdSource is byte
           && info.Properties.TryGetValue(StringTable.VendorIdProperty(), out var vendorId)
           && vendorId is ushort
           && info.Properties.TryGetValue(StringTable.ProductIdProperty(), out var productId)
           && productId is ushort;

    public static bool IsBoseDevice(DeviceInformation info)
    {
        info.Properties.TryGetValue(StringTable.VendorIdSourceProperty(), out var vendorIdSource);
        info.Properties.TryGetValue(StringTable.VendorIdProperty(), out var vendorId);
        info.Properties.TryGetValue(StringTable.ProductIdProperty(), out var productId);
        return BoseProtocol.IsSupportedProductInfo(vendorIdSource, vendorId, productId);
    }

    public static async Task<DeviceConnection?> ConnectToDeviceAsync(DeviceInformation deviceInfo, CancellationToken cancellationToken)
    {
        if (!IsBoseDevice(deviceInfo))
            return null;
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();

        using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        operationCts.CancelAfter(TimeSpan.FromSeconds(3));

        var service = await RfcommDeviceService.FromIdAsync(deviceInfo.Id).AsTask(operationCts.Token);

        if (service is null)
            return null;

        try
        {
            operationCts.Token.ThrowIfCancellationRequested();
            var device = service.Device;
            // Unpaired or disconnected devices are not errors: both handles are released and null
            // is returned, so the caller can skip them.
            if (device is null || !device.DeviceInformation.Pairing.IsPaired ||
                device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                service.Dispose();
                device?.Dispose();
                return null;
            }

            PauseGate.ThrowIfDisallowed();
            var parentInfo = await DeviceInformation
                .CreateFromIdAsync(device.DeviceId, HardwareIdProperties)
                .AsTask(operationCts.Token);
            operationCts.Token.ThrowIfCancellationRequested();

            string actualDeviceBluetoothAddressString = device.BluetoothAddress.ToString(StringTable.AddressHexFormat());
            // The hex address string is cut into six two-character pieces, which only fits a
            // 48-bit address, so zero or larger values give null instead.
            string? deviceAddress = device.BluetoothAddress > 0 &&
                                    device.BluetoothAddress <= 0xFFFF_FFFF_FFFFUL
                ? StringTable.AddressPrefix() + string.Join(StringTable.AddressSeparator(), Enumerable.Range(0, 6).Select(i =>
                    actualDeviceBluetoothAddressString
                        .Substring(i * 2, 2)))
                : null;

            var stableId = DeviceIdentity.GetStableDeviceId(parentInfo);
            var interfaceStableId = DeviceIdentity.GetStableDeviceId(deviceInfo);

            // The parent's stable id is preferred, then the interface's, then the formatted
            // address; if all are null the throw lands in the catch below, which releases the
            // service.
            var identifier = stableId ?? interfaceStableId ??
                             deviceAddress ??
                             throw new InvalidOperationException(
                                 StringTable.MissingDeviceIdentifierMessage());
            // Drops null or blank ids and case-insensitive duplicates; Distinct keeps first
            // occurrences, so the chosen identifier stays first.
            var aliases = new[]
                {
                    identifier, deviceAddress, deviceInfo.Id, device.DeviceId, parentInfo.Id, stableId, interfaceStableId
                }
                .Where(i => !string.IsNullOrWhiteSpace(i))
                .Select(i => i!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return new DeviceConnection(deviceInfo.Id, identifier, aliases, service);
        }
        catch
        {
            // No DeviceConnection owns the handles yet, so any failure, including the timeout,
            // releases them here before rethrowing.
            service.Device?.Dispose();
            service.Dispose();
            throw;
        }
    }
}

internal sealed class DeviceConnection : IDisposable
{
    private bool _disposed;
    public string InterfaceId { get; }
    public string DeviceId { get; }
    public string[] Aliases { get; }
    public string Name => string.IsNullOrWhiteSpace(Service.Device.Name) ? StringTable.DefaultDeviceName() : Service.Device.Name;
    public RfcommDeviceService Service { get; }
    public BoseSession? Session { get; set; }
    /// <summary>
    /// Reports false once disposed, even if the radio link is still up.
    /// </summary>
    public bool IsConnected => !_disposed && Service.Device.ConnectionStatus == BluetoothConnectionStatus.Connected;

    public DeviceConnection(string interfaceId, string id, string[] aliases, RfcommDeviceService service)
    {
        InterfaceId = interfaceId;
        DeviceId = id;
        Aliases = aliases;
        Service = service;
    }

    public void ClearSession()
    {
        Session?.Dispose();
        Session = null;
    }

    /// <summary>
    /// The device is read through Service, so it is captured before the service is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        ClearSession();
        var device = Service.Device;
        Service.Dispose();
        device?.Dispose();
    }
}
