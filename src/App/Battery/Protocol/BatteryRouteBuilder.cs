/*
 * Registers one device candidate with the owner context for each distinct HID identity token.
 * Every registration shares the same product, route, role and candidate fields and differs only in
 * its physical key.
 */
using System.Collections.Concurrent;
using BatteryProtocol;
using DeviceProfiles;
using EasyBluetooth.Models;
using EasyBluetooth.Services.BlFeatures;
using EasyBluetooth.Services.Providers;
using EasyBluetooth.Services.Shared;

namespace App.Battery.Protocol;

internal static class BatteryRouteBuilder
{
    public static void RegisterDeviceCandidates(IBatteryProviderContext ownerContext, ushort productId, string resolvedDeviceId, string? modelName, bool aliasFound, IEnumerable<string> additionalHidIdentityTokens, string? roleKey = null)
    {
        // Tokens that differ only by letter case collapse into one registration, and an empty
        // sequence registers nothing.
        foreach (var hidIdentityToken in additionalHidIdentityTokens.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The route key uses the raw product id and the role key uses its canonical id, both
            // as four uppercase hex digits, so 0xA5 becomes "00A5". A caller-supplied roleKey
            // replaces that role key. Historical identity is promoted only when the resolved id
            // lacks the Bluetooth prefix.
            ownerContext.RegisterDevice(new DeviceRegistration
            {
                PluginId = RazerV1Identity.PluginId,
                Source = DeviceSource.Razer,
                PhysicalKey = hidIdentityToken,
                VendorId = 5426,
                ProductId = productId,
                RouteKey = $"{RazerV1Identity.RouteKeyPrefix}{productId:X4}",
                RoleKey = roleKey ?? $"{RazerV1Identity.RoleKeyPrefix}{ProductCatalog.ResolveCanonicalPid(productId):X4}",
                MatchType = aliasFound ? MatchKind.ExpectedIdentity : MatchKind.ModelName,
                ModelKey = aliasFound ? modelName : null,
                CandidateDeviceId = resolvedDeviceId,
                CandidateDisplayName = modelName,
                PromoteHistoricalIdentity = !resolvedDeviceId.StartsWith(RazerV1Identity.BluetoothDevicePrefix, StringComparison.OrdinalIgnoreCase),
            });
        }
    }
}
