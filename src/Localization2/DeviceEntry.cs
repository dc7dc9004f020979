/*
 * Tracks one receiver instance against a battery provider context. It registers the instance as a
 * candidate, confirms it with a level, reports it disconnected, and prunes entries whose instance
 * is gone. Verified becomes true only through Confirm, and it decides whether Disconnect reports
 * anything.
 */
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;

namespace Localization2;

/// <summary>
/// Per-instance bookkeeping about one 2.4G receiver's Input/Output collections and bound candidate.
/// </summary>
internal sealed class DeviceEntry
{
    private string physicalKey;
    private readonly string id;
    private bool verified;
    private string? inputPath;
    private string? outputPath;

    public DeviceEntry(string physicalKey, string id)
    {
        this.physicalKey = physicalKey;
        this.id = id;
    }

    public string Id => id;

    public bool Verified
    {
        get => verified;
        private set => verified = value;
    }

    public string? InputPath
    {
        get => inputPath;
        set => inputPath = value;
    }

    public string? OutputPath
    {
        get => outputPath;
        set => outputPath = value;
    }

    public bool NeedsUpdate(IBatteryProviderContext ctx, int? remoteId)
    {
        // True only when a level is given and the context refuses it; for example, remoteId 80
        // with TryUpdateLevel returning false gives true. A null level never asks for an update.
        return remoteId.HasValue && !ctx.TryUpdateLevel(Id, remoteId.Value);
    }

    public void Register(IBatteryProviderContext ctx)
    {
        ctx.RegisterDevice(new DeviceRegistration
        {
            PluginId = StringTable.PluginId(), Source = DeviceSource.Acer, PhysicalKey = physicalKey, VendorId = 43174, ProductId = 13139, RouteKey = StringTable.ReceiverRouteKey(),
            RoleKey = StringTable.ReceiverRoleKey(), MatchType = MatchKind.ExactProvider, ModelKey = StringTable.ModelKey(), CandidateDisplayName = StringTable.ReceiverName(), CandidateDeviceId = Id
        });
    }

    public void Confirm(IBatteryProviderContext ctx, int remoteId)
    {
        // The registry update is applied before the upsert, and Verified is set only after both
        // calls return.
        ctx.ApplyRegistry(new BatteryUpdate { PluginId = StringTable.PluginId(), Source = DeviceSource.Acer, PhysicalKey = physicalKey, VendorId = 43174, ProductId = 13139, RouteKey = StringTable.ReceiverRouteKey(), RoleKey = StringTable.ReceiverRoleKey(), ModelKey = StringTable.ModelKey(), DisplayName = StringTable.ReceiverName(), ConfirmedDeviceId = Id });
        ctx.UpsertDevice(StringTable.ReceiverName(), Id, remoteId, StringTable.Confidence(), DeviceSource.Acer, false, false, false, false, false, null);
        Verified = true;
    }

    public void Disconnect(IBatteryProviderContext ctx)
    {
        // Paths are cleared for every entry, but only a verified entry is re-reported, with level
        // -1 and the second flag set to true.
        InputPath = OutputPath = null;
        if (Verified)
        {
            ctx.UpsertDevice(StringTable.ReceiverName(), Id, -1, StringTable.Confidence(), DeviceSource.Acer,
                false, true, false, false, false, null);
        }
    }

    public static void RemoveStale(Dictionary<string, DeviceEntry> receivers, IReadOnlySet<string> connectedInstances, IBatteryProviderContext ctx)
    {
        // ToList copies the stale keys first so entries can be removed from the dictionary inside
        // the loop. Each stale entry's Id is also removed from the context.
        foreach (var instance in receivers.Keys.Where(k => !connectedInstances.Contains(k)).ToList())
        {
            ctx.RemoveDevice(receivers[instance].Id);
            receivers.Remove(instance);
        }
    }
}
