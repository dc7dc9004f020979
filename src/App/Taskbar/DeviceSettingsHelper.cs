/*
 * Keeps the device selection consistent with the devices currently reported. CloneSettings
 * normalizes stored settings, and the other methods build on it or on its filtering. In All mode
 * every displayable device is shown; in Custom mode only the custom list is shown, in its own
 * order. MergeDiscovered and RefreshNames change settings in place and return whether anything
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace App.Taskbar;

public static class DeviceSettingsHelper
{
    public static DeviceSettings CloneSettings(DeviceSettings? settings)
    {
        // Any mode but Custom becomes All, and null lists stay null so an unset list differs from
        // an empty one. Custom entries with blank keys are dropped, and keys are trimmed and
        // de-duplicated case-insensitively with the first kept: " A", "a" and "" give one entry
        // "A".
        return new DeviceSettings
        {
            Mode = settings?.Mode == DeviceMode.Custom ? DeviceMode.Custom : DeviceMode.All,
            CustomDevices = settings?.CustomDevices?
                .Where(b => b != null && !string.IsNullOrWhiteSpace(b.DeviceKey))
                .DistinctBy(b => b.DeviceKey.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(b => new CustomDevice
                {
                    DeviceKey = b.DeviceKey.Trim(),
                    DisplayName = b.DisplayName ?? $"{StringTable.hx()}"
                })
                .ToList(),
            KnownDeviceKeys = settings?.KnownDeviceKeys?
                .Where(b => !string.IsNullOrWhiteSpace(b))
                .Select(b => b.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    public static IReadOnlyList<DeviceRecord> GetAvailableDevices(IEnumerable<DeviceRecord> devices, DeviceSettings? settings)
    {
        // Duplicate keys collapse to the first, so ToDictionary below cannot throw.
        var available = devices.Where(TaskbarLayout.IsDisplayable).Where(d => !string.IsNullOrWhiteSpace(d.Key))
            .DistinctBy(d => d.Key, StringComparer.OrdinalIgnoreCase).ToArray();
        if (settings?.Mode != DeviceMode.Custom) return available;

        var lookup = available.ToDictionary(r => r.Key, StringComparer.OrdinalIgnoreCase);
        // Custom entries whose device is not currently available are skipped.
        return CloneSettings(settings).CustomDevices?.Where(f => lookup.ContainsKey(f.DeviceKey)).Select(f => lookup[f.DeviceKey]).ToArray() ?? Array.Empty<DeviceRecord>();
    }

    public static DeviceSettings ApplyMode(DeviceSettings? settings, DeviceMode mode, IEnumerable<DeviceRecord> devices)
    {
        var result = CloneSettings(settings);
        // Entering Custom with no list seeds it with every available device, all marked known; an
        // existing list, even an empty one, is kept.
        if (mode == DeviceMode.Custom && result.CustomDevices == null)
        {
            result.CustomDevices = GetAvailableDevices(devices, null).Select(e => new CustomDevice { DeviceKey = e.Key, DisplayName = e.Name }).ToList();
            result.KnownDeviceKeys = result.CustomDevices.Select(e => e.DeviceKey).ToList();
        }

        result.Mode = mode;
        return result;
    }

    public static bool MergeDiscovered(DeviceSettings settings, IEnumerable<DeviceRecord> devices)
    {
        if (settings.CustomDevices == null) return false;
        var discovered = GetAvailableDevices(devices, null);
        // On the first run, current devices are recorded as known without being added to the
        // custom list.
        if (settings.KnownDeviceKeys == null)
        {
            if (discovered.Count == 0) return false;
            settings.KnownDeviceKeys = settings.CustomDevices.Select(d => d.DeviceKey)
                .Concat(discovered.Select(d => d.Key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return true;
        }

        var known = settings.KnownDeviceKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var device in discovered)
        {
            // Only unseen keys are appended to both lists: with known {A} and discovered A and B,
            // B is added and the method returns true.
            if (!known.Add(device.Key)) continue;
            settings.KnownDeviceKeys.Add(device.Key);
            settings.CustomDevices.Add(new CustomDevice { DeviceKey = device.Key, DisplayName = device.Name });
            changed = true;
        }

        return changed;
    }

    public static string DescribeMode(DeviceSettings settings)
    {
        // There are three outcomes: Custom with entries, Custom with no entries or a null list,
        // and All.
        return settings.Mode == DeviceMode.Custom && settings.CustomDevices?.Count > 0
            ? $"{StringTable.yG()}"
            : settings.Mode == DeviceMode.Custom ? $"{StringTable.yg()}" : $"{StringTable.yH()}";
    }

    public static bool RefreshNames(DeviceSettings settings, IEnumerable<DeviceRecord> devices)
    {
        // Names come from every non-placeholder device, even undisplayable ones.
        var names = devices.Where(d => !d.Placeholder && !string.IsNullOrWhiteSpace(d.Key)).DistinctBy(d => d.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(d => d.Key, d => d.Name, StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var device in settings.CustomDevices ?? new List<CustomDevice>())
        {
            if (!names.TryGetValue(device.DeviceKey, out var name) || device.DisplayName == name) continue;
            device.DisplayName = name;
            changed = true;
        }

        return changed;
    }
}
