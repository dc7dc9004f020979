/*
 * Keeps the unread-notes state for the current update channel. Apply recomputes it from a
 * changelog root, MarkLatestViewed clears it, and both raise StateChanged afterwards. The viewed
 * version is stored in AppSettings, not in this object. Apply seeds a baseline before comparing,
 * so on first use only releases newer than the acknowledged or installed version count as unread.
 */
using System;
using App.Controls;
using EasyBluetooth.Models;

namespace EasyBluetooth.Services.Updates;

public sealed class UpdateNotesStateService
{
    private readonly UpdateConfigurationService _configuration;

    public UpdateNotesStateService(UpdateConfigurationService configuration)
    {
        _configuration = configuration;
    }

    public event EventHandler? StateChanged;

    public ChangelogRoot? CurrentRoot { get; private set; }

    public ChangelogRelease? LatestApplicableRelease { get; private set; }

    public bool HasUnreadUpdateNotes { get; private set; }

    public string LatestVersionText => LatestApplicableRelease?.Version?.Trim() ?? string.Empty;

    public void Apply(ChangelogRoot? root)
    {
        CurrentRoot = root;
        LatestApplicableRelease = root is null
            ? null
            : ChangelogHelpers.FindLatestApplicableRelease(root, _configuration.GetChannelType());

        // Must run before the comparison below; a blank setting would fail to parse, and then
        // notes would never be flagged.
        EnsureViewedVersionBaseline();

        var latestVersion = LatestApplicableRelease?.TryParseVersion();
        HasUnreadUpdateNotes = UpdateNotesPolicy.HasUnreadUpdateNotes(
            latestVersion,
            AppSettings.LastViewedChangelogVersion);

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool MarkLatestViewed()
    {
        var latestVersion = LatestApplicableRelease?.TryParseVersion();
        // Returns false without touching settings when there is no applicable release or it yields
        // no version.
        if (latestVersion is null) return false;

        AppSettings.LastViewedChangelogVersion = latestVersion.ToString();
        HasUnreadUpdateNotes = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private static void EnsureViewedVersionBaseline()
    {
        // An existing value is kept even if it does not parse; the baseline is seeded only when
        // the setting is blank.
        if (!string.IsNullOrWhiteSpace(AppSettings.LastViewedChangelogVersion)) return;

        AppSettings.LastViewedChangelogVersion = UpdateNotesPolicy.ResolveViewedVersionBaseline(
            AppSettings.LastViewedChangelogVersion,
            AppSettings.LastAcknowledgedStartupChangelogVersion,
            AppVersionProvider.GetCurrentVersion());
    }
}
