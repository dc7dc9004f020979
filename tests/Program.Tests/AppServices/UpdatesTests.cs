/*
 * Tests update checks: picking the newest release for a channel from a changelog, comparing
 * version strings, deciding whether release notes are unread, and falling back between note
 * languages.
 */
using EasyBluetooth.Services.Updates;
using Xunit;

namespace Program.Tests.AppServices;

public class UpdatesTests
{
    [Fact]
    public void LatestApplicableReleaseIsTheHighestVersionPublishedToTheChannel()
    {
        var root = new ChangelogRoot
        {
            Releases =
            [
                new() { Version = "v2.0.9" },
                new() { Version = "2.0.25-beta", Channels = ["official"] },
                new() { Version = "3.0.0", Channels = ["msix"] },
                new() { Version = "garbage" },
            ],
        };

        // 2.0.25-beta beats v2.0.9 because parts compare as numbers (25 > 9). The msix-only 3.0.0
        // is skipped for Official, and "garbage" is picked for neither channel.
        Assert.Equal("2.0.25-beta", ChangelogHelpers.FindLatestApplicableRelease(root, UpdateChannelType.Official)?.Version);
        Assert.Equal("3.0.0", ChangelogHelpers.FindLatestApplicableRelease(root, UpdateChannelType.Msix)?.Version);
        Assert.Null(ChangelogHelpers.FindLatestApplicableRelease(new ChangelogRoot(), UpdateChannelType.Official));
    }

    [Fact]
    public void VersionsCompareNumericallyAndUnreadNotesNeedANewerRelease()
    {
        // A leading "v" is ignored and 10 > 9. An unparsable string sorts below a real version,
        // and build metadata after '+' is ignored.
        Assert.True(VersionHelpers.CompareVersions("v2.0.10", "2.0.9") > 0);
        Assert.True(VersionHelpers.CompareVersions("junk", "0.0.1") < 0);
        Assert.Equal(0, VersionHelpers.CompareVersions("2.1.0+build", "2.1.0"));

        // Notes count as unread only when a viewed version exists and is older than the running
        // one.
        Assert.True(UpdateNotesPolicy.HasUnreadUpdateNotes(new Version(2, 1, 0), "v2.0.9"));
        Assert.False(UpdateNotesPolicy.HasUnreadUpdateNotes(new Version(2, 1, 0), "2.1.0"));
        Assert.False(UpdateNotesPolicy.HasUnreadUpdateNotes(new Version(2, 1, 0), null));
        // With no first value, the second one is used, stripped of its "v".
        Assert.Equal("1.5.0", UpdateNotesPolicy.ResolveViewedVersionBaseline(null, "v1.5.0", new Version(2, 0, 0)));
    }

    [Fact]
    public void ReleaseNotesFallBackToTheOtherLanguage()
    {
        var release = new ChangelogRelease { Notes = ["fixed"], NotesZh = [] };
        Assert.Equal(["fixed"], release.GetDisplayNotes(preferChinese: true));
    }
}
