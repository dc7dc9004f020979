/*
 * Holds optional controller settings, with a status text translated when the object is created.
 */
namespace DeviceProfiles;

public sealed class LightingSettings2
{
    public int? Brightness { get; set; }
    public PerformanceSettings? Performance { get; set; }
    public bool? SmartDimming { get; set; }
    public int? DimmingPercent { get; set; }
    public int? SleepSeconds { get; set; }
    public string Status { get; set; } = Localization2.Localizer.Translate("RazerController_Status_Normal");
}
