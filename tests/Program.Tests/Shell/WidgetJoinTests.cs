/*
 * Checks that widget settings imported from a backup land in AppSettings, where WidgetWindow reads
 * them. It also checks that a layout saved by WidgetWindow appears in SettingsBackup.BuildExport.
 * Both tests change global AppSettings, so each one runs inside a wrapper that snapshots and
 * restores the widget keys.
 */
using App.Controls;
using EasyBluetooth;
using EasyBluetooth.Models;
using UsbCapture;
using Xunit;

namespace Program.Tests.Shell;

/// <summary>
/// Tests in this collection share app-wide settings, and xUnit runs the tests of one collection one
/// at a time.
/// </summary>
[Collection("App service state")]
public class WidgetJoinTests
{
    // ImportSettings ends by asking the running App's BatteryMonitor to refresh; there is no WinUI
    // application here, so that last call cannot be made.
    private static void Import(WidgetSettings widget)
    {
        try { SettingsBackup.ImportSettings(new SettingsExportEnvelope { Settings = new ExportedSettings { Widget = widget } }); }
        catch (DllNotFoundException) { }
    }

    /// <summary>
    /// Five widget settings are saved first and written back in finally, even when the test fails.
    /// </summary>
    private static void WithWidgetSettingsRestored(Action test)
    {
        bool autoHeight = AppSettings.WidgetAutoAdjustHeightEnabled;
        bool mainOnTop = AppSettings.WidgetMainAlwaysOnTop;
        string mainLayout = AppSettings.WidgetMainWindowLayoutJson;
        string deviceOnTop = AppSettings.WidgetDeviceAlwaysOnTopJson;
        string deviceLayouts = AppSettings.WidgetDeviceWindowLayoutsJson;
        try { test(); }
        finally
        {
            AppSettings.WidgetAutoAdjustHeightEnabled = autoHeight;
            AppSettings.WidgetMainAlwaysOnTop = mainOnTop;
            AppSettings.WidgetMainWindowLayoutJson = mainLayout;
            AppSettings.WidgetDeviceAlwaysOnTopJson = deviceOnTop;
            AppSettings.WidgetDeviceWindowLayoutsJson = deviceLayouts;
        }
    }

    [Fact]
    public void ImportedWidgetSettingsAreWhatEachWidgetReads() => WithWidgetSettingsRestored(() =>
    {
        Import(new WidgetSettings
        {
            AutoAdjustHeightEnabled = false,
            MainAlwaysOnTop = false,
            DeviceAlwaysOnTop = new() { ["dev-a"] = true },
            MainWindowLayout = new WidgetWindowLayout { Version = 1, X = 10, Y = 20, Width = 300, Height = 200 },
            DeviceWindowLayouts = new() { ["dev-a"] = new WidgetWindowLayout { Version = 1, X = 1, Y = 2, Width = 30, Height = 40 } },
        });

        // The per-device map puts "dev-a" on top; an unlisted id and null, which stands for the
        // main widget, are not on top.
        Assert.True(WidgetWindow.IsAlwaysOnTop("dev-a"));
        Assert.False(WidgetWindow.IsAlwaysOnTop("dev-b"));
        Assert.False(WidgetWindow.IsAlwaysOnTop(null));
        // A null id loads the main window's layout.
        Assert.True(WidgetWindow.TryLoadLayout(null, out var main));
        Assert.Equal((10, 20, 300, 200), (main.X, main.Y, main.Width, main.Height));
        Assert.True(WidgetWindow.TryLoadLayout("dev-a", out var device));
        Assert.Equal((1, 2, 30, 40), (device.X, device.Y, device.Width, device.Height));
        // No layout was imported for "dev-b".
        Assert.False(WidgetWindow.TryLoadLayout("dev-b", out _));

        // AutoHeight gives null while the setting is off, and 100 × 1.5 = 150 once it is on.
        Assert.Null(WidgetWindow.AutoHeight(100, 1.5));
        AppSettings.WidgetAutoAdjustHeightEnabled = true;
        Assert.Equal(150, WidgetWindow.AutoHeight(100, 1.5));
    });

    [Fact]
    public void BoundsTheCombinedWidgetSavesTravelWithTheExport() => WithWidgetSettingsRestored(() =>
    {
        // A null id saves the layout of the combined main widget.
        WidgetWindow.SaveLayout(null, new WidgetWindowLayout { Version = 1, X = 5, Y = 6, Width = 320, Height = 240 });

        WidgetSettings exported = SettingsBackup.BuildExport().Settings!.Widget!;

        Assert.Equal((5, 6, 320, 240), (exported.MainWindowLayout!.X, exported.MainWindowLayout.Y, exported.MainWindowLayout.Width, exported.MainWindowLayout.Height));
    });
}
