using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace EasyBluetooth.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty]
    private string _loginMenuText = string.Empty;

    /// <summary>
    /// Starts with a Segoe MDL2/Fluent icon glyph code point, not readable text.
    /// </summary>
    [ObservableProperty]
    private string _loginMenuIcon = "\uE8FA";

    [ObservableProperty]
    private string _expirationText = string.Empty;

    [ObservableProperty]
    private Visibility _expirationVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private string _addon24GText = string.Empty;

    [ObservableProperty]
    private Visibility _referralCenterVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private bool _isWidgetEnabled;

    [ObservableProperty]
    private bool _isWidgetMainAlwaysOnTop;

    [ObservableProperty]
    private bool _isRefreshingDevices;

    [ObservableProperty]
    private bool _isRefreshingBattery;

    /// <summary>
    /// Replacing this whole collection raises a property change, while adding or removing items
    /// only raises collection change events.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AnnouncementItemViewModel> _announcements = new();

    [ObservableProperty]
    private bool _hasUnreadAnnouncements;

    [ObservableProperty]
    private bool _hasUnreadImportantAnnouncements;

    [ObservableProperty]
    private bool _hasUnreadUpdateNotes;

    [ObservableProperty]
    private string _aboutUpdateToolTip = string.Empty;

    /// <summary>
    /// Any change to IsWidgetEnabled, whether from the UI or from code, re-runs
    /// RefreshTrayWidgetToggleText so the tray menu toggle text stays in step with this flag.
    /// </summary>
    partial void OnIsWidgetEnabledChanged(bool value) => RefreshTrayWidgetToggleText();

    /// <summary>
    /// Pairs an announcement list with the set of ids already read, so both are handed over
    /// together as one unit.
    /// </summary>
    private sealed class AnnouncementRefreshSnapshot
    {
        public AnnouncementRefreshSnapshot(IReadOnlyList<BluetoothAnnouncement> announcements, HashSet<long> readIds)
        {
            Announcements = announcements;
            ReadIds = readIds;
        }

        public IReadOnlyList<BluetoothAnnouncement> Announcements { get; }

        public HashSet<long> ReadIds { get; }
    }
}
