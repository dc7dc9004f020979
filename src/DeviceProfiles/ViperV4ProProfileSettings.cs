/*
 * Plain data types for one mouse's saved profile. A profile holds a five-stage DPI table plus
 * polling, sleep and low-power values, and ProfileState is a snapshot of those same values in
 * which every field may be null. Each Clone method builds new objects down to the stage level, so
 * a copy can be edited or stored without changing the profile it came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EasyBluetooth.Properties;

namespace DeviceProfiles;

public sealed class DpiStage2
{
    public int HorizontalDpi { get; set; }
    public int VerticalDpi { get; set; }

    public DpiStage2 Clone()
    {
        return new DpiStage2
        {
            HorizontalDpi = HorizontalDpi,
            VerticalDpi = VerticalDpi
        };
    }
}

public sealed class DpiSettings
{
    public const int StageCount = 5;

    /// <summary>
    /// Stage number, read as 1-based by the cycler (stage n is Stages[n - 1]), so the default 3
    /// selects the 1600 entry.
    /// </summary>
    public int CurrentStage { get; set; } = 3;
    public List<DpiStage2> Stages { get; set; } =
    [
        new() { HorizontalDpi = 400, VerticalDpi = 400 },
        new() { HorizontalDpi = 800, VerticalDpi = 800 },
        new() { HorizontalDpi = 1600, VerticalDpi = 1600 },
        new() { HorizontalDpi = 3200, VerticalDpi = 3200 },
        new() { HorizontalDpi = 6400, VerticalDpi = 6400 }
    ];

    public DpiSettings Clone()
    {
        // Each stage is cloned instead of the list being reused, so changing a copy's DPI leaves
        // this instance untouched.
        return new DpiSettings
        {
            CurrentStage = CurrentStage,
            Stages = Stages.Select(stage => stage.Clone()).ToList()
        };
    }
}

public sealed class ProfileState
{
    public DpiSettings? DpiConfig { get; set; }
    public PollingRate2? PollingRate { get; set; }
    public int? SleepMinutes { get; set; }
    public int? LowPowerThresholdPercent { get; set; }
}

public sealed class DeviceProfile2
{
    /// <summary>
    /// Format D gives a hyphenated GUID string. Clone keeps this Id, so a copy still matches the
    /// same selected profile.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = AppStrings.DefaultProfileName;
    public DpiSettings DpiConfig { get; set; } = new();
    public PollingRate2 PollingRate { get; set; } = PollingRate2.Hz2000;
    public int SleepMinutes { get; set; } = 5;
    public int LowPowerThresholdPercent { get; set; } = 5;

    public DeviceProfile2 Clone()
    {
        return new DeviceProfile2
        {
            Id = Id,
            Name = Name,
            DpiConfig = DpiConfig.Clone(),
            PollingRate = PollingRate,
            SleepMinutes = SleepMinutes,
            LowPowerThresholdPercent = LowPowerThresholdPercent
        };
    }
}
