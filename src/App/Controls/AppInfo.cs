/*
 * Reports the running assembly's version three ways: its informational version text, a parsed
 * Version, and a display string; the first two fall back to StringTable values when the assembly
 * lacks that data.
 */
using System;
using System.Reflection;
using Localization;

namespace App.Controls
{
    public static class AppInfo
    {
        public static string VersionString =>
            typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? StringTable.Oy();

        public static Version Version =>
            new Version(typeof(AppInfo).Assembly.GetName().Version?.ToString() ?? StringTable.pX());

        public static string DisplayVersion
        {
            get
            {
                Version version = Version;
                if (version.Revision <= 0)
                    return $"{version.Major}.{version.Minor}.{version.Build}";

                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
        }
    }
}
