/*
 * Turns a last-updated time into a short status string, in Chinese when the current language
 * starts with zh and in English otherwise. DateTime values are used as given, and DateTimeOffset
 * values are converted to local time. Any other value, or a default value, gives the not-updated
 * text.
 */
using System;
using Microsoft.UI.Xaml.Data;

namespace EasyBluetooth.Converters
{
    public sealed class BatteryLastUpdatedTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            var isZh = Localization2.Localizer.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

            DateTime lastUpdatedLocal;
            if (value is DateTime dt)
            {
                lastUpdatedLocal = dt;
            }
            else if (value is DateTimeOffset dto)
            {
                lastUpdatedLocal = dto.LocalDateTime;
            }
            else
            {
                return isZh ? "未更新" : "Not updated";
            }

            if (lastUpdatedLocal == default)
            {
                return isZh ? "未更新" : "Not updated";
            }

            var now = DateTime.Now;
            // Counts calendar days, not elapsed hours: updated at 23:50 and viewed at 00:10 the
            // next day gives 1, shown as yesterday 23:50.
            var diffDays = (now.Date - lastUpdatedLocal.Date).Days;

            // Zero or a negative count, which covers times earlier today and times in the future,
            // shows only the time.
            if (diffDays <= 0)
            {
                return isZh ? $"更新于 {lastUpdatedLocal:HH:mm}" : $"Updated at {lastUpdatedLocal:HH:mm}";
            }

            if (diffDays == 1)
            {
                return isZh ? $"更新于 昨天 {lastUpdatedLocal:HH:mm}" : $"Updated yesterday {lastUpdatedLocal:HH:mm}";
            }

            if (diffDays == 2)
            {
                return isZh ? $"更新于 前天 {lastUpdatedLocal:HH:mm}" : $"Updated the day before yesterday {lastUpdatedLocal:HH:mm}";
            }

            // Three or more days back shows the month and day, without the year.
            return isZh ? $"更新于 {lastUpdatedLocal:MM/dd}" : $"Updated at {lastUpdatedLocal:MM/dd}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
    }
}
