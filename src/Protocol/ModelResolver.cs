/*
 * Maps a physical key to a known model by asking the host for the registered device name and
 * matching it exactly.
 */
using EasyBluetooth.Services.Providers;

namespace Protocol;

internal static class ModelResolver
{
    public static bool TryResolve(IBatteryProviderContext host, string physicalKey)
    {
        return TryResolveModel(host, physicalKey, out _, out _);
    }

    public static bool TryResolveModel(IBatteryProviderContext host, string physicalKey, out string id, out DeviceModel3? model)
    {
        model = null;
        if (host.TryResolveDevice(BatteryPlugin.PluginId, physicalKey, BatteryPlugin.RoleKey, out id, out var deviceName))
        {
            // Returns false when the resolved name matches no known model, though id still holds
            // the host's value.
            return (model = KnownDevices.FindByDeviceName(deviceName)) is not null;
        }

        return false;
    }
}
