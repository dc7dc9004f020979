using App.Controls;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization;
using Localization2;

namespace Core;

/// <summary>
/// Gateway to the persisted last-known battery levels, keyed by device source
/// and device id.
/// </summary>
internal static class LastKnownBatteryService
{
    /// <summary>
    /// True when the user is entitled, the setting is on and the entitlement
    /// snapshot is verified.
    /// </summary>
    internal static bool Enabled
    {
        get
        {
            // The cheap setting checks run first, so the service is looked up only for entitled
            // users.
            if (!AuthService.IsVip || !AppSettings.ShowLastKnownBattery) return false;

            EntitlementManager? entitlementManager = EasyBluetooth.App.Current.Services.GetService(typeof(EntitlementManager)) as EntitlementManager;

            // A missing service or an unverified snapshot both count as disabled.
            return entitlementManager?.CurrentSnapshot.Verified ?? false;
        }
    }

    private static readonly LevelCache Cache
        = new(
              static () => AppSettings.LastKnownBatteryCacheJson,
              static json => AppSettings.LastKnownBatteryCacheJson = json,
              static json => AppSettings.LastKnownBatteryCacheRecoveryJson = json,
              static message => Logger.Warn(message, StringTable.bki(),
                                         StringTable.bkJ(), 14));

    /// <summary>
    /// The id is trimmed, so ids that differ only in surrounding spaces share one entry. Key case
    /// is ignored by the cache dictionary.
    /// </summary>
    private static string MakeKey(DeviceSource source, string deviceId)
        => FormattableString.Invariant($"{source}{StringTable.VO()}{deviceId.Trim()}");

    /// <summary>
    /// Razer ids with this prefix are aliases and are never cached under their own id.
    /// </summary>
    private static bool IsUnclaimedAlias(DeviceSource source, string deviceId)
        => source == DeviceSource.Razer && deviceId.StartsWith(StringTable.wX(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies the cached levels of one device id to another id of the
    /// same source.</summary>
    internal static void CopyLevels(
        DeviceSource source, string fromId, string toId)
    {
        // The ids are used without blank or alias checks; LevelCache.Set still drops blank keys.
        Cache.CopyEntries(MakeKey(source, fromId), MakeKey(source, toId));
    }

    /// <summary>
    /// Cached sample for this source and id, or null for blank ids and
    /// unclaimed aliases.
    /// </summary>
    internal static LevelCache.LevelSample? Read(DeviceSource source, string deviceId)
        => !string.IsNullOrWhiteSpace(deviceId) && !IsUnclaimedAlias(source, deviceId)
               ? Cache.Get(MakeKey(source, deviceId))
               : null;

    /// <summary>
    /// Stores a level at its capture time. Blank ids, unclaimed aliases,
    /// out-of-range levels and default times are ignored.
    /// </summary>
    internal static void Write(
        DeviceSource source, string deviceId, int level, DateTimeOffset sampleTime)
    {
        // These checks repeat LevelCache.Set, and the alias check also stops aliases from being
        // written.
        if (string.IsNullOrWhiteSpace(deviceId) || IsUnclaimedAlias(source, deviceId)
            || level is < 0 or > 100 || sampleTime == default)
            return;

        Cache.Set(MakeKey(source, deviceId), level, sampleTime);
    }
}
