/*
 * Serializes the display of WinUI content dialogs and parses, formats and lists keyboard
 * shortcuts. DialogGate holds one process-wide semaphore with a single slot. Each ShowConfirmAsync
 * call localizes its dialog, waits for that slot, shows the dialog and releases the slot in a
 * finally block, and IsShowing reads the same slot. HotkeyHelper converts between '+'-joined text,
 * VirtualKey/VirtualKeyModifiers pairs and numeric modifier flags. It also exposes fixed modifier
 * and key choice lists made of ModifierOption and KeyOption pairs.
 */
using Localization;
using Localization2;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;

namespace App.Interop;

/// <summary>
/// WinUI 内容对话框顺序调度器
/// 保证同一时间仅存在一个 ContentDialog,避免 COMException 崩溃
/// </summary>
internal static class DialogGate
{
    /// <summary>
    /// Shared by every call and held by at most one caller at a time, so a second dialog waits or
    /// times out instead of being shown over the first.
    /// </summary>
    private static readonly SemaphoreSlim dialogSemaphore;

    static DialogGate()
    {
        // An initial and maximum count of 1 makes the semaphore an awaitable mutual-exclusion
        // gate.
        dialogSemaphore = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// True from the moment a caller acquires the slot until its finally block releases it,
    /// including the whole time spent inside ShowAsync; callers that are still waiting do not
    /// affect it.
    /// </summary>
    internal static bool IsShowing => dialogSemaphore.CurrentCount == 0;

    /// <summary>
    /// 安全显示内容对话框,包含保护性的 COMException 处理
    /// </summary>
    /// <param name="dialog">要显示的对话框</param>
    /// <param name="waitTimeout">等待信号量获取的超时时间(毫秒),默认无限等待(-1)</param>
    /// <returns>对话框操作结果;被拒绝或出错时返回 None</returns>
    /// <exception cref="ArgumentNullException">dialog 为 null 时抛出</exception>
    public static async Task<ContentDialogResult> ShowConfirmAsync(ContentDialog dialog, int waitTimeout = -1)
    {
        if (dialog == null)
        {
            throw new ArgumentNullException(StringTable.DialogParameterName());
        }

        // Localization runs before the wait, so it happens even when the wait later times out and
        // the dialog is never shown.
        Localizer.LocalizeContentDialog(dialog);
        bool acquired = false;
        try
        {
            // With the default of -1 the wait never times out, while 0 makes it return false at
            // once if another dialog holds the slot. ConfigureAwait(true) resumes on the captured
            // synchronization context, so ShowAsync is called back on the caller's thread.
            acquired = await dialogSemaphore.WaitAsync(waitTimeout).ConfigureAwait(true);
            if (!acquired)
            {
                // Timed-out callers get None, the same value a dismissed dialog returns.
                return ContentDialogResult.None;
            }

            try
            {
                // Any exception other than the filtered COMException propagates to the caller
                // after the finally block has released the slot.
                return await dialog.ShowAsync();
            }
            catch (COMException ex) when (IsDialogConflictException(ex))
            {
                // The exception filter runs before unwinding, so a COMException it rejects keeps
                // propagating unchanged.
                return ContentDialogResult.None;
            }
        }
        finally
        {
            // The slot is released only when it was acquired, because a timed-out wait owns
            // nothing and an extra Release would push the count past 1 and throw
            // SemaphoreFullException.
            if (acquired)
            {
                dialogSemaphore.Release();
            }
        }
    }

    private static bool IsDialogConflictException(COMException exception)
    {
        // Matches either the exact HResult or the marker text anywhere in the message, ignoring
        // case. A null Message makes the lifted comparison null >= 0, which is false.
        return exception.HResult == -2147483623 || exception.Message?.IndexOf(StringTable.DialogConflictMessageMarker(), StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

/// <summary>
/// 快捷键编辑选项
/// </summary>
internal static class HotkeyHelper
{
    public static IReadOnlyList<ModifierOption> ModifierOptions => modifierOptions;

    public static IReadOnlyList<KeyOption> KeyOptions => keyOptions;

    /// <summary>
    /// Expects one or more modifier names followed by one key, joined by '+'. Example: "&lt;Control
    /// name&gt; + &lt;Alt name&gt; + k" splits into three trimmed parts. The first two set Control
    /// and Menu, 'k' is uppercased to 'K' and parsed as VirtualKey.K, and the method returns true.
    /// </summary>
    public static bool TryParseHotkey(string? hotkeyText, out VirtualKey key, out VirtualKeyModifiers modifiers)
    {
        key = VirtualKey.None;
        modifiers = VirtualKeyModifiers.None;
        if (string.IsNullOrWhiteSpace(hotkeyText))
        {
            return false;
        }

        // RemoveEmptyEntries drops gaps such as a doubled '+', and TrimEntries strips the spaces
        // around each part.
        string[] parts = hotkeyText.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A lone key with no modifier part is rejected here, before any parsing.
        if (parts.Length < 2)
        {
            return false;
        }

        // Every part except the last is treated as a modifier. Unrecognized parts are skipped
        // silently, and a repeated part just ORs the same flag again.
        for (int index = 0; index < parts.Length - 1; index++)
        {
            string part = parts[index];
            if (part.Equals(StringTable.ControlModifierName(), StringComparison.OrdinalIgnoreCase) || part.Equals(StringTable.ControlModifierAlias(), StringComparison.OrdinalIgnoreCase))
            {

                modifiers |= VirtualKeyModifiers.Control;
            }
            else if (part.Equals(StringTable.AltModifierName(), StringComparison.OrdinalIgnoreCase) || part.Equals(StringTable.AltModifierAlias(), StringComparison.OrdinalIgnoreCase))
            {
                // Alt is represented by VirtualKeyModifiers.Menu.
                modifiers |= VirtualKeyModifiers.Menu;
            }
            else if (part.Equals(StringTable.ShiftModifierName(), StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= VirtualKeyModifiers.Shift;
            }
        }

        string keyPart = parts[parts.Length - 1];
        // A single character is uppercased so a letter matches the enum member name exactly.
        // Digits get the number-key prefix because VirtualKey names them with a prefix, not as a
        // bare digit. A letter with no matching member leaves key as None.
        if (keyPart.Length == 1)
        {
            char keyChar = char.ToUpperInvariant(keyPart[0]);
            if (char.IsLetter(keyChar) && Enum.TryParse<VirtualKey>(keyChar.ToString(), out var letterKey))
            {
                key = letterKey;
            }
            else if (char.IsDigit(keyChar) && Enum.TryParse<VirtualKey>(StringTable.NumberKeyPrefix() + keyChar, out var digitKey))
            {
                key = digitKey;
            }
        }
        else if (Enum.TryParse<VirtualKey>(keyPart, ignoreCase: true, out var namedKey))
        {
            key = namedKey;
        }

        // Success needs both a key and at least one recognized modifier. On failure the out
        // parameters still hold whatever was parsed so far.
        return key != VirtualKey.None && modifiers != VirtualKeyModifiers.None;
    }

    /// <summary>
    /// Tries the given value first, then the fallback text, and returns Ctrl+Alt+D only when both
    /// fail.
    /// </summary>
    public static (VirtualKey Key, VirtualKeyModifiers Modifiers) ParseHotkeyOrDefault(string? value, string fallback)
    {
        if (TryParseHotkey(value, out VirtualKey key, out VirtualKeyModifiers modifiers))
        {
            return (key, modifiers);
        }

        if (TryParseHotkey(fallback, out key, out modifiers))
        {
            return (key, modifiers);
        }

        return (VirtualKey.D, VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu);
    }

    /// <summary>
    /// Emits the modifiers in the fixed order Control, Alt, Shift, using the primary names that
    /// TryParseHotkey accepts, then appends the uppercased key.
    /// </summary>
    public static string FormatHotkey(VirtualKey key, VirtualKeyModifiers modifiers)
    {
        List<string> parts = [];
        if ((modifiers & VirtualKeyModifiers.Control) == VirtualKeyModifiers.Control)
        {
            parts.Add(StringTable.ControlModifierName());
        }

        if ((modifiers & VirtualKeyModifiers.Menu) == VirtualKeyModifiers.Menu)
        {
            parts.Add(StringTable.AltModifierName());
        }

        if ((modifiers & VirtualKeyModifiers.Shift) == VirtualKeyModifiers.Shift)
        {
            parts.Add(StringTable.ShiftModifierName());
        }

        // VirtualKey.Number0 through Number9 have values 48 to 57, so subtracting 48 gives the
        // bare digit; for example, Number7 (55) becomes "7". Other keys use their enum name with
        // the number-key prefix text removed.
        string keyText = ((key >= VirtualKey.Number0 && key <= VirtualKey.Number9) ? ((int)(key - 48)).ToString() : key.ToString().Replace(StringTable.NumberKeyPrefix(), string.Empty, StringComparison.OrdinalIgnoreCase));
        parts.Add(keyText.ToUpperInvariant());
        return string.Join('+', parts);
    }

    /// <summary>
    /// Builds a flag word with 2 for Control, 1 for Alt and 4 for Shift, plus 16384 when noRepeat
    /// is true. Example: Control|Shift with the default noRepeat gives 16384 | 2 | 4 = 16390.
    /// </summary>
    public static uint ToModifierFlags(VirtualKeyModifiers modifiers, bool noRepeat = true)
    {
        uint flags = (noRepeat ? 16384u : 0u);
        if ((modifiers & VirtualKeyModifiers.Control) == VirtualKeyModifiers.Control)
        {
            flags |= 2u;
        }

        if ((modifiers & VirtualKeyModifiers.Menu) == VirtualKeyModifiers.Menu)
        {
            flags |= 1u;
        }

        if ((modifiers & VirtualKeyModifiers.Shift) == VirtualKeyModifiers.Shift)
        {
            flags |= 4u;
        }

        return flags;
    }

    /// <summary>
    /// Yields up to 48 options in the order A–Z, 0–9, F1–F12, adding each one only when its name
    /// parses to a VirtualKey member. Digit entries display the bare digit, while function keys
    /// display the full prefixed name.
    /// </summary>
    private static IReadOnlyList<KeyOption> BuildKeyOptions()
    {
        List<KeyOption> options = [];
        for (char letter = 'A'; letter <= 'Z'; letter = (char)(letter + 1))
        {
            if (Enum.TryParse<VirtualKey>(letter.ToString(), out var letterKey))
            {
                options.Add(new KeyOption(letter.ToString(), letterKey));
            }
        }

        for (int digit = 0; digit <= 9; digit++)
        {
            if (Enum.TryParse<VirtualKey>(StringTable.NumberKeyPrefix() + digit, out var digitKey))
            {
                options.Add(new KeyOption(digit.ToString(), digitKey));
            }
        }

        for (int functionIndex = 1; functionIndex <= 12; functionIndex++)
        {
            if (Enum.TryParse<VirtualKey>(StringTable.FunctionKeyPrefix() + functionIndex, out var functionKey))
            {
                options.Add(new KeyOption(StringTable.FunctionKeyPrefix() + functionIndex, functionKey));
            }
        }

        return options;
    }

    /// <summary>
    /// Seven fixed choices, running from all three modifiers down to single ones, each labelled
    /// from the string table. The field is declared after the properties but is set during type
    /// initialization, before any property read can run.
    /// </summary>
    private static readonly IReadOnlyList<ModifierOption> modifierOptions = new ReadOnlyArrayWrapper<ModifierOption>([
        new ModifierOption(StringTable.CtrlAltShiftLabel(), VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu | VirtualKeyModifiers.Shift),
        new ModifierOption(StringTable.CtrlAltLabel(), VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu),
        new ModifierOption(StringTable.CtrlShiftLabel(), VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift),
        new ModifierOption(StringTable.AltShiftLabel(), VirtualKeyModifiers.Menu | VirtualKeyModifiers.Shift),
        new ModifierOption(StringTable.ControlModifierName(), VirtualKeyModifiers.Control),
        new ModifierOption(StringTable.AltModifierName(), VirtualKeyModifiers.Menu),
        new ModifierOption(StringTable.ShiftModifierName(), VirtualKeyModifiers.Shift),
    ]);

    /// <summary>
    /// Built once during type initialization and shared by every caller.
    /// </summary>
    private static readonly IReadOnlyList<KeyOption> keyOptions = BuildKeyOptions();
}

/// <summary>
/// Immutable pairing of a display label with the modifier combination it selects, used for the
/// entries of ModifierOptions.
/// </summary>
internal sealed class ModifierOption
{
    private readonly string displayText;

    private readonly VirtualKeyModifiers modifierKeys;

    public ModifierOption(string display, VirtualKeyModifiers modifiers)
    {
        displayText = display;
        modifierKeys = modifiers;
    }

    public string Display => displayText;

    public VirtualKeyModifiers Modifiers => modifierKeys;
}

/// <summary>
/// Immutable pairing of a display label with the VirtualKey it selects, as produced by
/// BuildKeyOptions.
/// </summary>
internal sealed class KeyOption
{
    private readonly string displayText;

    private readonly VirtualKey virtualKey;

    public KeyOption(string display, VirtualKey key)
    {
        displayText = display;
        virtualKey = key;
    }

    public string Display => displayText;

    public VirtualKey Key => virtualKey;
}
