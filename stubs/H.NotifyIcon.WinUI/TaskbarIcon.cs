// Stand-in for H.NotifyIcon.WinUI (package H.NotifyIcon.WinUI, not served here): the TaskbarIcon
// tray control, with only the members this program calls. Compiled only when not on Windows; on
// Windows the real package is referenced. Partial, so other parts can add the members they call.
using System.Windows.Input;
using Microsoft.UI.Xaml;

namespace H.NotifyIcon;

public partial class TaskbarIcon : FrameworkElement, IDisposable
{
    public bool NoLeftClickDelay { get; set; }

    public string? ToolTipText { get; set; }

    public ICommand? LeftClickCommand { get; set; }

    public System.Drawing.Icon? Icon { get; set; }

    public bool IsCreated { get; private set; }

    /// <summary>Creates the icon in the notification area without a XAML parent.</summary>
    public void ForceCreate(bool enablesEfficiencyMode = true) => IsCreated = true;

    public void Dispose() => IsCreated = false;
}
