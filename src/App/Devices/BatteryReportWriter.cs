/*
 * Turns one battery reading into a context update under the Jbl source and tells the caller
 * whether a real level was stored.
 */
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;

namespace App.Devices;

internal static class BatteryReportWriter
{
    internal static bool SendBatteryLevel(IBatteryProviderContext context, string deviceName, string deviceId, int productId, int level, bool isCharging)
    {
        // Product 0x2127 reporting 0 is not stored as 0%: it goes out as a flagged normal-state
        // update and the method returns false.
        if (productId == 0x2127 && level == 0)
        {
            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, deviceName, deviceId, DeviceSource.Jbl, StringTable.StateNormal());
            return false;
        }

        context.UpsertDevice(deviceName, deviceId, level,
            isCharging ? StringTable.StateCharging() : StringTable.StateNormal(),
            DeviceSource.Jbl, false, false, false, isCharging, false, null);
        return true;
    }
}
