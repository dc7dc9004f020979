/*
 * Builds the main window and runs its lifetime: the constructor gets services from the app's
 * provider, sizes and hides the window, sets up the title bar, tray icon and saving of window
 * bounds, subscribes to view-model, theme and preview events, and hooks activation. Closing hides
 * the window to the tray until Dispose2 sets isShutdown; after that, closes go through.
 * OnDragStarting records the dragged device card and its index. OnDragOver and OnDrop map the
 * pointer's Y to a list index through GetDropIndexAt, and OnDrop moves the item in
 * ViewModel.Devices and sends out the new order. Pointer handlers on contentHost move the
 * borderless window, and one details window is cached and reused.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using App.Battery.Protocol;
using App.Taskbar;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using EasyBluetooth.Views;
using Localization;
using Localization2;
using Microsoft.UI.Xaml;

namespace App.Controls
{
    public sealed partial class MainWindow2 : Window, IDisposable
    {
        /// <summary>
        /// Cleared by OnFirstActivated so its one-time work (ending the state suspension,
        /// localizing, theming, the first data load) runs on the first Activated only.
        /// </summary>
        private bool isFirstActivation = true;
        /// <summary>
        /// True while the window is hidden rather than shown. Dispose2 reads it to choose between
        /// saving the last captured bounds and capturing the live ones.
        /// </summary>
        private bool isHiddenToTray = true;
        /// <summary>
        /// Each details window that ShowDeviceDetails creates is added here; a reused window is not
        /// added again.
        /// </summary>
        private readonly List<Window> detailWindows = new List<Window>();
        /// <summary>
        /// Index in ViewModel.Devices of the card being dragged, or -1 when no drag is active.
        /// OnDropTimerTick and OnDrop's finally block both reset it to -1.
        /// </summary>
        private int dragSourceIndex = -1;
        private int contentWidth = 520;
        private uint lastDpi = 96u;
        private string pendingResizeStage = StringTable.mp();
        public MainWindow2()
        {
            // Taken first because HudPresenter is handed this queue further down.
            dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            // GetRequiredService throws when the type is not registered, so construction fails
            // outright; the device notifier below uses GetService and may be absent.
            mainViewModel = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<MainWindowViewModel>(EasyBluetooth.App.Current.Services);
            // Must run before the storyboard lookup and LocalizeObject, which both touch elements
            // the XAML creates.
            InitializeComponent();
            InitializeGuide();
            Localizer.LocalizeObject(this);
            // The storyboard starts only when the key exists and holds a Storyboard; otherwise it
            // is skipped quietly.
            if (contentHost.Resources.TryGetValue(StringTable.mQ(), out var storyboard) && storyboard is Microsoft.UI.Xaml.Media.Animation.Storyboard sb)
            {
                sb.Begin();
            }
            ExtendsContentIntoTitleBar = true;
            // The native handle feeds the notifier, the hotkey manager, the window tracker and the
            // AppWindow lookup below.
            windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
            deviceNotifier = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<DeviceNotifier>(EasyBluetooth.App.Current.Services);
            // With no notifier registered, device notifications are simply not hooked to this
            // window.
            deviceNotifier?.Register(windowHandle);
            hudPresenter = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<HudPresenter>(EasyBluetooth.App.Current.Services);
            hudPresenter.SetDispatcher(dispatcherQueue);
            hotkeyManager = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<HotkeyManager>(EasyBluetooth.App.Current.Services);
            hotkeyManager.RegisterWindow(windowHandle);
            WindowTracker.TrackHandle(windowHandle, StringTable.mq());
            Microsoft.UI.WindowId windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(windowHandle);
            appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
            // Resize errors are swallowed so a bad guide size cannot stop construction; the window
            // keeps its default size.
            try
            {
                if (appWindow != null)
                {
                    (int width, int height) = GetGuideSize();
                    appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
                }
            }
            catch (Exception)
            {
            }
            ConfigureTitleBar();
            // Binds saved bounds to this window, with one setter each for width, height, X and Y.
            windowStateManager = WindowStateBinder.Attach(this, StringTable.mR(), WindowBoundsWriter.Instance.SetWidth, WindowBoundsWriter.Instance.SetHeight, WindowBoundsWriter.Instance.SetX, WindowBoundsWriter.Instance.SetY);
            // Paired with EndInit in OnFirstActivated. Everything between, including the Hide
            // below, happens while the suspension is in force.
            windowStateManager.BeginInit();
            // Subscribed before hiding, so from here on every close goes through OnWindowClosing.
            appWindow.Closing += OnWindowClosing;
            // The window starts hidden, which matches the initial value of isHiddenToTray.
            appWindow.Hide();
            isHiddenToTray = true;
            // Closed fires only for a close that OnWindowClosing lets through, which happens once
            // shutdown has begun.
            Closed += OnWindowClosed;
            WindowContentRegistrar.Register(this, new (string, object)[] { (StringTable.mr(), Content) });
            InitializeTrayIcon();
            Title = StringTable.kq();
            // The view model raises requests instead of calling the window, and each request is
            // routed to a handler here.
            ViewModel.RequestTrayIconUpdate += UpdateTrayIcon;
            ViewModel.RequestSettingsDialog += OpenSettingsAsync;
            ViewModel.RequestShowWindow += ShowMainWindow2;
            ViewModel.RequestOpenDeviceDetails += ShowDeviceDetails;
            ViewModel.RequestExit += ExitApplication;
            // These are static events, so while they stay subscribed they keep this window
            // reachable.
            ThemeService.OnThemeChanged += ReloadAppearance;
            ThemeService.OnSystemThemeChanged += DispatchAppearance;
            UiFontOverride.FontChanged += QueueRefresh;
            AuthService.VipStateChanged += QueueBatteryRefresh;
            ThemePreviewManager.PreviewStarted += ShowOverlay;
            ThemePreviewManager.CountdownTick += UpdateOverlayText;
            ThemePreviewManager.PreviewExpired += OnPreviewExpiredAsync;
            ThemePreviewManager.PreviewCancelled += HideOverlay;
            // Stays subscribed for the window's lifetime but acts once, guarded by
            // isFirstActivation.
            Activated += OnFirstActivated;
            ViewModel.RequestOpenAbout += OpenAbout;
            ViewModel.RequestOpenFeedback += ShowFeedback;
            ViewModel.RequestToggleAnnouncementsPanel += ToggleAnnouncementsPanel;
            CreateSpinAnimations();
            // Adds a second Activated handler that removes itself after it first runs.
            SubscribeActivated();
            InstallWindowProc();
            AttachGuideSizeHandler();
        }
        /// <summary>
        /// Turns a user close into hide-to-tray: before shutdown it captures bounds, cancels the
        /// close and hides. Once Dispose2 has set isShutdown, the close proceeds and only a log
        /// entry is written.
        /// </summary>
        private void OnWindowClosing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
        {
            if (isShutdown)
            {
                Logger.Info(StringTable.mS(), StringTable.ms(), StringTable.mD(), 601);
                return;
            }
            // Captured before hiding, while the bounds are still those of the visible window.
            windowStateManager?.CaptureIfNeeded(false);
            // Cancelling keeps the window object alive so it can be shown again from the tray.
            args.Cancel = true;
            sender.Hide();
            isHiddenToTray = true;
        }
        /// <summary>
        /// Disposes the tray icon and its image before app shutdown. Errors there are swallowed so
        /// Shutdown still runs, and the fields are nulled so a repeat call skips both Dispose
        /// calls.
        /// </summary>
        private void ExitApplication()
        {
            try
            {
                trayIcon?.Dispose();
                trayIcon = null;
                currentIcon?.Dispose();
                currentIcon = null;
            }
            catch (Exception)
            {
            }
            EasyBluetooth.App.Current.Shutdown();
        }
        /// <summary>
        /// Runs its shutdown work once. It saves bounds and sets isShutdown, which makes
        /// OnWindowClosing let the next close through and turns later calls into no-ops. When the
        /// window is hidden, the last captured bounds are saved; when it is shown, the live bounds
        /// are captured.
        /// </summary>
        public void Dispose2()
        {
            if (isShutdown)
            {
                return;
            }
            Logger.Info(StringTable.mT(), StringTable.mt(), StringTable.mD(), 639);
            try
            {
                if (windowStateManager != null)
                {
                    if (isHiddenToTray)
                    {
                        if (windowStateManager.SaveLastCaptured())
                        {
                            Logger.Info(StringTable.mU(), StringTable.mt(), StringTable.mD(), 649);
                        }
                        else
                        {
                            Logger.Info(StringTable.mu(), StringTable.mt(), StringTable.mD(), 653);
                        }
                    }
                    else
                    {
                        windowStateManager.CaptureIfNeeded(false);
                    }
                    // Detach follows either branch.
                    windowStateManager.Detach();
                }
            }
            catch (Exception plex)
            {
                Logger.Warn(StringTable.mV() + plex.Message, StringTable.mt(), StringTable.mD(), 668);
            }
            isShutdown = true;
            isHiddenToTray = false;
        }
        private void OnWindowClosed(object sender, WindowEventArgs args)
        {
            Logger.Info(StringTable.mv(), StringTable.mW(), StringTable.mD(), 677);
            // Unsubscribed before Dispose so this handler cannot run a second time.
            Closed -= OnWindowClosed;
            Dispose();
        }
        private void SubscribeActivated()
        {
            // Kept in a field so TryBindDropPanel can remove exactly this subscription.
            activatedHandler = TryBindDropPanel;
            Activated += activatedHandler;
        }
        /// <summary>
        /// Looks up the DragDropStackPanel under navItems on the first activation, then
        /// unsubscribes whether or not it was found. When it is missing, EnsureDropPanel retries
        /// during drag-over and drop.
        /// </summary>
        private void TryBindDropPanel(object sender, WindowActivatedEventArgs e)
        {
            if (dragDropPanel != null)
            {
                Activated -= activatedHandler;
                activatedHandler = null;
                return;
            }
            dragDropPanel = FindFirstChild<DragDropStackPanel>(navItems);
            if (dragDropPanel != null)
            {
                Logger.Info(StringTable.mw(), StringTable.mX(), StringTable.mD(), 703);
            }
            else
            {
                Logger.Warn(StringTable.mx(), StringTable.mX(), StringTable.mD(), 707);
            }
            Activated -= activatedHandler;
            activatedHandler = null;
        }
        private void OnDragStarting(UIElement sender, DragStartingEventArgs e)
        {
            try
            {
                // Records the dragged device and its index for OnDragOver and OnDrop. The payload
                // is the device id, else its name, else a fallback text; then the stale-drag timer
                // starts.
                if (sender is DeviceCard card && card.Device != null)
                {
                    draggedDevice = card.Device;
                    // IndexOf gives -1 when the device is not in the list, and OnDrop then treats
                    // the drag as empty.
                    dragSourceIndex = ViewModel.Devices.IndexOf(card.Device);
                    e.Data.SetData(StringTable.mY(), card.Device.DeviceId ?? card.Device.Name ?? StringTable.hx());
                    BeginDragIndicator();
                }
            }
            catch (Exception ex)
            {
                Logger.Info(StringTable.my() + ex.Message, null, StringTable.mZ(), StringTable.mD(), 736);
            }
        }
        /// <summary>
        /// Stops any earlier timer first so only one runs, then starts a 5-second timer. If no drop
        /// arrives in that time, OnDropTimerTick clears the drag.
        /// </summary>
        private void BeginDragIndicator()
        {
            StopDropTimer();
            dragTimer = new DispatcherTimer();
            dragTimer.Interval = TimeSpan.FromSeconds(5);
            dragTimer.Tick += OnDropTimerTick;
            dragTimer.Start();
        }
        private void StopDropTimer()
        {
            if (dragTimer != null)
            {
                dragTimer.Stop();
                dragTimer.Tick -= OnDropTimerTick;
                dragTimer = null;
            }
        }
        /// <summary>
        /// Drag timeout: resets the drag fields to their idle values, hides the indicator and stops
        /// the timer, so each timer fires at most once.
        /// </summary>
        private void OnDropTimerTick(object? sender, object e)
        {
            if (draggedDevice != null || dragSourceIndex >= 0)
            {
                draggedDevice = null;
                dragSourceIndex = -1;
            }
            dragDropPanel?.HideDropIndicator();
            StopDropTimer();
        }
        private void OnDragOver(object sender, DragEventArgs e)
        {
            try
            {
                // Move is always offered so the drop is accepted. The indicator appears only for a
                // valid target that differs from the source.
                if (e.AcceptedOperation != Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move)
                {
                    e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
                }
                EnsureDropPanel();
                if (dragDropPanel == null || draggedDevice == null)
                {
                    return;
                }
                Windows.Foundation.Point position = e.GetPosition(dragDropPanel);
                // Example: in a 3-item list dragged from index 0, a pointer over the third card
                // gives 2 and shows the indicator there; a pointer over the first card gives 0, so
                // nothing is shown.
                int targetIndex = GetDropIndexAt(position.Y);
                if (targetIndex >= 0 && targetIndex < ViewModel.Devices.Count && targetIndex != dragSourceIndex)
                {
                    dragDropPanel.ShowDropIndicator(targetIndex);
                }
            }
            catch (Exception ex)
            {
                Logger.Info(StringTable.mz() + ex.Message, null, StringTable.NA(), StringTable.mD(), 814);
            }
        }
        private void OnDragLeave(object sender, DragEventArgs e)
        {
            dragDropPanel?.HideDropIndicator();
        }
        /// <summary>
        /// Searches again on each call until the panel is found, then keeps the reference.
        /// </summary>
        private void EnsureDropPanel()
        {
            if (dragDropPanel != null)
            {
                return;
            }
            dragDropPanel = FindFirstChild<DragDropStackPanel>(navItems);
        }
        /// <summary>
        /// Maps a Y in panel coordinates to the index in ViewModel.Devices of the item under it. A
        /// child may be a card or a ContentPresenter. For a presenter, the card inside it is used;
        /// with no card inside, the presenter's own bounds and its DeviceModel content are used.
        /// Each item spans [top, top + height), so a point on a boundary belongs to the next item.
        /// Example: items at tops 0 and 60, both 60 high, with y = 60 give the second item.
        /// </summary>
        private int GetDropIndexAt(double yPosition)
        {
            EnsureDropPanel();
            if (dragDropPanel == null)
            {
                return -1;
            }
            for (int i = 0; i < dragDropPanel.Children.Count; i++)
            {
                UIElement child = dragDropPanel.Children[i];
                DeviceCard? dashItem = null;
                if (child is DeviceCard card)
                {
                    dashItem = card;
                }
                else if (child is Microsoft.UI.Xaml.Controls.ContentPresenter cp)
                {
                    dashItem = FindFirstChild<DeviceCard>(cp);
                    if (dashItem == null && cp.Content is DeviceModel dm)
                    {
                        var transform = cp.TransformToVisual(dragDropPanel);
                        Windows.Foundation.Point pos = transform.TransformPoint(new Windows.Foundation.Point(0, 0));
                        double itemTop = pos.Y;
                        double itemBottom = itemTop + cp.ActualSize.Y;
                        if (yPosition >= itemTop && yPosition < itemBottom)
                        {
                            // The result is the device's position in the list, not the child's
                            // position in the panel.
                            return ViewModel.Devices.IndexOf(dm);
                        }
                        continue;
                    }
                }
                if (dashItem != null)
                {
                    var transform = dashItem.TransformToVisual(dragDropPanel);
                    Windows.Foundation.Point pos = transform.TransformPoint(new Windows.Foundation.Point(0, 0));
                    double itemTop = pos.Y;
                    double itemBottom = itemTop + dashItem.ActualSize.Y;
                    if (yPosition >= itemTop && yPosition < itemBottom)
                    {
                        return ViewModel.Devices.IndexOf(dashItem.Device);
                    }
                }
            }
            // -1 covers a point in a gap, a point past the last item, and a missing panel.
            return -1;
        }
        /// <summary>
        /// Moves the dragged device from dragSourceIndex to the target index, then saves the
        /// visible order, refreshes order-dependent view-model state and notifies each card. Every
        /// exit, including an exception, clears the drag fields in finally.
        /// </summary>
        private void OnDrop(object sender, DragEventArgs e)
        {
            StopDropTimer();
            try
            {
                dragDropPanel?.HideDropIndicator();
                if (draggedDevice == null || dragSourceIndex < 0)
                {
                    return;
                }
                EnsureDropPanel();
                if (dragDropPanel == null)
                {
                    return;
                }
                Windows.Foundation.Point position = e.GetPosition(dragDropPanel);
                int targetIndex = GetDropIndexAt(position.Y);
                if (targetIndex < 0 || targetIndex >= ViewModel.Devices.Count)
                {
                    return;
                }
                if (targetIndex == dragSourceIndex)
                {
                    return;
                }
                ObservableCollection<DeviceModel> collection = ViewModel.Devices;
                DeviceModel draggedItem = draggedDevice;
                // Moving down: removing first shifts later items left, so inserting at targetIndex
                // lands the item there. Example: [A,B,C,D], source 0, target 2: removing A gives
                // [B,C,D], inserting at 2 gives [B,C,A,D].
                if (dragSourceIndex < targetIndex)
                {
                    collection.RemoveAt(dragSourceIndex);
                    collection.Insert(targetIndex, draggedItem);
                }
                else
                {
                    collection.Insert(targetIndex, draggedItem);
                    collection.RemoveAt(dragSourceIndex + 1);
                }
                DeviceOrderService.ApplyVisibleOrder(ViewModel.Devices);
                ViewModel.RefreshDeviceOrderDependentState();
                NotifyItemsUpdated();
                return;
            }
            catch (Exception ex)
            {
                Logger.Info(StringTable.Na() + ex.Message, null, StringTable.NB(), StringTable.mD(), 969);
                return;
            }
            finally
            {
                draggedDevice = null;
                dragSourceIndex = -1;
            }
        }
        /// <summary>
        /// Passes the reordered list to every card found in the visual tree; when there are no
        /// cards it does nothing.
        /// </summary>
        private void NotifyItemsUpdated()
        {
            try
            {
                var dashItems = GetDeviceItems();
                if (dashItems.Count == 0)
                {
                    return;
                }
                foreach (var dash in dashItems)
                {
                    dash.OnDevicesChanged(ViewModel.Devices);
                }
            }
            catch (Exception ex)
            {
                Logger.Info(StringTable.Nb() + ex.Message, null, StringTable.NC(), StringTable.mD(), 997);
            }
        }
        /// <summary>
        /// Walks from navItems to its ItemsPresenter, then to the first Panel under that, and takes
        /// the first DeviceCard inside each ContentPresenter child. A missing level or an exception
        /// returns what was gathered so far, which may be empty.
        /// </summary>
        private List<DeviceCard> GetDeviceItems()
        {
            var result = new List<DeviceCard>();
            try
            {
                if (navItems == null)
                {
                    return result;
                }
                Microsoft.UI.Xaml.Controls.ItemsPresenter? presenter = FindVisualChild<Microsoft.UI.Xaml.Controls.ItemsPresenter>(navItems);
                if (presenter == null)
                {
                    return result;
                }
                Microsoft.UI.Xaml.Controls.Panel? panel = FindVisualChild<Microsoft.UI.Xaml.Controls.Panel>(presenter);
                if (panel == null)
                {
                    return result;
                }
                for (int i = 0; i < panel.Children.Count; i++)
                {
                    if (panel.Children[i] is Microsoft.UI.Xaml.Controls.ContentPresenter cp)
                    {
                        DeviceCard? dash = FindVisualChild<DeviceCard>(cp);
                        if (dash != null)
                        {
                            result.Add(dash);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Info(StringTable.Nc() + ex.Message, null, StringTable.ND(), StringTable.mD(), 1040);
            }
            return result;
        }
        /// <summary>
        /// Asks every card found in the visual tree to refresh its battery reading, then logs how
        /// many there were.
        /// </summary>
        private void ActivateDeviceItems()
        {
            try
            {
                var dashItems = GetDeviceItems();
                if (dashItems.Count == 0)
                {
                    return;
                }
                foreach (var dash in dashItems)
                {
                    dash.RefreshBattery();
                }
                Logger.Info($"{StringTable.Nd()}{dashItems.Count}", StringTable.NE(), StringTable.mD(), 1065);
            }
            catch (Exception ex)
            {
                Logger.Warn(StringTable.Ne() + ex.Message, StringTable.NE(), StringTable.mD(), 1069);
            }
        }
        private void EnqueueCallback()
        {
            // Queues QueueLoadData on the window's dispatcher instead of running it inline.
            DispatcherQueue.TryEnqueue(QueueLoadData);
        }
        /// <summary>
        /// Depth-first search: each child is tested before its own subtree, and the first match of
        /// type T is returned. A null parent or no match gives null.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }
            int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    return typedChild;
                }
                T? result = FindVisualChild<T>(child);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }
        /// <summary>
        /// Replaces the system title bar: content extends into it, the bar collapses, button
        /// backgrounds are transparent in every state, and foregrounds set to null use the
        /// defaults. The presenter keeps the border but drops the title bar, which leaves window
        /// dragging to the pointer handlers below.
        /// </summary>
        private void ConfigureTitleBar()
        {
            appWindow.TitleBar.ExtendsContentIntoTitleBar = true;
            appWindow.TitleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Collapsed;
            appWindow.TitleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
            appWindow.TitleBar.ButtonInactiveBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
            appWindow.TitleBar.ButtonForegroundColor = null;
            appWindow.TitleBar.ButtonInactiveForegroundColor = null;
            appWindow.TitleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
            appWindow.TitleBar.ButtonHoverForegroundColor = null;
            appWindow.TitleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
            appWindow.TitleBar.ButtonPressedForegroundColor = null;
            if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            {
                presenter.SetBorderAndTitleBar(hasBorder: true, hasTitleBar: false);
            }
        }
        private void OnPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (appWindow == null)
            {
                return;
            }
            // A drag starts only on a left press outside interactive controls.
            var pointerPt = e.GetCurrentPoint(contentHost);
            if (!pointerPt.Properties.IsLeftButtonPressed)
            {
                return;
            }
            // Presses on buttons, toggles, text boxes and combo boxes go to those controls instead
            // of moving the window.
            if (IsInteractiveElement(e.OriginalSource as DependencyObject))
            {
                return;
            }
            // Screen coordinates are stored, because points relative to the window would shift as
            // the window moves.
            var cursorPos = GetCursorPosition();
            dragStartCursor = new Windows.Foundation.Point(cursorPos.CursorX, cursorPos.CursorY);
            dragStartWindowPosition = appWindow.Position;
            isDraggingWindow = true;
            // Capture keeps move and release events coming to contentHost even when the cursor
            // leaves it.
            contentHost.CapturePointer(e.Pointer);
        }
        private void OnPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (!isDraggingWindow)
            {
                return;
            }
            var pointerPt = e.GetCurrentPoint(contentHost);
            if (!pointerPt.Properties.IsLeftButtonPressed)
            {
                // A move with the left button up means the release was missed, so the drag is
                // ended and the position saved here.
                if (isDraggingWindow)
                {
                    isDraggingWindow = false;
                    contentHost.ReleasePointerCaptures();
                    SaveWindowPosition();
                }
                return;
            }
            var cursorPos = GetCursorPosition();
            // Example: pressed with the cursor at (500,300) and the window at (100,50); the cursor
            // now at (520,290) moves the window to (120,40).
            int deltaX = (int)(cursorPos.CursorX - dragStartCursor.X);
            int deltaY = (int)(cursorPos.CursorY - dragStartCursor.Y);
            var newPosition = new Windows.Graphics.PointInt32(dragStartWindowPosition.X + deltaX, dragStartWindowPosition.Y + deltaY);
            appWindow.Move(newPosition);
        }
        private void OnPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (!isDraggingWindow)
            {
                return;
            }
            isDraggingWindow = false;
            contentHost.ReleasePointerCapture(e.Pointer);
            SaveWindowPosition();
        }
        /// <summary>
        /// Stores the window's top-left corner in AppSettings. Errors are logged, not thrown, since
        /// this runs from pointer handlers.
        /// </summary>
        private void SaveWindowPosition()
        {
            try
            {
                var pos = appWindow.Position;
                AppSettings.MainWindowX = pos.X;
                AppSettings.MainWindowY = pos.Y;
                Logger.Info($"{StringTable.NF()}{pos.X}{StringTable.Nf()}{pos.Y}", StringTable.NG(), StringTable.mD(), 1215);
            }
            catch (Exception ex)
            {
                Logger.Warn(StringTable.Ng() + ex.Message, StringTable.NG(), StringTable.mD(), 1219);
            }
        }
        private void OnPositionChanged(Microsoft.UI.Windowing.AppWindow sender, object args)
        {
        }
        private static (int CursorX, int CursorY) GetCursorPosition()
        {
            if (DpiHelper.GetCursorPos(out var point))
            {
                return (point.X, point.Y);
            }
            // Falls back to (0, 0) when the cursor position cannot be read.
            return (0, 0);
        }
        /// <summary>
        /// Walks up from the hit element to contentHost and returns true when any element on the
        /// way is one of the four control types. The walk stops at contentHost, so controls above
        /// it are not counted.
        /// </summary>
        private bool IsInteractiveElement(DependencyObject? element)
        {
            DependencyObject? current = element;
            while (current != null)
            {
                if (current is Microsoft.UI.Xaml.Controls.Button || current is Microsoft.UI.Xaml.Controls.ToggleSwitch || current is Microsoft.UI.Xaml.Controls.TextBox || current is Microsoft.UI.Xaml.Controls.ComboBox)
                {
                    return true;
                }
                if (current == contentHost)
                {
                    break;
                }
                current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current);
            }
            return false;
        }
        /// <summary>
        /// One details window is reused: an existing one is switched to the new device and shown.
        /// If that fails, the cached reference is dropped and a new window is built, registered for
        /// close handling, tracked and cached. Errors during creation are swallowed, so a failure
        /// shows nothing.
        /// </summary>
        private void ShowDeviceDetails(DeviceModel device)
        {
            // Holds the owner and the new window so OnDeviceDetailsClosed can reach both when that
            // window closes.
            var closedHandler = new DeviceDetailsClosedHandler();
            closedHandler.Owner = this;
            try
            {
                if (reusableDetailsWindow != null)
                {
                    try
                    {
                        reusableDetailsWindow.UpdateDevice(device);
                        reusableDetailsWindow.ShowForReuse();
                        return;
                    }
                    catch
                    {
                        reusableDetailsWindow = null;
                    }
                }
                closedHandler.Details = new DeviceDetailsWindow(device);
                closedHandler.Details.EnableReuse();
                WindowDetacher.Attach(closedHandler.Details, closedHandler.OnDeviceDetailsClosed);
                detailWindows.Add(closedHandler.Details);
                reusableDetailsWindow = closedHandler.Details;
                closedHandler.Details.ShowForReuse();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// The tap goes through the view model's command, so CanExecute can refuse it and the view
        /// model decides how details open.
        /// </summary>
        private void OnDeviceTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            try
            {
                if (sender is DeviceCard dashItem)
                {
                    if (dashItem.Device != null && ViewModel.OpenDeviceDetailsCommand.CanExecute(dashItem.Device))
                    {
                        ViewModel.OpenDeviceDetailsCommand.Execute(dashItem.Device);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        private void OnDeviceItemLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is DeviceCard dashItem)
                {
                    // A card may load again after unloading. Removing each handler before adding
                    // it keeps one subscription per card.
                    loadedCardCount++;
                    dashItem.RequestOpenHistory -= OnRequestOpenHistory;
                    dashItem.RequestOpenHistory += OnRequestOpenHistory;
                    dashItem.RequestOpenControls -= OnRequestOpenControls;
                    dashItem.RequestOpenControls += OnRequestOpenControls;
                    dashItem.DragStartingImpl -= OnDragStarting;
                    dashItem.DragStartingImpl += OnDragStarting;
                }
            }
            catch (Exception ex)
            {
                Logger.Info(StringTable.NH() + ex.Message, null, StringTable.Nh(), StringTable.mD(), 1353);
            }
        }
        private void OnDeviceItemUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is DeviceCard dashItem)
                {
                    // Undoes the Loaded subscriptions so an unloaded card no longer raises events
                    // into this window.
                    unloadedCardCount++;
                    dashItem.RequestOpenHistory -= OnRequestOpenHistory;
                    dashItem.RequestOpenControls -= OnRequestOpenControls;
                    dashItem.DragStartingImpl -= OnDragStarting;
                }
            }
            catch (Exception ex)
            {
                Logger.Info(StringTable.NI() + ex.Message, null, StringTable.Ni(), StringTable.mD(), 1374);
            }
        }
        private void OnRequestOpenHistory(DeviceModel device)
        {
            try
            {
                ShowDeviceDetails(device);
            }
            catch (Exception)
            {
            }
        }
        private void OnRequestOpenControls(DeviceModel device)
        {
            try
            {
                EasyBluetooth.App.Current.OpenDeviceWindow(device);
            }
            catch (Exception)
            {
            }
        }
        private void OnFirstActivated(object sender, WindowActivatedEventArgs e)
        {
            if (isFirstActivation)
            {
                isFirstActivation = false;
                // Ends the suspension the constructor began: from the first showing on, the user's
                // size and position changes are saved.
                windowStateManager?.EndInit();
                // Localizes again once the window is shown. The data load is queued, so it starts
                // after this handler returns.
                Localizer.LocalizeObject(this);
                RefreshTheme();
                DispatcherQueue.TryEnqueue(RefreshDataAsync);
            }
        }
        /// <summary>The main window's 10-minute data refresh; App starts it with the services.</summary>
        internal void StartRefreshTimer()
        {
            try
            {
                // Returns early when disposed or already started, so repeated calls never stack
                // timers.
                if (disposed || refreshTimer != null)
                {
                    return;
                }
                refreshTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(10)
                };
                refreshTimer.Tick += OnRefreshTimerTick;
                refreshTimer.Start();
            }
            catch
            {
            }
        }
        private void ToggleAnnouncementsPanel()
        {
            // Toggles on isAnnouncementsPanelVisible, which both show and hide keep in step with the panel's
            // slide state.
            if (isAnnouncementsPanelVisible)
            {
                HideAnnouncementsPanel();
                return;
            }
            SetAnnouncementsPanelVisible(false);
        }
        private void SetAnnouncementsPanelVisible(bool animate)
        {
            try
            {
                // The grid is made visible and hit-testable, and the flag is set before the slide,
                // so a toggle during the slide hides the panel.
                bodyGrid.Visibility = Visibility.Visible;
                bodyGrid.IsHitTestVisible = true;
                isAnnouncementsPanelVisible = true;
                SlidePanel(true);
            }
            catch
            {
            }
        }
        private void HideAnnouncementsPanel()
        {
            try
            {
                if (!isAnnouncementsPanelVisible)
                {
                    return;
                }
                // bodyGrid is left as it is here; only the flag and the slide change.
                isAnnouncementsPanelVisible = false;
                SlidePanel(false);
            }
            catch
            {
            }
        }
    }
}
