/*
 * Provides the records that carry a battery report and its device-id promotions, and the static
 * rules that decide whether two device records denote the same device. DeviceMatcher compares
 * plugin ids, model keys, vendor and product pairs, GUIDs and route keys, fetching its literal
 * values through StringTable calls. DeviceIdentityRules puts those checks under other names,
 * adding a case-insensitive same-plugin-and-model test in front of the paired exceptions.
 * CandidatePublisher registers a registration with a provider context and, when it has no
 * candidate id, resolves one and registers a confirmed copy. A few key constants close the file.
 */
using System;
using System.Collections.Generic;
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;
using Protocol;

namespace BatteryProtocol
{
    /// <summary>
    /// Positional record with value equality; Promotions is compared by reference, so two reports
    /// holding equal promotions in different list instances are not equal.
    /// </summary>
    public sealed record BatteryReport2(
        bool ShouldPublish,
        long IdentityRevision,
        IReadOnlyList<BatteryPromotion> Promotions);

    public sealed record BatteryPromotion(
        string OldDeviceId,
        string ConfirmedDeviceId,
        DeviceSource Source,
        string? DisplayName)
    {
        /// <summary>
        /// Not part of the positional constructor, so it is set only through an object initializer
        /// or a with-expression and otherwise keeps the default value of DeviceRetirement.
        /// </summary>
        public DeviceRetirement Retirement { get; init; }
    }
}

namespace DeviceProfiles
{
    internal static class DeviceMatcher
    {
        internal const string WildcardGuid =
            "00000000-0000-0000-ffff-ffffffffffff";

        /// <summary>
        /// Symmetric: one side must be plugin GetString3165 with a model IsBase2 accepts and the
        /// other plugin LoadString3819 with model GetString2136, in either order. Every comparison
        /// uses ==, so it is exact and case-sensitive.
        /// </summary>
        internal static bool IsPairedVariant(string lhsPluginId, string lhsModelKey,
            string rhsPluginId, string rhsModelKey)
        {
            return (lhsPluginId == StringTable.GetString3165() && IsBase2(lhsModelKey) && rhsPluginId == StringTable.LoadString3819() && rhsModelKey == StringTable.GetString2136())
                || (lhsPluginId == StringTable.LoadString3819() && lhsModelKey == StringTable.GetString2136() && rhsPluginId == StringTable.GetString3165() && IsBase2(rhsModelKey));
        }

        /// <summary>
        /// Accepts exactly four table model keys, compared case-sensitively.
        /// </summary>
        private static bool IsBase2(string modelKey)
            => modelKey == StringTable.GetString2131()
               || modelKey == StringTable.GetString2132()
               || modelKey == StringTable.GetString2133()
               || modelKey == StringTable.GetString2134();

        /// <summary>
        /// An owner needs plugin LoadString3820 and a model key found in DeviceCatalog2.Models; the
        /// catalog is scanned on each call with exact key comparison.
        /// </summary>
        private static bool IsAcceptableOwner(string pluginId, string modelKey)
            => pluginId == StringTable.LoadString3820()
               && System.Linq.Enumerable.Any(global::Protocol.DeviceCatalog2.Models, model => model.Key == modelKey);

        /// <summary>
        /// Per-plugin list of models that may be promoted; a plugin not named here gets false
        /// whatever its model key.
        /// </summary>
        private static bool AcceptsModelPromotion(string pluginId, string modelKey)
        {
            if (pluginId == StringTable.GetString3165())
                return IsBase2(modelKey);
            if (pluginId == StringTable.LoadString3819())
                return modelKey == StringTable.GetString2136();
            if (pluginId == StringTable.GetString3166())
                return modelKey == StringTable.LoadString3821() || modelKey == StringTable.LoadString3822();
            return false;
        }

        /// <summary>
        /// Both sides must carry vendor 0x36B0 and product 0x3002 and share physical key and role
        /// key, ignoring case. If lhs is an acceptable owner, rhs must be a promotable model or
        /// another owner with a different model key, and that != is case-sensitive. Otherwise rhs
        /// must be the owner and lhs the promotable model, so when neither side is an owner the
        /// result is false.
        /// </summary>
        internal static bool IsSameDeviceProfile(ResolvedDevice lhs, BatteryUpdate rhs)
        {
            return lhs.VendorId == 0x36B0
                   && rhs.VendorId == 0x36B0
                   && lhs.ProductId == 0x3002
                   && rhs.ProductId == 0x3002
                   && lhs.LastPhysicalKey.Equals(rhs.PhysicalKey, StringComparison.OrdinalIgnoreCase)
                   && lhs.RoleKey.Equals(rhs.EffectiveRoleKey, StringComparison.OrdinalIgnoreCase)
                   && (IsAcceptableOwner(lhs.PluginId, lhs.ModelKey)
                       ? AcceptsModelPromotion(rhs.PluginId, rhs.ModelKey)
                         || (IsAcceptableOwner(rhs.PluginId, rhs.ModelKey) && lhs.ModelKey != rhs.ModelKey)
                       : IsAcceptableOwner(rhs.PluginId, rhs.ModelKey) && AcceptsModelPromotion(lhs.PluginId, lhs.ModelKey));
        }

        /// <summary>
        /// Symmetric and case-insensitive: one side must be GetString3187 with LoadString3823 and
        /// the other LoadString3824 with LoadString3825. SameCompanionModel passes plugin ids and
        /// model keys into these parameters.
        /// </summary>
        internal static bool IsKnownVendorPair(string lhsVendor, string lhsProduct,
            string rhsVendor, string rhsProduct)
        {
            return (lhsVendor.Equals(StringTable.GetString3187(), StringComparison.OrdinalIgnoreCase)
                    && lhsProduct.Equals(StringTable.LoadString3823(), StringComparison.OrdinalIgnoreCase)
                    && rhsVendor.Equals(StringTable.LoadString3824(), StringComparison.OrdinalIgnoreCase)
                    && rhsProduct.Equals(StringTable.LoadString3825(), StringComparison.OrdinalIgnoreCase))
                || (lhsVendor.Equals(StringTable.LoadString3824(), StringComparison.OrdinalIgnoreCase)
                    && lhsProduct.Equals(StringTable.LoadString3825(), StringComparison.OrdinalIgnoreCase)
                    && rhsVendor.Equals(StringTable.GetString3187(), StringComparison.OrdinalIgnoreCase)
                    && rhsProduct.Equals(StringTable.LoadString3823(), StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsConcreteGuid(Guid value)
        {
            // A GUID counts as concrete unless it is Guid.Empty or equals the table GUID, whose
            // string is parsed again on each call.
            return value != Guid.Empty && value != Guid.Parse(StringTable.LoadString3826());
        }

        internal static bool ContainsKeyword(string value)
        {
            // Case-insensitive substring test; value must not be null, since Contains is called on
            // it.
            return value.Contains(StringTable.LoadString3827(), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool MatchesCandidate(ResolvedDevice lhs, DeviceRegistration rhs)
        {
            // Plugin, role and route keys must match ignoring case, and a blank registration model
            // key acts as a wildcard: entry model "A" matches registration models "", "a" or "A"
            // but not "B".
            return string.Equals(lhs.PluginId, rhs.PluginId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(lhs.RoleKey, rhs.EffectiveRoleKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(lhs.RouteKey, rhs.EffectiveRouteKey, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(rhs.ModelKey)
                    || string.Equals(lhs.ModelKey, rhs.ModelKey, StringComparison.OrdinalIgnoreCase));
        }

        internal static DeviceRegistration? FindSingleCandidate(
            IEnumerable<DeviceRegistration> registrations,
            string pluginId, string candidateDeviceId)
        {
            // The filter runs over the whole sequence into a list, so every registration is
            // visited even after a second match has already ruled out a single result.
            var matches = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(registrations,
                item => string.Equals(item.PluginId, pluginId, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(item.CandidateDeviceId, candidateDeviceId, StringComparison.OrdinalIgnoreCase)));
            // No match and two or more matches both give null, so a caller cannot tell an unknown
            // candidate from an ambiguous one.
            return matches.Count == 1 ? matches[0] : null;
        }
    }

    /// <summary>
    /// The identity rules DeviceEntryStore applies, under the names it calls them by.
    /// </summary>
    internal static class DeviceIdentityRules
    {
        internal static bool IsSameRoute(ResolvedDevice entry, DeviceRegistration identity)
            => DeviceMatcher.MatchesCandidate(entry, identity);

        /// <summary>
        /// Null, empty and whitespace keys count as transient and return before ContainsKeyword,
        /// which would throw on null.
        /// </summary>
        internal static bool IsTransientEndpointKey(string key)
            => string.IsNullOrWhiteSpace(key) || DeviceMatcher.ContainsKeyword(key);

        /// <summary>
        /// Same plugin and model ignoring case, or the paired-variant exception, whose own
        /// comparisons are exact.
        /// </summary>
        internal static bool SameBrandModel(string lhsPluginId, string lhsModelKey, string rhsPluginId, string rhsModelKey)
            => (string.Equals(lhsPluginId, rhsPluginId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(lhsModelKey, rhsModelKey, StringComparison.OrdinalIgnoreCase))
               || DeviceMatcher.IsPairedVariant(lhsPluginId, lhsModelKey, rhsPluginId, rhsModelKey);

        internal static bool SameIdentity(ResolvedDevice existing, BatteryUpdate record)
            => DeviceMatcher.IsSameDeviceProfile(existing, record);

        /// <summary>
        /// Like SameBrandModel, but the exception is the case-insensitive vendor pair check.
        /// </summary>
        internal static bool SameCompanionModel(string lhsPluginId, string lhsModelKey, string rhsPluginId, string rhsModelKey)
            => (string.Equals(lhsPluginId, rhsPluginId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(lhsModelKey, rhsModelKey, StringComparison.OrdinalIgnoreCase))
               || DeviceMatcher.IsKnownVendorPair(lhsPluginId, lhsModelKey, rhsPluginId, rhsModelKey);
    }

    internal static class CandidatePublisher
    {
        // The providers call Bind under these names too.
        internal static void Apply(IBatteryProviderContext context, DeviceRegistration registration,
            string? verifiedDeviceId = null, string? verifiedDisplayName = null)
            => Bind(context, registration, verifiedDeviceId, verifiedDisplayName);

        internal static void Publish(IBatteryProviderContext context, DeviceRegistration registration,
            string? verifiedDeviceId = null, string? verifiedDisplayName = null)
            => Bind(context, registration, verifiedDeviceId, verifiedDisplayName);

        /// <summary>
        /// Forwards unchanged to Bind exactly as Apply and Publish do; nothing failure-specific
        /// happens here.
        /// </summary>
        internal static void PublishFailure(IBatteryProviderContext context, DeviceRegistration registration,
            string? verifiedDeviceId = null, string? verifiedDisplayName = null)
            => Bind(context, registration, verifiedDeviceId, verifiedDisplayName);

        /// <summary>
        /// The registration is always registered as given first; when it lacks a candidate id and
        /// one is found, a second, confirmed copy is registered after it.
        /// </summary>
        internal static void Bind(IBatteryProviderContext context, DeviceRegistration registration,
            string? verifiedDeviceId = null, string? verifiedDisplayName = null)
        {
            context.RegisterDevice(registration);
            // A registration that already names its candidate is finished after the first
            // RegisterDevice.
            if (!string.IsNullOrWhiteSpace(registration.CandidateDeviceId))
                return;

            // A caller-supplied id skips TryResolveDevice entirely; otherwise the lookup
            // overwrites both out values, replacing any display name the caller passed, and a
            // failed lookup ends the method.
            if (string.IsNullOrWhiteSpace(verifiedDeviceId)
                && !context.TryResolveDevice(registration.PluginId, registration.PhysicalKey,
                    registration.EffectiveRoleKey, out verifiedDeviceId, out verifiedDisplayName))
                return;

            // A lookup can succeed yet yield a blank id, in which case no confirmed copy is
            // registered.
            if (!string.IsNullOrWhiteSpace(verifiedDeviceId))
            {
                // The with-expression builds a new record, so the registration passed in keeps its
                // empty candidate fields.
                DeviceRegistration confirmed = registration with
                {
                    CandidateDeviceId = verifiedDeviceId,
                    CandidateDisplayName = verifiedDisplayName
                };
                context.RegisterDevice(confirmed);
            }
        }
    }
}

namespace EasyBluetooth.Shared.Settings
{
    // Route, role and plugin keys DeviceEntryStore checks for (new: not in the first commit).
    internal static class BluetoothRouteKeys
    {
        internal const string Audio = "audio";
    }

    internal static class BluetoothRoleKeys
    {
        internal const string Selected = "selected";
    }

    internal static class PluginIdentifiers
    {
        /// <summary>
        /// Plugin id kept as a plain literal, unlike the plugin ids DeviceMatcher fetches from
        /// StringTable.
        /// </summary>
        internal const string Vendor14000HeadsetService = "vendor-14000-headset";
    }
}
