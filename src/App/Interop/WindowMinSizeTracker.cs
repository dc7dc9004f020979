/*
 * Enforces a minimum size on a native window, taken from a caller-supplied provider. The minimum
 * is kept in logical units: ApplyMinSize takes the larger of the provider's size and the fallback,
 * and ScheduleUpdate defers that call through a restartable timer. A subclass procedure on the
 * window answers the message whose lParam carries a MinMaxInfo and writes in the minimum scaled to
 * the window's DPI. A DPI change seen there schedules a fresh update.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Runtime.InteropServices;

namespace App.Interop
{
    internal sealed class WindowMinSizeTracker : IDisposable
    {
        private readonly string _windowName;
        private readonly IntPtr _windowHandle;
        private readonly Func<(double minWidthLogical, double minHeightLogical)> _minSizeProvider;
        private readonly int _fallbackMinWidthLogical;
        private readonly int _fallbackMinHeightLogical;
        private readonly DispatcherTimer _updateTimer;
        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code may still call it;
        /// Dispose removes the subclass before clearing it.
        /// </summary>
        private SubclassNative.SubclassProc _subclassProc;

        /// <summary>
        /// Holds the reason given by the most recent ScheduleUpdate, which is passed to
        /// ApplyMinSize when the timer fires.
        /// </summary>
        private string _pendingReason = Localization.StringTable.ReasonInitial();

        private int _currentMinWidthLogical;
        public int CurrentMinWidthLogical
        {
            get => _currentMinWidthLogical;
            private set => _currentMinWidthLogical = value;
        }

        private int _currentMinHeightLogical;
        public int CurrentMinHeightLogical
        {
            get => _currentMinHeightLogical;
            private set => _currentMinHeightLogical = value;
        }

        /// <summary>
        /// Starts at 96, so the first query on a window at another DPI schedules an update.
        /// </summary>
        private uint _lastDpi = 96;

        public WindowMinSizeTracker(string windowName, IntPtr windowHandle, Func<(double minWidthLogical, double minHeightLogical)> minSizeProvider, int fallbackMinWidthLogical, int fallbackMinHeightLogical)
        {
            _windowName = windowName;
            _windowHandle = windowHandle;
            _minSizeProvider = minSizeProvider;
            _fallbackMinWidthLogical = fallbackMinWidthLogical;
            _fallbackMinHeightLogical = fallbackMinHeightLogical;
            // Because the values start at the fallbacks, ApplyMinSize below logs only when the
            // provider asks for more than them.
            CurrentMinWidthLogical = fallbackMinWidthLogical;
            CurrentMinHeightLogical = fallbackMinHeightLogical;

            _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _updateTimer.Tick += OnTimerTick;

            ApplyMinSize(Localization.StringTable.ReasonConstructor());
            InstallSubclass();
        }

        public void ScheduleUpdate(string reason)
        {
            // Stopping and then restarting the timer debounces the calls: calls at 0, 50 and 100
            // ms produce one update about 220 ms in, using the reason given last.
            _pendingReason = reason;
            _updateTimer.Stop();
            _updateTimer.Start();
        }

        public void ApplyMinSize(string reason)
        {
            try
            {
                var size = _minSizeProvider();
                var requestedWidth = size.minWidthLogical;
                var requestedHeight = size.minHeightLogical;
                // Rounds up and never goes below the fallback; for example, fallback 480 with a
                // request of 512.3 gives 513, while a request of 300 gives 480.
                var width = (int)Math.Ceiling(Math.Max(_fallbackMinWidthLogical, requestedWidth));
                var height = (int)Math.Ceiling(Math.Max(_fallbackMinHeightLogical, requestedHeight));
                if (width != CurrentMinWidthLogical || height != CurrentMinHeightLogical)
                {
                    CurrentMinWidthLogical = width;
                    CurrentMinHeightLogical = height;
                    EasyBluetooth.Services.Logger.Info($"{Localization.StringTable.LogPrefix()}{_windowName}{Localization.StringTable.MinSizeLabel()}{CurrentMinWidthLogical}{Localization.StringTable.StringAt609()}{CurrentMinHeightLogical}{Localization.StringTable.ReasonLabel()}{reason}");
                }
            }
            catch (Exception ex)
            {
                // When the provider throws, the previous minimum stays in place and the failure is
                // only logged.
                EasyBluetooth.Services.Logger.Warn(Localization.StringTable.LogPrefix() + _windowName + Localization.StringTable.UpdateFailedMessage() + ex.Message);
            }
        }

        /// <summary>
        /// Works in physical pixels, raising width and height to the DPI-scaled minimum and never
        /// lowering them.
        /// </summary>
        public void ClampToMinSize(ref int width, ref int height)
        {
            var (minWidth, minHeight) = GetMinSizePhysical();
            width = Math.Max(width, minWidth);
            height = Math.Max(height, minHeight);
        }

        private void OnTimerTick(object sender, object e)
        {
            _updateTimer.Stop();
            ApplyMinSize(_pendingReason);
        }

        private (int width, int height) GetMinSizePhysical()
        {
            var dpi = _windowHandle == IntPtr.Zero ? 96u : global::App.Controls.DpiHelper.GetDpiForWindow(_windowHandle);
            var scale = dpi / 96.0;

            // A DPI change queues a recompute through the timer, while this call still scales the
            // current logical values.
            if (dpi != _lastDpi)
            {
                _lastDpi = dpi;
                ScheduleUpdate(Localization.StringTable.ReasonDpiChanged());
            }

            // Math.Round rounds halves to even: at 144 DPI the scale is 1.5, so a 513 minimum
            // becomes 769.5 and rounds to 770.
            var width = (int)Math.Round(CurrentMinWidthLogical * scale);
            var height = (int)Math.Round(CurrentMinHeightLogical * scale);
            return (width, height);
        }

        private IntPtr HandleWindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only this message is answered. Its lParam points to a MinMaxInfo, which is read,
            // given the physical minimum track size, and written back in place.
            if (message == 36)
            {
                var (width, height) = GetMinSizePhysical();
                var info = Marshal.PtrToStructure<global::App.Controls.DpiHelper.MinMaxInfo>(lParam);
                info.ptMinTrackSize.X = width;
                info.ptMinTrackSize.Y = height;
                Marshal.StructureToPtr(info, lParam, false);
                handled = true;
            }
            // Zero is returned for the answered message; for any other message, handled stays
            // false, so the callback forwards it.
            return IntPtr.Zero;
        }

        private void InstallSubclass()
        {
            // Without a handle no subclass is installed, so the minimum is not enforced on the
            // window.
            if (_windowHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                _subclassProc = new SubclassNative.SubclassProc(SubclassCallback);
                var result = SubclassNative.SetWindowSubclass(_windowHandle, _subclassProc, IntPtr.Zero, IntPtr.Zero);
                if (result == 0)
                {
                    EasyBluetooth.Services.Logger.Warn(Localization.StringTable.LogPrefix() + _windowName + Localization.StringTable.SetSubclassFailedMessage());
                }
            }
            catch (Exception ex)
            {
                EasyBluetooth.Services.Logger.Warn(Localization.StringTable.LogPrefix() + _windowName + Localization.StringTable.SetSubclassExceptionMessage() + ex.Message);
            }
        }

        public void Dispose()
        {
            // Failures during teardown are swallowed, so Dispose does not throw.
            try
            {
                _updateTimer.Stop();
                _updateTimer.Tick -= OnTimerTick;
                if (_windowHandle != IntPtr.Zero && _subclassProc != null)
                {
                    SubclassNative.RemoveWindowSubclass(_windowHandle, _subclassProc, IntPtr.Zero);
                }
                _subclassProc = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the laid-out width plus the horizontal margins when the element has been laid
        /// out. Otherwise it measures the element with unbounded space and adds the margins to the
        /// desired width. If that is also zero, it returns the larger of fallback and MinWidth. A
        /// null element returns fallback as is, without MinWidth.
        /// </summary>
        public static double GetElementWidth(FrameworkElement element, double fallback)
        {
            if (element == null)
            {
                return fallback;
            }
            var width = element.ActualWidth + element.Margin.Left + element.Margin.Right;
            if (element.ActualWidth > 0)
            {
                return width;
            }

            element.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            if (element.DesiredSize.Width > 0)
            {
                return element.DesiredSize.Width + element.Margin.Left + element.Margin.Right;
            }

            return Math.Max(fallback, element.MinWidth);
        }

        /// <summary>
        /// Follows the same steps as GetElementWidth, using heights, vertical margins and
        /// MinHeight.
        /// </summary>
        public static double GetElementHeight(FrameworkElement element, double fallback)
        {
            if (element == null)
            {
                return fallback;
            }
            var height = element.ActualHeight + element.Margin.Top + element.Margin.Bottom;
            if (element.ActualHeight > 0)
            {
                return height;
            }

            element.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            if (element.DesiredSize.Height > 0)
            {
                return element.DesiredSize.Height + element.Margin.Top + element.Margin.Bottom;
            }

            return Math.Max(fallback, element.MinHeight);
        }

        /// <summary>
        /// Measures a temporary, non-wrapping TextBlock with unbounded space, so the result is the
        /// single-line width of the text at that font size.
        /// </summary>
        public static double MeasureTextWidth(string text, double fontSize = 14)
        {
            var textBlock = new TextBlock { Text = text, FontSize = fontSize, TextWrapping = TextWrapping.NoWrap };
            textBlock.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            return textBlock.DesiredSize.Width;
        }

        private IntPtr SubclassCallback(IntPtr hwnd, nint message, nint wParam, nint lParam, nint subclassId, nint refData)
        {
            var handled = false;
            var result = HandleWindowMessage(hwnd, (int)message, (IntPtr)wParam, (IntPtr)lParam, ref handled);
            // Messages that were not handled go to the next procedure in the subclass chain.
            if (!handled)
            {
                return SubclassNative.DefSubclassProc(hwnd, message, wParam, lParam, subclassId, refData);
            }

            return result;
        }
    }
}
