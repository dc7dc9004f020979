using EasyBluetooth.Models;
using UsbCapture;
using Xunit;

namespace Program.Tests.BatteryService;

public class PluginPolicyTests
{
    private static readonly PluginManifest Free = new() { Id = "free-plugin", DeviceSource = DeviceSource.Logitech };
    private static readonly PluginManifest Addon = new() { Id = "addon-plugin", Is24GPlugin = true, DeviceSource = DeviceSource.Razer };
    private static readonly PluginManifest Bluetooth = new() { Id = "bt-plugin", RequiresSystemBluetooth = true, DeviceSource = DeviceSource.Ikf };

    [Fact]
    public void AddonGateRefusesAddonPluginsUntilPurchasedAndHonoursTheSetting()
    {
        Assert.False(DeviceRegistry2.PassesAddonFilter(Addon, isPurchased: false, isEnabledSetting: true));
        Assert.True(DeviceRegistry2.PassesAddonFilter(Addon, isPurchased: true, isEnabledSetting: true));
        Assert.False(DeviceRegistry2.PassesAddonFilter(Addon, isPurchased: true, isEnabledSetting: false));
        Assert.True(DeviceRegistry2.PassesAddonFilter(Free, isPurchased: false, isEnabledSetting: true));
    }

    [Fact]
    public void SourcesFollowTheRegisteredPluginsAndAddonBatteriesStayHiddenUnpaid()
    {
        var policies = new DeviceRegistry2();
        policies.AddDevice(Free);
        policies.AddDevice(Addon);
        policies.AddDevice(Bluetooth);

        Assert.True(policies.TryGetSource("ADDON-PLUGIN", out var source));
        Assert.Equal(DeviceSource.Razer, source);
        Assert.False(policies.TryGetSource("unknown-plugin", out _));
        Assert.True(policies.ContainsSource(DeviceSource.Razer));
        Assert.False(policies.ContainsSource(DeviceSource.Logitech));
        Assert.Equal(new[] { DeviceSource.Ikf }, policies.BluetoothSources);

        var restricted = new HashSet<DeviceSource>();
        Assert.True(policies.ShouldIncludeSource(DeviceSource.Razer, isPurchased: false, exempt: false, restricted));
        Assert.False(policies.ShouldIncludeSource(DeviceSource.Razer, isPurchased: true, exempt: false, restricted));
        Assert.False(policies.ShouldIncludeSource(DeviceSource.Logitech, isPurchased: false, exempt: false, restricted));
        Assert.Equal(new[] { DeviceSource.Razer }, restricted);
    }
}
