/*
 * Turns device identifiers into a lowercase canonical form, and turns strings into short hex tags.
 * A path without a "{container-id-" segment followed later by '#' is only trimmed and lowercased.
 * When that segment is present, the text between the marker and the '#' is split on '&', and
 * tokens starting with "generic", "bthenum" or "service" are dropped. In the part after the '#', a
 * four-hex-digit token that follows "service" just before "-device" is removed. ComputePathHash
 * works on its own.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BatteryProtocol;

internal static class DevicePathNormalizer
{
    internal static string NormalizeDevicePath(string? id)
    {
        // Null, empty or whitespace-only input all map to the same "unknown" key.
        if (string.IsNullOrWhiteSpace(id)) return "unknown";
        var normalized = id.Trim().ToLowerInvariant();

        int containerIdx = normalized.IndexOf("{container-id-", StringComparison.OrdinalIgnoreCase);
        if (containerIdx < 0) return normalized;

        int startIdx = containerIdx + "{container-id-".Length;
        int hashIdx = normalized.IndexOf('#', startIdx);
        if (hashIdx < 0) return normalized;

        var prefix = normalized.Substring(0, startIdx);
        var containerGuid = normalized.Substring(startIdx, hashIdx - startIdx);
        var suffix = normalized.Substring(hashIdx);

        // RemoveEmptyEntries also collapses "&&", so "a&&b" is rejoined as "a&b".
        var parts = containerGuid.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith("generic", StringComparison.OrdinalIgnoreCase)
                    && !p.StartsWith("bthenum", StringComparison.OrdinalIgnoreCase)
                    && !p.StartsWith("service", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        var remainder = suffix;
        int endIdx = suffix.IndexOf("-device", StringComparison.OrdinalIgnoreCase);
        // Requires at least one character between the leading '#' and "-device"; otherwise the
        // suffix is kept unchanged.
        if (endIdx > 1)
        {
            var section = suffix.Substring(1, endIdx - 1);
            var tokens = section.Split('&', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Example: "#x&service&1a2b-device" becomes "#x&service-device", so only the hex token
            // is dropped and "service" stays.
            if (tokens.Count >= 2 && string.Equals(tokens[tokens.Count - 2], "service", StringComparison.OrdinalIgnoreCase) && IsHex4(tokens[tokens.Count - 1]))
            {
                tokens.RemoveAt(tokens.Count - 1);
                remainder = "#" + string.Join('&', tokens) + suffix.Substring(endIdx);
            }
        }

        return prefix + string.Join('&', parts) + remainder;
    }

    private static bool IsHex4(string value)
    {
        if (value.Length != 4) return false;
        foreach (var c in value)
        {
            bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            if (!isHex) return false;
        }
        return true;
    }

    internal static string ComputePathHash(string value)
    {
        using var sha1 = SHA1.Create();
        var bytes = Encoding.UTF8.GetBytes(value);
        var hash = sha1.ComputeHash(bytes);
        // Keeps the first 12 uppercase hex characters, which are the first 6 bytes of the SHA-1
        // digest.
        return Convert.ToHexString(hash)[..12];
    }
}
