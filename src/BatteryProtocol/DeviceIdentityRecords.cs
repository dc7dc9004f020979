using System;
using System.Collections.Generic;
using EasyBluetooth.Models;

namespace BatteryProtocol
{
    /// <summary>
    /// A provider's claim on a physical device: which plugin sees which physical key under which
    /// route and role, and the device id it proposes once it has verified the device.
    /// </summary>
    public sealed record DeviceRegistration
    {
        public string PluginId { get; set; } = string.Empty;
        public DeviceSource Source { get; set; }
        public string PhysicalKey { get; set; } = string.Empty;
        public ushort VendorId { get; set; }
        public ushort ProductId { get; set; }
        public string? RouteKey { get; set; }
        public string? RoleKey { get; set; }
        public MatchKind MatchType { get; set; }
        public string? ModelKey { get; set; }
        public string? CandidateDeviceId { get; set; }
        public string? CandidateDisplayName { get; set; }
        public bool AllowVidPidFallback { get; set; }
        public bool PromoteHistoricalIdentity { get; set; }
        public bool InvalidateHistoricalIdentity { get; set; }
        public string[] AssociationMembers { get; set; } = [];
        public bool ShowUnknownReceiver { get; set; }

        public string EffectiveRouteKey => IdentityKeys.Route(RouteKey, VendorId, ProductId);
        public string EffectiveRoleKey => IdentityKeys.Role(RoleKey);
    }

    /// <summary>
    /// A provider's confirmation that the device at a physical key is the given device id.
    /// </summary>
    public sealed record BatteryUpdate
    {
        public string PluginId { get; set; } = string.Empty;
        public DeviceSource Source { get; set; }
        public string PhysicalKey { get; set; } = string.Empty;
        public ushort VendorId { get; set; }
        public ushort ProductId { get; set; }
        public string? RouteKey { get; set; }
        public string? RoleKey { get; set; }
        public string ModelKey { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string ConfirmedDeviceId { get; set; } = string.Empty;
        public bool PromoteHistoricalIdentity { get; set; }
        public string[] AssociationMembers { get; set; } = [];

        public string EffectiveRouteKey => IdentityKeys.Route(RouteKey, VendorId, ProductId);
        public string EffectiveRoleKey => IdentityKeys.Role(RoleKey);
    }

    /// <summary>
    /// A confirmed device as the identity store keeps it (serialized to JSON).
    /// </summary>
    public sealed record ResolvedDevice
    {
        public string PluginId { get; init; } = string.Empty;
        public DeviceSource Source { get; init; }
        public ushort VendorId { get; init; }
        public ushort ProductId { get; init; }
        public string RouteKey { get; init; } = string.Empty;
        public string RoleKey { get; init; } = string.Empty;
        public string ModelKey { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string ConfirmedDeviceId { get; init; } = string.Empty;
        public string LastPhysicalKey { get; init; } = string.Empty;
        public DateTimeOffset LastVerifiedUtc { get; init; }
    }

    /// <summary>
    /// A device id to take off the list, valid only while its registry generation is unchanged.
    /// </summary>
    public sealed record DeviceRetirement(string DeviceId, long ScanGeneration);

    /// <summary>
    /// A device the registry learned of from a claim, to be shown before its first reading.
    /// </summary>
    public sealed record DeviceDescriptor2(MatchKind Kind, string PhysicalKey, string DeviceId, string DisplayName, DeviceSource Source);

    public sealed record DeviceChangeSet(IReadOnlyList<DeviceRetirement> Removals, IReadOnlyList<DeviceDescriptor2> Upserts);

    public static class IdentityRecordExtensions
    {
        // A record may not declare a Clone member; callers copy a registration through this.
        public static DeviceRegistration Clone(this DeviceRegistration registration) => registration with { };
    }

    internal static class IdentityKeys
    {
        /// <summary>
        /// A registration without a route key is routed by its VID/PID, e.g. "046d:c539".
        /// </summary>
        internal static string Route(string? routeKey, ushort vendorId, ushort productId)
            => string.IsNullOrWhiteSpace(routeKey) ? $"{vendorId:x4}:{productId:x4}" : routeKey.Trim();

        internal static string Role(string? roleKey)
            => string.IsNullOrWhiteSpace(roleKey) ? "default" : roleKey.Trim();
    }
}
