using Core;
using EasyBluetooth.Services;
using Xunit;

namespace Program.Tests.AppServices;

public class ExportAndDisplayTests
{
    private static readonly string[] Devices = ["mouse", "keyboard", "headset"];

    [Fact]
    public void AutomaticSelectionExportsAllForVipAndOnlyTheFirstForTheFreeTier()
    {
        var state = new ExportDeviceSelectionState { Custom = false };
        Assert.Equal(Devices, state.Filter(Devices, d => d, isVip: true));
        Assert.Equal(["mouse"], state.Filter(Devices, d => d, isVip: false));
    }

    [Fact]
    public void CustomSelectionExportsTheTierProfileInDeviceOrderAndFreeKeepsOneDevice()
    {
        var state = new ExportDeviceSelectionState { Custom = true };
        state.SetProfile(true, [new("HEADSET", "H"), new("mouse", "M"), new("gone", "G")]);
        state.SetProfile(false, [new("keyboard", "K"), new("headset", "H")]);

        Assert.Equal(["mouse", "headset"], state.Filter(Devices, d => d, isVip: true));
        Assert.Equal(["keyboard"], state.Filter(Devices, d => d, isVip: false));
        Assert.Empty(new ExportDeviceSelectionState { Custom = true }.Filter(Devices, d => d, isVip: true));
    }

    [Fact]
    public void NewFreeProfileKeepsTheDeviceEarliestInTheUserOrder()
    {
        var state = new ExportDeviceSelectionState { Custom = true, VipDevices = [new("a", "A"), new("b", "B")] };
        Assert.True(state.EnsureProfile(false, ["x", "b", "a"]));
        Assert.Equal("b", Assert.Single(state.GetProfile(false)).Key);
        Assert.False(state.EnsureProfile(false, ["a"]));
    }

    [Fact]
    public void ExternalDisplayFormattersShowNameAndBatteryOfAtMostTheLimit()
    {
        var devices = Enumerable.Range(1, 12)
            .Select(i => new BluetoothDeviceInfo { Name = "Dev" + i, RenamedName = i == 1 ? "Mine <1>" : null, Battery = i == 2 ? null : 50 + i, IsCharging = i == 3, Status = "off" })
            .ToList();

        Assert.Equal("Mine <1> 51%\nDev2 off", string.Join("\n", SnapshotFormatter.a(devices).Split('\n').Take(2)));
        Assert.Contains("Dev3 53%+", SnapshotFormatter.a(devices));

        var values = SnapshotFormatter.ToImportValues(devices, 10);
        Assert.Equal(10, values.Count);
        Assert.Equal((1, "Mine <1> 51%", 51), (values[0].Index, values[0].StringValue, values[0].NumericValue));
        Assert.Equal(0, values[1].NumericValue);

        string sensors = SnapshotFormatter.FormatSensorValues(devices, 10);
        Assert.Contains("<sys><id>EBBATT1</id><label>Mine &lt;1&gt;</label><value>51%</value></sys>", sensors);
        Assert.DoesNotContain("EBBATT11", sensors);
        Assert.Equal(string.Empty, SnapshotFormatter.a([]));
    }
}
