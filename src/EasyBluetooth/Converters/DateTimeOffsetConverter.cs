/*
 * Passes DateTimeOffset values through in both directions and turns anything else into null,
 * except that ConvertBack also accepts a DateTime.
 */
using Microsoft.UI.Xaml.Data;
using System;

namespace EasyBluetooth.Converters
{
    public class DateTimeOffsetConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (value is DateTimeOffset dto)
                return dto;
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            if (value is DateTimeOffset dto)
                return dto;

            if (value is DateTime dt)
            {
                try
                {
                    // Rebuilding from the tick count drops the Kind, so the constructor reads the
                    // value as local time; if the constructor throws, the result is null.
                    var local = System.DateTime.FromBinary(dt.Ticks);
                    return new DateTimeOffset(local);
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }
    }
}
