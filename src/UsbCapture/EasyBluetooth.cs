/*
 * Tracks which plugin has claimed each device under every form of its identifier, and builds and
 * parses a fixed 64-byte HID report. Register, Find, the revision query and the removals all pass
 * ids through NormalizeIdentifier, so a short hex id and its 0X form, or a device path and the hex
 * digits inside it, reach the same keys. One lock guards both maps and a shared counter, and each
 * change stamps the counter's new value on every key it touches.
 */
using EasyBluetooth.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UsbCapture;

public sealed class DeviceRegistry
{
    private readonly object _gate = new();
    private readonly Dictionary<string, DeviceEntry> _devices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps a key's last revision even after its device is removed, so GetMaxRevision can still
    /// report the removal.
    /// </summary>
    private readonly Dictionary<string, long> _versions = new(StringComparer.OrdinalIgnoreCase);
    private long _sequence;

    public event Action? Changed;

    public sealed record DeviceEntry(string PluginId, DeviceSource Source, string DeviceId, string[] Aliases);

    /// <summary>
    /// Returns false when any key already belongs to another plugin or device id. Returns true with
    /// no change and no event when every key already maps to this exact plugin, device and source.
    /// Otherwise it stores one shared entry under all keys. An empty key set, from a blank id and
    /// no aliases, passes both checks and returns true. Example: "c539" with no aliases is stored
    /// under "c539" and "0XC539".
    /// </summary>
    public bool Register(string pluginId, DeviceSource source, string deviceId, IEnumerable<string?> aliases)
    {
        var normalizedAliases = aliases
            .Append(deviceId)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .SelectMany(NormalizeIdentifier)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        lock (_gate)
        {
            if (normalizedAliases.Any(alias =>
                    _devices.TryGetValue(alias, out var existing) &&
                    (!existing.PluginId.Equals(pluginId, StringComparison.OrdinalIgnoreCase) ||
                     !existing.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))))
                return false;
            // A matching plugin and device with a different source fails this check, so the entry
            // is replaced.
            if (normalizedAliases.All(alias =>
                    _devices.TryGetValue(alias, out var existing) &&
                    existing.PluginId.Equals(pluginId, StringComparison.OrdinalIgnoreCase) &&
                    existing.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase) &&
                    existing.Source == source))
                return true;
            var record = new DeviceEntry(pluginId, source, deviceId, normalizedAliases);
            var version = ++_sequence;
            foreach (var alias in normalizedAliases)
            {
                _devices[alias] = record;
                _versions[alias] = version;
            }
        }
        // Raised after the lock is released, so handlers do not run while holding _gate.
        Changed?.Invoke();
        return true;
    }

    public DeviceEntry? Find(string? id)
    {
        lock (_gate)
        {
            foreach (var normalized in NormalizeIdentifier(id))
            {
                if (_devices.TryGetValue(normalized, out var device))
                    return device;
            }
            return null;
        }
    }

    public bool Contains(string? id) => Find(id) != null;

    /// <summary>
    /// Returns the highest revision over the id's keys, or 0 for unknown or blank ids. Example: a
    /// registration stamped 1 and then RemoveDevice stamped 2 make this return 2, while Find
    /// returns null.
    /// </summary>
    public long GetMaxRevision(string? id)
    {
        lock (_gate)
        {
            return NormalizeIdentifier(id).Select(normalized => _versions.GetValueOrDefault(normalized)).DefaultIfEmpty(0).Max();
        }
    }

    public bool IsAvailable(string? id, DeviceSource source, bool allowUnregistered)
    {
        var device = Find(id);
        // The system Bluetooth sources (classic and BLE) count as available only when no plugin
        // has claimed the id. For other sources, with allowUnregistered set, the id must be
        // registered under that same source.
        return source is DeviceSource.Classic or DeviceSource.Ble ? device == null : !allowUnregistered || device?.Source == source;
    }

    public void RemoveByPlugin(string pluginId)
    {
        RemoveWhere(device => device.PluginId.Equals(pluginId, StringComparison.OrdinalIgnoreCase));
    }

    public void RemoveDevice(string pluginId, string deviceId)
    {
        RemoveWhere(device => device.PluginId.Equals(pluginId, StringComparison.OrdinalIgnoreCase) &&
                              device.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Takes a new revision and raises Changed even when no key matches.
    /// </summary>
    private void RemoveWhere(Func<DeviceEntry, bool> predicate)
    {
        lock (_gate)
        {
            var version = ++_sequence;
            // Keys are copied to an array first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (var key in _devices.Where(entry => predicate(entry.Value)).Select(entry => entry.Key).ToArray())
            {
                _devices.Remove(key);
                _versions[key] = version;
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Yields the raw id first, then derived keys that both Register and lookups share. For
    /// example, "c539" yields itself and then "0XC539" (an id that is a single 4-hex-digit value).
    /// </summary>
    private static IEnumerable<string> NormalizeIdentifier(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) yield break;
        yield return id;
        // The pattern is anchored, so there is at most one match, and [^4..] drops any 0x prefix:
        // "0xc539" becomes "0XC539".
        var compact = Regex.Matches(id, "^(?:0x)?[0-9A-Fa-f]{4}$", RegexOptions.IgnoreCase);
        if (compact.Count > 0) yield return "0X" + compact[^1].Value[^4..].ToUpperInvariant();
        if (id.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the 12 hex digits that sit between an & or _ and an & or #. For example,
            // "\\?\x_001122aabbcc#y" gives "0X001122AABBCC".
            var match = Regex.Match(id, "[&_]([0-9a-f]{12})[&#]", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var address = match.Groups[1].Value;
                yield return "0X" + string.Join(string.Empty, Enumerable.Range(0, 6).Select(i => address.Substring(i * 2, 2))).ToUpperInvariant();
            }
        }
    }
}

internal static class HidPacket
{
    internal const byte ReportIdOut = 0xB3;
    internal const byte ReportIdIn = 0xB4;
    internal const int PacketLength = 64;

    internal static byte[] CreateCommand() =>
    [
        ReportIdOut, 0x06,
        .. new byte[PacketLength - 2],
    ];

    /// <summary>
    /// Needs at least 21 bytes that start with ReportIdIn and 0x06. Byte 20 holds the percent in
    /// its low 7 bits and the charging flag in its top bit, so 0xD5 gives 85 and charging. Values
    /// above 100 and all other failures return false, with percent 0 and charging false.
    /// </summary>
    internal static bool TryParseStatus(ReadOnlySpan<byte> data, out int percent, out bool charging)
    {
        percent = 0;
        charging = false;
        if (data.Length < 21 || data[0] != ReportIdIn || data[1] != 0x06) return false;
        var value = data[20] & 0x7F;
        if (value > 100) return false;
        percent = value;
        charging = (data[20] & 0x80) != 0;
        return true;
    }
}
