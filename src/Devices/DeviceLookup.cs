/*
 * Maps USB vendor and product IDs plus the reported product name to known device profiles, and
 * derives a single model key from a set of endpoints. FindDevices first checks the ID pair against
 * KnownVidPids, then filters KnownDevices by IDs and name. ResolveModelKey merges those matches
 * with keys from the ProtocolFrames and FrameDecoder checks. Models and KnownVidPids are derived
 * from, or must agree with, the KnownDevices table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Interop;
using Localization;

namespace Devices
{
    internal static class DeviceLookup
    {
        public const string PluginName = "ganss-2.4g-plugin";

        public static IReadOnlyList<DeviceProfile> Models => _models;

        /// <summary>
        /// The range checks run before the casts because an unchecked cast wraps: 0x105AC would
        /// become 0x05AC and falsely match a known vendor.
        /// </summary>
        public static bool IsKnownDevice(int vendorId, int productId)
        {
            return vendorId >= 0
                && vendorId <= ushort.MaxValue
                && productId >= 0
                && productId <= ushort.MaxValue
                && KnownVidPids.Contains(((ushort)vendorId, (ushort)productId));
        }

        public static IReadOnlyList<DeviceProfile> FindDevices(
            int vendorId,
            int productId,
            string? productName)
        {
            if (!IsKnownDevice(vendorId, productId))
            {
                return Array.Empty<DeviceProfile>();
            }

            // A null name becomes empty after trimming, so it matches only a profile whose
            // ProductName equals the empty string. Matching ignores case, and every profile that
            // fits is returned, so the result can hold more than one entry.
            var normalizedName = productName?.Trim() ?? string.Empty;
            return KnownDevices
                .Where(model => model.VendorId == vendorId && model.ProductId == productId)
                .Where(model => string.Equals(model.ProductName, normalizedName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        /// <summary>
        /// Returns the descriptor unchanged when it names no manufacturer or product. Otherwise
        /// both values must equal the observed ones, with null equal only to null. For example,
        /// expected 37 and 1 against observed 37 and null gives null.
        /// </summary>
        public static DeviceProfile? MatchIdentity(
            DeviceProfile descriptor,
            int? observedManufacturer,
            int? observedProduct)
        {
            var hasExpectedHardwareId =
                descriptor.Manufacturer is not null ||
                descriptor.Product is not null;
            var matchesObservedHardwareId =
                descriptor.Manufacturer == observedManufacturer &&
                descriptor.Product == observedProduct;
            return !hasExpectedHardwareId || matchesObservedHardwareId
                ? descriptor
                : null;
        }

        public static string DescribeDevice(DeviceProfile descriptor, string suffix)
        {
            // A case-insensitive prefix is removed from the model key if present; otherwise the
            // key is used whole. Both IDs are formatted with the same format string.
            var model = descriptor.ModelKey.StartsWith(StringTable.Bdo(), StringComparison.OrdinalIgnoreCase)
                ? descriptor.ModelKey[StringTable.Bdo().Length..]
                : descriptor.ModelKey;

            return $"{StringTable.BdP()}{model}{StringTable.Vm()}{descriptor.VendorId.ToString(StringTable.hW())}{StringTable.VN()}{descriptor.ProductId.ToString(StringTable.hW())}{StringTable.VO()}{suffix}";
        }

        /// <summary>
        /// Keys are pooled across all endpoints and compared without regard to case, so repeats of
        /// one model count once. No endpoints, no matches or two different keys all yield null.
        /// </summary>
        public static string? ResolveModelKey(IEnumerable<(int VendorId, int ProductId, string? ProductName)> endpoints)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var endpoint in endpoints)
            {
                // The two protocol checks add fixed keys independently, so an endpoint passing
                // both contributes two keys and the result is null.
                if (ProtocolFrames.IsExpectedIds(endpoint.VendorId, endpoint.ProductId))
                {
                    if (ProtocolFrames.IsKnownModel(endpoint.ProductName))
                    {
                        keys.Add(StringTable.BDG());
                    }

                    if (FrameDecoder.IsTargetName(endpoint.ProductName))
                    {
                        keys.Add(StringTable.BDg());
                    }
                }

                // This runs for every endpoint, including those already matched above, and can add
                // further keys.
                foreach (var descriptor in FindDevices(
                             endpoint.VendorId,
                             endpoint.ProductId,
                             endpoint.ProductName))
                {
                    keys.Add(descriptor.ModelKey);
                }
            }

            return keys.Count == 1 ? keys.Single() : null;
        }

        /// <summary>
        /// Several profiles share an ID pair and differ by product name. Some also carry
        /// Manufacturer and Product values, which MatchIdentity compares with what was observed.
        /// </summary>
        public static readonly IReadOnlyList<DeviceProfile> KnownDevices = new ReadOnlyArrayWrapper<DeviceProfile>(new DeviceProfile[]
        {
            new(
                StringTable.Bdp(),
                StringTable.BdQ(),
                0x05AC,
                0x024F,
                StringTable.Bdq(),
                Protocol: ProtocolKind.VendorHid),
            new(
                StringTable.BdR(),
                StringTable.Bdr(),
                0x05AC,
                0x024F,
                StringTable.BdS(),
                Manufacturer: 37,
                Product: 1,
                Protocol: ProtocolKind.Standard),
            new(
                StringTable.Bds(),
                StringTable.BdT(),
                0x05AC,
                0x024F,
                StringTable.Bdt(),
                Protocol: ProtocolKind.Standard),
            new(
                StringTable.BdU(),
                StringTable.Bdu(),
                0x05AC,
                0x024F,
                StringTable.BdV(),
                Protocol: ProtocolKind.Alternate),
            new(
                StringTable.Bdv(),
                StringTable.BdW(),
                0x05AC,
                0x024F,
                StringTable.Bdw(),
                Protocol: ProtocolKind.Alternate),
            new(
                StringTable.BdX(),
                StringTable.Bdx(),
                0x0C45,
                0xFEFA,
                StringTable.BdY(),
                Protocol: ProtocolKind.Standard),
            new(
                StringTable.Bdy(),
                StringTable.BdZ(),
                0x0C45,
                0xFEFC,
                StringTable.Bdz(),
                Protocol: ProtocolKind.Standard),
            new(
                StringTable.BEA(),
                StringTable.BEa(),
                0x0C45,
                0xFEFE,
                StringTable.BdS(),
                Manufacturer: 6,
                Product: 19,
                Protocol: ProtocolKind.Standard),
            new(
                StringTable.Bds(),
                StringTable.BdT(),
                0x0C45,
                0xFEFE,
                StringTable.Bdt(),
                Protocol: ProtocolKind.Standard),
            new(
                StringTable.BEB(),
                StringTable.BEb(),
                0x0C45,
                0xFEFE,
                StringTable.BEC(),
                Protocol: ProtocolKind.Standard),
        });

        /// <summary>
        /// This initializer depends on KnownDevices, which is declared above it; static
        /// initializers run in textual order, so KnownDevices is already filled. GroupBy keeps the
        /// order of first appearance, so each model key appears once, with the profile of its first
        /// entry.
        /// </summary>
        private static readonly IReadOnlyList<DeviceProfile> _models = KnownDevices
            .GroupBy(model => model.ModelKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

        /// <summary>
        /// FindDevices consults this set before it scans KnownDevices. A profile whose ID pair is
        /// missing here is never returned.
        /// </summary>
        private static readonly HashSet<(ushort VendorId, ushort ProductId)> KnownVidPids = new()
        {
            (0x05AC, 0x024F),
            (0x0C45, 0xFEFA),
            (0x0C45, 0xFEFC),
            (0x0C45, 0xFEFE),
        };
    }
}
