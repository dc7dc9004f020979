/*
 * Reports a mismatch when the plugin id differs from the table's id (case ignored) or the device
 * key lacks a known model prefix.
 */
using System;
using Localization;

namespace Devices;

internal static class DeviceMatcher
{
    internal static bool IsMismatchedDevice(string pluginId, string deviceKey)
    {
        return !pluginId.Equals(StringTable.PluginId(), StringComparison.OrdinalIgnoreCase) || !DeviceModels2.HasKeyPrefix(deviceKey);
    }
}
