/*
 * Shows one device as a card with its name, an icon and a battery ring, restyles the card for
 * theme skins, charging and low battery, and passes user actions to the host through request
 * events. Setting Device subscribes the card to the model's PropertyChanged. Those notifications
 * then run RefreshCardBatteryState, which picks one visual mode and finishes with ApplyRingValue.
 * Most layout and decoration dependency properties rerun an Apply method that either restores
 * margins, brushes and shadow values captured in the constructor or writes fixed skin values.
 * Loaded re-adds the model and tray-settings subscriptions, Unloaded removes them, and Dispose
 * removes them for good and clears every request event.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using EasyBluetooth.Views;
using App.Taskbar;
using Localization2;
using Windows.UI;

namespace App.Controls
{
    public sealed partial class DeviceCard : UserControl, IDisposable
    {
        /// <summary>
        /// Raised by MainContent_Tapped, and only while a model is bound. Dispose sets it to null,
        /// so host handlers are released together with the card.
        /// </summary>
        public event Action<DeviceModel>? RequestOpenHistory;
        /// <summary>
        /// Raised by ControlButton_Tapped with the bound model, under the same rule that a model
        /// must be present.
        /// </summary>
        public event Action<DeviceModel>? RequestOpenControls;
        /// <summary>
        /// Raised by the split menu click. The item is shown only when EnableSplitDevice is true
        /// (see UpdateSplitMenuItemVisibility).
        /// </summary>
        public event Action<DeviceModel>? RequestSplitDevice;
        public event Action<DeviceModel>? RequestUnsplitDevice;
        /// <summary>
        /// Carries the toggle item's IsChecked value at click time. The card never writes
        /// IsWidgetAlwaysOnTop itself, so the checked state shown the next time the menu opens
        /// comes from whatever the host sets on that property.
        /// </summary>
        public event Action<bool>? RequestSetWidgetAlwaysOnTop;
        /// <summary>
        /// Forwarded from RootGrid_DragStarting with the card as the sender, so the host sees the
        /// card and not the inner grid.
        /// </summary>
        public event Windows.Foundation.TypedEventHandler<UIElement, DragStartingEventArgs>? DragStartingImpl;

        /// <summary>
        /// Changes run OnDeviceChanged, which moves the PropertyChanged subscription from the old
        /// model to the new one and keeps the _device field in step.
        /// </summary>
        public static readonly DependencyProperty DeviceProperty =
            DependencyProperty.Register(
                nameof(Device),
                typeof(DeviceModel),
                typeof(DeviceCard),
                new PropertyMetadata(null, OnDeviceChanged));

        /// <summary>
        /// Defaults to true, so the history button stays visible unless a host turns it off.
        /// </summary>
        public static readonly DependencyProperty ShowHistoryButtonProperty =
            DependencyProperty.Register(
                nameof(ShowHistoryButton),
                typeof(bool),
                typeof(DeviceCard),
                new PropertyMetadata(true, OnShowHistoryButtonChanged));

        public static readonly DependencyProperty ShowControlButtonProperty =
            DependencyProperty.Register(
                nameof(ShowControlButton),
                typeof(bool),
                typeof(DeviceCard),
                new PropertyMetadata(true, OnShowControlButtonChanged));

        /// <summary>
        /// The code here always sets this together with ImageIconVisibility as an opposite pair, so
        /// the glyph and the custom image are not visible at once.
        /// </summary>
        public static readonly DependencyProperty IconFontVisibilityProperty =
            DependencyProperty.Register(
                nameof(IconFontVisibility),
                typeof(Visibility),
                typeof(DeviceCard),
                new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty ImageIconVisibilityProperty =
            DependencyProperty.Register(
                nameof(ImageIconVisibility),
                typeof(Visibility),
                typeof(DeviceCard),
                new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty EnableSplitDeviceProperty =
            DependencyProperty.Register(
                nameof(EnableSplitDevice),
                typeof(bool),
                typeof(DeviceCard),
                new PropertyMetadata(false, OnEnableSplitDeviceChanged));

        public static readonly DependencyProperty EnableUnsplitDeviceProperty =
            DependencyProperty.Register(
                nameof(EnableUnsplitDevice),
                typeof(bool),
                typeof(DeviceCard),
                new PropertyMetadata(false, OnEnableUnsplitDeviceChanged));

        public static readonly DependencyProperty EnableWidgetAlwaysOnTopMenuProperty =
            DependencyProperty.Register(
                nameof(EnableWidgetAlwaysOnTopMenu),
                typeof(bool),
                typeof(DeviceCard),
                new PropertyMetadata(false, OnEnableWidgetAlwaysOnTopMenuChanged));

        public static readonly DependencyProperty IsWidgetAlwaysOnTopProperty =
            DependencyProperty.Register(
                nameof(IsWidgetAlwaysOnTop),
                typeof(bool),
                typeof(DeviceCard),
                new PropertyMetadata(false, OnIsWidgetAlwaysOnTopChanged));

        public static readonly DependencyProperty IsDragEnabledProperty =
            DependencyProperty.Register(
                nameof(IsDragEnabled),
                typeof(bool),
                typeof(DeviceCard),
                new PropertyMetadata(false, OnIsDragEnabledChanged));

        /// <summary>
        /// An inline callback updates the hand cursor. CanQuickEdit also reads this value on every
        /// tap, so the tap handlers need no callback of their own.
        /// </summary>
        public static readonly DependencyProperty EnableQuickEditProperty =
            DependencyProperty.Register(
                nameof(EnableQuickEdit),
                typeof(bool),
                typeof(DeviceCard),
                new PropertyMetadata(false, (d, e) => ((DeviceCard)d).UpdateQuickEditVisibility()));

        /// <summary>
        /// When true, this collapses the three shadow roots, and ApplyCardDecorationStyle starts
        /// choosing the card surface by the current theme skin instead of the captured defaults.
        /// </summary>
        public static readonly DependencyProperty SuppressOuterDecorationProperty =
            DependencyProperty.Register(
                nameof(SuppressOuterDecoration),
                typeof(bool),
                typeof(DeviceCard),
                new PropertyMetadata(false, OnSuppressOuterDecorationChanged));

        /// <summary>
        /// When true, ApplyWidgetLayoutMetrics sets both the outer and the content margin to zero
        /// and ignores the width threshold.
        /// </summary>
        public static readonly DependencyProperty UseTightWidgetLayoutProperty =
            DependencyProperty.Register(
                nameof(UseTightWidgetLayout),
                typeof(bool),
                typeof(DeviceCard),
                new PropertyMetadata(false, OnUseTightWidgetLayoutChanged));

        /// <summary>
        /// This takes precedence over every other decoration choice. While it is true, the card
        /// surface, border and shadow are made invisible whatever the skin or
        /// SuppressOuterDecoration.
        /// </summary>
        public static readonly DependencyProperty UseWindowSurfaceDecorationProperty =
            DependencyProperty.Register(
                nameof(UseWindowSurfaceDecoration),
                typeof(bool),
                typeof(DeviceCard),
                new PropertyMetadata(false, OnDecorationLayoutChanged));

        public bool ShowHistoryButton
        {
            get => (bool)GetValue(ShowHistoryButtonProperty);
            set => SetValue(ShowHistoryButtonProperty, value);
        }

        public bool ShowControlButton
        {
            get => (bool)GetValue(ShowControlButtonProperty);
            set => SetValue(ShowControlButtonProperty, value);
        }

        public bool EnableSplitDevice
        {
            get => (bool)GetValue(EnableSplitDeviceProperty);
            set => SetValue(EnableSplitDeviceProperty, value);
        }

        public bool EnableUnsplitDevice
        {
            get => (bool)GetValue(EnableUnsplitDeviceProperty);
            set => SetValue(EnableUnsplitDeviceProperty, value);
        }

        public bool IsDragEnabled
        {
            get => (bool)GetValue(IsDragEnabledProperty);
            set => SetValue(IsDragEnabledProperty, value);
        }

        public bool EnableQuickEdit
        {
            get => (bool)GetValue(EnableQuickEditProperty);
            set => SetValue(EnableQuickEditProperty, value);
        }

        public bool EnableWidgetAlwaysOnTopMenu
        {
            get => (bool)GetValue(EnableWidgetAlwaysOnTopMenuProperty);
            set => SetValue(EnableWidgetAlwaysOnTopMenuProperty, value);
        }

        public bool IsWidgetAlwaysOnTop
        {
            get => (bool)GetValue(IsWidgetAlwaysOnTopProperty);
            set => SetValue(IsWidgetAlwaysOnTopProperty, value);
        }

        public bool SuppressOuterDecoration
        {
            get => (bool)GetValue(SuppressOuterDecorationProperty);
            set => SetValue(SuppressOuterDecorationProperty, value);
        }

        public bool UseTightWidgetLayout
        {
            get => (bool)GetValue(UseTightWidgetLayoutProperty);
            set => SetValue(UseTightWidgetLayoutProperty, value);
        }

        public bool UseWindowSurfaceDecoration
        {
            get => (bool)GetValue(UseWindowSurfaceDecorationProperty);
            set => SetValue(UseWindowSurfaceDecorationProperty, value);
        }

        /// <summary>
        /// The getter reads the dependency property. The rest of the class works from the _device
        /// field instead, which OnDeviceChanged keeps in step and Dispose clears.
        /// </summary>
        public DeviceModel? Device
        {
            get => (DeviceModel?)GetValue(DeviceProperty);
            set => SetValue(DeviceProperty, value);
        }

        public Visibility IconFontVisibility
        {
            get => (Visibility)GetValue(IconFontVisibilityProperty);
            set => SetValue(IconFontVisibilityProperty, value);
        }

        public Visibility ImageIconVisibility
        {
            get => (Visibility)GetValue(ImageIconVisibilityProperty);
            set => SetValue(ImageIconVisibilityProperty, value);
        }

        /// <summary>
        /// The model instance this card is currently subscribed to. Keeping it lets each handler
        /// remove the subscription from exactly that object.
        /// </summary>
        private DeviceModel? _device;
        /// <summary>
        /// Set as the last step of Dispose. Flyout opening, OnDevicesChanged, RefreshBattery, the
        /// tray-settings handler and the queued ring update all check it and do nothing once it is
        /// set.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Stops BeginChargeEntryBreathing from restarting the storyboard from its start on every
        /// battery refresh while charging continues.
        /// </summary>
        private bool _isChargingBreathingActive;
        /// <summary>
        /// Raised by one on every ApplyRingValue call. A queued ring update applies its value only
        /// if no later call has raised it again.
        /// </summary>
        private int _ringValueAnimationVersion;
        /// <summary>
        /// Snapshot of the values from the XAML markup. ApplyDefaultDecoration and
        /// ApplyWidgetLayoutMetrics restore the card from these after skin, window-surface or
        /// tight-layout changes.
        /// </summary>
        private Thickness _defaultCardMargin;
        private Thickness _defaultContentMargin;
        private Brush? _defaultCardBackground;
        private Brush? _defaultCardBorderBrush;
        private Thickness _defaultCardBorderThickness;
        private Windows.UI.Color _defaultCardShadowColor;
        private double _defaultCardShadowBlurRadius;
        private double _defaultCardShadowOpacity;

        public DeviceCard()
        {
            InitializeComponent();
            Localizer.LocalizeObject(this);

            // The snapshot has to be taken after InitializeComponent and before the Apply calls
            // below. If taken later, it would record values those calls had already changed.
            _defaultCardMargin = RootGrid.Margin;
            _defaultContentMargin = ContentGrid.Margin;
            _defaultCardBackground = CardSurface.Background;
            _defaultCardBorderBrush = CardBorder.BorderBrush;
            _defaultCardBorderThickness = CardBorder.BorderThickness;
            _defaultCardShadowColor = CardShadow.Color;
            _defaultCardShadowBlurRadius = CardShadow.BlurRadius;
            _defaultCardShadowOpacity = CardShadow.Opacity;

            // The delegates are kept in fields so that the very instances subscribed here can be
            // removed again in Unloaded and Dispose.
            _menuFlyoutOpeningHandler = MenuFlyout_Opening;
            _loadedHandler = DeviceCard_Loaded;
            _unloadedHandler = DeviceCard_Unloaded;
            _trayDisplaySettingsChangedHandler = TrayDisplaySettingsChanged;

            // Property-changed callbacks run only when a value changes, not for registered
            // defaults, so the default layout, decoration and menu visibility are applied here
            // once by hand.
            ApplyDecorationLayout();
            ApplyWidgetLayoutMetrics();
            ApplyDecorationVisibility();
            ApplyControlVisibility();
            UpdateSplitMenuItemVisibility();
            UpdateUnsplitMenuItemVisibility();

            // The Opening hook is added only when the context flyout is a MenuFlyout. Dispose uses
            // the same check when removing it.
            if (ContextFlyout is MenuFlyout flyout)
            {
                flyout.Opening += _menuFlyoutOpeningHandler;
            }

            Loaded += _loadedHandler;
            Unloaded += _unloadedHandler;
        }

        private readonly EventHandler<object>? _menuFlyoutOpeningHandler;
        private readonly RoutedEventHandler? _loadedHandler;
        private readonly RoutedEventHandler? _unloadedHandler;
        private readonly EventHandler? _trayDisplaySettingsChangedHandler;

        /// <summary>
        /// Loaded can follow an Unloaded on the same card. This handler re-applies drag, which
        /// Dispose turns off, and re-creates the subscriptions that Unloaded removed.
        /// </summary>
        private void DeviceCard_Loaded(object? _, RoutedEventArgs __)
        {
            ApplyDragCapability(IsDragEnabled);

            try
            {
                if (_trayDisplaySettingsChangedHandler != null)
                {
                    // Removing the handler before adding it keeps a single subscription even if
                    // Loaded fires twice without an Unloaded in between. The model subscription
                    // below follows the same pattern.
                    AppSettings.TrayDisplaySettingsChanged -= _trayDisplaySettingsChangedHandler;
                    AppSettings.TrayDisplaySettingsChanged += _trayDisplaySettingsChangedHandler;
                }
            }
            catch
            {
            }

            UpdateTraySelectionState();

            try
            {
                if (_device != null)
                {
                    _device.PropertyChanged -= Device_PropertyChanged;
                    _device.PropertyChanged += Device_PropertyChanged;
                }

                // Re-evaluates the compiled x:Bind bindings against the current model before the
                // ring is refreshed with animation.
                Bindings.Update();

                if (_device != null)
                {
                    RefreshCardBatteryState(_device, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike Dispose, this keeps _device and leaves _disposed false, so a later Loaded can
        /// subscribe again and refresh the card.
        /// </summary>
        private void DeviceCard_Unloaded(object? sender, RoutedEventArgs? e)
        {
            try
            {
                if (_device != null)
                {
                    _device.PropertyChanged -= Device_PropertyChanged;
                }
                if (_trayDisplaySettingsChangedHandler != null)
                {
                    AppSettings.TrayDisplaySettingsChanged -= _trayDisplaySettingsChangedHandler;
                }
                StopChargeEntryBreathing();
                StopBreathing();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tray binding and always-on-top state can change while the menu is closed. Refreshing the
        /// item texts and the pin icon here makes the menu match the current settings each time it
        /// opens.
        /// </summary>
        private void MenuFlyout_Opening(object? sender, object e)
        {
            if (!_disposed)
            {
                UpdateUnpinMenuText();
                UpdateTraySelectionState();
                UpdateWidgetAlwaysOnTopMenuState();
            }
        }

        /// <summary>
        /// Repeated calls return at once. The card is not meant to be reused afterwards, because
        /// the Loaded and Unloaded handlers are removed and the request events are cleared.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            // The subscription is removed and _device is nulled before ClearValue. ClearValue can
            // trigger OnDeviceChanged, which then finds no old model to unsubscribe and only
            // refreshes the tray pin and the quick-edit cursor.
            if (_device != null)
            {
                _device.PropertyChanged -= Device_PropertyChanged;
                _device = null;
            }

            ClearValue(DeviceProperty);

            if (ContextFlyout is MenuFlyout flyout && _menuFlyoutOpeningHandler != null)
            {
                flyout.Opening -= _menuFlyoutOpeningHandler;
            }

            if (_trayDisplaySettingsChangedHandler != null)
            {
                try
                {
                    AppSettings.TrayDisplaySettingsChanged -= _trayDisplaySettingsChangedHandler;
                }
                catch
                {
                }
            }

            if (_loadedHandler != null)
            {
                Loaded -= _loadedHandler;
            }

            if (_unloadedHandler != null)
            {
                Unloaded -= _unloadedHandler;
            }

            // Stops new drags from starting on a disposed card, because Loaded, which would
            // re-enable dragging, is no longer subscribed.
            if (RootGrid != null)
            {
                RootGrid.CanDrag = false;
            }

            try
            {
                StopChargeEntryBreathing();
                StopBreathing();
            }
            catch
            {
            }

            // Clearing the events drops the references the card holds to host handlers, so later
            // taps or clicks raise nothing.
            RequestOpenHistory = null;
            RequestOpenControls = null;
            RequestSplitDevice = null;
            RequestUnsplitDevice = null;
            RequestSetWidgetAlwaysOnTop = null;
            DragStartingImpl = null;

            _disposed = true;
        }

        ~DeviceCard()
        {
            _ = _disposed;
        }

        /// <summary>
        /// Disposes the card when its model is no longer in the list. The check is by reference,
        /// not by equality: a new DeviceModel object with the same DeviceId counts as gone, and an
        /// empty list disposes any card that has a model.
        /// </summary>
        public void OnDevicesChanged(IEnumerable<DeviceModel> devices)
        {
            if (_disposed) return;

            // A card with no model is never disposed here, whatever the list holds.
            if (_device == null) return;

            bool stillExists = false;
            foreach (var d in devices)
            {
                if (ReferenceEquals(d, _device))
                {
                    stillExists = true;
                    break;
                }
            }

            if (!stillExists)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Returns null after Dispose, or before Device has ever been set.
        /// </summary>
        public DeviceModel? GetDevice()
        {
            return _device;
        }

        /// <summary>
        /// Same refresh as Loaded, with the ring animation forced. Exceptions are swallowed, so a
        /// failed refresh leaves the card as it was.
        /// </summary>
        public void RefreshBattery()
        {
            if (_disposed || _device == null) return;

            try
            {
                Bindings.Update();
                RefreshCardBatteryState(_device, true);
            }
            catch
            {
            }
        }

        private void ApplyDecorationVisibility()
        {
            if (HistoryButton != null)
            {
                HistoryButton.Visibility = ShowHistoryButton ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void ApplyControlVisibility()
        {
            if (ControlButton != null)
            {
                ControlButton.Visibility = ShowControlButton ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The 280 threshold also appears in ApplyWidgetLayoutMetrics. For example, a width of 250
        /// selects CompactWidgetState and, unless the layout is tight, gives the content a margin
        /// of 8. A width of 320 selects FullWidgetState and restores the default content margin.
        /// </summary>
        private void RootGrid_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width < 280)
            {
                VisualStateManager.GoToState(this, "CompactWidgetState", false);
            }
            else
            {
                VisualStateManager.GoToState(this, "FullWidgetState", false);
            }
            ApplyWidgetLayoutMetrics();
        }

        /// <summary>
        /// Any value that is not a DeviceModel becomes null. Style and icon are refreshed only for
        /// a non-null model; for null, only the tray pin and the quick-edit cursor are updated.
        /// </summary>
        private static void OnDeviceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceCard control)
            {
                if (control._device != null)
                {
                    control._device.PropertyChanged -= control.Device_PropertyChanged;
                }

                control._device = e.NewValue as DeviceModel;

                if (control._device != null)
                {
                    control._device.PropertyChanged += control.Device_PropertyChanged;
                    control.ApplyDeviceStyle(control._device);
                    control.RefreshIconBackgroundColor(control._device);
                }

                control.UpdateTraySelectionState();
                control.UpdateQuickEditVisibility();
            }
        }

        private static void OnShowHistoryButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceCard control)
            {
                control.ApplyDecorationVisibility();
            }
        }

        private static void OnShowControlButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceCard control)
            {
                control.ApplyControlVisibility();
            }
        }

        private static void OnEnableSplitDeviceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceCard control)
            {
                control.UpdateSplitMenuItemVisibility();
            }
        }

        private static void OnEnableUnsplitDeviceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceCard control)
            {
                control.UpdateUnsplitMenuItemVisibility();
            }
        }

        /// <summary>
        /// The callback acts only when the new value unboxes to bool, which this property's
        /// registered type ensures.
        /// </summary>
        private static void OnIsDragEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceCard control && e.NewValue is bool enabled)
            {
                control.ApplyDragCapability(enabled);
            }
        }

        private static void OnEnableWidgetAlwaysOnTopMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceCard control)
            {
                control.UpdateWidgetAlwaysOnTopMenuState();
            }
        }

        private static void OnIsWidgetAlwaysOnTopChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceCard control)
            {
                control.UpdateWidgetAlwaysOnTopMenuState();
            }
        }

        private static void OnSuppressOuterDecorationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceCard control)
            {
                control.ApplyDecorationLayout();
            }
        }

        private static void OnUseTightWidgetLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceCard control)
            {
                control.ApplyWidgetLayoutMetrics();
            }
        }

        private static void OnDecorationLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceCard control)
            {
                control.ApplyCardDecorationStyle();
            }
        }

        /// <summary>
        /// Shadow-root visibility depends only on SuppressOuterDecoration. The card surface itself
        /// is then chosen by ApplyCardDecorationStyle.
        /// </summary>
        private void ApplyDecorationLayout()
        {
            Visibility rootVisibility = SuppressOuterDecoration ? Visibility.Collapsed : Visibility.Visible;
            if (PointerShadowRoot != null)
            {
                PointerShadowRoot.Visibility = rootVisibility;
            }
            if (HoverShadowRoot != null)
            {
                HoverShadowRoot.Visibility = rootVisibility;
            }
            if (PressedShadowRoot != null)
            {
                PressedShadowRoot.Visibility = rootVisibility;
            }
            ApplyCardDecorationStyle();
        }

        /// <summary>
        /// Precedence: window surface first, then the captured defaults when outer decoration is
        /// shown, and only then the current skin. Example: SuppressOuterDecoration true,
        /// UseWindowSurfaceDecoration false and skin Cyberpunk gives the cyberpunk border and
        /// shadow.
        /// </summary>
        private void ApplyCardDecorationStyle()
        {
            if (CardSurface == null || CardBorder == null)
            {
                return;
            }

            if (UseWindowSurfaceDecoration)
            {
                ApplyWindowSurfaceDecoration();
                return;
            }

            if (!SuppressOuterDecoration)
            {
                ApplyDefaultDecoration();
                return;
            }

            // CurrentSkin is read at call time. In this class, the decoration is re-chosen only
            // when one of the decoration properties changes, or once in the constructor.
            switch (EasyBluetooth.Services.ThemeService.CurrentSkin)
            {
                // The Dreamy skin uses the method named for high-contrast dark decoration. All
                // other skins apart from Cyberpunk fall back to the defaults.
                case EasyBluetooth.Services.ThemeService.ThemeSkin.Dreamy:
                    ApplyHighContrastDarkDecoration();
                    break;

                case EasyBluetooth.Services.ThemeService.ThemeSkin.Cyberpunk:
                    ApplyCyberpunkDecoration();
                    break;

                default:
                    ApplyDefaultDecoration();
                    break;
            }
        }

        /// <summary>
        /// Only the shadow opacity is zeroed; its colour and blur radius are left alone. Going back
        /// to the default look therefore depends on ApplyDefaultDecoration restoring the opacity.
        /// </summary>
        private void ApplyWindowSurfaceDecoration()
        {
            CardSurface.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            CardBorder.BorderThickness = new Thickness(0);
            CardBorder.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            if (CardShadow != null)
            {
                CardShadow.Opacity = 0;
            }
        }

        private void ApplyHighContrastDarkDecoration()
        {
            CardSurface.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(218, 40, 52, 72));
            CardBorder.BorderThickness = new Thickness(1);
            CardBorder.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(155, 255, 255, 255));
            if (CardShadow != null)
            {
                CardShadow.Color = Windows.UI.Color.FromArgb(160, 0, 0, 0);
                CardShadow.BlurRadius = 14.0;
                CardShadow.Opacity = 0.7;
            }
        }

        private void ApplyCyberpunkDecoration()
        {
            CardSurface.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(204, 30, 42, 48));
            CardBorder.BorderThickness = new Thickness(1);
            CardBorder.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(190, 0, 255, 255));
            if (CardShadow != null)
            {
                CardShadow.Color = Windows.UI.Color.FromArgb(190, 0, 255, 255);
                CardShadow.BlurRadius = 12.0;
                CardShadow.Opacity = 0.45;
            }
        }

        /// <summary>
        /// Restores every value the other decoration methods change, from the constructor snapshot.
        /// ApplyLowBatteryVisualState also writes CardShadow.Color, so whichever of the two runs
        /// later decides the shadow colour.
        /// </summary>
        private void ApplyDefaultDecoration()
        {
            CardSurface.Background = _defaultCardBackground;
            CardBorder.BorderThickness = _defaultCardBorderThickness;
            CardBorder.BorderBrush = _defaultCardBorderBrush;
            if (CardShadow != null)
            {
                CardShadow.Color = _defaultCardShadowColor;
                CardShadow.BlurRadius = _defaultCardShadowBlurRadius;
                CardShadow.Opacity = _defaultCardShadowOpacity;
            }
        }

        /// <summary>
        /// Outside tight layout, the content margin is 8 only for widths strictly between 0 and
        /// 280. An ActualWidth of 0, as before the first layout pass, keeps the default. Examples:
        /// 200 gives 8, and both 0 and 300 give the default margin.
        /// </summary>
        private void ApplyWidgetLayoutMetrics()
        {
            if (RootGrid == null || ContentGrid == null)
            {
                return;
            }

            if (UseTightWidgetLayout)
            {
                RootGrid.Margin = new Thickness(0);
                ContentGrid.Margin = new Thickness(0);
                return;
            }

            RootGrid.Margin = _defaultCardMargin;
            ContentGrid.Margin = RootGrid.ActualWidth > 0 && RootGrid.ActualWidth < 280
                ? new Thickness(8)
                : _defaultContentMargin;
        }

        /// <summary>
        /// Only sets CanDrag on the grid. The drag itself is passed on in RootGrid_DragStarting.
        /// </summary>
        private void ApplyDragCapability(bool enabled)
        {
            if (RootGrid != null)
            {
                RootGrid.CanDrag = enabled;
            }
        }

        private void UpdateSplitMenuItemVisibility()
        {
            if (MenuSplitItem != null)
            {
                MenuSplitItem.Visibility = EnableSplitDevice ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void UpdateUnsplitMenuItemVisibility()
        {
            if (MenuUnsplitItem != null)
            {
                MenuUnsplitItem.Visibility = EnableUnsplitDevice ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// An IsAlternateStyle change returns early, because ApplyDeviceStyle already runs a full,
        /// animated battery refresh. Battery and icon notifications use separate name sets, so a
        /// single notification runs at most one of the two refreshes.
        /// </summary>
        private void Device_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_device == null) return;

            if (e.PropertyName == nameof(DeviceModel.IsAlternateStyle))
            {
                ApplyDeviceStyle(_device);
                return;
            }

            // "DeviceBatteryEntryEffect" is matched as a literal string rather than through
            // nameof.
            if (e.PropertyName == nameof(DeviceModel.IsLowBattery) ||
                e.PropertyName == nameof(DeviceModel.CardBatteryOpacity) ||
                e.PropertyName == nameof(DeviceModel.CardBatteryRingValue) ||
                e.PropertyName == nameof(DeviceModel.ChargingState) ||
                e.PropertyName == nameof(DeviceModel.IsHistoricalBattery) ||
                e.PropertyName == "DeviceBatteryEntryEffect")
            {
                // IsLowBattery and CardBatteryOpacity restyle the ring without animating it. The
                // other four names force the ring animation, even when the value itself is
                // unchanged.
                bool shouldAnimateRing = e.PropertyName == nameof(DeviceModel.CardBatteryRingValue) ||
                                         e.PropertyName == nameof(DeviceModel.ChargingState) ||
                                         e.PropertyName == nameof(DeviceModel.IsHistoricalBattery) ||
                                         e.PropertyName == "DeviceBatteryEntryEffect";
                RefreshCardBatteryState(_device, shouldAnimateRing);
            }

            // A change to the device's identity, name or icon configuration can change which icon
            // is shown, so these three reload the glyph or the image.
            if (e.PropertyName == nameof(DeviceModel.DeviceId) ||
                e.PropertyName == nameof(DeviceModel.Name) ||
                e.PropertyName == nameof(DeviceModel.IconConfig))
            {
                RefreshIconBackgroundColor(_device);
            }
        }

        /// <summary>
        /// The visual-state change is animated (useTransitions true). It is followed by an animated
        /// battery refresh and a tray-pin update.
        /// </summary>
        private void ApplyDeviceStyle(DeviceModel device)
        {
            if (device.IsAlternateStyle)
            {
                VisualStateManager.GoToState(this, "AlternateStyleState", true);
            }
            else
            {
                VisualStateManager.GoToState(this, "DefaultStyleState", true);
            }
            RefreshCardBatteryState(device, true);
            UpdateTraySelectionState();
        }

        /// <summary>
        /// The update is queued on this control's DispatcherQueue, so the pin icon is changed on
        /// the UI thread whichever thread raised the event. Enqueue failures are ignored.
        /// </summary>
        private void TrayDisplaySettingsChanged(object? sender, EventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                DispatcherQueue.TryEnqueue(UpdateTraySelectionState);
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only in FixedDevice mode when a non-empty selected id matches either the model's
        /// UserConfigKey or its DeviceId, ignoring case. For example, a selected id "abc" matches a
        /// DeviceId of "ABC".
        /// </summary>
        private bool IsTrayBindingDevice()
        {
            if (_device == null)
            {
                return false;
            }

            string selectedDeviceId = AppSettings.TraySelectedDeviceId;
            return AppSettings.TrayDisplayMode == TrayDisplayMode.FixedDevice &&
                   !string.IsNullOrEmpty(selectedDeviceId) &&
                   (string.Equals(selectedDeviceId, _device.UserConfigKey, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(selectedDeviceId, _device.DeviceId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The separator and the toggle item are shown or hidden together. The text names the
        /// action a click would take, so while the widget is on top the item shows the disable
        /// text.
        /// </summary>
        private void UpdateWidgetAlwaysOnTopMenuState()
        {
            if (ToggleWidgetAlwaysOnTopMenu == null || WidgetAlwaysOnTopSeparator == null)
            {
                return;
            }

            Visibility visibility = EnableWidgetAlwaysOnTopMenu ? Visibility.Visible : Visibility.Collapsed;
            ToggleWidgetAlwaysOnTopMenu.Visibility = visibility;
            WidgetAlwaysOnTopSeparator.Visibility = visibility;
            ToggleWidgetAlwaysOnTopMenu.IsChecked = IsWidgetAlwaysOnTop;
            ToggleWidgetAlwaysOnTopMenu.Text = Localizer.Translate(
                IsWidgetAlwaysOnTop
                    ? "WidgetAlwaysOnTopDisableMenu/Text"
                    : "WidgetAlwaysOnTopEnableMenu/Text");
        }

        private void UpdateTraySelectionState()
        {
            if (TrayPinnedIcon == null)
            {
                return;
            }

            TrayPinnedIcon.Visibility = IsTrayBindingDevice() ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The visual modes are checked in a fixed order: historical overlay, then charging on a
        /// custom skin, then Cyberpunk low battery, then plain low battery, then normal. Every path
        /// ends with ApplyRingValue, so the ring value stays current whatever style is chosen.
        /// </summary>
        private void RefreshCardBatteryState(DeviceModel device, bool animateRing = false)
        {
            bool showHistoricalOverlay = false;
            // The overlay appears only when the card shares its XamlRoot with the main window's
            // content. The same model shown by a card in another window gets the normal styling
            // instead.
            if (device.IsHistoricalBattery && XamlRoot != null &&
                EasyBluetooth.App.MainWindow?.Content is FrameworkElement mainContent)
            {
                showHistoricalOverlay = mainContent.XamlRoot == XamlRoot;
            }

            if (HistoricalOverlay != null)
            {
                HistoricalOverlay.Visibility = showHistoricalOverlay ? Visibility.Visible : Visibility.Collapsed;
            }

            if (showHistoricalOverlay)
            {
                StopChargeEntryBreathing();
                ApplyLowBatteryVisualState(false);
                StopBreathing();
                ApplyNormalBatteryStyle();
                // This opacity has to be set after StopChargeEntryBreathing, because that call
                // resets the ring opacity to 1.0. In the other paths the ring stays at 1.0.
                ProgressRing.Opacity = device.CardBatteryOpacity;
                ApplyRingValue(device, animateRing);
                return;
            }

            bool isCharging = device.ChargingState == ChargingState.Charging;

            bool isCustomSkin = EasyBluetooth.Services.ThemeService.IsCustomSkin(EasyBluetooth.Services.ThemeService.CurrentSkin);

            bool isCyberpunk = EasyBluetooth.Services.ThemeService.CurrentSkin == EasyBluetooth.Services.ThemeService.ThemeSkin.Cyberpunk;

            // Charging on a skin that is not custom is not special-cased. It falls through to the
            // low-battery or normal styling.
            if (isCharging && isCustomSkin)
            {
                ApplyLowBatteryVisualState(false);
                StopBreathing();
                StartChargeEntryBreathing();
                ApplyRingValue(device, animateRing);
                return;
            }

            StopChargeEntryBreathing();

            // In this path StopBreathing is not called, and ApplyLowBatteryVisualState(true) has
            // already started the flash storyboard. The Cyberpunk storyboard and the flash
            // therefore run together.
            if (isCyberpunk && device.IsLowBattery)
            {
                ApplyLowBatteryVisualState(true);
                CyberpunkLowBatteryStoryboard.Begin();
                ApplyRingValue(device, animateRing);
                return;
            }

            ApplyLowBatteryVisualState(false);
            StopBreathing();

            if (device.IsLowBattery)
            {
                ApplyLowBatteryStyle();
                ApplyRingValue(device, animateRing);
                return;
            }

            ApplyNormalBatteryStyle();
            ApplyRingValue(device, animateRing);
        }

        /// <summary>
        /// If the charging brush resource is missing, the ring gets the normal battery brush but
        /// the overlay and the breathing still start.
        /// </summary>
        private void StartChargeEntryBreathing()
        {
            if (TryGetBrushResource("DeviceCardChargingColor", out var chargingBrush))
            {
                ProgressRing.Foreground = chargingBrush;
            }
            else
            {
                ApplyNormalBatteryStyle();
            }

            ProgressRing.Opacity = 1.0;
            ChargeEntryEffectOverlayHost.Visibility = Visibility.Visible;
            ChargeEntryEffectOverlayHost.Opacity = 1.0;
            BeginChargeEntryBreathing();
        }

        /// <summary>
        /// The flag is set only after Begin returns. If Begin throws, the next refresh tries again.
        /// </summary>
        private void BeginChargeEntryBreathing()
        {
            if (_isChargingBreathingActive)
            {
                return;
            }

            ChargeEntryBreathingStoryboard.Begin();
            _isChargingBreathingActive = true;
        }

        /// <summary>
        /// The flag is reset and the overlay hidden even when Stop throws, so the next charging
        /// refresh starts the storyboard again.
        /// </summary>
        private void StopChargeEntryBreathing()
        {
            try
            {
                ChargeEntryBreathingStoryboard.Stop();
            }
            catch
            {
            }
            _isChargingBreathingActive = false;
            RestoreIdleChargeEntryVisualState();
        }

        private void RestoreIdleChargeEntryVisualState()
        {
            ProgressRing.Opacity = 1.0;
            ChargeEntryEffectOverlayHost.Opacity = 1.0;
            ChargeEntryEffectOverlayHost.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Stops both low-battery storyboards and also sets the glow texts and the flash overlay to
        /// 0 opacity, so no glow or flash stays visible.
        /// </summary>
        private void StopBreathing()
        {
            CyberpunkLowBatteryStoryboard.Stop();
            LowBatteryFlashStoryboard.Stop();
            NameGlowText1.Opacity = 0;
            NameGlowText2.Opacity = 0;
            LowBatteryFlashOverlay.Opacity = 0;
        }

        /// <summary>
        /// A missing or non-solid resource falls back to a fixed colour built in code rather than
        /// leaving the previous brush in place.
        /// </summary>
        private void ApplyNormalBatteryStyle()
        {
            if (TryGetBrushResource("DeviceCardBackgroundColorDarker", out var ringBrush))
            {
                ProgressRing.Foreground = ringBrush;
                return;
            }

            ProgressRing.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x3D, 0x7D, 0xE4));
        }

        private void ApplyLowBatteryStyle()
        {
            if (TryGetBrushResource("DeviceCardLowBatteryColor", out var lowBrush))
            {
                ProgressRing.Foreground = lowBrush;
                return;
            }

            ProgressRing.Foreground = new SolidColorBrush(Color.FromArgb(255, 0xD1, 0x43, 0x43));
        }

        /// <summary>
        /// When animation is requested and the ring already shows the target, the value is first
        /// bumped to 0 (or to 1 when the target is 0), and the target is set in a queued callback
        /// so that a visible change happens. Example: current 60 and target 60 set 0 now and 60 on
        /// the next dispatcher pass; current 0 and target 0 set 1, then 0.
        /// </summary>
        private void ApplyRingValue(DeviceModel device, bool animate = false)
        {
            if (ProgressRing == null)
            {
                return;
            }

            int targetValue = device.CardBatteryRingValue;

            // A call made before the queued callback runs raises the version. The older callback
            // then sees a mismatch and does nothing, so the ring settles on the latest target.
            int animationVersion = _ringValueAnimationVersion + 1;
            _ringValueAnimationVersion = animationVersion;

            if (animate && ProgressRing.Value == targetValue)
            {
                ProgressRing.Value = targetValue == 0 ? 1 : 0;
                if (DispatcherQueue != null)
                {
                    DispatcherQueue.TryEnqueue(delegate
                    {
                        if (!_disposed &&
                            ProgressRing != null &&
                            animationVersion == _ringValueAnimationVersion &&
                            ProgressRing.Value != targetValue)
                        {
                            ProgressRing.Value = targetValue;
                        }
                    });
                    return;
                }
            }

            // Also reached when there is no DispatcherQueue after the bump. The target is then
            // written at once without the two-step change.
            if (ProgressRing.Value != targetValue)
            {
                ProgressRing.Value = targetValue;
            }
        }

        /// <summary>
        /// The lookup goes through Application.Current.Resources by key, and only a SolidColorBrush
        /// counts as a hit. On a miss the out value is a transparent brush, but callers use it only
        /// when true is returned.
        /// </summary>
        private static bool TryGetBrushResource(string key, out SolidColorBrush brush)
        {
            brush = new SolidColorBrush(Microsoft.UI.Colors.Transparent);

            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var resource) &&
                resource is SolidColorBrush resolvedBrush)
            {
                brush = resolvedBrush;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The resource has to be a Color value. A brush stored under the same key counts as a
        /// miss, and the fixed fallback colour is returned with false.
        /// </summary>
        private static bool TryGetColorResource(string key, out Windows.UI.Color color)
        {
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var resource) &&
                resource is Windows.UI.Color resolvedColor)
            {
                color = resolvedColor;
                return true;
            }

            color = Color.FromArgb(255, 0, 0, 0);
            return false;
        }

        /// <summary>
        /// The true branch paints the name, ring, icon border, fills, gradients and shadows with
        /// the low-battery colour and starts the flash. The false branch resets opacities to 1 and
        /// the glow blur to 20, then re-colours each part from its own resource key. A missing key
        /// leaves that part with whatever colour it last had.
        /// </summary>
        private void ApplyLowBatteryVisualState(bool isLowBattery)
        {
            if (!TryGetBrushResource("DeviceCardLowBatteryColor", out var lowBrush))
            {
                lowBrush = new SolidColorBrush(Color.FromArgb(255, 0xD1, 0x43, 0x43));
            }

            if (isLowBattery)
            {
                DeviceNameText.Foreground = lowBrush;
                ProgressRing.Foreground = lowBrush;
                IconBorder.BorderBrush = lowBrush;
                BatteryFillRect1.Fill = lowBrush;
                BatteryFillRect2.Fill = lowBrush;
                BatteryFillRect3.Fill = lowBrush;
                IconAccentRect1.Fill = lowBrush;
                IconAccentRect2.Fill = lowBrush;
                IconAccentRect3.Fill = lowBrush;
                DropGradientStopTop.Color = lowBrush.Color;
                DropGradientStopBottom.Color = lowBrush.Color;
                BatteryGlowShadow.Color = lowBrush.Color;
                BatteryFillShadow.Color = lowBrush.Color;
                IconGlowShadow.Color = lowBrush.Color;
                CardShadow.Color = lowBrush.Color;
                LowBatteryFlashStoryboard.Begin();
                return;
            }

            LowBatteryFlashStoryboard.Stop();
            LowBatteryFlashOverlay.Opacity = 0;
            BatteryFillRect1.Opacity = 1.0;
            BatteryFillRect2.Opacity = 1.0;
            BatteryFillRect3.Opacity = 1.0;
            IconAccentRect1.Opacity = 1.0;
            IconAccentRect2.Opacity = 1.0;
            IconAccentRect3.Opacity = 1.0;
            BatteryGlowShadow.BlurRadius = 20.0;

            if (TryGetBrushResource("DeviceCardForegroundBrush", out var nameBrush))
            {
                DeviceNameText.Foreground = nameBrush;
            }

            if (TryGetBrushResource("DeviceCardBackgroundColorDarker", out var accentBrush))
            {
                IconBorder.BorderBrush = accentBrush;
                BatteryFillRect3.Fill = accentBrush;
                IconAccentRect1.Fill = accentBrush;
                IconAccentRect2.Fill = accentBrush;
                IconAccentRect3.Fill = accentBrush;
                // This overrides whatever shadow colour the decoration methods set, so a skin's
                // shadow colour only survives until the next battery restyle when this key exists.
                CardShadow.Color = accentBrush.Color;
            }

            if (TryGetColorResource("DeviceCardShadowColor", out var shadowColor))
            {
                BatteryGlowShadow.Color = shadowColor;
                BatteryFillShadow.Color = shadowColor;
                IconGlowShadow.Color = shadowColor;
            }

            // DeviceCardBreathingColor is read twice: once for the first two fill rectangles and
            // once for the bottom gradient stop.
            if (TryGetColorResource("DeviceCardBreathingColor", out var fillColor))
            {
                var fillBrush = new SolidColorBrush(fillColor);
                BatteryFillRect1.Fill = fillBrush;
                BatteryFillRect2.Fill = fillBrush;
            }

            if (TryGetColorResource("DeviceCardLowGlowColor", out var gradientTopColor))
            {
                DropGradientStopTop.Color = gradientTopColor;
            }

            if (TryGetColorResource("DeviceCardBreathingColor", out var gradientBottomColor))
            {
                DropGradientStopBottom.Color = gradientBottomColor;
            }
        }

        private void ActionButton_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                ApplySurfaceState(border, isEntering: true, pressed: false);
            }
        }

        private void ActionButton_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                ApplySurfaceState(border, isEntering: false, pressed: false);
            }
        }

        private void ActionButton_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                ApplySurfaceState(border, isEntering: true, pressed: true);
            }
        }

        /// <summary>
        /// Release returns the border to the hover look and not the resting look, because the
        /// pointer is still over the element.
        /// </summary>
        private void ActionButton_PointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                ApplySurfaceState(border, isEntering: true, pressed: false);
            }
        }

        /// <summary>
        /// The scale changes only when RenderTransform is a ScaleTransform: 0.97 while pressed,
        /// 1.05 while hovered and 1.0 at rest. The hover background reuses the highlight brush's
        /// RGB with alpha 34, or 48 while pressed, and a pressed border also drops to 0.92 opacity.
        /// </summary>
        private void ApplySurfaceState(Border border, bool isEntering, bool pressed)
        {
            if (border.RenderTransform is ScaleTransform scaleTransform)
            {
                double targetScale = pressed ? 0.97 : (isEntering ? 1.05 : 1.0);
                scaleTransform.ScaleX = targetScale;
                scaleTransform.ScaleY = targetScale;
            }

            if (isEntering)
            {
                if (TryGetBrushResource("DeviceCardBackgroundColorDarker", out var highlightBrush))
                {
                    border.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(pressed ? (byte)48 : (byte)34, highlightBrush.Color.R, highlightBrush.Color.G, highlightBrush.Color.B));
                    border.BorderBrush = highlightBrush;
                }
                border.Opacity = pressed ? 0.92 : 1.0;
                return;
            }

            // The resting look comes from resources. When a key is missing, the border keeps its
            // hover background or border brush, but opacity is still reset to 1.
            if (TryGetBrushResource("DeviceCardBackgroundColor", out var baseBackground))
            {
                border.Background = baseBackground;
            }
            if (TryGetBrushResource("DeviceCardBackgroundColorLighter", out var restBorderBrush))
            {
                border.BorderBrush = restBorderBrush;
            }
            border.Opacity = 1.0;
        }

        private void RootGrid_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            VisualStateManager.GoToState(this, "DraggingStateHovering", true);
        }

        private void RootGrid_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            VisualStateManager.GoToState(this, "DraggingStateNormal", true);
        }

        /// <summary>
        /// The log line records the device name, or a placeholder when there is none, and whether
        /// any host has subscribed, before passing the drag on.
        /// </summary>
        private void RootGrid_DragStarting(UIElement? sender, DragStartingEventArgs e)
        {
            EasyBluetooth.Services.Logger.Debug($"[DeviceCardControl] 开始拖动设备: {_device?.DisplayName ?? "未知"}, 订阅布局: {DragStartingImpl != null}");
            DragStartingImpl?.Invoke(this, e);
        }

        private void MainContent_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // The tap is marked handled before the model check, so it stops routing even when no
            // model is bound.
            e.Handled = true;
            if (_device != null)
            {
                RequestOpenHistory?.Invoke(_device);
            }
        }

        private void ControlButton_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            e.Handled = true;
            if (_device != null)
            {
                RequestOpenControls?.Invoke(_device);
            }
        }

        private void SplitDevice_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                RequestSplitDevice?.Invoke(_device);
            }
        }

        private void UnsplitDevice_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                RequestUnsplitDevice?.Invoke(_device);
            }
        }

        /// <summary>
        /// Any sender that is not a ToggleMenuFlyoutItem is ignored, and nothing is raised.
        /// </summary>
        private void WidgetAlwaysOnTopMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleMenuFlyoutItem menuItem)
            {
                return;
            }

            RequestSetWidgetAlwaysOnTop?.Invoke(menuItem.IsChecked);
        }

        /// <summary>
        /// Needs EnableQuickEdit, a bound model, and a DeviceId for which
        /// DeviceIdentity.IsKnownDeviceId is false. It is re-read on each tap, so later changes to
        /// any of these take effect without a callback.
        /// </summary>
        private bool CanQuickEdit
        {
            get
            {
                if (!EnableQuickEdit) return false;
                var device = _device;
                return device != null && !DeviceIdentity.IsKnownDeviceId(device.DeviceId);
            }
        }

        /// <summary>
        /// Changes only the hand cursor. The buttons stay visible, and their taps are filtered by
        /// CanQuickEdit.
        /// </summary>
        private void UpdateQuickEditVisibility()
        {
            bool canQuickEdit = CanQuickEdit;
            RenameButton?.SetHandCursor(canQuickEdit);
            ChangeIconButton?.SetHandCursor(canQuickEdit);
        }

        private void RenameButton_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // When quick edit is not allowed, the tap is left unhandled and keeps routing to
            // parent handlers.
            if (!CanQuickEdit) return;
            e.Handled = true;
            RenameDevice();
        }

        private void ChangeIconButton_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            if (!CanQuickEdit) return;
            e.Handled = true;
            OpenIconSelector();
        }

        /// <summary>
        /// This click path relies only on RenameDevice's own null and known-id checks;
        /// EnableQuickEdit is checked only on the tap path.
        /// </summary>
        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            RenameDevice();
        }

        /// <summary>
        /// Each call opens a new rename window for the model. A failure to create or activate it is
        /// logged as a warning and not rethrown.
        /// </summary>
        private void RenameDevice()
        {
            if (_device == null || DeviceIdentity.IsKnownDeviceId(_device.DeviceId)) return;
            try
            {
                var renameWindow = new RenameDeviceWindow(_device);
                renameWindow.Activate();
            }
            catch (Exception ex)
            {
                EasyBluetooth.Services.Logger.Warning("打开快速改名窗口失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Works only when the app's main window is a MainWindow2 with a view model. Models with a
        /// known DeviceId are skipped, and the hide command gets the model itself.
        /// </summary>
        private void HideButton_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                var mainWindow = EasyBluetooth.App.MainWindow as MainWindow2;
                if (mainWindow?.ViewModel != null)
                {
                    if (DeviceIdentity.IsKnownDeviceId(_device.DeviceId)) return;
                    mainWindow.ViewModel.HideDeviceCommand.Execute(_device);
                }
            }
        }

        /// <summary>
        /// Despite its name, this chooses the icon rather than a background colour. A custom icon
        /// with a file name wins, even when preset flags are also set. Next comes a preset id
        /// looked up in PresetIconLibrary, and every other case, including an unknown preset id,
        /// shows the fallback glyph.
        /// </summary>
        private void RefreshIconBackgroundColor(DeviceModel device)
        {
            if (device == null)
            {
                IconFontVisibility = Visibility.Visible;
                ImageIconVisibility = Visibility.Collapsed;
                DeviceIconFont.Glyph = "\uE721";
                return;
            }

            DeviceIconModel? iconModel = device.IconConfig;

            if (iconModel == null)
            {
                IconFontVisibility = Visibility.Visible;
                ImageIconVisibility = Visibility.Collapsed;
                DeviceIconFont.Glyph = "\uE721";
                return;
            }

            if (iconModel.IsCustomIcon && !string.IsNullOrEmpty(iconModel.CustomIconFileName))
            {
                IconFontVisibility = Visibility.Collapsed;
                ImageIconVisibility = Visibility.Visible;
                // The visibility switches to the image before the load finishes. LoadCustomIcon
                // switches back to the glyph if the file is missing or loading fails, and the
                // glyph then shows whatever value it last had.
                _ = LoadCustomIcon(iconModel.CustomIconFileName);
                return;
            }

            if (iconModel.IsPresetIcon && !string.IsNullOrEmpty(iconModel.PresetIconId))
            {
                IconFontVisibility = Visibility.Visible;
                ImageIconVisibility = Visibility.Collapsed;
                var presetIcon = EasyBluetooth.Models.PresetIconLibrary.GetIconById(iconModel.PresetIconId);
                if (presetIcon != null)
                {
                    DeviceIconFont.Glyph = presetIcon.Glyph;
                }
                else
                {
                    DeviceIconFont.Glyph = "\uE721";
                }
                return;
            }

            IconFontVisibility = Visibility.Visible;
            ImageIconVisibility = Visibility.Collapsed;
            DeviceIconFont.Glyph = "\uE721";
        }

        /// <summary>
        /// The file name is turned into a path by StagedFiles.GetSafeDirectoryPath and checked with
        /// File.Exists before it is opened. The stream is disposed only after SetSourceAsync has
        /// completed and the bitmap has been assigned.
        /// </summary>
        private async Task LoadCustomIcon(string fileName)
        {
            try
            {
                string filePath = global::Core.StagedFiles.GetSafeDirectoryPath(fileName);

                if (System.IO.File.Exists(filePath))
                {
                    var storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(filePath);
                    var stream = await storageFile.OpenAsync(Windows.Storage.FileAccessMode.Read);
                    var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                    await bitmap.SetSourceAsync(stream);

                    CustomIconImage.Source = bitmap;
                    stream.Dispose();
                }
                else
                {
                    IconFontVisibility = Visibility.Visible;
                    ImageIconVisibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // Any failure on the way, from path resolution to decoding, is logged and puts the
                // glyph back in place of the image.
                EasyBluetooth.Services.Logger.Error($"加载自定义图标失败: {ex.Message}");
                IconFontVisibility = Visibility.Visible;
                ImageIconVisibility = Visibility.Collapsed;
            }
        }

        private void ChangeIconMenu_Click(object sender, RoutedEventArgs e)
        {
            OpenIconSelector();
        }

        /// <summary>
        /// The Closed subscription reloads the icon after the selector window closes, whether or
        /// not the model raised an IconConfig change. Creation errors are logged and not rethrown.
        /// </summary>
        private void OpenIconSelector()
        {
            if (_device == null || DeviceIdentity.IsKnownDeviceId(_device.DeviceId)) return;
            try
            {
                var iconWindow = new DeviceIconSelectorWindow(_device);
                WindowDetacher.SubscribeClosed(iconWindow, IconSelectorWindow_Closed);
                iconWindow.Activate();
            }
            catch (Exception ex)
            {
                EasyBluetooth.Services.Logger.Error("打开图标选择窗口失败: " + ex.Message);
            }
        }

        private void IconSelectorWindow_Closed(Window sender, WindowEventArgs args)
        {
            if (_device != null)
            {
                RefreshIconBackgroundColor(_device);
            }
        }

        private void VoiceSettingsMenu_Click(object sender, RoutedEventArgs e)
        {
            if (_device == null) return;
            if (DeviceIdentity.IsKnownDeviceId(_device.DeviceId)) return;
            try
            {
                // A blank or whitespace DeviceId is passed as null, while the display name is
                // always passed.
                string? deviceId = string.IsNullOrWhiteSpace(_device.DeviceId) ? null : _device.DeviceId;
                VoiceSettingsWindow.OpenOrActivate(deviceId, _device.DisplayName);
            }
            catch (Exception ex)
            {
                EasyBluetooth.Services.Logger.Warning("打开语音设置窗口失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the view model's SetTrayDeviceCommand with this model, then refreshes the menu text
        /// and the pin icon at once rather than waiting for the tray-settings event.
        /// </summary>
        private void UnpinFromTray_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                var mainWindow = EasyBluetooth.App.MainWindow as MainWindow2;
                if (mainWindow?.ViewModel != null)
                {
                    if (DeviceIdentity.IsKnownDeviceId(_device.DeviceId)) return;
                    mainWindow.ViewModel.SetTrayDeviceCommand.Execute(_device);
                    UpdateUnpinMenuText();
                    UpdateTraySelectionState();
                }
            }
        }

        private void UpdateUnpinMenuText()
        {
            if (TrayToggleMenu == null || _device == null)
            {
                return;
            }

            // While the card is the tray-bound device, the disable text is shown, otherwise the
            // enable text. It is skipped when there is no model or no menu item.
            TrayToggleMenu.Text = Localizer.Localize(IsTrayBindingDevice() ? "TrayBindingDisableMenu/Text" : "TrayBindingEnableMenu/Text");
        }
    }
}
