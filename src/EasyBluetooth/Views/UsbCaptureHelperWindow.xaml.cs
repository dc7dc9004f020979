/*
 * Hosts a USB capture helper window and, in the code shown, manages its setup, its two-pane layout
 * and its teardown. The constructor binds the packet, detail and interface lists to observable
 * collections and gets the native handle and AppWindow. It then attaches theming and the
 * minimum-size guard, restores the saved size and position, and binds later size and position
 * changes back into AppSettings. After that it localizes, hooks events, applies hotkeys and starts
 * an environment check without awaiting it. Pointer handlers let the user drag a splitter that
 * resizes the two panes within fixed minimum widths, and the Closed handler unhooks and releases
 * everything the constructor attached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Text.Json;
using DependencyPropertyChangedEventArgs = Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using WinRT.Interop;
using EasyBluetooth.Services;
using App.Controls;
using App.Taskbar;
using App.Interop;
using UsbCapture;
using Localization2;
using Microsoft.UI.Xaml.Input;

namespace EasyBluetooth.Views;

public sealed partial class UsbCaptureHelperWindow : Window
{
    private const string AdaptationPlanZhUrl = "https://adaptation.example/bluetooth/adaptation-plan/";
    private const string AdaptationPlanEnUrl = "https://community.example/EasyBluetooth-community";
    private const string VideoTutorialZhUrl = "https://tutorial.example/video/zh";
    private const string VideoTutorialEnUrl = "https://tutorial.example/video/en";
    private const string DefaultUsbPcapPath = @"C:\Program Files\USBPcap\USBPcapCmd.exe";
    private const int MaxLivePacketRows = 10000;
    private const double MinLeftPaneWidth = 420;
    private const double MinRightPaneWidth = 520;
    private const double PaneSplitterWidth = 8;
    private const int MaxPacketRowsPerUiFlush = 200;
    private const int PacketUiBacklogWarningThreshold = 1000;
    /// <summary>
    /// Captures the interface value and, when a display segment follows, its display text as a
    /// second group.
    /// </summary>
    private readonly Regex _interfaceRegex = new(@"interface\s*\{value=(.*?)\}(?:\{display=(.*?)\})?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures only the decimal digits of a value segment that comes right after the literal
    /// arg=99 segment.
    /// </summary>
    private readonly Regex _addressRegex = new(@"value\s*\{arg=99\}\{value=(\d+)\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Takes 4 to 8 hex digits after VID, skipping any run of separators or 0x prefixes, so
    /// VID_046D and VID=0x046D both yield 046D.
    /// </summary>
    private readonly Regex _vidRegex = new(@"VID(?:[_:\-&= ]|0x)*([0-9A-F]{4,8})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly Regex _pidRegex = new(@"PID(?:[_:\-&= ]|0x)*([0-9A-F]{4,8})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches only when VID comes before PID; the greedy gap runs to the last PID in the text.
    /// </summary>
    private readonly Regex _vidPidPairRegex = new(@"VID(?:[_:\-&= ]|0x)*([0-9A-F]{4,8}).*PID(?:[_:\-&= ]|0x)*([0-9A-F]{4,8})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly IntPtr _windowHandle;
    private readonly AppWindow _appWindow;
    private WindowStateManager? _windowStateManager;
    private WindowMinSizeTracker? _minSizeGuard;
    private readonly WindowThemeHost _themeHelper;
    private string? _resolvedUsbPcapPath;
    private string? _selectedInterface;
    private string? _selectedVid;
    private string? _selectedPid;
    private UsbCaptureMode _captureMode;
    private List<DeviceSnapshotItem> _snapshotA = new();
    private List<DeviceSnapshotItem> _snapshotB = new();
    private HashSet<string> _hidVidPidA = new();
    private HashSet<string> _hidVidPidB = new();
    private List<int> _selectedAddresses = new();
    private readonly ObservableCollection<UsbPcapInterfaceItem> _usbPcapInterfaces = new();
    private string _scanAHotkeyText = string.Empty;
    private string _scanBHotkeyText = string.Empty;
    private string _captureToggleHotkeyText = string.Empty;
    private readonly ObservableCollection<string> _liveEvents = new();
    private readonly ObservableCollection<UsbPacket> _visiblePackets = new();
    private readonly ObservableCollection<FilterOption> _selectedPacketDetails = new();
    private readonly List<UsbPacket> _allPackets = new();
    /// <summary>
    /// A concurrent queue, so packets can be enqueued off the UI thread without a lock.
    /// </summary>
    private readonly ConcurrentQueue<UsbPacket> _pendingPacketRows = new();
    /// <summary>
    /// Starts as accept-all, so every packet passes until a filter is set.
    /// </summary>
    private Func<UsbPacket, bool> _packetFilter = _ => true;
    private string _activePacketFilterText = string.Empty;
    private Process? _captureProcess;
    private bool _isCapturing;
    private string? _currentCapturePath;
    private DispatcherQueueTimer? _captureMonitorTimer;
    private DispatcherQueueTimer? _packetUiFlushTimer;
    private long _lastCaptureFileSize;
    private int _captureActivityCount;
    private DateTimeOffset? _lastCaptureActivityAt;
    private DateTimeOffset _lastPacketStatusUiUpdateAt = DateTimeOffset.MinValue;
    private bool _postLoadLocalized;
    private LogTailReader? _pcapReader;
    private PipeServer? _liveCaptureSession;
    private bool _useLivePipeCapture;
    private bool _useFilePollingFallback;
    private string? _lastPacketReaderError;
    private DateTimeOffset _lastPacketEventAt = DateTimeOffset.MinValue;
    private bool _isPaneSplitterDragging;
    private double _paneSplitterStartX;
    private double _paneSplitterStartLeftWidth;
    private double _paneSplitterStartRightWidth;
    private int _pendingPacketRowCount;
    private int _totalParsedPacketCount;
    private int _fileReadInProgress;
    private int _packetDisplayGeneration;
    private int _suppressPacketQueueing;

    public UsbCaptureHelperWindow()
    {
        InitializeComponent();
        PacketListView.ItemsSource = _visiblePackets;
        PacketDetailsList.ItemsSource = _selectedPacketDetails;
        FullInterfaceComboBox.ItemsSource = _usbPcapInterfaces;
        _windowHandle = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        _themeHelper = new WindowThemeHost(this, _appWindow, () => Content as FrameworkElement, ApplyThemeVisuals, AppTitleBar);
        _themeHelper.Attach();
        InitializeMinSizeGuard();
        // Runs after InitializeMinSizeGuard so that the restored size can be clamped by the guard.
        RestoreWindowState();
        // Binding after the restore means later moves and resizes are written back to AppSettings.
        _windowStateManager = WindowStateBinder.Attach(this, "UsbCaptureHelperWindow",
            w => AppSettings.UsbCaptureHelperWindowWidth = w,
            h => AppSettings.UsbCaptureHelperWindowHeight = h,
            x => AppSettings.UsbCaptureHelperWindowX = x,
            y => AppSettings.UsbCaptureHelperWindowY = y);
        Localizer.LocalizeObject(this);
        ApplyLocalizedStaticTexts();
        Activated += Window_Activated;
        SizeChanged += UsbCaptureHelperWindow_SizeChanged;
        Closed += UsbCaptureHelperWindow_Closed;
        WindowContentRegistrar.Register(this, ("root", Content));
        LoadHotkeySettings();
        ApplyConfiguredHotkeys();
        InitializeUiState();
        // Not awaited, so the window opens while the check is still running.
        _ = CheckEnvironmentAsync();
        // Localizes a second time once the dispatcher has a turn, after the synchronous setup has
        // finished.
        DispatcherQueue.TryEnqueue(() =>
        {
            Localizer.LocalizeObject(this);
            ApplyLocalizedStaticTexts();
        });
    }

    private void UsbCaptureHelperWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args)
    {
        // The guard's null-conditional makes this a no-op until the guard exists.
        _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");
    }

    private void PaneSplitter_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement splitter)
        {
            return;
        }

        _isPaneSplitterDragging = true;
        // The start point is taken relative to MainContentGrid, and later moves are measured
        // against the same grid so that deltas line up.
        _paneSplitterStartX = e.GetCurrentPoint(MainContentGrid).Position.X;
        _paneSplitterStartLeftWidth = LeftPaneColumn.ActualWidth;
        _paneSplitterStartRightWidth = RightPaneColumn.ActualWidth;
        // Captures the pointer so moves still reach the splitter when the cursor leaves its thin
        // hit area.
        splitter.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void PaneSplitter_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_isPaneSplitterDragging)
        {
            return;
        }

        var currentX = e.GetCurrentPoint(MainContentGrid).Position.X;
        var delta = currentX - _paneSplitterStartX;
        // Uses the larger of the current sum and 940, so both minimums fit even when the panes
        // were squeezed.
        var total = Math.Max(_paneSplitterStartLeftWidth + _paneSplitterStartRightWidth, MinLeftPaneWidth + MinRightPaneWidth);
        // With a left of 600, a right of 700 and a delta of -250, the left width clamps from 350
        // up to 420 and the right becomes 880; the total stays at 1300.
        var leftWidth = Math.Clamp(
            _paneSplitterStartLeftWidth + delta,
            MinLeftPaneWidth,
            total - MinRightPaneWidth);
        var rightWidth = Math.Max(total - leftWidth, MinRightPaneWidth);

        // Star widths act as proportions, so the split scales with the window instead of fixing
        // pixel sizes.
        LeftPaneColumn.Width = new GridLength(leftWidth, GridUnitType.Star);
        RightPaneColumn.Width = new GridLength(rightWidth, GridUnitType.Star);
        e.Handled = true;
    }

    private void PaneSplitter_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        EndPaneSplitterDrag(sender as FrameworkElement, e);
    }

    private void PaneSplitter_PointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        EndPaneSplitterDrag(sender as FrameworkElement, e);
    }

    /// <summary>
    /// Shared by the release and cancel handlers; the flag check makes a second call, or a release
    /// without a drag, do nothing.
    /// </summary>
    private void EndPaneSplitterDrag(FrameworkElement? splitter, PointerRoutedEventArgs e)
    {
        if (!_isPaneSplitterDragging)
        {
            return;
        }

        _isPaneSplitterDragging = false;
        splitter?.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void UsbCaptureHelperWindow_Closed(object sender, WindowEventArgs args)
    {
        // Unhooks its own handler first, together with the other handlers, so nothing fires into
        // the window while it is being torn down.
        Closed -= UsbCaptureHelperWindow_Closed;
        Activated -= Window_Activated;
        SizeChanged -= UsbCaptureHelperWindow_SizeChanged;
        StopCaptureMonitor();
        StopPacketUiFlushTimer();
        // The stop is not awaited, so the session may still be closing after the handler returns.
        _ = StopLiveCaptureSessionAsync();
        _windowStateManager?.Detach();
        _windowStateManager = null;
        _themeHelper.Dispose();
        _minSizeGuard?.Dispose();
        _minSizeGuard = null;
        // Runs last, after the window's own helpers have been released.
        WindowDetacher.Detach(this);
    }

    /// <summary>
    /// Falls back to 1320 by 792 when either saved dimension is missing, and clamps that size to
    /// the guard's minimum if a guard is present.
    /// </summary>
    private void RestoreWindowState()
    {
        var hasSize = AppSettings.UsbCaptureHelperWindowWidth.HasValue && AppSettings.UsbCaptureHelperWindowHeight.HasValue;
        var w = hasSize ? AppSettings.UsbCaptureHelperWindowWidth!.Value : 1320;
        var h = hasSize ? AppSettings.UsbCaptureHelperWindowHeight!.Value : 792;
        _minSizeGuard?.ClampToMinSize(ref w, ref h);

        try
        {
            _appWindow.Resize(new Windows.Graphics.SizeInt32(w, h));

            var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
            // Position is only restored when both coordinates were saved; otherwise the window is
            // centered.
            if (AppSettings.UsbCaptureHelperWindowX.HasValue && AppSettings.UsbCaptureHelperWindowY.HasValue)
            {
                var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                if (displayArea is not null)
                {
                    var workArea = displayArea.WorkArea;
                    var savedX = AppSettings.UsbCaptureHelperWindowX!.Value;
                    var savedY = AppSettings.UsbCaptureHelperWindowY!.Value;
                    // The saved corner must leave at least 100 pixels of the work area to its
                    // right and below it. On a work area at 0 that is 1920 wide, x is accepted
                    // from 0 up to 1819.
                    const int margin = 100;
                    if (savedX >= workArea.X && savedX < workArea.X + workArea.Width - margin &&
                        savedY >= workArea.Y && savedY < workArea.Y + workArea.Height - margin)
                    {
                        _appWindow.Move(new Windows.Graphics.PointInt32(savedX, savedY));
                        // Returns early so that a valid saved position is not overridden by
                        // centering.
                        return;
                    }
                }
            }

            CenterWindow(w, h);
        }
        catch (Exception ex)
        {
            // A failure is logged and the window keeps whatever size and position it had.
            Logger.Error($"[UsbCaptureHelperWindow] 恢复窗口状态失败: {ex.Message}", nameof(RestoreWindowState));
        }
    }
}
