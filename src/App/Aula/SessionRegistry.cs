/*
 * Keeps one string-to-strings map per owner object in a shared concurrent dictionary and answers
 * lookups across all registered maps.
 */
namespace App.Aula;

internal static class SessionRegistry
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<object, System.Collections.Generic.IReadOnlyDictionary<string, string[]>> Registrations = new();

    internal static void Register(object owner, System.Collections.Generic.IReadOnlyDictionary<string, string[]> map)
    {
        // Registering again for the same owner replaces its earlier map.
        Registrations[owner] = map;
    }

    internal static void Unregister(object owner)
    {
        System.Collections.Generic.IReadOnlyDictionary<string, string[]> map;
        _ = Registrations.TryRemove(owner, out map);
    }

    internal static bool IsKnownKey(string key)
    {
        return Registrations.Values.Any(map => map.ContainsKey(key));
    }

    internal static bool IsKnownPair(string key, string value)
    {
        // A key equal to its value, ignoring case, counts as known even with nothing registered;
        // otherwise any map listing the value under that key counts.
        return key.Equals(value, System.StringComparison.OrdinalIgnoreCase) || Registrations.Values.Any(map => map.TryGetValue(key, out var values) && values.Contains(value, System.StringComparer.OrdinalIgnoreCase));
    }
}
