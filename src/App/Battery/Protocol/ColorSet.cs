/*
 * Holds a list of four colors, white by default; CreateUniform fills all four entries with one
 * given color.
 */
namespace App.Battery.Protocol
{
    public sealed class ColorSet
    {
        public List<RgbColor> Colors { get; set; } = [RgbColor.White, RgbColor.White, RgbColor.White, RgbColor.White];

        public static ColorSet CreateUniform(RgbColor color)
        {
            return new ColorSet
            {
                Colors = [color, color, color, color]
            };
        }
    }
}
