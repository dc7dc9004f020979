/*
 * Shows a strip of device chips inside the taskbar, plus three top-level popups: a hover tooltip,
 * a pop-out list of devices that did not fit, and a one-item settings popup. Callers drive it
 * through TryRender, which measures the taskbar, picks a slot, creates or reuses the windows,
 * draws the visible chips into a bitmap and then starts a polling timer. From then on, OnTimer and
 * the static window procedure handle dragging, hover, paging and popup dismissal, using the stored
 * bounds, chip pitch, padding and visible count for every hit test. Device images load on a
 * background task and come back through the dispatcher, where they raise a content version so the
 * next render redraws. Hide keeps the windows, while DestroyWindows and Dispose release them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using App.Controls;
using Core;
using EasyBluetooth.Services;
using Localization;
using Localization2;
using Microsoft.UI.Dispatching;

namespace App.Taskbar;

/// <summary>
/// Layered native windows parented to the taskbar that show one chip per device with its
/// battery level. Extra devices go into a pop-out list; the strip can be dragged along the
/// taskbar, and a right click opens a small "open settings" popup.
/// </summary>
internal sealed class DeviceTrayOverlay : IDisposable
{
    /// <summary>
    /// Process-wide flag: the window class is registered once, by the first CreateOverlayWindow
    /// call, and set only after RegisterClassW succeeds.
    /// </summary>
    private static bool s_classRegistered;
    private const string ClassName = "EasyBluetooth.MultiDeviceDisplay";
    /// <summary>
    /// Kept in a static field so the delegate passed to native code stays reachable for as long as
    /// any window of the class can receive messages.
    /// </summary>
    private static readonly NativeMethods.WndProc s_wndProc = StaticWindowProc;
    /// <summary>
    /// Maps every window handle an instance creates (four per instance) to that instance, so the
    /// single static window procedure can route messages; filled in CreateOverlayWindow and emptied
    /// in DestroyWindows.
    /// </summary>
    private static readonly Dictionary<nint, DeviceTrayOverlay> s_instancesByHandle = new();

    /// <summary>
    /// Shared by measuring and drawing, so the settings popup is sized to exactly the text it
    /// shows.
    /// </summary>
    private const float SettingsFontSize = 14f;

    private const uint WsPopup = 0x80000000;
    private const uint WsChild = 0x40000000;
    // WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TOOLWINDOW
    private const uint ExStyleOverlay = 0x08080080;
    // The same plus WS_EX_TOPMOST, for the popups.
    private const uint ExStylePopup = 0x08080088;
    /// <summary>
    /// Used only when the strip moves without a redraw, changing position while keeping size,
    /// z-order and activation.
    /// </summary>
    private const uint SwpNoSizeNoZOrderNoActivate = 0x0015;
    private const int SwHide = 0;
    private const int SwShowNoActivate = 4;
    /// <summary>
    /// The timer lives only on the main strip window and fires every TimerInterval milliseconds to
    /// poll drag, hover and popup dismissal.
    /// </summary>
    private const nuint TimerId = 1;
    private const uint TimerInterval = 100;
    /// <summary>
    /// System metric for the horizontal distance the pointer must travel before a press counts as a
    /// drag; queried per DPI in BeginDrag.
    /// </summary>
    private const int SmCxDrag = 68;
    private const int VkLButton = 0x01;
    private const int VkRButton = 0x02;
    private const int VkEscape = 0x1B;
    private const uint MonitorDefaultToNearest = 2;
    private const int IdcArrow = 32512;

    private const uint WmCancelMode = 0x001F;
    private const uint WmMouseActivate = 0x0021;
    private const uint WmContextMenu = 0x007B;
    private const uint WmDisplayChange = 0x007E;
    private const uint WmTimer = 0x0113;
    private const uint WmMouseMove = 0x0200;
    private const uint WmLButtonDown = 0x0201;
    private const uint WmLButtonUp = 0x0202;
    private const uint WmRButtonUp = 0x0205;
    private const uint WmMouseWheel = 0x020A;
    private const uint WmCaptureChanged = 0x0215;
    private const uint WmPowerBroadcast = 0x0218;
    private const uint WmDpiChanged = 0x02E0;
    /// <summary>
    /// Power-broadcast codes that signal a resume, either user-triggered or automatic; both lead to
    /// the resumed callback.
    /// </summary>
    private const long PbtApmResumeSuspend = 7;
    private const long PbtApmResumeAutomatic = 18;
    /// <summary>
    /// Returned for mouse activation so clicking any overlay window never takes focus from the
    /// foreground app.
    /// </summary>
    private const int MaNoActivate = 3;

    /// <summary>
    /// Every callback raised from a background image load or from a window message is posted
    /// through this queue rather than run inline.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    private readonly Action _refresh;
    /// <summary>
    /// Falls back to the refresh callback when no separate resume handler is given.
    /// </summary>
    private readonly Action _resumed;
    private readonly Action _openSettings;
    private readonly Action _batteryDisplayChanged;

    // Scaled device images keyed by path: (last write ticks, bitmap). A failed load caches null.
    private readonly Dictionary<string, (long Ticks, Bitmap Image)> _imageCache = new();
    /// <summary>
    /// Paths with a load task still running, so repeated renders during a load start no second task
    /// for the same file.
    /// </summary>
    private readonly HashSet<string> _imageInFlight = new();
    /// <summary>
    /// Bumped by ClearImageCache; a load that finishes with an older generation throws its bitmap
    /// away instead of caching it.
    /// </summary>
    private int _imageCacheGeneration;
    /// <summary>
    /// Raised whenever cached images change; TryRenderCore compares it with
    /// _renderedContentVersion, which starts at -1 so the first render always counts as changed.
    /// </summary>
    private int _contentVersion;
    private int _renderedContentVersion = -1;
    /// <summary>
    /// Index of the chip under the cursor, or -1 for none; a change restarts the tooltip delay.
    /// </summary>
    private int _hoverIndex = -1;
    private IReadOnlyList<TileSprite> _entries = Array.Empty<TileSprite>();

    /// <summary>
    /// Counts only real bitmap redraws, not moves, and is written to the layout diagnostics.
    /// </summary>
    internal long RenderCount { get; private set; }
    internal bool Visible { get; private set; }
    internal bool IsDisplayingBattery { get; private set; }

    /// <summary>
    /// False until a bitmap has reached the window, and reset on failure or destruction, forcing
    /// the next TryRender to redraw.
    /// </summary>
    private bool _rendered;
    private TaskbarState _taskbar;
    private bool _dragActive;
    /// <summary>
    /// Becomes true once the pointer has moved at least _dragThreshold pixels; before that a
    /// release is treated as a click.
    /// </summary>
    private bool _dragReady;
    private int _dragStartMouseX;
    /// <summary>
    /// The drag tracks the right edge because the strip is placed by the right edge of its slot.
    /// </summary>
    private int _dragStartWindowRight;
    private int _dragThreshold;
    /// <summary>
    /// The caller's original sizes, kept so UpdateDrag can re-render with the same arguments while
    /// dragging.
    /// </summary>
    private int _requestedIconSize;
    private int _requestedBatterySize;
    /// <summary>
    /// Position ratio during a live drag; it overrides the saved setting until CancelDrag clears
    /// it.
    /// </summary>
    private double? _dragPosition;
    private string _renderedConfigurationKey;
    private nint _windowHandle;
    private nint _tooltipHandle;
    private nint _expansionHandle;
    private nint _settingsHandle;
    private nint _taskbarHandle;
    /// <summary>
    /// Zeroed on display or DPI change, so the comparison in TryRenderCore fails and the windows
    /// are rebuilt.
    /// </summary>
    private uint _dpi;
    private float _dpiScale;
    private bool _isDarkMode;
    private bool _disposed;
    private bool _expanded;
    private bool _wasLeftDown;
    /// <summary>
    /// Button states from the previous tick, used to detect a fresh press rather than a held
    /// button.
    /// </summary>
    private bool _wasRightDown;
    private int _iconSize;
    private int _batterySize;
    private int _rowHeight;
    private int _chipPitch;
    private int _padding;
    private int _visibleCount;
    private int _expansionScroll;
    private int _expansionVisibleCount;
    private long _hoverStartedAt;
    /// <summary>
    /// Non-null only while the tooltip is shown, so OnTimer does not rebuild it on every tick.
    /// </summary>
    private string _tooltipText;
    /// <summary>
    /// The foreground window when the pop-out opened; if the foreground changes, OnTimer closes the
    /// pop-out, and _settingsForeground does the same for the settings popup.
    /// </summary>
    private nint _expansionForeground;
    private nint _settingsForeground;
    private bool _settingsVisible;
    private bool _settingsHover;
    /// <summary>
    /// These three rectangles are in screen coordinates and serve as hit-test areas for the timer
    /// and the click handlers.
    /// </summary>
    private Rectangle _settingsBounds;
    private Rectangle _renderedBounds;
    private Rectangle _expansionBounds;
    private TrayIconRenderer _iconRenderer;

    internal DeviceTrayOverlay(DispatcherQueue dispatcher, Action refresh, Action resumed = null, Action openSettings = null, Action batteryDisplayChanged = null)
    {
        _dispatcher = dispatcher;
        _refresh = refresh;
        _resumed = resumed ?? refresh;
        _openSettings = openSettings;
        _batteryDisplayChanged = batteryDisplayChanged;
    }

    /// <summary>
    /// Any exception from layout, drawing or window calls is logged and the strip is hidden with
    /// _rendered cleared, so the next call starts with a full redraw.
    /// </summary>
    internal LabelKind TryRender(TaskbarState state, IReadOnlyList<TileSprite> entries, TrayIconRenderer renderer, bool dark, int iconSize, int batterySize)
    {
        try
        {
            return TryRenderCore(state, entries, renderer, dark, iconSize, batterySize);
        }
        catch (Exception ex)
        {
            Logger.Debug($"{StringTable.RenderFailedPrefix()}{ex}");
            _rendered = false;
            Hide();
            return LabelKind.Failed;
        }
    }

    /// <summary>
    /// Logs the reason with the given error code, or the thread's last Win32 error when none is
    /// given, then destroys all windows so the next render recreates them.
    /// </summary>
    private LabelKind Fail(string reason, int? error = null)
    {
        Logger.Debug($"{StringTable.FailPrefix()}{reason}{StringTable.FailErrorLabel()}{error ?? Marshal.GetLastWin32Error()}{StringTable.FailSuffix()}");
        DestroyWindows();
        return LabelKind.Failed;
    }

    private LabelKind TryRenderCore(TaskbarState state, IReadOnlyList<TileSprite> entries, TrayIconRenderer renderer, bool dark, int iconSize, int batterySize)
    {
        if (_disposed)
        {
            return LabelKind.Failed;
        }

        // A taskbar that changed handle, DPI or bounds makes the drag's start coordinates
        // meaningless, so the drag is dropped without a refresh.
        TaskbarState previous = _taskbar;
        if (previous is not null
            && !(previous.Handle == state.Handle && previous.Dpi == state.Dpi
                && previous.Bounds.Left == state.Bounds.Left && previous.Bounds.Top == state.Bounds.Top
                && previous.Bounds.Width == state.Bounds.Width && previous.Bounds.Height == state.Bounds.Height))
        {
            CancelDrag(false);
        }

        // Scale never goes below 1, so 144 DPI gives 1.5 and 96 DPI or less gives 1.
        _dpiScale = Math.Max(1f, state.Dpi / 96f);
        LayoutMetrics metrics = TaskbarLayout.CreateLayout(_dpiScale, state.Bounds.Height, iconSize, batterySize);
        bool sizingChanged = _iconSize != metrics.Icon || _batterySize != metrics.Battery || _rowHeight != metrics.Height;
        _rowHeight = metrics.Height;
        _iconSize = metrics.Icon;
        _batterySize = metrics.Battery;
        // Pitch swaps the nominal battery width for the width the renderer really uses; for
        // example, Chip 40, Battery 16 and a measured 20 give 44.
        _chipPitch = metrics.Chip - metrics.Battery + renderer.MeasureSize(metrics.Battery);
        _padding = metrics.Padding;
        // Overflow label width grows with the digits of the count: 12 entries give max(40, 24 +
        // 2*8) = 40, which becomes 60 at scale 1.5.
        int overflowWidth = (int)(Math.Max(40, 24 + entries.Count.ToString().Length * 8) * _dpiScale);

        // A drag in progress wins over the saved ratio; when both are null, no preferred position
        // is passed to the slot picker.
        double? ratio = _dragPosition ?? AppSettings.TrayMultiDevicePositionRatio;
        // The ratio maps onto the taskbar, so left 0, width 1920 and ratio 0.5 give a preferred x
        // of 960.
        double? preferredPosition = ratio.HasValue
            ? state.Bounds.Left + state.Bounds.Width * ratio.GetValueOrDefault()
            : null;
        SlotLayout slot = TaskbarLayout.PickBestSlot(entries.Count, state.Intervals, _chipPitch, overflowWidth, _padding, preferredPosition);
        SlotMetrics fit = slot.Fit;

        // Invalid geometry destroys the windows through Fail, whereas lack of room below only
        // hides them.
        if (!state.Valid)
        {
            return Fail(StringTable.InvalidGeometryReason());
        }

        // A zero-width fit means not even one chip fits; the windows are kept but hidden, and the
        // intervals are logged for diagnosis.
        if (fit.Width == 0)
        {
            LayoutDiagnostics.RecordValue(StringTable.LayoutDiagnosticsKey(),
                $"{StringTable.NoRoomCountLabel()}{entries.Count}{StringTable.PitchLabel()}{_chipPitch}{StringTable.PaddingLabel()}{_padding}{StringTable.StringAt649()}{StringTable.IntervalsLabel()}{LayoutDiagnostics.FormatIntervals(state.Intervals)}");
            Hide();
            return LabelKind.NoRoom;
        }

        // Windows are rebuilt when the taskbar handle or DPI changed, or when the strip window is
        // gone or no longer parented to the taskbar.
        if (_taskbarHandle != state.Handle || _dpi != state.Dpi || !NativeMethods.IsWindow(_windowHandle) || NativeMethods.GetParent(_windowHandle) != state.Handle)
        {
            DestroyWindows();
            _taskbarHandle = state.Handle;
            _dpi = state.Dpi;
            // Create the windows in the taskbar's DPI awareness so the child stays correctly scaled.
            nint previousContext = NativeMethods.SetThreadDpiAwarenessContext(NativeMethods.GetWindowDpiAwarenessContext(_taskbarHandle));
            try
            {
                // The strip is created as a popup and then reparented into the taskbar and
                // switched to child style; the last error is read right after SetParent, before
                // later calls overwrite it.
                _windowHandle = CreateOverlayWindow(ExStyleOverlay, WsPopup, IntPtr.Zero);
                if (_windowHandle == IntPtr.Zero)
                {
                    return Fail(StringTable.CreateWindowFailedReason());
                }
                NativeMethods.SetParent(_windowHandle, _taskbarHandle);
                int parentError = Marshal.GetLastWin32Error();
                NativeMethods.SetWindowStyle(_windowHandle, WsChild);
                // Reparenting is checked by reading the parent back, not by trusting the SetParent
                // result.
                if (NativeMethods.GetParent(_windowHandle) != _taskbarHandle)
                {
                    return Fail(StringTable.SetParentFailedReason(), parentError);
                }

                // The popups have no parent, so they can float above the taskbar and other
                // windows.
                _tooltipHandle = CreateOverlayWindow(ExStylePopup, WsPopup, IntPtr.Zero);
                _expansionHandle = CreateOverlayWindow(ExStylePopup, WsPopup, IntPtr.Zero);
                _settingsHandle = CreateOverlayWindow(ExStylePopup, WsPopup, IntPtr.Zero);
                if (_tooltipHandle == IntPtr.Zero || _expansionHandle == IntPtr.Zero || _settingsHandle == IntPtr.Zero)
                {
                    return Fail(StringTable.CreatePopupsFailedReason());
                }
            }
            finally
            {
                // The previous awareness context is restored only when the switch returned one.
                if (previousContext != IntPtr.Zero)
                {
                    NativeMethods.SetThreadDpiAwarenessContext(previousContext);
                }
            }
        }

        // The state is stored only once usable windows exist, because drag and timer code read it
        // later.
        _taskbar = state;
        _requestedIconSize = iconSize;
        _requestedBatterySize = batterySize;
        string configurationKey = renderer.ConfigurationKey;
        // Any change that affects the pixels (sizes, entries, visible count, theme, renderer
        // settings or loaded images) forces a redraw and closes the popups.
        bool contentChanged = sizingChanged
            || !_entries.SequenceEqual(entries)
            || _visibleCount != fit.VisibleCount
            || _isDarkMode != dark
            || _renderedConfigurationKey != configurationKey
            || _renderedContentVersion != _contentVersion;
        // A change of width alone also needs a new bitmap; a change of position alone only moves
        // the window.
        bool redraw = !_rendered || contentChanged || _renderedBounds.Width != fit.Width;
        _entries = entries;
        _iconRenderer = renderer;
        _isDarkMode = dark;
        _visibleCount = fit.VisibleCount;
        // The pop-out and tooltip refer to entries by index, which may no longer match the new
        // list.
        if (contentChanged)
        {
            CollapseExpansion(true);
            HideTooltip();
        }

        // The strip is right-aligned in its slot and centred vertically; a taskbar at top 1040
        // with height 48 and a row height of 32 gives y = 1048.
        int x = slot.Right - fit.Width;
        int y = state.Bounds.Top + (state.Bounds.Height - _rowHeight) / 2;
        // Syncing first makes previousBounds the window's real position, even if the taskbar moved
        // the child since the last render.
        SyncRenderedBounds();
        Rectangle previousBounds = _renderedBounds;
        bool wasVisible = Visible;
        Rectangle bounds = new(x, y, fit.Width, _rowHeight);
        // The child window is positioned in the taskbar's client coordinates, so the screen point
        // is converted.
        NativeMethods.NativePoint clientPoint = new(x, y);
        NativeMethods.ScreenToClient(_taskbarHandle, ref clientPoint);
        // The rectangle before the update is read only for the diagnostics summary.
        bool hasRectBefore = NativeMethods.GetWindowRect(_windowHandle, out NativeMethods.NativeRect rectBefore);

        if (redraw)
        {
            using Bitmap bitmap = CreateBitmap(fit.Width, _rowHeight, false);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                for (int index = 0; index < _visibleCount; index++)
                {
                    // Chips sit at padding plus index times pitch, the same formula OnTimer uses
                    // to find the hovered chip.
                    DrawEntry(graphics, entries[index], _padding + index * _chipPitch, 0, _rowHeight, false, 0);
                }
                // The overflow counter starts right after the last visible chip, the region
                // EndDrag treats as the pop-out toggle.
                if (fit.OverflowCount > 0)
                {
                    DrawText(graphics, $"{StringTable.OverflowPrefix()}{fit.OverflowCount}",
                        new Rectangle(_padding + _visibleCount * _chipPitch, 0, overflowWidth, _rowHeight), 13f, true, true);
                }
            }
            // The bitmap update also places the window at the client point, so a redraw needs no
            // separate move.
            if (!NativeMethods.UpdateLayeredBitmap(_windowHandle, bitmap, clientPoint.X, clientPoint.Y))
            {
                return Fail(StringTable.UpdateLayeredFailedReason());
            }
            _rendered = true;
            _renderedConfigurationKey = configurationKey;
            _renderedContentVersion = _contentVersion;
            LayoutDiagnostics.RecordValue(StringTable.RenderDiagnosticsKey(), $"{StringTable.RenderCountLabel()}{++RenderCount}");
        }
        else if (previousBounds != bounds
            && !NativeMethods.SetWindowPos(_windowHandle, IntPtr.Zero, clientPoint.X, clientPoint.Y, 0, 0, SwpNoSizeNoZOrderNoActivate))
        {
            return Fail(StringTable.MoveFailedReason());
        }

        _renderedBounds = bounds;
        // Repaints the taskbar area the strip just left, so no stale pixels remain at the old
        // position.
        if (wasVisible && previousBounds != bounds)
        {
            NativeMethods.RedrawRectangle(_taskbarHandle, previousBounds);
        }
        // Shown again if hidden by either flag; the timer starts only on the change from not
        // visible, because Hide is what kills it.
        if (!Visible || !NativeMethods.HasVisibleStyle(_windowHandle))
        {
            NativeMethods.ShowWindow(_windowHandle, SwShowNoActivate);
            if (!Visible)
            {
                NativeMethods.SetTimer(_windowHandle, TimerId, TimerInterval, IntPtr.Zero);
            }
        }
        Visible = true;

        // Compares the real window rectangle with the intended one, for the diagnostics only.
        bool hasRectAfter = NativeMethods.GetWindowRect(_windowHandle, out NativeMethods.NativeRect rectAfter);
        bool rectMatches = hasRectAfter && rectAfter.Left == bounds.Left && rectAfter.Top == bounds.Top
            && rectAfter.Right == bounds.Right && rectAfter.Bottom == bounds.Bottom;
        string separator = StringTable.StringAt649();
        LayoutDiagnostics.RecordValue(StringTable.LayoutDiagnosticsKey(),
            $"{StringTable.SummaryCountLabel()}{entries.Count}{StringTable.SummaryVisibleLabel()}{_visibleCount}{StringTable.SummaryOverflowLabel()}{fit.OverflowCount}{separator}"
            + $"{StringTable.SummaryIconSizeLabel()}{iconSize}{StringTable.SummaryBatterySizeLabel()}{batterySize}{StringTable.PitchLabel()}{_chipPitch}{StringTable.PaddingLabel()}{_padding}"
            + $"{StringTable.SummaryDpiLabel()}{state.Dpi}{separator}{StringTable.SummarySlotLabel()}{slot.Left}{separator}{slot.Right}"
            + $"{StringTable.SummaryBoundsLabel()}{bounds.Left}{separator}{bounds.Top}{separator}{bounds.Right}{separator}{bounds.Bottom}{StringTable.SummaryBoundsEnd()}"
            + $"{StringTable.SummaryClientPointLabel()}{clientPoint.X}{separator}{clientPoint.Y}"
            + $"{StringTable.SummaryRectBeforeLabel()}{(hasRectBefore ? LayoutDiagnostics.FormatRect(rectBefore) : StringTable.RectUnavailable())}{separator}"
            + $"{StringTable.SummaryRectAfterLabel()}{(hasRectAfter ? LayoutDiagnostics.FormatRect(rectAfter) : StringTable.RectUnavailable())}{separator}"
            + $"{StringTable.SummaryRectMatchesLabel()}{rectMatches}{separator}"
            + $"{StringTable.SummaryWindowLabel()}{LayoutDiagnostics.DescribeWindow(_windowHandle)}");
        LayoutDiagnostics.RecordValue(StringTable.VisibilityKey(), StringTable.VisibleValue());

        // An open pop-out is redrawn so it follows the strip's new position and entry list.
        if (_expanded)
        {
            RenderExpansion();
        }
        // A battery counts as displayed only if the window is visible and at least one visible
        // chip has a known level (SafeBattery of 0 or more).
        SetDisplayingBattery(NativeMethods.HasVisibleStyle(_windowHandle)
            && entries.Take(_visibleCount).Any(entry => entry.State.SafeBattery >= 0));
        return LabelKind.Shown;
    }

    /// <summary>
    /// Fires the change callback only on a real change, so repeated renders with the same result
    /// stay silent.
    /// </summary>
    private void SetDisplayingBattery(bool displaying)
    {
        if (IsDisplayingBattery == displaying)
        {
            return;
        }
        IsDisplayingBattery = displaying;
        _batteryDisplayChanged?.Invoke();
    }

    /// <summary>
    /// Registers the class the first time it is needed and throws Win32Exception if that fails
    /// (TryRender catches it); each window starts at 1x1 and gets its real size from the layered
    /// bitmap update.
    /// </summary>
    private nint CreateOverlayWindow(uint exStyle, uint style, nint parent)
    {
        if (!s_classRegistered)
        {
            NativeMethods.WindowClass windowClass = new()
            {
                WndProc = s_wndProc,
                Instance = NativeMethods.GetModuleHandleW(null),
                Cursor = NativeMethods.LoadCursorW(IntPtr.Zero, IdcArrow),
                ClassName = StringTable.WindowClassName(),
            };
            if (NativeMethods.RegisterClassW(ref windowClass) == 0)
            {
                throw new Win32Exception();
            }
            s_classRegistered = true;
        }

        nint handle = NativeMethods.CreateWindowExW(exStyle, StringTable.WindowClassName(), StringTable.WindowTitle(), style,
            0, 0, 1, 1, parent, IntPtr.Zero, NativeMethods.GetModuleHandleW(null), IntPtr.Zero);
        if (handle != IntPtr.Zero)
        {
            // The handle is mapped only after creation returns, so messages sent during
            // CreateWindowExW find no owner and get default handling.
            s_instancesByHandle[handle] = this;
        }
        return handle;
    }

    /// <summary>
    /// Uses a premultiplied 32-bit bitmap of at least 1x1; opaque fills use the theme background
    /// for popups, while the strip gets the nearly transparent fill.
    /// </summary>
    private Bitmap CreateBitmap(int width, int height, bool opaque)
    {
        Bitmap bitmap = new(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppPArgb);
        using Graphics graphics = Graphics.FromImage(bitmap);
        // A nearly transparent fill keeps the layered window hit-testable.
        graphics.Clear(opaque
            ? (_isDarkMode ? Color.FromArgb(255, 35, 35, 35) : Color.FromArgb(255, 249, 249, 249))
            : Color.FromArgb(1, 0, 0, 0));
        return bitmap;
    }

    /// <summary>
    /// Draws one row: icon, optional name, then battery. The strip calls it without a name; the
    /// pop-out list calls it with a name and a full row width.
    /// </summary>
    private void DrawEntry(Graphics graphics, TileSprite entry, int x, int y, int height, bool showName = false, int width = 0)
    {
        // Icon and battery are capped at the row height, so they never spill outside the row.
        int iconSize = Math.Min(_iconSize, height);
        int batterySize = Math.Min(_batterySize, height);
        // Without a renderer, the battery slot is as wide as it is tall.
        int batteryWidth = _iconRenderer?.MeasureSize(batterySize) ?? batterySize;
        Rectangle iconBounds = new(x, y + (height - iconSize) / 2, iconSize, iconSize);
        // Returns null while an image is loading, has failed or is absent, and the glyph is drawn
        // instead.
        Bitmap image = GetImage(entry.ImagePath);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

        if (image is not null)
        {
            // Uniform fit inside the icon square: a 256x128 image in a 32-pixel square scales by
            // 0.125 to 32x16 and is offset 8 pixels down to centre it.
            float scale = Math.Min((float)iconSize / image.Width, (float)iconSize / image.Height);
            int drawWidth = Math.Max(1, (int)(image.Width * scale));
            int drawHeight = Math.Max(1, (int)(image.Height * scale));
            Rectangle target = new(iconBounds.X + (iconSize - drawWidth) / 2, iconBounds.Y + (iconSize - drawHeight) / 2, drawWidth, drawHeight);
            using ImageAttributes attributes = new();
            // The colour matrix uses luminance weights for grey and multiplies alpha by 0.55.
            if (entry.State.Offline)
            {
                // Grayscale at reduced opacity for offline devices.
                attributes.SetColorMatrix(new ColorMatrix(new[]
                {
                    new[] { 0.299f, 0.299f, 0.299f, 0f, 0f },
                    new[] { 0.587f, 0.587f, 0.587f, 0f, 0f },
                    new[] { 0.114f, 0.114f, 0.114f, 0f, 0f },
                    new[] { 0f, 0f, 0f, 0.55f, 0f },
                    new[] { 0f, 0f, 0f, 0f, 1f },
                }));
            }
            graphics.DrawImage(image, target, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
        }
        else
        {
            using Font font = new(StringTable.GlyphFontFamily(), iconSize * 0.85f, FontStyle.Regular, GraphicsUnit.Pixel);
            using SolidBrush brush = new(entry.State.Offline ? Color.Gray : Foreground);
            using StringFormat format = new()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
            };
            using Bitmap glyph = new(iconSize, iconSize, PixelFormat.Format32bppPArgb);
            using (Graphics glyphGraphics = Graphics.FromImage(glyph))
            {
                glyphGraphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                glyphGraphics.DrawString(entry.Glyph, font, brush, new Rectangle(0, 0, iconSize, iconSize), format);
            }
            graphics.DrawImageUnscaled(glyph, iconBounds.X, GetVisualTop(glyph, y, height, iconSize));
        }

        // The gap after the icon is 2 scaled pixels in the strip and 6 in the pop-out list.
        int batteryX = x + iconSize + (int)((showName ? 6 : 2) * _dpiScale);
        if (showName)
        {
            // The name gets the width left after the icon, the battery and 22 scaled pixels; the
            // battery is then right-aligned 8 scaled pixels from the row end.
            DrawText(graphics, entry.State.Name,
                new Rectangle(batteryX, y, Math.Max(1, width - iconSize - batteryWidth - (int)(22f * _dpiScale)), height), 12f, false, false);
            batteryX = x + width - batteryWidth - (int)(8f * _dpiScale);
        }

        // A negative level shows text instead: the translated restricted label or the
        // unknown-battery text.
        if (entry.State.SafeBattery < 0)
        {
            using Bitmap label = new(batteryWidth, height, PixelFormat.Format32bppPArgb);
            using (Graphics labelGraphics = Graphics.FromImage(label))
            {
                DrawText(labelGraphics,
                    entry.State.Restricted ? Localizer.Translate(StringTable.RestrictedLabelKey()) : StringTable.UnknownBatteryText(),
                    new Rectangle(0, 0, batteryWidth, height),
                    (entry.State.Restricted ? 10 : 13) * batterySize / (24f * _dpiScale), false, true);
            }
            graphics.DrawImageUnscaled(label, batteryX, GetVisualTop(label, y, height, height));
        }
        else if (_iconRenderer != null)
        {
            using Bitmap battery = _iconRenderer.RenderIcon(entry.State.SafeBattery, batterySize);
            graphics.DrawImageUnscaled(battery, batteryX, GetVisualTop(battery, y, height, batterySize));
        }
    }

    // Centers a bitmap by its visible pixels rather than by its full height.
    private static int GetVisualTop(Bitmap bitmap, int top, int height, int drawnHeight)
    {
        int first = 0;
        int last = bitmap.Height - 1;
        while (first <= last && !RowHasInk(first))
        {
            first++;
        }
        // A fully blank bitmap falls back to centring by the drawn height.
        if (first > last)
        {
            return top + (height - drawnHeight) / 2;
        }
        while (last > first && !RowHasInk(last))
        {
            last--;
        }
        float inkCenter = (first + last + 1) * drawnHeight / (2f * bitmap.Height);
        return top + (int)Math.Round(height / 2f - inkCenter);

        bool RowHasInk(int row)
        {
            for (int column = 0; column < bitmap.Width; column++)
            {
                if (bitmap.GetPixel(column, row).A >= 24)
                {
                    return true;
                }
            }
            return false;
        }
    }

    private Color Foreground => _isDarkMode ? Color.WhiteSmoke : Color.FromArgb(30, 30, 30);

    /// <summary>
    /// The size is in unscaled units and multiplied by _dpiScale; text stays on one line, is
    /// centred vertically and ends in an ellipsis when it is too long.
    /// </summary>
    private void DrawText(Graphics graphics, string text, Rectangle bounds, float size, bool bold, bool centered = true)
    {
        using Font font = new(StringTable.TextFontFamily(), size * _dpiScale, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        using SolidBrush brush = new(Foreground);
        using StringFormat format = new()
        {
            Alignment = centered ? StringAlignment.Center : StringAlignment.Near,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
        };
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        graphics.DrawString(text, font, brush, bounds, format);
    }

    /// <summary>
    /// Returns the cached bitmap, which may be null after a failed load, or null while a load runs;
    /// on a first request it starts a background load and returns null at once, and the completion
    /// later triggers a refresh and a redraw.
    /// </summary>
    private Bitmap GetImage(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        if (_imageCache.TryGetValue(path, out (long Ticks, Bitmap Image) cached))
        {
            return cached.Image;
        }
        if (!_imageInFlight.Add(path))
        {
            return null;
        }

        // The generation is captured now, so a cache cleared during the load can be detected on
        // completion.
        int generation = _imageCacheGeneration;
        Task.Run(() =>
        {
            Bitmap bitmap = null;
            long lastWriteTicks = 0;
            try
            {
                // The file is opened with shared read, write and delete access, so other writers
                // are not blocked.
                lastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks;
                using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using Image source = Image.FromStream(stream);
                // Shrinks so the longest side is at most 256 and never enlarges: 1024x512 becomes
                // 256x128, while 100x50 stays as it is.
                double scale = Math.Min(1d, 256d / Math.Max(source.Width, source.Height));
                bitmap = new Bitmap(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)), PixelFormat.Format32bppPArgb);
                using Graphics graphics = Graphics.FromImage(bitmap);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }
            catch
            {
                bitmap?.Dispose();
                bitmap = null;
            }

            Bitmap loaded = bitmap;
            // The result is applied on the dispatcher thread that owns the cache; if posting
            // fails, the bitmap is disposed here.
            if (!_dispatcher.TryEnqueue(() =>
            {
                _imageInFlight.Remove(path);
                // A disposed overlay or a newer generation discards the result but still
                // refreshes, so a fresh render can request the image again.
                if (_disposed || generation != _imageCacheGeneration)
                {
                    loaded?.Dispose();
                    _refresh();
                    return;
                }
                // Any bitmap already stored for the path is disposed before it is replaced.
                if (_imageCache.Remove(path, out (long Ticks, Bitmap Image) replaced))
                {
                    replaced.Image?.Dispose();
                }
                _imageCache[path] = (lastWriteTicks, loaded);
                // Raising the content version makes the next TryRender redraw with the new image.
                _contentVersion++;
                _refresh();
            }))
            {
                loaded?.Dispose();
            }
        });
        return null;
    }

    /// <summary>
    /// Raising the generation makes loads already running discard their results, and raising the
    /// content version forces a redraw without the old bitmaps.
    /// </summary>
    internal void ClearImageCache()
    {
        _imageCacheGeneration++;
        _contentVersion++;
        foreach ((long Ticks, Bitmap Image) entry in _imageCache.Values)
        {
            entry.Image?.Dispose();
        }
        _imageCache.Clear();
    }

    internal bool IsShowingFor(nint taskbarHandle, uint dpi)
    {
        // Checks both the remembered state and the live window, because the taskbar or the system
        // can change the window behind the overlay's back.
        return Visible && _taskbarHandle == taskbarHandle && _dpi == dpi
            && NativeMethods.IsWindow(_windowHandle)
            && NativeMethods.GetParent(_windowHandle) == taskbarHandle
            && NativeMethods.HasVisibleStyle(_windowHandle);
    }

    /// <summary>
    /// Ends any drag with a refresh, closes the tooltip and pop-out but leaves the settings popup,
    /// then re-reads the real bounds.
    /// </summary>
    internal void Reset()
    {
        CancelDrag(true);
        HideTooltip();
        CollapseExpansion(false);
        SyncRenderedBounds();
    }

    /// <summary>
    /// If the real window rectangle differs from the recorded one, for example because the taskbar
    /// moved the child, the popups anchored to the old position are closed; the settings popup is
    /// kept.
    /// </summary>
    private void SyncRenderedBounds()
    {
        if (!Visible || !NativeMethods.GetWindowRect(_windowHandle, out NativeMethods.NativeRect rect))
        {
            return;
        }
        Rectangle bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        if (bounds != _renderedBounds)
        {
            _renderedBounds = bounds;
            HideTooltip();
            CollapseExpansion(false);
        }
    }

    /// <summary>
    /// Runs on left button down. It records the cursor and the strip's right edge and captures the
    /// mouse; nothing moves until UpdateDrag sees the threshold crossed, and a refused capture ends
    /// the drag.
    /// </summary>
    private void BeginDrag()
    {
        if (!Visible || _taskbar is null || !NativeMethods.GetCursorPos(out NativeMethods.NativePoint cursor))
        {
            return;
        }
        CancelDrag(false);
        SyncRenderedBounds();
        _dragActive = true;
        _dragStartMouseX = cursor.X;
        _dragStartWindowRight = _renderedBounds.Right;
        _dragThreshold = Math.Max(1, NativeMethods.GetSystemMetricsForDpi(SmCxDrag, _dpi));
        NativeMethods.SetCapture(_windowHandle);
        if (NativeMethods.GetCapture() != _windowHandle)
        {
            CancelDrag(false);
        }
    }

    /// <summary>
    /// Adds the pointer's horizontal offset to the starting right edge, turns that into a taskbar
    /// ratio and re-renders, so the slot picker snaps the strip into the nearest free space; a
    /// start of 1200 and a move of -150 aim at 1050.
    /// </summary>
    private void UpdateDrag()
    {
        if (!_dragActive)
        {
            return;
        }
        TaskbarState state = _taskbar;
        if (state is null || _iconRenderer == null || !NativeMethods.GetCursorPos(out NativeMethods.NativePoint cursor))
        {
            return;
        }
        // Escape ends the drag with a refresh, which puts the strip back at the saved position.
        if (NativeMethods.GetAsyncKeyState(VkEscape) < 0)
        {
            CancelDrag(true);
            return;
        }

        // The offset is computed in long and clamped back into int range, so extreme coordinates
        // cannot overflow.
        long moveDelta = (long)cursor.X - _dragStartMouseX;
        if (!_dragReady && Math.Abs(moveDelta) < _dragThreshold)
        {
            return;
        }
        // The first crossing of the threshold closes the pop-out and tooltip, because they are
        // anchored to the old position.
        if (!_dragReady)
        {
            _dragReady = true;
            CollapseExpansion(true);
            HideTooltip();
        }
        _dragPosition = TaskbarLayout.ComputeRatio(
            (int)Math.Clamp(_dragStartWindowRight + moveDelta, int.MinValue, int.MaxValue),
            state.Bounds.Left, state.Bounds.Width);
        TryRender(state, _entries, _iconRenderer, _isDarkMode, _requestedIconSize, _requestedBatterySize);
    }

    /// <summary>
    /// Runs a last update first, because it may end the drag on Escape; after a real move it saves
    /// the ratio of the rendered right edge, not of the cursor, and otherwise treats the release as
    /// a click.
    /// </summary>
    private void EndDrag()
    {
        if (!_dragActive)
        {
            return;
        }
        UpdateDrag();
        if (!_dragActive)
        {
            return;
        }

        bool moved = _dragReady;
        double? ratio = moved && _taskbar is { } state
            ? TaskbarLayout.ComputeRatio(_renderedBounds.Right, state.Bounds.Left, state.Bounds.Width)
            : null;
        // _dragPosition must be cleared before the refresh, so the re-render reads the newly saved
        // ratio.
        CancelDrag(false);
        if (moved)
        {
            AppSettings.TrayMultiDevicePositionRatio = ratio;
            _refresh();
            return;
        }

        // A click on the overflow counter toggles the pop-out list.
        if (NativeMethods.GetCursorPos(out NativeMethods.NativePoint cursor)
            && _renderedBounds.Contains(cursor.X, cursor.Y)
            && cursor.X - _renderedBounds.Left >= _padding + _visibleCount * _chipPitch)
        {
            ToggleExpansion();
        }
    }

    /// <summary>
    /// All drag state is cleared before the capture is released, so the capture-changed message
    /// that follows finds nothing left to undo; a refresh is requested only if the strip really
    /// moved and notify is set.
    /// </summary>
    private void CancelDrag(bool notify = true)
    {
        bool moved = _dragReady;
        _dragActive = false;
        _dragReady = false;
        _dragPosition = null;
        if (_windowHandle != IntPtr.Zero && NativeMethods.GetCapture() == _windowHandle)
        {
            NativeMethods.ReleaseCapture();
        }
        if (moved && notify)
        {
            _refresh();
        }
    }

    /// <summary>
    /// Polls every tick: a live drag is handled first and blocks everything else; otherwise it
    /// syncs bounds, dismisses popups on outside presses, Escape or a foreground change, updates
    /// the settings hover and manages the tooltip.
    /// </summary>
    private void OnTimer()
    {
        if (_dragActive)
        {
            if (!Visible || !NativeMethods.IsWindowVisible(_windowHandle))
            {
                CancelDrag(true);
            }
        }
        // A released button is detected by polling as well, so a drag still ends if the button-up
        // message never arrives.
        if (_dragActive)
        {
            if (NativeMethods.GetAsyncKeyState(VkEscape) < 0)
            {
                CancelDrag(true);
            }
            else if (NativeMethods.GetAsyncKeyState(VkLButton) >= 0)
            {
                EndDrag();
            }
            else
            {
                UpdateDrag();
            }
            if (_dragActive)
            {
                return;
            }
        }

        // While the strip is hidden, processing goes on only to keep an open settings popup
        // working.
        SyncRenderedBounds();
        if (!Visible || !NativeMethods.IsWindowVisible(_windowHandle))
        {
            HideTooltip();
            CollapseExpansion(false);
            if (!_settingsVisible)
            {
                return;
            }
        }

        NativeMethods.GetCursorPos(out NativeMethods.NativePoint cursor);
        bool leftDown = NativeMethods.GetAsyncKeyState(VkLButton) < 0;
        bool rightDown = NativeMethods.GetAsyncKeyState(VkRButton) < 0;
        // A press counts only on the tick it starts, so a held button does not dismiss popups
        // again and again.
        bool newPress = leftDown && !_wasLeftDown || rightDown && !_wasRightDown;
        if (_expanded)
        {
            // Presses on the strip do not collapse the pop-out here, which leaves the overflow
            // click to toggle it in EndDrag.
            if ((newPress && !_expansionBounds.Contains(cursor.X, cursor.Y) && !_renderedBounds.Contains(cursor.X, cursor.Y))
                || NativeMethods.GetAsyncKeyState(VkEscape) < 0
                || NativeMethods.GetForegroundWindow() != _expansionForeground)
            {
                CollapseExpansion(true);
            }
        }
        if (_settingsVisible)
        {
            if ((newPress && !_settingsBounds.Contains(cursor.X, cursor.Y))
                || NativeMethods.GetAsyncKeyState(VkEscape) < 0
                || NativeMethods.GetForegroundWindow() != _settingsForeground)
            {
                HideSettingsPopup();
            }
        }
        // The previous states are updated after both popups have checked the same press.
        _wasLeftDown = leftDown;
        _wasRightDown = rightDown;

        if (_settingsVisible)
        {
            bool hover = _settingsBounds.Contains(cursor.X, cursor.Y);
            if (_settingsHover != hover)
            {
                _settingsHover = hover;
                RenderSettingsPopup();
            }
        }

        // The tooltip appears only when no popup is open and the cursor is over the strip.
        if (_expanded || _settingsVisible || !_renderedBounds.Contains(cursor.X, cursor.Y))
        {
            HideTooltip();
            return;
        }

        // Hit test by pitch: padding 4, pitch 44 and a cursor 100 pixels from the left edge give
        // offset 96 and index 2; the overflow area and the left padding give -1.
        int offset = cursor.X - _renderedBounds.X - _padding;
        int index = offset < 0 ? -1 : offset / _chipPitch;
        if (index >= _visibleCount || index >= _entries.Count)
        {
            index = -1;
        }
        if (index != _hoverIndex)
        {
            HideTooltip();
            _hoverIndex = index;
            _hoverStartedAt = Environment.TickCount64;
        }
        // A chip must be hovered for 500 ms before its tooltip appears, and it is shown once per
        // hover.
        if (index >= 0 && Environment.TickCount64 - _hoverStartedAt >= 500L && _tooltipText == null)
        {
            ShowTooltip(TaskbarLayout.FormatBatteryText(_entries[index].State,
                Localizer.Translate(StringTable.BatteryLabelKey()),
                Localizer.Translate(StringTable.RestrictedLabelKey()),
                Localizer.Localize(StringTable.UnknownBatteryKey())), index);
        }
    }

    /// <summary>
    /// Takes the work area of the monitor nearest the taskbar and lets TaskbarLayout adjust it
    /// using the monitor and taskbar rectangles; without a taskbar rectangle, the raw work area is
    /// used.
    /// </summary>
    private Rectangle GetWorkArea()
    {
        NativeMethods.MonitorInfo info = new() { Size = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        NativeMethods.GetMonitorInfoW(NativeMethods.MonitorFromWindow(_taskbarHandle, MonitorDefaultToNearest), ref info);
        Rectangle workArea = Rectangle.FromLTRB(info.WorkArea.Left, info.WorkArea.Top, info.WorkArea.Right, info.WorkArea.Bottom);
        if (!NativeMethods.GetWindowRect(_taskbarHandle, out NativeMethods.NativeRect taskbarRect))
        {
            return workArea;
        }
        return TaskbarLayout.AdjustForTaskbar(workArea,
            Rectangle.FromLTRB(info.Monitor.Left, info.Monitor.Top, info.Monitor.Right, info.Monitor.Bottom),
            Rectangle.FromLTRB(taskbarRect.Left, taskbarRect.Top, taskbarRect.Right, taskbarRect.Bottom));
    }

    /// <summary>
    /// A strip at or below the bottom of the work area opens popups upward from that bottom,
    /// otherwise downward from the top; horizontally they centre on the anchor and are clamped, so
    /// anchor 1900 and width 300 in a 0–1920 area give x 1620.
    /// </summary>
    private Point GetPopupPosition(int width, int height, int anchorX, int gap)
    {
        Rectangle workArea = GetWorkArea();
        int y = _renderedBounds.Top >= workArea.Bottom ? workArea.Bottom - height - gap : workArea.Top + gap;
        return new Point(
            Math.Clamp(anchorX - width / 2, workArea.Left, Math.Max(workArea.Left, workArea.Right - width)),
            Math.Clamp(y, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - height)));
    }

    private void ShowTooltip(string text, int index)
    {
        using Font font = new(StringTable.TextFontFamily(), 12f * _dpiScale, FontStyle.Regular, GraphicsUnit.Pixel);
        using Bitmap measureBitmap = new(1, 1);
        using Graphics measure = Graphics.FromImage(measureBitmap);
        // The width is the text plus 24 scaled pixels, at least 50 scaled pixels and at most the
        // work-area width.
        int width = Math.Min(GetWorkArea().Width,
            Math.Max((int)(50f * _dpiScale), (int)Math.Ceiling(measure.MeasureString(text, font).Width + 24f * _dpiScale)));
        int height = (int)(32f * _dpiScale);
        using Bitmap bitmap = CreateBitmap(width, height, true);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            DrawText(graphics, text, new Rectangle((int)(8f * _dpiScale), 0, Math.Max(1, width - (int)(16f * _dpiScale)), height), 12f, false, true);
        }
        // The tooltip is anchored at the horizontal centre of the hovered chip.
        Point position = GetPopupPosition(width, height, _renderedBounds.Left + _padding + index * _chipPitch + _chipPitch / 2, 0);
        // _tooltipText is set only on success, so a failed update is retried on the next tick.
        if (NativeMethods.UpdateLayeredBitmap(_tooltipHandle, bitmap, position.X, position.Y))
        {
            NativeMethods.ShowWindow(_tooltipHandle, SwShowNoActivate);
            _tooltipText = text;
        }
    }

    /// <summary>
    /// Closes the settings popup first; it opens only when some entries are hidden, starts at the
    /// first hidden entry and records the foreground window for later dismissal.
    /// </summary>
    private void ToggleExpansion()
    {
        HideSettingsPopup();
        if (_expanded)
        {
            CollapseExpansion(true);
            return;
        }
        if (_visibleCount >= _entries.Count)
        {
            return;
        }
        HideTooltip();
        _expansionScroll = 0;
        _expanded = true;
        _expansionForeground = NativeMethods.GetForegroundWindow();
        RenderExpansion();
    }

    private void RenderExpansion()
    {
        int hiddenCount = _entries.Count - _visibleCount;
        if (hiddenCount <= 0)
        {
            CollapseExpansion(true);
            return;
        }

        // Rows in the list are at least 36 scaled pixels high, taller than the strip when needed.
        int rowHeight = Math.Max(_rowHeight, (int)(36f * _dpiScale));
        Rectangle workArea = GetWorkArea();
        // Shows between 1 and 8 rows, limited by the hidden count and by the work-area height less
        // 24 scaled pixels; 20 hidden entries with 36-pixel rows in a 1032-pixel area give 8.
        _expansionVisibleCount = Math.Min(hiddenCount, Math.Max(1, Math.Min(8, (workArea.Height - (int)(24f * _dpiScale)) / rowHeight)));
        // Clamping here limits the wheel and footer handlers, which change the scroll freely; with
        // 20 hidden and 8 shown the range is 0 to 12.
        _expansionScroll = Math.Clamp(_expansionScroll, 0, hiddenCount - _expansionVisibleCount);
        int width = Math.Min(workArea.Width, (int)(300f * _dpiScale));
        int footerHeight = hiddenCount > _expansionVisibleCount ? (int)(26f * _dpiScale) : 0;
        int height = _expansionVisibleCount * rowHeight + _padding * 2 + footerHeight;

        using Bitmap bitmap = CreateBitmap(width, height, true);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            for (int row = 0; row < _expansionVisibleCount; row++)
            {
                // Hidden entries start right after the visible ones and are offset by the scroll.
                DrawEntry(graphics, _entries[_visibleCount + _expansionScroll + row], _padding, _padding + row * rowHeight, rowHeight, true, width - _padding * 2);
            }
            if (hiddenCount > _expansionVisibleCount)
            {
                // The footer shows the first and last shown numbers and the hidden total; it
                // exists only when the list pages.
                DrawText(graphics,
                    $"{StringTable.PageRangePrefix()}{_expansionScroll + 1}{StringTable.PageRangeSeparator()}{_expansionScroll + _expansionVisibleCount}{StringTable.PageTotalSeparator()}{hiddenCount}{StringTable.PageRangeSuffix()}",
                    new Rectangle(_padding, _expansionVisibleCount * rowHeight + _padding, width - _padding * 2, footerHeight), 11f, false, true);
                using SolidBrush scrollBrush = new(Color.Gray);
                // Thumb position and size are proportional: track 288, scroll 8 and 20 hidden give
                // an offset of 115 and a height of 115, with a minimum of 8.
                int trackHeight = _expansionVisibleCount * rowHeight;
                graphics.FillRectangle(scrollBrush,
                    width - Math.Max(2, (int)(3f * _dpiScale)),
                    _padding + trackHeight * _expansionScroll / hiddenCount,
                    Math.Max(2, (int)(3f * _dpiScale)),
                    Math.Max(8, trackHeight * _expansionVisibleCount / hiddenCount));
            }
        }

        // Anchored at the strip's right edge minus padding, 6 scaled pixels from the work-area
        // edge.
        Point position = GetPopupPosition(width, height, _renderedBounds.Right - _padding, (int)(6f * _dpiScale));
        if (!NativeMethods.UpdateLayeredBitmap(_expansionHandle, bitmap, position.X, position.Y))
        {
            CollapseExpansion(true);
            return;
        }
        // Saved for the outside-press dismissal and for splitting footer clicks into left and
        // right halves.
        _expansionBounds = new Rectangle(position.X, position.Y, width, height);
        NativeMethods.ShowWindow(_expansionHandle, SwShowNoActivate);
    }

    /// <summary>
    /// Does nothing without a settings callback or while hidden; it closes the drag, pop-out and
    /// tooltip so only one popup is open.
    /// </summary>
    private void ShowSettingsPopup(int x, int y)
    {
        if (_disposed || !Visible || _openSettings == null)
        {
            return;
        }
        CancelDrag(true);
        CollapseExpansion(true);
        HideTooltip();
        _settingsBounds = MeasureSettingsBounds(x, y, GetWorkArea());
        _settingsForeground = NativeMethods.GetForegroundWindow();
        _settingsVisible = true;
        _settingsHover = false;
        RenderSettingsPopup();
    }

    /// <summary>
    /// Places the popup with its left edge at x and its bottom at y, clamped into the work area,
    /// sized to the translated text plus 24 scaled pixels.
    /// </summary>
    private Rectangle MeasureSettingsBounds(int x, int y, Rectangle workArea)
    {
        string text = Localizer.Translate(StringTable.OpenSettingsKey());
        using Bitmap measureBitmap = new(1, 1);
        using Graphics measure = Graphics.FromImage(measureBitmap);
        using Font font = new(StringTable.TextFontFamily(), SettingsFontSize * _dpiScale, FontStyle.Regular, GraphicsUnit.Pixel);
        int width = Math.Min(workArea.Width, (int)Math.Ceiling(measure.MeasureString(text, font).Width + 24f * _dpiScale));
        int height = Math.Min(workArea.Height, (int)(32f * _dpiScale));
        return new Rectangle(
            Math.Clamp(x, workArea.Left, workArea.Right - width),
            Math.Clamp(y - height, workArea.Top, workArea.Bottom - height),
            width, height);
    }

    private void RenderSettingsPopup()
    {
        if (!_settingsVisible)
        {
            return;
        }
        using Bitmap bitmap = CreateSettingsBitmap();
        if (!NativeMethods.UpdateLayeredBitmap(_settingsHandle, bitmap, _settingsBounds.X, _settingsBounds.Y))
        {
            HideSettingsPopup();
            return;
        }
        NativeMethods.ShowWindow(_settingsHandle, SwShowNoActivate);
    }

    /// <summary>
    /// Starts from a transparent background so the rounded corners show through; the outline is
    /// inset half a pixel so the one-pixel border falls on pixel centres.
    /// </summary>
    private Bitmap CreateSettingsBitmap()
    {
        Bitmap bitmap = new(_settingsBounds.Width, _settingsBounds.Height, PixelFormat.Format32bppPArgb);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.Transparent);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath outline = CreateRoundedPath(new RectangleF(0.5f, 0.5f, bitmap.Width - 1, bitmap.Height - 1), 6f * _dpiScale);
        using SolidBrush background = new(_isDarkMode ? Color.FromArgb(35, 35, 35) : Color.FromArgb(249, 249, 249));
        using Pen border = new(_isDarkMode ? Color.FromArgb(85, 85, 85) : Color.FromArgb(205, 205, 205));
        graphics.FillPath(background, outline);
        graphics.DrawPath(border, outline);

        // The hover highlight and the text are inset by at least 3 pixels.
        int inset = Math.Max(3, (int)(4f * _dpiScale));
        if (_settingsHover)
        {
            using GraphicsPath highlight = CreateRoundedPath(new RectangleF(inset, inset, bitmap.Width - inset * 2, bitmap.Height - inset * 2), 4f * _dpiScale);
            using SolidBrush highlightBrush = new(_isDarkMode ? Color.FromArgb(65, 65, 65) : Color.FromArgb(230, 230, 230));
            graphics.FillPath(highlightBrush, highlight);
        }

        DrawText(graphics, Localizer.Translate(StringTable.OpenSettingsKey()),
            new Rectangle(inset, 0, Math.Max(1, bitmap.Width - inset * 2), bitmap.Height), SettingsFontSize, false, true);
        return bitmap;
    }

    /// <summary>
    /// Builds four quarter arcs clockwise from the top-left; the diameter is capped at the shorter
    /// side, so small rectangles become capsules.
    /// </summary>
    private static GraphicsPath CreateRoundedPath(RectangleF bounds, float radius)
    {
        float diameter = Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height));
        GraphicsPath path = new();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Clears the flag even when no window exists yet, so the timer stops treating the popup as
    /// open.
    /// </summary>
    private void HideSettingsPopup()
    {
        _settingsVisible = false;
        if (_settingsHandle != IntPtr.Zero)
        {
            NativeMethods.ShowWindow(_settingsHandle, SwHide);
        }
    }

    private void HideTooltip()
    {
        // Clearing the hover index makes the 500 ms delay start over on the next tick.
        _hoverIndex = -1;
        _tooltipText = null;
        if (_tooltipHandle != IntPtr.Zero)
        {
            NativeMethods.ShowWindow(_tooltipHandle, SwHide);
        }
    }

    /// <summary>
    /// Callers that react only to a move pass false to keep the settings popup open.
    /// </summary>
    private void CollapseExpansion(bool hideSettings = true)
    {
        _expanded = false;
        if (_expansionHandle != IntPtr.Zero)
        {
            NativeMethods.ShowWindow(_expansionHandle, SwHide);
        }
        if (hideSettings)
        {
            HideSettingsPopup();
        }
    }

    /// <summary>
    /// Hides without destroying: it ends any drag silently, kills the timer so nothing polls while
    /// hidden, repaints the taskbar area the strip covered and clears the battery flag.
    /// </summary>
    internal void Hide()
    {
        CancelDrag(false);
        SyncRenderedBounds();
        bool wasVisible = Visible;
        Visible = false;
        HideTooltip();
        CollapseExpansion(true);
        if (_windowHandle != IntPtr.Zero)
        {
            NativeMethods.KillTimer(_windowHandle, TimerId);
            NativeMethods.ShowWindow(_windowHandle, SwHide);
        }
        if (wasVisible)
        {
            NativeMethods.RedrawRectangle(_taskbarHandle, _renderedBounds);
        }
        if (wasVisible)
        {
            string separator = StringTable.StringAt649();
            LayoutDiagnostics.RecordValue(StringTable.VisibilityKey(),
                $"{StringTable.HiddenPrefix()}{_renderedBounds.Left}{separator}{_renderedBounds.Top}{separator}{_renderedBounds.Right}{separator}{_renderedBounds.Bottom}{StringTable.HiddenSuffix()}");
        }
        SetDisplayingBattery(false);
    }

    /// <summary>
    /// Routes every message by handle to its owner; unknown handles, unhandled messages and
    /// exceptions, which are logged, all end in default processing.
    /// </summary>
    private static nint StaticWindowProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            if (s_instancesByHandle.TryGetValue(hWnd, out DeviceTrayOverlay overlay))
            {
                // Resume handling is posted to the dispatcher and checked against disposal;
                // returning 1 acknowledges the broadcast.
                if (msg == WmPowerBroadcast && (wParam.ToInt64() == PbtApmResumeSuspend || wParam.ToInt64() == PbtApmResumeAutomatic))
                {
                    overlay._dispatcher.TryEnqueue(() =>
                    {
                        if (!overlay._disposed)
                        {
                            overlay._resumed();
                        }
                    });
                    return 1;
                }
                if (msg == WmMouseActivate)
                {
                    return MaNoActivate;
                }
                // Only the strip window has a timer, so this always polls the strip's owner.
                if (msg == WmTimer)
                {
                    overlay.OnTimer();
                    return IntPtr.Zero;
                }
                // Drag messages count only on the strip window; cancel-mode and capture-changed
                // end the drag but still fall through to default processing.
                if (hWnd == overlay._windowHandle)
                {
                    if (msg == WmLButtonDown)
                    {
                        overlay.BeginDrag();
                        return IntPtr.Zero;
                    }
                    if (msg == WmMouseMove && overlay._dragActive)
                    {
                        overlay.UpdateDrag();
                        return IntPtr.Zero;
                    }
                    if (msg == WmCancelMode || msg == WmCaptureChanged)
                    {
                        overlay.CancelDrag(true);
                    }
                }
                if (msg == WmRButtonUp && hWnd == overlay._windowHandle)
                {
                    NativeMethods.GetCursorPos(out NativeMethods.NativePoint cursor);
                    overlay.ShowSettingsPopup(cursor.X, cursor.Y);
                    return IntPtr.Zero;
                }
                if (msg == WmContextMenu && hWnd == overlay._windowHandle)
                {
                    // The packed point's low and high words are cast to short, so negative screen
                    // coordinates on monitors left of or above the primary survive.
                    int x = (short)(lParam.ToInt64() & 0xFFFF);
                    int y = (short)(lParam.ToInt64() >> 16 & 0xFFFF);
                    // (-1, -1) means the menu was requested from the keyboard.
                    overlay.ShowSettingsPopup(x == -1 ? overlay._renderedBounds.Left : x, y == -1 ? overlay._renderedBounds.Top : y);
                    return IntPtr.Zero;
                }
                // The popup is hidden first, and the settings callback is posted, so it runs after
                // this message returns.
                if (msg == WmLButtonUp && hWnd == overlay._settingsHandle && overlay._settingsVisible)
                {
                    overlay.HideSettingsPopup();
                    overlay._dispatcher.TryEnqueue(() =>
                    {
                        if (!overlay._disposed)
                        {
                            overlay._openSettings?.Invoke();
                        }
                    });
                    return IntPtr.Zero;
                }
                if (msg == WmLButtonUp && hWnd == overlay._windowHandle)
                {
                    overlay.EndDrag();
                    return IntPtr.Zero;
                }
                if (msg == WmMouseWheel && hWnd == overlay._expansionHandle)
                {
                    // The wheel delta is the signed high word; a positive delta moves up one row
                    // and RenderExpansion clamps the result.
                    int delta = (short)(wParam.ToInt64() >> 16 & 0xFFFF);
                    overlay._expansionScroll += delta > 0 ? -1 : 1;
                    overlay.RenderExpansion();
                    return IntPtr.Zero;
                }
                if (msg == WmLButtonUp && hWnd == overlay._expansionHandle)
                {
                    // These coordinates are relative to the pop-out window.
                    int x = (short)(lParam.ToInt64() & 0xFFFF);
                    int y = (short)(lParam.ToInt64() >> 16 & 0xFFFF);
                    int rowHeight = Math.Max(overlay._rowHeight, (int)(36f * overlay._dpiScale));
                    // A click on the footer pages back (left half) or forward (right half).
                    if (y >= overlay._padding + overlay._expansionVisibleCount * rowHeight)
                    {
                        // Pages by the number of visible rows; RenderExpansion clamps at both
                        // ends.
                        overlay._expansionScroll += x < overlay._expansionBounds.Width / 2 ? -overlay._expansionVisibleCount : overlay._expansionVisibleCount;
                        overlay.RenderExpansion();
                    }
                    return IntPtr.Zero;
                }
                // After a display or DPI change the strip is hidden and _dpi zeroed, so the posted
                // refresh rebuilds every window for the new settings.
                if (msg == WmDisplayChange || msg == WmDpiChanged)
                {
                    overlay.Hide();
                    overlay._dpi = 0;
                    overlay._dispatcher.TryEnqueue(() => overlay._refresh());
                    return IntPtr.Zero;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Debug(StringTable.WindowProcErrorPrefix() + ex.Message);
        }
        return NativeMethods.DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    private void DestroyWindows()
    {
        // Hide runs first because it needs the live handles to kill the timer and hide the
        // windows.
        Hide();
        nint[] handles = { _tooltipHandle, _expansionHandle, _settingsHandle, _windowHandle };
        for (int index = 0; index < handles.Length; index++)
        {
            nint handle = handles[index];
            if (handle != IntPtr.Zero)
            {
                // The map entry is removed before destruction, so messages sent while the window
                // is destroyed get default handling.
                s_instancesByHandle.Remove(handle);
                if (NativeMethods.IsWindow(handle))
                {
                    NativeMethods.DestroyWindow(handle);
                }
            }
        }
        _windowHandle = _tooltipHandle = _expansionHandle = _settingsHandle = _taskbarHandle = IntPtr.Zero;
        _rendered = false;
    }

    /// <summary>
    /// Runs once; the _disposed flag also stops posted callbacks and later TryRender calls from
    /// touching released state.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        DestroyWindows();
        ClearImageCache();
        _entries = Array.Empty<TileSprite>();
    }
}
