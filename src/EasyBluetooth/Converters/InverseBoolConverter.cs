/*
 * Negates a bool in both directions; any value that is not a bool, null included, becomes false.
 */
using Microsoft.UI.Xaml.Data;
using System;

namespace EasyBluetooth.Converters
{
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            return value is bool b ? !b : false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            return value is bool b ? !b : false;
        }
    }
}
