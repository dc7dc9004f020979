using Localization2;

namespace EasyBluetooth.Services.Updates;

/// <summary>
/// The update channel and the addresses of the update feed and the help pages. The addresses
/// are not part of this source tree: each getter returns an empty string, which every caller
/// treats as "not configured" (no update check, no announcements, no page opened).
/// </summary>
public sealed class UpdateConfigurationService
{
    /// <summary>Packaged (MSIX) builds are updated by the Store, the others by Velopack.</summary>
    public UpdateChannelType GetChannelType()
        => PackageDetector.IsPackaged() ? UpdateChannelType.Msix : UpdateChannelType.Official;

    /// <summary>The Velopack feed; none for the Store channel.</summary>
    public string GetUpdateUrl() => string.Empty;

    public string GetChangelogUrl() => string.Empty;

    public string GetBluetoothAnnouncementsUrl() => string.Empty;

    public string GetTutorialUrl() => string.Empty;

    public string GetSupportedDevicesUrl() => string.Empty;

    public string GetDiscordInviteUrl() => string.Empty;

    public string GetUserNoticeUrl() => string.Empty;
}
