/*
 * Chooses which device the tray shows, what battery value to display, and the reason for that
 * choice. Null and placeholder candidates are removed first. The remaining steps are tried in
 * order: the fixed device in fixed mode, then the first readable priority key in priority mode,
 * then the readable device with the lowest battery. If none of these applies, an unknown result is
 * returned. The Matches, IsLiveReadable and DistinctKeys helpers supply the key matching,
 * readability test and key cleanup for those steps.
 */
using EasyBluetooth.Models;

namespace App.Taskbar;

public static class TraySelector
{
    public static TraySelectionResult SelectTrayDevice(
        IEnumerable<TraySelectionCandidate>? candidates,
        TrayDisplayMode mode,
        string? fixedDeviceKey,
        IEnumerable<string>? priorityDeviceKeys)
    {
        var values = candidates?.Where(candidate => candidate is not null && !candidate.IsPlaceholder).ToList()
            ?? [];
        // No usable candidates yields NoDevices with -1, kept apart from the -2 that marks an
        // unknown or restricted battery.
        if (values.Count == 0)
        {
            return new TraySelectionResult
            {
                Reason = TraySelectionReason.NoDevices,
                BatteryValue = -1
            };
        }

        // A matched fixed device is returned even if hidden, disconnected or unreadable, with -2
        // when its level is unusable. An unmatched key falls straight through to the
        // lowest-battery fallback.
        if (mode == TrayDisplayMode.FixedDevice && !string.IsNullOrWhiteSpace(fixedDeviceKey))
        {
            var fixedDevice = values.FirstOrDefault(candidate => Matches(candidate, fixedDeviceKey));
            if (fixedDevice is not null)
            {
                return new TraySelectionResult
                {
                    Device = fixedDevice,
                    BatteryValue = fixedDevice.IsBatteryRestricted || fixedDevice.BatteryLevel < 0 ? -2 : Math.Clamp(fixedDevice.BatteryLevel, 0, 100),
                    Reason = TraySelectionReason.FixedDevice
                };
            }
        }

        if (mode == TrayDisplayMode.PriorityOrder)
        {
            foreach (var key in DistinctKeys(priorityDeviceKeys))
            {
                var candidate = values.FirstOrDefault(value => Matches(value, key));
                // An unmatched or unreadable key is skipped, so a later key in the list can still
                // win.
                if (!IsLiveReadable(candidate))
                {
                    continue;
                }

                return new TraySelectionResult
                {
                    Device = candidate!,
                    BatteryValue = Math.Clamp(candidate!.BatteryLevel, 0, 100),
                    Reason = TraySelectionReason.PriorityDevice
                };
            }
        }

        // Ties on level put non-historical devices first, since false sorts before true: at 20%
        // each, a connected device beats a historical one.
        var fallback = values
            .Where(IsLiveReadable)
            .OrderBy(candidate => candidate.BatteryLevel)
            .ThenBy(candidate => candidate.IsHistorical)
            .FirstOrDefault();

        if (fallback is not null)
        {
            return new TraySelectionResult
            {
                Device = fallback,
                BatteryValue = Math.Clamp(fallback.BatteryLevel, 0, 100),
                Reason = TraySelectionReason.LowestBattery
            };
        }

        // Reached when devices exist but none has a readable battery.
        return new TraySelectionResult
        {
            Reason = TraySelectionReason.UnknownBattery,
            BatteryValue = -2
        };
    }

    /// <summary>
    /// Historical devices count as readable while disconnected; a negative level means the battery
    /// is unknown.
    /// </summary>
    private static bool IsLiveReadable(TraySelectionCandidate? candidate)
    {
        return candidate is not null &&
               (candidate.IsConnected || candidate.IsHistorical) &&
               !candidate.IsHidden &&
               !candidate.IsPlaceholder &&
               !candidate.IsBatteryRestricted &&
               candidate.BatteryLevel >= 0;
    }

    /// <summary>
    /// Compares both keys case-insensitively; a blank key never matches.
    /// </summary>
    private static bool Matches(TraySelectionCandidate candidate, string key)
    {
        return !string.IsNullOrWhiteSpace(key) &&
               (string.Equals(candidate.DeviceKey, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate.AlternateKey, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims keys, drops blanks and removes case-insensitive duplicates while keeping the first
    /// occurrence, so priority order is preserved.
    /// </summary>
    private static IEnumerable<string> DistinctKeys(IEnumerable<string>? keys)
    {
        return keys?
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Select(key => key.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
               ?? [];
    }
}
