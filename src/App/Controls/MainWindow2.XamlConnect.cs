/*
 * Wires the window's named XAML elements to fields and event handlers, and applies its view-model
 * bindings. Connect receives each element with its connection id, casts it with WinRT's As, stores
 * it and subscribes the window's handlers. GetBindingConnector creates a MainWindowBindings object
 * for id 1, attaches it to this window and subscribes it to Window.Activated. On activation that
 * object reads MainWindow2.ViewModel and pushes its collections, commands, texts and visibilities
 * onto its own element references through the BindingSetters helpers. The pass runs once, until
 * ResetComponents clears isBound so the next activation runs it again.
 */
using System;
using System.Collections.ObjectModel;
#pragma warning disable CA1416
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using App.Interop;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using Localization;
using Localization2;

namespace App.Controls;

public sealed partial class MainWindow2 : Window, IDisposable, IComponentConnector
{
    /// <summary>
    /// Called by the XAML loader once per named or event-bearing element, with the element's
    /// connection id; ids without a case are ignored.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2511")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void Connect(int connectionId, object target)
    {
        // Each case casts target with WinRT's As rather than a plain C# cast, so the projected
        // WinUI object is returned as the requested type.
        switch (connectionId)
        {
            case 2:
                // Plain cases only store the element so code-behind can reach it by field name; no
                // handler is attached.
                rootGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 3:
                logoImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 4:
                contentGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 5:
                overlayBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 6:
                headerGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 7:
                bodyGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 8:
                footerGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 9:
            {
                // Here the Grid is not stored in a field; only its PointerPressed handler keeps a
                // link to it.
                global::Microsoft.UI.Xaml.Controls.Grid element9 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.UIElement)element9).PointerPressed += new global::Microsoft.UI.Xaml.Input.PointerEventHandler(this.OnPointerButtonClick);
            }
            break;
            case 10:
                // The field is assigned before the handler is added, because the subscription
                // reads this.overlayGrid rather than the local target.
                overlayGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.UIElement)(this.overlayGrid)).PointerPressed += new global::Microsoft.UI.Xaml.Input.PointerEventHandler(this.SuppressPointerEvent);
                break;
            case 11:
                guideTranslate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.TranslateTransform>(target);
                break;
            case 12:
                leftBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 13:
                rightBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 14:
            {
                // Same pattern as case 9: a pointer handler without a stored field, here sharing
                // SuppressPointerEvent with overlayGrid.
                global::Microsoft.UI.Xaml.Controls.Grid element14 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.UIElement)element14).PointerPressed += new global::Microsoft.UI.Xaml.Input.PointerEventHandler(this.SuppressPointerEvent);
            }
            break;
            case 15:
                // ItemClick lives on ListViewBase, hence the cast; it fires only for clicks on
                // items, not on empty list space.
                deviceList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.ListViewBase)(this.deviceList)).ItemClick += new global::Microsoft.UI.Xaml.Controls.ItemClickEventHandler(this.OnAnnouncementClicked);
                break;
            case 17:
            {
                // The button is not kept in a field; OnRoutedButtonClick is its only hook.
                global::Microsoft.UI.Xaml.Controls.Button element17 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element17).Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(this.OnRoutedButtonClick);
            }
            break;
            case 18:
                statusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 19:
                inviteButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.inviteButton)).Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(this.OnPreviewOpenClicked);
                break;
            case 20:
                closeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.closeButton)).Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(this.OnPreviewCloseClicked);
                break;
            case 21:
                guideScale = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.ScaleTransform>(target);
                break;
            case 22:
                percentText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 50:
            {
                // One element gets four subscriptions: SizeChanged plus the pressed, moved and
                // released pointer events, so OnPointerPressed, OnPointerMoved and
                // OnPointerReleased all see the same element's pointer input.
                global::Microsoft.UI.Xaml.Controls.Grid element50 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                contentHost = element50;
                element50.SizeChanged += new global::Microsoft.UI.Xaml.SizeChangedEventHandler(this.OnContentSizeChanged);
                ((global::Microsoft.UI.Xaml.UIElement)(this.contentHost)).PointerPressed += new global::Microsoft.UI.Xaml.Input.PointerEventHandler(this.OnPointerPressed);
                ((global::Microsoft.UI.Xaml.UIElement)(this.contentHost)).PointerMoved += new global::Microsoft.UI.Xaml.Input.PointerEventHandler(this.OnPointerMoved);
                ((global::Microsoft.UI.Xaml.UIElement)(this.contentHost)).PointerReleased += new global::Microsoft.UI.Xaml.Input.PointerEventHandler(this.OnPointerReleased);
            }
            break;
            case 51:
                guideContainer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 52:
                pluginGuideBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 53:
                pluginGuideCard = global::WinRT.CastExtensions.As<global::EasyBluetooth.Views.PluginGuideCard>(target);
                break;
            case 54:
            {
                // The three drag events are wired together, so OnDragOver, OnDragLeave and OnDrop
                // all work on the same ItemsControl stored in navItems.
                global::Microsoft.UI.Xaml.Controls.ItemsControl element54 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                navItems = element54;
                ((global::Microsoft.UI.Xaml.UIElement)navItems).DragOver += new global::Microsoft.UI.Xaml.DragEventHandler(this.OnDragOver);
                ((global::Microsoft.UI.Xaml.UIElement)navItems).DragLeave += new global::Microsoft.UI.Xaml.DragEventHandler(this.OnDragLeave);
                ((global::Microsoft.UI.Xaml.UIElement)navItems).Drop += new global::Microsoft.UI.Xaml.DragEventHandler(this.OnDrop);
            }
            break;
            case 57:
                subtitleText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 58:
                guideActionButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.guideActionButton)).Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(this.OnGuideActionClick);
                break;
            case 60:
            {
                // No field is kept for the card; Loaded and Unloaded hand each instance to
                // OnDeviceItemLoaded and OnDeviceItemUnloaded as it enters or leaves the tree.
                global::App.Controls.DeviceCard element60 = global::WinRT.CastExtensions.As<global::App.Controls.DeviceCard>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)element60).Loaded += new global::Microsoft.UI.Xaml.RoutedEventHandler(this.OnDeviceItemLoaded);
                ((global::Microsoft.UI.Xaml.FrameworkElement)element60).Unloaded += new global::Microsoft.UI.Xaml.RoutedEventHandler(this.OnDeviceItemUnloaded);
            }
            break;
            case 61:
                collapseStoryboard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.Animation.Storyboard>(target);
                break;
            case 62:
                headerPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 63:
                bodyPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 64:
                footerPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 65:
                dividerRectangle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Rectangle>(target);
                break;
            case 66:
                minimizeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.minimizeButton)).Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(this.MinimizeWindow);
                break;
            case 67:
                maximizeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.maximizeButton)).Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(this.ToggleMaximize);
                break;
            case 68:
                refreshButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.refreshButton)).Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(this.ShowStatusNotice);
                break;
            case 69:
                settingsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                break;
            case 70:
                aboutButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                break;
            case 72:
                helpButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.helpButton)).Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(this.OnAsyncAction);
                break;
            case 74:
                guideInviteButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                break;
            case 77:
            {
                // This menu item shares OnGuideActionClick with guideActionButton from case 58, so
                // both take the same action.
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element77 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                showMenuItem = element77;
                element77.Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(this.OnGuideActionClick);
            }
            break;
            case 78:
                connectMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                break;
            case 79:
                disconnectMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                break;
            case 80:
                inviteIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.PathIcon>(target);
                break;
            case 81:
                closeIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.PathIcon>(target);
                break;
            case 82:
                detailsBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 83:
                expandIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.PathIcon>(target);
                break;
            case 84:
                collapseIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.PathIcon>(target);
                break;
            case 85:
                expandRotate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.RotateTransform>(target);
                break;
            case 86:
                collapseRotate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.RotateTransform>(target);
                break;
            case 87:
                versionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 88:
                sidebarGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 89:
                deviceNameText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 90:
                addressText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 91:
                statusLabelText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 92:
                clipGeometry = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.RectangleGeometry>(target);
                break;
            case 93:
                shadowClipGeometry = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.RectangleGeometry>(target);
                break;
            case 94:
                iconPath = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Path>(target);
                break;
        }
        // Set after every call, whatever the id, including ids that matched no case.
        this.contentLoaded = true;
    }

    /// <summary>
    /// Returns a binding connector only for id 1, the window itself; every other id gives null.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2511")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        // Stays null unless a case below replaces it.
        global::Microsoft.UI.Xaml.Markup.IComponentConnector result = null;
        switch (connectionId)
        {
            case 1:
            {
                // A direct cast is used here, so a target that is not a Window throws
                // InvalidCastException instead of going through As.
                global::Microsoft.UI.Xaml.Window element1 = (global::Microsoft.UI.Xaml.Window)target;
                // A new bindings object is built on each call for id 1; whichever one is created
                // last is stored in componentBindings.
                MainWindowBindings element1Bindings = new MainWindowBindings();
                result = element1Bindings;
                // Attaching first gives the bindings object its window before any Activated event
                // can reach it; this call also clears anything its tracker held.
                element1Bindings.TryAttachWindow((object)this);
                // Keeping the object in a field gives code-behind a handle to it after loading.
                this.componentBindings = element1Bindings;
                // Activated is what starts the first binding pass: OnWindowActivated calls
                // InitializeComponent, which binds only while isBound is false.
                element1.Activated += new global::Windows.Foundation.TypedEventHandler<object, global::Microsoft.UI.Xaml.WindowActivatedEventArgs>(element1Bindings.OnWindowActivated);
            }
            break;
        }
        // null for every id except 1.
        return result;
    }

    /// <summary>
    /// Static helpers used by the update methods to write one property each onto a target element.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2511")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    private static class BindingSetters
    {
        /// <summary>
        /// The same fallback pattern is repeated in each helper below that takes a method string: a
        /// null value is replaced by converting the method string with
        /// XamlBindingHelper.ConvertValue. In every call shown, method is null, so a null value is
        /// written as null.
        /// </summary>
        public static void SetDataContext
            (global::Microsoft.UI.Xaml.FrameworkElement obj, global::System.Object value, global::System.String method)
        {
            if (value == null && method != null)
            {
                value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), method);
            }
            // Setting DataContext here changes what relative bindings in the element's subtree
            // resolve against.
            obj.DataContext = value;
        }

        /// <summary>
        /// Assigning null clears the items shown by the control.
        /// </summary>
        public static void SetItemsSource
            (global::Microsoft.UI.Xaml.Controls.ItemsControl obj, global::System.Object value, global::System.String method)
        {
            if (value == null && method != null)
            {
                value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), method);
            }
            obj.ItemsSource = value;
        }

        /// <summary>
        /// Visibility is a value type and cannot be null, so this helper has neither a fallback nor
        /// a method parameter.
        /// </summary>
        public static void SetVisibility
            (global::Microsoft.UI.Xaml.UIElement obj, global::Microsoft.UI.Xaml.Visibility value)
        {
            obj.Visibility = value;
        }

        /// <summary>
        /// Writes the button's Command; a null command leaves the button with no command attached.
        /// </summary>
        public static void SetButtonCommand
            (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase obj, global::System.Windows.Input.ICommand value, global::System.String method)
        {
            if (value == null && method != null)
            {
                // ConvertValue returns object, so its result is cast to ICommand before
                // assignment.
                value = (global::System.Windows.Input.ICommand)global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Windows.Input.ICommand), method);
            }
            obj.Command = value;
        }

        /// <summary>
        /// Sets Content; with a string value the button shows that text.
        /// </summary>
        public static void SetContent
            (global::Microsoft.UI.Xaml.Controls.ContentControl obj, global::System.Object value, global::System.String method)
        {
            if (value == null && method != null)
            {
                value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), method);
            }
            obj.Content = value;
        }

        /// <summary>
        /// Unlike the other helpers, the tooltip is an attached property, so the target can be any
        /// DependencyObject.
        /// </summary>
        public static void SetToolTip
            (global::Microsoft.UI.Xaml.DependencyObject obj, global::System.Object value, global::System.String method)
        {
            if (value == null && method != null)
            {
                value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), method);
            }
            // ToolTipService stores the tooltip on obj; passing null removes it.
            global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(obj, value);
        }

        /// <summary>
        /// Same as SetButtonCommand, but for menu items, since MenuFlyoutItem has its own Command
        /// property and is not a ButtonBase.
        /// </summary>
        public static void SetMenuItemCommand
            (global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj, global::System.Windows.Input.ICommand value, global::System.String method)
        {
            if (value == null && method != null)
            {
                value = (global::System.Windows.Input.ICommand)global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Windows.Input.ICommand), method);
            }
            obj.Command = value;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2511")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IComponentConnector")]
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::App.Controls.ComponentConnectorDetails))]
    private partial class MainWindowBindings :
        Microsoft.UI.Xaml.Markup.IComponentConnector,
        IComponentStates
    {
        /// <summary>
        /// The owning window; set only by TryAttachWindow and read by ClearComponents. A null
        /// argument to TryAttachWindow leaves the previous value in place.
        /// </summary>
        private global::App.Controls.MainWindow2 window;
        /// <summary>
        /// True after a full binding pass; InitializeComponent tests it so that repeated
        /// activations do not rebind.
        /// </summary>
        private bool isBound;
        /// <summary>
        /// Equal to int.MinValue (0x80000000), which is exactly the phase ClearComponents passes,
        /// so it selects every update gated on it.
        /// </summary>
        private const int SignBitFlag = -2147483648;
        /// <summary>
        /// The mask's second bit. Updates gated on SignBitFlag|SecondBitFlag|1 also run for this
        /// bit; command and DataContext updates, gated on SignBitFlag|1, do not.
        /// </summary>
        private const int SecondBitFlag = 0x40000000;
        /// <summary>
        /// The element fields below are this object's own references, filled by its Connect with
        /// the window's connection ids; the setters write only to these, not to the window's
        /// fields.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Grid rootGrid;
        private global::Microsoft.UI.Xaml.Controls.ListView announcementList;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl deviceList;
        private global::Microsoft.UI.Xaml.Controls.TextBlock emptyStateText;
        private global::Microsoft.UI.Xaml.Controls.StackPanel emptyStatePanel;
        private global::Microsoft.UI.Xaml.Controls.Button upgradeMembershipButton;
        private global::Microsoft.UI.Xaml.Controls.Button refreshDevicesButton;
        private global::Microsoft.UI.Xaml.Controls.Button refreshBatteryButton;
        private global::Microsoft.UI.Xaml.Controls.Button openSettingsButton;
        private global::Microsoft.UI.Xaml.Controls.Button openAnnouncementsButton;
        private global::Microsoft.UI.Xaml.Controls.Button aboutButton;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem tutorialMenuItem;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem supportedDevicesMenuItem;
        /// <summary>
        /// Holds the view model and collections most recently handed over by the update methods.
        /// </summary>
        private BindingTracker bindingTracker;

        /// <summary>
        /// The tracker is created once per bindings object and keeps only a weak link back to it.
        /// </summary>
        public MainWindowBindings()
        {
            bindingTracker = new BindingTracker(this);
        }

        /// <summary>
        /// Stores only the elements whose properties this object sets; every other id falls to the
        /// default case.
        /// </summary>
        public void Connect(int num, object value)
        {
            switch (num)
            {
                case 2:
                    rootGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(value);
                    break;

                case 15:
                    announcementList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(value);
                    break;

                case 54:
                    deviceList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(value);
                    break;

                case 55:
                    emptyStateText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(value);
                    break;

                case 56:
                    emptyStatePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(value);
                    break;

                case 69:
                    upgradeMembershipButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(value);
                    break;

                case 70:
                    refreshDevicesButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(value);
                    break;

                case 71:
                    refreshBatteryButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(value);
                    break;

                case 73:
                    openSettingsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(value);
                    break;

                case 75:
                    openAnnouncementsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(value);
                    break;

                case 76:
                    aboutButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(value);
                    break;

                case 78:
                    tutorialMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(value);
                    break;

                case 79:
                    supportedDevicesMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(value);
                    break;

                // Ids that carry no binding are ignored.
                default:
                    break;
            }
        }

        /// <summary>
        /// This object has no nested binding scopes, so it never supplies a child connector.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2511")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int num, object value)
        {
            // Always null, whatever the id.
            return null;
        }

        /// <summary>
        /// Binds only while isBound is false; once ClearComponents has run, further calls do
        /// nothing until ResetComponents clears the flag.
        /// </summary>
        public void InitializeComponent()
        {
            if (!isBound)
            {
                ClearComponents();
            }
        }

        /// <summary>
        /// Runs the full binding pass. The phase int.MinValue has the sign bit set, so every mask
        /// check below is nonzero and every property is written.
        /// </summary>
        public void ClearComponents()
        {
            // If window is null, UpdateWindow does nothing, yet isBound is still set on the next
            // line, so later activations skip the pass.
            UpdateWindow(window, int.MinValue);
            isBound = true;
        }

        /// <summary>
        /// Releases the tracked view model and collections through the tracker and clears isBound,
        /// so the next Activated event or OnElementLoaded call rebinds from scratch.
        /// </summary>
        public void ResetComponents()
        {
            bindingTracker.ClearReferences();
            isBound = false;
        }

        /// <summary>
        /// No component id is accepted here; every call throws ArgumentException with a message
        /// taken from StringTable.
        /// </summary>
        public void ConnectComponent(int num)
        {
            throw new global::System.ArgumentException(StringTable.GetCachedString12423());
        }

        /// <summary>
        /// Clears the tracker before checking obj, so even a null argument drops the tracked
        /// references.
        /// </summary>
        public bool TryAttachWindow(object obj)
        {
            // Clearing first keeps a tracker from the earlier window from staying linked to its
            // view model.
            bindingTracker.ClearReferences();
            if (obj != null)
            {
                window = global::WinRT.CastExtensions.As<global::App.Controls.MainWindow2>(obj);
                return true;
            }
            // On null, false is returned and the window field keeps whatever it held before.
            return false;
        }

        /// <summary>
        /// Each activation of the window reaches InitializeComponent, but only the first after
        /// attach or reset actually binds.
        /// </summary>
        public void OnWindowActivated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Same entry as OnWindowActivated, with signature matching a FrameworkElement Loaded-style
        /// handler.
        /// </summary>
        public void OnElementLoaded(global::Microsoft.UI.Xaml.FrameworkElement sender, object args)
        {
            InitializeComponent();
        }

        /// <summary>
        /// The top of the update chain: reads ViewModel from the window and passes the same phase
        /// down.
        /// </summary>
        private void UpdateWindow(global::App.Controls.MainWindow2 obj, int phase)
        {
            if (obj is not null)
            {
                // Worked example: phase 0x80000000 and mask 0xC0000001 give 0x80000000, which is
                // nonzero, so the view model is processed. A phase of 0 would skip everything.
                if ((phase & (SignBitFlag | SecondBitFlag | 1)) != 0)
                {
                    UpdateViewModel(obj.ViewModel, phase);
                }
            }
        }

        /// <summary>
        /// Reads each view-model property once and routes it to the matching update method. Each
        /// group is gated by its own mask, so one phase value decides which groups run.
        /// </summary>
        private void UpdateViewModel(global::EasyBluetooth.ViewModels.MainWindowViewModel obj, int phase)
        {
            // The tracker gets the view model before the null check, so a null view model also
            // replaces what the tracker held.
            bindingTracker.SetViewModel(obj);
            if (obj is not null)
            {
                if ((phase & (SignBitFlag | SecondBitFlag | 1)) != 0)
                {
                    // Both collections go through overloads of UpdateAnnouncements: the first
                    // overload feeds announcementList and the second feeds deviceList.
                    UpdateAnnouncements(obj.Announcements, phase);
                    UpdateAnnouncements(obj.Devices, phase);
                    UpdateEmptyState(obj.EmptyStateVisibility, phase);
                }
                // Commands use the narrower mask SignBitFlag|1. For example, phase 0x40000000 &
                // 0x80000001 is 0, so commands are skipped while text and visibility still update.
                if ((phase & (SignBitFlag | 1)) != 0)
                {
                    UpdateUpgradeCommand(obj.OpenUpgradeMembershipCommand, phase);
                }
                if ((phase & (SignBitFlag | SecondBitFlag | 1)) != 0)
                {
                    UpdateUpgradeText(obj.UpgradeMembershipText, phase);
                    UpdateUpgradeVisibility(obj.UpgradeMembershipVisibility, phase);
                }
                if ((phase & (SignBitFlag | 1)) != 0)
                {
                    UpdateRefreshDevicesCommand(obj.RefreshDevicesCommand, phase);
                    UpdateRefreshBatteryCommand(obj.RefreshBatteryCommand, phase);
                    UpdateOpenSettingsCommand(obj.OpenSettingsCommand, phase);
                    UpdateOpenAnnouncementsCommand(obj.OpenAnnouncementsCommand, phase);
                    UpdateOpenAboutCommand(obj.OpenAboutOrUpdatesCommand, phase);
                }
                if ((phase & (SignBitFlag | SecondBitFlag | 1)) != 0)
                {
                    UpdateAboutToolTip(obj.AboutUpdateToolTip, phase);
                }
                if ((phase & (SignBitFlag | 1)) != 0)
                {
                    UpdateTutorialCommand(obj.OpenTutorialCommand, phase);
                    UpdateSupportedDevicesCommand(obj.OpenSupportedDevicesCommand, phase);
                }
            }
            // This block sits outside the null check, so with a null view model rootGrid's
            // DataContext is set to null, clearing it.
            if ((phase & (SignBitFlag | 1)) != 0)
            {
                BindingSetters.SetDataContext(rootGrid, obj, null);
            }
        }
        /// <summary>
        /// Hands the collection to the tracker, then makes it the ListView's ItemsSource; null
        /// clears the list.
        /// </summary>
        private void UpdateAnnouncements(global::System.Collections.ObjectModel.ObservableCollection<global::EasyBluetooth.ViewModels.AnnouncementItemViewModel> obj, int phase)
        {
            bindingTracker.SetAnnouncements(obj);
            if ((phase & (SignBitFlag | SecondBitFlag | 1)) != 0)
            {
                BindingSetters.SetItemsSource(announcementList, obj, null);
            }
        }
        /// <summary>
        /// The overload for DeviceModel collections; same steps as above, but the target is the
        /// ItemsControl field deviceList.
        /// </summary>
        private void UpdateAnnouncements(global::System.Collections.ObjectModel.ObservableCollection<global::EasyBluetooth.Models.DeviceModel> obj, int phase)
        {
            bindingTracker.SetAnnouncements(obj);
            if ((phase & (SignBitFlag | SecondBitFlag | 1)) != 0)
            {
                BindingSetters.SetItemsSource(deviceList, obj, null);
            }
        }
        /// <summary>
        /// One Visibility value drives both the empty-state text and its panel, so they always show
        /// or hide together.
        /// </summary>
        private void UpdateEmptyState(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (SignBitFlag | SecondBitFlag | 1)) != 0)
            {
                BindingSetters.SetVisibility(emptyStateText, obj);
                BindingSetters.SetVisibility(emptyStatePanel, obj);
            }
        }
        /// <summary>
        /// IRelayCommand is an ICommand, so it goes straight into SetButtonCommand; a null command
        /// removes the button's command.
        /// </summary>
        private void UpdateUpgradeCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
        {
            if ((phase & (SignBitFlag | 1)) != 0)
            {
                BindingSetters.SetButtonCommand(upgradeMembershipButton, obj, null);
            }
        }
        /// <summary>
        /// The string becomes the button's Content. The visibility update that follows uses the
        /// same button, so the text, visibility and command set here all meet on
        /// upgradeMembershipButton.
        /// </summary>
        private void UpdateUpgradeText(global::System.String obj, int phase)
        {
            if ((phase & (SignBitFlag | SecondBitFlag | 1)) != 0)
            {
                BindingSetters.SetContent(upgradeMembershipButton, obj, null);
            }
        }
        private void UpdateUpgradeVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (SignBitFlag | SecondBitFlag | 1)) != 0)
            {
                BindingSetters.SetVisibility(upgradeMembershipButton, obj);
            }
        }
        /// <summary>
        /// The refresh, battery and settings commands are IAsyncRelayCommand, which is also an
        /// ICommand, so they use the same setter as the synchronous ones.
        /// </summary>
        private void UpdateRefreshDevicesCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
        {
            if ((phase & (SignBitFlag | 1)) != 0)
            {
                BindingSetters.SetButtonCommand(refreshDevicesButton, obj, null);
            }
        }
        private void UpdateRefreshBatteryCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
        {
            if ((phase & (SignBitFlag | 1)) != 0)
            {
                BindingSetters.SetButtonCommand(refreshBatteryButton, obj, null);
            }
        }
        private void UpdateOpenSettingsCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
        {
            if ((phase & (SignBitFlag | 1)) != 0)
            {
                BindingSetters.SetButtonCommand(openSettingsButton, obj, null);
            }
        }
        private void UpdateOpenAnnouncementsCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
        {
            if ((phase & (SignBitFlag | 1)) != 0)
            {
                BindingSetters.SetButtonCommand(openAnnouncementsButton, obj, null);
            }
        }
        private void UpdateOpenAboutCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
        {
            if ((phase & (SignBitFlag | 1)) != 0)
            {
                BindingSetters.SetButtonCommand(aboutButton, obj, null);
            }
        }
        /// <summary>
        /// Writes the tooltip onto aboutButton, the same button whose command
        /// UpdateOpenAboutCommand sets.
        /// </summary>
        private void UpdateAboutToolTip(global::System.String obj, int phase)
        {
            if ((phase & (SignBitFlag | SecondBitFlag | 1)) != 0)
            {
                BindingSetters.SetToolTip(aboutButton, obj, null);
            }
        }
        /// <summary>
        /// The two menu-item commands go through SetMenuItemCommand, because MenuFlyoutItem is not
        /// a ButtonBase.
        /// </summary>
        private void UpdateTutorialCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
        {
            if ((phase & (SignBitFlag | 1)) != 0)
            {
                BindingSetters.SetMenuItemCommand(tutorialMenuItem, obj, null);
            }
        }
        private void UpdateSupportedDevicesCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
        {
            if ((phase & (SignBitFlag | 1)) != 0)
            {
                BindingSetters.SetMenuItemCommand(supportedDevicesMenuItem, obj, null);
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2511")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private partial class BindingTracker
        {
            /// <summary>
            /// The owner is held weakly, so the tracker does not keep its MainWindowBindings alive.
            /// The three fields below hold what the update methods last passed in.
            /// </summary>
            private global::System.WeakReference<MainWindowBindings> ownerReference;
            private global::EasyBluetooth.ViewModels.MainWindowViewModel viewModel;
            private global::System.Collections.ObjectModel.ObservableCollection<global::EasyBluetooth.ViewModels.AnnouncementItemViewModel> announcements;
            private global::System.Collections.ObjectModel.ObservableCollection<global::EasyBluetooth.Models.DeviceModel> devices;

            /// <summary>
            /// Called once from the MainWindowBindings constructor, which passes itself.
            /// </summary>
            public BindingTracker(MainWindowBindings obj)
            {
                ownerReference = new global::System.WeakReference<MainWindowBindings>(obj);
            }

            /// <summary>
            /// Returns the owner, or null if it has been collected or the reference was already
            /// dropped.
            /// </summary>
            public MainWindowBindings GetOwner()
            {
                MainWindowBindings target = null;
                // A null reference means an earlier call already found the owner gone, so it is
                // not looked up again.
                if (ownerReference != null)
                {
                    ownerReference.TryGetTarget(out target);
                    // If the owner was collected, the weak reference is dropped and the tracked
                    // objects are released, so the next call returns null at once.
                    if (target is null)
                    {
                        ownerReference = null;
                        ClearReferences();
                    }
                }
                return target;
            }

            /// <summary>
            /// Passes null through the same setters that UpdateViewModel and both
            /// UpdateAnnouncements overloads use. The casts choose the overload for each of the two
            /// collection types.
            /// </summary>
            public void ClearReferences()
            {
                SetViewModel((global::EasyBluetooth.ViewModels.MainWindowViewModel)null);
                SetAnnouncements((global::System.Collections.ObjectModel.ObservableCollection<global::EasyBluetooth.ViewModels.AnnouncementItemViewModel>)null);
                SetAnnouncements((global::System.Collections.ObjectModel.ObservableCollection<global::EasyBluetooth.Models.DeviceModel>)null);
            }
        }
    }
}
