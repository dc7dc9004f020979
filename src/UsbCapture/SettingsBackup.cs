/*
 * Exports the application's persisted settings into a versioned envelope and imports such an
 * envelope back into the store. BuildExport reads every group from the store, turning JSON-string
 * settings into typed maps and arrays. ImportSettings validates a document, snapshots current
 * state with BuildExport, and applies the document through ApplyCoreSettings, with the snapshot as
 * the rollback path. ApplyCoreSettings writes only the values a document supplies, reserializing
 * maps to JSON with the same options used to read them. The CloneMap overloads give exported and
 * imported tray-icon schemes their own case-insensitive copies, so neither side shares mutable
 * dictionaries or arrays with the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BatteryMonitoring;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using SettingsStore = global::App.Controls.AppSettings;

namespace UsbCapture;

internal static class SettingsBackup
{
    /// <summary>
    /// One options instance serves every map read and write here, so JSON written on import matches
    /// what DeserializeMap parses on export.
    /// </summary>
    private static readonly JsonSerializerOptions MapSerializerOptions = new JsonSerializerOptions();

    /// <summary>
    /// Builds a full snapshot of current values. Every group is non-null, and broken or missing
    /// JSON settings come back as empty maps or arrays rather than failing the export.
    /// </summary>
    internal static SettingsExportEnvelope BuildExport()
    {
        // Read once and may be null. In that case the icon group falls back to custom icon off,
        // the Default style and empty scheme maps.
        var trayModel = SettingsStore.GetTrayIconConfig();
        // Enum settings travel as their names via ToString. A layout that TryLoadWidgetMainLayout
        // cannot load is exported as null, so importing the result leaves the stored layout alone.
        return new SettingsExportEnvelope
        {
            AppVersion = global::App.Controls.AppInfo.DisplayVersion,
            ExportedAtUtc = DateTimeOffset.UtcNow,
            Settings = new ExportedSettings
            {
                General = new GeneralSettings
                {
                    LowBatteryThreshold = SettingsStore.LowBatteryThreshold,
                    AirPodsRssiThreshold = SettingsStore.AirPodsRssiThreshold,
                    DeviceRefreshIntervalSeconds = SettingsStore.DeviceRefreshIntervalSeconds,
                    BatteryRefreshIntervalSeconds = SettingsStore.BatteryRefreshIntervalSeconds,
                    PauseBatteryPollingWhenIdleEnabled = SettingsStore.PauseBatteryPollingWhenIdleEnabled,
                    BatteryPollingIdleTimeoutMinutes = SettingsStore.BatteryPollingIdleTimeoutMinutes,
                    EnableLowBatteryAlert = SettingsStore.EnableLowBatteryAlert,
                    UseToastNotification = SettingsStore.UseToastNotification
                },
                Appearance = new AppearanceSettings
                {
                    CurrentSkin = SettingsStore.CurrentSkin,
                    UiFontPreset = SettingsStore.UiFontPreset,
                    FluentFollowSystemTheme = SettingsStore.FluentFollowSystemTheme,
                    UiLanguagePreference = SettingsStore.UiLanguagePreference
                },
                System = new SystemSettings
                {
                    LaunchMinimized = SettingsStore.LaunchMinimized,
                    ShowWindowsBattery = SettingsStore.ShowWindowsBattery,
                    EnableAutoUpdate = SettingsStore.EnableAutoUpdate,
                    EnableVerboseTrace = SettingsStore.EnableVerboseTrace
                },
                Widget = new WidgetSettings
                {
                    Enabled = SettingsStore.WidgetEnabled,
                    MainAlwaysOnTop = SettingsStore.WidgetMainAlwaysOnTop,
                    MousePassthroughEnabled = SettingsStore.WidgetMousePassthroughEnabled,
                    BackgroundDisabled = SettingsStore.WidgetBackgroundDisabled,
                    AutoAdjustHeightEnabled = SettingsStore.WidgetAutoAdjustHeightEnabled,
                    SplitDeviceIds = SettingsStore.WidgetSplitDeviceIds,
                    DeviceAlwaysOnTop = DeserializeMap<bool>(SettingsStore.WidgetDeviceAlwaysOnTopJson),
                    MainWindowLayout = SettingsStore.TryLoadWidgetMainLayout(out var mainWindowLayout) ? mainWindowLayout : null,
                    DeviceWindowLayouts = DeserializeMap<WidgetWindowLayout>(SettingsStore.WidgetDeviceWindowLayoutsJson)
                },
                ExternalDisplay = new ExternalDisplaySettings
                {
                    RtssOsdEnabled = SettingsStore.RtssOsdEnabled,
                    RtssOverlayEditorExportEnabled = SettingsStore.RtssOverlayEditorExportEnabled,
                    Aida64ImportValuesExportEnabled = SettingsStore.Aida64ImportValuesExportEnabled
                },
                Devices = new DeviceSettings
                {
                    HiddenDeviceIds = SettingsStore.HiddenDeviceIds,
                    CustomNames = DeserializeMap<string>(SettingsStore.DeviceCustomNamesJson),
                    ModelSelections = DeserializeMap<string>(SettingsStore.DeviceModelSelectionsJson),
                    DisplayOrder = DeserializeStringArray(SettingsStore.DeviceOrderJson)
                },
                Tray = new TraySettings
                {
                    MultiDeviceDisplayEnabled = SettingsStore.TrayMultiDeviceDisplayEnabled,
                    MultiDeviceSelection = SettingsStore.TrayMultiDeviceSelection,
                    MultiDeviceIconScalePercent = SettingsStore.TrayMultiDeviceIconScalePercent,
                    MultiDeviceBatteryScalePercent = SettingsStore.TrayMultiDeviceBatteryScalePercent,
                    MultiDevicePositionRatio = SettingsStore.TrayMultiDevicePositionRatio,
                    DisplayMode = SettingsStore.TrayDisplayMode.ToString(),
                    SelectedDeviceId = SettingsStore.TraySelectedDeviceId,
                    PriorityDevices = SettingsStore.GetTrayPriorityDevices()
                        .Select(d => new CustomDeviceName
                        {
                            DeviceKey = d.DeviceKey,
                            DisplayName = d.DisplayName
                        })
                        .ToList(),
                    Icon = new TrayIconSettings
                    {
                        UseCustomTrayIcon = trayModel?.UseCustomTrayIcon ?? false,
                        Style = (trayModel?.Style ?? TrayIconStyle.Default).ToString(),
                        CustomColorSchemes = CloneMap(trayModel?.CustomColorSchemes) ?? new Dictionary<string, Dictionary<string, string>>(),
                        CustomThresholdSchemes = CloneMap(trayModel?.CustomThresholdSchemes) ?? new Dictionary<string, int[]>()
                    }
                }
            }
        };
    }

    /// <summary>
    /// Applies a document over the current settings. Sections or values left null keep their stored
    /// values, except the tray selection and position ratio handled at the end of
    /// ApplyCoreSettings.
    /// </summary>
    internal static void ImportSettings(SettingsExportEnvelope document)
    {
        // Validation happens before the snapshot and before any store write.
        SettingsSerializer.Validate(document);

        // Taken before writing so the restore action can reapply the prior values; because
        // BuildExport fills every group, the restore path visits every section.
        var snapshotBeforeCoreApply = BuildExport();
        // Apply, restore-from-snapshot and a logging callback are handed to RunWithRollback. The
        // BatteryMonitor service, if one is registered, is signalled only after that call returns.
        ActionRollback.RunWithRollback(
            () => ApplyCoreSettings(document.Settings),
            () => ApplyCoreSettings(snapshotBeforeCoreApply.Settings),
            ex => Logger.Info("Settings import failed: " + ex.Message, ex));

        (EasyBluetooth.App.Current.Services.GetService(typeof(BatteryMonitor)) as BatteryMonitor)?.SignalAllLoops();
    }

    /// <summary>
    /// Each field is written only when the document supplies it: HasValue for value types, not-null
    /// for references. A partial document therefore changes just the settings it names.
    /// </summary>
    private static void ApplyCoreSettings(ExportedSettings settings)
    {
        if (settings.General is { } general)
        {
            if (general.LowBatteryThreshold.HasValue) SettingsStore.LowBatteryThreshold = general.LowBatteryThreshold.Value;
            if (general.AirPodsRssiThreshold.HasValue) SettingsStore.AirPodsRssiThreshold = general.AirPodsRssiThreshold.Value;
            if (general.DeviceRefreshIntervalSeconds.HasValue) SettingsStore.DeviceRefreshIntervalSeconds = general.DeviceRefreshIntervalSeconds.Value;
            if (general.BatteryRefreshIntervalSeconds.HasValue) SettingsStore.BatteryRefreshIntervalSeconds = general.BatteryRefreshIntervalSeconds.Value;
            if (general.PauseBatteryPollingWhenIdleEnabled.HasValue) SettingsStore.PauseBatteryPollingWhenIdleEnabled = general.PauseBatteryPollingWhenIdleEnabled.Value;
            if (general.BatteryPollingIdleTimeoutMinutes.HasValue) SettingsStore.BatteryPollingIdleTimeoutMinutes = general.BatteryPollingIdleTimeoutMinutes.Value;
            if (general.EnableLowBatteryAlert.HasValue) SettingsStore.EnableLowBatteryAlert = general.EnableLowBatteryAlert.Value;
            if (general.UseToastNotification.HasValue) SettingsStore.UseToastNotification = general.UseToastNotification.Value;
        }

        if (settings.Appearance is { } appearance)
        {
            // Reference-type settings use a not-null check, so an empty string in the document is
            // still written.
            if (appearance.CurrentSkin is not null) SettingsStore.CurrentSkin = appearance.CurrentSkin;
            if (appearance.UiFontPreset is not null) SettingsStore.UiFontPreset = appearance.UiFontPreset;
            if (appearance.FluentFollowSystemTheme.HasValue) SettingsStore.FluentFollowSystemTheme = appearance.FluentFollowSystemTheme.Value;
            if (appearance.UiLanguagePreference is not null) SettingsStore.UiLanguagePreference = appearance.UiLanguagePreference;
        }

        if (settings.System is { } system)
        {
            if (system.LaunchMinimized.HasValue) SettingsStore.LaunchMinimized = system.LaunchMinimized.Value;
            if (system.ShowWindowsBattery.HasValue) SettingsStore.ShowWindowsBattery = system.ShowWindowsBattery.Value;
            if (system.EnableAutoUpdate.HasValue) SettingsStore.EnableAutoUpdate = system.EnableAutoUpdate.Value;
            if (system.EnableVerboseTrace.HasValue) SettingsStore.EnableVerboseTrace = system.EnableVerboseTrace.Value;
        }

        if (settings.Widget is { } widget)
        {
            if (widget.Enabled.HasValue) SettingsStore.WidgetEnabled = widget.Enabled.Value;
            if (widget.MainAlwaysOnTop.HasValue) SettingsStore.WidgetMainAlwaysOnTop = widget.MainAlwaysOnTop.Value;
            if (widget.MousePassthroughEnabled.HasValue) SettingsStore.WidgetMousePassthroughEnabled = widget.MousePassthroughEnabled.Value;
            if (widget.BackgroundDisabled.HasValue) SettingsStore.WidgetBackgroundDisabled = widget.BackgroundDisabled.Value;
            if (widget.AutoAdjustHeightEnabled.HasValue) SettingsStore.WidgetAutoAdjustHeightEnabled = widget.AutoAdjustHeightEnabled.Value;
            if (widget.SplitDeviceIds is not null) SettingsStore.WidgetSplitDeviceIds = widget.SplitDeviceIds;
            // Maps and arrays are stored as JSON strings, so typed values are serialized back with
            // MapSerializerOptions. The Devices group does the same for names, model selections
            // and display order.
            if (widget.DeviceAlwaysOnTop is not null) SettingsStore.WidgetDeviceAlwaysOnTopJson = JsonSerializer.Serialize(widget.DeviceAlwaysOnTop, MapSerializerOptions);
            // Unlike the other widget fields, the main layout goes through the store's save method
            // rather than a JSON string property.
            if (widget.MainWindowLayout is not null) SettingsStore.SaveWidgetMainLayout(widget.MainWindowLayout);
            if (widget.DeviceWindowLayouts is not null) SettingsStore.WidgetDeviceWindowLayoutsJson = JsonSerializer.Serialize(widget.DeviceWindowLayouts, MapSerializerOptions);
        }

        if (settings.ExternalDisplay is { } ext)
        {
            if (ext.RtssOsdEnabled.HasValue) SettingsStore.RtssOsdEnabled = ext.RtssOsdEnabled.Value;
            if (ext.RtssOverlayEditorExportEnabled.HasValue) SettingsStore.RtssOverlayEditorExportEnabled = ext.RtssOverlayEditorExportEnabled.Value;
            if (ext.Aida64ImportValuesExportEnabled.HasValue) SettingsStore.Aida64ImportValuesExportEnabled = ext.Aida64ImportValuesExportEnabled.Value;
        }

        if (settings.Devices is { } devices)
        {
            if (devices.HiddenDeviceIds is not null) SettingsStore.HiddenDeviceIds = devices.HiddenDeviceIds;
            if (devices.CustomNames is not null) SettingsStore.DeviceCustomNamesJson = JsonSerializer.Serialize(devices.CustomNames, MapSerializerOptions);
            if (devices.ModelSelections is not null) SettingsStore.DeviceModelSelectionsJson = JsonSerializer.Serialize(devices.ModelSelections, MapSerializerOptions);
            if (devices.DisplayOrder is not null) SettingsStore.DeviceOrderJson = JsonSerializer.Serialize(devices.DisplayOrder, MapSerializerOptions);
        }

        // These two are written even when Tray is null: the selection resets to a new
        // DeviceSettings and the ratio to null, so importing without a tray group clears them.
        SettingsStore.TrayMultiDeviceSelection = settings.Tray?.MultiDeviceSelection ?? new global::App.Taskbar.DeviceSettings();
        SettingsStore.TrayMultiDevicePositionRatio = settings.Tray?.MultiDevicePositionRatio;
        if (settings.Tray is { } tray)
        {
            // Within a tray group, missing scale percentages fall back to 100 instead of keeping
            // the current value.
            SettingsStore.TrayMultiDeviceIconScalePercent = tray.MultiDeviceIconScalePercent ?? 100;
            SettingsStore.TrayMultiDeviceBatteryScalePercent = tray.MultiDeviceBatteryScalePercent ?? 100;
            if (tray.MultiDeviceDisplayEnabled.HasValue) SettingsStore.TrayMultiDeviceDisplayEnabled = tray.MultiDeviceDisplayEnabled.Value;
            // Parsing ignores case and also accepts numeric strings, as Enum.TryParse does. A name
            // that matches no member leaves the stored mode unchanged, and the icon style follows
            // the same rule.
            if (tray.DisplayMode is not null && Enum.TryParse<TrayDisplayMode>(tray.DisplayMode, true, out var displayMode))
                SettingsStore.TrayDisplayMode = displayMode;
            if (tray.SelectedDeviceId is not null) SettingsStore.TraySelectedDeviceId = tray.SelectedDeviceId;
            // The priority list is replaced as a whole, converted element by element from the
            // exported name records into TrayPriorityDevice entries.
            if (tray.PriorityDevices is not null)
                SettingsStore.SetTrayPriorityDevices(tray.PriorityDevices
                    .Select(d => new TrayPriorityDevice { DeviceKey = d.DeviceKey, DisplayName = d.DisplayName }));

            if (tray.Icon is { } icon)
            {
                // Starts from the stored icon config, or a fresh model if none is stored. Icon
                // fields absent from the document therefore keep their values before the whole
                // model is saved back.
                var trayModel = SettingsStore.GetTrayIconConfig() ?? new TrayIconModel();
                if (icon.UseCustomTrayIcon.HasValue) trayModel.UseCustomTrayIcon = icon.UseCustomTrayIcon.Value;
                if (icon.Style is not null && Enum.TryParse<TrayIconStyle>(icon.Style, true, out var style)) trayModel.Style = style;
                // Cloned so the saved model does not share dictionaries with the imported
                // document.
                if (icon.CustomColorSchemes is not null) trayModel.CustomColorSchemes = CloneMap(icon.CustomColorSchemes);
                if (icon.CustomThresholdSchemes is not null) trayModel.CustomThresholdSchemes = CloneMap(icon.CustomThresholdSchemes);
                SettingsStore.SetTrayIconConfig(trayModel);
            }
        }
    }

    /// <summary>
    /// Returns an empty map on any failure. A null json string makes Deserialize throw
    /// ArgumentNullException, which is caught, and a JSON literal null becomes an empty map through
    /// the null-coalescing fallback.
    /// </summary>
    private static Dictionary<string, T> DeserializeMap<T>(string? json)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, T>>(json, MapSerializerOptions) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Same fallback rules as DeserializeMap: null input, malformed JSON or a JSON null all yield
    /// an empty array.
    /// </summary>
    private static string[] DeserializeStringArray(string? json)
    {
        try { return JsonSerializer.Deserialize<string[]>(json, MapSerializerOptions) ?? Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Copies both levels so the caller can change the result without touching the source; a null
    /// source gives null.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>>? CloneMap(
        Dictionary<string, Dictionary<string, string>>? source)
    {
        if (source is null) return null;
        // The outer keys become case-insensitive, so source keys that differ only in case, such as
        // "Dark" and "dark", make ToDictionary throw ArgumentException. Each inner map must be
        // non-null.
        return source.ToDictionary(
            kvp => kvp.Key,
            kvp => new Dictionary<string, string>(kvp.Value),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Array variant of the copy: Clone on an int array copies every element, so the result shares
    /// no arrays with the source.
    /// </summary>
    private static Dictionary<string, int[]>? CloneMap(
        Dictionary<string, int[]>? source)
    {
        if (source is null)
        {
            return null;
        }

        // Same case-insensitive outer keys and duplicate-key exception as the dictionary overload;
        // a null array value makes the Clone call throw.
        return source.ToDictionary(
            kvp => kvp.Key,
            kvp => (int[])kvp.Value.Clone(),
            StringComparer.OrdinalIgnoreCase);
    }
}
