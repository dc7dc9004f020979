/*
 * Tracks one controller connection for the provider context. It holds the product id, its
 * ControllerModel and a device id, and turns them into registrations and level updates.
 * RegisterAndMatch runs on every scan pass and may swap in an id the context resolves, but only
 * until the first ReportBattery.
 */
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;

namespace App.Aula;

internal sealed class BatteryDevice2
{
    private ushort productId;

    private ControllerModel controllerModel;

    private readonly string physicalKey;

    /// <summary>
    /// Starts as a key built from the product id and physical key, and is replaced by the context's
    /// resolved id when the names match.
    /// </summary>
    private string deviceId;

    private bool hasReported;

    private bool isMatched;

    public string Physical => physicalKey;

    public string Id
    {
        get
        {
            return deviceId;
        }
        private set
        {
            deviceId = value;
        }
    }

    /// <summary>
    /// Route and Role share the formatted product id and differ only in their leading string. Route
    /// serves as both RouteKey and ModelKey.
    /// </summary>
    private string Route => $"{StringTable.BlT()}{productId.ToString(StringTable.hW())}";

    private string Role => $"{StringTable.Blt()}{productId.ToString(StringTable.hW())}";

    private DeviceRegistration CreateRegistration()
    {
        return new DeviceRegistration
        {
            PluginId = StringTable.aeQ(),
            Source = DeviceSource.Betop,
            PhysicalKey = Physical,
            VendorId = 8380,
            ProductId = productId,
            RouteKey = Route,
            ModelKey = Route,
            RoleKey = Role,
            MatchType = MatchKind.A,
            CandidateDeviceId = Id,
            CandidateDisplayName = controllerModel.Name
        };
    }

    public void RegisterAndMatch(IBatteryProviderContext context)
    {
        context.RegisterDevice(CreateRegistration());
        // Resolution is tried only before the first report, so the id published by ReportBattery
        // stays fixed afterwards. A resolved name that differs from the model name keeps the
        // candidate id.
        if (!hasReported && context.TryResolveDevice(StringTable.aeQ(), Physical, Role, out string resolvedId, out string resolvedName) && resolvedName == controllerModel.Name)
        {
            Id = resolvedId;
            isMatched = true;
            // Registers a second time so the registration carries the resolved id as
            // CandidateDeviceId.
            context.RegisterDevice(CreateRegistration());
        }
    }

    public void ReportBattery(IBatteryProviderContext context, int level)
    {
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = StringTable.aeQ(),
            Source = DeviceSource.Betop,
            PhysicalKey = Physical,
            VendorId = 8380,
            ProductId = productId,
            RouteKey = Route,
            RoleKey = Role,
            ModelKey = Route,
            DisplayName = controllerModel.Name,
            ConfirmedDeviceId = Id
        });
        context.UpsertDevice(controllerModel.Name, Id, level, StringTable.Qz(), DeviceSource.Betop, false, false, false, false, false, null);
        hasReported = true;
    }

    public void ReportUnavailable(IBatteryProviderContext context)
    {
        // A device that was never reported or matched gets no unavailable entry, so a failed first
        // read adds nothing.
        if (hasReported || isMatched)
        {
            context.UpsertDevice(controllerModel.Name, Id, -1, StringTable.Qz(), DeviceSource.Betop, false, true, false, false, false, null);
        }
    }

    public BatteryDevice2(string physical, ushort pid, ControllerModel model)
    {
        productId = pid;
        controllerModel = model;
        physicalKey = physical;
        deviceId = $"{StringTable.BlT()}{productId.ToString(StringTable.hW())}{StringTable.VO()}{physical}";
    }
}
