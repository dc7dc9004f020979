/*
 * Covers the plugin marketplace item view model. It copies its enabled state from a plugin,
 * searches id, brand, keywords and supported devices without regard to case, and follows an add-on
 * policy when run against a real BatteryMonitor. The fake plugin supplies only a manifest and an
 * enabled flag. The add-on test builds the monitor from stub inputs and an entitlement service
 * whose ownership changes only when a snapshot is applied. The tests call UpdateFromPlugin again
 * after each enable change to refresh the item.
 */
using System.Runtime.CompilerServices;
using App.Controls;
using BatteryMonitoring;
using Core;
using EasyBluetooth.ViewModels;
using EasyBluetooth.Services.Providers;
using Localization2;
using UsbCapture;
using Xunit;
using DeviceBatteryReader = App.Controls.DeviceBatteryReader;

namespace Program.Tests.Windows2;

// Shares the plugin settings with BatteryMonitorTests, so the two never run at the same time.
[Collection("App service state")]
public class MarketplaceTests
{
    /// <summary>
    /// These tests never ask this plugin for a battery provider, so the factory throws.
    /// </summary>
    private sealed class FakePlugin(PluginManifest metadata) : PluginBase
    {
        public PluginManifest Metadata { get; } = metadata;
        public bool IsEnabled { get; set; }
        public IBatteryProvider CreateBatteryProvider() => throw new NotSupportedException();
    }

    /// <summary>
    /// Is24GPlugin set here surfaces on the item as IsAddonRequired, as the first test asserts.
    /// </summary>
    private static PluginManifest Manifest() => new()
    {
        Id = "acme.dongle",
        BrandName = "Acme",
        Is24GPlugin = true,
        SearchKeywords = new[] { "Roadrunner" },
        SupportedDevices = new[] { "Acme M1 Mouse" }
    };

    [Fact]
    public void ItemTakesEnabledStateFromThePluginAndKeepsTheAddonFlag()
    {
        var plugin = new FakePlugin(Manifest()) { IsEnabled = true };
        var item = new PluginMarketplaceItemViewModel(plugin.Metadata);
        item.UpdateFromPlugin(plugin);

        Assert.Equal("acme.dongle", item.PluginId);
        Assert.True(item.IsEnabled);
        Assert.True(item.IsAddonRequired);

        plugin.IsEnabled = false;
        item.UpdateFromPlugin(plugin);
        Assert.False(item.IsEnabled);
    }

    /// <summary>
    /// Keywords are trimmed and compared ignoring case. ROADRUNNER hits a search keyword, "m1
    /// mouse" part of a supported device name and DONGLE part of the id, and an empty keyword
    /// matches.
    /// </summary>
    [Theory]
    [InlineData("acme", true)]
    [InlineData("  ROADRUNNER ", true)]
    [InlineData("m1 mouse", true)]
    [InlineData("DONGLE", true)]
    [InlineData("", true)]
    [InlineData("logitech", false)]
    public void SearchMatchesIdBrandKeywordsAndDevicesIgnoringCase(string keyword, bool expected)
    {
        var item = new PluginMarketplaceItemViewModel(Manifest());
        Assert.Equal(expected, item.MatchesSearch(keyword));
    }

    [Fact]
    public void SearchToleratesAManifestWithoutKeywordLists()
    {
        // Here the keyword and device lists are left unset, and the search must still return false
        // rather than throw.
        var item = new PluginMarketplaceItemViewModel(new PluginManifest { Id = "x", BrandName = "Brand" });
        Assert.False(item.MatchesSearch("mouse"));
        Assert.Equal("Brand", item.BrandName);
    }

    /// <summary>
    /// Input stub that reports failure with a zero count.
    /// </summary>
    private sealed class NoInput : IPortReader
    {
        public bool TryReadCount(out uint count)
        {
            count = 0;
            return false;
        }
    }

    [Fact]
    public async Task AddonPluginStartsOffUnpaidMayBeTriedAndShowsThePurchaseOnceApplied()
    {
        // Unpaid until the program's own entitlement class applies a snapshot that owns the add-on.
        var addon = (AddonEntitlementService)RuntimeHelpers.GetUninitializedObject(typeof(AddonEntitlementService));
        // The same addon instance goes to the monitor and to UpdateAddonPolicy, so one
        // ApplySnapshot call changes ownership for both.
        using var monitor = new BatteryMonitor(new DeviceBatteryReader(), new BatteryHistoryCache(), addon,
            new IdleMonitor(new NoInput(), () => (false, 5), _ => { }), new DeviceRegistry2(), new UsbCapture.DeviceRegistry());
        // Takes the first catalogue plugin flagged as add-on-required, so the catalogue must hold
        // at least one.
        var plugin = monitor.GetPluginCatalog().First(p => p.Metadata.IsAddonRequired);
        var item = new PluginMarketplaceItemViewModel(plugin.Metadata);
        item.UpdateFromPlugin(plugin);
        item.UpdateAddonPolicy(monitor, addon);

        Assert.False(item.IsEnabled);
        Assert.True(item.IsAddonRequired);
        Assert.False(item.IsAddonPurchased);
        // While unpaid the toggle stays enabled, which lets the add-on be tried.
        Assert.True(item.IsToggleEnabled);

        // The returned flag reports whether the plugin ended up enabled, so true shows that an
        // unpaid add-on can be switched on.
        var (enabled, _) = await monitor.SetProviderEnabledAsync(item.PluginId, true);
        item.UpdateFromPlugin(plugin);
        Assert.True(enabled);
        Assert.True(item.IsEnabled);

        // The with expression changes only Addon24GOwned on a snapshot built for the Low channel.
        addon.ApplySnapshot(EntitlementState.ForChannel(BatteryState.Low) with { Addon24GOwned = true });
        item.UpdateAddonPolicy(monitor, addon);
        Assert.True(item.IsAddonPurchased);
        Assert.True(item.IsToggleEnabled);

        // Disabling also goes through the monitor, and after a refresh the item reads disabled.
        await monitor.SetProviderEnabledAsync(item.PluginId, false);
        item.UpdateFromPlugin(plugin);
        Assert.False(item.IsEnabled);
    }
}
