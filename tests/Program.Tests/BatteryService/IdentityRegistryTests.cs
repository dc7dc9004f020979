using BatteryProtocol;
using DeviceProfiles;
using EasyBluetooth.Models;
using Xunit;

namespace Program.Tests.BatteryService;

public class IdentityRegistryTests
{
    private const string Plugin = "test-plugin";

    private static IdentityRegistry NewRegistry(Func<string, string, bool>? isMismatched = null)
    {
        string json = string.Empty;
        return new IdentityRegistry(new DeviceEntryStore(() => json, value => json = value), isMismatched ?? ((_, _) => true));
    }

    private static DeviceRegistration Claim(string physicalKey, string? candidateId = null, string? name = null) => new()
    {
        PluginId = Plugin,
        Source = DeviceSource.Logitech,
        PhysicalKey = physicalKey,
        VendorId = 0x046D,
        ProductId = 0xC539,
        RoleKey = "receiver",
        ModelKey = "model-1",
        CandidateDeviceId = candidateId,
        CandidateDisplayName = name,
        MatchType = MatchKind.Candidate
    };

    private static BatteryUpdate Confirm(string physicalKey, string deviceId, bool promoteHistorical = false) => new()
    {
        PluginId = Plugin,
        Source = DeviceSource.Logitech,
        PhysicalKey = physicalKey,
        VendorId = 0x046D,
        ProductId = 0xC539,
        RoleKey = "receiver",
        ModelKey = "model-1",
        DisplayName = "Mouse",
        ConfirmedDeviceId = deviceId,
        PromoteHistoricalIdentity = promoteHistorical
    };

    [Fact]
    public void ClaimWithNamedIdIsAnnouncedOnceAndConfirmationResolves()
    {
        var registry = NewRegistry();
        registry.ApplyClaim(Claim("pk-1", "dev-1", "Mouse"));
        registry.ApplyClaim(Claim("pk-1", "dev-1", "Mouse"));

        var changes = registry.CollectChanges();
        var upsert = Assert.Single(changes.Upserts);
        Assert.Equal(("dev-1", "Mouse", "pk-1"), (upsert.DeviceId, upsert.DisplayName, upsert.PhysicalKey));
        Assert.Empty(registry.CollectChanges().Upserts);

        Assert.False(registry.TryResolveEntry(Plugin, "pk-1", "receiver", out _));
        Assert.Empty(registry.ConfirmRecord(Confirm("pk-1", "dev-1"), DateTimeOffset.UtcNow));
        Assert.True(registry.TryResolveEntry(Plugin, "pk-1", "receiver", out var resolved));
        Assert.Equal(("dev-1", "Mouse"), (resolved.ConfirmedDeviceId, resolved.DisplayName));
        Assert.False(registry.TryResolveEntry(Plugin, "pk-2", "receiver", out _));
        Assert.Equal(new[] { "dev-1" }, registry.GetDeviceIdsForProvider(Plugin));
    }

    [Fact]
    public void ConfirmingAnotherIdPromotesTheCandidateAndDropsItsLateReadings()
    {
        var registry = NewRegistry();
        registry.ApplyClaim(Claim("pk-1", "fallback-1", "Mouse"));
        long staleRevision = -1;
        registry.Register(Plugin, DeviceSource.Logitech, "Mouse", "fallback-1", 50, false, false, true, false, DateTimeOffset.UtcNow, report => staleRevision = report!.IdentityRevision);

        var promotion = Assert.Single(registry.ConfirmRecord(Confirm("pk-1", "serial-1"), DateTimeOffset.UtcNow));
        Assert.Equal(("fallback-1", "serial-1"), (promotion.OldDeviceId, promotion.ConfirmedDeviceId));
        Assert.Null(promotion.Retirement);

        bool applied = false;
        registry.Register(Plugin, DeviceSource.Logitech, "Mouse", "fallback-1", 40, false, false, true, false, DateTimeOffset.UtcNow, _ => applied = true);
        Assert.False(applied);
        Assert.False(registry.RunIfCurrent("fallback-1", staleRevision, () => applied = true));
        Assert.False(applied);

        BatteryReport2? report = null;
        registry.Register(Plugin, DeviceSource.Logitech, "Mouse", "serial-1", 40, false, false, true, false, DateTimeOffset.UtcNow, value => report = value);
        Assert.NotNull(report);
        Assert.True(registry.RunIfCurrent("serial-1", report!.IdentityRevision, () => applied = true));
        Assert.True(applied);
    }

    [Fact]
    public void ReplacedSavedIdIsRetiredUnlessPromotedAndMismatchedIdsAreKept()
    {
        var registry = NewRegistry();
        registry.ConfirmRecord(Confirm("pk-1", "old-id"), DateTimeOffset.UtcNow);

        var retired = Assert.Single(registry.ConfirmRecord(Confirm("pk-1", "new-id"), DateTimeOffset.UtcNow));
        Assert.NotNull(retired.Retirement);
        Assert.Equal("old-id", retired.Retirement!.DeviceId);
        bool removed = false;
        registry.Retire(retired.Retirement, () => removed = true);
        Assert.True(removed);

        var promoted = Assert.Single(registry.ConfirmRecord(Confirm("pk-1", "third-id", promoteHistorical: true), DateTimeOffset.UtcNow));
        Assert.Null(promoted.Retirement);

        var keeping = NewRegistry((_, oldId) => !oldId.StartsWith("model:"));
        keeping.ConfirmRecord(Confirm("pk-1", "model:a"), DateTimeOffset.UtcNow);
        Assert.Empty(keeping.ConfirmRecord(Confirm("pk-1", "serial-2"), DateTimeOffset.UtcNow));
    }

    [Fact]
    public void RetirementIsVoidOnceTheDeviceIsClaimedAgain()
    {
        var registry = NewRegistry();
        registry.ApplyClaim(Claim("pk-1", "dev-1", "Mouse"));
        var invalidating = Claim("pk-1", "dev-2", "Mouse") with { InvalidateHistoricalIdentity = true };
        registry.ConfirmRecord(Confirm("pk-1", "dev-1"), DateTimeOffset.UtcNow);
        registry.CollectChanges();

        registry.ApplyClaim(invalidating);
        var retirement = Assert.Single(registry.CollectChanges().Removals);
        Assert.Equal("dev-1", retirement.DeviceId);

        registry.ApplyClaim(Claim("pk-1", "dev-1", "Mouse"));
        bool removed = false;
        registry.Retire(retirement, () => removed = true);
        Assert.False(removed);
    }
}
