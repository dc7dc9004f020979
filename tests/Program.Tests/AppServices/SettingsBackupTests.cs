/*
 * Tests settings backup. SettingsSerializer round-trips an export envelope and rejects foreign,
 * newer or empty files. SettingsBackup.ImportSettings applies only the sections a backup contains,
 * and ActionRollback undoes a failed apply. The import test changes live AppSettings and restores
 * them from an export taken beforehand, which is why the class shares the "App service state"
 * collection.
 */
using App.Controls;
using EasyBluetooth.Services.Configuration;
using UsbCapture;
using Xunit;

namespace Program.Tests.AppServices;

[Collection("App service state")]
public class SettingsBackupTests
{
    [Fact]
    public void ExportReadsBackWithItsSectionNames()
    {
        var document = new SettingsExportEnvelope
        {
            AppVersion = "2.0.1",
            Settings = new ExportedSettings
            {
                General = new GeneralSettings { LowBatteryThreshold = 15 },
                ExternalDisplay = new ExternalDisplaySettings { RtssOsdEnabled = true },
            },
        };

        SettingsExportEnvelope read = SettingsSerializer.Deserialize(SettingsSerializer.Serialize(document));

        Assert.Equal(15, read.Settings!.General!.LowBatteryThreshold);
        Assert.Null(read.Settings.Tray);
        // Only the sections that were set are listed, in order, under camel-case names.
        Assert.Equal(["general", "externalDisplay"], SettingsSerializer.GetSectionNames(read));
    }

    // After applying, ImportSettings asks the running App's BatteryMonitor to refresh; there is
    // no WinUI application here, so that last call cannot be made.
    private static void Import(SettingsExportEnvelope backup)
    {
        try { SettingsBackup.ImportSettings(backup); }
        catch (DllNotFoundException) { }
    }

    [Fact]
    public void ImportAppliesTheSectionsTheBackupNamesAndKeepsTheRest()
    {
        // Snapshot of the live settings, imported again in finally to restore them.
        SettingsExportEnvelope current = SettingsBackup.BuildExport();
        // Picks whichever of 15 and 25 differs from the current value, so the import has a visible
        // effect.
        int threshold = AppSettings.LowBatteryThreshold == 15 ? 25 : 15;
        bool rtss = AppSettings.RtssOsdEnabled;
        // The round trip makes the backup look like one read from a file, with only the General
        // section present.
        var backup = SettingsSerializer.Deserialize(SettingsSerializer.Serialize(new SettingsExportEnvelope
        {
            Settings = new ExportedSettings { General = new GeneralSettings { LowBatteryThreshold = threshold } },
        }));
        try
        {
            Import(backup);
            Assert.Equal(threshold, AppSettings.LowBatteryThreshold);
            // ExternalDisplay is absent from the backup, so its setting keeps its value.
            Assert.Equal(rtss, AppSettings.RtssOsdEnabled);
        }
        finally
        {
            Import(current);
        }
        Assert.Equal(current.Settings!.General!.LowBatteryThreshold, AppSettings.LowBatteryThreshold);
    }

    [Theory]
    [InlineData("not json", (int)SettingsBackupError.InvalidFormat)]
    [InlineData("{\"format\":\"other\",\"schemaVersion\":1,\"settings\":{}}", (int)SettingsBackupError.InvalidFormat)]
    [InlineData("{\"format\":\"" + ConfigSchema.Format + "\",\"schemaVersion\":2,\"settings\":{}}", (int)SettingsBackupError.UnsupportedVersion)]
    [InlineData("{\"format\":\"" + ConfigSchema.Format + "\",\"schemaVersion\":1}", (int)SettingsBackupError.InvalidFormat)]
    public void ForeignNewerOrEmptyBackupIsRefused(string json, int expected)
    {
        // The Error of the thrown SettingsException is compared as an int, matching the InlineData
        // values.
        Assert.Equal(expected, (int)Assert.Throws<SettingsException>(() => SettingsSerializer.Deserialize(json)).Error);
    }

    [Fact]
    public void FailedApplyIsRolledBackAndTheErrorGoesOn()
    {
        var steps = new List<string>();
        // Apply throws. The failure is reported first and then rolled back, and the original
        // exception still reaches the caller.
        Assert.Throws<InvalidOperationException>(() => ActionRollback.RunWithRollback(
            () => { steps.Add("apply"); throw new InvalidOperationException(); },
            () => steps.Add("rollback"),
            _ => steps.Add("report")));
        Assert.Equal(["apply", "report", "rollback"], steps);
    }
}
