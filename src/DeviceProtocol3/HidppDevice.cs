using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App.Devices;

namespace DeviceProtocol3;

/// <summary>
/// One HID++ 2.0 device behind a session: its device index (255 for a device on its own link),
/// the product id of its link, the model id its device information gave, the feature indexes it
/// reported and what is known of its name and identity.
/// </summary>
public sealed class HidppDevice
{
    private readonly BatteryReadingCache _cache = new();

    internal HidppDevice(ReceiverSession parent, byte deviceIdx, ushort linkProductId)
    {
        Parent = parent;
        DeviceIdx = deviceIdx;
        LinkProductId = linkProductId;
    }

    internal ReceiverSession Parent { get; }

    internal byte DeviceIdx { get; }

    internal ushort LinkProductId { get; }

    internal ushort ModelId { get; set; }

    /// <summary>The model id when the device gave one, else the product id of its link.</summary>
    internal ushort Pid => ModelId != 0 ? ModelId : LinkProductId;

    internal string? DeviceName { get; set; }

    internal string? Identifier { get; set; }

    /// <summary>Feature id to feature index, as the root feature answered.</summary>
    internal Dictionary<ushort, byte> FeatureMap { get; } = new();

    internal bool IsGpw5Ultra => LinkProductId == LogitechDevices.LogitechProductId;

    /// <summary>A device on its own link (index 255) rather than in a receiver slot.</summary>
    internal bool IsDirectConnect => DeviceIdx == byte.MaxValue;

    /// <summary>Capabilities byte of feature 0x1004, cached after the first read.</summary>
    internal byte? UnifiedBatteryCapabilities { get; set; }

    internal static bool IsReceiverPid(int pid) => pid == LogitechDevices.LogitechProductId;

    /// <summary>
    /// Asks the root feature (index 0, function 0) for the index of a feature; 0 means the device
    /// does not have it. A found index is kept in FeatureMap.
    /// </summary>
    internal async Task<byte> ResolveFeatureAsync(ushort featureId, CancellationToken cancellationToken)
    {
        if (FeatureMap.TryGetValue(featureId, out byte known))
        {
            return known;
        }
        byte[] request = [0x10, DeviceIdx, 0x00, 0x0A, (byte)(featureId >> 8), (byte)featureId, 0];
        AdvertisementPayload reply = await Parent.SendAsync(Parent.DevShort, request, 100, false, cancellationToken, null).ConfigureAwait(false);
        byte index = reply.Length >= 5 && reply[2] == 0 ? reply.GetByteAtOffset(0) : (byte)0;
        if (index != 0)
        {
            FeatureMap[featureId] = index;
        }
        return index;
    }

    /// <summary>
    /// Reads the battery through the first battery feature the device has: unified battery
    /// (0x1004), battery status (0x1000) or battery voltage (0x1001, function 0). Null when it has
    /// none or does not answer.
    /// </summary>
    internal async Task<BatteryReading2?> ReadBatteryAsync(CancellationToken cancellationToken)
    {
        if (await ResolveFeatureAsync(0x1004, cancellationToken).ConfigureAwait(false) != 0)
        {
            return await BatteryStatusService.ReadStatusAsync(this, cancellationToken).ConfigureAwait(false);
        }
        if (await ResolveFeatureAsync(0x1000, cancellationToken).ConfigureAwait(false) != 0)
        {
            return await BatteryStatusReader.ReadBatteryStatusAsync(this).ConfigureAwait(false);
        }
        byte voltageIndex = await ResolveFeatureAsync(0x1001, cancellationToken).ConfigureAwait(false);
        if (voltageIndex == 0)
        {
            return null;
        }
        AdvertisementPayload reply = await Parent.SendAsync(Parent.DevShort, new byte[] { 0x10, DeviceIdx, voltageIndex, 0x0A, 0, 0, 0 }, 100, false, cancellationToken, null).ConfigureAwait(false);
        return reply.Length >= 7 && reply[2] == voltageIndex
            ? ReadingCalculator.CalculateFromFrame(Pid, 4097, reply.GetBody(), _cache)
            : null;
    }
}
