/*
 * Describes one controller to a battery provider context under a session ID derived from its
 * physical key, with a route made from the plugin ID and that key. It can remove that ID, register
 * it as an exact-match candidate, confirm it, or upsert its current state.
 */
using System.Text.Json;
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;

namespace DeviceProfiles;

internal sealed class BatteryDevice
{
    private readonly string _physicalKey;

    public BatteryDevice(string physicalKey)
    {
        _physicalKey = physicalKey;
    }

    public string Id => LightingController.ToSessionKey(_physicalKey);

    private string Route => EmbeddedResource.PluginId + ":" + _physicalKey;

    public void PublishDeviceId(IBatteryProviderContext context)
    {
        // Removes the entry stored under the session ID from the context; nothing is registered
        // here.
        context.RemoveDevice(Id);
    }

    public void PublishCandidate(IBatteryProviderContext context)
    {
        // Registers the candidate by its session ID, with exact matching on the fixed vendor and
        // product IDs and the route.
        context.RegisterDevice(new DeviceRegistration
        {
            PluginId = EmbeddedResource.PluginId,
            Source = DeviceSource.Razer,
            PhysicalKey = _physicalKey,
            VendorId = 0x1532,
            ProductId = 0x00A4,
            RouteKey = Route,
            RoleKey = "controller",
            MatchType = MatchKind.Exact,
            ModelKey = RazerModels.ControllerModelKey,
            CandidateDeviceId = Id,
            CandidateDisplayName = RazerModels.ControllerModelName,
        });
    }

    public void PublishConfirmedDevice(IBatteryProviderContext context)
    {
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = EmbeddedResource.PluginId,
            Source = DeviceSource.Razer,
            PhysicalKey = _physicalKey,
            VendorId = 0x1532,
            ProductId = 0x00A4,
            RouteKey = Route,
            RoleKey = "controller",
            ModelKey = RazerModels.ControllerModelKey,
            DisplayName = RazerModels.ControllerModelName,
            ConfirmedDeviceId = Id,
        });
    }

    public void PublishDevice(
        IBatteryProviderContext context,
        int? percent = null,
        bool isDischarging = true,
        bool isConnected = false)
    {
        // A null percent is sent as -1, with the following flag set to true. The argument after
        // isConnected is true only when a percent is known and isDischarging is false: percent 80
        // with isDischarging false sends 80, false and true.
        context.UpsertDevice(
            RazerModels.ControllerModelName,
            Id,
            percent ?? -1,
            RazerModels.ChargingStatus,
            DeviceSource.Razer,
            percent == null,
            false,
            false,
            isConnected,
            percent.HasValue && !isDischarging,
            null);
    }
}
