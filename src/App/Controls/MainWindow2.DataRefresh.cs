using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using App.Interop;
using EasyBluetooth.Services;
using Localization;
using Localization2;

namespace App.Controls;

// The hand-written members, moved here from beside the XAML-compiler output in MainWindow2.XamlConnect.cs
// (that file stays out of the build; the XAML is compiled instead).
public sealed partial class MainWindow2
{
    /// <summary>
    /// Subclass procedure for the native window. Each message goes first to HandleWindowMessage,
    /// which sets handled when it has consumed the message.
    /// </summary>
    private nint WindowProc(nint hwnd, nint msg, nint wParam, nint lParam, nint uIdSubclass, nint dwRefData)
    {
        bool handled = false;
        nint subclassResult = HandleWindowMessage(hwnd, (int)msg, wParam, lParam, ref handled);
        // Messages left unhandled are passed to DefSubclassProc so the next subclass and the
        // default window procedure still see them. Returning without this call would silently
        // swallow every message HandleWindowMessage ignores.
        if (!handled)
        {
            return SubclassNative.DefSubclassProc(hwnd, msg, wParam, lParam, uIdSubclass, dwRefData);
        }

        // A handled message returns HandleWindowMessage's own result and bypasses the default
        // processing.
        return subclassResult;
    }

    /// <summary>
    /// Device items are activated synchronously. LoadDataAsync is queued on the dispatcher, so it
    /// runs after the current UI work instead of inside this call.
    /// </summary>
    private void QueueLoadData()
    {
        ActivateDeviceItems();
        // The result of TryEnqueue is ignored. If the queue is shutting down, the load simply does
        // not run.
        DispatcherQueue.TryEnqueue(new DispatcherQueueHandler(LoadDataAsync));
    }

    /// <summary>
    /// Two rectangles count as overlapping enough only when their intersection is at least 50 units
    /// wide and at least 50 units tall.
    /// </summary>
    internal static bool IsSufficientOverlap(Windows.Graphics.RectInt32 a, Windows.Graphics.RectInt32 b)
    {
        // Right and bottom edges are X + Width and Y + Height. For example, a = (0,0,100,100) and
        // b = (60,40,100,100) intersect from 60 to 100 horizontally (40 wide) and 40 to 100
        // vertically (60 tall). That fails, because 40 < 50.
        var overlapLeft = Math.Max(a.X, b.X);
        var overlapTop = Math.Max(a.Y, b.Y);
        var overlapRight = Math.Min(a.X + a.Width, b.X + b.Width);
        var overlapBottom = Math.Min(a.Y + a.Height, b.Y + b.Height);
        // Rectangles that are disjoint give a negative span on one axis, so they fail the test as
        // well. A span of exactly 50 passes.
        return overlapRight - overlapLeft >= 50 && overlapBottom - overlapTop >= 50;
    }

    /// <summary>
    /// The order matters: the theme is applied before the spinner state, and the window resize is
    /// only scheduled, not performed here.
    /// </summary>
    private void InitializeView()
    {
        RefreshTheme();
        UpdateSpinnerState();
        ScheduleWindowResize(StringTable.Nx());
    }

    /// <summary>
    /// Failures are logged, not rethrown. A battery refresh or theme query error must not escape
    /// into the caller.
    /// </summary>
    private void LogWindowState()
    {
        try
        {
            RefreshBatteryStatus();
            Logger.Log($"{StringTable.OC()}{UsesDarkTheme()}", StringTable.Oc(), StringTable.mD(), 2105);
        }
        catch (Exception ex)
        {
            Logger.LogException(StringTable.OD() + ex.Message, StringTable.Oc(), StringTable.mD(), 2109);
        }
    }

    /// <summary>
    /// Nothing happens after dispose or before the tray icon exists. It also returns early when
    /// isBatteryIconShown already matches the monitor's IsDisplayingBattery, which is treated as
    /// false when there is no monitor.
    /// </summary>
    private void UpdateBatteryLevel()
    {
        if (disposed || trayIcon is null || isBatteryIconShown == (trayController?.IsDisplayingBattery ?? false))
        {
            return;
        }

        // Reading the primary device's battery level or updating the icon can throw. The error is
        // logged, and the tray keeps its previous icon.
        try
        {
            UpdateTrayIcon(ViewModel.GetPrimaryDeviceBatteryLevel());
        }
        catch (Exception ex)
        {
            Logger.Log(StringTable.Od(), ex, StringTable.OE(), StringTable.mD(), 2656);
        }
    }

    internal static string Localize(string source) => Localizer.Translate(source);

    /// <summary>
    /// State of the tray menu built by BuildContextMenu: the widget toggle item, whose
    /// CommandParameter (the window's XamlRoot) is refreshed on every opening, and the taskbar
    /// display toggle.
    /// </summary>
    private sealed class MenuCommandHandler
    {
        public MainWindow2 Owner = null!;
        public MenuFlyoutItem? Item;

        public void OnMenuItemClicked(object? sender, object e)
        {
            if (Item != null)
            {
                Item.CommandParameter = Owner.Content?.XamlRoot;
            }
        }

        /// <summary>Switches the taskbar multi-device display; App keeps the membership/trial rule.</summary>
        public void ToggleWindowActivation()
        {
            var monitor = Owner.trayController;
            if (monitor == null) return;
            global::EasyBluetooth.App.Current.SetMultiDeviceEnabled(!monitor.IsActive, Owner.ViewModel);
        }
    }

    /// <summary>The hidden-devices button: lists the hidden devices so they can be shown again.</summary>
    private async void OnAsyncAction(object sender, RoutedEventArgs e)
    {
        try
        {
            await ViewModel.OpenHiddenDevicesDialogCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] hidden devices dialog failed: " + ex.Message);
        }
    }

    /// <summary>First activation: reads the battery levels once the window is up.</summary>
    private async void RefreshDataAsync()
    {
        try
        {
            await ViewModel.RefreshDataAsync();
            RefreshBatteryStatus();
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] refresh failed: " + ex.Message);
        }
    }

    /// <summary>After the window was shown: refreshes the tray icon and the cards' rings.</summary>
    private async void LoadDataAsync()
    {
        try
        {
            RefreshBatteryStatus();
            await ViewModel.RefreshDataAsync();
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] load failed: " + ex.Message);
        }
    }

    private void OnRefreshTimerTick(object? sender, object e)
    {
        if (disposed) return;
        RefreshDataAsync();
    }

    /// <summary>
    /// The slide of the announcements panel: when a slide-out ends, the panel is hidden unless it
    /// was opened again meanwhile.
    /// </summary>
    private sealed class PanelSlideOutHandler
    {
        public MainWindow2 Owner = null!;
        public Microsoft.UI.Xaml.Media.TranslateTransform? Transform;

        public void HidePanel(object? sender, object e)
        {
            if (Owner.isAnnouncementsPanelVisible) return;
            Owner.bodyGrid.Visibility = Visibility.Collapsed;
            Owner.bodyGrid.IsHitTestVisible = false;
        }
    }
}
