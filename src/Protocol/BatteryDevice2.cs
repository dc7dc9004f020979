/*
 * Holds session state for one physical key and keeps the host's registry in step with it. Refresh
 * and ReportWithoutBattery resolve the key through ModelResolver to adopt the host's device id and
 * model. ApplyDiscovery records a matched model, registers and confirms the device, then rechecks
 * resolution to set Verified before publishing a battery value. CreateRegistration derives the
 * match type from Verified and Model, so the order in which these methods run decides how the
 * device is registered.
 */
using App.Interop;
using BatteryProtocol;
using EasyBluetooth.Services.Providers;

namespace Protocol;

/// <summary>EVOWORKS 单设备会话状态。</summary>
internal sealed class BatteryDevice2
{
    public BatteryDevice2(string physicalKey, string id)
    {
        PhysicalKey = physicalKey;
        Id = id;
    }

    public string Id { get; private set; }
    public bool Verified { get; private set; }
    public DeviceModel3? Model { get; private set; }
    public bool DiscoveryAttemptPending { get; set; }
    public DeviceModel3? DiscoveryAttemptModel { get; set; }
    public string PhysicalKey { get; }

    /// <summary>
    /// A failed lookup clears both Model and Verified, so registration falls back to
    /// physical-address matching. A successful lookup leaves Verified unchanged. The device is
    /// registered either way.
    /// </summary>
    public void Refresh(IBatteryProviderContext host)
    {
        if (ModelResolver.TryResolveModel(host, PhysicalKey, out var id, out var model))
        {
            Id = id;
            Model = model;
        }
        else
        {
            Model = null;
            Verified = false;
        }
        host.RegisterDevice(CreateRegistration());
    }

    private DeviceRegistration CreateRegistration()
    {
        // VerifiedIdentity is chosen only when Verified is set and a model is present; every other
        // state registers by physical address. VID/PID fallback is always off.
        return new DeviceRegistration
        {
            PluginId = BatteryPlugin.PluginId,
            Source = EasyBluetooth.Models.DeviceSource.Evoworks,
            PhysicalKey = PhysicalKey,
            VendorId = KnownDevices.VendorId,
            ProductId = KnownDevices.ProductId,
            RouteKey = BatteryPlugin.RouteKey,
            RoleKey = BatteryPlugin.RoleKey,
            MatchType = Verified && Model is not null ? MatchKind.VerifiedIdentity : MatchKind.PhysicalAddress,
            AllowVidPidFallback = false,
            ModelKey = Model?.ModelKey,
            CandidateDeviceId = Id,
            CandidateDisplayName = Model?.DeviceName,
        };
    }

    public void ApplyDiscovery(
        IBatteryProviderContext host,
        BatteryReading3 snapshot,
        DeviceModel3 model)
    {
        Model = model;
        // The registration is built from the model just assigned, with this session's own physical
        // key as its association member.
        host.RegisterDevice(CreateRegistration() with { AssociationMembers = [PhysicalKey] });
        host.ApplyRegistry(new BatteryUpdate
        {
            PluginId = BatteryPlugin.PluginId,
            Source = EasyBluetooth.Models.DeviceSource.Evoworks,
            PhysicalKey = PhysicalKey,
            VendorId = KnownDevices.VendorId,
            ProductId = KnownDevices.ProductId,
            RouteKey = BatteryPlugin.RouteKey,
            RoleKey = BatteryPlugin.RoleKey,
            ModelKey = model.ModelKey,
            DisplayName = model.DeviceName,
            ConfirmedDeviceId = Id,
        });
        // Verified is computed after the registry update, so it reflects whether the host now
        // resolves this key to a known device name. If it does not, nothing is upserted.
        Verified = ModelResolver.TryResolve(host, PhysicalKey);
        if (!Verified)
        {
            return;
        }

        // Percent is null unless the reading's mode and range are valid; in that case the device
        // is shown through ReportWithoutBattery with -1 instead.
        if (snapshot.Percent is { } percent)
        {
            host.UpsertDevice(
                model.DeviceName,
                Id,
                percent,
                BatteryPlugin.BatteryChannelId,
                EasyBluetooth.Models.DeviceSource.Evoworks,
                false,
                false,
                false,
                false,
                false,
                null);
            return;
        }

        ReportWithoutBattery(host);
    }

    /// <summary>
    /// 在没有电量读数时仍保持已确认的设备可见（电量记为 -1）。
    /// </summary>
    public void ReportWithoutBattery(IBatteryProviderContext host)
    {
        if (ModelResolver.TryResolveModel(host, PhysicalKey, out var id, out var model))
        {
            Id = id;
            Model = model;
            host.UpsertDevice(
                model.DeviceName,
                Id,
                -1,
                BatteryPlugin.BatteryChannelId,
                EasyBluetooth.Models.DeviceSource.Evoworks,
                false,
                true,
                false,
                false,
                false,
                null);
        }
    }

    public static void RemoveMissingDevices(
        Dictionary<string, BatteryDevice2> sessions,
        IReadOnlySet<string> activePhysicalKeys,
        IBatteryProviderContext host)
    {
        // The keys are copied with ToList because removing entries from the dictionary while
        // enumerating it would throw.
        foreach (var missingKey in sessions.Keys.Where(key => !activePhysicalKeys.Contains(key)).ToList())
        {
            // The host drops the device by the session's last known Id before the session is
            // forgotten.
            host.RemoveDevice(sessions[missingKey].Id);
            sessions.Remove(missingKey);
        }
    }
}
