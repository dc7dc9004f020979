/*
 * Pushes fixed values onto a backdrop object through reflection: four named properties receive
 * BackdropGuid and three receive 0. Each write goes through TrySetProperty, which skips missing or
 * read-only properties and picks a conversion that fits the property's type. It logs each
 * successful write at debug level and swallows its own failures, so one failing property never
 * stops the others.
 */
using EasyBluetooth.Services;
using Localization;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using System;
using System.Globalization;
using System.Reflection;

namespace App.Interop;

internal static class PropertyApplier
{
    /// <summary>
    /// Parsed once when the type is initialized; text that is not a valid Guid would make that
    /// initialization throw.
    /// </summary>
    public static readonly Guid BackdropGuid = new Guid(StringTable.BackdropGuidText());

    private const int DefaultIntValue = 0;

    /// <summary>
    /// 通过反射安全设置 MicaBackdrop 的属性
    /// </summary>
    public static void ApplySettings(object? backdrop)
    {
        if (backdrop == null)
        {
            return;
        }

        try
        {
            TrySetProperty(backdrop, StringTable.GuidPropertyName1(), BackdropGuid);
            TrySetProperty(backdrop, StringTable.GuidPropertyName2(), BackdropGuid);
            TrySetProperty(backdrop, StringTable.GuidPropertyName3(), BackdropGuid);
            TrySetProperty(backdrop, StringTable.GuidPropertyName4(), BackdropGuid);
            TrySetProperty(backdrop, StringTable.GetString33(), DefaultIntValue);
            TrySetProperty(backdrop, StringTable.IntPropertyName2(), DefaultIntValue);
            TrySetProperty(backdrop, StringTable.IntPropertyName3(), DefaultIntValue);
        }
        catch (Exception ex)
        {
            // TrySetProperty catches everything itself, so this logs only exceptions thrown
            // directly inside ApplySettings, such as while building the property-name arguments.
            Logger.LogError(StringTable.ApplySettingsFailedPrefix() + ex.Message, StringTable.ErrorLogTag(), StringTable.PropertyApplierLogSource());
        }
    }

    private static void TrySetProperty(object target, string propertyName, object value)
    {
        try
        {
            // Only public instance properties are considered. An ambiguous match throws and is
            // swallowed by the outer catch.
            PropertyInfo property = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property == null || !property.CanWrite)
            {
                return;
            }

            Type propertyType = property.PropertyType;
            // Values whose type already fits are written as they are, e.g. the Guid into a Guid
            // property or the boxed 0 into an int property.
            if (propertyType.IsAssignableFrom(value.GetType()))
            {
                property.SetValue(target, value);
                Logger.LogDebug(StringTable.PropertySetPrefix() + propertyName + StringTable.PropertySetSeparator() + value, StringTable.DebugLogTag(), StringTable.PropertyApplierLogSource());
                return;
            }

            Type? underlyingType = Nullable.GetUnderlyingType(propertyType);
            if (underlyingType != null && underlyingType.IsAssignableFrom(value.GetType()))
            {
                property.SetValue(target, value);
                Logger.LogDebug(StringTable.PropertySetPrefix() + propertyName + StringTable.PropertySetSeparator() + value, StringTable.DebugLogTag(), StringTable.PropertyApplierLogSource());
                return;
            }

            // A string property receives the Guid formatted with the configured specifier.
            if (propertyType == typeof(string) && value is Guid guid)
            {
                property.SetValue(target, guid.ToString(StringTable.GuidFormatSpecifier()));
                Logger.LogDebug(StringTable.PropertySetPrefix() + propertyName + StringTable.PropertySetSeparator() + guid.ToString(StringTable.GuidFormatSpecifier()), StringTable.DebugLogTag(), StringTable.PropertyApplierLogSource());
                return;
            }

            try
            {
                // Last resort for other types, e.g. 0 into a long or double property. Values that
                // cannot convert, such as a Guid into a number, throw and are ignored.
                object converted = Convert.ChangeType(value, propertyType, CultureInfo.InvariantCulture);
                property.SetValue(target, converted);
                Logger.LogDebug(StringTable.PropertySetPrefix() + propertyName + StringTable.PropertySetSeparator() + converted, StringTable.DebugLogTag(), StringTable.PropertyApplierLogSource());
            }
            catch
            {
            }
        }
        catch
        {
        }
    }
}
