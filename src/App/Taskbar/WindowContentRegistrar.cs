using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;

namespace App.Taskbar;

/// <summary>
/// Keeps, per open window, its named parts (root content, view model, ...) and whether it is
/// shown; <see cref="WindowDetacher"/> drops the entry when the window goes away.
/// </summary>
public static class WindowContentRegistrar
{
    private sealed class Entry
    {
        public readonly Dictionary<string, object> Parts = new(StringComparer.Ordinal);
        public bool Visible = true;
    }

    private static readonly ConditionalWeakTable<Window, Entry> Entries = new();

    public static void Register(Window window, params (string Name, object Part)[] parts)
    {
        var entry = Entries.GetOrCreateValue(window);
        foreach (var (name, part) in parts)
        {
            if (part != null) entry.Parts[name] = part;
        }
    }

    public static bool TryGetPart(Window window, string name, out object? part)
    {
        part = null;
        return Entries.TryGetValue(window, out var entry) && entry.Parts.TryGetValue(name, out part);
    }

    public static bool IsVisible(Window window) => Entries.TryGetValue(window, out var entry) && entry.Visible;

    public static void SetVisible(Window window, bool visible) => Entries.GetOrCreateValue(window).Visible = visible;

    internal static void Unregister(Window window) => Entries.Remove(window);

    public static void Attach(Window window, params (string Name, object Part)[] parts) => Register(window, parts);
    public static void Apply(Window window, params (string Name, object Part)[] parts) => Register(window, parts);
    public static void ApplyToRootWindow(Window window, params (string Name, object Part)[] parts) => Register(window, parts);
    public static void RegisterStandardShortcuts(Window window, params (string Name, object Part)[] parts) => Register(window, parts);
    public static void SetRegistered(Window window, bool visible) => SetVisible(window, visible);
}
