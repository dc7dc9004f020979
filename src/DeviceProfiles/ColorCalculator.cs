/*
 * Builds RGB byte frames with three bytes per LED, in LED order. The frames show a battery-level
 * colour that pulses on a seven-second cycle, a green fill driven by progress, or a configured
 * effect timed by a period in seconds.
 */
namespace DeviceProfiles;

public static class ColorCalculator
{
    public static byte[] BuildGradientFrames(int ledCount, int level, double elapsedSeconds)
    {
        if (ledCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ledCount));
        }

        if (level < 0 || level > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(level));
        }

        byte[] color;
        // The colour bands are below 25, below 50, below 75, and 75 to 100.
        if (level < 25)
        {
            color = new byte[] { 255, 0, 0 };
        }
        else if (level < 50)
        {
            color = new byte[] { 255, 69, 0 };
        }
        else if (level < 75)
        {
            color = new byte[] { 255, 255, 0 };
        }
        else
        {
            color = new byte[] { 0, 255, 0 };
        }

        // Negative time counts as zero, and the phase runs from 0 to 1 over every 7 seconds. Each
        // quarter of the cycle is dark, ramps up, stays full, then ramps down.
        double phase = Math.Max(0d, elapsedSeconds) % 7d / 7d;
        double intensity;
        if (level == 100)
        {
            intensity = 1d;
        }
        else if (phase < 0.25)
        {
            intensity = 0d;
        }
        else if (phase < 0.5)
        {
            intensity = (phase - 0.25) * 4d;
        }
        else if (phase < 0.75)
        {
            intensity = 1d;
        }
        else
        {
            intensity = (1d - phase) * 4d;
        }

        var frames = new byte[ledCount * 3];
        for (int led = 0; led < ledCount; led++)
        {
            for (int channel = 0; channel < 3; channel++)
            {
                // For example, 2.625 s gives phase 0.375 and intensity 0.5, so a red channel of
                // 127.5 rounds away from zero to 128.
                frames[led * 3 + channel] = (byte)Math.Round(color[channel] * intensity, MidpointRounding.AwayFromZero);
            }
        }

        return frames;
    }

    public static byte[] BuildLevelFrames(int ledCount, double progress)
    {
        var frames = new byte[ledCount * 3];
        // Only the green byte is set. Progress of 3 or more gives 255 and 1.5 gives 128, while
        // zero or negative progress gives 0.
        byte green = (byte)Math.Round(255d * Math.Clamp(progress / 3d, 0d, 1d));
        for (int led = 0; led < ledCount; led++)
        {
            frames[led * 3 + 1] = green;
        }

        return frames;
    }

    public static byte[] BuildEffectFrames(LightingSettings settings, int ledCount, double elapsedSeconds)
    {
        byte[] baseColor = settings.GetColorBytes();
        var frames = new byte[ledCount * 3];
        // Each period is one full cycle. Breathing rises from 0 to full at mid-period and falls
        // back, and Spectrum shifts every LED's hue together.
        double phase = elapsedSeconds / settings.PeriodSeconds;
        for (int led = 0; led < ledCount; led++)
        {
            double brightness = settings.Effect == LightingEffect.Breathing
                ? (1d - Math.Cos(phase * 2d * Math.PI)) / 2d
                : 1d;
            // Wave offsets each LED's hue by led/ledCount, and Reverse negates that offset.
            // Breathing and the other effects keep the base colour.
            byte[] color = settings.Effect is LightingEffect.Spectrum or LightingEffect.Wave
                ? HueToRgb(phase + (settings.Effect == LightingEffect.Wave ? (double)((settings.Reverse ? -1 : 1) * led) / ledCount : 0d))
                : baseColor;
            for (int channel = 0; channel < 3; channel++)
            {
                frames[led * 3 + channel] = (byte)Math.Round(color[channel] * brightness);
            }
        }

        return frames;
    }

    private static byte[] HueToRgb(double hue)
    {
        // Only the fractional part of the hue is used, so -0.25 behaves as 0.75. For example, hue
        // 0.25 gives sector 1.5 and secondary 0.5, which yields (128, 255, 0).
        double sector = (hue - Math.Floor(hue)) * 6d;
        double secondary = 1d - Math.Abs(sector % 2d - 1d);
        double[] rgb = (int)sector switch
        {
            0 => new[] { 1d, secondary, 0d },
            1 => new[] { secondary, 1d, 0d },
            2 => new[] { 0d, 1d, secondary },
            3 => new[] { 0d, secondary, 1d },
            4 => new[] { secondary, 0d, 1d },
            _ => new[] { 1d, 0d, secondary },
        };

        return rgb.Select(value => (byte)Math.Round(value * 255d)).ToArray();
    }
}
