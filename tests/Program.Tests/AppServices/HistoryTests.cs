/*
 * Tests the battery history cache, its alias linking, the estimator on a single sample, and the
 * last-known level cache with its backup of unreadable JSON. Each history test uses fresh
 * GUID-suffixed device ids, so samples saved by other runs cannot match. One test reads through a
 * second cache instance to show the history outlives the first object. The level cache test drives
 * its storage through four delegates (read, write, backup, warning) so what it saves and reports
 * can be checked directly.
 */
using Core;
using Xunit;

namespace Program.Tests.AppServices;

public class HistoryTests
{
    [Fact]
    public async Task RecordedSampleReadsBackOncePerFiveMinutesAndOneSampleGivesNoEstimate()
    {
        var cache = new BatteryHistoryCache();
        string device = "dev-" + Guid.NewGuid().ToString("N");

        // The three samples arrive moments apart, and only the first, 80, is read back; neither 70
        // nor 150 is kept.
        await cache.RecordSampleAsync(null, device, 80, "Connected");
        await cache.RecordSampleAsync(null, device, 70, "Connected");
        await cache.RecordSampleAsync(null, device, 150, "Connected");

        var samples = await cache.GetHistoryAsync(null, device, DateTimeOffset.Now.AddHours(-1));
        Assert.Equal(80, Assert.Single(samples).BatteryLevel);
        // A start time one hour ahead excludes the sample just written.
        Assert.Empty(await cache.GetHistoryAsync(null, device, DateTimeOffset.Now.AddHours(1)));
        // After a restart the same id in other letter casing reads the same saved history.
        Assert.Single(await new BatteryHistoryCache().GetHistoryAsync(null, device.ToUpperInvariant(), DateTimeOffset.Now.AddHours(-1)));

        // With one stored sample, the estimator reports the count but no estimate.
        BatteryEstimate estimate = await new BatteryEstimator(cache).EstimateAsync(null!, device, TimeSpan.Zero);
        Assert.False(estimate.IsAvailable);
        Assert.Equal(1, estimate.SampleCount);
    }

    [Fact]
    public async Task LinkedAliasSharesTheCanonicalHistory()
    {
        var cache = new BatteryHistoryCache();
        string alias = "alias-" + Guid.NewGuid().ToString("N");
        string canonical = "canon-" + Guid.NewGuid().ToString("N");

        await cache.RecordSampleAsync(null, alias, 55, "Connected");
        await cache.LinkAliasAsync(alias, canonical);

        Assert.Equal(55, Assert.Single(await cache.GetHistoryAsync(null, canonical, DateTimeOffset.Now.AddHours(-1))).BatteryLevel);
        // Passing the alias in both positions still resolves to the one recorded sample.
        Assert.Single(await cache.GetHistoryAsync(alias, alias, DateTimeOffset.Now.AddHours(-1)));
    }

    [Fact]
    public async Task AliasLinkedToAnAliasIsMergedIntoTheHistoryItsReadsResolveTo()
    {
        var cache = new BatteryHistoryCache();
        string first = "first-" + Guid.NewGuid().ToString("N");
        string second = "second-" + Guid.NewGuid().ToString("N");
        string canonical = "canon-" + Guid.NewGuid().ToString("N");

        await cache.RecordSampleAsync(null, first, 55, "Connected");
        await cache.LinkAliasAsync(first, canonical);
        await cache.RecordSampleAsync(null, second, 60, "Connected");
        // second is linked to first, which already points at canonical, so reads of second see
        // both samples in recorded order: 55, then 60.
        await cache.LinkAliasAsync(second, first);

        var samples = await cache.GetHistoryAsync(null, second, DateTimeOffset.Now.AddHours(-1));
        Assert.Equal(new[] { 55, 60 }, samples.Select(sample => sample.BatteryLevel));
    }

    [Fact]
    public void LastKnownLevelKeepsTheNewestSampleAndBacksUpUnreadableJsonOnce()
    {
        string? stored = "{not json";
        var backups = new List<string>();
        var warnings = new List<string>();
        var cache = new LevelCache(() => stored, json => stored = json, backups.Add, warnings.Add);
        var t0 = new DateTimeOffset(2025, 1, 1, 8, 0, 0, TimeSpan.FromHours(8));

        Assert.Null(cache.Get("Razer|mouse"));
        cache.Set("Razer|mouse", 40, t0);
        // An older timestamp does not replace the newer sample.
        cache.Set("Razer|mouse", 90, t0.AddMinutes(-1));
        // 101 is out of range, so the level stays 40.
        cache.Set("Razer|mouse", 101, t0.AddMinutes(1));

        // Lookup ignores key case, and 08:00 at +08:00 is stored as 00:00 UTC.
        Assert.Equal(new LevelCache.LevelSample(40, t0.ToUniversalTime()), cache.Get("razer|MOUSE"));
        // The unreadable text goes to the backup delegate once, however many Set calls follow.
        Assert.Equal(["{not json"], backups);
        Assert.Single(warnings);

        // A new cache reading what the write delegate saved finds the same level.
        var reloaded = new LevelCache(() => stored, _ => { }, _ => { }, _ => { });
        Assert.Equal(40, reloaded.Get("Razer|mouse")?.Level);
    }
}
