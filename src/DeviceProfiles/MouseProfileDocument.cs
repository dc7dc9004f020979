/*
 * Holds a profile's lighting and performance settings in a form System.Text.Json can read and
 * write, along with range checks against hardware limits. Each Validate method throws
 * ArgumentException on any out-of-range value. The performance check takes its limits from a
 * DeviceModel2. The lighting settings also decide whether the LEDs should go dark, based on
 * display state and idle time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceProfiles;

/// Lighting state: brightness, effect, color and the automatic off and
/// dimming rules.
public sealed class LightingSettings {
    public bool Enabled { get; set; } = true;
    public int Brightness { get; set; } = 100;
    public int LastNonZeroBrightness { get; set; } = 100;
    public LightingEffect Effect { get; set; }
    public string? Color { get; set; } = "FFFFFF";

    /// One effect cycle in seconds.
    public int PeriodSeconds { get; set; } = 4;
    public bool Reverse { get; set; }
    public bool OffWhenDisplayOff { get; set; }
    public bool OffWhenIdle { get; set; }
    int? idleSeconds;
    /// <summary>
    /// Reads as 300 until it is set. The nullable backing field lets LegacyIdleMinutes tell whether
    /// a seconds value has already been read.
    /// </summary>
    public int IdleSeconds { get => idleSeconds ?? 300; set => idleSeconds = value; }
    [JsonIgnore] public int IdleMinutes {
        // Integer division truncates, so 90 seconds reads back as 1 minute. The checked setter
        // throws OverflowException if value * 60 exceeds int.
        get => IdleSeconds / 60;
        set => IdleSeconds = checked(value * 60);
    }
    [JsonPropertyName("IdleMinutes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LegacyIdleMinutes {
        get => null;
        set { if (!idleSeconds.HasValue && value.HasValue)
                IdleSeconds = checked(value.Value * 60); }
    }
    public bool SmartDimming { get; set; }
    public int DimmingPercent { get; set; } = 25;

    /// <summary>
    /// The shallow copy is independent because every member is a value type or a string.
    /// </summary>
    public LightingSettings Clone() => (LightingSettings)MemberwiseClone();

    /// Zero leaves the stored brightness unchanged.
    public void SetBrightness(int value) {
        if (value is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(value));
        if (value == 0) return;
        Brightness = value; LastNonZeroBrightness = value;
    }

    public void Validate() {
        if (Brightness is < 0 or > 100
            || LastNonZeroBrightness is < 1 or > 100
            || IdleSeconds is < 1 or > 900
            || PeriodSeconds is not (2 or 4 or 8)
            || DimmingPercent is not (0 or 25 or 50)
            || !Enum.IsDefined(Effect)) {
            throw new ArgumentException(
                "The therapy snapshot is outside its proved hardware domain.");
        }
        // Called only for its format check; the returned bytes are discarded.
        GetColorBytes();
    }

    public byte[] GetColorBytes() {
        // Strips leading '#' characters and treats a null color as white, so "#FF8800" gives the
        // three bytes FF, 88 and 00.
        string hex = Color?.TrimStart('#') ?? "FFFFFF";
        if (hex.Length != 6) throw new ArgumentException(
            "Expected a normalized six-digit RGB color.");
        try {
            return Convert.FromHexString(hex);
        } catch (FormatException) {
            throw new ArgumentException(
                "Expected a normalized six-digit RGB color.");
        }
    }

    public bool IsLightingOff(bool displayOn, uint idleMilliseconds) =>
        !Enabled || (OffWhenDisplayOff && !displayOn)
        || (OffWhenIdle && idleMilliseconds >= (long)IdleSeconds * 1000);
}

public sealed class DpiStage3 {
    [JsonPropertyName("X")]
    public int DpiX { get; set; }
    [JsonPropertyName("Y")]
    public int DpiY { get; set; }
}

/// Performance state: the DPI stages, the active stage and the polling rate.
public sealed class PerformanceSettings {
    int currentStage = 1;
    public int CurrentStage { get => currentStage; set => currentStage = value; }
    public List<DpiStage3> Stages { get; set; } = new();
    int pollingRate = 1000;
    public int PollingRate { get => pollingRate; set => pollingRate = value; }

    public void Validate(DeviceModel2 model) {
        // Stages and CurrentStage count from 1. For SupportedModel this allows one to six stages,
        // both axes between 100 and 26000 DPI, and only a polling rate from its list.
        if (Stages.Count < 1 || Stages.Count > model.MaxStages
            || CurrentStage < 1 || CurrentStage > Stages.Count
            || !Array.Exists(model.PollingRates.ToArray(), x => x == PollingRate)
            || Stages.Exists(x => x.DpiX < model.MinDpi || x.DpiX > model.MaxDpi
                || x.DpiY < model.MinDpi || x.DpiY > model.MaxDpi))
            throw new ArgumentException(
                "The performance snapshot is outside its proved hardware domain.");
    }
}

/// A named profile holding lighting and optional performance settings.
public sealed class ProfileSettings {
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Profile";
    public LightingSettings Lighting { get; set; } = new();
    public PerformanceSettings? Performance { get; set; }
    public bool? TrackingHigh { get; set; }
    public int? SleepMinutes { get; set; }
    public int? SleepSeconds { get; set; }
}
