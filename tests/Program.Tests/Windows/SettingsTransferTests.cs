/*
 * Round-trips an exported settings document through the serializer, then checks that import
 * rejects a document whose Format differs and leaves the live settings untouched. The collection
 * attribute keeps these tests from running in parallel with other tests that share app service
 * state.
 */
using UsbCapture;
using Xunit;

namespace Program.Tests.Windows;

/// <summary>The settings window's export and import path (SettingsBackup over the serializer).</summary>
[Collection("App service state")]
public class SettingsTransferTests
{
    [Fact]
    public void ExportOfTheCurrentSettingsReadsBackWithEverySection()
    {
        var exported = SettingsBackup.BuildExport();
        // Serializing and then deserializing proves the values survive the text form, not just
        // that the same object comes back.
        var read = SettingsSerializer.Deserialize(SettingsSerializer.Serialize(exported));

        Assert.Equal(exported.Settings!.General!.LowBatteryThreshold, read.Settings!.General!.LowBatteryThreshold);
        Assert.Equal(exported.Settings.Devices!.HiddenDeviceIds, read.Settings.Devices!.HiddenDeviceIds);
        // Order matters here: the sections must read back in exactly this sequence.
        Assert.Equal(["general", "appearance", "system", "widget", "externalDisplay", "devices", "tray"], SettingsSerializer.GetSectionNames(read));
    }

    [Fact]
    public void ImportRefusesAForeignDocumentBeforeApplyingIt()
    {
        var foreign = SettingsBackup.BuildExport();
        foreign.Format = "other";
        // The threshold is set to 99 so the later assertion can tell whether a rejected import was
        // partly applied.
        foreign.Settings!.General!.LowBatteryThreshold = 99;

        Assert.Throws<SettingsException>(() => SettingsBackup.ImportSettings(foreign));
        Assert.NotEqual(99, SettingsBackup.BuildExport().Settings!.General!.LowBatteryThreshold);
    }
}
