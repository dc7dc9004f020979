/*
 * Tests the export device selection and the external-display texts. ExportDeviceSelectionState is
 * checked in automatic mode, in custom mode and through EnsureProfile. Then one twelve-device list
 * goes through SnapshotFormatter.FormatOnScreenText, DeviceReport.BuildDeviceSummary and
 * DeviceReport.GetTopDevices. Their output is compared with expected text built from StringTable
 * pieces and the Entries helper.
 */
using App.Controls;
using Core;
using EasyBluetooth.Services;
using Localization;
using Xunit;

namespace Program.Tests.AppServices;

public class ExportAndDisplayTests
{
    /// <summary>
    /// This order is the one every Filter result must keep; the selector d =&gt; d makes each
    /// string its own key.
    /// </summary>
    private static readonly string[] Devices = ["mouse", "keyboard", "headset"];

    [Fact]
    public void AutomaticSelectionExportsAllForVipAndOnlyTheFirstForTheFreeTier()
    {
        // In automatic mode the VIP tier gets all three devices, while the free tier gets only the
        // first in list order.
        var state = new ExportDeviceSelectionState { Custom = false };
        Assert.Equal(Devices, state.Filter(Devices, d => d, isVip: true));
        Assert.Equal(["mouse"], state.Filter(Devices, d => d, isVip: false));
    }

    [Fact]
    public void CustomSelectionExportsTheTierProfileInDeviceOrderAndFreeKeepsOneDevice()
    {
        var state = new ExportDeviceSelectionState { Custom = true };
        // The expected result shows that "HEADSET" matches "headset" regardless of case, that
        // "gone" is dropped because it is not in Devices, and that output follows device order,
        // not profile order.
        state.SetProfile(true, [new("HEADSET", "H"), new("mouse", "M"), new("gone", "G")]);
        state.SetProfile(false, [new("keyboard", "K"), new("headset", "H")]);

        Assert.Equal(["mouse", "headset"], state.Filter(Devices, d => d, isVip: true));
        // The free profile names two devices, but only one is kept: keyboard, which comes first in
        // device order.
        Assert.Equal(["keyboard"], state.Filter(Devices, d => d, isVip: false));
        // A custom state with no profile set exports nothing at all.
        Assert.Empty(new ExportDeviceSelectionState { Custom = true }.Filter(Devices, d => d, isVip: true));
    }

    [Fact]
    public void NewFreeProfileKeepsTheDeviceEarliestInTheUserOrder()
    {
        var state = new ExportDeviceSelectionState { Custom = true, VipDevices = [new("a", "A"), new("b", "B")] };
        // No free profile exists yet, so EnsureProfile creates one from the VIP devices and
        // returns true. It keeps "b" because "b" precedes "a" in the user order, and "x" is
        // skipped since it is not a VIP device.
        Assert.True(state.EnsureProfile(false, ["x", "b", "a"]));
        Assert.Equal("b", Assert.Single(state.GetProfile(false)).Key);
        // The free profile now exists, so the call returns false.
        Assert.False(state.EnsureProfile(false, ["a"]));
    }

    [Fact]
    public void ExternalDisplayTextsShowNameAndBatteryOfAtMostTheLimit()
    {
        // Device 4 has a blank name and is skipped by DeviceReport; device 1's name holds text the export escapes.
        var devices = Enumerable.Range(1, 12)
            .Select(i => new BluetoothDeviceInfo { Name = i == 4 ? " " : "Dev" + i, RenamedName = i == 1 ? "Mine " + StringTable.ph() : null, Battery = i == 2 ? null : 50 + i, IsCharging = i == 3, Status = "off" })
            .ToList();

        // Device 1 shows its RenamedName with battery 51 (50 + 1); device 2 has no battery, so its
        // status "off" shows instead.
        Assert.Equal($"Mine {StringTable.ph()} 51%\nDev2 off", string.Join("\n", SnapshotFormatter.FormatOnScreenText(devices).Split('\n').Take(2)));
        // Device 3 is charging, so its 53% carries a trailing "+".
        Assert.Contains("Dev3 53%+", SnapshotFormatter.FormatOnScreenText(devices));
        Assert.Equal(string.Empty, SnapshotFormatter.FormatOnScreenText([]));

        // AIDA64_SensorValues, as SensorSharedMemory.WriteSensors builds it.
        string sensors = DeviceReport.BuildDeviceSummary(devices, 10);
        // Each device adds five entries, numbered from 1.
        Assert.StartsWith(Entries(1, "Mine " + StringTable.pI(), "51", StringTable.StringAt610(), StringTable.PX())
            + Entries(2, "Dev2", StringTable.PX(), StringTable.StringAt610(), StringTable.PX())
            + Entries(3, "Dev3", "53", StringTable.pg(), StringTable.Px()), sensors);
        // Device 4 is skipped and the limit is 10, so Dev11 with 61 ends the summary and Dev12 is
        // left out.
        Assert.EndsWith(Entries(10, "Dev11", "61", StringTable.StringAt610(), StringTable.PX()), sensors);

        // The AIDA64 import values, as SnapshotPoller.ExportAida takes them.
        var values = DeviceReport.GetTopDevices(devices, 10);
        Assert.Equal(10, values.Count);
        Assert.Equal((1, $"Mine {StringTable.ph()}{StringTable.Pz()}51{StringTable.pa()}", 51), (values[0].Index, values[0].StringValue, values[0].NumericValue));
        // With no battery, the numeric value falls back to 0.
        Assert.Equal(("Dev2" + StringTable.Pz() + StringTable.pA(), 0), (values[1].StringValue, values[1].NumericValue));
        Assert.Equal($"Dev3{StringTable.Pz()}53{StringTable.pa()} {StringTable.Oe()}{StringTable.pD()}{StringTable.pc()}", values[2].StringValue);
        // Because device 4 is skipped, index 10 belongs to Dev11 with 61.
        Assert.Equal((10, 61), (values[9].Index, values[9].NumericValue));
    }

    /// <summary>
    /// Builds device n's five expected entries; each tuple gives two StringTable parts that sit
    /// around n, followed by the value.
    /// </summary>
    private static string Entries(int n, string name, string battery, string status, string charging) =>
        string.Concat(new[] { (StringTable.PT(), StringTable.Pt(), name), (StringTable.PU(), StringTable.Pu(), battery), (StringTable.PV(), StringTable.Pv(), status), (StringTable.PW(), StringTable.Pw(), charging), (StringTable.PY(), StringTable.Py(), StringTable.PX()) }
            .Select(e => $"{StringTable.pE()}{StringTable.Ps()}{n}{e.Item1}{StringTable.pe()}{StringTable.MN()}{n}{e.Item2}{StringTable.pF()}{e.Item3}{StringTable.pf()}"));
}
