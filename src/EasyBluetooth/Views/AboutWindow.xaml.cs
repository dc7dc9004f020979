/*
 * Shows an About window with two sections, About and update history, switched by tab buttons. A
 * section asked for before the root grid has loaded is stored and shown when the grid's Loaded
 * event fires. The history tab takes release notes from a shared state service, then from the
 * local cache, then from a network refresh. It keeps only the releases that match the current
 * update channel, and then marks the latest notes as viewed. A dot on the tab follows the
 * service's unread flag through its StateChanged event. Window size and position are restored from
 * AppSettings, saved with debouncing, and kept above a 560×560 minimum, and every hook is released
 * when the window closes.
 */
using EasyBluetooth;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Updates;
using App.Controls;
using App.Interop;
using App.Taskbar;
using Localization2;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Graphics;

namespace EasyBluetooth.Views
{
    public sealed partial class AboutWindow : Window
    {
        /// <summary>
        /// Taken from the native window handle and used for all resizing and moving in
        /// RestoreWindowState and CenterWindow.
        /// </summary>
        private readonly AppWindow _appWindow;
        private readonly IntPtr _windowHandle;
        private readonly WindowThemeHost _themeHelper;
        private readonly UpdateNotesStateService _updateNotesStateService;
        /// <summary>
        /// Bound once as the list's ItemsSource; each reload clears and refills this same instance,
        /// so the binding never needs resetting.
        /// </summary>
        private readonly ObservableCollection<UpdateHistoryItem> _items = new();

        private WindowStateManager? _windowStateManager;
        private WindowMinSizeTracker? _minSizeGuard;
        /// <summary>
        /// Holds the requested section even before layout, so NavigateTo can be called right after
        /// construction.
        /// </summary>
        private AboutWindowSection _section;
        private bool _rootLoaded;
        /// <summary>
        /// Stops overlapping loads when the history tab is selected again while a load is still
        /// awaiting.
        /// </summary>
        private bool _isLoadingUpdateHistory;

        public AboutWindow(AboutWindowSection initialSection = AboutWindowSection.About)
        {
            this.InitializeComponent();
            // Runs again on the first activation, in AboutWindow_ActivatedForLocalization.
            Localizer.LocalizeObject(this);

            _section = initialSection;
            _updateNotesStateService = App.Current.Services.GetRequiredService<UpdateNotesStateService>();
            // Unsubscribed in OnClosed.
            _updateNotesStateService.StateChanged += OnUpdateNotesStateChanged;

            ReleaseList.ItemsSource = _items;

            _windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            _appWindow = AppWindow.GetFromWindowId(windowId);

            // The theme host gets RootGrid through a lambda and calls back into ApplyThemeVisuals
            // when the skin changes.
            _themeHelper = new WindowThemeHost(
                this,
                _appWindow,
                () => RootGrid,
                ApplyThemeVisuals,
                AppTitleBar);
            _themeHelper.Attach();

            // Must come before RestoreWindowState, which clamps the restored size through
            // _minSizeGuard; with the guard still null, that clamp would be skipped.
            InitializeMinSizeGuard();
            RestoreWindowState();

            // Persists width, height, X and Y to the same AppSettings keys that RestoreWindowState
            // reads on the next open.
            _windowStateManager = WindowStateBinder.SetupDebouncedWindowStateTracking(
                this,
                "AboutWindow",
                width => AppSettings.AboutWindowWidth = width,
                height => AppSettings.AboutWindowHeight = height,
                x => AppSettings.AboutWindowX = x,
                y => AppSettings.AboutWindowY = y);

            this.Activated += AboutWindow_ActivatedForLocalization;
            this.SizeChanged += AboutWindow_SizeChanged;
            this.Closed += OnClosed;

            WindowContentRegistrar.RegisterStandardShortcuts(this, new (string, object)[]
            {
                ("root", this.Content)
            });

            // ApplySection first runs from this handler, because the page elements are only ready
            // once the root grid has loaded.
            RootGrid.Loaded += RootGrid_Loaded;
            ApplyLocalizedStaticTexts();
            UpdateUnreadVisual();
        }

        public void NavigateTo(AboutWindowSection section)
        {
            _section = section;
            // Before the grid loads, only the section is recorded; RootGrid_Loaded applies it
            // later.
            if (!_rootLoaded)
            {
                return;
            }

            ApplySection();
        }

        private void RootGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooked straight away so that a reload of the grid does not re-apply the section.
            RootGrid.Loaded -= RootGrid_Loaded;
            _rootLoaded = true;
            ApplySection();
        }

        private void ApplySection()
        {
            // Every section other than UpdateHistory shows the About page.
            var isHistory = _section == AboutWindowSection.UpdateHistory;
            AboutPage.Visibility = isHistory ? Visibility.Collapsed : Visibility.Visible;
            UpdateHistoryPage.Visibility = isHistory ? Visibility.Visible : Visibility.Collapsed;
            AboutTabButton.IsChecked = !isHistory;
            UpdateHistoryTabButton.IsChecked = isHistory;

            if (isHistory)
            {
                // Not awaited; LoadUpdateHistoryAsync catches its own exceptions and writes them
                // to the status text.
                _ = LoadUpdateHistoryAsync();
            }
        }

        private void AboutTabButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateTo(AboutWindowSection.About);
        }

        private void UpdateHistoryTabButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateTo(AboutWindowSection.UpdateHistory);
        }

        private async Task LoadUpdateHistoryAsync()
        {
            if (_isLoadingUpdateHistory)
            {
                return;
            }

            _isLoadingUpdateHistory = true;
            try
            {
                UpdateHistoryStatusText.Text = Localizer.Translate("AboutWindow.UpdateHistory.LoadingText");

                var changelogService = App.Current.Services.GetRequiredService<CloudChangelogService>();
                var root = _updateNotesStateService.CurrentRoot;
                // Each fallback runs only while root is still null: state service first, then the
                // cache, then a network refresh.
                root ??= await changelogService.TryLoadCachedAsync();
                root ??= await changelogService.TryRefreshCacheAsync();

                // A missing root or a root with no releases ends with the empty-state text.
                if (root?.Releases == null || root.Releases.Count == 0)
                {
                    UpdateHistoryStatusText.Text = Localizer.Translate("AboutWindow.UpdateHistory.EmptyText");
                    return;
                }

                // Hands the root back to the state service, so a root loaded from cache or network
                // is shared with it.
                _updateNotesStateService.Apply(root);

                var updateConfigurationService = App.Current.Services.GetRequiredService<UpdateConfigurationService>();
                var channelType = updateConfigurationService.GetChannelType();
                var currentVersion = AppVersionProvider.GetCurrentVersion();
                // When the fallback language is active, notes are requested in their Chinese form.
                var preferChinese = Localizer.IsFallbackLanguageActive();

                _items.Clear();
                foreach (var release in root.Releases)
                {
                    // Releases that do not apply to the configured update channel are skipped.
                    if (!ChangelogHelpers.IsReleaseApplicableToChannel(release, channelType))
                    {
                        continue;
                    }

                    _items.Add(BuildHistoryItem(release, currentVersion, preferChinese));
                }

                // Every release can be filtered out by channel even though the root itself had
                // releases.
                if (_items.Count == 0)
                {
                    UpdateHistoryStatusText.Text = Localizer.Translate("AboutWindow.UpdateHistory.EmptyText");
                    return;
                }

                UpdateHistoryStatusText.Text = string.Format(
                    Localizer.Translate("AboutWindow.UpdateHistory.CurrentVersionText"),
                    AppVersionProvider.GetDisplayVersion());
                // Reached only after a non-empty list is shown, so failed or empty loads never
                // mark the notes as viewed.
                _updateNotesStateService.MarkLatestViewed();
            }
            catch (Exception ex)
            {
                // Shows the exception message inside the localized failure text; the list keeps
                // whatever it held before.
                UpdateHistoryStatusText.Text = string.Format(Localizer.Translate("AboutWindow.UpdateHistory.LoadFailedText"), ex.Message);
            }
            finally
            {
                // Runs on early returns and on exceptions alike, so a later tab click can load
                // again.
                _isLoadingUpdateHistory = false;
            }
        }

        private static UpdateHistoryItem BuildHistoryItem(
            ChangelogRelease release,
            Version currentVersion,
            bool preferChinese)
        {
            // A blank or missing version shows as "?".
            var versionText = string.IsNullOrWhiteSpace(release.Version)
                ? "?"
                : release.Version.Trim();
            var dateText = release.Date?.Trim() ?? string.Empty;
            var releaseVersion = release.TryParseVersion();
            // An unparseable version is never marked new; for example, release 1.4.0 against
            // current 1.3.2 is new, while 1.3.2 against 1.3.2 is not.
            var isNew = releaseVersion is not null && releaseVersion > currentVersion;
            var notes = BuildNotesLines(release, preferChinese);
            var displayVersion = Localizer.Translate("AboutWindow.UpdateHistory.VersionPrefix");
            // Trim covers an empty prefix translation: "" + " " + "1.4.0" becomes "1.4.0".
            var displayVersionText = (displayVersion + " " + versionText).Trim();

            return new UpdateHistoryItem(displayVersionText, dateText, isNew, notes);
        }

        private static ObservableCollection<string> BuildNotesLines(ChangelogRelease release, bool preferChinese)
        {
            var lines = new ObservableCollection<string>();
            foreach (var note in release.GetDisplayNotes(preferChinese))
            {
                lines.Add("• " + note);
            }

            return lines;
        }

        private void OnUpdateNotesStateChanged(object? sender, EventArgs e)
        {
            // Queued onto the window's dispatcher so the dot's visibility is set on the UI thread.
            DispatcherQueue.TryEnqueue(UpdateUnreadVisual);
        }

        private void UpdateUnreadVisual()
        {
            UpdateHistoryUnreadDot.Visibility = _updateNotesStateService.HasUnreadUpdateNotes
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void AboutWindow_ActivatedForLocalization(object sender, WindowActivatedEventArgs e)
        {
            // Unhooked first so that re-localization happens on the first activation only.
            this.Activated -= AboutWindow_ActivatedForLocalization;
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();
        }

        private void ApplyLocalizedStaticTexts()
        {
            this.Title = Localizer.Translate("AboutWindow.Title");
            AboutTabButton.Content = Localizer.Translate("AboutWindow.AboutTab.Content");
            UpdateHistoryTabText.Text = Localizer.Translate("AboutWindow.UpdateHistoryTab.Text");
            UpdateHistoryTitleText.Text = Localizer.Translate("AboutWindow.UpdateHistory.TitleText");
            DeveloperTextBlock.Text = Localizer.Translate("AboutWindow.DeveloperText");
            // The same display version is reused in the history status line after a successful
            // load.
            VersionText.Text = string.Format(Localizer.Translate("AboutWindow.VersionText"), AppVersionProvider.GetDisplayVersion());
            CloseButtonControl.Content = Localizer.Translate("AboutWindow.CloseButton.Content");
        }

        private void ApplyThemeVisuals(ThemeService.ThemeSkin displaySkin)
        {
            // The root always gets the fallback brush; the card gets it only on dark skins.
            RootGrid.Background = WindowThemeHost.GetFallbackBrush();

            if (WindowThemeHost.IsDarkSkin(displaySkin))
            {
                ContentCard.Background = WindowThemeHost.GetFallbackBrush();
            }
            else
            {
                // Clearing the local value lets the card's XAML or style background show again
                // after a switch from a dark skin.
                ContentCard.ClearValue(Border.BackgroundProperty);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AboutWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
        {
            // The min-size guard only schedules its work here, using the reason string as a tag.
            _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");
        }

        private void RestoreWindowState()
        {
            // Both width and height must be saved; otherwise the default of 620×720 is used.
            var hasSavedSize = AppSettings.AboutWindowWidth.HasValue
                && AppSettings.AboutWindowHeight.HasValue;

            var targetWidth = hasSavedSize ? AppSettings.AboutWindowWidth!.Value : 620;
            var targetHeight = hasSavedSize ? AppSettings.AboutWindowHeight!.Value : 720;
            // Raises a saved size that is below the guard's 560×560 minimum.
            _minSizeGuard?.ClampToMinSize(ref targetWidth, ref targetHeight);

            try
            {
                var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
                _appWindow.Resize(new SizeInt32(targetWidth, targetHeight));

                var savedX = AppSettings.AboutWindowX;
                var savedY = AppSettings.AboutWindowY;
                if (savedX.HasValue && savedY.HasValue)
                {
                    var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                    var workArea = displayArea?.WorkArea;
                    // The saved top-left corner must fall inside the work area and at least 100 px
                    // from its right and bottom edges; for a work area at X=0 with width 1920,
                    // savedX must lie in 0..1819.
                    if (workArea.HasValue &&
                        savedX.Value >= workArea.Value.X &&
                        savedX.Value < workArea.Value.X + workArea.Value.Width - 100 &&
                        savedY.Value >= workArea.Value.Y &&
                        savedY.Value < workArea.Value.Y + workArea.Value.Height - 100)
                    {
                        _appWindow.Move(new PointInt32(savedX.Value, savedY.Value));
                        return;
                    }
                }

                // Reached when no position is saved or the saved one fails the bounds check.
                CenterWindow(targetWidth, targetHeight);
            }
            catch (Exception ex)
            {
                // A failure here is only logged, so the window keeps whatever size or position was
                // already applied.
                Services.Logger.Info($"[AboutWindow] 恢复窗口状态失败: {ex.Message}");
            }
        }

        private void CenterWindow(int width, int height)
        {
            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
            if (displayArea is not null)
            {
                var workArea = displayArea.WorkArea;
                // Example: a work area at X=0, width 1920, and a window 620 wide gives X = (1920 −
                // 620) / 2 = 650.
                _appWindow.Move(new PointInt32(
                    workArea.X + (workArea.Width - width) / 2,
                    workArea.Y + (workArea.Height - height) / 2));
            }
        }

        private void InitializeMinSizeGuard()
        {
            // The minimum is fixed at 560×560, both through the callback and through the two
            // numeric arguments.
            _minSizeGuard = new WindowMinSizeTracker(
                "AboutWindow",
                _windowHandle,
                () => (560d, 560d),
                560,
                560);
        }

        private void OnClosed(object sender, WindowEventArgs args)
        {
            // Undoes every subscription made in the constructor and disposes the helpers, so the
            // shared state service no longer holds a reference to this window.
            this.Closed -= OnClosed;
            this.Activated -= AboutWindow_ActivatedForLocalization;
            _updateNotesStateService.StateChanged -= OnUpdateNotesStateChanged;
            this.SizeChanged -= AboutWindow_SizeChanged;
            _windowStateManager?.Stop();
            _windowStateManager = null;
            _themeHelper.Dispose();
            _minSizeGuard?.Dispose();
            _minSizeGuard = null;
            WindowDetacher.DetachTitleBarHandling(this);
        }

        /// <summary>
        /// Read-only row model for the history list; NewLabel and NewVisibility are both derived
        /// from IsNew for the item template.
        /// </summary>
        private sealed class UpdateHistoryItem
        {
            public UpdateHistoryItem(string versionText, string dateText, bool isNew, ObservableCollection<string> notes)
            {
                VersionText = versionText;
                DateText = dateText;
                IsNew = isNew;
                Notes = notes;
            }

            public string VersionText { get; }

            public string DateText { get; }

            public bool IsNew { get; }

            /// <summary>
            /// Translated on every read, so it follows the language active at the time of binding.
            /// </summary>
            public string NewLabel => IsNew ? Localizer.Translate("AboutWindow.UpdateHistory.NewLabel") : string.Empty;

            public Visibility NewVisibility => IsNew ? Visibility.Visible : Visibility.Collapsed;

            public ObservableCollection<string> Notes { get; }
        }
    }
}
