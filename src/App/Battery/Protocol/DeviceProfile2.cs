/*
 * Holds one device profile and its defaults: DPI stages, a 1000 Hz polling rate, a 300-second
 * sleep delay, lighting on at 100% brightness, a white static color and the static-color effect.
 * LightingKeepAlive reads a clone of this profile to decide whether to keep re-sending the color.
 */
using Localization;

namespace App.Battery.Protocol
{
    public sealed class DeviceProfile2
    {
        /// <summary>
        /// Each new instance gets a fresh GUID, formatted with a format string from StringTable.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString(StringTable.iD());

        public string Name { get; set; } = StringTable.aLf();

        public DpiConfig DpiConfig { get; set; } = new DpiConfig();

        public PollingRate2 PollingRate { get; set; } = PollingRate2.Hz1000;

        public int SleepSeconds { get; set; } = 300;

        public bool LightingEnabled { get; set; } = true;

        public int BrightnessPercent { get; set; } = 100;

        public bool KeepStaticColorAlive { get; set; } = true;

        public RgbColor StaticColor { get; set; } = RgbColor.White;

        public CobraLightingEffect LightingEffect { get; set; } = CobraLightingEffect.StaticColor;

        public static DeviceProfile2 Create()
        {
            return new DeviceProfile2();
        }

        /// <summary>
        /// Deep copy: DpiConfig is cloned along with its stage list. The other members are strings,
        /// enums or value types, so assigning them is enough to keep the copy independent of the
        /// original.
        /// </summary>
        public DeviceProfile2 Clone()
        {
            return new DeviceProfile2
            {
                Id = Id,
                Name = Name,
                DpiConfig = DpiConfig.Clone(),
                PollingRate = PollingRate,
                SleepSeconds = SleepSeconds,
                LightingEnabled = LightingEnabled,
                BrightnessPercent = BrightnessPercent,
                KeepStaticColorAlive = KeepStaticColorAlive,
                StaticColor = StaticColor,
                LightingEffect = LightingEffect
            };
        }
    }
}
