/*
 * Turns a device's name, id and source into a stable key, and decides which stored alias strings
 * belong to that device. BuildDeviceKey picks one of three key shapes: a usercfg: id kept
 * verbatim, the first non-blank raw value, or a native: key built from the lowercased source name,
 * hex VID and PID parsed from the id, and a short hash of the normalized name. FilterAliases and
 * IsSameDevice share one order of checks: special sources and usercfg: ids get nothing, then the
 * raw id and name count, then, for vendor sources only, aliases whose VID and PID do not conflict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EasyBluetooth.Models;
using EasyBluetooth.Services;

namespace Core
{
    /// <summary>
    /// Builds stable device keys and matches stored aliases against a device by source, vendor and product ids.
    /// </summary>
    internal static class DeviceNameResolver
    {
        /// <summary>
        /// Ids starting with this prefix, in any letter case, are stored user configurations; they
        /// get no aliases in the methods below.
        /// </summary>
        private const string UserConfigPrefix = "usercfg:";
        /// <summary>
        /// Inclusive bounds on the numeric enum value tested by IsSpecialSource; both ends count.
        /// </summary>
        private const int FirstSpecialSource = 80;
        private const int LastSpecialSource = 83;

        /// <summary>
        /// The key shape depends on the source and id. For a vendor source S with id
        /// "HID\VID_1A2B&amp;PID_3C4D" and name "My Mouse", the result is "native:s|1A2B:3C4D|h",
        /// where s is S lowercased and h is 12 hex characters hashed from "my_mouse".
        /// </summary>
        public static string BuildDeviceKey(string name, string deviceId, DeviceSource source)
        {
            // For this one source, a usercfg: id is already unique and becomes the key unchanged,
            // skipping hashing and parsing.
            if (source == DeviceSource.Razer && deviceId?.StartsWith(UserConfigPrefix, StringComparison.OrdinalIgnoreCase) == true)
            {
                return deviceId;
            }

            // Synthetic ids and non-vendor sources take the first non-blank value of id, name and
            // source name, trimmed. The id comes first, so a present id always wins over the name.
            if (DeviceIdentity.IsSyntheticKey(deviceId))
            {
                return BuildFamilyKey(new[] { deviceId, name, source.ToString() });
            }

            if (!IsVendorSource(source))
            {
                return BuildFamilyKey(new[] { deviceId, name, source.ToString() });
            }

            // Renaming a DeviceSource member changes this part, so keys built before the rename no
            // longer match those built after it.
            string sourcePart = BuildSourceKeyPart(source);
            string cleanName = BuildHashedKey(NormalizeName(name));
            string vid = ExtractHexToken(deviceId, "VID");
            string pid = ExtractHexToken(deviceId, "PID");
            // A missing token is an empty string, so the key drops whichever hex parts the id
            // lacks.
            if (!string.IsNullOrEmpty(pid) && !string.IsNullOrEmpty(vid))
            {
                return $"native:{sourcePart}|{vid}:{pid}|{cleanName}";
            }

            // With a PID but no VID, the PID joins the source with a colon instead of a bar, so
            // this key never equals a VID:PID key for the same device.
            if (!string.IsNullOrEmpty(pid))
            {
                return $"native:{sourcePart}:{pid}|{cleanName}";
            }

            return $"native:{sourcePart}|{cleanName}";
        }

        public static string BuildDeviceKeyFromModel(DeviceModel device)
        {
            return BuildDeviceKey(device.Name, device.DeviceId, device.Source);
        }

        /// <summary>
        /// Returns the raw ids and name of a device, leaving out its stable key.
        /// </summary>
        public static string[] GetCandidateNames(string name, string deviceId, string stableKey)
        {
            // Any usercfg: id yields no candidates, whatever the source. Otherwise the result is
            // the trimmed id, then the trimmed name, with blanks dropped, values equal to
            // stableKey dropped and duplicates removed, all ignoring case. For example, id "ABC",
            // name "abc " gives ["ABC"].
            if (deviceId?.StartsWith(UserConfigPrefix, StringComparison.OrdinalIgnoreCase) == true)
            {
                return Array.Empty<string>();
            }

            return (new[] { deviceId, name }
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .Select(static value => value.Trim())
                    .Where(value => !string.Equals(value, stableKey, StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Returns the raw ids plus the stored aliases that corroborate this device; stableKey
        /// itself is never included. Non-vendor sources ignore the aliases argument entirely.
        /// </summary>
        public static string[] FilterAliases(IEnumerable<string> aliases, string stableKey, string deviceId, string name, DeviceSource source)
        {
            if (IsSpecialSource(source))
            {
                return Array.Empty<string>();
            }

            if (source == DeviceSource.Razer && deviceId?.StartsWith(UserConfigPrefix, StringComparison.OrdinalIgnoreCase) == true)
            {
                return Array.Empty<string>();
            }

            // The set ignores case, so an alias differing from a candidate only in case is not
            // added twice.
            var result = new HashSet<string>(GetCandidateNames(name, deviceId, stableKey), StringComparer.OrdinalIgnoreCase);
            if (!IsVendorSource(source))
            {
                return result.ToArray();
            }

            string currentVendorIdentity = BuildSourceKeyPart(source);
            string currentVid = TrimToNullIfEmpty(ExtractHexToken(deviceId, "VID"));
            string currentPid = TrimToNullIfEmpty(ExtractHexToken(deviceId, "PID"));

            // The aliases are filtered against the device's own VID and PID (either may be null),
            // so an alias carrying a different PID or VID is rejected.
            string[] vendorCorroborators = aliases
                .Where(alias => IsVendorFamilyMatch(alias, currentVendorIdentity, currentVid, currentPid))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // With a known PID, every corroborating alias was already checked against that PID
            // wherever the alias has one, so all of them are kept.
            if (currentPid != null)
            {
                foreach (string key in vendorCorroborators)
                {
                    result.Add(key);
                }
            }
            else if (vendorCorroborators.Length == 1)
            {
                // HID 句柄同一状态位可能被不同设备复用。句柄本身缺少产品 PID 时，
                // 只允许恰好一个同供应商候选补充诊断标识；多个候选会导致协议互相覆盖，必须丢弃。
                result.Add(vendorCorroborators[0]);
            }

            // Removes stableKey even when it arrived through the aliases, since the candidate
            // names alone already exclude it.
            result.Remove(stableKey);
            return result.ToArray();
        }

        /// <summary>
        /// Checks run from cheapest to strictest: blank alias, exact stable key, blocked sources,
        /// raw id or name, then vendor family. Unlike FilterAliases, a vendor alias matches here
        /// only when the device id yields a PID.
        /// </summary>
        public static bool IsSameDevice(string alias, string stableKey, string deviceId, string name, DeviceSource source)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                return false;
            }

            if (string.Equals(alias, stableKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Special sources and usercfg: ids match only their exact stable key, checked above.
            if (IsSpecialSource(source) ||
                (source == DeviceSource.Razer && deviceId?.StartsWith(UserConfigPrefix, StringComparison.OrdinalIgnoreCase) == true))
            {
                return false;
            }

            // GetCandidateNames trims its values but the alias is not trimmed, so an alias with
            // surrounding spaces will not match here.
            if (GetCandidateNames(name, deviceId, stableKey).Contains(alias, StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!IsVendorSource(source))
            {
                return false;
            }

            string currentVendorIdentity = BuildSourceKeyPart(source);
            string currentPid = TrimToNullIfEmpty(ExtractHexToken(deviceId, "PID"));
            string currentVid = TrimToNullIfEmpty(ExtractHexToken(deviceId, "VID"));
            return currentPid != null && IsVendorFamilyMatch(alias, currentVendorIdentity, currentVid, currentPid);
        }

        /// <summary>
        /// Compares the numeric value, so any enum member whose value falls in the inclusive range
        /// counts, whatever its name.
        /// </summary>
        internal static bool IsSpecialSource(DeviceSource source)
        {
            int value = (int)source;
            return value >= FirstSpecialSource && value <= LastSpecialSource;
        }

        /// <summary>
        /// Only sources listed here get native: keys and alias corroboration; a new vendor source
        /// must be added here or it falls back to raw-value keys.
        /// </summary>
        private static bool IsVendorSource(DeviceSource source)
        {
            switch (source)
            {
                case DeviceSource.Razer:
                case DeviceSource.Rog:
                case DeviceSource.Atk:
                case DeviceSource.HyperX:
                case DeviceSource.Rapoo:
                case DeviceSource.Mchose:
                case DeviceSource.Fractal:
                case DeviceSource.SteelSeries:
                case DeviceSource.Ninjutso:
                case DeviceSource.Cherry:
                case DeviceSource.Togar:
                case DeviceSource.Pmo:
                case DeviceSource.Hp:
                case DeviceSource.WanlingJingji:
                case DeviceSource.Valkyrie:
                case DeviceSource.Eweadn:
                case DeviceSource.Ajazz:
                case DeviceSource.Pulsar:
                case DeviceSource.Rawm:
                case DeviceSource.Sony:
                case DeviceSource.Edifier:
                case DeviceSource.JingZao:
                case DeviceSource.Aula:
                case DeviceSource.GWolves:
                case DeviceSource.DarmoShark:
                case DeviceSource.Inphic:
                case DeviceSource.Dareu:
                case DeviceSource.Vaxee:
                case DeviceSource.Glorious:
                case DeviceSource.Lunafury:
                case DeviceSource.Lenovo:
                case DeviceSource.Epos:
                case DeviceSource.Incott:
                case DeviceSource.Delux:
                case DeviceSource.Redragon:
                case DeviceSource.Royalaxe:
                case DeviceSource.Flydigi:
                case DeviceSource.Xiaomi:
                case DeviceSource.AngryMiao:
                case DeviceSource.Leobog:
                case DeviceSource.Flesports:
                case DeviceSource.Lamzu:
                case DeviceSource.TurtleBeach:
                case DeviceSource.Betop:
                case DeviceSource.Jbl:
                case DeviceSource.Roccat:
                case DeviceSource.Ganss:
                case DeviceSource.BitDo:
                case DeviceSource.Steam:
                case DeviceSource.Corsair:
                case DeviceSource.Bloody:
                case DeviceSource.Xinmeng:
                case DeviceSource.Mision:
                case DeviceSource.Audeze:
                case DeviceSource.Scyrox:
                case DeviceSource.CoolerMaster:
                case DeviceSource.Antgamer:
                case DeviceSource.Acer:
                case DeviceSource.Langtu:
                case DeviceSource.Mojhon:
                case DeviceSource.Lingbao:
                case DeviceSource.Weikav:
                case DeviceSource.Evoworks:
                case DeviceSource.Ikbc:
                case DeviceSource.Vter:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// An alias qualifies when it is not a native: key, starts with the lowercased source name
        /// and a bar, and carries a recognized identifier. VID and PID are compared only when both
        /// sides have one, so a missing value on either side never rejects. For example, current
        /// PID 3C4D accepts an alias "s|VID_1A2B" that has no PID.
        /// </summary>
        private static bool IsVendorFamilyMatch(
            string alias,
            string currentVendorIdentity,
            string currentVid,
            string currentPid)
        {
            if (string.IsNullOrWhiteSpace(alias) ||
                alias.StartsWith("native:", StringComparison.OrdinalIgnoreCase) ||
                !alias.StartsWith($"{currentVendorIdentity}|", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // An alias that merely shares the source prefix but has no recognized identifier is
            // not treated as a device match.
            if (!HasRecognizedProtocolIdentifier(alias))
            {
                return false;
            }

            string candidatePid = TrimToNullIfEmpty(ExtractHexToken(alias, "PID"));
            string candidateVid = TrimToNullIfEmpty(ExtractHexToken(alias, "VID"));

            if (!string.IsNullOrEmpty(currentPid) && !string.IsNullOrEmpty(candidatePid) &&
                !string.Equals(currentPid, candidatePid, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(currentVid) && !string.IsNullOrEmpty(candidateVid) &&
                !string.Equals(currentVid, candidateVid, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A plain substring test anywhere in the alias, ignoring case; "VID" matches even when no
        /// hex digits follow it.
        /// </summary>
        private static bool HasRecognizedProtocolIdentifier(string alias)
        {
            return alias.Contains("VID", StringComparison.OrdinalIgnoreCase) ||
                   alias.Contains("steam:", StringComparison.OrdinalIgnoreCase) ||
                   alias.Contains("bitdo36d:", StringComparison.OrdinalIgnoreCase) ||
                   alias.Contains("logi_", StringComparison.OrdinalIgnoreCase);
        }

        private static string ExtractHexToken(string text, string prefix)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // The prefix may be followed by one colon or underscore, then one to four hex digits
            // not followed by another hex digit. "VID_12345" therefore yields no match, while
            // "pid:3f" yields "3f".
            Match match = Regex.Match(text, @"(?i)" + Regex.Escape(prefix) + @"[:_]?([0-9a-fA-F]{1,4})(?![0-9a-fA-F])");
            if (!match.Success)
            {
                return string.Empty;
            }

            // Uppercased and left-padded to four digits, so "3f" becomes "003F" and equal ids
            // compare equal in any letter case.
            return match.Groups[1].Value.ToUpperInvariant().PadLeft(4, '0');
        }

        private static string BuildSourceKeyPart(DeviceSource source)
        {
            return source.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// A blank name becomes "unknown", so every nameless device of one source and id hashes to
        /// the same name part.
        /// </summary>
        private static string NormalizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "unknown";
            }

            // Trimmed, lowercased, and each whitespace run becomes one underscore: "  My  Mouse "
            // becomes "my_mouse".
            return Regex.Replace(name.Trim().ToLowerInvariant(), @"\s+", "_");
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes, keeping the first 12 lowercase hex characters (48 bits),
        /// so the same input always gives the same key part.
        /// </summary>
        private static string BuildHashedKey(string value)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            byte[] hash = sha.ComputeHash(bytes);
            return Convert.ToHexString(hash).Substring(0, 12).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed; "unknown" only when every value is null or
        /// whitespace.
        /// </summary>
        private static string BuildFamilyKey(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return "unknown";
        }

        /// <summary>
        /// Does not trim: it returns the value unchanged, or null when it is null, empty or
        /// whitespace.
        /// </summary>
        private static string TrimToNullIfEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
