/*
 * Tracks one Weikav receiver, identified by a physical key, and keeps its registration in the
 * battery provider context in step with what has been confirmed. RegisterDevice announces the
 * device with model, name and id left empty until Verified is true, unless an already resolved
 * device with the Weikav display name lets it adopt that id. MarkVerified registers the confirmed
 * identity, applies the registry update and upserts the battery reading, and only then sets
 * Verified. ResetDevice and RemoveStaleDevices handle devices that lose their paths or disappear
 * from a scan.
 */
using BatteryProtocol;
using Core;
using EasyBluetooth.Services.Providers;
using Localization;

namespace DeviceProtocol;

internal sealed class WeikavDevice
{
    public WeikavDevice(string physicalKey, string id)
        => (PhysicalKey, Id) = (physicalKey, id);

    private string PhysicalKey { get; }
    public string Id { get; private set; }
    public bool Verified { get; private set; }
    public string? InputPath { get; set; }
    public string? OutputPath { get; set; }

    /// <summary>
    /// True only when a previous level is known and the context refuses to update it for Id; with
    /// no previous level it returns false without calling the context.
    /// </summary>
    public bool IsBatteryUnreported(IBatteryProviderContext context, int? previousBattery)
        => previousBattery.HasValue && !context.TryUpdateLevel(Id, previousBattery.Value);

    public void RegisterDevice(IBatteryProviderContext context)
    {
        var candidate = new DeviceRegistration
        {
            PluginId = StringTable.WeikavPluginId(),
            Source = EasyBluetooth.Models.DeviceSource.Weikav,
            PhysicalKey = PhysicalKey,
            VendorId = WeikavProtocol.VendorId,
            ProductId = WeikavProtocol.ProductId,
            RouteKey = StringTable.WeikavRouteKey(),
            RoleKey = StringTable.WeikavRoleKey(),
            MatchType = MatchKind.ByPhysicalKey,
            ModelKey = Verified ? StringTable.WeikavModelKey() : null,
            CandidateDisplayName = Verified ? StringTable.WeikavDisplayName() : null,
            CandidateDeviceId = Verified ? Id : null
        };
        context.RegisterDevice(candidate);

        var migratedFromHid = false;
        // When unverified, an existing device resolved by plugin id, physical key and role whose
        // display name equals the Weikav display name supplies its id, so this device takes that
        // identity instead of the constructor's id.
        if (!Verified &&
            context.TryResolveDevice(
                StringTable.WeikavPluginId(),
                PhysicalKey,
                StringTable.WeikavRoleKey(),
                out var hidDeviceId,
                out var hidDisplayName) &&
            !string.IsNullOrWhiteSpace(hidDeviceId) &&
            hidDisplayName == StringTable.WeikavDisplayName())
        {
            Id = hidDeviceId;
            migratedFromHid = true;
        }

        if (Verified || migratedFromHid)
        {
            // The second registration copies the first and fills in id and display name, so a
            // verified or adopted device is registered again under its known identity.
            var preservedCandidate = candidate with
            {
                CandidateDeviceId = Id,
                CandidateDisplayName = StringTable.WeikavDisplayName()
            };
            context.RegisterDevice(preservedCandidate);
        }
    }

    public void MarkVerified(IBatteryProviderContext context, int battery, bool charging)
    {
        context.RegisterDevice(new DeviceRegistration
        {
            PluginId = StringTable.WeikavPluginId(),
            Source = EasyBluetooth.Models.DeviceSource.Weikav,
            PhysicalKey = PhysicalKey,
            VendorId = WeikavProtocol.VendorId,
            ProductId = WeikavProtocol.ProductId,
            RouteKey = StringTable.WeikavRouteKey(),
            RoleKey = StringTable.WeikavRoleKey(),
            MatchType = MatchKind.ByPhysicalKey,
            CandidateDeviceId = Id,
            CandidateDisplayName = StringTable.WeikavDisplayName()
        });
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = StringTable.WeikavPluginId(),
            Source = EasyBluetooth.Models.DeviceSource.Weikav,
            PhysicalKey = PhysicalKey,
            VendorId = WeikavProtocol.VendorId,
            ProductId = WeikavProtocol.ProductId,
            RouteKey = StringTable.WeikavRouteKey(),
            RoleKey = StringTable.WeikavRoleKey(),
            ModelKey = StringTable.WeikavModelKey(),
            DisplayName = StringTable.WeikavDisplayName(),
            ConfirmedDeviceId = Id
        });
        context.UpsertDevice(
            StringTable.WeikavDisplayName(),
            Id,
            battery,
            charging ? StringTable.ChargingStatus() : StringTable.NotChargingStatus(),
            EasyBluetooth.Models.DeviceSource.Weikav,
            false,
            false,
            false,
            charging,
            false,
            null);
        // Verified is set last, so an exception from any context call above leaves the device
        // unverified.
        Verified = true;
    }

    public void ResetDevice(IBatteryProviderContext context)
    {
        // Paths are cleared on every call, but the flagged not-charging update is published only
        // for a device that was verified.
        InputPath = OutputPath = null;
        if (Verified)
            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, StringTable.WeikavDisplayName(), Id,
                EasyBluetooth.Models.DeviceSource.Weikav, StringTable.NotChargingStatus());
    }

    public static void RemoveStaleDevices(Dictionary<string, WeikavDevice> connections, IReadOnlySet<string> seenPaths, IBatteryProviderContext context)
    {
        // Keys are copied with ToList first because removing from a Dictionary while enumerating
        // its keys would throw; each connection whose path was not seen is removed from the
        // context by Id and then from the dictionary.
        foreach (var path in connections.Keys.Where(path => !seenPaths.Contains(path)).ToList())
        {
            context.RemoveDevice(connections[path].Id);
            connections.Remove(path);
        }
    }
}
