using App.Controls;

namespace App.Taskbar;

/// <summary>Writes the main window's saved size and position.</summary>
public sealed class WindowBoundsWriter
{
    public static WindowBoundsWriter Instance { get; } = new();

    private WindowBoundsWriter()
    {
    }

    public void SetWidth(int value) => AppSettings.MainWindowWidth = value;
    public void SetHeight(int value) => AppSettings.MainWindowHeight = value;
    public void SetX(int value) => AppSettings.MainWindowX = value;
    public void SetY(int value) => AppSettings.MainWindowY = value;
}
