/*
 * Every member can be left unset: DpiConfig is a reference type that may be null, and the other
 * members are nullable value types.
 */
namespace App.Battery.Protocol
{
    public sealed class SettingsPatch
    {
        public DpiConfig DpiConfig { get; set; }
        public PollingRate2? PollingRate { get; set; }
        public int? SleepSeconds { get; set; }
        public int? BrightnessPercent { get; set; }
        public bool? LightingEnabled { get; set; }
        public RgbColor? StaticColor { get; set; }
        public CobraLightingEffect? LightingEffect { get; set; }
    }
}
