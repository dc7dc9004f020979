/*
 * RGB color value type. ToHexString writes a fixed prefix and then each channel formatted with the
 * same format string; TryParse reads six hex digits, with or without that prefix, back into a
 * color.
 */
using System.Globalization;
using Localization;

namespace App.Battery.Protocol
{
    public readonly record struct RgbColor(byte R, byte G, byte B)
    {
        private static readonly RgbColor BaseWhite = new RgbColor(255, 255, 255);

        public static RgbColor White => BaseWhite;

        public string ToHexString()
        {
            return StringTable.qt()
                   + R.ToString(StringTable.aBN())
                   + G.ToString(StringTable.aBN())
                   + B.ToString(StringTable.aBN());
        }

        /// <summary>
        /// Example: "FF8000" gives R=255, G=128, B=0. Null, blank, wrong-length or non-hex input
        /// returns false and leaves color as default, which is black.
        /// </summary>
        public static bool TryParse(string value, out RgbColor color)
        {
            color = default;

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = value.Trim();
            if (normalized.StartsWith(StringTable.qt(), StringComparison.Ordinal))
            {
                // Drops the first character when the trimmed text starts with the same prefix that
                // ToHexString writes.
                normalized = normalized[1..];
            }

            // After trimming and removing the prefix, exactly six characters are required, two per
            // channel.
            if (normalized.Length != 6)
            {
                return false;
            }

            if (!byte.TryParse(normalized.Substring(0, 2), NumberStyles.HexNumber, null, out byte r)
                || !byte.TryParse(normalized.Substring(2, 2), NumberStyles.HexNumber, null, out byte g)
                || !byte.TryParse(normalized.Substring(4, 2), NumberStyles.HexNumber, null, out byte b))
            {
                return false;
            }

            color = new RgbColor(r, g, b);
            return true;
        }
    }
}
