/*
 * Picks which important announcement to show next and decides whether an announcement's channel
 * matches the current mode. Both are pure functions over `BluetoothAnnouncement` data, with no
 * shared state.
 */
using System.Text.Json;
using EasyBluetooth.Models;
using Localization;

namespace Localization2;

public static class AnnouncementSelector
{
    public static long? GetLatestUnseenId(IEnumerable<BluetoothAnnouncement>? announcements, ISet<long>? notifiedAnnouncementIds, long minAnnouncementId)
    {
        // Null items, non-positive ids, unimportant items and already notified ids are filtered
        // out. The rest are ordered newest first by `PublishTime`, with a missing time sorting
        // last, and ties go to the higher `Id`.
        var candidate = (announcements ?? [])
            .Where(item => item is not null
                           && item.Id > 0
                           && item.IsImportant
                           && (notifiedAnnouncementIds is null || !notifiedAnnouncementIds.Contains(item.Id)))
            .OrderByDescending(item => item.PublishTime ?? DateTimeOffset.MinValue)
            .ThenByDescending(item => item.Id)
            .FirstOrDefault();
        // Only the single newest candidate is compared with `minAnnouncementId`. For example, with
        // id 5 published later than id 9 and a minimum of 6, candidate 5 is chosen and null is
        // returned.
        if (candidate is null || candidate.Id < minAnnouncementId)
        {
            return null;
        }
        return candidate.Id;
    }
}

public static class ChannelFilter
{
    public static bool MatchesChannel(BluetoothAnnouncement? announcement, bool allowMini)
    {
        if (announcement is null)
        {
            return false;
        }
        var targetPage = announcement.Channel?.Trim();
        // A blank channel or the first constant matches in both modes. The second constant matches
        // only when `allowMini` is false and the third only when it is true. Any other value never
        // matches.
        if (string.IsNullOrEmpty(targetPage)
            || string.Equals(targetPage, StringTable.bGP(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (string.Equals(targetPage, StringTable.bGp(), StringComparison.OrdinalIgnoreCase))
        {
            return !allowMini;
        }
        if (string.Equals(targetPage, StringTable.bGQ(), StringComparison.OrdinalIgnoreCase))
        {
            return allowMini;
        }
        return false;
    }
}
