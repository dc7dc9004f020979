/*
 * Keeps the per-physical-device entries in _devices consistent after each scan. After a successful
 * reading, ApplyIdentification records the product ID and maps it to a canonical PID. It then
 * rebuilds the device ID and may fold another verified entry with the same canonical PID into this
 * one. RemoveStaleDevices drops keys that were absent from the latest scan.
 * GroupPhysicalCandidates turns the HID interface list into one best-first candidate list per
 * physical key, and UpdateProductIds feeds the top candidate's PID into the entry before any
 * reading is tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EasyBluetooth.Services;
using HidSharp;
using UsbCapture;

namespace Battery.Plugins
{
    public sealed partial class GloriousBatteryProvider
    {
        /// <summary>
        /// Order matters here: the canonical PID must be set before UpdateDeviceId and
        /// AdoptVerifiedDeviceId read it. IsVerified is raised only afterwards, so this entry
        /// becomes a merge target for other keys only once a reading has succeeded.
        /// </summary>
        private void ApplyIdentification(string physicalKey, DeviceEntry device, BatteryReading reading)
        {
            device.LastSeenPid = reading.ProductId;
            device.CanonicalPid = GetCanonicalPid(reading.ProductId, device.CanonicalPid);
            UpdateDeviceId(device);
            AdoptVerifiedDeviceId(physicalKey, device, reading.ProductId);
            device.IsVerified = true;
            device.DisplayName = GetDisplayName(device.CanonicalPid);
        }

        /// <summary>
        /// ConcurrentDictionary permits removal while it is being enumerated. The UI row is dropped
        /// only when no remaining entry shares the removed device ID, because entries with
        /// canonical PID 8245 all receive the same ID from UpdateDeviceId and merged entries
        /// inherit one.
        /// </summary>
        private void RemoveStaleDevices(IReadOnlySet<string> seenKeys)
        {
            foreach (KeyValuePair<string, DeviceEntry> item in _devices)
            {
                if (!seenKeys.Contains(item.Key) && _devices.TryRemove(item.Key, out DeviceEntry? removed))
                {
                    Logger.Info("[Glorious] removed: " + removed.DisplayName + " id=" + removed.DeviceId, "RemoveStaleDevices", SourceKey);
                    if (!IsDeviceIdInUse(removed.DeviceId, item.Key))
                    {
                        _context?.RemoveDevice(removed.DeviceId);
                    }
                }
            }
        }

        /// <summary>
        /// Both the key and the ID are compared case-insensitively; an empty dictionary gives
        /// false.
        /// </summary>
        private bool IsDeviceIdInUse(string deviceId, string excludedKey)
        {
            return _devices.Any(pair => !string.Equals(pair.Key, excludedKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(pair.Value.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        }

        // Takes over the device ID of the single other verified entry with the same canonical PID.
        private void AdoptVerifiedDeviceId(string physicalKey, DeviceEntry device, ushort productId)
        {
            ushort canonicalPid = device.CanonicalPid;
            if (canonicalPid == 0)
            {
                return;
            }
            // Candidates are every other key whose entry is verified and has the same canonical
            // PID.
            List<(string Key, DeviceEntry Entry)> matches = _devices
                .Where(pair => !string.Equals(pair.Key, physicalKey, StringComparison.OrdinalIgnoreCase))
                .Select(pair => (pair.Key, pair.Value))
                .Where(entry => entry.Item2.IsVerified && entry.Item2.CanonicalPid == canonicalPid)
                .ToList();
            // Zero or several matches leave the ID untouched, so a merge happens only when the
            // target is unambiguous.
            if (matches.Count != 1)
            {
                return;
            }
            (string Key, DeviceEntry Entry) match = matches[0];
            if (string.Equals(device.DeviceId, match.Entry.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The UI flag moves with the ID so the adopted row is not reported again as new; the
            // other entry's path is used only when this one has none.
            string previousId = device.DeviceId;
            device.DeviceId = match.Entry.DeviceId;
            device.UiReported = match.Entry.UiReported;
            if (string.IsNullOrWhiteSpace(device.PreferredDevicePath))
            {
                device.PreferredDevicePath = match.Entry.PreferredDevicePath;
            }
            // The other entry is removed directly, without _context.RemoveDevice, because its ID
            // now lives on in this entry.
            if (_devices.TryRemove(match.Key, out _))
            {
                Logger.Info($"[Glorious] pid=0x{productId:X4}->0x{canonicalPid:X4} merged {match.Key} into {physicalKey}: id={device.DeviceId} (was {previousId}).", "AdoptVerifiedDeviceId", SourceKey);
            }
        }

        /// <summary>
        /// Interfaces that resolve to the same key belong to one physical device. Each list runs
        /// from the highest GetCandidateScore down, with ties broken by lower PID and then by path,
        /// so index 0 is the best guess.
        /// </summary>
        private static Dictionary<string, List<HidDevice>> GroupPhysicalCandidates(IEnumerable<HidDevice> devices, IReadOnlyDictionary<string, Guid> guidsByKey)
        {
            return devices
                .GroupBy(d => DeviceScanner.ResolveDeviceKey(d, guidsByKey), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(GetCandidateScore)
                        .ThenBy(d => d.ProductID)
                        .ThenBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses only the first, best-scored candidate. A canonical PID of 0 (neither a supported
        /// PID nor a previous one) leaves the stored canonical PID and device ID as they are.
        /// </summary>
        private static void UpdateProductIds(DeviceEntry device, IReadOnlyList<HidDevice> devices)
        {
            if (devices.Count == 0)
            {
                return;
            }
            ushort productId = (ushort)devices[0].ProductID;
            device.LastSeenPid = productId;
            ushort canonicalPid = GetCanonicalPid(productId, device.CanonicalPid);
            if (canonicalPid != 0)
            {
                device.CanonicalPid = canonicalPid;
                UpdateDeviceId(device);
            }
        }

        /// <summary>
        /// 9610 is VendorId (0x258A) in decimal. For canonical PID 8245 the ID is built from the
        /// source key, the vendor and the PID alone, so it no longer depends on the physical key.
        /// Other PIDs keep the ID given at creation.
        /// </summary>
        private static void UpdateDeviceId(DeviceEntry device)
        {
            if (device.CanonicalPid == 8245)
            {
                device.DeviceId = BatteryTextFormatter.FormatDeviceStatus(SourceKey, 9610, device.CanonicalPid);
            }
        }
    }
}
