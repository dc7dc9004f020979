/*
 * Holds one announcement's display fields; only the read flag notifies bindings of changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyBluetooth.ViewModels;

public partial class AnnouncementItemViewModel : ObservableObject
{
    public long Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public string LinkUrl { get; set; } = string.Empty;

    public bool IsImportant { get; set; }

    /// <summary>
    /// The toolkit generates a notifying IsRead property from this field.
    /// </summary>
    [ObservableProperty]
    private bool _isRead;

    public string PublishTimeText { get; set; } = string.Empty;

    public string LevelTagText { get; set; } = string.Empty;
}
