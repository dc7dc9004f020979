/*
 * Joins text, value and code into one status string, using string-table separators and the string
 * table's number format for both numbers.
 */
using Localization;

namespace UsbCapture;

internal static class BatteryTextFormatter
{
    public static string FormatDeviceStatus(string text, int value, ushort code)
    {
        return text +
               StringTable.GetStatusSeparator() +
               value.ToString(StringTable.GetNumberFormat()) +
               StringTable.GetStatusCodeSeparator() +
               code.ToString(StringTable.GetNumberFormat());
    }
}
