using System.Text.Json.Serialization;

namespace EasyBluetooth.Services.Updates;

/// <summary>The changelog document: every release, newest or oldest first.</summary>
public sealed class ChangelogRoot
{
    [JsonPropertyName("releases")]
    public List<ChangelogRelease>? Releases { get; set; }
}

public sealed class ChangelogRelease
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("date")]
    public string? Date { get; set; }

    /// <summary>The channels the release was published to; none means every channel.</summary>
    [JsonPropertyName("channels")]
    public List<string>? Channels { get; set; }

    [JsonPropertyName("notes")]
    public List<string>? Notes { get; set; }

    [JsonPropertyName("notesZh")]
    public List<string>? NotesZh { get; set; }

    public Version? TryParseVersion() => VersionHelpers.TryParseVersion(Version);

    /// <summary>The notes in the preferred language, else in the other one.</summary>
    public IReadOnlyList<string> GetDisplayNotes(bool preferChinese)
    {
        var preferred = preferChinese ? NotesZh : Notes;
        var other = preferChinese ? Notes : NotesZh;
        return (preferred is { Count: > 0 } ? preferred : other) ?? new List<string>();
    }
}

public static class ChangelogHelpers
{
    public static bool IsReleaseApplicableToChannel(ChangelogRelease release, UpdateChannelType channel)
        => release.Channels is not { Count: > 0 }
           || release.Channels.Any(c => string.Equals(c?.Trim(), channel.ToString(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The applicable release with the highest parseable version, or null.</summary>
    public static ChangelogRelease? FindLatestApplicableRelease(ChangelogRoot root, UpdateChannelType channel)
        => root.Releases?
            .Where(r => r != null && IsReleaseApplicableToChannel(r, channel) && r.TryParseVersion() != null)
            .OrderByDescending(r => r.TryParseVersion())
            .FirstOrDefault();
}
