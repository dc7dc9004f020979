using Core;

namespace EasyBluetooth.Models;

public partial class DeviceModel
{
    /// <summary>
    /// Reloads the stored last-known levels (main level and the three parts) from
    /// <see cref="LastKnownBatteryService"/>; with the feature off they are cleared, so no
    /// historical level shows.
    /// </summary>
    public void RefreshLastKnownBattery()
    {
        LevelCache.LevelSample? main = null, left = null, right = null, @case = null;
        if (LastKnownBatteryService.Enabled)
        {
            // Samples are written under the device id; the config key is the fallback for rows
            // created without one.
            var key = !string.IsNullOrWhiteSpace(DeviceId) ? DeviceId : UserConfigKey;
            if (!string.IsNullOrWhiteSpace(key))
            {
                main = LastKnownBatteryService.Read(Source, key);
                left = LastKnownBatteryService.Read(Source, key + "#battery-part:Left");
                right = LastKnownBatteryService.Read(Source, key + "#battery-part:Right");
                @case = LastKnownBatteryService.Read(Source, key + "#battery-part:Case");
            }
        }

        LastKnownBatterySampleTime = main?.SampleTime ?? default;
        LastKnownBatteryLevel = main?.Level ?? -1;
        LastKnownAirPodsLeftBattery = left?.Level ?? -1;
        LastKnownAirPodsRightBattery = right?.Level ?? -1;
        LastKnownAirPodsCaseBattery = @case?.Level ?? -1;
    }
}
