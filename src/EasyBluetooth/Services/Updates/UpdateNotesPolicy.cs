/*
 * Decides whether release notes are unread by comparing parsed versions, and picks the stored
 * version that the comparison starts from.
 */
using System;

namespace EasyBluetooth.Services.Updates;

/// <summary>
/// 管理“版本更新日志”是否需要提示的规则。
/// 规则：
/// 1. 只要用户没有真正查看过新版更新日志，就提示。
/// 2. 查看新版日志后，记录当前版本，后续直到下一个新版本发布前都不再提示。
/// </summary>
public static class UpdateNotesPolicy
{
    /// <summary>
    /// Returns the first value that parses, in priority order: last viewed, then legacy
    /// acknowledged, then the running version; e.g. null and "v1.2" give "1.2".
    /// </summary>
    public static string ResolveViewedVersionBaseline(
        string? lastViewedVersion,
        string? legacyAcknowledgedVersion,
        Version currentVersion)
    {
        if (TryParseVersion(lastViewedVersion, out var lastViewed))
        {
            return lastViewed.ToString();
        }

        if (TryParseVersion(legacyAcknowledgedVersion, out var legacyAcknowledged))
        {
            return legacyAcknowledged.ToString();
        }

        return currentVersion.ToString();
    }

    public static bool HasUnreadUpdateNotes(Version? latestVersion, string? viewedVersion)
    {
        // A null latest version or an unparseable viewed version gives false, so missing data
        // never shows a prompt.
        return latestVersion is not null &&
               TryParseVersion(viewedVersion, out var lastViewed) &&
               latestVersion > lastViewed;
    }

    private static bool TryParseVersion(string? value, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(value)) return false;

        // Leading v or V is stripped, so "v2.1.0" parses as 2.1.0, but a suffix such as "-beta"
        // still makes Version.TryParse fail.
        var normalized = value.Trim().TrimStart('v', 'V');
        return Version.TryParse(normalized, out version!);
    }
}
