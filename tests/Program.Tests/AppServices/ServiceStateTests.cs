/*
 * Exercises three pieces of shared app state: the idle gate (IdleMonitor with PauseGate), the
 * per-device hotkey store, and the VIP flag on AuthService. Idle time comes from a fake
 * IPortReader whose value the test changes between calls. The monitor's settings callback returns
 * an enabled flag and a timeout in minutes. These services keep static state, so the class joins
 * the "App service state" collection and each test undoes what it changes.
 */
using App.Controls;
using Core;
using Localization;
using Xunit;

namespace Program.Tests.AppServices;

[Collection("App service state")]
public class ServiceStateTests
{
    /// <summary>
    /// Stands in for the idle counter. A null IdleMs makes TryReadCount fail with a count of 0;
    /// otherwise it reports IdleMs in milliseconds.
    /// </summary>
    private sealed class FakeIdleReader(uint? idleMs) : IPortReader
    {
        public uint? IdleMs = idleMs;

        public bool TryReadCount(out uint count)
        {
            count = IdleMs ?? 0;
            return IdleMs.HasValue;
        }
    }

    /// <summary>
    /// Builds a Control+Alt chord from the modifier names in StringTable, joined with '+', so the
    /// strings have the form the store works with.
    /// </summary>
    private static string Hotkey(char key) => $"{StringTable.ControlModifierName()}+{StringTable.AltModifierName()}+{key}";

    [Fact]
    public void IdleGatePausesAfterTheTimeoutAndCountsEachPauseAndResume()
    {
        var reader = new FakeIdleReader(4 * 60_000);
        var log = new List<string>();
        // Enabled with a 5-minute timeout, so at 4 minutes idle (240000 ms) CanProceed still lets
        // work through.
        var monitor = new IdleMonitor(reader, () => (true, 5), log.Add);

        Assert.True(monitor.CanProceed("poll"));
        // Exactly the timeout (300000 ms) already pauses, and the first pause raises PauseVersion
        // to 1.
        reader.IdleMs = 5 * 60_000;
        Assert.False(monitor.CanProceed("poll"));
        Assert.Equal(1, monitor.PauseVersion);
        // ApplyPolicy puts the monitor's paused state on the process-wide PauseGate only for the
        // using block; disposing it lifts the pause.
        using (PauseGate.ApplyPolicy(monitor))
        {
            Assert.True(PauseGate.IsPaused);
            Assert.Throws<PauseBlockedException>(PauseGate.ThrowIfDisallowed);
        }
        Assert.False(PauseGate.IsPaused);

        // Fresh input (10 ms idle) resumes on the next check and counts one resume.
        reader.IdleMs = 10;
        Assert.True(monitor.CanProceed("poll"));
        Assert.Equal(1, monitor.ResumeVersion);
    }

    [Fact]
    public void IdleGateNeverPausesWhenOffOrWhenTheIdleTimeCannotBeRead()
    {
        // When the gate is off, even the largest idle count does not pause; an unreadable counter
        // is treated as not idle.
        Assert.False(new IdleMonitor(new FakeIdleReader(uint.MaxValue), () => (false, 5), _ => { }).IsPaused);
        Assert.False(new IdleMonitor(new FakeIdleReader(null), () => (true, 5), _ => { }).IsPaused);
        // An interval outside the offered ones falls back to 5 minutes.
        Assert.True(new IdleMonitor(new FakeIdleReader(5 * 60_000), () => (true, 7), _ => { }).IsPaused);
    }

    [Fact]
    public void HotkeyBindingIsStoredPerDeviceAndOnlyEnabledBindingsOfOthersConflict()
    {
        // Random device keys keep this test's bindings apart from any others the store already
        // holds.
        string mouse = "mouse-" + Guid.NewGuid().ToString("N");
        string other = "other-" + Guid.NewGuid().ToString("N");
        const string action = "test.dpi-next";

        // A new binding starts disabled, whatever hotkey it is created with.
        DeviceHotkeyBinding binding = HotkeyBindingStore.GetOrCreateBinding(mouse, action, "Mouse", Hotkey('D'));
        Assert.False(binding.Enabled);
        binding.Enabled = true;
        binding.Hotkey = Hotkey('V');
        HotkeyBindingStore.Save(binding, "test");

        DeviceHotkeyBinding stored = HotkeyBindingStore.GetBinding(mouse, action, "Mouse", Hotkey('D'));
        Assert.True(stored.Enabled);
        // The stored hotkey is compared in canonical form, computed with the same two arguments.
        Assert.Equal(HotkeyBindingStore.CanonicalizeHotkey(Hotkey('V'), Hotkey('D')), stored.Hotkey);
        Assert.Contains(HotkeyBindingStore.GetMappings(), m => m.DeviceKey == mouse);

        // Another device asking for the same action and chord hits the enabled binding. The owning
        // device itself, or a different key, finds no conflict.
        HotkeyConflict? conflict = HotkeyBindingStore.FindConflict(other, action, Hotkey('V'), Hotkey('D'));
        Assert.Equal("Mouse", conflict?.DeviceName);
        Assert.Null(HotkeyBindingStore.FindConflict(mouse, action, Hotkey('V'), Hotkey('D')));
        Assert.Null(HotkeyBindingStore.FindConflict(other, action, Hotkey('K'), Hotkey('D')));

        // Once disabled and saved, the binding neither conflicts nor appears among the mappings.
        stored.Enabled = false;
        HotkeyBindingStore.SaveBinding(stored, "test");
        Assert.Null(HotkeyBindingStore.FindConflict(other, action, Hotkey('V'), Hotkey('D')));
        Assert.DoesNotContain(HotkeyBindingStore.GetMappings(), m => m.DeviceKey == mouse);
    }

    [Fact]
    public void VipStateChangesOnlyThroughSetVipStatusAndRaisesOncePerChange()
    {
        int raised = 0;
        Action handler = () => raised++;
        AuthService.VipStateChanged += handler;
        try
        {
            AuthService.SetVipStatus(true, new DateTime(2030, 1, 1));
            // Repeating the same status is not a change, so the handler still counts one.
            AuthService.SetVipStatus(true, new DateTime(2030, 1, 1));
            Assert.True(AuthService.IsVip);
            Assert.Equal(1, raised);

            AuthService.SetVipState(false, null);
            Assert.False(AuthService.IsVip);
            Assert.Null(AuthService.VipExpirationTime);
            Assert.Equal(2, raised);
        }
        finally
        {
            // AuthService is static, so the handler is removed and VIP is reset even when an
            // assertion fails.
            AuthService.VipStateChanged -= handler;
            AuthService.SetVipStatus(false, null);
        }
    }
}
