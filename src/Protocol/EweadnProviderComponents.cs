/*
 * Builds a fixed catalogue of keyboard and mouse rows keyed by USB vendor and product id, and
 * tracks the identity of one dongle endpoint as battery replies arrive. KnownDeviceList yields the
 * keyboards, then the mice, then every frequency model from ProductCatalog under one shared id
 * pair. EweadnDeviceTracker keeps the confirmed device id, model and reply path for one physical
 * key. ApplyReport updates that state from each reply, withdrawing a stale identity before
 * confirming a new one, and ApplyCandidate re-registers presence between replies. Identities
 * already stored by the context are looked up through TryResolveIdentity, which accepts only the
 * shapes BuildDeviceId produces or a legacy bare id.
 */
using System;
using System.Collections.Generic;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;


namespace Protocol;

/// <summary>
/// Rows are produced lazily, so the tables are built only when enumeration starts. A name can
/// repeat under several id pairs, and an id pair can repeat under several names, so neither is
/// unique on its own.
/// </summary>
internal static class KnownDeviceList
{
    /// <summary>
    /// Enumerates USB ids that should return HID keyboard/mouse model rows.
    /// </summary>
    internal static IEnumerable<DeviceEntry> GetKnownDevices()
    {
        (string name, ushort vid, ushort pid)[] keyboards = new[]
        {
            (StringTable.KeyboardModel1(), (ushort)3141, (ushort)65273), (StringTable.KeyboardModel2(), (ushort)3141, (ushort)65273),
            (StringTable.KeyboardModel3(), (ushort)3141, (ushort)65274), (StringTable.KeyboardModel4(), (ushort)3141, (ushort)65278),
            (StringTable.KeyboardModel5(), (ushort)3141, (ushort)65278), (StringTable.KeyboardModel6(), (ushort)3141, (ushort)65278),
            (StringTable.KeyboardModel7(), (ushort)3141, (ushort)65278), (StringTable.KeyboardModel8(), (ushort)3141, (ushort)65276),
            (StringTable.KeyboardModel9(), (ushort)3141, (ushort)65278), (StringTable.KeyboardModel10(), (ushort)3141, (ushort)65278),
            (StringTable.KeyboardModel11(), (ushort)3141, (ushort)32946), (StringTable.KeyboardModel12(), (ushort)1452, (ushort)591),
            (StringTable.KeyboardModel13(), (ushort)1452, (ushort)591), (StringTable.KeyboardModel14(), (ushort)14126, (ushort)4204),
            (StringTable.KeyboardModel14(), (ushort)9610, (ushort)727), (StringTable.KeyboardModel15(), (ushort)14126, (ushort)4204),
            (StringTable.KeyboardModel15(), (ushort)14126, (ushort)4309), (StringTable.KeyboardModel16(), (ushort)9610, (ushort)563),
            (StringTable.KeyboardModel17(), (ushort)9610, (ushort)728), (StringTable.KeyboardModel18(), (ushort)13652, (ushort)64009),
            (StringTable.KeyboardModel19(), (ushort)13652, (ushort)64009), (StringTable.KeyboardModel20(), (ushort)13652, (ushort)64009),
            (StringTable.KeyboardModel21(), (ushort)13652, (ushort)64009)
        };
        foreach ((string name, ushort vid, ushort pid) in keyboards)
        {
            yield return new DeviceEntry(name, DeviceType.Keyboard, vid, pid);
        }

        (string name, ushort vid, ushort pid)[] mice = new[]
        {
            (StringTable.MouseModel1(), (ushort)13652, (ushort)64309), (StringTable.MouseModel2(), (ushort)13652, (ushort)64309),
            (StringTable.MouseModel3(), (ushort)13652, (ushort)64309), (StringTable.MouseModel4(), (ushort)13652, (ushort)64309),
            (StringTable.MouseModel5(), (ushort)13652, (ushort)64325), (StringTable.MouseModel5(), (ushort)13652, (ushort)64328),
            (StringTable.MouseModel6(), (ushort)13652, (ushort)64351), (StringTable.MouseModel7(), (ushort)13652, (ushort)62879),
            (StringTable.MouseModel7(), (ushort)13652, (ushort)62898), (StringTable.MouseModel7(), (ushort)13652, (ushort)62901),
            (StringTable.MouseModel8(), (ushort)43173, (ushort)8789), (StringTable.MouseModel9(), (ushort)42752, (ushort)33557),
            (StringTable.MouseModel10(), (ushort)2205, (ushort)1583), (StringTable.MouseModel11(), (ushort)46756, (ushort)16529),
            (StringTable.MouseModel12(), (ushort)46756, (ushort)16577)
        };
        foreach ((string name, ushort vid, ushort pid) in mice)
        {
            yield return new DeviceEntry(name, DeviceType.Mouse, vid, pid);
        }

        // All frequency models share one vendor/product pair, so only the name tells these rows
        // apart.
        foreach (BatteryProtocol2.PowerModel frequencyModel in ProductCatalog.FreqModels)
        {
            yield return new DeviceEntry(frequencyModel.Name, DeviceType.Mouse, 0xA8A5, 0x2255);
        }
    }

    internal sealed record DeviceEntry(string Name, DeviceType Type, ushort Vid, ushort Pid);
}

/// <summary>
/// Resolved model-name and non-negotiable Eweadn presence state for one
/// fixed dongle.
/// </summary>
internal sealed class EweadnDeviceTracker
{
    /// <summary>
    /// The physical key is part of the presence registration and is the suffix of every device id
    /// this tracker builds or accepts.
    /// </summary>
    private string physicalKey;
    private ushort vendorId, productId;
    private const string PluginPrefix = "eweadn-2.4g-plugin";

    /// <summary>
    /// Set only by a reply that carries both a model and a percent. It is cleared together with
    /// confirmedModel and PreferredPath when the identity changes or a Foreign reply arrives.
    /// </summary>
    private string confirmedDeviceId;
    private BatteryProtocol2.PowerModel confirmedModel;
    /// <summary>
    /// Becomes true after a reply with a model and false after a Foreign reply without one. Other
    /// replies leave it unchanged.
    /// </summary>
    private bool hasResolvedModel;
    private byte requestCount;

    public EweadnDeviceTracker(string physicalKey, ushort vid, ushort pid)
    {
        this.physicalKey = physicalKey;
        vendorId = vid;
        productId = pid;
    }

    /// <summary>
    /// The path of the reply that last confirmed a model. It is null again once that identity is
    /// withdrawn.
    /// </summary>
    internal string PreferredPath { get; private set; }

    internal long NextQueryAt { get; set; }

    /// <summary>
    /// The first call returns 1. The byte counter wraps from 255 back to 0 in the default unchecked
    /// context.
    /// </summary>
    internal byte NextRequestCount() => ++requestCount;

    /// <summary>
    /// Each access builds a fresh registration, so the `with` copies below never alter a shared
    /// instance. VID/PID fallback and historical promotion stay off for this endpoint.
    /// </summary>
    private global::BatteryProtocol.DeviceRegistration Presence => new()
    {
        PluginId = StringTable.EweadnPluginId(),
        Source = DeviceSource.Eweadn,
        PhysicalKey = physicalKey,
        VendorId = vendorId,
        ProductId = productId,

        AllowVidPidFallback = false,
        PromoteHistoricalIdentity = false
    };

    /// <summary>
    /// Reasserts a recently identified non-negotiable endpoint when a
    /// periodic scan deliberately cannot ask it for its model name yet.
    /// </summary>
    internal void ApplyCandidate(EasyBluetooth.Services.Providers.IBatteryProviderContext context)
    {
        // The in-memory confirmation wins, and the context is asked only when nothing is
        // confirmed. If that lookup fails, both candidate fields are registered as null.
        string deviceId = confirmedDeviceId;
        string modelName = confirmedModel?.Name;
        if (deviceId == null && TryResolveIdentity(context, out string resolvedDeviceId,
                out string resolvedModelName))
        {
            deviceId = resolvedDeviceId;
            modelName = resolvedModelName;
        }

        context.RegisterDevice(Presence with
        {
            CandidateDeviceId = deviceId,
            CandidateDisplayName = modelName
        });
    }

    /// <summary>
    /// Besides answering, the lookup can register an invalidation when the stored id has an
    /// unexpected shape.
    /// </summary>
    internal bool IsKnown(EasyBluetooth.Services.Providers.IBatteryProviderContext context) =>
        hasResolvedModel || TryResolveIdentity(context, out _, out _);

    internal void ApplyReport(
        EasyBluetooth.Services.Providers.IBatteryProviderContext context,
        BatteryReports.DeviceReport reply,
        int? rssi)
    {
        BatteryProtocol2.BatteryStatus2 result = reply.Reply;
        BatteryProtocol2.PowerModel model = result.Model;

        /// Concrete models are the final authority even if firmware also
        /// sets Foreign=1; the generic endpoint itself stays non-negotiable.
        if (result.Foreign || model != null)
        {
            // A reply that is neither Foreign nor carries a model leaves the previous flag
            // untouched.
            hasResolvedModel = model != null;
        }

        // For example, a model with the default key gives prefix+physicalKey, and any other key
        // gives prefix+key+separator+physicalKey.
        string identity = model == null ? null : BuildDeviceId(model);
        TryResolveIdentity(context, out string resolvedDeviceId, out string resolvedDisplayName);
        // A failed lookup yields an empty id, which is mapped to null here so it never counts as a
        // confirmed identity.
        string confirmedIdentity = confirmedDeviceId ?? (string.IsNullOrEmpty(resolvedDeviceId)
            ? null
            : resolvedDeviceId);

        /// A response can change model while the dongle's identity remains
        /// the same; the stale identity is then withdrawn.
        if (result.Foreign || (identity != null && confirmedIdentity != null &&
            identity != confirmedIdentity))
        {
            // A Foreign reply always takes this path, even with nothing confirmed. Otherwise the
            // path is taken only when both identities exist and differ: a confirmed id for model A
            // followed by a reply for model B withdraws A.
            context.RegisterDevice(Presence with
            {
                InvalidateHistoricalIdentity = true
            });
            if (confirmedIdentity != null)
            {
                context.RemoveDevice(confirmedIdentity);
            }

            confirmedDeviceId = null;
            confirmedModel = null;
            PreferredPath = null;
            // Emptied so the RSSI-only branch at the end cannot publish under the withdrawn id.
            resolvedDeviceId = string.Empty;
            if (!result.Foreign)
            {
                // The confirmed fields were just cleared, so ApplyCandidate asks the context again
                // before registering presence.
                ApplyCandidate(context);
            }
        }

        // Only a reply with both a model and a percent confirms an identity. A model without a
        // percent still triggers the withdrawal above, but it confirms nothing.
        if (model != null && result.Percent is int percent)
        {
            // These fields must be set before ApplyCandidate runs, so the candidate carries the
            // new identity instead of a looked-up one.
            confirmedDeviceId = identity;
            confirmedModel = model;
            PreferredPath = reply.Path;
            ApplyCandidate(context);
            context.ApplyRegistry(new global::BatteryProtocol.BatteryUpdate
            {
                PluginId = Presence.PluginId,
                Source = DeviceSource.Eweadn,
                PhysicalKey = physicalKey,
                VendorId = vendorId,
                ProductId = productId,
                ModelKey = model.Key,
                DisplayName = model.Name,
                ConfirmedDeviceId = confirmedDeviceId,
                PromoteHistoricalIdentity = false
            });
            if (rssi != null)
            {
                context.NotifyBatteryLevel(confirmedDeviceId, rssi.Value);
            }

            // The status text follows the charging flag, and the same flag is passed through with
            // the percent.
            context.UpsertDevice(model.Name, confirmedDeviceId, percent,
                result.Charging
                ? StringTable.ChargingStatus()
                : StringTable.ConnectedStatus(),
                DeviceSource.Eweadn,
                false, false, false, result.Charging, false, null);
            return;
        }

        // This covers a reply with no usable model or percent while an identity is still
        // confirmed. Connected status is republished under the last confirmed model name.
        if (!result.Foreign && confirmedDeviceId != null)
        {
            if (rssi != null)
            {
                context.NotifyBatteryLevel(confirmedDeviceId, rssi.Value);
            }

            global::Core.BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, confirmedModel.Name, confirmedDeviceId, DeviceSource.Eweadn,
                StringTable.ConnectedStatus());
            return;
        }

        // This is the last fallback when nothing is confirmed. It publishes only when an RSSI
        // value is present and the stored identity resolved and was not emptied above.
        if (rssi != null && !string.IsNullOrEmpty(resolvedDeviceId))
        {
            context.NotifyBatteryLevel(resolvedDeviceId, rssi.Value);
            global::Core.BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, resolvedDisplayName, resolvedDeviceId,
                DeviceSource.Eweadn, StringTable.ConnectedStatus());
        }
    }

    /// <summary>
    /// Withdraws the identity confirmed for this endpoint.
    /// </summary>
    internal void ClearConfirmedDevice(EasyBluetooth.Services.Providers.IBatteryProviderContext context)
    {
        // Only the context entry is removed; the tracker's own fields keep their values.
        if (confirmedDeviceId != null)
        {
            context.RemoveDevice(confirmedDeviceId);
        }
    }

    private bool TryResolveIdentity(
        EasyBluetooth.Services.Providers.IBatteryProviderContext context,
        out string deviceId,
        out string displayName)
    {
        // The lookup is keyed by plugin id, physical key and the presence role key.
        if (context.TryResolveDevice(
                StringTable.EweadnPluginId(),
                physicalKey,
                Presence.EffectiveRoleKey,
                out deviceId,
                out displayName))
        {
            /// Preserve a valid model-specific identity and migrate only a
            /// legacy bare endpoint whose catalogue VID/PID is otherwise known.
            string legacyIdentity = PluginPrefix + physicalKey;
            // A bare prefix+physicalKey id is accepted only when the vendor/product pair is a
            // modern device.
            bool legacyBareEndpoint =
                PacketFormat.ModernProtocol.IsModernDevice(vendorId, productId) && deviceId
                .Equals(legacyIdentity, StringComparison.OrdinalIgnoreCase);

            // The id must have the prefix, end in separator+physicalKey and be longer than the
            // bare id plus one character. With model key length m and separator length s, that
            // requires m+s of at least 2.
            bool validSuffix = deviceId.Length > legacyIdentity.Length + 1 &&
                deviceId.StartsWith(PluginPrefix, StringComparison.OrdinalIgnoreCase) &&
                deviceId.EndsWith(StringTable.IdSeparator() + physicalKey,
                    StringComparison.OrdinalIgnoreCase);

            if (legacyBareEndpoint || validSuffix)
            {
                return true;
            }

            // A stored id in neither accepted shape has its historical identity invalidated, and
            // the lookup is then treated as failed.
            context.RegisterDevice(Presence with
            {
                InvalidateHistoricalIdentity = true
            });
        }

        // On failure both outputs are empty strings, not null, which is why callers test with
        // string.IsNullOrEmpty.
        deviceId = displayName = string.Empty;
        return false;
    }

    /// <summary>
    /// Canonical model address without creating address-free or prefix-only IDs.
    /// </summary>
    private string BuildDeviceId(BatteryProtocol2.PowerModel model) =>
        model.Key == StringTable.DefaultModelKey()
        ? PluginPrefix + physicalKey
        : PluginPrefix + model.Key + StringTable.IdSeparator() + physicalKey;
}
