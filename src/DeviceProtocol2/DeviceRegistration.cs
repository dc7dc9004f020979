using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using HidBatteryProviders;
using Protocol;

namespace DeviceProtocol2;

internal static class DeviceRegistration {
    public static void ReportDevice(IBatteryProviderContext context, string physicalKey, string candidateDeviceId) {
        context.RegisterDevice(new global::BatteryProtocol.DeviceRegistration {
            PluginId = global::Localization.StringTable.aEw(),
            Source = DeviceSource.Pmo,
            PhysicalKey = physicalKey,
            VendorId = 14000,
            ProductId = 12290,
            RouteKey = global::Localization.StringTable.atl(),
            RoleKey = global::Localization.StringTable.PZ(),
            MatchType = MatchKind.a,
            CandidateDeviceId = candidateDeviceId,
            CandidateDisplayName = global::Localization.StringTable.Uz(),
            AllowVidPidFallback = false
        });
    }

    /// <summary>
    /// Returns true straight away if a matching record already exists. In that case the status is
    /// never updated.
    /// </summary>
    public static bool TryResolveDevice(IBatteryProviderContext context, string physicalKey, string? previousPmoId = null, bool updateStatus = false) {
        if (HidBatteryProvider4.HasAccountedRelation(context, physicalKey)) {
            return true;
        }
        if (!ModelResolver.TryResolveModel(context, physicalKey, out string deviceId, out DeviceModel3 model)) {
            return false;
        }
        // The status is updated only when asked for and a previous id is given, and only after the
        // model resolves.
        if (updateStatus && previousPmoId != null) {
            context.UpdateDeviceStatus(previousPmoId, deviceId, DeviceSource.Evoworks, model.DeviceName);
        }
        return true;
    }
}
