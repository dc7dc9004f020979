/*
 * Carries one scan outcome as a status, device list and error text. Found keeps the devices with
 * an empty error; Failed and Rejected pair an empty device array with the error.
 */
using System;
using System.Collections.Generic;

namespace Protocol;

internal readonly record struct DiscoveryResult(ProfileKind Status, IReadOnlyList<DeviceInfo> Devices, string Error)
{
    public static DiscoveryResult Found(IReadOnlyList<DeviceInfo> devices)
    {
        return new DiscoveryResult(ProfileKind.Default, devices, string.Empty);
    }

    /// <summary>
    /// DeviceScanner uses Failed for exceptions and timeouts, and Rejected when a response arrives
    /// but is refused.
    /// </summary>
    public static DiscoveryResult Failed(string error)
    {
        return new DiscoveryResult(ProfileKind.Basic, Array.Empty<DeviceInfo>(), error);
    }

    public static DiscoveryResult Rejected(string error)
    {
        return new DiscoveryResult(ProfileKind.Extended, Array.Empty<DeviceInfo>(), error);
    }
}
