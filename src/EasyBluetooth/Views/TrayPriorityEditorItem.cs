using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyBluetooth.Views;

/// <summary>
/// A device row of the tray display dialog's priority editor: the saved key and name, the status
/// text shown beside it and its 1-based place in the list.
/// </summary>
public sealed partial class TrayPriorityEditorItem : ObservableObject
{
    public string DeviceKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;

    [ObservableProperty]
    private int _position;

    public TrayPriorityEditorItem Clone() => new()
    {
        DeviceKey = DeviceKey,
        DisplayName = DisplayName,
        StatusText = StatusText,
        Position = Position
    };
}
