/*
 * Maps a signal-strength reading to one of four colour bands for each tray icon style, and stores
 * per-style overrides of band colours and band boundaries on a TrayIconModel. GetThresholds
 * supplies the three boundaries, using a valid custom triple for the style or else a copy of
 * 20/50/80. BuildOptions turns them into four inclusive ranges, each with a fallback hex value.
 * Colour lookups try the style's custom scheme first, keyed by the style's enum name, then that
 * fallback. Setters normalise their input, drop values equal to the defaults, and set a model
 * dictionary to null once it becomes empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.Resources;
using EasyBluetooth.Properties;
using System.Drawing;

namespace App.Taskbar;

public static class TrayIconThemes
{
    private const string CriticalLevelId = "critical";
    private const string LowLevelId = "low";
    private const string MediumLevelId = "medium";
    private const string HighLevelId = "high";
    private const string NormalLevelId = "normal";

    /// <summary>
    /// Shared default boundaries. GetThresholds returns a clone, so callers can't change this
    /// array.
    /// </summary>
    private static readonly int[] DefaultThresholds = new[] { 20, 50, 80 };

    public static IReadOnlyList<ColorOption> GetIconOptions(TrayIconStyle style, bool isLedOn = true)
        => GetIconOptions(style, null, isLedOn);

    /// <summary>
    /// Chooses the four fallback hex values for the style and passes them to BuildOptions, which
    /// takes the ranges from the model's thresholds. Digital has a dimmed set when the LED is off.
    /// An unmatched style yields an empty list.
    /// </summary>
    public static IReadOnlyList<ColorOption> GetIconOptions(TrayIconStyle style, TrayIconModel? config, bool isLedOn = true)
    {
        return style switch
        {
            TrayIconStyle.Default => BuildOptions(style, config,
            [
                Strings.Default_RedA,
                Strings.Default_OrangeB,
                Strings.Default_YellowC,
                Strings.Default_YellowC
            ]),
            TrayIconStyle.Digital => BuildOptions(style, config, isLedOn
                ?
                [
                    Strings.Digital_RedA,
                    Strings.Digital_YellowB,
                    Strings.Digital_GreenC,
                    Strings.Digital_GreenD
                ]
                :
                [
                    Strings.Digital_RedA_Dim,
                    Strings.Digital_YellowB_Dim,
                    Strings.Digital_GreenC_Dim,
                    Strings.Digital_GreenD_Dim
                ]),
            TrayIconStyle.Cyberpunk => BuildOptions(style, config,
            [
                Strings.Cyberpunk_FuchsiaA,
                Strings.Cyberpunk_BlueB,
                Strings.Cyberpunk_AquaC,
                Strings.Cyberpunk_AquaD
            ]),
            TrayIconStyle.Minimal => BuildOptions(style, config,
            [
                Strings.Minimal_RedA,
                Strings.Minimal_OrangeB,
                Strings.Minimal_AmberC,
                Strings.Minimal_AmberD
            ]),
            TrayIconStyle.Native => BuildOptions(style, config,
            [
                Strings.Native_RedA,
                Strings.Native_OrangeB,
                Strings.Native_GreenC,
                Strings.Digital_GreenC
            ]),
            TrayIconStyle.Ring => BuildOptions(style, config,
            [
                Strings.Cyberpunk_FuchsiaA,
                Strings.Cyberpunk_BlueB,
                Strings.Cyberpunk_AquaC,
                Strings.Cyberpunk_AquaD
            ]),
            _ => Array.Empty<ColorOption>()
        };
    }

    public static ColorOption GetIconOption(TrayIconStyle style, int rssi, bool isLedOn = true)
        => GetIconOption(style, rssi, null, isLedOn);

    /// <summary>
    /// The reading is clamped first: -10 becomes 0 and falls in the first band, 150 becomes 100 and
    /// falls in the last. With default thresholds, 65 lands in 51–80, the third option. Normalised
    /// thresholds make the four ranges cover 0–100 without gaps, so the colors[^1] fallback only
    /// applies if no range matches.
    /// </summary>
    public static ColorOption GetIconOption(TrayIconStyle style, int rssi, TrayIconModel? config, bool isLedOn = true)
    {
        var normalized = Math.Clamp(rssi, 0, 100);
        var colors = GetIconOptions(style, config, isLedOn);
        return colors.FirstOrDefault(color => normalized >= color.MinInclusive && normalized <= color.MaxInclusive) ??
               colors[^1];
    }

    /// <summary>
    /// Uses the custom colour for the matched band when one parses. Otherwise it uses the band's
    /// default hex, and white if that also fails to parse.
    /// </summary>
    public static Color GetIconColor(TrayIconStyle style, int rssi, TrayIconModel? config, bool isLedOn = true)
    {
        var color = GetIconOption(style, rssi, config, isLedOn);
        return TryGetSchemeColor(config, style, color.Id, out var resolved)
            ? resolved
            : ParseHexOrDefault(color.DefaultHex, Color.White);
    }

    /// <summary>
    /// Unlike GetIconColor, this returns false instead of substituting a default, so callers can
    /// tell whether a custom colour applies.
    /// </summary>
    public static bool TryGetIconColor(TrayIconModel? config, TrayIconStyle style, int rssi, out Color color, bool isLedOn = true)
    {
        var resolvedColor = GetIconOption(style, rssi, config, isLedOn);
        return TryGetSchemeColor(config, style, resolvedColor.Id, out color);
    }

    /// <summary>
    /// Looks up the style's scheme, then the colour id inside it. If the id exists but its hex is
    /// invalid, the result is false and the Native fallback below is not tried.
    /// </summary>
    public static bool TryGetSchemeColor(TrayIconModel? config, TrayIconStyle style, string colorId, out Color color)
    {
        color = Color.Empty;
        if (config?.CustomColorSchemes == null)
        {
            return false;
        }

        if (config.CustomColorSchemes.TryGetValue(GetSchemeKey(style), out var schemeOverrides) &&
            schemeOverrides != null &&
            schemeOverrides.TryGetValue(colorId, out var selected))
        {
            return TryParseHexColor(selected, out color);
        }

        // For the Native style only, a band without its own override borrows the override stored
        // under ID.Native_GreenA. This needs the style's scheme to exist; when the scheme lookup
        // failed, schemeOverrides is null and this branch is skipped too.
        if (style == TrayIconStyle.Native &&
            !string.Equals(colorId, ID.Native_GreenA, StringComparison.OrdinalIgnoreCase) &&
            schemeOverrides != null &&
            schemeOverrides.TryGetValue(ID.Native_GreenA, out var fallbackSelected))
        {
            return TryParseHexColor(fallbackSelected, out color);
        }

        return false;
    }

    /// <summary>
    /// Returns a hex string in priority order: the custom colour re-serialised as uppercase
    /// #RRGGBB, then the option's default hex, then Strings.Digital_GreenC when no option has this
    /// id.
    /// </summary>
    public static string GetHexColor(TrayIconModel? config, TrayIconStyle style, string id, bool isLedOn = true)
    {
        if (TryGetSchemeColor(config, style, id, out var selectedColor))
        {
            return FromWindowsColor(selectedColor);
        }

        var fallback = GetIconOptions(style, config, isLedOn).FirstOrDefault(color => string.Equals(color.Id, id, StringComparison.OrdinalIgnoreCase))?.DefaultHex;
        return fallback ?? Strings.Digital_GreenC;
    }

    /// <summary>
    /// Invalid hex input is ignored without changing anything. Picking a band's default colour
    /// deletes its override, so only colours that differ from the defaults are stored.
    /// </summary>
    public static void SetCustomColor(TrayIconModel? config, TrayIconStyle style, string colorId, string selectedHex, bool isLedOn = true)
    {
        if (!TryNormalizeHex(selectedHex, out var normalizedHex))
        {
            return;
        }

        // Defaults are looked up with a null config because thresholds affect only the ranges, not
        // the hex values. An unknown id is compared against Strings.Digital_GreenC.
        var defaultHex = GetIconOptions(style, null, isLedOn).FirstOrDefault(color => string.Equals(color.Id, colorId, StringComparison.OrdinalIgnoreCase))?.DefaultHex
                         ?? Strings.Digital_GreenC;
        var customSchemes = config.CustomColorSchemes ??= new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        customSchemes.TryGetValue(GetSchemeKey(style), out var schemeOverrides);

        // A new per-style dictionary is created when none exists. It is stored in customSchemes
        // further down only if it ends up non-empty.
        schemeOverrides ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.Equals(normalizedHex, defaultHex, StringComparison.OrdinalIgnoreCase))
        {
            schemeOverrides.Remove(colorId);
        }
        else
        {
            schemeOverrides[colorId] = normalizedHex;
        }

        // Prunes a style whose overrides are now all gone, and removes it if it was already
        // stored.
        if (schemeOverrides.Count > 0)
        {
            customSchemes[GetSchemeKey(style)] = schemeOverrides;
        }
        else
        {
            customSchemes.Remove(GetSchemeKey(style));
        }

        // Drops the outer dictionary when no style has overrides left, so "nothing customised" is
        // stored as null.
        if (customSchemes.Count == 0)
        {
            config.CustomColorSchemes = null;
        }

    }

    /// <summary>
    /// Removes only this style's colour overrides; other styles keep theirs.
    /// </summary>
    public static void ClearCustomColors(TrayIconModel? config, TrayIconStyle style)
    {
        if (config.CustomColorSchemes == null)
        {
            return;
        }

        config.CustomColorSchemes.Remove(GetSchemeKey(style));
        if (config.CustomColorSchemes.Count == 0)
        {
            config.CustomColorSchemes = null;
        }

    }

    /// <summary>
    /// Checks every style and counts only override values that parse as hex colours, so a
    /// dictionary of invalid strings reports false.
    /// </summary>
    public static bool HasCustomColors(TrayIconModel? config)
        => config?.CustomColorSchemes?.Any(scheme => scheme.Value?.Any(color => TryParseHexColor(color.Value, out _)) == true) == true;

    /// <summary>
    /// The stored triple is re-normalised on each read, so saved out-of-range values are corrected.
    /// For example, {0, 0, 200} becomes {1, 2, 99}.
    /// </summary>
    public static int[] GetThresholds(TrayIconModel? config, TrayIconStyle style)
    {
        if (config?.CustomThresholdSchemes != null &&
            config.CustomThresholdSchemes.TryGetValue(GetSchemeKey(style), out var custom) &&
            TryNormalizeThresholds(custom, out var normalized))
        {
            return normalized;
        }

        return (int[])DefaultThresholds.Clone();
    }

    /// <summary>
    /// Lists that don't hold exactly three values are ignored. A triple that normalises to 20/50/80
    /// removes the style's entry instead of storing it.
    /// </summary>
    public static void SetThresholds(TrayIconModel? config, TrayIconStyle style, IReadOnlyList<int> thresholds)
    {
        if (!TryNormalizeThresholds(thresholds, out var normalized))
        {
            return;
        }

        var customSchemes = config.CustomThresholdSchemes ??= new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        var schemeKey = GetSchemeKey(style);
        if (IsDefaultThresholds(normalized))
        {
            customSchemes.Remove(schemeKey);
        }
        else
        {
            customSchemes[schemeKey] = normalized;
        }

        if (customSchemes.Count == 0)
        {
            config.CustomThresholdSchemes = null;
        }
    }

    /// <summary>
    /// A stored triple counts only if it is valid and differs from the defaults after
    /// normalisation.
    /// </summary>
    public static bool HasCustomThresholds(TrayIconModel? config)
        => config?.CustomThresholdSchemes?.Any(kv => TryNormalizeThresholds(kv.Value, out var normalized) && !IsDefaultThresholds(normalized)) == true;

    /// <summary>
    /// Copies with normalisation: invalid hex entries are dropped, then empty palettes, and an
    /// empty result becomes null. The copy uses case-insensitive keys and shares no dictionaries
    /// with the source.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>>? CopyColorSchemes(Dictionary<string, Dictionary<string, string>>? source)
    {
        if (source == null || source.Count == 0)
        {
            return null;
        }

        var normalized = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (schemeKey, palette) in source)
        {
            if (palette == null || palette.Count == 0)
            {
                continue;
            }

            var validPalette = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (colorId, colorHex) in palette)
            {
                if (TryNormalizeHex(colorHex, out var normalizedHex))
                {
                    validPalette[colorId] = normalizedHex;
                }
            }

            if (validPalette.Count > 0)
            {
                normalized[schemeKey] = validPalette;
            }
        }

        return normalized.Count > 0 ? normalized : null;
    }

    /// <summary>
    /// The threshold overload skips invalid triples and triples equal to the defaults. Each stored
    /// array is newly built by TryNormalizeThresholds, so no source array is shared.
    /// </summary>
    public static Dictionary<string, int[]>? CopyColorSchemes(Dictionary<string, int[]>? source)
    {
        if (source == null || source.Count == 0)
        {
            return null;
        }

        var normalized = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (schemeKey, thresholds) in source)
        {
            if (!TryNormalizeThresholds(thresholds, out var normalizedThresholds) || IsDefaultThresholds(normalizedThresholds))
            {
                continue;
            }

            normalized[schemeKey] = normalizedThresholds;
        }

        return normalized.Count > 0 ? normalized : null;
    }

    /// <summary>
    /// Trims whitespace, adds a missing '#', and requires exactly six hex digits. For example, "
    /// a1b2c3 " becomes "#A1B2C3". Shorthand like "#FFF" and eight-digit forms are rejected, and so
    /// is "##12345", because its second '#' is not a hex digit.
    /// </summary>
    public static bool TryNormalizeHex(string? input, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var value = input.Trim();
        if (!value.StartsWith("#", StringComparison.Ordinal))
        {
            value = "#" + value;
        }

        if (value.Length != 7)
        {
            return false;
        }

        for (var i = 1; i < value.Length; i++)
        {
            if (!Uri.IsHexDigit(value[i]))
            {
                return false;
            }
        }

        normalized = value.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// The int.Parse calls can't fail here, because TryNormalizeHex has already guaranteed six hex
    /// digits. Alpha is always fixed at 255.
    /// </summary>
    public static bool TryParseHexColor(string value, out Color color)
    {
        color = Color.Empty;
        if (!TryNormalizeHex(value, out var normalized))
        {
            return false;
        }

        var r = int.Parse(normalized.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var g = int.Parse(normalized.Substring(3, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var b = int.Parse(normalized.Substring(5, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        color = Color.FromArgb(255, r, g, b);
        return true;
    }

    /// <summary>
    /// Converts a System.Drawing.Color to uppercase "#RRGGBB", the same form TryNormalizeHex
    /// produces. Alpha is dropped.
    /// </summary>
    public static string FromWindowsColor(Color color)
    {
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// The source alpha is discarded and the result is always opaque.
    /// </summary>
    public static Windows.UI.Color ToWindowsColor(Color color)
    {
        return Windows.UI.Color.FromArgb(255, color.R, color.G, color.B);
    }

    public static Color FromWindowsColor(Windows.UI.Color color)
    {
        return Color.FromArgb(255, color.R, color.G, color.B);
    }

    /// <summary>
    /// A null or blank value falls through to the fallback, because TryNormalizeHex rejects it.
    /// </summary>
    private static Color ParseHexOrDefault(string? value, Color fallback)
    {
        return TryParseHexColor(value, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// With thresholds 20/50/80 the bands are 0–20, 21–50, 51–80 and 81–100. Option ids are the
    /// same four ID.Default_* values for every style; custom colours are kept apart by scheme key
    /// instead. fallbackColors needs at least four entries.
    /// </summary>
    private static IReadOnlyList<ColorOption> BuildOptions(TrayIconStyle style, TrayIconModel? config, IReadOnlyList<string> fallbackColors)
    {
        var thresholds = GetThresholds(config, style);
        return
        [
            new ColorOption(ID.Default_RedA, $"{Strings.Range_FirstPrefix}{thresholds[0]}", 0, thresholds[0], fallbackColors[0]),
            new ColorOption(ID.Default_OrangeB, $"{thresholds[0] + 1}{Strings.Range_Separator}{thresholds[1]}", thresholds[0] + 1, thresholds[1], fallbackColors[1]),
            new ColorOption(ID.Default_YellowC, $"{thresholds[1] + 1}{Strings.Range_Separator}{thresholds[2]}", thresholds[1] + 1, thresholds[2], fallbackColors[2]),
            new ColorOption(ID.Default_GreenD, $"{thresholds[2] + 1}{Strings.Range_LastSuffix}", thresholds[2] + 1, 100, fallbackColors[3])
        ];
    }

    /// <summary>
    /// Clamps the values so 1 ≤ a &lt; b &lt; c ≤ 99, which keeps each of the four bands non-empty.
    /// The caps 97 and 98 leave room for the later values. For example, {60, 40, 90} becomes {60,
    /// 61, 90}. A null input, or any count other than three, returns false.
    /// </summary>
    private static bool TryNormalizeThresholds(IReadOnlyList<int> input, out int[] normalized)
    {
        normalized = Array.Empty<int>();
        if (input == null || input.Count != 3)
        {
            return false;
        }

        var lower = Math.Clamp(input[0], 1, 97);
        var second = Math.Clamp(input[1], lower + 1, 98);
        var third = Math.Clamp(input[2], second + 1, 99);

        normalized = new[] { lower, second, third };
        return true;
    }

    private static bool IsDefaultThresholds(IReadOnlyList<int> value)
    {
        return value.Count == DefaultThresholds.Length &&
               value[0] == DefaultThresholds[0] &&
               value[1] == DefaultThresholds[1] &&
               value[2] == DefaultThresholds[2];
    }

    /// <summary>
    /// The enum member's name is the key in both custom dictionaries, so renaming a member stops
    /// saved schemes for it from matching.
    /// </summary>
    private static string GetSchemeKey(TrayIconStyle style) => style.ToString();
}
