using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Protocol;

namespace Devices;

/// <summary>
/// The FCS service path: the service's device list over its pipe (DeviceScanner) merged by
/// DeviceRegistry with the controllers read over HID.
/// </summary>
public sealed partial class FlydigiBatteryProvider
{
    private readonly DeviceScanner _service = new();
    private readonly DeviceRegistry _registry = new();

    partial void PollService(IBatteryProviderContext context, int? userIndex, IReadOnlyList<DeviceStatus> hidDevices, ISet<string> matched, CancellationToken cancellationToken)
    {
        DiscoveryResult pulse = _service.ScanAsync(cancellationToken).GetAwaiter().GetResult();
        _registry.Apply(pulse, pulse.Status == default, ReadXInputIds(), context, userIndex, Name, matched, hidDevices);
    }

    partial void ResolveServiceId(DeviceIdentity2 identity, IBatteryProviderContext context, ref string? deviceId)
        => deviceId = _registry.ResolveDeviceId(identity, context);

    /// <summary>
    /// The NonRoamableIds of the XInput controllers present: a legacy FCS session shows its
    /// controller as one of them, which the Xbox provider lists under GetXboxIdPrefix().
    /// </summary>
    private static IReadOnlyList<string> ReadXInputIds()
    {
        try
        {
            return Windows.Gaming.Input.RawGameController.RawGameControllers
                .Select(controller => controller.NonRoamableId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.Debug($"Flydigi XInput list unavailable: {ex.Message}");
            return Array.Empty<string>();
        }
    }
}
