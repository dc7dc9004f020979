/*
 * Wraps UpsertDevice on the provider context, always passing -1, the given state (CONNECTED by
 * default) and null last.
 */
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;

namespace Core;

internal static class BatteryStatusPublisher
{
#region Public and internal API
    public static void PublishBatteryUpdate(IBatteryProviderContext context, string id, string address, DeviceSource source, string state = "CONNECTED", bool exception = false)
    {
        context.UpsertDevice(id, address, -1, state, source, exception, false, false, false, false, null);
    }

    /// <summary>
    /// Same call, but the exception flag is fixed false and the flag after it is true.
    /// </summary>
    public static void PublishBatteryUpdateFlagged(IBatteryProviderContext context, string id, string address, DeviceSource source, string state = "CONNECTED")
    {
        context.UpsertDevice(id, address, -1, state, source, false, true, false, false, false, null);
    }
#endregion
}
