/*
 * Reads a device's battery level and charge state with one short request to the feature whose
 * index sits under key 0x1000 in the device's feature map, returning null when the reply can't be
 * used.
 */
using System.Threading.Tasks;
using App.Devices;

namespace DeviceProtocol3;

public static class BatteryStatusReader
{
    public static async Task<BatteryReading2?> ReadBatteryStatusAsync(HidppDevice device)
    {
        var request = new byte[] { 0x10, device.DeviceIdx, device.FeatureMap[0x1000], 0x0A, 0, 0, 0 };
        var response = await device.Parent.SendAsync(device.Parent.DevShort, (AdvertisementPayload)request, 100, false, default, null);
        // Replies shorter than seven bytes, or with a first byte above 100, give null, so every
        // returned level is between 0 and 100.
        if (response.Length < 7 || response.GetByteAtOffset(0) > 100)
        {
            return null;
        }

        double level = response.GetByteAtOffset(0);
        // Codes 1, 2 and 4 all map to Charging; any code above 4 maps to Unknown.
        var state = response.GetByteAtOffset(2) switch
        {
            0 => BatteryState.Discharging,
            1 or 2 => BatteryState.Charging,
            3 => BatteryState.Full,
            4 => BatteryState.Charging,
            _ => BatteryState.Unknown
        };
        return new BatteryReading2(level, state, -1, false);
    }
}
