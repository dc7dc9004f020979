using Localization;

namespace StandardPlugins;

/// <summary>
/// Identity values the Aula device trackers register with: the Aula plugin's Id, the primary route
/// and role keys and the status text, the same values AulaBatteryProvider uses.
/// </summary>
internal static class PluginMetadata
{
    public static string CurrentId => global::App.Aula.AulaProtocol.PluginKey;

    public static string RouteKey => string.Empty;

    public static string RoleKey => StringTable.DefaultRoleKey();

    public static string StatusText => StringTable.StatusNormal();
}
