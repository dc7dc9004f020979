/*
 * Builds a SolidColorBrush from a color value. Null gives transparent, and SkiaSharp and Windows
 * colors are copied directly. Any other type is read by reflection for its channel properties.
 */
using System;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using SkiaSharp;
using Windows.UI;

namespace EasyBluetooth.Converters
{
    public sealed class LiveChartsBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (value == null)
            {
                return new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            }

            if (value is SKColor skColor)
            {
                return new SolidColorBrush(Color.FromArgb(skColor.Alpha, skColor.Red, skColor.Green, skColor.Blue));
            }

            if (value is Color col)
            {
                return new SolidColorBrush(col);
            }

            var t = value.GetType();
            var a = TryGetByte(t, value, "Alpha", 255);
            var r = TryGetByte(t, value, "Red", 255);
            var g = TryGetByte(t, value, "Green", 255);
            var b = TryGetByte(t, value, "Blue", 255);

            // A channel still at 255 is tried again under its short name. For example, a type with
            // only R, G and B set to 10, 20 and 30 yields an opaque color of 255, 10, 20, 30. A
            // real 255 from the long name also triggers this retry, which keeps 255 when the short
            // name is absent.
            r = r == 255 ? TryGetByte(t, value, "R", r) : r;
            g = g == 255 ? TryGetByte(t, value, "G", g) : g;
            b = b == 255 ? TryGetByte(t, value, "B", b) : b;
            a = a == 255 ? TryGetByte(t, value, "A", a) : a;

            return new SolidColorBrush(Color.FromArgb(a, r, g, b));
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();

        /// <summary>
        /// Returns the named public property as a byte: a byte as is, an int clamped to 0 to 255,
        /// and a float rounded and then clamped, for example 127.6 to 128. A missing property, a
        /// null value, any other type or an exception gives fallback.
        /// </summary>
        private static byte TryGetByte(Type t, object instance, string propertyName, byte fallback)
        {
            try
            {
                var p = t.GetProperty(propertyName);
                if (p == null)
                {
                    return fallback;
                }
                var v = p.GetValue(instance);
                if (v == null)
                {
                    return fallback;
                }
                if (v is byte b)
                {
                    return b;
                }
                if (v is int i)
                {
                    return (byte)Math.Clamp(i, 0, 255);
                }
                if (v is float f)
                {
                    return (byte)Math.Clamp((int)Math.Round(f), 0, 255);
                }
                return fallback;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
