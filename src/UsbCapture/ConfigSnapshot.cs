/*
 * Defines the data shapes of a settings export: an envelope with format, schema version, app
 * version and export time wrapped around grouped setting sections. Almost every setting is
 * nullable, so a value left null stays distinguishable from one explicitly set to false or zero.
 * The types hold data only and carry no logic.
 */
using System;
using System.Collections.Generic;
using EasyBluetooth.Services.Configuration;

namespace UsbCapture
{
    internal sealed class SettingsExportEnvelope
    {
        /// <summary>
        /// Defaults to the schema format constant, so a new envelope is tagged without extra code;
        /// SchemaVersion likewise starts at 1.
        /// </summary>
        public string Format { get; set; } = ConfigSchema.Format;
        public int SchemaVersion { get; set; } = 1;
        public string AppVersion { get; set; } = string.Empty;
        /// <summary>
        /// Stays at default(DateTimeOffset) unless the code building the envelope sets it.
        /// </summary>
        public DateTimeOffset ExportedAtUtc { get; set; }
        /// <summary>
        /// Null means the envelope carries no settings payload.
        /// </summary>
        public ExportedSettings? Settings { get; set; }
    }

    /// <summary>
    /// Each section is optional; a null section is simply absent from the snapshot.
    /// </summary>
    internal sealed class ExportedSettings
    {
        // 通用
        public GeneralSettings? General { get; set; }
        // 外观
        public AppearanceSettings? Appearance { get; set; }
        // 系统
        public SystemSettings? System { get; set; }
        // 浮窗
        public WidgetSettings? Widget { get; set; }
        // 外部显示
        public ExternalDisplaySettings? ExternalDisplay { get; set; }
        // 设备
        public DeviceSettings? Devices { get; set; }
        // 托盘
        public TraySettings? Tray { get; set; }
    }

    internal sealed class GeneralSettings
    {
        /// <summary>
        /// Nullable numbers and flags: null means the value was not included, which is different
        /// from 0 or false.
        /// </summary>
        public int? LowBatteryThreshold { get; set; }
        public int? AirPodsRssiThreshold { get; set; }
        public int? DeviceRefreshIntervalSeconds { get; set; }
        public int? BatteryRefreshIntervalSeconds { get; set; }
        public bool? PauseBatteryPollingWhenIdleEnabled { get; set; }
        /// <summary>
        /// Measured in minutes, while the two refresh intervals above are in seconds.
        /// </summary>
        public int? BatteryPollingIdleTimeoutMinutes { get; set; }
        public bool? EnableLowBatteryAlert { get; set; }
        public bool? UseToastNotification { get; set; }
    }

    internal sealed class AppearanceSettings
    {
        public string? CurrentSkin { get; set; }
        public string? UiFontPreset { get; set; }
        public bool? FluentFollowSystemTheme { get; set; }
        public string? UiLanguagePreference { get; set; }
    }

    internal sealed class SystemSettings
    {
        public bool? LaunchMinimized { get; set; }
        public bool? ShowWindowsBattery { get; set; }
        public bool? EnableAutoUpdate { get; set; }
        public bool? EnableVerboseTrace { get; set; }
    }

    internal sealed class WidgetSettings
    {
        public bool? Enabled { get; set; }
        public bool? MainAlwaysOnTop { get; set; }
        public bool? MousePassthroughEnabled { get; set; }
        public bool? BackgroundDisabled { get; set; }
        public bool? AutoAdjustHeightEnabled { get; set; }
        public string[]? SplitDeviceIds { get; set; }
        /// <summary>
        /// These string-keyed maps use the default ordinal, case-sensitive comparer, so keys
        /// differing only in case are separate entries.
        /// </summary>
        public Dictionary<string, bool>? DeviceAlwaysOnTop { get; set; }
        public EasyBluetooth.Models.WidgetWindowLayout? MainWindowLayout { get; set; }
        public Dictionary<string, EasyBluetooth.Models.WidgetWindowLayout>? DeviceWindowLayouts { get; set; }
    }

    internal sealed class ExternalDisplaySettings
    {
        public bool? RtssOsdEnabled { get; set; }
        public bool? RtssOverlayEditorExportEnabled { get; set; }
        public bool? Aida64ImportValuesExportEnabled { get; set; }
    }

    internal sealed class DeviceSettings
    {
        public string[]? HiddenDeviceIds { get; set; }
        public Dictionary<string, string>? CustomNames { get; set; }
        public Dictionary<string, string>? ModelSelections { get; set; }
        public string[]? DisplayOrder { get; set; }
    }

    internal sealed class TraySettings
    {
        public bool? MultiDeviceDisplayEnabled { get; set; }
        /// <summary>
        /// Fully qualified with global:: because this namespace declares its own DeviceSettings;
        /// without it the name would resolve to UsbCapture.DeviceSettings.
        /// </summary>
        public global::App.Taskbar.DeviceSettings? MultiDeviceSelection { get; set; }
        public int? MultiDeviceIconScalePercent { get; set; }
        public int? MultiDeviceBatteryScalePercent { get; set; }
        public double? MultiDevicePositionRatio { get; set; }
        public string? DisplayMode { get; set; }
        public string? SelectedDeviceId { get; set; }
        /// <summary>
        /// Reuses the key and display-name pair type; the list keeps its entries in order.
        /// </summary>
        public List<CustomDeviceName>? PriorityDevices { get; set; }
        public TrayIconSettings? Icon { get; set; }
    }

    internal sealed class CustomDeviceName
    {
        /// <summary>
        /// Both start as empty strings, so they are non-null after construction unless explicitly
        /// set to null.
        /// </summary>
        public string DeviceKey { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }

    internal sealed class TrayIconSettings
    {
        public bool? UseCustomTrayIcon { get; set; }
        public string? Style { get; set; }
        /// <summary>
        /// Two-level string map; the inner dictionaries are separate objects and may each be null.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>>? CustomColorSchemes { get; set; }
        /// <summary>
        /// Each entry maps a string to an int array whose length is taken as given; nothing here
        /// checks it.
        /// </summary>
        public Dictionary<string, int[]>? CustomThresholdSchemes { get; set; }
    }
}
