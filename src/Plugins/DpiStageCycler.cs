/*
 * Hotkey action that moves a device's selected profile to its next DPI stage. It loads the stored
 * settings document for the device key and picks the selected profile, or the first one, creating
 * a default profile if none exist. It advances the stage and pushes the whole DPI table to the
 * device through the exclusive session. Then it records the selection and a snapshot of the state,
 * saves the document, and returns a description of the new stage for display.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using DeviceProfiles;
using EasyBluetooth.Properties;

namespace Plugins;

public sealed class DpiStageCycler : HotkeyActionBase
{
    public const string DpiProfileKey = "razer-viper-v4-pro.dpi-next";
    public const string CycleHotkey = "Ctrl+Alt+V";

    private readonly ProfileStorage _store;
    private readonly DeviceSession _commands;

    public DpiStageCycler(ProfileStorage store, DeviceSession commands)
    {
        _store = store;
        _commands = commands;
    }

    public string ActionKey => DpiProfileKey;
    public string ActionDisplayName => AppStrings.ViperDpiNextActionName;
    public string DefaultHotkey => CycleHotkey;

    public async Task<HotkeyActionEventArgs?> ExecuteAsync(DeviceHotkeyBinding context, CancellationToken cancellationToken)
    {
        // Without a device key there is no settings document to load, so the action reports
        // nothing.
        if (string.IsNullOrWhiteSpace(context.DeviceKey))
        {
            return null;
        }

        var settingsDocument = await _store.LoadAsync<DeviceProfile2, ProfileState>(context.DeviceKey, DeviceActionKeys.ViperV4ProProfileSettings, cancellationToken).ConfigureAwait(false);
        if (settingsDocument.Profiles.Count == 0)
        {
            settingsDocument.Profiles.Add(new DeviceProfile2());
        }

        // An unknown or stale SelectedProfileId falls back to the first profile.
        var profile = settingsDocument.Profiles.FirstOrDefault(candidate => candidate.Id == settingsDocument.SelectedProfileId)
            ?? settingsDocument.Profiles[0];

        // Cycles 1 through 5 and wraps: stage 3 becomes 4, and stage 5 or any higher value becomes
        // 1.
        var nextStage = profile.DpiConfig.CurrentStage >= 5 ? 1 : profile.DpiConfig.CurrentStage + 1;
        profile.DpiConfig.CurrentStage = nextStage;

        // The device is written before the document is saved. If the device call throws, neither
        // the new stage nor a freshly added default profile is persisted.
        await _commands.RunExclusiveAsync(
            (device, token) => device.SetDpiStagesAsync(profile.DpiConfig, token),
            cancellationToken).ConfigureAwait(false);

        settingsDocument.SelectedProfileId = profile.Id;
        settingsDocument.LastKnownState = new ProfileState
        {
            DpiConfig = profile.DpiConfig.Clone(),
            PollingRate = profile.PollingRate,
            SleepMinutes = profile.SleepMinutes,
            LowPowerThresholdPercent = profile.LowPowerThresholdPercent
        };

        await _store.SaveAsync<DeviceProfile2, ProfileState>(context.DeviceKey, DeviceActionKeys.ViperV4ProProfileSettings, settingsDocument, cancellationToken).ConfigureAwait(false);
        var selectedStage = profile.DpiConfig.Stages[nextStage - 1];
        // Equal axes show one number, e.g. 800; differing axes show both, e.g. 1600x800.
        var stageValueText = selectedStage.HorizontalDpi == selectedStage.VerticalDpi
            ? selectedStage.HorizontalDpi.ToString()
            : $"{selectedStage.HorizontalDpi}x{selectedStage.VerticalDpi}";

        return new HotkeyActionEventArgs
        {
            DeviceKey = context.DeviceKey,
            DeviceName = context.DeviceName,
            ActionKey = ActionKey,
            ProfileId = profile.Id,
            CurrentStage = nextStage,
            StageCount = 5,
            DisplayText = $"DPI Stage {nextStage} - {stageValueText}"
        };
    }
}
