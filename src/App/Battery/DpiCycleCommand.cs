/*
 * Cycles the selected device profile to its next DPI stage when a hotkey fires. ExecuteAsync loads
 * the stored profile state for the binding's device key and repairs it with NormalizeState and
 * NormalizeDpiConfig. It then picks the selected profile and computes the next stage, wrapping
 * round at the end. The new stage is sent to the mouse first, and the state is saved only after
 * that succeeds. Every outcome is shown through the HUD, and the returned event args carry the
 * profile, the stages and the text shown.
 */
namespace App.Battery;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth.Services;
using Core;
using App.Battery.Protocol;
using Localization;
using Localization2;

public sealed class DpiCycleCommand : HotkeyActionBase
{
    public const string DpiNextCommandId = "razer-cobra.dpi-next";
    public const string DpiNextHotkey = "Ctrl+Alt+D";
    private readonly ProfileStorage store;
    private readonly CobraCommandService commands;
    private readonly HudPresenter hud;

    public DpiCycleCommand(ProfileStorage profileStore, CobraCommandService commandService, HudPresenter hudService)
    {
        store = profileStore;
        commands = commandService;
        hud = hudService;
    }

    public string ActionKey => StringTable.buR();

    public string ActionDisplayName => StringTable.BXy();

    public string DefaultHotkey => StringTable.bur();

    /// <summary>执行Razer Cobra 下一档DPI动作</summary>
    public async Task<HotkeyActionEventArgs?> ExecuteAsync(DeviceHotkeyBinding binding, CancellationToken cancellationToken)
    {
        try
        {
            // A null key becomes empty before trimming. A blank key shows an error and returns
            // null without touching storage.
            string deviceKey = (binding.DeviceKey ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(deviceKey))
            {
                hud.ShowMessage(Localize(StringTable.Bxc()), true);
                return null;
            }
            // The same StringTable.Sp() value is passed to SaveAsync below, so load and save
            // address the same stored entry.
            ProfileState<DeviceProfile2, SettingsPatch> state = await store.LoadAsync<DeviceProfile2, SettingsPatch>(deviceKey, StringTable.Sp(), cancellationToken).ConfigureAwait(false);
            NormalizeState(state);
            DeviceProfile2 profile = GetSelectedProfile(state);
            // Normalizing guarantees at least one stage. Without it, Math.Clamp would throw for a
            // zero upper bound and Stages[0] would fail.
            profile.DpiConfig = NormalizeDpiConfig(profile.DpiConfig);
            int stageCount = profile.DpiConfig.Stages.Count;
            int currentStage = Math.Clamp(profile.DpiConfig.CurrentStage, 1, stageCount);
            // With a single stage there is nothing to cycle. The stage is only reported, and
            // nothing is sent to the device or saved.
            if (stageCount <= 1)
            {
                DpiStage2 onlyStage = profile.DpiConfig.Stages[0].Clone();
                string singleText = string.Format(Localize(StringTable.Bxd()), FormatStage(onlyStage));
                hud.ShowMessage(FormatWithDevice(binding.DeviceName, singleText));
                return CreateResult(binding, profile.Id, currentStage, stageCount, singleText);
            }
            // Stages are 1-based and wrap. With 5 stages, stage 5 goes to 1 and stage 2 goes to 3.
            int nextStage = currentStage >= stageCount ? 1 : currentStage + 1;
            profile.DpiConfig.CurrentStage = nextStage;
            // The clone is what the device command receives and what is stored as the last known
            // state.
            DpiConfig dpiConfig = profile.DpiConfig.Clone();
            bool applied = await commands.TryExecuteAsync(async (mouse, token) => await mouse.SetCurrentStage(dpiConfig, nextStage, token), cancellationToken).ConfigureAwait(false);
            // On failure the updated profile exists only in memory, because SaveAsync is skipped.
            // The stored stage stays as it was.
            if (!applied)
            {
                hud.ShowMessage(Localize(StringTable.GetString12852()), true);
                Logger.Info(StringTable.GetString12853(), StringTable.GetString12854(), StringTable.GetString12855(), 82);
                return null;
            }
            ProfileState<DeviceProfile2, SettingsPatch> target = state;
            // Saving state also stores the profile's new CurrentStage and every repair
            // NormalizeState made, because those profiles live inside state.
            target.LastKnownState ??= new SettingsPatch();
            state.LastKnownState.DpiConfig = dpiConfig.Clone();
            await store.SaveAsync(deviceKey, StringTable.Sp(), state, cancellationToken).ConfigureAwait(false);
            // nextStage is 1-based, so the list index is nextStage - 1.
            DpiStage2 newStage = dpiConfig.Stages[nextStage - 1].Clone();
            string text = string.Format(Localize(StringTable.Bxe()), nextStage, stageCount, FormatStage(newStage));
            hud.ShowMessage(FormatWithDevice(binding.DeviceName, text));
            return CreateResult(binding, profile.Id, nextStage, stageCount, text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates untouched. Other errors show a
            // connection or generic message, are logged, then rethrown.
            string message = IsConnectionError(ex) ? Localize(StringTable.BxF()) : Localize(StringTable.BxG());
            hud.ShowMessage(message, true);
            Logger.Warn(StringTable.GetString12856() + ex.Message, StringTable.GetString12854(), StringTable.GetString12855(), 111);
            throw;
        }
    }

    private static HotkeyActionEventArgs CreateResult(DeviceHotkeyBinding binding, string profileId, int currentStage, int stageCount, string displayText)
    {
        return new HotkeyActionEventArgs { DeviceKey = binding.DeviceKey, DeviceName = binding.DeviceName, ActionKey = StringTable.buR(), ProfileId = profileId, CurrentStage = currentStage, StageCount = stageCount, DisplayText = displayText };
    }

    /// <summary>
    /// Repairs state in place. It ensures at least one profile and a SelectedProfileId that matches
    /// one of them case-insensitively, falling back to the first profile. It fills in blank ids and
    /// names and normalizes every DPI config.
    /// </summary>
    private static void NormalizeState(ProfileState<DeviceProfile2, SettingsPatch> state)
    {
        state.Profiles ??= [];
        if (state.Profiles.Count == 0) state.Profiles.Add(DeviceProfile2.Create());
        if (string.IsNullOrWhiteSpace(state.SelectedProfileId) || !state.Profiles.Any(profile => string.Equals(profile.Id, state.SelectedProfileId, StringComparison.OrdinalIgnoreCase))) state.SelectedProfileId = state.Profiles[0].Id;
        foreach (DeviceProfile2 item in state.Profiles)
        {
            if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString(StringTable.iD());
            if (string.IsNullOrWhiteSpace(item.Name)) item.Name = StringTable.ByK();
            item.DpiConfig = NormalizeDpiConfig(item.DpiConfig);
        }
    }

    private static DeviceProfile2 GetSelectedProfile(ProfileState<DeviceProfile2, SettingsPatch> state)
    {
        // NormalizeState runs first, so Profiles is non-empty and the fallback to the first
        // profile cannot fail.
        return state.Profiles.FirstOrDefault(profile => string.Equals(profile.Id, state.SelectedProfileId, StringComparison.OrdinalIgnoreCase)) ?? state.Profiles[0];
    }

    /// <summary>
    /// These values serve both as the full default config and as per-index fallbacks. Any index
    /// past the fifth reuses 26000.
    /// </summary>
    private static readonly int[] DefaultDpiValues = [800, 1600, 3200, 6400, 26000];

    /// <summary>
    /// Always returns a new config. A null source or an empty stage list yields the five defaults.
    /// Otherwise at most 6 stages are kept, and each X and Y is clamped to 1..65535. Mode 0 becomes
    /// the default mode 1, and CurrentStage is clamped. For example, 8 stages with CurrentStage 9
    /// give 6 stages with CurrentStage 6.
    /// </summary>
    private static DpiConfig NormalizeDpiConfig(DpiConfig source)
    {
        DpiConfig defaults = CreateDefaultDpiConfig();
        if (source?.Stages == null || source.Stages.Count == 0) return defaults;
        int count = Math.Clamp(source.Stages.Count, 1, 6);
        List<DpiStage2> stages = new(count);
        for (int i = 0; i < count; i++)
        {
            DpiStage2? stage = i < source.Stages.Count ? source.Stages[i] : null;
            int fallback = DefaultDpiValues[Math.Min(i, DefaultDpiValues.Length - 1)];
            stages.Add(new DpiStage2 { X = Math.Clamp(stage?.X ?? fallback, 1, 65535), Y = Math.Clamp(stage?.Y ?? fallback, 1, 65535) });
        }
        return new DpiConfig { Mode = source.Mode == 0 ? defaults.Mode : source.Mode, CurrentStage = Math.Clamp(source.CurrentStage, 1, count), Stages = stages };
    }

    private static DpiConfig CreateDefaultDpiConfig() => new() { Mode = 1, CurrentStage = 1, Stages = DefaultDpiValues.Select(value => new DpiStage2 { X = value, Y = value }).ToList() };

    /// <summary>
    /// Equal axes show as one number, such as 1600. Unequal axes combine X and Y with two table
    /// strings.
    /// </summary>
    private static string FormatStage(DpiStage2 stage) => stage.X == stage.Y ? stage.X.ToString() : $"{StringTable.buS()}{stage.X}{StringTable.bus()}{stage.Y}";

    /// <summary>
    /// A blank device name leaves the text unprefixed.
    /// </summary>
    private static string FormatWithDevice(string deviceName, string text) => string.IsNullOrWhiteSpace(deviceName) ? text : string.Format(Localize(StringTable.BxH()), deviceName, text);

    private static bool IsConnectionError(Exception exception)
    {
        // ToString includes the message, inner exceptions and stack trace, so a match anywhere in
        // them counts as a connection error.
        string details = exception.ToString();
        return details.Contains(StringTable.aRn(), StringComparison.OrdinalIgnoreCase) || details.Contains(StringTable.aRO(), StringComparison.OrdinalIgnoreCase) || details.Contains(StringTable.aRo(), StringComparison.OrdinalIgnoreCase);
    }

    private static string Localize(string key) => Localizer.Localize(key);
}
