/*
 * Hosts the purchase window, which shows a grid of offer cards bound to a PurchaseViewModel, lets
 * the user pick or unpick one, and closes itself when the view model raises OnPurchaseSuccess. The
 * constructor wires things in a fixed order: XAML and localization first, then the grid handlers,
 * then the AppWindow lookup, theme host, minimum-size tracker, size and position restore, and last
 * the binder that writes size and position back to AppSettings. Grid column width, selection
 * visuals and card backgrounds are set from code on Loaded, SizeChanged, ContainerContentChanging,
 * SelectionChanged and theme callbacks, often deferred through the DispatcherQueue. OnClosed
 * undoes those subscriptions and disposes the view model and helpers.
 */
using System;
using App.Controls;
using App.Interop;
using App.Taskbar;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using Localization2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using WinRT.Interop;

namespace EasyBluetooth.Views
{
    public sealed partial class PurchaseWindow : Window
    {
        /// <summary>
        /// Content of the item under the pointer at press time, and whether it was already selected
        /// then; both are read and reset by OffersGridView_ItemClick to tell a click on the current
        /// selection (toggle off) from a new pick.
        /// </summary>
        private object _pressedItem;
        private bool _pressedWasSelected;
        /// <summary>
        /// Set only while ForceClearSelectionState runs, so the SelectionChanged fallback does not
        /// call it again for the selection changes it causes itself.
        /// </summary>
        private bool _isForceClearingSelection;
        /// <summary>
        /// True when ApplyThemeVisuals last saw a dark skin; offer cards then get the fallback
        /// brush instead of their template background.
        /// </summary>
        private bool _isTransparentDisplaySkin;
        private AppWindow _appWindow;
        private WindowStateManager _windowStateManager;
        private readonly nint _windowHandle;
        private WindowMinSizeTracker _minSizeGuard;
        private readonly WindowThemeHost _themeHelper;

        public PurchaseViewModel ViewModel { get; private set; }

        /// <summary>
        /// Walks up the visual tree and tests the starting element itself first, so a press
        /// directly on a GridViewItem returns that item; returns null when no ancestor matches or
        /// the start is null.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject element) where T : DependencyObject
        {
            for (; element != null; element = VisualTreeHelper.GetParent(element))
            {
                if (element is T match)
                {
                    return match;
                }
            }
            return default;
        }

        /// <summary>
        /// Depth-first search that checks each child, then its whole subtree, before the next
        /// sibling, and never tests root itself; the first element of type T with a matching Name
        /// wins.
        /// </summary>
        private static T FindDescendantByName<T>(DependencyObject root, string name) where T : FrameworkElement
        {
            if (root == null)
            {
                return default;
            }
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T match && match.Name == name)
                {
                    return match;
                }
                T found = FindDescendantByName<T>(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public PurchaseWindow(PurchaseViewModel vm)
        {
            ViewModel = vm;
            // Subscribed before InitializeComponent so a success raised at any point closes the
            // window; OnClosed removes it again.
            ViewModel.OnPurchaseSuccess += OnPurchaseSuccess;
            try
            {
                InitializeComponent();
                Localizer.LocalizeObject(this);
                ApplyLocalizedStaticTexts();
            }
            catch (Exception ex)
            {
                Logger.Log("[PurchaseWindow] InitializeComponent 失败（可能导致白屏）", ex);
                // Rethrown after logging so a window with no usable content is never returned to
                // the caller.
                throw;
            }
            Logger.Log($"[PurchaseWindow] 构造完成，vm={vm.GetHashCode()}, hwnd={WindowNative.GetWindowHandle(this)}");
            WindowTracker.TrackWindow(this, "PurchaseWindow.ctor");
            if (Content is FrameworkElement root)
            {
                root.Loaded += (_, _) => Logger.Log("[PurchaseWindow] Root Loaded");
            }
            Activated += OnStoreWindowActivated;
            // Registered with handledEventsToo set to true, because the GridView handles pointer
            // presses on its items and a plain += handler would not see them; this captures
            // selection state before the click changes it.
            OffersGridView.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OffersGridView_PointerPressed), true);
            OffersGridView.Loaded += OffersGridView_Loaded;
            OffersGridView.SizeChanged += OffersGridView_SizeChanged;
            OffersGridView.ContainerContentChanging += OffersGridView_ContainerContentChanging;
            _windowHandle = WindowNative.GetWindowHandle(this);
            WindowId windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            _appWindow = AppWindow.GetFromWindowId(windowId);
            // RootGrid is passed as a lambda so the host reads the element when it needs it;
            // ApplyThemeVisuals is called back whenever the skin is applied.
            _themeHelper = new WindowThemeHost(this, _appWindow, () => RootGrid, ApplyThemeVisuals, AppTitleBar);
            _themeHelper.Attach();
            // Must run before RestoreWindowState, which clamps the restored size through
            // _minSizeGuard and skips clamping while it is null.
            InitializeMinSizeGuard();
            RestoreWindowState();
            // Bound after the restore so the initial Resize and Move are already done before size
            // and position changes are written back to AppSettings.
            _windowStateManager = WindowStateBinder.Bind(
                this,
                "PurchaseWindow",
                w => AppSettings.PurchaseWindowWidth = w,
                h => AppSettings.PurchaseWindowHeight = h,
                x => AppSettings.PurchaseWindowX = x,
                y => AppSettings.PurchaseWindowY = y);
            SizeChanged += PurchaseWindow_SizeChanged;
            // Localizes again on the first activation, after the first pass in the constructor;
            // the handler removes itself so this happens once.
            Activated += PurchaseWindow_ActivatedForLocalization;
            Closed += OnClosed;
            WindowContentRegistrar.Register(this, new (string, object)[] { ("root", Content) });
        }

        /// <summary>
        /// Parameterless form that builds the view model through the app's service provider,
        /// letting ActivatorUtilities fill its constructor arguments.
        /// </summary>
        public PurchaseWindow() : this(ActivatorUtilities.CreateInstance<PurchaseViewModel>(App.Current.Services))
        {
        }

        private void OnPurchaseSuccess()
        {
            Close();
        }

        private void OnStoreWindowActivated(object sender, WindowActivatedEventArgs args)
        {
            Logger.Log($"[PurchaseWindow] Activated: {args.WindowActivationState}");
            WindowTracker.TrackWindow(this, $"PurchaseWindow.Activated({args.WindowActivationState})");
        }

        private void PurchaseWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
        {
            _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");
            // Queued rather than called directly so the grid has taken its new size before the
            // column width is computed from ActualWidth.
            DispatcherQueue.TryEnqueue(UpdateOfferLayout);
        }

        private void PurchaseWindow_ActivatedForLocalization(object sender, WindowActivatedEventArgs e)
        {
            // Unsubscribing first keeps this a one-time step even if later activations arrive
            // while it runs.
            Activated -= PurchaseWindow_ActivatedForLocalization;
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();
        }

        /// <summary>
        /// Sets texts from code under fixed resource keys, covering titles, hints, button captions
        /// and the comparison view headings.
        /// </summary>
        private void ApplyLocalizedStaticTexts()
        {
            Title = Localizer.Translate("PurchaseWindow.Title");
            SelectProjectTitleTextBlock.Text = Localizer.Translate("PurchaseWindow.SelectProjectTitle.Text");
            Try24GHintTextBlock.Text = Localizer.Translate("PurchaseWindow.Try24GHint.Text");
            UsbDeviceLimitHintTextBlock.Text = Localizer.Translate("PurchaseWindow.UsbDeviceLimitHint.Text");
            ChannelNoticeTextBlock.Text = Localizer.Translate("PurchaseWindow.ChannelNotice.Text");
            WeChatPayHintTextBlock.Text = Localizer.Translate("PurchaseWindow.WeChatPayHint.Text");
            PaymentDoneButtonControl.Content = Localizer.Translate("PurchaseWindow.PaymentDoneButton.Content");
            OpenComparisonButton.Content = Localizer.Translate("PurchaseWindow.OpenComparisonButton.Content");
            ComparisonTitleTextBlock.Text = Localizer.Translate("PurchaseWindow.ComparisonTitle.Text");
            ComparisonSubtitleTextBlock.Text = Localizer.Translate("PurchaseWindow.ComparisonSubtitle.Text");
            BackToOffersButton.Content = Localizer.Translate("PurchaseWindow.BackToOffersButton.Content");
        }

        private void OffersGridView_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateOfferLayout();
            RefreshOfferCardBackgrounds();
        }

        private void OffersGridView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateOfferLayout();
        }

        /// <summary>
        /// A realized (non-recycled) container may change the item count or need its margin, so
        /// layout is recomputed after the pass; under a dark skin the new container's Card border
        /// also needs the fallback brush.
        /// </summary>
        private void OffersGridView_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        {
            if (!args.InRecycleQueue)
            {
                DispatcherQueue.TryEnqueue(UpdateOfferLayout);
            }
            if (_isTransparentDisplaySkin)
            {
                DispatcherQueue.TryEnqueue(RefreshOfferCardBackgrounds);
            }
        }

        /// <summary>
        /// Picks one or two columns and sizes them from the grid's width, then sets per-item
        /// margins so two columns are separated by a 12 px gap.
        /// </summary>
        private void UpdateOfferLayout()
        {
            // Returns early after the view model has been disposed (layout work can still be
            // queued at close) or while the items panel is not yet an ItemsWrapGrid.
            if (ViewModel.IsDisposed || OffersGridView.ItemsPanelRoot is not ItemsWrapGrid panel)
            {
                return;
            }
            double availableWidth = OffersGridView.ActualWidth;
            // Widths below 100 are treated as not yet laid out.
            if (availableWidth < 100d)
            {
                return;
            }
            // Two columns need at least two items and 760 px; for example 900 px with three offers
            // gives 2 columns of Math.Floor(900 / 2) = 450, while 700 px gives one 700 px column.
            int columns = OffersGridView.Items.Count > 1 && availableWidth >= 760d ? 2 : 1;
            double itemWidth = Math.Floor(availableWidth / columns);
            // ItemWidth is only written when it differs by more than half a pixel or is still NaN
            // (unset), which avoids a new layout pass for rounding noise.
            if (Math.Abs(panel.ItemWidth - itemWidth) > 0.5 || double.IsNaN(panel.ItemWidth))
            {
                panel.ItemWidth = itemWidth;
            }
            for (int i = 0; i < OffersGridView.Items.Count; i++)
            {
                if (OffersGridView.ContainerFromIndex(i) is GridViewItem container)
                {
                    // In two columns even indexes sit on the left with a 6 px right margin and odd
                    // ones on the right with a 6 px left margin; every item keeps 10 px below it.
                    container.Margin = columns == 1
                        ? new Thickness(0d, 0d, 0d, 10d)
                        : new Thickness(i % 2 == 0 ? 0 : 6, 0d, i % 2 == 0 ? 6 : 0, 10d);
                }
            }
        }

        /// <summary>
        /// Swaps in another view model after construction, refreshes compiled bindings, then starts
        /// loading without awaiting it.
        /// </summary>
        public void InitializeViewModel(PurchaseViewModel vm)
        {
            ViewModel = vm;
            try
            {
                Bindings.Update();
            }
            catch
            {
            }
            // The returned task is not awaited, so the method returns before offers arrive; loaded
            // items reach the grid through bindings and the container handlers.
            ViewModel.LoadAsync();
            DispatcherQueue.TryEnqueue(RefreshOfferCardBackgrounds);
        }

        /// <summary>
        /// A dark skin sets the fallback brush on the content card and QR border; otherwise their
        /// local background is cleared so the XAML or style value shows again. RootGrid gets the
        /// fallback brush in both cases.
        /// </summary>
        private void ApplyThemeVisuals(ThemeService.ThemeSkin displaySkin)
        {
            _isTransparentDisplaySkin = WindowThemeHost.IsDarkSkin(displaySkin);
            RootGrid.Background = WindowThemeHost.GetFallbackBrush();
            if (_isTransparentDisplaySkin)
            {
                ContentCard.Background = WindowThemeHost.GetFallbackBrush();
                QrCodeBorder.Background = WindowThemeHost.GetFallbackBrush();
            }
            else
            {
                ContentCard.ClearValue(Border.BackgroundProperty);
                QrCodeBorder.ClearValue(Border.BackgroundProperty);
            }
            // Queued so the card walk runs after the current pass, when the offer containers can
            // be reached in the visual tree.
            DispatcherQueue.TryEnqueue(RefreshOfferCardBackgrounds);
        }

        private void RefreshOfferCardBackgrounds()
        {
            if (OffersGridView == null)
            {
                return;
            }
            ApplyOfferCardBackgroundRecursive(OffersGridView, _isTransparentDisplaySkin);
        }

        /// <summary>
        /// Visits the whole subtree under node and treats every Border named Card, in any offer
        /// template, the same way.
        /// </summary>
        private static void ApplyOfferCardBackgroundRecursive(DependencyObject node, bool transparent)
        {
            if (node is Border border && string.Equals(border.Name, "Card", StringComparison.Ordinal))
            {
                if (transparent)
                {
                    border.Background = WindowThemeHost.GetFallbackBrush();
                }
                else
                {
                    border.ClearValue(Border.BackgroundProperty);
                }
            }
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                ApplyOfferCardBackgroundRecursive(VisualTreeHelper.GetChild(node, i), transparent);
            }
        }

        private void OffersGridView_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Any sender other than the GridView clears the captured state so a later ItemClick
            // cannot match a stale item.
            if (sender is not GridView)
            {
                _pressedItem = null;
                _pressedWasSelected = false;
                return;
            }
            GridViewItem container = FindVisualParent<GridViewItem>(e.OriginalSource as DependencyObject);
            if (container == null)
            {
                _pressedItem = null;
                _pressedWasSelected = false;
                return;
            }
            _pressedItem = container.Content;
            _pressedWasSelected = container.IsSelected;
        }

        /// <summary>
        /// A click on the offer that was already selected at press time deselects it; any other
        /// click selects the clicked offer. The press state is cleared afterwards so each press is
        /// used for one click at most.
        /// </summary>
        private void OffersGridView_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (ViewModel == null || e.ClickedItem is not PurchaseOfferViewModel offer)
            {
                return;
            }
            if (_pressedWasSelected && _pressedItem == (object)offer)
            {
                // Deferred so the clear runs after the GridView has finished handling this click,
                // and then clears both the view model and the grid's own selection.
                DispatcherQueue.TryEnqueue(() =>
                {
                    ViewModel.SelectedOffer = null;
                    if (sender is GridView gridView)
                    {
                        ForceClearSelectionState(gridView, "ItemClickToggleOff");
                    }
                });
            }
            else
            {
                ViewModel.SelectedOffer = offer;
            }
            _pressedItem = null;
            _pressedWasSelected = false;
        }

        /// <summary>
        /// Selection visuals are set from each container's IsSelected. If the view model holds no
        /// offer but the grid still has a selected item, the grid is forced clear unless that clear
        /// is already in progress.
        /// </summary>
        private void OffersGridView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not GridView gridView)
            {
                return;
            }
            SyncAllContainerSelectionVisuals(gridView);
            if (!_isForceClearingSelection && ViewModel?.SelectedOffer == null && gridView.SelectedItem != null)
            {
                ForceClearSelectionState(gridView, "SelectionChangedFallback");
            }
            RefreshOfferCardBackgrounds();
        }

        private void ComparisonTierButton_Click(object sender, RoutedEventArgs e)
        {
            // Tag may be a PurchaseOfferKind or any object whose ToString is a member name; a Tag
            // that parses to neither is ignored, and exceptions are logged rather than thrown.
            if (sender is not Button button || button.Tag == null)
            {
                return;
            }
            try
            {
                if (button.Tag is PurchaseOfferKind kind)
                {
                    ViewModel.SelectOfferAndOpenOffers(kind);
                    return;
                }
                if (Enum.TryParse<PurchaseOfferKind>(button.Tag.ToString(), out PurchaseOfferKind parsedKind))
                {
                    ViewModel.SelectOfferAndOpenOffers(parsedKind);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[PurchaseWindow] 选择对比套餐失败: " + ex.Message);
            }
        }

        private void OpenOffersButton_Click(object sender, RoutedEventArgs e)
        {
            App.Current.OpenPurchase(PurchaseEntryPoint.Purchase);
        }

        /// <summary>
        /// Clears selection at every level: the grid's SelectedItem and SelectedIndex, each
        /// realized container's IsSelected, and the named selection borders, then repeats the
        /// grid-level clear after the current pass.
        /// </summary>
        private void ForceClearSelectionState(GridView gridView, string source)
        {
            _isForceClearingSelection = true;
            try
            {
                gridView.SelectedItem = null;
                gridView.SelectedIndex = -1;
                foreach (object item in gridView.Items)
                {
                    if (gridView.ContainerFromItem(item) is GridViewItem container)
                    {
                        container.IsSelected = false;
                    }
                }
                SyncAllContainerSelectionVisuals(gridView);
                gridView.UpdateLayout();
                // The queued pass runs after the finally block has reset the flag; if it raises
                // SelectionChanged, SelectedItem is already null, so the fallback in
                // OffersGridView_SelectionChanged does not trigger again.
                DispatcherQueue.TryEnqueue(() =>
                {
                    gridView.SelectedItem = null;
                    gridView.SelectedIndex = -1;
                    SyncAllContainerSelectionVisuals(gridView);
                    gridView.UpdateLayout();
                    RefreshOfferCardBackgrounds();
                });
            }
            finally
            {
                _isForceClearingSelection = false;
            }
        }

        /// <summary>
        /// Only realized containers are updated; items without a container are skipped and handled
        /// when their container is realized.
        /// </summary>
        private void SyncAllContainerSelectionVisuals(GridView gridView)
        {
            foreach (object item in gridView.Items)
            {
                if (gridView.ContainerFromItem(item) is GridViewItem container)
                {
                    SyncContainerSelectionVisual(container, container.IsSelected);
                }
            }
        }

        /// <summary>
        /// Shows or collapses the SelectionBorder, SelectedBadge and SelectedTint borders in the
        /// item template together; any that the template lacks are skipped.
        /// </summary>
        private static void SyncContainerSelectionVisual(GridViewItem container, bool isSelected)
        {
            Border selectionBorder = FindDescendantByName<Border>(container, "SelectionBorder");
            Border selectedBadge = FindDescendantByName<Border>(container, "SelectedBadge");
            if (selectionBorder != null)
            {
                selectionBorder.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
            }
            if (selectedBadge != null)
            {
                selectedBadge.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
            }
            Border selectedTint = FindDescendantByName<Border>(container, "SelectedTint");
            if (selectedTint != null)
            {
                selectedTint.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns null for null or empty input and for any string that Uri or BitmapImage rejects,
        /// so callers get either an image source or null.
        /// </summary>
        public ImageSource ConvertToImageSource(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            try
            {
                return new BitmapImage(new Uri(url));
            }
            catch
            {
                return null;
            }
        }

        private void RestoreWindowState()
        {
            // Width and height are restored only as a pair; if either is missing both fall back to
            // 740 by 860, and the result is raised to the tracker's minimum.
            bool hasSavedSize = AppSettings.PurchaseWindowWidth.HasValue && AppSettings.PurchaseWindowHeight.HasValue;
            int width = hasSavedSize ? AppSettings.PurchaseWindowWidth.Value : 740;
            int height = hasSavedSize ? AppSettings.PurchaseWindowHeight.Value : 860;
            _minSizeGuard?.ClampToMinSize(ref width, ref height);
            try
            {
                WindowId windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
                _appWindow.Resize(new SizeInt32(width, height));
                int? savedX = AppSettings.PurchaseWindowX;
                int? savedY = AppSettings.PurchaseWindowY;
                if (savedX.HasValue && savedY.HasValue)
                {
                    DisplayArea displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                    if (displayArea != null)
                    {
                        RectInt32 workArea = displayArea.WorkArea;
                        int left = savedX.Value;
                        int top = savedY.Value;
                        // A saved position is used only when the top-left corner lies inside the
                        // work area and at least 100 px from its right and bottom edges; for a
                        // 1920 wide area at X 0, left must be 0 to 1819. Otherwise the window is
                        // centered.
                        if (left >= workArea.X && left < workArea.X + workArea.Width - 100 && top >= workArea.Y && top < workArea.Y + workArea.Height - 100)
                        {
                            _appWindow.Move(new PointInt32(left, top));
                            return;
                        }
                    }
                }
                CenterWindow(width, height);
            }
            catch (Exception ex)
            {
                Logger.Error("[PurchaseWindow] 恢复窗口状态失败: " + ex.Message);
            }
        }

        private void CenterWindow(int width, int height)
        {
            try
            {
                WindowId windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
                DisplayArea displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                if (displayArea != null)
                {
                    RectInt32 workArea = displayArea.WorkArea;
                    // Centers within the work area, not the full screen; for a 1920 by 1040 area
                    // and a 740 by 860 window this gives left 590 and top 90.
                    int left = workArea.X + (workArea.Width - width) / 2;
                    int top = workArea.Y + (workArea.Height - height) / 2;
                    _appWindow.Move(new PointInt32(left, top));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[PurchaseWindow] 居中窗口失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Detaches every handler the constructor added, disposes the view model, theme host and
        /// size tracker, and stops binding tracking, so no callbacks reach this window after it
        /// closes.
        /// </summary>
        private void OnClosed(object sender, WindowEventArgs args)
        {
            Closed -= OnClosed;
            Activated -= OnStoreWindowActivated;
            ViewModel.OnPurchaseSuccess -= OnPurchaseSuccess;
            ViewModel.Dispose();
            WindowDetacher.Detach(this, Bindings);
            Bindings?.StopTracking();
            _windowStateManager?.Detach();
            _windowStateManager = null;
            SizeChanged -= PurchaseWindow_SizeChanged;
            Activated -= PurchaseWindow_ActivatedForLocalization;
            // A new delegate for the same method compares equal to the one passed to AddHandler,
            // so this removes the handledEventsToo registration.
            OffersGridView.RemoveHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OffersGridView_PointerPressed));
            OffersGridView.Loaded -= OffersGridView_Loaded;
            OffersGridView.SizeChanged -= OffersGridView_SizeChanged;
            OffersGridView.ContainerContentChanging -= OffersGridView_ContainerContentChanging;
            _themeHelper.Dispose();
            _minSizeGuard?.Dispose();
            _minSizeGuard = null;
            WindowDetacher.Detach(this);
        }

        private void InitializeMinSizeGuard()
        {
            // The tracker receives a fixed 600 by 640 size and also a callback that reports the
            // minimum in logical units.
            _minSizeGuard = new WindowMinSizeTracker("PurchaseWindow", _windowHandle, GetDynamicMinWindowSizeLogical, 600, 640);
        }

        /// <summary>
        /// Returns the same 600 by 640 passed to the tracker's constructor.
        /// </summary>
        private (double, double) GetDynamicMinWindowSizeLogical()
        {
            return (600d, 640d);
        }
    }
}
