/*
 * Holds per-device state for one physical key: the confirmed model, the device ID, and whether a
 * battery reading has verified them. ApplyReading takes probe results and records any model
 * evidence through AssignModel. It re-registers through Refresh, then either upserts a battery
 * value or publishes a flagged update for an already known model. Refresh can also recover a model
 * from a resolved display name when nothing has been reported yet.
 */
using BatteryProtocol;
using Core;
using DeviceProfiles;
using StandardPlugins;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;

namespace App.Aula;

internal sealed class DeviceTracker(string physicalKey) {
    private readonly string key = physicalKey;
    /// <summary>
    /// The default ID joins the plugin ID and the physical key. AssignModel restores this form when
    /// the model changes.
    /// </summary>
    private string deviceId = $"{PluginMetadata.CurrentId}:{physicalKey}";
    public string PhysicalKey {
        get => key;
    }
    public string DeviceId {
        get => deviceId;
        private set => this.deviceId = value;
    }
    public DeviceModel2? Model { get; private set; }
    public bool Verified { get; private set; }
    private string? reportedModelKey;

    public void Refresh(IBatteryProviderContext context, bool includeCandidate = true) {
        // Without a candidate, only the route is registered. With one, ModelKey falls back to the
        // last reported key, which may be "unknown", while the candidate ID and name need a
        // confirmed Model.
        DeviceRegistration registration = new() {
            PluginId = PluginMetadata.CurrentId,
            Source = DeviceSource.Aula,
            PhysicalKey = PhysicalKey,
            VendorId = AulaProtocol.VendorId,
            ProductId = AulaProtocol.ProductId,
            RouteKey = PluginMetadata.RouteKey,
            RoleKey = PluginMetadata.RoleKey,
            MatchType = MatchKind.a,
            ModelKey = includeCandidate ? Model?.Key ?? reportedModelKey : null,
            CandidateDeviceId = includeCandidate && Model != null ? DeviceId : null,
            CandidateDisplayName = includeCandidate ? Model?.DisplayName : null,
        };
        context.RegisterDevice(registration);
        // This lookup runs only before any model is known or reported. A resolved name that
        // matches neither display name is ignored.
        if (Model == null && reportedModelKey == null && context.TryResolveDevice(PluginMetadata.CurrentId, PhysicalKey, PluginMetadata.RoleKey, out string? resolvedId, out string? resolvedName)) {
            DeviceModel2? resolvedModel = resolvedName == AulaProtocol.PrimaryKeyboard.DisplayName ? AulaProtocol.PrimaryKeyboard : resolvedName == AulaProtocol.SecondaryKeyboard.DisplayName ? AulaProtocol.SecondaryKeyboard : null;
            if (resolvedModel != null) {
                Model = resolvedModel;
                DeviceId = resolvedId!;
            }
        }
        if (includeCandidate && Model is not null) {
            CandidatePublisher.Bind(context, registration with {
                ModelKey = Model.Key, CandidateDeviceId = DeviceId, CandidateDisplayName = Model?.DisplayName
            }, null, null);
        }
    }
    public void AssignModel(IBatteryProviderContext context, DeviceModel2? model) {
        // "unknown" marks an unrecognized identity, so Refresh still has a model key and skips the
        // resolve lookup.
        reportedModelKey = model?.Key ?? "unknown";
        // A different model, or null, removes the old device entry, clears Verified and restores
        // the default ID.
        if (Model != null && model != Model) {
            context.RemoveDevice(DeviceId);
            Model = null;
            Verified = false;
            DeviceId = $"{PluginMetadata.CurrentId}:{PhysicalKey}";
        }
    }
    public void ApplyReading(IBatteryProviderContext context, BatteryReport2 reading) {
        if (reading.HasModelEvidence) {
            this.AssignModel(context, reading.Model);
        }
        Refresh(context, true);
        if (reading.Model != null) {
            // Model is confirmed only by a reading that also carries a percent. A model without
            // battery data only updates the reported key.
            if (reading.Percent.HasValue) {
                Model = reading.Model;
                Verified = true;
                context.ApplyRegistry(new BatteryUpdate {
                    PluginId = PluginMetadata.CurrentId,
                    Source = DeviceSource.Aula,
                    PhysicalKey = PhysicalKey,
                    VendorId = AulaProtocol.VendorId,
                    ProductId = AulaProtocol.ProductId,
                    RouteKey = PluginMetadata.RouteKey,
                    RoleKey = PluginMetadata.RoleKey,
                    ModelKey = Model.Key,
                    DisplayName = Model.DisplayName,
                    ConfirmedDeviceId = DeviceId,
                });
                // The earlier Refresh ran before Model was set, so this one binds the candidate
                // with the confirmed model and ID.
                this.Refresh(context, true);
                context.UpsertDevice(Model.DisplayName, DeviceId, reading.Percent.Value, PluginMetadata.StatusText,
                    DeviceSource.Aula, false, false, false, reading.Charging, false, null);
                return;
            }
        }
        // This reading has no percent, so a known model gets a flagged update instead of a value.
        if (Model != null) {
            this.Refresh(context, true);
            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, Model.DisplayName, DeviceId, DeviceSource.Aula, PluginMetadata.StatusText);
        }
    }
}
