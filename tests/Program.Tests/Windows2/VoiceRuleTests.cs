/*
 * Tests the voice rule store and the main window's low-battery marking against shared state: the
 * rule store singleton, the toast setting and VIP status. The constructor and Dispose both clear
 * the rules, and Dispose also restores the toast flag and drops VIP, so each test starts with no
 * rules and no VIP. The collection attribute keeps these tests from running alongside others that
 * share this state. The file tests write raw text to RulesFile and reload the store from it.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using App.Controls;
using App.Taskbar;
using EasyBluetooth.Models;
using EasyBluetooth.ViewModels;
using Localization;
using Xunit;

namespace Program.Tests.Windows2;

[Collection("App service state")]
public class VoiceRuleTests : IDisposable
{
    /// <summary>
    /// Captured when each test's instance is created, before the test changes it, so Dispose can
    /// put it back.
    /// </summary>
    private readonly bool _toast = AppSettings.UseToastNotification;

    public VoiceRuleTests() => VoiceRuleStore.Instance.ClearRules();

    public void Dispose()
    {
        VoiceRuleStore.Instance.ClearRules();
        AppSettings.UseToastNotification = _toast;
        AuthService.SetVipStatus(false, null);
    }

    private static readonly string RulesFile = Path.Combine(AppDataPaths.GetAppDataDirectory(), StringTable.abI());

    /// <summary>
    /// Builds an enabled rule. A null DeviceId makes it a general rule, which is also returned for
    /// other device ids.
    /// </summary>
    private static VoiceRuleModel Rule(string? deviceId, int priority, params int[] thresholds)
        => new() { DeviceId = deviceId, Thresholds = thresholds, Priority = priority, Enabled = true };

    [Fact]
    public void FreeTierKeepsOneThresholdAndADeviceGetsItsOwnAndTheGeneralEnabledRulesByPriority()
    {
        var store = VoiceRuleStore.Instance;
        // Without VIP a rule with two thresholds is refused, and nothing is stored.
        Assert.Throws<InvalidOperationException>(() => store.AddRule(Rule(null, 1, 10, 30)));
        Assert.Empty(store.GetAllRules());

        AuthService.SetVipStatus(true, DateTime.Now.AddDays(30));
        store.AddRule(Rule(null, 1, 10, 30));
        store.AddRule(Rule("BT-1", 2, 50));
        // This BT-3 rule is not set Enabled, so BT-3 gets only the general rule back.
        store.AddRule(new VoiceRuleModel { DeviceId = "BT-3", Thresholds = [40], Priority = 5 });

        // The BT-1 rule (priority 2) is listed before the general rule (priority 1).
        Assert.Equal(["BT-1", null], store.GetRulesForDevice("BT-1").Select(r => r.DeviceId));
        Assert.Equal([null], store.GetRulesForDevice("BT-3").Select(r => r.DeviceId));
        // After a reload the general rule is found for a null device with both thresholds, which
        // shows the rules were saved.
        store.ReloadRules();
        Assert.Equal([10, 30], store.FindRule(null!, EventType.BatteryLow).Thresholds);
    }

    [Fact]
    public void CardIsMarkedLowUpToTheRulesHighestThresholdAndNeverWithAnUnknownLevel()
    {
        AppSettings.UseToastNotification = false;
        AuthService.SetVipStatus(true, DateTime.Now.AddDays(30));
        // Thresholds 10, 30 and 0 set the cut-off at the highest, 30, so a level of 25 is low and
        // 31 is not.
        VoiceRuleStore.Instance.AddRule(Rule(null, 1, 10, 30, 0));
        // Built without its constructor. The private recalculation is then invoked by reflection
        // on a fresh device each time.
        var viewModel = (MainWindowViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainWindowViewModel));
        var recalculate = typeof(MainWindowViewModel).GetMethod("RecalculateLowBatteryState", BindingFlags.NonPublic | BindingFlags.Instance)!;
        bool IsLow(int level, bool unsupported = false)
        {
            var device = new DeviceModel { DeviceId = "BT-1", BatteryLevel = level };
            recalculate.Invoke(viewModel, [device, unsupported]);
            return device.IsLowBattery;
        }

        Assert.True(IsLow(25));
        Assert.False(IsLow(31));
        // Level -1 counts as unknown, and an unsupported device is not marked even at 5.
        Assert.False(IsLow(-1));
        Assert.False(IsLow(5, unsupported: true));
    }

    [Fact]
    public void UnreadableRulesFileIsKeptOnSaveAndOverwrittenOnlyByClear()
    {
        AuthService.SetVipStatus(true, DateTime.Now.AddDays(30));
        // "[{" does not parse as JSON. After the reload AddRule refuses to save, and the file
        // keeps this text.
        File.WriteAllText(RulesFile, "[{");
        var store = VoiceRuleStore.Instance;
        store.ReloadRules();
        Assert.Throws<InvalidOperationException>(() => store.AddRule(Rule("BT-1", 1, 30)));
        Assert.Equal("[{", File.ReadAllText(RulesFile));

        // Only after ClearRules does the store write again, and a new rule is then stored.
        store.ClearRules();
        store.AddRule(Rule("BT-1", 1, 30));
        Assert.Single(store.GetAllRules());
    }

    [Fact]
    public void StoredRuleWithEmptyOrMissingThresholdsIsReplacedNotDuplicated()
    {
        AuthService.SetVipStatus(true, DateTime.Now.AddDays(30));
        // One stored rule has an empty threshold list and the other has null. Adding rules for the
        // same devices replaces them, leaving one rule per device.
        File.WriteAllText(RulesFile, """[{"DeviceId":"BT-1","Thresholds":[]},{"DeviceId":"BT-2","Thresholds":null}]""");
        var store = VoiceRuleStore.Instance;
        store.ReloadRules();
        store.AddRule(Rule("BT-1", 1, 30));
        store.AddRule(Rule("BT-2", 1, 40));
        Assert.Equal(["BT-1", "BT-2"], store.GetAllRules().Select(r => r.DeviceId).Order());
    }
}
