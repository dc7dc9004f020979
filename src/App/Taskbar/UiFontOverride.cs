/*
 * Switches the application's UI font between the default and a bundled font file by merging or
 * removing a marked resource dictionary on Application.Current.Resources. Initialize subscribes to
 * AuthService.VipStateChanged once, then applies the current preset. ApplyFontOverride schedules
 * ApplyFont on the UI thread. ApplyFont resets the Harmony preset to default when the user isn't
 * VIP or the file is missing, removes any earlier override, and adds a new one only for the
 * Harmony preset. FontChanged is raised after a switch that completes without an exception.
 */
using System;
using System.IO;
using App.Controls;
using Core;
using EasyBluetooth.Properties;
using EasyBluetooth.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace App.Taskbar;

public static class UiFontOverride
{
    public const string ThemeSettingKey = "theme";
    public const string HarmonyOsFontPresetName = "harmonyos-sans";
    /// <summary>
    /// Tags the dictionaries built here, so RemoveFontOverride removes only those and leaves other
    /// merged dictionaries alone.
    /// </summary>
    private const string OverrideMarkerKey = "__EasyBluetoothUiFontOverride";
    private const string FontAssetPath = "Assets\\fonts\\HarmonyOS_Sans_SC_Regular.ttf";
    private const string FontFamilyUri = "ms-appx:///Assets/fonts/HarmonyOS_Sans_SC_Regular.ttf#HarmonyOS Sans SC";
    private static bool isInitialized;
    private static readonly object SyncRoot = new();
    private static bool isCustomFontActive;

    public static event Action? FontChanged;

    public static bool IsCustomFontActive
    {
        get => isCustomFontActive;
        private set => isCustomFontActive = value;
    }

    /// <summary>
    /// Looks for the file under the app's base directory. Any exception during the lookup is
    /// reported as unavailable.
    /// </summary>
    public static bool IsHarmonyOsFontAssetAvailable
    {
        get
        {
            try
            {
                var fontPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FontAssetPath);
                return File.Exists(fontPath);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The lock keeps the event handler from being attached twice under concurrent calls. Later
    /// calls only reapply the font, and the first call applies it outside the lock.
    /// </summary>
    public static void Initialize()
    {
        lock (SyncRoot)
        {
            if (isInitialized)
            {
                ApplyFontOverride();
                return;
            }

            isInitialized = true;
            AuthService.VipStateChanged += OnVipStateChanged;
        }

        ApplyFontOverride();
    }

    public static void ApplyFontOverride()
    {
        UiThread.RunOnUiThread(ID.Theme_UiFontChanged, ApplyFont);
    }

    /// <summary>
    /// Losing VIP status resets any non-default preset to default before reapplying.
    /// </summary>
    private static void OnVipStateChanged()
    {
        if (!AuthService.IsVip && !string.Equals(AppSettings.UiFontPreset, ID.Opt_Default, StringComparison.OrdinalIgnoreCase))
        {
            AppSettings.UiFontPreset = ID.Opt_Default;
        }

        ApplyFontOverride();
    }

    /// <summary>
    /// Touches Application resources, so it is reached through UiThread.RunOnUiThread. A preset
    /// that can't be honoured is written back as default in the settings, not only skipped for this
    /// run.
    /// </summary>
    internal static void ApplyFont()
    {
        try
        {
            var preset = AppSettings.UiFontPreset;
            if (string.Equals(preset, ID.Opt_Harmony, StringComparison.OrdinalIgnoreCase))
            {
                if (!AuthService.IsVip || !IsHarmonyOsFontAssetAvailable)
                {
                    AppSettings.UiFontPreset = ID.Opt_Default;
                    preset = ID.Opt_Default;
                }
            }

            // Runs before both branches, so repeated applies never stack override dictionaries.
            RemoveFontOverride();

            if (!string.Equals(preset, ID.Opt_Harmony, StringComparison.OrdinalIgnoreCase))
            {
                IsCustomFontActive = false;

                ResetMergedDictionaries();
                UiThread.InvokeAll(FontChanged, ID.Theme_UiFontDone);
                return;
            }

            // The URI points at the same file that IsHarmonyOsFontAssetAvailable checks. The theme
            // font keys are replaced, and an implicit TextBlock style keyed by type is added as
            // well.
            var fontFamily = new FontFamily(FontFamilyUri);
            var overrides = new ResourceDictionary
            {
                [OverrideMarkerKey] = true,
                ["ContentControlThemeFontFamily"] = fontFamily,
                ["ControlContentThemeFontFamily"] = fontFamily,
                ["TextBoxThemeFontFamily"] = fontFamily,
                ["PasswordBoxThemeFontFamily"] = fontFamily,
                ["ComboBoxThemeFontFamily"] = fontFamily,
                ["PhoneFontFamilyNormal"] = fontFamily
            };

            var textBlockStyle = new Style(typeof(TextBlock));
            textBlockStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, fontFamily));
            overrides[typeof(TextBlock)] = textBlockStyle;

            Application.Current.Resources.MergedDictionaries.Add(overrides);
            ResetMergedDictionaries();

            IsCustomFontActive = true;
            UiThread.InvokeAll(FontChanged, ID.Theme_UiFontDone);
            Logger.Info("Applied UI font preset: harmonyos-sans", ID.SYS_Build);
        }
        catch (System.Exception ex)
        {
            // On failure the flag is cleared and the error logged, but FontChanged is not raised.
            IsCustomFontActive = false;
            Logger.Error("Failed to apply UI font preset: " + ex.Message, ID.SYS_Build);
        }
    }

    private static void RemoveFontOverride()
    {
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        // Walks backwards so RemoveAt doesn't shift later entries past the loop index.
        for (var i = dictionaries.Count - 1; i >= 0; i--)
        {
            if (dictionaries[i].ContainsKey(OverrideMarkerKey))
            {
                dictionaries.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Adds and immediately removes an empty dictionary, so the merged collection reports a change
    /// without keeping any new resources. It is called after both adding and removing the override.
    /// </summary>
    private static void ResetMergedDictionaries()
    {
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        var triggerDictionary = new ResourceDictionary();
        dictionaries.Add(triggerDictionary);
        dictionaries.Remove(triggerDictionary);
    }
}
