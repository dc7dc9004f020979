/*
 * Covers the shell's view-model and selection logic without any UI. The tests exercise
 * DeviceModel's derived battery and name properties, BatteryReadings merging, taskbar slot picking
 * and label texts, the tray's choice of device, tray icon bands and colours, and theme skin
 * parsing. Each class feeds plain values into static helpers or model setters and checks the
 * derived results.
 */
using System.ComponentModel;
using App.Taskbar;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Xunit;

namespace Program.Tests.Shell;

public class DeviceModelTests
{
    [Fact]
    public void StoredLevelShowsOnlyWhileNoLiveLevelIsKnown()
    {
        // -1 means no live level, so the stored 55 is shown dimmed at half opacity and without a
        // percent sign.
        var device = new DeviceModel { Name = "Mouse", BatteryLevel = -1, LastKnownBatteryLevel = 55 };

        Assert.True(device.IsHistoricalBattery);
        Assert.Equal(55, device.DisplayBatteryLevel);
        Assert.Equal(55, device.CardBatteryRingValue);
        Assert.Equal(0.5, device.CardBatteryOpacity);
        Assert.False(device.ShowPercentSign);

        var changed = new List<string?>();
        device.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // A live level ends the historical view and also raises change notices for the derived
        // properties.
        device.BatteryLevel = 80;

        Assert.False(device.IsHistoricalBattery);
        Assert.Equal(80, device.DisplayBatteryLevel);
        Assert.Equal("80", device.BatteryDisplayText);
        Assert.True(device.ShowPercentSign);
        Assert.Contains(nameof(DeviceModel.DisplayBatteryLevel), changed);
        Assert.Contains(nameof(DeviceModel.CardBatteryRingValue), changed);
    }

    [Fact]
    public void RestrictedDeviceHidesItsLevelAndCustomNameWins()
    {
        var device = new DeviceModel { Name = "Dongle", DeviceId = "id-1", BatteryLevel = 40, IsBatteryRestricted = true };
        // Restriction hides the level of 40: the ring shows 0 and no percent sign appears.
        Assert.Equal(0, device.CardBatteryRingValue);
        Assert.False(device.ShowPercentSign);

        device.CustomName = "My dongle";
        Assert.Equal("My dongle", device.DisplayName);
        // A custom name of only whitespace counts as none, so Name shows again.
        device.CustomName = " ";
        Assert.Equal("Dongle", device.DisplayName);
        // Id is taken from DeviceId.
        Assert.Equal("id-1", device.Id);
    }

    [Fact]
    public void PartsFallBackToStoredValuesAndShowOnlyForMultiBatteryDevices()
    {
        var device = new DeviceModel { AirPodsLeftBattery = -1, LastKnownAirPodsLeftBattery = 30, AirPodsRightBattery = 70 };
        // The left part falls back to its stored 30 because the live value is -1.
        Assert.Equal(30, device.DisplayAirPodsLeftBattery);
        // Part details appear only once the device is marked multi-battery; the case detail stays
        // off, since no case level is given.
        Assert.False(device.HasAirPodsDetail);
        device.HasMultiBatteryCapability = true;
        Assert.True(device.HasAirPodsDetail);
        Assert.False(device.HasAirPodsCaseBatteryDetail);
    }

    [Fact]
    public void ChargingYesIsTheChargingStateTheCardsTest()
    {
        // Each pair of names refers to the same enum value.
        Assert.Equal(ChargingState.Charging, ChargingState.Yes);
        Assert.Equal(ChargingState.NotCharging, ChargingState.No);
    }
}

public class BatteryReadingsTests
{
    [Fact]
    public void NewerReadingKeepsStoredPartsItDoesNotCarry()
    {
        var stored = new BatteryReadings(80, 60, 90);
        // Parts of -1 in the newer reading keep the stored values, so only the second part
        // changes.
        var merged = stored.MergeWith(new BatteryReadings(-1, 50, -1));
        Assert.Equal(new BatteryReadings(80, 50, 90), merged);
        Assert.Equal(50, merged.Main);
        // Main takes the first part, or else the second; the third never stands in, so (-1, -1,
        // 100) gives -1.
        Assert.Equal(40, new BatteryReadings(-1, 40, 100).Main);
        Assert.Equal(-1, new BatteryReadings(-1, -1, 100).Main);
    }
}

public class TaskbarAndTrayTests
{
    [Fact]
    public void SlotNearestThePreviousPositionWinsAndNoRoomGivesNoSlot()
    {
        var gaps = new[] { (0, 400), (600, 1000) };
        // With gaps 0–400 and 600–1000, a previous right edge of 950 picks the second gap and one
        // of 100 picks the first.
        var nearRight = TaskbarLayout.PickBestSlot(2, gaps, 40, 40, 4, previousRight: 950);
        Assert.Equal(600, nearRight.Left);
        var nearLeft = TaskbarLayout.PickBestSlot(2, gaps, 40, 40, 4, previousRight: 100);
        Assert.Equal(0, nearLeft.Left);
        // The single gap of width 10 gives no fit, so the slot's width is 0.
        Assert.Equal(0, TaskbarLayout.PickBestSlot(2, new[] { (0, 10) }, 40, 40, 4).Fit.Width);
    }

    [Fact]
    public void ARenderWithNothingToReportCountsAsShown()
    {
        // None and Shown share one value, while Failed and NoRoom stay distinct from it.
        Assert.Equal(LabelKind.None, LabelKind.Shown);
        Assert.NotEqual(LabelKind.None, LabelKind.Failed);
        Assert.NotEqual(LabelKind.None, LabelKind.NoRoom);
        Assert.Equal("TaskbarOverlay_NotificationArea_Low", TaskbarLayout.GetLabelText(LabelKind.Low));
        // Failed uses the Hidden text key.
        Assert.Equal("TaskbarOverlay_NotificationArea_Hidden", TaskbarLayout.GetLabelText(LabelKind.Failed));
    }

    [Fact]
    public void TrayShowsTheLowestReadableDeviceAndSkipsRestrictedOnes()
    {
        var candidates = new[]
        {
            new TraySelectionCandidate { DeviceKey = "a", BatteryLevel = 10, IsConnected = true, IsBatteryRestricted = true },
            new TraySelectionCandidate { DeviceKey = "b", BatteryLevel = 35, IsConnected = true },
            new TraySelectionCandidate { DeviceKey = "c", BatteryLevel = 60, IsConnected = true },
        };
        // "a" has the lowest level but is restricted, so "b" at 35 wins over "c".
        var result = TraySelector.SelectTrayDevice(candidates, TrayDisplayMode.LowestBattery, null, null);
        Assert.Equal("b", result.Device?.DeviceKey);
        Assert.Equal(35, result.BatteryValue);
        // A null candidate list gives the reason NoDevices.
        Assert.Equal(TraySelectionReason.NoDevices, TraySelector.SelectTrayDevice(null, TrayDisplayMode.LowestBattery, null, null).Reason);
    }
}

public class TrayIconTests
{
    [Fact]
    public void IconColourFollowsTheUsersBandLimitsAndColours()
    {
        var config = new TrayIconModel { UseCustomTrayIcon = true, Style = TrayIconStyle.Digital };
        TrayIconThemes.SetThresholds(config, TrayIconStyle.Digital, new[] { 10, 30, 60 });
        var bands = TrayIconThemes.GetIconOptions(TrayIconStyle.Digital, config);
        // Thresholds of 10, 30 and 60 make bands whose second one covers 11 to 30 inclusive.
        Assert.Equal((11, 30), (bands[1].MinInclusive, bands[1].MaxInclusive));
        TrayIconThemes.SetCustomColor(config, TrayIconStyle.Digital, bands[1].Id, "#112233");

        var custom = System.Drawing.Color.FromArgb(0x11, 0x22, 0x33).ToArgb();
        // 25 falls in that band and takes the custom colour; 31 belongs to the next band.
        Assert.Equal(custom, new TrayIconRenderer(config, dark: false).GetLevelColor(25).ToArgb());
        Assert.NotEqual(custom, new TrayIconRenderer(config, dark: false).GetLevelColor(31).ToArgb());
        // 130 lies above every threshold and lands in the fourth band.
        Assert.Equal(bands[3].Id, TrayIconThemes.GetIconOption(TrayIconStyle.Digital, 130, config).Id);
        // With custom icons off the Default style is drawn, which has neither override.
        config.UseCustomTrayIcon = false;
        Assert.NotEqual(custom, new TrayIconRenderer(config, dark: false).GetLevelColor(25).ToArgb());

        TrayIconThemes.SetThresholds(config, TrayIconStyle.Digital, new[] { 0, 0, 200 });
        // Thresholds are clamped and kept rising, so 0, 0, 200 become 1, 2, 99.
        Assert.Equal(new[] { 1, 2, 99 }, TrayIconThemes.GetThresholds(config, TrayIconStyle.Digital));
        TrayIconThemes.SetThresholds(config, TrayIconStyle.Digital, new[] { 20, 50, 80 });
        // Setting 20, 50, 80 leaves no custom threshold map stored.
        Assert.Null(config.CustomThresholdSchemes);
    }
}

public class ThemeTests
{
    [Fact]
    public void PremiumSkinsAreTheCustomOnesAndUnknownNamesGiveDefault()
    {
        Assert.True(ThemeService.IsCustomSkin(ThemeService.ThemeSkin.Cyberpunk));
        Assert.True(ThemeService.IsCustomSkin(ThemeService.ThemeSkin.Dreamy));
        Assert.False(ThemeService.IsCustomSkin(ThemeService.ThemeSkin.FluentDark));
        Assert.False(ThemeService.IsCustomSkin(ThemeService.ThemeSkin.Default));
        // Parsing ignores case; unknown text and numeric text both give Default.
        Assert.Equal(ThemeService.ThemeSkin.FluentLight, ThemeService.ParseSkin("fluentlight"));
        Assert.Equal(ThemeService.ThemeSkin.Default, ThemeService.ParseSkin("nope"));
        Assert.Equal(ThemeService.ThemeSkin.Default, ThemeService.ParseSkin("42"));
    }
}
