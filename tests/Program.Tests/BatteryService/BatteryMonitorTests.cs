/*
 * Tests BatteryMonitor through its IBatteryProviderContext side. Provider reports create, update
 * and remove devices in the snapshot list, and a left/right/case report is reduced to one level. A
 * confirmed device id replaces a candidate id, and add-on plugins stay off until the add-on is
 * owned. Each monitor is built from fresh service instances with idle pausing off. Settings a test
 * touches are restored afterwards, and the class shares the "App service state" collection.
 */
using System.Runtime.CompilerServices;
using App.Controls;
using BatteryMonitoring;
using BatteryProtocol;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization2;
using UsbCapture;
using Xunit;
using DeviceBatteryReader = App.Controls.DeviceBatteryReader;

namespace Program.Tests.BatteryService;

[Collection("App service state")]
public class BatteryMonitorTests
{
    /// <summary>
    /// An idle counter that can never be read, so the idle gate never pauses.
    /// </summary>
    private sealed class NoInput : IPortReader
    {
        public bool TryReadCount(out uint count)
        {
            count = 0;
            return false;
        }
    }

    // The add-on service's constructor needs the entitlement chain (servers, Store); the test only
    // needs its state, which the program sets through ApplySnapshot. Unpaid until then.
    private static AddonEntitlementService NewAddonService()
        => (AddonEntitlementService)RuntimeHelpers.GetUninitializedObject(typeof(AddonEntitlementService));

    /// <summary>
    /// Sets only the add-on ownership flag, on a snapshot derived from
    /// ForChannel(BatteryState.Low).
    /// </summary>
    private static void MarkPurchased(AddonEntitlementService addon)
        => addon.ApplySnapshot(EntitlementState.ForChannel(BatteryState.Low) with { Addon24GOwned = true });

    // Built from the same services App registers for it.
    private static BatteryMonitor NewMonitor(AddonEntitlementService addon)
        => new(new DeviceBatteryReader(), new BatteryHistoryCache(), addon,
            new IdleMonitor(new NoInput(), () => (false, 5), _ => { }), new DeviceRegistry2(), new UsbCapture.DeviceRegistry());

    /// <summary>
    /// SingleOrDefault gives null when the name is absent and throws if two devices share it. The
    /// random names in each test prevent the second case.
    /// </summary>
    private static UnifiedApiDeviceSnapshot? Find(BatteryMonitor monitor, string name)
        => monitor.GetDeviceSnapshots().SingleOrDefault(device => device.Name == name);

    [Fact]
    public void ProviderReportsReachTheDeviceListAndRemovalTakesTheDeviceOff()
    {
        using var monitor = NewMonitor(NewAddonService());
        IBatteryProviderContext context = monitor;
        // The name and id carry a GUID, so they cannot match another device.
        var name = "Headset " + Guid.NewGuid().ToString("N");
        var id = "classic-" + Guid.NewGuid().ToString("N");

        context.UpsertDevice(name, id, 80, "Connected", DeviceSource.Classic);
        Assert.Equal(80, Find(monitor, name)?.Battery);
        // Levels above 100 are clamped, so 130 shows as 100.
        context.UpsertDevice(name, id, 130, "Connected", DeviceSource.Classic);
        Assert.Equal(100, Find(monitor, name)?.Battery);

        // Removal goes by id, not by name.
        context.RemoveDevice(id);
        Assert.Null(Find(monitor, name));
    }

    [Fact]
    public void LeftRightCaseReportShowsTheLowerBudAsTheDeviceLevel()
    {
        using var monitor = NewMonitor(NewAddonService());
        IBatteryProviderContext context = monitor;
        var name = "Buds " + Guid.NewGuid().ToString("N");

        // Left 70, right 40, case -1 (no reading), charging.
        context.ApplyBatteryReport(name, "buds-" + Guid.NewGuid().ToString("N"), DeviceSource.AirPods, 70, 40, -1, "Connected", true);

        var device = Find(monitor, name);
        Assert.NotNull(device);
        // The device level is the lower bud (40), and the case reading of -1 becomes null.
        Assert.Equal((40, 70, 40, (int?)null, true), (device!.Battery, device.AirPodsLeftBattery, device.AirPodsRightBattery, device.AirPodsCaseBattery, device.IsCharging));
        Assert.Equal("airpods", device.Source);
    }

    [Fact]
    public void ConfirmedIdentityReplacesTheCandidateIdOfTheShownDevice()
    {
        using var monitor = NewMonitor(NewAddonService());
        IBatteryProviderContext context = monitor;
        var plugin = "test-" + Guid.NewGuid().ToString("N");
        var physicalKey = Guid.NewGuid().ToString("D");
        var name = "Mouse " + Guid.NewGuid().ToString("N");
        var fallbackId = "fallback-" + physicalKey;
        var serialId = "serial-" + physicalKey;

        // Registers the physical device with only a candidate id and its shown name.
        context.RegisterDevice(new DeviceRegistration
        {
            PluginId = plugin, Source = DeviceSource.Classic, PhysicalKey = physicalKey, VendorId = 0x046D, ProductId = 0xC539,
            RoleKey = "receiver", CandidateDeviceId = fallbackId, CandidateDisplayName = name, MatchType = MatchKind.Candidate
        });
        context.UpsertDevice(name, fallbackId, 60, "Connected", DeviceSource.Classic);
        // A candidate match alone is not enough to resolve the device.
        Assert.False(context.TryResolveDevice(plugin, physicalKey, "receiver", out _, out _));

        // The registry update confirms a serial-based id for the same physical key and role.
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = plugin, Source = DeviceSource.Classic, PhysicalKey = physicalKey, VendorId = 0x046D, ProductId = 0xC539,
            RoleKey = "receiver", ModelKey = "mouse", DisplayName = name, ConfirmedDeviceId = serialId
        });
        context.UpsertDevice(name, serialId, 50, "Connected", DeviceSource.Classic);

        Assert.True(context.TryResolveDevice(plugin, physicalKey, "receiver", out var resolvedId, out var resolvedName));
        Assert.Equal((serialId, name), (resolvedId, resolvedName));
        // The device listed under that name now carries the level reported for the confirmed id.
        Assert.Equal(50, Find(monitor, name)?.Battery);
    }

    [Fact]
    public void AddonPluginIsOnlyCreatedOnceTheAddonIsPurchased()
    {
        var addon = NewAddonService();
        using var unpaid = NewMonitor(addon);
        // The first catalog entry that needs the add-on. Its prefixed setting is saved and then
        // set to true.
        var paidPlugin = unpaid.GetPluginCatalog().First(plugin => plugin.Metadata.IsAddonRequired);
        var saved = AppSettings.GetPrefixedBool(paidPlugin.Metadata.Id, false);
        AppSettings.SetPrefixedBool(paidPlugin.Metadata.Id, true);
        try
        {
            // Even when enabled in settings, the plugin stays off while the add-on is unpaid.
            using var stillUnpaid = NewMonitor(addon);
            Assert.False(stillUnpaid.GetPluginCatalog().Single(plugin => plugin.Metadata.Id == paidPlugin.Metadata.Id).IsEnabled);
            Assert.True(stillUnpaid.IsAddonRequired(paidPlugin.Metadata.Id));

            MarkPurchased(addon);
            Assert.True(addon.IsPurchased);
            // A monitor built after the purchase enables it.
            using var purchased = NewMonitor(addon);
            Assert.True(purchased.GetPluginCatalog().Single(plugin => plugin.Metadata.Id == paidPlugin.Metadata.Id).IsEnabled);
        }
        finally
        {
            // Restores the saved setting whatever the outcome.
            AppSettings.SetPrefixedBool(paidPlugin.Metadata.Id, saved);
        }
    }

    [Fact]
    public async Task StartWithNoDevicesRunsItsLoopsAndStopsOnDispose()
    {
        var monitor = NewMonitor(NewAddonService());
        // With no devices present, starting twice, refreshing once and disposing twice must each
        // complete without throwing.
        monitor.Start();
        monitor.Start();
        await monitor.RefreshAllAsync("test");
        monitor.Dispose();
        monitor.Dispose();

        // A refresh request after Dispose must not throw.
        monitor.RequestSingleDeviceRefresh("device", "plugin");
    }
}
