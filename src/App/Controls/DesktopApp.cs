namespace App.Controls;

/// <summary>The program's own executable, as the run entry and the Velopack folders name it.</summary>
internal static class DesktopApp
{
    public static string ExeFileName => Path.GetFileName(Environment.ProcessPath) is { Length: > 0 } name ? name : "EasyBluetooth.exe";
}
