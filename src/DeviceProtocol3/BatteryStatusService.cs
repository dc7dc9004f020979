/*
 * Reads battery status through the feature indexed under key 0x1004, first settling which report
 * formats the device supports. ReadStatusAsync takes the capability byte as 2 for Gpw5Ultra
 * devices, otherwise uses the value cached on the device or queries it and caches it on success.
 * It then sends a status request and passes the reply body and capabilities to
 * ParseUnifiedBatteryStatus. That parser prefers an exact percentage and falls back to coarse
 * level flags, returning null when neither fits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Devices;

namespace DeviceProtocol3;

public static class BatteryStatusService
{
    public static async Task<BatteryReading2?> ReadStatusAsync(HidppDevice device)
    {
        // Passes CancellationToken.None, so this overload can't be cancelled.
        return await ReadStatusAsync(device, CancellationToken.None);
    }

    internal static async Task<BatteryReading2?> ReadStatusAsync(HidppDevice device, CancellationToken cancellationToken)
    {
        var featureIndex = device.FeatureMap[0x1004];
        byte? capabilities = device.IsGpw5Ultra ? (byte)2 : device.UnifiedBatteryCapabilities;
        if (!capabilities.HasValue)
        {
            var capabilitiesRequest = new byte[] { 0x10, device.DeviceIdx, featureIndex, 0x0A, 0, 0, 0 };
            var capabilitiesResponse = await device.Parent.SendAsync(
                device.Parent.DevShort,
                (AdvertisementPayload)capabilitiesRequest,
                100,
                false,
                cancellationToken,
                reply => reply.Length >= 6 && reply[1] == device.DeviceIdx);
            // Capabilities are stored only for a reply of six or more bytes whose first byte has a
            // zero high nibble; otherwise they stay null and the next call queries again.
            if (capabilitiesResponse.Length >= 6 && (capabilitiesResponse.GetByteAtOffset(0) & 0xF0) == 0)
            {
                device.UnifiedBatteryCapabilities = capabilities = capabilitiesResponse.GetByteAtOffset(1);
            }
        }

        var statusRequest = new byte[] { 0x10, device.DeviceIdx, featureIndex, 0x1A, 0, 0, 0 };
        // Gpw5Ultra devices get 3000 ms and a LogitechDevices.IsValidResponse check; others get
        // 100 ms and accept any reply of seven or more bytes whose second byte is the device
        // index.
        var statusResponse = await device.Parent.SendAsync(
            device.Parent.DevShort,
            (AdvertisementPayload)statusRequest,
            device.IsGpw5Ultra ? 3000 : 100,
            false,
            cancellationToken,
            reply => !device.IsGpw5Ultra
                ? reply.Length >= 7 && reply[1] == device.DeviceIdx
                : LogitechDevices.IsValidResponse(reply, device.DeviceIdx, featureIndex, 0x0A));
        return ParseUnifiedBatteryStatus(statusResponse.GetBody(), capabilities);
    }

    internal static BatteryReading2? ParseUnifiedBatteryStatus(ReadOnlySpan<byte> data, byte? capabilities)
    {
        if (data.Length < 3)
        {
            return null;
        }

        var state = data[2] switch
        {
            0 => BatteryState.Discharging,
            1 or 2 => BatteryState.Charging,
            3 => BatteryState.Full,
            _ => BatteryState.Unknown
        };

        // A null capability makes the bit test false. Example: capabilities 3 with data[0] = 55
        // gives 55%; capabilities 1 skips to the level flags; unknown capabilities use data[0]
        // only when it is non-zero.
        bool hasPercentage = (capabilities & 2) == 2 || !capabilities.HasValue && data[0] != 0;
        if (hasPercentage && data[0] <= 100)
        {
            return new BatteryReading2(data[0], state, -1, false);
        }

        // Only the single flags 1, 2, 4 and 8 map to 5, 20, 50 and 90; zero or combined flags give
        // -1, and the method returns null.
        int approximateLevel = data[1] switch
        {
            1 => 5,
            2 => 20,
            4 => 50,
            8 => 90,
            _ => -1
        };
        if (approximateLevel >= 0)
        {
            // This path is the only one that passes true as the reading's fourth argument.
            return new BatteryReading2(approximateLevel, state, -1, true);
        }

        return null;
    }
}
