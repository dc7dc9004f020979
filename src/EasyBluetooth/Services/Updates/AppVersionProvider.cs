using App.Controls;

namespace EasyBluetooth.Services.Updates;

/// <summary>The running program's version, as AppInfo reads it from the assembly.</summary>
public static class AppVersionProvider
{
    public static Version GetCurrentVersion() => AppInfo.Version;

    public static string GetDisplayVersion() => AppInfo.DisplayVersion;
}
