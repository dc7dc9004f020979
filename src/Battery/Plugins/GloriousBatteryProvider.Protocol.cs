/*
 * Holds the stateless helpers behind the HID protocol. They validate a battery response frame,
 * rank the HID interfaces of one physical device, map product IDs to a canonical PID and display
 * name, and format bytes as hex for logs. The reading and enumeration code call these helpers to
 * choose which interface to open first and to turn raw report bytes into a BatteryReading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using HidSharp;

namespace Battery.Plugins
{
    // Response parsing, product-ID identification, feature detection, and
    // small utilities for the Glorious provider.
    public sealed partial class GloriousBatteryProvider
    {
        /// <summary>
        /// Parses a battery response, either directly or after a Report ID byte.
        /// The frame starts with 0xA1, has 0x02 0x02 at +2/+3 and 0x83 at +5;
        /// +6 holds the charging flag and +7 the battery level.
        /// </summary>
        private static bool TryParseBatteryResponse(byte[] response, ushort productId, out BatteryReading reading, out int payloadStart, out string failureReason)
        {
            // Outputs are reset first, so every false return leaves reading at its default and
            // payloadStart at -1.
            reading = default;
            payloadStart = -1;
            failureReason = string.Empty;
            // Offset 0 covers a frame without a Report ID, and offset 1 covers a frame prefixed by
            // one.
            int[] array = new int[2] { 0, 1 };
            foreach (int offset in array)
            {
                // A frame at a given offset needs offset+8 bytes to reach the level byte.
                if (response.Length <= offset + 7)
                {
                    continue;
                }
                if (response[offset] != 161 || response[offset + 2] != 2 || response[offset + 3] != 2 || response[offset + 5] != 131)
                {
                    continue;
                }
                int level = response[offset + 7];
                // A header match with an out-of-range level or charging byte fails at once,
                // without trying offset 1. Example: A1 xx 02 02 xx 83 01 55 parses at offset 0 as
                // 85 % and charging.
                if (level < 0 || level > 100)
                {
                    failureReason = $"battery={level}% payload start={offset}";
                    return false;
                }
                byte charging = response[offset + 6];
                if (charging != 0 && charging != 1)
                {
                    failureReason = $"charging=0x{charging:X2} payload start={offset}";
                    return false;
                }
                reading = new BatteryReading(level, charging == 1, productId);
                payloadStart = offset;
                return true;
            }
            // When neither offset holds the header, up to the first eight bytes are logged as hex.
            string value = ToHex(response.Take(Math.Min(response.Length, 8)).ToArray());
            failureReason = "payload_heads=" + value;
            return false;
        }

        /// <summary>
        /// An interface is usable if it has 64-byte feature reports, or 64-byte output reports plus
        /// an input channel; these match the two exchange paths in TryReadBattery.
        /// </summary>
        private static bool IsFeatureCapable(HidDevice d)
        {
            return d.GetMaxFeatureReportLength() >= 64 || (d.GetMaxOutputReportLength() >= 64 && d.GetMaxInputReportLength() > 0);
        }

        /// <summary>
        /// Preference score for the candidates of one physical device (higher wins).
        /// </summary>
        private static int GetCandidateScore(HidDevice device)
        {
            // Worked example: feature length 64 (+24), input reports (+4), output 64 (+2), known
            // PID (+8), a product name without "Mouse" or "Model" (+4), and a path containing
            // "mi_00" but not "col" (+1) give 43. A mouse-named interface loses 8 for the name, 8
            // more if its path contains Mouse or Model, and 4 for a "col" path.
            int score = 0;
            int featureLength = device.GetMaxFeatureReportLength();
            string devicePath = device.DevicePath ?? string.Empty;
            string productName = GetProductName(device);
            ushort productId = (ushort)device.ProductID;
            // A feature length of exactly 64 is favored over larger ones.
            if (featureLength == 64)
            {
                score += 24;
            }
            else if (featureLength > 64)
            {
                score += 16;
            }
            if (device.GetMaxInputReportLength() > 0)
            {
                score += 4;
            }
            if (device.GetMaxOutputReportLength() >= 64)
            {
                score += 2;
            }
            if (KnownProductIds.ContainsKey(productId))
            {
                score += 8;
            }
            if (!string.IsNullOrWhiteSpace(productName))
            {
                if (IsMouseProductName(productName))
                {
                    score -= 8;
                }
                else
                {
                    score += 4;
                }
            }
            if (IsMouseProductName(devicePath))
            {
                score -= 8;
            }
            if (devicePath.IndexOf("col", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 4;
            }
            if (devicePath.IndexOf("mi_00", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score++;
            }
            return score;
        }

        /// <summary>
        /// The +8 lets a path that answered before outrank candidates scoring up to 7 more; at 8
        /// more the two tie, and PID then path decide.
        /// </summary>
        private static int GetPreferredPathBonus(HidDevice device, string preferredPath)
        {
            if (string.IsNullOrWhiteSpace(preferredPath) || !string.Equals(device.DevicePath, preferredPath, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            return 8;
        }

        /// <summary>
        /// Both supported PIDs collapse to 8245. Any other PID keeps a previously known canonical
        /// PID, and 0 means none is known yet.
        /// </summary>
        private static ushort GetCanonicalPid(ushort productId, ushort previousPid)
        {
            if (productId == 8245 || productId == 8219)
            {
                return 8245;
            }
            if (previousPid != 0)
            {
                return previousPid;
            }
            return 0;
        }

        /// <summary>
        /// PID 0 or an unknown PID falls back to ModelName.
        /// </summary>
        private static string GetDisplayName(ushort productId)
        {
            string? value;
            if (productId != 0 && KnownProductIds.TryGetValue(productId, out value))
            {
                return value;
            }
            return ModelName;
        }

        private static bool IsSupportedPid(ushort productId)
        {
            return productId == 8245 || productId == 8219;
        }

        /// <summary>
        /// One specific product name is treated like no name, so it earns neither the +4 nor the -8
        /// in GetCandidateScore. Read errors also give an empty name, except PauseBlockedException,
        /// which propagates.
        /// </summary>
        private static string GetProductName(HidDevice device)
        {
            try
            {
                string productName = device.GetProductName();
                if (!string.IsNullOrWhiteSpace(productName) && !string.Equals(productName, "Glorious Model 1 Wireless Gaming Mouse", StringComparison.OrdinalIgnoreCase))
                {
                    return productName;
                }
            }
            catch (Exception ex) when (!(ex is PauseBlockedException))
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Plain case-insensitive substring test, also applied to device paths.
        /// </summary>
        private static bool IsMouseProductName(string productName)
        {
            return productName.IndexOf("Mouse", StringComparison.OrdinalIgnoreCase) >= 0 || productName.IndexOf("Model", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Bytes print as uppercase hex pairs separated by spaces, e.g. "A1 00 02".
        /// </summary>
        private static string ToHex(IEnumerable<byte> bytes)
        {
            return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
        }
    }
}
