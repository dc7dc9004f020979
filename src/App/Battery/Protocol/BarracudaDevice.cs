/*
 * Tracks one physical device in the battery provider context, keyed by PhysicalKey. Register
 * announces the device, and until Confirm has run it may adopt an id that the context already
 * resolves for this key. Confirm publishes a registry update and a battery level and then sets
 * Verified, which stops Register from changing the id. Unregister clears both paths and, only for
 * a verified device, pushes a -1 level with a different flag set.
 */
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;

namespace App.Battery.Protocol;

internal sealed class BarracudaDevice
{
    public BarracudaDevice(string physicalKey)
    {
        PhysicalKey = physicalKey;
        // The starting id is a StringTable prefix plus the physical key, and Register may replace
        // it.
        Id = StringTable.arc() + PhysicalKey;
    }

    public string Id { get; private set; }

    public bool Verified { get; private set; }

    public string? InputPath { get; set; }

    public string? OutputPath { get; set; }

    public string PhysicalKey { get; }

    public void Register(IBatteryProviderContext context)
    {
        var registration = new DeviceRegistration
        {
            PluginId = StringTable.aEr(),
            Source = DeviceSource.Razer,
            PhysicalKey = PhysicalKey,
            VendorId = BarracudaConstants.VendorId,
            ProductId = BarracudaConstants.ProductId,
            RouteKey = StringTable.arD(),
            RoleKey = StringTable.PZ(),
            MatchType = MatchKind.A,
            ModelKey = StringTable.ard(),
            CandidateDisplayName = StringTable.aMA(),
            CandidateDeviceId = Id
        };

        // The device is registered first without a candidate id or model key. After the lookup it
        // is registered again with the final id.
        context.RegisterDevice(registration with { CandidateDeviceId = null, ModelKey = null });

        // A resolved id is adopted only while unverified, and only if it is non-blank and differs
        // from the current one.
        if (!Verified
            && context.TryResolveDevice(StringTable.aEr(), PhysicalKey, StringTable.PZ(), out var deviceId, out _)
            && !string.IsNullOrWhiteSpace(deviceId)
            && deviceId != Id)
        {
            Id = deviceId;
        }

        context.RegisterDevice(registration with { CandidateDeviceId = Id });
    }

    public void Confirm(IBatteryProviderContext context, int batteryLevel)
    {
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = StringTable.aEr(),
            Source = DeviceSource.Razer,
            PhysicalKey = PhysicalKey,
            VendorId = BarracudaConstants.VendorId,
            ProductId = BarracudaConstants.ProductId,
            RouteKey = StringTable.arD(),
            RoleKey = StringTable.PZ(),
            ModelKey = StringTable.ard(),
            DisplayName = StringTable.aMA(),
            ConfirmedDeviceId = Id
        });

        context.UpsertDevice(
            StringTable.aMA(),
            Id,
            batteryLevel,
            StringTable.Qz(),
            DeviceSource.Razer,
            false,
            false,
            false,
            false,
            false,
            null);

        // Set only after both context calls return, so a throw in either leaves the device
        // unverified and its id still replaceable.
        Verified = true;
    }

    public void Unregister(IBatteryProviderContext context)
    {
        // Paths are cleared for every device, but only verified ones get the -1 update below.
        InputPath = OutputPath = null;

        if (Verified)
        {
            context.UpsertDevice(
                StringTable.aMA(),
                Id,
                -1,
                StringTable.Qz(),
                DeviceSource.Razer,
                false,
                true,
                false,
                false,
                false,
                null);
        }
    }
}
