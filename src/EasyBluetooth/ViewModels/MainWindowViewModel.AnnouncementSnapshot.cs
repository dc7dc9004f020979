/*
 * Ties the tray widget toggle text to the widget-enabled flag and defines a private holder that
 * pairs a list of announcements with the set of read announcement ids.
 */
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
    /// <summary>
    /// The toggle text is recomputed on every change of the flag.
    /// </summary>
    partial void OnIsWidgetEnabledChanged(bool value) => RefreshTrayWidgetToggleText();

    /// <summary>
    /// Passes announcements and read ids together as one value.
    /// </summary>
    private sealed class AnnouncementRefreshSnapshot
    {
        public AnnouncementRefreshSnapshot(IReadOnlyList<BluetoothAnnouncement> announcements, HashSet<long> readIds)
        {
            Announcements = announcements;
            ReadIds = readIds;
        }

        public IReadOnlyList<BluetoothAnnouncement> Announcements { get; }

        /// <summary>
        /// Only the property is read-only: the set is shared by reference, so holders can still add
        /// or remove ids.
        /// </summary>
        public HashSet<long> ReadIds { get; }
    }
}
